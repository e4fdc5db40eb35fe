/*
 * Computes an AES CMAC of configurable length over data fed in through any number of update calls.
 * The constructor builds a single ECB encryptor from the key. update runs CBC chaining in sync and
 * encrypts a full block only when another byte arrives, so the last block is still open when
 * getDigest runs. getDigest derives the subkey from the encryption of a zero block, mixes it into
 * the last block, encrypts once more and returns the first macSize bytes. It then resets the state
 * so the same key can start a new MAC.
 */
using System;
using System.Security.Cryptography;
using System.IO;
 
namespace BridaVia.Algorithms
{
    class MacingAesCMAC : MessageDigestAlg
    {
        int keyLength;

	    // Keying material
	    private byte[] key;
	    /// <summary>
	    /// Running CBC state and current block; ivPos counts the bytes XORed into it so far.
	    /// </summary>
	    private byte[] sync;
        private int macSize;
        private int ivPos;

        private Rijndael aes;
        private ICryptoTransform cpt;

        public MacingAesCMAC(int keyLen, int macSize, 
            byte[] param,
            byte[] keyOctets)
        {
            keyLength = keyLen;
            this.macSize = macSize;
            key = new byte[keyLen / 8];
            Array.Copy(keyOctets, key, keyLen / 8);
            this.sync = new byte[16];

            aes = Rijndael.Create();
            aes.BlockSize = 128;
            aes.FeedbackSize = 128;
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            // ECB with no padding turns TransformBlock into a raw single-block AES encryption,
            // with no IV.
            cpt = aes.CreateEncryptor(key, null);

            ivPos = 0;

        }



        // Get algorithm Object Identifier (OID)
        public override string getOid()
        {
            // Chosen by key length alone, so 192 bits gives the one ending in 1.22; other lengths
            // give null.
            switch(keyLength)
            {
                case 128:
                    return "2.16.840.1.101.3.4.1.2";

                case 192:
                    return "2.16.840.1.101.3.4.1.22";

                case 256:
                    return "2.16.840.1.101.3.4.1.42";

                default:
                    return null;
            }
        }

        // Get algorithm parameters (DER data)
        public override byte[] getParams()
        {
            return null;
        }

        public override int getBlockSize()
        {
            return 16 ;
        }

        /// <summary>
        /// Doubles a 16-byte big-endian value in GF(2^128). It shifts every byte left by one bit,
        /// carrying across bytes, and if the top bit was set it XORs the last byte with 135 (0x87).
        /// It is called once for a complete last block and twice for a padded one.
        /// </summary>
        private void subkeyMulx(byte[] subkey)
        {
            int msb = subkey[0] >> 7;
            for (int i = 0; i < 15 ; i++)
            {
                subkey[i] = (byte)((subkey[i] << 1) | (subkey[i + 1] >> 7));
            }
            subkey[15] = (byte)((subkey[15] << 1) ^ (msb * 135));
        }

        public override void update(byte[] data)
        {
            update(data, 0, data.Length);
        }

        public override void update(byte[] data, int ofs, int len)
        {
            for (; len > 0; len--)
            {
                // The previous block is encrypted only when a new byte needs room, so a message
                // ending on a block boundary keeps its last full block pending.
                if (ivPos == 16)
                {
                    cpt.TransformBlock(sync, 0, 16, sync, 0); 
                    ivPos = 0;
                }
                sync[ivPos++] ^= data[ofs++]; 
            }
        }

        public override byte[] getDigest()
        {
            byte[] laux = new byte[16];
            cpt.TransformBlock(laux, 0 , 16 , laux , 0);
            subkeyMulx(laux);
            // An incomplete last block, including an empty message where ivPos is 0, gets a 1 bit
            // after the data, is zero-filled implicitly and uses the twice-doubled subkey; a full
            // block uses the once-doubled one.
            if (ivPos < 16)
            {
                sync[ivPos] ^= 128;
                subkeyMulx(laux);
            }
            for (int i = 0; i < 16 ; i++)
		    {
			    sync[i] ^= laux[i];
		    }

            cpt.TransformBlock(sync, 0, 16, sync, 0); 
            // A macSize above 16 makes Array.Copy throw.
            byte[] macv = new byte[macSize];
            Array.Copy(sync, macv, macSize);
            Array.Clear(sync, 0, sync.Length);
            ivPos = 0;
            return macv;

        }

    }
}
