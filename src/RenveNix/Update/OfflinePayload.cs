/*
 * Reads a payload appended to an executable. Open checks the 16-byte trailer, reads the index it
 * points to, and builds a table from hash to offset and length. TryExtractBlob later reopens the
 * same file by path and copies one blob's byte range out. An instance holds only the path and that
 * table, so the file must stay unchanged between Open and any extraction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RenveNix.Update
{
    // The payload a full installer carries appended to its executable:
    // [exe][blob][blob]...[index][index length, 8 bytes little-endian]["RNXPAYLD"]
    // The index is UTF-8 text: the channel token on the first line (may be empty), then one line
    // per blob, "<sha256> <offset from start of file> <length>".
    public sealed class OfflinePayload
    {
        private const string Magic = "RNXPAYLD";
        private readonly string _path;
        /// <summary>
        /// Maps a hash to {offset, length}. Case is ignored, so an upper-case hash finds a
        /// lower-case index entry. A later index line with the same hash replaces an earlier one.
        /// </summary>
        private readonly Dictionary<string, long[]> _blobs = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase);

        public string ChannelToken { get; private set; }

        private OfflinePayload(string path) { _path = path; }

        // Null when the file is missing or carries no payload.
        public static OfflinePayload Open(string exePath)
        {
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) return null;
            try
            {
                using (FileStream fs = File.OpenRead(exePath))
                {
                    // The trailer is 8 length bytes plus 8 magic bytes, so a shorter file cannot
                    // carry a payload.
                    if (fs.Length < 16) return null;
                    byte[] tail = new byte[16];
                    fs.Seek(-16, SeekOrigin.End);
                    if (!ReadFully(fs, tail)) return null;
                    if (Encoding.ASCII.GetString(tail, 8, 8) != Magic) return null;
                    long indexLength = 0;
                    // Builds the length from little-endian bytes, starting with the most
                    // significant byte, tail[7]. For example, 2A 01 00 00 00 00 00 00 gives 0x012A
                    // = 298.
                    for (int i = 7; i >= 0; i--) indexLength = (indexLength << 8) | tail[i];
                    // The index ends just before the trailer. For example, a 10,000-byte file with
                    // a 298-byte index gives indexStart = 10000 - 16 - 298 = 9686.
                    long indexStart = fs.Length - 16 - indexLength;
                    // Rejects a length of zero, a length that reads as negative because its top
                    // byte is set, and a length larger than the file.
                    if (indexLength <= 0 || indexStart < 0) return null;
                    byte[] index = new byte[indexLength];
                    fs.Seek(indexStart, SeekOrigin.Begin);
                    if (!ReadFully(fs, index)) return null;

                    // Splits on '\n' only. The Trim on each line removes a '\r', and the empty
                    // string after the final '\n' fails the three-part check below.
                    string[] lines = Encoding.UTF8.GetString(index).Split('\n');
                    OfflinePayload payload = new OfflinePayload(exePath) { ChannelToken = lines[0].Trim() };
                    for (int i = 1; i < lines.Length; i++)
                    {
                        string[] parts = lines[i].Trim().Split(' ');
                        long offset, length;
                        // Malformed lines are skipped without failing the whole payload, as are
                        // ranges that reach into the index or trailer. A blob must end at or
                        // before indexStart.
                        if (parts.Length == 3 && long.TryParse(parts[1], out offset) && long.TryParse(parts[2], out length)
                            && offset >= 0 && length >= 0 && offset + length <= indexStart)
                            payload._blobs[parts[0]] = new[] { offset, length };
                    }
                    return payload;
                }
            }
            catch { return null; }
        }

        // Copies the blob's bytes to destPath; false when the payload does not hold it.
        public bool TryExtractBlob(string sha256, string destPath)
        {
            long[] at;
            // A null or unknown hash returns before any file is created, so destPath is not
            // touched.
            if (sha256 == null || !_blobs.TryGetValue(sha256, out at)) return false;
            try
            {
                // Creates or truncates destPath on each call.
                using (FileStream src = File.OpenRead(_path))
                using (FileStream dst = File.Create(destPath))
                {
                    src.Seek(at[0], SeekOrigin.Begin);
                    byte[] buf = new byte[81920];
                    long left = at[1];
                    while (left > 0)
                    {
                        // Reads at most 81,920 bytes per pass, and the cast cannot exceed int
                        // because Min is bounded by buf.Length. A 200,000-byte blob is copied as
                        // 81,920 + 81,920 + 36,160.
                        int n = src.Read(buf, 0, (int)Math.Min(buf.Length, left));
                        // If the file ends before the blob does, the method returns false, and the
                        // bytes already copied stay in destPath.
                        if (n <= 0) return false;
                        dst.Write(buf, 0, n);
                        left -= n;
                    }
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked for. Returns false if the
        /// stream ends before the buffer is full.
        /// </summary>
        private static bool ReadFully(Stream s, byte[] buf)
        {
            int read = 0;
            while (read < buf.Length)
            {
                int n = s.Read(buf, read, buf.Length - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }
    }
}
