/*
 * Runs FileDownloader against a local TestServer serving 300000 seeded random bytes. The cases are
 * a fresh download, a resume from a partial file, a server that ignores Range, replacement of a
 * different file with the same name, and a missing file. Each test gets its own empty temp folder,
 * so files left behind do not affect the others.
 */
using Xunit;

namespace Launcher
{
    public class FileDownloaderTests
    {
        /// <summary>
        /// Seed 1 makes the bytes identical on every run.
        /// </summary>
        private static readonly byte[] game = MakeBytes(300000);

        private static byte[] MakeBytes(int length)
        {
            var bytes = new byte[length];
            new Random(1).NextBytes(bytes);
            return bytes;
        }

        internal static string NewFolder()
        {
            // A random name under the temp path gives an empty folder per call; InstallerTests and
            // LauncherUpdaterTests reuse this helper.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        [Fact]
        public async Task DownloadsWholeFileIntoFolder()
        {
            using (var server = new TestServer())
            {
                server.Serve("game.zip", game);
                string folder = NewFolder();
                var statuses = new List<FileDownloader.DownloadStatus>();
                var downloader = new FileDownloader(server.Url + "game.zip", folder, statuses.Add);

                Assert.True(await downloader.DownloadFileWithRetries(1, 0));

                // The file is named after the URL's last segment inside the given folder.
                Assert.Equal(Path.Combine(folder, "game.zip"), downloader.PathToFile);
                Assert.Equal(game, File.ReadAllBytes(downloader.PathToFile));
                // The last status reported carries the full length as both the total and the
                // downloaded count.
                var last = statuses.Last();
                Assert.True(last.IsSuccess);
                Assert.Equal(game.Length, last.TotalBytes);
                Assert.Equal(game.Length, last.BytesDownloaded);
            }
        }

        [Fact]
        public async Task ResumesFromPartOfFileAlreadyThere()
        {
            using (var server = new TestServer())
            {
                server.Serve("game.zip", game);
                string folder = NewFolder();
                // The first 100000 bytes match the served content, so only the rest should be
                // requested.
                File.WriteAllBytes(Path.Combine(folder, "game.zip"), game.Take(100000).ToArray());
                var downloader = new FileDownloader(server.Url + "game.zip", folder, status => { });

                Assert.True(await downloader.DownloadFileWithRetries(1, 0));

                // Exactly one GET was made, asking for byte 100000 onward.
                Assert.Equal(new string?[] { "bytes=100000-" }, server.GetRanges);
                Assert.Equal(game, File.ReadAllBytes(downloader.PathToFile));
            }
        }

        [Fact]
        public async Task ServerThatIgnoresRangeGivesWholeFileOnce()
        {
            // The server answers the Range request with the whole body, so the file must equal the
            // game rather than the 100000-byte prefix followed by the whole body.
            using (var server = new TestServer { IgnoresRange = true })
            {
                server.Serve("game.zip", game);
                string folder = NewFolder();
                File.WriteAllBytes(Path.Combine(folder, "game.zip"), game.Take(100000).ToArray());
                var downloader = new FileDownloader(server.Url + "game.zip", folder, status => { });

                Assert.True(await downloader.DownloadFileWithRetries(1, 0));

                Assert.Equal(game, File.ReadAllBytes(downloader.PathToFile));
            }
        }

        [Fact]
        public async Task OtherFileOfSameNameIsDownloadedAnew()
        {
            using (var server = new TestServer())
            {
                server.Serve("game.zip", game);
                string folder = NewFolder();
                string pathToFile = Path.Combine(folder, "game.zip");
                var downloader = new FileDownloader(server.Url + "game.zip", folder, status => { });

                // A file one byte longer than the served one cannot be a prefix of it, so it must
                // be replaced.
                File.WriteAllBytes(pathToFile, new byte[game.Length + 1]);
                Assert.True(await downloader.DownloadFileWithRetries(1, 0));
                Assert.Equal(game, File.ReadAllBytes(pathToFile));

                // Same length as the served file but dated a day before the server's
                // Last-Modified, so it is fetched again rather than kept as complete.
                File.WriteAllBytes(pathToFile, new byte[game.Length]);
                File.SetLastWriteTimeUtc(pathToFile, DateTime.UtcNow.AddDays(-1));
                Assert.True(await downloader.DownloadFileWithRetries(1, 0));
                Assert.Equal(game, File.ReadAllBytes(pathToFile));
            }
        }

        [Fact]
        public async Task UnknownFileFailsEveryAttempt()
        {
            using (var server = new TestServer())
            {
                var statuses = new List<FileDownloader.DownloadStatus>();
                var downloader = new FileDownloader(server.Url + "missing.zip", NewFolder(), statuses.Add);

                // The server answers 404 on both attempts, and each attempt reports one failure
                // status with a message.
                Assert.False(await downloader.DownloadFileWithRetries(2, 0));

                Assert.Equal(2, statuses.Count);
                Assert.All(statuses, status => Assert.True(status.IsFailure && !string.IsNullOrEmpty(status.ErrorMessage)));
            }
        }
    }
}
