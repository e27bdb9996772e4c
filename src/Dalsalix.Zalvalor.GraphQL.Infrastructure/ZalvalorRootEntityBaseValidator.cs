/*
 * Validates a root entity by requiring at least one tag and checking each tag's format. Only after
 * these pass does it run the tag-specific validators through the root validation engine.
 */
using FluentValidation;
using FluentValidation.Results;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;

namespace Dalsalix.Zalvalor.GraphQL.Infrastructure;

public class ZalvalorRootEntityBaseValidator : AbstractValidator<ZalvalorRootEntityBase>, IZalvalorRootEntityBaseValidator
{
    private readonly ITagRootValidationEngine _tagRootValidationEngine;

    public ZalvalorRootEntityBaseValidator(TagValidator tagValidator, ITagRootValidationEngine tagRootValidationEngine)
    {
        _tagRootValidationEngine = tagRootValidationEngine;
        
        // This rule is what requires tags. On its own, the root engine returns valid for an entity
        // with no tags.
        RuleFor(u => u.Tags)
            .Must(tags => tags != null && tags.Length > 0)
            .WithMessage("Tags array can not be null or empty");

        RuleForEach(u => u.Tags)
            .SetValidator(tagValidator);
    }

    public ValidationResult IsSatisfiedby(ZalvalorRootEntityBase entity, string entityName,
        bool forInsert)
    {
        var result = Validate(entity);

        if (!result.IsValid)
            return result;

        // The engine only runs on well-formed tags, so registry lookups never see an empty or
        // malformed tag name.
        return _tagRootValidationEngine.ValidateByTags(entity);
    }
}
