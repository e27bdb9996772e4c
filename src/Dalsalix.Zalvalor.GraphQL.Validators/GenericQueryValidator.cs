/*
 * Checks a generic query's required fields and its paging limits.
 */
using FluentValidation;
using Dalsalix.Zalvalor.GraphQL.Queries;

namespace Dalsalix.Zalvalor.GraphQL.Validators
{
    public class GenericQueryValidator : AbstractValidator<GenericMongoQuery>
    {
        public GenericQueryValidator()
        {
            RuleFor(p => p.TypeName).NotEmpty();
            RuleFor(p => p.EntityMeta).NotEmpty();
            // Projected fields are required only when rows are returned, not for a count-only
            // query.
            RuleFor(p => p.ProjectedFields).NotEmpty().When(p => p.ReturnCount == false);
            RuleFor(p => p.PageNumber).NotEmpty().GreaterThan(0);
            // NotEmpty rejects a PageSize of 0, and the upper bound is 100.
            RuleFor(p => p.PageSize).NotEmpty().LessThanOrEqualTo(100).WithMessage("PageSize should not be greater than 100");
        }
    }
}
