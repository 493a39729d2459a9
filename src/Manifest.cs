/*
 * Defines the data-contract shape of the server's file list: a version, a build time, an optional
 * file base, a launcher entry and the list of files. Each file entry carries a relative path, a
 * size and a SHA-256 value, and the update planner compares these against the local scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace Pioneer.Launcher {
    // 契約序列化：JSON 欄位名一律用 DataMember 的 Name 對應。
    // IsRequired=false：manifest 沒有這個欄位時不算錯，直接用預設。
    [DataContract]
    public sealed class Manifest {
        [DataMember(Name = "version")]
        public string Version { get; set; } = "";

        [DataMember(Name = "built_at")]
        public string BuiltAt { get; set; } = "";

        // 選填欄位：沒填時為 null。
        [DataMember(Name = "files_base", IsRequired = false, EmitDefaultValue = false)]
        public string FilesBase { get; set; }

        [DataMember(Name = "launcher")]
        public ManifestFile Launcher { get; set; }

        [DataMember(Name = "files")]
        public List<ManifestFile> Files { get; set; } = new List<ManifestFile>();
    }

    [DataContract]
    public sealed class ManifestFile {
        [DataMember(Name = "path")]
        public string Path { get; set; } = "";

        [DataMember(Name = "size")]
        public long Size { get; set; }

        [DataMember(Name = "sha256")]
        public string Sha256 { get; set; } = "";
    }
}
