using System;
using System.Linq;
using ElveTo.ActiveDirectory.ForwardingService.Common.Models;

namespace ElveTo.ActiveDirectory.ForwardingService.Common
{
    public class DomainWhitelistChecker
    {
        readonly string[] _whitelist;

        public DomainWhitelistChecker(string[] whitelist)
        {
            _whitelist = whitelist;
        }

        /// <summary>
        /// True when the domain of the user's e-mail address is in the whitelist, in any case.
        /// </summary>
        public bool IsUserDomainWhitelisted(User user)
        {
            var domain = user.Email.Substring(user.Email.LastIndexOf('@') + 1);
            return _whitelist.Contains(domain, StringComparer.OrdinalIgnoreCase);
        }
    }
}
