/*
 * Signs, verifies and derives shared secrets on a prime curve taken from the built-in table or set
 * piece by piece. SetBaseField and SetCurve must run before SetBasePoint, which checks G against
 * p, a and b; the key, point and signature methods all read these fields. Scalar multiples are
 * built in Jacobian coordinates by Mul and turned back into affine points by ToAffine, whose null
 * result stands for the point at infinity. Encodings use Plen bytes per coordinate.
 */
using System;
using System.Security.Cryptography;

namespace IxdeVio
{
	// ECDSA and ECDH (ANSI X9.62, SEC 1) over prime curves y^2 = x^3 + ax + b (mod p)
	public class EccX962
	{
		// named curves: encoded OID, p, a (null: p - 3), b, Gx, Gy, n (SEC 2, FIPS 186-4, RFC 5639)
		private static string[][] namedCurves = {
			new string[] { "2A8648CE3D030101", "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFFFFFFFFFFFF", null,
				"64210519E59C80E70FA7E9AB72243049FEB8DEECC146B9B1", "188DA80EB03090F67CBF20EB43A18800F4FF0AFD82FF1012",
				"07192B95FFC8DA78631011ED6B24CDD573F977A11E794811", "FFFFFFFFFFFFFFFFFFFFFFFF99DEF836146BC9B1B4D22831" },
			new string[] { "2B81040021", "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF000000000000000000000001", null,
				"B4050A850C04B3ABF54132565044B0B7D7BFD8BA270B39432355FFB4", "B70E0CBD6BB4BF7F321390B94A03C1D356C21122343280D6115C1D21",
				"BD376388B5F723FB4C22DFE6CD4375A05A07476444D5819985007E34", "FFFFFFFFFFFFFFFFFFFFFFFFFFFF16A2E0B8F03E13DD29455C5C2A3D" },
			new string[] { "2A8648CE3D030107", "FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF", null,
				"5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B", "6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296",
				"4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5", "FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551" },
			new string[] { "2B81040022", "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFFFF0000000000000000FFFFFFFF", null,
				"B3312FA7E23EE7E4988E056BE3F82D19181D9C6EFE8141120314088F5013875AC656398D8A2ED19D2A85C8EDD3EC2AEF",
				"AA87CA22BE8B05378EB1C71EF320AD746E1D3B628BA79B9859F741E082542A385502F25DBF55296C3A545E3872760AB7",
				"3617DE4A96262C6F5D9E98BF9292DC29F8F41DBD289A147CE9DA3113B5F0B8C00A60B1CE1D7E819D7A431D7C90EA0E5F",
				"FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFC7634D81F4372DDF581A0DB248B0A77AECEC196ACCC52973" },
			new string[] { "2B81040023", "1" + new string('F', 130), null,
				"051953EB9618E1C9A1F929A21A0B68540EEA2DA725B99B315F3B8B489918EF109E156193951EC7E937B1652C0BD3BB1BF073573DF883D2C34F1EF451FD46B503F00",
				"0C6858E06B70404E9CD9E3ECB662395B4429C648139053FB521F828AF606B4D3DBAA14B5E77EFE75928FE1DC127A2FFA8DE3348B3C1856A429BF97E7E31C2E5BD66",
				"11839296A789A3BC0045C8A5FB42C7D1BD998F54449579B446817AFBD17273E662C97EE72995EF42640C550B9013FAD0761353C7086A272C24088BE94769FD16650",
				"1FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFA51868783BF2F966B7FCC0148F709A5D03BB5C9B8899C47AEBB6FB71E91386409" },
			new string[] { "2B240303020801010D",
				"AADD9DB8DBE9C48B3FD4E6AE33C9FC07CB308DB3B3C9D20ED6639CCA703308717D4D9B009BC66842AECDA12AE6A380E62881FF2F2D82C68528AA6056583A48F3",
				"7830A3318B603B89E2327145AC234CC594CBDD8D3DF91610A83441CAEA9863BC2DED5D5AA8253AA10A2EF1C98B9AC8B57F1117A72BF2C7B9E7C1AC4D77FC94CA",
				"3DF91610A83441CAEA9863BC2DED5D5AA8253AA10A2EF1C98B9AC8B57F1117A72BF2C7B9E7C1AC4D77FC94CADC083E67984050B75EBAE5DD2809BD638016F723",
				"81AEE4BDD82ED9645A21322E9C4C6A9385ED9F70B5D916C1B43B62EEF4D0098EFF3B1F78E2D0D48D50D1687B93B97D5F7C6D5047406A5E688B352209BCB9F822",
				"7DDE385D566332ECC0EABFA9CF7822FDF209F70024A57B1AA000C55B881F8111B2DCDE494A5F485E5BCA4BD88A2763AED1CA2B2FA8F0540678CD1E0F3AD80892",
				"AADD9DB8DBE9C48B3FD4E6AE33C9FC07CB308DB3B3C9D20ED6639CCA70330870553E5C414CA92619418661197FAC10471DB1D381085DDADDB58796829CA90069" }
		};
		/// <summary>
		/// p, a, b and n of the curve; all stay null until the setters run.
		/// </summary>
		private BigInt EcP, EcA, EcB, EcN;
		private EcPointX962 EcG;
		private int Plen;
		/// <summary>
		/// Supplies both the private keys and the per-signature nonce used in Sign.
		/// </summary>
		private RandomNumberGenerator Prng;

