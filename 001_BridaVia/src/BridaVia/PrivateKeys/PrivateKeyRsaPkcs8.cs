// unit BridaVia::PrivateKeyRsaPkcs8;

using System;
using System.Security.Cryptography;
using BridaVia.Algorithms;

namespace BridaVia.PrivateKeys
{
	/// <summary>
	/// Holds an RSA private key both as a PKCS#8 blob and as .NET RSAParameters, either parsed from
	/// a given blob or generated and then encoded. encodedKey is returned by getEncoded and read by
	/// clone and getPublicKeyInfo. privp is imported into short-lived providers in signatureGet and
	/// decryptSessionKey, which clear them after each use. Digests are created lazily by
	/// digestUpdate and consumed by signatureGet.
	/// </summary>
	class PrivateKeyRsaPkcs8 : PrivateKeyRsaAbstract
	{
		/// <summary>
		/// Sizes a big-endian integer to targetSize. One leading zero byte is dropped when the
		/// array is too long, and a short array is left-padded with zeros. For example, 129 bytes
		/// starting with 0 and a target of 128 give 128 bytes; 127 bytes give 128 with a zero
		/// first.
		/// </summary>
		private static void trimHigh(ref byte[] intmsb, int targetSize)
		{
			if ((intmsb.Length > targetSize) && (intmsb[0] == 0))
			{
				byte[] z = new byte[intmsb.Length - 1];
				Array.Copy(intmsb, 1, z, 0, intmsb.Length-1);
				intmsb = z;
			}
			if (intmsb.Length < targetSize)
			{
				byte[] z = new byte[targetSize];
				Array.Copy(intmsb, 0, z, targetSize - intmsb.Length, intmsb.Length);
				intmsb = z;
			}
		}

		/// <summary>
		/// Only a missing modulus makes this return false; the later reads are not checked.
		/// </summary>
		public static bool initializeByPkcs8(byte[] pkcs8key, ref RSAParameters rp)
		{
			if (Ddec.DerGetElementBuf(pkcs8key, "SisQSiI", out rp.Modulus) != 0)
				return false;
			// Length & ~1 rounds down to an even count, so a 257-byte modulus starting with a zero
			// byte is trimmed to 256. Half of that size is then used for the prime-sized fields.
			trimHigh(ref rp.Modulus, rp.Modulus.Length & ~1);
			int length = rp.Modulus.Length / 2;
			Ddec.DerGetElementBuf(pkcs8key, "SisQSiiI", out rp.Exponent);
			Ddec.DerGetElementBuf(pkcs8key, "SisQSiiiI", out rp.D);
			// D is sized like the modulus and the other CRT values like half of it, matching the
			// sizes that ImportParameters expects.
			trimHigh(ref rp.D, length*2);
			Ddec.DerGetElementBuf(pkcs8key, "SisQSiiiiI", out rp.P);
			trimHigh(ref rp.P, length);
			Ddec.DerGetElementBuf(pkcs8key, "SisQSiiiiiI", out rp.Q);
			trimHigh(ref rp.Q, length);
			Ddec.DerGetElementBuf(pkcs8key, "SisQSiiiiiiI", out rp.DP);
			trimHigh(ref rp.DP, length);
			Ddec.DerGetElementBuf(pkcs8key, "SisQSiiiiiiiI", out rp.DQ);
			trimHigh(ref rp.DQ, length);
			Ddec.DerGetElementBuf(pkcs8key, "SisQSiiiiiiiiI", out rp.InverseQ);
			trimHigh(ref rp.InverseQ, length);
			return true;
		}

		public PrivateKeyRsaPkcs8(byte[] pkcs8key, string algOid, int keyLength, byte[] keyParams,
			CryptoAlgorithmFactory algs)
		{
			this.algs = algs;
			if (pkcs8key != null)
			{
				// The caller's array is cloned, so the caller may later wipe or reuse it.
				this.encodedKey = (byte[])pkcs8key.Clone();
				Ddec.DerGetElementOid(pkcs8key, "SiSD", out this.algOid);
				this.privp = new RSAParameters();
				if (!initializeByPkcs8(pkcs8key, ref this.privp))
					throw new DsAlgorithmException("Bad RSA Params");
			}
			else
			{
				if (algOid == null)
					algOid = this.getSignatureOid();
				this.algOid = algOid;
				// Exports the new key with its private parts; the provider is cleared even if the
				// export throws.
				RSACryptoServiceProvider rsap = new RSACryptoServiceProvider(keyLength);
				try
				{
					this.privp = rsap.ExportParameters(true);
				}
				finally
				{
					rsap.Clear();
				}

				// Builds the PKCS#8 structure by hand. It holds version 0, an algorithm identifier
				// of this.algOid and the algParams field, and an octet string wrapping version 0
				// and the eight integers.
				DerEncoder enc = new DerEncoder();
				enc.SeqBegin();
				enc.addInteger(0);
				enc.SeqBegin();
				enc.addOid(this.algOid);
				enc.addDerParams(algParams);
				enc.SeqEnd();
				enc.OctetBegin();
				enc.SeqBegin();
				enc.addInteger(0);
				enc.addBigintMSB(this.privp.Modulus);
				enc.addBigintMSB(this.privp.Exponent);
				enc.addBigintMSB(this.privp.D);
				enc.addBigintMSB(this.privp.P);
				enc.addBigintMSB(this.privp.Q);
				enc.addBigintMSB(this.privp.DP);
				enc.addBigintMSB(this.privp.DQ);
				enc.addBigintMSB(this.privp.InverseQ);
				enc.SeqEnd();
				enc.OctetEnd();
				enc.SeqEnd();
				encodedKey = enc.getEncoded();
			}
		}

