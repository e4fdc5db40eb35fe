/*
 * Represents an RSA private key held on a PKCS#11 token and used through a Pkcs11Session. The key
 * is found by its modulus from a SubjectPublicKeyInfo, taken from an object handle, or generated
 * on the token. Signing, hashing and session-key decryption then run as token operations on that
 * handle. Digest and sign operations open on the first update, and their updates add to one
 * operation until the matching get call closes it. Instances marked cloned own their session and
 * close it in cleanup or the finalizer; the others leave the caller's session open.
 */
using System;
using BridaVia;
using BridaVia.Pkcs11;
using BridaVia.Pkcs11.Wrapper;
using BridaVia.Algorithms;

namespace BridaVia.PrivateKeys
{
    /*
    * RSA private key
    */
    public class PrivateKeyRsa : PrivateKeyRsaAbstract
    {
        /// <summary>
        /// PKCS#11 attribute, object class, return code and mechanism values passed to the session.
        /// </summary>
        private const uint CKA_CLASS = 0x000;
        private const uint CKA_ID = 0x102;
        private const uint CKA_MODULUS = 0x120;
        private const uint CKA_PUBLIC_EXPONENT = 0x122;

        private const uint CKO_CERTIFICATE = 1;
        private const uint CKO_PUBLIC_KEY = 2;
        private const uint CKO_PRIVATE_KEY = 3;

        private const uint CKR_KEY_HANDLE_INVALID = 0x60;
        private const uint CKR_OBJECT_HANDLE_INVALID = 0x82;

        private const uint CKM_RSA_PKCS_KEY_PAIR_GEN = 0x000;
        private const uint CKM_RSA_PKCS = 0x001;
        private const uint CKM_SHA1_RSA_PKCS = 0x006;
        private const uint CKM_SHA256_RSA_PKCS = 0x040;
        private const uint CKM_SHA384_RSA_PKCS = 0x041;
        private const uint CKM_SHA512_RSA_PKCS = 0x042;
        private const uint CKM_SHA224_RSA_PKCS = 0x046;
        private const uint CKM_SHA3_256_RSA_PKCS = 0x060;
        private const uint CKM_SHA3_384_RSA_PKCS = 0x061;
        private const uint CKM_SHA3_512_RSA_PKCS = 0x062;
        private const uint CKM_SHA3_224_RSA_PKCS = 0x066;
        private const uint CKM_SHA_1 = 0x220;
        private const uint CKM_SHA256 = 0x250;
        private const uint CKM_SHA224 = 0x255;
        private const uint CKM_SHA384 = 0x260;
        private const uint CKM_SHA512 = 0x270;
        private const uint CKM_SHA3_256 = 0x2B0;
        private const uint CKM_SHA3_224 = 0x2B5;
        private const uint CKM_SHA3_384 = 0x2C0;
        private const uint CKM_SHA3_512 = 0x2D0;

        /// <summary>
        /// Session used for every token call; cleanup sets it to null only when this instance owns
        /// it.
        /// </summary>
        protected Pkcs11Session session;
        /// <summary>
        /// Token handle of the private key; deleteContainer sets it to 0.
        /// </summary>
        protected uint privKey;
        /// <summary>
        /// Mechanisms for plain hashing and for hash-and-sign. setDigestAlg keeps them in step, and
        /// they stay SHA-1 until it is called.
        /// </summary>
        protected uint ckmDigest = CKM_SHA_1;
        protected uint ckmSignature = CKM_SHA1_RSA_PKCS;

        /// <summary>
        /// True while a digest or sign operation is open on the session, from the first update
        /// until the get call.
        /// </summary>
        protected bool digestInitialized;
        protected bool signInitialized;
        /// <summary>
        /// Set when this instance opened its own session and must close it.
        /// </summary>
        private bool cloned;

