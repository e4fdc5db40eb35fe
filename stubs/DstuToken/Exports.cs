// Stand-in for the DSTU hardware token: the C_* functions of its PKCS#11 module (v2.40), exported by Native AOT,
// in the ABI of the runtime it is built for: 64-bit Linux has CK_ULONG of 8 bytes (CK_ATTRIBUTE and CK_MECHANISM 24);
// Windows (WINDOWS_ABI, a win-* runtime identifier) CK_ULONG of 4 bytes and structures packed to 1 byte, as cryptoki.h
// has them there (CK_ATTRIBUTE and CK_MECHANISM 16). Token.cs holds the token.
#if WINDOWS_ABI
using CK_ULONG = System.UInt32;
#else
using CK_ULONG = System.UInt64;
#endif
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using static DstuToken.Token;

namespace DstuToken
{
    [StructLayout(LayoutKind.Sequential, Pack = Pack)]
    unsafe struct Attr { public CK_ULONG Type; public byte* Value; public CK_ULONG Len; }

    [StructLayout(LayoutKind.Sequential, Pack = Pack)]
    unsafe struct Mech { public CK_ULONG Type; public byte* Param; public CK_ULONG ParamLen; }

    /// <summary>CK_ECDH1_DERIVE_PARAMS</summary>
    [StructLayout(LayoutKind.Sequential, Pack = Pack)]
    unsafe struct Ecdh1 { public CK_ULONG Kdf, SharedLen; public byte* Shared; public CK_ULONG PublicLen; public byte* Public; }

    static unsafe class Exports
    {
        const CK_ULONG Unavailable = CK_ULONG.MaxValue;

        delegate void Body();

        /// <summary>Runs a call under the module's lock and turns its outcome into a CKR code</summary>
        static CK_ULONG Run(Body body)
        {
            lock (Gate) {
                try {
                    body();
                    return OK;
                } catch (Ckr e) {
                    return e.Rv;
                } catch (Exception) {
                    return GENERAL_ERROR;
                }
            }
        }

        static byte[] Bytes(byte* p, CK_ULONG len) { return p == null ? null : new ReadOnlySpan<byte>(p, (int)len).ToArray(); }

        static Dictionary<ulong, byte[]> Template(Attr* t, CK_ULONG n)
        {
            Check(t != null || n == 0, ARGUMENTS_BAD);
            Dictionary<ulong, byte[]> r = new Dictionary<ulong, byte[]>();
            for (CK_ULONG i = 0; i < n; i++)
                r[t[i].Type] = Bytes(t[i].Value, t[i].Len) ?? new byte[0];
            return r;
        }

        /// <summary>The PKCS#11 output convention: a null buffer asks for the length</summary>
        static void Output(byte[] r, byte* p, CK_ULONG* len)
        {
            Check(len != null, ARGUMENTS_BAD);
            CK_ULONG have = *len;
            *len = (CK_ULONG)r.Length;
            if (p == null)
                return;
            Check(have >= (CK_ULONG)r.Length, BUFFER_TOO_SMALL);
            r.CopyTo(new Span<byte>(p, r.Length));
        }

        static void Pad(byte* p, int len, string s)
        {
            new Span<byte>(p, len).Fill((byte)' ');
            byte[] b = Encoding.UTF8.GetBytes(s);
            b.AsSpan(0, Math.Min(b.Length, len)).CopyTo(new Span<byte>(p, len));
        }

        static CK_ULONG* U(byte* p, int ofs) { return (CK_ULONG*)(p + ofs); }

        [UnmanagedCallersOnly(EntryPoint = "C_Initialize")]
        static CK_ULONG C_Initialize(void* args) => Run(() => Initialize());

        [UnmanagedCallersOnly(EntryPoint = "C_GetSlotList")]
        static CK_ULONG C_GetSlotList(byte present, CK_ULONG* list, CK_ULONG* count) => Run(() => {
            Check(Initialized, NOT_INITIALIZED);
            CK_ULONG have = *count;
            *count = 1;
            if (list != null) {
                Check(have >= 1, BUFFER_TOO_SMALL);
                list[0] = (CK_ULONG)Slot;
            }
        });

