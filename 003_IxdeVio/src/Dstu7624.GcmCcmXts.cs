/*
 * Provides message authentication and modes of operation on top of the class's block encryption: a
 * MAC finalizer, GCM, CCM, and XTS with ciphertext stealing, for blocks of two, four or eight
 * 64-bit words (rows*8 bytes). All of them share the block buffers iv, gamma and hashState and the
 * byte position syncPos, so only one message can be in progress at a time. Each mode starts with
 * an Init call that switches the cipher to encryption and resets this state. Data then arrives in
 * calls that may split it at any byte, and a tag call pads a partial block; the Check methods
 * recompute the tag into iv and compare. GCM must receive its AAD, closed with last = true, before
 * its data, and CCM needs the AAD and data lengths up front.
 */
using System;
using System.Text;

/*
 * This file implements DSTU 7624:2014
 */

namespace IxdeVio
{
    public partial class Dstu7624
    {
        /// <summary>
        /// Finishes a MAC over the running state in iv at byte position syncPos. When the last
        /// block is partial, the pad is marked with 0x80 at syncPos and the mask is the encryption
        /// of a block that starts with 0x01; otherwise the mask is the encryption of the all-zero
        /// block. The masked state is encrypted once more, and its first macLen/8 bytes form the
        /// tag, with macLen capped at 512 bits. A null mac leaves the tag only in iv.
        /// </summary>
        public void GetMAC(byte[] mac, int macofs, int macLen)
        {
            if (!emode)
                switchMode(true);
            int sz = rows * 8;
            Array.Clear(gamma, 0, sz);
            // sz is a power of two here, so the mask yields syncPos mod sz; a position of 0 or sz
            // counts as a full last block.
            if ((syncPos & (sz - 1)) != 0)
            {
                gamma[0] = 0x01;
                iv[syncPos++] ^= 0x80;
            }
            encryptBlock(gamma, 0);
            xorBlock(iv, 0, gamma);
            encryptBlock(iv, 0);
            if (macLen > 512)
                macLen = 512;
            if (mac != null)
                Array.Copy(iv, 0, mac, macofs, macLen / 8);
        }

        /// <summary>
        /// Recomputes the tag into iv and compares the first macLen/8 bytes by OR-ing their XOR
        /// differences, so every byte is visited with no early exit; mac must hold macLen/8 bytes
        /// from macofs.
        /// </summary>
        public bool CheckMAC(byte[] mac, int macofs, int macLen)
        {
            GetMAC(null, 0, macLen);
            byte r = 0;
            for (int i = 0; i < macLen / 8; i++)
                r |= (byte)(mac[macofs + i] ^ iv[i]);
            return r == 0;
        }

