/*
 * Drives the update screen by turning downloader and application events into bound flags, titles,
 * progress text and localized error messages, and it also starts the game process. The constructor
 * resolves the localization and analytics services and enters Initializing. It then hooks the App
 * error and restart events and the DownloaderService Initialized event. That event attaches
 * progress, file and completion handlers to each new BundlesDownloader, resets the view and
 * switches to Downloading. EnterState maps each State to titles and flags, while OnError,
 * MatchError and FormatError turn an exception into a localized message. LaunchGame and
 * UpdateProgress read the downloader field set by the Initialized handler.
 */
using System;
using System.IO;
using System.Diagnostics;
using Downloader.Bundles;
using Downloader.Bundles.Data;
using Downloader.Bundles.Exceptions;
using Downloader.Configuration;
using Downloader.Logging;
using ZentaTro.Scripts;
using ZentaTro.Scripts.Localization;
using ReactiveUI;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using ZentaTro.Scripts.Errors;
using ZentaTro.Scripts.Analytics;
using ZentaTro.Scripts.Downloader;


namespace ZentaTro.ViewModels
{
    public class DownloadViewModel : ReactiveObject
    {
        #region State
        public string ErrorTitle { get => errorTitle; set => this.RaiseAndSetIfChanged(ref errorTitle, value); }
        public string ErrorMessage { get => errorMessage; set => this.RaiseAndSetIfChanged(ref errorMessage, value); }
        public bool IsError { get => isError; set => this.RaiseAndSetIfChanged(ref isError, value); }
        public string Title { get => title; set => this.RaiseAndSetIfChanged(ref title, value); }
        public bool IsInitializing { get => isInitializing; set => this.RaiseAndSetIfChanged(ref isInitializing, value); }
        public bool IsReadyToLaunch { get => isReadyToLaunch; set => this.RaiseAndSetIfChanged(ref isReadyToLaunch, value); }
        public bool IsCompleted { get => isCompleted; set => this.RaiseAndSetIfChanged(ref isCompleted, value); }
        public float TotalProgress { get => totalProgress; set => this.RaiseAndSetIfChanged(ref totalProgress, value); }
        public string TotalAndRemaining { get => totalProgressAndRemainig; set => this.RaiseAndSetIfChanged(ref totalProgressAndRemainig, value); }
        public string CurrentFileName { get => currentFileName; set => this.RaiseAndSetIfChanged(ref currentFileName, value); }
        #endregion


        #region Variables
        private string errorTitle;
        private string errorMessage;
        private bool isError;
        private string title;
        /// <summary>
        /// Starts true so the preparing view is shown until the downloader initializes.
        /// </summary>
        private bool isInitializing = true;
        private bool isReadyToLaunch = false;
        private bool isCompleted = false;
        /// <summary>
        /// The bar shows 30 until the first Reset sets it to 0.
        /// </summary>
        private float totalProgress = 30f;
        private string totalProgressAndRemainig;
        private string currentFileName;
        /// <summary>
        /// Set by the Initialized handler and replaced only when a different instance arrives.
        /// </summary>
        private BundlesDownloader downloader;

        private readonly LocalizationService localizationService;
        private readonly AnalyticsService analyticsService;

        /// <summary>
        /// Values are not stored; they are only passed to EnterState to choose which titles and
        /// flags change.
        /// </summary>
        public enum State
        {
            Initializing,
            Error,
            Downloading,
            ReadyToLaunch,
            Complete,
            AskRestart,
        }
        #endregion

