/*
 * Builds small zips with ZipArchive and checks that Installer extracts entries into its folder,
 * reports progress per entry and reads the version from version.txt. It also checks that an entry
 * whose path climbs out of the install folder is refused.
 */
using System.IO.Compression;
using System.Text;
using Xunit;

namespace Launcher
{
    public class InstallerTests
    {
        /// <summary>
        /// Each entry is written as UTF-8 text under the given name; the zip is always game.zip
        /// inside the folder.
        /// </summary>
        private static string MakeZip(string folder, params (string Name, string Text)[] entries)
        {
            string pathToZip = Path.Combine(folder, "game.zip");
            using (var zip = new ZipArchive(File.Create(pathToZip), ZipArchiveMode.Create))
            {
                foreach (var entry in entries)
                {
                    using (var stream = zip.CreateEntry(entry.Name).Open())
                    {
                        var bytes = Encoding.UTF8.GetBytes(entry.Text);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            return pathToZip;
        }

        [Fact]
        public async Task InstallsZipAndReadsItsVersion()
        {
            string folder = FileDownloaderTests.NewFolder();
            string gamePath = Path.Combine(folder, "game");
            var installer = new Installer(gamePath);
            // Before anything is installed, the version reported is "7.0".
            Assert.Equal("7.0", await installer.GetCurrentVersion());

            string pathToZip = MakeZip(folder, ("data/level1.dat", "level"), ("version.txt", "7.5"));
            var progress = new List<(long extractedEntries, long totalEntries, bool isEnded)>();

            Assert.Null(await installer.Install(pathToZip, progress.Add));

            Assert.Equal("level", File.ReadAllText(Path.Combine(gamePath, "data", "level1.dat")));
            Assert.Equal((2L, 2L, true), progress.Last());
            // Three reports: 1 and 2 as each entry is extracted, then the closing report of 2 of 2
            // with isEnded true.
            Assert.Equal(new long[] { 1, 2, 2 }, progress.Select(p => p.extractedEntries));
            // After install, the version comes from the extracted version.txt.
            Assert.Equal("7.5", await installer.GetCurrentVersion());
        }

        [Fact]
        public async Task EntryOutsideInstallFolderIsRefused()
        {
            string folder = FileDownloaderTests.NewFolder();
            // "../outside.txt" would land beside the game folder, inside the test folder.
            string pathToZip = MakeZip(folder, ("../outside.txt", "outside"));

            var error = await new Installer(Path.Combine(folder, "game")).Install(pathToZip, progress => { });

            // The refusal comes back as the returned ZipOperationException, and no file is written
            // outside.
            Assert.IsType<ZipOperationException>(error);
            Assert.False(File.Exists(Path.Combine(folder, "outside.txt")));
        }
    }
}
