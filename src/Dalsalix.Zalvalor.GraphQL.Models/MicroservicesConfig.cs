/*
 * BSON-mapped config holding a list of strings under OrganizationalEntites. Extra stored fields
 * are ignored.
 */
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;

namespace Dalsalix.Zalvalor.GraphQL.Models;

[BsonIgnoreExtraElements]
public class MicroservicesConfig
{
    public List<string> OrganizationalEntites { get; set; }
}
