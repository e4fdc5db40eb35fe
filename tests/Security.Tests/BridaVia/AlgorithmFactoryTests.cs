/*
 * Checks the factory's algorithms, looked up by OID, against .NET, BouncyCastle or a published
 * vector: digests, MACs and HMACs, content ciphers, signature verifiers and symmetric key
 * wrapping. Helpers build deterministic keys, unpack the S-box table into the form BouncyCastle
 * takes, feed the factory's objects in several updates, and compute reference values in one pass.
 * Cipher tests encrypt with parameters the factory generates, then decrypt with a second object
 * built only from those encoded parameters. Signature tests verify once as signed and once after a
 * bit is flipped.
 */
using System;
using System.Formats.Asn1;
using System.Security.Cryptography;
using BridaVia;
using BridaVia.Algorithms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace Security.Tests.BridaVia
{
    // the algorithm factories as the library uses them, against .NET, BouncyCastle or published answers
    public class AlgorithmFactoryTests
    {
        static readonly CryptoAlgorithmFactory Algs = new InternationalAlgFactory();
        static readonly byte[] Msg = System.Text.Encoding.ASCII.GetBytes("This is message, length=32 bytes");
        // DSTU 4145 default S-box (DKE), packed, and as BouncyCastle wants it
        static readonly byte[] Dke = Convert.FromHexString("A9D6EB45F13C708280C4967B231F5EADF658EBA4C037291D38D96BF025CA4E17"
            + "F8E9720DC615B43A28975F0BC1DEA36438B564EA2C179FD0123E6DB8FAC57904");

        /// <summary>
        /// Splits each packed byte into two entries, high nibble first, so 64 bytes become 128. For
        /// example, a byte 0x5C would give 5 and then 12.
        /// </summary>
        static byte[] Sbox()
        {
            byte[] e = new byte[128];
            for (int i = 0; i < 64; i++) { e[2 * i] = (byte)(Dke[i] >> 4); e[2 * i + 1] = (byte)(Dke[i] & 15); }
            return e;
        }

        /// <summary>
        /// Byte i is i*7+seed cut to 8 bits, so Key(3) is 1, 8, 15. A larger n with the same seed
        /// only adds bytes at the end, which the CFB and CTR reference below relies on.
        /// </summary>
        static byte[] Key(int n, int seed = 1)
        {
            byte[] k = new byte[n];
            for (int i = 0; i < n; i++) k[i] = (byte)(i * 7 + seed);
            return k;
        }

        static byte[] Run(MessageDigestAlg md)
        {
            // Splitting Msg into 5 and 27 bytes checks that piecewise updates give the same digest
            // Bc computes in one pass.
            md.update(Msg, 0, 5);
            md.update(Msg, 5, Msg.Length - 5);
            return md.getDigest();
        }

        static byte[] Bc(IDigest d)
        {
            byte[] r = new byte[d.GetDigestSize()];
            d.BlockUpdate(Msg, 0, Msg.Length);
            d.DoFinal(r, 0);
            return r;
        }

        static byte[] Bc(IMac m, byte[] key)
        {
            // The GOST 28147 MAC takes the unpacked S-box together with the key; the other MACs
            // take the key alone.
            m.Init(m is Gost28147Mac ? new ParametersWithSBox(new KeyParameter(key), Sbox()) : new KeyParameter(key));
            byte[] r = new byte[m.GetMacSize()];
            m.BlockUpdate(Msg, 0, Msg.Length);
            m.DoFinal(r, 0);
            return r;
        }

        [Theory]
        [InlineData("1.3.14.3.2.26", "SHA-1")]
        [InlineData("2.16.840.1.101.3.4.2.1", "SHA-256")]
        [InlineData("2.16.840.1.101.3.4.2.2", "SHA-384")]
        [InlineData("2.16.840.1.101.3.4.2.3", "SHA-512")]
        [InlineData("2.16.840.1.101.3.4.2.8", "SHA3-256")]
        [InlineData("2.16.840.1.101.3.4.2.10", "SHA3-512")]
        [InlineData("1.2.804.2.1.1.1.1.2.2.1", "DSTU7564-256")]
        [InlineData("1.2.804.2.1.1.1.1.2.2.3", "DSTU7564-512")]
        [InlineData("1.2.804.2.1.1.1.1.2.1", "GOST34311")]
        public void DigestsAgreeWithTheReference(string oid, string name)
        {
            // GOST 34.311 is built directly with the unpacked S-box; the other digests are looked
            // up by name.
            IDigest reference = name == "GOST34311" ? new Gost3411Digest(Sbox()) : DigestUtilities.GetDigest(name);
            Assert.Equal(Bc(reference), Run(Algs.getDigestAlg(oid, null, null)));
        }

        [Theory]
        [InlineData("hmac", "1.2.840.113549.2.9", "")]
        [InlineData("hmac", "1.2.804.2.1.1.1.1.2.2.4", "")]
        [InlineData("mac", "1.2.804.2.1.1.1.1.1.3.4.1", "")]
        [InlineData("mac", "1.2.804.2.1.1.1.1.1.1.4", "")]
        // RFC 4493, example 2, cut to the 8 bytes the factory's CMAC gives
        [InlineData("mac", "2.16.840.1.101.3.4.1.2", "070A16B46B4D4144")]
        public void MacsAgreeWithTheReference(string kind, string oid, string expected)
        {
            // OIDs under the Kalyna cipher branch get a 16-byte key and the rest get 32 bytes. The
            // published row swaps in its own key and its one-block message.
            byte[] key = Key(oid.StartsWith("1.2.804.2.1.1.1.1.1.3") ? 16 : 32), msg = Msg;
            if (expected != "")
            {
                key = Convert.FromHexString("2B7E151628AED2A6ABF7158809CF4F3C");
                msg = Convert.FromHexString("6BC1BEE22E409F96E93D7E117393172A");
            }
            // HMAC and MAC come from different factory methods, and the parameters argument is
            // null in every row.
            MessageDigestAlg mac = kind == "hmac" ? Algs.getHmacAlg(oid, null, key) : Algs.getMacingAlg(oid, null, key);
            mac.update(msg);
            byte[] got = mac.getDigest();
            // In the four reference rows expected is empty, so msg is still Msg and the generated
            // key is used.
            byte[] want = oid switch
            {
                "1.2.840.113549.2.9" => HMACSHA256.HashData(key, Msg),
                "1.2.804.2.1.1.1.1.2.2.4" => Bc(new Dstu7564Mac(256), key),
                "1.2.804.2.1.1.1.1.1.3.4.1" => Bc(new Dstu7624Mac(128, 128), key),
                "1.2.804.2.1.1.1.1.1.1.4" => Bc(new Gost28147Mac(), key),
                _ => Convert.FromHexString(expected),
            };
            // Only the first want.Length bytes of the factory's output are compared, so a longer
            // tag passes if its prefix matches.
            Assert.Equal(want, got.AsSpan(0, want.Length).ToArray());
        }

        static byte[] Encrypt(ContentEncryptionAlg c, byte[] data)
        {
            // The 32 spare bytes leave room for padding; encryptFinal returns how many bytes it
            // wrote.
            byte[] buf = new byte[data.Length + 32];
            return buf.AsSpan(0, c.encryptFinal(data, 0, data.Length, buf, 0)).ToArray();
        }

        static byte[] Decrypt(ContentEncryptionAlg c, byte[] data)
        {
            // Decrypts a copy in place, so the caller's ciphertext can be reused. n is the length
            // left after padding is removed.
            byte[] buf = (byte[])data.Clone();
            c.decryptFinal(buf, 0, buf.Length, out int n);
            return buf.AsSpan(0, n).ToArray();
        }

        [Theory]
        [InlineData("2.16.840.1.101.3.4.1.42", 32)]    // AES-256-CBC
        [InlineData("1.2.840.113549.3.7", 24)]         // 3DES-CBC
        [InlineData("1.2.840.113549.3.2", 16)]         // RC2-CBC
        [InlineData("1.2.804.2.1.1.1.1.1.3.2.1", 16)]  // Kalyna-128 CTR
        [InlineData("1.2.804.2.1.1.1.1.1.1.3", 32)]    // GOST 28147 CFB
        public void ContentCiphersAgreeWithTheReference(string oid, int keySize)
        {
            // 45 bytes is not a multiple of 8 or 16, so every cipher has to handle a padded or
            // partial last block.
            byte[] key = Key(keySize), data = Key(45, 3);
            // GENERATE makes the factory pick its own IV; getParams then returns the parameters
            // encoded.
            ContentEncryptionAlg enc = Algs.getEncryptionAlg(oid, CryptoAlgorithmFactory.GENERATE, key);
            // Parameters whose first byte is tag 0x04 are read with path Q. The RC2 OID, the one
            // ending in 3.2, is read with SiQ, and the rest with SQ.
            byte[] prm = enc.getParams(), cipher = Encrypt(enc, data), iv = Ddec.TryGetElementBuf(prm, prm[0] == 4 ? "Q" : oid.EndsWith("3.2") ? "SiQ" : "SQ");
            byte[] want;
            if (oid.StartsWith("1.2.804"))
            {
                // The OID ending in .3 is GOST 28147 in CFB mode with 64-bit feedback; the other
                // is Kalyna-128 in CTR mode.
                IBlockCipher bc = oid.EndsWith(".3") ? new CfbBlockCipher(new Gost28147Engine(), 64) : new KCtrBlockCipher(new Dstu7624Engine(128));
                ICipherParameters kp = oid.EndsWith(".3") ? new ParametersWithSBox(new KeyParameter(key), Sbox()) : new KeyParameter(key);
                var sc = new BufferedBlockCipher(bc);
                sc.Init(true, new ParametersWithIV(kp, iv));
                // Encrypts 48 bytes, a whole number of blocks, whose first 45 equal data. In CFB
                // and CTR a ciphertext prefix depends only on the plaintext prefix, so cutting the
                // result to 45 bytes gives a valid reference.
                want = sc.DoFinal(Key(48, 3)).AsSpan(0, data.Length).ToArray();
                Assert.Equal(want, cipher);
            }
            else
            {
                // By default DecryptCbc removes PKCS#7 padding, so this also checks that the
                // factory pads that way.
                SymmetricAlgorithm net = oid.EndsWith("42") ? Aes.Create() : oid.EndsWith("7") ? TripleDES.Create() : RC2.Create();
                // Sets the effective key bits to 128 to match the 16-byte key.
                if (net is RC2 rc2) rc2.EffectiveKeySize = 128;
                net.Key = key;
                Assert.Equal(data, net.DecryptCbc(cipher, iv));
            }
            // A second object built from prm alone must recover the data, which shows the encoded
            // parameters are complete.
            Assert.Equal(data, Decrypt(Algs.getEncryptionAlg(oid, prm, key), cipher));
        }

        /// <summary>
        /// Hashes with GOST 34.311 and signs with DSTU 4145. It then writes r and s little-endian
        /// into two fields of w bytes each and wraps them in a DER OCTET STRING. A 163-bit order
        /// gives w = 21 and a 42-byte signature; shorter values leave zeros at their high end.
        /// </summary>
        static byte[] Sign(ECPrivateKeyParameters priv, byte[] data)
        {
            var h = new Gost3411Digest(Sbox());
            h.BlockUpdate(data, 0, data.Length);
            byte[] hash = new byte[32];
            h.DoFinal(hash, 0);
            var s = new Dstu4145Signer();
            s.Init(true, new ParametersWithRandom(priv, new SecureRandom()));
            var rs = s.GenerateSignature(hash);
            int w = (priv.Parameters.N.BitLength + 7) / 8;
            byte[] sig = new byte[2 * w];
            for (int k = 0; k < 2; k++)
            {
                byte[] v = rs[k].ToByteArrayUnsigned();
                Array.Reverse(v);
                v.CopyTo(sig, k * w);
            }
            var aw = new AsnWriter(AsnEncodingRules.DER);
            aw.WriteOctetString(sig);
            return aw.Encode();
        }

        [Theory]
        [InlineData("1.2.840.113549.1.1.11")]       // RSA PKCS#1 v1.5 with SHA-256
        [InlineData("1.2.840.113549.1.1.10")]       // RSASSA-PSS, SHA-256
        [InlineData("1.2.840.10045.4.3.2")]         // ECDSA with SHA-256
        [InlineData("1.2.804.2.1.1.1.1.3.1.1")]     // DSTU 4145 with GOST 34.311
        public void SignatureVerifiersAcceptTheRightSignatureOnly(string sgOid)
        {
            // prm stays null except for PSS.
            byte[] data = Key(100), spki, sig, prm = null;
            if (sgOid.StartsWith("1.2.840.113549"))
            {
                RSA rsa = RSA.Create(2048);
                spki = rsa.ExportSubjectPublicKeyInfo();
                bool pss = sgOid.EndsWith("10");
                sig = rsa.SignData(data, HashAlgorithmName.SHA256, pss ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1);
                // PSS is the only case that passes signature parameters to the verifier.
                if (pss) prm = Convert.FromHexString("3034A00F300D06096086480165030402010500A11C301A06092A864886F70D010108300D06096086480165030402010500A203020120");
            }
            else if (sgOid.StartsWith("1.2.840.10045"))
            {
                ECDsa ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                spki = ec.ExportSubjectPublicKeyInfo();
                sig = ec.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            }
            else
            {
                spki = TestPki.DstuKey(out ECPrivateKeyParameters priv);
                sig = Sign(priv, data);
            }
            Certificate cert = new Certificate(TestPki.MakeUser(spki, new byte[] { 7 }).RawData);
            // The first pass must verify. Then one bit five bytes from the end is flipped, and the
            // second pass, with a fresh verifier, must fail.
            for (int bad = 0; bad < 2; bad++)
            {
                MessageVerifierAlg v = Algs.getVerifierAlg("2.16.840.1.101.3.4.2.1", null, sgOid, prm, cert);
                // The data goes in as 40 and then 60 bytes, to exercise split updates.
                v.update(data, 0, 40);
                v.update(data, 40, data.Length - 40);
                Assert.Equal(bad == 0, v.verify(sig));
                sig[sig.Length - 5] ^= 1;
            }
        }

        [Theory]
        [InlineData("1.2.804.2.1.1.1.1.3.4", "06 0B 2A86240201010101010105")]     // GOST 28147 wrap
        [InlineData("1.2.804.2.1.1.1.1.3.7", "06 0C 2A862402010101010103 0A02")]    // Kalyna-256 KW
        [InlineData("1.3.133.16.840.63.0.2", "06 0B 2A864886F70D0109100306")]       // CMS 3DES wrap, ECDH with the SHA-1 KDF
        public void SymmetricKeyWrapRoundTripsAndRefusesAnotherSecret(string kdfOid, string eid)
        {
            // Wraps the given bytes in a DER SEQUENCE with a one-byte length, which works because
            // each content here is shorter than 128 bytes.
            byte[] oid = Convert.FromHexString(eid.Replace(" ", "")), prm = new byte[oid.Length + 2];
            prm[0] = 0x30;
            prm[1] = (byte)oid.Length;
            oid.CopyTo(prm, 2);
            // The fourth and fifth arguments are the same in every call; only the third changes,
            // in the last assert.
            byte[] wrapped = Algs.getSymmetricWrappingAlg(kdfOid, prm, Key(32), Key(64, 5), 0).wrap(Key(32, 9));
            Assert.Equal(Key(32, 9), Algs.getSymmetricWrappingAlg(kdfOid, prm, Key(32), Key(64, 5), 0).unwrap(wrapped));
            // With a different third argument, unwrap returns null rather than throwing.
            Assert.Null(Algs.getSymmetricWrappingAlg(kdfOid, prm, Key(32, 2), Key(64, 5), 0).unwrap(wrapped));
        }
    }
}
