// Stand-in for the DSTU hardware token: the C_* functions of its PKCS#11 module (v2.40 ABI of 64-bit Linux:
// CK_ULONG is 8 bytes, CK_ATTRIBUTE and CK_MECHANISM 24), exported by Native AOT. Token.cs holds the token.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using static DstuToken.Token;

namespace DstuToken
{
    [StructLayout(LayoutKind.Sequential)]
    unsafe struct Attr { public ulong Type; public byte* Value; public ulong Len; }

    [StructLayout(LayoutKind.Sequential)]
    unsafe struct Mech { public ulong Type; public byte* Param; public ulong ParamLen; }

    static unsafe class Exports
    {
        const ulong Unavailable = ulong.MaxValue;

        delegate void Body();

        /// <summary>Runs a call under the module's lock and turns its outcome into a CKR code</summary>
        static ulong Run(Body body)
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

        static byte[] Bytes(byte* p, ulong len) { return p == null ? null : new ReadOnlySpan<byte>(p, (int)len).ToArray(); }

        static Dictionary<ulong, byte[]> Template(Attr* t, ulong n)
        {
            Check(t != null || n == 0, ARGUMENTS_BAD);
            Dictionary<ulong, byte[]> r = new Dictionary<ulong, byte[]>();
            for (ulong i = 0; i < n; i++)
                r[t[i].Type] = Bytes(t[i].Value, t[i].Len) ?? new byte[0];
            return r;
        }

        /// <summary>The PKCS#11 output convention: a null buffer asks for the length</summary>
        static void Output(byte[] r, byte* p, ulong* len)
        {
            Check(len != null, ARGUMENTS_BAD);
            ulong have = *len;
            *len = (ulong)r.Length;
            if (p == null)
                return;
            Check(have >= (ulong)r.Length, BUFFER_TOO_SMALL);
            r.CopyTo(new Span<byte>(p, r.Length));
        }

        static void Pad(byte* p, int len, string s)
        {
            new Span<byte>(p, len).Fill((byte)' ');
            byte[] b = Encoding.UTF8.GetBytes(s);
            b.AsSpan(0, Math.Min(b.Length, len)).CopyTo(new Span<byte>(p, len));
        }

        static ulong* U(byte* p, int ofs) { return (ulong*)(p + ofs); }

        [UnmanagedCallersOnly(EntryPoint = "C_Initialize")]
        static ulong C_Initialize(void* args) => Run(() => Initialize());

        [UnmanagedCallersOnly(EntryPoint = "C_GetSlotList")]
        static ulong C_GetSlotList(byte present, ulong* list, ulong* count) => Run(() => {
            Check(Initialized, NOT_INITIALIZED);
            ulong have = *count;
            *count = 1;
            if (list != null) {
                Check(have >= 1, BUFFER_TOO_SMALL);
                list[0] = Slot;
            }
        });

        [UnmanagedCallersOnly(EntryPoint = "C_GetSlotInfo")]
        static ulong C_GetSlotInfo(ulong slot, byte* p) => Run(() => {
            Check(Initialized, NOT_INITIALIZED);
            Check(slot == Slot, SLOT_ID_INVALID);
            new Span<byte>(p, 112).Clear();
            Pad(p, 64, "DSTU token reader");
            Pad(p + 64, 32, "Security stand-in");
            *U(p, 96) = 1 | 4;                              // CKF_TOKEN_PRESENT | CKF_HW_SLOT
        });

        [UnmanagedCallersOnly(EntryPoint = "C_GetTokenInfo")]
        static ulong C_GetTokenInfo(ulong slot, byte* p) => Run(() => {
            Check(Initialized, NOT_INITIALIZED);
            Check(slot == Slot, SLOT_ID_INVALID);
            new Span<byte>(p, 208).Clear();
            Pad(p, 32, Label);
            Pad(p + 32, 32, "Security stand-in");
            Pad(p + 64, 16, "DSTU token");
            Pad(p + 80, 16, "0000000000000001");
            *U(p, 96) = 1 | 4 | 8 | 0x400;                  // RNG, LOGIN_REQUIRED, USER_PIN_INITIALIZED, TOKEN_INITIALIZED
            *U(p, 112) = *U(p, 128) = (ulong)Sessions.Count;   // the maximum counts stay 0: CK_EFFECTIVELY_INFINITE
            *U(p, 136) = 32;
            *U(p, 144) = 4;
            for (int i = 152; i < 184; i += 8)
                *U(p, i) = Unavailable;
        });

        [UnmanagedCallersOnly(EntryPoint = "C_OpenSession")]
        static ulong C_OpenSession(ulong slot, ulong flags, void* app, void* notify, ulong* ph) => Run(() => *ph = OpenSession(slot, flags));

