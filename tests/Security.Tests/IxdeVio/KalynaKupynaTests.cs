/*
 * Checks Dstu7624 and Dstu7564 against fixed expected hex values. Dstu7624 is tested in ECB at
 * several block and key sizes, in CTR, CFB and OFB, in padded CBC, and for MAC and key wrap;
 * Dstu7564 for its hash and HMAC. Every input is built by Seq, and every result is compared as an
 * uppercase hex string from Hex, so a mismatch shows both values. Each cipher test also runs the
 * inverse operation and requires the original bytes back. The MAC and key wrap tests require a
 * changed byte to be refused. Seq and Hex are internal so Gost28147Tests can share them.
 */
using System;
using IxdeVio;
using Xunit;

namespace Security.Tests.IxdeVio
{
    // Kalyna (DSTU 7624:2014) and Kupyna (DSTU 7564:2014) against the standards' worked examples
    public class KalynaKupynaTests
    {
        internal static byte[] Seq(int first, int count)
        {
            byte[] b = new byte[count];
            // Bytes wrap modulo 256, so Seq(0xFE, 3) gives FE FF 00.
            for (int i = 0; i < count; i++)
                b[i] = (byte)(first + i);
            return b;
        }

        internal static string Hex(byte[] b, int ofs = 0, int len = -1)
        {
            // A negative len means "to the end", so Hex(b, 4) on 8 bytes prints bytes 4 to 7.
            return Convert.ToHexString(b, ofs, len < 0 ? b.Length - ofs : len);
        }

        [Theory]
        [InlineData(128, 128, 0x10, "81BF1C7D779BAC20E1C9EA39B4D2AD06")]
        [InlineData(128, 256, 0x20, "58EC3E091000158A1148F7166F334F14")]
        [InlineData(256, 256, 0x20, "F66E3D570EC92135AEDAE323DCBD2A8CA03963EC206A0D5A88385C24617FD92C")]
        [InlineData(512, 512, 0x40, "4A26E31B811C356AA61DD6CA0596231A67BA8354AA47F3A13E1DEEC320EB56B895D0F417175BAB662FD6F134BB15C86CCB906A26856EFEB7C5BC6472940DD9D9")]
        public void EcbEncryptsAndDecryptsTheStandardBlock(int blockBits, int keyBits, int firstPlain, string expected)
        {
            // The key is 00, 01, … of keyBits / 8 bytes. For the (128, 256) case, that gives a
            // 32-byte key and a 16-byte block 20..2F.
            Dstu7624 c = new Dstu7624(blockBits, keyBits, Seq(0, keyBits / 8));
            byte[] buf = Seq(firstPlain, blockBits / 8);
            c.EncryptECB(buf, 0, buf.Length);
            Assert.Equal(expected, Hex(buf));
            c.DecryptECB(buf, 0, buf.Length);
            Assert.Equal(Hex(Seq(firstPlain, blockBits / 8)), Hex(buf));
            Assert.Equal(blockBits / 8, c.GetBlockSize());
        }

        [Theory]
        [InlineData("CTR", 41, "A90A6B9780ABDFDFF64D14F5439E88F266DC50EDD341528DD5E698E2F000CE21F872DAF9FE1811844A")]
        [InlineData("CFB", 48, "A19E3E5E53BE8A07C9E0C01298FF83291F8EE6212110BE3FA5C72C88A082520B265570FE28680719D9B4465E169BC37A")]
        [InlineData("OFB", 48, "A19E3E5E53BE8A07C9E0C01298FF832953205C661BD85A51F3A94113BC785CAB634B36E89A8FDD16A12E4467F5CC5A26")]
        public void StreamModesMatchTheStandard(string mode, int len, string expected)
        {
            byte[] buf = Seq(0x20, len);
            Dstu7624 c = new Dstu7624(128, 128, Seq(0, 16));
            c.SetIV(Seq(0x10, 16), 0);
            // CTR takes 41 bytes, which leaves a partial final block; CFB and OFB take 48 bytes,
            // three whole blocks.
            if (mode == "CTR") c.EncryptCTR(buf, 0, len);
            else if (mode == "CFB") c.EncryptCFB(buf, 0, len);
            else c.EncryptOFB(buf, 0, len);
            Assert.Equal(expected, Hex(buf));

            // The IV is set again because encryption advanced it.
            c.SetIV(Seq(0x10, 16), 0);
            if (mode == "CTR") c.DecryptCTR(buf, 0, len);
            else if (mode == "CFB") c.DecryptCFB(buf, 0, len);
            else c.DecryptOFB(buf, 0, len);
            Assert.Equal(Hex(Seq(0x20, len)), Hex(buf));
        }

