/*
 * Checks how download errors become text for the user. DownloadViewModel.MatchError maps an
 * exception to a localization key, a default text and an argument. LocalizationService reads
 * LauncherData/localization.xml and takes the language from configuration. It supplies the text
 * that string.Format fills with the argument.
 */
using System.Collections.Generic;
using Downloader.Bundles.Exceptions;
using Downloader.Configuration;
using Downloader.Logging;
using Xunit;
using ZentaTro.Scripts.Errors;
using ZentaTro.Scripts.Localization;
using ZentaTro.ViewModels;

namespace ZentaTro.Tests
{
    public class LocalizationTests
    {
        /// <summary>
        /// The language comes only from the in-memory configuration, so each call can pick a
        /// different one.
        /// </summary>
        private static LocalizationService Localization(string language) => new LocalizationService("LauncherData/localization.xml",
            new InMemoryConfiguration(new Dictionary<string, object> { { "language", language } }, new ConsoleLogger()), new ConsoleLogger());

        [Fact]
        public void ErrorTextsComeFromLocalizationInTheUsersLanguage()
        {
            // For a hash mismatch, the argument is the file path.
            var (key, defaultText, arg) = DownloadViewModel.MatchError("levels/level1.bundle", new HashMismatchException("levels/level1.bundle"));
            Assert.Equal(("file_invalid_hash", "levels/level1.bundle"), (key, arg));

            Assert.StartsWith("File hash mismatch levels/level1.bundle.\n", string.Format(Localization("en").GetErrorText(key, defaultText), arg));
            Assert.StartsWith("Неверная контрольная сумма файла levels/level1.bundle.\n", string.Format(Localization("ru").GetErrorText(key, defaultText), arg));
            Assert.Equal("ИГРАТЬ", Localization("ru").GetText("launch-button", "LAUNCH"));
            // For "de" the English text comes back, although no default is passed.
            Assert.Equal("LAUNCH", Localization("de").GetText("launch-button"));
            // A key missing from the file returns the supplied default.
            Assert.Equal("fallback", Localization("ru").GetText("no-such-text", "fallback"));
        }

        [Fact]
        public void EachErrorTypeHasItsOwnText()
        {
            Assert.Equal("bad_configuration", DownloadViewModel.MatchError("", new BadConfiguration("File does not exist")).Item1);
            // For BadConfiguration, the third item carries the exception message as the argument.
            Assert.Equal("File does not exist", DownloadViewModel.MatchError("", new BadConfiguration("File does not exist")).Item3);
            Assert.Equal("config_connection_failed", DownloadViewModel.MatchError("", new ConfigServerError()).Item1);
            Assert.Equal("status_connection_failed", DownloadViewModel.MatchError("", new StatusServerError()).Item1);
            Assert.Equal("file_failed_download", DownloadViewModel.MatchError("a", new DownloadFailedException("a", null, 3, null)).Item1);
            Assert.Equal("disk_full_download", DownloadViewModel.MatchError("a", new DiskFullException("a", null, 3, null)).Item1);
            Assert.Equal("file_invalid_length", DownloadViewModel.MatchError("a", new LengthMismatchException("a")).Item1);
            Assert.Equal("file_failed_update", DownloadViewModel.MatchError("a", new FileConflictException("m", "a", null)).Item1);
            Assert.Equal("save_hash_map_failed", DownloadViewModel.MatchError("a", new SaveHashMapToFileException(null)).Item1);
            // An exception type with no mapping falls to unknown_exception, with its message as
            // the argument.
            Assert.Equal(("unknown_exception", "boom"), (DownloadViewModel.MatchError("a", new System.Exception("boom")) is var m ? (m.Item1, m.Item3) : default));

            var localization = Localization("ru");
            // Every listed error key must have Russian text.
            foreach (var key in new[] { "newer_executable_found", "bad_configuration", "cant_get_new_version", "file_failed_download", "disk_full_download",
                         "file_invalid_hash", "file_invalid_length", "file_failed_update", "status_connection_failed", "config_connection_failed",
                         "save_hash_map_failed", "no_permission", "unknown_exception" })
                Assert.NotNull(localization.GetErrorText(key));
        }
    }
}
