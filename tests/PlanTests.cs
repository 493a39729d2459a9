/*
 * The update plan and the mirror's file addresses.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Pioneer.Launcher.Tests {
    public sealed class PlanTests {
        [Fact]
        public void ComputeFindsMissingChangedAndStaleButKeepsLauncherFiles() {
            // Manifest paths are matched ignoring case, separator style and leading backslashes,
            // and hashes are compared ignoring case. So "\Data\B.bin" meets local data/b.bin and
            // is Changed, because its hash differs, and is reported under the manifest's spelling.
            // A.bin matches a.bin, since ABC equals abc. The top-level launcher.json and
            // launcher_cache.json and any .part file are never Stale, but launcher.json inside a
            // subfolder is.
            var manifest = new Manifest();
            manifest.Files.Add(new ManifestFile { Path = "A.bin", Size = 1, Sha256 = "ABC" });
            manifest.Files.Add(new ManifestFile { Path = "\\Data\\B.bin", Size = 20, Sha256 = "b" });
            manifest.Files.Add(new ManifestFile { Path = "c.bin", Size = 300, Sha256 = "c" });
            var local = new Dictionary<string, string> {
                ["a.bin"] = "abc", ["data/b.bin"] = "old", ["old.bin"] = "x",
                ["launcher.json"] = "x", ["launcher_cache.json"] = "x", ["sub/x.part"] = "x", ["sub/launcher.json"] = "x",
            };

            var plan = UpdatePlan.Compute(manifest, local);

            Assert.Equal(new[] { "\\Data\\B.bin:Changed", "c.bin:Missing", "old.bin:Stale", "sub/launcher.json:Stale" },
                plan.Select(c => c.Path + ":" + c.Kind).OrderBy(s => s));
        }

        [Fact]
        public void BytesToDownloadSkipsStale() {
            // Only Missing and Changed sizes are counted: 5 + 7 = 12. The 100 bytes of the Stale
            // entry are left out.
            var changes = new[] { new Change("a", ChangeKind.Missing, 5), new Change("b", ChangeKind.Changed, 7), new Change("c", ChangeKind.Stale, 100) };
            Assert.Equal(12, UpdatePlan.BytesToDownload(changes));
        }

        /// <summary>
        /// Spaces around the base and a trailing slash are ignored. Then files/ is appended,
        /// backslashes act as separators, and each segment is percent-escaped, so a space becomes
        /// %20 and non-ASCII characters become UTF-8 escapes. An http, empty or unparsable base
        /// gives null.
        /// </summary>
        [Theory]
        [InlineData("https://m.example/base", "data\\my map.bin", "https://m.example/base/files/data/my%20map.bin")]
        [InlineData(" https://m.example/base/ ", "開拓者.exe", "https://m.example/base/files/%E9%96%8B%E6%8B%93%E8%80%85.exe")]
        [InlineData("http://m.example/base", "a.bin", null)]
        [InlineData("", "a.bin", null)]
        [InlineData("not a uri", "a.bin", null)]
        public void MirrorUriTakesHttpsOnlyAndEscapesEachSegment(string filesBase, string path, string expected) {
            Assert.Equal(expected, Updater.MirrorUri(filesBase, path)?.AbsoluteUri);
        }
    }
}
