using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.DataDefination.Core.PrimaryEntities.PlatformDataService;
using Dalsalix.Zalvalor.GraphQL.CommandHandlers;
using Dalsalix.Zalvalor.GraphQL.Commands;
using Dalsalix.Zalvalor.GraphQL.Events;
using Dalsalix.Zalvalor.GraphQL.Extensions;
using Dalsalix.Zalvalor.GraphQL.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.MetaDataContracts;
using Dalsalix.Zalvalor.GraphQL.Models;
using Dalsalix.Zalvalor.GraphQL.Queries;
using Dalsalix.Zalvalor.GraphQL.QueryHandlers;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.Infrastructure;
using Example.Entities;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TagValidators;
using Xunit;

namespace Dalsalix.Zalvalor.GraphQL.Tests
{
    // One test a job, through the library as AddGraphQLDataServiceClient joins it.
    public class JobTests : IClassFixture<ServiceFixture>
    {
        private static readonly string[] None = Array.Empty<string>();
        private static readonly Dictionary<string, object> NoUpdates = new();
        private readonly ServiceFixture fixture;

        public JobTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
            fixture.As("ann", "editor");
        }

        internal static Book NewBook(string title, params string[] tags) => new Book
        {
            ItemId = Guid.NewGuid().ToString(), Title = title, Pages = 100, Language = "en",
            PublishedOn = new DateTime(1965, 8, 1, 0, 0, 0, DateTimeKind.Utc),
            Tags = tags.Length == 0 ? new[] { "published" } : tags
        };

        internal static string ById(params Book[] books) =>
            $"{{_id: {{$in: [{string.Join(",", books.Select(b => $"'{b.ItemId}'"))}]}}}}";

        private async Task<Book> Inserted(Book book)
        {
            Assert.True((await fixture.Client.InsertAsync(book)).Success);
            return book;
        }

        private Book Stored(Book book) =>
            fixture.Database.GetCollection<Book>("Books").Find(b => b.ItemId == book.ItemId).SingleOrDefault();

        [Fact]
        public async Task Boot_scans_the_entities_registers_the_tag_validators_and_fills_the_caches()
        {
            Assert.Equal(typeof(Book), fixture.Client.GetEntityType("Book"));
            Assert.NotNull(fixture.Provider.GetService(typeof(PublishedBookValidator)));

            var permission = await fixture.Get<IRedisCacheStorage>().Get<EntityColumnPermisssion>("Book");
            Assert.Equal(new[] { "editor", "guest" }, permission.Permissions);
            var entityCache = fixture.Get<EntityCache>();
            Assert.Equal(new[] { "Title", "Pages", "PublishedOn" },
                (await entityCache.Get<UserReadableData>("Book")).UserReadableFields);
            Assert.Equal(new[] { "Book" },
                (await entityCache.Get<MicroservicesConfig>(nameof(MicroservicesConfig))).OrganizationalEntites);

            var onlyListed = new ServiceCollection();
            onlyListed.AddSingleton(fixture.Configuration);
            onlyListed.AddLogging();
            onlyListed.AddSingleton<ISecurityContextProvider>(fixture.Security);
            onlyListed.AddGraphQLDataServiceClient(TagValidatorTypes: new List<Type> { typeof(TagValidatorRegistrationError) },
                TenantIds: new[] { fixture.TenantId });
            Assert.DoesNotContain(onlyListed, service => service.ServiceType == typeof(PublishedBookValidator));
        }

        [Fact]
        public async Task Insert_stores_the_item_with_defaults_and_rights_logs_the_change_and_announces_it()
        {
            var book = await Inserted(NewBook("Dune"));
            var byName = NewBook("Emma");
            Assert.True((await fixture.Client.InsertAsync((object)byName, "Book")).Success);

            var stored = Stored(book);
            Assert.Equal(("ann", "ann", fixture.TenantId), (stored.CreatedBy, stored.LastUpdatedBy, stored.TenantId));
            Assert.All(new[] { stored.IdsAllowedToRead, stored.IdsAllowedToWrite, stored.IdsAllowedToUpdate, stored.IdsAllowedToDelete },
                ids => Assert.Equal(new[] { "ann" }, ids));
            Assert.NotNull(Stored(byName));
            Assert.Equal("Insert Operation", fixture.Database.GetCollection<ChangeLogs>("ChangeLogs")
                .Find(c => c.EntityItemId == book.ItemId).Single().Operation);
            Assert.Contains(fixture.Bus.Sent, sent => sent.Message is GraphQlDataChangeEvent change
                && change.EventType == "Book.Created" && change.JsonPayload.Contains(book.ItemId));
        }

