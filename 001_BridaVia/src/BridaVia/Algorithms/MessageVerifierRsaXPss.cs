/*
 * Verifies RSA signatures in PKCS#1 v1.5 or PSS form, using its own big-number arithmetic on the
 * certificate's modulus and exponent. The constructor loads the modulus into little-endian 32-bit
 * words and, in PSS mode, reads the hash, the MGF1 hash and the salt length. The update calls feed
 * the digest. verify then raises the signature to the public exponent through expPkMod and mlmul,
 * and parses the result with verifyPss or verifyPkcs15. If the constructor fails, initialized
 * stays false.
 */
using System;
using System.Security;

namespace BridaVia.Algorithms
{
    internal class MessageVerifierRsaXPss : MessageVerifierAlg
    {
        MessageDigestAlg digestAlg;
        MessageDigestAlg mgf1Alg;
        uint[] pkN;
        uint pkE;
        int saltSize;
        bool initialized;
        bool pssMode;

        public MessageVerifierRsaXPss(string sigOid, byte[] sigParams, Certificate cert, MessageDigestAlg withDigestAlg, CryptoAlgorithmFactory algs)
        {
            initialized = false;
            // PSS mode is chosen when no digest algorithm is supplied; the digest algorithm then
            // comes from sigParams.
            pssMode = withDigestAlg == null;
            if (!cert.getPublicKeyAlgOid().Equals("1.2.840.113549.1.1.1")) return;
            try
            {
                byte[] spki = cert.getPublicKey();
                byte[] modulus = Ddec.TryGetElementBuf(spki, "SI");
                pkE = (uint) Ddec.TryGetElementInt(spki, "SiI");
                if (modulus == null || pkE == 0) return;
                // + binds tighter than &, so the bit count is rounded to the nearest multiple of
                // 32. Example: a 257-byte INTEGER with a leading zero gives 2072 & ~31 = 2048
                // bits, which is 64 words.
                int len = modulus.Length * 8 + 16 & ~31;
                pkN = new uint[len >> 5];
                for (int i = 0; i < modulus.Length; i++)
                {
                    // Byte i counted from the end goes into word i/4 at bit 8*(i%4). Bytes beyond
                    // the last word, such as that leading zero, are dropped.
                    if ((i >> 2) < pkN.Length)
                        pkN[i >> 2] |= (uint)modulus[modulus.Length - 1 - i] << ((i & 3) << 3);
                }
            } catch (Exception)
            {
                return;
            }
            if (pssMode)
            {
                if (sigParams == null || sigParams[0] != 0x30) return;

                string dgAlgOid = Ddec.TryGetElementOid(sigParams, "SE0SD");
                // A missing hash or MGF1 hash falls back to SHA-1, and a missing salt length falls
                // back to 20.
                if (dgAlgOid == null) dgAlgOid = "1.3.14.3.2.26";
                digestAlg = algs.getDigestAlg(dgAlgOid, null, null);

                dgAlgOid = Ddec.TryGetElementOid(sigParams, "Soe0E1SdSD");
                if (dgAlgOid == null) dgAlgOid = "1.3.14.3.2.26";
                mgf1Alg = algs.getDigestAlg(dgAlgOid, null, null);

                if (Ddec.DerGetElementInt(sigParams, "Soe0oe1E2I", out saltSize) != 0)
                {
                    saltSize = 20;
                }
                if (digestAlg == null || mgf1Alg == null || saltSize < 0) return;
            }
            else
            {
                digestAlg = withDigestAlg;
            }
            initialized = true;
        }


