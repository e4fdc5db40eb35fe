/*
 * Builds a DER OCSP response by hand, signs it with TestPki's CA key, and checks how OcspResponse
 * reads it. Response writes the ResponseData: the responder by name, producedAt, and one
 * SingleResponse that marks a certificate revoked. It signs those bytes with SHA-256 and PKCS#1,
 * then wraps them with the algorithm and signature in a BasicOCSPResponse inside a successful
 * OCSPResponse. The test first looks up status by certificate. It then verifies the signature with
 * no certificate source and again with a CertstoreCms that holds the CA, and finally checks a
 * response altered after signing.
 */
using System;
using System.Formats.Asn1;
using System.Security.Cryptography;
using BridaVia;
using BridaVia.Algorithms;
using BridaVia.Certificates;
using Xunit;

namespace Security.Tests.BridaVia
{
    // an OCSP response signed by the test CA (written here to RFC 6960), read as certvalid reads it
    public class OcspResponseTests
    {
        static readonly CryptoAlgorithmFactory Algs = new InternationalAlgFactory();
        /// <summary>
        /// Used as both producedAt and thisUpdate; the revocation time is one day earlier, and the
        /// test reads it back as a UTC DateTime.
        /// </summary>
        static readonly DateTimeOffset Produced = new DateTimeOffset(2025, 5, 6, 7, 8, 9, TimeSpan.Zero);

        static byte[] Response(Certificate cert, bool tamper)
        {
            var w = new AsnWriter(AsnEncodingRules.DER);
            using (w.PushSequence())
            {
                using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 1))) w.WriteEncodedValue(TestPki.Ca.SubjectName.RawData);
                w.WriteGeneralizedTime(Produced);
                using (w.PushSequence()) using (w.PushSequence())
                {
                    using (w.PushSequence())
                    {
                        using (w.PushSequence()) { w.WriteObjectIdentifier("1.3.14.3.2.26"); w.WriteNull(); }
                        // The issuer name hash covers the DN taken from the reported certificate,
                        // and the key hash covers the CA's public key bits. The second test
                        // certificate differs only in serial, so it gets -1.
                        w.WriteOctetString(SHA1.HashData(cert.getIssuerDN()));
                        w.WriteOctetString(SHA1.HashData(TestPki.Ca.PublicKey.EncodedKeyValue.RawData));
                        w.WriteEncodedValue(cert.getSerial());
                    }
                    using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 1)))
                    {
                        w.WriteGeneralizedTime(Produced.AddDays(-1));
                        // RevokedInfo holds the revocation time, then the optional [0] reason as
                        // an ENUMERATED of value 1, which comes back as reason 1.
                        using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0))) w.WriteEncodedValue(new byte[] { 0x0A, 1, 1 });
                    }
                    w.WriteGeneralizedTime(Produced);
                }
            }
            byte[] tbs = w.Encode(), sig = TestPki.CaKey.SignData(tbs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The flip comes after signing, so sig no longer matches. The byte three from the end
            // lies in the last thisUpdate, 20250506070809Z, and turns its seconds from 09 to 19,
            // so the response still parses and only the signature check fails.
            if (tamper) tbs[tbs.Length - 3] ^= 1;
            w = new AsnWriter(AsnEncodingRules.DER);
            using (w.PushSequence())
            {
                w.WriteEncodedValue(new byte[] { 0x0A, 1, 0 });
                using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0))) using (w.PushSequence())
                {
                    w.WriteObjectIdentifier("1.3.6.1.5.5.7.48.1.1");
                    var b = new AsnWriter(AsnEncodingRules.DER);
                    using (b.PushSequence())
                    {
                        b.WriteEncodedValue(tbs);
                        using (b.PushSequence()) { b.WriteObjectIdentifier("1.2.840.113549.1.1.11"); b.WriteNull(); }
                        b.WriteBitString(sig);
                    }
                    w.WriteOctetString(b.Encode());
                }
            }
            return w.Encode();
        }

        // Cms/VerifyTests goes through a response that carries its signer and a status by OcspRequest;
        // here: the status by certificate (certvalid's long-term path) and the signer looked for outside the response
        [Fact]
        public void FindsTheRevokedCertificateAndTheSignerThroughAFinder()
        {
            byte[] spki = ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfo();
            Certificate cert = new Certificate(TestPki.MakeUser(spki, new byte[] { 0x31, 0x41 }).RawData);
            Certificate other = new Certificate(TestPki.MakeUser(spki, new byte[] { 0x31, 0x42 }).RawData);

            OcspResponse r = new OcspResponse(new OcspResponse(Response(cert, false)).getBasicOCSPResponse(), true);
            Assert.Equal(1, r.getCerificateStatus(cert, null, Algs, out int reason, out DateTime revoked));
            Assert.Equal(1, reason);
            Assert.Equal(Produced.UtcDateTime.AddDays(-1), revoked);
            Assert.Equal(-1, r.getCerificateStatus(other, null, Algs, out reason, out revoked));

            Assert.Null(r.verifySignature(Algs, null, null));
            Assert.Equal(2, r.getVerificationStatus());
            CertstoreCms finder = new CertstoreCms(null);
            finder.addCertificate(TestPki.Ca.RawData);
            Assert.True(new Certificate(TestPki.Ca.RawData).isEqualTo(r.verifySignature(Algs, finder, null)));
            OcspResponse broken = new OcspResponse(Response(cert, true));
            Assert.Null(broken.verifySignature(Algs, finder, null));
            Assert.Equal(5, broken.getVerificationStatus());
        }
    }
}
