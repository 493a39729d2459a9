/*
 * Test helpers: an HttpMessageHandler that answers from a dictionary of paths to bytes, and a
 * fresh game folder with an Updater wired to two such handlers, as the tests' server and mirror.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Pioneer.Launcher.Tests {
    public sealed class FakeHandler : HttpMessageHandler {
        // Keys are unescaped request paths, such as /files/data/a.bin.
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Requests = new List<string>();
        // This many answers, from the next one on, come back with their first byte changed.
        public int Corrupt;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) {
            string path = Uri.UnescapeDataString(request.RequestUri.AbsolutePath);
            Requests.Add(path);
            if (!Files.TryGetValue(path, out byte[] body))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            if (Corrupt > 0) { Corrupt--; body = (byte[])body.Clone(); body[0] ^= 0xFF; }
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
        }
    }

    public abstract class GameFolder : IDisposable {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
        protected readonly FakeHandler Server = new FakeHandler();
        protected readonly FakeHandler Mirror = new FakeHandler();
        protected readonly Uri BaseUri = new Uri("http://127.0.0.1:7778/");

        protected GameFolder() { Directory.CreateDirectory(Dir); }

        public virtual void Dispose() {
            Directory.Delete(Dir, true);
            File.Delete(Path.Combine(AppContext.BaseDirectory, ScanCache.FileName));
        }

        protected Updater NewUpdater() {
            return new Updater(BaseUri, Dir, new HttpClient(Server), new HttpClient(Mirror));
        }

        protected string Local(string relPath) { return Path.Combine(Dir, relPath.Replace('/', Path.DirectorySeparatorChar)); }

        protected void WriteLocal(string relPath, string text) {
            Directory.CreateDirectory(Path.GetDirectoryName(Local(relPath)));
            File.WriteAllText(Local(relPath), text);
        }

        // Puts each file on the server under /files/<path> and returns the manifest listing them.
        protected Manifest Serve(params string[] pathsAndTexts) {
            var manifest = new Manifest { Version = "1.2.3" };
            for (int i = 0; i < pathsAndTexts.Length; i += 2) {
                byte[] data = Encoding.UTF8.GetBytes(pathsAndTexts[i + 1]);
                Server.Files["/files/" + pathsAndTexts[i]] = data;
                manifest.Files.Add(new ManifestFile { Path = pathsAndTexts[i], Size = data.Length, Sha256 = Sha(data) });
            }
            Server.Files["/manifest.json"] = Encoding.UTF8.GetBytes(Json.Write(manifest));
            return manifest;
        }

        protected static string Sha(byte[] data) {
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        protected static string Sha(string text) { return Sha(Encoding.UTF8.GetBytes(text)); }
    }

    // Collects progress reports on the reporting thread, in order.
    public sealed class Reports : IProgress<Progress> {
        public readonly List<Progress> All = new List<Progress>();
        public Action<Progress> OnReport;
        public void Report(Progress value) { All.Add(value); OnReport?.Invoke(value); }
    }
}
