/*
 * Starts the launcher: builds the local configuration, registers shared services in the Avalonia
 * locator, then on a background task merges in the remote configuration and starts analytics, the
 * TCP host, server status polling and news. Server status changes drive the update flow: once the
 * server is available the launcher checks folder permissions, downloads and applies its own update
 * if one exists, then downloads client files and bundles. Errors from any stage go through
 * OnError, which cancels downloading, stores the exception in static state and raises ErrorOccured
 * for the UI. Game process tracking and the restart flags are static, so windows and services can
 * read them without an App instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Downloader.Bundles;
using Downloader.Configuration;
using Downloader.Logging;
using Newtonsoft.Json;
using Patcher;
using Patcher.ConfigurationService;
using Patcher.ServerStatus;
using ZentaTro.Scripts;
using ZentaTro.Scripts.Analytics;
using ZentaTro.Scripts.Configuration;
using ZentaTro.Scripts.Downloader;
using ZentaTro.Scripts.Errors;
using ZentaTro.Scripts.Localization;
using Version = System.Version;

#pragma warning disable NETSDK1138

namespace ZentaTro
{
	public class App : Application
	{
		public static bool GameProcessEarlyLaunch { get; set; } = false;
		private static Process gameProcess;

		private IConfiguration currentConfiguration;
		private IConfiguration localConfiguration;

		private readonly ILogger logger;

		/// <summary>
		/// In design mode logs go to the console; otherwise the program-wide logger is reused, so
		/// App and every service built below write to the same logger.
		/// </summary>
		public App()
		{
			// Создание системы логгирования
			logger = Design.IsDesignMode
				? new ConsoleLogger()
				: Program.Logger;
		}

		public static Process GameProcess
		{
			get => gameProcess;
			// Exited only fires for processes with EnableRaisingEvents set, which this setter
			// leaves to whoever created the process. Storing an already finished process makes
			// GameProcessIsFinished true without GameProcessFinished ever being raised.
			set
			{
				gameProcess = value;

				// Если не запущено - не привязываемся к событию Exited
				// Поскольку событие тригернется мгновенно для уже завершившихся процессов
				// Всё-таки различаем два события (потенциально запущенного и завершившегося ранее процесса)
				if (value == null || value.HasExited)
					return;

				gameProcess.Exited += OnGameExited;
				GameProcessStartTime = DateTime.UtcNow;
				GameProcessStarted?.Invoke(value);
			}
		}

		/// <summary>
		/// Both flags are false while GameProcess is null, so "not running" and "finished" are not
		/// opposites.
		/// </summary>
		public static bool GameProcessIsRunning => GameProcess != null && !GameProcess.HasExited;
		public static bool GameProcessIsFinished => GameProcess != null && GameProcess.HasExited;

		public static DateTime GameProcessStartTime { get; set; }
		public static event Action<Process> GameProcessStarted;
		public static event Action<Process> GameProcessFinished;

		/// <summary>
		/// The handler unsubscribes itself, so GameProcessFinished is raised at most once per
		/// process object.
		/// </summary>
		private static void OnGameExited(object sender, EventArgs e)
		{
			var process = sender as Process;
			process.Exited -= OnGameExited;
			GameProcessFinished?.Invoke(process);
		}

		public static bool AutoClose { get; set; }

		// Ошибка обновлялки
		public static Exception Error { get; set; }
		/// <summary>
		/// Only Fatal latches in OnError; the two status-server kinds cancel the current download
		/// but leave it resumable.
		/// </summary>
		public enum ErrorType
		{
			// Фатальная ошибка
			Fatal,
			StatusServerUnavailable,
			// На обслуживании
			StatusServerMaintenance
		}

		public static event Action<string, Exception, ErrorType> ErrorOccured;

		// Обновлялка обновилась, рестарт!
		public static bool IsRestartRequired { get; set; }
		public static event Action RestartRequiredNow;

		public static event Action<IConfiguration> ConfigurationChanged;

		/// <summary>
		/// The setter rebinds IConfiguration in the locator every time, so later GetService calls
		/// see the merged config. ConfigurationChanged fires only when the reference differs, so
		/// assigning the same object again is silent.
		/// </summary>
		public IConfiguration CurrentConfig
		{
			get => currentConfiguration;
			set
			{
				bool changed = value != currentConfiguration;
				currentConfiguration = value;
				AvaloniaLocator.CurrentMutable.Bind<IConfiguration>().ToConstant(value);
				if (changed)
					ConfigurationChanged?.Invoke(value);
			}
		}

		/// <summary>
		/// Services are registered here, before OnFrameworkInitializationCompleted creates
		/// MainWindow, so window models can resolve them from the locator.
		/// </summary>
		public override void RegisterServices()
		{
			base.RegisterServices();

			if (Design.IsDesignMode)
			{
				localConfiguration = new ConfigurationBuilder(logger).BuildConfiguration();
			}
			else
			{
				// Файл конфига для лаунчера в той же папке, что и .exe
				try
				{
					var locale = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
					// Any UI culture other than Russian maps to "en"; for example "de" becomes
					// "en" and "RU" becomes "ru".
					var language = locale.Equals("ru", StringComparison.InvariantCultureIgnoreCase) ? "ru" : "en";
					logger.Info("System language: " + locale);

					// Values come from the command line, the LauncherData XML beside the
					// executable, the embedded defaults and the detected language. Which source
					// wins on duplicate keys is decided by ConfigurationBuilder.
					localConfiguration =
						new ConfigurationBuilder(logger)
							.AppendFromCommandLine()
							.AppendLauncherConfig("LauncherData/configuration.xml", true, true)
							.AppendXmlFromResources(
								"resm:ZentaTro.LauncherData.configuration.default.xml?assembly=ZentaTro"
							)
							.AppendValue("language", language)
							.Log(LogLevel.Debug, "config")
							.BuildConfiguration();
				}
				catch (Exception e)
				{
					// An empty config is still built so the services below get a non-null config.
					// OnError sets Error, and that makes OnFrameworkInitializationCompleted skip
					// all network startup.
					logger.Critical("App: failed to load configuration.", e);
					localConfiguration = new ConfigurationBuilder(logger).BuildConfiguration();
					OnError(e.Message, new BadConfiguration(e), ErrorType.Fatal);
				}

				// Only the local config is announced here; currentConfiguration stays null until
				// the remote merge assigns CurrentConfig.
				ConfigurationChanged?.Invoke(localConfiguration);

				// Разрешаем использование конфига в любом сервисе и любой модели.
			}

			// One dispatcher instance is shared by the downloader, status and news services.
			var avaloniaEventDispatcher = new AvaloniaEventDispatcher();
			AvaloniaLocator.CurrentMutable.Bind<ILogger>().ToConstant(logger);
			// This binding is replaced each time CurrentConfig is assigned.
			AvaloniaLocator.CurrentMutable.Bind<IConfiguration>().ToConstant(localConfiguration);
			AvaloniaLocator.CurrentMutable.Bind<LocalizationService>()
				.ToConstant(new LocalizationService("LauncherData/localization.xml", localConfiguration, logger));
			AvaloniaLocator.CurrentMutable.Bind<DownloaderService>()
				.ToConstant(new DownloaderService(logger, localConfiguration, avaloniaEventDispatcher));
			AvaloniaLocator.CurrentMutable.Bind<ServerStatusManager>().ToConstant(
				new ServerStatusManager(logger, localConfiguration, avaloniaEventDispatcher));
			AvaloniaLocator.CurrentMutable.Bind<NewsService>().ToConstant(
				new NewsService(localConfiguration, logger, avaloniaEventDispatcher));
			AvaloniaLocator.CurrentMutable.Bind<AnalyticsService>().ToConstant(
				new AnalyticsService("analytics.json", "analytics.failed.json", logger));
		}

		public override void Initialize() => AvaloniaXamlLoader.Load(this);

		public override void OnFrameworkInitializationCompleted()
		{
			if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
				desktop.MainWindow = new MainWindow();

			if (!Design.IsDesignMode && ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
			{
				// A configuration failure in RegisterServices already set Error, so nothing
				// network-related is started.
				if (Error != null)
					return;

				// The startup work runs on a pool thread so that network waits and retries never
				// block the UI thread.
				Task.Run(async () =>
				{
					// These ServicePointManager settings are process-wide and affect connections
					// opened after this point; 10000 ms is a 10-second DNS refresh.
					ServicePointManager.DefaultConnectionLimit = 10;
					logger.Info("ServicePointManager.DefaultConnectionLimit = " +
					            ServicePointManager.DefaultConnectionLimit);
					ServicePointManager.EnableDnsRoundRobin = true;
					ServicePointManager.DnsRefreshTimeout = 10000;

					// Получаем актуальный конфиг сервера
					try
					{
						// Up to five attempts with 5-second pauses between them, about 20 seconds
						// of waiting, before the fatal error.
						CurrentConfig = await TryDownloadRemoteConfigAndMergeWith(localConfiguration);
					}
					catch (ConfigServerError e)
					{
						OnError("Config Server is not reachable.", e, ErrorType.Fatal);
						return;
					}

					var analytics = AvaloniaLocator.Current.GetService<AnalyticsService>();
					// Missing LOGGERSERVICE keys arrive as null; the resulting bad URI is caught
					// inside TryInitializeAnalyticsService.
					await TryInitializeAnalyticsService(analytics,
						CurrentConfig.GetValue<string>("config-service:service.LOGGERSERVICE.protocol", null),
						CurrentConfig.GetValue<string>("config-service:service.LOGGERSERVICE.host", null),
						CurrentConfig.GetValue<string>("config-service:service.LOGGERSERVICE.port", null));
					analytics.TryReport("updater_launch");

					var downloaderService = AvaloniaLocator.CurrentMutable.GetService<DownloaderService>();
					bool tcpHostInited = downloaderService.TryInitTcpHost(
						CurrentConfig.GetValue("downloader:tcp-port", 0),
						CurrentConfig.GetValue("downloader:client-directory", "Downloads"));
					// A failed TCP host does not stop downloading; it only sets the restart flag,
					// which the UI can read.
					if (!tcpHostInited)
					{
						logger.Warning(
							"TCP host failed to start. You will not be able to start game, but download will continue.Restart required.");
						IsRestartRequired = true;
					}

					var serverStatusManager = AvaloniaLocator.CurrentMutable.GetService<ServerStatusManager>();
					serverStatusManager.Configuration = CurrentConfig;
					// Status-server failures are non-fatal, so a later "available" event can still
					// resume downloading.
					serverStatusManager.FailedToConnect += (msg, ex) =>
						OnError(msg, ex, ErrorType.StatusServerUnavailable);
					// The whole update flow is started from these status change events, not from
					// this method.
					serverStatusManager.IsMaintanceChanged += isMaintance =>
						OnMaintanceChanged(isMaintance, serverStatusManager, downloaderService, lifetime);
					serverStatusManager.Run();

					AvaloniaLocator.CurrentMutable.GetService<NewsService>().Run(CurrentConfig, 2);

					// Hooked last, so the exit handler is registered only when startup reaches
					// this point.
					lifetime.Exit += SubmitAnalyticsQueue;
				});
			}

			base.OnFrameworkInitializationCompleted();
		}

		/// <summary>
		/// Shared by OnError, which cancels it, and TryResumeDownloaderService, which replaces it
		/// with a fresh source.
		/// </summary>
		private static CancellationTokenSource downloaderCancellationTokenSource = new CancellationTokenSource();
		private static bool isFatallyStoppedDownloaderService = false;
		/// <summary>
		/// After the first fatal error every later call returns at once, raising no event and
		/// leaving Error unchanged. A non-fatal call cancels and stops downloading each time it
		/// runs. The null-conditional covers calls made before DownloaderService is bound, as
		/// happens on a configuration failure.
		/// </summary>
		public static void OnError(string msg, Exception ex, ErrorType errorType)
		{
			if (isFatallyStoppedDownloaderService)
				return;

			downloaderCancellationTokenSource.Cancel();
			var downloaderService = AvaloniaLocator.CurrentMutable.GetService<DownloaderService>();
			downloaderService?.OnStopDownload();

			if (errorType == ErrorType.Fatal)
			{
				isFatallyStoppedDownloaderService = true;
				Program.Logger.Warning("isFatallyStoppedDownloaderService = true");
			}

			Error = ex;
			ErrorOccured?.Invoke(msg, ex, errorType);
		}

		/// <summary>
		/// Waits for any running download task, normally one just cancelled, before making a new
		/// token source, so the old run never sees the new token. Returns false once a fatal error
		/// has latched.
		/// </summary>
		private async Task<bool> TryResumeDownloaderService(DownloaderService downloaderService)
		{
			if (!isFatallyStoppedDownloaderService)
			{
				if (downloaderService.FilesDownloader.DownloadTask != null)
				{
					await downloaderService.FilesDownloader.DownloadTask;
				}

				logger.Info("TryResumeDownloaderService: create CancellationTokenSource");
				downloaderCancellationTokenSource = new CancellationTokenSource();
				return true;
			}

			logger.Warning("TryResumeDownloaderService: isFatallyStoppedDownloaderService == true");
			return false;
		}

		/// <summary>
		/// Availability starts the full update flow on a pool thread; maintenance cancels
		/// downloading through a non-fatal error.
		/// </summary>
		private void OnMaintanceChanged(bool isMaintance, ServerStatusManager serverStatusManager,
			DownloaderService downloaderService, IClassicDesktopStyleApplicationLifetime lifetime)
		{
			if (!isMaintance)
			{
				logger.Info($"Server status = {serverStatusManager.Status}: Available. Starting download.");

				// ReSharper disable once AsyncVoidLambda
				Task.Run(async () =>
				{
					if (!await TryResumeDownloaderService(downloaderService))
						return;

					// Получаем актуальный конфиг нового сервера
					try
					{
						// The config is fetched again because the server that just became
						// available may serve a different config.
						CurrentConfig = await TryDownloadRemoteConfigAndMergeWith(localConfiguration);
					}
					catch (ConfigServerError e)
					{
						OnError("Config Server is not reachable.", e, ErrorType.Fatal);
						return;
					}

					// Теперь передаём его в обработчик статуса сервера
					serverStatusManager.Configuration = CurrentConfig;

					// Тесты показали, что наличие прав на папку можно проверить через создание в ней файла.
					// Однако при автообновлении может отсутствовать файл с правами, хотя сама папка-то писабельная.
					// Поэтому сначала проверяем вот так.
					// При этом прав внутри папки может и не быть! Но будем надеяться, что на папке-то они есть в любом случае :)
					var analytics = AvaloniaLocator.Current.GetService<AnalyticsService>();
					// Any failure here, including the elevated helper, marks a restart as
					// required, raises a fatal NoPermissionError and flushes analytics before
					// stopping.
					try
					{
						if (!PermissionHelper.HasFullPermission(Environment.CurrentDirectory))
						{
							analytics.TryReport("permission_ask");
							try
							{
								logger.Info("No permission. Trying to write permission.");
								PermissionHelper.WriteFullPermission(Environment.CurrentDirectory);
								logger.Info("Permission granted.");
								analytics.TryReport("permission_ok");
							}
							catch (Exception e)
							{
								logger.Info("Filed to write permission.");
								logger.Trace(e);
								logger.Info("Starting permission helper.");
								await Program.StartAsAdminToWritePermissionAndWait(Environment.CurrentDirectory, 4000);
								logger.Info("Permission granted.");
								analytics.TryReport("permission_ok");
							}
						}
						else
							logger.Info("Permission is ok.");
					}
					catch (Exception e)
					{
						logger.Error("Failed to get permission.", e);
						OnRestartRequired();
						OnError(string.Empty, new NoPermissionError(string.Empty, e), ErrorType.Fatal);
						analytics.TryReport("permission_declined");
						await analytics.FinishAsync();
						return;
					}

					// Logs the machine's IP for debugging before any download starts.
					await WebUtils.DebugDumpMyIp(logger);

					// An empty or missing updater directory counts as a first update below, since
					// All over no files is true; a directory holding only the local hash map file
					// counts too.
					string updaterDir = CurrentConfig.GetValue<string>("downloader:updater-directory", string.Empty);

					// ПЕРВОЕ ПОЛУЧЕНИЕ ОБНОВЛЯЛКИ (по наличию обычных файлов, вроде LocalHashMap, считаем что обновлялка уже есть)

					// (а) мы разрешили обновлять обновлятор
					// (б) если не первый запуск, то мы уже не первый раз сейчас запускаем обновление обновлятора
					// Иначе пытаемся скачать обновление штатным образом, проверяем, есть ли обновления - если нет, вообще не басуем..
					bool firstLauncherUpdate = !Directory.Exists(updaterDir) ||
					                           Directory.EnumerateFiles(updaterDir).All(x =>
						                           x.EndsWith(DownloaderService.LocalHashMapFilename));

					// The token is assigned before Clear and before any Start, so a later OnError
					// cancel reaches this run.
					downloaderService.AssignDownloadCancellationToken(downloaderCancellationTokenSource.Token);
					downloaderService.Clear();

					// Defaults to true, so a failed or skipped hash check falls through to the
					// regular updater download.
					bool launcherUpdateIsRequired = true;
					if (firstLauncherUpdate)
					{
						// Compares files in the current directory against launcher-hash.map at the
						// updater files URL, without local hashing of the updater directory.
						try
						{
							// Файлы настоящей обновлялки будут НЕ хеширую проверяться AnyUpdate
							// Обновление скачается рассинхронизировано с локальным состоянием. Потом будет исправлено обычным образом обновлёнными ресурсами.
							// (Даже если файлы не обновятся => ничего хорошего не выйдет. Что делать дальше - нужно подумать.)
							launcherUpdateIsRequired = await downloaderService.FilesDownloader.AnyUpdate(
								Directory.GetCurrentDirectory(),
								"launcher-hash.map",
								CurrentConfig.GetValue("config-service:updater_files.url", string.Empty));
							if (launcherUpdateIsRequired)
							{
								logger.Info("Have updates when firstLauncherUpdate");
							}
							else
							{
								logger.Info("No updates when firstLauncherUpdate");
							}
						}
						catch (Exception e)
						{
							logger.Error("Failed to check local launcher files hash. Trying to download launcher update regular way.", e);
						}
					}

					if (launcherUpdateIsRequired)
					{
						logger.Info("InitUpdaterDownload");

						// Мы просто инициализируем загрузку, дальше можно использовать как обычно
						try
						{
							// If initialization throws, the flow ends here without raising an
							// error. Afterwards TotalBytes of 0 means every updater file is
							// current, so no self update is needed.
							await downloaderService.InitUpdaterDownload(updaterDir,
								CurrentConfig.GetValue("config-service:updater_files.url", string.Empty));
							launcherUpdateIsRequired = downloaderService.FilesDownloader.TotalBytes > 0;
						}
						catch
						{
							// Если это не получилось - то смысла продолжать нет
							return;
						}
					}
					
					// ПРИ ОБНОВЛЯЛКЕ ИЗ АРХИВА (мне не нужны многократные обновления при изменении подхода к обновлению.. )
					bool isTester = CurrentConfig.GetValue("tester",false);
					// Testers skip the self update even when updater files changed.
					if (launcherUpdateIsRequired && !isTester)
					{
						// Обновлятор лаунчера скачивается сейчас, то - не даём ему стартануть.
						// Пользователь увидит кнопку Restart после того, как всё скачается.
						// (Либо она не появится в случае "бесшовного" перезапуска :).)
						IsRestartRequired = true;

						// Скачиваем последние файлы обновлятора
						try
						{
							logger.Info("Downloading updater self update");

							// The download task is awaited so the flow continues only after the
							// updater files are written.
							await downloaderService.Start();
							await downloaderService.FilesDownloader.DownloadTask;

							// Нужно ли перезапускать обновлятор?
							logger.Info("downloaderService.FilesDownloader.AnyFileChanged = " +
							                  downloaderService.FilesDownloader.AnyFileChanged);

							// Changed files mean a new build; AutoClose is set before the copy
							// helper starts and the app shuts down.
							if (downloaderService.FilesDownloader.AnyFileChanged)
							{
								analytics.TryReport("updater_download_finish");
								await analytics.FinishAsync();

								// Перезаписываем собственный exe-файл и запускаем себя
								AutoClose = true;
								LaunchSelfUpdateFrom(updaterDir);
								lifetime.Shutdown();
								return;
							}
							else
							{
								logger.Error("Unexpected AnyFileChanged == false after download launcher update");
								// Clearing keeps the updater download from mixing with the client
								// download queued below.
								downloaderService.Clear();
							}
						}
						catch (Exception e)
						{
							// Fatal, so later OnError calls are ignored and the download cannot be
							// resumed without a restart.
							logger.Error("Failed to download launcher update.", e);
							OnError("Failed to download launcher update. Please send error report and restart launcher.",
								new DownloadInitError(e), ErrorType.Fatal);

							// Без перезапуска лаунчера дальнейшие пункты меню будут кидать исключения.
							return;
						}
					}
					else
					{
						// Если обновлялка не обновлялась, то про неё больше можно не думать.
						downloaderService.Clear();
					}

					// Если есть новый файл обновлятора - то после закрытия вызываем обновлятор
					// На случай, если не обновлятор качался в updaterDir,
					// если обновления самого обновлятора не предусмотрены
					string newLauncherPath = Path.Combine(updaterDir, Program.ExecutableName);
					bool newLauncherExecutable =
						File.Exists(newLauncherPath) && VersionAt(newLauncherPath).CompareTo(MyVersion()) > 0;
					if (newLauncherExecutable && !isTester)
					{
						logger.Info(
							$"Newer version of executable found at {updaterDir} ({VersionAt(newLauncherPath)} > {MyVersion()})");
						logger.Info("Will self update on exit");

						// The copy helper runs on exit rather than now, and the fatal error stops
						// the client download.
						lifetime.Exit += (s, e) => LaunchSelfUpdateFrom(updaterDir);
						IsRestartRequired = true;
						OnError("New version exists", new NewerExecutableFoundError("New version exists"),
							ErrorType.Fatal);
						return;
					}

					logger.Info("Skipping self update");

					// Скачиваем всё остальное
					try
					{
						// If this throws, the flow ends silently and nothing is started.
						await downloaderService.TryInitClientAndBundlesDownload(
							CurrentConfig.GetValue("config-service:download_order.url", string.Empty),
							CurrentConfig.GetValue("config-service:client_files.url", string.Empty),
							CurrentConfig.GetValue("downloader:client-directory", "Downloads"),
							CurrentConfig.GetValue("config-service:bundles.url", string.Empty),
							CurrentConfig.GetValue("downloader:bundles-directory", "Downloads/RAMPressure_Data/DataSync")
						);
					}
					catch
					{
						return;
					}

					// Handlers are removed before being added, so repeated availability events
					// never double-report durations.
					downloaderService.FilesDownloader.CriticalOrderFinished -= OnCriticalOrderFinished;
					downloaderService.FilesDownloader.AllFilesFinished -= OnAllFilesFinished;
					// Timing and reporting start only when there is something to download; Start
					// below is called either way.
					if (downloaderService.FilesDownloader.TotalBytes > 0)
					{
						analytics.TryReport("critical_download_start");

						downloadStart = DateTime.UtcNow;
						downloaderService.FilesDownloader.CriticalOrderFinished += OnCriticalOrderFinished;
						downloaderService.FilesDownloader.AllFilesFinished += OnAllFilesFinished;
					}

					await downloaderService.Start();
				});
			}
			else
			{
				logger.Info($"Server status = {serverStatusManager.Status}: Not available. Stopping download.");
				// Non-fatal, so a later return to availability can resume through
				// TryResumeDownloaderService.
				OnError("", new MaintenanceException(), ErrorType.StatusServerMaintenance);
			}
		}

		/// <summary>
		/// A file-scheme URI is used as given; otherwise the port and the event path are appended
		/// to protocol and host. Errors are logged and swallowed, so the launcher runs on without
		/// analytics.
		/// </summary>
		private async Task TryInitializeAnalyticsService(AnalyticsService service, string protocol, string host,
			string port)
		{
			try
			{
				// Делаем локальное (в случае ошибки) хранилище
				var analyticsAddress = new Uri(protocol + "://" + host);
				if (!analyticsAddress.IsFile)
					analyticsAddress = new Uri(protocol + "://" + host + ":" + port + "/loggerservice/user/1.0/event/custom/create");

				await service.Initialize(analyticsAddress);
			}
			catch (Exception e)
			{
				logger.Error("Failed to initialize analytics service.", e);
			}
		}

		/// <summary>
		/// Set from UtcNow when a download with bytes starts; both finish handlers measure their
		/// durations from it.
		/// </summary>
		private DateTime downloadStart;

		/// <summary>
		/// Reporting is pushed to a pool thread so the downloader's event returns at once.
		/// </summary>
		private void OnCriticalOrderFinished()
		{
			// ReSharper disable once AsyncVoidLambda
			Task.Run(() =>
			{
				var time = DateTime.UtcNow - downloadStart;
				var analytics = AvaloniaLocator.Current.GetService<AnalyticsService>();
				analytics.TryReportWithDuration("critical_download_finish", time);
			});
		}

		/// <summary>
		/// Same pattern as OnCriticalOrderFinished, measured from the same downloadStart.
		/// </summary>
		private void OnAllFilesFinished()
		{
			// ReSharper disable once AsyncVoidLambda
			Task.Run(() =>
			{
				var time = DateTime.UtcNow - downloadStart;
				var analytics = AvaloniaLocator.Current.GetService<AnalyticsService>();
				analytics.TryReportWithDuration("full_download_finish", time);
			});
		}

		/// <summary>
		/// Получить файлик конфигурации с сервера и вмержить его с текущим.
		/// </summary>
		/// <exception cref="ConfigServerError">Failed to get remote config from server after 5 retries.</exception>
		private async Task<IConfiguration> TryDownloadRemoteConfigAndMergeWith(IConfiguration configuration)
		{
			// Both keys come from the given config; the remote config is appended after it when
			// merging.
			string environment = configuration.GetValue("environment", string.Empty);
			string configServiceUrl = configuration.GetValue("config-service-url", string.Empty);

			var remoteConfig = await TryDownloadRemoteConfigAsync(configServiceUrl, environment);

			return new ConfigurationBuilder(logger).AppendConfiguration(configuration)
				.AppendConfiguration(remoteConfig).BuildConfiguration();
		}

		/// <exception cref="ConfigServerError">Failed to get remote config from server after 5 retries.</exception>
		private async Task<IConfiguration> TryDownloadRemoteConfigAsync(string configServiceUrl,
			string environment)
		{
			// A missing environment or URL returns null at once, with no retries and no exception.
			if (string.IsNullOrEmpty(environment))
			{
				logger.Warning("Failed to read remote config: environment not specified.");
				return null;
			}

			if (string.IsNullOrEmpty(configServiceUrl))
			{
				logger.Warning("Failed to read remote config: config-service-url not specified.");
				return null;
			}

			// Five attempts with four 5000 ms pauses; the fifth failure logs an error and throws
			// ConfigServerError.
			for (int tryNumber = 1; tryNumber <= 5; tryNumber++)
			{
				try
				{
					// The env_name parameter in the URL is replaced with the environment before
					// each request.
					var configServiceUri = new Uri(UrlHelper.ReplaceParameter(configServiceUrl, "env_name", environment));
					var json = await WebUtils.DownloadStringAsync(configServiceUri);

					// Добавляем ссылку на список файлов для скачки лаунчера
					var remoteConfig = new ConfigService(json, logger, "config-service:");

					var updaterFilesUrl = remoteConfig.GetValue<string>("config-service:updater_files.url", "");
					// TrimEnd avoids a double slash: an updater URL ending in "/" and one without
					// give the same path. An empty updater URL yields
					// "/LauncherData/criticalFiles.txt".
					var downloadOrderUrl = updaterFilesUrl.TrimEnd('/') + "/LauncherData/" + "criticalFiles.txt";

					return new ConfigurationBuilder(logger)
						.AppendConfiguration(remoteConfig)
						.AppendValue("config-service:download_order.url", downloadOrderUrl)
						.Log(LogLevel.Debug, "remote config")
						.BuildConfiguration();
				}
				catch (Exception e)
				{
					var message =
						$"Failed to read remote config from \"{configServiceUrl}\" and environment \"{environment}\".";
					if (tryNumber == 5)
					{
						logger.Error(message, e);
						throw new ConfigServerError(e);
					}

					logger.Warning(message, e);
					await Task.Delay(5000);
				}
			}

			// Not reached: each pass either returns or, on the fifth attempt, throws.
			return null;
		}

		/// <summary>
		/// Starts the copy helper with this process's arguments minus the executable path, flushes
		/// the log and keeps a copy of it. It does not shut down; callers either call Shutdown or
		/// run it from the Exit event.
		/// </summary>
		private void LaunchSelfUpdateFrom(string directory)
		{
			logger.Info("Self updating");

			string executablePath = Path.Combine(directory, Program.ExecutableName);
			var p = SelfUpdateHelper.StartCopyProcess(executablePath, Directory.GetCurrentDirectory(),
				Environment.GetCommandLineArgs().Skip(1));
			logger.Info($"Started {p.Id} {p.StartInfo.FileName} {p.StartInfo.Arguments}. Shutting down.");

			//Flush the log file
			// ReSharper disable once MethodSupportsCancellation
			logger.Finish().Wait();

			//Copy log file
			var oldPath = Program.LogPath.Replace(".log", "-prev.log");
			try
			{
				File.Copy(Program.LogPath, oldPath, true);
			}
			catch
			{
				// Не доверяю себе - вдруг на маке/линуксе не работает блокировка
			}
		}

		private static Version MyVersion() => VersionAt(Process.GetCurrentProcess().MainModule.FileName);

		/// <summary>
		/// new Version throws if the fallback file also has no parseable FileVersion.
		/// </summary>
		private static Version VersionAt(string filePath)
		{
			var fileVersionInfo = FileVersionInfo.GetVersionInfo(filePath);
			// Outside Windows the apphost has no version resource; the assembly beside it has.
			if (fileVersionInfo.FileVersion == null)
				fileVersionInfo = FileVersionInfo.GetVersionInfo(Path.ChangeExtension(filePath, ".dll"));
			return new Version(fileVersionInfo.FileVersion);
		}

		/// <summary>
		/// Sets the flag first, so RestartRequiredNow handlers already see IsRestartRequired as
		/// true.
		/// </summary>
		public static void OnRestartRequired()
		{
			IsRestartRequired = true;
			RestartRequiredNow?.Invoke();
		}

		#region SubmitAnalyticsQueue On Exit

		/// <summary>
		/// Blocks application exit until queued analytics are sent, and only when the service was
		/// initialized.
		/// </summary>
		private void SubmitAnalyticsQueue(object sender, ControlledApplicationLifetimeExitEventArgs e)
		{
			logger.Info("SubmitAnalyticsQueue");
			var analyticsService = AvaloniaLocator.Current.GetService<AnalyticsService>();
			if (analyticsService.IsInitialized)
			{
				Task.Run(() => analyticsService.FinishAsync()).GetAwaiter().GetResult();
			}
		}

		#endregion
	}
}
