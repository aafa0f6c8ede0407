/*
 * Runs Updater.Run end to end against a live release server and checks the outcome, the byte
 * counters and the files under the game folder. Cases include a changed release, resuming a
 * partial download, bytes that don't match the manifest, a stopped server, a locked game file, a
 * replace cut off midway, and a block-level sync of a large file. Most tests install once, change
 * the release with Put, and then update again.
 */
using System.IO;
using VoxelFPS.Launcher;
using Xunit;

namespace Launcher.Tests {
    // Updater.Run against the stand-in update server, as Flow calls it.
    public class UpdaterTests {
        [Fact]
        public void NewReleaseDownloadsOnlyTheChangedFileRemovesTheDroppedOneAndReusesKnownBytes() {
            using (var r = new Release()) {
                r.Put("a.dat", Release.Random(3000, 1));
                r.Put("b.dat", Release.Random(4000, 2));
                r.Put("c.dat", Release.Random(5000, 3));
                Assert.Equal(UpdateOutcome.Updated, r.Update().Outcome);

                // Second release: a.dat gets new bytes, b.dat is dropped, c.dat is renamed, and
                // copy.exe has the same bytes as the game exe.
                r.Put("a.dat", Release.Random(3000, 4));
                File.Delete(Path.Combine(r.Dir, "windows", "b.dat"));
                File.Move(Path.Combine(r.Dir, "windows", "c.dat"), Path.Combine(r.Dir, "windows", "c.dat.renamed"));
                r.Put("copy.exe", File.ReadAllBytes(Release.Bin("Warhold.exe")));
                var u = r.Updater();
                var result = u.Run(new ConsoleView(), null);
                Assert.Equal(UpdateOutcome.Updated, result.Outcome);
                // Only a.dat's 3000 bytes come over the network. The renamed file is moved from
                // the install and copy.exe is copied from the installed exe.
                Assert.Equal(3000, result.Downloaded);
                Assert.Equal(1, u.Moved);
                Assert.Equal(1, u.Copied);
                Assert.Equal(File.ReadAllBytes(r.Game("Warhold.exe")), File.ReadAllBytes(r.Game("copy.exe")));
                Assert.Equal(Release.Random(3000, 4), File.ReadAllBytes(r.Game("a.dat")));
                Assert.False(File.Exists(r.Game("b.dat")));
                Assert.False(File.Exists(r.Game("c.dat")));
                Assert.Equal(Release.Random(5000, 3), File.ReadAllBytes(r.Game("c.dat.renamed")));
                // The update/old folder must be gone once the update finishes.
                Assert.False(Directory.Exists(Path.Combine(r.Root, "update", "old")));
            }
        }

        [Fact]
        public void PartLeftFromAnEarlierRunIsResumed() {
            using (var r = new Release()) {
                var bytes = Release.Random(1 << 20, 5);
                r.Put("big.dat", bytes);
                // The manifest is fetched first because the part file name is the file's SHA-256
                // plus .part.
                var manifest = r.Updater().FetchManifest(out _);
                var part = Path.Combine(r.Root, "update", manifest.For("windows").Find("big.dat").Sha256 + ".part");
                Directory.CreateDirectory(Path.GetDirectoryName(part));
                // A partial download of the first 300000 bytes is left in the update folder.
                using (var f = File.Create(part)) f.Write(bytes, 0, 300000);

                var result = r.Updater().Run(new ConsoleView(), manifest);
                Assert.Equal(UpdateOutcome.Updated, result.Outcome);
                long exe = new FileInfo(Release.Bin("Warhold.exe")).Length;
                // Nothing was installed, so the whole exe is downloaded, plus only 1048576 -
                // 300000 = 748576 bytes of big.dat.
                Assert.Equal(exe + bytes.Length - 300000, result.Downloaded);
                Assert.Equal(bytes, File.ReadAllBytes(r.Game("big.dat")));
            }
        }

        [Fact]
        public void ServedBytesThatDoNotMatchTheManifestAreRefusedAndTheGameIsLeftAlone() {
            using (var r = new Release()) {
                r.Put("a.dat", Release.Random(3000, 1));
                var manifest = r.Updater().FetchManifest(out _);
                // The server's bytes change after the manifest was taken, so the download no
                // longer matches its hash.
                r.Put("a.dat", Release.Random(3000, 2));
                var result = r.Updater().Run(new ConsoleView(), manifest);
                Assert.Equal(UpdateOutcome.Refused, result.Outcome);
                Assert.False(result.CanPlay);
                // Nothing was installed, so the refused bytes never reach the game folder.
                Assert.False(File.Exists(r.Game("a.dat")));
            }
        }

