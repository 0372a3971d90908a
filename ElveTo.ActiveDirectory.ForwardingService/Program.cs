/*
 * Hosts itself as a service with Topshelf and, for each configured sync, periodically reads users
 * and hosts from Active Directory and forwards changes to an HTTP endpoint. Main builds the
 * Program from config.json through CreateProgram; Start runs RunService, which loads the hashes
 * persisted under State/<sync id>/users and hosts into _syncStates and then loops DoSync and a
 * delay until Stop cancels. DoSync calls SyncUsers and SyncHosts per sync; each collects objects
 * from the configured groups, applies tags, compares a SHA-1 hash of each object's JSON with the
 * stored one, and posts deletions and updates in chunks. Stored hashes in memory and on disk
 * change only for chunks the endpoint answers with 204, and a heartbeat follows each sync. The
 * group name cache and the state dictionary are shared by all syncs and cleared or filled as the
 * loop runs.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ElveTo.ActiveDirectory.ForwardingService.Common;
using ElveTo.ActiveDirectory.ForwardingService.Common.Models;
using ElveTo.ActiveDirectory.ForwardingService.Requests;
using ElveTo.Common;
using Newtonsoft.Json;
using NLog;
using Topshelf;
using Topshelf.NLog;
using Configuration = ElveTo.ActiveDirectory.ForwardingService.Common.Models.Configuration;

namespace ElveTo.ActiveDirectory.ForwardingService
{
    class Program
    {
        static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// False when configuration could not be loaded; the fields below then stay null or zero,
        /// and Start and Stop check this flag before touching any of them.
        /// </summary>
        readonly bool _configured;
        /// <summary>
        /// Base URI of the endpoint: update and delete requests are posted to it as is, while the
        /// heartbeat URI is resolved relative to it.
        /// </summary>
        readonly Uri _endpoint;
        /// <summary>
        /// Pause between the end of one sync run and the start of the next; it is also sent in each
        /// heartbeat and used to compute drift.
        /// </summary>
        readonly TimeSpan _interval;
        /// <summary>
        /// Applied per HTTP request in ProcessRequest, converted to whole milliseconds.
        /// </summary>
        readonly TimeSpan _requestTimeout;
        /// <summary>
        /// Each Sync's LastSynced is set here during DoSync, so these objects carry state between
        /// runs.
        /// </summary>
        readonly List<Sync> _syncs;

        /// <summary>
        /// One resolver serves every sync; its cache lives for one DoSync run only.
        /// </summary>
        readonly GroupNameResolver _groupNameResolver;

        /// <summary>
        /// Keyed by GetUsersKey or GetHostsKey, each value maps an object id to its last accepted
        /// hash and mirrors the files in the matching state folder.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, string>> _syncStates;
        /// <summary>
        /// Its token is observed by Task.Run and Task.Delay in RunService and by the heartbeat
        /// Task.Run.
        /// </summary>
        readonly CancellationTokenSource _cancellationTokenSource;

        public static int Main()
        {
            // The Topshelf exit code is cast to int so it becomes the process exit code.
            return (int) HostFactory.Run(x =>
            {
                x.Service<Program>(sc =>
                {
                    // Configuration is loaded when the service object is built, so a missing or
                    // broken config.json still yields a service that starts, only unconfigured.
                    sc.ConstructUsing(CreateProgram);
                    sc.WhenStarted(s => s.Start());
                    sc.WhenStopped(s => s.Stop());
                });

                x.EnableServiceRecovery(rc =>
                {
                    // Restarts after 1, 5 and 10 minutes on the first, second and later failures.
                    rc.RestartService(1);
                    rc.RestartService(5);
                    rc.RestartService(10);
                });

                // Topshelf asks for the account name and password to run under when the service is
                // installed.
                x.RunAsPrompt();
                x.StartAutomatically();
                x.UseNLog();

                x.SetServiceName("DALDANEX");
                x.SetDisplayName("ElveTo Active Directory Forwarding Service");
                x.SetDescription("Synchronizes Active Directory objects with ElveTo services.");
            });
        }

        static Program CreateProgram()
        {
            // LoadConfiguration(Logger) returns null after logging when config.json is missing,
            // unreadable or not configured; the constructor handles that null.
            return new Program(IOUtils.LoadConfiguration(Logger));
        }

        /// <summary>
        /// A null configuration leaves the service unconfigured; Start then only logs a warning and
        /// Stop does nothing.
        /// </summary>
        Program(Configuration configuration)
        {
            if (configuration != null)
            {
                _configured = true;

                _endpoint = configuration.EndpointUri;
                _interval = configuration.IntervalSpan;
                _requestTimeout = configuration.RequestTimeoutSpan;
                _syncs = configuration.Syncs;

                _groupNameResolver = new GroupNameResolver();

                // Starts empty; RunService fills it from the state files, and GetUserStates and
                // GetHostStates add entries as needed.
                _syncStates = new Dictionary<string, Dictionary<string, string>>();
                _cancellationTokenSource = new CancellationTokenSource();
            }
        }

        void Start()
        {
            // RunService is async void, so it runs synchronously, including reading every state
            // file, until its first await and then returns control so Start can finish.
            if (_configured)
                RunService();
            else
                Logger.Warn("Service is not configured");
        }

        void Stop()
        {
            // Cancel only signals the token; a DoSync already running carries on to its end
            // because the directory searches and requests inside it don't take the token, and the
            // loop then stops at Task.Delay.
            if (_configured)
                _cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// async void: exceptions are caught here because nothing awaits this method. Cancellation
        /// from Stop ends the loop through OperationCanceledException.
        /// </summary>
        async void RunService()
        {
            // The token is read once; Stop cancels this same source, so the captured token sees
            // it.
            var cancellationToken = _cancellationTokenSource.Token;

            try
            {
                Logger.Debug("Initializing {0} sync(s)", _syncs.Count);
                foreach (var sync in _syncs)
                {
                    Logger.Trace("Initializing sync: {0}", sync.Id);
                    if (sync.Users != null)
                    {
                        Logger.Trace("Initializing user sync: {0}", sync.Id);
                        // GetUsersFolder also creates the State folder when it is missing, and
                        // CreateDirectory below creates the sync id folder along with users.
                        var usersFolder = GetUsersFolder(sync.Id);
                        // Creates the empty state map for this sync on first use, so the hashes
                        // read below land in the same dictionary SyncUsers later uses.
                        var userStates = GetUserStates(sync.Id);

                        if (!Directory.Exists(usersFolder))
                        {
                            Logger.Debug("Creating users folder for sync {0}: {1}", sync.Id, usersFolder);
                            Directory.CreateDirectory(usersFolder);
                        }

                        Logger.Debug("Reading user states for sync {0} from {1}", sync.Id, usersFolder);
                        // Each state file is named by the object id and holds only its hash; this
                        // reloads the last accepted hashes so restarts don't resend unchanged
                        // objects.
                        foreach (var filePath in Directory.GetFiles(usersFolder))
                        {
                            // The file name is used as the key as it stands, so it must match the
                            // keys SyncUsers builds for the object to be recognised.
                            var userId = Path.GetFileName(filePath);
                            Logger.Trace("Reading state for user {0} of sync {1} from {2}", userId, sync.Id, filePath);
                            // The content is read without trimming, so it must equal ComputeHash
                            // output exactly, or the object is sent again as updated.
                            var hash = File.ReadAllText(filePath);
                            userStates[userId] = hash;
                        }
                    }

                    // Host state is loaded the same way, into the hosts folder and the separate
                    // hosts key.
                    if (sync.Hosts != null)
                    {
                        Logger.Trace("Initializing host sync: {0}", sync.Id);
                        var hostsFolder = GetHostsFolder(sync.Id);
                        var hostStates = GetHostStates(sync.Id);

                        if (!Directory.Exists(hostsFolder))
                        {
                            Logger.Debug("Creating hosts folder for sync {0}: {1}", sync.Id, hostsFolder);
                            Directory.CreateDirectory(hostsFolder);
                        }

                        Logger.Debug("Reading host states for sync {0} from {1}", sync.Id, hostsFolder);
                        foreach (var filePath in Directory.GetFiles(hostsFolder))
                        {
                            var hostId = Path.GetFileName(filePath);
                            Logger.Trace("Reading state for host {0} of sync {1} from {2}", hostId, sync.Id, filePath);
                            var hash = File.ReadAllText(filePath);
                            hostStates[hostId] = hash;
                        }
                    }
                }

                // The loop has no exit condition; it ends only through an exception, normally the
                // cancellation from Stop.
                while (true)
                {
                    Logger.Debug("Syncing objects");
                    // The sync and the delay run one after another, so the time between syncs is
                    // the sync duration plus the interval.
                    await Task.Run(() => DoSync(cancellationToken), cancellationToken);
                    // When Stop cancels during the delay, Task.Delay throws TaskCanceledException,
                    // which is an OperationCanceledException and is caught below.
                    await Task.Delay(_interval, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // OK
            }
            catch (Exception ex)
            {
                // Exceptions reaching here come mainly from reading the state files, since DoSync
                // catches its own; the loop then ends, and no further syncs run until the service
                // restarts.
                Logger.Fatal(ex, "Exception in RunService");
            }
        }

        /// <summary>
        /// Runs on a thread pool thread through Task.Run, one run at a time, because RunService
        /// awaits it before the delay.
        /// </summary>
        void DoSync(CancellationToken cancellationToken)
        {
            try
            {
                // The group name cache is cleared every run so renamed or moved groups are picked
                // up.
                _groupNameResolver.ClearCache();

                foreach (var sync in _syncs)
                {
                    // Users are synced before hosts; an exception in SyncUsers skips SyncHosts,
                    // the heartbeat and every later sync in this run.
                    if (sync.Users != null)
                        SyncUsers(sync);
                    if (sync.Hosts != null)
                        SyncHosts(sync);

                    // Drift is how much later than one interval this sync ran compared with the
                    // previous one, e.g. interval 5 min, gap 5 min 12 s gives 12 s. The first run
                    // reports zero.
                    var drift = !sync.LastSynced.HasValue ? TimeSpan.Zero : (DateTime.Now - sync.LastSynced - _interval);
                    // Set before the heartbeat is sent, using local time, and only when both syncs
                    // finished without an exception.
                    sync.LastSynced = DateTime.Now;

                    // Each sync sends its own heartbeat with its own token right after its objects
                    // were processed.
                    SendHeartbeat(sync.Token, drift, cancellationToken);
                }
            }
            catch (Exception e)
            {
                // Any failure stops the remaining syncs for this run only; the loop tries again
                // after the next interval.
                Logger.Fatal(e, "Exception while syncing users: {0}", e.Message);
            }
        }

        /// <summary>
        /// DoSync passes a drift with a value on every call: zero on the first run, the lifted
        /// subtraction afterwards.
        /// </summary>
        void SendHeartbeat(string token, TimeSpan? drift, CancellationToken cancellationToken)
        {
            var uri = new Uri(_endpoint, "heartbeat");
            var data = new HeartbeatRequest(token, _interval, drift);

            // The heartbeat is fired and not awaited, so its result and any failure never affect
            // the sync loop.
            Task.Run(() => ProcessRequest("heartbeat", uri, data), cancellationToken);
        }

        /// <summary>
        /// Collects the users of every configured group, adds tags, then diffs against the stored
        /// hashes and posts deletions and updates for this sync.
        /// </summary>
        void SyncUsers(Sync sync)
        {
            // Keyed by the directory object's Guid string, so a user found through several groups
            // appears once.
            var users = new Dictionary<string, User>();
            // SearchRoot opens a new DirectoryEntry with the sync's account on each read; this
            // using disposes it after the directory work, before the state comparison.
            using (var searchRoot = sync.SearchRoot)
            {
                Logger.Debug("Syncing users from {0} group(s) in sync {1}", sync.Users.Groups.Count, sync.Id);

                foreach (var group in sync.Users.Groups)
                {
                    // An unresolvable group throws out of SyncUsers into DoSync's catch, so the
                    // remaining syncs also skip this run.
                    var groupName = _groupNameResolver.ResolveFullGroupNameWithCache(searchRoot, group);

                    // The filter takes only person objects with a given name, a surname, and
                    // either a mail attribute or an SMTP proxy address, and matches membership
                    // through nested groups too, using the same matching rule as ADUtils.Groups.
                    using (var searcher = new DirectorySearcher(searchRoot)
                    {
                        Filter = "(&(objectCategory=person)(objectClass=user)(givenname=*)(sn=*)(|(mail=*)(proxyaddresses=SMTP:*))(memberof:1.2.840.113556.1.4.1941:=" + EscapeLdapFilterValue(groupName) + "))",
                        PageSize = 1000
                    })
                    {
                        searcher.PropertiesToLoad.AddRange(new[] { "objectguid", "displayname", "company", "givenname", "sn", "mail", "proxyaddresses", "telephonenumber", "mobile" });
                        // Attribute names from the configuration are loaded along with the
                        // standard ones; the dictionary values are the names they are sent under.
                        searcher.PropertiesToLoad.AddRange(sync.Users.Attributes.Keys.ToArray());

                        using (var results = searcher.FindAll())
                        {
                            // ToList opens a DirectoryEntry for every result up front; they are
                            // disposed together after the loop below.
                            var userResults = results.OfType<SearchResult>().Select(result => result.GetDirectoryEntry()).ToList();
                            if (!userResults.Any())
                                Logger.Warn("No users found in group {0} ({1}) of sync {2}", group, groupName, sync.Id);

                            // Built per group from the same whitelist, so every group applies the
                            // same domain rule.
                            var domainWhitelistChecker = new DomainWhitelistChecker(sync.DomainWhitelist);
                            foreach (var userResult in userResults)
                            {
                                // A user in several configured groups is built only once; the
                                // first group that returns it wins.
                                if (!users.ContainsKey(userResult.Guid.ToString()))
                                {
                                    var user = new User(userResult);
                                    user.AddAttributes(userResult, sync.Users.Attributes);

                                    // An empty or null whitelist admits everyone; only a non-empty
                                    // one filters.
                                    if (sync.DomainWhitelist?.Length > 0 && !domainWhitelistChecker.IsUserDomainWhitelisted(user))
                                    {
                                        Logger.Debug("Excluding user due to domain whitelist: {0}", user);
                                    }
                                    else
                                    {
                                        users.Add(user.Uuid, user);
                                        Logger.Debug("Added user {0} ({1})", user.Email, user.Uuid);
                                    }
                                }
                            }
                            // Entries are disposed only after all users of this group were built
                            // from them.
                            userResults.ForEach(userResult => userResult.Dispose());
                        }
                    }
                }

                // Tag entries are applied in dictionary order, and a user in several tagged groups
                // receives the tags of each.
                foreach (var tagEntry in sync.Users.Tags)
                {
                    // The key "*" means default tags for every collected user, with no directory
                    // search.
                    if (tagEntry.Key == "*")
                    {
                        foreach (var user in users.Values)
                        {
                            foreach (var tag in tagEntry.Value)
                                user.Tags.Add(tag);

                            if (Logger.IsDebugEnabled)
                                Logger.Debug("Added default tags [{0}] to user {1} ({2})", string.Join(", ", tagEntry.Value), user.Email, user.Uuid);
                        }

                        continue;
                    }

                    // The key is a group common name; it is resolved through the same per-run
                    // cache as the member groups, so an unknown tag group throws as well.
                    var taggedGroup = tagEntry.Key;
                    var taggedGroupName = _groupNameResolver.ResolveFullGroupNameWithCache(searchRoot, taggedGroup);

                    using (var searcher = new DirectorySearcher(searchRoot)
                    {
                        Filter = "(&(objectCategory=person)(objectClass=user)(givenname=*)(sn=*)(|(mail=*)(proxyaddresses=SMTP:*))(memberof:1.2.840.113556.1.4.1941:=" + EscapeLdapFilterValue(taggedGroupName) + "))",
                        PageSize = 1000
                    })
                    {
                        // Only the Guid is needed here, because tagging only matches these members
                        // against users collected above.
                        searcher.PropertiesToLoad.AddRange(new[] { "objectguid" });

                        using (var results = searcher.FindAll())
                        {
                            // Each entry is disposed right after its Guid is read, and
                            // Guid.ToString gives the same format used as keys when collecting.
                            var taggedUserGuids = results.OfType<SearchResult>().Select(result => { using (var entry = result.GetDirectoryEntry()) return entry.Guid.ToString(); }).ToList();
                            if (!taggedUserGuids.Any())
                                Logger.Warn("No users found in group {0} ({1}) for tag of sync {2}", taggedGroup, taggedGroupName, sync.Id);

                            foreach (var taggedUserGuid in taggedUserGuids)
                            {
                                User taggedUser;
                                // Group members not collected above are ignored, so tag groups can
                                // only tag users that are already being synced.
                                if (users.TryGetValue(taggedUserGuid, out taggedUser))
                                {
                                    foreach (var tag in tagEntry.Value)
                                        taggedUser.Tags.Add(tag);

                                    if (Logger.IsDebugEnabled)
                                        Logger.Debug("Added tags [{0}] for group {1} to user {2} ({3})", string.Join(", ", tagEntry.Value), taggedGroup, taggedUser.Email, taggedUser.Uuid);
                                }
                            }
                        }
                    }
                }
            }

            // The same dictionary RunService filled from disk, so removals and new hashes below
            // persist across runs in memory as well.
            var userStates = GetUserStates(sync.Id);
            var usersToUpdate = new List<User>();

            // Ids taken from the state but absent from this run's result count as deleted,
            // including when every group search came back empty.
            var deletedUserIds = userStates.Select(entry => entry.Key).Where(userId => !users.ContainsKey(userId)).ToList();

            // Example: state holds a and b, this run finds b and c, and b's hash changed; then a
            // is deleted, and b and c are both sent as updates.
            foreach (var pair in users)
            {
                var userId = pair.Key;
                var user = pair.Value;

                // An id with no stored hash is new and is always sent.
                if (userStates.ContainsKey(userId))
                {
                    var oldHash = userStates[userId];
                    // The hash covers the whole serialized user, so any change in loaded
                    // attributes or tags makes the user count as updated.
                    var newHash = ComputeHash(JsonConvert.SerializeObject(user));

                    if (oldHash != newHash)
                    {
                        Logger.Trace("Adding updated user {0} to users to update", userId);
                        usersToUpdate.Add(user);
                    }
                    else
                    {
                        Logger.Trace("Skipping user {0} that is already up-to-date", userId);
                    }
                }
                else
                {
                    Logger.Trace("Adding new user {0} to users to update", userId);
                    usersToUpdate.Add(user);
                }
            }

            // Deletions are sent before updates in each run.
            if (deletedUserIds.Any())
            {
                // One job id covers all delete chunks of this run; the update step below uses a
                // separate one.
                var jobId = Guid.NewGuid().ToString();
                Logger.Info("Deleting {0} users for sync {1} using job ID {2}", deletedUserIds.Count, sync.Id, jobId);

                // Deletes are sent in chunks of 100 ids; all chunks of one run share one job id.
                foreach (var chunk in deletedUserIds.Partition(100))
                {
                    var deleteUsersRequest = new DeleteUsersRequest(sync.Token, jobId, chunk.ToList());
                    // State is removed only for chunks the server accepted, so ids from a failed
                    // chunk stay in the state and are offered for deletion again on the next run.
                    if (ProcessRequest(deleteUsersRequest))
                    {
                        var usersFolder = GetUsersFolder(sync.Id);
                        foreach (var userId in deleteUsersRequest.Ids)
                        {
                            userStates.Remove(userId);
                            // File.Delete does not throw when the file is already gone, so a
                            // missing state file doesn't stop the loop.
                            File.Delete(GetUserPath(usersFolder, userId));
                        }
                    }
                }
            }

            // Example: 25 changed users give three update requests of 10, 10 and 5 users, all with
            // the same job id.
            if (usersToUpdate.Any())
            {
                var jobId = Guid.NewGuid().ToString();
                Logger.Info("Updating {0} users for sync {1} using job ID {2}", usersToUpdate.Count, sync.Id, jobId);

                // Updates are sent in chunks of 10 users, sharing one job id per run.
                foreach (var chunk in usersToUpdate.Partition(10))
                {
                    var updateUsersRequest = new UpdateUsersRequest(sync.Token, jobId, chunk.ToList());
                    // Hashes are stored only after the server accepts a chunk, so users from a
                    // failed chunk still differ from the state and are resent next run.
                    if (ProcessRequest(updateUsersRequest))
                    {
                        var usersFolder = GetUsersFolder(sync.Id);
                        foreach (var user in updateUsersRequest.Users)
                        {
                            // The hash is computed after tags were added, so a tag change alone
                            // also makes the user count as changed.
                            var hash = ComputeHash(JsonConvert.SerializeObject(user));
                            // The key here is user.Uuid, while the comparison above looks up the
                            // collection key, so both must hold the same id.
                            userStates[user.Uuid] = hash;
                            // Overwrites the file with the hash alone; RunService reads it back as
                            // the whole file content.
                            File.WriteAllText(GetUserPath(usersFolder, user.Uuid), hash);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors SyncUsers for the Hosts section: collect from groups, tag, diff against the
        /// hosts state, then post deletions and updates.
        /// </summary>
        void SyncHosts(Sync sync)
        {
            // Hosts are built with the same User model and the same person filter as users; only
            // the configuration section and state folder differ.
            var hosts = new Dictionary<string, User>();
            // A separate DirectoryEntry is opened for hosts, independent of the one SyncUsers
            // used.
            using (var searchRoot = sync.SearchRoot)
            {
                Logger.Debug("Syncing hosts from {0} group(s) in sync {1}", sync.Hosts.Groups.Count, sync.Id);

                foreach (var group in sync.Hosts.Groups)
                {
                    // Shares the per-run cache with SyncUsers, so a group named in both sections
                    // is searched for only once per run.
                    var groupName = _groupNameResolver.ResolveFullGroupNameWithCache(searchRoot, group);

                    using (var searcher = new DirectorySearcher(searchRoot)
                    {
                        Filter = "(&(objectCategory=person)(objectClass=user)(givenname=*)(sn=*)(|(mail=*)(proxyaddresses=SMTP:*))(memberof:1.2.840.113556.1.4.1941:=" + EscapeLdapFilterValue(groupName) + "))",
                        PageSize = 1000
                    })
                    {
                        searcher.PropertiesToLoad.AddRange(new[] { "objectguid", "displayname", "company", "givenname", "sn", "mail", "proxyaddresses", "telephonenumber", "mobile" });
                        // Attribute names come from the Hosts section, so hosts can load different
                        // extra attributes than users.
                        searcher.PropertiesToLoad.AddRange(sync.Hosts.Attributes.Keys.ToArray());

                        using (var results = searcher.FindAll())
                        {
                            var hostResults = results.OfType<SearchResult>().Select(result => result.GetDirectoryEntry()).ToList();
                            if (!hostResults.Any())
                                Logger.Warn("No hosts found in group {0} ({1}) of sync {2}", group, groupName, sync.Id);

                            // Hosts are filtered by the same DomainWhitelist as users, checked
                            // against the e-mail domain.
                            var domainWhitelistChecker = new DomainWhitelistChecker(sync.DomainWhitelist);
                            foreach (var hostResult in hostResults)
                            {
                                // A host reached through several groups is built once; the first
                                // group that returns it wins.
                                if (!hosts.ContainsKey(hostResult.Guid.ToString()))
                                {
                                    var host = new User(hostResult);
                                    host.AddAttributes(hostResult, sync.Hosts.Attributes);

                                    if (sync.DomainWhitelist?.Length > 0 && !domainWhitelistChecker.IsUserDomainWhitelisted(host))
                                    {
                                        Logger.Debug("Excluding host due to domain whitelist: {0}", host);
                                    }
                                    else
                                    {
                                        hosts.Add(host.Uuid, host);
                                        Logger.Debug("Added host {0} ({1})", host.Email, host.Uuid);
                                    }
                                }
                            }
                            // Entries are disposed only after all hosts of this group were built
                            // from them.
                            hostResults.ForEach(hostResult => hostResult.Dispose());
                        }
                    }
                }

                foreach (var tagEntry in sync.Hosts.Tags)
                {
                    // The key "*" adds the listed tags to every collected host, with no directory
                    // search.
                    if (tagEntry.Key == "*")
                    {
                        foreach (var host in hosts.Values)
                        {
                            foreach (var tag in tagEntry.Value)
                                host.Tags.Add(tag);

                            if (Logger.IsDebugEnabled)
                                Logger.Debug("Added default tags [{0}] to host {1} ({2})", string.Join(", ", tagEntry.Value), host.Email, host.Uuid);
                        }

                        continue;
                    }

                    var taggedGroup = tagEntry.Key;
                    var taggedGroupName = _groupNameResolver.ResolveFullGroupNameWithCache(searchRoot, taggedGroup);

                    using (var searcher = new DirectorySearcher(searchRoot)
                    {
                        Filter = "(&(objectCategory=person)(objectClass=user)(givenname=*)(sn=*)(|(mail=*)(proxyaddresses=SMTP:*))(memberof:1.2.840.113556.1.4.1941:=" + EscapeLdapFilterValue(taggedGroupName) + "))",
                        PageSize = 1000
                    })
                    {
                        searcher.PropertiesToLoad.AddRange(new[] { "objectguid" });

                        using (var results = searcher.FindAll())
                        {
                            // Each entry is disposed right after its Guid is read, in the same
                            // format used as keys when collecting hosts.
                            var taggedUserGuids = results.OfType<SearchResult>().Select(result => { using (var entry = result.GetDirectoryEntry()) return entry.Guid.ToString(); }).ToList();
                            if (!taggedUserGuids.Any())
                                Logger.Warn("No hosts found in group {0} ({1}) for tag of sync {2}", taggedGroup, taggedGroupName, sync.Id);

                            foreach (var taggedUserGuid in taggedUserGuids)
                            {
                                User taggedHost;
                                // Group members that were not collected as hosts are ignored, so
                                // tag groups only tag hosts already being synced.
                                if (hosts.TryGetValue(taggedUserGuid, out taggedHost))
                                {
                                    foreach (var tag in tagEntry.Value)
                                        taggedHost.Tags.Add(tag);

                                    if (Logger.IsDebugEnabled)
                                        Logger.Debug("Added tags [{0}] for group {1} to host {2} ({3})", string.Join(", ", tagEntry.Value), taggedGroup, taggedHost.Email, taggedHost.Uuid);
                                }
                            }
                        }
                    }
                }
            }

            var hostStates = GetHostStates(sync.Id);
            var hostsToUpdate = new List<User>();

            // Stored ids missing from this run's result count as deleted, including when every
            // group search came back empty.
            var deletedHostIds = hostStates.Select(entry => entry.Key).Where(hostId => !hosts.ContainsKey(hostId)).ToList();

            foreach (var pair in hosts)
            {
                var hostId = pair.Key;
                var host = pair.Value;

                if (hostStates.ContainsKey(hostId))
                {
                    var oldHash = hostStates[hostId];
                    // The hash covers the whole serialized host, so any change in attributes or
                    // tags makes it count as updated.
                    var newHash = ComputeHash(JsonConvert.SerializeObject(host));

                    if (oldHash != newHash)
                    {
                        Logger.Trace("Adding updated host {0} to hosts to update", hostId);
                        hostsToUpdate.Add(host);
                    }
                    else
                    {
                        Logger.Trace("Skipping host {0} that is already up-to-date", hostId);
                    }
                }
                else
                {
                    Logger.Trace("Adding new host {0} to hosts to update", hostId);
                    hostsToUpdate.Add(host);
                }
            }

            if (deletedHostIds.Any())
            {
                var jobId = Guid.NewGuid().ToString();
                Logger.Info("Deleting {0} hosts for sync {1} using job ID {2}", deletedHostIds.Count, sync.Id, jobId);

                // Deletes go out in chunks of 100 ids under one job id; state is removed only for
                // chunks the endpoint accepted.
                foreach (var chunk in deletedHostIds.Partition(100))
                {
                    var deleteHostsRequest = new DeleteHostsRequest(sync.Token, jobId, chunk.ToList());
                    if (ProcessRequest(deleteHostsRequest))
                    {
                        var hostsFolder = GetHostsFolder(sync.Id);
                        foreach (var hostId in deleteHostsRequest.Ids)
                        {
                            hostStates.Remove(hostId);
                            File.Delete(GetHostPath(hostsFolder, hostId));
                        }
                    }
                }
            }

            if (hostsToUpdate.Any())
            {
                var jobId = Guid.NewGuid().ToString();
                Logger.Info("Updating {0} hosts for sync {1} using job ID {2}", hostsToUpdate.Count, sync.Id, jobId);

                // Updates go out in chunks of 10 hosts under one job id; hashes are stored only
                // for accepted chunks, so a failed chunk is resent next run.
                foreach (var chunk in hostsToUpdate.Partition(10))
                {
                    var updateHostsRequest = new UpdateHostsRequest(sync.Token, jobId, chunk.ToList());
                    if (ProcessRequest(updateHostsRequest))
                    {
                        var hostsFolder = GetHostsFolder(sync.Id);
                        foreach (var host in updateHostsRequest.Hosts)
                        {
                            var hash = ComputeHash(JsonConvert.SerializeObject(host));
                            hostStates[host.Uuid] = hash;
                            File.WriteAllText(GetHostPath(hostsFolder, host.Uuid), hash);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Posts to the base endpoint; Type is used only in log messages by the overload below.
        /// </summary>
        bool ProcessRequest(RequestBase requestData)
        {
            return ProcessRequest(requestData.Type, _endpoint, requestData);
        }

        bool ProcessRequest(string type, Uri uri, object data)
        {
            // The payload is wrapped as an object with a single "data" property, so every request
            // body has the shape {"data": ...} regardless of request type.
            var serializedData = JsonConvert.SerializeObject(new { data }, IOUtils.DefaultJsonSerializerSettings);
            Logger.Trace("Sending {0} request to {1}", type, uri);

            var request = (HttpWebRequest) WebRequest.Create(uri);
            request.ContentType = "application/json";
            request.Method = "POST";
            // Example: a 30 second timeout gives 30000; HttpWebRequest applies it to
            // GetRequestStream and GetResponse.
            request.Timeout = (int) _requestTimeout.TotalMilliseconds;

            try
            {
                // A StreamWriter built on a stream writes UTF-8 without a byte order mark, which
                // matches the application/json content type.
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(serializedData);
                    streamWriter.Flush();
                }

                // GetResponse throws a WebException for 4xx and 5xx statuses and for timeouts; the
                // catch below turns those into false.
                using (var response = request.GetResponse())
                {
                    var httpResponse = response as HttpWebResponse;

                    // Only 204 No Content counts as success; any other status that does not throw,
                    // including 200, is logged and returns false so the caller keeps its old
                    // state.
                    if (httpResponse != null && httpResponse.StatusCode != HttpStatusCode.NoContent)
                    {
                        Logger.Error("Remote server returned an error: {0} {1}", httpResponse.StatusCode, httpResponse.StatusDescription);
                        return false;
                    }
                }

                // Reached for 204, and also when the response is not an HttpWebResponse.
                return true;
            }
            catch (Exception ex)
            {
                // Logged as fatal but swallowed, so a failed request never ends the sync run; the
                // caller just leaves its state unchanged.
                Logger.Fatal(ex, "Remote server exception during {0} request: {1}", type, ex.Message);
                return false;
            }
        }

        static string ComputeHash(string text)
        {
            // Example: the 20 hash bytes give 59 characters from BitConverter, such as
            // "AB-CD-..."; removing the hyphens leaves 40, and they are lowercased.
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                var bytes = Encoding.Unicode.GetBytes(text);
                // Gives 40 lowercase hex characters. The text is encoded as UTF-16, so stored
                // hashes depend on this encoding.
                return BitConverter.ToString(sha1.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Escapes the characters special in LDAP filter values as backslash plus two hex digits,
        /// e.g. "a(b)" becomes "a\28b\29". Null or empty is returned unchanged.
        /// </summary>
        static string EscapeLdapFilterValue(string value)
        {
            // Returning null unchanged means the concatenated filter would hold an empty value, as
            // resolved group names are inserted as they are.
            if (string.IsNullOrEmpty(value))
                return value;

            var builder = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                // Working per character means already escaped output is never scanned again, so
                // the order of the cases doesn't matter, unlike chained Replace calls where the
                // backslash must be replaced first.
                switch (c)
                {
                    case '\\':
                        builder.Append("\\5c");
                        break;
                    case '*':
                        builder.Append("\\2a");
                        break;
                    case '(':
                        builder.Append("\\28");
                        break;
                    case ')':
                        builder.Append("\\29");
                        break;
                    case '\0':
                        builder.Append("\\00");
                        break;
                    default:
                        builder.Append(c);
                        break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Creates the state map on first use, so startup loading and syncing share the same
        /// dictionary for a sync id.
        /// </summary>
        Dictionary<string, string> GetUserStates(string syncId)
        {
            var key = GetUsersKey(syncId);

            if (!_syncStates.ContainsKey(key))
                _syncStates[key] = new Dictionary<string, string>();

            return _syncStates[key];
        }

        /// <summary>
        /// Same lazy creation as GetUserStates, under the hosts key, so host and user states of one
        /// sync never share a map.
        /// </summary>
        Dictionary<string, string> GetHostStates(string syncId)
        {
            var key = GetHostsKey(syncId);

            if (!_syncStates.ContainsKey(key))
                _syncStates[key] = new Dictionary<string, string>();

            return _syncStates[key];
        }

        /// <summary>
        /// Called on every folder lookup, so a State folder deleted while running is created again
        /// on the next path request.
        /// </summary>
        static string GetStateFolder()
        {
            // The folder of the entry assembly, that is the running service, next to config.json.
            var stateFolder = Path.Combine(IOUtils.GetServiceFolder(null), "State");
            if (!Directory.Exists(stateFolder))
            {
                Logger.Info("Creating State folder {0}", stateFolder);
                Directory.CreateDirectory(stateFolder);
            }

            return stateFolder;
        }

        static string GetUsersFolder(string syncId)
        {
            // State lives under State/<sync id>/users, one file per user.
            return Path.Combine(GetStateFolder(), syncId, "users");
        }

        static string GetHostsFolder(string syncId)
        {
            // State lives under State/<sync id>/hosts, one file per host.
            return Path.Combine(GetStateFolder(), syncId, "hosts");
        }

        static string GetUserPath(string usersFolder, string userId)
        {
            // The object id is the file name as it stands, with no extension, matching what
            // RunService reads back with Path.GetFileName.
            return Path.Combine(usersFolder, userId);
        }

        static string GetHostPath(string hostsFolder, string hostId)
        {
            return Path.Combine(hostsFolder, hostId);
        }

        static string GetUsersKey(string syncId)
        {
            // The suffix keeps user and host states of one sync apart in the shared dictionary.
            return syncId + ":users";
        }

        static string GetHostsKey(string syncId)
        {
            return syncId + ":hosts";
        }
    }
}
