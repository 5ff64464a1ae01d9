/*
 * Finds HID game controllers and routes Raw Input to the objects that consume it. The constructor
 * reads configuration, watches the active window, may create a message window and register device
 * usages with it, then builds the first joystick list; later RefreshJoysticks fills a pending list
 * under lockObject and ApplyPendingJoysticks merges it into the live one. Update polls the window
 * watcher and keeps mouse and keyboard registrations aimed at the right window, while bridge
 * events hand reports to joysticks matched by native handle and raw events to the unified mouse
 * and keyboard sources. The nested RawHidDevice wraps a Raw Input handle as a Device, and Dispose
 * unwinds subscriptions, registrations and native resources.
 */
using System;

internal partial class RawInputManager : System.IDisposable, Rewired.Interfaces.IInputSource
{
    private const float RefreshDelay = 0.25f;
    /// <summary>
    /// Minimum gap, in ReInput.realTime units, between two target-window passes in
    /// UpdateTargetWindows: after a pass at 10.0, calls before 11.0 return early.
    /// </summary>
    private const float TargetCheckInterval = 1f;

    /// <summary>
    /// Live joystick list. MergeJoysticks empties and refills this same instance, so
    /// joysticksReadOnly, which wraps the list rather than copying it, shows the current contents.
    /// </summary>
    private System.Collections.Generic.List<IJoystickDevice> joysticks;
    /// <summary>
    /// Filled by RefreshJoysticks and drained by ApplyPendingJoysticks; both touch it only while
    /// holding lockObject.
    /// </summary>
    private System.Collections.Generic.List<IJoystickDevice> pendingJoysticks;
    private System.Collections.ObjectModel.ReadOnlyCollection<IJoystickDevice> joysticksReadOnly;
    private MouseSource unifiedMouse;
    private KeyboardSource unifiedKeyboard;
    private Rewired.Data.ConfigVars configVars;
    private Rewired.Config.UpdateLoopSetting updateLoop;
    private readonly bool isEditor;
    private readonly bool handleJoysticks;
    /// <summary>
    /// Fixed at construction: handleMouse and handleKeyboard are true exactly when a unified source
    /// was passed. The mouse and keyboard steps are gated on these flags, so their sources are
    /// non-null when used.
    /// </summary>
    private readonly bool handleMouse;
    private readonly bool handleKeyboard;
    private readonly bool useCustomDrivers;
    /// <summary>
    /// Whether the mouse counts as registered. RegisterMouse and UnregisterMouse flip it together
    /// with unifiedMouse.HandleEditorPause, true on registering and false on losing it;
    /// keyboardRegistered follows the same rule with unifiedKeyboard.
    /// </summary>
    private bool mouseRegistered;
    private bool keyboardRegistered;
    /// <summary>
    /// Set by SystemDeviceConnected or SystemDeviceDisconnected when joysticks are handled, cleared
    /// by ApplyPendingJoysticks.
    /// </summary>
    private bool deviceChangePending;
    /// <summary>
    /// Set from bridge connect and disconnect events; read and optionally cleared through
    /// ConsumeRawInputDirty.
    /// </summary>
    private bool rawInputDirty;
    /// <summary>
    /// Baseline for HasDeviceCountChanged; GetJoystickList also overwrites it whenever it rebuilds
    /// the list.
    /// </summary>
    private int lastDeviceCount;
    /// <summary>
    /// The registration, message-window and target-window paths check this mode; outside
    /// MessageWindow mode the mouse and keyboard registration code only flips the registered flags
    /// and pauses, and joystick registration does nothing.
    /// </summary>
    private readonly RawInputMode inputMode;
    /// <summary>
    /// Scratch buffer with room for 100 entries, created by InitializeRawInput only when mouse or
    /// keyboard is handled. While it is null, TryGetRawInputSize yields 0 and FindRegisteredTarget
    /// finds nothing.
    /// </summary>
    private DeviceBuffer deviceListBuffer;
    /// <summary>
    /// Last foreign window found as mouse target, where foreign means non-zero and not the message
    /// window. It is the fallback target in UpdateEditorRegistration and in the editor branch of
    /// ReleaseMouseTarget; keyboardTargetWindow plays the same role for the keyboard.
    /// </summary>
    private System.IntPtr mouseTargetWindow;
    private System.IntPtr keyboardTargetWindow;
    /// <summary>
    /// Tracks the active window; Update polls it through watchers, and a change fires
    /// OnActiveWindowChanged. RefreshMouseTarget reads its cached value instead of querying again.
    /// </summary>
    private Rewired.Utils.Classes.Utility.ValueWatcher<System.IntPtr> activeWindowWatcher;
    private Rewired.Utils.Classes.Utility.ValueWatcher[] watchers;
    /// <summary>
    /// ReInput.realTime of the last UpdateTargetWindows pass; it starts at 0, so the first pass
    /// runs once realTime reaches TargetCheckInterval.
    /// </summary>
    private double lastTargetCheckTime;
    private MessageWindow messageWindow;
    /// <summary>
    /// Handler fetched from RawInputBridge at the end of InitializeRawInput; WindowProc forwards
    /// messages to it and drops them while it is still null.
    /// </summary>
    private NativeCallback windowCallback;
    /// <summary>
    /// Static, so each new instance overwrites the one header shared by all instances;
    /// GetRawInputDeviceCount passes it by reference.
    /// </summary>
    private static NativeInterop.NativeStateHeader deviceHeader;
    private NativeInterop.NativeLayoutFactory defaultLayout;
    /// <summary>
    /// Native buffer sized to defaultLayout.Size, passed together with deviceHeader to the
    /// device-count query in GetRawInputDeviceCount.
    /// </summary>
    private Rewired.Utils.Classes.Data.NativeBuffer headerBuffer;
    private static Rewired.Internal.GUIText debugText;
    /// <summary>
    /// Usage page and usage pairs that IsSupportedUsage accepts; a device passes only if both
    /// numbers match one entry exactly.
    /// </summary>
    private static RawInputManager.UsageFilter[] supportedUsages = new RawInputManager.UsageFilter[]
    {
        new RawInputManager.UsageFilter(1, 4),
        new RawInputManager.UsageFilter(1, 5),
        new RawInputManager.UsageFilter(1, 8),
        new RawInputManager.UsageFilter(12, 1)
    };
    /// <summary>
    /// Set as the last step of DisposeCore; it makes a repeated dispose return at once and stops
    /// WindowProc from forwarding.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Guards the swap between pendingJoysticks and joysticks and the teardown in DisposeCore, so a
    /// refresh on another thread cannot interleave with either.
    /// </summary>
    private readonly object lockObject = new object();
    /// <summary>
    /// Editor countdown where -1 means idle. InitializeRawInput sets it to 1 in the editor; the
    /// next Update lowers it to 0, and the one after resolves mouse and keyboard targets and resets
    /// it to -1.
    /// </summary>
    private int editorFocusFrames = -1;
    /// <summary>
    /// One reusable event object each for mouse and keyboard; every incoming event overwrites it
    /// through CopyFrom, so a consumer holding the reference after ProcessRawEvent returns sees
    /// later events in it.
    /// </summary>
    private readonly MouseRawEvent mouseEvent = new MouseRawEvent();
    private readonly KeyboardRawEvent keyboardEvent = new KeyboardRawEvent();

    /// <summary>
    /// Lazily gets a GUIText for on-screen logging: the cached one, else the component on a scene
    /// object named DebugScreenLog, else a new object of that name with a lower-left anchored
    /// component. A found object without the component leaves the cache null, so the next call
    /// searches again.
    /// </summary>
    public static Rewired.Internal.GUIText DebugText
    {
        get
        {
            if (RawInputManager.debugText != null)
            {
                return RawInputManager.debugText;
            }
            UnityEngine.GameObject gameObject = UnityEngine.GameObject.Find("DebugScreenLog");
            if (gameObject != null)
            {
                RawInputManager.debugText = gameObject.GetComponent<Rewired.Internal.GUIText>();
                return RawInputManager.debugText;
            }
            gameObject = new UnityEngine.GameObject("DebugScreenLog");
            gameObject.transform.position = UnityEngine.Vector3.zero;
            RawInputManager.debugText = gameObject.AddComponent<Rewired.Internal.GUIText>();
            RawInputManager.debugText.anchor = UnityEngine.TextAnchor.LowerLeft;
            RawInputManager.debugText.alignment = UnityEngine.TextAlignment.Left;
            RawInputManager.debugText.pixelOffset = new UnityEngine.Vector2(1200f, 0f);
            return RawInputManager.debugText;
        }
    }

