using System;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BridaVia;
using BridaVia.PrivateKeys;
using CAWebApi.Client;
using CAWebApi.Model;
using CAWebApi.Model.Enum;
using Security.Tests.Cms;
using Security.Tests.KeyStores;
using Xunit;
using CertificateStatus = CAWebApi.Model.Enum.CertificateStatus;

namespace Security.Tests.CaServer
{
    /// <summary>
    /// One CaFixture serves every test here, so all of them share one server's data.
    /// </summary>
    public class CaClientTests : IClassFixture<CaFixture>
    {
        readonly Uri url;

        public CaClientTests(CaFixture ca)
        {
            url = ca.Url;
        }

        X509Certificate2 CaCert(CaCertificateType type)
        {
            return X509CertificateLoader.LoadCertificate(new InfoClient(url).GetCaCertificate(type, AlgorithmType.Dstu));
        }

        [Fact]
        public void RegisteredRequestIsCertifiedAndFound()
        {
            var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var dn = new X500DistinguishedNameBuilder();
            dn.Add("2.5.4.5", "2468620942", UniversalTagNumber.PrintableString);
            dn.AddCommonName("Петренко Іван Олегович");
            var rc = new RequestClient(url);
            // A registered request is certified at once, so its status is Certified straight away.
            int id = rc.CreateRegisteredRequest(new RequestModel
                { EncodedRequest = new CertificateRequest(dn.Build(), key, HashAlgorithmName.SHA256).CreateSigningRequest(), TemplateName = "DstuSign" });
            Assert.Equal(RequestStatus.Certified, rc.GetRequestStatus(id));
            var cert = X509CertificateLoader.LoadCertificate(rc.GetCertificateForRequest(id).EncodedCertificate);
            Assert.Equal(key.ExportSubjectPublicKeyInfo(), cert.PublicKey.ExportSubjectPublicKeyInfo());

            var certs = new CertificatesClient(url);
            // The public key id is the SubjectKeyIdentifier in hex, sent in lower case.
            string kid = Convert.ToHexString(cert.Extensions.OfType<X509SubjectKeyIdentifierExtension>().Single().SubjectKeyIdentifierBytes.Span);
            var byKey = Assert.Single(certs.GetCertificatesByPublicKeyId(kid.ToLowerInvariant()));
            Assert.Equal(cert.RawData, byKey.EncodedCertificate);
            Assert.Equal(CertificateStatus.Issued, byKey.Status);
            // The server assigns this request to user 1, which the user queries below rely on.
            Assert.Equal(1, byKey.UserId);
            Assert.Equal(byKey.CertificateId, Assert.Single(certs.GetCertificatesBySerialNumber(cert.SerialNumber)).CertificateId);

            var users = new UsersClient(url);
            Assert.Contains(users.GetUserCertificates(1), c => c.SerialNumber == byKey.SerialNumber);
            var orders = users.GetUserOrders(1);
            Assert.True(orders.Single(o => o.TemplateName == "DstuSign").CertificateExists);
            // The DstuKep order has neither a request nor a certificate.
            var kep = orders.Single(o => o.TemplateName == "DstuKep");
            Assert.False(kep.RequestExists || kep.CertificateExists);
            Assert.Equal(AlgorithmType.Dstu, kep.Algorithm);
        }

