/*
 * Validates a root entity against the tag-specific validators registered for its type and tags in
 * the current tenant, and stops at the first failure. It follows the same per-validator dispatch
 * as TagBasedValidationEngine. Because the parameter is already typed as ZalvalorRootEntityBase,
 * no cast is needed to read Tags.
 */
using FluentValidation.Results;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.GraphQL.Infrastructure;

public class TagRootValidationEngine : ITagRootValidationEngine
{
    private readonly ITagValidatorRegistry tagValidatorRegistry;
    private readonly ISecurityContextProvider securityContextProvider;

    public TagRootValidationEngine(ISecurityContextProvider securityContextProvider,
        ITagValidatorRegistry tagValidatorRegistry)
    {
        this.tagValidatorRegistry = tagValidatorRegistry;
        this.securityContextProvider = securityContextProvider;
    }

    public ValidationResult ValidateByTags(ZalvalorRootEntityBase entity)
    {
        var securityContext = securityContextProvider.GetSecurityContext();
        // With an empty Tags array the registry yields nothing, and the method falls through to a
        // valid result.
        var rootValidators = tagValidatorRegistry.GetValidators(securityContext.TenantId, entity.GetType().Name, entity.Tags);

        foreach (var rootValidator in rootValidators)
        {
            ValidationResult validationResult; 
            // A generic direct base type means reflection; otherwise the validator is treated as
            // an ITagSpecificValidator.
            if (rootValidator.GetType().BaseType.IsGenericType)
            {
                validationResult = (ValidationResult)rootValidator.GetType()
                    .GetMethod("IsSatisfiedby").Invoke(rootValidator, new object[] { entity });
            }
            else
            {
                validationResult = (rootValidator as ITagSpecificValidator)!.IsSatisfiedby(entity);
            }

            if (!validationResult.IsValid)
            {
                return validationResult;
            }
        }

        // A new ValidationResult has no failures, so IsValid is true.
        return new ValidationResult();
    }
}
