/*
 * Wires up the GraphQL data service client in a dependency injection container. It registers the
 * query, command, validation, caching, tenant and MongoDB repository services as singletons, then
 * scans assemblies for entity and tag validator types, then boots cached data. The order matters
 * because LoadTypes and the boot step each build a throwaway service provider from the collection
 * as it stands at that moment. Both temporary providers are disposed before the method returns, so
 * the singleton instances they create are separate from those the application's final provider
 * hands out.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Dalsalix.Zalvalor.GraphQL.Abstractions;
using Dalsalix.Zalvalor.GraphQL.CommandHandlers;
using Dalsalix.Zalvalor.GraphQL.EntityBasedMetaData;
using Dalsalix.Zalvalor.GraphQL.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.MetaDataContracts;
using Dalsalix.Zalvalor.GraphQL.QueryHandlers;
using Dalsalix.Zalvalor.GraphQL.Validators;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.Infrastructure;
using Microsoft.Extensions.Configuration;

namespace Dalsalix.Zalvalor.GraphQL.Extensions
{
    public static class GraphQLDataServiceClientExtension
    {
        /// <summary>
        /// Extension method called on the application's service collection during startup. The
        /// optional type lists, tenant ids and folder flag are passed unchanged to type scanning
        /// and the boot loader, and each may be null here.
        /// </summary>
        public static void AddGraphQLDataServiceClient(
           this IServiceCollection container,
           List<Type> EntityTypes = null,
           List<Type> TagValidatorTypes = null,
           IEnumerable<string> TenantIds = null,
           bool fromAppRootFolder = true)
        {
            container.AddSingleton<IGraphQLDataServiceClient, GraphQLDataServiceClient>();
            container.AddSingleton<GenericMongoQueryHandler>();
            container.AddSingleton<AggregateQueryHandler>();
            container.AddSingleton<ExportEntityDataCommandHandler>();
            container.AddSingleton<EntityExportCommandValidator>();
            container.AddSingleton<IEntityMetaDataProvider, PdsEntityMetaDataProvider>();
            container.AddSingleton<IEntityExportService, EntityExportService>();
            container.AddSingleton<GenericInsertCommandHandler>();
            container.AddSingleton<GenericDeleteCommandHandler>();
            container.AddSingleton<GenericUpdateCommandHandler>();
            container.AddSingleton<GenericPushUpdateCommandHandler>();
            container.AddSingleton<ChangeSecurityPermissionCommandHandler>();
            container.AddSingleton<GenericPullUpdateCommandHandler>();
            container.AddSingleton<IAssemblyLoaderService, AssemblyLoaderService>();
            container.AddSingleton<KeyBuilder>();
            container.AddSingleton<EntityCache>();
            container.AddSingleton<IRedisCacheStorage, RedisCacheStorage>();
            container.AddSingleton<AggregateQueryValidator>();
            container.AddSingleton<GenericQueryValidator>();
            container.AddSingleton<DefaultValueInjection>();
            container.AddSingleton<RoleInterpretor>();
            container.AddSingleton<RowLevelSecurityInjection>();
            container.AddSingleton<IBaseEntityValidator, BaseEntityValidator>();
            container.AddSingleton<IValidationRepository, ValidationRepository>();
            container.AddSingleton<Infrastructure.TagValidator>();
            container.AddSingleton<ITagBasedValidationEngine, TagBasedValidationEngine>();

            container.AddSingleton<ITagValidatorRegistry, TagValidatorRegistry>();

            container.AddSingleton<RowLevelSecurityValidator>();
            container.AddSingleton<GenericDeleteCommandValidator>();
            container.AddSingleton<ChangeSecurityPermissionCommandValidator>();
            container.AddSingleton<AggregateQueryValidator>();
            container.AddSingleton<GenericQueryValidator>();
            container.AddSingleton<IKeyStore, KeyStore>();
            container.AddSingleton<ITenants, Tenants>();
            container.AddSingleton<IZalvalorMongoDbDataContextProvider, ZalvalorMongoDbDataContextProvider>();
            container.AddSingleton<IRepository, MongoDbRepository>();
            container.AddSingleton<AccessTokenProvider>();
            container.AddSingleton<ITagRootValidationEngine, TagRootValidationEngine>();
            container.AddSingleton<IZalvalorRootEntityBaseValidator, ZalvalorRootEntityBaseValidator>();

            // Runs before the boot provider is built, so any registrations the tag validator scan
            // adds to the collection are visible to the boot step.
            LoadTypes(container, EntityTypes, TagValidatorTypes, fromAppRootFolder);

            using var bootServiceProvider = container.BuildServiceProvider();
            // Blocks on the asynchronous boot, so startup does not continue until cached data has
            // been loaded for the given tenants. An exception from Boot surfaces here and ends the
            // registration call.
            new CachedDataLoader(bootServiceProvider).Boot(TenantIds).GetAwaiter().GetResult();
        }

        private static void LoadTypes(
            IServiceCollection container,
            List<Type> EntityTypes,
            List<Type> TagValidatorTypes,
            bool fromAppRootFolder = true)
        {
            // This provider exists only to resolve the logger and configuration that scanning
            // needs. IConfiguration must already be registered, otherwise GetService returns null
            // and the indexer below throws.
            using var serviceProvider = container.BuildServiceProvider();
            var typeLoaderLogger = serviceProvider.GetService<ILogger<TypeLoader>>();
            var configuration = serviceProvider.GetService<IConfiguration>();
            // The root folder for assembly scanning comes from the AssemblyRootDirectory
            // configuration key. A missing key yields null, which is passed to both scans.
            var appRoot = configuration["AssemblyRootDirectory"];

            AssemblyLoaderService.ScanPrimaryEntities(
                appRoot,
                typeLoaderLogger,
                EntityTypes,
                fromAppRootFolder);

            // Unlike the entity scan, this one receives the service collection itself, along with
            // the same root, logger and folder flag.
            AssemblyLoaderService.ScanTagValidators(
                container,
                appRoot,
                typeLoaderLogger,
                TagValidatorTypes,
                fromAppRootFolder);
        }
    }
}
