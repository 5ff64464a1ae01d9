/*
 * Wraps raw mouse, keyboard and HID value input into event objects. Each setup or TryReadValue
 * call copies fields from a native struct or pointer, then takes the next id from one static
 * counter shared by every event type, so ids order events of all kinds. HidValueState also keeps a
 * cursor into a HidReportItem, so its native handle can be resolved later, moved to another item,
 * or dropped.
 */
using System;
using Rewired;


#region Base Classes

internal abstract class InputEventBase
{
    public uint EventId;
    public float Timestamp;

    // Use a global counter to keep track of the ordering of events
    private static uint uniqueIdCounter;

    /// <summary>
    /// Gives out the current counter value and then advances it, so ids run 0, 1, 2 and so on. Once
    /// the counter reaches uint.MaxValue, this call gets 0 and the counter restarts at 0.
    /// </summary>
    public void AssignEventId()
    {
        if (uniqueIdCounter == uint.MaxValue) EventId = uniqueIdCounter = 0;
        else EventId = uniqueIdCounter++;
    }

    /// <summary>
    /// Subclasses append this text after their own fields, as KeyboardInputEvent does.
    /// </summary>
    public override string ToString()
    {
        string result = "";
        result += "eventId: " + EventId + "\n";
        result += "timestamp: " + Timestamp + "\n";
        return result;
    }

    protected InputEventBase()
    {
    }
}

#endregion

#region Native Win32 Events

internal class HidValueState : InputEventBase
{
    public int ReportOffset;
    public int ReportSize;
    public nint DeviceHandle;
    public int ItemValue;
    private HidReportItem hidDevice;
    private HidReportItem.ValueCursor hidDeviceReportInfo;
    /// <summary>
    /// Resolves to IntPtr.Zero while no report item is associated, which is the state after
    /// ResetValue or after a failed TryReplaceReportItem.
    /// </summary>
    public nint NativeValueHandle
    {
        get
        {
            if (hidDevice == null) return IntPtr.Zero;
            return hidDevice.GetNativeHandle(hidDeviceReportInfo);
        }
    }

    /// <summary>
    /// Handle, offset, size and value are copied before any check, so they stay overwritten even
    /// when this returns false. An id is assigned only after the length fits and a cursor is found.
    /// Timestamp is not set here.
    /// </summary>
    public bool TryReadValue(ref HidInputValue rawInput, HidReportItem hidDevice)
    {
        // Populate the event fields
        this.ReportOffset = rawInput.Offset;
        this.ReportSize = rawInput.Size;
        this.DeviceHandle = rawInput.DeviceHandle;
        this.ItemValue = rawInput.ekrhieWNOtoMzkOuwhtNUosLfIC;

        int dataLength = rawInput.ekrhieWNOtoMzkOuwhtNUosLfIC;
        // Make sure it can fit in buffer
        if (dataLength > hidDevice.wdpHbqDqNiLlzsPEIDauvxtsVew) return false;

        this.hidDevice = hidDevice;
        // The item is stored before the cursor lookup, so it stays associated even if this lookup
        // fails.
        if (!hidDevice.TryGetValueCursor(rawInput.NativeHandle, dataLength, out this.hidDeviceReportInfo)) return false;
        AssignEventId();

        return true;
    }
    
    // Re-associates the value with a report item after its data has been relocated
    public bool TryReplaceReportItem(HidReportItem hidDevice)
    {
        // Needs both a new item and an existing association. The old item turns the saved cursor
        // back into a native pointer, and the new item builds a cursor for that pointer from the
        // cursor's jYTkpfOkctHRdJxkkDWdAtAFRlv. Any failure falls through to the reset below.
        if (hidDevice != null && this.hidDevice != null)
        {
            HidReportItem oldHidDevice = this.hidDevice;
            this.hidDevice = hidDevice;
            nint ptr;
            if (oldHidDevice.TryGetNativeHandle(hidDeviceReportInfo, out ptr))
            {
                // Update the ptr to the new location
                if (hidDevice.TryGetValueCursor(ptr, hidDeviceReportInfo.jYTkpfOkctHRdJxkkDWdAtAFRlv, out hidDeviceReportInfo))
                {
                    // success
                    return true;
                }
            }
        }

        // Clearing both fields makes NativeValueHandle return IntPtr.Zero until TryReadValue
        // succeeds again.
        this.hidDevice = null;
        hidDeviceReportInfo = default(HidReportItem.ValueCursor);
        return false;
    }

    public void ResetValue()
    {
        hidDevice = null;
        hidDeviceReportInfo = HidReportItem.ValueCursor.fhxfWQkMtEqNtDHtmjJzqwHDrzg;
    }
}

#endregion

#region Raw Input Events

