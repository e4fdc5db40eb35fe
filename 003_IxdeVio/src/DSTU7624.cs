/*
 * Holds the state and the per-width round primitives of a table-driven block cipher that works on
 * 64-bit columns. The constructor fills rows, rounds and the round-key array K through
 * SetBlockLength and SetKey, and the private dispatchers choose a routine from rows alone: 2
 * columns, 4 columns, or 8 for any other value, with a static 16-column transform alongside. Each
 * transform builds every output column as the XOR of eight lookups into a table indexed 0 to 2047.
 * Each byte position j uses its own 256-entry slice starting at 256*j, and takes its byte from a
 * column whose offset grows with j. The inverse transforms use a second table and shift the other
 * way. The finalizer clears K, and Cleanup clears both K and G.
 */
using System;
using System.Security.Cryptography;

namespace IxdeVio
{
	public partial class Dstu7624
	{
		private const UInt64 p128 = 135;
		private const UInt64 p256 = 1061;
		private const UInt64 p512 = 293;

		/// <summary>
		/// The number of rounds. encryptBlockB128 loops this many times and then reads K[2*rounds]
		/// and K[2*rounds+1], so K must reach at least that far.
		/// </summary>
		private int rounds;
		/// <summary>
		/// Block width in 64-bit columns. The dispatchers treat 2 and 4 specially and send every
		/// other value to the 512-bit routines.
		/// </summary>
		private int rows;
		private bool emode;
		private bool klblEq;
		private int syncPos;
		private int delayedBytes;
		private int unpaddedBytes;
		private long gcmASize;
		private long gcmESize;
		private int maclen;
		private bool ctrFirst;

		/// <summary>
		/// Working column state for substRorMix. The 128-bit and 256-bit variants read and write
		/// only G[0..1] or G[0..3] and leave the rest untouched.
		/// </summary>
		private UInt64[] G = new UInt64[8];
		private UInt64[] K = new UInt64[152];
		/// <summary>
		/// 64 bytes is the size of the widest, 8-column block; gamma and hashState have the same
		/// size.
		/// </summary>
		private byte[] iv = new byte[64];
		private byte[] gamma = new byte[64];
		private byte[] hashState = new byte[64];
		private UInt64[,] htable = new UInt64[16, 8];


		// public surface

		public Dstu7624(int blockLength, int keyLength, byte[] key)
		{
			// A zero length skips that setup step, so an instance can be created empty and
			// configured later. The block length is always applied before the key.
			if (blockLength != 0)
				SetBlockLength(blockLength);
			if (keyLength != 0)
				SetKey(keyLength, key);
		}

		/// <summary>
		/// Clears only the round keys. It does not run after Cleanup, which suppresses finalization
		/// once it has cleared both K and G.
		/// </summary>
		~Dstu7624()
		{
			// cleanup sensitive data
			Array.Clear(K, 0, K.Length);
		}

		public void Cleanup()
		{
			// cleanup sensitive data
			Array.Clear(K, 0, K.Length);
			// G is cleared here but not in the finalizer.
			Array.Clear(G, 0, G.Length);
			// K is already zero at this point, so finalization has nothing left to do and is
			// suppressed for this instance.
			GC.SuppressFinalize(this);
		}

		#region chipher translators

		/// <summary>
		/// Ф1 Експансія ключа шифрування (розпакування) KeyExpand(Key, RoundKey)
		/// </summary>
		private void substRorMix()
		{
			// The 128-bit and 256-bit paths are instance methods that work on the field G
			// directly. The 512-bit path is a static method that is handed that same array and
			// rewrites it in place.
			if (rows == 2) substRorMixB128();
			else if (rows == 4) substRorMixB256();
			else substRorMixB512(G);
		}

		/// <summary>
		/// Ф2 Зашифрування блока Encipher(Block, T, RoundKey)
		/// </summary>
		private void encryptBlock(byte[] buf, int ofs)
		{
			// For the 128-bit path, buf must hold 16 bytes starting at ofs, and they are encrypted
			// in place.
			if (rows == 2) encryptBlockB128(buf, ofs);
			else if (rows == 4) encryptBlockB256(buf, ofs);
			else encryptBlockB512(buf, ofs);
		}

		/// <summary>
		/// Ф3 Розшифрування блока Decipher(Block, T , RoundKey)
		/// </summary>
		private void decryptBlock(byte[] buf, int ofs)
		{
			// Uses the same rows dispatch as encryptBlock, so rows must equal the value used when
			// encrypting, or a routine of a different width runs.
			if (rows == 2) decryptBlockB128(buf, ofs);
			else if (rows == 4) decryptBlockB256(buf, ofs);
			else decryptBlockB512(buf, ofs);
		}

		#endregion

