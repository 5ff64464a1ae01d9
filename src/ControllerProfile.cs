/*
 * Wraps one HID device path. The constructor opens a temporary handle, reads the device's
 * attributes, capabilities and input value and button caps once, closes the handle, and keeps the
 * results in read-only fields. Callers open a long-lived handle with OpenDevice, which fills
 * Handle and IsOpen, and release it with CloseDevice or Dispose. Serial number reads and output
 * report writes use the open handle if there is one, and otherwise open and close their own handle
 * for that one call. DeviceEvents notifications reach OnDeviceRemoved and OnDeviceInserted, which
 * close an open device on removal and reopen it on the next insertion with the stored access and
 * share settings.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

internal partial class ControllerProfile : IDisposable, IHidDeviceInfo
{
    // variables

    private readonly DeviceEvents deviceEvents;

    /// <summary>
    /// Invoked at the end of OnDeviceInserted, after any reopen has been attempted; skipped while
    /// null.
    /// </summary>
    private NotifyCallback deviceInserted;

    /// <summary>
    /// Invoked at the end of OnDeviceRemoved, after an open device has been closed; skipped while
    /// null.
    /// </summary>
    private ResetCallback deviceRemoved;

    private readonly string description;

    private readonly string devicePath;

    /// <summary>
    /// Derived from devicePath by PathUtility in the constructor.
    /// </summary>
    private readonly string fileName;

    private readonly string instanceId;

    private readonly HidAttributes attributes;
    private readonly string manufacturer;

    /// <summary>
    /// A negative value here or in portId makes HasLocation false.
    /// </summary>
    private readonly int hubId;

    private readonly int portId;
    private readonly bool isBluetoothDevice;
    private readonly string bluetoothDeviceName;
    /// <summary>
    /// Its NumberInputValueCaps and NumberInputButtonCaps counts set the sizes of valueCaps and
    /// buttonCaps.
    /// </summary>
    private readonly HidCapabilities capabilities;

    private readonly HidValueCaps[] valueCaps;

    private readonly HidButtonCaps[] buttonCaps;
    /// <summary>
    /// Stored by OpenDevice so OnDeviceInserted can reopen with the same settings; it is also the
    /// value OpenHandle checks to add its extra CreateFile flag.
    /// </summary>
    private ToggleState readAccess = ToggleState.Off;

    /// <summary>
    /// Stored by OpenDevice and read only by WriteOutputReportInternal: On selects the
    /// event-and-wait write path, anything else the direct path.
    /// </summary>
    private ToggleState writeAccess = ToggleState.Off;

    /// <summary>
    /// Stored by OpenDevice and passed again when OnDeviceInserted reopens the device.
    /// </summary>
    private FileShareFlags shareMode = FileShareFlags.Read | FileShareFlags.Write;

    /// <summary>
    /// Set only when a removal closes an open device and cleared once the reopen is attempted, so a
    /// device the caller closed itself is not reopened on insertion.
    /// </summary>
    private bool reopenOnInsert;

    private bool isMonitoring;

    private bool disposed;

    /// <summary>
    /// Written only by OpenDevice and not reset by CloseDevice, so IsOpen rather than this field
    /// tells whether it is usable.
    /// </summary>
    private IntPtr deviceHandle;

    private bool isOpen;

    // methods

    [Rewired.CustomObfuscation(rename=false)]
    internal ControllerProfile(string devicePath, string instanceId, string description, string manufacturer, int hubId, int portId, bool isBluetoothDevice, string bluetoothDeviceName)
    {
        // DeviceEvents is given this instance, and its Inserted and Removed events drive the
        // reopen logic in OnDeviceInserted and OnDeviceRemoved.
        this.deviceEvents = new DeviceEvents(this);
        this.deviceEvents.Inserted += OnDeviceInserted;
        this.deviceEvents.Removed += OnDeviceRemoved;

        this.devicePath = devicePath;
        this.fileName = PathUtility.GetFileName(devicePath);
        this.instanceId = instanceId;
        this.description = Rewired.Utils.StringTools.SanitizeDeviceString(description);
        this.manufacturer = Rewired.Utils.StringTools.SanitizeDeviceString(manufacturer);
        this.hubId = hubId;
        this.portId = portId;
        this.isBluetoothDevice = isBluetoothDevice;
        this.bluetoothDeviceName = Rewired.Utils.StringTools.SanitizeDeviceString(bluetoothDeviceName);

        // tempHandle is non-zero only while the query handle is open, so the finally block closes
        // it only when an exception interrupted the queries.
        IntPtr tempHandle = IntPtr.Zero;
        try
        {
            tempHandle = ControllerProfile.OpenHandle(this.devicePath, 0);

            this.attributes = ControllerProfile.GetAttributes(tempHandle);

            this.capabilities = ControllerProfile.GetCapabilities(tempHandle);

            // Both caps queries pass report type 0 and take their counts from the capabilities, so
            // GetCapabilities must run before them.
            this.valueCaps = ControllerProfile.GetValueCaps(tempHandle, 0, this.capabilities.NumberInputValueCaps);

            this.buttonCaps = ControllerProfile.GetButtonCaps(tempHandle, 0, this.capabilities.NumberInputButtonCaps);

            // The handle is closed and then zeroed so the finally block does not close it a second
            // time.
            ControllerProfile.CloseHandle(tempHandle);

            tempHandle = IntPtr.Zero;
        }
        catch (Exception ex)
        {
            // The handle value in the message is zero when OpenHandle itself threw.
            string message = string.Format("Error querying HID device \"{0}\" at location {1}.\nException Message: {2}\nStack Trace: {3}", devicePath, tempHandle.ToString(), ex.Message, ex.StackTrace);
            throw new Exception(message, ex);
        }
        finally
        {
            // Errors while closing are swallowed so they do not replace the exception thrown from
            // the catch block.
            if (tempHandle != IntPtr.Zero)
            {
                try { ControllerProfile.CloseHandle(tempHandle); }
                catch { }
            }
        }
    }

    public IntPtr Handle
    {
        get
        {
            return this.deviceHandle;
        }
        private set
        {
            this.deviceHandle = value;
        }
    }

    public bool IsOpen
    {
        get
        {
            return this.isOpen;
        }
        private set
        {
            this.isOpen = value;
        }
    }

    /// <summary>
    /// Queries NativeJoystickApi each time it is read; WriteOutputReport checks it before it tries
    /// to open the device.
    /// </summary>
    public bool IsPresent
    {
        get
        {
            return NativeJoystickApi.IsPresent(this.devicePath);
        }
    }

    public HidCapabilities Capabilities
    {
        get
        {
            return this.capabilities;
        }
    }

    public HidValueCaps[] ValueCaps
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

    public string InstanceId
    {
        get
        {
            return this.instanceId;
        }
    }

    public string ManufacturerName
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
            return portId;
        }
    }

    public bool IsBluetoothDevice
    {
        get
        {
            return this.isBluetoothDevice;
        }
    }

    public string BluetoothDeviceName
    {
        get
        {
            return this.bluetoothDeviceName;
        }
    }

    public bool HasLocation
    {
        get
        {
            return PortId >= 0 && HubId >= 0;
        }
    }

    /// <summary>
    /// Only a change from false to true starts DeviceEvents monitoring, so setting true twice
    /// starts it once; setting false only clears the flag.
    /// </summary>
    public bool IsMonitoring
    {
        get
        {
            return this.isMonitoring;
        }
        set
        {
            if (value && !this.isMonitoring)
            {
                this.deviceEvents.StartMonitoring();
            }
            this.isMonitoring = value;
        }
    }

    public override string ToString()
    {
        return string.Format("VendorID={0}, ProductID={1}, Version={2}, DevicePath={3}", new object[] {
            attributes.VendorId,
            attributes.ProductId,
            attributes.VersionNumber,
            devicePath
        });
    }

    /// <summary>
    /// Opens the HID device with the default options.
    /// </summary>
    public void OpenDevice()
    {
        // Uses the same values the access and share fields start with.
        OpenDevice(
            ToggleState.Off,
            ToggleState.Off,
            FileShareFlags.Read | FileShareFlags.Write
        );
    }

    /// <summary>
    /// Opens the HID device with the specified options.
    /// </summary>
    public void OpenDevice(ToggleState readAccess, ToggleState writeAccess, FileShareFlags overlapped)
    {
        // Returns early while open, so a second call with different options keeps the settings of
        // the first.
        if (IsOpen) return;

        // The options are stored before the open attempt, so a later reinsertion reuses them even
        // if this attempt fails.
        this.readAccess = readAccess;
        this.writeAccess = writeAccess;
        this.shareMode = overlapped;
        
        try {
            // Only readAccess reaches OpenHandle, where On adds the 1 << 30 flag; writeAccess
            // affects only WriteOutputReportInternal.
            this.Handle = OpenHandle(this.devicePath, readAccess, 0xC0000000u, overlapped);
        }
        catch (Exception ex) {
            this.IsOpen = false;
            throw new Exception("Error opening HID device.", ex);
        }

        // CreateFile reports failure by returning -1 rather than by throwing, so IsOpen is derived
        // from the returned value, and Handle keeps -1 after a failed open.
        this.IsOpen = (this.Handle.ToInt32() != -1);
    }

    /// <summary>
    /// Closes the HID device and existing device streams.
    /// </summary>
    public void CloseDevice()
    {
        if (!this.IsOpen) return;

        ControllerProfile.CloseHandle(this.Handle);
        this.IsOpen = false;
    }

    /// <summary>
    /// Reads this device's product name string if it exists.
    /// </summary>
    public string ReadProductName()
    {
        try {
            byte[] array;
            // A false result from the array overload, like any exception, yields an empty string.
            if (!ReadProductName(out array)) return string.Empty;
            return Rewired.Utils.StringTools.SanitizeDeviceString(Rewired.Utils.StringTools.GetNullTerminatedUnicodeString(array));
        } catch (Exception) {
            return string.Empty;
        }
    }

    /// <summary>
    /// Reads this device's serial number string if it exists.
    /// </summary>
    public string ReadSerialNumber()
    {
        byte[] array;
        // The bool result is ignored, so the buffer is decoded and sanitized even when the read
        // failed.
        ReadSerialNumber(out array);
        return Rewired.Utils.StringTools.SanitizeDeviceString(Rewired.Utils.StringTools.GetNullTerminatedUnicodeString(array));
    }

    /// <summary>
    /// Reads this device's serial number string if it exists.
    /// </summary>
    public bool ReadSerialNumber(out byte[] data)
    {
        // The handle is borrowed when the device is open and owned otherwise; the finally block
        // closes it only when it differs from Handle.
        IntPtr handle = IntPtr.Zero;
        bool success = false;
        try
        {
            // If device is not open already, open it ourselves
            if (IsOpen)
            {
                handle = Handle;
            }
            else
            {
                handle = OpenHandle(devicePath, 0);
            }

            // Read the serial number string
            success = ReadSerialNumber(handle, out data);
        }
        catch (Exception ex)
        {
            throw new Exception(string.Format("Error accessing HID device '{0}'.", devicePath), ex);
        }
        finally
        {
            if (handle != IntPtr.Zero && handle != Handle)
            {
                ControllerProfile.CloseHandle(handle);
            }
        }
        return success;
    }

    public static bool ReadSerialNumber(IntPtr handle, out byte[] data)
    {
        // A 255-byte buffer is pinned so the native call can write the string directly into
        // managed memory, and its byte length is passed as the buffer size.
        data = new byte[255];
        string h = string.Empty;
        bool flag = false;
        GCHandle gchandle = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            flag = NativeMethods.HidD_GetSerialNumberString(handle, gchandle.AddrOfPinnedObject(), data.Length);
            GC.KeepAlive(gchandle);
            if (flag)
            {
                string a = Rewired.Utils.StringTools.GetNullTerminatedUnicodeString(data);
                h = Rewired.Utils.StringTools.SanitizeDeviceString(a);
            }
        }
        catch (Exception ex)
        {
            throw new Exception(string.Format("Error accessing HID device at handle '{0}'.", handle), ex);
        }
        finally
        {
            // The pin is released on every path, including when the native call throws.
            gchandle.Free();
        }
        return flag;
    }

    public static string ReadSerialNumber(IntPtr handle)
    {
        byte[] data;
        ControllerProfile.ReadSerialNumber(handle, out data);
        return Rewired.Utils.StringTools.SanitizeDeviceString(Rewired.Utils.StringTools.GetNullTerminatedUnicodeString(data));
    }

    /// <summary>
    /// Writes an output report to the device, opening it temporarily if it is not open. Assumes the buffer size is correct.
    /// </summary>
    public bool WriteOutputReport(IntPtr buffer, int reportBufferLength, int timeout, Rewired.HID.OutputReportOptions options)
    {
        // An absent device returns false at once, without any attempt to open it.
        if (!this.IsPresent) return false;
        // The finally block closes the device only when this call opened it, so a device that was
        // already open stays open.
        bool success = false; // If the device was not open, this will be true
        try
        {
            // Attempt to open the device if it isn't already
            if (!IsOpen)
            {
                OpenDevice();
                if (IsOpen) success = true;
            }
            // A failed open returns false; exceptions from opening or writing are swallowed and
            // also end in false.
            if (!IsOpen) return false;
            return this.WriteOutputReportInternal(buffer, reportBufferLength, timeout, options);
        }
        catch { } // ignore errors
        finally
        {
            if (success)
            {
                try
                {
                    CloseDevice();
                }
                catch { } // ignore errors
            }
        }
        return false;
    }

    /// <summary>
    /// Writes an output report to the device.
    /// </summary>
    public bool WriteOutputReport(Rewired.HID.OutputReport report)
    {
        // A timeout of 0 makes WriteOutputReportInternal use its 65535 default on the write-access
        // path.
        return WriteOutputReport(report.buffer, report.reportLength, 0, report.options);
    }

    public static HidAttributes GetAttributes(IntPtr handle)
    {
        NativeMethods.HidAttributesStruct _attributes = new NativeMethods.HidAttributesStruct();
        // Size must hold the marshalled struct size before the native call; the call's return is
        // not checked, so a failure yields attributes built from the zeroed struct.
        _attributes.Size = Marshal.SizeOf(_attributes);
        NativeMethods.HidD_GetAttributes(handle, ref _attributes);
        return new HidAttributes(_attributes);
    }

    public static HidCapabilities GetCapabilities(IntPtr handle)
    {
        NativeMethods.HidCapsStruct _capabilities = new NativeMethods.HidCapsStruct();
        IntPtr ptr = IntPtr.Zero;
        try
        {
            // If preparsed data cannot be obtained, or parsing throws, the zeroed struct is
            // wrapped and returned; any obtained data is freed in the finally.
            if (NativeMethods.HidD_GetPreparsedData(handle, ref ptr))
            {
                NativeMethods.HidP_GetCaps(ptr, ref _capabilities);
            }
        }
        catch { /* ignore exceptions */ }
        finally
        {
            try
            {
                if (ptr != IntPtr.Zero)
                {
                    NativeMethods.HidD_FreePreparsedData(ptr);
                }
            }
            catch { /* ignore exceptions */ }
        }
        return new HidCapabilities(_capabilities);
    }

    public static HidValueCaps[] GetValueCaps(IntPtr handle, short reportType, short count)
    {
        // The result always has count slots, and a count of zero returns the empty array without
        // calling into the driver.
        HidValueCaps[] array = new HidValueCaps[(int)count];
        if (count <= 0) return array;
        // low carries the capacity in and receives the number of caps written, so only that many
        // entries are copied, and later slots keep their default value.
        short low = count;
        IntPtr tempPtr = IntPtr.Zero;
        try
        {
            if (NativeMethods.HidD_GetPreparsedData(handle, ref tempPtr))
            {
                // For a count of 3, 216 bytes are allocated, and entries are read at offsets 0, 72
                // and 144.
                int allocLen = 72 * (int)count; // sizeof(NativeMethods.HidValueCapsStruct) == 72
                IntPtr tempPtr2 = IntPtr.Zero;
                try
                {
                    // Allocate structure data
                    tempPtr2 = Marshal.AllocHGlobal(allocLen);
                    IntPtr offsetPtr = tempPtr2;
                    // The buffer is zeroed first, so unwritten bytes read as zero.
                    NativeMethods.ZeroMemory(tempPtr2, allocLen);
                    NativeMethods.HidP_GetValueCaps(reportType, tempPtr2, ref low, tempPtr);
                    if (low > 0)
                    {
                        var buttonCaps = new NativeMethods.HidValueCapsStruct[low];
                        for (int i = 0; i < low; ++i)
                        {
                            buttonCaps[i] = (NativeMethods.HidValueCapsStruct)Marshal.PtrToStructure(offsetPtr, typeof(NativeMethods.HidValueCapsStruct));
                            offsetPtr = Rewired.Utils.NativeTools.OffsetIntPtr(offsetPtr, 72);
                            array[i] = new HidValueCaps(buttonCaps[i]);
                        }
                    }
                }
                catch
                {
                    // Rethrowing lets the inner finally free the buffer; the outer catch then
                    // swallows the error and the partly filled array is returned.
                    throw;
                }
                finally
                {
                    if (tempPtr2 != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(tempPtr2);
                    }
                }
            }
        }
        catch { /* ignore exceptions */ }
        finally
        {
            try
            {
                if (tempPtr != IntPtr.Zero)
                {
                    // Preparsed data is freed on every path once obtained, and errors from freeing
                    // are ignored.
                    NativeMethods.HidD_FreePreparsedData(tempPtr);
                }
            }
            catch { /* ignore exceptions */ }
        }
        return array;
    }

    public static HidButtonCaps[] GetButtonCaps(IntPtr handle, short reportType, short count)
    {
        // Mirrors GetValueCaps with the button-caps call; the count, the 72-byte stride and the
        // error handling are the same.
        HidButtonCaps[] array = new HidButtonCaps[(int)count];
        if (count <= 0) return array;
        short low = count;
        IntPtr tempPtr = IntPtr.Zero;
        try
        {
            if (NativeMethods.HidD_GetPreparsedData(handle, ref tempPtr))
            {
                int allocLen = 72 * (int)count; // sizeof(NativeMethods.HidButtonCapsStruct) == 72
                IntPtr tempPtr2 = IntPtr.Zero;
                try
                {
                    // Allocate structure data
                    tempPtr2 = Marshal.AllocHGlobal(allocLen);
                    IntPtr offsetPtr = tempPtr2;
                    NativeMethods.ZeroMemory(tempPtr2, allocLen);
                    // As with value caps, low returns the number of button caps written, which
                    // bounds the copy loop.
                    NativeMethods.HidP_GetButtonCaps(reportType, tempPtr2, ref low, tempPtr);
                    if (low > 0)
                    {
                        var valueCaps = new NativeMethods.HidButtonCapsStruct[low];
                        for (int i = 0; i < low; ++i)
                        {
                            valueCaps[i] = (NativeMethods.HidButtonCapsStruct)Marshal.PtrToStructure(offsetPtr, typeof(NativeMethods.HidButtonCapsStruct));
                            offsetPtr = Rewired.Utils.NativeTools.OffsetIntPtr(offsetPtr, 72);
                            array[i] = new HidButtonCaps(valueCaps[i]);
                        }
                    }
                }
                catch
                {
                    // The buffer is freed before the outer catch swallows the error and the partly
                    // filled array is returned.
                    throw;
                }
                finally
                {
                    if (tempPtr2 != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(tempPtr2);
                    }
                }
            }
        }
        catch { /* ignore exceptions */ }
        finally
        {
            try
            {
                if (tempPtr != IntPtr.Zero)
                {
                    NativeMethods.HidD_FreePreparsedData(tempPtr);
                }
            }
            catch { /* ignore exceptions */ }
        }
        return array;
    }

    private bool WriteOutputReportInternal(IntPtr buffer, int length, int microsecondTimeout, Rewired.HID.OutputReportOptions options)
    {
        // A null buffer or a non-positive length returns false before any native call.
        if (buffer == IntPtr.Zero || length <= 0) return false;

        if (this.writeAccess == ToggleState.On)
        {
            uint writeBytes = 0;
            NativeMethods.SecurityAttributes result;
            result = default(NativeMethods.SecurityAttributes);
            NativeOverlapped overlapped = new NativeOverlapped();
            // A non-positive timeout is replaced by 65535 before it reaches WaitForSingleObject.
            int timeout = (microsecondTimeout <= 0) ? 65535 : microsecondTimeout;
            result.lpSecurityDescriptor = IntPtr.Zero;
            result.bInheritHandle = true;
            result.nLength = Marshal.SizeOf(result);
            overlapped.OffsetLow = 0;
            overlapped.OffsetHigh = 0;
            // The event belongs to the overlapped write, and every return path below closes it.
            overlapped.EventHandle = NativeMethods.CreateEvent(ref result, Convert.ToInt32(false), Convert.ToInt32(true), "");
            try
            {
                // When the options, with their flag bits masked off by REMOVE_FLAGS_MASK, equal
                // Write, the report goes through HidD_SetOutputReport and the event is never
                // waited on.
                if ((options & Rewired.HID.OutputReportOptions.REMOVE_FLAGS_MASK) == Rewired.HID.OutputReportOptions.Write) // force control transfer
                {
                    bool sent = NativeMethods.HidD_SetOutputReport(this.Handle, buffer, length);
                    NativeMethods.CloseHandle(overlapped.EventHandle);
                    return sent;
                }
                else
                {
                    // The return value of WriteFile is not checked here; the wait on the event
                    // decides the result.
                    NativeMethods.WriteFile(this.Handle, buffer, (uint)length, out writeBytes, ref overlapped);
                }
            }
            catch { NativeMethods.CloseHandle(overlapped.EventHandle); return false; }

            // A result of 0 means the event was signalled and counts as success; any other value
            // first cancels the pending write.
            uint writeResult = NativeMethods.WaitForSingleObject(overlapped.EventHandle, timeout);
            if (writeResult != 0)
            {
                // Unfinished I/O is cancelled and given time to complete before the overlapped
                // structure goes out of scope.
                ControllerProfile.CancelIo(this.Handle);
                NativeMethods.WaitForSingleObject(overlapped.EventHandle, timeout);
            }
            // The event is closed before the switch, so every case below returns with it released.
            NativeMethods.CloseHandle(overlapped.EventHandle);
            switch (writeResult)
            {
                case 0: return true; // write successful
                case (uint)System.Threading.WaitHandle.WaitTimeout: return false; // event has been reset
                case 4294967295u: return false; // Failure: Overlapped I/O event is not in a signaled state.
                default: /* failure or timeout */ break;
            }

            return false;
        }

        // Without write access On, the same choice is made, but WriteFile gets a fresh overlapped
        // struct with no event and its own return value is the result; exceptions become false.
        try
        {
            // force control transfer
            if ((options & Rewired.HID.OutputReportOptions.REMOVE_FLAGS_MASK) == Rewired.HID.OutputReportOptions.Write)
            {
                return NativeMethods.HidD_SetOutputReport(this.Handle, buffer, length);
            }
            else
            {
                uint num;
                NativeOverlapped nativeOverlapped = new NativeOverlapped();
                return NativeMethods.WriteFile(this.Handle, buffer, (uint)length, out num, ref nativeOverlapped);
            }
        }
        catch { /* ignore */ }
        return false;
    }

    /// <summary>
    /// Fixes ToggleState.Off and shared read and write, so the access value is the only choice left
    /// to the caller; the constructor and the serial number read pass 0.
    /// </summary>
    public static IntPtr OpenHandle(string devicePath, uint accessType)
    {
        return ControllerProfile.OpenHandle(devicePath, ToggleState.Off, accessType, FileShareFlags.Read | FileShareFlags.Write);
    }

    /// <summary>
    /// flags is the access value given to CreateFile, and readOrWriteAccess On adds 1 &lt;&lt; 30
    /// to the flags-and-attributes argument.
    /// </summary>
    public static IntPtr OpenHandle(string devicePath, ToggleState readOrWriteAccess, uint flags, FileShareFlags overlapped)
    {
        var securityAttributes = new NativeMethods.SecurityAttributes(); // SECURITY_ATTRIBUTES
        securityAttributes.lpSecurityDescriptor = IntPtr.Zero;
        securityAttributes.bInheritHandle = true;
        securityAttributes.nLength = NativeMethods.SecurityAttributes.Size;

        int extraFlags = 0;
        if (readOrWriteAccess == ToggleState.On)
        {
            extraFlags = 1 << 30;
        }

        // Failure is not turned into an exception, so callers receive the invalid handle value
        // CreateFile returns.
        IntPtr handle = NativeMethods.CreateFile(
            devicePath,
            flags,
            (int)overlapped,
            ref securityAttributes,
            3,
            extraFlags,
            0
        );
        return handle;
    }

    public static void CloseHandle(IntPtr handle)
    {
        // Pending I/O is cancelled before the handle is closed.
        ControllerProfile.CancelIo(handle);
        NativeMethods.CloseHandle(handle);
    }

    /// <summary>
    /// Cancels pending I/O on the handle.
    /// </summary>
    public static void CancelIo(IntPtr handle)
    {
        // Windows versions above major version 5 use CancelIoEx with a null overlapped pointer,
        // which cancels all I/O on the handle; earlier versions fall back to CancelIo.
        if (Environment.OSVersion.Version.Major > 5) {
            NativeMethods.CancelIoEx(handle, IntPtr.Zero);
        } else {
            NativeMethods.CancelIo(handle);
        }
    }

    private void OnDeviceInserted()
    {
        // The device is reopened only when a removal closed it and it has not been reopened since,
        // using the stored access and share settings.
        if (this.reopenOnInsert && !this.IsOpen)
        {
            this.reopenOnInsert = false;
            OpenDevice(this.readAccess, this.writeAccess, this.shareMode);
        }
        if (deviceInserted != null)
        {
            deviceInserted();
        }
    }

    private void OnDeviceRemoved()
    {
        // reopenOnInsert is set only when the device was open, so a closed device stays closed
        // after it is inserted again.
        if (this.IsOpen)
        {
            this.reopenOnInsert = true;
            this.CloseDevice();
        }
        if (deviceRemoved != null)
        {
            deviceRemoved();
        }
    }

    // dispose

    /// <remarks>
    /// Sub-classes should make sure base.Dispose(bool) is called in the override.
    /// </remarks>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~ControllerProfile()
    {
        // The finalizer passes false, but Dispose(bool) treats both values the same way.
        Dispose(false);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Repeated calls return early once the first call has finished.
        if (this.disposed) return;

        if (this.IsMonitoring)
        {
            // This clears only the flag, because the IsMonitoring setter calls DeviceEvents only
            // when monitoring starts.
            this.IsMonitoring = false;
        }

        // close device stream and HID device if they exist
        if (this.IsOpen)
        {
            CloseDevice();
        }

        // The flag is set last, so an exception from CloseDevice leaves it false and a later call
        // tries again.
        this.disposed = true;
    }
}
