/*
 * Compares the program's GOST 28147-89 cipher and GOST 34.311 hash with BouncyCastle and with the
 * standard's hash examples. Each cipher test runs with both S-box layouts, built by Cipher from
 * the packed DKE or from the 64-byte vector. Bc and BcMac drive BouncyCastle's engine with the
 * nibble form of the same S-box. ECB, counter and feedback gamma, MAC and key wrap output are all
 * checked against them. Seq and Hex come from KalynaKupynaTests through the static using.
 */
using System;
using System.Text;
using IxdeVio;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;
using static Security.Tests.IxdeVio.KalynaKupynaTests;

namespace Security.Tests.IxdeVio
{
    // GOST 28147-89 and GOST 34.311-95 (GOST R 34.11-94); BouncyCastle serves as the reference cipher
    public class Gost28147Tests
    {
        // DKE No.1 as the standard prints it: one nibble per digit, K1 first (the BOF layout packs two a byte)
        const string Dke = "A9D6EB45F13C708280C4967B231F5EADF658EBA4C037291D38D96BF025CA4E17F8E9720DC615B43A28975F0BC1DEA36438B564EA2C179FD0123E6DB8FAC57904";
        // the same S-box as ZS2Slot and DatSlot give it (reversed 64-byte layout)
        const string DkeVec = "400D9F7957C1ACF28ABED466E53B28134A6334ABE5D116CCBD00F257799E882F7D11E942A7C3502C04FABB6E98D5863FD2A8E057FC13312FB5746B9E46CD098A";

        static byte[] Nibbles(string s)
        {
            // Each hex digit becomes its own byte, so "5C" gives 0x05, 0x0C, the unpacked form
            // that ParametersWithSBox takes.
            byte[] r = new byte[s.Length];
            for (int i = 0; i < s.Length; i++)
                r[i] = Convert.ToByte(s.Substring(i, 1), 16);
            return r;
        }

        static Gost28147 Cipher(bool bof, byte[] key)
        {
            // true goes with the packed DKE and false with the getVector result; the tests expect
            // the same output from both.
            return bof ? new Gost28147(Convert.FromHexString(Dke), key, true) : new Gost28147(Gost28147.getVector(DkeVec), key, false);
        }

        // runs a BouncyCastle mode over data padded to whole blocks; returns the first data.Length bytes
        static byte[] Bc(IBlockCipher c, bool enc, byte[] key, byte[] iv, byte[] data)
        {
            ICipherParameters p = new ParametersWithSBox(new KeyParameter(key), Nibbles(Dke));
            c.Init(enc, iv == null ? p : new ParametersWithIV(p, iv));
            // Rounds the length up to a multiple of 8, so 21 becomes 24; the extra bytes are
            // processed and then cut off.
            byte[] buf = new byte[(data.Length + 7) & ~7];
            Array.Copy(data, buf, data.Length);
            for (int i = 0; i < buf.Length; i += 8)
                c.ProcessBlock(buf, i, buf, i);
            return buf.AsSpan(0, data.Length).ToArray();
        }

        static byte[] BcMac(byte[] key, byte[] data)
        {
            Gost28147Mac m = new Gost28147Mac();
            m.Init(new ParametersWithSBox(new KeyParameter(key), Nibbles(Dke)));
            m.BlockUpdate(data, 0, data.Length);
            // BouncyCastle yields a 4-byte MAC, so the tests compare only the first 4 bytes of the
            // 8-byte MAC.
            byte[] r = new byte[4];
            m.DoFinal(r, 0);
            return r;
        }

