/*
 * Wraps an elliptic-curve key pair held on a PKCS#11 token and exposes it as a PrivateKey for
 * hashing, signing, key agreement and session-key unwrapping. Each instance owns its own session,
 * opened from a base session, and closes it in cleanup, which deleteContainer and the finalizer
 * also reach. Signing runs in three steps: signatureUpdate feeds data into a token-side digest,
 * signatureGet finishes that digest, and the raw r||s result is DER-encoded. decryptSessionKey
 * derives a shared secret by agreement, then hands it to a wrapping algorithm from the factory.
 */
using System;

using BridaVia.Algorithms;
using BridaVia.KeyStores;
using BridaVia.PrivateKeys.Pkcs11.Wrapper;
using BridaVia.Pkcs11.Wrapper;

using CKA = BridaVia.Pkcs11.Wrapper.CKA;
using CKM = BridaVia.Pkcs11.Wrapper.CKM;

namespace BridaVia.PrivateKeys
{
	public class PrivateKeyEcdsa : PrivateKeyEcdsaAbstract
	{
		/// <summary>
		/// Every digest, sign and derive call goes through this session, so one instance cannot run
		/// two digests at once.
		/// </summary>
		protected Pkcs11Session session;      // Pkcs11 Session
		/// <summary>
		/// Token handle of the private key; zero after deleteContainer.
		/// </summary>
		protected uint privKey;
		/// <summary>
		/// Digest mechanism chosen by setDigestAlg; SHA-256 until it is called.
		/// </summary>
		protected uint ckmDigest              = CKM.CKM_SHA256;
		/// <summary>
		/// Set by the first digestUpdate and cleared by digestGet, so the token digest is started
		/// only once per message.
		/// </summary>
		protected bool digestInitialized;
		/// <summary>
		/// Only when true does cleanup close the session; both the public constructor and clone set
		/// it.
		/// </summary>
		private   bool cloned;

		private   CryptoAlgorithmFactory algs;

		protected PrivateKeyEcdsa()
		{
			digestInitialized = false;
		}

		/// <summary>
		/// A privHandle of zero makes the constructor generate a new key pair on the token;
		/// otherwise the existing handle is used.
		/// </summary>
		public PrivateKeyEcdsa(KeyStore ks, long ksId, Pkcs11Session baseSession, uint privHandle,
		                       string label, bool allowEncryption, string algOid, int keyLength,
		                       byte[] keyParams, CryptoAlgorithmFactory algs)
		{
			this.algs = algs;

			// Try to clone previously created session
			session = baseSession.newSession();
			privKey = privHandle;

			cloned = true;

			try {

				if (privHandle == 0)
					generateKey(true, allowEncryption, label, keyLength, keyParams);

				refreshParams();
			} catch {
				cleanup();
				throw;
			}
			digestInitialized = false;
		}

		~PrivateKeyEcdsa()
		{
			// cleanup nulls session, so an instance already cleaned up is not closed again here.
			if (session != null)
				cleanup();
		}

		/// <summary>
		/// The copy gets its own session but the same key handle and digest algorithm; it starts
		/// with no digest in progress.
		/// </summary>
		public override PrivateKey clone()
		{
			PrivateKeyEcdsa clone = new PrivateKeyEcdsa();

			clone.session = session.newSession();

			clone.cloned = true;
			clone.algs = algs;
			clone.privKey = privKey;
			clone.setDigestAlg(getDigestOid(), getDigestParams());

			return clone;
		}

		public override void cleanup()
		{
			if (cloned) {
				session.closeSilent();
				session = null;
			}
		}

		public uint getHandle()
		{
			return privKey;
		}

		public Pkcs11Session getSession()
		{
			return session;
		}

