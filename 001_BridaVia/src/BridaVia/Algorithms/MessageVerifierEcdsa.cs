using System;
using BridaVia.PrivateKeys;

namespace BridaVia.Algorithms
{
    /// <summary>
    /// Verifies ECDSA signatures against the public point from a certificate, hashing the data
    /// through digestAlg as it arrives.
    /// </summary>
    internal class MessageVerifierEcdsa : MessageVerifierAlg
    {
        MessageDigestAlg digestAlg;
        IxdeVio.EccX962 ecc;
        IxdeVio.EcPointX962 keyQ;
        bool initialized;
 

        /// <summary>
        /// Loads the curve parameters into ecc and decodes Q from the certificate, returning false
        /// on any failure.
        /// </summary>
        internal static bool initializeEcdsaByCert(Certificate cert, IxdeVio.EccX962 ecc, out IxdeVio.EcPointX962 keyQ)
        {
            // An out parameter must be assigned before any return, so keyQ is null on every
            // failure path.
            keyQ = null;

            const string idEcPubKey = "1.2.840.10045.2.1";
            string algOid = cert.getPublicKeyAlgOid();
            // Only id-ecPublicKey keys are accepted.
            if (!algOid.Equals(idEcPubKey)) return false;

            /* At this point we want to initialize the ECDSA algorithm
             * with the parameters and public key Q.
             * 
             * Each ECC curve has several different ways an implementation can describe
             * its parameters -- we'll go with the standard X9.62 curve parameter structure.
             * 
             * The key is encoded synthetically.  The X9.62 parameter structure is OCTETS.
             * The Q point is encoded as an i2osp (see X9.62), the parameters OCTETS is
             * a concatenation of the DER descriptions of the parameter fields, which is
             * why we don't have to DER-decode the parameters -- they're ready to use.
             */

            byte[] spki = cert.getPublicKeyInfo();

            byte[] eccPrm = Ddec.TryGetElementBuf(spki, "SSdx");
            if (!PrivateKeyEcdsaPkcs8.initializeEccByParams(algOid, eccPrm, ecc)) return false;

            byte[] Q;
            if (Ddec.DerGetElementBuf(spki, "SsG", out Q) != 0) return false;
            keyQ = ecc.fromByteArrayEP(Q, 0, Q.Length);
            // The cast to object forces a reference null test that bypasses any == operator
            // defined on the point type.
            if ((object)keyQ == null) return false;

            return true;
        }

        public MessageVerifierEcdsa(string sigOid, byte[] sigParams, Certificate cert, MessageDigestAlg digestAlg)
        {
            this.digestAlg = digestAlg;

            initialized = false;
            ecc = new IxdeVio.EccX962();
            // On failure initialized stays false and verify always returns false, though update
            // still feeds the digest.
            if (!initializeEcdsaByCert(cert, ecc, out keyQ)) return;
            initialized = true;
        }

        public override void update(byte[] data)
        {
            digestAlg.update(data);
        }

        public override void update(byte[] data, int ofs, int len)
        {
            digestAlg.update(data, ofs, len);
        }

        public override bool verify(byte[] signature)
        {
            if (!initialized) return false;
            byte[] digest = digestAlg.getDigest();
            return ecc.Check(keyQ, digest, signature);
        }
    }
}
