/*
 * Copies one raw-input keyboard event into a report object, either from a managed RawKeyboardData
 * or through a pointer to a native struct. Both paths fill the same six fields and then call
 * AssignEventId, but only the managed path sets Timestamp from ReInput.realTime. ToString prints
 * each field on its own line, followed by the base report's text.
 */
using System;
using Rewired.Libraries.SharpDX.Windows.Forms;
using Rewired.Libraries.SharpDX.RawInput;

internal class RawKeyboardReport : RawInputReportBase
{
    public nint Device;
    public int ExtraInformation;
    public Keys Key;
    public int MakeCode;
    public ScanCodeFlags ScanFlags;
    public KeyState State;

    public void Set(ref RawKeyboardData data)
    {
      Device = data.DeviceHandle;
      ExtraInformation = data.ExtraInformation;
      Key = data.Key;
      MakeCode = data.MakeCode;
      ScanFlags = data.ScanCodeFlags;
      State = data.State;
      Timestamp = Rewired.ReInput.realTime;
      AssignEventId();
    }

    /// <summary>
    /// The pointer is dereferenced with no null check, so it must point to a valid struct.
    /// </summary>
    public unsafe void SetFromNative(
      NativeRawKeyboardData* data)
    {
      Device = (*data).Header.DeviceHandle;
      ExtraInformation = (*data).Data.Keyboard.ExtraInformation;
      Key = (Keys) (*data).Data.Keyboard.VKey;
      MakeCode = (*data).Data.Keyboard.MakeCode;
      ScanFlags = (*data).Data.Keyboard.Flags;
      // Timestamp is not set on this path, so it keeps whatever value the report already held.
      State = (*data).Data.Keyboard.Message;
      AssignEventId();
    }

    public override string ToString()
    {
        return 
            "device: " + Device.ToString() + "\n" + 
            "extraInformation: " + ExtraInformation.ToString() + "\n" + 
            "key: " + Key.ToString() + "\n" + 
            "makeCode: " + MakeCode.ToString() + "\n" + 
            "scanCodeFlags: " + ScanFlags.ToString() + "\n" +
            "state: " + State.ToString() + "\n" + 
            base.ToString();
    }
}
