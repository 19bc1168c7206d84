/*
 * Exercises the update path: feed parsing, version comparison, downloading and checking a package,
 * and swapping the program file. The download tests run a local UpdateServer and check its feed
 * with UpdateService.CheckAsync, as the update button does. They then expect DownloadAsync to
 * refuse the package with an InvalidDataException whose message names the reason. The install
 * tests replace a file in a temporary folder with ReplaceAndStart and start a sleep process, so
 * how long it runs decides whether the new file is kept.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CameraPrompter.Stubs;
using Xunit;

namespace CameraPrompter.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Keeps the largest percent reported, whatever order reports arrive in, so a test can tell
        /// whether the download reached 100 or never began.
        /// </summary>
        sealed class HighestProgress : IProgress<int>
        {
            public int Value;
            public void Report(int value) { Value = Math.Max(Value, value); }
        }

        /// <summary>
        /// DownloadAsync creates its stage folders here; the signature test compares the subfolders
        /// before and after.
        /// </summary>
        static readonly string Packages = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PellatecStudio", "Teleprompter", "packages");

        static byte[] Zip(string name, byte[] content)
        {
            var memory = new MemoryStream();
            // leaveOpen keeps the memory stream usable after the archive is disposed, and
            // disposing writes the archive's directory, so ToArray runs only after both usings
            // end.
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            using (var entry = zip.CreateEntry(name).Open())
                entry.Write(content, 0, content.Length);
            return memory.ToArray();
        }

        static byte[] Program()
        {
            // The test assembly's own bytes serve as the program inside the package.
            return File.ReadAllBytes(typeof(UpdateService).Assembly.Location);
        }

        /// <summary>
        /// Checks the stand-in server's feed and downloads its release, as the window's update
        /// button does; change alters the release between the two.
        /// </summary>
        static async Task<(InvalidDataException, int)> Download(byte[] archive, Action<PrompterRelease> change = null)
        {
            // The feed offers version 99.0, far above the running one, so the release counts as
            // newer unless change lowers it.
            using (var server = new UpdateServer(archive, "99.0"))
            {
                var release = await UpdateService.CheckAsync(server.Feed, CancellationToken.None);
                change?.Invoke(release);
                var progress = new HighestProgress();
                // Every caller expects a refusal, so the test fails if the download succeeds. The
                // highest progress is returned to show how far it got.
                var error = await Assert.ThrowsAsync<InvalidDataException>(
                    () => UpdateInstaller.DownloadAsync(release, progress, CancellationToken.None));
                return (error, progress.Value);
            }
        }

        [Fact]
        public async Task DownloadedProgramMustCarryTheSignature()
        {
            Directory.CreateDirectory(Packages);
            var before = Directory.GetDirectories(Packages);
            // The package is well formed and downloads fully, as progress 100 shows, so only the
            // signature check can refuse it.
            var (error, progress) = await Download(Zip("Суфлёр.exe", Program()));
            Assert.Equal(100, progress);
            Assert.Equal("Подпись программы не прошла проверку Windows.", error.Message);
            // Exactly one new stage folder appears, and it must be left with no files.
            var stage = Assert.Single(Directory.GetDirectories(Packages).Except(before));
            Assert.Empty(Directory.GetFiles(stage));
        }

        [Fact]
        public async Task WrongHashIsRefusedBeforeTheZipIsOpened()
        {
            // Three bytes are not a zip, so this message shows the hash is checked before the
            // archive is opened.
            var (error, _) = await Download(new byte[] { 1, 2, 3 }, release => release.sha256 = new string('0', 64));
            Assert.Equal("Контрольная сумма обновления не совпадает. Установка отменена.", error.Message);
        }

        [Fact]
        public async Task ZipWithoutTheProgramIsRefused()
        {
            // The archive opens, but its one entry does not have the program's name.
            var (error, _) = await Download(Zip("readme.txt", Program()));
            Assert.Equal("Неверное содержимое архива обновления.", error.Message);
        }

        [Fact]
        public async Task ReleaseThatIsNotNewerIsNotDownloaded()
        {
            // A version lowered after the check is refused before any bytes arrive, as progress 0
            // shows.
            var (error, progress) = await Download(Zip("Суфлёр.exe", Program()), release => release.version = "0.9");
            Assert.Equal("Неподходящая версия или размер обновления.", error.Message);
            Assert.Equal(0, progress);
        }

        /// <summary>
        /// Each case swaps one field of an otherwise good release: a non-numeric version, a
        /// relative or ftp address, a hash that is too short or starts with a non-hex letter, and a
        /// zero size.
        /// </summary>
        [Theory]
        [InlineData("\"version\":\"новая\"")]
        [InlineData("\"downloadUrl\":\"release.zip\"")]
        [InlineData("\"downloadUrl\":\"ftp://127.0.0.1/release.zip\"")]
        [InlineData("\"sha256\":\"abc\"")]
        [InlineData("\"sha256\":\"" + "g123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef\"")]
        [InlineData("\"bytes\":0")]
        public void ParseRefusesEachBadField(string field)
        {
            var fields = new[] { "\"version\":\"2.0\"", "\"downloadUrl\":\"http://127.0.0.1/release.zip\"",
                "\"sha256\":\"" + new string('a', 64) + "\"", "\"bytes\":10" };
            // For the case "bytes":0 the name is "bytes" with its quotes, so only the last default
            // field is replaced.
            string name = field.Substring(0, field.IndexOf(':'));
            string json = "{" + string.Join(",", fields.Select(item => item.StartsWith(name) ? field : item)) + "}";
            Assert.Throws<InvalidDataException>(() => UpdateService.Parse(json));
        }

        [Fact]
        public void VersionsAreComparedWithMissingPartsAsZero()
        {
            Assert.Equal(UpdateService.NormalizeVersion("1.2"), UpdateService.NormalizeVersion("1.2.0.0"));
            Assert.Throws<InvalidDataException>(() => UpdateService.NormalizeVersion("v1"));
            // A release at the assembly's own file version must not count as newer, so an equal
            // version never offers an update.
            string own = FileVersionInfo.GetVersionInfo(typeof(UpdateService).Assembly.Location).FileVersion;
            Assert.False(new PrompterRelease { version = own }.IsNewer);
            Assert.True(new PrompterRelease { version = "99.0" }.IsNewer);
        }

        /// <summary>
        /// Sets up a folder with the new file and the old target, then calls ReplaceAndStart with a
        /// starter that runs sleep for the given seconds. It returns the target's final content and
        /// the exception's type name, or null when nothing was thrown.
        /// </summary>
        static string[] Install(string seconds)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string next = Path.Combine(folder, "next.exe"), target = Path.Combine(folder, "Суфлёр.exe");
            File.WriteAllText(next, "new");
            File.WriteAllText(target, "old");
            string backup = target + ".bak";
            Exception error = Record.Exception(() => UpdateInstaller.ReplaceAndStart(next, target, backup,
                () => Process.Start(new ProcessStartInfo("sleep", seconds) { UseShellExecute = false })));
            return new[] { File.ReadAllText(target), error?.GetType().Name };
        }

        [Fact]
        public void ProgramThatExitsAtOnceIsRolledBack()
        {
            // sleep 0 exits at once, which counts as a failed start: the old file is put back and
            // an IOException is thrown.
            Assert.Equal(new[] { "old", "IOException" }, Install("0"));
        }

        [Fact]
        public void ProgramThatRunsOnIsKept()
        {
            // A program that keeps running for three seconds counts as started, so the new file
            // stays.
            Assert.Equal(new[] { "new", null }, Install("3"));
        }

        [Fact]
        public void AssemblyCarriesTheIcon()
        {
            // The icon must be embedded under this exact resource name. Its first four bytes are
            // compared with a fixed header.
            using (var icon = typeof(UpdateService).Assembly.GetManifestResourceStream("CameraPrompter.AppIcon.ico"))
            {
                Assert.NotNull(icon);
                var header = new byte[4];
                icon.Read(header, 0, 4);
                Assert.Equal(new byte[] { 0, 0, 1, 0 }, header);
            }
        }
    }
}
