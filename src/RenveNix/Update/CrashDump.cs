using System;
using System.IO;

namespace RenveNix.Update
{
    // Crash reports: one text file per fault in LocalApplicationData\RenveNixDJ\Logs, beside the
    // blob cache.
    public static class CrashDump
    {
        private static string _app;

        // Remembers the app name for Bug and writes a report for any exception nothing catches.
        public static void Install(string app)
        {
            _app = app;
            AppDomain.CurrentDomain.UnhandledException += delegate (object sender, UnhandledExceptionEventArgs e)
            {
                Write(_app, "Unhandled", e.ExceptionObject as Exception, e.IsTerminating);
            };
        }

        // A non-fatal report under the app given to Install.
        public static void Bug(string where, Exception ex)
        {
            Write(_app, where, ex, false);
        }

        // Returns the report's path, or null when it could not be written; never throws.
        public static string Write(string app, string where, Exception ex, bool fatal)
        {
            try
            {
                string dir = Path.Combine(Path.GetDirectoryName(UpdatePaths.CacheRoot), "Logs");
                Directory.CreateDirectory(dir);
                DateTime now = DateTime.Now;
                string name = (app ?? "app") + "-" + now.ToString("yyyyMMdd-HHmmss-fff");
                string path = Path.Combine(dir, name + ".txt");
                // Two reports in the same millisecond get a counter rather than overwrite.
                for (int n = 2; File.Exists(path); n++) path = Path.Combine(dir, name + "-" + n + ".txt");
                File.WriteAllText(path,
                    "Time:  " + now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz") + "\r\n" +
                    "App:   " + app + "\r\n" +
                    "Where: " + where + "\r\n" +
                    "Fatal: " + (fatal ? "yes" : "no") + "\r\n\r\n" +
                    (ex == null ? "(no exception)" : ex.ToString()) + "\r\n");
                return path;
            }
            catch { return null; }
        }
    }
}
