/*
 * Gives each test class its own tenant: it seeds a new database under a random tenant id, then
 * builds a provider with the library registered for that tenant only. A single mutable security
 * context provider and a recording bus are registered ahead of the library, so tests can switch
 * users with As and read back every message sent. Client and Database are resolved again on each
 * access, and test classes run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.GraphQL.Abstractions;
using Dalsalix.Zalvalor.GraphQL.Extensions;
using Dalsalix.Zalvalor.Infrastructure;
using Example;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalsalix.Zalvalor.GraphQL.Tests
{
    // A calling service on a tenant of its own, seeded as the example seeds it, against the stand-ins.
    public class ServiceFixture
    {
        public IConfiguration Configuration { get; }
        /// <summary>
        /// Format "N" gives 32 hex digits without hyphens, so the id reads "Test" followed by those
        /// digits and doubles as the database name.
        /// </summary>
        public string TenantId { get; } = "Test" + Guid.NewGuid().ToString("N");
        public SecurityContextProvider Security { get; } = new SecurityContextProvider();
        public RecordingBus Bus { get; } = new RecordingBus();
        public ServiceProvider Provider { get; }
        public IGraphQLDataServiceClient Client => Provider.GetRequiredService<IGraphQLDataServiceClient>();
        public IMongoDatabase Database => new MongoClient(Configuration["MongoDbConnectionString"]).GetDatabase(TenantId);

        public ServiceFixture()
        {
            Configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
            // Seeding runs before the provider is built, so the tenant data is in place before any
            // service starts.
            Seed.Tenant(Configuration["MongoDbConnectionString"], Configuration["RootDatabaseName"], TenantId);
            // Sets a context before anything resolves the provider.
            As("ann", "editor");

            var services = new ServiceCollection();
            services.AddSingleton(Configuration);
            services.AddLogging();
            services.AddSingleton<ISecurityContextProvider>(Security);
            // The same Bus object serves both interfaces, so queue, exchange and notification
            // messages land in one ordered Sent list.
            services.AddSingleton<IServiceClient>(Bus);
            services.AddSingleton<IPushNotificationService>(Bus);
            services.AddGraphQLDataServiceClient(TenantIds: new[] { TenantId });
            Provider = services.BuildServiceProvider();
        }

        public void As(string userId, params string[] roles)
        {
            Security.Context = new SecurityContext { UserId = userId, TenantId = TenantId, Language = "en", Roles = roles };
        }

        public T Get<T>() => Provider.GetRequiredService<T>();
    }

    public class RecordingBus : IServiceClient, IPushNotificationService
    {
        public List<(string Name, object Message)> Sent { get; } = new();

        public T SendToExchange<T>(string exchangeName, object message, SecurityContext context) => Record<T>(exchangeName, message);

        public T SendToQueue<T>(string queueName, object message, SecurityContext context) => Record<T>(queueName, message);

        public Task NotifyAsync(object message)
        {
            Record<object>("notification", message);
            return Task.CompletedTask;
        }

        private T Record<T>(string name, object message)
        {
            Sent.Add((name, message));
            // The reply is a fresh T built with its parameterless constructor, so T must have one.
            return Activator.CreateInstance<T>();
        }
    }
}
