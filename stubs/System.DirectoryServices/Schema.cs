// Part of the System.DirectoryServices stand-in: converts attribute values as ADSI does, by the
// syntax the directory's schema gives each attribute (large integers as ActiveDs.IADsLargeInteger,
// octet strings and SIDs as byte[], the rest as strings).
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;

namespace System.DirectoryServices
{
    static class Schema
    {
        const string LargeInteger = "2.5.5.16";

        static readonly ConcurrentDictionary<string, Dictionary<string, string>> SyntaxesByServer = new ConcurrentDictionary<string, Dictionary<string, string>>();

        internal static Dictionary<string, string> Syntaxes(LdapConnection connection, string server)
        {
            return SyntaxesByServer.GetOrAdd(server, _ =>
            {
                var rootDse = DirectoryEntry.Search(connection, "", SearchScope.Base, "schemaNamingContext").Entries[0];
                var request = new SearchRequest((string) rootDse.Attributes["schemaNamingContext"][0],
                    "(|(attributeSyntax=2.5.5.16)(attributeSyntax=2.5.5.10)(attributeSyntax=2.5.5.17))",
                    SearchScope.OneLevel, "lDAPDisplayName", "attributeSyntax");
                var response = (SearchResponse) connection.SendRequest(request);
                return response.Entries.Cast<SearchResultEntry>().ToDictionary(
                    entry => (string) entry.Attributes["lDAPDisplayName"][0],
                    entry => (string) entry.Attributes["attributeSyntax"][0],
                    StringComparer.OrdinalIgnoreCase);
            });
        }

        internal static object[] Convert(DirectoryAttribute attribute, Dictionary<string, string> syntaxes)
        {
            // Everything else comes back as strings. ADSI gives int, bool or DateTime for integer,
            // boolean and time syntaxes.
            if (!syntaxes.TryGetValue(attribute.Name, out var syntax))
                return attribute.GetValues(typeof(string));
            if (syntax != LargeInteger)
                return attribute.GetValues(typeof(byte[]));

            return attribute.GetValues(typeof(string)).Select(value =>
            {
                var number = long.Parse((string) value);
                return (object) new ActiveDs.LargeInteger { HighPart = (int) (number >> 32), LowPart = (int) number };
            }).ToArray();
        }
    }
}
