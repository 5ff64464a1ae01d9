/*
 * Turns one raw input record, a LayoutPair read by reference, into a flat value struct. The
 * keyboard struct and the HID struct each take the device handle from the shared header and the
 * rest from their own part of the body.
 */
using System;

internal struct RawKeyboardData {
    public IntPtr DeviceHandle;
    public KeyboardKey Key;
    public int Message;
    public RawKeyboardSource KeyFlags;
    public ResultCode SourceKind;
    public int ExtraInfo;

    /// <summary>
    /// The virtual key is cast to KeyboardKey. The make code is stored in SourceKind as it is, with
    /// no conversion.
    /// </summary>
    internal RawKeyboardData(ref LayoutPair rawInput) {
        DeviceHandle = rawInput.Header.DeviceHandle;
        Key = (KeyboardKey)rawInput.Body.Keyboard.VirtualKey;
        Message = rawInput.Body.Keyboard.Message;
        KeyFlags = rawInput.Body.Keyboard.Flags;
        SourceKind = rawInput.Body.Keyboard.MakeCode;
        ExtraInfo = rawInput.Body.Keyboard.ExtraInformation;
    }
}

internal struct RawHidData {
    public IntPtr DeviceHandle;
    public MouseMode HidKind;
    public OptionFlags HidMode;
    public uint Size;
    public uint Count;
    public int ReportLength;
    public int ReportCount;
    public int PaddingSize;

    /// <summary>
    /// Only the HID flags and the info mode are cast, to MouseMode and OptionFlags. The size,
    /// count, report and padding values are copied unchanged.
    /// </summary>
    internal RawHidData(ref LayoutPair rawInput) {
        DeviceHandle = rawInput.Header.DeviceHandle;
        HidKind = (MouseMode)rawInput.Body.Hid.Flags;
        HidMode = (OptionFlags)rawInput.Body.Hid.Info.Mode;
        ReportLength = rawInput.Body.Hid.Info.ReportLength;
        Count = rawInput.Body.Hid.Count;
        ReportCount = rawInput.Body.Hid.ReportCount;
        PaddingSize = rawInput.Body.Hid.PaddingSize;
        Size = rawInput.Body.Hid.Size;
    }
}
