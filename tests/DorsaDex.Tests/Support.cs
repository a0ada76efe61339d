/*
 * Provides the test helpers. A loopback HTTP file server stands in for the patch site, and static
 * helpers create temp folders, find the repository, install built programs, run them under Mono
 * and poll for conditions. Every wait stops after 60 seconds, so a stuck launcher or updater fails
 * its test instead of hanging the whole run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// The game stand-in and the process tests would trip over each other, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorsaDex.Tests {
    /// <summary>
    /// A static patch site on 127.0.0.1: serves Files by path, 404 for the rest, and records every
    /// request path.
    /// </summary>
    sealed class PatchServer : IDisposable {
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Requests = new List<string>();
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        public PatchServer() {
            // Binding a probe to port 0 gets a free port from the OS. The probe is then released
            // so HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Url = "http://127.0.0.1:" + port + "/"; listener.Prefixes.Add(Url); listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }
        void Serve() {
            while (listener.IsListening) {
                // GetContext throws once Dispose closes the listener, which ends this background
                // thread.
                HttpListenerContext context; try { context = listener.GetContext(); } catch { return; }
                // Paths are unescaped and stripped of the leading slash, so they match Files keys
                // such as "files/version.txt" and "manifest.json".
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')); byte[] body;
                // Recording and lookup both happen under the Requests lock, the same lock tests
                // take when they clear the list.
                lock (Requests) { Requests.Add(path); Files.TryGetValue(path, out body); }
                // A path not in Files gets a 404 with an empty body.
                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
        public void Manifest(string version, params string[] paths) {
            // Each path p needs its body already stored at files/p. Size and hash come from those
            // bytes, so a call after changing a file publishes the new content.
            Files["manifest.json"] = Encoding.UTF8.GetBytes("{\"version\":\"" + version + "\",\"files\":[" + string.Join(",", paths.Select(p => "{\"path\":\"" + p + "\",\"size\":" + Files["files/" + p].Length + ",\"sha256\":\"" + Sha(Files["files/" + p]) + "\"}")) + "]}");
        }
        /// <summary>
        /// Lowercase hex without dashes, 64 characters for a SHA-256 digest, the form the
        /// manifest's sha256 field uses.
        /// </summary>
        public static string Sha(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        public void Dispose() { listener.Close(); }
    }

    static class Support {
        public static string TempDir() { string dir = Path.Combine(Path.GetTempPath(), "dorsadex-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }
        /// <summary>
        /// Walks up from the test output folder to the first folder that holds a Makefile.
        /// </summary>
        public static string RepoRoot { get { string dir = AppDomain.CurrentDomain.BaseDirectory; while (!File.Exists(Path.Combine(dir, "Makefile"))) dir = Path.GetDirectoryName(dir); return dir; } }
        /// <summary>Copies the built programs into a fresh folder, as an install lays them out.</summary>
        public static string Install(params string[] programs) {
            string dir = TempDir();
            foreach (string program in programs) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program), Path.Combine(dir, program));
            return dir;
        }
        public static Process StartMono(string dir, string program, string arguments) {
            // The program name is resolved against dir, so Install must have copied it there
            // first.
            return Process.Start(new ProcessStartInfo("mono", program + " " + arguments) { WorkingDirectory = dir, UseShellExecute = false });
        }
        public static int RunMono(string dir, string program, string arguments) {
            using (Process process = StartMono(dir, program, arguments)) {
                // Kills the process and throws after 60 seconds, so a hung program fails the test
                // instead of blocking it.
                if (!process.WaitForExit(60000)) { process.Kill(); throw new TimeoutException(program + " " + arguments); }
                return process.ExitCode;
            }
        }
        public static void WaitFor(Func<bool> condition) {
            var watch = Stopwatch.StartNew();
            // Checks every 100 ms and throws TimeoutException after 60 seconds.
            while (!condition()) { if (watch.ElapsedMilliseconds > 60000) throw new TimeoutException(); Thread.Sleep(100); }
        }
        /// <summary>
        /// Returns an empty string while no log exists yet, so WaitFor can keep polling with
        /// Contains.
        /// </summary>
        public static string UpdateLog(string dir) { string log = Path.Combine(dir, ".dorsadex-launcher-update", "update.log"); return File.Exists(log) ? File.ReadAllText(log) : ""; }
    }
}
