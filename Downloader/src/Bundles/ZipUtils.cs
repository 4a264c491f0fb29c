/*
 * Builds zip archives entirely in memory, either from files on disk or from another memory stream,
 * returning a memory stream that holds the finished archive. Each archive is disposed before
 * returning so its central directory is written, while leaveOpen keeps the returned stream usable.
 * The returned stream is positioned at its end, so callers must rewind it before reading or
 * sending it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace Downloader.Bundles
{
    public static class ZipUtils
    {
        /// <summary>
        /// The replacer maps each disk path to its entry name, for example stripping a base folder;
        /// the default FileShare.ReadWrite lets files still open for writing elsewhere be read.
        /// </summary>
        public static async Task<MemoryStream> ReadFilesAndZipInMemory(string[] fileNames, Func<string, string> fileNameReplacerInArchive,
                                                                       FileShare fileShare = FileShare.ReadWrite, CompressionLevel compressionLevel = CompressionLevel.Fastest)
        {
            var memoryStream = new MemoryStream();

            using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var fileName in fileNames)
                {
                    var fileInArchive = archive.CreateEntry(fileNameReplacerInArchive(fileName), compressionLevel);

                    using (var fileInArchiveStream = fileInArchive.Open())
                    using (var inputFileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, fileShare))
                    {
                        await inputFileStream.CopyToAsync(fileInArchiveStream);
                    }
                }
            }

            return memoryStream;
        }

        public static async Task<MemoryStream> ReadMemoryStreamAndZipInMemory(MemoryStream inputMemoryStream, string nameInArchive,
                                                                              CompressionLevel compressionLevel = CompressionLevel.Fastest)
        {
            var zipMemoryStream = new MemoryStream();

            using (var archive = new ZipArchive(zipMemoryStream, ZipArchiveMode.Create, leaveOpen: true))
            {
                var fileInArchive = archive.CreateEntry(nameInArchive, compressionLevel);

                using (var fileInArchiveStream = fileInArchive.Open())
                {
                    // Copies from the input stream's current position, so an input left at its end
                    // gives an empty entry.
                    await inputMemoryStream.CopyToAsync(fileInArchiveStream);
                }
            }

            return zipMemoryStream;
        }
    }
}
