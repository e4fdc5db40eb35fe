using System;
using System.Security.Cryptography;
using BridaVia;
using BridaVia.Algorithms;
using Xunit;

namespace Security.Tests.BridaVia
{
    // password-based encryption (PBES1 of PKCS#12, PBES2) on encrypted PKCS#8 keys, both ways with .NET
    public class PasswordBasedTests
    {
        const string Password = "Пароль-1";
        static readonly CryptoAlgorithmFactory Algs = new InternationalAlgFactory();

        static byte[] Decrypt(string password, byte[] encryptedPkcs8)
        {
            PasswordBasedAlg pbe = Algs.getPasswordBasedAlg(password, Ddec.TryGetElementOid(encryptedPkcs8, "SSD"), Ddec.TryGetElementBuf(encryptedPkcs8, "SSdx"));
            byte[] buf = Ddec.TryGetElementBuf(encryptedPkcs8, "SsQ");
            pbe.getEncryptor().decryptFinal(buf, 0, buf.Length, out int n);
            return buf.AsSpan(0, n).ToArray();
        }

        [Theory]
        [InlineData(PbeEncryptionAlgorithm.TripleDes3KeyPkcs12, "SHA1", "1.2.840.113549.1.12.1.3", null, null)]
        [InlineData(PbeEncryptionAlgorithm.Aes256Cbc, "SHA256", "1.2.840.113549.1.5.13", "1.2.840.113549.2.9", "2.16.840.1.101.3.4.1.42")]
        public void RoundTripsWithDotNetAndRefusesAWrongPassword(PbeEncryptionAlgorithm netAlg, string hash, string oid, string prf, string enc)
        {
            ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            byte[] plain = key.ExportPkcs8PrivateKey();
            byte[] fromNet = key.ExportEncryptedPkcs8PrivateKey(Password, new PbeParameters(netAlg, new HashAlgorithmName(hash), 1000));
            Assert.Equal(plain, Decrypt(Password, fromNet));
            byte[] wrong = null;
            try { wrong = Decrypt("Пароль-2", fromNet); } catch (CryptographicException) { }
            Assert.NotEqual(plain, wrong);

            PasswordBasedAlg pbe = Algs.getPasswordBasedAlg(Password, oid, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 2000, prf, enc);
            byte[] cipher = new byte[plain.Length + 32];
            int n = pbe.getEncryptor().encryptFinal(plain, 0, plain.Length, cipher, 0);
            DerEncoder e = new DerEncoder();
            e.SeqBegin();
            e.SeqBegin();
            e.addOid(pbe.getOid());
            e.addDerParams(pbe.getParams());
            e.SeqEnd();
            e.addOctets(cipher.AsSpan(0, n).ToArray());
            e.SeqEnd();
            ECDsa back = ECDsa.Create();
            back.ImportEncryptedPkcs8PrivateKey(Password, e.getEncoded(), out _);
            Assert.Equal(plain, back.ExportPkcs8PrivateKey());
            Assert.ThrowsAny<CryptographicException>(() => ECDsa.Create().ImportEncryptedPkcs8PrivateKey("Пароль-2", e.getEncoded(), out _));
        }
    }
}
