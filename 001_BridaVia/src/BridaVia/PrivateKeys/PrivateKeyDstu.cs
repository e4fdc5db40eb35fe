/*
 * Finds certificate files in a folder and runs signing, hashing, key agreement and session-key
 * unwrapping with an elliptic-curve private key held in a PKCS#11 session. CertstoreDir scans one
 * directory's .crt and .cer files and returns the encoding of the first one whose fields match the
 * DER input; the mode argument picks which fields are compared. PrivateKeyDstu finds or generates
 * a private-key object handle, reads an element of its EC parameters into derSBox, and sends
 * digest and signature work either to the token or to a software digest from an algorithm factory.
 * Update calls set up their operation on first use, and the matching get call clears that state,
 * so each message needs its updates followed by one get. A key that opened its own session closes
 * it in cleanup.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text;


namespace BridaVia.Certificates
{
	public class CertstoreDir : CertificateFinder {
		private string folder;
		public CertstoreDir(string folderPath) {
			folder=folderPath;
		}
		/// <summary>
		/// Mode 0 matches both the serial against the DER element at "Ssi" and the issuer DN
		/// against "Ss". Mode 1 matches the whole of data against the subject key identifier, and
		/// mode 2 matches it against the subject DN. Any other mode never breaks out of the loop,
		/// so it returns null. A missing folder, a malformed mode-0 input or an unreadable
		/// directory also returns null.
		/// </summary>
		public override byte[] findCertificate(int fcmMode,byte[] data) {
			Pointer ssi=new Pointer((byte[])null);
			int ssiLen=0;
			Pointer ss=new Pointer((byte[])null);
			int ssLen=0;
			byte[] serial;
			byte[] keyId;
			byte[] subject;
			if (folder==null) {
				return null;
			}
			if (fcmMode==0) {
				if (Ddec.DerGetElementPtr(data,"Ssi",out ssi,out ssiLen)!=0) {
					return null;
				}
				if (Ddec.DerGetElementPtr(data,"Ss",out ss,out ssLen)!=0) {
					return null;
				}
			}
			string[] fileList;
			try {
				// The "*.c*" pattern only narrows the listing; the exact extension check below
				// decides which files count.
				fileList=System.IO.Directory.GetFiles(folder,"*.c*",System.IO.SearchOption.TopDirectoryOnly);
			}
			catch (System.Exception) {
				return null;
			}
			Certificate foundCert=null;
			bool found=false;
			foreach (string name in fileList) {
				if (name.ToLowerInvariant().EndsWith(".crt") || name.ToLowerInvariant().EndsWith(".cer")) {
					// Hidden, system and directory entries are skipped, so a folder named like a
					// certificate file is never parsed.
					if ((System.IO.File.GetAttributes(name)&(System.IO.FileAttributes.Hidden|System.IO.FileAttributes.System|System.IO.FileAttributes.Directory))==0) {
						try {
							// found is set before parsing and cleared at the bottom unless a break
							// skips that line, so it is true only for the certificate that
							// matched. A file that throws while parsing is swallowed and counts as
							// no match.
							found=true;
							foundCert=new Certificate(name);
							if (fcmMode==0) {
								serial=foundCert.getSerial();
								if (ssi.CompareTo(serial)) {
									byte[] certIssuer=foundCert.getIssuerDN();
									if (CertificateFinder.compareToDN(ss._data,ss._pos,ssLen,certIssuer)) {
										break;
									}
								}
							}
							if (fcmMode==1) {
								keyId=foundCert.getSubjectKeyIdentifier();
								if (new Pointer(data).CompareTo(keyId)) {
									break;
								}
							}
							if (fcmMode==2) {
								subject=foundCert.getSubjectDN();
								if (new Pointer(data).CompareTo(subject)) {
									break;
								}
							}
						}
						catch	{
						}
						found=false;
					}
				}
			}
			if (found) {
				return foundCert.getEncoded();
			}
			return null;
		}
	}
}


namespace BridaVia.PrivateKeys
{
	using System.Runtime.InteropServices;

	using BridaVia.Algorithms;
	using BridaVia.KeyStores;
	using BridaVia.Pkcs11.Wrapper;
	using CK_ECDH1_DERIVE_PARAMS=BridaVia.PrivateKeys.Pkcs11.Wrapper.CK_ECDH1_DERIVE_PARAMS;

	public class PrivateKeyDstu : PrivateKeyDstuAbstract {
		private const uint MECH_GOST34311=0x80420021u;
		private const uint MECH_DSTU4145=0x80420031u;
		private const uint MECH_DSTU4145_GOST34311=0x80420032u;
		private const uint MECH_DSTU4145_KEY_PAIR_GEN=0x80420042u;
		private const uint MECH_DSTU4145_DERIVE=0x80420043u;
		private const uint MECH_DSTU4145_DERIVE_COFACTOR=0x80420044u;
		private const uint MECH_GOST28147_KEY_WRAP=0x80420016u;
		private const uint KDF_GOST34311=0x80420211u;
		private const uint KEY_TYPE_GENERIC_SECRET=0x10u;
		private const uint KEY_TYPE_GOST28147=0x80420111u;
		private const uint ATTR_CLASS=0x0u;
		private const uint ATTR_VALUE=0x11u;
		private const uint ATTR_ID=0x102u;
		private const uint ATTR_EC_PARAMS=0x180u;
		private const uint ATTR_EC_POINT=0x181u;
		private const uint OBJ_PRIVATE_KEY=0x3u;
		private const uint BIND_SEED=1u;
		private const uint BIND_PUBKEY=2u;
		private const uint BIND_PRIVKEY=3u;
		private const uint ERR_KEY_HANDLE_INVALID=0x60u;
		private const uint ERR_OBJECT_HANDLE_INVALID=0x82u;
		private const uint ERR_BAD_KEY_LENGTH=0x70000004u;
		private const int CMODE_COFACTOR=0x01;
		private const int CMODE_GOST_WRAP=0x10;
		private const int CMODE_KDF_NULL=0x20;

		private uint ckmDigest=MECH_GOST34311;
		protected Pkcs11Session session;
		protected uint privKey;
		protected byte[] derSBox;
		protected bool digestInitialized;
		protected bool signInitialized;

		private MessageDigestAlg digestAlg;
		private CryptoAlgorithmFactory algs;
		private bool cloned;
		protected PrivateKeyDstu() {
			digestInitialized=false;
			signInitialized=false;
		}
		/// <summary>
		/// pubKeyInfo must hold the public point as an OCTET STRING (tag 0x04) at path "SsG" with a
		/// one-byte length of at most 64. The curve OID at "SSD" decides the byte order of that
		/// point.
		/// </summary>
		public PrivateKeyDstu(Pkcs11Session session,byte[] pubKeyInfo) {
			this.session=session;
			string curveOid;
			byte[] pubKey;
			if (Ddec.DerGetElementForward(pubKeyInfo,"SsG",out pubKey)!=0) {
				throw new DsDataNotFoundException();
			}
			if (pubKey[0]!=0x04 || pubKey[1]>64) {
				throw new DsException(ERR_BAD_KEY_LENGTH);
			}
			if (Ddec.DerGetElementOid(pubKeyInfo,"SSD",out curveOid)!=0) {
				throw new DsDataNotFoundException();
			}
			// For this curve the point bytes after the two-byte header are reversed in place. For
			// example, {04,03,a,b,c} becomes {04,03,c,b,a}, so the token lookup by EC_POINT sees
			// the order it stores.
			if (curveOid.Equals("1.2.804.2.1.1.1.1.3.1.1.1.1")) {
				byte[] key=new byte[pubKey.Length-2];
				Array.Copy(pubKey,2,key,0,key.Length);
				Array.Reverse(key);
				Array.Copy(key,0,pubKey,2,key.Length);
			}
			try{
				privKey=session.getPrivateKeyHandle(null,ATTR_EC_POINT,pubKey);
			} catch (Pkcs11Exception e) {
				if (e.getErrorCode()==ERR_OBJECT_HANDLE_INVALID) {
					session.getPublicKeyHandle(null,ATTR_EC_POINT,pubKey);
					throw new Pkcs11Exception(ERR_KEY_HANDLE_INVALID);
				}
				throw;
			}
			refreshParams();
			digestInitialized=false;
			signInitialized=false;
		}
		public PrivateKeyDstu(Pkcs11Session session,uint objHandle) {
			this.session=session;
			// The first four bytes of the class attribute are read as a uint. Anything other than
			// a private-key class is treated as a related object, and its bound private key is
			// looked up instead.
			byte[] rb=session.getAttributeValue(objHandle,ATTR_CLASS);
			uint handle=System.BitConverter.ToUInt32(rb,0);
			if (handle==OBJ_PRIVATE_KEY) {
				privKey=objHandle;
			} else {
				privKey=session.getBindedObjectHandle(objHandle,BIND_PRIVKEY);
			}
			refreshParams();
			digestInitialized=false;
			signInitialized=false;
		}
		/// <summary>
		/// This constructor keeps the caller's session and leaves cloned false, so cleanup never
		/// closes that session.
		/// </summary>
		public PrivateKeyDstu(Pkcs11Session session,bool permanent,string label,int keyLength,byte[] keyParams) {
			this.session=session;
			generateKey(permanent,true,label,keyLength,keyParams);
			refreshParams();
			digestInitialized=false;
			signInitialized=false;
		}
		/// <summary>
		/// This constructor opens its own session and marks it cloned. A zero privHandle makes it
		/// generate a new permanent key, and any failure closes the new session before rethrowing.
		/// </summary>
		public PrivateKeyDstu(KeyStore ks,long ksId,Pkcs11Session baseSession,uint privHandle,string label,
				bool allowEncryption,string algOid,int keyLength,byte[] keyParams,CryptoAlgorithmFactory algs) {
			this.algs=algs;
			session=baseSession.newSession();
			privKey=privHandle;
			cloned=true;
			try {
				if (privHandle==0) {
					generateKey(true,allowEncryption,label,keyLength,keyParams);
				}
				refreshParams();
			} catch {
				cleanup();
				throw;
			}
			digestInitialized=false;
			signInitialized=false;
		}
		/// <summary>
		/// The finalizer closes the session only when this instance opened it, because cleanup
		/// checks cloned.
		/// </summary>
		~PrivateKeyDstu() {
			if (session!=null) {
				cleanup();
			}
		}
		/// <summary>
		/// The clone shares the token key handle and derSBox but gets its own session. Its digest
		/// and signature flags start false, so a clone never continues an operation in progress on
		/// this instance.
		/// </summary>
		public override PrivateKey clone() {
			PrivateKeyDstu pk=new PrivateKeyDstu();
			pk.session=session.newSession();
			pk.cloned=true;
			pk.privKey=privKey;
			pk.derSBox=this.derSBox;
			pk.internationalMode=this.internationalMode;
			pk.algs=this.algs;
			pk.setDigestAlg(getDigestOid(),getDigestParams());
			return pk;
		}
		public override void cleanup() {
			if (cloned) {
				session.closeSilent();
				session=null;
			}
		}
		public uint getHandle() {
			return privKey;
		}
		public Pkcs11Session getSession() {
			return session;
		}
		protected void generateKey(bool permanent,bool encAllowed,string label,int keyLength,byte[] keyParams) {
			string suffix;
			CK_ATTRIBUTE[] pubT;
			CK_ATTRIBUTE[] priT;
			uint pub;
			uint pri;
			uint i;
			uint j;
			byte[] attrVal;
			byte[] attrEcParam;
			DateTime currDate;
			long timeStamp;
			// The default label is built from the clock. Ticks shifted right 20 bits are formatted
			// as 16 hex digits and the last 8 are kept. For example, 0x0000000ABCDEF012 gives
			// "cl3keyd" + "BCDEF012".
			if (label == null) {
				currDate = System.DateTime.Now;
				timeStamp = currDate.Ticks>>20;
				suffix = timeStamp.ToString("X16");
				suffix=suffix.Substring(suffix.Length-8,8);
				label="cl3keyd"+suffix;
			}
			// With no explicit parameters, keyLength picks a predefined parameter set.
			if (keyParams==null) {
				keyParams=getParamsByKeylen(keyLength);
			}
			pubT=new CK_ATTRIBUTE[3];
			pubT[0]=AttributeUtil.createAttribute(CKA.TOKEN,permanent);
			pubT[1]=AttributeUtil.createAttribute(CKA.LABEL,Encoding.UTF8.GetBytes(label));
			pubT[2]=AttributeUtil.createAttribute(CKA.EC_PARAMS,keyParams);
			priT=new CK_ATTRIBUTE[7];
			priT[0]=AttributeUtil.createAttribute(CKA.TOKEN,permanent);
			priT[1]=AttributeUtil.createAttribute(CKA.LABEL,Encoding.UTF8.GetBytes(label));
			priT[2]=AttributeUtil.createAttribute(CKA.PRIVATE,true);
			priT[3]=AttributeUtil.createAttribute(CKA.SENSITIVE,true);
			priT[4]=AttributeUtil.createAttribute(CKA.EXTRACTABLE,false);
			priT[5]=AttributeUtil.createAttribute(CKA.SIGN,true);
			priT[6]=AttributeUtil.createAttribute(CKA.DERIVE,encAllowed);
			// The templates are freed in finally, so their buffers are released even when key
			// generation throws.
			try {
				session.generateKeyPair(MECH_DSTU4145_KEY_PAIR_GEN,pubT,priT,out pub,out pri);
			} finally {
				for (i=0; i<pubT.Length; i++) {
					AttributeUtil.freeAttribute(ref pubT[i]);
				}
				for (j=0; j<priT.Length; j++) {
					AttributeUtil.freeAttribute(ref priT[j]);
				}
			}
			privKey=pri;
			// The eight bytes that follow the two-byte header of the public point become CKA_ID on
			// both objects, which ties the pair together. The point value must therefore be at
			// least 10 bytes long.
			attrVal=session.getAttributeValue(pub,ATTR_EC_POINT);
			attrEcParam=new byte[8];
			Array.Copy(attrVal,2,attrEcParam,0,8);
			session.setAttributeValue(pri,ATTR_ID,attrEcParam);
			session.setAttributeValue(pub,ATTR_ID,attrEcParam);
		}
		/// <summary>
		/// derSBox is cleared first, so if reading EC_PARAMS throws, no stale value from an earlier
		/// key is left behind. TryGetElementBuf may also set it to null when "Sxq" is absent.
		/// </summary>
		protected void refreshParams() {
			byte[] ecParams;
			derSBox=null;
			ecParams=session.getAttributeValue(privKey,ATTR_EC_PARAMS);
			derSBox=Ddec.TryGetElementBuf(ecParams,"Sxq");
		}
		/// <summary>
		/// ckmDigest 0 means the digest runs in software through algs, and only MECH_GOST34311 runs
		/// in the token. An unknown OID throws before the base call, so the previous algorithm
		/// stays in effect.
		/// </summary>
		public override void setDigestAlg(string algOid,byte[] algParams) {
			switch (algOid) {
			case "1.2.804.2.1.1.1.1.2.1":
				ckmDigest=MECH_GOST34311;
				break;
			case "1.2.804.2.1.1.1.1.2.2.1":
				ckmDigest=0;
				break;
			case "1.2.804.2.1.1.1.1.2.2.2":
				ckmDigest=0;
				break;
			case "1.2.804.2.1.1.1.1.2.2.3":
				ckmDigest=0;
				break;
			default:
				throw new DsAlgorithmException();
			}
			base.setDigestAlg(algOid,algParams);
		}
		public override byte[] getPublicKeyInfo() {
			uint pub;
			byte[] pubKey;
			byte[] ecParams;
			CK_ATTRIBUTE[] attrs;
			int i;
			// Both attributes of the bound public key are fetched in one call and copied out of
			// unmanaged memory before being freed.
			pub=session.getBindedObjectHandle(privKey,BIND_PUBKEY);
			attrs=new CK_ATTRIBUTE[2];
			attrs[0].type=ATTR_EC_POINT;
			attrs[1].type=ATTR_EC_PARAMS;
			try {
				session.getAttributeValue(pub,ref attrs);
				pubKey=new byte[attrs[0].ulValueLen];
				ecParams=new byte[attrs[1].ulValueLen];
				Marshal.Copy(attrs[0].pValue,pubKey,0,pubKey.Length);
				Marshal.Copy(attrs[1].pValue,ecParams,0,ecParams.Length);
			} finally {
				for (i=0; i<attrs.Length; i++) {
					AttributeUtil.freeAttribute(ref attrs[i]);
				}
			}
			// The result is SEQUENCE { SEQUENCE { OID, ecParams }, BIT STRING { point } }.
			// ecParams is inserted as-is, so it must already be DER-encoded.
			DerEncoder enc=new DerEncoder();
			enc.SeqBegin();
			enc.SeqBegin();
			enc.addOid("1.2.804.2.1.1.1.1.3.1.1");
			enc.addObject(ecParams);
			enc.SeqEnd();
			enc.BitstringBegin();
			enc.addObject(pubKey);
			enc.BitstringEnd();
			enc.SeqEnd();
			return enc.getEncoded();
		}
		/// <summary>
		/// Failed lookups of the bound public-key and seed objects are ignored and leave their
		/// handles at 0, so only the objects that were found are destroyed.
		/// </summary>
		public override void deleteContainer() {
			uint pubObject=0;
			uint seedObject=0;
			try {
				pubObject=session.getBindedObjectHandle(privKey,BIND_PUBKEY);
			} catch {}
			try {
				seedObject=session.getBindedObjectHandle(privKey,BIND_SEED);
			} catch {}
			session.destroyObject(privKey);
			privKey=0;
			if (pubObject!=0) {
				session.destroyObject(pubObject);
			}
			if (seedObject!=0) {
				session.destroyObject(seedObject);
			}
			cleanup();
		}
		/// <summary>
		/// The token digest is started on the first update with derSBox as its parameter. The
		/// software digest is created from the current digest OID and parameters.
		/// </summary>
		public override void digestUpdate(byte[] data) {
			if (ckmDigest==MECH_GOST34311) {
				if (!digestInitialized) {
					session.digestInit(ckmDigest,derSBox);
					digestInitialized=true;
				}
				session.digestUpdate(data);
			} else {
				if (!digestInitialized) {
					digestAlg=algs.getDigestAlg(getDigestOid(),getDigestParams(),null);
					if (digestAlg==null) {
						throw new DsAlgorithmException();
					}
					digestInitialized=true;
				}
				digestAlg.update(data);
			}
		}
		public override byte[] digestGet() {
			byte[] digest;
			// The flag is cleared before finalizing, so the next update starts a fresh digest even
			// if finalization throws.
			digestInitialized=false;
			if (ckmDigest==MECH_GOST34311) {
				session.digestFinal(out digest);
				return digest;
			} else {
				return digestAlg.getDigest();
			}
		}
		/// <summary>
		/// For the token digest, the combined mechanism hashes and signs inside the token. For any
		/// other digest, the data goes into the digest state that signatureGet finalizes.
		/// </summary>
		public override void signatureUpdate(byte[] data) {
			if (ckmDigest==MECH_GOST34311) {
				if (!signInitialized) {
					session.signInit(MECH_DSTU4145_GOST34311,privKey);
					signInitialized=true;
				}
				session.signUpdate(data);
			} else {
				digestUpdate(data);
			}
		}
		public override byte[] signatureGet() {
			byte[] sig;
			byte[] digest;
			signInitialized=false;
			if (ckmDigest==MECH_GOST34311) {
				session.signFinal(out sig);
			} else {
				// The software path finalizes the digest first and then signs the hash in one call
				// with the plain mechanism.
				digest=digestGet();
				session.signInit(MECH_DSTU4145,privKey);
				session.sign(digest,out sig);
			}
			// In international mode the signature is wrapped in a DER OCTET STRING. A 64-byte
			// signature becomes 04 40 plus its 64 bytes, and a 128-byte one becomes 04 81 80 plus
			// its 128 bytes. Array.Copy handles the overlapping shift within the same array.
			if (internationalMode) {
				int len=sig.Length;
				if (len<128) {
					Array.Resize(ref sig,len+2);
					Array.Copy(sig,0,sig,2,len);
					sig[0]=0x04;
					sig[1]=(byte)len;
				} else {
					Array.Resize(ref sig,len+3);
					Array.Copy(sig,0,sig,3,len);
					sig[0]=0x04;
					sig[1]=0x81;
					sig[2]=(byte)len;
				}
			}
			return sig;
		}
		public override byte[] agreementCreateSecret(byte[] pubData,int cmode) {
			uint mechanism;
			CK_ECDH1_DERIVE_PARAMS dp;
			CK_MECHANISM mech;
			uint key;
			byte[] val;
			// The peer point is limited to 3–68 bytes, and its length byte to at most 64. Only
			// cmode values up to 1 pass this check, and bit 0 selects the cofactor derivation
			// mechanism.
			if (pubData.Length<3 || pubData.Length>68 || pubData[1]>64) {
				throw new DsAlgorithmException();
			}
			if (cmode>1) {
				throw new DsAlgorithmException();
			}
			pubData=(byte[])pubData.Clone();
			mechanism=MECH_DSTU4145_DERIVE_COFACTOR;
			if ((cmode&1)==0) {
				mechanism=MECH_DSTU4145_DERIVE;
			}
			dp=new CK_ECDH1_DERIVE_PARAMS();
			dp.pPublicData=KernelUtil.AllocHGlobal(pubData.Length);
			Marshal.Copy(pubData,0,dp.pPublicData,pubData.Length);
			dp.ulPublicDataLen=(uint)pubData.Length;
			dp.kdf=0x00000001;
			mech=new CK_MECHANISM();
			try {
				mech.mechanism=mechanism;
				mech.pParameter=KernelUtil.AllocHGlobal(Marshal.SizeOf(dp));
				Marshal.StructureToPtr(dp,mech.pParameter,false);
				mech.ulParameterLen=(uint)Marshal.SizeOf(dp);
				// The derived secret exists only as a token object. Its value is read out and the
				// object is destroyed.
				key=session.deriveKey(mech,privKey,KEY_TYPE_GENERIC_SECRET);
			} finally {
				KernelUtil.FreeHGlobal(mech.pParameter);
				KernelUtil.FreeHGlobal(dp.pPublicData);
				KernelUtil.FreeHGlobal(dp.pSharedData);
			}
			val=session.getAttributeValue(key,ATTR_VALUE);
			session.destroyObject(key);
			return val;
		}
		public override byte[] decryptSessionKey(string algOid,byte[] algParams,byte[] encryptedKey,
				string pubDataOid,byte[] pubData,byte[] sharedData) {
			// Each accepted OID sets its own flag combination, and an unknown OID leaves ckm at
			// -1. For example, the ".3.4.0" OID gives KDF_NULL|GOST_WRAP|COFACTOR, which selects
			// cofactor derivation, the wrap path and a KDF of 0.
			int ckm=-1;
			uint mechanism;
			if (algOid.Equals("1.2.804.2.1.1.1.1.3.4")) {
				ckm=CMODE_GOST_WRAP|CMODE_COFACTOR;
			}
			if (algOid.Equals("1.2.804.2.1.1.1.1.3.5")) {
				ckm=CMODE_GOST_WRAP;
			}
			if (algOid.Equals("1.2.804.2.1.1.1.1.3.7")) {
				ckm=CMODE_COFACTOR;
			}
			if (algOid.Equals("1.2.804.2.1.1.1.1.3.8")) {
				ckm=0;
			}
			if (algOid.Equals("1.2.804.2.1.1.1.1.3.4.0")) {
				ckm=CMODE_KDF_NULL|CMODE_GOST_WRAP|CMODE_COFACTOR;
			}
			if (algOid.Equals("1.2.804.2.1.1.1.1.3.5.0")) {
				ckm=CMODE_KDF_NULL|CMODE_GOST_WRAP;
			}
			if (ckm<0) {
				throw new DsAlgorithmException();
			}
			if (pubData.Length<3 || pubData.Length>68 || pubData[1]>64) {
				throw new DsAlgorithmException();
			}
			byte[] peerKey=(byte[])pubData.Clone();
			// For this curve the peer point body is reversed while its header is kept.
			// {04,03,a,b,c} grows to {04,03,a,b,c,03,04}, is reversed to {04,03,c,b,a,03,04}, and
			// is then trimmed to {04,03,c,b,a}.
			if (pubDataOid.Equals("1.2.804.2.1.1.1.1.3.1.1.1.1")) {
				Array.Resize(ref peerKey,peerKey.Length+2);
				peerKey[peerKey.Length-2]=peerKey[1];
				peerKey[peerKey.Length-1]=peerKey[0];
				Array.Reverse(peerKey);
				Array.Resize(ref peerKey,peerKey.Length-2);
			}
			mechanism=MECH_DSTU4145_DERIVE_COFACTOR;
			if ((ckm&CMODE_COFACTOR)==0) {
				mechanism=MECH_DSTU4145_DERIVE;
			}
			string gmTable;
			CK_ECDH1_DERIVE_PARAMS dp;
			CK_MECHANISM mech;
			uint tempKey;
			uint key;
			CK_ATTRIBUTE[] keyAttr;
			byte[] key_value;
            // The wrap path accepts only the S-box OID given in algParams at "SD". It derives a
            // temporary GOST28147 key with KDF_GOST34311, or with KDF 0 under CMODE_KDF_NULL, and
            // then unwraps encryptedKey with it inside the token.
            if ((ckm & CMODE_GOST_WRAP) != 0)
            {

                if (Ddec.DerGetElementOid(algParams,"SD",out gmTable) != 0) {
					throw new DsAlgorithmException();
				}
				if (!gmTable.Equals("1.2.804.2.1.1.1.1.1.1.5")) {
					throw new DsAlgorithmException();
				}
				dp=new CK_ECDH1_DERIVE_PARAMS();
				if (peerKey!=null) {
					dp.pPublicData=KernelUtil.AllocHGlobal(peerKey.Length);
					Marshal.Copy(peerKey,0,dp.pPublicData,peerKey.Length);
					dp.ulPublicDataLen=(uint)peerKey.Length;
				}
				if (sharedData!=null) {
					dp.pSharedData=KernelUtil.AllocHGlobal(sharedData.Length);
					Marshal.Copy(sharedData,0,dp.pSharedData,sharedData.Length);
					dp.ulSharedDataLen=(uint)sharedData.Length;
				}
				dp.kdf=KDF_GOST34311;
				if ((ckm&CMODE_KDF_NULL)!=0) {
					dp.kdf=0;
				}
				mech=new CK_MECHANISM();
				try {
					mech.mechanism=mechanism;
					mech.pParameter=KernelUtil.AllocHGlobal(Marshal.SizeOf(dp));
					Marshal.StructureToPtr(dp,mech.pParameter,false);
					mech.ulParameterLen=(uint)Marshal.SizeOf(dp);
					tempKey=session.deriveKey(mech,privKey,KEY_TYPE_GOST28147);
				} finally {
					KernelUtil.FreeHGlobal(mech.pParameter);
					KernelUtil.FreeHGlobal(dp.pPublicData);
					KernelUtil.FreeHGlobal(dp.pSharedData);
				}
				key=session.unwrapKey(MECH_GOST28147_KEY_WRAP,tempKey,encryptedKey,KEY_TYPE_GOST28147,true);
				keyAttr=new CK_ATTRIBUTE[1];
				keyAttr[0].type=ATTR_VALUE;
				try {
					session.getAttributeValue(key,ref keyAttr);
					key_value=new byte[keyAttr[0].ulValueLen];
					Marshal.Copy(keyAttr[0].pValue,key_value,0,key_value.Length);
				} finally {
					AttributeUtil.freeAttribute(ref keyAttr[0]);
				}
				// Both the temporary key and the unwrapped key are destroyed after the value is
				// read, so no token objects are left over.
				session.destroyObject(tempKey);
				session.destroyObject(key);
				return key_value;
			}
			// Without token wrapping, a generic secret is derived and read out. The factory then
			// builds a software unwrapping algorithm from that secret and sharedData, and a null
			// result from it is reported as corrupted data.
			dp=new CK_ECDH1_DERIVE_PARAMS();
			dp.pPublicData=KernelUtil.AllocHGlobal(peerKey.Length);
			Marshal.Copy(peerKey,0,dp.pPublicData,peerKey.Length);
			dp.ulPublicDataLen=(uint)peerKey.Length;
			dp.kdf=0x00000001;
			mech=new CK_MECHANISM();
			try {
				mech.mechanism=mechanism;
				mech.pParameter=KernelUtil.AllocHGlobal(Marshal.SizeOf(dp));
				Marshal.StructureToPtr(dp,mech.pParameter,false);
				mech.ulParameterLen=(uint)Marshal.SizeOf(dp);
				key=session.deriveKey(mech,privKey,KEY_TYPE_GENERIC_SECRET);
			} finally {
				KernelUtil.FreeHGlobal(mech.pParameter);
				KernelUtil.FreeHGlobal(dp.pPublicData);
				KernelUtil.FreeHGlobal(dp.pSharedData);
			}
			byte[] sessKey=session.getAttributeValue(key,ATTR_VALUE);
			session.destroyObject(key);
			SymmetricWrappingAlg swAlg=algs.getSymmetricWrappingAlg(algOid,algParams,sessKey,sharedData,0);
			if (swAlg==null) {
				throw new DsAlgorithmException(algOid);
			}
			byte[] encKey=swAlg.unwrap(encryptedKey);
			if (encKey==null) {
				throw new DsDataCorruptedException("unwrap");
			}
			return encKey;
		}
	}
}
