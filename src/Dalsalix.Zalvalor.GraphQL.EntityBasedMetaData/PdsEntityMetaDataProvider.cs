using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Dalsalix.Zalvalor.GraphQL.EntityBasedMetaData;
using Dalsalix.Zalvalor.GraphQL.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.MetaDataContracts;
using Dalsalix.Zalvalor.GraphQL.MetaDataModels;

namespace Dalsalix.Zalvalor.GraphQL.EntityBasedMetaData;

/// <summary>
/// Provides metadata for entities based on their properties.
/// </summary>
public class PdsEntityMetaDataProvider : IEntityMetaDataProvider
{
    /// <summary>
    /// Holds the last build, which is reused until Get is called with a different recursive flag.
    /// </summary>
    private List<EntityMeta> _cachedMetaData;
    private bool _cachedRecursive;

    /// <summary>
    /// Gets or sets the logger for the PDS entity metadata provider.
    /// </summary>
    public ILogger<PdsEntityMetaDataProvider> Log { get; set; }

    /// <summary>
    /// Gets or sets the assembly loader service.
    /// </summary>
    public IAssemblyLoaderService AssemblyLoaderService { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="PdsEntityMetaDataProvider"/> class.
    /// </summary>
    /// <param name="log">The logger.</param>
    /// <param name="assemblyLoaderService">The assembly loader service.</param>
    public PdsEntityMetaDataProvider(ILogger<PdsEntityMetaDataProvider> log, IAssemblyLoaderService assemblyLoaderService)
    {
        Log = log;
        AssemblyLoaderService = assemblyLoaderService;
    }

    /// <summary>
    /// Builds the metadata for an entity.
    /// </summary>
    /// <param name="type">The type of the entity.</param>
    /// <param name="recursive">Indicates whether to recursively build metadata for nested entities.</param>
    /// <returns>The metadata for the entity.</returns>
    private EntityMeta BuildEntityMeta(Type type, bool recursive)
    {
        // Entries are keyed by simple name, so two types sharing a Name share the first one built.
        if (PdsEntityMetaDataBuilderHelper.HasEntityMetaListKey(type.Name))
        {
            return PdsEntityMetaDataBuilderHelper.GetEntityMetaListValue(type.Name);
        }

        var entityMeta = new EntityMeta { EntityName = type.Name, FullName = type.FullName };
        // Registered before the properties are walked, so a self-referencing or cyclic type gets
        // back this partly built instance instead of recursing forever.
        PdsEntityMetaDataBuilderHelper.SetEntityMetaListValue(type.Name, entityMeta);

        var attributeMetas = new List<AttributeMeta>();
        var properties = type.GetProperties();

        foreach (var prop in properties)
        {
            var attributeMeta = new AttributeMeta { Name = prop.Name };
            var propTypeDetails = AttributeDetailsProvider.Get(prop.PropertyType);

            attributeMeta.DataType = propTypeDetails.ElementTypeName;

            // The first unsupported property ends the walk: it is kept as the last attribute, the
            // entity is flagged, and later properties are dropped.
            if (propTypeDetails.NotSupportedType)
            {
                attributeMetas.Add(attributeMeta);
                entityMeta.IsNotSupported = true;
                break;
            }

            if (propTypeDetails.IsCollection)
            {
                attributeMeta.IsCollection = true;
            }

            // Nested types are expanded only when recursive; an unsupported nested type flags this
            // entity too and ends the walk the same way.
            if (propTypeDetails.IsComplexObject && recursive)
            {
                var objTypeDetail = BuildEntityMeta(propTypeDetails.ElementType, true);
                attributeMeta.ObjectTypeDetails = objTypeDetail;
                if (objTypeDetail.IsNotSupported)
                {
                    attributeMetas.Add(attributeMeta);
                    entityMeta.IsNotSupported = true;
                    break;
                }
            }

            attributeMetas.Add(attributeMeta);
        }

        entityMeta.AttributeMetas = attributeMetas;
        return entityMeta;
    }

    /// <summary>
    /// Gets the entity metadata for all entities.
    /// </summary>
    /// <param name="recursive">Indicates whether to build metadata recursively for nested entities.</param>
    /// <returns>The entity metadata.</returns>
    public IEnumerable<EntityMeta> Get(bool recursive = false)
    {
        if (_cachedMetaData == null || _cachedRecursive != recursive)
        {
            // The helper's name-keyed list is shared, and clearing it stops a rebuild with the
            // other recursive flag from reusing metas built the first way.
            PdsEntityMetaDataBuilderHelper.ClearEntityMetaList();
            Log.LogDebug("1. EntityMetaData-Build:Start Going to Build Entity Meta data from Assembly directory");
            var entityMetas = new List<EntityMeta>();
            var pdsEntityTypes = AssemblyLoaderService.GetPdsEntityTypes();

            Log.LogDebug($"1.1 Found {pdsEntityTypes.Count()} entities to build metadata");
            foreach (var pdsEntityType in pdsEntityTypes)
            {
                var entityMeta = BuildEntityMeta(pdsEntityType, recursive);
                AddIfNotExist(entityMetas, entityMeta);
            }

            // The connection entity is added after the scanned ones, so a scanned type with the
            // same name is kept in its place.
            var connectionType = AssemblyLoaderService.GetConnectionEntityType();
            var connectionMetaData = BuildEntityMeta(connectionType, recursive);
            AddIfNotExist(entityMetas, connectionMetaData);

            Log.LogDebug($"1.1 Metadata build done {entityMetas.Count} entities");
            Log.LogDebug("1. EntityMetaData-Build:Finished successfully.");

            _cachedMetaData = entityMetas.ToList();
            _cachedRecursive = recursive;
        }

        return _cachedMetaData;
    }

    /// <summary>
    /// Keeps the first entity for each name; later ones with the same name are only logged.
    /// </summary>
    private void AddIfNotExist(List<EntityMeta> entityMetas, EntityMeta entityMeta)
    {
        if (entityMetas.Any(p => p.EntityName == entityMeta.EntityName))
        {
            Log.LogInformation("Failed to load entity:: " + entityMeta.EntityName);
            return;
        }

        entityMetas.Add(entityMeta);
    }
}
