using System;
using System.Runtime.InteropServices;

namespace BridaVia.Pkcs11.Wrapper
{
	static class KernelUtil
	{
		[DllImport( "kernel32", EntryPoint = "FreeLibrary" )]
		internal static extern bool FreeLibrary(
			IntPtr hLibModule
		);
		[DllImport( "kernel32", CharSet = CharSet.Ansi, EntryPoint = "GetProcAddress" )]
		internal static extern IntPtr GetProcAddress(
			IntPtr hModule,
			string lpProcName
		);
		[DllImport( "kernel32", EntryPoint = "LoadLibrary" )]
		internal static extern IntPtr LoadLibrary(
			string lpLibFileName
		);
		[DllImport("kernel32.dll", EntryPoint = "LocalAlloc", PreserveSig = true, CallingConvention = CallingConvention.Winapi)]
		private static extern IntPtr AllocHGlobal(int uFlags, uint sizetdwBytes);
		[DllImport("kernel32.dll", EntryPoint = "LocalFree", PreserveSig = true, CallingConvention = CallingConvention.Winapi)]
		internal static extern IntPtr FreeHGlobal(IntPtr hMem);

		internal static IntPtr AllocHGlobal(int count)
		{
			return AllocHGlobal(0x0040, (uint)count);
		}
	}
}
