using System;
using System.Collections.Generic;
using System.Threading;
using Rewired;
using Rewired.Utils.Attributes;

/// <summary>
/// Wraps a Windows.Gaming.Input raw game controller.
/// </summary>
internal class HidDevice3 : HidDeviceBase, IInputDevice {

    private static bool _initialized;

    private ChangeEventHandler<IInputDevice, XInputGamepad> _changeHandlers;
    private ChangeEventHandler<IInputDevice, XInputGamepad> _stateHandlers;
    private ChangeEventHandler<IInputDevice, HidStateArgs> _elementHandlers;

    public static event Action<HidDevice3> DeviceAttached;
    public static event Action<HidDevice3> DeviceDetached;

    /// <summary>
    /// Throws on a second call until Shutdown resets the flag. Both callbacks are registered before
    /// listening starts, so no event arrives without a handler. If any step fails, the listeners
    /// are cleared and listening is stopped before the exception is rethrown. The flag then stays
    /// false, so Initialize can be called again.
    /// </summary>
    public static void Initialize() {
        if (_initialized) throw new Exception(typeof(HidDevice3) + " already initialized.");
#pragma warning disable 168
        try {
            NativeGamingInput.RawGameController_SetEventListener_RawGameControllerAdded(new NativeGamingInput.RawGameControllerAddedHandler(OnRawGameControllerAdded));
            NativeGamingInput.RawGameController_SetEventListener_RawGameControllerRemoved(new NativeGamingInput.RawGameControllerRemovedHandler(OnRawGameControllerRemoved));
            NativeGamingInput.RawGameController_ListenForEvents();
        } catch (Exception ex) {
            try {
                NativeGamingInput.RawGameController_SetEventListener_RawGameControllerAdded(null);
                NativeGamingInput.RawGameController_SetEventListener_RawGameControllerRemoved(null);
                NativeGamingInput.RawGameController_StopListeningForEvents();
            } catch { }
            throw;
        }
#pragma warning restore 168
        _initialized = true;
    }

    /// <summary>
    /// Each native call sits in its own try, so one failing step does not skip the others. Clearing
    /// both events drops every subscriber, and resetting the flag allows a later Initialize.
    /// </summary>
    public static void Shutdown() {
        if (!_initialized) return;
#pragma warning disable 168
        try {
            NativeGamingInput.RawGameController_SetEventListener_RawGameControllerAdded(null);
        } catch (Exception ex) { }
#pragma warning restore 168
#pragma warning disable 168
        try {
            NativeGamingInput.RawGameController_SetEventListener_RawGameControllerRemoved(null);
        } catch (Exception ex) { }
#pragma warning restore 168
#pragma warning disable 168
        try {
            NativeGamingInput.RawGameController_StopListeningForEvents();
        } catch (Exception ex) { }
#pragma warning restore 168
        DeviceAttached = null;
        DeviceDetached = null;
        _initialized = false;
    }

    /// <summary>
    /// The list is cleared first, so it ends up empty when the native collection is unavailable.
    /// Each valid controller handle goes to a new HidDevice3 and is not released here. Only the
    /// collection handle is released, after all wrappers are built.
    /// </summary>
    public static void FillDeviceList(List<HidDevice3> results) {
        results.Clear();
        HandleValue result = new HandleValue(NativeGamingInput.RawGameController_GetRawGameControllers());
        if (result.HasValue) {
            int count = (int)NativeGamingInput.RawGameController_GetRawGameControllerCount(result);
            for (int i = 0; i < count; i++) {
                HandleValue joy = new HandleValue(NativeGamingInput.RawGameController_GetRawGameController(result, (uint)i));
                if (joy.HasValue) {
                    results.Add(new HidDevice3(joy));
                }
            }
        }
        result.Release();
    }

    /// <summary>
    /// A controller matches on its hardware vendor and product ids, or on the ids parsed from a
    /// Steam device path. Each temporary wrapper is Reset and its handle released whether or not it
    /// matched. The loop stops at the first match, and the collection handle is released before
    /// returning.
    /// </summary>
    public static bool HasDevice(ushort vendorId, ushort productId) {
        var result = new HandleValue(NativeGamingInput.RawGameController_GetRawGameControllers());
        if (!result.HasValue) return false;
        int length = (int)NativeGamingInput.RawGameController_GetRawGameControllerCount(result);
        bool match = false;
        for (int i = 0; i < length; i++) {
            var joy = new HandleValue(NativeGamingInput.RawGameController_GetRawGameController(result, (uint)i));
            if (joy.HasValue) {
                var device = new HidDevice3(joy);
                if (device.IsValid()) {
                    if (vendorId == device.VendorId && productId == device.ProductId) {
                        match = true;
                    }
                    PidVid steamVidPid;
                    if (device.TryParseSteamIds(out steamVidPid)) {
                        if (vendorId == steamVidPid.vendorId && productId == steamVidPid.productId) {
                            match = true;
                        }
                    }
                    device.Reset();
                }
                joy.Release();
                if (match) break;
            }
        }
        result.Release();
        return match;
    }

