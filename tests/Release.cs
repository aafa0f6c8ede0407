/*
 * Test helper that builds a release folder, serves it over HTTP on a free loopback port, and gives
 * each test a fresh empty launcher root. Tests fill the release with Put, then run the Updater
 * in-process through Update or Updater, or run a built launcher exe through Launch. Dispose stops
 * the server before deleting both folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using VoxelFPS.Launcher;
using Xunit;

namespace Launcher.Tests {
    // A release folder served by the stand-in update server, and an empty launcher root beside it.
    sealed class Release : IDisposable {
        /// <summary>
        /// Each field gets its own new folder under launcher-tests, so tests never share files.
        /// </summary>
        public readonly string Dir = Temp(), Root = Temp();
        public readonly UpdateServer Server;

        public Release() {
            // Every release starts with the real game exe copied from the test output folder.
            Put("Warhold.exe", File.ReadAllBytes(Bin("Warhold.exe")));
            // Binding to port 0 lets the OS pick a free port; the listener is stopped so the
            // server can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new UpdateServer(Dir, port);
            Server.Start();
        }

        public string Game(string rel) { return Path.Combine(Root, "game", rel); }

        // Puts a file into the release's windows/ folder.
        public void Put(string rel, byte[] bytes) {
            var path = Path.Combine(Dir, "windows", rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
        }

        /// <summary>
        /// The short retry delay keeps runs against a stopped server quick.
        /// </summary>
        public Updater Updater() { return new Updater(Root, Server.Url, "windows") { RetryDelayMs = 10 }; }

        public UpdateResult Update() { return Updater().Run(new ConsoleView(), null); }

        // Runs the launcher exe under mono; returns its exit code and what it printed.
        public int Launch(string exe, string args, out string output) {
            // The --url and --root options go last, so the launcher uses this server and root.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args + " --url " + Server.Url + " --root " + Root) {
                UseShellExecute = false, RedirectStandardOutput = true,
            };
            using (var p = Process.Start(psi)) {
                // Standard output is read to its end before waiting, so a full pipe cannot stall
                // the child.
                output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000), "launcher did not exit");
                return p.ExitCode;
            }
        }

        public static string WaitForText(string path) {
            // Polls up to 200 times at 100 ms, about 20 seconds; if the file never appears,
            // ReadAllText throws.
            for (int i = 0; i < 200 && !File.Exists(path); i++) Thread.Sleep(100);
            return File.ReadAllText(path);
        }

        /// <summary>
        /// The same seed always gives the same bytes, so a test can rebuild the content it expects.
        /// </summary>
        public static byte[] Random(int size, int seed) {
            var b = new byte[size];
            new Random(seed).NextBytes(b);
            return b;
        }

        public static string Bin(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name); }

        public static string Temp() {
            var d = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public void Dispose() {
            Server.Dispose();
            // Cleanup errors are ignored.
            try { Directory.Delete(Dir, true); Directory.Delete(Root, true); } catch (Exception) { }
        }
    }
}
