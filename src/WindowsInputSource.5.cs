/*
 * Reads game controllers, mouse and keyboard through Windows Raw Input and HID and passes their
 * input on. The constructor records settings, creates the message window and registrations when
 * mode selects it, builds the first joystick list and subscribes to the report events. After that,
 * report events are routed to joysticks by device handle, and mouse and keyboard reports are
 * copied into reused event objects and handed to the unified devices. The joystick list is rebuilt
 * in two steps that share syncRoot: TryRefreshJoysticks fills pendingJoysticks, then
 * ApplyPendingJoysticks swaps it in. Update polls the active-window watcher and drives the delayed
 * editor registration.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;

internal class WindowsInputSource : System.IDisposable, Rewired.Interfaces.IInputSource
{
    /// <summary>
    /// The live joystick list. It is only cleared and refilled in place, so the read-only view in
    /// joysticksReadOnly, which wraps this same list, always shows the current contents.
    /// </summary>
    private List<IUpdatableInput> joysticks;
    /// <summary>
    /// The list built by TryRefreshJoysticks, waiting for ApplyPendingJoysticks to merge it into
    /// joysticks while holding syncRoot.
    /// </summary>
    private List<IUpdatableInput> pendingJoysticks;
    private ReadOnlyCollection<IUpdatableInput> joysticksReadOnly;
    private UnifiedMouseDevice unifiedMouse;
    private KeyboardInputSource unifiedKeyboard;
    private Rewired.Data.ConfigVars configVars;
    private Rewired.Config.UpdateLoopSetting updateLoopSetting;
    private readonly bool isEditor;
    private readonly bool handleJoysticks;
    private readonly bool handleMouse;
    private readonly bool handleKeyboard;
    private readonly bool useCustomDrivers;
    /// <summary>
    /// Tracks whether the mouse counts as registered. RegisterMouse and UnregisterMouse change it
    /// and send OnFocusChanged to the unified mouse when they do.
    /// </summary>
    private bool mouseRegistered;
    private bool keyboardRegistered;
    private bool devicesChanged;
    private int lastDeviceCount;
    private readonly object syncRoot;
    private readonly RawInputMode mode; // a constant
    /// <summary>
    /// Counts Update calls left before the deferred editor registration runs. A value of -1 means
    /// nothing is pending; it is set to 1 only in the editor during InitializeDeviceRegistration.
    /// </summary>
    private int registrationDelay;
    private RawDataBuffer rawDeviceBuffer;
    /// <summary>
    /// The last window other than the message window found holding the mouse registration. It is
    /// used as a fallback when no such registration is found later.
    /// </summary>
    private IntPtr mouseTargetWindow;
    private IntPtr keyboardTargetWindow;
    private Rewired.Utils.Classes.Utility.ValueWatcher<IntPtr> activeWindowWatcher;
    /// <summary>
    /// Every watcher polled once per Update, in array order; it currently holds only the
    /// active-window watcher.
    /// </summary>
    private Rewired.Utils.Classes.Utility.ValueWatcher[] valueWatchers;
    private MessageWindow messageWindow;
    private RawInputCallbackHolder windowProcCallback;
    /// <summary>
    /// This field is static but assigned in each constructor, so every new instance overwrites the
    /// query the others use in QueryDeviceCount.
    /// </summary>
    private static NativeRawInputInterop.DeviceListQuery deviceListQuery;
    private NativeRawInputInterop.NativeDeviceFactory nativeDeviceInfo;
    private Rewired.Utils.Classes.Data.NativeBuffer deviceQueryBuffer;
    /// <summary>
    /// The (usage page, usage) pairs a device must match to become a joystick. The static
    /// constructor fills it.
    /// </summary>
    private static HidUsage[] supportedUsages;
    private readonly MouseEvent mouseEvent;
    private readonly KeyboardEvent keyboardEvent;
    private bool disposed;

    /// <summary>
    /// An immutable-by-convention pair of HID usage page and usage, compared field by field in
    /// IsSupportedUsage.
    /// </summary>
    private class HidUsage
    {
        public ushort usagePage;
        public ushort usage;

        public HidUsage(ushort usagePage, ushort usage)
        {
            this.usagePage = usagePage;
            this.usage = usage;
        }
    }

    public WindowsInputSource(Rewired.Data.ConfigVars configVars, bool handleJoysticks, bool useCustomDrivers, UnifiedMouseDevice unifiedMouse, KeyboardInputSource unifiedKeyboard)
    {
        // syncRoot and the event objects are created before the try block, because the catch calls
        // Dispose and ReleaseResources locks on syncRoot.
        syncRoot = new object();
        registrationDelay = -1;
        mouseEvent = new MouseEvent();
        keyboardEvent = new KeyboardEvent();
        try
        {
            this.configVars = configVars;
            updateLoopSetting = configVars.updateLoop;
            // The watcher starts with the current cached active window and polls the same getter
            // on each Update. A change raises OnActiveWindowChanged.
            activeWindowWatcher = new Rewired.Utils.Classes.Utility.ValueWatcher<IntPtr>(UserWindowApi.GetCachedActiveWindow(), new Func<IntPtr>(UserWindowApi.GetCachedActiveWindow), true);
            activeWindowWatcher.ChangedEvent += OnActiveWindowChanged;
            valueWatchers = new Rewired.Utils.Classes.Utility.ValueWatcher[1] { activeWindowWatcher };
            this.handleJoysticks = handleJoysticks;
            this.useCustomDrivers = useCustomDrivers;
            this.unifiedMouse = unifiedMouse;
            this.unifiedKeyboard = unifiedKeyboard;
            handleMouse = unifiedMouse != null;
            handleKeyboard = unifiedKeyboard != null;
            isEditor = Rewired.ReInput.isEditor;
            joysticks = new System.Collections.Generic.List<IUpdatableInput>();
            joysticksReadOnly = new System.Collections.ObjectModel.ReadOnlyCollection<IUpdatableInput>((System.Collections.Generic.IList<IUpdatableInput>)joysticks);
            pendingJoysticks = new System.Collections.Generic.List<IUpdatableInput>();
            deviceListQuery = new NativeRawInputInterop.DeviceListQuery
            {
                Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeRawInputInterop.DeviceListQuery)),
                Present = true,
                DeviceInterface = true,
                AllClasses = false,
                Profile = true,
                ParentWindow = System.IntPtr.Zero
            };
            nativeDeviceInfo = NativeRawInputInterop.NativeDeviceFactory.Create();
            // The buffer is sized to the native device-info structure, and that size is written at
            // offset 0 before the buffer is handed to the native count query.
            deviceQueryBuffer = new Rewired.Utils.Classes.Data.NativeBuffer((int)nativeDeviceInfo.Size);
            deviceQueryBuffer.Write(nativeDeviceInfo.Size, 0);
            // In message-window mode the window must exist before InitializeDeviceRegistration,
            // because every registration there targets messageWindow.Handle.
            if (mode == RawInputMode.MessageWindow)
            {
                CreateMessageWindow(new MessageWindow.MessageWindowParams(WindowProc));
                InitializeDeviceRegistration();
            }
            if (handleJoysticks)
            {
                try
                {
                    InitializeRawInput();
                    // The initial list is built with createGeneric true and merged into the empty
                    // joysticks list, which also assigns ids in sorted order.
                    UpdateJoystickList(ref joysticks, GetJoystickList(true));
                }
                catch (System.Exception ex)
                {
                    // An exception whose Data holds the string "sandbox" under key 1 gets an extra
                    // warning before it is rethrown. Any other exception is rethrown unchanged.
                    if (((ex.Data != null) && ex.Data.Contains(1)))
                    {
                        string reason = ex.Data[1] as string;
                        if ((reason == "sandbox"))
                        {
                            Rewired.Logger.LogWarning("Detected possible sandbox. Raw Input does not work correctly in a sandbox with default security settings.");
                        }
                    }
                    throw;
                }
            }
            SubscribeEvents();
            Rewired.ReInput.ApplicationIsFullScreenChangedEvent += (OnFullScreenChanged);
            Rewired.ReInput.ApplicationFullScreenModeChangedEvent += (OnFullScreenModeChanged);
        }
        catch (System.Exception ex54)
        {
            // Any failure in construction releases whatever was set up so far, such as
            // subscriptions, registrations and the message window, and then rethrows to the
            // caller.
            Dispose();
            throw ex54;
        }
    }
    public void InitializeRawInput()
    {
    }
    /// <summary>
    /// The second step of a refresh. It merges the list prepared by TryRefreshJoysticks into the
    /// live list, disposing joysticks that are gone, and then empties pendingJoysticks. The merge
    /// copies pending entries into a separate sorted array, so clearing pendingJoysticks afterwards
    /// leaves the live list intact.
    /// </summary>
    public void ApplyPendingJoysticks()
    {
        // HID Joysticks
        if (handleJoysticks)
        {
            lock (syncRoot)
            {
                // Update the list of controllers
                UpdateJoystickList(ref joysticks, pendingJoysticks);
                pendingJoysticks.Clear();
            }
        }

        // The keyboard registration is renewed after every device refresh. devicesChanged is
        // cleared last, whether or not joysticks are handled.
        if (handleKeyboard)
        {
            RegisterKeyboard();
        }

        devicesChanged = false;
    }
    /// <summary>
    /// The first step of a refresh. It always returns true. When the native layer reports device
    /// changes, it waits 250 ms while holding the lock before it enumerates, and then replaces
    /// pendingJoysticks with a freshly built list.
    /// </summary>
    public bool TryRefreshJoysticks()
    {
        bool retVal = default(bool);

        lock (syncRoot)
        {
            if (CheckDeviceChanges())
            {
                System.Threading.Thread.Sleep((int)250);
            }

            pendingJoysticks = GetJoystickList(false);
            retVal = true;
        }

        return retVal;
    }
    /// <summary>
    /// Compares a fresh device count with the stored one and stores the new value. For example, a
    /// stored 3 and a query of 4 returns true and stores 4, and a second call that again sees 4
    /// returns false. A failed query counts as 0.
    /// </summary>
    public bool HasDeviceCountChanged()
    {
        int test = QueryDeviceCount();
        if ((test != lastDeviceCount))
        {
            lastDeviceCount = test;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Any exception from the native check is treated as "no change".
    /// </summary>
    public bool CheckDeviceChanges()
    {
        try
        {
            return MappingLoader.CheckDeviceChanges();
        }
        catch
        {
        }
        return false;
    }
    /// <summary>
    /// Only marks that a refresh is due. The flag is cleared in ApplyPendingJoysticks and only when
    /// joysticks are handled.
    /// </summary>
    public void SystemDeviceDisconnected()
    {
        if (handleJoysticks)
        {
            devicesChanged = true;
        }
    }
    public void SystemDeviceConnected()
    {
        if (handleJoysticks)
        {
            devicesChanged = true;
        }
    }
    /// <summary>
    /// Watchers run first, so a window change re-registers the mouse before the editor logic below
    /// checks registrations.
    /// </summary>
    public void Update()
    {
        for (int i = 0; i < valueWatchers.Length; i++)
        {
            valueWatchers[i].Update();
        }

        // In the editor with registrationDelay set to 1, the first call lowers it to 0 and returns
        // at the next check. The second call runs the registration, sets it to -1 and then falls
        // through to RefreshRegistrations in the same call.
        if (registrationDelay >= 0)
        {
            UpdateEditorRegistration();
        }

        if (!isEditor)
        {
            return;
        }
        if (registrationDelay >= 0)
        {
            return;
        }
        if (handleKeyboard || handleMouse)
        {
            RefreshRegistrations();
        }
    }
    public void UpdateDevices(Rewired.UpdateLoopType updateLoop)
    {
        if (!handleJoysticks)
        {
            return;
        }

        // The count is read once, so the loop assumes the list is not replaced while it runs.
        // Every entry must cast to HidJoystick.
        int count = joysticks.Count;
        for (int i = 0; i < count; i++)
        {
            HidJoystick joystick = (HidJoystick)joysticks[i];
            if (joystick == null)
            {
                continue;
            }
            joystick.Update(updateLoop);
        }
    }
    public void UpdateFinished()
    {
        if (!handleJoysticks)
        {
            return;
        }

        int count = joysticks.Count;
        for (int i = 0; i < count; i++)
        {
            HidJoystick joystick = (HidJoystick)joysticks[i];
            if (joystick == null)
            {
                continue;
            }
            joystick.UpdateFinished();
        }
    }

    /// <summary>
    /// The as-cast succeeds only when T is IUpdatableInput, because IList&lt;T&gt; is invariant.
    /// Any other T gets null.
    /// </summary>
    public System.Collections.Generic.IList<T> GetJoysticks<T>() where T : class
    {
        return this.joysticksReadOnly as System.Collections.Generic.IList<T>;
    }

    /// <summary>
    /// Builds a new joystick list in two passes. The first pass goes over Raw Input HID entries and
    /// records each matched file name. The second pass, skipped when XInput is enabled, goes over
    /// native device records whose names were not matched. joystickId grows only on success, so ids
    /// stay contiguous: with three raw devices where the second is unsupported, the others get ids
    /// 0 and 1.
    /// </summary>
    private List<IUpdatableInput> GetJoystickList(bool createGeneric)
    {
        if (!handleJoysticks)
        {
            return new List<IUpdatableInput>();
        }

        RegisterJoystickUsages();
        List<IUpdatableInput> joystickList = new List<IUpdatableInput>();
        // The count is stored here so that HasDeviceCountChanged compares against the count seen
        // at this enumeration.
        lastDeviceCount = GetDeviceCount();
        List<HidDeviceEntry> rawDevices = RawInputApi.GetDevices(createGeneric);

        if (rawDevices == null) rawDevices = new System.Collections.Generic.List<HidDeviceEntry>();
        IList<MappingLoader.NativeDeviceRecord> deviceRecords;
        try
        {
            // A failure to read the records is logged, and the Raw Input pass goes on with an
            // empty record list, so FindDevice finds nothing.
            deviceRecords = MappingLoader.GetDeviceRecords();
        }
        catch (System.Exception ex)
        {
            deviceRecords = new List<MappingLoader.NativeDeviceRecord>();
            Rewired.Logger.LogError("Exception getting HID device list.\n" + ex);
        }

        var matchedNames = new List<string>();

        int joystickId = 0;
        for (int i = 0; i < rawDevices.Count; i++)
        {
            try
            {
                HidDeviceEntry rawDevice = rawDevices[i];
                if (rawDevices[i] == null) continue;
                if (rawDevice.DeviceType != RawDeviceType.Hid) continue;

                WindowsHidDevice hidDevice = rawDevice as WindowsHidDevice;
                if (hidDevice == null) continue;

                IUpdatableInput joystick = CreateRawInputJoystick(rawDevice.Handle, hidDevice, deviceRecords, matchedNames, joystickId);
                if (joystick == null) continue;
                joystickList.Add(joystick);
                joystickId++;
            }
            catch (System.Exception ex)
            {
                Rewired.Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional.\n" + ex.Message);
            }
        }

        if (configVars.useXInput)
        {
            return joystickList;
        }

        for (int i = 0; i < deviceRecords.Count; i++)
        {
            try
            {
                // Skip devices already matched through Raw Input
                string recordName = deviceRecords[i].Name;
                // Find returns null when no name matches case-insensitively, so only records
                // already claimed by the Raw Input pass are skipped here.
                if (!string.IsNullOrEmpty(matchedNames.Find(name => name.Equals(recordName, System.StringComparison.OrdinalIgnoreCase))))
                {
                    continue;
                }
                IUpdatableInput joystick = CreateDirectHidJoystick(deviceRecords[i], joystickId);
                if (joystick != null)
                {
                    joystickList.Add(joystick);
                    joystickId++;
                }
            }
            catch (System.Exception ex)
            {
                Rewired.Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional." + ex.Message);
            }
        }
        return joystickList;
    }
    /// <summary>
    /// Replaces the contents of current with replacement sorted by CompareJoysticks. Old entries
    /// whose InstanceId no longer appears are disposed, and reused instances survive. Ids follow
    /// the sorted position: a sorted [A, B, C] gives ids 0, 1 and 2. An empty replacement disposes
    /// and removes every current joystick.
    /// </summary>
    private static void UpdateJoystickList(ref List<IUpdatableInput> current, List<IUpdatableInput> replacement)
    {
        if (current == null) current = new System.Collections.Generic.List<IUpdatableInput>();
        if (replacement == null) replacement = new System.Collections.Generic.List<IUpdatableInput>();

        if (replacement.Count == 0)
        {
            // No joysticks so just clear them all.
            current.ForEach(DisposeJoystick);
            current.Clear();
            return;
        }

        int newCount = replacement.Count;
        int oldCount = current.Count;
        var sorted = replacement.ToArray();
        // The sort runs on a copy, so the order of the caller's replacement list is unchanged.
        Array.Sort(sorted, CompareJoysticks);
        for (int i = 0; i < oldCount; i++)
        {
            var old = current[i];
            if (old == null || Array.Find(sorted, joystick => ((HidJoystick)joystick).InstanceId == ((HidJoystick)old).InstanceId) != null)
            {
                continue;
            }
            old.Dispose();
        }
        // current is cleared and refilled instead of reassigned, so other views of the same list
        // keep seeing the new contents.
        current.Clear();
        for (int i = 0; i < newCount; i++)
        {
            if (sorted[i] == null) continue;
            sorted[i].SetJoystickId(i);
            current.Add(sorted[i]);
        }
    }
    /// <summary>
    /// Creates a joystick for one Raw Input HID device. The device's file name is recorded in
    /// matchedNames before the record lookup, so even a device whose lookup fails is kept out of
    /// the second pass. The name is removed only when the device needs direct HID access, which
    /// hands it to the second pass.
    /// </summary>
    private IUpdatableInput CreateRawInputJoystick(IntPtr rawHandle, WindowsHidDevice hidDevice, System.Collections.Generic.IList<MappingLoader.NativeDeviceRecord> deviceRecords, List<string> matchedNames, int joystickId)
    {
        ushort usagePage = (ushort)hidDevice.UsagePage;
        ushort usage = (ushort)hidDevice.Usage;
        string devicePath = hidDevice.DevicePath;

        bool isSupported = IsSupportedUsage(usagePage, usage);
        if (!isSupported) return null;

        string fileName = PathUtility.GetFileName(devicePath);
        if (string.IsNullOrEmpty(fileName)) return null;
        matchedNames.Add(fileName);
        HidDevice device = MappingLoader.FindDevice(deviceRecords, fileName, System.StringComparison.OrdinalIgnoreCase);
        if (device == null) return null;

        string productName = device.ReadProductName();
        string manufacturerName = device.ManufacturerName;

        var productGuid = Rewired.Utils.MiscTools.CreateHIDProductGuid(device.Attributes.VendorId, device.Attributes.ProductId);
        if (MappingSerializer.RequiresDirectHid(productGuid, productName, manufacturerName))
        {
            // Leave this device to the direct HID pass.
            matchedNames.RemoveAt(matchedNames.Count - 1);
            return null;
        }

        return CreateJoystick(HidSourceKind.RawInput, device, rawHandle, usagePage, usage, joystickId);
    }
    /// <summary>
    /// Used only for records the Raw Input pass did not claim. A device is accepted only if it has
    /// a supported usage and RequiresDirectHid is true. The source handle is zero, so FindJoystick
    /// never routes Raw Input reports to it.
    /// </summary>
    private IUpdatableInput CreateDirectHidJoystick(MappingLoader.NativeDeviceRecord record, int joystickId)
    {
        HidDevice device = MappingLoader.OpenDevice(record);
        if (device == null) return null;

        ushort usagePage = (ushort)device.Capabilities.UsagePage;
        ushort usage = (ushort)device.Capabilities.Usage;

        bool isSupported = IsSupportedUsage(usagePage, usage);
        if (!isSupported) return null;

        bool requiresDirectHid = MappingSerializer.RequiresDirectHid(Rewired.Utils.MiscTools.CreateHIDProductGuid(device.Attributes.VendorId, device.Attributes.ProductId), device.ReadProductName(), device.ManufacturerName);
        if (!requiresDirectHid) return null;

        return CreateJoystick(HidSourceKind.DirectHid, device, System.IntPtr.Zero, usagePage, usage, joystickId);
    }

    /// <summary>
    /// Shared final step of both passes. Devices outside usage page 1, or whose usage is not a
    /// game-controller usage, such as the consumer-control pair (12, 1), may only be served by a
    /// custom driver. When XInput is enabled, XInput devices are left out. A created joystick with
    /// no inputs is disposed and dropped.
    /// </summary>
    private IUpdatableInput CreateJoystick(HidSourceKind sourceKind, HidDevice device, System.IntPtr rawHandle, ushort usagePage, ushort usage, int joystickId)
    {
        bool customDriverOnly = (usagePage != 1) || !HidUsageHelper.GenericDesktop.IsGameControllerUsage(usage);

        string productName = device.ReadProductName();
        string manufacturerName = device.ManufacturerName;
        var productGuid = Rewired.Utils.MiscTools.CreateHIDProductGuid(device.Attributes.VendorId, device.Attributes.ProductId);

        // XInput
        if (configVars.useXInput)
        {
            bool isXInput = DeviceNameMatcher.IsXInputDevice(device.DevicePath, productName, manufacturerName, productGuid);
            if (isXInput)
            {
                return null;
            }
        }

        // The live joysticks list is passed so that an instance already open for the same device
        // is reused instead of opened again.
        IUpdatableInput joystick = CreateHidJoystick(sourceKind, rawHandle, joystickId, device, joysticks, customDriverOnly);
        if ((joystick == null) || (!joystick.HasInputs))
        {
            if ((joystick != null) && (!joystick.HasInputs))
            {
                joystick.Dispose();
            }
            return null;
        }

        return joystick;
    }
    /// <summary>
    /// A linear search of the static table. For example, (1, 5) matches, while (1, 6) has no entry
    /// and returns false.
    /// </summary>
    private bool IsSupportedUsage(ushort usagePage, ushort usage)
    {
        for (int i = 0; i < supportedUsages.Length; i++)
        {
            if (supportedUsages[i].usagePage != usagePage) continue;
            if (supportedUsages[i].usage != usage) continue;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Returns 0 when the native count throws.
    /// </summary>
    private int GetDeviceCount()
    {
        try
        {
            int num = MappingLoader.GetDeviceCount();
            return num;
        }
        catch
        {
        }
        return 0;
    }
    /// <summary>
    /// Uses the shared query structure and the prefilled buffer from the constructor. Returns 0 on
    /// any exception.
    /// </summary>
    private int QueryDeviceCount()
    {
        try
        {
            int result = MappingLoader.GetDeviceCount(ref deviceListQuery, deviceQueryBuffer);
            return result;
        }
        catch (Exception)
        {
        }
        return 0;
    }
    /// <summary>
    /// With custom drivers enabled, the method reuses an existing custom-driver joystick for the
    /// same DeviceId, or builds one from a driver found by vendor and product id. Without a custom
    /// joystick it falls back to a generic HidJoystick2, reusing a matching existing one. A reused
    /// joystick only gets its new id. An exception in the custom-driver part is logged as a warning
    /// and falls through to the generic part. An exception in the generic part returns null.
    /// </summary>
    private IUpdatableInput CreateHidJoystick(HidSourceKind sourceKind, IntPtr rawHandle, int joystickId, HidDevice device, System.Collections.Generic.List<IUpdatableInput> existingJoysticks, bool customDriverOnly)
    {
        // If not using custom drivers, only look for pre-existing HID devices
        if (customDriverOnly && !useCustomDrivers) return null;

        try
        {
            if (useCustomDrivers)
            {
                // Check for an existing custom driver joystick on the same device.
                if (existingJoysticks != null)
                {
                    for (int i = 0; i < existingJoysticks.Count; i++)
                    {
                        CustomDriverJoystick customJoystick = existingJoysticks[i] as CustomDriverJoystick;
                        if ((customJoystick == null) || (customJoystick.Driver == null)) continue;
                        if (device.DeviceId != customJoystick.Device.DeviceId) continue; // not same device
                        customJoystick.SetJoystickId(joystickId);
                        return customJoystick;
                    }
                }
                int driverId = Rewired.HID.Drivers.HIDDeviceDriver.FindDriverId(device.Attributes.VendorId, device.Attributes.ProductId);
                if (driverId >= 0)
                {
                    // The handler wraps the device's write method, and the same handler is kept by
                    // the CustomDriverJoystick built from this driver.
                    var hidOutputReportHandler = new Rewired.HID.HidOutputReportHandler(new Rewired.HID.HidOutputReportHandler.WriteReportDelegate(device.WriteOutputReport));

                    var driver = Rewired.HID.Drivers.HIDDeviceDriver.GetDriver(
                        driverId,
                        new Rewired.HID.Drivers.HIDDeviceDriver.InitArgs(
                            updateLoopSetting,
                            (device.IsBluetooth ? Rewired.HID.DeviceConnectionType.Bluetooth : Rewired.HID.DeviceConnectionType.Wired),
                            65535,
                            -65535,
                            -1,
                            4500,
                            (int)device.Capabilities.InputReportByteLength,
                            (int)device.Capabilities.OutputReportByteLength,
                            new System.Func<Rewired.HID.OutputReport, bool>(device.WriteOutputReport),
                            new System.Action<Rewired.HID.OutputReport>(hidOutputReportHandler.WriteReport)
                        )
                    );
                    if (driver != null)
                    {
                        return new CustomDriverJoystick(joystickId, sourceKind, rawHandle, device, driver, hidOutputReportHandler);
                    }
                }

                // No custom driver for a device that only a custom driver can handle.
                if (customDriverOnly) return null;
            }
        }
        catch
        {
            Rewired.Logger.LogWarning("Exception creating custom driver joystick. Will fall back to normal HID joystick.");
        }
        try
        {
            // Check for an existing compatible joystick.
            if (existingJoysticks != null)
            {
                for (int i = 0; i < existingJoysticks.Count; i++)
                {
                    var joystick = existingJoysticks[i] as HidJoystick2;
                    if (joystick != null)
                    {
                        if (device.DeviceId != joystick.Device.DeviceId) continue; // not same device
                        joystick.SetJoystickId(joystickId);
                        return joystick;
                    }
                }
            }
            return new HidJoystick2(joystickId, sourceKind, rawHandle, device);
        }
        catch
        {
        }
        return null;
    }
    /// <summary>
    /// Returns the first joystick with both the given source kind and handle, or null. Reports
    /// whose handle belongs to no joystick are ignored by the caller.
    /// </summary>
    private IUpdatableInput FindJoystick(HidSourceKind sourceKind, System.IntPtr sourceHandle)
    {
        if (joysticks == null) return null;
        for (int i = 0; i < joysticks.Count; i++)
        {
            IUpdatableInput joystick = joysticks[i];
            if (joystick.SourceKind != sourceKind) continue;
            if (joystick.SourceHandle != sourceHandle) continue;
            return joystick;
        }
        return null;
    }

    /// <summary>
    /// Sort order: a disconnected left operand sorts after, otherwise a disconnected right one
    /// sorts before. Connected devices are ordered by ascending primary key, then ascending
    /// secondary key. For example, keys (2, 0) and (1, 5) put the second device first.
    /// </summary>
    private static int CompareJoysticks(IUpdatableInput left, IUpdatableInput right)
    {
        if (!((HidJoystick)left).Device.IsConnected) return 1;
        if (!((HidJoystick)right).Device.IsConnected) return -1;
        int l = ((HidJoystick)left).Device.PrimarySortKey;
        int r = ((HidJoystick)right).Device.PrimarySortKey;
        if (l < r) return -1;
        if (l > r) return 1;
        l = ((HidJoystick)left).Device.SecondarySortKey;
        r = ((HidJoystick)right).Device.SecondarySortKey;
        if (l < r) return -1;
        if (l > r) return 1;
        return 0;
    }
    /// <summary>
    /// Does nothing outside message-window mode. The four registrations share one try, so the first
    /// failure skips the rest and produces a single error log.
    /// </summary>
    private void RegisterJoystickUsages()
    {
        if (mode != RawInputMode.MessageWindow)
        {
            return;
        }

        bool failed = false;
        // InvokeAction runs the delegate at once on the calling thread, so failed is set before it
        // is checked below.
        InvokeAction(delegate
        {
            try
            {
                RawInputApi.RegisterDevice(RawInputRequest.GenericDesktop, RawInputAction.Joystick, RawInputDeviceSlot.Default, messageWindow.Handle);
                RawInputApi.RegisterDevice(RawInputRequest.GenericDesktop, RawInputAction.Gamepad, RawInputDeviceSlot.Default, messageWindow.Handle);
                RawInputApi.RegisterDevice(RawInputRequest.GenericDesktop, RawInputAction.MultiAxisController, RawInputDeviceSlot.Default, messageWindow.Handle);
                RawInputApi.RegisterDevice(RawInputRequest.Consumer, RawInputAction.ConsumerControl, RawInputDeviceSlot.Default, messageWindow.Handle);
            }
            catch
            {
                failed = true;
            }
        }, true);
        if (failed)
        {
            Rewired.Logger.LogError("Failed to register HID devices.", true);
        }
    }
    private void UnregisterJoystickUsages()
    {
        if (mode != RawInputMode.MessageWindow)
        {
            return;
        }

        bool failed = false;
        InvokeAction(delegate
        {
            try
            {
                RawInputApi.UnregisterDevice(RawInputRequest.GenericDesktop, RawInputAction.Joystick);
                RawInputApi.UnregisterDevice(RawInputRequest.GenericDesktop, RawInputAction.Gamepad);
                RawInputApi.UnregisterDevice(RawInputRequest.GenericDesktop, RawInputAction.MultiAxisController);
                RawInputApi.UnregisterDevice(RawInputRequest.Consumer, RawInputAction.ConsumerControl);
            }
            catch
            {
                failed = true;
            }
        }, true);
        if (failed)
        {
            Rewired.Logger.LogError("Failed to unregister HID devices.", true);
        }
    }
    /// <summary>
    /// Editor-only upkeep called from Update. While no allowed editor window is focused, mouse and
    /// keyboard registrations are dropped. Otherwise registrations are restored: outside
    /// message-window mode only the flags are set, and in message-window mode the system's
    /// registration list is read.
    /// </summary>
    private void RefreshRegistrations()
    {
        if (!Rewired.ReInput.isAllowedEditorWindowFocused)
        {
            if (mouseRegistered)
            {
                UnregisterMouse();
            }
            if (keyboardRegistered)
            {
                UnregisterKeyboard();
            }
            return;
        }

        if (mode != RawInputMode.MessageWindow)
        {
            if (handleMouse && !mouseRegistered)
            {
                RegisterMouse();
            }
            if (handleKeyboard && !keyboardRegistered)
            {
                RegisterKeyboard();
            }
            return;
        }

        uint count;
        TryGetRawInputSize(rawDeviceBuffer, out count);
        if (handleMouse)
        {
            IntPtr mouseWindow;
            bool mouseMissing = !FindRegistration(Rewired.ControllerType.Mouse, rawDeviceBuffer, count, out mouseWindow);
            // A retarget happens when the mouse is not yet registered or another window currently
            // holds its registration. If none is found, the remembered target window is used.
            if (!mouseRegistered || !mouseMissing)
            {
                if (mouseWindow == System.IntPtr.Zero)
                {
                    mouseWindow = mouseTargetWindow;
                }
                SetMouseTarget(mouseWindow);
            }
        }
        if (handleKeyboard)
        {
            IntPtr keyboardWindow;
            bool keyboardMissing = !FindRegistration(Rewired.ControllerType.Keyboard, rawDeviceBuffer, count, out keyboardWindow);
            if (!keyboardRegistered || !keyboardMissing)
            {
                if (keyboardWindow == System.IntPtr.Zero)
                {
                    keyboardWindow = keyboardTargetWindow;
                }
                SetKeyboardTarget(keyboardWindow);
            }
        }
    }
    /// <summary>
    /// In message-window mode, the mouse is re-registered only when another window holds the mouse
    /// registration. It is first marked unfocused, so ReregisterMouse reports the focus gain again.
    /// In other modes it simply registers if not yet registered.
    /// </summary>
    private void RefreshMouseRegistration()
    {
        if (mode == RawInputMode.MessageWindow)
        {
            uint count;
            TryGetRawInputSize(rawDeviceBuffer, out count);
            if (!handleMouse)
            {
                return;
            }
            IntPtr registeredWindow;
            if (!FindRegistration(Rewired.ControllerType.Mouse, rawDeviceBuffer, count, out registeredWindow))
            {
                return;
            }
            if (mouseRegistered)
            {
                mouseRegistered = false;
                unifiedMouse.OnFocusChanged(false);
            }
            ReregisterMouse();
            return;
        }
        if (handleMouse && !mouseRegistered)
        {
            RegisterMouse();
        }
    }
    /// <summary>
    /// Turns off the window hook before the device step and always ends with the flag cleared and
    /// the mouse told it lost focus.
    /// </summary>
    private void UnregisterMouse()
    {
        if (mode == RawInputMode.MessageWindow)
        {
            WindowHook.SetActive(false);
            UnregisterMouseDevice();
        }
        mouseRegistered = false;
        unifiedMouse.OnFocusChanged(false);
    }
    /// <summary>
    /// When a target window is known (the cached active window outside the editor, or the
    /// registered or remembered window in the editor), the mouse registration is moved to that
    /// window. Only when no target exists and the mouse counts as registered is the registration
    /// removed outright.
    /// </summary>
    private void UnregisterMouseDevice()
    {
        if (!handleMouse)
        {
            return;
        }
        if (mode != RawInputMode.MessageWindow)
        {
            return;
        }

        IntPtr targetWindow;
        if (!isEditor)
        {
            targetWindow = UserWindowApi.GetCachedActiveWindow();
        }
        else
        {
            uint count;
            TryGetRawInputSize(rawDeviceBuffer, out count);
            IntPtr registeredWindow;
            if (FindRegistration(Rewired.ControllerType.Mouse, rawDeviceBuffer, count, out registeredWindow))
            {
                mouseTargetWindow = registeredWindow;
            }
            targetWindow = mouseTargetWindow;
        }

        if (targetWindow != System.IntPtr.Zero)
        {
            bool flag = false;
            try
            {
                RawInputApi.RegisterDevice(RawInputRequest.GenericDesktop, RawInputAction.Mouse, RawInputDeviceSlot.Default, targetWindow);
            }
            catch
            {
                flag = true;
            }
            if (flag)
            {
                Rewired.Logger.LogError("Failed to unregister mouse.", true);
            }
            return;
        }

        if (mouseRegistered)
        {
            bool failed = false;
            InvokeAction(delegate
            {
                try
                {
                    RawInputApi.UnregisterDevice(RawInputRequest.GenericDesktop, RawInputAction.Mouse);
                }
                catch
                {
                    failed = true;
                }
            }, true);
            if (failed)
            {
                Rewired.Logger.LogError("Failed to unregister mouse.", true);
            }
        }
    }
    /// <summary>
    /// Registers the mouse to the message window and, when x is another real window, remembers it
    /// and attaches the hook to it. A zero x only registers.
    /// </summary>
    private void SetMouseTarget(IntPtr x)
    {
        if (mode != RawInputMode.MessageWindow)
        {
            return;
        }
        RegisterMouse();
        if ((x != System.IntPtr.Zero) && (x != messageWindow.Handle))
        {
            mouseTargetWindow = x;
            WindowHook.AttachToWindow(mouseTargetWindow, true);
        }
    }
    private void ReregisterMouse()
    {
        if (mode != RawInputMode.MessageWindow)
        {
            return;
        }
        RegisterMouse();
        WindowHook.AttachToWindow(activeWindowWatcher.value, true);
    }
    /// <summary>
    /// In message-window mode a failed registration clears the flag and reports lost focus. On
    /// success, or in other modes, OnFocusChanged(true) fires only on the change from unregistered,
    /// so repeated calls do not repeat it.
    /// </summary>
    private void RegisterMouse()
    {
        if (mode == RawInputMode.MessageWindow)
        {
            var failed = false;
            InvokeAction(delegate
            {
                try
                {
                    RawInputApi.RegisterDevice(RawInputRequest.GenericDesktop, RawInputAction.Mouse, RawInputDeviceSlot.Default, messageWindow.Handle);
                }
                catch
                {
                    failed = true;
                }
            }, true);
            if (failed)
            {
                Rewired.Logger.LogError("Failed to register mouse.", true);
                mouseRegistered = false;
                unifiedMouse.OnFocusChanged(false);
                return;
            }
        }
        if (!mouseRegistered)
        {
            mouseRegistered = true;
            unifiedMouse.OnFocusChanged(true);
        }
    }
    /// <summary>
    /// Fills the buffer with the system's registered Raw Input devices and returns their count
    /// through count. count stays 0 when the buffer is null. The return value is true only for a
    /// nonzero count.
    /// </summary>
    public static bool TryGetRawInputSize(RawDataBuffer buffer, out uint count)
    {
        count = 0u;
        if (buffer == null)
        {
            return false;
        }
        uint capacity = (uint)buffer.Capacity;
        count = UserWindowApi.GetRegisteredRawInputDevices((IntPtr)(Rewired.Utils.Classes.Data.NativeBuffer)buffer, ref capacity, (uint)buffer.ElementSize);
        return count != 0u;
    }
    /// <summary>
    /// Scans count entries spaced ElementSize apart for the first entry whose header codes match
    /// the requested controller type. Entries owned by no window or by the message window are
    /// skipped, so a returned window is always some other window. Types other than keyboard and
    /// mouse never match.
    /// </summary>
    private bool FindRegistration(Rewired.ControllerType controllerType, RawDataBuffer buffer, uint count, out IntPtr window)
    {
        window = System.IntPtr.Zero;
        if (buffer == null)
        {
            return false;
        }
        for (int index = 0; index < count; index++)
        {
            IntPtr pointer = buffer.GetPointer(index * buffer.ElementSize);
            RawInputHeader header = RawInputHeader.ReadFromPointer(pointer);
            switch (controllerType)
            {
                case Rewired.ControllerType.Keyboard:
                    if (header.TypeCode != 1 || header.Reserved != 6)
                    {
                        continue;
                    }
                    break;
                case Rewired.ControllerType.Mouse:
                    if (header.TypeCode != 1 || header.Reserved != 2)
                    {
                        continue;
                    }
                    break;
                default:
                    continue;
            }
            if (header.Handle == System.IntPtr.Zero || header.Handle == messageWindow.Handle)
            {
                continue;
            }
            window = header.Handle;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Like SetMouseTarget, but the keyboard target is only remembered; no hook is attached.
    /// </summary>
    private void SetKeyboardTarget(System.IntPtr x)
    {
        if (mode != RawInputMode.MessageWindow)
        {
            return;
        }
        RegisterKeyboard();
        if (x != System.IntPtr.Zero && x != messageWindow.Handle)
        {
            keyboardTargetWindow = x;
        }
    }
    /// <summary>
    /// Unlike RegisterKeyboard, this does nothing outside message-window mode, so the keyboard flag
    /// is not set there.
    /// </summary>
    private void RegisterKeyboardForMessageWindow()
    {
        if (mode == RawInputMode.MessageWindow)
        {
            RegisterKeyboard();
        }
    }
    private void RegisterKeyboard()
    {
        if (mode == RawInputMode.MessageWindow)
        {
            var failed = false;
            InvokeAction(delegate
            {
                try
                {
                    RawInputApi.RegisterDevice(RawInputRequest.GenericDesktop, RawInputAction.Keyboard, RawInputDeviceSlot.Default, messageWindow.Handle);
                }
                catch
                {
                    failed = true;
                }
            }, true);
            if (failed)
            {
                Rewired.Logger.LogError("Failed to register keyboard.", true);
                keyboardRegistered = false;
                unifiedKeyboard.OnFocusChanged(false);
                return;
            }
        }
        if (!keyboardRegistered)
        {
            keyboardRegistered = true;
            unifiedKeyboard.OnFocusChanged(true);
        }
    }
    /// <summary>
    /// The flag is cleared and lost focus is reported even when the device step fails or is
    /// skipped.
    /// </summary>
    private void UnregisterKeyboard()
    {
        if (mode == RawInputMode.MessageWindow)
        {
            UnregisterKeyboardDevice();
        }
        keyboardRegistered = false;

        unifiedKeyboard.OnFocusChanged(false);
    }
    /// <summary>
    /// Mirrors UnregisterMouseDevice: the registration moves to a known target window, and it is
    /// removed only when there is no target and the keyboard counts as registered.
    /// </summary>
    private void UnregisterKeyboardDevice()
    {
        if (!handleKeyboard)
        {
            return;
        }
        if (mode != RawInputMode.MessageWindow)
        {
            return;
        }

        IntPtr targetWindow;
        if (!isEditor)
        {
            targetWindow = UserWindowApi.GetCachedActiveWindow();
        }
        else
        {
            uint num;
            TryGetRawInputSize(rawDeviceBuffer, out num);
            IntPtr registeredWindow;
            if (FindRegistration(Rewired.ControllerType.Keyboard, rawDeviceBuffer, num, out registeredWindow))
            {
                keyboardTargetWindow = registeredWindow;
            }
            targetWindow = keyboardTargetWindow;
        }

        if (targetWindow != System.IntPtr.Zero)
        {
            bool flag = false;
            try
            {
                RawInputApi.RegisterDevice(RawInputRequest.GenericDesktop, RawInputAction.Keyboard, RawInputDeviceSlot.Default, targetWindow);
            }
            catch
            {
                flag = true;
            }
            if (flag)
            {
                Rewired.Logger.LogError("Failed to unregister keyboard.", true);
            }
            return;
        }

        if (keyboardRegistered)
        {
            bool failed = false;
            InvokeAction(delegate
            {
                try
                {
                    RawInputApi.UnregisterDevice(RawInputRequest.GenericDesktop, RawInputAction.Keyboard);
                }
                catch
                {
                    failed = true;
                }
            }, true);
            if (failed)
            {
                Rewired.Logger.LogError("Failed to unregister keyboard.", true);
            }
        }
    }
    /// <summary>
    /// Outside message-window mode only the mouse is released, so keyboardRegistered stays as it
    /// was.
    /// </summary>
    private void UnregisterAll()
    {
        if (mode == RawInputMode.MessageWindow)
        {
            if (handleMouse)
            {
                UnregisterMouse();
            }
            UnregisterJoystickUsages();
            if (handleKeyboard)
            {
                UnregisterKeyboard();
            }
        }
        else if (handleMouse)
        {
            UnregisterMouse();
        }
    }

    /// <summary>
    /// The handle flags are readonly, so UnsubscribeEvents always removes exactly the handlers
    /// added here.
    /// </summary>
    private void SubscribeEvents()
    {
        if (handleJoysticks)
        {
            RawInputApi.HidReportReceived += (OnHidReport);
        }
        if (handleMouse)
        {
            RawInputApi.MouseReportReceived += (OnMouseReport);
        }
        if (handleKeyboard)
        {
            RawInputApi.KeyboardReportReceived += (OnKeyboardReport);
        }
    }
    private void UnsubscribeEvents()
    {
        if (handleJoysticks)
        {
            RawInputApi.HidReportReceived -= (OnHidReport);
        }
        if (handleMouse)
        {
            RawInputApi.MouseReportReceived -= (OnMouseReport);
        }
        if (handleKeyboard)
        {
            RawInputApi.KeyboardReportReceived -= (OnKeyboardReport);
        }
    }

    /// <summary>
    /// A null window or an exception becomes a single exception. In the constructor this leads to
    /// Dispose and a rethrow.
    /// </summary>
    private void CreateMessageWindow(MessageWindow.MessageWindowParams parameters)
    {
        bool failed = false;
        InvokeAction(delegate
        {
            try
            {
                messageWindow = CreateWindow(parameters);
                if (messageWindow == null)
                {
                    failed = true;
                }
            }
            catch
            {
                failed = true;
            }
        }, true);

        if (failed)
        {
            throw new System.Exception("Error creating message window.");
        }
    }
    /// <summary>
    /// A window created without a native handle is disposed at once and reported as null.
    /// </summary>
    private static MessageWindow CreateWindow(MessageWindow.MessageWindowParams parameters)
    {
        var window = new MessageWindow("RewiredMesssageWindow", true, parameters);
        if (window.Handle == System.IntPtr.Zero)
        {
            window.Dispose();
            return null;
        }
        return window;
    }
    /// <summary>
    /// Sets up the hook and joystick usages, then allocates room for 100 registration entries.
    /// Outside the editor the mouse and keyboard are registered at once. In the editor this waits
    /// through registrationDelay until Update runs UpdateEditorRegistration.
    /// </summary>
    private void InitializeDeviceRegistration()
    {
        if (mode != RawInputMode.MessageWindow)
        {
            return;
        }
        WindowHook.Initialize();
        if (handleJoysticks)
        {
            RegisterJoystickUsages();
        }
        if (handleMouse || handleKeyboard)
        {
            rawDeviceBuffer = new RawDataBuffer(RawInputHeader.HeaderSize, 100);
            if (isEditor)
            {
                registrationDelay = 1;
            }
            else
            {
                if (handleMouse)
                {
                    ReregisterMouse();
                }
                if (handleKeyboard)
                {
                    RegisterKeyboardForMessageWindow();
                }
            }
        }
        windowProcCallback = WindowHook.GetWindowProc();
    }
    /// <summary>
    /// Runs once, when the delay reaches 0. The FindRegistration results are not checked: with no
    /// foreign registration the window stays zero, and the Set*Target calls then only register to
    /// the message window. Ends by setting the delay to -1 so it does not run again.
    /// </summary>
    private void UpdateEditorRegistration()
    {
        if (!isEditor) return;

        if (mode != RawInputMode.MessageWindow) return;
        if (registrationDelay > 0)
        {
            registrationDelay--;
            return;
        }

        uint count;
        TryGetRawInputSize(rawDeviceBuffer, out count);
        if (handleMouse)
        {
            IntPtr mouseWindow;
            FindRegistration(Rewired.ControllerType.Mouse, rawDeviceBuffer, count, out mouseWindow);
            SetMouseTarget(mouseWindow);
        }
        if (handleKeyboard)
        {
            IntPtr keyboardWindow;
            FindRegistration(Rewired.ControllerType.Keyboard, rawDeviceBuffer, count, out keyboardWindow);
            SetKeyboardTarget(keyboardWindow);
        }
        registrationDelay = -1;
    }
    /// <summary>
    /// A change of full-screen state renews both registrations and reattaches the mouse hook to the
    /// current active window.
    /// </summary>
    private void OnFullScreenChanged(bool isFullScreen)
    {
        if (handleMouse)
        {
            ReregisterMouse();
        }
        if (handleKeyboard)
        {
            RegisterKeyboard();
        }
    }
    /// <summary>
    /// A full-screen mode change only re-checks the mouse, and only re-registers when another
    /// window holds its registration.
    /// </summary>
    private void OnFullScreenModeChanged(UnityEngine.FullScreenMode fullScreenMode)
    {
        if (handleMouse)
        {
            RefreshMouseRegistration();
        }
    }
    /// <summary>
    /// Raised by the active-window watcher during Update. In the editor, focus handling is left to
    /// RefreshRegistrations instead.
    /// </summary>
    private void OnActiveWindowChanged(IntPtr window)
    {
        if (isEditor)
        {
            return;
        }
        if (handleMouse)
        {
            ReregisterMouse();
        }
        if (handleKeyboard)
        {
            RegisterKeyboardForMessageWindow();
        }
    }
    /// <summary>
    /// After disposal, messages are no longer forwarded to the hook. The return value is always
    /// zero.
    /// </summary>
    private IntPtr WindowProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam)
    {
        if (disposed)
        {
            return System.IntPtr.Zero;
        }
        if (windowProcCallback != null)
        {
            windowProcCallback(hWnd, message, wParam, lParam);
        }
        return System.IntPtr.Zero;
    }
    /// <summary>
    /// The wait flag is not consulted; the action always runs synchronously on the calling thread.
    /// </summary>
    private void InvokeAction(Action action, bool wait)
    {
        if (action == null)
        {
            return;
        }
        action();
    }
    /// <summary>
    /// Reports reach only joysticks created from Raw Input, matched by device handle. Exceptions
    /// are swallowed so that one bad report does not propagate into the event that raised it.
    /// </summary>
    private void OnHidReport(HidReportEvent report)
    {
        try
        {
            IUpdatableInput joystick = FindJoystick(HidSourceKind.RawInput, report.DeviceHandle);
            if (joystick == null)
            {
                return;
            }
            joystick.UpdateValue(report.UsagePage, report.Usage, report.Value, report.ScaledValue, 0f);
        }
        catch
        {
        }
    }
    private void OnMouseReport(MouseReport report)
    {
        // One MouseEvent instance is reused for every report, so it is overwritten by the next
        // report.
        mouseEvent.LoadFromRawInput(ref report);
        ProcessMouseEvent(mouseEvent);
    }
    private void ProcessMouseEvent(MouseEvent mouseEvent)
    {
        try
        {
            unifiedMouse.RecordMouseEvent(mouseEvent);
        }
        catch (System.Exception)
        {
        }
    }
    private void OnKeyboardReport(KeyboardReport report)
    {
        // The single reused KeyboardEvent is overwritten per report, as with the mouse.
        keyboardEvent.LoadFromRawInput(ref report);
        ProcessKeyboardEvent(keyboardEvent);
    }
    private void ProcessKeyboardEvent(KeyboardEvent keyboardEvent)
    {
        try
        {
            unifiedKeyboard.RecordKeyEvent(keyboardEvent);
        }
        catch
        {
        }
    }
    public void Dispose()
    {
        ReleaseResources(true);
        System.GC.SuppressFinalize(this);
    }
    ~WindowsInputSource()
    {
        ReleaseResources(false);
    }
    /// <summary>
    /// Runs once. Events are unsubscribed first so no reports arrive during teardown. Joysticks are
    /// unacquired and disposed only on explicit disposal, but the finalizer path still releases
    /// registrations, the message window, the unified devices and the hook. The work on shared
    /// state runs under syncRoot, and disposed is set last.
    /// </summary>
    protected virtual void ReleaseResources(bool disposing)
    {
        if (disposed)
        {
            return;
        }
        UnsubscribeEvents();
        Rewired.ReInput.ApplicationIsFullScreenChangedEvent -= (OnFullScreenChanged);
        Rewired.ReInput.ApplicationFullScreenModeChangedEvent -= (OnFullScreenModeChanged);
        lock (syncRoot)
        {
            if (disposing && (joysticks != null))
            {
                for (var i = 0; i < joysticks.Count; i++)
                {
                    if (joysticks[i] == null) continue;
                    ((HidJoystick)joysticks[i]).Unacquire();
                    joysticks[i].Dispose();
                }
            }

            UnregisterAll();

            if (messageWindow != null)
            {
                messageWindow.Dispose();
                messageWindow = null;
            }

            if (handleMouse && (unifiedMouse != null))
            {
                unifiedMouse.Dispose();
            }
            if (handleKeyboard && (unifiedKeyboard != null))
            {
                unifiedKeyboard.Dispose();
            }

            WindowHook.Shutdown();
        }
        if (rawDeviceBuffer != null)
        {
            rawDeviceBuffer.Dispose();
        }
        disposed = true;
    }
    /// <summary>
    /// Fills the static usage table once per type. IsSupportedUsage accepts only these four pairs.
    /// </summary>
    static WindowsInputSource()
    {
        supportedUsages = new HidUsage[4]
        {
            new HidUsage(1,4), // joystick
            new HidUsage(1,5), // gamepad
            new HidUsage(1,8), // multi-axis
            new HidUsage(12,1) // consumer
        };
    }
    /// <summary>
    /// Matches the Action signature so it can be passed to List.ForEach in UpdateJoystickList.
    /// </summary>
    private static void DisposeJoystick(IUpdatableInput joystick)
    {
        joystick.Dispose();
    }
}