        /// <summary>
        /// Multiplies hashState in place by the hash key, using the 16-entry table built in
        /// InitGCM. The code places byte 8k+j at bit 8j of word k. Each byte adds htable[low
        /// nibble] shifted by 8j bits and htable[high nibble] shifted by 8j+4 bits into a
        /// double-width accumulator, which is then reduced back to rows words.
        /// </summary>
        private void ghash()
        {
            int i, j;
            if (rows == 2)
            {
                // r0..r3 hold the 256-bit product for 128-bit blocks; bits that a left shift
                // pushes out of a word reach the next word through the matching right shift.
                ulong r0, r1, r2;
                r0 = htable[hashState[0] & 15, 0];
                r1 = htable[hashState[0] & 15, 1];
                r0 ^= htable[hashState[0] >> 4, 0] << 4;
                r1 ^= (htable[hashState[0] >> 4, 1] << 4) | (htable[hashState[0] >> 4, 0] >> 60);
                r2 = htable[hashState[0] >> 4, 1] >> 60;
                // Byte 0 is handled before the loop because for j = 0 the carry shift would be 64,
                // which C# masks to 0, so the entry would be added again instead of contributing
                // nothing.
                for (i = 1; i < 8; i++)
                {
                    r0 ^= htable[hashState[i] & 15, 0] << (i * 8);
                    r1 ^= (htable[hashState[i] & 15, 1] << (i * 8)) | (htable[hashState[i] & 15, 0] >> (64 - i * 8));
                    r2 ^= htable[hashState[i] & 15, 1] >> (64 - i * 8);
                    r0 ^= htable[hashState[i] >> 4, 0] << ((i * 8) + 4);
                    r1 ^= (htable[hashState[i] >> 4, 1] << ((i * 8) + 4)) | (htable[hashState[i] >> 4, 0] >> (60 - i * 8));
                    r2 ^= htable[hashState[i] >> 4, 1] >> (60 - i * 8);
                }

                // Bytes 8..15 belong to the second input word, so their contributions start one
                // word higher, in r1..r3.
                r1 ^= htable[hashState[8] & 15, 0];
                r2 ^= htable[hashState[8] & 15, 1];
                r1 ^= htable[hashState[8] >> 4, 0] << 4;
                r2 ^= (htable[hashState[8] >> 4, 1] << 4) | (htable[hashState[8] >> 4, 0] >> 60);
                ulong r3 = htable[hashState[8] >> 4, 1] >> 60;
                for (j = 1; j < 8; j++)
                {
                    r1 ^= htable[hashState[8 + j] & 15, 0] << (j * 8);
                    r2 ^= (htable[hashState[8 + j] & 15, 1] << (j * 8)) | (htable[hashState[8 + j] & 15, 0] >> (64 - j * 8));
                    r3 ^= htable[hashState[8 + j] & 15, 1] >> (64 - j * 8);
                    r1 ^= htable[hashState[8 + j] >> 4, 0] << ((j * 8) + 4);
                    r2 ^= (htable[hashState[8 + j] >> 4, 1] << ((j * 8) + 4)) | (htable[hashState[8 + j] >> 4, 0] >> (60 - j * 8));
                    r3 ^= htable[hashState[8 + j] >> 4, 1] >> (60 - j * 8);
                }

                // Folds r2 and r3 back using x^128 = x^7 + x^2 + x + 1 (shifts 0, 1, 2, 7). Bits
                // spilling past r1 during the fold are collected in the new r2 and folded into r0
                // a second time. Example: bit 0 of r2 alone becomes bits 0, 1, 2 and 7 of r0.
                r0 ^= r2 ^ (r2 << 1) ^ (r2 << 2) ^ (r2 << 7);
                r1 ^= r3 ^ (r3 << 1) ^ (r2 >> 63) ^ (r3 << 2) ^ (r2 >> 62) ^ (r3 << 7) ^ (r2 >> 57);
                r2 = (r3 >> 63) ^ (r3 >> 62) ^ (r3 >> 57);
                r0 ^= r2 ^ (r2 << 1) ^ (r2 << 2) ^ (r2 << 7);
                Buffer.BlockCopy(BitConverter.GetBytes(r0), 0, hashState, 0, 8);
                Buffer.BlockCopy(BitConverter.GetBytes(r1), 0, hashState, 8, 8);
            }
            else if (rows == 4)
            {
                // For 256-bit blocks, r holds the 512-bit product, and input word i feeds
                // r[i]..r[i+4]: four table words plus a carry word. As above, byte 0 of each word
                // is handled outside the inner loop to avoid a shift of 64.
                ulong[] r = new ulong[8];
                for (i = 0; i < 4; i++)
                {
                    r[i] ^= htable[hashState[8 * i] & 15, 0];
                    r[i + 1] ^= htable[hashState[8 * i] & 15, 1];
                    r[i + 2] ^= htable[hashState[8 * i] & 15, 2];
                    r[i + 3] ^= htable[hashState[8 * i] & 15, 3];
                    r[i] ^= htable[hashState[8 * i] >> 4, 0] << 4;
                    r[i + 1] ^= (htable[hashState[8 * i] >> 4, 1] << 4) | (htable[hashState[8 * i] >> 4, 0] >> 60);
                    r[i + 2] ^= (htable[hashState[8 * i] >> 4, 2] << 4) | (htable[hashState[8 * i] >> 4, 1] >> 60);
                    r[i + 3] ^= (htable[hashState[8 * i] >> 4, 3] << 4) | (htable[hashState[8 * i] >> 4, 2] >> 60);
                    r[i + 4] ^= htable[hashState[8 * i] >> 4, 3] >> 60;
                    for (j = 1; j < 8; j++)
                    {
                        r[i] ^= htable[hashState[8 * i + j] & 15, 0] << (j * 8);
                        r[i + 1] ^= (htable[hashState[8 * i + j] & 15, 1] << (j * 8)) | (htable[hashState[8 * i + j] & 15, 0] >> (64 - j * 8));
                        r[i + 2] ^= (htable[hashState[8 * i + j] & 15, 2] << (j * 8)) | (htable[hashState[8 * i + j] & 15, 1] >> (64 - j * 8));
                        r[i + 3] ^= (htable[hashState[8 * i + j] & 15, 3] << (j * 8)) | (htable[hashState[8 * i + j] & 15, 2] >> (64 - j * 8));
                        r[i + 4] ^= htable[hashState[8 * i + j] & 15, 3] >> (64 - j * 8);
                        r[i] ^= htable[hashState[8 * i + j] >> 4, 0] << ((j * 8) + 4);
                        r[i + 1] ^= (htable[hashState[8 * i + j] >> 4, 1] << ((j * 8) + 4)) | (htable[hashState[8 * i + j] >> 4, 0] >> (60 - j * 8));
                        r[i + 2] ^= (htable[hashState[8 * i + j] >> 4, 2] << ((j * 8) + 4)) | (htable[hashState[8 * i + j] >> 4, 1] >> (60 - j * 8));
                        r[i + 3] ^= (htable[hashState[8 * i + j] >> 4, 3] << ((j * 8) + 4)) | (htable[hashState[8 * i + j] >> 4, 2] >> (60 - j * 8));
                        r[i + 4] ^= htable[hashState[8 * i + j] >> 4, 3] >> (60 - j * 8);
                    }
                }

                // Reduces by x^256 = x^10 + x^5 + x^2 + 1: r[4..7] fold into r[0..3], their top
                // bits spill into the next word through shifts of 62, 59 and 54, and r[7]'s spill
                // is folded into r[0] once more.
                r[0] ^= r[4] ^ (r[4] << 2) ^ (r[4] << 5) ^ (r[4] << 10);
                r[1] ^= r[5] ^ (r[5] << 2) ^ (r[5] << 5) ^ (r[5] << 10) ^ (r[4] >> 62) ^ (r[4] >> 59) ^ (r[4] >> 54);
                r[2] ^= r[6] ^ (r[6] << 2) ^ (r[6] << 5) ^ (r[6] << 10) ^ (r[5] >> 62) ^ (r[5] >> 59) ^ (r[5] >> 54);
                r[3] ^= r[7] ^ (r[7] << 2) ^ (r[7] << 5) ^ (r[7] << 10) ^ (r[6] >> 62) ^ (r[6] >> 59) ^ (r[6] >> 54);
                r[4] = (r[7] >> 62) ^ (r[7] >> 59) ^ (r[7] >> 54);
                r[0] ^= r[4] ^ (r[4] << 2) ^ (r[4] << 5) ^ (r[4] << 10);
                Buffer.BlockCopy(r, 0, hashState, 0, 8 * 4);
            }
            else
            {
                // The same scheme for 512-bit blocks, with a 1024-bit product in r[0..15].
                ulong[] r = new ulong[16];
                for (i = 0; i < 8; i++)
                {
                    r[i] ^= htable[hashState[8 * i] & 15, 0];
                    r[i + 1] ^= htable[hashState[8 * i] & 15, 1];
                    r[i + 2] ^= htable[hashState[8 * i] & 15, 2];
                    r[i + 3] ^= htable[hashState[8 * i] & 15, 3];
                    r[i + 4] ^= htable[hashState[8 * i] & 15, 4];
                    r[i + 5] ^= htable[hashState[8 * i] & 15, 5];
                    r[i + 6] ^= htable[hashState[8 * i] & 15, 6];
                    r[i + 7] ^= htable[hashState[8 * i] & 15, 7];
                    r[i] ^= htable[hashState[8 * i] >> 4, 0] << 4;
                    r[i + 1] ^= (htable[hashState[8 * i] >> 4, 1] << 4) | (htable[hashState[8 * i] >> 4, 0] >> 60);
                    r[i + 2] ^= (htable[hashState[8 * i] >> 4, 2] << 4) | (htable[hashState[8 * i] >> 4, 1] >> 60);
                    r[i + 3] ^= (htable[hashState[8 * i] >> 4, 3] << 4) | (htable[hashState[8 * i] >> 4, 2] >> 60);
                    r[i + 4] ^= (htable[hashState[8 * i] >> 4, 4] << 4) | (htable[hashState[8 * i] >> 4, 3] >> 60);
                    r[i + 5] ^= (htable[hashState[8 * i] >> 4, 5] << 4) | (htable[hashState[8 * i] >> 4, 4] >> 60);
                    r[i + 6] ^= (htable[hashState[8 * i] >> 4, 6] << 4) | (htable[hashState[8 * i] >> 4, 5] >> 60);
                    r[i + 7] ^= (htable[hashState[8 * i] >> 4, 7] << 4) | (htable[hashState[8 * i] >> 4, 6] >> 60);
                    r[i + 8] ^= htable[hashState[8 * i] >> 4, 7] >> 60;
                    for (j = 1; j < 8; j++)
                    {
                        r[i] ^= htable[hashState[8 * i + j] & 15, 0] << (j * 8);
                        r[i + 1] ^= (htable[hashState[8 * i + j] & 15, 1] << (j * 8)) | (htable[hashState[8 * i + j] & 15, 0] >> (64 - j * 8));
                        r[i + 2] ^= (htable[hashState[8 * i + j] & 15, 2] << (j * 8)) | (htable[hashState[8 * i + j] & 15, 1] >> (64 - j * 8));
                        r[i + 3] ^= (htable[hashState[8 * i + j] & 15, 3] << (j * 8)) | (htable[hashState[8 * i + j] & 15, 2] >> (64 - j * 8));
                        r[i + 4] ^= (htable[hashState[8 * i + j] & 15, 4] << (j * 8)) | (htable[hashState[8 * i + j] & 15, 3] >> (64 - j * 8));
                        r[i + 5] ^= (htable[hashState[8 * i + j] & 15, 5] << (j * 8)) | (htable[hashState[8 * i + j] & 15, 4] >> (64 - j * 8));
                        r[i + 6] ^= (htable[hashState[8 * i + j] & 15, 6] << (j * 8)) | (htable[hashState[8 * i + j] & 15, 5] >> (64 - j * 8));
                        r[i + 7] ^= (htable[hashState[8 * i + j] & 15, 7] << (j * 8)) | (htable[hashState[8 * i + j] & 15, 6] >> (64 - j * 8));
                        r[i + 8] ^= htable[hashState[8 * i + j] & 15, 7] >> (64 - j * 8);
                        r[i] ^= htable[hashState[8 * i + j] >> 4, 0] << ((j * 8) + 4);
                        r[i + 1] ^= (htable[hashState[8 * i + j] >> 4, 1] << ((j * 8) + 4)) | (htable[hashState[8 * i + j] >> 4, 0] >> (60 - j * 8));
                        r[i + 2] ^= (htable[hashState[8 * i + j] >> 4, 2] << ((j * 8) + 4)) | (htable[hashState[8 * i + j] >> 4, 1] >> (60 - j * 8));
                        r[i + 3] ^= (htable[hashState[8 * i + j] >> 4, 3] << ((j * 8) + 4)) | (htable[hashState[8 * i + j] >> 4, 2] >> (60 - j * 8));
                        r[i + 4] ^= (htable[hashState[8 * i + j] >> 4, 4] << ((j * 8) + 4)) | (htable[hashState[8 * i + j] >> 4, 3] >> (60 - j * 8));
                        r[i + 5] ^= (htable[hashState[8 * i + j] >> 4, 5] << ((j * 8) + 4)) | (htable[hashState[8 * i + j] >> 4, 4] >> (60 - j * 8));
                        r[i + 6] ^= (htable[hashState[8 * i + j] >> 4, 6] << ((j * 8) + 4)) | (htable[hashState[8 * i + j] >> 4, 5] >> (60 - j * 8));
                        r[i + 7] ^= (htable[hashState[8 * i + j] >> 4, 7] << ((j * 8) + 4)) | (htable[hashState[8 * i + j] >> 4, 6] >> (60 - j * 8));
                        r[i + 8] ^= htable[hashState[8 * i + j] >> 4, 7] >> (60 - j * 8);
                    }
                }

                // Reduces by x^512 = x^8 + x^5 + x^2 + 1, spilling through right shifts of 62, 59
                // and 56 and folding r[15]'s spill into r[0] again.
                r[0] ^= r[8] ^ (r[8] << 2) ^ (r[8] << 5) ^ (r[8] << 8);
                r[1] ^= r[9] ^ (r[9] << 2) ^ (r[9] << 5) ^ (r[9] << 8) ^ (r[8] >> 62) ^ (r[8] >> 59) ^ (r[8] >> 56);
                r[2] ^= r[10] ^ (r[10] << 2) ^ (r[10] << 5) ^ (r[10] << 8) ^ (r[9] >> 62) ^ (r[9] >> 59) ^ (r[9] >> 56);
                r[3] ^= r[11] ^ (r[11] << 2) ^ (r[11] << 5) ^ (r[11] << 8) ^ (r[10] >> 62) ^ (r[10] >> 59) ^ (r[10] >> 56);
                r[4] ^= r[12] ^ (r[12] << 2) ^ (r[12] << 5) ^ (r[12] << 8) ^ (r[11] >> 62) ^ (r[11] >> 59) ^ (r[11] >> 56);
                r[5] ^= r[13] ^ (r[13] << 2) ^ (r[13] << 5) ^ (r[13] << 8) ^ (r[12] >> 62) ^ (r[12] >> 59) ^ (r[12] >> 56);
                r[6] ^= r[14] ^ (r[14] << 2) ^ (r[14] << 5) ^ (r[14] << 8) ^ (r[13] >> 62) ^ (r[13] >> 59) ^ (r[13] >> 56);
                r[7] ^= r[15] ^ (r[15] << 2) ^ (r[15] << 5) ^ (r[15] << 8) ^ (r[14] >> 62) ^ (r[14] >> 59) ^ (r[14] >> 56);
                r[8] = (r[15] >> 62) ^ (r[15] >> 59) ^ (r[15] >> 56);
                r[0] ^= r[8] ^ (r[8] << 2) ^ (r[8] << 5) ^ (r[8] << 8);
                Buffer.BlockCopy(r, 0, hashState, 0, 8 * 8);
            }
        }

