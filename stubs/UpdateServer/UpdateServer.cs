// A STAND-IN for the Warhold update server: the real one is not to be had here.
// It serves a release folder on 127.0.0.1 only (the launcher takes plain http only from loopback):
//   GET /latest.json          the manifest, built afresh from the folder at every request
//   GET /files/<sha256>       the file with that hash, whole or by Range (206 / 416), else 404
//   GET /files/<sha256>.sig   its block signature (64 KiB blocks) in the launcher's signature format
// The release folder: windows/ holds the game's files; an optional "Warhold Launcher.exe" at its top
// is the launcher that the release names.
//
//   mono UpdateServer.exe <release folder> <port> [version] [build] [launcher version] [exe]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public sealed class UpdateServer : IDisposable {
    public const string LauncherName = "Warhold Launcher.exe";
    public const int BlockSize = 64 * 1024;

    public string Version = "1.0", Build = "1", Exe = "Warhold.exe";
    public int LauncherVersion = 1;
    public readonly string Url;

    readonly string root;
    readonly HttpListener listener = new HttpListener();
    readonly Dictionary<string, string> bySha = new Dictionary<string, string>(StringComparer.Ordinal);

    public UpdateServer(string root, int port) {
        this.root = Path.GetFullPath(root);
        Url = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Url);
    }

    static int Main(string[] args) {
        if (args.Length < 2) {
            Console.Error.WriteLine("usage: UpdateServer.exe <release folder> <port> [version] [build] [launcher version] [exe]");
            return 2;
        }
        var server = new UpdateServer(args[0], int.Parse(args[1], CultureInfo.InvariantCulture));
        if (args.Length > 2) server.Version = args[2];
        if (args.Length > 3) server.Build = args[3];
        if (args.Length > 4) server.LauncherVersion = int.Parse(args[4], CultureInfo.InvariantCulture);
        if (args.Length > 5) server.Exe = args[5];
        server.Start();
        Console.WriteLine("stand-in update server: " + server.Url + " serves " + server.root);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    public void Start() {
        listener.Start();
        new Thread(() => {
            while (listener.IsListening) {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() {
        listener.Close();
    }

    void Serve(HttpListenerContext ctx) {
        var resp = ctx.Response;
        try {
            string path = ctx.Request.Url.AbsolutePath;
            if (path == "/latest.json") {
                Send(resp, 200, Encoding.UTF8.GetBytes(Manifest()));
            } else if (path.StartsWith("/files/", StringComparison.Ordinal)) {
                string name = path.Substring("/files/".Length);
                bool sig = name.EndsWith(".sig", StringComparison.Ordinal);
                string file = Find(sig ? name.Substring(0, name.Length - 4) : name);
                if (file == null) Send(resp, 404, new byte[0]);
                else if (sig) Send(resp, 200, Signature(file, BlockSize));
                else SendFile(resp, file, ctx.Request.Headers["Range"]);
            } else Send(resp, 404, new byte[0]);
        } catch (Exception) {
            // The client went away mid-answer.
        } finally {
            try { resp.Close(); } catch (Exception) { }
        }
    }

    static void Send(HttpListenerResponse resp, int status, byte[] body) {
        resp.StatusCode = status;
        resp.ContentLength64 = body.Length;
        resp.OutputStream.Write(body, 0, body.Length);
    }

    static void SendFile(HttpListenerResponse resp, string file, string range) {
        using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
            long size = fs.Length, from = 0, to = size - 1;
            if (range != null && range.StartsWith("bytes=", StringComparison.Ordinal)) {
                string[] ends = range.Substring(6).Split('-');
                from = long.Parse(ends[0], CultureInfo.InvariantCulture);
                if (ends.Length > 1 && ends[1].Length > 0) to = Math.Min(to, long.Parse(ends[1], CultureInfo.InvariantCulture));
                if (from >= size) {
                    resp.AddHeader("Content-Range", "bytes */" + size);
                    Send(resp, 416, new byte[0]);
                    return;
                }
                resp.StatusCode = 206;
                resp.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + size);
            } else resp.StatusCode = 200;
            long left = to - from + 1;
            resp.ContentLength64 = left;
            fs.Position = from;
            var buf = new byte[64 * 1024];
            while (left > 0) {
                int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left));
                if (n <= 0) break;
                resp.OutputStream.Write(buf, 0, n);
                left -= n;
            }
        }
    }

    // The file now standing under a hash; the folder is read again when the hash is not known yet.
    string Find(string sha) {
        string file;
        lock (bySha) if (bySha.TryGetValue(sha, out file)) return File.Exists(file) ? file : null;
        Manifest();
        lock (bySha) return bySha.TryGetValue(sha, out file) ? file : null;
    }

    public string Manifest() {
        string game = Path.Combine(root, "windows"), launcher = Path.Combine(root, LauncherName);
        var files = new List<string>(Directory.Exists(game) ? Directory.GetFiles(game, "*", SearchOption.AllDirectories) : new string[0]);
        files.Sort(StringComparer.Ordinal);
        var b = new StringBuilder();
        b.Append("{\"version\": ").Append(Quote(Version)).Append(", \"build\": ").Append(Quote(Build))
         .Append(", \"launcher_version\": ").Append(LauncherVersion);
        if (File.Exists(launcher)) b.Append(", \"launcher\": ").Append(Entry(launcher, LauncherName));
        b.Append(",\n\"platforms\": {\"windows\": {\"exe\": ").Append(Quote(Exe)).Append(", \"files\": [");
        for (int i = 0; i < files.Count; i++)
            b.Append(i > 0 ? ",\n" : "\n").Append(Entry(files[i], files[i].Substring(game.Length + 1).Replace('\\', '/')));
        b.Append("\n]}}}\n");
        return b.ToString();
    }

    // Hashes a file, notes it under its hash for /files/, and returns its manifest entry.
    string Entry(string file, string rel) {
        string sha;
        using (var fs = File.OpenRead(file))
        using (var h = SHA256.Create())
            sha = BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        lock (bySha) bySha[sha] = file;
        return "{\"path\": " + Quote(rel) + ", \"sha256\": \"" + sha + "\", \"size\": " + new FileInfo(file).Length + "}";
    }

    static string Quote(string s) {
        return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    // "BSIG", block size (int32), length (int64), then for each block its weak sum
    // (a + (b << 16), uint32) and the first 16 bytes of its SHA-256; little-endian.
    public static byte[] Signature(string file, int blockSize) {
        var bytes = File.ReadAllBytes(file);
        var o = new MemoryStream();
        var w = new BinaryWriter(o);
        w.Write(Encoding.ASCII.GetBytes("BSIG"));
        w.Write(blockSize);
        w.Write((long)bytes.Length);
        using (var sha = SHA256.Create()) {
            for (long at = 0; at < bytes.Length; at += blockSize) {
                int n = (int)Math.Min(blockSize, bytes.Length - at);
                uint a = 0, b = 0;
                for (int k = 0; k < n; k++) {
                    a += bytes[at + k];
                    b += (uint)(n - k) * bytes[at + k];
                }
                w.Write((a & 0xFFFF) + ((b & 0xFFFF) << 16));
                w.Write(sha.ComputeHash(bytes, (int)at, n), 0, 16);
            }
        }
        w.Flush();
        return o.ToArray();
    }
}
