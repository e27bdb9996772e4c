/*
 * Holds the parameters of an aggregate request, with Filter starting as "{}" and every other
 * property left at its default.
 */
namespace Dalsalix.Zalvalor.GraphQL.Queries
{
    public class AggregateQuery
    {
        public AggregateQuery()
        {
            Filter = "{}";
        }
        public string EntityName { get; set; }
        public string Group { get; set; }
        public string Filter { get; set; }
        public string Unwind { get; set; }
        public string Sort { get; set; }
        public bool ReturnData { get; set; }
        public bool ReturnCount { get; set; }
        /// <summary>
        /// The constructor leaves PageNumber and PageSize unset, so both start at zero and
        /// ReturnData starts false.
        /// </summary>
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }
}