        [Theory]
        [InlineData(false, "", "CE85B99CC46752FFFEE35CAB9A7B0278ABB4C2D2055CFF685AF4912C49490F8D")]
        [InlineData(false, "This is message, length=32 bytes", "B1C466D37519B82E8319819FF32595E047A28CB6F83EFF1C6916A815A637FFFA")]
        [InlineData(true, "Suppose the original message has length = 50 bytes", "471ABA57A60A770D3A76130635C1FBEA4EF14DE51F78B4AE57DD893B62F55208")]
        public void Gost34311HashesTheStandardExamples(bool bof, string msg, string expected)
        {
            // the GOST R 34.11-94 test S-box: the class default, or packed (BOF) as MessageDigestGost34311 passes it
            byte[] s = Gost28147Engine.GetSBox("D-TEST"), packed = new byte[64];
            for (int i = 0; i < 64; i++)
                packed[i] = (byte)(s[2 * i] << 4 | s[2 * i + 1]);
            Gost34311 h = bof ? new Gost34311(packed, null, true) : new Gost34311();
            byte[] m = Encoding.ASCII.GetBytes(msg);
            // Splits the message at a third of its length, so a 32-byte message goes in as 10 + 22
            // and an empty one as 0 + 0.
            h.Hash(m, 0, m.Length / 3);
            h.Hash(m, m.Length / 3, m.Length - m.Length / 3);
            Assert.Equal(expected, Hex(h.HashEnd()));
            // A one-shot Hash after HashEnd must give the same digest, which requires HashEnd to
            // leave the object ready for a new message.
            h.Hash(m, m.Length);
            Assert.Equal(expected, Hex(h.HashEnd()));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ModesAndMacMatchTheReference(bool bof)
        {
            // 21 bytes is not a multiple of 8, so the last gamma block is partial.
            byte[] key = Seq(0x31, 32), iv = Seq(0xA0, 8), plain = Seq(0x10, 21);
            Gost28147 g = Cipher(bof, key);

            byte[] ecb = Seq(0x10, 16);
            // ECB runs on two whole 8-byte blocks and is then decrypted back in place.
            g.M1Enc(ecb, 0, 16);
            Assert.Equal(Hex(Bc(new Gost28147Engine(), true, key, null, Seq(0x10, 16))), Hex(ecb));
            g.M1Dec(ecb, 0, 16);
            Assert.Equal(Hex(Seq(0x10, 16)), Hex(ecb));

            // counter and feedback gamma, fed in pieces that split blocks
            foreach (string mode in new[] { "M2", "M3" })
            {
                byte[] buf = (byte[])plain.Clone();
                g.SetSync(iv);
                // Pieces start at offsets 0, 5, 10, 15 and 20, the last only 1 byte long, so calls
                // cross the 8-byte block edges.
                for (int ofs = 0; ofs < buf.Length; ofs += 5)
                    if (mode == "M2") g.M2Enc(buf, ofs, Math.Min(5, buf.Length - ofs));
                    else g.M3Enc(buf, ofs, Math.Min(5, buf.Length - ofs));
                // M2 is compared with GOFB and M3 with 64-bit CFB.
                IBlockCipher bc = mode == "M2" ? new GOfbBlockCipher(new Gost28147Engine()) : new CfbBlockCipher(new Gost28147Engine(), 64);
                Assert.Equal(Hex(Bc(bc, true, key, iv, plain)), Hex(buf));
                // SetSync is called again before decrypting because encryption has moved the gamma
                // state on.
                g.SetSync(iv);
                if (mode == "M2") g.M2Dec(buf, 0, buf.Length);
                else g.M3Dec(buf, 0, buf.Length);
                Assert.Equal(Hex(plain), Hex(buf));
            }

            // MAC in two updates, as MacingGost28147 feeds it; then reset by ClearSync
            byte[] mac = new byte[8];
            // ClearSync before the MAC keeps earlier mode state out of it.
            g.ClearSync();
            g.MAC(plain, 0, 11);
            g.MAC(plain, 11, 10);
            g.GetMAC8(mac, 0);
            // The updates cover 11 + 10 = 21 bytes, the whole of plain, and the split at 11 is not
            // on a block edge.
            Assert.Equal(Hex(BcMac(key, plain)), Hex(mac, 0, 4));
            g.ClearSync();
            g.MAC(plain, plain.Length);
            // After ClearSync and a one-shot MAC over the same data, both the 8-byte and the
            // 4-byte checks must pass.
            Assert.True(g.CheckMAC8(mac, 0));
            Assert.True(g.CheckMAC4(mac, 0));
            mac[3] ^= 1;
            Assert.False(g.CheckMAC4(mac, 0));
        }

        [Fact]
        public void WrapKeyFollowsTheSchemeAndUnwrapRefusesATamperedWrap()
        {
            byte[] kek = Seq(0x40, 32), iv = Seq(0x90, 8), key = Seq(0x01, 32);
            byte[] wrapped = Cipher(true, kek).WrapKey(iv, key, 0, 32);

            // MAC of the key, CFB under iv, iv prepended, reversed, CFB under the RFC 3217 IV
            byte[] t = new byte[44];
            Array.Copy(iv, t, 8);
            Array.Copy(key, 0, t, 8, 32);
            Array.Copy(BcMac(kek, key), 0, t, 40, 4);
            // Only the key and MAC, bytes 8 to 43, are encrypted under iv; the iv stays in clear
            // at the front.
            Array.Copy(Bc(new CfbBlockCipher(new Gost28147Engine(), 64), true, kek, iv, t.AsSpan(8).ToArray()), 0, t, 8, 36);
            Array.Reverse(t);
            // All 44 bytes are encrypted again under the fixed IV; Bc pads them to 48 and trims
            // the result back to 44.
            t = Bc(new CfbBlockCipher(new Gost28147Engine(), 64), true, kek, Convert.FromHexString("4ADDA22C79E82105"), t);
            Assert.Equal(Hex(t), Hex(wrapped));

            // Unwrapping uses the other S-box layout from wrapping, so the two layouts must agree.
            Assert.Equal(Hex(key), Hex(Cipher(false, kek).UnwrapKey(wrapped, 0, 44)));
            // Flipping the top bit of the first, a middle or the last byte must each make
            // UnwrapKey return null.
            foreach (int pos in new[] { 0, 20, 43 })
            {
                byte[] bad = (byte[])wrapped.Clone();
                bad[pos] ^= 0x80;
                Assert.Null(Cipher(true, kek).UnwrapKey(bad, 0, 44));
            }
        }
    }
}
