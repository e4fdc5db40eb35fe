using System;

namespace IxdeVio
{
	// Class implements hash function GOST 34.311-95
    public class Gost34311
    {
        // Constructor takes a S-Box (64 bytes) and a starting vector (32 bytes).
        // If formatBOF is set, the S-Box is given in BOF format.
        // By default S-Box is D Test.
        // If a vector is empty (null) then starting vector of zeros is used.
        public Gost34311(byte[] SBox, byte[] StartVec, bool formatBOF)
        {
            if (SBox == null)
            {
                if (formatBOF)
                {
                    SBox = getVector("400D9F7957C1ACF28ABED466E53B28134A6334ABE5D116CCBD00F257799E882F7D11E942A7C3502C04FABB6E98D5863FD2A8E057FC13312FB5746B9E46CD098A"); // граф своп sq-rw from #Vec1
                    // The built-in table is in the plain layout, so clearing the flag sends it
                    // through the plain branch below.
                    formatBOF = false;
                }
                else
                    SBox = getVector("CC82B866E73E2A9049A57F5301D4FB1DE2FBC3905E896A34D81D2F7501A7BC463B5920B6C76C4FEEF294830A1DA1D87593557F071C813B26AEF0D86DC249BAE4"); // D Test
            }
            if (formatBOF)
            {
                // Here k runs straight through all 1024 entries. For each cc, the first 16 entries
                // take high nibble cc from byte 8+cc and the next 16 take its low nibble. The 16
                // low nibbles come from bytes wi*16+0..7, read high nibble then low nibble.
                int k = 0;
                for (int wi = 0; wi <= 3; wi++)
                    for (uint cc = 0; cc <= 7; cc++)
                    {
                        uint hi = (uint)SBox[wi * 16 + 8 + cc] & 0xf0u;
                        for (uint bi = 0; bi <= 7; bi++)
                        {
                            // The + binds tighter than <<, so the nibble pair is shifted into byte
                            // wi as a whole. The rotate left by 11 is folded into the entry so
                            // EncSS needs only four lookups and no rotation.
                            uint bb = hi + ((uint)SBox[wi * 16 + bi] >> 4) << (wi << 3);
                            Uz[k++] = (bb << 11) + (bb >> 21);
                            bb = hi + ((uint)SBox[wi * 16 + bi] & 0xf) << (wi << 3);
                            Uz[k++] = (bb << 11) + (bb >> 21);
                        }
                        hi = (uint)SBox[wi * 16 + 8 + cc] << 4 & 0xf0u;
                        for (uint bi = 0; bi <= 7; bi++)
                        {
                            uint bb = hi + ((uint)SBox[wi * 16 + bi] >> 4) << (wi << 3);
                            Uz[k++] = (bb << 11) + (bb >> 21);
                            bb = hi + ((uint)SBox[wi * 16 + bi] & 0xf) << (wi << 3);
                            Uz[k++] = (bb << 11) + (bb >> 21);
                        }
                    }
            }
            else
            {
                for (int wi = 0; wi <= 3; wi++)
                    for (int ci = 0; ci <= 255; ci++)
                    {
                        // Entry ci is the substituted byte for input ci at byte position wi. The
                        // low nibble comes from byte wi*16 + (ci & 0xf) and the high nibble from
                        // byte wi*16 + (ci >> 4). For ci = 0x3A these are the low nibble of byte
                        // wi*16+10 and the high nibble of byte wi*16+3.
                        uint bb = ((uint)SBox[wi * 16 + (ci & 0xf)] & 0xf) + (SBox[wi * 16 + (ci >> 4)] & 0xf0u) << (wi << 3);
                        // Adding the two shifted parts is a true rotate because their bits never
                        // overlap. For example, bb = 0x00000001 gives 0x00000800.
                        Uz[wi * 256 + ci] = (bb << 11) + (bb >> 21);
                    }
            }
            // A non-null StartVec must hold at least 32 bytes, and only the first 32 are used.
            if (StartVec == null)
                ClearVec(H0);
            else
                Array.Copy(StartVec, H0, 32);
            // Clear copies H0 into HsH, so it must run after H0 is set.
            Clear();
        }
        public Gost34311(byte[] SBox, byte[] StartVec) : this(SBox, StartVec, false) { }
        public Gost34311() : this(null, null, false) { }

