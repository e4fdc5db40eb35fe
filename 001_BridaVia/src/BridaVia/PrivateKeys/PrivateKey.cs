using System;
using System.Linq;

namespace BridaVia.PrivateKeys
{
    /// <summary>
    /// Represents a private key of a signer or a message recipient.
    /// The PrivateKey class provides several high-level methods required
    /// for signing messages and data values as well as decrypting session keys
    /// encrypted for the owner of the key.
    /// These methods cover the algorithms digesting, signing, key agreement and key unwrapping.
    /// </summary>
    public class PrivateKey
    {
        /// <summary>
        /// Creates a copy of this key. Since private keys are stateful, this method may be used to
        /// create new key instance corresponding to initial key state.
        /// </summary>
        /// <returns>copy of this key that has the same data and the same initial state</returns>
        public virtual PrivateKey clone()
        {
            // The base class holds no key material, so each operation that needs it throws; a
            // subclass overrides only what it supports, and callers should expect this exception
            // for everything else.
            throw new DsException(1879048193);
        }
        /// <summary>
        /// Deletes memory representation of the key.
        /// </summary>
        public virtual void cleanup()
        {
        }
        /// <summary>
        /// Throws in the base class like the other key-dependent operations; a subclass that can
        /// expose its public key must override this.
        /// </summary>
        public virtual byte[] getPublicKeyInfo()
        {
            throw new DsException(1879048193);
        }
        /// <summary>
        /// Some natural-storaged private keys may return its encoded form.
        /// </summary>
        /// <returns>Encoded form of the key</returns>
        public virtual byte[] getEncoded()
        {
            throw new DsException(1879048193);
        }

        /// <summary>
        /// Assign parameters to the underlying digest algorithm
        /// </summary>
        /// <param name="algOid">OID identifier of new digest algorithm</param>
        /// <param name="algParams">algorithm parameters</param>
        public virtual void setDigestAlg(string algOid, byte[] algParams)
        {
            throw new DsException(1879048193);
        }
        /// <summary>
        /// Delete private key container
        /// </summary>
        public virtual void deleteContainer()
        {
            throw new DsException(1879048193);
        }

        /// <summary>
        /// Returns a digest OID, as-is
        /// </summary>
        /// <returns>OID of digest algorithm being applied in context of operations in this private key context</returns>
        public virtual string getDigestOid()
        {
            // Returns an empty string rather than null, so callers can compare the OID without a
            // null check.
            return String.Empty;
        }

        /// <summary>
        /// Returns digest params encoded
        /// </summary>
        /// <returns>encoded digest params being applied in context of operations in this private key context</returns>
        public virtual byte[] getDigestParams()
        {
            // Builds the two-byte DER NULL (0x05 0x00); the second byte stays zero from array
            // initialization. A new array is made on each call, so a caller may modify it.
            byte[] p = new byte[2]; p[0] = 0x05;
            return p;
        }

        /// <summary>
        /// Returns a signature OID
        /// </summary>
        /// <returns>OID of signature algorithm being applied in context of operations in this private key context</returns>
        public virtual string getSignatureOid()
        {
            return String.Empty;
        }

        /// <summary>
        /// Returns a signature params encoded
        /// </summary>
        /// <returns>encoded signature params being applied in context of operations in this private key context</returns>
        public virtual byte[] getSignatureParams()
        {
            // Same fresh DER NULL encoding as the digest params.
            byte[] p = new byte[2]; p[0] = 0x05;
            return p;
        }

        /// <summary>
        /// Returns a hash with sign OID
        /// </summary>
        /// <returns>OID of hash-with-sign algorithm being applied in context of operations on this private key context</returns>
        public virtual string getHashWithSignOid()
        {
            return String.Empty;
        }

        /// <summary>
        /// Returns a hash with sign algorithm params encoded
        /// </summary>
        /// <returns>encoded hash-with-sign params being applied in context of operations in this private key context</returns>
        public virtual byte[] getHashWithSignParams()
        {
            // Same fresh DER NULL encoding as the digest params.
            byte[] p = new byte[2]; p[0] = 0x05;
            return p;
        }

        /// <summary>
        /// Update digest
        /// <para>Updates digest</para>
        /// </summary>
        /// <param name="data">digest input data</param>
        public virtual void digestUpdate(byte[] data)
        {
        }
        /// <summary>
        /// Returns a digest result
        /// </summary>
        public virtual byte[] digestGet()
        {
            // The base digestUpdate discards its input, so this must throw rather than return a
            // digest of nothing.
            throw new DsException(1879048193);
        }
        /// <summary>
        /// Signs data    
        /// Signature updates add a message to the signature
        /// </summary>
        /// <param name="data">message octets</param>
        public virtual void signatureUpdate(byte[] data)
        {
        }

        /// <summary>
        /// Returns a signature result
        /// </summary>
        /// <remarks>Signature is encoded according to standard defined for private key</remarks>
        public virtual byte[] signatureGet()
        {
            // The base signatureUpdate discards its input, so no signature can be produced here.
            throw new DsException(1879048193);
        }

        /// <summary>
        /// Returns signature as it is required for CMS application
        /// </summary>
        /// <remarks>Signature is encoded according to standard defined for private key</remarks>
        /// <returns>result signature octets</returns>
        public virtual byte[] signatureGetAsRequest()
        {
            // By default the request form equals the plain signature; subclasses override this
            // when CMS needs a wrapped encoding.
            return signatureGet();
        }

        /// <summary>
        /// Computes a shared secret
        /// </summary>
        /// <param name="pubData">encoded ephemeral public key</param>
        /// <param name="cmode">key agreement mode</param>
        /// <returns>computed shared secret as binary string</returns>
        public virtual byte[] agreementCreateSecret(byte[] pubData, int cmode)
        {
            // Uses a different error code from the other unsupported operations, so callers can
            // tell a missing key agreement from the other failures.
            throw new DsException(1879048194);
        }
        /// <summary>
        /// Recovers session key from its wrapped form, using specified parameters
        /// </summary>
        /// <param name="algOid">OID of the key wrapping algorithm</param>
        /// <param name="algParams">DER-encoding of session key algorithm params</param>
        /// <param name="encryptedKey">DER-encoding of a session key being unwrapped</param>
        /// <param name="pubDataOid">OID of public key algorithm</param>
        /// <param name="pubData">encoded ephemeral public key</param>
        /// <param name="sharedData">shared key parameter</param>
        /// <returns>unwrapped session key</returns>
        public virtual byte[] decryptSessionKey(string algOid, byte[] algParams, byte[] encryptedKey,
            string pubDataOid, byte[] pubData, byte[] sharedData)
        {
            // A subclass that takes part in key agreement passes pubData and sharedData through;
            // key-transport callers pass null for the last three arguments.
            throw new DsException(1879048193);
        }
    }
}