		public EccX962() : this(RandomNumberGenerator.Create())
		{
		}

		public EccX962(RandomNumberGenerator rng)
		{
			Prng = rng;
		}

		// oid[ofs] is the tag of a DER OBJECT IDENTIFIER naming the curve
		public bool SetStdParamsByEncodedOid(byte[] oid, int ofs)
		{
			// Rejects a missing tag byte, a tag other than 6, or contents that run past the array;
			// only a single length byte is read.
			if (ofs + 2 > oid.Length || oid[ofs] != 6 || ofs + 2 + oid[ofs + 1] > oid.Length) {
				return false;
			}
			// OID contents without tag and length, as upper-case hex, which is the form of the
			// table's first column.
			string hex = Convert.ToHexString(oid, ofs + 2, oid[ofs + 1]);
			foreach (string[] c in namedCurves) {
				if (c[0] == hex) {
					SetBaseField(new BigInt(c[1], 16));
					// A null a column means a = p - 3. If G from the row is not on the curve,
					// false is returned with p, a, b and n already replaced.
					SetCurve(c[2] == null ? EcP.subtract(BigInt.valueOf(3)) : new BigInt(c[2], 16), new BigInt(c[3], 16), new BigInt(c[6], 16));
					return SetBasePoint(new EcPointX962(new BigInt(c[4], 16), new BigInt(c[5], 16)));
				}
			}
			// An unknown OID leaves the current parameters untouched.
			return false;
		}

		public void SetBaseField(BigInt p)
		{
			EcP = p;
			// Whole bytes needed for p, e.g. a 521-bit p gives (521 + 7) >> 3 = 66.
			Plen = (p.bitLength() + 7) >> 3;
		}

		public void SetCurve(BigInt a, BigInt b, BigInt n)
		{
			EcA = a;
			EcB = b;
			EcN = n;
		}

		public bool SetBasePoint(EcPointX962 G)
		{
			// On failure the previous base point is kept.
			if (!PointOnCurve(G)) {
				return false;
			}
			EcG = G;
			return true;
		}

		public int GetKeyLength()
		{
			// This is the bit length of the group order n, not of p.
			return EcN.bitLength();
		}

		// SEC 1 uncompressed point 04 || X || Y; null if malformed or not on the curve
		public EcPointX962 fromByteArrayEP(byte[] data, int ofs, int len)
		{
			// The length must be exactly 1 + 2 * Plen, e.g. 65 for Plen 32, so a compressed point
			// or any other prefix is rejected.
			if (len != 1 + 2 * Plen || ofs + len > data.Length || data[ofs] != 4) {
				return null;
			}
			EcPointX962 P = new EcPointX962(new BigInt(data, ofs + 1, Plen), new BigInt(data, ofs + 1 + Plen, Plen));
			return PointOnCurve(P) ? P : null;
		}

