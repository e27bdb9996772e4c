/*
 * Loads every tenant's tag validator registrations from MongoDB when it is constructed. On
 * request, it turns an entity's tags into validator instances resolved from the service provider.
 * Missing registrations or unresolvable validator types are reported by yielding a
 * TagValidatorRegistrationError, which the engines run like any other validator.
 */
using FluentValidation.Results;
using Microsoft.Extensions.Logging;
using MongoDB.Driver;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalsalix.Zalvalor.GraphQL.Infrastructure;

public class TagValidatorRegistry : ITagValidatorRegistry
{
    private const string CollectionName = "TagValidators";
    private readonly IServiceProvider serviceProvider;
    private readonly ILogger<TagValidatorRegistry> logger;

    /// <summary>
    /// Holds the registrations of all tenants in one list, filled only during construction.
    /// </summary>
    private readonly List<TagValidatorEntity> tagValidators = new();

    public TagValidatorRegistry(ITenants tenants, IServiceProvider serviceProvider,
        IZalvalorMongoDbDataContextProvider mongodbDataContextProvider, ILogger<TagValidatorRegistry> logger)
    {
        this.serviceProvider = serviceProvider;
        this.logger = logger;
        LoadTagValidatorRegistrations(tenants, mongodbDataContextProvider);
    }

    private void LoadTagValidatorRegistrations(ITenants tenants,
        IZalvalorMongoDbDataContextProvider mongodbDataContextProvider)
    {
        // Each tenant is loaded in its own try, so a tenant whose collection read throws is logged
        // and skipped. Its tags then produce "No tag registration" errors on lookup.
        foreach (var tenant in tenants.GetAllRegisteredTenants())
            try
            {
                var validators = mongodbDataContextProvider.GetTenantDataContext(tenant.ItemId)
                    .GetCollection<TagValidatorEntity>(CollectionName).Find(_ => true).ToList();
                // The stored TenantId is overwritten with the tenant the record was read from,
                // because lookups match on that value.
                validators.ForEach(lr => lr.TenantId = tenant.ItemId);
                tagValidators.AddRange(validators);
            }
            catch (Exception ex)
            {
                logger.LogInformation("Exception occured loading tagvalidator for tenant{tenant}. Exception: {ex}",
                    tenant, Newtonsoft.Json.JsonConvert.SerializeObject(ex));
            }
    }

    /// <summary>
    /// This is a lazy iterator, so nothing is resolved until the caller enumerates it. Tags are
    /// processed in the given order, and the first error ends the sequence, so later tags are never
    /// checked.
    /// </summary>
    public IEnumerable<object> GetValidators(string tenantId, string entityName, IEnumerable<string> tagNames)
    {
        foreach (var tagName in tagNames)
        {
            // Matching uses string Equals, which is ordinal and case-sensitive for the tag, tenant
            // and entity names.
            var tagRegistrations = tagValidators.Where(r =>
                r.TagName.Equals(tagName) && r.TenantId.Equals(tenantId) && r.AppliesToEntity.Equals(entityName));
            if (!tagRegistrations.Any())
            {
                var errMsg =
                    $"No tag registration found for TagName: {tagName} that AppliesToEntity: {entityName} in tenant: {tenantId}. Are you missing tag validator entry in collection TagValidators?";
                yield return new TagValidatorRegistrationError { ErrorMessage = errMsg };

                yield break;
            }

            foreach (var reg in tagRegistrations)
            {
                // Registrations with ValidationRequire false yield nothing. A tag registered only
                // that way still counts as registered and adds no validator.
                if (!reg.ValidationRequire) continue;
                // The type name is qualified with the assembly name TagValidators. Type.GetType
                // returns null if that assembly or type cannot be found.
                var validatorType = Type.GetType($"{reg.ValidatorType}, TagValidators");
                var validator = validatorType == null ? null : serviceProvider.GetService(validatorType);
                if (validator == null)
                {
                    var errMsg =
                        $"No tag validator instance of type: {validatorType} found for TagName: {tagName} that AppliesToEntity: {entityName} in tenant: {tenantId}.";
                    yield return new TagValidatorRegistrationError { ErrorMessage = errMsg };

                    yield break;
                }

                yield return validator;
            }
        }
    }
}
