using System.Collections.Generic;
using System.Linq;

namespace Downloader.Configuration
{
    /// <summary>
    /// Layers in order of precedence: the first layer that holds a key gives its value. Null
    /// layers are passed over.
    /// </summary>
    public class CompositeConfiguration : IConfiguration
    {
        public List<IConfiguration> Configurations { get; }

        public IEnumerable<string> Keys => Configurations.SelectMany(x => x.Keys).Distinct();

        public CompositeConfiguration(IEnumerable<IConfiguration> configurations)
        {
            Configurations = configurations.Where(x => x != null).ToList();
        }

        public bool ContainsKey(string key) => Configurations.Any(x => x.ContainsKey(key));

        public T GetValue<T>(string key, T defaultValue = default)
        {
            var layer = Configurations.FirstOrDefault(x => x.ContainsKey(key));
            return layer != null ? layer.GetValue(key, defaultValue) : defaultValue;
        }
    }
}
