/*
 * Checks that NewsService starts from its built-in article and downloads the configured one. It
 * also checks that the download is cached in LauncherData/article-last.xml, so the next service
 * reads it at construction. FileHelper.OpenFile is also shown opening a local file URI.
 */
using System.Collections.Generic;
using System.IO;
using Downloader.Configuration;
using Downloader.Logging;
using Xunit;
using ZentaTro.Scripts;

namespace ZentaTro.Tests
{
    public class NewsServiceTests
    {
        [Fact]
        public async System.Threading.Tasks.Task ArticleIsCachedAndReadBackAtTheNextStart()
        {
            using var server = new TestHttpServer();
            server.Set("/news/article.xml", "<article><background-image>resm:ZentaTro.Assets.background-1.jpg</background-image>" +
                                            "<en><title>News</title><ul><li>one</li><li>two</li></ul></en></article>");
            var configuration = new InMemoryConfiguration(new Dictionary<string, object> { { "urls:news", server.Url + "/news/article.xml" } }, new ConsoleLogger());
            // Removing the cache makes the service start from its built-in default article.
            File.Delete("LauncherData/article-last.xml");

            var news = new NewsService(configuration, new ConsoleLogger(), new ImmediateDispatcher());
            Assert.Equal("WELCOME TO RAM PRESSURE", news.CurrentArticle.GetValue<string>("article:en:title"));
            IConfiguration updated = null;
            news.ArticleUpdated += article => updated = article;
            // Run fetches the article from urls:news and raises ArticleUpdated.
            news.Run(configuration, 2);
            Wait.Until(() => updated != null && File.Exists("LauncherData/article-last.xml"), "the article");

            // A new service reads the cached file when it is constructed, so the downloaded
            // article is present before any Run.
            var cached = new NewsService(configuration, new ConsoleLogger(), new ImmediateDispatcher()).CurrentArticle;
            Assert.Equal("News", cached.GetValue<string>("article:en:title"));
            Assert.Equal(new List<string> { "one", "two" }, cached.GetValue<List<string>>("article:en:ul:li"));
            Assert.Equal("resm:ZentaTro.Assets.background-1.jpg", cached.GetValue<string>("article:background-image"));

            var image = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid() + " image.png");
            File.WriteAllText(image, "image bytes");
            // OpenFile also accepts a file URI. The second value it returns is not used here.
            var (stream, _) = await FileHelper.OpenFile(new System.Uri(image).AbsoluteUri);
            using (stream)
                Assert.Equal("image bytes", new StreamReader(stream).ReadToEnd());
        }
    }
}
