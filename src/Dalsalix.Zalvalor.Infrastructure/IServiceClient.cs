namespace Dalsalix.Zalvalor.Infrastructure
{
    /// <summary>
    /// The calling service's message bus.
    /// </summary>
    public interface IServiceClient
    {
        /// <summary>
        /// The caller names T, the type the bus returns.
        /// </summary>
        T SendToExchange<T>(string exchangeName, object message, SecurityContext context);
        T SendToQueue<T>(string queueName, object message, SecurityContext context);
    }
}