        public DownloadViewModel()
        {
            localizationService = AvaloniaLocator.Current.GetService<LocalizationService>();
            analyticsService = AvaloniaLocator.Current.GetService<AnalyticsService>();
            // Runs while IsError is still false, so IsInitializing becomes true.
            EnterState(State.Initializing);

            App.ErrorOccured += (message, ex, errorType) =>
            {
                // Status-server maintenance errors never reach the error view. All other errors
                // are moved to the UI thread at Send priority, because bound properties are
                // changed there.
                if (errorType == App.ErrorType.StatusServerMaintenance) return;
                Dispatcher.UIThread.InvokeAsync(() => OnError(message, ex), DispatcherPriority.Send);
            };
            // Catches an error that App recorded before this view model subscribed to
            // ErrorOccured.
            if (App.Error != null)
                OnError("Configuration error", App.Error);
            App.RestartRequiredNow += () => EnterState(State.AskRestart);

            var downloaderService = AvaloniaLocator.Current.GetService<DownloaderService>();
            downloaderService.Initialized += (BundlesDownloader downloader) =>
            {
                // Comparing instances keeps an Initialized event raised again with the same
                // downloader from attaching its handlers a second time.
                if (this.downloader != downloader)
                {
                    this.downloader = downloader;
                    SubscribeDownloader(downloader);
                }
                // Reset runs first so a previous error, ready or completion flag is cleared before
                // Downloading sets the title.
                Reset();
                EnterState(State.Downloading);
            };
        }

        private void SubscribeDownloader(BundlesDownloader downloader)
        {
            downloader.SubscribeProgress(3f, UpdateProgress);
            downloader.FileDownloadStarted += (file) => CurrentFileName = file.path;
            downloader.FileDownloadFinished += UpdateProgress;
            // When all files are done, a pending restart takes precedence over Complete.
            downloader.AllFilesFinished += () => EnterState(App.IsRestartRequired ? State.AskRestart : State.Complete);
            // Finishing the critical order lets the game be launched before the remaining files
            // arrive. When a restart is pending, no state change happens here.
            downloader.CriticalOrderFinished += () =>
            {
                var logger = AvaloniaLocator.Current.GetService<ILogger>();
                logger.Info($"SubscribeDownloader.CriticalOrderFinished: App.IsRestartRequired = {App.IsRestartRequired}");
                if (!App.IsRestartRequired)
                    EnterState(State.ReadyToLaunch);
            };
        }

        /// <summary>
        /// Clears progress, flags and progress text to the values of a fresh download; Title and
        /// the error texts keep their current values.
        /// </summary>
        public void Reset()
        {
            TotalProgress = 0f;
            IsError = false;
            IsInitializing = false;
            IsReadyToLaunch = false;
            IsCompleted = false;
            CurrentFileName = string.Empty;
            TotalAndRemaining = string.Empty;
        }

        /// <summary>
        /// Each case changes only the properties it names and the others keep their previous
        /// values, so the order of calls decides what is visible.
        /// </summary>
        public void EnterState(State newState)
        {
            switch (newState)
            {
                case State.Initializing:
                    Title = localizationService.GetText("preparing-title", "PREPAIRING UPDATE");
                    // Keeps the preparing view hidden while an error is already showing.
                    IsInitializing = !IsError;
                    CurrentFileName = string.Empty;
                    TotalAndRemaining = string.Empty;
                    break;

                case State.Downloading:
                    Title = localizationService.GetText("updating-title", "UPDATING:");
                    IsInitializing = false;
                    IsReadyToLaunch = false;
                    IsCompleted = false;
                    break;

                case State.ReadyToLaunch:
                    // ReadyToLaunch and Complete both redirect to AskRestart when App requires a
                    // restart, so neither of their flags is set in that case.
                    if (App.IsRestartRequired)
                    {
                        EnterState(State.AskRestart);
                        break;
                    }
                    Title = localizationService.GetText("ready-to-launch-title", "READY FOR LAUNCH!");
                    IsInitializing = false;
                    // Uses !IsError so a launch button is not offered over an error.
                    IsReadyToLaunch = !IsError;
                    break;

                case State.Complete:
                    if (App.IsRestartRequired)
                    {
                        EnterState(State.AskRestart);
                        break;
                    }
                    CurrentFileName = string.Empty;
                    IsInitializing = false;
                    IsCompleted = !IsError;
                    TotalProgress = 100f;
                    break;

                case State.AskRestart:
                    Title = localizationService.GetText("restart-title", "RESTART APPLICATION");
                    IsReadyToLaunch = false;
                    IsCompleted = false;
                    CurrentFileName = string.Empty;
                    TotalAndRemaining = string.Empty;
                    break;

                case State.Error:
                    // Error sets ErrorTitle but never Title, and it leaves IsInitializing
                    // unchanged.
                    ErrorTitle = App.IsRestartRequired
                        ? localizationService.GetText("error-restart-title", "ERROR: RESTART REQUIRED")
                        : localizationService.GetText("error-title", "ERROR: DOWNLOAD ABORTED");
                    IsError = true;
                    IsReadyToLaunch = false;
                    IsCompleted = false;
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(newState));
            }
        }