        [UnmanagedCallersOnly(EntryPoint = "C_CloseSession")]
        static ulong C_CloseSession(ulong h) => Run(() => CloseSession(h));

        [UnmanagedCallersOnly(EntryPoint = "C_GetSessionInfo")]
        static ulong C_GetSessionInfo(ulong h, byte* p) => Run(() => {
            Session s = S(h);
            *U(p, 0) = Slot;
            *U(p, 8) = State(s);
            *U(p, 16) = s.Flags;
            *U(p, 24) = Tries < MaxTries ? 0x63C0u | (ulong)Tries : 0;   // ulDeviceError: the tries left after a wrong PIN
        });

        [UnmanagedCallersOnly(EntryPoint = "C_Login")]
        static ulong C_Login(ulong h, ulong user, byte* pin, ulong len) => Run(() => Login(h, user, Encoding.UTF8.GetString(Bytes(pin, len) ?? new byte[0])));

        [UnmanagedCallersOnly(EntryPoint = "C_Logout")]
        static ulong C_Logout(ulong h) => Run(() => Logout(h));

        [UnmanagedCallersOnly(EntryPoint = "C_SetPIN")]
        static ulong C_SetPIN(ulong h, byte* oldPin, ulong oldLen, byte* newPin, ulong newLen) => Run(() =>
            SetPin(h, Encoding.UTF8.GetString(Bytes(oldPin, oldLen) ?? new byte[0]), Encoding.UTF8.GetString(Bytes(newPin, newLen) ?? new byte[0])));

        [UnmanagedCallersOnly(EntryPoint = "C_CreateObject")]
        static ulong C_CreateObject(ulong h, Attr* t, ulong n, ulong* ph) => Run(() => *ph = Add(h, Template(t, n)));

        [UnmanagedCallersOnly(EntryPoint = "C_DestroyObject")]
        static ulong C_DestroyObject(ulong h, ulong o) => Run(() => Destroy(h, o));

        [UnmanagedCallersOnly(EntryPoint = "C_GetAttributeValue")]
        static ulong C_GetAttributeValue(ulong h, ulong hObject, Attr* t, ulong n) => Run(() => {
            Obj o = Get(h, hObject);
            uint last = OK;
            for (ulong i = 0; i < n; i++) {
                uint rv;
                byte[] v = Read(o, t[i].Type, out rv);
                if (v != null && t[i].Value != null && t[i].Len < (ulong)v.Length)
                    rv = BUFFER_TOO_SMALL;
                if (rv != OK) {
                    t[i].Len = Unavailable;
                    last = rv;
                    continue;
                }
                if (t[i].Value != null)
                    v.CopyTo(new Span<byte>(t[i].Value, v.Length));
                t[i].Len = (ulong)v.Length;
            }
            Check(last == OK, last);
        });

        [UnmanagedCallersOnly(EntryPoint = "C_SetAttributeValue")]
        static ulong C_SetAttributeValue(ulong h, ulong hObject, Attr* t, ulong n) => Run(() => {
            Obj o = Get(h, hObject);
            foreach (var a in Template(t, n)) {
                Check(a.Key != CLASS && a.Key != KEY_TYPE && a.Key != VALUE, ATTRIBUTE_READ_ONLY);
                o.A[a.Key] = Norm(a.Key, a.Value);
            }
        });

        [UnmanagedCallersOnly(EntryPoint = "C_FindObjectsInit")]
        static ulong C_FindObjectsInit(ulong h, Attr* t, ulong n) => Run(() => FindInit(h, Template(t, n)));

        [UnmanagedCallersOnly(EntryPoint = "C_FindObjects")]
        static ulong C_FindObjects(ulong h, ulong* ph, ulong max, ulong* count) => Run(() => {
            ulong[] r = Find(h, (int)Math.Min(max, int.MaxValue));
            r.CopyTo(new Span<ulong>(ph, r.Length));
            *count = (ulong)r.Length;
        });

        [UnmanagedCallersOnly(EntryPoint = "C_FindObjectsFinal")]
        static ulong C_FindObjectsFinal(ulong h) => Run(() => FindFinal(h));

        [UnmanagedCallersOnly(EntryPoint = "C_DigestInit")]
        static ulong C_DigestInit(ulong h, Mech* m) => Run(() => {
            Session s = S(h);
            Check(s.Digest == null, OPERATION_ACTIVE);
            Check(m->Type == Mechanisms.GOST34311, MECHANISM_INVALID);
            s.Digest = Mechanisms.Digest(Bytes(m->Param, m->ParamLen));
        });

        static void DigestFinal(Session s, byte* p, ulong* len)
        {
            Org.BouncyCastle.Crypto.IDigest d = s.Digest as Org.BouncyCastle.Crypto.IDigest;
            Check(d != null, OPERATION_NOT_INITIALIZED);
            Output(new byte[d.GetDigestSize()], null, len);
            if (p == null)
                return;
            byte[] r = new byte[d.GetDigestSize()];
            Check(*len >= (ulong)r.Length, BUFFER_TOO_SMALL);
            d.DoFinal(r, 0);
            s.Digest = null;
            Output(r, p, len);
        }

