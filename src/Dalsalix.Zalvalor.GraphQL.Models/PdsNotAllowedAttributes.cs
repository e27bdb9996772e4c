/*
 * Provides two fixed lists of property names, one for mutations and one for queries. The mutation
 * list holds the eight read, write, update and delete role and id names, plus five creation,
 * tenant and last-update names. The query list holds only the eight role and id names.
 */
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.GraphQL.Models;

public static class PdsNotAllowedAttributes
{
    private static readonly List<string> MutationIgnoredPropertyNames = new List<string>
    {
        "RolesAllowedToRead",
        "IdsAllowedToRead",
        "RolesAllowedToWrite",
        "IdsAllowedToWrite",
        "RolesAllowedToUpdate",
        "IdsAllowedToUpdate",
        "RolesAllowedToDelete",
        "IdsAllowedToDelete",
        "CreateDate",
        "CreatedBy",
        "TenantId",
        "LastUpdateDate",
        "LastUpdatedBy"
    };

    private static readonly List<string> QueryIgnoredPropertyNames = new List<string>
    {
        "RolesAllowedToRead",
        "IdsAllowedToRead",
        "RolesAllowedToWrite",
        "IdsAllowedToWrite",
        "RolesAllowedToUpdate",
        "IdsAllowedToUpdate",
        "RolesAllowedToDelete",
        "IdsAllowedToDelete"
    };

    /// <summary>
    /// Returns the shared list itself, not a copy, so a caller that adds or removes items changes
    /// it for every later caller.
    /// </summary>
    public static List<string> Get()
    {
        return MutationIgnoredPropertyNames;
    }

    /// <summary>
    /// Also returns the shared instance, with the same effect on changes.
    /// </summary>
    public static List<string> GetQueryIgnored()
    {
        return QueryIgnoredPropertyNames;
    }
}
