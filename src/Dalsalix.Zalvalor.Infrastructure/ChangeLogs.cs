/*
 * A change-log record and its factories. Inserted and Updated both go through Create, which gives
 * the record a new GUID id, stamps it with the current UTC time and serializes the command and
 * both data objects with Newtonsoft.Json. The two differ only in that Inserted always leaves
 * Remarks empty.
 */
using System;
using MongoDB.Bson.Serialization.Attributes;
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.Infrastructure
{
    /// <summary>
    /// A change of an item, as the handlers save it into ChangeLogs. Commands and entities are kept as JSON text.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class ChangeLogs
    {
        /// <summary>
        /// Each record gets a fresh GUID, so every change is its own document; EntityItemId holds
        /// the changed item's id.
        /// </summary>
        [BsonId]
        public string ItemId { get; set; }
        public string TenantId { get; set; }
        public string EntityName { get; set; }
        public string EntityItemId { get; set; }
        /// <summary>
        /// A null command serializes to the text null.
        /// </summary>
        public string Command { get; set; }
        public string CommandString { get; set; }
        /// <summary>
        /// When no previous data is passed, as on an insert, this holds the text null.
        /// </summary>
        public string PreviousData { get; set; }
        public string CurrentData { get; set; }
        public string UserId { get; set; }
        public string Language { get; set; }
        public string Operation { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// Set to DateTime.UtcNow when the record is built.
        /// </summary>
        public DateTime CreateDate { get; set; }

        public static ChangeLogs Inserted(string tenantId, string entityName, string entityItemId, object command,
            object previousData, string userId, string language, object currentData, string operation)
        {
            return Create(tenantId, entityName, entityItemId, command, previousData, userId, language, currentData,
                operation, string.Empty);
        }

        /// <summary>
        /// remarks defaults to empty, the same value Inserted stores.
        /// </summary>
        public static ChangeLogs Updated(string tenantId, string entityName, string entityItemId, object command,
            object previousData, string userId, string language, object currentData, string operation,
            string remarks = "")
        {
            return Create(tenantId, entityName, entityItemId, command, previousData, userId, language, currentData,
                operation, remarks);
        }

        private static ChangeLogs Create(string tenantId, string entityName, string entityItemId, object command,
            object previousData, string userId, string language, object currentData, string operation, string remarks)
        {
            // In the factories previousData comes before userId and language and currentData after
            // them; both are object, so swapping them compiles.
            return new ChangeLogs
            {
                ItemId = Guid.NewGuid().ToString(),
                TenantId = tenantId,
                EntityName = entityName,
                EntityItemId = entityItemId,
                Command = JsonConvert.SerializeObject(command),
                PreviousData = JsonConvert.SerializeObject(previousData),
                CurrentData = JsonConvert.SerializeObject(currentData),
                UserId = userId,
                Language = language,
                Operation = operation,
                Remarks = remarks,
                CreateDate = DateTime.UtcNow
            };
        }
    }
}
