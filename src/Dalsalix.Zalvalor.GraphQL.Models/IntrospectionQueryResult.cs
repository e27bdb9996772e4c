/*
 * Mirrors the JSON shape of a GraphQL introspection result. Property names such as __schema,
 * queryType and kind match the response keys, so the classes can bind by name. Many nested parts
 * are typed as object, so they stay untyped until a caller converts them.
 */
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.GraphQL.Models;

public class IntrospectionQueryResult
{
    public IntrospectionQueryResultDataSchema __schema { get; set; }
}

public class IntrospectionQueryResultDataSchema
{
    /// <summary>
    /// The query and mutation types share one class that holds only a name.
    /// </summary>
    public IntrospectionQueryResultDataSchemaqueryType queryType { get; set; }
    public IntrospectionQueryResultDataSchemaqueryType mutationType { get; set; }
    public object directives { get; set; }
    public string subscriptionType { get; set; }
    public IntrospectionQueryResultDataSchematypes[] types { get; set; }
}

public class IntrospectionQueryResultDataSchemaqueryType
{
    public string name { get; set; }
}

public class IntrospectionQueryResultDataSchematypes
{
    public string kind { get; set; }
    public string name { get; set; }
    public object description { get; set; }
    public object fields { get; set; }
    public object inputFields { get; set; }
    public object interfaces { get; set; }
    public object enumValues { get; set; }
    public object possibleTypes { get; set; }
}

/// <summary>
/// Typed form of one entry in a type's fields. IntrospectionQueryResultDataSchematypesFieldList
/// wraps a list of these, so the fields can be read as a typed list and not as an object.
/// </summary>
public class IntrospectionQueryResultDataSchematypesField
{
    public object description { get; set; }
    public string name { get; set; }
    public object args { get; set; }
    public object type { get; set; }
    public object isDeprecated { get; set; }
    public object deprecationReason { get; set; }
}

public class IntrospectionQueryResultDataSchematypesFieldList
{
    public List<IntrospectionQueryResultDataSchematypesField> fields { get; set; }
}