        /// <summary>
        /// Builds the mask as Hash(seed || counter) blocks, with a 4-byte big-endian counter that
        /// starts at 0 and changes only in its last byte. The final block is truncated; with
        /// SHA-256 and a maskSize of 223, seven blocks are used and the last contributes 31 bytes.
        /// </summary>
        private byte[] mgf1(byte[] seed, int seedOfs, int seedSize, int maskSize)
        {
            byte[] cnt = new byte[4];
            byte[] retVal = new byte[maskSize];
            int pos = 0;
            while (pos < maskSize)
            {
                mgf1Alg.update(seed, seedOfs, seedSize);
                mgf1Alg.update(cnt, 0, 4);
                byte[] x = mgf1Alg.getDigest();
                int part = x.Length;
                if (part > maskSize - pos) part = maskSize - pos;
                Array.Copy(x, 0, retVal, pos, part);
                pos += part;
                cnt[3]++;
            }
            return retVal;
        }

        /// <summary>
        /// Sets a to a*b mod N. The product is built in prod1 first, so a and b may be the same
        /// array.
        /// </summary>
        private void mlmul(uint[] a, uint[] b)
        {
            int len = pkN.Length;
            uint[] prod1 = new uint[len * 2];
            uint[] modn = new uint[len * 2];
            for (int i = 0; i < len; i++)
            {
                ulong c = 0;
                for (int j = 0; j < len; j++)
                {
                    c = (ulong)a[j] * b[i] + prod1[j + i] + (c >> 32);
                    prod1[j + i] = (uint)c;
                }
                prod1[len + i] = (uint)(c >> 32);
            }
            // modn starts as N shifted up by len*32 bits. Each of the len*32 rounds shifts it down
            // one bit, subtracts it from prod1, and adds it back when the subtraction borrows, so
            // prod1 ends below N.
            Array.Copy(pkN, 0, modn, len, len);
            for (int k = 0; k < len * 32; k++)
            {
                ulong borrow = 0;
                for (int i = 0; i < len * 2 - 1; i++)
                {
                    modn[i] = (modn[i] >> 1) | (modn[i + 1] << 31);
                }
                modn[len * 2 - 1] >>= 1;
                for (int i = 0; i < len * 2; i++)
                {
                    borrow = (ulong)prod1[i] - (ulong)modn[i] - ((borrow >> 32) & 1);
                    prod1[i] = (uint)borrow;
                }
                if ((borrow >> 32) != 0)
                {
                    borrow = 0;
                    for (int i = 0; i < len * 2; i++)
                    {
                        borrow = (borrow >> 32) + prod1[i] + modn[i];
                        prod1[i] = (uint)borrow;
                    }
                }
            }
            Array.Copy(prod1, 0, a, 0, len);
        }

        /// <summary>
        /// Returns sg^e mod N as a big-endian array of 4*pkN.Length bytes; sg must fit into that
        /// many bytes.
        /// </summary>
        private byte[] expPkMod(byte[] sg)
        {
            uint[] prod1 = new uint[pkN.Length];
            uint[] prod2 = new uint[pkN.Length];
            for (int i = 0; i < sg.Length; i++)
            {
                prod2[i >> 2] |= (uint)(sg[sg.Length - 1 - i] << ((i & 3) << 3));
            }
            // Uses right-to-left square-and-multiply: prod1 starts as the base and the lowest
            // exponent bit is not tested. For e = 65537 the loop squares 16 times and multiplies
            // once at the end, giving s*s^65536.
            Array.Copy(prod2, prod1, prod2.Length);
            uint exp = pkE;
            for (exp >>= 1; exp != 0; exp >>= 1)
            {
                mlmul(prod2, prod2);
                if ((exp & 1) != 0)
                {
                    mlmul(prod1, prod2);
                }
            }
            byte[] retVal = new byte[pkN.Length * 4];
            for (int i = 0; i < retVal.Length; i++)
            {
                retVal[retVal.Length - 1 - i] = (byte)(prod1[i >> 2] >> ((i & 3) << 3));
            }
            return retVal;
        }


        public override void update(byte[] data)
        {
            if (initialized)
                digestAlg.update(data);
        }

        public override void update(byte[] data, int ofs, int len)
        {
            if (initialized)
                digestAlg.update(data, ofs, len);
        }

