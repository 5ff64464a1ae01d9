/*
 * Installs a Windows message hook through user32 and passes each hooked message to a callback the
 * caller supplies. The constructor claims the single allowed instance. Install registers the
 * static HookCallback with native code. On each message, HookCallback copies the native record at
 * lParam into a reusable byte buffer, decodes it into hookData, calls the callback, and then
 * chains to the next hook. Uninstall and disposal remove the hook and free the singleton slot.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils.Attributes;

internal class HiddenMessageWindow : IDisposable
{
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

	private struct HookData
	{
		public IntPtr Code;

		public IntPtr Param;

		public uint Flags;

		public IntPtr ExtraInfo;
	}

	private const int WH_CALLWNDPROC = 4;

	/// <summary>
	/// HookCallback is static and has no this, so it reaches buffer, hookData, callback and
	/// hookHandle through this field.
	/// </summary>
	private static HiddenMessageWindow instance;

	/// <summary>
	/// Keeps the delegate handed to native code referenced, so the garbage collector cannot collect
	/// it while the hook is installed.
	/// </summary>
	private HookProc hookProc;

	private Action<WindowHandle, NotificationPayload, uint, IntPtr> callback;

	/// <summary>
	/// Reused scratch copy of the native record, sized as three pointer-sized slots plus 4 bytes:
	/// 28 bytes on 64-bit and 16 on 32-bit.
	/// </summary>
	private byte[] buffer;

	private readonly bool is64Bit;

	private HookData hookData;

	private bool disposed;

	private IntPtr hookHandle = IntPtr.Zero;

	[DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	private static extern IntPtr SetWindowsHookEx(int hookType, HookProc proc, IntPtr module, uint threadId);

	[DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	private static extern bool UnhookWindowsHookEx(IntPtr hook);

	[DllImport("user32.dll", EntryPoint = "CallNextHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

	public HiddenMessageWindow()
	{
		if (instance != null)
		{
			// A second instance would replace the static field the callback depends on, so
			// construction is refused.
			throw new Exception("Singleton instance already exists!");
		}
		instance = this;
		is64Bit = IntPtr.Size == 8;
		buffer = new byte[IntPtr.Size * 3 + 4];
	}

	public void Install(Action<WindowHandle, NotificationPayload, uint, IntPtr> messageCallback, bool currentThreadOnly)
	{
		callback = messageCallback;
		hookProc = HookCallback;
		// Zero asks for no specific thread; when currentThreadOnly is true the hook is limited to
		// the calling thread.
		uint threadId = 0u;
		if (currentThreadOnly)
		{
			threadId = (uint)AppDomain.GetCurrentThreadId();
		}
		hookHandle = SetWindowsHookEx(4, hookProc, IntPtr.Zero, threadId);
		// A failure is only logged, and hookHandle stays zero, so a later Uninstall returns at
		// once.
		if (hookHandle == IntPtr.Zero)
		{
			Logger.LogError("SetWindowsHookEx Failed");
		}
	}

	public void Uninstall()
	{
		if (hookHandle == IntPtr.Zero)
		{
			return;
		}
		bool success = UnhookWindowsHookEx(hookHandle);
		if (!success)
		{
			// The handle is kept on failure, so a later Uninstall or Dispose tries again.
			Logger.LogError("UnhookWindowsHookEx Failed");
			return;
		}
		hookHandle = IntPtr.Zero;
	}

	[MonoPInvokeCallback(typeof(HookProc))]
	private static IntPtr HookCallback(int code, IntPtr wParam, IntPtr lParam)
	{
		Marshal.Copy(lParam, instance.buffer, 0, instance.buffer.Length);
		int offset = 0;
		instance.hookData.Code = (IntPtr)WindowHandle.FromBytes(instance.buffer, offset);
		offset += WindowHandle.PointerSize;
		instance.hookData.Param = (IntPtr)NotificationPayload.FromBytes(instance.buffer, offset);
		offset += NotificationPayload.PointerSize;
		instance.hookData.Flags = BitConverter.ToUInt32(instance.buffer, offset);
		offset += 4;
		// On 64-bit the pointer-sized field after the 4-byte Flags starts on an 8-byte boundary,
		// so the read skips 4 padding bytes.
		if (instance.is64Bit)
		{
			instance.hookData.ExtraInfo = new IntPtr(BitConverter.ToInt32(instance.buffer, offset + 4));
		}
		else
		{
			instance.hookData.ExtraInfo = new IntPtr(BitConverter.ToInt32(instance.buffer, offset));
		}
		// A negative code goes to the next hook without reaching the callback, as the Windows hook
		// contract requires.
		if (code >= 0)
		{
			instance.callback((WindowHandle)instance.hookData.Code, (NotificationPayload)instance.hookData.Param, instance.hookData.Flags, instance.hookData.ExtraInfo);
		}
		// Every call chains onward, so other hooks still receive the message.
		return CallNextHookEx(instance.hookHandle, code, wParam, lParam);
	}

	public void Dispose()
	{
		Dispose2(true);
		GC.SuppressFinalize(this);
	}

	~HiddenMessageWindow()
	{
		Dispose2(false);
	}

	/// <summary>
	/// Both Dispose and the finalizer end up here. The disposed flag turns repeat calls into
	/// no-ops, and clearing the static slot lets a new instance be constructed afterwards.
	/// </summary>
	protected virtual void Dispose2(bool disposing)
	{
		if (disposed)
		{
			return;
		}
		Uninstall();
		if (instance == this)
		{
			instance = null;
		}
		disposed = true;
	}
}
