/*
 * Applies a permission change to the documents of one tenant entity collection. The command is
 * validated, and its filter is narrowed by row-level security for the update action. When asked,
 * the current permission lists of a single matching document are first copied into an archive
 * collection. The update then overwrites the chosen permission lists and stamps last-update fields
 * on every document the narrowed filter matches. Archiving runs before the update and reuses the
 * same filter, so the archive holds the values as they were before the change.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using Dalsalix.Zalvalor.GraphQL.Commands;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.Validators;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.GraphQL.CommandHandlers
{
    public class
        ChangeSecurityPermissionCommandHandler : ICommandHandler<ChangeSecurityPermissionCommand,
        GraphQlCommandResponse>
    {
        private readonly IAssemblyLoaderService assemblyLoaderService;
        private readonly IZalvalorMongoDbDataContextProvider mongoRepository;
        private readonly ChangeSecurityPermissionCommandValidator validator;
        private readonly RowLevelSecurityInjection rowLevelSecurityInjection;
        private readonly DefaultValueInjection defaultValueInjection;
        private readonly ISecurityContextProvider securityDataProvider;
        /// <summary>
        /// Full type name resolved at run time through the assembly loader; archive records are
        /// built as instances of this type.
        /// </summary>
        private readonly string EntitySecurityPermissionsArchiveTypeName = "Dalsalix.Zalvalor.DataDefination.Core.PrimaryEntities.PlatformDataService.EntitySecurityPermissionsArchive";

        public ChangeSecurityPermissionCommandHandler(ChangeSecurityPermissionCommandValidator validator,
            IZalvalorMongoDbDataContextProvider mongoRepository, ISecurityContextProvider securityDataProvider,
            IAssemblyLoaderService assemblyLoaderService, RowLevelSecurityInjection rowLevelSecurityInjection,
            DefaultValueInjection defaultValueInjection)
        {
            this.mongoRepository = mongoRepository;
            this.validator = validator;
            this.securityDataProvider = securityDataProvider;
            this.assemblyLoaderService = assemblyLoaderService;
            this.rowLevelSecurityInjection = rowLevelSecurityInjection;
            this.defaultValueInjection = defaultValueInjection;
        }

        public async Task<GraphQlCommandResponse> HandleAsync(ChangeSecurityPermissionCommand command)
        {
            var validationResult = validator.Validate(command);

            // An invalid command returns its validation result without reading or writing any
            // collection.
            if (!validationResult.IsValid)
            {
                return new GraphQlCommandResponse(validationResult);
            }

            var authData = securityDataProvider.GetSecurityContext();
            // The filter text is parsed as a BSON query, and row-level security adds the caller's
            // update rights, so only permitted documents are archived or changed.
            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(command.Filter);
            filter = filter.InjectRowLevelSecurityFilter(PdsActionEnum.Update, authData);
            if (command.IsArchiveRequired)
            {
                DoArchive(command, filter);
            }

            // The collection name is the entity name plus "s", e.g. "Order" gives "Orders". When
            // the tenant context is null the update is skipped, yet an empty success response is
            // still returned.
            var entityCollection = mongoRepository.GetTenantDataContext()
                ?.GetCollection<BsonDocument>($"{command.EntityName}s");
            if (entityCollection != null)
            {
                var updateDocument = BuildUpdateDocument(command, authData);
                await entityCollection.UpdateManyAsync(filter, updateDocument);
            }

            return new GraphQlCommandResponse();
        }

        /// <summary>
        /// A permission list is written only when it has at least one entry, so an empty list
        /// leaves the stored value as it is rather than clearing it.
        /// </summary>
        private static BsonDocument BuildUpdateDocument(ChangeSecurityPermissionCommand command,
            SecurityContext authData)
        {
            // Passing true allows duplicate element names, so each Add below appends its own
            // "$set" element instead of throwing on the repeated key.
            var updateDocument = new BsonDocument(true);

            if (command.IdsAllowedToDelete.Any())
                updateDocument.Add("$set",
                    new BsonDocument("IdsAllowedToDelete", BsonValue.Create(command.IdsAllowedToDelete)));
            if (command.IdsAllowedToRead.Any())
                updateDocument.Add("$set",
                    new BsonDocument("IdsAllowedToRead", BsonValue.Create(command.IdsAllowedToRead)));
            if (command.IdsAllowedToUpdate.Any())
                updateDocument.Add("$set",
                    new BsonDocument("IdsAllowedToUpdate", BsonValue.Create(command.IdsAllowedToUpdate)));
            if (command.RolesAllowedToDelete.Any())
                updateDocument.Add("$set",
                    new BsonDocument("RolesAllowedToDelete", BsonValue.Create(command.RolesAllowedToDelete)));
            if (command.RolesAllowedToUpdate.Any())
                updateDocument.Add("$set",
                    new BsonDocument("RolesAllowedToUpdate", BsonValue.Create(command.RolesAllowedToUpdate)));
            if (command.RolesAllowedToRead.Any())
                updateDocument.Add("$set",
                    new BsonDocument("RolesAllowedToRead", BsonValue.Create(command.RolesAllowedToRead)));

            // The last-update date and user are added unconditionally, so even a command with all
            // lists empty still produces these two fields.
            updateDocument.Add("$set", new BsonDocument("LastUpdateDate", BsonValue.Create(DateTime.UtcNow)));
            updateDocument.Add("$set",
                new BsonDocument("LastUpdatedBy", BsonValue.Create(authData.UserId.ToString())));
            return updateDocument;
        }

        private void DoArchive(ChangeSecurityPermissionCommand command, FilterDefinition<BsonDocument> filter)
        {
            var collection = mongoRepository.GetTenantDataContext().GetCollection<BsonDocument>($"{command.EntityName}s");
            var assemblyType = assemblyLoaderService.GetType(EntitySecurityPermissionsArchiveTypeName);
            // Loads every matching document synchronously. An archive record is written only when
            // exactly one document matches, so a filter that hits zero or several documents
            // changes permissions without one.
            var entityData = collection.Find(filter).ToList();

            if (entityData.Count == 1)
            {
                // Deserializing into the entity's runtime type gives typed access to its current
                // permission lists.
                var entity = (EntityBase)BsonSerializer.Deserialize(entityData[0], assemblyLoaderService.GetType(command.EntityFullName));

                // Serializing an anonymous object to JSON and back lets Json.NET fill the archive
                // type, which is known only through the loaded assembly. ItemId gets a fresh GUID,
                // OldId keeps the source entity's id and ReferenceId comes from the command.
                var archiveEntityData = (EntityBase)(JsonConvert.DeserializeObject(JsonConvert.SerializeObject(
                                                        new 
                                                        {
                                                            IdsAllowedToRead = entity.IdsAllowedToRead,
                                                            IdsAllowedToWrite = entity.IdsAllowedToWrite,
                                                            IdsAllowedToUpdate = entity.IdsAllowedToUpdate,
                                                            IdsAllowedToDelete = entity.IdsAllowedToDelete,
                                                            RolesAllowedToRead = entity.RolesAllowedToRead,
                                                            RolesAllowedToWrite = entity.RolesAllowedToWrite,
                                                            RolesAllowedToUpdate = entity.RolesAllowedToUpdate,
                                                            RolesAllowedToDelete = entity.RolesAllowedToDelete,
                                                            ItemId = Guid.NewGuid().ToString(),
                                                            EntityDataName = command.EntityName,
                                                            ReferenceId = command.ReferenceId,
                                                            OldId = entity.ItemId
                                                        }), 
                                            assemblyType));

                // Default values and then row-level security fields are filled in on the archive
                // record before it is inserted.
                defaultValueInjection.Inject(archiveEntityData);
                rowLevelSecurityInjection.Inject(archiveEntityData);

                mongoRepository.GetTenantDataContext().GetCollection<EntityBase>("EntitySecurityPermissionsArchives").InsertOne(archiveEntityData);
            }
        }
    }
}
