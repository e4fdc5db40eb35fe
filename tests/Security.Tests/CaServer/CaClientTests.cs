using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using CAWebApi.Client;
using CAWebApi.Model;
using CAWebApi.Model.Enum;
using Microsoft.AspNetCore.Builder;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Oiw;
using AlgorithmIdentifier = Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier;
using Org.BouncyCastle.Ocsp;
using Xunit;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;
using BigInteger = Org.BouncyCastle.Math.BigInteger;
using CertificateStatus = CAWebApi.Model.Enum.CertificateStatus;

namespace Security.Tests.CaServer
{
    // the CA stand-in (stubs/CaServer) started once, in this process, on a free loopback port
    public sealed class CaFixture : IDisposable
    {
        public readonly WebApplication App;
        public readonly Uri Url;

        public CaFixture()
        {
            App = global::CaServer.Program.Start(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
            Url = new Uri(App.Urls.First() + "/");
        }

        public void Dispose()
        {
            App.StopAsync().GetAwaiter().GetResult();
        }
    }

    public class CaClientTests : IClassFixture<CaFixture>
    {
        const string Petrenko = "Петренко Іван Олегович";
        readonly Uri url;

        public CaClientTests(CaFixture ca)
        {
            url = ca.Url;
        }

        static byte[] Pkcs10(ECDsa key, string cn, string serial)
        {
            var dn = new X500DistinguishedNameBuilder();
            dn.AddCountryOrRegion("UA");
            if (serial != null) dn.Add("2.5.4.5", serial, UniversalTagNumber.PrintableString);
            dn.AddCommonName(cn);
            return new CertificateRequest(dn.Build(), key, HashAlgorithmName.SHA256).CreateSigningRequest();
        }

        (int id, X509Certificate2 cert) Issue(ECDsa key)
        {
            var rc = new RequestClient(url);
            int id = rc.CreateRegisteredRequest(new RequestModel { EncodedRequest = Pkcs10(key, Petrenko, "2468620942"), TemplateName = "DstuSign" });
            return (id, X509CertificateLoader.LoadCertificate(rc.GetCertificateForRequest(id).EncodedCertificate).CopyWithPrivateKey(key));
        }

        X509Certificate2 CaCert(CaCertificateType type)
        {
            return X509CertificateLoader.LoadCertificate(new InfoClient(url).GetCaCertificate(type, AlgorithmType.Dstu));
        }

        byte[] Post(string path, string type, byte[] body)
        {
            using var http = new HttpClient();
            var content = body == null ? null : new ByteArrayContent(body);
            if (type != null) content.Headers.ContentType = new MediaTypeHeaderValue(type);
            var resp = (body == null ? http.GetAsync(new Uri(url, path)) : http.PostAsync(new Uri(url, path), content)).GetAwaiter().GetResult();
            Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
            return resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        }

        [Fact]
        public void RegisteredRequestIsCertifiedAndFound()
        {
            var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var (id, cert) = Issue(key);
            var ca = CaCert(CaCertificateType.Root);

            Assert.Equal(RequestStatus.Certified, new RequestClient(url).GetRequestStatus(id));
            Assert.Equal(ca.SubjectName.Name, cert.IssuerName.Name);
            new BcCertificate(cert.RawData).Verify(new BcCertificate(ca.RawData).GetPublicKey()); // throws if not signed by the CA
            Assert.Equal(key.ExportSubjectPublicKeyInfo(), cert.PublicKey.ExportSubjectPublicKeyInfo());
            Assert.Contains(url.ToString().TrimEnd('/') + "/services/ocsp/", cert.Extensions["1.3.6.1.5.5.7.1.1"].Format(false));
            Assert.Contains("/crl/ca.crl", cert.Extensions["2.5.29.31"].Format(false));

            var certs = new CertificatesClient(url);
            string kid = Convert.ToHexString(cert.Extensions.OfType<X509SubjectKeyIdentifierExtension>().Single().SubjectKeyIdentifierBytes.Span);
            var byKey = Assert.Single(certs.GetCertificatesByPublicKeyId(kid.ToLowerInvariant()));
            Assert.Equal(cert.RawData, byKey.EncodedCertificate);
            Assert.Equal(CertificateStatus.Issued, byKey.Status);
            Assert.Equal(1, byKey.UserId);
            Assert.Equal(byKey.CertificateId, Assert.Single(certs.GetCertificatesBySerialNumber(cert.SerialNumber)).CertificateId);

            var users = new UsersClient(url);
            Assert.Contains(users.GetUserCertificates(1), c => c.SerialNumber == byKey.SerialNumber);
            var orders = users.GetUserOrders(1);
            Assert.True(orders.Single(o => o.TemplateName == "DstuSign").CertificateExists);
            var kep = orders.Single(o => o.TemplateName == "DstuKep");
            Assert.False(kep.RequestExists || kep.CertificateExists);
            Assert.Equal(AlgorithmType.Dstu, kep.Algorithm);
        }

