/*
 * Keeps a list of ControllerEntry objects in step with the connected SonyHidDevice gamepads, and
 * moves input and vibration between threads through double-buffered queues. On each input-thread
 * tick, one reading per device is queued under syncLock. DispatchPendingUpdates swaps the queue
 * and applies the readings to the entries. Vibration requests from entries go the other way under
 * outputLock and are written to the devices on the output-thread tick. Connect and disconnect
 * events only set a flag, so the device list is rebuilt only when RefreshIfRequested is called.
 * Queued items come from pools and must be returned after use.
 */
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

internal class ControllerMonitor : IDisposable {
    #region Private Variables

    #region Device Info

    /// <summary>
    /// Copy of workingEntries handed out through entriesReadOnly. It is rewritten only at the end
    /// of ScanDevices, and DispatchPendingUpdates reads it.
    /// </summary>
    private readonly List<ControllerEntry> entries;
    private readonly ReadOnlyCollection<ControllerEntry> entriesReadOnly;
    /// <summary>
    /// Scratch list reused by every ScanDevices call to receive the device list. It is cleared
    /// again once the scan ends.
    /// </summary>
    private readonly List<SonyHidDevice> tempDevices;
    /// <summary>
    /// Called once for each newly found device, to give its new entry an id.
    /// </summary>
    private readonly Func<int> getControllerId;

    // Must be locked
    private RingBuffer<PendingDeviceUpdate> pendingUpdates;
    /// <summary>
    /// Guarded by outputLock rather than syncLock, because vibration requests and the output-thread
    /// swap use that lock.
    /// </summary>
    private RingBuffer<PendingDeviceChange> pendingChanges;

    /// <summary>
    /// Read when the object is built and re-read on every focus or pause change. While false,
    /// input-thread polling and vibration requests are dropped.
    /// </summary>
    private bool isInputAllowed;

    private readonly ThreadSafeObjectPool<PendingDeviceUpdate> pendingUpdatePool;
    private readonly ThreadSafeObjectPool<PendingDeviceChange> pendingChangePool;

    #endregion

    #region Event Handling

    /// <summary>
    /// Master device list, guarded by syncLock, because the input thread walks it on every tick
    /// while ScanDevices changes it.
    /// </summary>
    private readonly List<ControllerEntry> workingEntries;
    /// <summary>
    /// Buffer the input thread fills. DispatchPendingUpdates swaps it with pendingUpdates, so the
    /// producer never touches the buffer being drained.
    /// </summary>
    private RingBuffer<PendingDeviceUpdate> incomingUpdates;
    private RingBuffer<PendingDeviceChange> processingChanges;

    /// <summary>
    /// Set by connect and disconnect events under syncLock, and consumed by RefreshIfRequested.
    /// </summary>
    private bool refreshRequested;

    /// <summary>
    /// One delegate instance created in the constructor and passed to every new ControllerEntry.
    /// </summary>
    private readonly Action<SonyHidDevice, GamepadVibration> vibrationChangedHandler;

    #endregion

    #region De-Init

    private bool isDisposed;

    #endregion

    #region Paths
    private static readonly Guid[] XboxGuid = new Guid[]
    {
        new Guid("02e0045e-0000-0000-0000-504944564944"),
    };
    /// <summary>
    /// Matched against the product name exactly, ignoring case.
    /// </summary>
    private static readonly string[] XboxProductName = new string[]
    {
        "Xbox Bluetooth Gamepad",
    };
    /// <summary>
    /// Regular expressions tested with Regex.IsMatch, which finds a match anywhere in the product
    /// name.
    /// </summary>
    private static readonly string[] XboxDisplayName = new string[]
    {
        "Xbox Wireless Controller.*",
    };

    #endregion

    #region Locks

    private readonly SpinLock syncLock = new SpinLock();
    private readonly SpinLock outputLock = new SpinLock();

    #endregion
    #endregion

    #region Events

    public event Action EntriesChanged;

    #endregion

