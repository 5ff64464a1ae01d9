/*
 * Wraps a Win32 window whose messages go to a procedure the caller supplies. The constructor
 * registers the instance with ObjectInstanceTracker, registers a window class whose procedure is
 * StaticWndProc, and creates a standard or message-only window, passing the tracker id as the
 * creation parameter. On WM_CREATE, StaticWndProc stores that id in the window's user data. On
 * each later message it reads the id back, finds the instance and calls its custom procedure
 * before default handling.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Rewired;
using Rewired.Config;
using Rewired.Utils;
using Rewired.Utils.Attributes;
using Rewired.Platforms.Windows;
using Rewired.Data;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Interfaces;

using System.Runtime.CompilerServices;

internal class NativeWindow : IDisposable {
	/// <summary>
	/// Names tried are the given name, then that name with 1 to 19 appended.
	/// </summary>
	const int MaxClassRegisterAttempts = 20;

	[DllImport("user32.dll", EntryPoint = "RegisterClassW", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]

	private static extern  ushort RegisterClass([In] ref WindowClassInfo p0);

	[DllImport("user32.dll", EntryPoint = "UnregisterClassW", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]

	private static extern  bool UnregisterClass (
		[MarshalAs(UnmanagedType.LPWStr)] string p0,
		IntPtr p1
	);

	[DllImport("user32.dll", EntryPoint = "CreateWindowExW", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]

	private static extern  IntPtr CreateWindowEx (
		uint p0, [MarshalAs(UnmanagedType.LPWStr)] string p1,
		[MarshalAs(UnmanagedType.LPWStr)] string p2,
		uint p3,
		int p4,
		int p5,
		int p6,
		int p7,
		IntPtr p8,
		IntPtr p9,
		IntPtr p10,
		IntPtr p11
	);

	[DllImport("user32.dll", EntryPoint = "DefWindowProcW", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]

	private static extern  IntPtr DefWindowProc (IntPtr p0, uint p1, IntPtr p2, IntPtr p3);

	[DllImport("user32.dll", EntryPoint = "DestroyWindow", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]

	private static extern  bool DestroyWindow(IntPtr p0);

	[DllImport("user32.dll", EntryPoint = "IsWindow", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]

	private static extern  bool IsWindow(IntPtr p0);

	[DllImport("user32.dll", EntryPoint = "PostMessageW", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]

	private static extern  bool PostMessage(IntPtr p0, uint p1, IntPtr p2, IntPtr p3);

	/// <summary>
	/// Matches the Win32 CREATESTRUCT field order; only the first field is read, holding the last
	/// CreateWindowEx argument.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct WindowCreateParams {
		public IntPtr CreateParamsPointer;
		public IntPtr InstanceHandle;
		public IntPtr MenuHandle;
		public IntPtr ParentHandle;
		public int Height;
		public int Width;
		public int PosY;
		public int PosX;
		public int WindowStyle;
		public IntPtr WindowName;
		public IntPtr ClassNameHandle;
		public uint ExtendedStyle;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct WindowClassInfo {
		public uint Style;
		public IntPtr WndProcPointer;
		public int ClassExtraBytes;
		public int WindowExtraBytes;
		public IntPtr InstanceHandle;
		public IntPtr IconHandle;
		public IntPtr CursorHandle;
		public IntPtr BackgroundBrush;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string MenuName;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string ClassName;
	}

	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	public delegate IntPtr WindowProcDelegate(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

	public IntPtr WindowHandle {
		get {
			return windowHandle;
		}
	}

	public uint TrackerId {
		get {
			return trackerId;
		}
	}

	public bool IsWindowValid {
		get {
			// A zero handle is answered without a native call; otherwise Windows decides, so a
			// window destroyed elsewhere reads as invalid.
			if(windowHandle == IntPtr.Zero) return false;
			return IsWindow(windowHandle);
		}
	}

	readonly ushort classAtom;
	readonly string registeredClassName;
	bool disposed;
	IntPtr windowHandle = IntPtr.Zero;
	int registerAttempts = 0;
	uint trackerId;
	/// <summary>
	/// Keeps the delegate behind the pointer given to RegisterClass from being collected while the
	/// class can still call it.
	/// </summary>
	WindowProcDelegate wndProcDelegate;
	WindowProcDelegate customWndProc;

	public void Dispose() {
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	~NativeWindow() {
		Dispose(false);
	}

	/// <summary>
	/// The tracker entry is released only on explicit Dispose; from the finalizer the window is asked to
	/// close on its own thread and its procedure is kept reachable, and the flag makes repeat calls do nothing.
	/// </summary>
	void Dispose(bool disposing) {
		if(disposed) return;
		if(disposing) {
			ObjectInstanceTracker.Default.Unregister(trackerId);
		}

		if(windowHandle != IntPtr.Zero) {
			if(!disposing) {
				GCHandle.Alloc(wndProcDelegate);
				PostMessage(windowHandle, 0x0010, IntPtr.Zero, IntPtr.Zero);
				disposed = true;
				// Returning here skips UnregisterClass, so in this path the class stays
				// registered.
				return;
			}
			DestroyWindow(windowHandle);
			windowHandle = IntPtr.Zero;
		}

		// Runs after DestroyWindow because Windows will not unregister a class that still has
		// windows.
		if((classAtom != 0) && !string.IsNullOrEmpty(registeredClassName)) {
			UnregisterClass(registeredClassName, IntPtr.Zero);
		}
		disposed = true;
	}

	public NativeWindow (string className, bool createMessageOnlyWindow, WindowProcDelegate staticCustomWndProcDelegate) {
		if(string.IsNullOrEmpty(className)) throw new ArgumentNullException("className");
		if(staticCustomWndProcDelegate == null) throw new ArgumentNullException("staticCustomWndProcDelegate");

		// Registered before any window exists because the window procedure looks the instance up
		// by this id from WM_CREATE onward.
		trackerId = ObjectInstanceTracker.Default.Register(this);

		registeredClassName = className;
		wndProcDelegate = StaticWndProc;
		customWndProc = staticCustomWndProcDelegate;

		registerAttempts = 0;
		WindowClassInfo wndClass = new WindowClassInfo();
		wndClass.WndProcPointer = Marshal.GetFunctionPointerForDelegate(wndProcDelegate);
		// Example: if registering "Pad" fails, registerAttempts becomes 1 and "Pad1" is tried
		// next; after 20 failures ("Pad" through "Pad19") the loop ends and the constructor
		// throws.
		while(classAtom == 0 && registerAttempts < MaxClassRegisterAttempts) {
			wndClass.ClassName = className;
			classAtom = RegisterClass(ref wndClass);
			if(classAtom != 0) break;
			registerAttempts++;
			className = registeredClassName + registerAttempts;
		}

		if(classAtom == 0) throw new Exception("Could not register window class!");
		// Records the name that actually registered, so Dispose unregisters the right class.
		if(registeredClassName != className) registeredClassName = className;

		if(createMessageOnlyWindow) {
			// The id wraps through int and is restored on read: 3000000000 becomes -1294967296
			// here, then 3000000000 again after the uint cast.
			windowHandle = CreateMessageOnlyWindow(className, new IntPtr(unchecked((int)trackerId)));
		} else {
			windowHandle = CreateStandardWindow(className, new IntPtr(unchecked((int)trackerId)));
		}
}

	IntPtr CreateStandardWindow (string className, IntPtr createParams) {
		return CreateWindowEx(0, className, string.Empty, 0, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, createParams);
	}

	IntPtr CreateMessageOnlyWindow (string className, IntPtr createParams) {
		// A parent of -3 (HWND_MESSAGE) makes a message-only window that is never shown and only
		// receives messages.
		return CreateWindowEx(0, className, string.Empty, 0, 0, 0, 0, 0, (IntPtr) (-3), IntPtr.Zero, IntPtr.Zero, createParams);
	}

	[MonoPInvokeCallback(typeof(WindowProcDelegate))]
	static private IntPtr StaticWndProc (IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) {
		if(hWnd == IntPtr.Zero) return DefWindowProc(hWnd, msg, wParam, lParam);

		unsafe {
			// Message 1 is WM_CREATE; lParam points at the CREATESTRUCT, and its first field, the
			// tracker id, goes into slot -21 (GWLP_USERDATA).
			if(msg == 1) {
				WindowCreateParams* createParams = (WindowCreateParams*) (long) lParam;
				if(createParams->CreateParamsPointer != IntPtr.Zero) {
					NativeKeyboardApi.SetWindowLongPtr(hWnd, -21, createParams->CreateParamsPointer);
				}
				return DefWindowProc(hWnd, msg, wParam, lParam);
			}
		}

		IntPtr userData = NativeKeyboardApi.GetWindowLongPtr(hWnd, -21);
		uint id = (uint) userData.ToInt32();
		NativeWindow window;
		if(ObjectInstanceTracker.Default.TryGetInstance<NativeWindow>(id, out window)) {
			// The custom procedure's return value is discarded, and every message still gets
			// DefWindowProc. After an explicit Dispose the id is already unregistered, so messages
			// sent during DestroyWindow get only default handling.
			window.customWndProc.Invoke(hWnd, msg, wParam, lParam);
		}
		return DefWindowProc(hWnd, msg, wParam, lParam);
	}

	public void SetCustomWndProc(WindowProcDelegate wndProc) {
		// Takes effect from the next message, since StaticWndProc reads this field each time.
		customWndProc = wndProc;
	}

}
