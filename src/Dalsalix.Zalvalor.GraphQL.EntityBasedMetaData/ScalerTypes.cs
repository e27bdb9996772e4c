using System;
using System.Linq;
using Dalsalix.Zalvalor.GraphQL.EntityBasedMetaData;
using Dalsalix.Zalvalor.GraphQL.MetaDataModels;

namespace Dalsalix.Zalvalor.GraphQL.EntityBasedMetaData;

/// <summary>
/// Represents a helper class for scalar types.
/// </summary>
public static class ScalerTypes
{
    /// <summary>
    /// Represents an array of scalar types.
    /// </summary>
    private static readonly string[] Types =
    {
        "String",
        "Int32",
        "Int64",
        "Single",
        "Double",
        "Decimal",
        "Boolean",
        "Guid",
        "DateTime",
        "DateTimeOffset",
        "TimeSpan"
    };

    /// <summary>
    /// Determines whether a given type name is a scalar type.
    /// </summary>
    /// <param name="typeName">The name of the type.</param>
    /// <returns>True if the type is a scalar type; otherwise, false.</returns>
    public static bool IsScaler(string typeName)
    {
        // Matching is exact and case-sensitive on CLR names, so "int" or "string" return false
        // while "Int32" and "String" match; null returns false.
        return Types.Any(p => p == typeName);
    }

    /// <summary>
    /// Determines whether a given type is a scalar type.
    /// </summary>
    /// <param name="type">The type to check.</param>
    /// <returns>True if the type is a scalar type; otherwise, false.</returns>
    public static bool IsScaler(Type type)
    {
        // Type.Name has no namespace, and Nullable<int> yields "Nullable`1", so nullable scalars
        // return false.
        return IsScaler(type.Name);
    }
}
