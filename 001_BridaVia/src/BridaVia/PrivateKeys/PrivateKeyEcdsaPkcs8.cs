/*
 * Holds an elliptic-curve private key, either parsed from a PKCS#8 buffer or freshly generated and
 * encoded as PKCS#8. It hashes data as it arrives, signs the digest with ECDSA, derives shared
 * secrets, and unwraps session keys from the derived secret. A curve is set up from a named-curve
 * OID or from explicit prime-field parameters. cleanup zeroes the key material, and the finalizer
 * calls it if it has not yet run.
 */
using System;
using BridaVia.Algorithms;
using BridaVia.PrivateKeys;
using IxdeVio;

namespace BridaVia.PrivateKeys
{
	class PrivateKeyEcdsaPkcs8: PrivateKeyEcdsaAbstract
	{
		string						algOid;
		byte[]						algParams;
		byte[]						encodedKey;
		byte[]						keyBytesMsb;

		EccX962						ecc;
		BigInt						privKey;
		MessageDigestAlg            digestAlg;
		CryptoAlgorithmFactory      algs;
		bool						digestInitialized;

		/// <summary>
		/// Returns false, without throwing, on null parameters, an unknown curve name, a non-prime
		/// field type, any unreadable element, or a base point that cannot be decoded or set.
		/// </summary>
		public static bool initializeEccByParams(string pkOid, byte[] ecParams, EccX962 ecc)
		{
			if (ecParams == null) {
				return false;
			}
			Pointer prm = new Pointer(ecParams);

			if (prm._data[prm._pos] == Ddec.DER_OID) {
				//curve names
				if (!ecc.SetStdParamsByEncodedOid(prm._data, prm._pos)) {
					return false;
				}
			} else {
				//explicit curve
				string typeOid = Ddec.TryGetElementOid(prm, "SiSD");
				// Only the prime-field type OID is accepted for explicit curves.
				if (typeOid == null || !typeOid.Equals("1.2.840.10045.1.1")) {
					return false;
				}

				//order p
				byte[] elemData;
				if (Ddec.DerGetElementBuf(prm, "SiSdI", out elemData) != 0) {
					return false;
				}
				BigInt p = new BigInt(elemData);
				ecc.SetBaseField(p);

				//A
				if (Ddec.DerGetElementBuf(prm, "SisSQ", out elemData) != 0) {
					return false;
				}
				BigInt A = new BigInt(elemData);

				//B
				if (Ddec.DerGetElementBuf(prm, "SisSqQ", out elemData) != 0) {
					return false;
				}
				BigInt B = new BigInt(elemData);

				//subgroup order
				if (Ddec.DerGetElementBuf(prm, "SissqI", out elemData) != 0) {
					return false;
				}
				BigInt subG = new BigInt(elemData);

				// The field modulus must be set before the curve coefficients and subgroup order,
				// and the curve must be set before the base point is decoded against it.
				ecc.SetCurve(A, B, subG);

				//base point
				if (Ddec.DerGetElementBuf(prm, "SissQ", out elemData) != 0) {
					return false;
				}
				EcPointX962 P = ecc.fromByteArrayEP(elemData, 0, elemData.Length);
				if ((object)P == null) {
					return false;
				}
				if (!ecc.SetBasePoint(P)) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// A non-null pkcs8key is parsed and cloned, and the algOid, keyLength and keyParams
		/// arguments are then ignored. A null key generates a new one, with the algorithm OID
		/// defaulting to the EC public key OID and parameters chosen by keyLength when none are
		/// given.
		/// </summary>
		public PrivateKeyEcdsaPkcs8(byte[] pkcs8key, string algOid, int keyLength, byte[] keyParams, CryptoAlgorithmFactory algs)
		{
			this.algs = algs;
			ecc = new EccX962(algs.getRandomNumberAlg(false, 0, null));

			if (pkcs8key != null) {
				encodedKey = (byte[])pkcs8key.Clone();

				this.algOid = Ddec.TryGetElementOid(pkcs8key, "SiSD");
				algParams  = Ddec.TryGetElementBuf(pkcs8key, "SiSdx");
				if (this.algOid == null) {
					throw new DsInvalidParamException();
				}
				if (!initializeEccByParams(this.algOid, algParams, ecc)) {
					throw new DsAlgorithmException("Bad ECDSA Params");
				}
				keyBytesMsb = Ddec.TryGetElementBuf(pkcs8key, "SisQSiQ");
				if (keyBytesMsb == null) {
					throw new DsAlgorithmException("Bad Format");
				}
				privKey = new BigInt(keyBytesMsb);
			} else {		//generating new key
				if (algOid == null) {
					algOid = "1.2.840.10045.2.1";
				}
				this.algOid = algOid;
				algParams = keyParams;
				if (keyParams == null) {
					algParams = getParamsByKeylen(keyLength);
				}
				if (!initializeEccByParams(this.algOid, algParams, ecc)) {
					throw new DsAlgorithmException("Bad ECDSA Params");
				}
				privKey = ecc.GeneratePrivateKey();
				// The reverse, resize and reverse steps left-pad or truncate the big-endian bytes
				// to the curve length. For a 256-bit curve that is (256+7)/8 = 32 bytes, so a
				// 31-byte value gains one leading zero.
				keyBytesMsb = privKey.toByteArray();
				Array.Reverse(keyBytesMsb);
				Array.Resize(ref keyBytesMsb, (ecc.GetKeyLength() + 7) / 8);
				Array.Reverse(keyBytesMsb);
				EcPointX962 pub = ecc.CalcPublicKey(privKey);
				byte[] qb = ecc.toByteArray(pub);
				// Encodes PrivateKeyInfo version 0 with the algorithm identifier, wrapping an
				// ECPrivateKey of version 1 that holds the private key octets and the public point
				// in context tag [1].
				DerEncoder getpkcs8 = new DerEncoder();
				getpkcs8.SeqBegin();
				  getpkcs8.addInteger(0);
				  getpkcs8.SeqBegin();
					getpkcs8.addOid(algOid);
					getpkcs8.addDerParams(algParams);
				  getpkcs8.SeqEnd();
				  getpkcs8.OctetBegin();
					getpkcs8.SeqBegin();
					  getpkcs8.addInteger(1);
					  getpkcs8.addOctets(keyBytesMsb);
					  getpkcs8.SpecificBegin(161);
						getpkcs8.addBitstring(qb, qb.Length, 0);
					  getpkcs8.SpecificEnd();
					getpkcs8.SeqEnd();
				  getpkcs8.OctetEnd();
				getpkcs8.SeqEnd();
				encodedKey = getpkcs8.getEncoded();
			}
		}

		~PrivateKeyEcdsaPkcs8()
		{
			if ((object)privKey != null) {
				cleanup();
			}
		}

		/// <summary>
		/// Re-parses encodedKey and copies the digest settings; since cleanup zeroes encodedKey, a
		/// clone must be made before cleanup runs.
		/// </summary>
		public override PrivateKey clone()
		{
			PrivateKeyEcdsaPkcs8 prk = new PrivateKeyEcdsaPkcs8(encodedKey, null, 0, null, algs);
			prk.setDigestAlg(getDigestOid(), getDigestParams());
			return prk;
		}

		/// <summary>
		/// The null check makes repeated calls harmless, which the finalizer relies on after an
		/// explicit cleanup.
		/// </summary>
		public override void cleanup()
		{
			if ((object)privKey != null) {
				privKey.Cleanup();
				Array.Clear(encodedKey, 0, encodedKey.Length);
				Array.Clear(keyBytesMsb, 0, keyBytesMsb.Length);
				privKey = null;
			}
		}

		public override byte[] getEncoded()
		{
			return (byte[])encodedKey.Clone();
		}

		public override byte[] getPublicKeyInfo()
		{
			DerEncoder getpki = new DerEncoder();

			getpki.SeqBegin();
			  getpki.SeqBegin();
				getpki.addOid(algOid);
				getpki.addObject(algParams);
			  getpki.SeqEnd();

			// Uses the public point stored in the encoded key when present, and otherwise computes
			// it from the private scalar.
			byte[] qb = Ddec.TryGetElementBuf(encodedKey, "SisQSiqE1G");
			if (qb == null) {
				EcPointX962 pub = ecc.CalcPublicKey(privKey);
				qb = ecc.toByteArray(pub);
			}
			getpki.addBitstring(qb, qb.Length, 0);
			getpki.SeqEnd();

			return getpki.getEncoded();
		}

		/// <summary>
		/// The digest object is created lazily on the first update after each digestGet, so each
		/// sign or digest cycle starts fresh.
		/// </summary>
		public override void digestUpdate(byte[] data)
		{
			if (!digestInitialized) {
				digestAlg = algs.getDigestAlg(getDigestOid(), getDigestParams(), null);
				if (digestAlg == null) {
					throw new DsAlgorithmException();
				}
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

		/// <summary>
		/// At least one update must come after the last digestGet, or DsInvalidOperationException
		/// is thrown. For updates with a then b, the signature covers the hash of a followed by b.
		/// </summary>
		public override byte[] signatureGet()
		{
			if (!digestInitialized) {
				throw new DsInvalidOperationException();
			}
			byte[] mdc = digestGet();

			return ecc.Sign(privKey, mdc);
		}

		public override byte[] agreementCreateSecret(byte[] pubData, int cmode)
		{
			// Public point buffers over 145 bytes are rejected before decoding.
			if (pubData == null || pubData.Length > 145) {
				throw new DsAlgorithmException();
			}
			EcPointX962 pub = ecc.fromByteArrayEP(pubData, 0, pubData.Length);
			if ((object)pub == null) {
				throw new DsAlgorithmException();
			}
			byte[] sh = ecc.DeriveSharedSecret(privKey, pub, cmode);
			if (sh == null) {
				throw new DsAlgorithmException();
			}
			return sh;
		}

		public override byte[] decryptSessionKey(string algOid, byte[] algParams,
			byte[] encryptedKey, string pubDataOid, byte[] pubData, byte[] sharedData)
		{
			// The algorithm OID chooses the derivation mode passed to DeriveSharedSecret: two
			// exact OIDs and two OID prefix families map to 0 or 1, and anything else throws.
			int parameters = -1;
			if (algOid.Equals("1.3.133.16.840.63.0.2")) {
				parameters = 0;
			}
			if (algOid.Equals("1.3.133.16.840.63.0.3")) {
				parameters = 1;
			}

			if (algOid.StartsWith("1.3.132.1.11.")) {
				parameters = 0;
			}
			if (algOid.StartsWith("1.3.132.1.14.")) {
				parameters = 1;
			}
			if (parameters < 0) {
				throw new DsAlgorithmException();
			}
			// The point must have odd length, at most 145 bytes, with bit value 4 set in its
			// leading byte.
			if (pubData == null || (pubData.Length & 1) == 0 || pubData.Length > 145) {
				throw new DsAlgorithmException();
			}
			if ((pubData[0] & 4) == 0) {
				throw new DsAlgorithmException();
			}

			// The bytes after the leading byte are split evenly into coordinates; a 65-byte point
			// gives x from bytes 1 to 32 and y from bytes 33 to 64.
			BigInt x = new BigInt(pubData, 1, pubData.Length /2);
			BigInt y = new BigInt(pubData, 1 + pubData.Length /2, pubData.Length /2);
			byte[] secret = ecc.DeriveSharedSecret(privKey,
					new EcPointX962(x, y),
					parameters);
			if (secret == null) {
				throw new DsAlgorithmException();
			}

			// The derived secret and sharedData set up the key-wrapping algorithm; an unwrap
			// returning null is reported as corrupted data, not as an algorithm error.
			SymmetricWrappingAlg swr = algs.getSymmetricWrappingAlg(algOid, algParams, secret, sharedData, 0);
			if (swr == null) {
				throw new DsAlgorithmException(algOid);
			}
			byte[] ukm = swr.unwrap(encryptedKey);
			if (ukm == null) {
				throw new DsDataCorruptedException("unwrap");
			}
			return ukm;
		}
	}
}
