/*
 * Runs the tag-specific validators registered for an entity's tags and returns the first failing
 * result. The current tenant comes from the security context, and the registry's lazy sequence is
 * read one validator at a time. Each validator is called either by reflection or through
 * ITagSpecificValidator, depending on its base type.
 */
using FluentValidation.Results;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.GraphQL.Infrastructure;

public class TagBasedValidationEngine : ITagBasedValidationEngine
{
    private readonly ITagValidatorRegistry tagValidatorRegistry;
    private readonly ISecurityContextProvider securityContextProvider;

    public TagBasedValidationEngine(ISecurityContextProvider securityContextProvider,
        ITagValidatorRegistry tagValidatorRegistry)
    {
        this.tagValidatorRegistry = tagValidatorRegistry;
        this.securityContextProvider = securityContextProvider;
    }
    
    public ValidationResult ValidateByTags(EntityBase entity)
    {
        var securityContext = securityContextProvider.GetSecurityContext();
        // The entity must be a ZalvalorRootEntityBase, or this cast throws before any validator
        // runs.
        var validators = tagValidatorRegistry.GetValidators(securityContext.TenantId, entity.GetType().Name, ((ZalvalorRootEntityBase)entity).Tags);

        foreach (var validator in validators)
        {
            ValidationResult validationResult; 
            // A validator whose direct base type is generic has IsSatisfiedby found by name and
            // invoked by reflection. Any other validator, including a registration error, must
            // derive from ITagSpecificValidator.
            if (validator.GetType().BaseType.IsGenericType)
            {
                validationResult = (ValidationResult)validator.GetType()
                    .GetMethod("IsSatisfiedby").Invoke(validator, new object[] { entity });
            }
            else
            {
                validationResult = (validator as ITagSpecificValidator)!.IsSatisfiedby(entity);
            }

            // Returning here stops both the loop and the lazy registry enumeration, so validators
            // for later tags are never resolved.
            if (!validationResult.IsValid)
            {
                return validationResult;
            }
        }

        return new ValidationResult();
    }
}
