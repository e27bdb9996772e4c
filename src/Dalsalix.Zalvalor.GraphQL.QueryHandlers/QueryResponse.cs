/*
 * Result envelope returned by the query handlers, carrying page data, a count and any validation
 * outcome.
 */
using System.Collections.Generic;
using FluentValidation.Results;

namespace Dalsalix.Zalvalor.GraphQL.QueryHandlers
{
    public class QueryResponse<T>
    {
        public bool Success { get; set; }
        public IEnumerable<T> Data { get; set; }
        public IEnumerable<T> FullTextSearchData { get; set; }
        /// <summary>
        /// Stays 0 unless the query requested a count.
        /// </summary>
        public long TotalCount { get; set; }
        public ValidationResult ValidationResult { get; set; }
        public string ErrorMessage { get; set; }
    }
}
