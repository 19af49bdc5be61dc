/*
 * Checks that the cfg round trip keeps foreign lines and culture-independent numbers, and that bad
 * numbers throw. Each test gets its own temporary folder, and Dispose restores the current culture
 * and removes the folder.
 */
using System;
using System.Globalization;
using System.IO;
using VelbeTo.Core;
using Xunit;

namespace VelbeTo.Tests
{
    public class GameSettingsTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("hegemonya2-").FullName;
        private readonly CultureInfo _culture = CultureInfo.CurrentCulture;
        private string Cfg => Path.Combine(_dir, "metin2.cfg");

        [Fact]
        public void SaveKeepsOtherLinesAndLoadReadsBack()
        {
            CultureInfo.CurrentCulture = new CultureInfo("tr-TR"); // ondalık ayracı virgül olan bir kültür
            // Mixed separators (tab, one space, several spaces) and a key the class does not
            // manage.
            File.WriteAllLines(Cfg, new[] { "WIDTH\t800", "CAMERA_DISTANCE 2", "MUSIC_VOLUME    0.350", "HEIGHT 600" });
            var settings = GameSettings.Load(_dir);
            // Frequency and SoundVolume are absent from the file, so their defaults 60 and 5
            // remain.
            Assert.Equal((800, 600, 60, 0.35, 5), (settings.Width, settings.Height, settings.Frequency, settings.MusicVolume, settings.SoundVolume));

            settings.Width = 1920;
            settings.Height = 1080;
            settings.Frequency = 144;
            settings.Windowed = true;
            settings.MusicVolume = 0.5;
            settings.SoundVolume = 2;
            settings.ShadowLevel = 1;
            settings.Save();

            var again = GameSettings.Load(_dir);
            Assert.Equal((1920, 1080, 144, true, 0.5, 2, 1),
                (again.Width, again.Height, again.Frequency, again.Windowed, again.MusicVolume, again.SoundVolume, again.ShadowLevel));
            // The unmanaged line survives verbatim, single space included.
            Assert.Contains("CAMERA_DISTANCE 2", File.ReadAllLines(Cfg));
        }

        [Fact]
        public void ValueThatIsNoNumberThrows()
        {
            File.WriteAllText(Cfg, "WIDTH geniş\n");
            // int.Parse's FormatException reaches the caller of Load.
            Assert.Throws<FormatException>(() => GameSettings.Load(_dir));
        }

        /// <summary>
        /// Culture is process-wide state, so it is put back before the folder is deleted.
        /// </summary>
        public void Dispose()
        {
            CultureInfo.CurrentCulture = _culture;
            Directory.Delete(_dir, recursive: true);
        }
    }
}
