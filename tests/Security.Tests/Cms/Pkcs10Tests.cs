using BridaVia;
using BridaVia.KeyStores;
using BridaVia.PrivateKeys;
using CAWebApi.Client;
using CAWebApi.Model;
using Security.Tests.CaServer;
using Security.Tests.KeyStores;
using Xunit;

namespace Security.Tests.Cms
{
    // KeyManager.GenRequest, InsertCARequestIdAndUserType, GenerateCertReIssueRequest and SignRequest
    public class Pkcs10Tests : IClassFixture<CaFixture>
    {
        readonly CaFixture ca;

        public Pkcs10Tests(CaFixture ca)
        {
            this.ca = ca;
        }

        /// <summary>
        /// NewRequest never sets Undr, so the copy loop below meets an absent attribute.
        /// </summary>
        const string Edrpou = "1.2.804.2.1.1.1.11.1.4.2.1", Drfo = "1.2.804.2.1.1.1.11.1.4.1.1", Undr = "1.2.804.2.1.1.1.11.1.4.11.1",
            CaRequest = "1.3.6.1.4.1.27990.2.6.4", Stamp = "1.2.804.2.1.1.1.3.9";

        // the request for a new key as GenRequest fills it from the GenerationPage fields
        internal static Pkcs10Request NewRequest(PrivateKey pk, string cn, string serial, bool toEnc)
        {
            Pkcs10Request csr = new Pkcs10Request(pk);
            csr.addSubjectName("CN", cn);
            csr.addSubjectName("C", "UA");
            csr.addSubjectName("O", "ТОВ «Тест»");
            csr.addSubjectName("2.5.4.5", serial);
            csr.addSubjectName("SN", "Петренко");
            csr.addSubjectName("G", "Іван Олегович");
            csr.addExtensionRfc822Name("ivan@test.ua");
            csr.addSubjectName("L", "Київ");
            csr.addDirectoryAttribute(Edrpou, "12345678");
            csr.addDirectoryAttribute(Drfo, serial);
            // Key usage is a single byte: 192 unless toEnc, then 8; the test reads 192 back
            // through getKu.
            csr.addExtensionKu((byte)(toEnc ? 8 : 192));
            csr.addExtensionSubjectKeyId();
            csr.addExtensionEku(false, Stamp);
            return csr;
        }

        [Theory]
        [InlineData("DSTU")]
        [InlineData("RSA")]
        [InlineData("ECDSA")]
        public void RequestCarriesTheFieldsAndIsReissuedFromItsCertificate(string kind)
        {
            PrivateKey pk = CmsKeys.Generate(kind, false, out KeyStorePKCS12 store);
            Pkcs10Request csr = NewRequest(pk, "Петренко Іван Олегович", "2468620942", false);
            // Added only in this test, after NewRequest, and read back as the same string.
            csr.addDirectoryAttribute(CaRequest, "17;1;");
            // The request's content becomes a self-signed certificate, so Certificate's getters
            // can check what the request carries.
            Certificate cert = new Certificate(csr.getEncodedAsCert());
            Assert.True(cert.isSelfSigned());
            Assert.Equal(192, cert.getKu());
            Assert.Equal("Петренко Іван Олегович", cert.getSubjectName("CN"));
            Assert.Equal("2468620942", cert.getSubjectName("2.5.4.5"));
            Assert.Equal("ivan@test.ua", cert.getEMail());
            Assert.Equal("12345678", cert.getDirectoryAttribute(Edrpou));
            Assert.Equal("17;1;", cert.getDirectoryAttribute(CaRequest));
            Assert.True(cert.isEkuPresent(Stamp));
            Assert.Equal(pk.getPublicKeyInfo(), cert.getPublicKeyInfo());
            Assert.NotEmpty(cert.getSubjectKeyIdentifier());

            // re-issue (GenerateKeyByCert): a key made by the certificate as template, its request copying what the
            // certificate has; an absent attribute is skipped
            store.setCertificate(0, pk, cert);
            // The new key must share the certificate's public-key algorithm, which the next assert
            // checks by OID.
            PrivateKey pk2 = store.generatePrivateKeyByTemplate(0, "reissue", cert);
            Pkcs10Request re = new Pkcs10Request(pk2);
            Assert.Equal(cert.getPublicKeyAlgOid(), re.getPublicKeyAlgOid());
            re.setSubjectDN(cert.getSubjectDN());
            foreach (string oid in new[] { Edrpou, Drfo, Undr })
            {
                string v = cert.getDirectoryAttribute(oid);
                if (!string.IsNullOrEmpty(v)) re.addDirectoryAttribute(oid, v);
            }
            Assert.Null(cert.getDirectoryAttribute(Undr));
            re.addExtensionKu(cert.getKu());
            re.addExtensionRfc822Name(cert.getEMail());
            re.addExtensionEku(false, Stamp);
            re.addExtensionSubjectKeyId();
            Certificate cert2 = new Certificate(re.getEncodedAsCert());
            Assert.Equal(cert.getSubjectDN(), cert2.getSubjectDN());
            Assert.Equal("2468620942", cert2.getDirectoryAttribute(Drfo));
            // Same DN but a new key, so the subject key identifier differs.
            Assert.NotEqual(cert.getSubjectKeyIdentifier(), cert2.getSubjectKeyIdentifier());
            // A request with no e-mail extension yields a certificate whose getEMail throws rather
            // than returning null.
            Assert.Throws<CertificateDataNotFoundException>(() => new Certificate(new Pkcs10Request(pk2).getEncodedAsCert()).getEMail());

            // SignRequest / SignReissueReq: the request signed in attached CMS by the slot's current certificate and its key
            Certificate current = store.getCertificates(0, true, 0, null)[0];
            Assert.True(current.isEqualTo(cert));
            CmsAdvanced cms = new CmsAdvanced(true, KeyFiles.Algs);
            cms.addSigner(current.getEncoded(), store.getPrivateKey(0, current));
            byte[] req = re.getEncoded();
            cms.update(req);
            byte[] signed = cms.getEncoded();
            CmsAdvanced got = new CmsAdvanced(signed, KeyFiles.Algs);
            // verifyBegin comes before verifyAll; attached content needs no verifyUpdate.
            got.verifyBegin(null);
            Assert.True(got.verifyAll());
            Assert.Equal(req, got.getContent());

            // the CA (stand-in) certifies the signed request; one with a changed byte is refused
            var rc = new RequestClient(ca.Url);
            int id = rc.CreateRegisteredRequest(new RequestModel { EncodedRequest = signed, TemplateName = "DstuSign" });
            Certificate issued = new Certificate(rc.GetCertificateForRequest(id).EncodedCertificate);
            Assert.Equal(cert.getSubjectDN(), issued.getSubjectDN());
            Assert.Equal(pk2.getPublicKeyInfo(), issued.getPublicKeyInfo());
            // The issued certificate keeps the subject key identifier of cert2, which was made
            // from the same request.
            Assert.Equal(cert2.getSubjectKeyIdentifier(), issued.getSubjectKeyIdentifier());
            signed[System.MemoryExtensions.IndexOf(signed, req) + req.Length - 90] ^= 1;
            id = rc.CreateRegisteredRequest(new RequestModel { EncodedRequest = signed, TemplateName = "DstuSign" });
            Assert.Equal(CAWebApi.Model.Enum.RequestStatus.Refused, rc.GetRequestStatus(id));
        }
    }
}
