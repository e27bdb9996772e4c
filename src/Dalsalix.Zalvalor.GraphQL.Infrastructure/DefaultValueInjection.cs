/*
 * Fills the system fields of an entity from the current security context. It sets an id if none is
 * given, both date stamps to one UTC instant, the creator and updater, the tenant, and the
 * language when it is missing.
 */
using System;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.GraphQL.Infrastructure
{
    public class DefaultValueInjection
    {
        private readonly ISecurityContextProvider securityContextProvider;

        public DefaultValueInjection(ISecurityContextProvider securityContextProvider)
        {
            this.securityContextProvider = securityContextProvider;
        }

        public T Inject<T>(T entity) where T : EntityBase
        {
            var securityContext = securityContextProvider.GetSecurityContext();
            var now = DateTime.UtcNow;

            // A caller-supplied ItemId is kept; otherwise a new GUID string is used.
            if (string.IsNullOrEmpty(entity.ItemId))
            {
                entity.ItemId = Guid.NewGuid().ToString();
            }

            // Both dates take the same instant, so the item starts with CreateDate equal to
            // LastUpdateDate; any dates already on the entity are overwritten.
            entity.CreateDate = now;
            entity.LastUpdateDate = now;
            entity.CreatedBy = securityContext.UserId;
            entity.LastUpdatedBy = securityContext.UserId;
            // TenantId always comes from the context and overrides any value in the input.
            entity.TenantId = securityContext.TenantId;
            if (string.IsNullOrEmpty(entity.Language))
            {
                entity.Language = securityContext.Language;
            }

            return entity;
        }
    }
}
