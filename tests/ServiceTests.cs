/*
 * End-to-end tests run the service against the seeded directory and a Recorder endpoint that keeps
 * the requests it receives. Installation.Service runs the service until the given condition on its
 * output or on the recorded requests holds, then returns the output and the exit code. The tests
 * check the bodies sent, the per-object state files named by uuid, and that rejected, unreachable
 * or unresolvable runs leave the state alone.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElveTo.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// An id that no seeded object has. Written as a state file, it stands for an object that
        /// was synced earlier and is gone now.
        /// </summary>
        const string FakeId = "00000000-0000-0000-0000-00000000beef";

        [Fact]
        public void UnconfiguredServiceOnlyWarnsAndStopsOnControlC()
        {
            // With no configuration written, the run only waits until the service reports it is
            // running and is then stopped.
            var (output, exitCode) = new Installation().Service(text => text.Contains("is now running"));

            Assert.Contains("Service is not configured", output);
            Assert.Contains("The DALDANEX service has stopped.", output);
            // Even unconfigured, the service starts and stops normally, so the exit code is 0.
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void SendsTaggedWhitelistedGroupMembersThenHeartbeat()
        {
            using (var endpoint = new Recorder())
            {
                var installation = new Installation(Installation.LocalConfig(endpoint.Url));
                // The first heartbeat comes after the first sync, so by then UpdateUsers has been
                // recorded.
                installation.Service(_ => endpoint.Requests("heartbeat").Any());

                var request = endpoint.Requests("UpdateUsers").Single();
                Assert.Equal("local-token", (string) request["token"]);
                var users = request["users"].ToDictionary(user => (string) user["email"]);
                Assert.Equal(new[] { "alice@elveto.test", "bob@elveto.test" }, users.Keys.OrderBy(email => email));
                // Assert.Equal compares sequences, so the order of Alice's tags is checked too.
                Assert.Equal(new[] { "ROLE_MEETING_USER", "ROLE_MEETING_ADMIN" }, users["alice@elveto.test"]["tags"].Values<string>());
                Assert.Equal(new[] { "ROLE_MEETING_USER" }, users["bob@elveto.test"]["tags"].Values<string>());
                Assert.Equal("Sales", (string) users["alice@elveto.test"]["attributes"]["department"]);
                // Each accepted user leaves a state file named by its uuid.
                foreach (var user in users.Values)
                    Assert.True(File.Exists(installation.StatePath("users", (string) user["uuid"])));

                var heartbeat = endpoint.Requests("heartbeat").First();
                // The heartbeat reports the configured interval in seconds; JObject equality
                // compares the whole body, so any extra field fails the test.
                Assert.Equal(JObject.Parse("{'token': 'local-token', 'interval': 1, 'drift': 0}"), heartbeat);
            }
        }

        [Fact]
        public void SendsOnlyChangesAndDeletesUsersNoLongerFound()
        {
            using (var endpoint = new Recorder())
            {
                var installation = new Installation(Installation.LocalConfig(endpoint.Url));
                // Waiting for a second heartbeat lets a second cycle run. The second cycle finds
                // every hash unchanged, so UpdateUsers is sent only once.
                installation.Service(_ => endpoint.Requests("heartbeat").Count >= 2);
                Assert.Equal(2, endpoint.Requests("UpdateUsers").Single()["users"].Count());

                File.WriteAllText(installation.StatePath("users", FakeId), "hash");
                endpoint.Clear();
                try
                {
                    // The finally block restores Sales so that later tests see the seeded value.
                    SeededDirectory.Replace("Alice Anders", "department", "Support");
                    installation.Service(_ => endpoint.Requests("heartbeat").Any());
                }
                finally
                {
                    SeededDirectory.Replace("Alice Anders", "department", "Sales");
                }

                // Only Alice is sent again; Bob's state hash still matches.
                var updated = endpoint.Requests("UpdateUsers").Single()["users"].Single();
                Assert.Equal("alice@elveto.test", (string) updated["email"]);
                Assert.Equal("Support", (string) updated["attributes"]["department"]);
                Assert.Equal(new[] { FakeId }, endpoint.Requests("DeleteUsers").Single()["ids"].Values<string>());
                // Once the deletion is accepted, the state file of the deleted id is removed.
                Assert.False(File.Exists(installation.StatePath("users", FakeId)));
            }
        }

        [Fact]
        public void SyncsHostsAndDeletesHostsNoLongerFound()
        {
            using (var endpoint = new Recorder())
            {
                var installation = new Installation(Installation.LocalConfig(endpoint.Url));
                // The hosts folder must exist before the fake state file can be written into it.
                Directory.CreateDirectory(installation.StatePath("hosts"));
                File.WriteAllText(installation.StatePath("hosts", FakeId), "hash");
                installation.Service(_ => endpoint.Requests("heartbeat").Any());

                var host = endpoint.Requests("UpdateHosts").Single()["hosts"].Single();
                Assert.Equal("room.fjord@elveto.test", (string) host["email"]);
                Assert.Equal(new[] { "RECEPTION_ASSIGNMENT:Lobby" }, host["tags"].Values<string>());
                Assert.True(File.Exists(installation.StatePath("hosts", (string) host["uuid"])));
                Assert.Equal(new[] { FakeId }, endpoint.Requests("DeleteHosts").Single()["ids"].Values<string>());
                Assert.False(File.Exists(installation.StatePath("hosts", FakeId)));
            }
        }

        [Fact]
        public void RejectedOrUnreachableRequestsKeepTheStateAndUnresolvableGroupsDeleteNothing()
        {
            // Answering 200 instead of 204 means the service does not count the requests as
            // accepted. It writes no state and sends both users again on the next cycle, which
            // gives two UpdateUsers requests.
            using (var endpoint = new Recorder { Status = HttpStatusCode.OK })
            {
                var installation = new Installation(Installation.LocalConfig(endpoint.Url));
                installation.Service(_ => endpoint.Requests("heartbeat").Count >= 2);
                Assert.Equal(2, endpoint.Requests("UpdateUsers").Count);
                Assert.Empty(Directory.GetFiles(installation.StatePath("users")));

                // Port 1 is unreachable. Split gives more than two parts only when the text occurs
                // at least twice, e.g. "a X b X c" gives three, so the wait covers two failed
                // cycles.
                var down = new Installation(Installation.LocalConfig("http://localhost:1/sync/"));
                var (output, _) = down.Service(text => text.Split("exception during UpdateUsers").Length > 2);
                Assert.True(output.Split("exception during UpdateUsers").Length > 2, output);
                Assert.Empty(Directory.GetFiles(down.StatePath("users")));

                var config = Installation.LocalConfig(endpoint.Url);
                // GroupNameResolver throws for a group that cannot be resolved, so the run stops
                // before it computes deletions.
                config["Syncs"][0]["Users"]["Groups"] = new JArray("No Such Group");
                installation.WriteConfig(config.ToString());
                File.WriteAllText(installation.StatePath("users", FakeId), "hash");
                // Clearing the recorder means any DeleteUsers found later must come from this run.
                endpoint.Clear();
                (output, _) = installation.Service(text => text.Contains("Unable to resolve the full name of group No Such Group"));

                Assert.Contains("Unable to resolve the full name of group No Such Group", output);
                Assert.Empty(endpoint.Requests("DeleteUsers"));
                // The fake state file survives, so nothing was counted as deleted.
                Assert.True(File.Exists(installation.StatePath("users", FakeId)));
            }
        }
    }
}
