/*
 * Names the entity type, a filter string choosing what to delete, and an event name with its data.
 */
namespace Dalsalix.Zalvalor.GraphQL.Commands
{
    public class GenericDeleteCommand
    {
        public string TypeName { get; set; }

        public string TypeFullName { get; set; }

        public string Filter { get; set; }

        public string EventName { get; set; }

        public string EventData { get; set; }
    }
}
