using System;
using System.Linq;
using Dalsalix.Zalvalor.GraphQL.EntityBasedMetaData;
using Dalsalix.Zalvalor.GraphQL.MetaDataModels;

namespace Dalsalix.Zalvalor.GraphQL.EntityBasedMetaData;

/// <summary>
/// Provides information about unsupported types.
/// </summary>
public static class NotSupportedTypes
{
    /// <summary>
    /// An array of unsupported type names.
    /// </summary>
    private static readonly string[] types =
    {
        "Dictionary",
        "KeyValuePair",
        "TimeZone",
        "Object",
        "dynamic",
        "Dynamic"
    };

    /// <summary>
    /// Determines whether the specified type is not supported.
    /// </summary>
    /// <param name="type">The type to check.</param>
    /// <returns>True if the type is not supported; otherwise, false.</returns>
    public static bool IsNotSupported(Type type)
    {
        // Enums are refused wherever they are declared, before the namespace test.
        if (type.IsEnum)
        {
            return true;
        }

        // Only types in a System namespace can match, and the match is by substring of the name:
        // "Dictionary`2" contains "Dictionary", while a user class named ObjectInfo passes.
        return type.Namespace?.StartsWith("System") == true && types.Any(p => type.Name.Contains(p));
    }
}
