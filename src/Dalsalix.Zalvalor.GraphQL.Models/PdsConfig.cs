/*
 * BSON document keyed by ItemId with one flag, FilterIsMarkedToDelete. Extra stored fields are
 * ignored.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace Dalsalix.Zalvalor.GraphQL.Models;

[BsonIgnoreExtraElements]
public class PdsConfig
{
    [BsonId]
    public string ItemId { get; set; }
    public bool FilterIsMarkedToDelete { get; set; }
}
