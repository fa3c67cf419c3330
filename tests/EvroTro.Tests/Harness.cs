/*
 * Shared helpers for the tests: temp folders, hashes, zips, and reflection reads of private
 * fields. They also run a SetupForm on one long-lived STA thread, run the built exe as a child
 * process, build an exe with a payload, and serve files from a loopback HTTP server. Run and
 * RunExe both wait with a timeout, so a hung form or process fails the test instead of stalling
 * the run. Run sets RENVENIXDJ_UPDATE_BASE for the whole process, which is one reason test
 * parallelization is disabled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using RenveNix.Update;
using Xunit;

// One form, one environment and one blob cache at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvroTro.Tests
{
    internal static class Harness
    {
        // CodeBase, not Location: the runner may load a shadow copy.
        public static string BuiltExe { get { return new Uri(typeof(SetupForm).Assembly.CodeBase).LocalPath; } }
        /// <summary>
        /// The stub updater is expected beside the built exe.
        /// </summary>
        public static string StubUpdater { get { return Path.Combine(Path.GetDirectoryName(BuiltExe), "Updater.exe"); } }

        public static string TempDir(string name = "rnx")
        {
            // Eight hex digits of a fresh Guid keep folder names apart between tests and runs.
            string d = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Sha(byte[] bytes)
        {
            // Lower-case hex without dashes: 64 characters for a SHA-256 hash.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// The appended Guid gives each blob its own hash, so cache entries left by earlier tests
        /// are never reused.
        /// </summary>
        public static byte[] Unique(string text) { return Encoding.UTF8.GetBytes(text + " " + Guid.NewGuid()); }

        // A loopback base where nothing listens.
        public static string ClosedBase()
        {
            // Port 0 lets the OS choose a free port. Stopping the listener at once leaves that
            // port with nothing listening.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        public static byte[] Zip(params string[] namesAndFiles)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream survives the archive's disposal. The
                // archive must be disposed before ToArray so its central directory has been
                // written.
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    for (int i = 0; i < namesAndFiles.Length; i += 2)
                        zip.CreateEntryFromFile(namesAndFiles[i + 1], namesAndFiles[i]);
                return ms.ToArray();
            }
        }

        public static T Get<T>(object o, string field)
        {
            // Reads only non-public instance fields. A misspelled name makes GetField return null,
            // which throws here.
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        // Every form runs on this one STA thread: Mono posts a form's async continuations to the
        // thread that made its first window, so the forms of later tests must share that thread.
        private static readonly BlockingCollection<Action> UiJobs = new BlockingCollection<Action>();

        static Harness()
        {
            // Runs jobs one after another for the life of the process. As a background thread it
            // does not keep the test process alive.
            Thread t = new Thread(delegate () { foreach (Action job in UiJobs.GetConsumingEnumerable()) job(); });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
        }

        // Makes a SetupForm as Program does and runs it with Application.Run until it closes. A
        // manifest given here is put in place as a passed signature check leaves it.
        public static SetupForm Run(string[] args, string updateBase, UpdateManifest manifest = null,
            Action<SetupForm> shown = null, int timeoutMs = 60000)
        {
            // Set before the form is constructed, so the form sees this base.
            Environment.SetEnvironmentVariable("RENVENIXDJ_UPDATE_BASE", updateBase);
            SetupForm form = null;
            Exception error = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            UiJobs.Add(delegate ()
            {
                try
                {
                    form = new SetupForm(args);
                    if (manifest != null)
                        typeof(SetupForm).GetField("_manifest", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, manifest);
                    if (shown != null)
                        form.Shown += delegate
                        {
                            try { shown(form); }
                            catch (Exception ex) { error = ex; Application.ExitThread(); }
                        };
                    Application.Run(form);
                }
                catch (Exception ex) { error = ex; }
                // Reached on both success and error, so the waiting test thread always wakes.
                done.Set();
            });
            Assert.True(done.Wait(timeoutMs), "the setup window did not close");
            // Rethrown on the test thread, with the form thread's exception kept as the inner
            // exception.
            if (error != null) throw new Exception("in the form's thread", error);
            return form;
        }

        // Runs the built exe under Mono as a user would; fails if it does not end by itself.
        public static int RunExe(string exe, string args, IDictionary<string, string> env, out string output, int timeoutMs = 60000)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            foreach (KeyValuePair<string, string> kv in env)
                if (kv.Value == null) psi.EnvironmentVariables.Remove(kv.Key); else psi.EnvironmentVariables[kv.Key] = kv.Value;
            using (Process p = Process.Start(psi))
            {
                // Both pipes are read asynchronously before waiting, so a child that fills one
                // pipe cannot block.
                var stdout = p.StandardOutput.ReadToEndAsync();
                var stderr = p.StandardError.ReadToEndAsync();
                bool ended = p.WaitForExit(timeoutMs);
                if (!ended) p.Kill();
                Assert.True(ended, "EvroTro.exe did not end by itself");
                // The parameterless wait also waits for the redirected output to be fully read
                // after the exit or kill.
                p.WaitForExit();
                output = stdout.Result + stderr.Result;
                return p.ExitCode;
            }
        }

        // A copy of the built exe with a payload appended, in the layout OfflinePayload reads.
        public static string PayloadExe(string token, params byte[][] blobs)
        {
            string path = Path.Combine(TempDir("payload"), "EvroTro.exe");
            File.Copy(BuiltExe, path);
            StringBuilder index = new StringBuilder(token + "\n");
            using (FileStream fs = new FileStream(path, FileMode.Append))
            {
                foreach (byte[] blob in blobs)
                {
                    // In append mode fs.Position equals the current file length, so the offset is
                    // measured from the file start, as OfflinePayload expects.
                    index.Append(Sha(blob) + " " + fs.Position + " " + blob.Length + "\n");
                    fs.Write(blob, 0, blob.Length);
                }
                byte[] ix = Encoding.UTF8.GetBytes(index.ToString());
                fs.Write(ix, 0, ix.Length);
                // BitConverter uses the machine's byte order, which matches OfflinePayload's
                // little-endian read on little-endian machines.
                fs.Write(BitConverter.GetBytes((long)ix.Length), 0, 8);
                fs.Write(Encoding.ASCII.GetBytes("RNXPAYLD"), 0, 8);
            }
            return path;
        }
    }

    // The vendor's server stand-in for tests: serves files on loopback and records each request.
    internal sealed class BlobServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Records every requested path, including misses. It is guarded by the Files lock.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        public readonly string Base;

        public BlobServer()
        {
            // The free port found by ClosedBase is then taken by this listener.
            Base = Harness.ClosedBase();
            _listener.Prefixes.Add(Base);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string BlobBase { get { return Base + "blobs/"; } }

        // Serves bytes at blobs/<aa>/<sha>; sha defaults to the bytes' own hash.
        public string Add(byte[] bytes, string sha = null)
        {
            sha = sha ?? Harness.Sha(bytes);
            // The key is blobs/<first two characters>/<hash>. For example, a hash starting "ab12"
            // is served at blobs/ab/ab12...
            lock (Files) Files["blobs/" + sha.Substring(0, 2) + "/" + sha] = bytes;
            return sha;
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                // GetContext throws once the listener is stopped, which ends this thread.
                try { c = _listener.GetContext(); } catch { return; }
                // The leading slash is removed so the path matches the Files keys.
                string path = c.Request.Url.AbsolutePath.TrimStart('/');
                byte[] body;
                // One lock covers both collections, because tests add files while requests are
                // being served.
                lock (Files) { Requests.Add(path); Files.TryGetValue(path, out body); }
                try
                {
                    // Unknown paths get a 404. Errors while writing are ignored, so one dropped
                    // client does not stop the loop.
                    if (body == null) c.Response.StatusCode = 404;
                    else { c.Response.ContentLength64 = body.Length; c.Response.OutputStream.Write(body, 0, body.Length); }
                    c.Response.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Errors while stopping are swallowed, so Dispose never throws.
        /// </summary>
        public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch { } }
    }
}
