/*
 * Implements IPrefsStore on HKEY_CURRENT_USER. Has reports whether a key exists and is non-empty,
 * and Copy copies values and subkeys recursively, returning the number of values copied.
 */
using Microsoft.Win32;

namespace VoxelFPS.Launcher {
    // Настройки Unity в реестре Windows (HKCU).
    sealed class RegistryPrefs : IPrefsStore {
        public bool Has(string key) {
            // An existing but empty key counts as absent.
            using (var k = Registry.CurrentUser.OpenSubKey(key)) return k != null && (k.ValueCount > 0 || k.SubKeyCount > 0);
        }

        public int Copy(string from, string to) {
            using (var src = Registry.CurrentUser.OpenSubKey(from)) using (var dst = Registry.CurrentUser.CreateSubKey(to))
                return CopyKey(src, dst);
        }

        static int CopyKey(RegistryKey src, RegistryKey dst) {
            int n = 0;
            foreach (var name in src.GetValueNames()) {
                // Keeps expandable strings unexpanded and keeps each value's kind; same-named
                // values in the target are overwritten.
                dst.SetValue(name, src.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), src.GetValueKind(name));
                n++;
            }
            // The returned count includes values in every subkey.
            foreach (var name in src.GetSubKeyNames())
                using (var sub = src.OpenSubKey(name))
                using (var d = dst.CreateSubKey(name)) n += CopyKey(sub, d);
            return n;
        }
    }
}
