/*
 * Builds DAT key file pairs with KeyFiles.Dat: a Key-6.dat with the signing key and, optionally,
 * the key-agreement key, plus a Key-11.dat beside it. It then opens them through KeyStoreFactory.
 * One test covers labels, certificate lookup before login, password errors, filtering by usage and
 * algorithm, and signing. The other changes the password, writes it with updateSlot and reopens
 * the file from its bytes.
 */
using System.IO;
using BridaVia;
using BridaVia.KeyStores;
using BridaVia.PrivateKeys;
using Xunit;

namespace Security.Tests.KeyStores
{
    // DAT key files (Key-6.dat with a signing and a key-agreement key, Key-11.dat with their identifiers) through KeyStoreDAT
    public class DatTests
    {
        /// <summary>
        /// These are static, so every file built in this class carries the same two keys, and the
        /// reopened file can be compared against them.
        /// </summary>
        static readonly PrivateKey Sign = KeyFiles.DstuKey(), Enc = KeyFiles.DstuKey();

        static string MakeFiles(bool twoKeys = true)
        {
            byte[] key6 = KeyFiles.Dat(Sign, twoKeys ? Enc : null, "secret-6", out byte[] key11);
            string file = KeyFiles.Write(key6, "Key-6.dat");
            // Key-11.dat must sit in Key-6.dat's folder, because the certificate lookup before
            // login relies on the identifiers it holds.
            KeyFiles.Write(key11, "Key-11.dat", Path.GetDirectoryName(file));
            return file;
        }

        [Fact]
        public void OpensBothKeysFindsTheirCertificatesAndSigns()
        {
            Certificate signCert = KeyFiles.Issue(Sign, 0xC0), encCert = KeyFiles.Issue(Enc, 0x08);
            string certs = KeyFiles.Folder();
            KeyFiles.Write(signCert.getEncoded(), "sign.cer", certs);
            KeyFiles.Write(encCert.getEncoded(), "enc.crt", certs);

            KeyStore ks = new KeyStoreFactory(KeyFiles.Algs).openKeyFile(MakeFiles());
            Assert.IsType<KeyStoreDAT>(ks);
            Assert.Equal(new[] { "##0", "##1" }, ks.enumLabels(0));
            Assert.Equal(2, ks.findAssociatedCertificates(0, KeyFiles.Folder() + ";" + certs));   // found from Key-11.dat before login
            // Both keys share slot 0, so the key-agreement certificate maps there too.
            Assert.Equal(0, ks.findSlot(encCert));
            Assert.Throws<KeyStoreLoginRequiredException>(() => ks.getPrivateKey(0, signCert));
            Assert.Throws<KeyStoreInvalidPasswordException>(() => ks.login(0, "secret-7"));
            ks.login(0, "secret-6");
            Assert.True(Assert.Single(ks.getCertificates(0, true, KeyStore.USAGE_SIGN, KeyFiles.Dstu)).isEqualTo(signCert));
            Assert.True(Assert.Single(ks.getCertificates(0, true, KeyStore.USAGE_ENCRYPT, null)).isEqualTo(encCert));
            // No certificate here has an algorithm under the 1.2.840 prefix, so this filter leaves
            // nothing.
            Assert.Empty(ks.getCertificates(0, false, KeyStore.USAGE_ALL, "1.2.840"));
            Assert.Equal(Enc.getEncoded(), ks.getPrivateKey(0, encCert).getEncoded());
            // The signing key can also be picked by its identifier wrapped as a DER OCTET STRING.
            Pkcs12Tests.AssertSigns(ks.getPrivateKey(0, KeyFiles.OctetString(KeyFiles.KeyId(Sign))), signCert);

            string store = KeyFiles.Folder();
            ks.storeAssociatedCertificates(0, store);
            // Both found certificates are written out, giving two files in the new folder.
            Assert.Equal(2, Directory.GetFiles(store).Length);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ChangedPasswordIsWrittenToTheFile(bool twoKeys)
        {
            string file = MakeFiles(twoKeys);
            KeyStore ks = new KeyStoreFactory(KeyFiles.Algs).openKeyFile(file);
            ks.changePassword(0, "secret-6", "secret-8");
            // updateSlot writes the changed password back to Key-6.dat, which is then reread as
            // raw bytes.
            ks.updateSlot(0);
            KeyStore back = new KeyStoreFactory(KeyFiles.Algs).openKeyData(File.ReadAllBytes(file));
            Assert.IsType<KeyStoreDAT>(back);
            Assert.Throws<KeyStoreInvalidPasswordException>(() => back.login(0, "secret-6"));
            back.login(0, "secret-8");
            Assert.Equal(twoKeys ? 2 : 1, back.enumLabels(0).Length);
            Assert.Equal(Sign.getEncoded(), back.getPrivateKey(0, "##0").getEncoded());
            if (twoKeys)
                Assert.Equal(Enc.getEncoded(), back.getPrivateKey(0, "##1").getEncoded());
        }
    }
}
