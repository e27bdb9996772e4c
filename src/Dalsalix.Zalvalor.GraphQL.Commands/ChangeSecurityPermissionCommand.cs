/*
 * Carries the inputs for a permission change: separate id and role lists for read, update and
 * delete, plus a filter, entity names, a reference id and an archive flag.
 */
using System;
namespace Dalsalix.Zalvalor.GraphQL.Commands
{
    public class ChangeSecurityPermissionCommand
    {
        public ChangeSecurityPermissionCommand()
        {
            IdsAllowedToDelete = Array.Empty<string>();
            IdsAllowedToRead = Array.Empty<string>();
            IdsAllowedToUpdate = Array.Empty<string>();
            RolesAllowedToDelete = Array.Empty<string>();
            RolesAllowedToRead = Array.Empty<string>();
            RolesAllowedToUpdate = Array.Empty<string>();
        }

        public string[] IdsAllowedToDelete { get; set; }

        public string[] IdsAllowedToRead { get; set; }

        public string[] IdsAllowedToUpdate { get; set; }

        public string[] RolesAllowedToDelete { get; set; }

        public string[] RolesAllowedToRead { get; set; }

        public string[] RolesAllowedToUpdate { get; set; }

        public string Filter { get; set; }

        public string EntityName { get; set; }

        public string EntityFullName { get; set; }

        public string ReferenceId { get; set; }

        public bool IsArchiveRequired { get; set; }
    }
}
