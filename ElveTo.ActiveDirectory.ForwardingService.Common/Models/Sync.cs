using System;
using System.DirectoryServices;
using Newtonsoft.Json;

namespace ElveTo.ActiveDirectory.ForwardingService.Common.Models
{
    /// <summary>
    /// One sync: the directory to read, what to read from it, and the token to send it with. A
    /// null Users or Hosts section is not synced.
    /// </summary>
    public class Sync
    {
        public string Id { get; set; }
        public string Token { get; set; }
        public Account Account { get; set; }
        public string[] DomainWhitelist { get; set; }
        public Search Users { get; set; }
        public Search Hosts { get; set; }

        [JsonIgnore]
        public DateTime? LastSynced { get; set; }

        /// <summary>
        /// A new entry on each read; the caller disposes it.
        /// </summary>
        [JsonIgnore]
        public DirectoryEntry SearchRoot => new DirectoryEntry(Account.Hostname, Account.Username, Account.Password);
    }

    public class Account
    {
        /// <summary>
        /// An ADsPath such as LDAP://server/DC=example,DC=com.
        /// </summary>
        public string Hostname { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
