/*
 * Fills the Kalyna lookup tables in the static constructor: the four S-boxes parsed from hex,
 * their inverses, and tables that fuse each S-box with one column of the MDS matrix or of its
 * inverse. The matrix is built by rotating the row vector and inverted by Gauss-Jordan
 * elimination. Every product is taken by gfMul in GF(2^8), and gfInverse supplies the pivot
 * inverses.
 */
using System;

namespace IxdeVio
{
	public partial class Dstu7624
	{
		// S-boxes pi0..pi3 of DSTU 7624:2014 (Kupyna, DSTU 7564:2014, uses the same four)
		private static readonly string[] pke_KalinaSbox = {
			"A8435F066B756C5971DF879517F0D8096DF31DCBC94D2CAF79E097FD6F4B4539" +
			"3EDDA34FB4B69A0E1FBF15E149D293C692729E61D163FAEEF419D5AD58A4BBA1" +
			"DCF2833742E47A329CCCAB4A8F6E04272EE7E25A9616232BC265660FBCA94741" +
			"3448FCB76A88A55386F95BDB387BC31E2233242836C7B23B8E77BAF5149F0855" +
			"9B4CFE605CDA1846CD7D21B03F1B89FFEB84693A9DD7D3706740B5DE5D3091B1" +
			"781101E5006898A0C502A6742D0BA276B3BECEBDAEE98A311CECF19994AAF626" +
			"2FEFE88C3503D47FFB05C15E90203D82F7EA0A0D7EF8501AC40757B83C62E3C8" +
			"AC526410D0D9130C122951B9CFD6738D8154C0ED4E44A72A8525E6CA7C8B5680",
			"CEBBEB92EACB13C1E93AD6B2D29017F8421556B4651C8843C55C36BAF557678D" +
			"31F664589EF422AA750F02B1DF6D734D7C262EF7085D443E9F14C8AE5410D8BC" +
			"1A6B69F3BD33ABFAD19B684E169591EE4C638E5BCC3C19A181497BD96F3760CA" +
			"E72B48FD9645FC41120D79E5898CE32030DCB76C4AB53F97D4622D06A4A5835F" +
			"2ADAC9007EA255BF11D59CCF0E0A3D517D931BFEC44709860B8F9D6A07B9B098" +
			"1832714BEF3B70A0E440FFC3A9E678F98B46801E38E1B8A8E00C23761D252405" +
			"F16E94289A84E8A34F77D385E252F282507A2F7453B361AF3935DECD1F99ACAD" +
			"722CDDD087BE5EA6EC04C60334FBDB59B6C201F05AEDA766217F8A27C7C029D7",
			"93D99AB5982245FCBA6ADF029FDC51594A172BC294F4BBA362E471D4CD7016E1" +
			"493CC0D85C9BAD8553A17AC82DE0D172A62CC4E37678B7B4093B0E414CDEB290" +
			"25A5D7031100C32E92EF4E129D7DCB3510D54F9E4DA955C6D07B1897D336E648" +
			"56818F77CC9CB9E2ACB82F15A47CDA381E0B05D6146E6C7E66FDB1E560AF5E33" +
			"87C9F05D6D3F888DC7F71DE9ECED802927CF99A8500F3724283095D23E5B4083" +
			"B369571F071C8ABC20EBCE8EABEE31A273F9CA3A1AFB0DC1FEFAF26FBD96DD43" +
			"52B608F3AEBE19893226B0EA4B6484826BF579BF015F75631B233D682A65E891" +
			"F6FF1358F1470A7FC5A7E7615A0646444204A0DB398654AA8C34218BF80C7467",
			"688DCA4D734B4E2AD45226B3541E191F2203463D2D4A5383138AB7D52579F5BD" +
			"582F0D02ED519E11F23E555ED1163C66705DF34540CCE8945608CE1A3AD2E1DF" +
			"B5386E0EE5F4F986E94FD68523CF32993114AEEEC848D330A19241B118C42C71" +
			"724415FD37BE5FAA9B88D8AB899CFA60EABC620C24A6A8EC6720DB7C28DDAC5B" +
			"347E10F17B8F63A0059A437721BF2709C39FB6D729C2EBC0A48B8C1DFBFFC1B2" +
			"972EF865F67507044933E4D9B9D042C76C90008E6F5001C5DA473FCD69A2E27A" +
			"A7C6930F0A06E62B96A31CAF6A128439E7B082F7FE9D875C8135DEB4A5FC80EF" +
			"CBBB6B76BA5A7D780B95E3AD74983B36646DDCF059A94C177F91B8C9571BE061"
		};

		// row of the MDS matrix v = (01,01,05,01,08,06,07,04): M[i][k] = v[(k - i) mod 8]
		private static readonly byte[] pke_KalinaMdsRow = { 0x01, 0x01, 0x05, 0x01, 0x08, 0x06, 0x07, 0x04 };

