namespace Dalsalix.Zalvalor.Infrastructure
{
    // Registered by AddGraphQLDataServiceClient and never called: empty.
    public interface IKeyStore
    {
    }

    /// <summary>
    /// Empty, so resolving IKeyStore yields an object with no behaviour.
    /// </summary>
    public class KeyStore : IKeyStore
    {
    }

    public class AccessTokenProvider
    {
    }
}
