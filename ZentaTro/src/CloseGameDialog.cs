using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ZentaTro.Scripts.Localization;

namespace ZentaTro
{
    public class CloseGameDialog : Window
    {
        public CloseGameDialog()
            : this("By closing this application you also close the game. Are you sure?")
        {
        }

        public CloseGameDialog(string messageOrLocalizationKey)
        {
            this.InitializeComponent();
#if DEBUG
            this.AttachDevTools();
#endif

            LocalizationService localization = AvaloniaLocator.CurrentMutable.GetService<LocalizationService>();
            string localizedMessage = localization.GetText(messageOrLocalizationKey, messageOrLocalizationKey);

            this.FindControl<TextBlock>("Message").Text = localizedMessage;
            this.FindControl<Button>("Yes").Content = localization.GetText("message-yes", "YES");
            this.FindControl<Button>("No").Content = localization.GetText("message-no", "NO");

            this.FindControl<Button>("Yes").Click += this.OnYesClicked;
            this.FindControl<Button>("No").Click += this.OnNoClicked;
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Space:
                    {
                        e.Handled = true;
                        this.OnYesClicked(null, e);
                        break;
                    }
                default:
                    base.OnKeyUp(e);
                    break;
            }
        }

        private void OnYesClicked(object sender, RoutedEventArgs e)
        {
            this.Close(true);
        }

        private void OnNoClicked(object sender, RoutedEventArgs e)
        {
            this.Close(false);
        }

        protected override void OnClosed(System.EventArgs e)
        {
            this.FindControl<Button>("Yes").Click -= this.OnYesClicked;
            this.FindControl<Button>("No").Click -= this.OnNoClicked;
            base.OnClosed(e);
        }
    }
}