		protected void generateKey(bool permanent, bool encAllowed, string label, int keyLength, byte[] keyParams)
		{
			if (label == null) {
				// Without a label, the 16-digit hex form of the shifted tick count is taken and
				// its last 8 digits are appended to the prefix.
				string stamp = (DateTime.Now.Ticks >> 20).ToString("X16");
				label = "cl3keye" + stamp.Substring(stamp.Length - 8, 8);
			}

			if (keyParams == null)
				keyParams = getParamsByKeylen(keyLength);

			CK_ATTRIBUTE[] publ = new CK_ATTRIBUTE[] {
				AttributeUtil.createAttribute(CKA.TOKEN, permanent),
				AttributeUtil.createAttribute(CKA.LABEL, System.Text.Encoding.UTF8.GetBytes(label)),
				AttributeUtil.createAttribute(CKA.EC_PARAMS,  keyParams),
				};

			CK_ATTRIBUTE[] priv = new CK_ATTRIBUTE[] {
				AttributeUtil.createAttribute(CKA.TOKEN,      permanent),
				AttributeUtil.createAttribute(CKA.LABEL,      System.Text.Encoding.UTF8.GetBytes(label)),
				AttributeUtil.createAttribute(CKA.PRIVATE,    true),
				AttributeUtil.createAttribute(CKA.SENSITIVE,  true),
				AttributeUtil.createAttribute(CKA.EXTRACTABLE,false),
				AttributeUtil.createAttribute(CKA.SIGN,       true),
				AttributeUtil.createAttribute(CKA.DERIVE,     encAllowed)
				};

			uint nh, ph;
			try {
				// The attribute buffers are freed in finally whether or not generation throws.
				session.generateKeyPair(CKM.CKM_EC_KEY_PAIR_GEN, publ, priv, out nh, out ph);
			} finally {
				for (int i=0; i < publ.Length; i++)
					AttributeUtil.freeAttribute(ref publ[i]);
				for (int i=0; i < priv.Length; i++)
					AttributeUtil.freeAttribute(ref priv[i]);
			}   
			privKey = ph;

			byte[] ec_pt = session.getAttributeValue(nh, (uint)CKA.EC_POINT);
			byte[] keyId = new byte[8];
			// Bytes 4 to 11 of the public point become the CKA_ID of both objects, so the pair can
			// be matched by ID.
			Array.Copy(ec_pt, 4, keyId, 0, 8);
			session.setAttributeValue(ph, (uint)CKA.ID, keyId);
			session.setAttributeValue(nh, (uint)CKA.ID, keyId);
		}

		protected void refreshParams()
		{
		}

		private byte[] encodeDerInt(byte[] data, int pos, int size)
		{
			// Leading zero bytes are stripped, keeping at least one byte; a top bit that is still
			// set gets a 0x00 pad. Example: 32 bytes 00 85 ... become 31 bytes with a pad, giving
			// 02 20 00 85 ....
			for(; size > 1 && data[pos] == 0; pos++, size--);
			int signBit = data[pos] >> 7 & 1;
			byte[] iBuf = new byte[2 + signBit + size];
			Array.Copy(data, pos, iBuf, 2 + signBit, size);
			iBuf[0] = 0x02;
			iBuf[1] = (byte)(signBit + size);
			return iBuf;
		}

		public override void setDigestAlg(string algOid, byte[] algParams)
		{
			// Unknown OIDs throw before the base class records the algorithm, so ckmDigest and the
			// base state stay in step.
			switch (algOid) {
				case "1.3.14.3.2.26":         ckmDigest = CKM.CKM_SHA_1;   break;
				case "2.16.840.1.101.3.4.2.1":ckmDigest = CKM.CKM_SHA256;  break;
				case "2.16.840.1.101.3.4.2.2":ckmDigest = CKM.CKM_SHA384;  break;
				case "2.16.840.1.101.3.4.2.3":ckmDigest = CKM.CKM_SHA512;  break;
				case "2.16.840.1.101.3.4.2.4":ckmDigest = CKM.CKM_SHA224;  break;
				case "2.16.840.1.101.3.4.2.7":ckmDigest = CKM.CKM_SHA3_224;break;
				case "2.16.840.1.101.3.4.2.8":ckmDigest = CKM.CKM_SHA3_256;break;
				case "2.16.840.1.101.3.4.2.9":ckmDigest = CKM.CKM_SHA3_384;break;
				case "2.16.840.1.101.3.4.2.10":ckmDigest= CKM.CKM_SHA3_512;break;
				default: throw new DsAlgorithmException();
			}
			base.setDigestAlg(algOid, algParams);
		}

