using System;

namespace BridaVia.Pkcs11.Wrapper
{
    /// <summary>CK_ATTRIBUTE as the callers fill it; Pkcs11Module passes it in the module's native layout</summary>
    public struct CK_ATTRIBUTE
    {
        public uint type;
        public IntPtr pValue;
        public uint ulValueLen;
    }

    /// <summary>CK_MECHANISM as the callers fill it; Pkcs11Module passes it in the module's native layout</summary>
    public struct CK_MECHANISM
    {
        public uint mechanism;
        public IntPtr pParameter;
        public uint ulParameterLen;
    }

    /// <summary>The fields of CK_TOKEN_INFO the library reads</summary>
    public struct CK_TOKEN_INFO
    {
        public byte[] label;            // blank padded, 32 bytes
        public byte[] serialNumber;     // blank padded, 16 bytes
        public uint flags;
        public uint ulMaxPinLen;
        public uint ulMinPinLen;
    }

    /// <summary>The fields of CK_SLOT_INFO the library reads</summary>
    public struct CK_SLOT_INFO
    {
        public byte[] slotDescription;  // blank padded, 64 bytes
        public uint flags;
    }

    /// <summary>The fields of CK_SESSION_INFO the library reads</summary>
    public struct CK_SESSION_INFO
    {
        public uint slotID;
        public uint state;
        public uint ulDeviceError;
    }
}
