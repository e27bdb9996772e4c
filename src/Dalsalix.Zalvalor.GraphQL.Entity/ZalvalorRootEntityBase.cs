namespace Dalsalix.Zalvalor.GraphQL.Entity
{
    /// <summary>
    /// The entity scan loads only classes deriving from this that also implement IRowLevelSecurity.
    /// </summary>
    public class ZalvalorRootEntityBase : EntityBase
    {
    }

    /// <summary>
    /// Marks the entities that the entity scan loads.
    /// </summary>
    public interface IRowLevelSecurity
    {
    }

    /// <summary>
    /// The platform's link entity, included in the metadata.
    /// </summary>
    public class Connection : EntityBase
    {
    }
}