        [Fact]
        public void StoppedServerGivesOfflineWithTheInstalledGamePlayable() {
            using (var r = new Release()) {
                Assert.Equal(UpdateOutcome.Updated, r.Update().Outcome);
                r.Server.Dispose();
                var result = r.Update();
                Assert.Equal(UpdateOutcome.Offline, result.Outcome);
                Assert.True(result.CanPlay);
                // Offline still gives the path of the installed exe to launch.
                Assert.Equal(r.Game("Warhold.exe"), result.GameExe);
            }
        }

        [Fact]
        public void LockedGameFileGivesBusyUntilItIsReleased() {
            using (var r = new Release()) {
                r.Put("a.dat", Release.Random(3000, 1));
                Assert.Equal(UpdateOutcome.Updated, r.Update().Outcome);
                r.Put("a.dat", Release.Random(3000, 2));
                // FileShare.None keeps the updater from replacing a.dat while the stream is open.
                using (new FileStream(r.Game("a.dat"), FileMode.Open, FileAccess.Read, FileShare.None))
                    Assert.Equal(UpdateOutcome.Busy, r.Update().Outcome);
                // Once the file is closed, the next run installs the new bytes.
                Assert.Equal(UpdateOutcome.Updated, r.Update().Outcome);
                Assert.Equal(Release.Random(3000, 2), File.ReadAllBytes(r.Game("a.dat")));
            }
        }

        [Fact]
        public void ReplacementCutByPowerLossIsFinishedFromTheJournalAndABrokenJournalIsDropped() {
            using (var r = new Release()) {
                r.Put("a.dat", Release.Random(3000, 1));
                r.Put("b.dat", Release.Random(3000, 2));
                Assert.Equal(UpdateOutcome.Updated, r.Update().Outcome);
                r.Put("a.dat", Release.Random(3000, 3));
                r.Put("b.dat", Release.Random(3000, 4));
                var u = r.Updater();
                // The run throws after the first apply step, partway through replacing the two
                // files.
                u.TestFailAfterApplyOps = 1;
                Assert.Throws<SimulatedPowerLossException>(() => u.Run(new ConsoleView(), null));
                // No installed record is left after the cut, so the half-done install is not
                // reported as installed.
                Assert.Null(r.Updater().Installed());

                r.Server.Dispose();
                // With the server stopped, the run still finishes the replace from the journal,
                // reports Offline and deletes the journal.
                var result = r.Update();
                Assert.Equal(UpdateOutcome.Offline, result.Outcome);
                Assert.True(result.CanPlay);
                Assert.Equal(Release.Random(3000, 3), File.ReadAllBytes(r.Game("a.dat")));
                Assert.Equal(Release.Random(3000, 4), File.ReadAllBytes(r.Game("b.dat")));
                Assert.False(File.Exists(r.Updater().JournalPath));

                u = r.Updater();
                // A cut-off journal is reported, then it and the state file are deleted.
                File.WriteAllText(u.JournalPath, "{\"replace\": [");
                Assert.Contains("журнал замены испорчен", u.Recover(null));
                Assert.False(File.Exists(u.JournalPath));
                Assert.False(File.Exists(u.StatePath));
            }
        }

        [Fact]
        public void LargeFileWithAFewChangedBlocksIsSyncedByBlocks() {
            using (var r = new Release()) {
                var bytes = Release.Random(20 << 20, 6);
                r.Put("big.dat", bytes);
                Assert.Equal(UpdateOutcome.Updated, r.Update().Outcome);
                // Flips one byte at 1, 8 and 15 MiB; the next step, 22 MiB, is past the 20 MiB
                // end.
                for (int at = 1 << 20; at < bytes.Length; at += 7 << 20) bytes[at] ^= 0xFF;
                r.Put("big.dat", bytes);

                var u = r.Updater();
                Assert.Equal(UpdateOutcome.Updated, u.Run(new ConsoleView(), null).Outcome);
                Assert.True(u.SyncReused > 0);
                // Fewer than 1 MiB, a twentieth of the file, may come over the network; the rest
                // must come from reused local blocks.
                Assert.True(u.SyncDownloaded < bytes.Length / 20);
                Assert.Equal(bytes, File.ReadAllBytes(r.Game("big.dat")));
            }
        }
    }
}
