/*
 * Runs the built launcher exe as its own process against a local update server set up by Release.
 * It covers a console install followed by a second run, a window-mode run that installs the
 * launcher itself, a swap to the launcher the release names, and the single-instance mutex.
 */
using System.IO;
using System.Reflection;
using System.Threading;
using VoxelFPS.Launcher;
using Xunit;

namespace Launcher.Tests {
    // The launcher exe as a user starts it, against the stand-in update server.
    public class ProgramTests {
        static readonly string Exe = Release.Bin("Warhold Launcher.exe");

        [Fact]
        public void ConsoleInstallsTheReleaseStartsTheGameLogsAndThenFindsItUpToDate() {
            using (var r = new Release()) {
                r.Put("Warhold_Data/level0", Release.Random(5000, 1));
                var log = Path.Combine(r.Root, "launcher.log");
                // A log just over 1 MiB must be moved whole to launcher.log.old, while the new log
                // gets this run's summary.
                File.WriteAllBytes(log, new byte[1024 * 1024 + 1]);
                string output;
                Assert.Equal(0, r.Launch(Exe, "--console", out output));
                Assert.Contains("итог: Updated", output);
                Assert.Equal(1024 * 1024 + 1, new FileInfo(log + ".old").Length);
                Assert.Contains("итог: Updated", File.ReadAllText(log));
                Assert.Equal(File.ReadAllBytes(Path.Combine(r.Dir, "windows", "Warhold_Data", "level0")), File.ReadAllBytes(r.Game("Warhold_Data/level0")));
                Assert.True(File.Exists(Path.Combine(r.Root, "installed.json")));
                // The game exe records its working folder, which must be the game folder.
                Assert.Contains(r.Game(""), Release.WaitForText(r.Game("started.txt")));

                // A second run with nothing changed reports UpToDate and downloads 0 bytes.
                Assert.Equal(0, r.Launch(Exe, "--console --no-launch", out output));
                Assert.Contains("итог: UpToDate", output);
                Assert.Contains("скачано 0 Б", output);
            }
        }

        [Fact]
        public void WindowInstallsItselfUpdatesAndStartsTheGame() {
            using (var r = new Release()) {
                string output;
                // No arguments means window mode; it is expected to copy itself into the root,
                // write the shortcuts list and start the game.
                Assert.Equal(0, r.Launch(Exe, "", out output));
                Assert.Equal(Hash.File(Exe), Hash.File(Path.Combine(r.Root, "Warhold Launcher.exe")));
                Assert.True(File.Exists(Path.Combine(r.Root, "shortcuts-warhold.txt")));
                Assert.Contains(r.Game(""), Release.WaitForText(r.Game("started.txt")));
            }
        }

        [Fact]
        public void InstalledCopySwapsItselfForTheReleasedLauncherAndRestartsWithUpdated() {
            using (var r = new Release()) {
                // The released launcher is the game stand-in: harmless to restart, it notes its arguments.
                File.Copy(Release.Bin("Warhold.exe"), Path.Combine(r.Dir, "Warhold Launcher.exe"));
                var installed = Path.Combine(r.Root, "Warhold Launcher.exe");
                File.Copy(Exe, installed);
                // A file under the earlier launcher name, which the swap is expected to delete.
                File.WriteAllText(Path.Combine(r.Root, "VoxelFPS Launcher.exe"), "old");
                string output;
                Assert.Equal(0, r.Launch(installed, "--console --install", out output));
                Assert.Contains("итог: Restarted", output);
                // The running copy is kept beside the new one as .old, and the released launcher
                // takes its place.
                Assert.Equal(Hash.File(Exe), Hash.File(installed + ".old"));
                Assert.Equal(Hash.File(Release.Bin("Warhold.exe")), Hash.File(installed));
                Assert.False(File.Exists(Path.Combine(r.Root, "VoxelFPS Launcher.exe")));
                var args = Release.WaitForText(Path.Combine(r.Root, "started.txt"));
                // The restart repeats the original arguments and adds the server URL, the root and
                // --updated.
                Assert.StartsWith("--console --install --url " + r.Server.Url + " --root " + r.Root + " --updated |", args);
            }
        }

        [Fact]
        public void SecondLauncherExitsWithThreeWhileTheMutexIsHeld() {
            using (var held = new Mutex(true, @"Local\VoxelFPS.Launcher")) {
                MethodInfo main = typeof(Options).Assembly.EntryPoint;
                object code = null;
                // Main is invoked through reflection on another thread, so its exit code comes
                // back as the boxed return value.
                var second = new Thread(() => code = main.Invoke(null, new object[] { new[] { "--console", "--root", Release.Temp() } }));
                second.Start();
                second.Join();
                Assert.Equal(3, code);
                // A mutex can only be released by the thread that owns it, so this runs on the
                // test thread that created it.
                held.ReleaseMutex();
            }
        }
    }
}
