/*
 * Interface for reading typed configuration values by string key, with key listing and presence
 * checks.
 */
using System.Collections.Generic;

namespace Downloader.Configuration
{
    public interface IConfiguration
    {
        T GetValue<T>(string key, T defaultValue = default);
        IEnumerable<string> Keys { get; }
        bool ContainsKey(string key);
    }
}
