/*
 * The stored item's base document: its id, who may read, write, update and delete it (by user id
 * and by role), the audit stamps, tenant, language and tags.
 */
using System;
using MongoDB.Bson.Serialization.Attributes;

namespace Dalsalix.Zalvalor.GraphQL.Entity
{
    /// <summary>
    /// Inherited = true makes every derived entity also skip stored fields it has no property for,
    /// so extra fields do not break deserialization.
    /// </summary>
    [BsonIgnoreExtraElements(Inherited = true)]
    public class EntityBase
    {
        /// <summary>
        /// ItemId is stored as _id, the field that ValidationRepository matches.
        /// </summary>
        [BsonId]
        public string ItemId { get; set; }
        public string[] IdsAllowedToRead { get; set; }
        public string[] IdsAllowedToWrite { get; set; }
        public string[] IdsAllowedToUpdate { get; set; }
        public string[] IdsAllowedToDelete { get; set; }
        public string[] RolesAllowedToRead { get; set; }
        public string[] RolesAllowedToWrite { get; set; }
        public string[] RolesAllowedToUpdate { get; set; }
        public string[] RolesAllowedToDelete { get; set; }
        public DateTime CreateDate { get; set; }
        public string CreatedBy { get; set; }
        public DateTime LastUpdateDate { get; set; }
        public string LastUpdatedBy { get; set; }
        public string Language { get; set; }
        public string TenantId { get; set; }
        public string[] Tags { get; set; }
        public bool IsMarkedToDelete { get; set; }
    }
}
