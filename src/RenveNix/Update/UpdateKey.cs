/*
 * Checks that a token was signed with the private half of the compiled-in RSA public key, and
 * returns its payload as UTF-8 text only if that check passes. VerifyAndDecode splits the token at
 * its single dot and decodes the signature with FromBase64Url. It hands Verify the ASCII bytes of
 * the still-encoded payload text, and decodes the payload only after verification. Any malformed
 * or failing step yields null instead of an exception.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace RenveNix.Update
{
    // Token/signature verification shared by the launcher and the updater.
    // RSA PKCS#1 SHA-256, token format base64url(payload-JSON).base64url(sig).
    // Only the public key is compiled in.
    public static class UpdateKey
    {
        // Public key = <RSAKeyValue><Modulus><Exponent>, compiled in.
        private const string PublicModulusB64  = "0DPy+xvpLswjQRrTgi/LuUg8AjgDCENqKh9Y8kOfwu2t5FlC8FTsNT9ogMDMhdYNwx0Ey5WZFM5NIY2cZk2w5empZWIY4V01zmOVMc9qkG64sBhcXkymDZzPxZw9eC96kwmzrLf2s0pgVvyMgs8xV8JDwy1zRRwAOnESOytKq7kkOWIjBjKo56DgL6BM2vIxHtkRz5pyRTUHaTLR2nnSgkWqU82hMMMCDtLU/nsotOvy7lYUWrBLepS1wIJjUaVWJU1u/8DTIUIrR2OXlX4UobmlP39+0epil2Hey5sg0m8b6t384ddkV1uSlxvMojO98XBxCWCzDgdUgoQbobdXTQ==";
        private const string PublicExponentB64 = "AQAB";

        // Parse token "payload.sig" -> verified payload JSON (UTF-8) or null.
        public static string VerifyAndDecode(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            try
            {
                int dot = token.IndexOf('.');
                // Rejects a token with no dot, a dot at index 0 (empty payload) or more than one
                // dot; "a.b.c" has its first dot at 1 and its last at 3, so it returns null.
                if (dot <= 0 || dot != token.LastIndexOf('.')) return null;
                string payB64 = token.Substring(0, dot);
                byte[] sig = FromBase64Url(token.Substring(dot + 1));
                if (sig == null) return null;
                // The signature covers the base64url text itself, so the signer must sign exactly
                // that encoded string and not the decoded JSON.
                if (!Verify(Encoding.ASCII.GetBytes(payB64), sig)) return null;
                byte[] payload = FromBase64Url(payB64);
                return payload == null ? null : Encoding.UTF8.GetString(payload);
            }
            catch { return null; }
        }

        private static bool Verify(byte[] data, byte[] signature)
        {
            RSAParameters p = new RSAParameters
            {
                Modulus  = Convert.FromBase64String(PublicModulusB64),
                Exponent = Convert.FromBase64String(PublicExponentB64)
            };
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported key out of the persistent key store.
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(p);
                return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        private static byte[] FromBase64Url(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            try
            {
                string b = s.Replace('-', '+').Replace('_', '/');
                // Restores the padding that base64url drops: a length of 6 (remainder 2) gets
                // "==", a length of 7 gets "=". A remainder of 1 is never valid base64, so it
                // returns null.
                switch (b.Length % 4) { case 2: b += "=="; break; case 3: b += "="; break; case 1: return null; }
                return Convert.FromBase64String(b);
            }
            catch { return null; }
        }
    }
}
