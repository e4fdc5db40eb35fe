/*
 * Builds, parses, signs and verifies CMS SignedData, encoded as a ContentInfo that wraps a
 * signedData element. To sign, create an instance for attached or detached content and add
 * signers. Then either feed content through update or pass a finished hash to updateDigest;
 * getEncoded then adds content-type and message-digest signed attributes, signs every unsigned
 * signer and emits DER. To verify, the DER constructor loads the content, certificates, CRLs, OCSP
 * responses and signer infos; verifyBegin finds certificates and algorithms, verifyUpdate hashes
 * detached content, and verifySigner or verifyAll checks signers. The bit mask in stage enforces
 * this call order, and signers whose digest algorithms are equal share one running digest through
 * index fields.
 */
using System;
using System.Collections.Generic;
using BridaVia.Algorithms;
using BridaVia.Certificates;
using BridaVia.PrivateKeys;

namespace BridaVia
{
    public class CmsSigned
    {
        /// <summary>
        /// Bits OR-ed into stage. UPDATE means content was hashed for signing, DATAFIXED means
        /// attached content can no longer grow, and HASHFIXED means a precomputed digest was
        /// supplied. The three VF bits track verification: begun, closed to further data, and data
        /// received.
        /// </summary>
        private const byte stgUPDATE = 1;
        private const byte stgDATAFIXED = 2;
        private const byte stgVFBEGIN = 4;
        private const byte stgVFFIXED = 8;
        private const byte stgVFUPDATE = 16;
        private const byte stgHASHFIXED = 32;
        private const string OID_SIGNED_DATA = "1.2.840.113549.1.7.2";
        private const string OID_CONTENT_TYPE = "1.2.840.113549.1.9.3";
        private const string OID_MESSAGE_DIGEST = "1.2.840.113549.1.9.4";
        private const string OID_RI_OCSP_RESPONSE = "1.3.6.1.5.5.7.16.2";

        // verification status values
        private const int vfOK = 0;
        /// <summary>
        /// UNKNOWN marks a signer whose certificate and algorithms were resolved by verifyBegin but
        /// whose signature has not been checked yet. verifyUpdate and verifySigner act only on
        /// signers in this state.
        /// </summary>
        private const int vfUNKNOWN = 1;
        private const int vfNO_CERT = 2;
        private const int vfALG_ERR = 4;
        private const int vfBAD_SIGNATURE = 5;

        // certificate search modes
        private const int fcmISSUER_AND_SERIAL = 0;
        private const int fcmSUBJECT_KEYID = 1;

        /// <summary>
        /// Digests longer than this are rejected. This keeps the one-byte DER length written into
        /// the messageDigest attribute in short form, which needs lengths below 128.
        /// </summary>
        private const int MAX_DIGEST_LEN = 64;

        /// <summary>
        /// Bit mask built from the stg constants; it is never reset, so one instance follows one
        /// signing or verification sequence.
        /// </summary>
        protected int stage;
        protected bool attachedData;
        protected string contentTypeOid;
        /// <summary>
        /// Holds the attached content, assembled by update or read from DER; stays null for
        /// detached data.
        /// </summary>
        protected byte[] content;
        protected List<Certificate> certificates = new List<Certificate>();
        /// <summary>
        /// Signers in insertion order; the digest-sharing indexes in CmsSignerInfo refer to
        /// positions in this list, so entries must not be reordered or removed.
        /// </summary>
        protected List<CmsSignerInfo> signers = new List<CmsSignerInfo>();
        protected List<CertRevocationList> crls = new List<CertRevocationList>();
        protected List<OcspResponse> ocsps = new List<OcspResponse>();

        // construction
        //-------------------

        public CmsSigned(bool attached)
        {
            // Starts a signing session with the plain data content type and no stage bits set;
            // attached decides whether update also collects the content for encoding.
            this.contentTypeOid = Guids.OID_PKCS7_DATA;
            this.attachedData = attached;
            this.stage = 0;
        }

