using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RenveNix.Update
{
    // Content-addressed downloads: every blob is named by its SHA-256, checked after it arrives
    // and kept in the shared blob cache.
    public static class BlobFetcher
    {
        // A local blob source (sha256, destPath) tried before the network, or null.
        public static Func<string, string, bool> LocalSource;

        // UTF-8 text of url, else of each of its mirrors in turn; null when none answers.
        public static string GetString(string url, int timeoutMs)
        {
            List<string> urls = new List<string> { url };
            urls.AddRange(UpdatePaths.MirrorUrls(url));
            foreach (string u in urls)
            {
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(u);
                    req.Timeout = timeoutMs;
                    req.ReadWriteTimeout = timeoutMs;
                    using (WebResponse resp = req.GetResponse())
                    using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        return r.ReadToEnd();
                }
                catch { }
            }
            return null;
        }

        // Path of the verified blob in the cache, or null. Sources in order: the cached copy,
        // LocalSource, the blob URL, its mirrors, then mirror. Progress reports a running total
        // across many files: doneBefore + done of totalAll (else size, else the response length).
        public static string Fetch(string blobBase, string sha256, long size, Action<long, long, string> progress,
            long doneBefore, long totalAll, string name, CancellationToken ct, string mirror)
        {
            string dest = UpdatePaths.BlobCachePath(sha256);
            if (dest == null) return null;
            if (File.Exists(dest) && HashMatches(dest, sha256)) return dest;
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            string tmp = dest + "." + Guid.NewGuid().ToString("N") + ".part";
            try
            {
                Func<string, string, bool> local = LocalSource;
                if (local != null && !ct.IsCancellationRequested && local(sha256, tmp) && Accept(tmp, dest, sha256)) return dest;

                List<string> urls = new List<string>();
                string url = UpdatePaths.BlobUrl(blobBase, sha256);
                if (url != null) { urls.Add(url); urls.AddRange(UpdatePaths.MirrorUrls(url)); }
                if (!string.IsNullOrEmpty(mirror)) urls.Add(mirror);
                foreach (string u in urls)
                {
                    if (ct.IsCancellationRequested) return null;
                    if (Download(u, tmp, size, progress, doneBefore, totalAll, name, ct) && !ct.IsCancellationRequested
                        && Accept(tmp, dest, sha256)) return dest;
                }
                return null;
            }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        private static bool Download(string url, string path, long size, Action<long, long, string> progress,
            long doneBefore, long totalAll, string name, CancellationToken ct)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                // A cancel aborts a request that is waiting on the network.
                using (ct.Register(req.Abort))
                using (WebResponse resp = req.GetResponse())
                using (Stream src = resp.GetResponseStream())
                using (FileStream dst = File.Create(path))
                {
                    long total = totalAll > 0 ? totalAll : size > 0 ? size : resp.ContentLength;
                    byte[] buf = new byte[81920];
                    long done = 0;
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        if (ct.IsCancellationRequested) return false;
                        dst.Write(buf, 0, n);
                        done += n;
                        if (progress != null) progress(doneBefore + done, total, name);
                    }
                }
                return true;
            }
            catch { return false; }
        }

        // Moves a fetched file into the cache when its hash is the one asked for; otherwise it is
        // deleted so the next source can be tried.
        private static bool Accept(string tmp, string dest, string sha256)
        {
            try
            {
                if (!HashMatches(tmp, sha256)) { File.Delete(tmp); return false; }
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(tmp, dest);
                return true;
            }
            catch { return false; }
        }

        private static bool HashMatches(string path, string sha256)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = File.OpenRead(path))
                    return string.Equals(BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", ""), sha256, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }
}
