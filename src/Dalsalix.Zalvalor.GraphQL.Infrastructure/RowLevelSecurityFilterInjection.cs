/*
 * Adds row-level security to a MongoDB filter by field name, so it works on typed and on
 * BsonDocument collections alike.
 */
using System.Collections.Generic;
using System.Linq;
using Dalsalix.Zalvalor.Infrastructure;
using MongoDB.Driver;

namespace Dalsalix.Zalvalor.GraphQL.Infrastructure
{
    public enum PdsActionEnum
    {
        Read,
        Update,
        Delete,
        ExportData
    }

    public static class RowLevelSecurityFilterInjection
    {
        /// <summary>
        /// Keeps the items whose IdsAllowedTo{action} hold the user or RolesAllowedTo{action} one of the roles.
        /// </summary>
        public static FilterDefinition<T> InjectRowLevelSecurityFilter<T>(this FilterDefinition<T> filter,
            PdsActionEnum action, SecurityContext context, List<string> roles = null)
        {
            // Read and ExportData both fall to the Read lists, so exporting needs only read
            // rights.
            var allowedTo = action switch
            {
                PdsActionEnum.Update => "Update",
                PdsActionEnum.Delete => "Delete",
                _ => "Read"
            };
            var builder = Builders<T>.Filter;

            // The new clause is ANDed with the caller's filter. Explicit roles take precedence
            // over the context's roles; with neither, AnyIn gets an empty list and matches
            // nothing, so only the user id test remains. Example: Update, user u1, roles [admin]
            // gives filter AND (IdsAllowedToUpdate contains u1 OR RolesAllowedToUpdate contains
            // admin).
            return filter & (builder.AnyEq($"IdsAllowedTo{allowedTo}", context.UserId)
                             | builder.AnyIn($"RolesAllowedTo{allowedTo}", roles ?? context.Roles?.ToList() ?? new List<string>()));
        }
    }
}
