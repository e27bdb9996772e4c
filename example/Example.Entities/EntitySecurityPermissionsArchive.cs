/*
 * Declares a root entity with row-level security that stores an old id, an entity data name and a
 * reference id, all as strings.
 */
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.DataDefination.Core.PrimaryEntities.PlatformDataService
{
    // The archive that ChangeSecurityPermissionCommandHandler loads by this name.
    public class EntitySecurityPermissionsArchive : ZalvalorRootEntityBase, IRowLevelSecurity
    {
        public string OldId { get; set; }
        public string EntityDataName { get; set; }
        public string ReferenceId { get; set; }
    }
}
