/*
 * Extends GenericQuery so that Filter and Sort start as "{}" instead of null.
 */
namespace Dalsalix.Zalvalor.GraphQL.Queries
{
    public class GenericMongoQuery : GenericQuery
    {
        public GenericMongoQuery()
        {
            Filter = "{}";
            Sort = "{}";
        }
    }
}
