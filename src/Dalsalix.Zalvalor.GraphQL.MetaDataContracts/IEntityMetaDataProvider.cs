/*
 * Supplies the entities' metadata; by default the call is not recursive.
 */
using System.Collections.Generic;
using Dalsalix.Zalvalor.GraphQL.MetaDataModels;

namespace Dalsalix.Zalvalor.GraphQL.MetaDataContracts;

public interface IEntityMetaDataProvider
{
    IEnumerable<EntityMeta> Get(bool recursive = false);
}
