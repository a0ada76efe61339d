/*
 * Exercises PatchEngine against a local PatchServer and a fresh temp game folder for each test
 * instance. The constructor publishes a two-file manifest, and each test then changes server files
 * or the manifest. The cases cover a normal install, cache reuse, full repair, news fallback,
 * starting the game, manifest validation, a hash mismatch, kept player settings and cache trust.
 * Results are read from the game folder, the server's request list and
 * SmartVerification.Statistics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DorsaDex.Tests {
    public class PatchEngineTests : IDisposable {
        /// <summary>
        /// Map mixes non-ASCII and ASCII text, so byte-for-byte equality also checks that
        /// multi-byte UTF-8 content is copied unchanged.
        /// </summary>
        static readonly byte[] Version = Encoding.UTF8.GetBytes("2026.12.1\n"), Map = Encoding.UTF8.GetBytes("แผนที่ map data\n");
        readonly PatchServer server = new PatchServer();
        readonly string game = Support.TempDir();

        public PatchEngineTests() {
            server.Files["files/version.txt"] = Version; server.Files["files/data/maps/sample.txt"] = Map;
            server.Manifest("1", "version.txt", "data/maps/sample.txt");
        }
        public void Dispose() { server.Dispose(); }

        /// <summary>
        /// root serves as both the configured GameDirectory and the engine root, so a copied folder
        /// can be tested on its own.
        /// </summary>
        PatchEngine Engine(string root) {
            return new PatchEngine(new LauncherConfig { GameDirectory = root, PatchBaseUrl = server.Url, ManifestName = "manifest.json", NewsUrl = server.Url + "news.json", DiscordUrl = "https://discord.gg/example" }, root);
        }
        /// <summary>
        /// Manifest paths use forward slashes, and this converts them to the local separator.
        /// </summary>
        string Game(string relative) { return Path.Combine(game, relative.Replace('/', Path.DirectorySeparatorChar)); }

        /// <summary>
        /// Report adds under a lock because progress may arrive from other threads while the test
        /// reads the list.
        /// </summary>
        sealed class Recorder : IProgress<PatchProgress> { public readonly List<PatchProgress> Reports = new List<PatchProgress>(); public void Report(PatchProgress value) { lock (Reports) Reports.Add(value); } }

        [Fact]
        public async Task CheckForUpdatesInstallsTheManifestThenTakesUnchangedFilesFromTheCache() {
            using (PatchEngine engine = Engine(game)) {
                var progress = new Recorder();
                await engine.RunAsync(false, progress, CancellationToken.None);
                Assert.True(engine.Ready);
                Assert.Equal(Version, File.ReadAllBytes(Game("version.txt"))); Assert.Equal(Map, File.ReadAllBytes(Game("data/maps/sample.txt")));
                // The final report must reach 100 percent.
                Assert.Equal(100, progress.Reports[progress.Reports.Count - 1].Percent);
                // Uses the same lock the server thread takes when recording a path.
                lock (server.Requests) server.Requests.Clear();
                await engine.RunAsync(false, null, CancellationToken.None);
                // With nothing changed, the second run fetches only the manifest, and the
                // statistics show both files served from the cache.
                Assert.True(engine.Ready); Assert.Equal(new[] { "manifest.json" }, server.Requests);
                Assert.Contains("\"CacheHits\":2", SmartVerification.Statistics(engine.GameRoot));
            }
        }

        [Fact]
        public async Task RepairRehashesEveryFileAndRestoresOneChangedInPlace() {
            using (PatchEngine engine = Engine(game)) {
                await engine.RunAsync(false, null, CancellationToken.None);
                // Flipping one bit of the first byte keeps the file size the same, so only
                // rehashing can detect the damage.
                byte[] damaged = (byte[])Version.Clone(); damaged[0] ^= 1; File.WriteAllBytes(Game("version.txt"), damaged);
                await engine.RunAsync(true, null, CancellationToken.None);
                Assert.True(engine.Ready); Assert.Equal(Version, File.ReadAllBytes(Game("version.txt")));
                string statistics = SmartVerification.Statistics(engine.GameRoot);
                // Repair ignores the cache: there are no hits, both files are hashed, and the
                // damaged file is rewritten with the served content.
                Assert.Contains("\"CacheHits\":0", statistics); Assert.Contains("\"HashedFiles\":2", statistics);
            }
        }

        [Fact]
        public async Task NewsComesFromTheServerAndAnyFailureGivesTheDefaultNotice() {
            server.Files["news.json"] = Encoding.UTF8.GetBytes("{\"title\":\"ประกาศ\",\"message\":\"แพตช์ใหม่\"}");
            using (PatchEngine engine = Engine(game)) { News news = await engine.FetchNewsAsync(CancellationToken.None); Assert.Equal("ประกาศ", news.title); Assert.Equal("แพตช์ใหม่", news.message); }
            server.Files.Remove("news.json");
            // With news.json removed the server answers 404, and FetchNewsAsync returns its
            // built-in notice instead of throwing.
            using (PatchEngine engine = Engine(game)) { News news = await engine.FetchNewsAsync(CancellationToken.None); Assert.Equal("DorsaDex Vindictus Classic", news.title); Assert.Equal("ติดตามประกาศเพิ่มเติมได้ทาง Discord", news.message); }
        }

        [Fact]
        public async Task PlayStartsTheGameInItsFolderWithTheLaunchArgumentsAndRefusesWhatIsNotReady() {
            using (PatchEngine engine = Engine(game)) {
                // Before any run the engine is not Ready and refuses. After a run it throws
                // FileNotFoundException, because the manifest never installs the game executable.
                Assert.Throws<InvalidOperationException>(() => engine.BuildGameStartInfo());
                await engine.RunAsync(false, null, CancellationToken.None);
                Assert.Throws<FileNotFoundException>(() => engine.BuildGameStartInfo());
                File.Copy(Path.Combine(Support.RepoRoot, "build", "game", "vindictus.exe"), Game("vindictus.exe"));
                using (Process client = Process.Start(engine.BuildGameStartInfo())) {
                    try {
                        // The executable is expected to write two lines, which must be
                        // LaunchArguments and GameRoot. This shows the process got its arguments
                        // and ran in the game folder.
                        Support.WaitFor(() => File.Exists(Game("game-started.txt")) && File.ReadAllLines(Game("game-started.txt")).Length == 2);
                        Assert.Equal(new[] { PatchEngine.LaunchArguments, engine.GameRoot }, File.ReadAllLines(Game("game-started.txt")));
                        Assert.True(File.Exists(Game("cfg/uipos.cfg")));
                        // While that client is still running, a second start is refused with this
                        // message.
                        Assert.Equal("เกมเปิดอยู่แล้ว", Assert.Throws<InvalidOperationException>(() => engine.BuildGameStartInfo()).Message);
                    } finally { client.Kill(); client.WaitForExit(); }
                }
            }
        }

        [Fact]
        public async Task ManifestsThatCouldLeaveTheFolderOrContradictThemselvesAreRefused() {
            // This size and hash pair is valid for version.txt, so each manifest below is wrong
            // only in the way it was built to be.
            string entry = "\"size\":" + Version.Length + ",\"sha256\":\"" + PatchServer.Sha(Version) + "\"";
            // The four cases escape the folder with "..", list two paths differing only in letter
            // case, use one path as both a file and a parent folder, and give a malformed hash.
            foreach (string files in new[] {
                "{\"path\":\"../outside.txt\"," + entry + "}",
                "{\"path\":\"version.txt\"," + entry + "},{\"path\":\"VERSION.txt\"," + entry + "}",
                "{\"path\":\"data\"," + entry + "},{\"path\":\"data/version.txt\"," + entry + "}",
                "{\"path\":\"version.txt\",\"size\":" + Version.Length + ",\"sha256\":\"not-a-hash\"}" }) {
                server.Files["manifest.json"] = Encoding.UTF8.GetBytes("{\"version\":\"2\",\"files\":[" + files + "]}");
                using (PatchEngine engine = Engine(game)) {
                    await Assert.ThrowsAsync<InvalidDataException>(() => engine.RunAsync(false, null, CancellationToken.None));
                    Assert.False(engine.Ready);
                }
                // After each refusal the game folder holds only the engine's .dorsadex state
                // folder, so no game file was written.
                Assert.Equal(new[] { Game(".dorsadex") }, Directory.GetFileSystemEntries(game));
            }
        }

        [Fact]
        public async Task ADownloadWithTheWrongHashTouchesNoGameFileAndLeavesThePatchPending() {
            File.WriteAllText(Game("vindictus.exe"), "client");
            using (PatchEngine ready = Engine(game)) {
                await ready.RunAsync(false, null, CancellationToken.None);
                // The manifest is built from the first new bytes, then the served file is swapped,
                // so the download no longer matches the published hash.
                server.Files["files/version.txt"] = Encoding.UTF8.GetBytes("2026.12.2\n"); server.Manifest("2", "version.txt");
                server.Files["files/version.txt"] = Encoding.UTF8.GetBytes("2026.12.X\n");
                using (PatchEngine second = Engine(game)) await Assert.ThrowsAsync<InvalidDataException>(() => second.RunAsync(false, null, CancellationToken.None));
                // The old file stays in place, and pending.json records the unfinished patch.
                Assert.Equal(Version, File.ReadAllBytes(Game("version.txt")));
                Assert.True(File.Exists(Game(".dorsadex/pending.json")));
                // Even the engine that was Ready before now refuses to start the game while that
                // patch is pending.
                Assert.Equal("ยังมีแพตช์ที่ติดตั้งไม่เสร็จ กรุณาลองใหม่", Assert.Throws<InvalidOperationException>(() => ready.BuildGameStartInfo()).Message);
            }
        }

        [Fact]
        public async Task ThePlayersVideoSettingsAreKept() {
            // The server ships one resolution while the player's file has another. The run must
            // still report Ready and leave the player's file unchanged.
            server.Files["files/bin/config_material.txt"] = Encoding.UTF8.GetBytes("resolution=1280x720\n"); server.Manifest("1", "version.txt", "bin/config_material.txt");
            Directory.CreateDirectory(Game("bin")); File.WriteAllText(Game("bin/config_material.txt"), "resolution=3840x2160\n");
            using (PatchEngine engine = Engine(game)) { await engine.RunAsync(false, null, CancellationToken.None); Assert.True(engine.Ready); }
            Assert.Equal("resolution=3840x2160\n", File.ReadAllText(Game("bin/config_material.txt")));
        }

        [Fact]
        public async Task ACacheCopiedToAnotherGameFolderOrWithoutAFileListIsNotTrusted() {
            using (PatchEngine engine = Engine(game)) await engine.RunAsync(false, null, CancellationToken.None);
            string copy = Support.TempDir();
            // Copies every file, including the .dorsadex state, into a second folder.
            foreach (string file in Directory.GetFiles(game, "*", SearchOption.AllDirectories)) { string target = copy + file.Substring(game.Length); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(file, target); }
            // Empties the original folder's cache, giving the case of a cache without a file list.
            SmartVerification.Save(Game(".dorsadex/verified.json"), new Cache());
            // Both the copied cache, which describes another folder, and the emptied one must be
            // reported as INVALID_CACHE_REVALIDATED, with both files hashed again.
            foreach (string root in new[] { copy, game })
                using (PatchEngine engine = Engine(root)) {
                    await engine.RunAsync(false, null, CancellationToken.None);
                    string statistics = SmartVerification.Statistics(engine.GameRoot);
                    Assert.True(engine.Ready); Assert.Contains("\"CacheState\":\"INVALID_CACHE_REVALIDATED\"", statistics); Assert.Contains("\"HashedFiles\":2", statistics);
                }
        }
    }
}
