#pragma warning disable 1591
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Rewired.HID;
using Rewired.HID.Drivers;
using Rewired.Platforms.Windows.RawInput;

/// <summary>
/// Base class for raw input devices
/// </summary>
abstract partial class RawInputControllerBase : IHidDeviceInfo, IDisposable {

    #region Protected Fields

    protected readonly IHidDevice Device;

    /// <summary>
    /// Native window handle used by the device.
    /// </summary>
    protected nint WindowHandle;

    /// <summary>
    /// Device VID
    /// </summary>
    protected readonly int VendorId;

    /// <summary>
    /// Device PID
    /// </summary>
    protected readonly int ProductId;

    /// <summary>
    /// HID device product GUID
    /// </summary>
    protected readonly System.Guid ProductGuid;

    /// <summary>
    /// Device hash GUID
    /// </summary>
    protected readonly System.Guid HashGuid;

    /// <summary>
    /// Device type.
    /// </summary>
    protected readonly DeviceType DeviceType;

    /// <summary>
    /// Raw device name.
    /// </summary>
    protected readonly string DeviceName;

    #endregion

    #region Private Fields

    private HIDDeviceDriver driver;

    private readonly List<Controller.Extension> extensions;
    private readonly System.Collections.ObjectModel.ReadOnlyCollection<Controller.Extension> extensionsReadOnly;

    private bool hasCriticalError;

    private string productName;
    private string devicePath;
    private string displayName;

    private bool devicePathCached;
    private bool displayNameCached;
    private bool isDisposed;

    #endregion

    /// <summary>
    /// Process-wide event history keyed by device name; each name holds at most
    /// EventHistory.MaxHistory timed events plus a suppressed flag.
    /// </summary>
    public sealed class InputEventLog {

        #region Singleton

