/*
 * Manages the launcher's own executable file: moving from a legacy .bin name to the .exe name,
 * removing the .old copy left by a previous update, and swapping in a downloaded .new file.
 * TakeOverFromLegacy copies the running .bin over the .exe beside it, CleanupOld deletes the .old
 * that ApplyAndRestart leaves behind, and ApplyAndRestart renames the running file, moves the new
 * one into its place and starts it with the same arguments. All three work from CurrentExe, the
 * running process's main module path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace VelbeTo.Core
{
    /// <summary>
    /// Launcher kendini günceller: gerçek halinin (Hegemonya2.bin) yanına Hegemonya2.exe yazar.
    /// Windows'ta çalışan exe üzerine yazılamaz ama taşınabilir: eskisi .old'a alınır, yeni
    /// yerine geçer, yeniden başlatılır; .old bir sonraki açılışta silinir.
    /// </summary>
    public static class SelfUpdate
    {
        /// <summary>
        /// Patcher also uses this path to place the .new download beside the running file.
        /// </summary>
        public static string CurrentExe => Process.GetCurrentProcess().MainModule!.FileName!;

        /// <summary>"Hegemonya2.bin" olarak çalışıyorsak kendimizi yanındaki Hegemonya2.exe'ye kopyalarız.</summary>
        public static void TakeOverFromLegacy()
        {
            string self = CurrentExe;
            const string legacy = "Hegemonya2.bin";
            // Runs only when started under the legacy .bin name; under any other name it returns
            // at once.
            if (!string.Equals(Path.GetFileName(self), legacy, StringComparison.OrdinalIgnoreCase))
                return;

            string canonical = Path.Combine(Path.GetDirectoryName(self)!, "Hegemonya2.exe");
            // If the .exe already has the same CRC the copy is skipped; an error while hashing is
            // ignored and the copy is attempted.
            try { if (File.Exists(canonical) && Crc32.OfFile(canonical, null) == Crc32.OfFile(self, null)) return; }
            catch { }

            int me = Process.GetCurrentProcess().Id;
            // hedef exe'yi çalıştıran eski kopyalar kapatılır, yoksa üzerine yazılamaz
            foreach (var old in GameProcess.FindByPath(canonical))
            {
                try
                {
                    // Only other processes are killed, each given up to 3 seconds to exit.
                    if (old.Id != me) { old.Kill(); old.WaitForExit(3000); Log.Write("eski launcher kapatildi (pid {0})", old.Id); }
                }
                catch (Exception ex) { Log.Write("eski launcher kapatilamadi (pid {0}): {1}", old.Id, ex.Message); }
                finally { old.Dispose(); }
            }
            // dosya hâlâ kilitliyse kısa aralıklarla tekrar denenir
            bool copied = false;
            // Up to 480 attempts 250 ms apart, about two minutes, retrying only on IOException and
            // UnauthorizedAccessException; clearing attributes first lets a read-only target be
            // overwritten.
            for (int i = 0; i < 480; i++)
            {
                try
                {
                    if (File.Exists(canonical)) File.SetAttributes(canonical, FileAttributes.Normal);
                    File.Copy(self, canonical, overwrite: true);
                    Log.Write("eski launcher devralindi: {0} guncellendi", Path.GetFileName(canonical));
                    copied = true;
                    break;
                }
                catch (IOException) { Thread.Sleep(250); }
                catch (UnauthorizedAccessException) { Thread.Sleep(250); }
            }
            // kilit kalsa da devam: sonraki acilista tekrar denenir
            if (!copied)
                Log.Write("eski launcher devralinamadi: {0} kilitli kaldi (bir sonraki acilista tekrar denenir)",
                    Path.GetFileName(canonical));
        }

        public static void CleanupOld()
        {
            string old = CurrentExe + ".old";
            // Up to 10 attempts 300 ms apart, stopping as soon as the file is gone.
            for (int attempt = 0; attempt < 10 && File.Exists(old); attempt++)
            {
                try { File.Delete(old); }
                catch { Thread.Sleep(300); } // geçici olarak kilitli olabilir: birkaç kez dene
            }
        }

        public static void ApplyAndRestart(string newExe)
        {
            string current = CurrentExe;
            string old = current + ".old";
            // A leftover .old must go first because File.Move fails when the destination exists;
            // this delete is not caught, so a locked .old throws before anything is renamed.
            if (File.Exists(old)) File.Delete(old);
            File.Move(current, old);
            try
            {
                // If this move fails, the original is renamed back and the error rethrown, leaving
                // the launcher as it was.
                File.Move(newExe, current);
            }
            catch
            {
                File.Move(old, current); // geri al
                throw;
            }
            Log.Write("launcher guncellendi, yeniden baslatiliyor");
            // Arguments after the program name are passed on again, with those containing spaces
            // wrapped in quotes.
            string args = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => a.Contains(" ") ? $"\"{a}\"" : a));
            // The new process is started, but this one is not ended here.
            Process.Start(new ProcessStartInfo(current, args)
            {
                WorkingDirectory = Path.GetDirectoryName(current)!,
                UseShellExecute = false,
            });
        }
    }
}
