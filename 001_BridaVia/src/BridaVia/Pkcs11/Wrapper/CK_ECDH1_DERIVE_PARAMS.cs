using System;
using System.Runtime.InteropServices;

namespace BridaVia.PrivateKeys.Pkcs11.Wrapper
{
    /// <summary>
    /// CK_ECDH1_DERIVE_PARAMS in the native layout (callers marshal it with StructureToPtr):
    /// CK_ULONG has the platform's size, packed to 1 byte as cryptoki.h does on Windows
    /// (elsewhere every field is pointer-sized, so the layout is the natural one).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CK_ECDH1_DERIVE_PARAMS
    {
        private CULong _kdf;
        private CULong _ulSharedDataLen;
        public IntPtr pSharedData;
        private CULong _ulPublicDataLen;
        public IntPtr pPublicData;

        public uint kdf { get { return (uint)_kdf.Value; } set { _kdf = new CULong(value); } }
        public uint ulSharedDataLen { get { return (uint)_ulSharedDataLen.Value; } set { _ulSharedDataLen = new CULong(value); } }
        public uint ulPublicDataLen { get { return (uint)_ulPublicDataLen.Value; } set { _ulPublicDataLen = new CULong(value); } }
    }
}
