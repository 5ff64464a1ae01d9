using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Attributes;

internal class MessageDispatcher : IDisposable
{
	private struct HookEventData
	{
		public IntPtr Handle;

		public IntPtr WParam;

		public uint Flags;

		public IntPtr LParam;
	}

	private IntPtr hookHandle = IntPtr.Zero;

	private const int HookType = 4;

	private static MessageDispatcher instance;

	private HookProcedure hookProcedure;

	private Action<WindowSource, DeviceSource, uint, IntPtr> callback;

	private byte[] buffer;

	private bool disposed;

	private readonly bool is64Bit;

	private HookEventData eventData;

	public MessageDispatcher()
	{
		// The static hook callback reaches its state through this one instance, so a second
		// dispatcher is rejected.
		if (instance != null)
		{
			throw new Exception("Singleton instance already exists!");
		}
		instance = this;
		is64Bit = IntPtr.Size == 8;
		// One pointer-sized entry for each of three fields plus a 4-byte field: 28 bytes on
		// 64-bit, 16 bytes on 32-bit.
		buffer = new byte[IntPtr.Size * 3 + 4];
	}

	public void InstallHook(Action<WindowSource, DeviceSource, uint, IntPtr> handler, bool currentThreadOnly)
	{
		callback = handler;
		// The delegate is held in a field so the garbage collector keeps it alive while native
		// code holds the function pointer.
		hookProcedure = HookCallback;
		uint num = 0u;
		if (currentThreadOnly)
		{
			num = (uint)AppDomain.GetCurrentThreadId();
		}
		// A thread id of 0 asks for every thread rather than only the calling one.
		hookHandle = SetWindowsHookEx(HookType, hookProcedure, IntPtr.Zero, num);
		if (hookHandle == IntPtr.Zero)
		{
			Logger.LogError("SetWindowsHookEx Failed");
		}
	}

	[MonoPInvokeCallback(typeof(HookProcedure))]
	private static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
	{
		Marshal.Copy(lParam, instance.buffer, 0, instance.buffer.Length);
		int num = 0;
		instance.eventData.Handle = (IntPtr)WindowSource.WxTthQCHnTfodGxbgkcgPOZOHVbj(instance.buffer, num);
		num += WindowSource.EntrySize;
		instance.eventData.WParam = (IntPtr)DeviceSource.WxTthQCHnTfodGxbgkcgPOZOHVbj(instance.buffer, num);
		num += DeviceSource.EntrySize;
		instance.eventData.Flags = BitConverter.ToUInt32(instance.buffer, num);
		num += 4;
		if (instance.is64Bit)
		{
			// On 64-bit, four bytes after Flags are skipped before LParam is read.
			instance.eventData.LParam = new IntPtr(BitConverter.ToInt32(instance.buffer, num + 4));
		}
		else
		{
			instance.eventData.LParam = new IntPtr(BitConverter.ToInt32(instance.buffer, num));
		}
		// The handler runs only for non-negative codes, but the chain call below runs for every
		// code so later hooks still see the message.
		if (nCode >= 0)
		{
			instance.callback((WindowSource)instance.eventData.Handle, (DeviceSource)instance.eventData.WParam, instance.eventData.Flags, instance.eventData.LParam);
		}
		return CallNextHookEx(instance.hookHandle, nCode, wParam, lParam);
	}

	public void Dispose()
	{
		ReleaseResources(true);
		GC.SuppressFinalize(this);
	}

	~MessageDispatcher()
	{
		ReleaseResources(false);
	}

	protected virtual void ReleaseResources(bool disposing)
	{
		if (!disposed)
		{
			UninstallHook();
			// The instance slot is cleared only if this object owns it.
			if ((object)instance == this)
			{
				instance = null;
			}
			disposed = true;
		}
	}

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	private delegate IntPtr HookProcedure(int nCode, IntPtr wParam, IntPtr lParam);

	[DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	private static extern IntPtr SetWindowsHookEx(int p0, HookProcedure p1, IntPtr p2, uint p3);

	[DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	private static extern bool UnhookWindowsHookEx(IntPtr p0);

	[DllImport("user32.dll", EntryPoint = "CallNextHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	private static extern IntPtr CallNextHookEx(IntPtr p0, int p1, IntPtr p2, IntPtr p3);

	public void UninstallHook()
	{
		if (!(hookHandle == IntPtr.Zero))
		{
			bool flag = UnhookWindowsHookEx(hookHandle);
			if (!flag)
			{
				Logger.LogError("UnhookWindowsHookEx Failed");
				// On failure the handle is kept, so a later call can try again.
				return;
			}
			hookHandle = IntPtr.Zero;
		}
	}
}
internal struct PointerLayout
{
	public static readonly int EntrySize;

	private static readonly bool is64Bit;

	public IntPtr Address;

	public uint Flags;

	public IntPtr WParam;

	public IntPtr Handle;

	public int Size;

	public ScreenPoint Info;

	static PointerLayout()
	{
		is64Bit = IntPtr.Size > 4;
		// Entry size in bytes: 48 on 64-bit, 28 on 32-bit.
		EntrySize = (is64Bit ? 48 : 28);
	}
}
[StructLayout(LayoutKind.Sequential)]
internal struct NativeHeader
{
	public ushort Kind;

	public ushort Priority;

	public int Code;

	public IntPtr Pointer;

	/// <summary>
	/// Two ushorts and an int take 8 bytes, plus one pointer: 16 on 64-bit, 12 on 32-bit.
	/// </summary>
	public static int HeaderSize => 8 + IntPtr.Size;
}
internal static class DeviceChangeConverter
{
	public static string GetFileName(string path)
	{
		int num = default(int);
		if (path == null)
		{
			return string.Empty;
		}
		if (path == string.Empty)
		{
			return string.Empty;
		}
		num = path.LastIndexOf('\\');
		// With no backslash, or one at the end, the whole path is returned. For example, "a\b.txt"
		// gives "b.txt".
		if (num >= 0 && num < path.Length - 1)
		{
			return path.Substring(num + 1);
		}
		return path;
	}

	public static DeviceChangeKind ToWindowsVersion(uint version)
	{
		switch (version)
		{
		case 8u:
			return DeviceChangeKind.Windows8;
		case 7u:
			return DeviceChangeKind.Windows7;
		default:
			return DeviceChangeKind.Unknown;
		}
	}
}
