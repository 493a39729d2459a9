/*
 * Keeps the per-file results of earlier scans in a JSON file next to the executable, so a later
 * scan can reuse them instead of re-hashing everything. Load returns a path-keyed dictionary and
 * treats a missing, unreadable or malformed file as an empty cache. Save writes the given entries
 * back and silently gives up on IO or permission errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace Pioneer.Launcher {
    /// <summary>
    /// 上次比對過的本機檔案。
    ///
    /// 為什麼需要：每次都重算所有檔案的 SHA-256，速度卡在硬碟與 CPU。
    /// 這個檔是純**快取**，壞了或刪掉就當沒有。
    ///
    /// 放在執行檔旁而不是 All Users：非系統管理員拿不到那個目錄的寫入權限，
    /// 更新器不該因為一顆不重要的快取檔而開不起來。
    /// </summary>
    [DataContract]
    public sealed class ScanCache {
        public const string FileName = "launcher_cache.json";

        [DataMember(Name = "entries")]
        public List<CacheEntry> Entries { get; set; } = new List<CacheEntry>();

        /// <summary>
        /// Resolved against AppContext.BaseDirectory, the executable's folder, rather than the
        /// working directory.
        /// </summary>
        static string PathOf() => Path.Combine(AppContext.BaseDirectory, FileName);

        public static Dictionary<string, CacheEntry> Load() {
            // Keys compare case-insensitively, so paths differing only in letter case share one
            // entry.
            var map = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
            try {
                if (!File.Exists(PathOf())) return map;
                var c = Json.Read<ScanCache>(File.ReadAllText(PathOf()));
                if (c?.Entries == null) return map;
                foreach (var e in c.Entries)
                    if (!string.IsNullOrEmpty(e.Path)) map[e.Path] = e;
            } catch (IOException) { } catch (SerializationException) { }  // 壞了就當沒有，不攔著更新
            return map;
        }

        public static void Save(IReadOnlyDictionary<string, CacheEntry> entries) {
            try {
                var c = new ScanCache();
                // Only the values are stored; each entry keeps its own Path, which Load uses to
                // rebuild the keys.
                foreach (var kv in entries) c.Entries.Add(kv.Value);
                File.WriteAllText(PathOf(), Json.Write(c));
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
