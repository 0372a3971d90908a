/*
 * Unit tests for shared helpers: the collection and error-class extensions from ElveTo.Common, the
 * DirectoryEntry helpers read against people in a seeded test directory, and the case-insensitive
 * domain whitelist. Each directory entry is disposed by its using block.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ElveTo.ActiveDirectory.ForwardingService.Common;
using ElveTo.ActiveDirectory.ForwardingService.Common.Models;
using ElveTo.Common;
using Xunit;

namespace ElveTo.Tests
{
    public class CommonTests
    {
        [Fact]
        public async Task CollectionHelpers()
        {
            // Batches are turned into arrays so they compare by element. Five items in batches of
            // two leave a last batch of one.
            Assert.Equal(new[] { new[] { 1, 2 }, new[] { 3, 4 }, new[] { 5 } }, Enumerable.Range(1, 5).Partition(2).Select(batch => batch.ToArray()));
            // An empty source gives no batches at all, not one empty batch.
            Assert.Empty(new int[0].Partition(2));

            Assert.Equal("", new string[0].JoinAnd());
            Assert.Equal("a", new[] { "a" }.JoinAnd());
            Assert.Equal("a and b", new[] { "a", "b" }.JoinAnd());
            // A comma comes before "and" only from three items up; two items get no comma at all.
            Assert.Equal("a, b, and c", new[] { "a", "b", "c" }.JoinAnd());

            // In is true when the value equals any of the listed values.
            Assert.True(ErrorClass.Client.In(ErrorClass.System, ErrorClass.Client));
            Assert.False(ErrorClass.Client.In(ErrorClass.System));
            // Duplicates collapse, and the first-seen order a, b is what the assertion compares.
            Assert.Equal(new[] { "a", "b" }, LinqExtensions.ToHashSet(new[] { "a", "b", "a" }));
            // The results come back in the order of the tasks in the array.
            Assert.Equal(new[] { 1, 2 }, await new[] { Task.FromResult(1), Task.FromResult(2) }.ToArrayAsync());
        }

        [Fact]
        public void ErrorClassStatusCodes()
        {
            foreach (var errorClass in new[] { ErrorClass.NoError, ErrorClass.Permanent, ErrorClass.Temporary })
                Assert.Equal(HttpStatusCode.OK, errorClass.GetHttpStatusCode());
            foreach (var errorClass in new[] { ErrorClass.Client, ErrorClass.Configuration })
                Assert.Equal(HttpStatusCode.BadRequest, errorClass.GetHttpStatusCode());
            // An undefined value such as 42 falls through to 500, the same as System and Unknown.
            foreach (var errorClass in new[] { ErrorClass.System, ErrorClass.Unknown, (ErrorClass) 42 })
                Assert.Equal(HttpStatusCode.InternalServerError, errorClass.GetHttpStatusCode());
        }

        [Fact]
        public void DirectoryEntryHelpersOnSeededPeople()
        {
            using (var alice = SeededDirectory.Person("Alice Anders"))
            using (var bob = SeededDirectory.Person("Bob Berg"))
            using (var frank = SeededDirectory.Person("Frank Fisk"))
            {
                Assert.Equal("alice@elveto.test", alice.GetEmailAddress());
                Assert.Equal("bob@elveto.test", bob.GetEmailAddress());
                // A person with no address reads as an empty string, not null.
                Assert.Equal("", frank.GetEmailAddress());

                Assert.Equal("Alice Anders", alice.GetProperty("displayName"));
                // A missing attribute reads as null through GetProperty.
                Assert.Null(bob.GetProperty("displayName"));
                // GetRawProperty gives every value of a multi-valued attribute, in stored order
                // and with its case kept, so the primary "SMTP:" address and the "smtp:" alias
                // both appear.
                Assert.Equal(new[] { "SMTP:alice@elveto.test", "smtp:alice.alias@elveto.test" }, alice.GetRawProperty("proxyAddresses"));

                Assert.True(bob.HasRemoteMailbox());
                Assert.False(alice.HasRemoteMailbox());
            }
        }

        [Fact]
        public void DomainWhitelistIgnoresCase()
        {
            var checker = new DomainWhitelistChecker(new[] { "ELVETO.test" });
            using (var alice = SeededDirectory.Person("Alice Anders"))
            using (var dave = SeededDirectory.Person("Dave Dahl"))
            using (var frank = SeededDirectory.Person("Frank Fisk"))
            {
                Assert.True(checker.IsUserDomainWhitelisted(new User(alice)));
                Assert.False(checker.IsUserDomainWhitelisted(new User(dave)));
                // Frank's empty address yields an empty domain, which the list does not hold.
                Assert.False(checker.IsUserDomainWhitelisted(new User(frank)));
            }
        }
    }
}
