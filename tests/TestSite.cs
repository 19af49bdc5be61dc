/*
 * Gives each test a temporary root holding a game folder and a site folder that a local
 * PatchServer serves, and sets the config URL variable to that server. On disposal it clears the
 * variable, stops the server and deletes the root.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using VelbeTo.Core;
using VelbeTo.Stubs;
using Xunit;

// The tests point the launcher at their own patch server through one process-wide setting.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelbeTo.Tests
{
    /// <summary>A game folder and a stand-in patch server that the launcher is pointed at.</summary>
    sealed class TestSite : IAsyncDisposable
    {
        private readonly string _root;
        private readonly PatchServer _server;

        public string GameDir { get; }
        public string SiteDir { get; }
        public PatchPublisher Publisher { get; }

        private TestSite(string root, PatchServer server)
        {
            _root = root;
            _server = server;
            GameDir = Path.Combine(root, "game");
            SiteDir = Path.Combine(root, "site");
            Directory.CreateDirectory(GameDir);
            Publisher = new PatchPublisher(SiteDir, server.Url);
            // Set last, after the folders exist; each new TestSite overwrites it, so every test
            // sees its own server.
            Environment.SetEnvironmentVariable("HEGEMONYA2_CONFIG_URL", server.Url + "config.xml");
        }

        public static async Task<TestSite> StartAsync()
        {
            string root = Directory.CreateTempSubdirectory("hegemonya2-").FullName;
            Directory.CreateDirectory(Path.Combine(root, "site"));
            // The site folder must exist before the server starts on it.
            return new TestSite(root, await PatchServer.StartAsync(Path.Combine(root, "site")));
        }

        public string Game(string path) => Path.Combine(GameDir, path);

        public Task<PatchResult> PatchAsync(bool fullCheck = false)
            => new Patcher(GameDir, null, CancellationToken.None) { FullCheck = fullCheck }.RunAsync();

        public async ValueTask DisposeAsync()
        {
            Environment.SetEnvironmentVariable("HEGEMONYA2_CONFIG_URL", null);
            // The server is stopped before its folder is deleted.
            await _server.DisposeAsync();
            Directory.Delete(_root, recursive: true);
        }
    }
}