        /// <summary>
        /// Parses a DER SignedData. A wrong outer OID or an unreadable content type throws
        /// DsDataCorruptedException, while certificates, revocation entries and signers that are
        /// absent are simply skipped.
        /// </summary>
        public CmsSigned(byte[] derData)
        {
            // Starts at stgDATAFIXED, so a later update never appends to content read from the
            // DER.
            this.stage = 2;
            this.attachedData = false;

            // signedData
            //------------
            string oidbuf;
            // The string argument is a path into the DER tree used by Ddec; a non-zero result
            // means the element was not found.
            int ires = Ddec.DerGetElementOid(derData, "SD", out oidbuf);
            if (ires != 0 || oidbuf != OID_SIGNED_DATA)
                throw new DsDataCorruptedException();

            // contentInfo.contentType
            //----------------------------
            ires = Ddec.DerGetElementOid(derData, "SdE0SiuSD", out this.contentTypeOid);
            if (ires != 0)
                throw new DsDataCorruptedException();

            // contentInfo.content
            //----------------------------
            byte[] xbuffer;
            // Content is optional; when it is found the message is treated as attached, otherwise
            // attachedData stays false and the data must come through verifyUpdate.
            ires = Ddec.DerGetElementBuf(derData, "SdE0SiuSdE0Q", out xbuffer);
            if (ires == 0)
            {
                this.attachedData = true;
                this.content = xbuffer;
            }

            // certificates
            //-------------------
            Ddec.DerSearchRec drnext;
            // Each matching element is copied out with its full encoded size and parsed as a
            // certificate; a parse error inside Certificate stops the constructor.
            ires = Ddec.DerFindFirstElement(derData, "SdE0SiusE0", out drnext);
            while (ires == 0)
            {
                this.addCertificate(drnext.der.Copy(drnext.size));
                ires = Ddec.DerFindNextElement(ref drnext);
            }

            // CRLs
            //-------------------
            ires = Ddec.DerFindFirstElement(derData, "SdE0Siusoe0E1", out drnext);
            while (ires == 0)
            {

                // A SEQUENCE in the revocation set is taken as a CRL, while a context tag 1
                // element may hold an OCSP response wrapped with its type OID.
                if (drnext.der.Current == 0x30)
                    this.addCRL(drnext.der.Copy(drnext.size));

                if (drnext.der.Current == 0xA1)
                {
                    // attempt to recognize choice OcspResponse
                    byte[] oid_pkix_ocspbasic = new byte[]
                    { 0x06, 8,
                        0x2B, 6, 1, 5, 5, 7, 16, 2  // 1.3.6.1.5.5.7.16.2
                    };
                    byte[] data;
                    ires = Ddec.DerGetElementBuf(drnext.der, "E1d", out data);
                    // The element's OID is compared byte for byte with the encoded OID above, and
                    // only a match leads to extracting the inner response; other tagged entries
                    // are ignored.
                    if (ires == 0 && new Pointer(data).CompareTo(oid_pkix_ocspbasic))
                    {
                        ires = Ddec.DerGetElementBuf(drnext.der, "E1ds", out data);
                        if (ires == 0)
                            this.addOCSPResponse(data);
                    }
                }

                // ires was overwritten by the OCSP lookups, so it is reassigned here before the
                // loop test.
                ires = Ddec.DerFindNextElement(ref drnext);
            }

            // signerInfos
            //------------------
            ires = Ddec.DerFindFirstElement(derData, "SdE0Siusoe0oe1U", out drnext);
            while (ires == 0)
            {
                // Parsed signers get sgDigestIndex -1. That keeps update, updateDigest and
                // calcContentDigests from touching them and stops addSigner from sharing a digest
                // with them.
                CmsSignerInfo csi = new CmsSignerInfo();
                csi.info = new SignerInfo(drnext.der.Copy(drnext.size));
                csi.sgDigestIndex = -1;
                this.signers.Add(csi);

                ires = Ddec.DerFindNextElement(ref drnext);
            }
        }

        /// <summary>
        /// Certificates are added to the set written by getEncoded and are also searched by
        /// findLocalCertificate during verifyBegin.
        /// </summary>
        public void addCertificate(byte[] pCert)
        {
            Certificate cert = new Certificate(pCert);
            this.certificates.Add(cert);
        }

        public void addCRL(byte[] pCRL)
        {
            CertRevocationList crlist = new CertRevocationList(pCRL);
            this.crls.Add(crlist);
        }

        public void addOCSPResponse(byte[] pOcspResp)
        {
            OcspResponse ocspResp = new OcspResponse(pOcspResp);
            this.ocsps.Add(ocspResp);
        }
        /// <summary>
        /// Clears CRLs and OCSP responses too, not just certificates, so getEncoded will write
        /// neither optional set.
        /// </summary>
        public void removeCertificates()
        {
            this.certificates.Clear();
            this.crls.Clear();
            this.ocsps.Clear();
        }

        /// <summary>
        /// A new signer reuses the running digest of the first earlier signer that owns its digest
        /// (sgDigestIndex equal to its own position) and has an equal digest algorithm. Otherwise
        /// ind stays at Count, which is the new entry's own position, so it becomes an owner.
        /// Example: signers 0 (SHA-256, owner) and 1 (SHA-1, owner); adding a SHA-256 signer gives
        /// index 0, and adding a SHA-512 one gives index 2.
        /// </summary>
        public SignerInfo addSigner(byte[] derCert, PrivateKey privateKey)
        {
            SignerInfo si = new SignerInfo(derCert, privateKey);

            int ind = this.signers.Count;
            for (int k = 0; k < this.signers.Count; k++)
            {
                if (this.signers[k].sgDigestIndex == k && this.digestAlgIsEqual(si, this.signers[k].info))
                {
                    ind = k;
                    break;
                }
            }

            CmsSignerInfo csi = new CmsSignerInfo();
            csi.info = si;
            csi.sgDigestIndex = ind;
            this.signers.Add(csi);
            return si;
        }

