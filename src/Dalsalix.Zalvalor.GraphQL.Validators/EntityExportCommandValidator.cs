/*
 * Checks an entity export command with synchronous field rules and two asynchronous permission
 * checks. Projected fields are required unless only a count is wanted, and pages start at 1 with
 * at most 100 rows. One check loads the entity's readable-field data from EntityCache and requires
 * every projected field to be readable. The other loads column permissions from Redis and requires
 * at least one of them to be among the caller's security-context roles. The constructor stores the
 * services in public properties, and the checks read them from there.
 */
using Dalsalix.Zalvalor.Infrastructure;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Dalsalix.Zalvalor.GraphQL.Commands;
using Dalsalix.Zalvalor.GraphQL.Models;
using Dalsalix.Zalvalor.GraphQL.Infrastructure;

namespace Dalsalix.Zalvalor.GraphQL.Validators
{
    public class EntityExportCommandValidator:AbstractValidator<ExportEntityDataCommand>
    {
        public EntityCache EntityCache { get; set; }
        public IRepository Repository { get; set; }
        public IRedisCacheStorage RedisCacheStorage { get; set; }
        public ISecurityContextProvider SecurityDataProvider { get; set; }

        public EntityExportCommandValidator(ISecurityContextProvider securityDataProvider, IRedisCacheStorage redisCacheStorage, IRepository repository, EntityCache entityCache)
        {
            SecurityDataProvider = securityDataProvider;
            RedisCacheStorage = redisCacheStorage;
            Repository = repository;
            EntityCache = entityCache;

            // When ReturnCount is true, only a count is returned, so an empty projection is
            // accepted.
            RuleFor(p => p.ProjectedFields).NotEmpty().When(p => p.ReturnCount == false);
            RuleFor(p => p)
                .MustAsync(HasPermissionToSelect)
                .WithMessage("Failed to qualify UserReadableDatas");
            RuleFor(p => p)
                .MustAsync(HasEntityPermissionToSelect)
                .WithMessage("Failed to qualify EntityPermissions");
            RuleFor(p => p.PageNumber).NotEmpty().GreaterThan(0);
            RuleFor(p => p.PageSize).NotEmpty().LessThanOrEqualTo(100).WithMessage("PageSize should not be greater than 100");
        }

        private async Task<bool> HasPermissionToSelect(ExportEntityDataCommand query, CancellationToken cancellationToken)
        {
            var userReadableData = await EntityCache.Get<UserReadableData>(query.EntityName,"");
            if (userReadableData == null)
            {
                return false;
            }
            // ItemId is added to the readable list so that projecting it passes the check, and the
            // widened array is written back onto the object returned by Get.
            var readableFields = userReadableData.UserReadableFields.ToList();
            readableFields.Add("ItemId");
            userReadableData.UserReadableFields = readableFields.ToArray();
            // True only if no projected field is missing from the readable list. For example,
            // readable {Name} plus ItemId accepts [Name, ItemId] but rejects [Name, Email]. An
            // empty projection passes.
            return !query.ProjectedFields.Any(s => !userReadableData.UserReadableFields.Contains(s));
        }

        private async Task<bool> HasEntityPermissionToSelect(ExportEntityDataCommand query, CancellationToken cancellationToken)
            {
                var entityPermission = await RedisCacheStorage.Get<EntityColumnPermisssion>( query.EntityName,"");
                var roles = SecurityDataProvider.GetSecurityContext().Roles;
                // When the entity has no permission data, the rule fails rather than allowing
                // access.
                if (entityPermission == null || entityPermission.Permissions == null)
                {
                    return false;
                }
                var allowedPermissions = entityPermission.Permissions.ToList();
                // Passes when any permission entry appears in the caller's roles. Null roles give
                // null, which is not true, so they fail, and so does an empty permission list.
                return allowedPermissions.Any(p => roles?.Contains(p) == true);
            }
    }
}