        [Theory]
        [InlineData("Хтось Невідомий", "1234567890")] // not a registered user
        [InlineData(Petrenko, null)]                   // the template wants SERIALNUMBER
        public void RequestNotMeetingTheRulesIsRefused(string cn, string serial)
        {
            var rc = new RequestClient(url);
            int id = rc.CreateRegisteredRequest(new RequestModel { EncodedRequest = Pkcs10(ECDsa.Create(), cn, serial), TemplateName = "DstuSign" });
            Assert.Equal(RequestStatus.Refused, rc.GetRequestStatus(id));
            Assert.Contains("NotFound", Assert.Throws<Exception>(() => rc.GetCertificateForRequest(id)).Message);
        }

        [Fact]
        public void RevocationRequestRevokesAndListsOnCrl()
        {
            var (_, cert) = Issue(ECDsa.Create(ECCurve.NamedCurves.nistP256));
            var w = new AsnWriter(AsnEncodingRules.DER);
            using (w.PushSequence())
            {
                w.WriteIntegerUnsigned(Convert.FromHexString(cert.SerialNumber));
                w.WriteUtcTime(DateTimeOffset.UtcNow);
                using (w.PushSequence())
                {
                    foreach (var (oid, value) in new[] { ("2.5.29.21", new byte[] { 0x0A, 1, 1 }),
                        ("2.5.29.14", cert.Extensions["2.5.29.14"].RawData) })
                        using (w.PushSequence())
                        {
                            w.WriteObjectIdentifier(oid);
                            w.WriteOctetString(value);
                        }
                }
            }
            var cms = new SignedCms(new ContentInfo(w.Encode()));
            cms.ComputeSignature(new CmsSigner(cert));
            var rc = new RequestClient(url);
            int id = rc.CreateRevocationRequest(new RequestModel { EncodedRequest = cms.Encode() });

            Assert.Equal(RequestStatus.Certified, rc.GetRequestStatus(id));
            Assert.Equal(CertificateStatus.Revoked, new CertificatesClient(url).GetCertificatesBySerialNumber(cert.SerialNumber).Single().Status);
            var crl = CertificateRevocationListBuilder.Load(new InfoClient(url).GetCrl(AlgorithmType.Dstu), out var crlNumber);
            Assert.True(crlNumber > 1);
            Assert.True(crl.RemoveEntry(Convert.FromHexString(cert.SerialNumber)));
            Assert.Equal(RequestStatus.Refused, rc.GetRequestStatus(rc.CreateRevocationRequest(new RequestModel { EncodedRequest = cms.Encode() })));
        }

        [Fact]
        public void OcspFollowsStatusChanges()
        {
            var (_, cert) = Issue(ECDsa.Create(ECCurve.NamedCurves.nistP256));
            var model = new CertificatesClient(url).GetCertificatesBySerialNumber(cert.SerialNumber).Single();
            var ocsp = new BcCertificate(CaCert(CaCertificateType.Ocsp).RawData);
            var id = new CertificateID(new AlgorithmIdentifier(OiwObjectIdentifiers.IdSha1, DerNull.Instance), new BcCertificate(CaCert(CaCertificateType.Root).RawData),
                new BigInteger(1, Convert.FromHexString(cert.SerialNumber)));
            var gen = new OcspReqGenerator();
            gen.AddRequest(id);
            byte[] req = gen.Generate().GetEncoded();
            object Status()
            {
                var basic = (BasicOcspResp)new OcspResp(Post("services/ocsp/", "application/ocsp-request", req)).GetResponseObject();
                Assert.True(basic.Verify(ocsp.GetPublicKey()));
                return basic.Responses.Single().GetCertStatus();
            }

            Assert.Null(Status()); // good
            var certs = new CertificatesClient(url);
            Assert.True(certs.ChangeCertificateStatus(new ChangeCertificateStatusModel { CertificateId = model.CertificateId, ChangeType = ChangeCertStatus.Block }) > 0);
            Assert.Equal(6, Assert.IsType<RevokedStatus>(Status()).RevocationReason); // certificateHold
            Assert.Contains("BadRequest", Assert.Throws<Exception>(() => certs.ChangeCertificateStatus(
                new ChangeCertificateStatusModel { CertificateId = model.CertificateId, ChangeType = ChangeCertStatus.Block })).Message);
            certs.ChangeCertificateStatus(new ChangeCertificateStatusModel { CertificateId = model.CertificateId, ChangeType = ChangeCertStatus.Renew });
            Assert.Null(Status());
            Assert.Equal(CertificateStatus.Renewed, certs.GetCertificatesBySerialNumber(cert.SerialNumber).Single().Status);
        }

