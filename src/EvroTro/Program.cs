/*
 * Sets up the RenveNixDJ setup program and runs it, returning its exit code. Main first hooks
 * assembly loading so that dependency DLLs packed inside this executable as manifest resources can
 * be loaded, then installs the crash dump and turns on Windows Forms styles. Only after that does
 * it call RunGuarded, which shows SetupForm and passes back that form's ExitCode. Any exception
 * that escapes the form is caught, dumped and shown, and the program returns 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace EvroTro
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Attached before anything else runs so that embedded dependencies, including any the
            // crash dump needs, can be found the first time they are referenced.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbedded;
            RenveNix.Update.CrashDump.Install("EvroTro");

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            return RunGuarded(args);
        }

        /// <summary>
        /// NoInlining keeps SetupForm referenced only from this method, so its types are resolved
        /// when RunGuarded is compiled, which is after Main has attached the resolver.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int RunGuarded(string[] args)
        {
            try
            {
                using (var form = new SetupForm(args))
                {
                    Application.Run(form);
                    return form.ExitCode;
                }
            }
            catch (Exception ex)
            {
                RenveNix.Update.CrashDump.Write("EvroTro", "Main", ex, true);
                MessageBox.Show("RenveNixDJ setup could not start.\r\n\r\n" + ex.Message,
                    "RenveNixDJ Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        static Assembly ResolveEmbedded(object sender, ResolveEventArgs e)
        {
            // A request for "Foo.Bar, Version=..., Culture=neutral" becomes "Foo.Bar.dll".
            string file = new AssemblyName(e.Name).Name + ".dll";
            Assembly self = Assembly.GetExecutingAssembly();
            // Names are tried shortest first: where several end in the file name, as X.Bar.dll and
            // X.Foo.Bar.dll do, the shortest is Bar's own.
            foreach (string resource in self.GetManifestResourceNames().OrderBy(delegate (string r) { return r.Length; }))
            {
                // Only a whole file name counts (Bar.dll is not the tail of FooBar.dll).
                if (!resource.EndsWith(file, StringComparison.OrdinalIgnoreCase)
                    || (resource.Length > file.Length && resource[resource.Length - file.Length - 1] != '.')) continue;
                using (Stream stream = self.GetManifestResourceStream(resource))
                {
                    // A matching name with no stream ends the search with null; later resources
                    // are not tried.
                    if (stream == null) return null;
                    byte[] bytes = new byte[stream.Length];
                    int read = 0;
                    // Read may return fewer bytes than asked for, so it is called until the buffer
                    // is full or the stream returns 0.
                    while (read < bytes.Length)
                    {
                        int n = stream.Read(bytes, read, bytes.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    return Assembly.Load(bytes);
                }
            }
            return null;
        }
    }
}
