using System;
using System.Formats.Asn1;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using CAWebApi.Client;
using CAWebApi.Model;
using CAWebApi.Model.Enum;
using Microsoft.AspNetCore.Builder;
using Xunit;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;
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
        public void StatusChangesFollowTheirRules()
        {
            var (_, cert) = Issue(ECDsa.Create(ECCurve.NamedCurves.nistP256));
            var certs = new CertificatesClient(url);
            int certId = certs.GetCertificatesBySerialNumber(cert.SerialNumber).Single().CertificateId;
            CertificateStatus Change(ChangeCertStatus change)
            {
                Assert.True(certs.ChangeCertificateStatus(new ChangeCertificateStatusModel { CertificateId = certId, ChangeType = change }) > 0);
                return certs.GetCertificatesBySerialNumber(cert.SerialNumber).Single().Status;
            }

            Assert.Equal(CertificateStatus.Blocked, Change(ChangeCertStatus.Block));
            Assert.Contains("BadRequest", Assert.Throws<Exception>(() => Change(ChangeCertStatus.Block)).Message);
            Assert.Equal(CertificateStatus.Renewed, Change(ChangeCertStatus.Renew));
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
            Assert.True(number > 0);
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
    }
}
