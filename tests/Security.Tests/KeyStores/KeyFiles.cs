using System;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using BridaVia;
using BridaVia.Algorithms;
using BridaVia.PrivateKeys;
using IxdeVio;

namespace Security.Tests.KeyStores
{
    // key files, keys and certificates the tests make; ZS2 and DAT files are laid out as their readers parse them
    internal static class KeyFiles
    {
        /// <summary>
        /// One algorithm factory is shared by every key store test, so keys made here open in the
        /// stores under test.
        /// </summary>
        internal static readonly CryptoAlgorithmFactory Algs = new InternationalAlgFactory();
        internal const string Dstu = "1.2.804.2.1.1.1.1.3.1.1";
        /// <summary>
        /// Zs2 and Dat use this same vector both for the MAC and for the encryption.
        /// </summary>
        const string Dke = "400D9F7957C1ACF28ABED466E53B28134A6334ABE5D116CCBD00F257799E882F7D11E942A7C3502C04FABB6E98D5863FD2A8E057FC13312FB5746B9E46CD098A";
        /// <summary>
        /// There is one temporary root per test run. Every file the tests write goes under it, and
        /// it is deleted at process exit.
        /// </summary>
        static readonly string Root = Directory.CreateTempSubdirectory("keystores-").FullName;
        /// <summary>
        /// Static fields initialise in textual order, so CaKey must stay above Ca, which signs its
        /// own request with it.
        /// </summary>
        static readonly PrivateKey CaKey = DstuKey();
        internal static readonly Certificate Ca = new Certificate(Request(CaKey, "Тестовий ЦСК").getEncodedAsCert());

        static KeyFiles()
        {
            // Files stay until the process ends, so a test can reopen what it wrote. The delete is
            // recursive over the whole root.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(Root, true);
        }

        internal static string Folder()
        {
            // Each call gives a new, empty folder. A certificate search over a folder then sees
            // only that test's files.
            return Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
        }

        internal static string Write(byte[] data, string name, string folder = null)
        {
            // Without a folder, the file gets a folder of its own.
            string file = Path.Combine(folder ?? Folder(), name);
            File.WriteAllBytes(file, data);
            return file;
        }

        internal static PrivateKey DstuKey()
        {
            return Algs.getSignerAlg(null, Dstu, 257, null);
        }

        // the key identifier Ukrainian CAs put in certificates: GOST 34.311 of the public key bits
        internal static byte[] KeyId(PrivateKey key)
        {
            key.digestUpdate(Ddec.TryGetElementBuf(key.getPublicKeyInfo(), "SsG"));
            return key.digestGet();
        }

        // a request as the program makes it: subject, key usage, subject key identifier
        internal static Pkcs10Request Request(PrivateKey key, string cn, byte ku = 0x06)
        {
            Pkcs10Request r = new Pkcs10Request(key);
            r.addSubjectName("CN", cn);
            // The serialNumber value is DER: tag 0x13 (PrintableString), then length 10, the
            // number of ASCII digits that follow.
            r.addSubjectComponent("2.5.4.5", new byte[] { 0x13, 10 }.Concat(Encoding.ASCII.GetBytes("2468620942")).ToArray());
            r.addExtensionKu(ku);
            r.addExtensionSubjectKeyId();
            return r;
        }

        // a certificate for the key issued by the test CA
        internal static Certificate Issue(PrivateKey key, byte ku)
        {
            return new Certificate(Request(key, "Петренко Іван Олегович", ku).getEncodedAsIssued(365, CaKey, Ca));
        }

        static byte[] Der(Action<AsnWriter> write)
        {
            var w = new AsnWriter(AsnEncodingRules.DER);
            write(w);
            return w.Encode();
        }

        internal static byte[] OctetString(byte[] b)
        {
            return Der(w => w.WriteOctetString(b));
        }

        internal static byte[] IssuerAndSerial(Certificate cert)
        {
            // This is a CMS IssuerAndSerialNumber SEQUENCE. getPrivateKey accepts it to pick the
            // key of that certificate.
            return Der(w => { using (w.PushSequence()) { w.WriteEncodedValue(cert.getIssuerDN()); w.WriteEncodedValue(cert.getSerial()); } });
        }

