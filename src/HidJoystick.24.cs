/*
 * Decodes raw HID input reports from one joystick into pressed buttons, value items and axis
 * readings. The constructor builds a layout from the device's button and value capabilities,
 * registers value items in an axis table, opens the device and, for Native sources, hands Poll to
 * a HapticEffect as its callback. Each poll walks the reports in a buffer. For each report,
 * ReadData fills the shared _dataList, ReadButtons sets buttons from HidP_GetUsages, then
 * ReadValues stores values taken from that list or from HidP_GetUsageValueArray. Values reach
 * their elements through _reportEntries by entry, range and element index, so reading must follow
 * the order the layout was built in.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

internal class HidJoystick : HidJoystickBase, IDisposable, IJoystickSource {

    /// <summary>
    /// Status code that each HidP_* call here is compared against to count as success; any other
    /// result skips that step.
    /// </summary>
    private const int HidpStatusSuccess = 0x110000;

    private int _joystickId;
    private JoystickSourceType _sourceType;
    private IntPtr _sourceHandle;
    /// <summary>
    /// Report ID per button, parallel to _buttonPositions and _buttonCachedStates and indexed by
    /// the same button index.
    /// </summary>
    private byte[] _buttonReportIds;
    /// <summary>
    /// Scratch flags for the report being decoded: set when a button is seen pressed, then reset so
    /// the next report of that ID starts clean.
    /// </summary>
    private bool[] _buttonCachedStates;
    private HidValueItem[] _valueItems;
    private AxisElement[] _axisElements;
    /// <summary>
    /// Copy of every axis element's value, refreshed at the end of ReadValues; each entry is -1
    /// until the first read.
    /// </summary>
    private int[] _axisValues;
    private int _buttonCount;
    private int _valueItemCount;
    private int _axisCount;

    private ButtonLoopSet buttonValues;

    /// <summary>
    /// One entry per button capability kept by DetermineDataFormat; ReadButtons queries
    /// HidP_GetUsages once for each entry whose report ID matches.
    /// </summary>
    private ItemCapture[] _buttonData;
    /// <summary>
    /// One per value capability kept, in the same order as _reportEntries, so an index into one is
    /// valid for the other.
    /// </summary>
    private ValueCapture[] _valueCaptures;
    /// <summary>
    /// Layout tree: per value capability, either one slot list or, for a range, one slot list per
    /// data index, with one slot per ReportCount.
    /// </summary>
    private ReportEntry[] _reportEntries;

    /// <summary>
    /// Button usages in button-index order; ArrayTools.IndexOf maps a reported usage back to its
    /// index, so a usage listed twice resolves to its first position.
    /// </summary>
    private ushort[] _buttonPositions;

    private RawInputAxisTable _axisTable;

    private readonly HapticEffect _deviceController;
    /// <summary>
    /// Reused for every report; ReadData clears and refills it before ReadValues searches it by
    /// data index.
    /// </summary>
    private readonly AList<HidNativeApi.HidData> _dataList;

    /// <summary>
    /// Native memory for HidP_GetData, grown in ReadData when a larger list is needed and released
    /// in Dispose.
    /// </summary>
    private NativeBuffer _dataBuffer;

    private bool _isDisposed;

    public int JoystickId {
        get { return _joystickId; }
    }

    public JoystickSourceType SourceKind {
        get { return _sourceType; }
    }

    public IntPtr SourceHandle {
        get { return _sourceHandle; }
    }

    /// <summary>
    /// Effective values of the button set for the update loop last passed to Update.
    /// </summary>
    public bool[] ButtonStates {
        get { return ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)buttonValues).Current.effectiveValue; }
    }

    public int[] AxisValues {
        get { return _axisValues; }
    }

    public int ButtonCount {
        get { return _buttonCount; }
    }

    /// <summary>
    /// Counts value items, not buttons.
    /// </summary>
    public int ButtonElementCount {
        get { return _valueItemCount; }
    }

    public int AxisElementCount {
        get { return _axisCount; }
    }

    public bool HasElements { get { return _buttonCount > 0 || _valueItemCount > 0 || _axisCount > 0; } }

    public bool SupportsVibration { get { return false; } }

    public int HatSwitchCount { get { return 0; } }

    public Rewired.InputSource InputSource { get { return (Rewired.InputSource)5; } }

    public AxisTableBase Parser { get { return _axisTable; } }

    public HidJoystick(int joystickId, JoystickSourceType joystickSourceType, IntPtr joystickSourceHandle, HidDevice hidDevice)
        : base(hidDevice) {
        _dataList = new AList<HidNativeApi.HidData>();

        _dataBuffer = new NativeBuffer(0);

        _joystickId = joystickId;
        _sourceType = joystickSourceType;
        _sourceHandle = joystickSourceHandle;

        _axisTable = new RawInputAxisTable();

        DetermineDataFormat();

        // Runs after DetermineDataFormat because CreateElement adds every value item to the table
        // first.
        _axisTable.Finish();

        // The device is opened after the layout is read; a failure is only logged, and UpdateValue
        // retries the open for sources that are not Native.
        _hidDevice.OpenDevice();
        if (!_hidDevice.isValid) Logger.LogError("Failed to open HID device for reading. This device (" + cachedHardwareIdentifierString + ") may not function.");

        // Only Native sources get a HapticEffect; Poll is its callback, so their reports reach
        // UpdateValue through it.
        if (_sourceType == JoystickSourceType.Native) {
            _deviceController = new HapticEffect(_hidDevice.sourceType, _hidDevice.deviceInfo.sourceHandle, cachedHardwareIdentifierString, new HapticEffect.PollFunction(Poll));
        }
    }

    #region Polling

    /// <summary>
    /// Decodes each of the reportCount reports held in dataBuffer in turn. Order matters: ReadData
    /// fills _dataList before ReadValues looks values up in it. When reportLength is 0 the report
    /// ID is taken as 0, the value for devices without report IDs.
    /// </summary>
    public void UpdateValue(IntPtr dataBuffer, int dataBufferLength, int reportCount, int reportLength, float timestamp) {
        if (_isDisposed) return;
        if (dataBufferLength <= 0) return;
        // Set when this call opened the device itself, so the finally block closes it again and
        // leaves the device as it found it.
        bool doCloseDevice = false;
        IntPtr preparsedData = IntPtr.Zero;
        try {
            if (!_hidDevice.isValid) {
                // Native sources are not reopened here, so with an invalid device they return
                // without decoding.
                if (_sourceType != JoystickSourceType.Native) _hidDevice.OpenDevice();
                if (!_hidDevice.isValid) return; // cannot poll since device is not initialized/open
                doCloseDevice = true;
            }

            // Preparsed data is fetched on each call and freed in the finally block, even when
            // decoding throws.
            if (!HidNativeApi.HidD_GetPreparsedData(_hidDevice.fileHandle, ref preparsedData)) return;

            // Math.Max keeps one pass when reportCount is 0, reading a single report at the buffer
            // start.
            for (int r = 0; r < Math.Max(1, reportCount); r++) {
                // Reports sit back to back: with reportLength 64, report 2 starts at byte 128.
                IntPtr report = new IntPtr(dataBuffer.ToInt64() + (long)r * reportLength);
                byte reportId;
                if (reportLength > 0) {
                    // The first byte of each report is its report ID.
                    reportId = Marshal.ReadByte(report, 0);
                } else {
                    reportId = 0;
                }

                ReadData(report, reportLength, preparsedData, _dataList, _dataBuffer);
                ReadButtons(report, reportLength, preparsedData, reportId, timestamp);
                ReadValues(_dataList, report, reportLength, preparsedData, reportId, timestamp);
            }

        } catch {
        } finally {
            try {
                if (preparsedData != IntPtr.Zero) HidNativeApi.HidD_FreePreparsedData(preparsedData);
            } catch { }
            if (doCloseDevice) {
                // We opened the device while polling here, so release it
                try {
                    _hidDevice.CloseDevice();
                } catch { }
            }
        }
    }

    #endregion

    #region Update Methods

    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);

        ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)buttonValues).SetUpdateLoop(updateLoop);

        // Haptic events are processed one per update, and only for Native sources, the only ones
        // with a HapticEffect.
        if (_sourceType == JoystickSourceType.Native) {
            if (_deviceController != null) _deviceController.ProcessOneEvent();
        }
    }

    public override void UpdateFinished() {
        ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)buttonValues).Current.ClearWasTrueThisFrame();
    }

    #endregion

    #region Device Initialization

    public override void Acquire() {
    }

    public override void Unacquire() {
    }

    public void SetJoystickId(int i) {
        _joystickId = i;
    }

    #endregion

    private void DetermineDataFormat() {
        _buttonCount = 0;

        // Buttons
        HidReportItem[] buttonCaps = _hidDevice.buttonCaps;
        // With no button capabilities the button arrays stay null and _buttonCount is 0, which
        // makes ReadButtons return at once.
        if (buttonCaps != null) {
            var buttonUsageList = new List<ushort>();
            var reportIdList = new List<byte>();
            var buttonsList = new List<ItemCapture>();

            for (int i = 0; i < buttonCaps.Length; i++) {
                HidReportItem item = buttonCaps[i];
                // Capabilities off the button usage page are dropped entirely and get no
                // ItemCapture.
                if (!HidUsageHelper.IsButtonUsagePage(item.UsagePage)) continue;

                if (item.IsRange) {
                    ushort usageMin = item.Range.UsageMin;
                    ushort usageMax = item.Range.UsageMax;
                    // Example: UsageMin 1 and UsageMax 12 give 12 buttons, usages 1 through 12,
                    // all tagged with this capability's report ID.
                    int usageCount = usageMax - usageMin + 1;
                    for (int j = 0; j < usageCount; j++) {
                        _buttonCount++;
                        buttonUsageList.Add((ushort)(usageMin + j));
                        reportIdList.Add(item.ReportId);
                    }
                } else {
                    // A single-usage capability is kept only if its usage also counts as a button
                    // usage.
                    if (!HidUsageHelper.IsButtonUsage(item.UsagePage, item.NotRange.Usage)) continue;
                    _buttonCount++;
                    buttonUsageList.Add(item.NotRange.Usage);
                    reportIdList.Add(item.ReportId);
                }

                // Reached only by kept capabilities, giving one ItemCapture per capability
                // whatever the number of buttons it adds.
                buttonsList.Add(new ItemCapture(item));
            }

            _buttonReportIds = reportIdList.ToArray();
            _buttonCachedStates = new bool[_buttonCount];
            _buttonPositions = buttonUsageList.ToArray();
            // The loop set is sized to the final button count and uses the update loop from the
            // configuration.
            buttonValues = new ButtonLoopSet(ReInput.UserData.ConfigVars.updateLoop, _buttonCount);
            _buttonData = buttonsList.ToArray();
        }

        // Values
        HidReportField[] valueCaps = _hidDevice.valueCaps;
        if (valueCaps != null) {
            var valueCaptureList = new List<ValueCapture>();
            var valueItemList = new List<HidValueItem>();
            var axisElementList = new List<AxisElement>();
            var reportEntryList = new List<ReportEntry>();

            for (int i = 0; i < valueCaps.Length; i++) {
                HidReportField field = valueCaps[i];
                // Skipped fields add neither a ValueCapture nor a report entry, which keeps both
                // lists at the same indices.
                if (!HidUsageHelper.IsValueUsagePage(field.UsagePage)) continue;

                if (field.IsRange) {
                    int dataIndexCount = field.Range.DataIndexMax - field.Range.DataIndexMin + 1;
                    int usageCount = field.Range.UsageMax - field.Range.UsageMin + 1;
                    // Example: with data indices 5 to 7 and usages 10 to 12, both counts are 3, so
                    // indices 5, 6 and 7 get usages 10, 11 and 12; with a single usage, or counts
                    // that differ, every index gets UsageMin.
                    bool usagePerDataIndex = usageCount > 1 && usageCount == dataIndexCount;

                    var rangeEntry = new ReportRangeEntry(dataIndexCount);
                    reportEntryList.Add(rangeEntry);

                    for (int rangeIndex = 0; rangeIndex < dataIndexCount; rangeIndex++) {
                        ushort usage = usagePerDataIndex ? (ushort)(field.Range.UsageMin + rangeIndex) : field.Range.UsageMin;
                        int reportCount = field.ReportCount;
                        rangeEntry.data[rangeIndex] = new ReportValueEntry(reportCount);
                        // A ReportCount above 1 means several values share one usage, and each
                        // gets its own slot keyed by j.
                        if (reportCount > 1) {
                            for (int j = 0; j < reportCount; j++) {
                                rangeEntry.data[rangeIndex].data[j] = CreateElement(valueItemList, axisElementList, _axisTable, field, usage, true, rangeIndex, j);
                            }
                        } else {
                            HidControllerElement element = CreateElement(valueItemList, axisElementList, _axisTable, field, usage, true, rangeIndex, 0);
                            // With ReportCount 0 the element is still created and listed, but the
                            // entry has no slot to hold it.
                            if (reportCount > 0) rangeEntry.data[rangeIndex].data[0] = element;
                        }
                    }
                } else {
                    ushort usage = field.NotRange.Usage;
                    int reportCount = field.ReportCount;
                    var valueEntry = new ReportValueEntry(reportCount);
                    reportEntryList.Add(valueEntry);

                    if (reportCount > 1) {
                        for (int j = 0; j < reportCount; j++) {
                            valueEntry.data[j] = CreateElement(valueItemList, axisElementList, _axisTable, field, usage, false, 0, j);
                        }
                    } else {
                        HidControllerElement element = CreateElement(valueItemList, axisElementList, _axisTable, field, usage, false, 0, 0);
                        if (reportCount > 0) valueEntry.data[0] = element;
                    }
                }

                // Added after the entry so ValueCapture i and _reportEntries[i] describe the same
                // field.
                valueCaptureList.Add(new ValueCapture(field));
            }

            _reportEntries = reportEntryList.ToArray();
            _valueItems = valueItemList.ToArray();
            _valueItemCount = _valueItems.Length;
            _axisElements = axisElementList.ToArray();
            _axisCount = _axisElements.Length;
            _axisValues = new int[_axisElements.Length];
            // Each axis reads -1 until ReadValues first copies a value in.
            for (int i = 0; i < _axisValues.Length; i++) {
                _axisValues[i] = -1;
            }
            _valueCaptures = valueCaptureList.ToArray();
        }

        // An empty array keeps GetElement's bounds check valid when the device has no value
        // capabilities.
        if (_reportEntries == null) _reportEntries = new ReportEntry[0];
    }

    private unsafe void ReadButtons(IntPtr report, int reportLength, IntPtr preparsedData, byte reportId, float timestamp) {
        if (_buttonCount == 0) return;
        ItemCapture[] buttonData = _buttonData;
        if (buttonData == null) return;

        int capacity = _buttonCount;
        // Room for one usage per known button; HidP_GetUsages writes at most usageCount entries
        // and sets usageCount to the number written.
        ushort* usages = stackalloc ushort[capacity];

        for (int i = 0; i < buttonData.Length; i++) {
            HidReportItem item = buttonData[i].otherData;
            // Only capabilities of the report being decoded are queried.
            if (item.ReportId != reportId) continue;

            bool isRange = item.IsRange;
            ushort usageMin;
            ushort usageMax;
            if (isRange) {
                usageMin = item.Range.UsageMin;
                usageMax = item.Range.UsageMax;
            } else {
                usageMin = item.NotRange.Usage;
                usageMax = usageMin;
            }

            uint usageCount = (uint)capacity;
            // Report type 0 is the input report type; the usage page and link collection narrow
            // the usages returned.
            int status = HidNativeApi.HidP_GetUsages(0, item.UsagePage, item.LinkCollection, (IntPtr)(void*)usages, ref usageCount, preparsedData, report, (uint)reportLength);
            // A failed query skips this capability, so its buttons are left to the release pass
            // below.
            if (status != HidpStatusSuccess) continue;

            for (int j = 0; j < usageCount; j++) {
                ushort usage = usages[j];
                if (isRange) {
                    // The call can return usages beyond this capability, so those outside its
                    // range or single usage are skipped.
                    if (usage < usageMin || usage > usageMax) continue;
                } else {
                    if (usage != item.NotRange.Usage) continue;
                }
                int buttonIndex = ArrayTools.IndexOf(_buttonPositions, usage);
                if (buttonIndex < 0) continue;
                // Pressed buttons are set true and flagged for the release pass.
                buttonValues.SetValue(buttonIndex, true, timestamp);
                _buttonCachedStates[buttonIndex] = true;
            }
        }

        // Release pass for this report's buttons: an unflagged button is set false, while a
        // flagged one stays true and has its flag reset. Example: button 3 pressed in one report
        // is set true; in the next report of the same ID without it, its flag is false, so it is
        // released. Buttons of other report IDs keep their state.
        for (int i = 0; i < _buttonCount; i++) {
            if (_buttonReportIds[i] != reportId) continue;
            if (!_buttonCachedStates[i]) {
                buttonValues.SetValue(i, false, timestamp);
            } else {
                _buttonCachedStates[i] = false;
            }
        }
    }

    private void ReadValues(AList<HidNativeApi.HidData> dataList, IntPtr report, int reportLength, IntPtr preparsedData, byte reportId, float timestamp) {
        if (_valueItemCount == 0 && _axisCount == 0) return;
        ValueCapture[] valueCaptures = _valueCaptures;
        if (valueCaptures == null) return;

        // Clear runs on this report's elements before new values are stored; elements of other
        // report IDs are left alone.
        for (int i = 0; i < _valueItemCount; i++) {
            if (_valueItems[i].ReportId == reportId) _valueItems[i].Clear();
        }
        for (int i = 0; i < _axisCount; i++) {
            if (_axisElements[i].ReportId == reportId) _axisElements[i].Clear();
        }

        // The index i is passed on as the entry index, valid because _valueCaptures and
        // _reportEntries were filled in step.
        for (int i = 0; i < valueCaptures.Length; i++) {
            ValueCapture capture = valueCaptures[i];
            HidReportField field = capture.otherData;
            if (field.ReportId != reportId) continue;

            if (field.IsRange) {
                // Uses the same data index count as the layout. The usage only advances when
                // usages map one to one onto data indices, matching usagePerDataIndex in
                // DetermineDataFormat.
                int dataIndexCount = field.Range.DataIndexMax - field.Range.DataIndexMin + 1;
                uint usageCount = (uint)field.Range.UsageMax - (uint)field.Range.UsageMin + 1u;
                ushort usage = field.Range.UsageMin;
                bool hasMultipleUsages = usageCount > 1u && usageCount == dataIndexCount;
                for (int j = 0; j < dataIndexCount; j++) {
                    if (hasMultipleUsages) usage = (ushort)(field.Range.UsageMin + j);
                    ReadValue(dataList, i, capture, reportLength, usage, preparsedData, report, j);
                }
            } else {
                // -1 marks a non-range field: TryGetDataValue then uses NotRange.DataIndex, and
                // GetElement ignores it for non-range entries.
                ReadValue(dataList, i, capture, reportLength, field.NotRange.Usage, preparsedData, report, -1);
            }
        }

        // Every axis is copied, not only those of this report ID.
        for (int i = 0; i < _axisCount; i++) {
            _axisValues[i] = _axisElements[i].Value;
        }
    }

    private void ReadValue(AList<HidNativeApi.HidData> dataList, int entryIndex, ValueCapture capture, int reportLength, ushort usage, IntPtr preparsedData, IntPtr report, int rangeIndex) {
        HidReportField field = capture.otherData;
        ushort reportCount = field.ReportCount;

        // Fields with ReportCount above 1 are read as a packed array; single values come from the
        // data list ReadData filled.
        if (reportCount > 1) {
            if (field.BitSize <= 0) return;
            // Bytes rounded up: ReportCount 3 at BitSize 12 is 36 bits, so 4 whole bytes plus 1
            // for the remainder gives 5.
            int byteCount = reportCount * field.BitSize / 8 + (reportCount * field.BitSize % 8 == 0 ? 0 : 1);
            // Unmanaged buffer for HidP_GetUsageValueArray, freed right after the values are
            // applied.
            IntPtr buffer = Marshal.AllocHGlobal(byteCount);
            if (GetUsageValueArray(field, reportLength, preparsedData, report, usage, reportCount, byteCount, buffer)) {
                ApplyValueArray(entryIndex, field.UsagePage, usage, rangeIndex, reportCount, buffer, byteCount, field.BitSize);
            }
            Marshal.FreeHGlobal(buffer);
            return;
        }

        uint value;
        // If no entry matches the data index, nothing is stored and the element keeps whatever
        // Clear left.
        if (TryGetDataValue(dataList, field, rangeIndex, out value)) {
            ApplyValue(entryIndex, field.UsagePage, usage, value, rangeIndex, 0);
        }
    }

    private bool TryGetDataValue(AList<HidNativeApi.HidData> dataList, HidReportField field, int rangeIndex, out uint value) {
        // Finds the raw value for a field's data index with a linear search; the first matching
        // entry wins.
        int count = dataList._count;
        int dataIndex;
        if (rangeIndex >= 0) {
            // Range example: DataIndexMin 5 and rangeIndex 2 give 7; Min holds the index at
            // DataIndexMax.
            dataIndex = UnityEngine.Mathf.Min(field.Range.DataIndexMin + rangeIndex, (int)field.Range.DataIndexMax);
        } else {
            dataIndex = field.NotRange.DataIndex;
        }
        for (int i = 0; i < count; i++) {
            if (dataList._items[i].DataIndex == dataIndex) {
                value = dataList[i].RawValue;
                return true;
            }
        }
        value = 0u;
        return false;
    }

    private bool GetUsageValueArray(HidReportField field, int reportLength, IntPtr preparsedData, IntPtr report, ushort usage, int reportCount, int bufferLength, IntPtr buffer) {
        // The byte count from ReadValue is passed as the buffer size, narrowed to a ushort.
        int status = HidNativeApi.HidP_GetUsageValueArray(0, field.UsagePage, field.LinkCollection, usage, buffer, (ushort)bufferLength, preparsedData, report, (uint)reportLength);
        return status == HidpStatusSuccess;
    }

    private static unsafe bool ReadData(IntPtr report, int reportLength, IntPtr preparsedData, AList<HidNativeApi.HidData> dataList, NativeBuffer buffer) {
        // Cleared first, so a failed call leaves the list empty rather than holding the previous
        // report's data.
        dataList.Clear();
        int maxDataCount = HidNativeApi.HidP_MaxDataListLength(0, preparsedData);
        // 8 bytes are reserved per entry, the stride at which entries are read back as HidData
        // below.
        int byteCount = maxDataCount * 8;
        // The buffer only grows and is reused at its largest size for later reports.
        if (buffer.Length < byteCount) buffer.Resize(byteCount, false);
        IntPtr pointer = buffer.Pointer;
        // In: room for maxDataCount entries; out: the count actually written.
        uint dataCount = (uint)maxDataCount;
        int status = HidNativeApi.HidP_GetData(0, pointer, ref dataCount, preparsedData, report, (uint)reportLength);
        if (status == HidpStatusSuccess && dataCount > 0u) {
            HidNativeApi.HidData* data = (HidNativeApi.HidData*)(void*)pointer;
            for (int i = 0; i < dataCount; i++) {
                dataList.Add(data[i]);
            }
        }
        return status == HidpStatusSuccess;
    }

    private void ApplyValue(int entryIndex, ushort usagePage, ushort usage, uint value, int rangeIndex, int elementIndex) {
        // A usage that is both a value and an axis usage goes to the value item; a usage that is
        // neither stores nothing.
        if (HidUsageHelper.IsValueUsage(usagePage, usage)) {
            SetValueItemValue(entryIndex, usagePage, usage, rangeIndex, elementIndex, value);
            return;
        }
        if (HidUsageHelper.IsAxisUsage(usagePage, usage)) {
            SetAxisElementValue(entryIndex, usagePage, usage, rangeIndex, elementIndex, value);
        }
    }

    private unsafe void ApplyValueArray(int entryIndex, ushort usagePage, ushort usage, int rangeIndex, ushort reportCount, IntPtr buffer, int bufferLength, ushort bitSize) {
        if (reportCount <= 1 || bufferLength <= 0) return;
        if (bitSize == 0) return;

        // Bytes per value, rounded up: BitSize 12 needs 2.
        int bytesPerValue = bitSize / 8;
        if (bitSize % 8 != 0) bytesPerValue++;

        // At most 4 bytes fit in the uint; wider values keep only their first 4 bytes.
        int copyCount = Math.Min(4, bytesPerValue);
        byte* source = (byte*)(void*)buffer;
        byte* valueBytes = stackalloc byte[bytesPerValue];

        for (ushort elementIndex = 0; elementIndex < reportCount; elementIndex++) {
            for (int i = 0; i < bytesPerValue; i++) {
                valueBytes[i] = 0;
            }

            // Example: with BitSize 12, element 1 starts at bit 12, which is byte 1 with a shift
            // of 4.
            int bitOffset = elementIndex * bitSize;
            int byteOffset = bitOffset / 8;
            int bitShift = bitOffset - byteOffset * 8;
            int bitsLeft = bitSize;

            for (int i = 0; i < bytesPerValue; i++) {
                // The bits of each target byte are the next bitCount bits after bitShift, and may
                // span two source bytes.
                int bitCount = Math.Min(8, bitsLeft);
                int bitStart = bitShift + i * 8;
                int bitEnd = bitStart + bitCount;
                int targetBit = 0;
                for (int bit = bitStart; bit < bitEnd; bit++) {
                    // Bits are counted from byteOffset: continuing the example, bits 4 to 11 fill
                    // valueBytes[0] from bits 4 to 7 of byte 1 and bits 0 to 3 of byte 2, then
                    // bits 12 to 15, which are bits 4 to 7 of byte 2, give the low 4 bits of
                    // valueBytes[1].
                    if ((source[byteOffset + (bit >> 3)] & 1 << (bit & 7)) != 0) {
                        valueBytes[i] = (byte)(valueBytes[i] | (byte)(1 << targetBit));
                    }
                    targetBit++;
                    bitsLeft--;
                }
            }

            // Bytes are copied in memory order, so valueBytes[0] becomes the low byte on a
            // little-endian host.
            uint value = 0u;
            for (int i = 0; i < copyCount; i++) {
                ((byte*)&value)[i] = valueBytes[i];
            }

            // elementIndex is the slot within the entry, matching the j used when the layout was
            // built.
            if (HidUsageHelper.IsValueUsage(usagePage, usage)) {
                SetValueItemValue(entryIndex, usagePage, usage, rangeIndex, elementIndex, value);
            } else if (HidUsageHelper.IsAxisUsage(usagePage, usage)) {
                SetAxisElementValue(entryIndex, usagePage, usage, rangeIndex, elementIndex, value);
            }
        }
    }

    private void SetValueItemValue(int entryIndex, ushort usagePage, ushort usage, int rangeIndex, int elementIndex, uint value) {
        // The as cast yields null when the slot is empty or holds an axis element, and the value
        // is then dropped.
        HidValueItem item = GetElement(_reportEntries, entryIndex, rangeIndex, elementIndex) as HidValueItem;
        if (item == null) return;
        item.RawValue = value;
    }

    private void SetAxisElementValue(int entryIndex, ushort usagePage, ushort usage, int rangeIndex, int elementIndex, uint value) {
        // The as cast yields null when the slot is empty or holds a value item, and the value is
        // then dropped.
        AxisElement element = GetElement(_reportEntries, entryIndex, rangeIndex, elementIndex) as AxisElement;
        if (element == null) return;
        element.RawValue = value;
    }

    /// <summary>
    /// This is the callback for HapticEffect. The whole buffer length is the report length times
    /// the number of reports, and UpdateValue decodes each report in turn.
    /// </summary>
    private void Poll(IntPtr dataBuffer, int reportLength, int reportCount, float timestamp) {
        UpdateValue(dataBuffer, reportLength * reportCount, reportCount, reportLength, timestamp);
    }

    protected override void Dispose(bool isDisposing) {
        if (_isDisposed) return;

        // Managed objects are released only on an explicit dispose; the flag is set either way, so
        // later Dispose calls and UpdateValue return at once.
        if (isDisposing) {
            if (_deviceController != null) _deviceController.Dispose();
            if (_dataBuffer != null) _dataBuffer.Dispose();
        }

        _isDisposed = true;

        base.Dispose(isDisposing);
    }

    private static HidControllerElement CreateElement(List<HidValueItem> valueItems, List<AxisElement> axisElements, RawInputAxisTable axisTable, HidReportField field, ushort usage, bool isRange, int rangeIndex, int index) {
        // For ranges the data index is DataIndexMin plus rangeIndex, the same index
        // TryGetDataValue looks up.
        int dataIndex = isRange ? field.Range.DataIndexMin + rangeIndex : field.NotRange.DataIndex;

        // Value usages are checked before axis usages. Only value items go into the axis table,
        // and the last argument flags a value usage that is also a button usage.
        if (HidUsageHelper.IsValueUsage(field.UsagePage, usage)) {
            var valueItem = new HidValueItem(field.ReportId, field.UsagePage, usage, dataIndex, field.BitSize, field.LogicalMin, field.LogicalMax, field.PhysicalMin, field.PhysicalMax, field.HasNull, field.IsAbsolute, index, HidUsageHelper.IsButtonUsage(field.UsagePage, usage));
            valueItems.Add(valueItem);
            axisTable.AddAxis(valueItem);
            return valueItem;
        }

        if (HidUsageHelper.IsAxisUsage(field.UsagePage, usage)) {
            var axisElement = new AxisElement(field.ReportId, field.UsagePage, usage, dataIndex, field.BitSize, field.LogicalMin, field.LogicalMax, field.PhysicalMin, field.PhysicalMax, field.HasNull, field.IsAbsolute, index);
            axisElements.Add(axisElement);
            return axisElement;
        }

        // Null leaves an empty slot, so values for this usage are read but stored nowhere.
        return null;
    }

    private HidControllerElement GetElement(ReportEntry[] entries, int entryIndex, int rangeIndex, int elementIndex) {
        // Unsigned compares reject negative indices too, since -1 becomes a very large uint.
        if ((uint)entryIndex >= (uint)entries.Length) return null;
        ReportEntry entry = entries[entryIndex];
        if (entry == null) return null;

        ReportValueEntry valueEntry;
        // rangeIndex is used only for range entries, so -1 is harmless for a non-range field.
        if (entry.isRange) {
            ReportValueEntry[] rangeEntries = ((ReportRangeEntry)entry).data;
            if ((uint)rangeIndex >= (uint)rangeEntries.Length) return null;
            valueEntry = rangeEntries[rangeIndex];
        } else {
            valueEntry = (ReportValueEntry)entry;
        }

        if ((uint)elementIndex >= (uint)valueEntry.data.Length) return null;
        return valueEntry.data[elementIndex];
    }

    #region Nested Types

    private class ItemCapture {
        public readonly HidReportItem otherData;
        public ItemCapture(HidReportItem cap) {
            otherData = cap;
        }
    }

    private class ValueCapture {
        public readonly HidReportField otherData;
        public ValueCapture(HidReportField cap) {
            otherData = cap;
        }
    }

    /// <summary>
    /// Base of the layout tree; isRange tells GetElement whether to cast to a range entry or a
    /// value entry.
    /// </summary>
    private abstract class ReportEntry {
        public readonly bool isRange;
        protected ReportEntry(bool isRange) {
            this.isRange = isRange;
        }
    }

    private class ReportValueEntry : ReportEntry {
        public readonly HidControllerElement[] data;
        public ReportValueEntry(int count)
            : base(false) {
            // A negative count becomes an empty array.
            if (count < 0) count = 0;
            data = new HidControllerElement[count];
        }
    }

    /// <summary>
    /// Holds one value entry per data index of a range capability.
    /// </summary>
    private class ReportRangeEntry : ReportEntry {
        public readonly ReportValueEntry[] data;
        public ReportRangeEntry(int count)
            : base(true) {
            if (count < 0) count = 0;
            data = new ReportValueEntry[count];
        }
    }

    #endregion
}
