/*
 * Wraps the platform Rijndael cipher with a 128-bit block as a content encryptor for ECB (mode 1),
 * CBC (2), OFB (3) and CFB (4). It also produces the matching algorithm OID and the DER-encoded IV
 * parameters. The constructor reads the IV and an optional CFB feedback size from DER params,
 * copies the key and sets the mode and padding. The transform itself is created lazily by the
 * first call to any encrypt or decrypt method, and that call fixes its direction for the rest of
 * the object's life. Data goes through encrypt or decrypt and is finished by the matching Final
 * method, which splits off a tail for TransformFinalBlock; the in-place overloads write results
 * back into the input array.
 */
using System;
using System.Security.Cryptography;
using System.IO;

namespace BridaVia.Algorithms
{
    class ContentEncryptionAes : ContentEncryptionAlg
    {

        /// <summary>
        /// 128, 192 and 256 are the lengths getOid recognises, and keyLen / 8 is the number of key
        /// bytes copied.
        /// </summary>
        private int keyLength; // The key length (in bits)
        /// <summary>
        /// The Final methods treat any mode up to 2 as a block mode and anything above as a stream
        /// mode whose output is cut to the input length.
        /// </summary>
        private int mode; // Mode of operation
        /// <summary>
        /// Written to the cipher's FeedbackSize; it changes from 128 only when a parameter SEQUENCE
        /// has more than 18 content bytes.
        /// </summary>
        private int feedBackLen; // Feedback length in bits
        /// <summary>
        /// Private copy of the key bytes; the finalizer zeroes it and getKeyOctets hands out this
        /// same array.
        /// </summary>
        private byte[] key;

        // Set-up for the first buffer of data
        private Rijndael aes;
        /// <summary>
        /// The IV stays all zero unless the constructor copies one from param; it is passed to
        /// CreateEncryptor/CreateDecryptor and re-encoded by getParams.
        /// </summary>
        private byte[] sync = new byte[16];
        // Direction 0 = not initialized, 1 = encrypt, 2 = decrypt
        int direction;
        /// <summary>
        /// Created once by initKey and reused by every later call, so the chaining state carries
        /// over between successive calls.
        /// </summary>
        ICryptoTransform cpt;

        public ContentEncryptionAes(
            int keyLen, 
            int mode, 
            int padding, 
            byte[] param, 
            byte[] keyOctets)
        {
            keyLength = keyLen;
            this.mode = mode;
            feedBackLen = 128; // Default for all modes but CFB

            direction = 0;

            // param is DER: either a bare OCTET STRING (04 10 followed by 16 IV bytes) or a
            // SEQUENCE whose first element is that OCTET STRING (30 len 04 10 followed by the IV),
            // hence the IV offsets 2 and 4. Any other first byte leaves the IV zero.
            if (param != null)
            {
                if (param[0] == 4)
                {
                    Array.Copy(param, 2, sync, 0, 16);
                }
                if (param[0] == 0x30)
                {
                    Array.Copy(param, 4, sync, 0, 16);
                    // A content length above 18 means something follows the 18-byte OCTET STRING,
                    // and the last byte of the encoding, at index param[1] + 1, is taken. Example:
                    // param[1] = 21 gives a 23-byte encoding whose final byte is param[22].
                    if (param[1] > 18)
                    {
                        // CFB feedback in non-standard position
                        feedBackLen = param[param[1] + 1];
                    }
                }
            }

            // Only the first keyLen / 8 bytes of keyOctets are used; a shorter array makes
            // Array.Copy throw.
            key = new byte[keyLen / 8];
            Array.Copy(keyOctets, key, keyLen / 8);

            aes = Rijndael.Create();
            aes.BlockSize = 128;
            aes.FeedbackSize = feedBackLen;
            // An unrecognised mode leaves Mode and Padding as Rijndael.Create set them.
            switch (mode)
            {
                case 1: // ECB
                    aes.Mode = CipherMode.ECB;
                    aes.Padding = PaddingMode.None; 
                    break;
                case 2: // CBC
                    aes.Mode = CipherMode.CBC;
                    // Padding values other than 0 and 7 keep the padding Rijndael.Create set.
                    if (padding == 0)
                    {
                        aes.Padding = PaddingMode.None; 
                    }
                    if (padding == 7)
                    {
                        aes.Padding = PaddingMode.PKCS7;
                    }
                    break;
                case 3: // OFB
                    aes.Mode = CipherMode.OFB;
                    // OFB and CFB pad with zeros, but the Final methods copy back only the real
                    // input length, so those padding bytes are dropped.
                    aes.Padding = PaddingMode.Zeros; 
                    break;
                case 4: // CFB
                    aes.Mode = CipherMode.CFB;
                    aes.Padding = PaddingMode.Zeros; 
                    break;
            }

        }

