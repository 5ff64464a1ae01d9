/*
 * Bridges Windows Raw Input and direct HID access to the input system: it builds the joystick list
 * and routes raw mouse, keyboard and HID reports to their consumers. Joysticks come from two
 * passes: Raw Input HID devices first, then HID devices that need direct access, skipped when
 * XInput is enabled. A rescan builds a pending list under syncLock, and MergePendingJoysticks
 * later swaps it into the live list, reusing device objects that match by instance path. In the
 * manual API mode a hidden message window is the Raw Input target for joysticks, mouse and
 * keyboard. Registrations are re-checked every frame in the editor and about once a second
 * otherwise, and are handed back to any foreign window that claimed them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Config;
using Rewired.Data;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;
#pragma warning disable 0219
#pragma warning disable 0162
/// <summary>
/// Owns the live joystick list, the mouse and keyboard Raw Input registrations and the hidden
/// message window; Dispose releases all of them, and the finalizer releases everything except the
/// joystick objects.
/// </summary>
internal class WindowsInputSource : IDisposable, IInputSource {
    private const float DeviceRefreshDelay = 0.25f;
    private const float RegistrationCheckInterval = 1f;
    public event Action JoysticksChangedEvent;
    /// <summary>
    /// Lazily finds or creates a scene object named DebugScreenLog with a lower-left anchored
    /// GUIText, and caches the component statically so later calls skip the scene lookup.
    /// </summary>
    public static Rewired.Internal.GUIText DebugLog {
        get { if (debugLogText != null) return debugLogText; var go = UnityEngine.GameObject.Find("DebugScreenLog"); if (go != null) { debugLogText = go.GetComponent<Rewired.Internal.GUIText>(); return debugLogText; } go = new UnityEngine.GameObject("DebugScreenLog"); go.transform.position = UnityEngine.Vector3.zero; debugLogText = go.AddComponent<Rewired.Internal.GUIText>(); debugLogText.anchor = UnityEngine.TextAnchor.LowerLeft; debugLogText.alignment = UnityEngine.TextAlignment.Left; return debugLogText; }
    }
    /// <summary>
    /// Guards joysticks and pendingJoysticks across rescan, merge and disposal.
    /// </summary>
    private readonly object syncLock = new object();
    /// <summary>
    /// Editor startup countdown: -1 means inactive, and InitializeRegistration sets it to 1 so the
    /// foreign-target restore runs on the second Update call.
    /// </summary>
    private int editorStartupFrames = -1;
    /// <summary>
    /// The same list instance is kept for the object's lifetime (ReplaceJoysticks clears and
    /// refills it), so joysticksReadOnly stays a live view of it.
    /// </summary>
    private List<IInputDevice> joysticks;
    /// <summary>
    /// Filled by TryRefreshJoysticks and consumed by MergePendingJoysticks.
    /// </summary>
    private List<IInputDevice> pendingJoysticks;
    private ReadOnlyCollection<IInputDevice> joysticksReadOnly;
    private MouseSource mouseSource;
    private KeyboardSource keyboardSource;
    private ConfigVars configVars;
    private UpdateLoopSetting updateLoopSetting;
    private readonly MouseInputState mouseInputState = new MouseInputState();
    private readonly RawKeyboardState keyboardInputState = new RawKeyboardState();
    private int lastDeviceCount;
    readonly bool isEditor, handleJoysticks, handleMouse, handleKeyboard, useCustomDrivers;
    /// <summary>
    /// Registration flags mirror what the mouse and keyboard sources were told through
    /// OnPauseChanged; deviceChangePending is set by system connect or disconnect notifications and
    /// cleared by the merge.
    /// </summary>
    private bool mouseRegistered, keyboardRegistered, deviceChangePending;
    readonly WinAPIMode apiMode;
    private DeviceStateBuffer registeredDevicesBuffer;
    /// <summary>
    /// Foreign windows that held the mouse or keyboard registration, remembered so registration can
    /// be handed back to them on unregister in the editor.
    /// </summary>
    private IntPtr mouseTargetWindow, keyboardTargetWindow;
    /// <summary>
    /// Polled once per Update; a change raises OnForegroundWindowChanged, which re-registers input
    /// outside the editor.
    /// </summary>
    private ValueWatcher<IntPtr> foregroundWindowWatcher;
    private ValueWatcher[] valueWatchers;
    private HiddenWindow messageWindow;
    /// <summary>
    /// Realtime of the last CheckRegistrations pass, used to throttle it to one pass per
    /// RegistrationCheckInterval.
    /// </summary>
    private double lastRegistrationCheckTime;
    static Rewired.Internal.GUIText debugLogText;
    private bool disposed;
    /// <summary>
    /// Usage page and usage pairs accepted as joysticks; they mirror the four usages
    /// RegisterHidDevices registers (Generic Desktop joystick, gamepad, multi-axis controller, and
    /// Consumer control).
    /// </summary>
    static HidUsagePair[] supportedUsages = new HidUsagePair[] {
        new HidUsagePair(1, 4),
        new HidUsagePair(1, 5),
        new HidUsagePair(1, 8),
        new HidUsagePair(12, 1)
    };
    /// <summary>
    /// Static, yet it is rebuilt by every constructor call; QueryDeviceCount passes it by reference
    /// together with deviceListBuffer.
    /// </summary>
    static HidEnumeration.DeviceListQuery deviceListQuery;
    HidEnumeration.DeviceListHeader deviceListHeader;
    NativeBuffer deviceListBuffer;
    WindowMessageHandler previousMessageHandler;
    /// <summary>
    /// Any failure during construction disposes the partly built instance before rethrowing, so
    /// registrations and the message window made so far are released.
    /// </summary>
    public WindowsInputSource(ConfigVars configVars, bool handleJoysticks, bool useCustomDrivers, MouseSource unifiedMouse, KeyboardSource unifiedKeyboard) {
        try {
            this.configVars = configVars;
            updateLoopSetting = configVars.updateLoop;
            // Seeded with the current foreground window, so the first Update does not report a
            // change unless the window really differs.
            foregroundWindowWatcher = new ValueWatcher<IntPtr>(NativeUnsafe.GetForegroundWindow(), NativeUnsafe.GetForegroundWindow, true);
            foregroundWindowWatcher.ChangedEvent += OnForegroundWindowChanged;
            valueWatchers = new ValueWatcher[] {foregroundWindowWatcher};
            this.handleJoysticks = handleJoysticks;
            this.useCustomDrivers = useCustomDrivers;
            mouseSource = unifiedMouse;
            keyboardSource = unifiedKeyboard;
            handleMouse = unifiedMouse != null;
            handleKeyboard = unifiedKeyboard != null;
            isEditor = ReInput.isEditor;
            joysticks = new List<IInputDevice>();
            // Read-only wrapper over the joysticks list, returned by GetJoysticks.
            joysticksReadOnly = new ReadOnlyCollection<IInputDevice>(joysticks);
            pendingJoysticks = new List<IInputDevice>();
            // Query for present, non-hidden HID and joystick devices; Size is set to the struct's
            // own marshalled size, as size-prefixed native structures expect.
            deviceListQuery = new HidEnumeration.DeviceListQuery {
                Size = (uint)Marshal.SizeOf(typeof(HidEnumeration.DeviceListQuery)),
                Present = true,
                IncludeHid = true,
                IncludeHidden = false,
                IncludeJoysticks = true,
                Context = IntPtr.Zero
            };
            deviceListHeader = HidEnumeration.DeviceListHeader.Create();
            deviceListBuffer = new NativeBuffer((int)deviceListHeader.Size);
            // The buffer is exactly one header long, and the header's size is written into its
            // first field before it is handed to native code.
            deviceListBuffer.Write(deviceListHeader.Size, 0);
            // The message window must exist before InitializeRegistration, because every manual
            // registration targets its handle.
            if (apiMode == WinAPIMode.Manual) {
                CreateMessageWindow(new HiddenWindow.WindowProcedure(WindowProc));
                InitializeRegistration();
            }
            if (handleJoysticks) {
                try {
                    PrepareDeviceScan();
                    // The initial scan passes true so RawInputManager treats it as the first
                    // enumeration; the result replaces the empty list and gets ids in location
                    // order.
                    ReplaceJoysticks(ref joysticks, CreateJoysticks(true));
                } catch (Exception ex) {
                    // A failure tagged with the string "sandbox" under data key 1 gets an
                    // explanatory warning; the exception is still rethrown and reaches the outer
                    // handler.
                    if (ex.Data != null && ex.Data.Contains(1) && ex.Data[1] as string == "sandbox") Logger.LogWarning("Detected possible sandbox. Raw Input does not work correctly in a sandbox with default security settings.");
                    throw;
                }
            }
            // Event handlers are attached only after the initial device list exists, so HID
            // reports can be matched to joysticks from the start.
            SubscribeEvents();
            ReInput.ApplicationIsFullScreenChangedEvent += OnFullScreenChanged;
            ReInput.ApplicationFullScreenModeChangedEvent += OnFullScreenModeChanged;
        } catch (Exception ex) {
            Dispose();
            throw ex;
        }
    }
    public void PrepareDeviceScan() {}
    /// <summary>
    /// Second half of a rescan: swaps the pending list into the live list under the lock and
    /// empties it, then re-registers the keyboard, whose Raw Input registration a device change may
    /// disturb.
    /// </summary>
    public void MergePendingJoysticks() {
        if (handleJoysticks)
            lock (syncLock) {
                ReplaceJoysticks(ref joysticks, pendingJoysticks);
                pendingJoysticks.Clear();
            }
        if (handleKeyboard) RegisterKeyboard();
        deviceChangePending = false;
    }
    /// <summary>
    /// First half of a rescan. If the HID snapshot changed, it waits 250 ms so devices can settle,
    /// then builds a fresh list into pendingJoysticks. It returns true in every path that does not
    /// throw.
    /// </summary>
    public bool TryRefreshJoysticks() {
        bool result;
        lock (syncLock) {
            if (IsHidSnapshotChanged()) System.Threading.Thread.Sleep(250);
            // Built with currently live joysticks available for reuse, so devices that are still
            // present keep their existing objects.
            pendingJoysticks = CreateJoysticks(false);
            result = true;
        }
        return result;
    }
    /// <summary>
    /// Cheap change check based only on the device count: for example, a stored 3 and a query of 4
    /// returns true and stores 4, and the next call with 4 returns false. A swap that leaves the
    /// count the same is not detected.
    /// </summary>
    public bool HasDeviceChanged() {
        int num = QueryDeviceCount();
        if (num == lastDeviceCount) return false;
        lastDeviceCount = num;
        return true;
    }
    /// <summary>
    /// Any exception from the snapshot check is treated as no change.
    /// </summary>
    public bool IsHidSnapshotChanged() { try { return DeviceInfoUtils.IsHidSnapshotChanged(); } catch { } return false; }
    /// <summary>
    /// Only sets the pending flag; the actual rescan is driven elsewhere through
    /// TryRefreshJoysticks and MergePendingJoysticks.
    /// </summary>
    public void SystemDeviceDisconnected() {
        if (handleJoysticks) deviceChangePending = true;
    }
    public void SystemDeviceConnected() { if (handleJoysticks) deviceChangePending = true; }
    /// <summary>
    /// Per-frame entry point. Value watchers run first, so a foreground change re-registers input
    /// before the registration checks below.
    /// </summary>
    public void Update() {
        for (int i = 0; i < valueWatchers.Length; i++) valueWatchers[i].Update();
        if (editorStartupFrames >= 0) UpdateEditorStartup();
        if (isEditor) {
            // While the editor startup countdown is still running, no registration work happens;
            // once UpdateEditorStartup sets it to -1, the same call continues into
            // UpdateEditorRegistration.
            if (editorStartupFrames >= 0) return;
            if (handleKeyboard || handleMouse) UpdateEditorRegistration();
            return;
        }
        // Outside the editor registration is re-checked on a timer, not every frame.
        if (handleKeyboard || handleMouse) CheckRegistrations();
    }
    /// <summary>
    /// The count is read once before the loop; null slots are skipped.
    /// </summary>
    public void UpdateDevices(UpdateLoopType updateLoop) {
        if (!handleJoysticks) return;
        int count = joysticks.Count;
        for (int i = 0; i < count; i++) {
            IHidJoystick item = joysticks[i];
            if (item == null) continue;
            item.Update(updateLoop);
        }
    }
    public void UpdateFinished() {
        if (!handleJoysticks) return;
        int count = joysticks.Count;
        for (int i = 0; i < count; i++) {
            IHidJoystick item = joysticks[i];
            if (item == null) continue;
            item.UpdateFinished();
        }
    }
    /// <summary>
    /// Succeeds only when T makes the read-only collection an IList&lt;T&gt;, such as IInputDevice;
    /// any other T gives null.
    /// </summary>
    public IList<T> GetJoysticks<T>() where T : class { return joysticksReadOnly as IList<T>; }
    /// <summary>
    /// Builds a new joystick list in two passes. First come Raw Input HID devices with supported
    /// usages. Then, only when XInput is off, come listed HID devices not already claimed that need
    /// direct HID access. joystickId counts only successfully created devices.
    /// </summary>
    private List<IInputDevice> CreateJoysticks(bool isInitial) {
        if (!handleJoysticks) return new List<IInputDevice>();
        // Re-registers the HID usages with the message window before enumerating.
        RegisterHidDevices();
        List<RawDevice> rawDevices = null;
        List<IInputDevice> result = new List<IInputDevice>();
        // Refreshes the stored count during a scan, through a different count call than
        // QueryDeviceCount.
        lastDeviceCount = GetDeviceCount();
        rawDevices = RawInputManager.GetDevices(isInitial);
        if (rawDevices == null) rawDevices = new List<RawDevice>();
        IList<DeviceInfoUtils.DeviceListEntry> deviceEntries;
        try {
            // If the HID list fails, an empty list is used: Raw Input devices then find no
            // matching entry and are dropped, and the second pass adds nothing.
            deviceEntries = DeviceInfoUtils.GetHidDeviceList();
        } catch (Exception ex) {
            deviceEntries = new List<DeviceInfoUtils.DeviceListEntry>();
            Logger.LogError("Exception getting HID device list.\n" + ex);
        }
        // Device ids claimed by the first pass, compared without regard to case, so the second
        // pass does not create a second joystick for the same device.
        List<string> devicesAccounted = new List<string>();
        int joystickId = 0;
        for (int i = 0; i < rawDevices.Count; i++)
			{
                IInputDevice joystickController = null;
                try {
                    var rawDev = rawDevices[i];
                    if (rawDev == null) continue;
	                // Only HID devices that come back as RawHidDevice are considered; mouse and
	                // keyboard entries are skipped here.
	                if (rawDev.DeviceType != RawDeviceType.Hid) continue;

		                var customDriver = rawDev as RawHidDevice;
		                if (customDriver == null) continue;
			            joystickController = CreateJoystickFromRawDevice(rawDev.Handle, customDriver, deviceEntries, devicesAccounted, joystickId);
                        if (joystickController == null) continue;
			            result.Add(joystickController);
			            joystickId ++;
                } catch (Exception ex) { Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional.\n" + ex.Message); }
           }



        // try to find HID devices that are not being handled

        if (configVars.useXInput == false) {

            // Second pass over the HID device list; an entry counts as unclaimed when no claimed
            // id matches its DeviceId.
            for (int i = 0; i < deviceEntries.Count; i++)
            {
                IInputDevice joystickController = null;
                try {
                    // if already accounted for, skip
                    if (string.IsNullOrEmpty(devicesAccounted.Find(id => id.Equals(deviceEntries[i].DeviceId, StringComparison.OrdinalIgnoreCase)))) {
                        // Returns a joystick only for devices that require direct HID access, so
                        // the remaining unclaimed devices add nothing.
                        joystickController = CreateJoystickFromHidDevice(deviceEntries[i], joystickId);
                         if (joystickController != null) {
		                        result.Add(joystickController);
		                        joystickId ++;
		                    }
                    }
                } catch (Exception ex) { Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional." + ex.Message); continue; }
            }

        }

        return result;
    }
    /// <summary>
    /// Makes current hold the sorted replacement. Devices no longer present are disposed, and ids
    /// 0..n-1 are assigned in location order. An empty replacement disposes and clears everything.
    /// Old objects reused in the replacement keep their DeviceId, so they are not disposed.
    /// </summary>
    static void ReplaceJoysticks(ref List<IInputDevice> current, List<IInputDevice> replacement) {
        if (current == null) current = new List<IInputDevice>();
        if (replacement == null) replacement = new List<IInputDevice>();
        if (replacement.Count == 0) {
            current.ForEach(c => c.Dispose());
            current.Clear();
            return;
        }
        int num = replacement.Count;
        int num2 = current.Count;
        IInputDevice[] array = replacement.ToArray();
        // Sorting by bus location keeps ids stable across rescans; for example, devices at
        // locations 3, 1 and 2 get ids 1, 2 and 0.
        if (array.Length > 0) Array.Sort<IInputDevice>(array, CompareJoysticks);
        int i2 = 0;
        while (i2 < num2) {
            IInputDevice joystick = current[i2];
            // Disposes a current device only when no replacement has the same DeviceId.
            if (joystick != null && Array.Find(array, c => ((IHidJoystick)c).DeviceId == ((IHidJoystick)joystick).DeviceId) == null) { joystick.Dispose(); }
            i2++;
        }
        // The list is cleared and refilled, not reassigned, so the read-only wrapper over it stays
        // valid.
        current.Clear();
        for (int i3 = 0; i3 < num; i3++) {
            if (array[i3] == null) continue;
            // The id is the sorted index, so a null slot leaves a gap in the ids.
            array[i3].SetJoystickId(i3);
            current.Add(array[i3]);
        }
    }
    /// <summary>
    /// Builds RawHidDevice records straight from HID enumeration, with a zero handle. A device that
    /// fails to convert is skipped, and a failed enumeration gives an empty list.
    /// </summary>
    private List<RawDevice> GetHidDevicesAsRawDevices() {
        List<RawDevice> list = new List<RawDevice>();
        try {
            foreach (HidDevice c in DeviceInfoUtils.EnumerateHidDevices()) {
                try {
                    var x = new RawHidDevice {
                        DevicePath = NotificationConverter.ToDeviceId(c.DevicePath),
                        DeviceType = RawDeviceType.Hid,
                        Handle = IntPtr.Zero,
                        ProductId = c.Attributes.ProductId,
                        VendorId = c.Attributes.VendorId,
                        VersionNumber = c.Attributes.VersionNumber,
                        UsagePage = (HidUsagePage)c.Capabilities.UsagePage,
                        Usage = (HidUsage)c.Capabilities.Usage
                    };
                    list.Add(x);
                } catch { }
            }
        } catch { }
        return list;
    }
    /// <summary>
    /// Turns one Raw Input HID device into a joystick. It returns null for unsupported usages,
    /// paths with no device id, devices missing from the HID list, and joystick or gamepad devices
    /// that require direct HID, which are left for the second pass.
    /// </summary>
    private IInputDevice CreateJoystickFromRawDevice(IntPtr handle, RawHidDevice customDriver, IList<DeviceInfoUtils.DeviceListEntry> devices, List<string> devicesAccounted, int num) {
        // The double cast reinterprets the enum's value as an unsigned 16-bit number.
        ushort usagePage = (ushort)(short)customDriver.UsagePage;
        ushort usage = (ushort)(short)customDriver.Usage;
        string devicePath = customDriver.DevicePath;
        if (IsSupportedUsage(usagePage, usage) == false) return null;
        string deviceId = NotificationConverter.ToDeviceId(devicePath);
        if (string.IsNullOrEmpty(deviceId)) return null;
        // The id is claimed before the lookups, so even a device that fails later is not retried
        // by the direct HID pass.
        devicesAccounted.Add(deviceId);
        HidDevice deviceInfo = DeviceInfoUtils.FindDevice(devices, deviceId, StringComparison.OrdinalIgnoreCase);
        if (deviceInfo == null) return null;
        if (usagePage == (ushort)HidUsagePage.GenericDesktop) {
            if (usage == (ushort)HidUsage.Joystick || usage == (ushort)HidUsage.GamePad) {
                string productName = deviceInfo.ReadProductName();
                string serialNumber = deviceInfo.SerialNumber;
                Guid productGuid = MiscTools.CreateHIDProductGuid(deviceInfo.Attributes.VendorId, deviceInfo.Attributes.ProductId);
                if (HidDeviceOverrides.RequiresDirectHid(productGuid, productName, serialNumber)) {
                    // Removes the claim just added so the second pass in CreateJoysticks can pick
                    // this device up through direct HID.
                    devicesAccounted.RemoveAt(devicesAccounted.Count - 1);
                    return null;
                }
            }
        }
        return CreateJoystick(JoystickSourceKind.RawInput, deviceInfo, handle, usagePage, usage, num);
    }
    /// <summary>
    /// Opens a listed HID device and creates a joystick only when it is a Generic Desktop joystick
    /// or gamepad that requires direct HID; every other device gives null.
    /// </summary>
    private IInputDevice CreateJoystickFromHidDevice(DeviceInfoUtils.DeviceListEntry deviceInfo, int num) {
        HidDevice deviceInfo2 = DeviceInfoUtils.OpenDevice(deviceInfo);
        if (deviceInfo2 == null) return null;
        ushort usagePage = (ushort)deviceInfo2.Capabilities.UsagePage;
        ushort usage = (ushort)deviceInfo2.Capabilities.Usage;
        if (IsSupportedUsage(usagePage, usage) == false) return null;
        bool useDeviceJoystick = false;
        if (usagePage == (ushort)HidUsagePage.GenericDesktop) {
            if (usage == (ushort)HidUsage.Joystick || usage == (ushort)HidUsage.GamePad) {
                useDeviceJoystick = HidDeviceOverrides.RequiresDirectHid(MiscTools.CreateHIDProductGuid(deviceInfo2.Attributes.VendorId, deviceInfo2.Attributes.ProductId), deviceInfo2.ReadProductName(), deviceInfo2.SerialNumber);
            }
        }
        if (useDeviceJoystick == false) return null;
        // The zero handle means this joystick is never matched by FindJoystick for Raw Input
        // reports.
        return CreateJoystick(JoystickSourceKind.Raw, deviceInfo2, IntPtr.Zero, usagePage, usage, num);
    }
    /// <summary>
    /// Shared last step for both passes: drops XInput devices when XInput is in use, builds or
    /// reuses the device object, and drops devices that expose no inputs.
    /// </summary>
    private IInputDevice CreateJoystick(JoystickSourceKind sourceKind, HidDevice deviceInfo, IntPtr handle, ushort usagePage, ushort usage, int num) {
        // A device counts as 8-bit, needing a custom driver, when it is outside the Generic
        // Desktop page or its usage is not a game controller usage; for example, Consumer control
        // (12, 1) is always treated this way.
        bool is8BitController = usagePage != (ushort)HidUsagePage.GenericDesktop || !HidUsageMapper.Instance.IsGameControllerUsage(usage);
        // if this device is an XInput device and we're using XInput, skip it since it'll be handled by XInput
        if (configVars.useXInput && usagePage == (ushort)HidUsagePage.GenericDesktop) {
            // Only Generic Desktop joysticks and gamepads are checked against the XInput device
            // test.
            if (usage == (ushort)HidUsage.Joystick || usage == (ushort)HidUsage.GamePad) {
                string productName = deviceInfo.ReadProductName();
                string serialNumber = deviceInfo.SerialNumber;
                Guid productGuid = MiscTools.CreateHIDProductGuid(deviceInfo.Attributes.VendorId, deviceInfo.Attributes.ProductId);
                if (XInputDevices.IsXInputDevice(deviceInfo.DevicePath, productName, serialNumber, productGuid)) return null;
            }
        }
        // Passes the live joysticks so existing objects for the same device can be reused.
        IInputDevice controller = CreateJoystickDevice(sourceKind, handle, num, deviceInfo, joysticks, is8BitController);
        // A device object without inputs is disposed here, so only usable devices reach the
        // caller.
        if (controller == null || controller.HasInputs == false) {
            if (controller != null && !controller.HasInputs) controller.Dispose();
            return null;
        }
        return controller;
    }
    /// <summary>
    /// Linear match against supportedUsages; both the page and the usage must be equal.
    /// </summary>
    private bool IsSupportedUsage(ushort usagePage, ushort usage) {
        for (int i = 0; i < supportedUsages.Length; i++) if (supportedUsages[i].usagePage == usagePage && supportedUsages[i].usage == usage) return true;
        return false;
    }
    /// <summary>
    /// Failures count as zero devices.
    /// </summary>
    private int GetDeviceCount() { try { return DeviceInfoUtils.GetDeviceCount(); } catch { } return 0; }
    /// <summary>
    /// Failures count as zero devices, so a failing query right after a nonzero count reads as a
    /// change in HasDeviceChanged.
    /// </summary>
    private int QueryDeviceCount() { try { int count = DeviceInfoUtils.GetDeviceCount(ref deviceListQuery, deviceListBuffer); return count; } catch (Exception) { } return 0; }
    /// <summary>
    /// With custom drivers on, this first reuses a driver-backed HidJoystick with the same instance
    /// path, then tries a driver found by vendor and product id. If neither applies to an 8-bit
    /// device it returns null. Otherwise, or after a driver exception, it reuses or creates a plain
    /// HidJoystickDevice.
    /// </summary>
    private IInputDevice CreateJoystickDevice(JoystickSourceKind type, IntPtr handle, int deviceNum, HidDevice device, List<IInputDevice> currJoysticks, bool is8BitController) {
        // check to see if we have a custom driver or not

        if (is8BitController && !useCustomDrivers) return null;
        // 8-bit devices reach this block only when custom drivers are enabled.
        try {
        if (useCustomDrivers) {

            // Existing HID Driver?

            if (currJoysticks != null) {
                for (int i = 0; i < currJoysticks.Count; i++) {
                    var j = currJoysticks[i] as HidJoystick;
                    if (j == null) continue;
                    if (j.Driver == null) continue;
                    // Reuse is keyed on the device instance path; the reused object is given the
                    // new id.
                    if (device.InstancePath != j.DeviceInfo.InstancePath) continue;
                    j.SetJoystickId(deviceNum);
                    return j;
                }
            }

            // New HID Driver

            int driverId = HIDDeviceDriver.FindDriverId(device.Attributes.VendorId, device.Attributes.ProductId);
            // A negative driver id means no driver for this vendor and product.
            if (driverId >= 0) {
                var outputReportHandler = new HidOutputReportHandler(new HidOutputReportHandler.WriteReportDelegate(device.WriteOutputReport));
                // The connection type comes from IsBluetooth, and the report lengths from the
                // device capabilities; output reports go out through the device's own write
                // method.
                var driver = HIDDeviceDriver.GetDriver(driverId, new HIDDeviceDriver.InitArgs(updateLoopSetting, device.IsBluetooth ? DeviceConnectionType.Bluetooth : DeviceConnectionType.USB, 0xFFFF, -0xFFFF, -1, 4500, (int)device.Capabilities.InputReportByteLength, (int)device.Capabilities.OutputReportByteLength, device.WriteOutputReport, outputReportHandler.WriteReport));
                if (driver != null) {
                    var joystick = new HidJoystick(deviceNum, type, handle, device, driver, outputReportHandler);
                    return joystick;
                }
            }
            // Devices that only work through a custom driver get nothing when no driver applies.
            if (is8BitController) return null;
        }
        } catch {
            Logger.LogWarning("Exception creating custom driver joystick. Will fall back to normal HID joystick.");
            // continue to default HID
        }

        // existing driver?

        try {

            // Existing plain HID joystick for the same instance path is reused with its new id.
            if (currJoysticks != null) {
                for (int i = 0; i < currJoysticks.Count; i++) {
                    var j = currJoysticks[i] as HidJoystickDevice;
                    if (j == null) continue;
                    if (device.InstancePath != j.DeviceInfo.InstancePath) continue;
                    j.SetJoystickId(deviceNum);
                    return j;
                }
            }

            // Any failure while building the plain joystick gives null, so the caller skips the
            // device.
            return new HidJoystickDevice(deviceNum, type, handle, device);

        } catch {
            return null;
        }
    }
    /// <summary>
    /// Linear search by source kind and native handle, used to route incoming Raw Input reports to
    /// the joystick that owns them.
    /// </summary>
    private IInputDevice FindJoystick(JoystickSourceKind sourceKind, IntPtr handle) {
        IInputDevice joystick;
        if (joysticks == null) return null;
        int i = 0;
        while (i < joysticks.Count) {
            joystick = joysticks[i];
            if (joystick.SourceType == sourceKind && joystick.SourceHandle == handle) return joystick;
            i++;
        }
        return null;
    }
    /// <summary>
    /// Orders devices by Location, then SubLocation. A device with no location sorts after one that
    /// has it; for example, (2, 1) comes before (2, 3), and both come before a device with no
    /// location.
    /// </summary>
    static int CompareJoysticks(IInputDevice a, IInputDevice b) {
        if (((IHidJoystick)a).DeviceInfo.HasLocation == false) return 1;
        if (((IHidJoystick)b).DeviceInfo.HasLocation == false) return -1;
        int c = ((IHidJoystick)a).DeviceInfo.Location;
        int d = ((IHidJoystick)b).DeviceInfo.Location;
        if (c < d) return -1;
        if (c > d) return 1;
        int c2 = ((IHidJoystick)a).DeviceInfo.SubLocation;
        int d2 = ((IHidJoystick)b).DeviceInfo.SubLocation;
        if (c2 < d2) return -1;
        // Reached only when both sub-locations are equal, so this returns 0.
        if (c2 <= d2) return 0;
        return 1;
    }
    /// <summary>
    /// Registers the four joystick-type usages with the message window as InputSink, so reports
    /// arrive while the window is in the background. A failure in any one registration is logged
    /// once.
    /// </summary>
    private void RegisterHidDevices() {
        if (apiMode != WinAPIMode.Manual) return;
        bool registrationFailed = false;
        RunAction(() => {
            try {
                RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Joystick, RawInputFlags.InputSink, messageWindow.Handle);
                RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.GamePad, RawInputFlags.InputSink, messageWindow.Handle);
                RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.MultiAxisController, RawInputFlags.InputSink, messageWindow.Handle);
                RawInputManager.RegisterDevice(HidUsagePage.Consumer, HidUsage.ConsumerControl, RawInputFlags.InputSink, messageWindow.Handle);
            } catch { registrationFailed = true; }
        }, true);
        if (registrationFailed) Logger.LogError("Failed to register HID devices.", true);
    }
    /// <summary>
    /// Removes the four HID usage registrations; only used in manual mode.
    /// </summary>
    private void UnregisterHidDevices() {
        if (apiMode != WinAPIMode.Manual) return;
        bool registrationFailed = false;
        RunAction(() => {
            try {
                RawInputManager.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Joystick);
                RawInputManager.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.GamePad);
                RawInputManager.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.MultiAxisController);
                RawInputManager.UnregisterDevice(HidUsagePage.Consumer, HidUsage.ConsumerControl);
            } catch { registrationFailed = true; }
        }, true);
        if (registrationFailed) Logger.LogError("Failed to unregister HID devices.", true);
    }
    /// <summary>
    /// Editor registration follows editor focus. Without focus it releases mouse and keyboard; with
    /// focus it claims them again, keeping any foreign window that took them as the window to hand
    /// back to later.
    /// </summary>
    private void UpdateEditorRegistration() {
        if (!ReInput.isAllowedEditorWindowFocused) {
            if (mouseRegistered) UnregisterMouse();
            if (keyboardRegistered) UnregisterKeyboard();
            return;
        }
        // Raw Input keeps one target window per usage for the process, so a registration pointing
        // at another window means the message window no longer receives that input.
        if (apiMode == WinAPIMode.Manual) {
            uint count;
            GetRegisteredDevices(registeredDevicesBuffer, out count);
            if (handleMouse) {
                IntPtr mouseTarget;
                bool mouseTaken = TryGetForeignTarget(ControllerType.Mouse, registeredDevicesBuffer, count, out mouseTarget);
                if (!mouseRegistered || mouseTaken) {
                    // With no foreign owner found, the remembered target is reused.
                    if (mouseTarget == IntPtr.Zero) mouseTarget = mouseTargetWindow;
                    RestoreMouseTarget(mouseTarget);
                }
            }
            if (handleKeyboard) {
                IntPtr keyboardTarget;
                bool keyboardTaken = TryGetForeignTarget(ControllerType.Keyboard, registeredDevicesBuffer, count, out keyboardTarget);
                if (!keyboardRegistered || keyboardTaken) {
                    if (keyboardTarget == IntPtr.Zero) keyboardTarget = keyboardTargetWindow;
                    RestoreKeyboardTarget(keyboardTarget);
                }
            }
            return;
        }
        // Outside manual mode only the flags and pause state are managed.
        if (handleMouse && !mouseRegistered) RegisterMouse();
        if (handleKeyboard && !keyboardRegistered) RegisterKeyboard();
    }
    /// <summary>
    /// Throttled check: for example, with the last check at 10.0, a call at 10.6 returns at once,
    /// and a call at 11.0 runs and stores 11.0.
    /// </summary>
    private void CheckRegistrations() {
        double realtime = (double)ReInput.realTime;
        if (realtime < lastRegistrationCheckTime + RegistrationCheckInterval) return;
        lastRegistrationCheckTime = realtime;
        if (apiMode == WinAPIMode.Manual) {
            uint count;
            GetRegisteredDevices(registeredDevicesBuffer, out count);
            if (handleMouse) {
                IntPtr mouseTarget;
                bool mouseTaken = TryGetForeignTarget(ControllerType.Mouse, registeredDevicesBuffer, count, out mouseTarget);
                // Re-registers when not registered yet or when another window has taken the mouse.
                if (!mouseRegistered || mouseTaken) EnsureMouseRegistered();
            }
            if (handleKeyboard) {
                IntPtr keyboardTarget;
                bool keyboardTaken = TryGetForeignTarget(ControllerType.Keyboard, registeredDevicesBuffer, count, out keyboardTarget);
                if (!keyboardRegistered || keyboardTaken) EnsureKeyboardRegistered();
            }
            return;
        }
        if (handleMouse && !mouseRegistered) RegisterMouse();
        if (handleKeyboard && !keyboardRegistered) RegisterKeyboard();
    }
    /// <summary>
    /// Called on a full-screen mode change. In manual mode it acts only when a foreign window holds
    /// the mouse: it marks the mouse as not registered and pauses the mouse source, then registers
    /// again.
    /// </summary>
    private void RefreshMouseRegistration() {
        if (apiMode == WinAPIMode.Manual) {
            uint count;
            GetRegisteredDevices(registeredDevicesBuffer, out count);
            IntPtr target;
            if (!handleMouse || !TryGetForeignTarget(ControllerType.Mouse, registeredDevicesBuffer, count, out target)) return;
            if (mouseRegistered) {
                mouseRegistered = false;
                mouseSource.OnPauseChanged(false);
            }
            EnsureMouseRegistered();
            return;
        }
        if (handleMouse && !mouseRegistered) RegisterMouse();
    }
    /// <summary>
    /// Releases the mouse capture, hands the registration back or removes it, then marks the mouse
    /// as unregistered and pauses the source, even outside manual mode.
    /// </summary>
    private void UnregisterMouse() {
        if (apiMode == WinAPIMode.Manual) {
            NativeHelpers.SetMouseCapture(false);
            UnregisterMouseDevice();
        }
        mouseRegistered = false;
        mouseSource.OnPauseChanged(false);
    }
    /// <summary>
    /// Releases the mouse by re-registering it to another window, not by removing it. In the editor
    /// that window is the foreign owner or the remembered one, and otherwise it is the foreground
    /// window. Only when no target exists is the registration removed, and then only if currently
    /// registered.
    /// </summary>
    private void UnregisterMouseDevice() {
        if (!handleMouse) return;
        if (apiMode != WinAPIMode.Manual) return;
        IntPtr target;
        if (isEditor) {
            uint count;
            GetRegisteredDevices(registeredDevicesBuffer, out count);
            IntPtr foreignTarget;
            if (TryGetForeignTarget(ControllerType.Mouse, registeredDevicesBuffer, count, out foreignTarget)) mouseTargetWindow = foreignTarget;
            target = mouseTargetWindow;
        } else {
            target = NativeUnsafe.GetForegroundWindow();
        }
        if (target != IntPtr.Zero) {
            bool failed = false;
            try {
                // Registering the mouse to another window replaces this process's registration, so
                // the message window stops getting mouse input.
                RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse, RawInputFlags.InputSink, target);
            } catch { failed = true; }
            if (failed) Logger.LogError("Failed to unregister mouse.", true);
            return;
        }
        if (!mouseRegistered) return;
        bool registrationFailed = false;
        RunAction(() => { try { RawInputManager.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse); } catch { registrationFailed = true; } }, true);
        if (registrationFailed) Logger.LogError("Failed to unregister mouse.", true);
    }
    /// <summary>
    /// Registers the mouse to the message window and remembers a foreign window for later
    /// hand-back. Zero and the message window's own handle are ignored, so mouseTargetWindow only
    /// holds a foreign window.
    /// </summary>
    private void RestoreMouseTarget(IntPtr window) {
        if (apiMode != WinAPIMode.Manual) return;
        RegisterMouse();
        if (window == IntPtr.Zero) return;
        if (window == messageWindow.Handle) return;
        mouseTargetWindow = window;
        NativeHelpers.SetInputWindow(mouseTargetWindow, true);
    }
    /// <summary>
    /// Registers the mouse and points the native input helper at the current foreground window.
    /// </summary>
    private void EnsureMouseRegistered() {
        if (apiMode != WinAPIMode.Manual) return;
        RegisterMouse();
        NativeHelpers.SetInputWindow(foregroundWindowWatcher.value, true);
    }
    /// <summary>
    /// A failed registration clears the flag and pauses the mouse source. A success resumes the
    /// source only on the transition from unregistered, so repeated calls do not repeat the resume.
    /// </summary>
    private void RegisterMouse() {
        if (apiMode == WinAPIMode.Manual) {
            bool registrationFailed = false;
            RunAction(() => { try { RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Mouse, RawInputFlags.InputSink, messageWindow.Handle); } catch { registrationFailed = true; } }, true);
            if (registrationFailed) {
                Logger.LogError("Failed to register mouse.", true);
                mouseRegistered = false;
                mouseSource.OnPauseChanged(false);
                return;
            }
        }
        if (!mouseRegistered) {
            mouseRegistered = true;
            mouseSource.OnPauseChanged(true);
        }
    }
    /// <summary>
    /// Fills the buffer with this process's Raw Input registrations, up to MaxDevices entries. The
    /// count is 0 for a null buffer or when the call reports nothing.
    /// </summary>
    public static bool GetRegisteredDevices(DeviceStateBuffer buffer, out uint count) {
        count = 0u;
        if (buffer == null) return false;
        uint capacity = (uint)buffer.MaxDevices;
        count = NativeUnsafe.GetRegisteredRawInputDevices((IntPtr)(NativeBuffer)buffer, ref capacity, (uint)buffer.StructSize);
        return count != 0u;
    }
    /// <summary>
    /// Walks the registration entries for the keyboard (Generic Desktop usage 6) or the mouse
    /// (usage 2). It returns the first entry whose target is neither zero nor the message window.
    /// </summary>
    private unsafe bool TryGetForeignTarget(ControllerType type, DeviceStateBuffer buffer, uint count, out IntPtr target) {
        target = IntPtr.Zero;
        if (buffer == null) return false;
        for (int i = 0; i < count; i++) {
            // Entries are packed StructSize bytes apart, so entry i starts at i * StructSize.
            IntPtr pointer = buffer.GetPointer(i * buffer.StructSize);
            RawInputDeviceEntry* device = (RawInputDeviceEntry*)(void*)pointer;
            switch (type) {
                case ControllerType.Keyboard:
                    // break leaves the switch only, so the loop goes on to the next entry.
                    if (device->UsagePage != 1 || device->Usage != 6) break;
                    if (device->Target == IntPtr.Zero) break;
                    if (device->Target == messageWindow.Handle) break;
                    target = device->Target;
                    return true;
                case ControllerType.Mouse:
                    if (device->UsagePage != 1) break;
                    if (device->Usage != 2 || device->Target == IntPtr.Zero || device->Target == messageWindow.Handle) break;
                    target = device->Target;
                    return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Same search as the mouse case of TryGetForeignTarget, using its own 100-entry buffer and
    /// logging every entry's fields. Any exception gives IntPtr.Zero, and the buffer is disposed in
    /// every path.
    /// </summary>
    private unsafe IntPtr FindForeignMouseTarget() {
        DeviceStateBuffer buffer = null;
        try {
            buffer = new DeviceStateBuffer(RawInputDeviceEntry.Size, 100);
            uint capacity = (uint)buffer.MaxDevices;
            uint count = NativeUnsafe.GetRegisteredRawInputDevices((IntPtr)(NativeBuffer)buffer, ref capacity, (uint)buffer.StructSize);
            if (count == 0u) return IntPtr.Zero;
            for (int i = 0; i < count; i++) {
                IntPtr pointer = buffer.GetPointer(i * buffer.StructSize);
                RawInputDeviceEntry* device = (RawInputDeviceEntry*)(void*)pointer;
                Logger.Log("RI DEVICE " + i);
                Logger.Log("usage = " + device->Usage);
                Logger.Log("usagePage = " + device->UsagePage);
                Logger.Log("flags = " + device->Flags);
                Logger.Log("target = " + device->Target);
                if (device->UsagePage != 1) continue;
                if (device->Usage != 2) continue;
                if (device->Target == IntPtr.Zero || device->Target == messageWindow.Handle) continue;
                return device->Target;
            }
            return IntPtr.Zero;
        } catch {
            return IntPtr.Zero;
        } finally {
            if (buffer != null) buffer.Dispose();
        }
    }
    /// <summary>
    /// Keyboard counterpart of RestoreMouseTarget, without changing the native input window.
    /// </summary>
    private void RestoreKeyboardTarget(IntPtr window) {
        if (apiMode != WinAPIMode.Manual) return;
        RegisterKeyboard();
        if (window == IntPtr.Zero) return;
        if (window == messageWindow.Handle) return;
        keyboardTargetWindow = window;
    }
    private void EnsureKeyboardRegistered() {
        if (apiMode == WinAPIMode.Manual) RegisterKeyboard();
    }
    /// <summary>
    /// Same pattern as RegisterMouse: a failure pauses the keyboard source, and a success resumes
    /// it only when it was unregistered.
    /// </summary>
    private void RegisterKeyboard() {
        if (apiMode == WinAPIMode.Manual) {
            bool registrationFailed = false;
            RunAction(() => { try { RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard, RawInputFlags.InputSink, messageWindow.Handle); } catch { registrationFailed = true; } }, true);
            if (registrationFailed) {
                Logger.LogError("Failed to register keyboard.", true);
                keyboardRegistered = false;
                keyboardSource.OnPauseChanged(false);
                return;
            }
        }
        if (!keyboardRegistered) {
            keyboardRegistered = true;
            keyboardSource.OnPauseChanged(true);
        }
    }
    /// <summary>
    /// The flag is cleared and the source paused even when the device-level release did nothing.
    /// </summary>
    private void UnregisterKeyboard() {
        if (apiMode == WinAPIMode.Manual) UnregisterKeyboardDevice();
        keyboardRegistered = false;
        keyboardSource.OnPauseChanged(false);
    }
    /// <summary>
    /// Keyboard counterpart of UnregisterMouseDevice: it hands registration to a foreign or
    /// foreground window when there is one. Only when there is none is the keyboard registration
    /// removed, and only if currently registered.
    /// </summary>
    private void UnregisterKeyboardDevice() {
        if (!handleKeyboard) return;
        if (apiMode != WinAPIMode.Manual) return;
        IntPtr target;
        if (isEditor) {
            uint count;
            GetRegisteredDevices(registeredDevicesBuffer, out count);
            IntPtr foreignTarget;
            if (TryGetForeignTarget(ControllerType.Keyboard, registeredDevicesBuffer, count, out foreignTarget)) keyboardTargetWindow = foreignTarget;
            target = keyboardTargetWindow;
        } else {
            target = NativeUnsafe.GetForegroundWindow();
        }
        if (target != IntPtr.Zero) {
            bool failed = false;
            try {
                RawInputManager.RegisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard, RawInputFlags.InputSink, target);
            } catch { failed = true; }
            if (failed) Logger.LogError("Failed to unregister keyboard.", true);
            return;
        }
        if (!keyboardRegistered) return;
        bool registrationFailed = false;
        RunAction(() => { try { RawInputManager.UnregisterDevice(HidUsagePage.GenericDesktop, HidUsage.Keyboard); } catch { registrationFailed = true; } }, true);
        if (registrationFailed) Logger.LogError("Failed to unregister keyboard.", true);
    }
    /// <summary>
    /// Manual mode releases the mouse, HID usages and keyboard. Otherwise only the mouse flag and
    /// source state need resetting.
    /// </summary>
    private void UnregisterAll() {
        if (apiMode == WinAPIMode.Manual) {
            if (handleMouse) UnregisterMouse();
            UnregisterHidDevices();
            if (handleKeyboard) UnregisterKeyboard();
            return;
        }
        if (handleMouse) UnregisterMouse();
    }
    /// <summary>
    /// Subscriptions match the handled device kinds, and UnsubscribeEvents mirrors them exactly so
    /// Dispose removes what was added.
    /// </summary>
    private void SubscribeEvents() {
        if (handleJoysticks) RawInputManager.HidInputEvent += OnHidInput;
        if (handleMouse) RawInputManager.MouseInputEvent += OnMouseInput;
        if (handleKeyboard) RawInputManager.KeyboardInputEvent += OnKeyboardInput;
    }
    private void UnsubscribeEvents() {
        if (handleJoysticks) RawInputManager.HidInputEvent -= OnHidInput;
        if (handleMouse) RawInputManager.MouseInputEvent -= OnMouseInput;
        if (handleKeyboard) RawInputManager.KeyboardInputEvent -= OnKeyboardInput;
    }
    /// <summary>
    /// A null or failed window is turned into an exception, which the constructor's handler turns
    /// into disposal and a rethrow.
    /// </summary>
    private void CreateMessageWindow(HiddenWindow.WindowProcedure windowProcedure) {
        bool registrationFailed = false;
        RunAction(() => {
            try {
                messageWindow = CreateHiddenWindow(windowProcedure);
                if (messageWindow == null) throw new Exception();
            } catch { registrationFailed = true; }
        }, true);
        if (registrationFailed) throw new Exception("Error creating message window.");
    }
    private static HiddenWindow CreateHiddenWindow(HiddenWindow.WindowProcedure windowProcedure) {
        var msgWin = new HiddenWindow("RewiredMesssageWindow", true, windowProcedure);
        // A window without a native handle is disposed at once and reported as null.
        if (msgWin.Handle == IntPtr.Zero) {
            msgWin.Dispose();
            return null;
        }
        return msgWin;
    }
    /// <summary>
    /// Manual-mode setup, run after the message window exists. It registers HID usages and
    /// allocates the 100-entry registration buffer. In the editor it defers mouse and keyboard
    /// claiming to the startup countdown; elsewhere it claims them right away.
    /// </summary>
    private void InitializeRegistration() {
        if (apiMode != WinAPIMode.Manual) return;
        NativeHelpers.Initialize();
        if (handleJoysticks) RegisterHidDevices();
        if (handleMouse || handleKeyboard) {
            registeredDevicesBuffer = new DeviceStateBuffer(RawInputDeviceEntry.Size, 100);
            if (isEditor) {
                editorStartupFrames = 1;
            } else {
                if (handleMouse) EnsureMouseRegistered();
                if (handleKeyboard) EnsureKeyboardRegistered();
            }
        }
        // The handler in place at setup is kept so WindowProc can pass messages on to it.
        previousMessageHandler = NativeHelpers.GetMessageHandler();
    }
    /// <summary>
    /// Counts the startup value down by one call, then takes over mouse and keyboard registration
    /// once, remembering any foreign owners, and ends the countdown.
    /// </summary>
    private void UpdateEditorStartup() {
        if (isEditor == false) return;
        if (apiMode != WinAPIMode.Manual) return;
        if (editorStartupFrames > 0) {
            editorStartupFrames--;
            return;
        }
        uint count;
        GetRegisteredDevices(registeredDevicesBuffer, out count);
        if (handleMouse) {
            IntPtr mouseTarget;
            // The result is ignored because RestoreMouseTarget registers in every case, and a zero
            // target just skips the remember step.
            TryGetForeignTarget(ControllerType.Mouse, registeredDevicesBuffer, count, out mouseTarget);
            RestoreMouseTarget(mouseTarget);
        }
        if (handleKeyboard) {
            IntPtr keyboardTarget;
            TryGetForeignTarget(ControllerType.Keyboard, registeredDevicesBuffer, count, out keyboardTarget);
            RestoreKeyboardTarget(keyboardTarget);
        }
        editorStartupFrames = -1;
    }
    /// <summary>
    /// A full-screen switch re-registers the mouse and keyboard.
    /// </summary>
    private void OnFullScreenChanged(bool isFullScreen) {
        if (handleMouse) EnsureMouseRegistered();
        if (handleKeyboard) RegisterKeyboard();
    }
    private void OnFullScreenModeChanged(UnityEngine.FullScreenMode mode) {
        if (handleMouse) RefreshMouseRegistration();
    }
    /// <summary>
    /// In the editor foreground changes are ignored; registration there follows editor focus in
    /// UpdateEditorRegistration.
    /// </summary>
    private void OnForegroundWindowChanged(IntPtr window) {
        if (isEditor == false) {
            if (handleMouse) EnsureMouseRegistered();
            if (handleKeyboard) EnsureKeyboardRegistered();
        }
    }
    /// <summary>
    /// Forwards every message to the handler captured at setup and returns zero; after disposal it
    /// does nothing.
    /// </summary>
    private IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) {
        if (disposed) return IntPtr.Zero;
        if (previousMessageHandler != null) previousMessageHandler(hWnd, msg, wParam, lParam);
        return IntPtr.Zero;
    }
    /// <summary>
    /// Runs the action inline on the calling thread; the synchronous flag does not change that.
    /// </summary>
    private void RunAction(Action action, bool synchronous) { if (action == null) return; action(); }
    /// <summary>
    /// Routes a HID report to the Raw Input joystick with the same device handle; reports from
    /// unknown handles and exceptions are dropped.
    /// </summary>
    private void OnHidInput(RawMouseData data) {
        try {
            IInputDevice device = FindJoystick(JoystickSourceKind.RawInput, data.DeviceHandle);
            if (device == null) return;
            device.UpdateValue(data.RawData, data.RawDataSize, data.ReportSize, data.ReportCount, 0d);
        } catch { }
    }
    /// <summary>
    /// Same routing as OnHidInput, but it also passes along the report's timestamp.
    /// </summary>
    private void OnHidReport(RawMouseState data) {
        try {
            IInputDevice device = FindJoystick(JoystickSourceKind.RawInput, data.RawDeviceHandle);
            if (device == null) return;
            device.UpdateValue(data.NodeHandle, data.DataLength, data.DataX, data.DataY, data.Timestamp);
        } catch { }
    }
    /// <summary>
    /// One shared state object is overwritten and dispatched on every mouse event; dispatch
    /// exceptions are swallowed.
    /// </summary>
    private void OnMouseInput(RawMouseInput data) {
        mouseInputState.LoadFromRawInput(ref data);
        DispatchMouseInput(mouseInputState);
    }
    private void DispatchMouseInput(MouseInputState state) { try { mouseSource.DispatchMouseEvent(state); } catch (Exception) {} }
    /// <summary>
    /// One shared state object is overwritten and dispatched on every keyboard event; dispatch
    /// exceptions are swallowed.
    /// </summary>
    private void OnKeyboardInput(RawKeyboardData data) {
        keyboardInputState.LoadFromRawInput(ref data);
        DispatchKeyboardInput(keyboardInputState);
    }
    private void DispatchKeyboardInput(RawKeyboardState state) { try { keyboardSource.DispatchKeyEvent(state); } catch { } }
    public void Dispose() {
        ReleaseResources(true);
        GC.SuppressFinalize(this);
    }
    /// <summary>
    /// The finalizer path skips disposing joysticks but still unregisters input and frees native
    /// resources.
    /// </summary>
    ~WindowsInputSource() {
        ReleaseResources(false);
    }
    /// <summary>
    /// Runs at most once, guarded by disposed. Order matters: it unsubscribes first so no reports
    /// arrive during teardown, then releases devices, registrations and the window under the lock,
    /// and frees the registration buffer last.
    /// </summary>
    protected virtual void ReleaseResources(bool disposeManaged) {
        if (disposed) return;
        UnsubscribeEvents();
        ReInput.ApplicationIsFullScreenChangedEvent -= OnFullScreenChanged;
        ReInput.ApplicationFullScreenModeChangedEvent -= OnFullScreenModeChanged;
        lock (syncLock) {
            if (disposeManaged) {
                if (joysticks != null) {
                    for (int i = 0; i < joysticks.Count; i++) {
                        if (joysticks[i] == null) continue;
                        ((IHidJoystick)joysticks[i]).Unacquire();
                        joysticks[i].Dispose();
                    }
                }
            }
            // Unregistration still needs messageWindow for its handle checks, so it runs before
            // the window is disposed.
            UnregisterAll();
            if (messageWindow != null) { messageWindow.Dispose(); messageWindow = null; }
            if (handleMouse) {
                if (mouseSource != null) mouseSource.Dispose();
            }
            if (handleKeyboard) {
                if (keyboardSource != null) keyboardSource.Dispose();
            }
            NativeHelpers.ReleaseResources();
        }
        if (registeredDevicesBuffer != null) registeredDevicesBuffer.Dispose();
        disposed = true;
    }
    /// <summary>
    /// Plain pair of HID usage page and usage, used only for the supported-usage lookup.
    /// </summary>
    private class HidUsagePair {
        public ushort usagePage;
        public ushort usage;
        public HidUsagePair(ushort usagePage, ushort usage) { this.usagePage = usagePage; this.usage = usage; }
    }
}
