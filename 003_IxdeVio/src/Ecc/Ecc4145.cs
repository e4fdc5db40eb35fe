/*
 * Implements elliptic-curve arithmetic, key generation, shared-secret derivation and signing over
 * a binary field held in Gf, for curves y^2 + xy = x^3 + A·x^2 + B whose base point has order EcN.
 * Setup has to run in order: SetBaseField or SetStdField resets the curve, then SetCurve fixes A,
 * B and N and sizes signatures, then SetBasePoint or SetStdBasePoint sets EcP and BpPresent.
 * ScalarMul runs an x-only Montgomery ladder (Madd, Mdbl) and recovers y with Mxy, while AfSum and
 * AfDbl add affine points in place. Sign and Check share CvHash2Base, CvBase2Int and the byte
 * layout of CvInts2Sign and CvSign2Ints.
 */
using System;
using System.Security.Cryptography;

namespace IxdeVio
{
	public class Ecc4145
	{
		/// <summary>
		/// Nine bytes compared with the encoded OID body right after its tag and length bytes.
		/// </summary>
		private static byte[] namedCurveTpl = { 0x2A, 0x86, 0x24, 2, 1, 1, 1, 1, 3 };
		/// <summary>
		/// Field degrees chosen by index in an encoded OID for polynomial bases; index 0 gives 163.
		/// </summary>
		private static int[] namedDgPb = { 163, 167, 173,  179, 191, 233, 257, 307, 367, 431 };
		private static int[] namedDgOnb = { 173, 179, 191, 233,  431 };
		private BaseField Gf;
		/// <summary>
		/// Curve coefficient A, kept as 0 or 1 by SetCurve and added to field elements through
		/// SumShort.
		/// </summary>
		private int EcA;
		private uint[] EcB;
		private BigInt EcN;
		private RandomNumberGenerator Prng;
		/// <summary>
		/// Base point; read by other members only while BpPresent is true.
		/// </summary>
		internal EcPoint EcP;
		public bool BpPresent;
		public int SignSize;
		/// <summary>
		/// Bytes needed for one field element, ceil(fm/8); 163 gives 21.
		/// </summary>
		public int BaseSize;

		public Ecc4145()
		{
			Gf = new BaseField(0, 0, 0, 0);
			EcB = Gf.getElementZERO();
			EcN = BigInt.ZERO;
		}

		public Ecc4145(RandomNumberGenerator rng) : this()
		{
			Prng = rng;
		}

		/// <summary>
		/// Computes (x+y)·y + A·x^2 + x^3 + B, which is zero only when y^2 + xy = x^3 + A·x^2 + B.
		/// </summary>
		private bool PointOnCurve(EcPoint P)
		{
			uint[] tmp = Gf.getElement(P.x);
			uint[] b = Gf.getElement(P.x);
			Gf.Sum(tmp, P.y);
			Gf.Mul(tmp, P.y);
			Gf.Square(b);
			if (EcA != 0) {
				Gf.Sum(tmp, b);
			}
			Gf.Mul(b, P.x);
			Gf.Sum(tmp, b);
			Gf.Sum(tmp, EcB);
			return Gf.IsZero(tmp);
		}

		private BigInt IntGenRandom()
		{
			// Draws fewer bits than N has, so the result is below N; for a 163-bit N, 162 bits fit
			// in 21 bytes.
			int bytesLen = ((EcN.bitLength() - 1 + 7) >> 3);
			byte[] b = new byte[bytesLen];
			byte[] b2 = new byte[bytesLen + 1];

			Prng.GetBytes(b);
			// The last byte is the most significant; with 163 bits the mask is 0xFF >> 6, keeping
			// 2 bits, so 20·8 + 2 = 162.
			b[bytesLen - 1] &= (byte)(0xFF >> (bytesLen * 8 - (EcN.bitLength() - 1)));
			for (int i = 0; i < bytesLen; i++) {
				// Reverses into big-endian order behind a zero leading byte.
				b2[i+1] = b[bytesLen - 1 - i];
			}
			return new BigInt(b2);
		}

