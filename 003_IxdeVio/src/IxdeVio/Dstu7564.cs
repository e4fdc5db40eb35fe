/*
 * Hashes byte streams by compressing each 64- or 128-byte block into a chaining state with two
 * round-constant permutations built on Dstu7624's round functions, then applying an output
 * transform and returning trailing state bytes. update buffers data into msg and compresses each
 * full block; finalDigest pads, compresses, truncates and resets for the next message. For keyed
 * use, initHMAC must come before update, and finalHMAC replaces finalDigest: it closes the
 * message, appends the complemented key and finishes through finalDigest with an adjusted byte
 * count.
 */
using System;

namespace IxdeVio
{
    public class Dstu7564
    {
        /// <summary>
        /// Bytes absorbed so far; because stateSize is a power of two, its low bits give the fill
        /// position in msg.
        /// </summary>
        private ulong count;
        private int stateSize, hashSize; 
        private int rows, rounds; 
        /// <summary>
        /// Chaining state: the 64-byte state uses 8 words and the 128-byte state all 16.
        /// </summary>
        private ulong[] hashS = new ulong[16]; 
        private byte[] msg = new byte[128];
        /// <summary>
        /// Copy of the key, kept so finalHMAC can append its complement.
        /// </summary>
        private byte[] hmacKey = new byte[64];

        public Dstu7564(int hashLength) { reset(hashLength); }

        public void reset(int hashLength) 
        { 
            // hashLength is in bits: 256 gives a 64-byte state, 32-byte output, 8 rows and 10
            // rounds, while 512 gives 128, 64, 16 and 14. The state starts at zero except word 0,
            // which holds the state size in bytes.
            stateSize = 64;
            if (hashLength > 256) 
            {
                stateSize <<= 1;
            }
            hashSize = hashLength / 8;
            rows = stateSize >> 3;
            rounds = 6 + (stateSize >> 4);
            count = 0;
            Array.Clear(hashS, 0, hashS.Length);
            hashS[0] = (ulong)stateSize;
        }
        
        public int getDigestSize() { return hashSize; }

        public void update(byte[] data, int ofs, int dataSize)
        {
            int ptr;
            // Fill position of the partial block; count is advanced before the loop, so the next
            // call sees the new fill.
            ptr = (int)count & stateSize-1; 
            count += (uint)dataSize;
            
            while (dataSize > 0) 
            {
                int copyLen = stateSize - ptr;
                if (copyLen > dataSize) 
                {
                    copyLen = dataSize;
                }
                Buffer.BlockCopy(data, ofs, msg, ptr, copyLen);
                // A block is compressed only once full; a partial tail stays in msg for the next
                // call or for finalDigest.
                if (ptr + copyLen == stateSize) 
                {
                    doStep();
                }
                ofs    += copyLen;
                dataSize  -= copyLen;
                ptr     = 0;
            }
        }

        public byte[] finalDigest()
        { 
            int ptr;
            ptr = (int)count & stateSize - 1;
            // Padding is a 0x80 byte, then zeros up to 12 bytes before the block end, compressing
            // and wrapping first if the 0x80 landed past that point, then the bit length in 12
            // little-endian bytes whose top 4 are zero.
            msg[ptr] = 0x80;
            ptr = (ptr + 1) & (stateSize - 1);
            while (ptr != stateSize - 12)
            {
                if (ptr == 0) 
                {
                    doStep();
                }
                msg[ptr] = 0;
                ptr = (ptr + 1) & (stateSize - 1);
            }
            count <<= 3; 
            msg[ptr] = (byte)count;
            msg[ptr+1] = (byte)(count >> 8);
            msg[ptr+2] = (byte)(count >> 16);
            msg[ptr+3] = (byte)(count >> 24);
            msg[ptr+4] = (byte)(count >> 32);
            msg[ptr+5] = (byte)(count >> 40);
            msg[ptr+6] = (byte)(count >> 48);
            msg[ptr+7] = (byte)(count >> 56);
            msg[ptr+8] = 0;
            msg[ptr+9] = 0;
            msg[ptr+10] = 0;
            msg[ptr+11] = 0;
            doStep();
            // Output transform: running the xor-variant permutation on an all-zero block replaces
            // the state h with T(h) xor h.
            Array.Clear(msg, 0, stateSize);
            if (rows == 8)
            {
                pke_KupinaRorSubstMixB512HTxx (msg, hashS);
            }
            else
            {
                pke_KupinaRorSubstMixB1024HTxx (msg, hashS);
            }
            byte[] hash = new byte[hashSize]; 
            // Takes the last hashSize bytes of the state's byte image (bytes 32..63 for a 256-bit
            // hash), then resets with the same length for the next message.
            Buffer.BlockCopy(hashS, stateSize - hashSize, hash, 0, hashSize);
            reset(hashSize << 3); 
            return hash;
        }

        private void doStep()
        {
            // Compression h' = Txor(h xor m) xor Tplus(m) xor h as two calls; the xor variant must
            // run first because it reads the state, while the add variant only xors into it.
            if (rows == 8)
            {
                pke_KupinaRorSubstMixB512HTxx (msg, hashS);
                pke_KupinaRorSubstMixB512HTpx (msg, hashS);
            }
            else
            {
                pke_KupinaRorSubstMixB1024HTxx (msg, hashS);
                pke_KupinaRorSubstMixB1024HTpx (msg, hashS);
            }
        }

