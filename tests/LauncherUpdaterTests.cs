/*
 * Serves a version JSON and a setup file from one shared TestServer. CheckUpdate must treat
 * Version 2 as an update and 1 as none, accept a gzip-encoded body, and report a missing file as
 * an error. Update must download the setup into the given folder and report success through
 * ProgressDownloadChanged.
 */
using System.IO.Compression;
using System.Text;
using Xunit;

namespace Launcher
{
    public class LauncherUpdaterTests
    {
        // LauncherUpdater reads LAUNCHER_VERSION_URL once, so it is set before LauncherUpdater is first touched.
        private static readonly TestServer server = StartServer();

        private static TestServer StartServer()
        {
            var server = new TestServer();
            // The variable is set before the server is returned, so it is already in place when
            // the static field finishes initialising.
            Environment.SetEnvironmentVariable("LAUNCHER_VERSION_URL", server.Url + "launcher_version.json");
            return server;
        }

        private static byte[] VersionFile(int version)
        {
            // The JSON carries Version and UrlToDownload, and the setup URL points back at this
            // same server.
            return Encoding.UTF8.GetBytes("{\"Version\": " + version + ", \"UrlToDownload\": \"" + server.Url + "Launcher.Example.exe\"}");
        }

        [Fact]
        public async Task CheckUpdateComparesVersionFileWithCurrentVersion()
        {
            server.Serve("launcher_version.json", VersionFile(2));
            // The tuple is (UpdateAvailable, Error).
            Assert.Equal((true, false), await new LauncherUpdater("game").CheckUpdate());

            server.Serve("launcher_version.json", VersionFile(1));
            Assert.Equal((false, false), await new LauncherUpdater("game").CheckUpdate());

            byte[] json = VersionFile(2);
            var gzipped = new MemoryStream();
            using (var gzip = new GZipStream(gzipped, CompressionMode.Compress))
            {
                gzip.Write(json, 0, json.Length);
            }
            // The same JSON, gzipped and sent with Content-Encoding gzip, must still be read as
            // Version 2.
            server.Serve("launcher_version.json", gzipped.ToArray(), "gzip");
            Assert.Equal((true, false), await new LauncherUpdater("game").CheckUpdate());

            server.Forget("launcher_version.json");
            // After Forget the server answers 404, which shows as Error true with no update.
            Assert.Equal((false, true), await new LauncherUpdater("game").CheckUpdate());
        }

        [Fact]
        public async Task UpdateDownloadsSetupAndStartsIt()
        {
            // The setup bytes are the example's own executable from the test output folder.
            byte[] setup = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.Example.exe"));
            server.Serve("Launcher.Example.exe", setup);
            server.Serve("launcher_version.json", VersionFile(2));
            string folder = FileDownloaderTests.NewFolder();

            var updater = new LauncherUpdater(folder);
            var progress = new List<(long bytesDownloaded, long totalBytes, bool isSuccess, bool isFailure, long speed)>();
            updater.ProgressDownloadChanged += progress.Add;
            // CheckUpdate runs before Update, in the same order Program uses.
            Assert.Equal((true, false), await updater.CheckUpdate());
            Assert.True(await updater.Update());
            // The setup is saved under its URL's file name in the folder given to the constructor.
            Assert.Equal(setup, File.ReadAllBytes(Path.Combine(folder, "Launcher.Example.exe")));
            Assert.True(progress.Last().isSuccess);
        }
    }
}