        [Fact]
        public async Task Update_sets_and_increments_fields_and_tells_the_change_observer()
        {
            var book = await Inserted(NewBook("Emma"));

            var response = await fixture.Client.UpdateAsync<Book>(
                new Dictionary<string, object> { ["ItemId"] = book.ItemId, ["Title"] = "Emma, annotated", ["Pages"] = 120 }, ById(book));
            await fixture.Get<GenericUpdateCommandHandler>().HandleAsync(new GenericUpdateCommand
            {
                TypeName = "Book", TypeFullName = typeof(Book).FullName, Filter = ById(book),
                EntityData = new JObject(), IncQuery = "{Pages: 5}"
            });

            Assert.True(response.Success);
            Assert.Equal(("Emma, annotated", 125), (Stored(book).Title, Stored(book).Pages));
            Assert.Contains(fixture.Bus.Sent, sent => sent.Name == "GraphqlChangeObserver"
                && sent.Message is EntityUpdated updated && updated.AfterUpdate["Title"].Equals("Emma, annotated"));
        }

        [Fact]
        public async Task Push_update_adds_an_element_and_changes_one_through_an_array_filter()
        {
            var book = NewBook("Dune");
            book.Chapters = new[] { new Chapter { ChapterId = "1", Name = "Beginnings" } };
            await Inserted(book);

            var pushed = await fixture.Client.PushUpdateAsync<Book>(new Dictionary<string, object> { ["ItemId"] = book.ItemId },
                ById(book), null, "{Chapters: {ChapterId: '2', Name: 'Middle'}}", null);
            var changed = await fixture.Client.PushUpdateAsync<Book>(NoUpdates, ById(book),
                "{'Chapters.$[c].Name': 'Opening'}", null, "{'c.ChapterId': '1'}");

            var rights = await fixture.Client.PushUpdateAsync<Book>(NoUpdates, ById(book), "{RolesAllowedToRead: ['guest']}", null, null);

            Assert.True(pushed.Success && changed.Success);
            Assert.Equal(new[] { "Column level security failed" }, rights.ErrorMessages);
            Assert.Null(Stored(book).RolesAllowedToRead);
            Assert.Equal(new[] { "1 Opening", "2 Middle" }, Stored(book).Chapters.Select(c => $"{c.ChapterId} {c.Name}"));
        }

        [Fact]
        public async Task Pull_update_removes_the_matching_element()
        {
            var book = NewBook("Dune");
            book.Chapters = new[] { new Chapter { ChapterId = "1", Name = "Beginnings" }, new Chapter { ChapterId = "2", Name = "End" } };
            await Inserted(book);

            var response = await fixture.Client.PullUpdateAsync<Book>(new Dictionary<string, object> { ["ItemId"] = book.ItemId, ["Title"] = "Dune II" },
                ById(book), "{Chapters: {ChapterId: '2'}}", null, null);
            var rights = await fixture.Client.PullUpdateAsync<Book>(NoUpdates, ById(book), "{IdsAllowedToRead: 'ann'}", null, null);

            Assert.True(response.Success);
            Assert.Equal(new[] { "1" }, Stored(book).Chapters.Select(c => c.ChapterId));
            Assert.Equal("Dune II", Stored(book).Title);
            Assert.Equal(new[] { "Column level security failed" }, rights.ErrorMessages);
            Assert.Equal(new[] { "ann" }, Stored(book).IdsAllowedToRead);
        }

        [Fact]
        public async Task Delete_removes_the_item()
        {
            var book = await Inserted(NewBook("Notes", "draft"));

            var response = await fixture.Client.DeleteAsync<Book>(ById(book));

            Assert.True(response.Success);
            Assert.Null(Stored(book));
            Assert.Contains(fixture.Bus.Sent, sent => sent.Message is GraphQlDataChangeEvent change && change.EventType == "Book.Deleted");
        }

