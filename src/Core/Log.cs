/*
 * Keeps one log path, set by Init, appends one timestamped line per Write call, and can open
 * Explorer with that file selected.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace VelbeTo.Core
{
    /// <summary>Launcher klasöründeki launcher.log dosyasına zaman damgalı satırlar yazar.</summary>
    public static class Log
    {
        private static readonly object Gate = new object();
        private static string? _path;

        public static void Init(string dir)
        {
            _path = Path.Combine(dir, "launcher.log");
        }

        /// <summary>Init'ten önce hiçbir şey yazmaz; her iş parçacığından çağrılabilir.</summary>
        public static void Write(string format, params object?[] args)
        {
            if (_path == null) return;
            // Each line is local time to the millisecond, two spaces, then the message formatted
            // with the invariant culture.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  "
                + string.Format(CultureInfo.InvariantCulture, format, args) + Environment.NewLine;
            // Writers take turns under the lock, so lines from different threads never interleave.
            lock (Gate)
            {
                try { File.AppendAllText(_path, line); }
                catch { } // günlük yazılamıyorsa launcher yine de çalışır
            }
        }

        public static void ShowInExplorer()
        {
            if (_path == null) return;
            // /select opens the containing folder with the file highlighted; the quotes keep paths
            // with spaces intact.
            try { Process.Start("explorer.exe", "/select,\"" + _path + "\""); }
            catch (Exception ex) { Write("gunluk acilamadi: {0}", ex.Message); }
        }
    }
}
