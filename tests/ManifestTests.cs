/*
 * Checks that a Manifest survives a ToJson round trip, that Parse refuses bad paths, hashes,
 * missing fields and non-objects, and which paths SafePath accepts and how it joins them.
 */
using System;
using System.IO;
using VoxelFPS.Launcher;
using Xunit;

namespace Launcher.Tests {
    public class ManifestTests {
        /// <summary>
        /// 64 lowercase hex characters, the form the sha256 check accepts.
        /// </summary>
        static readonly string A = new string('a', 64), B = new string('b', 64);

        /// <summary>
        /// A complete valid release; path or sha replaces one field, so each refusal case breaks
        /// exactly one thing.
        /// </summary>
        static string Json(string path = "Warhold_Data/level0", string sha = null) {
            return "{\"version\": \"1.4\", \"build\": \"1402\", \"protocol\": 7, \"launcher_version\": 4, " +
                "\"launcher\": {\"path\": \"Warhold Launcher.exe\", \"sha256\": \"" + A + "\", \"size\": 123}, " +
                "\"platforms\": {\"windows\": {\"exe\": \"Warhold.exe\", \"files\": [{\"path\": \"" + path +
                "\", \"sha256\": \"" + (sha ?? B) + "\", \"size\": 456}]}}}";
        }

        [Fact]
        public void ToJsonReadsBackEveryField() {
            var m = Manifest.Parse(Manifest.Parse(Json()).ToJson());
            Assert.Equal(new object[] { "1.4", "1402", 7, 4 }, new object[] { m.Version, m.Build, m.Protocol, m.LauncherVersion });
            Assert.Equal(new object[] { "Warhold Launcher.exe", A, 123L }, new object[] { m.Launcher.Path, m.Launcher.Sha256, m.Launcher.Size });
            var w = m.For("windows");
            Assert.Equal("Warhold.exe", w.Exe);
            // An upper-case lookup finds the entry but returns the path as stored.
            var f = w.Find("WARHOLD_DATA/Level0");
            Assert.Equal(new object[] { "Warhold_Data/level0", B, 456L }, new object[] { f.Path, f.Sha256, f.Size });
            Assert.Null(m.For("linux"));
        }

        [Fact]
        public void ParseRefusesBadPathsHashesMissingFieldsAndNonObjects() {
            Assert.Throws<FormatException>(() => Manifest.Parse(Json(path: "../evil.dll")));
            // Upper-case hex is refused even though it names the same hash.
            Assert.Throws<FormatException>(() => Manifest.Parse(Json(sha: A.ToUpperInvariant())));
            // No platforms object.
            Assert.Throws<FormatException>(() => Manifest.Parse("{\"version\": \"1\", \"build\": \"1\"}"));
            Assert.Throws<FormatException>(() => Manifest.Parse("[1, 2]"));
        }

        [Fact]
        public void SafePathRefusesPathsThatLeaveTheirFolder() {
            // Each of these, including null and empty, gets a non-null reason.
            foreach (var bad in new[] { null, "", "/etc/passwd", "\\x", "C:\\x", "a:b", "a//b", "a/./b", "a\\..\\..\\b", "a/", "a<b", "a?b", "a\tb" })
                Assert.NotNull(SafePath.Check(bad));
            Assert.Null(SafePath.Check("Warhold_Data\\Plugins/x86_64/lib.dll"));
            // Both slash kinds split the path into folder parts.
            Assert.Equal(Path.Combine("root", "Warhold_Data", "Plugins", "x86_64", "lib.dll"),
                SafePath.Combine("root", "Warhold_Data\\Plugins/x86_64/lib.dll"));
            Assert.Throws<ArgumentException>(() => SafePath.Combine("root", "../x"));
        }
    }
}
