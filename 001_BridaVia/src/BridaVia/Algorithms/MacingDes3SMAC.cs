/*
 * Computes a CBC-style MAC with DES or Triple DES over data given in update calls. An 8-byte key
 * chains with single DES and a 24-byte key with Triple DES. A 16-byte key chains with single DES
 * on its first half and encrypts only the last block with two-key Triple DES, the retail MAC
 * arrangement. getDigest applies the chosen padding, encrypts the last block, returns the first
 * macSize bytes and resets the state.
 */
using System;
using System.Security.Cryptography;
using System.IO;

namespace BridaVia.Algorithms
{
    class MacingDes3SMAC : MessageDigestAlg
    {

        private int keySize;
	    // Keying material

	    private byte[] sync;
        private int macSize;
        private int padding;
        private int ivPos;

        /// <summary>
        /// Chaining encryptor used for every full block, and for the last one too unless the key is
        /// 16 bytes.
        /// </summary>
        private ICryptoTransform cpt;
        /// <summary>
        /// Two-key Triple DES encryptor, created only for 16-byte keys and used only for the last
        /// block.
        /// </summary>
        private ICryptoTransform cptS3;

        public MacingDes3SMAC(int keySize, int macSize, 
            int padding,
            byte[] param,
            byte[] keyOctets)
        {
            this.keySize = keySize;
            this.macSize = macSize;
            this.padding = padding;

            this.sync = new byte[8];
            byte[] k;
            SymmetricAlgorithm des;
            switch (keySize)
            {
                // 3MAC
                case 8:
                    k = new byte[8];
                    Array.Copy(keyOctets, k, 8);
                    des = DES.Create();
                    des.Mode = CipherMode.ECB;
                    des.Padding = PaddingMode.None;

                    // ECB with no padding makes TransformBlock a raw 8-byte block encryption; the
                    // chaining is done by hand in sync.
                    cpt = des.CreateEncryptor(k, null);
                    break;
                // Retail MAC
                case 16:
                    k = new byte[8];
                    Array.Copy(keyOctets, k, 8);
                    des = DES.Create();
                    des.Mode = CipherMode.ECB;
                    des.Padding = PaddingMode.None;

                    cpt = des.CreateEncryptor(k, null);

                    k = new byte[16];
                    Array.Copy(keyOctets, k, 16);
                    SymmetricAlgorithm des3 = TripleDES.Create();
                    des3.KeySize = keySize * 8;
                    des3.Mode = CipherMode.ECB;
                    des3.Padding = PaddingMode.None;
                    cptS3 = des3.CreateEncryptor(k, null);
                    break;
                case 24:
                    k = new byte[24];
                    Array.Copy(keyOctets, k, 24);
                    des = TripleDES.Create();
                    des.KeySize = keySize * 8;
                    des.Mode = CipherMode.ECB;
                    des.Padding = PaddingMode.None;
                    cpt = des.CreateEncryptor(k, null);
                    break;
            }

            ivPos = 0;

        }



        // Get algorithm Object Identifier (OID)
        public override string getOid()
        {
            // These are the OID strings ContentEncryptionDesRc2.getOid returns for the same key
            // sizes, with 16 and 24 sharing the Triple DES one.
            switch (keySize)
            {
                case 8:
                    return "1.3.14.3.2.7";

                case 16:
                    return "1.2.840.113549.3.7";

                case 24:
                    return "1.2.840.113549.3.7";
            }
            return null;
        }

        // Get algorithm parameters (DER data)
        public override byte[] getParams()
        {
            return null;
        }

        public override int getBlockSize()
        {
            return 8;
        }

        public override void update(byte[] data)
        {
            update(data, 0, data.Length);
        }

        public override void update(byte[] data, int ofs, int len)
        {
            for (; len > 0; len--)
            {
                // As in the AES CMAC, a full block is encrypted only when more data arrives, which
                // leaves the last block open for getDigest.
                if (ivPos == 8)
                {
                    cpt.TransformBlock(sync, 0, 8, sync, 0); 
                    ivPos = 0;
                }
                sync[ivPos++] ^= data[ofs++]; 
            }
        }

        public override byte[] getDigest()
        {
            // Padding 1 XORs 0x80 after the data and leaves the remaining bytes as zero padding. A
            // full pending block is encrypted first, so the marker starts a new block.
            if (padding == 1)
            {
                // 80 00000....
                if (ivPos == 8)
                {
                    cpt.TransformBlock(sync, 0, 8, sync, 0);
                    ivPos = 0;
                }
                sync[ivPos++] ^= 0x80;
            }
            // Padding 7 fills the rest of the block with its own length, so ivPos 5 gives three
            // bytes of 3 and a full block becomes a new block of eight 8s. Any other padding value
            // adds nothing, so a partial last block is in effect zero-filled.
            if (padding == 7)
            {
                if (ivPos == 8)
                {
                    cpt.TransformBlock(sync, 0, 8, sync, 0);
                    ivPos = 0;
                }
                byte padSize = (byte)(8 - ivPos);
                while (ivPos < 8)
                {
                    sync[ivPos++] ^= padSize;
                }
            }
            // The last block is encrypted with two-key Triple DES for 16-byte keys, otherwise with
            // the chaining encryptor.
            if (keySize == 16)
            {
                cptS3.TransformBlock(sync, 0, 8, sync, 0);
            }
            else
            {
                cpt.TransformBlock(sync, 0, 8, sync, 0);
            }
            // At most 8 bytes are available; a larger macSize makes Array.Copy throw.
            byte[] macv = new byte[macSize];
            Array.Copy(sync, macv, macSize);
            Array.Clear(sync, 0, sync.Length);
            ivPos = 0;
            return macv;

        }
    }
}
