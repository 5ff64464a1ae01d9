/*
 * Wraps one HID device path with Win32 handle calls: the public constructor opens a short-lived
 * query handle to read attributes, capabilities and input button and value caps, then closes it,
 * while Open later opens separate read and write handles according to the requested flags and
 * modes. Reads go through ReadRaw under _readLock and writes through WriteInternal under
 * _writeLock, using either blocking calls or overlapped I/O with a fresh event and pinned
 * structure holders per call. Open, Close, IsOpen, device loss and Dispose take both locks, always
 * read lock first and then write lock. Handler lists are changed without locks by
 * compare-and-swap, and CreateSimulated builds caps arrays for a device that never opens a handle.
 */
using System;
using System.Runtime.InteropServices;

using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

/// <summary>
/// Encapsulates a Windows HID device.
/// </summary>
internal sealed partial class HidDevice : IHidDevice, IDisposable {

    /// <summary>
    /// Byte size of the buffers allocated for string queries; ReadFromHandle throws when given a
    /// buffer shorter than this.
    /// </summary>
    public const int ReportBufferSize = 255;

    /// <summary>
    /// Passed as desiredAccess to CreateFile when Open creates the read handle; the constructor's
    /// query handle passes 0 instead.
    /// </summary>
    private const uint GenericRead = 0x80000000u;
    private const uint GenericWrite = 0x40000000u;
    /// <summary>
    /// Added to the CreateFile flags only when the open mode is Overlapped, which is what lets
    /// ReadRaw and WriteInternal take their event-based paths.
    /// </summary>
    private const int FileFlagOverlapped = 0x40000000;
    private const int OpenExisting = 3;
    /// <summary>
    /// Checked with Marshal.GetLastWin32Error after ReadFile or WriteFileOverlapped return false,
    /// to tell an operation that is still running from a real failure.
    /// </summary>
    private const int ErrorIoPending = 997;
    /// <summary>
    /// WaitForSingleObject results; ReadRaw maps each of these to its own read status, and any
    /// other value to NoDataRead.
    /// </summary>
    private const uint WaitObject0 = 0u;
    private const uint WaitAbandoned = 0x80u;
    private const uint WaitIoCompletion = 0xC0u;
    private const uint WaitTimeout = 0x102u;
    private const uint WaitFailed = 0xFFFFFFFFu;
    /// <summary>
    /// Used whenever a caller passes a timeout of zero or less, so a zero timeout means this long
    /// wait rather than no wait.
    /// </summary>
    private const int DefaultWaitTimeout = 65535;
    /// <summary>
    /// Byte stride between records in the native caps array; ReadButtonCaps and ReadValueCaps
    /// allocate stride times count and step by it when unpacking.
    /// </summary>
    private const int CapsStructSize = 72;

    /// <summary>
    /// Multicast delegate replaced as a whole by the add and remove methods, so a reader that
    /// copied the field always sees a complete list.
    /// </summary>
    private ReportHandler _inputReportHandler;
    private DeviceDisconnectedHandler _disconnectedHandler;
    private readonly string _displayName;
    private readonly string _devicePath;
    private readonly string _devicePathHash;
    private readonly string _serialNumber;
    private readonly DeviceAttributes _attributes;
    private readonly string _manufacturerName;
    private readonly int _inputReportLength;
    private readonly int _outputReportLength;
    private readonly bool _isBluetooth;
    private readonly string _productName;
    private readonly uint _instanceId;
    private readonly DeviceCapabilities _capabilities;
    private readonly HidReportItem[] _buttonCaps;
    private readonly HidOutputReportInfo[] _valueCaps;
    /// <summary>
    /// Modes from the last Open; Open compares them to decide whether to reopen, and ReadRaw and
    /// WriteInternal pick the overlapped or blocking path from them. The constructor's query handle
    /// uses the default value of _readOpenMode.
    /// </summary>
    private FileOpenMode _readOpenMode;
    private FileOpenMode _writeOpenMode;
    private readonly ReportReader _reportReader;
    /// <summary>
    /// Set by SetReporting; the report reader is started only when this goes from false to true.
    /// </summary>
    private bool _isReporting;
    /// <summary>
    /// Pinned holders whose addresses are handed to native calls; the two read holders are touched
    /// only under _readLock and the two write holders only under _writeLock, so a read and a write
    /// running together never share an overlapped structure.
    /// </summary>
    private OverlappedHolder<NativeMethods2.OverlappedData> _overlappedDataHolder;
    private OverlappedHolder<NativeMethods2.OverlappedEventData> _overlappedEventHolder;
    private OverlappedHolder<NativeMethods2.OverlappedData> _writeOverlappedDataHolder;
    private OverlappedHolder<NativeMethods2.OverlappedEventData> _writeOverlappedEventHolder;
    /// <summary>
    /// Zero whenever the matching access bit is not set; CloseInternal resets both to zero.
    /// </summary>
    private IntPtr _readHandle;
    private IntPtr _writeHandle;
    /// <summary>
    /// Bit flags recording which handles are open; Closed is zero, and Read and Write can both be
    /// set.
    /// </summary>
    private AccessState _accessState;
    private bool _disposed;

    /// <summary>
    /// Share mode for the constructor's query handle; each Open replaces it with the caller's
    /// value.
    /// </summary>
    private FileShareMode _shareMode = FileShareMode.ShareRead | FileShareMode.ShareWrite;

    /// <summary>
    /// Wherever both locks are taken, _readLock comes first and then _writeLock, which keeps the
    /// lock order the same in every method.
    /// </summary>
    private readonly SpinLock _readLock = new SpinLock();
    private readonly SpinLock _writeLock = new SpinLock();

    // handlers

    public void AddInputReportHandler(ReportHandler handler) {
        // Compare-and-swap loop: build a new combined list from the snapshot and store it only if
        // the field still holds that snapshot; if another thread changed it meanwhile, retry from
        // the value CompareExchange returned.
        ReportHandler current = _inputReportHandler;
        ReportHandler previous;
        do {
            previous = current;
            ReportHandler combined = (ReportHandler)Delegate.Combine(previous, handler);
            current = System.Threading.Interlocked.CompareExchange(ref _inputReportHandler, combined, previous);
        } while(current != previous);
    }

    /// <summary>
    /// Same loop with Delegate.Remove; removing a handler that is not in the list leaves the list
    /// as it was, so the loop ends after one pass.
    /// </summary>
    public void RemoveInputReportHandler(ReportHandler handler) {
        ReportHandler current = _inputReportHandler;
        ReportHandler previous;
        do {
            previous = current;
            ReportHandler removed = (ReportHandler)Delegate.Remove(previous, handler);
            current = System.Threading.Interlocked.CompareExchange(ref _inputReportHandler, removed, previous);
        } while(current != previous);
    }

