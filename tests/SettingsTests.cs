/*
 * Checks how Settings.Load and Settings.Save treat a settings file on disk: a missing file,
 * out-of-range or missing values, a damaged file, and a second save. Each test works in its own
 * random folder under the temp path, so tests never share a file.
 */
using System.IO;
using Xunit;

namespace CameraPrompter.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// The random folder is not created, so the file does not exist yet.
        /// </summary>
        static string TempFile()
        {
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "settings.json");
        }

        static string SettingsFile(string content)
        {
            string path = TempFile();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void MissingFileGivesDefaultsWithoutWarning()
        {
            string path = TempFile();
            var settings = Settings.Load(path, out var warning);
            Assert.Null(warning);
            Assert.Equal(Settings.Sample, settings.Text);
            Assert.Equal(-1, settings.ReadingOffset);
            // Loading alone must not create the file.
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void OutOfRangeAndMissingValuesAreClamped()
        {
            var settings = Settings.Load(
                SettingsFile("{\"Text\":\"\",\"Speed\":250,\"FontSize\":5,\"LineSpacing\":3,\"Width\":100}"),
                out var warning);
            Assert.Null(warning);
            Assert.Equal("", settings.Text);
            // Speed 250 comes back as 100, FontSize 5 as 20, LineSpacing 3 as 1.8 and Width 100 as
            // 460, while the absent Height and ReadingOffset come back as 240 and -1.
            Assert.Equal(new[] { 100, 20, 1.8, 460, 240, -1 }, new[] { settings.Speed, settings.FontSize,
                settings.LineSpacing, settings.Width, settings.Height, settings.ReadingOffset });
        }

        [Fact]
        public void DamagedFileWarnsGivesDefaultsAndStays()
        {
            // JSON cut off after its first key.
            string path = SettingsFile("{\"Speed\":");
            var settings = Settings.Load(path, out var warning);
            Assert.NotNull(warning);
            Assert.Equal(36, settings.Speed);
            // The damaged content is left in place rather than overwritten at load.
            Assert.Equal("{\"Speed\":", File.ReadAllText(path));
        }

        [Fact]
        public void SecondSaveKeepsFirstAsBackup()
        {
            string path = TempFile();
            new Settings { Speed = 40, Downward = true }.Save(path);
            // The second save keeps the earlier content at the path plus .bak.
            new Settings { Speed = 50 }.Save(path);
            var saved = Settings.Load(path, out var warning);
            var first = Settings.Load(path + ".bak", out _);
            Assert.Null(warning);
            Assert.Equal(50, saved.Speed);
            Assert.Equal(40, first.Speed);
            Assert.True(first.Downward);
        }
    }
}
