/*
 * Writes a tenant's setup directly to MongoDB: one Tenants record in the root database, then
 * permissions, readable fields, tag validators and two configuration documents in a database named
 * by the tenant id. Program calls Tenant once, before the service provider is built, so the data
 * exists when the library first runs.
 */
using System;
using Dalsalix.Zalvalor.GraphQL.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.Models;
using Dalsalix.Zalvalor.Infrastructure;
using MongoDB.Driver;

namespace Example
{
    // What an operator configures for a tenant: its registration in the root database, who may see and change
    // which columns, the fields users may read, the tags, and the service's configuration.
    public static class Seed
    {
        public static void Tenant(string mongoDbConnectionString, string rootDatabaseName, string tenantId)
        {
            var client = new MongoClient(mongoDbConnectionString);
            client.GetDatabase(rootDatabaseName).GetCollection<Tenant>("Tenants")
                .InsertOne(new Tenant { ItemId = tenantId });

            var database = client.GetDatabase(tenantId);
            database.GetCollection<EntityColumnPermisssion>("EntityColumnPermisssions").InsertMany(new[]
            {
                new EntityColumnPermisssion
                {
                    // Both roles may use Book, but guest sees only ItemId and Title. Pages,
                    // PublishedOn, Chapters and Tags are editor-only, and Author is editor-only
                    // throughout.
                    ItemId = "book", EntityName = "Book", Permissions = new[] { "editor", "guest" },
                    Attributes = new[]
                    {
                        Column("ItemId", "editor", "guest"), Column("Title", "editor", "guest"),
                        Column("Pages", "editor"), Column("PublishedOn", "editor"),
                        Column("Chapters", "editor"), Column("Tags", "editor")
                    }
                },
                new EntityColumnPermisssion
                {
                    ItemId = "author", EntityName = "Author", Permissions = new[] { "editor" },
                    Attributes = new[] { Column("ItemId", "editor"), Column("Name", "editor") }
                }
            });
            // Lists Title, Pages and PublishedOn, the same fields the export projects.
            database.GetCollection<UserReadableData>("UserReadableDatas").InsertOne(new UserReadableData
            {
                ItemId = "book", EntityName = "Book",
                UserReadableFields = new[] { "Title", "Pages", "PublishedOn" }
            });
            database.GetCollection<TagValidatorEntity>("TagValidators").InsertMany(new[]
            {
                new TagValidatorEntity
                {
                    // Only this tag requires validation and names a validator, using the
                    // namespace-qualified name of PublishedBookValidator; draft and writer set
                    // neither.
                    ItemId = "published", TagName = "published", AppliesToEntity = "Book",
                    ValidationRequire = true, ValidatorType = "TagValidators.PublishedBookValidator"
                },
                new TagValidatorEntity { ItemId = "draft", TagName = "draft", AppliesToEntity = "Book" },
                new TagValidatorEntity { ItemId = "writer", TagName = "writer", AppliesToEntity = "Author" }
            });
            // Book is the only organizational entity listed.
            database.GetCollection<MicroservicesConfig>("MicroservicesConfigs")
                .InsertOne(new MicroservicesConfig { OrganizationalEntites = new() { "Book" } });
            // Gets a random id on each seed, with FilterIsMarkedToDelete off.
            database.GetCollection<PdsConfig>("PdsConfigs")
                .InsertOne(new PdsConfig { ItemId = Guid.NewGuid().ToString(), FilterIsMarkedToDelete = false });
        }

        /// <summary>
        /// Column("Pages", "editor") gives ColumnName Pages with Permissions [editor]; the params
        /// array becomes Permissions exactly as passed.
        /// </summary>
        private static EntityPermissionAttribute Column(string columnName, params string[] roles)
        {
            return new EntityPermissionAttribute { ColumnName = columnName, Permissions = roles };
        }
    }
}
