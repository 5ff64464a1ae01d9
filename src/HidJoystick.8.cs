/*
 * Turns raw HID input reports from a joystick into button, axis and hat states. At construction,
 * CreateElementInfo walks the device's button and value capabilities and builds parallel
 * per-button arrays, axis and hat element lists, and a lookup tree (_capsEntries) that lines up
 * index for index with _valueEntries. UpdateValue takes a buffer of one or more reports and splits
 * it into single reports. For each report it fills _dataItems from the report's data list, then
 * updates the buttons, then stores axis and hat raw values through the lookup tree. For the Level4
 * source type, a HidInputPoller is created in the constructor and polled from Update, and its
 * callback feeds UpdateValue.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

/// <summary>
/// Joystick backed by a HID device. The constructor must run CreateElementInfo before
/// _layout.Finish, because creating the elements is what adds axes to the layout.
/// </summary>
class HidJoystick : JoystickBase, IDisposable, IInputDevice, IInputDevice2
{
    /// <summary>
    /// Status value the HidP calls return on success; every native call below is compared against
    /// it.
    /// </summary>
    private const int HidpStatusSuccess = 0x110000;

    // Joystick Info

    private int _joystickId;
    /// <summary>
    /// Chooses between two read paths: Level4 devices are polled by _poller, and other types have
    /// the device opened and closed around each UpdateValue call when it is not already open.
    /// </summary>
    private LevelKind _sourceType;
    private IntPtr _sourceHandle;

    // Buttons

    private byte[] _buttonReportIds;
    /// <summary>
    /// Scratch flags used only inside UpdateButtonValues to tell which buttons a report listed as
    /// pressed; they are cleared again before that method returns.
    /// </summary>
    private bool[] _buttonPressed;
    /// <summary>
    /// Parallel to _buttonReportIds and _buttonPressed: slot n holds the usage and report ID of
    /// button index n, the index used by _buttons.SetValue.
    /// </summary>
    private ushort[] _buttonUsages;
    private ButtonLoopSet _buttons;
    private ButtonEntry[] _buttonEntries;

    // Axes

    private HidAxisElement[] _axes;

    // Hats

    private HidHatElement[] _hats;
    /// <summary>
    /// Hat values as they stood at the end of the last processed report; every slot starts at -1
    /// until a report has been read.
    /// </summary>
    private int[] _previousHatValues;

    // Counts - Set in CreateElementInfo
    private int _buttonCount;
    private int _axisCount;
    private int _hatCount;

    // Value capabilities

    private ValueEntry[] _valueEntries;
    /// <summary>
    /// Lookup tree from value-caps index to created elements. Entry i matches _valueEntries[i]
    /// because both lists get exactly one entry per supported value cap in the same loop.
    /// </summary>
    private CapsEntry[] _capsEntries;

    // Capabilities

    private RawInputAxisSource _layout;

    /// <summary>
    /// Created only for the Level4 source type, so it stays null for the others and in placeholder
    /// instances.
    /// </summary>
    private readonly HidInputPoller _poller;
    /// <summary>
    /// Data items of the report currently being processed, refilled for each report and read by
    /// GetBufferedValue; shared instance state, reused across calls.
    /// </summary>
    private readonly AList<HidNativeApi.DataItem> _dataItems = new AList<HidNativeApi.DataItem>();
    /// <summary>
    /// Native scratch memory for HidNativeApi.GetData, grown on demand and never shrunk.
    /// </summary>
    private NativeBuffer _dataBuffer = new NativeBuffer(0);
    private bool _disposed;

    public int JoystickId { get { return _joystickId; } }

    public LevelKind SourceType { get { return _sourceType; } }

    public IntPtr SourceHandle { get { return _sourceHandle; } }

    // Buttons
    public bool[] ButtonStates { get { return _buttons.Current.effectiveValue; } }

    // Hats
    public int[] PreviousButtonValues { get { return _previousHatValues; } }

    // Counts
    public int ReportedButtonCount { get { return _buttonCount; } }
    public int AxisCount { get { return _axisCount; } }
    public int ButtonCount { get { return _hatCount; } }
    /// <summary>
    /// True when at least one of the three counts set in CreateElementInfo is above zero.
    /// </summary>
    public bool HasInputs { get { return _buttonCount > 0 || _axisCount > 0 || _hatCount > 0; } }
    public bool SupportsVibration { get { return false; } }

    public int ProductVersion { get { return 0; } }

    // Capabilities

    public InputSource InputSource { get { return (Rewired.InputSource)5; } }

    // Device Info
    public AxisSourceBase Layout { get { return _layout; } }

    /// <summary>
    /// Builds element info and the layout first, then opens the device. A failed open is only
    /// logged, so the object still exists but reads will find the device closed.
    /// </summary>
    public HidJoystick(int joystickId, LevelKind joystickSourceType, IntPtr joystickSourceHandle, DeviceInfo hidDevice)
        : base(hidDevice)
    {
        _joystickId = joystickId;
        _sourceType = joystickSourceType;
        _sourceHandle = joystickSourceHandle;

        _layout = new RawInputAxisSource();

        CreateElementInfo();

        _layout.Finish();

        // Open the device for reading
        Device.OpenDevice();

        // Check to make sure the device opened
        if (!Device.IsOpen)
        {
            Logger.LogError("Failed to open HID device for reading. This device (" + DeviceName + ") may not function.");
        }

        // Only the Level4 source type gets a poller; its reports come back through pollXInput.
        if (_sourceType == LevelKind.Level4)
        {
            _poller = new HidInputPoller(Device.DevicePath,
                                         Device.Capabilities.InputReportByteLength,
                                         DeviceName,
                                         new HidInputPoller.ReportCallback(pollXInput));
        }
    }

    // Used to make a placeholder HID joystick to retrieve information for mapping when no device is plugged in
    private HidJoystick(int joystickId, LevelKind joystickSourceType, DeviceInfo hidDevice)
        : base(hidDevice) {

        _joystickId = joystickId;
        _sourceType = joystickSourceType;

        _layout = new RawInputAxisSource();

        CreateElementInfo();

        _layout.Finish();
    }

    public void UpdateValue(IntPtr buffer, int totalLength, int reportCount, int reportLength, double currTime)
    {
        if (_disposed) return;
        if (totalLength <= 0) return;

        bool deviceNeedsClose = false;
        IntPtr preparsedData = IntPtr.Zero;

        try
        {
            // For Level4 a closed device means the read is skipped. Other types open the device
            // here and mark it for closing in the finally block.
            bool openThenClose = _sourceType != LevelKind.Level4; // only need to open/close the device if not XInput
            if (!Device.IsOpen)
            {
                if (!openThenClose) return;
                Device.OpenDevice();
                if (!Device.IsOpen) return;
                deviceNeedsClose = true;
            }

            // Preparsed data is fetched per call and freed in the finally block. If the fetch
            // fails, nothing is read.
            if (HidNativeApi.GetPreparsedData(Device.Handle, ref preparsedData))
            {
                // Reports sit back to back with a stride of reportLength, and a count of 0 or 1 is
                // treated as a single report. Example: reportCount 3 and reportLength 10 read
                // reports at offsets 0, 10 and 20.
                int count = reportCount > 1 ? reportCount : 1;
                for (int r = 0; r < count; r++)
                {
                var report = new IntPtr(buffer.ToInt64() + (long)r * reportLength);
                // The first byte of each report is taken as its report ID, and elements are only
                // updated when their caps carry that ID. The data-item read must come before
                // UpdateOtherValues, which looks up non-array values in _dataItems.
                var reportId = reportLength > 0 ? Marshal.ReadByte(report, 0) : (byte)0;

                // Read all data items of the report first
                UpdateButtonStateInfo(report, reportLength, preparsedData, _dataItems, _dataBuffer);

                // Update buttons
                UpdateButtonValues(report, reportLength, preparsedData, reportId, currTime);

                // Update other values
                UpdateOtherValues(_dataItems, report, reportLength, preparsedData, reportId, currTime);
                }
            }
        }
        catch
        {

        }
        finally
        {
            // Free the preparsed data pointer
            try { if (preparsedData != IntPtr.Zero) HidNativeApi.FreePreparsedData(preparsedData); }
            catch { }

            // Close the device if it was not open when the method was called
            try { if (deviceNeedsClose) Device.CloseDevice(); } catch { }
        }
    }

    /// <summary>
    /// Runs the base update, points the button set at the current loop, then asks the poller, if
    /// present, to poll.
    /// </summary>
    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);

        _buttons.SetUpdateLoop(updateLoop);

        // XInput must be updated manually
        if (_sourceType == LevelKind.Level4)
        {
            if (_poller != null) _poller.Poll();
        }
    }

    public override void UpdateFinished() {
        // Resets the per-frame "was true" markers of the current button set after the frame is
        // done.
        _buttons.Current.ClearWasTrueThisFrame();
    }

    public override void Acquire() {

    }

    public override void Unacquire() {

    }

    public override bool IsAttached() {
        return Device.IsConnected;
    }

    public void SetJoystickId(int joystickId) {
        _joystickId = joystickId;
    }

    public void SetJoystickSourceHandle(IntPtr joystickSourceHandle) {
        _sourceHandle = joystickSourceHandle;
    }

    /// <summary>
    /// Expands the capability tables into per-element data. Buttons get one slot per usage. Value
    /// caps on supported pages become HidAxisElement or HidHatElement objects, stored in
    /// _capsEntries by cap index, range index and array index.
    /// </summary>
    private void CreateElementInfo()
    {
        // Get the button usages

        _buttonCount = 0;

        HidButtonCaps[] buttonCaps = Device.ButtonCaps;
        var buttonUsages = new List<ushort>();
        var buttonReportIds = new List<byte>();
        var buttonEntries = new List<ButtonEntry>();

        if (buttonCaps != null)
        {
            for (int i = 0; i < buttonCaps.Length; i++)
            {
                // Caps outside a button usage page are skipped entirely and get no ButtonEntry.
                if (!HidCapsHelper.IsButtonPage(buttonCaps[i].UsagePage)) continue;

                if (buttonCaps[i].IsRange)
                {
                    ushort usageMin = buttonCaps[i].Range.UsageMin;
                    ushort usageMax = buttonCaps[i].Range.UsageMax;
                    // A range cap yields one button per usage. Example: UsageMin 1 and UsageMax 12
                    // give count 12 and usages 1 to 12, all tagged with the cap's report ID.
                    int count = usageMax - usageMin + 1;
                    for (int j = 0; j < count; j++)
                    {
                        _buttonCount++;
                        buttonUsages.Add((ushort)(usageMin + j));
                        buttonReportIds.Add(buttonCaps[i].ReportID);
                    }
                }
                else
                {
                    // A single-usage cap is only kept when HidCapsHelper.IsButton accepts the
                    // usage; otherwise it is skipped, like a non-button page.
                    if (!HidCapsHelper.IsButton(buttonCaps[i].UsagePage, buttonCaps[i].NotRange.Usage)) continue;
                    _buttonCount++;
                    buttonUsages.Add(buttonCaps[i].NotRange.Usage);
                    buttonReportIds.Add(buttonCaps[i].ReportID);
                }

                // One ButtonEntry per accepted cap; UpdateButtonValues queries the device once per
                // entry.
                buttonEntries.Add(new ButtonEntry(buttonCaps[i]));
            }

            _buttonReportIds = buttonReportIds.ToArray();
            _buttonPressed = new bool[_buttonCount];
            _buttonUsages = buttonUsages.ToArray();
            // The button set is sized to the total usage count, so its indices match
            // _buttonUsages.
            _buttons = new ButtonLoopSet(ReInput.UserData.ConfigVars.updateLoop, _buttonCount);
            _buttonEntries = buttonEntries.ToArray();
        }

        // Get the axes and hats

        HidValueCaps[] valueCaps = Device.ValueCaps;
        if (valueCaps != null)
        {
            var valueEntries = new List<ValueEntry>();
            var axes = new List<HidAxisElement>();
            var hats = new List<HidHatElement>();
            var capsEntries = new List<CapsEntry>();

            for (int i = 0; i < valueCaps.Length; i++)
            {
                // Only supported usage pages are considered axes/hats
                if (!HidCapsHelper.IsSupportedValuePage(valueCaps[i].UsagePage)) continue;

                if (valueCaps[i].IsRange)
                {
                    // Range
                    int dataIndexCount = valueCaps[i].Range.DataIndexMax - valueCaps[i].Range.DataIndexMin + 1;
                    int usageCount = valueCaps[i].Range.UsageMax - valueCaps[i].Range.UsageMin + 1;
                    // A range carries one usage per data index only when it has more than one
                    // usage and both counts agree. Example: usages 48..50 over data indices 5..7
                    // give 48, 49, 50; a range with UsageMin equal to UsageMax gives every data
                    // index that same usage.
                    bool usagePerDataIndex = usageCount > 1 && usageCount == dataIndexCount;

                    UsageRangeEntry rangeEntry = new UsageRangeEntry(dataIndexCount);
                    capsEntries.Add(rangeEntry);

                    for (int j = 0; j < dataIndexCount; j++)
                    {
                        ushort usage = usagePerDataIndex ? (ushort)(valueCaps[i].Range.UsageMin + j) : valueCaps[i].Range.UsageMin;
                        int reportCount = valueCaps[i].ReportCount;
                        rangeEntry.Ranges[j] = new UsageEntry(reportCount);
                        // ReportCount above 1 means a value array, and each array slot gets its
                        // own element.
                        if (reportCount > 1)
                        {
                            for (int k = 0; k < reportCount; k++)
                            {
                                rangeEntry.Ranges[j].Elements[k] = CreateElement(axes, hats, _layout, valueCaps[i], usage, true, j, k);
                            }
                        }
                        else
                        {
                            HidElement element = CreateElement(axes, hats, _layout, valueCaps[i], usage, true, j, 0);
                            // CreateElement still runs when ReportCount is 0, so an axis or hat
                            // can be listed, but the zero-length Elements array has no slot to
                            // keep it. CreateElement returns null when the usage is neither axis
                            // nor hat, and that null is stored as is.
                            if (reportCount > 0) rangeEntry.Ranges[j].Elements[0] = element;
                        }
                    }
                }
                else
                {
                    // Single usage
                    ushort usage = valueCaps[i].NotRange.Usage;
                    int reportCount = valueCaps[i].ReportCount;
                    UsageEntry usageEntry = new UsageEntry(reportCount);
                    capsEntries.Add(usageEntry);

                    if (reportCount > 1)
                    {
                        for (int k = 0; k < reportCount; k++)
                        {
                            usageEntry.Elements[k] = CreateElement(axes, hats, _layout, valueCaps[i], usage, false, 0, k);
                        }
                    }
                    else
                    {
                        HidElement element = CreateElement(axes, hats, _layout, valueCaps[i], usage, false, 0, 0);
                        if (reportCount > 0) usageEntry.Elements[0] = element;
                    }
                }

                // Added in step with the capsEntries entry above, which keeps the two arrays
                // aligned by index.
                valueEntries.Add(new ValueEntry(valueCaps[i]));
            }

            _capsEntries = capsEntries.ToArray();
            _axes = axes.ToArray();
            _axisCount = _axes.Length;

            _hats = hats.ToArray();
            _hatCount = _hats.Length;
            _previousHatValues = new int[_hats.Length];
            // -1 marks "no previous value yet" for every hat.
            for (int i = 0; i < _previousHatValues.Length; i++) _previousHatValues[i] = -1;

            _valueEntries = valueEntries.ToArray();
        }

        // Guarantees a non-null array when the device reports no value caps, so GetElement's
        // length check still works.
        if (_capsEntries == null) _capsEntries = new CapsEntry[0];
    }

    /// <summary>
    /// Reads the pressed usages of each button cap whose report ID matches. It sets those buttons
    /// to true, then releases every button of the same report that was not listed.
    /// </summary>
    private unsafe void UpdateButtonValues(IntPtr report, int reportLength, IntPtr preparsedData, byte reportId, double currTime)
    {
        if (_buttonCount == 0) return;

        ButtonEntry[] buttons = _buttonEntries;
        if (buttons == null) return;

        int usagesLength = _buttonCount;
        // Stack buffer sized to the total button count, which bounds how many usages one GetUsages
        // call can return.
        ushort* usages = stackalloc ushort[usagesLength];

        // Get the pressed buttons that were reported
        for (int i = 0; i < buttons.Length; i++)
        {
            // usageCount is passed in as the buffer capacity and comes back holding the number of
            // usages actually written.
            HidButtonCaps cap = buttons[i].ButtonCaps;

            // Check buffer report ID
            if (cap.ReportID != reportId) continue;

            bool isRange = cap.IsRange;
            ushort minUsage, maxUsage;

            if (isRange)
            {
                minUsage = cap.Range.UsageMin;
                maxUsage = cap.Range.UsageMax;
            }
            else
            {
                minUsage = cap.NotRange.Usage;
                maxUsage = minUsage;
            }

            uint usageCount = (uint)usagesLength;
            int status = HidNativeApi.GetUsages(0, cap.UsagePage, cap.LinkCollection, new IntPtr((void*)usages), ref usageCount, preparsedData, report, (uint)reportLength);
            // When a cap's query fails, its buttons are not marked pressed, so the release pass
            // below sets them to false.
            if (status != HidpStatusSuccess) continue;

            for (int j = 0; j < usageCount; j++)
            {
                ushort usage = usages[j];

                if (isRange)
                {
                    if (usage < minUsage || usage > maxUsage) continue;
                }
                else if (usage != cap.NotRange.Usage) continue;

                // Check if usage is mapped and if not, skip it
                int index = Rewired.Utils.ArrayTools.IndexOf<ushort>(_buttonUsages, usage);
                // Usages that are reported but were never registered in CreateElementInfo are
                // ignored.
                if (index < 0) continue;

                // Update our button states
                _buttons.SetValue(index, true, currTime);
                _buttonPressed[index] = true;
            }
        }

        // Release buttons of this report that were not reported as pressed
        for (int i = 0; i < _buttonCount; i++)
        {
            // Only buttons of this report are touched, so buttons of other report IDs keep their
            // state between reports. A flagged button keeps its true value and only has its
            // scratch flag reset.
            if (_buttonReportIds[i] != reportId) continue;
            if (_buttonPressed[i])
            {
                _buttonPressed[i] = false; // clear current state buttons value
                continue;
            }
            _buttons.SetValue(i, false, currTime);
        }
    }

    /// <summary>
    /// Clears the axes and hats belonging to this report, stores new raw values for each value cap
    /// with a matching report ID, and finally copies every hat's value into _previousHatValues.
    /// That copy runs after every report, including reports that do not carry the hats.
    /// </summary>
    private void UpdateOtherValues(AList<HidNativeApi.DataItem> dataItems, IntPtr report, int reportLength, IntPtr preparsedData, byte reportId, double currTime)
    {
        if (_axisCount == 0 && _hatCount == 0) return;

        ValueEntry[] entries = _valueEntries;
        if (entries == null) return;

        // Reset values
        for (int i = 0; i < _axisCount; i++)
        {
            if (_axes[i].ReportId == reportId) _axes[i].Clear();
        }
        for (int i = 0; i < _hatCount; i++)
        {
            if (_hats[i].ReportId == reportId) _hats[i].Clear();
        }

        // Update values
        for (int i = 0; i < entries.Length; i++)
        {
            ValueEntry entry = entries[i];
            HidValueCaps elementData = entry.ValueCaps;
            if (elementData.ReportID == reportId)
            {
                if (elementData.IsRange)
                {
                    // Same usage rule as in CreateElementInfo: UsageMax greater than UsageMin is
                    // the same test as usageCount > 1. So per-index usages are used only when
                    // usage and data-index counts agree.
                    uint count = (uint)(elementData.Range.DataIndexMax - elementData.Range.DataIndexMin + 1);
                    ushort usage = elementData.Range.UsageMin;
                    bool checkStorageUsages = elementData.Range.UsageMax > usage && elementData.Range.UsageMax - usage + 1 == count;
                    for (int j = 0; j < count; j++)
                    {
                        if (checkStorageUsages) usage = (ushort)(elementData.Range.UsageMin + j);
                        // i is the value-caps index and doubles as the _capsEntries index, because
                        // both arrays were built in step. j selects the range slot.
                        GetAndStoreElementAndArrayValue(dataItems, i, entry, reportLength, usage, preparsedData, report, j);
                    }
                }
                else
                {
                    // -1 as range index means a single-usage cap; GetElement ignores it for
                    // non-range entries.
                    GetAndStoreElementAndArrayValue(dataItems, i, entry, reportLength, elementData.NotRange.Usage, preparsedData, report, -1);
                }
            }
        }

        // Save previous hat values
        for (int i = 0; i < _hatCount; i++) _previousHatValues[i] = _hats[i].Value;
    }

    /// <summary>
    /// Array caps (ReportCount &gt; 1) are read directly from the report into temporary unmanaged
    /// memory and split into elements. Single values are taken from the data items that were
    /// already read.
    /// </summary>
    private void GetAndStoreElementAndArrayValue(AList<HidNativeApi.DataItem> dataItems, int entryIndex, ValueEntry entry, int reportLength, ushort usage, IntPtr preparsedData, IntPtr report, int rangeIndex)
    {
        HidValueCaps caps = entry.ValueCaps;
        ushort reportCount = caps.ReportCount;

        // Value arrays use a different method
        if (reportCount > 1)
        {
            if (caps.BitSize <= 0) return;
            // Byte length rounds the total bit count up. Example: 3 values of 12 bits are 36 bits,
            // so 4 bytes plus 1 for the remainder gives 5.
            int byteLength = (reportCount * caps.BitSize) / 8 + (((reportCount * caps.BitSize) % 8 == 0) ? 0 : 1); // round up
            IntPtr dataPtr = Marshal.AllocHGlobal(byteLength);
            if (GetUsageValueArray(caps, reportLength, preparsedData, report, usage, reportCount, byteLength, dataPtr))
            {
                StoreArrayValues(entryIndex, caps.UsagePage, usage, rangeIndex, reportCount, dataPtr, byteLength, caps.BitSize);
            }
            // The unmanaged buffer is freed whether or not the read succeeded.
            Marshal.FreeHGlobal(dataPtr);
            return;
        }

        uint value;
        // A single value is found by data index in _dataItems; when absent, nothing is stored and
        // the element keeps its cleared state.
        if (GetBufferedValue(dataItems, caps, rangeIndex, out value)) // query buffered value
        {
            // Value was returned, so store it
            StoreValue(entryIndex, caps.UsagePage, usage, value, rangeIndex, 0);
        }
    }

    /// <summary>
    /// Maps the cap and range index to a data index and scans the report's data items linearly for
    /// it. Example: DataIndexMin 4 and rangeIndex 2 look for data index 6, clamped so it never
    /// passes DataIndexMax.
    /// </summary>
    private bool GetBufferedValue(AList<HidNativeApi.DataItem> dataItems, HidValueCaps caps, int rangeIndex, out uint value)
    {
        int count = dataItems._count;
        int dataIndex;
        if (rangeIndex >= 0)
        {
            dataIndex = UnityEngine.Mathf.Min(caps.Range.DataIndexMin + rangeIndex, (int)caps.Range.DataIndexMax);
        }
        else
        {
            dataIndex = caps.NotRange.DataIndex;
        }

        for (int i = 0; i < count; i++)
        {
            if (dataItems._items[i].DataIndex == dataIndex)
            {
                value = dataItems[i].RawValue;
                return true;
            }
        }

        value = 0;
        return false;
    }

    private bool GetUsageValue(HidValueCaps cap, int reportLength, IntPtr preparsedData, IntPtr report, ushort usage, out uint value)
    {
        // Returns true only when the native call reports success; value is whatever the call
        // wrote.
        int status = HidNativeApi.GetUsageValue(0, cap.UsagePage, cap.LinkCollection, usage, out value, preparsedData, report, (uint)reportLength);
        if (status == HidpStatusSuccess)
        {
            return true;
        }
        return false;
    }

    private bool GetScaledUsageValue(HidValueCaps cap, int reportLength, IntPtr preparsedData, IntPtr report, ushort usage, out int value)
    {
        // Same success rule as GetUsageValue, but asks for the logical-to-physical scaled, signed
        // value.
        int status = HidNativeApi.GetScaledUsageValue(0, cap.UsagePage, cap.LinkCollection, usage, out value, preparsedData, report, (uint)reportLength);
        if (status == HidpStatusSuccess)
        {
            return true;
        }
        return false;
    }

    private bool GetUsageValueArray(HidValueCaps cap, int reportLength, IntPtr preparsedData, IntPtr report, ushort usage, int reportCount, int byteLength, IntPtr dataPtr)
    {
        // The buffer length is passed as a ushort, so callers must keep byteLength within that
        // range.
        int status = HidNativeApi.GetUsageValueArray(0, cap.UsagePage, cap.LinkCollection, usage, dataPtr, (ushort)byteLength, preparsedData, report, (uint)reportLength);
        if (status == HidpStatusSuccess)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Fetches every data item in the report through HidNativeApi.GetData into the native buffer
    /// and copies them into dataItems. The list is cleared first, so a failed read leaves it empty.
    /// The returned status flag is not used by UpdateValue.
    /// </summary>
    private static unsafe bool UpdateButtonStateInfo(IntPtr report, int reportLength, IntPtr preparsedData, AList<HidNativeApi.DataItem> dataItems, NativeBuffer buffer)
    {
        // Read all data items contained in the report
        dataItems.Clear();
        int maxItemCount = HidNativeApi.MaxDataListLength(0, preparsedData);
        // Eight bytes are reserved per possible item, using the device's maximum data list length,
        // and the buffer only grows.
        int totalByteCount = maxItemCount * 8;
        if (buffer.Length < totalByteCount)
        {
            buffer.Resize(totalByteCount, false);
        }
        IntPtr rawBufferPtr = buffer.Pointer;
        // itemCount goes in as capacity and comes back as the number of items actually returned.
        uint itemCount = (uint)maxItemCount;
        int status = HidNativeApi.GetData(0, rawBufferPtr, ref itemCount, preparsedData, report, (uint)reportLength);
        if (status == HidpStatusSuccess && itemCount > 0)
        {
            HidNativeApi.DataItem* items = (HidNativeApi.DataItem*)rawBufferPtr.ToPointer();
            for (int i = 0; i < itemCount; i++)
            {
                dataItems.Add(items[i]);
            }
        }

        if (status == HidpStatusSuccess) return true;

        return false;
    }

    private void StoreValue(int entryIndex, ushort usagePage, ushort usage, uint value, int rangeIndex, int arrayIndex)
    {
        // Axis is checked before hat, so a usage that matches both is stored as an axis; a usage
        // matching neither is dropped.
        if (HidCapsHelper.IsAxis(usagePage, usage))
        {
            StoreAxisValue(entryIndex, usagePage, usage, rangeIndex, arrayIndex, value);
            return;
        }

        if (HidCapsHelper.IsHat(usagePage, usage))
        {
            StoreHatValue(entryIndex, usagePage, usage, rangeIndex, arrayIndex, value);
        }
    }

    /// <summary>
    /// Unpacks reportCount packed values of bitSize bits each from the array buffer, widening each
    /// into a uint and storing it under array index i.
    /// </summary>
    private unsafe void StoreArrayValues(int entryIndex, ushort usagePage, ushort usage, int rangeIndex, ushort reportCount, IntPtr dataPtr, int byteLength, ushort bitSize)
    {
        if (reportCount <= 1 || byteLength <= 0) return;
        if (bitSize == 0) return;

        int bytesPerValue = bitSize / 8;
        if (bitSize % 8 != 0) bytesPerValue++;
        // At most four bytes fit the uint; wider values keep only their first four bytes.
        int valueByteCount = Math.Min(4, bytesPerValue);
        byte* dataBuffer = (byte*)dataPtr.ToPointer();
        byte* valueBytes = stackalloc byte[bytesPerValue];

        // Store each value of the array
        for (int i = 0; i < reportCount; i++)
        {
            // The per-value byte scratch is zeroed each time, because bits are only ORed in.
            for (int j = 0; j < bytesPerValue; j++) valueBytes[j] = 0;

            int startPositionInBits = i * bitSize;
            int startPositionInBytes = startPositionInBits / 8; // floored
            // Start bit of value i is i * bitSize. Example: 16-bit values, i = 2 start at bit 32,
            // which is byte 4 with bit offset 0, and are read from bytes 4 and 5.
            int bitOffset = startPositionInBits - startPositionInBytes * 8;
            int bitsRemaining = bitSize;

            for (int j = 0; j < bytesPerValue; j++)
            {
                byte dataByte = dataBuffer[startPositionInBytes + j];
                // Each pass copies at most eight bits of the current source byte, counting down
                // bitsRemaining. The offset applies only to the first byte and is reset after it.
                int endBit = bitOffset + Math.Min(8, bitsRemaining);
                int targetBit = 0;
                for (int k = bitOffset; k < endBit; k++)
                {
                    if ((dataByte & (1 << k)) != 0)
                    {
                        valueBytes[j] |= (byte)(1 << targetBit);
                    }
                    targetBit++;
                    bitsRemaining--;
                }
                bitOffset = 0;
            }

            uint value = 0;
            // Copies the bytes into the uint's memory in order, so on a little-endian machine
            // valueBytes[0] becomes the lowest byte.
            for (int j = 0; j < valueByteCount; j++) ((byte*)&value)[j] = valueBytes[j];

            if (HidCapsHelper.IsAxis(usagePage, usage))
            {
                StoreAxisValue(entryIndex, usagePage, usage, rangeIndex, i, value);
            }
            else if (HidCapsHelper.IsHat(usagePage, usage))
            {
                StoreHatValue(entryIndex, usagePage, usage, rangeIndex, i, value);
            }
        }
    }

    private void StoreAxisValue(int entryIndex, ushort usagePage, ushort usage, int rangeIndex, int arrayIndex, uint value)
    {
        // The cast filters by element type, so a missing slot or a slot holding a different
        // element type is silently ignored.
        HidAxisElement element = GetElement(_capsEntries, entryIndex, rangeIndex, arrayIndex) as HidAxisElement;
        if (element == null) return;
        element.RawValue = value;
    }

    private void StoreHatValue(int entryIndex, ushort usagePage, ushort usage, int rangeIndex, int arrayIndex, uint value)
    {
        HidHatElement element = GetElement(_capsEntries, entryIndex, rangeIndex, arrayIndex) as HidHatElement;
        if (element == null) return;
        element.RawValue = value;
    }

    private void pollXInput(IntPtr buffer, int reportLength, int reportCount, double currTime)
    {
        // Poller callback: the total length is derived from report length times count, then the
        // normal UpdateValue path runs.
        UpdateValue(buffer, reportLength * reportCount, reportCount, reportLength, currTime);
    }

    protected override void Dispose(bool disposing)
    {
        // Disposal happens once. Setting _disposed also makes later UpdateValue calls return at
        // once.
        if (_disposed) return;

        if (disposing)
        {
            // Managed owners are released only on an explicit dispose, not when running from a
            // finalizer.
            if (_poller != null) _poller.Dispose();
            if ((object)_dataBuffer != null) _dataBuffer.Dispose();
        }

        _disposed = true;
        base.Dispose(disposing);
    }

    public static HidJoystick Create(int joystickId, LevelKind joystickSourceType, DeviceInfo hidDevice)
    {
        // Uses the private constructor, which builds element info without opening the device or
        // creating a poller.
        return new HidJoystick(joystickId, joystickSourceType, hidDevice);
    }

    private static HidElement CreateElement(List<HidAxisElement> axes, List<HidHatElement> hats, RawInputAxisSource layout, HidValueCaps elementData, ushort usage, bool isRange, int rangeIndex, int arrayIndex)
    {
        // Range elements take DataIndexMin plus their range slot, and single ones take the cap's
        // own data index. This is the value GetBufferedValue later matches against.
        int dataIndex = isRange ? elementData.Range.DataIndexMin + rangeIndex : elementData.NotRange.DataIndex;

        // Axis wins over hat here too, matching StoreValue. The last constructor argument records
        // whether the usage also counts as a button.
        if (HidCapsHelper.IsAxis(elementData.UsagePage, usage))
        {
            // Is an axis
            HidAxisElement element = new HidAxisElement(elementData.ReportID, elementData.UsagePage, usage, dataIndex, elementData.BitSize, elementData.LogicalMin, elementData.LogicalMax, elementData.PhysicalMin, elementData.PhysicalMax, elementData.HasNull, elementData.IsAbsolute, arrayIndex, HidCapsHelper.IsButton(elementData.UsagePage, usage));

            // Add axis info to list
            axes.Add(element);

            // Add generic axis element info
            layout.AddAxis(element);

            // Only axes are added to the layout; hats go into the hat list alone.
            return element;
        }

        if (HidCapsHelper.IsHat(elementData.UsagePage, usage))
        {
            // Is a hat
            HidHatElement element = new HidHatElement(elementData.ReportID, elementData.UsagePage, usage, dataIndex, elementData.BitSize, elementData.LogicalMin, elementData.LogicalMax, elementData.PhysicalMin, elementData.PhysicalMax, elementData.HasNull, elementData.IsAbsolute, arrayIndex);

            // Add hat to list
            hats.Add(element);
            return element;
        }

        return null;
    }

    /// <summary>
    /// Walks _capsEntries by entry index, then range slot for range entries, then array slot. Any
    /// index outside its array gives null. The unsigned casts turn negatives into huge values, so
    /// -1 also fails the bounds tests.
    /// </summary>
    private HidElement GetElement(CapsEntry[] entries, int entryIndex, int rangeIndex, int arrayIndex)
    {
        if ((uint)entryIndex >= (uint)entries.Length) return null;

        CapsEntry entry = entries[entryIndex];
        if (entry == null) return null;

        UsageEntry usageEntry;
        if (entry.IsRange)
        {
            UsageEntry[] ranges = ((UsageRangeEntry)entry).Ranges;
            if ((uint)rangeIndex >= (uint)ranges.Length) return null;
            usageEntry = ranges[rangeIndex];
        }
        else
        {
            usageEntry = (UsageEntry)entry;
        }

        if ((uint)arrayIndex >= (uint)usageEntry.Elements.Length) return null;
        return usageEntry.Elements[arrayIndex];
    }

    // Debug
    private string buf2Str(byte[] buffer)
    {
        // Formats bytes as unpadded lowercase hex joined by ", "; for example, bytes 1 and 255
        // give "0x1, 0xff".
        if (buffer == null) return string.Empty;
        string s = "";
        for (int i = 0; i < buffer.Length; i++)
        {
            s += "0x" + buffer[i].ToString("x");
            if (i < buffer.Length - 1) s += ", ";
        }
        return s;
    }

    /// <summary>
    /// Turns a HidP status code into its symbolic name for messages, with unlisted codes shown as
    /// hex.
    /// </summary>
    private static string ReturnHIDPStrings(uint result)
    {
        switch (result)
        {
            case 0x00110000u: return "HIDP_STATUS_SUCCESS";
            case 0x80110001u: return "HIDP_STATUS_NULL";
            case 0xC0110001u: return "HIDP_STATUS_INVALID_PREPARSED_DATA";
            case 0xC0110002u: return "HIDP_STATUS_INVALID_REPORT_TYPE";
            case 0xC0110003u: return "HIDP_STATUS_INVALID_REPORT_LENGTH";
            case 0xC0110004u: return "HIDP_STATUS_USAGE_NOT_FOUND";
            case 0xC0110005u: return "HIDP_STATUS_VALUE_OUT_OF_RANGE";
            case 0xC0110006u: return "HIDP_STATUS_BAD_LOG_PHY_VALUES";
            case 0xC0110007u: return "HIDP_STATUS_BUFFER_TOO_SMALL";
            case 0xC0110008u: return "HIDP_STATUS_INTERNAL_ERROR";
            case 0xC0110009u: return "HIDP_STATUS_I8042_TRANS_UNKNOWN";
            case 0xC011000Au: return "HIDP_STATUS_INCOMPATIBLE_REPORT_ID";
            case 0xC011000Bu: return "HIDP_STATUS_NOT_VALUE_ARRAY";
            case 0xC011000Cu: return "HIDP_STATUS_IS_VALUE_ARRAY";
            case 0xC011000Du: return "HIDP_STATUS_DATA_INDEX_NOT_FOUND";
            case 0xC011000Eu: return "HIDP_STATUS_DATA_INDEX_OUT_OF_RANGE";
            case 0xC011000Fu: return "HIDP_STATUS_BUTTON_NOT_PRESSED";
            case 0xC0110010u: return "HIDP_STATUS_REPORT_DOES_NOT_EXIST";
            case 0xC0110020u: return "HIDP_STATUS_NOT_IMPLEMENTED";
        }
        return "Unknown: 0x" + result.ToString("x");
    }

    // Structs

    private class ButtonEntry
    {
        public readonly HidButtonCaps ButtonCaps;


        public ButtonEntry(HidButtonCaps cap)
        {
            ButtonCaps = cap;
        }
    }

    private class ValueEntry
    {
        public readonly HidValueCaps ValueCaps;

        public ValueEntry(HidValueCaps cap)
        {
            ValueCaps = cap;
        }
    }

    // Cached element lookups

    private abstract class CapsEntry
    {
        /// <summary>
        /// Tells GetElement whether to cast the entry to UsageRangeEntry or UsageEntry.
        /// </summary>
        public readonly bool IsRange;
        protected CapsEntry(bool isRange) {
            IsRange = isRange;
        }
    }

    private class UsageEntry : CapsEntry
    {
        /// <summary>
        /// Indexed by array slot within a value array; length is the cap's ReportCount.
        /// </summary>
        public readonly HidElement[] Elements;

        public UsageEntry(int count) : base(false) {
            // A negative count becomes an empty array rather than an exception.
            if (count < 0) count = 0;
            Elements = new HidElement[count];
        }
    }

    private class UsageRangeEntry : CapsEntry
    {
        /// <summary>
        /// One UsageEntry per data index in the range, each holding that index's array elements.
        /// </summary>
        public readonly UsageEntry[] Ranges; // index: range index

        public UsageRangeEntry(int count) : base(true) {
            if (count < 0) count = 0;
            Ranges = new UsageEntry[count];
        }
    }
}
