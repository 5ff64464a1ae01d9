/*
 * Wraps user32 and kernel32 window calls for the running process: message-loop imports, reading
 * and writing per-window values, reparenting, showing or hiding, and locating the process's main
 * window. The Auto helpers pick the 32-bit or pointer-sized Win32 export from IntPtr.Size, so
 * callers never have to choose. FindMainWindowHandle fills the shared enumeratedWindows list
 * through the OnWindowEnumerated callback during EnumWindows. It then scans that list for the
 * first window owned by this process and caches that handle for later calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Platforms.Windows;

internal class GuidResolver
{
	/// <summary>
	/// Sequential Unicode layout with a 32-character inline face name, so the class marshals as one
	/// fixed-size block whose fields are matched by position.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal class FontDescriptor
	{
		public int Height;

		public int Width;

		public int Angle;

		public int Rotation;

		public int Weight;

		public byte IsItalic;

		public byte IsUnderlined;

		public byte IsStrikeOut;

		public byte CharacterSet;

		public byte OutputPrecision;

		public byte ClipPrecision;

		public byte Quality;

		public byte PitchAndFamily;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string FaceName;
	}

	/// <summary>
	/// Sequential layout of eleven ints, four chars and five bytes; native code reads these fields
	/// by position, so reordering them changes what it sees.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct WindowMetricsBlock
	{
		public int FirstMetric;

		public int SecondMetric;

		public int ThirdMetric;

		public int FourthMetric;

		public int FifthMetric;

		public int SixthMetric;

		public int SeventhMetric;

		public int EighthMetric;

		public int NinthMetric;

		public int TenthMetric;

		public int EleventhMetric;

		public char FirstChar;

		public char SecondChar;

		public char ThirdChar;

		public char FourthChar;

		public byte FirstFlag;

		public byte SecondFlag;

		public byte ThirdFlag;

		public byte FourthFlag;

		public byte FifthFlag;
	}

	/// <summary>
	/// Filled only during FindMainWindowHandle, which replaces it with a new list on each uncached
	/// search; the callback locks it while adding.
	/// </summary>
	private static List<IntPtr> enumeratedWindows;

	[DllImport("user32.dll", EntryPoint = "PeekMessage")]
	[SuppressUnmanagedCodeSecurity]
	public static extern int PeekMessage(out XJPcFuiXgHKbjbENQXnbcwOXrxktA p0, IntPtr p1, int p2, int p3, int p4);

	[DllImport("user32.dll", EntryPoint = "GetMessage")]
	[SuppressUnmanagedCodeSecurity]
	public static extern int GetMessage(out XJPcFuiXgHKbjbENQXnbcwOXrxktA p0, IntPtr p1, int p2, int p3);

	[DllImport("user32.dll", EntryPoint = "TranslateMessage")]
	[SuppressUnmanagedCodeSecurity]
	public static extern int TranslateMessage(ref XJPcFuiXgHKbjbENQXnbcwOXrxktA p0);

	[DllImport("user32.dll", EntryPoint = "DispatchMessage")]
	[SuppressUnmanagedCodeSecurity]
	public static extern int DispatchMessage(ref XJPcFuiXgHKbjbENQXnbcwOXrxktA p0);

	[DllImport("user32.dll", EntryPoint = "GetFocus", CharSet = CharSet.Unicode)]
	public static extern IntPtr GetFocus();

	[DllImport("user32.dll", EntryPoint = "GetWindowLong", CharSet = CharSet.Unicode)]
	private static extern IntPtr GetWindowLong32(HandleRef p0, WindowLongIndex p1);

	[DllImport("user32.dll", EntryPoint = "GetWindowLongPtr", CharSet = CharSet.Unicode)]
	private static extern IntPtr GetWindowLongPtr64(HandleRef p0, WindowLongIndex p1);

	[DllImport("user32.dll", EntryPoint = "SetParent", CharSet = CharSet.Unicode)]
	public static extern IntPtr SetParent(HandleRef p0, IntPtr p1);

	[DllImport("user32.dll", EntryPoint = "SetWindowLong", CharSet = CharSet.Unicode)]
	private static extern IntPtr SetWindowLong32(HandleRef p0, WindowLongIndex p1, IntPtr p2);

	[DllImport("user32.dll", EntryPoint = "ShowWindow", CharSet = CharSet.Unicode)]
	private static extern bool ShowWindow(HandleRef p0, int p1);

	[DllImport("user32.dll", EntryPoint = "SetWindowLongPtr", CharSet = CharSet.Unicode)]
	private static extern IntPtr SetWindowLongPtr64(HandleRef p0, WindowLongIndex p1, IntPtr p2);

	[DllImport("user32.dll", EntryPoint = "CallWindowProc", CharSet = CharSet.Unicode)]
	public static extern IntPtr CallWindowProc(IntPtr p0, IntPtr p1, int p2, IntPtr p3, IntPtr p4);

	[DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Unicode)]
	public static extern IntPtr GetModuleHandle(string p0);

	[DllImport("user32.dll", EntryPoint = "GetWindowLong", CharSet = CharSet.Unicode)]
	private static extern IntPtr GetWindowLong32FromHandle(IntPtr p0, WindowLongIndex p1);

	[DllImport("user32.dll", EntryPoint = "GetWindowLongPtr", CharSet = CharSet.Unicode)]
	private static extern IntPtr GetWindowLongPtr64FromHandle(IntPtr p0, WindowLongIndex p1);

	[DllImport("user32.dll", EntryPoint = "IsWindow", CallingConvention = CallingConvention.StdCall)]
	public static extern bool IsWindow(IntPtr p0);

	[DllImport("user32.dll", EntryPoint = "GetActiveWindow", CallingConvention = CallingConvention.StdCall)]
	private static extern IntPtr GetActiveWindow();

	[DllImport("Kernel32", EntryPoint = "GetCurrentProcessId")]
	private static extern uint GetCurrentProcessId();

	[DllImport("User32.dll", EntryPoint = "EnumWindows")]
	private static extern bool EnumWindows(IntPtr p0, IntPtr p1);

	[DllImport("User32.dll", EntryPoint = "GetWindowThreadProcessId")]
	private static extern uint GetWindowThreadProcessId(IntPtr p0, out uint p1);

	/// <summary>
	/// A 4-byte IntPtr means a 32-bit process, where user32 exports only GetWindowLong; otherwise
	/// GetWindowLongPtr is used so pointer-sized values such as a window procedure come back whole.
	/// </summary>
	public static IntPtr GetWindowLongAuto(HandleRef w, WindowLongIndex x)
	{
		if (IntPtr.Size == 4)
		{
			return GetWindowLong32(w, x);
		}
		return GetWindowLongPtr64(w, x);
	}

	/// <summary>
	/// Same bitness choice as GetWindowLongAuto; the returned value is the previous value at that
	/// index.
	/// </summary>
	public static IntPtr SetWindowLongAuto(HandleRef w, WindowLongIndex x, IntPtr y)
	{
		if (IntPtr.Size == 4)
		{
			return SetWindowLong32(w, x, y);
		}
		return SetWindowLongPtr64(w, x, y);
	}

	/// <summary>
	/// Passes 1 (show normally) or 0 (hide); ShowWindow's result says whether the window was
	/// visible before, not whether the call worked.
	/// </summary>
	public static bool SetWindowVisible(HandleRef w, bool x)
	{
		return ShowWindow(w, x ? 1 : 0);
	}

	public static IntPtr GetWindowLongAutoFromHandle(IntPtr w, WindowLongIndex x)
	{
		if (IntPtr.Size == 4)
		{
			return GetWindowLong32FromHandle(w, x);
		}
		return GetWindowLongPtr64FromHandle(w, x);
	}

	/// <summary>
	/// Returning true tells EnumWindows to continue, so every top-level window gets collected.
	/// </summary>
	private static bool OnWindowEnumerated(IntPtr w, IntPtr x)
	{
		lock (enumeratedWindows)
		{
			enumeratedWindows.Add(w);
		}
		return true;
	}

	/// <summary>
	/// Zero means no window has been found yet; once set, it is returned without searching again.
	/// </summary>
	private static IntPtr mainWindowHandle = IntPtr.Zero;

	public static IntPtr FindMainWindowHandle()
	{
		if (mainWindowHandle != IntPtr.Zero)
		{
			return mainWindowHandle;
		}
		enumeratedWindows = new List<IntPtr>();
		uint w = GetCurrentProcessId();
		// The delegate is held in a local and kept alive past EnumWindows, so the collector cannot
		// reclaim it while native code may still call through the function pointer.
		WindowEnumProc enumProc = OnWindowEnumerated;
		IntPtr functionPointerForDelegate = Marshal.GetFunctionPointerForDelegate(enumProc);
		EnumWindows(functionPointerForDelegate, IntPtr.Zero);
		GC.KeepAlive(enumProc);
		GC.KeepAlive(functionPointerForDelegate);
		// Takes the first live window in enumeration order whose owning process id matches ours;
		// handles closed since enumeration fail IsWindow and are skipped.
		for (int i = 0; i < enumeratedWindows.Count; i++)
		{
			if (!IsWindow(enumeratedWindows[i]))
			{
				continue;
			}
			GetWindowThreadProcessId(enumeratedWindows[i], out var x);
			if (x == w)
			{
				mainWindowHandle = enumeratedWindows[i];
				enumeratedWindows.Clear();
				return mainWindowHandle;
			}
		}
		// When no window of this process is found, the active window is returned but not cached,
		// so the next call enumerates again.
		return GetActiveWindow();
	}

	private delegate bool WindowEnumProc(IntPtr hwnd, IntPtr lParam);

	/// <summary>
	/// Win32 indices for GetWindowLong and SetWindowLong; negative offsets select window attributes
	/// rather than extra window bytes.
	/// </summary>
	internal enum WindowLongIndex
	{
		WndProc = -4,
		HInstance = -6,
		HwndParent = -8,
		Style = -16,
		ExtendedStyle = -20,
		UserData = -21,
		Id = -12
	}

	internal delegate IntPtr WindowProcedure(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
}
