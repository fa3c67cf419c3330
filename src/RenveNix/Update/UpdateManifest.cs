using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace RenveNix.Update
{
    // The release manifest a channel file carries, once its signature is verified:
    // {"BlobBase": "...", "Stage0Sha256": "...", "Components": [...]}
    public sealed class UpdateManifest
    {
        public string BlobBase;
        public string Stage0Sha256;
        public List<ComponentInfo> Components = new List<ComponentInfo>();

        // Signed token -> manifest, or null for a null, unsigned or unreadable token.
        public static UpdateManifest ParseSigned(string token)
        {
            if (token == null) return null;
            string json = UpdateKey.VerifyAndDecode(token.Trim());
            if (json == null) return null;
            try
            {
                UpdateManifest m = new JavaScriptSerializer().Deserialize<UpdateManifest>(json);
                if (m != null && m.Components == null) m.Components = new List<ComponentInfo>();
                return m;
            }
            catch { return null; }
        }
    }
}
