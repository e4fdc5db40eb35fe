// Stand-in for the CA's non-REST servers: the CRL distribution point (GET /crl/ca.crl), the OCSP
// responder (POST /services/ocsp/, RFC 6960), the time-stamp server (POST /services/tsp/, RFC 3161)
// and the CMP certificate service that key stores ask for the certificates of their keys
// (POST /services/cmp/, the layout of DatSlot.RequestCmpServer in 001_BridaVia).
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Ocsp;
using BcStatus = Org.BouncyCastle.Ocsp.CertificateStatus;
using X509Extension = Org.BouncyCastle.Asn1.X509.X509Extension;

namespace CaServer
{
    public static class Services
    {
        const string TspPolicy = "1.2.804.2.1.1.1.2.3.1";

        public static void Map(WebApplication app, Ca ca)
        {
            app.MapGet("/crl/ca.crl", () => Results.Bytes(ca.Crl(), "application/pkix-crl"));
            app.MapPost("/services/ocsp", async (HttpRequest q) => Results.Bytes(Ocsp(ca, await Body(q)), "application/ocsp-response"));
            app.MapPost("/services/tsp", async (HttpRequest q) => Results.Bytes(Tsp(ca, await Body(q)), "application/timestamp-reply"));
            app.MapPost("/services/cmp", async (HttpRequest q) =>
            {
                var answer = Cmp(ca, await Body(q));
                return answer == null ? Results.BadRequest() : Results.Bytes(answer, "application/octet-stream");
            });
        }

        static async Task<byte[]> Body(HttpRequest q)
        {
            var ms = new MemoryStream();
            await q.Body.CopyToAsync(ms);
            return ms.ToArray();
        }

        static byte[] Ocsp(Ca ca, byte[] body)
        {
            OcspReq req;
            try { req = new OcspReq(body); }
            catch (Exception) { return new OCSPRespGenerator().Generate(OCSPRespGenerator.MalformedRequest, null).GetEncoded(); }
            var now = DateTime.UtcNow;
            var gen = new BasicOcspRespGenerator(new RespID(ca.BcOcsp.SubjectDN));
            foreach (var one in req.GetRequestList())
            {
                var id = one.GetCertID();
                var c = ca.IssuedWhere(i => i.Cert.SerialNumber.Equals(id.SerialNumber)).FirstOrDefault();
                BcStatus status = new UnknownStatus();
                if (c != null && Ours(ca, id))
                    status = c.OnCrl ? new RevokedStatus(c.RevokedAt, (int)c.Reason) : BcStatus.Good;
                gen.AddResponse(id, status, now, now.AddHours(1), null);
            }
            var nonce = req.RequestExtensions?.GetExtension(OcspObjectIdentifiers.PkixOcspNonce);
            if (nonce != null)
                gen.SetResponseExtensions(new X509Extensions(new Dictionary<DerObjectIdentifier, X509Extension> { { OcspObjectIdentifiers.PkixOcspNonce, nonce } }));
            var basic = gen.Generate(ca.OcspSigner(), new[] { ca.BcOcsp }, now);
            return new OCSPRespGenerator().Generate(OCSPRespGenerator.Successful, basic).GetEncoded();
        }

        // the CertID names this CA: its key hash (or, as BridaVia's OcspRequest may send, its key identifier)
        static bool Ours(Ca ca, CertificateID id)
        {
            if (id.GetIssuerKeyHash().SequenceEqual(ca.RootSki)) return true;
            try { return id.MatchesIssuer(ca.BcRoot); }
            catch (Exception) { return false; }
        }

