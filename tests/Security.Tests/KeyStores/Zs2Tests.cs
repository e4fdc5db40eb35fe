/*
 * Writes a DSTU key as a ZS2 file under GOST 28147 or PBES2 protection, then opens it through
 * KeyStoreFactory. It checks lookup, login, certificate search and signing, including after a
 * logout. A second test changes the password of a store opened from bytes and reopens what
 * getEncoded returns.
 */
using System.IO;
using BridaVia;
using BridaVia.KeyStores;
using BridaVia.PrivateKeys;
using Xunit;

namespace Security.Tests.KeyStores
{
    // ZS2 key files (GOST 28147 or PBES2 protection) through KeyStoreFactory and KeyStoreZS2
    public class Zs2Tests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OpensLogsInFindsItsCertificateAndSigns(bool pbes2)
        {
            PrivateKey key = KeyFiles.DstuKey();
            Certificate cert = KeyFiles.Issue(key, 0xC0);
            string file = KeyFiles.Write(KeyFiles.Zs2(key, "secret-1", pbes2), "key.zs2");
            KeyFiles.Write(cert.getEncoded(), "user.cer", Path.GetDirectoryName(file));

            KeyStore ks = new KeyStoreFactory(KeyFiles.Algs).openKeyFile(file);
            Assert.IsType<KeyStoreZS2>(ks);
            Assert.Equal(new[] { "##0" }, ks.enumLabels(0));
            Assert.Throws<KeyStoreInvalidPasswordException>(() => ks.login(0, "secret-2"));
            // The key's identifier, kept as hex text in the file and given here as a DER OCTET
            // STRING, finds slot 0 even before login.
            Assert.Equal(0, ks.findSlot(KeyFiles.OctetString(KeyFiles.KeyId(key))));
            ks.login(0, "secret-1");
            Assert.Equal(1, ks.findAssociatedCertificates(0, "*"));     // the key file's own folder
            Certificate found = Assert.Single(ks.getCertificates(0, true, KeyStore.USAGE_SIGN, "1.2.804"));
            Assert.True(found.isEqualTo(cert));
            Assert.Empty(ks.getCertificates(0, true, KeyStore.USAGE_ENCRYPT, null));
            Assert.Equal(0, ks.findSlot(found));
            Pkcs12Tests.AssertSigns(ks.getPrivateKey(0, found), cert);
            // After a logout and a second login, the key fetched by the same certificate must
            // still sign.
            ks.logout(0);
            ks.login(0, "secret-1");
            Pkcs12Tests.AssertSigns(ks.getPrivateKey(0, found), cert);
        }

        [Fact]
        public void ChangedPasswordIsWrittenBack()
        {
            PrivateKey key = KeyFiles.DstuKey();
            KeyStore ks = new KeyStoreFactory(KeyFiles.Algs).openKeyData(KeyFiles.Zs2(key, "secret-1", false));
            Assert.IsType<KeyStoreZS2>(ks);
            ks.changePassword(0, "secret-1", "secret-3");
            // getEncoded returns the rewritten file without any updateSlot call, unlike in the DAT
            // and PKCS#12 tests.
            KeyStore back = new KeyStoreFactory(KeyFiles.Algs).openKeyData(ks.getEncoded(0));
            Assert.Throws<KeyStoreInvalidPasswordException>(() => back.login(0, "secret-1"));
            back.login(0, "secret-3");
            Assert.Equal(key.getEncoded(), back.getPrivateKey(0, "##0").getEncoded());
        }
    }
}