        // Converts string of hex characters to byte array.
        // E.g. getVector("FF EE") == byte {0xff, 0xee}
        public static byte[] getVector(String v)
        {
            return Gost28147.getVector(v);
        }

        // Resets to a starting state
        public void Clear()
        {
            Array.Copy(H0, HsH, 32);
            ClearVec(HsE);
            ByteLen = 0;
            MPos = 0;
        }

        // Creates the copy of the object
        public Object Clone()
        {
            Gost34311 h = new Gost34311(null, H0);
            // This replaces the default table the constructor built, so a clone of an object with
            // its own S-Box hashes the same way.
            Array.Copy(Uz, h.Uz, 1024);
            Array.Copy(HsH, h.HsH, 32);
            Array.Copy(HsE, h.HsE, 32);
            Array.Copy(HsM, h.HsM, 32);
            h.ByteLen = ByteLen;
            h.MPos = MPos;
            return h;
        }

        // Gets the state of the object in the following order:
        // full message length in bytes (long, 8 bytes), state variable H (byte[32]),
        // checksum Σ (byte[32]) and message buffer (byte[32]).
        public Object[] getState()
        {
            Object[] state = new Object[4];
            state[0] = ByteLen;
            // These are copies, so later hashing does not change a saved state.
            state[1] = HsH.Clone();
            state[2] = HsE.Clone();
            state[3] = HsM.Clone();
            return state;
        }

        // Sets the state of the object given by the method getState()
        // state[] includes full message length in bytes (long 8 bytes),
        // state variable H (byte[32]), checksum Σ (byte[32]) and
        // message buffer (byte[32]).
        public void setState(Object[] state)
        {
            ByteLen = (long)state[0];
            // MPos is not saved because every full 32-byte block is consumed at once. It is
            // recovered from the length, so ByteLen 70 gives MPos 6. state[0] must be a boxed long
            // for this unboxing to work.
            MPos = (int)(ByteLen & 31);
            Array.Copy((byte[])state[1], HsH, 32);
            Array.Copy((byte[])state[2], HsE, 32);
            Array.Copy((byte[])state[3], HsM, 32);
        }

        #region implementation
        // --- methods ---

        // sets zeros to all elements of the vector
        private void ClearVec(byte[] v)
        {
            Array.Clear(v, 0, 32);
        }

        /// <summary>
        /// This XORs 32 bytes into S as 16 little-endian 16-bit words.
        /// </summary>
        private void XorS(byte[] b)
        {
            for (int i = 0; i < 16; i++)
                S[i] ^= (ushort)(b[i * 2] | (b[i * 2 + 1] << 8));
        }

        private void AddChecksum()
        {
            Buffer.BlockCopy(HsE, 0, U, 0, 32);
            Buffer.BlockCopy(HsM, 0, V, 0, 32);
            ulong sum = 0;
            for (int i = 0; i < 8; i++)
            {
                // The term sum >> 32 carries from the previous 32-bit limb, and the carry out of
                // U[7] is dropped. This makes it a 256-bit sum modulo 2^256. For example, U[0] =
                // 0xFFFFFFFF plus V[0] = 1 gives 0 with a carry into U[1].
                sum = (sum >> 32) + U[i] + V[i];
                U[i] = (uint)sum;
            }
            Buffer.BlockCopy(U, 0, HsE, 0, 32);
        }

        private void TransformA01(UInt32[] b)
        {
            uint bt0 = b[0];
            uint bt1 = b[1];
            // This treats b as four 64-bit blocks y0..y3. The result is y1, y2, y3, y0^y1.
            Buffer.BlockCopy(b, 8, b, 0, 24);
            b[6] = bt0 ^ b[0];
            b[7] = bt1 ^ b[1];
        }

        private void TransformA02(UInt32[] b)
        {
            uint bt0 = b[0];
            uint bt1 = b[1];
            uint bt2 = b[2];
            uint bt3 = b[3];
            // This is the A01 shift done twice in one pass: y2, y3, y0^y1, y1^y2.
            Buffer.BlockCopy(b, 16, b, 0, 16);
            b[4] = bt0 ^ bt2;
            b[5] = bt1 ^ bt3;
            b[6] = bt2 ^ b[0];
            b[7] = bt3 ^ b[1];
        }