		public byte[] toByteArray(EcPointX962 P)
		{
			// The array starts zeroed, so a short coordinate gets leading zero bytes in its
			// Plen-byte slot.
			byte[] r = new byte[1 + 2 * Plen];
			r[0] = 4;
			PutElement(P.x, r, 1);
			PutElement(P.y, r, 1 + Plen);
			return r;
		}

		// d in [1, n-1]
		public BigInt GeneratePrivateKey()
		{
			int bits = EcN.bitLength();
			byte[] b = new byte[(bits + 7) >> 3];
			BigInt d;
			do {
				Prng.GetBytes(b);
				// Masks away the bits above n's length, e.g. a 521-bit n gives 66 bytes and a mask
				// of 0xFF >> 7 = 0x01. Zero or values of n and above are drawn again, so d is
				// uniform in [1, n-1].
				b[0] &= (byte)(0xFF >> (b.Length * 8 - bits));
				d = new BigInt(b);
			} while (d.signum() == 0 || d.compareTo(EcN) >= 0);
			Array.Clear(b, 0, b.Length);
			return d;
		}

		public EcPointX962 CalcPublicKey(BigInt d)
		{
			// Returns null only if d * G is the point at infinity.
			return ToAffine(Mul(EcG, d));
		}

		// DER SEQUENCE { INTEGER r, INTEGER s }
		public byte[] Sign(BigInt d, byte[] hash)
		{
			BigInt e = HashToInt(hash), r, s;
			do {
				BigInt k = GeneratePrivateKey();
				// r is the x of k * G reduced mod n, with k drawn fresh on each pass.
				r = Reduce(ToAffine(Mul(EcG, k)).x, EcN);
				// s = k^-1 (e + r d) mod n; the loop draws a new k while r or s is zero.
				s = k.modInverse(EcN).modMul(e.modAdd(r.modMul(d, EcN), EcN), EcN);
				// k is cleared on every pass, since k together with (r, s) gives d.
				k.Cleanup();
			} while (r.signum() == 0 || s.signum() == 0);
			byte[] ri = r.toDerInteger(), si = s.toDerInteger();
			// Header is 30 len for contents under 128 bytes, else 30 81 len, e.g. 70 bytes of
			// integers give h = 2 and 139 give h = 3.
			int len = ri.Length + si.Length, h = len < 128 ? 2 : 3;
			byte[] sig = new byte[h + len];
			sig[0] = 0x30;
			sig[1] = 0x81;			// long form, overwritten by the length when short
			sig[h - 1] = (byte)len;
			Array.Copy(ri, 0, sig, h, ri.Length);
			Array.Copy(si, 0, sig, h + ri.Length, si.Length);
			return sig;
		}

		public bool Check(EcPointX962 Q, byte[] hash, byte[] sig)
		{
			// A second byte of 0x81 marks the long length form, so the integers start at 3,
			// otherwise at 2; that one length byte must equal the remaining byte count.
			int pos = (sig.Length > 2 && sig[1] == 0x81) ? 3 : 2;
			if (sig.Length < pos || sig[0] != 0x30 || sig[pos - 1] != sig.Length - pos) {
				return false;
			}
			// A bad first INTEGER sets pos to the end, so the second call returns null as well and
			// the null test on s covers both.
			BigInt r = DerInteger(sig, ref pos), s = DerInteger(sig, ref pos);
			// Both values must lie in [1, n-1], and nothing may follow the second integer.
			if ((object)s == null || pos != sig.Length || r.signum() == 0 || r.compareTo(EcN) >= 0
				|| s.signum() == 0 || s.compareTo(EcN) >= 0) {
				return false;
			}
			BigInt w = s.modInverse(EcN);
			// With w = s^-1, X = (e w) G + (r w) Q mod n; a sum at infinity gives null and the
			// check fails.
			EcPointX962 X = ToAffine(Add(Mul(EcG, HashToInt(hash).modMul(w, EcN)), Mul(Q, r.modMul(w, EcN))));
			return (object)X != null && Reduce(X.x, EcN).Equals(r);
		}

