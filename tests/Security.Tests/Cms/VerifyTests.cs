/*
 * Signs a fixed UTF-8 document with keys issued by the CA fixture, then checks each detached
 * signature. The CMS signature itself must verify before the signer's certificate path is
 * validated. Each test instance gets its own temp folder tree; the constructor downloads the CA's
 * DSTU root into the trusted subfolder, and Dispose deletes the tree. Tests compare the
 * validator's integer result: 0 before revocation, -1 after it, and -8 for a certificate from
 * CmsKeys.Make.
 */
using System;
using System.IO;
using System.Text;
using BridaVia;
using BridaVia.Certificates;
using BridaVia.PrivateKeys;
using CAWebApi.Client;
using CAWebApi.Model;
using CAWebApi.Model.Enum;
using Security.Tests.CaServer;
using Security.Tests.KeyStores;
using Xunit;

namespace Security.Tests.Cms
{
    // CheckPage: verifyBegin, verifyAll, then each signer's path through CertificatePathValidator
    // over CertificateDirHttpCache (trusted and intermediate folders), UkraineStdPolicy, OCSP or CRL of the CA stand-in
    public class VerifyTests : IClassFixture<CaFixture>, IDisposable
    {
        static readonly byte[] Doc = Encoding.UTF8.GetBytes("Документ для перевірки");
        readonly CaFixture ca;
        /// <summary>
        /// The Guid makes the name unique, and xUnit builds a new instance for each test, so each
        /// test creates and removes its own tree.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "cms-" + Guid.NewGuid().ToString("N"));
        readonly string trusted, intermediate;

        public VerifyTests(CaFixture ca)
        {
            this.ca = ca;
            // The trailing separator is required because file paths are built by plain string
            // concatenation, as in trusted + "ca.cer" below.
            trusted = Path.Combine(dir, "trusted") + Path.DirectorySeparatorChar;
            intermediate = Path.Combine(dir, "intermediate") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(trusted);
            Directory.CreateDirectory(intermediate);
            // Only the DSTU root is placed in the trusted folder, whatever algorithm the signer's
            // key uses, and the intermediate folder stays empty.
            File.WriteAllBytes(trusted + "ca.cer", new InfoClient(ca.Url).GetCaCertificate(CaCertificateType.Root, AlgorithmType.Dstu));
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Check feeds the same Doc bytes again through verifyUpdate, so both methods must use the
        /// same document.
        /// </summary>
        static byte[] Sign(PrivateKey pk, Certificate cert)
        {
            CmsAdvanced cms = new CmsAdvanced(false, KeyFiles.Algs);
            cms.addSigner(cert.getEncoded(), pk);
            cms.update(Doc);
            return cms.getEncoded();
        }

        // CheckPage's steps for a detached signature; the validation result of the first signer
        int Check(byte[] p7s, bool preferOcsp)
        {
            CmsAdvanced cms = new CmsAdvanced(p7s, KeyFiles.Algs);
            cms.verifyBegin(null);
            cms.verifyUpdate(Doc);
            // If the cryptographic check fails, the test stops here, so the returned code reflects
            // only path validation.
            Assert.True(cms.verifyAll());
            // A new cache object is built on every call, so the check after revocation does not
            // reuse this object from the first check.
            var cache = new CertificateDirHttpCache(trusted, intermediate, null, 0, null, null);
            var validator = new CertificatePathValidator(KeyFiles.Algs, cache, preferOcsp);
            // The result comes back through the out parameter; DateTime.MinValue is passed as the
            // time argument.
            validator.validate(cms.getSigner(0).getCertificate(), DateTime.MinValue, new UkraineStdPolicy(), out int res);
            return res;
        }

        [Theory]
        [InlineData("DSTU", true)]   // status by OCSP
        [InlineData("RSA", false)]   // status by CRL
        [InlineData("ECDSA", true)]
        public void SignerIsValidUntilRevoked(string kind, bool preferOcsp)
        {
            PrivateKey pk = CmsKeys.Issue(ca.Url, kind, out Certificate cert, out int certId);
            byte[] p7s = Sign(pk, cert);
            // The same p7s is checked twice. It gives 0 while the certificate is active and -1
            // once the CA has recorded the revocation, learned through OCSP or a CRL depending on
            // preferOcsp.
            Assert.Equal(0, Check(p7s, preferOcsp));
            new CertificatesClient(ca.Url).ChangeCertificateStatus(new ChangeCertificateStatusModel
            {
                CertificateId = certId, ChangeType = ChangeCertStatus.Revoke, Reason = CrlReason.KeyCompromise
            });
            Assert.Equal(-1, Check(p7s, preferOcsp));
        }

        // a signer whose CA the folders do not hold (a changed byte's status 5 is SignTests' case)
        [Fact]
        public void UnknownIssuerIsReported()
        {
            PrivateKey pk = CmsKeys.Make("ECDSA", out Certificate cert);
            // -8 is expected here because the trusted folder holds only the fixture CA's root.
            Assert.Equal(-8, Check(Sign(pk, cert), true));
        }
    }
}
