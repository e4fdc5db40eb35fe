/*
 * Implements arithmetic in GF(2^m) for DSTU 4145 curves, with elements held as 18-word arrays
 * whose bits above m stay clear. In polynomial basis, multiplication is shift-and-reduce through
 * MulT and squaring spreads and folds bits. In the optimal normal basis, squaring is a bit
 * rotation and multiplication is a cyclic product modulo g^p - 1. Inverse, square root, trace and
 * the quadratic solver are built from Square and Mul, so they follow the chosen basis. The
 * in-place operations write their result into the first argument.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace IxdeVio
{
	// Field GF(2^m) of DSTU 4145-2002: polynomial basis t^m + t^k [+ t^j + t^l] + 1
	// or optimal normal basis. An element is uint[WL], least significant word first.
	public class BaseField
	{
		/// <summary>
		/// 18 words give 576 bits, enough for degree 509; Square uses twice as many words for
		/// products up to degree 2m - 2.
		/// </summary>
		internal const int WL = 18;
		// the standard's polynomials (m, k, j, l)
		private static int[] polyTab = {
			163, 7, 6, 3,  167, 6, 0, 0,  173, 10, 2, 1,  179, 4, 2, 1,  191, 9, 0, 0,  233, 9, 4, 1,
			257, 12, 0, 0,  307, 8, 4, 2,  367, 21, 0, 0,  431, 5, 3, 1,  509, 23, 3, 2 };
		// degrees with an optimal normal basis (of type II)
		private static int[] onbTab = { 173, 179, 191, 233, 239, 251, 281, 293, 359, 419, 431, 443, 491, 509 };

		public int fm;
		private int fk, fj, fl;
		private bool onb;
		private int np;		// ONB: p = 2m + 1
		private int[] pw;	// ONB: bit i stands for g^pw[i] + g^-pw[i], g a p-th root of unity

		public BaseField(int m, int k, int j, int l)
		{
			fm = m;
			fk = k;
			fj = j;
			fl = l;
			if (m != 0 && k == 0) {
				InitOnb();
			}
		}

		public BaseField(int m, bool onb) : this(m, 0, 0, 0)
		{
			// The chained constructor has already set up the normal basis. For polynomial basis
			// the flag is reset and k, j and l are looked up by m.
			if (onb)
				return;
			this.onb = false;
			for (int i = 0; i < polyTab.Length; i += 4) {
				if (polyTab[i] == m) {
					fk = polyTab[i + 1];
					fj = polyTab[i + 2];
					fl = polyTab[i + 3];
				}
			}
		}

		private void InitOnb()
		{
			onb = true;
			np = 2 * fm + 1;
			pw = new int[fm];
			// pw[m-1-i] = 2^i mod p, so the top bit stands for exponent 1. For m = 3, p = 7 gives
			// pw = {4, 2, 1}.
			for (int i = 0, v = 1; i < fm; i++, v = 2 * v % np) {
				pw[fm - 1 - i] = v;
			}
		}

		public static bool DegreeInTab(int m, bool onb)
		{
			if (onb)
				return Array.IndexOf(onbTab, m) >= 0;
			for (int i = 0; i < polyTab.Length; i += 4) {
				if (polyTab[i] == m)
					return true;
			}
			return false;
		}

		public static uint[] getElement(string hex)
		{
			uint[] r = new uint[WL];
			for (int i = 0, j = hex.Length - 1; j >= 0 && i < WL * 8; i++, j--) {
				// The i-th hex digit from the right becomes nibble i. A non-hex character throws
				// FormatException, and digits past the 144th are ignored.
				r[i >> 3] |= Convert.ToUInt32(hex.Substring(j, 1), 16) << ((i & 7) << 2);
			}
			return r;
		}

		public static uint[] getElement(byte[] bigEndian, int len)
		{
			uint[] r = new uint[WL];
			for (int i = 0; i < len && i < WL * 4; i++) {
				r[i >> 2] |= (uint)bigEndian[len - 1 - i] << ((i & 3) << 3);
			}
			return r;
		}

		public static uint[] getElementLSB(byte[] b)
		{
			uint[] r = new uint[WL];
			for (int i = 0; i < b.Length && i < WL * 4; i++) {
				r[i >> 2] |= (uint)b[i] << ((i & 3) << 3);
			}
			return r;
		}

		public uint[] getElement(uint[] a)
		{
			uint[] r = new uint[WL];
			Array.Copy(a, r, WL);
			return r;
		}

		// hash value (little-endian) to an element: its m low bits
		public uint[] getElement(byte[] hash)
		{
			uint[] r = getElementLSB(hash);
			Cut(r);
			return r;
		}

		public uint[] getElementZERO()
		{
			return new uint[WL];
		}

		public uint[] getElementONE()
		{
			uint[] r = new uint[WL];
			SumShort(r, 1);
			return r;
		}

		public void copyElement(uint[] src, uint[] dst)
		{
			Array.Copy(src, dst, WL);
		}

		private void Cut(uint[] a)
		{
			for (int i = fm; i < WL * 32; i++) {
				a[i >> 5] &= ~(1u << (i & 31));
			}
		}

		private static bool Bit(uint[] a, int i)
		{
			return ((a[i >> 5] >> (i & 31)) & 1) != 0;
		}

		public void Sum(uint[] a, uint[] b)
		{
			for (int i = 0; i < WL; i++) {
				a[i] ^= b[i];
			}
		}

		// adds c (0 or 1); the one of a normal basis is all ones
		public void SumShort(uint[] a, int c)
		{
			if ((c & 1) == 0)
				return;
			if (!onb) {
				a[0] ^= 1;
				return;
			}
			for (int i = 0; i < fm; i++) {
				a[i >> 5] ^= 1u << (i & 31);
			}
		}

		// a = a * t mod f
		private void MulT(uint[] a)
		{
			for (int i = WL - 1; i > 0; i--) {
				a[i] = (a[i] << 1) | (a[i - 1] >> 31);
			}
			a[0] <<= 1;
			// The bit shifted into t^m is replaced by 1 plus t^k, t^j and t^l; zero exponents are
			// skipped, so trinomials work too.
			if (Bit(a, fm)) {
				a[fm >> 5] ^= 1u << (fm & 31);
				a[0] ^= 1;
				foreach (int e in new int[] { fk, fj, fl }) {
					if (e != 0)
						a[e >> 5] ^= 1u << (e & 31);
				}
			}
		}

		public void Mul(uint[] a, uint[] b)
		{
			uint[] r = new uint[WL];
			if (onb) {
				OnbMul(a, b, r);
			} else {
				// Horner's rule from the top bit of a: r = r·t + a_i·b. The product is copied into
				// a only after the loop, so a and b may be the same array.
				for (int i = fm - 1; i >= 0; i--) {
					MulT(r);
					if (Bit(a, i))
						Sum(r, b);
				}
			}
			copyElement(r, a);
		}

		// in the basis g^i + g^-i (i = 1..m) a product is a cyclic product modulo g^p - 1
		private void OnbMul(uint[] a, uint[] b, uint[] r)
		{
			int n = (np + 31) >> 5;
			uint[] va = new uint[n], vb = new uint[n], vr = new uint[n];
			// Each basis bit i maps to g^pw[i] + g^(p - pw[i]) in a p-bit vector.
			for (int i = 0; i < fm; i++) {
				if (Bit(a, i)) {
					va[pw[i] >> 5] |= 1u << (pw[i] & 31);
					va[(np - pw[i]) >> 5] |= 1u << ((np - pw[i]) & 31);
				}
				if (Bit(b, i)) {
					vb[pw[i] >> 5] |= 1u << (pw[i] & 31);
					vb[(np - pw[i]) >> 5] |= 1u << ((np - pw[i]) & 31);
				}
			}
			// Rotating vb left within p bits multiplies it by g, so after k steps it is b·g^k,
			// which is added when bit k of va is set. Bit 0 of va is never set, so k starts at 1.
			for (int k = 1; k < np; k++) {
				uint c = vb[(np - 1) >> 5] >> ((np - 1) & 31) & 1;
				vb[(np - 1) >> 5] &= ~(1u << ((np - 1) & 31));
				for (int i = n - 1; i > 0; i--) {
					vb[i] = (vb[i] << 1) | (vb[i - 1] >> 31);
				}
				vb[0] = (vb[0] << 1) | c;
				if (Bit(va, k)) {
					for (int i = 0; i < n; i++) {
						vr[i] ^= vb[i];
					}
				}
			}
			for (int i = 0; i < fm; i++) {
				if (Bit(vr, pw[i]))
					r[i >> 5] |= 1u << (i & 31);
			}
		}

		// rotates the m bits of a normal-basis element by one: squaring up, root down
		private void Rotate(uint[] a, bool up)
		{
			uint[] r = new uint[WL];
			for (int i = 0; i < fm; i++) {
				// Bit i moves to i - 1, wrapping to m - 1, which doubles its exponent 2^(m-1-i);
				// that is squaring.
				int d = (i + (up ? fm - 1 : 1)) % fm;
				if (Bit(a, i))
					r[d >> 5] |= 1u << (d & 31);
			}
			copyElement(r, a);
		}

		public void Square(uint[] a)
		{
			if (onb) {
				Rotate(a, true);
				return;
			}
			uint[] r = new uint[2 * WL];
			for (int i = 0; i < fm; i++) {
				if (Bit(a, i))
					r[i >> 4] |= 1u << ((2 * i) & 31);
			}
			for (int i = 2 * fm - 2; i >= fm; i--) {
				if (Bit(r, i)) {
					int d = i - fm;
					r[i >> 5] ^= 1u << (i & 31);
					r[d >> 5] ^= 1u << (d & 31);
					foreach (int e in new int[] { fk, fj, fl }) {
						if (e != 0)
							r[(d + e) >> 5] ^= 1u << ((d + e) & 31);
					}
				}
			}
			Array.Copy(r, a, WL);
		}

		public void SquareRoot(uint[] a)
		{
			if (onb) {
				Rotate(a, false);
				return;
			}
			// Since a^(2^m) = a, squaring m - 1 times gives a^(2^(m-1)), the square root.
			for (int i = 1; i < fm; i++) {
				Square(a);
			}
		}

		// a^(2^m - 2) by Itoh-Tsujii: r = a^(2^e - 1) for growing e up to m - 1
		public void Inverse(uint[] a)
		{
			uint[] r = getElement(a);
			int e = 1, top = 31;
			while (((fm - 1) >> top) == 0) {
				top--;
			}
			// The loop keeps r = a^(2^e - 1): squaring e times and multiplying doubles e, and a
			// set bit of m - 1 adds one more. For m = 163, e runs 1, 2, 5, 10, 20, 40, 81, 162,
			// and the final square gives a^(2^m - 2).
			for (int i = top - 1; i >= 0; i--) {
				uint[] t = getElement(r);
				for (int s = 0; s < e; s++) {
					Square(t);
				}
				Mul(r, t);
				e *= 2;
				if ((((fm - 1) >> i) & 1) != 0) {
					Square(r);
					Mul(r, a);
					e++;
				}
			}
			Square(r);
			copyElement(r, a);
		}

		public void Clear(uint[] a)
		{
			Array.Clear(a, 0, a.Length);
		}

		public bool IsZero(uint[] a)
		{
			for (int i = 0; i < WL; i++) {
				if (a[i] != 0)
					return false;
			}
			return true;
		}

		public bool IsEqual(uint[] a, uint[] b)
		{
			for (int i = 0; i < WL; i++) {
				if (a[i] != b[i])
					return false;
			}
			return true;
		}

		public uint Trace(uint[] a)
		{
			uint[] t = getElement(a);
			uint[] s = getElement(a);
			for (int i = 1; i < fm; i++) {
				Square(t);
				Sum(s, t);
			}
			// The trace lies in GF(2). In polynomial basis s is 0 or 1; in the normal basis one is
			// all ones, so bit 0 decides.
			return onb ? s[0] & 1 : s[0];
		}

		// solves z^2 + u*z = w into z (m is odd: half-trace); returns the number of roots
		public int RootOfQuadraticEq(uint[] u, uint[] w, uint[] z)
		{
			uint[] c = getElement(w);
			if (IsZero(u)) {
				SquareRoot(c);
				copyElement(c, z);
				return 1;
			}
			// Setting z = u·y turns the equation into y^2 + y = w/u^2, which is solvable only when
			// the trace of the right side is 0.
			uint[] iu = getElement(u);
			Inverse(iu);
			Mul(c, iu);
			Mul(c, iu);
			if (Trace(c) != 0)
				return 0;
			uint[] h = getElement(c);
			// The half-trace sums c^(4^i) for i = 0..(m - 1)/2, which is 82 terms for m = 163. The
			// second root is z + u.
			for (int i = 0; i < (fm - 1) / 2; i++) {
				Square(c);
				Square(c);
				Sum(h, c);
			}
			Mul(h, u);
			copyElement(h, z);
			return 2;
		}

		public bool GenRandom(RandomNumberGenerator rng, uint[] a)
		{
			// A null generator leaves a unchanged. Otherwise the 72 random bytes are cut to m bits
			// and the buffer is zeroed.
			if (rng == null)
				return false;
			byte[] b = new byte[WL * 4];
			rng.GetBytes(b);
			copyElement(getElementLSB(b), a);
			Cut(a);
			Array.Clear(b, 0, b.Length);
			return true;
		}

		public int[] GetMKJL()
		{
			return new int[] { fm, fk, fj, fl };
		}

		public string ToString(uint[] a)
		{
			StringBuilder sb = new StringBuilder();
			// Gives (m + 3)/4 hex digits, most significant first: 41 for m = 163.
			for (int i = (fm + 3) / 4 - 1; i >= 0; i--) {
				sb.Append("0123456789ABCDEF"[(int)(a[i >> 3] >> ((i & 7) << 2)) & 15]);
			}
			return sb.ToString();
		}

		public byte[] toByteArray(uint[] a)
		{
			// Big-endian, (m + 7)/8 bytes: 21 for m = 163.
			int len = (fm + 7) >> 3;
			byte[] r = new byte[len];
			for (int i = 0; i < len; i++) {
				r[len - 1 - i] = (byte)(a[i >> 2] >> ((i & 3) << 3));
			}
			return r;
		}

		public bool OnField(uint[] a)
		{
			uint[] t = getElement(a);
			Cut(t);
			return IsEqual(t, a);
		}

		public bool isOnb()
		{
			return onb;
		}

		public bool PolyInTab()
		{
			for (int i = 0; i < polyTab.Length; i += 4) {
				if (polyTab[i] == fm && polyTab[i + 1] == fk && polyTab[i + 2] == fj && polyTab[i + 3] == fl)
					return true;
			}
			return false;
		}

		// t^(2^m) = t mod f: for a prime m and a polynomial with an odd number of terms,
		// f is then irreducible
		public bool PolyIsPrimitive()
		{
			uint[] t = getElementZERO();
			// The value 2 is the element t in polynomial basis, and squaring it m times gives
			// t^(2^m).
			t[0] = 2;
			uint[] x = getElement(t);
			for (int i = 0; i < fm; i++) {
				Square(x);
			}
			return IsEqual(x, t);
		}
	}
}
