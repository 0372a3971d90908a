/*
 * Builds the record for one directory user or host. The constructor reads a fixed set of
 * attributes, AddAttributes copies the configured extra ones under their sent names, and Tags
 * starts empty.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using ElveTo.Common;

namespace ElveTo.ActiveDirectory.ForwardingService.Common.Models
{
    /// <summary>
    /// A user or host as it is sent; its JSON is also what the service hashes to detect changes.
    /// </summary>
    public class User
    {
        public User(DirectoryEntry entry)
        {
            // The string form of objectGUID; the tests use it as the file name of the object's
            // state file.
            Uuid = entry.Guid.ToString();
            // Can come back empty, as for the seeded Frank Fisk. DomainWhitelistChecker then finds
            // no '@' (LastIndexOf gives -1, so Substring(0) gives ""), and such a user passes only
            // if the whitelist holds an empty domain.
            Email = entry.GetEmailAddress();
            DisplayName = entry.GetProperty("displayname");
            Company = entry.GetProperty("company");
            GivenName = entry.GetProperty("givenname");
            Surname = entry.GetProperty("sn");
            TelephoneNumber = entry.GetProperty("telephonenumber");
            Mobile = entry.GetProperty("mobile");
        }

        public string Uuid { get; }
        public string Email { get; }
        public string DisplayName { get; }
        public string Company { get; }
        public string GivenName { get; }
        public string Surname { get; }
        public string TelephoneNumber { get; }
        public string Mobile { get; }
        public HashSet<string> Tags { get; } = new HashSet<string>();
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();

        public void AddAttributes(DirectoryEntry entry, Dictionary<string, string> attributes)
        {
            // Keys are directory attribute names and values are the names they are sent under. For
            // example, {"department": "department"} stores Attributes["department"] = "Sales" for
            // the seeded Alice. If two attributes map to one sent name, only one value survives.
            foreach (var attribute in attributes)
                Attributes[attribute.Value] = entry.GetProperty(attribute.Key);
        }

        public override string ToString()
        {
            return $"{DisplayName} <{Email}> ({Uuid})";
        }
    }
}
