/*
 * Settings in launcher.json beside the program: Config.Load, profiles and repair of bad values.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pioneer.Launcher.Tests {
    public sealed class ConfigTests : IDisposable {
        static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "launcher.json");

        public void Dispose() { File.Delete(FilePath); }

        [Fact]
        public void LoadAppliesProfileOverTopLevelAndMalformedGivesDefaults() {
            File.WriteAllText(FilePath, @"{""host"":""10.0.0.1"",""port"":1,""patch_port"":2,""profile"":""test"",
                ""profiles"":[{""name"":""live"",""host"":""a.example""},{""name"":""Test"",""host"":""b.example"",""port"":9000,""patch_port"":9001}]}");
            Config cfg = Config.Load();
            Assert.Equal("b.example", cfg.Host);
            Assert.Equal(9000, cfg.Port);
            Assert.Equal(9001, cfg.PatchPort);
            Assert.Equal("Test", cfg.ActiveProfile);

            File.WriteAllText(FilePath, "{ not json");
            cfg = Config.Load();
            Assert.Equal("192.168.1.50", cfg.Host);
            Assert.Equal(7777, cfg.Port);
            Assert.Equal(7778, cfg.PatchPort);
        }
    }
}
