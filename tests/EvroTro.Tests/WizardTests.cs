/*
 * Drives the interactive wizard through its private buttons, checks that a silent start with no
 * server ends on its own, and checks that UpdateManifest.ParseSigned rejects every token not
 * signed with the vendor key. The current page is read through the ToString of the private _page
 * field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using RenveNix.Update;
using Xunit;

namespace EvroTro.Tests
{
    public class WizardTests
    {
        [Fact]
        public void Pages_follow_the_buttons_and_Next_waits_for_the_accept_box()
        {
            string dir = Harness.TempDir();
            // The closed base means nothing can be downloaded. The checks run in the Shown handler
            // on the form's thread.
            SetupForm form = Harness.Run(new[] { "--dir", dir }, Harness.ClosedBase(), null, delegate (SetupForm f)
            {
                Button next = Harness.Get<Button>(f, "_next"), back = Harness.Get<Button>(f, "_back");
                CheckBox accept = Harness.Get<CheckBox>(f, "_accept");
                next.PerformClick();
                Assert.Equal("Licence", Harness.Get<object>(f, "_page").ToString());
                // On the Licence page, Next stays disabled until the accept box is checked.
                Assert.False(next.Enabled);
                accept.Checked = true;
                Assert.True(next.Enabled);
                next.PerformClick();
                Assert.Equal("Location", Harness.Get<object>(f, "_page").ToString());
                Assert.Equal(dir, Harness.Get<TextBox>(f, "_dir").Text);
                // The space figure is filled in later, so only the placeholder is checked.
                Assert.StartsWith("Space required:     calculating...", Harness.Get<Label>(f, "_spaceInfo").Text);
                // The page scrolls, so the shortcut box below its first screen can be reached.
                CheckBox desktop = Harness.Get<CheckBox>(f, "_desktopIcon");
                Panel body = Harness.Get<Panel>(f, "_body");
                ((ScrollableControl)desktop.Parent).ScrollControlIntoView(desktop);
                Assert.True(body.ClientRectangle.Contains(body.RectangleToClient(desktop.RectangleToScreen(desktop.ClientRectangle))));
                back.PerformClick();
                Assert.Equal("Licence", Harness.Get<object>(f, "_page").ToString());
                f.Close();
            });
            // Closing the wizard without installing gives exit code 1.
            Assert.Equal(1, form.ExitCode);
        }

        [Fact]
        public void Silent_start_without_a_server_ends_by_itself_with_exit_code_1()
        {
            string dir = Path.Combine(Harness.TempDir(), "RenveNixDJ");
            string output;
            int code = Harness.RunExe(Harness.BuiltExe, "--silent --dir \"" + dir + "\"",
                new Dictionary<string, string> { { "RENVENIXDJ_UPDATE_BASE", Harness.ClosedBase() } }, out output);
            Assert.True(code == 1, output);
            // A failed silent start leaves no install folder.
            Assert.False(Directory.Exists(dir));
        }

        public static IEnumerable<object[]> Tokens()
        {
            // Covers null, empty, a token with one part only, and a token with three parts and
            // placeholder signature bytes.
            yield return new object[] { null };
            yield return new object[] { "" };
            yield return new object[] { "eyJCbG9iQmFzZSI6IngifQ" };
            yield return new object[] { "eyJCbG9iQmFzZSI6IngifQ.AAAA.AAAA" };
            // Well formed and signed, but with a key that is not the vendor's.
            string payload = B64Url(Encoding.UTF8.GetBytes("{\"BlobBase\":\"http://127.0.0.1:1/\",\"Stage0Sha256\":\"ab\"}"));
            // A new 2048-bit key signs with SHA-256 and PKCS#1 padding, so the token's format is
            // right but its key is not the vendor's.
            using (RSACryptoServiceProvider other = new RSACryptoServiceProvider(2048))
                yield return new object[] { payload + "." + B64Url(other.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) };
        }

        /// <summary>
        /// Base64url: padding dropped, '+' replaced by '-' and '/' by '_'.
        /// </summary>
        private static string B64Url(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        [Theory]
        [MemberData(nameof(Tokens))]
        public void Only_a_token_signed_with_the_vendors_key_gives_a_manifest(string token)
        {
            Assert.Null(UpdateManifest.ParseSigned(token));
        }
    }
}
