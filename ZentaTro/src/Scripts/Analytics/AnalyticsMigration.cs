/*
 * Converts an older local record of first-time analytics events into the current report format.
 * TryMigrateLocalAnalytics reads the file at the given path and checks its "version" field. Only
 * when that field is not 1 does it hand the raw JSON to MigrateFromV0. MigrateFromV0 maps each
 * recognised old key to one or more ReportV1 entries and passes the list to
 * AnalyticsService.WriteMigratedFirstReportsToFile. Any exception from reading, parsing or writing
 * is logged and then handled by the backup step in the catch block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Downloader.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZentaTro.Scripts.Analytics
{
    public static class AnalyticsMigration
    {
        // application_update_finish_first не делаем, потому что is_first это важное событие для события
        public static async Task TryMigrateLocalAnalytics(AnalyticsService analyticsService, string firstReportsPath, ILogger logger)
        {
            try
            {
                // A missing file is not an error; the method then does nothing at all.
                if (File.Exists(firstReportsPath))
                {
                    var json = await File.ReadAllTextAsync(firstReportsPath);
                    logger.Info($"Analytics: '{firstReportsPath}' file contents:\n" + json);
                    // If the JSON is the literal null, versionedContainer is null and the next
                    // line throws. A top-level array fails to deserialize into a dictionary. Both
                    // cases end in the catch below.
                    var versionedContainer = JsonConvert.DeserializeObject<Dictionary<string, Newtonsoft.Json.Linq.JToken>>(json);
                    // A file without a "version" key counts as version 0. For example,
                    // {"first_launch": "..."} gives 0 and is migrated, while {"version": 1} is
                    // left as it is. Any value other than 1 takes the v0 path.
                    var version = versionedContainer.TryGetValue("version", out var jVersion) ? jVersion.Value<int>() : 0;
                    if (version != 1)
                    {
                        logger.Info("Analytics: old version (v0). Migrating.");
                        await MigrateFromV0(analyticsService, json);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error($"Analytics: failed to migrate '{firstReportsPath}'.", ex);

                // On any failure the file is moved aside, so a later run no longer finds it at
                // firstReportsPath. Example: "reports.json" becomes "reports.backup.json" in the
                // same directory.
                try
                {
                    var fileName = Path.GetFileNameWithoutExtension(firstReportsPath);
                    var backupPath = Path.Combine(Path.GetDirectoryName(firstReportsPath), fileName + ".backup.json");
                    if (File.Exists(backupPath))
                        File.Delete(backupPath);
                    File.Move(firstReportsPath, backupPath);
                }
                catch
                {
                    // The error logged here carries the original migration exception, not the one
                    // from the backup step, which is otherwise swallowed.
                    logger.Error($"Analytics: failed to backup local file.", ex);
                }
            }
        }

        /// <summary>
        /// Reads the v0 layout as a flat map from key to date text. Each of the three recognised
        /// keys yields a fixed set of reports that share its parsed date, the same version string
        /// and an empty last argument. Other keys are ignored. If no key is recognised, an empty
        /// list is still passed on to the service.
        /// </summary>
        private static async Task MigrateFromV0(AnalyticsService analyticsService, string json)
        {
            var oldAnalytics = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
            // Returns without writing anything when deserialization gives null.
            if (oldAnalytics == null)
            {
                return;
            }

            var newAnalytics = new List<ReportV1>();

            if (oldAnalytics.TryGetValue("first_launch", out var firstUpdaterLaunchDate)) {
                // A date that does not parse under the current culture falls back to the current
                // local time, so the event is still recorded. For example, "abc" becomes
                // DateTime.Now.
                if (!DateTime.TryParse(firstUpdaterLaunchDate, out var date))
                    date = DateTime.Now;

                newAnalytics.Add(new ReportV1("updater_launch_first", date, "2.1.9.0", ""));
            }

            if (oldAnalytics.TryGetValue("first_update", out var firstUpdateDate)) {
                if (!DateTime.TryParse(firstUpdateDate, out var date))
                    date = DateTime.Now;

                // One recorded first update stands for four first-time download events, all
                // stamped with the same date.
                newAnalytics.Add(new ReportV1("updater_download_finish_first", date, "2.1.9.0", ""));
                newAnalytics.Add(new ReportV1("critical_download_start_first", date, "2.1.9.0", ""));
                newAnalytics.Add(new ReportV1("critical_download_finish_first", date, "2.1.9.0", ""));
                newAnalytics.Add(new ReportV1("full_download_finish_first", date, "2.1.9.0", ""));
            }

            if (oldAnalytics.TryGetValue("first_game_launch", out var firstGameLaunchDate)) {
                if (!DateTime.TryParse(firstGameLaunchDate, out var date))
                    date = DateTime.Now;

                // A first game launch likewise produces two events with one shared date.
                newAnalytics.Add(new ReportV1("game_early_launch_first", date, "2.1.9.0", ""));
                newAnalytics.Add(new ReportV1("game_launch_first", date, "2.1.9.0", ""));
            }

            await analyticsService.WriteMigratedFirstReportsToFile(newAnalytics);
        }
    }
}
