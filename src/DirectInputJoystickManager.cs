/*
 * Enumerates DirectInput game controllers, wraps each in a JoystickController, and keeps that list
 * in step with devices being plugged in and removed. The constructor starts the DirectInput source
 * and creates two resettable latches, one for change detection and one for building device
 * entries. Initialize must run next: it creates the id allocator, starts the rescan timer and
 * performs the first full scan. Each Update advances the rescan timer, processes pending device
 * changes, then polls every controller. The controller list and its count are shared with
 * UpdateControllerData, so they are read and swapped under syncLock.
 */
using Rewired;
using Rewired.Interfaces;
using Rewired.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Rewired.Utils.Interfaces;
using Rewired.Platforms.Windows.DirectInput;

internal partial class DirectInputJoystickManager : PlatformInputManager, IDeviceProvider
{
    /// <summary>
    /// Device class passed to GetDevices by GetDirectInputDevices, together with DefaultAttachment.
    /// </summary>
    private const SourceKind DefaultSourceKind = SourceKind.GameControl;

    private const DeviceFilter DefaultAttachment = global::DeviceFilter.AttachedOnly;

    // Fields

    private nint windowHandle;

    /// <summary>
    /// Created in the constructor and started by StartDirectInput; used for enumeration and to open
    /// each DirectInputDevice in BuildControllerList.
    /// </summary>
    private DirectInputSource directInputSource;

    /// <summary>
    /// Null until the first scan, then replaced as a whole list by ApplyDeviceList under syncLock.
    /// </summary>
    private List<JoystickController> controllers;

    /// <summary>
    /// Set to controllers.Count at each swap; UpdateControllers and UpdateControllerData loop to
    /// this value rather than to Count.
    /// </summary>
    private int joystickCount;

    /// <summary>
    /// Created in Initialize, not the constructor, so SortAndAssignIds cannot run before
    /// Initialize.
    /// </summary>
    private DeviceIdAllocator idAllocator;

    /// <summary>
    /// Set by the system connect and disconnect events and when a finished rescan reports a change.
    /// </summary>
    private bool devicesChanged;

    /// <summary>
    /// When non-null, any device it matches is left out of BuildControllerList.
    /// </summary>
    private IJoystickIdentifier deviceFilter;

    /// <summary>
    /// Passed to every DeviceSource built for a controller.
    /// </summary>
    private Rewired.Config.UpdateLoopSetting updateLoopSetting;

    /// <summary>
    /// Created once in the constructor, so GetInputDataUpdateDelegate returns the same instance on
    /// every call.
    /// </summary>
    private Action<int, ControllerDataUpdater> inputDataUpdateDelegate;

    /// <summary>
    /// Always this manager itself, as set in the constructor.
    /// </summary>
    private PlatformInputManager primaryManager;

    private Rewired.Utils.Classes.Utility.TimerRealTime rescanTimer;

    /// <summary>
    /// Runs DetectDeviceChanges; a true Result makes UpdateRescanTimer set devicesChanged.
    /// </summary>
    private ResettableValue<bool> rescanLatch;

    /// <summary>
    /// Given the Bluetooth controller count after each ApplyDeviceList.
    /// </summary>
    private ConnectionCounter deviceIdTracker;

    /// <summary>
    /// Reset to zero by each ApplyDeviceList, then counts the controllers with isBluetooth set.
    /// </summary>
    private int newlyConnectedCount;

    /// <summary>
    /// Device count from the last enumeration, or zero if enumeration threw.
    /// </summary>
    private int directInputDeviceCount;

    /// <summary>
    /// Wraps GetDeviceEntries; while it is active, UpdateRescanTimer does not restart the timer.
    /// </summary>
    private ResettableValue<List<DeviceEntry>> deviceListLatch;

    /// <summary>
    /// Passed to each JoystickController built in BuildControllerList.
    /// </summary>
    private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareMapFactory;