		/// <summary>
		/// Output column 0 takes bytes 0–3 from G[0] and bytes 4–7 from G[1]; column 1 takes them
		/// the other way round. The upper halves therefore swap between the two columns as they
		/// pass through their table slices.
		/// </summary>
		private void substRorMixB128()
		{
			UInt64 G0 = pke_KalinaSubsMixTabX[(byte)G[0]];
			G0 ^= pke_KalinaSubsMixTabX[((byte)(G[0] >> 8)) + 256];
			G0 ^= pke_KalinaSubsMixTabX[((byte)(G[0] >> 16)) + 512];
			G0 ^= pke_KalinaSubsMixTabX[((byte)(G[0] >> 24)) + 768];
			G0 ^= pke_KalinaSubsMixTabX[((byte)(G[1] >> 32)) + 1024];
			G0 ^= pke_KalinaSubsMixTabX[((byte)(G[1] >> 40)) + 1280];
			G0 ^= pke_KalinaSubsMixTabX[((byte)(G[1] >> 48)) + 1536];
			G0 ^= pke_KalinaSubsMixTabX[(byte)(G[1] >> 56) + 1792];

			UInt64 G1 = pke_KalinaSubsMixTabX[(byte)G[1]];
			G1 ^= pke_KalinaSubsMixTabX[((byte)(G[1] >> 8)) + 256];
			G1 ^= pke_KalinaSubsMixTabX[((byte)(G[1] >> 16)) + 512];
			G1 ^= pke_KalinaSubsMixTabX[((byte)(G[1] >> 24)) + 768];
			G1 ^= pke_KalinaSubsMixTabX[((byte)(G[0] >> 32)) + 1024];
			G1 ^= pke_KalinaSubsMixTabX[((byte)(G[0] >> 40)) + 1280];
			G1 ^= pke_KalinaSubsMixTabX[((byte)(G[0] >> 48)) + 1536];
			G1 ^= pke_KalinaSubsMixTabX[(byte)(G[0] >> 56) + 1792];

			// G is written only after both locals are complete. Assigning G[0] earlier would feed
			// its new value into the computation of G1.
			G[0] = G0;
			G[1] = G1;
		}

		/// <summary>
		/// Byte pair k (bytes 2k and 2k+1) of output column i comes from input column (i − k) mod
		/// 4, so G[0] draws its pairs from G0, G3, G2 and G1. For example, bytes 4–5 of G[2] come
		/// from G0, since (2 − 2) mod 4 = 0.
		/// </summary>
		private void substRorMixB256()
		{
			// v2.7.3 rewrote with local variables to get rid of bounds checks and speed it up
			UInt64 G0 = G[0];
			// Besides speed, the locals preserve the original columns. G[0] is overwritten first,
			// and the later outputs still need its old value through G0.
			UInt64 G1 = G[1];
			UInt64 G2 = G[2];
			UInt64 G3 = G[3];
			G[0] = pke_KalinaSubsMixTabX[(byte)G0]
				^ pke_KalinaSubsMixTabX[((byte)(G0 >> 8)) + 256]
				^ pke_KalinaSubsMixTabX[((byte)(G3 >> 16)) + 512]
				^ pke_KalinaSubsMixTabX[((byte)(G3 >> 24)) + 768]
				^ pke_KalinaSubsMixTabX[((byte)(G2 >> 32)) + 1024]
				^ pke_KalinaSubsMixTabX[((byte)(G2 >> 40)) + 1280]
				^ pke_KalinaSubsMixTabX[((byte)(G1 >> 48)) + 1536]
				^ pke_KalinaSubsMixTabX[(byte)(G1 >> 56) + 1792];
			G[1] = pke_KalinaSubsMixTabX[(byte)G1]
				^ pke_KalinaSubsMixTabX[((byte)(G1 >> 8)) + 256]
				^ pke_KalinaSubsMixTabX[((byte)(G0 >> 16)) + 512]
				^ pke_KalinaSubsMixTabX[((byte)(G0 >> 24)) + 768]
				^ pke_KalinaSubsMixTabX[((byte)(G3 >> 32)) + 1024]
				^ pke_KalinaSubsMixTabX[((byte)(G3 >> 40)) + 1280]
				^ pke_KalinaSubsMixTabX[((byte)(G2 >> 48)) + 1536]
				^ pke_KalinaSubsMixTabX[(byte)(G2 >> 56) + 1792];
			G[2] = pke_KalinaSubsMixTabX[(byte)G2]
				^ pke_KalinaSubsMixTabX[((byte)(G2 >> 8)) + 256]
				^ pke_KalinaSubsMixTabX[((byte)(G1 >> 16)) + 512]
				^ pke_KalinaSubsMixTabX[((byte)(G1 >> 24)) + 768]
				^ pke_KalinaSubsMixTabX[((byte)(G0 >> 32)) + 1024]
				^ pke_KalinaSubsMixTabX[((byte)(G0 >> 40)) + 1280]
				^ pke_KalinaSubsMixTabX[((byte)(G3 >> 48)) + 1536]
				^ pke_KalinaSubsMixTabX[(byte)(G3 >> 56) + 1792];
			G[3] = pke_KalinaSubsMixTabX[(byte)G3]
				^ pke_KalinaSubsMixTabX[((byte)(G3 >> 8)) + 256]
				^ pke_KalinaSubsMixTabX[((byte)(G2 >> 16)) + 512]
				^ pke_KalinaSubsMixTabX[((byte)(G2 >> 24)) + 768]
				^ pke_KalinaSubsMixTabX[((byte)(G1 >> 32)) + 1024]
				^ pke_KalinaSubsMixTabX[((byte)(G1 >> 40)) + 1280]
				^ pke_KalinaSubsMixTabX[((byte)(G0 >> 48)) + 1536]
				^ pke_KalinaSubsMixTabX[(byte)(G0 >> 56) + 1792];
		}