    /// <summary>
    /// Same compare-and-swap pattern as for input report handlers, applied to the disconnect list
    /// that OnReaderDeviceLost invokes.
    /// </summary>
    public void AddDisconnectedHandler(DeviceDisconnectedHandler handler) {
        DeviceDisconnectedHandler current = _disconnectedHandler;
        DeviceDisconnectedHandler previous;
        do {
            previous = current;
            DeviceDisconnectedHandler combined = (DeviceDisconnectedHandler)Delegate.Combine(previous, handler);
            current = System.Threading.Interlocked.CompareExchange(ref _disconnectedHandler, combined, previous);
        } while(current != previous);
    }

    /// <summary>
    /// Lock-free removal; when the last handler is removed the field becomes null, which
    /// OnReaderDeviceLost checks before invoking.
    /// </summary>
    public void RemoveDisconnectedHandler(DeviceDisconnectedHandler handler) {
        DeviceDisconnectedHandler current = _disconnectedHandler;
        DeviceDisconnectedHandler previous;
        do {
            previous = current;
            DeviceDisconnectedHandler removed = (DeviceDisconnectedHandler)Delegate.Remove(previous, handler);
            current = System.Threading.Interlocked.CompareExchange(ref _disconnectedHandler, removed, previous);
        } while(current != previous);
    }

    // properties

    public IntPtr GetReadHandle() {
        // Returned without taking a lock, so the value may be zero if another thread has just
        // closed the device.
        return _readHandle;
    }

    public IntPtr GetWriteHandle() {
        return _writeHandle;
    }

    public bool IsOpen() {
        // Taking both locks means the state is never read while Open or Close is partway through.
        using(_readLock.Lock()) { // synchronize read opening/closing/access
        using(_writeLock.Lock()) { // synchronize write opening/closing/access
            return _accessState != AccessState.Closed;
        }}
    }

    public bool IsDevicePathValid() {
        // Asks the scanner whether the stored path is still among the present devices; it does not
        // touch the open handles.
        return UsbDeviceScanner.HasDeviceNamed(_devicePath);
    }

    public string GetDisplayName() {
        return _displayName;
    }

    public DeviceCapabilities GetCapabilities() {
        return _capabilities;
    }

    public HidReportItem[] GetButtonCaps() {
        return _buttonCaps;
    }

    public HidOutputReportInfo[] GetValueCaps() {
        return _valueCaps;
    }

    public DeviceAttributes GetAttributes() {
        return _attributes;
    }

    public string GetDevicePath() {
        return _devicePath;
    }

    public string GetDevicePathHash() {
        return _devicePathHash;
    }

    public string GetSerialNumber() {
        return _serialNumber;
    }

    public string GetManufacturerName() {
        return _manufacturerName;
    }

    public int GetInputReportLength() {
        return _inputReportLength;
    }

    public int GetOutputReportLength() {
        return _outputReportLength;
    }

    public bool IsBluetooth() {
        return _isBluetooth;
    }

    public string GetProductName() {
        return _productName;
    }

    public bool IsOutputReportValid() {
        // A length of zero counts as valid; only negative lengths fail, so the simulated device,
        // whose lengths are both zero, passes.
        return _outputReportLength >= 0 && _inputReportLength >= 0;
    }

    public bool IsReporting() {
        return _isReporting;
    }

    /// <summary>
    /// Only a change from false to true starts the reader; setting false just clears the flag here
    /// and nothing in this method stops the reader.
    /// </summary>
    public void SetReporting(bool value) {
        if(value && !_isReporting) {
            _reportReader.Start();
        }
        _isReporting = value;
    }

    // constructors

    [Rewired.CustomObfuscation(rename = false)]
    private HidDevice() {
        // The returned id is what Dispose unregisters; the other two constructors chain here, so
        // every instance is registered and gets all four holders.
        _instanceId = ObjectInstanceTracker.Default.Register(this);
        _overlappedEventHolder = new OverlappedHolder<NativeMethods2.OverlappedEventData>();
        _overlappedDataHolder = new OverlappedHolder<NativeMethods2.OverlappedData>();
        _writeOverlappedEventHolder = new OverlappedHolder<NativeMethods2.OverlappedEventData>();
        _writeOverlappedDataHolder = new OverlappedHolder<NativeMethods2.OverlappedData>();
    }

    [Rewired.CustomObfuscation(rename = false)]
    internal HidDevice(string devicePath, string serialNumber, string displayName, string manufacturerName, int inputReportLength, int outputReportLength, bool isBluetooth, string productName) : this() {
        // The reader's DeviceLost event leads to OnReaderDeviceLost, which closes the handles and
        // raises the disconnected handlers.
        _reportReader = new ReportReader(this);
        _reportReader.Started += OnReaderStarted;
        _reportReader.DeviceLost += OnReaderDeviceLost;
        _devicePath = devicePath;
        // Normalized form of the path kept next to the raw path; the raw path is what CreateFile
        // receives.
        _devicePathHash = PathNormalizer.Normalize(devicePath);
        _serialNumber = serialNumber;
        _displayName = StringTools.SanitizeDeviceString(displayName);
        _manufacturerName = StringTools.SanitizeDeviceString(manufacturerName);
        _inputReportLength = inputReportLength;
        _outputReportLength = outputReportLength;
        _isBluetooth = isBluetooth;
        _productName = StringTools.SanitizeDeviceString(productName);

        IntPtr handle = IntPtr.Zero;
        try {
            // Desired access 0 is enough for the HidD and HidP queries below; the handle is opened
            // with the default read mode and the default share mode.
            handle = OpenFileHandle(_devicePath, _readOpenMode, 0u, _shareMode);

            // query device
            _attributes = ReadAttributes(handle);
            // The counts in the capabilities decide how many button and value caps are fetched,
            // and report type 0 is passed to both caps reads.
            _capabilities = ReadCapabilities(handle);
            _buttonCaps = ReadButtonCaps(handle, 0, _capabilities.NumberInputButtonCaps);
            _valueCaps = ReadValueCaps(handle, 0, _capabilities.NumberInputValueCaps);

            // Zeroing the handle after closing it keeps the finally block from closing it a second
            // time.
            CloseFileHandle(handle);
            handle = IntPtr.Zero;
        } catch(Exception ex) {
            // Any failure while querying becomes one exception carrying the path, the handle value
            // at that moment, and the inner message and stack trace.
            throw new Exception(string.Format("Error querying HID device \"{0}\" at location {1}.\nException Message: {2}\nStack Trace: {3}", devicePath, handle, ex.Message, ex.StackTrace), ex);
        } finally {
            // Reached with a nonzero handle only when an exception left the handle open; errors
            // from this close are swallowed so the wrapped exception from the catch is what
            // propagates.
            if(handle != IntPtr.Zero) {
                try {
                    CloseFileHandle(handle);
                } catch {
                    // ignore any errors
                }
            }
        }
    }

