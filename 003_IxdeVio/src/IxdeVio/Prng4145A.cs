using System;
using System.Security.Cryptography;

namespace IxdeVio
{
	// Псевдослучайный генератор с регистром сдвига с обратной связью и выделением бит
	// рекомендованный к применению документом Р 50.1.053-2005.
	public class Prng4145A : RandomNumberGenerator
	{
		// current state S[8] and constant D[8]
		private UInt32 S0;
		private UInt32 S1;
		private UInt32 D0;
		private UInt32 D1;

        // 8 subtables of a S-Box
		private UInt32[] Uz = new UInt32[128];

		// series of keys
		private UInt32[] Key = new UInt32[8];
		
		// The default constructor that fills attributes with random numbers
		public Prng4145A()
		{
			byte[] rSBox = new byte[32];
			byte[] rS8 = new byte[8];
			byte[] rD8 = new byte[8];
			RandomNumberGenerator rng = new RNGCryptoServiceProvider();
			rng.GetBytes(rSBox);
			rng.GetBytes(rS8);
			// D[8] is taken from the current tick count.
			int TC = Environment.TickCount;
			// Only bytes 0..3 come from the tick count; bytes 4..7 stay zero.
			for(int i=0; i<4; i++)
				rD8[i] = (byte)(TC >> (i << 3));

			SetSBoxKey(null, rSBox);
			Reinit(rS8,rD8);
		}
		
        // Sets D[8] from the given Seed; the key and S[8]
        // stay random.
        public Prng4145A(Int32 Seed) : this()
        {
			byte[] rD8 = new byte[8];
			for(int i=0; i<4; i++)
				rD8[i] = (byte)(Seed >> (i << 3));
            // S8 is null here, so S keeps the random value set by this().
            Reinit(null, rD8);
        }

        // Конструктор, получающий параметры при вызове
        public Prng4145A(byte[] SBox, byte[] Key, byte[] S8, byte[] D8)
		{
            SetSBoxKey(SBox, Key);
            Reinit(S8, D8);
		}

		// Destructor that clears attributes
		~Prng4145A()
		{
			Array.Clear(Key, 0, 8);
			S0 = 0;
			S1 = 0;
			D0 = 0;
			D1 = 0;
		}

        // Implants given encipherment key and S-Box into RAM
        public void SetSBoxKey(byte[] SBox, byte[] Key)
        {
			UInt32 bb;

            // Takes given S-Box or sets default, if there is no S-Box
            if (SBox == null)
                SBox = getVector("400D9F7957C1ACF28ABED466E53B28134A6334ABE5D116CCBD00F257799E882F7D11E942A7C3502C04FABB6E98D5863FD2A8E057FC13312FB5746B9E46CD098A"); // граф своп sq-rw from #Vec1

			// Sets S-Box
			for(int wi=0; wi<4; wi++)
				for(int bi=0; bi<16; bi++)
				{
					// This builds 8 tables of 16 entries. The low nibble of byte wi uses
					// Uz[32*wi..] and the high nibble uses Uz[32*wi+16..]. Each entry is already
					// rotated left by 11. Only the first 64 SBox bytes are read, and Key needs at
					// least 32.
					bb = (uint)(SBox[wi<<4|bi] & 0x0f) << wi*8;
					Uz[wi<<5|bi] = (bb << 11) | (bb >> 21);
					// The high nibble stays in bits 4..7 of byte wi before the rotation.
					bb = (uint)(SBox[wi<<4|bi] & 0xf0) << wi*8;
					Uz[wi<<5|bi|16] = (bb << 11) | (bb >> 21);
				}
			// Takes an encipherment key
			for(int i=0; i<8; i++)
				this.Key[i] = (uint)(Key[i<<2] | (Key[i<<2|1] << 8) | (Key[i<<2|2] << 16) | (Key[i<<2|3] << 24));
        }

        // Sets starting values of S[8] and D[8]
        public void Reinit(byte[] S8, byte[] D8)
        {
            // When S8 is null, S keeps its previous value.
            if (S8 != null)
            {
                S0 = AsIntLSB(S8, 0);
                S1 = AsIntLSB(S8, 4);
            }
            // D is the encryption of D8 under the current key, so SetSBoxKey must run first. S is
            // saved and restored because EncSS works on S0 and S1.
            if (D8 != null)
            {
				UInt32 bs0 = S0;
				UInt32 bs1 = S1;
				S0 = AsIntLSB(D8, 0);
				S1 = AsIntLSB(D8, 4);
				EncSS();
				D0 = S0;
				D1 = S1;
                S0 = bs0;
                S1 = bs1;
            }
        }
		
        // Converts string of hex characters to byte array.
        // E.g. getVector("FF EE") == byte {0xff, 0xee}
        public static byte[] getVector(String v)
        {
            return Gost28147.getVector(v);
        }

        private UInt32 AsIntLSB(byte[] b, int ofs)
        {
            return (UInt32)(b[ofs] | (b[ofs+1] << 8) | (b[ofs+2] << 16) | (b[ofs+3] << 24));
        }

		// Функция шифрования/расшифрования                                 [ДТ.2. П.8, п.6.6.1]
		// принимает S[8], 8 ключей; работает для A0..A7 и результат закладывает на S[8].
		private void EncSS()
		{
			int k1;
            UInt32 tn;
            UInt32 sp1 = S0;
            // 32 этапа, к0=A0..A7, k1=A7..A0
			for(int i=0; i<32; i++)
			{
				k1 = i & 7;
				if (i >= 24) k1 = 7-k1;
				// аргументы X0, X1
				tn = S1;
				S1 = sp1;
				// СЛОЖЕНИЕ
				sp1 += Key[k1];
				// ПОДСТАНОВКА и СДВИГ
				sp1 = tn ^
					Uz[  sp1 & 15] ^
					Uz[((sp1 >>  4) &15)+ 16] ^
					Uz[((sp1 >>  8) &15)+ 32] ^
					Uz[((sp1 >> 12) &15)+ 48] ^
					Uz[((sp1 >> 16) &15)+ 64] ^
					Uz[((sp1 >> 20) &15)+ 80] ^
					Uz[((sp1 >> 24) &15)+ 96] ^
					Uz[((sp1 >> 28) &15)+112];
			}
			// The last round's swap is undone when the result is stored.
			S0 = S1;
			S1 = sp1;
		}

		// Алгоритм формирования m-битной последовательности как есть       [ДТ.2. П.7-11]
		protected uint nextbits(int bits)
		{
			uint nb = 0;
			// Each output bit costs two encryptions. Bit i goes to position i, so bits can be at
			// most 32.
			for(int i=0; i<bits; i++)
			{
				S0 ^= D0;
				S1 ^= D1;
				EncSS();
				// Младший бит и есть нужный [ДТ.2. П.9]
				nb |= (S0 & 1) << i;
				S0 ^= D0;
				S1 ^= D1;
				EncSS();
			}
			return nb;
		}

        public override void GetBytes(byte[] bytes)
        {
			for(int i=0; i<bytes.Length; i++)
				bytes[i] = (byte)nextbits(8);
        }

        public override void GetNonZeroBytes(byte[] bytes)
        {
			// Zero bytes are redrawn until a nonzero one appears.
			for(int i=0; i<bytes.Length; i++)
				do
					bytes[i] = (byte)nextbits(8);
				while(bytes[i] == 0);
        }
	}
}