        /*
  	    * Find private key by the modulus of the public key.
  	    */
        public PrivateKeyRsa(Pkcs11Session session, byte[] pubKeyInfo)
        {
            // The caller's session is kept but not owned, so cleanup never closes it for this
            // constructor.
            this.session = session;

            string oid;
            // Only checks that an algorithm OID is present; the OID is not used after this.
            if (Ddec.DerGetElementOid(pubKeyInfo, "SSD", out oid) != 0) {
 			    throw new DsDataNotFoundException();
            }

            byte[] keyValue;
            if (Ddec.DerGetElementBuf(pubKeyInfo, "SsG=SI", out keyValue) != 0) {
      		    throw new DsDataNotFoundException();
            }

            // A DER INTEGER gains a leading zero byte when its top bit is set, but the token holds
            // the modulus without it. Reversing, shortening and reversing back drops the first
            // byte, so a 257-byte value 00 C3 ... becomes the 256-byte modulus C3 ....
            if (keyValue.Length > 1 && keyValue[0] == 0) {
                Array.Reverse(keyValue);
                Array.Resize(ref keyValue, keyValue.Length - 1);
                Array.Reverse(keyValue);
            }

            try {
                privKey = session.getPrivateKeyHandle(null, CKA_MODULUS, keyValue);
            } catch (Pkcs11Exception e) {
                // Other token errors propagate unchanged. When no private key matches, the
                // public-key search with the same modulus decides the error, and
                // CKR_KEY_HANDLE_INVALID is raised only if that search returns normally.
                if (e.getErrorCode() != CKR_OBJECT_HANDLE_INVALID) {
                    throw;
                }
                session.getPublicKeyHandle(null, CKA_MODULUS, keyValue);  // This call will throw exception
                throw new Pkcs11Exception(CKR_KEY_HANDLE_INVALID);
            }

            digestInitialized = false;
            signInitialized = false;
        }

        public PrivateKeyRsa(Pkcs11Session session, uint objHandle)
        {
            this.session = session;

            // Reads CKA_CLASS from the first four bytes of the value. If the handle is not itself
            // a private key, the private key bound to that object is looked up instead.
            byte[] objClass = session.getAttributeValue(objHandle, CKA_CLASS);
            uint cln = BitConverter.ToUInt32(objClass, 0);

            if (cln == CKO_PRIVATE_KEY) {
                privKey = objHandle;
            } else {
                privKey = session.getBindedObjectHandle(objHandle, CKO_PRIVATE_KEY);
            }

            digestInitialized = false;
            signInitialized = false;
        }

        /*
	    * Generate key
	    */
        public PrivateKeyRsa(Pkcs11Session session, bool permanent, string label, int keyLength, byte[] keyParams)
        {
            // Uses the caller's session without owning it, and generates a key that may decrypt
            // and unwrap.
            this.session = session;
            generateKey(permanent, true, label, keyLength, keyParams);

            digestInitialized = false;
            signInitialized = false;
        }

        public PrivateKeyRsa(BridaVia.KeyStores.KeyStore ks, long ksId, Pkcs11Session baseSession, uint privHandle, string label, bool allowEncryption, string algOid, int keyLength, byte[] keyParams, BridaVia.Algorithms.CryptoAlgorithmFactory algs)
        {
            // Opens a separate session and marks it owned, so a failure while generating closes
            // that session before the exception is rethrown. A zero privHandle means a new
            // permanent key is generated; any other handle is used as is.
            this.session = baseSession.newSession();
            this.privKey = privHandle;

            cloned = true;

            try
            {
                if (privHandle == 0)
                {
                    generateKey(true, allowEncryption, label, keyLength, keyParams);
                }
            }
            catch
            {
                cleanup();
                throw;
            }

            this.digestInitialized = false;
            this.signInitialized = false;
        }

        ~PrivateKeyRsa()
        {
            // Runs cleanup only while a session is still set; cleanup then closes it only if this
            // instance owns it.
            if (this.session != null)
            {
                cleanup();
            }
        }

