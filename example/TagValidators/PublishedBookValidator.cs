using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Example.Entities;
using FluentValidation.Results;

namespace TagValidators
{
    // The validator of the tag "published": a published book has a title and pages.
    public class PublishedBookValidator : ITagSpecificValidator
    {
        public override ValidationResult IsSatisfiedby(EntityBase entity)
        {
            var book = (Book)entity;
            var result = new ValidationResult();
            if (string.IsNullOrEmpty(book.Title) || book.Pages <= 0)
            {
                result.Errors.Add(new ValidationFailure(nameof(Book.Title), "A published book has a title and pages"));
            }

            return result;
        }
    }
}
