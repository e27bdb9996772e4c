/*
 * Declares the operations a data service client must offer. Each operation has a generic form that
 * names the entity by type parameter, and several also have a form that names it with an entity
 * name string. Filters, sorts and groupings are passed as strings. Writes report through Response,
 * whose Success is true when it carries no error messages.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.GraphQL.Abstractions
{
    public interface IGraphQLDataServiceClient
    {
        Task<bool> ExistsAsync<T>(string filter);
        Task<bool> ExistsAsync(string entityName, string filter);
        Task<long> CountAsync<T>(string filter);
        Task<Response> InsertAsync<T>(T record);
        /// <summary>
        /// This insert names the entity through entityName rather than a type parameter, and
        /// callers may omit entityName because it defaults to null.
        /// </summary>
        Task<Response> InsertAsync(object item, string entityName = null);
        Task<Response> DeleteAsync<T>(string filter);
        Task<Response> UpdateAsync<T>(IDictionary<string, object> updates, string filter);
        Task<Response> UpdateAsync(string entityName, IDictionary<string, object> updates, string filter);
        Task<Response> PushUpdateAsync<T>(IDictionary<string, object> updates, string filter, string UpdateQuery, string PushQuery, string ArrayFilter);
        Task<Response> PullUpdateAsync<T>(IDictionary<string, object> updates, string filter, string UpdateQuery, string PushQuery, string ArrayFilter);
        Task<T> GetItem<T>(string filter);
        Task<object> GetItem(string entityName, string filter);
        /// <summary>
        /// Returns results directly rather than as a Task, and pageNumber with pageSize select the
        /// page.
        /// </summary>
        IEnumerable<T> Query<T>(IEnumerable<string> fields, string filter, string sort, int pageNumber, int pageSize);
        IEnumerable<T> AggregateQuery<T>(IEnumerable<string> fields, string filter, string group, string sort, int pageNumber, int pageSize);

        Task<Response> ChangeSecurityPermissionAsync<T>(IEnumerable<string> idsAllowedToDelete, IEnumerable<string> idsAllowedToRead, IEnumerable<string> idsAllowedToUpdate, IEnumerable<string> rolesAllowedToDelete, IEnumerable<string> rolesAllowedToRead, IEnumerable<string> rolesAllowedToUpdate, string filter, string referenceId, bool isArchiveRequired);
        System.Type GetEntityType(string entityName);
    }
}
