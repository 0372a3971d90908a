/*
 * Holds the token, job ID and operation name shared by the delete and update request types, fixed
 * at construction.
 */
namespace ElveTo.ActiveDirectory.ForwardingService.Requests
{
    internal class RequestBase
    {
        public RequestBase(string token, string jobId, string type)
        {
            Token = token;
            JobId = jobId;
            Type = type;
        }

        public string Token { get; }
        public string JobId { get; }
        /// <summary>
        /// Each subclass passes a fixed name here, such as "DeleteHosts".
        /// </summary>
        public string Type { get; }
    }
}
