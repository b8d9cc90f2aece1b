using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using TelmeVex.Interfaces;

namespace TelmeVex.IO
{
    public static class FileDownloader
    {
        private static readonly HttpClient Client = new();

        /// <summary>
        /// Downloads url to targetPath and checks its SHA-256. A file that already has that checksum
        /// is kept with no request. On failure the result is false and no file stays at targetPath.
        /// </summary>
        public static async Task<bool> DownloadFileWithProgressAsync(string url, string targetPath, string sha256, IProgressHandler handler)
        {
            if (HasChecksum(targetPath, sha256))
                return true;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetPath))!);
            try
            {
                using HttpResponseMessage response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                if (!response.IsSuccessStatusCode)
                {
                    Program.LogWritter?.WriteLine($"Download of {url} failed: HTTP {(int)response.StatusCode}");
                }
                else
                {
                    await CopyWithProgressAsync(response, targetPath, handler);
                    if (HasChecksum(targetPath, sha256))
                        return true;
                    Program.LogWritter?.WriteLine($"Download of {url} failed: SHA-256 is not {sha256}");
                }
            }
            catch (Exception e)
            {
                Program.LogWritter?.WriteLine($"Download of {url} failed: {e.Message}");
            }
            File.Delete(targetPath);
            return false;
        }

        private static async Task CopyWithProgressAsync(HttpResponseMessage response, string targetPath, IProgressHandler handler)
        {
            long? total = response.Content.Headers.ContentLength;
            Stopwatch watch = Stopwatch.StartNew();
            byte[] buffer = new byte[81920];
            long done = 0;
            int read;
            await using Stream input = await response.Content.ReadAsStreamAsync();
            await using FileStream output = File.Create(targetPath);
            while ((read = await input.ReadAsync(buffer)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                if (total > 0)
                {
                    handler.SetProgress((int)(done * 100 / total.Value));
                    TimeSpan left = watch.Elapsed * ((double)(total.Value - done) / done);
                    handler.SetETA("ETA: " + left.ToString(@"hh\:mm\:ss"));
                }
            }
        }

        private static bool HasChecksum(string path, string sha256)
        {
            if (!File.Exists(path))
                return false;
            using FileStream stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
        }
    }
}
