/*
 * Content encryptor for DES, Triple DES and RC2, always in CBC mode, built on the platform
 * SymmetricAlgorithm classes. The constructor takes the 8-byte IV from DER params, fills in a
 * missing key size (for RC2 from an encoded version number), copies the key and picks the cipher.
 * The transform is created lazily on the first encrypt or decrypt call, which fixes its direction.
 * getOid and getParams give the algorithm identifier and the DER IV encoding, with RC2 parameters
 * wrapped in a version sequence. Both in-place and separate-buffer forms exist, each finished by
 * its Final method.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace BridaVia.Algorithms
{
    class ContentEncryptionDesRc2 : ContentEncryptionAlg
    {
        /// <summary>
        /// Key length in bytes. A 0 from the caller is replaced from param, and the value picks DES
        /// (8), 40-bit RC2 (5) or the 128-bit variant and Triple DES for other sizes.
        /// </summary>
        private int keySize; // The key size (in octets)
        /// <summary>
        /// Only getOid reads this, returning an OID for 2 (CBC) alone; the cipher itself is always
        /// set to CBC.
        /// </summary>
        private int mode; // Mode of operation
        /// <summary>
        /// Any value other than 2 selects DES or Triple DES.
        /// </summary>
        private int rcX; // 0 = DES, 2 = RC2
        private byte[] key;
        // Set-up for the first buffer of data
        int direction;   // Direction 0 = not initialized, 1 = encrypt, 2 = decrypt
        SymmetricAlgorithm des;
        /// <summary>
        /// 8-byte IV, zero unless param supplies one.
        /// </summary>
        byte[] sync = new byte[8];
        /// <summary>
        /// Built once by initKey and reused, so CBC chaining continues across calls.
        /// </summary>
        ICryptoTransform cpt;

        public ContentEncryptionDesRc2(
            int rcX,
            int keySize,
            int mode,
            int padding,
            byte[] param,
            byte[] keyOctets)
        {
            this.mode = mode;
            this.rcX = rcX;

            direction = 0;

            if (param != null)
            {
                // In a bare OCTET STRING the IV follows the tag and length byte. With no key size
                // given, 4 is used.
                if (param[0] == 0x04)
                {
                    Array.Copy(param, 2, sync, 0, 8);
                    if (keySize == 0)
                    {
                        keySize = 4;
                    }
                }
                if (param[0] == 0x30)
                {
                    // In a SEQUENCE the IV is taken as the last 8 bytes, located from the low four
                    // bits of the length byte. For param[1] = 14 the IV starts at 2 + 14 - 8 = 8.
                    Array.Copy(param, 2 + (param[1] & 0xf) - 8, sync, 0, 8);
                    if (keySize == 0)
                    {
                        // The RC2 version read through Ddec.TryGetElementInt is converted to bits
                        // and rounded up to bytes. Version 58 gives 128 bits and 16 bytes, version
                        // 160 gives 40 bits and 5 bytes, and an unmapped version gives 0.
                        int rc2ver = 0;
                        rc2ver = Ddec.TryGetElementInt(param, "SI");
                        keySize = (getRc2KeybitsByVersion(rc2ver) + 7) / 8;
                    }
                }
            }

            this.keySize = keySize;

            // Only the first keySize bytes of keyOctets are kept; a shorter array makes Array.Copy
            // throw.
            key = new byte[keySize];
            Array.Copy(keyOctets, key, keySize);


            if (rcX == 2)
            {
                // RC2 gets a 40-bit key size for 5-byte keys and 128 bits for every other size.
                if (keySize == 5)
                {
                    des = RC2.Create();
                    des.KeySize = 40;
                }
                else
                {
                    des = RC2.Create();
                    des.KeySize = 128;
                }
            }
            else
            {
                // 8 bytes means single DES. Any other size is Triple DES with keySize * 8 bits,
                // for example 16 to 128 and 24 to 192.
                if (keySize == 8)
                {
                    des = DES.Create();
                }
                else
                {
                    des = TripleDES.Create();
                    des.KeySize = keySize * 8;
                }
            }
            // CBC is set whatever mode says. Padding 7 selects PKCS7 and every other value no
            // padding, in which case the Final methods need input in whole 8-byte blocks.
            des.Mode = CipherMode.CBC;
            if (padding == 7)
            {
                des.Padding = PaddingMode.PKCS7;
            }
            else
            {
                des.Padding = PaddingMode.None;
            }

        }

        /// <summary>
        /// Zeroes the key when the object is collected.
        /// </summary>
        ~ContentEncryptionDesRc2()
        {
            Array.Clear(key, 0, key.Length);
        }

        /// <summary>
        /// Maps an RC2 parameter version to effective key bits. Values of 256 and above are
        /// themselves the bit count, six table entries cover 32 to 128 bits, and anything else
        /// gives 0.
        /// </summary>
        private static int getRc2KeybitsByVersion(int rc2ver)
        {
	        if (rc2ver >= 256)
            {
		        return rc2ver;
            }
	        switch (rc2ver) {
	        case 65: return 32;
	        case 160: return 40;
	        case 62: return 48;
	        case 52: return 56;
	        case 120: return 64;
	        case 58: return 128;
	        default: return 0;
	        }
        }

        /// <summary>
        /// Inverse of getRc2KeybitsByVersion, used by getParams: for example 40 bits gives 160, and
        /// unlisted sizes below 256 give 0.
        /// </summary>
        private static int getRc2VersionByKeybits(int bits)
        {
	        if (bits >= 256)
	        {
		        return bits;
	        }
	        switch (bits) 
	        {
	        case 32: return 65;
	        case 40: return 160;
	        case 48: return 62;
	        case 56: return 52;
	        case 64: return 120;
	        case 128: return 58;
	        default: return 0;
	        }
        }

        // Get algorithm Object Identifier (OID)
        public override string getOid()
        {
            // Non-CBC modes have no OID. Otherwise RC2 has one OID regardless of key size, an
            // 8-byte key gives DES and a longer key Triple DES; shorter keys return null.
            if (mode != 2) // CBC only
            {
                return null;
            }
            if (rcX == 2)
            {
                return "1.2.840.113549.3.2";
            }
            if (keySize == 8)
            {
                return "1.3.14.3.2.7";
            }
            if (keySize > 8)
            {
                return "1.2.840.113549.3.7";
            }
            return null;
        }

        public override byte[] getParams()
        {

            // DER OCTET STRING: tag 04, length 8, then the IV.
            byte[] octetStr = new byte[10];
            octetStr[0] = 0x04;
            octetStr[1] = 8;
            sync.CopyTo(octetStr, 2);

            if (rcX == 2)
            {
                // Enveloped data RC2 is different...
                DerEncoder enc = new DerEncoder();
                enc.SeqBegin();
                enc.addInteger(getRc2VersionByKeybits(keySize * 8));
                enc.addObject(octetStr);
                enc.SeqEnd();
                octetStr = enc.getEncoded();
            }


            return octetStr;
        }

        // Get key octets
        public override byte[] getKeyOctets()
        {
            // Returns the internal array, not a copy.
            return key;
        }

        public override int getKeySize()
        {
            return keySize;
        }

 
        /// <summary>
        /// Sets the direction once; 1 creates an encryptor and any other value a decryptor.
        /// </summary>
        private void initKey(int algDirection)
        {
            direction = algDirection;
            if (direction == 1)
            {
                cpt = des.CreateEncryptor(key, sync);
            }
            else
            {
                cpt = des.CreateDecryptor(key, sync);
            }
        }
        

        public override void encrypt(byte[] data, int dataPos, int dataSize, out int outSize)
        {
            // Init key if required
            if (direction == 0) 
            {
                initKey(1);
            }
            // Scratch buffer: input is encrypted in slices of up to 64 bytes and copied back at
            // index, and the buffer is wiped afterwards.
            byte[] buffer = new byte[64];

            outSize = 0;
            int index = dataPos;
            while (dataSize > 0)
            {
                int readLen = 64;
                if (readLen > dataSize)
                {
                    readLen = dataSize;
                }
                int transLen = cpt.TransformBlock(data, dataPos, readLen, buffer, 0); 
                Array.Copy(buffer, 0, data, index, transLen);
                index = index + transLen;
                outSize = outSize + transLen;
                dataPos = dataPos + readLen;
                dataSize = dataSize - readLen;
            }
            Array.Clear(buffer, 0, 64);
        }

        public override void encryptFinal(byte[] data, int dataPos, int dataSize, out int outSize)
        {

        // Init key if required
            if (direction == 0)
            {
                initKey(1);
            }
            outSize = 0;
            // Due to incomplete encryption with PKCS#7 padding
            if (dataSize > 32)
            {
                int tailSize = dataSize % 32;
                outSize = cpt.TransformBlock(data, dataPos, dataSize - tailSize,
                    data, dataPos);
                dataPos = dataPos + dataSize - tailSize;
                dataSize = tailSize;
            }
            byte[] block = cpt.TransformFinalBlock(data, dataPos, dataSize);
            outSize = outSize + block.Length;
            Array.Copy(block, 0, data, dataPos, block.Length);
        }

        public override void decrypt(byte[] data, int dataPos, int dataSize, out int outSize)
        {
            if (direction == 0)
            {
                initKey(2);
            }
            // Slices of up to 128 bytes. index tracks the output and dataPos the input, since
            // TransformBlock may return fewer bytes than it was given.
            byte[] buffer = new byte[128];

            outSize = 0;
            int index = dataPos;
            while (dataSize > 0)
            {
                int readLen = 128;
                if (readLen > dataSize)
                {
                    readLen = dataSize;
                }
                int transLen = cpt.TransformBlock(data, dataPos, readLen, buffer, 0); 
                Array.Copy(buffer, 0, data, index, transLen);
                index = index + transLen;
                outSize = outSize + transLen;
                dataPos = dataPos + readLen;
                dataSize = dataSize - readLen;
            }
            Array.Clear(buffer, 0, 128);
        }

        public override void decryptFinal(byte[] data, int dataPos, int dataSize, out int outSize)
        {
            if (direction == 0)
            {
                initKey(2);
            }
            outSize = 0;
            int index = dataPos;
            // Due to decryption error related with incomplete data
            if (dataSize > 32)
            {
                int tailSize = dataSize % 32;
                decrypt(data, dataPos, dataSize - tailSize, out outSize);
                dataPos = dataPos + dataSize - tailSize;
                index = index + outSize;
                dataSize = tailSize;
            }
            byte[] block = cpt.TransformFinalBlock(data, dataPos, dataSize);
            outSize = outSize + block.Length;
            Array.Copy(block, 0, data, index, block.Length);
            Array.Clear(block, 0, block.Length);
        }

        public override int encrypt(
            byte[] indata, int indataPos, int indataSize,
            byte[] outdata, int outdataPos)
        {
            // Init key if required
            if (direction == 0)
            {
                initKey(1);
            }

            // Pass-through to TransformBlock that returns the byte count written at outdataPos.
            return cpt.TransformBlock(indata, indataPos, indataSize,
                outdata, outdataPos);
        }

        public override int encryptFinal(
            byte[] indata, int indataPos, int indataSize,
            byte[] outdata, int outdataPos)
        {
            // Init key if required
            if (direction == 0)
            {
                initKey(1);
            }
            int outSize = 0;
            // Due to incomplete encryption with PKCS#7 padding
            if (indataSize > 32)
            {
                int tailSize = indataSize % 32;
                outSize = cpt.TransformBlock(indata, indataPos, indataSize - tailSize,
                    outdata, outdataPos);
                indataPos = indataPos + indataSize - tailSize;
                indataSize = tailSize;
            }
            byte[] block = cpt.TransformFinalBlock(indata, indataPos, indataSize);
            Array.Copy(block, 0, outdata, outdataPos + outSize, block.Length);
            outSize = outSize + block.Length;
            return outSize;
        }

        public override int decrypt(
            byte[] indata, int indataPos, int indataSize, 
            byte[] outdata, int outdataPos)
        {
            if (direction == 0)
            {
                initKey(2);
            }

        // The return value, not indataSize, tells how far outdata was filled.
        return cpt.TransformBlock(indata, indataPos, indataSize,
                    outdata, outdataPos);
       }

        
        public override int decryptFinal(
            byte[] indata, int indataPos, int indataSize, 
            byte[] outdata, int outdataPos)
        {
            if (direction == 0)
            {
                initKey(2);
            }
            int outSize = 0;
            // Due to issue with incomplete decryption
            if (indataSize > 32)
            {
                int tailSize = indataSize % 32;
                outSize = cpt.TransformBlock(indata, indataPos, indataSize - tailSize,
                    outdata, outdataPos);
                indataPos = indataPos + indataSize - tailSize;
                indataSize = tailSize;
            }
            byte[] block = cpt.TransformFinalBlock(indata, indataPos, indataSize);
            Array.Copy(block, 0, outdata, outdataPos + outSize, block.Length);
            Array.Clear(block, 0, block.Length);
            outSize = outSize + block.Length;
            return outSize;
        }
    }
}