        /// <summary>
        /// Starts a GCM message. It resets the hash state, the byte position and both length
        /// counters, then takes the hash key as the encryption of an all-zero block and builds
        /// htable from it. Finally it prepares the first keystream block. gcmIv must supply rows*8
        /// bytes, and macLen is in bits.
        /// </summary>
        public void InitGCM(int macLen, byte[] gcmIv)
        {
            maclen = macLen;
            if (!emode)
                switchMode(true);
            Array.Clear(hashState, 0, 64);
            syncPos = 0;
            gcmASize = gcmESize = 0;
            // p is 64 bytes so one buffer serves every block size; only its first rows*8 bytes
            // reach pp.
            byte[] p = new byte[64];
            ulong[] pp = new ulong[8];
            encryptBlock(p, 0);
            Buffer.BlockCopy(p, 0, pp, 0, rows * 8);
            // htable[i] is the 4-bit polynomial i times the key: each set bit b of i adds the key
            // shifted left by b, with the bits leaving each word (>>63, >>62, >>61) carried into
            // the next. Example: i = 5 (binary 0101) gives key ^ (key << 2).
            for (uint i = 0; i < 16; i++)
            {
                htable[i, 0] = ((i & 1) * pp[0]) ^ (((i >> 1) & 1) * (pp[0] << 1)) ^ (((i >> 2) & 1) * (pp[0] << 2)) ^ (((i >> 3) & 1) * (pp[0] << 3));
                htable[i, 1] = ((i & 1) * pp[1]) ^ (((i >> 1) & 1) * (pp[1] << 1)) ^ (((i >> 2) & 1) * (pp[1] << 2)) ^ (((i >> 3) & 1) * (pp[1] << 3)) ^ (((i >> 1) & 1) * (pp[0] >> 63)) ^ (((i >> 2) & 1) * (pp[0] >> 62)) ^ (((i >> 3) & 1) * (pp[0] >> 61));
                htable[i, 2] = (((i >> 1) & 1) * (pp[1] >> 63)) ^ (((i >> 2) & 1) * (pp[1] >> 62)) ^ (((i >> 3) & 1) * (pp[1] >> 61));
                // The carry word beyond the top word holds at most 3 bits and is folded into word
                // 0 with the block size's reduction constant, so every entry is already reduced to
                // rows words; for 512-bit blocks the carry stays in the local r8.
                if (rows == 2)
                    htable[i, 0] ^= ((htable[i, 2] & 1) * p128) ^ (((htable[i, 2] >> 1) & 1) * (p128 << 1)) ^ (((htable[i, 2] >> 2) & 1) * (p128 << 2));
                else
                {
                    htable[i, 2] ^= ((i & 1) * pp[2]) ^ (((i >> 1) & 1) * (pp[2] << 1)) ^ (((i >> 2) & 1) * (pp[2] << 2)) ^ (((i >> 3) & 1) * (pp[2] << 3));
                    htable[i, 3] = ((i & 1) * pp[3]) ^ (((i >> 1) & 1) * (pp[3] << 1)) ^ (((i >> 2) & 1) * (pp[3] << 2)) ^ (((i >> 3) & 1) * (pp[3] << 3)) ^ (((i >> 1) & 1) * (pp[2] >> 63)) ^ (((i >> 2) & 1) * (pp[2] >> 62)) ^ (((i >> 3) & 1) * (pp[2] >> 61));
                    htable[i, 4] = (((i >> 1) & 1) * (pp[3] >> 63)) ^ (((i >> 2) & 1) * (pp[3] >> 62)) ^ (((i >> 3) & 1) * (pp[3] >> 61));
                    if (rows == 4)
                        htable[i, 0] ^= ((htable[i, 4] & 1) * p256) ^ (((htable[i, 4] >> 1) & 1) * (p256 << 1)) ^ (((htable[i, 4] >> 2) & 1) * (p256 << 2));
                    else
                    {
                        htable[i, 4] ^= ((i & 1) * pp[4]) ^ (((i >> 1) & 1) * (pp[4] << 1)) ^ (((i >> 2) & 1) * (pp[4] << 2)) ^ (((i >> 3) & 1) * (pp[4] << 3));
                        htable[i, 5] = ((i & 1) * pp[5]) ^ (((i >> 1) & 1) * (pp[5] << 1)) ^ (((i >> 2) & 1) * (pp[5] << 2)) ^ (((i >> 3) & 1) * (pp[5] << 3)) ^ (((i >> 1) & 1) * (pp[4] >> 63)) ^ (((i >> 2) & 1) * (pp[4] >> 62)) ^ (((i >> 3) & 1) * (pp[4] >> 61));
                        htable[i, 6] = ((i & 1) * pp[6]) ^ (((i >> 1) & 1) * (pp[6] << 1)) ^ (((i >> 2) & 1) * (pp[6] << 2)) ^ (((i >> 3) & 1) * (pp[6] << 3)) ^ (((i >> 1) & 1) * (pp[5] >> 63)) ^ (((i >> 2) & 1) * (pp[5] >> 62)) ^ (((i >> 3) & 1) * (pp[5] >> 61));
                        htable[i, 7] = ((i & 1) * pp[7]) ^ (((i >> 1) & 1) * (pp[7] << 1)) ^ (((i >> 2) & 1) * (pp[7] << 2)) ^ (((i >> 3) & 1) * (pp[7] << 3)) ^ (((i >> 1) & 1) * (pp[6] >> 63)) ^ (((i >> 2) & 1) * (pp[6] >> 62)) ^ (((i >> 3) & 1) * (pp[6] >> 61));
                        ulong r8 = (((i >> 1) & 1) * (pp[7] >> 63)) ^ (((i >> 2) & 1) * (pp[7] >> 62)) ^ (((i >> 3) & 1) * (pp[7] >> 61));
                        htable[i, 0] ^= ((r8 & 1) * p512) ^ (((r8 >> 1) & 1) * (p512 << 1)) ^ (((r8 >> 2) & 1) * (p512 << 2));
                    }
                }
            }
            // The counter block is the encrypted IV, advanced by incrementHalfBlock before first
            // use; gamma then holds the first keystream block, used from byte 0.
            Buffer.BlockCopy(gcmIv, 0, iv, 0, rows * 8);
            encryptBlock(iv, 0);
            incrementHalfBlock();
            Buffer.BlockCopy(iv, 0, gamma, 0, rows * 8);
            encryptBlock(gamma, 0);
        }

