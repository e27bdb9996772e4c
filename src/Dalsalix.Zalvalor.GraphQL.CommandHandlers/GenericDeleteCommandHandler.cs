/*
 * Deletes the documents of one tenant entity collection matched by a command filter, writing a
 * change log when exactly one document is hit. It then publishes a deleted event on the GraphQL
 * service exchange. The filter is narrowed by row-level delete security and, for organizational
 * entity types, by the caller's organization. The returned response comes from the message bus
 * call, not from the delete.
 */
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using Dalsalix.Zalvalor.GraphQL.Commands;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.Models;
using Dalsalix.Zalvalor.GraphQL.Validators;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.GraphQL.CommandHandlers
{
    public class
        GenericDeleteCommandHandler : ICommandHandler<GenericDeleteCommand, GraphQlCommandResponse>
    {
        private readonly EntityCache entityCache;

        public GenericDeleteCommandHandler(GenericDeleteCommandValidator validator,
            IAssemblyLoaderService assemblyLoaderService, IRepository mainRepository,
            ISecurityContextProvider securityDataProvider,
             IZalvalorMongoDbDataContextProvider repository, IServiceClient zalvalorBus, EntityCache entityCache)
        {
            Validator = validator;
            SecurityDataProvider = securityDataProvider;
            AssemblyLoaderService = assemblyLoaderService;
            Repository = repository;
            MainRepository = mainRepository;
            ZalvalorBus = zalvalorBus;
            this.entityCache = entityCache;
        }

        public GenericDeleteCommandValidator Validator { get; set; }
        public ISecurityContextProvider SecurityDataProvider { get; set; }
        public IZalvalorMongoDbDataContextProvider Repository { get; set; }
        public IRepository MainRepository { get; set; }
        public IServiceClient ZalvalorBus { get; set; }
        public IAssemblyLoaderService AssemblyLoaderService { get; set; }


        public async Task<GraphQlCommandResponse> HandleAsync(GenericDeleteCommand command)
        {
            var validationResult = Validator.Validate(command);

            if (!validationResult.IsValid)
            {
                return new GraphQlCommandResponse(validationResult);
            }
            var securityContext = SecurityDataProvider.GetSecurityContext();
            // The collection name is the type name plus "s".
            var collection = Repository.GetTenantDataContext().GetCollection<BsonDocument>(command.TypeName + "s");
            FilterDefinition<BsonDocument> filter = BsonSerializer.Deserialize<BsonDocument>(command.Filter);
            filter = filter.InjectRowLevelSecurityFilter(PdsActionEnum.Delete, securityContext);
            // When the caller has an organization id and the cached MicroservicesConfig lists this
            // type as organizational, the filter is also limited to that organization; a missing
            // config or list leaves it unchanged.
            if (!string.IsNullOrEmpty(securityContext.OrganizationId))
            {
                var microserviceConfig = await entityCache.Get<MicroservicesConfig>(typeof(MicroservicesConfig).Name);
                if (microserviceConfig != null && microserviceConfig.OrganizationalEntites != null &&
                microserviceConfig.OrganizationalEntites.Contains(command.TypeName))
                    filter = filter & Builders<BsonDocument>.Filter.Eq("OrganizationId", securityContext.OrganizationId);
            }
            // The change log is written only for a single match, and before the delete so the
            // entity is still readable; zero or several matches are deleted without a log. The
            // count and the read run as separate queries.
            if (collection.Find(filter).CountDocuments() == 1)
            {
                var assemblyType = AssemblyLoaderService.GetType(command.TypeFullName);
                var entity = (EntityBase)BsonSerializer.Deserialize(collection.Find(filter).FirstOrDefault(),
                   assemblyType);
                // The same loaded entity is passed in both entity positions, together with the
                // update flag.
                var changeLog = ChangeLogs.Updated(securityContext.TenantId, command.TypeName, entity.ItemId, command,
                    entity, securityContext.UserId, securityContext.Language, entity, GraphqlServiceConstants.UPDATE_FLAG);
                // Blocking on the save ensures the log is stored before the delete runs.
                MainRepository
                   .SaveAsync(changeLog, "ChangeLogs").GetAwaiter().GetResult();
            }

            // Deletes every document the filter matches, which may be none.
            await collection.DeleteManyAsync(filter);

            return ZalvalorBus.SendToExchange<GraphQlCommandResponse>(GraphqlServiceConstants.GraphQlServiceExchangeName, CreateEventData(command), securityContext);
            
        }

        /// <summary>
        /// The event type is the type name plus ".Deleted", e.g. "Order.Deleted", and the
        /// serialized command serves as both the trigger and the payload.
        /// </summary>
        private static GraphQlDataChangeEvent CreateEventData(GenericDeleteCommand command)
        {
            return new GraphQlDataChangeEvent
            {
                EventType = $"{command.TypeName}.Deleted",
                EventTriggeredByJsonPayload = JsonConvert.SerializeObject(command),
                JsonPayload = JsonConvert.SerializeObject(command),
                EventName = command.EventName,
                EventData = command.EventData
            };
        }
    }
}
