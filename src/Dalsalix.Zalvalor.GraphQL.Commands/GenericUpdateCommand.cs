/*
 * Holds type names, the entity data as a JSON object, a filter string, an IncQuery string, and an
 * event name with its data.
 */
using Newtonsoft.Json.Linq;

namespace Dalsalix.Zalvalor.GraphQL.Commands
{
    public class GenericUpdateCommand
    {
        public string TypeName { get; set; }

        public string TypeFullName { get; set; }

        public JObject EntityData { get; set; }

        public string Filter { get; set; }

        public string IncQuery { get; set; }

        public string EventName { get; set; }

        public string EventData { get; set; }
    }
}
