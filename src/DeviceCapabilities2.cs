using System;
using System.Runtime.InteropServices;

/// <summary>
/// A HID device opened through its file path (found by the SetupAPI scan in CapabilityCatalog),
/// and the static HID queries on a device handle that every HID device class uses: caps,
/// attributes, value and button caps, strings, open and close.
/// </summary>
internal class DeviceCapabilities2 : Device
{
    public const int MaxStringLength = 255;

    private const uint GenericRead = 0x80000000u;
    private const uint GenericWrite = 0x40000000u;
    private const uint OpenExisting = 3u;
    private const uint FileFlagOverlapped = 0x40000000u;

    private IntPtr handle;
    private readonly string devicePath;
    private readonly string instanceId;
    private readonly string description;
    private readonly int hubId;
    private readonly int portId;
    private readonly bool isBluetooth;
    private readonly string bluetoothName;
    private readonly HidCaps caps;
    private readonly HidAttributes attributes;
    private readonly HidReportItem[] valueCaps;
    private readonly HidButtonCaps[] buttonCaps;

    /// <summary>
    /// Opens the device without read or write access for the queries, and closes it again.
    /// </summary>
    public DeviceCapabilities2(string devicePath, string instanceId, string description, string manufacturer, int hubId, int portId, bool isBluetoothDevice, string bluetoothDeviceName)
    {
        this.devicePath = devicePath;
        this.instanceId = instanceId;
        this.description = Rewired.Utils.StringTools.SanitizeDeviceString(description);
        this.hubId = hubId;
        this.portId = portId;
        this.isBluetooth = isBluetoothDevice;
        this.bluetoothName = Rewired.Utils.StringTools.SanitizeDeviceString(bluetoothDeviceName);
        IntPtr queryHandle = OpenHandle(devicePath, 0u);
        if (queryHandle.ToInt64() == -1) throw new Exception("Error opening HID device \"" + devicePath + "\".");
        try
        {
            this.caps = GetCaps(queryHandle);
            this.attributes = GetAttributes(queryHandle);
            this.valueCaps = GetValueCaps(queryHandle, 0, this.caps.NumberInputValueCaps);
            this.buttonCaps = GetButtonCaps(queryHandle, 0, this.caps.NumberInputButtonCaps);
        }
        finally
        {
            CloseHandle(queryHandle);
        }
    }

    public IntPtr Handle { get { return this.handle; } }
    public bool IsOpen { get; private set; }
    /// <summary>
    /// True while the device answers an attribute query (through its open handle, or a handle opened
    /// for the query).
    /// </summary>
    public bool IsConnected
    {
        get
        {
            HidAttributes queried = new HidAttributes();
            queried.Size = Marshal.SizeOf(typeof(HidAttributes));
            return this.WithHandle(h => HidCapsSource.GetAttributes(h, ref queried));
        }
    }
    public HidCaps Caps { get { return this.caps; } }
    public HidAttributes Attributes { get { return this.attributes; } }
    public string DevicePath { get { return this.devicePath; } }
    public string Description { get { return this.description; } }
    public HidReportItem[] ValueCaps { get { return this.valueCaps; } }
    public HidButtonCaps[] ButtonCaps { get { return this.buttonCaps; } }
    public string InstanceId { get { return this.instanceId; } }
    public int HubId { get { return this.hubId; } }
    public int PortId { get { return this.portId; } }
    public bool IsBluetooth { get { return this.isBluetooth; } }
    public string BluetoothName { get { return this.bluetoothName; } }
    public bool IsXInputDevice { get { return false; } }

    public void OpenDevice()
    {
        this.OpenDevice(Toggle.Off, Toggle.Off, DeviceShareMode.ReadWrite);
    }

    public void OpenDevice(Toggle readMode, Toggle writeMode, DeviceShareMode shareMode)
    {
        if (this.IsOpen) return;
        this.handle = OpenHandle(this.devicePath, readMode, GenericRead | GenericWrite, shareMode);
        this.IsOpen = this.handle.ToInt64() != -1;
    }