        /// <summary>
        /// Can be called repeatedly with consecutive chunks; throws once a precomputed digest was
        /// supplied through updateDigest.
        /// </summary>
        public void update(byte[] data)
        {
            if ((this.stage & stgHASHFIXED) != 0)
                throw new DsInvalidOperationException();
            this.stage |= stgUPDATE;

            // update digests
            for (int j = 0; j < this.signers.Count; j++)
            {
                SignerInfo si = this.signers[j].info;
                // Only unsigned digest owners are fed, so a digest shared by several signers is
                // hashed once.
                if (!si.hasSignature() && this.signers[j].sgDigestIndex == j)
                    si.privateKey.digestUpdate(data);
            }

            // Attached content grows by appending each chunk, until calcContentDigests sets
            // DATAFIXED. Example: 10 stored bytes plus a 5-byte chunk resize content to 15 and
            // copy the chunk to offset 10.
            if (this.attachedData && (this.stage & stgDATAFIXED) == 0)
            {
                if (this.content == null)
                    this.content = new byte[data.Length];
                else
                    Array.Resize<byte>(ref this.content, this.content.Length + data.Length);

                Array.Copy(data, 0, this.content,
                    this.content.Length - data.Length, data.Length);
            }
        }

        /// <summary>
        /// Supplies a finished content hash for detached signing. It is refused for attached data
        /// or after update has been used, and it blocks any later update. Each unsigned owner gets
        /// a copy when algOid is null or matches its digest OID. The result tells whether any
        /// signer took the digest, so false means nobody matched.
        /// </summary>
        public bool updateDigest(byte[] digest, string algOid)
        {
            if (this.attachedData || ((this.stage & stgUPDATE) != 0))
                throw new DsInvalidOperationException();
            this.stage |= stgHASHFIXED;

            // update digests
            bool digestUsed = false;
            for (int k = 0; k < this.signers.Count; k++)
            {
                SignerInfo si = this.signers[k].info;
                if (!si.hasSignature() && this.signers[k].sgDigestIndex == k)
                {
                    if (algOid == null || algOid.Equals(si.getDigestOid()))
                    {
                        this.signers[k].digest = (byte[])digest.Clone();
                        this.signers[k].digestSize = digest.Length;
                        this.signers[k].hasOutsrcDigest = true;
                        digestUsed = true;
                    }
                }
            }

            return digestUsed;
        }

        public void setContentType(string oid)
        {
            this.contentTypeOid = oid;
        }

        public bool isContentAttached()
        {
            return this.attachedData;
        }

        public string getContentType()
        {
            return this.contentTypeOid;
        }

        public byte[] getContent()
        {
            return this.content;
        }

        /// <summary>
        /// Out-of-range indexes, negative ones included, return null rather than throwing, because
        /// the list exception is caught; getCRL, getOCSPResponse and getSigner do the same.
        /// </summary>
        public Certificate getAdditionalCertificate(int index)
        {
            try
            {
                return this.certificates[index];
            }
            catch
            {
                return null;
            }
        }

        public CertRevocationList getCRL(int index)
        {
            try
            {
                return this.crls[index];
            }
            catch
            {
                return null;
            }
        }

        public OcspResponse getOCSPResponse(int index)
        {
            try
            {
                return this.ocsps[index];
            }
            catch
            {
                return null;
            }
        }

        public int getSignerCount()
        {
            return this.signers.Count;
        }

