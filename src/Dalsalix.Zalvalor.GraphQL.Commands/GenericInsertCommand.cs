/*
 * Carries one entity to insert as an EntityBase, with both type names and an event name with its
 * data.
 */
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.GraphQL.Commands
{
    public class GenericInsertCommand
    {
        public string TypeName { get; set; }

        public string TypeFullName { get; set; }

        public EntityBase EntityData { get; set; }

        public string EventName { get; set; }

        public string EventData { get; set; }
    }
}
