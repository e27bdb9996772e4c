/*
 * Finds entity classes and tag validator classes in assemblies that TypeLoader loads. Entities are
 * kept in a static sorted map keyed by full type name, and validators are registered as singletons
 * in a DI container. GetType, GetEntityType and GetPdsEntityTypes only read that map, so they
 * return nothing until ScanPrimaryEntities has run. The map is shared by all instances and keeps
 * growing across scans.
 */
using MongoDB.Bson.Serialization;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalsalix.Zalvalor.GraphQL.Extensions
{
    public class AssemblyLoaderService : IAssemblyLoaderService
    {
        /// <summary>
        /// Static, so entities added by any scan are visible to every instance. Keys are kept
        /// sorted, which sets the order GetEntityType searches in.
        /// </summary>
        private static readonly IDictionary<string, Type> primaryEntityDefinitions =
            new SortedDictionary<string, Type>();
        public Type GetType(string typeFullName)
        {
            if (!primaryEntityDefinitions.ContainsKey(typeFullName))
            {
                return null;
            }
            return primaryEntityDefinitions[typeFullName];
        }

        public Type GetEntityType(string entityName)
        {
            // Compares the short Name with case. If two namespaces hold the same Name, the entry
            // whose full name sorts first is returned. With no match it returns null.
            return primaryEntityDefinitions.Values.FirstOrDefault(value => value.Name.Equals(entityName));
        }

        public static void ScanPrimaryEntities(string entityAssemblyRootDirectory, ILogger<TypeLoader> logger, List<Type> EntityTypes = null, bool fromAppRootFolder = true)
        {
            var zalvalorRootEntityBaseType = typeof(ZalvalorRootEntityBase);
            var iRowLevelSecurityType = typeof(IRowLevelSecurity);

            // Keeps classes that both derive from ZalvalorRootEntityBase and implement
            // IRowLevelSecurity. A null or empty EntityTypes accepts all of them; otherwise only
            // the listed types pass.
            var entityTypes = TypeLoader.Load(entityAssemblyRootDirectory, "Entities",
                type =>
                    type.IsClass
                    &&
                    (zalvalorRootEntityBaseType.IsAssignableFrom(type))
                    &&
                    (iRowLevelSecurityType.IsAssignableFrom(type)) && (
                            (EntityTypes != null && EntityTypes.Count > 0 && EntityTypes.Contains(type))
                            || (EntityTypes == null || EntityTypes.Count == 0)
                        ),
                fromAppRootFolder
            );

            foreach (var entityType in entityTypes)
            {
                // This check ignores case, so a name differing only by case from a stored key is
                // skipped silently. Rescanning the same assemblies adds nothing.
                if (!primaryEntityDefinitions.Any(x => x.Key.Equals(entityType.FullName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    // Mongo's class map is set up before the type is recorded.
                    LookupBsonClassMap(entityType);
                    primaryEntityDefinitions.Add(entityType.FullName, entityType);
                    logger.LogInformation($"Entity {entityType.FullName} is loaded");
                }
            }
            // Reports the size of the whole map, including earlier scans, not just what this call
            // added.
            logger.LogInformation(string.Format("Scanner found a total of {0} entities.", primaryEntityDefinitions.Count()));
        }

        public static void ScanTagValidators(IServiceCollection container, string rootDirectory, ILogger<TypeLoader> logger, List<Type> tagValidatorTypes, bool fromAppRootFolder = true)
        {
            var validatorTypes = TypeLoader.Load(rootDirectory, "TagValidators",
                type =>
                    type.IsClass && !type.IsAbstract
                    && (typeof(ITagSpecificValidator).IsAssignableFrom(type)
                        || (type.BaseType is { IsGenericType: true } && type.GetMethod("IsSatisfiedby") != null))
                    && (tagValidatorTypes == null || tagValidatorTypes.Count == 0 || tagValidatorTypes.Contains(type)),
                fromAppRootFolder);

            foreach (var validatorType in validatorTypes)
            {
                container.AddSingleton(validatorType);
                logger.LogInformation($"Tag validator {validatorType.FullName} is registered");
            }
        }

        private static void LookupBsonClassMap(Type entityType)
        {
            if (!BsonClassMap.IsClassMapRegistered(entityType))
            {
                // LookupClassMap builds and registers the map when none exists.
                BsonClassMap.LookupClassMap(entityType);
            }
        }

        public Type GetConnectionEntityType()
        {
            return typeof(Connection);
        }
        public IEnumerable<Type> GetPdsEntityTypes()
        {
            // Applies the same criteria as the scan, so every stored entity qualifies.
            return primaryEntityDefinitions.Values
                .Where(p =>
                    typeof(ZalvalorRootEntityBase).IsAssignableFrom(p) &&
                    typeof(IRowLevelSecurity).IsAssignableFrom(p) &&
                    p.IsClass);
        }
    }
}
