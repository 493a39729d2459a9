/*
 * Loads and saves the launcher's settings as JSON in launcher.json beside the program, including a
 * list of named server profiles. After deserialization, Config first copies the chosen profile's
 * connection values onto its top-level fields and then repairs blank or out-of-range values, so
 * the active profile overrides whatever top-level host and ports were stored. SelectProfile
 * switches profiles the same way. Save copies the top-level host and ports back into the active
 * profile before writing, which keeps the two in step across a save and load. PatchBaseUri and
 * GameDirFull derive the update address and game folder from the current values.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace Pioneer.Launcher
{
    /// <summary>
    /// One named server choice; keys are serialized in snake_case.
    /// </summary>
    [DataContract]
    public sealed class ServerProfile
    {
        [DataMember(Name = "name")]
        public string Name { get; set; } = "";

        [DataMember(Name = "host")]
        public string Host { get; set; } = "";

        [DataMember(Name = "port")]
        public int Port { get; set; } = 7777;

        [DataMember(Name = "patch_port")]
        public int PatchPort { get; set; } = 7778;

        [DataMember(Name = "tls")]
        public bool UseTls { get; set; }

        [DataMember(Name = "tls_pin")]
        public string TlsPin { get; set; } = "";

        /// <summary>
        /// DataContractJsonSerializer skips constructors and property initializers, so keys missing
        /// from the file leave nulls and zeros; this restores the defaults, for example turning a
        /// port of 0 or 70000 into 7777.
        /// </summary>
        [OnDeserialized]
        private void FillDefaults(StreamingContext _)
        {
            if (Name == null) Name = "";
            if (Host == null) Host = "";
            if (Port <= 0 || Port > 65535) Port = 7777;
            if (PatchPort <= 0 || PatchPort > 65535) PatchPort = 7778;
            if (TlsPin == null) TlsPin = "";
        }
    }

    [DataContract]
    public sealed class Config
    {
        [DataMember(Name = "host")] public string Host { get; set; } = "192.168.1.50";
        [DataMember(Name = "port")] public int Port { get; set; } = 7777;
        [DataMember(Name = "patch_port")] public int PatchPort { get; set; } = 7778;
        [DataMember(Name = "tls")] public bool UseTls { get; set; }
        [DataMember(Name = "tls_pin")] public string TlsPin { get; set; } = "";
        [DataMember(Name = "profiles")] public ServerProfile[] Profiles { get; set; } = new ServerProfile[0];
        [DataMember(Name = "profile")] public string ActiveProfile { get; set; } = "";
        [DataMember(Name = "game_dir")] public string GameDir { get; set; } = "game";
        [DataMember(Name = "exe")] public string Exe { get; set; } = "開拓者.exe";

        [OnDeserialized]
        private void FillDefaults(StreamingContext _)
        {
            if (Profiles == null) Profiles = new ServerProfile[0];
            if (ActiveProfile == null) ActiveProfile = "";
            // Runs before the checks below, so a profile with an empty host still ends up with the
            // default top-level host.
            ApplyActiveProfile();

            if (string.IsNullOrWhiteSpace(Host)) Host = "192.168.1.50";
            if (Port <= 0 || Port > 65535) Port = 7777;
            if (PatchPort <= 0 || PatchPort > 65535) PatchPort = 7778;
            if (string.IsNullOrWhiteSpace(GameDir)) GameDir = "game";
            if (string.IsNullOrWhiteSpace(Exe)) Exe = "開拓者.exe";
            if (TlsPin == null) TlsPin = "";
        }

        /// <summary>
        /// Matches ActiveProfile case-insensitively, so "lan" finds a profile named "LAN". An
        /// unknown name falls back to the first non-null profile, and the result is null only when
        /// there are no non-null profiles.
        /// </summary>
        public ServerProfile Active
        {
            get
            {
                if (Profiles == null || Profiles.Length == 0) return null;
                var profile = Profiles.FirstOrDefault(
                    p => p != null && string.Equals(p.Name, ActiveProfile, StringComparison.OrdinalIgnoreCase));
                return profile ?? Profiles.FirstOrDefault(p => p != null);
            }
        }

        private void ApplyActiveProfile()
        {
            ServerProfile profile = Active;
            if (profile == null) return;
            // Rewrites the stored name to the profile actually found, so an unknown name becomes
            // the fallback profile's name.
            ActiveProfile = profile.Name;
            Host = profile.Host;
            Port = profile.Port;
            PatchPort = profile.PatchPort;
            UseTls = profile.UseTls;
            TlsPin = profile.TlsPin ?? "";
        }

        /// <summary>
        /// Returns false and changes nothing when no profile matches.
        /// </summary>
        public bool SelectProfile(string name)
        {
            if (Profiles == null) return false;
            var profile = Profiles.FirstOrDefault(
                p => p != null && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (profile == null) return false;
            ActiveProfile = profile.Name;
            ApplyActiveProfile();
            return true;
        }

        public Uri PatchBaseUri
        {
            get
            {
                string scheme = UseTls ? "https" : "http";
                return new Uri($"{scheme}://{Host}:{PatchPort}/");
            }
        }

        /// <summary>
        /// Resolved against the program's directory rather than the working directory.
        /// </summary>
        private static string PathOf() => Path.Combine(AppContext.BaseDirectory, "launcher.json");

        /// <summary>
        /// A missing file or malformed JSON yields the defaults, while I/O errors from reading
        /// propagate.
        /// </summary>
        public static Config Load()
        {
            string path = PathOf();
            if (!File.Exists(path)) return new Config();
            try
            {
                return Json.Read<Config>(File.ReadAllText(path)) ?? new Config();
            }
            catch (SerializationException)
            {
                return new Config();
            }
        }

        /// <summary>
        /// Only host and ports are copied back, so the next Load's profile application keeps these
        /// edits.
        /// </summary>
        public void Save()
        {
            ServerProfile profile = Active;
            if (profile != null)
            {
                profile.Host = Host;
                profile.Port = Port;
                profile.PatchPort = PatchPort;
            }

            File.WriteAllText(PathOf(), Json.Write(this));
        }

        /// <summary>
        /// A relative GameDir is resolved against the program's directory; Path.Combine leaves an
        /// absolute one unchanged.
        /// </summary>
        public string GameDirFull => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, GameDir));
    }
}