        static byte[] Length(byte[] b)
        {
            // The length is 32 bits, followed by the bytes. For example, 3 bytes AB CD EF become
            // 03 00 00 00 AB CD EF on a little-endian machine.
            return BitConverter.GetBytes(b.Length).Concat(b).ToArray();
        }

        // ZS2: "QL", then length-prefixed (32-bit little-endian) the protected key, the key identifier as hex text and a subject text.
        // The key is either PBES2-encrypted PKCS#8, or an 8-byte GOST 28147 MAC and SEQUENCE { 0, algorithm, OCTET STRING { INTEGER d } }
        // in CFB mode under the 6-fold GOST 34.311 hash of the password (the first hash gives the IV).
        internal static byte[] Zs2(PrivateKey key, string password, bool pbes2)
        {
            byte[] p8 = key.getEncoded(), prot;
            if (pbes2)
            {
                PasswordBasedAlg pbe = Algs.getPasswordBasedAlg(password, "1.2.840.113549.1.5.13", new byte[] { 9, 8, 7, 6, 5, 4, 3, 2 }, 1000,
                    "1.2.804.2.1.1.1.1.1.2", "1.2.804.2.1.1.1.1.1.1.3");
                // 32 spare bytes leave room for the cipher's padding. Only the n bytes that
                // encryptFinal reports are written out.
                byte[] c = new byte[p8.Length + 32];
                int n = pbe.getEncryptor().encryptFinal(p8, 0, p8.Length, c, 0);
                prot = Der(w =>
                {
                    using (w.PushSequence())
                    {
                        using (w.PushSequence()) { w.WriteObjectIdentifier(pbe.getOid()); w.WriteEncodedValue(pbe.getParams()); }
                        w.WriteOctetString(c.AsSpan(0, n));
                    }
                });
            }
            else
            {
                byte[] d = Ddec.TryGetElementBuf(p8, "SisQ");
                byte[] body = Der(w =>
                {
                    using (w.PushSequence())
                    {
                        w.WriteInteger(0);
                        w.WriteEncodedValue(Ddec.TryGetElementBuf(p8, "Sis"));
                        // d is read as an unsigned little-endian number, so the INTEGER carries
                        // its value in DER's big-endian order.
                        w.WriteOctetString(Der(v => v.WriteInteger(new BigInteger(d, true, false))));
                    }
                });
                // Eight zero bytes hold the place of the MAC that GetMAC8 fills in below.
                prot = new byte[8].Concat(body).ToArray();
                MessageDigestAlg h = Algs.getDigestAlg("1.2.804.2.1.1.1.1.2.1", null, null);
                h.update(Encoding.UTF8.GetBytes(password));
                // The first hash gives both the IV (its first 8 bytes) and the start of the key.
                // Five more rounds make six hashes in all.
                byte[] k = h.getDigest(), iv = k.Take(8).ToArray();
                for (int i = 0; i < 5; i++) { h.update(k); k = h.getDigest(); }
                Gost28147 g = new Gost28147(Gost28147.getVector(Dke), k, false);
                // The MAC covers the body only, from offset 8, and is taken before encryption. The
                // CFB pass then encrypts the MAC together with the body.
                g.MAC(prot, 8, prot.Length - 8);
                g.GetMAC8(prot, 0);
                // The CFB pass gets its own cipher object, synchronised with iv.
                g = new Gost28147(Gost28147.getVector(Dke), k, false);
                g.SetSync(iv);
                g.M3Enc(prot, 0, prot.Length);
            }
            // Convert.ToHexString yields upper-case hex, so the identifier is stored as upper-case
            // ASCII text.
            byte[] kid = Encoding.ASCII.GetBytes(Convert.ToHexString(KeyId(key)));
            return new byte[] { 0x51, 0x4C }.Concat(Length(prot)).Concat(Length(kid)).Concat(Length(Encoding.ASCII.GetBytes("CN=Петренко"))).ToArray();
        }