        static byte[] Tsp(Ca ca, byte[] body)
        {
            var w = new AsnWriter(AsnEncodingRules.DER);
            using (w.PushSequence())
            {
                if (!Rfc3161TimestampRequest.TryDecode(body, out var req, out _))
                    using (w.PushSequence())
                    {
                        w.WriteInteger(2); // rejection
                        w.WriteBitString(new byte[] { 0x04 }, 2); // badDataFormat (5)
                    }
                else
                {
                    using (w.PushSequence()) w.WriteInteger(0); // granted
                    // Any requested policy is granted as asked. RFC 3161 lets a time-stamp server
                    // reject a policy it does not accept with unacceptedPolicy, but this stub
                    // never does.
                    var info = new Rfc3161TimestampTokenInfo(req.RequestedPolicyId ?? new Oid(TspPolicy), req.HashAlgorithmId, req.GetMessageHash(),
                        Ca.Serial(), DateTimeOffset.UtcNow, nonce: req.GetNonce());
                    var cms = new SignedCms(new ContentInfo(new Oid("1.2.840.113549.1.9.16.1.4"), info.Encode()));
                    var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, ca.Tsp)
                    {
                        DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"),
                        IncludeOption = req.RequestSignerCertificate ? X509IncludeOption.EndCertOnly : X509IncludeOption.None
                    };
                    signer.SignedAttributes.Add(new AsnEncodedData("1.2.840.113549.1.9.16.2.47", SigningCertificateV2(ca.Tsp)));
                    cms.ComputeSignature(signer);
                    w.WriteEncodedValue(cms.Encode());
                }
            }
            return w.Encode();
        }

        // SigningCertificateV2 ::= SEQUENCE { certs SEQUENCE OF ESSCertIDv2 { certHash (SHA-256) } }
        static byte[] SigningCertificateV2(X509Certificate2 cert)
        {
            var w = new AsnWriter(AsnEncodingRules.DER);
            using (w.PushSequence())
            using (w.PushSequence())
            using (w.PushSequence())
                w.WriteOctetString(SHA256.HashData(cert.RawData));
            return w.Encode();
        }

        // DatSlot.RequestCmpServer sends SEQUENCE { OID data, [0] { OCTET STRING req[120] } } where req[0] = 13,
        // req[8] = number of key identifiers (1 or 2), req[12..44) and req[44..76) the identifiers (zero-padded),
        // req[108] = 1 to add the CA's certificate, req[112] = 1 to add its TSP and OCSP ones too.
        // It reads the answer's SEQUENCE { OID, [0] { OCTET STRING } }, skips 8 bytes and takes the rest as
        // CMS SignedData whose certificates it searches by subject key identifier. Those 8 bytes are never read
        // there (zeros here); with none found the answer holds only them, which that code takes as no answer.
        static byte[] Cmp(Ca ca, byte[] body)
        {
            byte[] req;
            try
            {
                var r = new AsnReader(body, AsnEncodingRules.BER).ReadSequence();
                r.ReadObjectIdentifier();
                req = r.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadOctetString();
            }
            catch (Exception) { return null; }
            if (req.Length < 120 || req[0] != 13 || req[8] < 1 || req[8] > 2) return null;

            var found = new List<Issued>();
            for (int k = 0; k < req[8]; k++)
            {
                var kid = req.Skip(12 + 32 * k).Take(32).ToArray();
                found.AddRange(ca.IssuedWhere(c => c.Ski.Length <= 32 && kid.Take(c.Ski.Length).SequenceEqual(c.Ski)
                    && kid.Skip(c.Ski.Length).All(b => b == 0) && !found.Contains(c)));
            }
            var answer = new byte[8];
            if (found.Count > 0)
            {
                var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, ca.Root) { IncludeOption = X509IncludeOption.None };
                foreach (var c in found) signer.Certificates.Add(X509CertificateLoader.LoadCertificate(c.Model.EncodedCertificate));
                if (req[108] == 1) signer.Certificates.Add(ca.Root);
                if (req[112] == 1) { signer.Certificates.Add(ca.Tsp); signer.Certificates.Add(ca.Ocsp); }
                var cms = new SignedCms(new ContentInfo(req));
                cms.ComputeSignature(signer);
                answer = answer.Concat(cms.Encode()).ToArray();
            }
            var w = new AsnWriter(AsnEncodingRules.DER);
            using (w.PushSequence())
            {
                w.WriteObjectIdentifier("1.2.840.113549.1.7.1");
                using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0))) w.WriteOctetString(answer);
            }
            return w.Encode();
        }
    }
}
