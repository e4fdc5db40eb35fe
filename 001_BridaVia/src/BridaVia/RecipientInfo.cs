/*
 * Describes one recipient of an encrypted message and converts its key-wrapping data between
 * object form and DER. An instance is built in one of two ways. From a recipient certificate,
 * getRecipientIdentifier and getEncoded derive the identifier and encoding from that certificate
 * and a KeyWrapAlg. From an existing encoded entry, the bytes are kept as they are and later
 * parsed by decryptSessionKey, which passes the wrapped key and algorithm data to a PrivateKey.
 * The first byte of the encoding selects between the SEQUENCE layout written by encodeKeyTrans and
 * the tagged layout written by encodeKeyAgree.
 */
using System;
using System.Collections.Generic;
using BridaVia.Algorithms;
using BridaVia.PrivateKeys;
using BridaVia.Certificates;

namespace BridaVia
{
    public class RecipientInfo
    {
        #region external methods
        /// <summary>
        /// Builds a recipient from its certificate; rid and encoded stay null, so the identifier
        /// and encoding are produced on demand from the certificate.
        /// </summary>
        public RecipientInfo(byte[] certData, int encSchemaTag)
        {
            cert = new Certificate(certData);
            originatorCertFinder = null;
            attachedCerts = null;
			originatorCert = null;
        }
        /// <summary>
        /// Parses an encoded recipient entry; derData must be non-empty because its first byte
        /// selects the layout. The identifier is extracted and brought to the shape
        /// getRecipientIdentifier builds.
        /// </summary>
        public RecipientInfo(byte[] derData, CertificateFinder originatorCertFinder, List<Certificate> attachedCerts)
        {
            cert = null;
            this.originatorCertFinder = originatorCertFinder;
            this.attachedCerts = attachedCerts;
			originatorCert = null;
            int err;
            if (derData[0] == 0x30)
            {
                err = Ddec.DerGetElementBuf(derData, "Six", out rid);
                if (err != Ddec.DDEC_OK) throw new DsDataCorruptedException();
                // An identifier under context tag 0x80 is re-tagged as an OCTET STRING (0x04), the
                // form addOctets gives a key identifier, so later code tells the two identifier
                // kinds apart just by checking for 0x30.
                if (rid[0] == 0x80) rid[0] = 0x04;
            }
            else
            {
                err = Ddec.DerGetElementBuf(derData, "E1ie0oe1sSSx", out rid);
                if (err != Ddec.DDEC_OK) throw new DsDataCorruptedException();
                // A non-SEQUENCE element here is the 0xA0 wrapper that encodeKeyAgree puts around
                // a key identifier, so the identifier inside it is taken instead.
                if (rid[0] != 0x30)
                {
                    err = Ddec.DerGetElementBuf(rid, "E0q", out rid);
                    if (err != Ddec.DDEC_OK) throw new DsDataCorruptedException();
                }
            }
            // Keeping the input lets getEncoded return it byte for byte and gives
            // decryptSessionKey something to parse.
            encoded = derData;
        }
        /// <summary>
        /// Builds the identifier once and caches it in rid. It is an OCTET STRING holding the
        /// certificate's subject key identifier, or a SEQUENCE of issuer name and serial when
        /// preferIssuerSN is set or the certificate has no key identifier. Because of the cache,
        /// setPreferIdIssuerSN only has effect before the first call.
        /// </summary>
        public byte[] getRecipientIdentifier()
        {
            if (rid == null || rid.Length == 0)
            {
                if (cert == null) throw new DsInvalidOperationException();
                DerEncoder g = new DerEncoder();
                byte[] keyID = null;
                if (!preferIssuerSN) keyID = cert.getSubjectKeyIdentifier();
                if (keyID != null)
                    g.addOctets(keyID);
                else
                {
                    g.SeqBegin();
                    byte[] issuerName = cert.getIssuerDN();
                    g.addObject(issuerName);
                    byte[] serial = cert.getSerial();
                    g.addObject(serial);
                    g.SeqEnd();
                }
                rid = g.getEncoded();
            }
            return rid;
        }
        /// <summary>
        /// A stored encoding wins and wrappedKey is not consulted. Otherwise a KeyWrapAlg without
        /// an ephemeral key gives the encodeKeyTrans layout, and one with an ephemeral key gives
        /// the encodeKeyAgree layout.
        /// </summary>
        public byte[] getEncoded(KeyWrapAlg wrappedKey)
        {
            if (encoded != null && encoded.Length != 0) return encoded;
            DerEncoder g = new DerEncoder();
            if (wrappedKey.getEphemeralKey() == null)
                encodeKeyTrans(g, wrappedKey);
            else
                encodeKeyAgree(g, wrappedKey);
            return g.getEncoded();
        }
        public Certificate getCertificate()
        {
            if (cert == null) throw new DsInvalidOperationException();
            return cert;
        }
        /// <summary>
        /// Stays null until decryptSessionKey has resolved the originator through a certificate
        /// reference.
        /// </summary>
        public Certificate getOriginatorCertificate() 
        {
			return originatorCert;
        }
        /// <summary>
        /// Works only on instances that hold an encoding. A leading 0x30 means the encodeKeyTrans
        /// layout, where only the wrapped key and its algorithm are passed on and the ephemeral-key
        /// arguments are null.
        /// </summary>
        public byte[] decryptSessionKey(PrivateKey privKey)
        {
            if (encoded == null || encoded.Length == 0) throw new DsInvalidOperationException();
            byte[] encKey;
            string cekAlg;
            byte[] cekParams;
            if (encoded[0] == 0x30)
            {
                if (Ddec.DerGetElementBuf(encoded, "SixsQ", out encKey) != Ddec.DDEC_OK)
                    throw new DsDataCorruptedException();
                Ddec.DerGetElementOid(encoded, "SixSD", out cekAlg);
                Ddec.DerGetElementBuf(encoded, "SixSdx", out cekParams);
                return privKey.decryptSessionKey(cekAlg, cekParams, encKey, null, null, null);
            }
            if (Ddec.DerGetElementBuf(encoded, "E1ie0oe1sSSxQ", out encKey) != Ddec.DDEC_OK)
                throw new DsDataCorruptedException();
            Ddec.DerGetElementOid(encoded, "E1ie0oe1SD", out cekAlg);
            Ddec.DerGetElementBuf(encoded, "E1ie0oe1Sdx", out cekParams);
            string ephKeyAlgOid;
            byte[] ephKey, keySharedData;
            // The result is not checked, so keySharedData may be null when the encoding carries no
            // shared data.
            Ddec.DerGetElementBuf(encoded, "E1ie0E1Q", out keySharedData);
            // The originator is given either as an algorithm OID with an ephemeral public key or,
            // when no OID is found there, as an identifier of a certificate whose public key is
            // used instead.
            if (Ddec.DerGetElementOid(encoded, "E1iE0E1SD", out ephKeyAlgOid) == Ddec.DDEC_OK)
                Ddec.DerGetElementBuf(encoded, "E1iE0E1sG", out ephKey);
            else
            {
                byte[] originatorCertId;
                if (Ddec.DerGetElementBuf(encoded, "E1iE0x", out originatorCertId) != Ddec.DDEC_OK)
                    throw new DsDataCorruptedException();
                // Same re-tagging as in the parsing constructor, so the lookup sees a key
                // identifier as an OCTET STRING.
                if (originatorCertId[0] == 0x80) originatorCertId[0] = 0x04;
                byte[] originatorCertData = findOriginatorCert(originatorCertId);
                if (originatorCertData == null) throw new DsDataNotFoundException("Originator certificate");
                originatorCert = new Certificate(originatorCertData);
                ephKeyAlgOid = originatorCert.getPublicKeyAlgOid();
                ephKey = originatorCert.getPublicKey();
            }
            return privKey.decryptSessionKey(cekAlg, cekParams, encKey, ephKeyAlgOid, ephKey, keySharedData);
        }
        public void setPreferIdIssuerSN(bool byIssuerSn)
        {
            preferIssuerSN = byIssuerSn;
        }
        #endregion