        /// <summary>
        /// Absorbs additional authenticated data into hashState byte by byte and calls ghash after
        /// each full block, so the data may be split across calls at any byte. It must run before
        /// EncryptGCM or DecryptGCM, because all three share syncPos and hashState.
        /// </summary>
        public void AuthenticateGCM(byte[] buf, int ofs, int nn, bool last)
        {
            int sz = rows * 8;
            while (nn != 0)
            {
                hashState[syncPos++] ^= buf[ofs++];
                --nn;
                if (syncPos == sz)
                {
                    ghash();
                    syncPos = 0;
                    gcmASize += sz;
                }
            }

            //This is mandatory, AAD can and very likely does end on an incomplete block
            if (last)
            {
                if (syncPos != 0)
                {
                    // Pads a partial block by XOR-ing 0x01 right after the data; gcmASize counts
                    // bytes, including these partial ones.
                    hashState[syncPos] ^= 1;
                    ghash();
                    gcmASize += syncPos;
                    syncPos = 0;
                }
            }
        }

        /// <summary>
        /// Encrypts in place by XOR with gamma and hashes the result. At each block end it runs
        /// ghash, advances the counter, and encrypts it into the next keystream block.
        /// </summary>
        public void EncryptGCM(byte[] buf, int ofs, int nn)
        {
            int sz = rows * 8;
            while (nn != 0)
            {
                // The byte is encrypted before hashing, so the ciphertext, not the plaintext,
                // enters the hash.
                buf[ofs] ^= gamma[syncPos];
                hashState[syncPos] ^= buf[ofs];
                syncPos++;
                ofs++;
                --nn;
                if (syncPos == sz)
                {
                    syncPos = 0;
                    ghash();
                    incrementHalfBlock();
                    Buffer.BlockCopy(iv, 0, gamma, 0, sz);
                    encryptBlock(gamma, 0);
                    gcmESize += sz;
                }
            }
        }

