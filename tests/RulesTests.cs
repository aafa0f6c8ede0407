/*
 * Tests the building blocks the update jobs use: option parsing, the small JSON reader and writer,
 * loading the installed-files record, spotting old-named shortcuts and launchers, and moving old
 * settings and data to a new product name. Most tests work on temp folders from Release.Temp. The
 * migration test writes to the current user's registry and removes both keys in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using VoxelFPS.Launcher;
using Xunit;

namespace Launcher.Tests {
    // The first commit's own rules that the jobs rest on.
    public class RulesTests {
        [Fact]
        public void OptionsApplyInOrderAndKeepValuesButNotUpdatedInRaw() {
            // Options apply left to right: --console comes after --install here and sets
            // NoInstall. In the second case --install comes last and clears it again.
            var o = Options.Parse(new[] { "--install", "--console", "--url", "http://127.0.0.1:1/", "--updated", "--root", "R", "--no-launch" });
            Assert.True(o.Console && o.NoInstall && o.NoLaunch && o.Updated);
            Assert.Equal(new object[] { "http://127.0.0.1:1/", "R" }, new object[] { o.Url, o.Root });
            // Raw keeps every argument in its order except --updated.
            Assert.Equal(new[] { "--install", "--console", "--url", "http://127.0.0.1:1/", "--root", "R", "--no-launch" }, o.Raw);
            Assert.False(Options.Parse(new[] { "--console", "--install" }).NoInstall);
            Assert.True(Options.Parse(new[] { "--no-install" }).NoInstall);
        }

        [Fact]
        public void MiniJsonRoundTripsEveryKindAndRefusesBadInput() {
            const string json = "{\"s\":\"a\\\"\\\\\\n\\u0001é\",\"n\":-12,\"d\":1.5,\"t\":true,\"f\":false,\"z\":null,\"l\":[1,{}]}";
            Assert.Equal(json, MiniJson.Write(MiniJson.Parse(json)));
            Assert.Equal("a\"\\\n\u0001é", ((Dictionary<string, object>)MiniJson.Parse(json))["s"]);
            // This is long.MaxValue + 1, so the number is read as a double.
            Assert.IsType<double>(MiniJson.Parse("9223372036854775808"));
            foreach (var bad in new[] { "{\"a\":1,\"a\":2}", "\"\\u12g4\"", "1 2", new string('[', 66) + new string(']', 66) })
                Assert.Throws<FormatException>(() => MiniJson.Parse(bad));
        }

        [Fact]
        public void InstalledStateRefusesARecordWithABadEntryOrWithoutFiles() {
            var path = Path.Combine(Release.Temp(), "installed.json");
            // Writes a record with one file entry built from the given path and hash, then loads
            // it.
            Func<string, string, InstalledState> load = (entryPath, sha) => {
                File.WriteAllText(path, "{\"build\": \"1\", \"platform\": \"windows\", \"exe\": \"Warhold.exe\", \"files\": [{\"path\": \"" +
                    entryPath + "\", \"sha256\": \"" + sha + "\", \"size\": 1, \"mtime\": 2}]}");
                return InstalledState.Load(path);
            };
            var good = new string('0', 64);
            // A lookup by the upper-cased name finds the entry.
            Assert.Equal(1, load("Warhold.exe", good).Files["WARHOLD.EXE"].Size);
            // One entry whose path climbs out of the root, or whose hash is not 64 chars, makes
            // the whole record load as null.
            Assert.Null(load("../Warhold.exe", good));
            Assert.Null(load("Warhold.exe", "0"));
            // A record with no files list is refused too.
            File.WriteAllText(path, "{\"build\": \"1\"}");
            Assert.Null(InstalledState.Load(path));
        }

        [Fact]
        public void OnlyOldNamedShortcutsToOurLaunchersAreOursAndOldLaunchersAreFound() {
            var root = Release.Temp();
            // A shortcut counts as ours only when it has the old name (in any case) and points at
            // a launcher, old- or new-named, inside root.
            Assert.True(LauncherRename.IsOurOldShortcut("VoxelFPS.lnk", Path.Combine(root, "VoxelFPS Launcher.exe"), root));
            Assert.True(LauncherRename.IsOurOldShortcut("voxelfps launcher.lnk", Path.Combine(root, "Warhold Launcher.exe"), root));
            Assert.False(LauncherRename.IsOurOldShortcut("Warhold.lnk", Path.Combine(root, "Warhold Launcher.exe"), root));
            // The right name is not enough if the target is in another folder or missing.
            Assert.False(LauncherRename.IsOurOldShortcut("VoxelFPS.lnk", Path.Combine(Release.Temp(), "VoxelFPS Launcher.exe"), root));
            Assert.False(LauncherRename.IsOurOldShortcut("VoxelFPS.lnk", null, root));

            File.WriteAllText(Path.Combine(root, "VoxelFPS Launcher.exe.old"), "");
            File.WriteAllText(Path.Combine(root, "Warhold Launcher.exe"), "");
            // Only the leftover .old launcher is listed; the current launcher is not.
            Assert.Equal(new[] { Path.Combine(root, "VoxelFPS Launcher.exe.old") }, LauncherRename.OldLaunchers(root));
        }

        [Fact]
        public void MigrationCopiesOldSettingsOnceAndRenamesTheDataFolder() {
            // A unique product name keeps runs from clashing in the registry.
            string product = "WarholdTest" + Guid.NewGuid().ToString("N");
            string oldKey = @"Software\DefaultCompany\VoxelFPS", newKey = @"Software\DefaultCompany\" + product;
            // Never touch settings that a real old install left on this machine.
            Assert.Null(Registry.CurrentUser.OpenSubKey(oldKey));
            var company = Release.Temp();
            Directory.CreateDirectory(Path.Combine(company, "VoxelFPS"));
            try {
                using (var k = Registry.CurrentUser.CreateSubKey(oldKey)) {
                    k.SetValue("volume", 7);
                    using (var sub = k.CreateSubKey("keys")) sub.SetValue("jump", "space");
                }
                // Two values are counted: volume and jump from the keys subkey, so subkeys are
                // copied too.
                string report = ProductMigration.Run(new RegistryPrefs(), company, product);
                Assert.Contains("настройки перенесены: 2 значений", report);
                using (var k = Registry.CurrentUser.OpenSubKey(newKey + @"\keys")) Assert.Equal("space", k.GetValue("jump"));
                Assert.True(Directory.Exists(Path.Combine(company, product)));
                Assert.False(Directory.Exists(Path.Combine(company, "VoxelFPS")));

                // The old value changes to 9, but the second run finds the new key present, keeps
                // 7, and reports the data folder as already there.
                using (var k = Registry.CurrentUser.OpenSubKey(oldKey, true)) k.SetValue("volume", 9);
                report = ProductMigration.Run(new RegistryPrefs(), company, product);
                Assert.Contains("уже есть — не трогаю", report);
                using (var k = Registry.CurrentUser.OpenSubKey(newKey)) Assert.Equal(7, k.GetValue("volume"));
                Assert.Contains("данные " + product + " уже есть", report);
            } finally {
                // Passing false makes the delete skip a key that is already gone instead of
                // throwing.
                Registry.CurrentUser.DeleteSubKeyTree(oldKey, false);
                Registry.CurrentUser.DeleteSubKeyTree(newKey, false);
            }
        }
    }
}
