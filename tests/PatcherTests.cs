/*
 * End-to-end tests that run Patcher against a local patch server. They cover the first update with
 * no refetch, size-and-time checks versus full hashing, launcher self-update, refusal while the
 * game runs, and rejection of a bad download, an unreachable server and a path escaping the game
 * folder. They also cover the sharing-violation check and a truncated LZO stream.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VelbeTo.Core;
using VelbeTo.Stubs;
using Xunit;

namespace VelbeTo.Tests
{
    public class PatcherTests
    {
        /// <summary>
        /// Fixed timestamp given to published files; the first test expects it as the installed
        /// file's write time.
        /// </summary>
        static readonly DateTime Time = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>Over 64 KiB, with a block repeated 40,000 bytes back.</summary>
        static byte[] FarRepeats()
        {
            // The fixed seed 7 makes the random block identical on every run.
            var block = new byte[30000];
            new Random(7).NextBytes(block);
            var text = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("hegemonya ", 1000)));
            // 30000 random bytes, 10000 text bytes, then the block again: 70000 bytes, so the
            // decoder's 64 KiB window wraps, and the repeat sits 40000 bytes back, beyond 16 KiB.
            return block.Concat(text).Concat(block).ToArray();
        }

        [Fact]
        public async Task UpdateOnOpenFetchesChangedFilesOnce()
        {
            await using var site = await TestSite.StartAsync();
            byte[] small = Encoding.UTF8.GetBytes("merhaba"), big = FarRepeats();
            site.Publisher.Publish("a.txt", small, Time);
            site.Publisher.Publish("sub/big.bin", big, Time);
            // old.txt is created locally and is expected to be gone after the update.
            site.Publisher.WriteConfig("game", 0, "old.txt");
            File.WriteAllText(site.Game("old.txt"), "eski");

            var reports = new ConcurrentQueue<PatchStatus>();
            var patcher = new Patcher(site.GameDir, new Progress<PatchStatus>(reports.Enqueue), CancellationToken.None);
            Assert.Equal(PatchResult.Ready, await patcher.RunAsync());

            Assert.Equal(small, File.ReadAllBytes(site.Game("a.txt")));
            Assert.Equal(big, File.ReadAllBytes(site.Game("sub/big.bin")));
            // The installed file takes the published write time.
            Assert.Equal(Time, File.GetLastWriteTimeUtc(site.Game("sub/big.bin")));
            Assert.False(File.Exists(site.Game("old.txt")));
            // Progress<T> delivers reports asynchronously, so the final 100% report is awaited for
            // up to 5 seconds.
            Assert.True(SpinWait.SpinUntil(() => reports.Any(r => r.Stage == "Oyun hazir" && r.TotalPercent == 100), 5000));
            Assert.Contains(reports, r => r.FileName == "sub/big.bin" && r.Stage.StartsWith("Indiriliyor"));

            // Nothing is fetched again: the server no longer has the packed files.
            foreach (string lz in Directory.GetFiles(site.Publisher.PatchDir, "*.lz", SearchOption.AllDirectories))
                File.Delete(lz);
            // Any download would now fail, so Ready proves both files were judged current.
            Assert.Equal(PatchResult.Ready, await site.PatchAsync());
        }

        [Fact]
        public async Task RepairHashesFilesWhoseSizeAndTimeMatch()
        {
            await using var site = await TestSite.StartAsync();
            site.Publisher.Publish("a.txt", Encoding.UTF8.GetBytes("0123456789"), Time);
            site.Publisher.WriteConfig("game");
            await site.PatchAsync();

            File.WriteAllText(site.Game("a.txt"), "9876543210");
            // Same length and restored write time: the ordinary update must leave the file alone.
            File.SetLastWriteTimeUtc(site.Game("a.txt"), Time);
            await site.PatchAsync();
            Assert.Equal("9876543210", File.ReadAllText(site.Game("a.txt")));   // only size and time are compared

            // A full check hashes every file and restores the published content.
            await site.PatchAsync(fullCheck: true);
            Assert.Equal("0123456789", File.ReadAllText(site.Game("a.txt")));

            // A file whose time differs is hashed on an ordinary update too.
            File.WriteAllText(site.Game("a.txt"), "9876543210");
            await site.PatchAsync();
            Assert.Equal("0123456789", File.ReadAllText(site.Game("a.txt")));
        }

        [Fact]
        public async Task NewLauncherIsFetchedNextToTheRunningExe()
        {
            await using var site = await TestSite.StartAsync();
            byte[] launcher = Encoding.UTF8.GetBytes("yeni launcher");
            site.Publisher.Publish("Hegemonya2.bin", launcher, Time);
            // The second argument is the CRC-32 of the published launcher bytes.
            site.Publisher.WriteConfig("game", System.IO.Hashing.Crc32.HashToUInt32(launcher));

            var patcher = new Patcher(site.GameDir, null, CancellationToken.None);
            try
            {
                Assert.Equal(PatchResult.RestartForUpdate, await patcher.RunAsync());
                // The new launcher lands beside the running test host's executable, hence the
                // cleanup in finally.
                Assert.Equal(SelfUpdate.CurrentExe + ".new", patcher.NewLauncherPath);
                Assert.Equal(launcher, File.ReadAllBytes(patcher.NewLauncherPath!));
            }
            finally
            {
                File.Delete(SelfUpdate.CurrentExe + ".new");
            }
        }

        [Fact]
        public async Task RunningGameBlocksTheUpdate()
        {
            await using var site = await TestSite.StartAsync();
            site.Publisher.Publish("a.txt", Encoding.UTF8.GetBytes("merhaba"), Time);
            site.Publisher.WriteConfig("game");
            // A copy of /bin/sleep named like the game executable gives a real running process
            // with that path; this needs a system that has /bin/sleep.
            File.Copy("/bin/sleep", site.Game("game"));
            using var game = Process.Start(site.Game("game"), "30");
            try
            {
                var blocked = await Assert.ThrowsAsync<GameRunningException>(() => site.PatchAsync());
                // Exactly one instance is found, and nothing was installed.
                Assert.Equal(1, blocked.Count);
                Assert.False(File.Exists(site.Game("a.txt")));
            }
            finally
            {
                game.Kill();
                game.WaitForExit();
            }
        }

        [Fact]
        public async Task FileThatFailsItsCheckIsNotPutInPlace()
        {
            await using var site = await TestSite.StartAsync();
            site.Publisher.Publish("a.txt", Encoding.UTF8.GetBytes("merhaba"), Time);
            site.Publisher.WriteConfig("game");
            // The packed file now decodes to bytes that differ from the published ones in the case
            // of one letter.
            File.WriteAllBytes(Path.Combine(site.Publisher.PatchDir, "a.txt.lz"),
                PatchPublisher.Compress(Encoding.UTF8.GetBytes("merhabA")));

            await Assert.ThrowsAsync<IOException>(() => site.PatchAsync());
            Assert.False(File.Exists(site.Game("a.txt")));
            // Neither the target nor a.txt.hmnew may remain.
            Assert.False(File.Exists(site.Game("a.txt.hmnew")));
        }

        [Fact]
        public async Task UnreachableServerFailsAfterRetries()
        {
            await using var site = await TestSite.StartAsync();
            // Overrides the URL that TestSite set with one on loopback port 9, where no patch
            // server runs; DisposeAsync clears it afterwards.
            Environment.SetEnvironmentVariable("HEGEMONYA2_CONFIG_URL", "https://127.0.0.1:9/config.xml");
            await Assert.ThrowsAsync<IOException>(() => site.PatchAsync());
        }

        [Fact]
        public async Task PathOutsideTheGameFolderIsRefused()
        {
            await using var site = await TestSite.StartAsync();
            site.Publisher.WriteConfig("game");
            // A crclist entry whose path climbs out of the game folder with ../ must be refused.
            File.WriteAllText(Path.Combine(site.Publisher.PatchDir, "crclist"), "0 1 0 0 ../disari.txt\n");
            await Assert.ThrowsAsync<InvalidDataException>(() => site.PatchAsync());
        }

        [Fact]
        public void OnlyWindowsSharingAndLockViolationsMeanFileInUse()
        {
            Assert.True(GameProcess.IsSharingViolation(new IOException("", unchecked((int)0x80070020))));
            Assert.True(GameProcess.IsSharingViolation(new IOException("", unchecked((int)0x80070021))));
            // Any other HResult, such as 0x80070005, does not count.
            Assert.False(GameProcess.IsSharingViolation(new IOException("", unchecked((int)0x80070005))));
        }

        [Fact]
        public void CutLzoStreamIsRefused()
        {
            string dir = Directory.CreateTempSubdirectory("hegemonya2-").FullName;
            try
            {
                byte[] packed = PatchPublisher.Compress(FarRepeats());
                // Dropping the last 10 bytes removes the end marker, so decoding must stop with
                // InvalidDataException.
                File.WriteAllBytes(Path.Combine(dir, "a.lz"), packed.AsSpan(0, packed.Length - 10).ToArray());
                Assert.Throws<InvalidDataException>(() =>
                    Lzo1x.DecompressFile(Path.Combine(dir, "a.lz"), Path.Combine(dir, "a"), null));
            }
            finally
            {
                Directory.Delete(dir, recursive: true);
            }
        }
    }
}
