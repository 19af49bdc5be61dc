/*
 * Loads and saves the game's cfg file, where each line holds a key and a value separated by
 * whitespace, and lists the display modes Windows offers. Load starts from the property defaults
 * and overwrites only recognised keys; Save rewrites those keys in place and appends the missing
 * ones. All numbers go through the invariant culture, so the system locale cannot change the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace VelbeTo.Core
{
    /// <summary>
    /// Oyunun ayar dosyası metin2.cfg: her satırda bir ayar, anahtar ve değer boşlukla ayrılır.
    /// Kaydederken yalnız bu sınıfın anahtarları değişir, diğer satırlar olduğu gibi kalır.
    /// </summary>
    public sealed class GameSettings
    {
        private readonly string _path;

        public int Width { get; set; } = 1024;
        public int Height { get; set; } = 768;
        public int Frequency { get; set; } = 60;
        public bool Windowed { get; set; }
        public double MusicVolume { get; set; } = 1.0;   // 0-1
        public int SoundVolume { get; set; } = 5;        // 0-5
        public int ShadowLevel { get; set; } = 3;        // 0-5

        private GameSettings(string path)
        {
            _path = path;
        }

        /// <summary>Dosya ya da anahtar yoksa varsayılan değer kalır; sayı olmayan değer hata verir.</summary>
        public static GameSettings Load(string gameDir)
        {
            var s = new GameSettings(Path.Combine(gameDir, "metin2.cfg"));
            // Without a file every property keeps its initializer value, and a later Save creates
            // the file with all seven keys.
            if (!File.Exists(s._path)) return s;
            foreach (string line in File.ReadAllLines(s._path))
            {
                var (key, value) = Split(line);
                // Keys are matched case-sensitively, unknown keys are skipped, and if a key
                // appears twice the later line wins.
                switch (key)
                {
                    case "WIDTH": s.Width = ParseInt(value); break;
                    case "HEIGHT": s.Height = ParseInt(value); break;
                    case "FREQUENCY": s.Frequency = ParseInt(value); break;
                    // Any nonzero number reads as windowed, e.g. 2 gives true; Save writes it back
                    // as 1.
                    case "WINDOWED": s.Windowed = ParseInt(value) != 0; break;
                    // Invariant parsing reads "0.350" as 0.35 even under a culture that uses a
                    // decimal comma.
                    case "MUSIC_VOLUME": s.MusicVolume = double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture); break;
                    case "VOICE_VOLUME": s.SoundVolume = ParseInt(value); break;
                    case "SHADOW_LEVEL": s.ShadowLevel = ParseInt(value); break;
                }
            }
            return s;
        }

        public void Save()
        {
            // MUSIC_VOLUME keeps three decimals, so 0.5 is written as "0.500" and 0.12345 as
            // "0.123"; SoundVolume is stored under VOICE_VOLUME.
            var values = new Dictionary<string, string>
            {
                ["WIDTH"] = Width.ToString(CultureInfo.InvariantCulture),
                ["HEIGHT"] = Height.ToString(CultureInfo.InvariantCulture),
                ["FREQUENCY"] = Frequency.ToString(CultureInfo.InvariantCulture),
                ["WINDOWED"] = Windowed ? "1" : "0",
                ["MUSIC_VOLUME"] = MusicVolume.ToString("0.000", CultureInfo.InvariantCulture),
                ["VOICE_VOLUME"] = SoundVolume.ToString(CultureInfo.InvariantCulture),
                ["SHADOW_LEVEL"] = ShadowLevel.ToString(CultureInfo.InvariantCulture),
            };
            var lines = File.Exists(_path) ? File.ReadAllLines(_path).ToList() : new List<string>();
            var missing = new HashSet<string>(values.Keys);
            for (int i = 0; i < lines.Count; i++)
            {
                string key = Split(lines[i]).Key;
                if (values.TryGetValue(key, out string? value))
                {
                    // A matching line is rebuilt with a tab whatever spacing it had, e.g. "HEIGHT
                    // 600" becomes "HEIGHT\t1080"; duplicate lines of one key are all rewritten.
                    lines[i] = key + "\t" + value;
                    missing.Remove(key);
                }
            }
            lines.AddRange(values.Where(v => missing.Contains(v.Key)).Select(v => v.Key + "\t" + v.Value));
            File.WriteAllLines(_path, lines);
        }

        private static (string Key, string Value) Split(string line)
        {
            // A null separator splits on any whitespace, and the limit of two keeps spaces inside
            // the value: "MUSIC_VOLUME    0.350" gives ("MUSIC_VOLUME", "0.350"), and a blank line
            // gives ("", "").
            string[] parts = line.Trim().Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? ("", "") : (parts[0], parts.Length > 1 ? parts[1].Trim() : "");
        }

        /// <summary>
        /// Non-numeric text throws FormatException and out-of-range text OverflowException; Load
        /// catches neither.
        /// </summary>
        private static int ParseInt(string value) => int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);

        /// <summary>Ekranın desteklediği çözünürlükler (Windows), her boyut bir kez, yenileme hızlarıyla.</summary>
        public static List<ResolutionOption> GetResolutionOptions()
        {
            var options = new List<ResolutionOption>();
            // dmSize must hold the managed structure size before the first call.
            var mode = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
            // A null device name means the current display; mode numbers rise from 0 until the
            // call returns false.
            for (int i = 0; EnumDisplaySettings(null, i, ref mode); i++)
            {
                // Modes that share a size but differ in refresh rate or colour depth fold into one
                // entry, with each distinct frequency listed once.
                var option = options.Find(o => o.Width == mode.dmPelsWidth && o.Height == mode.dmPelsHeight);
                if (option == null)
                {
                    option = new ResolutionOption { Width = mode.dmPelsWidth, Height = mode.dmPelsHeight };
                    options.Add(option);
                }
                if (!option.Frequencies.Contains(mode.dmDisplayFrequency))
                    option.Frequencies.Add(mode.dmDisplayFrequency);
            }
            // Ordered by width, then height: 1280x720, 1280x1024, 1920x1080; frequencies ascend
            // within each size.
            options.Sort((a, b) => a.Width != b.Width ? a.Width.CompareTo(b.Width) : a.Height.CompareTo(b.Height));
            foreach (var option in options) option.Frequencies.Sort();
            return options;
        }

        public sealed class ResolutionOption
        {
            public int Width { get; set; }
            public int Height { get; set; }
            public List<int> Frequencies { get; } = new List<int>();
            public override string ToString() => Width + " x " + Height;
        }

        public sealed class FrequencyOption
        {
            public int Hz { get; set; }
            public override string ToString() => Hz + " Hz";
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DEVMODE devMode);

        /// <summary>
        /// Field order, sizes and the inline 32-character Unicode strings must match the native
        /// structure, since it is passed by reference and its size goes in dmSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }
    }
}
