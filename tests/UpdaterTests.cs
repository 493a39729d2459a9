/*
 * The update run as MainForm joins it: fetch the manifest, scan the game folder, plan, apply;
 * then the rules of scanning, downloading, the mirror and its fallback.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Pioneer.Launcher.Tests {
    /// <summary>
    /// GameFolder gives each test a new temporary game folder with two FakeHandlers, one as the
    /// patch server and one as the mirror. Its Dispose also deletes the scan cache beside the test
    /// binary.
    /// </summary>
    public sealed class UpdaterTests : GameFolder {
        [Fact]
        public async Task FetchManifestReadsVersionFromPatchServer() {
            Serve("a.bin", "A");
            Manifest manifest = await NewUpdater().FetchManifestAsync(CancellationToken.None);
            Assert.Equal("1.2.3", manifest.Version);
            Assert.Equal("a.bin", manifest.Files.Single().Path);
            // Fetching the manifest makes exactly one request, and it downloads no files.
            Assert.Equal(new[] { "/manifest.json" }, Server.Requests);
        }

        [Fact]
        public async Task UnreachableServerThrowsHttpRequestException() {
            // The test binds a free port and then stops listening, so connecting is refused. This
            // Updater has no injected handlers.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var updater = new Updater(new Uri("http://127.0.0.1:" + port + "/"), Dir);
            await Assert.ThrowsAsync<HttpRequestException>(() => updater.FetchManifestAsync(CancellationToken.None));
        }

        [Fact]
        public void ScanLocalHashesEveryFileUnderNormalisedPaths() {
            WriteLocal("Data/Maps/A.bin", "map");
            WriteLocal("b.txt", "b");
            // Keys are relative paths in lowercase with forward slashes, so Data/Maps/A.bin
            // becomes data/maps/a.bin. The scan also stores one cache entry per file.
            var hashes = NewUpdater().ScanLocal(null, CancellationToken.None);
            Assert.Equal(Sha("map"), hashes["data/maps/a.bin"]);
            Assert.Equal(Sha("b"), hashes["b.txt"]);
            Assert.Equal(2, hashes.Count);
            Assert.Equal(2, ScanCache.Load().Count);
        }

        [Fact]
        public void ScanLocalReusesCachedHashOnlyWhileSizeAndWriteTimeMatch() {
            WriteLocal("a.bin", "A");
            NewUpdater().ScanLocal(null, CancellationToken.None);
            var cache = ScanCache.Load();
            // A cached hash that no file could have shows whether the next scan trusts the cache
            // or hashes the file again.
            cache["a.bin"].Sha256 = "cached";
            ScanCache.Save(cache);

            Assert.Equal("cached", NewUpdater().ScanLocal(null, CancellationToken.None)["a.bin"]);

            // Moving the write time back 5 s while the size stays the same makes the cache entry
            // no longer match, so the real hash is computed again.
            File.SetLastWriteTimeUtc(Local("a.bin"), File.GetLastWriteTimeUtc(Local("a.bin")).AddSeconds(-5));
            Assert.Equal(Sha("A"), NewUpdater().ScanLocal(null, CancellationToken.None)["a.bin"]);
        }

        [Fact]
        public async Task UpdateDownloadsMissingAndChangedAndDeletesStale() {
            WriteLocal("keep.txt", "old");
            WriteLocal("same.txt", "same");
            WriteLocal("old/stale.txt", "stale");
            // The expected total is 8, from "new" (3 bytes) plus "fresh" (5). same.txt already
            // matches and is never fetched, and deleting the stale file adds nothing to the total.
            Serve("keep.txt", "new", "Data/New.bin", "fresh", "same.txt", "same");
            Updater updater = NewUpdater();
            var reports = new Reports();

            Manifest manifest = await updater.FetchManifestAsync(CancellationToken.None);
            var plan = UpdatePlan.Compute(manifest, updater.ScanLocal(reports, CancellationToken.None));
            await updater.ApplyAsync(plan, manifest, reports, CancellationToken.None);

            Assert.Equal("new", File.ReadAllText(Local("keep.txt")));
            Assert.Equal("fresh", File.ReadAllText(Local("Data/New.bin")));
            Assert.False(File.Exists(Local("old/stale.txt")));
            // Downloads leave no .part files behind anywhere in the folder.
            Assert.Empty(Directory.GetFiles(Dir, "*.part", SearchOption.AllDirectories));
            Assert.DoesNotContain("/files/same.txt", Server.Requests);
            Progress last = reports.All.Last();
            Assert.Equal("更新完成", last.Message);
            Assert.Equal(8, last.Done);
            Assert.Equal(8, last.Total);
        }

        [Fact]
        public void MatchingInstallPlansNothing() {
            WriteLocal("a.bin", "A");
            Manifest manifest = Serve("a.bin", "A");
            var plan = UpdatePlan.Compute(manifest, NewUpdater().ScanLocal(null, CancellationToken.None));
            Assert.Empty(plan);
        }

        [Fact]
        public async Task FilesComeFromHttpsMirrorWhenManifestNamesOne() {
            Manifest manifest = Serve("data/my map.bin", "M");
            // With an https FilesBase, files come from the mirror at base/files/<path>. The space
            // in the path is sent escaped, and FakeHandler unescapes it before looking it up.
            manifest.FilesBase = "https://mirror.example/base";
            Mirror.Files["/base/files/data/my map.bin"] = Server.Files["/files/data/my map.bin"];
            Updater updater = NewUpdater();

            await updater.ApplyAsync(UpdatePlan.Compute(manifest, updater.ScanLocal(null, CancellationToken.None)), manifest, null, CancellationToken.None);

            Assert.Equal("M", File.ReadAllText(Local("data/my map.bin")));
            Assert.Empty(Server.Requests);
            Assert.False(updater.MirrorFellBack);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task MirrorErrorOrMismatchFallsBackToServerForTheRestOfTheRun(bool mirrorAnswersWrongBytes) {
            Manifest manifest = Serve("a.bin", "A", "b.bin", "B");
            // When false, the mirror has no files and answers 404. When true, it serves wrong
            // bytes for a.bin. In either case the first failure moves a.bin and every later file
            // to the server, so the mirror is asked only once and MirrorFellBack turns true.
            manifest.FilesBase = "https://mirror.example/";
            if (mirrorAnswersWrongBytes) Mirror.Files["/files/a.bin"] = Encoding.UTF8.GetBytes("X");
            Updater updater = NewUpdater();

            await updater.ApplyAsync(UpdatePlan.Compute(manifest, updater.ScanLocal(null, CancellationToken.None)), manifest, null, CancellationToken.None);

            Assert.Equal("A", File.ReadAllText(Local("a.bin")));
            Assert.Equal("B", File.ReadAllText(Local("b.bin")));
            Assert.True(updater.MirrorFellBack);
            Assert.Equal(new[] { "/files/a.bin" }, Mirror.Requests);
            Assert.Equal(new[] { "/files/a.bin", "/files/b.bin" }, Server.Requests);
        }

        [Fact]
        public async Task HashMismatchIsRetriedOnceThenRefusedLeavingTheOldFile() {
            Manifest manifest = Serve("a.bin", "new");
            // The plan is built by hand. Size 3 matches the length of "new".
            var plan = new[] { new Change("a.bin", ChangeKind.Changed, 3) };
            Updater updater = NewUpdater();

            // One corrupt answer fails the hash check, and one retry then succeeds, so there are
            // two requests and the file is replaced.
            Server.Corrupt = 1;
            await updater.ApplyAsync(plan, manifest, null, CancellationToken.None);
            Assert.Equal("new", File.ReadAllText(Local("a.bin")));
            Assert.Equal(2, Server.Requests.Count);

            WriteLocal("a.bin", "old");
            // With two corrupt answers the single retry is used up. ApplyAsync throws
            // InvalidDataException, keeps the old content and leaves only a.bin in the folder,
            // with no .part file.
            Server.Corrupt = 2;
            await Assert.ThrowsAsync<InvalidDataException>(() => updater.ApplyAsync(plan, manifest, null, CancellationToken.None));
            Assert.Equal("old", File.ReadAllText(Local("a.bin")));
            Assert.Equal(4, Server.Requests.Count);
            Assert.Single(Directory.GetFiles(Dir));
        }

        [Fact]
        public async Task PathOutsideGameFolderIsRefusedBeforeAnyRequest() {
            // ../evil.bin would resolve outside the game folder. It is refused before any request
            // is made, and nothing is written in the parent folder.
            Manifest manifest = Serve("../evil.bin", "E");
            var plan = new[] { new Change("../evil.bin", ChangeKind.Missing, 1) };
            await Assert.ThrowsAsync<InvalidDataException>(() => NewUpdater().ApplyAsync(plan, manifest, null, CancellationToken.None));
            Assert.Empty(Server.Requests);
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(Dir), "evil.bin")));
        }

        [Fact]
        public async Task CancellingMidDownloadLeavesNoPartFile() {
            // The token is cancelled at the first report that shows bytes done. Afterwards neither
            // the target file nor a .part file may exist.
            Manifest manifest = Serve("big.bin", new string('x', 300000));
            var cts = new CancellationTokenSource();
            var reports = new Reports { OnReport = p => { if (p.Done > 0) cts.Cancel(); } };
            Updater updater = NewUpdater();
            var plan = UpdatePlan.Compute(manifest, updater.ScanLocal(null, CancellationToken.None));

            // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => updater.ApplyAsync(plan, manifest, reports, cts.Token));

            Assert.Empty(Directory.GetFiles(Dir, "*", SearchOption.AllDirectories));
        }
    }
}