        public void initHMAC(byte[] key, int ofs)
        {
            // Compresses one block: hashSize key bytes from key[ofs], 0x80, zeros, and the key's
            // bit length in two little-endian bytes at stateSize - 12. count is not advanced, so
            // update starts on an empty block.
            Array.Copy(key, ofs, msg, 0, hashSize);
            Array.Copy(key, ofs, hmacKey, 0, hashSize);
            msg[hashSize]       =  0x80;
            Array.Clear(msg, hashSize + 1, stateSize - hashSize - 1);
            msg[stateSize - 12] = (byte)(hashSize << 3);
            msg[stateSize - 11] = (byte)(hashSize >> 5);
            doStep();
        }

        public byte[] finalHMAC()
        {
            int ptr;
            // Pads and compresses as finalDigest does, with the length counting only bytes given
            // to update.
            ptr = (int)count & stateSize-1;
            msg[ptr] = 0x80; ptr = (ptr + 1) & (stateSize - 1);
            while (ptr != stateSize - 12) { if (ptr == 0) { doStep(); } msg[ptr] = 0; ptr = (ptr + 1) & (stateSize - 1); }
            Array.Copy(BitConverter.GetBytes(count << 3), 0, msg, ptr, 8);
            msg[ptr+8] = 0; msg[ptr+9] = 0;  msg[ptr+10] = 0; msg[ptr+11] = 0;
            doStep();
            // Starts a new block with the bitwise complement of the saved key.
            for (int i=0; i < hashSize; i++) { msg[i] = (byte)~hmacKey[i]; } 
            // Rounds count + 13 (the 0x80 byte and 12 length bytes) up to a whole block, then adds
            // the key block and the hashSize bytes now in msg; 100 bytes with a 64-byte state give
            // 128 + 64 + 32 = 224, so finalDigest pads from offset 32.
            count = (count + 13 + (ulong)stateSize - 1) & (ulong)-stateSize; 
            count += (ulong)(stateSize + hashSize);
            return finalDigest();
        }

        private void pke_KupinaRorSubstMixB512HTxx(byte[] msg, ulong[] state) 
        {   
            // Loads msg as 64-bit words xored with the state; each of 10 rounds xors word i with
            // (i << 4) + r before Dstu7624's round function, and the result is xored back into the
            // state.
            ulong[] tp = new ulong[8];
            for (int i=0; i < 8; i++) 
            {   
                tp[i] = BitConverter.ToUInt64(msg, i * 8 )  ^ state[i]; 
            }
            for (int r=0; r < 10; r++) 
            {
                for (int i=0; i < 8; i++) 
                {   
                    tp[i] ^= (ulong)((i << 4) + r);
                }
                Dstu7624.substRorMixB512(tp);
            }
            for (int i=0; i < 8; i++) 
            {   
                state[i] ^= tp[i]; 
            }
        }

        private void pke_KupinaRorSubstMixB512HTpx(byte[] msg, ulong[] state) 
        {
            // Permutes msg alone: each round adds to word i, modulo 2^64, a constant with top byte
            // ((7 - i) << 4) + r and fixed lower bytes, e.g. 0x70F0F0F0F0F0F0F3 for i = 0, r = 0.
            ulong[] tp = new ulong[8]; 
            Buffer.BlockCopy(msg, 0, tp, 0, 64);
            for (int r=0; r < 10; r++) 
            {
                for (int i=0; i < 8; i++) 
                {   
                    tp[i] += ((((ulong)(7 - i) << 4) + (ulong)r) << 56) | 0x00F0F0F0F0F0F0F3UL;
                } 
                Dstu7624.substRorMixB512(tp);
            }
            for (int i=0; i < 8; i++) 
            {   
                state[i] ^= tp[i]; 
            }
        }

        private void pke_KupinaRorSubstMixB1024HTxx(byte[] msg, ulong[] state) 
        {   
            // Same as the 64-byte xor variant over 16 words and 14 rounds.
            ulong[] tp = new ulong[16];
            for (int i=0; i < 16; i++) 
            {   
                tp[i] = BitConverter.ToUInt64(msg, i * 8 )  ^ state[i]; 
            }
            for (int r=0; r < 14; r++) 
            {
                for (int i=0; i < 16; i++) 
                {   
                    tp[i] ^= (ulong)((i << 4) + r);
                }
                Dstu7624.substRorMixB1024(tp);
            }
            for (int i=0; i < 16; i++) 
            {   
                state[i] ^= tp[i]; 
            }
        }

        private void pke_KupinaRorSubstMixB1024HTpx(byte[] msg, ulong[] state) 
        {
            // Same as the 64-byte add variant over 16 words and 14 rounds, with top byte ((15 - i)
            // << 4) + r.
            ulong[] tp = new ulong[16]; 
            Buffer.BlockCopy(msg, 0, tp, 0, 128);
            for (int r=0; r < 14; r++) 
            {
                for (int i=0; i < 16; i++) 
                {   
                    tp[i] += ((((ulong)(15 - i) << 4) + (ulong)r) << 56) | 0x00F0F0F0F0F0F0F3UL;
                } 
                Dstu7624.substRorMixB1024(tp);
            }
            for (int i=0; i < 16; i++) 
            {   
                state[i] ^= tp[i]; 
            }
        }
    }
}
