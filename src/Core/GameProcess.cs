/*
 * Finds the processes started from one executable: candidates are narrowed by file name, then kept
 * only if their main module path equals the full path. CountRunning reduces that to a number, and
 * IsSharingViolation recognises the IOExceptions that mean another program has a file open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace VelbeTo.Core
{
    public static class GameProcess
    {
        /// <summary>Bu exe dosyasından çalışan süreçler; çağıran Dispose eder.</summary>
        public static List<Process> FindByPath(string exePath)
        {
            string full = Path.GetFullPath(exePath);
            var found = new List<Process>();
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(full)))
            {
                bool same = false;
                // Paths are compared ignoring case; a main module that cannot be read leaves same
                // false.
                try { same = string.Equals(p.MainModule?.FileName, full, StringComparison.OrdinalIgnoreCase); }
                catch { } // başka kullanıcının ya da kapanmış süreç: bizim değil
                if (same) found.Add(p);
                else p.Dispose();
            }
            return found;
        }

        public static int CountRunning(string exePath)
        {
            var running = FindByPath(exePath);
            // Only the count is needed, so every handle is released at once.
            foreach (var p in running) p.Dispose();
            return running.Count;
        }

        /// <summary>Windows'un ERROR_SHARING_VIOLATION (32) ya da ERROR_LOCK_VIOLATION (33) hatası mı.</summary>
        public static bool IsSharingViolation(Exception ex)
        {
            return ex is IOException && ex.HResult is unchecked((int)0x80070020) or unchecked((int)0x80070021);
        }
    }
}
