/*
 * Describes an entity by its names and a flag; AttributeMetas stays null until set, so callers
 * must check it.
 */
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.GraphQL.MetaDataModels
{
    public class EntityMeta
    {
        public string EntityName { get; set; }
        public string FullName { get; set; }
        public IEnumerable<AttributeMeta> AttributeMetas { get; set; }
        public bool IsNotSupported { get; set; }
    }
}
