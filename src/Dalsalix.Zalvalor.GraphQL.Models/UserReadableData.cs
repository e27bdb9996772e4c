/*
 * BSON document keyed by ItemId that lists, for one entity name, the fields in UserReadableFields.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace Dalsalix.Zalvalor.GraphQL.Models;

[BsonIgnoreExtraElements]
public class UserReadableData
{
    [BsonId]
    public string ItemId { get; set; }
    public string EntityName { get; set; }
    public string[] UserReadableFields { get; set; }
}
