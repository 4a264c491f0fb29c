/*
 * Avalonia user control whose constructor builds its content by loading the XAML paired with this
 * class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZentaTro.Views
{
    public class MaintenanceView : UserControl
    {
        public MaintenanceView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Without this load the control would have no child elements.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
