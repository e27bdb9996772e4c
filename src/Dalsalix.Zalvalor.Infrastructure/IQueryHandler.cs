namespace Dalsalix.Zalvalor.Infrastructure
{
    /// <summary>
    /// An abstract class, not an interface: the query handlers implement it with dynamic,
    /// which C# refuses for an interface (CS1966).
    /// </summary>
    public abstract class IQueryHandler<TQuery, TResponse>
    {
    }
}
