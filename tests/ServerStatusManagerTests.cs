/*
 * Polls a status URL served by a local test server every 50 ms. It checks that ServerStatusManager
 * raises IsMaintanceChanged only when the status changes, and raises FailedToConnect with
 * StatusServerError when the URL stops answering.
 */
using System.Collections.Generic;
using Downloader.Configuration;
using Downloader.Logging;
using Patcher.ServerStatus;
using Xunit;
using ZentaTro.Scripts.Errors;

namespace ZentaTro.Tests
{
    public class ServerStatusManagerTests
    {
        [Fact]
        public void StatusChangesAndFailuresAreReported()
        {
            using var server = new TestHttpServer();
            server.Set("/status", "{\"status\": \"available\"}");
            var configuration = new InMemoryConfiguration(new Dictionary<string, object>
            {
                { "config-service:status.url", server.Url + "/status" },
                { "launcher:status-period-ms", 50 }
            }, new ConsoleLogger());
            var events = new List<string>();
            var manager = new ServerStatusManager(new ConsoleLogger(), configuration, new ImmediateDispatcher());
            // Many polls run between the waits, but the final list holds exactly four entries. So
            // an unchanged status raises no event.
            manager.IsMaintanceChanged += isMaintance => { lock (events) events.Add(isMaintance ? "maintenance" : "available"); };
            manager.FailedToConnect += (message, error) => { lock (events) events.Add(error.GetType().Name); };
            manager.Run();

            Wait.Until(() => events.Count == 1, "available");
            server.Set("/status", "{\"status\": \"maintenance\"}");
            Wait.Until(() => events.Count == 2, "maintenance");
            // Removing the path makes polls fail, and Status becomes Unknown.
            server.Files.TryRemove("/status", out _);
            Wait.Until(() => events.Count == 3, "failure");
            Assert.Equal(ServerStatusManager.Unknown, manager.Status);
            // Returning from Unknown to available counts as a change and is reported again.
            server.Set("/status", "{\"status\": \"available\"}");
            Wait.Until(() => events.Count == 4, "available again");

            Assert.Equal(new[] { "available", "maintenance", nameof(StatusServerError), "available" }, events);
        }
    }
}
