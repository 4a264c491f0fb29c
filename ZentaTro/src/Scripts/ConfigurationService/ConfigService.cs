using System.Collections.Generic;
using System.Linq;
using Downloader.Configuration;
using Downloader.Logging;
using Newtonsoft.Json.Linq;

namespace Patcher.ConfigurationService
{
    /// <summary>
    /// The config service's JSON as a configuration: nested objects are flattened with '.', and
    /// every key is put under prefix, e.g. "config-service:updater_files.url".
    /// </summary>
    public class ConfigService : InMemoryConfiguration
    {
        public ConfigService(string json, ILogger logger, string prefix)
            : base(Flatten(JObject.Parse(json), prefix), logger)
        {
        }

        private static Dictionary<string, object> Flatten(JObject json, string prefix) =>
            json.Descendants().OfType<JValue>().ToDictionary(x => prefix + x.Path, x => x.Value);
    }
}
