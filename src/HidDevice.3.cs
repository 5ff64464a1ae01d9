/*
 * Wraps the native Windows.Gaming.Input game controller bindings as HidDevice objects. Initialize
 * registers native added and removed callbacks, which raise the static DeviceConnected and
 * DeviceDisconnected events with new wrappers. Shutdown undoes the registration. FillHidDevices
 * and IsSupportedDevice query the live controller collection and skip devices whose product and
 * vendor pair is in a lazily built exclusion table. Instance members read or write through the
 * wrapped handle and return defaults when that handle is invalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rewired;
using Rewired.Platforms.Microsoft.WindowsGamingInput;
using Rewired.Utils.Attributes;
using C = Rewired.Utils.NativeBindingInfo_Windows_WindowsGamingInput;

internal class HidDevice : WindowsGamingInputObject {
    private static bool _initialized;
    /// <summary>
    /// Built on the first read of _pidVids and reused afterwards. The entries are PidVid values
    /// constructed as product id first, then vendor id.
    /// </summary>
    private static PidVid[] _pidVidsCache;
    private static PidVid[] _pidVids {
        get {
            if (_pidVidsCache == null) {
                // One fixed pair (product 0x2009, vendor 0x57E), followed by the DualShock 4 and
                // DualSense pairs from Consts.
                var list = new List<PidVid>() {
                    new PidVid(0x2009, 0x57E),
                };
                for (int i = 0; i < Consts.pidVids_sony_dualShock4.Count; i++) list.Add(Consts.pidVids_sony_dualShock4[i]);
                for (int i = 0; i < Consts.pidVids_sony_dualSense.Count; i++) list.Add(Consts.pidVids_sony_dualSense[i]);
                _pidVidsCache = list.ToArray();
            }
            return _pidVidsCache;
        }
    }
    public static event Action<HidDevice> DeviceConnected;
    public static event Action<HidDevice> DeviceDisconnected;

    public static void Initialize() {
        // A second Initialize without an intervening Shutdown throws, so callers must pair the
        // two.
        if (_initialized) throw new Exception(typeof(HidDevice)?.ToString() + " already initialized.");
        try {
            C.Desktop_Gui_WindowsGamingInput_GameController_registerCallback(GameController_controllerAdded);
            C.Desktop_Gui_WindowsGamingInput_GameController_registerCallback_controllerRemoved(GameController_controllerRemoved);
            C.Desktop_Gui_WindowsGamingInput_GameController_initializeController();
        } catch (Exception) {
            // Undoes any partial registration and swallows errors from the cleanup itself, so the
            // original exception is rethrown and _initialized stays false.
            try {
                C.Desktop_Gui_WindowsGamingInput_GameController_deinitializeController();
                C.Desktop_Gui_WindowsGamingInput_GameController_registerCallback(null);
                C.Desktop_Gui_WindowsGamingInput_GameController_registerCallback_controllerRemoved(null);
            }
            catch {}
            throw;
        }
        _initialized = true;
    }

    public static void Shutdown() {
        if (!_initialized) return;
        // Subscribers are cleared first, so native callbacks arriving during teardown find null
        // events and return early.
        DeviceConnected = null;
        DeviceDisconnected = null;
        // Each step has its own try, so one failing call does not skip the rest, and the flag is
        // reset regardless.
        try { C.Desktop_Gui_WindowsGamingInput_GameController_deinitializeController(); } catch (Exception) { }
        try { C.Desktop_Gui_WindowsGamingInput_GameController_registerCallback(null); } catch (Exception) { }
        try { C.Desktop_Gui_WindowsGamingInput_GameController_registerCallback_controllerRemoved(null); } catch (Exception) { }
        _initialized = false;
    }

    public static void FillHidDevices(List<HidDevice> results) {
        // The list is emptied even when the query fails, so a failed query yields no devices. The
        // caller owns and disposes the returned items.
        results.Clear();
        var queryResult = new WindowsGamingInputHandle(C.Desktop_Gui_WindowsGamingInput_GameController_queryControllers());
        if (queryResult.isValid) {
            var count = (int)C.Desktop_Gui_WindowsGamingInput_GameController_Collection_getCount(WindowsGamingInputHandle.GetNativeObject(queryResult));
            for (int i = 0; i < count; i++) {
                var itemResult = new WindowsGamingInputHandle(C.Desktop_Gui_WindowsGamingInput_GameController_Collection_getAtIndex(WindowsGamingInputHandle.GetNativeObject(queryResult), (uint)i));
                if (itemResult.isValid) {
                    var item = new HidDevice(itemResult);
                    // A device whose info lookup returns null cannot be checked against the table
                    // and is kept.
                    var info = WindowsGamingInputDeviceInfo.TryGet(item);
                    if (info != null) {
                        var pidvid = new PidVid(info.productId, info.vendorId);
                        // Info is disposed as soon as the ids are read. Excluded devices are
                        // disposed before skipping so their handles are not left open.
                        info.Dispose();
                        if (_pidVids.Contains(pidvid)) {
                            item.Dispose();
                            continue;
                        }
                    }
                    results.Add(item);
                }
            }
        }
        queryResult.Dispose();
    }

    public static bool IsSupportedDevice(ushort vendorId, ushort productId) {
        // Excluded pairs are rejected before any native query is made.
        if (_pidVids.Contains(new PidVid(productId, vendorId))) return false; // unsupported device
        var queryResult = new WindowsGamingInputHandle(C.Desktop_Gui_WindowsGamingInput_GameController_queryControllers());
        if (!queryResult.isValid) return false;
        var count = (int)C.Desktop_Gui_WindowsGamingInput_GameController_Collection_getCount(WindowsGamingInputHandle.GetNativeObject(queryResult));
        bool result = false;
        for (int i = 0; i < count; i++) {
            var itemResult = new WindowsGamingInputHandle(C.Desktop_Gui_WindowsGamingInput_GameController_Collection_getAtIndex(WindowsGamingInputHandle.GetNativeObject(queryResult), (uint)i));
            if (itemResult.isValid) {
                var item = WindowsGamingInputDeviceInfo.TryGet(new HidDevice(itemResult));
                if (item != null) {
                    result = IsMatch(vendorId, productId, item);
                    item.Dispose();
                }
                itemResult.Dispose();
                // Stops at the first match. Without the break, a later non-matching device would
                // overwrite a true result.
                if (result) break;
            }
        }
        queryResult.Dispose();
        return result;
    }

    /// <summary>
    /// Tries the device's own ids first, then its parent's ids when TryGetParentPidVid supplies
    /// them.
    /// </summary>
    private static bool IsMatch(ushort vendorId, ushort productId, WindowsGamingInputDeviceInfo w) {

        if (IsMatch(vendorId, productId, w.vendorId, w.productId)) return true;

        PidVid x;
        if (w.TryGetParentPidVid(out x) && IsMatch(vendorId, productId, x.vendorId, x.productId)) return true;

        return false;
    }

    private static bool IsMatch(ushort vid, ushort pid, ushort itemVid, ushort itemPid) {
        if (vid != itemVid) return false; // vendor id does not match

        if (pid == itemPid) return true;

        // For vendor 0x45E only, a device reporting product 0 matches any requested product. For
        // example, vid 0x45E with pid 0x1234 against item pid 0 gives true, while another vendor
        // with item pid 0 gives false.
        if (vid == 0x45E && itemPid == 0) return true;

        return false;
    }

    /// <summary>
    /// Returns null both on an invalid query and on any exception, so callers must null-check.
    /// </summary>
    public static HidDevice CreateFromDeviceInfo(WindowsGamingInputObject handle) {
        try {
            var queryResult = C.Desktop_Gui_WindowsGamingInput_GameController_queryController(handle.nativeObject);
            if (!queryResult.isValid) return null;
            return new HidDevice(new WindowsGamingInputHandle(queryResult));
        } catch (Exception) {
            return null;
        }
    }

    private static void CheckInit() {
        if (!_initialized) throw new Exception(typeof(HidDevice)?.ToString() + " not initialized.");
    }

    /// <summary>
    /// The attribute marks the method as a native-invoked callback for Mono/IL2CPP AOT builds. The
    /// event is copied to a local so an unsubscribe between the check and the call cannot cause a
    /// null invoke.
    /// </summary>
    [MonoPInvokeCallback(typeof(C.Desktop_Gui_WindowsGamingInput_GameController_Collection_controllerAddedFunc))]
    private static void GameController_controllerAdded(C.Desktop_Gui_WindowsGamingInput_GameController_Collection_Event args) {
        if (!args.isValid) return;
        var evt = DeviceConnected;
        if (evt == null) return;
        C.Desktop_Gui_WindowsGamingInput_GameController_Collection_Event_getEventArgs(args.token);
        // Each notification creates a fresh wrapper, so handlers should compare devices with
        // Equals or == rather than by reference.
        evt(new HidDevice(new WindowsGamingInputHandle(args)));
    }

    [MonoPInvokeCallback(typeof(C.Desktop_Gui_WindowsGamingInput_GameController_Collection_controllerRemovedFunc))]
    private static void GameController_controllerRemoved(C.Desktop_Gui_WindowsGamingInput_GameController_Collection_Event args) {
        if (!args.isValid) return;
        var evt = DeviceDisconnected;
        if (evt == null) return;
        C.Desktop_Gui_WindowsGamingInput_GameController_Collection_Event_getEventArgs(args.token);
        evt(new HidDevice(new WindowsGamingInputHandle(args)));
    }

    public HidDevice(WindowsGamingInputHandle handle) : base(handle) { }

    public DeviceState DeviceDescriptor {
        get {
            // The native call fills the struct by ref. An invalid handle returns the default
            // struct, and the setter then silently does nothing.
            DeviceState result = new DeviceState();
            if (!_handle.isValid) return result;
            C.Desktop_Gui_WindowsGamingInput_GameController_getInfo(WindowsGamingInputHandle.GetNativeObject(_handle), ref result);
            return result;
        }
        set {
            if (!_handle.isValid) return;
            C.Desktop_Gui_WindowsGamingInput_GameController_setInfo(WindowsGamingInputHandle.GetNativeObject(_handle), value);
        }
    }

    public NativeHidDevice HidDeviceHandle {
        get {
            if (!_handle.isValid) return null;
            return C.Desktop_Gui_WindowsGamingInput_GameController_getHidDevice(WindowsGamingInputHandle.GetNativeObject(_handle));
        }
    }

    public DeviceSignature GetCapabilities() {
        // Filled by the native getState call. An invalid handle yields a default DeviceSignature.
        var state = new DeviceSignature();
        if (!_handle.isValid) return state;
        C.Desktop_Gui_WindowsGamingInput_GameController_getState(WindowsGamingInputHandle.GetNativeObject(_handle), ref state);
        return state;
    }

    public GamepadButton GetButtonState(GamepadButtons button) {
        if (!_handle.isValid) return GamepadButton.None;
        return C.Desktop_Gui_WindowsGamingInput_GameController_getButtonState(WindowsGamingInputHandle.GetNativeObject(_handle), button);
    }

    /// <summary>
    /// Delegates to the handle's own equality. The typed overload below compares raw native
    /// pointers instead.
    /// </summary>
    public override bool Equals(object obj) {
        var other = obj as HidDevice;
        if ((object)other == null) return false;
        return _handle.Equals(other._handle);
    }

    public override int GetHashCode() {
        return base.GetHashCode();
    }

    public bool Equals(HidDevice other) {
        // A device whose handle is invalid compares unequal under this overload, even against
        // itself.
        if ((object)other == null || !other._handle.isValid) return false;
        return (IntPtr)_handle._nativeObject == (IntPtr)other._handle._nativeObject;
    }

    /// <summary>
    /// Two nulls are equal and a null left side never equals a non-null right side. Otherwise the
    /// static type of rhs selects Equals(HidDevice), so pointer comparison applies.
    /// </summary>
    public static bool operator ==(HidDevice lhs, HidDevice rhs) {
        if ((object)lhs == null) return (object)rhs == null;
        return lhs.Equals(rhs);
    }

    public static bool operator !=(HidDevice lhs, HidDevice rhs) {
        if ((object)lhs == null) return (object)rhs != null;
        return !lhs.Equals(rhs);
    }
}
