/*
 * Parses a download order file made of path-or-pattern, order lines and checks lookup precedence:
 * exact paths first, then wildcard patterns, then the caller's default.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Downloader.Bundles.Data;
using Downloader.Logging;
using Xunit;

namespace ZentaTro.Tests
{
    public class DownloadOrderFileTests
    {
        [Fact]
        public async Task ExactPathsWinOverWildcards()
        {
            // The comment line is skipped, so its literal text falls back to the default.
            var text = "// critical files\n" +
                       "data/level1.bin,0\n" +
                       "*.mp4,0\n" +
                       "data/*,1\n" +
                       "sounds/*.ogg,0\n" +
                       "broken.bin,x\n";
            // 5 is the order given to lines whose number does not parse, such as broken.bin,x.
            // MaxOrder therefore reports 5, although the highest explicit order is 1.
            var file = await DownloadOrderFile.ReadFromStreamAsync(new MemoryStream(Encoding.ASCII.GetBytes(text)), 5, new ConsoleLogger());

            Assert.Equal(0, file.GetOrderForFileOrDefault("data/level1.bin", 9));
            Assert.Equal(1, file.GetOrderForFileOrDefault("data/level2.bin", 9));
            Assert.Equal(0, file.GetOrderForFileOrDefault("intro.mp4", 9));
            Assert.Equal(0, file.GetOrderForFileOrDefault("sounds/a.ogg", 9));
            // No rule matches .wav, so the caller's 9 comes back.
            Assert.Equal(9, file.GetOrderForFileOrDefault("sounds/a.wav", 9));
            Assert.Equal(9, file.GetOrderForFileOrDefault("// critical files", 9));
            Assert.Equal(5, file.GetOrderForFileOrDefault("broken.bin", 9));
            Assert.Equal(5, file.MaxOrder);
        }
    }
}