    /// <summary>
    /// Returns null when the native conversion gives an invalid handle or throws. Any exception is
    /// swallowed here, so callers only see null.
    /// </summary>
    public static HidDevice3 FromGameController(HidDeviceBase device) {
        try {
            NativeHandle ret = NativeGamingInput.RawGameController_FromGameController(device.Handle);
            if (!ret.IsValid) return null;
            return new HidDevice3(new HandleValue(ret));
        } catch(Exception ex) {
        }
        return null;
    }

    /// <summary>
    /// Native code calls these static callbacks through the delegates registered in Initialize. The
    /// attribute marks them as such for ahead-of-time compiled runtimes.
    /// </summary>
    [MonoPInvokeCallback(typeof(NativeGamingInput.RawGameControllerAddedHandler))]
    private static void OnRawGameControllerAdded(NativeHandle joy) {
        if (!joy.IsValid) return;
        // The event is copied to a local so that an unsubscribe between the null check and the
        // call cannot leave a null delegate. No wrapper or extra reference is created when nobody
        // is subscribed.
        var handler = DeviceAttached;
        if (handler != null) {
            HandleValue handle = new HandleValue(joy);
            // Adds a reference so the wrapper holds its own count on the native object, separate
            // from the handle passed in by the callback.
            NativeGamingInput.AddRefComObject(handle);
            handler(new HidDevice3(handle));
        }
    }

    [MonoPInvokeCallback(typeof(NativeGamingInput.RawGameControllerRemovedHandler))]
    private static void OnRawGameControllerRemoved(NativeHandle joy) {
        if (!joy.IsValid) return;
        var handler = DeviceDetached;
        if (handler != null) {
            HandleValue handle = new HandleValue(joy);
            NativeGamingInput.AddRefComObject(handle);
            handler(new HidDevice3(handle));
        }
    }

    /// <summary>
    /// All six Add/Remove methods route through UpdateHandlers, so subscribing and unsubscribing
    /// can run on different threads without a lock.
    /// </summary>
    public void AddChangeHandler(ChangeEventHandler<IInputDevice, XInputGamepad> handler) {
        UpdateHandlers(ref _changeHandlers, handler, true);
    }

    public void RemoveChangeHandler(ChangeEventHandler<IInputDevice, XInputGamepad> handler) {
        UpdateHandlers(ref _changeHandlers, handler, false);
    }

    public void AddStateHandler(ChangeEventHandler<IInputDevice, XInputGamepad> handler) {
        UpdateHandlers(ref _stateHandlers, handler, true);
    }

    public void RemoveStateHandler(ChangeEventHandler<IInputDevice, XInputGamepad> handler) {
        UpdateHandlers(ref _stateHandlers, handler, false);
    }

    public void AddElementHandler(ChangeEventHandler<IInputDevice, HidStateArgs> handler) {
        UpdateHandlers(ref _elementHandlers, handler, true);
    }

    public void RemoveElementHandler(ChangeEventHandler<IInputDevice, HidStateArgs> handler) {
        UpdateHandlers(ref _elementHandlers, handler, false);
    }

    /// <summary>
    /// Builds the combined or reduced delegate from a snapshot of the field, then publishes it only
    /// if the field still holds that snapshot. For example, if threads A and B both read null and A
    /// stores its handler first, B's CompareExchange returns A's delegate. B then loops and
    /// combines onto it, so neither handler is lost. Removing a handler that is not present leaves
    /// the delegate unchanged. Removing the last one stores null.
    /// </summary>
    private static void UpdateHandlers<T>(ref T field, T handler, bool add) where T : Delegate {
        T current = field;
        T previous;
        do {
            previous = current;
            T updated = (T)(add ? Delegate.Combine(previous, handler) : Delegate.Remove(previous, handler));
            current = Interlocked.CompareExchange(ref field, updated, previous);
        } while (!ReferenceEquals(current, previous));
    }

    public HidDevice3(HandleValue joy) : base(joy) {

    }

    public ButtonLabel GetButtonLabel(int index)
    {
        // Every instance accessor below returns a neutral fallback when DeviceHandle has no value,
        // such as None, 0, false, null or an empty string, instead of calling native code.
        if (!DeviceHandle.HasValue) return ButtonLabel.None;
        return NativeGamingInput.RawGameController_GetButtonLabel(DeviceHandle, index);
    }

    public ulong GetCurrentReading(bool[] buttons, HidAxisOffset[] switches, double[] axes)
    {
        if (!DeviceHandle.HasValue) return 0;
        // The native call fills the caller's arrays in place and returns its numeric result
        // unchanged.
        return NativeGamingInput.GetRawGameControllerReading(DeviceHandle, buttons, switches, axes);
    }

    public HatMode GetHatMode(int index)
    {
        // An index outside 0..SwitchCount-1 returns EightWay without a native call. This makes the
        // range check cost one extra native call for SwitchCount.
        if (!DeviceHandle.HasValue || index < 0 || index >= SwitchCount) return HatMode.EightWay;
        return NativeGamingInput.RawGameController_GetSwitchKind(DeviceHandle, index);
    }

