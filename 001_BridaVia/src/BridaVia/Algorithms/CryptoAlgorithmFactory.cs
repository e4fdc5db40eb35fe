/*
 * Base algorithm factory whose virtual lookups (digests, MACs, verifiers, content encryption, key
 * wrapping, password-based schemes, signing keys and random generators) return null by default, so
 * a caller gets null for any algorithm a subclass does not supply. A subclass overrides only the
 * lookups it implements, and the base versions ignore every argument they are given. Random
 * generation is the one member that throws instead of returning null.
 */
using System.Security.Cryptography;
using BridaVia.PrivateKeys;
using BridaVia.Certificates;

namespace BridaVia.Algorithms {
    /// <summary>
    /// Criptographic algorithm factory interface.
    /// </summary>
    public class CryptoAlgorithmFactory {
        public static readonly byte[] GENERATE = new byte[0];

        /// <summary>
        /// Protected, so the class is only instantiated through a subclass that overrides the
        /// lookups it supports.
        /// </summary>
        protected CryptoAlgorithmFactory() {
        }

        public virtual MessageDigestAlg getDigestAlg(string oid, byte[] param, Certificate cert) {
            return null;
        }

        public virtual MessageDigestAlg getHmacAlg(string oid, byte[] param, byte[] keyOctets) {
            return null;
        }

        public virtual MessageDigestAlg getMacingAlg(string oid, byte[] param, byte[] keyOctets) {
            return null;
        }

        public virtual MessageVerifierAlg getVerifierAlg(string digestOid, byte[] digestParams, string sgOid, byte[] sgParams, Certificate cert) {
            return null;
        }

        public virtual ContentEncryptionAlg getEncryptionAlg(string oid, byte[] param, byte[] keyOctets) {
            return null;
        }

        public virtual KeyWrapAlg getWrapAlg(int encSchema, Certificate cert) {
            // Forwards with a null content-encryption OID, so overriding the three-argument
            // overload is enough to serve both overloads.
            return getWrapAlg(encSchema, cert, null);
        }

        public virtual KeyWrapAlg getWrapAlg(int encSchema, Certificate cert, string contentEncAlgOid) {
            return null;
        }

        public virtual SymmetricWrappingAlg getSymmetricWrappingAlg(string kdfOid, byte[] param, byte[] sharedSecret, byte[] commonData, int keyLength) {
            return null;
        }

        public virtual PasswordBasedAlg getPasswordBasedAlg(string password, string oid, byte[] param) {
            return null;
        }

        public virtual PasswordBasedAlg getPasswordBasedAlg(string password, string oid, byte[] salt, int iterations, string kdf2PrfOid, string pbe2EncOid) {
            return null;
        }

        public virtual BridaVia.PrivateKeys.PrivateKey getSignerAlg(byte[] pkcs8key, string algOid, int keyLength, byte[] keyParams) {
            return null;
        }

        public virtual void generateRandom(byte[] outbuf) {
            // Unlike the lookups, which signal an unsupported algorithm with null, this throws
            // DsAlgorithmException unless a subclass overrides it.
            throw new DsAlgorithmException();
        }

        public virtual RandomNumberGenerator getRandomNumberAlg(bool separate, int bitPerRound, byte[] additionalSeed) {
            return null;
        }
    }
}
