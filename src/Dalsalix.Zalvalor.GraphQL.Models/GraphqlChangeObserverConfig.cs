/*
 * Stores, as a BSON document keyed by ItemId, how an observed entity links to a connected entity:
 * their names, paths and identifier fields, and which property pairs map between them.
 */
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;

namespace Dalsalix.Zalvalor.GraphQL.Models;

[BsonIgnoreExtraElements]
public class GraphqlChangeObserverConfig
{
    [BsonId]
    public string ItemId { get; set; }
    public string RootObservableEntityName { get; set; }
    public string ObservableEntityPath { get; set; }
    public string ObservableEntityName { get; set; }
    public string ConnectedEntityName { get; set; }

    public string ConnectedEntityPath { get; set; }
    public string ObservableEntityIdentifier { get; set; }
    public string ConnectedEntityIdentifier { get; set; }
    /// <summary>
    /// Tells whether the connected entity path leads to an array rather than a single value.
    /// </summary>
    public bool ConnectedEntityPathIsArray { get; set; }
    public List<ChangeObservableProperty> ChangeObservableProperties { get; set; }
}

/// <summary>
/// Pairs a property on the root side with its counterpart on the connected side.
/// </summary>
public class ChangeObservableProperty
{
    public string RootProperty { get; set; }
    public string ConnectedProperty { get; set; }
}