        bool verifyPss(byte[] signature, byte[] digest)
        {
            // The modulus byte count is also the encoded length. Example with 2048 bits, SHA-256
            // and a 32-byte salt: dbSize is 256, the masked DB is at 0..222, H is at 223..254 and
            // 0xbc is at 255.
            int modulusBits = pkN.Length * 32;
            int diSize = digest.Length;

            int dbSize = modulusBits >> 3;
            if (saltSize + diSize + 2 > dbSize) return false;
            if (signature.Length != (pkN.Length << 2)) return false;

            byte[] dbMask = expPkMod(signature);
            if ((dbMask[0] & 0x80) != 0 || dbMask[dbSize - 1] != 0xbc) return false;

            int s2off = dbSize - 1 - diSize;
            byte[] dbMask2 = mgf1(dbMask, s2off, diSize, dbSize - diSize - 1);

            for (int i = 0; i < dbMask2.Length; i++)
            {
                dbMask[i] ^= dbMask2[i];
            }
            dbMask[0] &= 0x7f;

            // After unmasking, DB must hold zeros up to ce, then 0x01 at ce, then the salt. In the
            // example ce = 256-32-32-2 = 190, and the salt occupies 191..222.
            int ce = dbSize - diSize - saltSize - 2;
            for (int i = 0; i < ce; i++)
            {
                if (dbMask[i] != 0) return false;
            }
            if (dbMask[ce] != 1) return false;

            /* Check hashes */
            byte[] paddedDigest = new byte[8];
            // The expected H is the hash of eight zero bytes, the message digest and the salt, in
            // that order.
            digestAlg.update(paddedDigest);
            digestAlg.update(digest);
            digestAlg.update(dbMask, ce + 1, saltSize);
            digest = digestAlg.getDigest();

            for (int i = 0; i < diSize; i++)
            {
                if (digest[i] != dbMask[ce + 1 + saltSize + i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the DigestInfo (the OID with NULL parameters, then the digest) and compares the
        /// decrypted block against 00 01 FF..FF 00 DigestInfo.
        /// </summary>
        bool verifyPkcs15(byte[] signature, byte[] digest)
        {
            DerEncoder bld = new DerEncoder();
            bld.SeqBegin();
            {
                bld.SeqBegin();
                {
                    bld.addOid(digestAlg.getOid());
                    bld.addNull();
                }
                bld.SeqEnd();
                bld.addOctets(digest);
            }
            bld.SeqEnd();


            byte[] paddedDigest = bld.getEncoded();

            int modulusBytes = pkN.Length * 4;
            int diSize = paddedDigest.Length;
            // For 2048 bits and a 51-byte SHA-256 DigestInfo, c = 204; the 0xFF bytes are at
            // 2..203 and the DigestInfo is at 205..255.
            int c = modulusBytes - diSize - 1; // must be >= 10

            if (signature.Length != modulusBytes) return false;
            // This keeps room for at least eight 0xFF padding bytes.
            if (diSize > modulusBytes - 11) return false;

            byte[] decrypted = expPkMod(signature);
            // Every mismatch is ORed into result rather than returned early, so all bytes are read
            // before the single check at the end.
            byte result = (byte)(((decrypted[0] | (decrypted[1] ^ 1)) | decrypted[c]));
            for (int i = 2; i < c; i++)
            {
                result |= (byte)(~decrypted[i]);
            }
            for (int i = 0; i < diSize; i++)
            {
                result |= (byte)(paddedDigest[i] ^ decrypted[c + 1 + i]);
            }
            return result == 0;
        }


        public override bool verify(byte[] signature)
        {
            if (!initialized) return false;
            // The digest is taken here, so every update call must come before verify.
            byte[] digest = digestAlg.getDigest();

            if (pssMode)
            {
                return verifyPss(signature, digest);
            }
            return verifyPkcs15(signature, digest);
        }

    }
}
