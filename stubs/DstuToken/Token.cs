// Stand-in for the DSTU hardware token (a Ukrainian crypto token reached through its PKCS#11 module):
// one slot with one token, its sessions, PIN login and object store. The vendor mechanisms are in Mechanisms.cs,
// the exported C_* functions in Exports.cs. State lives in the memory of the process that loads the module.
// Its user PIN is 12345678 (seven tries), its label "DSTU token".
using System;
using System.Collections.Generic;
using System.Linq;

namespace DstuToken
{
    /// <summary>A PKCS#11 error: the CKR code returned to the caller</summary>
    sealed class Ckr : Exception
    {
        public readonly uint Rv;
        public Ckr(uint rv) { Rv = rv; }
    }

    sealed class Obj
    {
        public readonly Dictionary<ulong, byte[]> A = new Dictionary<ulong, byte[]>();
        public ulong Owner;     // the session of a session object (CKA_TOKEN false), 0 for token objects
        public byte[] Get(ulong t) { byte[] v; return A.TryGetValue(t, out v) ? v : null; }
        public bool Flag(ulong t) { byte[] v = Get(t); return v != null && v.Length > 0 && v[0] != 0; }
        public ulong Ulong(ulong t) { byte[] v = Get(t); return v == null ? ulong.MaxValue : BitConverter.ToUInt64(v, 0); }
    }

    sealed class Session
    {
        public ulong Flags;
        public List<ulong> Found;
        public object Digest;           // GOST 34.311 digest of C_DigestInit
        public Mechanisms.SignOp Sign;  // the signing operation of C_SignInit
    }

    static class Token
    {
        public const ulong Slot = 1;
#if WINDOWS_ABI
        public const int UL = 4, Pack = 1;      // CK_ULONG and the structures' packing of cryptoki.h on Windows
#else
        public const int UL = 8, Pack = 0;
#endif
        public const uint OK = 0, SLOT_ID_INVALID = 3, GENERAL_ERROR = 5, ARGUMENTS_BAD = 7, ATTRIBUTE_READ_ONLY = 0x10, ATTRIBUTE_SENSITIVE = 0x11,
            ATTRIBUTE_TYPE_INVALID = 0x12, KEY_HANDLE_INVALID = 0x60,
            KEY_TYPE_INCONSISTENT = 0x63, KEY_FUNCTION_NOT_PERMITTED = 0x68, MECHANISM_INVALID = 0x70, MECHANISM_PARAM_INVALID = 0x71,
            OBJECT_HANDLE_INVALID = 0x82, OPERATION_ACTIVE = 0x90, OPERATION_NOT_INITIALIZED = 0x91, PIN_INCORRECT = 0xA0,
            PIN_LEN_RANGE = 0xA2, PIN_LOCKED = 0xA4, SESSION_HANDLE_INVALID = 0xB3, SESSION_PARALLEL_NOT_SUPPORTED = 0xB4, SESSION_READ_ONLY = 0xB5,
            TEMPLATE_INCOMPLETE = 0xD0, USER_ALREADY_LOGGED_IN = 0x100, USER_NOT_LOGGED_IN = 0x101, USER_TYPE_INVALID = 0x103,
            WRAPPED_KEY_INVALID = 0x110, DOMAIN_PARAMS_INVALID = 0x130, BUFFER_TOO_SMALL = 0x150,
            NOT_INITIALIZED = 0x190, ALREADY_INITIALIZED = 0x191;
        public const ulong CLASS = 0, TOKEN = 1, PRIVATE = 2, VALUE = 0x11, KEY_TYPE = 0x100,
            SENSITIVE = 0x103, SIGN = 0x108, DERIVE = 0x10C, EXTRACTABLE = 0x162, EC_PARAMS = 0x180, EC_POINT = 0x181;
        public const ulong CKO_PUBLIC_KEY = 2, CKO_PRIVATE_KEY = 3, CKO_SECRET_KEY = 4;
        /// <summary>Attributes whose value is a CK_ULONG: stored as 8 bytes, a 4-byte value is widened; read as UL bytes</summary>
        static readonly ulong[] ulongTypes = { CLASS, 0x80, KEY_TYPE, 0x121, 0x161 };

        public static readonly object Gate = new object();
        public static bool Initialized, LoggedIn;
        public static string Pin = "12345678";
        /// <summary>PIN tries left: after a wrong PIN the program reads 0x63C0 | tries in ulDeviceError and tells 1..6 of them</summary>
        public const int MaxTries = 7;
        public static int Tries = MaxTries;
        public const string Label = "DSTU token";
        public static readonly Dictionary<ulong, Obj> Objects = new Dictionary<ulong, Obj>();
        public static readonly Dictionary<ulong, Session> Sessions = new Dictionary<ulong, Session>();
        static ulong nextHandle = 1;

        public static void Check(bool ok, uint rv) { if (!ok) throw new Ckr(rv); }

        public static void Initialize()
        {
            Check(!Initialized, ALREADY_INITIALIZED);
            Initialized = true;
        }

        public static Session S(ulong h)
        {
            Session s;
            Check(Initialized, NOT_INITIALIZED);
            Check(Sessions.TryGetValue(h, out s), SESSION_HANDLE_INVALID);
            return s;
        }

        public static ulong OpenSession(ulong slot, ulong flags)
        {
            Check(Initialized, NOT_INITIALIZED);
            Check(slot == Slot, SLOT_ID_INVALID);
            Check((flags & 4) != 0, SESSION_PARALLEL_NOT_SUPPORTED);     // CKF_SERIAL_SESSION
            ulong h = nextHandle++;
            Sessions[h] = new Session { Flags = flags };
            return h;
        }