		/// <summary>
		/// G must hold at least 8 words. Buffer.BlockCopy copies raw memory, so on a little-endian
		/// host gb[8*c + j] is byte j of column c, the same byte the shift-based variants extract
		/// as (byte)(G[c] &gt;&gt; 8*j). Byte j of output column i comes from column (i − j) mod 8.
		/// For example, byte 2 of G[1] is gb[58], column 7, because (1 − 2) mod 8 = 7.
		/// </summary>
		internal static void substRorMixB512(UInt64[] G)
		{
			// The snapshot is taken before any write, so every output column reads the original
			// state even though G is overwritten one column at a time.
			byte[] gb = new byte[64];
			Buffer.BlockCopy(G, 0, gb, 0, 64);
			G[0] = pke_KalinaSubsMixTabX[(byte)gb[0]]
				^ pke_KalinaSubsMixTabX[256 + gb[57]]
				^ pke_KalinaSubsMixTabX[512 + gb[50]]
				^ pke_KalinaSubsMixTabX[768 + gb[43]]
				^ pke_KalinaSubsMixTabX[1024 + gb[36]]
				^ pke_KalinaSubsMixTabX[1280 + gb[29]]
				^ pke_KalinaSubsMixTabX[1536 + gb[22]]
				^ pke_KalinaSubsMixTabX[1792 + gb[15]];
			G[1] = pke_KalinaSubsMixTabX[(byte)gb[8]]
				^ pke_KalinaSubsMixTabX[256 + gb[1]]
				^ pke_KalinaSubsMixTabX[512 + gb[58]]
				^ pke_KalinaSubsMixTabX[768 + gb[51]]
				^ pke_KalinaSubsMixTabX[1024 + gb[44]]
				^ pke_KalinaSubsMixTabX[1280 + gb[37]]
				^ pke_KalinaSubsMixTabX[1536 + gb[30]]
				^ pke_KalinaSubsMixTabX[1792 + gb[23]];
			G[2] = pke_KalinaSubsMixTabX[(byte)gb[16]]
				^ pke_KalinaSubsMixTabX[256 + gb[9]]
				^ pke_KalinaSubsMixTabX[512 + gb[2]]
				^ pke_KalinaSubsMixTabX[768 + gb[59]]
				^ pke_KalinaSubsMixTabX[1024 + gb[52]]
				^ pke_KalinaSubsMixTabX[1280 + gb[45]]
				^ pke_KalinaSubsMixTabX[1536 + gb[38]]
				^ pke_KalinaSubsMixTabX[1792 + gb[31]];
			G[3] = pke_KalinaSubsMixTabX[(byte)gb[24]]
				^ pke_KalinaSubsMixTabX[256 + gb[17]]
				^ pke_KalinaSubsMixTabX[512 + gb[10]]
				^ pke_KalinaSubsMixTabX[768 + gb[3]]
				^ pke_KalinaSubsMixTabX[1024 + gb[60]]
				^ pke_KalinaSubsMixTabX[1280 + gb[53]]
				^ pke_KalinaSubsMixTabX[1536 + gb[46]]
				^ pke_KalinaSubsMixTabX[1792 + gb[39]];
			G[4] = pke_KalinaSubsMixTabX[(byte)gb[32]]
				^ pke_KalinaSubsMixTabX[256 + gb[25]]
				^ pke_KalinaSubsMixTabX[512 + gb[18]]
				^ pke_KalinaSubsMixTabX[768 + gb[11]]
				^ pke_KalinaSubsMixTabX[1024 + gb[4]]
				^ pke_KalinaSubsMixTabX[1280 + gb[61]]
				^ pke_KalinaSubsMixTabX[1536 + gb[54]]
				^ pke_KalinaSubsMixTabX[1792 + gb[47]];
			G[5] = pke_KalinaSubsMixTabX[(byte)gb[40]]
				^ pke_KalinaSubsMixTabX[256 + gb[33]]
				^ pke_KalinaSubsMixTabX[512 + gb[26]]
				^ pke_KalinaSubsMixTabX[768 + gb[19]]
				^ pke_KalinaSubsMixTabX[1024 + gb[12]]
				^ pke_KalinaSubsMixTabX[1280 + gb[5]]
				^ pke_KalinaSubsMixTabX[1536 + gb[62]]
				^ pke_KalinaSubsMixTabX[1792 + gb[55]];
			G[6] = pke_KalinaSubsMixTabX[(byte)gb[48]]
				^ pke_KalinaSubsMixTabX[256 + gb[41]]
				^ pke_KalinaSubsMixTabX[512 + gb[34]]
				^ pke_KalinaSubsMixTabX[768 + gb[27]]
				^ pke_KalinaSubsMixTabX[1024 + gb[20]]
				^ pke_KalinaSubsMixTabX[1280 + gb[13]]
				^ pke_KalinaSubsMixTabX[1536 + gb[6]]
				^ pke_KalinaSubsMixTabX[1792 + gb[63]];
			G[7] = pke_KalinaSubsMixTabX[(byte)gb[56]]
				^ pke_KalinaSubsMixTabX[256 + gb[49]]
				^ pke_KalinaSubsMixTabX[512 + gb[42]]
				^ pke_KalinaSubsMixTabX[768 + gb[35]]
				^ pke_KalinaSubsMixTabX[1024 + gb[28]]
				^ pke_KalinaSubsMixTabX[1280 + gb[21]]
				^ pke_KalinaSubsMixTabX[1536 + gb[14]]
				^ pke_KalinaSubsMixTabX[1792 + gb[7]];
		}

