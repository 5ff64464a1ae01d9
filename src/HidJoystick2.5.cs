/*
 * Turns raw HID input reports into button, axis and hat state for a Rewired joystick. At
 * construction, InitializeElements walks the device's button and value capabilities once. It
 * assigns button slots and builds axis and hat elements, arranged in groups that mirror each value
 * capability. Reports arrive either through the ButtonPoller callback or through direct
 * UpdateValue calls. Each report is decoded by ReadReportData, then UpdateButtonValues, then
 * PackObjectDataIntoReportLink, all sharing the preparsed data fetched for that call. Indices
 * fixed at setup (button slot order, value-caps entry order) are reused when decoding, so setup
 * and decoding walk the capabilities in the same order with the same filters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using ObjectDataCollection = Rewired.Utils.Classes.Data.AList<NativeHid.HidpData>;
using ObjectData = NativeHid.HidpData;

/// <summary>
/// Values change only inside UpdateValue; Update and UpdateFinished frame those changes into
/// update-loop passes.
/// </summary>
internal class HidJoystick2 : JoystickBase, System.IDisposable, IHidReportSink, IJoystickSource {

    /// <summary>
    /// Status returned by the native HID calls on success. Every call result is compared against
    /// it, and any other value counts as failure for that step alone.
    /// </summary>
    private const int HidpStatusSuccess = 0x110000;

    private int _joystickId;
    private JoystickSourceType _sourceType;
    private IntPtr _sourceHandle;
    /// <summary>
    /// Report ID for each button slot, parallel to _buttonUsages. A report only updates the slots
    /// whose ID matches its first byte.
    /// </summary>
    private byte[] _buttonReportIds;
    /// <summary>
    /// Scratch flags set while reading one report's pressed usages and reset before the next
    /// report, so a press never carries over into another report.
    /// </summary>
    private bool[] _buttonPressedThisReport;
    private HidAxis[] _axes;
    private HatSwitchElement[] _hats;
    /// <summary>
    /// One direction per hat, in the order of _hats. Each starts at -1 and, after each decoded
    /// report, holds that hat's Direction.
    /// </summary>
    private int[] _hatDirections;
    private int _buttonCount;
    private int _axisCount;
    private int _hatCount;
    private ButtonLoopSet _buttonValues;
    private ButtonCapsEntry[] _buttonCapsEntries;
    private ValueCapsEntry[] _valueCapsEntries;
    /// <summary>
    /// One group per accepted value capability, at the same index as its entry in
    /// _valueCapsEntries. That shared index is how a decoded value finds its element.
    /// </summary>
    private UsageGroupBase[] _valueGroups;
    private ushort[] _buttonUsages;
    private RawInputAxisMap _axisMap;
    private readonly ButtonPoller _buttonPoller;
    /// <summary>
    /// Reused for every report: ReadReportData clears and refills it, then TryGetRawValue searches
    /// it.
    /// </summary>
    private readonly ObjectDataCollection _reportData;
    /// <summary>
    /// Native scratch space for the data list; it is resized only when too small.
    /// </summary>
    private NativeBuffer _dataBuffer;
    private bool _disposed;

    public int JoystickId
    {
        get
        {
            return _joystickId;
        }
    }
    public JoystickSourceType SourceType
    {
        get
        {
            return _sourceType;
        }
    }
    public IntPtr SourceHandle
    {
        get
        {
            return _sourceHandle;
        }
    }
    /// <summary>
    /// Effective button values from the data set of the currently selected update loop, indexed by
    /// button slot.
    /// </summary>
    public bool[] ButtonStates
    {
        get { return ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)_buttonValues).Current.effectiveValue; }
    }
    /// <summary>
    /// Returns the hat direction array itself, so callers see it change as reports are decoded.
    /// </summary>
    public int[] AxisSlots
    {
        get { return _hatDirections; }
    }
    public int ButtonCount
    {
        get { return _buttonCount; }
    }
    public int ValueCount
    {
        get { return _axisCount; }
    }
    /// <summary>
    /// Returns the hat count.
    /// </summary>
    public int ButtonElementCount
    {
        get { return _hatCount; }
    }
    public bool HasElements
    {
        get { return _buttonCount > 0 || _axisCount > 0 || _hatCount > 0; }
    }
    public bool SupportsRumble
    {
        get { return false; }
    }
    public int BatteryLevel
    {
        get { return 0; }
    }
    public Rewired.InputSource InputSourceKind
    {
        get { return InputSource.HID; }
    }
    /// <summary>
    /// The axis map built in the constructor; it holds every axis in creation order but no hats.
    /// </summary>
    public AxisSinkBase ReportLayout
    {
        get
        {
            return _axisMap;
        }
    }

    /// <summary>
    /// Builds the elements from the device capabilities, then tries to open the device for reading.
    /// A failed open is logged and construction continues anyway. Only the Hid source type gets a
    /// ButtonPoller, sized to the device's input report length and feeding OnPolledReport.
    /// </summary>
    public HidJoystick2(int joystickId, JoystickSourceType joystickSourceType, IntPtr joystickSourceHandle, HidDevice hidDevice) : base(hidDevice) {
        _reportData = new ObjectDataCollection();
        _dataBuffer = new NativeBuffer(0);

        _joystickId = joystickId;
        _sourceType = joystickSourceType;
        _sourceHandle = joystickSourceHandle;

        _axisMap = new RawInputAxisMap();
        InitializeElements();
        // Finish runs only after InitializeElements has added every axis to the map.
        _axisMap.Finish();

        Device.OpenDevice();
        if(!Device.IsOpen) {
            Rewired.Logger.LogError("Failed to open HID device for reading. This device (" + ProductName + ") may not function.");
        }

        if(_sourceType == JoystickSourceType.Hid) {
            _buttonPoller = new ButtonPoller(Device.DevicePath, Device.Caps.InputReportByteLength, ProductName,
                new ButtonPoller.InputReportCallback(OnPolledReport));
        }
    }

    /// <summary>
    /// Called from Create. Unlike the public constructor, it neither opens the device nor creates a
    /// poller, and the source handle stays IntPtr.Zero until SetJoystickSourceHandle is called.
    /// </summary>
    private HidJoystick2(int joystickId, JoystickSourceType joystickSourceType, HidDevice hidDevice) : base(hidDevice) {
        _reportData = new ObjectDataCollection();
        _dataBuffer = new NativeBuffer(0);

        _joystickId = joystickId;
        _sourceType = joystickSourceType;

        _axisMap = new RawInputAxisMap();
        InitializeElements();
        _axisMap.Finish();
    }

    /// <summary>
    /// Decodes each input report in the buffer into button, axis and hat values. A disposed instance or an empty
    /// buffer is ignored. Every failure is swallowed, so a bad report leaves earlier values in
    /// place rather than throwing into the update loop.
    /// </summary>
    public void UpdateValue(IntPtr reportPtr, int totalLength, int reportCount, int reportLength, float timestamp)
    {
        if(_disposed) return;
        if(totalLength <= 0) return;

        IntPtr preparsedData = IntPtr.Zero;
        bool openedDevice = false;

        try {
            try {
                // For non-Hid sources, a closed device is opened just for this call and closed
                // again in the finally block. A Hid source is never opened here, so a closed
                // device ends the call.
                bool isNotHid = _sourceType != JoystickSourceType.Hid;
                if(!Device.IsOpen) {
                    if(isNotHid) {
                        Device.OpenDevice();
                    }
                    if(!Device.IsOpen) return;
                    openedDevice = true;
                }

                // Preparsed data is fetched fresh on each call and released in the finally block,
                // including after an early return.
                if(NativeHid.GetPreparsedData(Device.Handle, ref preparsedData)) {
                    // At least one report is decoded even when reportCount is zero. Reports sit
                    // back to back: with reportLength 8 and reportCount 3, they start at offsets
                    // 0, 8 and 16.
                    for(int r = 0; r < Math.Max(1, reportCount); r++) {
                        IntPtr report = new IntPtr(reportPtr.ToInt64() + (long)r * reportLength);
                        byte reportId = 0;
                        // The first byte is taken as the report ID; with a zero length the ID
                        // stays 0.
                        if(reportLength > 0) reportId = System.Runtime.InteropServices.Marshal.ReadByte(report, 0);

                        // ReadReportData must run first because it fills _reportData, which
                        // PackObjectDataIntoReportLink reads for single values. UpdateButtonValues
                        // reads the report directly.
                        ReadReportData(report, reportLength, preparsedData, _reportData, _dataBuffer);
                        UpdateButtonValues(report, reportLength, preparsedData, reportId, timestamp);
                        PackObjectDataIntoReportLink(_reportData, report, reportLength, preparsedData, reportId, timestamp);
                    }
                }
            } catch { }
        } finally {
            // Each cleanup step has its own try, so a failure in one does not skip the other.
            try {
                if(preparsedData != IntPtr.Zero) NativeHid.FreePreparsedData(preparsedData);
            } catch { }
            try {
                if(openedDevice) Device.CloseDevice();
            } catch { }
        }
    }

    /// <summary>
    /// The button data set is switched to this update loop before the device is polled. Only Hid
    /// sources have a poller.
    /// </summary>
    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);
        ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)_buttonValues).SetUpdateLoop(updateLoop);
        if(_sourceType == JoystickSourceType.Hid) {
            if(_buttonPoller != null) _buttonPoller.Poll();
        }
    }

    /// <summary>
    /// Clears the was-true-this-frame marks on the current loop's button data once the frame's
    /// processing is done.
    /// </summary>
    public override void UpdateFinished() {
        ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)_buttonValues).Current.ClearWasTrueThisFrame();
    }

    public override void Acquire() { }

    public override void Unacquire() { }

    /// <summary>
    /// Attachment follows the device's connection state, not whether it is open.
    /// </summary>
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
    /// Buttons are taken in capability order, so that order fixes each slot index. A range
    /// capability covering usages 1 to 12 yields 12 consecutive slots sharing its report ID. With
    /// no button caps, the button arrays and value set stay null and the count stays 0.
    /// </summary>
    private void InitializeElements() {
        _buttonCount = 0;

        ButtonCaps[] buttonCaps = Device.ButtonCaps;
        List<ushort> buttonUsages = new List<ushort>();
        List<byte> buttonReportIds = new List<byte>();
        List<ButtonCapsEntry> buttonCapsEntries = new List<ButtonCapsEntry>();

        if(buttonCaps != null) {
            for(int i = 0; i < buttonCaps.Length; i++) {
                // Button caps must pass the page filter, and non-range caps must also pass the
                // usage filter. Range caps are expanded without a per-usage check.
                if(!HidUsageHelper.IsInSecondaryGroup(buttonCaps[i].UsagePage)) continue;

                if(buttonCaps[i].IsRange) {
                    ushort lower = buttonCaps[i].Range.UsageMin;
                    ushort upper = buttonCaps[i].Range.UsageMax;

                    // If UsageMax is below UsageMin, the count is zero or negative and no slots
                    // are added, but the entry is still kept.
                    int count = upper - lower + 1;

                    for(int y = 0; y < count; y++) {
                        _buttonCount++;
                        buttonUsages.Add((ushort)(lower + y));
                        buttonReportIds.Add(buttonCaps[i].ReportID);
                    }
                } else {
                    ushort usagePage = buttonCaps[i].UsagePage;
                    if(!HidUsageHelper.MatchesSecondary(usagePage, buttonCaps[i].NotRange.Usage)) continue;

                    _buttonCount++;
                    buttonUsages.Add(buttonCaps[i].NotRange.Usage);
                    buttonReportIds.Add(buttonCaps[i].ReportID);
                }
                buttonCapsEntries.Add(new ButtonCapsEntry(buttonCaps[i]));
            }

            _buttonReportIds = buttonReportIds.ToArray();
            _buttonPressedThisReport = new bool[_buttonCount];

            _buttonUsages = buttonUsages.ToArray();
            _buttonValues = new ButtonLoopSet(ReInput.UserData.ConfigVars.updateLoop, _buttonCount);
            _buttonCapsEntries = buttonCapsEntries.ToArray();
        }

        ValueCaps[] valueCaps = Device.ValueCaps;
        if(valueCaps != null) {
            List<ValueCapsEntry> valueCapsEntries = new List<ValueCapsEntry>();
            List<HidAxis> axes = new List<HidAxis>();
            List<HatSwitchElement> hats = new List<HatSwitchElement>();
            List<UsageGroupBase> groups = new List<UsageGroupBase>();

            for(int i = 0; i < valueCaps.Length; i++) {
                // Only value caps passing this filter get a group and an entry. Both are appended
                // in the same iteration, so group i always pairs with entry i.
                if(!HidUsageHelper.IsInAnyGroup(valueCaps[i].UsagePage)) continue;

                if(valueCaps[i].IsRange) {
                    ValueUsageRange range = valueCaps[i].Range;
                    int dataIndexCount = range.DataIndexMax - range.DataIndexMin + 1;
                    int usageCount = range.UsageMax - range.UsageMin + 1;
                    // When usages map one per data index, data index y gets UsageMin + y; usages
                    // 10 to 12 over data indices 5 to 7 give 10, 11, 12. Otherwise every data
                    // index shares UsageMin.
                    bool usagePerIndex = usageCount > 1 && usageCount == dataIndexCount;

                    UsageRangeGroup rangeGroup = new UsageRangeGroup(dataIndexCount);
                    groups.Add(rangeGroup);

                    for(int y = 0; y < dataIndexCount; y++) {
                        ushort usage = usagePerIndex ? (ushort)(range.UsageMin + y) : range.UsageMin;
                        int reportCount = valueCaps[i].ReportCount;
                        // Each data index gets its own group with one slot per reported value.
                        // Slots stay null where the usage is neither an axis nor a hat.
                        rangeGroup.Groups[y] = new SingleUsageGroup(reportCount);

                        if(reportCount > 1) {
                            for(int z = 0; z < reportCount; z++) {
                                rangeGroup.Groups[y].Elements[z] = CreateElement(axes, hats, _axisMap, valueCaps[i], usage, true, y, z);
                            }
                        } else {
                            HidElement element = CreateElement(axes, hats, _axisMap, valueCaps[i], usage, true, y, 0);
                            // A report count of zero leaves the group with no slots.
                            if(reportCount > 0) rangeGroup.Groups[y].Elements[0] = element;
                        }
                    }
                } else {
                    ushort usage = valueCaps[i].NotRange.Usage;
                    int reportCount = valueCaps[i].ReportCount;
                    SingleUsageGroup group = new SingleUsageGroup(reportCount);
                    groups.Add(group);

                    if(reportCount > 1) {
                        for(int z = 0; z < reportCount; z++) {
                            group.Elements[z] = CreateElement(axes, hats, _axisMap, valueCaps[i], usage, false, 0, z);
                        }
                    } else {
                        HidElement element = CreateElement(axes, hats, _axisMap, valueCaps[i], usage, false, 0, 0);
                        if(reportCount > 0) group.Elements[0] = element;
                    }
                }

                valueCapsEntries.Add(new ValueCapsEntry(valueCaps[i]));
            }

            _valueGroups = groups.ToArray();
            _axes = axes.ToArray();
            _axisCount = _axes.Length;
            _hats = hats.ToArray();
            _hatCount = _hats.Length;
            // Hats start at direction -1 until the first report is decoded.
            _hatDirections = new int[_hats.Length];
            for(int i = 0; i < _hatDirections.Length; i++) {
                _hatDirections[i] = -1;
            }
            _valueCapsEntries = valueCapsEntries.ToArray();
        }

        // Gives GetElement an array to bounds-check even when the device reports no value caps.
        if(_valueGroups == null) {
            _valueGroups = new UsageGroupBase[0];
        }
    }

    /// <summary>
    /// Reads the pressed usages for every button capability with this report ID and marks matching
    /// slots pressed. It then releases each slot with that report ID that was not reported. With
    /// buttons 0 to 3 on report ID 1 and only usage 3 returned, the slot holding usage 3 becomes
    /// true and the other three become false. Slots on other report IDs are untouched.
    /// </summary>
    private unsafe void UpdateButtonValues(IntPtr report, int reportLength, IntPtr preparsedData, byte reportId, float timestamp) {
        if(_buttonCount == 0) return;

        ButtonCapsEntry[] entries = _buttonCapsEntries;
        if(entries == null) return;

        int maxUsages = _buttonCount;
        // The list holds at most one usage per button slot. usageCount goes in as that capacity
        // and comes back as the number of usages written.
        ushort* usages = stackalloc ushort[maxUsages];

        for(int i = 0; i < entries.Length; i++) {
            ButtonCaps caps = entries[i].Caps;
            if(caps.ReportID != reportId) continue;

            bool isRange = caps.IsRange;
            ushort usageMin, usageMax;
            if(isRange) {
                usageMin = caps.Range.UsageMin;
                usageMax = caps.Range.UsageMax;
            } else {
                usageMin = caps.NotRange.Usage;
                usageMax = usageMin;
            }

            uint usageCount = (uint)maxUsages;
            // A failed read skips this capability, so its buttons are released in the second pass
            // unless another capability of the same report marked them.
            int status = NativeHid.GetUsages(0, caps.UsagePage, caps.LinkCollection, (IntPtr)usages, ref usageCount, preparsedData, report, (uint)reportLength);
            if(status != HidpStatusSuccess) continue;

            for(int y = 0; y < usageCount; y++) {
                ushort usage = usages[y];
                if(isRange) {
                    // The returned list covers the whole page and link collection, so each usage
                    // is checked against this capability's own range or single usage.
                    if(usage < usageMin || usage > usageMax) continue;
                } else {
                    if(usage != caps.NotRange.Usage) continue;
                }

                // The first slot with this usage wins, so two capabilities reporting the same
                // usage number map to one slot.
                int index = ArrayTools.IndexOf(_buttonUsages, usage);
                if(index < 0) continue;
                _buttonValues.SetValue(index, true, timestamp);
                _buttonPressedThisReport[index] = true;
            }
        }

        // Pressed slots have their scratch flag reset here, so the next report starts clean.
        for(int i = 0; i < _buttonCount; i++) {
            if(_buttonReportIds[i] != reportId) continue;
            if(!_buttonPressedThisReport[i]) {
                _buttonValues.SetValue(i, false, timestamp);
            } else {
                _buttonPressedThisReport[i] = false;
            }
        }
    }

    /// <summary>
    /// Clears every axis and hat belonging to this report, writes each value capability of the
    /// report into its elements, then copies every hat's direction. Because of the clear, an
    /// element whose value is not found in this report is left cleared rather than keeping an older
    /// value. Loop index i is passed as the group index, relying on entries and groups sharing
    /// order.
    /// </summary>
    private void PackObjectDataIntoReportLink(ObjectDataCollection data, IntPtr report, int reportLength, IntPtr preparsedData, byte reportId, float timestamp) {
        if (_axisCount == 0 && _hatCount == 0) return;

        ValueCapsEntry[] entries = _valueCapsEntries;
        if (entries == null) return;

        for (int i = 0; i < _axisCount; i++)
        {
            if (_axes[i].ReportId == reportId) _axes[i].Clear();
        }
        for (int i = 0; i < _hatCount; i++)
        {
            if (_hats[i].ReportId == reportId) _hats[i].Clear();
        }

        for (int i = 0; i < entries.Length; i++)
        {
            ValueCapsEntry entry = entries[i];
            ValueCaps caps = entry.Caps;
            if (caps.ReportID != reportId) continue;

            if (caps.IsRange)
            {
                // One step per data index, matching the elements built at setup.
                int count = caps.Range.DataIndexMax - caps.Range.DataIndexMin + 1;
                ushort usage = caps.Range.UsageMin;
                // When the usages do not map one per data index, every step reuses the same usage
                // and only the index y changes.
                bool isRange = caps.Range.UsageMax > usage && caps.Range.UsageMax - usage + 1 == count;
                for (int y = 0; y < count; y++)
                {
                    if (isRange) usage = (ushort)(caps.Range.UsageMin + y);

                    Linkage_PackValues(data, i, entry, reportLength, usage, preparsedData, report, y);
                }
            }
            else
            {
                // Single capabilities pass -1, which makes TryGetRawValue use NotRange.DataIndex.
                // GetElement ignores the index for non-range groups.
                Linkage_PackValues(data, i, entry, reportLength, caps.NotRange.Usage, preparsedData, report, -1);
            }
        }

        // All hats are copied, including those on other report IDs, which still hold their earlier
        // values.
        for (int z = 0; z < _hatCount; z++)
        {
            _hatDirections[z] = _hats[z].Direction;
        }
    }

    /// <summary>
    /// Chooses a path by report count. With more than one value per usage, the packed array is read
    /// from the report and split by ProcessValueArray. Otherwise the single raw value is looked up
    /// by data index in the list gathered by ReadReportData. The unmanaged array is freed right
    /// after use.
    /// </summary>
    private void Linkage_PackValues(ObjectDataCollection data, int groupIndex, ValueCapsEntry entry, int reportLength, ushort usage, IntPtr preparsedData, IntPtr report, int index)
    {
        ValueCaps linkCaps = entry.Caps;
        ushort reportCount = linkCaps.ReportCount;
        if (reportCount > 1)
        {
            if (linkCaps.BitSize <= 0) return;

            // Bytes needed for reportCount values of BitSize bits, rounded up. 3 values of 10 bits
            // make 30 bits: 3 whole bytes plus 1 for the remainder gives 4.
            int doubleWordRequiredBits = reportCount * linkCaps.BitSize / 8;
            int remainder = reportCount * linkCaps.BitSize % 8 == 0 ? 0 : 1;
            int dataLength = doubleWordRequiredBits + remainder;

            IntPtr pData = System.Runtime.InteropServices.Marshal.AllocHGlobal(dataLength);
            if (TryGetUsageValueArray(linkCaps, reportLength, preparsedData, report, usage, reportCount, dataLength, pData))
            {
                ProcessValueArray(groupIndex, linkCaps.UsagePage, usage, index, reportCount, pData, dataLength, linkCaps.BitSize);
            }
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pData);
            return;
        }

        uint value;
        // Single values come from the data list rather than a per-usage native call, and always go
        // to element slot 0.
        if (TryGetRawValue(data, linkCaps, index, out value))
        {
            SetElementRawValue(groupIndex, linkCaps.UsagePage, usage, value, index, 0);
        }
    }

    /// <summary>
    /// For range caps, the data index is DataIndexMin + index, capped at DataIndexMax; index 2 with
    /// DataIndexMin 5 gives 7. Otherwise it is NotRange.DataIndex. The first matching entry is
    /// returned. When none matches, value is 0 and false is returned, so the element stays as
    /// cleared.
    /// </summary>
    private bool TryGetRawValue(ObjectDataCollection data, ValueCaps caps, int index, out uint value) {
        int count = data._count;
        int dataIndex;
        if (index >= 0) {
            ValueUsageRange range = caps.Range;
            dataIndex = UnityEngine.Mathf.Min(range.DataIndexMin + index, (int)caps.Range.DataIndexMax);
        }
        else
        {
            dataIndex = caps.NotRange.DataIndex;
        }
        for (int i = 0; i < count; i++)
        {
            if (data._items[i].DataIndex == dataIndex)
            {
                value = data[i].RawValue;
                return true;
            }
        }
        value = 0;
        return false;
    }

    /// <summary>
    /// Returns true only when the native call reports success.
    /// </summary>
    private bool TryGetUsageValue(ValueCaps caps, int reportLength, IntPtr preparsedData, IntPtr report, ushort usage, out uint value) {
        int status = NativeHid.GetUsageValue(0, caps.UsagePage, caps.LinkCollection, usage, out value, preparsedData, report, (uint)reportLength);
        if (status == HidpStatusSuccess)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Like TryGetUsageValue, but through the scaled native call, yielding a signed value.
    /// </summary>
    private bool TryGetScaledUsageValue(ValueCaps caps, int reportLength, IntPtr preparsedData, IntPtr report, ushort usage, out int value) {
        int status = NativeHid.GetScaledUsageValue(0, caps.UsagePage, caps.LinkCollection, usage, out value, preparsedData, report, (uint)reportLength);
        if (status == HidpStatusSuccess)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// The buffer length passed to the native call is dataLength narrowed to ushort.
    /// </summary>
    private bool TryGetUsageValueArray(ValueCaps caps, int reportLength, IntPtr preparsedData, IntPtr report, ushort usage, int reportCount, int dataLength, IntPtr data) {
        int status = NativeHid.GetUsageValueArray(0, caps.UsagePage, caps.LinkCollection, usage, data, (ushort)dataLength, preparsedData, report, (uint)reportLength);
        if (status == HidpStatusSuccess)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Sizes the native buffer at 8 bytes per entry for the maximum list length, growing it only
    /// when too small. count goes in as capacity and comes back as the number of entries, which are
    /// copied in as HidpData structs. The collection is cleared first, so a failed read leaves it
    /// empty.
    /// </summary>
    private static unsafe bool ReadReportData(IntPtr report, int reportLength, IntPtr preparsedData, ObjectDataCollection data, NativeBuffer buffer) {
        data.Clear();
        int maxDataCount = NativeHid.MaxDataListLength(0, preparsedData);
        int byteCount = maxDataCount * 8;
        if (buffer.Length < byteCount) buffer.Resize(byteCount, false);
        IntPtr pointer = buffer.Pointer;

        uint count = (uint)maxDataCount;
        int status = NativeHid.GetData(0, pointer, ref count, preparsedData, report, (uint)reportLength);
        if (status == HidpStatusSuccess && count > 0)
        {
            ObjectData* items = (ObjectData*)pointer.ToPointer();
            for (int i = 0; i < count; i++)
            {
                data.Add(items[i]);
            }
        }

        if (status == HidpStatusSuccess)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Tests axis usage before hat usage, the same order CreateElement used, so the setter's type
    /// check finds the element built for that slot.
    /// </summary>
    private void SetElementRawValue(int groupIndex, ushort usagePage, ushort usage, uint value, int index, int subIndex) {
        if (HidUsageHelper.MatchesAny(usagePage, usage)) {
            SetAxisRawValue(groupIndex, usagePage, usage, index, subIndex, value);
        } else if (HidUsageHelper.IsSpecialPair(usagePage, usage)) {
            SetHatRawValue(groupIndex, usagePage, usage, index, subIndex, value);
        }
    }

    /// <summary>
    /// Unpacks reportCount values of bitSize bits each, lowest bit first: value i starts at bit i *
    /// bitSize, reading bit 0 of each byte first. For bitSize 4 and a first byte 0xA3, value 0 is
    /// 0x3 and value 1 is 0xA. Each value goes to element slot i of the group.
    /// </summary>
    private unsafe void ProcessValueArray(int groupIndex, ushort usagePage, ushort usage, int index, ushort reportCount, IntPtr data, int dataLength, ushort bitSize) {
        if (reportCount <= 1) return;
        if (dataLength <= 0) return;
        if (bitSize == 0) return;

        int byteCount = bitSize / 8;
        if (bitSize % 8 != 0) byteCount++;
        // Only four bytes fit in a uint, so bits beyond the first 32 are dropped.
        int valueByteCount = Math.Min(4, byteCount);
        byte* source = (byte*)data.ToPointer();
        byte* valueBytes = stackalloc byte[byteCount];

        for (ushort i = 0; i < reportCount; i++) {
            for (int y = 0; y < byteCount; y++) {
                valueBytes[y] = 0;
            }

            int startBit = i * bitSize;

            for (int bit = 0; bit < bitSize; bit++) {
                int srcBit = startBit + bit;
                if ((source[srcBit >> 3] & (1 << (srcBit & 7))) != 0) {
                    valueBytes[bit >> 3] = (byte)(valueBytes[bit >> 3] | (byte)(1 << (bit & 7)));
                }
            }

            // Bytes are copied into value by memory position, least significant first on a
            // little-endian machine.
            uint value = 0;
            for (int y = 0; y < valueByteCount; y++) {
                ((byte*)&value)[y] = valueBytes[y];
            }

            if (HidUsageHelper.MatchesAny(usagePage, usage)) {
                SetAxisRawValue(groupIndex, usagePage, usage, index, i, value);
            } else if (HidUsageHelper.IsSpecialPair(usagePage, usage)) {
                SetHatRawValue(groupIndex, usagePage, usage, index, i, value);
            }
        }
    }

    /// <summary>
    /// Writes only when the looked-up slot holds an axis. A missing slot or a hat yields null, and
    /// the value is dropped.
    /// </summary>
    private void SetAxisRawValue(int groupIndex, ushort usagePage, ushort usage, int index, int subIndex, uint value) {
        HidAxis axis = GetElement(_valueGroups, groupIndex, index, subIndex) as HidAxis;
        if (axis == null) return;
        axis.RawValue = value;
    }

    /// <summary>
    /// Writes only when the looked-up slot holds a hat. A missing slot or an axis yields null, and
    /// the value is dropped.
    /// </summary>
    private void SetHatRawValue(int groupIndex, ushort usagePage, ushort usage, int index, int subIndex, uint value) {
        HatSwitchElement hat = GetElement(_valueGroups, groupIndex, index, subIndex) as HatSwitchElement;
        if (hat == null) return;
        hat.RawValue = value;
    }

    private void OnPolledReport(IntPtr report, int reportLength, int reportCount, float timestamp) {
        // The poller passes a per-report length and a count. The total is their product, and each
        // report is decoded in turn.
        UpdateValue(report, reportLength * reportCount, reportCount, reportLength, timestamp);
    }

    /// <summary>
    /// A second call returns at once. The poller and buffer are disposed only on the managed path,
    /// and the flag also makes later UpdateValue calls return immediately.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if(_disposed) return;

        if(disposing) {
            if(_buttonPoller != null) _buttonPoller.Dispose();
            if(_dataBuffer != null) _dataBuffer.Dispose();
        }
        _disposed = true;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds through the private constructor, so the device is not opened and no poller is
    /// created.
    /// </summary>
    public static HidJoystick2 Create(int joystickId, JoystickSourceType joystickSourceType, HidDevice hidDevice) {
        return new HidJoystick2(joystickId, joystickSourceType, hidDevice);
    }

    /// <summary>
    /// The data index is DataIndexMin + rangeIndex for ranges, else NotRange.DataIndex. An axis
    /// usage becomes a HidAxis added to both the axis list and the axis map. A hat usage becomes a
    /// HatSwitchElement in the hat list only. Anything else returns null. index is the slot within
    /// a multi-value report.
    /// </summary>
    private static HidElement CreateElement(List<HidAxis> axes, List<HatSwitchElement> hats, RawInputAxisMap axisMap, ValueCaps caps, ushort usage, bool isRange, int rangeIndex, int index) {
        int dataIndex = isRange ? caps.Range.DataIndexMin + rangeIndex : caps.NotRange.DataIndex;

        if (HidUsageHelper.MatchesAny(caps.UsagePage, usage)) {
            HidAxis axis = new HidAxis(caps.ReportID, caps.UsagePage, usage, dataIndex, caps.BitSize, caps.LogicalMin, caps.LogicalMax, caps.PhysicalMin, caps.PhysicalMax, caps.Units, caps.UnitsExp, index, HidUsageHelper.MatchesSecondary(caps.UsagePage, usage));
            axes.Add(axis);
            axisMap.AddAxis(axis);
            return axis;
        }
        if (HidUsageHelper.IsSpecialPair(caps.UsagePage, usage))
        {
            HatSwitchElement hat = new HatSwitchElement(caps.ReportID, caps.UsagePage, usage, dataIndex, caps.BitSize, caps.LogicalMin, caps.LogicalMax, caps.PhysicalMin, caps.PhysicalMax, caps.Units, caps.UnitsExp, index);
            hats.Add(hat);
            return hat;
        }
        return null;
    }

    /// <summary>
    /// Resolves the group, then for range groups the per-data-index group, then the slot. Any
    /// out-of-bounds step or missing group returns null instead of throwing.
    /// </summary>
    private HidElement GetElement(UsageGroupBase[] groups, int groupIndex, int index, int elementIndex) {
        if (groupIndex < 0 || groupIndex >= groups.Length) return null;

        UsageGroupBase linkSet = groups[groupIndex];
        if (linkSet == null) return null;

        SingleUsageGroup valueSet;
        if (linkSet.IsRange)
        { // Range
            SingleUsageGroup[] rangeSets = ((UsageRangeGroup)linkSet).Groups;
            if (index < 0 || index >= rangeSets.Length) return null;

            valueSet = rangeSets[index];
        }
        else
        { // NotRange
            valueSet = (SingleUsageGroup)linkSet;
        }

        if (elementIndex < 0 || elementIndex >= valueSet.Elements.Length) return null;
        return valueSet.Elements[elementIndex];
    }

    /// <summary>
    /// Formats each byte as 0x plus unpadded lowercase hex, comma-separated: bytes 10 and 255 give
    /// "0xa, 0xff". Null gives an empty string.
    /// </summary>
    private string BytesToHexString(byte[] bytes) {
        if (bytes == null) {
            return string.Empty;
        }

        string b = "";
        for (int o = 0; o < bytes.Length; o++)
        {
            b += "0x" + bytes[o].ToString("x");
            if (o < bytes.Length - 1)
            {
                b += ", ";
            }
        }
        return b;
    }

    /// <summary>
    /// Maps a native status to its name. Unlisted codes come back as "Unknown: 0x" plus lowercase
    /// hex.
    /// </summary>
    private static string HidpStatusToString(uint status) {
        switch (status) {
            case (uint)HidpStatusSuccess: return "HIDP_STATUS_SUCCESS";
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
            default: return "Unknown: 0x" + status.ToString("x");
        }
    }

    /// <summary>
    /// Holds a button capability read at setup; UpdateButtonValues reads its report ID, page, link
    /// collection and usages.
    /// </summary>
    private class ButtonCapsEntry {
        public readonly ButtonCaps Caps;
        public ButtonCapsEntry(ButtonCaps cap) {
            Caps = cap;
        }
    }

    /// <summary>
    /// Holds a value capability read at setup, at the same index as its group in _valueGroups.
    /// </summary>
    private class ValueCapsEntry {
        public readonly ValueCaps Caps;
        public ValueCapsEntry(ValueCaps cap) {
            Caps = cap;
        }
    }

    /// <summary>
    /// Lets GetElement tell a range group from a single group by flag before casting.
    /// </summary>
    private abstract class UsageGroupBase {
        public readonly bool IsRange;
        protected UsageGroupBase(bool isRange) {
            IsRange = isRange;
        }
    }

    /// <summary>
    /// One slot per reported value of a single usage; a negative count becomes an empty array.
    /// </summary>
    private class SingleUsageGroup : UsageGroupBase { // NotRange
        public readonly HidElement[] Elements;
        public SingleUsageGroup(int count) : base(false) {
            if (count < 0) count = 0;
            Elements = new HidElement[count];
        }
    }

    /// <summary>
    /// One SingleUsageGroup per data index of a range capability; a negative count becomes an empty
    /// array.
    /// </summary>
    private class UsageRangeGroup : UsageGroupBase { // Range
        public readonly SingleUsageGroup[] Groups;
        public UsageRangeGroup(int count) : base(true) {
            if (count < 0) count = 0;
            Groups = new SingleUsageGroup[count];
        }
    }
}
