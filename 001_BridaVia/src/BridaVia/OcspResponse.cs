/*
 * Wraps a DER OCSP response. The constructor either reads the status of a full response and
 * extracts its BasicOCSPResponse, or takes the bytes as a basic response directly; it rejects data
 * whose producedAt cannot be read. verifySignature finds the responder certificate (given,
 * embedded, or from a CertificateFinder), checks the signature through the algorithm factory and
 * records the outcome in verificationStatus. getCerificateStatus walks the single responses for
 * one whose CertID matches a request or a certificate, and decodes its status.
 */
using System;
using System.Security.Cryptography;
using BridaVia.Algorithms;
using BridaVia.Certificates;

namespace BridaVia
{
    /// <summary>
    /// Ответ OCSP (RFC 6960): OCSPResponse либо BasicOCSPResponse
    /// </summary>
    public class OcspResponse
    {
        private const int vfOK = 0;
        private const int vfUNKNOWN = 1;
        private const int vfNO_CERT = 2;
        private const int vfALG_ERR = 4;
        private const int vfBAD_SIGNATURE = 5;

        // ResponseData: version [0] (опционально), responderID, producedAt, responses
        private const string RD = "SSoe0";

        /// <summary>
        /// The bytes as passed in, not copied; getEncoded returns this array.
        /// </summary>
        private byte[] resp;
        /// <summary>
        /// The BasicOCSPResponse: the same array as resp when built with isBasic, and null when the
        /// response status is not successful.
        /// </summary>
        private byte[] basic;
        private int responseStatus;
        /// <summary>
        /// Stays unknown until verifySignature runs; clone copies it.
        /// </summary>
        private int verificationStatus = vfUNKNOWN;

        private OcspResponse()
        {
        }

        public OcspResponse(byte[] der) : this(der, false)
        {
        }

        public OcspResponse(byte[] der, bool isBasic)
        {
            resp = der;
            basic = der;
            // For a full response the status is read first. Only status 0 (successful) carries a
            // basic response, and that response must then exist.
            if (!isBasic)
            {
                basic = null;
                if (Ddec.DerGetElementInt(der, "SZ", out responseStatus) != 0)
                {
                    throw new DsDataCorruptedException();
                }
                if (responseStatus == 0 && (basic = Ddec.TryGetElementBuf(der, "SzE0SdQ")) == null)
                {
                    throw new DsDataCorruptedException();
                }
            }
            DateTime tm;
            // producedAt must be readable; a non-successful response has no basic part and skips
            // this check.
            if (basic != null && Ddec.DerGetElementTime(basic, RD + "xT", out tm) != 0)
            {
                throw new DsDataCorruptedException();
            }
        }

        public OcspResponse clone()
        {
            OcspResponse retval = new OcspResponse();
            retval.resp = this.resp;
            retval.basic = this.basic;
            retval.responseStatus = this.responseStatus;
            retval.verificationStatus = this.verificationStatus;
            return retval;
        }

        public byte[] getEncoded()
        {
            return resp;
        }

        public byte[] getBasicOCSPResponse()
        {
            return basic;
        }

        /// <summary>
        /// OcspIdentifier ::= SEQUENCE { ocspResponderID, producedAt }
        /// </summary>
        public byte[] getOcspIdentifier()
        {
            // Builds a new SEQUENCE from the responder ID and producedAt elements, copied as
            // encoded.
            DerEncoder enc = new DerEncoder();
            enc.SeqBegin();
            enc.addObject(Ddec.TryGetElementBuf(basic, RD + "x"));
            enc.addObject(Ddec.TryGetElementBuf(basic, RD + "xt"));
            enc.SeqEnd();
            return enc.getEncoded();
        }

        public int getResponseStatus()
        {
            return responseStatus;
        }

        public DateTime getResponseTime()
        {
            DateTime retval;
            Ddec.DerGetElementTime(basic, RD + "xT", out retval);
            return retval;
        }

        /// <summary>
        /// 0 - подпись верна, 2 - не найден сертификат подписчика, 4 - алгоритм, 5 - подпись неверна
        /// </summary>
        public int getVerificationStatus()
        {
            return verificationStatus;
        }

