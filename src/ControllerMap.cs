using System;

/// <summary>
/// NoLegacy is 48, which is Exclude | PageOnly (16 + 32), so a set NoLegacy makes both of those
/// test as set.
/// </summary>
[Flags]
internal enum ControllerMap
{
  Remove = 1,
  Exclude = 16, // 0x00000010
  PageOnly = 32, // 0x00000020
  NoLegacy = 48, // 0x00000030
  InputSink = 256, // 0x00000100
  /// <summary>
  /// CaptureMouse and NoHotKeys share 512 and cannot be told apart at runtime.
  /// </summary>
  CaptureMouse = 512, // 0x00000200
  NoHotKeys = 512, // 0x00000200
  AppKeys = 1024, // 0x00000400
  ExclusiveInputSink = 4096, // 0x00001000
  DeviceNotify = 8192, // 0x00002000
  None = 0,
}
