/*
 * Seeds a fresh tenant and wires the configuration, logging, caller context, printing bus and
 * notifier into a service collection along with the data service client. It then inserts, queries,
 * updates, exports and deletes books through that client, printing each outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.GraphQL.Abstractions;
using Dalsalix.Zalvalor.GraphQL.CommandHandlers;
using Dalsalix.Zalvalor.GraphQL.Commands;
using Dalsalix.Zalvalor.GraphQL.Extensions;
using Dalsalix.Zalvalor.GraphQL.Models;
using Dalsalix.Zalvalor.Infrastructure;
using Example;
using Example.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

// A calling service: its configuration, logging, caller and bus, then the library's calls.
var configuration = new ConfigurationBuilder()
    .SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
// Each run gets a new id, and Seed names the tenant's database after it, so no run meets earlier
// data.
var tenantId = "Tenant" + Guid.NewGuid().ToString("N");
Seed.Tenant(configuration["MongoDbConnectionString"], configuration["RootDatabaseName"], tenantId);

var services = new ServiceCollection();
services.AddSingleton<IConfiguration>(configuration);
services.AddLogging();
services.AddSingleton<ISecurityContextProvider>(new SecurityContextProvider
{
    Context = new SecurityContext { UserId = "ann", TenantId = tenantId, Language = "en", Roles = new[] { "editor" } }
});
services.AddSingleton<IServiceClient, PrintingServiceClient>();
services.AddSingleton<IPushNotificationService, PrintingPushNotificationService>();
services.AddGraphQLDataServiceClient(TenantIds: new[] { tenantId });

var provider = services.BuildServiceProvider();
var client = provider.GetRequiredService<IGraphQLDataServiceClient>();

// Prints ok on success; otherwise it prints the error messages joined by semicolons.
void Print(string what, Response response) =>
    Console.WriteLine($"{what}: {(response.Success ? "ok" : string.Join("; ", response.ErrorMessages))}");

Console.WriteLine("Insert");
var chapters = new[] { new Chapter { ChapterId = "1", Name = "Beginnings" } };
// Dune has a title and 412 pages, so it passes the check that PublishedBookValidator makes for the
// published tag.
Print("  Dune", await client.InsertAsync(new Book
{
    ItemId = "dune", Title = "Dune", Language = "en", Pages = 412, PublishedOn = new DateTime(1965, 8, 1),
    Tags = new[] { "published" }, Chapters = chapters
}));
Print("  Emma", await client.InsertAsync(new Book
{
    ItemId = "emma", Title = "Emma", Language = "en", Pages = 474, PublishedOn = new DateTime(1815, 12, 23), Tags = new[] { "published" }
}));
Print("  Notes (draft)", await client.InsertAsync(new Book { ItemId = "notes", Title = "Notes", Language = "en", Tags = new[] { "draft" } }));
// This book has no title and Pages is left at 0, so it fails that check on both counts.
Print("  Untitled (published, no title)", await client.InsertAsync(new Book { Language = "en", Tags = new[] { "published" } }));

Console.WriteLine("Query, by pages");
// The filter is empty and the sort is by Pages descending, so Emma's 474 comes before Dune's 412.
foreach (var book in client.Query<Book>(new[] { "ItemId", "Title", "Pages" }, "{}", "{Pages: -1}", 1, 10))
{
    Console.WriteLine($"  {book.ItemId}: {book.Title}, {book.Pages} pages");
}

Console.WriteLine("Update");
Print("  Emma's pages", await client.UpdateAsync<Book>(new Dictionary<string, object> { ["Pages"] = 480 }, "{_id: 'emma'}"));
// Reads Emma back with the same filter to show the new page count.
Console.WriteLine($"  Emma now has {(await client.GetItem<Book>("{_id: 'emma'}")).Pages} pages");

Console.WriteLine("Export");
// Selects only books tagged published, sorted by title ascending. The template renames PublishedOn
// to Published and formats it, e.g. 1965-08-01 for Dune.
var export = await provider.GetRequiredService<ExportEntityDataCommandHandler>().HandleAsync(new ExportEntityDataCommand
{
    EntityName = "Book", TypeName = "Book", FileId = "books", FilterQuery = "{Tags: 'published'}", Sort = "{Title: 1}",
    ProjectedFields = new List<string> { "Title", "Pages", "PublishedOn" },
    ColumnTemplates = new[]
    {
        new ColumnTemplate { ColumnName = "PublishedOn", AlliesName = "Published", ColumnType = ColumnTypes.DateTime, Format = "yyyy-MM-dd" }
    }
});
Console.WriteLine($"  {export.StatusCode}:");
// Reads the file back from ExportDirectory under the FileId with a .csv ending.
Console.WriteLine(File.ReadAllText(Path.Combine(configuration["ExportDirectory"], "books.csv")));

Console.WriteLine("Delete");
Print("  Notes", await client.DeleteAsync<Book>("{_id: 'notes'}"));
// An empty filter counts all remaining books.
Console.WriteLine($"  {await client.CountAsync<Book>("{}")} books left");
