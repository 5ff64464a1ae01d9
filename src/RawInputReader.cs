using System;
using System.Runtime.InteropServices;
using Rewired.Utils.Attributes;

internal class RawInputReader : IDisposable
{

		/// <summary>
		/// Only one reader may exist, because the static hook callback reaches its state through
		/// _instance. A second constructor call throws instead of replacing it.
		/// </summary>
		public RawInputReader ()
		{
				if (_instance != null) {
						throw new System.Exception ("Singleton instance already exists!");
				}
				_instance = this;
				_is64Bit = IntPtr.Size == 8;
				// Holds two pointer-sized fields, a 4-byte field and one more pointer-sized slot.
				// That is 28 bytes on 64-bit and 16 bytes on 32-bit.
				_buffer= new byte[IntPtr.Size*3+4];
		}

		public void Install (Action<NativeWindowHandle, RawDevice, uint, IntPtr> callback, bool currentThreadOnly)
		{
				this._callback = callback;
				// The delegate is kept in a field so the GC cannot collect it while native code
				// still holds its function pointer.
				_hookProc = HookCallback;

				// Passing 0 as the thread id applies the hook beyond the current thread. A failure
				// is only logged, and _hookHandle stays zero, so Uninstall does nothing.
				_hookHandle = SetWindowsHookEx (4, _hookProc, IntPtr.Zero, currentThreadOnly ? (uint) AppDomain.GetCurrentThreadId() : 0);
				if (_hookHandle == IntPtr.Zero) {
						Rewired.Logger.LogError ("SetWindowsHookEx Failed");
				}
		}

		public void Uninstall ()
		{
				if (_hookHandle == IntPtr.Zero) return;
				bool flag = UnhookWindowsHookEx (_hookHandle);
				if (!flag) {
						Rewired.Logger.LogError ("UnhookWindowsHookEx Failed");
						return;
				}
				// The handle is cleared only after a successful unhook, so a failed attempt can be
				// retried.
				_hookHandle = IntPtr.Zero;
		}

		[MonoPInvokeCallbackAttribute(typeof(HookProc))]
		private static IntPtr HookCallback (int nCode, IntPtr wParam, IntPtr lParam)
		{
				// The whole buffer is copied for every message, even those later skipped because
				// nCode is negative.
				Marshal.Copy (lParam, _instance._buffer, 0, _instance._buffer.Length);
				int index = 0;
				_instance._eventData.Header = (IntPtr) NativeWindowHandle.FromBytes (_instance._buffer, index);
				index += NativeWindowHandle.PointerSize;
				_instance._eventData.Value = (IntPtr) RawDevice.FromBytes (_instance._buffer, index);
				index += RawDevice.PointerSize;
				_instance._eventData.Flags = BitConverter.ToUInt32 (_instance._buffer, index);
				index += 4;
				if (_instance._is64Bit) {
						// On 64-bit the 4-byte field is followed by 4 bytes of alignment padding,
						// so Payload starts at 24 and not 20. Only its low 32 bits are read.
						_instance._eventData.Payload = new IntPtr (BitConverter.ToInt32 (_instance._buffer, index + 4));
				} else {

						_instance._eventData.Payload = new IntPtr (BitConverter.ToInt32 (_instance._buffer, index));
				}
				// A negative nCode must go straight down the hook chain without being handled.
				if (nCode >= 0) {
						_instance._callback ((NativeWindowHandle) _instance._eventData.Header, (RawDevice)_instance._eventData.Value,
								_instance._eventData.Flags, _instance._eventData.Payload);
				}
				return CallNextHookEx (_instance._hookHandle, nCode, wParam, lParam);
		}

		private const int HookType
				= 4;

		private static RawInputReader _instance;

		private RawInputReader.HookProc _hookProc;
		private Action<NativeWindowHandle, RawDevice, uint, IntPtr> _callback;
		private byte[] _buffer;
		private readonly bool _is64Bit;

		[DllImport ("user32.dll", EntryPoint = "SetWindowsHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
		private static extern IntPtr SetWindowsHookEx (int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

		[DllImport ("user32.dll", EntryPoint = "UnhookWindowsHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
		private static extern bool UnhookWindowsHookEx (IntPtr hhk);

		[DllImport ("user32.dll", EntryPoint = "CallNextHookEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
		private static extern IntPtr CallNextHookEx (IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

		struct HookEventData
		{
				public IntPtr Header;
				public IntPtr Value;
				public uint Flags;
				public IntPtr Payload;
		}

		private IntPtr _hookHandle = IntPtr.Zero;
		private RawInputReader.HookEventData _eventData;

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		private delegate IntPtr HookProc (int nCode, IntPtr wParam, IntPtr lParam);

		~RawInputReader()
		{
				Dispose3(false);
		}
		
		public void Dispose()
		{
				Dispose3(true);
				//如果人工调用Dispose方法进行内存对象释放的话 阻止系统来调用GC释放内存
				GC.SuppressFinalize(this);
		}
		
		bool _disposed = false;
		
		protected virtual void Dispose3(bool disposing)
		{
				if (_disposed) return;
				// The static is cleared only when it points to this instance, so a new reader can
				// be built afterwards.
				if (_instance == this)
				{
						_instance = null;
				}
				Uninstall ();
				
				_disposed = true;
		}
}