        public static void CloseSession(ulong h)
        {
            S(h);
            Sessions.Remove(h);
            foreach (var o in Objects.Where(o => o.Value.Owner == h).ToArray())
                Objects.Remove(o.Key);
            if (Sessions.Count == 0)
                LoggedIn = false;
        }

        /// <summary>CKS_RO_PUBLIC_SESSION .. CKS_RW_USER_FUNCTIONS</summary>
        public static ulong State(Session s) { return ((s.Flags & 2) != 0 ? 2u : 0u) + (LoggedIn ? 1u : 0u); }

        public static void Login(ulong h, ulong user, string pin)
        {
            S(h);
            Check(user == 1, USER_TYPE_INVALID);
            Check(!LoggedIn, USER_ALREADY_LOGGED_IN);
            Check(Tries > 0, PIN_LOCKED);
            Tries = pin == Pin ? MaxTries : Tries - 1;
            Check(pin == Pin, PIN_INCORRECT);
            LoggedIn = true;
        }

        public static void Logout(ulong h)
        {
            S(h);
            Check(LoggedIn, USER_NOT_LOGGED_IN);
            LoggedIn = false;
        }

        public static void SetPin(ulong h, string oldPin, string newPin)
        {
            Check((S(h).Flags & 2) != 0, SESSION_READ_ONLY);
            Check(oldPin == Pin, PIN_INCORRECT);
            Check(newPin.Length >= 4 && newPin.Length <= 32, PIN_LEN_RANGE);
            Pin = newPin;
        }

        /// <summary>An attribute value as stored: CK_ULONG values 8 bytes long</summary>
        public static byte[] Norm(ulong type, byte[] v)
        {
            if (v.Length == 4 && Array.IndexOf(ulongTypes, type) >= 0)
                return BitConverter.GetBytes((ulong)BitConverter.ToUInt32(v, 0));
            return v;
        }

        public static byte[] U(ulong v) { return BitConverter.GetBytes(v); }
        public static byte[] B(bool v) { return new[] { (byte)(v ? 1 : 0) }; }

        /// <summary>Stores a new object made of the template and the given attributes (the given ones win)</summary>
        public static ulong Add(ulong hSession, IEnumerable<KeyValuePair<ulong, byte[]>> template, params (ulong, byte[])[] set)
        {
            Obj o = new Obj();
            foreach (var a in template)
                o.A[a.Key] = Norm(a.Key, a.Value);
            foreach (var a in set)
                o.A[a.Item1] = a.Item2;
            if (!o.A.ContainsKey(TOKEN)) o.A[TOKEN] = B(false);
            if (!o.A.ContainsKey(PRIVATE)) o.A[PRIVATE] = B(o.Ulong(CLASS) == CKO_PRIVATE_KEY || o.Ulong(CLASS) == CKO_SECRET_KEY);
            Check(o.A.ContainsKey(CLASS), TEMPLATE_INCOMPLETE);
            Check(LoggedIn || !o.Flag(PRIVATE), USER_NOT_LOGGED_IN);
            Check(!o.Flag(TOKEN) || (S(hSession).Flags & 2) != 0, SESSION_READ_ONLY);
            o.Owner = o.Flag(TOKEN) ? 0 : hSession;
            ulong h = nextHandle++;
            Objects[h] = o;
            return h;
        }

        /// <summary>An object the session may see: private objects only when logged in</summary>
        public static Obj Get(ulong hSession, ulong hObject, uint rv = OBJECT_HANDLE_INVALID)
        {
            Obj o;
            S(hSession);
            Check(Objects.TryGetValue(hObject, out o) && (LoggedIn || !o.Flag(PRIVATE)), rv);
            return o;
        }

        public static void Destroy(ulong hSession, ulong hObject)
        {
            Get(hSession, hObject);
            Objects.Remove(hObject);
        }

        public static void FindInit(ulong hSession, Dictionary<ulong, byte[]> template)
        {
            Session s = S(hSession);
            Check(s.Found == null, OPERATION_ACTIVE);
            s.Found = Objects.Where(o => (LoggedIn || !o.Value.Flag(PRIVATE))
                    && template.All(t => o.Value.A.TryGetValue(t.Key, out byte[] v) && v.AsSpan().SequenceEqual(Norm(t.Key, t.Value))))
                .Select(o => o.Key).ToList();
        }

        public static ulong[] Find(ulong hSession, int max)
        {
            Session s = S(hSession);
            Check(s.Found != null, OPERATION_NOT_INITIALIZED);
            ulong[] r = s.Found.Take(max).ToArray();
            s.Found.RemoveRange(0, r.Length);
            return r;
        }

        public static void FindFinal(ulong hSession)
        {
            Session s = S(hSession);
            Check(s.Found != null, OPERATION_NOT_INITIALIZED);
            s.Found = null;
        }

        /// <summary>The value of an attribute or null when it may not be read (sensitive or not extractable)</summary>
        public static byte[] Read(Obj o, ulong type, out uint rv)
        {
            byte[] v = o.Get(type);
            rv = v == null ? ATTRIBUTE_TYPE_INVALID : OK;
            if (v != null && type == VALUE && (o.Flag(SENSITIVE) || (o.A.ContainsKey(EXTRACTABLE) && !o.Flag(EXTRACTABLE)))) {
                rv = ATTRIBUTE_SENSITIVE;
                v = null;
            }
            if (v != null && Array.IndexOf(ulongTypes, type) >= 0)
                v = v.Take(UL).ToArray();
            return v;
        }
    }
}
