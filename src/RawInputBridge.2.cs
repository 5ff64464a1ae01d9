using System;
using System.Collections.Generic;
using System.Text;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

internal partial class RawInputBridge {

    /// <summary>
    /// The size of the native buffer allocated when raw input forwarding is supported.
    /// </summary>
    private const uint RAW_INPUT_BUFFER_SIZE = 8192u;
    /// <summary>
    /// The number of slots in the handle and data arrays.
    /// </summary>
    private const uint MAX_RAW_INPUT_MESSAGES = 100u;
    private const uint RAW_MESSAGE_MAX_SIZE = 8192u;

    /// <summary>
    /// Private message codes that WindowProc handles. All others are ignored.
    /// </summary>
    private const uint MESSAGE_GET_REALTIME = 255u;
    private const uint MESSAGE_PLATFORM = 254u;

    /// <summary>
    /// Delegate that is called with forwarded message buffers.
    /// </summary>
    public static Rewired.Libraries.SharpDX.RawInput.ForwardRawInputEventsToUnityDelegate forwardRawInputEventsDelegate {
        get { return _forwardRawInputEventsDelegate; }
        set { _forwardRawInputEventsDelegate = value; }
    }

    /// <summary>
    /// Occurs when raw input has been received for a keyboard device.
    /// </summary>
    public static event Action<RawKeyboardData, double> KeyboardInput {
        add { _keyboardInput += value; }
        remove { _keyboardInput -= value; }
    }

    /// <summary>
    /// Occurs when raw input has been received for a mouse device.
    /// </summary>
    public static event Action<RawHidData, double> MouseInput {
        add { _mouseInput += value; }
        remove { _mouseInput -= value; }
    }

    /// <summary>
    /// Occurs when any raw input has been received.
    /// </summary>
    public static event Action<RawInputEventArgs, double> RawInput {
        add { _rawInput += value; }
        remove { _rawInput -= value; }
    }

    /// <summary>
    /// Occurs when a device has been connected.
    /// </summary>
    public static event Action<IntPtr> DeviceConnectedEvent {
        add { _deviceConnectedEvent += value; }
        remove { _deviceConnectedEvent -= value; }
    }

    /// <summary>
    /// Occurs when a device has been disconnected.
    /// </summary>
    public static event Action DeviceDisconnectedEvent {
        add { _deviceDisconnectedEvent += value; }
        remove { _deviceDisconnectedEvent -= value; }
    }

    static RawInputBridge() {
        // The static readonly field keeps the delegate given to native code reachable, so it is
        // not collected while the window still calls it.
        _windowProcDelegate = new WindowProcedure(WindowProc);
        _layoutPairSize = Utilities.SizeOf<LayoutPair>();
        _handleRecordSize = Utilities.SizeOf<HandleRecord>();
        FW_supportsRawInputForwarding = UnityTools.windowsStandalone_supportsRawInputForwarding;

        if(FW_supportsRawInputForwarding) {
            try {
                pinnedDataBufferMax = new NativeBuffer((int)RAW_INPUT_BUFFER_SIZE);
                messageDataBuffer = new byte[RAW_MESSAGE_MAX_SIZE];
                wmInputHandles = new uint[MAX_RAW_INPUT_MESSAGES];
                wmInputData = new uint[MAX_RAW_INPUT_MESSAGES];
            } catch {
                // Clearing the flag makes WindowProc pass messages on through ProcRawMessages
                // whenever forwarding is enabled.
                FW_supportsRawInputForwarding = false;
                Rewired.Logger.LogError("Could not allocate memory for Raw Input buffer.", true);
            }
        }

        // This is only checked for a 32-bit process, which may be running on 64-bit Windows.
        _isWOW64 = !SystemInfo.is64Bit && NativeKeyboardInput.IsWow64Process();
    }

    /// <summary>
    /// Sets the target window and whether its messages are forwarded.
    /// </summary>
    /// <param name="wndProc"></param>
    /// <param name="forwardRawMessages"></param>
    public static void SetTargetWindow(IntPtr wndProc, bool forwardRawMessages) {
        // The forwarding flag is updated even when the window handle is ignored.
        _forwardMessages = forwardRawMessages;
        // A zero or unchanged handle keeps the cached next procedure.
        if(wndProc == IntPtr.Zero || wndProc == _wndProc) return;
        _wndProc = wndProc;
        // A new target makes ProcRawMessages read the window's procedure again on its next
        // message.
        _firstMessages = true;
    }

    /// <summary>
    /// Indicates whether or not to forward window messages.
    /// </summary>
    /// <param name="forwardRawMessages"></param>
    public static void SetForwardingEnabled(bool forwardRawMessages) {
        _forwardMessages = forwardRawMessages;
    }