    public HidGamepad TryGetBatteryReport()
    {
        if (!DeviceHandle.HasValue) return null;
        // An invalid native handle is mapped to null, so callers cannot tell "no handle" from "no
        // report".
        NativeHandle result = NativeGamingInput.RawGameController_TryGetBatteryReport(DeviceHandle);
        if (!result.IsValid) return null;
        return new HidGamepad(new HandleValue(result.Value));
    }

    public XInputGamepad GetHeadset()
    {
        if (!DeviceHandle.HasValue) return null;
        NativeHandle result = NativeGamingInput.RawGameController_GetHeadset(DeviceHandle);
        if (!result.IsValid) return null;
        return new XInputGamepad(new HandleValue(result));
    }

    public bool IsWireless()
    {
        if (!DeviceHandle.HasValue) return false;
        return NativeGamingInput.RawGameController_GetIsWireless(DeviceHandle);
    }

    public DeviceIdentity GetUser()
    {
        if (!DeviceHandle.HasValue) return null;
        NativeHandle result = NativeGamingInput.RawGameController_GetUser(DeviceHandle);
        if (!result.IsValid) return null;
        return new DeviceIdentity(new HandleValue(result));
    }

    public int AxisCount
    {
        get
        {
            if (!DeviceHandle.HasValue) return 0;
            return NativeGamingInput.RawGameController_GetAxisCount(DeviceHandle);
        }
    }

    public int ButtonCount
    {
        get
        {
            if (!DeviceHandle.HasValue) return 0;
            return NativeGamingInput.RawGameController_GetButtonCount(DeviceHandle);
        }
    }

    /// <summary>
    /// The motor collection is fetched only to count it. Its handle is released before returning,
    /// so no motor objects are kept.
    /// </summary>
    public int ForceFeedbackMotorCount
    {
        get
        {
            if (!DeviceHandle.HasValue) return 0;
            NativeHandle result = NativeGamingInput.RawGameController_GetForceFeedbackMotors(DeviceHandle);
            if (!result.IsValid) return 0;
            uint count = NativeGamingInput.RawGameController_GetForceFeedbackMotorCount(result.Value);
            result.Release();
            return (int)count;
        }
    }

    public int SimpleHapticsControllerCount
    {
        get
        {
            if (!DeviceHandle.HasValue) return 0;
            // Released after counting, like the collection in ForceFeedbackMotorCount.
            NativeHandle result = NativeGamingInput.RawGameController_GetSimpleHapticsControllers(DeviceHandle);
            if (!result.IsValid) return 0;
            uint count = NativeGamingInput.RawGameController_GetSimpleHapticsControllerCount(result.Value);
            result.Release();
            return (int)count;
        }
    }

    public ushort ProductId
    {
        get
        {
            if (!DeviceHandle.HasValue) return 0;
            return NativeGamingInput.RawGameController_GetHardwareProductId(DeviceHandle);
        }
    }

    public ushort VendorId
    {
        get
        {
            if (!DeviceHandle.HasValue) return 0;
            return NativeGamingInput.RawGameController_GetHardwareVendorId(DeviceHandle);
        }
    }

    public int SwitchCount
    {
        get
        {
            if (!DeviceHandle.HasValue) return 0;
            return NativeGamingInput.RawGameController_GetSwitchCount(DeviceHandle);
        }
    }

    public string ProductName
    {
        get
        {
            // Both string properties call native code on each read. DevicePath is the input to
            // TryParseSteamIds.
            if (!DeviceHandle.HasValue) return string.Empty;
            return NativeGamingInput.GetRawGameControllerDisplayName(DeviceHandle);
        }
    }

    public string DevicePath
    {
        get
        {
            if (!DeviceHandle.HasValue) return string.Empty;
            return NativeGamingInput.GetRawGameControllerNonRoamableId(DeviceHandle);
        }
    }

    public bool IsSteamDevice
    {
        get {
            // Reports true only when the device path parses as a Steam id. The parsed ids are
            // discarded.
            if (!DeviceHandle.HasValue) return false;
            PidVid vidpid;
            return TryParseSteamIds(out vidpid);
        }
    }

    public bool TryParseSteamIds(out PidVid vidpid) {
        // vidpid is reset before any check, so every false result leaves both ids at 0.
        vidpid = new PidVid();
        if (!DeviceHandle.HasValue) return false;
        string id = DevicePath;
        if (string.IsNullOrEmpty(id)) return false;
        // Takes the 9 characters that follow the prefix length. Characters 0–3 are read as the
        // vendor id and 5–8 as the product id, with character 4 skipped.
        string idsub = id.Substring("{wgi/nrid/:steam-".Length, 9);
        try {
            // Both halves are parsed as hexadecimal. For example, "00ab-00cd" gives vendorId 171
            // and productId 205. A non-hex character makes Convert throw, which is caught, and the
            // method returns false.
            vidpid.vendorId = Convert.ToUInt16(idsub.Substring(0, 4), 16);
            vidpid.productId = Convert.ToUInt16(idsub.Substring(5, 4), 16);
            return true;
        } catch { }
        return false;
    }
}
