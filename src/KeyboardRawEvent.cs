using System;
using Rewired.Libraries.SharpDX.RawInput;
using Rewired.Libraries.SharpDX.Windows.Forms;

internal class KeyboardRawEvent : InputRecord
{
  public IntPtr device;
  public int ExtraInformation;
  public Keys Key;
  public int MakeCode;
  public ScanCodeFlags ScanFlags;
  public KeyState State;

  public void CopyFrom(ref DeviceArrivalInfo info)
  {
    device = info.DeviceHandle;
    ExtraInformation = info.ExtraInformation;
    Key = info.Key;
    MakeCode = info.MakeCode;
    ScanFlags = info.ScanCodeFlags;
    State = info.KeyState;
    timestamp = Rewired.ReInput.realTime;
    AssignNextEventId();
  }

  public unsafe void CopyFrom(RawInputPair* data)
  {
    device = (*data).Header.DeviceHandle;
    ExtraInformation = (*data).Data.Keyboard.ExtraInformation;
    Key = (Keys)(*data).Data.Keyboard.VKey;
    MakeCode = (*data).Data.Keyboard.MakeCode;
    ScanFlags = (*data).Data.Keyboard.Flags;
    State = (*data).Data.Keyboard.Message;
    timestamp = Rewired.ReInput.realTime;
    AssignNextEventId();
  }

  public override string ToString()
  {
    return
        "device: " + device + "\n" +
        "extraInformation: " + ExtraInformation + "\n" +
        "key: " + Key + "\n" +
        "makeCode: " + MakeCode + "\n" +
        "scanCodeFlags: " + ScanFlags + "\n" +
        "state: " + State + "\n" +
        base.ToString();
  }
}
