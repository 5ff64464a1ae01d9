/*
 * Turns raw HID input reports into button, axis and hat-switch state for one joystick. The
 * constructor reads the device's button items and value fields into parallel lookup tables and a
 * tree of control nodes, then opens the device and, for polled sources, starts a poller that calls
 * back into OnReport. Each report, whether polled or passed in directly, goes through UpdateValue.
 * UpdateValue fetches preparsed data, collects the report's raw data list, and then decodes
 * buttons and values for that report ID only. Controls that belong to other report IDs keep their
 * previous state.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

internal class HidJoystick2 : JoystickBase, IDisposable, HidJoystick, IUpdatableInput {
    #region Fields

    /// <summary>
    /// Status code the native HID calls return on success, compared against every GetUsages,
    /// GetUsageValueArray and GetData result.
    /// </summary>
    private const int HidStatusSuccess = 0x110000;

    private int _joystickId;                                                    // The current joystick ID
    private HidSourceKind _sourceKind;                                          // The source of the joystick input
    private IntPtr _sourceHandle;                                               // The handle for the source of the joystick input
    /// <summary>
    /// Indexed by button index, in parallel with _buttonUsages: entry i is the report ID that
    /// carries button i.
    /// </summary>
    private byte[] _buttonReportIds;
    /// <summary>
    /// Scratch flags used only inside DecodeButtons to mark the buttons found pressed in the
    /// current report; they are reset there before it returns.
    /// </summary>
    private bool[] _buttonPressed;
    private AxisElement[] _axisElements;
    private HatSwitchElement[] _hatElements;
    private int[] _hatValues;

    private int _buttonCount;
    private int _axisCount;
    private int _hatCount;
    private ButtonLoopSet _buttonLoopSet;
    private ReportItemEntry[] _buttonItemEntries;
    /// <summary>
    /// Parallel to _controlNodes: both get exactly one entry per supported value field, in the same
    /// order, so a field's index here is also its node index.
    /// </summary>
    private ReportFieldEntry[] _fieldEntries;
    private ControlNode[] _controlNodes;
    private ushort[] _buttonUsages;
    private PlatformAxisMap _axisMap;
    private readonly HidInputPoller _poller;
    private readonly AList<HidNativeMethods.HidRawReport> _rawReports;
    private NativeBuffer _reportBuffer;
    private bool _disposed;

    #endregion

    #region Properties

    public int JoystickId { get { return _joystickId; } }
    public HidSourceKind SourceKind { get { return _sourceKind; } }
    public IntPtr SourceHandle { get { return _sourceHandle; } }
    public bool[] ButtonStates { get { return _buttonLoopSet.Current.effectiveValue; } }
    public int[] ButtonIndexMap { get { return _hatValues; } }
    public int ButtonCount { get { return _buttonCount; } }
    public int AxisCount { get { return _axisCount; } }
    public int ButtonEntryCount { get { return _hatCount; } }

    public bool HasInputs { get { return _buttonCount > 0 || _axisCount > 0 || _hatCount > 0; } }
    public bool HasRumble { get { return false; } }
    public int BaseIndex { get { return 0; } }
    public InputSource DeviceInputSource { get { return (InputSource)5; } }

    public AxisSourceBase AxisSource { get { return _axisMap; } }
    #endregion

    #region Constructors

    /// <summary>
    /// Elements are built and the axis map finished before the device is opened, so the control
    /// tables exist even when opening fails; a failed open is only logged. A poller is created only
    /// for polled sources, which leaves _poller null for every other source kind.
    /// </summary>
    public HidJoystick2(int joystickId, HidSourceKind joystickSourceType, IntPtr joystickSourceHandle, HidDevice hidDevice) : base(hidDevice) {
        _rawReports = new AList<HidNativeMethods.HidRawReport>();
        _reportBuffer = new NativeBuffer(0);
        _joystickId = joystickId;
        _sourceKind = joystickSourceType;
        _sourceHandle = joystickSourceHandle;

        _axisMap = new PlatformAxisMap();
        CreateElements();
        _axisMap.Finish();

        Device.OpenDevice();
        if (!Device.IsOpen) {
            Logger.LogError("Failed to open HID device for reading. This device (" + ProductName + ") may not function.");
        }

        if (_sourceKind == HidSourceKind.Polled) {
            _poller = new HidInputPoller(Device.InputBufferSize, Device.Capabilities.InputReportByteLength, ProductName, new HidInputPoller.ReportCallback(OnReport));
        }
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Decodes one report at reportBuffer. A disposed joystick or an empty buffer is ignored. A
    /// device that is closed is reopened only for non-polled sources, and it is closed again in
    /// finally only if this call opened it. Preparsed data is fetched on each call and always
    /// freed. Exceptions from decoding are swallowed, so a bad report leaves the state as it was
    /// before that report.
    /// </summary>
    public void UpdateValue(IntPtr reportBuffer, int bufferSize, int reportCount, int reportSize, float timestamp) {
        if (_disposed) return;
        if (bufferSize <= 0) return;
        bool didOpen = false;
        IntPtr preparsedData = IntPtr.Zero;
        try {
            if (!Device.IsOpen) {
                if (_sourceKind == HidSourceKind.Polled) return;
                Device.OpenDevice();
                if (!Device.IsOpen) return;
                didOpen = true;
            }
            if (!HidNativeMethods.GetPreparsedData(Device.Handle, ref preparsedData)) return;

            // With reportSize 0 the report ID stays 0, so only controls declared on report 0 are
            // matched.
            IntPtr report = reportBuffer;
            byte reportId = 0;
            if (reportSize > 0) {
                // The first byte of the report holds the report ID
                reportId = Marshal.ReadByte(report, 0);
            }
            // Must run before DecodeValues, which reads single values out of the _rawReports list
            // filled here.
            ReadReportData(report, reportSize, preparsedData, _rawReports, _reportBuffer);
            DecodeButtons(report, reportSize, preparsedData, reportId, timestamp);
            DecodeValues(_rawReports, report, reportSize, preparsedData, reportId, timestamp);
        } catch {
        } finally {
            try {
                if (preparsedData != IntPtr.Zero) HidNativeMethods.FreePreparsedData(preparsedData);
            } catch {
                // Ignore the error
            }
            try {
                if (didOpen) Device.CloseDevice();
            } catch {
                // Ignore the error
            }
        }
    }

    /// <summary>
    /// Selects the button set for the current update loop before any polling is done in this call.
    /// </summary>
    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);

        _buttonLoopSet.SetUpdateLoop(updateLoop);

        if (_sourceKind == HidSourceKind.Polled && _poller != null) {
            _poller.Poll();
        }
    }

    public override void UpdateFinished() {
        _buttonLoopSet.Current.ClearWasTrueThisFrame();
    }

    public override void Acquire() {
    }

    public override void Unacquire() {
    }

    public void SetJoystickId(int id) {
        _joystickId = id;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Builds the button tables and the value-control tree from the device's descriptions. A button
    /// item counts only if it is on the button page. A range item adds one button per usage from
    /// UsageMin to UsageMax, each tagged with the item's report ID. For example, usages 1 to 4 add
    /// four buttons. A non-range item must also be digital.
    /// </summary>
    private void CreateElements() {
        _buttonCount = 0;

        var buttonItems = Device.ButtonItems;
        var buttonUsages = new List<ushort>();
        var buttonReportIds = new List<byte>();
        var itemEntries = new List<ReportItemEntry>();
        if (buttonItems != null) {
            for (int i = 0; i < buttonItems.Length; i++) {
                if (!HidUsageHelper.IsButtonPage(buttonItems[i].UsagePage)) continue;

                if (buttonItems[i].IsRange) {
                    ushort usageMin = buttonItems[i].Range.UsageMin;
                    ushort usageMax = buttonItems[i].Range.UsageMax;
                    int usageCount = usageMax - usageMin + 1;
                    for (int j = 0; j < usageCount; j++) {
                        _buttonCount++;
                        buttonUsages.Add((ushort)(usageMin + j));
                        buttonReportIds.Add(buttonItems[i].ReportId);
                    }
                } else {
                    if (!HidUsageHelper.IsDigital(buttonItems[i].UsagePage, buttonItems[i].NotRange.Usage)) continue;
                    _buttonCount++;
                    buttonUsages.Add(buttonItems[i].NotRange.Usage);
                    buttonReportIds.Add(buttonItems[i].ReportId);
                }
                // Only items that produced buttons get an entry, so DecodeButtons queries just
                // these items.
                itemEntries.Add(new ReportItemEntry(buttonItems[i]));
            }
        }

        _buttonReportIds = buttonReportIds.ToArray();
        _buttonPressed = new bool[_buttonCount];
        _buttonUsages = buttonUsages.ToArray();
        // Sized to the final button count, which is why it is created only after every item has
        // been counted.
        _buttonLoopSet = new ButtonLoopSet(ReInput.UserData.ConfigVars.updateLoop, _buttonCount);
        _buttonItemEntries = itemEntries.ToArray();

        var valueFields = Device.ValueFields;
        if (valueFields != null) {
            var fieldEntries = new List<ReportFieldEntry>();
            var axes = new List<AxisElement>();
            var hats = new List<HatSwitchElement>();
            var nodes = new List<ControlNode>();

            for (int i = 0; i < valueFields.Length; i++) {
                var field = valueFields[i];
                if (!HidUsageHelper.IsSupportedValuePage(field.UsagePage)) continue;

                // A range field gets one slot per data index. Each data index has its own usage
                // only when there is more than one usage and the counts match. For example, usages
                // 10 to 12 over data indexes 4 to 6 give usages 10, 11 and 12, while usages 10 to
                // 10 reuse usage 10 for all three slots.
                if (field.IsRange) {
                    int dataIndexCount = field.Range.DataIndexMax - field.Range.DataIndexMin + 1;
                    int usageCount = field.Range.UsageMax - field.Range.UsageMin + 1;
                    bool usagePerDataIndex = usageCount > 1 && usageCount == dataIndexCount;

                    var rangeNode = new ControlRangeNode(dataIndexCount);
                    nodes.Add(rangeNode);
                    for (int j = 0; j < dataIndexCount; j++) {
                        ushort usage = usagePerDataIndex ? (ushort)(field.Range.UsageMin + j) : field.Range.UsageMin;
                        int reportCount = field.ReportCount;
                        rangeNode.Slots[j] = new ControlSlots(reportCount);
                        if (reportCount > 1) {
                            for (int k = 0; k < reportCount; k++) {
                                rangeNode.Slots[j].Nodes[k] = CreateControl(axes, hats, _axisMap, field, usage, true, j, k);
                            }
                        } else {
                            // When ReportCount is 0, the control is still created and added to the
                            // axis or hat lists, but no slot holds it, so GetControl cannot reach
                            // it.
                            var control = CreateControl(axes, hats, _axisMap, field, usage, true, j, 0);
                            if (reportCount > 0) rangeNode.Slots[j].Nodes[0] = control;
                        }
                    }
                } else {
                    ushort usage = field.NotRange.Usage;
                    int reportCount = field.ReportCount;
                    var slots = new ControlSlots(reportCount);
                    nodes.Add(slots);
                    if (reportCount > 1) {
                        for (int k = 0; k < reportCount; k++) {
                            slots.Nodes[k] = CreateControl(axes, hats, _axisMap, field, usage, false, 0, k);
                        }
                    } else {
                        var control = CreateControl(axes, hats, _axisMap, field, usage, false, 0, 0);
                        if (reportCount > 0) slots.Nodes[0] = control;
                    }
                }
                fieldEntries.Add(new ReportFieldEntry(field));
            }

            _controlNodes = nodes.ToArray();
            _axisElements = axes.ToArray();
            _axisCount = _axisElements.Length;
            _hatElements = hats.ToArray();
            _hatCount = _hatElements.Length;
            // Starts every hat at -1 until a report carrying it has been decoded.
            _hatValues = new int[_hatElements.Length];
            for (int i = 0; i < _hatValues.Length; i++) {
                _hatValues[i] = -1;
            }
            _fieldEntries = fieldEntries.ToArray();
        }

        if (_controlNodes == null) {
            _controlNodes = new ControlNode[0];
        }
    }

    /// <summary>
    /// Asks the native layer for the pressed usages on each matching item's page, keeps those
    /// within the item's usage range, and sets the matching buttons. Then it releases the rest of
    /// this report's buttons. The usage buffer is stack-allocated with room for every button on the
    /// device.
    /// </summary>
    private unsafe void DecodeButtons(IntPtr report, int reportSize, IntPtr preparsedData, byte reportId, float timestamp) {
        if (_buttonCount == 0) return;
        var entries = _buttonItemEntries;
        if (entries == null) return;

        int maxUsages = _buttonCount;
        ushort* usages = stackalloc ushort[maxUsages];

        for (int i = 0; i < entries.Length; i++) {
            var item = entries[i].Item;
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

            uint usageCount = (uint)maxUsages;
            int status = HidNativeMethods.GetUsages(0, item.UsagePage, item.LinkCollection, (IntPtr)usages, ref usageCount, preparsedData, report, (uint)reportSize);
            // A failed query leaves that item's buttons unmarked, so the release loop below sets
            // them to false.
            if (status != HidStatusSuccess) continue;

            for (int j = 0; j < usageCount; j++) {
                ushort usage = usages[j];
                if (isRange) {
                    if (usage < usageMin || usage > usageMax) continue;
                } else if (usage != item.NotRange.Usage) {
                    continue;
                }

                // Looked up by usage and report ID, so a usage shared by items of two reports maps
                // to the button of this report.
                int buttonIndex = FindButtonIndex(usage, reportId);
                if (buttonIndex < 0) continue;

                _buttonLoopSet.SetValue(buttonIndex, true, timestamp);
                _buttonPressed[buttonIndex] = true;
            }
        }

        // Release every button of this report that was not reported as pressed
        for (int i = 0; i < _buttonCount; i++) {
            if (_buttonReportIds[i] != reportId) continue;
            if (_buttonPressed[i]) {
                _buttonPressed[i] = false;
                continue;
            }
            _buttonLoopSet.SetValue(i, false, timestamp);
        }
    }

    /// <summary>
    /// Linear search over the parallel usage and report-ID arrays; returns the first match, or -1
    /// when none matches.
    /// </summary>
    private int FindButtonIndex(ushort usage, byte reportId) {
        for (int i = 0; i < _buttonUsages.Length; i++) {
            if (_buttonUsages[i] == usage && _buttonReportIds[i] == reportId) return i;
        }
        return -1;
    }

    /// <summary>
    /// Clears every axis and hat on this report ID, then writes each matching field's values into
    /// its controls. Last, it copies each hat's angle into _hatValues, including hats on other
    /// reports.
    /// </summary>
    private void DecodeValues(AList<HidNativeMethods.HidRawReport> rawReports, IntPtr report, int reportSize, IntPtr preparsedData, byte reportId, float timestamp) {
        if (_axisCount == 0 && _hatCount == 0) return;
        var fieldEntries = _fieldEntries;
        if (fieldEntries == null) return;

        for (int i = 0; i < _axisCount; i++) {
            if (_axisElements[i].ReportId == reportId) _axisElements[i].Clear();
        }
        for (int i = 0; i < _hatCount; i++) {
            if (_hatElements[i].ReportId == reportId) _hatElements[i].Clear();
        }

        for (int i = 0; i < fieldEntries.Length; i++) {
            var entry = fieldEntries[i];
            var field = entry.Field;
            if (field.ReportId != reportId) continue;

            if (field.IsRange) {
                // Computed in uint so a data index range cannot go negative. For example,
                // DataIndexMin 4 and DataIndexMax 6 give 3 iterations, one per slot built.
                uint dataIndexCount = (uint)field.Range.DataIndexMax - (uint)field.Range.DataIndexMin + 1u;
                ushort usage = field.Range.UsageMin;
                // Unless each data index has its own usage, UsageMin is reused for every iteration
                // while usageIndex still advances.
                bool multipleUsages = field.Range.UsageMax > usage && (uint)field.Range.UsageMax - usage + 1u == dataIndexCount;
                for (int j = 0; j < dataIndexCount; j++) {
                    if (multipleUsages) {
                        usage = (ushort)(field.Range.UsageMin + j);
                    }
                    // j is the slot index inside the field's range node; it also selects the data
                    // index for single values.
                    DecodeField(rawReports, i, entry, reportSize, usage, preparsedData, report, j);
                }
            } else {
                // -1 marks a non-range field: TryGetRawValue then uses the field's own data index,
                // and GetControl ignores the slot index for non-range nodes.
                DecodeField(rawReports, i, entry, reportSize, field.NotRange.Usage, preparsedData, report, -1);
            }
        }

        for (int i = 0; i < _hatCount; i++) {
            _hatValues[i] = _hatElements[i].Angle;
        }
    }

    /// <summary>
    /// Fields with more than one value are read as a packed bit array. Other fields are looked up
    /// in the raw data list collected for this report. The buffer holds reportCount times BitSize
    /// bits, rounded up to whole bytes. For example, 3 values of 4 bits need 12 bits, so the buffer
    /// is 2 bytes. The buffer is freed after decoding.
    /// </summary>
    private void DecodeField(AList<HidNativeMethods.HidRawReport> rawReports, int nodeIndex, ReportFieldEntry entry, int reportSize, ushort usage, IntPtr preparsedData, IntPtr report, int usageIndex) {
        var field = entry.Field;
        ushort reportCount = field.ReportCount;

        if (reportCount > 1) {
            if (field.BitSize <= 0) return;
            int byteCount = reportCount * field.BitSize / 8;
            int extraByte = reportCount * field.BitSize % 8 == 0 ? 0 : 1;
            int bufferLength = byteCount + extraByte;
            IntPtr buffer = Marshal.AllocHGlobal(bufferLength);
            if (ReadValueArray(field, reportSize, preparsedData, report, usage, reportCount, bufferLength, buffer)) {
                DecodeValueArray(nodeIndex, field.UsagePage, usage, usageIndex, reportCount, buffer, bufferLength, field.BitSize);
            }
            Marshal.FreeHGlobal(buffer);
            return;
        }

        uint value;
        if (TryGetRawValue(rawReports, field, usageIndex, out value)) {
            SetControlValue(nodeIndex, field.UsagePage, usage, value, usageIndex, 0);
        }
    }

    /// <summary>
    /// For a range slot, the data index is DataIndexMin plus the slot index, capped at
    /// DataIndexMax; for example, min 4 and slot 2 give 6. The first raw entry with that data index
    /// wins. When none is found, value is 0 and false is returned, and the control is left as
    /// cleared.
    /// </summary>
    private bool TryGetRawValue(AList<HidNativeMethods.HidRawReport> rawReports, HidReportField field, int usageIndex, out uint value) {
        int count = rawReports._count;
        int dataIndex;
        if (usageIndex >= 0) {
            dataIndex = UnityEngine.Mathf.Min(field.Range.DataIndexMin + usageIndex, (int)field.Range.DataIndexMax);
        } else {
            dataIndex = field.NotRange.DataIndex;
        }
        for (int i = 0; i < count; i++) {
            if (rawReports._items[i].DataIndex == dataIndex) {
                value = rawReports[i].RawValue;
                return true;
            }
        }
        value = 0u;
        return false;
    }

    /// <summary>
    /// Fills buffer with the packed values for one usage; any status other than success returns
    /// false, so nothing is decoded.
    /// </summary>
    private bool ReadValueArray(HidReportField field, int reportSize, IntPtr preparsedData, IntPtr report, ushort usage, int reportCount, int bufferLength, IntPtr buffer) {
        int result = HidNativeMethods.GetUsageValueArray(0, field.UsagePage, field.LinkCollection, usage, buffer, (ushort)bufferLength, preparsedData, report, (uint)reportSize);
        if (result != HidStatusSuccess) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Clears the list first, so a failed read leaves it empty and no single values are found for
    /// this report. The native buffer is grown to eight bytes per entry, the size the code reads
    /// for each HidRawReport, and is reused across calls.
    /// </summary>
    private static unsafe bool ReadReportData(IntPtr report, int reportSize, IntPtr preparsedData, AList<HidNativeMethods.HidRawReport> rawReports, NativeBuffer buffer) {
        rawReports.Clear();
        int maxDataCount = HidNativeMethods.MaxDataListLength(0, preparsedData);
        int byteCount = maxDataCount * 8;
        if (buffer.Length < byteCount) buffer.Resize(byteCount, false);
        IntPtr dataList = buffer.Pointer;
        uint dataCount = (uint)maxDataCount;
        int recorded = HidNativeMethods.GetData(0, dataList, ref dataCount, preparsedData, report, (uint)reportSize);
        if (recorded == HidStatusSuccess && dataCount > 0u) {
            var data = (HidNativeMethods.HidRawReport*)dataList.ToPointer();
            for (int i = 0; i < dataCount; i++) {
                rawReports.Add(data[i]);
            }
        }

        if (recorded != HidStatusSuccess) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Axes are checked before hat switches; a usage that is neither is ignored.
    /// </summary>
    private void SetControlValue(int nodeIndex, ushort usagePage, ushort usage, uint value, int slotIndex, int elementIndex) {
        if (HidUsageHelper.IsAxis(usagePage, usage)) {
            SetAxisRawValue(nodeIndex, usagePage, usage, slotIndex, elementIndex, value);
        } else if (HidUsageHelper.IsHatSwitch(usagePage, usage)) {
            SetHatRawValue(nodeIndex, usagePage, usage, slotIndex, elementIndex, value);
        }
    }

    /// <summary>
    /// Extracts reportCount values of bitSize bits each, least significant bit first, from the
    /// packed buffer. Example with bitSize 12: element 1 starts at bit 12, which is byte 1, shift
    /// 4. Its first value byte takes bits 4 to 7 of byte 1 and bits 0 to 3 of byte 2. Its second
    /// takes bits 4 to 7 of byte 2. Only the low four bytes reach the 32-bit value.
    /// </summary>
    private unsafe void DecodeValueArray(int nodeIndex, ushort usagePage, ushort usage, int slotIndex, ushort reportCount, IntPtr buffer, int bufferLength, ushort bitSize) {
        if (reportCount <= 1 || bufferLength <= 0) return;
        if (bitSize == 0) return;

        int remainderBits = bitSize % 8;
        int valueByteCount = bitSize / 8;
        if (remainderBits != 0) valueByteCount++;
        int copyByteCount = Math.Min(4, valueByteCount);
        byte* source = (byte*)buffer.ToPointer();
        byte* valueBytes = stackalloc byte[valueByteCount];

        for (ushort element = 0; element < reportCount; element++) {
            for (int i = 0; i < valueByteCount; i++) {
                valueBytes[i] = 0;
            }

            // Offsets are counted in bits from the start of the buffer, so a value need not begin
            // on a byte boundary.
            int bitOffset = element * bitSize;
            int byteOffset = bitOffset / 8;
            int bitShift = bitOffset - byteOffset * 8;
            int bitsLeft = bitSize;

            for (int i = 0; i < valueByteCount; i++) {
                int bitCount = Math.Min(8, bitsLeft);
                int bitEnd = bitShift + bitCount;
                int targetBit = 0;
                for (int bit = bitShift; bit < bitEnd; bit++) {
                    byte sourceByte = source[byteOffset + (bit >> 3)];
                    if ((sourceByte & (1 << (bit & 7))) != 0) {
                        valueBytes[i] = (byte)(valueBytes[i] | (byte)(1 << targetBit));
                    }
                    targetBit++;
                    bitsLeft--;
                }
                // Each following value byte is read starting eight bits further into the source,
                // so it may span two source bytes.
                bitShift += 8;
            }

            uint value = 0u;
            for (int i = 0; i < copyByteCount; i++) {
                ((byte*)&value)[i] = valueBytes[i];
            }

            if (HidUsageHelper.IsAxis(usagePage, usage)) {
                // element is the position within the field's array and selects the matching node
                // in the slot.
                SetAxisRawValue(nodeIndex, usagePage, usage, slotIndex, element, value);
            } else if (HidUsageHelper.IsHatSwitch(usagePage, usage)) {
                SetHatRawValue(nodeIndex, usagePage, usage, slotIndex, element, value);
            }
        }
    }

    /// <summary>
    /// The unsigned casts make negative indexes fail the bounds checks. Null is returned for any
    /// index out of range, and for a position that holds no control.
    /// </summary>
    private HidControl GetControl(ControlNode[] nodes, int nodeIndex, int slotIndex, int elementIndex) {
        if ((uint)nodeIndex >= (uint)nodes.Length) return null;
        var node = nodes[nodeIndex];
        if (node == null) return null;
        ControlSlots slots;
        if (node.IsRange) {
            var rangeSlots = ((ControlRangeNode)node).Slots;
            if ((uint)slotIndex >= (uint)rangeSlots.Length) return null;
            slots = rangeSlots[slotIndex];
        } else {
            slots = (ControlSlots)node;
        }
        if ((uint)elementIndex >= (uint)slots.Nodes.Length) return null;
        return slots.Nodes[elementIndex];
    }

    /// <summary>
    /// Creates an axis or hat element when the usage is one, registers it, and returns it; any
    /// other usage returns null, leaving that position empty. Axes are added to the axis map as
    /// well, and hats are not.
    /// </summary>
    private static HidControl CreateControl(List<AxisElement> axes, List<HatSwitchElement> hats, PlatformAxisMap axisMap, HidReportField field, ushort usage, bool isRange, int rangeIndex, int index) {
        int dataIndex = isRange ? field.Range.DataIndexMin + rangeIndex : field.NotRange.DataIndex;
        if (HidUsageHelper.IsAxis(field.UsagePage, usage)) {
            var axis = new AxisElement(field.ReportId, field.UsagePage, usage, dataIndex, field.BitSize, field.UnitsExp, field.Units, field.LogicalMin, field.LogicalMax, field.PhysicalMin, field.PhysicalMax, index, HidUsageHelper.IsDigital(field.UsagePage, usage));
            axes.Add(axis);
            axisMap.AddAxis(axis);
            return axis;
        }
        if (HidUsageHelper.IsHatSwitch(field.UsagePage, usage)) {
            var hat = new HatSwitchElement(field.ReportId, field.UsagePage, usage, dataIndex, field.BitSize, field.UnitsExp, field.Units, field.LogicalMin, field.LogicalMax, field.PhysicalMin, field.PhysicalMax, index);
            hats.Add(hat);
            return hat;
        }
        return null;
    }

    /// <summary>
    /// Example: with reportSize 64, report 2 starts 128 bytes in. The offset is computed in 64-bit
    /// arithmetic, and each slice is passed to UpdateValue as a single report.
    /// </summary>
    private void OnReport(IntPtr buffer, int reportSize, int reportCount, float timestamp) {
        // The buffer holds reportCount reports of reportSize bytes each, and each report is
        // decoded on its own.
        for (int i = 0; i < reportCount; i++) {
            UpdateValue(new IntPtr(buffer.ToInt64() + (long)i * reportSize), reportSize, 1, reportSize, timestamp);
        }
    }

    #endregion

    #region IDisposable Implementation

    /// <summary>
    /// Runs its body only once. The poller and native buffer are released only on explicit
    /// disposal. Setting _disposed makes any later UpdateValue call return at once.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (_disposed) return;
        if (disposing) {
            if (_poller != null) _poller.Dispose();
            if (_reportBuffer != null) _reportBuffer.Dispose();
        }
        _disposed = true;

        base.Dispose(disposing);
    }

    #endregion

    #region HelperFunctions

    // Sets the raw value of an axis element by node, slot and element index.
    private void SetAxisRawValue(int nodeIndex, ushort usagePage, ushort usage, int slotIndex, int elementIndex, uint value) {
        // The as cast gives null when the position holds a hat or nothing, so a mismatched index
        // writes no value.
        AxisElement axis = GetControl(_controlNodes, nodeIndex, slotIndex, elementIndex) as AxisElement;
        if (axis == null) return;

        axis.RawValue = value;
    }

    // Sets the raw value of a hat switch element by node, slot and element index.
    private void SetHatRawValue(int nodeIndex, ushort usagePage, ushort usage, int slotIndex, int elementIndex, uint value) {
        HatSwitchElement hat = GetControl(_controlNodes, nodeIndex, slotIndex, elementIndex) as HatSwitchElement;
        if (hat == null) return;

        hat.RawValue = value;
    }

    #endregion

    private class ReportItemEntry {
        public readonly HidReportItem Item;

        public ReportItemEntry(HidReportItem cap) {
            Item = cap;
        }
    }

    private class ReportFieldEntry {
        public readonly HidReportField Field;

        public ReportFieldEntry(HidReportField cap) {
            Field = cap;
        }
    }

    private abstract class ControlNode {
        public readonly bool IsRange;

        protected ControlNode(bool isRange) {
            IsRange = isRange;
        }
    }

    /// <summary>
    /// Holds one control per reported value of a field, indexed by element; negative counts give an
    /// empty array.
    /// </summary>
    private class ControlSlots : ControlNode {
        public readonly HidControl[] Nodes;

        public ControlSlots(int count) : base(false) {
            if (count < 0) count = 0;
            Nodes = new HidControl[count];
        }
    }

    /// <summary>
    /// Holds one ControlSlots per data index of a range field, indexed by slot; negative counts
    /// give an empty array.
    /// </summary>
    private class ControlRangeNode : ControlNode {
        public readonly ControlSlots[] Slots;

        public ControlRangeNode(int count) : base(true) {
            if (count < 0) count = 0;
            Slots = new ControlSlots[count];
        }
    }
}
