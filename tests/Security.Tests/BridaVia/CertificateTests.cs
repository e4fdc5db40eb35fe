/*
 * Makes user certificates with RSA, ECDSA and DSTU 4145 keys, issued by the RSA test CA, and
 * checks every field BridaVia.Certificate reads: names, serial, keys, extensions, validity, access
 * URIs and issuer links. Certificates are loaded either from DER bytes or from a PEM file.
 * Truncated, corrupted or missing files must raise CertificateException.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BridaVia;
using Xunit;

namespace Security.Tests.BridaVia
{
    // BridaVia.Certificate read from certificates .NET made (RSA, ECDSA and DSTU 4145 subject keys, RSA CA)
    public class CertificateTests
    {
        /// <summary>
        /// Any kind other than RSA or ECDSA gets a DSTU 4145 key.
        /// </summary>
        static byte[] Spki(string kind) => kind switch
        {
            "RSA" => RSA.Create(2048).ExportSubjectPublicKeyInfo(),
            "ECDSA" => ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfo(),
            _ => TestPki.DstuKey(out _),
        };

        [Theory]
        [InlineData("RSA", "1.2.840.113549.1.1.1", false)]
        [InlineData("ECDSA", "1.2.840.10045.2.1", true)]
        [InlineData("DSTU", "1.2.804.2.1.1.1.1.3.1.1", true)]
        public void ReadsEveryFieldTheLibraryUses(string kind, string keyOid, bool pem)
        {
            byte[] spki = Spki(kind);
            // The leading zero byte keeps the serial INTEGER positive even though the next byte is
            // 0x9A.
            X509Certificate2 x = TestPki.MakeUser(spki, new byte[] { 0x00, 0x9A, 0x01, 0x02 });
            Certificate c;
            if (pem)
            {
                string file = Path.GetTempFileName();
                // The string constructor reads a file, and it must accept a trailing newline after
                // the PEM.
                File.WriteAllText(file, x.ExportCertificatePem() + "\n");
                c = new Certificate(file);
                File.Delete(file);
            }
            else
                c = new Certificate(x.RawData);
            Certificate ca = new Certificate(TestPki.Ca.RawData);

            Assert.Equal(x.RawData, c.getEncoded());
            Assert.Equal(x.SubjectName.RawData, c.getSubjectDN());
            Assert.Equal(TestPki.Ca.SubjectName.RawData, c.getIssuerDN());
            // getSerial returns the whole DER INTEGER, starting with tag 2 and length 4.
            // getSerialAsText gives only the content bytes in hex.
            Assert.Equal(new byte[] { 2, 4, 0x00, 0x9A, 0x01, 0x02 }, c.getSerial());
            Assert.Equal("009A0102", c.getSerialAsText());
            Assert.Equal("Іван Тестенко", c.getSubjectName("CN"));
            Assert.True(c.getSubjectName("G", out string g) && g == "Іван");
            // A dotted OID also works as the tag.
            Assert.True(c.getSubjectName("2.5.4.5", out string sn) && sn == "TINUA-1234567890");
            Assert.False(c.getSubjectName("L", out _));
            // A name that is not found gives false and a null out value.
            Assert.False(c.getSubjectName("email", out string email));   // a tag of the request form, not a subject name
            Assert.Null(email);
            Assert.Equal("1234567890", c.getDirectoryAttribute(TestPki.Drfo));
            // An absent attribute gives null, whereas getEMail throws on the CA, which has no
            // e-mail.
            Assert.Null(c.getDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.2.1"));
            Assert.Equal("ivan@test.ua", c.getEMail());
            Assert.Throws<CertificateDataNotFoundException>(() => ca.getEMail());

            Assert.Equal(spki, c.getPublicKeyInfo());
            Assert.Equal(keyOid, c.getPublicKeyAlgOid());
            // Returns only the key bits, not the whole SubjectPublicKeyInfo returned above.
            Assert.Equal(x.PublicKey.EncodedKeyValue.RawData, c.getPublicKey());
            Assert.Equal("1.2.840.113549.1.1.11", c.getSignatureAlgOid());
            byte[] ski = Convert.FromHexString(x.Extensions.OfType<X509SubjectKeyIdentifierExtension>().Single().SubjectKeyIdentifier);
            Assert.Equal(ski, c.getSubjectKeyIdentifier());
            Assert.Equal(ca.getSubjectKeyIdentifier(), c.getAuthorityKeyIdentifier());

            Assert.Equal(0xC0, c.getKu());
            Assert.Equal(0x06, ca.getKu());
            Assert.False(c.isCA());
            Assert.True(ca.isCA());
            Assert.Equal(1, ca.getMaxPathLength());
            // With no path-length limit the result is int.MaxValue.
            Assert.Equal(int.MaxValue, c.getMaxPathLength());
            Assert.True(c.getExtension("2.5.29.15", out bool critical) != null && critical);
            Assert.False(c.hasCriticalExtensionExcept("2.5.29.15,2.5.29.19"));
            Assert.True(c.hasCriticalExtensionExcept("2.5.29.15"));
            Assert.True(c.isEkuPresent(TestPki.Stamp));
            Assert.False(c.isEkuPresent("1.3.6.1.5.5.7.3.9"));
            // isEkuAllowed is a different check from isEkuPresent: the CA allows an OID that the
            // user certificate refuses.
            Assert.True(c.isEkuAllowed("1.3.6.1.5.5.7.3.4"));
            Assert.False(c.isEkuAllowed("1.3.6.1.5.5.7.3.2"));
            Assert.True(ca.isEkuAllowed("1.3.6.1.5.5.7.3.2"));

            Assert.Equal(TestPki.NotBefore.UtcDateTime, c.getNotBefore());
            // Both ends of the validity period are inclusive; one second outside either end fails.
            Assert.True(c.isValidAtTime(TestPki.NotAfter.UtcDateTime));
            Assert.False(c.isValidAtTime(TestPki.NotAfter.UtcDateTime.AddSeconds(1)));
            Assert.False(c.isValidAtTime(TestPki.NotBefore.UtcDateTime.AddSeconds(-1)));

            Assert.Equal(TestPki.Crl, c.getCRLDistributionPointUri(0));
            // An index past the last URI gives null.
            Assert.Null(c.getCRLDistributionPointUri(1));
            Assert.Equal(TestPki.Delta, c.getFreshestCRLDistributionPointUri(0));
            Assert.Equal(TestPki.Ocsp, c.getOCSPResponder(0));
            Assert.Equal(TestPki.Tsp, c.getTSAServer(0));
            Assert.Null(ca.getOCSPResponder(0));

            Assert.True(ca.isSelfSigned());
            Assert.False(c.isSelfSigned());
            Assert.True(ca.isSignerOf(c));
            Assert.False(c.isSignerOf(ca));
            Assert.True(c.isEqualTo(c.clone()));
            Assert.False(c.isEqualTo(ca));
        }

        // the key-identifier form is EnvelopeTests' path (recipient identifiers)
        [Fact]
        public void KnowsItsIssuerAndSerial()
        {
            Certificate c = new Certificate(TestPki.MakeUser(Spki("ECDSA"), new byte[] { 0x11, 0x22 }).RawData);
            DerEncoder e = new DerEncoder();
            e.SeqBegin();
            e.addObject(c.getIssuerDN());
            e.addObject(c.getSerial());
            e.SeqEnd();
            // The issuer DN and the full DER serial in a SEQUENCE identify the certificate. A
            // serial that differs only in its last byte must not match.
            Assert.True(c.isMyIdentifier(e.getEncoded()));
            Assert.False(new Certificate(TestPki.MakeUser(Spki("ECDSA"), new byte[] { 0x11, 0x23 }).RawData).isMyIdentifier(e.getEncoded()));
        }

        [Theory]
        [InlineData(0)]     // truncated
        [InlineData(1)]     // an inner length overruns
        [InlineData(2)]     // not a certificate at all
        public void ACorruptedOrMissingFileThrows(int how)
        {
            // Cloned so the shared CA bytes stay intact.
            byte[] der = (byte[])TestPki.Ca.RawData.Clone();
            if (how == 0) Array.Resize(ref der, der.Length - 10);
            if (how == 1) der[5] = 0x7F;
            if (how == 2) der = System.Text.Encoding.ASCII.GetBytes("-----BEGIN CERTIFICATE-----\nMIIB\n-----END CERTIFICATE-----\n");
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, der);
            Assert.Throws<CertificateException>(() => new Certificate(file));
            File.Delete(file);
            // Once the file is deleted, the missing file throws the same exception type.
            Assert.Throws<CertificateException>(() => new Certificate(file));
        }
    }
}
