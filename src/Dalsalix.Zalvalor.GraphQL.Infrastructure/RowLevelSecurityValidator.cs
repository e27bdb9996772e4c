/*
 * Checks, with FluentValidation, that the current user holds at least one role listed in an
 * entity's cached column permission. The permission is read from Redis under the current tenant,
 * where CachedDataLoader stores it.
 */
using System.Linq;
using Dalsalix.Zalvalor.GraphQL.Models;
using Dalsalix.Zalvalor.Infrastructure;
using FluentValidation;

namespace Dalsalix.Zalvalor.GraphQL.Infrastructure
{
    public enum CommandType
    {
        InsertCommand
    }

    public class RowLevelSecurityValidatorModel
    {
        public string EntityName { get; set; }
        public CommandType CommandType { get; set; }
    }

    /// <summary>
    /// Valid when the entity's EntityColumnPermisssion lists one of the user's roles.
    /// </summary>
    public class RowLevelSecurityValidator : AbstractValidator<RowLevelSecurityValidatorModel>
    {
        private readonly IRedisCacheStorage redisCacheStorage;
        private readonly ISecurityContextProvider securityContextProvider;

        public RowLevelSecurityValidator(IRedisCacheStorage redisCacheStorage,
            ISecurityContextProvider securityContextProvider)
        {
            this.redisCacheStorage = redisCacheStorage;
            this.securityContextProvider = securityContextProvider;

            RuleFor(model => model.EntityName).Must(HavePermission)
                .WithMessage(model => $"User does not have permission on entity {model.EntityName}");
        }

        private bool HavePermission(string entityName)
        {
            // This blocks on the async Redis read, because Must takes a synchronous predicate.
            // With no tenant id given, the key uses the current request's tenant.
            var permission = redisCacheStorage.Get<EntityColumnPermisssion>(entityName).GetAwaiter().GetResult();
            var roles = securityContextProvider.GetSecurityContext().Roles;

            // A missing cache entry, a null Permissions list or null roles all mean no permission.
            // Example: Permissions [editor, admin] with roles [admin] passes, while roles [viewer]
            // fails.
            return permission?.Permissions != null && roles != null && permission.Permissions.Any(roles.Contains);
        }
    }
}
