/*
 * Carries the options of a generic query: projected fields, filter, sort, paging, flags for
 * returning data or a count, and type metadata.
 */
using System.Collections.Generic;
using Dalsalix.Zalvalor.GraphQL.MetaDataModels;

namespace Dalsalix.Zalvalor.GraphQL.Queries
{
    public class GenericQuery
    {
        /// <summary>
        /// Only ReturnData, PageNumber and PageSize get defaults here (true, 1 and 10); Filter,
        /// Sort and ProjectedFields stay null unless a subclass or caller sets them.
        /// </summary>
        public GenericQuery()
        {
            ReturnData = true;
            PageNumber = 1;
            PageSize = 10;
        }
        public List<string> ProjectedFields { get; set; }
        public string Filter { get; set; }
        public string Sort { get; set; }
        public bool ReturnCount { get; set; }
        public bool ReturnData { get; set; }
        public bool IsFullTextSearch { get; set; }
        public bool IsCaseInsensitiveSort { get; set; }
        public string Unwind { get; set; }
        public string TypeName { get; set; }
        public string TypeFullName { get; set; }
        public EntityMeta EntityMeta { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
    }
}