        /// <summary>
        /// Mirrors EncryptGCM: each byte is hashed before it is decrypted, so both directions hash
        /// the same ciphertext and reach the same tag.
        /// </summary>
        public void DecryptGCM(byte[] buf, int ofs, int nn)
        {
            int sz = rows * 8;
            while (nn != 0)
            {
                hashState[syncPos] ^= buf[ofs];
                buf[ofs] ^= gamma[syncPos];
                syncPos++;
                ofs++;
                --nn;
                if (syncPos == sz)
                {
                    syncPos = 0;
                    ghash();
                    incrementHalfBlock();
                    Buffer.BlockCopy(iv, 0, gamma, 0, sz);
                    encryptBlock(gamma, 0);
                    gcmESize += sz;
                }
            }
        }

        /// <summary>
        /// Closes a GCM message. A partial last block is padded with 0x01 and hashed. Then the bit
        /// lengths of AAD and ciphertext, as 8 bytes in BitConverter order, are XOR-ed in at byte 0
        /// and at byte rows*4, and the whole state is encrypted. Example for 16-byte blocks: 20 AAD
        /// bytes put 160 at bytes 0..7, and the ciphertext length goes at bytes 8..15. The first
        /// maclen/8 bytes go to iv and, when mac is not null, to mac.
        /// </summary>
        public void GetGMAC(byte[] mac, int macofs)
        {
            if (syncPos != 0)
            {
                hashState[syncPos] ^= 1;
                ghash();
                gcmESize += syncPos;
                syncPos = 0;
            }
            byte[] l = BitConverter.GetBytes(gcmASize * 8);
            for (int i = 0; i < 8; i++)
                hashState[i] ^= l[i];
            l = BitConverter.GetBytes(gcmESize * 8);
            for (int i = 0; i < 8; i++)
                hashState[rows * 4 + i] ^= l[i];
            encryptBlock(hashState, 0);
            Buffer.BlockCopy(hashState, 0, iv, 0, maclen / 8);
            if (mac != null)
                Array.Copy(iv, 0, mac, macofs, maclen / 8);
        }

