/*
 * Json.NET fills this class from config.json. The properties marked JsonIgnore are computed from
 * the raw values and are left out of any JSON written back.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ElveTo.ActiveDirectory.ForwardingService.Common.Models
{
    /// <summary>
    /// The service's config.json. Interval and RequestTimeout are given in seconds.
    /// </summary>
    public class Configuration
    {
        public bool Configured { get; set; }
        public string Endpoint { get; set; }
        public int Interval { get; set; }
        public int RequestTimeout { get; set; }
        public List<Sync> Syncs { get; set; } = new List<Sync>();

        /// <summary>
        /// Parsed again on every read, so a missing or malformed Endpoint throws only when this
        /// property is read.
        /// </summary>
        [JsonIgnore]
        public Uri EndpointUri => new Uri(Endpoint);

        [JsonIgnore]
        public TimeSpan IntervalSpan => TimeSpan.FromSeconds(Interval);

        [JsonIgnore]
        public TimeSpan RequestTimeoutSpan => TimeSpan.FromSeconds(RequestTimeout);
    }
}
