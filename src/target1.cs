/// <summary>
/// Wraps raw HID devices for input handling: a native buffer sized for a fixed number of equally
/// sized device structs, a device base class that reads identity from the device's attributes and
/// capabilities and lazily caches its names, report value items that rescale raw readings into one
/// shared output range, and input events that hold report data in slots allocated from a native
/// source. A HidDeviceBase forwards updates to its driver when one is set, and disposes both the
/// driver and the device on explicit disposal. A HidValueItem fixes its range and center once in
/// its constructor and converts CurrentValue on every read of Value. A DeviceInputEvent has no
/// source until TryBind stores one, so BaseAddress returns IntPtr.Zero before that, and TryAttach
/// moves the event's slot from its current source into another.
/// </summary>
internal class DeviceBuffer : Rewired.Utils.Classes.Data.NativeBuffer {
    private int maxDevices;
    private int structSize;
    public int MaxDevices {
        get {
            return maxDevices;
        }
    }
    public int StructSize {
        get {
            return structSize;
        }
    }
    /// <summary>
    /// The base buffer is sized in bytes as structSize * maxDevices; for example, 64-byte structs
    /// for 8 devices give 512.
    /// </summary>
    public DeviceBuffer(int structSize, int maxDevices) : base(structSize * maxDevices) {
        this.structSize = structSize;
        this.maxDevices = maxDevices;
    }
}
internal abstract class HidDeviceBase : System.IDisposable, IInputDevice {
    /// <summary>
    /// The wrapped device; every pass-through property and every lazy name read dereferences it.
    /// </summary>
    protected HidDevice Device2;
    protected readonly int VendorIdentifier;
    protected readonly int ProductIdentifier;
    protected readonly System.Guid ProductGuidKey;
    protected readonly System.Guid HashGuid;
    protected readonly Rewired.Windows.RawInput.DeviceType RawDeviceType;
    protected readonly string SerialNumber;
    protected Rewired.HID.Drivers.HIDDeviceDriver Driver;
    protected Rewired.Controller.Extension Extension;
    private string productName;
    private string manufacturer;
    private string deviceName;
    /// <summary>
    /// These flags record that a read happened even when it returned null or empty, so the device
    /// is not queried again on every access.
    /// </summary>
    private bool manufacturerRead;
    private bool deviceNameResolved;
    private bool disposed;
    public abstract void UpdateFinished();
    public abstract void Acquire();
    public abstract void Unacquire();
    public abstract bool IsAttached();
    public HidDevice Device {
        get {
            return Device2;
        }
    }
    public string ProductName {
        get {
            // Emptiness is the cache test here; an empty read is replaced by "Unknown", which is
            // non-empty, so the device is read once per instance.
            if (!string.IsNullOrEmpty(productName)) {
                return productName;
            }
            productName = Device2.ReadProductName();
            if (string.IsNullOrEmpty(productName)) {
                productName = "Unknown";
            }
            return productName;
        }
    }
    public string Manufacturer {
        get {
            if (manufacturerRead) {
                return manufacturer;
            }
            manufacturer = Device2.ReadManufacturer();
            manufacturerRead = true;
            return manufacturer;
        }
    }
    public int VendorId {
        get {
            return VendorIdentifier;
        }
    }
    public int ProductId {
        get {
            return ProductIdentifier;
        }
    }
    public System.Guid ProductGuid {
        get {
            return ProductGuidKey;
        }
    }
    public System.Guid ContentGuid {
        get {
            return HashGuid;
        }
    }
    public Rewired.Windows.RawInput.DeviceType DeviceKind {
        get {
            return RawDeviceType;
        }
    }
    public bool IsAvailable {
        get {
            return Device2.IsAvailable;
        }
    }
    public string ProductPath {
        get {
            return Device2.ProductPath;
        }
    }
    public string DeviceName {
        get {
            if (deviceNameResolved) {
                return deviceName;
            }
            // The resolver gets the product name via ProductName, so this can trigger that read
            // too; a null result is cached like any other.
            deviceName = DeviceNameResolver.GetDeviceName(Device2, ProductGuidKey, ProductName, ProductPath);
            deviceNameResolved = true;
            return deviceName;
        }
    }
    public Rewired.HID.Drivers.HIDDeviceDriver DeviceDriver {
        get {
            return Driver;
        }
    }
    public Rewired.Controller.Extension ControllerExtension {
        get {
            return Extension;
        }
    }
    /// <summary>
    /// Subclasses may override; the base returns false only after Dispose(bool) has run.
    /// </summary>
    public virtual bool IsActive {
        get {
            return !disposed;
        }
    }
    public HidDeviceBase(HidDevice hidDevice) {
        Device2 = hidDevice;
        // The capability usage page and usage are narrowed to ushort before classification.
        RawDeviceType = GetDeviceType((ushort)hidDevice.Capabilities.UsagePage, (ushort)hidDevice.Capabilities.Usage);
        VendorIdentifier = hidDevice.Attributes.VendorId;
        ProductIdentifier = hidDevice.Attributes.ProductId;
        SerialNumber = hidDevice.ReadSerialNumber();
        // The product GUID depends only on vendor and product ids, so two units of one model share
        // it, while the content GUID hashes the device path and so differs between devices at
        // different paths.
        ProductGuidKey = Rewired.Utils.MiscTools.CreateHIDProductGuid(VendorIdentifier, ProductIdentifier);
        HashGuid = Rewired.Utils.MiscTools.CreateGuidHashSHA1(Device2.DevicePath);
    }
    public virtual void Update(Rewired.UpdateLoopType updateLoopType) {
        // With no driver set, Update does nothing.
        if (Driver != null) {
            Driver.Update(updateLoopType);
        }
    }
    public void Dispose() {
        Dispose(true);
        // Suppressing finalization after explicit disposal stops the finalizer from later running
        // Dispose(false).
        System.GC.SuppressFinalize(this);
    }
    ~HidDeviceBase() {
        Dispose(false);
    }
    /// <summary>
    /// Runs at most once because of the disposed flag. The driver and device are disposed only when
    /// disposing is true; from the finalizer only the flag is set, because other managed objects
    /// may already have been finalized.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
        if (disposed) {
            return;
        }
        if (disposing) {
            if (Driver != null) {
                Driver.Dispose();
            }
            if (Device2 != null) {
                Device2.Dispose();
            }
        }
        disposed = true;
    }
    /// <summary>
    /// Only usage page 1 is classified; for example page 1 usage 5 gives Gamepad, while page 2
    /// usage 5 gives Unknown.
    /// </summary>
    private static Rewired.Windows.RawInput.DeviceType GetDeviceType(ushort usagePage, ushort usage) {
        if (usagePage != 1) {
            return Rewired.Windows.RawInput.DeviceType.Unknown;
        }
        switch (usage) {
        case 4:
            return Rewired.Windows.RawInput.DeviceType.Joystick;
        case 5:
            return Rewired.Windows.RawInput.DeviceType.Gamepad;
        case 6:
            return Rewired.Windows.RawInput.DeviceType.Keyboard;
        case 2:
            return Rewired.Windows.RawInput.DeviceType.Mouse;
        case 8:
            return Rewired.Windows.RawInput.DeviceType.MultiAxisController;
        default:
            return Rewired.Windows.RawInput.DeviceType.Unknown;
        }
    }
}
/// <summary>
/// Locates one field of an input report by report id, usage page and usage, data index and bit
/// size; each subclass defines what Clear resets.
/// </summary>
internal abstract class HidReportItem {
    public readonly ushort UsagePage;
    public readonly ushort Usage;
    public readonly int DataIndex;
    public readonly int BitSize;
    public readonly byte ReportId;
    public abstract void Clear();
    public HidReportItem(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize) {
        ReportId = reportId;
        UsagePage = usagePage;
        Usage = usage;
        DataIndex = dataIndex;
        BitSize = bitSize;
    }
}
internal class HidValueItem : HidReportItem {
    public readonly bool IsSigned;
    /// <summary>
    /// Set by InitSignConversion; when enabled, raw readings above signThreshold get signOffset
    /// added, turning a BitSize-bit unsigned reading into a two's-complement value.
    /// </summary>
    private int signThreshold;
    private int signOffset;
    private bool signConversionEnabled;
    public readonly int LogicalMin;
    public readonly int LogicalMax;
    public readonly int CenterValue;
    public readonly int DeltaMin;
    public readonly int DeltaMax;
    public readonly int NeutralOutput;
    public readonly uint Units;
    public readonly uint UnitsExponent;
    public readonly int ReportIndex;
    /// <summary>
    /// Raw unsigned reading; Clear resets it to CenterValue, and Value converts it on each read.
    /// </summary>
    public uint CurrentValue;
    public virtual int Value {
        get {
            int raw = (int)CurrentValue;
            // Example for a signed 8-bit item: raw 255 is above threshold 127, so it becomes 255 -
            // 256 = -1.
            if (IsSigned && signConversionEnabled && raw > signThreshold) {
                raw += signOffset;
            }
            // The exact center returns NeutralOutput, because remapping would not give 0 for an
            // odd span; for 0..255 with center 127, remapping gives 127 * 131070 / 255 - 65535 =
            // -257.
            if (raw == CenterValue) {
                return NeutralOutput;
            }
            // The float result is cast to int, truncating toward zero; for 0..255, raw 255 gives
            // 65535 and raw 128 gives 257.
            return (int)Remap((float)raw, (float)LogicalMin, (float)LogicalMax, (float)DeltaMin, (float)DeltaMax);
        }
    }
    public HidValueItem(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton) : base(reportId, usagePage, usage, dataIndex, bitSize) {
        LogicalMin = logicalMin;
        LogicalMax = logicalMax;
        Units = units;
        UnitsExponent = unitsExp;
        ReportIndex = reportIndex;
        IsSigned = logicalMin < 0 || logicalMax < 0;
        // When the reported logical range is reversed or spans fewer than 3 values, the range is
        // rebuilt from the bit size. For example, 8 bits unsigned gives 0..255 with center 128,
        // and signed gives -128..127 with center 0.
        if (logicalMin > logicalMax || logicalMax - logicalMin < 2) {
            // Logical and physical ranges that both start at 0 and have negative maximums are
            // treated as unsigned; for example 0..-1 with an 8-bit field becomes 0..255 with
            // center 128.
            if (logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0) {
                IsSigned = false;
            }
            // Bit sizes of 1, or of 32 and above, skip the shift and fall back to a 16-bit range.
            if (bitSize > 1 && bitSize < 32) {
                int range = 1 << bitSize;
                if (IsSigned) {
                    CenterValue = 0;
                    LogicalMin = (range >> 1) * -1;
                    LogicalMax = (range >> 1) - 1;
                } else {
                    CenterValue = range >> 1;
                    LogicalMin = 0;
                    LogicalMax = range - 1;
                }
            } else if (IsSigned) {
                CenterValue = 0;
                LogicalMin = -32768;
                LogicalMax = 32767;
            } else {
                CenterValue = 32768;
                LogicalMin = 0;
                LogicalMax = 65535;
            }
        } else {
            // The center is the midpoint of the range and uses integer division. For example,
            // 0..255 gives 127.
            CenterValue = LogicalMin + (LogicalMax - LogicalMin) / 2;
        }
        // Every item outputs in -65535..65535 with 0 as neutral, whatever its logical range.
        NeutralOutput = 0;
        DeltaMin = -65535;
        DeltaMax = 65535;
        if (IsSigned) {
            // Uses the BitSize set by the base constructor; for BitSize 32 or more, conversion
            // stays disabled.
            InitSignConversion();
            // A signed axis rests at the sign-extended value 0, so a centered signed axis maps to
            // NeutralOutput.
            CenterValue = 0;
        }
        // An axis button reads upward from 0: with LogicalMin and DeltaMin both 0, raw
        // 0..LogicalMax maps to 0..65535 and rests at 0.
        if (isAxisButton) {
            LogicalMin = 0;
            CenterValue = 0;
            DeltaMin = 0;
        }
        // Clear runs last, so CurrentValue starts at the final CenterValue after every adjustment
        // above.
        Clear();
    }
    public override void Clear() {
        CurrentValue = (uint)CenterValue;
    }
    private static float Remap(float value, float inMin, float inMax, float outMin, float outMax) {
        float inRange = inMax - inMin;
        // Guards against dividing by a near-zero input span by returning the low end of the output
        // range.
        if (Rewired.Utils.MathTools.Approximately(inRange, 0f)) {
            return outMin;
        }
        float outRange = outMax - outMin;
        return (value - inMin) * outRange / inRange + outMin;
    }
    /// <summary>
    /// Example: BitSize 12 gives range 4096, threshold 2047 and offset -4096, so raw 4095 reads as
    /// -1 and raw 2048 as -2048.
    /// </summary>
    private void InitSignConversion() {
        if (BitSize > 0 && BitSize < 32) {
            int range = 1 << BitSize;
            int half = range >> 1;
            signThreshold = half - 1;
            signOffset = range * -1;
            signConversionEnabled = true;
        }
    }
}
internal abstract class InputEventBase {
    public uint EventId;
    public double Timestamp;
    /// <summary>
    /// One static counter is shared by events of every subclass.
    /// </summary>
    private static uint nextEventId;
    public void AssignEventId() {
        uint id;
        // Ids count up from 0; when the counter reaches uint.MaxValue, that value is not issued,
        // and the event gets 0 with the counter restarting at 0.
        if (nextEventId != uint.MaxValue) {
            id = nextEventId;
            nextEventId = id + 1u;
        } else {
            id = 0u;
            nextEventId = id;
        }
        EventId = id;
    }
    public override string ToString() {
        string text = "";
        text = text + "eventId: " + EventId + "\n";
        text = text + "timestamp: " + Timestamp + "\n";
        return text;
    }
    protected InputEventBase() {
    }
}
internal class DeviceInputEvent : InputEventBase {
    public int Index;
    public int Length;
    public System.IntPtr Handle;
    public int Size;
    /// <summary>
    /// A slot only has meaning with the source that allocated it; with no source, BaseAddress
    /// returns IntPtr.Zero.
    /// </summary>
    private NativeDeviceSource.NativeDeviceSlot slot;
    private NativeDeviceSource source;
    public System.IntPtr BaseAddress {
        get {
            if (source == null) {
                return System.IntPtr.Zero;
            }
            return source.GetSlotAddress(slot);
        }
    }
    public DeviceInputEvent() {
    }
    /// <summary>
    /// The record's fields are copied first, even when binding then fails; an event id is assigned
    /// only on success.
    /// </summary>
    public bool TryBind(ref NativeDeviceRecord record, NativeDeviceSource deviceSource) {
        Index = record.Index;
        Length = record.Length;
        Handle = record.Handle;
        Size = record.Size;
        int size = record.Size;
        // The size check runs before the source is stored, so an oversized record leaves the
        // previous source and slot in place.
        if (size > deviceSource.MaxSlotSize) {
            return false;
        }
        source = deviceSource;
        if (!deviceSource.TryAllocate(record.Data, size, out slot)) {
            return false;
        }
        AssignEventId();
        return true;
    }
    /// <summary>
    /// Reads the current slot's address from the previous source and allocates a slot of the same
    /// size in deviceSource from it; slot.Size is read before the out argument replaces slot. On
    /// any failure, including a null source on either side, the event ends with no source and a
    /// default slot. The event id stays unchanged.
    /// </summary>
    public bool TryAttach(NativeDeviceSource deviceSource) {
        if (deviceSource != null && source != null) {
            NativeDeviceSource previous = source;
            source = deviceSource;
            System.IntPtr address;
            if (previous.TryGetSlotAddress(slot, out address) && deviceSource.TryAllocate(address, slot.Size, out slot)) {
                return true;
            }
        }
        source = null;
        slot = default(NativeDeviceSource.NativeDeviceSlot);
        return false;
    }
    public void Detach() {
        // Nothing is read from the old source here; the event only drops its reference and slot.
        source = null;
        slot = NativeDeviceSource.NativeDeviceSlot.Empty;
    }
}
