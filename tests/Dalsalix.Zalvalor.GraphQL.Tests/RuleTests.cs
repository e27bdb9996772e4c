/*
 * Checks the rules, branches and error paths underneath the jobs: validation messages on insert,
 * each tag rule, the shape of the row-level security filter, refusals of update and delete, and
 * the validators for security changes and paging. Items and `_id` filters come from
 * `JobTests.NewBook` and `JobTests.ById`, and go through the client of the shared fixture. Several
 * tests switch the current user with `fixture.As` partway through, so each test starts by
 * resetting the user to ann with the editor role.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.GraphQL.CommandHandlers;
using Dalsalix.Zalvalor.GraphQL.Commands;
using Dalsalix.Zalvalor.GraphQL.Events;
using Dalsalix.Zalvalor.GraphQL.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.Queries;
using Dalsalix.Zalvalor.GraphQL.Validators;
using Dalsalix.Zalvalor.Infrastructure;
using Example.Entities;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalsalix.Zalvalor.GraphQL.Tests
{
    // The rules, branches and error paths that the jobs rest on.
    public class RuleTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture fixture;

        public RuleTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
            // xUnit builds a new test class instance for each test but shares one fixture across
            // the class, so this reset clears any user a previous test left behind.
            fixture.As("ann", "editor");
        }

        /// <summary>
        /// Only the messages are kept, so a test can compare the exact list of refusals.
        /// </summary>
        private async Task<IEnumerable<string>> InsertErrors(Book book) => (await fixture.Client.InsertAsync(book)).ErrorMessages;

        [Fact]
        public async Task Insert_is_refused_with_the_validators_message()
        {
            // Each book breaks exactly one field, so each insert reports exactly one message.
            var noLanguage = JobTests.NewBook("Dune");
            noLanguage.Language = null;
            var noTags = JobTests.NewBook("Dune");
            noTags.Tags = null;

            Assert.Equal(new[] { "Language field should not be empty" }, await InsertErrors(noLanguage));
            Assert.Equal(new[] { "Tags array can not be null or empty" }, await InsertErrors(noTags));
            Assert.Equal(new[] { "Tag should not end with space." }, await InsertErrors(JobTests.NewBook("Dune", "draft ")));
            // StartsWith is used because the message continues past the entity name.
            Assert.StartsWith("No tag registration found for TagName: secret that AppliesToEntity: Book",
                (await InsertErrors(JobTests.NewBook("Dune", "secret"))).Single());
            // With no tags given, NewBook sets the tag "published", and that tag brings a rule
            // that an empty title breaks.
            Assert.Equal(new[] { "A published book has a title and pages" }, await InsertErrors(JobTests.NewBook("")));
            // carl's only role, visitor, is not among the roles with permission on Book, so the
            // insert is refused before any field is checked.
            fixture.As("carl", "visitor");
            Assert.Equal(new[] { "User does not have permission on entity Book" }, await InsertErrors(JobTests.NewBook("Dune")));
        }

        /// <summary>
        /// A null expected message means the tag passes with no error; SingleOrDefault throws on
        /// two errors, so each bad tag must break exactly one rule.
        /// </summary>
        [Theory]
        [InlineData("", "Null or empty string can not be a valid tag")]
        [InlineData("a tag that is longer than sixty four letters, which no tag may be..", "Tag Length should not be more than 64.")]
        [InlineData(" lead", "Tag should not begin with space.")]
        [InlineData("tag_name", "One ore more invalid character found in tag some of your tag names.Use only alphaneumaric English letters.")]
        [InlineData("two  spaces", "Redundant Space is no allowed for tag")]
        [InlineData("Well-formed tag 2", null)]
        public void Tag_validator_rules(string tag, string message)
        {
            // The validator is built directly and run on the bare string, without the service
            // provider.
            var result = new Infrastructure.TagValidator().Validate(tag);

            Assert.Equal(message, result.Errors.Select(e => e.ErrorMessage).SingleOrDefault());
        }

        /// <summary>
        /// ExportData checks the Read lists, so an export can reach exactly the rows a query can.
        /// </summary>
        [Theory]
        [InlineData(PdsActionEnum.Read, "Read")]
        [InlineData(PdsActionEnum.ExportData, "Read")]
        [InlineData(PdsActionEnum.Update, "Update")]
        [InlineData(PdsActionEnum.Delete, "Delete")]
        public void Row_level_security_filter_asks_for_the_users_id_or_role_for_the_action(PdsActionEnum action, string allowedTo)
        {
            var context = new SecurityContext { UserId = "ann", Roles = new[] { "editor" } };

            // The BsonDocument converts implicitly to a filter definition, and Render turns the
            // result back into a document so it can be compared whole.
            var filter = ((FilterDefinition<BsonDocument>)BsonDocument.Parse("{Title: 'Dune'}"))
                .InjectRowLevelSecurityFilter(action, context)
                .Render(BsonDocumentSerializer.Instance, BsonSerializer.SerializerRegistry);

            // For Update, the expected filter is {Title: 'Dune', $or: [{IdsAllowedToUpdate:
            // 'ann'}, {RolesAllowedToUpdate: {$in: ['editor']}}]}; the original condition stays,
            // and the user's id or any of the user's roles must match.
            Assert.Equal(BsonDocument.Parse($"{{Title: 'Dune', $or: [{{IdsAllowedTo{allowedTo}: 'ann'}}, {{RolesAllowedTo{allowedTo}: {{$in: ['editor']}}}}]}}"), filter);
        }

        [Fact]
        public async Task Update_is_refused_without_the_right_to_the_item_or_to_the_column()
        {
            var book = JobTests.NewBook("Emma");
            // Giving guest update rights on the row lets bob past the row check, so his later
            // refusals come from the column check.
            book.RolesAllowedToUpdate = new[] { "guest" };
            await fixture.Client.InsertAsync(book);
            var pages = new Dictionary<string, object> { ["Pages"] = 1 };

            // carl has no roles and is not the creator, so he fails on the row itself.
            fixture.As("carl");
            var noRight = await fixture.Client.UpdateAsync<Book>(pages, JobTests.ById(book));
            fixture.As("bob", "guest");
            var noColumn = await fixture.Client.UpdateAsync<Book>(pages, JobTests.ById(book));
            var title = await fixture.Client.UpdateAsync<Book>(new Dictionary<string, object> { ["Title"] = "Emma!" }, JobTests.ById(book));
            // An increment through IncQuery faces the same column check as a set of Pages, while
            // setting Title is allowed.
            var increment = await fixture.Get<GenericUpdateCommandHandler>().HandleAsync(new GenericUpdateCommand
            {
                TypeName = "Book", TypeFullName = typeof(Book).FullName, Filter = JobTests.ById(book),
                EntityData = new JObject(), IncQuery = "{Pages: 5}"
            });

            Assert.Equal(new[] { "Current user does not have permission to update the entity" }, noRight.ErrorMessages);
            Assert.Equal(new[] { "Column level security failed" }, noColumn.ErrorMessages);
            Assert.Equal(new[] { "Column level security failed" }, increment.ErrorMessages);
            Assert.True(title.Success);
        }

        [Fact]
        public async Task Delete_is_refused_when_nothing_matches_or_the_user_may_not_delete()
        {
            var book = JobTests.NewBook("Emma");
            await fixture.Client.InsertAsync(book);

            // The first two cases fail before any rights are checked: one on a filter that matches
            // nothing, the other on an empty filter.
            var nothing = await fixture.Client.DeleteAsync<Book>("{_id: 'no such book'}");
            var noFilter = await fixture.Client.DeleteAsync<Book>("");
            // guest was never granted delete on this row, so bob is refused even though the filter
            // matches.
            fixture.As("bob", "guest");
            var notAllowed = await fixture.Client.DeleteAsync<Book>(JobTests.ById(book));

            Assert.Equal(new[] { "No documents found" }, nothing.ErrorMessages);
            Assert.Equal(new[] { "Filter cannot be empty" }, noFilter.ErrorMessages);
            Assert.Equal(new[] { "User does not have enough permission to perform this operation" }, notAllowed.ErrorMessages);
        }

        [Fact]
        public void Change_security_permission_needs_an_entity_a_filter_and_a_reference_for_an_archive()
        {
            var validator = new ChangeSecurityPermissionCommandValidator();
            var command = new ChangeSecurityPermissionCommand
            {
                Filter = "{}", EntityName = "Book", EntityFullName = typeof(Book).FullName, RolesAllowedToRead = new[] { "guest" }
            };

            // This passes with an entity, a filter and one list to change, and with no archive
            // asked for.
            Assert.True(validator.Validate(command).IsValid);
            // Asking for an archive without a ReferenceId, plus blanking EntityName, gives exactly
            // these two errors, in this order.
            command.IsArchiveRequired = true;
            command.EntityName = "";
            Assert.Equal(new[] { "EntityName", "ReferenceId" }, validator.Validate(command).Errors.Select(e => e.PropertyName));
        }

        [Fact]
        public void Paging_rules_of_the_queries()
        {
            // The aggregate accepts a page size of 1000 while the generic query accepts 100, so
            // the two use different limits.
            var aggregate = new AggregateQuery { EntityName = "Book", Group = "{_id: 1}", PageNumber = 1, PageSize = 1000 };
            var query = new GenericMongoQuery
            {
                TypeName = "Book", EntityMeta = new MetaDataModels.EntityMeta(), ReturnCount = true, PageSize = 100
            };

            Assert.True(new AggregateQueryValidator().Validate(aggregate).IsValid);
            Assert.True(new GenericQueryValidator().Validate(query).IsValid);
            aggregate.PageSize = 1001;
            aggregate.PageNumber = 0;
            query.PageSize = 101;
            // Without ReturnCount, the generic query requires ProjectedFields, which this query
            // lacks.
            query.ReturnCount = false;
            // Distinct is applied because one property may fail more than one rule.
            Assert.Equal(new[] { "PageNumber", "PageSize" }, new AggregateQueryValidator().Validate(aggregate).Errors.Select(e => e.PropertyName).Distinct());
            Assert.Equal(new[] { "ProjectedFields", "PageSize" }, new GenericQueryValidator().Validate(query).Errors.Select(e => e.PropertyName));
        }

        [Fact]
        public void Entity_updated_prints_each_update_or_says_there_is_none()
        {
            var updated = new EntityUpdated { AfterUpdate = new Dictionary<string, object> { ["Pages"] = 480, ["Title"] = "Emma" } };

            // Newlines are normalised so the check holds on any platform; lines follow the
            // dictionary's insertion order.
            Assert.Equal("Pages : 480\nTitle : Emma\n", updated.PrintUpdates().Replace("\r\n", "\n"));
            // An event with no updates prints this fixed text instead.
            Assert.Equal("No update from pds update command handler", new EntityUpdated().PrintUpdates());
        }
    }
}
