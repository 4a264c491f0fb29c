using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using Downloader.Configuration;
using ZentaTro.Scripts;
using ZentaTro.Scripts.Downloader;
using ZentaTro.Scripts.Analytics;
using ZentaTro.Scripts.Localization;
using System;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Downloader.Logging;
using Patcher.ServerStatus;
using ZentaTro.Views;
using System.Drawing;
using System.Collections.Generic;
using ZentaTro.ViewModels;
using Bitmap = Avalonia.Media.Imaging.Bitmap;
using Image = Avalonia.Controls.Image;

namespace ZentaTro
{
    public class MainWindow : Window
    {
        readonly ILogger logger;
        NotifyIcon trayIcon;
        private bool UserConfirmedClose = false;
        private bool isMaintance = false;
        private readonly bool isTester = false;

        public MainWindow()
        {
            logger = AvaloniaLocator.Current.GetService<ILogger>();

            InitializeComponent();
#if DEBUG
            this.AttachDevTools();
#endif


            this.FindControl<Image>("DraggableCaption").PointerPressed += (s, e) => BeginMoveDrag(e);
            this.FindControl<Button>("CloseButton").Click += OnCloseClicked;
            this.FindControl<Button>("MinimizeButton").Click += (s, e) => WindowState = WindowState.Minimized;
            App.GameProcessStarted += OnGameStarted;
            App.GameProcessFinished += OnGameFinished;

            App.ErrorOccured += (message, ex, errorType) => ReportErrorAnalytics(message, ex);

            IConfiguration configuration = AvaloniaLocator.Current.GetService<IConfiguration>();
            isTester = configuration.GetValue<bool>("tester", false);
            if (isTester)
            {
                this.FindControl<TextBlock>("TesterMode").Text = typeof(App).Assembly.GetName().Version.ToString();
                this.FindControl<TextBlock>("TesterMode").IsVisible = true;
            }

            var newsService = AvaloniaLocator.Current.GetService<NewsService>();
            newsService.ArticleUpdated += (IConfiguration article) => {
                if (!isMaintance)
                {
                    try
                    { SetBackground(newsService.GetArticleImage()); }
                    catch (Exception e)
                    { logger.Warning("MainWindow: failed to load article background", e); }
                }
            };

            var serverStatus = AvaloniaLocator.Current.GetService<ServerStatusManager>();
            Action<bool> isMaintanceChanged = (isMaintance) =>
            {
                this.isMaintance = isMaintance;
                var downloadVisible = !isMaintance;
                this.FindControl<UserControl>("DownloadView").IsVisible = downloadVisible;
                this.FindControl<UserControl>("MaintenanceView").IsVisible = !downloadVisible;
                if (!Design.IsDesignMode)
                {
                    if (downloadVisible)
                    {

                        try
                        { 
                            SetBackground(newsService.GetArticleImage()); 
                        }
                        catch (Exception e)
                        { 
                            logger.Warning("MainWindow: failed to load article background", e);
                        }
                    }
                    else
                    {
                        var backgroundUrl = configuration.GetValue("launcher:maintance-background", "resm:ZentaTro.Assets.background-2.jpg?assembly=ZentaTro");
                        try
                        {
                            SetBackground(LoadImageFrom(backgroundUrl));
                        }
                        catch (Exception e)
                        {
                            logger.Warning($"MainWindow: failed to load background from {backgroundUrl}", e);
                        }
                    }
                }
            };
            isMaintanceChanged(false);
            serverStatus.IsMaintanceChanged += isMaintanceChanged;
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void OnGameStarted(Process game)
        {
            logger.Info("Game started. Minimizing window.");    
            Dispatcher.UIThread.InvokeAsync(() => WindowState = WindowState.Minimized, DispatcherPriority.ApplicationIdle);
        }

        private void OnGameFinished(Process game)
        {
            logger.Info("Game finished.");
            Dispatcher.UIThread.InvokeAsync(async () => 
            {
                try
                {
                    var downloader = AvaloniaLocator.Current.GetService<DownloaderService>();
                    if (downloader != null && downloader.FilesDownloader != null && downloader.FilesDownloader.IsFinished && WindowState != WindowState.Normal)
                    {
                        logger.Info("Download is finished. Closing window.");
                        App.AutoClose = true;
                        await Task.Yield();
                        DisposeTrayIcon();
                        await Task.Yield();
                        Close();
                    }
                    else
                    {
                        if (WindowState == WindowState.Normal)
                            logger.Info("Launcher is not minimized");
                        else
                        {
                            logger.Info("Download is not finished. Normalizing window.");
                            WindowState = WindowState.Normal;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("Error on game finished.", ex);
                }

                
            }, DispatcherPriority.ApplicationIdle);
        }


        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property != WindowStateProperty)
                return;
            var state = change.GetNewValue<WindowState>();

            try
            {
                switch(state)
                {
                    case WindowState.Minimized:  
                        if (App.GameProcessIsRunning)
                        {
                            if (trayIcon == null)
                                trayIcon = InitializeTrayIcon();

                            trayIcon.CreateOrUpdate();
                            ShowInTaskbar = false;
                        }

                        break;

                    case WindowState.Normal:
                    case WindowState.Maximized:                    
                        ShowInTaskbar = true;

                        if (trayIcon != null)
                            trayIcon.Remove();

                        break;
                }
            }
            catch(Exception ex)
            {
                logger.Error("Failed to show tray icon", ex);

                if (trayIcon != null)
                {
                    trayIcon.Dispose();
                    trayIcon.MouseButtonUp -= OnTrayIconClick;
                    trayIcon = null;
                }
            }
        }

        private void OnTrayIconClick()
        {
            WindowState = WindowState.Normal;
        }

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            if (App.GameProcessIsRunning && !UserConfirmedClose)
            {          
                OnCloseClicked(this, null);
                e.Cancel = true;
            }
            else
            {
                DisposeTrayIcon();
                ReportClosingAnalytics();
                base.OnClosing(e);
            }
        }

        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            if (App.GameProcessIsRunning && !UserConfirmedClose)
            {
                Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    var closeDialog = new CloseGameDialog("message-close-game");
                    UserConfirmedClose = await closeDialog.ShowDialog<bool>(this);

                    if (UserConfirmedClose)
                        Close();

                }, DispatcherPriority.ApplicationIdle);
            }
            else
                Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            App.GameProcessStarted -= OnGameStarted;
            App.GameProcessFinished -= OnGameFinished;
            DisposeTrayIcon();
            var downloadVew = this.FindControl<DownloadView>("DownloadView");
            downloadVew.CloseReportDialog();
            base.OnClosed(e);
        }

        public void SetBackground(Bitmap image)
        {
            var brush = new ImageBrush(image);
            brush.Stretch = Avalonia.Media.Stretch.UniformToFill;
            brush.AlignmentX = Avalonia.Media.AlignmentX.Right;

            Background = brush;
        }


        public Bitmap LoadImageFrom(string url)
        {
            logger.Debug($"MainWindow: changing background to \"{url}\"");
            var (stream, tempPath) = FileHelper.OpenFile(url).Result;
            try
            {
                if (!String.IsNullOrEmpty(tempPath))
                    logger.Trace($"MainWindow: created temp image at \"{tempPath}\"");
                return new Bitmap(stream);
            }   
            finally
            {
                stream?.Dispose();
                if (!String.IsNullOrEmpty(tempPath) && File.Exists(tempPath))
                {
                    logger.Trace($"MainWindow: removing temp image at \"{tempPath}\"");
                    try
                    {
                        File.Delete(tempPath);
                    }
                    catch(Exception exc)
                    {
                        logger.Error($"MainWindow: removing temp image failed.", exc);
                    }
                }
                    
            }
        }

        NotifyIcon InitializeTrayIcon()
        {
            logger.Info("Creating tray icon.");

            var assetLoader = AvaloniaLocator.Current.GetService<IAssetLoader>();
            var path = "resm:ZentaTro.rpicon.ico";
            var iconStream = new Icon(assetLoader.Open(new Uri(path)));
            var localization = AvaloniaLocator.Current.GetService<LocalizationService>();
            var tooltip = localization.GetText("tray-icon-tooltip", "Ram Pressure Launcher");        

            NotifyIcon notifyIcon = new NotifyIcon(iconStream, tooltip, logger);
            notifyIcon.MouseButtonUp += OnTrayIconClick;

            return notifyIcon;
        }

        void DisposeTrayIcon()
        {
            if (trayIcon != null)
            {
                logger.Info("Disposing tray icon.");

                trayIcon.Dispose();
                trayIcon.MouseButtonUp -= OnTrayIconClick;
                trayIcon = null;
            }
        }

        private void ReportClosingAnalytics()
        {
            var analyticsService = AvaloniaLocator.Current.GetService<AnalyticsService>();
            var downloader = AvaloniaLocator.Current.GetService<DownloaderService>();

            if (App.IsRestartRequired)
            {

            }
            else if (App.Error != null)
            {
                analyticsService.TryReport("closed_after_error");
            }
            else if (App.GameProcessIsFinished)
            {
                TimeSpan time = DateTime.UtcNow - App.GameProcessStartTime;
                analyticsService.TryReportWithDuration("closed_after_game_finish", time);
            }
            else if (App.GameProcessIsRunning)
            {
                TimeSpan time = DateTime.UtcNow - App.GameProcessStartTime;
                var key = App.GameProcessEarlyLaunch ? "closed_after_game_early_launch" : "closed_after_game_launch";
                analyticsService.TryReportWithDuration(key, time);
            }
            else
            {
                if (App.AutoClose)
                {

                }
                else if (downloader.FilesDownloader.IsFinished)
                {
                    analyticsService.TryReport("closed_after_full_download");
                }
                else if (downloader.FilesDownloader.IsCriticalOrderFinished)
                {
                    analyticsService.TryReport("closed_before_full_download");
                }
                else
                {
                    analyticsService.TryReport("closed_before_critical");
                }
            }
        }

        private void ReportErrorAnalytics(string messageOrPath, Exception exception)
        {
            var (key, details, arg) = DownloadViewModel.MatchError(messageOrPath, exception);
            if (key != "no_permission")
            {
                var analyticsService = AvaloniaLocator.Current.GetService<AnalyticsService>();
                Dictionary<string, string> args = new Dictionary<string, string>() { { "key", key } };
                if (arg != null)
                    args.Add("arg", arg);

                analyticsService.TryReport("error_download", args);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (!isTester)
            {
                base.OnKeyDown(e);
                return;
            }
            switch (e.Key)
            {
                case Key.E:
                    this.FindControl<DownloadView>("DownloadView")?.ShowReportDialog();
                    break;
                case Key.R:
                    App.OnRestartRequired(); 
                    break;
                default:
                    break;
            }
        }
    }
}
