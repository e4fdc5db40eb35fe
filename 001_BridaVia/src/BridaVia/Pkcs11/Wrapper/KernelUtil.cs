/*
 * Gives native library loading, symbol lookup and unmanaged memory calls one interface across
 * platforms. On Windows these go to kernel32 through P/Invoke; elsewhere they go to NativeLibrary
 * and Marshal.
 */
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
		private static extern IntPtr Kernel32GetProcAddress(
			IntPtr hModule,
			string lpProcName
		);
		[DllImport( "kernel32", EntryPoint = "LoadLibrary" )]
		private static extern IntPtr Kernel32LoadLibrary(
			string lpLibFileName
		);
		[DllImport("kernel32.dll", EntryPoint = "LocalAlloc", PreserveSig = true, CallingConvention = CallingConvention.Winapi)]
		private static extern IntPtr AllocHGlobal(int uFlags, uint sizetdwBytes);
		[DllImport("kernel32.dll", EntryPoint = "LocalFree", PreserveSig = true, CallingConvention = CallingConvention.Winapi)]
		private static extern IntPtr LocalFree(IntPtr hMem);

		/// <summary>
		/// Memory from this method must be freed with FreeHGlobal here, because each platform
		/// branch pairs its own allocator with its own release call.
		/// </summary>
		internal static IntPtr AllocHGlobal(int count)
		{
			return OperatingSystem.IsWindows() ? AllocHGlobal(0x0040, (uint)count) : Marshal.AllocHGlobal(count);
		}
		/// <summary>
		/// On non-Windows platforms this always returns IntPtr.Zero after freeing; on Windows it
		/// returns LocalFree's result.
		/// </summary>
		internal static IntPtr FreeHGlobal(IntPtr hMem)
		{
			if (!OperatingSystem.IsWindows()) { Marshal.FreeHGlobal(hMem); return IntPtr.Zero; }
			return LocalFree(hMem);
		}
		/// <summary>
		/// On non-Windows platforms a failed load or export lookup returns IntPtr.Zero instead of
		/// throwing, matching the Windows calls' failure value.
		/// </summary>
		internal static IntPtr LoadLibrary(string lpLibFileName)
		{
			IntPtr h;
			return OperatingSystem.IsWindows() ? Kernel32LoadLibrary(lpLibFileName) : NativeLibrary.TryLoad(lpLibFileName, out h) ? h : IntPtr.Zero;
		}
		internal static IntPtr GetProcAddress(IntPtr hModule, string lpProcName)
		{
			IntPtr p;
			return OperatingSystem.IsWindows() ? Kernel32GetProcAddress(hModule, lpProcName) : NativeLibrary.TryGetExport(hModule, lpProcName, out p) ? p : IntPtr.Zero;
		}
	}
}
