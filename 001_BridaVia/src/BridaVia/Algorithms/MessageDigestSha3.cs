/*
 * Computes SHA-3 digests with a managed Keccak sponge over a 25-lane, 1600-bit state. The update
 * methods XOR message bytes into the first rtb bytes of the state and run the keccak permutation
 * each time that rate portion fills, keeping the fill position in msgPos between calls. getDigest
 * adds the SHA-3 padding, permutes once more, copies the leading digest bytes out and clears the
 * state, so one instance can hash successive messages but cannot yield an intermediate digest. The
 * constructor's bit length sets both the output size and the rate.
 */
namespace BridaVia.Algorithms
{
    using System;
    using System.Security.Cryptography;

    /**
     * Implements the SHA-3 hash algorithm.
     */
    class MessageDigestSha3 : MessageDigestAlg
    {
        // 64-bit "lanes"
        private ulong[] state = new ulong[25];

        /**
         * Round constants for the Keccak algorithm.
         */
        private readonly ulong[] RC = 
        {
            0x0000000000000001L, 0x0000000000008082L, 0x800000000000808AL, 0x8000000080008000L,
            0x000000000000808BL, 0x0000000080000001L, 0x8000000080008081L, 0x8000000000008009L,
            0x000000000000008AL, 0x0000000000000088L, 0x0000000080008009L, 0x000000008000000AL,
            0x000000008000808BL, 0x800000000000008BL, 0x8000000000008089L, 0x8000000000008003L,
            0x8000000000008002L, 0x8000000000000080L, 0x000000000000800AL, 0x800000008000000AL,
            0x8000000080008081L, 0x8000000000008080L, 0x0000000080000001L, 0x8000000080008008L
        };

        /// <summary>
        /// Output length in bytes, e.g. 32 for a 256-bit digest.
        /// </summary>
        private int digestSize;
        private int rtb; // rate in bytes
        /// <summary>
        /// Next byte position within the rate to absorb into; it stays below rtb because update
        /// resets it on reaching rtb.
        /// </summary>
        private int msgPos;

        // Clear state.
        private void reinit()
        {
            msgPos = 0;
            Array.Clear((Array)state, 0, state.Length);
        }

        private void keccak()
        {
            // Scratch lanes hold the rotated and moved lanes, so chi can read the old values while
            // it writes state.
            ulong[] A = new ulong[25];
            for (int round = 0; round < 24; round++) 
            {
                 ulong A0 = state[0];
                 ulong A1 = state[1];
                 ulong A2 = state[2];
                 ulong A3 = state[3];
                 ulong A4 = state[4];
                 ulong A5 = state[5];
                 ulong A6 = state[6];
                 ulong A7 = state[7];
                 ulong A8 = state[8];
                 ulong A9 = state[9];
                 ulong A10 = state[10];
                 ulong A11 = state[11];
                 ulong A12 = state[12];
                 ulong A13 = state[13];
                 ulong A14 = state[14];
                 ulong A15 = state[15];
                 ulong A16 = state[16];
                 ulong A17 = state[17];
                 ulong A18 = state[18];
                 ulong A19 = state[19];
                 ulong A20 = state[20];
                 ulong A21 = state[21];
                 ulong A22 = state[22];
                 ulong A23 = state[23];
                 ulong A24 = state[24];
                 // Theta: take the XOR of each five-lane column, then XOR every lane with one
                 // neighbouring column parity and the one-bit rotation of the other neighbour.
                 ulong C0 = A0 ^ A5 ^ A10 ^ A15 ^ A20;
                 ulong C1 = A1 ^ A6 ^ A11 ^ A16 ^ A21;
                 ulong C2 = A2 ^ A7 ^ A12 ^ A17 ^ A22;
                 ulong C3 = A3 ^ A8 ^ A13 ^ A18 ^ A23;
                 ulong C4 = A4 ^ A9 ^ A14 ^ A19 ^ A24;
                 ulong Da = C4 ^ ((C1 << 1) | (C1 >> 63));
                 ulong De = C0 ^ ((C2 << 1) | (C2 >> 63));
                 ulong Di = C1 ^ ((C3 << 1) | (C3 >> 63));
                 ulong Do = C2 ^ ((C4 << 1) | (C4 >> 63));
                 ulong Du = C3 ^ ((C0 << 1) | (C0 >> 63));
                 A0 ^= Da;
                 A1 ^= De;
                 A2 ^= Di;
                 A3 ^= Do;
                 A4 ^= Du;
                 A5 ^= Da;
                 A6 ^= De;
                 A7 ^= Di;
                 A8 ^= Do;
                 A9 ^= Du;
                 A10 ^= Da;
                 A11 ^= De;
                 A12 ^= Di;
                 A13 ^= Do;
                 A14 ^= Du;
                 A15 ^= Da;
                 A16 ^= De;
                 A17 ^= Di;
                 A18 ^= Do;
                 A19 ^= Du;
                 A20 ^= Da;
                 A21 ^= De;
                 A22 ^= Di;
                 A23 ^= Do;
                 A24 ^= Du;
                 // Rho and pi together: each lane is rotated by its fixed offset and placed at its
                 // new position in A.
                 A[0] = A0;
                 A[1] = (A6 << 44) | (A6 >> 20);
                 A[2] = (A12 << 43) | (A12 >> 21);
                 A[3] = (A18 << 21) | (A18 >> 43);
                 A[4] = (A24 << 14) | (A24 >> 50);
                 A[5] = (A3 << 28) | (A3 >> 36);
                 A[6] = (A9 << 20) | (A9 >> 44);
                 A[7] = (A10 << 3) | (A10 >> 61);
                 A[8] = (A16 << 45) | (A16 >> 19);
                 A[9] = (A22 << 61) | (A22 >> 3);
                 A[10] = (A1 << 1) | (A1 >> 63);
                 A[11] = (A7 << 6) | (A7 >> 58);
                 A[12] = (A13 << 25) | (A13 >> 39);
                 A[13] = (A19 << 8) | (A19 >> 56);
                 A[14] = (A20 << 18) | (A20 >> 46);
                 A[15] = (A4 << 27) | (A4 >> 37);
                 A[16] = (A5 << 36) | (A5 >> 28);
                 A[17] = (A11 << 10) | (A11 >> 54);
                 A[18] = (A17 << 15) | (A17 >> 49);
                 A[19] = (A23 << 56) | (A23 >> 8);
                 A[20] = (A2 << 62) | (A2 >> 2);
                 A[21] = (A8 << 55) | (A8 >> 9);
                 A[22] = (A14 << 39) | (A14 >> 25);
                 A[23] = (A15 << 41) | (A15 >> 23);
                 A[24] = (A21 << 2) | (A21 >> 62);
                 // Chi: each lane is combined with the next two lanes in its row of five, wrapping
                 // around within the row.
                 state[0] = A[0] ^ (~A[1] & A[2]);
                 state[1] = A[1] ^ (~A[2] & A[3]);
                 state[2] = A[2] ^ (~A[3] & A[4]);
                 state[3] = A[3] ^ (~A[4] & A[0]);
                 state[4] = A[4] ^ (~A[0] & A[1]);
                 state[5] = A[5] ^ (~A[6] & A[7]);
                 state[6] = A[6] ^ (~A[7] & A[8]);
                 state[7] = A[7] ^ (~A[8] & A[9]);
                 state[8] = A[8] ^ (~A[9] & A[5]);
                 state[9] = A[9] ^ (~A[5] & A[6]);
                 state[10] = A[10] ^ (~A[11] & A[12]);
                 state[11] = A[11] ^ (~A[12] & A[13]);
                 state[12] = A[12] ^ (~A[13] & A[14]);
                 state[13] = A[13] ^ (~A[14] & A[10]);
                 state[14] = A[14] ^ (~A[10] & A[11]);
                 state[15] = A[15] ^ (~A[16] & A[17]);
                 state[16] = A[16] ^ (~A[17] & A[18]);
                 state[17] = A[17] ^ (~A[18] & A[19]);
                 state[18] = A[18] ^ (~A[19] & A[15]);
                 state[19] = A[19] ^ (~A[15] & A[16]);
                 state[20] = A[20] ^ (~A[21] & A[22]);
                 state[21] = A[21] ^ (~A[22] & A[23]);
                 state[22] = A[22] ^ (~A[23] & A[24]);
                 state[23] = A[23] ^ (~A[24] & A[20]);
                 state[24] = A[24] ^ (~A[20] & A[21]);
                 // Iota: the round constant is applied to lane 0 only.
                 state[0] ^= RC[round];
            }
        }

