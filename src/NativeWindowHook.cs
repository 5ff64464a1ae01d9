/// <summary>
/// Wraps a native window handle in an IDisposable class with both Dispose and a finalizer. It
/// declares external routines for registering a window class, creating and destroying a window, and
/// default message handling. A static callback shares the WndProcDelegate signature with a settable
/// custom procedure, and nested structs fix the byte layout handed to native code.
/// </summary>
internal class NativeWindowHook : System.IDisposable
{
	public void Dispose() { }

	~NativeWindowHook() { }

	// Methods
	private void Dispose(bool disposing) { }

	private nint InitializeWindowClass(string className, nint instance)
	{
		return default(nint);
	}

	private nint CreateNativeWindow(string windowName, nint instance)
	{
		return default(nint);
	}

	/// <summary>
	/// The callback attribute names WndProcDelegate so that ahead-of-time Mono builds can expose
	/// this static method to native code; being static, it cannot reach instance fields.
	/// </summary>
	[Rewired.Utils.Attributes.MonoPInvokeCallback(typeof(NativeWindowHook.WndProcDelegate))]
	private static nint StaticWindowProc(nint hWnd, uint msg, nint wParam, nint lParam)
	{
		return default(nint);
	}

	/// <summary>
	/// PreserveSig returns the native result unchanged, so callers must read failures from the
	/// returned values.
	/// </summary>
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	private static extern ushort RegisterClassEx([System.Runtime.InteropServices.In] ref NativeWindowHook.WindowClassInfo windowClass);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	private static extern bool UnregisterClass(string className, nint instance);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	private static extern nint CreateWindowEx(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	private static extern nint DefWindowProc(nint hWnd, uint msg, nint wParam, nint lParam);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
	private static extern bool DestroyWindow(nint hWnd);

	public void SetWindowProcedure(NativeWindowHook.WndProcDelegate windowProcedure) { }

	// Properties
	public nint NativeHandle
	{
		get { return default(nint); }
	}

	// Fields
	private readonly ushort classAtom;
	private readonly string className;
	private bool disposed;
	private nint windowHandle;
	private int lastError;
	private uint windowStyle;
	private NativeWindowHook.WndProcDelegate staticWindowProc;
	private NativeWindowHook.WndProcDelegate customWindowProc;

	// Nested Types
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, Size = 72, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	private struct WindowClassInfo
	{
		// Fields
		public uint Size;
		/// <summary>
		/// With Pack = 1 in a 64-bit process, the fields take 68 bytes (one uint, two ints and
		/// seven pointer-sized values), and Size = 72 pads the struct to 72; in a 32-bit process
		/// they take 40 bytes and are padded the same way.
		/// </summary>
		public nint WindowProc;
		public int ClassExtraBytes;
		public int WindowExtraBytes;
		public nint Instance;
		public nint Icon;
		public nint Cursor;
		public nint Background;
		/// <summary>
		/// CharSet.Unicode marshals both string fields as pointers to UTF-16 text.
		/// </summary>
		public string MenuName;
		public string ClassName;
	}

	/// <summary>
	/// Sequential layout makes field order the native order, so swapping fields such as X and Y
	/// changes what native code reads; in a 64-bit process the fields total 72 bytes, which Size
	/// pads to 80.
	/// </summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, Size = 80, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	private struct CreateWindowData
	{
		// Fields
		public nint CreateParams;
		public nint Instance;
		public nint Menu;
		public nint Parent;
		public int Height;
		public int Width;
		public int Y;
		public int X;
		public int Style;
		public nint WindowNamePtr;
		public nint ClassNamePtr;
		public uint ExStyle;
	}

	// Delegates
	public delegate nint WndProcDelegate(nint hWnd, uint msg, nint wParam, nint lParam);
}
