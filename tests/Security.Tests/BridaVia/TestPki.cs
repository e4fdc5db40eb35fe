/*
 * Builds the certificates the BridaVia tests read: one self-signed RSA CA made with .NET's
 * CertificateRequest, and user certificates on any SubjectPublicKeyInfo, all signed by the CA's
 * key. Der and SeqOfPair encode the extension values that .NET has no builder for. DstuKey makes a
 * DSTU 4145 key with BouncyCastle and encodes its public key, so MakeUser can certify a key that
 * .NET cannot create. The CA and all users share one validity window and the static CA key, which
 * OcspResponseTests also signs with.
 */
using System;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.UA;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Security.Tests.BridaVia
{
    // Test certificates: an RSA CA (made by .NET) and user certificates it issues with every extension BridaVia reads
    internal static class TestPki
    {
        internal const string Crl = "http://ca.test/full.crl", Delta = "http://ca.test/delta.crl", Ocsp = "http://ca.test/ocsp",
            Tsp = "http://ca.test/tsp", Drfo = "1.2.804.2.1.1.1.11.1.4.1.1", Stamp = "1.2.804.2.1.1.1.3.9";
        internal static readonly DateTimeOffset NotBefore = new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero);
        internal static readonly DateTimeOffset NotAfter = new DateTimeOffset(2051, 6, 7, 8, 9, 10, TimeSpan.Zero);
        internal static readonly RSA CaKey = RSA.Create(2048);
        /// <summary>
        /// Static initializers run in textual order, so Ca must stay below CaKey, NotBefore and
        /// NotAfter; placed above them, MakeCa would see a null key and default dates.
        /// </summary>
        internal static readonly X509Certificate2 Ca = MakeCa();

        static X509Certificate2 MakeCa()
        {
            var req = new CertificateRequest("CN=Test CA, O=Test, C=UA", CaKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // A critical basic constraint marks a CA with path length 1; key usage allows
            // certificate and CRL signing only.
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 1, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
            return req.CreateSelfSigned(NotBefore, NotAfter);
        }

        static byte[] Der(Action<AsnWriter> write)
        {
            var w = new AsnWriter(AsnEncodingRules.DER);
            write(w);
            return w.Encode();
        }

        // SEQUENCE OF SEQUENCE { OID, value } (AccessDescription, Attribute)
        static byte[] SeqOfPair(string oid, Action<AsnWriter> value) => Der(w =>
        {
            // An outer SEQUENCE OF holding exactly one inner SEQUENCE; value writes whatever
            // follows the OID.
            using (w.PushSequence()) using (w.PushSequence()) { w.WriteObjectIdentifier(oid); value(w); }
        });

        // a user certificate on the given SubjectPublicKeyInfo, issued by Ca
        internal static X509Certificate2 MakeUser(byte[] spki, byte[] serial)
        {
            var dn = new X500DistinguishedNameBuilder();
            dn.AddCountryOrRegion("UA");
            dn.AddOrganizationName("ТОВ Тест");
            dn.Add("2.5.4.4", "Тестенко");
            dn.Add("2.5.4.42", "Іван");
            // Surname, given name and serialNumber use the X.500 attribute types, and the serial
            // number is forced to PrintableString.
            dn.Add("2.5.4.5", "TINUA-1234567890", UniversalTagNumber.PrintableString);
            dn.AddCommonName("Іван Тестенко");
            // The subject key never signs anything here: the CA's RSA key signs in Create, so a
            // key of any algorithm, DSTU included, can be certified.
            var req = new CertificateRequest(dn.Build(), PublicKey.CreateFromSubjectPublicKeyInfo(spki, out _), HashAlgorithmName.SHA256);
            var ext = req.CertificateExtensions;
            ext.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            ext.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
            ext.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.4"), new Oid(Stamp) }, false));
            ext.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
            ext.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Ca, true, false));
            ext.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(new[] { Crl }));
            ext.Add(new X509Extension("2.5.29.46", CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(new[] { Delta }).RawData, false));
            ext.Add(new X509AuthorityInformationAccessExtension(new[] { Ocsp }, new[] { "http://ca.test/ca.cer" }));
            // Subject information access with one time-stamping access location; the URI is
            // written as GeneralName tag [6].
            ext.Add(new X509Extension("1.3.6.1.5.5.7.1.11", SeqOfPair("1.3.6.1.5.5.7.48.3",
                w => w.WriteCharacterString(UniversalTagNumber.IA5String, Tsp, new Asn1Tag(TagClass.ContextSpecific, 6))), false));
            // Subject directory attributes holding one attribute under Drfo, whose SET OF has a
            // single PrintableString.
            ext.Add(new X509Extension("2.5.29.9", SeqOfPair(Drfo,
                w => { using (w.PushSetOf()) w.WriteCharacterString(UniversalTagNumber.PrintableString, "1234567890"); }), false));
            var san = new SubjectAlternativeNameBuilder();
            san.AddEmailAddress("ivan@test.ua");
            ext.Add(san.Build());
            // The caller's serial bytes are used as given, so the tests pick distinct serials to
            // tell certificates apart.
            return req.Create(Ca.SubjectName, X509SignatureGenerator.CreateForRSA(CaKey, RSASignaturePadding.Pkcs1), NotBefore, NotAfter, serial);
        }

        // DSTU 4145 key pair (BouncyCastle) and its SubjectPublicKeyInfo as Ukrainian certificates carry it:
        // named curve, compressed point little-endian in an OCTET STRING
        internal static byte[] DstuKey(out ECPrivateKeyParameters priv)
        {
            var curveOid = new DerObjectIdentifier("1.2.804.2.1.1.1.1.3.1.1.2.6");
            var gen = new Dstu4145KeyPairGenerator();
            gen.Init(new ECKeyGenerationParameters(new ECNamedDomainParameters(curveOid, Dstu4145NamedCurves.GetByOid(curveOid)), new SecureRandom()));
            AsymmetricCipherKeyPair pair = gen.GenerateKeyPair();
            priv = (ECPrivateKeyParameters)pair.Private;
            byte[] q = Dstu4145PointEncoder.EncodePoint(((ECPublicKeyParameters)pair.Public).Q);
            Array.Reverse(q);
            return Der(w =>
            {
                using (w.PushSequence())
                {
                    using (w.PushSequence())
                    {
                        // The algorithm parameters are a SEQUENCE holding only the curve OID.
                        w.WriteObjectIdentifier("1.2.804.2.1.1.1.1.3.1.1");
                        using (w.PushSequence()) w.WriteObjectIdentifier(curveOid.Id);
                    }
                    // The OCTET STRING is encoded first, and its whole DER, tag and length
                    // included, becomes the BIT STRING's content.
                    w.WriteBitString(Der(v => v.WriteOctetString(q)));
                }
            });
        }
    }
}
