/*
 * Wraps a Dstu7624 cipher object in two roles. As a MessageDigestAlg it computes a CMAC over the
 * data fed through update. As a random generator it is seeded from the system generator or from
 * caller material, and can be reseeded with extra input. A third class makes a
 * CryptoAlgorithmFactory usable as a RandomNumberGenerator by forwarding GetBytes.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using IxdeVio;

namespace BridaVia
{
namespace Algorithms
{
	internal class MacingDstu7624CMAC : MessageDigestAlg {
		private IxdeVio.Dstu7624 strategy;
		public MacingDstu7624CMAC(int blkLen, byte[] param, byte[] keyOctets, int keyLen)
		{
			strategy = new IxdeVio.Dstu7624(blkLen, keyLen, keyOctets);
		}
		public override string getOid()
		{
			// The OID's last digit is keySize/32 + 1, plus 2 when the key and block sizes differ,
			// turned into a character by adding 48 ('0'). For key size 128 and block size 128 this
			// gives 5, so the OID ends in ".5".
			int keyFlag = strategy.GetKeySize() / 32 + 1;
			if (strategy.GetKeySize() != strategy.GetBlockSize())
			{
				keyFlag = keyFlag + 2;
			}
			return ("1.2.804.2.1.1.1.1.1.3.4." + (char)(48 + keyFlag));
		}
		public override byte[] getParams()
		{
			return null;
		}
		public override int getBlockSize()
		{
			return strategy.GetBlockSize();
		}
		public override void update(byte[] data, int ofs, int len)
		{
			strategy.UpdateMAC(data, ofs, len);

		}
		public override void update(byte[] data)
		{
			strategy.UpdateMAC(data, 0, data.Length);
		}
		public override byte[] getDigest()
		{
			// The buffer is GetBlockSize() bytes long, while GetMAC takes its length in bits, so a
			// 32-byte block gives a 256-bit MAC. SetIV(null, 0) runs only after the MAC has been
			// copied out.
			byte[] digest = new byte[strategy.GetBlockSize()];
			strategy.GetMAC(digest, 0, digest.Length * 8);
			strategy.SetIV(null, 0);
			return digest;
		}
	}
	internal class PrngX917with7624 : System.Security.Cryptography.RandomNumberGenerator {
		private IxdeVio.Dstu7624 alg;
		/// <summary>
		/// Passed as the last argument of every GeneratePRNG call in GetBytes. Both constructors
		/// replace zero with 1.
		/// </summary>
		private int bpb;
		public PrngX917with7624(int blkLen, int keyLen, int bpb)
		{
			if (bpb == 0) bpb = 1;
			this.bpb = bpb;
			byte[] K = new byte[keyLen / 8];
			byte[] S = new byte[blkLen / 8];
			byte[] D = new byte[16];
			// The key, the state and the 16-byte D block come from the system generator. The first
			// four bytes of D are then overwritten with Environment.TickCount, and all three
			// buffers are zeroed once InitPRNG has used them.
			RandomNumberGenerator rng = new RNGCryptoServiceProvider();
			rng.GetBytes(K);
			rng.GetBytes(S);
			rng.GetBytes(D);
			byte[] TC = BitConverter.GetBytes(Environment.TickCount);
			Array.Copy(TC, 0, D, 0, TC.Length);

			alg = new Dstu7624(blkLen, keyLen, K);
			alg.InitPRNG(D, S);
			Array.Clear(K, 0, K.Length);
			Array.Clear(S, 0, S.Length);
			Array.Clear(D, 0, D.Length);
		}
		public PrngX917with7624(int blkLen, int keyLen, int bpb,
			byte[] rK, byte[] rS, byte[] rD)
		{
			if (bpb == 0) bpb = 1;
			this.bpb = bpb;
			alg = new Dstu7624(blkLen, keyLen, rK);
			alg.InitPRNG(rD, rS);
			// The caller's rK and rS arrays are zeroed here, so callers cannot rely on their
			// contents afterward.
			Array.Clear(rK, 0, rK.Length);
			Array.Clear(rS, 0, rS.Length);
		}
		public void addSeed(byte[] additionalSeed)
		{
			// New S is the 512-bit Dstu7564 hash of 128 fresh generator bytes followed by
			// additionalSeed. A null additionalSeed throws when its Length is read.
			byte[] buf = new byte[128];
			alg.GeneratePRNG(buf, 0, buf.Length, 8);
			Dstu7564 h7564 = new Dstu7564(512);
			h7564.update(buf, 0, buf.Length);
			h7564.update(additionalSeed, 0, additionalSeed.Length);
			byte[] S = h7564.finalDigest();
			byte[] K;
			// When the digest is longer than a block, K is its second half: a 64-byte digest and a
			// 32-byte block give K = bytes 32..63. Otherwise another 128 bytes are generated and
			// hashed with the seed to form K.
			if (S.Length > alg.GetBlockSize())
			{
				K = new byte[S.Length / 2];
				Array.Copy(S, S.Length / 2, K, 0, S.Length / 2);
			}
			else
			{
				alg.GeneratePRNG(buf, 0, buf.Length, 8);
				h7564.update(buf, 0, buf.Length);
				h7564.update(additionalSeed, 0, additionalSeed.Length);
				K = h7564.finalDigest();
			}
			alg.InitPRNG(K, S);
			Array.Clear(buf, 0, buf.Length);
			Array.Clear(S, 0, S.Length);
		}
		public override void GetBytes(byte[] data)
		{
			alg.GeneratePRNG(data, 0, data.Length, bpb);
		}
	}
	internal class PrngInterfaceWrapper : RandomNumberGenerator {
		private CryptoAlgorithmFactory algs;
		public PrngInterfaceWrapper(CryptoAlgorithmFactory algs)
		{
			this.algs = algs;
		}
		public override void GetBytes(byte[] data)
		{
			algs.generateRandom(data);
		}
	}

}
}
