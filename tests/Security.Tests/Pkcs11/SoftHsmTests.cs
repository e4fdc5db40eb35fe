/*
 * Integration tests run against a real SoftHSM module. A single static SoftHsm instance creates a
 * temporary token folder and config file, points the native environment at it, and initializes a
 * token with softhsm2-util. It then opens two key stores through KeyStoreFactory: one only finds
 * the slot by label, and the other is kept. Every test shares that store and slot, so login state
 * carries over between tests. Login and Key log in only when needed, and Key caches one generated
 * key pair per kind under a lock. The tests cover slot info, PIN handling, CMS signing, envelope
 * decryption and certificate deletion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BridaVia;
using BridaVia.Algorithms;
using BridaVia.KeyStores;
using BridaVia.Pkcs11;
using BridaVia.Pkcs11.Wrapper;
using BridaVia.PrivateKeys;
using Security.Tests.BridaVia;
using Xunit;

namespace Security.Tests.Pkcs11
{
    // One SoftHSM token in a temporary folder, opened as the program opens it: a new store for each action
    // (TokenKeyManager), so the module is initialized again in the same process.
    internal sealed class SoftHsm
    {
        /// <summary>
        /// Pin is given to softhsm2-util when the token is created and later to login, so both must
        /// agree.
        /// </summary>
        internal const string Lib = "/usr/lib/softhsm/libsofthsm2.so", Label = "BridaVia test", Pin = "1234";
        internal static readonly CryptoAlgorithmFactory Algs = new InternationalAlgFactory();
        /// <summary>
        /// Created when SoftHsm is first used, so the token is set up once per process and every
        /// test reaches it through this field.
        /// </summary>
        internal static readonly SoftHsm Token = new SoftHsm();
        internal readonly KeyStorePKCS11 Store;
        internal readonly int Slot;
        /// <summary>
        /// One key per kind ("RSA" or "EC"), read and filled only inside the lock in Key.
        /// </summary>
        private readonly Dictionary<string, PrivateKey> keys = new Dictionary<string, PrivateKey>();

        [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);

        private SoftHsm()
        {
            // The "N" format gives 32 hex digits without hyphens, so each run gets its own folder
            // name.
            string dir = Path.Combine(Path.GetTempPath(), "softhsm-" + Guid.NewGuid().ToString("N")), conf = Path.Combine(dir, "softhsm2.conf");
            Directory.CreateDirectory(Path.Combine(dir, "tokens"));
            // The whole folder, including token files, is removed recursively when the process
            // exits.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(dir, true);
            File.WriteAllText(conf, "directories.tokendir = " + Path.Combine(dir, "tokens") + "\n");
            setenv("SOFTHSM2_CONF", conf, 1);   // the module reads the native environment
            // --free puts the token in the first free slot, and its SO PIN is set here too.
            var psi = new ProcessStartInfo("softhsm2-util", "--init-token --free --label \"" + Label + "\" --pin " + Pin + " --so-pin 5678")
                { RedirectStandardOutput = true, RedirectStandardError = true };
            // The child process gets the config path through its own environment block.
            psi.Environment["SOFTHSM2_CONF"] = conf;
            // A nonzero exit code fails setup, so tests do not run against a missing token.
            using (Process p = Process.Start(psi)) { p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
            // a module that does not load is skipped when others do; one store finds the token, another works with it
            string libs = "?KS=PKCS11&libs=/nonexistent/pkcs11.so;" + Lib;
            // The slot number comes from a store that is then dropped. Store below is a second,
            // independent instance.
            Slot = new KeyStoreFactory(Algs).openKeyFile(libs).findSlot(Label);
            Store = (KeyStorePKCS11)new KeyStoreFactory(Algs).openKeyFile(libs);
        }

        internal void Login()
        {
            // The check avoids a second login, which fails with USER_ALREADY_LOGGED_IN, as
            // AWrongPinIsRefused shows.
            if (!Store.isLoggedIn(Slot))
                Store.login(Slot, Pin);
        }

        // a key pair generated on the token (RSA 2048 or EC P-256) with a certificate for it stored beside it
        internal PrivateKey Key(string kind, out byte[] cert)
        {
            lock (keys) {
                Login();
                PrivateKey pk;
                // The OIDs are rsaEncryption and id-ecPublicKey. Generation runs only on the first
                // call for each kind.
                if (!keys.TryGetValue(kind, out pk))
                    keys[kind] = pk = kind == "RSA" ? Store.generatePrivateKey(Slot, "rsa key", true, "1.2.840.113549.1.1.1", 2048, null)
                        : Store.generatePrivateKey(Slot, "ec key", true, "1.2.840.10045.2.1", 256, null);
                // A new certificate is made on every call. The byte is the kind's length, 3 for
                // RSA and 2 for EC.
                cert = TestPki.MakeUser(pk.getPublicKeyInfo(), new byte[] { (byte)kind.Length }).RawData;
                Store.setCertificate(Slot, pk, new Certificate(cert));
                return pk;
            }
        }
    }

    public class SoftHsmTests
    {
        private static readonly SoftHsm hsm = SoftHsm.Token;
        private static readonly byte[] Msg = Encoding.UTF8.GetBytes("Підписано і зашифровано на токені");

        [Fact]
        public void TheTokenIsListedWithItsLabelAndSerial()
        {
            SlotInfo si = hsm.Store.getSlotInfo(hsm.Slot);
            Assert.Contains(hsm.Slot, hsm.Store.enumSlots(true));
            Assert.Equal(SoftHsm.Label, si.label);
            // The serial must be exactly 16 lowercase hex digits.
            Assert.Matches("^[0-9a-f]{16}$", si.serial);
            Assert.Equal(4, si.minPasswordLength);
            // findSlot accepts the serial as well as the label.
            Assert.Equal(hsm.Slot, hsm.Store.findSlot(si.serial));
            Assert.Throws<KeyStoreNotFoundException>(() => hsm.Store.findSlot("no such token"));
        }

        [Fact]
        public void AModuleThatDoesNotLoadIsNotFound()
        {
            Assert.Throws<KeyStoreNotFoundException>(() => new KeyStoreFactory(SoftHsm.Algs).openKeyFile("?KS=PKCS11&libs=/nonexistent/pkcs11.so"));
        }

        [Fact]
        public void AWrongPinIsRefused()
        {
            // Logging out first means the wrong PIN is tried from a logged-out state.
            if (hsm.Store.isLoggedIn(hsm.Slot))
                hsm.Store.logout(hsm.Slot);
            Assert.Throws<KeyStoreInvalidPasswordException>(() => hsm.Store.login(hsm.Slot, "0000"));
            Assert.False(hsm.Store.isLoggedIn(hsm.Slot));
            // 0x10000u << 4 is 0x100000. The flag is set after the failed attempt and cleared by
            // the correct login.
            Assert.NotEqual(0u, hsm.Store.getSlotInfo(hsm.Slot).flags & (0x10000u << 4));   // token flag CKF_USER_PIN_COUNT_LOW
            hsm.Store.login(hsm.Slot, SoftHsm.Pin);
            Assert.True(hsm.Store.isLoggedIn(hsm.Slot));
            Assert.Equal(0u, hsm.Store.getSlotInfo(hsm.Slot).flags & (0x10000u << 4));
            // other token errors reach the program by their CKR name (TokenKeyManager compares it)
            KeyStorePkcs11Exception e = Assert.Throws<KeyStorePkcs11Exception>(() => hsm.Store.login(hsm.Slot, SoftHsm.Pin));
            Assert.Equal("USER_ALREADY_LOGGED_IN", e.InnerException.Message);
            Assert.Equal(CKR.USER_ALREADY_LOGGED_IN, ((TokenException)e.InnerException).ErrorCode);
        }

        [Theory]
        [InlineData("RSA")]
        [InlineData("EC")]
        public void AGeneratedKeyMakesACmsSignature(string kind)
        {
            PrivateKey pk = hsm.Key(kind, out byte[] cert);
            CmsSigned cms = new CmsSigned(true);
            cms.addSigner(cert, pk);
            cms.addCertificate(cert);
            cms.update(Msg);
            byte[] der = cms.getEncoded();
            // On pass 0 the untouched encoding must verify. Pass 1 then checks the bytes flipped
            // at the end of pass 0 and must fail.
            for (int bad = 0; bad < 2; bad++) {
                CmsSigned check = new CmsSigned(der);
                check.verifyBegin(SoftHsm.Algs, null);
                Assert.Equal(bad == 0, check.verifyAll());
                der[der.Length - 3] ^= 1;   // inside the signature value
            }
        }

        [Theory]
        [InlineData("RSA")]
        [InlineData("EC")]
        public void AnEnvelopeIsDecryptedWithTheTokenKey(string kind)
        {
            PrivateKey pk = hsm.Key(kind, out byte[] cert);
            CmsEnveloped env = new CmsEnveloped(true);
            // 2.16.840.1.101.3.4.1.42 is the AES-256-CBC OID.
            env.setContentEncryptionAlg("2.16.840.1.101.3.4.1.42", null);
            env.addRecipient(cert, KeyEncryptionAlg.ECDHE256GOST3411);
            env.update(Msg);
            // The envelope is encoded, parsed again and opened with the token's private key, so
            // the result must equal Msg.
            Assert.Equal(Msg, new CmsEnveloped(env.getEncoded(SoftHsm.Algs)).decrypt(0, pk, SoftHsm.Algs));
        }

        [Fact]
        public void ACertificateIsStoredFoundThenDeletedWithItsKey()
        {
            hsm.Login();
            // This key is not cached in SoftHsm, so deleting it leaves the shared RSA and EC keys
            // alone.
            PrivateKey pk = hsm.Store.generatePrivateKey(hsm.Slot, "to delete", false, "1.2.840.10045.2.1", 256, null);
            Certificate cert = new Certificate(TestPki.MakeUser(pk.getPublicKeyInfo(), new byte[] { 9 }).RawData);
            hsm.Store.setCertificate(hsm.Slot, pk, cert);
            // The query runs again on each call and compares DER bytes, so it shows the state
            // before and after deletion.
            Func<bool> stored = () => hsm.Store.getCertificates(hsm.Slot, true, 0, null).Any(c => c.getEncoded().SequenceEqual(cert.getEncoded()));
            Assert.True(stored());
            Assert.Contains("to delete", hsm.Store.enumLabels(hsm.Slot));
            // The private key is found through its certificate.
            PrivateKey found = hsm.Store.getPrivateKey(hsm.Slot, cert);
            Assert.Equal(pk.getPublicKeyInfo(), found.getPublicKeyInfo());
            // Deleting the key entry also removes its certificate and label, which the next three
            // asserts check.
            hsm.Store.deleteKeyEntry(hsm.Slot, found);
            Assert.False(stored());
            Assert.DoesNotContain("to delete", hsm.Store.enumLabels(hsm.Slot));
            Assert.Throws<KeyStoreNotFoundException>(() => hsm.Store.getPrivateKey(hsm.Slot, cert));
        }
    }
}