        #region implementation
        private Certificate cert;
        private byte[] rid;
        private byte[] encoded;
        private bool preferIssuerSN;
        private Certificate originatorCert;
        private CertificateFinder originatorCertFinder;
        private List<Certificate> attachedCerts;

        /// <summary>
        /// Returns the first attached certificate that isMyIdentifier accepts; only if none matches
        /// is the finder asked. A SEQUENCE identifier is passed whole with type 0. Any other
        /// identifier is passed with type 1 and its two header bytes dropped, so 04 14 followed by
        /// 20 bytes passes just those 20 bytes. Returns null when neither source matches.
        /// </summary>
        private byte[] findOriginatorCert(byte[] ogCertId)
        {
            byte[] attachedCert = null;
            if (attachedCerts != null)
                for (int i = 0; i < attachedCerts.Count; i++)
                {
                    Certificate cert = attachedCerts[i];
                    if (cert.isMyIdentifier(ogCertId))
                    {
                        return cert.getEncoded();
                    }
                }
            if (attachedCert == null && originatorCertFinder != null)
            {
                if (ogCertId[0] == 0x30)
                    attachedCert = originatorCertFinder.findCertificate(0, ogCertId);
                else
                    attachedCert = originatorCertFinder.findCertificate(1, new Pointer(ogCertId).Next(2).Copy(ogCertId.Length - 2));
            }
            return attachedCert;
        }

