/// <summary>
/// Describes a disposable joystick input element that holds a native handle, a value range,
/// inversion and enabled flags and an axis mapping; it takes timestamped raw values through
/// UpdateValue and is tied to a joystick by SetJoystickId.
/// </summary>
internal interface IJoystickElement : System.IDisposable, IInputSnapshot
{
  int Index { get; }
  ProfileKind Calibration { get; }
  System.IntPtr NativeHandle { get; }
  bool[] ButtonStates { get; }
  int[] ValueIndices { get; }
  int ElementId { get; }
  int MinValue { get; }
  int MaxValue { get; }
  bool IsInverted { get; }
  bool IsEnabled { get; }
  int SampleCount { get; }
  HidAxisBuilder Mapping { get; }
  Rewired.InputSource SourceKind { get; }

  void UpdateValue(System.IntPtr dataPtr, int index, int value, int extra, double time);

  void SetJoystickId(int joystickId);
}
