/*
 * Contract for password-based schemes, exposing OID, DER parameters, salt, iteration count, the
 * key-derivation PRF and encryption OIDs, and the content encryptor and digester objects they
 * provide.
 */
namespace BridaVia.Algorithms
{
    public abstract class PasswordBasedAlg
    {
        public abstract string getOid();
        public abstract byte[] getParams();
        public abstract byte[] getSalt();
        public abstract int getIterations();
        public abstract string getKdf2PrfOid();
        public abstract string getPbe2EncOid();
        public abstract ContentEncryptionAlg getEncryptor();
        public abstract MessageDigestAlg getDigester();

    }
}