        /* PrivateKeyRsaAbstract methods */

        public override PrivateKey clone()
        {
            // The copy gets its own session while sharing the key handle and mechanisms. It starts
            // with no open digest or sign operation, so it can sign apart from this instance.
            PrivateKeyRsa pk = new PrivateKeyRsa();
            pk.session = session.newSession();
            pk.cloned = true;
            pk.privKey = privKey;
            pk.ckmDigest = ckmDigest;
            pk.ckmSignature = ckmSignature;
            pk.digestOid = digestOid;
            pk.digestWithSignOid = digestWithSignOid;
            pk.digestWithSignParams = digestWithSignParams;
            return pk;
        }

        public override void cleanup()
        {
            // Closes only a session this instance opened; a caller's session stays open.
            if (cloned) {
                session.closeSilent();
                session = null;
            }
        }

        public uint getHandle() {
            return privKey;
        }

        public Pkcs11Session getSession() {
            return session;
        }

        protected void generateKey(bool permanent, bool encAllowed, string label, int keyLength, byte[] keyParams)
        {
            if (label == null) {
                // The default label takes Ticks shifted right by 20 (units of about 105 ms),
                // prints them as 16 hex digits and appends the last 8 to "cl3keyr".
                DateTime now = DateTime.Now;
                long s = now.Ticks >> 20;
                string ctrStr = s.ToString("X16");
                ctrStr = ctrStr.Substring(ctrStr.Length - 8, 8);
                label = "cl3keyr" + ctrStr;
            }

            /*
		    * Generate RSA key pair
		    */

            CK_ATTRIBUTE[] puname = new CK_ATTRIBUTE[]{
				AttributeUtil.createAttribute(CKA.TOKEN, permanent),
				AttributeUtil.createAttribute(CKA.LABEL, System.Text.Encoding.UTF8.GetBytes(label)),
				AttributeUtil.createAttribute(CKA.MODULUS_BITS, BitConverter.GetBytes(keyLength)),
				AttributeUtil.createAttribute((CKA)CKA_PUBLIC_EXPONENT, new byte[] { 1, 0, 1 })
			};

            // The private key is token-private, sensitive and not extractable. It may always sign,
            // but may decrypt and unwrap only when encAllowed. The public template sets the
            // modulus length from keyLength as 4 bytes and the exponent to 65537, as the bytes 1,
            // 0, 1.
            CK_ATTRIBUTE[] A_RSAteTemplate = new CK_ATTRIBUTE[]{
				AttributeUtil.createAttribute(CKA.TOKEN, permanent),
				AttributeUtil.createAttribute(CKA.LABEL, System.Text.Encoding.UTF8.GetBytes(label)),
				AttributeUtil.createAttribute(CKA.PRIVATE, true),
				AttributeUtil.createAttribute(CKA.SENSITIVE, true),
				AttributeUtil.createAttribute(CKA.EXTRACTABLE, false),
				AttributeUtil.createAttribute(CKA.SIGN, true),
				AttributeUtil.createAttribute(CKA.DECRYPT, encAllowed),
				AttributeUtil.createAttribute(CKA.UNWRAP, encAllowed)
		    };

            uint pubKey;

            // Both templates are released in finally, so they are freed whether or not generation
            // succeeds.
            try {
                session.generateKeyPair(CKM_RSA_PKCS_KEY_PAIR_GEN, puname, A_RSAteTemplate, out pubKey, out privKey);
            } finally {
                for (int i = 0; i < puname.Length; ++i)
                    AttributeUtil.freeAttribute(ref puname[i]);
                for (int i = 0; i < A_RSAteTemplate.Length; ++i)
                    AttributeUtil.freeAttribute(ref A_RSAteTemplate[i]);
            }

            // CKA_ID is the last 8 bytes of the modulus: reversing, keeping 8 bytes and reversing
            // back leaves the tail, for example bytes 248 to 255 of a 256-byte modulus. Both keys
            // of the pair get the same ID.
            byte[] cka_id = session.getAttributeValue(pubKey, CKA_MODULUS);
            System.Array.Reverse(cka_id);
		    System.Array.Resize(ref cka_id, 8);
            System.Array.Reverse(cka_id);

		    session.setAttributeValue(privKey, CKA_ID, cka_id);
		    session.setAttributeValue(pubKey, CKA_ID, cka_id);
        }

