/*
 * Base of the per-tag validators, each checking one entity and returning its failures.
 */
using FluentValidation.Results;
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.GraphQL.TagValidator;

public abstract class ITagSpecificValidator
{
    public abstract ValidationResult IsSatisfiedby(EntityBase entity);
}
