using ElveTo.ActiveDirectory.ForwardingService.Common.Models;
using System.Collections.Generic;

namespace ElveTo.ActiveDirectory.ForwardingService.Requests
{
    /// <summary>
    /// Hosts are deleted by ID string alone, and the "DeleteHosts" type string is what marks this
    /// task as a delete.
    /// </summary>
    internal class DeleteHostsRequest : RequestBase
    {
        /// <summary>
        /// Constructs a <see cref="DeleteHostsRequest"/> instance.
        /// </summary>
        /// <param name="token">JWT to use for authentication</param>
        /// <param name="jobId">ID of the job that is associated with this task</param>
        /// <param name="ids">List of instance IDs to delete</param>
        public DeleteHostsRequest(string token, string jobId, List<string> ids)
            : base(token, jobId, "DeleteHosts")
        {
            // The list is stored by reference, so changes the caller makes after construction
            // still show up in this request.
            Ids = ids;
        }

        public List<string> Ids { get; }
    }
}
