using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using System;
using System.Linq;
using System.Threading.Tasks;
using ZentaTro.Scripts;
using Downloader.Logging;
using System.IO;
using System.IO.Compression;
using Downloader.Configuration;
using Downloader.Bundles;
using Avalonia.Threading;
using ZentaTro.Scripts.Analytics;
using ZentaTro.Scripts.Localization;

namespace ZentaTro
{
    public class ErrorReportDialog : Window
    {
        private readonly Downloader.Logging.ILogger logger;
        private readonly IConfiguration configuration;
        Func<string, string> InSingleQuoted = s => $"'{s}'";
        private Task sendTask = Task.CompletedTask;

        public ErrorReportDialog()
        {
            logger = AvaloniaLocator.CurrentMutable.GetService<Downloader.Logging.ILogger>();
            configuration = AvaloniaLocator.Current.GetService<IConfiguration>()!;
            InitializeComponent();
#if DEBUG
            this.AttachDevTools();
#endif
            LocalizationService localizationService = AvaloniaLocator.Current.GetService<LocalizationService>()!;
            this.FindControl<Button>("Send").Click += (s, e) => SendReportAndClose();
            this.FindControl<Button>("Close").Click += (s, e) => Close();

            this.FindControl<TextBox>("Email").KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                    this.FindControl<TextBox>("Text").Focus();
            };
            this.FindControl<Button>("Privacy Policy").Click += (s, e) =>
            {
                UrlHelper.OpenUrl(configuration.GetValue<string>("urls:privacy-policy", "http://launcher.example/privacy.html"));
            };
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            if (!e.Handled)
                BeginMoveDrag(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    e.Handled = true;
                    return;
            }
            base.OnKeyUp(e);
        }

        private void SendReportAndClose()
        {
            if (!sendTask.IsCompleted)
                return;
            if (!configuration.ContainsKey("bugreport:server-url"))
            {
                Close();
                return;
            }

            string text = this.FindControl<TextBox>("Text").Text;
            string email = this.FindControl<TextBox>("Email").Text;
            string installerData = IdentityHelper.ReadInstallerTag() ?? IdentityHelper.ReadInstallerKey();

            logger.Info($"Send manual bugreport: text = {text}; installerData = {installerData}");
            sendTask = Task.Run(async () =>
            {
                try
                {
                    string[] fileNames = System.IO.Directory.GetFiles(".", "*.log", System.IO.SearchOption.AllDirectories);
                    logger.Info("Zip logs from files: " + string.Join(", ", fileNames.Select(InSingleQuoted)));
                    using (MemoryStream zipMemoryStream = await ZipUtils.ReadFilesAndZipInMemory(fileNames, path => path.Replace(@".\", ""), FileShare.ReadWrite, CompressionLevel.Fastest))
                        await BugReportSender.Send(text, email, installerData, zipMemoryStream, configuration, logger);
                }
                catch (Exception e)
                {
                    logger.Error("Failed to send manual bugreport.", e);
                }
                finally
                {
                    await Dispatcher.UIThread.InvokeAsync(Close, DispatcherPriority.Normal);
                }
            });
        }
    }
}