		// X coordinate of d * Q; the curves here have cofactor 1, so cofactor mode gives the same secret
		public byte[] DeriveSharedSecret(BigInt d, EcPointX962 Q, int cofactor)
		{
			if (!PointOnCurve(Q)) {
				return null;
			}
			// null means d * Q is the point at infinity, e.g. when d is a multiple of Q's order.
			EcPointX962 Z = ToAffine(Mul(Q, d));
			if ((object)Z == null) {
				return null;
			}
			// x is right-aligned in Plen bytes, so leading zero bytes are kept.
			byte[] r = new byte[Plen];
			PutElement(Z.x, r, 0);
			return r;
		}

		private bool PointOnCurve(EcPointX962 P)
		{
			// The field helpers expect reduced operands, so coordinates of p or more are refused
			// here.
			if (P.x.compareTo(EcP) >= 0 || P.y.compareTo(EcP) >= 0) {
				return false;
			}
			// Evaluates x^3 + a x + b as (x^2 + a) x + b and compares it with y^2, all mod p.
			BigInt r = FM(FA(FM(P.x, P.x), EcA), P.x);
			return FA(r, EcB).Equals(FM(P.y, P.y));
		}

		private void PutElement(BigInt v, byte[] to, int ofs)
		{
			byte[] b = v.toByteArray();
			// Only the last min(length, Plen) bytes are copied, right-aligned, e.g. 33 bytes into
			// Plen 32 drop the first byte.
			int n = Math.Min(b.Length, Plen);
			Array.Copy(b, b.Length - n, to, ofs + Plen - n, n);
		}

		// leftmost bits of the hash, as many as n has, reduced mod n
		private BigInt HashToInt(byte[] hash)
		{
			BigInt e = new BigInt(hash);
			// For a 64-byte hash and a 256-bit n, cut = 512 - 256 = 256 bits are shifted away; a
			// shorter hash is used whole.
			int cut = hash.Length * 8 - EcN.bitLength();
			if (cut > 0) {
				e = e.shiftRight(cut);
			}
			return e.mod(EcN);
		}

		private static BigInt Reduce(BigInt v, BigInt m)
		{
			// v minus m times the quotient, e.g. 17 and 5 give 17 - 3 * 5 = 2.
			return v.subtract(v.divide(m).multiply(m));
		}

		private static BigInt DerInteger(byte[] b, ref int pos)
		{
			// Accepts a short-form INTEGER of at most 72 content bytes. On error pos jumps to the
			// end, so a later call fails too and the caller's position check fails.
			if (pos + 2 > b.Length || b[pos] != 2 || b[pos + 1] > 72 || pos + 2 + b[pos + 1] > b.Length) {
				pos = b.Length;
				return null;
			}
			BigInt v = new BigInt(b, pos + 2, b[pos + 1]);
			pos += 2 + b[pos + 1];
			return v;
		}

		// field arithmetic mod p on reduced operands
		private BigInt FM(BigInt a, BigInt b)
		{
			return a.modMul(b, EcP);
		}

		private BigInt FA(BigInt a, BigInt b)
		{
			return a.modAdd(b, EcP);
		}

		private BigInt FS(BigInt a, BigInt b)
		{
			// Uses a.adds(EcP) in place of a when a < b, keeping the difference in range, e.g. p =
			// 7, a = 2, b = 5 gives 4.
			return (a.compareTo(b) >= 0 ? a : a.adds(EcP)).subtract(b);
		}

		// points in Jacobian coordinates {X, Y, Z} = (X / Z^2, Y / Z^3); Z = 0 is the point at infinity
		private static BigInt[] Infinity()
		{
			// Only Z = 0 is tested; X = Y = 1 just fill the slots.
			return new BigInt[] { BigInt.ONE, BigInt.ONE, BigInt.ZERO };
		}

