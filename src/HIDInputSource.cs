/*
 * Gathers joystick, mouse and keyboard input for Rewired through Windows Raw Input and direct HID
 * access. The constructor sets up the raw-input state and, in MessageWindow mode, creates a hidden
 * message window whose procedure forwards messages to RawInputHook. It then enumerates HID devices
 * into the joystick list and subscribes to RawInputApi events, which send HID reports to the
 * matching joystick and mouse or keyboard events to the unified mouse and keyboard. Refreshing
 * joysticks takes two calls: TryRefreshJoysticks builds a new list into a temporary buffer, and
 * ClearPendingJoysticks merges that buffer into the live list. Update polls the foreground-window
 * watcher and keeps mouse and keyboard registration on the right window, with a separate path when
 * running in the editor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Threading;
using Rewired;
using Rewired.Config;
using Rewired.Data;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Interfaces;
using Rewired.Internal;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;

/// <summary>
/// Owns the live joystick list, the message window, the raw-input registrations and the event
/// subscriptions; Dispose or the finalizer releases them. Joystick list changes are guarded by
/// _DeviceConnectDisconnectSync.
/// </summary>
internal class HidInputSource : IDisposable, IInputSource {

    private const float mouseUpdateInterval = 0.25f;
    private const float mouseFindInterval = 1f;

    /// <summary>
    /// Live joystick list. joysticksReadOnly wraps this exact instance, so it must be changed in
    /// place (Clear/Add) and never replaced, or GetJoysticks would keep showing the old list.
    /// </summary>
    private List<IJoystickDevice> joysticks;
    /// <summary>
    /// Holds the list built by TryRefreshJoysticks until ClearPendingJoysticks merges it into
    /// joysticks.
    /// </summary>
    private List<IJoystickDevice> polledJoysticksTemp;
    private readonly ReadOnlyCollection<IJoystickDevice> joysticksReadOnly;
    private UnifiedMouse unifiedMouse;
    private KeyboardInputSource unifiedKeyboard;
    private ConfigVars configVars;
    private UpdateLoopSetting updateLoop;
    /// <summary>
    /// True only when ReInput.isEditor was true at construction; it switches focus handling to the
    /// editor path and delays the first registration.
    /// </summary>
    private readonly bool useRawInput;
    private readonly bool handleJoysticks;
    private readonly bool supportsMouse;
    private readonly bool supportsKeyboard;
    private readonly bool useCustomDrivers;
    private bool isMouseRegistered;
    private bool isKeyboardRegistered;
    private bool deviceListDirty;
    /// <summary>
    /// Device count recorded at the last enumeration; HasDeviceCountChanged compares new counts
    /// against it.
    /// </summary>
    private int deviceCountAtLastUpdateDevices;
    private readonly RawInputMode rawInputMode;
    private RawDeviceList rawDeviceList;
    /// <summary>
    /// Last window outside this class that held the mouse registration, kept so the mouse can be
    /// handed back to it.
    /// </summary>
    private IntPtr lastActiveMouse;
    private IntPtr lastActiveKeyboard;
    /// <summary>
    /// Polls the focused window handle; its ChangedEvent re-registers mouse and keyboard when focus
    /// moves to another window, except in the editor.
    /// </summary>
    private ValueWatcher<IntPtr> keyboardForegroundWindowWatcher;
    private ValueWatcher[] valueWatchers;
    private double prevMouseActiveCheckTime;
    private MessageWindow messageWindow;
    private WindowProc rawInputCallback;
    /// <summary>
    /// Static, so each new instance overwrites the value set by earlier instances.
    /// </summary>
    private static RawInputInterop.RawDeviceState deviceState;
    private RawInputInterop.RawStateFactory rawStateFactory;
    private NativeBuffer stateBuffer;
    private static GUIText _rawInputLogGUIText;
    private bool isDisposed;

    /// <summary>
    /// Lazily finds a scene object named "DebugScreenLog" or creates one with a lower-left anchored
    /// GUIText, then caches the component in a static field for later calls.
    /// </summary>
    public static GUIText DebugLogText {
        get {
            if(_rawInputLogGUIText != null) return _rawInputLogGUIText;
            var go = UnityEngine.GameObject.Find("DebugScreenLog");
            if(go != null) {
                _rawInputLogGUIText = go.GetComponent<GUIText>();
            } else {
                go = new UnityEngine.GameObject("DebugScreenLog");
                go.transform.position = UnityEngine.Vector3.zero;
                _rawInputLogGUIText = go.AddComponent<GUIText>();
                _rawInputLogGUIText.anchor = UnityEngine.TextAnchor.LowerLeft;
                _rawInputLogGUIText.alignment = UnityEngine.TextAlignment.Left;
            }
            return _rawInputLogGUIText;
        }
    }

    private readonly object _DeviceConnectDisconnectSync = new object();
    /// <summary>
    /// Countdown for the editor's delayed registration: -1 means nothing is pending, and
    /// InitializeRawInput sets it to 1 in the editor. See UpdateEditorRegistrationDelay.
    /// </summary>
    private int lastDeviceCount = -1;
    private readonly MouseEventQueue mouseInputQueueProcessor = new MouseEventQueue();
    private readonly KeyboardEventQueue keyboardInputQueueProcessor = new KeyboardEventQueue();

    /// <summary>
    /// Any exception during construction runs Dispose before it is rethrown, so a half-built
    /// instance releases the window, hooks and registrations it already acquired.
    /// </summary>
    public HidInputSource(ConfigVars configVars, bool handleJoysticks, bool useCustomDrivers, UnifiedMouse unifiedMouse, KeyboardInputSource unifiedKeyboard) {
        try {
            this.configVars = configVars;
            this.updateLoop = configVars.updateLoop;
            // Seeded with the current focused window, so the first Update reports no change unless
            // focus has already moved.
            this.keyboardForegroundWindowWatcher = new ValueWatcher<IntPtr>(NativeKeyboard.GetFocusedWindowHandle(), NativeKeyboard.GetFocusedWindowHandle, true);
            this.keyboardForegroundWindowWatcher.ChangedEvent += OnKeyboardForegroundWindowChanged;
            this.valueWatchers = new ValueWatcher[] { keyboardForegroundWindowWatcher };
            this.handleJoysticks = handleJoysticks;
            this.useCustomDrivers = useCustomDrivers;
            this.unifiedMouse = unifiedMouse;
            this.unifiedKeyboard = unifiedKeyboard;
            this.supportsMouse = unifiedMouse != null;
            this.supportsKeyboard = unifiedKeyboard != null;
            // Uses the editor flag, not a setting, to pick the editor path for focus and
            // registration.
            this.useRawInput = ReInput.isEditor;
            this.joysticks = new List<IJoystickDevice>();
            // Wraps the same list instance that CheckForDeviceChanges_Editor_NoLock_Forced later
            // clears and refills in place.
            this.joysticksReadOnly = new ReadOnlyCollection<IJoystickDevice>(joysticks);
            this.polledJoysticksTemp = new List<IJoystickDevice>();

            // Describes which devices the count query covers: HID devices and keyboards, but not
            // mice, with duplicates ignored. The size field holds the struct's marshalled size.
            deviceState = new RawInputInterop.RawDeviceState {
                size = (uint)Marshal.SizeOf(typeof(RawInputInterop.RawDeviceState)),
                includeHid = true,
                includeKeyboards = true,
                includeMice = false,
                ignoreDuplicates = true,
                windowHandle = IntPtr.Zero
            };
            this.rawStateFactory = RawInputInterop.RawStateFactory.Create();
            // The native buffer is sized from the state factory and passed to the device-count
            // query in RawInputGetDeviceList.
            this.stateBuffer = new NativeBuffer((int)rawStateFactory.size);
            this.stateBuffer.Write(rawStateFactory.size, 0);

            // Create message window
            if(rawInputMode == RawInputMode.MessageWindow) {
                // The window must exist before InitializeRawInput, because registrations target
                // messageWindow.Handle and WndProc only forwards once rawInputCallback has been
                // set.
                CreateMessageWindow(WndProc);
                InitializeRawInput();
            }

            if(handleJoysticks) {
                try {
                    ReserveDeviceSlots();
                    // Initialize the array with all the connected devices
                    CheckForDeviceChanges_Editor_NoLock_Forced(ref this.joysticks, CreateHIDDevices_AlreadyLocked(true));
                } catch(Exception ex) {
                    // The sandbox check looks for the string "sandbox" under key 1 of the
                    // exception's Data; when found it only adds a warning, and the exception still
                    // propagates.
                    if((ex.Data != null) && ex.Data.Contains(1)) {
                        string exCode = ex.Data[1] as string;
                        if(exCode == "sandbox") {
                            Logger.LogWarning("Detected possible sandbox. Raw Input does not work correctly in a sandbox with default security settings.");
                        }
                    }
                    throw;
                }
            }

            // Subscribes to input events only after the joystick list is filled, so the first HID
            // reports can find their devices.
            UpdateInputSettings();

            ReInput.ApplicationIsFullScreenChangedEvent += OnApplicationIsFullScreenChanged;
        } catch(Exception e) {
            Dispose();
            throw e;
        }
    }

    /// <summary>
    /// The finalizer passes false, so joysticks are not disposed there, but event removal,
    /// unregistration, window disposal and hook shutdown still run.
    /// </summary>
    ~HidInputSource() {
        DisposeManagedResources(false);
    }

    public void ReserveDeviceSlots() {
    }

    /// <summary>
    /// Must follow TryRefreshJoysticks. If the temp buffer is empty, for example when this is
    /// called without a refresh, every live joystick is disposed and the list is cleared.
    /// </summary>
    public void ClearPendingJoysticks() {
        if(handleJoysticks) {
            // Swap the joystick list
            lock(_DeviceConnectDisconnectSync) {
                CheckForDeviceChanges_Editor_NoLock_Forced(ref this.joysticks, this.polledJoysticksTemp);
                // Clearing is safe here because the merge copies the buffer into an array before
                // rebuilding the live list.
                polledJoysticksTemp.Clear(); // clear the temp buffer
            }
        }
        // Keyboard registration is renewed on every merge, even when only joysticks changed.
        if(supportsKeyboard) RegisterKeyboard();
        deviceListDirty = false;
    }

    /// <summary>
    /// Builds the new device list but does not touch the live list; when raw input is available it
    /// first waits 250 ms while holding the lock. It returns true unless enumeration throws.
    /// </summary>
    public bool TryRefreshJoysticks() {
        bool result = false;
        lock(_DeviceConnectDisconnectSync) {
            if(IsRawInputAvailable()) Thread.Sleep(250);
            polledJoysticksTemp = CreateHIDDevices_AlreadyLocked(false);
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Reports a change and stores the new count as the baseline, so a second call with no device
    /// change returns false. A failed query yields 0, which also counts as a change when the
    /// baseline is nonzero.
    /// </summary>
    public bool HasDeviceCountChanged() {
        int count = RawInputGetDeviceList();
        if(count == this.deviceCountAtLastUpdateDevices) return false;
        this.deviceCountAtLastUpdateDevices = count;
        return true;
    }

    /// <summary>
    /// Any exception from the native check counts as unavailable.
    /// </summary>
    public bool IsRawInputAvailable() {
        try {
            return RawInputNative.IsRawInputAvailable();
        }
        catch {}
        return false;
    }

    /// <summary>
    /// Only marks the list dirty; no enumeration happens here. The flag is cleared again in
    /// ClearPendingJoysticks.
    /// </summary>
    public void SystemDeviceDisconnected() {
        if(!handleJoysticks) return;
        deviceListDirty = true;
    }

    public void SystemDeviceConnected() {
        if(!handleJoysticks) return;
        deviceListDirty = true;
    }

    /// <summary>
    /// The watchers update first, so a focus change can re-register devices before the focus checks
    /// below run.
    /// </summary>
    public void Update() {
        for(int i = 0; i < this.valueWatchers.Length; i++) {
            this.valueWatchers[i].Update();
        }

        // Trace from InitializeRawInput setting 1: the first Update lowers it to 0 and the editor
        // branch returns early. The next Update does the registration, sets -1, and runs the
        // normal editor focus check in the same call.
        if(lastDeviceCount >= 0) UpdateEditorRegistrationDelay();

        if(useRawInput) {
            if(lastDeviceCount >= 0) return;
            if(supportsKeyboard || supportsMouse) UpdateEditorDeviceFocus();
        } else {
            if(supportsKeyboard || supportsMouse) UpdateDeviceFocus();
        }
    }

    /// <summary>
    /// Forwards the update-loop type to each joystick and skips null entries.
    /// </summary>
    public void UpdateDevices(UpdateLoopType updateLoop) {
        if(!handleJoysticks) return;
        int count = this.joysticks.Count;
        for(int i = 0; i < count; i++) {
            IRawInputDevice j = this.joysticks[i];
            if(j == null) continue;
            j.Update(updateLoop);
        }
    }

    public void UpdateFinished() {
        if(!handleJoysticks) return; // no joysticks to update
        int count = this.joysticks.Count;
        for(int i = 0; i < count; i++) {
            IRawInputDevice j = this.joysticks[i];
            if(j == null) continue;
            j.UpdateFinished();
        }
    }

    /// <summary>
    /// IList&lt;T&gt; is invariant, so the as cast yields null for any T other than
    /// IJoystickDevice.
    /// </summary>
    public IList<T> GetJoysticks<T>() where T : class {
        return joysticksReadOnly as IList<T>;
    }

    /// <summary>
    /// Must run under _DeviceConnectDisconnectSync. Joystick ids come from a counter that advances
    /// only when a device is added, so the ids here are contiguous from 0. Raw Input devices are
    /// tried first and direct HID access second.
    /// </summary>
    private List<IJoystickDevice> CreateHIDDevices_AlreadyLocked(bool initialize) {
        if(!handleJoysticks) return new List<IJoystickDevice>();
        // Registering before enumeration makes the message window receive input for the devices
        // about to be created.
        RegisterJoystickDevices();

        var joysticks = new List<IJoystickDevice>();
        // Uses a different count query from HasDeviceCountChanged, so the two baselines can
        // differ.
        deviceCountAtLastUpdateDevices = RawInputGetDeviceListCount();

        List<RawDeviceInfo> deviceList = RawInputApi.GetDevices(initialize);
        if(deviceList == null) deviceList = new List<RawDeviceInfo>();

        IList<RawInputNative.DeviceEntry> hidDevices;
        try {
            // A failed HID listing is logged and treated as empty, so Raw Input devices can still
            // be created.
            hidDevices = RawInputNative.GetHidDevices();
        } catch(Exception e) {
            hidDevices = new List<RawInputNative.DeviceEntry>();
            Logger.LogError("Exception getting HID device list.\n" + e);
        }

        // Holds encoded paths of devices handled through Raw Input; the HID pass below skips these
        // paths.
        List<string> usedPaths = new List<string>();

        int joystickIdCounter = 0;
        for(int i = 0; i < deviceList.Count; i++) {
            IJoystickDevice joystick = null;
            try {
                var deviceHandle = deviceList[i];
                if(deviceList[i] == null) continue;
                // Only entries whose DeviceKind is ShareMode.ReadOnly and that are
                // RawHidDeviceInfo go on to joystick creation.
                if(deviceHandle.DeviceKind != ShareMode.ReadOnly) continue;
                var device = deviceHandle as RawHidDeviceInfo;
                if(device == null) continue;

                // Create a joystick for this device
                joystick = CheckForDevice(deviceHandle.Handle, device, hidDevices, usedPaths, joystickIdCounter);
                if(joystick == null) continue;
                joysticks.Add(joystick);
                joystickIdCounter++;
            }
            catch(Exception e) {
                // An exception affects only this device; the loop continues with the next one.
                Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional.\n" + e.Message);
            }
        }

        // Add any HID devices not already found through Raw Input
        if(!configVars.useXInput) {
            for(int i = 0; i < hidDevices.Count; i++) {
                IJoystickDevice joystick = null;
                try {
                    // Path match ignores case. Example: Raw Input finds paths A and B, and B is
                    // excluded, so CheckForDevice removes B from usedPaths and this pass can
                    // create B through direct HID.
                    if(!string.IsNullOrEmpty(usedPaths.Find(x => x.Equals(hidDevices[i].DevicePath, StringComparison.OrdinalIgnoreCase)))) continue; // already exists

                    // Create a joystick for this device
                    joystick = CheckForDeviceHID(hidDevices[i], joystickIdCounter);
                    if(joystick == null) continue;
                    joysticks.Add(joystick);
                    joystickIdCounter++;
                }
                catch(Exception e) {
                    Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional." + e.Message);
                }
            }
        }

        return joysticks;
    }

    /// <summary>
    /// Merges a freshly built list into the live one. Old entries whose ClassGuid is missing from
    /// the new list are disposed; entries found again stay alive. Reused joystick objects are the
    /// same instances, so they survive the rebuild.
    /// </summary>
    private static void CheckForDeviceChanges_Editor_NoLock_Forced(ref List<IJoystickDevice> list, List<IJoystickDevice> tempList) {
        if(list == null) {
            list = new List<IJoystickDevice>();
        }
        if(tempList == null) {
            tempList = new List<IJoystickDevice>();
        }
        // An empty new list means no devices: each live joystick is disposed and the list is
        // emptied.
        if(tempList.Count == 0) {
            // no new devices, remove all inputs
            list.ForEach(delegate (IJoystickDevice j) {
                j.Dispose();
            });
            list.Clear();
            return;
        }

        int newCount = tempList.Count;
        int ccount = list.Count;
        IJoystickDevice[] lclArray = tempList.ToArray();
        if(lclArray.Length > 0) {
            // Sorting sets the id order: connected devices first, then by usage page, then by
            // usage. Example: a connected gamepad (1,5) and joystick (1,4) get ids 1 and 0.
            Array.Sort(lclArray, CompareJoysticks);
        }

        // Dispose joysticks that are no longer present
        for(int i = 0; i < ccount; i++) {
            IJoystickDevice candidate = list[i];
            if(candidate == null || Array.Find(lclArray, x => ((IRawInputDevice)x).ClassGuid == ((IRawInputDevice)candidate).ClassGuid) != null) continue;
            candidate.Dispose();
        }

        // Cleared and refilled in place, never reassigned, so the read-only wrapper over
        // this.joysticks stays current.
        list.Clear();
        for(int i = 0; i < newCount; i++) {
            if(lclArray[i] == null) continue;
            // Each id is the sorted index, so a skipped null entry leaves a gap in the ids.
            lclArray[i].SetJoystickId(i);
            list.Add(lclArray[i]);
        }
    }

    /// <summary>
    /// A disconnected a sorts after b without looking at b, and a disconnected b sorts after a
    /// connected a. Otherwise the lower usage page, then the lower usage, comes first.
    /// </summary>
    private static int CompareJoysticks(IJoystickDevice a, IJoystickDevice b) {
        if(!((IRawInputDevice)a).DeviceInfo.IsConnected) {
            return 1;
        }
        if(!((IRawInputDevice)b).DeviceInfo.IsConnected) {
            return -1;
        }
        int aType = ((IRawInputDevice)a).DeviceInfo.UsagePage;
        int bType = ((IRawInputDevice)b).DeviceInfo.UsagePage;
        if(aType < bType) return -1;
        if(aType > bType) return 1;
        int aUsage = ((IRawInputDevice)a).DeviceInfo.Usage;
        int bUsage = ((IRawInputDevice)b).DeviceInfo.Usage;
        if(aUsage < bUsage) return -1;
        if(aUsage > bUsage) return 1;
        return 0;
    }

    /// <summary>
    /// Creates a joystick based on the passed in device info.
    /// Returns null if a joystick is not created for this device type.
    /// </summary>
    private IJoystickDevice CheckForDevice(IntPtr deviceHandle, RawHidDeviceInfo device, IList<RawInputNative.DeviceEntry> deviceList, List<string> usedPaths, int joystickIdHint) {
        ushort usagePage = (ushort)device.UsagePage;
        ushort usage = (ushort)device.Usage;
        string path = device.Path;

        bool isMatching = IsMatchingUsagePage(usagePage, usage);
        if(!isMatching) return null; // not one of the managed usage pages

        // The encoded path is the key for usedPaths and for the HID lookup. A path that encodes to
        // an empty value gets no joystick and is not recorded.
        string pathStr = EncodeTools.Encode(path);
        if(string.IsNullOrEmpty(pathStr)) return null;
        // Recorded before the lookup, so a path stays marked as used even when no HID entry
        // matches it or CreateJoystick later returns null.
        usedPaths.Add(pathStr);

        var hidDevice = RawInputNative.GetHidDevice(deviceList, pathStr, StringComparison.OrdinalIgnoreCase);
        if(hidDevice == null) return null; // couldn't find the device
        // The exclusion check covers only usage page 1 with usage 4 or 5 (joystick or gamepad).
        if(usagePage == 1) {
            if(usage == 4 || usage == 5) {
                var productName = hidDevice.ReadProductName();
                var manufacturer = hidDevice.Manufacturer;
                var productGuid = MiscTools.CreateHIDProductGuid(hidDevice.Attributes.VendorId, hidDevice.Attributes.ProductId);
                if(RawInputExclusions.IsExcluded(productGuid, productName, manufacturer)) {
                    // Leave this device to direct HID access
                    usedPaths.RemoveAt(usedPaths.Count - 1);
                    return null;
                }
            }
        }
        return CreateJoystick(JoystickSourceType.RawInput, hidDevice, deviceHandle, usagePage, usage, joystickIdHint);
    }

    /// <summary>
    /// Creates a joystick through direct HID access for a device excluded from Raw Input. Returns null
    /// if the device should not be created.
    /// </summary>
    private IJoystickDevice CheckForDeviceHID(RawInputNative.DeviceEntry entry, int joystickIdHint) {
        // Only devices that RawInputExclusions lists are created here. This is the reverse of
        // CheckForDevice, so each excluded device gets its joystick from exactly one of the two
        // paths.
        HidDevice device = RawInputNative.CreateHidDevice(entry);
        if(device == null) return null;
        ushort usagePage = (ushort)device.Capabilities.UsagePage;
        ushort usage = (ushort)device.Capabilities.Usage;

        if(!IsMatchingUsagePage(usagePage, usage)) return null; // not one of the managed usage pages

        bool isExcluded = false;
        if(usagePage == 1) {
            if(usage == 4 || usage == 5) {
                isExcluded = RawInputExclusions.IsExcluded(MiscTools.CreateHIDProductGuid(device.Attributes.VendorId, device.Attributes.ProductId), device.ReadProductName(), device.Manufacturer);
            }
        }
        if(!isExcluded) return null;

        // Direct-HID joysticks carry IntPtr.Zero as their handle, so OnHidInput, which searches
        // for Raw Input sources by handle, never routes reports to them.
        return CreateJoystick(JoystickSourceType.Hid, device, IntPtr.Zero, usagePage, usage, joystickIdHint);
    }

    /// <summary>
    /// Create the joystick object. BE SURE TO HANDLE EXCEPTIONS!
    /// </summary>
    private IJoystickDevice CreateJoystick(JoystickSourceType joystickSource, HidDevice device, IntPtr deviceHandle, ushort usagePage, ushort usage, int joystickIdHint) {
        // Any device outside usage page 1, or whose usage HidUsageLookup does not treat as a
        // joystick usage, needs a custom driver. Consumer control (0xC,1) is one example.
        bool requiresCustomDriver = usagePage != 1 || !HidUsageLookup.Default.IsJoystickUsage(usage);

        string productName;
        string manufacturer;
        Guid productGuid;
        bool isXInput;
        // With XInput enabled, joysticks and gamepads that XInputDevices recognizes get no
        // joystick here.
        if(configVars.useXInput && usagePage == 1) {
            if(usage == 4 || usage == 5) {
                productName = device.ReadProductName();
                manufacturer = device.Manufacturer;
                productGuid = MiscTools.CreateHIDProductGuid(device.Attributes.VendorId, device.Attributes.ProductId);
                isXInput = XInputDevices.IsXInputDevice(device.Path, productName, manufacturer, productGuid);
                if(isXInput) return null;
            }
        }

        // Passes the live list so an existing joystick object for the same device can be reused
        // instead of rebuilt.
        var joystick = GenericJoystick(joystickSource, deviceHandle, joystickIdHint, device, joysticks, requiresCustomDriver);
        // A joystick whose HasForceFeedback is false is disposed and not returned.
        if(joystick == null || !joystick.HasForceFeedback) {
            if(joystick != null && !joystick.HasForceFeedback) {
                joystick.Dispose();
            }
            return null;
        }
        return joystick;
    }

    /// <summary>
    /// Linear scan of the static usagePages table; both page and usage must match.
    /// </summary>
    private bool IsMatchingUsagePage(ushort usagePage, ushort usage) {
        int i = 0;
        while(i < usagePages.Length) {
            if(usagePages[i].usagePage == usagePage && usagePages[i].usage == usage) return true;
            i++;
        }
        return false;
    }

    /// <summary>
    /// A failure counts as zero devices.
    /// </summary>
    private int RawInputGetDeviceListCount() {
        try {
            int count = RawInputNative.GetDeviceCount();
            return count;
        } catch {
            return 0;
        }
    }

    private int RawInputGetDeviceList() {
        try {
            int count = RawInputNative.GetDeviceCount(ref deviceState, stateBuffer);
            return count;
        }
        catch(Exception) {
            return 0;
        }
    }

    /// <summary>
    /// Create the joystick object.
    /// Uses a custom driver if one exists for the device, otherwise a generic HID joystick.
    /// Existing joysticks for the same device are reused.
    /// </summary>
    private IJoystickDevice GenericJoystick(JoystickSourceType sourceType, IntPtr deviceHandle, int joystickIdHint, HidDevice device, List<IJoystickDevice> existingJoysticks, bool requiresCustomDriver) {
        // Without custom drivers, devices that need one are rejected before any object is created.
        if(requiresCustomDriver && !useCustomDrivers) return null;

        try {
            if(useCustomDrivers) {
                if(existingJoysticks != null) {
                    for(int i = 0; i < existingJoysticks.Count; i++) {
                        HidJoystick hidJoystick = existingJoysticks[i] as HidJoystick;
                        // Reuses a live HidJoystick with the same device Identifier and gives it
                        // the new id. This keeps its driver state across refreshes.
                        if(hidJoystick != null && hidJoystick.Driver != null && device.Identifier == hidJoystick.DeviceInfo.Identifier) {
                            hidJoystick.SetJoystickId(joystickIdHint);
                            return hidJoystick;
                        }
                    }
                }

                // A negative id means no driver matches this vendor and product.
                int driverId = HIDDeviceDriver.FindDriverId(device.Attributes.VendorId, device.Attributes.ProductId);

                if(driverId >= 0) {
                    HidOutputReportHandler outputReport = new HidOutputReportHandler(device.WriteReport);

                    // The init arguments carry the update loop, the connection type (Bluetooth or
                    // USB), the input and output report lengths, and two report writers: the
                    // device's own and the output handler's.
                    HIDDeviceDriver driver = HIDDeviceDriver.GetDriver(driverId, new HIDDeviceDriver.InitArgs(updateLoop, device.IsBluetooth ? DeviceConnectionType.Bluetooth : DeviceConnectionType.USB, 65535, -65535, -1, 4500, (int)device.Capabilities.InputReportByteLength, (int)device.Capabilities.OutputReportByteLength, device.WriteReport, outputReport.WriteReport));

                    if(driver != null) {
                        var joystick = new HidJoystick(joystickIdHint, sourceType, deviceHandle, device, driver, outputReport);
                        return joystick;
                    }
                }

                // No driver was found and a generic joystick cannot serve this device.
                if(requiresCustomDriver) {
                    return null;
                }
            }
        } catch {
            // Any exception in the custom-driver path is logged and falls through to the generic
            // joystick below, including for devices that need a custom driver.
            Logger.LogWarning("Exception creating custom driver joystick. Will fall back to normal HID joystick.");
        }

        // Create HID device wrapper object
        try {
            if(existingJoysticks != null) {
                for(int i = 0; i < existingJoysticks.Count; i++) {
                    GenericHidJoystick hidJoystick = existingJoysticks[i] as GenericHidJoystick;
                    // A live GenericHidJoystick with the same Identifier is reused with its id
                    // updated; otherwise a new one is built.
                    if(hidJoystick != null && device.Identifier == hidJoystick.DeviceInfo.Identifier) {
                        hidJoystick.SetJoystickId(joystickIdHint);
                        return hidJoystick;
                    }
                }
            }

            return new GenericHidJoystick(joystickIdHint, sourceType, deviceHandle, device);
        } catch {
            return null; // Error initializing joystick
        }
    }

    /// <summary>
    /// Linear scan that returns the first joystick whose State equals the source type and whose
    /// Handle equals the device handle.
    /// </summary>
    private IJoystickDevice GetAssociatedHIDJoystick(JoystickSourceType source, IntPtr hDevice) {
        if(joysticks == null) return null;
        IJoystickDevice j;
        int i = 0;
        while(i < joysticks.Count) {
            j = joysticks[i];
            if(j.State == source && j.Handle == hDevice) return j;
            i++;
        }
        return null;
    }

    /// <summary>
    /// In MessageWindow mode, registers joystick, gamepad, multi-axis and consumer-control input to
    /// the message window, with the InputSink flag. A failure in any registration is logged once
    /// and does not throw.
    /// </summary>
    private void RegisterJoystickDevices() {
        if(rawInputMode != RawInputMode.MessageWindow) return;
        bool hasFailed = false;
        Execute(() => {
            try {
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Joystick, RawInputDeviceFlags.InputSink, messageWindow.Handle);
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Gamepad, RawInputDeviceFlags.InputSink, messageWindow.Handle);
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.MultiAxisController, RawInputDeviceFlags.InputSink, messageWindow.Handle);
                RawInputApi.RegisterDevice(HidUsagePage.Consumer, HidUsage.ConsumerControl, RawInputDeviceFlags.InputSink, messageWindow.Handle);
            } catch {
                hasFailed = true;
            }
        }, true);
        if(hasFailed) {
            Logger.LogError("Failed to register HID devices.", true);
        }
    }

    /// <summary>
    /// Mirrors RegisterJoystickDevices for the same four usages. Failures are only logged.
    /// </summary>
    private void UnregisterJoystickDevices() {
        if(rawInputMode != RawInputMode.MessageWindow) return;
        bool hasFailed = false;
        Execute(() => {
            try {
                RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Joystick);
                RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Gamepad);
                RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.MultiAxisController);
                RawInputApi.UnregisterDevice(HidUsagePage.Consumer, HidUsage.ConsumerControl);
            } catch {
                hasFailed = true;
            }
        }, true);
        if(hasFailed) {
            Logger.LogError("Failed to unregister HID devices.", true);
        }
    }

    /// <summary>
    /// Editor focus path. Losing editor focus releases mouse and keyboard. With focus, a device
    /// that is unregistered, or whose registration another window has taken, is re-registered to
    /// the message window, and that other window (or the last one remembered) becomes the target.
    /// </summary>
    private void UpdateEditorDeviceFocus() {
        if(!ReInput.isAllowedEditorWindowFocused) {
            if(isMouseRegistered) UnregisterMouse();
            if(isKeyboardRegistered) UnregisterKeyboard();
            return;
        }

        if(rawInputMode != RawInputMode.MessageWindow) {
            if(supportsMouse && !isMouseRegistered) RegisterMouse();
            if(supportsKeyboard && !isKeyboardRegistered) RegisterKeyboard();
            return;
        }

        uint count;
        // Fills rawDeviceList with the current registrations; count stays 0 when the list is null
        // or empty, and the window lookups then find nothing.
        TryGetDeviceBufferSize(rawDeviceList, out count);

        if(supportsMouse) {
            IntPtr mouseWindow;
            bool notFound = !TryGetRegisteredWindow(ControllerType.Mouse, rawDeviceList, count, out mouseWindow);
            // Runs when the mouse is not registered, or another window holds the mouse
            // registration.
            if(!isMouseRegistered || !notFound) {
                // With no other window found, the last remembered window becomes the target again.
                if(mouseWindow == IntPtr.Zero) mouseWindow = lastActiveMouse;
                SetMouseTargetWindow(mouseWindow);
            }
        }

        if(supportsKeyboard) {
            IntPtr keyboardWindow;
            bool notFound = !TryGetRegisteredWindow(ControllerType.Keyboard, rawDeviceList, count, out keyboardWindow);
            if(!isKeyboardRegistered || !notFound) {
                if(keyboardWindow == IntPtr.Zero) keyboardWindow = lastActiveKeyboard;
                SetKeyboardTargetWindow(keyboardWindow);
            }
        }
    }

    /// <summary>
    /// Non-editor focus path, at most once per mouseFindInterval (1 s) of real time. If the mouse
    /// or keyboard is unregistered, or another window holds its registration, it is re-registered.
    /// </summary>
    private void UpdateDeviceFocus() {
        double time = ReInput.realTime;
        if(time < prevMouseActiveCheckTime + mouseFindInterval) return;
        prevMouseActiveCheckTime = time;

        if(rawInputMode != RawInputMode.MessageWindow) {
            if(supportsMouse && !isMouseRegistered) RegisterMouse();
            if(supportsKeyboard && !isKeyboardRegistered) RegisterKeyboard();
            return;
        }

        uint count;
        TryGetDeviceBufferSize(rawDeviceList, out count);

        if(supportsMouse) {
            IntPtr mouseWindow;
            bool notFound = !TryGetRegisteredWindow(ControllerType.Mouse, rawDeviceList, count, out mouseWindow);
            if(!isMouseRegistered || !notFound) RegisterMouseToFocusedWindow();
        }

        if(supportsKeyboard) {
            IntPtr keyboardWindow;
            bool notFound = !TryGetRegisteredWindow(ControllerType.Keyboard, rawDeviceList, count, out keyboardWindow);
            if(!isKeyboardRegistered || !notFound) RegisterKeyboardToFocusedWindow();
        }
    }

    /// <summary>
    /// UnregisterMouseDevice runs before the flag is cleared, because it checks isMouseRegistered
    /// to decide whether to unregister outright.
    /// </summary>
    private void UnregisterMouse() {
        if(rawInputMode == RawInputMode.MessageWindow) {
            RawInputHook.SetMouseEnabled(false);
            UnregisterMouseDevice();
        }
        isMouseRegistered = false;
        unifiedMouse.OnInputPauseChanged(false);
    }

    /// <summary>
    /// Releases the mouse by handing its registration to another window when one is known: in the
    /// editor the window found holding it or the last remembered one, otherwise the focused window.
    /// Only when no window is known is the mouse unregistered outright.
    /// </summary>
    private void UnregisterMouseDevice() {
        if(!supportsMouse) return;
        if(rawInputMode != RawInputMode.MessageWindow) return;

        IntPtr window;
        if(useRawInput) {
            uint count;
            IntPtr registeredWindow;
            TryGetDeviceBufferSize(rawDeviceList, out count);
            if(TryGetRegisteredWindow(ControllerType.Mouse, rawDeviceList, count, out registeredWindow)) {
                lastActiveMouse = registeredWindow;
            }
            window = lastActiveMouse;
        } else {
            window = NativeKeyboard.GetFocusedWindowHandle();
        }

        if(window != IntPtr.Zero) {
            // Hand the mouse over to the target window
            bool exceptionWasThrown = false;
            try {
                // Registering to the other window replaces this process's mouse registration with
                // one that targets that window.
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse, RawInputDeviceFlags.InputSink, window);
            } catch {
                exceptionWasThrown = true;
            }
            if(exceptionWasThrown) {
                Logger.LogError("Failed to unregister mouse.", true);
            }
            return;
        }

        if(isMouseRegistered) {
            bool hasFailed = false;
            Execute(() => {
                try {
                    RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse);
                } catch {
                    hasFailed = true;
                }
            }, true);
            if(hasFailed) {
                Logger.LogError("Failed to unregister mouse.", true);
            }
        }
    }

    /// <summary>
    /// Registers the mouse to the message window and points the hook at the given window. Zero and
    /// the message window itself are ignored as targets.
    /// </summary>
    private void SetMouseTargetWindow(IntPtr window) {
        if(rawInputMode != RawInputMode.MessageWindow) return;
        RegisterMouse();
        if(window != IntPtr.Zero && window != messageWindow.Handle) {
            lastActiveMouse = window;
            RawInputHook.SetTargetWindow(lastActiveMouse, true);
        }
    }

    private void RegisterMouseToFocusedWindow() {
        if(rawInputMode != RawInputMode.MessageWindow) return;
        RegisterMouse();
        // Targets the window last seen by the foreground watcher, which may lag the real focus
        // until its next Update.
        RawInputHook.SetTargetWindow(keyboardForegroundWindowWatcher.value, true);
    }

    /// <summary>
    /// Safe to call again: the device is re-registered each time, but OnInputPauseChanged(true)
    /// fires only on the change from unregistered. A failed registration clears the flag and
    /// reports the pause change as false.
    /// </summary>
    private void RegisterMouse() {
        if(rawInputMode == RawInputMode.MessageWindow) {
            bool hasFailed = false;
            Execute(() => {
                try {
                    RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse, RawInputDeviceFlags.InputSink, messageWindow.Handle);
                } catch {
                    hasFailed = true;
                }
            }, true);
            if(hasFailed) {
                Logger.LogError("Failed to register mouse.", true);
                isMouseRegistered = false;
                unifiedMouse.OnInputPauseChanged(false);
                return;
            }
        }
        if(!isMouseRegistered) {
            isMouseRegistered = true;
            unifiedMouse.OnInputPauseChanged(true);
        }
    }

    /// <summary>
    /// Returns false with a count of 0 when the list is null or the query reports no registered
    /// devices. The capacity passed in is the list's record capacity.
    /// </summary>
    public static bool TryGetDeviceBufferSize(RawDeviceList deviceList, out uint count) {
        count = 0u;
        if(deviceList == null) return false;
        uint capacity = (uint)deviceList.Capacity;
        count = NativeKeyboard.GetRegisteredDevices((IntPtr)(NativeBuffer)deviceList, ref capacity, (uint)deviceList.ElementSize);
        return count != 0u;
    }

    /// <summary>
    /// Reads count fixed-size records from the native list and returns the first mouse (page 1,
    /// usage 2) or keyboard (page 1, usage 6) record whose target is neither zero nor this message
    /// window. Other controller types never match.
    /// </summary>
    private unsafe bool TryGetRegisteredWindow(ControllerType controllerType, RawDeviceList deviceList, uint count, out IntPtr targetWindow) {
        targetWindow = IntPtr.Zero;
        if(deviceList == null) return false;
        for(int i = 0; i < count; i++) {
            // The pointer offset is the record index times ElementSize, so count must not exceed
            // the list's capacity.
            RawInputDeviceRecord* record = (RawInputDeviceRecord*)(void*)deviceList.GetPointer(i * deviceList.ElementSize);
            switch(controllerType) {
                case ControllerType.Keyboard:
                    if(record->UsagePage != 1 || record->Usage != 6) continue;
                    break;
                case ControllerType.Mouse:
                    if(record->UsagePage != 1 || record->Usage != 2) continue;
                    break;
                default:
                    continue;
            }
            if(record->TargetWindow == IntPtr.Zero || record->TargetWindow == messageWindow.Handle) continue;
            targetWindow = record->TargetWindow;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Unlike the mouse version, no hook target is set; the window is only remembered for a later
    /// hand-back.
    /// </summary>
    private void SetKeyboardTargetWindow(IntPtr window) {
        if(rawInputMode != RawInputMode.MessageWindow) return;
        RegisterKeyboard();
        if(window != IntPtr.Zero && window != messageWindow.Handle) {
            lastActiveKeyboard = window;
        }
    }

    /// <summary>
    /// The keyboard always registers to the message window, so the focused window is not used here.
    /// </summary>
    private void RegisterKeyboardToFocusedWindow() {
        if(rawInputMode == RawInputMode.MessageWindow) {
            RegisterKeyboard();
        }
    }

    /// <summary>
    /// Same pattern as RegisterMouse: re-registers on every call, notifies only when the state
    /// changes, and on failure clears the flag and reports false.
    /// </summary>
    private void RegisterKeyboard() {
        if(rawInputMode == RawInputMode.MessageWindow) {
            bool hasFailed = false;
            Execute(() => {
                try {
                    RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard, RawInputDeviceFlags.InputSink, messageWindow.Handle);
                } catch {
                    hasFailed = true;
                }
            }, true);
            if(hasFailed) {
                Logger.LogError("Failed to register keyboard.", true);
                isKeyboardRegistered = false;
                unifiedKeyboard.OnInputPauseChanged(false);
                return;
            }
        }
        if(!isKeyboardRegistered) {
            isKeyboardRegistered = true;
            unifiedKeyboard.OnInputPauseChanged(true);
        }
    }

    /// <summary>
    /// UnregisterKeyboardDevice runs before the flag is cleared, because it checks
    /// isKeyboardRegistered.
    /// </summary>
    private void UnregisterKeyboard() {
        if(rawInputMode == RawInputMode.MessageWindow) {
            UnregisterKeyboardDevice();
        }
        isKeyboardRegistered = false;
        unifiedKeyboard.OnInputPauseChanged(false);
    }

    /// <summary>
    /// Keyboard counterpart of UnregisterMouseDevice: hands the registration to the last active or
    /// focused window when one is known, else unregisters outright.
    /// </summary>
    private void UnregisterKeyboardDevice() {
        if(!supportsKeyboard) return;
        if(rawInputMode != RawInputMode.MessageWindow) return;

        IntPtr window;
        if(useRawInput) {
            uint count;
            IntPtr registeredWindow;
            TryGetDeviceBufferSize(rawDeviceList, out count);
            if(TryGetRegisteredWindow(ControllerType.Keyboard, rawDeviceList, count, out registeredWindow)) {
                lastActiveKeyboard = registeredWindow;
            }
            window = lastActiveKeyboard;
        } else {
            window = NativeKeyboard.GetFocusedWindowHandle();
        }

        if(window != IntPtr.Zero) {
            // Hand the keyboard over to the target window
            bool exceptionWasThrown = false;
            try {
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard, RawInputDeviceFlags.InputSink, window);
            } catch {
                exceptionWasThrown = true;
            }
            if(exceptionWasThrown) {
                Logger.LogError("Failed to unregister keyboard.", true);
            }
            return;
        }

        if(isKeyboardRegistered) {
            bool hasFailed = false;
            Execute(() => {
                try {
                    RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard);
                } catch {
                    hasFailed = true;
                }
            }, true);
            if(hasFailed) {
                Logger.LogError("Failed to unregister keyboard.", true);
            }
        }
    }

    /// <summary>
    /// The mouse is released before the mode check, so outside MessageWindow mode only its state is
    /// cleared; joysticks and keyboard are unregistered only in MessageWindow mode.
    /// </summary>
    private void UnregisterAllDevices() {
        if(supportsMouse) UnregisterMouse();
        if(rawInputMode != RawInputMode.MessageWindow) return;
        UnregisterJoystickDevices();
        if(supportsKeyboard) UnregisterKeyboard();
    }

    /// <summary>
    /// Each subscription depends on the same flag as its removal in RemoveInputSettings, so the two
    /// stay balanced.
    /// </summary>
    private void UpdateInputSettings() {
        if(handleJoysticks) {
            RawInputApi.HidInput += OnHidInput;
        }
        if(supportsMouse) {
            RawInputApi.MouseInput += OnMouseInput;
        }
        if(supportsKeyboard) {
            RawInputApi.KeyboardInput += OnKeyboardInput;
        }
    }

    private void RemoveInputSettings() {
        if(handleJoysticks) {
            RawInputApi.HidInput -= OnHidInput;
        }
        if(supportsMouse) {
            RawInputApi.MouseInput -= OnMouseInput;
        }
        if(supportsKeyboard) {
            RawInputApi.KeyboardInput -= OnKeyboardInput;
        }
    }

    /// <summary>
    /// Creation runs inline through Execute; a null window or any exception becomes one exception,
    /// which the constructor's handler turns into Dispose.
    /// </summary>
    private void CreateMessageWindow(MessageWindow.WndProcDelegate wndProc) {
        bool hasFailed = false;
        Execute(() => {
            try {
                messageWindow = CreateMessageWindowInstance(wndProc);
                if(messageWindow == null) throw new Exception();
            } catch {
                hasFailed = true;
            }
        }, true);
        if(hasFailed) {
            throw new Exception("Error creating message window.");
        }
    }

    private static MessageWindow CreateMessageWindowInstance(MessageWindow.WndProcDelegate wndProc) {
        MessageWindow window = new MessageWindow("RewiredMesssageWindow", true, wndProc);
        // A zero handle means the native window was not created; the wrapper is disposed and null
        // returned.
        if(window.Handle == IntPtr.Zero) {
            window.Dispose();
            return null;
        }
        return window;
    }

    /// <summary>
    /// Order: the hook starts first, joysticks register to the message window, and then a
    /// 100-record list is allocated for registration queries. The editor defers mouse and keyboard
    /// registration by one Update via lastDeviceCount; otherwise both are registered at once. The
    /// window procedure is fetched last, which lets WndProc start forwarding.
    /// </summary>
    private void InitializeRawInput() {
        if(rawInputMode != RawInputMode.MessageWindow) return;
        RawInputHook.Initialize();
        if(handleJoysticks) RegisterJoystickDevices();
        if(supportsMouse || supportsKeyboard) {
            rawDeviceList = new RawDeviceList(RawInputDeviceRecord.Size, 100);
            if(useRawInput) {
                lastDeviceCount = 1;
            } else {
                if(supportsMouse) RegisterMouseToFocusedWindow();
                if(supportsKeyboard) RegisterKeyboardToFocusedWindow();
            }
        }
        rawInputCallback = RawInputHook.GetWindowProc();
    }

    /// <summary>
    /// Counts lastDeviceCount down once per Update. At 0 it points the mouse and keyboard at
    /// whatever other windows hold them (zero when none, which keeps the previous target) and sets
    /// -1 so the delay runs only once.
    /// </summary>
    private void UpdateEditorRegistrationDelay() {
        if(!useRawInput) return;
        if(rawInputMode != RawInputMode.MessageWindow) return;
        if(lastDeviceCount > 0) {
            lastDeviceCount--;
            return;
        }

        uint count;
        TryGetDeviceBufferSize(rawDeviceList, out count);
        if(supportsMouse) {
            IntPtr mouseWindow;
            TryGetRegisteredWindow(ControllerType.Mouse, rawDeviceList, count, out mouseWindow);
            SetMouseTargetWindow(mouseWindow);
        }
        if(supportsKeyboard) {
            IntPtr keyboardWindow;
            TryGetRegisteredWindow(ControllerType.Keyboard, rawDeviceList, count, out keyboardWindow);
            SetKeyboardTargetWindow(keyboardWindow);
        }
        lastDeviceCount = -1;
    }

    /// <summary>
    /// Re-registers whether the app entered or left full screen; the flag's value is not used.
    /// </summary>
    private void OnApplicationIsFullScreenChanged(bool isFullScreen) {
        if(supportsMouse) RegisterMouseToFocusedWindow();
        if(supportsKeyboard) RegisterKeyboard();
    }

    /// <summary>
    /// Ignored in the editor, where UpdateEditorDeviceFocus handles focus.
    /// </summary>
    private void OnKeyboardForegroundWindowChanged(IntPtr window) {
        if(useRawInput) return;
        if(supportsMouse) RegisterMouseToFocusedWindow();
        if(supportsKeyboard) RegisterKeyboardToFocusedWindow();
    }

    /// <summary>
    /// Returns zero for every message. After Dispose, and before InitializeRawInput sets
    /// rawInputCallback, messages are not forwarded.
    /// </summary>
    private IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) {
        if(isDisposed) return IntPtr.Zero;
        if(rawInputCallback != null) {
            rawInputCallback(hWnd, msg, wParam, lParam);
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Runs the action inline on the calling thread; the synchronous flag has no effect.
    /// </summary>
    private void Execute(Action action, bool synchronous) {
        if(action == null) return;
        action();
    }

    /// <summary>
    /// Only Raw Input joysticks receive reports here. Reports from unknown handles are dropped, and
    /// exceptions are swallowed so one bad report cannot stop input handling.
    /// </summary>
    private void OnHidInput(RawHidInput input) {
        try {
            IJoystickDevice joystick = GetAssociatedHIDJoystick(JoystickSourceType.RawInput, input.DeviceHandle);
            if(joystick == null) return;
            joystick.UpdateValue(input.Data, input.ReportSize, input.ReportCount, input.DataSize, 0d);
        } catch {
        }
    }

    /// <summary>
    /// Each event is queued and processed at once, so the queue is drained per event, not per
    /// frame.
    /// </summary>
    private void OnMouseInput(RawMouseInput input) {
        mouseInputQueueProcessor.Enqueue(ref input);
        ProcessMouseEvents(mouseInputQueueProcessor);
    }

    /// <summary>
    /// Exceptions from the unified mouse are swallowed.
    /// </summary>
    private void ProcessMouseEvents(MouseEventQueue queue) {
        try {
            unifiedMouse.ProcessRawMouse(queue);
        } catch(Exception) {
        }
    }

    private void OnKeyboardInput(RawKeyboardInput input) {
        keyboardInputQueueProcessor.Enqueue(ref input);
        ProcessKeyboardEvents(keyboardInputQueueProcessor);
    }

    /// <summary>
    /// Exceptions from the unified keyboard are swallowed.
    /// </summary>
    private void ProcessKeyboardEvents(KeyboardEventQueue queue) {
        try {
            unifiedKeyboard.ProcessRawKey(queue);
        } catch {
        }
    }

    // Static
    private static UsagePair[] usagePages = new UsagePair[] {
        new UsagePair(1, 4), // joystick
        new UsagePair(1, 5), // gamepad
        new UsagePair(1, 8), // multi-axis controller
        new UsagePair(0xC, 1) // consumer control
    };

    /// <summary>
    /// One usage-page/usage pair in the table that IsMatchingUsagePage scans.
    /// </summary>
    private class UsagePair {
        public ushort usagePage;
        public ushort usage;
        public UsagePair(ushort usagePage, ushort usage) {
            this.usagePage = usagePage;
            this.usage = usage;
        }
    }

    #region IDisposable Support

    /// <summary>
    /// SuppressFinalize stops the finalizer from running cleanup a second time.
    /// </summary>
    public void Dispose() {
        DisposeManagedResources(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Guarded by isDisposed, so repeated calls do nothing. Joysticks are unacquired and disposed
    /// only when disposing is true. The flag is set at the very end, so WndProc can still forward
    /// messages while teardown runs.
    /// </summary>
    protected virtual void DisposeManagedResources(bool disposing) {
        if(isDisposed) return; // already disposed

        RemoveInputSettings();
        ReInput.ApplicationIsFullScreenChangedEvent -= OnApplicationIsFullScreenChanged;

        lock(_DeviceConnectDisconnectSync) {
            if(disposing && joysticks != null) {
                for(int i = 0; i < joysticks.Count; i++) {
                    if(joysticks[i] == null) continue;
                    ((IRawInputDevice)joysticks[i]).Unacquire();
                    joysticks[i].Dispose();
                }
            }

            // Runs inside the lock after the joysticks are released, and before the message window
            // that the registrations target is disposed.
            UnregisterAllDevices();

            if(messageWindow != null) {
                messageWindow.Dispose();
                messageWindow = null;
            }
            if(supportsMouse && unifiedMouse != null) {
                unifiedMouse.Dispose();
            }
            if(supportsKeyboard && unifiedKeyboard != null) {
                unifiedKeyboard.Dispose();
            }
            // The hook shuts down after the window is gone and all registrations are released.
            RawInputHook.Shutdown();
        }

        if(rawDeviceList != null) rawDeviceList.Dispose();

        isDisposed = true;
    }

    #endregion IDisposable Support
}
