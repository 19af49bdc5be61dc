/*
 * Brings a game directory in line with a server-published file list and reports progress along the
 * way. RunAsync drives every step in a fixed order: it fetches an XML config, then a crclist
 * giving CRC, size, timestamp and relative path per file, optionally downloads a replacement
 * launcher, applies server-ordered deletions, compares local files and downloads the ones that
 * differ. Each download is an LZO-compressed file fetched into a temp folder, decompressed beside
 * its target, checked by CRC and size, then moved into place. Remote, set at the start of the run,
 * is read by every later step, and the speed, time-left and throttle fields carry state from one
 * progress callback to the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace VelbeTo.Core
{
    /// <summary>
    /// Outcome of RunAsync: Ready once all files match, RestartForUpdate when a verified new
    /// launcher sits at NewLauncherPath and patching stopped before touching any game file.
    /// </summary>
    public enum PatchResult
    {
        Ready,
        RestartForUpdate,   // yeni launcher devralındı, yeniden başlat
    }

    public sealed class Patcher
    {
        /// <summary>
        /// Set from the server config at the start of RunAsync; later steps dereference it with !
        /// and so must only run after LoadConfigAsync.
        /// </summary>
        public RemoteConfig? Remote { get; private set; }
        /// <summary>
        /// Null unless TrySelfUpdateAsync verified the downloaded launcher's CRC; then it holds the
        /// running executable's path plus .new.
        /// </summary>
        public string? NewLauncherPath { get; private set; } // kendini günceller: yeni exe buraya iner
        private readonly string _dir;
        /// <summary>
        /// CheckLocalFiles reads this on a background thread, so it must be set before RunAsync.
        /// </summary>
        public bool FullCheck { get; set; } // dosya zaman damgasına bakılmaz, hepsi hash'lenir
        /// <summary>
        /// Window clock for MeasureSpeed; restarted at each download session and after each
        /// one-second sample.
        /// </summary>
        private readonly Stopwatch _speedClock = Stopwatch.StartNew();
        private readonly IProgress<PatchStatus>? _progress;
        /// <summary>
        /// The single token observed by every loop, read and delay of the run; its cancellation is
        /// rethrown rather than retried.
        /// </summary>
        private readonly CancellationToken _ct;

        public Patcher(string gameDir, IProgress<PatchStatus>? progress, CancellationToken ct)
        {
            _dir = gameDir;
            _progress = progress;
            _ct = ct;
        }

        private static HttpClient CreateHttp()
        {
            // The timeout is infinite because each call applies its own limit through linked token
            // sources: 10 seconds for config text, 15 seconds for response headers and 30 seconds
            // per body read.
            var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Hegemonya2Launcher/1.0");
            return client;
        }

        /// <summary>
        /// One client shared by all Patcher instances and by other code in the assembly, so
        /// connections are reused.
        /// </summary>
        internal static readonly HttpClient Http = CreateHttp();

        public async Task<PatchResult> RunAsync()
        {
            // TrySelfUpdateAsync deletes only its .lz file, so the folder it used is cleared here
            // on the next run.
            TryDeleteDir(Path.Combine(_dir, "temp", "launcher")); // eski güncellemeden kalan yarım dosyalar

            Report("Sunucuya baglaniliyor...", null, 0, 0);
            Log.Write("config indiriliyor: {0}", Config.EffectiveConfigUrl);
            Remote = await LoadConfigAsync();
            Log.Write("config: run_path={0} crc=0x{1:x8} url={2}", Remote.RunPath, Remote.NewPatcherCrc, Remote.PatchUrl);

            Report("Dosya listesi indiriliyor...", null, 0, 0);
            var entries = await LoadCrcListAsync();
            Log.Write("crclist: {0} dosya", entries.Count);

            // Self-update is tried before any deletion or file check, so a restart leaves the game
            // directory untouched by this run.
            if (Config.SelfUpdateActive && await TrySelfUpdateAsync(entries))
                return PatchResult.RestartForUpdate;

            // Deletions run before the local check, so a file that is both listed for deletion and
            // present in the crclist is downloaded again.
            ApplyDeleteList();

            // launcher kendisi oyun dışı: kendini son indirmeye çevirme
            var files = entries.Where(e => !IsLauncherBin(e) && !IsMarker(e)).ToList();

            // kontroller tam ağ hızıyla: IO ana akışı bölmeyecek şekilde arka planda
            var todo = await Task.Run(() => CheckLocalFiles(files));
            Log.Write("kontrol: {0} dosya indirilecek", todo.Count);

            // The running-game check happens only when something must be written, so an open game
            // never blocks a run where everything already matches.
            if (todo.Count > 0)
            {
                // oyun açıkken dokunmak dosyayı kilitler, yarım kalır; önce uyar
                int running = GameProcess.CountRunning(SafePath(Remote.RunPath));
                if (running > 0)
                {
                    Log.Write("guncelleme bekliyor: {0} acik oyun var", running);
                    // Nothing has been written yet when this is thrown.
                    throw new GameRunningException(running);
                }
                await DownloadAllAsync(todo);
            }

            // A filePct of 100 bypasses the 50 ms throttle in Report, so this final state always
            // reaches the UI.
            Report("Oyun hazir", null, 100, 100);
            return PatchResult.Ready;
        }

        private async Task<RemoteConfig> LoadConfigAsync()
        {
            var xml = XDocument.Parse(await DownloadStringAsync(Config.EffectiveConfigUrl)).Root!;
            var cfg = new RemoteConfig
            {
                RunPath = (string?)xml.Attribute("run_path"),
                NewPatcherCrc = uint.Parse(((string?)xml.Attribute("new_patcher_crc32") ?? "0").Replace("0x", ""), NumberStyles.HexNumber),
            };

            var fg = xml.Element("foreground_patch");
            // Both the foreground_patch element and a non-empty run_path are required; without
            // them the run stops before any file work.
            if (fg is null || string.IsNullOrEmpty(cfg.RunPath))
                throw new InvalidDataException("Sunucu ayar dosyasi eksik.");

            // Trailing slashes are trimmed and plain http is upgraded to https before the version
            // folder is appended.
            var baseUrl = ((string?)fg.Attribute("crcpatch_url"))!.TrimEnd('/').Replace("http://", "https://");
            // A base ending in /patch and crcversion 7 give .../patch/7/, to which crclist and
            // each file path plus .lz are appended.
            cfg.PatchUrl = baseUrl + "/" + (string?)fg.Attribute("crcversion") + "/";

            // Paths are not checked here; a missing path attribute adds null, which SafePath
            // rejects inside ApplyDeleteList's catch, so it is only logged.
            foreach (var del in xml.Elements("delete_info"))
                cfg.DeleteList.Add((string?)del.Attribute("path"));

            return cfg;
        }

        private async Task<List<CrcEntry>> LoadCrcListAsync()
        {
            // The list lives in the versioned folder, so PatchUrl must already be built.
            var text = await DownloadStringAsync(Remote!.PatchUrl + "crclist");
            var list = new List<CrcEntry>();
            foreach (var raw in text.Split('\n'))
            {
                // Trimming carriage returns and spaces accepts both LF and CRLF files; blank lines
                // are skipped.
                var line = raw.Trim('\r', ' ');
                if (line.Length == 0) continue;
                // Splitting into at most five fields keeps everything after the fourth space as
                // the path; a line with fewer fields aborts the whole list.
                var f = line.Split(new[] { ' ' }, 5); // yol kısmında boşluk geçebilir
                if (f.Length != 5) throw new InvalidDataException("crclist satiri bozuk: " + line);
                // Field order is CRC in hex, size in decimal bytes, then the file time as two
                // decimal 32-bit halves, high first; halves 30000000 and 5 give 30000000 × 2^32 +
                // 5 in 100 ns FILETIME ticks.
                var entry = new CrcEntry
                {
                    Crc = uint.Parse(f[0], NumberStyles.HexNumber),
                    Size = long.Parse(f[1]),
                    FileTime = ((long)uint.Parse(f[2]) << 32) | uint.Parse(f[3]),
                    Path = f[4],
                };
                // One bad path throws and rejects the entire list, not just that entry.
                SafePath(entry.Path); // yol kaçışı burada yakalanır
                list.Add(entry);
            }
            return list;
        }

        /// <summary>Yerel dosyalar sunucu listesiyle karşılaştırılır. Hash, dosya zaman damgası değiştiyse
        /// alınır; böylece her açılışta tüm dosyalar hash'lenmez (genellikle GB'larca veri okunurdu).
        /// FullCheck açıksa zaman damgasına bakılmadan hepsi hash'lenir.</summary>
        private List<CrcEntry> CheckLocalFiles(List<CrcEntry> files)
        {
            var todo = new List<CrcEntry>();
            for (int i = 0; i < files.Count; i++)
            {
                _ct.ThrowIfCancellationRequested();
                var e = files[i];
                // Progress counts entries, not bytes: with 400 entries, entry 100 reports 25%.
                Report("Dosyalar kontrol ediliyor...", e.Path, 0, 100.0 * i / files.Count);

                string path = SafePath(e.Path);
                var info = new FileInfo(path);
                // A missing file or a size mismatch goes straight to the download list without
                // hashing.
                if (!info.Exists || info.Length != e.Size)
                {
                    todo.Add(e);
                    continue;
                }

                // dosyanın zaman damgası sunucu kaydıyla saniye düzeyinde eşitse hash'lemeye gerek kalmaz;
                // tam denetim bunu atlamaz
                if (!FullCheck &&
                    info.LastWriteTimeUtc.ToFileTimeUtc() / TimeSpan.TicksPerSecond == e.FileTime / TimeSpan.TicksPerSecond)
                    continue;

                // Reached only when the size matches and either the whole-second times differ or
                // FullCheck is set; the time test above divides by 10,000,000 ticks, so
                // 132000000005000000 and 132000000009999999 count as equal.
                if (Crc32.OfFile(path, null) == e.Crc)
                    TrySetTime(path, e.FileTime); // bir dahakine hash'lenmesin
                else
                    todo.Add(e);
            }
            return todo;
        }

        private void ApplyDeleteList()
        {
            // Each entry is handled on its own: a bad path or failed delete is logged and the loop
            // moves on, so deletions never stop the run.
            foreach (var rel in Remote!.DeleteList)
            {
                try
                {
                    string path = SafePath(rel);
                    if (File.Exists(path))
                    {
                        // Only files are removed; a listed directory fails File.Exists and is left
                        // alone.
                        File.Delete(path);
                        Log.Write("silindi (delete_info): {0}", rel);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("silinemedi: {0}: {1}", rel, ex.Message);
                }
            }
        }

        private async Task DownloadAllAsync(List<CrcEntry> todo)
        {
            // Overall progress is weighted by bytes over the whole list; done grows by an entry's
            // full size only after that file is in place.
            long total = todo.Sum(e => e.Size);
            long done = 0;
            string tempDir = Path.Combine(_dir, "temp", "launcher");
            Directory.CreateDirectory(tempDir);

            // Resetting the speed state keeps this session's first sample independent of earlier
            // downloads such as a launcher update.
            _speedBytes = 0; _speed = 0;
            _speedClock.Restart();
            var etaClock = Stopwatch.StartNew(); // kalan süre hesabı yalnız bu indirme oturumunu sayar

            for (int i = 0; i < todo.Count; i++)
            {
                var e = todo[i];
                string label = $"Indiriliyor ({i + 1}/{todo.Count})";

                await DownloadOneAsync(e, tempDir, (filePct, bps) =>
                {
                    // doneNow adds the current file's partial share: with 200 MB done and a 100 MB
                    // file at 50%, it is 250 MB.
                    double doneNow = done + e.Size * filePct / 100;
                    // The estimate appears only after 3 seconds and some progress, otherwise -1;
                    // at 250 of 1000 MB after 10 seconds it is (1000 − 250) × 10 / 250 = 30
                    // seconds.
                    _secondsLeft = etaClock.Elapsed.TotalSeconds >= 3 && doneNow > 0
                        ? (long)((total - doneNow) * etaClock.Elapsed.TotalSeconds / doneNow)
                        : -1;
                    // A zero total, possible when every entry has size 0, reports 100% instead of
                    // dividing by zero.
                    Report(label, e.Path, filePct, total == 0 ? 100 : 100.0 * doneNow / total, bps);
                });
                done += e.Size;
            }

            // -1 clears the estimate so later reports, such as the final ready state, show no time
            // left.
            _secondsLeft = -1;
            // The temp folder is removed only after every file succeeded; an exception leaves it
            // for RunAsync's cleanup on the next run.
            TryDeleteDir(tempDir);
        }

        private async Task DownloadOneAsync(CrcEntry e, string tempDir, Action<double, long> onProgress)
        {
            string target = SafePath(e.Path);
            // A fresh GUID name per call keeps .lz files of different entries apart; this entry's
            // attempts all reuse it.
            string lzTmp = Path.Combine(tempDir, Guid.NewGuid().ToString("N") + ".lz");
            // The decompressed copy sits next to its target so the final ReplaceFile is a move
            // within the same directory.
            string outTmp = target + ".hmnew";

            Exception? last = null;
            // Up to four attempts with waits of 2, 4 and 6 seconds between them; no wait follows
            // the last failure.
            for (int attempt = 1; attempt <= 4; attempt++)
            {
                try
                {
                    // Backslashes in listed paths become URL slashes; the download phase is scaled
                    // to 0–90% of the file's progress, so half the compressed data reports 45%.
                    await DownloadFileAsync(Remote!.PatchUrl + e.Path.Replace('\\', '/') + ".lz", lzTmp,
                        (pct, bps) => onProgress(pct * 0.9, bps));

                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Decompression fills the remaining 90–100%: reading half the compressed file
                    // reports 95, and Math.Max keeps an empty .lz from dividing by zero.
                    long lzLen = new FileInfo(lzTmp).Length;
                    await Task.Run(() => Lzo1x.DecompressFile(lzTmp, outTmp,
                        read => onProgress(90 + 10.0 * Math.Min(read, lzLen) / Math.Max(lzLen, 1), 0)));

                    uint crc = await Task.Run(() => Crc32.OfFile(outTmp, null));
                    // Both CRC and size must match the crclist entry before the target is touched;
                    // a mismatch is handled like any other failure and retried.
                    if (crc != e.Crc || new FileInfo(outTmp).Length != e.Size)
                        throw new InvalidDataException($"dogrulama tutmadi (crc {crc:x8}, beklenen {e.Crc:x8})");

                    ReplaceFile(outTmp, target);
                    // Stamping the server time after the move lets the next CheckLocalFiles skip
                    // hashing this file.
                    TrySetTime(target, e.FileTime);
                    TryDelete(lzTmp);
                    Log.Write("indirildi: {0}", e.Path);
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) when (GameProcess.IsSharingViolation(ex))
                {
                    // oyun kapattık sandık ama kapanmadı (veya dışarıdan açılmış): yarım kalmasın
                    Log.Write("dosya kullanimda: {0}: {1}", e.Path, ex.Message);
                    // A locked file is not retried: temp files are removed and FileInUseException
                    // ends the whole download run.
                    TryDelete(lzTmp);
                    TryDelete(outTmp);
                    throw new FileInUseException(e.Path, ex);
                }
                catch (Exception ex)
                {
                    // Cancellation was rethrown above and is never retried; a cancel during the
                    // backoff wait also ends the loop through Task.Delay's token.
                    last = ex;
                    Log.Write("deneme {0}/{1} basarisiz: {2}: {3}", attempt, 4, e.Path, ex.Message);
                    TryDelete(lzTmp);
                    TryDelete(outTmp);
                    if (attempt < 4) await Task.Delay(2000 * attempt, _ct);
                }
            }
            // Reached only after four failures; the last error becomes the inner exception.
            throw new IOException($"{e.Path} indirilemedi.\n{last?.Message}", last);
        }

        private async Task DownloadFileAsync(string url, string dest, Action<double, long> onProgress)
        {
            HttpResponseMessage response;
            // The 15-second limit covers only the wait for response headers; this source is
            // disposed before the body is read, which has its own per-read limit.
            using (var headerCts = CancellationTokenSource.CreateLinkedTokenSource(_ct))
            {
                headerCts.CancelAfter(TimeSpan.FromSeconds(15));
                try
                {
                    // A cancellation caused by the header limit, not the caller's token, becomes
                    // TimeoutException so DownloadOneAsync retries it instead of treating it as a
                    // user cancel.
                    response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, headerCts.Token);
                }
                catch (OperationCanceledException) when (!_ct.IsCancellationRequested)
                {
                    throw new TimeoutException("sunucu cevap vermiyor"); // başlıklar 15 sn içinde gelmedi
                }
            }

            // Ownership of the response moves to a using declaration here because it was assigned
            // inside the timeout block.
            using var resp = response;
            resp.EnsureSuccessStatusCode();
            // A missing Content-Length gives -1, which reports 0% file progress and skips the
            // completeness check at the end.
            long length = resp.Content.Headers.ContentLength ?? -1;

            // FileMode.Create truncates any earlier partial file at dest, so a retry starts from
            // an empty file.
            using (var src = await resp.Content.ReadAsStreamAsync())
                using (var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true))
                {
                    var buf = new byte[65536];
                    long got = 0;
                    while (true)
                    {
                        // Each read races a 30-second delay, so a stalled connection fails instead
                        // of waiting indefinitely.
                        var read = src.ReadAsync(buf, 0, buf.Length, _ct);
                        if (await Task.WhenAny(read, Task.Delay(30000, _ct)) != read)
                            throw new TimeoutException("sunucu cevap vermiyor"); // 30 sn boyunca veri gelmedi
                        int n = await read;
                        if (n == 0) break;
                        await dst.WriteAsync(buf, 0, n, _ct);
                        got += n;
                        // Speed is measured per chunk of up to 64 KB; the percentage is bytes
                        // received over Content-Length.
                        onProgress(length > 0 ? 100.0 * got / length : 0, MeasureSpeed(n));
                    }

                    // A body shorter than the announced length, ended by a closed connection,
                    // counts as a failed download.
                    if (length > 0 && got != length)
                        throw new IOException("indirme yarim kaldi");
                }
        }

        private async Task<string> DownloadStringAsync(string url)
        {
            // Four attempts with 2, 4 and 6 second waits, each under its own 10-second limit
            // covering request and buffered body.
            Exception? last = null;
            for (int attempt = 1; attempt <= 4; attempt++)
            {
                try
                {
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(_ct);
                    cts.CancelAfter(TimeSpan.FromSeconds(10));
                    using var resp = await Http.GetAsync(url, cts.Token);
                    resp.EnsureSuccessStatusCode();
                    return await resp.Content.ReadAsStringAsync();
                }
                catch (OperationCanceledException) when (_ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // A timeout from the 10-second source lands here and is retried, because only
                    // cancellation of the caller's token is rethrown above.
                    last = ex;
                    Log.Write("deneme {0}: {1}: {2}", attempt, url, ex.Message);
                    if (attempt < 4) await Task.Delay(2000 * attempt, _ct);
                }
            }
            // After the fourth failure the user-facing message is thrown with the last error as
            // inner exception.
            throw new IOException("Sunucuya ulaşılamadı. GoodbyeDPI gibi bir program açıksa kapatıp Tekrar Dene'ye basın.", last);
        }

        private async Task<bool> TrySelfUpdateAsync(List<CrcEntry> entries)
        {
            // A configured CRC of 0 disables self-update.
            if (Remote!.NewPatcherCrc == 0) return false;
            string self = SelfUpdate.CurrentExe;
            uint current = await Task.Run(() => Crc32.OfFile(self, null));
            // The running executable is hashed on every run; if it already matches the configured
            // CRC there is nothing to do.
            if (current == Remote.NewPatcherCrc) return false;

            var bin = entries.FirstOrDefault(IsLauncherBin);
            // The update proceeds only when the crclist has the launcher entry with exactly the
            // configured CRC, so a config and list out of step skip the update rather than fail.
            if (bin is null || bin.Crc != Remote.NewPatcherCrc) return false;

            Log.Write("launcher guncelleniyor: 0x{0:x8} -> 0x{1:x8}", current, bin.Crc);
            string tempDir = Path.Combine(_dir, "temp", "launcher");
            Directory.CreateDirectory(tempDir);
            string lzTmp = Path.Combine(tempDir, "launcher.lz");
            string newExe = self + ".new"; // her zaman çalışan exe'nin yanına: bkz. SelfUpdate.CurrentExe
            await DownloadFileAsync(Remote.PatchUrl + "Hegemonya2.bin.lz", lzTmp,
                (pct, bps) => Report("Launcher guncelleniyor...", null, pct, 0, bps));
            await Task.Run(() => Lzo1x.DecompressFile(lzTmp, newExe, null));
            TryDelete(lzTmp);
            // A CRC mismatch deletes the new executable and throws, which aborts RunAsync before
            // any game file is checked.
            if (Crc32.OfFile(newExe, null) != bin.Crc)
            {
                TryDelete(newExe);
                throw new InvalidDataException("Yeni launcher dogrulanamadi.");
            }
            // Returning true makes RunAsync return RestartForUpdate; the verified file stays at
            // the running path plus .new.
            NewLauncherPath = newExe;
            return true;
        }

        private static bool IsLauncherBin(CrcEntry e)
            => string.Equals(e.Path, "Hegemonya2.bin", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Entries named .hmdir in any folder are excluded from checks and downloads; the name
        /// match is case-sensitive.
        /// </summary>
        private static bool IsMarker(CrcEntry e) => Path.GetFileName(e.Path) == ".hmdir";

        private string SafePath(string relPath)
        {
            // Rejects empty or whitespace, absolute paths and any path containing .., even inside
            // a name such as a..b; accepted paths are combined under the game directory.
            if (string.IsNullOrWhiteSpace(relPath) || Path.IsPathRooted(relPath) || relPath.Contains(".."))
                throw new InvalidDataException("gecersiz dosya yolu: " + relPath);
            return Path.Combine(_dir, relPath);
        }

        /// <summary>Hedef dosya varsa öznitelikleri normale çekilip silinir, ardından yeni dosya
        /// yerine taşınır.</summary>
        private static void ReplaceFile(string src, string dst)
        {
            // File.Move without overwrite fails if the destination exists, so the old file is
            // removed first; clearing attributes lets a read-only file be deleted.
            if (File.Exists(dst))
            {
                File.SetAttributes(dst, FileAttributes.Normal);
                File.Delete(dst);
            }
            File.Move(src, dst);
        }

        private static void TrySetTime(string path, long fileTime)
        {
            // A failure only logs; the file keeps its current time and is hashed again on the next
            // run.
            try { File.SetLastWriteTimeUtc(path, DateTime.FromFileTimeUtc(fileTime)); }
            catch (Exception ex) { Log.Write("tarih ayarlanamadi: {0}: {1}", path, ex.Message); }
        }

        private static void TryDelete(string path)
        {
            // Any error is swallowed, so cleanup never fails a download.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        private static void TryDeleteDir(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch { }
            try
            {
                // The parent, the temp folder, is also removed once it is empty; both steps
                // swallow errors.
                string? parent = Path.GetDirectoryName(path);
                if (parent != null && Directory.Exists(parent) && Directory.GetFileSystemEntries(parent).Length == 0)
                    Directory.Delete(parent);
            }
            catch { }
        }

        /// <summary>
        /// Byte count for the current one-second window; reset at each DownloadAllAsync together
        /// with the smoothed speed below.
        /// </summary>
        private long _speedBytes;
        private long _speed;

        private long MeasureSpeed(int bytes)
        {
            _speedBytes += bytes;
            long ms = _speedClock.ElapsedMilliseconds;
            // A new figure is produced only after a full second; before that the previous smoothed
            // value is returned, which is 0 at the start.
            if (ms >= 1000)
            {
                long bps = _speedBytes * 1000 / ms;
                // The first sample is taken as is; later ones weigh old 60% and new 40%, so 1000
                // and then 2000 bytes per second give 1400.
                _speed = _speed == 0 ? bps : (_speed * 6 + bps * 4) / 10; // hafif yumuşatma
                _speedBytes = 0;
                _speedClock.Restart();
            }
            return _speed;
        }

        /// <summary>
        /// -1 means no estimate; DownloadAllAsync sets it while downloading and Report copies it
        /// into each status.
        /// </summary>
        private long _secondsLeft = -1;
        private readonly Stopwatch _reportClock = Stopwatch.StartNew();
        private string? _lastStage, _lastFile;
        /// <summary>
        /// Last nonzero speed, kept so reports without a speed, such as decompression progress,
        /// still show the recent rate.
        /// </summary>
        private long _lastBps;

        private void Report(string stage, string? file, double filePct, double totalPct, long bps = 0)
        {
            if (_progress == null) return;
            if (bps > 0) _lastBps = bps;
            // aşama/dosya değişmediyse ve her 50 ms'den sık ise geç: UI thread'ini boğmasın
            if (stage == _lastStage && file == _lastFile && filePct < 100 && _reportClock.ElapsedMilliseconds < 50)
                return;
            // The clock restarts only when a report is actually sent, so the 50 ms gap is measured
            // from the last delivered status.
            _reportClock.Restart();
            _lastStage = stage; _lastFile = file;
            _progress.Report(new PatchStatus
            {
                Stage = stage,
                FileName = file,
                FilePercent = filePct,
                TotalPercent = totalPct,
                BytesPerSecond = _lastBps,
                SecondsLeft = _secondsLeft,
            });
        }
    }
}
