using ElveTo.ActiveDirectory.ForwardingService.Common.Models;
using System.Collections.Generic;

namespace ElveTo.ActiveDirectory.ForwardingService.Requests
{
    internal class UpdateHostsRequest : RequestBase
    {

        /// <summary>
        /// Hosts are carried with the same User model as users; the "UpdateHosts" type string is
        /// what tells them apart.
        /// </summary>
        public List<User> Hosts { get; }

        /// <summary>
        /// Constructs a <see cref="UpdateHostsRequest"/> instance.
        /// </summary>
        /// <param name="token">JWT to use for authentication</param>
        /// <param name="jobId">ID of the job that is associated with this task</param>
        /// <param name="hosts">List of hosts to update</param>
        public UpdateHostsRequest(string token, string jobId, List<User> hosts)
            : base(token, jobId, "UpdateHosts")
        {
            // The list is stored by reference, so changes the caller makes after construction
            // still show up in this request.
            Hosts = hosts;
        }
    }
}
