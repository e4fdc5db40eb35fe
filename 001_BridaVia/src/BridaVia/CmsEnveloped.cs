/*
 * Builds and parses a CMS enveloped-data structure. A sender creates an instance, sets the content
 * type and encryption algorithm, adds recipients, feeds attached plaintext through update, and
 * then calls getEncoded once. That call encrypts the content, wraps the same content key for each
 * recipient, and locks the object against further changes. A reader builds an instance from DER,
 * picks a recipient index, and either decrypts the attached ciphertext or gets a decryptor for
 * detached content. The content buffer, its two size counters, and the hasEncoded flag are shared
 * by both paths.
 */
using System;
using System.Collections.Generic;

using BridaVia.Algorithms;
using BridaVia.Certificates;
using BridaVia.PrivateKeys;

namespace BridaVia
{
	public class CmsEnveloped
	{
		private const string OID_ENVELOPED_DATA = "1.2.840.113549.1.7.3";

		/// <summary>
		/// Set after parsing or after getEncoded. Once set, addRecipient and update throw.
		/// </summary>
		bool hasEncoded;
		bool defidByIssuerSN;
		bool attachedData;
		string contentTypeOid;
		/// <summary>
		/// Holds plaintext collected by update while building. After parsing or encoding with
		/// attached data it holds ciphertext. It may be longer than its valid bytes, so the size
		/// fields below mark how much is real.
		/// </summary>
		byte[] content = new byte[0];
		int contentEncryptedSize;
		int contentPlaintextSize;
		string contentEncAlgOid;
		byte[] contentEncAlgParams;
		/// <summary>
		/// Set by getEncoded only when content is detached, and handed out once by
		/// newContentEncryptor.
		/// </summary>
		ContentEncryptionAlg encryptionAlg;
		List<CmsRecipientInfo> recipients = new List<CmsRecipientInfo>();
		List<byte[]> unprotectedAttrs = new List<byte[]>();
		List<Certificate> certificates = new List<Certificate>();


		public CmsEnveloped(bool attached)
		{
			hasEncoded = false;
			contentTypeOid = "1.2.840.113549.1.7.1"; // OID_DATA
			attachedData = attached;
			contentEncryptedSize = 0;
			encryptionAlg = null;
			contentEncAlgParams = null;
		}

		public CmsEnveloped(byte[] derData)
			: this(derData, null)
		{
		}

		public CmsEnveloped(byte[] derData, CertificateFinder certFinder)
		{
			// A parsed object is treated as already encoded, so it cannot be modified.
			// attachedData becomes true further down only if ciphertext is found.
			hasEncoded = true;
			attachedData = false;
			contentEncryptedSize = 0;
			encryptionAlg = null;
			contentEncAlgParams = null;

			string oid;
			int rv = Ddec.DerGetElementOid(derData, "SD", out oid);
			// The outer content type must be the enveloped-data OID, otherwise the input is
			// rejected as corrupted.
			if (rv != 0 || oid != OID_ENVELOPED_DATA) {
				throw new DsDataCorruptedException();
			}

			rv = Ddec.DerGetElementOid(derData, "SdE0Sioe0uSD", out contentTypeOid);
			if (rv != 0) {
				throw new DsDataCorruptedException();
			}

			rv = Ddec.DerGetElementOid(derData, "SdE0Sioe0uSdSD", out contentEncAlgOid);
			if (rv != 0) {
				throw new DsDataCorruptedException();
			}
			// The return code is ignored, so missing algorithm parameters are allowed.
			Ddec.DerGetElementBuf(derData, "SdE0Sioe0uSdSdx", out contentEncAlgParams);

			// Ciphertext is optional; its absence means the content is detached and must be
			// decrypted through newContentDecryptor.
			rv = Ddec.DerGetElementBuf(derData, "SdE0Sioe0uSdsY0", out content);
			if (rv == 0) {
				attachedData = true;
				contentEncryptedSize = content.Length;
			}

			Ddec.DerSearchRec search;
			Ddec.DerFindElementInit(derData, "SdE0SiE0E0", out search);
			while (Ddec.DerFindNextElement(ref search) == 0) {
				certificates.Add(new Certificate(search.der.Copy(search.size)));
			}

			rv = Ddec.DerFindFirstElement(derData, "SdE0Sioe0U", out search);
			while (rv == 0) {
				CmsRecipientInfo recip = new CmsRecipientInfo();
				// Each recipient gets the finder and the certificates parsed above so it can
				// resolve its own certificate.
				recip.info = new RecipientInfo(search.der.Copy(search.size), certFinder, certificates);
				recipients.Add(recip);
				rv = Ddec.DerFindNextElement(ref search);
			}

			rv = Ddec.DerFindFirstElement(derData, "SdE0Sioe0uE1", out search);
			while (rv == 0) {
				unprotectedAttrs.Add(search.der.Copy(search.size));
				rv = Ddec.DerFindNextElement(ref search);
			}
		}

