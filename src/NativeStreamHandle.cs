/*
 * Defines a disposable device wrapper that implements IHidDevice. Readonly fields hold the
 * device's path, identity strings, vendor and product ids, descriptor, capabilities and element
 * arrays. Separate read and write native handles each have their own SpinLock. Instance properties
 * and the read, write and I/O-control methods form the per-device surface, while static helpers
 * work on a raw nint handle passed in for opening, closing and querying. In the shown bodies,
 * every member returns its type's default (false, null or zero), and out arrays come back null.
 */
using System;
using Rewired.Utils.Classes.Utility;

internal sealed class NativeStreamHandle : IDisposable, IHidDevice
{
    private SimpleCallback callback;

    private readonly string devicePath;

    private readonly string manufacturer;

    private readonly string productName;

    private readonly string serialNumber;

    private readonly DeviceDescriptor descriptor;

    private readonly string displayName;

    private readonly int vendorId;

    private readonly int productId;

    private readonly bool isVirtual;

    private readonly string instanceId;

    private readonly uint deviceFlags;

    private readonly ControllerCapabilities capabilities;

    private readonly TextureLoader[] buttons;

    private readonly RecordLayout[] axes;

    /// <summary>
    /// Uses the same DeviceStatus2 type as the read and write status arguments of MatchReportFilter
    /// and the access argument of OpenFile.
    /// </summary>
    private DeviceStatus2 readStatus;

    private DeviceStatus2 writeStatus;

    /// <summary>
    /// Shares its type with the disposition argument of MatchReportFilter and OpenFile.
    /// </summary>
    private CreateDisposition createDisposition;

    private readonly OpenOptions options;

    private bool isDisposed;

    private ValueSlot<NativeMethods3.CompletionInfo> completionSlot;

    private ValueSlot<NativeMethods3.OverlappedBlock> overlappedSlot;

    private readonly SpinLock readLock;

    private readonly SpinLock writeLock;

    /// <summary>
    /// Holds raw native handles as nint, with reads and writes kept on separate handles.
    /// </summary>
    private nint readHandle;

    private nint writeHandle;

    private AccessMode accessMode;

    private bool isEnabled;

    /// <summary>
    /// The values are sequential (0, 1, 2), not bit flags, so only one mode can be stored at a
    /// time.
    /// </summary>
    private enum AccessMode
    {
        Closed = 0,
        Read = 1,
        Write = 2
    }

    /// <summary>
    /// Lets the private ReadReport tell callers why a read failed, separating a read error, a
    /// buffer that is too small and a device that is not open.
    /// </summary>
    private enum ReadResult
    {
        Success = 0,
        ReadError = 1,
        BufferTooSmall = 2,
        DeviceNotOpen = 3
    }

    public nint DeviceHandle => default(nint);

    public bool IsConnected => default(bool);

    public bool IsOpen => default(bool);

    public ControllerCapabilities Capabilities => null;

    public TextureLoader[] Buttons => null;

    public RecordLayout[] Axes => null;

    public DeviceDescriptor Descriptor => null;

    public string DevicePath => null;

    public string Manufacturer => null;

    public string SerialNumber => null;

    public int VendorId => default(int);

    public int ProductId => default(int);

    public bool IsSupported => default(bool);

    public string InstanceId => null;

    public bool IsVirtual => default(bool);

    public bool IsEnabled
    {
        get
        {
            return default(bool);
        }
        set
        {
        }
    }

    [Rewired.CustomObfuscation(rename = false)]
    private NativeStreamHandle()
    {
    }

    /// <summary>
    /// The readonly identity fields can only be assigned in a constructor, so this is the one place
    /// these eight values can be stored.
    /// </summary>
    [Rewired.CustomObfuscation(rename = false)]
    internal NativeStreamHandle(string devicePath, string manufacturer, string productName, string serialNumber, int vendorId, int productId, bool isVirtual, string instanceId)
    {
    }

    public bool MatchReportFilter(bool checkRead, DeviceStatus2 readStatus, bool checkWrite, DeviceStatus2 writeStatus, CreateDisposition createDisposition)
    {
        return false;
    }

    public void ClearInputState()
    {
    }

    private void ResetReadState()
    {
    }

    public bool TrySendOutputReport(IoControl report, int timeout)
    {
        return false;
    }

    /// <summary>
    /// reportId defaults to 0 when the caller passes none.
    /// </summary>
    public bool TryReadReport(out byte[] data, int timeout, byte reportId = 0)
    {
        // The out parameter has to be assigned before any return, so a null array goes with a
        // false result.
        data = null;
        return false;
    }

    public string ReadData()
    {
        return null;
    }

    public bool ReadData(out byte[] data)
    {
        data = null;
        return false;
    }

    public string ReadFrame()
    {
        return null;
    }

    public bool ReadFrame(out byte[] data)
    {
        data = null;
        return false;
    }

    public string ReadMetadata()
    {
        return null;
    }

    public bool ReadMetadata(out byte[] data)
    {
        data = null;
        return false;
    }

    public bool TryIoControl(nint handle, int controlCode, int length, IoRequest request)
    {
        return false;
    }

    public bool TryWriteFeatureReport(DeviceHandle2 report, int timeout)
    {
        return false;
    }

    private static byte[] CreateBuffer(int length)
    {
        return null;
    }

    /// <summary>
    /// The status block is filled with its default before the result is returned.
    /// </summary>
    private ReadResult ReadReport(nint handle, int length, int timeout, out IoControl.IoStatusBlock status)
    {
        status = default(IoControl.IoStatusBlock);
        return default(ReadResult);
    }

    private bool SendIoControl(nint handle, int controlCode, int length, IoRequest request, bool wait)
    {
        return false;
    }

    private void OnOpened()
    {
    }

    private void CloseStreams()
    {
    }

    public void Dispose()
    {
    }

    protected void OnDisposing()
    {
    }

    private void Dispose(bool disposing)
    {
    }

    /// <summary>
    /// This overload is static and takes the handle explicitly, unlike the instance ReadMetadata
    /// overloads.
    /// </summary>
    public static bool ReadMetadata(nint handle, out byte[] data)
    {
        data = null;
        return false;
    }

    public static string FormatError(nint handle)
    {
        return null;
    }

    /// <summary>
    /// Returns the opened handle as nint, with sharing passed as a raw uint mode.
    /// </summary>
    public static nint OpenFile(string path, DeviceStatus2 access, uint shareMode, CreateDisposition disposition)
    {
        return default(nint);
    }

    public static void CloseHandle(nint handle)
    {
    }

    public static void FreeHandle(nint handle)
    {
    }

    private static void ReleaseHandle(nint handle)
    {
    }

    private static byte[] AllocateBuffer(int length)
    {
        return null;
    }

    public static DeviceDescriptor GetDeviceInfo(nint handle)
    {
        return null;
    }

    public static ControllerCapabilities GetDeviceDescriptor(nint handle)
    {
        return null;
    }

    /// <summary>
    /// Both start and count are 16-bit shorts, so the range they can express is capped at
    /// short.MaxValue.
    /// </summary>
    public static TextureLoader[] ReadDataBlocks(nint handle, short start, short count)
    {
        return null;
    }

    public static RecordLayout[] ReadDataSegments(nint handle, short start, short count)
    {
        return null;
    }
}
