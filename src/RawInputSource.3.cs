/*
 * Connects Raw Input and direct HID device access to Rewired's joystick, mouse and keyboard
 * sources. The constructor creates a hidden message window and registers device classes against
 * its handle. It then enumerates joysticks and subscribes to the static RawInputApi events, which
 * forward HID reports to the joystick with the matching device handle and pass mouse and keyboard
 * events straight to the unified sources. Hot-plugging runs in two phases: TryRefreshJoysticks
 * builds pendingJoysticks under syncRoot, and ReleaseSources swaps them into the live list. Update
 * polls the active-window watcher and keeps mouse and keyboard registrations aimed at the right
 * window, throttled in players and deferred in the editor.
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
using Logger = Rewired.Logger;

internal class RawInputSource: IDisposable, IInputSource
{
    /// <summary>
    /// A quarter second, the same span as the 250 ms wait in TryRefreshJoysticks.
    /// </summary>
    private const float DeviceRefreshDelay = 0.25f;
    /// <summary>
    /// One second, the same span as the throttle literal in UpdateRegistrations.
    /// </summary>
    private const float WindowCheckInterval = 1f;

    public event Action JoystickListChanged;

    /// <summary>
    /// Lazily resolves an on-screen text component and caches it in a static field, so every
    /// instance shares it. The first call searches the scene by object name and creates the object
    /// if none exists.
    /// </summary>
    public static Rewired.Internal.GUIText DebugLogText
    {
        get
        {
            GameObject logObject = null;
            if (debugLogText != null)
            {
                return debugLogText;
            }

            logObject = GameObject.Find("DebugScreenLog");
            // If the found object has no GUIText, GetComponent yields null and the cache stays
            // empty, so the next call searches the scene again.
            if (logObject != null)
            {
                debugLogText = logObject.GetComponent<Rewired.Internal.GUIText>();
            }
            else
            {
                // A newly created log object sits at the origin with lower-left anchoring, so text
                // grows up from the bottom-left corner.
                logObject = new GameObject("DebugScreenLog");
                logObject.transform.position = Vector3.zero;
                debugLogText = logObject.AddComponent<Rewired.Internal.GUIText>();
                debugLogText.anchor = TextAnchor.LowerLeft;
                debugLogText.alignment = TextAlignment.Left;
            }

            return debugLogText;
        }
    }

    /// <summary>
    /// The live joystick list. ReplaceJoysticks clears and refills it in place rather than
    /// reassigning it, which keeps joysticksReadOnly, a wrapper over this same list, in step with
    /// it.
    /// </summary>
    private List<IJoystickData> joysticks;
    /// <summary>
    /// Filled by TryRefreshJoysticks and consumed by ReleaseSources; both accesses happen under
    /// syncRoot.
    /// </summary>
    private List<IJoystickData> pendingJoysticks;
    private ReadOnlyCollection<IJoystickData> joysticksReadOnly;
    private MouseInputSource mouseSource;
    private UnifiedKeyboardSource keyboardSource;
    private ConfigVars config;
    private UpdateLoopSetting updateLoopSetting;
    /// <summary>
    /// Guards the swap between pendingJoysticks and joysticks, and the teardown in
    /// DisposeResources.
    /// </summary>
    private readonly object syncRoot = new object();
    private readonly bool isEditor;
    private readonly bool joysticksEnabled;
    private readonly bool mouseEnabled;
    private readonly bool keyboardEnabled;
    private readonly bool customDriversEnabled;
    private bool mouseRegistered;
    private bool keyboardRegistered;
    /// <summary>
    /// Set when a system device connects or disconnects while joysticks are enabled; cleared by
    /// ReleaseSources.
    /// </summary>
    private bool devicesChanged;
    /// <summary>
    /// Last count seen by HasDeviceCountChanged or EnumerateJoysticks; compared against a fresh
    /// count to detect plugging changes.
    /// </summary>
    private int deviceCount;
    /// <summary>
    /// Editor start-up countdown: -1 means no deferred work, 0 or more means
    /// UpdateEditorInitialization still has to run.
    /// </summary>
    private int editorInitFrames = -1;
    private readonly RunMode runMode;
    /// <summary>
    /// Scratch buffer that receives the table of currently registered Raw Input devices; it exists
    /// only when mouse or keyboard handling is set up in Normal run mode.
    /// </summary>
    private DeviceStateBuffer registeredDevices;
    /// <summary>
    /// Last window, other than the message window, found holding the mouse registration; the editor
    /// falls back to it when no holder is found.
    /// </summary>
    private IntPtr mouseTargetWindow;
    private IntPtr keyboardTargetWindow;
    /// <summary>
    /// Polled each Update; its change event re-registers mouse and keyboard outside the editor.
    /// </summary>
    private ValueWatcher<IntPtr> activeWindowWatcher;
    private ValueWatcher[] valueWatchers;
    /// <summary>
    /// Real-time timestamp of the last pass through UpdateRegistrations, used for its
    /// once-per-second throttle.
    /// </summary>
    private float lastWindowCheckTime;
    private NativeWindow messageWindow;
    /// <summary>
    /// Receives every message reaching the hidden window once InitializeRawInput has created it.
    /// </summary>
    private MouseDriverState mouseMessageHandler;
    /// <summary>
    /// Static filter used for the live device count: joysticks, gamepads and other devices are
    /// included, keyboards are not.
    /// </summary>
    private static RawInputNative.NativeHidDeviceInfo deviceInfo;
    private RawInputNative.NativeHidReportInfo reportInfo;
    /// <summary>
    /// Native scratch memory sized from reportInfo and passed alongside deviceInfo when counting
    /// devices.
    /// </summary>
    private NativeBuffer deviceInfoBuffer;
    private readonly MouseEventQueue mouseEventQueue = new MouseEventQueue();
    private readonly KeyboardEventQueue keyboardEventQueue = new KeyboardEventQueue();
    private static Rewired.Internal.GUIText debugLogText;
    /// <summary>
    /// Usage page and usage pairs accepted as joysticks, filled by the static constructor.
    /// </summary>
    private static UsageFilter[] supportedUsages;
    /// <summary>
    /// Set at the end of DisposeResources; makes disposal idempotent and tells OnWindowMessage to
    /// ignore late messages.
    /// </summary>
    private bool disposed;

    public RawInputSource(
        ConfigVars configVars,
        bool handleJoysticks,
        bool useCustomDrivers,
        MouseInputSource unifiedMouse,
        UnifiedKeyboardSource unifiedKeyboard)
    {
        // Any failure during setup disposes the half-built instance before the exception leaves
        // the constructor, so no registration or window outlives it.
        try
        {
            config = configVars;
            updateLoopSetting = configVars.updateLoop;
            // The watcher starts with the current active window as its value, so only a later
            // change raises OnActiveWindowChanged.
            activeWindowWatcher = new ValueWatcher<IntPtr>(NativeKeyboardApi.GetActiveWindow(), new Func<IntPtr>(NativeKeyboardApi.GetActiveWindow), true);
            activeWindowWatcher.ChangedEvent += OnActiveWindowChanged;
            valueWatchers = new ValueWatcher[]
            {
                activeWindowWatcher
            };
            joysticksEnabled = handleJoysticks;
            customDriversEnabled = useCustomDrivers;
            mouseSource = unifiedMouse;
            keyboardSource = unifiedKeyboard;
            mouseEnabled = unifiedMouse != null;
            keyboardEnabled = unifiedKeyboard != null;
            isEditor = ReInput.isEditor;
            joysticks = new List<IJoystickData>();
            joysticksReadOnly = new ReadOnlyCollection<IJoystickData>((IList<IJoystickData>)joysticks);
            pendingJoysticks = new List<IJoystickData>();
            // The Size field carries the structure's own marshalled size, computed at runtime.
            deviceInfo = new RawInputNative.NativeHidDeviceInfo
            {
                Size = (uint)Marshal.SizeOf(typeof(RawInputNative.NativeHidDeviceInfo)),
                IncludeJoysticks = true,
                IncludeGamepads = true,
                IncludeKeyboards = false,
                IncludeOther = true,
                Reserved = IntPtr.Zero
            };
            reportInfo = RawInputNative.NativeHidReportInfo.Create();
            deviceInfoBuffer = new NativeBuffer((int)reportInfo.Size);
            // The report size is written into the first bytes of the buffer before it is passed to
            // native calls.
            deviceInfoBuffer.Write(reportInfo.Size, 0);
            // The message window must exist before InitializeRawInput, because every registration
            // targets its handle.
            if (runMode == RunMode.Normal)
            {
                CreateMessageWindow(OnWindowMessage);
                InitializeRawInput();
            }

            if (handleJoysticks)
            {
                try
                {
                    InitializeJoysticks();
                    // The first enumeration passes true to RawInputApi.GetDevices and fills the
                    // live list directly, with no pending step.
                    ReplaceJoysticks(ref joysticks, EnumerateJoysticks(true));
                }
                catch (Exception ex)
                {
                    string text;
                    // A failure whose exception data maps key 1 to the string "sandbox" gets an
                    // extra warning; the exception is still rethrown either way.
                    if (ex.Data != null && ex.Data.Contains(1) && (text = ex.Data[1] as string) == "sandbox")
                    {
                        Logger.LogWarning("Detected possible sandbox. Raw Input does not work correctly in a sandbox with default security settings.");
                    }

                    throw;
                }
            }

            // Subscribing after enumeration means incoming HID reports find joysticks already in
            // the list.
            SubscribeEvents();
            ReInput.ApplicationIsFullScreenChangedEvent += OnFullScreenChanged;
            ReInput.ApplicationFullScreenModeChangedEvent += OnFullScreenModeChanged;
        }
        catch (Exception ex)
        {
            Dispose();
            throw ex;
        }
    }

    public void InitializeJoysticks()
    {
    }

    /// <summary>
    /// Second phase of a refresh: installs the list that TryRefreshJoysticks built, re-registers
    /// the keyboard and clears devicesChanged.
    /// </summary>
    public void ReleaseSources()
    {
        if (joysticksEnabled)
        {
            lock (syncRoot)
            {
                // ReplaceJoysticks copies the replacement into an array, so clearing
                // pendingJoysticks afterwards does not empty the live list.
                ReplaceJoysticks(ref joysticks, pendingJoysticks);
                pendingJoysticks.Clear();
            }
        }

        if (keyboardEnabled)
        {
            RegisterKeyboard();
        }

        devicesChanged = false;
    }

    /// <summary>
    /// First phase of a refresh. It builds a new joystick list into pendingJoysticks without
    /// touching the live list, and always reports success. When HidDeviceApi reports that
    /// enumeration is possible, it waits 250 ms first, while still holding the lock.
    /// </summary>
    public bool TryRefreshJoysticks()
    {
        lock (syncRoot)
        {
            if (CanEnumerateDevices())
            {
                Thread.Sleep(250);
            }

            pendingJoysticks = EnumerateJoysticks(false);
        }

        return true;
    }

    /// <summary>
    /// Compares the filtered native device count with the stored one and stores the new value. For
    /// example, with 3 stored, a fresh count of 4 returns true and stores 4, and the next call with
    /// 4 returns false. A count failure yields 0, which also registers as a change.
    /// </summary>
    public bool HasDeviceCountChanged()
    {
        var num = GetCurrentDeviceCount();
        if (num == deviceCount)
        {
            return false;
        }

        deviceCount = num;
        return true;
    }

    /// <summary>
    /// Any exception from HidDeviceApi is swallowed and reported as false.
    /// </summary>
    public bool CanEnumerateDevices()
    {
        try
        {
            return HidDeviceApi.CanEnumerateDevices();
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Only marks the change; enumeration itself happens later through TryRefreshJoysticks.
    /// </summary>
    public void SystemDeviceDisconnected()
    {
        if (joysticksEnabled)
        {
            devicesChanged = true;
        }
    }

    public void SystemDeviceConnected()
    {
        if (joysticksEnabled)
        {
            devicesChanged = true;
        }
    }

    /// <summary>
    /// Per-frame driver. Window watchers run first, so an active-window change is handled before
    /// registrations are checked. Players then run the throttled UpdateRegistrations. The editor
    /// instead waits until the start-up countdown finishes and then runs UpdateEditorRegistrations
    /// every frame.
    /// </summary>
    public void Update()
    {
        var num = 0;
        while (num < valueWatchers.Length)
        {
            valueWatchers[num].Update();
            num++;
        }

        if (editorInitFrames >= 0)
        {
            UpdateEditorInitialization();
        }

        if (!isEditor)
        {
            if (keyboardEnabled || mouseEnabled)
            {
                UpdateRegistrations();
            }

            return;
        }

        // Still counting down the deferred start-up, so editor registrations are not touched this
        // frame.
        if (editorInitFrames >= 0)
        {
            return;
        }

        if (keyboardEnabled || mouseEnabled)
        {
            UpdateEditorRegistrations();
        }
    }

    /// <summary>
    /// Forwards the update loop type to each joystick. The cast assumes every entry derives from
    /// HidJoystickBase, which holds for the joysticks CreateJoystickInstance creates.
    /// </summary>
    public void UpdateDevices(UpdateLoopType updateLoop)
    {
        if (!joysticksEnabled)
        {
            return;
        }

        var count = joysticks.Count;
        for (var i = 0; i < count; i++)
        {
            var joystick = (HidJoystickBase)joysticks[i];
            if (joystick != null)
            {
                joystick.Update(updateLoop);
            }
        }
    }

    public void UpdateFinished()
    {
        if (!joysticksEnabled)
        {
            return;
        }

        var count = joysticks.Count;
        for (var i = 0; i < count; i++)
        {
            var joystick = (HidJoystickBase)joysticks[i];
            if (joystick != null)
            {
                joystick.UpdateFinished();
            }
        }
    }

    /// <summary>
    /// IList&lt;T&gt; is invariant, so the `as` cast succeeds only when T is IJoystickData; any
    /// other T yields null. The returned wrapper is read-only and follows the live list.
    /// </summary>
    public IList<T> GetJoysticks<T>() where T : class
    {
        return joysticksReadOnly as IList<T>;
    }

    /// <summary>
    /// Builds a fresh joystick list in two passes. First it goes through Raw Input devices of the
    /// HID kind, recording each normalized path in seenPaths. Unless XInput is in use, it then goes
    /// through the HID device records whose paths were not seen, for devices that need direct HID
    /// access. IDs are assigned consecutively and advance only when a joystick is actually created.
    /// </summary>
    private List<IJoystickData> EnumerateJoysticks(bool initial)
    {
        if (!joysticksEnabled)
        {
            return new List<IJoystickData>();
        }

        // Registration for the joystick device classes is renewed before each enumeration.
        RegisterHidDevices();
        var list = new List<IJoystickData>();
        // Refreshes the stored count so a following HasDeviceCountChanged starts from this
        // enumeration.
        deviceCount = GetDeviceCount();
        var list2 = RawInputApi.GetDevices(initial);
        if (list2 == null)
        {
            list2 = new List<JoystickInfo>();
        }

        IList<HidDeviceApi.HidDeviceRecord> present;
        try
        {
            // If listing HID records fails, the list is empty: Raw Input joysticks are then
            // dropped at the FindDevice step and the second pass has nothing to add.
            present = HidDeviceApi.GetDeviceRecords();
        }
        catch (Exception ex)
        {
            present = new List<HidDeviceApi.HidDeviceRecord>();
            Logger.LogError("Exception getting HID device list.\n" + ex);
        }

        // Paths the first pass has claimed, so the second pass does not create a second joystick
        // for the same device.
        var seenPaths = new List<string>();
        var nextId = 0;
        for (var i = 0; i < list2.Count; i++)
        {
            try
            {
                var info = list2[i];
                if (info != null && info.DeviceKind == JoystickDeviceKind.Hid)
                {
                    var hidInfo = info as HidJoystickInfo;
                    if (hidInfo != null)
                    {
                        // An exception for one device is logged and skipped, so one bad device
                        // does not stop the others.
                        var joystick = CreateRawInputJoystick(info.DeviceHandle, hidInfo, present, seenPaths, nextId);
                        if (joystick != null)
                        {
                            list.Add(joystick);
                            nextId++;
                        }
                    }
                }
            }
            catch (Exception ex2)
            {
                Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional.\n" + ex2.Message);
            }
        }

        // With XInput enabled, the direct-HID second pass is skipped entirely.
        if (config.useXInput)
        {
            return list;
        }

        for (var j = 0; j < present.Count; j++)
        {
            try
            {
                var deviceRecord = present[j];
                // List.Find returns null when no match exists, so the IsNullOrEmpty test is true
                // exactly for unclaimed paths; matching ignores case.
                if (string.IsNullOrEmpty(seenPaths.Find(path => path.Equals(deviceRecord.Path, StringComparison.OrdinalIgnoreCase))))
                {
                    var joystick = CreateHidJoystick(deviceRecord, nextId);
                    if (joystick != null)
                    {
                        list.Add(joystick);
                        nextId++;
                    }
                }
            }
            catch (Exception ex3)
            {
                Logger.LogError("An exception occurred while initializing HID device! This device will be non-functional." + ex3.Message);
            }
        }

        return list;
    }

    /// <summary>
    /// Installs a new joystick set. Entries are sorted by hub and port, current entries whose
    /// DeviceGuid is absent from the new set are disposed, and each kept entry gets its sorted
    /// position as its ID. Entries present in both sets survive, because CreateJoystickInstance can
    /// return an existing object for the same device instance.
    /// </summary>
    private static void ReplaceJoysticks(ref List<IJoystickData> current, List<IJoystickData> replacement)
    {
        if (current == null)
        {
            current = new List<IJoystickData>();
        }

        if (replacement == null)
        {
            replacement = new List<IJoystickData>();
        }

        // An empty replacement disposes every current joystick and leaves the list empty.
        if (replacement.Count == 0)
        {
            current.ForEach(DisposeJoystick);
            current.Clear();
            return;
        }

        var count = replacement.Count;
        var count2 = current.Count;
        var array = replacement.ToArray();
        if (array.Length > 1)
        {
            // Sorting by physical port gives stable IDs. For example, devices on hub/port (0,2),
            // (0,1) and one without port info end up in the order (0,1), (0,2), no-port, with IDs
            // 0, 1, 2.
            Array.Sort(array, CompareJoysticks);
        }

        // Comparison is by DeviceGuid, so a reused object or a new object for the same device
        // counts as present and is not disposed.
        for (var j = 0; j < count2; j++)
        {
            var existing = current[j];
            if (existing != null &&
                Array.Find(array, candidate =>
                    ((HidJoystickBase)candidate).DeviceGuid ==
                    ((HidJoystickBase)existing).DeviceGuid) == null)
            {
                existing.Dispose();
            }
        }

        // The list is cleared and refilled in place so that joysticksReadOnly, which wraps this
        // same list, sees the new contents.
        current.Clear();
        for (var i = 0; i < count; i++)
        {
            if (array[i] != null)
            {
                // The ID is the array index, so a null entry leaves a gap: with a null at index 1,
                // the IDs used are 0 and 2.
                array[i].SetJoystickId(i);
                current.Add(array[i]);
            }
        }
    }

    /// <summary>
    /// Builds HID-kind joystick descriptions for every device HidDeviceApi lists, with normalized
    /// paths and a zero handle. A failure on one device skips it, a failure listing all devices
    /// returns what was gathered, and neither is reported.
    /// </summary>
    private List<JoystickInfo> GetHidJoystickInfos()
    {
        var list = new List<JoystickInfo>();
        try
        {
            foreach (HidDevice current in HidDeviceApi.GetDevices())
            {
                try
                {
                    list.Add(new HidJoystickInfo
                    {
                        DevicePath = DeviceMessageConverter.NormalizeDevicePath(current.DevicePath),
                        DeviceKind = JoystickDeviceKind.Hid,
                        DeviceHandle = IntPtr.Zero,
                        ProductId = current.Attributes.ProductId,
                        VendorId = current.Attributes.VendorId,
                        VersionNumber = current.Attributes.VersionNumber,
                        UsagePage = (InputDeviceKind)current.Capabilities.UsagePage,
                        Usage =
                            (InputEventCode)current.Capabilities.Usage
                    });
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return list;
    }

    /// <summary>
    /// Raw Input pass for one device. It accepts only supported usages and a non-empty normalized
    /// path, and the path must match an available HID record. Devices that need direct HID access
    /// are rejected here and their path is un-claimed, so the second pass in EnumerateJoysticks
    /// picks them up.
    /// </summary>
    private IJoystickData CreateRawInputJoystick(
        IntPtr handle,
        HidJoystickInfo info,
        IList<HidDeviceApi.HidDeviceRecord> presentDevices,
        List<string> seenPaths,
        int id)
    {
        // Casting through short keeps the low 16 bits of the enum value, giving the unsigned page
        // and usage numbers compared by IsSupportedUsage.
        var usagePage = (ushort)(short)info.UsagePage;
        var usage = (ushort)(short)info.Usage;
        var devicePath = info.DevicePath;
        if (!IsSupportedUsage(usagePage, usage))
        {
            return null;
        }

        var text = DeviceMessageConverter.NormalizeDevicePath(devicePath);
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // The path is claimed before the record lookup, so a device with no matching record is
        // skipped by both passes.
        seenPaths.Add(text);
        var obj = HidDeviceApi.FindDevice(presentDevices, text, StringComparison.OrdinalIgnoreCase);
        if (obj == null)
        {
            return null;
        }

        var text2 = obj.ReadProductName();
        var text3 = obj.Manufacturer;
        var g = MiscTools.CreateHIDProductGuid(obj.Attributes.VendorId, obj.Attributes.ProductId);
        if (HidDeviceFilter.RequiresHidAccess(g, text2, text3))
        {
            // The path just added is the last entry, so removing the last entry un-claims exactly
            // this device.
            seenPaths.RemoveAt(seenPaths.Count - 1);
            return null;
        }

        return CreateJoystick(JoystickSourceType.RawInput, obj, handle, usagePage, usage, id);
    }

    /// <summary>
    /// Direct-HID pass for one unclaimed record. It opens the device and keeps it only if its usage
    /// is supported and it does need direct HID access, the reverse of the filter in
    /// CreateRawInputJoystick.
    /// </summary>
    private IJoystickData CreateHidJoystick(HidDeviceApi.HidDeviceRecord info, int id)
    {
        var device = HidDeviceApi.OpenDevice(info);
        if (device == null)
        {
            return null;
        }

        var usagePage = (ushort)device.Capabilities.UsagePage;
        var usage = (ushort)device.Capabilities.Usage;
        if (!IsSupportedUsage(usagePage, usage))
        {
            return null;
        }

        var flag = HidDeviceFilter.RequiresHidAccess(MiscTools.CreateHIDProductGuid(device.Attributes.VendorId, device.Attributes.ProductId), device.ReadProductName(), device.Manufacturer);
        if (!flag)
        {
            return null;
        }

        return CreateJoystick(JoystickSourceType.Hid, device, IntPtr.Zero, usagePage, usage, id);
    }

    /// <summary>
    /// Shared final step for both passes. It works out whether a custom driver is required, drops
    /// XInput devices when XInput handles them, and discards joysticks that expose no inputs.
    /// </summary>
    private IJoystickData CreateJoystick(JoystickSourceType sourceType,
        HidDevice device, IntPtr handle, ushort usagePage, ushort usage, int id)
    {
        // A custom driver is required unless the device is on usage page 1 and its usage is one
        // HidParser counts as a controller; for example, a device on usage page 12 always needs
        // one.
        var flag = usagePage != 1 || !HidParser.DesktopUsages.IsController(usage);
        var text = device.ReadProductName();
        var text2 = device.Manufacturer;
        var g = MiscTools.CreateHIDProductGuid(device.Attributes.VendorId, device.Attributes.ProductId);
        // With XInput enabled, a device the helper identifies as XInput returns null so that it is
        // not listed twice.
        if (config.useXInput &&
            XInputHelper.IsXInputDevice(device.DevicePath, text, text2, g))
        {
            return null;
        }

        var joystick = CreateJoystickInstance(sourceType, handle, id, device, joysticks, flag);
        // A joystick with no inputs is disposed before being discarded, releasing whatever it
        // opened.
        if (joystick == null || !joystick.HasInputs)
        {
            if (joystick != null && !joystick.HasInputs)
            {
                joystick.Dispose();
            }

            return null;
        }

        return joystick;
    }

    /// <summary>
    /// Linear scan that needs an exact match on both page and usage.
    /// </summary>
    private bool IsSupportedUsage(ushort usagePage, ushort usage)
    {
        var num = (ushort)supportedUsages.Length;
        for (var i = 0; i < num; i++)
        {
            if (supportedUsages[i].UsagePage == usagePage &&
                supportedUsages[i].Usage == usage)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Unfiltered device count; any failure reads as zero devices.
    /// </summary>
    private int GetDeviceCount()
    {
        try
        {
            var num = HidDeviceApi.GetDeviceCount();
            return num;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Filtered count using deviceInfo and deviceInfoBuffer; any failure reads as zero devices.
    /// </summary>
    private int GetCurrentDeviceCount()
    {
        try
        {
            var num = HidDeviceApi.GetDeviceCount(ref deviceInfo, deviceInfoBuffer);
            return num;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns a joystick for the device, reusing an existing object with the same instance ID
    /// where possible. With custom drivers enabled it first tries a driver-backed HidJoystick2,
    /// looked up by vendor and product ID. Otherwise, or when no driver matches and none is
    /// required, it falls back to a plain HidJoystick.
    /// </summary>
    private IJoystickData CreateJoystickInstance(
        JoystickSourceType sourceType,
        IntPtr handle,
        int id,
        HidDevice device,
        List<IJoystickData> existing,
        bool requiresCustomDriver)
    {
        // A device that needs a custom driver is dropped outright when custom drivers are
        // disabled.
        if (requiresCustomDriver && !customDriversEnabled)
        {
            return null;
        }

        try
        {
            if (customDriversEnabled)
            {
                // Reusing the existing object keeps its state across refreshes; only its ID is
                // updated to the new position.
                if (existing != null)
                {
                    for (var i = 0; i < existing.Count; i++)
                    {
                        var obj = existing[i] as HidJoystick2;
                        if (obj == null || obj.Driver == null ||
                            device.InstanceId != obj.DeviceInfo.InstanceId)
                        {
                            continue;
                        }

                        obj.SetJoystickId(id);
                        return obj;
                    }
                }

                // A negative driver ID means no driver is known for this vendor and product pair.
                var num = HIDDeviceDriver.FindDriverId(device.Attributes
                    .VendorId, device.Attributes.ProductId);
                if (num >= 0)
                {
                    // The handler wraps the device's output-report writer and is handed both to
                    // the driver and to the joystick.
                    var outputReportHandler = new HidOutputReportHandler(device.WriteOutputReport);
                    var driver = HIDDeviceDriver.GetDriver(num, new HIDDeviceDriver.InitArgs(updateLoopSetting,
                        device.IsBluetooth ? DeviceConnectionType.BTH : DeviceConnectionType.USB, 65535, -65535,
                        -1, 4500, (int)device.Capabilities.InputReportLength,
                        (int)device.Capabilities.OutputReportLength,
                        device.WriteOutputReport, outputReportHandler.WriteReport));
                    if (driver != null)
                    {
                        return new HidJoystick2(id, sourceType, handle, device, driver, outputReportHandler);
                    }
                }

                // No driver was found for a device that requires one, so it is not listed at all.
                if (requiresCustomDriver)
                {
                    return null;
                }
            }
        }
        catch
        {
            // An exception in the custom-driver path logs a warning, and execution continues into
            // the plain HID path below.
            Logger.LogWarning("Exception creating custom driver joystick. Will fall back to normal HID joystick.");
        }

        try
        {
            // A plain HidJoystick for the same instance is reused with its ID refreshed instead of
            // opening a new one.
            if (existing != null)
            {
                for (var j = 0; j < existing.Count; j++)
                {
                    var obj2 = existing[j] as HidJoystick;
                    if (obj2 == null || device.InstanceId != obj2.DeviceInfo.InstanceId)
                    {
                        continue;
                    }

                    obj2.SetJoystickId(id);
                    return obj2;
                }
            }

            return new HidJoystick(id, sourceType, handle, device);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the first joystick whose source type and native handle both match, or null. It is a
    /// linear scan over the live list.
    /// </summary>
    private IJoystickData FindJoystick(JoystickSourceType sourceType, IntPtr handle)
    {
        if (joysticks == null)
        {
            return null;
        }

        for (var i = 0; i < joysticks.Count; i++)
        {
            var joystick = joysticks[i];
            if (joystick.SourceType == sourceType &&
                !(joystick.SourceHandle != handle))
            {
                return joystick;
            }
        }

        return null;
    }

    /// <summary>
    /// Sort order for ReplaceJoysticks: entries with port info come first, ordered by hub index and
    /// then by port index. An entry without port info sorts after one with it; for example, (hub 1,
    /// port 3) comes before (hub 2, port 0), which comes before a device with no port data.
    /// </summary>
    private static int CompareJoysticks(IJoystickData first, IJoystickData second)
    {
        if (!((HidJoystickBase)first).DeviceInfo.HasPortInfo)
        {
            return 1;
        }

        if (!((HidJoystickBase)second).DeviceInfo.HasPortInfo)
        {
            return -1;
        }

        var hubIndex = ((HidJoystickBase)first).DeviceInfo.HubIndex;
        var hubIndex2 = ((HidJoystickBase)second).DeviceInfo.HubIndex;
        if (hubIndex < hubIndex2)
        {
            return -1;
        }

        if (hubIndex > hubIndex2)
        {
            return 1;
        }

        var portIndex = ((HidJoystickBase)first).DeviceInfo.PortIndex;
        var portIndex2 = ((HidJoystickBase)second).DeviceInfo.PortIndex;
        if (portIndex < portIndex2)
        {
            return -1;
        }

        if (portIndex > portIndex2)
        {
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Registers the joystick, gamepad, multi-axis and consumer-control classes to deliver input to
    /// the message window even when it is not focused. Only Normal run mode registers anything.
    /// </summary>
    private void RegisterHidDevices()
    {
        if (runMode != RunMode.Normal)
        {
            return;
        }

        var failed = false;
        RunAction(delegate
        {
            try
            {
                RawInputApi.RegisterDevice(InputDeviceKind.GenericDesktop, InputEventCode.Joystick, InputCallbackTarget.InputSink, messageWindow.WindowHandle);
                RawInputApi.RegisterDevice(InputDeviceKind.GenericDesktop, InputEventCode.Gamepad, InputCallbackTarget.InputSink, messageWindow.WindowHandle);
                RawInputApi.RegisterDevice(InputDeviceKind.GenericDesktop, InputEventCode.MultiAxisController, InputCallbackTarget.InputSink, messageWindow.WindowHandle);
                RawInputApi.RegisterDevice(InputDeviceKind.Consumer, InputEventCode.ConsumerControl, InputCallbackTarget.InputSink, messageWindow.WindowHandle);
            }
            catch
            {
                failed = true;
            }
        }, true);
        // The flag is set inside the delegate and checked afterwards, so the error is logged from
        // this method rather than from within the delegate.
        if (failed)
        {
            Logger.LogError("Failed to register HID devices.", true);
        }
    }

    /// <summary>
    /// Mirror of RegisterHidDevices for the same four classes.
    /// </summary>
    private void UnregisterHidDevices()
    {
        if (runMode != RunMode.Normal)
        {
            return;
        }
        bool failed = false;
        RunAction(delegate
        {
            try
            {
                RawInputApi.UnregisterDevice(InputDeviceKind.GenericDesktop, InputEventCode.Joystick);
                RawInputApi.UnregisterDevice(InputDeviceKind.GenericDesktop, InputEventCode.Gamepad);
                RawInputApi.UnregisterDevice(InputDeviceKind.GenericDesktop, InputEventCode.MultiAxisController);
                RawInputApi.UnregisterDevice(InputDeviceKind.Consumer, InputEventCode.ConsumerControl);
            }
            catch
            {
                failed = true;
            }
        }, true);
        if (failed)
        {
            Logger.LogError("Failed to unregister HID devices.", true);
        }
    }

    /// <summary>
    /// Editor variant, run every frame after start-up. Without an allowed editor window in focus,
    /// it drops both registrations. Otherwise it re-targets mouse and keyboard whenever they are
    /// not yet registered or another window currently holds their registration.
    /// </summary>
    private void UpdateEditorRegistrations()
    {
        // The count stays 0 when the buffer is missing or the query returns nothing, and the
        // lookups below then find no target.
        uint count = default;
        if (!ReInput.isAllowedEditorWindowFocused)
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

        // Outside Normal mode, registration is only bookkeeping through RegisterMouse and
        // RegisterKeyboard.
        if (runMode != RunMode.Normal)
        {
            if (mouseEnabled && !mouseRegistered)
            {
                RegisterMouse();
            }

            if (keyboardEnabled && !keyboardRegistered)
            {
                RegisterKeyboard();
            }

            return;
        }

        GetRawInputBufferSize(registeredDevices, out count);
        if (mouseEnabled)
        {
            IntPtr mouseTarget;
            var found = TryFindRegisteredTarget(ControllerType.Mouse, registeredDevices, count, out mouseTarget);
            if (!mouseRegistered || found)
            {
                // When no other window holds the mouse, the previously remembered target window is
                // used.
                if (mouseTarget == IntPtr.Zero)
                {
                    mouseTarget = mouseTargetWindow;
                }

                SetMouseTargetWindow(mouseTarget);
            }
        }

        if (keyboardEnabled)
        {
            IntPtr keyboardTarget;
            var found = TryFindRegisteredTarget(ControllerType.Keyboard, registeredDevices, count, out keyboardTarget);
            if (!keyboardRegistered || found)
            {
                if (keyboardTarget == IntPtr.Zero)
                {
                    keyboardTarget = keyboardTargetWindow;
                }

                SetKeyboardTargetWindow(keyboardTarget);
            }
        }
    }

    /// <summary>
    /// Player variant of UpdateRegistrations. It takes the same decision as the editor version, but
    /// at most once per second, and re-attaches the mouse to the current active window instead of a
    /// remembered one.
    /// </summary>
    private void UpdateRegistrations()
    {
        uint count;
        var realTime = ReInput.realTime;
        // With the last check at 10.0, a real time of 10.6 returns early and 11.0 runs the check
        // and stores 11.0.
        if (realTime < lastWindowCheckTime + 1f)
        {
            return;
        }

        lastWindowCheckTime = realTime;
        if (runMode != RunMode.Normal)
        {
            if (mouseEnabled && !mouseRegistered)
            {
                RegisterMouse();
            }

            if (keyboardEnabled && !keyboardRegistered)
            {
                RegisterKeyboard();
            }

            return;
        }

        GetRawInputBufferSize(registeredDevices, out count);
        if (mouseEnabled)
        {
            IntPtr mouseTarget;
            var found = TryFindRegisteredTarget(ControllerType.Mouse, registeredDevices, count, out mouseTarget);
            // Re-registration runs when this source is unregistered or another window has taken
            // the mouse registration.
            if (!mouseRegistered || found)
            {
                ReregisterMouse();
            }
        }

        if (keyboardEnabled)
        {
            IntPtr keyboardTarget;
            var found = TryFindRegisteredTarget(ControllerType.Keyboard, registeredDevices, count, out keyboardTarget);
            if (!keyboardRegistered || found)
            {
                ReregisterKeyboard();
            }
        }
    }

    /// <summary>
    /// Used on full-screen mode changes. If another window holds the mouse, the registered state is
    /// reset, raising a pause-state false, and then ReregisterMouse sets it back, raising true.
    /// Outside Normal mode it only ensures registration.
    /// </summary>
    private void RefreshMouseRegistration()
    {
        if (runMode == RunMode.Normal)
        {
            uint count;
            GetRawInputBufferSize(registeredDevices, out count);
            IntPtr target;
            if (mouseEnabled && TryFindRegisteredTarget(ControllerType.Mouse, registeredDevices, count, out target))
            {
                if (mouseRegistered)
                {
                    mouseRegistered = false;
                    mouseSource.OnPauseStateChanged(false);
                }

                ReregisterMouse();
            }

            return;
        }

        if (mouseEnabled && !mouseRegistered)
        {
            RegisterMouse();
        }
    }

    /// <summary>
    /// Detaches native mouse handling, drops the device registration, then marks the mouse
    /// unregistered and notifies the mouse source.
    /// </summary>
    private void UnregisterMouse()
    {
        if (runMode == RunMode.Normal)
        {
            MouseNative.SetActive(false);
            UnregisterMouseDevice();
        }

        mouseRegistered = false;
        mouseSource.OnPauseStateChanged(false);
    }

    /// <summary>
    /// Picks a target window for the mouse registration: in the editor, the current holder of the
    /// mouse registration if one is found, else the remembered target; in a player, the active
    /// window.
    /// </summary>
    private void UnregisterMouseDevice()
    {
        if (!mouseEnabled || runMode != RunMode.Normal)
        {
            return;
        }

        IntPtr target;
        // A holder found in the registered-device table also updates mouseTargetWindow for later
        // calls.
        if (isEditor)
        {
            uint count;
            GetRawInputBufferSize(registeredDevices, out count);
            IntPtr found;
            if (TryFindRegisteredTarget(ControllerType.Mouse, registeredDevices, count, out found))
            {
                mouseTargetWindow = found;
            }

            target = mouseTargetWindow;
        }
        else
        {
            target = NativeKeyboardApi.GetActiveWindow();
        }

        if (target != IntPtr.Zero)
        {
            var failed = false;
            try
            {
                RawInputApi.RegisterDevice(InputDeviceKind.GenericDesktop, InputEventCode.Mouse, InputCallbackTarget.InputSink, target);
            }
            catch
            {
                failed = true;
            }

            if (failed)
            {
                Logger.LogError("Failed to unregister mouse.", true);
            }

            return;
        }

        // With no target window, the mouse class is removed through UnregisterDevice, but only if
        // this source had it registered.
        if (!mouseRegistered)
        {
            return;
        }

        var unregisterFailed = false;
        RunAction(delegate
        {
            try
            {
                RawInputApi.UnregisterDevice(InputDeviceKind.GenericDesktop, InputEventCode.Mouse);
            }
            catch
            {
                unregisterFailed = true;
            }
        }, true);
        if (unregisterFailed)
        {
            Logger.LogError("Failed to unregister mouse.", true);
        }
    }

    /// <summary>
    /// Always registers the mouse to the message window first. Only a real target other than the
    /// message window is remembered and attached to native mouse handling.
    /// </summary>
    private void SetMouseTargetWindow(IntPtr target)
    {
        if (runMode != RunMode.Normal)
        {
            return;
        }

        RegisterMouse();
        if (target != IntPtr.Zero && target != messageWindow.WindowHandle)
        {
            mouseTargetWindow = target;
            MouseNative.AttachToWindow(mouseTargetWindow, true);
        }
    }

    /// <summary>
    /// Registers the mouse and attaches native mouse handling to whichever window the watcher last
    /// reported as active.
    /// </summary>
    private void ReregisterMouse()
    {
        if (runMode != RunMode.Normal)
        {
            return;
        }

        RegisterMouse();
        MouseNative.AttachToWindow(activeWindowWatcher.value, true);
    }

    /// <summary>
    /// Registers mouse input to the message window even when unfocused. On failure it logs, clears
    /// the flag and notifies false. On success the mouse source is notified only on the transition
    /// to registered, so repeated calls do not re-notify.
    /// </summary>
    private void RegisterMouse()
    {
        if (runMode == RunMode.Normal)
        {
            var failed = false;
            RunAction(delegate
            {
                try
                {
                    RawInputApi.RegisterDevice(InputDeviceKind.GenericDesktop, InputEventCode.Mouse, InputCallbackTarget.InputSink, messageWindow.WindowHandle);
                }
                catch
                {
                    failed = true;
                }
            }, true);
            if (failed)
            {
                Logger.LogError("Failed to register mouse.", true);
                mouseRegistered = false;
                mouseSource.OnPauseStateChanged(false);
                return;
            }
        }

        if (!mouseRegistered)
        {
            mouseRegistered = true;
            mouseSource.OnPauseStateChanged(true);
        }
    }

    /// <summary>
    /// Fills the buffer with the current registered-device table, at most MaxDevices entries, and
    /// returns whether any were reported. A null buffer yields count 0 and false.
    /// </summary>
    public static bool GetRawInputBufferSize(DeviceStateBuffer buffer, out uint count)
    {
        count = 0u;
        if (buffer == null)
        {
            return false;
        }

        var capacity = (uint)buffer.MaxDevices;
        count = NativeKeyboardApi.GetRawInputBufferSize((IntPtr)(NativeBuffer)buffer, ref capacity, (uint)buffer.StructSize);
        return count != 0;
    }

    /// <summary>
    /// Walks the first count entries of the registered-device table, StructSize bytes apart. It
    /// returns the first window registered for the requested class, skipping null targets and this
    /// source's own message window.
    /// </summary>
    private unsafe bool TryFindRegisteredTarget(ControllerType controllerType, DeviceStateBuffer buffer, uint count, out IntPtr target)
    {
        RawInputData* ptr = null;
        target = IntPtr.Zero;
        if (buffer == null)
        {
            return false;
        }

        // The count is widened to long before comparing, so an unsigned count is not misread as
        // negative.
        for (var i = 0; i < (long)(ulong)count; i++)
        {
            var pointer = buffer.GetPointer(i * buffer.StructSize);
            ptr = (RawInputData*)(void*)pointer;
            switch (controllerType)
            {
                case ControllerType.Keyboard:
                    // Within this method, usage page 1 with usage 6 is treated as the keyboard
                    // entry and usage 2, below, as the mouse entry.
                    if (ptr->UsagePage == 1 && ptr->Usage == 6 && ptr->Target != IntPtr.Zero && ptr->Target != messageWindow.WindowHandle)
                    {
                        target = ptr->Target;
                        return true;
                    }

                    break;
                case ControllerType.Mouse:
                    if (ptr->UsagePage == 1 && ptr->Usage == 2 && ptr->Target != IntPtr.Zero && ptr->Target != messageWindow.WindowHandle)
                    {
                        target = ptr->Target;
                        return true;
                    }

                    break;
            }
        }

        return false;
    }

    /// <summary>
    /// Standalone form of the mouse lookup. It allocates a temporary 100-entry buffer, logs every
    /// entry's usage, page, flags and target, and returns the first mouse holder other than the
    /// message window. Any exception returns zero, and the buffer is always disposed.
    /// </summary>
    private unsafe IntPtr FindMouseTargetWindow()
    {
        DeviceStateBuffer buffer = null;
        try
        {
            buffer = new DeviceStateBuffer(RawInputData.Size, 100);
            var capacity = (uint)buffer.MaxDevices;
            var count = NativeKeyboardApi.GetRawInputBufferSize((IntPtr)(NativeBuffer)buffer, ref capacity, (uint)buffer.StructSize);
            if (count != 0u)
            {
                for (var i = 0; i < (long)(ulong)count; i++)
                {
                    var pointer = buffer.GetPointer(i * buffer.StructSize);
                    var ptr = (RawInputData*)(void*)pointer;
                    Logger.Log("RI DEVICE " + i);
                    Logger.Log("usage = " + ptr->Usage);
                    Logger.Log("usagePage = " + ptr->UsagePage);
                    Logger.Log("flags = " + ptr->Flags);
                    Logger.Log("target = " + ptr->Target);
                    if (ptr->UsagePage == 1 && ptr->Usage == 2 &&
                        ptr->Target != IntPtr.Zero && ptr->Target != messageWindow.WindowHandle)
                    {
                        return ptr->Target;
                    }
                }
            }

            return IntPtr.Zero;
        }
        catch
        {
            return IntPtr.Zero;
        }
        finally
        {
            buffer?.Dispose();
        }
    }

    /// <summary>
    /// Registers the keyboard, then remembers a real foreign target. Unlike the mouse version,
    /// nothing is attached to that window.
    /// </summary>
    private void SetKeyboardTargetWindow(IntPtr target)
    {
        if (runMode != RunMode.Normal)
        {
            return;
        }

        RegisterKeyboard();
        if (target != IntPtr.Zero && target != messageWindow.WindowHandle)
        {
            keyboardTargetWindow = target;
        }
    }

    private void ReregisterKeyboard()
    {
        if (runMode == RunMode.Normal)
        {
            RegisterKeyboard();
        }
    }

    /// <summary>
    /// Keyboard counterpart of RegisterMouse. It notifies the keyboard source through
    /// OnEditorPauseChanged only on the transition to registered, and with false on failure.
    /// </summary>
    private void RegisterKeyboard()
    {
        if (runMode == RunMode.Normal)
        {
            var failed = false;
            RunAction(delegate
            {
                try
                {
                    RawInputApi.RegisterDevice(InputDeviceKind.GenericDesktop, InputEventCode.Keyboard, InputCallbackTarget.InputSink, messageWindow.WindowHandle);
                }
                catch
                {
                    failed = true;
                }
            }, true);
            if (failed)
            {
                Logger.LogError("Failed to register keyboard.", true);
                keyboardRegistered = false;
                keyboardSource.OnEditorPauseChanged(false);
                return;
            }
        }

        if (!keyboardRegistered)
        {
            keyboardRegistered = true;
            keyboardSource.OnEditorPauseChanged(true);
        }
    }

    /// <summary>
    /// Drops the device registration in Normal mode, then always marks the keyboard unregistered
    /// and notifies the source.
    /// </summary>
    private void UnregisterKeyboard()
    {
        if (runMode == RunMode.Normal)
        {
            UnregisterKeyboardDevice();
        }

        keyboardRegistered = false;
        keyboardSource.OnEditorPauseChanged(false);
    }

    /// <summary>
    /// Keyboard counterpart of UnregisterMouseDevice, choosing the target window the same way.
    /// </summary>
    private void UnregisterKeyboardDevice()
    {
        if (!keyboardEnabled || runMode != RunMode.Normal)
        {
            return;
        }

        IntPtr target;
        if (isEditor)
        {
            uint count;
            GetRawInputBufferSize(registeredDevices, out count);
            IntPtr found;
            if (TryFindRegisteredTarget(ControllerType.Keyboard, registeredDevices, count, out found))
            {
                keyboardTargetWindow = found;
            }

            target = keyboardTargetWindow;
        }
        else
        {
            target = NativeKeyboardApi.GetActiveWindow();
        }

        if (target != IntPtr.Zero)
        {
            var failed = false;
            try
            {
                RawInputApi.RegisterDevice(InputDeviceKind.GenericDesktop, InputEventCode.Keyboard, InputCallbackTarget.InputSink, target);
            }
            catch
            {
                failed = true;
            }

            if (failed)
            {
                Logger.LogError("Failed to unregister keyboard.", true);
            }

            return;
        }

        if (!keyboardRegistered)
        {
            return;
        }

        var unregisterFailed = false;
        RunAction(delegate
        {
            try
            {
                RawInputApi.UnregisterDevice(InputDeviceKind.GenericDesktop, InputEventCode.Keyboard);
            }
            catch
            {
                unregisterFailed = true;
            }
        }, true);
        if (unregisterFailed)
        {
            Logger.LogError("Failed to unregister keyboard.", true);
        }
    }

    /// <summary>
    /// Teardown order in Normal mode is mouse, then HID classes, then keyboard. In other modes only
    /// the mouse is unregistered.
    /// </summary>
    private void UnregisterAll()
    {
        if (runMode == RunMode.Normal)
        {
            if (mouseEnabled)
            {
                UnregisterMouse();
            }

            UnregisterHidDevices();
            if (keyboardEnabled)
            {
                UnregisterKeyboard();
            }
        }
        else if (mouseEnabled)
        {
            UnregisterMouse();
        }
    }

    /// <summary>
    /// RawInputApi's events are static, so each subscription keeps this instance reachable until
    /// UnsubscribeEvents removes it.
    /// </summary>
    private void SubscribeEvents()
    {
        if (joysticksEnabled)
        {
            RawInputApi.HidInputReceived += OnHidInput;
        }

        if (keyboardEnabled)
        {
            RawInputApi.KeyboardInputReceived += OnKeyboardInput;
        }

        if (mouseEnabled)
        {
            RawInputApi.MouseInputReceived += OnMouseInput;
        }
    }

    private void UnsubscribeEvents()
    {
        if (joysticksEnabled)
        {
            RawInputApi.HidInputReceived -= OnHidInput;
        }

        if (mouseEnabled)
        {
            RawInputApi.MouseInputReceived -= OnMouseInput;
        }

        if (keyboardEnabled)
        {
            RawInputApi.KeyboardInputReceived -= OnKeyboardInput;
        }
    }

    /// <summary>
    /// The message window is built inside the delegate. A null result is turned into an exception
    /// there, so any failure surfaces as one exception, which the constructor catches and answers
    /// with Dispose.
    /// </summary>
    private void CreateMessageWindow(NativeWindow.WindowProcDelegate windowProc)
    {
        bool failed = false;
        RunAction(delegate
        {
            try
            {
                messageWindow = TryCreateMessageWindow(windowProc);
                if (messageWindow == null)
                {
                    throw new Exception();
                }
            }
            catch
            {
                failed = true;
            }
        }, true);
        if (failed)
        {
            throw new Exception("Error creating message window.");
        }
    }

    /// <summary>
    /// A window with a zero handle is disposed at once and reported as null.
    /// </summary>
    private static NativeWindow TryCreateMessageWindow(NativeWindow.WindowProcDelegate windowProc)
    {
        var window = new NativeWindow("RewiredMesssageWindow", true, windowProc);
        if (window.WindowHandle == IntPtr.Zero)
        {
            window.Dispose();
            return null;
        }

        return window;
    }

    /// <summary>
    /// Native setup order: mouse native layer, joystick class registration, then the
    /// registered-device buffer with mouse and keyboard registration. In the editor that last step
    /// is deferred by one frame through editorInitFrames. The mouse message handler is created
    /// last; until then OnWindowMessage drops messages.
    /// </summary>
    private void InitializeRawInput()
    {
        if (runMode != RunMode.Normal)
        {
            return;
        }

        MouseNative.Initialize();
        if (joysticksEnabled)
        {
            RegisterHidDevices();
        }

        if (mouseEnabled || keyboardEnabled)
        {
            // Room for 100 registered-device entries, each sized to one RawInputData record.
            registeredDevices = new DeviceStateBuffer(RawInputData.Size, 100);
            if (isEditor)
            {
                editorInitFrames = 1;
            }
            else
            {
                if (mouseEnabled)
                {
                    ReregisterMouse();
                }

                if (keyboardEnabled)
                {
                    ReregisterKeyboard();
                }
            }
        }

        mouseMessageHandler = MouseNative.CreateMessageHandler();
    }

    /// <summary>
    /// Deferred editor start-up. With the countdown at 1, the first call lowers it to 0. The next
    /// call looks up the windows holding mouse and keyboard registrations, targets them, and sets
    /// the countdown to -1, so that same Update proceeds to UpdateEditorRegistrations.
    /// </summary>
    private void UpdateEditorInitialization()
    {
        if (!isEditor || runMode != RunMode.Normal)
        {
            return;
        }

        if (editorInitFrames > 0)
        {
            editorInitFrames--;
            return;
        }

        uint count;
        GetRawInputBufferSize(registeredDevices, out count);
        if (mouseEnabled)
        {
            IntPtr mouseTarget;
            // The lookup's result is ignored; when nothing is found the target stays zero, and
            // SetMouseTargetWindow then only registers without attaching.
            TryFindRegisteredTarget(ControllerType.Mouse, registeredDevices, count, out mouseTarget);
            SetMouseTargetWindow(mouseTarget);
        }

        if (keyboardEnabled)
        {
            IntPtr keyboardTarget;
            TryFindRegisteredTarget(ControllerType.Keyboard, registeredDevices, count, out keyboardTarget);
            SetKeyboardTargetWindow(keyboardTarget);
        }

        editorInitFrames = -1;
    }

    /// <summary>
    /// A full-screen toggle re-registers the mouse with re-attachment and registers the keyboard
    /// again.
    /// </summary>
    private void OnFullScreenChanged(bool isFullScreen)
    {
        if (mouseEnabled)
        {
            ReregisterMouse();
        }

        if (keyboardEnabled)
        {
            RegisterKeyboard();
        }
    }

    private void OnFullScreenModeChanged(FullScreenMode mode)
    {
        if (mouseEnabled)
        {
            RefreshMouseRegistration();
        }
    }

    /// <summary>
    /// In the editor, window changes are handled by UpdateEditorRegistrations instead, so only
    /// players react here.
    /// </summary>
    private void OnActiveWindowChanged(IntPtr window)
    {
        if (!isEditor)
        {
            if (mouseEnabled)
            {
                ReregisterMouse();
            }

            if (keyboardEnabled)
            {
                ReregisterKeyboard();
            }
        }
    }

    /// <summary>
    /// Window procedure for the hidden window. It forwards to the mouse message handler and always
    /// returns zero; after disposal it returns zero without forwarding.
    /// </summary>
    private IntPtr OnWindowMessage(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam)
    {
        if (disposed)
        {
            return IntPtr.Zero;
        }

        if (mouseMessageHandler != null)
        {
            mouseMessageHandler(hwnd, message, wParam, lParam);
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Runs the action synchronously on the calling thread when it is non-null.
    /// </summary>
    private void RunAction(Action action, bool immediate)
    {
        if (action == null)
        {
            return;
        }

        action();
    }

    /// <summary>
    /// Routes a HID report to the Raw Input joystick with the same device handle; reports from
    /// unknown handles are dropped. Exceptions are swallowed so that a bad report does not escape
    /// into the input event dispatch.
    /// </summary>
    private void OnHidInput(RawDeviceInputEvent inputEvent)
    {
        try
        {
            var joystick = FindJoystick(JoystickSourceType.RawInput, inputEvent.DeviceHandle);
            if (joystick != null)
            {
                joystick.UpdateValue(inputEvent.RawData, inputEvent.ReportSize, inputEvent.ReportCount, inputEvent.DataOffset, 0f);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Same routing as OnHidInput, taking the handle and report fields from the hit structure and
    /// passing its timestamp through.
    /// </summary>
    private void OnHidReport(ColliderCastHit hit)
    {
        try
        {
            var joystick = FindJoystick(JoystickSourceType.RawInput, hit.HitHandle);
            if (joystick != null)
            {
                joystick.UpdateValue(hit.NativeHandle, hit.HitDepth, hit.HitIndex, hit.HitSpan, hit.Timestamp);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each mouse event is queued and the queue is dispatched immediately, on the thread that
    /// raised the event.
    /// </summary>
    private void OnMouseInput(MouseInputEvent inputEvent)
    {
        mouseEventQueue.Enqueue(ref inputEvent);
        DispatchMouseEvents(mouseEventQueue);
    }

    /// <summary>
    /// Exceptions thrown by the mouse source are swallowed.
    /// </summary>
    private void DispatchMouseEvents(MouseEventQueue queue)
    {
        try
        {
            mouseSource.DispatchReport(queue);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Keyboard counterpart of OnMouseInput; exceptions thrown by the keyboard source are swallowed
    /// in DispatchKeyboardEvents.
    /// </summary>
    private void OnKeyboardInput(KeyboardInputEvent inputEvent)
    {
        keyboardEventQueue.Enqueue(ref inputEvent);
        DispatchKeyboardEvents(keyboardEventQueue);
    }

    private void DispatchKeyboardEvents(KeyboardEventQueue queue)
    {
        try
        {
            keyboardSource.HandleRawKeyEvent(queue);
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        DisposeResources(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer path skips joystick disposal but still unsubscribes and unregisters.
    /// </summary>
    ~RawInputSource()
    {
        DisposeResources(false);
    }

    /// <summary>
    /// Idempotent teardown. It unsubscribes first so no new events arrive, then, under syncRoot,
    /// releases joysticks, registrations, the message window, the unified sources and the native
    /// mouse layer. The registered-device buffer is freed last, and disposed is set at the very
    /// end.
    /// </summary>
    protected virtual void DisposeResources(bool disposing)
    {
        if (disposed)
        {
            return;
        }

        UnsubscribeEvents();
        ReInput.ApplicationIsFullScreenChangedEvent -= OnFullScreenChanged;
        ReInput.ApplicationFullScreenModeChangedEvent -= OnFullScreenModeChanged;
        lock (syncRoot)
        {
            // Joysticks are released only on explicit disposal, each being unacquired before it is
            // disposed.
            if (disposing && joysticks != null)
            {
                for (var i = 0; i < joysticks.Count; i++)
                {
                    if (joysticks[i] != null)
                    {
                        ((HidJoystickBase)joysticks[i]).Unacquire();
                        joysticks[i].Dispose();
                    }
                }
            }

            // Registrations are removed while the message window still exists, since they target
            // its handle.
            UnregisterAll();
            if (messageWindow != null)
            {
                messageWindow.Dispose();
                messageWindow = null;
            }

            if (mouseEnabled && mouseSource != null)
            {
                mouseSource.Dispose();
            }

            if (keyboardEnabled && keyboardSource != null)
            {
                keyboardSource.Dispose();
            }

            MouseNative.ReleaseResources();
        }

        if (registeredDevices != null)
        {
            registeredDevices.Dispose();
        }

        disposed = true;
    }

    /// <summary>
    /// Method-group adapter for List.ForEach in ReplaceJoysticks.
    /// </summary>
    private static void DisposeJoystick(IJoystickData joystick)
    {
        joystick.Dispose();
    }

    /// <summary>
    /// One accepted usage page and usage pair.
    /// </summary>
    private class UsageFilter
    {
        public ushort UsagePage;
        public ushort Usage;

        public UsageFilter(ushort usagePage, ushort usage)
        {
            UsagePage = usagePage;
            Usage = usage;
        }
    }

    /// <summary>
    /// Fills the accepted usage table once per type; IsSupportedUsage requires an exact
    /// page-and-usage match against these four pairs.
    /// </summary>
    static RawInputSource()
    {
        supportedUsages = new RawInputSource.UsageFilter[]
        {
            new RawInputSource.UsageFilter(1, 4),
            new RawInputSource.UsageFilter(1, 5),
            new RawInputSource.UsageFilter(1, 8),
            new RawInputSource.UsageFilter(12, 1)
        };
    }
}
