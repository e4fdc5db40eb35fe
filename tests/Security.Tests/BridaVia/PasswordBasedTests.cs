using System;
using System.Security.Cryptography;
using BridaVia;
using BridaVia.Algorithms;
using Xunit;

namespace Security.Tests.BridaVia
{
    // PBES2 (HMAC-SHA256, AES-256) as PfxSlot writes a key bag again with the scheme of a .NET PFX it read, opened by .NET;
    // .NET's PFX opened by the library and the PBES1 of new stores read by .NET are KeyStores/Pkcs12Tests' path
    public class PasswordBasedTests
    {
        const string Password = "Пароль-1";
        static readonly CryptoAlgorithmFactory Algs = new InternationalAlgFactory();

        [Fact]
        public void DotNetOpensWithThePasswordOnly()
        {
            byte[] plain = ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportPkcs8PrivateKey();
            // PBES2 with an 8-byte salt and 2000 iterations. The PRF is hmacWithSHA256 and the
            // cipher is AES-256-CBC.
            PasswordBasedAlg pbe = Algs.getPasswordBasedAlg(Password, "1.2.840.113549.1.5.13", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 2000,
                "1.2.840.113549.2.9", "2.16.840.1.101.3.4.1.42");
            // 32 spare bytes cover the padding, which is at most one 16-byte AES block.
            byte[] cipher = new byte[plain.Length + 32];
            int n = pbe.getEncryptor().encryptFinal(plain, 0, plain.Length, cipher, 0);
            // EncryptedPrivateKeyInfo: SEQUENCE { AlgorithmIdentifier { oid, params }, OCTET
            // STRING }, which .NET opens knowing only the password.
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
            // A wrong password must fail, not return some other key.
            Assert.ThrowsAny<CryptographicException>(() => ECDsa.Create().ImportEncryptedPkcs8PrivateKey("Пароль-2", e.getEncoded(), out _));
        }
    }
}
