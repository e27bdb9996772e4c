using System.Collections.Generic;
using System.Linq;
using Dalsalix.Zalvalor.GraphQL.MetaDataContracts;
using Dalsalix.Zalvalor.GraphQL.MetaDataModels;

namespace Dalsalix.Zalvalor.GraphQL.EntityBasedMetaData;

/// <summary>
/// Helper class for building entity metadata.
/// </summary>
public static class PdsEntityMetaDataBuilderHelper
{
    /// <summary>
    /// Gets or sets the entity metadata list.
    /// </summary>
    private static Dictionary<string, EntityMeta> EntityMetaList { get; set; } = new();

    /// <summary>
    /// Retrieves the value from the entity metadata list based on the specified key.
    /// </summary>
    /// <param name="key">The key to search for in the entity metadata list.</param>
    /// <returns>The value from the entity metadata list corresponding to the specified key.</returns>
    public static EntityMeta GetEntityMetaListValue(string key)
    {
        // Throws KeyNotFoundException for a missing key, so check HasEntityMetaListKey first; a
        // null key throws ArgumentNullException.
        return EntityMetaList[key];
    }

    /// <summary>
    /// Sets the value in the entity metadata list based on the specified key.
    /// </summary>
    /// <param name="key">The key to search for in the entity metadata list.</param>
    /// <param name="value">The new value to set in the entity metadata list.</param>
    public static void SetEntityMetaListValue(string key, EntityMeta value)
    {
        // Assigning through the indexer replaces an existing entry instead of throwing on a
        // duplicate key.
        EntityMetaList[key] = value;
    }

    /// <summary>
    /// Gets a value indicating whether the entity metadata list contains the specified key.
    /// </summary>
    /// <param name="key">The key to search for in the entity metadata list.</param>
    /// <returns>True if the key is found, False otherwise.</returns>
    public static bool HasEntityMetaListKey(string key)
    {
        // Keys use the default string comparer, so matching is case-sensitive.
        return EntityMetaList.ContainsKey(key);
    }

    /// <summary>
    /// Clears the entity metadata list.
    /// </summary>
    public static void ClearEntityMetaList()
    {
        // The dictionary is static and shared, so clearing it removes entries for every caller.
        EntityMetaList.Clear();
    }
}