    /// <summary>
    /// Gets the window procedure delegate.
    /// </summary>
    public static WindowProcedure GetWindowProcDelegate() {
        return _windowProcDelegate;
    }

    /// <summary>
    /// Gets information about all Raw Input devices.
    /// </summary>
    /// <param name="isSandboxCheckRetry">Indicates whether or not this call is a retry on detecting a possible sandbox.</param>
    public static unsafe List<HidDeviceBase2> GetRawInputDevices(bool isSandboxCheckRetry) {
        int deviceCount = 0;
        // The first call passes no buffer and only fills deviceCount; the second call fills the
        // array.
        NativeMethods.GetRawInputDeviceList(null, ref deviceCount, Utilities.SizeOf<HandleEntry>());

        // With no devices this returns null, not an empty list.
        if(deviceCount == 0) return null;

        HandleEntry[] devicesList = new HandleEntry[deviceCount];
        NativeMethods.GetRawInputDeviceList(devicesList, ref deviceCount, Utilities.SizeOf<HandleEntry>());

        string[] deviceStringNames = new string[deviceCount];

        int goodCount = 0; // counts number of confirmed good devices
        int emptyHandleCount = 0; // counts number of empty names returned

        var deviceInfoList = new List<HidDeviceBase2>();
        for(int i = 0; i < deviceCount; ++i) {

            // Get string name

            bool isEmptyHandle = false;
            IntPtr hDevice = devicesList[i].Handle;
            int nameSize = 0;

            NativeMethods.GetRawInputDeviceInfo(hDevice, DeviceInfoType.DeviceName, IntPtr.Zero, ref nameSize);

            if(nameSize == 0) { // empty name
                isEmptyHandle = true;
            }

            char* name = stackalloc char[nameSize];
            NativeMethods.GetRawInputDeviceInfo(hDevice, DeviceInfoType.DeviceName, new IntPtr(name), ref nameSize);

            // The reported size counts the terminating null, which is left out: a nameSize of 5
            // copies 4 chars. A size of 0 gives an empty string.
            int lastCharIndex = nameSize > 0 ? nameSize - 1 : 0; // Don't copy the last character.
            string deviceName = new string(name, 0, lastCharIndex);

            if(deviceName.Length == 0) deviceName = string.Empty;

            // Removes embedded null characters. In UTF-8 only U+0000 encodes to a zero byte, so
            // dropping zero bytes never splits a multi-byte character.
            var srcBytes = Encoding.UTF8.GetBytes(deviceName);
            int countNonNulls = 0;
            for(int k = 0; k < srcBytes.Length; k++) {
                if(srcBytes[k] != 0) countNonNulls++;
            }
            if(countNonNulls != srcBytes.Length) { // there's a null in there, clean it
                if(countNonNulls == 0) {
                    deviceName = string.Empty;
                } else {
                    var destBytes = new byte[countNonNulls];
                    int destByteIndex = 0;
                    for(int k = 0; k < srcBytes.Length; k++) {
                        if(srcBytes[k] != 0) {
                            destBytes[destByteIndex] = srcBytes[k];
                            destByteIndex++;
                        }
                    }
                    deviceName = System.Text.Encoding.UTF8.GetString(destBytes);
                }
            }

            // Empty names skip the duplicate check, so every empty-named device still goes on to
            // the info lookup.
            if(!string.IsNullOrEmpty(deviceName)) {
                bool isDuplicate = false;
                // The match is ordinal and case-insensitive. Only kept devices record their name,
                // so a skipped duplicate leaves its slot null.
                for(int j = 0; j < deviceCount; ++j) {
                    if(!string.IsNullOrEmpty(deviceStringNames[j]) && string.Equals(deviceStringNames[j], deviceName, StringComparison.OrdinalIgnoreCase)) { // don't store duplicates (some devices may be returned more than once on some systems under some circumstances)
                        isDuplicate = true;
                        break;
                    }
                }
                if(isDuplicate) continue;
            }

            deviceStringNames[i] = deviceName;

            // Get device info

            int infoSize = 0;
            int result = NativeMethods.GetRawInputDeviceInfo(hDevice, DeviceInfoType.DeviceInfo, IntPtr.Zero, ref infoSize);
            // A device with no info is dropped. It counts toward sandbox detection only if its
            // name was also empty.
            if(infoSize == 0)  {
                if(isEmptyHandle) {
                    emptyHandleCount++;
                }
                continue;
            }

            // The buffer's first int is set to its own size before the call, as the info query
            // reads it as the cbSize field.
            byte* info = stackalloc byte[infoSize];
            *(int*)info = infoSize;
            result = NativeMethods.GetRawInputDeviceInfo(hDevice, DeviceInfoType.DeviceInfo, new IntPtr(info), ref infoSize);
            // A negative result drops the device without counting it as good or empty.
            if(result >= 0) {
                try {
                    var rawDevInfo = *(RawDeviceInfo*)info;
                    var deviceInfo = HidDeviceBase2.FromPointer(ref rawDevInfo, deviceName, hDevice);
                    deviceInfoList.Add(deviceInfo);
                } catch(Exception) {
                    throw;
                }
                goodCount++;
            }
        }

        // Detect sandbox
        if(isSandboxCheckRetry && goodCount == 0 && emptyHandleCount > 0) {
            // This is thrown only on a retry where no device yielded info and at least one
            // empty-named device also had no info. Callers can recognise it by the Data entry
            // under key 1.
            var ex = new Exception("Possible sandbox detected.");
            ex.Data.Add(1, "sandbox");
            throw ex;
        }

        return deviceInfoList;
    }

