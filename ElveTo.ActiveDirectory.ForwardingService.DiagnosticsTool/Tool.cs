/*
 * Command-line diagnostics for the directory forwarding service, bound by PowerArgs to the action
 * methods Config, Group and User, which all start by loading the service configuration through
 * GetConfiguration. Show stops only when that returns null, while Validate, Group and User also
 * stop unless the config is marked configured. Validate checks each sync's token, hostname and tag
 * formats without touching the directory. Group resolves a group's common name in a chosen sync,
 * and User locates a user by object GUID, checks its attributes, primary address and group
 * memberships against the Users and Hosts searches, and collects every finding in a
 * UserDiagnosticsInfo that prints them at the end. The two ValidateSearch overloads share a name
 * but not a job: one reports config-only findings straight to a Printer, the other records which
 * searches and tag groups a given user satisfies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using ElveTo.ActiveDirectory.ForwardingService.Common;
using ElveTo.ActiveDirectory.ForwardingService.Common.Models;
using ElveTo.Common;
using Newtonsoft.Json;
using PowerArgs;

namespace ElveTo.ActiveDirectory.ForwardingService.DiagnosticsTool
{
    /// <summary>
    /// Lets PowerArgs handle argument errors itself rather than leaving them to the caller.
    /// </summary>
    [ArgExceptionBehavior(ArgExceptionPolicy.StandardExceptionHandling)]
    public class Tool
    {
        /// <summary>
        /// HelpHook makes PowerArgs print the generated usage when -? or the help flag is given,
        /// instead of running an action.
        /// </summary>
        [ArgShortcut("-?"), ArgDescription("Shows this help"), HelpHook]
        public bool Help { get; set; }

        /// <summary>
        /// PowerArgs parses the action argument into ConfigActions by member name, so "Show" or
        /// "Validate" select the two branches below.
        /// </summary>
        [ArgActionMethod, ArgDescription("Actions for the loaded config")]
        public void Config(
            [ArgDescription("Possible values:")] ConfigActions action
        )
        {
            switch (action)
            {
                case ConfigActions.Show:
                    this.Show();
                    break;
                case ConfigActions.Validate:
                    this.Validate();
                    break;
                default:
                    // Reached only for a value that is not a defined member, for example a numeric
                    // value outside the two members.
                    throw new ArgumentOutOfRangeException(nameof(action), action, null);
            }
        }

        public enum ConfigActions
        {
            [ArgDescription("Shows the config (default)")]
            Show,

            [ArgDescription("Validates the config")]
            Validate
        }

        /// <summary>
        /// Prints the parsed configuration as indented JSON; the Configured flag is not checked
        /// here, so an un-configured file is still shown.
        /// </summary>
        private void Show()
        {
            Configuration config = GetConfiguration();
            // Null means GetConfiguration already echoed a JSON parse error, so nothing more is
            // printed.
            if (config != null)
            {
                Console.WriteLine(JsonConvert.SerializeObject(config, Formatting.Indented));
            }
        }

        private void Validate()
        {
            // Printer calls chain because each returns the printer, and every Indent inside a
            // section is paired with an Unindent so later sections start at the expected depth.
            Printer printer = new Printer().NewLine();

            Configuration config = GetConfiguration();
            // The null-conditional comparison with true covers both a missing configuration and
            // one whose Configured flag is not true.
            if (config?.Configured != true)
            {
                printer.Write("Configuration file is un-configured.", ConsoleColor.Red);
                return;
            }

            foreach (Sync sync in config.Syncs)
            {
                printer.Write($"Checking sync with id \"{sync.Id}\":").Indent();
                // Only two token problems are detected: blank or whitespace-only, and the literal
                // placeholder "<token>"; any other string is reported as fine without further
                // format checks.
                if (string.IsNullOrWhiteSpace(sync.Token))
                {
                    printer.Write("Sync has no token. Go to ElveTo Manager --> Admin Center --> Connection --> Syncs, find the sync, and use the token there.", ConsoleColor.Red);
                } else if (sync.Token == "<token>")
                {
                    printer.Write($"Sync token is invalid (\"{sync.Token}\"). Go to ElveTo Manager --> Admin Center --> Connection --> Syncs, find the sync, and use the token there.", ConsoleColor.Red);
                }
                else
                {
                    printer.Write("No issues were found with the token", ConsoleColor.Green);
                }

                printer.NewLine().Write("Account section:").Indent();
                if (string.IsNullOrWhiteSpace(sync.Account.Hostname))
                {
                    printer.Write("No Active Directory hostname specified.", ConsoleColor.Red);
                }
                else if (!sync.Account.Hostname.StartsWith("LDAP://"))
                {
                    printer.Write($"Hostname ({sync.Account.Hostname}) must begin with \"LDAP://\"", ConsoleColor.Red);
                }
                else
                {
                    printer.Write("No issues were found with the hostname", ConsoleColor.Green);
                }

                printer.Unindent();

                // Each search section is optional and a null one is skipped. Prefixes ending in
                // ":" expect a name after the colon, which the later checks in ValidateSearch
                // enforce: "RECEPTION_MEMBERSHIP:Front desk" passes, "RECEPTION_MEMBERSHIP:" alone
                // fails the trailing-colon check, and "RECEPTION_MEMBERSHIP: Front desk" fails the
                // space check. Role entries are matched by prefix, so any tag that starts with one
                // of them is accepted.
                if (sync.Users != null)
                {
                    ValidateSearch(
                        printer,
                        "Users",
                        sync.Users,
                        new[]
                        {
                            "ROLE_OWNER",
                            "ROLE_MEETING_USER",
                            "ROLE_MEETING_DELEGATE",
                            "ROLE_MEETING_ADMIN",
                            "ROLE_MEETING_PROVIDER",
                            "ROLE_MEETING_ACCOUNTANT",
                            
                            "ROLE_ROOMFINDER_SEARCH_SPECIFIC_ROOMS",
                            "ROLE_ROOMFINDER_MANAGER",
                            "ROLE_ROOMFINDER_ADMIN",
                            "ROLE_TODAY_MANAGER",
                            "ROLE_TODAY_ADMIN",
                            "ROLE_ACTIVITYVIEW_MANAGER",
                            "ROLE_ACTIVITYVIEW_ADMIN",
                            "ROLE_WELCOME_RECEPTIONIST",
                            "ROLE_WELCOME_ADMIN",
                            "ROLE_CONNECT_ADMIN",
                            "ROLE_WORKPLACE_CENTRAL_USER",
                            "ROLE_WAYFINDER_ADMIN",
                            "ROLE_INSIGHTS_ADMIN",
                            
                            
                            "COST_CENTER_GROUP_MEMBERSHIP:",
                            "DELIVERY_PROVIDER_MEMBERSHIP:",
                            "RECEPTION_MEMBERSHIP:"
                        }
                    );
                }

                // Host tag groups accept only the reception assignment prefix, so role tags placed
                // here are reported as invalid.
                if (sync.Hosts != null)
                {
                    ValidateSearch(
                        printer,
                        "Hosts",
                        sync.Hosts,
                        new[] {
                            "RECEPTION_ASSIGNMENT:"
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Config-only check of one search section. foundNoIssues starts true and is cleared by
        /// every red or yellow finding, so the green summary appears only when the section produced
        /// no warning or error.
        /// </summary>
        private void ValidateSearch(Printer printer, string name, Search search, string[] allowedPrefixes )
        {
            printer.NewLine().Write(name + " section:").Indent();

            bool foundNoIssues = true;
            // With an empty Groups list the section still runs its tag checks, but the summary can
            // no longer be green.
            if (!search.Groups.Any())
            {
                printer.Write("No groups specified. If you don't specify any groups to look in, I can't find any users.", ConsoleColor.Red);
                foundNoIssues = false;
            }

            // Each tag group is printed as a heading with its tags indented beneath it, and each
            // tag gets exactly one verdict line.
            foreach (KeyValuePair<string,List<string>> tag in search.Tags)
            {
                printer.Write($"Tag group \"{tag.Key}\"");
                printer.Indent();

                // The "*" tag group applies to everyone, so only named groups are checked for
                // overlap with the search groups.
                if (tag.Key != "*" && search.Groups.Contains(tag.Key))
                {
                    printer.Write($"This group is also specified in the groups so all people will get the tags from \"{tag.Key}\". If this is intentional, you should instead put the tags in a tag group named \"*\".", ConsoleColor.Yellow);
                    foundNoIssues = false;
                }

                // The checks run in order and the first failing one decides the message. For
                // example, "ROLE_OWNER" passes the prefix check, has no colon, and does not end
                // with ":", so it is green. "COST_CENTER_GROUP_MEMBERSHIP: Sales" passes the
                // prefix check but has a space right after its colon, so it gets the space error.
                foreach (string tagValue in tag.Value)
                {
                    // Prefix matching is case-sensitive and ordinal-like, so a lower-case
                    // "role_owner" counts as invalid.
                    if (!allowedPrefixes.Any(x => tagValue.StartsWith(x)))
                    {
                        foundNoIssues = false;
                        printer.Write("Tag: " + tagValue, ConsoleColor.Red)
                               .Indent()
                               .Write("Invalid tag format, see https://help.vendor.example/hc/en-us/articles/360000838425-AADFS-configuration", ConsoleColor.Red)
                               .Unindent();
                    }
                    else if (tagValue.Contains(":") && tagValue.Length > tagValue.IndexOf(":", StringComparison.Ordinal) + 1 && tagValue[tagValue.IndexOf(":", StringComparison.Ordinal) + 1] == ' ')
                    {
                        // Only the first colon is examined, and the length test keeps the index in
                        // range when that colon is the last character, for example "ROLE_OWNER:",
                        // which then falls through to the trailing-colon check.
                        foundNoIssues = false;
                        printer.Write("Tag: " + tagValue, ConsoleColor.Red)
                               .Indent()
                               .Write("There is a space after the \":\" so it will not match the name on ElveTo", ConsoleColor.Red)
                               .Unindent();
                    }
                    else if (tagValue.TrimEnd(' ').EndsWith(":"))
                    {
                        // Catches tags that end in a colon once trailing spaces are removed but
                        // have no space directly after their first colon, such as
                        // "RECEPTION_MEMBERSHIP:" or "ROLE_OWNER:".
                        foundNoIssues = false;
                        printer.Write("Tag: " + tagValue, ConsoleColor.Red)
                               .Indent()
                               .Write("Invalid tag format, see https://help.vendor.example/hc/en-us/articles/360000838425-AADFS-configuration", ConsoleColor.Red)
                               .Unindent();
                    }
                    else
                    {
                        printer.Write("Tag: " + tagValue, ConsoleColor.Green);
                    }
                }

                // Closes the tag group's indentation; the argument-less Write then separates it
                // from the next group.
                printer.Unindent().Write();
            }

            // A "*" group covers every user, so missing per-group tag groups only matter when it
            // is absent.
            if (!search.Tags.ContainsKey("*"))
            {
                // Example: with Groups "Staff" and "Admins", Tags holding only "Admins", and no
                // "*" group, a warning is written for "Staff" alone.
                foreach (string group in search.Groups)
                {
                    if (!search.Tags.ContainsKey(group))
                    {
                        printer.Write($"There is no \"*\" tag group and no \"{group}\" tag group, so people in the group \"{group}\" might not get any tags.", ConsoleColor.Yellow);
                        foundNoIssues = false;
                    }
                }
            }

            // The summary is preceded by an argument-less Write, matching the separation used
            // between tag groups.
            if (foundNoIssues)
            {
                printer.Write().Write("No issues were found.", ConsoleColor.Green);
            }

            printer.Unindent();
        }

        /// <summary>
        /// Arguments for the Group action. Sync selects an entry of config.Syncs by position and
        /// defaults to the first one.
        /// </summary>
        public class GroupLookupInput
        {
            [ArgRequired, ArgDescription("The common name of the group.")]
            public string Name { get; set; }
            [ArgDescription("The zero-based index of the sync to use."), ArgDefaultValue(0)]
            public int Sync { get; set; }
        }

        /// <summary>
        /// Looks up a group by common name under the chosen sync's search root and prints its
        /// distinguished name, warning when objectCategory is unset.
        /// </summary>
        [ArgActionMethod]
        public void Group(GroupLookupInput args)
        {
            Printer printer = new Printer();
            Configuration config = GetConfiguration();
            if (config?.Configured != true)
            {
                printer.Write("Configuration file is un-configured.", ConsoleColor.Red);
                return;
            }

            // The name is escaped so characters such as "*" or "(" in a common name are matched
            // literally instead of changing the filter.
            string query = $"(&(|(objectCategory=group)(objectClass=group))(cn={EscapeLdapFilterValue(args.Name)}))";

            // The index is checked against config.Syncs before the indexer below is used, so an
            // out-of-range value reports the valid range instead of throwing.
            if (args.Sync < 0 || args.Sync >= config.Syncs.Count)
            {
                printer.Write($"Invalid syncId {args.Sync}, please specify an id between 0 and {config.Syncs.Count - 1}.", ConsoleColor.Red);
                return;
            }

            // The entry from SearchRoot and the searcher are both disposed when this block ends.
            // Only distinguishedName and objectCategory are requested from the directory.
            using (DirectoryEntry searchRoot = config.Syncs[args.Sync].SearchRoot)
            using (DirectorySearcher search = new DirectorySearcher(searchRoot, query, new[] { "distinguishedName", "objectCategory" }))
            {
                // FindOne returns the first match or null, so when several groups share a common
                // name only one of them is reported.
                SearchResult result = search.FindOne();
                if (result == null)
                {
                    printer.Write($"Unable to resolve the full name of group {args.Name}");
                    return;
                }

                using DirectoryEntry groupEntry = result.GetDirectoryEntry();
                string distinguishedName = groupEntry.GetProperty("distinguishedName");
                printer.Write(distinguishedName);

                string category = groupEntry.GetProperty("objectCategory");
                // The filter also matches on objectClass, so a group without objectCategory can
                // still be found here; this warning flags exactly that case.
                if (string.IsNullOrEmpty(category))
                {
                    printer.Write("Warnings:")
                           .Indent()
                           .Write("The group's objectCategory is not set. It is recommended to use objectCategory instead of objectClass for groups for best performance.",
                                  ConsoleColor.Yellow)
                           .Unindent();
                }
            }
        }

        /// <summary>
        /// Replaces the five characters that are special in LDAP filter values with a backslash and
        /// two hex digits; for example "R&amp;D (EU)*" becomes "R&amp;D \28EU\29\2a". A null input
        /// returns null.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
            {
                return null;
            }

            // The backslash must be escaped first; otherwise the backslashes introduced by the
            // later replacements would be escaped again.
            return value.Replace("\\", "\\5c")
                        .Replace("*", "\\2a")
                        .Replace("(", "\\28")
                        .Replace(")", "\\29")
                        .Replace("\0", "\\00");
        }

        /// <summary>
        /// Arguments for the User action. PowerArgs parses ObjectId as a Guid, so a malformed id is
        /// rejected before User runs.
        /// </summary>
        public class UserInput
        {
            [ArgRequired, ArgDescription("The object id of the user.")]
            public Guid ObjectId { get; set; }
            [ArgDescription("The zero-based index of the sync to check against."), ArgDefaultValue(0)]
            public int Sync { get; set; }
        }

        /// <summary>
        /// Collects results so the output is printed in a fixed order: infos, warnings, errors,
        /// then tags granted and tags not granted.
        /// </summary>
        public class UserDiagnosticsInfo
        {
            /// <summary>
            /// Messages are grouped by severity and printed in the fixed order of the summary,
            /// whatever order they were added in.
            /// </summary>
            public List<string> Errors { get; } = new List<string>();
            public List<string> Warnings { get; } = new List<string>();
            public List<string> Infos { get; } = new List<string>();

            /// <summary>
            /// Keyed by search name ("Users" or "Hosts") and holding the configured search groups
            /// the user belongs to.
            /// </summary>
            public Dictionary<string, List<string>> SearchGrants { get; } = new Dictionary<string, List<string>>();
            /// <summary>
            /// Search name, then tag group name, then that group's tags; UnGrantedTags has the same
            /// shape for tag groups the user is not a member of.
            /// </summary>
            public Dictionary<string, Dictionary<string, List<string>>> GrantedTags { get; } = new Dictionary<string, Dictionary<string, List<string>>>();
            public Dictionary<string, Dictionary<string, List<string>>> UnGrantedTags { get; } = new Dictionary<string, Dictionary<string, List<string>>>();

            /// <summary>
            /// Sections with no entries are skipped. The tag lines name only the tag group, not the
            /// search it came from, so a tag group used by both Users and Hosts appears twice.
            /// </summary>
            public void Print()
            {
                Printer printer = new Printer();

                if (Infos.Any())
                {
                    printer.Write("Infos:")
                           .Indent()
                           .WriteMany(Infos, ConsoleColor.White)
                           .Unindent();
                }
                if (Warnings.Any())
                {
                    printer.Write("Warnings:")
                           .Indent()
                           .WriteMany(Warnings, ConsoleColor.Yellow)
                           .Unindent();
                }
                if (Errors.Any())
                {
                    printer.Write("Errors:")
                           .Indent()
                           .WriteMany(Errors, ConsoleColor.Red)
                           .Unindent();
                }
                // The outer key, which is the search name, is not printed; only the inner tag
                // group name is.
                foreach (KeyValuePair<string, Dictionary<string, List<string>>> kvp in GrantedTags)
                {
                    foreach (KeyValuePair<string, List<string>> kvp2 in kvp.Value)
                    {
                        printer.Write($"Granted from \"{kvp2.Key}\":", ConsoleColor.Green)
                               .Indent()
                               .WriteMany(kvp2.Value, ConsoleColor.Green)
                               .Unindent();
                    }
                }
                foreach (KeyValuePair<string, Dictionary<string, List<string>>> kvp in UnGrantedTags)
                {
                    foreach (KeyValuePair<string, List<string>> kvp2 in kvp.Value)
                    {
                        printer.Write($"Not granted due to missing membership from \"{kvp2.Key}\":", ConsoleColor.Red)
                               .Indent()
                               .WriteMany(kvp2.Value, ConsoleColor.Red)
                               .Unindent();
                    }
                }
            }
        }

        /// <summary>
        /// Finds the user by object GUID in one sync, then validates required attributes, the
        /// primary address and group-based grants; every result is collected in UserDiagnosticsInfo
        /// and printed at the end.
        /// </summary>
        [ArgActionMethod]
        public void User(UserInput args)
        {
            Printer printer = new Printer();

            Configuration config = GetConfiguration();
            if (config?.Configured != true)
            {
                printer.Write("Configuration file is un-configured.", ConsoleColor.Red);
                return;
            }

            // Results are gathered first so that Print can order them by severity.
            UserDiagnosticsInfo userDiag = new UserDiagnosticsInfo();

            // Guards the indexer below; with zero syncs the message shows the range as 0 to -1.
            if (args.Sync < 0 || args.Sync >= config.Syncs.Count)
            {
                userDiag.Errors.Add($"Invalid syncId {args.Sync}, please specify an id between 0 and {config.Syncs.Count - 1}.");
                userDiag.Print();
                return;
            }

            Sync sync = config.Syncs[args.Sync];

            // The octet form is tried alongside the plain GUID string because the object id may be
            // accepted in either format.
            string octet = ADUtils.ToOctetString(args.ObjectId);
            bool foundUser = false;
            List<string> findUserWarnings = new List<string>();
            // Strategies run in this order and the loop stops at the first one that returns an
            // entry, so later strategies are tried only after earlier ones return null.
            foreach(var strategy in new (Func<Sync, string, DirectoryEntry>, string)[]
                    {
                        (FindUserBySearch, args.ObjectId.ToString()),
                        (FindUserBySearch, octet),
                        (FindUserDirectly, args.ObjectId.ToString()),
                        (FindUserDirectly, octet)
                    })
            {
                // The using disposes the found entry when the block exits, so ValidateUser has to
                // finish all its reads of the entry before then.
                using (DirectoryEntry entry = strategy.Item1.Invoke(sync, strategy.Item2))
                {
                    if (entry == null)
                    {
                        // Method.Name supplies the strategy's method name, such as
                        // FindUserBySearch, for the message.
                        findUserWarnings.Add($"Unable to resolve anything using strategy: {strategy.Item1?.Method?.Name} and id {strategy.Item2}"); 
                        continue;
                    }

                    foundUser = true;
                    userDiag.Infos.Add($"Found object using strategy {strategy.Item1?.Method?.Name} and id {strategy.Item2}");

                    // "*" means the property must merely be present. objectCategory is matched as
                    // a "CN=Person" substring of its distinguished name, and objectClass, which is
                    // multi-valued, must contain "user" among its values.
                    var defaultUserPropertyRequirements = new Dictionary<string, string>()
                    {
                        ["objectClass"] = "user",
                        ["objectCategory"] = "Person",
                        ["givenname"] = "*",
                        ["sn"] = "*"
                    };

                    ValidateUser(userDiag, entry, sync, defaultUserPropertyRequirements);
                }
                // Reached only after a successful lookup, because a null entry continues; only the
                // first match is validated.
                break;
            }

            if (!foundUser)
            {
                // Lookup warnings are reported only when every strategy failed; otherwise they
                // would be noise next to a successful result.
                userDiag.Warnings.AddRange(findUserWarnings);
                // The octet form is included so the reader can see both ids that were tried.
                userDiag.Errors.Add($"Unable to find user {args.ObjectId} (octet {octet})");
            }

            userDiag.Print();
        }

        /// <summary>
        /// Searches under the sync's search root with an objectGUID filter built from the given
        /// string. The search root is disposed after FindOne, while the entry returned by
        /// GetDirectoryEntry belongs to the caller, which disposes it.
        /// </summary>
        private static DirectoryEntry FindUserBySearch(Sync sync, string guid)
        {
            using (DirectoryEntry searchRoot = sync.SearchRoot)
            using (DirectorySearcher search = new DirectorySearcher(searchRoot, $"(objectGUID={guid})"))
            {
                return search.FindOne()?.GetDirectoryEntry();
            }
        }

        /// <summary>
        /// Builds a GUID bind path with no server name and authenticates with the sync account's
        /// username and password.
        /// </summary>
        private static DirectoryEntry FindUserDirectly(Sync sync, string guid)
        {
            // Constructing a DirectoryEntry does not bind, so this never returns null; a missing
            // object surfaces later when its properties are read.
            return new DirectoryEntry("LDAP://<GUID=" + guid + ">",
                                      sync.Account.Username,
                                      sync.Account.Password);
        }

        /// <summary>
        /// Checks each property restraint, then the primary address, then group memberships against
        /// each configured search, adding every finding to userDiag instead of printing it.
        /// </summary>
        private static void ValidateUser(UserDiagnosticsInfo userDiag, DirectoryEntry entry, Sync sync, Dictionary<string, string> propertyRestraints)
        {
            foreach (KeyValuePair<string,string> restraint in propertyRestraints)
            {
                object rawPropertyValue = entry.GetRawProperty(restraint.Key);
                // Multi-valued properties are checked element by element. The loop breaks at the
                // first value that equals the restraint, so an error is added only when no value
                // does. A single string is checked as one value below.
                if (rawPropertyValue is IEnumerable rawPropertyEnumerable && !(rawPropertyValue is string))
                {
                    // Example: objectClass values top, person, organizationalPerson, user. The
                    // loop stops at "user", so no error is added, and values then holds those four
                    // strings.
                    bool foundConformingValue = false;
                    List<string> values = new List<string>();
                    foreach (object value in rawPropertyEnumerable)
                    {
                        values.Add(value.ToString());
                        if (value.ToString() == restraint.Value)
                        {
                            foundConformingValue = true;
                            break;
                        }
                    }
                    if (!foundConformingValue)
                    {
                        // values holds every value here; a property with several values is never
                        // empty.
                        userDiag.Errors.Add($"Invalid value [{values.Aggregate((a,b)=>$"{a}, {b}")}] for property [{restraint.Key}] must contain [{restraint.Value}].");
                    }
                }
                else if (restraint.Value == "*" && rawPropertyValue ==  null)
                {
                    // For a "*" restraint, a property with no value produces this error, for
                    // example a user without a givenname.
                    userDiag.Errors.Add($"Property [{restraint.Key}] must have a value.");
                }
                else if(restraint.Key == "objectCategory")
                {
                    // objectCategory holds a distinguished name whose first part is the category's
                    // CN, so containment is tested instead of equality.
                    if (!rawPropertyValue.ToString().Contains("CN=" + restraint.Value))
                    {
                        userDiag.Errors.Add($"Invalid value [{rawPropertyValue}] for property [{restraint.Key}] must contain [CN={restraint.Value}].");
                    }
                }
                else if (restraint.Value != "*" && rawPropertyValue.ToString() != restraint.Value)
                {
                    // Other single values must match exactly and case-sensitively; a "*" restraint
                    // whose property is present passes without a message.
                    userDiag.Errors.Add($"Invalid value [{rawPropertyValue}] for property [{restraint.Key}] must be [{restraint.Value}].");
                }
            }

            if (string.IsNullOrWhiteSpace(entry.GetEmailAddress()))
            {
                // Reached only when no primary address was found; the shape of proxyaddresses
                // decides which explanation is given.
                switch (entry.Properties["proxyaddresses"].Value)
                {
                    // PropertyValueCollection.Value is an object array when the property has
                    // several values, the value itself when it has one, and null when it has none,
                    // which are the three cases below.
                    case object[] arr:
                        userDiag.Errors.Add("None of the addresses in \"proxyaddresses\" start with capital \"SMTP:\" marking a primary address. Non-primary addresses have lower-case \"smtp\" or other formats.");
                        // Lists every proxy address on its own line, indented by two spaces, so
                        // the reader can see which prefixes are present.
                        userDiag.Errors.Add("Addresses:\n  " + arr.Aggregate((a,b)=>a + "\n  " + b));
                        break;
                    case string str:
                        userDiag.Errors.Add($"The only address in \"proxyaddresses\", {str}, does not start with \"SMTP:\" meaning it is not a primary smtp address. Non-primary addresses have lower-case \"smtp\" or other formats.");
                        break;

                    // Reached when proxyaddresses has no value at all.
                    default:
                        userDiag.Errors.Add("No smtp address found in \"proxyaddresses\" nor in \"mail\"");
                        break;
                }
            }

            // The membership list is compared below by exact string equality against resolved
            // distinguished names.
            List<string> actualGroupMemberships = entry.Path.Groups(recursive: true);
            userDiag.Infos.Add($"Found groups for user: {string.Join(", ", actualGroupMemberships)}");

            // Both searches are checked independently, so a user can be granted as a user, a host,
            // both or neither.
            if (sync.Users != null)
            {
                ValidateSearch(userDiag, entry, sync.Users, "Users", actualGroupMemberships);
            }
            if (sync.Hosts != null)
            {
                ValidateSearch(userDiag, entry, sync.Hosts, "Hosts", actualGroupMemberships);
            }
        }

        /// <summary>
        /// Per-user version of the search check. It resolves every configured group name, compares
        /// it with the user's memberships, and records grants, missing grants and unresolvable
        /// names in userDiag.
        /// </summary>
        private static void ValidateSearch(UserDiagnosticsInfo userDiag, DirectoryEntry entry, Search search, string searchName, List<string> actualGroupMemberships)
        {
            // Each search name gets fresh collections, so the Users and Hosts results are kept
            // apart and a re-run overwrites them.
            userDiag.SearchGrants[searchName] = new List<string>();
            userDiag.GrantedTags[searchName] = new Dictionary<string, List<string>>();
            userDiag.UnGrantedTags[searchName] = new Dictionary<string, List<string>>();

            List<string> validatedSearchesWithoutMatch = new List<string>();
            List<string> validatedSearchesWithMatch = new List<string>();
            // Example: Groups "Staff" and "Admins", with the user only in Staff, puts "Staff" in
            // the matching list and "Admins" in the other; a name that cannot be resolved only
            // raises a warning.
            foreach (string searchGroup in search.Groups)
            {
                // Config names groups by common name while memberships are distinguished names, so
                // each name is resolved before comparing.
                if (GroupNameResolver.TryResolveFullGroupName(entry, searchGroup, out string fullSearchGroupName))
                {
                    // List.Contains uses ordinal string equality, so the resolved name must match
                    // the membership entry exactly, including letter case.
                    if (actualGroupMemberships.Contains(fullSearchGroupName))
                    {
                        validatedSearchesWithMatch.Add(searchGroup);
                    }
                    else
                    {
                        validatedSearchesWithoutMatch.Add(searchGroup);
                    }
                }
                else
                {
                    userDiag.Warnings.Add($"{searchName}.Groups configuration mentioned group with common name {searchGroup}, but I am unable to resolve it's distinguished name. Maybe it doesn't exist.");
                }
            }

            // Groups that failed to resolve are in neither list, so they do not appear under
            // "Groups checked".
            if (!validatedSearchesWithMatch.Any())
            {
                // Also reached when Groups is empty, in which case the list of groups checked is
                // empty too.
                userDiag.Errors.Add($"User was not in any of the groups in the {searchName}.Groups section of the config config, so they will not become a {searchName} in the system.");
                userDiag.Errors.Add("Groups checked:");
                foreach(string searchGroup in validatedSearchesWithoutMatch)
                {
                    userDiag.Errors.Add("  " + searchGroup);
                }
            }
            else
            {
                // Only the configured group names that matched are recorded, in config order.
                userDiag.SearchGrants[searchName].AddRange(validatedSearchesWithMatch);
            }

            // The "*" group needs no membership, so it is left out of both granted and not-granted
            // results.
            foreach (KeyValuePair<string, List<string>> tagGroup in search.Tags.Where(t => t.Key != "*"))
            {
                // Tag group names are resolved the same way as search groups, and an unresolved
                // one produces a warning, not an error.
                if (GroupNameResolver.TryResolveFullGroupName(entry, tagGroup.Key, out string fullTagGroupName))
                {
                    if (actualGroupMemberships.Contains(fullTagGroupName))
                    {
                        // Dictionary.Add throws on a duplicate key; Tags keys are unique, so each
                        // tag group lands once.
                        userDiag.GrantedTags[searchName].Add(tagGroup.Key, tagGroup.Value);
                    }
                    else
                    {
                        userDiag.UnGrantedTags[searchName].Add(tagGroup.Key, tagGroup.Value);
                    }
                }
                else
                {
                    userDiag.Warnings.Add($"{searchName}.Tags configuration mentioned group with common name {tagGroup.Key}, but I am unable to resolve it's distinguished name. Maybe it doesn't exist.");
                }
            }
        }

        /// <summary>
        /// Loads the service configuration through IOUtils. Only a JSON parse error is caught; in
        /// that case the file is printed with the failing line marked and null is returned.
        /// </summary>
        public static Configuration GetConfiguration()
        {
            try
            {
                return IOUtils.LoadConfiguration();
            }
            catch (JsonReaderException ex)
            {
                // Reached only when the JSON does not parse; the file is re-read to echo it with
                // the failing character marked.
                string[] lines = File.ReadAllLines(Path.Combine(IOUtils.GetServiceFolder(), "config.json"));

                // Every line of the file is echoed in order, and only the line the exception
                // points to is marked.
                for (int i = 0; i < lines.Length; i++)
                {
                    // LineNumber is 1-based while the array index is 0-based, so exactly one line
                    // is highlighted.
                    if (i != ex.LineNumber - 1)
                    {
                        Console.WriteLine(lines[i]);
                    }
                    else
                    {
                        ConsoleColor defaultColor = Console.ForegroundColor;
                        // LinePosition counts the characters before the offending one, except when
                        // a value was read before it failed: then it points just past that value.
                        // A position past the line end makes Substring throw.
                        bool afterValue = ex.LinePosition > 0 && !char.IsWhiteSpace(lines[i][ex.LinePosition - 1]) && !":,[{".Contains(lines[i][ex.LinePosition - 1]);
                        // Worked trace: with LinePosition 5 and a letter at index 4, afterValue is
                        // true, so before is the first 4 characters and the marked character is
                        // the one at index 4. If index 4 holds a space or one of ":,[{", before
                        // takes 5 characters and index 5 is marked.
                        string before = lines[i].Substring(0, afterValue ? ex.LinePosition - 1 : ex.LinePosition);
                        string invalidCharacter = lines[i].Substring(before.Length, 1);
                        string after = lines[i].Substring(before.Length + invalidCharacter.Length);

                        // With only whitespace before the bad character, the real cause is usually
                        // the end of the previous line, so a caret is drawn under its last column.
                        if (string.IsNullOrWhiteSpace(before))
                        {
                            // The caret is padded to the previous line's length, so it sits just
                            // past that line's last character; on the first line it lands in
                            // column 0.
                            int previousLineLength = i > 0 ? lines[i - 1].Length : 0;
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine(string.Join("", Enumerable.Repeat(" ", previousLineLength)) + "^--- Probably something wrong here");
                            Console.ForegroundColor = defaultColor;
                        }

                        Console.Write(before);
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.Write(invalidCharacter);
                        Console.ForegroundColor = defaultColor;
                        Console.WriteLine(after);

                        Console.ForegroundColor = ConsoleColor.Red;
                        // The dashes span before, so the caret falls under the marked character
                        // and is followed by the parser's message.
                        Console.WriteLine(string.Join("", Enumerable.Repeat("-", before.Length)) + "^ " + ex.Message);
                        Console.ForegroundColor = defaultColor;
                    }
                }
            }

            // Every failure other than a JSON parse error propagates; null here means the file was
            // echoed and the caller should stop.
            return null;
        }
    }
}
