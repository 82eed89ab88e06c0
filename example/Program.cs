/*
 * Console driver that takes a server name, a zip URL and an install folder, points the shared
 * Domain at that server, prints device details, and then checks for a launcher update. If an
 * update exists, it downloads and starts the launcher setup and stops there. Otherwise it
 * downloads the zip into the temp folder with retries, extracts it into the install folder through
 * Installer, and prints the installed version before and after. Exit code 0 means success; 1 means
 * bad arguments or a failed step.
 */
namespace Launcher
{
    public static class Program
    {
        private const string usage = "Usage: Launcher.Example <None|QA|PreProd|Slots|Prod> <url of the game's zip> <install folder>";

        // Started without arguments, as the launcher's own update starts its setup, it needs no Launcher.dll beside it.
        public static int Main(string[] args)
        {
            // Fewer than three arguments prints usage and exits with 1; any extra arguments are
            // ignored.
            if (args.Length < 3)
            {
                Console.WriteLine(usage);
                return 1;
            }

            // Blocks on the async work so Main can stay synchronous and return the exit code that
            // Run produces.
            return Run(args).GetAwaiter().GetResult();
        }

        private static async Task<int> Run(string[] args)
        {
            // Array.IndexOf compares the argument exactly against the enum's names, so "QA" passes
            // and "qa" is refused, and Enum.Parse below only sees a valid name.
            if (Array.IndexOf(Enum.GetNames(typeof(ServerType)), args[0]) < 0)
            {
                Console.WriteLine(usage);
                return 1;
            }

            string url = args[1];
            string installFolder = args[2];

            Domain.SetServer((ServerType)Enum.Parse(typeof(ServerType), args[0]));
            Console.WriteLine("Auth API: " + Domain.AuthUrlApi);

            foreach (var pair in DeviceInfo.GetDeviceInfo("1"))
            {
                Console.WriteLine(pair.Key + ": " + pair.Value);
            }

            // The launcher setup, if one is fetched, is saved under the user's Downloads folder.
            var updater = new LauncherUpdater(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
            updater.ProgressDownloadChanged += progress =>
            {
                Console.WriteLine($"Launcher setup: {progress.bytesDownloaded} of {progress.totalBytes} bytes, {progress.speed} bytes/s");
            };

            var check = await updater.CheckUpdate();
            // A failed check is only reported, and the game installation goes on.
            if (check.Error)
            {
                Console.WriteLine("Launcher update check failed");
            }
            else if (check.UpdateAvailable)
            {
                Console.WriteLine("Launcher update available");
                bool started = await updater.Update();
                Console.WriteLine(started ? "Launcher setup started" : "Launcher setup was not started");
                // When an update exists, the game is not installed in this run; the exit code
                // follows whether the setup was started.
                return started ? 0 : 1;
            }

            var installer = new Installer(installFolder);
            Console.WriteLine("Installed version: " + await installer.GetCurrentVersion());

            var downloader = new FileDownloader(url, Path.GetTempPath(), status =>
            {
                if (status.IsFailure)
                {
                    Console.WriteLine("Download error: " + status.ErrorMessage);
                }
                else
                {
                    Console.WriteLine($"Downloaded {status.BytesDownloaded} of {status.TotalBytes} bytes, {status.Speed} bytes/s");
                }
            });

            if (!await downloader.DownloadFileWithRetries(3, 5))
            {
                Console.WriteLine("Download failed");
                return 1;
            }

            // Install reports failure by returning an exception rather than throwing; null means
            // the extraction succeeded.
            var error = await installer.Install(downloader.PathToFile, progress =>
            {
                Console.WriteLine($"Extracted {progress.extractedEntries} of {progress.totalEntries} entries");
            });

            if (error != null)
            {
                Console.WriteLine(error.Message);
                return 1;
            }

            Console.WriteLine("Installed version: " + await installer.GetCurrentVersion());
            return 0;
        }
    }
}
