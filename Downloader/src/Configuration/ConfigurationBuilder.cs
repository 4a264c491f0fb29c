/*
 * Collects configuration sources in a list and turns them into a single IConfiguration. Zero
 * sources give an empty in-memory configuration, one source is returned as it is, and several are
 * wrapped in a CompositeConfiguration. Sources are appended through fluent methods that return the
 * builder. The list order decides precedence in GetValue, where the first source holding a key
 * wins. The logger is shared with the in-memory configurations created here and with the prefixed
 * log helpers that the XML extensions call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Downloader.Logging;

namespace Downloader.Configuration
{
    public class ConfigurationBuilder
    {
        protected readonly ILogger logger;

        public List<IConfiguration> Configurations { get; set; } = new List<IConfiguration>();

        public ConfigurationBuilder(ILogger logger)
        {
            if (logger == null) throw new ArgumentNullException(nameof(logger));
            this.logger = logger;
        }

        /// <summary>
        /// A copy of the list is reversed, so Configurations itself keeps its order. With sources
        /// A, B and the flag set, the composite receives B, A. The flag has no effect with zero or
        /// one source.
        /// </summary>
        public IConfiguration BuildConfiguration(bool reverseAppendOrder = false)
        {
            if (Configurations.Count == 0)
            {
                LogWarning("Empty configuration.");
                return new InMemoryConfiguration(logger);
            }

            if (Configurations.Count == 1)
                return Configurations[0];

            var configs = new List<IConfiguration>(Configurations);
            if (reverseAppendOrder) configs.Reverse();

            return new CompositeConfiguration(configs);
        }

        /// <summary>
        /// Append IConfiguration
        /// </summary>
        public ConfigurationBuilder AppendConfiguration(IConfiguration configuration)
        {
            // A composite is flattened: its inner configurations are added one by one instead of
            // nesting the composite itself.
            switch (configuration)
            {
                case CompositeConfiguration cfg:
                    Configurations.AddRange(cfg.Configurations);
                    break;
                default:
                    Configurations.Add(configuration);
                    break;
            }

            return this;
        }

        /// <summary>
        /// Append dictionary with config values
        /// </summary>
        public ConfigurationBuilder AppendDictionary(Dictionary<string, object> dictionary)
        {
            Configurations.Add(new InMemoryConfiguration(dictionary, logger));
            return this;
        }

        /// <summary>
        /// Append single key-value element
        /// </summary>
        public ConfigurationBuilder AppendValue<T>(string key, T value)
        {
            // if last configuration is in memory configuration and do not contains same key - put it in same dictionary
            if (Configurations.LastOrDefault() is InMemoryConfiguration c && !c.ContainsKey(key))
            {
                c.WriteValue(key, value);
            }
            // create new configuration
            else
            {
                // A key that is already present forces a new source. So appending "a"=1 and then
                // "a"=2 yields two sources, and GetValue, which stops at the first match, returns
                // 1.
                Configurations.Add(new InMemoryConfiguration(new Dictionary<string, object> { { key, value } }, logger));
            }

            return this;
        }

        /// <summary>
        /// Checks if given configuration key is already present in any appended configurations.
        /// </summary>
        public bool ContainsKey(string key) => Configurations.Any(x => x.ContainsKey(key));

        /// <summary>
        /// Get config value by string path delimited by ':". For example "parent:child:subchild"
        /// </summary>
        public T GetValue<T>(string key, T defaultValue = default)
        {
            // The lookup stops at the first source that contains the key and passes defaultValue
            // on to it. With sources X{a=1} and Y{a=2}, GetValue("a") returns 1. If no source
            // holds the key, defaultValue comes back unchanged.
            foreach (var t in Configurations)
                if (t.ContainsKey(key)) return t.GetValue(key, defaultValue);

            return defaultValue;
        }

        /// <summary>
        /// Log all configurations with values
        /// </summary>
        public ConfigurationBuilder Log(LogLevel level = LogLevel.Info, string prefix = "config")
        {
            // A temporary composite over the current list is built only for logging, in append
            // order, regardless of any reverse flag used in BuildConfiguration.
            Log(logger, new CompositeConfiguration(Configurations), level, prefix);
            return this;
        }

        public static void Log(ILogger logger, IConfiguration configuration, LogLevel level = LogLevel.Info,
            string prefix = "")
        {
            foreach (string key in configuration.Keys)
            {
                var value = configuration.GetValue<object>(key);
                // List<string> values, such as those that ParseXml produces for repeated elements,
                // are logged as one line per item under the same key.
                if (value is List<string> strings)
                {
                    foreach (string s in strings) logger.Log(level, prefix + ": \"" + key + "\": \"" + s + "\"");
                }
                else
                    logger.Log(level, $"{prefix}: \"{key}\": \"{value}\"");
            }
        }

        internal void LogDebug(string message) => logger.Debug("Configuration Builder: " + message);

        internal void LogDebug(string message, Exception ex) => logger.Debug("Configuration Builder: " + message, ex);

        internal void LogWarning(string message) => logger.Warning("Configuration Builder: " + message);

        internal void LogCritical(string message, Exception ex) => logger.Critical("Configuration Builder: " + message, ex);

    }
}