    /// <summary>
    /// Called once for each controller that receives a new inputManagerId in SortAndAssignIds.
    /// </summary>
    private Func<int> nextRewiredIdProvider;

    // Locks

    private readonly object syncLock = new object();

    // Properties

    public IJoystickIdentifier DeviceFilter
    {
        get { return this.deviceFilter; }
        set { this.deviceFilter = value; }
    }

    /// <summary>
    /// Count of controllers in the last applied list, not the raw DirectInput count held in
    /// directInputDeviceCount.
    /// </summary>
    public override int deviceCount
    {
        get { return this.joystickCount; }
    }

    public override PlatformInputManager primaryInputManager
    {
        get { return this.primaryManager; }
    }

    public override IInputSource inputSource
    {
        // A new wrapper around the same source is built on every read.
        get { return new InputSourceWrapper<DirectInputSource>(this.directInputSource); }
    }

    public override InputSource inputSourceType
    {
        get { return InputSource.DirectInput; }
    }

    // Constructors

    public DirectInputJoystickManager(Rewired.Config.UpdateLoopSetting w, IJoystickIdentifier x, nint y, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> z, Func<int> ao)
    {
        // If any step throws, OnDestroy disposes whatever latches were already created before the
        // exception is rethrown.
        try
        {
            this.updateLoopSetting = w;
            this.deviceFilter = x;
            this.windowHandle = y;
            this.hardwareMapFactory = z;
            this.nextRewiredIdProvider = ao;
            this.primaryManager = this;
            this.directInputSource = new DirectInputSource();
            this.inputDataUpdateDelegate = new Action<int, ControllerDataUpdater>(this.UpdateControllerData);
            this.deviceIdTracker = new DirectInputJoystickManager.ConnectionCounter();
            this.rescanLatch = new ResettableValue<bool>(true, DetectDeviceChanges);
            this.deviceListLatch = new ResettableValue<List<DirectInputJoystickManager.DeviceEntry>>(true, GetDeviceEntries);
            // Runs last, after every field it may depend on has been assigned.
            this.StartDirectInput();
        }
        catch (Exception)
        {
            this.OnDestroy();
            throw;
        }
    }

    [CustomObfuscation(rename = false)]
    public override void Initialize()
    {
        this.idAllocator = new DirectInputJoystickManager.DeviceIdAllocator();

        // The timer is started here, and restarted after each system event and each completed
        // rescan.
        this.rescanTimer = new Rewired.Utils.Classes.Utility.TimerRealTime(1);
        this.rescanTimer.Start();
        // The first scan runs synchronously on the calling thread, building and applying the list
        // in one step.
        this.RefreshDeviceList();
    }

    [CustomObfuscation(rename = false)]
    public override void Update(UpdateLoopType updateLoop)
    {
        // Poll for device connection changes

        this.UpdateRescanTimer();

        // Advancing the timer first lets a change flagged in this call be processed before the
        // controllers are polled.
        this.ProcessDeviceChanges();

        // Poll for axis and button changes

        this.UpdateControllers();
    }

    [CustomObfuscation(rename = false)]
    public override void OnDestroy()
    {
        // Null checks let this run from the constructor's catch block, where later fields may
        // never have been set.
        if (this.deviceListLatch != null)
        {
            this.deviceListLatch.Dispose();
        }

        if (this.rescanLatch != null)
        {
            this.rescanLatch.Dispose();
        }

        if (this.controllers != null)
        {
            // Held so UpdateControllers and UpdateControllerData cannot iterate the list while
            // controllers are disposed.
            lock (this.syncLock)
            {
                for (var i = 0; i < this.controllers.Count; i++)
                {
                    if (this.controllers[i] == null) continue;
                    this.controllers[i].mjtEKSfFSzzwpljhsOTeedKFMdxFA();
                    this.controllers[i].Dispose2();
                }
            }
        }
    }

    // Input

    [CustomObfuscation(rename = false)]
    public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate()
    {
        return this.inputDataUpdateDelegate;
    }