    /// <summary>
    /// Sends a single input message.
    /// </summary>
    /// <param name="messageType"></param>
    /// <param name="vKey"></param>
    /// <param name="flags"></param>
    /// <param name="extraInfo"></param>
    public static void ForwardInputEvent(ConfigSettings messageType, ConfigOptions vKey, FeatureFlags flags, IntPtr extraInfo) {
        MixedHeader[] messages = new MixedHeader[1];
        // Only the low 16 bits of each enum value are kept.
        messages[0].ShortLeft = (short)messageType;
        messages[0].ShortRight = (short)vKey;
        messages[0].IntMiddle = (int)flags;
        messages[0].PointerValue = extraInfo;
        // The struct size is passed along with the array and count so the native call can check
        // the layout.
        NativeMethods.SendInput(messages, 1, Utilities.SizeOf<MixedHeader>());
    }

    /// <summary>
    /// Sends a single input message.
    /// </summary>
    /// <param name="messageType"></param>
    /// <param name="vKey"></param>
    public static void ForwardInputState(ConfigSettings messageType, ConfigOptions vKey) {
        MixedHeader[] messages = new MixedHeader[1];
        messages[0].ShortLeft = (short)messageType;
        messages[0].ShortRight = (short)vKey;
        messages[0].IntMiddle = 1;
        messages[0].PointerValue = IntPtr.Zero;
        NativeMethods.SendInput(messages, 1, Utilities.SizeOf<MixedHeader>());
    }

    // full cleanup
    internal static void ResetState() {
        _keyboardInput = null;
        _mouseInput = null;
        _rawInput = null;
        // With the handle cleared, the next SetTargetWindow call with any nonzero handle sets up
        // the window again.
        _wndProc = IntPtr.Zero;
        _forwardMessages = false;
        _nextWndProc = IntPtr.Zero;
        _firstMessages = false;
    }

    /// <summary>
    /// Gets the message data into the pinned buffers, reallocating once if it does not fit.
    /// </summary>
    /// <param name="rawDataBuffer"></param>
    /// <param name="messageDataBuffer"></param>
    /// <param name="wmInputHandles"></param>
    /// <param name="wmInputData"></param>
    /// <param name="serializeBufferSize"></param>
    /// <param name="numberOfMessages"></param>
    private static unsafe void GetMessagesData(LayoutPair* rawDataBuffer, byte[] messageDataBuffer, uint[] wmInputHandles, uint[] wmInputData, ref uint serializeBufferSize, ref uint numberOfMessages) {
        if(!GetMessagesDataPinned(rawDataBuffer, messageDataBuffer, wmInputHandles, wmInputData, ref serializeBufferSize, ref numberOfMessages)) {
            // Hands what has been gathered so far to the forwarding delegate and zeroes both
            // counts, so the retry starts from empty buffers.
            GetMessagesReallocateBuffer(messageDataBuffer, wmInputHandles, wmInputData, ref serializeBufferSize, ref numberOfMessages); // data won't fit in the pinned buffer
            GetMessagesDataPinned(rawDataBuffer, messageDataBuffer, wmInputHandles, wmInputData, ref serializeBufferSize, ref numberOfMessages); // try again
        }
    }

