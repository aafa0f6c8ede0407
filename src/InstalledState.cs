/*
 * Keeps a record of what is installed for the player (build, version, protocol, platform,
 * executable and a hash, size and timestamp per file), reads it from JSON through MiniJson and
 * writes it back through Disk.WriteAtomic. Load returns null when the file is absent, unparsable
 * or has any bad entry, so callers treat a damaged record like no record. Each entry must pass
 * SafePath.Check and Hash.IsSha256, and Hash.File produces digests in the lowercase form that
 * IsSha256 accepts. UpdateResult bundles the outcome of an update, and SimulatedPowerLossException
 * is a distinct exception type with a fixed message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace VoxelFPS.Launcher {

    // ===============================================================
    //  Что уже стоит у игрока
    //
    //  Сборка, версия, платформа, исполняемый файл и список файлов
    //  с их хэшем, размером и меткой времени. Строка с негодным путём
    //  или хэшем делает весь файл недействительным.
    // ===============================================================
    public sealed class InstalledState {
        public string Build = "";      // какая сборка разложена на диске
        public string Version = "";
        public string Platform = "";
        public string Exe = "";        // куда запускать
        public int Protocol;
        /// <summary>
        /// Keys ignore case, so "Data/A.bin" and "data/a.bin" are one entry; when Load meets such a
        /// pair, the later line overwrites the earlier.
        /// </summary>
        public readonly Dictionary<string, Entry> Files =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        public sealed class Entry {
            public string Path;
            public string Sha256;
            public long Size;
            public long Mtime;
        }

        public static InstalledState Load(string path) {
            try {
                if (!File.Exists(path)) {
                    return null;
                }
                Dictionary<string, object> doc =
                    MiniJson.Parse(File.ReadAllText(path, Encoding.UTF8))
                    as Dictionary<string, object>;
                if (doc == null) {
                    return null;
                }
                InstalledState s = new InstalledState();
                // A missing or non-string value becomes an empty string, so these header fields
                // are never null after Load.
                s.Build = doc.ContainsKey("build") ? doc["build"] as string ?? "" : "";
                s.Version = doc.ContainsKey("version") ? doc["version"] as string ?? "" : "";
                s.Platform = doc.ContainsKey("platform") ? doc["platform"] as string ?? "" : "";
                s.Exe = doc.ContainsKey("exe") ? doc["exe"] as string ?? "" : "";
                // Only a value the parser returns as long is taken; any other type, or a missing
                // key, leaves Protocol at 0.
                s.Protocol = doc.ContainsKey("protocol")
                    && doc["protocol"] is long ? (int)(long)doc["protocol"] : 0;
                List<object> list = doc.ContainsKey("files")
                    ? doc["files"] as List<object> : null;
                // Unlike the header fields, a missing or non-array "files" rejects the whole
                // record.
                if (list == null) {
                    return null;
                }
                foreach (object o in list) {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    // The indexer throws on a missing key, and the catch below turns that into
                    // null, so every entry needs all four keys with the right types.
                    if (d == null || !(d["path"] is string) || !(d["sha256"] is string)
                        || !(d["size"] is long) || !(d["mtime"] is long)) {
                        return null;
                    }
                    Entry e = new Entry {
                        Path = (string)d["path"],
                        Sha256 = (string)d["sha256"],
                        Size = (long)d["size"],
                        Mtime = (long)d["mtime"],
                    };
                    // One unsafe path such as "../x", or one digest with capital letters, discards
                    // the entire record rather than just that entry.
                    if (SafePath.Check(e.Path) != null || !Hash.IsSha256(e.Sha256)) {
                        return null;
                    }
                    s.Files[e.Path] = e;
                }
                return s;
            } catch (Exception) {
                return null;
            }
        }

        public void Save(string path) {
            StringBuilder b = new StringBuilder();
            b.Append("{\"build\": ").Append(MiniJson.Quote(Build))
             .Append(", \"version\": ").Append(MiniJson.Quote(Version))
             .Append(", \"protocol\": ").Append(Protocol.ToString(CultureInfo.InvariantCulture))
             .Append(", \"platform\": ").Append(MiniJson.Quote(Platform))
             .Append(", \"exe\": ").Append(MiniJson.Quote(Exe)).Append(",\n\"files\": [");
            bool first = true;
            List<string> names = new List<string>(Files.Keys);
            // Ordinal sorting makes the output identical for the same contents whatever order the
            // dictionary holds its keys in.
            names.Sort(StringComparer.Ordinal);
            foreach (string n in names) {
                Entry e = Files[n];
                // A separator goes before every entry but the first; with no files the array comes
                // out as "[" followed by a newline and "]}".
                b.Append(first ? "\n" : ",\n");
                first = false;
                b.Append("{\"path\": ").Append(MiniJson.Quote(e.Path))
                 .Append(", \"sha256\": ").Append(MiniJson.Quote(e.Sha256))
                 .Append(", \"size\": ").Append(e.Size.ToString(CultureInfo.InvariantCulture))
                 .Append(", \"mtime\": ").Append(e.Mtime.ToString(CultureInfo.InvariantCulture))
                 .Append('}');
            }
            b.Append("\n]}\n");
            Disk.WriteAtomic(path, b.ToString());
        }
    }

    // ===============================================================
    //  Итог обновления.
    // ===============================================================
    public sealed class UpdateResult {
        public UpdateOutcome Outcome;
        public Manifest Manifest;
        public bool CanPlay;
        public string GameExe;
        public long Downloaded;
        public string Message = "";

        public override string ToString() {
            return Outcome + ": " + Message;
        }
    }

    // Сбой, подстроенный под проверку: пропал свет посреди замены.
    public sealed class SimulatedPowerLossException : Exception {
        public SimulatedPowerLossException()
            : base("проверка: пропал свет посреди замены") {
        }
    }

    // ===============================================================
    //  Пути из выпуска и журнала
    //
    //  Только относительные и только внутри своей папки; ответ один
    //  и тот же на Windows и под Mono.
    // ===============================================================
    public static class SafePath {
        // null — путь годен, иначе — почему нет.
        public static string Check(string rel) {
            if (string.IsNullOrEmpty(rel)) {
                return "пустой путь";
            }
            // Example: "/game.exe" and "\\game.exe" stop here; "C:game.exe" passes this test but
            // is caught by the colon test below.
            if (rel[0] == '/' || rel[0] == '\\') {
                return "путь от корня";
            }
            if (rel.IndexOf(':') >= 0) {
                return "диск или «:» в пути";
            }
            // Splitting on both separators catches "a\\..\\b" exactly like "a/../b"; a trailing or
            // doubled separator, as in "a/" or "a//b", gives an empty part and is refused.
            foreach (string part in rel.Split('/', '\\')) {
                if (part.Length == 0 || part == "." || part == "..") {
                    return "пустая часть, «.» или «..» в пути";
                }
            }
            foreach (char c in rel) {
                // Control characters and the characters Windows forbids in names are refused on
                // every platform, so the same path gets the same answer on Windows and under Mono.
                if (c < ' ' || "<>\"|?*".IndexOf(c) >= 0) {
                    return "недопустимый знак в пути";
                }
            }
            return null;
        }

        public static string Combine(string dir, string rel) {
            string why = Check(rel);
            if (why != null) {
                throw new ArgumentException("путь «" + rel + "»: " + why);
            }
            // Both separator kinds are turned into the platform one, so "data\\x.pak" becomes
            // data/x.pak under Mono and data\x.pak on Windows.
            return Path.Combine(dir, rel.Replace('\\', Path.DirectorySeparatorChar)
                .Replace('/', Path.DirectorySeparatorChar));
        }
    }

    // ===============================================================
    //  sha256 файлов: 64 строчные шестнадцатеричные цифры
    // ===============================================================
    public static class Hash {
        public static string File(string path) {
            // Shared for reading, so the running launcher can hash its own exe.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
            using (SHA256 sha = SHA256.Create()) {
                StringBuilder b = new StringBuilder(64);
                // The 32-byte digest becomes two lowercase hex digits per byte, 64 characters in
                // all, which is the form IsSha256 demands.
                foreach (byte x in sha.ComputeHash(fs)) {
                    b.Append(x.ToString("x2", CultureInfo.InvariantCulture));
                }
                return b.ToString();
            }
        }

        // Хэши сравниваются побайтно, поэтому заглавные буквы не годятся.
        public static bool IsSha256(string s) {
            if (s == null || s.Length != 64) {
                return false;
            }
            foreach (char c in s) {
                // Only 0–9 and a–f pass; a digest written in capitals fails even though it names
                // the same bytes.
                if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f')) {
                    return false;
                }
            }
            return true;
        }
    }
}
