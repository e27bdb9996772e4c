/*
 * Holds one process-wide, settable map from string keys to loaded assemblies.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Dalsalix.Zalvalor.GraphQL.Models;

public static class AssemblyStore
{
    public static Dictionary<string, Assembly> CachedAssemblies { get; set; } = new Dictionary<string, Assembly>();
}