        [Fact]
        public void CbcWithPaddingMatchesTheStandardAndUnpads()
        {
            Dstu7624 c = new Dstu7624(128, 128, Seq(0, 16));
            c.SetIV(Seq(0x10, 16), 0);
            byte[] enc = new byte[48];
            // 41 input bytes come out as 48, three 16-byte blocks, the size of enc.
            c.EncryptCBCPAD(Seq(0x20, 41), 0, 41, enc, 0, true);
            Assert.Equal("A73625D7BE994E85469A9FAABCEDAAB6DBC5F65DD77BB35E06BD7D1D8EAFC86261DF4B314B80436F5434E0EFA80BE0ED", Hex(enc));

            c.SetIV(Seq(0x10, 16), 0);
            byte[] dec = new byte[48];
            Assert.True(c.DecryptCBCPAD(enc, 0, 48, dec, 0, true));
            // GetUnpaddedCount reports the data length without padding, 41 of the 48 bytes.
            Assert.Equal(41, c.GetUnpaddedCount());
            Assert.Equal(Hex(Seq(0x20, 41)), Hex(dec, 0, 41));
        }

        [Fact]
        public void MacMatchesTheStandardAndAWrongMacIsRefused()
        {
            Dstu7624 c = new Dstu7624(128, 128, Seq(0, 16));
            c.UpdateMAC(Seq(0x20, 48), 0, 48);
            byte[] mac = new byte[16];
            // Called with 128 and a 16-byte buffer.
            c.GetMAC(mac, 0, 128);
            Assert.Equal("123B4EAB8E63ECF3E645A99C1115E241", Hex(mac));

            // SetIV(null, 0) comes before each new MAC run over the same 48 bytes, and the check
            // must then match the stored MAC.
            c.SetIV(null, 0);
            c.UpdateMAC(Seq(0x20, 48), 0, 48);
            Assert.True(c.CheckMAC(mac, 0, 128));

            mac[5] ^= 1;
            c.SetIV(null, 0);
            c.UpdateMAC(Seq(0x20, 48), 0, 48);
            Assert.False(c.CheckMAC(mac, 0, 128));
        }

        [Fact]
        public void KeyWrapMatchesTheStandardAndATamperedWrapIsRefused()
        {
            Dstu7624 c = new Dstu7624(128, 128, Seq(0, 16));
            // 32 key bytes wrap to 48 bytes of output.
            byte[] wrapped = c.EncryptKW(Seq(0x10, 32), 0, 32, 2);
            Assert.Equal("20B07FB36283D8C318D61651C94A129B141FAC81C18034AAF0426B381272CA426A4EFBF60D40BA3EFB8D479379E46DED", Hex(wrapped));

            byte[] buf = (byte[])wrapped.Clone();
            // Unwrapping runs in place on a new object with the same key and returns the key
            // length; a changed byte makes it return -1 instead.
            int len = new Dstu7624(128, 128, Seq(0, 16)).DecryptKW(buf, 0, buf.Length, 2);
            Assert.Equal(32, len);
            Assert.Equal(Hex(Seq(0x10, 32)), Hex(buf, 0, 32));

            buf = (byte[])wrapped.Clone();
            buf[20] ^= 0x80;
            Assert.Equal(-1, new Dstu7624(128, 128, Seq(0, 16)).DecryptKW(buf, 0, buf.Length, 2));
        }

        [Theory]
        [InlineData(256, "08F4EE6F1BE6903B324C4E27990CB24EF69DD58DBE84813EE0A52F6631239875")]
        [InlineData(512, "3813E2109118CDFB5A6D5E72F7208DCCC80A2DFB3AFDFB02F46992B5EDBE536B3560DD1D7E29C6F53978AF58B444E37BA685C0DD910533BA5D78EFFFC13DE62A")]
        public void KupynaHashesTheStandardMessage(int bits, string expected)
        {
            Dstu7564 h = new Dstu7564(bits);
            // A single update over bytes 00..3F.
            h.update(Seq(0, 64), 0, 64);
            Assert.Equal(expected, Hex(h.finalDigest()));
        }

        [Fact]
        public void KupynaMacMatchesTheStandard()
        {
            Dstu7564 h = new Dstu7564(256);
            // The HMAC key is 00..1F, 32 bytes, read from offset 0.
            h.initHMAC(Seq(0, 32), 0);
            h.update(Seq(0, 64), 0, 64);
            Assert.Equal("E300069CDD1F11A64DA2BF484E5B54B2EB6DB4064C1FC9F83FB5F06D7E5E0340", Hex(h.finalHMAC()));
        }
    }
}
