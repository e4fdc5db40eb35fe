// Stand-in for the DSTU hardware token: its vendor mechanisms, computed by BouncyCastle in the formats that
// PrivateKeyDstu (001_BridaVia PrivateKeyDstu.cs) expects of the real device:
//  points (CKA_EC_POINT, derive public data): OCTET STRING of the compressed point, little-endian;
//  signatures: r then s, each little-endian over the byte length of the order n;
//  derive with CKD_NULL: the x coordinate of the shared point, big-endian;
//  derive with KDF_GOST34311: the KEK of the GOST 28147 key wrap (RFC 5753 style KDF over GOST 34.311);
//  GOST 28147 key wrap: the Ukrainian wrap after RFC 3217 (IV, CFB, 4-byte MAC, reversed, CFB under a fixed IV).
using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.UA;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Security;
using static DstuToken.Token;

namespace DstuToken
{
    static class Mechanisms
    {
        public const ulong GOST34311 = 0x80420021, DSTU4145 = 0x80420031, DSTU4145_GOST34311 = 0x80420032,
            DSTU4145_KEY_PAIR_GEN = 0x80420042, DSTU4145_DERIVE = 0x80420043, DSTU4145_DERIVE_COFACTOR = 0x80420044,
            GOST28147_KEY_WRAP = 0x80420016, KDF_GOST34311 = 0x80420211, CKD_NULL = 1,
            CKK_GOST28147 = 0x80420111, CKK_DSTU4145 = 0x80420131;
        static readonly SecureRandom random = new SecureRandom();
        static readonly byte[] wrapIV = Convert.FromHexString("4ADDA22C79E82105");
        /// <summary>The key-encryption AlgorithmIdentifier the KDF is bound to: GOST 28147 key wrap, NULL parameters</summary>
        static readonly byte[] wrapAlg = Convert.FromHexString("300F060B2A86240201010101010105" + "0500");

        public sealed class SignOp
        {
            public Obj Key;
            public IDigest Digest;  // null for DSTU4145 over a given hash
        }

        /// <summary>The 64-byte DKE S-box unpacked into BouncyCastle's one nibble a byte</summary>
        static byte[] Sbox(byte[] dke)
        {
            dke = dke ?? Dstu4145Params.GetDefaultDke().GetOctets();
            Check(dke.Length == 64, MECHANISM_PARAM_INVALID);
            return dke.SelectMany(b => new[] { (byte)(b >> 4), (byte)(b & 15) }).ToArray();
        }

        /// <summary>The curve of CKA_EC_PARAMS (DSTU 4145 parameters: a named curve or the curve itself, little-endian) and its S-box</summary>
        static ECDomainParameters Domain(Obj key, out byte[] dke)
        {
            Dstu4145Params p;
            try {
                p = Dstu4145Params.GetInstance(Asn1Object.FromByteArray(key.Get(EC_PARAMS)));
            } catch (Exception) {
                throw new Ckr(DOMAIN_PARAMS_INVALID);
            }
            dke = p.Dke?.GetOctets();
            if (p.IsNamedCurve) {
                ECDomainParameters d = Dstu4145NamedCurves.GetByOid(p.NamedCurve);
                Check(d != null, DOMAIN_PARAMS_INVALID);
                return d;
            }
            Dstu4145ECBinary e = p.ECBinary;
            BigInteger n = e.N.Value;
            int m = e.Field.M;
            ECCurve c = new F2mCurve(m, e.Field.K, e.Field.J, e.Field.L, e.A.Value, new BigInteger(1, e.B.GetOctets().Reverse().ToArray()),
                n, BigInteger.One.ShiftLeft(m).Add(n.ShiftRight(1)).Divide(n));
            return new ECDomainParameters(c, Dstu4145PointEncoder.DecodePoint(c, e.BP.GetOctets().Reverse().ToArray()), n, c.Cofactor);
        }

        static byte[] Le(BigInteger v, int len)
        {
            return v.ToByteArrayUnsigned().Reverse().Concat(new byte[len]).Take(len).ToArray();
        }

        public static IDigest Digest(byte[] param)
        {
            // the parameter is the S-box: DER OCTET STRING of the 64-byte DKE, or the 64 bytes alone
            if (param != null && param.Length == 66 && param[0] == 4)
                param = param.Skip(2).ToArray();
            return new Gost3411Digest(Sbox(param));
        }