        // the certificates page's block (6), unblock (8) and revoke (1) requests as KeyManager.GenerateCertChangeStatusRequest
        // makes them (its GetSignedData names WPF types, so it can't run here): SEQUENCE { serial, time,
        // { reasonCode, subjectKeyIdentifier } } signed in attached CMS by the certificate's DSTU key
        [Fact]
        public void StatusRequestsBlockUnblockAndRevoke()
        {
            PrivateKey key = CmsKeys.Issue(url, "DSTU", out Certificate cert, out _);
            string serial = X509CertificateLoader.LoadCertificate(cert.getEncoded()).SerialNumber;
            // The order matters: hold, then unblock the held certificate, then revoke it for good.
            // Reasons 6, 8 and 1 are certificateHold, removeFromCRL and keyCompromise.
            foreach (var (reason, status, onCrl) in new[] { (6, CertificateStatus.Blocked, true), (8, CertificateStatus.Renewed, false), (1, CertificateStatus.Revoked, true) })
            {
                var der = new DerEncoder();
                der.SeqBegin();
                der.addObject(cert.getSerial());
                der.addTime(DateTime.UtcNow);
                der.SeqBegin();
                der.SeqBegin();
                der.addOid("2.5.29.21");
                der.OctetBegin();
                // 10 is the universal tag number of ENUMERATED, the type of CRLReason.
                der.addSpecific(10, new byte[] { (byte)reason });
                der.OctetEnd();
                der.SeqEnd();
                der.SeqBegin();
                der.addOid("2.5.29.14");
                der.OctetBegin();
                der.addOctets(cert.getSubjectKeyIdentifier());
                der.OctetEnd();
                der.SeqEnd();
                der.SeqEnd();
                der.SeqEnd();
                var cms = new CmsAdvanced(true, KeyFiles.Algs);
                cms.addSigner(cert.getEncoded(), key);
                cms.update(der.getEncoded());
                var rc = new RequestClient(url);
                int id = rc.CreateRevocationRequest(new RequestModel { EncodedRequest = cms.getEncoded() });

                Assert.Equal(RequestStatus.Certified, rc.GetRequestStatus(id));
                Assert.Equal(status, new CertificatesClient(url).GetCertificatesBySerialNumber(serial).Single().Status);
                // Every status change issues a new CRL, so its number passes 1.
                var crl = CertificateRevocationListBuilder.Load(new InfoClient(url).GetCrl(AlgorithmType.Dstu), out var crlNumber);
                Assert.True(crlNumber > 1);
                // RemoveEntry returns whether the serial was listed. Hold and revoke put it on the
                // CRL; unblock takes it off.
                Assert.Equal(onCrl, crl.RemoveEntry(Convert.FromHexString(serial)));
            }
        }

        [Fact]
        public void UsersAreQueriedAndAuthenticated()
        {
            var users = new UsersClient(url);
            // These counts and ids follow the server's seeded users. A surname matches by
            // substring.
            Assert.Equal(new[] { 2, 3 }, users.GetUsers(new UserModel { Locality = "Львів" }).Select(u => u.UserId));
            Assert.Equal(new[] { 1, 2 }, users.GetUsers(new UserModel { Surname = "енко", Country = "UA" }).Select(u => u.UserId));
            Assert.Equal(2, users.GetUserTotalNumber(new UserModel { Edrpou = "12345678" }));
            Assert.Equal(3, users.GetUserTotalNumber(new UserModel()));
            Assert.Equal("ТОВ Ромашка", users.GetUserById(3).CommonName);
            Assert.Equal("Коваленко", users.AuthenticateUser(new UserLoginModel { UserId = 2, Password = "kovalenko-2" }).Surname);
            // A wrong password surfaces as a plain Exception whose message names Unauthorized.
            Assert.Contains("Unauthorized", Assert.Throws<Exception>(() => users.AuthenticateUser(new UserLoginModel { UserId = 2, Password = "petrenko-1" })).Message);
        }

        [Fact]
        public void InfoGivesTemplatesTimeCrlAndCaCertificates()
        {
            var info = new InfoClient(url);
            Assert.Contains(info.GetTemplates(), t => t.Name == "RsaSign" && t.Algorithm == "Rsa" && t.MandatoryFields.SequenceEqual(new[] { "CN" }));
            // The server clock must be within a minute of the local one.
            Assert.InRange(info.GetServerTime().ToUniversalTime(), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
            var root = CaCert(CaCertificateType.Root);
            Assert.Equal(root.SubjectName.Name, root.IssuerName.Name);
            // The TSP certificate is issued by the root.
            Assert.Equal(root.SubjectName.Name, CaCert(CaCertificateType.Tsp).IssuerName.Name);
            CertificateRevocationListBuilder.Load(info.GetCrl(AlgorithmType.Rsa), out var number);
            Assert.True(number > 0);
        }

        [Fact]
        public void ClientErrorsSurface()
        {
            Assert.Contains("NotFound", Assert.Throws<Exception>(() => new UsersClient(url).GetUserById(999)).Message);
            // With no server listening, any exception will do.
            Assert.ThrowsAny<Exception>(() => new InfoClient(new Uri(CaFixture.NoServerUrl() + "/")).GetServerTime());
        }
    }
}
