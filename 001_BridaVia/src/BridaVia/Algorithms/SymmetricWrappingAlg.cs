/*
 * Wraps and unwraps content keys under a key-encryption key (KEK) derived from an ECDH shared
 * secret. Both classes derive the KEK in their constructor through deriveRfc5753. The Triple-DES
 * class applies a two-pass CBC wrap with a SHA-1 check value. The AES class applies the six-round
 * key wrap with the 0xA6 initial value. Each unwrap returns null when its integrity check fails.
 */
using System;
using System.Security.Cryptography;

namespace BridaVia.Algorithms
{

    public abstract class SymmetricWrappingAlg
    {
        public abstract string getOid();
        public abstract byte[] getParams();
        public abstract byte[] wrap(byte[] keyOctets);
        public abstract byte[] unwrap(byte[] wrappedKey);
    }

    internal class SymmetricWrappingDes3 : SymmetricWrappingAlg
    {
        /// <summary>
        /// Builds a DER tag and length header for lengths up to 65535; the writes overlap and their
        /// order decides the result. For 300 bytes with tag 0x30, lenLen is 2 and the output is 30
        /// 82 01 2C. For 100 bytes, indexes 0 and 1 are overwritten to give 30 64.
        /// </summary>
        private static byte[] makeDerTL(int tag, int dataSize)
        {
            int lenLen = 0;
            if (dataSize > 127) lenLen++;
            if (dataSize > 255) lenLen++;
            byte[] retVal = new byte[2 + lenLen];
            retVal[lenLen] = (byte)(dataSize >> 8);
            retVal[1] = (byte)(0x80 + lenLen);
            retVal[1 + lenLen] = (byte)(dataSize & 0xff);
            retVal[0] = (byte)tag;
            return retVal;
        }

        /// <summary>
        /// Produces kekBits/8 bytes from Hash(ZZ || counter || SharedInfo), where the counter is 4
        /// bytes big-endian starting at 1. SharedInfo is a SEQUENCE of keyInfo, an optional [0]
        /// wrapping ukm as an OCTET STRING, and a [2] holding the key size in bits.
        /// </summary>
        internal static byte[] deriveRfc5753(int kekBits, byte[] ZZ, byte[] keyInfo, byte[] ukm, MessageDigestAlg digestAlg)
        {
            byte[] uky = null;
            byte[] uk = null;
            byte[] pubInfo = new byte[8] { 0xa2, 6, 4, 4, 0, 0, 0, 0 };


            // Only the low two bytes of the bit count are filled; 192 gives 00 00 00 C0.
            pubInfo[6] = (byte)(kekBits >> 8);
            pubInfo[7] = (byte)(kekBits & 0xff);
            int ssfoSize = keyInfo.Length + pubInfo.Length;
            if (ukm != null)
            {
                uk = makeDerTL(4, ukm.Length);
                uky = makeDerTL(0xa0, uk.Length + ukm.Length);
                ssfoSize += uky.Length + uk.Length + ukm.Length;
            }

            byte[] ssfoTL = makeDerTL(0x30, ssfoSize);

            byte[] counter;
            byte[] keyEncKey = new byte[kekBits >> 3];
            int keyPos = 0;

            counter = new byte[4] { 0, 0, 0, 1 };
            // Hash blocks are concatenated and the last one is truncated: 192 bits with SHA-1 take
            // one 20-byte block plus 4 bytes of a second.
            do
            {
                digestAlg.update(ZZ);
                digestAlg.update(counter);
                digestAlg.update(ssfoTL);
                digestAlg.update(keyInfo);
                if (ukm != null)
                {
                    digestAlg.update(uky);
                    digestAlg.update(uk);
                    digestAlg.update(ukm);
                }
                digestAlg.update(pubInfo);

                byte[] hash = digestAlg.getDigest();
                int part = keyEncKey.Length - keyPos;
                if (part > hash.Length) part = hash.Length;
                Array.Copy(hash, 0, keyEncKey, keyPos, part);
                keyPos += part;
                counter[3]++;
            }
            while (keyPos < keyEncKey.Length);
            return keyEncKey;

        }