        public static void GenerateKeyPair(ulong hSession, Dictionary<ulong, byte[]> pubT, Dictionary<ulong, byte[]> privT, out ulong hPub, out ulong hPriv)
        {
            Check(LoggedIn, USER_NOT_LOGGED_IN);
            Obj t = new Obj();
            byte[] ecParams;
            if (pubT.TryGetValue(EC_PARAMS, out ecParams) || privT.TryGetValue(EC_PARAMS, out ecParams))
                t.A[EC_PARAMS] = ecParams;
            Check(ecParams != null, TEMPLATE_INCOMPLETE);
            byte[] dke;
            ECDomainParameters dp = Domain(t, out dke);
            BigInteger d;
            do d = new BigInteger(dp.N.BitLength, random); while (d.SignValue == 0 || d.CompareTo(dp.N) >= 0);
            byte[] q = Dstu4145PointEncoder.EncodePoint(dp.G.Multiply(d).Negate().Normalize()).Reverse().ToArray();
            hPub = Add(hSession, pubT, (CLASS, U(CKO_PUBLIC_KEY)), (KEY_TYPE, U(CKK_DSTU4145)), (EC_PARAMS, ecParams),
                (EC_POINT, new DerOctetString(q).GetEncoded()));
            hPriv = Add(hSession, privT, (CLASS, U(CKO_PRIVATE_KEY)), (KEY_TYPE, U(CKK_DSTU4145)), (EC_PARAMS, ecParams),
                (VALUE, d.ToByteArrayUnsigned()));
        }

        static Obj PrivateKey(ulong hSession, ulong hKey, ulong usage)
        {
            Obj k = Get(hSession, hKey, KEY_HANDLE_INVALID);
            Check(k.Ulong(CLASS) == CKO_PRIVATE_KEY && k.Ulong(KEY_TYPE) == CKK_DSTU4145, KEY_TYPE_INCONSISTENT);
            Check(k.Flag(usage), KEY_FUNCTION_NOT_PERMITTED);
            return k;
        }

        public static SignOp SignInit(ulong hSession, ulong mech, ulong hKey)
        {
            Check(mech == DSTU4145 || mech == DSTU4145_GOST34311, MECHANISM_INVALID);
            Obj k = PrivateKey(hSession, hKey, SIGN);
            byte[] dke;
            Domain(k, out dke);
            return new SignOp { Key = k, Digest = mech == DSTU4145 ? null : new Gost3411Digest(Sbox(dke)) };
        }

        public static int SignatureLength(SignOp op)
        {
            byte[] dke;
            return (Domain(op.Key, out dke).N.BitLength + 7) / 8 * 2;
        }

        /// <summary>DSTU 4145 signature of a hash (or of the digest the operation has computed)</summary>
        public static byte[] Sign(SignOp op, byte[] hash)
        {
            if (op.Digest != null) {
                hash = new byte[op.Digest.GetDigestSize()];
                op.Digest.DoFinal(hash, 0);
            }
            byte[] dke;
            ECDomainParameters dp = Domain(op.Key, out dke);
            Dstu4145Signer signer = new Dstu4145Signer();
            signer.Init(true, new ParametersWithRandom(new ECPrivateKeyParameters(new BigInteger(1, op.Key.Get(VALUE)), dp), random));
            BigInteger[] rs = signer.GenerateSignature(hash);
            int w = (dp.N.BitLength + 7) / 8;
            return Le(rs[0], w).Concat(Le(rs[1], w)).ToArray();
        }

