/*
 * Reports the installed version from a text file in the install folder, and extracts an update
 * archive into that folder through a ZipExtractor. Extraction progress is passed straight to the
 * caller's callback.
 */
using Launcher;
using System;
using System.Threading.Tasks;

namespace Launcher
{
    public class Installer
    {
        private string pathToExtract;
        private ZipExtractor extractor;

        public event Action<(long ExtractedEntries, long TotalEntries, bool IsEnded)> ProgressUnpackChanged;

        public Installer(string pathToExtract) { 
            this.pathToExtract = pathToExtract;

            extractor = new ZipExtractor();
        }

        /// <summary>
        /// Returns the full text of version.txt unchanged, including any trailing newline. It
        /// returns "7.0" when the folder or the file is missing, or when the file is empty.
        /// </summary>
        public async Task<string> GetCurrentVersion()
        {
            string current_version = "7.0";

            if(Directory.Exists(pathToExtract))
            {
                var file_ver = Path.Combine(pathToExtract,"", "version.txt");
                if (File.Exists(file_ver))
                {
                    string version = File.ReadAllText(file_ver);
                    if(!string.IsNullOrEmpty(version))
                    {
                        return version;
                    }
                    else
                    {
                        return current_version;
                    }
                }
                else
                {
                    return current_version;
                }
            }
            else
            {
                return current_version;
            }
        }

        /// <summary>
        /// Returns null on success and the caught exception otherwise, instead of throwing.
        /// Failures from the extractor arrive wrapped as ZipOperationException.
        /// </summary>
        public async Task<Exception?> Install(string pathToZip, Action<(long extractedEntries, long totalEntries, bool isEnded)> callback)
        {
            try
            {
                await extractor.ExtractZipFileWithProgressAsync(pathToZip, pathToExtract, callback);
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }


    }
}