        /// <summary>
        /// The key is null if the constructor threw before assigning it.
        /// </summary>
        ~ContentEncryptionAes()
        {
            if (key != null)
            {
                Array.Clear(key, 0, key.Length);
            }
        }

        // Get algorithm Object Identifier (OID)
        public override string getOid()
        {
            // keyLength + mode is unique for each supported pair because key lengths differ by 64
            // and modes run from 1 to 4. For example, 192 + 2 = 194 selects AES-192 CBC. Any other
            // combination returns null.
            switch(keyLength + mode)
            {
                case 129: // AES-128 ECB
                    return "2.16.840.1.101.3.4.1.1";
                case 130: // AES-128 CBC
                    return "2.16.840.1.101.3.4.1.2";
                case 131: // AES-128 OFB
                    return "2.16.840.1.101.3.4.1.3";
                case 132: // AES-128 CFB
                    return "2.16.840.1.101.3.4.1.4";

                case 193: // AES-192 ECB
                    return "2.16.840.1.101.3.4.1.21";
                case 194: // AES-192 CBC
                    return "2.16.840.1.101.3.4.1.22";
                case 195: // AES-192 OFB
                    return "2.16.840.1.101.3.4.1.23";
                case 196: // AES-192 CFB
                    return "2.16.840.1.101.3.4.1.24";

                case 257: // AES-256 ECB
                    return "2.16.840.1.101.3.4.1.41";
                case 258: // AES-256 CBC
                    return "2.16.840.1.101.3.4.1.42";
                case 259: // AES-256 OFB
                    return "2.16.840.1.101.3.4.1.43";
                case 260: // AES-256 CFB
                    return "2.16.840.1.101.3.4.1.44";

                default:
                    return null;
            }
        }

        // Get algorithm parameters (DER data)
        public override byte[] getParams()
        {
            // ECB uses no IV, so it has no parameters.
            if (mode == 1) // ECB
            {
                return null;
            }
            if (mode == 4) // CFB
            {
                // The feedback size is encoded as a DER INTEGER. A value of 128 or more needs a
                // leading zero byte to stay positive, so it takes two content bytes instead of
                // one.
                int addLen = 1;
                if (feedBackLen >= 128)
                {
                    addLen = 2;
                }
                // Layout is 30 len, then 04 10 with 16 IV bytes, then 02 addLen value. For
                // feedBackLen 128 this is 24 bytes with length byte 22, and the integer bytes are
                // 00 80 because cfbParam[22] keeps its zero initial value.
                byte[] cfbParam = new byte[18 + 4 + addLen];
                cfbParam[0] = 0x30;
                cfbParam[1] = (byte)(18 + 2 + addLen);
                cfbParam[2] = 0x04;
                cfbParam[3] = 16;
                Array.Copy(sync, 0, cfbParam, 4, 16);
                cfbParam[20] = 0x02;
                cfbParam[21] = (byte)addLen;
                cfbParam[21 + addLen] = (byte)feedBackLen;
                return cfbParam;
            }
            // CBC, OFB and any other mode get a plain OCTET STRING, 04 10 followed by the 16 IV
            // bytes, the same form the constructor accepts.
            byte[] octetStr = new byte[18];
            octetStr[0] = 0x04;
            octetStr[1] = 16;
            Array.Copy(sync, 0, octetStr, 2, 16);
            return octetStr;
        }

