/*
 * Fetches the manifest and hashes the local install for planning. It uses two clients: a server
 * client that may pin its certificate, and a separate unpinned mirror client that ApplyAsync uses.
 * ScanLocal walks every file under the game directory and reuses cached hashes when size and UTC
 * write time match. It saves the refreshed cache and returns normalised-path to hex-hash pairs for
 * UpdatePlan.Compute. _mirrorBroken is instance state, so once the mirror fails it stays off for
 * this Updater.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Pioneer.Launcher {
    /// <summary>
    /// Done and Total count files during the scan and bytes during downloads; Remaining is null
    /// when no estimate is given.
    /// </summary>
    public sealed class Progress {
        public Progress(string message, long done, long total, TimeSpan? remaining = null) {
            Message = message; Done = done; Total = total; Remaining = remaining;
        }
        public string Message { get; }
        public long Done { get; }
        public long Total { get; }
        public TimeSpan? Remaining { get; }
    }

    // 更新器：從游戏伺服器（GET /files/<相對路徑>）或清單給的備援鏡像抓檔。
    public sealed partial class Updater {
        // 從伺服器下載一支檔案、雜湊對不上時的嘗試次数。
        public const int DownloadAttempts = 2;
        /// <summary>
        /// Adds TLS 1.2 to the process-wide protocol set without removing any protocol already
        /// enabled; it runs once, before the first use of Updater.
        /// </summary>
        static Updater() { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }

        private readonly HttpClient _http;
        private readonly string _gameDir;
        private readonly Uri _baseUri;
        private readonly HttpClient _mirrorHttp;
        // 備援一出錯就關掉，之後不再重试，改走伺服器。
        private bool _mirrorBroken;
        public bool MirrorFellBack { get { return _mirrorBroken; } }
        public Updater(Uri baseUri, string gameDir) : this(baseUri, gameDir, null) { }
        // 証書钉扎只給游戏伺服器那條線；備援那條不钉。
        public Updater(Uri baseUri, string gameDir, string pinnedSha256) {
            _baseUri = baseUri; _gameDir = gameDir;
            // With an infinite timeout, a stalled transfer ends only through the cancellation
            // token.
            _http = new HttpClient(NewHandler(pinnedSha256)) { Timeout = Timeout.InfiniteTimeSpan };
            // The mirror client gets a fresh handler with no pin, only the proxy bypass.
            _mirrorHttp = new HttpClient(NewHandler(null)) { Timeout = Timeout.InfiniteTimeSpan };
        }
        // 兩條通道由外部给（例如單元測試）。
        public Updater(Uri baseUri, string gameDir, HttpClient serverHttp, HttpClient mirrorHttp) {
            _baseUri = baseUri; _gameDir = gameDir;
            _http = serverHttp;
            _mirrorHttp = mirrorHttp;
        }

        // 备援镜像 URI：把 relPath 接到 files_base 底下的 files/ 那條路。
        public static Uri MirrorUri(string filesBase, string relPath) {
            // A null result means there is no usable mirror, and ApplyAsync then goes straight to
            // the server.
            if (string.IsNullOrWhiteSpace(filesBase)) return null;
            string trimmed = filesBase.Trim();
            // The trailing slash keeps the base's last segment; without it, resolving files/...
            // would replace that segment.
            if (!trimmed.EndsWith("/")) trimmed += "/";
            Uri root;
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out root)) return null;
            // 只接受 https。
            if (!string.Equals(root.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return null;
            // Each segment is escaped on its own so that slashes survive as separators: data\my
            // map.bin becomes files/data/my%20map.bin under the root.
            string[] parts = relPath.Replace('\\', '/').Split('/');
            string encoded = string.Join("/", parts.Select(Uri.EscapeDataString));
            return new Uri(root, "files/" + encoded);
        }

        public static HttpClientHandler NewHandler(string pinnedSha256) {
            // 不走系統代理。
            HttpClientHandler handler = new HttpClientHandler { UseProxy = false, Proxy = null };
            // 証書钉扎：連上時比對伺服器証書的 SHA-256 指紋。
            if (!string.IsNullOrWhiteSpace(pinnedSha256)) {
                string want = pinnedSha256.Trim();
                handler.ServerCertificateCustomValidationCallback =
                    (HttpRequestMessage request, X509Certificate2 cert, X509Chain chain,
                     SslPolicyErrors sslErrors) => {
                        // The callback's answer decides the connection. It accepts only when the
                        // SHA-256 of the certificate's raw bytes, as hex without dashes, equals
                        // the trimmed pin ignoring case; a missing certificate is refused.
                        if (cert == null) return false;
                        using (SHA256 sha = SHA256.Create()) {
                            string got = BitConverter.ToString(sha.ComputeHash(cert.GetRawCertData()))
                                .Replace("-", string.Empty);
                            return string.Equals(got, want, StringComparison.OrdinalIgnoreCase);
                        }
                    };
            }
            return handler;
        }

        public async Task<Manifest> FetchManifestAsync(CancellationToken ct) {
            using (HttpResponseMessage resp = await _http
                       .GetAsync(new Uri(_baseUri, "manifest.json"), HttpCompletionOption.ResponseContentRead, ct)
                       .ConfigureAwait(false)) {
                resp.EnsureSuccessStatusCode();
                string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                Manifest parsed = Json.Read<Manifest>(json);
                if (parsed == null) throw new InvalidDataException("伺服器回的更新清單是空的");
                return parsed;
            }
        }

        // 雜湊本機檔案；讀不到的檔案略過，之後會被當成缺檔重新下載。
        public Dictionary<string, string> ScanLocal(IProgress<Progress> progress, CancellationToken ct) {
            // Keys ignore case, matching UpdatePlan's lookups. A missing game directory yields an
            // empty map, so every manifest file plans as Missing.
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!Directory.Exists(_gameDir)) return result;
            // 更新器自己也在目录裡，不跳過就会被清單视为 Stale 刪掉。
            string self;
            // If the module path can't be read, self stays empty and no file is skipped.
            try { self = Process.GetCurrentProcess().MainModule.FileName; }
            catch (Exception) { self = string.Empty; }
            // 名字、大小與修改時間都沒變的，沿用上一次的雜湊，不重算。
            Dictionary<string, CacheEntry> oldCache = ScanCache.Load();
            // Only files seen in this pass go into kept, so deleted files drop out of the saved
            // cache.
            Dictionary<string, CacheEntry> kept = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
            string[] all = Directory.GetFiles(_gameDir, "*", SearchOption.AllDirectories);
            // Progress goes out at indexes 0, 20, 40 and so on, reporting i + 1, so the final file
            // count may never be reported.
            for (int i = 0; i < all.Length; i++) {
                ct.ThrowIfCancellationRequested();
                // 每 20 支檔報一次進度（快取命中的也算），免得塞滿 UI 的訊息佇列。
                if (progress != null && i % 20 == 0) progress.Report(new Progress(
                    string.Format("檢查本機檔案… {0}/{1}", i + 1, all.Length), i + 1, all.Length));
                if (!string.IsNullOrEmpty(self) && string.Equals(all[i], self, StringComparison.OrdinalIgnoreCase)) continue;
                FileInfo info = new FileInfo(all[i]);
                string key = UpdatePlan.Normalise(RelativeTo(_gameDir, all[i]));
                CacheEntry cached;
                if (oldCache.TryGetValue(key, out cached) && cached.Matches(info)) {
                    result[key] = cached.Sha256;
                    // A cache hit is carried into kept unchanged so the next scan can hit it
                    // again.
                    kept[key] = cached;
                    continue;
                }
                try {
                    string hash = HashFile(all[i]);
                    result[key] = hash;
                    kept[key] = new CacheEntry {
                        Path = key, Sha256 = hash, Size = info.Length,
                        MTimeTicks = info.LastWriteTimeUtc.Ticks,
                    };
                } catch (IOException) {
                } catch (UnauthorizedAccessException) { }
            }
            // Cancellation throws before this line, so an interrupted scan leaves the previous
            // cache as it was.
            ScanCache.Save(kept);
            return result;
        }

        /// <summary>
        /// Returns the path below root, or the full path unchanged when it lies outside root: root
        /// C:\Game and file C:\Game\data\a.bin give data\a.bin.
        /// </summary>
        public static string RelativeTo(string root, string full) {
            string r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            string prefix = r + Path.DirectorySeparatorChar;
            string fullResolved = Path.GetFullPath(full);
            return fullResolved.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? fullResolved.Substring(prefix.Length) : fullResolved;
        }

        public static string HashFile(string path) {
            using (FileStream fs = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create()) {
                // Returns 64 lower-case hex characters; File.OpenRead throws for unreadable or
                // locked files, which ScanLocal catches.
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
