/*
 * Checks a security-permission change command with FluentValidation. The filter and both entity
 * names must be present, and a reference id is needed only when archiving is required. At least
 * one of the role or id lists must have an entry.
 */
using System.Linq;
using FluentValidation;
using Dalsalix.Zalvalor.GraphQL.Commands;

namespace Dalsalix.Zalvalor.GraphQL.Validators
{
    public class ChangeSecurityPermissionCommandValidator : AbstractValidator<ChangeSecurityPermissionCommand>
    {
        public ChangeSecurityPermissionCommandValidator()
        {
            RuleFor(p => p.Filter).NotEmpty();
            RuleFor(p => p.EntityName).NotEmpty();
            RuleFor(p => p.EntityFullName).NotEmpty();
            // ReferenceId is checked only when IsArchiveRequired is true, so it may be empty
            // otherwise.
            RuleFor(p => p.ReferenceId).NotEmpty().When(p => p.IsArchiveRequired);
            RuleFor(p => p).Must(AtLeastOneModificationRequired).WithMessage("At least one modification required");
        }

        /// <summary>
        /// Covers read, update and delete for both roles and ids; it returns true as soon as any
        /// one of the six lists has an element, and fails only when all six are empty.
        /// </summary>
        private bool AtLeastOneModificationRequired(ChangeSecurityPermissionCommand command)
        {
            return command.RolesAllowedToRead.Any()
                || command.RolesAllowedToUpdate.Any()
                || command.RolesAllowedToDelete.Any()
                || command.IdsAllowedToRead.Any()
                || command.IdsAllowedToUpdate.Any()
                || command.IdsAllowedToDelete.Any();
        }
    }
}