        private void TransformF01()
        {
            int F34S = S[0] ^ S[1] ^ S[2] ^ S[3] ^ S[12] ^ S[15];
            // Words 1..15 move down one place, and the XOR of old words 0, 1, 2, 3, 12 and 15
            // becomes the new last word.
            Buffer.BlockCopy(S, 2, S, 0, 30);
            S[15] = (ushort)F34S;
        }

        private void TransformF12()
        {
            ushort s0 = S[0];
            ushort s1 = S[1];
            ushort s2 = S[2];
            ushort s3 = S[3];
            ushort s4 = S[4];
            ushort s5 = S[5];
            ushort s6 = S[6];
            ushort s7 = S[7];
            ushort s8 = S[8];
            ushort s9 = S[9];
            ushort sA = S[10];
            ushort sB = S[11];
            ushort sC = S[12];
            ushort sD = S[13];
            ushort sE = S[14];
            ushort sF = S[15];
            S[0] = sC;
            S[1] = sD;
            S[2] = sE;
            S[3] = sF;
            S[5] = (ushort)(s0 ^ s4 ^ sC ^ sD ^ sF);
            // Later lines reuse freshly written S entries as partial sums, so these assignments
            // must keep their order.
            S[7] = (ushort)(S[5] ^ s2 ^ s6 ^ sE ^ sF);
            S[6] = (ushort)(S[7] ^ s3 ^ s4 ^ s5 ^ s6 ^ sF);
            S[4] = (ushort)(S[6] ^ s1 ^ s5 ^ sD ^ sE);
            S[8] = (ushort)(S[6] ^ s0 ^ s1 ^ s2 ^ s7 ^ sC);
            S[9] = (ushort)(S[7] ^ s1 ^ s2 ^ s3 ^ s8 ^ sD);
            S[10] = (ushort)(S[8] ^ s2 ^ s3 ^ s4 ^ s9 ^ sE);
            S[11] = (ushort)(S[9] ^ s3 ^ s4 ^ s5 ^ sA ^ sF);
            S[12] = (ushort)(s0 ^ s3 ^ s6 ^ s7 ^ s9 ^ sB ^ sC ^ sD);
            S[13] = (ushort)(S[9] ^ s0 ^ s3 ^ s6 ^ s7 ^ sA ^ sD);
            S[14] = (ushort)(S[6] ^ s0 ^ s3 ^ s8 ^ s9 ^ sB ^ sC);
            S[15] = (ushort)(S[7] ^ s1 ^ s4 ^ s9 ^ sA ^ sC ^ sD);
        }

        private void TransformF61()
        {
            ushort s0 = S[0];
            ushort s1 = S[1];
            ushort s2 = S[2];
            ushort s3 = S[3];
            ushort s4 = S[4];
            ushort s5 = S[5];
            ushort s6 = S[6];
            ushort s7 = S[7];
            ushort s8 = S[8];
            ushort s9 = S[9];
            ushort sA = S[10];
            ushort sB = S[11];
            ushort sC = S[12];
            ushort sD = S[13];
            ushort sE = S[14];
            ushort sF = S[15];
            S[0] = (ushort)(s1 ^ s3 ^ s7 ^ sA ^ sB ^ sD ^ sE ^ sF);
            // As in TransformF12, each line may read entries already rewritten above, so the order
            // is fixed.
            S[14] = (ushort)(S[0] ^ s0 ^ s6 ^ s8 ^ sF);
            S[1] = (ushort)(S[14] ^ s4 ^ s6 ^ s7 ^ sA ^ sD);
            S[5] = (ushort)(S[1] ^ s1 ^ s2 ^ s7 ^ sB ^ sD);
            S[6] = (ushort)(S[1] ^ s0 ^ s5 ^ s9 ^ sB ^ sF);
            S[2] = (ushort)(S[6] ^ s2 ^ s3 ^ s8 ^ sC ^ sE);
            S[15] = (ushort)(S[2] ^ s5 ^ s7 ^ s8 ^ sB ^ sE);
            S[13] = (ushort)(S[0] ^ s3 ^ s5 ^ s6 ^ s9 ^ sC);
            S[3] = (ushort)(S[13] ^ s0 ^ s7 ^ s9 ^ sB ^ sE);
            S[4] = (ushort)(S[0] ^ s0 ^ s1 ^ s6 ^ sA ^ sC);
            S[7] = (ushort)(S[3] ^ s3 ^ s4 ^ s9 ^ sD ^ sF);
            S[8] = (ushort)(S[13] ^ s2 ^ s4 ^ s9 ^ sC ^ sE ^ sF);
            S[9] = (ushort)(S[4] ^ s0 ^ s2 ^ s5 ^ s8 ^ sD ^ sF);
            S[10] = (ushort)(S[4] ^ s0 ^ s4 ^ s8 ^ s9 ^ sB ^ sE);
            S[11] = (ushort)(S[5] ^ s1 ^ s5 ^ s9 ^ sA ^ sC ^ sF);
            S[12] = (ushort)(S[7] ^ s1 ^ s3 ^ s8 ^ sB ^ sD ^ sE);
        }

