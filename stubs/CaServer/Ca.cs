// Stand-in for the CA itself: its keys (root, TSP, OCSP, made at start), the requests it takes,
// the certificates it issues from them, their statuses and its CRL. Requests and certificates live
// in memory; users, templates and orders come from data.json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using CAWebApi.Model;
using CAWebApi.Model.Enum;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.UA;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Cms;
using BigInteger = Org.BouncyCastle.Math.BigInteger;
using CrlReason = CAWebApi.Model.Enum.CrlReason;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace CaServer
{
    public class Issued
    {
        public CertificateModel Model;
        public BcCertificate Cert;
        public byte[] Ski;
        public DateTime RevokedAt;
        public CrlReason Reason;

        public bool OnCrl { get { return Model.Status == CertificateStatus.Revoked || Model.Status == CertificateStatus.Blocked; } }
    }

    public class Request
    {
        public int Id;
        public int UserId;
        public string TemplateName;
        public RequestStatus Status;
        public Issued Certificate;
        public bool Pending;    // came in as a pending request (its template is asked by the request id)
    }

    public class Ca
    {
        public const string Signature = "SHA256WITHECDSA", DstuOid = "1.2.804.2.1.1.1.1.3.1.1";
        static readonly Dictionary<string, int> Usages = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "digitalSignature", KeyUsage.DigitalSignature }, { "nonRepudiation", KeyUsage.NonRepudiation },
            { "keyEncipherment", KeyUsage.KeyEncipherment }, { "keyAgreement", KeyUsage.KeyAgreement }
        };

        public readonly Data Data;
        public string BaseUrl;
        public readonly X509Certificate2 Root, Tsp, Ocsp;
        public readonly BcCertificate BcRoot, BcOcsp;
        public readonly byte[] RootSki;
        readonly AsymmetricKeyParameter rootKey, ocspKey;
        readonly List<Request> requests = new List<Request>();
        readonly List<Issued> issued = new List<Issued>();
        long crlNumber = 1;

        public Ca(Data data)
        {
            const string name = "Stand-in CA";
            Data = data;
            var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var req = new CertificateRequest("CN=" + name + ", O=Stand-in CA, C=UA", key, HashAlgorithmName.SHA256);
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            RootSki = SHA256.HashData(req.PublicKey.EncodedKeyValue.RawData);
            req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(RootSki, false));
            Root = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            BcRoot = new BcCertificate(Root.RawData);
            rootKey = PrivateKeyFactory.CreateKey(key.ExportPkcs8PrivateKey());
            Tsp = Service(name + " TSP", "1.3.6.1.5.5.7.3.8", key, out _);
            Ocsp = Service(name + " OCSP", "1.3.6.1.5.5.7.3.9", key, out ocspKey);
            BcOcsp = new BcCertificate(Ocsp.RawData);
        }

        // a certificate of the CA's own TSP or OCSP server, signed by its root key
        X509Certificate2 Service(string name, string eku, ECDsa rootEcdsa, out AsymmetricKeyParameter bcKey)
        {
            var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var req = new CertificateRequest("CN=" + name + ", O=Stand-in CA, C=UA", key, HashAlgorithmName.SHA256);
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(eku) }, true));
            req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(SHA256.HashData(req.PublicKey.EncodedKeyValue.RawData), false));
            req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromSubjectKeyIdentifier(RootSki));
            var cert = req.Create(Root.SubjectName, X509SignatureGenerator.CreateForECDsa(rootEcdsa), DateTimeOffset.UtcNow.AddDays(-1),
                DateTimeOffset.UtcNow.AddYears(5), Serial());
            bcKey = PrivateKeyFactory.CreateKey(key.ExportPkcs8PrivateKey());
            return cert.CopyWithPrivateKey(key);
        }

        // a random positive serial number as a minimal DER INTEGER wants it: the first byte 0x40..0x7F
        public static byte[] Serial()
        {
            byte[] s = RandomNumberGenerator.GetBytes(8);
            s[0] = (byte)(s[0] & 0x3F | 0x40);
            return s;
        }

        public X509Certificate2 CaCertificate(CaCertificateType type)
        {
            return type == CaCertificateType.Tsp ? Tsp : type == CaCertificateType.Ocsp ? Ocsp : Root;
        }

        public Request Find(int id)
        {
            lock (requests) return requests.FirstOrDefault(r => r.Id == id);
        }

        public List<CertificateModel> Certificates(Func<Issued, bool> which)
        {
            lock (requests) return issued.Where(which).Select(c => c.Model).ToList();
        }

        public List<Issued> IssuedWhere(Func<Issued, bool> which)
        {
            lock (requests) return issued.Where(which).ToList();
        }

        public bool RequestExists(int userId, string template)
        {
            lock (requests) return requests.Any(r => r.UserId == userId && r.TemplateName == template);
        }

        Request Add(Request r)
        {
            lock (requests)
            {
                r.Id = requests.Count + 1;
                requests.Add(r);
            }
            return r;
        }

        // a PKCS#10 request, bare or inside the CMS signed data that KeyManager.SignRequest makes;
        // throws FormatException when it is neither
        static Pkcs10CertificationRequest Parse(byte[] der)
        {
            try { return new Pkcs10CertificationRequest(der); }
            catch (Exception) { }
            try { var content = new System.IO.MemoryStream(); new CmsSignedData(der).SignedContent.Write(content); return new Pkcs10CertificationRequest(content.ToArray()); }
            catch (Exception e) { throw new FormatException("Not a PKCS#10 request", e); }
        }

        // false when the signature is wrong or of no algorithm known here
        static bool Verified(Func<bool> check)
        {
            try { return check(); }
            catch (Exception) { return false; }
        }

        // GOST 34.311 of the data under the S-box of the key's DSTU 4145 parameters
        static byte[] Gost(SubjectPublicKeyInfo spki, byte[] data)
        {
            var dke = Dstu4145Params.GetInstance(spki.Algorithm.Parameters).Dke ?? Dstu4145Params.GetDefaultDke();
            return DigestUtilities.DoFinal(new Gost3411Digest(dke.GetOctets().SelectMany(b => new[] { (byte)(b >> 4), (byte)(b & 15) }).ToArray()), data);
        }

        // a DSTU 4145 signature as Ukrainian keys make it (BouncyCastle has no signer by that OID):
        // r and s, each little-endian, over the GOST 34.311 hash
        static bool Dstu(SubjectPublicKeyInfo spki, byte[] hash, byte[] rs)
        {
            BigInteger Half(int k) => new BigInteger(1, rs.Skip(k * rs.Length / 2).Take(rs.Length / 2).Reverse().ToArray());
            var v = new Dstu4145Signer();
            v.Init(false, PublicKeyFactory.CreateKey(spki));
            return v.VerifySignature(hash, Half(0), Half(1));
        }

        // a request's signature; with DSTU 4145, r and s in an OCTET STRING
        static bool Verify(Pkcs10CertificationRequest p10)
        {
            var spki = p10.GetCertificationRequestInfo().SubjectPublicKeyInfo;
            return p10.SignatureAlgorithm.Algorithm.Id != DstuOid ? p10.Verify()
                : Dstu(spki, Gost(spki, p10.GetCertificationRequestInfo().GetDerEncoded()), Asn1OctetString.GetInstance(p10.GetSignatureOctets()).GetOctets());
        }

        // a CMS signer by the certificate's key; with DSTU 4145 its signed attributes carry the content's hash
        static bool Verify(SignerInformation signer, BcCertificate cert, byte[] content)
        {
            var spki = cert.SubjectPublicKeyInfo;
            if (spki.Algorithm.Algorithm.Id != DstuOid) return signer.Verify(cert);
            var digest = signer.SignedAttributes?[Org.BouncyCastle.Asn1.Cms.CmsAttributes.MessageDigest];
            return digest != null && Asn1OctetString.GetInstance(digest.AttrValues[0]).GetOctets().SequenceEqual(Gost(spki, content))
                && Dstu(spki, Gost(spki, signer.GetEncodedSignedAttributes()), signer.GetSignature());
        }

        static string Cn(X509Name name)
        {
            var cn = name.GetValueList(X509Name.CN);
            return cn.Count > 0 ? cn[0] : null;
        }

        int UserOf(X509Name subject)
        {
            var user = Data.Users.FirstOrDefault(u => u.User.CommonName == Cn(subject));
            return user == null ? 0 : user.User.UserId;
        }

        // a new user's request: the registrar (not stood in for) approves it as it comes, without the registered-user match
        public Request Pending(PendingRequestModel model)
        {
            return Register(model, true);
        }

        // a registered user's request: checked and certified at once
        public Request Register(RequestModel model, bool pending = false)
        {
            var p10 = Parse(model.EncodedRequest);
            var template = Data.Template(model.TemplateName);
            if (template == null) throw new FormatException("Unknown template");
            var info = p10.GetCertificationRequestInfo();
            var r = new Request { UserId = UserOf(info.Subject), TemplateName = template.Name, Status = RequestStatus.Refused, Pending = pending };
            bool complete = (template.MandatoryFields ?? new List<string>()).All(f =>
                X509Name.DefaultLookup.TryGetValue(f.ToLowerInvariant(), out var oid) && info.Subject.GetValueList(oid).Count > 0);
            if ((r.UserId == 0 && !pending) || !complete || !Verified(() => Verify(p10))) return Add(r);

            var now = DateTime.UtcNow;
            var exts = p10.GetRequestedExtensions();
            var asked = exts == null ? null : SubjectKeyIdentifier.FromExtensions(exts);
            byte[] ski = asked != null ? asked.GetKeyIdentifier() : SHA256.HashData(info.SubjectPublicKeyInfo.PublicKey.GetBytes());
            int usage = template.KeyUsage.Aggregate(0, (u, n) => u | Usages[n]);
            var gen = new X509V3CertificateGenerator();
            gen.SetSerialNumber(new BigInteger(1, RandomNumberGenerator.GetBytes(10)));
            gen.SetIssuerDN(BcRoot.SubjectDN);
            gen.SetSubjectDN(info.Subject);
            gen.SetNotBefore(now.AddMinutes(-1));
            gen.SetNotAfter(now.AddDays(template.ValidDays));
            gen.SetSubjectPublicKeyInfo(info.SubjectPublicKeyInfo);
            gen.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifier(ski));
            gen.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifier(RootSki));
            gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(usage));
            gen.AddExtension(X509Extensions.CrlDistributionPoints, false, new CrlDistPoint(new[] { new DistributionPoint(
                new DistributionPointName(new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, BaseUrl + "/crl/ca.crl"))), null, null) }));
            gen.AddExtension(X509Extensions.AuthorityInfoAccess, false, new AuthorityInformationAccess(
                new AccessDescription(AccessDescription.IdADOcsp, new GeneralName(GeneralName.UniformResourceIdentifier, BaseUrl + "/services/ocsp/"))));
            var cert = gen.Generate(new Asn1SignatureFactory(Signature, rootKey));

            var c = new Issued { Cert = cert, Ski = ski };
            lock (requests)
            {
                c.Model = new CertificateModel
                {
                    CertificateId = issued.Count + 1, UserId = r.UserId, SubjectCommonName = Cn(info.Subject), TemplateName = template.Name,
                    SerialNumber = cert.SerialNumber.ToString(16).ToUpperInvariant(), PublicKeyIdentifier = Convert.ToHexString(ski),
                    NotBefore = cert.NotBefore, NotAfter = cert.NotAfter, Status = CertificateStatus.Issued, EncodedCertificate = cert.GetEncoded()
                };
                issued.Add(c);
            }
            r.Status = RequestStatus.Certified;
            r.Certificate = c;
            return Add(r);
        }

        // CMS signed by the certificate's own key over SEQUENCE { serial, time, { reasonCode, subjectKeyIdentifier } };
        // the reason chooses the change: certificateHold blocks, removeFromCRL (8, as RFC 5280 and the program number it) unblocks
        public Request Revoke(RequestModel model)
        {
            BigInteger serial;
            CrlReason reason = CrlReason.Unspecified;
            byte[] ski = null;
            var cms = new SignedCms();
            try
            {
                cms.Decode(model.EncodedRequest);
                var seq = Asn1Sequence.GetInstance(cms.ContentInfo.Content);
                serial = DerInteger.GetInstance(seq[0]).Value;
                var exts = X509Extensions.GetInstance(seq[2]);
                var code = exts.GetExtension(X509Extensions.ReasonCode);
                if (code != null) reason = (CrlReason)DerEnumerated.GetInstance(code.GetParsedValue()).IntValueExact;
                var id = exts.GetExtension(X509Extensions.SubjectKeyIdentifier);
                if (id != null) ski = Asn1OctetString.GetInstance(id.GetParsedValue()).GetOctets();
            }
            catch (Exception e) { throw new FormatException("Not a revocation request", e); }

            var c = IssuedWhere(i => i.Cert.SerialNumber.Equals(serial)).FirstOrDefault();
            var r = new Request { Status = RequestStatus.Refused };
            if (c != null)
            {
                r.UserId = c.Model.UserId;
                r.TemplateName = c.Model.TemplateName;
                var signer = new CmsSignedData(model.EncodedRequest).GetSignerInfos().GetSigners().FirstOrDefault();
                if (signer != null && (ski == null || ski.SequenceEqual(c.Ski)) && Verified(() => Verify(signer, c.Cert, cms.ContentInfo.Content))
                    && Change(c, reason == CrlReason.CertificateHold ? ChangeCertStatus.Block : (int)reason == 8 ? ChangeCertStatus.Renew : ChangeCertStatus.Revoke, reason))
                    r.Status = RequestStatus.Certified;
            }
            return Add(r);
        }

        public int ChangeStatus(ChangeCertificateStatusModel model)
        {
            var c = IssuedWhere(i => i.Model.CertificateId == model.CertificateId).FirstOrDefault();
            if (c == null || !Change(c, model.ChangeType, model.Reason)) return 0;
            return Add(new Request { UserId = c.Model.UserId, TemplateName = c.Model.TemplateName, Status = RequestStatus.Certified }).Id;
        }

        // block (hold), resume a blocked one, or revoke; false when the certificate's status doesn't allow it
        bool Change(Issued c, ChangeCertStatus change, CrlReason reason)
        {
            lock (requests)
            {
                var s = c.Model.Status;
                bool active = s == CertificateStatus.Issued || s == CertificateStatus.Renewed;
                if (change == ChangeCertStatus.Block && active)
                {
                    c.Model.Status = CertificateStatus.Blocked;
                    c.Reason = CrlReason.CertificateHold;
                }
                else if (change == ChangeCertStatus.Renew && s == CertificateStatus.Blocked)
                    c.Model.Status = CertificateStatus.Renewed;
                else if (change == ChangeCertStatus.Revoke && (active || s == CertificateStatus.Blocked))
                {
                    c.Model.Status = CertificateStatus.Revoked;
                    c.Reason = reason;
                }
                else return false;
                c.RevokedAt = DateTime.UtcNow;
                crlNumber++;
                return true;
            }
        }

        public byte[] Crl()
        {
            var now = DateTime.UtcNow;
            var gen = new X509V2CrlGenerator();
            gen.SetIssuerDN(BcRoot.SubjectDN);
            gen.SetThisUpdate(now);
            gen.SetNextUpdate(now.AddDays(1));
            foreach (var c in IssuedWhere(i => i.OnCrl)) gen.AddCrlEntry(c.Cert.SerialNumber, c.RevokedAt, (int)c.Reason);
            gen.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifier(RootSki));
            lock (requests) gen.AddExtension(X509Extensions.CrlNumber, false, new CrlNumber(BigInteger.ValueOf(crlNumber)));
            return gen.Generate(new Asn1SignatureFactory(Signature, rootKey)).GetEncoded();
        }

        public ISignatureFactory OcspSigner()
        {
            return new Asn1SignatureFactory(Signature, ocspKey);
        }
    }
}
