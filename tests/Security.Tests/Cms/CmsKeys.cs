using System;
using System.Formats.Asn1;
using System.Security.Cryptography;
using BridaVia;
using BridaVia.Algorithms;
using BridaVia.PrivateKeys;
using CAWebApi.Client;
using CAWebApi.Model;
using Org.BouncyCastle.Crypto.Parameters;
using Security.Tests.BridaVia;

namespace Security.Tests.Cms
{
    // keys as PKCS#8 (made here) opened by the library's factory, and certificates on them from TestPki's CA
    internal static class CmsKeys
    {
        internal static readonly CryptoAlgorithmFactory Algs = new InternationalAlgFactory();

        internal static byte[] Pkcs8(string kind, out byte[] spki)
        {
            if (kind == "DSTU")
            {
                spki = TestPki.DstuKey(out ECPrivateKeyParameters priv);
                byte[] d = priv.D.ToByteArrayUnsigned();
                Array.Reverse(d);
                var w = new AsnWriter(AsnEncodingRules.DER);
                using (w.PushSequence()) { w.WriteInteger(0); w.WriteEncodedValue(Ddec.TryGetElementBuf(spki, "Ss")); w.WriteOctetString(d); }
                return w.Encode();
            }
            AsymmetricAlgorithm key = kind == "RSA" ? RSA.Create(2048) : ECDsa.Create(ECCurve.NamedCurves.nistP256);
            spki = key.ExportSubjectPublicKeyInfo();
            return key.ExportPkcs8PrivateKey();
        }

        // a private key of the kind and its certificate
        internal static PrivateKey Make(string kind, out Certificate cert, byte serial = 1)
        {
            byte[] pkcs8 = Pkcs8(kind, out byte[] spki);
            cert = new Certificate(TestPki.MakeUser(spki, new[] { serial }).RawData);
            return Algs.getSignerAlg(pkcs8, null, 0, null);
        }

        // a private key of the kind and the certificate the CA stand-in issues for its request
        internal static PrivateKey Issue(Uri ca, string kind, out Certificate cert, out int certificateId)
        {
            PrivateKey pk = Make(kind, out _);
            var rc = new RequestClient(ca);
            int id = rc.CreateRegisteredRequest(new RequestModel
            {
                EncodedRequest = Pkcs10Tests.NewRequest(pk, "Петренко Іван Олегович", "2468620942", false).getEncoded(), TemplateName = "DstuSign"
            });
            CertificateModel m = rc.GetCertificateForRequest(id);
            cert = new Certificate(m.EncodedCertificate);
            certificateId = m.CertificateId;
            return pk;
        }
    }
}