        [UnmanagedCallersOnly(EntryPoint = "C_GetSlotInfo")]
        static CK_ULONG C_GetSlotInfo(CK_ULONG slot, byte* p) => Run(() => {
            Check(Initialized, NOT_INITIALIZED);
            Check(slot == Slot, SLOT_ID_INVALID);
            new Span<byte>(p, 96 + 2 * UL).Clear();
            Pad(p, 64, "DSTU token reader");
            Pad(p + 64, 32, "Security stand-in");
            *U(p, 96) = 1 | 4;                              // CKF_TOKEN_PRESENT | CKF_HW_SLOT
        });

        [UnmanagedCallersOnly(EntryPoint = "C_GetTokenInfo")]
        static CK_ULONG C_GetTokenInfo(CK_ULONG slot, byte* p) => Run(() => {
            Check(Initialized, NOT_INITIALIZED);
            Check(slot == Slot, SLOT_ID_INVALID);
            new Span<byte>(p, 96 + 11 * UL + 20).Clear();
            Pad(p, 32, Label);
            Pad(p + 32, 32, "Security stand-in");
            Pad(p + 64, 16, "DSTU token");
            Pad(p + 80, 16, "0000000000000001");
            *U(p, 96) = 1 | 4 | 8 | 0x400;                  // RNG, LOGIN_REQUIRED, USER_PIN_INITIALIZED, TOKEN_INITIALIZED
            *U(p, 96 + 2 * UL) = *U(p, 96 + 4 * UL) = (CK_ULONG)Sessions.Count;   // the maximum counts stay 0: CK_EFFECTIVELY_INFINITE
            *U(p, 96 + 5 * UL) = 32;
            *U(p, 96 + 6 * UL) = 4;
            for (int i = 7; i < 11; i++)
                *U(p, 96 + i * UL) = Unavailable;
        });

        [UnmanagedCallersOnly(EntryPoint = "C_OpenSession")]
        static CK_ULONG C_OpenSession(CK_ULONG slot, CK_ULONG flags, void* app, void* notify, CK_ULONG* ph) => Run(() => *ph = (CK_ULONG)OpenSession(slot, flags));

        [UnmanagedCallersOnly(EntryPoint = "C_CloseSession")]
        static CK_ULONG C_CloseSession(CK_ULONG h) => Run(() => CloseSession(h));

        [UnmanagedCallersOnly(EntryPoint = "C_GetSessionInfo")]
        static CK_ULONG C_GetSessionInfo(CK_ULONG h, byte* p) => Run(() => {
            Session s = S(h);
            *U(p, 0) = (CK_ULONG)Slot;
            *U(p, UL) = (CK_ULONG)State(s);
            *U(p, 2 * UL) = (CK_ULONG)s.Flags;
            *U(p, 3 * UL) = Tries < MaxTries ? 0x63C0u | (uint)Tries : 0;   // ulDeviceError: the tries left after a wrong PIN
        });

        [UnmanagedCallersOnly(EntryPoint = "C_Login")]
        static CK_ULONG C_Login(CK_ULONG h, CK_ULONG user, byte* pin, CK_ULONG len) => Run(() => Login(h, user, Encoding.UTF8.GetString(Bytes(pin, len) ?? new byte[0])));

        [UnmanagedCallersOnly(EntryPoint = "C_Logout")]
        static CK_ULONG C_Logout(CK_ULONG h) => Run(() => Logout(h));

        [UnmanagedCallersOnly(EntryPoint = "C_SetPIN")]
        static CK_ULONG C_SetPIN(CK_ULONG h, byte* oldPin, CK_ULONG oldLen, byte* newPin, CK_ULONG newLen) => Run(() =>
            SetPin(h, Encoding.UTF8.GetString(Bytes(oldPin, oldLen) ?? new byte[0]), Encoding.UTF8.GetString(Bytes(newPin, newLen) ?? new byte[0])));

        [UnmanagedCallersOnly(EntryPoint = "C_CreateObject")]
        static CK_ULONG C_CreateObject(CK_ULONG h, Attr* t, CK_ULONG n, CK_ULONG* ph) => Run(() => *ph = (CK_ULONG)Add(h, Template(t, n)));

        [UnmanagedCallersOnly(EntryPoint = "C_DestroyObject")]
        static CK_ULONG C_DestroyObject(CK_ULONG h, CK_ULONG o) => Run(() => Destroy(h, o));