        public void LaunchGame()
        {
            // No process is started in the designer.
            if (Design.IsDesignMode) return;

            var logger = AvaloniaLocator.Current.GetService<ILogger>();
            if (!App.GameProcessIsRunning)
            {
                var configuration = AvaloniaLocator.Current.GetService<IConfiguration>();
                var gameExe = configuration.GetValue<string>("launcher:game-exe", string.Empty);
                var gameArguments = configuration.GetValue<string>("launcher:game-arguments", string.Empty);
                var downloaderService = AvaloniaLocator.Current.GetService<DownloaderService>();
                downloaderService.FilesDownloader.ChangeThreadsCountOnInGame();
                // For example, port 5000 with tester false, steam true and empty game arguments
                // gives "-port 5000  -steam ", because the empty parts keep their surrounding
                // spaces.
                var arguments = $"-port {downloaderService.TcpHostPort} {(configuration.GetValue<bool>("tester", false) ? "TesterMode" : "")} {(configuration.GetValue<bool>("steam", false) ? "-steam" : "")} {gameArguments}";

                logger.Info("Starting game: " + gameExe + " " + arguments);
                try
                {
                    // A failed start is logged and returns before the analytics calls, so neither
                    // launch event is reported.
                    App.GameProcess = Process.Start(gameExe, arguments);
                    // Lets the Process raise its Exited event when the game ends.
                    App.GameProcess.EnableRaisingEvents = true;
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to start game", ex);
                    return;
                }
                // A launch made before the downloader finished is flagged on App and reported as
                // an extra game_early_launch event alongside game_launch.
                App.GameProcessEarlyLaunch = !downloader.IsFinished;
                if (App.GameProcessEarlyLaunch) analyticsService.TryReport("game_early_launch");
                analyticsService.TryReport("game_launch");
            }
            else
                logger.Info("Cant start game: process already running.");
        }

        #region UpdateUI
        protected void UpdateProgress(DownloadProgress progress)
        {
            // A zero total throws rather than dividing by zero.
            if (downloader.TotalBytes == 0)
            {
                throw new Exception("NO TOTAL");
            }
            // Decimal division keeps large byte counts exact before the conversion to float; for
            // example, 512 of 2048 bytes gives 0.25 × 100 = 25.
            float totalProgress = Convert.ToSingle(decimal.Divide(downloader.CompletedBytes, downloader.TotalBytes)) * 100f;
            // The text is rebuilt only when the percentage has changed, so repeated callbacks with
            // the same totals change nothing.
            if (totalProgress != TotalProgress)
            {
                TotalProgress = totalProgress;
                TotalAndRemaining = FormatCurrentProgressAndRemainig(downloader.CompletedBytes, downloader.TotalBytes);
            }
        }

        /// <summary>
        /// Both values are scaled by the unit chosen from the total, so they always share one unit.
        /// For example, 2621440 of 5242880 bytes picks MB and shows 2.5 and 5. A zero total picks B
        /// and returns an empty string.
        /// </summary>
        protected static string FormatCurrentProgressAndRemainig(long currentBytes, long totalBytes)
        {
            var (divider, unit) = GetProperUnit(totalBytes);
            var current = decimal.Divide(currentBytes, divider);
            var total = decimal.Divide(totalBytes, divider);

            if (total != 0)
                return $"{current:# ##0.##} {unit} / {total:# ##0.##} {unit}.";
            else
                return string.Empty;
        }