        /// <summary>
        /// Recomputes the GCM tag into iv and compares maclen/8 bytes with no early exit; mac must
        /// hold that many bytes from macofs.
        /// </summary>
        public bool CheckGMAC(byte[] mac, int macofs)
        {
            GetGMAC(null, 0);
            byte r = 0;
            for (int i = 0; i < maclen / 8; i++)
                r |= (byte)(mac[macofs + i] ^ iv[i]);
            return r == 0;
        }

        /// <summary>
        /// Starts a CCM message by building the first CBC-MAC block in hashState: nonce bytes, then
        /// nbSize bytes of encSize, then a flags byte at the end. Example with 16-byte blocks,
        /// nbSize 8 and a 128-bit tag: bytes 0..6 come from ccmIv and bytes 7..14 from encSize.
        /// With nonzero authSize the flags byte is 0x80 | (3 &lt;&lt; 4) | 7 = 0xB7.
        /// </summary>
        public void InitCCM(int macLen, byte[] ccmIv, int nbSize, long authSize, long encSize)
        {
            maclen = macLen;
            if (!emode)
                switchMode(true);
            Array.Clear(hashState, 0, hashState.Length);
            Array.Copy(ccmIv, hashState, rows * 8 - (nbSize + 1));
            Array.Copy(BitConverter.GetBytes(encSize), 0, hashState, rows * 8 - (nbSize + 1), nbSize);
            // Flags: bit 7 marks AAD, bits 4..6 hold maclen/128 + 2, and the low nibble holds
            // nbSize - 1.
            hashState[rows * 8 - 1] = (authSize != 0 ? (byte)0x80 : (byte)0x00);
            hashState[rows * 8 - 1] |= (byte)(((maclen / 128 + 2) << 4));
            hashState[rows * 8 - 1] |= (byte)((nbSize - 1) & 15);
            syncPos = 0;
            if (authSize != 0)//perform auth on CCM header
            {
                encryptBlock(hashState, 0);
                byte[] p = BitConverter.GetBytes(authSize);
                for (int i = 0; i < 8; i++)
                    hashState[i] ^= p[i];
                // The AAD starts at offset -authSize mod the block size, so exactly authSize bytes
                // through AuthenticateCCM end on a block boundary with syncPos back at 0. Example
                // with 16-byte blocks: authSize 20 starts at byte 12, fills 4 bytes there, then
                // one full block.
                syncPos = ((int)-authSize) & (rows * 8 - 1);
                // If that offset falls inside the first nbSize bytes, where the length was mixed
                // in, the length block is encrypted on its own and the AAD starts at that offset
                // in the next block; authSize 30 gives offset 2 and takes this path.
                if (syncPos < nbSize)
                    encryptBlock(hashState, 0);
            }

            // All rows*8 bytes of ccmIv are encrypted, advanced by incrementHalfBlock and
            // encrypted again, so gamma holds the first keystream block.
            Buffer.BlockCopy(ccmIv, 0, iv, 0, rows * 8);
            encryptBlock(iv, 0);
            incrementHalfBlock();
            Buffer.BlockCopy(iv, 0, gamma, 0, rows * 8);
            encryptBlock(gamma, 0);
        }

