/*
 * Validates entities for an update: the language must be present, each tag must be well-formed,
 * and the current user must have update permission on the stored item. Entities that pass these
 * rules are then checked by the tag-based validation engine.
 */
using FluentValidation;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.Infrastructure;
using System.Collections.Generic;
using System.Linq;

namespace Dalsalix.Zalvalor.GraphQL.Infrastructure;

public class UpdateWithFilterValidator : AbstractValidator<EntityBase>
{
    private readonly IValidationRepository validationRepository;
    private readonly ISecurityContextProvider securityContextProvider;
    private readonly ITagBasedValidationEngine tagBasedValidationEngine;

    public UpdateWithFilterValidator(IAppSettings appSettings, TagValidator tagValidator, IValidationRepository validationRepository, ISecurityContextProvider securityContextProvider, ITagBasedValidationEngine tagBasedValidationEngine)
    {
        this.validationRepository = validationRepository;
        this.securityContextProvider = securityContextProvider;
        this.tagBasedValidationEngine = tagBasedValidationEngine;
        
        RuleFor(u => u.Language).Cascade(CascadeMode.StopOnFirstFailure).NotNull()
            .NotEmpty().WithMessage("Language field should not be empty");
        
        // Each tag is checked separately by TagValidator, and each failure is reported against its
        // own element.
        RuleForEach(u => u.Tags)
            .SetValidator(tagValidator);

        RuleFor(u => u.ItemId).Must(HavePrivilegeToUpdate).WithMessage("Current user does not have permission to update the entity");
    }

    /// <summary>
    /// Asks the repository whether an item with this type name and ItemId exists that the current
    /// user ID or any of the user's roles may update.
    /// </summary>
    private bool HavePrivilegeToUpdate(EntityBase entity, string arg)
    {
        var securityContext = securityContextProvider.GetSecurityContext();
        
        return validationRepository.EntityExistsWithUpdatePermission(entity.GetType().Name, entity.ItemId, securityContext.UserId, securityContext.Roles.ToArray());
    }

    /// <summary>
    /// A basic-rule failure is returned immediately. Tag-engine results are collected and only
    /// inspected after the loop. For example, if entity A fails its tag check and entity B then
    /// fails a basic rule, B's result is returned, not A's. Every entity must be a
    /// ZalvalorRootEntityBase because of the engine's cast.
    /// </summary>
    public FluentValidation.Results.ValidationResult IsSatisfiedby(IEnumerable<EntityBase> entities)
    {
        var validationResults = new List<FluentValidation.Results.ValidationResult>();
        foreach (var entity in entities)
        {
            var result = Validate(entity);

            if (!result.IsValid)
            {
                return result;
            }
            
            validationResults.Add(tagBasedValidationEngine.ValidateByTags(entity));
        }

        // With no entities, or with no failing tag result, the returned result is valid.
        return validationResults.FirstOrDefault(result => !result.IsValid) ?? new FluentValidation.Results.ValidationResult();
    }
}