        public override void setDigestAlg(string algOid, byte[] algParams)
        {
            // Each supported hash OID sets both mechanisms together. An unknown OID throws before
            // base.setDigestAlg runs, so the previous choice stays in effect.
            switch (algOid)
            {
                case "1.3.14.3.2.26":           // SHA-1
                    ckmDigest = CKM_SHA_1;
                    ckmSignature = CKM_SHA1_RSA_PKCS;
                    break;

                case "2.16.840.1.101.3.4.2.1":  // SHA-256
                    ckmDigest = CKM_SHA256;
                    ckmSignature = CKM_SHA256_RSA_PKCS;
                    break;
                case "2.16.840.1.101.3.4.2.2":  // SHA-384
                    ckmDigest = CKM_SHA384;
                    ckmSignature = CKM_SHA384_RSA_PKCS;
                    break;
                case "2.16.840.1.101.3.4.2.3":  // SHA-512
                    ckmDigest = CKM_SHA512;
                    ckmSignature = CKM_SHA512_RSA_PKCS;
                    break;

                case "2.16.840.1.101.3.4.2.4":  // SHA-224
                    ckmDigest = CKM_SHA224;
                    ckmSignature = CKM_SHA224_RSA_PKCS;
                    break;

                case "2.16.840.1.101.3.4.2.7":  // SHA3-224
                    ckmDigest = CKM_SHA3_224;
                    ckmSignature = CKM_SHA3_224_RSA_PKCS;
                    break;
                case "2.16.840.1.101.3.4.2.8":  // SHA3-256
                    ckmDigest = CKM_SHA3_256;
                    ckmSignature = CKM_SHA3_256_RSA_PKCS;
                    break;
                case "2.16.840.1.101.3.4.2.9":  // SHA3-384
                    ckmDigest = CKM_SHA3_384;
                    ckmSignature = CKM_SHA3_384_RSA_PKCS;
                    break;
                case "2.16.840.1.101.3.4.2.10": // SHA3-512
                    ckmDigest = CKM_SHA3_512;
                    ckmSignature = CKM_SHA3_512_RSA_PKCS;
                    break;

                default:
                    throw new DsAlgorithmException();
            }

            base.setDigestAlg(algOid, algParams);
        }

        public override byte[] getPublicKeyInfo()
        {
            byte[] modulus;
            byte[] publicExp;

            // Both attributes are read in one call. The lengths and pValue pointers the session
            // fills in are copied into managed arrays, and the template is freed in finally.
            CK_ATTRIBUTE[] tmpl = new CK_ATTRIBUTE[2];
            tmpl[0].type = CKA_MODULUS;
            tmpl[1].type = CKA_PUBLIC_EXPONENT;

            try {
                session.getAttributeValue(privKey, ref tmpl);

                modulus = new byte[tmpl[0].ulValueLen];
                publicExp = new byte[tmpl[1].ulValueLen];

                System.Runtime.InteropServices.Marshal.Copy(tmpl[0].pValue, modulus, 0, modulus.Length);
                System.Runtime.InteropServices.Marshal.Copy(tmpl[1].pValue, publicExp, 0, publicExp.Length);
            }
            finally
            {
                for (int i = 0; i < tmpl.Length; i++)
                    AttributeUtil.freeAttribute(ref tmpl[i]);
            }

            // Builds a SubjectPublicKeyInfo: an AlgorithmIdentifier with the OID from
            // getSignatureOid and a NULL parameter, then a BIT STRING holding a SEQUENCE of
            // modulus and public exponent, most significant byte first, as the token returns them.
            DerEncoder subjectPublicKeyInfo = new DerEncoder();
            subjectPublicKeyInfo.SeqBegin();
            {
                subjectPublicKeyInfo.SeqBegin();
                subjectPublicKeyInfo.addOid(getSignatureOid());
                subjectPublicKeyInfo.addNull();
                subjectPublicKeyInfo.SeqEnd();

                subjectPublicKeyInfo.BitstringBegin();
                {
                    subjectPublicKeyInfo.SeqBegin();
                    subjectPublicKeyInfo.addBigintMSB(modulus);
                    subjectPublicKeyInfo.addBigintMSB(publicExp);
                    subjectPublicKeyInfo.SeqEnd();
                }
                subjectPublicKeyInfo.BitstringEnd();
            }
            subjectPublicKeyInfo.SeqEnd();

            return subjectPublicKeyInfo.getEncoded();
        }