        static void Attribute(AsnWriter w, string oid, byte[] value)
        {
            using (w.PushSequence())
            {
                w.WriteObjectIdentifier("1.3.6.1.4.1.19398.1.1.2." + oid);
                // Each attribute value sits inside a SET OF, as PKCS#8 attributes do.
                using (w.PushSetOf()) w.WriteEncodedValue(value);
            }
        }

        // Key-6.dat: SEQUENCE { { OID 1.3.6.1.4.1.19398.1.1.1.2, { OCTET STRING MAC, OCTET STRING tail } }, OCTET STRING data }; the container
        // PKCS#8-like { 0, algorithm, OCTET STRING d, [0] attributes: key identifier (2.1), second key's parameters (2.2),
        // its d bit-reversed (2.3) and identifier (2.5) }, padded to whole blocks, GOST 28147 ECB under the 10000-fold
        // GOST 34.311 hash of the password, its 4-byte MAC over the unpadded container; the tail is the padding's cipher text.
        // Key-11.dat: 1, flags of the first and second key at 4 and 8, the key identifiers at 16 and 48.
        internal static byte[] Dat(PrivateKey sign, PrivateKey enc, string password, out byte[] key11)
        {
            byte[] p8 = sign.getEncoded();
            byte[] body = Der(w =>
            {
                using (w.PushSequence())
                {
                    w.WriteInteger(0);
                    w.WriteEncodedValue(Ddec.TryGetElementBuf(p8, "Sis"));
                    w.WriteOctetString(Ddec.TryGetElementBuf(p8, "SisQ"));
                    using (w.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 0)))
                    {
                        Attribute(w, "1", Der(v => v.WriteOctetString(KeyId(sign))));
                        if (enc != null)
                        {
                            byte[] q8 = enc.getEncoded();
                            Attribute(w, "2", Ddec.TryGetElementBuf(q8, "SiSdx"));
                            // Attribute 2.3 holds the second key's d with the bits of every byte
                            // reversed, written as a BIT STRING.
                            Attribute(w, "3", Der(v => v.WriteBitString(Ddec.TryGetElementBuf(q8, "SisQ")
                                .Select(b => (byte)((b * 0x0202020202UL & 0x010884422010UL) % 1023)).ToArray())));
                            Attribute(w, "5", Der(v => v.WriteOctetString(KeyId(enc))));
                        }
                    }
                }
            });
            // This rounds up to whole 8-byte blocks, for example 115 becomes 120. The extra bytes
            // are zero padding.
            byte[] plain = new byte[(body.Length + 7) & ~7];
            body.CopyTo(plain, 0);
            Gost34311 h = new Gost34311(null, null, true);
            byte[] pw = Encoding.UTF8.GetBytes(password);
            h.Hash(pw, pw.Length);
            byte[] k = h.HashEnd();
            // One hash plus 9999 more rounds makes the 10000-fold hash.
            for (int i = 0; i < 9999; i++) { h.Hash(k, 32); k = h.HashEnd(); }
            Gost28147 g = new Gost28147(Gost28147.getVector(Dke), k, false);
            byte[] mac = new byte[4];
            // The MAC covers only body.Length bytes, not the padding. ECB then encrypts the whole
            // padded buffer.
            g.MAC(plain, 0, body.Length);
            g.GetMAC4(mac, 0);
            g.M1Enc(plain, 0, plain.Length);
            // The identifiers are 32-byte GOST 34.311 digests at 16 and 48, so 48 + 32 = 80 bytes.
            key11 = new byte[80];
            key11[0] = key11[4] = 1;
            KeyId(sign).CopyTo(key11, 16);
            if (enc != null)
            {
                key11[8] = 1;
                KeyId(enc).CopyTo(key11, 48);
            }
            return Der(w =>
            {
                using (w.PushSequence())
                {
                    using (w.PushSequence())
                    {
                        w.WriteObjectIdentifier("1.3.6.1.4.1.19398.1.1.1.2");
                        // The tail is the cipher text of the padding bytes. The cipher text of the
                        // body goes in the outer OCTET STRING below.
                        using (w.PushSequence()) { w.WriteOctetString(mac); w.WriteOctetString(plain.AsSpan(body.Length)); }
                    }
                    w.WriteOctetString(plain.AsSpan(0, body.Length));
                }
            });
        }
    }
}
