/*
 * Applies a change list from UpdatePlan.Compute. Each Missing or Changed file streams into a .part
 * file beside its target, from the mirror while the mirror works and otherwise from the server.
 * The file is hash-checked and retried, and only then replaces the target. Stale files are deleted
 * after all downloads. The same part also builds the game's launch arguments and starts the game
 * process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Pioneer.Launcher {
    public sealed partial class Updater {
        // 下載缺檔與改過的檔，驗過雜湊再換上，最後刪掉清單裡沒有的檔。
        public async Task ApplyAsync(IReadOnlyList<Change> changes, Manifest manifest,
                                     IProgress<Progress> progress, CancellationToken ct) {
            Dictionary<string, ManifestFile> byPath = new Dictionary<string, ManifestFile>(StringComparer.OrdinalIgnoreCase);
            // A later manifest entry with the same normalised path overwrites an earlier one.
            foreach (ManifestFile f in manifest.Files) byPath[UpdatePlan.Normalise(f.Path)] = f;

            long total = UpdatePlan.BytesToDownload(changes);
            long done = 0;
            EtaEstimator eta = new EtaEstimator();
            Stopwatch clock = Stopwatch.StartNew();

            foreach (Change change in changes.Where(c => c.Kind != ChangeKind.Stale)) {
                ct.ThrowIfCancellationRequested();
                // Throws KeyNotFoundException when a change's path is not in this manifest, so the
                // changes must come from Compute on the same manifest.
                ManifestFile spec = byPath[UpdatePlan.Normalise(change.Path)];
                // Throws before any network access when the path would resolve outside the game
                // directory.
                string target = PathInGame(change.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target));

                string tmp = target + ".part";
                // 重下時進度退回這支檔案開始前的位置。
                long doneBeforeFile = done;
                // 備援還沒斷就先走備援。
                Uri mirror = _mirrorBroken ? null : MirrorUri(manifest.FilesBase, change.Path);

                int attempt = 1;
                while (true) {
                    ct.ThrowIfCancellationRequested();
                    // Resetting to the file's starting count on each pass keeps a failed attempt's
                    // bytes from being counted twice.
                    done = doneBeforeFile;
                    bool fromMirror = mirror != null;
                    // Mirror tries and the first server try read as a plain download; later server
                    // tries show the attempt number.
                    string label = fromMirror || attempt == 1
                        ? "下載 " + change.Path
                        : string.Format("重新下載 {0}（第 {1} 次）", change.Path, attempt);
                    if (progress != null) progress.Report(new Progress(label, done, total, eta.Update(done, total, clock.Elapsed)));

                    if (fromMirror) {
                        try {
                            done = await DownloadToAsync(_mirrorHttp, mirror, tmp, label, done, total, eta, clock, progress, ct).ConfigureAwait(false);
                        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                            // Only cancellation through ct escapes; every other failure, including
                            // other cancellations, switches this file and all later ones to the
                            // server.
                            throw;
                        }
                        // 备援出錯：關掉備援，改走游戏伺服器。
                        catch (Exception) {
                            _mirrorBroken = true;
                            mirror = null;
                            TryDelete(tmp);
                            // continue skips the hash check and retries at once from the server
                            // without raising attempt, so the server still gets its full
                            // DownloadAttempts.
                            continue;
                        }
                    } else
                        done = await DownloadToAsync(_http, FileUri(change.Path), tmp, label, done, total, eta, clock, progress, ct).ConfigureAwait(false);

                    if (string.Equals(HashFile(tmp), spec.Sha256, StringComparison.OrdinalIgnoreCase)) break;

                    // 雜湊對不上：備援的就關掉備援改走伺服器；
                    // 伺服器的重下，次數用完就放棄。
                    File.Delete(tmp);
                    if (fromMirror) {
                        _mirrorBroken = true;
                        mirror = null;
                    } else {
                        // With DownloadAttempts at 2, a mismatch on attempt 1 retries and a
                        // mismatch on attempt 2 throws. Server network errors are not retried
                        // here; they propagate out of ApplyAsync.
                        if (attempt >= DownloadAttempts)
                            throw new InvalidDataException(string.Format("{0} 下載下來的內容跟伺服器說的對不起來（重試 {1} 次都一樣），已丟棄", change.Path, DownloadAttempts));
                        attempt++;
                    }
                }

                // 先寫 .part，驗過再換名，避免留下寫一半的檔。
                if (File.Exists(target)) File.Delete(target);
                // File.Move on .NET Framework throws when the destination exists, which is why the
                // target is deleted just before.
                File.Move(tmp, target);
            }

            // 刪掉清單裡沒有的檔；刪不掉就算了。
            foreach (Change drop in changes.Where(c => c.Kind == ChangeKind.Stale)) {
                string stale = Path.Combine(_gameDir, drop.Path.Replace('/', Path.DirectorySeparatorChar));
                try { File.Delete(stale); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            if (progress != null) progress.Report(new Progress("更新完成", total, total, TimeSpan.Zero));
        }

        // 兩條通道共用的下載，回傳累計的進度位元組數。
        private static async Task<long> DownloadToAsync(HttpClient http, Uri uri, string tmp, string label,
                                                        long done, long total, EtaEstimator eta,
                                                        Stopwatch clock, IProgress<Progress> progress, CancellationToken ct) {
            // Reading the headers first lets the body stream straight to disk; a non-success
            // status throws before the .part file is created or truncated.
            using (HttpResponseMessage resp = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false)) {
                resp.EnsureSuccessStatusCode();
                using (Stream body = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (FileStream file = File.Create(tmp)) {
                    // Data is copied in 81920-byte chunks, and each write adds to done and reports
                    // progress, so the report rate follows the chunk rate.
                    byte[] buffer = new byte[81920];
                    int read;
                    try {
                        while ((read = await body.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0) {
                            await file.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                            done += read;
                            if (progress != null) progress.Report(new Progress(label, done, total, eta.Update(done, total, clock.Elapsed)));
                        }
                    } catch (OperationCanceledException) {
                        // 取消時關檔並刪掉寫一半的 .part，不留在遊戲目錄裡。
                        file.Dispose();
                        TryDelete(tmp);
                        throw;
                    }
                }
            }
            // Returns the updated counter; callers must assign it back because the long is passed
            // by value.
            return done;
        }

        // 清單路徑接到遊戲目錄底下，解析後必須仍在遊戲目錄內。
        private string PathInGame(string relPath) {
            string baseDir = string.IsNullOrEmpty(_gameDir) ? "." : _gameDir;
            // The trailing separator makes the prefix test require a real child: with root
            // C:\Game\, relPath ../x.dll resolves to C:\x.dll and throws.
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(baseDir, relPath.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(string.Format("{0} 不在遊戲目錄底下", relPath));
            return full;
        }

        // 刪檔失敗不要緊，沒完成的 .part 下次會再清。
        private static void TryDelete(string path) {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // 游戏伺服器的檔案路徑。
        public Uri FileUri(string relPath) {
            string[] parts = relPath.Replace('\\', '/').Split('/');
            string encoded = string.Join("/", parts.Select(Uri.EscapeDataString));
            // Resolved against _baseUri, so a base without a trailing slash loses its last
            // segment; segments are escaped as in MirrorUri.
            return new Uri(_baseUri, "files/" + encoded);
        }

        // 開始遊戲。
        public static void StartGame(string gameDir, string exeName, string host, int port) {
            StartGame(gameDir, exeName, host, port, false, null);
        }

        public static void StartGame(string gameDir, string exeName, string host, int port, bool useTls, string pinnedSha256) {
            // UseShellExecute false starts the executable directly, with gameDir as its working
            // directory.
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(gameDir, exeName)) {
                WorkingDirectory = gameDir,
                UseShellExecute = false,
                Arguments = BuildGameArguments(host, port, useTls, pinnedSha256),
            };
            Process.Start(psi);
        }

        // 遊戲的命令列參數：host/port，需要時再加 --tls 與 --tls-pin。
        public static string BuildGameArguments(string host, int port, bool useTls, string pinnedSha256) {
            // The host is always quoted: host my host, port 7000, TLS on and pin " AB12 " give
            // --host "my host" --port 7000 --tls --tls-pin "AB12".
            string args = string.Format("--host {0} --port {1}", QuoteArgument(host), port);
            if (!useTls) return args;
            args += " --tls";
            if (!string.IsNullOrWhiteSpace(pinnedSha256))
                args += " --tls-pin " + QuoteArgument(pinnedSha256.Trim());
            return args;
        }

        // 依 Windows 命令列規則加引號並跳脫。
        private static string QuoteArgument(string value) {
            if (string.IsNullOrEmpty(value)) return "\"\"";
            StringBuilder sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char ch in value) {
                if (ch == '\\') { slashes++; continue; }
                // Backslashes stay literal unless a quote follows; then they are doubled, plus one
                // more to escape the quote, so a\"b becomes "a\\\"b".
                sb.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes);
                sb.Append(ch);
                slashes = 0;
            }
            // Trailing backslashes are doubled so that the closing quote is not escaped: C:\dir\
            // becomes "C:\dir\\".
            sb.Append('\\', slashes * 2).Append('"');
            return sb.ToString();
        }
    }
}
