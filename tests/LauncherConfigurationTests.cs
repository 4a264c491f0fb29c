/*
 * Checks how the launcher's configuration files are layered. A second test reads a remote-style
 * JSON configuration through ConfigService and replaces a query parameter in a URL.
 */
using System;
using System.IO;
using Downloader.Configuration;
using Downloader.Logging;
using Patcher.ConfigurationService;
using Xunit;
using ZentaTro.Scripts;
using ZentaTro.Scripts.Configuration;

namespace ZentaTro.Tests
{
    public class LauncherConfigurationTests
    {
        [Fact]
        public void TesterAndEnvironmentFilesOverrideTheLauncherConfiguration()
        {
            var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(directory);
            // tester set to true and environment set to dev make AppendLauncherConfig also read
            // configuration.tester.xml and configuration.dev.xml next to the main file.
            File.WriteAllText(Path.Combine(directory, "configuration.xml"),
                "<configuration><tester>true</tester><environment>dev</environment><a>main</a><b>main</b><c>main</c></configuration>");
            File.WriteAllText(Path.Combine(directory, "configuration.tester.xml"), "<configuration><a>tester</a></configuration>");
            File.WriteAllText(Path.Combine(directory, "configuration.dev.xml"), "<configuration><a>dev</a><b>dev</b></configuration>");

            var configuration = new ConfigurationBuilder(new ConsoleLogger())
                .AppendLauncherConfig(Path.Combine(directory, "configuration.xml"))
                .AppendXml("<configuration><c>default</c><d>default</d></configuration>")
                .BuildConfiguration();

            // For a, tester wins over dev and main. For b, dev wins over main. For c, main wins
            // over the default layer appended later. d exists only in the default.
            Assert.Equal("tester", configuration.GetValue<string>("a"));
            Assert.Equal("dev", configuration.GetValue<string>("b"));
            Assert.Equal("main", configuration.GetValue<string>("c"));
            Assert.Equal("default", configuration.GetValue<string>("d"));
            Assert.True(configuration.GetValue("tester", false));
        }

        [Fact]
        public async System.Threading.Tasks.Task ConfigServiceFlattensTheRemoteConfigurationUnderItsPrefix()
        {
            var json = "{\"updater_files\": {\"url\": \"http://127.0.0.1:1/local/updater\"}, " +
                       "\"service\": {\"LOGGERSERVICE\": {\"protocol\": \"http\", \"host\": \"127.0.0.1\", \"port\": \"8765\"}}}";

            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + " config.json");
            File.WriteAllText(path, json);

            // The JSON is fetched through a file URI. Nested objects are flattened into dot-joined
            // keys after the given prefix, which gives updater_files.url plus three service
            // fields, 4 keys in all.
            IConfiguration configuration = new ConfigService(await Downloader.Bundles.WebUtils.DownloadStringAsync(new Uri(path)), new ConsoleLogger(), "config-service:");

            Assert.Equal("http://127.0.0.1:1/local/updater", configuration.GetValue<string>("config-service:updater_files.url"));
            Assert.Equal("8765", configuration.GetValue<string>("config-service:service.LOGGERSERVICE.port"));
            Assert.Equal(4, new System.Collections.Generic.List<string>(configuration.Keys).Count);
            // Only the value of env_name changes, and the rest of the URL stays as it was.
            Assert.Equal("http://h/config?env_name=local", UrlHelper.ReplaceParameter("http://h/config?env_name=ENV", "env_name", "local"));
        }
    }
}
