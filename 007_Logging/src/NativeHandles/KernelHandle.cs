/*
 * Wraps a raw Windows kernel handle and closes it through CloseHandle on Dispose, treating a zero
 * pointer as no handle so empty instances dispose without any native call.
 */
using System;
using System.Runtime.InteropServices;

namespace NativeHandles
{
	internal class KernelHandle : IDisposable
	{
		private readonly IntPtr handle;

		[DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr handle);

		public static KernelHandle CreateEmpty()
		{
			return new KernelHandle(IntPtr.Zero);
		}

		public KernelHandle(IntPtr handle)
		{
			this.handle = handle;
		}

		public IntPtr Handle
		{
			get
			{
				return handle;
			}
		}

		public bool IsInvalid()
		{
			// Only IntPtr.Zero counts as invalid, so any nonzero value, including -1, is treated
			// as valid.
			return HandlesEqual(Handle, IntPtr.Zero);
		}

		public void Dispose()
		{
			if (!IsInvalid())
			{
				CloseHandle(Handle);
			}
		}

		internal static bool HandlesEqual(IntPtr left, IntPtr right)
		{
			return left == right;
		}
	}
}
