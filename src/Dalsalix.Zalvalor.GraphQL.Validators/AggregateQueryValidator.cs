/*
 * FluentValidation rules for an aggregate query: entity name and group must be present, page
 * number must be above zero, and page size must be non-zero and at most 1000.
 */
using FluentValidation;
using Dalsalix.Zalvalor.GraphQL.Queries;

namespace Dalsalix.Zalvalor.GraphQL.Validators
{
    public class AggregateQueryValidator : AbstractValidator<AggregateQuery>
    {
        public AggregateQueryValidator()
        {
            RuleFor(p => p.EntityName).NotEmpty();
            RuleFor(p => p.Group).NotEmpty();
            RuleFor(p => p.PageNumber).NotEmpty().GreaterThan(0);
            RuleFor(p => p.PageSize).NotEmpty().LessThanOrEqualTo(1000);
        }
    }
}
