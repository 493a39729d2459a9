/*
 * Settings in launcher.json beside the program: Config.Load, profiles and repair of bad values.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pioneer.Launcher.Tests {
    /// <summary>
    /// Every test writes launcher.json beside the test binary, and Dispose deletes it after each
    /// test. Because that one path is shared, the assembly attribute turns off parallel test runs,
    /// so tests cannot overwrite each other's file.
    /// </summary>
    public sealed class ConfigTests : IDisposable {
        static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "launcher.json");

        public void Dispose() { File.Delete(FilePath); }

        [Fact]
        public void LoadAppliesProfileOverTopLevelAndMalformedGivesDefaults() {
            // The profile named by "profile" overrides the top-level host and ports. The requested
            // name is "test" but ActiveProfile comes back as "Test", so the match ignores case and
            // reports the profile's own spelling.
            File.WriteAllText(FilePath, @"{""host"":""10.0.0.1"",""port"":1,""patch_port"":2,""profile"":""test"",
                ""profiles"":[{""name"":""live"",""host"":""a.example""},{""name"":""Test"",""host"":""b.example"",""port"":9000,""patch_port"":9001}]}");
            Config cfg = Config.Load();
            Assert.Equal("b.example", cfg.Host);
            Assert.Equal(9000, cfg.Port);
            Assert.Equal(9001, cfg.PatchPort);
            Assert.Equal("Test", cfg.ActiveProfile);

            // Load does not throw on malformed JSON. It falls back to the default host, with port
            // 7777 and patch port 7778.
            File.WriteAllText(FilePath, "{ not json");
            cfg = Config.Load();
            Assert.Equal("192.168.1.50", cfg.Host);
            Assert.Equal(7777, cfg.Port);
            Assert.Equal(7778, cfg.PatchPort);
        }

        /// <summary>
        /// "profile" names no listed profile, which makes Load pick the first one. The second
        /// profile turns on TLS and carries a pin.
        /// </summary>
        const string TwoProfiles = @"{""profile"":""nope"",""profiles"":[
            {""name"":""LAN"",""host"":""127.0.0.1"",""port"":7001,""patch_port"":7002},
            {""name"":""Secure"",""host"":""localhost"",""port"":7101,""patch_port"":7102,""tls"":true,""tls_pin"":""AB""}]}";

        [Fact]
        public void UnknownProfileFallsBackToFirstAndSelectProfileSwitches() {
            File.WriteAllText(FilePath, TwoProfiles);
            Config cfg = Config.Load();
            Assert.Equal("LAN", cfg.ActiveProfile);
            // With TLS off, the patch base is http on the host and patch_port. After switching to
            // Secure, it becomes https on port 7102.
            Assert.Equal("http://127.0.0.1:7002/", cfg.PatchBaseUri.ToString());

            // A failed SelectProfile returns false and leaves the active profile and its values as
            // they were.
            Assert.False(cfg.SelectProfile("other"));
            Assert.Equal("LAN", cfg.ActiveProfile);

            Assert.True(cfg.SelectProfile("secure"));
            Assert.Equal("Secure", cfg.ActiveProfile);
            Assert.Equal(7101, cfg.Port);
            Assert.Equal("AB", cfg.TlsPin);
            Assert.Equal("https://localhost:7102/", cfg.PatchBaseUri.ToString());
        }

        [Fact]
        public void SaveThenLoadKeepsEditedHostAndPortsOfActiveProfile() {
            File.WriteAllText(FilePath, TwoProfiles);
            Config cfg = Config.Load();
            cfg.SelectProfile("Secure");
            cfg.Host = "127.0.0.2";
            cfg.Port = 8001;
            cfg.PatchPort = 8002;
            // Load applies the active profile over the top-level values, so Save has to store
            // these edits in the Secure profile. UseTls still being true afterwards shows that the
            // profile's other fields are kept.
            cfg.Save();

            Config again = Config.Load();
            Assert.Equal("Secure", again.ActiveProfile);
            Assert.Equal("127.0.0.2", again.Host);
            Assert.Equal(8001, again.Port);
            Assert.Equal(8002, again.PatchPort);
            Assert.True(again.UseTls);
        }

        /// <summary>
        /// Out-of-range ports are replaced by the defaults: 70000, 0, -1 and 65536 all are. So are
        /// a blank host, an empty game_dir and a blank exe, whether they are set at the top level
        /// or inside a profile.
        /// </summary>
        [Theory]
        [InlineData(@"{""host"":"" "",""port"":70000,""patch_port"":0,""game_dir"":"""",""exe"":"" ""}")]
        [InlineData(@"{""profiles"":[{""name"":""a"",""port"":-1,""patch_port"":65536}]}")]
        public void BlankHostAndOutOfRangePortsAreRepaired(string json) {
            File.WriteAllText(FilePath, json);
            Config cfg = Config.Load();
            Assert.Equal("192.168.1.50", cfg.Host);
            Assert.Equal(7777, cfg.Port);
            Assert.Equal(7778, cfg.PatchPort);
            Assert.Equal("game", cfg.GameDir);
            Assert.Equal("開拓者.exe", cfg.Exe);
        }
    }
}
