/*
 * Signs a document with one key, adds a second signer of another kind to the parsed signature, and
 * verifies both, attached or detached. Open parses the signature and starts verification, feeding
 * detached content itself. Changing one byte of the document must make verification fail, whether
 * the byte is inside the CMS when attached or in the supplied copy when detached.
 */
using System.Text;
using BridaVia;
using BridaVia.PrivateKeys;
using Security.Tests.KeyStores;
using Xunit;

namespace Security.Tests.Cms
{
    // SignPage / KeyManager.GetSignedData and GetSecondSignedData, CheckPage's verification
    public class SignTests
    {
        static readonly byte[] Doc = Encoding.UTF8.GetBytes("Документ, що підписується двома особами");

        static CmsAdvanced Open(byte[] der, bool attached, byte[] doc)
        {
            CmsAdvanced cms = new CmsAdvanced(der, KeyFiles.Algs);
            cms.verifyBegin(null);
            // Detached content must be fed through verifyUpdate between verifyBegin and verifyAll.
            if (!attached) cms.verifyUpdate(doc);
            return cms;
        }

        [Theory]
        [InlineData("DSTU", "RSA", true)]
        [InlineData("RSA", "ECDSA", false)]
        [InlineData("ECDSA", "DSTU", true)]
        public void SignedThenCosignedVerifiesAndAChangedByteDoesNot(string first, string second, bool attached)
        {
            PrivateKey pk1 = CmsKeys.Make(first, out Certificate c1, 1), pk2 = CmsKeys.Make(second, out Certificate c2, 2);
            CmsAdvanced cms = new CmsAdvanced(attached, KeyFiles.Algs);
            cms.addSigner(c1.getEncoded(), pk1);
            cms.update(Doc[..10]);
            cms.update(Doc[10..]);
            byte[] der = cms.getEncoded();

            // a second signer on the existing signature, as GetSecondSignedData feeds it
            CmsAdvanced existing = new CmsAdvanced(der, KeyFiles.Algs);
            existing.addSigner(c2.getEncoded(), pk2);
            // The second signer needs the content again: taken from the CMS when attached, the
            // original document otherwise.
            existing.update(existing.isContentAttached() ? existing.getContent() : Doc);
            der = existing.getEncoded();

            CmsAdvanced check = Open(der, attached, Doc);
            Assert.Equal(attached, check.isContentAttached());
            Assert.True(check.verifyAll());
            Assert.Equal(2, check.getSignerCount());
            Assert.True(c1.isEqualTo(check.getSigner(0).getCertificate()));
            // Signers keep their order: the existing one first, the added one second.
            Assert.True(c2.isEqualTo(check.getSigner(1).getCertificate()));
            if (attached) Assert.Equal(Doc, check.getContent());

            byte[] bad = (byte[])Doc.Clone();
            bad[3] ^= 1;
            // For detached CMS, Open feeds the changed copy bad; for attached CMS, the same byte
            // is flipped inside der.
            if (attached) der[System.MemoryExtensions.IndexOf(der, Doc) + 3] ^= 1;
            check = Open(der, attached, bad);
            Assert.False(check.verifyAll());
            Assert.Equal(5, check.getSigner(0).getVerificationStatus());   // CheckPage: "Підпис недійсний"
        }
    }
}
