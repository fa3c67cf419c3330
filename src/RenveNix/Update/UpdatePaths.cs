/*
 * Fixes the names, registry keys, folders and download bases used by install and update code, and
 * derives paths from them. Per-install paths are built from an install root passed in by the
 * caller. The blob cache sits under local application data and is shared across installs. BlobUrl
 * and BlobCachePath use the same two-level layout: first the two leading hash characters, then the
 * full hash. MirrorUrls rebuilds a download address across every known host and path layout.
 * ComponentInfo and FileEntry are plain field holders for component and file records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace RenveNix.Update
{
    // Filesystem layout of an installed RenveNix DJ.
    public static class UpdatePaths
    {
        public const string ProductName  = "RenveNixDJ";
        public const string DisplayName  = "RenveNix DJ";
        public const string Publisher    = "RenveNixDJ.com";
        public const string ExeName      = "RenveNixDJ.exe";
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RenveNixDJ";
        public const string AppRegistryKey = @"Software\RenveNixDJ";

        // Content-addressed blob server: <base>/blobs/<aa>/<sha>
        public const string DefaultChannelBase = "https://renvenixdj.example/download/channels/";
        public const string BackupChannelBase  = "https://renvenixdj.example/channels/";

        // The real 64-bit Program Files even from a 32-bit process (WOW64 would
        // otherwise redirect to Program Files (x86)); falls back to the special folder.
        public static string ProgramFiles64
        {
            get
            {
                try
                {
                    string p = Environment.GetEnvironmentVariable("ProgramW6432");
                    // An unset variable or a value naming a missing folder falls through to the
                    // special-folder lookup.
                    if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) return p;
                }
                catch { }
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }
        }

        // Default install root = the product's own data folder.
        public static string DefaultInstallRoot
        {
            // Returns the same fixed path as DataRoot and does not use ProgramFiles64, so changing
            // DataRoot also moves the default install.
            get { return DataRoot; }
        }
        public static string DataRoot
        {
            get { return @"C:\RenveNixDJ"; }
        }
        // User data an update must never overwrite, delete, or flag as an orphan.
        public static readonly string[] ProtectedFolders = { "Reports", "License", "keys", "Sessions", "Backup", "Logs" };
        // Local blob cache, outside the install folder, shared by every install (content-addressed).
        public static string CacheRoot     { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductName, "cache"); } }
        public static string BlobCacheDir  { get { return Path.Combine(CacheRoot, "blobs"); } }
        public static string StartMenuDir  { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", DisplayName); } }

        public static string InstalledFilesList(string installRoot) { return Path.Combine(installRoot, "installed-files.txt"); }

        public static bool IsProtected(string relPath)
        {
            if (string.IsNullOrEmpty(relPath)) return false;
            // Matches a protected folder itself or anything beneath it, case-insensitively, with
            // backslash separators only. "logs\a.txt" and "Logs" match, while "LogsOld\x" and
            // "Logs/x" do not.
            foreach (string p in ProtectedFolders)
                if (relPath.StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase) || relPath.Equals(p, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static string StateFile(string installRoot)       { return Path.Combine(installRoot, "installed.json"); }
        public static string StagingDir(string installRoot)      { return Path.Combine(installRoot, ".staging"); }
        public static string RollbackFile(string installRoot)    { return Path.Combine(installRoot, "rollback.json"); }
        public static string RelaunchFlag(string installRoot)    { return Path.Combine(installRoot, ".relaunch"); }
        public static string UpdaterExe(string installRoot)      { return Path.Combine(installRoot, "Updater.exe"); }
        public static string AppExe(string installRoot)          { return Path.Combine(installRoot, ExeName); }

        // Path of the currently running executable.
        public static string SelfPath()
        {
            // Uses the entry assembly's location only if that file exists. Otherwise it takes the
            // main module's file name, and returns null if that also fails.
            try { string a = Assembly.GetEntryAssembly()?.Location; if (!string.IsNullOrEmpty(a) && File.Exists(a)) return a; } catch { }
            try { using (Process p = Process.GetCurrentProcess()) return p.MainModule != null ? p.MainModule.FileName : null; } catch { return null; }
        }
        // The folder the running exe lives in.
        public static string SelfDir()
        {
            // Both fallbacks trim the trailing backslash from the base directory, so every branch
            // returns a folder path without a trailing separator.
            try { string d = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location); return string.IsNullOrEmpty(d) ? AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\') : d; }
            catch { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'); }
        }

        // Overridable through the RENVENIXDJ_UPDATE_BASE environment variable.
        public static string ChannelBase
        {
            get
            {
                // Adds a trailing slash to a non-blank override if it lacks one, so relative parts
                // appended later form a valid address.
                try { string v = Environment.GetEnvironmentVariable("RENVENIXDJ_UPDATE_BASE"); if (!string.IsNullOrWhiteSpace(v)) return v.EndsWith("/") ? v : v + "/"; } catch { }
                return DefaultChannelBase;
            }
        }

        // Mirror URLs = Hosts x Layouts, minus the url itself.
        private static readonly string[] Hosts = { "renvenixdj.example/" };
        private static readonly string[] Layouts = { "download/", "" };
        public static string[] MirrorUrls(string url)
        {
            if (string.IsNullOrEmpty(url)) return new string[0];
            int scheme = url.IndexOf("://", StringComparison.Ordinal);
            if (scheme < 0) return new string[0];
            // prefix keeps the scheme through "://", and rest is everything after it.
            string prefix = url.Substring(0, scheme + 3), rest = url.Substring(scheme + 3), tail = null;
            foreach (string h in Hosts)
                if (rest.StartsWith(h, StringComparison.OrdinalIgnoreCase))
                {
                    tail = rest.Substring(h.Length);
                    // Strips at most one non-empty layout prefix so the tail no longer depends on
                    // the layout. With rest "<host>download/channels/x", tail becomes
                    // "channels/x".
                    foreach (string l in Layouts) if (l.Length > 0 && tail.StartsWith(l, StringComparison.OrdinalIgnoreCase)) { tail = tail.Substring(l.Length); break; }
                    break;
                }
            // A url with no scheme, or on a host not in Hosts, yields an empty array.
            if (tail == null) return new string[0];
            List<string> outList = new List<string>();
            // For a tail of "channels/x", the candidates are "<host>download/channels/x" and
            // "<host>channels/x". Whichever equals the input is skipped, so one mirror remains.
            foreach (string l in Layouts) foreach (string h in Hosts)
            {
                string u = prefix + h + l + tail;
                // Duplicates are dropped, which keeps the result free of repeats if Hosts or
                // Layouts overlap.
                if (!u.Equals(url, StringComparison.OrdinalIgnoreCase) && !outList.Contains(u)) outList.Add(u);
            }
            return outList.ToArray();
        }

        public static string BlobUrl(string blobBase, string sha256)
        {
            // A hash under two characters or an empty base gives null, since the shard folder
            // needs the first two characters.
            if (string.IsNullOrEmpty(sha256) || sha256.Length < 2) return null;
            if (string.IsNullOrEmpty(blobBase)) return null;
            if (!blobBase.EndsWith("/")) blobBase += "/";
            // A hash starting "ab12" becomes base + "ab/ab12…", adding a slash to the base if it
            // is missing.
            return blobBase + sha256.Substring(0, 2) + "/" + sha256;
        }
        public static string BlobCachePath(string sha256)
        {
            if (string.IsNullOrEmpty(sha256) || sha256.Length < 2) return null;
            // Mirrors the server's sharding locally, so a cached blob lives under a folder named
            // after its first two hash characters.
            return Path.Combine(BlobCacheDir, sha256.Substring(0, 2), sha256);
        }
    }
    // one downloadable component
    public sealed class ComponentInfo
    {
        public string Id;
        public string Name;
        public string Parent;
        public string Group;
        public string Desc;
        public string Kind;
        public long Bytes;
        public long DiskBytes;
        public string ListSha256;
        public bool Default;
        /// <summary>
        /// Kind is compared case-insensitively, and a null Kind makes both IsCore and IsRuntime
        /// false.
        /// </summary>
        public bool IsCore { get { return string.Equals(Kind, "core", StringComparison.OrdinalIgnoreCase); } }
        public bool IsRuntime { get { return string.Equals(Kind, "runtime", StringComparison.OrdinalIgnoreCase); } }
    }
    // one file entry from the manifest
    public sealed class FileEntry
    {
        public string Path;
        public string Sha256;
        public long Size;
        public string Mirror;
    }
}
