using ArCrypto.Formats.Asn1.Content.CmsTypes;
using BridaVia.KeyStores;
using BridaVia.PrivateKeys;
using BridaVia.Stores;
using BridaVia.Utils;
using BridaVia.Ntcs;
using BridaVia.Der;

namespace BridaVia.KeyStores
{
    public class KeyStorePkcs11Exception : KeyStoreException
    {
        public KeyStorePkcs11Exception(Pkcs11Exception ex)
            : base("PKCS11 Error " + ex.getErrorCode().ToString("X") + " " + ex.Message, ex)
        { }
    }
}
