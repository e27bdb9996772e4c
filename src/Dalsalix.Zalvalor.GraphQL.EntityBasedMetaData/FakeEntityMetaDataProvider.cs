using System.Collections.Generic;
using Dalsalix.Zalvalor.GraphQL.MetaDataContracts;
using Dalsalix.Zalvalor.GraphQL.MetaDataModels;

namespace Dalsalix.Zalvalor.GraphQL.EntityBasedMetaData;

/// <summary>
/// Represents a fake implementation of the IEntityMetaDataProvider interface.
/// </summary>
public class FakeEntityMetaDataProvider : IEntityMetaDataProvider
{
    /// <summary>
    /// Gets the entity metadata for the fake provider.
    /// </summary>
    /// <param name="recursive">Indicates whether to retrieve entity metadata recursively.</param>
    /// <returns>The collection of entity metadata.</returns>
    public IEnumerable<EntityMeta> Get(bool recursive = false)
    {
        // A new list is built on every call, so callers can change the result without affecting
        // later calls.
        return new List<EntityMeta>
        {
            new EntityMeta
            {
                // Data types are plain strings, and this single entity always carries exactly
                // these three attributes.
                EntityName = "TestModel",
                FullName = "Dalsalix.Zalvalor.Pds.Models.TestModel",
                AttributeMetas = new List<AttributeMeta>
                {
                    new AttributeMeta { Name = "Id", DataType = "Guid" },
                    new AttributeMeta { Name = "UserName", DataType = "String" },
                    new AttributeMeta { Name = "Age", DataType = "int" }
                }
            }
        };
    }
}
