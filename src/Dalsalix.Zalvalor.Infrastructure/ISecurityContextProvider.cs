namespace Dalsalix.Zalvalor.Infrastructure
{
    /// <summary>
    /// Implemented by the calling service, from its request.
    /// </summary>
    public interface ISecurityContextProvider
    {
        /// <summary>
        /// Its TenantId picks the tenant when a cache call passes none.
        /// </summary>
        SecurityContext GetSecurityContext();
    }
}