        /// <summary>
        /// проверка подписи; сертификат подписчика - signerCert, из ответа или из finder
        /// </summary>
        /// <returns>сертификат подписчика или null</returns>
        public Certificate verifySignature(CryptoAlgorithmFactory algs, CertificateFinder finder, Certificate signerCert)
        {
            // The responder ID gives either a name or a key hash; the name is preferred when both
            // lookups succeed.
            byte[] name = Ddec.TryGetElementBuf(basic, RD + "E1s");
            byte[] keyHash = Ddec.TryGetElementBuf(basic, RD + "E2Q");
            Ddec.DerSearchRec rec;
            // Runs only while no signer is known, over each certificate embedded in the response,
            // and stops at the first match. A match is by subject name, or by the SHA-1 of the
            // public key bits as OCSP byKey defines it.
            for (int rc = Ddec.DerFindFirstElement(basic, "SssgE0S", out rec); signerCert == null && rc == 0; rc = Ddec.DerFindNextElement(ref rec))
            {
                Certificate c = new Certificate(rec.der.Copy(rec.size));
                if (name != null ? Certificate.isSame(name, c.getSubjectDN()) : Certificate.isSame(keyHash, SHA1.HashData(c.getPublicKey())))
                {
                    signerCert = c;
                }
            }
            if (signerCert == null && finder != null)
            {
                // Asks the finder with selector 2 for a name or 1 for a key hash.
                byte[] der = name != null ? finder.findCertificate(2, name) : finder.findCertificate(1, keyHash);
                signerCert = der == null ? null : new Certificate(der);
            }
            // The status is stepped forward, so an early return leaves the reason behind: no
            // certificate, then algorithm not supported, then good or bad signature.
            verificationStatus = vfNO_CERT;
            if (signerCert == null)
            {
                return null;
            }
            verificationStatus = vfALG_ERR;
            // The verifier is built from the response's own signature algorithm OID and
            // parameters, together with the signer's certificate.
            MessageVerifierAlg verifier = algs.getVerifierAlg(null, null, Ddec.TryGetElementOid(basic, "SsSD"), Ddec.TryGetElementBuf(basic, "SsSdx"), signerCert);
            if (verifier == null)
            {
                return null;
            }
            verifier.update(Ddec.TryGetElementBuf(basic, "Ss"));
            verificationStatus = verifier.verify(Ddec.TryGetElementBuf(basic, "SssG")) ? vfOK : vfBAD_SIGNATURE;
            // The signer is returned only when the signature verifies.
            return verificationStatus == vfOK ? signerCert : null;
        }

        /// <summary>
        /// статус сертификата запроса: 0 - действителен, 1 - отозван, 2 - неизвестен, -1 - нет в ответе;
        /// certStatus - код причины отзыва (-1 при отсутствии)
        /// </summary>
        public int getCerificateStatus(OcspRequest request, out int certStatus, out DateTime revocationTime)
        {
            // Takes the CertID of the request's first entry and compares it field by field.
            return getStatus(Ddec.TryGetElementBuf(request.getEncoded(), "SSSSs"), null, null, out certStatus, out revocationTime);
        }

        /// <summary>
        /// то же для сертификата cert (по хешу имени издателя и серийному номеру; issuer не используется)
        /// </summary>
        public int getCerificateStatus(Certificate cert, Certificate issuer, CryptoAlgorithmFactory algs, out int certStatus, out DateTime revocationTime)
        {
            return getStatus(null, cert, algs, out certStatus, out revocationTime);
        }

        private int getStatus(byte[] certId, Certificate cert, CryptoAlgorithmFactory algs, out int certStatus, out DateTime revocationTime)
        {
            certStatus = -1;
            revocationTime = DateTime.MinValue;
            Ddec.DerSearchRec rec;
            for (int rc = Ddec.DerFindFirstElement(basic, RD + "xtS", out rec); rc == 0; rc = Ddec.DerFindNextElement(ref rec))
            {
                // CertID ::= SEQUENCE { hashAlgorithm, issuerNameHash, issuerKeyHash, serialNumber }
                byte[] id = Ddec.TryGetElementBuf(rec.der, "Ss");
                // With a request CertID, the issuer name hash, issuer key hash and serial must all
                // match byte for byte; the hash algorithm itself is not compared.
                bool match = certId != null && Certificate.isSame(Ddec.TryGetElementBuf(id, "SsQ"), Ddec.TryGetElementBuf(certId, "SsQ"))
                    && Certificate.isSame(Ddec.TryGetElementBuf(id, "SsqQ"), Ddec.TryGetElementBuf(certId, "SsqQ"))
                    && Certificate.isSame(Ddec.TryGetElementBuf(id, "Ssqqi"), Ddec.TryGetElementBuf(certId, "Ssqqi"));
                // With a certificate, its issuer name is hashed with the entry's own algorithm,
                // and only the name hash and serial are compared. An algorithm the factory does
                // not know leaves match false.
                MessageDigestAlg digest = cert == null ? null : algs.getDigestAlg(Ddec.TryGetElementOid(id, "SSD"), null, null);
                if (digest != null)
                {
                    digest.update(cert.getIssuerDN());
                    match = Certificate.isSame(digest.getDigest(), Ddec.TryGetElementBuf(id, "SsQ")) && Certificate.isSame(cert.getSerial(), Ddec.TryGetElementBuf(id, "Ssqqi"));
                }
                if (!match)
                {
                    continue;
                }
                Pointer ptr;
                int length;
                Ddec.DerGetElementPtr(rec.der, "Ssx", out ptr, out length);
                // CertStatus is tagged: 0x80 (good) returns 0, 0xA1 (revoked) falls through, and
                // any other tag is reported as unknown (2).
                if (ptr.Current != 0xA1)
                {
                    return ptr.Current == 0x80 ? 0 : 2;
                }
                Ddec.DerGetElementTime(rec.der, "SsE1T", out revocationTime);
                // The revocation reason is optional; without it certStatus stays -1.
                if (Ddec.DerGetElementInt(rec.der, "SsE1tE0Z", out certStatus) != 0)
                {
                    certStatus = -1;
                }
                return 1;
            }
            // No entry matched.
            return -1;
        }
    }
}
