// unit BridaVia::PrivateKeyDstuPkcs8;
//# encoding cp1251

using System;
using BridaVia.Algorithms;
using IxdeVio;

namespace BridaVia.PrivateKeys
{
	/// <summary>
	/// Holds an elliptic-curve private key for the ecc engine, loaded from a PKCS#8 blob or newly
	/// generated, and uses it to sign, compute agreement secrets and unwrap session keys. Both
	/// constructor paths call initializeEccByParams to set up the shared ecc object from keyParams.
	/// They then keep keyOid, keyParams and the key bytes so that getEncoded and clone can rebuild
	/// the key. Hashing is lazy: digestUpdate creates the digest on the first data, signatureGet
	/// consumes it through digestGet, and that call resets the flag so the next update starts a new
	/// digest. cleanup wipes the key material and is also reached from the finalizer.
	/// </summary>
	public class PrivateKeyDstuPkcs8 : PrivateKeyDstuAbstract
	{
		/// <summary>
		/// Accepts only two key OIDs. The second sets invertPointOrder, which picks the other
		/// byte-order converter for the curve coefficient and the base point. A null ecParams
		/// fails. Any unreadable element returns false rather than throwing.
		/// </summary>
		public static bool initializeEccByParams(string pkOid, byte[] ecParams, IxdeVio.Ecc4145 ecc)
		{
			bool invertPointOrder = false;
			if (!pkOid.Equals("1.2.804.2.1.1.1.1.3.1.1"))
			{
				if (pkOid.Equals("1.2.804.2.1.1.1.1.3.1.1.1.1"))
					invertPointOrder = true;
				else
					return false;
			}
			if (ecParams == null)
				return false;
			// One Pointer over ecParams is reused for every path lookup below. A zero result from
			// a Ddec call means the element was found.
			Pointer ptr = new Pointer(ecParams);
			byte[] oidParams;
			// When this element is present, the curve comes from an encoded OID. Otherwise every
			// parameter is read explicitly in the else branch.
			if (Ddec.DerGetElementBuf(ptr,"Sd", out oidParams) == 0)
			{
				if (!ecc.SetStdParamsByEncodedOid(oidParams, 0))
					return false;
			}
			else
			{
				int a = 0, b = 0, c = 0, d = 0;
				if (Ddec.DerGetElementInt(ptr, "SSoe0SI", out a) != 0)
					return false;
				// If this single integer is missing, three integers at the deeper paths are read
				// into d, c and b instead. When it is present, c and d stay 0 for SetBaseField.
				if (Ddec.DerGetElementInt(ptr, "SSoe0SiI", out b) != 0)
					if (Ddec.DerGetElementInt(ptr, "SSoe0SiSI", out d) == 0)
					{
						if (Ddec.DerGetElementInt(ptr, "SSoe0SiSiI", out c) != 0)
							return false;
						if (Ddec.DerGetElementInt(ptr, "SSoe0SiSiiI", out b) != 0)
							return false;
					};
				if (!ecc.SetBaseField(a, b, c, d))
					return false;

				int pen;
				if (Ddec.DerGetElementInt(ptr, "SSoe0sI", out pen) != 0)
					return false;
				uint[] aen;
				IxdeVio.BigInt ben;
				byte[] t;
				// The byte order of the coefficient bytes follows invertPointOrder, and so does
				// the base point below.
				if (Ddec.DerGetElementBuf(ptr, "SSoe0siQ", out t) != 0)
					return false;
				if (invertPointOrder)
					aen = ecc.fromByteArrayEl(t);
				else
					aen = ecc.fromByteArrayLsbEl(t);
				if (Ddec.DerGetElementBuf(ptr, "SSoe0siqI", out t) != 0)
					return false;
				ben = new IxdeVio.BigInt(t);
				if (!ecc.SetCurve(pen, aen, ben))
					return false;

				if (Ddec.DerGetElementBuf(ptr, "SSoe0siqiQ", out t) != 0)
					return false;
				IxdeVio.EcPoint Gen;
				uint[] xyen;
				if (invertPointOrder)
					xyen = ecc.fromByteArrayEl(t);
				else
					xyen = ecc.fromByteArrayLsbEl(t);
				// The base point is stored as one element, which ExpandPoint turns into a full
				// point before SetBasePoint.
				Gen = ecc.ExpandPoint(xyen);
				if (!ecc.SetBasePoint(Gen))
					return false;
			}
			return true;
		}