        [UnmanagedCallersOnly(EntryPoint = "C_DigestUpdate")]
        static ulong C_DigestUpdate(ulong h, byte* data, ulong len) => Run(() => {
            Org.BouncyCastle.Crypto.IDigest d = S(h).Digest as Org.BouncyCastle.Crypto.IDigest;
            Check(d != null, OPERATION_NOT_INITIALIZED);
            d.BlockUpdate(new ReadOnlySpan<byte>(data, (int)len));
        });

        [UnmanagedCallersOnly(EntryPoint = "C_DigestFinal")]
        static ulong C_DigestFinal(ulong h, byte* p, ulong* len) => Run(() => DigestFinal(S(h), p, len));

        [UnmanagedCallersOnly(EntryPoint = "C_SignInit")]
        static ulong C_SignInit(ulong h, Mech* m, ulong key) => Run(() => {
            Session s = S(h);
            Check(s.Sign == null, OPERATION_ACTIVE);
            s.Sign = Mechanisms.SignInit(h, m->Type, key);
        });

        [UnmanagedCallersOnly(EntryPoint = "C_SignUpdate")]
        static ulong C_SignUpdate(ulong h, byte* data, ulong len) => Run(() => {
            Session s = S(h);
            Check(s.Sign != null && s.Sign.Digest != null, OPERATION_NOT_INITIALIZED);
            s.Sign.Digest.BlockUpdate(new ReadOnlySpan<byte>(data, (int)len));
        });

        /// <summary>Signs once the buffer is large enough; a length query leaves the operation active</summary>
        static void SignFinal(Session s, byte[] hash, byte* p, ulong* len)
        {
            Check(s.Sign != null, OPERATION_NOT_INITIALIZED);
            int n = Mechanisms.SignatureLength(s.Sign);
            Output(new byte[n], null, len);
            if (p == null)
                return;
            Check(*len >= (ulong)n, BUFFER_TOO_SMALL);
            Mechanisms.SignOp op = s.Sign;
            s.Sign = null;
            Output(Mechanisms.Sign(op, hash), p, len);
        }

        [UnmanagedCallersOnly(EntryPoint = "C_SignFinal")]
        static ulong C_SignFinal(ulong h, byte* p, ulong* len) => Run(() => SignFinal(S(h), null, p, len));

        [UnmanagedCallersOnly(EntryPoint = "C_Sign")]
        static ulong C_Sign(ulong h, byte* data, ulong dataLen, byte* p, ulong* len) => Run(() => {
            Session s = S(h);
            byte[] d = Bytes(data, dataLen);
            if (s.Sign != null && s.Sign.Digest != null && p != null) {
                s.Sign.Digest.BlockUpdate(d, 0, d.Length);
                d = null;
            }
            SignFinal(s, d, p, len);
        });

        [UnmanagedCallersOnly(EntryPoint = "C_GenerateKeyPair")]
        static ulong C_GenerateKeyPair(ulong h, Mech* m, Attr* pub, ulong nPub, Attr* priv, ulong nPriv, ulong* hPub, ulong* hPriv) => Run(() => {
            S(h);
            Check(m->Type == Mechanisms.DSTU4145_KEY_PAIR_GEN, MECHANISM_INVALID);
            Mechanisms.GenerateKeyPair(h, Template(pub, nPub), Template(priv, nPriv), out *hPub, out *hPriv);
        });

        [UnmanagedCallersOnly(EntryPoint = "C_DeriveKey")]
        static ulong C_DeriveKey(ulong h, Mech* m, ulong key, Attr* t, ulong n, ulong* ph) => Run(() => {
            S(h);
            // CK_ECDH1_DERIVE_PARAMS: kdf, ulSharedDataLen, pSharedData, ulPublicDataLen, pPublicData
            Check(m->Param != null && m->ParamLen >= 40, MECHANISM_PARAM_INVALID);
            ulong* dp = (ulong*)m->Param;
            *ph = Mechanisms.Derive(h, m->Type, dp[0], Bytes((byte*)dp[2], dp[1]), Bytes((byte*)dp[4], dp[3]), key, Template(t, n));
        });

        [UnmanagedCallersOnly(EntryPoint = "C_UnwrapKey")]
        static ulong C_UnwrapKey(ulong h, Mech* m, ulong unwrapping, byte* wrapped, ulong wLen, Attr* t, ulong n, ulong* ph) => Run(() =>
            *ph = Mechanisms.Unwrap(h, m->Type, unwrapping, Bytes(wrapped, wLen) ?? new byte[0], Template(t, n)));
    }
}