    #region Constructor

    public ControllerMonitor(Func<int> getControllerId) {
        this.getControllerId = getControllerId;
        this.vibrationChangedHandler = OnVibrationChanged;
        this.entries = new List<ControllerEntry>();
        this.workingEntries = new List<ControllerEntry>();
        this.entriesReadOnly = new ReadOnlyCollection<ControllerEntry>(this.entries);
        this.tempDevices = new List<SonyHidDevice>();

        this.isInputAllowed = ReInput.IsInputAllowed(ControllerType.Joystick);

        // Capacity shared by the update pool and both update buffers. For example, if UpdateRate
        // is 60, then 0.5 * 60 * 32 = 960, plus 1 gives 961.
        int maxSupportedActionsPerSecond = (int)(0.5f * UpdateLoop.UpdateRate * 32f) + 1;
        this.pendingUpdatePool = new ThreadSafeObjectPool<PendingDeviceUpdate>(maxSupportedActionsPerSecond, () => new PendingDeviceUpdate(), null);
        this.pendingChangePool = new ThreadSafeObjectPool<PendingDeviceChange>(128, () => new PendingDeviceChange(), null);

        this.pendingUpdates = new RingBuffer<PendingDeviceUpdate>(maxSupportedActionsPerSecond);
        this.pendingChanges = new RingBuffer<PendingDeviceChange>(128);
        this.incomingUpdates = new RingBuffer<PendingDeviceUpdate>(maxSupportedActionsPerSecond);
        this.processingChanges = new RingBuffer<PendingDeviceChange>(128);

        // Register for events
        SonyHidDevice.DeviceConnected += OnDeviceArrived;
        SonyHidDevice.DeviceDisconnected += OnDeviceRemoved;
        UpdateLoop.InputThread.ThreadUpdateEvent += OnInputThreadUpdate;
        UpdateLoop.OutputThread.ThreadUpdateEvent += OnOutputThreadUpdate;

        // Register for focus events
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        ReInput.ApplicationPauseChangedEvent += OnApplicationPauseChanged;

        // Devices are scanned once here, so entries are filled as soon as construction ends and
        // don't wait for a connect event.
        SonyHidDevice.Initialize();
        ScanDevices();
    }
    #endregion
    #region Public Methods
    /// <summary>
    /// Takes the flag under the lock and releases the lock before scanning, because ScanDevices
    /// takes syncLock itself.
    /// </summary>
    public void RefreshIfRequested() {
        bool refresh = false;
        using (this.syncLock.Lock()) {
            if(this.refreshRequested) {
                this.refreshRequested = false;
                refresh = true;
            }
        }
        if(refresh) {
            ScanDevices();
        }
    }

    /// <summary>
    /// Meant for the thread that owns entries. The swap is the only step done under the lock. After
    /// it, incomingUpdates is the emptied buffer and receives new readings, while this method
    /// drains the old one without holding the lock.
    /// </summary>
    public void DispatchPendingUpdates() {
        using (this.syncLock.Lock()) {
            MiscTools.Swap(ref this.pendingUpdates, ref this.incomingUpdates);
        }

        while (this.pendingUpdates.Count > 0) {
            PendingDeviceUpdate pendingUpdate = this.pendingUpdates.Dequeue();
            // A reading for a device whose entry was removed since it was queued finds no index
            // and is discarded. Its pool item is still returned below.
            int entryIndex = IndexOfEntry(this.entries, pendingUpdate.Device);
            if(entryIndex >= 0) {
                this.entries[entryIndex].UpdateState(pendingUpdate.State, pendingUpdate.Time);
            }

            pendingUpdate.Return();
        }
    }

    public IList<ControllerEntry> GetEntries() {
        return this.entriesReadOnly;
    }

