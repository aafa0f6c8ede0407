using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Dralarel.Sync {
    // Кусочная передача: по подписи нового файла найти в прежней версии совпадающие куски
    // и составить план — что копировать с диска, что качать из сети.
    //
    // Подпись (files/<sha256>.sig, little-endian): "BSIG", размер куска (int32), длина файла
    // (int64), затем на каждый кусок слабая сумма (uint32, a + (b << 16)) и первые 16 байт его
    // SHA-256.
    public static class BlockSync {
        public sealed class Signature {
            public int BlockSize;
            public long Length;
            internal uint[] Weak;
            internal byte[] Strong;         // 16 байт на кусок подряд

            public static Signature Parse(byte[] bytes) {
                if (bytes == null || bytes.Length < 16 || Encoding.ASCII.GetString(bytes, 0, 4) != "BSIG")
                    throw new FormatException("подпись: нет заголовка BSIG");
                Signature s = new Signature { BlockSize = BitConverter.ToInt32(bytes, 4), Length = BitConverter.ToInt64(bytes, 8) };
                if (s.BlockSize <= 0) throw new FormatException("подпись: размер куска " + s.BlockSize);
                if (s.Length < 0) throw new FormatException("подпись: длина " + s.Length);
                long blocks = s.Length / s.BlockSize + (s.Length % s.BlockSize != 0 ? 1 : 0);
                if (bytes.Length - 16 != 20 * blocks)
                    throw new FormatException("подпись: " + bytes.Length + " Б вместо " + (16 + 20 * blocks));
                s.Weak = new uint[blocks];
                s.Strong = new byte[16 * blocks];
                for (int i = 0; i < blocks; i++) {
                    s.Weak[i] = BitConverter.ToUInt32(bytes, 16 + 20 * i);
                    Buffer.BlockCopy(bytes, 20 + 20 * i, s.Strong, 16 * i, 16);
                }
                return s;
            }

            internal int Blocks { get { return Weak.Length; } }
        }

        // Отрезок нового файла: копия из прежней версии (с OldOffset) или скачивание.
        public sealed class Run {
            public bool Download;
            public long OldOffset;
            public long NewOffset;
            public long Length;
        }

        // Для каждого куска — где его байты стоят в прежнем файле, или -1. Один проход по файлу
        // с катящейся слабой суммой, так что куски, сдвинутые вставкой или удалением, тоже
        // находятся; SHA-256 — только когда сошлась слабая. null — отменено.
        public static long[] Match(Signature sig, string oldFile, Func<bool> cancelled) {
            int n = sig.BlockSize;
            long[] known = new long[sig.Blocks];
            Dictionary<uint, List<int>> byWeak = new Dictionary<uint, List<int>>();
            for (int i = 0; i < known.Length; i++) {
                known[i] = -1;
                // A shorter last block is left to download.
                if (sig.Length - (long)i * n < n) continue;
                List<int> list;
                if (!byWeak.TryGetValue(sig.Weak[i], out list)) byWeak[sig.Weak[i]] = list = new List<int>();
                list.Add(i);
            }

            using (FileStream fs = new FileStream(oldFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024))
            using (SHA256 sha = SHA256.Create()) {
                byte[] buf = new byte[Math.Max(2 * n, 4 << 20)];
                long bufStart = 0;          // смещение buf[0] в файле
                int len = 0, pos = 0, a = 0, b = 0;
                bool eof = false, ready = false;
                for (;;) {
                    // Окну нужен ещё один байт за собой, чтобы катиться дальше.
                    if (len - pos <= n && !eof) {
                        if (cancelled()) return null;
                        Buffer.BlockCopy(buf, pos, buf, 0, len - pos);
                        bufStart += pos; len -= pos; pos = 0;
                        while (len < buf.Length) {
                            int got = fs.Read(buf, len, buf.Length - len);
                            if (got <= 0) { eof = true; break; }
                            len += got;
                        }
                    }
                    if (len - pos < n) break;
                    if (!ready) {
                        a = 0; b = 0;
                        for (int k = 0; k < n; k++) {
                            a = (a + buf[pos + k]) & 0xFFFF;
                            b = (b + ((n - k) & 0xFFFF) * buf[pos + k]) & 0xFFFF;
                        }
                        ready = true;
                    }
                    List<int> candidates;
                    if (byWeak.TryGetValue((uint)a | ((uint)b << 16), out candidates)) {
                        byte[] strong = sha.ComputeHash(buf, pos, n);
                        bool hit = false;
                        foreach (int i in candidates) {
                            if (!SameStrong(sig, i, strong)) continue;
                            hit = true;
                            if (known[i] < 0) known[i] = bufStart + pos;
                        }
                        if (hit) { pos += n; ready = false; continue; }
                    }
                    if (len - pos == n) break;
                    int drop = buf[pos], add = buf[pos + n];
                    a = (a - drop + add) & 0xFFFF;
                    b = (b - (n & 0xFFFF) * drop + a) & 0xFFFF;
                    pos++;
                }
            }
            return known;
        }

        static bool SameStrong(Signature sig, int block, byte[] strong) {
            for (int k = 0; k < 16; k++)
                if (sig.Strong[16 * block + k] != strong[k]) return false;
            return true;
        }

        // Отрезки от 0 до Length по порядку. Совпавшие куски подряд в прежнем файле — одна копия,
        // несовпавшие подряд — одно скачивание. Пока скачиваний больше maxRequests, самый короткий
        // промежуток копий между двумя скачиваниями сливается с ними в одно.
        public static List<Run> Plan(Signature sig, long[] known, int maxRequests) {
            List<Run> runs = new List<Run>();
            int downloads = 0;
            for (int i = 0; i < sig.Blocks; i++) {
                long at = (long)i * sig.BlockSize;
                long size = Math.Min(sig.BlockSize, sig.Length - at);
                Run last = runs.Count > 0 ? runs[runs.Count - 1] : null;
                bool download = known[i] < 0;
                if (last != null && last.Download == download && (download || last.OldOffset + last.Length == known[i])) {
                    last.Length += size;
                    continue;
                }
                runs.Add(new Run { Download = download, OldOffset = download ? 0 : known[i], NewOffset = at, Length = size });
                if (download) downloads++;
            }
            int excess = downloads - Math.Max(1, maxRequests);
            if (excess <= 0) return runs;

            // Промежутки между соседними скачиваниями; слияние одного не меняет остальных, так что
            // сливаются сразу excess самых коротких.
            List<long> gaps = new List<long>();
            long gap = -1;
            foreach (Run run in runs) {
                if (run.Download) { if (gap >= 0) gaps.Add(gap); gap = 0; }
                else if (gap >= 0) gap += run.Length;
            }
            int[] order = new int[gaps.Count];
            for (int g = 0; g < order.Length; g++) order[g] = g;
            Array.Sort(order, (x, y) => gaps[x] != gaps[y] ? gaps[x].CompareTo(gaps[y]) : x.CompareTo(y));
            bool[] join = new bool[gaps.Count];
            for (int k = 0; k < excess; k++) join[order[k]] = true;

            List<Run> merged = new List<Run>();
            int seen = -1;
            bool joining = false;
            foreach (Run run in runs) {
                if (joining) {
                    Run into = merged[merged.Count - 1];
                    into.Length = run.NewOffset + run.Length - into.NewOffset;
                } else merged.Add(run);
                if (run.Download) {
                    seen++;
                    joining = seen < join.Length && join[seen];
                }
            }
            return merged;
        }

        public static void Totals(List<Run> runs, out long copy, out long need, out int requests) {
            copy = 0; need = 0; requests = 0;
            foreach (Run run in runs) {
                if (run.Download) { need += run.Length; requests++; }
                else copy += run.Length;
            }
        }
    }
}
