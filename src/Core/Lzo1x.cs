/*
 * Streams an LZO1X-compressed file to disk. Decoder reads input through a 64 KiB buffer and
 * decodes each command byte according to the state left by the previous one. Output goes into a
 * circular 64 KiB window that is written to disk each time it fills, and once more for the
 * remainder at the end; back references copy out of that window.
 */
using System;
using System.IO;

namespace VelbeTo.Core
{
    /// <summary>
    /// LZO1X açıcı. Bir .lz dosyası, liblzo2'nin lzo1x sıkıştırıcılarının bütün dosya için yazdığı tek bir
    /// akıştır ve akış sonu işaretiyle biter. Dosyalar GB'larca olabildiğinden akış okunurken açılır:
    /// bellekte yalnız geri başvuru penceresi (en çok 48 KiB geri) tutulur.
    /// </summary>
    public static class Lzo1x
    {
        /// <summary>onRead o ana kadar okunan sıkıştırılmış baytları alır. Bozuk ya da yarım akış:
        /// InvalidDataException.</summary>
        public static void DecompressFile(string lzPath, string outPath, Action<long>? onRead)
        {
            using var input = new FileStream(lzPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1);
            using var output = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None, 1);
            new Decoder(input, output, onRead).Run();
        }

        private sealed class Decoder
        {
            /// <summary>
            /// A power of two above 0xBFFF, so positions wrap with a mask and every reachable byte
            /// is still present.
            /// </summary>
            private const int WindowSize = 1 << 16; // en uzak geri başvuru 0xBFFF
            private const int WindowMask = WindowSize - 1;

            private readonly Stream _in, _out;
            private readonly Action<long>? _onRead;
            private readonly byte[] _inBuf = new byte[1 << 16];
            private int _inPos, _inLen;
            private long _read;
            private readonly byte[] _window = new byte[WindowSize]; // dolunca diske yazılır, geri başvurular için kalır
            private long _written;

            public Decoder(Stream input, Stream output, Action<long>? onRead)
            {
                _in = input;
                _out = output;
                _onRead = onRead;
            }

            public void Run()
            {
                // Komut baytının anlamı, öncesinde ne geldiğine bağlıdır:
                // 0: eşleşme (ya da başlangıç), 1: uzun değişmez dizisi, 2: eşleşme + 1-3 değişmez bayt.
                int state = 0;
                int t = Next();
                // A first byte above 17 is a literal run of t - 17 bytes: 20 copies 3 and sets
                // state 2, while 25 copies 8 and sets state 1.
                if (t > 17)
                {
                    Literals(t - 17);
                    state = t - 17 < 4 ? 2 : 1;
                    t = Next();
                }
                while (true)
                {
                    int trailing;
                    if (t >= 64)
                    {
                        int b = Next();
                        // Match of 3 to 8 bytes up to 2 KiB back: t = 0x6D and b = 2 give length
                        // 4, distance 1 + 3 + 16 = 20, and one trailing literal.
                        Match(1 + ((t >> 2) & 7) + (b << 3), (t >> 5) + 1);
                        trailing = t & 3;
                    }
                    else if (t >= 32)
                    {
                        long length = Length(t & 31, 31) + 2;
                        int b0 = Next(), b1 = Next();
                        Match(1 + (b0 >> 2) + (b1 << 6), length);
                        trailing = b0 & 3;
                    }
                    else if (t >= 16)
                    {
                        long length = Length(t & 7, 7) + 2;
                        int b0 = Next(), b1 = Next();
                        // Bit 3 of t adds 16 KiB on top of the fixed 0x4000, reaching at most
                        // 0xBFFF; a raw distance of 0 marks the end.
                        long distance = ((t & 8) << 11) + (b0 >> 2) + (b1 << 6);
                        if (distance == 0) break; // akış sonu
                        Match(distance + 0x4000, length);
                        trailing = b0 & 3;
                    }
                    else if (state == 0)
                    {
                        // Only here does a small t mean literals, t + 3 of them, e.g. t = 1 copies
                        // 4.
                        Literals(Length(t, 15) + 3);
                        state = 1;
                        t = Next();
                        continue;
                    }
                    else
                    {
                        int b = Next();
                        // After a long literal run a small t is a 3-byte match 2049 or more back;
                        // after 1 to 3 trailing literals it is a 2-byte match within 1 KiB.
                        if (state == 1) Match(0x801 + (t >> 2) + (b << 2), 3);
                        else Match(1 + (t >> 2) + (b << 2), 2);
                        trailing = t & 3;
                    }
                    Literals(trailing);
                    state = trailing == 0 ? 0 : 2;
                    t = Next();
                }
                // Bytes after the end marker, whether buffered or still in the file, count as
                // corruption.
                if (_inPos < _inLen || _in.ReadByte() >= 0)
                    throw new InvalidDataException("LZO akisi bozuk: sonda fazla veri");
                // Writes what came after the last full flush, e.g. 70000 bytes written leaves
                // 4464.
                _out.Write(_window, 0, (int)(_written & WindowMask));
            }

            private int Next()
            {
                // Input running out before the end marker means a truncated stream; onRead sees
                // the cumulative compressed count once per refill.
                if (_inPos == _inLen)
                {
                    _inLen = _in.Read(_inBuf, 0, _inBuf.Length);
                    _inPos = 0;
                    if (_inLen == 0) throw new InvalidDataException("LZO akisi yarim kalmis");
                    _read += _inLen;
                    _onRead?.Invoke(_read);
                }
                return _inBuf[_inPos++];
            }

            /// <summary>Komuttaki uzunluk 0 ise uzunluk sıfır baytlarla (her biri 255) ve bir son baytla uzar.</summary>
            private long Length(int t, int bits)
            {
                if (t != 0) return t;
                long zeros = 0;
                int b;
                while ((b = Next()) == 0) zeros += 255;
                // Bytes 0, 0, 5 with a second argument of 15 give 510 + 15 + 5 = 530.
                return zeros + bits + b;
            }

            private void Put(byte b)
            {
                _window[_written & WindowMask] = b;
                if ((++_written & WindowMask) == 0) _out.Write(_window, 0, WindowSize);
            }

            private void Literals(long count)
            {
                for (; count > 0; count--) Put((byte)Next());
            }

            private void Match(long distance, long length)
            {
                // Copying byte by byte lets a distance shorter than the length repeat data:
                // distance 1 with length 5 repeats the last byte five times.
                if (distance > _written) throw new InvalidDataException("LZO akisi bozuk: gecersiz geri basvuru");
                for (; length > 0; length--) Put(_window[(_written - distance) & WindowMask]);
            }
        }
    }
}
