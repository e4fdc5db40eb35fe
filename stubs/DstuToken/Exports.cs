// Stand-in for the DSTU hardware token: the C_* functions of its PKCS#11 module (v2.40 ABI of 64-bit Linux:
// CK_ULONG is 8 bytes, CK_ATTRIBUTE and CK_MECHANISM 24), exported by Native AOT. Token.cs holds the token.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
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
        static readonly IntPtr functionList = MakeFunctionList();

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

        [UnmanagedCallersOnly(EntryPoint = "C_Finalize")]
        static ulong C_Finalize(void* reserved) => Run(() => { Check(Initialized, NOT_INITIALIZED); Finalize_(); });

        [UnmanagedCallersOnly(EntryPoint = "C_GetInfo")]
        static ulong C_GetInfo(byte* p) => Run(() => {
            new Span<byte>(p, 88).Clear();
            p[0] = 2; p[1] = 40;
            Pad(p + 2, 32, "Security stand-in");
            Pad(p + 48, 32, "DSTU token stand-in");
        });

        [UnmanagedCallersOnly(EntryPoint = "C_GetFunctionList")]
        static ulong C_GetFunctionList(IntPtr* pp) { *pp = functionList; return OK; }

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

        [UnmanagedCallersOnly(EntryPoint = "C_CloseAllSessions")]
        static ulong C_CloseAllSessions(ulong slot) => Run(() => {
            Check(slot == Slot, SLOT_ID_INVALID);
            foreach (ulong h in new List<ulong>(Sessions.Keys))
                CloseSession(h);
        });

        [UnmanagedCallersOnly(EntryPoint = "C_GetSessionInfo")]
        static ulong C_GetSessionInfo(ulong h, byte* p) => Run(() => {
            Session s = S(h);
            *U(p, 0) = Slot;
            *U(p, 8) = State(s);
            *U(p, 16) = s.Flags;
            *U(p, 24) = 0;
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

        [UnmanagedCallersOnly(EntryPoint = "C_Digest")]
        static ulong C_Digest(ulong h, byte* data, ulong dataLen, byte* p, ulong* len) => Run(() => {
            Session s = S(h);
            Org.BouncyCastle.Crypto.IDigest d = s.Digest as Org.BouncyCastle.Crypto.IDigest;
            Check(d != null, OPERATION_NOT_INITIALIZED);
            if (p != null && *len >= (ulong)d.GetDigestSize())
                d.BlockUpdate(new ReadOnlySpan<byte>(data, (int)dataLen));
            DigestFinal(s, p, len);
        });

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

        [UnmanagedCallersOnly(EntryPoint = "C_WrapKey")]
        static ulong C_WrapKey(ulong h, Mech* m, ulong wrapping, ulong key, byte* p, ulong* len) => Run(() =>
            Output(Mechanisms.Wrap(h, m->Type, wrapping, key), p, len));

        [UnmanagedCallersOnly(EntryPoint = "C_UnwrapKey")]
        static ulong C_UnwrapKey(ulong h, Mech* m, ulong unwrapping, byte* wrapped, ulong wLen, Attr* t, ulong n, ulong* ph) => Run(() =>
            *ph = Mechanisms.Unwrap(h, m->Type, unwrapping, Bytes(wrapped, wLen) ?? new byte[0], Template(t, n)));

        [UnmanagedCallersOnly(EntryPoint = "C_GenerateRandom")]
        static ulong C_GenerateRandom(ulong h, byte* p, ulong len) => Run(() => { S(h); RandomNumberGenerator.Fill(new Span<byte>(p, (int)len)); });

        // Functions the token does not offer (symmetric encryption, verification on the token, dual functions,
        // secret key generation): CKR_FUNCTION_NOT_SUPPORTED. Declared without parameters: the C caller owns them.
        [UnmanagedCallersOnly(EntryPoint = "C_EncryptInit")] static ulong C_EncryptInit() => FUNCTION_NOT_SUPPORTED;
        [UnmanagedCallersOnly(EntryPoint = "C_Encrypt")] static ulong C_Encrypt() => FUNCTION_NOT_SUPPORTED;
        [UnmanagedCallersOnly(EntryPoint = "C_EncryptUpdate")] static ulong C_EncryptUpdate() => FUNCTION_NOT_SUPPORTED;
        [UnmanagedCallersOnly(EntryPoint = "C_EncryptFinal")] static ulong C_EncryptFinal() => FUNCTION_NOT_SUPPORTED;
        [UnmanagedCallersOnly(EntryPoint = "C_DecryptInit")] static ulong C_DecryptInit() => FUNCTION_NOT_SUPPORTED;
        [UnmanagedCallersOnly(EntryPoint = "C_Decrypt")] static ulong C_Decrypt() => FUNCTION_NOT_SUPPORTED;
        [UnmanagedCallersOnly(EntryPoint = "C_DecryptUpdate")] static ulong C_DecryptUpdate() => FUNCTION_NOT_SUPPORTED;
        [UnmanagedCallersOnly(EntryPoint = "C_DecryptFinal")] static ulong C_DecryptFinal() => FUNCTION_NOT_SUPPORTED;
        [UnmanagedCallersOnly(EntryPoint = "C_VerifyInit")] static ulong C_VerifyInit() => FUNCTION_NOT_SUPPORTED;
        [UnmanagedCallersOnly(EntryPoint = "C_Verify")] static ulong C_Verify() => FUNCTION_NOT_SUPPORTED;
        [UnmanagedCallersOnly(EntryPoint = "C_VerifyUpdate")] static ulong C_VerifyUpdate() => FUNCTION_NOT_SUPPORTED;
        [UnmanagedCallersOnly(EntryPoint = "C_VerifyFinal")] static ulong C_VerifyFinal() => FUNCTION_NOT_SUPPORTED;
        [UnmanagedCallersOnly(EntryPoint = "C_DigestEncryptUpdate")] static ulong C_DigestEncryptUpdate() => FUNCTION_NOT_SUPPORTED;
        [UnmanagedCallersOnly(EntryPoint = "C_DecryptDigestUpdate")] static ulong C_DecryptDigestUpdate() => FUNCTION_NOT_SUPPORTED;
        [UnmanagedCallersOnly(EntryPoint = "C_SignEncryptUpdate")] static ulong C_SignEncryptUpdate() => FUNCTION_NOT_SUPPORTED;
        [UnmanagedCallersOnly(EntryPoint = "C_DecryptVerifyUpdate")] static ulong C_DecryptVerifyUpdate() => FUNCTION_NOT_SUPPORTED;
        [UnmanagedCallersOnly(EntryPoint = "C_GenerateKey")] static ulong C_GenerateKey() => FUNCTION_NOT_SUPPORTED;
        [UnmanagedCallersOnly] static ulong NotSupported() => FUNCTION_NOT_SUPPORTED;

        /// <summary>CK_FUNCTION_LIST: version 2.40, then the 68 functions in the order of pkcs11f.h</summary>
        static IntPtr MakeFunctionList()
        {
            IntPtr ns = (IntPtr)(delegate* unmanaged<ulong>)&NotSupported;
            IntPtr[] f = {
                (IntPtr)(delegate* unmanaged<void*, ulong>)&C_Initialize, (IntPtr)(delegate* unmanaged<void*, ulong>)&C_Finalize,
                (IntPtr)(delegate* unmanaged<byte*, ulong>)&C_GetInfo, (IntPtr)(delegate* unmanaged<IntPtr*, ulong>)&C_GetFunctionList,
                (IntPtr)(delegate* unmanaged<byte, ulong*, ulong*, ulong>)&C_GetSlotList, (IntPtr)(delegate* unmanaged<ulong, byte*, ulong>)&C_GetSlotInfo,
                (IntPtr)(delegate* unmanaged<ulong, byte*, ulong>)&C_GetTokenInfo, ns, ns, ns, ns,  // mechanism list/info, InitToken, InitPIN
                (IntPtr)(delegate* unmanaged<ulong, byte*, ulong, byte*, ulong, ulong>)&C_SetPIN,
                (IntPtr)(delegate* unmanaged<ulong, ulong, void*, void*, ulong*, ulong>)&C_OpenSession,
                (IntPtr)(delegate* unmanaged<ulong, ulong>)&C_CloseSession, (IntPtr)(delegate* unmanaged<ulong, ulong>)&C_CloseAllSessions,
                (IntPtr)(delegate* unmanaged<ulong, byte*, ulong>)&C_GetSessionInfo, ns, ns,          // Get/SetOperationState
                (IntPtr)(delegate* unmanaged<ulong, ulong, byte*, ulong, ulong>)&C_Login, (IntPtr)(delegate* unmanaged<ulong, ulong>)&C_Logout,
                (IntPtr)(delegate* unmanaged<ulong, Attr*, ulong, ulong*, ulong>)&C_CreateObject, ns,  // CopyObject
                (IntPtr)(delegate* unmanaged<ulong, ulong, ulong>)&C_DestroyObject, ns,                // GetObjectSize
                (IntPtr)(delegate* unmanaged<ulong, ulong, Attr*, ulong, ulong>)&C_GetAttributeValue,
                (IntPtr)(delegate* unmanaged<ulong, ulong, Attr*, ulong, ulong>)&C_SetAttributeValue,
                (IntPtr)(delegate* unmanaged<ulong, Attr*, ulong, ulong>)&C_FindObjectsInit,
                (IntPtr)(delegate* unmanaged<ulong, ulong*, ulong, ulong*, ulong>)&C_FindObjects,
                (IntPtr)(delegate* unmanaged<ulong, ulong>)&C_FindObjectsFinal,
                ns, ns, ns, ns, ns, ns, ns, ns,                                                           // Encrypt*, Decrypt*
                (IntPtr)(delegate* unmanaged<ulong, Mech*, ulong>)&C_DigestInit,
                (IntPtr)(delegate* unmanaged<ulong, byte*, ulong, byte*, ulong*, ulong>)&C_Digest,
                (IntPtr)(delegate* unmanaged<ulong, byte*, ulong, ulong>)&C_DigestUpdate, ns,          // DigestKey
                (IntPtr)(delegate* unmanaged<ulong, byte*, ulong*, ulong>)&C_DigestFinal,
                (IntPtr)(delegate* unmanaged<ulong, Mech*, ulong, ulong>)&C_SignInit,
                (IntPtr)(delegate* unmanaged<ulong, byte*, ulong, byte*, ulong*, ulong>)&C_Sign,
                (IntPtr)(delegate* unmanaged<ulong, byte*, ulong, ulong>)&C_SignUpdate,
                (IntPtr)(delegate* unmanaged<ulong, byte*, ulong*, ulong>)&C_SignFinal, ns, ns,       // SignRecover*
                ns, ns, ns, ns, ns, ns, ns, ns, ns, ns, ns,                                               // Verify*, dual functions, GenerateKey
                (IntPtr)(delegate* unmanaged<ulong, Mech*, Attr*, ulong, Attr*, ulong, ulong*, ulong*, ulong>)&C_GenerateKeyPair,
                (IntPtr)(delegate* unmanaged<ulong, Mech*, ulong, ulong, byte*, ulong*, ulong>)&C_WrapKey,
                (IntPtr)(delegate* unmanaged<ulong, Mech*, ulong, byte*, ulong, Attr*, ulong, ulong*, ulong>)&C_UnwrapKey,
                (IntPtr)(delegate* unmanaged<ulong, Mech*, ulong, Attr*, ulong, ulong*, ulong>)&C_DeriveKey, ns,   // SeedRandom
                (IntPtr)(delegate* unmanaged<ulong, byte*, ulong, ulong>)&C_GenerateRandom, ns, ns, ns,     // function status, cancel, wait
            };
            IntPtr p = Marshal.AllocHGlobal(8 + 8 * f.Length);
            Marshal.WriteInt16(p, 0x2802);                  // CK_VERSION 2.40 (major, minor), padded to 8
            Marshal.Copy(f, 0, p + 8, f.Length);
            return p;
        }
    }
}
