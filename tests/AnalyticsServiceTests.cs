using System;
using System.IO;
using System.Threading.Tasks;
using Downloader.Logging;
using Xunit;
using ZentaTro.Scripts.Analytics;

namespace ZentaTro.Tests
{
    public class AnalyticsServiceTests
    {
        private readonly string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private string FirstPath => Path.Combine(directory, "analytics.json");
        private string FailedPath => Path.Combine(directory, "analytics.failed.json");
        private string TargetPath => Path.Combine(directory, "sent.json");
        /// <summary>
        /// Yields an empty string until the target exists, so the Contains checks inside Wait.Until
        /// can run before anything has been sent.
        /// </summary>
        private string Sent => File.Exists(TargetPath) ? File.ReadAllText(TargetPath) : "";

        public AnalyticsServiceTests() => Directory.CreateDirectory(directory);

        private async Task<AnalyticsService> StartAsync(string target)
        {
            var service = new AnalyticsService(FirstPath, FailedPath, new ConsoleLogger());
            // The target path alone decides whether a send succeeds. A path inside a directory
            // that does not exist makes the write fail.
            await service.Initialize(new Uri("file://" + target));
            return service;
        }

        [Fact]
        public async Task FirstEventIsSentAsFirstOnceAndRecorded()
        {
            var service = await StartAsync(TargetPath);
            service.TryReport("game_launch");
            // The first report of a name is sent with a _first suffix. The second report of the
            // same name is sent under the plain name.
            Wait.Until(() => Sent.Contains("\"game_launch_first\""), "the first event");
            service.TryReport("game_launch");
            Wait.Until(() => Sent.Contains("\"game_launch\""), "the second event");
            await service.FinishAsync();

            Assert.Contains("game_launch_first", File.ReadAllText(FirstPath));
            Assert.Contains("launcher_tracking", Sent);
        }

        [Fact]
        public async Task FailedEventsAreKeptAndResentNextStart()
        {
            // The "missing" subdirectory is never created, so every send to this target fails.
            var failing = await StartAsync(Path.Combine(directory, "missing", "sent.json"));
            failing.TryReport("updater_launch");
            // The failure itself is queued as error_analytics_first, next to the event that could
            // not be sent.
            Wait.Until(() => File.Exists(FailedPath) && File.ReadAllText(FailedPath).Contains("error_analytics_first"), "the failed queue");
            await failing.FinishAsync();
            Assert.Contains("updater_launch_first", File.ReadAllText(FailedPath));

            // The queue is resent by a new service with a reachable target, without any TryReport
            // call.
            var service = await StartAsync(TargetPath);
            Wait.Until(() => Sent.Contains("error_analytics_first"), "the resent queue");
            await service.FinishAsync();

            // Once it has been resent, the event no longer appears in the failed queue.
            Assert.DoesNotContain("updater_launch", File.ReadAllText(FailedPath));
        }

        [Fact]
        public async Task OldFormatFileIsMigrated()
        {
            // Seeds the first-event file in the old format, which has plain keys and no version
            // field.
            File.WriteAllText(FirstPath, "{\"first_launch\": \"2020-01-01\", \"first_game_launch\": \"2020-01-02\"}");

            var service = await StartAsync(TargetPath);
            service.TryReport("game_launch");
            Wait.Until(() => Sent.Contains("\"game_launch\""), "the event");
            service.TryReport("updater_launch");
            Wait.Until(() => Sent.Contains("\"updater_launch\""), "the event");
            await service.FinishAsync();

            // After migration the file holds version 1 and a game_early_launch_first record.
            Assert.Contains("\"version\": 1", File.ReadAllText(FirstPath));
            Assert.Contains("game_early_launch_first", File.ReadAllText(FirstPath));
        }
    }
}