    /// <summary>
    /// Creates a simulated HID device.
    /// </summary>
    private HidDevice(DeviceAttributes attributes, DeviceCapabilities capabilities, HidReportItem[] buttonCaps, HidOutputReportInfo[] valueCaps) : this() {
        // No handle is opened for a simulated device; its identity strings are fixed and its
        // attributes and caps come from the arguments.
        string simDeviceName = "SIMULATED DEVICE";
        string simManufacturer = "MANUFACTURER";
        string devicePath = "SIMULATED";
        string serialNumber = "SIMULATED";
        _devicePath = devicePath;
        _devicePathHash = PathNormalizer.Normalize(devicePath);
        _serialNumber = serialNumber;
        _displayName = StringTools.SanitizeDeviceString(simDeviceName);
        _manufacturerName = StringTools.SanitizeDeviceString(simManufacturer);
        // Both report lengths are zero, which IsOutputReportValid still treats as valid.
        _inputReportLength = 0;
        _outputReportLength = 0;
        _isBluetooth = false;
        _productName = StringTools.SanitizeDeviceString(simDeviceName);
        _attributes = attributes;
        _capabilities = capabilities;
        _buttonCaps = buttonCaps;
        _valueCaps = valueCaps;
    }

    // METHODS

    public bool Open(bool read, FileOpenMode readMode, bool write, FileOpenMode writeMode, FileShareMode shareMode) {
        using(_readLock.Lock()) { // synchronize read opening/closing/access
        using(_writeLock.Lock()) { // synchronize write opening/closing/access

            // Exit if immediate exit condition is met.
            if(!read && !write) {
                CloseInternal();
                return false;
            }

            // If already open, check if reopening is necessary
            if(_accessState != AccessState.Closed) {
                // Reopen if any of the five settings differ from the current open; for example, a
                // device open for read only that is asked for read and write is closed and both
                // handles are opened again.
                if((((_accessState & AccessState.Read) != 0) != read) ||
                    (((_accessState & AccessState.Write) != 0) != write) ||
                    (_readOpenMode != readMode) ||
                    (_writeOpenMode != writeMode) ||
                    (_shareMode != shareMode)) {
                    // Reopening is necessary
                    CloseInternal();
                } else return true; // already open, no need to reopen
            }

            // The requested modes are stored before any handle is opened, so they hold the new
            // values even when opening throws.
            _readOpenMode = readMode;
            _writeOpenMode = writeMode;
            _shareMode = shareMode;

            // Open read handle
            if(read) {
                try {
                    _readHandle = OpenFileHandle(_devicePath, readMode, GenericRead, shareMode);
                    // CreateFile returns -1 for an invalid handle, which is mapped to zero here so
                    // CloseInternal never tries to close it.
                    if(_readHandle.ToInt64() != -1) _accessState |= AccessState.Read;
                    else {
                        _readHandle = IntPtr.Zero;
                        throw new Exception("Invalid File Handle");
                    }
                } catch(Exception ex) {
                    // When the device is already open for writing or reading from earlier in this
                    // call, CloseInternal closes that handle too, so a failed Open leaves the
                    // device fully closed before rethrowing.
                    _accessState &= ~AccessState.Read;
                    CloseInternal();
                    throw new Exception("Error opening HID device for reading.", ex);
                }
            }

            // Open write handle
            if(write) {
                try {
                    _writeHandle = OpenFileHandle(_devicePath, writeMode, GenericWrite, shareMode);
                    if(_writeHandle.ToInt64() != -1) _accessState |= AccessState.Write;
                    else {
                        _writeHandle = IntPtr.Zero;
                        throw new Exception("Invalid File Handle");
                    }
                } catch(Exception ex) {
                    // Clearing the write bit first leaves only the read bit, if any, so
                    // CloseInternal still runs and closes the read handle opened above.
                    _accessState &= ~AccessState.Write;
                    CloseInternal();
                    throw new Exception("Error opening HID device for writing.", ex);
                }
            }

            return true;

        }}
    }

    public void Close() {
        using(_readLock.Lock()) { // synchronize read opening/closing/access
        using(_writeLock.Lock()) { // synchronize write opening/closing/access
            CloseInternal();
        }}
    }

    /// <summary>
    /// Takes no locks itself; every caller already holds both locks.
    /// </summary>
    private void CloseInternal() {
        // Exit if not open already
        if(_accessState == AccessState.Closed) return;

        if(_readHandle != IntPtr.Zero) {
            CloseFileHandle(_readHandle);
            _readHandle = IntPtr.Zero;
        }
        if(_writeHandle != IntPtr.Zero) {
            CloseFileHandle(_writeHandle);
            _writeHandle = IntPtr.Zero;
        }

        // Reset to Closed even when a handle was zero, so the state and the handles agree
        // afterwards.
        _accessState = AccessState.Closed;
    }

    public HidInputReport ReadReport() {
        // A timeout of zero means the default long wait when the read handle is overlapped.
        return ReadReport(0);
    }

    public HidInputReport ReadReport(int timeout) {
        // The buffer is sized to the device's input report length, so ReadRaw's buffer-size check
        // passes, and the report starts as NoDataRead until ReadReportInto fills it.
        HidInputReport report = new HidInputReport(CreateInputReportBuffer(), HidInputReport.ReadStatus.NoDataRead);
        ReadReportInto(report, timeout);
        return report;
    }

    /// <summary>
    /// Pins the report's array for the native read and stores the status back into the report; any
    /// exception is recorded as ReadError on the report instead of being thrown.
    /// </summary>
    public unsafe bool ReadReportInto(HidInputReport report, int timeout) {
        try {
            HidInputReport.ReadStatus status;
            byte[] data = report.Data;
            fixed(byte* basePtr = data) {
                // Success is true only when ReadRaw returns Success; the report still receives the
                // status on failure, such as NotConnected when the device is not open for reading.
                bool success = ReadRaw((IntPtr)basePtr, data.Length, timeout, out status) == OperationResult.Success;
                report.Set(data, status);
                return success;
            }
        } catch(Exception) {
            report.Set(report.Data, HidInputReport.ReadStatus.ReadError);
            return false;
        }
    }

