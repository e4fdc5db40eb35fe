/*
 * Exercises DSTU 4145 key work on a PKCS#11 token through KeyStorePKCS11: key generation and
 * lookup, a PKCS#10 request, a CMS signature, envelope decryption and PIN login. Module finds the
 * repository root and runs dotnet publish on the native module when the library is missing. Lazy
 * static fields create the store, the slot number and the shared key on first use, so any test may
 * run first. The slot is found by its own KeyStorePKCS11 instance, while store serves every
 * operation. Signatures are checked independently with BouncyCastle in Verifies.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BridaVia;
using BridaVia.Algorithms;
using BridaVia.KeyStores;
using BridaVia.PrivateKeys;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.UA;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Security.Tests.BridaVia;
using Security.Tests.KeyStores;
using Xunit;

namespace Security.Tests.DstuToken
{
    // The program's token jobs with DSTU 4145 keys, through KeyStorePKCS11 on the DSTU token stand-in
    // (stubs/DstuToken, a PKCS#11 module that .ci/run builds; built here too when missing).
    // As the program does, one store finds the token and a new one in the same process works with it; one key for all the tests.
    public class DstuTokenTests
    {
        const string Pin = "12345678";
        static readonly byte[] Msg = Encoding.UTF8.GetBytes("Заява на сертифікат / a request for a certificate");
        /// <summary>
        /// One store serves the whole class; creating it calls Module, which may build the library
        /// on first access.
        /// </summary>
        static readonly Lazy<KeyStorePKCS11> store = new Lazy<KeyStorePKCS11>(() => new KeyStorePKCS11(Module()));
        /// <summary>
        /// The shared key, labelled dstuEnc_test, is used by the request, CMS and envelope tests;
        /// Generate logs in first, so creating it also opens a session.
        /// </summary>
        static readonly Lazy<PrivateKey> key = new Lazy<PrivateKey>(() => Generate("dstuEnc_test"));
        /// <summary>
        /// A separate store instance is created only to look up the slot named "DSTU token".
        /// </summary>
        static readonly Lazy<int> slot = new Lazy<int>(() => new KeyStorePKCS11(Module()).findSlot("DSTU token"));
        static int Slot => slot.Value;

        static string Module()
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the test binaries until a folder holds Security.sln. If none does,
            // GetDirectoryName eventually returns null and Path.Combine throws.
            while (!File.Exists(Path.Combine(root, "Security.sln")))
                root = Path.GetDirectoryName(root);
            string so = Path.Combine(root, "stubs", "DstuToken", "bin", "native", "libdstutoken.so");
            if (!File.Exists(so)) {
                // Only Linux runtime IDs are chosen; every architecture other than Arm64 maps to
                // linux-x64.
                string rid = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "linux-arm64" : "linux-x64";
                var psi = new ProcessStartInfo("dotnet", "publish stubs/DstuToken -c Release -r " + rid + " -p:PublishAot=true -o stubs/DstuToken/bin/native -v:q")
                    { WorkingDirectory = root };
                // Blocks until publish ends, so a successful build has written the library before
                // the store loads it.
                using (Process p = Process.Start(psi)) { p.WaitForExit(); }
            }
            return so;
        }

        static void Login()
        {
            // Checking first means login is only called on a session that is not yet logged in,
            // since one store is shared across all tests.
            if (!store.Value.isLoggedIn(Slot))
                store.Value.login(Slot, Pin);
        }

        // as KeyManager.GenKey does it: a DSTU 4145 key of the program's length
        static PrivateKey Generate(string label)
        {
            Login();
            // The length 257 matches the curve with m = 257 that the first test asserts.
            return store.Value.generatePrivateKey(Slot, label, true, KeyFiles.Dstu, 257, null);
        }

        /// <summary>
        /// Builds a test user certificate over the key's public info so the store can find the key
        /// by certificate and envelopes can be addressed to it.
        /// </summary>
        static byte[] Certificate(PrivateKey pk) => TestPki.MakeUser(pk.getPublicKeyInfo(), new byte[] { 0x41 }).RawData;

        // BouncyCastle checks a DSTU 4145 signature (OCTET STRING of r and s, little-endian) of GOST 34.311 over data
        static bool Verifies(SubjectPublicKeyInfo spki, byte[] data, byte[] sig)
        {
            var prm = Dstu4145Params.GetInstance(spki.Algorithm.Parameters);
            ECDomainParameters dp = Dstu4145NamedCurves.GetByOid(prm.NamedCurve);
            // The public key is an OCTET STRING inside the bit string; its bytes are reversed into
            // the order Dstu4145PointEncoder decodes.
            byte[] q = Asn1OctetString.GetInstance(spki.PublicKey.GetOctets()).GetOctets().Reverse().ToArray();
            // Gost3411Digest takes the S-box unpacked, one nibble per byte, so each DKE byte b
            // becomes b >> 4 and b & 15; for example, 0x5C becomes 0x05, 0x0C.
            var h = new Gost3411Digest(Dstu4145Params.GetDefaultDke().GetOctets().SelectMany(b => new[] { (byte)(b >> 4), (byte)(b & 15) }).ToArray());
            byte[] hash = new byte[32];
            h.BlockUpdate(data, 0, data.Length);
            h.DoFinal(hash, 0);
            byte[] rs = Asn1OctetString.GetInstance(sig).GetOctets();
            // Half(0) takes the first half of rs and Half(1) the second, each reversed into a
            // positive big-endian number. A 64-byte value gives r from bytes 0–31 and s from bytes
            // 32–63.
            BigInteger Half(int k) => new BigInteger(1, rs.Skip(k * rs.Length / 2).Take(rs.Length / 2).Reverse().ToArray());
            var v = new Dstu4145Signer();
            v.Init(false, new ECPublicKeyParameters(Dstu4145PointEncoder.DecodePoint(dp.Curve, q), dp));
            return v.VerifySignature(hash, Half(0), Half(1));
        }

        [Fact]
        public void AKeyPairOfTheSigningLengthIsGeneratedOnTheToken()
        {
            PrivateKey pk = Generate("dstuSign_test");
            var spki = SubjectPublicKeyInfo.GetInstance(pk.getPublicKeyInfo());
            Assert.Equal(KeyFiles.Dstu, spki.Algorithm.Algorithm.Id);
            Assert.Equal("1.2.804.2.1.1.1.1.3.1.1.2.6", Dstu4145Params.GetInstance(spki.Algorithm.Parameters).NamedCurve.Id);  // m = 257
            // 2 + 33 is the inner OCTET STRING's tag and length bytes plus 33 bytes, since
            // ceil(257 / 8) = 33 for the compressed point.
            Assert.Equal(2 + 33, spki.PublicKey.GetOctets().Length);
            // the store finds it again by its label and by its certificate
            Assert.Contains("dstuSign_test", store.Value.enumLabels(Slot));
            // The lookups by label and by certificate must both return the same public key info as
            // the generated key.
            Assert.Equal(pk.getPublicKeyInfo(), store.Value.getPrivateKey(Slot, "dstuSign_test").getPublicKeyInfo());
            Assert.Equal(pk.getPublicKeyInfo(), store.Value.getPrivateKey(Slot, new Certificate(Certificate(pk))).getPublicKeyInfo());
        }

        [Fact]
        public void ARequestMadeWithTheTokenKeyVerifies()
        {
            Pkcs10Request csr = new Pkcs10Request(key.Value);
            csr.addSubjectName("CN", "Іван Тестенко");
            csr.addExtensionKu(8);
            csr.addExtensionSubjectKeyId();
            var req = CertificationRequest.GetInstance(csr.getEncoded());
            // The signature covers the DER of CertificationRequestInfo, so Verifies hashes exactly
            // that encoding.
            byte[] info = req.GetCertificationRequestInfo().GetDerEncoded(), sig = req.Signature.GetOctets();
            Assert.Equal(KeyFiles.Dstu, req.SignatureAlgorithm.Algorithm.Id);
            Assert.True(Verifies(req.GetCertificationRequestInfo().SubjectPublicKeyInfo, info, sig));
            // The last byte falls in Half(1), so this flips a bit of s and verification must fail.
            sig[sig.Length - 1] ^= 1;
            Assert.False(Verifies(req.GetCertificationRequestInfo().SubjectPublicKeyInfo, info, sig));
        }

        [Fact]
        public void ACmsSignatureMadeWithTheTokenKeyVerifies()
        {
            byte[] cert = Certificate(key.Value);
            CmsSigned cms = new CmsSigned(true);
            cms.addSigner(cert, key.Value);
            cms.addCertificate(cert);
            cms.update(Msg);
            byte[] der = cms.getEncoded();
            // Two passes use the same buffer: the first decodes the untouched DER and must verify,
            // then one bit is flipped and the second pass must fail.
            for (int bad = 0; bad < 2; bad++) {
                CmsSigned check = new CmsSigned(der);
                check.verifyBegin(KeyFiles.Algs, null);
                Assert.Equal(bad == 0, check.verifyAll());
                der[der.Length - 3] ^= 1;   // inside the signature value
            }
        }

        // GOST 28147 wrap under the GOST 34.311 KDF (3.4 with the cofactor, 3.5 without) and Kalyna KW (3.7, 3.8)
        [Theory]
        [InlineData(KeyEncryptionAlg.ECDHE256GOST3411, "1.2.804.2.1.1.1.1.1.1.3")]
        [InlineData(KeyEncryptionAlg.ECDHE256GOST3411 | 0x200, "1.2.804.2.1.1.1.1.1.1.3")]
        [InlineData(0, "1.2.804.2.1.1.1.1.1.3.2.1")]
        [InlineData(0x200, "1.2.804.2.1.1.1.1.1.3.2.1")]
        public void AnEnvelopeForItsCertificateIsDecryptedOnTheToken(int schema, string contentOid)
        {
            CmsEnveloped env = new CmsEnveloped(true);
            env.setContentEncryptionAlg(contentOid, null);
            env.addRecipient(Certificate(key.Value), schema);
            env.update(Msg);
            // The envelope is encoded, parsed back and decrypted for recipient 0 with the key held
            // on the token; the plaintext must equal Msg.
            Assert.Equal(Msg, new CmsEnveloped(env.getEncoded(KeyFiles.Algs)).decrypt(0, key.Value, KeyFiles.Algs));
        }

        [Fact]
        public void AWrongPinIsRefused()
        {
            // Logs out first so the wrong PIN meets a session that is not logged in. The correct
            // PIN then logs in again, leaving the shared store logged in for the other tests.
            if (store.Value.isLoggedIn(Slot))
                store.Value.logout(Slot);
            Assert.Throws<KeyStoreInvalidPasswordException>(() => store.Value.login(Slot, "0000"));
            Assert.False(store.Value.isLoggedIn(Slot));
            store.Value.login(Slot, Pin);
            Assert.True(store.Value.isLoggedIn(Slot));
        }
    }
}
