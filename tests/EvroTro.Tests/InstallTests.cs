/*
 * Drives SetupForm's silent install against a BlobServer that serves a stage-0 zip by hash. The
 * tests check the unpacked files, the arguments the stub updater recorded, the registry values and
 * the exit code. xUnit makes a new instance per test, so each test gets its own server and install
 * folder. Dispose stops the server, clears the stub setting and deletes the machine key, so tests
 * do not affect each other.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using RenveNix.Update;
using Xunit;

namespace EvroTro.Tests
{
    // The downloader install, begun behind the signature check: each test puts the manifest a
    // passed check would leave into the form, and everything after runs through SetupForm.
    public class InstallTests : IDisposable
    {
        private readonly BlobServer _server = new BlobServer();
        /// <summary>
        /// The folder name contains a space, so the updater-args check also covers a path with a
        /// space arriving as a single argument.
        /// </summary>
        private readonly string _dir = Path.Combine(Harness.TempDir(), "Renve Nix DJ");

        public InstallTests()
        {
            // WebView2 counts as present, so its bootstrapper is not downloaded.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
                k.SetValue("pv", "1.0.0.0");
            BlobFetcher.LocalSource = null;
        }

        public void Dispose()
        {
            _server.Dispose();
            // Cleared so a stub mode set by one test does not reach the next.
            Environment.SetEnvironmentVariable("RENVENIXDJ_UPDATER_STUB", null);
            // Errors are ignored, for example when a failed install never wrote the key.
            try { Registry.LocalMachine.DeleteSubKeyTree(@"Software\GaltaLix", false); } catch { }
        }

        private string Stage0(bool withUpdater = true)
        {
            string readme = Path.Combine(Harness.TempDir(), "readme.txt");
            File.WriteAllBytes(readme, Harness.Unique("stage-0"));
            // The zip holds the stub updater plus a readme, or only the readme for the
            // incomplete-package case. The method returns the zip's hash.
            return _server.Add(withUpdater ? Harness.Zip("Updater.exe", Harness.StubUpdater, "readme.txt", readme) : Harness.Zip("readme.txt", readme));
        }

        private SetupForm Install(UpdateManifest manifest, Action<SetupForm> shown = null)
        {
            // With --silent the install runs without wizard pages, and Run returns when the form
            // closes.
            return Harness.Run(new[] { "--silent", "--dir", _dir }, _server.Base, manifest, shown);
        }

        [Fact]
        public void Silent_install_unpacks_records_and_runs_the_updater()
        {
            string sha = Stage0();
            SetupForm form = Install(new UpdateManifest { BlobBase = _server.BlobBase, Stage0Sha256 = sha });

            Assert.Equal(0, form.ExitCode);
            Assert.True(File.Exists(Path.Combine(_dir, "readme.txt")));
            // The stub updater writes its arguments to this file, one per line.
            Assert.Equal(new[] { "--root", _dir, "--channel", "stable", "--select", "core", "--quiet", "--desktop" },
                File.ReadAllLines(Path.Combine(_dir, "updater-args.txt")));
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"Software\GaltaLix"))
            {
                Assert.Equal(_dir, k.GetValue("InstallRoot"));
                Assert.Equal("stable", k.GetValue("Channel"));
            }
            // The stage-0 blob remains in the cache after installing.
            Assert.True(File.Exists(UpdatePaths.BlobCachePath(sha)));
        }

        [Theory]
        [InlineData("hash", "The installer could not be downloaded.")]
        [InlineData("no updater", "The installer package was incomplete.")]
        [InlineData("no stage-0", "This release has no installer payload. Please try again later.")]
        [InlineData("updater fails", "The installation did not complete successfully.")]
        public void A_failed_install_ends_with_exit_code_1_and_its_reason(string fault, string error)
        {
            UpdateManifest manifest = new UpdateManifest { BlobBase = _server.BlobBase, Stage0Sha256 = Stage0(fault != "no updater") };
            // Serves unrelated bytes under another text's hash, so the download fails its hash
            // check.
            if (fault == "hash") manifest.Stage0Sha256 = _server.Add(Harness.Unique("not the blob"), Harness.Sha(Harness.Unique("the blob")));
            if (fault == "no stage-0") manifest.Stage0Sha256 = null;
            // With this stub setting the install is expected to report that installation did not
            // complete.
            if (fault == "updater fails") Environment.SetEnvironmentVariable("RENVENIXDJ_UPDATER_STUB", "3");

            SetupForm form = Install(manifest);

            Assert.Equal(1, form.ExitCode);
            Assert.Equal(error, Harness.Get<string>(form, "_error"));
            if (fault == "hash") Assert.False(File.Exists(UpdatePaths.BlobCachePath(manifest.Stage0Sha256)));
            // Without a stage-0 hash, the install folder is never created.
            if (fault == "no stage-0") Assert.False(Directory.Exists(_dir));
        }

        [Fact]
        public void Cancel_while_the_updater_runs_kills_it_and_closes_with_exit_code_1()
        {
            // The "wait" stub mode keeps the updater running, so Cancel arrives while it is still
            // going.
            Environment.SetEnvironmentVariable("RENVENIXDJ_UPDATER_STUB", "wait");
            string sha = Stage0();
            SetupForm form = Install(new UpdateManifest { BlobBase = _server.BlobBase, Stage0Sha256 = sha }, delegate (SetupForm f)
            {
                // One timer answers the confirmation box with Yes; the other presses Cancel once
                // the updater has started.
                Timer answer = new Timer { Interval = 100 }, cancel = new Timer { Interval = 100 };
                answer.Tick += delegate
                {
                    // Every open form other than the setup window is taken for the confirmation
                    // box. '&' is removed because a mnemonic may mark the button text.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(delegate (Form o) { return o != f; }).ToList())
                        foreach (Button yes in box.Controls.OfType<Button>().Where(delegate (Button b) { return b.Text.Replace("&", "") == "Yes"; }))
                            yes.PerformClick();
                };
                cancel.Tick += delegate
                {
                    // The args file appears once the updater has started. Until then the tick does
                    // nothing.
                    if (!File.Exists(Path.Combine(_dir, "updater-args.txt"))) return;
                    // Stopping the timer first means Cancel is pressed only once.
                    cancel.Stop();
                    Harness.Get<Button>(f, "_cancel").PerformClick();
                };
                answer.Start();
                cancel.Start();
            });
            Assert.Equal(1, form.ExitCode);
            // A cancel leaves no error message, unlike the failure cases.
            Assert.Null(Harness.Get<string>(form, "_error"));
        }
    }
}
