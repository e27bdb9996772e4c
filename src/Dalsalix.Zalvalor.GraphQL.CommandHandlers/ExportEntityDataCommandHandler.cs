/*
 * Exports a page of one tenant entity's documents to a file and then pushes a completion notice to
 * the client. The query filter is narrowed by row-level security for export. The requested columns
 * are cut down to those the caller's roles may see, using per-type column permissions from the
 * Redis cache. A Mongo aggregation matches, sorts, pages and projects the documents, the export
 * service writes them under the command's file id, and a push notification keyed by that file id
 * reports the outcome.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using Dalsalix.Zalvalor.GraphQL.Commands;
using Dalsalix.Zalvalor.GraphQL.Events;
using Dalsalix.Zalvalor.GraphQL.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.Models;
using Dalsalix.Zalvalor.GraphQL.Validators;
using Dalsalix.Zalvalor.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.GraphQL.CommandHandlers
{
    public class ExportEntityDataCommandHandler : ICommandHandler<ExportEntityDataCommand, CommandResponse>
    {
        private readonly IEntityExportService entityExportService;
        private readonly IPushNotificationService pushNotificationService;
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly EntityExportCommandValidator validator;

        public IZalvalorMongoDbDataContextProvider MongoRepository { get; set; }

        private IRedisCacheStorage RedisCacheStorage { get; set; }

        public ExportEntityDataCommandHandler(IEntityExportService entityExportService,
            IRedisCacheStorage redisCacheStorage, IZalvalorMongoDbDataContextProvider mongoRepository, 
            IPushNotificationService pushNotificationService, ISecurityContextProvider securityContextProvider,
            EntityExportCommandValidator validator)
        {
            this.entityExportService = entityExportService;
            this.pushNotificationService = pushNotificationService;
            MongoRepository = mongoRepository;
            RedisCacheStorage = redisCacheStorage;
            this.securityContextProvider = securityContextProvider;
            this.validator = validator;
        }

        public async Task<CommandResponse> HandleAsync(ExportEntityDataCommand command)
        {
            var validationResult = await validator.ValidateAsync(command);
            if (!validationResult.IsValid)
            {
                return new CommandResponse(validationResult);
            }

            var response = new CommandResponse();

            // A null deserialized filter falls back to the empty filter (all documents) before
            // row-level security for export is added with the caller's roles.
            var filter = (BsonSerializer.Deserialize<BsonDocument>(command.FilterQuery) ?? Builders<BsonDocument>.Filter.Empty)
                                                                                        .InjectRowLevelSecurityFilter(PdsActionEnum.ExportData, securityContextProvider.GetSecurityContext(), securityContextProvider.GetSecurityContext().Roles?.ToList());

            // Overwrites command.ProjectedFields, so the projection and the export columns below
            // both use only permitted fields.
            command.ProjectedFields = InjectColumnLevelSecurity(command, securityContextProvider.GetSecurityContext().Roles?.ToList() ?? new List<string>());

            // Page numbers start at 1: page 3 with size 50 skips 100, and page 0 gives -50, which
            // is clamped to 0.
            var skip = Math.Max(0, (command.PageNumber - 1) * command.PageSize);
            var projection = new BsonDocument(command.ProjectedFields.Select(field => new KeyValuePair<string, object>(field, 1)));
            var sort = BsonSerializer.Deserialize<BsonDocument>(command.Sort);
            // _id is excluded and re-added under the name ItemId; any requested ItemId inclusion
            // is removed first so the alias replaces it, e.g. [Name, ItemId] becomes {Name:1,
            // _id:0, ItemId:"$_id"}.
            projection.Add(new BsonElement("_id", 0));
            projection.Remove("ItemId");
            projection.Add(new BsonElement("ItemId", "$_id"));

            var collection = MongoRepository.GetTenantDataContext()?.GetCollection<BsonDocument>($"{command.EntityName}s");

            if (collection != null)
            {
                // ToEnumerable yields documents lazily, so the export service pulls them from the
                // cursor as it writes.
                var data = collection.Aggregate()
                        .Match(filter)
                        .Sort(sort)
                        .Skip(skip)
                        .Limit(command.PageSize)
                        .Project(projection)
                        .ToEnumerable();

                await entityExportService.ExportAsync(data, command.ProjectedFields.ToList(), command.ColumnTemplates,
                    command.TimezoneOffset, command.DataSeparator, command.NewLineSeparator, command.FileId,
                    command.FileNameWithExtension);

                // The success flag and the first error message are read from response as it stands
                // after the export call.
                await NotifyToClientAsync(command.FileId, response.StatusCode.Equals(CommandResponseStatusCodeEnum.Success),
                    response.ErrorMessages.FirstOrDefault());
            }
            else
            {
                // With no tenant context, nothing is exported and no notification is sent; the
                // error is returned in the response instead.
                response.SetError("collection", "collection is null here!");
            }
            return response;
        }

        /// <summary>
        /// Keeps a requested field only when the cached permissions for query.TypeName have a
        /// column of that name granting at least one of the caller's roles. Example: with roles
        /// [admin], Name allowing [admin], Email allowing [user] and requested fields [Name, Email,
        /// Phone], the result is [Name]. Null Attributes yields an empty list.
        /// </summary>
        public virtual List<string> InjectColumnLevelSecurity(ExportEntityDataCommand query, List<string> roles)
        {
            // Blocks on the async cache read because this method is synchronous.
            var fieldPermissions = RedisCacheStorage.Get<EntityColumnPermisssion>(query.TypeName).GetAwaiter().GetResult();

            if (fieldPermissions.Attributes == null)
                return new List<string>();

            var permittedFields = fieldPermissions.Attributes.Where(a => a.Permissions != null && a.Permissions.Any(p => roles.Contains(p))).ToList();

            return query.ProjectedFields.Where(f => permittedFields.Any(p => p.ColumnName == f)).ToList();
        }

        private Task NotifyToClientAsync(string fileId, bool success, string errorMessage)
        {
            // The notice reaches receivers subscribed with Value "ExportEntityData", Context
            // "Export" and ActionName equal to the file id. ResponseValue includes the error
            // message, while DenormalizedPayload carries only the file id and the success flag.
            var message = new
            {
                NotificationType = "FilterSpecificReceiverType",
                SubscriptionFilters = new[] { new { Value = "ExportEntityData", Context = "Export", ActionName = fileId } },
                ResponseKey = "ExportEntityData",
                ResponseValue = JsonConvert.SerializeObject(new
                {
                    FileId = fileId,
                    message = errorMessage,
                    success
                }),
                DenormalizedPayload = JsonConvert.SerializeObject(new
                {
                    FileId = fileId,
                    success
                })
            };

          return pushNotificationService.NotifyAsync(message);
        }
    }
}