		public PrivateKeyDstuPkcs8(byte[] pkcs8key, string algOid, int keyLength, byte[] keyParams,
			CryptoAlgorithmFactory algs)
		{
			this.algs = algs;
			ecc = new Ecc4145(algs.getRandomNumberAlg(false, 0, null));

			if (pkcs8key != null)
			{
				// Only a null keyOid is detected here. Missing or unusable params are rejected by
				// initializeEccByParams.
				Ddec.DerGetElementOid(pkcs8key,"SiSD", out this.keyOid);
				Ddec.DerGetElementBuf(pkcs8key,"SiSdx", out this.keyParams);
				Ddec.DerGetElementBuf(pkcs8key,"SisQ", out keyBytesMsb);
				if (keyOid == null)
					throw new DsInvalidParamException();
				if (!initializeEccByParams(keyOid, this.keyParams, ecc))
					throw new DsAlgorithmException();
				// The encoded key octets are reversed in place before BigInt is built. keyBytesMsb
				// therefore keeps this reversed order, which getEncoded passes to
				// addOctetsReverse.
				Array.Reverse(keyBytesMsb);
				privKey = new BigInt(keyBytesMsb);
			}
			else
			{
				// Without a blob a new key is generated. A null OID falls back to the first OID
				// that initializeEccByParams accepts, and null params are chosen from keyLength.
				if (algOid == null)
					algOid = "1.2.804.2.1.1.1.1.3.1.1";
				keyOid = algOid;
				this.keyParams = keyParams;
				if (keyParams == null)
					this.keyParams = getParamsByKeylen(keyLength);
				if (!initializeEccByParams(keyOid, this.keyParams, ecc))
					throw new DsAlgorithmException();
				privKey = ecc.GeneratePrivateKey();
				keyBytesMsb = privKey.toByteArray();
				// Short keys get zero bytes at the start, up to SignSize/2: reverse, grow (which
				// appends zeros), then reverse back. For example, SignSize 64 and a 31-byte array
				// give 32 bytes with a leading zero.
				if (keyBytesMsb.Length < (ecc.SignSize / 2))
				{
					Array.Reverse(keyBytesMsb);
					Array.Resize(ref keyBytesMsb, ecc.SignSize / 2);
					Array.Reverse(keyBytesMsb);
				}
			}
			// Both paths end here, so sboxDer is always taken from keyParams. digestUpdate uses it
			// as the parameters for one digest OID.
			Ddec.DerGetElementBuf(this.keyParams, "Sxq", out sboxDer);
		}

		/// <summary>
		/// Wipes the key if cleanup has not already run.
		/// </summary>
		~PrivateKeyDstuPkcs8()
		{
			if (privKey != null)
				cleanup();
		}

		public override PrivateKey clone()
		{
			// Re-parses this key's own PKCS#8 encoding, then copies the digest choice, which the
			// encoding does not carry.
			PrivateKeyDstuPkcs8 result = new PrivateKeyDstuPkcs8(getEncoded(), null, 0, null, algs);
			result.setDigestAlg(getDigestOid(), getDigestParams());
			return result;
		}

		/// <summary>
		/// Nulling privKey makes a second call do nothing.
		/// </summary>
		public override void cleanup()
		{
			if (privKey != null)
			{
				privKey.Cleanup();
				Array.Clear(keyBytesMsb, 0, keyBytesMsb.Length);
				privKey = null;
			}
		}

		/// <summary>
		/// Writes version 0, an algorithm identifier made of keyOid and keyParams, then the key
		/// octets.
		/// </summary>
		public override byte[] getEncoded()
		{
			DerEncoder enc = new DerEncoder();
			enc.SeqBegin();
			enc.addInteger(0);
			enc.SeqBegin();
			enc.addOid(keyOid);
			enc.addDerParams(keyParams);
			enc.SeqEnd();
			enc.addOctetsReverse(keyBytesMsb);
			enc.SeqEnd();
			return enc.getEncoded();
		}