        /// <summary>
        /// The thresholds are powers of 1024. For example, 5000000 is not below 1048576 but is
        /// below 1073741824, so the method returns (1048576, "MB"). Anything from 1073741824 up
        /// stays in GB.
        /// </summary>
        protected static (long, string) GetProperUnit(long value)
        {
            if (value < 1024L)
                return (1, "B");
            if (value < 1024 * 1024L)
                return (1024, "KB");
            if (value < 1024 * 1024 * 1024L)
                return (1024 * 1024, "MB");
            return (1024 * 1024 * 1024, "GB");
        }

        protected void OnError(string messageOrPath, Exception error)
        {
            // A missing-permission error is shown as the restart prompt, with the localized note
            // in the file-name line, instead of the error view.
            if (error is NoPermissionError)
            {
                EnterState(State.AskRestart);
                CurrentFileName = localizationService.GetErrorText("no_permission");
                return;
            }

            EnterState(State.Error);
            var (messageKey, defaultMessage, arg1) = MatchError(messageOrPath, error);
            ErrorMessage = FormatError(messageKey, defaultMessage, arg1);
        }

        /// <summary>
        /// Arms are tested in order and the first matching type wins, so if one listed type derives
        /// from another, the earlier arm takes it. Each tuple holds a localization key, an English
        /// fallback and the {0} argument. That argument is the path for download and file errors,
        /// the exception message for BadConfiguration, messageOrPath when error is null and
        /// error.Message for any other type. For example, a HashMismatchException with "a.pak"
        /// yields "File hash mismatch a.pak.".
        /// </summary>
        public static (string, string, string) MatchError(string messageOrPath, Exception error) => error switch
        {
            NewerExecutableFoundError c => (
                "newer_executable_found",
                "New application version found.\nApplication will update on close.\nPlease restart application or contact support team.",
                null),
            BadConfiguration c => (
                "bad_configuration",
                "Failed to start update.\nPlease reinstall the game.\nError: {0}",
                c.Message),
            DownloadInitError c => (
                "cant_get_new_version",
                "Failed to connect to update server.\nPlease try again later or contact support team if error persists.",
                null),
            DownloadFailedException c => (
                "file_failed_download",
                "File download failed {0}.\nPlease try again later or contact support team if error persists.",
                messageOrPath),
            DiskFullException c => (
                "disk_full_download",
                "Not enough disk space to download file {0}.",
                messageOrPath),
            HashMismatchException c => (
                "file_invalid_hash",
                "File hash mismatch {0}.\nPlease try again later or contact support team if error persists.",
                messageOrPath),
            LengthMismatchException c => (
                "file_invalid_length",
                "File length mismatch {0}.\nPlease try again later or contact support team if error persists.",
                messageOrPath),
            FileConflictException c => (
                "file_failed_update",
                "File update failed {0}.\nPlease check your PC with antivirus or reinstall the game.",
                messageOrPath),
            StatusServerError c => (
                "status_connection_failed",
                "Failed to reach status server.\nPlease try again later or contact support team if error persists.",
                null),
            ConfigServerError c => (
                "config_connection_failed",
                "Failed to reach config server.\nPlease try again later or contact support team if error persists.",
                null),
            SaveHashMapToFileException c => (
                "save_hash_map_failed",
                "Failed to save hash map file.",
                null),
            MaintenanceException c => (
                "maintenance",
                "maintenance",
                null),
            null => (
                "unknown_exception",
                "Unknown error.\nPlease contact support team.\nError: {0}",
                messageOrPath),
            _ => (
                "unknown_exception",
                "Unknown error.\nPlease contact support team.\nError: {0}",
                error.Message),
        };

        /// <summary>
        /// The text the localization service returns for the key, given the English fallback, is
        /// used as the format string. Arms with a null argument have no {0}, so that argument does
        /// not appear in the result.
        /// </summary>
        private string FormatError(string messageKey, string defaultMessage, params string[] args)
        {
            var format = localizationService.GetErrorText(messageKey, defaultMessage);
            return string.Format(format, args);
        }
        #endregion
    }
}
