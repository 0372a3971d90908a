using System.Collections.Generic;

namespace ElveTo.ActiveDirectory.ForwardingService.Common.Models
{
    public class Search
    {
        /// <summary>
        /// Common names of the groups whose members, nested ones included, are synced.
        /// </summary>
        public List<string> Groups { get; set; } = new List<string>();

        /// <summary>
        /// Group common name, or "*" for everyone, to the tags its members get.
        /// </summary>
        public Dictionary<string, List<string>> Tags { get; set; } = new Dictionary<string, List<string>>();

        /// <summary>
        /// Directory attribute to load, to the name it is sent under.
        /// </summary>
        public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();
    }
}