        /// <summary>
        /// Fixed IV for the second encryption pass.
        /// </summary>
        private byte[] sync0 = new byte[8] { 0x4a, 0xdd, 0xa2, 0x2c, 0x79, 0xe8, 0x21, 0x05 };

        public SymmetricWrappingDes3(string kdfOid, byte[] param, byte[] sharedSecret, byte[] commonData, MessageDigestAlg digestAlg, CryptoAlgorithmFactory algs)
        {
            this.kdfOid = kdfOid;
            this.param = (byte[])param.Clone();
            ckvAlg = algs.getDigestAlg("1.3.14.3.2.26", null, null);
            this.algs = algs;

            // The Triple-DES KEK is always 192 bits.
            kekOctets = deriveRfc5753(192, sharedSecret, param, commonData, digestAlg);

            des = TripleDES.Create();
            des.KeySize = 192;
            des.Mode = CipherMode.CBC;
            des.Padding = PaddingMode.None;
        }

        public override string getOid()
        {
            return kdfOid;
        }

        public override byte[] getParams()
        {
            return param;
        }

        public override byte[] wrap(byte[] keyOctets)
        {
            byte[] iv = new byte[8];
            algs.generateRandom(iv);
            // The key length is rounded up to a multiple of 8 (for example 20 becomes 24), and the
            // pad stays zero. The buffer holds the IV, the padded key and the first 8 bytes of the
            // SHA-1 check value.
            int padSize = (keyOctets.Length + 7) & ~7;
            ckvAlg.update(keyOctets);
            byte[] checkValue = ckvAlg.getDigest();
            byte[] buf = new byte[8 + padSize + 8];
            Array.Copy(iv, 0, buf, 0, 8);
            Array.Copy(keyOctets, 0, buf, 8, keyOctets.Length);
            Array.Copy(checkValue, 0, buf, 8 + padSize, 8);

            ICryptoTransform tr = des.CreateEncryptor(kekOctets, iv);
            // The first pass encrypts the padded key and check value under the random IV, leaving
            // the IV in clear at the front.
            tr.TransformBlock(buf, 8, padSize + 8, buf, 8);

            // The whole buffer, IV included, is reversed and encrypted again under the fixed IV,
            // so a 24-byte key yields 40 bytes.
            Array.Reverse(buf);

            tr = des.CreateEncryptor(kekOctets, sync0);
            tr.TransformBlock(buf, 0, buf.Length, buf, 0);
            return buf;
        }

        public override byte[] unwrap(byte[] wrappedKey)
        {
            // Undoes wrap step by step in reverse order: decrypt under the fixed IV, reverse the
            // buffer, take the IV from the front, then decrypt the rest.
            if (wrappedKey == null || wrappedKey.Length <= 16) return null;
            // keySize counts every byte between the IV and the check value, including any pad.
            int keySize = wrappedKey.Length - 16;
            ICryptoTransform tr = des.CreateDecryptor(kekOctets, sync0);
            byte[] buf = (byte[])wrappedKey.Clone();


            tr.TransformBlock(buf, 0, buf.Length, buf, 0);
            Array.Reverse(buf);

            byte[] iv = new byte[8];
            Array.Copy(buf, 0, iv, 0, 8);
            tr = des.CreateDecryptor(kekOctets, iv);
            tr.TransformBlock(buf, 8, buf.Length - 8, buf, 8);
            byte[] keyOctets = new byte[keySize];
            Array.Copy(buf, 8, keyOctets, 0, keySize);
            ckvAlg.update(keyOctets);
            byte[] checkValue = ckvAlg.getDigest();
            byte errors = 0;
            // All 8 check bytes are compared before deciding, and the buffer is wiped only on
            // success.
            for (int i = 0; i < 8; i++)
            {
                errors |= (byte)(checkValue[i] ^ buf[buf.Length - 8 + i]);
            }
            if (errors != 0) return null;
            Array.Clear(buf, 0, buf.Length);
            return keyOctets;
        }