    /// <summary>
    /// Fetches an input report through HidD_GetInputReport; the first byte of the request buffer
    /// carries the report id, and a length of zero or less returns an empty array and false.
    /// </summary>
    public bool ReadBytes(out byte[] value, int length, byte reportId = 0) {
        if(length <= 0) {
            value = EmptyObjects<byte>.array;
            return false;
        }
        using(_readLock.Lock()) { // synchronize read opening/closing/access
            if((_accessState & AccessState.Read) == 0) {
                value = EmptyObjects<byte>.array;
                return false;
            }

            value = new byte[length];
            // A buffer of exactly length bytes; for length 64, CreateReportBuffer calls
            // AllocateBuffer(63), which yields 64 bytes.
            byte[] report = CreateReportBuffer(length);
            report[0] = reportId;

            bool result = false;
            try {
                result = NativeMethods2.HidD_GetInputReport(_readHandle, report, report.Length);
                // value and report are both length bytes long, so the whole report, including the
                // id byte, is copied only when the native call succeeds.
                if(result) Array.Copy(report, 0, value, 0, Math.Min(value.Length, length));
            } catch(Exception ex) {
                throw new Exception(string.Format("Error accessing HID device '{0}'.", _devicePath), ex);
            }
            return result;
        }
    }

    /// <summary>
    /// Returns an empty string when the device is not open for reading, the native call fails, or
    /// any exception occurs.
    /// </summary>
    public string ReadManufacturerString() {
        try {
            byte[] buffer;
            if(!TryReadManufacturerBytes(out buffer)) return string.Empty;
            // The buffer is read as UTF-16 up to the first null character and then sanitized the
            // same way as the constructor's strings.
            return StringTools.SanitizeDeviceString(StringTools.GetNullTerminatedUnicodeString(buffer));
        } catch(Exception) {
            return string.Empty;
        }
    }

    /// <summary>
    /// The array stays pinned by the fixed block only for the native call; the pointer and the
    /// array length go to HidD_GetManufacturerString.
    /// </summary>
    public unsafe bool TryReadManufacturerBytes(out byte[] value) {
        using(_readLock.Lock()) { // synchronize read opening/closing/access
            if((_accessState & AccessState.Read) == 0) {
                value = EmptyObjects<byte>.array;
                return false;
            }

            value = new byte[ReportBufferSize];
            bool result = false;
            try {
                fixed(byte* basePtr = value) {
                    result = NativeMethods2.HidD_GetManufacturerString(_readHandle, (IntPtr)basePtr, value.Length);
                }
            } catch(Exception ex) {
                throw new Exception(string.Format("Error accessing HID device '{0}'.", _devicePath), ex);
            }

            return result;
        }
    }

    /// <summary>
    /// The success flag from TryReadProductBytes is not checked, so the result comes from whatever
    /// bytes the buffer holds, an empty array when the device is not open.
    /// </summary>
    public string ReadProductString() {
        byte[] buffer;
        TryReadProductBytes(out buffer);
        return StringTools.SanitizeDeviceString(StringTools.GetNullTerminatedUnicodeString(buffer));
    }

    public bool TryReadProductBytes(out byte[] value) {
        using(_readLock.Lock()) { // synchronize read opening/closing/access
            if((_accessState & AccessState.Read) == 0) {
                value = EmptyObjects<byte>.array;
                return false;
            }

            value = new byte[ReportBufferSize];
            bool result = false;
            try {
                // Pinned with a GCHandle instead of a fixed block; the handle is freed right after
                // the native call returns.
                GCHandle gcHandle = GCHandle.Alloc(value, GCHandleType.Pinned);
                result = NativeMethods2.HidD_GetProductString(_readHandle, gcHandle.AddrOfPinnedObject(), value.Length);
                GC.KeepAlive(gcHandle);
                gcHandle.Free();
            } catch(Exception ex) {
                throw new Exception(string.Format("Error accessing HID device '{0}'.", _devicePath), ex);
            }

            return result;
        }
    }

    public string ReadSerialString() {
        byte[] buffer;
        TryReadSerialBytes(out buffer);
        return StringTools.SanitizeDeviceString(StringTools.GetNullTerminatedUnicodeString(buffer));
    }

    /// <summary>
    /// Delegates to the static TryReadBytesFromHandle, which queries the serial number string, and
    /// wraps its exceptions with this device's path.
    /// </summary>
    public bool TryReadSerialBytes(out byte[] value) {
        using(_readLock.Lock()) { // synchronize read opening/closing/access
            if((_accessState & AccessState.Read) == 0) {
                value = EmptyObjects<byte>.array;
                return false;
            }

            bool result = false;
            try {
                result = TryReadBytesFromHandle(_readHandle, out value);
            } catch(Exception ex) {
                throw new Exception(string.Format("Error accessing HID device '{0}'.", _devicePath), ex);
            }

            return result;
        }
    }

    /// <summary>
    /// Same pattern as ReadProductString, reading the feature string buffer instead.
    /// </summary>
    public string ReadFeatureString() {
        byte[] buffer;
        TryReadFeatureBytes(out buffer);
        return StringTools.SanitizeDeviceString(StringTools.GetNullTerminatedUnicodeString(buffer));
    }

    public bool TryReadFeatureBytes(out byte[] value) {
        using(_readLock.Lock()) { // synchronize read opening/closing/access
            if((_accessState & AccessState.Read) == 0) {
                value = EmptyObjects<byte>.array;
                return false;
            }

            value = new byte[ReportBufferSize];
            bool result = false;
            try {
                GCHandle gcHandle = GCHandle.Alloc(value, GCHandleType.Pinned);
                // This native call takes the buffer length as an unsigned value, hence the cast.
                result = NativeMethods2.HidD_GetFeatureString(_readHandle, gcHandle.AddrOfPinnedObject(), (uint)value.Length);
                GC.KeepAlive(gcHandle);
                gcHandle.Free();
            } catch(Exception ex) {
                throw new Exception(string.Format("Error accessing HID device '{0}'.", _devicePath), ex);
            }

            return result;
        }
    }

    // reports

    public bool WriteOutputReport(byte[] report) {
        // Timeout zero means the default long wait on an overlapped write handle.
        return WriteOutputReportAt(report, 0);
    }

    /// <summary>
    /// Pins the array for the native write; as a non-raw write, the length is capped to the
    /// device's output report length and rejected when that length is zero.
    /// </summary>
    public unsafe bool WriteOutputReportAt(byte[] report, int timeout) {
        fixed(byte* basePtr = report) {
            return WriteInternal((IntPtr)basePtr, report.Length, timeout, WriteOptions.None, false);
        }
    }