		private BigInt[] Double(BigInt[] P)
		{
			// Infinity, and a point with y = 0, which has order 2, both double to infinity.
			if (P[2].signum() == 0 || P[1].signum() == 0) {
				return Infinity();
			}
			BigInt y2 = FM(P[1], P[1]), z2 = FM(P[2], P[2]), x2 = FM(P[0], P[0]);
			// S = 4 X Y^2 and M = 3 X^2 + a Z^4, valid for any a.
			BigInt s = FM(P[0], y2);
			s = FA(s, s);
			s = FA(s, s);
			BigInt m = FA(FA(FA(x2, x2), x2), FM(EcA, FM(z2, z2)));
			BigInt x3 = FS(FM(m, m), FA(s, s));
			// 8 Y^4 is made by three doublings of Y^4.
			BigInt y8 = FM(y2, y2);
			y8 = FA(y8, y8);
			y8 = FA(y8, y8);
			y8 = FA(y8, y8);
			BigInt z3 = FM(P[1], P[2]);
			// Y3 = M (S - X3) - 8 Y^4 and Z3 = 2 Y Z.
			return new BigInt[] { x3, FS(FM(m, FS(s, x3)), y8), FA(z3, z3) };
		}

		private BigInt[] Add(BigInt[] P, BigInt[] Q)
		{
			// Infinity is the identity; the other operand's array is returned itself.
			if (P[2].signum() == 0) {
				return Q;
			}
			if (Q[2].signum() == 0) {
				return P;
			}
			BigInt pz2 = FM(P[2], P[2]), qz2 = FM(Q[2], Q[2]);
			BigInt u1 = FM(P[0], qz2), s1 = FM(P[1], FM(qz2, Q[2]));
			// U1 = X1 Z2^2, S1 = Y1 Z2^3, H = X2 Z1^2 - U1, R = Y2 Z1^3 - S1.
			BigInt h = FS(FM(Q[0], pz2), u1), r = FS(FM(Q[1], FM(pz2, P[2])), s1);
			// Equal x: the same point (R = 0) is doubled, otherwise the points are inverses and
			// sum to infinity.
			if (h.signum() == 0) {
				return r.signum() == 0 ? Double(P) : Infinity();
			}
			BigInt h2 = FM(h, h), h3 = FM(h2, h), u1h2 = FM(u1, h2);
			// X3 = R^2 - H^3 - 2 U1 H^2, then Y3 = R (U1 H^2 - X3) - S1 H^3 and Z3 = H Z1 Z2.
			BigInt x3 = FS(FS(FM(r, r), h3), FA(u1h2, u1h2));
			return new BigInt[] { x3, FS(FM(r, FS(u1h2, x3)), FM(s1, h3)), FM(FM(h, P[2]), Q[2]) };
		}

		// k * P, Montgomery ladder
		private BigInt[] Mul(EcPointX962 P, BigInt k)
		{
			// R1 stays R0 + P after every step, e.g. k = 5 (101) takes R0 through P, 2P, 5P. For k
			// = 0 the loop does not run and infinity is returned.
			BigInt[] R0 = Infinity(), R1 = { P.x, P.y, BigInt.ONE };
			for (int i = k.bitLength() - 1; i >= 0; i--) {
				if (k.testBit(i)) {
					R0 = Add(R0, R1);
					R1 = Double(R1);
				} else {
					R1 = Add(R0, R1);
					R0 = Double(R0);
				}
			}
			return R0;
		}

		private EcPointX962 ToAffine(BigInt[] P)
		{
			if (P[2].signum() == 0) {
				return null;
			}
			// x = X / Z^2 and y = Y / Z^3, using one modular inverse of Z.
			BigInt zi = P[2].modInverse(EcP), zi2 = FM(zi, zi);
			return new EcPointX962(FM(P[0], zi2), FM(P[1], FM(zi2, zi)));
		}
	}
}
