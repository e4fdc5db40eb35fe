using System;

namespace IxdeVio
{
    // Class implements block cipher GOST 28147-89: simple substitution (M1),
    // gamma (M2), gamma with feedback (M3), MAC and the key wrap used with DSTU 4145.
    public class Gost28147
    {
        // Constructor takes a S-Box (64 bytes) and a key (32 bytes).
        // If formatBOF is set, the S-Box is given in BOF (DKE) format: 8 bytes of
        // packed nibbles per substitution, K1 first. Otherwise byte[16w+x] = K2w(x) | K2w+1(x) << 4.
        public Gost28147(byte[] SBox, byte[] Key, bool formatBOF)
        {
            byte[] s = new byte[128];
            for (int wi = 0; wi < 4; wi++)
                for (int x = 0; x < 16; x++)
                    if (formatBOF)
                    {
                        int sh = (x & 1) == 0 ? 4 : 0;
                        s[wi * 32 + x] = (byte)(SBox[wi * 16 + (x >> 1)] >> sh & 15);
                        s[wi * 32 + 16 + x] = (byte)(SBox[wi * 16 + 8 + (x >> 1)] >> sh & 15);
                    }
                    else
                    {
                        s[wi * 32 + x] = (byte)(SBox[wi * 16 + x] & 15);
                        s[wi * 32 + 16 + x] = (byte)(SBox[wi * 16 + x] >> 4);
                    }
            for (int wi = 0; wi < 4; wi++)
                for (int ci = 0; ci < 256; ci++)
                {
                    uint bb = (uint)(s[wi * 32 + (ci & 15)] | s[wi * 32 + 16 + (ci >> 4)] << 4) << (wi << 3);
                    Uz[wi * 256 + ci] = (bb << 11) | (bb >> 21);
                }
            for (int i = 0; i < 8; i++)
                this.Key[i] = AsIntLSB(Key, i * 4);
            ClearSync();
        }

        // Converts string of hex characters to byte array in reversed order.
        // E.g. getVector("FF EE") == byte {0xee, 0xff}
        public static byte[] getVector(String v)
        {
            v = v.Replace(" ", "");
            byte[] r = new byte[v.Length / 2];
            for (int i = 0; i < r.Length; i++)
                r[r.Length - 1 - i] = Convert.ToByte(v.Substring(i * 2, 2), 16);
            return r;
        }

        // Sets the synchro vector (8 bytes); also resets gamma and MAC state
        public void SetSync(byte[] Sync)
        {
            Array.Copy(Sync, N, 8);
            GPos = 8;
            MPos = 0;
            GInit = false;
        }

        // Sets the synchro vector to zeros (the starting state of a MAC)
        public void ClearSync()
        {
            SetSync(new byte[8]);
        }

        // Clears the key and the state
        public void Cleanup()
        {
            Array.Clear(Key, 0, 8);
            Array.Clear(Gam, 0, 8);
            ClearSync();
        }

        #region implementation
        private static UInt32 AsIntLSB(byte[] b, int ofs)
        {
            return (UInt32)(b[ofs] | (b[ofs + 1] << 8) | (b[ofs + 2] << 16) | (b[ofs + 3] << 24));
        }

        private static void PutIntLSB(UInt32 v, byte[] b, int ofs)
        {
            for (int i = 0; i < 4; i++)
                b[ofs + i] = (byte)(v >> (i * 8));
        }

        // Transforms a block in place: mode 0 encrypts (32-Z), 1 decrypts (32-R), 2 is the MAC cycle (16-Z)
        private void Crypt(byte[] b, int ofs, int mode)
        {
            uint n1 = AsIntLSB(b, ofs);
            uint n2 = AsIntLSB(b, ofs + 4);
            int rounds = mode == 2 ? 16 : 32;
            for (int i = 0; i < rounds; i++)
            {
                int k = i & 7;
                if ((mode == 0 && i >= 24) || (mode == 1 && i >= 8))
                    k = 7 - k;
                uint t = n1 + Key[k];
                t = n2 ^ Uz[t & 255u] ^ Uz[((t >> 8) & 255u) + 256u] ^ Uz[((t >> 16) & 255u) + 512u] ^ Uz[(t >> 24) + 768u];
                n2 = n1;
                n1 = t;
            }
            if (mode != 2)
            {
                uint t = n1;
                n1 = n2;
                n2 = t;
            }
            PutIntLSB(n1, b, ofs);
            PutIntLSB(n2, b, ofs + 4);
        }

        // processes complete 8-byte blocks in simple substitution mode
        private void M1(byte[] Buf, int ofs, int len, int mode)
        {
            for (int i = 0; i + 8 <= len; i += 8)
                Crypt(Buf, ofs + i, mode);
        }

        // gamma with feedback: the cipher text is fed back into N
        private void M3(byte[] Buf, int ofs, int len, bool enc)
        {
            for (int i = ofs; i < ofs + len; i++)
            {
                if (GPos == 8)
                {
                    Array.Copy(N, Gam, 8);
                    Crypt(Gam, 0, 0);
                    GPos = 0;
                }
                byte c = enc ? (byte)(Buf[i] ^ Gam[GPos]) : Buf[i];
                Buf[i] ^= Gam[GPos];
                N[GPos++] = c;
            }
        }

