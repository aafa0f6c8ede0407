/*
 * Holds the launcher's file helpers and a small JSON reader and writer. Disk writes text by first
 * writing and flushing a sibling ".tmp" file and then swapping it in, so the target holds either
 * the old or the new text in full; Move overwrites its destination and Delete swallows errors.
 * MiniJson.Parse walks the string with one index passed by ref through Value, Str and Lit, and
 * each advances it past what it consumed. Objects become ordinal Dictionary<string, object>,
 * arrays List<object>, whole numbers long and other numbers double. Write accepts exactly these
 * types, so Parse output can be written back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace VoxelFPS.Launcher {
    // Файловые операции лаунчера.
    public static class Disk {
        // Файл появляется только целиком: текст пишется во временный файл, потом он заменяет старый.
        public static void WriteAtomic(string path, string text) {
            // The temporary file sits in the same folder as the target. FileMode.Create overwrites
            // any ".tmp" left from an earlier run.
            var tmp = path + ".tmp";
            // Missing parent folders are created before the temporary file is opened.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) {
                // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with
                // the text.
                var b = new UTF8Encoding(false).GetBytes(text);
                f.Write(b, 0, b.Length);
                // Flush(true) pushes the bytes through to disk before the file takes the real
                // name.
                f.Flush(true);
            }
            // File.Replace needs an existing destination and File.Move refuses one, hence the
            // branch; the null backup name means the old content is not kept.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        /// <summary>
        /// Unlike a bare File.Move, an existing destination is deleted first, so the move does not
        /// fail on it.
        /// </summary>
        public static void Move(string from, string to) {
            if (File.Exists(to)) File.Delete(to);
            File.Move(from, to);
        }

        /// <summary>
        /// Best effort: any exception, such as a locked file, is ignored, and a missing file is not
        /// an error, so callers cannot tell whether the file is gone.
        /// </summary>
        public static void Delete(string path) {
            try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
        }
    }

    // Небольшой разборщик JSON: числа, строки, объекты, массивы, true/false/null.
    public static class MiniJson {
        /// <summary>
        /// After the top value only whitespace may follow; "1 2" fails with the index of the '2'.
        /// </summary>
        public static object Parse(string s) {
            int i = 0;
            var v = Value(s, ref i, 0);
            Ws(s, ref i);
            if (i != s.Length) throw Err(s, i, "лишнее после конца");
            return v;
        }

        /// <summary>
        /// The message carries a character index into the string, not a line and column.
        /// </summary>
        static FormatException Err(string s, int i, string what) { return new FormatException(what + " (знак " + i + ")"); }
        /// <summary>
        /// Only space, tab, CR and LF count as whitespace.
        /// </summary>
        static void Ws(string s, ref int i) { while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n')) i++; }

        /// <summary>
        /// Dispatches on the first non-space character. The top value has depth 0 and each
        /// container adds one, so input fails with a FormatException once nesting reaches depth 65
        /// rather than recursing further.
        /// </summary>
        static object Value(string s, ref int i, int depth) {
            if (depth > 64) throw Err(s, i, "слишком глубоко");
            Ws(s, ref i);
            if (i >= s.Length) throw Err(s, i, "внезапный конец");
            char c = s[i];
            if (c == '{') {
                var o = new Dictionary<string, object>(StringComparer.Ordinal);
                i++; Ws(s, ref i);
                // An empty object is handled before the loop, because the loop demands a quoted
                // key; so a trailing comma as in {"a":1,} fails with the key error.
                if (i < s.Length && s[i] == '}') { i++; return o; }
                for (;;) {
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw Err(s, i, "нужно имя поля");
                    var key = Str(s, ref i);
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw Err(s, i, "нужно «:»");
                    i++;
                    // Повторное поле — ошибка.
                    if (o.ContainsKey(key)) throw Err(s, i, "поле «" + key + "» повторяется");
                    o[key] = Value(s, ref i, depth + 1);
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return o; }
                    throw Err(s, i, "нужно «,» или «}»");
                }
            }
            if (c == '[') {
                var l = new List<object>();
                i++; Ws(s, ref i);
                // An empty array is handled here; a trailing comma as in [1,] sends ']' into
                // Value, which fails it as an unreadable value.
                if (i < s.Length && s[i] == ']') { i++; return l; }
                for (;;) {
                    l.Add(Value(s, ref i, depth + 1));
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return l; }
                    throw Err(s, i, "нужно «,» или «]»");
                }
            }
            if (c == '"') return Str(s, ref i);
            // Literals are matched case-sensitively and nothing after them is checked here; in
            // "truex" the caller's next separator or end check fails on the 'x'.
            if (Lit(s, ref i, "true")) return true;
            if (Lit(s, ref i, "false")) return false;
            if (Lit(s, ref i, "null")) return null;
            int b = i;
            // Scanning is loose: it takes any run of digits, '.', 'e', 'E', '+' and '-' and leaves
            // validation to TryParse, so "1-2" is read as one token and then rejected.
            if (i < s.Length && s[i] == '-') i++;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' || s[i] == 'e' || s[i] == 'E' || s[i] == '+' || s[i] == '-')) i++;
            string num = s.Substring(b, i - b);
            // Целые числа читаются как long, чтобы не терять точность; остальные — как double.
            if (num.IndexOf('.') < 0 && num.IndexOf('e') < 0 && num.IndexOf('E') < 0) {
                long l;
                // Only a leading sign is allowed, so "-12" becomes long -12; a whole number beyond
                // the long range fails here and falls through to double.
                if (long.TryParse(num, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
            }
            double d;
            // An empty token, such as one starting at 'x', is rejected without parsing.
            // NumberStyles.Float takes exponents: "1.5e3" gives 1500.0.
            if (num.Length > 0 && double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            // The error points at the start of the token.
            throw Err(s, b, "непонятное значение");
        }

        /// <summary>
        /// Compares at most lit.Length characters at i; when fewer remain the shorter text differs
        /// and the result is false.
        /// </summary>
        static bool Lit(string s, ref int i, string lit) {
            if (string.CompareOrdinal(s, i, lit, 0, lit.Length) != 0) return false;
            i += lit.Length;
            return true;
        }

        /// <summary>
        /// Expects s[i] to be the opening quote, which i++ skips; returns with i just past the
        /// closing quote.
        /// </summary>
        static string Str(string s, ref int i) {
            var b = new StringBuilder();
            i++;
            for (;;) {
                if (i >= s.Length) throw Err(s, i, "строка не закрыта");
                char c = s[i++];
                if (c == '"') return b.ToString();
                // Raw characters below space must arrive escaped; the index reported is one past
                // the character.
                if (c < ' ') throw Err(s, i, "управляющий символ в строке");
                if (c != '\\') { b.Append(c); continue; }
                if (i >= s.Length) throw Err(s, i, "строка не закрыта");
                char e = s[i++];
                switch (e) {
                    case '"': b.Append('"'); break;
                    case '\\': b.Append('\\'); break;
                    case '/': b.Append('/'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'u':
                        int cp;
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out cp)) throw Err(s, i, "плохой \\u");
                        b.Append((char)cp);
                        i += 4;
                        break;
                    // Any other escape, such as "\x", fails.
                    default: throw Err(s, i, "плохой \\" + e);
                }
            }
        }

        // Строка в кавычках с экранированием.
        public static string Quote(string s) {
            // The initial capacity covers the text plus the two quotes.
            var b = new StringBuilder(s.Length + 2);
            b.Append('"');
            foreach (var c in s) {
                switch (c) {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < ' ') b.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else b.Append(c);
                        break;
                }
            }
            return b.Append('"').ToString();
        }

        /// <summary>
        /// Accepts only the types Parse produces; an int, a float or any other collection throws
        /// FormatException. Output has no whitespace, and keys follow the dictionary's enumeration
        /// order.
        /// </summary>
        public static string Write(object v) {
            if (v == null) return "null";
            var s = v as string; if (s != null) return Quote(s);
            if (v is bool) return (bool)v ? "true" : "false";
            if (v is long) return ((long)v).ToString(CultureInfo.InvariantCulture);
            // The "R" round-trip format lets Parse read back the same double.
            if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            var o = v as Dictionary<string, object>;
            if (o != null) {
                var b = new StringBuilder("{");
                bool first = true;
                foreach (var kv in o) { if (!first) b.Append(','); first = false; b.Append(Quote(kv.Key)).Append(':').Append(Write(kv.Value)); }
                return b.Append('}').ToString();
            }
            var l = v as List<object>;
            if (l != null) {
                var b = new StringBuilder("[");
                for (int i = 0; i < l.Count; i++) { if (i > 0) b.Append(','); b.Append(Write(l[i])); }
                return b.Append(']').ToString();
            }
            throw new FormatException("неизвестный тип " + v.GetType().Name);
        }
    }
}