    [CustomObfuscation(rename = false)]
    public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data)
    {
        // Linear search over the first joystickCount controllers; the first one whose
        // inputManagerId matches fills data, and returning releases the lock. For example, with
        // ids 0 and 1 a request for 2 finds nothing and falls through to the log.
        lock (this.syncLock)
        {
            for (var i = 0; i < this.joystickCount; i++)
            {
                if (this.controllers[i].inputManagerId == inputManagerId)
                {
                    this.controllers[i].FillData(data);
                    return;
                }
            }
        }
        Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
    }

    // System Events

    [CustomObfuscation(rename = false)]
    public override void SystemDeviceConnected()
    {
        // Devices changed

        this.devicesChanged = true;
        // Restarting the timer here delays the next periodic check, since a change has already
        // been flagged.
        this.rescanTimer.Start();

        // The event is raised after the flag is set, so handlers see devicesChanged already true.
        if (_SystemDeviceConnectedEvent != null)
        {
            _SystemDeviceConnectedEvent();
        }
    }

    [CustomObfuscation(rename = false)]
    public override void SystemDeviceDisconnected()
    {
        // Devices changed

        this.devicesChanged = true;
        // Same handling as a connection: flag the change, restart the timer, then notify.
        this.rescanTimer.Start();

        if (_SystemDeviceDisconnectedEvent != null)
        {
            _SystemDeviceDisconnectedEvent();
        }
    }

    [CustomObfuscation(rename = false)]
    public override void SetUnityJoystickId(int joystickId, int unityJoystickId)
    {
    }

    [CustomObfuscation(rename = false)]
    public override IUnifiedMouseSource GetUnifiedMouseSource()
    {
        // This manager offers no unified mouse source.
        return null;
    }

    [CustomObfuscation(rename = false)]
    public override IUnifiedKeyboardSource GetUnifiedKeyboardSource()
    {
        // This manager offers no unified keyboard source.
        return null;
    }

    /// <summary>
    /// Works in two phases. While the latch is idle, it makes sure the timer runs and begins the
    /// latch once the timer reports elapsed. While the latch is active, it waits for completion,
    /// then also waits while the timer runs or the device-list latch is busy, then flags
    /// devicesChanged on a true result and restarts the timer.
    /// </summary>
    private void UpdateRescanTimer()
    {
        if (this.rescanLatch.IsActive)
        {
            if (!this.rescanLatch.IsComplete())
            {
                return;
            }

            // Holding back here keeps a new check from starting while a device list is still being
            // built.
            if (this.rescanTimer.running || this.deviceListLatch.IsActive)
            {
                return;
            }

            if (this.rescanLatch.Result)
            {
                this.devicesChanged = true;
            }

            this.rescanTimer.Start();
        }
        else
        {
            if (!this.rescanTimer.running)
            {
                this.rescanTimer.Start();
                return;
            }

            // Only act if timer has elapsed

            if (!this.rescanTimer.Update())
            {
                return;
            }

            this.rescanLatch.Begin();
        }
    }

    /// <summary>
    /// Opens every enumerated device, skips filtered and excluded ones, gives each a stable id, and
    /// builds a fresh JoystickController for it. Devices that already back an existing controller
    /// are reused rather than configured again. Any exception for one device drops only that device
    /// from the result.
    /// </summary>
    private List<DeviceEntry> BuildControllerList()
    {
        var entries = new List<DeviceEntry>();
        var devices = this.GetDirectInputDevices();

        // A null device list gives zero passes, so the result is an empty list.
        var count = devices != null ? devices.Count : 0;
        for (var i = 0; i < count; i++)
        {
            if (devices[i] == null)
            {
                continue;
            }

            try
            {
                var info = devices[i];
                var instanceGuid = info.InstanceGuid;

                var device = new DirectInputDevice(this.directInputSource, instanceGuid);
                var properties = device.Properties;

                // Internal Id
                Guid deviceGuid;

                if (this.deviceFilter != null)
                {
                    var productName = StringTools.SanitizeDeviceString(info.ProductName);
                    var productGuidString = info.ProductGuid.ToString();

                    // The product guid's first four hex characters and the next four are each
                    // parsed base 16 into a ushort; a string starting 12ab34cd gives 0x12AB and
                    // 0x34CD. A match with the filter skips the device.
                    if (this.deviceFilter.MatchesDevice(properties.InterfacePath, productName, string.Empty, new PidVid(Convert.ToUInt16(productGuidString.Substring(0, 4), 16), Convert.ToUInt16(productGuidString.Substring(4, 4), 16))))
                    {
                        continue;
                    }
                }

                // Check exclusion list
                if (DeviceNameFormatter.CvUfENWdrfxbFabaVwJEbaOUydTF(InputSource.DirectInput, (ushort)properties.VendorId, (ushort)properties.ProductId, DeviceNameFormatter.DeviceExclusionReason.DeviceImagePath))
                {
                    continue;
                }

                // Make unique guids for each identical controller
                if (!string.IsNullOrEmpty(properties.InterfacePath))
                {
                    deviceGuid = MiscTools.CreateGuidHashSHA256(properties.InterfacePath);
                }
                else
                {
                    deviceGuid = info.InstanceGuid;
                }

                // Check if instance info already exists
                var alreadyExists = false;
                // The lock is needed because controllers is shared with the update loops.
                lock (this.syncLock)
                {
                    if (this.controllers != null)
                    {
                        for (var j = 0; j < this.controllers.Count; j++)
                        {
                            if (this.controllers[j] != null && this.controllers[j].instanceGuidValue == deviceGuid)
                            {
                                // The already-open device of the existing controller replaces the
                                // one just opened, and alreadyExists skips the range, mode and
                                // acquire setup below.
                                device = this.controllers[j].EventBuffer.Host;
                                alreadyExists = true;
                                break;
                            }
                        }
                    }
                }

                // A new controller object is built even when the device is reused, so each scan
                // yields a complete new list.
                var controller = new DirectInputJoystickManager.JoystickController(new DirectInputJoystickManager.DeviceSource(device, this.updateLoopSetting), this.hardwareMapFactory);
                controller.hardwareInfo = info;
                controller.deviceName = info.InstanceName;
                controller.instanceGuidValue = deviceGuid;
                controller.fallbackName = StringTools.SanitizeDeviceString(info.ProductName);
                controller.productGuid = info.ProductGuid;
                controller.deviceType = (DirectInputJoystickManager.DeviceKind)info.DeviceType;
                var capabilities = device.Capabilities;
                controller.productId = properties.ProductId;
                controller.isXInputDevice = false;

                try
                {
                    // ProductVersion is the sort key used in SortAndAssignIds; if reading it
                    // throws, zero keeps the sort working.
                    controller.SecondarySortKey = properties.ProductVersion;
                }
                catch (Exception)
                {
                    controller.SecondarySortKey = 0;
                }
                controller.axisCount = capabilities.AxisCount;
                controller.buttonCount = capabilities.ButtonCount;
                controller.hatCount = capabilities.PovCount;
                controller.extension = new DirectInputControllerExtension(info, (IDirectInputDevice)device);
                // Fills isBluetooth, bluetoothName and hardwareType from a matching device
                // profile, if there is one.
                this.ApplyDeviceMapping(controller, properties, out controller.hardwareType);


                // Special buttons
                try
                {
                    // Name used for the database lookups below: the device's product name, or the
                    // sanitized fallback name if reading it throws.
                    var SpecialJoystickButtonString = "";
                    try
                    {
                        SpecialJoystickButtonString = properties.ProductName;
                    }
                    catch
                    {
                        SpecialJoystickButtonString = controller.fallbackName;
                    }

                    // Only devices flagged by the database get the three range values and timeout
                    // pushed into EventBuffer; any failure here is swallowed and the device is
                    // still added.
                    if (DeviceDatabase.RequiresRelativeToAbsoluteAxisConversion((ushort)properties.VendorId, (ushort)properties.ProductId, SpecialJoystickButtonString))
                    {
                        int first;
                        int second;
                        int third;
                        if (DeviceDatabase.GetRelativeAxisRanges((ushort)properties.VendorId, (ushort)properties.ProductId, SpecialJoystickButtonString, out first, out second, out third))
                        {
                            controller.EventBuffer.SetLatestFrame(first, second, third, DeviceDatabase.GetRelativeToAbsoluteAxisEventTimeout((ushort)properties.VendorId, (ushort)properties.ProductId, SpecialJoystickButtonString));
                        }
                    }
                }
                catch (Exception)
                {
                }

                if (!alreadyExists)
                {
                    // The range is set on the device's properties as a whole, once for every
                    // object flagged as an axis, so the result is the same after one axis as after
                    // several.
                    var objects = device.GetObjects();
                    if (objects != null)
                    {
                        for (var j = 0; j < objects.Count; j++)
                        {
                            if ((objects[j].ObjectId.Flags & ObjectTypeFlags.Axis) != 0)
                            {
                                device.Properties.Range = new IntRange(-65535, 65535);
                            }
                        }
                    }

                    device.Properties.AxisMode = AxisMode.Absolute;

                    // Non-exclusive background access lets input be read while the window is
                    // unfocused, without locking other programs out of the device.
                    device.SetCooperativeLevel(this.windowHandle, CooperativeFlags.NonExclusive | CooperativeFlags.Background);
                    device.Acquire();
                }

                entries.Add(new DeviceEntry(controller, info));
            }
            catch (Exception)
            {
            }
        }

        return entries;
    }

    private void RefreshDeviceList()
    {
        this.ApplyDeviceList(this.BuildControllerList());
    }

    /// <summary>
    /// Entries without data, and controllers whose InitializeHardware throws, are dropped. The
    /// remaining list then gets ids, update events, connection events and disposal of removed
    /// controllers under the lock before it replaces the current one.
    /// </summary>
    private void ApplyDeviceList(List<DeviceEntry> entries)
    {
        var newControllers = new List<JoystickController>();
        this.newlyConnectedCount = 0;
        var count = entries != null ? entries.Count : 0;
        for (var i = 0; i < count; i++)
        {
            if (entries[i] == null) continue;
            if (!entries[i].hasData) continue;
            try
            {
                var controller = entries[i].Joystick;
                controller.InitializeHardware();
                if (controller.isBluetooth)
                {
                    this.newlyConnectedCount++;
                }
                newControllers.Add(controller);
            }
            catch (Exception)
            {
            }
        }
        // Receives the Bluetooth count even when it is zero.
        this.deviceIdTracker.SetLastState(this.newlyConnectedCount);

        lock (this.syncLock)
        {
            var previousControllers = this.controllers;
            var previousCount = this.joystickCount;
            var newCount = newControllers.Count;
            this.SortAndAssignIds(previousCount, newCount, previousControllers, newControllers);

            for (var j = 0; j < newCount; j++)
            {
                if (this._UpdateControllerInfoEvent != null)
                {
                    this._UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs(newControllers[j]));
                }
            }

            // Called twice with the lists swapped and the flag flipped, so differences in both
            // directions are reported before removed controllers are disposed.
            this.RaiseConnectionEvents(previousControllers, newControllers, false);
            this.RaiseConnectionEvents(newControllers, previousControllers, true);
            this.DisposeRemovedJoysticks(newControllers, previousControllers);

            // The swap comes last, so every event above runs while controllers still holds the
            // previous list.
            this.controllers = newControllers;
            this.joystickCount = newControllers.Count;
        }
    }

    /// <summary>
    /// hardwareType stays empty unless a profile is found for the normalized, invariant-lowercased
    /// interface path; exceptions are swallowed, leaving the controller as it was when the
    /// exception occurred.
    /// </summary>
    private void ApplyDeviceMapping(JoystickController controller, DeviceProperties properties, out string hardwareType)
    {
        hardwareType = string.Empty;
        if (controller == null || properties == null)
        {
            return;
        }

        var productName = ProductNameCleaner.Normalize(properties.InterfacePath);
        if (string.IsNullOrEmpty(productName))
        {
            return;
        }

        try
        {
            DeviceProfile profile = DeviceProfileLocator.Find(productName.ToLower(System.Globalization.CultureInfo.InvariantCulture));
            if (profile == null)
            {
                return;
            }
            controller.isBluetooth = profile.IsBluetooth;
            controller.bluetoothName = profile.BluetoothName;
            hardwareType = DeviceNameFormatter.PgCEtIdkLkycZQjnVPXkgKHGrdIRB(profile, controller.productGuid, controller.fallbackName, controller.bluetoothName);
            // The profile is disposed only after its values have been copied.
            profile.Dispose();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Skips controllers that fail TryPollHardware, and XInput devices while Provider is set; an
    /// exception from one controller is swallowed so the remaining ones are still updated.
    /// </summary>
    private void UpdateControllers()
    {
        lock (this.syncLock)
        {
            for (var i = 0; i < this.joystickCount; i++)
            {
                try
                {
                    var controller = this.controllers[i];
                    if (controller == null) continue;
                    if (!controller.TryPollHardware()) continue;
                    if (this.Provider != null && controller.isXInputDevice)
                    {
                        continue;
                    }
                    controller.Update();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// On failure this logs, records a count of zero and returns an empty read-only list instead of
    /// null.
    /// </summary>
    private IList<IRawDeviceInfo> GetDirectInputDevices()
    {
        try
        {
            var devices = this.directInputSource.GetDevices(DefaultSourceKind, DefaultAttachment);
            this.directInputDeviceCount = devices != null ? devices.Count : 0;
            return devices;
        }
        catch
        {
            Logger.LogError("Error getting devices from Direct Input!");
            this.directInputDeviceCount = 0;
            return EmptyObjects<IRawDeviceInfo>.EmptyReadOnlyIListT;
        }
    }

    private void StartDirectInput()
    {
        this.directInputSource.pZNLHEbMhNXbwXIYbdOdYFwdXrhW();
    }

    /// <summary>
    /// The first sort by ProductVersion fixes the order in which ids are given out. Existing
    /// controllers are matched to the previous list first, then unmatched ones go through the
    /// allocator. Any controller whose inputManagerId is still below zero gets a free id and a new
    /// rewired id, and the list ends sorted by the primary key.
    /// </summary>
    private void SortAndAssignIds(int previousCount, int newCount, List<JoystickController> previousControllers, List<JoystickController> newControllers)
    {
        if (newCount > 0)
        {
            newControllers.Sort(JoystickController.CompareBySecondaryKey);
        }

        if (previousCount > 0 && newCount > 0)
        {
            // Matching is only attempted when both the old and the new list contain controllers.
            this.MatchJoysticksToDevices(newCount, newControllers, previousCount, previousControllers, DirectInputJoystickManager.DeviceIdAllocator.ExactMatch.Exact);
        }

        this.AssignUnmatchedJoysticks(newCount, newControllers, DirectInputJoystickManager.DeviceIdAllocator.ExactMatch.Exact);

        // Assign ids to new controllers
        for (var i = 0; i < newCount; i++)
        {
            var controller = newControllers[i];
            if (controller != null && controller.inputManagerId < 0)
            {
                // Finding a free id against the new list avoids handing out an id that a matched
                // controller already holds.
                controller.inputManagerId = this.FindFreeInputManagerId(newControllers);
                controller.rewiredId = this.nextRewiredIdProvider();
                this.idAllocator.AddOrUpdate(controller);
            }
        }

        // Sort list
        newControllers.Sort(JoystickController.CompareByPrimaryKey);
    }
}
