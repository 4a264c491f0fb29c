/*
 * Adds an XML configuration source read from an Avalonia asset. The path is turned into a Uri and
 * opened through the IAssetLoader registered in AvaloniaLocator. The text is read fully and passed
 * with the prefix to builder.AppendXml. The path must be an absolute URI, because new Uri throws
 * on a relative one.
 */
using System;
using Downloader.Configuration;
using System.IO;
using Avalonia;
using Avalonia.Platform;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZentaTro.Scripts.Configuration
{
    public static class ConfigurationFromResourcesBuilderExtensions
    {
        public static ConfigurationBuilder AppendXmlFromResources(this ConfigurationBuilder builder, string path,
            string prefix = "")
        {
            IAssetLoader assetLoader = AvaloniaLocator.Current.GetService<IAssetLoader>();
     
            using (Stream stream = assetLoader.Open(new Uri(path))) {
                using (var reader = new StreamReader(stream))
                {
                    var data = reader.ReadToEnd();
                    builder.AppendXml(data, prefix);
                }
            }
            
            return builder;
        }
    }
}