        [UnmanagedCallersOnly(EntryPoint = "C_GetAttributeValue")]
        static CK_ULONG C_GetAttributeValue(CK_ULONG h, CK_ULONG hObject, Attr* t, CK_ULONG n) => Run(() => {
            Obj o = Get(h, hObject);
            uint last = OK;
            for (CK_ULONG i = 0; i < n; i++) {
                uint rv;
                byte[] v = Read(o, t[i].Type, out rv);
                if (v != null && t[i].Value != null && t[i].Len < (CK_ULONG)v.Length)
                    rv = BUFFER_TOO_SMALL;
                if (rv != OK) {
                    t[i].Len = Unavailable;
                    last = rv;
                    continue;
                }
                if (t[i].Value != null)
                    v.CopyTo(new Span<byte>(t[i].Value, v.Length));
                t[i].Len = (CK_ULONG)v.Length;
            }
            Check(last == OK, last);
        });

        [UnmanagedCallersOnly(EntryPoint = "C_SetAttributeValue")]
        static CK_ULONG C_SetAttributeValue(CK_ULONG h, CK_ULONG hObject, Attr* t, CK_ULONG n) => Run(() => {
            Obj o = Get(h, hObject);
            foreach (var a in Template(t, n)) {
                Check(a.Key != CLASS && a.Key != KEY_TYPE && a.Key != VALUE, ATTRIBUTE_READ_ONLY);
                o.A[a.Key] = Norm(a.Key, a.Value);
            }
        });

        [UnmanagedCallersOnly(EntryPoint = "C_FindObjectsInit")]
        static CK_ULONG C_FindObjectsInit(CK_ULONG h, Attr* t, CK_ULONG n) => Run(() => FindInit(h, Template(t, n)));

        [UnmanagedCallersOnly(EntryPoint = "C_FindObjects")]
        static CK_ULONG C_FindObjects(CK_ULONG h, CK_ULONG* ph, CK_ULONG max, CK_ULONG* count) => Run(() => {
            ulong[] r = Find(h, (int)Math.Min(max, int.MaxValue));
            for (int i = 0; i < r.Length; i++)
                ph[i] = (CK_ULONG)r[i];
            *count = (CK_ULONG)r.Length;
        });

        [UnmanagedCallersOnly(EntryPoint = "C_FindObjectsFinal")]
        static CK_ULONG C_FindObjectsFinal(CK_ULONG h) => Run(() => FindFinal(h));

        [UnmanagedCallersOnly(EntryPoint = "C_DigestInit")]
        static CK_ULONG C_DigestInit(CK_ULONG h, Mech* m) => Run(() => {
            Session s = S(h);
            Check(s.Digest == null, OPERATION_ACTIVE);
            Check(m->Type == Mechanisms.GOST34311, MECHANISM_INVALID);
            s.Digest = Mechanisms.Digest(Bytes(m->Param, m->ParamLen));
        });

        static void DigestFinal(Session s, byte* p, CK_ULONG* len)
        {
            Org.BouncyCastle.Crypto.IDigest d = s.Digest as Org.BouncyCastle.Crypto.IDigest;
            Check(d != null, OPERATION_NOT_INITIALIZED);
            Output(new byte[d.GetDigestSize()], null, len);
            if (p == null)
                return;
            byte[] r = new byte[d.GetDigestSize()];
            Check(*len >= (CK_ULONG)r.Length, BUFFER_TOO_SMALL);
            d.DoFinal(r, 0);
            s.Digest = null;
            Output(r, p, len);
        }

        [UnmanagedCallersOnly(EntryPoint = "C_DigestUpdate")]
        static CK_ULONG C_DigestUpdate(CK_ULONG h, byte* data, CK_ULONG len) => Run(() => {
            Org.BouncyCastle.Crypto.IDigest d = S(h).Digest as Org.BouncyCastle.Crypto.IDigest;
            Check(d != null, OPERATION_NOT_INITIALIZED);
            d.BlockUpdate(new ReadOnlySpan<byte>(data, (int)len));
        });

        [UnmanagedCallersOnly(EntryPoint = "C_DigestFinal")]
        static CK_ULONG C_DigestFinal(CK_ULONG h, byte* p, CK_ULONG* len) => Run(() => DigestFinal(S(h), p, len));

