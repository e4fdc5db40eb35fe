/*
 * Builds CK_ATTRIBUTE structures whose values sit in unmanaged memory. Every overload turns its
 * value into bytes and passes them to createAttribute(CKA, byte[]), which allocates a block and
 * copies the bytes into it; freeAttribute releases that block afterwards.
 */
using System;

namespace BridaVia.Pkcs11.Wrapper {
	public static class AttributeUtil {
		public static CK_ATTRIBUTE createAttribute(CKA type, byte[] val) {
			CK_ATTRIBUTE attribute = new CK_ATTRIBUTE();
			attribute.type = (uint)type;

			// Null or empty values allocate nothing and leave a zero length with IntPtr.Zero.
			if(val != null && val.Length > 0){
				attribute.ulValueLen = (uint)val.Length;
				attribute.pValue = KernelUtil.AllocHGlobal(val.Length);
				System.Runtime.InteropServices.Marshal.Copy(val, 0, attribute.pValue, val.Length);
				return attribute;
			} else {
				attribute.ulValueLen = 0;
				attribute.pValue = IntPtr.Zero;
			}
			return attribute;
		}

		public static void freeAttribute(ref CK_ATTRIBUTE attribute) {
			KernelUtil.FreeHGlobal(attribute.pValue);
		}

		public static CK_ATTRIBUTE createAttribute(CKA type) {
			return createAttribute(type, new byte[0]);
		}

		public static CK_ATTRIBUTE createAttribute(CKA type, bool val) {
			return createAttribute(type, new byte[]{(byte)(val ? 1 : 0)});
		}

		/// <summary>
		/// Reserves a zero-filled value of size bytes; a size of 0 allocates nothing.
		/// </summary>
		public static CK_ATTRIBUTE createAttribute(CKA type, int size) {
			return createAttribute(type, new byte[size]);
		}

		public static CK_ATTRIBUTE CreateClassAttribute() {
			return createAttribute(CKA.CLASS, new byte[0]);
		}

		public static CK_ATTRIBUTE CreateClassAttribute(CKO objectClass) {
			return createAttribute(CKA.CLASS, System.BitConverter.GetBytes((uint)objectClass));
		}

		/// <summary>
		/// BitConverter gives four bytes in the host's byte order, so 1 becomes 01 00 00 00 on
		/// little-endian machines.
		/// </summary>
		public static CK_ATTRIBUTE createIntAttribute(CKA type, uint value) {
			return createAttribute(type, System.BitConverter.GetBytes((uint)value));
		}
	}
}
