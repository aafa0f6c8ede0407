/*
 * Holds the entry point and one pass of the launcher. Main parses the arguments into Options,
 * takes a session-wide named mutex so that only one launcher runs, and then runs either
 * Flow.RunConsole or a window form. Flow.Step copies the launcher into the root folder and makes
 * shortcuts once, removes leftovers, fetches the release manifest, and swaps in and restarts a
 * newer launcher when one is published; otherwise it hands the manifest to Updater.Run. That
 * result is stored in Result, decides the Next value and is read afterwards by Explain and Launch.
 * Activity is appended to launcher.log in the root folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace VoxelFPS.Launcher {
    /// <summary>
    /// Raw keeps every argument except --updated, values included, so a restart can repeat them and
    /// add --updated exactly once.
    /// </summary>
    sealed class Options {
        public string Root;
        /// <summary>
        /// Server used when no --url is given.
        /// </summary>
        public string Url = "https://updates.example/";
        public bool Console, NoInstall, NoLaunch, Updated;
        public readonly List<string> Raw = new List<string>();

        public static Options Parse(string[] args) {
            var o = new Options();
            for (int i = 0; i < args.Length; i++) {
                var a = args[i];
                if (a == "--updated") { o.Updated = true; continue; }
                o.Raw.Add(a);
                // A flag whose value is missing at the end is kept in Raw but otherwise ignored.
                // Later flags win: "--console --install" ends with NoInstall false.
                if (a == "--url" && i + 1 < args.Length) { o.Url = args[++i]; o.Raw.Add(o.Url); }
                else if (a == "--root" && i + 1 < args.Length) { o.Root = args[++i]; o.Raw.Add(o.Root); }
                else if (a == "--console") { o.Console = true; o.NoInstall = true; }
                else if (a == "--install") o.NoInstall = false;
                else if (a == "--no-install") o.NoInstall = true;
                else if (a == "--no-launch") o.NoLaunch = true;
            }
            // Without --root the files go to a VoxelFPS folder under the user's local application
            // data.
            if (string.IsNullOrEmpty(o.Root))
                o.Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VoxelFPS");
            return o;
        }
    }

    static class Program {
        // Точка входа лаунчера.
        //
        //   <launcher>           — с окном.
        //   <launcher> --console — без окна.
        [STAThread]
        static int Main(string[] args) {
            // Adds TLS 1.2 to the enabled protocols for network requests; a failure where it is
            // unsupported is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch (Exception) { }
            var o = Options.Parse(args);
            // Одновременно работает только один лаунчер; после самообновления новый ждёт, пока старый закроется.
            using (var mutex = new Mutex(false, @"Local\VoxelFPS.Launcher")) {
                bool hold;
                // After a self-update the new process waits up to 10 s for the old one to let go
                // of the mutex, while a normal start waits 300 ms. An abandoned mutex, left by a
                // launcher that died holding it, still counts as taken.
                try { hold = mutex.WaitOne(o.Updated ? 10000 : 300); }
                catch (AbandonedMutexException) { hold = true; }
                if (!hold) {
                    if (!o.Console)
                        MessageBox.Show("Лаунчер Warhold уже запущен.", "Warhold",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Exit code 3 means another launcher is running; console mode shows nothing
                    // then.
                    return 3;
                }
                // The finally releases the mutex on every path out of this block, exceptions
                // included, on the same thread that acquired it, as Mutex requires.
                try {
                    if (o.Console) return new Flow(o, new ConsoleView()).RunConsole();
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    using (var form = new LauncherForm(o)) {
                        Application.Run(form);
                        // The form sets the process exit code.
                        return form.ExitCode;
                    }
                } finally { mutex.ReleaseMutex(); }
            }
        }
    }

    // Один проход лаунчера: установка себя, самообновление, обновление игры, запуск.
    sealed class Flow {
        /// <summary>
        /// Written to the log and into the shortcut marker file.
        /// </summary>
        const int Version = 3;

        readonly Options o;
        readonly IFlowView view;
        readonly string logPath;
        /// <summary>
        /// Updater, Result, Self and Installed are public so the window can read them after Step;
        /// Self is the full path of the running exe and Installed the fixed copy in the root
        /// folder.
        /// </summary>
        public Updater Updater;
        public UpdateResult Result;
        public string Self;
        public string Installed;

        public Flow(Options o, IFlowView view) {
            this.o = o;
            this.view = view;
            // The root folder is created first, because the log lives in it.
            Directory.CreateDirectory(o.Root);
            logPath = Path.Combine(o.Root, "launcher.log");
            try {
                // Once the log exceeds 1 MiB it becomes launcher.log.old, replacing the previous
                // one; if rotation fails, logging goes on in the large file.
                if (File.Exists(logPath) && new FileInfo(logPath).Length > 1024 * 1024) {
                    Disk.Delete(logPath + ".old");
                    File.Move(logPath, logPath + ".old");
                }
            } catch (Exception) { }
            Self = Path.GetFullPath(Assembly.GetEntryAssembly().Location);
            Installed = Path.Combine(o.Root, "Warhold Launcher.exe");
        }

        /// <summary>
        /// Appends one line stamped with local time; write errors are ignored so logging never
        /// stops the flow.
        /// </summary>
        public void Log(string s) {
            try {
                File.AppendAllText(logPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + s + Environment.NewLine,
                    new UTF8Encoding(false));
            } catch (Exception) { }
        }

        /// <summary>
        /// Old launchers are removed only when this process is the installed copy, so a launcher
        /// started under an old name never deletes its own file.
        /// </summary>
        public Next Step() {
            Log("лаунчер v" + Version + " (" + Self + "), сервер " + o.Url + ", папка " + o.Root +
                (o.Updated ? ", после самообновления" : ""));
            Updater.CleanupLauncher(Installed);
            if (!o.NoInstall) InstallSelf();
            if (SamePath(Self, Installed)) {
                foreach (var old in LauncherRename.OldLaunchers(o.Root)) {
                    Disk.Delete(old);
                    Log("убран прежний лаунчер: " + old);
                }
            }
            // The updater writes into this flow's log.
            Updater = new Updater(o.Root, o.Url, "windows") { Log = this.Log };
            view.Status("Проверяю обновления…");
            string error;
            var manifest = Updater.FetchManifest(out error);
            // A missing manifest is not fatal here; its error goes on to Updater.Run below.
            if (manifest == null) Log("выпуск не получен: " + error);
            else Log("выпуск " + manifest.Build + " (игра " + manifest.Version + ", протокол " + manifest.Protocol +
                     ", лаунчер v" + manifest.LauncherVersion + ")");
            // Self-update needs a manifest, a process that was not itself started by a restart (so
            // it cannot loop), installing allowed and the installed copy running.
            if (manifest != null && !o.Updated && !o.NoInstall && SamePath(Self, Installed) &&
                Updater.LauncherOutdated(Installed, manifest)) {
                view.Status("Обновляю лаунчер…");
                string why;
                var fresh = Updater.FetchLauncher(manifest, view, out why);
                if (fresh != null) {
                    try {
                        Updater.SwapLauncher(Installed, fresh);
                        Log("лаунчер обновлён до v" + manifest.LauncherVersion + " — перезапуск");
                        // The original arguments plus --updated make the new process wait longer
                        // for the mutex and skip another self-update.
                        var args = new List<string>(o.Raw) { "--updated" };
                        Process.Start(new ProcessStartInfo(Installed, Join(args)) { UseShellExecute = false, WorkingDirectory = o.Root });
                        // Returning Restarted lets this process exit and free the mutex the new
                        // one is waiting for.
                        return Next.Restarted;
                    } catch (Exception e) {
                        // If the swap or start fails, the pass continues with the current
                        // launcher.
                        Log("лаунчер не подменён: " + e.Message);
                    }
                } else Log("новый лаунчер не скачан: " + why);
            }
            // An error text is passed only when no manifest arrived.
            Result = Updater.Run(view, manifest, manifest == null ? error : null);
            Log("итог: " + Result);
            switch (Result.Outcome) {
                case UpdateOutcome.Updated:
                case UpdateOutcome.UpToDate:
                case UpdateOutcome.Offline:
                    // The settings move runs only when the game can be started; Offline with no
                    // installed game ends as Error.
                    if (Result.CanPlay) MigrateProduct();
                    return Result.CanPlay ? Next.Play : Next.Error;
                case UpdateOutcome.Busy:
                    return Next.Busy;
                case UpdateOutcome.Cancelled:
                    return Next.Exit;
                // Every other outcome, Refused included, ends as Error.
                default:
                    return Next.Error;
            }
        }

        /// <summary>
        /// Builds the text shown to the user from Result; it is empty until Step has produced one.
        /// </summary>
        public string Explain() {
            if (Result == null) return "";
            switch (Result.Outcome) {
                case UpdateOutcome.Offline:
                    if (!Result.CanPlay)
                        return "Нет связи с сервером обновлений, а игра ещё не скачана. Проверь интернет и нажми «Повторить».\n(" + Result.Message + ")";
                    return "Нет связи с сервером обновлений — запускаю установленную версию.";
                case UpdateOutcome.Refused:
                    return "Обновление отменено: " + Result.Message + "." + (Result.CanPlay ? " Можно играть в установленную версию." : "");
                case UpdateOutcome.Busy:
                    return "Игра запущена — закрой её, обновление поставится само.";
                default:
                    return Result.Message;
            }
        }

        /// <summary>
        /// Does nothing under --no-launch or when no game exe is known; the game starts in its own
        /// folder.
        /// </summary>
        public bool Launch() {
            if (o.NoLaunch || Result == null || Result.GameExe == null) return false;
            try {
                Process.Start(new ProcessStartInfo(Result.GameExe) {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(Result.GameExe)
                });
                Log("игра запущена: " + Result.GameExe);
                return true;
            } catch (Exception e) {
                Log("игра не запустилась: " + e);
                view.Info("Игра не запустилась: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// While the game is running (Busy) the whole Step repeats every 2 s. Exit code is 0 for
        /// play, restart or cancel and 1 otherwise; a failed Launch still returns 0.
        /// </summary>
        public int RunConsole() {
            // UTF-8 output lets the Cyrillic messages print; consoles that refuse the change are
            // ignored.
            try { System.Console.OutputEncoding = new UTF8Encoding(false); } catch (Exception) { }
            Next next;
            for (;;) {
                next = Step();
                System.Console.WriteLine("итог: " + (Result != null ? Result.Outcome.ToString() : next.ToString()) +
                    (Result != null && Result.Message.Length > 0 ? " — " + Result.Message : "") +
                    (Result != null ? "; скачано " + Result.Downloaded + " Б" : ""));
                if (next != Next.Busy) break;
                Thread.Sleep(2000);
            }
            if (next == Next.Play) { Launch(); return 0; }
            if (next == Next.Restarted || next == Next.Exit) return 0;
            return 1;
        }

        /// <summary>
        /// Copies itself only when running from elsewhere and the installed file is missing or its
        /// hash differs, going through ".tmp" and Disk.Move. Shortcuts are made only while the
        /// marker file is absent, so deleting it makes them again; any failure is only logged.
        /// </summary>
        void InstallSelf() {
            try {
                if (!SamePath(Self, Installed)) {
                    if (!File.Exists(Installed) || Hash.File(Installed) != Hash.File(Self)) {
                        File.Copy(Self, Installed + ".tmp", true);
                        Disk.Move(Installed + ".tmp", Installed);
                        Log("лаунчер скопирован в " + Installed);
                    }
                }
                var marker = Path.Combine(o.Root, "shortcuts-warhold.txt");
                if (!File.Exists(marker)) {
                    RemoveOldShortcuts();
                    // ",0" selects the first icon in the installed exe.
                    MakeShortcuts(Installed + ",0");
                    File.WriteAllText(marker, Version.ToString(CultureInfo.InvariantCulture));
                }
            } catch (Exception e) {
                Log("установка лаунчера: " + e.Message);
            }
        }

        /// <summary>
        /// Desktop and Start menu Programs folders; a folder that cannot be resolved is skipped.
        /// </summary>
        static IEnumerable<string> ShortcutDirs() {
            foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs }) {
                var dir = Environment.GetFolderPath(folder);
                if (!string.IsNullOrEmpty(dir)) yield return dir;
            }
        }

        void MakeShortcuts(string icon) {
            foreach (var dir in ShortcutDirs()) {
                var lnk = Path.Combine(dir, "Warhold.lnk");
                // If the target cannot be read, Target gives null and the existing link is
                // overwritten.
                var target = File.Exists(lnk) ? Shortcut.Target(lnk) : null;
                // Чужой ярлык с тем же именем не трогаем.
                if (target != null && !SamePath(target, Installed))
                    lnk = Path.Combine(dir, "Warhold Launcher.lnk");
                try {
                    Shortcut.Save(lnk, Installed, o.Root, icon, "Warhold — обновить и запустить");
                    Log("ярлык: " + lnk);
                } catch (Exception e) {
                    Log("ярлык " + lnk + " не создан: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Deletes links with old names only when IsOurOldShortcut confirms they point at a
        /// launcher in the root folder; others are logged and kept.
        /// </summary>
        void RemoveOldShortcuts() {
            foreach (var dir in ShortcutDirs()) {
                foreach (var name in LauncherInfo.OldShortcutNames) {
                    var lnk = Path.Combine(dir, name + ".lnk");
                    if (!File.Exists(lnk)) continue;
                    var target = Shortcut.Target(lnk);
                    if (!LauncherRename.IsOurOldShortcut(lnk, target, o.Root)) {
                        Log("ярлык " + lnk + " — не наш (" + target + "), оставлен");
                        continue;
                    }
                    try {
                        File.Delete(lnk);
                        Log("убран прежний ярлык: " + lnk);
                    } catch (Exception e) {
                        Log("прежний ярлык " + lnk + " не убран: " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Runs only on Windows NT, only when the game exe name starts with the new name, and once
        /// per root folder, since the marker holds the report. After a failure no marker is
        /// written, so it is tried again on the next start.
        /// </summary>
        void MigrateProduct() {
            try {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT || Result == null || Result.GameExe == null) return;
                if (!Path.GetFileName(Result.GameExe).StartsWith("Warhold", StringComparison.OrdinalIgnoreCase)) return;
                var marker = Path.Combine(o.Root, "migrated-warhold.txt");
                if (File.Exists(marker)) return;
                // The per-user LocalLow folder where the game keeps its data.
                var companyDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "AppData", "LocalLow", "DefaultCompany");
                var report = ProductMigration.Run(new RegistryPrefs(), companyDir, "Warhold");
                Log("перенос на Warhold: " + report);
                File.WriteAllText(marker, report);
            } catch (Exception e) {
                Log("перенос настроек: " + e.Message);
            }
        }

        /// <summary>
        /// Case-insensitive comparison of full paths; a path that cannot be resolved compares
        /// unequal.
        /// </summary>
        static bool SamePath(string a, string b) {
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Arguments with spaces, tabs or quotes, and empty ones, are wrapped in quotes, with inner
        /// quotes written as \" and the backslashes before a quote or at the end doubled. For
        /// example, C:\My Games\ becomes "C:\My Games\\".
        /// </summary>
        static string Join(List<string> args) {
            var b = new StringBuilder();
            foreach (var a in args) {
                if (b.Length > 0) b.Append(' ');
                // Trace: a"b becomes "a\"b", and a\"b becomes "a\\\"b", because the first
                // replacement doubles the backslashes before each quote and adds one for the quote
                // itself.
                if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) b.Append(a);
                else b.Append('"').Append(Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"(\\+)\z", "$1$1")).Append('"');
            }
            return b.ToString();
        }

        /// <summary>
        /// Results of Step.
        /// </summary>
        public enum Next { Play, Restarted, Error, Busy, Exit }
    }
}
