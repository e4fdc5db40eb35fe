using System;
using BridaVia;
using BridaVia.KeyStores;
using BridaVia.PrivateKeys;
using CAWebApi.Client;
using CAWebApi.Model;
using Security.Tests.BridaVia;
using Security.Tests.KeyStores;

namespace Security.Tests.Cms
{
    // keys generated in a PKCS#12 store as KeyManager.GenKey does, and taken back from the saved store by their
    // certificate as the pages take them (findSlot, login, getPrivateKey); certificates from TestPki's CA or the CA stand-in
    internal static class CmsKeys
    {
        /// <summary>
        /// Every store here is saved and reopened under this password, so Stored's login must use
        /// the same value.
        /// </summary>
        internal const string Pass = "пароль-1";

        // KeyManager.GenKey on a new store (one slot)
        internal static PrivateKey Generate(string kind, bool toEnc, out KeyStorePKCS12 store)
        {
            // A new store has a single slot, so slot 0 is always the one used.
            store = Pkcs12Tests.NewStore(Pass);
            // The key lengths are 257 for DSTU, 2048 for RSA and 256 for ECDSA. Only the DSTU
            // label depends on toEnc.
            return kind == "DSTU" ? store.generatePrivateKey(0, toEnc ? "dstuEnc_1" : "dstuSign_1", toEnc, KeyFiles.Dstu, 257, null)
                : kind == "RSA" ? store.generatePrivateKey(0, "rsa", toEnc, "1.2.840.113549.1.1.1", 2048, null)
                : store.generatePrivateKey(0, "ecdsa", toEnc, "1.2.840.10045.2.1", 256, null);
        }

        // the certificate set beside the key, the store saved and reopened, the key found by the certificate
        internal static PrivateKey Stored(KeyStorePKCS12 store, PrivateKey key, Certificate cert)
        {
            store.setCertificate(0, key, cert);
            // The key is read back from the encoded store rather than the live one, so each test
            // also covers the save-and-reopen round trip.
            var saved = new KeyStorePKCS12(store.getEncoded(0), KeyFiles.Algs);
            // The slot is found by the certificate, which works only because setCertificate stored
            // it beside the key just above.
            int slot = saved.findSlot(cert);
            saved.login(slot, Pass);
            return saved.getPrivateKey(slot, cert);
        }

        internal static PrivateKey Make(string kind, out Certificate cert, byte serial = 1, bool toEnc = false)
        {
            PrivateKey key = Generate(kind, toEnc, out KeyStorePKCS12 store);
            // Certificates come from TestPki's CA and differ only by this one-byte serial, so
            // callers pass distinct serials when they need several certificates apart.
            cert = new Certificate(TestPki.MakeUser(key.getPublicKeyInfo(), new[] { serial }).RawData);
            return Stored(store, key, cert);
        }

        // the CA stand-in certifies a registered user's request (RequestClient)
        internal static CertificateModel Certify(Uri ca, byte[] request)
        {
            var rc = new RequestClient(ca);
            // Every kind of key is requested under the "DstuSign" template.
            return rc.GetCertificateForRequest(rc.CreateRegisteredRequest(new RequestModel { EncodedRequest = request, TemplateName = "DstuSign" }));
        }

        // the certificate the CA stand-in issues for the key's request
        internal static PrivateKey Issue(Uri ca, string kind, out Certificate cert, out int certificateId)
        {
            PrivateKey key = Generate(kind, false, out KeyStorePKCS12 store);
            CertificateModel m = Certify(ca, Pkcs10Tests.NewRequest(key, "Петренко Іван Олегович", "2468620942", false).getEncoded());
            cert = new Certificate(m.EncodedCertificate);
            certificateId = m.CertificateId;
            return Stored(store, key, cert);
        }
    }
}