        // Get key octets
        public override byte[] getKeyOctets()
        {
            // Returns the internal array, so the caller's changes affect this object and the
            // finalizer's clearing reaches the caller's reference.
            return key;
        }

        public override int getKeySize()
        {
            return keyLength / 8;
        }

        /// <summary>
        /// 1 builds an encryptor and any other value a decryptor, both from key and sync.
        /// </summary>
        private void initKey(int algDirection)
        {
            direction = algDirection;
            if (direction == 1)
            {
                cpt = aes.CreateEncryptor(key, sync);
            }
            else
            {
                cpt = aes.CreateDecryptor(key, sync);
            }
        }

        /// <summary>
        /// Encrypts in place, overwriting the input at dataPos; outSize is the count TransformBlock
        /// reports.
        /// </summary>
        public override void encrypt(byte[] data, int dataPos, int dataSize, out int outSize)
        {
            // Init key if required
            if (direction == 0)
            {
                initKey(1);
            }
            outSize = cpt.TransformBlock(data, dataPos, dataSize,
                data, dataPos);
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
            // ECB and CBC keep the whole final output, which with PKCS7 can be up to one block
            // longer than the tail, so data needs that room past dataPos + dataSize.
            if (mode <= 2)
            { 
                outSize = outSize + block.Length;
                Array.Copy(block, 0, data, dataPos, block.Length);
            }
            else
            {
                // OFB and CFB copy back only the real tail length and drop the zero padding; an
                // empty tail adds nothing.
                if (dataSize > 0)
                {
                    outSize = outSize + dataSize;
                    Array.Copy(block, 0, data, dataPos, dataSize);
                }
            }
        }

