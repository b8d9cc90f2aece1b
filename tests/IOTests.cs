using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using TelmeVex.IO;

namespace TelmeVex.Tests
{
    public class IOTests
    {
        private static readonly byte[] Payload = RandomNumberGenerator.GetBytes(300_000);
        private static readonly string PayloadSha = Convert.ToHexString(SHA256.HashData(Payload)).ToLowerInvariant();

        // Serves Payload at every path until disposed.
        private static HttpListener Serve(out string url)
        {
            url = $"http://127.0.0.1:{TestEnv.FreePort()}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    context.Response.ContentLength64 = Payload.Length;
                    await context.Response.OutputStream.WriteAsync(Payload);
                    context.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public async Task Download_ReportsProgressToTheEnd_AndKeepsAMatchingFileWithNoRequest()
        {
            string target = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Downloads", "file.bin");
            var handler = new RecordingHandler();
            string url;
            using (Serve(out url))
                Assert.True(await FileDownloader.DownloadFileWithProgressAsync(url + "file.bin", target, PayloadSha.ToUpperInvariant(), handler));

            Assert.Equal(Payload, File.ReadAllBytes(target));
            Assert.Equal(100, handler.Progress.Last());
            Assert.StartsWith("ETA: ", handler.ETA);
            // The server is gone: only a file kept as it is gives true.
            Assert.True(await FileDownloader.DownloadFileWithProgressAsync(url + "file.bin", target, PayloadSha, handler));
        }

        [Fact]
        public async Task Download_WithAWrongChecksum_FailsAndLeavesNoFile()
        {
            string target = Path.Combine(Directory.CreateTempSubdirectory().FullName, "launcher.jar");
            File.WriteAllText(target, "stale");
            using (Serve(out string url))
                Assert.False(await FileDownloader.DownloadFileWithProgressAsync(url + "launcher.jar", target, "00" + PayloadSha[2..], new RecordingHandler()));
            Assert.False(File.Exists(target));
        }

        [Theory]
        [InlineData("runtime.tar.gz")]
        [InlineData("runtime.zip")]
        public void Extract_UnpacksEveryEntryWithTheRunBit_ReplacingOldFiles(string fileName)
        {
            string work = Directory.CreateTempSubdirectory().FullName;
            string source = Path.Combine(work, "jre");
            Directory.CreateDirectory(Path.Combine(source, "bin"));
            Directory.CreateDirectory(Path.Combine(source, "lib"));
            File.WriteAllText(Path.Combine(source, "bin", "java"), "#!/bin/sh\n");
            File.SetUnixFileMode(Path.Combine(source, "bin", "java"), (UnixFileMode)0b111_101_101);
            File.WriteAllText(Path.Combine(source, "lib", "modules"), "modules");
            string archive = Path.Combine(work, fileName);
            string target = Path.Combine(work, "Runtimes", "java");
            Directory.CreateDirectory(Path.Combine(target, "bin"));
            File.WriteAllText(Path.Combine(target, "bin", "java"), "old");
            var handler = new RecordingHandler();

            if (fileName.EndsWith(".zip"))
            {
                ZipFile.CreateFromDirectory(source, archive);
                ArchiveUtils.ExtractZipWithProgress(archive, target, handler);
            }
            else
            {
                using (var gzip = new GZipStream(File.Create(archive), CompressionLevel.Fastest))
                    TarFile.CreateFromDirectory(source, gzip, false);
                ArchiveUtils.ExtractTarGzWithProgress(archive, target, handler);
            }

            Assert.Equal("#!/bin/sh\n", File.ReadAllText(Path.Combine(target, "bin", "java")));
            Assert.Equal("modules", File.ReadAllText(Path.Combine(target, "lib", "modules")));
            Assert.True(File.GetUnixFileMode(Path.Combine(target, "bin", "java")).HasFlag(UnixFileMode.UserExecute));
            Assert.Equal(100, handler.Progress.Last());
        }

        [Fact]
        public void PathEquals_IgnoresTrailingSeparatorsAndRelativeForms()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            Assert.True(PathUtils.PathEquals(dir + Path.DirectorySeparatorChar, dir));
            Assert.True(PathUtils.PathEquals(Path.GetRelativePath(Environment.CurrentDirectory, dir), dir));
            Assert.False(PathUtils.PathEquals(Path.Combine(dir, "other"), dir));
            Assert.False(PathUtils.PathEquals(null, dir));
        }
    }
}