        /**
         * Create an instance using the specified digest length.
         *
         * @param dgBitLength The digest length in bits.
         */
        public MessageDigestSha3(int dgBitLength)
        {
            digestSize = dgBitLength / 8;
            // Capacity is twice the digest length, so for 256 bits rtb = (1600 - 512) / 8 = 136
            // bytes.
            rtb = (1600 - dgBitLength * 2) / 8;
            reinit();
        }

        public override string getOid()
        {
            // Returns the NIST object identifiers for SHA3-224, SHA3-256, SHA3-384 and SHA3-512;
            // any other length gives null.
            switch (digestSize * 8)
            {
                case 224: return "2.16.840.1.101.3.4.2.7";
                case 256: return "2.16.840.1.101.3.4.2.8";
                case 384: return "2.16.840.1.101.3.4.2.9";
                case 512: return "2.16.840.1.101.3.4.2.10";
                default: return null;
            }
        }

        public override byte[] getParams()
        {
            return new byte[2] { 5, 0 };
        }

        public override int getBlockSize()
        {
            // This equals rtb: for a 32-byte digest, 200 - 64 = 136.
            return 200 - digestSize * 2;
        }

        public override void update(byte[] data)
        {
            update(data, 0, data.Length);
        }

        public override void update(byte[] data, int ofs, int len)
        {
            int index = msgPos;
            while (len > 0) 
            {
                byte inputByte = data[ofs++];
                // The byte index selects lane index >> 3 and shifts the byte into that lane in
                // little-endian order, so byte 9 lands in lane 1 at bits 8 to 15.
                state[index >> 3] ^= ((ulong)inputByte) << ((index & 7) * 8);
                index++;
                // When the rate is full, permute and restart absorbing at byte 0.
                if ((index & 0x000000ff) == rtb)
                {
                    keccak();
                    index = 0x00000000;
                }
             --len;
            }
            // Saving the position lets a message be split across any number of update calls with
            // the same result.
            msgPos = index;
        }

        public override byte[] getDigest()
        {
            // SHA-3 padding: 0x06 at the first free byte carries the domain bits and the first pad
            // bit, and 0x80 sets the last rate bit; if msgPos is rtb - 1, both land in one byte as
            // 0x86.
            state[msgPos >> 3] ^= 0x0000000000000006UL << ((msgPos & 7) * 8);
            state[(rtb - 1) >> 3] ^= 0x0000000000000080UL << (((rtb - 1)& 7) * 8);
            keccak();
            byte[] dgst = new byte[digestSize];
            // BlockCopy copies the lanes' in-memory bytes, so on a little-endian platform the
            // output order matches the order update absorbs. For the four listed lengths the
            // digest fits within the rate.
            Buffer.BlockCopy(state, 0, dgst, 0, digestSize);
            // Clearing here lets the instance start a new message straight away.
            reinit();
            return dgst;
        }
    }
}
