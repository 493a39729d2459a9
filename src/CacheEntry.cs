/*
 * Records one file's last scan result under its normalised path and short serialized names;
 * MTimeTicks holds UTC write ticks, and Matches decides whether the stored Sha256 can be reused
 * without rehashing.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Pioneer.Launcher {
    [DataContract]
    public sealed class CacheEntry {
        [DataMember(Name = "path")] public string Path { get; set; } = "";
        [DataMember(Name = "sha256")] public string Sha256 { get; set; } = "";
        [DataMember(Name = "size")] public long Size { get; set; }
        [DataMember(Name = "mtime")] public long MTimeTicks { get; set; }

        // 大小跟修改時間（ticks）都對得上才算沒改過，
        // 差一跳就重新雜湊。
        public bool Matches(FileInfo info) {
            return info.Length == Size && info.LastWriteTimeUtc.Ticks == MTimeTicks;
        }
    }
}
