/*
 * Loads assemblies from a folder by file-name pattern and returns their types that match a
 * predicate. AssemblyStore's cache ensures each file is loaded only once across calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Dalsalix.Zalvalor.GraphQL.Models;

namespace Dalsalix.Zalvalor.GraphQL.Infrastructure
{
    /// <summary>
    /// Loads the types of the assemblies of a folder; also the logger category of the scans.
    /// </summary>
    public class TypeLoader
    {
        public static IEnumerable<Type> Load(string rootDirectory, string assemblyName, Func<Type, bool> predicate,
            bool fromAppRootFolder = true)
        {
            // By default the folder is relative to the application base directory, and a null
            // rootDirectory means the base directory itself; with fromAppRootFolder false the path
            // is used as given.
            var directory = fromAppRootFolder
                ? Path.Combine(AppContext.BaseDirectory, rootDirectory ?? string.Empty)
                : rootDirectory;
            var types = new List<Type>();

            // The name is matched as a substring, so assemblyName Entities matches
            // Example.Entities.dll and any other file that contains it.
            foreach (var file in Directory.GetFiles(directory, $"*{assemblyName}*.dll"))
            {
                // The cache is keyed by full file path.
                if (!AssemblyStore.CachedAssemblies.TryGetValue(file, out var assembly))
                {
                    assembly = Assembly.LoadFrom(file);
                    AssemblyStore.CachedAssemblies[file] = assembly;
                }

                // GetTypes throws ReflectionTypeLoadException if any type in the assembly cannot
                // be loaded.
                types.AddRange(assembly.GetTypes().Where(predicate));
            }

            return types;
        }
    }
}
