/*
 * Binds the C_ entry points of a loaded PKCS#11 module and exposes them with uint handles and
 * values. Each public method converts its arguments to native CK_ULONG and builds attribute or
 * mechanism arrays in unmanaged memory through Native. It then calls the delegate fetched by F and
 * turns any nonzero return into a TokenException through check. Calls that return bytes go through
 * output, which asks for the length first and then fills a buffer, while info reads the fixed
 * CK_xxx_INFO layouts by offset. Initialize must run before other calls, object searches need
 * FindObjectsInit, FindObjects and FindObjectsFinal in that order, and each cryptographic
 * operation needs its Init call first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using CK_ULONG = System.Runtime.InteropServices.CULong;

namespace BridaVia.Pkcs11.Wrapper
{
    /// <summary>
    /// A loaded PKCS#11 module. Its C_ functions are bound by name (DelegateUtil) on first use.
    /// Callers keep uint values; every CK_ULONG crossing to the module (arguments, CK_ATTRIBUTE and
    /// CK_MECHANISM arrays, values of CK_ULONG attributes) has the platform's native size.
    /// Errors throw TokenException with the CKR code.
    /// </summary>
    public class Pkcs11Module
    {
        #region Cryptoki functions (bound by the delegate type's name)

        /// <summary>
        /// Each delegate type's name is the symbol looked up, so renaming a delegate breaks its
        /// binding. Returns and handles are CULong, whose size follows the platform's C unsigned
        /// long.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_Initialize(IntPtr pInitArgs);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_Finalize(IntPtr pReserved);
        /// <summary>
        /// Arrays marked In, Out are written back by the module; passing null asks for the count
        /// only.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_GetSlotList(byte tokenPresent, [In, Out] CK_ULONG[] pSlotList, ref CK_ULONG pulCount);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_GetSlotInfo(CK_ULONG slotID, IntPtr pInfo);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_GetTokenInfo(CK_ULONG slotID, IntPtr pInfo);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_OpenSession(CK_ULONG slotID, CK_ULONG flags, IntPtr pApplication, IntPtr notify, ref CK_ULONG phSession);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_CloseSession(CK_ULONG hSession);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_GetSessionInfo(CK_ULONG hSession, IntPtr pInfo);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_Login(CK_ULONG hSession, CK_ULONG userType, byte[] pPin, CK_ULONG ulPinLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_Logout(CK_ULONG hSession);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_SetPIN(CK_ULONG hSession, byte[] pOldPin, CK_ULONG ulOldLen, byte[] pNewPin, CK_ULONG ulNewLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_CreateObject(CK_ULONG hSession, IntPtr pTemplate, CK_ULONG ulCount, ref CK_ULONG phObject);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_DestroyObject(CK_ULONG hSession, CK_ULONG hObject);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_GetAttributeValue(CK_ULONG hSession, CK_ULONG hObject, IntPtr pTemplate, CK_ULONG ulCount);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_SetAttributeValue(CK_ULONG hSession, CK_ULONG hObject, IntPtr pTemplate, CK_ULONG ulCount);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_FindObjectsInit(CK_ULONG hSession, IntPtr pTemplate, CK_ULONG ulCount);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_FindObjects(CK_ULONG hSession, [In, Out] CK_ULONG[] phObject, CK_ULONG ulMaxObjectCount, ref CK_ULONG pulObjectCount);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_FindObjectsFinal(CK_ULONG hSession);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_EncryptInit(CK_ULONG hSession, IntPtr pMechanism, CK_ULONG hKey);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_Encrypt(CK_ULONG hSession, byte[] pData, CK_ULONG ulDataLen, [In, Out] byte[] pOut, ref CK_ULONG pulOutLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_EncryptUpdate(CK_ULONG hSession, byte[] pPart, CK_ULONG ulPartLen, [In, Out] byte[] pOut, ref CK_ULONG pulOutLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_EncryptFinal(CK_ULONG hSession, [In, Out] byte[] pOut, ref CK_ULONG pulOutLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_DecryptInit(CK_ULONG hSession, IntPtr pMechanism, CK_ULONG hKey);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_Decrypt(CK_ULONG hSession, byte[] pData, CK_ULONG ulDataLen, [In, Out] byte[] pOut, ref CK_ULONG pulOutLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_DecryptUpdate(CK_ULONG hSession, byte[] pPart, CK_ULONG ulPartLen, [In, Out] byte[] pOut, ref CK_ULONG pulOutLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_DecryptFinal(CK_ULONG hSession, [In, Out] byte[] pOut, ref CK_ULONG pulOutLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_DigestInit(CK_ULONG hSession, IntPtr pMechanism);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_Digest(CK_ULONG hSession, byte[] pData, CK_ULONG ulDataLen, [In, Out] byte[] pOut, ref CK_ULONG pulOutLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_DigestUpdate(CK_ULONG hSession, byte[] pPart, CK_ULONG ulPartLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_DigestFinal(CK_ULONG hSession, [In, Out] byte[] pOut, ref CK_ULONG pulOutLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_SignInit(CK_ULONG hSession, IntPtr pMechanism, CK_ULONG hKey);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_Sign(CK_ULONG hSession, byte[] pData, CK_ULONG ulDataLen, [In, Out] byte[] pOut, ref CK_ULONG pulOutLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_SignUpdate(CK_ULONG hSession, byte[] pPart, CK_ULONG ulPartLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_SignFinal(CK_ULONG hSession, [In, Out] byte[] pOut, ref CK_ULONG pulOutLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_VerifyInit(CK_ULONG hSession, IntPtr pMechanism, CK_ULONG hKey);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_Verify(CK_ULONG hSession, byte[] pData, CK_ULONG ulDataLen, byte[] pSignature, CK_ULONG ulSignatureLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_VerifyUpdate(CK_ULONG hSession, byte[] pPart, CK_ULONG ulPartLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_VerifyFinal(CK_ULONG hSession, byte[] pSignature, CK_ULONG ulSignatureLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_DigestEncryptUpdate(CK_ULONG hSession, byte[] pPart, CK_ULONG ulPartLen, [In, Out] byte[] pOut, ref CK_ULONG pulOutLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_DecryptDigestUpdate(CK_ULONG hSession, byte[] pPart, CK_ULONG ulPartLen, [In, Out] byte[] pOut, ref CK_ULONG pulOutLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_SignEncryptUpdate(CK_ULONG hSession, byte[] pPart, CK_ULONG ulPartLen, [In, Out] byte[] pOut, ref CK_ULONG pulOutLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_DecryptVerifyUpdate(CK_ULONG hSession, byte[] pPart, CK_ULONG ulPartLen, [In, Out] byte[] pOut, ref CK_ULONG pulOutLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_GenerateKey(CK_ULONG hSession, IntPtr pMechanism, IntPtr pTemplate, CK_ULONG ulCount, ref CK_ULONG phKey);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_GenerateKeyPair(CK_ULONG hSession, IntPtr pMechanism, IntPtr pPublicTemplate, CK_ULONG ulPublicCount,
            IntPtr pPrivateTemplate, CK_ULONG ulPrivateCount, ref CK_ULONG phPublicKey, ref CK_ULONG phPrivateKey);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_WrapKey(CK_ULONG hSession, IntPtr pMechanism, CK_ULONG hWrappingKey, CK_ULONG hKey, [In, Out] byte[] pOut, ref CK_ULONG pulOutLen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_UnwrapKey(CK_ULONG hSession, IntPtr pMechanism, CK_ULONG hUnwrappingKey, byte[] pWrappedKey, CK_ULONG ulWrappedKeyLen,
            IntPtr pTemplate, CK_ULONG ulCount, ref CK_ULONG phKey);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_DeriveKey(CK_ULONG hSession, IntPtr pMechanism, CK_ULONG hBaseKey, IntPtr pTemplate, CK_ULONG ulCount, ref CK_ULONG phKey);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate CK_ULONG C_GenerateRandom(CK_ULONG hSession, [In, Out] byte[] pRandom, CK_ULONG ulRandomLen);

        #endregion

        #region Native layouts

        /// <summary>Size of the native CK_ULONG (4 on Windows, the pointer size elsewhere)</summary>
        private static readonly int UL = Marshal.SizeOf<CK_ULONG>();
        /// <summary>Size of a native CK_ATTRIBUTE or CK_MECHANISM (packed to 1 byte on Windows, as cryptoki.h does)</summary>
        private static readonly int ITEM = 2 * UL + IntPtr.Size;
        /// <summary>Attribute types whose value is a CK_ULONG (class, certificate type/category, key type, bits, lengths, mechanism)</summary>
        private static readonly uint[] ulongAttributes = { 0x0, 0x80, 0x87, 0x100, 0x121, 0x133, 0x134, 0x160, 0x161, 0x166, 0x300, 0x500 };

        private static CK_ULONG ul(uint value) { return new CK_ULONG(value); }
        /// <summary>
        /// A null array goes with length 0, so optional buffers can be omitted.
        /// </summary>
        private static CK_ULONG len(byte[] data) { return new CK_ULONG(data == null ? 0u : (uint)data.Length); }

        /// <summary>
        /// On 8-byte platforms the uint is zero-extended to 64 bits.
        /// </summary>
        private static void putUL(IntPtr p, int offset, uint value)
        {
            if (UL == 8) Marshal.WriteInt64(p, offset, value); else Marshal.WriteInt32(p, offset, (int)value);
        }

        /// <summary>
        /// Only the low 32 bits of an 8-byte CK_ULONG are kept.
        /// </summary>
        private static uint getUL(IntPtr p, int offset)
        {
            return UL == 8 ? (uint)Marshal.ReadInt64(p, offset) : (uint)Marshal.ReadInt32(p, offset);
        }

        /// <summary>
        /// True only where CK_ULONG is 8 bytes and the caller gave a 4-byte value for a listed
        /// type, for example type 0x0 with length 4 on 64-bit Linux.
        /// </summary>
        private static bool widened(uint type, uint length)
        {
            return UL == 8 && length == 4 && Array.IndexOf(ulongAttributes, type) >= 0;
        }

        /// <summary>A CK_ATTRIBUTE array (or one CK_MECHANISM) in the native layout; 4-byte CK_ULONG values are widened</summary>
        private sealed class Native : IDisposable
        {
            /// <summary>
            /// Start of the unmanaged array, ITEM bytes per entry.
            /// </summary>
            internal readonly IntPtr p;
            /// <summary>
            /// Entry count passed as ulCount; it stays 0 for a mechanism.
            /// </summary>
            internal readonly CK_ULONG count;
            /// <summary>
            /// 8-byte copies made for widened values, freed in Dispose; the caller's own value
            /// buffers are not freed here.
            /// </summary>
            private readonly List<IntPtr> wide = new List<IntPtr>();

            internal Native(CK_ATTRIBUTE[] template)
            {
                int n = template == null ? 0 : template.Length;
                // At least one entry is allocated, so a null or empty template still yields a
                // valid pointer with count 0. Each entry is ITEM bytes: 12 on 32-bit, 16 on 64-bit
                // Windows and 24 on 64-bit Linux.
                p = Marshal.AllocHGlobal(Math.Max(n, 1) * ITEM);
                count = ul((uint)n);
                for (int i = 0; i < n; i++)
                    set(i, template[i]);
            }

            internal Native(CK_MECHANISM mech)
            {
                p = Marshal.AllocHGlobal(ITEM);
                // The parameter block is passed through as is; its length is not widened.
                write(0, mech.mechanism, mech.pParameter, mech.ulParameterLen);
            }

            internal void set(int i, CK_ATTRIBUTE a)
            {
                IntPtr value = a.pValue;
                uint length = a.ulValueLen;
                // A 4-byte CK_ULONG value is copied, zero-extended, into a new 8-byte buffer owned
                // by this object, and the entry points there with length 8. A null value (a length
                // query) is left alone.
                if (value != IntPtr.Zero && widened(a.type, length)) {
                    value = Marshal.AllocHGlobal(8);
                    wide.Add(value);
                    Marshal.WriteInt64(value, (uint)Marshal.ReadInt32(a.pValue));
                    length = 8;
                }
                write(i, a.type, value, length);
            }

            /// <summary>
            /// An entry is the type, then the value pointer at offset UL, then the length at UL
            /// plus the pointer size.
            /// </summary>
            private void write(int i, uint type, IntPtr value, uint length)
            {
                putUL(p, i * ITEM, type);
                Marshal.WriteIntPtr(p, i * ITEM + UL, value);
                putUL(p, i * ITEM + UL + IntPtr.Size, length);
            }

            /// <summary>
            /// These read back what the module wrote into an entry, for GetAttributeValue.
            /// </summary>
            internal IntPtr value(int i) { return Marshal.ReadIntPtr(p, i * ITEM + UL); }
            internal uint length(int i) { return getUL(p, i * ITEM + UL + IntPtr.Size); }

            public void Dispose()
            {
                foreach (IntPtr w in wide)
                    Marshal.FreeHGlobal(w);
                Marshal.FreeHGlobal(p);
            }
        }

        #endregion

        /// <summary>
        /// Handle of the loaded library, from which every function is bound.
        /// </summary>
        private readonly IntPtr hLib;
        /// <summary>
        /// Bound delegates keyed by delegate type; later calls reuse the stored delegate.
        /// </summary>
        private readonly ConcurrentDictionary<Type, Delegate> functions = new ConcurrentDictionary<Type, Delegate>();

        protected Pkcs11Module(IntPtr hLib)
        {
            this.hLib = hLib;
        }

        private T F<T>() where T : Delegate
        {
            return (T)functions.GetOrAdd(typeof(T), t => DelegateUtil.GetDelegate(hLib, t));
        }

        /// <summary>
        /// CKR_OK is 0; any other code becomes a TokenException carrying it, cut to 32 bits.
        /// </summary>
        private static void check(CK_ULONG rv)
        {
            if (rv.Value != 0)
                throw new TokenException((CKR)(uint)rv.Value);
        }

        private delegate CK_ULONG OutputCall(byte[] pOut, ref CK_ULONG pulOutLen);

        /// <summary>Calls twice: for the output length, then for the output</summary>
        private static byte[] output(OutputCall call)
        {
            CK_ULONG n = default;
            // The first call, with a null buffer, gets the needed length in n.
            check(call(null, ref n));
            byte[] result = new byte[(int)n.Value];
            check(call(result, ref n));
            // The second call sets n to the bytes actually written, which may be fewer than
            // reported, so the array is trimmed; for example a reported 256 with 32 written gives
            // 32 bytes.
            Array.Resize(ref result, (int)n.Value);
            return result;
        }

        /// <summary>Calls with a buffer larger than any CK_xxx_INFO and reads it</summary>
        private static T info<T>(Func<IntPtr, CK_ULONG> call, Func<IntPtr, T> read)
        {
            // 512 bytes holds each CK_xxx_INFO read here; the buffer is freed even when check
            // throws.
            IntPtr p = Marshal.AllocHGlobal(512);
            try {
                check(call(p));
                return read(p);
            } finally {
                Marshal.FreeHGlobal(p);
            }
        }

        private static byte[] bytes(IntPtr p, int offset, int count)
        {
            byte[] b = new byte[count];
            Marshal.Copy(p + offset, b, 0, count);
            return b;
        }

        public static Pkcs11Module GetInstance(string path)
        {
            // LoadLibrary gives zero on failure, which is reported as a plain Exception naming the
            // path.
            IntPtr h = KernelUtil.LoadLibrary(path);
            if (h == IntPtr.Zero)
                throw new Exception(path + " could not be loaded");
            return new Pkcs11Module(h);
        }

        #region General, slots and tokens

        public void Initialize()
        {
            // CK_C_INITIALIZE_ARGS without mutex callbacks, CKF_OS_LOCKING_OK: finalizers close sessions from their own thread
            IntPtr args = Marshal.AllocHGlobal(64);
            try {
                // Zeroing the 64-byte block makes the four callback pointers and pReserved null.
                Marshal.Copy(new byte[64], 0, args, 64);
                // flags follows the four function pointers, at offset 4 × pointer size; 0x2 is the
                // OS-locking flag named above.
                putUL(args, 4 * IntPtr.Size, 0x2);
                CK_ULONG rv = F<C_Initialize>()(args);
                if (rv.Value != (uint)CKR.CRYPTOKI_ALREADY_INITIALIZED)   // a module already opened by another store in the process
                    check(rv);
            } finally {
                Marshal.FreeHGlobal(args);
            }
        }

        public void Finalize_()
        {
            check(F<C_Finalize>()(IntPtr.Zero));
        }

        public List<uint> GetSlotList(bool tokenPresent)
        {
            byte present = (byte)(tokenPresent ? 1 : 0);
            CK_ULONG n = default;
            // The first call asks for the count and the second fills the ids. n is updated to the
            // number written, which bounds the copy.
            check(F<C_GetSlotList>()(present, null, ref n));
            CK_ULONG[] ids = new CK_ULONG[(int)n.Value];
            check(F<C_GetSlotList>()(present, ids, ref n));
            List<uint> slots = new List<uint>();
            for (int i = 0; i < (int)n.Value; i++)
                slots.Add((uint)ids[i].Value);
            return slots;
        }

        public CK_SLOT_INFO GetSlotInfo(uint slotId)
        {
            // slotDescription is the first 64 bytes and manufacturerID's 32 bytes follow, so flags
            // sits at offset 96.
            return info(p => F<C_GetSlotInfo>()(ul(slotId), p), p => new CK_SLOT_INFO {
                slotDescription = bytes(p, 0, 64), flags = getUL(p, 96) });
        }

        /// <summary>
        /// The four character fields take 96 bytes and flags follows. ulMaxPinLen is the fifth
        /// CK_ULONG after flags, at 96 + 5 × UL, for example 136 with an 8-byte CK_ULONG.
        /// </summary>
        public CK_TOKEN_INFO GetTokenInfo(uint slotId)
        {
            // label[32] manufacturerID[32] model[16] serialNumber[16] flags ulMaxSessionCount ... ulMaxPinLen ulMinPinLen
            return info(p => F<C_GetTokenInfo>()(ul(slotId), p), p => new CK_TOKEN_INFO {
                label = bytes(p, 0, 32), serialNumber = bytes(p, 80, 16), flags = getUL(p, 96),
                ulMaxPinLen = getUL(p, 96 + 5 * UL), ulMinPinLen = getUL(p, 96 + 6 * UL) });
        }

        #endregion

        #region Sessions

        public uint OpenSession(uint slotId, uint flags, bool readOnly)
        {
            // CKF_SERIAL_SESSION is always added, as PKCS#11 requires; readOnly clears the
            // read-write flag even if the caller set it.
            flags |= (uint)Pkcs11Constants.CK_SESSION_ATTRIBUTE_FLAGS.CKF_SERIAL_SESSION;
            if (readOnly)
                flags &= ~(uint)Pkcs11Constants.CK_SESSION_ATTRIBUTE_FLAGS.CKF_RW_SESSION;
            CK_ULONG h = default;
            check(F<C_OpenSession>()(ul(slotId), ul(flags), IntPtr.Zero, IntPtr.Zero, ref h));
            return (uint)h.Value;
        }

        public CK_SESSION_INFO GetSessionInfo(uint hSession)
        {
            // CK_SESSION_INFO is slotID, state, flags and ulDeviceError, so the device error is
            // the fourth CK_ULONG.
            return info(p => F<C_GetSessionInfo>()(ul(hSession), p), p => new CK_SESSION_INFO {
                slotID = getUL(p, 0), state = getUL(p, UL), ulDeviceError = getUL(p, 3 * UL) });
        }

        public void CloseSession(uint hSession)
        {
            check(F<C_CloseSession>()(ul(hSession)));
        }

        public void CloseSessionSilent(uint hSession)
        {
            // Every failure is swallowed, including closing a session that is already closed.
            try {
                CloseSession(hSession);
            } catch (Exception) {
            }
        }

        public void Login(uint hSession, CKU userType, string pin)
        {
            // The PIN goes as UTF-8 bytes without a terminator; a null PIN is passed as a null
            // pointer with length 0.
            byte[] p = pin == null ? null : Encoding.UTF8.GetBytes(pin);
            check(F<C_Login>()(ul(hSession), ul((uint)userType), p, len(p)));
        }

        public void Logout(uint hSession)
        {
            check(F<C_Logout>()(ul(hSession)));
        }

        public void SetPIN(uint hSession, string oldPin, string newPin)
        {
            byte[] o = oldPin == null ? null : Encoding.UTF8.GetBytes(oldPin);
            byte[] n = newPin == null ? null : Encoding.UTF8.GetBytes(newPin);
            check(F<C_SetPIN>()(ul(hSession), o, len(o), n, len(n)));
        }

        #endregion

        #region Objects

        public uint CreateObject(uint hSession, CK_ATTRIBUTE[] template)
        {
            CK_ULONG h = default;
            // The native template lives only for the call; the new handle comes back through h.
            using (Native t = new Native(template))
                check(F<C_CreateObject>()(ul(hSession), t.p, t.count, ref h));
            return (uint)h.Value;
        }

        public void DestroyObject(uint hSession, uint hObject)
        {
            check(F<C_DestroyObject>()(ul(hSession), ul(hObject)));
        }

        /// <summary>
        /// Reads attribute values into the caller's array (in place; also returned). A zero pValue is allocated
        /// here with KernelUtil.AllocHGlobal for the value's length; the caller frees it. CK_ULONG values come back as 4 bytes.
        /// </summary>
        public CK_ATTRIBUTE[] GetAttributeValue(uint hSession, uint hObject, CK_ATTRIBUTE[] template)
        {
            using (Native t = new Native(template)) {
                // When any value pointer is zero, a first call fetches the lengths. Each such
                // entry then gets a buffer of that length, at least 1 byte, and is rewritten in
                // the native array before the second call.
                if (Array.Exists(template, a => a.pValue == IntPtr.Zero)) {
                    check(F<C_GetAttributeValue>()(ul(hSession), ul(hObject), t.p, t.count));
                    for (int i = 0; i < template.Length; i++) {
                        if (template[i].pValue != IntPtr.Zero)
                            continue;
                        template[i].ulValueLen = t.length(i);
                        template[i].pValue = KernelUtil.AllocHGlobal((int)Math.Max(template[i].ulValueLen, 1));
                        // set rewrites the native entry. A buffer of the module's reported length
                        // is not widened unless that length is 4.
                        t.set(i, template[i]);
                    }
                }
                check(F<C_GetAttributeValue>()(ul(hSession), ul(hObject), t.p, t.count));
                for (int i = 0; i < template.Length; i++) {
                    uint length = t.length(i);
                    // An 8-byte reply for a listed CK_ULONG type is narrowed to 4 bytes in the
                    // caller's buffer: the 64-bit value is read through the entry's pointer and
                    // its low 32 bits are written back, so a value of 3 comes back as a 4-byte 3.
                    if (length == 8 && widened(template[i].type, 4)) {
                        Marshal.WriteInt32(template[i].pValue, (int)Marshal.ReadInt64(t.value(i)));
                        length = 4;
                    }
                    template[i].ulValueLen = length;
                }
            }
            return template;
        }

        public void SetAttributeValue(uint hSession, uint hObject, CK_ATTRIBUTE[] template)
        {
            using (Native t = new Native(template))
                check(F<C_SetAttributeValue>()(ul(hSession), ul(hObject), t.p, t.count));
        }

        public void FindObjectsInit(uint hSession, CK_ATTRIBUTE[] template)
        {
            using (Native t = new Native(template))
                check(F<C_FindObjectsInit>()(ul(hSession), t.p, t.count));
        }

        public uint[] FindObjects(uint hSession, uint maxCount)
        {
            // There is room for maxCount handles, and n tells how many were returned; an empty
            // array means the search found no more objects.
            CK_ULONG[] found = new CK_ULONG[maxCount];
            CK_ULONG n = default;
            check(F<C_FindObjects>()(ul(hSession), found, ul(maxCount), ref n));
            uint[] objects = new uint[(int)n.Value];
            for (int i = 0; i < objects.Length; i++)
                objects[i] = (uint)found[i].Value;
            return objects;
        }

        public void FindObjectsFinal(uint hSession)
        {
            check(F<C_FindObjectsFinal>()(ul(hSession)));
        }

        #endregion

        #region Keys

        public void GenerateRandom(uint hSession, byte[] buffer)
        {
            // Fills the caller's buffer in place, as many bytes as it holds.
            check(F<C_GenerateRandom>()(ul(hSession), buffer, len(buffer)));
        }

        public void GenerateKeyPair(uint hSession, CK_MECHANISM mech, CK_ATTRIBUTE[] publicTemplate, CK_ATTRIBUTE[] privateTemplate,
            out uint hPublicKey, out uint hPrivateKey)
        {
            CK_ULONG hPub = default, hPriv = default;
            // The mechanism and both templates stay allocated until the call returns, then are
            // freed in reverse order.
            using (Native m = new Native(mech))
            using (Native pub = new Native(publicTemplate))
            using (Native priv = new Native(privateTemplate))
                check(F<C_GenerateKeyPair>()(ul(hSession), m.p, pub.p, pub.count, priv.p, priv.count, ref hPub, ref hPriv));
            hPublicKey = (uint)hPub.Value;
            hPrivateKey = (uint)hPriv.Value;
        }

        public uint GenerateKey(uint hSession, CK_MECHANISM mech, CK_ATTRIBUTE[] template)
        {
            CK_ULONG h = default;
            using (Native m = new Native(mech))
            using (Native t = new Native(template))
                check(F<C_GenerateKey>()(ul(hSession), m.p, t.p, t.count, ref h));
            return (uint)h.Value;
        }

        public byte[] WrapKey(uint hSession, CK_MECHANISM mech, uint hWrappingKey, uint hKey)
        {
            // The return sits inside using, so the mechanism stays allocated across both calls
            // made by output.
            using (Native m = new Native(mech))
                return output((byte[] o, ref CK_ULONG n) => F<C_WrapKey>()(ul(hSession), m.p, ul(hWrappingKey), ul(hKey), o, ref n));
        }

        public uint UnwrapKey(uint hSession, CK_MECHANISM mech, uint hUnwrappingKey, byte[] wrappedKey, CK_ATTRIBUTE[] template)
        {
            CK_ULONG h = default;
            using (Native m = new Native(mech))
            using (Native t = new Native(template))
                check(F<C_UnwrapKey>()(ul(hSession), m.p, ul(hUnwrappingKey), wrappedKey, len(wrappedKey), t.p, t.count, ref h));
            return (uint)h.Value;
        }

        public uint DeriveKey(uint hSession, CK_MECHANISM mech, uint hBaseKey, CK_ATTRIBUTE[] template)
        {
            CK_ULONG h = default;
            using (Native m = new Native(mech))
            using (Native t = new Native(template))
                check(F<C_DeriveKey>()(ul(hSession), m.p, ul(hBaseKey), t.p, t.count, ref h));
            return (uint)h.Value;
        }

        #endregion

        #region Cryptographic operations

        /// <summary>
        /// Each operation needs its Init on the session before the single-part call or the Update
        /// and Final calls below.
        /// </summary>
        public void DigestInit(uint hSession, CK_MECHANISM mech)
        {
            using (Native m = new Native(mech))
                check(F<C_DigestInit>()(ul(hSession), m.p));
        }

        public void SignInit(uint hSession, CK_MECHANISM mech, uint hKey)
        {
            using (Native m = new Native(mech))
                check(F<C_SignInit>()(ul(hSession), m.p, ul(hKey)));
        }

        public void VerifyInit(uint hSession, CK_MECHANISM mech, uint hKey)
        {
            using (Native m = new Native(mech))
                check(F<C_VerifyInit>()(ul(hSession), m.p, ul(hKey)));
        }

        public void EncryptInit(uint hSession, CK_MECHANISM mech, uint hKey)
        {
            using (Native m = new Native(mech))
                check(F<C_EncryptInit>()(ul(hSession), m.p, ul(hKey)));
        }

        public void DecryptInit(uint hSession, CK_MECHANISM mech, uint hKey)
        {
            using (Native m = new Native(mech))
                check(F<C_DecryptInit>()(ul(hSession), m.p, ul(hKey)));
        }

        /// <summary>
        /// A single-part call ends the operation; Update calls feed input piece by piece, and Final
        /// produces the result.
        /// </summary>
        public byte[] Digest(uint h, byte[] data) { return output((byte[] o, ref CK_ULONG n) => F<C_Digest>()(ul(h), data, len(data), o, ref n)); }
        public void DigestUpdate(uint h, byte[] part) { check(F<C_DigestUpdate>()(ul(h), part, len(part))); }
        public byte[] DigestFinal(uint h) { return output((byte[] o, ref CK_ULONG n) => F<C_DigestFinal>()(ul(h), o, ref n)); }

        public byte[] Sign(uint h, byte[] data) { return output((byte[] o, ref CK_ULONG n) => F<C_Sign>()(ul(h), data, len(data), o, ref n)); }
        public void SignUpdate(uint h, byte[] part) { check(F<C_SignUpdate>()(ul(h), part, len(part))); }
        public byte[] SignFinal(uint h) { return output((byte[] o, ref CK_ULONG n) => F<C_SignFinal>()(ul(h), o, ref n)); }

        /// <summary>
        /// The outcome comes only through the return code: a mismatch is a nonzero code, so check
        /// throws.
        /// </summary>
        public void Verify(uint h, byte[] data, byte[] signature) { check(F<C_Verify>()(ul(h), data, len(data), signature, len(signature))); }
        public void VerifyUpdate(uint h, byte[] part) { check(F<C_VerifyUpdate>()(ul(h), part, len(part))); }
        public void VerifyFinal(uint h, byte[] signature) { check(F<C_VerifyFinal>()(ul(h), signature, len(signature))); }

        public byte[] Encrypt(uint h, byte[] data) { return output((byte[] o, ref CK_ULONG n) => F<C_Encrypt>()(ul(h), data, len(data), o, ref n)); }
        /// <summary>
        /// Update calls may return output for each part, sized by the two-call pattern.
        /// </summary>
        public byte[] EncryptUpdate(uint h, byte[] part) { return output((byte[] o, ref CK_ULONG n) => F<C_EncryptUpdate>()(ul(h), part, len(part), o, ref n)); }
        public byte[] EncryptFinal(uint h) { return output((byte[] o, ref CK_ULONG n) => F<C_EncryptFinal>()(ul(h), o, ref n)); }

        public byte[] Decrypt(uint h, byte[] data) { return output((byte[] o, ref CK_ULONG n) => F<C_Decrypt>()(ul(h), data, len(data), o, ref n)); }
        public byte[] DecryptUpdate(uint h, byte[] part) { return output((byte[] o, ref CK_ULONG n) => F<C_DecryptUpdate>()(ul(h), part, len(part), o, ref n)); }
        public byte[] DecryptFinal(uint h) { return output((byte[] o, ref CK_ULONG n) => F<C_DecryptFinal>()(ul(h), o, ref n)); }

        /// <summary>
        /// Dual-function updates process one part for two active operations at once and return that
        /// part's output.
        /// </summary>
        public byte[] DigestEncryptUpdate(uint h, byte[] part) { return output((byte[] o, ref CK_ULONG n) => F<C_DigestEncryptUpdate>()(ul(h), part, len(part), o, ref n)); }
        public byte[] DecryptDigestUpdate(uint h, byte[] part) { return output((byte[] o, ref CK_ULONG n) => F<C_DecryptDigestUpdate>()(ul(h), part, len(part), o, ref n)); }
        public byte[] SignEncryptUpdate(uint h, byte[] part) { return output((byte[] o, ref CK_ULONG n) => F<C_SignEncryptUpdate>()(ul(h), part, len(part), o, ref n)); }
        public byte[] DecryptVerifyUpdate(uint h, byte[] part) { return output((byte[] o, ref CK_ULONG n) => F<C_DecryptVerifyUpdate>()(ul(h), part, len(part), o, ref n)); }

        #endregion
    }
}
