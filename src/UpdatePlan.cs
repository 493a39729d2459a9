/*
 * Turns a manifest and a map of local hashes into a change list without touching disk. Manifest
 * entries absent locally become Missing, entries whose hash differs become Changed, and local
 * files the manifest does not list become Stale unless the launcher owns them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pioneer.Launcher {

    public enum ChangeKind {
        Missing,
        Changed,
        Stale,
    }

    public sealed class Change {
        public Change(string path, ChangeKind kind, long size) { Path = path; Kind = kind; Size = size; }
        public string Path { get; }
        public ChangeKind Kind { get; }
        public long Size { get; }
    }

    // 純计算，不動硬碟。
    public static class UpdatePlan {
        /// <summary>
        /// localHashes keys must already be Normalise output. Missing and Changed keep the
        /// manifest's own path spelling, while Stale uses the local key.
        /// </summary>
        public static IReadOnlyList<Change> Compute(Manifest manifest, IReadOnlyDictionary<string, string> localHashes) {
            List<Change> changes = new List<Change>();
            HashSet<string> wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (ManifestFile file in manifest.Files) {
                string key = Normalise(file.Path);
                wanted.Add(key);
                string hash;
                if (!localHashes.TryGetValue(key, out hash)) {
                    changes.Add(new Change(file.Path, ChangeKind.Missing, file.Size));
                } else if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase)) {
                    changes.Add(new Change(file.Path, ChangeKind.Changed, file.Size));
                }
            }
            foreach (KeyValuePair<string, string> pair in localHashes) {
                if (!wanted.Contains(pair.Key) && !IsLauncherOwn(pair.Key)) {
                    // Stale entries carry size 0, so they add nothing to BytesToDownload.
                    changes.Add(new Change(pair.Key, ChangeKind.Stale, 0));
                }
            }
            return changes;
        }

        public static bool IsLauncherOwn(string normalisedPath) {
            // The comparison is exact, so only the root-level launcher files are kept, while a
            // .part file anywhere is kept.
            return normalisedPath == "launcher.json" || normalisedPath == ScanCache.FileName
                || normalisedPath.EndsWith(".part", StringComparison.Ordinal);
        }

        public static long BytesToDownload(IEnumerable<Change> changes) {
            return changes.Where(c => c.Kind != ChangeKind.Stale).Sum(c => c.Size);
        }

        public static string Normalise(string path) {
            // Example: \Data\Maps\A.bin becomes data/maps/a.bin.
            return path.Replace('\\', '/').TrimStart('/').ToLowerInvariant();
        }
    }
}
