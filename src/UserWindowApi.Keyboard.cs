using System;
using System.Runtime.InteropServices;

/// <summary>
/// The key state calls of the keyboard source: one key (message-synchronized or asynchronous) and all
/// 256 virtual keys at once (high bit = down).
/// </summary>
internal static partial class UserWindowApi
{
	[DllImport("user32", CallingConvention = CallingConvention.StdCall)]
	public static extern short GetKeyState(int virtualKey);

	[DllImport("user32", CallingConvention = CallingConvention.StdCall)]
	public static extern short GetAsyncKeyState(int virtualKey);

	[DllImport("user32", CallingConvention = CallingConvention.StdCall)]
	public static extern bool GetKeyboardState(IntPtr keyStates);
}
