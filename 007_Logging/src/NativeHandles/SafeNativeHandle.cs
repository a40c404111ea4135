/*
 * Wraps a raw Win32 handle and releases it through kernel32 CloseHandle when disposed, with
 * IntPtr.Zero standing for an empty handle.
 */
using System;
using System.Runtime.InteropServices;

namespace NativeHandles;

internal class SafeNativeHandle : IDisposable
{
	private readonly IntPtr handle;

	[DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
	private static extern bool CloseHandle(IntPtr hObject);

	public static SafeNativeHandle CreateEmpty()
	{
		return new SafeNativeHandle(IntPtr.Zero);
	}

	public SafeNativeHandle(IntPtr handle)
	{
		this.handle = handle;
	}

	public IntPtr Handle => handle;

	public bool IsInvalid()
	{
		return Handle == IntPtr.Zero;
	}

	public void Dispose()
	{
		// A zero handle is never passed to CloseHandle, so an instance made by CreateEmpty
		// disposes without a native call.
		if (!IsInvalid())
		{
			CloseHandle(Handle);
		}
	}
}
