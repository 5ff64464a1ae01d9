/*
 * Installs a Windows message hook of type 4 through SetWindowsHookEx and forwards each hooked
 * message to a caller-supplied callback. Only one instance may exist at a time, because the static
 * OnHook entry point reaches its buffer, callback and hook handle through the static instance
 * field. Each hook call copies the native structure at lParam into a reused byte buffer and
 * unpacks it into a window handle, a source value, a 32-bit thread value and a parameter. It then
 * passes the message on down the hook chain. Disposing or finalizing unhooks and frees the
 * singleton slot so a new instance can be made.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.Utils.Attributes;

internal class MessagePump : IDisposable
{
	public MessagePump()
	{
		// Throws while an undisposed instance holds the slot, since OnHook can serve only the one
		// stored in the static field.
		if (MessagePump.instance != null)
		{
			throw new Exception("Singleton instance already exists!");
		}
		MessagePump.instance = this;
		this.is64Bit = (IntPtr.Size == 8);
		// Room for three pointer-sized fields plus one 4-byte field: 28 bytes in a 64-bit process,
		// 16 in a 32-bit one.
		this.buffer = new byte[IntPtr.Size * 3 + 4];
	}

	public void InstallHook(Action<NativeWindowHandle, MessageSource, uint, IntPtr> callback, bool currentThreadOnly)
	{
		this.callback = callback;
		// Kept in a field so the delegate handed to native code stays reachable and is not
		// collected while the hook is installed.
		this.hookProc = new MessagePump.HookProc(MessagePump.OnHook);
		// Zero asks Windows to hook every thread rather than only the calling one.
		uint dwThreadId = 0U;
		if (currentThreadOnly)
		{
			dwThreadId = (uint)AppDomain.GetCurrentThreadId();
		}
		this.hookHandle = MessagePump.SetWindowsHookEx(4, this.hookProc, IntPtr.Zero, dwThreadId);
		if (this.hookHandle == IntPtr.Zero)
		{
			Rewired.Logger.LogError("SetWindowsHookEx Failed");
		}
	}

	public void Uninstall()
	{
		if (this.hookHandle == IntPtr.Zero)
		{
			return;
		}
		// On failure the handle is kept, so a later Uninstall or Dispose tries the unhook again.
		if (!MessagePump.UnhookWindowsHookEx(this.hookHandle))
		{
			Rewired.Logger.LogError("UnhookWindowsHookEx Failed");
			return;
		}
		this.hookHandle = IntPtr.Zero;
	}

	[MonoPInvokeCallback(typeof(MessagePump.HookProc))]
	private static IntPtr OnHook(int nCode, IntPtr wParam, IntPtr lParam)
	{
		// hookData and buffer are shared by every call and overwritten each time, so values must
		// be used before the next message arrives.
		Marshal.Copy(lParam, MessagePump.instance.buffer, 0, MessagePump.instance.buffer.Length);
		int num = 0;
		MessagePump.instance.hookData.ObjectHandle = (IntPtr)NativeWindowHandle.FromBytes(MessagePump.instance.buffer, num);
		num += NativeWindowHandle.PointerSize;
		MessagePump.instance.hookData.EventCode = (IntPtr)MessageSource.FromBytes(MessagePump.instance.buffer, num);
		num += MessageSource.PointerSize;
		MessagePump.instance.hookData.ThreadId = BitConverter.ToUInt32(MessagePump.instance.buffer, num);
		num += 4;
		if (MessagePump.instance.is64Bit)
		{
			// With 8-byte pointer fields, 20 bytes precede this field plus a 4-byte gap, giving
			// offset 24 and ending exactly at the 28-byte buffer's end; only 32 bits are read
			// either way.
			MessagePump.instance.hookData.Parameter = new IntPtr(BitConverter.ToInt32(MessagePump.instance.buffer, num + 4));
		}
		else
		{
			MessagePump.instance.hookData.Parameter = new IntPtr(BitConverter.ToInt32(MessagePump.instance.buffer, num));
		}
		// A negative code means the message must only be passed on, so the callback is skipped but
		// CallNextHookEx still runs.
		if (nCode >= 0)
		{
			MessagePump.instance.callback((NativeWindowHandle)MessagePump.instance.hookData.ObjectHandle, (MessageSource)MessagePump.instance.hookData.EventCode, MessagePump.instance.hookData.ThreadId, MessagePump.instance.hookData.Parameter);
		}
		return MessagePump.CallNextHookEx(MessagePump.instance.hookHandle, nCode, wParam, lParam);
	}

	public void Dispose()
	{
		this.Dispose7(true);
		GC.SuppressFinalize(this);
	}

	~MessagePump()
	{
		this.Dispose7(false);
	}

	protected virtual void Dispose7(bool disposing)
	{
		if (this.disposed)
		{
			return;
		}
		this.Uninstall();
		// Clears the slot only if it still points here, so a finalizer cannot wipe out a newer
		// instance.
		if (MessagePump.instance == this)
		{
			MessagePump.instance = null;
		}
		this.disposed = true;
	}

	[DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	private static extern IntPtr SetWindowsHookEx(int idHook, MessagePump.HookProc lpfn, IntPtr hMod, uint dwThreadId);

	[DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	private static extern bool UnhookWindowsHookEx(IntPtr hhk);

	[DllImport("user32.dll", EntryPoint = "CallNextHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

	private static MessagePump instance;

	private MessagePump.HookProc hookProc;

	private Action<NativeWindowHandle, MessageSource, uint, IntPtr> callback;

	private byte[] buffer;

	private readonly bool is64Bit;

	private IntPtr hookHandle = IntPtr.Zero;

	private MessagePump.HookData hookData;

	private bool disposed;

	private const int WH_CALLWNDPROC = 4;

	private struct HookData
	{
		public IntPtr ObjectHandle;

		public IntPtr EventCode;

		public uint ThreadId;

		public IntPtr Parameter;
	}

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);
}