		/// <summary>
		/// Wipes key material if cleanup has not run.
		/// </summary>
		~PrivateKeyRsaPkcs8()
		{
			if (encodedKey != null)
				cleanup();
		}
		
		public override PrivateKey clone()
		{
			// Re-parses the stored blob, and the digest choice is copied separately.
			PrivateKeyRsaPkcs8 result = new PrivateKeyRsaPkcs8(getEncoded(), null, 0, null, algs);
			result.setDigestAlg(getDigestOid(), getDigestParams());
			return result;
		}

		/// <summary>
		/// Wipes the blob and the secret parts of privp, then nulls encodedKey so a later call does
		/// nothing.
		/// </summary>
		public override void cleanup()
		{
			if (encodedKey != null)
			{
				Array.Clear(encodedKey, 0, encodedKey.Length);
				Array.Clear(privp.D, 0, privp.D.Length);
				Array.Clear(privp.P, 0, privp.P.Length);
				Array.Clear(privp.Q, 0, privp.Q.Length);
				Array.Clear(privp.InverseQ, 0, privp.InverseQ.Length);
				encodedKey = null;
			}
		}

		public override byte[] getEncoded()
		{
			// Returns a copy so callers cannot change the stored blob.
			return (byte[])encodedKey.Clone();
		}

		public override byte[] getPublicKeyInfo()
		{
			DerEncoder bb = new DerEncoder();
			bb.SeqBegin();
			bb.SeqBegin();
			// Uses the fixed RSA OID and NULL parameters, whatever this.algOid is.
			bb.addOid(this.getSignatureOid());
			bb.addObject(this.algParams);
			bb.SeqEnd();
			bb.BitstringBegin();
			bb.SeqBegin();
			byte[] modulus;
			// Modulus and exponent are copied as whole DER elements from inside the stored blob.
			Ddec.DerGetElementBuf(this.encodedKey, "SisQSii", out modulus);
			bb.addObject(modulus);
			byte[] exponent;
			Ddec.DerGetElementBuf(this.encodedKey, "SisQSiii", out exponent);
			bb.addObject(exponent);
			bb.SeqEnd();
			bb.BitstringEnd();
			bb.SeqEnd();
			return bb.getEncoded();
		}

		public override void digestUpdate(byte[] data)
		{
			if (!digestInitialized)
			{
				// The digest is created on the first update after construction or after digestGet.
				digestAlg = algs.getDigestAlg(getDigestOid(), getDigestParams(), null);
				digestInitialized = true;
			}
			digestAlg.update(data);
		}

		public override byte[] digestGet()
		{
			digestInitialized = false;
			return digestAlg.getDigest();
		}

		public override void signatureUpdate(byte[] data)
		{
			digestUpdate(data);
		}

		public override byte[] signatureGet()
		{
			// Requires at least one signatureUpdate since the last digest was taken.
			if (!digestInitialized)
				throw new DsInvalidOperationException();
			byte[] digest = digestGet();
			string algName = null;
			// The digest OID is mapped to a .NET hash name; any OID not listed throws.
			string algOid = digestAlg.getOid();
			if (algOid.Equals("1.3.14.3.2.26")) algName = "SHA1";
			if (algOid.Equals("2.16.840.1.101.3.4.2.1")) algName = "SHA256";
			if (algOid.Equals("2.16.840.1.101.3.4.2.2")) algName = "SHA384";
			if (algOid.Equals("2.16.840.1.101.3.4.2.3")) algName = "SHA512";
			if (algOid.Equals("2.16.840.1.101.3.4.2.4")) algName = "SHA224";
			if (algOid.Equals("1.2.840.113549.2.5")) algName = "MD5";
			if (algName == null)
				throw new DsAlgorithmException("Unknown RSA digest");
			// A provider that does not persist the key imports privp and produces a PKCS#1 v1.5
			// signature over the digest. It is cleared in finally.
			RSA rsaKey = new RSACryptoServiceProvider();
			((RSACryptoServiceProvider)rsaKey).PersistKeyInCsp = false;
			try
			{
				rsaKey.ImportParameters(this.privp);
				RSAPKCS1SignatureFormatter f = new RSAPKCS1SignatureFormatter(rsaKey);
				f.SetHashAlgorithm(algName);
				return f.CreateSignature(digest);
			}
			finally
			{
				rsaKey.Clear();
			}
		}

		public override byte[] decryptSessionKey(string algOid, byte[] algParams, byte[] encryptedKey,
			string pubDataOid, byte[] pubData,
			byte[] sharedData)
		{
			// Only the plain RSA OID is accepted; pubDataOid, pubData and sharedData are unused.
			if (!algOid.Equals("1.2.840.113549.1.1.1"))
				throw new DsAlgorithmException();
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
			rsa.PersistKeyInCsp = false;
			try
			{
				rsa.ImportParameters(this.privp);
				// false selects PKCS#1 v1.5 padding rather than OAEP.
				byte[] result = rsa.Decrypt(encryptedKey, false);
				return result;
			}
			finally
			{
				rsa.Clear();
			}
		}

		/// <summary>
		/// Private parameters used by signing and decryption; cleanup wipes D, P, Q and InverseQ.
		/// </summary>
		protected RSAParameters privp;
		private string algOid;
		private byte[] encodedKey;
		private CryptoAlgorithmFactory algs;
		private BridaVia.Algorithms.MessageDigestAlg digestAlg;
		protected bool digestInitialized;
		private byte[] algParams = {5, 0}; // RSA AlgID AlgPar (NULL)
	}
}
