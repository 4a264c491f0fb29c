/*
 * Supports a two-step self update by starting processes with rewritten command lines and copying
 * the running program's files into another directory. StartCopyProcess launches a program with
 * "-copy" pointing at a target directory, StartLauncherProcess relaunches one with "-copy"
 * removed, and both set "-wait" to the current process id. CopyFilesOrRollback moves each file it
 * will overwrite into a LauncherBackup folder, copies the new file in, restores the backups if any
 * step throws, and then deletes the backup folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Downloader.Logging;

namespace ZentaTro.Scripts
{
    public static class SelfUpdateHelper
    {
        /// <summary>
        /// Arguments starting with '-' stay bare so flags can be found by IndexOf in the callers;
        /// any other value is wrapped in double quotes. The string must not be empty.
        /// </summary>
        public static string Quotify(string path) =>
            path[0] == '-' ? path : $"\"{path}\"";

        public static Process StartCopyProcess(string path, string copyDir, IEnumerable<string> args)
        {
            var list = args.Select(Quotify).ToList();
            var copyIndex = list.IndexOf("-copy");
            // An existing "-copy" value is replaced; with no flag, or with "-copy" as the last
            // argument, a new pair is appended. Example: ["-copy", "old"] becomes ["-copy",
            // "\"new\""].
            if (copyIndex != -1 && copyIndex + 1 < list.Count)
                list[copyIndex + 1] = Quotify(copyDir);
            else
                list.AddRange(new[] {"-copy", Quotify(copyDir)});
            
            AddWaitForMeArgument(list);

            // A downloaded file carries no exec bit outside Windows.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);

            var process = new Process();
            process.StartInfo.FileName = Path.GetFullPath(path);
            process.StartInfo.WorkingDirectory = Path.GetDirectoryName(path);
            process.StartInfo.Arguments = string.Join(" ", list);
            // The program is started by path without waiting for it; the caller gets the Process
            // to track it.
            process.StartInfo.UseShellExecute = true;
            process.Start();
            return process;
        }

        public static Process StartLauncherProcess(string path, IEnumerable<string> args, ILogger logger)
        {
            var list = args.Select(Quotify).ToList();
            var copyIndex = list.IndexOf("-copy");
            // Removes the value first, then the flag, so the flag's index stays valid.
            if (copyIndex != -1)
            {
                list.RemoveAt(copyIndex+1);
                list.RemoveAt(copyIndex);
            }

            AddWaitForMeArgument(list);

            logger.Info($"Starting '{path} {string.Join(" ", list)}'");
            var process = new Process();
            process.StartInfo.FileName = Path.GetFullPath(path);
            process.StartInfo.WorkingDirectory = Path.GetDirectoryName(path);
            process.StartInfo.Arguments = string.Join(" ", list);
            process.StartInfo.UseShellExecute = true;
            process.Start();
            return process;
        }

        public static void CopyFilesOrRollback(string targetDir, ILogger logger, Func<string, bool> except)
        {
            // Made absolute so the comparison with the running directory below is on full paths.
            targetDir = Path.GetFullPath(targetDir);
            var thisDir = AppContext.BaseDirectory;
            var backupDir = Path.Combine(targetDir, "LauncherBackup");

            // Copying into the running program's own directory would move its files into the
            // backup and copy them onto themselves, so it is refused.
            if (Path.TrimEndingDirectorySeparator(targetDir) == Path.TrimEndingDirectorySeparator(thisDir))
            {
                Console.WriteLine("Copy failed: copy path targets me.");
                return;
            }

            try
            {
                var filesToCopy = Directory.GetFiles(thisDir, "*.*", SearchOption.AllDirectories)
                    .Where(f => !except(f))
                    .ToArray();

                logger.Info($"Copy started {filesToCopy.Count()} files.");
                foreach (var file in filesToCopy)
                {
                    // rel is the part under the running directory, e.g. base "app/" and file
                    // "app/lib/x.dll" give "lib/x.dll", mirrored under targetDir and backupDir.
                    var rel = file.Replace(thisDir, "");
                    var target = Path.Combine(targetDir, rel);
                    var backup = Path.Combine(backupDir, rel);

                    // Moving the old file out both keeps it for rollback and frees the name, since
                    // File.Copy without overwrite throws on an existing target.
                    if (File.Exists(target))
                    {
                        CreateFileDirectoryIfNotExist(backup, logger);
                        logger.Trace($"Backup {rel}");
                        File.Move(target, backup);
                    }


                    CreateFileDirectoryIfNotExist(target, logger);
                    logger.Trace($"Copy {rel}");
                    File.Copy(file, target);
                }
                logger.Info($"Copy finished {filesToCopy.Count()} files.");
            }
            catch (Exception e)
            {
                try
                {
                    logger.Critical("Failed to copy file. Rolling back changes.", e);
                    // Only files that had a backup are restored; a newly copied file with no old
                    // counterpart stays in the target.
                    var backupFiles = Directory.GetFiles(backupDir, "*.*", SearchOption.AllDirectories);
                    foreach (var backupFile in backupFiles)
                    {
                        var rel = Path.GetRelativePath(backupDir, backupFile);
                        var target = Path.Combine(targetDir, rel);
                        if (File.Exists(target))
                        {
                            logger.Trace($"Delete {rel}");
                            File.Delete(target);
                        }

                        CreateFileDirectoryIfNotExist(target, logger);
                        logger.Trace($"Restore {rel}");
                        File.Move(backupFile, target);
                    }

                    logger.Info($"Rollback finished {backupFiles.Length} files.");
                }
                catch (Exception e2)
                {
                    logger.Critical("Rollback failed.", e2);
                    // Returning here leaves the backup folder in place so the old files are not
                    // lost.
                    return;
                }
            }

            // Reached after a full copy or a finished rollback; either way the backups are no
            // longer needed.
            if (Directory.Exists(backupDir))
            {
                logger.Info($"Delete backup dir '{backupDir}'.");
                Directory.Delete(backupDir, true);
            }
        }

        private static void CreateFileDirectoryIfNotExist(string path, ILogger logger)
        {
            var dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir))
            {
                logger.Trace($"Create directory {dir}");
                Directory.CreateDirectory(dir);
            }
        }

        /// <summary>
        /// Replaces the value after an existing "-wait" with this process id, or appends "-wait
        /// &lt;id&gt;", so the started program receives this process's id.
        /// </summary>
        private static void AddWaitForMeArgument(List<string> argsList)
        {
            int id = Process.GetCurrentProcess().Id;
            var waitIndex = argsList.IndexOf("-wait");
            if (waitIndex != -1)
                argsList[waitIndex + 1] = $"{id}";
            else
                argsList.AddRange(new[] {"-wait", $"{id}"});
        }
    }
}
