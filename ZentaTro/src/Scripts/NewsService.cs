/*
 * Keeps the launcher's current news article as a configuration and refreshes it from the
 * "urls:news" address. The constructor seeds it from the last saved article, the default article
 * or an empty configuration. Run downloads the XML in the background, resolves its background
 * image, replaces CurrentArticle, raises ArticleUpdated through the event dispatcher and saves the
 * result for the next start. GetArticleImage turns the stored image reference into a Bitmap, and a
 * static gate keeps it from reading the image file while DownloadImage writes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Downloader.Bundles;
using Downloader.Configuration;
using Downloader.Logging;
using Downloader.Threading;
using Newtonsoft.Json;

namespace ZentaTro.Scripts
{
    public class NewsService
    {
        private readonly ILogger logger;
        private readonly IEventDispatcher eventDispatcher;

        /// <summary>
        /// Read by GetArticleImage and by ArticleUpdated handlers; Run replaces it with a new
        /// configuration rather than changing it in place.
        /// </summary>
        public IConfiguration CurrentArticle;
        public event Action<IConfiguration> ArticleUpdated;

        /// <summary>
        /// Shared across retries so a run of failures logs one warning and then info lines; a
        /// success resets it.
        /// </summary>
        private bool loggedError = false;

        public NewsService(IConfiguration configuration, ILogger logger, IEventDispatcher eventDispatcher)
        {
            this.logger = logger;
            this.eventDispatcher = eventDispatcher;

            // In the designer no files are read and an empty configuration is used.
            if(!Design.IsDesignMode)
            {
                // Falls through each source that is missing or fails to load, so CurrentArticle is
                // never null after construction.
                CurrentArticle = LoadLocalArticle("LauncherData/article-last.xml", configuration)
                    ?? LoadLocalArticle("LauncherData/article-default.xml", configuration)
                    ?? new ConfigurationBuilder(logger).BuildConfiguration();
            }
            else
            {
                CurrentArticle = new ConfigurationBuilder(logger).BuildConfiguration();
            }
        }

        /// <summary>
        /// Returns at once and works on the thread pool. Each failure but the last of tries waits
        /// one second and then schedules another attempt.
        /// </summary>
        public void Run(IConfiguration configuration, int tries)
        {
            Task.Run(async () =>
            {
                // A missing URL gives an empty string, and new Uri then throws, which lands in the
                // retry path.
                string url = configuration.GetValue<string>("urls:news", string.Empty);
                try
                {
                    logger.Trace($"NewsService: requesting article from \"{url}\"");
                    var response = await WebUtils.DownloadStringAsync(new Uri(url));
                    logger.Info("NewsService: request finished. New article:");
                    var article = new ConfigurationBuilder(logger)
                        .AppendXml(response, "article")
                        .Log(LogLevel.Info, "article")
                        .BuildConfiguration();

                    var backgroundImage = article.GetValue<string>("article:background-image", string.Empty);
                    // A relative image reference becomes a sibling of the article URL before the
                    // checks below.
                    backgroundImage = RelativeUrlToAbsolute(backgroundImage, url);

                    // Remote images are always saved to the same local file, so each update
                    // overwrites the previous image.
                    if (UrlHelper.IsRemote(backgroundImage))
                    {
                        var path = "LauncherData/article-image.png";
                        logger.Debug($"NewsService: downloading article image to \"{path}\"");
                        await DownloadImage(backgroundImage, path);
                        backgroundImage = path;
                    }
                    else if (!string.IsNullOrEmpty(backgroundImage)
                             && !backgroundImage.StartsWith("resm:", StringComparison.Ordinal))
                    {
                        logger.Info($"NewsService: article image \"{backgroundImage}\" is not a remote or embedded resource, using default image.");
                        backgroundImage = DefaultBackgroundImage;
                    }

                    // The caller's configuration, the resolved image path and the downloaded
                    // article are layered into one new configuration.
                    CurrentArticle = new ConfigurationBuilder(logger)
                        .AppendConfiguration(configuration)
                        .AppendValue("article:background-image", backgroundImage)
                        .AppendConfiguration(article)
                        .BuildConfiguration();

                    // Handlers run through the dispatcher rather than on this pool thread, and
                    // CurrentArticle is read when the dispatched call runs.
                    eventDispatcher.InvokeAsync(() => { ArticleUpdated?.Invoke(CurrentArticle); });

                    // Saving last config
                    logger.Info($"NewsService: updating \"LauncherData/article-last.xml\"");
                    // The saved copy omits the caller's configuration and strips the "article:"
                    // prefix from keys, matching the layout the constructor reads back under the
                    // "article" root.
                    var fixedData = new ConfigurationBuilder(logger)
                        .AppendValue("article:background-image", backgroundImage)
                        .AppendConfiguration(article)
                        .SerializeToXml("article", key => key.Replace("article:", ""));
                    File.WriteAllText("LauncherData/article-last.xml", fixedData);

                    loggedError = false;
                }
                catch (Exception e)
                {
                    // Trying again
                    if (!loggedError)
                    {
                        logger.Warning($"NewsService: failed to read article from \"{url}\"", e);
                        loggedError = true;
                    }
                    else
                    {
                        logger.Info($"NewsService: still no article.");
                    }

                    // tries counts this attempt, so Run(config, 3) makes at most three attempts
                    // one second apart; each retry starts a new task.
                    if (tries > 1)
                    {
                        await Task.Delay(1000);
                        Run(configuration, tries - 1);
                    }
                }
            });
        }

        /// <summary>
        /// Blocks the calling thread on the gate and on the open task through .Result.
        /// </summary>
        internal Bitmap GetArticleImage()
        {
            var backgroundImage = CurrentArticle.GetValue("article:background-image", 
                DefaultBackgroundImage);
            Stream stream = null;
            string tempPath = string.Empty;
            try
            {
                // The gate is an AutoResetEvent, so only one of this method and DownloadImage
                // holds it at a time.
                backgroundImageGate.WaitOne();
                (stream, tempPath) = FileHelper.OpenFile(backgroundImage).Result;
                if(!string.IsNullOrEmpty(tempPath))
                    logger.Info($"MainWindow: created article image at \"{tempPath}\"");
                return new Bitmap(stream);
            }
            finally
            {
                // Disposing the stream first releases the file handle so the temp file can be
                // deleted.
                stream?.Dispose();
                backgroundImageGate.Set();
                if (!string.IsNullOrEmpty(tempPath) && File.Exists(tempPath))
                {
                    logger.Info($"MainWindow: removing temp image at \"{tempPath}\"");
                    try
                    {
                        File.Delete(tempPath);
                    }
                    catch (Exception e)
                    {
                        logger.Warning($"MainWindow: removing temp image failed.", e);
                    }
                }
            }
        }

        private async Task DownloadImage(string url, string filePath)
        {
            // The gate is held across the await; AutoResetEvent has no thread affinity, so Set may
            // run on a different pool thread.
            backgroundImageGate.WaitOne();
            try
            {
                await FileHelper.DownloadFile(url, filePath);
            }
            finally
            {
                backgroundImageGate.Set();
            }
        }

        private string RelativeUrlToAbsolute(string imageUrl, string articleUrl)
        {
            // Anything without a colon counts as relative; absolute URLs and "resm:" URIs both
            // contain one.
            if (!string.IsNullOrEmpty(imageUrl) && !imageUrl.Contains(':'))
            {
                // Url is relative.
                var last = articleUrl.Split('/').Last();
                // Drops the last path segment of the article URL and appends the image path
                // without outer slashes: "site/news/article.xml" and "/img/bg.png" give
                // "site/news/img/bg.png".
                var replaced = articleUrl.Substring(0, articleUrl.Length - last.Length) + imageUrl.Trim('/');
                logger.Trace($"NewsService: replacing relative image url to \"{replaced}\"");
                return replaced;
            }

            return imageUrl;
        }

        /// <summary>
        /// Static and initially signaled, so the first WaitOne passes and all NewsService instances
        /// share one lock.
        /// </summary>
        private static AutoResetEvent backgroundImageGate = new AutoResetEvent(true);

        /// <summary>
        /// Embedded fallback image used when the article names none or names an unusable one.
        /// </summary>
        private const string DefaultBackgroundImage = "resm:ZentaTro.Assets.background-1.jpg?assembly=ZentaTro";

        /// <summary>
        /// Load article from defaults, if path is invalid return null.
        /// </summary>
        /// <param name="path">Path to article</param>
        /// <returns>Article configuration, or null.</returns>
        private IConfiguration LoadLocalArticle(string path, IConfiguration configuration)
        {
            // Missing or unreadable files give null so the constructor can try the next source.
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                logger.Debug($"NewsService: loading article from \"{path}\"");
                return new ConfigurationBuilder(logger)
                    .AppendConfiguration(configuration)
                    .AppendXmlFile(path, true, "article")
                    .BuildConfiguration();
            }
            catch (Exception e)
            {
                logger.Warning($"NewsService: loading failed article from \"{path}\"", e);
                return null;
            }
        }
    }
}
