/*
 * File helpers for reading sizes and text, removing paths and recognising disk-full errors from
 * their Windows HRESULT codes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Downloader.Bundles
{
    public static class FileTool
    {
        public static long FileLength(string filePath)
        {
            // A null, empty or missing path gives 0 rather than throwing, so callers can treat "no
            // file" as "no bytes yet".
            return !string.IsNullOrEmpty(filePath) && File.Exists(filePath) ? new FileInfo(filePath).Length : 0;
        }

        public static async Task<string> ReadAllFileAsync(string path)
        {
            using (StreamReader reader = File.OpenText(path))
            {
                return await reader.ReadToEndAsync();
            }
        }

        public static void DeleteFileOrEmptyDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                // Only files count as content, so a directory that holds nothing but empty
                // subdirectories is still deleted with its whole tree.
                string[] content = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories);
                bool isDirectoryEmpty = !content.Any();

                if (isDirectoryEmpty)
                    Directory.Delete(path, true);
            }

            // File.Exists is false for directories, so this step only ever removes a regular file.
            if (File.Exists(path))
                File.Delete(path);
        }

        public static bool IsDiskFullException(Exception ex)
        {
            // Windows - ERROR_HANDLE_DISK_FULL (0x27) as HRESULT 0x80070027
            // Windows - ERROR_DISK_FULL (0x70) as HRESULT 0x80070070
            return ex.HResult == -2147024857 || ex.HResult == -2147024784;
        }
    }
}
