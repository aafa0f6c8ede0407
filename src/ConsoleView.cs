/*
 * Writes update status, info and progress to the console, skipping a status that repeats the
 * previous one and printing progress only when the percentage enters a new ten-percent band.
 */
using System;

namespace VoxelFPS.Launcher
{
    /// <summary>Консольный вид для bootstrap: без формы.</summary>
    internal sealed class ConsoleView : IFlowView
    {
        private string last;
        private int lastPct = -1;
        public bool Cancelled { get { return false; } }

        public void Status(string text)
        {
            if (text != last) { last = text; Console.WriteLine(text); }
        }
        public void Info(string text) { Console.WriteLine(text); }

        public void Progress(long done, long total)
        {
            // A non-positive total counts as 100 %; since lastPct starts at -1 and -1 / 10 is 0,
            // nothing prints below 10 %.
            int pct = total > 0 ? (int)(done * 100 / total) : 100;
            // Раз в 10 %, а не строка на каждый блок.
            if (pct / 10 != lastPct / 10) { lastPct = pct; Console.WriteLine("  " + pct + " % (" + done + " из " + total + " Б)"); }
        }
    }
}
