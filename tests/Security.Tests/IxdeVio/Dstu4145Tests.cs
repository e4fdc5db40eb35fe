using System;
using System.Security.Cryptography;
using IxdeVio;
using Xunit;

namespace Security.Tests.IxdeVio
{
    // DSTU 4145-2002 signatures and key agreement through Ecc4145, as PrivateKeyDstuPkcs8 and CryptoAlgorithms use it
    public class Dstu4145Tests
    {
        // hands out one fixed number, little-endian as Ecc4145 reads its random bytes
        private class FixedRng : RandomNumberGenerator
        {
            /// <summary>
            /// The number is held little-endian, so every call hands out the same value.
            /// </summary>
            private byte[] v;
            public FixedRng(string hex) { v = Lsb(hex); }
            public override void GetBytes(byte[] data)
            {
                // Clearing first makes a buffer longer than the number read as the same value: the
                // extra high bytes are zero.
                Array.Clear(data);
                Array.Copy(v, data, Math.Min(v.Length, data.Length));
            }
        }

        /// <summary>
        /// Turns a big-endian hex number into the little-endian bytes Ecc4145 uses, e.g. "0102"
        /// gives { 0x02, 0x01 }.
        /// </summary>
        private static byte[] Lsb(string hex)
        {
            byte[] b = Convert.FromHexString(hex);
            Array.Reverse(b);
            return b;
        }

        // the named curve's OID as the key parameters carry it: basis 1 = polynomial, 2 = normal
        private static Ecc4145 StdCurve(int basis, int index)
        {
            Ecc4145 ecc = new Ecc4145(RandomNumberGenerator.Create());
            // 0x0D is the length of the 13 content bytes after it. Basis and index each fill one
            // byte, so they must stay below 128 to be valid DER arcs.
            byte[] oid = { 0x06, 0x0D, 0x2A, 0x86, 0x24, 2, 1, 1, 1, 1, 3, 1, (byte)basis, 2, (byte)index };
            // The second argument is the offset where the OID starts in the buffer.
            Assert.True(ecc.SetStdParamsByEncodedOid(oid, 0));
            return ecc;
        }

        [Fact]
        public void SignsTheStandardsExample()
        {
            // DSTU 4145-2002 Appendix B: m = 163, its own base point, key d and random e
            Ecc4145 ecc = new Ecc4145(new FixedRng("01025E40BD97DB012B7A1D79DE8E12932D247F61C6"));
            // 163 is m; 7, 6 and 3 are the middle exponents of the reduction pentanomial.
            Assert.True(ecc.SetBaseField(163, 7, 6, 3));
            // A = 1, then B as a field element, then the base point order n.
            Assert.True(ecc.SetCurve(1, ecc.getElement("5FF6108462A2DC8210AB403925E638A19C1455D21"),
                new BigInt("400000000000000000002BEC12BE2262D39BCF14D", 16)));
            Assert.True(ecc.SetBasePoint(new EcPoint("72D867F93A93AC27DF9FF01AFFE74885C8C540420",
                "02D6CEA958651D601CAA6BACA8469C4390BC635DA")));
            BigInt d = new BigInt("183F60FDF7951FF47D67193F8D073790C1C9B5A3E", 16);
            EcPoint Q = ecc.CalcPublicKey(d);
            Assert.Equal("57DE7FDE023FF929CB6AC785CE4B79CF64ABDC2DA", ecc.ToString(Q.x));
            Assert.Equal("3E85444324BCF06AD85ABF6AD7B5F34770532B9AA", ecc.ToString(Q.y));

            // the standard writes the hash H and r, s as numbers; Ecc4145 takes and gives them little-endian
            byte[] hash = Lsb("09C9C44277910C9AAEE486883A2EB95B7180166DDF73532EEB76EDAEF52247FF");
            // Sign returns r then s, each 21 bytes little-endian for m = 163, so 42 bytes in all.
            byte[] sig = ecc.Sign(d, hash);
            Assert.Equal(Convert.ToHexString(Lsb("0274EA2C0CAA014A0D80A424F59ADE7A93068D08A7"))
                + Convert.ToHexString(Lsb("02100D86957331832B8E8C230F5BD6A332B3615ACA")), Convert.ToHexString(sig));
            Assert.True(ecc.Check(Q, hash, sig));
        }

