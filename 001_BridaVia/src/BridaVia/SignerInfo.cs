/*
 * Holds one signer entry of a signed message, either being built for signing with a PrivateKey or
 * parsed from its DER encoding. For signing, signed attributes are collected, ensureSigned feeds
 * their DER SET to the private key and keeps the signature, and getEncoded writes the whole entry.
 * For parsing, the constructor extracts the same fields and keeps the received signed-attribute
 * bytes, so getSignedAttributes returns exactly what was signed. Algorithm getters prefer the
 * private key when one is set and fall back to the parsed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using BridaVia.PrivateKeys;
using BridaVia.Certificates;

namespace BridaVia
{
    public class SignerInfo
    {
        #region external methods
        /// <summary>
        /// Create SignerInfo by raw data and private key.
        /// This signer has to sign data or signed attributes
        /// to get encoded.
        /// </summary>
        /// <param name="certData">DER-encoded certificate data</param>
        /// <param name="privKey">private key</param>
        public SignerInfo(byte[] certData, PrivateKey privKey)
        {
            cert = null;
            privateKey = privKey;
            // No signature yet, so addSignedAttribute stays allowed until ensureSigned or
            // getEncoded produces one.
            signaturePresent = false;
            // These algorithm fields stay null; the algorithm getters read the values from privKey
            // instead.
            digestOid = null;
            digestParam = null;
            signatureOid = null;
            signatureParam = null;
            // Within this class only the constructors assign verificationStatus, both to 1.
            version = 1;
            verificationStatus = 1;
            cert = new Certificate(certData);
        }
        /// <summary>
        /// Create signer by encoded data
        /// </summary>
        /// <param name="derData">encoded SignerInfo data</param>
        public SignerInfo(byte[] derData)
        {
            cert = null;
            privateKey = null;
            // A parsed signer counts as signed, so addSignedAttribute rejects further signed
            // attributes.
            signaturePresent = true;
            digestOid = null;
            signatureOid = null;
            version = 1;
            verificationStatus = 1;
            if (Ddec.DerGetElementBuf(derData, "Six", out sid) != Ddec.DDEC_OK)
                throw new DsDataCorruptedException();
            // An identifier under tag 0x80 is a key identifier. It is re-tagged as an OCTET
            // STRING, which getEncoded turns back into 0x80, and version becomes 3; an
            // issuer-and-serial SEQUENCE keeps version 1.
            if (sid[0] == 0x80) { sid[0] = 0x04; version = 3; }
            // The digest OID is required; its parameters are optional and stay null when absent.
            digestOid = newDerOid(derData, "SixSD");
            if (digestOid == null) throw new DsDataCorruptedException();
            digestParam = newDerData(derData, "SixSdx");
            Ddec.DerSearchRec rec;
            // Signed attributes are optional; when present, their raw bytes become the
            // getSignedAttributes cache.
            int err = Ddec.DerGetElementBuf(derData, "Sixse0", out encodedSignedAttrs);
            if (err == Ddec.DDEC_OK)
            {
                // The element arrives under its implicit tag; writing the SET tag 0x31 gives the
                // form getSignedAttributes builds for signing. The attribute bytes and their order
                // stay exactly as received.
                encodedSignedAttrs[0] = 0x31;
                // Each child element is copied into signedAttrs so the attribute getters can
                // search it.
                err = Ddec.DerFindFirstElement(encodedSignedAttrs, "U", out rec);
                while (err == Ddec.DDEC_OK)
                {
                    signedAttrs.Add(rec.der.Copy(rec.size));
                    err = Ddec.DerFindNextElement(ref rec);
                }
            }
            // The signature algorithm OID and the signature value are required; the algorithm
            // parameters are optional.
            signatureOid = newDerOid(derData, "Sixsoe0SD");
            if (signatureOid == null) throw new DsDataCorruptedException();
            signatureParam = newDerData(derData, "Sixsoe0Sdx");
            if (Ddec.DerGetElementBuf(derData, "Sixsoe0sQ", out signature) != Ddec.DDEC_OK)
                throw new DsDataCorruptedException();
            // Unsigned attributes are copied one by one; if there are none, the list stays empty.
            err = Ddec.DerFindFirstElement(derData, "Sixsoe0sqE1", out rec);
            while (err == Ddec.DDEC_OK)
            {
                unsignedAttrs.Add(rec.der.Copy(rec.size));
                err = Ddec.DerFindNextElement(ref rec);
            }
        }
        /// <summary>
        /// Fails once a signature exists, since the signed bytes must not change. An existing entry
        /// is replaced in place only for the two fixed OIDs in idContentTypeEnc and
        /// idMessageDigestEnc. Any other OID is appended even when already present, and
        /// getSignedAttribute then returns the first match.
        /// </summary>
        public void addSignedAttribute(string oid, byte[] encodedAttr, int encodedAttrSize)
        {
            byte[] idContentTypeEnc = { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D,	0x01, 0x09, 0x03 };
            byte[] idMessageDigestEnc = { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x09, 0x04 };
            
            if (signaturePresent) throw new DsInvalidOperationException();
            byte[] oidEnc;
            int oidEncLen = Ddec.DerEncodeOid(oid, out oidEnc);
            // A zero length from DerEncodeOid means the OID string could not be encoded.
            if (oidEncLen == 0) throw new DsInvalidParamException();
            int idx = -1;
            if (new Pointer(oidEnc).CompareTo(idContentTypeEnc) || new Pointer(oidEnc).CompareTo(idMessageDigestEnc))
                for (int i = 0; i < signedAttrs.Count; i++)
                {
                    byte[] cmp = signedAttrs[i];
                    byte[] cOid;
                    Ddec.DerGetElementBuf(cmp, "Sd", out cOid);
                    if (new Pointer(oidEnc).CompareTo(cOid))
                    {
                        idx = i; break;
                    }
                }
            // Each stored attribute is a SEQUENCE of the encoded OID and a SET around the given
            // value.
            DerEncoder g = new DerEncoder();
            g.SeqBegin();
            g.addObject(oidEnc, oidEncLen);
            g.SetBegin();
            g.addObject(encodedAttr, encodedAttrSize);
            g.SetEnd();
            g.SeqEnd();
            if (idx < 0) signedAttrs.Add(g.getEncoded());
            else signedAttrs[idx] = g.getEncoded();
        }
        /// <summary>
        /// Always appends, so repeated calls with one OID give several entries. It works after
        /// signing too, because ensureSigned signs only the signed attributes.
        /// </summary>
        public void addUnsignedAttribute(string oid, byte[] encodedAttr, int encodedAttrSize)
        {
            DerEncoder g = new DerEncoder();
            g.SeqBegin();
            g.addOid(oid);
            g.SetBegin();
            g.addObject(encodedAttr, encodedAttrSize);
            g.SetEnd();
            g.SeqEnd();
            unsignedAttrs.Add(g.getEncoded());
        }
        /// <summary>
        /// Removes only the first entry whose OID matches, then appends the new value at the end of
        /// the list. A null encodedAttr just removes.
        /// </summary>
        public void setUnsignedAttribute(string oid, byte[] encodedAttr, int encodedAttrSize)
        {
            byte[] oidEnc;
            int oidEncLen = Ddec.DerEncodeOid(oid, out oidEnc);
            if (oidEncLen == 0) throw new DsInvalidParamException();
            int idx = -1;
            for (int i=0; i<unsignedAttrs.Count; i++)
            {
                byte[] cOid;
                Ddec.DerGetElementBuf(unsignedAttrs[i], "Sd", out cOid);
                if (new Pointer(oidEnc).CompareTo(cOid))
                {
                    idx = i;
                    break;
                }
            }
            if (idx >= 0) unsignedAttrs.RemoveAt(idx);
            if (encodedAttr!=null)
                addUnsignedAttribute(oid, encodedAttr, encodedAttrSize);
        }
        /// <summary>
        /// Return a signer's certificate
        /// </summary>
        /// <returns>signer's certificate</returns>
        public Certificate getCertificate()
        {
            return cert;
        }
        /// <summary>
        /// Presence is tested by catching the not-found exception; an OID that cannot be encoded
        /// still throws DsInvalidParamException.
        /// </summary>
        public bool isSignedAttributePresent(string oid)
        {
            try
            {
                byte[] dum = getSignedAttribute(oid);
                return true;
            }
            catch (DsDataNotFoundException)
            {
                return false;
            }
        }
        /// <summary>
        /// Return signed attribute
        /// </summary>
        /// <param name="oid">OID identifier of attribute</param>
        /// <exception cref="DsDataNotFoundException">if attribute is not found</exception>
        /// <returns>Value of the specified attribute</returns>
        public byte[] getSignedAttribute(string oid)
        {
            return getEncodedAttribute(signedAttrs, oid);
        }
        public bool isUnsignedAttributePresent(string oid)
        {
            try
            {
                byte[] dum = getUnsignedAttribute(oid);
                return true;
            }
            catch (DsDataNotFoundException)
            {
                return false;
            }
        }
        /// <summary>
        /// Return unsigned attribute
        /// </summary>
        /// <param name="oid">OID identifier of attribute</param>
        /// <exception cref="DsDataNotFoundException">if attribute is not found</exception>
        /// <returns>Value of the specified attribute</returns>
        public byte[] getUnsignedAttribute(string oid)
        {
            return getEncodedAttribute(unsignedAttrs, oid);
        }
        /// <summary>
        /// Signs once, giving the DER SET of signed attributes to the private key as its only
        /// input. This needs at least one signed attribute and a private key; later calls change
        /// nothing.
        /// </summary>
        public void ensureSigned()
        {
            if (!signaturePresent)
            {
                byte[] signedAttrsEnc = getSignedAttributes();
                privateKey.signatureUpdate(signedAttrsEnc);
                signature = privateKey.signatureGet();
                signaturePresent = true;
            }
        }
        /// <summary>
        /// Signs first if needed, which fixes the signed attributes from then on.
        /// </summary>
        public byte[] getEncoded()
        {
            ensureSigned();
            DerEncoder g = new DerEncoder();
            g.SeqBegin();
            g.addInteger(getVersion());
            byte[] rid = getSignerIdentifier();
            // A SEQUENCE identifier is written as is. A key identifier loses its two-byte OCTET
            // STRING header and goes under tag 0x80, reversing what the parsing constructor does.
            if (rid[0] == 0x30)
                g.addObject(rid);
            else
            {
                byte[] key = new byte[rid.Length - 2];
                Array.Copy(rid, 2, key, 0, key.Length);
                g.addSpecific(0x80, key);
            }
            g.SeqBegin();
            g.addOid(getDigestOid());
            g.addDerParams(getDigestParams());
            g.SeqEnd();
            byte[] signedAttrsEnc = hasSignedAttributes() ? getSignedAttributes() : null;
            // The cached SET is written under implicit tag 0xA0, the form the parsing constructor
            // reads back and re-tags to 0x31.
            if (signedAttrsEnc != null) g.addObjectImplicit(0xA0, signedAttrsEnc);
            g.SeqBegin();
            g.addOid(getSignatureOid());
            g.addDerParams(getSignatureParams());
            g.SeqEnd();
            g.addOctets(signature);
            // The 0xA1 block is written only when at least one unsigned attribute exists.
            if (unsignedAttrs.Count != 0)
            {
                g.SpecificBegin(0xA1);
                for (int i = 0; i < unsignedAttrs.Count; i++)
                    g.addObject(unsignedAttrs[i]);
                g.SpecificEnd();
            }
            g.SeqEnd();
            return g.getEncoded();
        }
        public int getVerificationStatus()
        {
            return verificationStatus;
        }
        public bool hasSignature()
        {
            return signaturePresent;
        }
        public int getVersion()
        {
            return version;
        }
        public bool hasSignedAttributes()
        {
            return signedAttrs.Count > 0;
        }
        public void setCertificateData(byte[] derData)
        {
            cert = new Certificate(derData);
        }
        /// <summary>
        /// Each algorithm getter uses the private key when one is set and otherwise returns the
        /// parsed value; parsed parameters may be null.
        /// </summary>
        public string getDigestOid()
        {
            if (privateKey != null)
                return privateKey.getDigestOid();
            return digestOid;
        }
        public byte[] getDigestParams()
        {
            if (privateKey != null)
                return privateKey.getDigestParams();
            return digestParam;
        }
        public string getSignatureOid()
        {
            if (privateKey != null)
                return privateKey.getSignatureOid();
            return signatureOid;
        }
        public byte[] getSignatureParams()
        {
            if (privateKey != null)
                return privateKey.getSignatureParams();
            return signatureParam;
        }
        /// <summary>
        /// Returns raw signature bytes.
        /// </summary>
        /// <exception cref="DsInvalidOperationException">if signature is not ready</exception>
        /// <returns>Signature value</returns>
        public byte[] getSignature()
        {
            if (!signaturePresent) throw new DsInvalidOperationException();
            return signature;
        }
        /// <summary>
        /// Builds the SET from signedAttrs in list order on first use and caches it; a parsed
        /// signer already holds the received bytes here. Throws DsDataNotFoundException when there
        /// is no signed attribute.
        /// </summary>
        public byte[] getSignedAttributes()
        {
            if (signedAttrs.Count < 1) throw new DsDataNotFoundException();
            if (encodedSignedAttrs == null)
            {
                DerEncoder g = new DerEncoder();
                g.SetBegin();
                for (int i = 0; i < signedAttrs.Count; i++)
                    g.addObject(signedAttrs[i]);
                g.SetEnd();
                encodedSignedAttrs = g.getEncoded();
            }
            return encodedSignedAttrs;
        }
        /// <summary>
        /// Built once from the certificate as a SEQUENCE of issuer name and serial, then cached; a
        /// parsed signer returns the identifier read from its encoding.
        /// </summary>
        public byte[] getSignerIdentifier()
        {
            if (sid == null)
            {
                if (cert == null) throw new DsInvalidOperationException();
                DerEncoder g = new DerEncoder();
                g.SeqBegin();
                byte[] issuerName = cert.getIssuerDN();
                g.addObject(issuerName);
                byte[] serial = cert.getSerial();
                g.addObject(serial);
                g.SeqEnd();
                sid = g.getEncoded();
            }
            return sid;
        }
        #endregion

        #region implementation
        /// <summary>
        /// When set, it supplies the algorithm OIDs and parameters and produces the signature in
        /// ensureSigned.
        /// </summary>
        public PrivateKey privateKey;
        public int verificationStatus;
        private Certificate cert;
        private int version;
        private byte[] sid;
        private byte[] signature;
        private byte[] encodedSignedAttrs;
        private bool signaturePresent;
        private string digestOid;
        private byte[] digestParam;
        private string signatureOid;
        private byte[] signatureParam;
        /// <summary>
        /// Each entry is one complete encoded attribute: a SEQUENCE of OID and value SET.
        /// </summary>
        private List<byte[]> signedAttrs = new List<byte[]>();
        private List<byte[]> unsignedAttrs = new List<byte[]>();

        /// <summary>
        /// Returns null instead of throwing, so the constructor can decide which fields are
        /// required.
        /// </summary>
        private string newDerOid(byte[] der, string tpl)
        {
            string oid;
            if (Ddec.DerGetElementOid(der, tpl, out oid) != Ddec.DDEC_OK)
                return null;
            return oid;
        }
        private byte[] newDerData(byte[] der, string tpl)
        {
            byte[] data;
            if (Ddec.DerGetElementBuf(der, tpl, out data) != Ddec.DDEC_OK)
                return null;
            return data;
        }
        /// <summary>
        /// Returns the value of the first entry whose encoded OID matches. Entries whose OID or
        /// value cannot be extracted are skipped, and no match throws DsDataNotFoundException.
        /// </summary>
        private byte[] getEncodedAttribute(List<byte[]> attrs, string oid)
        {
            byte[] oidEnc;
            int oidEncLen = Ddec.DerEncodeOid(oid, out oidEnc);
            if (oidEncLen == 0) throw new DsInvalidParamException();
            for (int i = 0; i < attrs.Count; i++)
            {
                byte[] cmp = attrs[i];
                byte[] cOid, v;
                if (Ddec.DerGetElementBuf(cmp, "Sd", out cOid) == Ddec.DDEC_OK &&
                    new Pointer(oidEnc).CompareTo(cOid) &&
                    Ddec.DerGetElementBuf(cmp, "SdUx", out v) == Ddec.DDEC_OK)
                        return v;
            }
            throw new DsDataNotFoundException();
        }
        #endregion
    }
}
