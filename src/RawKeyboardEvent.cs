/*
 * Captures one keyboard event, either from a SharpDX keyboard event or from a raw input message
 * pointer, and gives every copy a new event id.
 */
using System;
using Rewired;
using Rewired.Libraries.SharpDX.RawInput;
using Rewired.Libraries.SharpDX.Windows.Forms;
using Rewired.Platforms.Windows;
using Rewired.Utils;

internal class RawKeyboardEvent : InputEventBase
{
    public IntPtr Device;
    public int ExtraInformation;
    public Keys KeyCode;
    public int MakeCode;
    public ScanCodeFlags ScanFlags;
    public KeyState State;

    /// <summary>
    /// Sets Timestamp to ReInput.realTime before taking the next id.
    /// </summary>
    public void CopyFromRawReport(ref KeyboardEvent keyboardEvent)
    {
        Device = keyboardEvent.Device;
        ExtraInformation = keyboardEvent.ExtraInformation;
        KeyCode = keyboardEvent.Key;
        MakeCode = keyboardEvent.MakeCode;
        ScanFlags = keyboardEvent.ScanFlags;
        State = keyboardEvent.State;
        Timestamp = ReInput.realTime;
        AssignNextEventId();
    }

    /// <summary>
    /// The pointer must be valid and describe a keyboard message, since only its keyboard fields
    /// are read; Timestamp keeps its previous value.
    /// </summary>
    public unsafe void CopyFromRawMessage(RawInputData* message)
    {
        Device = message->Device.Handle;
        ExtraInformation = message->Data.Keyboard.ExtraInformation;
        KeyCode = (Keys)message->Data.Keyboard.VirtualKey;
        MakeCode = message->Data.Keyboard.MakeCode;
        ScanFlags = message->Data.Keyboard.Flags;
        State = message->Data.Keyboard.State;
        AssignNextEventId();
    }

    /// <summary>
    /// Lists the keyboard fields, then the id and timestamp from the base class.
    /// </summary>
    public override string ToString()
    {
        return ""
               + "device: " + Device + "\n"
               + "extraInformation: " + ExtraInformation + "\n"
               + "key: " + KeyCode + "\n"
               + "makeCode: " + MakeCode + "\n"
               + "scanCodeFlags: " + ScanFlags + "\n"
               + "state: " + State + "\n"
               + base.ToString()
        ;
    }
}
