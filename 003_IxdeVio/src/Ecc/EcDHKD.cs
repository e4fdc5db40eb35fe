using System;

namespace IxdeVio
{
	// DSTU 4145 key agreement (1.2.804.2.1.1.1.1.3.4 / 3.5): the shared point's x, then the
	// GOST 34.311 KDF of RFC 5753 for a 256-bit GOST 28147 key wrap key
	public class EcDHKD
	{
		// keyInfo of the KDF: AlgorithmIdentifier of the GOST 28147 key wrap (1.2.804.2.1.1.1.1.1.1.5)
		private static byte[] wrapAlgId = { 0x30, 0x0F, 0x06, 0x0B, 0x2A, 0x86, 0x24, 0x02, 0x01, 0x01, 0x01, 0x01,
			0x01, 0x01, 0x05, 0x05, 0x00 };
		private Ecc4145 ecc;
		private byte[] sbox;
		private bool formatBOF;

		public EcDHKD(Ecc4145 ecc, byte[] sbox64, bool formatBOF)
		{
			this.ecc = ecc;
			this.sbox = sbox64;
			this.formatBOF = formatBOF;
		}

		public byte[] toByteArrayLsb(uint[] el)
		{
			byte[] b = ecc.toByteArray(el);
			Array.Reverse(b);
			return b;
		}

		// Sender's side: an ephemeral key pair whose x is also its compressed form;
		// returns { ephemeral private key, 32-byte key, ephemeral public point }
		public object[] DeriveKeySend(EcPoint Q)
		{
			BigInt u;
			EcPoint U;
			do {
				u = ecc.GeneratePrivateKey();
				if (u == null)
					return null;
				U = ecc.CalcPublicKey(u);
			} while (U.x[0] != ecc.ShrinkPoint(U)[0]);
			byte[] key = DeriveKeyEx(Q, u, 3, null);
			if (key == null)
				return null;
			return new object[] { u, key, U };
		}

		// mode: bit 0 - with the cofactor, bit 1 - leading zero bytes of the shared x cut off
		public byte[] DeriveKeyEx(EcPoint R, BigInt d, int mode, byte[] ukm)
		{
			byte[] z = ecc.DeriveSharedSecret(d, R, mode & 1);
			if (z == null)
				return null;
			int skip = 0;
			while ((mode & 2) != 0 && skip < z.Length - 1 && z[skip] == 0) {
				skip++;
			}
			byte[] ukmTL = ukm == null ? new byte[0] : DerTL(0x04, ukm.Length);
			byte[] ukmA0 = ukm == null ? new byte[0] : DerTL(0xA0, ukmTL.Length + ukm.Length);
			byte[] suppPriv = { 0xA2, 0x06, 0x04, 0x04, 0, 0, 1, 0 };
			int len = wrapAlgId.Length + ukmA0.Length + ukmTL.Length + (ukm == null ? 0 : ukm.Length) + suppPriv.Length;
			Gost34311 h = new Gost34311(sbox, null, formatBOF);
			h.Hash(z, skip, z.Length - skip);
			h.Hash(new byte[] { 0, 0, 0, 1 }, 4);
			foreach (byte[] b in new byte[][] { DerTL(0x30, len), wrapAlgId, ukmA0, ukmTL, ukm ?? new byte[0], suppPriv }) {
				h.Hash(b, b.Length);
			}
			Array.Clear(z, 0, z.Length);
			return h.HashEnd();
		}

		private static byte[] DerTL(int tag, int len)
		{
			if (len < 128)
				return new byte[] { (byte)tag, (byte)len };
			if (len < 256)
				return new byte[] { (byte)tag, 0x81, (byte)len };
			return new byte[] { (byte)tag, 0x82, (byte)(len >> 8), (byte)len };
		}
	}
}
