/*
 * Extracts a ZIP archive into a folder one entry at a time, reporting (done, total, finished)
 * counts to a callback after each entry and once more at the end. Before writing each entry, it
 * rejects paths that escape the target folder and checks free disk space for that entry. Any
 * failure is reported as a (0, 0, false) callback and rethrown as ZipOperationException, so the
 * method either returns true or throws.
 */
using System.IO.Compression;

public class ZipExtractor
{

    public event Action<(long extractedEntries, long totalEntries, bool isEnded)> ProgressChanged;
    /// <summary>
    /// Compares the free space on the drive holding path with the entry's uncompressed size. If the
    /// drive cannot be queried, it logs the error and returns true, so extraction goes on.
    /// </summary>
    private bool HasEnoughDiskSpace(string path, long requiredSpaceBytes)
    {
        try
        {
            DriveInfo driveInfo = new DriveInfo(Path.GetPathRoot(path));
            return driveInfo.AvailableFreeSpace > requiredSpaceBytes;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Ошибка при проверке свободного места на диске: " + ex.Message);
            return true;
        }
    }


    public async Task<bool> ExtractZipFileWithProgressAsync(string zipPath, string extractPath, Action<(long extractedEntries, long totalEntries, bool isEnded)> callback)
    {

        try
        {
            using (var zipStream = new FileStream(zipPath, FileMode.Open, FileAccess.Read))
            using (var zipArchive = new ZipArchive(zipStream, ZipArchiveMode.Read))
            {
                long totalEntries = zipArchive.Entries.Count;
                long extractedEntries = 0;

                // An empty extractPath means the current directory.
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(extractPath) ? "." : extractPath);
                // The trailing separator makes the prefix test exact. With base "C:\app\", an
                // entry that resolves to "C:\app2\x" fails the test, which a base without the
                // separator would let through.
                if (!Path.EndsInDirectorySeparator(basePath))
                {
                    basePath += Path.DirectorySeparatorChar;
                }

                foreach (ZipArchiveEntry entry in zipArchive.Entries)
                {
                    // GetFullPath resolves ".." segments, so an entry named "../x" lands outside
                    // basePath and fails the check below.
                    string destinationPath = Path.GetFullPath(Path.Combine(basePath, entry.FullName));

                    if (!destinationPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    {
                        callback?.Invoke((extractedEntries, totalEntries, false));
                        throw new IOException("Путь элемента архива выходит за пределы папки распаковки: " + entry.FullName);
                    }

                    if (!HasEnoughDiskSpace(destinationPath, entry.Length))
                    {

                        callback?.Invoke((extractedEntries, totalEntries, false));
                        throw new NoSpaceException();
                    }

                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));

                        // Entries ending in a separator are directories. Only their folder is
                        // created, but they still count toward extractedEntries.
                        if (!entry.FullName.EndsWith("/") && !entry.FullName.EndsWith("\\"))
                        {
                            using (var entryStream = entry.Open())
                            using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
                            {
                                await entryStream.CopyToAsync(fileStream);
                            }
                        }
                    }
                    catch
                    {
                        callback?.Invoke((extractedEntries, totalEntries, false));
                        // Any error while creating or copying becomes FileCreationException, which
                        // the outer catch then wraps in ZipOperationException.
                        throw new FileCreationException();
                    }
                    extractedEntries++;
                    callback?.Invoke((extractedEntries, totalEntries, false));
                }

                callback?.Invoke((extractedEntries, totalEntries, true));
            }

            return true;
        }
        catch (Exception ex)
        {
            // This report comes on top of any earlier report for the same failure, so a caller may
            // see two failure reports, the last one with zero counts.
            callback?.Invoke((0, 0,false));
            throw new ZipOperationException("Ошибка при работе с ZIP-файлом: " + ex.Message);
        }
    }
}

/// <summary>
/// Thrown when the free-space check fails; the outer catch in ExtractZipFileWithProgressAsync wraps
/// it, so callers receive ZipOperationException.
/// </summary>
public class NoSpaceException : Exception
{
    public NoSpaceException() : base("Недостаточно места для распаковки файла.") { }
}

public class FileCreationException : Exception
{
    public FileCreationException() : base("Не удалось создать файл.") { }
}

public class ZipOperationException : Exception
{
    public ZipOperationException(string message) : base(message) { }
}