		public void setContentType(string oid)
		{
			contentTypeOid = oid;
		}

		public void setContentEncryptionAlg(string oid, byte[] derParams)
		{
			contentEncAlgOid = oid;
			contentEncAlgParams = null;
			if (derParams != null) {
				contentEncAlgParams = (byte[])derParams.Clone();
			}
		}

		/// <summary>
		/// Read by addRecipient at the time of each call, so it affects only recipients added
		/// afterwards.
		/// </summary>
		public void setIdentificationByIssuerSN(bool byIssuerSN)
		{
			defidByIssuerSN = byIssuerSN;
		}

		public void addRecipient(byte[] cert, int encSchema)
		{
			if (hasEncoded) {
				throw new DsInvalidOperationException();
			}
			RecipientInfo info = new RecipientInfo(cert, encSchema);
			info.setPreferIdIssuerSN(defidByIssuerSN);
			CmsRecipientInfo recip = new CmsRecipientInfo();
			recip.info = info;
			recip.encSchema = encSchema;
			recipients.Add(recip);
		}

		public void update(byte[] data)
		{
			update(data, 0, data.Length);
		}

		public void update(byte[] data, int ofs, int len)
		{
			if (!attachedData || hasEncoded) {
				throw new DsInvalidOperationException();
			}
			// Grows the buffer to exactly the bytes needed plus 64 spare. For example, with 10
			// bytes held and 5 added, the buffer becomes 79 long and the counter becomes 15.
			System.Array.Resize(ref content, contentPlaintextSize + len + 64);
			System.Array.Copy(data, ofs, content, contentPlaintextSize, len);
			contentPlaintextSize += len;
		}

		public bool isContentAttached()
		{
			return attachedData;
		}

		public int getRecipientCount()
		{
			return recipients.Count;
		}

		public RecipientInfo getRecipient(int index)
		{
			if (index >= recipients.Count) {
				return null;
			}
			return recipients[index].info;
		}

		/// <summary>
		/// Returns the first recipient whose identifier matches the certificate. Recipients that
		/// throw while being checked are skipped, and -1 means no match.
		/// </summary>
		public int getRecipientIndex(byte[] derCert)
		{
			Certificate targetCert = new Certificate(derCert);
			int recipCount = getRecipientCount();
			for (int i = 0; i < recipCount; i++) {
				try {
					RecipientInfo info = getRecipient(i);
					byte[] recipIdentifier = info.getRecipientIdentifier();
					if (targetCert.isMyIdentifier(recipIdentifier)) {
						return i;
					}
				}
				catch (Exception) {
					continue;
				}
			}
			return -1;
		}

		public void addUnprotectedAttribute(string oid, byte[] encodedAttr)
		{
			DerEncoder e = new DerEncoder();
			e.SeqBegin();
			e.addOid(oid);
			e.SetBegin();
			e.addObject(encodedAttr);
			e.SetEnd();
			e.SeqEnd();
			unprotectedAttrs.Add(e.getEncoded());
		}

		/// <summary>
		/// Presence is tested by looking the attribute up; only the not-found exception counts as
		/// absent.
		/// </summary>
		public bool isUnprotectedAttributePresent(string oid)
		{
			try {
				getUnprotectedAttribute(oid);
			}
			catch (DsDataNotFoundException) {
				return false;
			}
			return true;
		}

		public byte[] getUnprotectedAttribute(string oid)
		{
			return getEncodedAttribute(unprotectedAttrs, oid);
		}

		public byte[] getEncoded(CryptoAlgorithmFactory algs)
		{
			// With no algorithm chosen, a default is filled in here, so later calls reuse that
			// same choice.
			if (contentEncAlgOid == null || contentEncAlgOid == string.Empty) {
				choiceContentEncAlg();
			}
			ContentEncryptionAlg contentEncAlg = algs.getEncryptionAlg(contentEncAlgOid, contentEncAlgParams, null);
			if (contentEncAlg == null) {
				throw new DsAlgorithmException();
			}

			DerEncoder derEnc = new DerEncoder();
			derEnc.SeqBegin();
			derEnc.addOid(OID_ENVELOPED_DATA);

			// content
			derEnc.SpecificBegin(160);
			{
				derEnc.SeqBegin();
				derEnc.addInteger(calcCmsVersion());
				encodeOriginatorInfo(derEnc);
				derEnc.SetBegin();
				for (int i = 0; i < recipients.Count; i++) {
					RecipientInfo recip = recipients[i].info;
					KeyWrapAlg wrapAlg = algs.getWrapAlg(recipients[i].encSchema, recip.getCertificate(), contentEncAlgOid);
					if (wrapAlg == null) {
						throw new DsAlgorithmException();
					}
					// The same content key is wrapped separately for every recipient with that
					// recipient's scheme and certificate.
					bool rc = wrapAlg.wrap(contentEncAlg.getKeyOctets());
					if (!rc) {
						throw new DsAlgorithmException();
					}
					byte[] encRecipInfo = recip.getEncoded(wrapAlg);
					derEnc.addObject(encRecipInfo);
				}
				derEnc.SetEnd();
				derEnc.SeqBegin();
				derEnc.addOid(contentTypeOid);
				derEnc.SeqBegin();
				derEnc.addOid(contentEncAlg.getOid());
				derEnc.addDerParams(contentEncAlg.getParams());
				derEnc.SeqEnd();
				// Attached plaintext is encrypted in place inside content, and only outputLen
				// bytes are emitted. Detached mode keeps the live encryptor for
				// newContentEncryptor instead.
				if (attachedData) {
					int outputLen = content.Length;
					contentEncAlg.encryptFinal(content, 0, contentPlaintextSize, out outputLen);
					derEnc.addSpecific(0x80, content, outputLen);
					contentEncryptedSize = outputLen;
				}
				else {
					encryptionAlg = contentEncAlg;
				}
				derEnc.SeqEnd();
				if (unprotectedAttrs.Count != 0) {
					derEnc.SpecificBegin(0xA1);
					for (int i = 0; i < unprotectedAttrs.Count; i++) {
						derEnc.addObject(unprotectedAttrs[i]);
					}
					derEnc.SpecificEnd();
				}
				derEnc.SeqEnd();
			}
			derEnc.SpecificEnd();
			derEnc.SeqEnd();

			// From here on the object refuses addRecipient and update.
			hasEncoded = true;
			return derEnc.getEncoded();
		}