        [Fact]
        public async Task Change_security_permission_replaces_the_named_list_and_archives_each_change()
        {
            var book = await Inserted(NewBook("Emma"));

            foreach (var role in new[] { "guest", "reader" })
            {
                var response = await fixture.Client.ChangeSecurityPermissionAsync<Book>(None, None, None, None,
                    new[] { role }, None, ById(book), "ref-" + role, true);
                Assert.True(response.Success);
            }
            var unchanged = await fixture.Client.ChangeSecurityPermissionAsync<Book>(None, None, None, None, None,
                None, ById(book), "ref", false);

            Assert.Equal(new[] { "reader" }, Stored(book).RolesAllowedToRead);
            Assert.Equal(new[] { "ann" }, Stored(book).IdsAllowedToRead);
            var archives = fixture.Database.GetCollection<EntitySecurityPermissionsArchive>("EntitySecurityPermissionsArchives")
                .Find(a => a.OldId == book.ItemId).ToList();
            Assert.Equal(new[] { "ref-guest", "ref-reader" }, archives.Select(a => a.ReferenceId));
            Assert.Contains("At least one modification required", unchanged.ErrorMessages);
        }

        [Fact]
        public async Task Query_shows_only_the_items_and_columns_the_user_may_read()
        {
            var shared = NewBook("Shared");
            shared.RolesAllowedToRead = new[] { "guest", "visitor" };
            await Inserted(shared);
            var own = await Inserted(NewBook("Own"));
            var fields = new[] { "ItemId", "Title", "Pages" };

            var annSees = fixture.Client.Query<Book>(fields, ById(shared, own), "{Title: 1}", 1, 10).ToList();
            fixture.As("bob", "guest");
            var bobSees = fixture.Client.Query<Book>(fields, ById(shared, own), "{Title: 1}", 1, 10).ToList();
            fixture.As("carl", "visitor");
            var carlSees = fixture.Client.Query<Book>(fields, ById(shared, own), "{Title: 1}", 1, 10).Single();

            Assert.Equal(new[] { "Own 100", "Shared 100" }, annSees.Select(b => $"{b.Title} {b.Pages}"));
            Assert.Equal(new[] { "Shared 0" }, bobSees.Select(b => $"{b.Title} {b.Pages}"));
            Assert.Equal((shared.ItemId, null, 0), (carlSees.ItemId, carlSees.Title, carlSees.Pages));
        }

        [Fact]
        public async Task Aggregate_groups_the_readable_items_with_unwind_and_total_count()
        {
            var books = new[] { NewBook("A"), NewBook("B", "published", "draft"), NewBook("C") };
            books[2].Pages = 50;
            foreach (var book in books) await Inserted(book);

            var byLanguage = fixture.Client.AggregateQuery<Book>(null, ById(books),
                "{_id: '$Language', Pages: {$sum: '$Pages'}}", "{_id: 1}", 1, 10).Single();
            var response = (QueryResponse<dynamic>)await fixture.Get<AggregateQueryHandler>().HandleAsync(new AggregateQuery
            {
                EntityName = "Book", Filter = ById(books), Unwind = "Tags", Group = "{_id: '$Tags', Count: {$sum: 1}}",
                Sort = "{_id: 1}", ReturnCount = true, ReturnData = true, PageNumber = 1, PageSize = 10
            });

            Assert.Equal(("en", 250), (byLanguage.ItemId, byLanguage.Pages));
            Assert.Equal(2, response.TotalCount);
            Assert.Equal(new[] { "draft 1", "published 3" },
                response.Data.Select(group => (IDictionary<string, object>)group).Select(g => $"{g["_id"]} {g["Count"]}"));
        }

        [Fact]
        public async Task Count_exists_and_get_item_find_the_readable_item()
        {
            var book = await Inserted(NewBook("Emma"));

            Assert.Equal(1, await fixture.Client.CountAsync<Book>(ById(book)));
            Assert.True(await fixture.Client.ExistsAsync<Book>(ById(book)));
            Assert.True(await fixture.Client.ExistsAsync("Book", ById(book)));
            Assert.Equal("Emma", (await fixture.Client.GetItem<Book>(ById(book))).Title);
            Assert.Equal("Emma", ((Book)await fixture.Client.GetItem("Book", ById(book))).Title);
            fixture.As("bob");
            Assert.False(await fixture.Client.ExistsAsync<Book>(ById(book)));
            Assert.Null(await fixture.Client.GetItem<Book>(ById(book)));
            Assert.Null(await fixture.Client.GetItem("Book", ById(book)));
        }