		/// <summary>
		/// Works on a caller-supplied array of at least 16 words. Bytes 0–6 of output column i come
		/// from column (i − j) mod 16, but byte 7 comes from column (i + 5) mod 16; for G[11], byte
		/// 7 is read from G0 since (11 + 5) mod 16 = 0. A right shift by 56 leaves only 8 bits, so
		/// the last index needs no byte cast.
		/// </summary>
		internal static void substRorMixB1024(UInt64[] G)
		{
			// v2.7.3 rewrote with local variables to get rid of bounds checks and speed it up
			UInt64 G0 = G[0];
			UInt64 G1 = G[1];
			UInt64 G2 = G[2];
			UInt64 G3 = G[3];
			UInt64 G4 = G[4];
			UInt64 G5 = G[5];
			UInt64 G6 = G[6];
			UInt64 G7 = G[7];
			UInt64 G8 = G[8];
			UInt64 G9 = G[9];
			UInt64 G10 = G[10];
			UInt64 G11 = G[11];
			UInt64 G12 = G[12];
			UInt64 G13 = G[13];
			UInt64 G14 = G[14];
			UInt64 G15 = G[15];

			G[0] = pke_KalinaSubsMixTabX[(byte)G0]
				^ pke_KalinaSubsMixTabX[256 + (byte)(G15 >> 8)]
				^ pke_KalinaSubsMixTabX[512 + (byte)(G14 >> 16)]
				^ pke_KalinaSubsMixTabX[768 + (byte)(G13 >> 24)]
				^ pke_KalinaSubsMixTabX[1024 + (byte)(G12 >> 32)]
				^ pke_KalinaSubsMixTabX[1280 + (byte)(G11 >> 40)]
				^ pke_KalinaSubsMixTabX[1536 + (byte)(G10 >> 48)]
				^ pke_KalinaSubsMixTabX[1792u + (uint)(G5 >> 56)];
			G[1] = pke_KalinaSubsMixTabX[(byte)G1]
				^ pke_KalinaSubsMixTabX[256 + (byte)(G0 >> 8)]
				^ pke_KalinaSubsMixTabX[512 + (byte)(G15 >> 16)]
				^ pke_KalinaSubsMixTabX[768 + (byte)(G14 >> 24)]
				^ pke_KalinaSubsMixTabX[1024 + (byte)(G13 >> 32)]
				^ pke_KalinaSubsMixTabX[1280 + (byte)(G12 >> 40)]
				^ pke_KalinaSubsMixTabX[1536 + (byte)(G11 >> 48)]
				^ pke_KalinaSubsMixTabX[1792u + (uint)(G6 >> 56)];
			G[2] = pke_KalinaSubsMixTabX[(byte)G2]
				^ pke_KalinaSubsMixTabX[256 + (byte)(G1 >> 8)]
				^ pke_KalinaSubsMixTabX[512 + (byte)(G0 >> 16)]
				^ pke_KalinaSubsMixTabX[768 + (byte)(G15 >> 24)]
				^ pke_KalinaSubsMixTabX[1024 + (byte)(G14 >> 32)]
				^ pke_KalinaSubsMixTabX[1280 + (byte)(G13 >> 40)]
				^ pke_KalinaSubsMixTabX[1536 + (byte)(G12 >> 48)]
				^ pke_KalinaSubsMixTabX[1792u + (uint)(G7 >> 56)];
			G[3] = pke_KalinaSubsMixTabX[(byte)G3]
				^ pke_KalinaSubsMixTabX[256 + (byte)(G2 >> 8)]
				^ pke_KalinaSubsMixTabX[512 + (byte)(G1 >> 16)]
				^ pke_KalinaSubsMixTabX[768 + (byte)(G0 >> 24)]
				^ pke_KalinaSubsMixTabX[1024 + (byte)(G15 >> 32)]
				^ pke_KalinaSubsMixTabX[1280 + (byte)(G14 >> 40)]
				^ pke_KalinaSubsMixTabX[1536 + (byte)(G13 >> 48)]
				^ pke_KalinaSubsMixTabX[1792u + (uint)(G8 >> 56)];
			G[4] = pke_KalinaSubsMixTabX[(byte)G4]
				^ pke_KalinaSubsMixTabX[256 + (byte)(G3 >> 8)]
				^ pke_KalinaSubsMixTabX[512 + (byte)(G2 >> 16)]
				^ pke_KalinaSubsMixTabX[768 + (byte)(G1 >> 24)]
				^ pke_KalinaSubsMixTabX[1024 + (byte)(G0 >> 32)]
				^ pke_KalinaSubsMixTabX[1280 + (byte)(G15 >> 40)]
				^ pke_KalinaSubsMixTabX[1536 + (byte)(G14 >> 48)]
				^ pke_KalinaSubsMixTabX[1792u + (uint)(G9 >> 56)];
			G[5] = pke_KalinaSubsMixTabX[(byte)G5]
				^ pke_KalinaSubsMixTabX[256 + (byte)(G4 >> 8)]
				^ pke_KalinaSubsMixTabX[512 + (byte)(G3 >> 16)]
				^ pke_KalinaSubsMixTabX[768 + (byte)(G2 >> 24)]
				^ pke_KalinaSubsMixTabX[1024 + (byte)(G1 >> 32)]
				^ pke_KalinaSubsMixTabX[1280 + (byte)(G0 >> 40)]
				^ pke_KalinaSubsMixTabX[1536 + (byte)(G15 >> 48)]
				^ pke_KalinaSubsMixTabX[1792u + (uint)(G10 >> 56)];
			G[6] = pke_KalinaSubsMixTabX[(byte)G6]
				^ pke_KalinaSubsMixTabX[256 + (byte)(G5 >> 8)]
				^ pke_KalinaSubsMixTabX[512 + (byte)(G4 >> 16)]
				^ pke_KalinaSubsMixTabX[768 + (byte)(G3 >> 24)]
				^ pke_KalinaSubsMixTabX[1024 + (byte)(G2 >> 32)]
				^ pke_KalinaSubsMixTabX[1280 + (byte)(G1 >> 40)]
				^ pke_KalinaSubsMixTabX[1536 + (byte)(G0 >> 48)]
				^ pke_KalinaSubsMixTabX[1792u + (uint)(G11 >> 56)];
			G[7] = pke_KalinaSubsMixTabX[(byte)G7]
				^ pke_KalinaSubsMixTabX[256 + (byte)(G6 >> 8)]
				^ pke_KalinaSubsMixTabX[512 + (byte)(G5 >> 16)]
				^ pke_KalinaSubsMixTabX[768 + (byte)(G4 >> 24)]
				^ pke_KalinaSubsMixTabX[1024 + (byte)(G3 >> 32)]
				^ pke_KalinaSubsMixTabX[1280 + (byte)(G2 >> 40)]
				^ pke_KalinaSubsMixTabX[1536 + (byte)(G1 >> 48)]
				^ pke_KalinaSubsMixTabX[1792u + (uint)(G12 >> 56)];
			G[8] = pke_KalinaSubsMixTabX[(byte)G8]
				^ pke_KalinaSubsMixTabX[256 + (byte)(G7 >> 8)]
				^ pke_KalinaSubsMixTabX[512 + (byte)(G6 >> 16)]
				^ pke_KalinaSubsMixTabX[768 + (byte)(G5 >> 24)]
				^ pke_KalinaSubsMixTabX[1024 + (byte)(G4 >> 32)]
				^ pke_KalinaSubsMixTabX[1280 + (byte)(G3 >> 40)]
				^ pke_KalinaSubsMixTabX[1536 + (byte)(G2 >> 48)]
				^ pke_KalinaSubsMixTabX[1792u + (uint)(G13 >> 56)];
			G[9] = pke_KalinaSubsMixTabX[(byte)G9]
				^ pke_KalinaSubsMixTabX[256 + (byte)(G8 >> 8)]
				^ pke_KalinaSubsMixTabX[512 + (byte)(G7 >> 16)]
				^ pke_KalinaSubsMixTabX[768 + (byte)(G6 >> 24)]
				^ pke_KalinaSubsMixTabX[1024 + (byte)(G5 >> 32)]
				^ pke_KalinaSubsMixTabX[1280 + (byte)(G4 >> 40)]
				^ pke_KalinaSubsMixTabX[1536 + (byte)(G3 >> 48)]
				^ pke_KalinaSubsMixTabX[1792u + (uint)(G14 >> 56)];
			G[10] = pke_KalinaSubsMixTabX[(byte)G10]
				^ pke_KalinaSubsMixTabX[256 + (byte)(G9 >> 8)]
				^ pke_KalinaSubsMixTabX[512 + (byte)(G8 >> 16)]
				^ pke_KalinaSubsMixTabX[768 + (byte)(G7 >> 24)]
				^ pke_KalinaSubsMixTabX[1024 + (byte)(G6 >> 32)]
				^ pke_KalinaSubsMixTabX[1280 + (byte)(G5 >> 40)]
				^ pke_KalinaSubsMixTabX[1536 + (byte)(G4 >> 48)]
				^ pke_KalinaSubsMixTabX[1792u + (uint)(G15 >> 56)];
			G[11] = pke_KalinaSubsMixTabX[(byte)G11]
				^ pke_KalinaSubsMixTabX[256 + (byte)(G10 >> 8)]
				^ pke_KalinaSubsMixTabX[512 + (byte)(G9 >> 16)]
				^ pke_KalinaSubsMixTabX[768 + (byte)(G8 >> 24)]
				^ pke_KalinaSubsMixTabX[1024 + (byte)(G7 >> 32)]
				^ pke_KalinaSubsMixTabX[1280 + (byte)(G6 >> 40)]
				^ pke_KalinaSubsMixTabX[1536 + (byte)(G5 >> 48)]
				^ pke_KalinaSubsMixTabX[1792u + (uint)(G0 >> 56)];
			G[12] = pke_KalinaSubsMixTabX[(byte)G12]
				^ pke_KalinaSubsMixTabX[256 + (byte)(G11 >> 8)]
				^ pke_KalinaSubsMixTabX[512 + (byte)(G10 >> 16)]
				^ pke_KalinaSubsMixTabX[768 + (byte)(G9 >> 24)]
				^ pke_KalinaSubsMixTabX[1024 + (byte)(G8 >> 32)]
				^ pke_KalinaSubsMixTabX[1280 + (byte)(G7 >> 40)]
				^ pke_KalinaSubsMixTabX[1536 + (byte)(G6 >> 48)]
				^ pke_KalinaSubsMixTabX[1792u + (uint)(G1 >> 56)];
			G[13] = pke_KalinaSubsMixTabX[(byte)G13]
				^ pke_KalinaSubsMixTabX[256 + (byte)(G12 >> 8)]
				^ pke_KalinaSubsMixTabX[512 + (byte)(G11 >> 16)]
				^ pke_KalinaSubsMixTabX[768 + (byte)(G10 >> 24)]
				^ pke_KalinaSubsMixTabX[1024 + (byte)(G9 >> 32)]
				^ pke_KalinaSubsMixTabX[1280 + (byte)(G8 >> 40)]
				^ pke_KalinaSubsMixTabX[1536 + (byte)(G7 >> 48)]
				^ pke_KalinaSubsMixTabX[1792u + (uint)(G2 >> 56)];
			G[14] = pke_KalinaSubsMixTabX[(byte)G14]
				^ pke_KalinaSubsMixTabX[256 + (byte)(G13 >> 8)]
				^ pke_KalinaSubsMixTabX[512 + (byte)(G12 >> 16)]
				^ pke_KalinaSubsMixTabX[768 + (byte)(G11 >> 24)]
				^ pke_KalinaSubsMixTabX[1024 + (byte)(G10 >> 32)]
				^ pke_KalinaSubsMixTabX[1280 + (byte)(G9 >> 40)]
				^ pke_KalinaSubsMixTabX[1536 + (byte)(G8 >> 48)]
				^ pke_KalinaSubsMixTabX[1792u + (uint)(G3 >> 56)];
			G[15] = pke_KalinaSubsMixTabX[(byte)G15]
				^ pke_KalinaSubsMixTabX[256 + (byte)(G14 >> 8)]
				^ pke_KalinaSubsMixTabX[512 + (byte)(G13 >> 16)]
				^ pke_KalinaSubsMixTabX[768 + (byte)(G12 >> 24)]
				^ pke_KalinaSubsMixTabX[1024 + (byte)(G11 >> 32)]
				^ pke_KalinaSubsMixTabX[1280 + (byte)(G10 >> 40)]
				^ pke_KalinaSubsMixTabX[1536 + (byte)(G9 >> 48)]
				^ pke_KalinaSubsMixTabX[1792u + (uint)(G4 >> 56)];
		}