		public override byte[] getPublicKeyInfo()
		{
			// Looks up the object bound to the private key with kind 2 and reads its point and
			// curve parameters from it.
			uint pubKey = session.getBindedObjectHandle(privKey, 2u);

			byte[] ecPoint;
			byte[] params_;

			CK_ATTRIBUTE[] attrArray = new CK_ATTRIBUTE[2];
			attrArray[0].type = (uint)CKA.EC_POINT;
			attrArray[1].type = (uint)CKA.EC_PARAMS;

			try {
				session.getAttributeValue(pubKey, ref attrArray);
				ecPoint = new byte[attrArray[0].ulValueLen];
				params_ = new byte[attrArray[1].ulValueLen];
				System.Runtime.InteropServices.Marshal.Copy(attrArray[0].pValue, ecPoint, 0, ecPoint.Length);
				System.Runtime.InteropServices.Marshal.Copy(attrArray[1].pValue, params_, 0, params_.Length);
			} finally {
				for (int i=0; i < attrArray.Length; i++)
					AttributeUtil.freeAttribute(ref attrArray[i]);
			}

			// makes pubKeyInfo (like public key sequence)
			DerEncoder drp = new DerEncoder();
			// Builds SEQUENCE { SEQUENCE { algorithm OID, curve parameters }, BIT STRING point }.
			drp.SeqBegin();
			drp.SeqBegin();
			drp.addOid("1.2.840.10045.2.1");
			drp.addObject(params_);
			drp.SeqEnd();
			// Takes the element named "Q" out of the token's point value before it is put into the
			// bit string.
			ecPoint = Ddec.TryGetElementBuf(ecPoint, "Q");
			drp.addBitstring(ecPoint, ecPoint.Length, 0);
			drp.SeqEnd();
		
			return drp.getEncoded();
		}
		
		public override void deleteContainer()
		{
			uint privDataObj = 0;
			uint certObj = 0;
			
			// A missing bound object is ignored; only objects that were found are destroyed.
			try {
				privDataObj = session.getBindedObjectHandle(privKey, 2u);
			} catch {}
			
			try {
				certObj = session.getBindedObjectHandle(privKey, 1u);
			} catch {}
			
			
			session.destroyObject(privKey);
			privKey = 0;
			
			if (privDataObj != 0)
				session.destroyObject(privDataObj);
			
			if (certObj != 0)
				session.destroyObject(certObj);

			// Closes the session, so the instance cannot be used after this.
			cleanup();
		}

		public override void digestUpdate(byte[] data)
		{
			if (!digestInitialized) {
				session.digestInit(ckmDigest, null);
				digestInitialized = true;
			}
			session.digestUpdate(data);
		}

		public override byte[] digestGet()
		{
			digestInitialized = false;
			byte[] digest;
			session.digestFinal(out digest);
			return digest;
		}
		
		public override void signatureUpdate(byte[] data)
		{
			digestUpdate(data);
		}
		
