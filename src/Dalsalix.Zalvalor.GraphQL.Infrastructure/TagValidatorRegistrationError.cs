/*
 * Acts as a validator that always fails, returning the registry's error message as one failure
 * under the property name TagRegistertion.
 */
using FluentValidation.Results;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;

namespace Dalsalix.Zalvalor.GraphQL.Infrastructure;

public class TagValidatorRegistrationError : ITagSpecificValidator
{
    public string ErrorMessage { get; set; }

    public override ValidationResult IsSatisfiedby(EntityBase entity)
    {
        var error = new ValidationFailure("TagRegistertion", ErrorMessage);
        return new ValidationResult(new[] { error });
    }
}