		/// <summary>
		/// Uses the same byte routing as substRorMixB128, since swapping halves between two columns
		/// is its own inverse, but every lookup goes to pke_KalinaSubsMixTabInvX.
		/// </summary>
		private void substRorMixInvB128()
		{
			UInt64 G0 = pke_KalinaSubsMixTabInvX[(byte)G[0]];
			G0 ^= pke_KalinaSubsMixTabInvX[((byte)(G[0] >> 8)) + 256];
			G0 ^= pke_KalinaSubsMixTabInvX[((byte)(G[0] >> 16)) + 512];
			G0 ^= pke_KalinaSubsMixTabInvX[((byte)(G[0] >> 24)) + 768];
			G0 ^= pke_KalinaSubsMixTabInvX[((byte)(G[1] >> 32)) + 1024];
			G0 ^= pke_KalinaSubsMixTabInvX[((byte)(G[1] >> 40)) + 1280];
			G0 ^= pke_KalinaSubsMixTabInvX[((byte)(G[1] >> 48)) + 1536];
			G0 ^= pke_KalinaSubsMixTabInvX[(byte)(G[1] >> 56) + 1792];

			UInt64 G1 = pke_KalinaSubsMixTabInvX[(byte)G[1]];
			G1 ^= pke_KalinaSubsMixTabInvX[((byte)(G[1] >> 8)) + 256];
			G1 ^= pke_KalinaSubsMixTabInvX[((byte)(G[1] >> 16)) + 512];
			G1 ^= pke_KalinaSubsMixTabInvX[((byte)(G[1] >> 24)) + 768];
			G1 ^= pke_KalinaSubsMixTabInvX[((byte)(G[0] >> 32)) + 1024];
			G1 ^= pke_KalinaSubsMixTabInvX[((byte)(G[0] >> 40)) + 1280];
			G1 ^= pke_KalinaSubsMixTabInvX[((byte)(G[0] >> 48)) + 1536];
			G1 ^= pke_KalinaSubsMixTabInvX[(byte)(G[0] >> 56) + 1792];

			G[0] = G0;
			G[1] = G1;
		}

