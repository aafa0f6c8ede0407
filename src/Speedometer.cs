/*
 * Builds the download progress line from the bytes done and total, measuring speed over a sliding
 * window of recent calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace VoxelFPS.Launcher {
    // Строка прогресса скачивания: объём, скорость за последние секунды и оставшееся время.
    sealed class Speedometer {
        readonly Queue<KeyValuePair<double, long>> samples = new Queue<KeyValuePair<double, long>>();
        readonly Stopwatch clock = Stopwatch.StartNew();

        // "239 из 1536 МБ · 38,0 МБ/с · ещё ~1 мин".
        public string Line(long done, long total) {
            double t = clock.Elapsed.TotalSeconds;
            samples.Enqueue(new KeyValuePair<double, long>(t, done));
            // Скорость считается по окну в несколько секунд, чтобы сгладить мгновенные скачки.
            while (samples.Count > 2 && t - samples.Peek().Key > 5) samples.Dequeue();
            var first = samples.Peek();
            double span = t - first.Key;
            // Speed stays 0 until the window spans over half a second. Example: from 100 MiB to
            // 290 MiB over 5 s gives 38.0 MB/s.
            double speed = span > 0.5 ? (done - first.Value) / span : 0;
            var s = Mb(done) + " из " + Mb(total) + " МБ";
            // Speed and remaining time appear only above 1 KiB/s.
            if (speed > 1024) s += " · " + (speed / (1024.0 * 1024)).ToString("0.0", CultureInfo.GetCultureInfo("ru-RU")) + " МБ/с";
            if (speed > 1024 && total > done) {
                double eta = (total - done) / speed;
                // Minutes round up: 90 s left shows "~2 мин".
                s += " · ещё " + (eta < 60 ? "меньше минуты" : "~" + Math.Ceiling(eta / 60) + " мин");
            }
            return s;
        }

        static string Mb(long b) {
            double m = b / (1024.0 * 1024);
            // One decimal below 10 MiB, whole numbers above; ru-RU uses a decimal comma.
            return m.ToString(b < 10L * 1024 * 1024 ? "0.0" : "0", CultureInfo.GetCultureInfo("ru-RU"));
        }
    }
}