        public override void deleteContainer()
        {
		    uint pubKeyHandle = 0;
		    uint certHandle = 0;
        
            // The bound public key and certificate are found before the private key is destroyed,
            // because each search starts from its handle. A search that throws means that object
            // is absent and is skipped.
            try
            {
                pubKeyHandle = session.getBindedObjectHandle(privKey, CKO_PUBLIC_KEY);
            }
            catch { /* No public key object */ }

            try
            {
                certHandle = session.getBindedObjectHandle(privKey, CKO_CERTIFICATE);
            }
            catch { /* No certificate object */ }
        
            session.destroyObject(privKey);

            // Zeroed so the destroyed handle is not used again; cleanup then closes an owned
            // session.
            privKey = 0;

            if (pubKeyHandle != 0)
                session.destroyObject(pubKeyHandle);
            if (certHandle != 0)
                session.destroyObject(certHandle);

            cleanup();
        }

        /* Signature */

        public override void digestUpdate(byte[] data)
        {
            // The first update opens a digest with the current ckmDigest, and later updates add to
            // the same operation until digestGet.
            if (!digestInitialized) {
                session.digestInit(this.ckmDigest, null);
                digestInitialized = true;
            }

            session.digestUpdate(data);
        }

        public override byte[] digestGet()
        {
            // The flag is cleared before digestFinal, so even if finishing throws, the next update
            // opens a new operation.
            digestInitialized = false;
            byte[] outDigest;
            session.digestFinal(out outDigest);
            return outDigest;
        }

        public override void signatureUpdate(byte[] data)
        {
            // ckmSignature hashes on the token, so data is the raw message, not a precomputed
            // digest; signatureGet clears the flag before finishing, as digestGet does.
            if (!signInitialized) {
                session.signInit(ckmSignature, privKey);
                signInitialized = true;
            }

            session.signUpdate(data);
        }

        public override byte[] signatureGet()
        {
            signInitialized = false;
            byte[] sig;
            session.signFinal(out sig);
            return sig;
        }

        /* Decryption */

        public override byte[] decryptSessionKey(string algOid, byte[] algParams, byte[] encryptedKey, string pubDataOid, byte[] pubData, byte[] sharedData)
        {
            uint mechanism = 0;

            // Only the rsaEncryption OID is accepted, mapped to PKCS#1 v1.5 decryption. algParams,
            // pubDataOid, pubData and sharedData play no part here.
            if (algOid.Equals("1.2.840.113549.1.1.1"))       mechanism = CKM_RSA_PKCS;
            if (mechanism == 0)
            {
                throw new DsAlgorithmException();
            }

            session.decryptInit(mechanism, privKey, null);
            byte[] dec;
            session.decrypt(encryptedKey, out dec);

            return dec;
        }

        /// <summary>
        /// Used by clone, which sets the session and handle itself.
        /// </summary>
        protected PrivateKeyRsa() {
            digestInitialized = false;
            signInitialized = false;
        }
    }
}
