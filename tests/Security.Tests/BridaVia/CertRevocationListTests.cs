/*
 * Builds a CRL with .NET's builder, signed by the test CA. It checks that CertRevocationList finds
 * the revoked serial and reports its signer, number and dates, and that it rejects malformed DER.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BridaVia;
using Xunit;

namespace Security.Tests.BridaVia
{
    // a CRL made by .NET's CertificateRevocationListBuilder, read by BridaVia.CertRevocationList
    public class CertRevocationListTests
    {
        [Fact]
        public void FindsTheRevokedSerialAndNotAnother()
        {
            byte[] spki = ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfo();
            // Both certificates use the same key, and their serials differ only in the last byte,
            // so the lookup must compare whole serials.
            Certificate revoked = new Certificate(TestPki.MakeUser(spki, new byte[] { 0x05, 0x06, 0x07 }).RawData);
            Certificate good = new Certificate(TestPki.MakeUser(spki, new byte[] { 0x05, 0x06, 0x08 }).RawData);
            DateTimeOffset at = new DateTimeOffset(2025, 3, 4, 5, 6, 7, TimeSpan.Zero);
            var b = new CertificateRevocationListBuilder();
            b.AddEntry(new byte[] { 0x05, 0x06, 0x07 }, at, X509RevocationReason.KeyCompromise);
            b.AddEntry(new byte[] { 0x01 }, at);
            // The CRL number is 42 and the next update falls seven days after the revocation time.
            byte[] der = b.Build(TestPki.Ca, new BigInteger(42), at.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1, at);

            CertRevocationList crl = new CertRevocationList(der);
            Assert.False(crl.isCertificateValidAt(revoked, at.UtcDateTime.AddDays(1), out int reason));
            // KeyCompromise comes back as reason code 1.
            Assert.Equal(1, reason);
            Assert.True(crl.isCertificateValidAt(good, at.UtcDateTime.AddDays(1), out reason));
            // Before its revocation time the certificate still counts as valid.
            Assert.True(crl.isCertificateValidAt(revoked, at.UtcDateTime.AddDays(-1), out reason));
            Assert.True(crl.isSignedBy(new Certificate(TestPki.Ca.RawData)));
            Assert.Equal(42UL, crl.getCrlNumber());
            Assert.Equal(at.UtcDateTime, crl.thisUpdate());
            // Eight days on is past the next update, so the CRL itself is no longer valid.
            Assert.False(crl.isValidAtTime(at.UtcDateTime.AddDays(8)));
            // A SEQUENCE that claims three bytes of content but has only two.
            Assert.Throws<CertificateException>(() => new CertRevocationList(new byte[] { 0x30, 0x03, 0x02, 0x01 }));
        }
    }
}