		/// <summary>
		/// Derives the public point from privKey, shrinks it and wraps it in a bit string after the
		/// algorithm identifier.
		/// </summary>
		public override byte[] getPublicKeyInfo()
		{
			DerEncoder bb = new DerEncoder();
			bb.SeqBegin();
			bb.SeqBegin();
			bb.addOid(keyOid);
			bb.addObject(keyParams);
			bb.SeqEnd();
			bb.BitstringBegin();
			EcPoint pubPoint = ecc.CalcPublicKey(privKey);
			byte[] pubData = ecc.toByteArray(ecc.ShrinkPoint(pubPoint));
			// Bytes are flipped for every OID except the second one that initializeEccByParams
			// accepts.
			if (!keyOid.Equals("1.2.804.2.1.1.1.1.3.1.1.1.1"))
				Array.Reverse(pubData);
			bb.addOctets(pubData);
			bb.BitstringEnd();
			bb.SeqEnd();
			return bb.getEncoded();
		}

		public override void digestUpdate(byte[] data)
		{
			if (!digestInitialized)
			{
				// For this digest OID, the s-box bytes from the curve params replace
				// getDigestParams.
				if (digestOid.Equals("1.2.804.2.1.1.1.1.2.1"))
					digestAlg = algs.getDigestAlg(digestOid, sboxDer, null);
				else
					digestAlg = algs.getDigestAlg(getDigestOid(), getDigestParams(), null);
				if (digestAlg == null)
					throw new DsAlgorithmException();
				digestInitialized = true;
			}
			digestAlg.update(data);
		}

		/// <summary>
		/// Clearing the flag makes the next digestUpdate create a new digest instance.
		/// </summary>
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
			byte[] digest = digestGet();
			byte[] result = ecc.Sign(privKey, digest);
			// Wraps the raw signature in a DER OCTET STRING header. The header is tag 4 plus a
			// short-form length below 128, or 129 (0x81) and one length byte otherwise. A 64-byte
			// signature becomes 66 bytes starting 04 40.
			if (internationalMode)
			{
				int l = result.Length;
				if (l < 128)
				{
					Array.Resize(ref result, l+2);
					Array.Copy(result, 0, result, 2, l);
					result[0] = 4;
					result[1] = (byte)l;
				}
				else
				{
					Array.Resize(ref result, l+3);
					Array.Copy(result, 0, result, 3, l);
					result[0] = 4;
					result[1] = 129;
					result[2] = (byte)l;
				}
			}
			return result;
		}

		public override byte[] agreementCreateSecret(byte[] pubData, int cmode)
		{
			// pubData must be 3 to 68 bytes, with its second byte at most 64. The first two bytes
			// are treated as a header.
			if ((pubData.Length < 3) || (pubData.Length > 68) || (pubData[1] > 64))
				throw new DsAlgorithmException();
			// extract point
			byte[] xbuf = (byte[])pubData.Clone();
			// Reversing and then cutting two bytes from the end drops the first two bytes of
			// pubData and leaves the rest reversed. For the second OID it is reversed again to
			// restore the original order. A 34-byte pubData yields 32 bytes.
			Array.Reverse(xbuf);
			Array.Resize(ref xbuf, xbuf.Length - 2);
			if (keyOid.Equals("1.2.804.2.1.1.1.1.3.1.1.1.1"))
				Array.Reverse(xbuf);
			uint[] x = ecc.fromByteArrayEl(xbuf);
			EcPoint P = ecc.ExpandPoint(x);
			// derive secret
			byte[] result = ecc.DeriveSharedSecret(privKey, P, cmode);
			if (result == null)
				throw new DsAlgorithmException();
			return result;
		}