        private static InputEventLog instance;
        /// <summary>
        /// Created lazily on first access and subscribed to ReInput shutdown, so access after a
        /// shutdown builds a fresh, empty log.
        /// </summary>
        public static InputEventLog Instance {
            get {
                if(instance == null) {
                    instance = new InputEventLog();
                    ReInput.ShutDownEvent += OnShutDown;
                }
                return instance;
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Entries are never removed: ClearEvents empties the event list but keeps the entry and
        /// its suppressed flag. Keys use the default ordinal, case-sensitive string comparison.
        /// </summary>
        private readonly Dictionary<string, EventHistory> histories = new Dictionary<string, EventHistory>();
        private readonly SpinLock syncLock = new SpinLock();

        #endregion

        public enum InputEventFlags {
            None = 0,
            AsyncInitialization = 1,
            Unknown = 2,
        }

        #region Structs

        public struct TimedInputEvent {
            public InputEventFlags Flags;
            public double Timestamp;

            public TimedInputEvent(InputEventFlags flags, double timestamp) {
                Flags = flags;
                Timestamp = timestamp;
            }
        }

        #endregion

        #region Private Classes

        /// <summary>
        /// Events are kept oldest first, so index 0 is always the oldest one dropped when the list
        /// is full.
        /// </summary>
        private class EventHistory {
            public const int MaxHistory = 10;

            public readonly string Key;
            public readonly List<TimedInputEvent> Events;
            public bool isSuppressed;

            public EventHistory(string key) {
                Events = new List<TimedInputEvent>();
                Key = key;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Counts the events noted for the device named <paramref name="deviceName"/> which contain none of the bits of mask <paramref name="flags"/> in <see cref="TimedInputEvent.Flags"/>.
        /// </summary>
        /// <param name="deviceName"></param>
        /// <param name="flags"></param>
        /// <returns></returns>
        public int CountEvents(string deviceName, InputEventFlags flags) {
            using(syncLock.Lock()) {

                EventHistory history;
                // An unknown name returns 0 and creates no entry.
                if(!histories.TryGetValue(deviceName, out history)) {
                    return default(int);
                }

                int count = 0;
                for(int i = 0; i < history.Events.Count; i++) {
                    // Flags act as a mask: an event counts when it shares no bit with it. With
                    // None every event counts because x & 0 is 0; with AsyncInitialization, events
                    // carrying bit 1 are skipped.
                    if((history.Events[i].Flags & flags) == 0) { count++; }
                }

                return count;
            }
        }

        /// <summary>
        /// Counts the events noted for the device named <paramref name="deviceName"/> which are not older than <paramref name="maxAge"/> or contain none of the bits of mask <paramref name="flags"/> in <see cref="TimedInputEvent.Flags"/>.
        /// </summary>
        /// <param name="deviceName"></param>
        /// <param name="flags"></param>
        /// <param name="maxAge"></param>
        /// <returns></returns>
        public int CountRecentEvents(string deviceName, InputEventFlags flags, float maxAge) {
            using(syncLock.Lock()) {

                EventHistory history;
                if(!histories.TryGetValue(deviceName, out history)) {
                    return default(int);
                }

                // Timestamps come from ReInput.realTime in RecordEvent, so the cutoff is on the
                // same clock. For example, realTime 30 and maxAge 5 give a cutoff of 25.
                var cutoff = ReInput.realTime - maxAge;

                int count = 0;
                for(int i = 0; i < history.Events.Count; i++) {
                    if(!(history.Events[i].Timestamp < cutoff) || (history.Events[i].Flags & flags) == 0) { count++; }
                }

                return count;
            }
        }

        /// <summary>
        /// Copies the events of the device named <paramref name="deviceName"/> into list <paramref name="results"/>.
        /// </summary>
        /// <param name="deviceName"></param>
        /// <param name="results"></param>
        /// <returns></returns>
        public int AppendEvents(string deviceName, IList<TimedInputEvent> results) {
            // Returns only the number of events added; results is not cleared, so existing items
            // stay in front.
            int startCount = results.Count;

            using(syncLock.Lock()) {
                EventHistory history;
                // An unknown name adds nothing and returns 0.
                if(histories.TryGetValue(deviceName, out history)) {
                    for(int i = 0; i < history.Events.Count; i++) {
                        results.Add(history.Events[i]);
                    }
                }
            }

            return results.Count - startCount;
        }

        /// <summary>
        /// Notes a new event with flags <paramref name="flags"/> for the device named <paramref name="deviceName"/>.
        /// </summary>
        /// <param name="deviceName"></param>
        /// <param name="flags"></param>
        public void RecordEvent(string deviceName, InputEventFlags flags) {
            using(syncLock.Lock()) {

                EventHistory history;
                // The first event for a name creates its entry.
                if(!histories.TryGetValue(deviceName, out history)) {
                    history = new EventHistory(deviceName);
                    histories.Add(deviceName, history);
                }

                // Drops the oldest events so the list never exceeds MaxHistory. With 10 stored,
                // the 11th event removes the first.
                while(history.Events.Count >= EventHistory.MaxHistory) {
                    history.Events.RemoveAt(default(int));
                }

                // Stamped with ReInput.realTime, the clock CountRecentEvents measures age against.
                history.Events.Add(new TimedInputEvent(flags, ReInput.realTime));
            }
        }

        /// <summary>
        /// Clears the list of events for the device named <paramref name="deviceName"/>.
        /// </summary>
        /// <param name="deviceName"></param>
        public void ClearEvents(string deviceName) {
            using(syncLock.Lock()) {

                EventHistory history;
                // Only the events are cleared; the entry and its suppressed flag remain.
                if(histories.TryGetValue(deviceName, out history)) {
                    history.Events.Clear();
                }
            }
        }

        /// <summary>
        /// Gets whether the device named <paramref name="deviceName"/> is marked as suppressed.
        /// </summary>
        /// <param name="deviceName"></param>
        /// <returns></returns>
        public bool IsSuppressed(string deviceName) {
            using(syncLock.Lock()) {

                EventHistory history;
                if(histories.TryGetValue(deviceName, out history)) {
                    return history.isSuppressed;
                }
            }
            // A name with no entry counts as not suppressed.
            return false;
        }

        /// <summary>
        /// Sets whether the device named <paramref name="deviceName"/> is marked as suppressed.
        /// </summary>
        /// <param name="deviceName"></param>
        /// <param name="suppressed"></param>
        public void SetSuppressed(string deviceName, bool suppressed) {
            using(syncLock.Lock()) {

                EventHistory history;
                // Setting the flag creates the entry, so suppression can be marked before any
                // event is recorded.
                if(!histories.TryGetValue(deviceName, out history)) {
                    history = new EventHistory(deviceName);
                    histories.Add(deviceName, history);
                }

                history.isSuppressed = suppressed;
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Unsubscribes so handlers don't accumulate. Clearing instance makes the next Instance
        /// access create a new log and subscribe again.
        /// </summary>
        private static void OnShutDown() {
            ReInput.ShutDownEvent -= OnShutDown;
            instance = null;
        }

        #endregion
    }

    #region Abstract Methods

    public abstract void Acquire();

    public abstract void Unacquire();

    public abstract void Flush();

    public abstract bool IsAcquired();

    #endregion

    #region Properties

    /// <summary>
    /// Object instance.
    /// </summary>
    public IHidDevice GetDevice() => Device;

    /// <summary>
    /// Native window handle used by the device.
    /// </summary>
    public nint GetWindowHandle() => WindowHandle;

    /// <summary>
    /// Product name.
    /// </summary>
    public string GetProductName() {
        // An empty result is replaced by "Unknown" and cached, so the device is queried at most
        // once per non-empty result.
        if(!String.IsNullOrEmpty(productName)) {
            return productName;
        }

        productName = Device.ReadProductName();

        if(String.IsNullOrEmpty(productName)) {
            productName = "Unknown";
        }

        return productName;
    }

    /// <summary>
    /// Device path.
    /// </summary>
    public string GetDevicePath() {
        // A separate flag is used because a null path is a valid cached result that must not
        // trigger another query.
        if(devicePathCached) {
            return devicePath;
        }

        devicePath = Device.GetDevicePath();
        devicePathCached = true;
        return devicePath;
    }

    /// <summary>
    /// Device VID.
    /// </summary>
    public int GetVendorId() => VendorId;

    /// <summary>
    /// Device PID.
    /// </summary>
    public int GetProductId() => ProductId;

    /// <summary>
    /// HID device product GUID.
    /// </summary>
    public System.Guid GetProductGuid() => ProductGuid;

    /// <summary>
    /// Device hash GUID.
    /// </summary>
    public System.Guid GetHashGuid() => HashGuid;

    /// <summary>
    /// Device type.
    /// </summary>
    public DeviceType GetDeviceType() => DeviceType;

    /// <summary>
    /// Whether the device is online.
    /// </summary>
    public bool GetIsOnline() => Device.IsConnected;

    /// <summary>
    /// Instance name.
    /// </summary>
    public string GetInstanceName() => Device.InstanceName;

    /// <summary>
    /// Raw device name.
    /// </summary>
    public string GetDeviceName() => DeviceName;

    /// <summary>
    /// Number of buttons.
    /// </summary>
    public int GetButtonCount() => Device.ButtonCount;

    /// <summary>
    /// Number of axes.
    /// </summary>
    public int GetAxisCount() => Device.AxisCount;

    /// <summary>
    /// Display name of the device.
    /// </summary>
    public string GetDisplayName() {
        // Cached behind a flag for the same reason: a null display name is still cached.
        if(displayNameCached) {
            return displayName;
        }

        displayName = JoystickSupport.GetDeviceName(Device, ProductGuid, GuPSliyqYBbstFIOFdKirKcUEcbEb, LgjaRJbjtkakjhbkfsqnjBqizCBVA);
        displayNameCached = true;
        return displayName;
    }

    /// <summary>
    /// HID device driver.
    /// </summary>
    public HIDDeviceDriver GetDriver() => driver;

    /// <summary>
    /// HID device driver.
    /// </summary>
    protected void SetDriver(HIDDeviceDriver value) {
        // Unsubscribes from the old driver before replacing it, so a driver no longer attached
        // can't mark this object as failed. Passing null detaches without attaching another.
        if(driver != null) {
            driver.ErrorEvent -= OnDriverError;
        }
        driver = value;
        if(driver != null) {
            driver.ErrorEvent += OnDriverError;
        }
    }

    /// <summary>
    /// Device extensions.
    /// </summary>
    public IList<Controller.Extension> GetExtensions() => extensionsReadOnly;

    /// <summary>
    /// Whether the device is still usable (not disposed and without a critical driver error).
    /// </summary>
    public virtual bool IsUsable() => !isDisposed && !hasCriticalError;

    #endregion

    #region Constructors

    public RawInputControllerBase(IHidDevice device, nint windowHandle) {
        Device = device;
        WindowHandle = windowHandle;

        // The usage page and usage are narrowed to ushort before mapping to a DeviceType.
        DeviceType = DeviceTypeFromUsage((ushort)device.Caps.UsagePage, (ushort)device.Caps.Usage);
        VendorId = device.cTgXqoVaoORpiNHErqhbyiTRavFeA.tfVZnWeIMlpqTsKLCETnfEnMoGWsA;
        ProductId = device.cTgXqoVaoORpiNHErqhbyiTRavFeA.UHcAheeYOaiPiaasPmilirVthtib;
        DeviceName = device.GetDeviceName();
        // The product GUID depends only on VID and PID, so devices of the same model share it.
        // HashGuid is derived per device.
        ProductGuid = MiscTools.CreateHIDProductGuid(VendorId, ProductId);
        HashGuid = MiscTools.CreateGuidHashSHA1(Device.tDNbLWfQwLDpmEaGGeyeNLIgEFBTA);

        extensions = new List<Controller.Extension>();
        // The read-only wrapper views the live list, so later InsertExtension calls are visible
        // through GetExtensions.
        extensionsReadOnly = new System.Collections.ObjectModel.ReadOnlyCollection<Controller.Extension>(extensions);
        // RawInputControllerExtension is always added first, at index 0, before any
        // InsertExtension call.
        extensions.Add(new RawInputControllerExtension(this));
    }

    #endregion

    #region Public Methods

    public void SetWindowHandle(nint windowHandle) => WindowHandle = windowHandle;

    /// <summary>
    /// Updates the device's input.
    /// </summary>
    public virtual void Process(UpdateLoopType updateLoop) {
        if(driver != null) {
            driver.Update(updateLoop);
        }
    }

    /// <summary>
    /// Adds an extension to the device.
    /// </summary>
    /// <param name="index">Position to add the extension.</param>
    /// <param name="extension">Extension to add.</param>
    protected void InsertExtension(int index, Controller.Extension extension) {
        // The cast to object makes this a plain reference null check that bypasses any overloaded
        // == operator.
        if((object)extension == null) {
            return;
        }
        if(extensions.Contains(extension)) {
            // Don't add the same instance again
            return;
        }
        // A negative index is clamped to the front. An index at or past the end appends; with 2
        // extensions, index 5 places the new one at position 2.
        if(index < 0) {
            index = 0;
        } else if(index >= extensions.Count) {
            extensions.Add(extension);
            return;
        }
        extensions.Insert(index, extension);
    }

    #endregion

    #region Private Methods

    private void OnDriverError(HIDDeviceDriver.IgExZCcFyhhdocXXmJEeHTAKFnio error) {
        // Non-critical errors are ignored. Once set, the critical flag is never reset, so IsUsable
        // stays false for this instance.
        if(HIDDeviceDriver.IsCriticalError(error)) {
            hasCriticalError = true;
        }
    }

    #endregion

    #region Dipose / Finalize

    /// <summary>
    /// Disposes the object and releases all native resources.
    /// </summary>
    public void Dispose() {
        // The finalizer is suppressed because everything has already been released on this path.
        Dispose3(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Defines a releaser for resources, it is called by the object finalizer to release all native resources.
    /// </summary>
    ~RawInputControllerBase() {
        Dispose3(false);
    }

    /// <summary>
    /// Defines a releaser for resources, it is called by the object finalizer to release all native resources.
    /// </summary>
    /// <param name="disposing">Whether the call comes from Dispose and not from the finalizer.</param>
    protected virtual void Dispose3(bool disposing) {
        // Repeated calls, whether from Dispose or the finalizer, do nothing after the first.
        if(isDisposed) {
            return;
        }

        // Driver and device are released only from Dispose. The finalizer path just marks the
        // object disposed and doesn't touch other managed objects.
        if(disposing) {
            if(driver != null) {
                // Unsubscribes before disposing so errors raised during driver teardown don't flag
                // this object.
                driver.ErrorEvent -= OnDriverError;
                driver.Dispose();
            }

            if(Device != null) {
                Device.Dispose();
            }
        }

        isDisposed = true;
    }

    #endregion

    /// <summary>
    /// Maps HID Generic Desktop (usage page 1) usages: 2 mouse, 4 joystick, 5 gamepad, 6 keyboard,
    /// 8 multi-axis controller. Any other page or usage gives Unknown.
    /// </summary>
    private static DeviceType DeviceTypeFromUsage(ushort usagePage, ushort usage) {
        if(usagePage != 1)
            return DeviceType.Unknown;

        switch(usage) {

            case 4: return DeviceType.Joystick;
            case 5: return DeviceType.Gamepad;
            case 6: return DeviceType.Keyboard;
            case 2: return DeviceType.Mouse;

            case 8: return DeviceType.MultiAxisController;
        }

        return DeviceType.Unknown;
    }
}
