/*
 * Settable record describing a type through three flags and an element Type with its name, with no
 * logic.
 */
using System;

namespace Dalsalix.Zalvalor.GraphQL.MetaDataModels
{
    public class AttrTypeDetails
    {
        public bool NotSupportedType { get; set; }
        public bool IsComplexObject { get; set; }
        public bool IsCollection { get; set; }
        public Type ElementType { get; set; }
        public string ElementTypeName { get; set; }
    }
}
