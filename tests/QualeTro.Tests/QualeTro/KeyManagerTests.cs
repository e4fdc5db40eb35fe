/*
 * Exercises the key manager layer against in-memory PKCS#12 stores, temporary folders of PFX files
 * and the CA server that CaFixture starts. Requests are built by a throwaway PfxKeyManager and
 * read back as certificates through getEncodedAsCert, so that their attributes, subject and key
 * usage can be queried with Certificate's readers. AnsweredPfx replaces the password dialog with a
 * fixed password, which lets whole flows run without a UI: key generation, a pending request on
 * the CA, fetching and storing the issued certificate, and decrypting envelopes. Each folder test
 * makes a uniquely named temporary folder and removes it recursively in finally, so a failed
 * assertion leaves no files behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BridaVia;
using BridaVia.Algorithms;
using BridaVia.KeyStores;
using BridaVia.PrivateKeys;
using CAWebApi.Client;
using CAWebApi.Model;
using CAWebApi.Model.Enum;
using EltaRio;
using Security.Tests.CaServer;
using Xunit;
using CertificateStatus = CAWebApi.Model.Enum.CertificateStatus;

namespace Security.Tests.QualeTro
{
    /// <summary> Requests as GenerationPage makes them, and the PFX files of the working folder. </summary>
    public class KeyManagerTests : IClassFixture<CaFixture>
    {
        /// <summary>
        /// Directory attribute holding the CA request data as semicolon-separated fields; the tests
        /// read its first field back as the request id.
        /// </summary>
        const string RequestAttr = "1.3.6.1.4.1.27990.2.6.4";
        /// <summary>
        /// Key algorithm given to generatePrivateKey for every key these tests make.
        /// </summary>
        const string Dstu4145 = "1.2.804.2.1.1.1.1.3.1.1";
        /// <summary>
        /// Base address of the fixture's CA server, shared by RequestClient and CertificatesClient.
        /// </summary>
        readonly Uri ca;

        public KeyManagerTests(CaFixture fixture)
        {
            ca = fixture.Url;
        }

        /// <summary> A PfxKeyManager whose password dialog (PinPage, WPF) is answered: its LoginF as after the dialog. </summary>
        sealed class AnsweredPfx : PfxKeyManager
        {
            public AnsweredPfx(string pfxPath, bool isNew)
                : base(pfxPath, isNew)
            {
                // A new container gets the password "password" (null as the old one) before any
                // login, the same password LoginF uses; an existing file is expected to have been
                // made this way.
                if (isNew)
                    KStore.changePassword(0, null, "password");
            }

            /// <summary>
            /// Answers the dialog: logs the slot in only when isLoggedIn is false, so a repeated
            /// call does not log in twice, and always reports success.
            /// </summary>
            protected override bool LoginF(int slot, string labelToShow, string whyLogin, string greeting)
            {
                if (!KStore.isLoggedIn(slot))
                    KStore.login(slot, "password");
                return true;
            }
        }

        static Dictionary<string, string> Data()
        {
            // A fresh dictionary on each call, so a test can add a field such as SERIALNUMBER
            // without affecting the others; email is deliberately empty.
            return new Dictionary<string, string>
            {
                { "CN", "ФОП Петренко" }, { "SN", "Петренко" }, { "G", "Іван Олегович" }, { "C", "UA" }, { "L", "Біла Церква" },
                { "ST", "Київська" }, { "O", "ФОП Петренко" }, { "EDRPOU", "12345678" }, { "DRFO", "1234567890" }, { "email", "" }
            };
        }

        /// <summary> A logged-in in-memory PFX store and a request of GenRequest (the program's request). </summary>
        static Pkcs10Request NewRequest(KeyStorePKCS12 store, bool toEnc, out PrivateKey key)
        {
            // Slot 0, label "enc" or "sign"; toEnc sets the key's purpose and, as the assertions
            // show, the request's key usage.
            key = store.generatePrivateKey(0, toEnc ? "enc" : "sign", toEnc, Dstu4145, 257, null);
            // This PfxKeyManager only builds the request from the key and Data(); the key itself
            // lives in the caller's store.
            return new PfxKeyManager("unused.pfx", true).GenRequest(key, Data(), toEnc, false);
        }

        static KeyStorePKCS12 NewStore()
        {
            var store = new KeyStorePKCS12(new InternationalAlgFactory());
            // The password is set first, with null as the old one, and then used to log in, so
            // generatePrivateKey runs in a logged-in store.
            store.changePassword(0, null, "password");
            store.login(0, "password");
            return store;
        }

        /// <summary>
        /// Each expected string is the id, a user-type code and a trailing semicolon; for -1 the
        /// attribute reads back as null, while the subject data is still checked.
        /// </summary>
        [Theory]
        [InlineData(17, UserEnum.FOP, "17;2;")]
        [InlineData(0, UserEnum.Phis, "0;4;")]
        [InlineData(-1, UserEnum.FOP, null)]
        public void RequestIdAndUserTypeReadBack(int requestId, UserEnum userType, string expected)
        {
            PrivateKey key;
            Pkcs10Request request = KeyManager.InsertCARequestIdAndUserType(NewRequest(NewStore(), false, out key), requestId, (int)userType);
            // The request becomes a certificate only so that Certificate's readers can be used on
            // its attributes and subject.
            var cert = new Certificate(request.getEncodedAsCert());
            Assert.Equal(expected, cert.getDirectoryAttribute(RequestAttr));
            Assert.Equal("ФОП Петренко", cert.getSubjectName("CN"));
            Assert.Equal("12345678", cert.getDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.2.1"));
            Assert.Equal("Київська", cert.getSubjectName("ST"));
            // 192 for a signing request; the encryption request of the next test gives 8.
            Assert.Equal(192, cert.getKu());
        }

        [Fact]
        public void ReissueRequestCarriesTheOldSerial()
        {
            PrivateKey key;
            // Reissue form: request id 5, then 0 where the user type stood, then the old serial as
            // given.
            Pkcs10Request request = KeyManager.InsertCARequestIdAndSerial(NewRequest(NewStore(), true, out key), 5, "0A1B");
            var cert = new Certificate(request.getEncodedAsCert());
            Assert.Equal("5;0;0A1B;", cert.getDirectoryAttribute(RequestAttr));
            Assert.Equal(8, cert.getKu());
        }

        [Fact]
        public void CertificatesOfPfxFolderByUsage()
        {
            string dir = Path.Combine(Path.GetTempPath(), "qt-pfx-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // keys.pfx: a signing and an encryption key with their certificates, and a certificate without a key
                KeyStorePKCS12 store = NewStore();
                PrivateKey signKey, encKey, otherKey;
                var signCert = new Certificate(NewRequest(store, false, out signKey).getEncodedAsCert());
                var encCert = new Certificate(NewRequest(store, true, out encKey).getEncodedAsCert());
                var other = new Certificate(NewRequest(NewStore(), false, out otherKey).getEncodedAsCert());
                // The signing key's chain also holds other, a certificate whose key is not in this
                // file; the counts below show that it is not listed.
                store.setCertificateChain(0, signKey, new[] { signCert, other });
                store.setCertificate(0, encKey, encCert);
                File.WriteAllBytes(Path.Combine(dir, "keys.pfx"), store.getEncoded(0));
                // A PFX that cannot be parsed (a SEQUENCE declaring three content bytes but
                // holding only two) and a .cer file: neither adds an entry, and neither stops the
                // listing.
                File.WriteAllBytes(Path.Combine(dir, "broken.pfx"), new byte[] { 0x30, 0x03, 0x02, 0x01 });
                File.WriteAllBytes(Path.Combine(dir, "keys.cer"), signCert.getEncoded());

                // Purpose 1 with the "1.2.804" filter gives only the signing certificate, with the
                // PFX path as its container and not on a token.
                List<DnCertificateContainer> sign = PfxKeyManager.GetCertificateList(dir, 1, "1.2.804");
                Assert.Single(sign);
                Assert.True(sign[0].Cer.isEqualTo(signCert));
                Assert.Equal(Path.Combine(dir, "keys.pfx"), sign[0].Container);
                Assert.False(sign[0].IsOnToken);
                Assert.StartsWith("ФОП Петренко, ", sign[0].Dn);

                List<DnCertificateContainer> enc = PfxKeyManager.GetCertificateList(dir, Purpose.Encrypt, "1.2.804");
                Assert.Single(enc);
                Assert.True(enc[0].Cer.isEqualTo(encCert));

                // Purpose 0 with no filter lists both keyed certificates; a filter that matches no
                // certificate gives an empty list, not an error.
                Assert.Equal(2, PfxKeyManager.GetCertificateList(dir, 0, null).Count);
                Assert.Empty(PfxKeyManager.GetCertificateList(dir, 0, "1.2.840"));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        ///     GenerationPage with a new PFX (GenerateSignKey, SendRequest), then the requests page: the request found by the
        ///     attribute of its certificate, its status asked, its certificate fetched and stored at the key (SetCertificateDirect, SaveContainer).
        /// </summary>
        [Fact]
        public void APendingRequestIsCertifiedAndItsCertificateStoredAtTheKey()
        {
            string dir = Path.Combine(Path.GetTempPath(), "qt-req-" + Guid.NewGuid().ToString("N")), pfx = Path.Combine(dir, "keys.pfx");
            Directory.CreateDirectory(dir);
            try
            {
                var data = Data();
                data["SERIALNUMBER"] = "UA-12345678-1";
                var manager = new AnsweredPfx(pfx, true);
                Pkcs10Request request = manager.GenerateSignKey(257, null, data, false);
                // The request's own certificate form is stored at the new key first;
                // SetCertificate then stores one that carries the CA's request id.
                manager.SetCertificateDirect(new Certificate(request.getEncodedAsCert()));
                var requests = new RequestClient(ca);
                // The CA returns the id under which it holds the signed request; the template name
                // is read back from it below.
                int requestId = requests.CreatePendingRequest(new PendingRequestModel
                    { EncodedRequest = manager.SignRequest(request, pfx), TemplateName = "DstuSign" });
                manager.SetCertificate(new Certificate(KeyManager.InsertCARequestIdAndUserType(request, requestId, (int)UserEnum.FOP).getEncodedAsCert()));

                DnCertificateContainer dn = PfxKeyManager.GetCertificateList(dir, 0, "1.2.804").Single();
                // First field of the attribute: "17;2;" would give 17.
                int id = Convert.ToInt32(dn.Cer.getDirectoryAttribute(RequestAttr).Split(';')[0]);
                // The fixture's CA is expected to have certified the request already, with no
                // extra step in the test.
                Assert.Equal(RequestStatus.Certified, requests.GetRequestStatus(id));
                Assert.Equal("DstuSign", requests.GetPendingRequestTemplateName(id));
                byte[] issued = requests.GetCertificateForRequest(id).EncodedCertificate;
                // The container path comes from the listing and is opened as existing (isNew
                // false), so its password is not reset.
                var stored = new AnsweredPfx(dn.Container, false);
                stored.SetCertificateDirect(new Certificate(issued));
                // Writes the change to keys.pfx; the next listing is taken from the folder and
                // must show the issued bytes.
                stored.SaveContainer();

                Certificate cert = PfxKeyManager.GetCertificateList(dir, 0, "1.2.804").Single().Cer;
                Assert.Equal(issued, cert.getEncoded());
                Assert.Equal(192, cert.getKu());
                // the certificates page finds it by its key identifier, as Issued
                var model = new CertificatesClient(ca).GetCertificatesByPublicKeyId(OtherUtil.ByteArrayToStringHex(cert.getSubjectKeyIdentifier())).Single();
                Assert.Equal(CertificateStatus.Issued, model.Status);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        ///     The decryption page's detached envelope (AES-256-CBC as EncryptPage makes it) whose .enc fills the 16 MiB page
        ///     exactly (a 16,777,215-byte file): DecryptDetachedData reads it with the key of a PFX.
        /// </summary>
        [Fact]
        public void ADetachedEncOfOneFullPageIsDecrypted()
        {
            string dir = Path.Combine(Path.GetTempPath(), "qt-enc-" + Guid.NewGuid().ToString("N")), pfx = Path.Combine(dir, "keys.pfx");
            Directory.CreateDirectory(dir);
            try
            {
                var manager = new AnsweredPfx(pfx, true);
                var cert = new Certificate(manager.GenerateEncKey(257, null, Data(), false).getEncodedAsCert());
                manager.SetCertificate(cert);
                var env = new CmsEnveloped(false);
                env.addRecipient(cert.getEncoded(), KeyEncryptionAlg.ECDHE256GOST3411);
                env.setContentEncryptionAlg("2.16.840.1.101.3.4.1.42", null);
                // The envelope is encoded before the content is encrypted: being detached, it
                // carries the recipient and algorithm data, and the .enc file holds only the
                // ciphertext.
                byte[] p7e = env.getEncoded(new InternationalAlgFactory());
                // 0xFFFFFF is 1,048,575 blocks of 16 bytes plus 15, so one padding byte brings the
                // ciphertext to exactly 0x1000000; page has 16 spare bytes so encryptFinal can pad
                // in place.
                byte[] content = new byte[0xFFFFFF], page = new byte[0x1000000 + 16];
                // Fixed seed, so a failure can be reproduced with the same content.
                new Random(7).NextBytes(content);
                content.CopyTo(page, 0);
                env.newContentEncryptor().encryptFinal(page, 0, content.Length, out int encLength);
                Assert.Equal(0x1000000, encLength);
                File.WriteAllBytes(Path.Combine(dir, "doc.enc"), page.Take(encLength).ToArray());

                // Reads doc.enc with the key data in the envelope and writes the plaintext to doc,
                // which must equal content byte for byte.
                new AnsweredPfx(pfx, false).DecryptDetachedData(new CmsEnveloped(p7e), 0, cert, Path.Combine(dir, "doc.enc"), Path.Combine(dir, "doc"), pfx);
                Assert.Equal(content, File.ReadAllBytes(Path.Combine(dir, "doc")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary> An attached envelope whose recipient's key is not the one given: an error, not an empty document. </summary>
        [Fact]
        public void AnAttachedEnvelopeForAnotherKeyIsNotDecrypted()
        {
            string dir = Path.Combine(Path.GetTempPath(), "qt-enc-" + Guid.NewGuid().ToString("N")), pfx = Path.Combine(dir, "keys.pfx");
            Directory.CreateDirectory(dir);
            try
            {
                var manager = new AnsweredPfx(pfx, true);
                var cert = new Certificate(manager.GenerateEncKey(257, null, Data(), false).getEncodedAsCert());
                manager.SetCertificate(cert);
                // A second container in the same folder; the envelope is addressed to its key, not
                // to the one used to decrypt.
                var other = new AnsweredPfx(Path.Combine(dir, "other.pfx"), true);
                var env = new CmsEnveloped(true);
                env.addRecipient(other.GenerateEncKey(257, null, Data(), false).getEncodedAsCert(), KeyEncryptionAlg.ECDHE256GOST3411);
                env.update(new byte[] { 1, 2, 3 }, 0, 3);
                // GOST content encryption with the full parameter set, unlike the AES envelope of
                // the previous test.
                env.setContentEncryptionAlg("1.2.804.2.1.1.1.1.1.1.3", KeyManager.fullGostEncryptionParams);
                byte[] p7e = env.getEncoded(new InternationalAlgFactory());

                // The error id names the key as the cause: ERR_USAGE_KEY.
                var e = Assert.Throws<CryptoModuleException>(() => new AnsweredPfx(pfx, false).DecryptAttachedData(new CmsEnveloped(p7e), 0, cert, pfx));
                Assert.Equal((int)ErrorCodes.ERR_USAGE_KEY, e.ErrorId);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