    /// <summary>
    /// Raw writes skip the capability checks in WriteInternal: the length is neither capped nor
    /// required to fit an output report.
    /// </summary>
    public bool WriteRaw(IntPtr buffer, int length, int timeout, WriteOptions options) {
        return WriteInternal(buffer, length, timeout, options, true);
    }

    /// <summary>
    /// Passes the report's own buffer pointer, length and options straight through as a raw write.
    /// </summary>
    public bool WriteReport(HidOutputReport report, int timeout) {
        return WriteRaw(report.Buffer, report.Length, timeout, report.Options);
    }

    public HidFeatureReport CreateOutputReport() {
        // The new report's size comes from the device's output report byte length read at
        // construction.
        return new HidFeatureReport(_capabilities.OutputReportByteLength);
    }

    /// <summary>
    /// Needs write access and a nonzero feature report length; the report is copied into a zeroed
    /// buffer of exactly length bytes, so a 3-byte report sent with length 8 goes out as those 3
    /// bytes plus 5 zeros, and longer reports are cut to length.
    /// </summary>
    public bool SendFeatureReport(byte[] report, int length) {
        using(_writeLock.Lock()) { // synchronize write opening/closing/access
            if((_accessState & AccessState.Write) == 0) return false;
            if(_capabilities.FeatureReportByteLength <= 0) return false;

            byte[] buffer = CreateReportBuffer(length);
            Array.Copy(report, 0, buffer, 0, Math.Min(report.Length, length));
            try {
                return NativeMethods2.HidD_SetFeature(_writeHandle, buffer, length);
            } catch(Exception ex) {
                throw new Exception(string.Format("Error accessing HID device '{0}'.", _devicePath), ex);
            }
        }
    }

    /// <summary>
    /// AllocateBuffer takes the highest index, so subtracting one gives an array exactly
    /// InputReportByteLength bytes long.
    /// </summary>
    private byte[] CreateInputReportBuffer() {
        return AllocateBuffer(_capabilities.InputReportByteLength - 1);
    }

    private static byte[] CreateReportBuffer(int length) {
        return AllocateBuffer(length - 1);
    }

    /// <summary>
    /// Reads one input report into the caller's buffer under _readLock, reporting a detailed status
    /// through the out parameter and a coarser result as the return value.
    /// </summary>
    private OperationResult ReadRaw(IntPtr buffer, int length, int timeout, out HidInputReport.ReadStatus status) {
        using(_readLock.Lock()) { // synchronize read opening/closing/access
            if((_accessState & AccessState.Read) == 0) {
                status = HidInputReport.ReadStatus.NotConnected;
                return OperationResult.DeviceNotOpen;
            }

            status = HidInputReport.ReadStatus.NoDataRead;
            // The buffer must hold a full input report; in this case the status stays NoDataRead.
            if(buffer == IntPtr.Zero || length < _capabilities.InputReportByteLength) {
                return OperationResult.BufferTooSmall;
            }

            // When the device reports an input length of zero nothing is read, and the status
            // NoDataRead leads to a ReadError result at the end.
            if(_capabilities.InputReportByteLength > 0) {
                uint bytesRead = 0u;
                if(_readOpenMode == FileOpenMode.Overlapped) {
                    // For example, a timeout of 0 or -1 becomes 65535 and a timeout of 20 stays
                    // 20.
                    int waitTimeout = timeout <= 0 ? DefaultWaitTimeout : timeout;

                    // The attribute structure lives in a pinned holder because CreateEvent
                    // receives its address rather than a copy.
                    NativeMethods2.OverlappedData security = default(NativeMethods2.OverlappedData);
                    security.SecurityDescriptor = IntPtr.Zero;
                    security.InheritHandle = true;
                    security.Length = NativeMethods2.OverlappedData.Size;
                    _overlappedDataHolder.Value = security;

                    // A new event is created for each read and closed in the finally block below,
                    // so no event outlives a single call.
                    IntPtr eventHandle = NativeMethods2.CreateEvent(ObjectPinner.GetAddress(_overlappedDataHolder.PinnedObject), 0, 1, IntPtr.Zero);
                    if(eventHandle == IntPtr.Zero) {
                        return OperationResult.ReadError;
                    }

                    NativeMethods2.OverlappedEventData overlapped = default(NativeMethods2.OverlappedEventData);
                    overlapped.Offset = 0;
                    overlapped.OffsetHigh = 0;
                    overlapped.EventHandle = eventHandle;
                    // Keeping the overlapped structure in a pinned holder keeps its address valid
                    // for the whole time the read may be pending.
                    _overlappedEventHolder.Value = overlapped;

                    try {
                        // A true return means the read finished at once without waiting.
                        if(NativeMethods2.ReadFile(_readHandle, buffer, (uint)length, out bytesRead, ObjectPinner.GetAddress(_overlappedEventHolder.PinnedObject))) {
                            status = HidInputReport.ReadStatus.Success;
                        } else if(Marshal.GetLastWin32Error() == ErrorIoPending) {
                            uint waitResult = NativeMethods2.WaitForSingleObject(_overlappedEventHolder.Value.EventHandle, waitTimeout);
                            switch(waitResult) {
                                case WaitObject0:
                                case WaitIoCompletion:
                                    // The final argument is false because the wait has already
                                    // ended, and a completed read that returned zero bytes is
                                    // reported as NoDataRead rather than Success.
                                    if(NativeMethods.GetOverlappedResult(_readHandle, ObjectPinner.GetAddress(_overlappedEventHolder.PinnedObject), out bytesRead, false)) {
                                        status = bytesRead > 0u ? HidInputReport.ReadStatus.Success : HidInputReport.ReadStatus.NoDataRead;
                                    } else {
                                        status = HidInputReport.ReadStatus.ReadError;
                                    }
                                    break;
                                case WaitTimeout:
                                    status = HidInputReport.ReadStatus.WaitTimedOut;
                                    break;
                                case WaitFailed:
                                    status = HidInputReport.ReadStatus.WaitFail;
                                    break;
                                case WaitAbandoned:
                                    status = HidInputReport.ReadStatus.WaitAbandoned;
                                    break;
                                default:
                                    status = HidInputReport.ReadStatus.NoDataRead;
                                    break;
                            }
                        } else {
                            status = HidInputReport.ReadStatus.ReadError;
                        }
                    } catch {
                        status = HidInputReport.ReadStatus.ReadError;
                    } finally {
                        // Runs on every exit, including a timeout, so an unfinished read is
                        // cancelled before its event is closed and before the next read reuses the
                        // same pinned structure.
                        NativeMethods2.CancelIo(_readHandle);
                        IntPtr pendingEvent = _overlappedEventHolder.Value.EventHandle;
                        if(pendingEvent != IntPtr.Zero) {
                            CloseEvent(pendingEvent);
                        }
                    }
                    // Only Success maps to a successful result; timeouts, wait failures and
                    // no-data completions all return ReadError, with the status telling them
                    // apart.
                    return status == HidInputReport.ReadStatus.Success ? OperationResult.Success : OperationResult.ReadError;
                }

                // Blocking path, taken when the read handle was not opened overlapped: no
                // overlapped structure is passed and ReadFile waits for data.
                try {
                    if(NativeMethods2.ReadFile(_readHandle, buffer, (uint)length, out bytesRead, IntPtr.Zero)) {
                        status = HidInputReport.ReadStatus.Success;
                    } else {
                        status = HidInputReport.ReadStatus.ReadError;
                    }
                } catch {
                    status = HidInputReport.ReadStatus.ReadError;
                }
            }

            // Also reached when the input report length is zero, in which case the status is still
            // NoDataRead.
            return status == HidInputReport.ReadStatus.Success ? OperationResult.Success : OperationResult.ReadError;
        }
    }

