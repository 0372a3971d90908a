using ElveTo.ActiveDirectory.ForwardingService.Common.Models;
using System.Collections.Generic;

namespace ElveTo.ActiveDirectory.ForwardingService.Requests
{
    /// <summary>
    /// The "UpdateUsers" type string passed to the base constructor is what marks this task as a
    /// user update.
    /// </summary>
    internal class UpdateUsersRequest : RequestBase
    {
        /// <summary>
        /// Constructs a <see cref="UpdateUsersRequest"/> instance.
        /// </summary>
        /// <param name="token">JWT to use for authentication</param>
        /// <param name="jobId">ID of the job that is associated with this task</param>
        /// <param name="users">List of users to update</param>
        public UpdateUsersRequest(string token, string jobId, List<User> users)
            : base(token, jobId, "UpdateUsers")
        {
            // The list is stored by reference, so changes the caller makes after construction
            // still show up in this request.
            Users = users;
        }

        public List<User> Users { get; }
    }
}
