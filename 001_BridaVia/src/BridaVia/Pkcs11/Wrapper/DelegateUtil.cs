/*
 * Looks up a native function in a library handle by the delegate type's name and returns it as a
 * delegate of that type.
 */
using System;
using System.Runtime.InteropServices;

namespace BridaVia.Pkcs11.Wrapper
{
    internal static class DelegateUtil
    {
        public static Delegate GetDelegate(IntPtr hLib, Type delegateType)
        {
            IntPtr ptr = KernelUtil.GetProcAddress(hLib, delegateType.Name);
            // A zero address means no export with that exact name, so an exception is thrown.
            if(ptr == IntPtr.Zero)
                throw new Exception(delegateType.Name + " could not be found");
            return Marshal.GetDelegateForFunctionPointer(ptr, delegateType);
        }
    }
}