        public SignerInfo getSigner(int index)
        {
            try
            {
                return this.signers[index].info;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Must come before verifyUpdate and verifySigner. Signers that already carry a certificate
        /// keep it; the others get one only if it is found and passes isCertIdMatch. Exceptions
        /// from isCertIdMatch propagate out of this method.
        /// </summary>
        public void verifyBegin(CryptoAlgorithmFactory algs, CertificateFinder certFinder)
        {
            // reset verification state
            for (int k = 0; k < this.signers.Count; k++)
            {
                CmsSignerInfo csi = this.signers[k];
                csi.verifierAlg = null;
                csi.digestAlg = null;
                csi.vfDigestIndex = -1;
            }

            // find certificates
            for (int j = 0; j < this.signers.Count; j++)
            {
                SignerInfo si = this.signers[j].info;

                // if certificate not set yet
                if (si.getCertificate() == null)
                {
                    // The signer identifier is handled as raw DER: a leading SEQUENCE tag means
                    // issuer and serial number, anything else is read as the subject key
                    // identifier choice.
                    byte[] sidData = si.getSignerIdentifier();
                    byte[] certData;

                    // issuer & serial
                    if (sidData[0] == 0x30)
                    {
                        certData = this.findLocalCertificate(fcmISSUER_AND_SERIAL, sidData);
                        if (certData == null && certFinder != null)
                            certData = certFinder.findCertificate(fcmISSUER_AND_SERIAL, sidData);
                    }
                    // subject key identificator
                    else
                    {
                        // Skips a two-byte tag and length header, plus two more when the
                        // constructed bit is set for a wrapped OCTET STRING. Example: sidData A0
                        // 16 04 14 followed by 20 key bytes gives pos 4 and a 20-byte key id.
                        // One-byte lengths are assumed.
                        int pos = 2;
                        if ((sidData[0] & 0x20) != 0)
                            pos += 2;

                        byte[] data =
                            new Pointer(sidData).Next(pos).Copy(sidData.Length - pos);

                        // Certificates carried in the message are searched before the external
                        // finder, which is asked only when nothing local matched.
                        certData = this.findLocalCertificate(fcmSUBJECT_KEYID, data);
                        if (certData == null && certFinder != null)
                            certData = certFinder.findCertificate(fcmSUBJECT_KEYID, data);
                    }

                    // check signerIdentifier
                    if (certData != null && this.isCertIdMatch(algs, si, certData))
                        si.setCertificateData(certData);
                }
            }

            // create verification algorithms
            for (int n = 0; n < this.signers.Count; n++)
            {
                SignerInfo si = this.signers[n].info;
                Certificate cert = si.getCertificate();
                // Signers without a resolved certificate are marked NO_CERT and skipped by every
                // later verification step; verifySigner returns null for them.
                if (cert == null)
                {
                    si.verificationStatus = vfNO_CERT;
                    continue;
                }

                CmsSignerInfo csi = this.signers[n];
                csi.verifierAlg = algs.getVerifierAlg(
                    si.getDigestOid(), si.getDigestParams(),
                    si.getSignatureOid(), si.getSignatureParams(),
                    si.getCertificate());

                if (csi.verifierAlg == null)
                {
                    si.verificationStatus = vfALG_ERR;
                    continue;
                }

                // With signed attributes the content is hashed separately and compared with the
                // messageDigest attribute. Without them the verifier algorithm hashes the content
                // itself (vfDigestIndex -1).
                if (si.hasSignedAttributes())
                {
                    // message digest
                    MessageDigestAlg digAlg = algs.getDigestAlg(
                        si.getDigestOid(), si.getDigestParams(), si.getCertificate());
                    if (digAlg == null)
                    {
                        si.verificationStatus = vfALG_ERR;
                        continue;
                    }

                    // signerInfo with message digest
                    csi.digestAlg = digAlg;
                    // Each owner points to itself. The loop below may instead point this signer at
                    // an earlier owner with an equal algorithm and drop its own digest object, so
                    // verifyUpdate hashes the data once per distinct algorithm.
                    csi.vfDigestIndex = n;

                    // optimization : find other signer
                    // with the same MD algorithm
                    for (int m = 0; m < n; m++)
                    {
                        if (this.signers[m].vfDigestIndex == m)
                        {
                            MessageDigestAlg digAlg1 = this.signers[m].digestAlg;
                            if (this.digestAlgIsEqual(
                                digAlg.getOid(), digAlg.getParams(),
                                digAlg1.getOid(), digAlg1.getParams()))
                            {
                                csi.digestAlg = null;
                                csi.vfDigestIndex = m;
                                break;
                            }
                        }
                    }

                }
                else
                {
                    // signerInfo without message digest
                    csi.vfDigestIndex = -1;
                }

                // Reached only when all algorithms were created; signers that hit a continue keep
                // their error status.
                si.verificationStatus = vfUNKNOWN;
            }

            // set state
            this.stage |= stgVFBEGIN;

            // proceed with attached data
            if (this.attachedData)
            {
                // Attached content is hashed at once and VFFIXED is set, so a later verifyUpdate
                // call on an attached message throws.
                this.verifyUpdate(this.content);
                this.stage |= stgVFFIXED;
            }
        }

        /// <summary>
        /// Accepts detached content in chunks between verifyBegin and the first verifySigner;
        /// outside that window it throws DsInvalidOperationException.
        /// </summary>
        public void verifyUpdate(byte[] data)
        {
            if ((this.stage & stgVFBEGIN) == 0 || (this.stage & stgVFFIXED) != 0)
                throw new DsInvalidOperationException();
            this.stage |= stgVFUPDATE;

            // update all certificates
            for (int k = 0; k < this.signers.Count; k++)
            {
                CmsSignerInfo csi = this.signers[k];
                if (csi.info.verificationStatus == vfUNKNOWN)
                {
                    // Signers without signed attributes feed their verifier directly; among those
                    // with attributes only the owner of each shared digest is updated, and
                    // followers read its result later.
                    if (csi.vfDigestIndex == -1)
                    {
                        csi.verifierAlg.update(data);
                    }
                    else if (csi.vfDigestIndex == k)
                    {
                        csi.digestAlg.update(data);
                    }
                }
            }
        }

        /// <summary>
        /// Setting VFFIXED closes the data phase, so every verifyUpdate must come before the first
        /// call. Returns the signer on success and null on failure. The outcome is cached in
        /// verificationStatus, so calling again returns the earlier result without recomputing. An
        /// index at or past Count returns null, while a negative index throws from the list.
        /// </summary>
        public SignerInfo verifySigner(int index)
        {
            if ((this.stage & stgVFUPDATE) == 0)
                throw new DsInvalidOperationException();
            this.stage |= stgVFFIXED;

            if (index >= this.signers.Count)
                return null;

            CmsSignerInfo csi = this.signers[index];
            if (csi.info.verificationStatus != vfUNKNOWN)
            {
                if (csi.info.verificationStatus != vfOK)
                    return null;

                return csi.info;
            }

            byte[] signature = csi.info.getSignature();
            if (csi.vfDigestIndex == -1)
            {
                if (csi.verifierAlg.verify(signature))
                    csi.info.verificationStatus = vfOK;
                else
                    csi.info.verificationStatus = vfBAD_SIGNATURE;
            }
            else
            {
                CmsSignerInfo csi1 = this.signers[csi.vfDigestIndex];

                // obtain digest
                if (csi1.digestSize == 0)
                {
                    byte[] dt = csi1.digestAlg.getDigest();
                    if (dt.Length > MAX_DIGEST_LEN)
                        throw new DsException(0x70000001u);
                    csi1.digestSize = dt.Length;
                    csi1.digest = (byte[])dt.Clone();
                }

                // Set to BAD first so that every early return below leaves the signer marked as
                // failed and a later call returns null from the cache.
                csi.info.verificationStatus = vfBAD_SIGNATURE;

                byte[] signedAttrBuf;
                byte[] signedAttrBuf1;
                byte[] buf1;
                int dct1size;
                try
                {
                    // check digest
                    signedAttrBuf =
                        csi.info.getSignedAttribute(OID_MESSAGE_DIGEST);

                    // The attribute value is expected to be an OCTET STRING header of two bytes
                    // followed by the digest. Example: a 32-byte SHA-256 digest needs a 34-byte
                    // value.
                    if (signedAttrBuf.Length != 2 + csi1.digestSize)
                    {
                        return null;
                    }

                    Pointer pd = new Pointer(signedAttrBuf).Next(2);
                    if (!pd.CompareTo(csi1.digest))
                    {
                        return null;
                    }

                    // check contentType
                    signedAttrBuf1 =
                        csi.info.getSignedAttribute(OID_CONTENT_TYPE);
                    // The content-type attribute must equal the DER encoding of the content type
                    // OID of this message, compared by length and then byte by byte.
                    dct1size = Ddec.DerEncodeOid(contentTypeOid, out buf1);

                    if (signedAttrBuf1.Length != dct1size)
                    {
                        return null;
                    }

                    Pointer pd1 = new Pointer(signedAttrBuf1);
                    if (!pd1.CompareTo(buf1))
                    {
                        return null;
                    }
                }
                catch
                {
                    return null;
                }

                // verify signed attributes
                byte[] sgattrs = csi.info.getSignedAttributes();
                // Once both attribute checks pass, the signature is verified over the encoded
                // signed attributes rather than over the content.
                csi.verifierAlg.update(sgattrs);
                if (csi.verifierAlg.verify(signature))
                    csi.info.verificationStatus = vfOK;
                else
                    csi.info.verificationStatus = vfBAD_SIGNATURE;
            }

            // A subclass may turn a valid signature into another status through
            // afterVerificationSuccess; any value other than OK makes this method return null.
            if (csi.info.verificationStatus == vfOK)
                csi.info.verificationStatus = this.afterVerificationSuccess(csi);

            if (csi.info.verificationStatus != vfOK)
                return null;

            return csi.info;
        }

        /// <summary>
        /// Fails when there are no signers and stops at the first signer that does not verify, so
        /// later signers may stay unchecked. Needs the same stage order as verifySigner.
        /// </summary>
        public bool verifyAll()
        {
            if (this.signers.Count < 1)
                return false;

            for (int k = 0; k < this.signers.Count; k++)
            {
                if (this.verifySigner(k) == null)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Does nothing when every signer already has a signature, for example a parsed message
        /// that is re-encoded. Otherwise it computes digests and adds attributes, then signs each
        /// unsigned signer between the two subclass hooks.
        /// </summary>
        public void ensureSigned()
        {
            bool hasUnsigned = false;
            for (int k = 0; k < this.signers.Count; k++)
            {
                SignerInfo si = this.signers[k].info;
                if (!si.hasSignature())
                    hasUnsigned = true;
            }
            if (!hasUnsigned)
                return;

            // do calculate content digets
            this.calcContentDigests();

            // signerInfo
            for (int k = 0; k < this.signers.Count; k++)
            {
                CmsSignerInfo csi = this.signers[k];
                SignerInfo si = csi.info;
                if (!si.hasSignature())
                {
                    this.beforeSigning(csi);
                    si.ensureSigned();
                    this.afterSigning(csi);
                }
            }
        }

        /// <summary>
        /// Computes the version before signing, then signs and encodes. The layout is an outer
        /// SEQUENCE holding the signedData OID and a [0] wrapper around SignedData: version, digest
        /// algorithm SET, encapsulated content, optional [0] certificates, optional [1] CRLs and
        /// OCSP entries, and the signer info SET.
        /// </summary>
        public byte[] getEncoded()
        {
            int cmsver = this.calcCmsVersion();
            this.ensureSigned();
            this.beforeEncoding();

            DerEncoder e = new DerEncoder();
            e.SeqBegin();
            e.addOid(OID_SIGNED_DATA);
            e.SpecificBegin(0xA0);

            // signedData
            e.SeqBegin();

            // version
            e.addInteger(cmsver);

            // digest algorithms
            this.encodeDigestList(e);

            // contentInfo
            e.SeqBegin();
            e.addOid(this.contentTypeOid);  // contentType
            // Detached messages write only the content type, with no content element.
            if (this.attachedData)              // contentData
            {
                e.SpecificBegin(0xA0);
                e.addOctets(this.content);
                e.SpecificEnd();
            }
            e.SeqEnd();

            // certificates
            if (this.certificates.Count != 0)
            {
                e.SpecificBegin(0xA0);
                for (int k = 0; k < this.certificates.Count; k++)
                {
                    byte[] cert = this.certificates[k].getEncoded();
                    e.addObject(cert);
                }
                e.SpecificEnd();
            }

            // CRLs && Ocsp
            if (crls.Count != 0 || ocsps.Count != 0)
            {
                e.SpecificBegin(0xA1);
                for (int k = 0; k < this.crls.Count; k++)
                {
                    byte[] crl = this.crls[k].getEncoded();
                    e.addObject(crl);
                }
                for (int k = 0; k < this.ocsps.Count; k++)
                {
                    // Each OCSP response is written as a [1] element holding the OCSP response
                    // type OID and the encoded response, the same shape the constructor recognizes
                    // when parsing.
                    e.SpecificBegin(0xA1);

                    e.addOid(OID_RI_OCSP_RESPONSE);

                    byte[] ocsp = this.ocsps[k].getEncoded();
                    e.addObject(ocsp);

                    e.SpecificEnd();
                }
                e.SpecificEnd();
            }

            // signerInfos
            e.SetBegin();
            for (int k = 0; k < this.signers.Count; k++)
            {
                SignerInfo si = this.signers[k].info;
                byte[] encoding = si.getEncoded();
                e.addObject(encoding);
            }
            e.SetEnd();

            e.SeqEnd();
            e.SpecificEnd();
            e.SeqEnd();

            return e.getEncoded();
        }

        /// <summary>
        /// Subclass hook called for each unsigned signer just before it is signed, after its
        /// content-type and message-digest attributes are in place.
        /// </summary>
        protected virtual void beforeSigning(CmsSignerInfo csi)
        {
        }

        protected virtual void afterSigning(CmsSignerInfo csi)
        {
        }

        /// <summary>
        /// Subclass hook that runs after a signature checks out; its return value becomes the
        /// signer's verification status.
        /// </summary>
        protected virtual int afterVerificationSuccess(CmsSignerInfo csi)
        {
            return vfOK;
        }

        /// <summary>
        /// Subclass hook called after all signers are signed and before any DER is written.
        /// </summary>
        protected virtual void beforeEncoding()
        {
        }

        /// <summary>
        /// Returns 3 when the content type is not plain data or when any signer reports version 3,
        /// and 1 otherwise.
        /// </summary>
        private int calcCmsVersion()
        {
            if (this.contentTypeOid != Guids.OID_PKCS7_DATA)
                return 3;
            for (int k = 0; k < this.signers.Count; k++)
            {
                if (this.signers[k].info.getVersion() == 3)
                    return 3;
            }
            return 1;
        }

        private void calcContentDigests()
        {
            // A digest supplied through updateDigest counts as hashed content, so the check below
            // does not throw.
            if ((this.stage & stgHASHFIXED) != 0)
                this.stage |= stgUPDATE;

            // When nothing was hashed, attached content that is already fixed, as after parsing or
            // an earlier signing pass, is replayed through update. Detached content with no update
            // throws DsInvalidOperationException.
            if ((this.stage & stgUPDATE) == 0)
            {
                if (this.attachedData && (this.stage & stgDATAFIXED) != 0)
                    this.update(this.content);
                else
                    throw new DsInvalidOperationException();
            }

            byte[] buf;
            int dct1size = Ddec.DerEncodeOid(this.contentTypeOid, out buf);
            // A content type OID that cannot be encoded is rejected before any signer is changed.
            if (dct1size == 0)
                throw new DsInvalidParamException();

            // signerInfo : calc digests
            for (int k = 0; k < this.signers.Count; k++)
            {
                SignerInfo si = this.signers[k].info;
                if (!si.hasSignature())
                {
                    // calculate message digest
                    if (this.signers[k].sgDigestIndex == k)
                    {
                        byte[] fd;
                        // An outsourced digest from updateDigest takes precedence over the private
                        // key's running digest.
                        if (this.signers[k].hasOutsrcDigest)
                            fd = this.signers[k].digest;
                        else
                            fd = si.privateKey.digestGet();

                        if (fd.Length > MAX_DIGEST_LEN)
                            throw new DsInvalidParamException();

                        // Builds the messageDigest value as a DER OCTET STRING. Example: a 20-byte
                        // digest gives 22 bytes, 04 14 followed by the digest.
                        byte[] buf1 = new byte[fd.Length + 2];
                        buf1[0] = 0x04;
                        buf1[1] = (byte)fd.Length;
                        Array.Copy(fd, 0, buf1, 2, fd.Length);

                        // update signedAttributes
                        for (int j = k; j < this.signers.Count; j++)
                        {
                            // note: si can refer to signer with parent variant
                            if (this.signers[j].sgDigestIndex == k)
                            {
                                this.signers[j].info.addSignedAttribute(
                                    OID_CONTENT_TYPE, buf, dct1size);
                                this.signers[j].info.addSignedAttribute(
                                    OID_MESSAGE_DIGEST, buf1, 2 + fd.Length);
                                this.signers[j].sgDigestIndex = -1;
                            }
                        }
                    }
                }
            }

            // update state
            this.stage |= stgDATAFIXED;
            // Clearing UPDATE while keeping DATAFIXED means a later signing pass for newly added
            // signers replays the attached content through update without appending it again.
            this.stage &= ~stgUPDATE;
        }

        /// <summary>
        /// OIDs must match exactly. Missing parameters are treated as an explicit DER NULL, so
        /// SHA-256 with null params equals SHA-256 with 05 00. Other parameters must have the same
        /// total DER size and identical bytes.
        /// </summary>
        private bool digestAlgIsEqual(string oid1, byte[] pm1, string oid2, byte[] pm2)
        {
            // NULL => { 05 00 }
            byte[] nullpm = new byte[] { 0x05, 0x00 };

            if (oid1.Equals(oid2))
            {
                if (pm1 == null) pm1 = nullpm;
                if (pm2 == null) pm2 = nullpm;

                if (pm1 == pm2)
                    return true;

                int lx1 = Ddec.DerGetTotalSize(pm1);
                int lx2 = Ddec.DerGetTotalSize(pm2);
                if (lx1 != lx2)
                    return false;

                if (new Pointer(pm1).CompareTo(pm2))
                    return true;
            }

            return false;
        }

        private bool digestAlgIsEqual(SignerInfo si1, SignerInfo si2)
        {
            return this.digestAlgIsEqual(
                si1.getDigestOid(), si1.getDigestParams(), 
                si2.getDigestOid(), si2.getDigestParams());
        }

        /// <summary>
        /// Writes each distinct digest algorithm once, in the order it first appears among the
        /// signers, by comparing each signer with all earlier ones.
        /// </summary>
        private void encodeDigestList(DerEncoder e)
        {
            e.SetBegin();

            for (int k = 0; k < this.signers.Count; k++)
            {
                int j;
                bool doAdd = true;
                for (j = 0; j < k; j++)
                {
                    if (this.digestAlgIsEqual(this.signers[k].info, this.signers[j].info))
                    {
                        doAdd = false;
                        break;
                    }
                }

                if (doAdd)
                {
                    SignerInfo si = this.signers[k].info;
                    e.SeqBegin();
                    e.addOid(si.getDigestOid());
                    e.addDerParams(si.getDigestParams());
                    e.SeqEnd();
                }
            }

            e.SetEnd();
        }

        /// <summary>
        /// Returns the encoded form of the first stored certificate that matches, or null. In
        /// issuer-and-serial mode the serial number is checked first and then the issuer name
        /// through CertificateFinder.compareToDN. In key-id mode a certificate whose key identifier
        /// cannot be read is skipped through the catch.
        /// </summary>
        private byte[] findLocalCertificate(int fcmMode, byte[] data)
        {
            for (int k = 0; k < this.certificates.Count; k++)
            {
                Certificate cert = this.certificates[k];

                if (fcmMode == fcmISSUER_AND_SERIAL)
                {
                    Pointer p; int dlen;
                    if (Ddec.DerGetElementPtr(data, "Ssi", out p, out dlen) != 0)
                        continue;

                    byte[] serial = cert.getSerial();
                    if (!p.CompareTo(serial))
                        continue;

                    Ddec.DerGetElementPtr(data, "Ss", out p, out dlen);
                    byte[] issuer = cert.getIssuerDN();
                    if (!CertificateFinder.compareToDN(p._data, p._pos, dlen, issuer))
                        continue;
                }
                else
                {
                    try
                    {
                        byte[] keyid = cert.getSubjectKeyIdentifier();
                        if (!new Pointer(data).CompareTo(keyid))
                            continue;
                    }
                    catch
                    {
                        continue;
                    }
                }

                // found !
                return cert.getEncoded();
            }
            return null;
        }

        /// <summary>
        /// Checks the certificate against an ESS signing-certificate attribute, preferring the v2
        /// form. With no such attribute any certificate is accepted. A malformed attribute throws
        /// DsDataCorruptedException, and an unavailable hash algorithm throws DsAlgorithmException.
        /// </summary>
        private bool isCertIdMatch(CryptoAlgorithmFactory algs, SignerInfo si, byte[] certData)
        {
            // select hash algorithm type
            string hashOid;
            byte[] essattr;
            if (si.isSignedAttributePresent(Guids.OID_SMIME_SGC_ESSCERTID_V2))
            {
                essattr = si.getSignedAttribute(
                    Guids.OID_SMIME_SGC_ESSCERTID_V2);
                // The v2 attribute may omit its hash algorithm, and in that case SHA-256 is used;
                // the v1 form always uses SHA-1.
                int ires = Ddec.DerGetElementOid(essattr, "SSSSD", out hashOid);
                if (ires != 0)
                    hashOid = Guids.OID_SHA256;
            }
            else if (si.isSignedAttributePresent(Guids.OID_SMIME_SGC_ESSCERTID))
            {
                essattr = si.getSignedAttribute(
                    Guids.OID_SMIME_SGC_ESSCERTID);
                hashOid = Guids.OID_SHA1;
            }
            else
            {
                return true;
            }

            Pointer p; int dlen;
            int ires1 = Ddec.DerGetElementPtr(essattr, "SSSosQ", out p, out dlen);
            if (ires1 != 0)
                throw new DsDataCorruptedException();

            // A non-empty element at this path is compared with the hash of the candidate
            // certificate's DER, and that comparison alone decides the result.
            if (dlen != 0)
            {
                // only certicate digest present
                MessageDigestAlg alg = algs.getDigestAlg(hashOid, null, null);
                if (alg == null)
                    throw new DsAlgorithmException();
                alg.update(certData);
                byte[] digest = alg.getDigest();
                if (!p.CompareTo(digest))
                    return false;
                return true;
            }

            // issuer & serial
            ires1 = Ddec.DerGetElementPtr(essattr, "SSSosqSSE4s", out p, out dlen);
            if (ires1 != 0)
                return false;

            // check issuer
            Certificate cert = new Certificate(certData);
            byte[] issuerDN = cert.getIssuerDN();
            if (!p.CompareTo(issuerDN))
                return false;

            // check serial number
            ires1 = Ddec.DerGetElementPtr(essattr, "SSSosqSsi", out p, out dlen);
            if (ires1 != 0)
                return false;

            byte[] certSerial = cert.getSerial();
            if (!p.CompareTo(certSerial))
                return false;

            return true;
        }

        // helper classes
        //-------------------

        protected class CmsSignerInfo
        {
            public SignerInfo info;
            public MessageDigestAlg digestAlg;    // !! attached only locally
            public MessageVerifierAlg verifierAlg;  // !! attached only locally
            /// <summary>
            /// Signing side: the index of the signer whose running digest this one uses, equal to
            /// its own index for an owner, and -1 once attributes are added or for a parsed signer.
            /// </summary>
            public int sgDigestIndex;     // id of reference for digest calculated
            /// <summary>
            /// Verification side: -1 when there are no signed attributes and the verifier hashes
            /// content directly; otherwise the index of the signer holding the shared digest
            /// algorithm.
            /// </summary>
            public int vfDigestIndex;     // id of reference for signedAttributes
            public byte[] digest;
            /// <summary>
            /// Zero means no digest is cached yet; verifySigner relies on this to compute the
            /// owner's digest only once.
            /// </summary>
            public int digestSize;
            // extra attributes
            public DateTime timestampTm;
            public int anyflags;
            public Object anyptr;
            /// <summary>
            /// Set by updateDigest so calcContentDigests uses the stored digest instead of asking
            /// the private key for one.
            /// </summary>
            public bool hasOutsrcDigest;
        }
    }
}
