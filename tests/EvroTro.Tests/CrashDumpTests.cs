/*
 * Checks the crash reports CrashDump writes. One comes from the built exe started under Mono
 * without DISPLAY. Others are written directly through Write and Bug. Reports are identified by
 * their "App:", "Where:" and "Fatal:" lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenveNix.Update;
using Xunit;

namespace EvroTro.Tests
{
    public class CrashDumpTests
    {
        [Fact]
        public void A_start_without_a_display_leaves_a_fatal_report()
        {
            // A fresh XDG_DATA_HOME means the Logs folder holds only this run's report, so
            // Single() can be used.
            string data = Harness.TempDir("xdg"), output;
            // A null value removes DISPLAY from the child's environment. The closed base keeps the
            // exe from reaching any server.
            int code = Harness.RunExe(Harness.BuiltExe, "", new Dictionary<string, string>
            {
                { "DISPLAY", null }, { "XDG_DATA_HOME", data }, { "RENVENIXDJ_UPDATE_BASE", Harness.ClosedBase() }
            }, out output);

            Assert.NotEqual(0, code);
            string report = File.ReadAllText(Directory.GetFiles(Path.Combine(data, "RenveNixDJ", "Logs")).Single());
            Assert.Contains("App:   EvroTro", report);
            Assert.Contains("Fatal: yes", report);
            Assert.Contains("Could not open display", report);
        }

        [Fact]
        public void Write_and_Bug_leave_reports_naming_the_app_the_place_and_the_fault()
        {
            string fatal = File.ReadAllText(CrashDump.Write("EvroTro", "Main", new InvalidOperationException("no start"), true));
            CrashDump.Install("EvroTro");
            // Logs sits in the parent of the CacheRoot folder.
            string logs = Path.Combine(Path.GetDirectoryName(UpdatePaths.CacheRoot), "Logs");
            string fault = "disk full " + Guid.NewGuid();
            CrashDump.Bug("SetupForm.Install", new IOException(fault));
            // This folder may hold reports from other tests and runs, so the report is picked out
            // by the unique fault text.
            string bug = Directory.GetFiles(logs).Select(File.ReadAllText).Single(delegate (string r) { return r.Contains(fault); });

            Assert.Contains("App:   EvroTro", fatal);
            Assert.Contains("Where: Main", fatal);
            Assert.Contains("Fatal: yes", fatal);
            Assert.Contains("System.InvalidOperationException: no start", fatal);
            Assert.Contains("App:   EvroTro", bug);
            Assert.Contains("Where: SetupForm.Install", bug);
            Assert.Contains("Fatal: no", bug);
        }
    }
}