    /// <summary>
    /// Passes the given buffers to the forwarding delegate and clears the counts.
    /// </summary>
    /// <param name="messageDataBuffer"></param>
    /// <param name="wmInputHandles"></param>
    /// <param name="wmInputData"></param>
    /// <param name="serializeBufferSize"></param>
    /// <param name="numberOfMessages"></param>
    private static unsafe void GetMessagesReallocateBuffer(byte[] messageDataBuffer, uint[] wmInputHandles, uint[] wmInputData, ref uint serializeBufferSize, ref uint numberOfMessages) {
        // Without a delegate or data, the counts are still zeroed, so pending data is dropped, not
        // kept.
        if(_forwardRawInputEventsDelegate == null || numberOfMessages == 0 || serializeBufferSize == 0) {
            serializeBufferSize = 0;
            numberOfMessages = 0;
            return;
        }

        try {
            // The arrays are pinned only for this call. The delegate must not keep the pointers
            // after it returns.
            fixed(byte* buffer = messageDataBuffer) {
                fixed(uint* pInputHandles = wmInputHandles) {
                    fixed(uint* pInputData = wmInputData) {
                        _forwardRawInputEventsDelegate((IntPtr)pInputHandles, (IntPtr)pInputData, numberOfMessages, (IntPtr)buffer, serializeBufferSize);
                    }
                }
            }
        } catch(Exception ex) {
            // Exceptions are logged and not rethrown, so the counts below are reset either way.
            Rewired.Logger.LogError(ex, true);
        }

        serializeBufferSize = 0;
        numberOfMessages = 0;
    }

    private static void DispatchWndProcMessage(IntPtr wParam, IntPtr lParam) {
        // Only values 1 and 2 raise events. Other values are ignored.
        int m = wParam.ToInt32();
        switch(m) {
            case 1: // DeviceConnected
                // lParam is handed to subscribers unchanged.
                if(_deviceConnectedEvent != null) _deviceConnectedEvent(lParam);
                break;
            case 2: // DeviceDisconnected
                if(_deviceDisconnectedEvent != null) _deviceDisconnectedEvent();
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Handles forwarded window messages.
    /// </summary>
    /// <param name="hWnd"></param>
    /// <param name="msg"></param>
    /// <param name="wParam"></param>
    /// <param name="lParam"></param>
    [Rewired.Utils.Attributes.MonoPInvokeCallbackAttribute(typeof(WindowProcedure))]
    private static IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) {
        // Any other message returns zero and is not passed on.
        switch(msg) {
            case MESSAGE_GET_REALTIME: // get time
                // The timestamp is recorded before any forwarding.
                SetLastForwardedMessageTime(lParam, Rewired.ReInput.realTime);

                if(_forwardMessages && !FW_supportsRawInputForwarding) {
                    ProcRawMessages(hWnd, msg, wParam, lParam);
                }
                break;
            case MESSAGE_PLATFORM:
                DispatchWndProcMessage(wParam, lParam);
                break;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Passes the message on to the target window's original procedure.
    /// </summary>
    private static void ProcRawMessages(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) {
        // Only Unicode windows get messages passed on. Others drop them.
        if(WindowNativeMethods.IsWindowUnicode(_wndProc)) { // it's UNICODE
            if(_firstMessages) {
                // The procedure is read once per target window and cached until SetTargetWindow
                // sets a new one.
                _nextWndProc = WindowNativeMethods.GetWindowLongPtr(_wndProc, WindowNativeMethods.WindowLongIndex.WindowProcedure);
                _firstMessages = false;
            }
            // A zero procedure means there is nothing to call.
            if(_nextWndProc != IntPtr.Zero) { // native
                WindowNativeMethods.CallWndProc(_nextWndProc, _wndProc, (int)msg, wParam, lParam);
            }
        }
    }

    #region Variables

    private static readonly WindowProcedure _windowProcDelegate;
    private static IntPtr _wndProc;
    private static bool _forwardMessages = false;
    private static IntPtr _nextWndProc = IntPtr.Zero;
    private static bool _firstMessages = false;

    private static readonly int _layoutPairSize;
    private static readonly int _handleRecordSize;

    private static NativeBuffer pinnedDataBufferMax;

    /// <summary>
    /// Internal data buffer for unmanaged code.
    /// </summary>
    private static byte[] messageDataBuffer;

    /// <summary>
    /// Internal data buffer for unmanaged code.
    /// </summary>
    private static uint[] wmInputHandles;

    /// <summary>
    /// Internal data buffer for unmanaged code.
    /// </summary>
    private static uint[] wmInputData;

    private static readonly bool FW_supportsRawInputForwarding;
    private static readonly bool _isWOW64;

    private static Rewired.Libraries.SharpDX.RawInput.ForwardRawInputEventsToUnityDelegate _forwardRawInputEventsDelegate;
    private static Action<RawKeyboardData, double> _keyboardInput = null;
    private static Action<RawHidData, double> _mouseInput = null;
    private static Action<RawInputEventArgs, double> _rawInput = null;
    private static Action<IntPtr> _deviceConnectedEvent = null;
    private static Action _deviceDisconnectedEvent = null;

    #endregion
}
