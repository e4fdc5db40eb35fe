/*
 * Checks, for three key file formats, that a store holding one DSTU key gets that key's
 * certificate from the CA fixture and then signs with it. The certificate is first issued through
 * CmsKeys.Certify from the key's request. The store's own lookup must then return that same
 * certificate under signing usage, and a signature by its key must verify against it.
 */
using System;
using BridaVia;
using BridaVia.KeyStores;
using BridaVia.PrivateKeys;
using BridaVia.Transport;
using Security.Tests.CaServer;
using Security.Tests.Cms;
using Xunit;

namespace Security.Tests.KeyStores
{
    // each store asks the CA stand-in's certificate service (POST /services/cmp/) for the certificates of its keys,
    // after an address where no server answers
    public class CmpTests : IClassFixture<CaFixture>
    {
        readonly Uri url;

        public CmpTests(CaFixture ca)
        {
            url = ca.Url;
        }

        [Theory]
        [InlineData("pfx")]
        [InlineData("zs2")]
        [InlineData("dat")]
        public void StoreFindsItsKeysCertificatesAtTheCa(string format)
        {
            PrivateKey key = KeyFiles.DstuKey();
            KeyStore ks;
            if (format == "pfx")
            {
                ks = Pkcs12Tests.NewStore("secret-1");
                // The PKCS#12 case drops the key made above for one generated inside the store, so
                // the request below is built from the store's own key.
                key = ks.generatePrivateKey(0, "sign", false, KeyFiles.Dstu, 257, null);
            }
            else
            {
                ks = new KeyStoreFactory(KeyFiles.Algs).openKeyData(format == "zs2" ? KeyFiles.Zs2(key, "secret-1", false)
                    : KeyFiles.Dat(key, KeyFiles.DstuKey(), "secret-1", out _));
                ks.login(0, "secret-1");
            }
            Certificate cert = new Certificate(CmsKeys.Certify(url, KeyFiles.Request(key, "Петренко Іван Олегович", 0xC0).getEncoded()).EncodedCertificate);
            // Both addresses form one ';'-separated list, and the fixture URL loses its trailing
            // '/' before joining.
            Assert.Equal(1, ks.findAssociatedCertificatesByCMP(0, new HttpTransport(null, 0, null, null),
                CaFixture.NoServerUrl() + ";" + url.ToString().TrimEnd('/')));
            Certificate found = Assert.Single(ks.getCertificates(0, true, KeyStore.USAGE_SIGN, null));
            Assert.True(found.isEqualTo(cert));
            Pkcs12Tests.AssertSigns(ks.getPrivateKey(0, found), cert);
        }
    }
}