        private void EncSS(int sIx)
        {
            uint N1, N2;
            // Block sIx/4 of H is read as two little-endian words from bytes sIx*2..sIx*2+7.
            uint n1 = (uint)HsH[sIx * 2] | ((uint)HsH[sIx * 2 + 1] << 8) | ((uint)HsH[sIx * 2 + 2] << 16) | ((uint)HsH[sIx * 2 + 3] << 24);
            uint n2 = (uint)HsH[sIx * 2 + 4] | ((uint)HsH[sIx * 2 + 5] << 8) | ((uint)HsH[sIx * 2 + 6] << 16) | ((uint)HsH[sIx * 2 + 7] << 24);
            for (int i = 0; i < 32; i++)
            {
                // Rounds 0..23 use keys 0..7 three times, and rounds 24..31 use keys 7..0.
                int k = i & 7;
                if (i >= 24)
                    k = 7 - k;
                N1 = n2;
                n2 = n1;
                n1 += Key[k];
                n1 = N1 ^ Uz[n1 & 255u] ^ Uz[((n1 >> 8) & 255u) + 256u] ^ Uz[((n1 >> 16) & 255u) + 512u] ^ Uz[(n1 >> 24) + 768u];
            }
            // n2 is stored first because the last round's swap is undone. Each call fills
            // S[sIx..sIx+3], so four calls cover all of S.
            S[sIx] = (ushort)n2;
            S[sIx + 1] = (ushort)(n2 >> 16);
            S[sIx + 2] = (ushort)n1;
            S[sIx + 3] = (ushort)(n1 >> 16);
        }

        private void XorUVtPEncS(uint[] U, uint[] V, int si)
        {
            uint S10 = U[0] ^ V[0];
            uint S11 = U[1] ^ V[1];
            uint S20 = U[2] ^ V[2];
            uint S21 = U[3] ^ V[3];
            uint S30 = U[4] ^ V[4];
            uint S31 = U[5] ^ V[5];
            uint S40 = U[6] ^ V[6];
            uint S41 = U[7] ^ V[7];
            // This is a byte transposition: key word k (k < 4) takes byte k of words 0, 2, 4 and
            // 6. Words 4..7 do the same with words 1, 3, 5 and 7.
            Key[0] = ((S10 << 0) & 0xff) | (((S20 << 0) & 0xff) << 8) | (((S30 << 0) & 0xff) << 16) | ((S40 & 0xff) << 24);
            Key[1] = ((S10 & 0xff00) >> 8) | (S20 & 0xff00) | (((S30 & 0xff00) << 8) & 0xff0000) | ((S40 & 0xff00) << 16);
            Key[2] = ((S10 & 0xff0000) >> 16) | ((S20 & 0xff0000) >> 8) | (S30 & 0xff0000) | (((S40 & 0xff0000) << 8) & 0xff000000);
            Key[3] = (S10 >> 24) | ((S20 & 0xff000000) >> 16) | ((S30 & 0xff000000) >> 8) | (S40 & 0xff000000);
            Key[4] = ((S11 << 0) & 0xff) | (((S21 << 0) & 0xff) << 8) | (((S31 << 0) & 0xff) << 16) | ((S41 & 0xff) << 24);
            Key[5] = ((S11 & 0xff00) >> 8) | (S21 & 0xff00) | (((S31 & 0xff00) << 8) & 0xff0000) | ((S41 & 0xff00) << 16);
            Key[6] = ((S11 & 0xff0000) >> 16) | ((S21 & 0xff0000) >> 8) | (S31 & 0xff0000) | (((S41 & 0xff0000) << 8) & 0xff000000);
            Key[7] = (S11 >> 24) | ((S21 & 0xff000000) >> 16) | ((S31 & 0xff000000) >> 8) | (S41 & 0xff000000);
            EncSS(si * 4);
        }

