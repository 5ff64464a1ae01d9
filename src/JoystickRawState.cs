/// <summary>
/// Four integers packed back to back, without padding, for unmanaged memory layout.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=1)]
internal struct JoystickRawState
{
  public int FirstValue;
  public int SecondValue;
  public int ThirdValue;
  public int FourthValue;
}
