/*
 * Exposes a news article's title, body text, bullet list and link for binding, with each property
 * raising change notifications through ReactiveUI. At design time the constructor fills in sample
 * values. At run time it takes the current article from the NewsService found through the Avalonia
 * locator and copies its fields in. It stays subscribed, so every later ArticleUpdated event
 * overwrites the same properties through the same method.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Downloader.Configuration;
using Downloader.Logging;
using ReactiveUI;
using ZentaTro.Scripts;

namespace ZentaTro.ViewModels
{
    public class ArticleViewModel : ReactiveObject
    {
        private string title;
        public string text;
        public string bullets;
        public string linkUrl;
        public string linkName = "Show more...";

        public string Title { get => title; set => this.RaiseAndSetIfChanged(ref title, value); }
        public string Text { get => text; set => this.RaiseAndSetIfChanged(ref text, value); }
        public string Bullets { get => bullets; set => this.RaiseAndSetIfChanged(ref bullets, value); }
        public string LinkUrl { get => linkUrl; set => this.RaiseAndSetIfChanged(ref linkUrl, value); }
        public string LinkName { get => linkName; set => this.RaiseAndSetIfChanged(ref linkName, value); }

        private readonly ILogger logger;

        public ArticleViewModel(ILogger logger)
        {
            this.logger = logger;

            // The design-time branch lets the designer preview the layout without resolving any
            // service from the locator.
            if (Design.IsDesignMode)
            {
                Title = "LATEST UPDATES:";
                Text = "lksdflksdflksdflksdflksdlfksdlfksldfklsdkf\n" +
                    "lsdkflsdkflksdlfksldfksldfsldsdjflksdjflkdlskfjsldfkjsldkjflkjsdklkkkdsasdfdsadfjlvfqweqweqxxxrrr\n" +
                    "fklsdfklsdfksldflsdfksldfklsdfklfskdllskdflsdkfsldfklsdfksldfksldfkslfdksdfkjsdkfj";
                Bullets = "* Blah-blah-blah new missions\n" +
                    "* Alien and Robots\n" +
                    "* Hard-PvP mode contract on the map";
                LinkName = "Show more...";
                LinkUrl = "https://game.example/";
            }
            else
            {
                var newsService = AvaloniaLocator.Current.GetService<NewsService>();
                // The current article is applied before subscribing, so the view shows content at
                // once rather than only after the next update arrives.
                UpdateFromConfiguration(newsService.CurrentArticle);
                newsService.ArticleUpdated += UpdateFromConfiguration;
            }
        }
        /// <summary>
        /// Every field is read from keys under the chosen language; for example, language "de"
        /// gives "article:de:title". When "language" is absent it falls back to "en". The ul:li
        /// list is joined with newlines, an absent list yields an empty string, and an absent link
        /// label reverts to "Show more...".
        /// </summary>
        private void UpdateFromConfiguration(IConfiguration configuration)
        {
            var language = configuration.GetValue<string>("language", "en");

            Title = configuration.GetValue<string>($"article:{language}:title");
            Text = configuration.GetValue<string>($"article:{language}:text");
            Bullets = string.Join('\n', configuration.GetValue<List<string>>($"article:{language}:ul:li", new List<string>()));
            LinkName = configuration.GetValue<string>($"article:{language}:show-more-text", "Show more...");
            LinkUrl = configuration.GetValue<string>($"article:{language}:show-more-url");
        }
    }
}
