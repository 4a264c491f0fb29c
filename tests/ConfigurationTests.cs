/*
 * Covers the layered configuration builder. Layers are appended in order, the first layer holding
 * a key wins, and BuildConfiguration returns a composite over all of them. The tests also check
 * XML reading, where nested elements become colon-joined keys and repeated elements become a list.
 * They check a round trip through SerializeToXml, and the required flag of AppendXmlFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Downloader.Configuration;
using Downloader.Logging;
using Xunit;

namespace ZentaTro.Tests
{
    public class ConfigurationTests
    {
        private readonly ILogger logger = new ConsoleLogger();

        private static string WriteTemp(string text)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void FirstLayerWinsAndDictionaryBeforeXmlOverridesIt()
        {
            // The XML also sets environment, but the dictionary appended before it supplies "cmd",
            // which wins.
            var path = WriteTemp("<configuration><environment>xml</environment><launcher><game-exe>Game</game-exe></launcher></configuration>");
            var configuration = new ConfigurationBuilder(logger)
                .AppendDictionary(new Dictionary<string, object> { { "environment", "cmd" } })
                .AppendXmlFile(path)
                .AppendValue("language", "ru")
                .BuildConfiguration();

            Assert.IsType<CompositeConfiguration>(configuration);
            Assert.Equal("cmd", configuration.GetValue<string>("environment"));
            Assert.Equal("Game", configuration.GetValue<string>("launcher:game-exe"));
            Assert.Equal("ru", configuration.GetValue<string>("language"));
            // A key held by no layer returns the supplied default.
            Assert.Equal("none", configuration.GetValue("missing", "none"));
            // environment is held by two layers, so the keys are counted through a HashSet. That
            // leaves environment, launcher:game-exe and language, 3 in all.
            Assert.Equal(3, new HashSet<string>(configuration.Keys).Count);

            // A composite appended to a builder is flattened, and a null layer is passed over.
            var merged = new ConfigurationBuilder(logger).AppendConfiguration(configuration).AppendConfiguration(null).BuildConfiguration();
            Assert.Equal("cmd", merged.GetValue<string>("environment"));
        }

        [Fact]
        public void RepeatedElementsAreReadAsList()
        {
            // The "article" argument makes the keys start with "article:", as the assert below
            // reads them.
            var configuration = new ConfigurationBuilder(logger)
                .AppendXml("<article><en><ul><li>one</li><li>two</li></ul></en></article>", "article")
                .BuildConfiguration();

            // The two sibling li elements read back as one List<string>.
            Assert.Equal(new List<string> { "one", "two" }, configuration.GetValue<List<string>>("article:en:ul:li"));
        }

        [Fact]
        public void SerializedXmlIsReadBack()
        {
            // Writes the value layer and the XML layer into one document rooted at article. The
            // selector strips the article: prefix so each key maps to an element path under that
            // root.
            var xml = new ConfigurationBuilder(logger)
                .AppendValue("article:background-image", "resm:image.png")
                .AppendXml("<article><en><title>News &amp; &lt;notes&gt;</title><ul><li>a&amp;b</li><li>b</li></ul></en></article>", "article")
                .SerializeToXml("article", key => key.Replace("article:", ""));

            var configuration = new ConfigurationBuilder(logger).AppendXml(xml, "article").BuildConfiguration();

            // Escaped entities survive the round trip and are decoded exactly once on reading.
            Assert.Equal("News & <notes>", configuration.GetValue<string>("article:en:title"));
            Assert.Equal("resm:image.png", configuration.GetValue<string>("article:background-image"));
            Assert.Equal(new List<string> { "a&b", "b" }, configuration.GetValue<List<string>>("article:en:ul:li"));
        }

        [Fact]
        public void MissingRequiredFileThrowsAndOptionalDoesNot()
        {
            var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

            // A required missing file throws as soon as it is appended, before any build.
            Assert.ThrowsAny<Exception>(() => new ConfigurationBuilder(logger).AppendXmlFile(missing, true));
            var builder = new ConfigurationBuilder(logger).AppendXmlFile(missing, false);
            // An optional missing file adds no layer at all.
            Assert.Empty(builder.Configurations);
        }
    }
}
