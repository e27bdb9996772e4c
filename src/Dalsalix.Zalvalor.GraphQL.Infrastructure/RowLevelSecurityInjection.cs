/*
 * Adds the current user to an entity's id lists for read, write, update and delete, so the user
 * who saves an item passes the row-level filter on it later.
 */
using System.Linq;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.GraphQL.Infrastructure
{
    public class RowLevelSecurityInjection
    {
        private readonly ISecurityContextProvider securityContextProvider;

        public RowLevelSecurityInjection(ISecurityContextProvider securityContextProvider)
        {
            this.securityContextProvider = securityContextProvider;
        }

        /// <summary>
        /// Gives the current user read, write, update and delete rights on the entity, keeping the ones it holds.
        /// </summary>
        public void Inject(EntityBase entity)
        {
            // The user id is wrapped in a one-element array so it can serve both as the fallback
            // list and as the Union argument.
            var userId = new[] { securityContextProvider.GetSecurityContext().UserId };

            // A null list becomes just the user. Union drops duplicates, so [u2, u1] with user u1
            // stays [u2, u1] and null becomes [u1]. The role lists are left as they are.
            entity.IdsAllowedToRead = (entity.IdsAllowedToRead ?? userId).Union(userId).ToArray();
            entity.IdsAllowedToWrite = (entity.IdsAllowedToWrite ?? userId).Union(userId).ToArray();
            entity.IdsAllowedToUpdate = (entity.IdsAllowedToUpdate ?? userId).Union(userId).ToArray();
            entity.IdsAllowedToDelete = (entity.IdsAllowedToDelete ?? userId).Union(userId).ToArray();
        }
    }
}
