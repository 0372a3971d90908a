using System;
using System.IO;
using System.Reflection;
using ElveTo.ActiveDirectory.ForwardingService.Common.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using NLog;

namespace ElveTo.ActiveDirectory.ForwardingService.Common
{
    public static class IOUtils
    {
        /// <summary>
        /// Request bodies use camelCase property names; dictionary keys are sent as they are.
        /// </summary>
        public static readonly JsonSerializerSettings DefaultJsonSerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() }
        };

        /// <summary>
        /// The folder of the given assembly, or of the running program when null: where config.json
        /// and the State folder live.
        /// </summary>
        public static string GetServiceFolder(Assembly assembly = null)
        {
            return Path.GetDirectoryName((assembly ?? Assembly.GetEntryAssembly()).Location);
        }

        /// <summary>
        /// Throws what reading or parsing config.json throws, e.g. JsonReaderException.
        /// </summary>
        public static Configuration LoadConfiguration()
        {
            return JsonConvert.DeserializeObject<Configuration>(File.ReadAllText(Path.Combine(GetServiceFolder(), "config.json")));
        }

        /// <summary>
        /// Null, after logging why, when config.json is missing, unreadable or not configured.
        /// </summary>
        public static Configuration LoadConfiguration(Logger logger)
        {
            try
            {
                var configuration = LoadConfiguration();
                if (configuration?.Configured == true)
                    return configuration;

                logger.Info("config.json in {0} is not configured", GetServiceFolder());
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unable to load config.json from {0}: {1}", GetServiceFolder(), ex.Message);
            }

            return null;
        }
    }
}
