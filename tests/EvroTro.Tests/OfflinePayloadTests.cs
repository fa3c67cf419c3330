/*
 * Tests OfflinePayload on executables built by Harness.PayloadExe, then its use as BlobFetcher's
 * local source, then the real exe with an unsigned token. In the last test the server holds no
 * files, so the install can only fail.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using RenveNix.Update;
using Xunit;

namespace EvroTro.Tests
{
    // A full installer: EvroTro.exe with a payload appended.
    public class OfflinePayloadTests
    {
        /// <summary>
        /// Fresh bytes for each test instance, so every hash is unique.
        /// </summary>
        private readonly byte[] _stage0 = Harness.Unique("stage-0"), _other = Harness.Unique("other");

        [Fact]
        public void The_payload_gives_its_token_and_each_blobs_exact_bytes()
        {
            OfflinePayload payload = OfflinePayload.Open(Harness.PayloadExe("the.token", _stage0, _other));
            string dest = Path.Combine(Harness.TempDir(), "blob");

            Assert.Equal("the.token", payload.ChannelToken);
            foreach (byte[] blob in new[] { _stage0, _other })
            {
                Assert.True(payload.TryExtractBlob(Harness.Sha(blob), dest));
                Assert.Equal(blob, File.ReadAllBytes(dest));
            }
            Assert.False(payload.TryExtractBlob(Harness.Sha(Harness.Unique("absent")), dest));
            // The plain built exe has no trailer, so Open returns null.
            Assert.Null(OfflinePayload.Open(Harness.BuiltExe));
        }

        [Fact]
        public void Fetch_takes_the_blob_from_the_payload_when_no_server_answers()
        {
            OfflinePayload payload = OfflinePayload.Open(Harness.PayloadExe("", _stage0));
            // LocalSource is static, so the finally block resets it for other tests.
            BlobFetcher.LocalSource = payload.TryExtractBlob;
            try
            {
                // Nothing listens at this base, so only the payload can supply the blob.
                string path = BlobFetcher.Fetch(Harness.ClosedBase() + "blobs/", Harness.Sha(_stage0), 0, null, 0, 0, "Updater", CancellationToken.None, null);
                Assert.Equal(_stage0, File.ReadAllBytes(path));
            }
            finally { BlobFetcher.LocalSource = null; }
        }

        [Fact]
        public void A_full_installer_whose_token_is_not_signed_falls_back_to_the_channel_and_ends_with_1()
        {
            using (BlobServer server = new BlobServer())
            {
                string dir = Path.Combine(Harness.TempDir(), "RenveNixDJ"), output;
                int code = Harness.RunExe(Harness.PayloadExe("not.signed", _stage0), "--silent --dir \"" + dir + "\"",
                    new Dictionary<string, string> { { "RENVENIXDJ_UPDATE_BASE", server.Base } }, out output);

                Assert.True(code == 1, output);
                // The stable.txt request shows the exe turned to the channel after rejecting the
                // token. The server has no files, so that also fails and no folder is created.
                Assert.Contains("stable.txt", server.Requests);
                Assert.False(Directory.Exists(dir));
            }
        }
    }
}
