/*
 * Creates and reads .lnk files through late-bound COM calls on WScript.Shell. Save sets the
 * target, working folder, icon and description and then writes the file; Target reads TargetPath.
 * Both release their COM objects in finally blocks.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace VoxelFPS.Launcher {
    // Ярлыки через COM-объект WScript.Shell с поздним связыванием.
    static class Shortcut {
        public static void Save(string lnk, string target, string workDir, string icon, string description) {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            // Save throws when the shell object is not registered, whereas Target returns null.
            if (t == null) throw new InvalidOperationException("нет WScript.Shell");
            var sh = Activator.CreateInstance(t);
            try {
                // CreateShortcut opens an existing link or starts a new one in memory; nothing
                // reaches disk until Save.
                var sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
                try {
                    var st = sc.GetType();
                    st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
                    st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workDir });
                    st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { icon });
                    st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { description });
                    st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                } finally { Marshal.FinalReleaseComObject(sc); }
            } finally { Marshal.FinalReleaseComObject(sh); }
        }

        /// <summary>
        /// Any failure yields null, which callers treat as an unknown target.
        /// </summary>
        public static string Target(string lnk) {
            try {
                var t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return null;
                var sh = Activator.CreateInstance(t);
                try {
                    var sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
                    // The 'as' cast gives null if the property is not a string.
                    try { return sc.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, sc, null) as string; }
                    finally { Marshal.FinalReleaseComObject(sc); }
                } finally { Marshal.FinalReleaseComObject(sh); }
            } catch (Exception) { return null; }
        }
    }
}
