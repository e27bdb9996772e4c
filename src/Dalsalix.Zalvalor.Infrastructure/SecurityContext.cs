/*
 * A request's identity: user, tenant, language, organization and roles, read by validators,
 * filters and stores.
 */
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class SecurityContext
    {
        public string UserId { get; set; }
        public string TenantId { get; set; }
        public string Language { get; set; }
        public string OrganizationId { get; set; }
        public IEnumerable<string> Roles { get; set; }
    }
}