        [UnmanagedCallersOnly(EntryPoint = "C_SignInit")]
        static CK_ULONG C_SignInit(CK_ULONG h, Mech* m, CK_ULONG key) => Run(() => {
            Session s = S(h);
            Check(s.Sign == null, OPERATION_ACTIVE);
            s.Sign = Mechanisms.SignInit(h, m->Type, key);
        });

        [UnmanagedCallersOnly(EntryPoint = "C_SignUpdate")]
        static CK_ULONG C_SignUpdate(CK_ULONG h, byte* data, CK_ULONG len) => Run(() => {
            Session s = S(h);
            Check(s.Sign != null && s.Sign.Digest != null, OPERATION_NOT_INITIALIZED);
            s.Sign.Digest.BlockUpdate(new ReadOnlySpan<byte>(data, (int)len));
        });

        /// <summary>Signs once the buffer is large enough; a length query leaves the operation active</summary>
        static void SignFinal(Session s, byte[] hash, byte* p, CK_ULONG* len)
        {
            Check(s.Sign != null, OPERATION_NOT_INITIALIZED);
            int n = Mechanisms.SignatureLength(s.Sign);
            Output(new byte[n], null, len);
            if (p == null)
                return;
            Check(*len >= (CK_ULONG)n, BUFFER_TOO_SMALL);
            Mechanisms.SignOp op = s.Sign;
            s.Sign = null;
            Output(Mechanisms.Sign(op, hash), p, len);
        }

        [UnmanagedCallersOnly(EntryPoint = "C_SignFinal")]
        static CK_ULONG C_SignFinal(CK_ULONG h, byte* p, CK_ULONG* len) => Run(() => SignFinal(S(h), null, p, len));

        [UnmanagedCallersOnly(EntryPoint = "C_Sign")]
        static CK_ULONG C_Sign(CK_ULONG h, byte* data, CK_ULONG dataLen, byte* p, CK_ULONG* len) => Run(() => {
            Session s = S(h);
            byte[] d = Bytes(data, dataLen);
            if (s.Sign != null && s.Sign.Digest != null && p != null) {
                s.Sign.Digest.BlockUpdate(d, 0, d.Length);
                d = null;
            }
            SignFinal(s, d, p, len);
        });

        [UnmanagedCallersOnly(EntryPoint = "C_GenerateKeyPair")]
        static CK_ULONG C_GenerateKeyPair(CK_ULONG h, Mech* m, Attr* pub, CK_ULONG nPub, Attr* priv, CK_ULONG nPriv, CK_ULONG* hPub, CK_ULONG* hPriv) => Run(() => {
            S(h);
            Check(m->Type == Mechanisms.DSTU4145_KEY_PAIR_GEN, MECHANISM_INVALID);
            Mechanisms.GenerateKeyPair(h, Template(pub, nPub), Template(priv, nPriv), out ulong pubKey, out ulong privKey);
            *hPub = (CK_ULONG)pubKey;
            *hPriv = (CK_ULONG)privKey;
        });

        [UnmanagedCallersOnly(EntryPoint = "C_DeriveKey")]
        static CK_ULONG C_DeriveKey(CK_ULONG h, Mech* m, CK_ULONG key, Attr* t, CK_ULONG n, CK_ULONG* ph) => Run(() => {
            S(h);
            Check(m->Param != null && m->ParamLen >= (CK_ULONG)sizeof(Ecdh1), MECHANISM_PARAM_INVALID);
            Ecdh1* dp = (Ecdh1*)m->Param;
            *ph = (CK_ULONG)Mechanisms.Derive(h, m->Type, dp->Kdf, Bytes(dp->Shared, dp->SharedLen), Bytes(dp->Public, dp->PublicLen), key, Template(t, n));
        });

        [UnmanagedCallersOnly(EntryPoint = "C_UnwrapKey")]
        static CK_ULONG C_UnwrapKey(CK_ULONG h, Mech* m, CK_ULONG unwrapping, byte* wrapped, CK_ULONG wLen, Attr* t, CK_ULONG n, CK_ULONG* ph) => Run(() =>
            *ph = (CK_ULONG)Mechanisms.Unwrap(h, m->Type, unwrapping, Bytes(wrapped, wLen) ?? new byte[0], Template(t, n)));
    }
}
