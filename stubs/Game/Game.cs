// A STAND-IN for the game Warhold: the real Unity build is not to be had here.
// Started by the launcher, it appends one line with its arguments and working folder
// to started.txt beside itself, and does nothing else.
using System;
using System.IO;

static class Game {
    static void Main(string[] args) {
        string dir = Path.GetDirectoryName(Path.GetFullPath(typeof(Game).Assembly.Location));
        File.AppendAllText(Path.Combine(dir, "started.txt"),
            string.Join(" ", args) + " | " + Environment.CurrentDirectory + Environment.NewLine);
    }
}
