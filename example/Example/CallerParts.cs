/*
 * Supplies the caller-side services that Program registers: a provider that hands back whatever
 * context was assigned to it, and a bus client and a notifier that send nothing and only print
 * each message as JSON.
 */
using System;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Infrastructure;
using Newtonsoft.Json;

namespace Example
{
    // The calling service's parts that the library asks for: who is calling, its bus and its notifier.
    public class SecurityContextProvider : ISecurityContextProvider
    {
        public SecurityContext Context { get; set; }

        public SecurityContext GetSecurityContext()
        {
            // Null until Context is assigned.
            return Context;
        }
    }

    public class PrintingServiceClient : IServiceClient
    {
        public T SendToExchange<T>(string exchangeName, object message, SecurityContext context)
        {
            Console.WriteLine($"  bus exchange {exchangeName}: {JsonConvert.SerializeObject(message)}");
            // The reply is a fresh default T, which throws for a class without a public
            // parameterless constructor.
            return Activator.CreateInstance<T>();
        }

        public T SendToQueue<T>(string queueName, object message, SecurityContext context)
        {
            Console.WriteLine($"  bus queue {queueName}: {JsonConvert.SerializeObject(message)}");
            return Activator.CreateInstance<T>();
        }
    }

    public class PrintingPushNotificationService : IPushNotificationService
    {
        public Task NotifyAsync(object message)
        {
            Console.WriteLine($"  notification: {JsonConvert.SerializeObject(message)}");
            // Already completed.
            return Task.CompletedTask;
        }
    }
}
