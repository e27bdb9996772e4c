namespace Dalsalix.Zalvalor.GraphQL.Infrastructure
{
    // Registered by AddGraphQLDataServiceClient and never called: empty.
    public class RoleInterpretor
    {
    }
}
