using System.Collections.Generic;
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Example.Entities
{
    // Its Links are a Dictionary, a type the entity metadata marks as not supported.
    public class Author : ZalvalorRootEntityBase, IRowLevelSecurity
    {
        public string Name { get; set; }
        public Dictionary<string, string> Links { get; set; }
    }
}
