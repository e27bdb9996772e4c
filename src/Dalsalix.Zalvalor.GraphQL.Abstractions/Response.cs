/*
 * Carries the error messages of a write, and a null or empty list counts as success.
 */
using System.Collections.Generic;
using System.Linq;



namespace Dalsalix.Zalvalor.GraphQL.Abstractions
{
    public class Response 
    {
        public IEnumerable<string> ErrorMessages { get; set; }
        
        public bool Success
        {
            get { return ErrorMessages == null || !ErrorMessages.Any(); }
        }
    }
}
