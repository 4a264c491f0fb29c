/*
 * Builds the article panel: it gets a logger from Avalonia's service locator, binds a new article
 * view model as the data context and loads the XAML. Its ShowMore button opens the article link in
 * a browser.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ZentaTro.Scripts;
using ZentaTro.ViewModels;

namespace ZentaTro.Views
{
    public class ArticleView : UserControl
    {
        private ArticleViewModel article;

        public ArticleView()
        {
            Downloader.Logging.ILogger logger = AvaloniaLocator.CurrentMutable.GetService<Downloader.Logging.ILogger>();

            article = new ArticleViewModel(logger);
            DataContext = article;

            InitializeComponent();

            // ShowMore can be found only after InitializeComponent has loaded the XAML.
            this.FindControl<Button>("ShowMore")!.Click += (s, e) =>
            {
                // LinkUrl is read on each click, so the current value is used.
                UrlHelper.OpenUrl(article.LinkUrl);
            };
            this.FindControl<Button>("ShowMore")!.Cursor = Avalonia.Input.Cursor.Parse("Hand");
        }

        private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
    }
}