		private bool IntIsPrime(BigInt n)
		{
		   // Even numbers are rejected, and so is any number when no generator is set, since
		   // witnesses are random.
		   if (!n.testBit(0) || Prng == null) {
				return false;
		   }
		   BigInt nminusOne = n.subtract(BigInt.ONE);
		   BigInt r = nminusOne;
		   BigInt a;

		   // Splits n−1 into r·2^t with r odd.
		   int t = 0;
		   while (!r.testBit(0)) {
				r = r.shiftRight(1);
				++t;
		   }

		   // perform 50 rounds of Miller-Rabin primality test
		   for (int i = 0; i < 50; i++) {
				do {
					 a = IntGenRandom();
				} while (a.bitLength() < 2);
				// Witnesses come from IntGenRandom, so they are below 2^(bitLength(EcN)−1) and at
				// least 2.
				a = a.modPow(r, n);
				if (!a.Equals(BigInt.ONE) && !a.Equals(nminusOne)) {
					 bool restart = false;
					 // Squares up to t−1 times; reaching 1 before n−1 proves n composite.
					 for (int j = 1; j < t; ++j) {
						  a = a.modPow(BigInt.valueOf(2), n);
						  if (a.Equals(BigInt.ONE)) {
								return false;
						  }
						  if (a.Equals(nminusOne)) {
								restart = true;
								break;
						  }
					 }
					 if (!restart) {
						  return false;
					 }
				}
		   }
		   return true;
		}

