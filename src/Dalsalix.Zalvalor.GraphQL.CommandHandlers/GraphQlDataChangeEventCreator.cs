/*
 * Builds GraphQlDataChangeEvent payloads for update and insert commands. Each event is tagged with
 * the command's type name plus an action suffix and carries the whole command serialized to JSON
 * along with its EventName and EventData.
 */
using Dalsalix.Zalvalor.GraphQL.CommandHandlers;
using Dalsalix.Zalvalor.GraphQL.Commands;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.Models;
using Dalsalix.Zalvalor.GraphQL.Validators;
using Newtonsoft.Json;
using SecurityContext = Dalsalix.Zalvalor.Infrastructure.SecurityContext;

namespace Dalsalix.Zalvalor.GraphQL.CommandHandlers
{
    public static class GraphQlDataChangeEventCreator
    {
        /// <summary>
        /// Update events carry no JsonPayload, only the serialized command, so a listener sees the
        /// filter and data but not the resulting documents.
        /// </summary>
        public static GraphQlDataChangeEvent CreateEventData(GenericUpdateCommand command)
        {
            return new GraphQlDataChangeEvent
            {
                EventType = command.TypeName + ".Updated",
                EventTriggeredByJsonPayload = JsonConvert.SerializeObject(command),
                EventName = command.EventName,
                EventData = command.EventData,
            };
        }

        /// <summary>
        /// Insert events also serialize the created model into JsonPayload.
        /// </summary>
        public static GraphQlDataChangeEvent CreateEventData(EntityBase model, GenericInsertCommand command)
        {
            return new GraphQlDataChangeEvent
            {
                EventType = command.TypeName + ".Created",
                EventTriggeredByJsonPayload = JsonConvert.SerializeObject(command),
                JsonPayload = JsonConvert.SerializeObject(model),
                EventData = command.EventData,
                EventName = command.EventName
            };
        }
    }
}