        /// <summary>
        /// DSTU 4145 key agreement: CK_ECDH1_DERIVE_PARAMS carry the peer's compressed point and the UKM;
        /// the KDF is CKD_NULL (the shared x) or KDF_GOST34311 (a GOST 28147 KEK; 0 keeps leading zero bytes of x)
        /// </summary>
        public static ulong Derive(ulong hSession, ulong mech, ulong kdf, byte[] shared, byte[] peer, ulong hKey, Dictionary<ulong, byte[]> t)
        {
            Check(mech == DSTU4145_DERIVE || mech == DSTU4145_DERIVE_COFACTOR, MECHANISM_INVALID);
            Check(kdf == CKD_NULL || kdf == KDF_GOST34311 || kdf == 0, MECHANISM_PARAM_INVALID);
            Obj k = PrivateKey(hSession, hKey, DERIVE);
            byte[] dke;
            ECDomainParameters dp = Domain(k, out dke);
            Check(peer != null && peer.Length > 2 && peer[0] == 4 && peer[1] == peer.Length - 2, MECHANISM_PARAM_INVALID);
            ECPoint q;
            try {
                q = Dstu4145PointEncoder.DecodePoint(dp.Curve, peer.Skip(2).Reverse().ToArray());
            } catch (Exception) {
                throw new Ckr(MECHANISM_PARAM_INVALID);
            }
            if (mech == DSTU4145_DERIVE_COFACTOR)
                q = q.Multiply(dp.H);
            else
                Check(q.Multiply(dp.N).IsInfinity, MECHANISM_PARAM_INVALID);
            Check(!q.IsInfinity && q.IsValid(), MECHANISM_PARAM_INVALID);
            byte[] zz = q.Multiply(new BigInteger(1, k.Get(VALUE))).Normalize().AffineXCoord.GetEncoded();
            byte[] value = zz;
            if (kdf != CKD_NULL) {
                if (kdf == KDF_GOST34311)
                    zz = zz.SkipWhile(b => b == 0).DefaultIfEmpty((byte)0).ToArray();
                Asn1EncodableVector info = new Asn1EncodableVector(Asn1Object.FromByteArray(wrapAlg));
                if (shared != null && shared.Length > 0)
                    info.Add(new DerTaggedObject(true, 0, new DerOctetString(shared)));
                info.Add(new DerTaggedObject(true, 2, new DerOctetString(new byte[] { 0, 0, 1, 0 })));
                byte[] h = new DerSequence(info).GetEncoded();
                IDigest g = new Gost3411Digest(Sbox(null));
                value = new byte[32];
                g.BlockUpdate(zz, 0, zz.Length);
                g.BlockUpdate(new byte[] { 0, 0, 0, 1 }, 0, 4);
                g.BlockUpdate(h, 0, h.Length);
                g.DoFinal(value, 0);
            }
            return Add(hSession, t, (CLASS, U(CKO_SECRET_KEY)), (VALUE, value));
        }

        static byte[] Cfb(byte[] key, byte[] iv, byte[] data, int ofs)
        {
            Gost28147Engine e = new Gost28147Engine();
            e.Init(true, new ParametersWithSBox(new KeyParameter(key), Sbox(null)));
            byte[] n = (byte[])iv.Clone(), g = new byte[8];
            for (int i = ofs; i < data.Length; i++) {
                if ((i - ofs) % 8 == 0)
                    e.ProcessBlock(n, 0, g, 0);
                byte c = data[i];
                data[i] ^= g[(i - ofs) % 8];
                n[(i - ofs) % 8] = c;
            }
            return data;
        }

        static byte[] Mac4(byte[] key, byte[] data, int ofs, int len)
        {
            Gost28147Mac m = new Gost28147Mac();
            m.Init(new ParametersWithSBox(new KeyParameter(key), Sbox(null)));
            m.BlockUpdate(data, ofs, len);
            byte[] r = new byte[4];
            m.DoFinal(r, 0);
            return r;
        }

        static byte[] Kek(ulong hSession, ulong mech, ulong hKey)
        {
            Check(mech == GOST28147_KEY_WRAP, MECHANISM_INVALID);
            Obj k = Get(hSession, hKey, KEY_HANDLE_INVALID);
            Check(k.Ulong(KEY_TYPE) == CKK_GOST28147 && k.Get(VALUE)?.Length == 32, KEY_TYPE_INCONSISTENT);
            return k.Get(VALUE);
        }

        public static ulong Unwrap(ulong hSession, ulong mech, ulong hUnwrapping, byte[] wrapped, Dictionary<ulong, byte[]> t)
        {
            byte[] kek = Kek(hSession, mech, hUnwrapping);
            Check(wrapped.Length > 12, WRAPPED_KEY_INVALID);
            byte[] x = Cfb(kek, wrapIV, (byte[])wrapped.Clone(), 0).Reverse().ToArray();
            Cfb(kek, x.Take(8).ToArray(), x, 8);
            Check(Mac4(kek, x, 8, x.Length - 12).SequenceEqual(x.Skip(x.Length - 4)), WRAPPED_KEY_INVALID);
            return Add(hSession, t, (CLASS, U(CKO_SECRET_KEY)), (VALUE, x.Skip(8).Take(x.Length - 12).ToArray()));
        }
    }
}
