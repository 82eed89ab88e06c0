/*
 * Checks a remote JSON file for a newer launcher build and, if one exists, downloads its installer
 * and starts it. CheckUpdate fetches and parses the version file into versionInfo, and Update
 * reads that field, so CheckUpdate must succeed first. DownloadUpdate wraps a FileDownloader and
 * forwards its status reports as tuples through ProgressDownloadChanged.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Launcher
{
    public class LauncherUpdater
    {
        /// <summary>
        /// When the LAUNCHER_VERSION_URL environment variable is set, it replaces the built-in
        /// address. It is read once, when the class is first used.
        /// </summary>
        private static string urlToVersionFile = Environment.GetEnvironmentVariable("LAUNCHER_VERSION_URL") ?? "https://game4.company.example/win_installer/launcher_version.json";

        /// <summary>
        /// Compared with the Version field of the remote file; any larger number means an update is
        /// available.
        /// </summary>
        private const int currentVersion = 1;

        public event Action<(long bytesDownloaded, long totalBytes, bool isSuccess, bool isFailure,long speed)> ProgressDownloadChanged;


        VersionInfo versionInfo;


        string workPath;

        public LauncherUpdater(string workPath)
        {
            this.workPath = workPath;
        }

        /// <summary>
        /// Returns (true, false) for a newer version and (false, false) when up to date. It returns
        /// (false, true) when the download or parsing fails, including JSON that parses to null.
        /// </summary>
        public async Task<(bool UpdateAvailable,bool Error)> CheckUpdate()
        {
            try
            {
                var content = await DownloadFileContentAsync(urlToVersionFile);
                versionInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<VersionInfo>(content);

                if (versionInfo.Version > currentVersion)
                    return (true, false);

                return (false, false);


            }
            catch
            {
                return (false, true);
            }
        }
    

        public async Task<bool> Update()
        {
            // versionInfo is dereferenced outside the try, so calling Update before a successful
            // CheckUpdate throws.
            var res = await DownloadUpdate(versionInfo.UrlToDownload, workPath);
            
            if (res.IsSuccess)
            {
                try
                {
                    var start = new ProcessStartInfo
                    {
                        FileName = res.Filepath,
                        UseShellExecute = true
                    };

                    // Starts the downloaded file through the shell and returns true right after
                    // starting it; the method does not wait for that process to finish.
                    Process.Start(start);


                    return true;
                }
                catch
                {
                    return false;
                }

            }
            else
            { 
                return false;
            }
        }


        private async Task<(bool IsSuccess, string Filepath)> DownloadUpdate(string url, string pathToDownload)
        {
            FileDownloader downloader = new FileDownloader(url, pathToDownload, progress =>
            {
                ProgressDownloadChanged?.Invoke((progress.BytesDownloaded, progress.TotalBytes, progress.IsSuccess, progress.IsFailure, progress.Speed));
            });

            // Up to five attempts, ten seconds apart.
            var success = await downloader.DownloadFileWithRetries(5, 10);

            var filePath = "";
            
            if (success)
            {
                filePath = downloader.PathToFile;
            }

            return (success, filePath);
        }

        public static async Task<string> DownloadFileContentAsync(string url)
        {
            using (var client = new HttpClient())
            {
                var getCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var response = await client.GetAsync(url,getCts.Token);
                response.EnsureSuccessStatusCode();




                var readCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                // A gzip Content-Encoding that HttpClient left undecoded is decompressed here. Any
                // other body is read as a string under a 10-second timeout.
                if (response.Content.Headers.ContentEncoding.Contains("gzip"))
                {
                    using (var gzipStream = new System.IO.Compression.GZipStream(response.Content.ReadAsStream(), System.IO.Compression.CompressionMode.Decompress))
                    using (var reader = new StreamReader(gzipStream))
                    {
                        return await reader.ReadToEndAsync();
                    }
                }
                else
                {
                    return await response.Content.ReadAsStringAsync(readCts.Token);
                }
            }
        }

        /// <summary>
        /// Shape of the remote JSON, which Newtonsoft.Json fills by field name.
        /// </summary>
        private class VersionInfo
        {
            public int Version;
            public string UrlToDownload;
        }

    }


}