    /// <summary>
    /// Writes a buffer under _writeLock and returns true on success; failures and exceptions from
    /// the native calls become false rather than being thrown.
    /// </summary>
    private bool WriteInternal(IntPtr buffer, int length, int timeout, WriteOptions options, bool isRaw) {
        using(_writeLock.Lock()) { // synchronize write opening/closing/access
            if((_accessState & AccessState.Write) == 0) return false;
            // Null buffers and lengths of zero or less are rejected before any native call.
            if(buffer == IntPtr.Zero || length <= 0) return false;

            if(!isRaw) {
                if(_capabilities.OutputReportByteLength <= 0) return false;
                // For example, a 100-byte non-raw write to a device with a 64-byte output report
                // sends only the first 64 bytes.
                length = Math.Min(length, (int)_capabilities.OutputReportByteLength);
            }

            uint bytesWritten = 0u;
            if(_writeOpenMode == FileOpenMode.Overlapped) {
                try {
                    // WriteDirect sends the report through HidD_SetOutputReport and skips the
                    // event and overlapped setup entirely; the blocking path below checks the same
                    // option.
                    if((options & WriteOptions.WriteDirect) != 0) {
                        return NativeMethods2.HidD_SetOutputReport(_writeHandle, buffer, length);
                    }
                } catch(Exception) {
                    return false;
                }

                // Same timeout rule as ReadRaw: zero or less becomes the default wait.
                int waitTimeout = timeout <= 0 ? DefaultWaitTimeout : timeout;

                NativeMethods2.OverlappedData security = default(NativeMethods2.OverlappedData);
                security.SecurityDescriptor = IntPtr.Zero;
                security.InheritHandle = true;
                security.Length = NativeMethods2.OverlappedData.Size;
                _writeOverlappedDataHolder.Value = security;

                IntPtr eventHandle = NativeMethods2.CreateEvent(ObjectPinner.GetAddress(_writeOverlappedDataHolder.PinnedObject), 0, 1, IntPtr.Zero);
                if(eventHandle == IntPtr.Zero) {
                    return false;
                }

                NativeMethods2.OverlappedEventData overlapped = default(NativeMethods2.OverlappedEventData);
                overlapped.Offset = 0;
                overlapped.OffsetHigh = 0;
                overlapped.EventHandle = eventHandle;
                _writeOverlappedEventHolder.Value = overlapped;

                try {
                    // No bytes-written pointer is passed; on an immediate true the write finished
                    // and the finally block still closes the event.
                    if(NativeMethods2.WriteFileOverlapped(_writeHandle, buffer, (uint)length, IntPtr.Zero, ObjectPinner.GetAddress(_writeOverlappedEventHolder.PinnedObject))) {
                        return true;
                    }
                    // Anything but ERROR_IO_PENDING is an outright failure.
                    if(Marshal.GetLastWin32Error() != ErrorIoPending) {
                        return false;
                    }

                    uint waitResult = NativeMethods2.WaitForSingleObject(_writeOverlappedEventHolder.Value.EventHandle, waitTimeout);
                    if(waitResult == WaitObject0 || waitResult == WaitIoCompletion) {
                        // After the event is signalled, success comes from GetOverlappedResult; a
                        // timeout or any other wait result returns false.
                        return NativeMethods.GetOverlappedResult(_writeHandle, ObjectPinner.GetAddress(_writeOverlappedEventHolder.PinnedObject), out bytesWritten, false);
                    }
                    return false;
                } catch {
                    return false;
                } finally {
                    // Cancels a write still pending after a timeout before its event is closed, so
                    // the pinned write structure is free for the next call.
                    NativeMethods2.CancelIo(_writeHandle);
                    IntPtr pendingEvent = _writeOverlappedEventHolder.Value.EventHandle;
                    if(pendingEvent != IntPtr.Zero) {
                        CloseEvent(pendingEvent);
                    }
                }
            }

            // Blocking path for handles not opened overlapped; bytesWritten is filled but the
            // result is only the call's boolean.
            try {
                if((options & WriteOptions.WriteDirect) != 0) {
                    return NativeMethods2.HidD_SetOutputReport(_writeHandle, buffer, length);
                }
                return NativeMethods2.WriteFile(_writeHandle, buffer, (uint)length, out bytesWritten, IntPtr.Zero);
            } catch(Exception) {
                return false;
            }
        }
    }

    /// <summary>
    /// Subscribed to the reader's Started event in the constructor; it does nothing.
    /// </summary>
    private void OnReaderStarted() {
    }

    /// <summary>
    /// Closes both handles and then invokes the disconnect handlers while both locks are still
    /// held.
    /// </summary>
    private void OnReaderDeviceLost() {
        using(_readLock.Lock()) { // synchronize read opening/closing/access
        using(_writeLock.Lock()) { // synchronize write opening/closing/access
            CloseInternal();
            if(_disconnectedHandler != null) {
                _disconnectedHandler();
            }
        }}
    }

    /// <summary>
    /// Releases everything now and stops the finalizer from running Dispose a second time.
    /// </summary>
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// If Dispose was never called, the finalizer closes the handles and releases the holders
    /// through the same path.
    /// </summary>
    ~HidDevice() {
        Dispose(false);
    }

