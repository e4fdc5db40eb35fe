/*
 * Exercises KeyStorePKCS12 in both directions. PFX files written by .NET are opened, and their
 * keys sign data that .NET verifies. Stores built in memory are written with getEncoded or
 * updateSlot and then read back. NewStore and AssertSigns are shared with the ZS2, DAT and CMP
 * tests, which need an empty store that is already logged in, or a signature check against a
 * certificate.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BridaVia;
using BridaVia.Algorithms;
using BridaVia.KeyStores;
using BridaVia.PrivateKeys;
using Xunit;

namespace Security.Tests.KeyStores
{
    // PKCS#12 files through KeyStoreFactory and KeyStorePKCS12, as the program opens and writes key files
    public class Pkcs12Tests
    {
        const string Password = "Пароль-12";
        static readonly CryptoAlgorithmFactory Algs = KeyFiles.Algs;
        /// <summary>
        /// One random 300-byte message is used for every signature for as long as the class is
        /// loaded.
        /// </summary>
        static readonly byte[] Data = RandomNumberGenerator.GetBytes(300);

        /// <summary>
        /// Builds a self-signed certificate with a critical signing key usage and a subject key
        /// identifier, for an RSA or an ECDSA key; any other key type fails the cast.
        /// </summary>
        static X509Certificate2 SelfSigned(AsymmetricAlgorithm key)
        {
            var dn = "CN=Власник ключа, C=UA";
            var req = key is RSA rsa ? new CertificateRequest(dn, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                : new CertificateRequest(dn, (ECDsa)key, HashAlgorithmName.SHA256);
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
            req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
            return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        }

        /// <summary>
        /// The third row's password has 49 characters, which become about 100 bytes as the two-byte
        /// BMPString that PKCS#12 derives keys from, more than one 64-byte SHA-1 block.
        /// </summary>
        [Theory]
        [InlineData("RSA", "1.2.840.113549", Pkcs12ExportPbeParameters.Pkcs12TripleDesSha1, Password)]
        [InlineData("ECDSA", "1.2.840.10045", Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, Password)]
        [InlineData("RSA", "1.2.840.113549", Pkcs12ExportPbeParameters.Pkcs12TripleDesSha1, "Довгий пароль, що не вміщується в один блок SHA-1")]
        public void DotNetPfxOpensAndItsKeySigns(string kind, string algPrefix, Pkcs12ExportPbeParameters pbe, string password)
        {
            AsymmetricAlgorithm key = kind == "RSA" ? RSA.Create(2048) : ECDsa.Create(ECCurve.NamedCurves.nistP256);
            X509Certificate2 cert = SelfSigned(key);
            string file = KeyFiles.Write(cert.ExportPkcs12(pbe, password), "key.pfx");

            KeyStore ks = new KeyStoreFactory(Algs).openKeyFile(file);
            Assert.IsType<KeyStorePKCS12>(ks);
            ks.login(0, password);
            Assert.Single(ks.enumLabels(0));
            // The only certificate carries signing usage alone, so the encryption filter finds
            // nothing, and the DSTU prefix 1.2.804 matches neither RSA nor ECDSA.
            Assert.Empty(ks.getCertificates(0, true, KeyStore.USAGE_ENCRYPT, null));
            Assert.Empty(ks.getCertificates(0, true, KeyStore.USAGE_SIGN, "1.2.804"));
            Certificate found = Assert.Single(ks.getCertificates(0, true, KeyStore.USAGE_SIGN, algPrefix));
            Assert.True(found.isEqualTo(cert.RawData));
            Assert.Equal(0, ks.findSlot(found));

            // The key is looked up by the DER SEQUENCE of the certificate's issuer and serial.
            PrivateKey pk = ks.getPrivateKey(0, KeyFiles.IssuerAndSerial(found));
            pk.signatureUpdate(Data);
            byte[] sig = pk.signatureGet();
            // The store's RSA signatures are checked as PKCS#1 v1.5 over SHA-1, and its ECDSA ones
            // as a DER SEQUENCE { r, s } over SHA-256.
            bool ok = key is RSA rsa ? rsa.VerifyData(Data, sig, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1)
                : ((ECDsa)key).VerifyData(Data, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            Assert.True(ok);
        }

        // a new store in memory (one empty slot), its password set and logged into
        internal static KeyStorePKCS12 NewStore(string password)
        {
            KeyStorePKCS12 ks = new KeyStorePKCS12(Algs);
            // A new store starts with an empty password, which changePassword replaces before
            // login.
            ks.changePassword(0, "", password);
            ks.login(0, password);
            return ks;
        }

        // a signature by the store's key checks out against its certificate (BridaVia's verifiers, checked against .NET elsewhere)
        internal static void AssertSigns(PrivateKey pk, Certificate cert)
        {
            pk.signatureUpdate(Data);
            byte[] sig = pk.signatureGet();
            // For DSTU keys the verifier is given the DSTU key algorithm OID; for other keys it
            // gets the combined hash-with-signature OID.
            bool dstu = pk.getSignatureOid().StartsWith("1.2.804");
            MessageVerifierAlg v = Algs.getVerifierAlg(pk.getDigestOid(), null, dstu ? KeyFiles.Dstu : pk.getHashWithSignOid(), null, cert);
            v.update(Data, 0, Data.Length);
            Assert.True(v.verify(sig));
        }

        /// <summary>
        /// A DSTU key, an RSA key and an EC key each go through generation, chain setting, writing
        /// and reopening.
        /// </summary>
        [Theory]
        [InlineData("1.2.804.2.1.1.1.1.3.1.1", 257)]
        [InlineData("1.2.840.113549.1.1.1", 2048)]
        [InlineData("1.2.840.10045.2.1", 256)]
        public void GeneratedKeyWithItsChainIsSavedAndOpensWithThePassword(string algOid, int keyLength)
        {
            KeyStorePKCS12 ks = NewStore(Password);
            PrivateKey pk = ks.generatePrivateKey(0, "sign", false, algOid, keyLength, null);
            // TestPki issues the user certificate over the store's public key, and that
            // certificate plus TestPki's CA certificate form the chain stored with the key.
            Certificate cert = new Certificate(global::Security.Tests.BridaVia.TestPki.MakeUser(pk.getPublicKeyInfo(), new byte[] { 0x12 }).RawData);
            Certificate ca = new Certificate(global::Security.Tests.BridaVia.TestPki.Ca.RawData);
            ks.setCertificateChain(0, pk, new[] { cert, ca });
            string file = KeyFiles.Write(ks.getEncoded(0), "new.pfx");
            if (!algOid.StartsWith("1.2.804"))     // .NET reads what the store writes for international keys
                Assert.True(X509CertificateLoader.LoadPkcs12FromFile(file, Password).HasPrivateKey);

            KeyStore back = new KeyStoreFactory(Algs).openKeyFile(file);
            Assert.IsType<KeyStorePKCS12>(back);
            Assert.Throws<KeyStoreInvalidPasswordException>(() => back.login(0, "Пароль-13"));
            back.login(0, Password);
            Assert.Equal(new[] { "sign" }, back.enumLabels(0));
            Certificate found = Assert.Single(back.getCertificates(0, true, KeyStore.USAGE_ALL, algOid));
            Assert.True(found.isEqualTo(cert));
            // The chain returned leaves out the end certificate itself, which is why it holds the
            // single CA entry.
            Assert.True(Assert.Single(back.getCertificateChain(found)).isEqualTo(ca));
            Assert.Equal(cert.getSubjectKeyIdentifier(), back.getKeyIdentifier(0, "sign"));
            AssertSigns(back.getPrivateKey(0, "sign"), cert);
        }

        [Fact]
        public void PasswordChangeDeletedKeyAndFoundCertificateAreSavedToTheFile()
        {
            KeyStorePKCS12 ks = NewStore(Password);
            ks.generatePrivateKey(0, "a", false, KeyFiles.Dstu, 257, null);
            // b's certificate is issued after the file is written, so it exists only in the folder
            // beside the file.
            PrivateKey b = ks.generatePrivateKey(0, "b", true, KeyFiles.Dstu, 257, null);
            string file = KeyFiles.Write(ks.getEncoded(0), "two.pfx");
            Certificate cert = KeyFiles.Issue(b, 0x08);
            KeyFiles.Write(cert.getEncoded(), "b.cer", Path.GetDirectoryName(file));

            KeyStore f = new KeyStoreFactory(Algs).openKeyFile(file);
            f.changePassword(0, Password, "Новий-пароль");
            f.login(0, "Новий-пароль");
            // Deleting a needs the new password to be logged in, because it first fetches a's
            // private key.
            f.deleteKeyEntry(0, f.getPrivateKey(0, "a"));
            // "*" searches the key file's own folder, where b.cer lies, and a is already gone, so
            // exactly one certificate matches.
            Assert.Equal(1, f.findAssociatedCertificates(0, "*"));
            // updateSlot writes the new password, the deletion and the found certificate back into
            // two.pfx.
            f.updateSlot(0);

            KeyStore back = new KeyStoreFactory(Algs).openKeyFile(file);
            Assert.Throws<KeyStoreInvalidPasswordException>(() => back.login(0, Password));
            back.login(0, "Новий-пароль");
            Assert.Equal(new[] { "b" }, back.enumLabels(0));
            Assert.True(Assert.Single(back.getCertificates(0, true, KeyStore.USAGE_ENCRYPT, null)).isEqualTo(cert));
            Assert.Equal(b.getEncoded(), back.getPrivateKey(0, cert).getEncoded());
            string store = KeyFiles.Folder();
            back.storeAssociatedCertificates(0, store);
            Assert.True(new Certificate(Assert.Single(Directory.GetFiles(store))).isEqualTo(cert));
        }

        // the self-signed stand-in certificate of a new key gives way to the CA's one found later; a CA's one stays
        [Fact]
        public void FoundCertificateReplacesOnlyASelfSignedOne()
        {
            KeyStorePKCS12 ks = NewStore(Password);
            PrivateKey key = ks.generatePrivateKey(0, "k", false, KeyFiles.Dstu, 257, null);
            // A self-signed certificate from the key's own request is attached first.
            ks.setCertificate(0, key, new Certificate(KeyFiles.Request(key, "Власник ключа").getEncodedAsCert()));
            Certificate first = KeyFiles.Issue(key, 0xC0), second = KeyFiles.Issue(key, 0xC0);
            string folder = KeyFiles.Folder();
            KeyFiles.Write(first.getEncoded(), "first.cer", folder);
            // The first CA-issued certificate replaces the self-signed one.
            Assert.Equal(1, ks.findAssociatedCertificates(0, folder));
            File.Delete(Path.Combine(folder, "first.cer"));
            KeyFiles.Write(second.getEncoded(), "second.cer", folder);
            // Finding second still reports 1, yet the final check shows that first stays stored.
            Assert.Equal(1, ks.findAssociatedCertificates(0, folder));
            Assert.True(Assert.Single(ks.getCertificates(0, true, KeyStore.USAGE_ALL, null)).isEqualTo(first));
        }
    }
}
