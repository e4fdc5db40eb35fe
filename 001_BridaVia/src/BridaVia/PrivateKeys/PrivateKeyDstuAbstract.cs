using System;

namespace BridaVia.PrivateKeys
{
    /// <summary>
    /// Represents DSTU 4145-2002 compliant private key interface.
    /// The digest algorithm may be changed with setDigestAlg()
    /// </summary>
    public class PrivateKeyDstuAbstract : PrivateKey
    {

        #region external methods
        /// <summary>
        /// Returns OID of native digest algorithm
        /// </summary>
        /// <returns>Algorithm OID</returns>
        public override string getDigestOid()
        {
            return digestOid;
        }

        /// <summary>
        /// [returns null]
        /// </summary>
        /// <returns>null</returns>
        public override byte[] getDigestParams()
        {
            // Unlike the base class, this returns null instead of an encoded NULL, so callers must
            // handle a missing params value.
            return null;
        }

        /// <summary>
        /// Returns OID of the corresponding digest-with-sign algorithm
        /// </summary>
        /// <returns>Signature algorithm OID</returns>
        public override string getSignatureOid()
        {
            return digestWithSignOid;
        }

        /// <summary>
        /// [returns null]
        /// </summary>
        /// <returns>null</returns>
        public override byte[] getSignatureParams()
        {
            return null;
        }

        /// <summary>
        /// Returns OID of the corresponding digest-with-sign algorithm
        /// </summary>
        /// <returns>Hash-with-Sign OID</returns>
        public override string getHashWithSignOid()
        {
            return digestWithSignOid;
        }

        /// <summary>
        /// [returns null]
        /// </summary>
        /// <returns>null</returns>
        public override byte[] getHashWithSignParams()
        {
            return null;
        }

        /// <summary>
        /// Specifies international compatibility mode, affecting the output of
        /// signatureGetAsRequest() only
        /// </summary>
        /// <param name="mode">Mode flag</param>
        public void setInternationalMode(bool mode)
        {
            // Only signatureGetAsRequest reads this flag; signatureGet is unaffected.
            internationalMode = mode;
        }

        /// <summary>
        /// Assign parameters to the underlying digest algorithm
        /// See class description for the details
        /// </summary>
        /// <param name="algOid">OID identifier of new digest algorithm</param>
        /// <param name="algParams">algorithm parameters</param>
        public override void setDigestAlg(string algOid, byte[] algParams)
        {
            string signAlgOid;
            // Each accepted digest OID has exactly one matching signature OID; any other OID
            // throws before either field changes.
            switch (algOid)
            {
                case "1.2.804.2.1.1.1.1.2.1":
                    signAlgOid = "1.2.804.2.1.1.1.1.3.1.1"; break;
                case "1.2.804.2.1.1.1.1.2.2.1":
                    signAlgOid = "1.2.804.2.1.1.1.1.3.6.1.1"; break;
                case "1.2.804.2.1.1.1.1.2.2.2":
                    signAlgOid = "1.2.804.2.1.1.1.1.3.6.2.1"; break;
                case "1.2.804.2.1.1.1.1.2.2.3":
                    signAlgOid = "1.2.804.2.1.1.1.1.3.6.3.1"; break;
                default:
                    throw new DsAlgorithmException();
            }
            // Both fields are assigned only after the switch succeeds, so the digest and signature
            // OIDs always stay paired.
            digestOid = algOid;
            digestWithSignOid = signAlgOid;
        }
        #endregion
        #region implementation

        /// <summary>
        /// These defaults are the first pair in setDigestAlg's table.
        /// </summary>
        protected string digestOid = "1.2.804.2.1.1.1.1.2.1";
        protected string digestWithSignOid = "1.2.804.2.1.1.1.1.3.1.1";
        protected bool internationalMode = false;
        /// <summary>
        /// Returns DER-encoded standard parameter specification for underlying curve
        /// </summary>
        /// <param name="keyLength">key length for which params will be returned</param>
        /// <exception cref="DsInvalidParamException">if no params for such key length</exception>
        /// <returns>encoded parameters</returns>
        protected byte[] getParamsByKeylen(int keyLength)
        {
            // The index of the matching length becomes the last byte of the encoded parameters,
            // e.g. 257 is at index 6, so byte 16 becomes 6.
            int[] lenTable = { 163, 167, 173, 179, 191, 233, 257, 307, 367, 431 };
            // A new array is built on each call, so patching byte 16 never leaks into later calls.
            byte[] wellknownCurveParams = {
  0x30, 0x0F, 0x06, 0x0D, 0x2A, 0x86, 0x24, 0x02, 0x01, 0x01, 0x01, 0x01,
  0x03, 0x01, 0x01, 0x02, 0x06 };
            // A keyLength of 0 returns the array with its declared last byte; any length not in
            // lenTable throws.
            if (keyLength != 0)
            {
                int cid = -1;
                for (int i = 0; i < 10; i++) if (lenTable[i] == keyLength) cid = i;
                if (cid < 0) throw new DsInvalidParamException();
                wellknownCurveParams[16] = (byte)cid;
            }
            return wellknownCurveParams;
        }

        public override byte[] signatureGetAsRequest()
        {
            byte[] sv = signatureGet();
            // International mode returns the raw signature without any wrapping.
            if (internationalMode) return sv;
            int l = sv.Length;
            // Wraps the signature in a DER OCTET STRING (tag 0x04). For example, a 64-byte value
            // becomes 04 40 followed by the 64 bytes, 66 bytes in total.
            if (l < 128)
            {
                Array.Resize<byte>(ref sv, l + 2);
                // The array is resized first and then shifted right; Array.Copy handles the
                // overlapping source and destination.
                Array.Copy(sv, 0, sv, 2, l);
                sv[0] = 0x04; sv[1] = (byte)l;
            }
            else
            {
                // The long form 0x81 carries a single length byte, so it covers lengths from 128
                // to 255.
                Array.Resize<byte>(ref sv, l + 3);
                Array.Copy(sv, 0, sv, 3, l);
                sv[0] = 0x04; sv[1] = 0x81; sv[2] = (byte)l;
            }
            return sv;
        }
        #endregion
    }
}
