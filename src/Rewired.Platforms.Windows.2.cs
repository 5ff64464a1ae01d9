/*
 * Reads UTF-16 strings from unmanaged memory and hosts a process-wide Windows WH_CALLWNDPROC hook.
 * The hook copies the block at each call's lParam into a byte buffer, unpacks it into a window, a
 * message, flags and an extra value, and passes them to a callback set at install time. The static
 * HookCallback reaches its state only through the single _instance. That means the constructor
 * must run before Install, and Dispose both unhooks and clears _instance.
 */
using System;
using System.Runtime.InteropServices;

internal static class NativeStrings {

	public static string ReadUnicodeString(IntPtr ptr, int byteLength) {
		// Zero or negative lengths yield null without touching ptr.
		if (byteLength <= 0) return null;

		// Already zero-terminated: read in place
		if (byteLength >= 2 && Marshal.ReadByte(ptr, byteLength - 1) == 0 && Marshal.ReadByte(ptr, byteLength - 2) == 0) {
			return Marshal.PtrToStringUni(ptr);
		}

		// Copy into a buffer with room for a terminator
		IntPtr copy = Marshal.AllocHGlobal(byteLength + 2);
		Rewired.Utils.NativeTools.CopyMemory(ptr, copy, 0, 0, byteLength, true);
		Marshal.WriteInt16(copy, byteLength, (short)0);
		string result = Marshal.PtrToStringUni(copy);
		Marshal.FreeHGlobal(copy);
		return result;
	}
}

internal class DeviceNotifierHost : IDisposable {

	private const int WH_CALLWNDPROC = 4;

	private static DeviceNotifierHost _instance;

	private HookProcedure _hookProcedure;
	private Action<NativeWindow, WindowMessage, uint, IntPtr> _callback;
	private byte[] _buffer;
	private readonly bool _is64Bit;
	private HookData _hookData;
	private bool _disposed;

	[DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	private static extern IntPtr SetWindowsHookEx(int idHook, HookProcedure lpfn, IntPtr hMod, uint dwThreadId);

	[DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	private static extern bool UnhookWindowsHookEx(IntPtr hhk);

	[DllImport("user32.dll", EntryPoint = "CallNextHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

	private IntPtr _hookHandle = IntPtr.Zero;

	public DeviceNotifierHost() {
		// Only one host may exist, because the static callback has no other way to find its state.
		if (_instance != null) throw new Exception("Singleton instance already exists!");
		_instance = this;
		_is64Bit = IntPtr.Size == 8;
		_buffer = new byte[IntPtr.Size * 3 + 4];
	}

	public void Install(Action<NativeWindow, WindowMessage, uint, IntPtr> callback, bool currentThreadOnly) {
		_callback = callback;
		// Keeping the delegate in a field keeps it alive while native code still holds a pointer
		// to it.
		_hookProcedure = new HookProcedure(HookCallback);
		// A thread id of 0 hooks every thread on the desktop instead of just this one.
		uint threadId = 0u;
		if (currentThreadOnly) {
			threadId = (uint)AppDomain.GetCurrentThreadId();
		}
		_hookHandle = SetWindowsHookEx(WH_CALLWNDPROC, _hookProcedure, IntPtr.Zero, threadId);
		if (_hookHandle == IntPtr.Zero) {
			Rewired.Logger.LogError("SetWindowsHookEx Failed");
		}
	}

	public void Uninstall() {
		if (_hookHandle == IntPtr.Zero) return;
		bool result = UnhookWindowsHookEx(_hookHandle);
		if (!result) {
			Rewired.Logger.LogError("UnhookWindowsHookEx Failed");
			return;
		}
		// The handle is cleared only when unhooking succeeds, so a failed attempt can be retried.
		_hookHandle = IntPtr.Zero;
	}

	[Rewired.Utils.Attributes.MonoPInvokeCallback(typeof(HookProcedure))]
	private static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam) {
		// The buffer is IntPtr.Size * 3 + 4 bytes: 28 on 64-bit and 16 on 32-bit.
		Marshal.Copy(lParam, _instance._buffer, 0, _instance._buffer.Length);

		int offset = 0;
		_instance._hookData.FirstHandle = (IntPtr)NativeWindow.FromBytes(_instance._buffer, offset);
		offset += NativeWindow.PointerSize;
		_instance._hookData.SecondHandle = (IntPtr)WindowMessage.FromBytes(_instance._buffer, offset);
		offset += WindowMessage.PointerSize;
		_instance._hookData.Flags = BitConverter.ToUInt32(_instance._buffer, offset);
		offset += 4;

		if (_instance._is64Bit) {
			// On 64-bit the read skips four bytes past the offset, taking the last four bytes of
			// the 28-byte buffer.
			_instance._hookData.ExtraInfo = new IntPtr(BitConverter.ToInt32(_instance._buffer, offset + 4));
		} else {
			_instance._hookData.ExtraInfo = new IntPtr(BitConverter.ToInt32(_instance._buffer, offset));
		}

		// Negative codes must go straight to the next hook without being handled.
		if (nCode >= 0) {
			_instance._callback.Invoke(
				(NativeWindow)_instance._hookData.FirstHandle,
				(WindowMessage)_instance._hookData.SecondHandle,
				_instance._hookData.Flags,
				_instance._hookData.ExtraInfo
			);
		}

		return CallNextHookEx(_instance._hookHandle, nCode, wParam, lParam);
	}

	public void Dispose() {
		Dispose3(true);
		GC.SuppressFinalize(this);
	}

	~DeviceNotifierHost() {
		Dispose3(false);
	}

	protected virtual void Dispose3(bool disposing) {
		if (_disposed) return;
		Uninstall();
		// A finalizer of an older, rejected instance must not clear the live one.
		if (ReferenceEquals(_instance, this)) {
			_instance = null;
		}
		_disposed = true;
	}

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate IntPtr HookProcedure(int nCode, IntPtr wParam, IntPtr lParam);

	private struct HookData {
		public IntPtr FirstHandle;
		public IntPtr SecondHandle;
		public uint Flags;
		public IntPtr ExtraInfo;
	}
}