		public ContentEncryptionAlg newContentEncryptor()
		{
			if (encryptionAlg == null) {
				throw new DsInvalidOperationException();
			}
			// Clearing the field makes this a one-time handoff, so a second call throws.
			ContentEncryptionAlg ret = encryptionAlg;
			encryptionAlg = null;
			return ret;
		}

		public byte[] decrypt(int recipientIndex, PrivateKey privKey, CryptoAlgorithmFactory algs)
		{
			if (!attachedData || !hasEncoded) {
				throw new DsInvalidOperationException();
			}

			ContentEncryptionAlg contentDecAlg = newContentDecryptor(recipientIndex, privKey, algs);
			// Decrypts a copy so the stored ciphertext stays intact for later calls with other
			// recipients.
			byte[] plaintext = (byte[])content.Clone();
			int plaintextSize = contentEncryptedSize;
			contentDecAlg.decryptFinal(plaintext, 0, contentEncryptedSize, out plaintextSize);

			// The copy is trimmed only when decryption changed the length. For example, 32
			// ciphertext bytes yielding 27 plaintext bytes return a new 27-byte array.
			if (contentEncryptedSize == plaintextSize) {
				return plaintext;
			}
			else {
				return new Pointer(plaintext).Copy(plaintextSize);
			}
		}

		public ContentEncryptionAlg newContentDecryptor(int recipientIndex, PrivateKey privKey, CryptoAlgorithmFactory algs)
		{
			RecipientInfo info = getRecipient(recipientIndex);
			if (info == null) {
				throw new DsInvalidParamException();
			}

			// The session key is cleared right after the decryptor is created from it.
			byte[] sessionKey = info.decryptSessionKey(privKey);
			ContentEncryptionAlg ret = algs.getEncryptionAlg(contentEncAlgOid, contentEncAlgParams, sessionKey);
			Array.Clear(sessionKey, 0, sessionKey.Length);

			return ret;
		}

		protected virtual void encodeOriginatorInfo(DerEncoder e)
		{
			// no originator
		}

		int calcCmsVersion()
		{
			return 2;
		}

		void choiceContentEncAlg()
		{
			contentEncAlgOid = "1.2.804.2.1.1.1.1.1.1.2";
			contentEncAlgParams = null;
		}

		/// <summary>
		/// Returns the value field of the first stored attribute whose OID element matches.
		/// DsDataNotFoundException signals that no attribute matched.
		/// </summary>
		byte[] getEncodedAttribute(List<byte[]> attrs, string oid)
		{
			byte[] oidDer;
			int rc = Ddec.DerEncodeOid(oid, out oidDer);
			if (rc == 0) {
				throw new DsInvalidParamException();
			}
			for (int i = 0; i < attrs.Count; i++) {
				byte[] attrDer = attrs[i];
				byte[] attrOverOid;
				byte[] attrValues;
				if (Ddec.DerGetElementBuf(attrDer, "Sd", out attrOverOid) == 0 &&
				    (new Pointer(oidDer)).CompareTo(attrOverOid) &&
				    Ddec.DerGetElementBuf(attrDer, "SdUx", out attrValues) == 0) {
					return attrValues;
				}
			}
			throw new DsDataNotFoundException();
		}

		/// <summary>
		/// Pairs a recipient with the wrap scheme given at addRecipient. Parsed recipients keep the
		/// default scheme of 0.
		/// </summary>
		class CmsRecipientInfo
		{
			public RecipientInfo info;
			public int encSchema;
		}
	}
}
