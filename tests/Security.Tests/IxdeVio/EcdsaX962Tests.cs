/*
 * Checks EccX962 ECDSA and ECDH against the platform's ECDsa and ECDiffieHellman. Signatures made
 * by either side must verify on the other, and raw shared secrets must match. Bad point encodings
 * must be refused, and a curve set from explicit parameters must derive the same public key. Named
 * sets a curve from a DER OID, Xy splits an uncompressed point, and Fit resizes a big-endian
 * scalar to field length.
 */
using System;
using System.Security.Cryptography;
using IxdeVio;
using Xunit;

namespace Security.Tests.IxdeVio
{
    // ECDSA / ECDH of EccX962 against .NET's ECDsa and ECDiffieHellman
    public class EcdsaX962Tests
    {
        const string P256 = "06082A8648CE3D030107";

        static EccX962 Named(string derOid)
        {
            EccX962 ecc = new EccX962(RandomNumberGenerator.Create());
            // The OID is prefixed with bytes 30 00 and read from offset 2, so parsing starts right
            // at the OID's tag.
            Assert.True(ecc.SetStdParamsByEncodedOid(Convert.FromHexString("3000" + derOid), 2));
            return ecc;
        }

        static ECPoint Xy(byte[] q)
        {
            // q is 04 || X || Y. For P-256, q.Length = 65 and n = 32, so X = q[1..33] and Y =
            // q[33..].
            int n = q.Length / 2;
            return new ECPoint { X = q[1..(n + 1)], Y = q[(n + 1)..] };
        }

        static byte[] Fit(byte[] b, int len)
        {
            byte[] r = new byte[len];
            int n = Math.Min(len, b.Length);
            // Right-aligns the last n bytes: a 33-byte value with a leading zero becomes 32 bytes,
            // and a 31-byte value gains a zero in front.
            Array.Copy(b, b.Length - n, r, len - n, n);
            return r;
        }

        // hash longer than n (P-192, P-224), as long, and shorter (P-521)
        [Theory]
        [InlineData("06082A8648CE3D030101", "1.2.840.10045.3.1.1", 32)]
        [InlineData("06052B81040021", "1.3.132.0.33", 48)]
        [InlineData(P256, "1.2.840.10045.3.1.7", 32)]
        [InlineData("06052B81040022", "1.3.132.0.34", 48)]
        [InlineData("06052B81040023", "1.3.132.0.35", 64)]
        [InlineData("06092B240303020801010D", "1.3.36.3.3.2.8.1.1.13", 64)]
        public void SignaturesInteroperateWithDotNet(string derOid, string oid, int hashLen)
        {
            EccX962 ecc = Named(derOid);
            BigInt d = ecc.GeneratePrivateKey();
            byte[] q = ecc.toByteArray(ecc.CalcPublicKey(d));
            // importing D with Q makes .NET check that Q = dG
            using ECDsa net = ECDsa.Create(new ECParameters {
                Curve = ECCurve.CreateFromValue(oid), D = Fit(d.toByteArray(), q.Length / 2), Q = Xy(q) });
            byte[] hash = RandomNumberGenerator.GetBytes(hashLen);
            // .NET reads EccX962's signature as an Rfc3279 DER SEQUENCE, so both sides must use
            // that format.
            Assert.True(net.VerifyHash(hash, ecc.Sign(d, hash), DSASignatureFormat.Rfc3279DerSequence));

            byte[] sig = net.SignHash(hash, DSASignatureFormat.Rfc3279DerSequence);
            EcPointX962 Q = ecc.fromByteArrayEP(q, 0, q.Length);
            Assert.True(ecc.Check(Q, hash, sig));
            // A single flipped hash bit must make the same signature fail.
            hash[0] ^= 1;
            Assert.False(ecc.Check(Q, hash, sig));
        }

        [Fact]
        public void SharedSecretEqualsDotNetEcdh()
        {
            EccX962 ecc = Named(P256);
            BigInt d = ecc.GeneratePrivateKey();
            byte[] q = ecc.toByteArray(ecc.CalcPublicKey(d));
            using ECDiffieHellman mine = ECDiffieHellman.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = Xy(q) });
            using ECDiffieHellman net = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            ECPoint p = net.ExportParameters(false).Q;
            byte[] qNet = [4, .. p.X, .. p.Y];

            // mine holds only EccX962's public key. .NET's secret against it must equal EccX962's
            // secret from d and .NET's public point.
            Assert.Equal(net.DeriveRawSecretAgreement(mine.PublicKey),
                ecc.DeriveSharedSecret(d, ecc.fromByteArrayEP(qNet, 0, qNet.Length), 1));
            // a peer point built straight from bytes (as decryptSessionKey does) but off the curve
            qNet[64] ^= 1;
            // The point is built straight from BigInts, so no decoding check runs, and
            // DeriveSharedSecret itself must return null for the changed Y.
            Assert.Null(ecc.DeriveSharedSecret(d, new EcPointX962(new BigInt(p.X), new BigInt(qNet, 33, 32)), 0));
        }

        [Theory]
        [InlineData(0, 6, 0)]    // 02: compressed form
        [InlineData(64, 1, 0)]   // Y changed: off the curve
        [InlineData(0, 0, -1)]   // one byte short
        public void PointDecodingRefusesBadEncodings(int at, int xor, int lenDelta)
        {
            EccX962 ecc = Named(P256);
            byte[] q = ecc.toByteArray(ecc.CalcPublicKey(ecc.GeneratePrivateKey()));
            // Three prefix bytes put the point at offset 3, so decoding is tested from inside a
            // larger buffer.
            byte[] buf = [0x03, 0x42, 0x00, .. q];
            // at indexes into q. xor 6 turns the 04 prefix into 02, and xor 0 leaves the bytes
            // unchanged for the short-length case.
            buf[3 + at] ^= (byte)xor;
            Assert.Null(ecc.fromByteArrayEP(buf, 3, q.Length + lenDelta));
        }

        // explicit curve parameters, as PrivateKeyEcdsaPkcs8.initializeEccByParams sets them
        [Fact]
        public void ExplicitParametersGiveTheSameKeys()
        {
            using ECDsa net = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            ECParameters ex = net.ExportExplicitParameters(true);
            EccX962 ecc = new EccX962();
            ecc.SetBaseField(new BigInt(ex.Curve.Prime));
            ecc.SetCurve(new BigInt(ex.Curve.A), new BigInt(ex.Curve.B), new BigInt(ex.Curve.Order));
            byte[] g = [4, .. ex.Curve.G.X, .. ex.Curve.G.Y];
            // A point using X for both coordinates must be rejected by SetBasePoint.
            Assert.False(ecc.SetBasePoint(new EcPointX962(new BigInt(ex.Curve.G.X), new BigInt(ex.Curve.G.X))));
            Assert.True(ecc.SetBasePoint(ecc.fromByteArrayEP(g, 0, g.Length)));
            // The public key computed from .NET's D must equal .NET's exported Q byte for byte.
            Assert.Equal([4, .. ex.Q.X, .. ex.Q.Y], ecc.toByteArray(ecc.CalcPublicKey(new BigInt(ex.D))));
        }
    }
}