    /// <summary>
    /// Order matters here: the message window must exist before InitializeRawInput, because every
    /// usage registration there targets the window's handle.
    /// </summary>
    public RawInputManager(Rewired.Data.ConfigVars configVars, bool handleJoysticks, bool useCustomDrivers, MouseSource unifiedMouse, KeyboardSource unifiedKeyboard)
    {
        // Any failure during construction disposes the partly built object before rethrowing,
        // which releases registrations, the message window and the bridge.
        try
        {
            this.configVars = configVars;
            this.updateLoop = configVars.updateLoop;
            // Seeds the watcher with the current active window and gives it GetActiveWindow to
            // poll on each Update.
            this.activeWindowWatcher = new Rewired.Utils.Classes.Utility.ValueWatcher<System.IntPtr>(UserWindowApi.GetActiveWindow(), new System.Func<System.IntPtr>(UserWindowApi.GetActiveWindow), true);
            this.activeWindowWatcher.ChangedEvent += new System.Action<System.IntPtr>(this.OnActiveWindowChanged);
            this.watchers = new Rewired.Utils.Classes.Utility.ValueWatcher[]
            {
                this.activeWindowWatcher
            };
            this.handleJoysticks = handleJoysticks;
            this.useCustomDrivers = useCustomDrivers;
            this.unifiedMouse = unifiedMouse;
            this.unifiedKeyboard = unifiedKeyboard;
            // A null source switches that input kind off for the whole lifetime of the manager.
            this.handleMouse = (unifiedMouse != null);
            this.handleKeyboard = (unifiedKeyboard != null);
            this.isEditor = Rewired.ReInput.isEditor;
            this.joysticks = new System.Collections.Generic.List<IJoystickDevice>();
            this.joysticksReadOnly = new System.Collections.ObjectModel.ReadOnlyCollection<IJoystickDevice>(this.joysticks);
            this.pendingJoysticks = new System.Collections.Generic.List<IJoystickDevice>();
            // Header for the device-count query: size is the marshalled struct size, and every
            // return flag is set except returnUnknown.
            RawInputManager.deviceHeader = new NativeInterop.NativeStateHeader
            {
                size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeInterop.NativeStateHeader)),
                returnAuthenticated = true,
                returnRemembered = true,
                returnUnknown = false,
                returnConnected = true,
                handle = System.IntPtr.Zero
            };
            this.defaultLayout = NativeInterop.NativeLayoutFactory.CreateDefaultHeader();
            this.headerBuffer = new Rewired.Utils.Classes.Data.NativeBuffer((int)this.defaultLayout.Size);
            this.headerBuffer.Write(this.defaultLayout.Size, 0);
            // CreateMessageWindow throws on failure, so InitializeRawInput runs only with a valid
            // window handle.
            if (this.inputMode == RawInputMode.MessageWindow)
            {
                this.CreateMessageWindow(new MessageWindow.WindowProcDelegate(this.WindowProc));
                this.InitializeRawInput();
            }
            if (handleJoysticks)
            {
                try
                {
                    // Builds the first list with initial set to true and merges it into the empty
                    // live list, which sorts it and assigns ids from 0.
                    this.PrepareJoysticks();
                    RawInputManager.MergeJoysticks(ref this.joysticks, this.GetJoystickList(true));
                }
                catch (System.Exception exception)
                {
                    // An exception whose Data holds the string "sandbox" under the integer key 1
                    // adds a warning; the exception is rethrown either way and reaches the outer
                    // catch, which disposes.
                    if (exception.Data != null && exception.Data.Contains(1))
                    {
                        string text = exception.Data[1] as string;
                        if (text == "sandbox")
                        {
                            Rewired.Logger.LogWarning("Detected possible sandbox. Raw Input does not work correctly in a sandbox with default security settings.");
                        }
                    }
                    throw;
                }
            }
            // Bridge events are attached last, so handlers run only after devices and
            // registrations exist.
            this.SubscribeEvents();
            Rewired.ReInput.ApplicationIsFullScreenChangedEvent += new System.Action<bool>(this.OnFullScreenChanged);
        }
        catch (System.Exception ex)
        {
            this.Dispose();
            throw ex;
        }
    }

    public void PrepareJoysticks()
    {
    }

    /// <summary>
    /// Second half of a refresh, to be called after RefreshJoysticks. The merge disposes live
    /// joysticks whose PathGuid is absent from the pending list and Clear then empties it, so a
    /// second call in a row merges an empty list and disposes every live joystick. The keyboard,
    /// when handled, is registered again afterwards.
    /// </summary>
    public void ApplyPendingJoysticks()
    {
        if (this.handleJoysticks)
        {
            lock (this.lockObject)
            {
                RawInputManager.MergeJoysticks(ref this.joysticks, this.pendingJoysticks);
                this.pendingJoysticks.Clear();
            }
        }
        if (this.handleKeyboard)
        {
            this.RegisterKeyboard();
        }
        this.deviceChangePending = false;
    }

    /// <summary>
    /// First half of a refresh: builds a complete new list into pendingJoysticks, replacing what
    /// was there, while the live list stays untouched until ApplyPendingJoysticks. Returns true
    /// whenever it returns.
    /// </summary>
    public bool RefreshJoysticks()
    {
        lock (this.lockObject)
        {
            if (this.IsSandboxed())
            {
                // In a sandbox the calling thread sleeps 250 milliseconds before enumerating,
                // while still holding lockObject, so ApplyPendingJoysticks and DisposeCore wait as
                // well.
                System.Threading.Thread.Sleep(250);
            }
            // CreateJoystickDevice reuses objects from the live list by InstanceId, so the pending
            // list can share instances with joysticks; MergeJoysticks keeps those undisposed
            // because their PathGuid matches.
            this.pendingJoysticks = this.GetJoystickList(false);
            return true;
        }
    }

    /// <summary>
    /// Compares the current device count with the stored one and stores the new value on change:
    /// stored 3, query 4 gives true and stores 4; a second call with 4 gives false. A failed query
    /// counts as 0, which also reports a change after a nonzero count.
    /// </summary>
    public bool HasDeviceCountChanged()
    {
        int count = this.GetRawInputDeviceCount();
        if (count == this.lastDeviceCount)
        {
            return false;
        }
        this.lastDeviceCount = count;
        return true;
    }

    /// <summary>
    /// Any exception from the capability check is swallowed and read as not sandboxed.
    /// </summary>
    public bool IsSandboxed()
    {
        try
        {
            return CapabilityCatalog.IsSandboxed();
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Reads the flag set by device connect and disconnect events. Passing false peeks at it without
    /// clearing.
    /// </summary>
    public bool ConsumeRawInputDirty(bool reset)
    {
        bool dirty = this.rawInputDirty;
        if (reset)
        {
            this.rawInputDirty = false;
        }
        return dirty;
    }

    /// <summary>
    /// Only marks that a change is pending; the list itself changes only through RefreshJoysticks
    /// and ApplyPendingJoysticks.
    /// </summary>
    public void SystemDeviceDisconnected()
    {
        if (this.handleJoysticks)
        {
            this.deviceChangePending = true;
        }
    }

    public void SystemDeviceConnected()
    {
        if (this.handleJoysticks)
        {
            this.deviceChangePending = true;
        }
    }

    /// <summary>
    /// Per-frame entry. Watchers run first, so an active-window change is handled before the
    /// registration checks that follow.
    /// </summary>
    public void Update()
    {
        for (int i = 0; i < this.watchers.Length; i++)
        {
            this.watchers[i].Update();
        }
        if (this.editorFocusFrames >= 0)
        {
            this.UpdateEditorFocus();
        }
        if (this.isEditor)
        {
            // While the countdown runs, editor frames stop here before UpdateEditorRegistration;
            // in the frame that finishes it, UpdateEditorFocus has already set -1, so registration
            // checks run right after target resolution.
            if (this.editorFocusFrames >= 0)
            {
                return;
            }
            if (this.handleKeyboard || this.handleMouse)
            {
                this.UpdateEditorRegistration();
            }
        }
        else if (this.handleKeyboard || this.handleMouse)
        {
            // Outside the editor the check is requested every frame but throttled to one pass per
            // TargetCheckInterval inside UpdateTargetWindows.
            this.UpdateTargetWindows();
        }
    }

    /// <summary>
    /// Forwards the update loop to each live joystick, skipping null slots; the count is read once
    /// before the loop.
    /// </summary>
    public void UpdateDevices(Rewired.UpdateLoopType updateLoop)
    {
        if (!this.handleJoysticks)
        {
            return;
        }
        int count = this.joysticks.Count;
        for (int i = 0; i < count; i++)
        {
            IControllerSource source = this.joysticks[i];
            if (source == null)
            {
                continue;
            }
            source.Update(updateLoop);
        }
    }

    /// <summary>
    /// Same walk as UpdateDevices, telling each joystick that its update has finished.
    /// </summary>
    public void UpdateFinished()
    {
        if (!this.handleJoysticks)
        {
            return;
        }
        int count = this.joysticks.Count;
        for (int i = 0; i < count; i++)
        {
            IControllerSource source = this.joysticks[i];
            if (source == null)
            {
                continue;
            }
            source.UpdateFinished();
        }
    }

    /// <summary>
    /// Returns the read-only view cast as IList&lt;T&gt;. Since IList&lt;T&gt; is invariant, the
    /// cast succeeds only when T is IJoystickDevice; any other T yields null.
    /// </summary>
    public System.Collections.Generic.IList<T> GetJoysticks<T>() where T : class
    {
        return this.joysticksReadOnly as System.Collections.Generic.IList<T>;
    }

    /// <summary>
    /// Enumerates joysticks in two passes. The first walks Raw Input devices of HID kind and
    /// records each claimed normalized path in paths; the second, only when XInput is off, wraps
    /// HID capability entries whose path the first pass did not claim. joystickId grows only when a
    /// joystick is added: with A unsupported and B and C supported, the ids are 0 and 1, and
    /// MergeJoysticks reassigns them after sorting.
    /// </summary>
    private System.Collections.Generic.List<IJoystickDevice> GetJoystickList(bool initial)
    {
        if (!this.handleJoysticks)
        {
            return new System.Collections.Generic.List<IJoystickDevice>();
        }
        // Registration is renewed before enumeration; outside MessageWindow mode this does
        // nothing.
        this.RegisterJoysticks();
        System.Collections.Generic.List<IJoystickDevice> list = new System.Collections.Generic.List<IJoystickDevice>();
        // Refreshes the baseline that HasDeviceCountChanged compares against, using a count that
        // is 0 on failure.
        this.lastDeviceCount = this.GetDeviceCountSafe();
        // A null result from the bridge is treated as an empty device list.
        System.Collections.Generic.List<InputDevice> rawDevices = RawInputBridge.GetDevices(initial);
        if (rawDevices == null)
        {
            rawDevices = new System.Collections.Generic.List<InputDevice>();
        }
        System.Collections.Generic.IList<CapabilityCatalog.DeviceEntry> hidDevices;
        try
        {
            // If the HID list cannot be read, the error is logged and an empty list used: Raw
            // Input devices are still wrapped but cannot be matched to HID entries, and the second
            // pass adds nothing.
            hidDevices = CapabilityCatalog.GetDeviceList();
        }
        catch (System.Exception ex)
        {
            hidDevices = new System.Collections.Generic.List<CapabilityCatalog.DeviceEntry>();
            Rewired.Logger.LogError("Exception getting HID device list.\n" + ex);
        }
        System.Collections.Generic.List<string> paths = new System.Collections.Generic.List<string>();
        int joystickId = 0;
        for (int i = 0; i < rawDevices.Count; i++)
        {
            // Each device is built in its own try, so one failing device is logged and skipped
            // while the rest are still created.
            try
            {
                InputDevice rawDevice = rawDevices[i];
                // Skips null entries, non-HID kinds and HID-kind entries that are not HidDevice
                // instances.
                if (rawDevice == null || rawDevice.Kind != ViewMode.Hid)
                {
                    continue;
                }
                HidDevice hidDevice = rawDevice as HidDevice;
                if (hidDevice == null)
                {
                    continue;
                }
                IJoystickDevice joystick = this.CreateRawInputJoystick(rawDevice.Handle, hidDevice, hidDevices, paths, joystickId);
                if (joystick == null)
                {
                    continue;
                }
                list.Add(joystick);
                joystickId++;
            }
            catch (System.Exception ex2)
            {
                Rewired.Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional.\n" + ex2.Message);
            }
        }
        if (!this.configVars.useXInput)
        {
            for (int j = 0; j < hidDevices.Count; j++)
            {
                try
                {
                    int index = j;
                    // Case-insensitive lookup of this entry's path among the claimed ones; Find
                    // returns null when none matches, so a non-empty result means the first pass
                    // already handled the device.
                    if (!string.IsNullOrEmpty(paths.Find(path => path.Equals(hidDevices[index].Path, System.StringComparison.OrdinalIgnoreCase))))
                    {
                        continue;
                    }
                    IJoystickDevice joystick = this.CreateHidJoystick(hidDevices[j], joystickId);
                    if (joystick == null)
                    {
                        continue;
                    }
                    list.Add(joystick);
                    joystickId++;
                }
                catch (System.Exception ex3)
                {
                    Rewired.Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional." + ex3.Message);
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Replaces current with incoming while disposing dropped devices. Incoming is copied and
    /// sorted with CompareJoysticks, each current device whose PathGuid appears nowhere in the
    /// sorted copy is disposed, current is cleared, and the sorted entries are added with their
    /// array position as id. Example: current X(a), Y(b); incoming Y(b), Z(c) with only Z an XInput
    /// device: X is disposed, and the result is Z with id 0, Y with id 1.
    /// </summary>
    private static void MergeJoysticks(ref System.Collections.Generic.List<IJoystickDevice> current, System.Collections.Generic.List<IJoystickDevice> incoming)
    {
        // A null list is replaced through the ref parameter; the live list is non-null from
        // construction on, so joysticksReadOnly keeps wrapping the same instance.
        if (current == null)
        {
            current = new System.Collections.Generic.List<IJoystickDevice>();
        }
        if (incoming == null)
        {
            incoming = new System.Collections.Generic.List<IJoystickDevice>();
        }
        // An empty or null incoming list disposes every current device and leaves current empty.
        if (incoming.Count == 0)
        {
            current.ForEach(RawInputManager.DisposeDevice);
            current.Clear();
            return;
        }
        int newCount = incoming.Count;
        int oldCount = current.Count;
        IJoystickDevice[] sorted = incoming.ToArray();
        if (sorted.Length > 0)
        {
            // Array.Sort is not stable and non-XInput devices compare as equal, so their relative
            // order after sorting need not match the enumeration order.
            System.Array.Sort<IJoystickDevice>(sorted, new System.Comparison<IJoystickDevice>(RawInputManager.CompareJoysticks));
        }
        for (int i = 0; i < oldCount; i++)
        {
            IJoystickDevice device = current[i];
            if (device == null || System.Array.Find<IJoystickDevice>(sorted, x => x.PathGuid == device.PathGuid) != null)
            {
                continue;
            }
            device.Dispose();
        }
        current.Clear();
        for (int j = 0; j < newCount; j++)
        {
            // Null slots are skipped but still consume their index, so ids can have gaps.
            if (sorted[j] == null)
            {
                continue;
            }
            sorted[j].SetJoystickId(j);
            current.Add(sorted[j]);
        }
    }

    /// <summary>
    /// Builds a HidDevice descriptor for each capability catalog entry, with a zero handle and the
    /// normalized device path as name. A failing entry is dropped silently, and a failing
    /// enumeration returns whatever was collected so far.
    /// </summary>
    private System.Collections.Generic.List<InputDevice> GetRawInputDevices()
    {
        System.Collections.Generic.List<InputDevice> result = new System.Collections.Generic.List<InputDevice>();
        try
        {
            foreach (DeviceCapabilities2 current in CapabilityCatalog.GetDevices())
            {
                try
                {
                    HidDevice hidDevice = new HidDevice();
                    hidDevice.Name = PathUtility.NormalizePath(current.DevicePath);
                    hidDevice.Kind = ViewMode.Hid;
                    hidDevice.Handle = System.IntPtr.Zero;
                    hidDevice.ProductId = current.Attributes.ProductId;
                    hidDevice.VendorId = current.Attributes.VendorId;
                    hidDevice.VersionNumber = current.Attributes.VersionNumber;
                    hidDevice.UsagePage = (DeviceUsagePage)current.Caps.UsagePage;
                    hidDevice.Usage = (DeviceUsage)current.Caps.Usage;
                    result.Add(hidDevice);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        return result;
    }

    /// <summary>
    /// Builds a Raw Input level joystick for one HID device. The usage must be supported and the
    /// normalized path non-empty; the path is then claimed so the second pass of GetJoystickList
    /// skips it. The matching HID capability entry supplies the Device; without one, the raw handle
    /// is wrapped in a RawHidDevice, whose product name reads as empty.
    /// </summary>
    private IJoystickDevice CreateRawInputJoystick(System.IntPtr handle, HidDevice hidDevice, System.Collections.Generic.IList<CapabilityCatalog.DeviceEntry> hidDevices, System.Collections.Generic.List<string> paths, int joystickId)
    {
        ushort usagePage = (ushort)hidDevice.UsagePage;
        ushort usage = (ushort)hidDevice.Usage;
        string name = hidDevice.Name;
        if (!this.IsSupportedUsage(usagePage, usage))
        {
            return null;
        }
        string path = PathUtility.NormalizePath(name);
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        paths.Add(path);
        // Path match ignores case, like the claimed-path check in GetJoystickList.
        Device device = CapabilityCatalog.FindDevice(hidDevices, path, System.StringComparison.OrdinalIgnoreCase);
        if (device == null)
        {
            device = RawInputManager.RawHidDevice.CreateFromHandle(handle, name);
        }
        // Joysticks and gamepads are checked against the exclusion list by vendor and product
        // guid, product name and Bluetooth name; an excluded device gives back its claimed path
        // and yields null.
        if (usagePage == (ushort)DeviceUsagePage.GenericDesktop)
        {
            if (usage == (ushort)DeviceUsage.Joystick || usage == (ushort)DeviceUsage.Gamepad)
            {
                string productName = device.ReadProductName();
                string bluetoothName = device.BluetoothName;
                System.Guid productGuid = Rewired.Utils.MiscTools.CreateHIDProductGuid(device.Attributes.VendorId, device.Attributes.ProductId);
                if (DeviceExclusionList.Contains(productGuid, productName, bluetoothName))
                {
                    paths.RemoveAt(paths.Count - 1);
                    return null;
                }
            }
        }
        // The raw handle is kept so FindJoystick can match incoming reports to this joystick.
        return this.CreateJoystick(Level.RawInput, device, handle, usagePage, usage, joystickId);
    }

    /// <summary>
    /// Builds a HID level joystick from a capability list entry. It gets a zero native handle, and
    /// report routing looks up the RawInput level, so Raw Input reports are not routed to it
    /// through FindJoystick.
    /// </summary>
    private IJoystickDevice CreateHidJoystick(CapabilityCatalog.DeviceEntry entry, int joystickId)
    {
        DeviceCapabilities2 device = CapabilityCatalog.CreateDevice(entry);
        if (device == null)
        {
            return null;
        }
        ushort usagePage = (ushort)device.Caps.UsagePage;
        ushort usage = (ushort)device.Caps.Usage;
        if (!this.IsSupportedUsage(usagePage, usage))
        {
            return null;
        }
        bool excluded = false;
        if (usagePage == (ushort)DeviceUsagePage.GenericDesktop)
        {
            if (usage == (ushort)DeviceUsage.Joystick || usage == (ushort)DeviceUsage.Gamepad)
            {
                excluded = DeviceExclusionList.Contains(Rewired.Utils.MiscTools.CreateHIDProductGuid(device.Attributes.VendorId, device.Attributes.ProductId), device.ReadProductName(), device.BluetoothName);
            }
        }
        if (!excluded)
        {
            return null;
        }
        return this.CreateJoystick(Level.Hid, device, System.IntPtr.Zero, usagePage, usage, joystickId);
    }

    /// <summary>
    /// Shared last step for both levels. A custom driver is required when the page is not
    /// GenericDesktop or the usage fails CharacterClassifier.DigitAndLetterClass.IsSparseMember.
    /// With XInput on, joysticks and gamepads that XInputDeviceDetector recognizes yield null here.
    /// </summary>
    private IJoystickDevice CreateJoystick(Level level, Device device, System.IntPtr handle, ushort usagePage, ushort usage, int joystickId)
    {
        bool requiresCustomDriver = usagePage != (ushort)DeviceUsagePage.GenericDesktop || !CharacterClassifier.DigitAndLetterClass.IsSparseMember(usage);
        if (this.configVars.useXInput && usagePage == (ushort)DeviceUsagePage.GenericDesktop)
        {
            if (usage == (ushort)DeviceUsage.Joystick || usage == (ushort)DeviceUsage.Gamepad)
            {
                string productName = device.ReadProductName();
                string bluetoothName = device.BluetoothName;
                System.Guid productGuid = Rewired.Utils.MiscTools.CreateHIDProductGuid(device.Attributes.VendorId, device.Attributes.ProductId);
                if (XInputDeviceDetector.IsXInputDevice(device.DevicePath, productName, bluetoothName, productGuid))
                {
                    return null;
                }
            }
        }
        // The live list is passed so existing joystick objects can be reused by InstanceId. A
        // result that reports itself disconnected is disposed and replaced by null, so callers add
        // only connected joysticks.
        IJoystickDevice joystick = this.CreateJoystickDevice(level, handle, joystickId, device, this.joysticks, requiresCustomDriver);
        if (joystick == null || !joystick.IsConnected)
        {
            if (joystick != null && !joystick.IsConnected)
            {
                joystick.Dispose();
            }
            return null;
        }
        return joystick;
    }

    /// <summary>
    /// Linear scan over supportedUsages; page and usage must match the same entry.
    /// </summary>
    private bool IsSupportedUsage(ushort usagePage, ushort usage)
    {
        for (int i = 0; i < RawInputManager.supportedUsages.Length; i++)
        {
            if (RawInputManager.supportedUsages[i].UsagePage == usagePage && RawInputManager.supportedUsages[i].Usage == usage)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Count used as the HasDeviceCountChanged baseline when the list is rebuilt; any exception
    /// gives 0.
    /// </summary>
    private int GetDeviceCountSafe()
    {
        try
        {
            return CapabilityCatalog.GetDeviceCount();
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Count query using the shared deviceHeader and headerBuffer; any exception gives 0, which
    /// HasDeviceCountChanged then compares like a real count.
    /// </summary>
    private int GetRawInputDeviceCount()
    {
        try
        {
            return CapabilityCatalog.GetDeviceCount(ref RawInputManager.deviceHeader, this.headerBuffer);
        }
        catch (System.Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns a joystick for the device, reusing one from existing when possible. A device needing
    /// a custom driver gets null unless custom drivers are enabled. With them on, an existing
    /// HidJoystick2 with a driver and the same InstanceId is reused with the new id; otherwise a
    /// driver is looked up by vendor and product id and, if found, wrapped in a new HidJoystick2.
    /// Failing that, an existing plain HidJoystick with the same InstanceId is reused, or a new one
    /// built.
    /// </summary>
    private IJoystickDevice CreateJoystickDevice(Level level, System.IntPtr handle, int joystickId, Device device, System.Collections.Generic.List<IJoystickDevice> existing, bool requiresCustomDriver)
    {
        if (requiresCustomDriver && !this.useCustomDrivers)
        {
            return null;
        }
        try
        {
            if (this.useCustomDrivers)
            {
                if (existing != null)
                {
                    for (int i = 0; i < existing.Count; i++)
                    {
                        HidJoystick2 driverJoystick = existing[i] as HidJoystick2;
                        if (driverJoystick != null && driverJoystick.Driver != null && device.InstanceId == driverJoystick.DeviceInstance.InstanceId)
                        {
                            driverJoystick.SetJoystickId(joystickId);
                            return driverJoystick;
                        }
                    }
                }
                Rewired.HID.Drivers.HIDDeviceDriver.DriverType driverType = Rewired.HID.Drivers.HIDDeviceDriver.FindDriverId(device.Attributes.VendorId, device.Attributes.ProductId);
                // The default DriverType value means no driver matches this vendor and product id.
                if (driverType != default(Rewired.HID.Drivers.HIDDeviceDriver.DriverType))
                {
                    Rewired.HID.HidOutputReportHandler outputHandler = new Rewired.HID.HidOutputReportHandler(new Rewired.HID.HidOutputReportHandler.WriteReportDelegate(device.WriteOutputReportRaw));
                    Rewired.HID.DeviceConnectionType connectionType = device.IsBluetooth ? Rewired.HID.DeviceConnectionType.Bluetooth : Rewired.HID.DeviceConnectionType.Wired;
                    System.Func<Rewired.HID.OutputReport, bool> writeOutputReport = new System.Func<Rewired.HID.OutputReport, bool>(device.WriteOutputReportRaw);
                    System.Action<Rewired.HID.OutputReport> writeReport = new System.Action<Rewired.HID.OutputReport>(outputHandler.WriteReport);
                    // Feature reads ignore the success flag and pass back whatever array
                    // ReadFeatureData left, which for a raw-input-only RawHidDevice is null.
                    Rewired.HID.Drivers.HIDDeviceDriver.GetHidFeatureData readFeature = reportId =>
                    {
                        byte[] data;
                        device.ReadFeatureData(out data, reportId);
                        return data;
                    };
                    // The driver receives the update loop, connection type, the device's input and
                    // output report lengths, and the write and feature-read delegates; a null
                    // driver falls through.
                    Rewired.HID.Drivers.HIDDeviceDriver driver = Rewired.HID.Drivers.HIDDeviceDriver.GetDriver(driverType, new Rewired.HID.Drivers.HIDDeviceDriver.InitArgs(this.updateLoop, connectionType, 65535, -65535, -1, 4500, device.Caps.InputReportByteLength, device.Caps.OutputReportByteLength, writeOutputReport, writeReport, readFeature));
                    if (driver != null)
                    {
                        return new HidJoystick2(joystickId, level, handle, device, driver, outputHandler);
                    }
                }
                // Without a driver, a device that needs one stops here; others fall through to the
                // plain HidJoystick path.
                if (requiresCustomDriver)
                {
                    return null;
                }
            }
        }
        catch
        {
            // An exception while building the driver joystick is logged, and execution continues
            // into the plain HidJoystick path below, also for a device that needs a custom driver.
            Rewired.Logger.LogWarning("Exception creating custom driver joystick. Will fall back to normal HID joystick.");
        }
        try
        {
            if (existing != null)
            {
                for (int j = 0; j < existing.Count; j++)
                {
                    HidJoystick hidJoystick = existing[j] as HidJoystick;
                    if (hidJoystick != null && device.InstanceId == hidJoystick.DeviceInstance.InstanceId)
                    {
                        hidJoystick.SetJoystickId(joystickId);
                        return hidJoystick;
                    }
                }
            }
            // If this constructor throws, the empty catch below leaves the method returning null.
            return new HidJoystick(joystickId, level, handle, device);
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Linear search of the live list for a joystick with the given level and native handle; null
    /// when the list is absent or nothing matches.
    /// </summary>
    private IJoystickDevice FindJoystick(Level level, System.IntPtr handle)
    {
        if (this.joysticks == null)
        {
            return null;
        }
        for (int i = 0; i < this.joysticks.Count; i++)
        {
            IJoystickDevice joystick = this.joysticks[i];
            if (joystick.SourceType == level && joystick.NativeHandle == handle)
            {
                return joystick;
            }
        }
        return null;
    }

    /// <summary>
    /// XInput devices are ordered by hub id, then by port id. For example, hub 1 port 3 sorts
    /// before hub 2 port 0. They sort before the other devices, which compare as equal.
    /// </summary>
    private static int CompareJoysticks(IJoystickDevice a, IJoystickDevice b)
    {
        if (!a.DeviceInstance.IsXInputDevice)
        {
            return b.DeviceInstance.IsXInputDevice ? 1 : 0;
        }
        if (!b.DeviceInstance.IsXInputDevice)
        {
            return -1;
        }
        int hubA = a.DeviceInstance.HubId;
        int hubB = b.DeviceInstance.HubId;
        if (hubA < hubB)
        {
            return -1;
        }
        if (hubA > hubB)
        {
            return 1;
        }
        int portA = a.DeviceInstance.PortId;
        int portB = b.DeviceInstance.PortId;
        if (portA < portB)
        {
            return -1;
        }
        if (portA > portB)
        {
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Registers the four controller usages to the message window with the InputSink and
    /// DeviceNotify flags. The calls share one try: if one throws, the later ones are not attempted
    /// and a single error is logged.
    /// </summary>
    private void RegisterJoysticks()
    {
        if (this.inputMode != RawInputMode.MessageWindow)
        {
            return;
        }
        bool failed = false;
        this.Execute(() =>
        {
            try
            {
                RawInputBridge.RegisterDevice(DeviceUsagePage.GenericDesktop, DeviceUsage.Joystick, ReportType.InputSink | ReportType.DeviceNotify, this.messageWindow.Handle);
                RawInputBridge.RegisterDevice(DeviceUsagePage.GenericDesktop, DeviceUsage.Gamepad, ReportType.InputSink | ReportType.DeviceNotify, this.messageWindow.Handle);
                RawInputBridge.RegisterDevice(DeviceUsagePage.GenericDesktop, DeviceUsage.MultiAxisController, ReportType.InputSink | ReportType.DeviceNotify, this.messageWindow.Handle);
                RawInputBridge.RegisterDevice(DeviceUsagePage.Consumer, DeviceUsage.ConsumerControl, ReportType.InputSink | ReportType.DeviceNotify, this.messageWindow.Handle);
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

    /// <summary>
    /// Removes the same four usages; as in RegisterJoysticks, one failure skips the rest and logs
    /// once.
    /// </summary>
    private void UnregisterJoysticks()
    {
        if (this.inputMode != RawInputMode.MessageWindow)
        {
            return;
        }
        bool failed = false;
        this.Execute(() =>
        {
            try
            {
                RawInputBridge.UnregisterDevice(DeviceUsagePage.GenericDesktop, DeviceUsage.Joystick);
                RawInputBridge.UnregisterDevice(DeviceUsagePage.GenericDesktop, DeviceUsage.Gamepad);
                RawInputBridge.UnregisterDevice(DeviceUsagePage.GenericDesktop, DeviceUsage.MultiAxisController);
                RawInputBridge.UnregisterDevice(DeviceUsagePage.Consumer, DeviceUsage.ConsumerControl);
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
    /// Editor registration check, run each frame after the countdown. When
    /// ReInput.isAllowedEditorWindowFocused is false, mouse and keyboard are unregistered. In
    /// message-window mode it reads the registered device list and, per input kind, proceeds when
    /// that kind is not registered yet or a foreign window is its target, then aims it at that
    /// window or, if none, at the last stored target.
    /// </summary>
    private void UpdateEditorRegistration()
    {
        if (!Rewired.ReInput.isAllowedEditorWindowFocused)
        {
            if (this.mouseRegistered)
            {
                this.UnregisterMouse();
            }
            if (this.keyboardRegistered)
            {
                this.UnregisterKeyboard();
            }
            return;
        }
        if (this.inputMode != RawInputMode.MessageWindow)
        {
            if (this.handleMouse && !this.mouseRegistered)
            {
                this.RegisterMouse();
            }
            if (this.handleKeyboard && !this.keyboardRegistered)
            {
                this.RegisterKeyboard();
            }
            return;
        }
        uint count;
        // The result flag is ignored; count is 0 when the buffer is null, so FindRegisteredTarget
        // then finds nothing.
        RawInputManager.TryGetRawInputSize(this.deviceListBuffer, out count);
        if (this.handleMouse)
        {
            System.IntPtr mouseTarget;
            // mouseLost is true when no foreign mouse target is registered.
            bool mouseLost = !this.FindRegisteredTarget(Rewired.ControllerType.Mouse, this.deviceListBuffer, count, out mouseTarget);
            if (!this.mouseRegistered || !mouseLost)
            {
                if (mouseTarget == System.IntPtr.Zero)
                {
                    mouseTarget = this.mouseTargetWindow;
                }
                this.SetMouseTarget(mouseTarget);
            }
        }
        if (this.handleKeyboard)
        {
            System.IntPtr keyboardTarget;
            bool keyboardLost = !this.FindRegisteredTarget(Rewired.ControllerType.Keyboard, this.deviceListBuffer, count, out keyboardTarget);
            // Same rule as the mouse branch written the other way round: stop only when the
            // keyboard is registered and no foreign target exists.
            if (this.keyboardRegistered && keyboardLost)
            {
                return;
            }
            if (keyboardTarget == System.IntPtr.Zero)
            {
                keyboardTarget = this.keyboardTargetWindow;
            }
            this.SetKeyboardTarget(keyboardTarget);
        }
    }

    /// <summary>
    /// Player counterpart of UpdateEditorRegistration, throttled to one pass per
    /// TargetCheckInterval. In message-window mode a kind that is unregistered, or that has a
    /// foreign target, is registered again and, for the mouse, pointed at the watcher's active
    /// window rather than the foreign target.
    /// </summary>
    private void UpdateTargetWindows()
    {
        double now = Rewired.ReInput.realTime;
        if (now < this.lastTargetCheckTime + TargetCheckInterval)
        {
            return;
        }
        // The time is stored before any work, so the interval restarts even when the
        // non-message-window branch returns below.
        this.lastTargetCheckTime = now;
        if (this.inputMode != RawInputMode.MessageWindow)
        {
            if (this.handleMouse && !this.mouseRegistered)
            {
                this.RegisterMouse();
            }
            if (this.handleKeyboard && !this.keyboardRegistered)
            {
                this.RegisterKeyboard();
            }
            return;
        }
        uint count;
        RawInputManager.TryGetRawInputSize(this.deviceListBuffer, out count);
        if (this.handleMouse)
        {
            System.IntPtr mouseTarget;
            bool mouseLost = !this.FindRegisteredTarget(Rewired.ControllerType.Mouse, this.deviceListBuffer, count, out mouseTarget);
            if (!this.mouseRegistered || !mouseLost)
            {
                this.RefreshMouseTarget();
            }
        }
        if (this.handleKeyboard)
        {
            System.IntPtr keyboardTarget;
            bool keyboardLost = !this.FindRegisteredTarget(Rewired.ControllerType.Keyboard, this.deviceListBuffer, count, out keyboardTarget);
            if (!this.keyboardRegistered || !keyboardLost)
            {
                this.RefreshKeyboard();
            }
        }
    }

    /// <summary>
    /// In message-window mode, if a foreign mouse target is registered, a registered mouse is first
    /// marked unregistered with its pause released, and RefreshMouseTarget registers it again,
    /// which sets the flag and calls HandleEditorPause(true) anew. With no foreign target it does
    /// nothing.
    /// </summary>
    private void EnsureMouseRegistered()
    {
        if (this.inputMode != RawInputMode.MessageWindow)
        {
            if (this.handleMouse && !this.mouseRegistered)
            {
                this.RegisterMouse();
            }
            return;
        }
        uint count;
        RawInputManager.TryGetRawInputSize(this.deviceListBuffer, out count);
        if (!this.handleMouse)
        {
            return;
        }
        System.IntPtr target;
        if (!this.FindRegisteredTarget(Rewired.ControllerType.Mouse, this.deviceListBuffer, count, out target))
        {
            return;
        }
        if (this.mouseRegistered)
        {
            this.mouseRegistered = false;
            this.unifiedMouse.HandleEditorPause(false);
        }
        this.RefreshMouseTarget();
    }

    /// <summary>
    /// In message-window mode Raw Input is switched off through the bridge and the mouse released
    /// from its target before the flag and pause are cleared; in other modes only the flag and
    /// pause change.
    /// </summary>
    private void UnregisterMouse()
    {
        if (this.inputMode == RawInputMode.MessageWindow)
        {
            RawInputBridge.SetEnabled(false);
            this.ReleaseMouseTarget();
        }
        this.mouseRegistered = false;
        this.unifiedMouse.HandleEditorPause(false);
    }

    /// <summary>
    /// Chooses the window to hand the mouse to: the active window in a player, or in the editor the
    /// registered foreign target, remembered in mouseTargetWindow, else the last remembered one. A
    /// non-zero choice registers the mouse usage with that window as target; only when there is
    /// none and the mouse is registered is the usage removed.
    /// </summary>
    private void ReleaseMouseTarget()
    {
        if (!this.handleMouse)
        {
            return;
        }
        if (this.inputMode != RawInputMode.MessageWindow)
        {
            return;
        }
        System.IntPtr target;
        if (!this.isEditor)
        {
            target = UserWindowApi.GetActiveWindow();
        }
        else
        {
            uint count;
            RawInputManager.TryGetRawInputSize(this.deviceListBuffer, out count);
            System.IntPtr found;
            if (this.FindRegisteredTarget(Rewired.ControllerType.Mouse, this.deviceListBuffer, count, out found))
            {
                this.mouseTargetWindow = found;
            }
            target = this.mouseTargetWindow;
        }
        if (target != System.IntPtr.Zero)
        {
            bool sendFailed = false;
            try
            {
                RawInputBridge.RegisterDevice(DeviceUsagePage.GenericDesktop, DeviceUsage.Mouse, ReportType.InputSink, target);
            }
            catch
            {
                sendFailed = true;
            }
            if (sendFailed)
            {
                Rewired.Logger.LogError("Failed to unregister mouse.", true);
            }
            return;
        }
        if (this.mouseRegistered)
        {
            bool failed = false;
            this.Execute(() =>
            {
                try
                {
                    RawInputBridge.UnregisterDevice(DeviceUsagePage.GenericDesktop, DeviceUsage.Mouse);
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
    /// Registers the mouse to the message window, then, when target is a foreign window, remembers
    /// it and passes it to SetNotifyHandle. A zero target or the message window's own handle leaves
    /// the stored target unchanged.
    /// </summary>
    private void SetMouseTarget(System.IntPtr target)
    {
        if (this.inputMode != RawInputMode.MessageWindow)
        {
            return;
        }
        this.RegisterMouse();
        if (target == System.IntPtr.Zero || target == this.messageWindow.Handle)
        {
            return;
        }
        this.mouseTargetWindow = target;
        RawInputBridge.SetNotifyHandle(this.mouseTargetWindow, true);
    }

    /// <summary>
    /// Registers the mouse, then hands SetNotifyHandle the active window as last seen by the
    /// watcher in Update, not a fresh query.
    /// </summary>
    private void RefreshMouseTarget()
    {
        if (this.inputMode != RawInputMode.MessageWindow)
        {
            return;
        }
        this.RegisterMouse();
        RawInputBridge.SetNotifyHandle(this.activeWindowWatcher.value, true);
    }

    /// <summary>
    /// In message-window mode the usage is registered again on each call, and a failure clears the
    /// flag and releases the pause. The flag and HandleEditorPause(true) change only on the first
    /// success after being unregistered, so repeated calls do not repeat the pause call.
    /// </summary>
    private void RegisterMouse()
    {
        if (this.inputMode == RawInputMode.MessageWindow)
        {
            bool failed = false;
            this.Execute(() =>
            {
                try
                {
                    RawInputBridge.RegisterDevice(DeviceUsagePage.GenericDesktop, DeviceUsage.Mouse, ReportType.InputSink, this.messageWindow.Handle);
                }
                catch
                {
                    failed = true;
                }
            }, true);
            if (failed)
            {
                Rewired.Logger.LogError("Failed to register mouse.", true);
                this.mouseRegistered = false;
                this.unifiedMouse.HandleEditorPause(false);
                return;
            }
        }
        if (this.mouseRegistered)
        {
            return;
        }
        this.mouseRegistered = true;
        this.unifiedMouse.HandleEditorPause(true);
    }

    /// <summary>
    /// Calls UserWindowApi.GetRawInputDeviceList into buffer, passing its capacity DeviceCount as
    /// the in-out count and its entry stride, and returns the call's result in size; true when that
    /// is non-zero. A null buffer yields false and 0.
    /// </summary>
    public static bool TryGetRawInputSize(DeviceBuffer buffer, out uint size)
    {
        size = 0u;
        if (buffer == null)
        {
            return false;
        }
        uint count = (uint)buffer.DeviceCount;
        size = UserWindowApi.GetRawInputDeviceList((System.IntPtr)buffer, ref count, (uint)buffer.DeviceStructSize);
        return size != 0u;
    }

    /// <summary>
    /// Walks count entries of buffer at a stride of DeviceStructSize, reading each as a
    /// RawInputDeviceEntry, and returns the first GenericDesktop entry of the requested kind whose
    /// target is non-zero and not the message window. Example: entries mouse to message window,
    /// then mouse to W, give W and true. Types other than Keyboard and Mouse never match. Callers
    /// reach it only in message-window mode, where the constructor has created messageWindow.
    /// </summary>
    private unsafe bool FindRegisteredTarget(Rewired.ControllerType type, DeviceBuffer buffer, uint count, out System.IntPtr target)
    {
        target = System.IntPtr.Zero;
        if (buffer == null)
        {
            return false;
        }
        for (int i = 0; i < count; i++)
        {
            System.IntPtr pointer = buffer.GetPointer(i * buffer.DeviceStructSize);
            RawInputDeviceEntry* entry = (RawInputDeviceEntry*)pointer.ToPointer();
            switch (type)
            {
                case Rewired.ControllerType.Keyboard:
                    if (entry->UsagePage == (ushort)DeviceUsagePage.GenericDesktop && entry->Usage == (ushort)DeviceUsage.Keyboard && entry->Target != System.IntPtr.Zero && entry->Target != this.messageWindow.Handle)
                    {
                        target = entry->Target;
                        return true;
                    }
                    break;
                case Rewired.ControllerType.Mouse:
                    if (entry->UsagePage != (ushort)DeviceUsagePage.GenericDesktop)
                    {
                        break;
                    }
                    if (entry->Usage == (ushort)DeviceUsage.Mouse && entry->Target != System.IntPtr.Zero && entry->Target != this.messageWindow.Handle)
                    {
                        target = entry->Target;
                        return true;
                    }
                    break;
            }
        }
        return false;
    }

    /// <summary>
    /// Diagnostic form of the mouse lookup: allocates its own 100-entry buffer, logs usage, page,
    /// flags and target of each entry, and returns the first foreign mouse target or zero. Any
    /// exception gives zero, and finally disposes the buffer on each path.
    /// </summary>
    private unsafe System.IntPtr FindMouseTargetDebug()
    {
        DeviceBuffer buffer = null;
        try
        {
            buffer = new DeviceBuffer(RawInputDeviceEntry.Size, 100);
            uint count = (uint)buffer.DeviceCount;
            uint found = UserWindowApi.GetRawInputDeviceList((System.IntPtr)buffer, ref count, (uint)buffer.DeviceStructSize);
            if (found == 0u)
            {
                return System.IntPtr.Zero;
            }
            for (int i = 0; i < found; i++)
            {
                System.IntPtr pointer = buffer.GetPointer(i * buffer.DeviceStructSize);
                RawInputDeviceEntry* entry = (RawInputDeviceEntry*)pointer.ToPointer();
                Rewired.Logger.Log("RI DEVICE " + i);
                Rewired.Logger.Log("usage = " + entry->Usage);
                Rewired.Logger.Log("usagePage = " + entry->UsagePage);
                Rewired.Logger.Log("flags = " + entry->Flags);
                Rewired.Logger.Log("target = " + entry->Target);
                if (entry->UsagePage == (ushort)DeviceUsagePage.GenericDesktop && entry->Usage == (ushort)DeviceUsage.Mouse && entry->Target != System.IntPtr.Zero && entry->Target != this.messageWindow.Handle)
                {
                    return entry->Target;
                }
            }
            return System.IntPtr.Zero;
        }
        catch
        {
            return System.IntPtr.Zero;
        }
        finally
        {
            if (buffer != null)
            {
                buffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Registers the keyboard to the message window and remembers a foreign target; unlike
    /// SetMouseTarget it sends no notify handle.
    /// </summary>
    private void SetKeyboardTarget(System.IntPtr target)
    {
        if (this.inputMode != RawInputMode.MessageWindow)
        {
            return;
        }
        this.RegisterKeyboard();
        if (target == System.IntPtr.Zero || target == this.messageWindow.Handle)
        {
            return;
        }
        this.keyboardTargetWindow = target;
    }

    /// <summary>
    /// Keyboard counterpart of RefreshMouseTarget, limited to registering again.
    /// </summary>
    private void RefreshKeyboard()
    {
        if (this.inputMode != RawInputMode.MessageWindow)
        {
            return;
        }
        this.RegisterKeyboard();
    }

    /// <summary>
    /// Mirror of RegisterMouse for the keyboard: registers again on each call in message-window
    /// mode, clears flag and pause on failure, and sets them only on the first success.
    /// </summary>
    private void RegisterKeyboard()
    {
        if (this.inputMode == RawInputMode.MessageWindow)
        {
            bool failed = false;
            this.Execute(() =>
            {
                try
                {
                    RawInputBridge.RegisterDevice(DeviceUsagePage.GenericDesktop, DeviceUsage.Keyboard, ReportType.InputSink, this.messageWindow.Handle);
                }
                catch
                {
                    failed = true;
                }
            }, true);
            if (failed)
            {
                Rewired.Logger.LogError("Failed to register keyboard.", true);
                this.keyboardRegistered = false;
                this.unifiedKeyboard.HandleEditorPause(false);
                return;
            }
        }
        if (this.keyboardRegistered)
        {
            return;
        }
        this.keyboardRegistered = true;
        this.unifiedKeyboard.HandleEditorPause(true);
    }

    /// <summary>
    /// Releases the keyboard target in message-window mode, then clears the flag and the keyboard's
    /// pause.
    /// </summary>
    private void UnregisterKeyboard()
    {
        if (this.inputMode == RawInputMode.MessageWindow)
        {
            this.ReleaseKeyboardTarget();
        }
        this.keyboardRegistered = false;
        this.unifiedKeyboard.HandleEditorPause(false);
    }

    /// <summary>
    /// Mirror of ReleaseMouseTarget: the active window in a player, or the registered or remembered
    /// foreign keyboard target in the editor, receives the keyboard usage; only with no such window
    /// and a registered keyboard is the usage removed.
    /// </summary>
    private void ReleaseKeyboardTarget()
    {
        if (!this.handleKeyboard)
        {
            return;
        }
        if (this.inputMode != RawInputMode.MessageWindow)
        {
            return;
        }
        System.IntPtr target;
        if (!this.isEditor)
        {
            target = UserWindowApi.GetActiveWindow();
        }
        else
        {
            uint count;
            RawInputManager.TryGetRawInputSize(this.deviceListBuffer, out count);
            System.IntPtr found;
            if (this.FindRegisteredTarget(Rewired.ControllerType.Keyboard, this.deviceListBuffer, count, out found))
            {
                this.keyboardTargetWindow = found;
            }
            target = this.keyboardTargetWindow;
        }
        if (target != System.IntPtr.Zero)
        {
            bool sendFailed = false;
            try
            {
                RawInputBridge.RegisterDevice(DeviceUsagePage.GenericDesktop, DeviceUsage.Keyboard, ReportType.InputSink, target);
            }
            catch
            {
                sendFailed = true;
            }
            if (sendFailed)
            {
                Rewired.Logger.LogError("Failed to unregister keyboard.", true);
            }
            return;
        }
        if (this.keyboardRegistered)
        {
            bool failed = false;
            this.Execute(() =>
            {
                try
                {
                    RawInputBridge.UnregisterDevice(DeviceUsagePage.GenericDesktop, DeviceUsage.Keyboard);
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
    /// Releases registrations at teardown. Outside message-window mode only the mouse flag and
    /// pause are reset; in it, mouse, controller usages and keyboard are released in that order.
    /// </summary>
    private void UnregisterAll()
    {
        if (this.inputMode != RawInputMode.MessageWindow)
        {
            if (this.handleMouse)
            {
                this.UnregisterMouse();
            }
            return;
        }
        if (this.handleMouse)
        {
            this.UnregisterMouse();
        }
        this.UnregisterJoysticks();
        if (this.handleKeyboard)
        {
            this.UnregisterKeyboard();
        }
    }

    /// <summary>
    /// Attaches bridge handlers for the input kinds in use, plus connect and disconnect handlers
    /// when any kind is in use. The flags are readonly, so UnsubscribeEvents removes exactly the
    /// same set.
    /// </summary>
    private void SubscribeEvents()
    {
        if (this.handleJoysticks)
        {
            RawInputBridge.HidInput += new System.Action<RawDeviceInfo>(this.OnDeviceInfo);
        }
        if (this.handleMouse)
        {
            RawInputBridge.MouseInput += new System.Action<DeviceRemovalInfo>(this.OnMouseEvent);
        }
        if (this.handleKeyboard)
        {
            RawInputBridge.KeyboardInput += new System.Action<DeviceArrivalInfo>(this.OnKeyboardEvent);
        }
        if (this.handleJoysticks || this.handleMouse || this.handleKeyboard)
        {
            RawInputBridge.DeviceConnectedEvent += new System.Action<System.IntPtr>(this.OnDeviceConnected);
            RawInputBridge.DeviceDisconnectedEvent += new System.Action(this.OnDeviceDisconnected);
        }
    }

    /// <summary>
    /// New delegates over the same instance and method compare equal, so these removals detach the
    /// handlers added in SubscribeEvents.
    /// </summary>
    private void UnsubscribeEvents()
    {
        if (this.handleJoysticks)
        {
            RawInputBridge.HidInput -= new System.Action<RawDeviceInfo>(this.OnDeviceInfo);
        }
        if (this.handleMouse)
        {
            RawInputBridge.MouseInput -= new System.Action<DeviceRemovalInfo>(this.OnMouseEvent);
        }
        if (this.handleKeyboard)
        {
            RawInputBridge.KeyboardInput -= new System.Action<DeviceArrivalInfo>(this.OnKeyboardEvent);
        }
        if (this.handleJoysticks || this.handleMouse || this.handleKeyboard)
        {
            RawInputBridge.DeviceConnectedEvent -= new System.Action<System.IntPtr>(this.OnDeviceConnected);
            RawInputBridge.DeviceDisconnectedEvent -= new System.Action(this.OnDeviceDisconnected);
        }
    }

    /// <summary>
    /// Creates the message window through Execute; a null window or any exception inside becomes
    /// one generic exception, which the constructor's catch turns into Dispose and rethrow.
    /// </summary>
    private void CreateMessageWindow(MessageWindow.WindowProcDelegate windowProcedure)
    {
        bool failed = false;
        this.Execute(() =>
        {
            try
            {
                this.messageWindow = RawInputManager.TryCreateMessageWindow(windowProcedure);
                if (this.messageWindow == null)
                {
                    throw new System.Exception();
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
    /// A window whose handle is zero is disposed at once and reported as null.
    /// </summary>
    private static MessageWindow TryCreateMessageWindow(MessageWindow.WindowProcDelegate windowProcedure)
    {
        MessageWindow window = new MessageWindow("RewiredMesssageWindow", true, windowProcedure);
        if (window.Handle == System.IntPtr.Zero)
        {
            window.Dispose();
            return null;
        }
        return window;
    }

    /// <summary>
    /// Message-window setup, run from the constructor after the window exists. The bridge is
    /// initialized, controller usages registered and, when mouse or keyboard is handled, the
    /// device-list buffer allocated. The editor defers target resolution to UpdateEditorFocus,
    /// while a player registers mouse and keyboard at once. The bridge callback is fetched last, so
    /// messages arriving earlier are dropped by WindowProc.
    /// </summary>
    private void InitializeRawInput()
    {
        if (this.inputMode != RawInputMode.MessageWindow)
        {
            return;
        }
        RawInputBridge.Initialize();
        if (this.handleJoysticks)
        {
            this.RegisterJoysticks();
        }
        if (this.handleMouse || this.handleKeyboard)
        {
            this.deviceListBuffer = new DeviceBuffer(RawInputDeviceEntry.Size, 100);
            if (this.isEditor)
            {
                this.editorFocusFrames = 1;
            }
            else
            {
                if (this.handleMouse)
                {
                    this.RefreshMouseTarget();
                }
                if (this.handleKeyboard)
                {
                    this.RefreshKeyboard();
                }
            }
        }
        this.windowCallback = RawInputBridge.GetCallback();
    }

    /// <summary>
    /// Editor countdown step run from Update. Above zero it only decrements; at zero it aims mouse
    /// and keyboard at the foreign targets found, then sets the counter to -1, so it never runs
    /// again.
    /// </summary>
    private void UpdateEditorFocus()
    {
        if (!this.isEditor)
        {
            return;
        }
        if (this.inputMode != RawInputMode.MessageWindow)
        {
            return;
        }
        if (this.editorFocusFrames > 0)
        {
            this.editorFocusFrames--;
            return;
        }
        uint count;
        RawInputManager.TryGetRawInputSize(this.deviceListBuffer, out count);
        if (this.handleMouse)
        {
            System.IntPtr mouseTarget;
            // The found flag is ignored; on a miss the target stays zero and SetMouseTarget then
            // only registers.
            this.FindRegisteredTarget(Rewired.ControllerType.Mouse, this.deviceListBuffer, count, out mouseTarget);
            this.SetMouseTarget(mouseTarget);
        }
        if (this.handleKeyboard)
        {
            System.IntPtr keyboardTarget;
            this.FindRegisteredTarget(Rewired.ControllerType.Keyboard, this.deviceListBuffer, count, out keyboardTarget);
            this.SetKeyboardTarget(keyboardTarget);
        }
        this.editorFocusFrames = -1;
    }

    /// <summary>
    /// A full-screen switch renews both registrations, and the mouse is also pointed at the
    /// watcher's active window; isFullScreen itself is not read.
    /// </summary>
    private void OnFullScreenChanged(bool isFullScreen)
    {
        if (this.handleMouse)
        {
            this.RefreshMouseTarget();
        }
        if (this.handleKeyboard)
        {
            this.RegisterKeyboard();
        }
    }

    /// <summary>
    /// Outside the editor an active-window change renews mouse and keyboard registration; in the
    /// editor, Update handles this through UpdateEditorRegistration instead.
    /// </summary>
    private void OnActiveWindowChanged(System.IntPtr window)
    {
        if (this.isEditor)
        {
            return;
        }
        if (this.handleMouse)
        {
            this.RefreshMouseTarget();
        }
        if (this.handleKeyboard)
        {
            this.RefreshKeyboard();
        }
    }

    /// <summary>
    /// Window procedure of the message window: forwards each message to the bridge callback and
    /// returns zero in each case; after disposal nothing is forwarded.
    /// </summary>
    private System.IntPtr WindowProc(System.IntPtr hWnd, uint msg, System.IntPtr wParam, System.IntPtr lParam)
    {
        if (this.disposed)
        {
            return System.IntPtr.Zero;
        }
        if (this.windowCallback != null)
        {
            this.windowCallback(hWnd, msg, wParam, lParam);
        }
        return System.IntPtr.Zero;
    }

    /// <summary>
    /// Runs the action synchronously on the caller's thread; a null action is ignored.
    /// </summary>
    private void Execute(System.Action action, bool blocking)
    {
        if (action == null)
        {
            return;
        }
        action();
    }

    /// <summary>
    /// Routes a HID report from the bridge to the Raw Input level joystick with the same device
    /// handle, passing 0 as the timestamp; reports from unknown handles are dropped. Exceptions are
    /// swallowed so a bad report does not propagate back into the bridge's event call.
    /// </summary>
    private void OnDeviceInfo(RawDeviceInfo info)
    {
        try
        {
            IJoystickDevice joystick = this.FindJoystick(Level.RawInput, info.DeviceHandle);
            if (joystick == null)
            {
                return;
            }
            joystick.UpdateValue(info.ReportData, info.DataSize, info.ReportCount, info.ReportSize, 0.0);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Same routing as OnDeviceInfo for an ItemLookupState, but passing the state's own timestamp.
    /// </summary>
    private void OnHidRawEvent(ItemLookupState state)
    {
        try
        {
            IJoystickDevice joystick = this.FindJoystick(Level.RawInput, state.device);
            if (joystick == null)
            {
                return;
            }
            joystick.UpdateValue(state.NativeHandle, state.DataSize, state.ReportCount, state.ReportSize, state.TimeStamp);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Copies the event into the reusable mouseEvent before forwarding, so no new MouseRawEvent is
    /// created per event.
    /// </summary>
    private void OnMouseEvent(DeviceRemovalInfo info)
    {
        this.mouseEvent.CopyFrom(ref info);
        this.ForwardMouseEvent(this.mouseEvent);
    }

    /// <summary>
    /// Exceptions from the unified mouse are swallowed so they do not reach the bridge's event
    /// call.
    /// </summary>
    private void ForwardMouseEvent(MouseRawEvent rawEvent)
    {
        try
        {
            this.unifiedMouse.ProcessRawEvent(rawEvent);
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// Keyboard counterpart of OnMouseEvent, reusing keyboardEvent for each event.
    /// </summary>
    private void OnKeyboardEvent(DeviceArrivalInfo info)
    {
        this.keyboardEvent.CopyFrom(ref info);
        this.ForwardKeyboardEvent(this.keyboardEvent);
    }

    private void ForwardKeyboardEvent(KeyboardRawEvent rawEvent)
    {
        try
        {
            this.unifiedKeyboard.ProcessRawEvent(rawEvent);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only marks Raw Input as dirty; the handle is not used and no list is rebuilt here.
    /// </summary>
    private void OnDeviceConnected(System.IntPtr handle)
    {
        this.rawInputDirty = true;
    }

    private void OnDeviceDisconnected()
    {
        this.rawInputDirty = true;
    }

    /// <summary>
    /// Public dispose runs full teardown and suppresses the finalizer; the finalizer runs teardown
    /// with disposing false.
    /// </summary>
    public void Dispose()
    {
        this.DisposeCore(true);
        System.GC.SuppressFinalize(this);
    }

    ~RawInputManager()
    {
        this.DisposeCore(false);
    }

    /// <summary>
    /// Teardown in a fixed order: event handlers are detached first so nothing new arrives; then
    /// under lockObject joysticks are unacquired and disposed (only when disposing), registrations
    /// released while the message window still exists, and the window, unified sources and bridge
    /// shut down. The device-list buffer follows, and disposed is set last, so a second call
    /// returns at once.
    /// </summary>
    protected virtual void DisposeCore(bool disposing)
    {
        if (this.disposed)
        {
            return;
        }
        this.UnsubscribeEvents();
        Rewired.ReInput.ApplicationIsFullScreenChangedEvent -= new System.Action<bool>(this.OnFullScreenChanged);
        lock (this.lockObject)
        {
            if (disposing && this.joysticks != null)
            {
                for (int i = 0; i < this.joysticks.Count; i++)
                {
                    if (this.joysticks[i] == null)
                    {
                        continue;
                    }
                    this.joysticks[i].Unacquire();
                    this.joysticks[i].Dispose();
                }
            }
            this.UnregisterAll();
            if (this.messageWindow != null)
            {
                this.messageWindow.Dispose();
                this.messageWindow = null;
            }
            if (this.handleMouse && this.unifiedMouse != null)
            {
                this.unifiedMouse.Dispose();
            }
            if (this.handleKeyboard && this.unifiedKeyboard != null)
            {
                this.unifiedKeyboard.Dispose();
            }
            RawInputBridge.Shutdown();
        }
        if (this.deviceListBuffer != null)
        {
            this.deviceListBuffer.Dispose();
        }
        this.disposed = true;
    }

    /// <summary>
    /// Method-group helper so MergeJoysticks can dispose devices through List.ForEach.
    /// </summary>
    private static void DisposeDevice(IJoystickDevice device)
    {
        device.Dispose();
    }

    /// <summary>
    /// Page and usage pair matched by IsSupportedUsage.
    /// </summary>
    private class UsageFilter
    {
        public ushort UsagePage;
        public ushort Usage;

        public UsageFilter(ushort usagePage, ushort usage)
        {
            this.UsagePage = usagePage;
            this.Usage = usage;
        }
    }

    internal partial class RawHidDevice : System.IDisposable, Device
    {
        /// <summary>
        /// Size in bytes of the buffer ReadManufacturer hands to the native string query.
        /// </summary>
        public const int MaxStringLength = 255;

        private System.IntPtr rawInputHandle;
        private System.IntPtr handle;
        private HidCaps caps;
        private readonly string description;
        private readonly string devicePath;
        private readonly string normalizedPath;
        private readonly string instanceId;
        private readonly HidAttributes attributes;
        private readonly string manufacturer;
        private readonly int hubId;
        private readonly int portId;
        private readonly bool isBluetooth;
        private readonly string bluetoothName;
        /// <summary>
        /// Set by the constructor; it makes OpenDevice and CloseDevice only toggle IsOpen and turns
        /// string and feature reads into empty results.
        /// </summary>
        private readonly bool isRawInputOnly;
        /// <summary>
        /// Second copy of the capability data, queried alongside caps; the value and button cap
        /// counts and ReadFeatureData's lengths come from this one.
        /// </summary>
        private readonly HidCaps reportCaps;
        private readonly HidReportItem[] valueCaps;
        private readonly HidButtonCaps[] buttonCaps;
        private Toggle readMode;
        private Toggle writeMode;

        /// <summary>
        /// Fallback wrapper when no HID capability entry matches: the path serves as both device
        /// path and instance id, strings are empty, hub and port are 0 and the device is not
        /// Bluetooth.
        /// </summary>
        public static RawInputManager.RawHidDevice CreateFromHandle(System.IntPtr rawInputDeviceHandle, string devicePath)
        {
            return new RawInputManager.RawHidDevice(rawInputDeviceHandle, devicePath, devicePath, "", "", 0, 0, false, "");
        }

        /// <summary>
        /// IsOpen is still false here, so each construction takes the raw-input-only branch: the
        /// Raw Input handle becomes handle and IsOpen is set. Capabilities, attributes and value
        /// and button caps are read from that handle, and any failure is rethrown with the path and
        /// handle in the message. Finally CloseDevice only clears IsOpen in this mode, so a new
        /// instance reports IsOpen false while keeping its handle.
        /// </summary>
        public RawHidDevice(System.IntPtr rawInputDeviceHandle, string devicePath, string instanceId, string description, string manufacturer, int hubId, int portId, bool isBluetoothDevice, string bluetoothDeviceName)
        {
            this.rawInputHandle = rawInputDeviceHandle;
            try
            {
                try
                {
                    this.devicePath = devicePath;
                    this.normalizedPath = PathUtility.NormalizePath(devicePath);
                    this.instanceId = instanceId;
                    this.description = Rewired.Utils.StringTools.SanitizeDeviceString(description);
                    this.manufacturer = Rewired.Utils.StringTools.SanitizeDeviceString(manufacturer);
                    this.hubId = hubId;
                    this.portId = portId;
                    this.isBluetooth = isBluetoothDevice;
                    this.bluetoothName = Rewired.Utils.StringTools.SanitizeDeviceString(bluetoothDeviceName);
                    if (!this.IsOpen)
                    {
                        this.isRawInputOnly = true;
                        this.handle = rawInputDeviceHandle;
                        this.IsOpen = true;
                    }
                    System.IntPtr deviceHandle = this.handle;
                    this.caps = DeviceCapabilities2.GetCaps(deviceHandle);
                    this.attributes = DeviceCapabilities2.GetAttributes(deviceHandle);
                    this.reportCaps = DeviceCapabilities2.GetCaps(deviceHandle);
                    // Value and button caps are read starting at index 0 for the counts reported
                    // in reportCaps.
                    this.valueCaps = DeviceCapabilities2.GetValueCaps(deviceHandle, 0, this.reportCaps.NumberInputValueCaps);
                    this.buttonCaps = DeviceCapabilities2.GetButtonCaps(deviceHandle, 0, this.reportCaps.NumberInputButtonCaps);
                }
                catch (System.Exception ex)
                {
                    throw new System.Exception(string.Format("Error querying HID device \"{0}\" at location {1}.\nException Message: {2}\nStack Trace: {3}", new object[]
                    {
                        devicePath,
                        this.handle,
                        ex.Message,
                        ex.StackTrace
                    }), ex);
                }
            }
            finally
            {
                try
                {
                    this.CloseDevice();
                }
                catch
                {
                }
            }
        }

        public event ReportCallback ReportReceived;

        public event VoidCallback ErrorOccurred;

        public System.IntPtr Handle
        {
            get
            {
                return this.handle;
            }
        }

        public bool IsOpen { get; private set; }

        public bool IsConnected
        {
            get
            {
                return true;
            }
        }

        public string ProductName
        {
            get
            {
                return "";
            }
        }

        public HidCaps Caps
        {
            get
            {
                return this.caps;
            }
        }

        public HidAttributes Attributes
        {
            get
            {
                return this.attributes;
            }
        }

        public string DevicePath
        {
            get
            {
                return this.devicePath;
            }
        }

        public string Description
        {
            get
            {
                return this.description;
            }
        }

        public bool IsVirtual
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        public void OpenDevice()
        {
            this.OpenDevice(Toggle.Off, Toggle.Off, DeviceShareMode.ReadWrite);
        }

        /// <summary>
        /// A raw-input-only device only sets IsOpen. Otherwise the path is opened with the given
        /// read and share modes; an open failure clears IsOpen and is rethrown wrapped, and a
        /// returned handle of -1 leaves IsOpen false.
        /// </summary>
        public void OpenDevice(Toggle readMode, Toggle writeMode, DeviceShareMode shareMode)
        {
            if (this.isRawInputOnly)
            {
                this.IsOpen = true;
                return;
            }
            this.readMode = readMode;
            this.writeMode = writeMode;
            try
            {
                this.handle = DeviceCapabilities2.OpenHandle(this.devicePath, readMode, 2147483648u, shareMode);
            }
            catch (System.Exception ex)
            {
                this.IsOpen = false;
                throw new System.Exception("Error opening HID device.", ex);
            }
            this.IsOpen = this.handle.ToInt32() != -1;
        }

        /// <summary>
        /// Raw-input-only devices just clear IsOpen and keep handle. Otherwise an open handle is
        /// closed and zeroed; a second call returns early because IsOpen is already false.
        /// </summary>
        public void CloseDevice()
        {
            if (this.isRawInputOnly)
            {
                this.IsOpen = false;
                return;
            }
            if (!this.IsOpen)
            {
                return;
            }
            if (this.handle != System.IntPtr.Zero)
            {
                DeviceCapabilities2.CloseHandle(this.handle);
            }
            this.IsOpen = false;
            this.handle = System.IntPtr.Zero;
        }

        public Payload Read()
        {
            return null;
        }

        public void Read(DataHandler callback)
        {
        }

        public Payload Read(int timeout)
        {
            return null;
        }

        public void ReadReport(ReportHandler callback)
        {
        }

        public InputReport ReadReport(int timeout)
        {
            return null;
        }

        public InputReport ReadReport()
        {
            return null;
        }

        /// <summary>
        /// Reads one feature report. Raw-input-only devices give null and false; a zero feature
        /// length gives an empty array and false. The buffer holds Caps.FeatureReportByteLength
        /// bytes with reportId in byte 0, an unopened device gets a temporary handle closed in
        /// finally, and on success the bytes are copied into data: with a length of 9, all 9 bytes
        /// including the id byte.
        /// </summary>
        public bool ReadFeatureData(out byte[] data, byte reportId = 0)
        {
            if (this.isRawInputOnly)
            {
                data = null;
                return false;
            }
            if (this.reportCaps.FeatureReportByteLength <= 0)
            {
                data = new byte[0];
                return false;
            }
            data = new byte[this.reportCaps.FeatureReportByteLength];
            byte[] buffer = this.CreateFeatureReportBuffer();
            buffer[0] = reportId;
            System.IntPtr deviceHandle = System.IntPtr.Zero;
            bool success = false;
            try
            {
                try
                {
                    if (this.IsOpen)
                    {
                        deviceHandle = this.Handle;
                    }
                    else
                    {
                        // A handle of -1 means the open failed; data keeps its zeroed array and
                        // false is returned.
                        deviceHandle = DeviceCapabilities2.OpenHandle(this.devicePath, 0u);
                        if (deviceHandle.ToInt32() == -1)
                        {
                            return false;
                        }
                    }
                    success = HidCapsSource.GetFeature(deviceHandle, buffer, buffer.Length);
                    if (success)
                    {
                        System.Array.Copy(buffer, 0, data, 0, System.Math.Min(data.Length, (int)this.reportCaps.FeatureReportByteLength));
                    }
                }
                catch (System.Exception ex)
                {
                    throw new System.Exception(string.Format("Error accessing HID device '{0}'.", this.devicePath), ex);
                }
            }
            finally
            {
                if (!this.IsOpen && deviceHandle.ToInt32() != -1)
                {
                    DeviceCapabilities2.CloseHandle(deviceHandle);
                }
            }
            return success;
        }

        /// <summary>
        /// Raw-input-only devices give an empty name. Otherwise the bytes from the out-parameter
        /// overload are read as a null-terminated Unicode string and sanitized; a failed read or
        /// any exception gives an empty string.
        /// </summary>
        public string ReadProductName()
        {
            if (this.isRawInputOnly)
            {
                return string.Empty;
            }
            string result;
            try
            {
                byte[] data;
                if (this.ReadProductName(out data))
                {
                    result = Rewired.Utils.StringTools.SanitizeDeviceString(Rewired.Utils.StringTools.GetNullTerminatedUnicodeString(data));
                }
                else
                {
                    result = string.Empty;
                }
            }
            catch (System.Exception)
            {
                result = string.Empty;
            }
            return result;
        }

        public string ReadManufacturer()
        {
            if (this.isRawInputOnly)
            {
                return string.Empty;
            }
            byte[] data;
            this.ReadManufacturer(out data);
            return Rewired.Utils.StringTools.SanitizeDeviceString(Rewired.Utils.StringTools.GetNullTerminatedUnicodeString(data));
        }

        /// <summary>
        /// Fills a MaxStringLength-byte buffer through a pinned handle, so the native call can
        /// write straight into the managed array, and releases the pin right after. An unopened
        /// device gets a temporary handle that finally closes.
        /// </summary>
        public bool ReadManufacturer(out byte[] data)
        {
            if (this.isRawInputOnly)
            {
                data = null;
                return false;
            }
            data = new byte[MaxStringLength];
            System.IntPtr deviceHandle = System.IntPtr.Zero;
            bool success = false;
            try
            {
                try
                {
                    if (this.IsOpen)
                    {
                        deviceHandle = this.Handle;
                    }
                    else
                    {
                        deviceHandle = DeviceCapabilities2.OpenHandle(this.devicePath, 0u);
                        if (deviceHandle.ToInt32() == -1)
                        {
                            return false;
                        }
                    }
                    System.Runtime.InteropServices.GCHandle pinned = System.Runtime.InteropServices.GCHandle.Alloc(data, System.Runtime.InteropServices.GCHandleType.Pinned);
                    success = HidCapsSource.GetManufacturerString(deviceHandle, pinned.AddrOfPinnedObject(), data.Length);
                    System.GC.KeepAlive(pinned);
                    pinned.Free();
                }
                catch (System.Exception ex)
                {
                    throw new System.Exception(string.Format("Error accessing HID device '{0}'.", this.devicePath), ex);
                }
            }
            finally
            {
                if (!this.IsOpen && deviceHandle.ToInt32() != -1)
                {
                    DeviceCapabilities2.CloseHandle(deviceHandle);
                }
            }
            return success;
        }

        public string ReadSerialNumber()
        {
            if (this.isRawInputOnly)
            {
                return string.Empty;
            }
            byte[] data;
            this.ReadSerialNumber(out data);
            return Rewired.Utils.StringTools.SanitizeDeviceString(Rewired.Utils.StringTools.GetNullTerminatedUnicodeString(data));
        }

        /// <summary>
        /// Serial number read through DeviceCapabilities2.GetSerialNumber, with the same
        /// temporary-handle handling as ReadManufacturer; a failed open yields null data and false.
        /// </summary>
        public bool ReadSerialNumber(out byte[] data)
        {
            if (this.isRawInputOnly)
            {
                data = null;
                return false;
            }
            System.IntPtr deviceHandle = System.IntPtr.Zero;
            bool success = false;
            try
            {
                try
                {
                    if (this.IsOpen)
                    {
                        deviceHandle = this.Handle;
                    }
                    else
                    {
                        deviceHandle = DeviceCapabilities2.OpenHandle(this.devicePath, 0u);
                        if (deviceHandle.ToInt32() == -1)
                        {
                            data = null;
                            return false;
                        }
                    }
                    success = DeviceCapabilities2.GetSerialNumber(deviceHandle, out data);
                }
                catch (System.Exception ex)
                {
                    throw new System.Exception(string.Format("Error accessing HID device '{0}'.", this.devicePath), ex);
                }
            }
            finally
            {
                if (!this.IsOpen && deviceHandle.ToInt32() != -1)
                {
                    DeviceCapabilities2.CloseHandle(deviceHandle);
                }
            }
            return success;
        }

        public string ReadPhysicalDescriptor()
        {
            return "";
        }

        public bool ReadPhysicalDescriptor(out byte[] data)
        {
            data = null;
            return false;
        }

        public void Write(byte[] data, WriteCallback callback)
        {
        }

        public bool Write(byte[] data)
        {
            return false;
        }

        public bool Write(byte[] data, int timeout)
        {
            return false;
        }

        public void WriteReport(InputReport report, WriteCallback callback)
        {
        }

        public bool WriteReport(InputReport report)
        {
            return false;
        }

        public bool WriteReport(InputReport report, int timeout)
        {
            return false;
        }

        public InputReport CreateReport()
        {
            return null;
        }

        public bool WriteFeatureData(byte[] data)
        {
            return false;
        }

        public HidReportItem[] ValueCaps
        {
            get
            {
                return this.valueCaps;
            }
        }

        public HidButtonCaps[] ButtonCaps
        {
            get
            {
                return this.buttonCaps;
            }
        }

        public string NormalizedPath
        {
            get
            {
                return this.normalizedPath;
            }
        }

        public string InstanceId
        {
            get
            {
                return this.instanceId;
            }
        }

        public string Manufacturer
        {
            get
            {
                return this.manufacturer;
            }
        }

        public int HubId
        {
            get
            {
                return this.hubId;
            }
        }

        public int PortId
        {
            get
            {
                return this.portId;
            }
        }

        public bool IsBluetooth
        {
            get
            {
                return this.isBluetooth;
            }
        }

        public string BluetoothName
        {
            get
            {
                return this.bluetoothName;
            }
        }

        public bool IsXInputDevice
        {
            get
            {
                return false;
            }
        }

        public void Dispose()
        {
        }

        public bool WriteOutputReportRaw(Rewired.HID.OutputReport report)
        {
            return false;
        }

        /// <summary>
        /// Report buffers end up exactly the capability length long, because CreateBuffer adds back
        /// the one subtracted here: an input length of 64 gives CreateBuffer(63) and a 64-byte
        /// array.
        /// </summary>
        private byte[] CreateInputReportBuffer()
        {
            return RawHidDevice.CreateBuffer(this.Caps.InputReportByteLength - 1);
        }

        private byte[] CreateOutputReportBuffer()
        {
            return RawHidDevice.CreateBuffer(this.Caps.OutputReportByteLength - 1);
        }

        private byte[] CreateFeatureReportBuffer()
        {
            return RawHidDevice.CreateBuffer(this.Caps.FeatureReportByteLength - 1);
        }

        /// <summary>
        /// Array.Resize on a null reference allocates a fresh zeroed array of length + 1; a length
        /// of -1, from a zero capability length, gives an empty array.
        /// </summary>
        private static byte[] CreateBuffer(int length)
        {
            byte[] buffer = null;
            System.Array.Resize<byte>(ref buffer, length + 1);
            return buffer;
        }
    }
}
