using ElveTo.ActiveDirectory.ForwardingService.Common.Models;
using System.Collections.Generic;

namespace ElveTo.ActiveDirectory.ForwardingService.Requests
{
    /// <summary>
    /// Users are deleted by ID string alone, and the "DeleteUsers" type string is what marks this
    /// task as a delete.
    /// </summary>
    internal class DeleteUsersRequest : RequestBase
    {
        /// <summary>
        /// Constructs a <see cref="DeleteUsersRequest"/> instance.
        /// </summary>
        /// <param name="token">JWT to use for authentication</param>
        /// <param name="jobId">ID of the job that is associated with this task</param>
        /// <param name="ids">List of instance IDs to delete</param>
        public DeleteUsersRequest(string token, string jobId, List<string> ids)
            : base(token, jobId, "DeleteUsers")
        {
            // The list is stored by reference, so changes the caller makes after construction
            // still show up in this request.
            Ids = ids;
        }

        public List<string> Ids { get; }
    }
}