        // completes the MAC with the last (zero-padded) block
        private void MACEnd()
        {
            if (MPos > 0)
                Crypt(N, 0, 2);
            MPos = 0;
        }
        #endregion

        // simple substitution mode
        public void M1Enc(byte[] Buf, int ofs, int len)
        {
            M1(Buf, ofs, len, 0);
        }

        public void M1Dec(byte[] Buf, int ofs, int len)
        {
            M1(Buf, ofs, len, 1);
        }

        // gamma mode (counter with the constants C1, C2)
        public void M2Enc(byte[] Buf, int ofs, int len)
        {
            for (int i = ofs; i < ofs + len; i++)
            {
                if (GPos == 8)
                {
                    if (!GInit)
                        Crypt(N, 0, 0);
                    GInit = true;
                    PutIntLSB(AsIntLSB(N, 0) + C2, N, 0);
                    ulong n4 = (ulong)AsIntLSB(N, 4) + C1;
                    PutIntLSB((uint)(n4 + (n4 >> 32)), N, 4);
                    Array.Copy(N, Gam, 8);
                    Crypt(Gam, 0, 0);
                    GPos = 0;
                }
                Buf[i] ^= Gam[GPos++];
            }
        }

        public void M2Dec(byte[] Buf, int ofs, int len)
        {
            M2Enc(Buf, ofs, len);
        }

        // gamma with feedback mode
        public void M3Enc(byte[] Buf, int ofs, int len)
        {
            M3(Buf, ofs, len, true);
        }

        public void M3Dec(byte[] Buf, int ofs, int len)
        {
            M3(Buf, ofs, len, false);
        }

        // adds bytes to the MAC (the MAC starts from the zero synchro vector, see ClearSync)
        public void MAC(byte[] Buf, int ofs, int len)
        {
            for (int i = ofs; i < ofs + len; i++)
            {
                N[MPos++] ^= Buf[i];
                if (MPos == 8)
                {
                    Crypt(N, 0, 2);
                    MPos = 0;
                }
            }
        }

        public void MAC(byte[] Buf, int len)
        {
            MAC(Buf, 0, len);
        }

        // stores the MAC of 4 or 8 bytes
        public void GetMAC4(byte[] Mac, int ofs)
        {
            MACEnd();
            Array.Copy(N, 0, Mac, ofs, 4);
        }

        public void GetMAC8(byte[] Mac, int ofs)
        {
            MACEnd();
            Array.Copy(N, 0, Mac, ofs, 8);
        }

        // compares the MAC with the given 4 or 8 bytes
        public bool CheckMAC4(byte[] Mac, int ofs)
        {
            return CheckMAC(Mac, ofs, 4);
        }

        public bool CheckMAC8(byte[] Mac, int ofs)
        {
            return CheckMAC(Mac, ofs, 8);
        }

        private bool CheckMAC(byte[] Mac, int ofs, int len)
        {
            MACEnd();
            int diff = 0;
            for (int i = 0; i < len; i++)
                diff |= N[i] ^ Mac[ofs + i];
            return diff == 0;
        }

        // Wraps the key as RFC 3217 with GOST 28147: MAC of the key (4 bytes),
        // gamma with feedback under IV, IV prepended, bytes reversed,
        // gamma with feedback under the fixed IV. Returns len + 12 bytes.
        public byte[] WrapKey(byte[] IV, byte[] WKey, int ofs, int len)
        {
            byte[] r = new byte[len + 12];
            Array.Copy(IV, r, 8);
            Array.Copy(WKey, ofs, r, 8, len);
            ClearSync();
            MAC(WKey, ofs, len);
            GetMAC4(r, len + 8);
            SetSync(IV);
            M3Enc(r, 8, len + 4);
            Array.Reverse(r);
            SetSync(WrapIV);
            M3Enc(r, 0, r.Length);
            return r;
        }

        // Unwraps a key wrapped by WrapKey; returns null if the MAC does not match
        public byte[] UnwrapKey(byte[] Wrapped, int ofs, int len)
        {
            if (len <= 12)
                return null;
            byte[] x = new byte[len];
            Array.Copy(Wrapped, ofs, x, 0, len);
            SetSync(WrapIV);
            M3Dec(x, 0, len);
            Array.Reverse(x);
            SetSync(x);
            M3Dec(x, 8, len - 8);
            ClearSync();
            MAC(x, 8, len - 12);
            byte[] r = null;
            if (CheckMAC4(x, len - 4))
            {
                r = new byte[len - 12];
                Array.Copy(x, 8, r, 0, len - 12);
            }
            Array.Clear(x, 0, len);
            ClearSync();
            return r;
        }

        // constants of the gamma mode
        private const uint C1 = 0x01010104;
        private const uint C2 = 0x01010101;

        // fixed IV of the key wrap (RFC 3217)
        private static readonly byte[] WrapIV = { 0x4a, 0xdd, 0xa2, 0x2c, 0x79, 0xe8, 0x21, 0x05 };

        // 4 subtables of a S-Box, the key, synchro vector / MAC register and gamma
        private uint[] Uz = new uint[1024];
        private uint[] Key = new uint[8];
        private byte[] N = new byte[8];
        private byte[] Gam = new byte[8];

        // position in the gamma, bytes in the current MAC block, gamma mode started
        private int GPos;
        private int MPos;
        private bool GInit;
    }
}