		/// <summary>
		/// Throws unless signatureUpdate or digestUpdate ran since the last digestGet.
		/// </summary>
		public override byte[] signatureGet()
		{
			if (!digestInitialized)
				throw new DsInvalidOperationException();
			
			byte[] data = digestGet();

			// The finished digest is signed on the token, which returns r and s as equal halves.
			session.signInit(0x1041u, privKey);
		
			byte[] encoded;
			session.sign(data, out encoded);
			
			int itemSize = encoded.Length / 2;
			byte[] itemR = encodeDerInt(encoded, 0, itemSize);
			byte[] itemS = encodeDerInt(encoded, itemSize, itemSize);
			int innerSize = itemR.Length + itemS.Length;
			// A second length byte is added only when the content is 128 bytes or more. Example
			// with P-256: about 70 bytes of content give the short form 30 46; with P-521, 138
			// bytes give 30 81 8A.
			int totalHeaderSize = 2 + ((innerSize >> 7) & 1);
			int totalSize = totalHeaderSize + innerSize;
		
			encoded = new byte[totalSize];
			Array.Copy(itemR, 0, encoded, totalHeaderSize, itemR.Length);
			Array.Copy(itemS, 0, encoded, totalHeaderSize + itemR.Length, itemS.Length);
			encoded[0] = 0x30;
			// With a two-byte header this 0x80 is overwritten by the next line, leaving the
			// short-form length.
			encoded[1] = (byte)(0x80 | (totalHeaderSize - 2));
			encoded[totalHeaderSize - 1] = (byte)innerSize;
			return encoded;
		}

		public override byte[] agreementCreateSecret(byte[] pubData, int cmode)
		{
			// Rejects a null peer point or one longer than 145 bytes.
			if ((pubData == null) || (pubData.Length > 145))
				throw new DsAlgorithmException();
			
			if (cmode > 1)
				throw new DsAlgorithmException();
			
			// cmode 1 selects one derive mechanism, and 0 selects the other.
			uint prc = 0x1051u;
			if ((cmode & 1) == 0)
				prc = 0x1050u;
			
			CK_ECDH1_DERIVE_PARAMS derParams = new CK_ECDH1_DERIVE_PARAMS();
			
			derParams.pPublicData = KernelUtil.AllocHGlobal(pubData.Length);
			System.Runtime.InteropServices.Marshal.Copy(pubData, 0, derParams.pPublicData, pubData.Length);
			derParams.ulPublicDataLen = (uint)pubData.Length;
			derParams.kdf = (uint)CKD.CKD_NULL;
			
			CK_MECHANISM mech = new CK_MECHANISM();
			uint shKey;
			
			try {
				mech.mechanism = prc;
				mech.pParameter = KernelUtil.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf((object)derParams));
				System.Runtime.InteropServices.Marshal.StructureToPtr((object)derParams, mech.pParameter, false);
				mech.ulParameterLen = (uint)(System.Runtime.InteropServices.Marshal.SizeOf((object)derParams));
				
				// The secret is derived as a generic-secret object; its value is read and the
				// object destroyed below.
				shKey = session.deriveKey(mech, privKey, CKK.CKK_GENERIC_SECRET);
			} finally {
				KernelUtil.FreeHGlobal(mech.pParameter);
				KernelUtil.FreeHGlobal(derParams.pPublicData);
				KernelUtil.FreeHGlobal(derParams.pSharedData);
			}
			
			byte[] sharedSecret = session.getAttributeValue(shKey, (uint)CKA.VALUE);
			session.destroyObject(shKey);
			
			return sharedSecret;
		}
		
		public override byte[] decryptSessionKey(string algOid, byte[] algParams, byte[] encryptedKey,
			string pubDataOid, byte[] pubData, byte[] sharedData)
		{
			// Later checks override earlier ones; any OID matching none of them throws.
			int cmode = -1;
			if (algOid.Equals("1.3.133.16.840.63.0.2"))
				cmode = 0;
			if (algOid.Equals("1.3.133.16.840.63.0.3"))
				cmode = 1;
			if (algOid.StartsWith("1.3.132.1.11."))
				cmode = 0;
			if (algOid.StartsWith("1.3.132.1.14."))
				cmode = 1;
			if (cmode < 0)
				throw new DsAlgorithmException();

			byte[] secret = agreementCreateSecret(pubData, cmode);

			SymmetricWrappingAlg wa = algs.getSymmetricWrappingAlg(algOid, algParams, secret, sharedData, 0);

			if (wa == null)
				throw new DsAlgorithmException(algOid);

			byte[] key = wa.unwrap(encryptedKey);

			// A null result from unwrap is reported as corrupted data rather than returned.
			if (key == null)
				throw new DsDataCorruptedException("unwrap");

			return key;
		}
	}
}
