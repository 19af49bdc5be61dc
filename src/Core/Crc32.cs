/*
 * Computes a file's CRC-32 by feeding it to System.IO.Hashing.Crc32 in 1 MiB chunks and reporting
 * the running byte count after each chunk, so hashing a large file can show progress.
 */
using System;
using System.IO;

namespace VelbeTo.Core
{
    public static class Crc32
    {
        /// <summary>Dosyanın CRC-32'si (crclist'teki değer); onRead o ana kadar okunan baytları alır.</summary>
        public static uint OfFile(string path, Action<long>? onRead = null)
        {
            var crc = new System.IO.Hashing.Crc32();
            // Buffer size 1 turns off FileStream's own buffering, since reads already come in 1
            // MiB blocks.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1);
            var buffer = new byte[1 << 20];
            long total = 0;
            int n;
            while ((n = file.Read(buffer, 0, buffer.Length)) > 0)
            {
                crc.Append(buffer.AsSpan(0, n));
                total += n;
                onRead?.Invoke(total);
            }
            return crc.GetCurrentHashAsUInt32();
        }
    }
}
