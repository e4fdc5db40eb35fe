using System;
using System.IO;
using System.Net;
using System.Text;
using BridaVia;
using BridaVia.Certificates;
using BridaVia.PrivateKeys;
using BridaVia.Transport;
using CAWebApi.Client;
using CAWebApi.Model.Enum;
using Security.Tests.CaServer;
using Security.Tests.KeyStores;
using Xunit;

namespace Security.Tests.Cms
{
    // KeyManager.GetSignedData with a time stamp (setSignatureTimeStampServer, ensureTimeStamped) and CheckPage's validateTimeStamp
    public class TimeStampTests : IClassFixture<CaFixture>, IDisposable
    {
        const string Tst = "1.2.840.113549.1.9.16.2.14";
        readonly CaFixture ca;
        /// <summary>
        /// A fresh folder for each test instance, ending in a separator because file paths are
        /// built by concatenation; Dispose deletes it.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "tsp-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        public TimeStampTests(CaFixture ca)
        {
            this.ca = ca;
            Directory.CreateDirectory(dir);
            // The root saved here is the only certificate in the folder that the cache below uses
            // as its trusted folder.
            File.WriteAllBytes(dir + "ca.cer", new InfoClient(ca.Url).GetCaCertificate(CaCertificateType.Root, AlgorithmType.Dstu));
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // GetSignedData, or GetSecondSignedData when an existing signature is given
        static CmsAdvanced Signed(string kind, string tspUrl, CmsAdvanced cms = null)
        {
            PrivateKey pk = CmsKeys.Make(kind, out Certificate cert);
            cms = cms ?? new CmsAdvanced(false, KeyFiles.Algs);
            cms.addSigner(cert.getEncoded(), pk);
            cms.update(Encoding.UTF8.GetBytes("Документ з позначкою часу"));
            cms.setSignatureTimeStampServer(new HttpTransport("", Convert.ToInt32(0), "", ""), tspUrl);
            // The TSP is contacted within Signed; for an unreachable address, the WebException
            // comes out of it uncaught.
            cms.ensureTimeStamped();
            return cms;
        }

        [Theory]
        [InlineData("DSTU")]
        [InlineData("ECDSA")]
        public void SignatureIsStampedByTheTspAndTheStampChecked(string kind)
        {
            // Two seconds back, so a stamp time rounded down to whole seconds still falls within
            // range.
            DateTime before = DateTime.UtcNow.AddSeconds(-2);
            byte[] first = Signed(kind, ca.Url + "services/tsp/").getEncoded();
            // a second signer stamped in turn; the first one's stamp stays as it was
            CmsAdvanced cms = new CmsAdvanced(Signed("RSA", ca.Url + "services/tsp/", new CmsAdvanced(first, KeyFiles.Algs)).getEncoded(), KeyFiles.Algs);
            // Stamping the second signer leaves the first signer's token attribute unchanged, byte
            // for byte.
            Assert.Equal(new CmsAdvanced(first, KeyFiles.Algs).getSigner(0).getUnsignedAttribute(Tst), cms.getSigner(0).getUnsignedAttribute(Tst));

            // CheckPage: each stamp's token, its TSP certificate's path (trusted folder) and the time
            var cache = new CertificateDirHttpCache(dir, dir, null, 0, null, null);
            int res;
            for (int i = 0; i < 2; i++)
            {
                Assert.True(cms.getSigner(i).isUnsignedAttributePresent(Tst));
                Assert.True(cms.validateTimeStamp(i, cache, new UkraineStdPolicy(), out DateTime time, out res));
                Assert.Equal(0, res);
                Assert.InRange(time, before, DateTime.UtcNow);
            }

            // a stamp that does not cover the signature (one byte of the signature changed) is refused with status 5
            byte[] der = cms.getEncoded(), sig = cms.getSigner(0).getSignature();
            der[System.MemoryExtensions.IndexOf(der, sig) + 7] ^= 1;
            Assert.False(new CmsAdvanced(der, KeyFiles.Algs).validateTimeStamp(0, cache, new UkraineStdPolicy(), out _, out res));
            Assert.Equal(5, res);
        }

        [Fact]
        public void UnreachableTspIsAWebError()
        {
            // Port 1 on loopback is expected to have no listener.
            Assert.Throws<WebException>(() => Signed("RSA", "http://127.0.0.1:1/tsp"));
        }
    }
}