        private void HashStep(byte[] M)
        {
            Buffer.BlockCopy(HsH, 0, U, 0, 32);
            Buffer.BlockCopy(M, 0, V, 0, 32);
            XorUVtPEncS(U, V, 0);
            for (int i = 1; i < 4; i++)
            {
                TransformA01(U);
                TransformA02(V);
                // Only the third key (i == 2) mixes this fixed constant into U. The other keys use
                // plain A01.
                if (i == 2)
                {
                    U[0] ^= 0xff00ff00u;
                    U[1] ^= 0xff00ff00u;
                    U[2] ^= 0x00ff00ffu;
                    U[3] ^= 0x00ff00ffu;
                    U[4] ^= 0x00ffff00u;
                    U[5] ^= 0xff0000ffu;
                    U[6] ^= 0xff;
                    U[7] ^= 0xff00ffffu;
                }
                XorUVtPEncS(U, V, i);
            }
            TransformF12();
            XorS(M);
            TransformF01();
            // HsH must still hold the previous H here, because it is overwritten only at the end.
            XorS(HsH);
            TransformF61();
            Buffer.BlockCopy(S, 0, HsH, 0, 32);
        }

        #endregion
        // --- end of methods ---

        // adds bytes to calculate
        public void Hash(byte[] Buf, int ofs, int len)
        {
            int iB = ofs;
            // ByteLen counts only caller bytes, never the zero padding.
            ByteLen += len;
            for (; len > 0; len--)
            {
                HsM[MPos] = Buf[iB++];
                MPos = (MPos + 1) & 31;
                // The checksum is updated before compressing each full block. Both steps read HsM
                // before it is refilled.
                if (MPos == 0)
                {
                    AddChecksum();
                    HashStep(HsM);
                }
            }
        }

        // adds bytes to calculate hash
        public void Hash(byte[] Buf, int len)
        {
            Hash(Buf, 0, len);
        }

        // The call of this method calculates the function to the last block
        // and returns the result hash code.
        // Note that it resets the object to a starting state.
        public byte[] HashEnd()
        {
            int i;

            // last block if not empty fills with zeros
            if (MPos > 0)
            {
                // The zero padding fills out the partial last block, but it is not counted in the
                // length.
                for (i = MPos; i < 32; i++)
                    HsM[i] = 0;
                AddChecksum();
                HashStep(HsM);
            }

            // stores number of bits of the message 
            ByteLen *= 8;
            ClearVec(HsM);
            for (i = 0; i < 8; i++)
                HsM[i] = (byte)(ByteLen >> (i * 8));
            // The length block is compressed without AddChecksum, so it is not part of Σ.
            HashStep(HsM);

            // calculates hash code
            HashStep(HsE);
            byte[] result = new byte[32];
            Array.Copy(HsH, result, 32);

            // resets the algorithm to zero state
            Clear();
            return result;
        }

        // There are class members of several types into which functions
        // of the algorithm make computations.

        // message length in bytes and position in the message buffer
        private long ByteLen;
        private int MPos;

        // 4 subtables of a S-Box
        private uint[] Uz = new uint[1024];

        // series of initial state of a register H0
        private byte[] H0 = new byte[32];
        // H handled by HashStep()
        private byte[] HsH = new byte[32];
        // checksum Σ handled by AddChecksum()
        private byte[] HsE = new byte[32];
        // message buffer
        private byte[] HsM = new byte[32];

        // work vectors of AddChecksum() and HashStep()
        private uint[] U = new uint[8];
        private uint[] V = new uint[8];

        // round keys for EncSS() and the result of the step transformation
        private uint[] Key = new uint[8];
        private ushort[] S = new ushort[16];
    }
}