		/// <summary>
		/// Byte pair k of output column i comes from column (i + k) mod 4, the opposite rotation to
		/// substRorMixB256, so pairs that moved forward there move back here. For example, bytes
		/// 2–3 of G[3] come from G0, since (3 + 1) mod 4 = 0.
		/// </summary>
		private void substRorMixInvB256()
		{
			// v2.7.3 rewrote with local variables to get rid of bounds checks and speed it up
			UInt64 G0 = G[0];
			UInt64 G1 = G[1];
			UInt64 G2 = G[2];
			UInt64 G3 = G[3];
			G[0] = pke_KalinaSubsMixTabInvX[(byte)G0] ^
				pke_KalinaSubsMixTabInvX[((byte)(G0 >> 8)) + 256] ^
				pke_KalinaSubsMixTabInvX[((byte)(G1 >> 16)) + 512] ^
				pke_KalinaSubsMixTabInvX[((byte)(G1 >> 24)) + 768] ^
				pke_KalinaSubsMixTabInvX[((byte)(G2 >> 32)) + 1024] ^
				pke_KalinaSubsMixTabInvX[((byte)(G2 >> 40)) + 1280] ^
				pke_KalinaSubsMixTabInvX[((byte)(G3 >> 48)) + 1536] ^
				pke_KalinaSubsMixTabInvX[(byte)(G3 >> 56) + 1792];
			G[1] = pke_KalinaSubsMixTabInvX[(byte)G1] ^
				pke_KalinaSubsMixTabInvX[((byte)(G1 >> 8)) + 256] ^
				pke_KalinaSubsMixTabInvX[((byte)(G2 >> 16)) + 512] ^
				pke_KalinaSubsMixTabInvX[((byte)(G2 >> 24)) + 768] ^
				pke_KalinaSubsMixTabInvX[((byte)(G3 >> 32)) + 1024] ^
				pke_KalinaSubsMixTabInvX[((byte)(G3 >> 40)) + 1280] ^
				pke_KalinaSubsMixTabInvX[((byte)(G0 >> 48)) + 1536] ^
				pke_KalinaSubsMixTabInvX[(byte)(G0 >> 56) + 1792];
			G[2] = pke_KalinaSubsMixTabInvX[(byte)G2] ^
				pke_KalinaSubsMixTabInvX[((byte)(G2 >> 8)) + 256] ^
				pke_KalinaSubsMixTabInvX[((byte)(G3 >> 16)) + 512] ^
				pke_KalinaSubsMixTabInvX[((byte)(G3 >> 24)) + 768] ^
				pke_KalinaSubsMixTabInvX[((byte)(G0 >> 32)) + 1024] ^
				pke_KalinaSubsMixTabInvX[((byte)(G0 >> 40)) + 1280] ^
				pke_KalinaSubsMixTabInvX[((byte)(G1 >> 48)) + 1536] ^
				pke_KalinaSubsMixTabInvX[(byte)(G1 >> 56) + 1792];
			G[3] = pke_KalinaSubsMixTabInvX[(byte)G3] ^
				pke_KalinaSubsMixTabInvX[((byte)(G3 >> 8)) + 256] ^
				pke_KalinaSubsMixTabInvX[((byte)(G0 >> 16)) + 512] ^
				pke_KalinaSubsMixTabInvX[((byte)(G0 >> 24)) + 768] ^
				pke_KalinaSubsMixTabInvX[((byte)(G1 >> 32)) + 1024] ^
				pke_KalinaSubsMixTabInvX[((byte)(G1 >> 40)) + 1280] ^
				pke_KalinaSubsMixTabInvX[((byte)(G2 >> 48)) + 1536] ^
				pke_KalinaSubsMixTabInvX[(byte)(G2 >> 56) + 1792];
		}

