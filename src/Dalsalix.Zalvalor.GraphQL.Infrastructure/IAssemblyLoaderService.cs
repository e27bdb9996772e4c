/*
 * Resolves entity types at runtime by full name or entity name, plus the connection type and the
 * full set.
 */
using System;
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.GraphQL.Infrastructure
{
    public interface IAssemblyLoaderService
    {
        Type GetType(string typeFullName);
        Type GetEntityType(string entityName);
        Type GetConnectionEntityType();
        IEnumerable<Type> GetPdsEntityTypes();
    }
}
