/*
 * Event carrying a raw input record for a device. CopyFrom fills every field from a snapshot
 * passed by reference, then stamps the event with the current real time and a fresh event id.
 */
using System;

internal class RawInputEvent : InputEvent {
    public HidDevice Device;
    public uint Usage;
    public IntPtr Handle;
    public uint Size;
    public AxisCalibration Element;
    public int ValueMin;
    public int ValueMax;
    public int ValueIndex;
    public void CopyFrom ( ref RawInputSnapshot i )
    {
      Device = i.Device;
      Usage = i.Usage;
      Handle = i.Handle;
      Size = i.Size;
      Element = i.Element;
      ValueMin = i.ValueMin;
      ValueMax = i.ValueMax;
      ValueIndex = i.ValueIndex;
      Timestamp = Rewired.ReInput.realTime;
      AssignEventId();
    }
}
