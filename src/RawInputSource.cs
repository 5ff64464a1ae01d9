/*
 * Connects Windows Raw Input and HID devices to the input system. It creates a hidden message
 * window and registers joystick, gamepad, multi-axis, consumer-control, mouse and keyboard usages
 * to it, then routes reports arriving through RawInputApi events to joystick objects or to the
 * mouse and keyboard sources. Joysticks are found by GetDevices, which first enumerates Raw Input
 * HID devices and then, unless XInput is used, HID devices that Raw Input did not cover.
 * RefreshJoysticks builds a pending list under _concurrentLock, and ApplyPendingJoysticks swaps it
 * into the live list, sorting, renumbering and disposing joysticks on the way. Update watches the
 * window handle and keeps mouse and keyboard registrations pointed at this source, or in the
 * editor hands them back while the editor window lacks focus. HidDevice wraps one Raw Input handle
 * and reads its capabilities once when it is built.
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
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;
using UnityEngine;
using GUIText = Rewired.Internal.GUIText;
using Logger = Rewired.Logger;

internal partial class RawInputSource : IDisposable, IInputSource {

    /// <summary>
    /// Seconds RefreshJoysticks sleeps before enumerating when HID is initialized; 0.25 * 1000
    /// gives a 250 ms Thread.Sleep on the calling thread while the lock is held.
    /// </summary>
    private const float deviceRefreshDelay = 0.25f;
    /// <summary>
    /// Minimum gap in seconds of ReInput.realTime between two CheckRegistrationTargets runs, so
    /// player-side registration checks happen at most once per second.
    /// </summary>
    private const float registrationCheckInterval = 1f;

    /// <summary>
    /// Live joystick list read by UpdateDevices, UpdateFinished, FindJoystick and Dispose2.
    /// UpdateControllersList clears and refills this same list object, so the read-only joysticks
    /// view stays valid across swaps.
    /// </summary>
    private List<IJoystickOutput> _controllers;
    // Joysticks found by a refresh, swapped into _controllers by ApplyPendingJoysticks
    private List<IJoystickOutput> _tempControllersFinished;
    /// <summary>
    /// Read-only view over _controllers built once in the constructor. GetJoysticks returns it
    /// through an `as` cast, so a T whose IList&lt;T&gt; the collection does not implement yields
    /// null.
    /// </summary>
    private ReadOnlyCollection<IJoystickOutput> joysticks;
    private MouseInputSource mouse;
    private KeyboardInputSource keyboard;
    private ConfigVars configVars;
    private UpdateLoopSetting joystickUpdateLoop;
    private readonly bool isEditor;
    private readonly bool handleJoysticks;
    /// <summary>
    /// handleMouse and handleKeyboard are set only from whether the constructor received a non-null
    /// mouse or keyboard source.
    /// </summary>
    private readonly bool handleMouse;
    private readonly bool handleKeyboard;
    private readonly bool useCustomDrivers;
    /// <summary>
    /// True once this source holds the mouse registration; turning it on calls
    /// OnApplicationPause(true) on the mouse source, and releasing turns it off with
    /// OnApplicationPause(false). _keyboardHooked follows the same rule for the keyboard.
    /// </summary>
    private bool _mouseHooked;
    private bool _keyboardHooked;
    /// <summary>
    /// Set by SystemDeviceConnected and SystemDeviceDisconnected when joysticks are handled, and
    /// cleared at the end of each ApplyPendingJoysticks.
    /// </summary>
    private bool forceRefreshJoysticks;
    /// <summary>
    /// Raised by the device-changed and input-reset events; read and optionally cleared through
    /// ConsumeInputReset.
    /// </summary>
    private bool inputResetRequested;
    /// <summary>
    /// Baseline for HasDeviceListChanged. GetDevices also overwrites it with
    /// DeviceInfoFactory.GetDeviceCount(), so each enumeration resets the baseline.
    /// </summary>
    private int _lastDeviceCount;
    /// <summary>
    /// When this equals default(DefaultKind), the message-window path runs: the window is created,
    /// devices are registered to it and MessageHook is used. Other values skip the window setup and
    /// most register and unregister calls, though the hooked flags are still kept.
    /// </summary>
    private readonly DefaultKind messagingMode;
    /// <summary>
    /// Room for 100 RawInputDevice structs, allocated in SetupMessageHandling only when mouse or
    /// keyboard is handled. TryGetRawInputSize fills it with the system's current registrations;
    /// while it is null, the helpers report a count of 0 and no target.
    /// </summary>
    private DeviceStructBuffer registeredDevices;
    /// <summary>
    /// Editor only: the foreign window last found holding the mouse registration. UnregisterMouse
    /// hands the mouse back to it, and UpdateEditorRegistration falls back to it when no foreign
    /// target is found now. keyboardTargetHwnd plays the same role for the keyboard.
    /// </summary>
    private IntPtr mouseTargetHwnd;
    private IntPtr keyboardTargetHwnd;
    /// <summary>
    /// Polled on each Update through valueChangedWatchers; a change in NativeMouse.GetWindowHandle
    /// fires OnWindowHandleChanged, which re-registers mouse and keyboard outside the editor.
    /// </summary>
    private ValueWatcher<IntPtr> windowHandle;
    private ValueWatcher[] valueChangedWatchers;
    private double lastPoll;
    /// <summary>
    /// Hidden window that receives every registration made by this source. TryGetRegisteredTarget
    /// ignores registrations pointing at it, so only other windows count as foreign targets.
    /// </summary>
    private NativeWindow messageWindow;
    /// <summary>
    /// Taken from MessageHook as the last step of SetupMessageHandling; MessageWindow_WndProc
    /// forwards each message to it only once it is set.
    /// </summary>
    private WndProcHandler wndProcHandler;
    /// <summary>
    /// Static, so every construction overwrites the struct shared by all instances.
    /// GetDeviceListCount passes it by ref together with _deviceList.
    /// </summary>
    private static RawInputInterop.RawInputDeviceInfo _regDeviceList;
    private RawInputInterop.RawInputDeviceInfoFactory _deviceInfoFactory;
    /// <summary>
    /// Native buffer sized to the factory's cbSize, whose first field is written with that same
    /// size before any use.
    /// </summary>
    private NativeBuffer _deviceList;
    /// <summary>
    /// Cache for DebugLog; once it is non-null, no further scene search happens.
    /// </summary>
    private static GUIText _debugText;
    /// <summary>
    /// Usage page and usage pairs accepted by IsSupportedUsage. In the HID usage tables, page 1 is
    /// Generic Desktop, where 4, 5 and 8 are joystick, gamepad and multi-axis controller, and page
    /// 12 usage 1 is consumer control, the same four usages RegisterHidDevices registers.
    /// </summary>
    private static UsagePair[] supportedUsages = new UsagePair[] {
        new UsagePair(1, 4),
        new UsagePair(1, 5),
        new UsagePair(1, 8),
        new UsagePair(12, 1)
    };
    /// <summary>
    /// Set as the last step of Dispose2; it makes repeated Dispose2 calls return at once and makes
    /// MessageWindow_WndProc stop forwarding messages.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Held by RefreshJoysticks, ApplyPendingJoysticks and Dispose2, so a refresh result is never
    /// swapped in or torn down while one of the others is running.
    /// </summary>
    private readonly object _concurrentLock = new object();
    /// <summary>
    /// -1 means idle. SetupMessageHandling sets it to 1 in the editor. The first Update lowers it
    /// to 0, and the second resolves mouse and keyboard targets and sets it back to -1. While it is
    /// 0 or more, UpdateEditorRegistration is skipped.
    /// </summary>
    private int editorRefreshCounter = -1;
    /// <summary>
    /// One shared instance each for mouse and keyboard events, reloaded for every report, so a
    /// processor that keeps a reference sees it overwritten by the next report.
    /// </summary>
    private readonly MouseEventData mouseEvent = new MouseEventData();
    private readonly RawKeyboardEvent keyboardEvent = new RawKeyboardEvent();

    /// <summary>
    /// Looks up a scene object named "DebugScreenLog" and caches its GUIText, or creates the object
    /// with a lower-left anchored text offset 1200 pixels right. If a found object lacks the
    /// component, the cache stays null and the next call searches again.
    /// </summary>
    public static GUIText DebugLog {
        get {
            if(_debugText != null) return _debugText;
            GameObject gameObject = GameObject.Find("DebugScreenLog");
            if(gameObject != null) {
                _debugText = gameObject.GetComponent<GUIText>();
            } else {
                gameObject = new GameObject("DebugScreenLog");
                gameObject.transform.position = Vector3.zero;
                _debugText = gameObject.AddComponent<GUIText>();
                _debugText.anchor = TextAnchor.LowerLeft;
                _debugText.alignment = TextAlignment.Left;
                _debugText.pixelOffset = new Vector2(1200f, 0f);
            }
            return _debugText;
        }
    }

    #region Constructors

    /// <summary>
    /// The order matters. Watcher and fields come first, then the device-info struct and buffer,
    /// then the message window and registrations, then the initial joystick list, and finally the
    /// event subscriptions. Any exception disposes whatever was built and is rethrown.
    /// </summary>
    public RawInputSource(ConfigVars configVars, bool handleJoysticks, bool useCustomDrivers, MouseInputSource unifiedMouse, KeyboardInputSource unifiedKeyboard) {
        try {
            this.configVars = configVars;
            this.joystickUpdateLoop = configVars.updateLoop;
            // The watcher starts from the current window handle and re-reads it through the same
            // getter on each Update.
            this.windowHandle = new ValueWatcher<IntPtr>(NativeMouse.GetWindowHandle(), NativeMouse.GetWindowHandle, true);
            this.windowHandle.ChangedEvent += OnWindowHandleChanged;
            this.valueChangedWatchers = new ValueWatcher[] { this.windowHandle };

            this.handleJoysticks = handleJoysticks;
            this.useCustomDrivers = useCustomDrivers;
            this.mouse = unifiedMouse;
            this.keyboard = unifiedKeyboard;

            this.handleMouse = unifiedMouse != null;
            this.handleKeyboard = unifiedKeyboard != null;

            this.isEditor = ReInput.isEditor;

            this._controllers = new List<IJoystickOutput>();
            this.joysticks = new ReadOnlyCollection<IJoystickOutput>(_controllers);
            this._tempControllersFinished = new List<IJoystickOutput>();

            // cbSize is the marshaled size of the managed struct. The flags ask for XInput, raw
            // mice and HID lists but no keyboard list.
            _regDeviceList = new RawInputInterop.RawInputDeviceInfo() {
                cbSize = (uint)Marshal.SizeOf(typeof(RawInputInterop.RawInputDeviceInfo)),
                useXInput = true,
                getRawMiceList = true,
                getRawKeyboardList = false,
                getRawHIDList = true,
                hwndTarget = IntPtr.Zero
            };
            _deviceInfoFactory = RawInputInterop.RawInputDeviceInfoFactory.Create();

            // The buffer is sized to the factory's cbSize, and that size is then written into its
            // first bytes at offset 0.
            _deviceList = new NativeBuffer((int)_deviceInfoFactory.cbSize);
            _deviceList.Write(_deviceInfoFactory.cbSize, 0);

            // The message window must exist before SetupMessageHandling, because every
            // registration it makes targets messageWindow.WindowHandle.
            if(messagingMode == default(DefaultKind)) {
                // Set up the message window
                CreateMessageWindow(new NativeWindow.WndProcDelegate(MessageWindow_WndProc));
                SetupMessageHandling();
            }

            if(handleJoysticks) {
                try {
                    // GetDevices(true) asks RawInputApi to refresh the system list.
                    // UpdateControllersList then sorts and numbers the result into the still-empty
                    // _controllers, so nothing is disposed here.
                    PrepareDevices();
                    // Create joysticks based on the device list
                    UpdateControllersList(ref _controllers, GetDevices(true));
                } catch(Exception e) {
                    // Check for sandbox error
                    if(e.Data != null && e.Data.Contains(1)) {
                        // The sandbox hint comes from exception Data entry 1 holding the string
                        // "sandbox". It only adds a warning; the exception is rethrown either way
                        // and the outer catch disposes.
                        string data = e.Data[1] as string;
                        if(data == "sandbox") {
                            Logger.LogWarning("Detected possible sandbox. Raw Input does not work correctly in a sandbox with default security settings.");
                        }
                    }
                    throw;
                }
            }

            // Handlers are attached last, after registration and the initial joystick list. Which
            // RawInputApi events get attached depends on the handle flags, and
            // UnsubscribeFromEvents mirrors the same choice.
            SubscribeToEvents();

            // Subscribe to events
            ReInput.ApplicationIsFullScreenChangedEvent += OnApplicationIsFullScreenChangedEvent;
        } catch(Exception ex) {
            // Dispose runs on a partly built instance, unregistering devices and destroying the
            // message window if they were created, before the exception propagates.
            Dispose();
            throw ex;
        }
    }

    #endregion

    #region Public Methods

    public void PrepareDevices() {
    }

    /// <summary>
    /// Swaps the pending list into _controllers under the lock, then clears it. If no refresh has
    /// filled the pending list since the last apply, an empty list is passed, and
    /// UpdateControllersList disposes and clears every live joystick. The keyboard is re-registered
    /// on every call.
    /// </summary>
    public void ApplyPendingJoysticks() {
        if(handleJoysticks) {
            lock(_concurrentLock) {
                UpdateControllersList(ref _controllers, _tempControllersFinished);
                _tempControllersFinished.Clear();
            }
        }
        if(handleKeyboard) RegisterKeyboard();
        forceRefreshJoysticks = false;
    }

    /// <summary>
    /// Replaces the pending list with a fresh enumeration that does not refresh the system list.
    /// The lock is held through the sleep and enumeration, so ApplyPendingJoysticks and Dispose2
    /// wait for both. Joysticks reused from _controllers are renumbered during this enumeration. It
    /// always returns true.
    /// </summary>
    public bool RefreshJoysticks() {
        lock(_concurrentLock) {
            if(IsHidInitialized()) {
                Thread.Sleep((int)(deviceRefreshDelay * 1000f)); // give newly connected devices time to initialize
            }
            _tempControllersFinished = GetDevices(false);
        }
        return true;
    }

    /// <summary>
    /// Reports each change in the device count once. For example, with a stored count of 3 and a
    /// current count of 4, it stores 4 and returns true, and the next call with 4 returns false. A
    /// failed count query yields 0, which counts as a change from any non-zero baseline.
    /// </summary>
    public bool HasDeviceListChanged() {
        int count = GetDeviceListCount();
        if(count == _lastDeviceCount) return false;
        _lastDeviceCount = count;
        return true;
    }

    /// <summary>
    /// Any exception from the factory is swallowed and reported as not initialized, which also
    /// skips the refresh delay.
    /// </summary>
    public bool IsHidInitialized() {
        try {
            return DeviceInfoFactory.IsHidInitialized();
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Returns the pending reset flag; passing true clears it, so only that caller sees it.
    /// </summary>
    public bool ConsumeInputReset(bool reset) {
        bool value = inputResetRequested;
        if(reset) inputResetRequested = false;
        return value;
    }

    /// <summary>
    /// The accessors are empty, so handlers added here are dropped and never invoked.
    /// </summary>
    public event Action ConnectionChanged { add { } remove { } }

    public void SystemDeviceDisconnected() {
        if(handleJoysticks) forceRefreshJoysticks = true;
    }

    public void SystemDeviceConnected() {
        if(handleJoysticks) forceRefreshJoysticks = true;
    }

    /// <summary>
    /// Watchers run first, so a window-handle change re-registers before the other checks. A
    /// pending editor retarget comes next. The editor then follows focus, while the player runs the
    /// throttled registration check.
    /// </summary>
    public void Update() {
        for(int i = 0; i < valueChangedWatchers.Length; i++) {
            valueChangedWatchers[i].Update();
        }

        if(editorRefreshCounter >= 0) UpdateEditorTargets();

        if(isEditor) {
            if(editorRefreshCounter < 0 && (handleKeyboard || handleMouse)) UpdateEditorRegistration();
        } else if(handleKeyboard || handleMouse) {
            CheckRegistrationTargets();
        }
    }

    /// <summary>
    /// The count is read once before the loop, and null slots are skipped.
    /// </summary>
    public void UpdateDevices(UpdateLoopType updateLoop) {
        if(!handleJoysticks) return;
        int cnt = _controllers.Count;
        for(int i = 0; i < cnt; i++) {
            IJoystickInput joystick = _controllers[i];
            if(joystick == null) continue;
            joystick.Update(updateLoop);
        }
    }

    public void UpdateFinished() {
        if(!handleJoysticks) return;
        int cnt = _controllers.Count;
        for (int i = 0; i < cnt; i++) {
            IJoystickInput joystick = _controllers[i];
            if(joystick == null) continue;
            joystick.UpdateFinished();
        }
    }

    public IList<T> GetJoysticks<T>() where T : class {
        return joysticks as IList<T>; 
    }

    #endregion

    #region Joysticks

    /// <summary>
    /// Returns an empty list when joysticks are not handled. Otherwise it re-registers the HID
    /// usages, then runs two passes that share foundDevicePaths and a running joystickIndex. A
    /// failure in one device is logged and that device skipped, so enumeration continues. The
    /// indexes given here are replaced later when UpdateControllersList sorts the list.
    /// </summary>
    List<IJoystickOutput> GetDevices(bool refreshSystemDeviceList) {
        if(!handleJoysticks) return new List<IJoystickOutput>();
        RegisterHidDevices();

        List<RawDeviceListItem> deviceList = null;
        List<IJoystickOutput> controllers = new List<IJoystickOutput>();

        _lastDeviceCount = GetDeviceCount();
        deviceList = RawInputApi.GetDeviceList(refreshSystemDeviceList);
        // A null device list from RawInputApi is treated as empty, so only the HID pass can add
        // joysticks.
        if(deviceList == null) deviceList = new List<RawDeviceListItem>();

        IList<DeviceInfoFactory.HidDeviceEntry> hidDevices;
        try {
            hidDevices = DeviceInfoFactory.GetHidDeviceList();
        } catch(Exception e) {
            hidDevices = new List<DeviceInfoFactory.HidDeviceEntry>();
            // A failed HID query is logged and treated as an empty HID list rather than aborting
            // enumeration.
            Logger.LogError("Exception getting HID device list.\n" + e);
        }

        List<string> foundDevicePaths = new List<string>();
        int joystickIndex = 0;

        // Raw Input HID devices
        for(int i = 0; i < deviceList.Count; i++) {
            IJoystickOutput newController = null;
            try {
                RawDeviceListItem device = deviceList[i];
                if(device == null || device.Type != RawDeviceType.Hid) continue;
                RawHidDeviceListItem hidDevice = device as RawHidDeviceListItem;
                if(hidDevice == null) continue;
                newController = CreateRawInputJoystick(device.Handle, hidDevice, hidDevices, foundDevicePaths, joystickIndex);
                if(newController == null) continue;
                controllers.Add(newController);
                joystickIndex++;
            } catch(Exception e) {
                Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional.\n" + e.Message);
            }
        }

        // With XInput enabled, the HID-only pass is skipped entirely, so devices needing HID
        // access are not added.
        if(configVars.useXInput) return controllers;

        // HID devices that were not found through Raw Input
        for(int i = 0; i < hidDevices.Count; i++) {
            IJoystickOutput newController = null;
            try {
                // Skips HID entries whose path matches, ignoring case, a path recorded in the Raw
                // Input pass; Find returns null when nothing matches.
                if(!string.IsNullOrEmpty(foundDevicePaths.Find(p => p.Equals(hidDevices[i].DevicePath, StringComparison.OrdinalIgnoreCase)))) {
                    continue; // device already exists
                }
                // That overload returns a joystick only for joysticks and gamepads that require
                // HID access, so this pass adds nothing else.
                newController = CreateHidJoystick(hidDevices[i], joystickIndex);
                if(newController == null) continue;
                controllers.Add(newController);
                joystickIndex++;
            } catch(Exception e) {
                Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional." + e.Message);
            }
        }
        return controllers;
    }

    // Called from lock()
    static void UpdateControllersList(ref List<IJoystickOutput> a, List<IJoystickOutput> b) {
        // Null lists are treated as empty. An empty new list disposes and clears every old
        // joystick.
        if(a == null) a = new List<IJoystickOutput>();
        if(b == null) b = new List<IJoystickOutput>();

        if(b.Count == 0) {
            a.ForEach(x => x.Dispose());
            a.Clear();
            return;
        }

        int newCount = b.Count;
        int oldCount = a.Count;
        // The sorted copy puts simulated devices first, then orders by hub id, then by port id.
        // For example, a simulated device, one on hub 1 port 3 and one on hub 2 port 1 get ids 0,
        // 1 and 2.
        IJoystickOutput[] sbv = b.ToArray();
        if(sbv.Length > 0) {
            Array.Sort(sbv, CompareJoysticks);
        }

        // Dispose joysticks that are no longer present
        for(int i = 0; i < oldCount; i++) {
            IJoystickOutput joystick = a[i];
            // An old joystick survives when the new list holds one with the same DeviceId, as
            // happens when CreateHidJoystick returned the existing object; all others are
            // disposed.
            if(joystick == null || Array.Find(sbv, o => ((IJoystickInput)o).DeviceId == ((IJoystickInput)joystick).DeviceId) != null) continue;
            joystick.Dispose();
        }

        a.Clear();
        // Ids follow positions in the sorted array, so the live list ends up numbered 0 to n-1 in
        // sort order.
        for(int i = 0; i < newCount; i++) {
            if(sbv[i] == null) continue;
            sbv[i].SetJoystickId(i);
            a.Add(sbv[i]);
        }
    }

    /// <summary>
    /// Rejects unsupported usages and empty normalized paths. The path is recorded before creation
    /// so the HID pass skips it, even when CreateJoystick later returns null. Matches a HID entry
    /// by normalized path and otherwise wraps the Raw Input handle in a HidDevice.
    /// </summary>
    IJoystickOutput CreateRawInputJoystick(IntPtr deviceHandle, RawHidDeviceListItem device, IList<DeviceInfoFactory.HidDeviceEntry> hidDevices, List<string> foundDevicePaths, int joystickIndex) {
        ushort usagePage = (ushort)device.UsagePage;
        ushort usage = (ushort)device.Usage;
        string devicePath = device.DevicePath;
        if(!IsSupportedUsage(usagePage, usage)) return null;

        string normalizedPath = DeviceNameNormalizer.Normalize(devicePath);
        if(string.IsNullOrEmpty(normalizedPath)) return null;
        foundDevicePaths.Add(normalizedPath);

        DeviceHandle hd = DeviceInfoFactory.FindByDevicePath(hidDevices, normalizedPath, StringComparison.OrdinalIgnoreCase);
        if(hd == null) hd = HidDevice.Create(deviceHandle, devicePath);

        // Joysticks and gamepads that must be read through HID are left for the HID pass
        if(usagePage == 1) {
            if(usage == 4 || usage == 5) {
                string name = hd.ReadProductName();
                string bluetoothName = hd.BluetoothDeviceName;
                Guid productGuid = MiscTools.CreateHIDProductGuid(hd.Attributes.VendorId, hd.Attributes.ProductId);
                if(DeviceStatusFormatter.RequiresHidAccess(productGuid, name, bluetoothName)) {
                    foundDevicePaths.RemoveAt(foundDevicePaths.Count - 1);
                    return null;
                }
            }
        }
        // Raw Input joysticks get Priority.Low together with the Raw Input handle, which is
        // exactly what OnHidInput uses to find them.
        return CreateJoystick(Priority.Low, hd, deviceHandle, usagePage, usage, joystickIndex);
    }

    /// <summary>
    /// Builds a joystick from a HID entry only when it is a joystick or gamepad that requires HID
    /// access; every other entry returns null. The result has Priority.High and a zero system
    /// handle, so the Priority.Low lookup in OnHidInput never returns it.
    /// </summary>
    IJoystickOutput CreateHidJoystick(DeviceInfoFactory.HidDeviceEntry entry, int joystickIndex) {
        DeviceInfo info = DeviceInfoFactory.CreateDeviceInfo(entry);
        if(info == null) return null;

        ushort usagePage = (ushort)info.Capabilities.UsagePage;
        ushort usage = (ushort)info.Capabilities.Usage;
        if(!IsSupportedUsage(usagePage, usage)) return null;

        bool requiresHid = false;
        if(usagePage == 1) {
            if(usage == 4 || usage == 5) {
                requiresHid = DeviceStatusFormatter.RequiresHidAccess(MiscTools.CreateHIDProductGuid(info.Attributes.VendorId, info.Attributes.ProductId), info.ReadProductName(), info.BluetoothDeviceName);
            }
        }
        if(!requiresHid) return null;

        return CreateJoystick(Priority.High, info, IntPtr.Zero, usagePage, usage, joystickIndex);
    }

    IJoystickOutput CreateJoystick(Priority priority, DeviceHandle device, IntPtr systemHandle, ushort usagePage, ushort usage, int joystickIndex) {
        // A custom driver is required for any usage page other than 1, or for a page-1 usage that
        // the classifier does not accept as a joystick usage.
        bool requireCustomDriver = usagePage != 1 || !CharClassifier.AsciiClassifier.IsJoystickUsage(usage);

        // XInput devices are handled elsewhere
        if(configVars.useXInput && usagePage == 1) {
            if(usage == 4 || usage == 5) {
                string name = device.ReadProductName();
                string bluetoothName = device.BluetoothDeviceName;
                Guid productGuid = MiscTools.CreateHIDProductGuid(device.Attributes.VendorId, device.Attributes.ProductId);
                bool isXInput = StringMatcher.IsXInputDevice(device.DevicePath, name, bluetoothName, productGuid);
                if(isXInput) return null;
            }
        }

        IJoystickOutput joystick = CreateHidJoystick(priority, systemHandle, joystickIndex, device, _controllers, requireCustomDriver);
        // A joystick without inputs is disposed and dropped, even when it is an existing object
        // that was just reused.
        if(joystick == null || !joystick.HasInputs) {
            if(joystick != null) joystick.Dispose();
            return null;
        }
        return joystick;
    }

    /// <summary>
    /// Linear match against supportedUsages; for example (1, 5) returns true and (1, 2) returns
    /// false.
    /// </summary>
    bool IsSupportedUsage(ushort usagePage, ushort usage) {
        for(int i = 0; i < supportedUsages.Length; i++) {
            if(supportedUsages[i].UsagePage == usagePage && supportedUsages[i].Usage == usage) return true;
        }
        return false;
    }

    /// <summary>
    /// Count used as the GetDevices baseline; any exception returns 0.
    /// </summary>
    int GetDeviceCount() {
        try {
            int count = DeviceInfoFactory.GetDeviceCount();
            return count;
        } catch {
            return 0;
        }
    }

    /// <summary>
    /// Count used by HasDeviceListChanged, queried through the shared struct and buffer; any
    /// exception returns 0.
    /// </summary>
    int GetDeviceListCount() {
        try {
            int count = DeviceInfoFactory.GetDeviceCount(ref _regDeviceList, _deviceList);
            return count;
        } catch(Exception) {
            return 0;
        }
    }

    /// <summary>
    /// Returns null when a custom driver is required but custom drivers are off. With custom
    /// drivers on, it first reuses an existing HidJoystick with a driver and the same InstanceId,
    /// then looks up a driver by vendor and product id, where a negative id means none. Otherwise
    /// it falls back to reusing or creating a RawInputJoystick. A reused joystick is renumbered at
    /// once, while it is still in the live list.
    /// </summary>
    IJoystickOutput CreateHidJoystick(Priority priority, IntPtr systemHandle, int joystickIndex, DeviceHandle device, List<IJoystickOutput> existingJoysticks, bool requireCustomDriver) {
        if(requireCustomDriver && !useCustomDrivers) return null;

        try {
            if(useCustomDrivers) {
                if(existingJoysticks != null) {
                    for(int i = 0; i < existingJoysticks.Count; i++) {
                        HidJoystick joystick = existingJoysticks[i] as HidJoystick;
                        if(joystick != null && joystick.Driver != null && device.InstanceId == joystick.Device.InstanceId) {
                            joystick.SetJoystickId(joystickIndex);
                            return joystick;
                        }
                    }
                }
                int driverId = HIDDeviceDriver.FindDriverId(device.Attributes.VendorId, device.Attributes.ProductId);
                if(driverId >= 0) {
                    // The handler and the driver's write callbacks all go through
                    // device.WriteOutputReportRaw. The numeric init arguments are passed as given.
                    HidOutputReportHandler outputReportHandler = new HidOutputReportHandler(device.WriteOutputReportRaw);
                    HIDDeviceDriver driver = HIDDeviceDriver.GetDriver(driverId, new HIDDeviceDriver.InitArgs(
                        joystickUpdateLoop,
                        device.IsBluetooth ? DeviceConnectionType.Bluetooth : DeviceConnectionType.Wired,
                        65535,
                        -65535,
                        -1,
                        4500,
                        (int)device.Capabilities.InputReportByteLength,
                        (int)device.Capabilities.OutputReportByteLength,
                        new Func<OutputReport, bool>(device.WriteOutputReportRaw),
                        new Action<OutputReport>(outputReportHandler.WriteReport)));
                    if(driver != null) {
                        return new HidJoystick(joystickIndex, priority, systemHandle, device, driver, outputReportHandler);
                    }
                }
                // No driver was found, or it could not be built, for a device that needs one, so
                // no joystick is made.
                if(requireCustomDriver) return null;
            }
        } catch {
            // An exception anywhere in the custom-driver path falls through to the plain
            // RawInputJoystick path below, even for devices that required a driver.
            Logger.LogWarning("Exception creating custom driver joystick. Will fall back to normal HID joystick.");
        }

        try {
            if(existingJoysticks != null) {
                for(int i = 0; i < existingJoysticks.Count; i++) {
                    RawInputJoystick joystick = existingJoysticks[i] as RawInputJoystick;
                    if(joystick != null && device.InstanceId == joystick.Device.InstanceId) {
                        joystick.SetJoystickId(joystickIndex);
                        return joystick;
                    }
                }
            }
            // Any exception while reusing or creating the fallback joystick returns null, and the
            // caller then skips the device.
            return new RawInputJoystick(joystickIndex, priority, systemHandle, device);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Returns the first live joystick whose source type and source handle both match, or null.
    /// </summary>
    IJoystickOutput FindJoystick(Priority priority, IntPtr systemHandle) {
        if(_controllers == null) return null;
        for(int i = 0; i < _controllers.Count; i++) {
            IJoystickOutput joystick = _controllers[i];
            if(joystick.JoystickSourceType == priority && joystick.JoystickSourceHandle == systemHandle) return joystick;
        }
        return null;
    }

    /// <summary>
    /// Sort order used by UpdateControllersList: simulated before real, then ascending hub id, then
    /// ascending port id. Equal keys return 0, so Array.Sort may order them either way.
    /// </summary>
    static int CompareJoysticks(IJoystickOutput a, IJoystickOutput b) {
        if(!((IJoystickInput)a).Device.IsSimulated && ((IJoystickInput)b).Device.IsSimulated) return 1;
        if(((IJoystickInput)a).Device.IsSimulated && !((IJoystickInput)b).Device.IsSimulated) return -1;
        int aHub = ((IJoystickInput)a).Device.HubId;
        int bHub = ((IJoystickInput)b).Device.HubId;
        if(aHub < bHub) return -1;
        if(aHub > bHub) return 1;
        int aPort = ((IJoystickInput)a).Device.PortId;
        int bPort = ((IJoystickInput)b).Device.PortId;
        if(aPort < bPort) return -1;
        if(aPort > bPort) return 1;
        return 0;
    }

    #endregion

    #region Device Registration

    /// <summary>
    /// Registers the four HID usages to the message window, with the Hidden and Focusable flags.
    /// The first failing call skips the rest and logs once. Execute runs the action synchronously,
    /// so failed is already set when it is checked.
    /// </summary>
    void RegisterHidDevices() {
        if(messagingMode != default(DefaultKind)) return;
        bool failed = false;
        Execute(() => {
            try {
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Joystick, CursorFlags.Hidden | CursorFlags.Focusable, messageWindow.WindowHandle);
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Gamepad, CursorFlags.Hidden | CursorFlags.Focusable, messageWindow.WindowHandle);
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.MultiAxisController, CursorFlags.Hidden | CursorFlags.Focusable, messageWindow.WindowHandle);
                RawInputApi.RegisterDevice(HidUsagePage.Consumer, HidUsage.ConsumerControl, CursorFlags.Hidden | CursorFlags.Focusable, messageWindow.WindowHandle);
            } catch {
                failed = true;
            }
        }, true);
        if(failed) Logger.LogError("Failed to register HID devices.", true);
    }

    /// <summary>
    /// Mirrors RegisterHidDevices by removing the same four usages. The first failure stops the
    /// rest and logs once.
    /// </summary>
    void UnregisterHidDevices() {
        if(messagingMode != default(DefaultKind)) return;
        bool failed = false;
        Execute(() => {
            try {
                RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Joystick);
                RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Gamepad);
                RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.MultiAxisController);
                RawInputApi.UnregisterDevice(HidUsagePage.Consumer, HidUsage.ConsumerControl);
            } catch {
                failed = true;
            }
        }, true);
        if(failed) Logger.LogError("Failed to unregister HID devices.", true);
    }

    // Takes mouse and keyboard back while the editor window has focus and releases them otherwise
    void UpdateEditorRegistration() {
        // While focused in default mode, a device is retargeted when it is not hooked or when
        // another window holds it; a zero target falls back to the remembered one. For example, if
        // the mouse is hooked and a foreign window W holds it, RetargetMouse(W) takes it back and
        // points MessageHook at W. Without focus, hooked devices are released.
        if(ReInput.isAllowedEditorWindowFocused) {
            if(messagingMode == default(DefaultKind)) {
                uint count;
                TryGetRawInputSize(registeredDevices, out count);
                if(handleMouse) {
                    IntPtr mouseTarget;
                    bool notFound = !TryGetRegisteredTarget(ControllerType.Mouse, registeredDevices, count, out mouseTarget);
                    if(!_mouseHooked || !notFound) {
                        if(mouseTarget == IntPtr.Zero) mouseTarget = mouseTargetHwnd;
                        RetargetMouse(mouseTarget);
                    }
                }
                if(handleKeyboard) {
                    IntPtr keyboardTarget;
                    bool notFound = !TryGetRegisteredTarget(ControllerType.Keyboard, registeredDevices, count, out keyboardTarget);
                    if(!_keyboardHooked || !notFound) {
                        if(keyboardTarget == IntPtr.Zero) keyboardTarget = keyboardTargetHwnd;
                        RetargetKeyboard(keyboardTarget);
                    }
                }
            } else {
                if(handleMouse && !_mouseHooked) RegisterMouse();
                if(handleKeyboard && !_keyboardHooked) RegisterKeyboard();
            }
        } else {
            if(_mouseHooked) ReleaseMouse();
            if(_keyboardHooked) ReleaseKeyboard();
        }
    }

    // Re-registers mouse and keyboard if another window has taken them
    void CheckRegistrationTargets() {
        // lastPoll starts at 0, so the first check runs once realTime reaches one second.
        double now = ReInput.realTime;
        if(now < lastPoll + registrationCheckInterval) return;
        lastPoll = now;

        if(messagingMode == default(DefaultKind)) {
            uint count;
            TryGetRawInputSize(registeredDevices, out count);
            if(handleMouse) {
                IntPtr mouseTarget;
                bool notFound = !TryGetRegisteredTarget(ControllerType.Mouse, registeredDevices, count, out mouseTarget);
                // Re-registers when this source is not hooked or another window holds the
                // registration. The mouse hook target then becomes the current game window.
                if(!_mouseHooked || !notFound) {
                    ReregisterMouse();
                }
            }
            if(handleKeyboard) {
                IntPtr keyboardTarget;
                bool notFound = !TryGetRegisteredTarget(ControllerType.Keyboard, registeredDevices, count, out keyboardTarget);
                if(!_keyboardHooked || !notFound) {
                    ReregisterKeyboard();
                }
            }
        } else {
            if(handleMouse && !_mouseHooked) RegisterMouse();
            if(handleKeyboard && !_keyboardHooked) RegisterKeyboard();
        }
    }

    /// <summary>
    /// The hook is deactivated before unregistering. _mouseHooked is cleared only afterwards,
    /// because UnregisterMouse checks it. The source is always un-paused, even in other messaging
    /// modes.
    /// </summary>
    void ReleaseMouse() {
        if(messagingMode == default(DefaultKind)) {
            MessageHook.SetActive(false);
            UnregisterMouse();
        }
        _mouseHooked = false;
        mouse.OnApplicationPause(false);
    }

    /// <summary>
    /// Usually hands the mouse to another window instead of removing it. In the player that window
    /// is the game window. In the editor it is the freshly found or remembered foreign window. The
    /// registration is removed outright only when that target is zero and the mouse is hooked.
    /// </summary>
    void UnregisterMouse() {
        if(!handleMouse) return;
        if(messagingMode != default(DefaultKind)) return;

        IntPtr target;
        if(!isEditor) {
            target = NativeMouse.GetWindowHandle();
        } else {
            uint count;
            TryGetRawInputSize(registeredDevices, out count);
            IntPtr foundTarget;
            if(TryGetRegisteredTarget(ControllerType.Mouse, registeredDevices, count, out foundTarget)) {
                mouseTargetHwnd = foundTarget;
            }
            target = mouseTargetHwnd;
        }

        if(target != IntPtr.Zero) {
            // Hand the mouse back to the other window
            bool failed = false;
            try {
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse, CursorFlags.Hidden, target);
            } catch {
                failed = true;
            }
            if(failed) Logger.LogError("Failed to unregister mouse.", true);
            return;
        }

        if(_mouseHooked) {
            bool failed = false;
            Execute(() => {
                try {
                    RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse);
                } catch {
                    failed = true;
                }
            }, true);
            if(failed) Logger.LogError("Failed to unregister mouse.", true);
        }
    }

    /// <summary>
    /// Registers to the message window, then points MessageHook at the foreign target and remembers
    /// it. A zero target, or the message window itself, only registers.
    /// </summary>
    void RetargetMouse(IntPtr target) {
        if(messagingMode != default(DefaultKind)) return;
        RegisterMouse();
        if(target != IntPtr.Zero && target != messageWindow.WindowHandle) {
            mouseTargetHwnd = target;
            MessageHook.SetTarget(mouseTargetHwnd, true);
        }
    }

    /// <summary>
    /// Registers to the message window and sets the hook target to the game window handle last read
    /// by the watcher.
    /// </summary>
    void ReregisterMouse() {
        if(messagingMode != default(DefaultKind)) return;
        RegisterMouse();
        MessageHook.SetTarget(windowHandle.value, true);
    }

    /// <summary>
    /// In default mode a failed registration marks the mouse unhooked and un-paused, then returns.
    /// Other modes skip registration and just mark it hooked. OnApplicationPause(true) fires only
    /// on the first transition to hooked.
    /// </summary>
    void RegisterMouse() {
        if(messagingMode == default(DefaultKind)) {
            bool failed = false;
            Execute(() => {
                try {
                    RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse, CursorFlags.Hidden, messageWindow.WindowHandle);
                } catch {
                    failed = true;
                }
            }, true);
            if(failed) {
                Logger.LogError("Failed to register mouse.", true);
                _mouseHooked = false;
                mouse.OnApplicationPause(false);
                return;
            }
        }
        if(!_mouseHooked) {
            _mouseHooked = true;
            mouse.OnApplicationPause(true);
        }
    }

    /// <summary>
    /// Passes the buffer pointer and its capacity to the native query and returns the reported
    /// count, with 0 meaning nothing or failure. Callers ignore the result and use the count, and a
    /// count of 0 makes TryGetRegisteredTarget search nothing.
    /// </summary>
    public static bool TryGetRawInputSize(DeviceStructBuffer buffer, out uint count) {
        count = 0u;
        if(buffer == null) return false;
        uint maxDevices = (uint)buffer.MaxDevices;
        count = NativeMouse.GetRegisteredRawInputDevices((IntPtr)(NativeBuffer)buffer, ref maxDevices, (uint)buffer.StructSize);
        return count != 0u;
    }

    // Finds the window another application has registered the mouse or keyboard to
    unsafe bool TryGetRegisteredTarget(ControllerType type, DeviceStructBuffer buffer, uint count, out IntPtr target) {
        target = IntPtr.Zero;
        if(buffer == null) return false;
        // Reads count structs at StructSize stride without bounds checks, so count must not exceed
        // the buffer's capacity. Entries are filtered by HID usage, page 1 usage 2 for mouse and
        // page 1 usage 6 for keyboard; any other type matches nothing. The first entry with a
        // target that is neither zero nor the message window wins.
        for(int i = 0; i < count; i++) {
            RawInputDevice* device = (RawInputDevice*)buffer.GetPointer(i * buffer.StructSize).ToPointer();
            switch(type) {
                case ControllerType.Keyboard:
                    if(device->UsagePage != 1 || device->Usage != 6) continue;
                    break;
                case ControllerType.Mouse:
                    if(device->UsagePage != 1 || device->Usage != 2) continue;
                    break;
                default:
                    continue;
            }
            if(device->Target != IntPtr.Zero && device->Target != messageWindow.WindowHandle) {
                target = device->Target;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Unlike RetargetMouse, this only remembers the foreign window and does not change any
    /// MessageHook target.
    /// </summary>
    void RetargetKeyboard(IntPtr target) {
        if(messagingMode != default(DefaultKind)) return;
        RegisterKeyboard();
        if(target != IntPtr.Zero && target != messageWindow.WindowHandle) {
            keyboardTargetHwnd = target;
        }
    }

    void ReregisterKeyboard() {
        if(messagingMode != default(DefaultKind)) return;
        RegisterKeyboard();
    }

    /// <summary>
    /// Same rules as RegisterMouse: a failure in default mode leaves the keyboard unhooked and
    /// un-paused, and OnApplicationPause(true) fires only on the first transition to hooked.
    /// </summary>
    void RegisterKeyboard() {
        if(messagingMode == default(DefaultKind)) {
            bool failed = false;
            Execute(() => {
                try {
                    RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard, CursorFlags.Hidden, messageWindow.WindowHandle);
                } catch {
                    failed = true;
                }
            }, true);
            if(failed) {
                Logger.LogError("Failed to register keyboard.", true);
                _keyboardHooked = false;
                keyboard.OnApplicationPause(false);
                return;
            }
        }
        if(!_keyboardHooked) {
            _keyboardHooked = true;
            keyboard.OnApplicationPause(true);
        }
    }

    /// <summary>
    /// _keyboardHooked is cleared after UnregisterKeyboard, which still needs it. MessageHook is
    /// not touched for the keyboard.
    /// </summary>
    void ReleaseKeyboard() {
        if(messagingMode == default(DefaultKind)) {
            UnregisterKeyboard();
        }
        _keyboardHooked = false;
        keyboard.OnApplicationPause(false);
    }

    /// <summary>
    /// Same hand-back rules as UnregisterMouse: re-register to the game window or remembered editor
    /// window, and remove the registration only when there is no target and the keyboard is hooked.
    /// </summary>
    void UnregisterKeyboard() {
        if(!handleKeyboard) return;
        if(messagingMode != default(DefaultKind)) return;

        IntPtr target;
        if(!isEditor) {
            target = NativeMouse.GetWindowHandle();
        } else {
            uint count;
            TryGetRawInputSize(registeredDevices, out count);
            IntPtr foundTarget;
            if(TryGetRegisteredTarget(ControllerType.Keyboard, registeredDevices, count, out foundTarget)) {
                keyboardTargetHwnd = foundTarget;
            }
            target = keyboardTargetHwnd;
        }

        if(target != IntPtr.Zero) {
            // Hand the keyboard back to the other window
            bool failed = false;
            try {
                RawInputApi.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard, CursorFlags.Hidden, target);
            } catch {
                failed = true;
            }
            if(failed) Logger.LogError("Failed to unregister keyboard.", true);
            return;
        }

        if(_keyboardHooked) {
            bool failed = false;
            Execute(() => {
                try {
                    RawInputApi.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard);
                } catch {
                    failed = true;
                }
            }, true);
            if(failed) Logger.LogError("Failed to unregister keyboard.", true);
        }
    }

    /// <summary>
    /// In default mode, the mouse is released, then the HID usages, then the keyboard. Other modes
    /// release only the mouse.
    /// </summary>
    void UnregisterDevices() {
        if(messagingMode == default(DefaultKind)) {
            if(handleMouse) ReleaseMouse();
            UnregisterHidDevices();
            if(handleKeyboard) ReleaseKeyboard();
        } else {
            if(handleMouse) ReleaseMouse();
        }
    }

    #endregion

    #region Message Handling

    /// <summary>
    /// The handle flags are readonly, so UnsubscribeFromEvents detaches exactly the handlers
    /// attached here.
    /// </summary>
    void SubscribeToEvents() {
        if(handleJoysticks) RawInputApi.HidInputReceived += OnHidInput;
        if(handleMouse) RawInputApi.MouseInputReceived += OnMouseInput;
        if(handleKeyboard) RawInputApi.KeyboardInputReceived += OnKeyboardInput;
        if(handleJoysticks || handleMouse || handleKeyboard) {
            RawInputApi.DeviceChanged += OnDeviceChanged;
            RawInputApi.InputReset += OnInputReset;
        }
    }

    void UnsubscribeFromEvents() {
        if(handleJoysticks) RawInputApi.HidInputReceived -= OnHidInput;
        if(handleMouse) RawInputApi.MouseInputReceived -= OnMouseInput;
        if(handleKeyboard) RawInputApi.KeyboardInputReceived -= OnKeyboardInput;
        if(handleJoysticks || handleMouse || handleKeyboard) {
            RawInputApi.DeviceChanged -= OnDeviceChanged;
            RawInputApi.InputReset -= OnInputReset;
        }
    }

    /// <summary>
    /// A failed or zero-handle window becomes a generic exception after Execute returns, and the
    /// constructor's catch turns that into disposal.
    /// </summary>
    void CreateMessageWindow(NativeWindow.WndProcDelegate wndProc) {
        bool failed = false;
        Execute(() => {
            try {
                messageWindow = CreateNativeWindow(wndProc);
                if(messageWindow == null) throw new Exception();
            } catch {
                failed = true;
            }
        }, true);
        if(failed) throw new Exception("Error creating message window.");
    }

    /// <summary>
    /// A window whose handle comes back zero is disposed and null is returned, so callers never
    /// hold an unusable window.
    /// </summary>
    static NativeWindow CreateNativeWindow(NativeWindow.WndProcDelegate wndProc) {
        NativeWindow window = new NativeWindow("RewiredMesssageWindow", true, wndProc);
        if(window.WindowHandle == IntPtr.Zero) {
            window.Dispose();
            return null;
        }
        return window;
    }

    /// <summary>
    /// MessageHook is initialized before any registration, and the window procedure handler is
    /// fetched last. In the player the mouse is re-registered right away, which also sets the hook
    /// target. The editor defers mouse targeting to UpdateEditorTargets, but the keyboard is
    /// registered right away in both cases.
    /// </summary>
    void SetupMessageHandling() {
        if(messagingMode != default(DefaultKind)) return;

        MessageHook.Initialize();
        if(handleJoysticks) RegisterHidDevices();

        if(handleMouse || handleKeyboard) {
            registeredDevices = new DeviceStructBuffer(RawInputDevice.Size, 100);
            if(isEditor) {
                // Targets are resolved on a later update in the editor
                editorRefreshCounter = 1;
            } else if(handleMouse) {
                ReregisterMouse();
            }
            if(handleKeyboard) ReregisterKeyboard();
        }

        wndProcHandler = MessageHook.GetWndProcHandler();
    }

    /// <summary>
    /// Counts down editorRefreshCounter and returns while it is above 0. At 0 it retargets mouse
    /// and keyboard to whatever foreign windows the registration table shows, a zero target meaning
    /// just register, then marks the counter idle with -1.
    /// </summary>
    void UpdateEditorTargets() {
        if(!isEditor) return;
        if(messagingMode != default(DefaultKind)) return;

        if(editorRefreshCounter > 0) {
            editorRefreshCounter--;
            return;
        }

        uint count;
        TryGetRawInputSize(registeredDevices, out count);
        if(handleMouse) {
            IntPtr mouseTarget;
            TryGetRegisteredTarget(ControllerType.Mouse, registeredDevices, count, out mouseTarget);
            RetargetMouse(mouseTarget);
        }
        if(handleKeyboard) {
            IntPtr keyboardTarget;
            TryGetRegisteredTarget(ControllerType.Keyboard, registeredDevices, count, out keyboardTarget);
            RetargetKeyboard(keyboardTarget);
        }
        editorRefreshCounter = -1;
    }

    /// <summary>
    /// Re-registers both devices whenever the full-screen state flips. The keyboard goes through
    /// RegisterKeyboard, which in other messaging modes just marks it hooked.
    /// </summary>
    void OnApplicationIsFullScreenChangedEvent(bool isFullScreen) {
        if(handleMouse) ReregisterMouse();
        if(handleKeyboard) RegisterKeyboard();
    }

    /// <summary>
    /// Ignored in the editor, where focus handling manages targets instead.
    /// </summary>
    void OnWindowHandleChanged(IntPtr handle) {
        if(isEditor) return;
        if(handleMouse) ReregisterMouse();
        if(handleKeyboard) ReregisterKeyboard();
    }

    /// <summary>
    /// Always returns zero, after forwarding the message to MessageHook's handler if it is set;
    /// once disposed, nothing is forwarded.
    /// </summary>
    IntPtr MessageWindow_WndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam) {
        if(disposed) return IntPtr.Zero;
        if(wndProcHandler != null) wndProcHandler(hwnd, msg, wParam, lParam);
        return IntPtr.Zero;
    }

    /// <summary>
    /// Runs the action at once on the calling thread, so any flag it sets is visible when Execute
    /// returns; a null action is ignored.
    /// </summary>
    void Execute(Action action, bool blocking) {
        if(action == null) return;
        action();
    }

    /// <summary>
    /// Only Priority.Low joysticks registered under the report's Raw Input handle receive values.
    /// Reports from unknown handles are dropped, and exceptions are swallowed.
    /// </summary>
    void OnHidInput(RawReportData report) {
        try {
            IJoystickOutput joystick = FindJoystick(Priority.Low, report.DeviceHandle);
            if(joystick == null) return;
            joystick.UpdateValue(report.Pointer, report.ItemIndex, report.UsagePage, report.Usage, 0d);
        } catch { }
    }

    void OnMouseInput(RawMouseReport report) {
        mouseEvent.Load(ref report);
        ProcessMouseEvent(mouseEvent);
    }

    /// <summary>
    /// Exceptions from the mouse source are swallowed, so one bad report cannot break message
    /// dispatch.
    /// </summary>
    void ProcessMouseEvent(MouseEventData data) {
        try {
            mouse.ProcessRawInput(data);
        } catch(Exception) { }
    }

    void OnKeyboardInput(RawKeyboardReport report) {
        keyboardEvent.Load(ref report);
        ProcessKeyboardEvent(keyboardEvent);
    }

    /// <summary>
    /// Exceptions from the keyboard source are likewise swallowed.
    /// </summary>
    void ProcessKeyboardEvent(RawKeyboardEvent data) {
        try {
            keyboard.ProcessRawInput(data);
        } catch { }
    }

    /// <summary>
    /// The device handle is not used; any device change only raises the reset flag for
    /// ConsumeInputReset.
    /// </summary>
    void OnDeviceChanged(IntPtr deviceHandle) {
        inputResetRequested = true;
    }

    void OnInputReset() {
        inputResetRequested = true;
    }

    #endregion

    #region Disposal and Finalization Related Code

    /// <summary>
    /// Suppresses finalization after a full disposal, so the finalizer never runs a second
    /// teardown.
    /// </summary>
    public void Dispose() {
        Dispose2(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer path skips unacquiring and disposing joysticks but still unregisters devices,
    /// destroys the window and disposes the mouse and keyboard sources.
    /// </summary>
    ~RawInputSource() {
        Dispose2(false);
    }

    /// <summary>
    /// Handlers are detached first, so no reports arrive during teardown. Joysticks are unacquired
    /// and disposed before devices are unregistered. UnregisterDevices runs while messageWindow
    /// still exists, because the editor hand-back compares against its handle. The window is
    /// disposed only after that, then MessageHook is shut down.
    /// </summary>
    protected virtual void Dispose2(bool disposing) {
        if(disposed) return;

        UnsubscribeFromEvents();

        // Unsubscribe from events
        ReInput.ApplicationIsFullScreenChangedEvent -= OnApplicationIsFullScreenChangedEvent;

        lock(_concurrentLock) {

            if(disposing && _controllers != null) {
                for(int i = 0; i < _controllers.Count; i++) {
                    if(_controllers[i] == null) continue;
                    ((IJoystickInput)_controllers[i]).Unacquire();
                    _controllers[i].Dispose();
                }
            }

            UnregisterDevices();

            if(messageWindow != null) {
                messageWindow.Dispose();
                messageWindow = null;
            }

            if(handleMouse && mouse != null) mouse.Dispose();
            if(handleKeyboard && keyboard != null) keyboard.Dispose();

            MessageHook.Shutdown();
        }

        // The registration buffer is freed outside the lock, after everything that could read it
        // has been shut down.
        if(registeredDevices != null) registeredDevices.Dispose();

        disposed = true;
    }

    #endregion

    /// <summary>
    /// Plain pair of HID usage page and usage, compared field by field in IsSupportedUsage.
    /// </summary>
    private class UsagePair {
        public ushort UsagePage;
        public ushort Usage;

        public UsagePair(ushort usagePage, ushort usage) {
            UsagePage = usagePage;
            Usage = usage;
        }
    }

    internal partial class HidDevice : IDisposable, DeviceHandle {

        /// <summary>
        /// Byte length of the buffer ReadManufacturer passes to the native string query.
        /// </summary>
        public const int MaxStringBufferLength = 255;

        private IntPtr rawInputHandle;
        private IntPtr handle;
        private HidCapabilities capabilities;
        private readonly string description;
        private readonly string devicePath;
        private readonly string normalizedDevicePath;
        private readonly string instanceId;
        private readonly HidAttributes attributes;
        private readonly string manufacturer;
        private readonly int hubId;
        private readonly int portId;
        private readonly bool isBluetoothDevice;
        private readonly string bluetoothDeviceName;
        /// <summary>
        /// Set in the constructor when the device is not yet open. It then makes OpenDevice and
        /// CloseDevice only toggle IsOpen and makes the string and feature reads return empty or
        /// false.
        /// </summary>
        private readonly bool usesRawInputHandle;
        private readonly HidCapabilities deviceCapabilities;
        private readonly HidValueCaps[] valueCaps;
        private readonly HidButtonCaps[] buttonCaps;
        private DeviceMode readMode;
        private DeviceMode writeMode;

        /// <summary>
        /// Builds a device from a Raw Input handle alone. The path doubles as instance id, the
        /// strings are empty, hub and port are 0 and it is not Bluetooth, so CompareJoysticks
        /// treats all such devices as equal.
        /// </summary>
        public static HidDevice Create(IntPtr rawInputDeviceHandle, string devicePath) {
            return new HidDevice(rawInputDeviceHandle, devicePath, devicePath, "", "", 0, 0, false, "");
        }

        public HidDevice(IntPtr rawInputDeviceHandle, string devicePath, string instanceId, string description, string manufacturer, int hubId, int portId, bool isBluetoothDevice, string bluetoothDeviceName) {
            this.rawInputHandle = rawInputDeviceHandle;
            try {
                try {
                    this.devicePath = devicePath;
                    this.normalizedDevicePath = DeviceNameNormalizer.Normalize(devicePath);
                    this.instanceId = instanceId;
                    this.description = StringTools.SanitizeDeviceString(description);
                    this.manufacturer = StringTools.SanitizeDeviceString(manufacturer);
                    this.hubId = hubId;
                    this.portId = portId;
                    this.isBluetoothDevice = isBluetoothDevice;
                    this.bluetoothDeviceName = StringTools.SanitizeDeviceString(bluetoothDeviceName);

                    // IsOpen starts false, so this branch runs on construction: the Raw Input
                    // handle becomes the query handle.
                    if(!IsOpen) {
                        usesRawInputHandle = true;
                        handle = rawInputDeviceHandle;
                        IsOpen = true;
                    }

                    // Capabilities are read twice through the same handle, and the value and
                    // button cap arrays are sized from the input cap counts.
                    IntPtr queryHandle = handle;
                    capabilities = DeviceInfo.GetCapabilities(queryHandle);
                    attributes = DeviceInfo.GetAttributes(queryHandle);
                    deviceCapabilities = DeviceInfo.GetCapabilities(queryHandle);
                    valueCaps = DeviceInfo.GetValueCaps(queryHandle, 0, deviceCapabilities.NumberInputValueCaps);
                    buttonCaps = DeviceInfo.GetButtonCaps(queryHandle, 0, deviceCapabilities.NumberInputButtonCaps);
                } catch(Exception ex) {
                    // Failures are rethrown with the path and handle in the message, so GetDevices
                    // can log which device failed.
                    throw new Exception(string.Format("Error querying HID device \"{0}\" at location {1}.\nException Message: {2}\nStack Trace: {3}", devicePath, handle, ex.Message, ex.StackTrace), ex);
                }
            } finally {
                try {
                    // Always runs, even after a failed query. For a raw-handle device it only
                    // clears IsOpen and leaves the handle stored.
                    CloseDevice();
                } catch { }
            }
        }

        public event VoidCallback InputReportReceived;

        public event ActionCallback DeviceStatusChanged;

        public IntPtr Handle {
            get { return handle; }
        }

        public bool IsOpen { get; private set; }

        public bool CanReadInput {
            get { return true; }
        }

        public string DisplayName {
            get { return ""; }
        }

        public HidCapabilities Capabilities {
            get { return capabilities; }
        }

        public HidAttributes Attributes {
            get { return attributes; }
        }

        public string DevicePath {
            get { return devicePath; }
        }

        public bool IsDisabled {
            get { return false; }
            set { }
        }

        public void OpenDevice() {
            OpenDevice(DeviceMode.NonOverlapped, DeviceMode.NonOverlapped, ShareMode.ShareReadWrite);
        }

        /// <summary>
        /// Raw-handle devices are just marked open. Otherwise the path is opened with the given
        /// read mode, access value and share mode, and IsOpen is true only when the returned handle
        /// is not -1. writeMode is stored but not used here.
        /// </summary>
        public void OpenDevice(DeviceMode readMode, DeviceMode writeMode, ShareMode shareMode) {
            if(usesRawInputHandle) {
                IsOpen = true;
                return;
            }
            this.readMode = readMode;
            this.writeMode = writeMode;
            try {
                handle = DeviceInfo.OpenDevice(devicePath, readMode, 0x80000000u, shareMode);
            } catch(Exception ex) {
                IsOpen = false;
                throw new Exception("Error opening HID device.", ex);
            }
            IsOpen = handle.ToInt32() != -1;
        }

        /// <summary>
        /// For path-opened devices it closes a non-zero handle and resets it to zero; closing twice
        /// is a no-op.
        /// </summary>
        public void CloseDevice() {
            if(usesRawInputHandle) {
                IsOpen = false;
                return;
            }
            if(!IsOpen) return;
            if(handle != IntPtr.Zero) DeviceInfo.CloseHandle(handle);
            IsOpen = false;
            handle = IntPtr.Zero;
        }

        /// <summary>
        /// The read methods below return null or do nothing, so no input reports are delivered
        /// through this class.
        /// </summary>
        public DeviceEventData Read() {
            return null;
        }

        public void Read(DataCallback callback) {
        }

        public DeviceEventData Read(int timeout) {
            return null;
        }

        public void ReadReport(ReportHandler callback) {
        }

        public HidReport ReadReport(int timeout) {
            return null;
        }

        public HidReport ReadReport() {
            return null;
        }

        /// <summary>
        /// The report buffer holds FeatureReportByteLength bytes, with the report id in byte 0. For
        /// example, a length of 9 gives a 9-byte buffer, and up to 9 bytes are copied into data. An
        /// already-open handle is reused; otherwise a temporary one is opened and closed in
        /// finally. A failed open returns false without closing.
        /// </summary>
        public bool ReadFeatureData(out byte[] data, byte reportId = 0) {
            if(usesRawInputHandle) {
                data = null;
                return false;
            }
            if(deviceCapabilities.FeatureReportByteLength <= 0) {
                data = new byte[0];
                return false;
            }
            data = new byte[(int)deviceCapabilities.FeatureReportByteLength];

            byte[] buffer = CreateFeatureReportBuffer();
            buffer[0] = reportId;
            IntPtr deviceHandle = IntPtr.Zero;
            bool success = false;
            try {
                try {
                    if(IsOpen) {
                        deviceHandle = Handle;
                    } else {
                        deviceHandle = DeviceInfo.OpenDevice(devicePath, 0u);
                        if(deviceHandle.ToInt32() == -1) return false;
                    }
                    success = HidNative.GetFeature(deviceHandle, buffer, buffer.Length);
                    if(success) {
                        Array.Copy(buffer, 0, data, 0, Math.Min(data.Length, (int)deviceCapabilities.FeatureReportByteLength));
                    }
                } catch(Exception ex) {
                    throw new Exception(string.Format("Error accessing HID device '{0}'.", devicePath), ex);
                }
            } finally {
                if(!IsOpen && deviceHandle.ToInt32() != -1) DeviceInfo.CloseHandle(deviceHandle);
            }
            return success;
        }

        /// <summary>
        /// Raw-handle devices, a failed read and any exception all yield an empty string; otherwise
        /// the null-terminated Unicode name is sanitized.
        /// </summary>
        public string ReadProductName() {
            if(usesRawInputHandle) return string.Empty;
            byte[] data;
            string name;
            try {
                if(ReadProductName(out data)) {
                    name = StringTools.SanitizeDeviceString(StringTools.GetNullTerminatedUnicodeString(data));
                } else {
                    name = string.Empty;
                }
            } catch(Exception) {
                name = string.Empty;
            }
            return name;
        }

        public string ReadManufacturer() {
            if(usesRawInputHandle) return string.Empty;
            byte[] data;
            // The success flag is not checked, so whatever the buffer holds after the call is
            // decoded.
            ReadManufacturer(out data);
            return StringTools.SanitizeDeviceString(StringTools.GetNullTerminatedUnicodeString(data));
        }

        /// <summary>
        /// Raw-handle devices get null and false. The 255-byte buffer is pinned only for the native
        /// call, and a temporary handle is closed in finally when the device was not open.
        /// </summary>
        public bool ReadManufacturer(out byte[] data) {
            if(usesRawInputHandle) {
                data = null;
                return false;
            }
            data = new byte[MaxStringBufferLength];
            IntPtr deviceHandle = IntPtr.Zero;
            bool success = false;
            try {
                try {
                    if(IsOpen) {
                        deviceHandle = Handle;
                    } else {
                        deviceHandle = DeviceInfo.OpenDevice(devicePath, 0u);
                        if(deviceHandle.ToInt32() == -1) return false;
                    }
                    GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
                    success = HidNative.GetManufacturerString(deviceHandle, pinned.AddrOfPinnedObject(), data.Length);
                    GC.KeepAlive(pinned);
                    pinned.Free();
                } catch(Exception ex) {
                    throw new Exception(string.Format("Error accessing HID device '{0}'.", devicePath), ex);
                }
            } finally {
                if(!IsOpen && deviceHandle.ToInt32() != -1) DeviceInfo.CloseHandle(deviceHandle);
            }
            return success;
        }

        public string ReadSerialNumber() {
            if(usesRawInputHandle) return string.Empty;
            byte[] data;
            ReadSerialNumber(out data);
            return StringTools.SanitizeDeviceString(StringTools.GetNullTerminatedUnicodeString(data));
        }

        /// <summary>
        /// Same open and close rules as ReadManufacturer, but DeviceInfo.GetSerialNumber supplies
        /// the data array. A failed open sets data to null.
        /// </summary>
        public bool ReadSerialNumber(out byte[] data) {
            if(usesRawInputHandle) {
                data = null;
                return false;
            }
            IntPtr deviceHandle = IntPtr.Zero;
            bool success = false;
            try {
                try {
                    if(IsOpen) {
                        deviceHandle = Handle;
                    } else {
                        deviceHandle = DeviceInfo.OpenDevice(devicePath, 0u);
                        if(deviceHandle.ToInt32() == -1) {
                            data = null;
                            return false;
                        }
                    }
                    success = DeviceInfo.GetSerialNumber(deviceHandle, out data);
                } catch(Exception ex) {
                    throw new Exception(string.Format("Error accessing HID device '{0}'.", devicePath), ex);
                }
            } finally {
                if(!IsOpen && deviceHandle.ToInt32() != -1) DeviceInfo.CloseHandle(deviceHandle);
            }
            return success;
        }

        /// <summary>
        /// The physical-descriptor, write, report-creation and feature-write members below do no
        /// I/O: they return an empty string, null or false.
        /// </summary>
        public string ReadPhysicalDescriptor() {
            return "";
        }

        public bool ReadPhysicalDescriptor(out byte[] data) {
            data = null;
            return false;
        }

        public void Write(byte[] data, CompletionCallback callback) {
        }

        public bool Write(byte[] data) {
            return false;
        }

        public bool Write(byte[] data, int timeout) {
            return false;
        }

        public void WriteReport(HidReport report, CompletionCallback callback) {
        }

        public bool WriteReport(HidReport report) {
            return false;
        }

        public bool WriteReport(HidReport report, int timeout) {
            return false;
        }

        public HidReport CreateReport() {
            return null;
        }

        public bool WriteFeatureData(byte[] data) {
            return false;
        }

        public HidValueCaps[] ValueCaps {
            get { return valueCaps; }
        }

        public HidButtonCaps[] ButtonCaps {
            get { return buttonCaps; }
        }

        public string NormalizedDevicePath {
            get { return normalizedDevicePath; }
        }

        public string InstanceId {
            get { return instanceId; }
        }

        public string Manufacturer {
            get { return manufacturer; }
        }

        public int HubId {
            get { return hubId; }
        }

        public int PortId {
            get { return portId; }
        }

        public bool IsBluetooth {
            get { return isBluetoothDevice; }
        }

        public string BluetoothDeviceName {
            get { return bluetoothDeviceName; }
        }

        /// <summary>
        /// Always false, so CompareJoysticks never sorts these devices ahead as simulated.
        /// </summary>
        public bool IsSimulated {
            get { return false; }
        }

        public void Dispose() {
        }

        /// <summary>
        /// Always false. CreateHidJoystick passes this method as the driver's output writer, so
        /// output reports sent through a HidDevice report failure.
        /// </summary>
        public bool WriteOutputReportRaw(OutputReport report) {
            return false;
        }

        /// <summary>
        /// Asks for FeatureReportByteLength - 1, and CreateBuffer adds the byte back; a length of 9
        /// gives 9 bytes.
        /// </summary>
        private byte[] CreateFeatureReportBuffer() {
            return CreateBuffer(Capabilities.FeatureReportByteLength - 1);
        }

        /// <summary>
        /// Array.Resize on a null array allocates a new zeroed array of length + 1; a length of -1
        /// gives an empty array.
        /// </summary>
        private static byte[] CreateBuffer(int length) {
            byte[] buffer = null;
            Array.Resize(ref buffer, length + 1);
            return buffer;
        }
    }
}
