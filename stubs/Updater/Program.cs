// STAND-IN: not the real RenveNix DJ updater, which comes inside the stage-0 archive from the
// vendor's server and performs the real install. This tiny console program only lets the setup
// run through it: it writes the arguments it was given, one per line, to updater-args.txt under
// its --root and exits 0. RENVENIXDJ_UPDATER_STUB=<number> makes it exit with that code instead,
// and RENVENIXDJ_UPDATER_STUB=wait makes it wait until it is killed.
using System;
using System.IO;
using System.Threading;

namespace Updater
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            int at = Array.IndexOf(args, "--root");
            string root = at >= 0 && at + 1 < args.Length ? args[at + 1] : Environment.CurrentDirectory;
            File.WriteAllLines(Path.Combine(root, "updater-args.txt"), args);

            string mode = Environment.GetEnvironmentVariable("RENVENIXDJ_UPDATER_STUB");
            if (mode == "wait") Thread.Sleep(Timeout.Infinite);
            int code;
            return int.TryParse(mode, out code) ? code : 0;
        }
    }
}
