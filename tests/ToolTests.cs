/*
 * End-to-end tests of the diagnostics tool. Each test makes its own Installation, runs the tool
 * with command-line arguments or feeds an interactive session through standard input, and checks
 * the printed text. User and group lookups go to the seeded local directory, whose object GUIDs
 * are read live through GuidOf rather than fixed in the tests.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElveTo.Tests
{
    public class ToolTests
    {
        /// <summary>
        /// Reads the objectGUID of a seeded entry, so the user commands refer to whatever ids the
        /// directory holds at run time.
        /// </summary>
        static string GuidOf(string commonName)
        {
            using (var entry = SeededDirectory.Person(commonName))
                return entry.Guid.ToString();
        }

        [Fact]
        public void HelpListsEveryActionAndInteractiveModeGoesOnAfterAFailure()
        {
            // With no config given, this installation keeps the shipped config.json.
            var installation = new Installation();
            var help = installation.Tool("", "-?");
            Assert.Contains("Config [<action>]", help);
            Assert.Contains("Group -options", help);
            Assert.Contains("User -options", help);

            // Deleting the config makes the interactive config command fail. The session must
            // print the help first (the StartsWith check), then the error, then a further >
            // prompt, which shows it went on to read exit.
            File.Delete(Path.Combine(installation.Folder, "config.json"));
            var session = installation.Tool("config\nexit\n");
            Assert.StartsWith(help.Trim(), session.Trim());
            var afterFailure = session.Substring(session.IndexOf(">Could not find file", StringComparison.Ordinal));
            Assert.Contains("config.json", afterFailure);
            Assert.Contains("\n>", afterFailure);
        }

        [Fact]
        public void ConfigShowsTheFileAndValidatesIt()
        {
            var installation = new Installation(Installation.LocalConfig());
            // The config action prints the file as JSON, so parsing it and comparing with a fresh
            // LocalConfig checks that nothing was lost or changed.
            var shown = JObject.Parse(installation.Tool("", "config"));
            Assert.True(JToken.DeepEquals(Installation.LocalConfig(), shown));

            var validation = installation.Tool("", "config", "validate");
            // Splitting on the phrase and subtracting one counts its occurrences: three pieces
            // mean the phrase appears exactly twice.
            Assert.Equal(2, validation.Split("No issues were found.").Length - 1);

            // The config.json in the service project is the shipped one, which validate reports as
            // not yet set up.
            installation.WriteConfig(File.ReadAllText(Path.Combine(Installation.Root, "ElveTo.ActiveDirectory.ForwardingService", "config.json")));
            Assert.Contains("Configuration file is un-configured.", installation.Tool("", "config", "validate"));
        }

        [Fact]
        public void ValidateReportsEachKindOfMistake()
        {
            var installation = new Installation();
            installation.WriteConfig(@"{ 'Configured': true, 'Syncs': [
                { 'Id': 'a', 'Account': { 'Hostname': '' },
                  'Users': { 'Groups': [], 'Tags': { 'G': [ 'ROLE_BAD', 'RECEPTION_MEMBERSHIP: Lobby', 'RECEPTION_MEMBERSHIP:' ] } } },
                { 'Id': 'b', 'Token': '<token>', 'Account': { 'Hostname': 'ldap://x' },
                  'Users': { 'Groups': [ 'G' ], 'Tags': { 'G': [ 'ROLE_OWNER' ] } },
                  'Hosts': { 'Groups': [ 'R' ], 'Tags': {} } } ] }");
            var output = installation.Tool("", "config", "validate");

            Assert.Contains("Sync has no token.", output);
            Assert.Contains("Sync token is invalid (\"<token>\")", output);
            Assert.Contains("No Active Directory hostname specified.", output);
            Assert.Contains("Hostname (ldap://x) must begin with \"LDAP://\"", output);
            Assert.Contains("No groups specified.", output);
            // Each tag is printed on its own line, with the reason indented beneath it.
            Assert.Contains("Tag: ROLE_BAD\n        Invalid tag format", output);
            Assert.Contains("Tag: RECEPTION_MEMBERSHIP: Lobby\n        There is a space after the \":\"", output);
            Assert.Contains("Tag: RECEPTION_MEMBERSHIP:\n        Invalid tag format", output);
            Assert.Contains("This group is also specified in the groups", output);
            Assert.Contains("There is no \"*\" tag group and no \"R\" tag group", output);
            Assert.DoesNotContain("No issues were found.", output);
        }

        [Fact]
        public void SyntaxErrorsMarkTheOffendingCharacter()
        {
            var installation = new Installation();
            installation.WriteConfig("{\n  \"a\": x\n}");
            // The dashes run up to the bad character's column: in  "a": x the x is at index 7, so
            // seven dashes precede the caret.
            Assert.Contains("  \"a\": x\n-------^ Unexpected character", installation.Tool("", "config"));

            installation.WriteConfig("{\n  \"Configured\": x\n}");
            Assert.Contains("  \"Configured\": x\n----------------^ Unexpected character", installation.Tool("", "config"));

            // With the comma missing after true, two markers appear: a caret at column 20, just
            // past the end of the preceding line, and a caret at column 2 under the quote that
            // starts "Syncs".
            installation.WriteConfig("{\n  \"Configured\": true\n  \"Syncs\": []\n}");
            Assert.Contains("  \"Configured\": true\n                    ^--- Probably something wrong here\n  \"Syncs\": []\n--^ After parsing a value", installation.Tool("", "config"));
        }

        [Fact]
        public void GroupPrintsTheDistinguishedNameOrThatItCannotBeResolved()
        {
            var installation = new Installation(Installation.LocalConfig());
            var output = installation.Tool("", "group", "-Name", "ElveTo Staff");
            // A known group name resolves to its full distinguished name, and nothing else is
            // printed.
            Assert.Equal("CN=ElveTo Staff,OU=ElveTo,DC=elveto,DC=test", output.Trim());

            Assert.Contains("Unable to resolve the full name of group Nobody", installation.Tool("", "group", "-Name", "Nobody"));
        }

        [Fact]
        public void UserExplainsWhatDecidesTheSync()
        {
            var installation = new Installation(Installation.LocalConfig());
            var commands = new[]
            {
                $"user -ObjectId {GuidOf("Alice Anders")}",
                $"user -ObjectId {GuidOf("Erin Eik")}",
                $"user -ObjectId {GuidOf("Frank Fisk")}",
                $"user -ObjectId {GuidOf("Carol Carlsen")}",
                $"user -ObjectId {GuidOf("Alice Anders")} -Sync 5",
                "user -ObjectId 11111111-2222-3333-4444-555555555555",
                $"user -ObjectId {GuidOf("ElveTo Staff")}",
                $"user -ObjectId {GuidOf("Gina Gran")}",
                "exit"
            };
            // All eight lookups run in one session. Splitting on the newline-plus-> prompt and
            // dropping the first piece, which is the help, leaves answers[i] matching commands[i].
            var answers = installation.Tool(string.Join("\n", commands) + "\n").Split("\n>").Skip(1).ToArray();

            Assert.Contains("Found object using strategy FindUserBySearch", answers[0]);
            // The regex accepts the two groups in either order, each optionally followed by a
            // comma and space, and requires the line to end right after them.
            Assert.Matches("Found groups for user: (CN=ElveTo (Users|Admins),OU=ElveTo,DC=elveto,DC=test(, )?){2}\n", answers[0]);
            Assert.Contains("Granted from \"ElveTo Admins\":\n  ROLE_MEETING_ADMIN", answers[0]);
            Assert.DoesNotContain("Users.Groups section", answers[0]);
            Assert.DoesNotContain("Invalid value", answers[0]);
            // The second user is in none of the configured user groups, so it is reported as not
            // synced and the admin role is withheld.
            Assert.Contains("User was not in any of the groups in the Users.Groups section", answers[1]);
            Assert.Contains("Not granted due to missing membership from \"ElveTo Admins\"", answers[1]);
            Assert.Contains("The only address in \"proxyaddresses\", smtp:frank@elveto.test, does not start with \"SMTP:\"", answers[2]);
            Assert.Contains("Property [givenname] must have a value.", answers[3]);
            // The local config has a single sync, so only id 0 is valid.
            Assert.Contains("Invalid syncId 5, please specify an id between 0 and 0.", answers[4]);
            // A GUID that no entry has is reported as an unknown base DN.
            Assert.Contains("Base-DN '<GUID=11111111-2222-3333-4444-555555555555>' not found", answers[5]);
            // A group's GUID is found by the lookup but fails the checks that the entry be a user
            // and a person.
            Assert.Contains("Invalid value [top, group] for property [objectClass] must contain [user].", answers[6]);
            Assert.Contains("for property [objectCategory] must contain [CN=Person].", answers[6]);
            // This user has only a lowercase smtp: address and a non-SMTP one; the answer lists
            // each address on its own indented line.
            Assert.Contains("None of the addresses in \"proxyaddresses\" start with capital \"SMTP:\"", answers[7]);
            Assert.Contains("Addresses:\n  smtp:gina@elveto.test\n  X500:/o=ElveTo/cn=gina", answers[7]);
        }
    }
}