    public void CloseDevice()
    {
        if (!this.IsOpen) return;
        CloseHandle(this.handle);
        this.IsOpen = false;
        this.handle = IntPtr.Zero;
    }

    public bool ReadFeatureData(out byte[] data, byte reportId = 0)
    {
        data = new byte[this.caps.FeatureReportByteLength];
        if (data.Length == 0) return false;
        data[0] = reportId;
        byte[] buffer = data;
        return this.WithHandle(h => HidCapsSource.GetFeature(h, buffer, buffer.Length));
    }

    public string ReadProductName()
    {
        byte[] data;
        return this.ReadString(HidCapsSource.GetProductString, out data) ? Rewired.Utils.StringTools.SanitizeDeviceString(Rewired.Utils.StringTools.GetNullTerminatedUnicodeString(data)) : string.Empty;
    }

    public string ReadManufacturer()
    {
        byte[] data;
        return this.ReadManufacturer(out data) ? Rewired.Utils.StringTools.SanitizeDeviceString(Rewired.Utils.StringTools.GetNullTerminatedUnicodeString(data)) : string.Empty;
    }

    public bool ReadManufacturer(out byte[] data)
    {
        return this.ReadString(HidCapsSource.GetManufacturerString, out data);
    }

    public string ReadSerialNumber()
    {
        byte[] data;
        return this.ReadSerialNumber(out data) ? Rewired.Utils.StringTools.SanitizeDeviceString(Rewired.Utils.StringTools.GetNullTerminatedUnicodeString(data)) : string.Empty;
    }

    public bool ReadSerialNumber(out byte[] data)
    {
        return this.ReadString(HidCapsSource.GetSerialNumberString, out data);
    }

    public bool Write(byte[] data)
    {
        if (data == null || data.Length == 0) return false;
        return this.WithHandle(h => HidCapsSource.SetOutputReport(h, data, data.Length));
    }

    /// <summary>
    /// Sends the report as one output report of the device's output report length; a report that
    /// is longer than the device's output report is refused.
    /// </summary>
    public bool WriteOutputReportRaw(Rewired.HID.OutputReport report)
    {
        if (report == null || report.data == null || this.caps.OutputReportByteLength == 0) return false;
        if (report.data.Length > this.caps.OutputReportByteLength) return false;
        byte[] buffer = new byte[this.caps.OutputReportByteLength];
        Array.Copy(report.data, buffer, report.data.Length);
        return this.Write(buffer);
    }

    public void Dispose()
    {
        this.CloseDevice();
    }

    private bool WithHandle(Func<IntPtr, bool> query)
    {
        if (this.IsOpen) return query(this.handle);
        IntPtr h = OpenHandle(this.devicePath, 0u);
        if (h.ToInt64() == -1) return false;
        try
        {
            return query(h);
        }
        finally
        {
            CloseHandle(h);
        }
    }