		/// <summary>
		/// Eight blocks of 256 entries, one block per input byte position j. Each entry packs the
		/// eight output bytes that come from substituting byte x and then mixing it.
		/// </summary>
		private static readonly ulong[] pke_KalinaSubsMixTabX = new ulong[2048];
		private static readonly ulong[] pke_KalinaSubsMixTabInvX = new ulong[2048];
		/// <summary>
		/// The four inverse S-boxes back to back: entry 256*j + y holds the x with S_j(x) = y.
		/// </summary>
		private static readonly byte[] pke_KalinaSboxTabInvX = new byte[1024];
		/// <summary>
		/// Column 0 of the inverse matrix times a byte, without substitution, rotated down by one
		/// byte.
		/// </summary>
		private static readonly ulong[] pke_KalinaMixTabInv0R1 = new ulong[256];

		static Dstu7624()
		{
			byte[] sbox = new byte[1024];
			for (int j = 0; j < 4; j++)
			{
				byte[] s = Convert.FromHexString(pke_KalinaSbox[j]);
				Array.Copy(s, 0, sbox, 256 * j, 256);
				for (int x = 0; x < 256; x++)
					pke_KalinaSboxTabInvX[256 * j + s[x]] = (byte)x;
			}

			byte[,] M = new byte[8, 8];
			for (int i = 0; i < 8; i++)
				for (int k = 0; k < 8; k++)
					M[i, k] = pke_KalinaMdsRow[(k - i + 8) & 7];
			byte[,] Minv = invertMatrix(M);

			for (int j = 0; j < 8; j++)
			{
				for (int x = 0; x < 256; x++)
				{
					// Positions j and j + 4 share S-box j & 3.
					byte s = sbox[256 * (j & 3) + x];
					byte si = pke_KalinaSboxTabInvX[256 * (j & 3) + x];
					ulong t = 0, ti = 0;
					for (int i = 0; i < 8; i++)
					{
						// Byte i of the entry is M[i][j]·S(x). For j = 2 and i = 0 the factor is
						// the row value at index 2, which is 0x05.
						t |= (ulong)gfMul(M[i, j], s) << (8 * i);
						ti |= (ulong)gfMul(Minv[i, j], si) << (8 * i);
					}
					pke_KalinaSubsMixTabX[256 * j + x] = t;
					pke_KalinaSubsMixTabInvX[256 * j + x] = ti;
				}
			}

			for (int x = 0; x < 256; x++)
			{
				ulong t = 0;
				for (int i = 0; i < 8; i++)
					t |= (ulong)gfMul(Minv[i, 0], (byte)x) << (8 * i);
				// Rotating right by 8 moves byte i + 1 to byte i and byte 0 to byte 7.
				pke_KalinaMixTabInv0R1[x] = t >> 8 | t << 56;
			}
		}

		// multiplication in GF(2^8) modulo x^8 + x^4 + x^3 + x^2 + 1 (0x11D)
		private static byte gfMul(byte a, byte b)
		{
			int r = 0, x = a;
			// Shift-and-add: each set bit of b adds the current multiple of a, which is doubled
			// and reduced by 0x11D. For example, 0x80·0x02 shifts to 0x100 and reduces to 0x1D.
			for (int y = b; y != 0; y >>= 1)
			{
				if ((y & 1) != 0)
					r ^= x;
				x <<= 1;
				if ((x & 0x100) != 0)
					x ^= 0x11D;
			}
			return (byte)r;
		}

		private static byte gfInverse(byte a)
		{
			byte r = 1;
			// A nonzero a satisfies a^255 = 1, so a^254 is its inverse; zero maps to zero.
			for (int i = 0; i < 254; i++)
				r = gfMul(r, a);
			return r;
		}

		// Gauss-Jordan elimination over GF(2^8)
		private static byte[,] invertMatrix(byte[,] m)
		{
			byte[,] a = (byte[,])m.Clone();
			byte[,] r = new byte[8, 8];
			for (int i = 0; i < 8; i++)
				r[i, i] = 1;
			for (int c = 0; c < 8; c++)
			{
				int p = c;
				// M must be invertible, since a column with no nonzero entry from row c down runs
				// p past 7 and throws IndexOutOfRangeException.
				while (a[p, c] == 0)
					p++;
				for (int k = 0; k < 8; k++)
				{
					// The swap and every later row operation are applied to r as well, so r ends
					// as the inverse once a has become the identity.
					byte t = a[c, k]; a[c, k] = a[p, k]; a[p, k] = t;
					t = r[c, k]; r[c, k] = r[p, k]; r[p, k] = t;
				}
				byte inv = gfInverse(a[c, c]);
				for (int k = 0; k < 8; k++)
				{
					a[c, k] = gfMul(a[c, k], inv);
					r[c, k] = gfMul(r[c, k], inv);
				}
				for (int i = 0; i < 8; i++)
				{
					if (i == c || a[i, c] == 0)
						continue;
					byte f = a[i, c];
					for (int k = 0; k < 8; k++)
					{
						a[i, k] ^= gfMul(f, a[c, k]);
						r[i, k] ^= gfMul(f, r[c, k]);
					}
				}
			}
			return r;
		}
	}
}
