/*
 * Wraps the XInput set-state, get-state and capabilities entry points, each imported from five
 * XInput DLL versions, and sends each call to the import that XInputSettings.SelectedLibrary
 * names. SetControllerVibration is the public entry: it hands a pointer to its own copy of the
 * vibration struct to SetState. GetState first defers to an override handler when one is enabled.
 * Each dispatcher returns 0 without calling native code when SelectedLibrary matches none of its
 * five cases.
 */
using System.Runtime.InteropServices;

internal static class XInputNative
{
    /// <summary>
    /// Each DLL gets its own managed name but shares the native EntryPoint; DllImport binds on
    /// first call, so only the library actually selected has to be loadable.
    /// </summary>
    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputSetState", CallingConvention = CallingConvention.StdCall)]
    private static extern unsafe int XInputSetState9_1_0(int p0, void* p1);
    [DllImport("xinput1_1.dll", EntryPoint = "XInputSetState", CallingConvention = CallingConvention.StdCall)]
    private static extern unsafe int XInputSetState1_1(int p0, void* p1);
    [DllImport("xinput1_2.dll", EntryPoint = "XInputSetState", CallingConvention = CallingConvention.StdCall)]
    private static extern unsafe int XInputSetState1_2(int p0, void* p1);
    [DllImport("xinput1_3.dll", EntryPoint = "XInputSetState", CallingConvention = CallingConvention.StdCall)]
    private static extern unsafe int XInputSetState1_3(int p0, void* p1);
    [DllImport("xinput1_4.dll", EntryPoint = "XInputSetState", CallingConvention = CallingConvention.StdCall)]
    private static extern unsafe int XInputSetState1_4(int p0, void* p1);
    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState", CallingConvention = CallingConvention.StdCall)]
    private static extern unsafe int XInputGetState9_1_0(int p0, void* p1);
    [DllImport("xinput1_1.dll", EntryPoint = "XInputGetState", CallingConvention = CallingConvention.StdCall)]
    private static extern unsafe int XInputGetState1_1(int p0, void* p1);
    [DllImport("xinput1_2.dll", EntryPoint = "XInputGetState", CallingConvention = CallingConvention.StdCall)]
    private static extern unsafe int XInputGetState1_2(int p0, void* p1);
    [DllImport("xinput1_3.dll", EntryPoint = "XInputGetState", CallingConvention = CallingConvention.StdCall)]
    private static extern unsafe int XInputGetState1_3(int p0, void* p1);
    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState", CallingConvention = CallingConvention.StdCall)]
    private static extern unsafe int XInputGetState1_4(int p0, void* p1);
    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetCapabilities", CallingConvention = CallingConvention.StdCall)]
    private static extern unsafe int XInputGetCapabilities9_1_0(int p0, int p1, void* p2);
    [DllImport("xinput1_1.dll", EntryPoint = "XInputGetCapabilities", CallingConvention = CallingConvention.StdCall)]
    private static extern unsafe int XInputGetCapabilities1_1(int p0, int p1, void* p2);
    [DllImport("xinput1_2.dll", EntryPoint = "XInputGetCapabilities", CallingConvention = CallingConvention.StdCall)]
    private static extern unsafe int XInputGetCapabilities1_2(int p0, int p1, void* p2);
    [DllImport("xinput1_3.dll", EntryPoint = "XInputGetCapabilities", CallingConvention = CallingConvention.StdCall)]
    private static extern unsafe int XInputGetCapabilities1_3(int p0, int p1, void* p2);
    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetCapabilities", CallingConvention = CallingConvention.StdCall)]
    private static extern unsafe int XInputGetCapabilities1_4(int p0, int p1, void* p2);

    /// <summary>
    /// vibration is passed by value, so the address taken is that of this parameter copy, valid
    /// only while the call runs.
    /// </summary>
    public static unsafe int SetControllerVibration(int userIndex, XInputVibration vibration)
    {
        // The native return value is passed back to the caller unchanged.
        int r = SetState(userIndex, &vibration);
        return r;
    }

    private static unsafe int SetState(int userIndex, void* data)
    {
        {
            // SelectedLibrary is read on every call, so changing it takes effect on the next call
            // without any reset.
            switch (XInputSettings.SelectedLibrary)
            {
                case XInputLibrary.Xinput14: return XInputSetState1_4(userIndex, data);
                case XInputLibrary.Xinput13: return XInputSetState1_3(userIndex, data);
                case XInputLibrary.Xinput12: return XInputSetState1_2(userIndex, data);
                case XInputLibrary.Xinput11: return XInputSetState1_1(userIndex, data);
                case XInputLibrary.Xinput9: return XInputSetState9_1_0(userIndex, data);
            }
        }
        // Reached only when SelectedLibrary is none of the five listed values; data is left
        // untouched.
        return 0;
    }
    private static unsafe int GetState(int userIndex, void* data)
    {
        // Both the flag and a non-null handler are needed; the handler then gets the same index
        // and buffer, and its result replaces the native call entirely.
        if (XInputSettings.UseOverride && XInputSettings.OverrideHandler != null)
        {
            return XInputSettings.OverrideHandler(userIndex, data);
        }
        // Without an override, dispatch follows the same five-way library choice as SetState.
        switch (XInputSettings.SelectedLibrary)
        {
            case XInputLibrary.Xinput14: return XInputGetState1_4(userIndex, data);
            case XInputLibrary.Xinput13: return XInputGetState1_3(userIndex, data);
            case XInputLibrary.Xinput12: return XInputGetState1_2(userIndex, data);
            case XInputLibrary.Xinput11: return XInputGetState1_1(userIndex, data);
            case XInputLibrary.Xinput9: return XInputGetState9_1_0(userIndex, data);
        }
        // Returned for an unmatched library value, with the state buffer left as the caller passed
        // it.
        return 0;
    }
    /// <summary>
    /// flags is forwarded unchanged as the second native argument, and capabilities must point to a
    /// buffer the caller keeps alive for the call.
    /// </summary>
    private static unsafe int GetCapabilities(int userIndex, int flags, void* capabilities)
    {
        {
            switch (XInputSettings.SelectedLibrary)
            {
                case XInputLibrary.Xinput14: return XInputGetCapabilities1_4(userIndex, flags, capabilities);
                case XInputLibrary.Xinput13: return XInputGetCapabilities1_3(userIndex, flags, capabilities);
                case XInputLibrary.Xinput12: return XInputGetCapabilities1_2(userIndex, flags, capabilities);
                case XInputLibrary.Xinput11: return XInputGetCapabilities1_1(userIndex, flags, capabilities);
                case XInputLibrary.Xinput9: return XInputGetCapabilities9_1_0(userIndex, flags, capabilities);
            }
        }
        // An unmatched library value returns 0 here as well, and the capabilities buffer is not
        // written.
        return 0;
    }
}
