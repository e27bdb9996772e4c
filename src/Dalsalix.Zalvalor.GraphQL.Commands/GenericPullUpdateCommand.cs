/*
 * Holds type names, a JSON entity body, and filter, update, push and array-filter strings, the
 * same members as the push update command.
 */
using Newtonsoft.Json.Linq;

namespace Dalsalix.Zalvalor.GraphQL.Commands
{
    public class GenericPullUpdateCommand
    {
        public string TypeName { get; set; }

        public string TypeFullName { get; set; }

        public JObject EntityData { get; set; }

        public string Filter { get; set; }

        public string UpdateQuery { get; set; }

        public string PushQuery { get; set; }

        public string ArrayFilter { get; set; }
    }
}
