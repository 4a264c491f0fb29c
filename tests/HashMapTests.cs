/*
 * Builds a local and a remote hash map over a temp folder. It checks that CompareHashMaps gives
 * every file the status its map entries and disk state call for.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Downloader.Bundles;
using Downloader.Bundles.Data;
using Xunit;

namespace ZentaTro.Tests
{
    public class HashMapTests
    {
        [Fact]
        public void CompareHashMapsGivesEachStatus()
        {
            var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(directory);
            foreach (var name in new[] { "valid.txt", "outdated.txt", "unknown.txt", "deleted.txt" })
                File.WriteAllText(Path.Combine(directory, name), "abc");
            var hash = HashMapTool.CalculateHash(Path.Combine(directory, "valid.txt"));

            // The third field is the hash and the fourth the size, 3 for "abc". The second field
            // is the path the statuses are keyed by.
            var local = $"valid.txt,valid.txt,{hash},3\noutdated.txt,outdated.txt,{hash},3\ndeleted.txt,deleted.txt,{hash},3\nlost.txt,lost.txt,{hash},3\n";
            var remote = $"// comment\nvalid.txt,valid.txt,{hash},3\noutdated.txt,outdated.txt,00000000,3\nunknown.txt,unknown.txt,{hash},3\n" +
                         $"missing.txt,missing.txt,{hash},3\nlost.txt,lost.txt,{hash},3\nout.txt,../out.txt,{hash},3\n";

            var statuses = HashMapTool.CompareHashMaps(directory, local, remote, CancellationToken.None)
                .ToDictionary(x => x.path, x => x.status);

            // A file listed in both maps with a matching hash and present on disk is ValidInLocal.
            // A differing remote hash makes it Outdated.
            Assert.Equal(FileStatus.ValidInLocal, statuses["valid.txt"]);
            Assert.Equal(FileStatus.Outdated, statuses["outdated.txt"]);
            // unknown.txt is listed only remotely but exists on disk. missing.txt is listed only
            // remotely and is absent. lost.txt is listed in both maps but is absent on disk.
            Assert.Equal(FileStatus.UnknownInLocal, statuses["unknown.txt"]);
            Assert.Equal(FileStatus.Missing, statuses["missing.txt"]);
            Assert.Equal(FileStatus.Missing, statuses["lost.txt"]);
            // A file listed only in the local map is DeletedOnHost, and a path that climbs out of
            // the folder is dropped.
            Assert.Equal(FileStatus.DeletedOnHost, statuses["deleted.txt"]);
            Assert.False(statuses.ContainsKey("../out.txt"));
            // CalculateHash returns 8 characters.
            Assert.Equal(8, hash.Length);
        }
    }
}
