/*
 * Validates an entity before it is stored. On insert, the constructor's rules require a non-empty
 * Language and a non-empty Tags array whose tags each pass the injected TagValidator, and only if
 * these pass does the tag-based engine run. On update, those rules are skipped: the repository
 * must find the item in the entity's collection with update rights for the user or one of the
 * user's roles, and only then do the tag validators run.
 */
using System.Linq;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.Infrastructure;
using FluentValidation;
using FluentValidation.Results;

namespace Dalsalix.Zalvalor.GraphQL.Infrastructure
{
    public class BaseEntityValidator : AbstractValidator<EntityBase>, IBaseEntityValidator
    {
        private readonly ITagBasedValidationEngine tagBasedValidationEngine;
        private readonly IValidationRepository validationRepository;
        private readonly ISecurityContextProvider securityContextProvider;

        public BaseEntityValidator(TagValidator tagValidator, ITagBasedValidationEngine tagBasedValidationEngine,
            IValidationRepository validationRepository, ISecurityContextProvider securityContextProvider)
        {
            this.tagBasedValidationEngine = tagBasedValidationEngine;
            this.validationRepository = validationRepository;
            this.securityContextProvider = securityContextProvider;

            // Rules declared in the constructor are run only by Validate, which IsSatisfiedby
            // calls only on insert.
            RuleFor(u => u.Language).NotEmpty().WithMessage("Language field should not be empty");

            RuleFor(u => u.Tags)
                .Must(tags => tags != null && tags.Length > 0)
                .WithMessage("Tags array can not be null or empty");

            // Each tag is checked on its own; a null Tags array is caught by the rule above.
            RuleForEach(u => u.Tags)
                .SetValidator(tagValidator);
        }

        /// <summary>
        /// An insert: the entity's rules, then its tags' validators. An update (the changed fields merged with the
        /// stored item's own): the user's right to update the item, then the validators of the tags it carries.
        /// </summary>
        public ValidationResult IsSatisfiedby(EntityBase entity, string entityName, bool forInsert)
        {
            if (forInsert)
            {
                var result = Validate(entity);
                // Tag validators run only once the base rules pass, so a failed result carries
                // only base-rule failures.
                return result.IsValid ? tagBasedValidationEngine.ValidateByTags(entity) : result;
            }

            var securityContext = securityContextProvider.GetSecurityContext();
            // The security context's Roles must not be null here, since ToArray is called on it.
            if (!validationRepository.EntityExistsWithUpdatePermission(entityName, entity.ItemId,
                    securityContext.UserId, securityContext.Roles.ToArray()))
            {
                return new ValidationResult(new[]
                {
                    new ValidationFailure(nameof(EntityBase.ItemId),
                        "Current user does not have permission to update the entity")
                });
            }

            // An update may leave Tags null; then no tag validation runs and an empty, valid
            // result is returned.
            return entity.Tags == null ? new ValidationResult() : tagBasedValidationEngine.ValidateByTags(entity);
        }
    }
}