    /// <summary>
    /// Returns true if the product name matches either table. Otherwise it looks for a
    /// '#'-separated path part that contains "pid_" and has the first "ig_" at or after "vid_". A
    /// part such as "vid_1234&amp;pid_5678&amp;ig_00" passes. An empty path returns false before
    /// the name is checked.
    /// </summary>
    public static bool IsXboxDevice(string path, string productName, ushort vendorId, ushort productId) {
        if(string.IsNullOrEmpty(path)) {
            return false;
        }

        if(!string.IsNullOrEmpty(productName)) {
            for(int i = 0; i < XboxProductName.Length; i++) {
                if(productName.Equals(XboxProductName[i], StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            for(int i = 0; i < XboxDisplayName.Length; i++) {
                if(Regex.IsMatch(productName, XboxDisplayName[i], RegexOptions.IgnoreCase)) {
                    return true;
                }
            }
        }

        string[] pathParts = path.Split('#', StringSplitOptions.None);
        // A path without any '#' cannot hold the expected segments.
        if(pathParts.Length < 2) {
            return false;
        }
        for(int i = 0; i < pathParts.Length; i++) {
            string part = pathParts[i].ToLower();
            if(part.Contains("pid_")) {
                int vidIndex = part.IndexOf("vid_");
                // IndexOf returns the first "ig_", so a part where "ig_" first appears before
                // "vid_" fails even if another "ig_" comes later.
                if(vidIndex >= 0 && part.IndexOf("ig_") >= vidIndex) {
                    return true;
                }
            }
        }
        return false;
    }
    #endregion

    #region Private Methods

    private void OnVibrationChanged(SonyHidDevice source, GamepadVibration vibration) {
        // Requests made while input is not allowed are dropped, not queued for later.
        if(!this.isInputAllowed) return;

        using (this.outputLock.Lock()) {
            PendingDeviceChange pendingChange = this.pendingChangePool.Get();
            pendingChange.Device = source;
            pendingChange.Vibration = vibration;
            this.pendingChanges.Enqueue(pendingChange);
        }
    }

    /// <summary>
    /// Rebuilds workingEntries from the current device list under syncLock. It disposes entries
    /// whose device is gone, adds entries for new devices, and orders the entries like the device
    /// list. EntriesChanged is raised after the lock is released, and only when an entry was added
    /// or removed. A change in order alone does not raise it.
    /// </summary>
    private void ScanDevices() {
        bool anyChange = false;
        List<SonyHidDevice> devices = this.tempDevices;

        using (this.syncLock.Lock()) {
            SonyHidDevice.GetDevices(devices);
            // Runs backwards, so RemoveAt does not shift entries that have not been checked yet.
            for(int i = this.workingEntries.Count - 1; i >= 0; i--) {
                if(!ContainsDevice(devices, this.workingEntries[i].Device)) {
                    this.workingEntries[i].Device.Reset();
                    this.workingEntries[i].Dispose();
                    this.workingEntries.RemoveAt(i);
                    anyChange = true;
                }
            }

            // Add devices
            for(int i = devices.Count - 1; i >= 0; i--) {
                SonyHidDevice device = devices[i];
                if(device == null) {
                    devices.RemoveAt(i);
                } else {
                    int existingEntryIndex = IndexOfEntry(this.workingEntries, device);
                    if(existingEntryIndex >= 0) {
                        // A device that already has an entry is reset, and its list slot is
                        // replaced by the entry's own device object. The reordering pass below
                        // then finds that entry.
                        devices[i].Reset();
                        devices[i] = this.workingEntries[existingEntryIndex].Device;
                    } else {
                        this.workingEntries.Add(new ControllerEntry(device, this.getControllerId(), this.vibrationChangedHandler));
                        anyChange = true;
                    }
                }
            }

            // Each matching entry is moved to the front, from the last device to the first. For
            // devices [A, B, C], C goes first, then B, then A, which leaves [A, B, C]. Every
            // remaining entry has a listed device, so all of them end up in device order.
            for(int i = devices.Count - 1; i >= 0; i--) {
                SonyHidDevice device = devices[i];
                int entryIndex = IndexOfEntry(this.workingEntries, device);
                if(entryIndex >= 0) {
                    ControllerEntry entry = this.workingEntries[entryIndex];
                    this.workingEntries.RemoveAt(entryIndex);
                    this.workingEntries.Insert(0, entry);
                }
            }

            this.entries.Clear();
            for(int i = 0; i < this.workingEntries.Count; i++) {
                this.entries.Add(this.workingEntries[i]);
            }
        }
        devices.Clear();

        if(anyChange) {
            Action handler = EntriesChanged;
            if(handler != null) {
                handler();
            }
        }
    }

    private static bool ContainsEntry(IList<ControllerEntry> entries, SonyHidDevice device) {
        return IndexOfEntry(entries, device) >= 0;
    }

    private static bool ContainsDevice(IList<SonyHidDevice> devices, SonyHidDevice device) {
        return IndexOfDevice(devices, device) >= 0;
    }

    /// <summary>
    /// Returns -1 for a null list or device, and skips null entries.
    /// </summary>
    private static int IndexOfEntry(IList<ControllerEntry> entries, SonyHidDevice device) {
        if(entries == null || device == null) {
            return -1;
        }
        for(int i = 0; i < entries.Count; i++) {
            if(entries[i] != null && entries[i].Device == device) {
                return i;
            }
        }
        return -1;
    }

    private static int IndexOfDevice(IList<SonyHidDevice> devices, SonyHidDevice device) {
        if(devices == null || device == null) {
            return -1;
        }
        for(int i = 0; i < devices.Count; i++) {
            if(!(devices[i] == null) && devices[i] == device) {
                return i;
            }
        }
        return -1;
    }

    #endregion
    #region Init/De-Init
    private void OnApplicationFocusChanged(bool isInForeground) {
        this.isInputAllowed = ReInput.IsInputAllowed(ControllerType.Joystick);

        // Queued states are discarded when input stops being allowed, so stale input is not
        // applied later. Their items go back to the pool.
        if(!this.isInputAllowed) {
            using (this.syncLock.Lock()) {
                while (this.incomingUpdates.Count > 0) {
                    this.incomingUpdates.Dequeue().Return();
                }
            }
        }
    }

    private void OnApplicationPauseChanged(bool isPaused) {
        this.isInputAllowed = ReInput.IsInputAllowed(ControllerType.Joystick);

        if(!this.isInputAllowed) {
            using (this.syncLock.Lock()) {
                while (this.incomingUpdates.Count > 0) {
                    this.incomingUpdates.Dequeue().Return();
                }
            }
        }
    }

    /// <summary>
    /// Polls each device once per input-thread tick and stamps each reading with ReInput.realTime.
    /// Readings stay queued until DispatchPendingUpdates runs.
    /// </summary>
    private void OnInputThreadUpdate() {
        if(this.isDisposed) return;
        if(!this.isInputAllowed) return;

        using (this.syncLock.Lock()) {
            // The count is read once and the whole loop runs under syncLock, so ScanDevices cannot
            // change the list during the walk.
            for(int count = this.workingEntries.Count, i = 0; i < count; i++) {
                PendingDeviceUpdate pendingUpdate = this.pendingUpdatePool.Get();
                pendingUpdate.Device = this.workingEntries[i].Device;
                pendingUpdate.State = pendingUpdate.Device.GetCurrentReading();
                pendingUpdate.Time = ReInput.realTime;
                this.incomingUpdates.Enqueue(pendingUpdate);
            }
        }
    }

    private void OnOutputThreadUpdate() {
        if(this.isDisposed) return;

        using (this.outputLock.Lock()) {
            // After the swap, new requests go into the emptied buffer while this thread applies
            // the old one outside the lock.
            MiscTools.Swap(ref this.pendingChanges, ref this.processingChanges);
        }

        while (this.processingChanges.Count > 0) {
            PendingDeviceChange pendingChange = this.processingChanges.Dequeue();
            // Errors from a device are swallowed so that the remaining changes are still applied
            // and every item goes back to the pool.
            try {
                pendingChange.Device.Vibration = pendingChange.Vibration;
            } catch { }
            pendingChange.Return();
        }
    }

    /// <summary>
    /// Resets the device even after disposal. The scan itself is deferred to RefreshIfRequested.
    /// </summary>
    private void OnDeviceArrived(SonyHidDevice device) {
        device.Reset();
        if(this.isDisposed) return;

        using (this.syncLock.Lock()) {
            this.refreshRequested = true;
        }
    }

    private void OnDeviceRemoved(SonyHidDevice device) {
        device.Reset();
        if(this.isDisposed) return;

        using (this.syncLock.Lock()) {
            this.refreshRequested = true;
        }
    }

    public void Dispose() {
        ReleaseResources(true);
        GC.SuppressFinalize(this);
    }

    ~ControllerMonitor() {
        ReleaseResources(false);
    }

    /// <summary>
    /// Runs once, guarded by isDisposed. Only the Dispose path unregisters events, releases entries
    /// and deinitializes SonyHidDevice. The finalizer path only marks the object as disposed.
    /// </summary>
    protected virtual void ReleaseResources(bool disposing) {
        if(this.isDisposed) return;

        if(disposing) {
            // Unregister events
            ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
            ReInput.ApplicationPauseChangedEvent -= OnApplicationPauseChanged;
            SonyHidDevice.DeviceConnected -= OnDeviceArrived;
            SonyHidDevice.DeviceDisconnected -= OnDeviceRemoved;
            UpdateLoop.InputThread.ThreadUpdateEvent -= OnInputThreadUpdate;
            UpdateLoop.OutputThread.ThreadUpdateEvent -= OnOutputThreadUpdate;

            using (this.syncLock.Lock()) {

                // Release resources
                for(int i = 0; i < this.workingEntries.Count; i++) {
                    // Each entry is wrapped on its own, so one that fails does not stop the others
                    // from being released.
                    try {
                        this.workingEntries[i].Dispose();
                        this.workingEntries[i].Device.Reset();
                    } catch { }
                }
                this.workingEntries.Clear();
                this.entries.Clear();
            }

            try {
                SonyHidDevice.Deinitialize();
            } catch { }
        }

        this.isDisposed = true;
    }
    #endregion

    #region Classes

    /// <summary>
    /// Base for pooled queue items. The pool sets its owner and calls Clear through the internal
    /// interface. Return, also reached through Dispose, hands the item back only if it has an
    /// owner.
    /// </summary>
    private abstract class PoolableItemBase : Rewired.Interfaces.IPoolableObject, IDisposable, IPoolableObject_Internal {
        private IObjectPool pool;

        protected abstract void Clear();

        IObjectPool IPoolableObject_Internal.pool {
            get {
                return this.pool;
            }
            set {
                this.pool = value;
            }
        }

        void IPoolableObject_Internal.Clear() {
            Clear();
        }

        void IDisposable.Dispose() {
            Return();
        }

        public void Return() {
            IObjectPool owner = ((IPoolableObject_Internal)this).pool;
            if(owner != null) {
                owner.Return(this);
            }
        }
    }

    /// <summary>
    /// One timestamped reading of one device, passed from the input thread to
    /// DispatchPendingUpdates.
    /// </summary>
    private class PendingDeviceUpdate : PoolableItemBase {
        public SonyHidDevice Device;
        public GamepadState State;
        public double Time;

        protected override void Clear() {
            this.Device = null;
            this.State = default(GamepadState);
            this.Time = 0d;
        }
    }

    /// <summary>
    /// One vibration value for one device, passed from OnVibrationChanged to the output thread.
    /// </summary>
    private sealed class PendingDeviceChange : PoolableItemBase {
        public SonyHidDevice Device;
        public GamepadVibration Vibration;

        protected override void Clear() {
            this.Device = null;
            this.Vibration = default(GamepadVibration);
        }
    }

    #endregion
}
