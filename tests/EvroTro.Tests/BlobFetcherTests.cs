/*
 * Tests BlobFetcher.Fetch for a cache hit, cancellation, and a hash mismatch that falls back to a
 * mirror, then tests how UpdatePaths.MirrorUrls derives mirror addresses. Harness.ClosedBase
 * points at a port where nothing listens, so a fetch that succeeds there can only have used the
 * cache.
 */
using System.IO;
using System.Threading;
using RenveNix.Update;
using Xunit;

namespace EvroTro.Tests
{
    public class BlobFetcherTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this runs before every test. LocalSource is
        /// static and would otherwise carry over from another test.
        /// </summary>
        public BlobFetcherTests() { BlobFetcher.LocalSource = null; }

        [Fact]
        public void A_cached_copy_whose_hash_matches_needs_no_server()
        {
            byte[] blob = Harness.Unique("cached");
            string sha = Harness.Sha(blob);
            // Places the blob straight at its cache path, so no download is needed.
            Directory.CreateDirectory(Path.GetDirectoryName(UpdatePaths.BlobCachePath(sha)));
            File.WriteAllBytes(UpdatePaths.BlobCachePath(sha), blob);

            Assert.Equal(UpdatePaths.BlobCachePath(sha),
                BlobFetcher.Fetch(Harness.ClosedBase(), sha, blob.Length, null, 0, 0, "x", CancellationToken.None, null));
        }

        [Fact]
        public void A_cancelled_fetch_returns_null_and_leaves_nothing_in_the_cache()
        {
            using (BlobServer server = new BlobServer())
            {
                string sha = server.Add(Harness.Unique("cancelled"));
                // The token is already cancelled when it is passed in.
                Assert.Null(BlobFetcher.Fetch(server.BlobBase, sha, 0, null, 0, 0, "x", new CancellationToken(true), null));
                string shard = Path.GetDirectoryName(UpdatePaths.BlobCachePath(sha));
                // Matches any file whose name starts with the hash, so a leftover partial file
                // would also fail the test.
                Assert.False(Directory.Exists(shard) && Directory.GetFiles(shard, sha + "*").Length > 0);
            }
        }

        [Fact]
        public void A_blob_with_the_wrong_hash_is_dropped_and_the_mirror_gives_it_with_progress_to_its_size()
        {
            using (BlobServer server = new BlobServer())
            {
                byte[] blob = Harness.Unique("mirrored");
                // The server holds the wrong bytes under the correct blob's hash, and the mirror
                // path holds the correct bytes. The upper-cased hash checks that case makes no
                // difference.
                string sha = server.Add(Harness.Unique("wrong bytes"), Harness.Sha(blob));
                server.Files["mirror/blob"] = blob;
                long done = 0, total = 0;

                string path = BlobFetcher.Fetch(server.BlobBase, sha.ToUpperInvariant(), 0,
                    delegate (long d, long t, string n) { done = d; total = t; }, 0, 0, "x", CancellationToken.None, server.Base + "mirror/blob");

                Assert.Equal(blob, File.ReadAllBytes(path));
                // The last progress call reports the blob's full size as both done and total.
                Assert.Equal(blob.Length, done);
                Assert.Equal(blob.Length, total);
            }
        }

        [Fact]
        public void Mirrors_are_the_other_layout_of_a_vendor_url_and_none_for_another_host()
        {
            Assert.Equal(new[] { "https://renvenixdj.example/channels/stable.txt" },
                UpdatePaths.MirrorUrls("https://renvenixdj.example/download/channels/stable.txt"));
            // A loopback address gets no mirrors.
            Assert.Empty(UpdatePaths.MirrorUrls("http://127.0.0.1:9/channels/stable.txt"));
        }
    }
}