    /// <summary>
    /// Repeat calls return at once; _disposed is set only after the locks are released.
    /// </summary>
    private void Dispose(bool disposing) {
        if(_disposed) return;

        using(_readLock.Lock()) { // synchronize read opening/closing/access
        using(_writeLock.Lock()) { // synchronize write opening/closing/access
            // Clears the monitoring flag so monitoring stops being reported as active once the
            // device is disposed.
            if(_isMonitoring) {
                _isMonitoring = false;
            }
            if(_accessState != AccessState.Closed) {
                CloseInternal();
            }
            // Matches the registration done in the parameterless constructor.
            ObjectInstanceTracker.Default.Unregister(_instanceId);
            // Each holder is released only after CloseInternal has closed the handles, so no
            // native call can still be using the pinned structures.
            if(_overlappedEventHolder != null) {
                _overlappedEventHolder.Dispose();
            }
            if(_overlappedDataHolder != null) {
                _overlappedDataHolder.Dispose();
            }
            if(_writeOverlappedEventHolder != null) {
                _writeOverlappedEventHolder.Dispose();
            }
            if(_writeOverlappedDataHolder != null) {
                _writeOverlappedDataHolder.Dispose();
            }
        }}

        _disposed = true;
    }

    // ========== static methods =======

    public static bool TryReadBytesFromHandle(IntPtr handle, out byte[] value) {
        // Works on any handle, not only this device's, and queries the serial number string into a
        // fresh buffer; the pin is released in finally even when the call throws.
        value = new byte[ReportBufferSize];
        bool result = false;
        GCHandle gcHandle = GCHandle.Alloc(value, GCHandleType.Pinned);
        try {
            result = NativeMethods2.HidD_GetSerialNumberString(handle, gcHandle.AddrOfPinnedObject(), value.Length);
            GC.KeepAlive(gcHandle);
        } catch(Exception ex) {
            throw new Exception(string.Format("Error accessing HID device at handle '{0}'.", handle), ex);
        } finally {
            gcHandle.Free();
        }

        return result;
    }

    /// <summary>
    /// The success flag is ignored, so a failed query yields the text of an all-zero buffer.
    /// </summary>
    public static string ReadStringFromHandle(IntPtr handle) {
        byte[] value;
        TryReadBytesFromHandle(handle, out value);
        return StringTools.SanitizeDeviceString(StringTools.GetNullTerminatedUnicodeString(value));
    }

    /// <summary>
    /// Writes into a caller-owned buffer, which must be at least ReportBufferSize bytes; shorter
    /// lengths throw before any native call is made.
    /// </summary>
    public static bool ReadFromHandle(IntPtr handle, IntPtr buffer, int length) {
        if(length < ReportBufferSize) throw new Exception("Buffer length must be at least " + ReportBufferSize.ToString() + " bytes!");
        try {
            return NativeMethods2.HidD_GetSerialNumberString(handle, buffer, length);
        } catch(Exception ex) {
            throw new Exception(string.Format("Error accessing HID device at handle '{0}'.", handle), ex);
        }
    }

    /// <summary>
    /// Returns handle to a HID device at the specified device path
    /// </summary>
    public static IntPtr OpenFileHandle(string devicePath, FileOpenMode openMode, uint desiredAccess, FileShareMode shareMode) {
        // Attribute structure with no security descriptor and handle inheritance enabled, passed
        // by reference to CreateFile.
        NativeMethods2.OverlappedData security = default(NativeMethods2.OverlappedData);

        int openFileFlags = 0;
        // Only Overlapped mode adds a flag; any other mode opens the handle for blocking I/O.
        if(openMode == FileOpenMode.Overlapped) openFileFlags = FileFlagOverlapped;
        security.SecurityDescriptor = IntPtr.Zero;
        security.InheritHandle = true;
        security.Length = NativeMethods2.OverlappedData.Size;
        // The raw CreateFile result is returned, so callers must check for -1 themselves, as Open
        // does.
        return NativeMethods2.CreateFile(devicePath, desiredAccess, (int)shareMode, ref security, OpenExisting, openFileFlags, 0);
    }

    public static void CloseFileHandle(IntPtr handle) {
        // Pending I/O is cancelled first so nothing is still running on the handle when it is
        // closed.
        CancelPendingIo(handle);
        NativeMethods2.CloseHandle(handle);
    }

    public static void CancelPendingIo(IntPtr handle) {
        // On Windows versions after major version 5 CancelIoEx is used, which cancels I/O issued
        // by any thread; older versions fall back to CancelIo, which cancels only the calling
        // thread's I/O.
        if(Environment.OSVersion.Version.Major > 5) {
            NativeMethods2.CancelIoEx(handle, IntPtr.Zero);
            return;
        }
        NativeMethods2.CancelIo(handle);
    }

    /// <summary>
    /// Used for the per-call events in ReadRaw and WriteInternal.
    /// </summary>
    private static void CloseEvent(IntPtr handle) {
        NativeMethods2.CancelIo(handle);
        NativeMethods2.CloseHandle(handle);
    }

    /// <summary>
    /// Builds a simulated device without hardware: each button caps entry gets usage page 9 and its
    /// index as the first range value, and the first valueCount value caps get one usage value and
    /// the extra ones another.
    /// </summary>
    internal static HidDevice CreateSimulated(int vendorId, int productId, int valueCount, int buttonCount, int extraValueCount) {

        HidReportItem[] buttonCaps = new HidReportItem[buttonCount];
        for(int i = 0; i < buttonCount; i++) {
            NativeMethods2.ButtonCapsData.ButtonRangeData range = new NativeMethods2.ButtonCapsData.ButtonRangeData {
                Values = new ushort[8]
            };
            range.Values[0] = (ushort)i;
            buttonCaps[i] = new HidReportItem(new NativeMethods2.ButtonCapsData {
                UsagePage = 9,
                Range = range
            });
        }

        // The value caps array holds valueCount plus extraValueCount entries, while the
        // capabilities record only valueCount; for example, 4 and 2 give 6 entries with a reported
        // count of 4.
        int totalValueCaps = valueCount + extraValueCount;
        HidOutputReportInfo[] valueCaps = new HidOutputReportInfo[totalValueCaps];
        for(int i = 0; i < totalValueCaps; i++) {
            NativeMethods2.ValueCapsData.ValueRangeData range = new NativeMethods2.ValueCapsData.ValueRangeData {
                Values = new ushort[8]
            };
            if(i < valueCount) {
                range.Values[0] = 48;
            } else {
                range.Values[0] = 57;
            }
            valueCaps[i] = new HidOutputReportInfo(new NativeMethods2.ValueCapsData {
                UsagePage = 1,
                Range = range
            });
        }

        // Ids are cast to ushort, so only their low 16 bits are kept.
        DeviceAttributes attributes = new DeviceAttributes(new NativeMethods2.DeviceAttributesData {
            ProductId = (ushort)productId,
            VendorId = (ushort)vendorId
        });

        DeviceCapabilities capabilities = new DeviceCapabilities(new NativeMethods2.DeviceCapabilitiesData {
            NumberInputButtonCaps = (short)buttonCount,
            NumberInputValueCaps = (short)valueCount
        });

        return new HidDevice(attributes, capabilities, buttonCaps, valueCaps);
    }

