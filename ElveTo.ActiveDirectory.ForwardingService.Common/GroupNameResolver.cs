using System;
using System.Collections.Generic;
using System.DirectoryServices;
using ElveTo.Common;

namespace ElveTo.ActiveDirectory.ForwardingService.Common
{
    /// <summary>
    /// Finds groups by common name in the whole domain of a directory entry.
    /// </summary>
    public class GroupNameResolver
    {
        readonly Dictionary<string, string> _cache = new Dictionary<string, string>();

        public static bool TryResolveFullGroupName(DirectoryEntry entry, string commonName, out string distinguishedName)
        {
            var filter = "(&(|(objectCategory=group)(objectClass=group))(cn=" + ADUtils.EscapeLdapFilterValue(commonName) + "))";
            using (var searcher = new DirectorySearcher(ADUtils.GetDomainRoot(entry), filter, new[] { "distinguishedName" }))
            {
                using (var group = searcher.FindOne()?.GetDirectoryEntry())
                    distinguishedName = group?.GetProperty("distinguishedName");
            }

            return distinguishedName != null;
        }

        /// <summary>
        /// Throws for a group that can't be resolved, so the sync run stops before anything is
        /// counted as deleted.
        /// </summary>
        public string ResolveFullGroupNameWithCache(DirectoryEntry searchRoot, string commonName)
        {
            if (!_cache.TryGetValue(commonName, out var distinguishedName))
            {
                if (!TryResolveFullGroupName(searchRoot, commonName, out distinguishedName))
                    throw new InvalidOperationException($"Unable to resolve the full name of group {commonName}");

                _cache[commonName] = distinguishedName;
            }

            return distinguishedName;
        }

        public void ClearCache()
        {
            _cache.Clear();
        }
    }
}
