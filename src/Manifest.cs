/*
 * Reads and writes the release description the server publishes as JSON. Parse takes the
 * dictionaries and lists MiniJson returns and fills a Manifest with one PlatformBuild per platform
 * key and a ManifestFile for the launcher and for each listed file. It checks each field as it
 * goes and throws a FormatException that names the field's dotted path. The static helpers File,
 * PathOf, Text, Int and Obj do those per-field checks. ToJson writes the same shape back, so its
 * output parses again to equal values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VoxelFPS.Launcher {

    // ===============================================================
    //  Выпуск, объявленный сервером (latest.json)
    //
    //  Версия, сборка, протокол, лаунчер и по платформам — exe и
    //  файлы с их хэшем и размером. Любое нарушение — FormatException
    //  с именем поля.
    // ===============================================================
    public sealed class Manifest {
        public string Version = "";
        public string Build = "";
        public int Protocol;
        public int LauncherVersion;
        public ManifestFile Launcher;      // null — выпуск лаунчер не называет
        /// <summary>
        /// Platform keys compare case-sensitively, so "Windows" and "windows" are different
        /// platforms, while paths inside a platform are matched ignoring case by
        /// PlatformBuild.Find.
        /// </summary>
        public readonly Dictionary<string, PlatformBuild> Platforms =
            new Dictionary<string, PlatformBuild>(StringComparer.Ordinal);

        /// <summary>
        /// Returns null for a platform the release does not list instead of throwing.
        /// </summary>
        public PlatformBuild For(string platform) {
            PlatformBuild b;
            return Platforms.TryGetValue(platform, out b) ? b : null;
        }

        public static Manifest Parse(string json) {
            // The as-cast leaves doc null for any top-level value that is not an object, such as
            // an array, so those get the error below.
            Dictionary<string, object> doc = MiniJson.Parse(json) as Dictionary<string, object>;
            if (doc == null) {
                throw new FormatException("выпуск — не объект");
            }
            Manifest m = new Manifest();
            m.Version = Text(doc, "version", "version");
            m.Build = Text(doc, "build", "build");
            // "protocol", "launcher_version" and "launcher" may be absent.
            m.Protocol = doc.ContainsKey("protocol") ? Int(doc, "protocol") : 0;
            m.LauncherVersion = doc.ContainsKey("launcher_version") ? Int(doc, "launcher_version") : 0;
            // An absent launcher leaves Launcher null, but a launcher that is present and is not a
            // valid object throws.
            if (doc.ContainsKey("launcher")) {
                m.Launcher = File(Obj(doc, "launcher", "launcher"), "launcher");
            }
            // platforms is required; an empty object is accepted and yields a release with no
            // platforms.
            foreach (KeyValuePair<string, object> kv in Obj(doc, "platforms", "platforms")) {
                // Dotted path used in every error for this platform, e.g.
                // platforms.windows.files[2].size.
                string at = "platforms." + kv.Key;
                Dictionary<string, object> p = kv.Value as Dictionary<string, object>;
                if (p == null) {
                    throw Bad(at);
                }
                // The exe name goes through the same SafePath check as the file paths.
                PlatformBuild b = new PlatformBuild { Exe = PathOf(p, "exe", at + ".exe") };
                List<object> files = p.ContainsKey("files") ? p["files"] as List<object> : null;
                if (files == null) {
                    throw Bad(at + ".files");
                }
                for (int i = 0; i < files.Count; i++) {
                    string fat = at + ".files[" + i + "]";
                    Dictionary<string, object> f = files[i] as Dictionary<string, object>;
                    if (f == null) {
                        throw Bad(fat);
                    }
                    b.Files.Add(File(f, fat));
                }
                m.Platforms[kv.Key] = b;
            }
            return m;
        }

        public string ToJson() {
            StringBuilder b = new StringBuilder();
            b.Append("{\"version\": ").Append(MiniJson.Quote(Version))
             .Append(", \"build\": ").Append(MiniJson.Quote(Build))
             .Append(", \"protocol\": ").Append(Protocol.ToString(CultureInfo.InvariantCulture))
             .Append(", \"launcher_version\": ").Append(LauncherVersion.ToString(CultureInfo.InvariantCulture));
            // Omitted when null, which Parse reads back as null; protocol and launcher_version
            // above are always written, even as 0, and Parse reads 0 back either way.
            if (Launcher != null) {
                b.Append(",\n\"launcher\": ").Append(FileJson(Launcher));
            }
            b.Append(",\n\"platforms\": {");
            bool firstPlatform = true;
            foreach (KeyValuePair<string, PlatformBuild> kv in Platforms) {
                b.Append(firstPlatform ? "\n" : ",\n");
                firstPlatform = false;
                b.Append(MiniJson.Quote(kv.Key)).Append(": {\"exe\": ").Append(MiniJson.Quote(kv.Value.Exe))
                 .Append(", \"files\": [");
                for (int i = 0; i < kv.Value.Files.Count; i++) {
                    b.Append(i > 0 ? ",\n" : "\n").Append(FileJson(kv.Value.Files[i]));
                }
                b.Append("\n]}");
            }
            b.Append("\n}}\n");
            return b.ToString();
        }

        /// <summary>
        /// Invariant culture keeps the size as plain digits whatever the process culture is.
        /// </summary>
        static string FileJson(ManifestFile f) {
            return "{\"path\": " + MiniJson.Quote(f.Path) + ", \"sha256\": " + MiniJson.Quote(f.Sha256)
                + ", \"size\": " + f.Size.ToString(CultureInfo.InvariantCulture) + "}";
        }

        /// <summary>
        /// Checks path, then sha256, then size, so the error names the first bad field in that
        /// order.
        /// </summary>
        static ManifestFile File(Dictionary<string, object> d, string at) {
            ManifestFile f = new ManifestFile {
                Path = PathOf(d, "path", at + ".path"),
                Sha256 = Text(d, "sha256", at + ".sha256"),
            };
            if (!Hash.IsSha256(f.Sha256)) {
                throw Bad(at + ".sha256");
            }
            // size must be present, be a value MiniJson returned as long, and not be negative; a
            // size of 0 passes.
            if (!d.ContainsKey("size") || !(d["size"] is long) || (long)d["size"] < 0) {
                throw Bad(at + ".size");
            }
            f.Size = (long)d["size"];
            return f;
        }

        /// <summary>
        /// SafePath.Check returns null for an acceptable path and otherwise a reason, which is put
        /// into the message.
        /// </summary>
        static string PathOf(Dictionary<string, object> d, string key, string at) {
            string path = Text(d, key, at);
            string why = SafePath.Check(path);
            if (why != null) {
                throw new FormatException("выпуск: поле «" + at + "» — " + why);
            }
            return path;
        }

        static string Text(Dictionary<string, object> d, string key, string at) {
            string s = d.ContainsKey(key) ? d[key] as string : null;
            if (s == null) {
                throw Bad(at);
            }
            return s;
        }

        /// <summary>
        /// Callers check ContainsKey first; on a missing key the indexer would throw
        /// KeyNotFoundException. The range check stops the cast from silently dropping high bits:
        /// 4294967296 would otherwise become 0.
        /// </summary>
        static int Int(Dictionary<string, object> d, string key) {
            if (!(d[key] is long) || (long)d[key] < int.MinValue || (long)d[key] > int.MaxValue) {
                throw Bad(key);
            }
            return (int)(long)d[key];
        }

        /// <summary>
        /// A missing key and a non-object value both throw; at is the path used in the message.
        /// </summary>
        static Dictionary<string, object> Obj(Dictionary<string, object> d, string key, string at) {
            Dictionary<string, object> o = d.ContainsKey(key) ? d[key] as Dictionary<string, object> : null;
            if (o == null) {
                throw Bad(at);
            }
            return o;
        }

        static FormatException Bad(string at) {
            return new FormatException("выпуск: поле «" + at + "» нет или оно не того вида");
        }
    }

    // Сборка игры для одной платформы.
    public sealed class PlatformBuild {
        public string Exe = "";
        public readonly List<ManifestFile> Files = new List<ManifestFile>();

        // Пути сравниваются без учёта регистра, как во всех словарях путей Updater.
        public ManifestFile Find(string path) {
            // Linear search in list order; if two entries differ only in case, the first one is
            // returned.
            foreach (ManifestFile f in Files) {
                if (string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)) {
                    return f;
                }
            }
            return null;
        }
    }

    // Файл выпуска: путь, sha256 и размер.
    public sealed class ManifestFile {
        public string Path;
        public string Sha256;
        public long Size;
    }
}
