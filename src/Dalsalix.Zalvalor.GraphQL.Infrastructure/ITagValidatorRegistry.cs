/*
 * Declares the lookup that maps a tenant, an entity type name and that entity's tag names to the
 * validator objects to run against it.
 */
using System.Collections.Generic;
using MongoDB.Driver;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.GraphQL.Infrastructure;

public interface ITagValidatorRegistry
{
    IEnumerable<object> GetValidators(string tenantId, string entityName, IEnumerable<string> tagNames);
}
