/*
 * Wraps a content key for the holder of an elliptic-curve certificate using ephemeral-static ECDH.
 * Each wrap call makes a new key pair on the certificate's curve and derives a shared secret with
 * the recipient's public point. It then passes that secret, with the KDF OID and wrap parameters,
 * to the symmetric wrapper that the factory returns. After a successful wrap, the encoded
 * ephemeral public point and the wrapped key are available from getEphemeralKey and getWrappedKey.
 */
using System;

namespace BridaVia.Algorithms
{
    internal class KeyWrapEcdh : KeyWrapAlg
    {
        int cfm;
        CryptoAlgorithmFactory algs;
        string kdfOid;
        byte[] wrapPm;
        bool initialized;
        IxdeVio.EccX962 ecc;
        IxdeVio.EcPointX962 keyQ;
        byte[] wrappedKey;
        byte[] ephKey;


        public KeyWrapEcdh(int mode, string kdfOid, byte[] wrapParam, Certificate cert, CryptoAlgorithmFactory algs)
        {
            this.algs = algs;
            this.kdfOid = kdfOid;
            this.wrapPm = wrapParam;
            cfm = 1;
            // The flag is 0 for these scheme OIDs and 1 for any other OID; it is passed as the
            // last argument of DeriveSharedSecret.
            if (kdfOid.StartsWith("1.3.132.1.11.") || kdfOid.Equals("1.3.133.16.840.63.0.2")) cfm = 0;

            initialized = false;
            ecc = new IxdeVio.EccX962(algs.getRandomNumberAlg(false, 0, null));
            if (!MessageVerifierEcdsa.initializeEcdsaByCert(cert, ecc, out keyQ)) return;
            initialized = true;

        }

        public override string getOid()
        {
            return kdfOid;
        }

        public override byte[] getParams()
        {
            return wrapPm;
        }

        public override bool wrap(byte[] keyOctets)
        {
            if (!initialized) return false;
            IxdeVio.BigInt d = ecc.GeneratePrivateKey();
            IxdeVio.EcPointX962 eq = ecc.CalcPublicKey(d);
            // The ephemeral public point is stored before the wrapper is requested, so it is
            // already replaced even if wrap returns false.
            ephKey = ecc.toByteArray(eq);
            byte[] ZZ = ecc.DeriveSharedSecret(d, keyQ, cfm);
            SymmetricWrappingAlg swAlg = algs.getSymmetricWrappingAlg(kdfOid, wrapPm, ZZ, null, 0);
            if (swAlg == null) return false;
            wrappedKey = swAlg.wrap(keyOctets);
            // The shared secret and the ephemeral private key are wiped once the wrapper has used
            // them.
            Array.Clear(ZZ, 0, ZZ.Length);
            d.Cleanup();
            return wrappedKey != null;
        }

        public override byte[] getWrappedKey()
        {
            return wrappedKey;
        }

        public override byte[] getEphemeralKey()
        {
            return ephKey;
        }
    }
}
