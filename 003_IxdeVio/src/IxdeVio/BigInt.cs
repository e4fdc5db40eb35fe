/*
 * Implements fixed-width 576-bit integers on 18 little-endian 32-bit limbs. Addition, subtraction
 * and negation wrap modulo 2^576, so negative values take two's-complement form with the sign in
 * the top bit of limb 17. Values are built from big- or little-endian bytes, hex text or an int.
 * Only Cleanup alters an existing instance's limbs; the arithmetic methods read this and their
 * arguments and put the result in another object. Plain multiply, divide and compareTo treat limbs
 * as unsigned, modMul reduces a 36-limb product by normalized long division, and modPow and
 * modInverse are built on those.
 */
using System;

namespace IxdeVio
{
    public class BigInt
    {
        /// <summary>
        /// Shared instances; modInverse starts its coefficients from them and returns ZERO itself
        /// for a zero input.
        /// </summary>
        public static readonly BigInt ZERO = valueOf(0);
        public static readonly BigInt ONE  = valueOf(1);

        /// <summary>
        /// Least significant limb first: a[0] holds bits 0..31 and a[17] bits 544..575, whose top
        /// bit is the sign read by signum and isNegative.
        /// </summary>
        private uint[] a;

        /// <summary>
        /// Every instance starts from 18 zeroed limbs, and the other constructors OR or copy their
        /// input into them.
        /// </summary>
        private BigInt() 
        { 
            a  = new uint[18];
        }

        /// <summary>
        /// Copies at most the first 18 limbs, which lets modMul pass its 36-limb working array and
        /// keep only the low half.
        /// </summary>
        private BigInt(uint[] a) : this()
        {
            int size = 18;
            if (a.Length < 18) { size = a.Length; }
            for (int i=0; i<size; i++) { this.a[i] = a[i]; }
        }

        /// <summary>
        /// Reads the array as big-endian: byte i from the end goes to limb i/4 at bit 8*(i%4), so
        /// {0x01,0x02} gives a[0] = 0x0102; a longer array contributes only its last 72 bytes.
        /// </summary>
        public BigInt(byte[] a) : this()
        {
            int i, size = 72;
            if (a.Length < size) { size = a.Length; }
            for (i=0; i<size; i++) 
            {
                this.a[i>>2] |= (uint)a[a.Length - 1 - i] << ((i & 3) << 3);
            }
        }

        /// <summary>
        /// Same big-endian layout over a[ofs..ofs+size-1], with size capped at 72 so only the first
        /// 72 bytes of the slice are read.
        /// </summary>
        public BigInt(byte[] a, int ofs, int size) : this()
        {
            int i;
            if (size > 72) { size = 72; }
            for (i=0; i<size; i++) 
            {
                this.a[i>>2] |= (uint)a[ofs + size - 1 - i] << ((i & 3) << 3);
            }
        }

        /// <summary>
        /// Walks the text from its last character: the j-th digit from the right becomes a nibble
        /// in limb j/8 at bit 4*(j%8), so "1F" gives a[0] = 0x1F.
        /// </summary>
        public BigInt(string s, int radix) : this()
        { 
            if (radix != 16) throw new ArgumentException("Radix not supported"); 
            int j = 0;
            for (int i=s.Length-1; i>=0; i--)
            {
                a[j>>3] |= Convert.ToUInt32(s.Substring(i, 1), 16) << ((j & 7) << 2);
                j++;
            }
        }

        public void Cleanup()
        {
            Array.Clear(a, 0, 18);
        }

        /// <summary>
        /// Sign-extends: a negative int fills limbs 1..17 with ones, so valueOf(-1) has all 576
        /// bits set and equals ONE.negate().
        /// </summary>
        public static BigInt valueOf(int a)
        {
            BigInt bi = new BigInt();
            bi.a[0] = (uint)a;
            if (a < 0)
            {
                for (int i=1; i<18; ++i) { bi.a[i] = uint.MaxValue; }
            }
            return bi;
        }

