/*
 * Checks that SelfUpdateHelper.CopyFilesOrRollback replaces an older copy in the target folder
 * with the test assembly. It also checks that no LauncherBackup folder is left after a successful
 * copy.
 */
using System;
using System.IO;
using Downloader.Logging;
using Xunit;
using ZentaTro.Scripts;

namespace ZentaTro.Tests
{
    public class SelfUpdateTests
    {
        [Fact]
        public void CopyReplacesTheOlderFileAndDeletesTheBackup()
        {
            var source = typeof(SelfUpdateTests).Assembly.Location;
            var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(target);
            var targetFile = Path.Combine(target, Path.GetFileName(source));
            // The target starts with an older file under the same name as the test assembly.
            File.WriteAllText(targetFile, "older");

            SelfUpdateHelper.CopyFilesOrRollback(target, new ConsoleLogger(), f => f != source);

            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(targetFile));
            // After success, the backup folder is removed.
            Assert.False(Directory.Exists(Path.Combine(target, "LauncherBackup")));
        }
    }
}
