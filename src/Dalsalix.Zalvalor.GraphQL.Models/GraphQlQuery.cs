/*
 * Holds a GraphQL request: operation name, named query, query text and variables as a JSON object.
 */
using Newtonsoft.Json.Linq;

namespace Dalsalix.Zalvalor.GraphQL.Models;

public class GraphQlQuery
{
    public string OperationName { get; set; }
    public string NamedQuery { get; set; }
    public string Query { get; set; }
    public JObject Variables { get; set; }
}
