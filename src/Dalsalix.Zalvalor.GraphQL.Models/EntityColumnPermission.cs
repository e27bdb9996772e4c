/*
 * Models entity permissions as BSON documents: one record per entity with its own permissions,
 * per-column attributes and child entities, plus a settings record that names an entity. Unknown
 * stored fields are skipped when a document is deserialized.
 */
using System;
using MongoDB.Bson.Serialization.Attributes;
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.GraphQL.Models;

[BsonIgnoreExtraElements]
public class EntityColumnPermisssion
{
    /// <summary>
    /// ItemId maps to the document's _id field.
    /// </summary>
    [BsonId]
    public string ItemId { get; set; }
    public string EntityName { get; set; }
    public string[] Permissions { get; set; }
    /// <summary>
    /// The constructor leaves this unset, so it is null until assigned or read from storage.
    /// </summary>
    public EntityPermissionAttribute[] Attributes { get; set; }
    public string[] ChildEntities { get; set; }

    /// <summary>
    /// Starts both arrays empty rather than null, so callers can enumerate them before they are
    /// filled.
    /// </summary>
    public EntityColumnPermisssion()
    {
        ChildEntities = Array.Empty<string>();
        Permissions = Array.Empty<string>();
    }
}

public class EntityPermissionAttribute
{
    public string ColumnName { get; set; }
    public string[] Permissions { get; set; }
    public string[] ChildEntities { get; set; }

    /// <summary>
    /// Like the entity record, starts both arrays empty.
    /// </summary>
    public EntityPermissionAttribute()
    {
        ChildEntities = Array.Empty<string>();
        Permissions = Array.Empty<string>();
    }
}

[BsonIgnoreExtraElements]
public class EntityDefaultPermissionSettings : EntityBase
{
    public string EntityName { get; set; }
}