        [Theory]
        [InlineData(1, 0)]  // m = 163, pentanomial
        [InlineData(1, 1)]  // m = 167, trinomial
        [InlineData(2, 0)]  // m = 173, optimal normal basis
        public void SignatureVerifiesAndFailsOnAChangedHash(int basis, int index)
        {
            Ecc4145 ecc = StdCurve(basis, index);
            BigInt d = ecc.GeneratePrivateKey();
            // the public key travels compressed (getPublicKeyInfo, initializeEccByCert)
            EcPoint Q = ecc.ExpandPoint(ecc.ShrinkPoint(ecc.CalcPublicKey(d)));
            byte[] hash = RandomNumberGenerator.GetBytes(32);
            byte[] sig = ecc.Sign(d, hash);
            Assert.True(ecc.Check(Q, hash, sig));
            // A single flipped bit in the hash must be enough to make Check fail.
            hash[7] ^= 0x10;
            Assert.False(ecc.Check(Q, hash, sig));
        }

        [Fact]
        public void KeyAgreementGivesBothSidesTheSameKey()
        {
            Ecc4145 ecc = StdCurve(1, 0);
            BigInt d = ecc.GeneratePrivateKey();
            EcPoint Q = ecc.CalcPublicKey(d);
            // the default S-box of KeyWrapDstu4145 (DKE No. 1)
            EcDHKD dh = new EcDHKD(ecc, Convert.FromHexString("A9D6EB45F13C708280C4967B231F5EADF658EBA4C037291D"
                + "38D96BF025CA4E17F8E9720DC615B43A28975F0BC1DEA36438B564EA2C179FD0123E6DB8FAC57904"), true);
            // sent[1] is the sender's derived key and sent[2] the ephemeral public point.
            object[] sent = dh.DeriveKeySend(Q);
            // the ephemeral key goes out as its x, little-endian (wrapAvtorKt); the receiver expands it
            EcPoint U = ecc.ExpandPoint(ecc.fromByteArrayLsbEl(dh.toByteArrayLsb(((EcPoint)sent[2]).x)));
            Assert.Equal(32, ((byte[])sent[1]).Length);
            // The receiver, holding only U and d, must arrive at the sender's key.
            Assert.Equal(Convert.ToHexString((byte[])sent[1]), Convert.ToHexString(dh.DeriveKeyEx(U, d, 3, null)));

            // with a UKM in the SharedInfo (decryptSessionKey)
            BigInt e = ecc.GeneratePrivateKey();
            byte[] ukm = RandomNumberGenerator.GetBytes(64);
            // The two sides use d with eG and e with dG. Both give deG, so the keys must match.
            string k = Convert.ToHexString(dh.DeriveKeyEx(ecc.CalcPublicKey(e), d, 3, ukm));
            Assert.Equal(k, Convert.ToHexString(dh.DeriveKeyEx(Q, e, 3, ukm)));
            // The UKM must change the result; otherwise it would add nothing to the key.
            Assert.NotEqual(k, Convert.ToHexString(dh.DeriveKeyEx(Q, e, 3, null)));
        }

        [Theory]
        [InlineData(1, 0)] [InlineData(1, 1)] [InlineData(1, 2)] [InlineData(1, 3)] [InlineData(1, 4)]
        [InlineData(1, 5)] [InlineData(1, 6)] [InlineData(1, 7)] [InlineData(1, 8)] [InlineData(1, 9)]
        [InlineData(2, 0)] [InlineData(2, 1)] [InlineData(2, 2)] [InlineData(2, 3)] [InlineData(2, 4)]
        public void StandardBasePointIsOnItsCurveWithOrderN(int basis, int index)
        {
            Ecc4145 ecc = StdCurve(basis, index);
            // VerifyPublicKey is used on G itself, so every standard curve's point must pass the
            // public-key checks.
            Assert.True(ecc.VerifyPublicKey(ecc.GetBasePoint()));
        }
    }
}