        [Fact]
        public void UsersAreQueriedAndAuthenticated()
        {
            var users = new UsersClient(url);
            Assert.Equal(new[] { 2, 3 }, users.GetUsers(new UserModel { Locality = "Львів" }).Select(u => u.UserId));
            Assert.Equal(new[] { 1, 2 }, users.GetUsers(new UserModel { Surname = "енко", Country = "UA" }).Select(u => u.UserId));
            Assert.Equal(2, users.GetUserTotalNumber(new UserModel { Edrpou = "12345678" }));
            Assert.Equal(3, users.GetUserTotalNumber(new UserModel()));
            Assert.Equal("ТОВ Ромашка", users.GetUserById(3).CommonName);
            Assert.Equal("Коваленко", users.AuthenticateUser(new UserLoginModel { UserId = 2, Password = "kovalenko-2" }).Surname);
            Assert.Contains("Unauthorized", Assert.Throws<Exception>(() => users.AuthenticateUser(new UserLoginModel { UserId = 2, Password = "petrenko-1" })).Message);
        }

        [Fact]
        public void InfoGivesTemplatesTimeCrlAndCaCertificates()
        {
            var info = new InfoClient(url);
            Assert.Contains(info.GetTemplates(), t => t.Name == "RsaSign" && t.Algorithm == "Rsa" && t.MandatoryFields.SequenceEqual(new[] { "CN" }));
            Assert.InRange(info.GetServerTime().ToUniversalTime(), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
            var root = CaCert(CaCertificateType.Root);
            Assert.Equal(root.SubjectName.Name, root.IssuerName.Name);
            Assert.Equal(root.SubjectName.Name, CaCert(CaCertificateType.Tsp).IssuerName.Name);
            CertificateRevocationListBuilder.Load(info.GetCrl(AlgorithmType.Rsa), out var number);
            CertificateRevocationListBuilder.Load(Post("crl/ca.crl", null, null), out var plainNumber); // the distribution point
            Assert.Equal(number, plainNumber);
        }

        [Fact]
        public void ClientErrorsSurface()
        {
            Assert.Contains("NotFound", Assert.Throws<Exception>(() => new UsersClient(url).GetUserById(999)).Message);
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Assert.ThrowsAny<Exception>(() => new InfoClient(new Uri("http://127.0.0.1:" + port + "/")).GetServerTime());
        }

        [Fact]
        public void TimeStampIsSignedOverTheImprint()
        {
            var req = Rfc3161TimestampRequest.CreateFromData(new byte[] { 1, 2, 3 }, HashAlgorithmName.SHA256, requestSignerCertificates: true,
                nonce: new byte[] { 9, 8, 7, 6 });
            var token = req.ProcessResponse(Post("services/tsp/", "application/timestamp-query", req.Encode()), out _);
            Assert.True(token.VerifySignatureForData(new byte[] { 1, 2, 3 }, out var signer));
            Assert.Equal(CaCert(CaCertificateType.Tsp).Thumbprint, signer.Thumbprint);
        }

        [Fact]
        public void CmpServiceAnswersCertificatesOfTheKey()
        {
            var (_, cert) = Issue(ECDsa.Create(ECCurve.NamedCurves.nistP256));
            byte[] Ask(byte[] kid)
            {
                var req = new byte[120]; // as DatSlot.RequestCmpServer: 13, one key id at 12, CA certificate asked at 108
                req[0] = 13;
                req[8] = 1;
                kid.CopyTo(req, 12);
                req[108] = 1;
                var w = new AsnWriter(AsnEncodingRules.DER);
                using (w.PushSequence())
                {
                    w.WriteObjectIdentifier("1.2.840.113549.1.7.1");
                    using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0))) w.WriteOctetString(req);
                }
                var r = new AsnReader(Post("services/cmp/", null, w.Encode()), AsnEncodingRules.DER).ReadSequence();
                r.ReadObjectIdentifier();
                return r.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadOctetString();
            }

            var ski = cert.Extensions.OfType<X509SubjectKeyIdentifierExtension>().Single().SubjectKeyIdentifierBytes.ToArray();
            byte[] answer = Ask(ski);
            var cms = new SignedCms();
            cms.Decode(answer.AsSpan(8));
            cms.CheckSignature(new X509Certificate2Collection(CaCert(CaCertificateType.Root)), true);
            Assert.Equal(new[] { cert.Thumbprint, CaCert(CaCertificateType.Root).Thumbprint }, cms.Certificates.Select(c => c.Thumbprint).OrderBy(t => t != cert.Thumbprint));
            Assert.Equal(8, Ask(new byte[32]).Length); // no certificate of that key: DatSlot takes it as none
        }
    }
}
