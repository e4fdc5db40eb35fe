/*
 * Defines the abstract key wrap contract and an RSA implementation of it. The contract is: read
 * the OID and parameters, call wrap, then read the wrapped key and any ephemeral key. The RSA
 * class encrypts a content key to a certificate's RSA public key with PKCS#1 v1.5 padding. The
 * public key is extracted once in the constructor, and wrap returns false if that extraction
 * failed.
 */
using System.Security.Cryptography;

namespace BridaVia.Algorithms
{
    public abstract class KeyWrapAlg
    {
        public abstract string getOid();
        public abstract byte[] getParams();
        public abstract bool wrap(byte[] keyOctets);
        public abstract byte[] getWrappedKey();
        public abstract byte[] getEphemeralKey();
    }


    internal class KeyWrapRsa15 : KeyWrapAlg
    {
        /// <summary>
        /// getParams returns this tag followed by a zero length, which is the DER encoding of NULL.
        /// </summary>
        const byte nullParams = 5;

        public KeyWrapRsa15(int mode, Certificate cert, CryptolibAlgFactory rndAlg)
        {
            this.mode = mode;
            this.rndAlg = rndAlg;
            initialized = false;
            if (!MessageVerifierRsa15.initRsaByCert(cert, out pkp)) return;
            initialized = true;
        }

        public override string getOid()
        {
            return "1.2.840.113549.1.1.1";
        }

        public override byte[] getParams()
        {
            return new byte[] { nullParams, 0 };
        }

        public override bool wrap(byte[] keyOctets)
        {
            if (!initialized) return false;

            // Each wrap call builds a new RSA object and loads the stored public parameters into
            // it.
            RSA csp = RSA.Create();
            csp.ImportParameters(pkp);
            RSAPKCS1KeyExchangeFormatter fmt = new RSAPKCS1KeyExchangeFormatter(csp);

            try
            {
                wrappedKey = fmt.CreateKeyExchange(keyOctets);
            } catch (CryptographicException)
            {
                // On failure, wrappedKey keeps whatever value it held before.
                return false;
            }
            return true;
        }

        public override byte[] getWrappedKey()
        {
            return wrappedKey;
        }

        public override byte[] getEphemeralKey()
        {
            // RSA key transport has no ephemeral key, so this always returns null.
            return null;
        }

        int mode;
        CryptolibAlgFactory rndAlg;
        RSAParameters pkp;
        byte[] wrappedKey;

        bool initialized;
    }
}