		/// <summary>
		/// Byte j of output column i comes from column (i + j) &amp; 7, reversing the (i − j) mod 8
		/// routing of substRorMixB512. The &amp; 7 wraps the index, so i = 5 and j = 4 give 9 &amp;
		/// 7 = 1.
		/// </summary>
		private void substRorMixInvB512()
		{
			// Results collect in a separate array, so every lookup in the loop reads the
			// unmodified G.
			UInt64[] G1 = new UInt64[8];

			for (int i = 0; i < 8; i++)
			{
				// The (byte) cast keeps only the low 8 bits of the shifted word, so each lookup
				// stays within its 256-entry slice.
				var res = pke_KalinaSubsMixTabInvX[(byte)G[i & 7]];
				res ^= pke_KalinaSubsMixTabInvX[((byte)(G[(i + 1) & 7] >> 8)) + 256];
				res ^= pke_KalinaSubsMixTabInvX[((byte)(G[(i + 2) & 7] >> 16)) + 512];
				res ^= pke_KalinaSubsMixTabInvX[((byte)(G[(i + 3) & 7] >> 24)) + 768];
				res ^= pke_KalinaSubsMixTabInvX[((byte)(G[(i + 4) & 7] >> 32)) + 1024];
				res ^= pke_KalinaSubsMixTabInvX[((byte)(G[(i + 5) & 7] >> 40)) + 1280];
				res ^= pke_KalinaSubsMixTabInvX[((byte)(G[(i + 6) & 7] >> 48)) + 1536];
				G1[i] = res ^ pke_KalinaSubsMixTabInvX[(byte)((G[(i + 7) & 7] >> 56)) + 1792];
			}

			// The copy covers all eight words and overwrites the contents of the field G; the
			// array reference itself does not change.
			Buffer.BlockCopy(G1, 0, G, 0, 64);
		}

