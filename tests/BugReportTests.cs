/*
 * Checks automatic bug reporting, the failure path of the report sender and log file rotation. A
 * local test HTTP server stands in for two endpoints. The log upload endpoint answers with the URL
 * of the stored log, and the report endpoint receives the report. The server records each request
 * so the tests can count and parse them. The reporting URLs are bound globally through the
 * Avalonia locator before the auto-report logger is created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Avalonia;
using Downloader.Configuration;
using Downloader.Logging;
using Xunit;
using ZentaTro.Scripts.Analytics;
using ZentaTro.Scripts.Downloader;

namespace ZentaTro.Tests
{
    public class BugReportTests
    {
        [Fact]
        public async Task FirstErrorAndFirstFatalSendTheWholeLog()
        {
            using var server = new TestHttpServer();
            // The URL in this reply is the one the report must carry back as logurl.
            server.Set("/logs", $"{{\"url\": \"{server.Url}/received/log.zip\", \"error\": \"\"}}");
            server.Set("/bugreport", "ok");
            AvaloniaLocator.CurrentMutable.Bind<IConfiguration>().ToConstant(new InMemoryConfiguration(new Dictionary<string, object>
            {
                { "bugreport:server-url", server.Url + "/bugreport" },
                { "bugreport:server-files-url", server.Url + "/logs" }
            }, new ConsoleLogger()));
            // Counts only report posts. Log uploads go to /logs and are left out.
            int Reports() => server.Requests.Count(x => x.path == "/bugreport");

            var logger = new AutoReportLogger(new ConsoleLogger());
            logger.Info("launcher started");
            logger.Error("first error");
            Wait.Until(() => Reports() == 1, "the first report");
            // The second error and the fatal together may add only one report, since the count
            // must end at exactly 2.
            logger.Error("second error");
            logger.Log(LogLevel.Fatal, "fatal error");
            Wait.Until(() => Reports() == 2, "the second report");
            await logger.Finish();

            Assert.Equal(2, Reports());
            // The first report's form body holds the first error's text, with the AUTO REPORT
            // LAUNCHER prefix, and the URL of the uploaded log.
            var report = HttpUtility.ParseQueryString(server.Requests.First(x => x.path == "/bugreport").body);
            Assert.Equal("AUTO REPORT LAUNCHER: first error", report["text"]);
            Assert.Equal(server.Url + "/received/log.zip", report["logurl"]);
            var upload = HttpUtility.ParseQueryString(server.Requests.First(x => x.path == "/logs").body);
            // The upload is a base64-encoded zip holding launcher.log. It contains the earlier
            // Info line as well as the error, so the whole log is sent.
            using var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String(upload["content"])));
            var log = new StreamReader(zip.GetEntry("launcher.log").Open()).ReadToEnd();
            Assert.Contains("[Info] launcher started", log);
            Assert.Contains("[Error] first error", log);
        }

        [Fact]
        public async Task UnreachableReportServerFailsTheSend()
        {
            using var server = new TestHttpServer();
            server.Set("/logs", $"{{\"url\": \"{server.Url}/received/log.zip\", \"error\": \"\"}}");
            var configuration = new InMemoryConfiguration(new Dictionary<string, object>
            {
                { "bugreport:server-url", "http://127.0.0.1:1/bugreport" },
                { "bugreport:server-files-url", server.Url + "/logs" }
            }, new ConsoleLogger());

            // Only the report URL points at loopback port 1, where nothing listens. Send must
            // surface that failure as an exception.
            await Assert.ThrowsAnyAsync<Exception>(() => Downloader.Bundles.BugReportSender.Send(
                "text", "me@example.net", "", new MemoryStream(new byte[] { 1 }), configuration, new ConsoleLogger()));
        }

        [Fact]
        public async Task LogIsRotatedAndFilteredByLevel()
        {
            // The name is relative, so the files land in the current directory, and the GUID keeps
            // separate runs apart.
            var name = $"rotate-{Guid.NewGuid():N}";
            File.WriteAllText(name + ".log", "older run");
            // Each BackupFile call shifts the existing numbered copies up by one. The older run
            // therefore ends in name2.log, and the new log ends in name1.log.
            FileLogger.BackupFile(name + ".log");

            // With an Info threshold, Debug lines are dropped.
            var logger = new FileLogger(name + ".log", LogLevel.Info);
            logger.Debug("hidden");
            logger.Info("shown");
            await logger.Finish();
            FileLogger.BackupFile(name + ".log");

            Assert.Equal("older run", File.ReadAllText(name + "2.log"));
            var log = File.ReadAllText(name + "1.log");
            Assert.Contains("[Info] shown", log);
            Assert.DoesNotContain("hidden", log);
            Assert.False(File.Exists(name + ".log"));
        }
    }
}