		private bool VerifyMOV()
		{
			// Rejects the curve when the order of 2^m modulo N is 32 or less, checking powers 1 to
			// 32.
			int j = Gf.fm;
			BigInt X = BigInt.valueOf(2).modPow(BigInt.valueOf(j), EcN);
			BigInt Pow = BigInt.ONE;
			for (int i = 0; i < 32; i++) {
				Pow = Pow.modMul(X, EcN);
				if (Pow.Equals(BigInt.ONE)) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// A hash that maps to zero is replaced by one, so the product with R.x in Sign and Check
		/// is not forced to zero.
		/// </summary>
		private uint[] CvHash2Base(byte[] hash)
		{
			uint[] E = Gf.getElement(hash);
			if (Gf.IsZero(E)) {
				E = Gf.getElementONE();
			}
			return E;
		}

		private BigInt CvBase2Int(uint[] El)
		{
			// One spare leading byte above ceil((L−1)/8) bytes keeps eb[0] zero; L = 163 gives 22
			// bytes.
			int byteLen = ((EcN.bitLength() - 1 + 15) >> 3);
			byte[] eb = new byte[byteLen];

			for (int i = 0; i < eb.Length - 1; i++) {
				eb[eb.Length - 1 - i] = (byte)((El[i >> 2]) >> ((i & 3) * 8));
			}
			// Shift binds after the subtraction, so the mask is 0xFF >> ((byteLen−1)·8 − (L−1)),
			// cutting the element to L−1 bits and so below N.
			eb[1] &= (byte)(0xFF >> (byteLen - 1) * 8 - (EcN.bitLength() - 1));
			return new BigInt(eb);
		}

		/// <summary>
		/// Writes r and then s little-endian into two halves of SignSize bytes; bytes above each
		/// half are dropped.
		/// </summary>
		private byte[] CvInts2Sign(BigInt r, BigInt s)
		{
			byte[] sign = new byte[SignSize];
			byte[] t = r.toByteArray();
			byte[] ts = s.toByteArray();
			int w = SignSize >> 1;
			for (int i = 0; i < w; i++) {
				if (i < t.Length) {
					sign[i] = t[t.Length - 1 - i];
				}
				if (i < ts.Length) {
					sign[i + w] = ts[ts.Length - 1 - i];
				}
			}
			return sign;
		}
		/// <summary>
		/// Reverses each half back to big-endian behind a zero byte; the second loop overwrites
		/// every byte the first wrote.
		/// </summary>
		private BigInt[] CvSign2Ints(byte[] sign)
		{
			BigInt[] rs = new BigInt[2];
			int l = sign.Length >> 1;
			byte[] tmpBA = new byte[l + 1];
			for (int i = 0; i < l; i++) {
				tmpBA[i+1] = sign[l - 1 - i];
			}
			rs[0] = new BigInt(tmpBA);
			for (int i = 0; i < l; i++) {
				tmpBA[i + 1] = sign[l + l - 1 - i];
			}
			rs[1] = new BigInt(tmpBA);
			return rs;
		}

		/// <summary>
		/// Ladder addition: X, Z become x0·Z' + X1Z2·X2Z1 and (X1Z2 + X2Z1)^2, where x0 is the x of
		/// the difference of the two points.
		/// </summary>
		private void Madd(uint[] X, uint[] Z, uint[] X2, uint[] Z2, uint[] x0)
		{
			Gf.Mul(X, Z2);
			Gf.Mul(Z, X2);
			uint[] tt = Gf.getElement(Z);
			Gf.Mul(tt, X);
			Gf.Sum(Z, X);
			Gf.Square(Z);
			Gf.copyElement(x0, X);
			Gf.Mul(X, Z);
			Gf.Sum(X, tt);
		}

		/// <summary>
		/// Ladder doubling: X becomes X^4 + B·Z^4 and Z becomes X^2·Z^2; A does not appear.
		/// </summary>
		private void Mdbl(uint[] X, uint[] Z)
		{
			Gf.Square(X);
			Gf.Square(Z);
			uint[] tt = Gf.getElement(X);
			Gf.Mul(tt, Z);
			Gf.Square(X);
			Gf.Square(Z);
			Gf.Mul(Z, EcB);
			Gf.Sum(X, Z);
			Gf.copyElement(tt, Z);
		}

		/// <summary>
		/// Recovers affine x = X1/Z1 and y of the first ladder point from both ladder points and
		/// the input point (x, y), using one inversion.
		/// </summary>
		private EcPoint Mxy(uint[] X1, uint[] Z1,
				uint[] X2, uint[] Z2, uint[] x, uint[] y)
		{
			uint[] T = Gf.getElement(Z1);
			Gf.Mul(T, Z2);
			Gf.Mul(Z1, x);
			Gf.Sum(Z1, X1);
			Gf.Mul(Z2, x);
			Gf.Mul(X1, Z2);
			Gf.Sum(Z2, X2);
			Gf.Mul(Z2, Z1);
			uint[] X = Gf.getElement(x);
			Gf.Square(X);
			Gf.Sum(X, y);
			Gf.Mul(X, T);
			Gf.Sum(X, Z2);
			Gf.Mul(T, x);
			Gf.Inverse(T);
			Gf.Mul(X, T);
			Gf.Mul(X1, T);
			Gf.copyElement(x, Z1);
			Gf.Sum(Z1, X1);
			Gf.Mul(Z1, X);
			Gf.Sum(Z1, y);
			return new EcPoint(X1, Z1);
		}

		/// <summary>
		/// Scans bits fm−1 down to 0 of k; higher bits are not read. The ladder starts at (1,0),
		/// the point at infinity, and P, and each step keeps the second point equal to the first
		/// plus P.
		/// </summary>
		public EcPoint ScalarMul(BigInt k, EcPoint P1)
		{
			uint[] X1 = Gf.getElementONE();
			uint[] Z1 = Gf.getElementZERO();
			uint[] X2 = Gf.getElement(P1.x);
			uint[] Z2 = Gf.getElementONE();
			for (int i = Gf.fm - 1; i >= 0; i--) {
				if (k.testBit(i)) {
					Madd(X1, Z1, X2, Z2, P1.x);
					Mdbl(X2,Z2);
				} else {
					Madd(X2, Z2, X1, Z1, P1.x);
					Mdbl(X1,Z1);
				}
			}
			// A zero Z1 means kP is the point at infinity.
			if (Gf.IsZero(Z1)) {
				return new EcPoint();
			}
			// A zero Z2 means (k+1)P is infinity, so kP = −P, which is (x, x+y) on this curve.
			if (Gf.IsZero(Z2)) {
				EcPoint T = P1.newCopy();
				Gf.Sum(T.y, T.x);
				return T;
			}
			return Mxy(X1,Z1, X2,Z2, P1.x, P1.y);
		}

		/// <summary>
		/// Affine doubling in place: λ = x + y/x, new x = λ^2 + λ + A, new y = λ(x + new x) + new x
		/// + y.
		/// </summary>
		private void AfDbl(EcPoint P)
		{
			uint[] t = Gf.getElement(P.x);
			Gf.Inverse(t);
			Gf.Mul(t, P.y);
			Gf.Sum(t, P.x);
			uint[] s = Gf.getElement(t);
			Gf.Square(s);
			Gf.Sum(s, t);
			Gf.SumShort(s, EcA);
			Gf.Sum(P.x, s);
			Gf.Mul(P.x, t);
			Gf.Sum(P.x, s);
			Gf.Sum(P.y, P.x);
			Gf.copyElement(s, P.x);
		}

		/// <summary>
		/// Sets P to P + Q in place; Q is left unchanged.
		/// </summary>
		public void AfSum(EcPoint P, EcPoint Q)
		{
			uint[] t;

			if (P.isInfinity()) {
				P.update(Q.x, Q.y);
				return;
			}
			if (Q.isInfinity()) {
				return;
			}
			// Equal x with different y means Q = −P, and both coordinates of P are cleared to
			// zero.
			if (Gf.IsEqual(P.x, Q.x)) {
				if (Gf.IsEqual(P.y, Q.y)) {
					AfDbl(P);
				}
				else {
					Gf.Clear(P.x);
					Gf.Clear(P.y); 
				}
				return;
			}
			// λ = (y1+y2)/(x1+x2); new x = λ^2 + λ + x1 + x2 + A; new y = λ(x1 + new x) + new x +
			// y1.
			t = Gf.getElement(P.x);
			Gf.Sum(t, Q.x);
			Gf.Inverse(t);
			uint[] s = Gf.getElement(P.y);
			Gf.Sum(s, Q.y);
			Gf.Mul(s, t);
			Gf.copyElement(s, t);
			Gf.Square(t);
			Gf.Sum(t, s);
			Gf.Sum(t, P.x);
			Gf.Sum(t, Q.x);
			Gf.SumShort(t, EcA);
			Gf.Sum(P.x, t);
			Gf.Mul(P.x, s);
			Gf.Sum(P.x, t);
			Gf.Sum(P.y, P.x);
			Gf.copyElement(t, P.x);
		}

		/// <summary>
		/// j and l are both zero or both nonzero, j needs a nonzero k, and k == 0 selects the table
		/// of normal-basis degrees.
		/// </summary>
		public bool SetBaseField(int m, int k, int j, int l)
		{
			if ((j == 0 && l != 0) || (j != 0 && l == 0))
				return false;
			if (k == 0 && j != 0)
				return false;
			if (!BaseField.DegreeInTab(m, k == 0))
				return false;
			if (k < 0 || k >= m || j < 0 || j >= m || l < 0 || l >= m)
				return false;
			Gf = new BaseField(m, k, j, l);
			EcN = BigInt.ZERO;
			BpPresent = false;
			SignSize = 0;
			BaseSize = (Gf.fm + 7) >> 3;
			return true;
		}
		public bool SetStdField(int m, bool onb)
		{
			if (!BaseField.DegreeInTab(m, onb))
				return false;
			Gf = new BaseField(m, onb);
			EcN = BigInt.ZERO;
			BpPresent = false;
			SignSize = 0;
			BaseSize = (Gf.fm + 7) >> 3;
			return true;
		}
		public int[] GetBaseField()
		{
			return Gf.GetMKJL();
		}
		public uint[] getElement(string aEl)
		{
			return BaseField.getElement(aEl);
		}
		public uint[] getElement(byte[] b)
		{
			return Gf.getElement(b);
		}
		public string ToString(uint[] El)
		{
			return Gf.ToString(El);
		}

		public string ToString(BigInt N)
		{
			return N.ToString();
		}
		public byte[] toByteArray(uint[] El)
		{
			return Gf.toByteArray(El);
		}
		public byte[] toByteArray(BigInt N)
		{
			return N.toByteArray();
		}
		public uint[] fromByteArrayEl(byte[] b)
		{
			return BaseField.getElement(b, b.Length);
		}
		public uint[] fromByteArrayLsbEl(byte[] b)
		{
			return BaseField.getElementLSB(b);
		}

		/// <summary>
		/// Requires a field first; B must be a nonzero field element and N odd, positive and no
		/// longer than m bits.
		/// </summary>
		public bool SetCurve(int A, uint[] B, BigInt N)
		{
			if (Gf.fm == 0)
				return false;
			if (A != 0 && A != 1)
				return false;
			if (!Gf.OnField(B))
				return false;
			if (Gf.IsZero(B) || !N.testBit(0))
				return false;
			if (N.signum() != 1 || N.bitLength() > Gf.fm)
				return false;
			EcA = A;
			EcB = Gf.getElement(B);
			EcN = N;
			BpPresent = false;
			// Two halves of ceil(L/8) bytes; a 163-bit N gives 42 bytes.
			SignSize = ((EcN.bitLength() + 7) >> 3) * 2;
			return true;
		}

		public bool SetStdCurve(int m, bool onb)
		{
			if (!SetStdField(m, onb))
				return false;
			object[] curve = StdCurves.GetStandardCurve(m, onb);
			if (curve == null)
				return false;
			return SetCurve((int)curve[0], (uint[])curve[1], (BigInt)curve[2]);
		}

		public object[] GetCurve()
		{
			object[] res = new object[3];
			res[0] = EcA;
			res[1] = EcB.Clone();
			res[2] = EcN;
			return res;
		}

		public bool SetBasePoint(EcPoint P)
		{
			if (EcN.signum() == 0)
				return false;
			if (!Gf.OnField(P.x) || !Gf.OnField(P.y))
				return false;
			if (Gf.IsZero(P.x))
				return false;
			EcP = P.newCopy();
			BpPresent = true;
			return true;
		}

		public bool SetStdBasePoint()
		{
			if (EcN.signum() == 0)
				return false;
			EcP = StdCurves.GetStandardBasePoint(Gf.fm, Gf.isOnb());
			if (EcP == null)
				return false;
			BpPresent = true;
			return true;
		}

		public EcPoint GetBasePoint()
		{
			if (!BpPresent)
				return null;
			return new EcPoint(EcP.x, EcP.y);
		}

		/// <summary>
		/// Expects tag 0x06 at oidPos followed by a length byte and the nine template bytes.
		/// </summary>
		public bool SetStdParamsByEncodedOid(byte[] oid, int oidPos)
		{
			if (oid.Length < oidPos + 12 || oid[oidPos] != 0x06)
				return false;
			int i;
			for (i = 0; i < 9; i++) {
				if (namedCurveTpl[i] != oid[oidPos + 2 + i])
					return false;
			}
			// A 0x06 here moves the later fields one byte further on.
			if (oid[oidPos + 11] == 0x06)
				oidPos++;
			if (oid.Length < oidPos + 15)
				return false;
			if (oid[oidPos + 12] > 2 || oid[oidPos + 13] != 0x02)
				return false;
			bool onb;
			int m;
			// A value of 2 selects the normal-basis table with indexes 0–4; 0 or 1 selects the
			// polynomial table with indexes 0–9.
			onb = (oid[oidPos + 12] == 2);
			if (onb) {
				if (oid[oidPos + 14] > 4)
					return false;
				m = namedDgOnb[(int)oid[oidPos + 14]];
			} else {
				if (oid[oidPos + 14] > 9)
					return false;
				m = namedDgPb[(int)oid[oidPos + 14]];
			}
			if (!SetStdCurve(m, onb))
				return false;
			return SetStdBasePoint();
		}

		/// <summary>
		/// Tries up to 665 random x, computes x^3 + A·x^2 + B, and keeps the first solution whose
		/// point passes VerifyPublicKey, that is, lies on the curve with N·P = infinity; returns
		/// null on exhaustion or generator failure.
		/// </summary>
		public EcPoint GenerateBasePoint()
		{
			int q, j = 0;
			uint[] a4 = Gf.getElementZERO();
			uint[] a6 = Gf.getElementZERO();
			EcPoint p;
			if (EcN.signum() == 0)
				return null;
			do {
				if (++j > 665)
					return null;
				if (!Gf.GenRandom(Prng, a4)) {
					return null;
				}
				uint[] t = Gf.getElement(a4);
				Gf.Square(t);
				uint[] r = Gf.getElement(t);
				Gf.Mul(r, a4);
				if (EcA != 0) {
					Gf.Sum(r, t);
				}
				Gf.Sum(r, EcB);
				q = Gf.RootOfQuadraticEq(a4, r, a6);
				if (q != 0) {
					p = new EcPoint(a4, a6);
					if (VerifyPublicKey(p))
						break;
				}
			} while (true);
			return p;
		}

		/// <summary>
		/// Compresses a point to x with its low bit replaced by Tr(y/x); zero x or an unset field
		/// gives the zero element.
		/// </summary>
		public uint[] ShrinkPoint(EcPoint P)
		{
			uint[] r = Gf.getElementZERO();
			if (Gf.fm == 0 || Gf.IsZero(P.x))
				return r;
			Gf.copyElement(P.x, r);
			Gf.Inverse(r);
			Gf.Mul(r, P.y);
			uint y1 = Gf.Trace(r);
			Gf.copyElement(P.x, r);
			r[0] = (r[0] & 0xFFFFFFFE) | y1;
			return r;
		}

		/// <summary>
		/// Clears the stored bit and sets the low bit again whenever the trace of x then differs
		/// from A.
		/// </summary>
		public EcPoint ExpandPoint(uint[] sk)
		{
			EcPoint ret = new EcPoint();
			uint[] roo;
			uint y1;

			if (EcN.signum() == 0)
				return ret;
			// With x = 0 the curve gives y^2 = B, so y is the square root of B.
			if (Gf.IsZero(sk)) {
				Gf.copyElement(EcB, ret.y);
				Gf.SquareRoot(ret.y);
				return ret;
			}
			Gf.copyElement(sk, ret.x);
			y1 = (ret.x[0] & 1);
			ret.x[0] &= 0xFFFFFFFE;
			if (Gf.Trace(ret.x) != EcA) {
				ret.x[0] |= 1;
			}

			// Solves z^2 + z = x + A + B/x^2; y = x·z then satisfies y^2 + xy = x^2(z^2 + z) = x^3
			// + A·x^2 + B.
			roo = Gf.getElement(ret.x);
			uint[] bet = Gf.getElementONE();
			Gf.Inverse(roo);
			Gf.Square(roo);
			Gf.Mul(roo, EcB);
			Gf.Sum(roo, ret.x);
			Gf.SumShort(roo, EcA);
			Gf.RootOfQuadraticEq(bet, roo, ret.y);
			// Adding 1 gives the other root z + 1, chosen to match the stored trace bit.
			if (Gf.Trace(ret.y) != y1) {
				Gf.SumShort(ret.y, 1);
			}
			Gf.Mul(ret.y, ret.x);
			return ret;
		}

		public bool VerifyPublicKeyPartial(EcPoint Q)
		{
			if (EcN.signum() == 0)
				return false;
			if (!Gf.OnField(Q.x) || !Gf.OnField(Q.y))
				return false;
			if (Q.isInfinity())
				return false;
			if (!PointOnCurve(Q))
				return false;
			return true;
		}

		public bool VerifyPublicKey(EcPoint Q)
		{
			if (!VerifyPublicKeyPartial(Q))
				return false;
			return ScalarMul(EcN, Q).isInfinity();
		}

		/// <summary>
		/// Flag 1 checks the field, flag 2 the order N, flag 4 the base point; the flags combine.
		/// </summary>
		public bool VerifyParams(int flags)
		{
			if ((flags & 1) != 0) {
				if (Gf.fm == 0)
					return false;
				if (!Gf.isOnb() && !Gf.PolyInTab() && !Gf.PolyIsPrimitive())
					return false;
			}
			if ((flags & 2) != 0) {
				if (EcN.signum() == 0)
					return false;
				if (!IntIsPrime(EcN))
					return false;
				if (Gf.fm >= 316) {
					if (EcN.bitLength() <= (Gf.fm >> 1) + 3) {
						BigInt V = new BigInt("5A827999FCEF32422CBEC4D9BAA55F4F" +
									"8EB7B05D449DD426768BD642C199CC8B", 16);
						// The subtraction binds first, so the shift is (509 − fm) >> 1 before
						// adding 1 and multiplying by 4.
						V = V.shiftRight(509 - Gf.fm >> 1)
							.adds(BigInt.ONE).multiply(BigInt.valueOf(4));
						if (EcN.compareTo(V) < 0)
							return false;
					}
				} else if (EcN.bitLength() <= 160)
					return false;
				if (!VerifyMOV())
					return false;
			}
			if ((flags & 4) != 0) {
				if (!BpPresent)
					return false;
				if (!VerifyPublicKey(EcP))
					return false;
			}
			return true;
		}

		public BigInt GeneratePrivateKey()
		{
			if (!BpPresent || Prng == null)
				return null;
			BigInt d;
			do {
				d = IntGenRandom();
			} while (d.signum() == 0);
			return d;
		}
		public EcPoint CalcPublicKey(BigInt d)
		{
			if (!BpPresent)
				return null;
			EcPoint Q = ScalarMul(d, EcP);
			Gf.Sum(Q.y, Q.x);
			return Q;
		}

		/// <summary>
		/// Approximates 2^m/N from the top 16 bits of N and doubles T once per halving while above
		/// 1, so a quotient of 4 gives 4R.
		/// </summary>
		private EcPoint mulByCofactor(EcPoint R)
		{
			int i, w;
			byte[] rr = EcN.toByteArray();
			Array.Reverse(rr);
			byte[] tmpRR = new byte[64];
			Array.Copy(rr, 0, tmpRR, 0, rr.Length);
			// For m = 163, BaseSize is 21 and w holds bytes 20 and 19 of N; an N near 2^161 gives
			// w ≈ 512 and i = 2^11, so cof = 4.
			w = tmpRR[BaseSize - 1] * 0x100 + tmpRR[BaseSize - 2];
			i = 1 << ((Gf.fm & 7) + 8);
			int cof = i / w;
			EcPoint T = R.newCopy();
			for (; cof > 1; cof >>= 1) {
				AfSum(T, T);
			}
			return T;
		}

		/// <summary>
		/// Mode 0 fully checks the peer point, mode 1 multiplies it by the cofactor then checks it
		/// partly; other values above 1 give null, negative ones take the mode 0 path.
		/// </summary>
		public byte[] DeriveSharedSecret(BigInt keyD, EcPoint keyR, int mode)
		{
			if (SignSize == 0)
				return null;
			if (mode > 1)
				return null;
			if (mode == 1) {
				keyR = mulByCofactor(keyR);
				if (!VerifyPublicKeyPartial(keyR))
					return null;
			} else if (!VerifyPublicKey(keyR))
				return null;
			// Only the x coordinate of d·R is returned, as bytes.
			EcPoint R = ScalarMul(keyD, keyR);
			byte[] t = toByteArray(R.x);
			R.Cleanup();
			return t;
		}

		/// <summary>
		/// The public key is −dP (CalcPublicKey), so s = rd + k mod N lets Check rebuild sP + rQ =
		/// kP.
		/// </summary>
		public byte[] Sign(BigInt d, byte[] hash)
		{
			if (!BpPresent || Prng == null)
				return null;
			BigInt k, r, s;
			while (true) {
				k = IntGenRandom();
				EcPoint R = ScalarMul(k, EcP);
				if (Gf.IsZero(R.x))
					continue;
				uint[] e = CvHash2Base(hash);
				Gf.Mul(e, R.x);
				r = CvBase2Int(e);
				if (r.signum() == 0)
					continue;
				s = r.modMul(d, EcN).modAdd(k, EcN);
				if (s.signum() == 0)
					continue;
				break;
			}
			k = null; // clear scalar
			return CvInts2Sign(r, s);
		}

		/// <summary>
		/// Rebuilds R = sP + rQ, multiplies its x by the hashed element and accepts only when the
		/// truncated result equals r.
		/// </summary>
		public bool Check(EcPoint Q, byte[] hash, byte[] sign)
		{
			if (!BpPresent || (sign.Length & 1) != 0)
				return false;
			BigInt[] rs = CvSign2Ints(sign);
			uint[] e = CvHash2Base(hash);
			if (rs[0].signum() == 0 || rs[1].signum() == 0)
				return false;
			if (rs[0].compareTo(EcN) >= 0 || rs[1].compareTo(EcN) >= 0)
				return false;

			EcPoint R = ScalarMul(rs[1], EcP);
			AfSum(R, ScalarMul(rs[0], Q));
			Gf.Mul(e, R.x);
			return rs[0].compareTo(CvBase2Int(e)) == 0;
		}
	}
}
