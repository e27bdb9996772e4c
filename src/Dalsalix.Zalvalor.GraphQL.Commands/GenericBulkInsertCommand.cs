/*
 * Bundles several single-entity insert commands into one list.
 */
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.GraphQL.Commands
{
    public class GenericBulkInsertCommand
    {
        public List<GenericInsertCommand> BulkData { get; set; }
    }
}
