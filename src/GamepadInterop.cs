using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal static class GamepadInterop
{
	/// <summary>
	/// The native side keeps only a function pointer, so the delegate passed in must stay
	/// referenced for as long as callbacks can fire. Once the garbage collector reclaims it, a
	/// later callback jumps into freed memory.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	public delegate void GamepadChangeCallback(GamepadState2 pGamepad);

	/// <summary>
	/// Same lifetime rule as the change callback. StdCall must match the native caller's
	/// convention, or the stack is left unbalanced after each call.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	public delegate void GamepadStateCallback(GamepadState2 pGamepad);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	private static extern ulong NativeReadPacketNumber(nint p0);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	private static extern ulong NativeReadRawFlags(nint p0);

	/// <summary>
	/// The default bool marshaling reads a 4-byte Win32 BOOL, not a 1-byte value.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern bool IsInitialized();

	[MethodImpl(MethodImplOptions.PreserveSig)]
	private static extern nint NativeGetInfoString();

	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern GamepadState2 CreateGamepadState();

	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern uint GetUserIndex(nint p0);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern GamepadState2 GetStateForSlot(nint p0, uint p1);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern bool TryGetCapabilities(nint p0, ref GamepadState p1);

	/// <summary>
	/// Because of [In], the settings are marshaled to native only, so native changes are not copied
	/// back.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern void SetVibration(nint p0, [In] ControllerSettings p1);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern void ResetDevices();

	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern void ReleaseDevices();

	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern void RegisterChangeCallback(GamepadChangeCallback p0);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern void RegisterStateCallback(GamepadStateCallback p0);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern bool IsDeviceReady(nint p0);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern int GetBatteryLevel(nint p0);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern int GetBatteryType(nint p0);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern int GetKeystrokeCount(nint p0);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	private static extern nint NativeGetDeviceInfo(nint p0);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern ushort GetKeyCode(nint p0);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern ushort GetKeyFlags(nint p0);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern nint GetAudioDeviceHandle(nint p0);

	[MethodImpl(MethodImplOptions.PreserveSig)]
	public static extern GamepadState2 PollGamepadState(nint p0);
}