		/// <summary>
		/// Encrypts the 16 bytes at buf[ofs..ofs+15] in place and reads key words K[0] through
		/// K[2*rounds+1]. In effect, round 0 adds K[0] and K[1] word by word mod 2^64, and each
		/// later round i XORs K[2i] and K[2i+1]. The last step again adds a key pair mod 2^64.
		/// </summary>
		private void encryptBlockB128(byte[] buf, int ofs)
		{
			// v2.7.3 rewrote with local variables to get rid of bounds checks and speed it up
			UInt64 A1, A2; // plain working (A)
			// BitConverter reads the words in the host's byte order, while the result below is
			// written low byte first explicitly.
			UInt64 B1 = BitConverter.ToUInt64(buf, ofs);
			UInt64 B2 = BitConverter.ToUInt64(buf, ofs + 8);
			// In C#, + binds tighter than ^, so this is (B1 + K[0]) ^ K[0]. The addition wraps mod
			// 2^64 with no carry between the two words; for example, B1 = 0xFFFFFFFFFFFFFFFF plus
			// K[0] = 1 gives 0.
			A1 = B1 + K[0] ^ K[0];
			A2 = B2 + K[1] ^ K[1];
			// Each round XORs its key pair and then applies the half-swapping table transform of
			// substRorMixB128. At i = 0, this XOR cancels the one applied above and leaves B equal
			// to the block plus K mod 2^64.
			for (int i = 0; i < rounds; i++)
			{
				B1 = A1 ^ K[i * 2];
				B2 = A2 ^ K[i * 2 + 1];
				A1 = pke_KalinaSubsMixTabX[(byte)B1]
					 ^ pke_KalinaSubsMixTabX[((byte)(B1 >> 8)) + 256]
					 ^ pke_KalinaSubsMixTabX[((byte)(B1 >> 16)) + 512]
					 ^ pke_KalinaSubsMixTabX[((byte)(B1 >> 24)) + 768]
					 ^ pke_KalinaSubsMixTabX[((byte)(B2 >> 32)) + 1024]
					 ^ pke_KalinaSubsMixTabX[((byte)(B2 >> 40)) + 1280]
					 ^ pke_KalinaSubsMixTabX[((byte)(B2 >> 48)) + 1536]
					 ^ pke_KalinaSubsMixTabX[(byte)(B2 >> 56) + 1792];
				A2 = pke_KalinaSubsMixTabX[(byte)B2]
					 ^ pke_KalinaSubsMixTabX[((byte)(B2 >> 8)) + 256]
					 ^ pke_KalinaSubsMixTabX[((byte)(B2 >> 16)) + 512]
					 ^ pke_KalinaSubsMixTabX[((byte)(B2 >> 24)) + 768]
					 ^ pke_KalinaSubsMixTabX[((byte)(B1 >> 32)) + 1024]
					 ^ pke_KalinaSubsMixTabX[((byte)(B1 >> 40)) + 1280]
					 ^ pke_KalinaSubsMixTabX[((byte)(B1 >> 48)) + 1536]
					 ^ pke_KalinaSubsMixTabX[(byte)(B1 >> 56) + 1792];
			}
			// Adds the last key pair mod 2^64 after the final round, using the two words just past
			// those the loop read.
			B1 = A1 + K[rounds * 2];
			B2 = A2 + K[rounds * 2 + 1];
			// Writes the result byte by byte, low byte first, over the input block; ofs + 15 must
			// lie inside buf.
			buf[ofs] = (byte)B1;
			buf[ofs + 1] = (byte)(B1 >> 8);
			buf[ofs + 2] = (byte)(B1 >> 16);
			buf[ofs + 3] = (byte)(B1 >> 24);
			buf[ofs + 4] = (byte)(B1 >> 32);
			buf[ofs + 5] = (byte)(B1 >> 40);
			buf[ofs + 6] = (byte)(B1 >> 48);
			buf[ofs + 7] = (byte)(B1 >> 56);
			buf[ofs + 8] = (byte)B2;
			buf[ofs + 9] = (byte)(B2 >> 8);
			buf[ofs + 10] = (byte)(B2 >> 16);
			buf[ofs + 11] = (byte)(B2 >> 24);
			buf[ofs + 12] = (byte)(B2 >> 32);
			buf[ofs + 13] = (byte)(B2 >> 40);
			buf[ofs + 14] = (byte)(B2 >> 48);
			buf[ofs + 15] = (byte)(B2 >> 56);
		}
	}
}
