/*
 * Manages DirectInput joysticks. The constructor creates the DirectInput object and two refreshing
 * values, then enumerates devices, and Initialize adds a real-time poll timer and builds the first
 * joystick list. Each Update runs PollDeviceState, PollPendingChanges and UpdateDevices in that
 * order. BuildJoystickList turns enumerated device instances into JoystickEntry objects, reusing
 * the existing device handle when an identity is already known. The devices list and joystickCount
 * are shared, and the reads of devices shown here are taken under syncLock.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Config;
using Rewired.Utils;
using SDXDI = Rewired.Libraries.SharpDX.DirectInput;
using Guid = System.Guid;
using TimerRealTime = Rewired.Utils.Classes.Utility.TimerRealTime;

internal partial class DirectInputManager : PlatformInputManager, IPlatformInput {

    nint windowHandle;
    SDXDI.DirectInput directInput;
    List<DirectInputDevice> devices;
    /// <summary>
    /// Bounds the search in UpdateControllerData, so only the first joystickCount entries of
    /// devices are considered.
    /// </summary>
    int joystickCount;
    DeviceMapRegistry connectionTracker;
    /// <summary>
    /// Set to true by the system connect and disconnect callbacks, and by PollDeviceState when the
    /// device-count check is active.
    /// </summary>
    bool deviceChangePending;
    /// <summary>
    /// Holds the XInput flag from the constructor or UseXInput; when true, BuildJoystickList drops
    /// devices matched as XInput devices.
    /// </summary>
    bool skipUpdates;
    UpdateLoopSetting updateLoopSetting;
    Action<int, Rewired.ControllerDataUpdater> inputDataUpdateDelegate;
    PlatformInputManager primaryManager;
    /// <summary>
    /// Created in Initialize, so Update and the system device callbacks need Initialize to have run
    /// first.
    /// </summary>
    TimerRealTime pollTimer;

    /// <summary>
    /// Backed by HasDeviceCountChanged and created with an initial value of true.
    /// </summary>
    RefreshingValue<bool> deviceCheckLatch;
    int changedCount;

    int deviceCount2;
    /// <summary>
    /// Backed by GetJoystickHandles and created with an initial value of true.
    /// </summary>
    RefreshingValue<List<JoystickEntry>> joystickListLatch;
    ChangeNotifier changeNotifier;

    /// <summary>
    /// Guards the devices list against changes while other code iterates it.
    /// </summary>
    readonly object syncLock;
    Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap;
    Func<int> getNewJoystickId;

    /// <summary>
    /// The change only affects enumerations that happen after it, because it is read inside
    /// BuildJoystickList.
    /// </summary>
    public bool UseXInput { set { skipUpdates = value; } }

    public DirectInputManager(
        UpdateLoopSetting updateLoopSetting,
        bool useXInput,
        nint windowHandle,
        Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager,
        Func<int> getNewJoystickId
    ) : base() {
        // Created outside the try so that OnDestroy, called from the catch block, can always lock
        // on it.
        syncLock = new object();
        try {
            this.updateLoopSetting = updateLoopSetting;
            skipUpdates = useXInput;
            this.windowHandle = windowHandle;
            getHardwareJoystickMap = getHardwareJoystickMap_InputManager;
            this.getNewJoystickId = getNewJoystickId;
            primaryManager = this;
            directInput = new SDXDI.DirectInput();
            inputDataUpdateDelegate = UpdateControllerData;
            changeNotifier = new ChangeNotifier();
            deviceCheckLatch = new RefreshingValue<bool>(true, HasDeviceCountChanged);
            joystickListLatch = new RefreshingValue<List<JoystickEntry>>(true, GetJoystickHandles);
            RefreshDevices();
        } catch (Exception ex) {
            // OnDestroy null-checks the latches and the list, so it can clean up a partly built
            // instance before the exception is rethrown.
            OnDestroy();
            throw ex;
        }
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override int deviceCount {
        get {
            return joystickCount;
        }
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override PlatformInputManager primaryInputManager {
        get {
            return primaryManager;
        }
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IInputSource inputSource { get { return new InputSourceWrapper<SDXDI.DirectInput>(directInput); } }

    [Rewired.CustomObfuscation(rename = false)]
    public override InputSource inputSourceType { get { return InputSource.DirectInput; } }

    [Rewired.CustomObfuscation(rename = false)]
    public override void Initialize() {
        connectionTracker = new DeviceMapRegistry();
        // Interval of 1.0, started at once so the first device check is timed from Initialize.
        pollTimer = new TimerRealTime(1.0f);
        pollTimer.Start();
        InitializeJoysticks();
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void Update(UpdateLoopType updateLoop) {
        // State polling runs first, so any change it flags can be handled by PollPendingChanges
        // before the devices update in the same call.
        PollDeviceState(); PollPendingChanges(); UpdateDevices();
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void OnDestroy() {
        // The latches are released before the devices are disconnected and disposed, and the
        // devices are handled under the lock.
        if (joystickListLatch != null) joystickListLatch.Release();
        if (deviceCheckLatch != null) deviceCheckLatch.Release();
        if (devices != null) {
            lock (syncLock) {
                for (int i = 0; i < devices.Count; i++) {
                    if (devices[i] != null) {
                        devices[i].TryDisconnect();
                        devices[i].Dispose5();
                    }
                }
            }
        }
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override Action<int, Rewired.ControllerDataUpdater> GetInputDataUpdateDelegate() {
        return inputDataUpdateDelegate;
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void UpdateControllerData(int inputManagerId, Rewired.ControllerDataUpdater data) {
        lock (syncLock) {
            // This is a linear search where the first matching id wins; returning inside the lock
            // releases it. If nothing matches, the error is logged after the lock is released.
            for (int i = 0; i < joystickCount; i++) {
                if (devices[i].inputManagerId == inputManagerId) {
                    devices[i].FillData(data);
                    return;
                }
            }
        }
        Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void SystemDeviceConnected() {
        // Marks a change and restarts the poll timer before raising the event, so handlers see the
        // pending state.
        deviceChangePending = true;
        pollTimer.Start();
        if (_SystemDeviceConnectedEvent != null) _SystemDeviceConnectedEvent();
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void SystemDeviceDisconnected() {
        // This follows the same sequence as a connection: set the flag, restart the timer, then
        // raise the event.
        deviceChangePending = true;
        pollTimer.Start();
        if (_SystemDeviceDisconnectedEvent != null) _SystemDeviceDisconnectedEvent();
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId) { }

    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IUnifiedMouseSource GetUnifiedMouseSource() {
        // Returning null means this manager supplies no unified mouse source.
        return null;
    }

    [Rewired.CustomObfuscation(rename = false)]
    public override Rewired.Interfaces.IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
        return null;
    }

    void PollDeviceState() {
        // When the check value is ready, acquiring it can stop early: if the acquire fails, if the
        // timer is still running, or if the joystick list value is also ready. Otherwise a pending
        // change is flagged when the value is active, and the timer restarts. When the value is
        // not ready, the timer is kept running and the value is refreshed once pollTimer.Update()
        // returns true.
        if (deviceCheckLatch.IsReady) {
            if (!deviceCheckLatch.TryAcquire()) return;
            if (pollTimer.running) return;
            if (joystickListLatch.IsReady) return;
            if (deviceCheckLatch.IsActive) deviceChangePending = true;
            pollTimer.Start();
        } else {
            if (!pollTimer.running) {
                pollTimer.Start();
                return;
            }
            if (!pollTimer.Update()) return;
            deviceCheckLatch.Refresh();
        }
    }

    List<JoystickEntry> BuildJoystickList() {
        var rs = new List<JoystickEntry>();
        var di = GetDeviceList();
        for (int i = 0; i < di.Count; i++) {
            // Null instances are skipped; they do not stop the enumeration.
            if (di[i] == null) continue;
            // Any exception while handling one device drops only that device, and the loop goes on
            // to the next one.
            try {
                var ins = di[i];
                var deviceGuid = ins.InstanceGuid;
                var dxDevice = new global::DirectInputDevice(directInput, deviceGuid);
                var hwInfo = dxDevice.Properties;
                bool isEmu = false;
                if (skipUpdates) {
                    isEmu = DeviceNameMatcher.IsXInputDevice(
                        hwInfo.InterfacePath
                        , StringTools.SanitizeDeviceString(ins.ProductName)
                        , string.Empty
                        , ins.ProductGuid
                    );
                    if (isEmu) continue;
                }
                // The identity comes from a SHA-256-based GUID of the interface path when a path
                // exists, and from the instance GUID otherwise. The same path always hashes to the
                // same GUID, which lets a device be matched again on a later enumeration.
                Guid instanceGuid = !String.IsNullOrEmpty(hwInfo.InterfacePath) ?
                    MiscTools.CreateGuidHashSHA256(hwInfo.InterfacePath)
                    :
                    ins.InstanceGuid
                    ;

                bool found = false;
                lock (syncLock) { // Lock while iterating list to prevent any list changes
                    if (devices != null) {
                        for (int m = 0; m < devices.Count; m++) {
                            if (devices[m] != null && devices[m].instanceGuidValue == instanceGuid) {
                                // Replaces the freshly created handle with the existing device's
                                // parent host, so state continues on the already configured
                                // handle.
                                dxDevice = devices[m].RawState.parentHost;
                                found = true;
                                break; // continue using existing datastore
                            }
                        }
                    }
                }

                // A new wrapper is built even for a known device, around either the new handle or
                // the reused one.
                var device = new DirectInputDevice(
                    new ButtonInputChannel(dxDevice, updateLoopSetting),
                    getHardwareJoystickMap
                );

                device.joystickState = ins;
                device.displayName = ins.InstanceName;
                device.instanceGuidValue = instanceGuid;
                device.productName = Rewired.Utils.StringTools.SanitizeDeviceString(ins.ProductName);
                device.hashSalt = ins.ProductGuid;
                device.connection = (DeviceCategory)ins.Type;
                var caps = dxDevice.Capabilities;
                device.joystickIndex = hwInfo.ProductId;
                device.isVirtual = isEmu;
                try {
                    // If reading the revision throws, it falls back to 0 instead of dropping the
                    // device.
                    device.revision = hwInfo.Revision;
                } catch (Exception) {
                    device.revision = 0;
                }
                device.sourceAxisCount = caps.AxeCount;
                device.ButtonCount = caps.ButtonCount;
                device.HatCount = caps.PovCount;
                LoadMapping(device, hwInfo, out device.serialNumber);

                // Relative-to-absolute axis handling is configured only for devices that
                // SpecialDevices flags, and any failure here is ignored.
                try {
                    string productName;
                    try {
                        productName = hwInfo.ProductName;
                    } catch {
                        // If the hardware product name cannot be read, the sanitized enumeration
                        // name is used for the special-device lookups.
                        productName = device.productName;
                    }

                    if (Rewired.HID.SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)hwInfo.VendorId, (ushort)hwInfo.ProductId, productName)) {
                        int xMinValue, yMinValue, zMinValue;
                        if (Rewired.HID.SpecialDevices.GetRelativeAxisRanges((ushort)hwInfo.VendorId, (ushort)hwInfo.ProductId, productName, out xMinValue, out yMinValue, out zMinValue)) {
                            device.RawState.SetPendingEvent(
                                xMinValue,
                                yMinValue,
                                zMinValue,
                                Rewired.HID.SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)hwInfo.VendorId, (ushort)hwInfo.ProductId, productName)
                            );
                        }
                    }
                } catch (Exception) {
                }

                // Only handles that were not reused get their range, property, cooperative level
                // and acquire; reused handles keep their earlier configuration.
                if (!found) {
                    var objects = dxDevice.GetObjects();
                    if (objects != null) {
                        for (int j = 0; j < objects.Count; j++) {
                            if ((objects[j].ObjectId.Flags & DeviceObjectFlags.GWYFHTYnJHoymQJshNzlPnNEdZA) == 0) continue;
                            // For every object whose flags include GWYFHTYnJHoymQJshNzlPnNEdZA,
                            // the range is set to -65535 to 65535.
                            dxDevice.Properties.Range = new AxisRange2(-65535, 65535);
                        }
                    }
                    dxDevice.Properties.WNkaAJnKtXexFLhEhjDHGOonouS = DirectInputConstants.ZFbfRMyBKTnenVWvphNSRFDewXM;
                    // The cooperative level is bound to the window handle given to the
                    // constructor.
                    dxDevice.SetCooperativeLevel(windowHandle, DeviceAccessFlags.EVwzLlOqiwqzIkeyRxVeklThbAR | DeviceAccessFlags.XfxEYcbQoxgUFFbyEojbRrYfpoVD);
                    dxDevice.Acquire();
                }

                // An entry is added only when no step above threw.
                rs.Add(new JoystickEntry(device, ins));
            } catch (Exception) {
            }
        }
        return rs;
    }

    void InitializeJoysticks() {
        // The freshly built list is passed straight to SyncDevices.
        SyncDevices(BuildJoystickList());
    }
}