internal class MouseInputEvent : InputEventBase
{
    public OptionFlags ButtonFlags;
    public uint ButtonData;
    public nint DeviceHandle;
    public uint ExtraInformation;
    public LevelFlags MouseMode;
    public int DeltaX;
    public int DeltaY;
    public int Wheel;

    /// <summary>
    /// Only the ref overloads stamp Timestamp from ReInput.realTime. The pointer overloads leave it
    /// as it was.
    /// </summary>
    public void setup(ref RawMouseData rawInputMouse)
    {
        // Populate the event fields
        this.ButtonFlags = rawInputMouse.ButtonFlags;
        this.ButtonData = rawInputMouse.ButtonData;
        this.DeviceHandle = rawInputMouse.DeviceHandle;
        this.ExtraInformation = rawInputMouse.ExtraInformation;
        this.MouseMode = rawInputMouse.MoveFlags;
        this.DeltaX = rawInputMouse.DeltaX;
        this.DeltaY = rawInputMouse.DeltaY;
        this.Wheel = rawInputMouse.WheelDelta;

        this.Timestamp = ReInput.realTime;
        AssignEventId();
    }

    /// <summary>
    /// The pointer must reference a filled RawInputBlock. Mouse fields come from its
    /// FAvCDMNbhoBbSCXAkTyYkRfDqkp member, and the button flags and mode are cast to this class's
    /// enum types.
    /// </summary>
    public unsafe void setup(RawInputBlock* rawInput)
    {
        // Populate the event fields
        this.ButtonFlags = (OptionFlags)rawInput->Data.FAvCDMNbhoBbSCXAkTyYkRfDqkp.Buttons.ButtonFlags;
        this.ButtonData = rawInput->Data.FAvCDMNbhoBbSCXAkTyYkRfDqkp.ButtonData;
        this.DeviceHandle = rawInput->Header.DeviceHandle;
        this.ExtraInformation = rawInput->Data.FAvCDMNbhoBbSCXAkTyYkRfDqkp.ExtraInformation;
        this.MouseMode = (LevelFlags)rawInput->Data.FAvCDMNbhoBbSCXAkTyYkRfDqkp.Flags;
        this.DeltaX = rawInput->Data.FAvCDMNbhoBbSCXAkTyYkRfDqkp.Buttons.LastX;
        this.DeltaY = rawInput->Data.FAvCDMNbhoBbSCXAkTyYkRfDqkp.LastY;
        this.Wheel = rawInput->Data.FAvCDMNbhoBbSCXAkTyYkRfDqkp.WheelDelta;

        AssignEventId();
    }
}

internal class KeyboardInputEvent : InputEventBase
{
    public nint DeviceHandle;
    public int ExtraInformation;
    public Rewired.Libraries.SharpDX.Windows.Forms.Keys KeyCode;
    public int MakeCode;
    public KeyScanFlags ScanCodeFlags;
    public KeyState State;

    public void setup(ref RawKeyboardData rawInputKeyboard)
    {
        // Populate the event fields
        this.DeviceHandle = rawInputKeyboard.DeviceHandle;
        this.ExtraInformation = rawInputKeyboard.ExtraInformation;
        this.KeyCode = rawInputKeyboard.Key;
        this.MakeCode = rawInputKeyboard.MakeCode;
        this.ScanCodeFlags = rawInputKeyboard.ScanCodeFlags;
        this.State = rawInputKeyboard.State;

        this.Timestamp = ReInput.realTime;
        AssignEventId();
    }

    public unsafe void setup(RawInputBlock* rawInput)
    {
        // Populate the event fields
        this.DeviceHandle = rawInput->Header.DeviceHandle;
        this.ExtraInformation = rawInput->Data.Keyboard.ExtraInformation;
        // Casting to the Keys enum keeps any value, including ones the enum does not name.
        this.KeyCode = (Rewired.Libraries.SharpDX.Windows.Forms.Keys)rawInput->Data.Keyboard.VKey;
        this.MakeCode = rawInput->Data.Keyboard.MakeCode;
        this.ScanCodeFlags = rawInput->Data.Keyboard.Flags;
        this.State = rawInput->Data.Keyboard.Message;

        AssignEventId();
    }

    /// <summary>
    /// Lists this event's fields first, then the id and timestamp lines from the base.
    /// </summary>
    public override string ToString()
    {
        string result = "";
        result += "device" + ": " + DeviceHandle + "\n";
        result += "extraInformation" + ": " + ExtraInformation + "\n";
        result += "key" + ": " + KeyCode + "\n";
        result += "makeCode" + ": " + MakeCode + "\n";
        result += "scanCodeFlags" + ": " + ScanCodeFlags + "\n";
        result += "state" + ": " + State + "\n";
        return result + base.ToString();
    }
}

#endregion