		public override byte[] decryptSessionKey(string algOid, byte[] algParams, byte[] encryptedKey,
			string pubDataOid, byte[] pubData,
			byte[] sharedData)
		{
			// Each listed OID sets a mode: bit 16 selects the KDF branch and bit 0 is passed on.
			// For example, the ...3.4 OID gives 17, so DeriveKeyEx gets 2 | 1 = 3. The ...3.7 OID
			// gives 1 and takes the plain shared-secret path with mode 1.
			int cmode = -1;
			if (algOid.Equals("1.2.804.2.1.1.1.1.3.4"))
				cmode = 17;
			if (algOid.Equals("1.2.804.2.1.1.1.1.3.5"))
				cmode = 16;
			if (algOid.Equals("1.2.804.2.1.1.1.1.3.7"))
				cmode = 1;
			if (algOid.Equals("1.2.804.2.1.1.1.1.3.8"))
				cmode = 0;
			if (algOid.Equals("1.2.804.2.1.1.1.1.3.4.0"))
				cmode = 1;
			if (algOid.Equals("1.2.804.2.1.1.1.1.3.5.0"))
				cmode = 0;
			if (cmode < 0)
				throw new DsAlgorithmException();

			if ((pubData.Length < 3) || (pubData.Length > 68) || (pubData[1] > 64))
				throw new DsAlgorithmException();
			// extract point
			byte[] ybuf = (byte[])pubData.Clone();
			Array.Reverse(ybuf);
			Array.Resize(ref ybuf, ybuf.Length - 2);
			// Byte order follows the OID passed with pubData, not this key's keyOid.
			if (pubDataOid.Equals("1.2.804.2.1.1.1.1.3.1.1.1.1"))
				Array.Reverse(ybuf);
			uint[] y = ecc.fromByteArrayEl(ybuf);
			EcPoint Y = ecc.ExpandPoint(y);

			byte[] sessKey;
			if ((cmode & 16) != 0)
			{
				// using DSTU4145 derive algorithm
				string kdfOid;
				if (Ddec.DerGetElementOid(algParams, "SD", out kdfOid) != 0)
					throw new DsAlgorithmException();
				if (!kdfOid.Equals("1.2.804.2.1.1.1.1.1.1.5"))
					throw new DsAlgorithmException();
				byte[] curveParams;
				// The KDF object is built once from keyParams and cached in ecdh for later calls.
				if (ecdh == null)
				{
					Ddec.DerGetElementBuf(keyParams, "SxQ", out curveParams);
					ecdh = new EcDHKD(ecc, curveParams, true);
				}
				byte[] key = ecdh.DeriveKeyEx(Y, privKey, 2 | (cmode & 1), sharedData);
				// The derived key unwraps encryptedKey, with the fixed table gostSBox114n1 given
				// to the cipher.
				IxdeVio.Gost28147 c = new IxdeVio.Gost28147(gostSBox114n1, key, true);
				sessKey = c.UnwrapKey(encryptedKey, 0, encryptedKey.Length);
			}
			else
			{
				byte[] exch = ecc.DeriveSharedSecret(privKey, Y, cmode & 1);
				if (exch == null)
					throw new DsAlgorithmException();
				// Other modes pass the raw shared secret and sharedData to the factory's wrapping
				// algorithm for algOid.
				SymmetricWrappingAlg wrap = algs.getSymmetricWrappingAlg(algOid, algParams, exch, sharedData, 0);
				if (wrap == null)
					throw new DsAlgorithmException(algOid);
				sessKey = wrap.unwrap(encryptedKey);
			}
			// A null unwrap result from either branch is reported as corrupted data.
			if (sessKey == null)
				throw new DsDataCorruptedException("unwrap");
			return sessKey;
		}

		/// <summary>
		/// Constant table used only by the KDF branch of decryptSessionKey.
		/// </summary>
		private static byte[] gostSBox114n1 =
			{ 0xA9, 0xD6, 0xEB, 0x45, 0xF1, 0x3C, 0x70, 0x82, 0x80, 0xC4, 0x96, 0x7B, 0x23, 0x1F, 0x5E, 0xAD,
			  0xF6, 0x58, 0xEB, 0xA4, 0xC0, 0x37, 0x29, 0x1D, 0x38, 0xD9, 0x6B, 0xF0, 0x25, 0xCA, 0x4E, 0x17,
			  0xF8, 0xE9, 0x72, 0x0D, 0xC6, 0x15, 0xB4, 0x3A, 0x28, 0x97, 0x5F, 0x0B, 0xC1, 0xDE, 0xA3, 0x64,
			  0x38, 0xB5, 0x64, 0xEA, 0x2C, 0x17, 0x9F, 0xD0, 0x12, 0x3E, 0x6D, 0xB8, 0xFA, 0xC5, 0x79, 0x04 };

		/// <summary>
		/// Both come from the blob or the constructor arguments, and both feed
		/// initializeEccByParams, getEncoded and getPublicKeyInfo.
		/// </summary>
		private string keyOid;
		private byte[] keyParams;
		/// <summary>
		/// Key octets in the order that getEncoded writes through addOctetsReverse; cleanup wipes
		/// them.
		/// </summary>
		private byte[] keyBytesMsb;
		private Ecc4145 ecc;
		private EcDHKD ecdh;
		private BigInt privKey;
		private byte[] sboxDer;
		private MessageDigestAlg digestAlg;
		private CryptoAlgorithmFactory algs;
		/// <summary>
		/// True from the first digestUpdate until the next digestGet.
		/// </summary>
		protected bool digestInitialized;

	}
}