        /// <summary>
        /// Little-endian counterpart of the byte constructor: bb[0] is the least significant byte
        /// and bytes past index 71 are ignored.
        /// </summary>
        public static BigInt fromByteArrayLsb(byte[] bb)
        {
            BigInt bi = new BigInt();
            int size = 72;
            if (bb.Length < size) { size = bb.Length; }
            for (int i=0; i < size; i++) { bi.a[i>>2] |= ((uint)bb[i]) << ((i&3)<<3); } 
            return bi;
        }

        public bool testBit(int bit)
        {
            // Bits at or above 576 read as 0; modPow only asks for bits below the exponent's
            // bitLength.
            if (bit >= 576) 
            { 
                return false; 
            }
            return ((uint)a[bit>>5] & (1 << (bit & 31))) != 0;
        }

        public int bitLength()
        {
            // Finds the highest nonzero limb, stopping at limb 0, and adds the bit count of that
            // limb: a[0] = 5 gives 3, zero gives 0, and any negative value gives 576.
            int i = 17, len = 0;
            while ((i != 0) && (a[i] == 0))
            {
                i--;
            }
            uint k = a[i];
            while (k != 0)
            {
                k >>= 1;
                len++;
            }
            return (i << 5) + len;
        }

        public int signum()
        {
            // Bit 575 decides first; otherwise the result is 1 if any limb is nonzero and 0 only
            // when all are zero.
            if ((a[17] & 0x80000000U) != 0) { return -1; }
            for (int i = 0; i < 18; i++)
            {
                if (a[i] != 0) { return 1; }
            }
            return 0;
        }

        public bool isNegative()
        {
            return (a[17] & 0x80000000U) != 0;
        }

        public byte[] toByteArray()
        {
            // Big-endian output of bitLength/8 + 1 bytes, so 0x80 gives {0x00,0x80}, 0x7F gives
            // {0x7F} and zero gives {0x00}; the length is capped at 72.
            int i, size = (bitLength() >> 3) + 1;
            if (size > 72) { size = 72; }
            byte[] bi = new byte[size];
            for (i = 0; i < size; i++)
            {
                bi[size - 1 - i] = (byte)(a[i >> 2] >> ((i & 3) << 3));
            }
            return bi;
        }

        public byte[] toDerInteger()
        {
            byte[] t = toByteArray();
            byte[] d = new byte[2 + t.Length];
            Array.Copy(t, 0, d, 2, t.Length);
            // Tag 0x02 followed by a single length byte holding t.Length.
            d[0] = (byte)0x02; d[1] = (byte)t.Length;
            return d;
        }

        public override string ToString() 
        {
            string s, hex = "0123456789ABCDEF";
            s = ""; 
            // Walks all 144 nibbles from the most significant down in upper-case hex, skipping
            // leading zeros; the i == 0 test makes zero print as "0".
            for (int i = 143; i >= 0; i--) 
            {
                uint ch = (a[i >> 3] >> ((i % 8) << 2)) & 15U;
                if ((ch != 0) || (s.Length != 0) || (i == 0)) 
                {  
                    s = s + hex[(int)ch]; 
                }
            }
            return s;
        }