        [Fact]
        public async Task Generic_query_pages_counts_sorts_case_insensitively_and_searches_full_text()
        {
            var books = new[] { NewBook("cherry banana"), NewBook("Banana split"), NewBook("apple") };
            foreach (var book in books) await Inserted(book);
            var handler = fixture.Get<GenericMongoQueryHandler>();
            GenericMongoQuery Query(string filter, string sort) => new GenericMongoQuery
            {
                TypeName = "Book", TypeFullName = typeof(Book).FullName, Filter = filter, Sort = sort,
                EntityMeta = fixture.Get<IEntityMetaDataProvider>().Get(true).Single(m => m.EntityName == "Book"),
                ProjectedFields = new List<string> { "ItemId", "Title" }, ReturnCount = true, IsCaseInsensitiveSort = true
            };

            var sorted = (QueryResponse<dynamic>)await handler.HandleAsync(Query(ById(books), "{Title: 1}"));
            var fullText = Query("{$text: {$search: 'banana cherry'}, " + ById(books).Substring(1), "{}");
            fullText.IsFullTextSearch = true;
            var found = (QueryResponse<dynamic>)await handler.HandleAsync(fullText);

            Assert.Equal(3, sorted.TotalCount);
            Assert.Equal(new[] { "apple", "Banana split", "cherry banana" }, sorted.Data.Select(b => (string)b.Title));
            Assert.Equal(new[] { "cherry banana", "Banana split" }, found.Data.Select(b => (string)b.Title));
        }

        [Fact]
        public async Task Export_writes_the_csv_from_the_first_page_and_notifies()
        {
            var books = new[] { NewBook("Emma"), NewBook("Dune") };
            books[0].PublishedOn = new DateTime(1815, 12, 23, 0, 0, 0, DateTimeKind.Utc);
            foreach (var book in books) await Inserted(book);
            ExportEntityDataCommand Export(int pageSize) => new ExportEntityDataCommand
            {
                EntityName = "Book", TypeName = "Book", FileId = Guid.NewGuid().ToString(), FilterQuery = ById(books),
                Sort = "{Title: 1}", ProjectedFields = new List<string> { "Title", "PublishedOn" }, PageSize = pageSize,
                TimezoneOffset = 90, ColumnTemplates = new[]
                {
                    new ColumnTemplate { ColumnName = "PublishedOn", AlliesName = "Published", ColumnType = ColumnTypes.DateTime, Format = "yyyy-MM-dd HH:mm" }
                }
            };
            var handler = fixture.Get<ExportEntityDataCommandHandler>();
            var export = Export(10);
            var tooLarge = Export(101);

            var response = await handler.HandleAsync(export);
            var refused = await handler.HandleAsync(tooLarge);
            fixture.Security.Context = new SecurityContext { UserId = "ann", TenantId = fixture.TenantId };
            var noRoles = await handler.HandleAsync(Export(10));

            string FileOf(ExportEntityDataCommand command) => Path.Combine(fixture.Configuration["ExportDirectory"], command.FileId + ".csv");
            Assert.Equal(CommandResponseStatusCodeEnum.Success, response.StatusCode);
            Assert.Equal("Title,Published\nDune,1965-08-01 01:30\nEmma,1815-12-23 01:30", File.ReadAllText(FileOf(export)));
            Assert.Contains("\\\"success\\\":true", JsonConvert.SerializeObject(fixture.Bus.Sent.Last(sent => sent.Name == "notification").Message));
            Assert.Contains("PageSize should not be greater than 100", refused.ErrorMessages);
            Assert.False(File.Exists(FileOf(tooLarge)));
            Assert.Equal(new[] { "Failed to qualify EntityPermissions" }, noRoles.ErrorMessages);
        }

        [Fact]
        public void Metadata_describes_entities_recursively_and_marks_unsupported_types()
        {
            var metas = fixture.Get<IEntityMetaDataProvider>().Get(true).ToList();

            var book = metas.Single(m => m.EntityName == "Book");
            var chapters = book.AttributeMetas.Single(a => a.Name == "Chapters");
            Assert.False(book.IsNotSupported);
            Assert.True(chapters.IsCollection);
            Assert.Equal(new[] { "ChapterId", "Name" }, chapters.ObjectTypeDetails.AttributeMetas.Select(a => a.Name));
            Assert.True(metas.Single(m => m.EntityName == "Author").IsNotSupported);
            Assert.Contains(metas, m => m.EntityName == "Connection");
        }
    }
}