        /// <summary>
        /// CBC-MAC over AAD: each byte is XOR-ed into hashState, which is encrypted at every block
        /// end. No padding is added here; alignment comes from the offset chosen in InitCCM, so the
        /// total must equal authSize.
        /// </summary>
        public void AuthenticateCCM(byte[] buf, int ofs, int nn)
        {
            int sz = rows * 8;
            while (nn != 0)
            {
                hashState[syncPos++] ^= buf[ofs++];
                --nn;
                if (syncPos == sz)
                {
                    encryptBlock(hashState, 0);
                    syncPos = 0;
                }
            }
        }

        /// <summary>
        /// MACs each plaintext byte before encrypting it in place with gamma. At each block end the
        /// counter moves to a new keystream block and the MAC state is encrypted.
        /// </summary>
        public void EncryptCCM(byte[] buf, int ofs, int nn)
        {
            int sz = rows * 8;
            while (nn != 0)
            {
                hashState[syncPos] ^= buf[ofs];
                buf[ofs++] ^= gamma[syncPos++];
                --nn;
                if (syncPos == sz)
                {
                    syncPos = 0;
                    incrementHalfBlock();
                    Buffer.BlockCopy(iv, 0, gamma, 0, sz);
                    encryptBlock(gamma, 0);
                    encryptBlock(hashState, 0);
                }
            }
        }

        /// <summary>
        /// Decrypts each byte first, so the recovered plaintext enters the MAC, matching what
        /// EncryptCCM absorbed.
        /// </summary>
        public void DecryptCCM(byte[] buf, int ofs, int nn)
        {
            int sz = rows * 8;
            while (nn != 0)
            {
                buf[ofs] ^= gamma[syncPos];
                hashState[syncPos++] ^= buf[ofs++];
                --nn;
                if (syncPos == sz)
                {
                    syncPos = 0;
                    incrementHalfBlock();
                    Buffer.BlockCopy(iv, 0, gamma, 0, sz);
                    encryptBlock(gamma, 0);
                    encryptBlock(hashState, 0);
                }
            }
        }

        /// <summary>
        /// Closes CCM: a partial block is padded with 0x80 and encrypted. Each tag byte is then
        /// masked with keystream starting at the current syncPos, moving to a new counter block
        /// when gamma runs out. Example, 16-byte blocks, syncPos 10, 128-bit tag: gamma bytes
        /// 10..15 mask tag bytes 0..5, and the next block's bytes 0..9 mask bytes 6..15.
        /// </summary>
        public void GetCCMMAC(byte[] mac, int macofs)
        {
            if (syncPos != 0)
            {
                hashState[syncPos] ^= 0x80;
                encryptBlock(hashState, 0);
            }
            int i;
            for (i = 0; i < maclen / 8; i++)
            {
                hashState[i] ^= gamma[syncPos++];
                if (syncPos == rows * 8)
                {
                    syncPos = 0;
                    incrementHalfBlock();
                    Buffer.BlockCopy(iv, 0, gamma, 0, rows * 8);
                    encryptBlock(gamma, 0);
                }
            }
            Buffer.BlockCopy(hashState, 0, iv, 0, maclen / 8);
            if (mac != null)
                Array.Copy(iv, 0, mac, macofs, maclen / 8);
        }

        /// <summary>
        /// Recomputes the CCM tag into iv and compares maclen/8 bytes with no early exit.
        /// </summary>
        public bool CheckCCMMAC(byte[] mac, int macofs)
        {
            GetCCMMAC(null, 0);
            byte r = 0;
            for (int i = 0; i < maclen / 8; i++)
                r |= (byte)(mac[macofs + i] ^ iv[i]);
            return r == 0;
        }

        /// <summary>
        /// Multiplies the tweak in gamma by x in the field. The words, copied into the scratch
        /// array G, are shifted left one bit across word boundaries, and when the top bit was set
        /// the block size's reduction constant is XOR-ed into word 0. r is all ones or all zeros by
        /// negating that bit, so the constant is applied without a branch.
        /// </summary>
        private void shiftGamma()
        {
            Buffer.BlockCopy(gamma, 0, G, 0, rows * 8);
            ulong r = (ulong)(-(long)((G[rows - 1] >> 63) & 1));
            for (int i = rows - 1; i > 0; i--)
                G[i] = (G[i] << 1) | (G[i - 1] >> 63);
            G[0] <<= 1;
            if (rows == 2)
                G[0] ^= r & p128;
            else if (rows == 4)
                G[0] ^= r & p256;
            else
                G[0] ^= r & p512;
            Buffer.BlockCopy(G, 0, gamma, 0, rows * 8);
        }

