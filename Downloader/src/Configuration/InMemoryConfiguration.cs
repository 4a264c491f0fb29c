/*
 * Stores configuration values in a string-keyed dictionary and reads them back with lenient type
 * conversion. WriteValue overwrites any existing entry. GetValue returns a stored value that
 * already has the requested type, or else tries primitive conversion, primitive-to-string,
 * invariant-culture parsing of strings, or wrapping a string in a one-item list.
 */
using Downloader.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Downloader.Configuration
{
    public class InMemoryConfiguration : IConfiguration
    {
        private readonly Dictionary<string, object> dictionary = new Dictionary<string, object>();
        private readonly ILogger logger;

        public IEnumerable<string> Keys => dictionary.Keys;

        public InMemoryConfiguration(ILogger logger)
        {
            this.logger = logger;
        }

        public InMemoryConfiguration(Dictionary<string, object> dictionary, ILogger logger)
        {
            this.logger = logger;
            // The caller's dictionary is stored as is, so writes through this instance also change
            // it.
            this.dictionary = dictionary;
        }

        public void WriteValue<T>(string key, T value)
        {
            dictionary[key] = value;
        }

        public bool ContainsKey(string key)
        {
            return dictionary.ContainsKey(key);
        }

        public T GetValue<T>(string key, T fallbackValue )
        {
            if (dictionary.TryGetValue(key, out var entry))
            {
                switch (entry)
                {
                    case T t:
                        return t;

                    // For example, a stored int 5 read as double yields 5.0.
                    case Object obj when obj.GetType().IsPrimitive && typeof(T).IsPrimitive:
                        // Fall back to primitive conversion.
                        return (T)Convert.ChangeType(obj, typeof(T));

                    case Object obj when obj.GetType().IsPrimitive && typeof(T) == typeof(String):
                        return (T)(object)obj.ToString();

                    case String str when typeof(T).IsPrimitive:
                        try
                        {
                            // Invariant format means "1.5" parses with a dot separator whatever
                            // the current culture.
                            return (T)Convert.ChangeType(str, typeof(T), NumberFormatInfo.InvariantInfo);
                        }
                        catch
                        {
                            logger.Warning($"Configuration: Failed to parse {key} ({str}) to {typeof(T).Name}.");
                            return fallbackValue;
                        }

                    case String str when typeof(T) == typeof(List<String>):
                        var list = new List<String>();
                        list.Add(str);
                        return (T)(object)list;
                }

                // Reached when the key exists but no case matched, such as a null entry or a
                // string read as a non-primitive type.
                logger.Warning($"Configration: Failed to cast {entry?.GetType().Name ?? "null"} {key} to {typeof(T).Name}.");
            }

            // A missing key returns the fallback without logging.
            return fallbackValue;
        }
    }
}
