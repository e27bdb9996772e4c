/*
 * Contracts of the validation pipeline: a base validator that takes the entity name and an insert
 * flag, and engines that check an entity against the validators of its tags. Each of the two
 * exists both for EntityBase and for ZalvalorRootEntityBase.
 */
using Dalsalix.Zalvalor.GraphQL.Entity;
using FluentValidation.Results;

namespace Dalsalix.Zalvalor.GraphQL.Infrastructure
{
    public interface IBaseEntityValidator
    {
        ValidationResult IsSatisfiedby(EntityBase entity, string entityName, bool forInsert);
    }

    public interface ITagBasedValidationEngine
    {
        ValidationResult ValidateByTags(EntityBase entity);
    }

    public interface ITagRootValidationEngine
    {
        ValidationResult ValidateByTags(ZalvalorRootEntityBase entity);
    }

    public interface IZalvalorRootEntityBaseValidator
    {
        ValidationResult IsSatisfiedby(ZalvalorRootEntityBase entity, string entityName, bool forInsert);
    }
}