    /// <summary>
    /// Array.Resize on a null reference creates a new zeroed array of maxIndex + 1 elements; a
    /// maxIndex of -1 gives an empty array and anything lower makes Array.Resize throw.
    /// </summary>
    private static byte[] AllocateBuffer(int maxIndex) {
        byte[] buffer = null;
        Array.Resize(ref buffer, maxIndex + 1);
        return buffer;
    }

    // functions
    public static DeviceAttributes ReadAttributes(IntPtr deviceHandle) {
        // The Size field must be set before the native call; its result is not checked, so a
        // failed query returns default attributes.
        NativeMethods2.DeviceAttributesData attributes = default(NativeMethods2.DeviceAttributesData);
        attributes.Size = Marshal.SizeOf(attributes);
        NativeMethods2.HidD_GetAttributes(deviceHandle, ref attributes);
        return new DeviceAttributes(attributes);
    }

    /// <summary>
    /// Errors are swallowed and the preparsed data is always freed, so a device whose query fails
    /// gets all-zero capabilities.
    /// </summary>
    public static DeviceCapabilities ReadCapabilities(IntPtr deviceHandle) {
        NativeMethods2.DeviceCapabilitiesData capabilities = default(NativeMethods2.DeviceCapabilitiesData);
        IntPtr preparsedData = IntPtr.Zero;
        try {
            if(NativeMethods2.HidD_GetPreparsedData(deviceHandle, ref preparsedData)) {
                NativeMethods2.HidP_GetCaps(preparsedData, ref capabilities);
            }
        } catch {
            // ignore any errors
        } finally {
            try {
                if(preparsedData != IntPtr.Zero) {
                    NativeMethods2.HidD_FreePreparsedData(preparsedData);
                }
            } catch {
                // ignore any errors
            }
        }
        return new DeviceCapabilities(capabilities);
    }

    /// <summary>
    /// The array always has count entries; entries past the number the native call filled stay
    /// null, and a count of zero returns an empty array without any native call.
    /// </summary>
    public static HidReportItem[] ReadButtonCaps(IntPtr deviceHandle, short reportType, short count) {
        HidReportItem[] retVal = new HidReportItem[count];
        if(count <= 0) return retVal;

        short numMatches = count;
        IntPtr preparsedData = IntPtr.Zero;
        try {
            if(NativeMethods2.HidD_GetPreparsedData(deviceHandle, ref preparsedData)) {
                // For example, a count of 3 allocates 3 times 72, which is 216 bytes.
                int outValuesSize = CapsStructSize * count;
                IntPtr outValuesPtr = IntPtr.Zero;
                try {
                    outValuesPtr = Marshal.AllocHGlobal(outValuesSize);
                    IntPtr current = outValuesPtr;
                    // The unmanaged block is zeroed before the native call fills it.
                    NativeMethods2.ZeroMemory(outValuesPtr, outValuesSize);

                    // numMatches goes in as the buffer capacity and comes back as the number of
                    // records written, which bounds the loop below.
                    NativeMethods2.HidP_GetButtonCaps(reportType, outValuesPtr, ref numMatches, preparsedData);
                    for(int i = 0; i < numMatches; i++) {
                        NativeMethods2.ButtonCapsData caps = (NativeMethods2.ButtonCapsData)Marshal.PtrToStructure(current, typeof(NativeMethods2.ButtonCapsData));
                        // Records are read at fixed 72-byte steps.
                        current = NativeTools.OffsetIntPtr(current, CapsStructSize);
                        retVal[i] = new HidReportItem(caps);
                    }
                } finally {
                    // The unmanaged block is freed even when unpacking throws; that exception is
                    // then swallowed by the outer catch.
                    if(outValuesPtr != IntPtr.Zero) {
                        Marshal.FreeHGlobal(outValuesPtr);
                    }
                }
            }
        } catch {
            // ignore any errors
        } finally {
            try {
                if(preparsedData != IntPtr.Zero) {
                    NativeMethods2.HidD_FreePreparsedData(preparsedData);
                }
            } catch {
                // ignore any errors
            }
        }

        return retVal;
    }

    /// <summary>
    /// Same steps as ReadButtonCaps, but for value caps records and HidP_GetValueCaps.
    /// </summary>
    public static HidOutputReportInfo[] ReadValueCaps(IntPtr deviceHandle, short reportType, short count) {
        HidOutputReportInfo[] retVal = new HidOutputReportInfo[count];
        if(count <= 0) return retVal;

        short numMatches = count;
        IntPtr preparsedData = IntPtr.Zero;
        try {
            if(NativeMethods2.HidD_GetPreparsedData(deviceHandle, ref preparsedData)) {
                int outValuesSize = CapsStructSize * count;
                IntPtr outValuesPtr = IntPtr.Zero;
                try {
                    outValuesPtr = Marshal.AllocHGlobal(outValuesSize);
                    IntPtr current = outValuesPtr;
                    NativeMethods2.ZeroMemory(outValuesPtr, outValuesSize);

                    // numMatches caps the loop at the count written back, so trailing entries keep
                    // their default value.
                    NativeMethods2.HidP_GetValueCaps(reportType, outValuesPtr, ref numMatches, preparsedData);
                    for(int i = 0; i < numMatches; i++) {
                        NativeMethods2.ValueCapsData caps = (NativeMethods2.ValueCapsData)Marshal.PtrToStructure(current, typeof(NativeMethods2.ValueCapsData));
                        current = NativeTools.OffsetIntPtr(current, CapsStructSize);
                        retVal[i] = new HidOutputReportInfo(caps);
                    }
                } finally {
                    if(outValuesPtr != IntPtr.Zero) {
                        Marshal.FreeHGlobal(outValuesPtr);
                    }
                }
            }
        } catch {
            // ignore any errors
        } finally {
            try {
                if(preparsedData != IntPtr.Zero) {
                    NativeMethods2.HidD_FreePreparsedData(preparsedData);
                }
            } catch {
                // ignore any errors
            }
        }

        return retVal;
    }

    /// <summary>
    /// Bit flags combined with | and tested with &amp;; Read | Write means both handles are open.
    /// </summary>
    private enum AccessState : int {
        Closed = 0,
        Read = 1,
        Write = 2,
    }

    /// <summary>
    /// Coarse result of ReadRaw; ReadReportInto checks only for Success.
    /// </summary>
    private enum OperationResult : int {
        Success = 0,
        ReadError = 1,
        BufferTooSmall = 2,
        DeviceNotOpen = 3,
    }
}