        /// <summary>
        /// Starts XTS: the first tweak is the encryption of xtsIv (rows*8 bytes), multiplied once
        /// by x because shiftGamma runs before any block uses it.
        /// </summary>
        public void InitXTS(byte[] xtsIv)
        {
            if (!emode)
                switchMode(true);
            Array.Clear(hashState, 0, 64);
            syncPos = 0;
            Buffer.BlockCopy(xtsIv, 0, gamma, 0, rows * 8);
            encryptBlock(gamma, 0);
            shiftGamma();
        }

        /// <summary>
        /// Encrypts each full block in place as tweak XOR, encrypt, tweak XOR, then steps to the
        /// next tweak. A trailing partial of nn bytes uses ciphertext stealing and reads and
        /// rewrites buf at ofs - sz, so a full block must precede it in the same buffer.
        /// </summary>
        public void EncryptXTS(byte[] buf, int ofs, int nn, bool last)
        {
            if (!emode)
                switchMode(true);
            int sz = rows * 8;
            while (nn >= sz)
            {
                for (int i = 0; i < sz; i++)
                    buf[ofs + i] ^= gamma[i];
                encryptBlock(buf, ofs);
                for (int i = 0; i < sz; i++)
                    buf[ofs + i] ^= gamma[i];
                shiftGamma();
                ofs += sz;
                nn -= sz;
            }
            if (nn != 0)//ciphertext stealing
            {
                // Example with 16-byte blocks and 40 bytes: after two blocks nn = 8. The 8
                // trailing plaintext bytes plus bytes 8..15 of the second ciphertext block form a
                // block encrypted with the current tweak. That block overwrites the second block,
                // whose first 8 bytes move to the tail.
                Buffer.BlockCopy(buf, ofs, hashState, 0, nn);
                Buffer.BlockCopy(buf, ofs - sz + nn, hashState, nn, sz - nn);
                for (int i = 0; i < sz; i++)
                    hashState[i] ^= gamma[i];
                encryptBlock(hashState, 0);
                for (int i = 0; i < sz; i++)
                    hashState[i] ^= gamma[i];
                Buffer.BlockCopy(buf, ofs - sz, buf, ofs, nn);
                Buffer.BlockCopy(hashState, 0, buf, ofs - sz, sz);
            }
        }

        /// <summary>
        /// Decrypts in place with the cipher switched to decryption. The loop leaves one full block
        /// plus any tail, because with stealing the last two blocks must be handled together.
        /// </summary>
        public void DecryptXTS(byte[] buf, int ofs, int nn, bool last)
        {
            if (emode)
                switchMode(false);
            int sz = rows * 8;
            while (nn >= sz * 2)//decrypt data up to but not including 2nd to last block
            {
                for (int i = 0; i < sz; i++)
                    buf[ofs + i] ^= gamma[i];
                decryptBlock(buf, ofs);
                for (int i = 0; i < sz; i++)
                    buf[ofs + i] ^= gamma[i];
                shiftGamma();
                ofs += sz;
                nn -= sz;
            }
            if (nn == sz)//not cipher text stealing since last block does not contain bytes that need to be exchanged between the 2 blocks
            {
                for (int i = 0; i < sz; i++)
                    buf[ofs + i] ^= gamma[i];
                decryptBlock(buf, ofs);
                for (int i = 0; i < sz; i++)
                    buf[ofs + i] ^= gamma[i];
                shiftGamma();
            }
            else
            {
                // The stored block before the tail was encrypted with the later tweak, so the
                // current tweak is saved in iv (overwriting it) and the next tweak decrypts that
                // block first.
                Buffer.BlockCopy(gamma, 0, iv, 0, sz);
                shiftGamma();
                for (int i = 0; i < sz; i++)
                    buf[ofs + i] ^= gamma[i];
                decryptBlock(buf, ofs);
                for (int i = 0; i < sz; i++)
                    buf[ofs + i] ^= gamma[i];
                ofs += sz;
                nn -= sz;
                // The nn ciphertext bytes plus the tail of the just-decrypted block rebuild the
                // block encrypted with the earlier tweak. Its plaintext goes to ofs - sz, and the
                // head of the just-decrypted block becomes the final nn plaintext bytes.
                Buffer.BlockCopy(buf, ofs, hashState, 0, nn);
                Buffer.BlockCopy(buf, ofs - sz + nn, hashState, nn, sz - nn);
                for (int i = 0; i < sz; i++)
                    hashState[i] ^= iv[i];
                decryptBlock(hashState, 0);
                for (int i = 0; i < sz; i++)
                    hashState[i] ^= iv[i];
                Buffer.BlockCopy(buf, ofs - sz, buf, ofs, nn);
                Buffer.BlockCopy(hashState, 0, buf, ofs - sz, sz);
            }
        }
    }
}
