/*
 * Wraps a Pkcs11Exception as a KeyStoreException, adding its hexadecimal error code to the
 * message.
 */
using BridaVia.KeyStores;
using BridaVia.PrivateKeys;

namespace BridaVia.KeyStores
{
    public class KeyStorePkcs11Exception : KeyStoreException
    {
        public KeyStorePkcs11Exception(Pkcs11Exception ex)
            : base("PKCS11 Error " + ex.getErrorCode().ToString("X") + " " + ex.Message, ex)
        { }
    }
}