        public override bool Equals(object o)
        {
            // Equal only when all 18 limbs match; an object that is not a BigInt is unequal.
            if (!(o is BigInt)) { return false; }
            for (int i = 0; i < 18; i++) 
            {
                if (((BigInt)o).a[i] != a[i]) 
                { 
                    return false; 
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        // Shift left in place
        private void ShlA(uint[] v, int n)
        {
            // Moves whole limbs first (n = 40 shifts every limb up by one and leaves n = 8), then
            // carries the remaining bits from each lower limb into the one above; bits pushed past
            // limb m-1 are lost.
            int m = v.Length;
            int ofs = n >> 5; // / 32
            if (ofs != 0)
            {
                Array.Copy(v, 0, v, ofs, m - ofs);
                Array.Clear(v, 0, ofs);
                n &= 31; // % 32
            }
            if (n == 0) return;
            // Runs from the top down so each v[k-1] is read before it is shifted; the n == 0
            // return matters because C# reduces a shift count of 32 to 0, which would OR the whole
            // lower limb in.
            for (int k=m-1; k > 0; k--) { v[k] = (v[k] << n) | (v[k-1] >> (32-n)); }
            v[0] <<= n;
        }

        // Shift right in place
        private void ShrA(uint[] v, int n)
        {
            // Mirror of ShlA: whole limbs move down and the top ofs limbs are cleared, then bits
            // flow down from each higher limb; the fill is zero, not the sign bit.
            int m = v.Length;
            int ofs = n >> 5; // / 32
            if (ofs != 0)
            {
                Array.Copy(v, ofs, v, 0, m - ofs);
                Array.Clear(v, m - ofs, ofs);
                n &= 31; // % 32
            }
            if (n == 0) return;
            // Runs upward so each v[k+1] is read before it is shifted itself.
            for (int k=0; k < m-1; k++) { v[k] = (v[k] >> n) | (v[k+1] << (32-n)); }
            v[m-1] >>= n;
        }

        // Multiplies a by b and writes result to ab
        private void MulIntByDw(uint[] a, uint b, uint[] ab)
        {
            // The low 32 bits of each partial product go to ab[j] and the high 32 bits join the
            // next limb, so the last carry needs the 19th slot ab[18].
            ulong c = 0;
            for (int j = 0; j < 18; j++)
            {
                c = (ulong)a[j] * b + (c >> 32);
                ab[j] = (uint)c;
            }
            ab[18] = (uint)(c >> 32);
        }

        // Performs ab[] = ab[] - n[]
        private int SubP1(uint[] a, int ofs, uint[] qn)
        {
            // A borrow makes the 64-bit difference wrap, so bit 32 of c is set exactly when the
            // next limb must borrow; a borrow out of the 19th limb returns -1, telling modMul its
            // quotient digit was too large.
            ulong c = 0;
            for (int k = 0; k < 19; k++)
            {
                c = (ulong)a[ofs + k] - qn[k] - ((c >> 32) & 1);
                a[ofs + k] = (uint)c;
            }
            return (c >> 32) == 0 ? 0 : -1;
        }

        // Performs a[ofs .. ofs+n-1] = a[ofs .. ofs+n-1] + n[]
        private void AddPC(uint[] a, int ofs, uint[] n)
        {
            // Adds n back into the window with the last carry landing in a[ofs+18]; a carry out of
            // that limb is dropped, offsetting the wrap left by SubP1's borrow.
            ulong c = 0;
            for (int k = 0; k < 18; k++)
            {
                c = (c >> 32) + a[ofs + k] + n[k];
                a[ofs + k] = (uint)c;
            }
            c = (c >> 32) + a[ofs + 18];
            a[ofs + 18] = (uint)c;
        }
        
        // Compares n[] * q with z[same-as-n]
        private bool CmpQnGz(uint q, ulong nTop, uint[] z, int zix)
        {
            // Reports whether q times the top two limbs of the normalized modulus exceeds the
            // three limbs z[zix], z[zix-1], z[zix-2]. The high half q*(nTop>>32) is checked
            // against the top two limbs first; if it leaves at least 2^32, the low half cannot
            // close the gap, otherwise that remainder is joined with z[zix-2] and compared with q
            // times the low limb.
            ulong c = (nTop >> 32) * q;
            ulong d = ((ulong)z[zix] << 32) + z[zix-1];
            if (c > d) { return true; }

            d -= c;
            if (d >= 0x100000000UL) { return false; }      // borrow ==> q is OK

            d = (d << 32) + z[zix-2];
            c = (nTop & 0xFFFFFFFFUL) * q;
            if (c > d) { return true; }
            return false;
        }

        private uint[] MulToDbl(uint[] b)
        {
            // Schoolbook product into 36 limbs; j skips b's leading zero limbs, and each row's
            // final carry goes to a2b[18+i], which no earlier row has written, so assigning rather
            // than adding loses nothing.
            uint[] a2b = new uint[36];
            int j = 17;
            while ((j != 0) && (b[j] == 0)) { j--; }
            for (int i = 0; i <= j; i++)
            {
                ulong c = 0;
                for (int k = 0; k < 18; k++)
                {
                    c = (ulong)a[k] * b[i] + a2b[k + i] + (c >> 32);
                    a2b[k + i] = (uint)c;
                }
                a2b[18 + i] = (uint)(c >> 32);
            }
            return a2b;
        }
    
        public BigInt negate()
        {
            // Computes 0 - a limb by limb with borrow, giving the two's complement modulo 2^576;
            // negating zero gives zero.
            BigInt r = new BigInt();
            ulong c = 0; 
            for (int i = 0; i < 18; i++)
            {
                c = 0UL - a[i] - ((c >> 32) & 1);
                r.a[i] = (uint)c;
            }
            return r;
        }

        public BigInt adds(BigInt b)
        {
            BigInt r = new BigInt(this.a);
            ulong c = 0;
            for (int i = 0; i < 18; i++)
            {
                // A carry out of limb 17 is dropped, so the sum wraps modulo 2^576.
                c = (c >> 32) + r.a[i] + b.a[i];
                r.a[i] = (uint)c;
            }
            return r;
        }

        public BigInt subtract(BigInt b)
        {
            BigInt r = new BigInt(this.a);
            ulong c = 0; 
            for (int i = 0; i < 18; i++)
            {
                // Borrows through bit 32 as SubP1 does; a result below zero wraps, so 3 - 5 yields
                // a value isNegative reports as negative.
                c = (ulong)r.a[i] - ((ulong)b.a[i]) - ((c >> 32) & 1);
                r.a[i] = (uint)c;
            }
            return r;
        }

        public int compareTo(BigInt b)
        {
            // Unsigned comparison from the top limb, so a negative value compares above every
            // non-negative one.
            for (int i = 17; i >= 0; i--) 
            {
                if (a[i] > b.a[i]) { return  1; }
                if (a[i] < b.a[i]) { return -1; }
            }
            return 0;
        }
        
        public BigInt multiply(BigInt b)
        {
            BigInt r = new BigInt();
            uint[] ab = MulToDbl(b.a);
            // Keeps the low 18 limbs of the 36-limb product, i.e. the product modulo 2^576.
            for (int i = 0; i < 18; i++) { r.a[i] = ab[i]; }
            return r;
        }
        
        public BigInt divide(BigInt b)
        {
            BigInt r = new BigInt();
            BigInt d = new BigInt(this.a);
            // Binary long division: the divisor is shifted so its top bit meets the dividend's,
            // then at each position it is subtracted when it fits and quotient bit k is set. For
            // 13 / 3, k = 2 and e = 12: 13 - 12 leaves 1 and sets bit 2, then 6 and 3 do not fit,
            // so the quotient is 4. The remainder left in d is discarded.
            int k = d.bitLength() - b.bitLength();
            if (k < 0) { return r; }
            BigInt e = b.shiftLeft(k);
            for (; k >= 0; k--)
            {
                if (d.compareTo(e) >= 0)
                {
                    ulong c = 0; 
                    for (int i = 0; i < 18; i++)
                    {
                        c = (ulong)d.a[i] - e.a[i] - ((c >> 32) & 1);
                        d.a[i] = (uint)c;
                    }
                    r.a[k >> 5] |= (uint)1 << (k & 31);
                }
                ShrA(e.a, 1);
            }
            return r;
        }

        public BigInt shiftLeft(int n)
        {
            BigInt r = new BigInt(this.a);
            ShlA(r.a, n);
            return r;
        }

        public BigInt shiftRight(int n)
        {
            BigInt r = new BigInt(this.a);
            ShrA(r.a, n);
            return r;
        }

        public BigInt pow(int e)
        {
            // Square-and-multiply over e from its lowest bit with the truncated multiply, so the
            // result is this^e modulo 2^576; e = 0 gives 1.
            BigInt r = valueOf(1);                       
            BigInt A = this;
            while (e != 0)
            {
                if ((e & 1) != 0) { r = r.multiply(A); }
                A = A.multiply(A);
                e >>= 1;
            } 
            return r;
        }

        public BigInt mod(BigInt m)
        {
            BigInt r = new BigInt(this.a);
            // Subtracts m at most once, so the result is below m only when this is below 2m.
            if (r.compareTo(m) >= 0) { r = r.subtract(m); }
            return r;
        }

        public BigInt modAdd(BigInt b, BigInt m)
        {
            BigInt r = this.adds(b); 
            // With both operands below m the sum is below 2m, which one conditional subtraction
            // covers.
            if (r.compareTo(m) >= 0) { r = r.subtract(m); }
            return r;
        }

        public BigInt modMul(BigInt b, BigInt m)
        {
            uint[] ab = MulToDbl(b.a);                        // a, b < modulus m
            uint[] n  = (uint[])m.a.Clone();
            uint[] qn = new uint[19];
            int s = (18 << 5) - m.bitLength();                //  modulus shift
            // Shifting modulus and product by the same s keeps ab·2^s mod n·2^s equal to (ab mod
            // n)·2^s, so the ShrA at the end recovers the remainder; a 256-bit modulus gives s =
            // 320.
            ShlA(n, s);
            ShlA(ab, s);

            // Top two limbs of the normalized modulus, for CmpQnGz.
            ulong nTop = ((ulong)n[17] << 32) + n[16];
            // Each pass removes one quotient digit from the window ab[j-18..j], so once j = 18 is
            // done the remainder lies in ab[0..17].
            for (int j = 35; j >= 18; j--)
            { 
                uint q;
                // The estimate divides the top two limbs by n[17] and is capped at 2^32 - 1 when
                // ab[j] equals n[17], because the quotient would not fit in 32 bits; with n[17]'s
                // top bit set, the estimate is never below the true digit, so it only needs
                // decreasing.
                if (ab[j] == n[17]) { q = uint.MaxValue; }
                else
                {
                    q = (uint)((((ulong)ab[j] << 32) + ab[j-1]) / n[17]);
                }
                while (CmpQnGz(q, nTop, ab, j)) { q--; }
                MulIntByDw(n, q, qn);
                int carry = SubP1(ab, j - 18, qn);
                // A borrow means q was still one too large, so one copy of n is added back.
                if (carry < 0) { AddPC(ab, j - 18, n); } 
            }

            ShrA(ab, s);

            // The constructor keeps only the low 18 limbs, where the remainder now lies.
            return new BigInt(ab);
        }

        public BigInt modPow(BigInt e, BigInt m)
        {
            BigInt r = valueOf(1);
            BigInt A = this;                             // Init
            // Right-to-left square-and-multiply: at bit i, A is this^(2^i) mod m. For e = 5
            // (binary 101), r takes A at bit 0 and A^4 at bit 2, giving this^5; e = 0 returns 1
            // unreduced.
            int eBits = e.bitLength();
            for (int i = 0; i < eBits; i++)              // Square-and-multiply
            {
                if (e.testBit(i)) { r = r.modMul(A, m); }
                A = A.modMul(A, m);                      
            } 
            return r;
        }

        public BigInt modInverse(BigInt mN)
        {
            BigInt t,  t1, a, q;
            // Extended Euclid tracking only the coefficient of this: t belongs to remainder nT and
            // t1 to sT, starting at 0 for mN and 1 for this. Each step forms nT - q·sT and t -
            // q·t1 together, and when sT reaches zero nT is the gcd and t·this ≡ gcd (mod mN), so
            // t is the inverse when the gcd is 1.
            BigInt sT = this;                            // == Init ==
            BigInt nT = mN;
            if (sT.signum() == 0) 
            { 
                return ZERO; 
            }
            t  = ZERO;
            t1 = ONE;
            while (sT.signum() != 0)                     // Euclid's algorithm
            {
                q = nT.divide(sT);
                a = nT.subtract(q.multiply(sT));
                nT = sT; sT = a;
                a = t1;
                // For a negative t1 this adds q times its magnitude, the same as subtracting q·t1.
                if (t1.isNegative()) 
                { 
                    t = t.adds(q.multiply(t1.negate())); 
                }
                else 
                {
                    t = t.subtract(q.multiply(t1));
                }
                // t1 takes the new coefficient and t the previous t1 saved in a.
                t1 = t; t = a;
            }
            // Trace for 3 mod 7: the new coefficients are -2 then 7, leaving t = -2, which becomes
            // 5 here, and 3·5 = 15 ≡ 1 (mod 7).
            if (t.isNegative()) { t = t.adds(mN); }
            return t;
        }

    }
}
