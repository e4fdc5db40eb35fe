/*
 * Round-trips CMS enveloped data between several recipients of mixed key kinds and checks that an
 * outsider's key is refused. Attached content goes in through update. Detached content is pushed
 * through the content encryptor by Stream, which imitates the pages' chunked loop. The parsed
 * envelope is searched for each recipient by certificate identifier and decrypted with that
 * recipient's stored key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BridaVia;
using BridaVia.Algorithms;
using BridaVia.PrivateKeys;
using Security.Tests.KeyStores;
using Xunit;

namespace Security.Tests.Cms
{
    // EncryptPage (attached .p7e, or .p7e header plus .enc stream) and DecryptPage / KeyManager.DecryptAttachedData, DecryptDetachedData
    public class EnvelopeTests
    {
        /// <summary>
        /// Chunk must stay a multiple of 16: only then does the last read alone leave a partial
        /// block, which the final call takes.
        /// </summary>
        const int Chunk = 48; // the pages' buffer, small here so that the stream takes several reads
        static readonly byte[] Doc = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("Зашифрований документ. ", 5)));
        // KeyManager.fullGostEncryptionParams: IV and the DKE S-box
        static readonly byte[] GostParams = Convert.FromHexString("304C0408414243444546474804" + "40A9D6EB45F13C708280C4967B231F5EADF658EBA4C037291D38D96BF025CA4E17"
            + "F8E9720DC615B43A28975F0BC1DEA36438B564EA2C179FD0123E6DB8FAC57904");

        // the pages' loop: whole blocks through encrypt/decrypt, the rest of the last read through the final call
        static byte[] Stream(ContentEncryptionAlg alg, byte[] input, bool enc)
        {
            var outp = new MemoryStream();
            byte[] buff = new byte[Chunk];
            int read = 0, mod = 0, len;
            // For the 215-byte Doc, four reads of 48 bytes go through whole. The last read of 23
            // bytes splits into 16 for encrypt and 7 left at buff[16..23] for the final call, and
            // pos then reaches 215. Empty input skips the loop, and the final call gets zero
            // bytes.
            for (int pos = 0; pos < input.Length; pos += read + mod)
            {
                read = Math.Min(Chunk, input.Length - pos);
                Array.Copy(input, pos, buff, 0, read);
                mod = read % 16;
                read -= mod;
                if (enc) alg.encrypt(buff, 0, read, out len); else alg.decrypt(buff, 0, read, out len);
                outp.Write(buff, 0, len);
            }
            if (enc) alg.encryptFinal(buff, read, mod, out len); else alg.decryptFinal(buff, read, mod, out len);
            // The final output is read from offset read, the same place the final call was given.
            outp.Write(buff, read, len);
            return outp.ToArray();
        }

        [Theory]
        [InlineData("DSTU DSTU", true, "1.2.804.2.1.1.1.1.1.1.3")]   // DSTU key agreement, GOST 28147
        [InlineData("DSTU DSTU", false, "1.2.804.2.1.1.1.1.1.1.3")]
        [InlineData("RSA ECDSA DSTU", false, "2.16.840.1.101.3.4.1.42")] // RSA key transport, ECDH, AES
        public void EachRecipientFindsItselfAndDecryptsAnOutsiderCannot(string kinds, bool attached, string contentOid)
        {
            var keys = new List<PrivateKey>();
            var certs = new List<Certificate>();
            CmsEnveloped env = new CmsEnveloped(attached);
            foreach (string kind in kinds.Split(' '))
            {
                // Serials 1, 2 and 3 by position, and 9 for the outsider, keep every certificate's
                // identifier distinct.
                keys.Add(CmsKeys.Make(kind, out Certificate c, (byte)(keys.Count + 1), true));
                certs.Add(c);
                env.addRecipient(c.getEncoded(), KeyEncryptionAlg.ECDHE256GOST3411);
            }
            // The content is fed in two parts split after byte 7, in the middle of a two-byte
            // Cyrillic letter, so update must join raw bytes.
            if (attached) { env.update(Doc, 0, 7); env.update(Doc, 7, Doc.Length - 7); }
            // The DKE parameters go only with the GOST cipher, whose OID starts with 1.2.804; AES
            // gets null.
            env.setContentEncryptionAlg(contentOid, contentOid.StartsWith("1.2.804") ? GostParams : null);
            byte[] p7e = env.getEncoded(KeyFiles.Algs);
            byte[] enc = attached ? null : Stream(env.newContentEncryptor(), Doc, true);

            CmsEnveloped got = new CmsEnveloped(p7e);
            Assert.Equal(attached, got.isContentAttached());
            var ids = Enumerable.Range(0, got.getRecipientCount()).Select(i => got.getRecipient(i).getRecipientIdentifier()).ToList();
            for (int k = 0; k < certs.Count; k++)
            {
                int ind = ids.FindIndex(x => certs[k].isMyIdentifier(x));
                // The recipient found for the k-th certificate must be the k-th one added, so
                // getRecipient keeps addRecipient's order.
                Assert.Equal(k, ind);
                byte[] plain = attached ? got.decrypt(ind, keys[k], KeyFiles.Algs) : Stream(got.newContentDecryptor(ind, keys[k], KeyFiles.Algs), enc, false);
                Assert.Equal(Doc, plain);
            }

            // someone else's key of the same kind: not among the recipients, and refused when tried anyway
            PrivateKey other = CmsKeys.Make(kinds.Split(' ')[0], out Certificate oc, 9, true);
            Assert.DoesNotContain(ids, x => oc.isMyIdentifier(x));
            Assert.ThrowsAny<Exception>(() => got.newContentDecryptor(0, other, KeyFiles.Algs));
        }
    }
}
