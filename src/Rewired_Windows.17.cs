/*
 * Declares Windows input interop types: packed sequential device structs, version, player-slot and
 * input-source enums, and a stdcall window-procedure delegate.
 */
using System;
using System.Runtime.InteropServices;
#region Rewired_Windows

/// <summary>
/// Sequential layout with 2-byte packing fixes field order and alignment, so the two ushorts occupy
/// exactly 4 bytes.
/// </summary>
[StructLayoutAttribute(LayoutKind.Sequential, Pack = 2)]
internal struct DeviceIdentifier
{
  public ushort VendorId;
  public ushort ProductId;
}
[StructLayoutAttribute(LayoutKind.Sequential, Pack = 2)]
internal struct DeviceDescriptor
{
  public Rewired.Libraries.SharpDX.XInput.DeviceType Kind;
  public DeviceIdentity Identity;
  public DeviceCapabilities Capabilities;
  public DeviceStatus Status;
  public DeviceIdentifier Ids;
}
internal enum XInputVersion
{
  None,
  XINPUT_9_1_0,
  XINPUT_1_1,
  XINPUT_1_2,
  XINPUT_1_3,
  XINPUT_1_4,
}
internal struct ReferenceRange
{
  public RangeBounds Bounds;
  public int Offset;
  public int Length;
}
internal enum PlayerSlot : byte
{
  /// <summary>
  /// Any uses 255, outside the zero-based slot values 0 to 3, so it never collides with a specific
  /// slot.
  /// </summary>
  Any = 255,
  One = 0,
  Two = 1,
  Three = 2,
  Four = 3,
}
/// <summary>
/// StdCall lets native code invoke this delegate as a callback.
/// </summary>
[UnmanagedFunctionPointerAttribute(CallingConvention.StdCall)]
internal delegate IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
internal enum InputSourceKind
{
  All,
  Device,
  Pointer,
  Keyboard,
  GameControl,
}

#endregion
