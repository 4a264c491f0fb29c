/*
 * Shows an error report dialog a configurable delay after the view model's IsError turns true,
 * using one-shot dispatcher timers that CloseReportDialog cancels when it closes the dialog.
 */
using System.Collections.Generic;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.Input;

using Downloader.Configuration;

using ZentaTro.ViewModels;

namespace ZentaTro.Views
{
    public class DownloadView : UserControl
    {
        /// <summary>
        /// Pending one-shot timers; only CloseReportDialog clears them.
        /// </summary>
        private readonly List<System.IDisposable> timers = new List<System.IDisposable>();
        private ErrorReportDialog dialog = null;

        public DownloadView()
        {
            this.InitializeComponent();

            // Design mode uses the design-time view model.
            var viewModel = Avalonia.Controls.Design.IsDesignMode ? new DownloadViewModelDesign() : new DownloadViewModel();
            this.DataContext = viewModel;
            var config = AvaloniaLocator.Current.GetService<IConfiguration>();

            viewModel.PropertyChanged += (s, e) => {
                switch(e.PropertyName) {
                    case nameof(viewModel.IsError):
                        if(viewModel.IsError) {
                            // Every true IsError notification adds another timer; the delay comes
                            // from bugreport:show-delay, or 5 seconds if that is unset.
                            timers.Add(DispatcherTimer.RunOnce(
                                ShowReportDialog,
                                System.TimeSpan.FromSeconds(config.GetValue<int>("bugreport:show-delay", 5)),
                                DispatcherPriority.Normal
                            ));
                        }
                        break;
                    }
            };
        }

        public void ShowReportDialog() {
            // An active dialog stays open, so extra timers open no duplicate; an inactive one is
            // closed and replaced.
            if((dialog != null) && dialog.IsActive) return;
            if(dialog != null) dialog.Close();
            dialog = new ErrorReportDialog();
            dialog.Show();
        }

        public void CloseReportDialog() {
            if(dialog != null) dialog.Close();
            foreach(var timer in timers) timer.Dispose();
            timers.Clear();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
