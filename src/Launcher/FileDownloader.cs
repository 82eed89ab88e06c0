/*
 * Downloads one file over HTTP into a folder, resuming a partial file when possible and retrying
 * whole attempts on failure. DownloadFileWithRetries drives DownloadFileWithResume, which first
 * calls GetFileSizeAsync with a HEAD request to learn the size and Last-Modified time, then issues
 * a ranged GET and appends to the file. Progress, success and every failure go through the
 * callback given to the constructor. PathToFile is set once a download completes or an already
 * complete file is found.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Launcher
{
    public class FileDownloader
    {
        public string PathToFile { get; private set; } = "";
        private readonly string url;
        private readonly string outputPath;
        private readonly Action<DownloadStatus> progressCallback;
        /// <summary>
        /// Set by each HEAD request and used to discard a local partial file that is older than the
        /// server copy.
        /// </summary>
        private DateTimeOffset? lastModified;

        /// <summary>
        /// Snapshot passed to the callback. Intermediate reports have both flags false, and Speed
        /// is the count of bytes received since the previous report, about one second earlier.
        /// </summary>
        public struct DownloadStatus
        {
            public bool IsSuccess;
            public bool IsFailure;
            public string? ErrorMessage;
            public long TotalBytes;
            public long BytesDownloaded;
            public long Speed;
        }

        public FileDownloader(string url, string outputPath, Action<DownloadStatus> progressCallback)
        {
            this.url = url;
            this.outputPath = outputPath;
            this.progressCallback = progressCallback;
        }

        /// <summary>
        /// Returns true on the first attempt that completes. For example, maxAttempts 5 with delay
        /// 10 gives up to five attempts with four 10-second waits, then false; a maxAttempts of
        /// zero or less returns false without trying.
        /// </summary>
        public async Task<bool> DownloadFileWithRetries(int maxAttempts, int delayInSeconds)
        {
            int attempt = 0;
            while (attempt < maxAttempts)
            {
                try
                {
                    attempt++;
                    await DownloadFileWithResume();
                    return true;
                }

                
                catch (TaskCanceledException ex)
                {
                    // Each failed attempt is reported with its message, so the caller may see
                    // several failures before a final success.
                    progressCallback(new DownloadStatus { IsFailure = true, ErrorMessage = ex.Message });
                    if (attempt < maxAttempts)
                    {

                        await Task.Delay(TimeSpan.FromSeconds(delayInSeconds));
                    }
                }
                catch (Exception ex)
                {
                    progressCallback(new DownloadStatus { IsFailure = true, ErrorMessage = ex.Message });
                    if (attempt < maxAttempts)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(delayInSeconds));
                    }
                }
            }
            return false;
        }


        private async Task DownloadFileWithResume()
        {
            long existingLength = 0;

            long? totalFileSize = await GetFileSizeAsync(url);
            if (!totalFileSize.HasValue)
            {
                // A missing size, including from a failed or timed-out HEAD request, fails this
                // attempt, and the retry loop counts it.
                throw new Exception("File size is null");
            }

            string filename = GetFileNameFromUrl(url);
            if(string.IsNullOrEmpty(filename))
            {
                // Used when the URL path ends without a file name.
                filename = "Update.zip";
            }

            var pathToSaveFile = Path.Combine(outputPath, filename);

            if (File.Exists(pathToSaveFile))
            {
                existingLength = new FileInfo(pathToSaveFile).Length;
            }

            // A local file that is larger than the server's copy, or older than its Last-Modified
            // time, cannot be a prefix of it, so the download restarts from zero. When
            // lastModified is null, the lifted comparison is false and only the size test applies.
            if (existingLength > totalFileSize.Value || File.GetLastWriteTimeUtc(pathToSaveFile) < lastModified)
            {
                existingLength = 0;
            }

            // The file is already complete, so success is reported without any GET request.
            if (existingLength >= totalFileSize.Value)
            {
                PathToFile = pathToSaveFile;
                progressCallback(new DownloadStatus { IsSuccess = true, BytesDownloaded = existingLength, TotalBytes = existingLength });
                await Task.Delay(1000);
                return;
            }

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            long speed = 0;

            using (HttpClient client = new HttpClient())
            {
                // Requests the bytes from existingLength to the end, for example "bytes=4000-" for
                // a 4000-byte partial file.
                client.DefaultRequestHeaders.Range = new RangeHeaderValue(existingLength, null);

                var getHeadersCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, getHeadersCts.Token);
                response.EnsureSuccessStatusCode();

                // A server that ignores the Range and answers 200 sends the whole file, so the
                // offset drops to zero and the file is recreated instead of appended to.
                if (response.StatusCode != HttpStatusCode.PartialContent)
                {
                    existingLength = 0;
                }

                // For example, 4000 bytes on disk plus a 206 body of 6000 gives 10000; a missing
                // Content-Length counts as zero.
                long totalBytes = existingLength + (response.Content.Headers.ContentLength ?? 0);

                var readToEndCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using (Stream remoteStream = await response.Content.ReadAsStreamAsync(readToEndCts.Token))
                using (FileStream fileStream = new FileStream(pathToSaveFile, existingLength > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                    byte[] buffer = new byte[8192];
                    long bytesDownloaded = existingLength;

                    while (true)
                    {
                        // Each read gets its own 10-second timeout. A stalled connection therefore
                        // raises an exception that the retry loop catches, while a slow but steady
                        // one keeps going.
                        var readCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                        int bytesRead = await remoteStream.ReadAsync(buffer, 0, buffer.Length, readCts.Token);
                        if (bytesRead == 0) break;

                        await fileStream.WriteAsync(buffer, 0, bytesRead);
                        bytesDownloaded += bytesRead;


                        // Reports come at most about once a second. The chunk just read is added
                        // to speed after the reset, so it counts toward the next window.
                        if (stopwatch.ElapsedMilliseconds > 1000)
                        {
                            progressCallback(new DownloadStatus { TotalBytes = totalBytes, BytesDownloaded = bytesDownloaded, Speed = speed });
                            speed = 0;
                            stopwatch.Restart();
                        }

                        speed += bytesRead;

                    }

                    PathToFile = pathToSaveFile;
                    progressCallback(new DownloadStatus { IsSuccess = true, TotalBytes = totalBytes,BytesDownloaded =  bytesDownloaded });
                    await Task.Delay(1000);
                    return;
                }

            }



     
        }
        /// <summary>
        /// Returns null instead of throwing when the request fails, times out or has no
        /// Content-Length, and logs the error message to the console.
        /// </summary>
        private async Task<long?> GetFileSizeAsync(string url)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    HttpResponseMessage response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url), cancellationTokenSource.Token);
                    response.EnsureSuccessStatusCode();
                    lastModified = response.Content.Headers.LastModified;
                    if (response.Content.Headers.ContentLength.HasValue)
                    {
                        return response.Content.Headers.ContentLength.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Не удалось получить размер файла: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Throws ArgumentException for a URL that is not absolute. Query strings are not part of
        /// LocalPath, so a path of "/files/Update.zip?x=1" yields "Update.zip".
        /// </summary>
        private string GetFileNameFromUrl(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                throw new ArgumentException("Неверный URL", nameof(url));
            }

            return Path.GetFileName(uri.LocalPath);
        }
    }
}