        public override void decrypt(byte[] data, int dataPos, int dataSize, out int outSize)
        {
            if (direction == 0)
            {
                initKey(2);
            }
            // Output goes into this scratch buffer first and is then copied back at index. index
            // advances by what TransformBlock produced while dataPos advances by what it consumed,
            // because the returned count can be smaller than the input.
            byte[] buffer = new byte[128];

            outSize = 0;
            int index = dataPos;
            while (dataSize > 0)
            {
                // Input is taken in slices of at most 128 bytes, the buffer size; for example, 288
                // bytes become 128, 128 and 32.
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
            // Wipes the plaintext left in the scratch buffer.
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
            // Due to AES decryption error related with incomplete data
            if (dataSize > 32)
            {
                int tailSize = dataSize % 32;
                decrypt(data, dataPos, dataSize - tailSize, out outSize);
                dataPos = dataPos + dataSize - tailSize;
                index = index + outSize;
                dataSize = tailSize;
            }
            if (mode <= 2)
            { 
                byte[] block = cpt.TransformFinalBlock(data, dataPos, dataSize);
                outSize = outSize + block.Length;
                Array.Copy(block, 0, data, index, block.Length);
                Array.Clear(block, 0, block.Length);
            }
            else
            {
                // We assume this is the last block
                if (dataSize > 0)
                {
                    // The tail is never more than 32 bytes (under 32 after the split, otherwise
                    // dataSize is at most 32), so this zero-filled buffer holds it. Its length is
                    // rounded up to whole 16-byte blocks, for example 5 to 16 and 20 to 32, and
                    // only dataSize bytes of the result are copied back.
                    byte[] inData = new byte[32];
                    Array.Copy(data, dataPos, inData, 0, dataSize);
                    byte[] block = cpt.TransformFinalBlock(inData, 0, 
                        (dataSize + 15) & (~ 0xf));
                    outSize = outSize + dataSize;
                    Array.Copy(block, 0, data, index, dataSize);
                    Array.Clear(block, 0, block.Length);
                }
            }
        }

        /// <summary>
        /// Encrypts into a separate output array. For ECB/CBC, or when the output starts at offset
        /// 0, TransformBlock writes straight to outdata. OFB and CFB at a non-zero offset go
        /// through a temporary array of indataSize bytes, whose first outSize bytes are then copied
        /// to outdataPos.
        /// </summary>
        public override int encrypt(
            byte[] indata, int indataPos, int indataSize,
            byte[] outdata, int outdataPos)
        {
            // Init key if required
            if (direction == 0)
            {
                initKey(1);
            }
            if (mode <= 2 || outdataPos == 0)
            {
                return cpt.TransformBlock(indata, indataPos, indataSize,
                    outdata, outdataPos);
            }
            byte[] tempBuf = new byte[indataSize];
            int outSize = cpt.TransformBlock(indata, indataPos, indataSize,
                tempBuf, 0);
            Array.Copy(tempBuf, 0, outdata, outdataPos, outSize);
            return outSize;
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
            // OFB or CFB with a non-zero output offset finishes the whole input in one
            // TransformFinalBlock and copies back only indataSize bytes, skipping the 32-byte
            // split below.
            if (mode > 2 && outdataPos != 0)
            {
                // OFB, CFB
                byte[] block = cpt.TransformFinalBlock(indata, indataPos, indataSize);
                Array.Copy(block, 0, outdata, outdataPos, indataSize);
                return(indataSize);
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
            byte[] finalBlock = cpt.TransformFinalBlock(indata, indataPos, indataSize);
            if (mode <= 2)
            {
                Array.Copy(finalBlock, 0, outdata, outdataPos + outSize, finalBlock.Length);
                outSize = outSize + finalBlock.Length;
                
            }
            else
            {
                if (indataSize > 0)
                {
                    Array.Copy(finalBlock, 0, outdata, outdataPos + outSize, indataSize);
                    outSize = outSize + indataSize;
                    
                }
            }
            return outSize;
        }

        /// <summary>
        /// A plain pass-through: the caller must advance in outdata by the returned count, not by
        /// indataSize.
        /// </summary>
        public override int decrypt(
            byte[] indata, int indataPos, int indataSize, 
            byte[] outdata, int outdataPos)
        {
            if (direction == 0)
            {
                initKey(2);
            }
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
            // Due to AES issue with incomplete decryption
            if (indataSize > 32)
            {
                int tailSize = indataSize % 32;
                outSize = cpt.TransformBlock(indata, indataPos, indataSize - tailSize,
                    outdata, outdataPos);
                indataPos = indataPos + indataSize - tailSize;
                indataSize = tailSize;
            }
            if (mode <= 2)
            {
                byte[] block = cpt.TransformFinalBlock(indata, indataPos, indataSize);
                Array.Copy(block, 0, outdata, outdataPos + outSize, block.Length);
                Array.Clear(block, 0, block.Length);
                outSize = outSize + block.Length;
                    
            }
            else
            {
                // We assume this is the last block
                if (indataSize > 0)
                {
                    // Uses the same 32-byte zero-filled scratch and round-up to whole blocks as
                    // the in-place version; only indataSize bytes reach outdata, and the temporary
                    // plaintext is then wiped.
                    byte[] inData = new byte[32];
                    Array.Copy(indata, indataPos, inData, 0, indataSize);
                    byte[] block = cpt.TransformFinalBlock(inData, 0, 
                        (indataSize + 15) & (~ 0xf));
                    Array.Copy(block, 0, outdata, outdataPos + outSize, indataSize);
                    Array.Clear(block, 0, block.Length);
                    outSize = outSize + indataSize;
                }
            }
            return outSize;
        }
    }
}
