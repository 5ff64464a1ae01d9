using System;
using Rewired.Libraries.SharpDX.RawInput;
using Rewired.Libraries.SharpDX.Windows.Forms;

/// <summary>
/// Reading of one WM_INPUT record and its hand-off to the subscribers: mouse records to MouseInput,
/// keyboard records to KeyboardInput, HID reports to HidInput.
/// </summary>
internal partial class RawInputBridge {
    private const int RawInputBufferSize = 8192;

    private static byte[] inputBuffer;

    public static void Initialize() {
        ResetState();
        inputBuffer = new byte[RawInputBufferSize];
    }

    public static void Shutdown() {
        ResetState();
        inputBuffer = null;
    }

    private static unsafe void ProcessInputMessage(IntPtr rawInputHandle) {
        if (inputBuffer == null) {
            return;
        }
        int headerSize = MarshalHelper.SizeOf<RawInputCursor>();
        int size = inputBuffer.Length;
        fixed (byte* buffer = inputBuffer) {
            // A record larger than the buffer, or any failure, reads as -1 and is dropped.
            if (RawInputNative.GetRawInputData(rawInputHandle, RawInputNative.RID_INPUT, (IntPtr)buffer, ref size, headerSize) <= 0) {
                return;
            }
            RawInputCursor* header = (RawInputCursor*)buffer;
            byte* data = buffer + headerSize;
            switch (header->Type) {
                case ViewMode.Mouse: {
                    DeviceRemovalInfo mouse = new DeviceRemovalInfo();
                    mouse.DeviceHandle = header->DeviceHandle;
                    mouse.MoveFlags = (MouseMoveFlags)(*(ushort*)data);
                    mouse.Buttons = (ButtonMask)(*(ushort*)(data + 4));
                    mouse.ButtonData = *(ushort*)(data + 6);
                    mouse.WheelDelta = *(short*)(data + 6);
                    mouse.RawButtons = *(uint*)(data + 8);
                    mouse.LastX = *(int*)(data + 12);
                    mouse.LastY = *(int*)(data + 16);
                    mouseInput?.Invoke(mouse);
                    break;
                }
                case ViewMode.Keyboard: {
                    RawKeyboardData* keyboardData = (RawKeyboardData*)data;
                    DeviceArrivalInfo keyboard = new DeviceArrivalInfo();
                    keyboard.DeviceHandle = header->DeviceHandle;
                    keyboard.MakeCode = (ushort)keyboardData->MakeCode;
                    keyboard.ScanCodeFlags = keyboardData->Flags;
                    keyboard.Key = (Keys)keyboardData->VKey;
                    keyboard.KeyState = keyboardData->Message;
                    keyboard.ExtraInformation = keyboardData->ExtraInformation;
                    keyboardInput?.Invoke(keyboard);
                    break;
                }
                case ViewMode.Hid: {
                    // RAWHID: report size, report count, then the reports. The info struct is laid
                    // out as device handle, report pointer, bytes of all reports, report count,
                    // report size.
                    int reportSize = *(int*)data;
                    int reportCount = *(int*)(data + 4);
                    RawDeviceInfo report = new RawDeviceInfo();
                    byte* fields = (byte*)&report;
                    *(IntPtr*)fields = header->DeviceHandle;
                    *(IntPtr*)(fields + IntPtr.Size) = (IntPtr)(data + 8);
                    *(int*)(fields + 2 * IntPtr.Size) = reportSize * reportCount;
                    report.ReportCount = reportCount;
                    report.ReportSize = reportSize;
                    hidInput?.Invoke(report);
                    break;
                }
            }
        }
    }
}