        /// <summary>
        /// Writes a SEQUENCE of version, identifier, key-wrap algorithm and wrapped key. Version 0
        /// goes with an issuer-and-serial SEQUENCE. Version 2 goes with a key identifier, which
        /// loses its two-byte OCTET STRING header and is written under tag 0x80.
        /// </summary>
        private void encodeKeyTrans(DerEncoder e, KeyWrapAlg kwa)
        {
            e.SeqBegin();
            byte[] r = getRecipientIdentifier();
            if (r[0] == 0x30)
            {
                e.addInteger(0);
                e.addObject(r);
            }
            else
            {
                e.addInteger(2);
                byte[] key = new byte[r.Length - 2];
                Array.Copy(r, 2, key, 0, key.Length);
                e.addSpecific(0x80, key);
            }
            e.SeqBegin();
            e.addOid(kwa.getOid());
            e.addDerParams(kwa.getParams());
            e.SeqEnd();
            e.addOctets(kwa.getWrappedKey());
            e.SeqEnd();
        }
        /// <summary>
        /// Writes a 0xA1 structure with version 3 and an 0xA0 block. That block holds, under 0xA1,
        /// the certificate's public key algorithm OID with NULL parameters and the ephemeral key as
        /// a bit string. Then come the key-wrap algorithm and nested SEQUENCEs with the identifier
        /// and wrapped key. Needs cert, so only certificate-built instances can use it.
        /// </summary>
        private void encodeKeyAgree(DerEncoder e, KeyWrapAlg kwa)
        {
            e.SpecificBegin(0xA1);
            e.addInteger(3);
            e.SpecificBegin(0xA0);
            e.SpecificBegin(0xA1);
            e.SeqBegin();
            e.addOid(cert.getPublicKeyAlgOid());
            e.addNull();
            e.SeqEnd();
            e.addBitstring(kwa.getEphemeralKey(), kwa.getEphemeralKey().Length, 0);
            e.SpecificEnd();
            e.SpecificEnd();
            e.SeqBegin();
            e.addOid(kwa.getOid());
            e.addDerParams(kwa.getParams());
            e.SeqEnd();
            e.SeqBegin();
            e.SeqBegin();
            byte[] recip = getRecipientIdentifier();
            if (recip[0] == 0x30)
                e.addObject(recip);
            else
            {
                e.SpecificBegin(0xA0);
                e.addObject(recip);
                e.SpecificEnd();
            }
            e.addOctets(kwa.getWrappedKey());
            e.SeqEnd();
            e.SeqEnd();
            e.SpecificEnd();
        }
        #endregion
    }
}