    private bool ReadString(Func<IntPtr, IntPtr, int, bool> read, out byte[] data)
    {
        byte[] buffer = new byte[MaxStringLength];
        GCHandle pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            bool success = this.WithHandle(h => read(h, pinned.AddrOfPinnedObject(), buffer.Length));
            data = buffer;
            return success;
        }
        finally
        {
            pinned.Free();
        }
    }

    // STATIC HID QUERIES

    public static IntPtr OpenHandle(string devicePath, uint desiredAccess)
    {
        return OpenHandle(devicePath, Toggle.Off, desiredAccess, DeviceShareMode.ReadWrite);
    }

    /// <summary>
    /// readMode On opens the file for overlapped reads. Returns -1 when the open fails.
    /// </summary>
    public static IntPtr OpenHandle(string devicePath, Toggle readMode, uint desiredAccess, DeviceShareMode shareMode)
    {
        return HidCapsSource.CreateFile(devicePath, desiredAccess, (uint)shareMode, IntPtr.Zero, OpenExisting, readMode == Toggle.On ? FileFlagOverlapped : 0u, IntPtr.Zero);
    }

    public static void CloseHandle(IntPtr handle)
    {
        HidCapsSource.CloseHandle(handle);
    }

    public static HidCaps GetCaps(IntPtr deviceHandle)
    {
        IntPtr preparsedData = IntPtr.Zero;
        if (!HidCapsSource.GetPreparsedData(deviceHandle, ref preparsedData)) throw new Exception("Could not get the HID preparsed data.");
        try
        {
            HidCaps caps;
            int status = HidCapsSource.GetCaps(preparsedData, out caps);
            if (status != HidCapsSource.HidpStatusSuccess) throw new Exception("Could not get the HID caps. Status: 0x" + status.ToString("x"));
            return caps;
        }
        finally
        {
            HidCapsSource.FreePreparsedData(preparsedData);
        }
    }

    public static HidAttributes GetAttributes(IntPtr deviceHandle)
    {
        HidAttributes attributes = new HidAttributes();
        attributes.Size = Marshal.SizeOf(typeof(HidAttributes));
        if (!HidCapsSource.GetAttributes(deviceHandle, ref attributes)) throw new Exception("Could not get the HID attributes.");
        return attributes;
    }

    public static HidReportItem[] GetValueCaps(IntPtr deviceHandle, int reportType, ushort count)
    {
        if (count == 0) return new HidReportItem[0];
        IntPtr preparsedData = IntPtr.Zero;
        if (!HidCapsSource.GetPreparsedData(deviceHandle, ref preparsedData)) throw new Exception("Could not get the HID preparsed data.");
        try
        {
            HidCapsSource.ValueCaps[] caps = new HidCapsSource.ValueCaps[count];
            ushort length = count;
            int status = HidCapsSource.GetValueCaps(reportType, caps, ref length, preparsedData);
            if (status != HidCapsSource.HidpStatusSuccess) throw new Exception("Could not get the HID value caps. Status: 0x" + status.ToString("x"));
            HidReportItem[] items = new HidReportItem[length];
            for (int i = 0; i < length; i++) items[i] = new HidReportItem(caps[i]);
            return items;
        }
        finally
        {
            HidCapsSource.FreePreparsedData(preparsedData);
        }
    }

    public static HidButtonCaps[] GetButtonCaps(IntPtr deviceHandle, int reportType, ushort count)
    {
        if (count == 0) return new HidButtonCaps[0];
        IntPtr preparsedData = IntPtr.Zero;
        if (!HidCapsSource.GetPreparsedData(deviceHandle, ref preparsedData)) throw new Exception("Could not get the HID preparsed data.");
        try
        {
            HidButtonCaps[] caps = new HidButtonCaps[count];
            ushort length = count;
            int status = HidCapsSource.GetButtonCaps(reportType, caps, ref length, preparsedData);
            if (status != HidCapsSource.HidpStatusSuccess) throw new Exception("Could not get the HID button caps. Status: 0x" + status.ToString("x"));
            if (length < count) Array.Resize(ref caps, length);
            return caps;
        }
        finally
        {
            HidCapsSource.FreePreparsedData(preparsedData);
        }
    }

    public static bool GetSerialNumber(IntPtr deviceHandle, out byte[] data)
    {
        data = new byte[MaxStringLength];
        GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            return HidCapsSource.GetSerialNumberString(deviceHandle, pinned.AddrOfPinnedObject(), data.Length);
        }
        finally
        {
            pinned.Free();
        }
    }

    /// <summary>
    /// The serial number string, empty when the device has none.
    /// </summary>
    public static string GetSerialNumber(IntPtr deviceHandle)
    {
        byte[] data;
        return GetSerialNumber(deviceHandle, out data) ? Rewired.Utils.StringTools.GetNullTerminatedUnicodeString(data) : string.Empty;
    }
}
