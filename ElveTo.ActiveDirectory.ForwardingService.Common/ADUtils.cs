using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using ElveTo.Common;

namespace ElveTo.ActiveDirectory.ForwardingService.Common
{
    public static class ADUtils
    {
        /// <summary>
        /// The GUID's bytes as an LDAP filter octet string, e.g. \03\fb\fe...
        /// </summary>
        public static string ToOctetString(Guid guid)
        {
            return string.Concat(guid.ToByteArray().Select(b => "\\" + b.ToString("x2")));
        }

        /// <summary>
        /// Distinguished names of the groups the object at the path is a member of, nested ones too
        /// when recursive. Binds with no credentials.
        /// </summary>
        public static List<string> Groups(this string adsPath, bool recursive)
        {
            using (var entry = new DirectoryEntry(adsPath))
            {
                var rule = recursive ? ":1.2.840.113556.1.4.1941:" : "";
                var filter = $"(&(objectClass=group)(member{rule}={EscapeLdapFilterValue(entry.GetProperty("distinguishedName"))}))";
                using (var searcher = new DirectorySearcher(GetDomainRoot(entry), filter, new[] { "distinguishedName" }))
                using (var results = searcher.FindAll())
                {
                    return results.OfType<SearchResult>().Select(result => { using (var group = result.GetDirectoryEntry()) return group.GetProperty("distinguishedName"); }).ToList();
                }
            }
        }

        internal static DirectoryEntry GetDomainRoot(DirectoryEntry entry)
        {
            while (!entry.GetProperty("distinguishedName").StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                entry = entry.Parent;

            return entry;
        }

        internal static string EscapeLdapFilterValue(string value)
        {
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }
    }
}
