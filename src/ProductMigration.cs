using System;
using System.Collections.Generic;
using System.IO;

namespace VoxelFPS.Launcher {
    // Перенос пользователя со старого названия игры на новое. Unity хранит настройки (PlayerPrefs)
    // в реестре под HKCU\Software\<company>\<product>, а данные — в папке с названием продукта.
    // После переименования новая игра их не видит, поэтому старые настройки и данные переносятся
    // на новое место — только если там ещё ничего нет.
    public static class ProductMigration {
        public const string Company = "DefaultCompany";
        public const string OldProduct = "VoxelFPS";

        /// <summary>
        /// Each half runs only when its input is given, and its errors are caught into the report,
        /// so this never throws for registry or folder failures. Whatever already exists under the
        /// new name is kept and never overwritten.
        /// </summary>
        public static string Run(IPrefsStore prefs, string companyDataDir, string newProduct) {
            var msg = new List<string>();
            if (prefs != null) {
                var oldKey = @"Software\" + Company + @"\" + OldProduct;
                var newKey = @"Software\" + Company + @"\" + newProduct;
                try {
                    // The new key is checked first, so settings the renamed game has already
                    // written win over the old ones.
                    if (prefs.Has(newKey))
                        msg.Add("настройки " + newProduct + " уже есть — не трогаю");
                    else if (prefs.Has(oldKey))
                        msg.Add("настройки перенесены: " + prefs.Copy(oldKey, newKey) +
                                " значений (" + oldKey + " → " + newKey + ")");
                    else msg.Add("старых настроек нет");
                } catch (Exception e) { msg.Add("настройки не перенесены: " + e.Message); }
            }
            if (!string.IsNullOrEmpty(companyDataDir)) {
                var oldDir = Path.Combine(companyDataDir, OldProduct);
                var newDir = Path.Combine(companyDataDir, newProduct);
                try {
                    if (Directory.Exists(newDir))
                        msg.Add("данные " + newProduct + " уже есть");
                    else if (Directory.Exists(oldDir)) {
                        // A rename, not a copy: afterwards the old folder no longer exists. Both
                        // folders share one parent, so they stay on one volume.
                        Directory.Move(oldDir, newDir);
                        msg.Add("данные Unity перенесены: " + oldDir + " → " + newDir);
                    }
                } catch (Exception e) {
                    msg.Add("данные Unity не перенесены (" + e.Message + ") — игра начнёт новые");
                }
            }
            // Empty when neither input is given, or when only the folder is given and neither
            // folder exists.
            return string.Join("; ", msg.ToArray());
        }
    }

    // Имена лаунчера и его ярлыков до переименования игры.
    public static class LauncherInfo {
        public static readonly string[] OldLauncherFileNames = { ProductMigration.OldProduct + " Launcher.exe" };
        public static readonly string[] OldShortcutNames = { ProductMigration.OldProduct, ProductMigration.OldProduct + " Launcher" };
    }

    // Следы прежних лаунчеров: их файлы в папке установки и их ярлыки.
    public static class LauncherRename {
        public static List<string> OldLaunchers(string root) {
            var found = new List<string>();
            foreach (var name in LauncherInfo.OldLauncherFileNames) {
                var path = Path.Combine(root, name);
                if (File.Exists(path)) found.Add(path);
                // Leftover ".old" copies next to a launcher also count as traces.
                if (File.Exists(path + ".old")) found.Add(path + ".old");
            }
            return found;
        }

        // Ярлык наш, если у него прежнее имя и он ведёт на лаунчер в нашей папке.
        public static bool IsOurOldShortcut(string lnkFileName, string target, string root) {
            // A shortcut with no readable target is never treated as ours.
            if (string.IsNullOrEmpty(target)) return false;
            var name = Path.GetFileNameWithoutExtension(lnkFileName);
            bool known = false;
            foreach (var s in LauncherInfo.OldShortcutNames)
                if (string.Equals(s, name, StringComparison.OrdinalIgnoreCase)) known = true;
            if (!known) return false;
            string full;
            // A malformed target path throws in GetFullPath; that shortcut is then treated as not
            // ours.
            try { full = Path.GetFullPath(target); }
            catch (Exception) { return false; }
            // The current launcher name counts too, so an old-named shortcut that already points
            // at the new exe is still ours.
            var exes = new List<string> { "Warhold Launcher.exe" };
            exes.AddRange(LauncherInfo.OldLauncherFileNames);
            foreach (var exe in exes)
                if (string.Equals(full, Path.GetFullPath(Path.Combine(root, exe)), StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }
}
