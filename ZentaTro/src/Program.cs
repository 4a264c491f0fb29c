/*
 * Launcher entry point: it reads command-line switches and sets up logging. It then either writes
 * directory permissions, defers to a copy already running from the same file, copies itself over
 * another install and restarts there, or opens the Avalonia desktop app. Main works through these
 * steps in a fixed order, and each branch that leaves early calls Logger.Finish().Wait() first.
 * StartAsAdminToWritePermissionAndWait relaunches this same executable with -write-permission, so
 * that child process runs Main's permission branch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using DynamicData;
using ReactiveUI;
using Downloader;
using Downloader.Logging;
using ZentaTro.Scripts;
using ZentaTro.Scripts.Downloader;

namespace ZentaTro
{
    class Program
    {
        public static ILogger Logger { get; private set; }
        /// <summary>
        /// File name only, without directory, of the running executable; used to find the
        /// parent-directory copy and to build the restart path.
        /// </summary>
        public static string ExecutableName => Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
        public static Version Version => typeof(App).Assembly.GetName().Version;
        public static string LogPath { get; private set; }

        public static void Main(string[] args)
        {
            // Setting the current directory to the executable's folder makes the relative log
            // path, the "../" check and the Environment.CurrentDirectory fallback all resolve
            // against the install directory.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            if (args.Contains("-write-permission"))
            {
                // The permission-writing run gets its own log file, separate from the normal
                // launcher.log, although both run from the same directory.
                LogPath = "launcher-permission.log";
            }
            else
            {
                LogPath = "launcher.log";
            }

            var logLevel = LogLevel.Info;
            // A missing switch makes this 0, which fails the check below. For example,
            // ["-log-level", "Debug"] gives 1, which is less than the length 2, so "Debug" is
            // parsed; a value that does not parse leaves Info.
            var logLevelIndexPlusOne = args.IndexOf("-log-level") + 1;

            if (0 < logLevelIndexPlusOne && logLevelIndexPlusOne < args.Length)
            {
                var logLevelString = args[logLevelIndexPlusOne];
                if (Enum.TryParse<LogLevel>(logLevelString, out var parsedLogLevel))
                    logLevel = parsedLogLevel;
            }

            Logger = InitLogger(LogPath, logLevel);

            Logger.Info($"Version: {Version}");
            Logger.Info($"Base directory: '{Directory.GetCurrentDirectory()}'");


            bool waitForDebugger = args.Contains("-debugger");
            if (waitForDebugger)
            {
                Logger.Warning($"Waiting for attached debugger...");
                // Polls every 100 ms and blocks with no timeout until a debugger attaches.
                while (!Debugger.IsAttached)
                {
                    Task.Delay(100).Wait();
                }
                Logger.Info("Debugger attached. Let's go!");
            }

            bool wait = args.Contains("-wait");
            if (wait)
            {
                var waitIndex = Array.IndexOf(args, "-wait");

                // The process id must follow -wait. For ["-wait"] the index 0 is >= Length - 1 =
                // 0, so there is nothing to parse and the launcher exits.
                if (waitIndex >= args.Length - 1)
                {
                    Logger.Critical("Wait process id not specified.");
                    Logger.Finish().Wait();
                    return;
                }
                else
                {
                    bool success = Int32.TryParse(args[waitIndex + 1], out int id);
                    if (success)
                    {
                        // GetProcessById throws when no process has that id. The empty catch
                        // treats that as nothing to wait for and carries on startup.
                        try
                        {
                            var process = Process.GetProcessById(id);
                            Logger.Warning($"Waiting process {id}");
                            process.WaitForExit();
                            Logger.Info($"Process {id} finished");
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        Logger.Critical("Wait process id must be a number.");
                        Logger.Finish().Wait();
                        return;
                    }
                }
            }

            bool writePermission = args.Contains("-write-permission");
            if (writePermission)
            {
                var winPermissionIndex = args.IndexOf("-write-permission");
                var winPermissionPlusOne = winPermissionIndex + 1;
                // The next argument is taken as the directory only if it doesn't start with '-'.
                // So "-write-permission -copy X" falls back to the current directory.
                bool hasDirectoryArgument = winPermissionPlusOne < args.Length && !args[winPermissionPlusOne].StartsWith('-');
                var dir = !hasDirectoryArgument ? Environment.CurrentDirectory : args[winPermissionPlusOne];

                try
                {
                    Logger.Info($"Writing permission for '{dir}'");
                    PermissionHelper.WriteFullPermission(dir);
                    Logger.Info($"OK");
                }
                catch (Exception e)
                {
                    Logger.Error($"Failed", e);
                }

                // With -copy also given, execution continues past the permission write into the
                // self-update path below.
                if (!args.Contains("-copy"))
                {
                    // -write-permission only down there:
                    Logger.Finish().Wait();
                    return;
                }
            }
            
            // Only processes whose main module has this exact file path count, so launchers
            // installed in other folders don't block this one.
            var processes = FindOtherInstancesInSameDirectory(Process.GetCurrentProcess());
            // The result is a lazy query: Any() and the foreach each enumerate it again,
            // re-reading the process list.
            if (processes.Any())
            {
                // No exit code, since everything is all right.
                Logger.Critical("Another instance of launcher started. Exiting.");
                foreach (var process in processes)
                {
                    // Show window if it's hidden
                    if (process.MainWindowHandle != IntPtr.Zero)
                    {
                        UnmanagedMethods.ShowWindow(process.MainWindowHandle,
                            UnmanagedMethods.ShowWindowCommand.Normal);
                    }
                }

                Logger.Finish().Wait();
            }
            else
            {
                if (args.Contains("-copy"))
                {
                    Logger.Info("-copy specified. Starting self-update.");

                    var copyOptionIndex = Array.IndexOf(args, "-copy");

                    // Same rule as for -wait: for "-copy" as the last argument, there is no path
                    // to read.
                    if (copyOptionIndex >= args.Length - 1)
                    {
                        Logger.Critical("Copy path not specified.");
                        Logger.Finish().Wait();
                    }
                    else
                    {
                        string copyDir = args[copyOptionIndex + 1];

                        DoSelfUpdateCopyAndRun(copyDir, args);
                    }
                }
                else if (File.Exists($"../{ExecutableName}"))
                {
                    Logger.Info($"{ExecutableName} exists in parent directory. Starting self-update.");
                    string appBase = "..";

                    DoSelfUpdateCopyAndRun(appBase, args);
                }
                else
                {
                    var builder = BuildAvaloniaApp();
                    builder.StartWithClassicDesktopLifetime(args);
                }
            }
        }

        private static void DoSelfUpdateCopyAndRun(string copyDir, string[] args)
        {
            // The predicate matches .log files and the downloader's local hash map file by name
            // suffix, for CopyFilesOrRollback to apply while copying into copyDir.
            SelfUpdateHelper.CopyFilesOrRollback(copyDir, Logger, f => f.EndsWith(".log") || f.EndsWith(DownloaderService.LocalHashMapFilename));

            var launcherProcessFilePath = Path.Combine(copyDir, ExecutableName);

            Logger.Info("Starting process from " + launcherProcessFilePath);

            // The original arguments, including -copy and its path, are passed unchanged to the
            // started process.
            SelfUpdateHelper.StartLauncherProcess(launcherProcessFilePath, args, Logger);

            Logger.Finish().Wait();
        }

        // Avalonia configuration, don't remove; also used by visual designer.
        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToTrace();

        /// <summary>
        /// Falls back in layers: an AutoReportLogger around the file logger, then the bare file
        /// logger if that wrapper throws, then a console logger if the file logger can't be
        /// created. A failed backup is only printed and never stops logger setup.
        /// </summary>
        private static ILogger InitLogger(string path, LogLevel logLevel)
        {
            try
            {
                FileLogger.BackupFile(path);
            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed to backup log '{path}': {e.Message}");
            }
            
            try
            {
                var fileLogger = new FileLogger(path, logLevel);
                Console.WriteLine($"Log output file \"{path}\"");

                try
                {
                    return new AutoReportLogger(fileLogger);
                }
                catch (Exception e)
                {
                    fileLogger.Error("AutoReportLogger: failed to initialize.", e);
                }

                return fileLogger;
            }
            catch (Exception e)
            {
                var consoleLogger = new ConsoleLogger();
                consoleLogger.Critical($"Failed to init log at \"{path}\"", e);
                return consoleLogger;
            }
        }

        private static IEnumerable<Process> FindOtherInstancesInSameDirectory(Process process)
        {
            var processFile = process.MainModule.FileName;

            // Candidates come from the process name, then are narrowed by full module path, with
            // the current process removed last.
            return Process.GetProcessesByName(process.ProcessName)
                .Where(x =>
                {
                    // A process of another user or an elevated one denies reading its module.
                    try { return x.MainModule?.FileName == processFile; }
                    catch (System.ComponentModel.Win32Exception) { return false; }
                })
                .Where(x => x.Id != process.Id);
        }

        /// <summary>
        /// Starts this executable with the "runas" verb and -write-permission for the given
        /// directory, then waits up to timeoutMs without blocking the caller's thread. The process
        /// is returned whether or not it exited in time, so the caller can inspect HasExited or
        /// ExitCode.
        /// </summary>
        public static async Task<Process> StartAsAdminToWritePermissionAndWait(string directory, int timeoutMs = 4000)
        {
            var escapedDirectory = directory;
            // Trailing backslashes are doubled because the path is wrapped in quotes, and a
            // backslash before the closing quote would escape it. For example, one trailing
            // backslash is counted by TrimEnd as 1, so one more is appended.
            if (escapedDirectory != null && escapedDirectory.EndsWith("\\"))
            {
                escapedDirectory += new string('\\', escapedDirectory.Length - escapedDirectory.TrimEnd('\\').Length);
            }

            var process = new Process();
            process.StartInfo.FileName = Process.GetCurrentProcess().MainModule.FileName;
            process.StartInfo.Arguments = "-write-permission \"" + escapedDirectory + "\"";
            // UseShellExecute must be true for the Verb to take effect; "runas" asks Windows for
            // elevation.
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.Verb = "runas";
            process.Start();

            // The bool from WaitForExit is discarded; a timeout is indistinguishable here from a
            // normal exit.
            await Task.Run(() => process.WaitForExit(timeoutMs));

            return process;
        }
    }
}
