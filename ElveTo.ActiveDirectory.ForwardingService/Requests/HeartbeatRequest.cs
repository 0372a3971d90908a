using System;

namespace ElveTo.ActiveDirectory.ForwardingService.Requests
{
    internal class HeartbeatRequest
    {
        public string Token { get; }
        public int Interval { get; }
        public int Drift { get; }

        /// <summary>
        /// Constructs a <see cref="HeartbeatRequest"/> instance.
        /// </summary>
        /// <param name="token">JWT to use for authentication</param>
        /// <param name="interval">How often to call heartbeat</param>
        /// <param name="drift">How much random time to add to the interval</param>
        public HeartbeatRequest(string token, TimeSpan interval, TimeSpan? drift)
        {
            Token = token;
            // The cast truncates toward zero, so fractional seconds are dropped: 90.7 seconds
            // becomes 90, and anything under one second becomes 0.
            Interval = (int)interval.TotalSeconds;
            // A null drift is sent as 0 rather than omitted, so the request always carries a
            // whole-second drift.
            Drift = drift.HasValue ? (int)drift.Value.TotalSeconds : 0;
        }
    }
}