        TripleDES des;
        byte[] kekOctets;

        CryptoAlgorithmFactory algs;
        MessageDigestAlg ckvAlg;
        string kdfOid;
        byte[] param;
    }

    internal class SymmetricWrappingAes : SymmetricWrappingAlg
    {
        public SymmetricWrappingAes(string kdfOid, byte[] param, int kekLength, byte[] sharedSecret, byte[] commonData, MessageDigestAlg digestAlg, CryptoAlgorithmFactory algs)
        {
            this.kdfOid = kdfOid;
            this.param = (byte[])param.Clone();

            // kekLength is in bits and determines the AES key size.
            kekOctets = SymmetricWrappingDes3.deriveRfc5753(kekLength, sharedSecret, param, commonData, digestAlg);

            aes = Rijndael.Create();
            aes.BlockSize = 128;
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
        }
        public override string getOid()
        {
            return kdfOid;
        }

        public override byte[] getParams()
        {
            return param;
        }

        /// <summary>
        /// Runs six rounds over n 64-bit blocks. Each step encrypts A together with R[i], XORs t =
        /// n*j+i into A's bytes 4..7 in host-reversed order, and stores the second half back as
        /// R[i]. A 16-byte key gives 12 steps and a 24-byte result.
        /// </summary>
        public override byte[] wrap(byte[] keyOctets)
        {
            // Key bytes after the last whole 8-byte block are not wrapped.
            int n = keyOctets.Length >> 3;
            byte[] A = new byte[16];
            byte[] R = new byte[n * 8 + 8];
            Array.Copy(keyOctets, 0, R, 8, n * 8);
            for (int i = 0; i < 8; i++) A[i] = 0xa6;
            // ECB applied to one block makes each TransformBlock a single AES operation, so no IV
            // is used.
            ICryptoTransform tr = aes.CreateEncryptor(kekOctets, null);
            for (int j = 0; j < 6; j++)
            {
                for (int i = 1; i < n + 1; i++)
                {
                    Array.Copy(R, i * 8, A, 8, 8);
                    tr.TransformBlock(A, 0, 16, A, 0);
                    byte[] t = BitConverter.GetBytes(n * j + i);
                    for (int x = 0; x < 4; x++) A[7 - x] ^= t[x];
                    Array.Copy(A, 8, R, i * 8, 8);
                }
            }
            Array.Copy(A, 0, R, 0, 8);
            return R;
        }

        public override byte[] unwrap(byte[] wrappedKey)
        {
            if (wrappedKey == null || wrappedKey.Length < 16) return null;
            // Replays the steps backwards with the same t values, XORing t before each decryption.
            int n = (wrappedKey.Length - 8) >> 3;
            byte[] A = new byte[16];
            byte[] R = new byte[n * 8];
            Array.Copy(wrappedKey, 0, A, 0, 8);
            Array.Copy(wrappedKey, 8, R, 0, n * 8);
            ICryptoTransform tr = aes.CreateDecryptor(kekOctets, null);
            for (int j = 5; j >= 0; j--)
            {
                for (int i = n - 1; i >= 0; i--)
                {
                    byte[] t = BitConverter.GetBytes(n * j + i + 1);
                    for (int x = 0; x < 4; x++) A[7 - x] ^= t[x];
                    Array.Copy(R, i * 8, A, 8, 8);
                    tr.TransformBlock(A, 0, 16, A, 0);
                    Array.Copy(A, 8, R, i * 8, 8);
                }
            }
            // A must come back as eight 0xA6 bytes; otherwise null is returned.
            byte errors = 0;
            for (int i = 0; i < 8; i++)
            {
                errors |= (byte)(A[i] ^ 0xa6);
            }
            if (errors != 0) return null;
            Array.Clear(A, 0, 16);
            return R;
        }

        Rijndael aes;
        byte[] kekOctets;

        string kdfOid;
        byte[] param;
    }
}
