/*
 * Turns raw HID input reports into joystick button, axis and hat state, driven by the button and
 * value capabilities the device reports. The constructor calls ReadCapabilities once. It flattens
 * button caps into parallel usage and report-id arrays, and it builds a slot tree (report slot,
 * then data-index slot, then element) for the value caps, registering axes with the axis
 * collector. Each report then goes through UpdateValue: ReadData fills the shared data list,
 * UpdateButtons sets and releases the buttons for that report id, and UpdateValues clears and
 * refills axes and hats. In raw mode, Update polls a RawInputReader whose batches arrive through
 * OnRawReport.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

/// <summary>
/// A generic HID joystick that parses devices based on the button and value capabilities
/// reported by the device.
/// </summary>
internal class HidJoystickDevice : JoystickBase, IDisposable, IHidJoystick, IInputDevice {

    /// <summary>
    /// Status value that every HidNative result is compared against to decide whether a call
    /// succeeded.
    /// </summary>
    private const int HIDP_STATUS_SUCCESS = 0x110000;
    private const InputSource RawHidInputSource = (InputSource)5;

    // joystick identification
    private int _joystickId;
    private JoystickSourceKind _sourceType;
    private IntPtr _sourceHandle;

    /// <summary>
    /// Parallel to _buttonUsages: entry i is the report id that button i is read from.
    /// </summary>
    private byte[] _buttonReportIds;
    /// <summary>
    /// Scratch flags for UpdateButtons: set during the pressed pass and reset to false during the
    /// release pass, so they are all false between reports.
    /// </summary>
    private bool[] _buttonPressed;
    private HidAxisElement[] _axes;
    private HidHatSwitchElement[] _hats;
    /// <summary>
    /// One angle per hat, copied from the hat elements at the end of every UpdateValues; starts at
    /// -1.
    /// </summary>
    private int[] _hatValues;
    private int _buttonCount;
    private int _axisCount;
    private int _hatCount;

    private ButtonLoopSet _buttonLoopSet;

    /// <summary>
    /// Holds only the button caps that passed the page and usage checks, so it can be shorter than
    /// the device's cap list.
    /// </summary>
    private ButtonCapHolder[] _buttonCapHolders;
    /// <summary>
    /// Built in the same loop iteration as _reportSlots, so a holder index is also the index of its
    /// report slot in FindElement.
    /// </summary>
    private ValueCapHolder[] _valueCapHolders;
    /// <summary>
    /// Entry i is a RangeSlotArray for a range cap or a ValueSlotArray for a single-usage cap, and
    /// holds the elements that SetAxisRawValue and SetHatRawValue write into.
    /// </summary>
    private ReportSlotBase[] _reportSlots;

    private ushort[] _buttonUsages;

    private RawAxisCollector _axisCollector;

    private readonly RawInputReader _rawInputReader;

    /// <summary>
    /// Reused for every report: ReadData clears and refills it, then TryGetDataValue searches it by
    /// data index.
    /// </summary>
    private readonly AList<HidNative.UsageValue> _dataList = new AList<HidNative.UsageValue>();

    /// <summary>
    /// Starts empty and is grown by ReadData to the largest data list the device needs; it is never
    /// shrunk.
    /// </summary>
    private NativeBuffer _dataBuffer = new NativeBuffer(0);

    private bool _isDisposed;

    #region Public Properties

    public int JoystickId {
        get { return _joystickId; }
    }

    public JoystickSourceKind SourceType {
        get { return _sourceType; }
    }

    public IntPtr SourceHandle {
        get { return _sourceHandle; }
    }

    /// <summary>
    /// Reads the effective values of whichever button set the loop set currently selects.
    /// </summary>
    public bool[] ButtonStates {
        get { return _buttonLoopSet.Current.effectiveValue; }
    }

    public int[] HatStates {
        get { return _hatValues; }
    }

    public int ButtonCount {
        get { return _buttonCount; }
    }

    public int AxisCount {
        get { return _axisCount; }
    }

    public int HatCount {
        get { return _hatCount; }
    }

    public bool HasAnyInput {
        get { return (_buttonCount > 0 || _axisCount > 0 || _hatCount > 0); }
    }

    public bool HasForceFeedback {
        get { return false; }
    }

    public int ReportPollCount {
        get { return 0; }
    }

    public InputSource JoystickInputSource {
        get { return RawHidInputSource; }
    }

    public AxisBuilderBase ReportParserHost {
        get { return _axisCollector; }
    }

    #endregion Public Properties

    /// <summary>
    /// Capabilities are read and the collector finished before the device is opened, so the element
    /// layout does not depend on the open succeeding.
    /// </summary>
    public HidJoystickDevice(int joystickId, JoystickSourceKind joystickSourceType, IntPtr joystickSourceHandle, HidDevice hidDevice) : base(hidDevice) {
        this._joystickId = joystickId;
        this._sourceType = joystickSourceType;
        this._sourceHandle = joystickSourceHandle;
        this._axisCollector = new RawAxisCollector();
        ReadCapabilities();
        this._axisCollector.Finish();

        DeviceAttachState.OpenDevice(); // open the device
        // A failed open is only logged; construction continues and the device stays listed.
        if(!DeviceAttachState.IsOpen) Rewired.Logger.LogError("Failed to open HID device for reading. This device (" + DevicePath + ") may not function.");

        // Raw sources get a reader sized to the device's input report length, whose reports arrive
        // through OnRawReport.
        if(_sourceType == JoystickSourceKind.Raw) {
            this._rawInputReader = new RawInputReader(DeviceAttachState.DeviceHandle, DeviceAttachState.Capabilities.InputReportByteLength, DevicePath, new RawInputReader.ReportHandler(OnRawReport));
        }
    }

    /// <summary>
    /// Used by Create: sets no source handle, never opens the device and creates no raw reader.
    /// </summary>
    private HidJoystickDevice(int joystickId, JoystickSourceKind joystickSourceType, HidDevice hidDevice) : base(hidDevice) {
        this._joystickId = joystickId;
        this._sourceType = joystickSourceType;
        this._axisCollector = new RawAxisCollector();
        ReadCapabilities();
        this._axisCollector.Finish();
    }

    /// <summary>
    /// Parses an input report and updates the device state.
    /// </summary>
    public void UpdateValue(IntPtr data, int totalLength, int reportCount, int reportLength, double updateTime) {
        // Parses one report: button states are updated, and axis and hat elements are refreshed
        // for the report id in the first byte.
        if(_isDisposed) return; // don't update a disposed device

        // An empty buffer carries no report and is ignored.
        if(totalLength <= 0) return;
        bool closeDevice = false;
        IntPtr preparsedData = IntPtr.Zero;
        try {
            // A closed non-raw device is opened just for this report and closed again in finally;
            // a closed raw device causes the report to be dropped.
            if(!DeviceAttachState.IsOpen) {
                if(_sourceType != JoystickSourceKind.Raw) {
                    DeviceAttachState.OpenDevice();
                }
                if(!DeviceAttachState.IsOpen) return;
                closeDevice = true;
            }
            // The preparsed data describes the report layout for every HidNative parse call below,
            // and the finally block frees it.
            if(HidNative.GetPreparsedData(DeviceAttachState.FileHandle, ref preparsedData)) {
                // With a zero report length there is no first byte, so report id 0 is assumed.
                byte reportId = reportLength > 0 ? Marshal.ReadByte(data, 0) : (byte)0; // report id is the first byte of the report
                // Must run before UpdateValues, since single-element values are looked up in
                // _dataList.
                ReadData(data, reportLength, preparsedData, _dataList, _dataBuffer);
                UpdateButtons(data, reportLength, preparsedData, reportId, updateTime);
                UpdateValues(_dataList, data, reportLength, preparsedData, reportId, updateTime);
            }
        } catch {
        } finally {
            try {
                if(preparsedData != IntPtr.Zero) HidNative.FreePreparsedData(preparsedData);
            } catch { }
            try {
                if(closeDevice) {
                    DeviceAttachState.CloseDevice();
                }
            } catch { }
        }
    }

    /// <summary>
    /// The button set is switched to this loop before the raw reader is polled.
    /// </summary>
    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);
        _buttonLoopSet.SetUpdateLoop(updateLoop);
        if(_sourceType == JoystickSourceKind.Raw && _rawInputReader != null) {
            _rawInputReader.Poll();
        }
    }

    public override void UpdateFinished() {
        // Clears the per-frame flags of the current button set once the frame is done.
        _buttonLoopSet.Current.ClearWasTrueThisFrame();
    }

    public override void Acquire() {}
    public override void Unacquire() {}

    public override bool IsAttached() {
        return DeviceAttachState.IsAttached;
    }

    public void SetJoystickId(int a) {
        _joystickId = a;
    }

    public void SetJoystickSourceHandle(IntPtr a) {
        _sourceHandle = a;
    }

    /// <summary>
    /// Each supported button usage gets a button index in cap order, and each supported value cap
    /// gets one report slot; caps on unsupported pages are skipped entirely.
    /// </summary>
    private void ReadCapabilities() {
        _buttonCount = 0;

        // Read button capabilities
        ButtonCap[] buttonCaps = DeviceAttachState.ButtonCaps;
        var buttonUsages = new List<ushort>();
        var buttonReportIds = new List<byte>();
        var buttonCapHolders = new List<ButtonCapHolder>();

        if(buttonCaps != null) {
            for(int i = 0; i < buttonCaps.Length; i++) {
                if(!HidUsageMapper.IsSupportedButtonPage(buttonCaps[i].UsagePage)) continue;
                // A range cap expands to one button per usage; for example, UsageMin 1 and
                // UsageMax 12 add 12 buttons. Usages inside a range are not checked with
                // IsSupportedUsage, unlike single-usage caps.
                if(buttonCaps[i].IsRange) {
                    ushort usageMin = buttonCaps[i].Range.UsageMin;
                    ushort usageMax = buttonCaps[i].Range.UsageMax;
                    // When UsageMax is below UsageMin the count is zero or negative, so no buttons
                    // are added, but the holder is still added.
                    int count = usageMax - usageMin + 1;
                    for(int o = 0; o < count; o++) {
                        _buttonCount++;
                        buttonUsages.Add(unchecked((ushort)(usageMin + o)));
                        buttonReportIds.Add(buttonCaps[i].ReportID);
                    }
                } else {
                    if(!HidUsageMapper.IsSupportedUsage(buttonCaps[i].UsagePage, buttonCaps[i].NotRange.Usage)) continue;
                    _buttonCount++;
                    buttonUsages.Add(buttonCaps[i].NotRange.Usage);
                    buttonReportIds.Add(buttonCaps[i].ReportID);
                }
                // The holder is added only after the checks above pass, so each holder maps to at
                // least one accepted cap.
                buttonCapHolders.Add(new ButtonCapHolder(buttonCaps[i]));
            }

            // These arrays and the loop set are assigned only when the device reports button caps.
            this._buttonReportIds = buttonReportIds.ToArray();
            this._buttonPressed = new bool[_buttonCount];
            this._buttonUsages = buttonUsages.ToArray(); // indices map to button indices
            _buttonLoopSet = new ButtonLoopSet(ReInput.configVars.updateLoop, _buttonCount);
            this._buttonCapHolders = buttonCapHolders.ToArray();
        }

        // Read value capabilities
        ValueCap[] valueCaps = DeviceAttachState.ValueCaps;
        if(valueCaps != null) {
            var valueCapHolders = new List<ValueCapHolder>();
            var axes = new List<HidAxisElement>();
            var hats = new List<HidHatSwitchElement>();
            var reportSlots = new List<ReportSlotBase>();

            for(int i = 0; i < valueCaps.Length; i++) {
                if(!HidUsageMapper.IsSupportedValuePage(valueCaps[i].UsagePage)) continue; // don't support this usage page; ignore it
                if(valueCaps[i].IsRange) {
                    // One slot per data index; for example, DataIndexMin 4 and DataIndexMax 6 give
                    // 3 slots.
                    int dataIndexCount = valueCaps[i].Range.DataIndexMax - valueCaps[i].Range.DataIndexMin + 1;
                    int usageCount = valueCaps[i].Range.UsageMax - valueCaps[i].Range.UsageMin + 1;
                    // Usages 10..12 with 3 data indices give each slot its own usage (10, 11, 12).
                    // A single usage, or spans that differ, leave every slot on UsageMin.
                    // UpdateValues applies the same rule when reading.
                    bool usagePerDataIndex = usageCount > 1 && usageCount == dataIndexCount;
                    var rangeSlots = new RangeSlotArray(dataIndexCount);
                    reportSlots.Add(rangeSlots);
                    for(int o = 0; o < dataIndexCount; o++) {
                        ushort usage = usagePerDataIndex ? unchecked((ushort)(valueCaps[i].Range.UsageMin + o)) : valueCaps[i].Range.UsageMin;
                        // ReportCount elements share one usage and data index and are told apart
                        // by element index.
                        int elementCount = valueCaps[i].ReportCount;
                        rangeSlots.Slots[o] = new ValueSlotArray(elementCount);
                        if(elementCount > 1) {
                            for(int e = 0; e < elementCount; e++) {
                                rangeSlots.Slots[o].Elements[e] = CreateElement(axes, hats, _axisCollector, valueCaps[i], usage, true, o, e);
                            }
                        } else {
                            HidInputElement element = CreateElement(axes, hats, _axisCollector, valueCaps[i], usage, true, o, 0);
                            // With ReportCount 0 the element is still created and added to the
                            // axis or hat lists, but it is not stored in the slot, so no report
                            // value reaches it.
                            if(elementCount > 0) rangeSlots.Slots[o].Elements[0] = element;
                        }
                    }
                } else {
                    ushort usage = valueCaps[i].NotRange.Usage;
                    int elementCount = valueCaps[i].ReportCount;
                    var slots = new ValueSlotArray(elementCount);
                    reportSlots.Add(slots);
                    if(elementCount > 1) {
                        for(int e = 0; e < elementCount; e++) {
                            slots.Elements[e] = CreateElement(axes, hats, _axisCollector, valueCaps[i], usage, false, 0, e);
                        }
                    } else {
                        HidInputElement element = CreateElement(axes, hats, _axisCollector, valueCaps[i], usage, false, 0, 0);
                        if(elementCount > 0) slots.Elements[0] = element;
                    }
                }
                // Appended in the same iteration as the report slot to keep holder and slot
                // indices aligned.
                valueCapHolders.Add(new ValueCapHolder(valueCaps[i]));
            }

            this._reportSlots = reportSlots.ToArray();
            this._axes = axes.ToArray();
            this._axisCount = _axes.Length;
            this._hats = hats.ToArray();
            this._hatCount = _hats.Length;
            this._hatValues = new int[_hats.Length];
            // -1 is the starting hat value, kept until the first report refreshes the hats.
            for(int i = 0; i < _hatValues.Length; i++) {
                _hatValues[i] = -1;
            }
            this._valueCapHolders = valueCapHolders.ToArray();
        }

        // An empty array lets FindElement's bounds check reject every lookup when the device
        // reports no value caps.
        if(this._reportSlots == null) {
            this._reportSlots = new ReportSlotBase[0];
        }
    }

    /// <summary>
    /// Works in two passes per report: first mark every pressed usage of this report, then release
    /// every button of this report that was not marked.
    /// </summary>
    private unsafe void UpdateButtons(IntPtr report, int reportLength, IntPtr preparsedData, byte reportId, double updateTime) {
        if(_buttonCount == 0) return;

        ButtonCapHolder[] holders = _buttonCapHolders;
        if(holders == null) return;

        // No cap can return more pressed usages than there are buttons, so the total button count
        // bounds the stack buffer.
        int bufferLen = _buttonCount;
        ushort* usages = stackalloc ushort[bufferLen];

        // Set pressed buttons
        for(int i = 0; i < holders.Length; i++) {
            ButtonCap cap = holders[i].Cap;
            if(cap.ReportID != reportId) continue; // not for this report
            bool isRange = cap.IsRange;
            ushort usageMin;
            ushort usageMax;
            if(isRange) {
                usageMin = cap.Range.UsageMin;
                usageMax = cap.Range.UsageMax;
            } else {
                usageMin = cap.NotRange.Usage;
                usageMax = usageMin;
            }
            // Passed in as the buffer capacity and returned as the number of usages actually
            // written.
            uint usageCount = unchecked((uint)bufferLen);
            int status = HidNative.GetUsages(0, cap.UsagePage, cap.LinkCollection, (IntPtr)usages, ref usageCount, preparsedData, report, unchecked((uint)reportLength));
            // On failure this cap's buttons stay unmarked, so the release pass turns them off.
            if(status != HIDP_STATUS_SUCCESS) continue;
            for(int j = 0; j < usageCount; j++) {
                ushort usage = usages[j];
                if(isRange) {
                    // GetUsages returns every pressed usage on the page and link collection, so
                    // usages outside this cap's own range are dropped here.
                    if(usage < usageMin || usage > usageMax) continue;
                } else {
                    if(usage != cap.NotRange.Usage) continue;
                }
                // Linear search over the buttons of this report, so a usage that appears twice in
                // one report maps to its first index there. For example, two caps of one report
                // both covering usage 3 drive a single button.
                int buttonIndex = FindButtonIndex(usage, reportId);
                if(buttonIndex < 0) continue;
                _buttonLoopSet.SetValue(buttonIndex, true, updateTime);
                _buttonPressed[buttonIndex] = true;
            }
        }

        // Set off buttons (this needs to be done in a separate pass)
        for(int i = 0; i < _buttonCount; i++) {
            if(_buttonReportIds[i] != reportId) continue; // not for this report
            if(!_buttonPressed[i]) {
                _buttonLoopSet.SetValue(i, false, updateTime);
            } else {
                _buttonPressed[i] = false;
            }
        }
    }

    /// <summary>
    /// Linear scan for the first button with this usage and report id; returns -1 when none
    /// matches.
    /// </summary>
    private int FindButtonIndex(ushort usage, byte reportId) {
        for(int i = 0; i < _buttonUsages.Length; i++) {
            if(_buttonUsages[i] == usage && _buttonReportIds[i] == reportId) return i;
        }
        return -1;
    }

    /// <summary>
    /// Axes and hats of this report are cleared first, so an element whose value is not found in
    /// the report keeps its cleared state instead of an old value.
    /// </summary>
    private void UpdateValues(AList<HidNative.UsageValue> dataList, IntPtr report, int reportLength, IntPtr preparsedData, byte reportId, double updateTime) {
        if(_axisCount == 0 && _hatCount == 0) return;
        ValueCapHolder[] holders = _valueCapHolders;
        if(holders == null) return;

        for(int i = 0; i < _axisCount; i++) {
            if(_axes[i].ReportId != reportId) continue; // not for this report
            _axes[i].Clear();
        }
        for(int i = 0; i < _hatCount; i++) {
            if(_hats[i].ReportId != reportId) continue; // not for this report
            _hats[i].Clear();
        }
        for(int i = 0; i < holders.Length; i++) {
            ValueCapHolder holder = holders[i];
            ValueCap cap = holder.Cap;
            if(cap.ReportID != reportId) continue; // not for this report

            if(cap.IsRange) {
                // A range cap is walked once per data index, and the index o doubles as the data-index
                // offset (dim). Each index gets its own usage only when the usage span matches the
                // data-index span; otherwise every index keeps UsageMin.
                uint iterationCount = unchecked((uint)cap.Range.DataIndexMax - (uint)cap.Range.DataIndexMin + 1u);
                ushort usage = cap.Range.UsageMin;
                // Requires UsageMax strictly above UsageMin, so a single-usage range keeps
                // UsageMin for every data index.
                bool usagePerIndex = cap.Range.UsageMax > usage && unchecked((uint)(cap.Range.UsageMax - usage + 1)) == iterationCount;
                for(int o = 0; o < iterationCount; o++) {
                    if(usagePerIndex) {
                        usage = unchecked((ushort)(cap.Range.UsageMin + o));
                    }
                    UpdateValueCap(dataList, i, holder, reportLength, usage, preparsedData, report, o);
                }
            } else {
                // Passing -1 as dim marks a non-range cap: TryGetDataValue then uses the cap's own
                // data index, and FindElement ignores dim for non-range slots.
                UpdateValueCap(dataList, i, holder, reportLength, cap.NotRange.Usage, preparsedData, report, -1);
            }
        }

        // Every hat is copied, including hats of other reports, whose angles are unchanged by this
        // report.
        for(int i = 0; i < _hatCount; i++) {
            _hatValues[i] = _hats[i].Angle;
        }
    }

    /// <summary>
    /// Caps with several elements are read as one packed bit array through GetUsageValueArray;
    /// single-element caps take their value from the data list filled by ReadData.
    /// </summary>
    private void UpdateValueCap(AList<HidNative.UsageValue> dataList, int valueIndex, ValueCapHolder holder, int reportLength, ushort usage, IntPtr preparsedData, IntPtr report, int dim) {
        ValueCap cap = holder.Cap;
        ushort reportCount = cap.ReportCount;
        if(reportCount > 1) {
            if(cap.BitSize <= 0) return;
            // Bits are rounded up to whole bytes; for example, ReportCount 3 at BitSize 10 is 30
            // bits, so 3 bytes plus 1 extra byte gives 4.
            int byteCount = (reportCount * cap.BitSize) / 8; // get total byte count packed from all elements
            int byteBonus;
            if((reportCount * cap.BitSize) % 8 == 0) byteBonus = 0;
            else byteBonus = 1;
            int totalByteCount = byteCount + byteBonus;
            // Allocated per call and released just below, after the values are unpacked.
            IntPtr bytes = Marshal.AllocHGlobal(totalByteCount);
            if(GetUsageValueArray(cap, reportLength, preparsedData, report, usage, reportCount, totalByteCount, bytes)) {
                SetArrayValues(valueIndex, cap.UsagePage, usage, dim, reportCount, bytes, totalByteCount, cap.BitSize);
            }
            Marshal.FreeHGlobal(bytes);
            return;
        }

        uint value;
        if(TryGetDataValue(dataList, cap, dim, out value)) {
            SetElementValue(valueIndex, cap.UsagePage, usage, value, dim, 0);
        }
    }

    /// <summary>
    /// Finds the first data-list entry whose data index matches the cap; out value is 0 with false
    /// when none matches.
    /// </summary>
    private bool TryGetDataValue(AList<HidNative.UsageValue> dataList, ValueCap cap, int dim, out uint value) {
        int count = dataList._count;
        int dataIndex;
        if(dim >= 0) {
            // The offset is clamped to the range; for example, DataIndexMin 4, DataIndexMax 6 and
            // dim 5 give data index 6, not 9.
            dataIndex = UnityEngine.Mathf.Min(cap.Range.DataIndexMin + dim, (int)cap.Range.DataIndexMax);
        } else {
            dataIndex = cap.NotRange.DataIndex;
        }
        for(int i = 0; i < count; i++) {
            if(dataList._items[i].DataIndex != dataIndex) continue;
            value = dataList[i].RawValue;
            return true;
        }
        value = 0u;
        return false;
    }

    private bool GetUsageValueArray(ValueCap cap, int reportLength, IntPtr preparsedData, IntPtr report, ushort usage, int reportCount, int bufferByteLength, IntPtr dest) {
        // The buffer length is truncated to 16 bits by the unchecked cast.
        int status = HidNative.GetUsageValueArray(0, cap.UsagePage, cap.LinkCollection, usage, dest, unchecked((ushort)bufferByteLength), preparsedData, report, unchecked((uint)reportLength));
        return status == HIDP_STATUS_SUCCESS;
    }

    /// <summary>
    /// Static: the caller owns both the destination list and the native buffer, which are reused
    /// from report to report.
    /// </summary>
    private static unsafe bool ReadData(IntPtr report, int reportLength, IntPtr preparsedData, AList<HidNative.UsageValue> dest, NativeBuffer buffer) {

        dest.Clear(); // clear any values from a previous read

        int maxCount = HidNative.MaxDataListLength(0, preparsedData); // get maximum length of buffer needed

        // The buffer is sized at 8 bytes per data item for the largest data list this layout can
        // produce.
        int requiredLen = maxCount * 8;
        if(buffer.Length < requiredLen) {
            buffer.Resize(requiredLen, false);
        }
        IntPtr ptr = buffer.Pointer;
        // Passed in as the capacity and returned as the number of items GetData actually wrote.
        uint count = unchecked((uint)maxCount);
        int status = HidNative.GetData(0, ptr, ref count, preparsedData, report, unchecked((uint)reportLength));
        // On failure dest stays empty, so no single-element value is updated from this report.
        if(status == HIDP_STATUS_SUCCESS && count > 0u) {
            // Success, copy the buffer over to the dest
            HidNative.UsageValue* items = (HidNative.UsageValue*)ptr.ToPointer();
            for(int i = 0; i < count; i++) {
                dest.Add(items[i]);
            }
        }
        return status == HIDP_STATUS_SUCCESS;
    }

    /// <summary>
    /// Axis usage is tested first, so a usage that counts as both axis and hat is treated as an
    /// axis; any other usage is ignored.
    /// </summary>
    private void SetElementValue(int valueIndex, ushort usagePage, ushort usage, uint value, int dim, int elementIndex) {
        if(HidUsageMapper.IsAxisUsage(usagePage, usage)) {
            SetAxisRawValue(valueIndex, usagePage, usage, dim, elementIndex, value);
        } else if(HidUsageMapper.IsHatSwitchUsage(usagePage, usage)) {
            SetHatRawValue(valueIndex, usagePage, usage, dim, elementIndex, value);
        }
    }

    /// <summary>
    /// Unpacks ReportCount bit fields, least significant bit first, each BitSize bits wide, and
    /// routes each one to its element by element index.
    /// </summary>
    private unsafe void SetArrayValues(int valueIndex, ushort usagePage, ushort usage, int dim, ushort reportCount, IntPtr rawData, int bufferByteLength, ushort bitSize) {
        if(reportCount <= 1 || bufferByteLength <= 0) return;
        if(bitSize == 0) return;

        // BitSize is rounded up to whole bytes; for example, 10 bits need 2 bytes.
        int bytesPerValue = bitSize / 8;
        if(bitSize % 8 != 0) bytesPerValue++;
        // Only the low 4 bytes reach the 32-bit value, so fields wider than 32 bits are truncated.
        int copyLength = Math.Min(4, bytesPerValue);
        byte* bytes = (byte*)rawData.ToPointer();
        byte* valueBytes = stackalloc byte[bytesPerValue];

        for(ushort element = 0; element < reportCount; element++) {
            for(int i = 0; i < bytesPerValue; i++) {
                valueBytes[i] = 0;
            }

            // Copy the bits of this element into a byte-aligned buffer
            int bitPosition = element * bitSize;
            int byteOffset = bitPosition / 8;
            int bitOffset = bitPosition - (byteOffset * 8);
            int bitsLeft = bitSize;
            // Each destination byte reads up to 8 bits starting at its absolute source bit
            // position, so the bits may span two source bytes.
            for(int i = 0; i < bytesPerValue; i++) {
                // Absolute source bit of this destination byte; for the example above, byte 0
                // reads bits 10..17 and byte 1 reads bits 18..19.
                int srcBase = bitPosition + i * 8;
                int bitsToRead = Math.Min(8, bitsLeft);
                int endBit = bitOffset + bitsToRead;
                int destBit = 0;
                for(int bit = bitOffset; bit < endBit; bit++) {
                    if((bytes[(srcBase + destBit) >> 3] & (1 << ((srcBase + destBit) & 7))) != 0) {
                        valueBytes[i] = (byte)(valueBytes[i] | (byte)(1 << destBit));
                    }
                    destBit++;
                    bitsLeft--;
                }
                // Later bytes begin at the start of their own window, so the loop count equals the
                // bits left.
                bitOffset = 0;
            }

            // Pack into a 32-bit value
            uint value = 0u;
            // Bytes are written from the lowest address up, so on a little-endian host the first
            // unpacked byte becomes the least significant.
            for(int i = 0; i < copyLength; i++) {
                ((byte*)&value)[i] = valueBytes[i];
            }

            if(HidUsageMapper.IsAxisUsage(usagePage, usage)) {
                SetAxisRawValue(valueIndex, usagePage, usage, dim, element, value);
            } else if(HidUsageMapper.IsHatSwitchUsage(usagePage, usage)) {
                SetHatRawValue(valueIndex, usagePage, usage, dim, element, value);
            }
        }
    }

    private void SetAxisRawValue(int valueIndex, ushort usagePage, ushort usage, int dim, int elementIndex, uint value) {
        // valueIndex is the holder index, which equals the report slot index; a missing slot, or
        // an element of another type, makes the write a no-op.
        var axis = FindElement(_reportSlots, valueIndex, dim, elementIndex) as HidAxisElement;
        if(axis == null) return;
        axis.RawValue = value;
    }

    private void SetHatRawValue(int valueIndex, ushort usagePage, ushort usage, int dim, int elementIndex, uint value) {
        var hat = FindElement(_reportSlots, valueIndex, dim, elementIndex) as HidHatSwitchElement;
        if(hat == null) return;
        hat.RawValue = value;
    }

    /// <summary>
    /// Report r of a batch starts at r * reportLength; for example, 3 reports of 16 bytes start at
    /// offsets 0, 16 and 32. Each is parsed on its own as a one-report batch.
    /// </summary>
    private void OnRawReport(IntPtr reportPtr, int reportLength, int reportCount, double time) {
        // Parses each report in the batch in order.
        for(int r = 0; r < reportCount; r++) {
            UpdateValue(new IntPtr(reportPtr.ToInt64() + (long)r * reportLength), reportLength, 1, reportLength, time);
        }
    }

    /// <summary>
    /// Repeated calls do nothing. The reader and data buffer are disposed only on the explicit
    /// path, and the flag is set before the base class is disposed.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if(_isDisposed) return;
        if(disposing) {
            if(_rawInputReader != null) {
                _rawInputReader.Dispose();
            }
            if(_dataBuffer != null) {
                _dataBuffer.Dispose();
            }
        }
        _isDisposed = true;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds an instance through the private constructor, without a source handle and without
    /// opening the device or creating a raw reader.
    /// </summary>
    public static HidJoystickDevice Create(int joystickId, JoystickSourceKind joystickSourceType, HidDevice hidDevice) {
        return new HidJoystickDevice(joystickId, joystickSourceType, hidDevice);
    }

    /// <summary>
    /// Data index is DataIndexMin plus the range offset for range caps, or the cap's own data index
    /// otherwise. Axes are tested before hats and are also registered with the collector. Other
    /// usages return null, which leaves an empty slot.
    /// </summary>
    private static HidInputElement CreateElement(List<HidAxisElement> axes, List<HidHatSwitchElement> hats, RawAxisCollector collector, ValueCap cap, ushort usage, bool isRange, int rangeIndex, int elementIndex) {
        int dataIndex = isRange ? cap.Range.DataIndexMin + rangeIndex : cap.NotRange.DataIndex;
        if(HidUsageMapper.IsAxisUsage(cap.UsagePage, usage)) {
            var axis = new HidAxisElement(cap.ReportID, cap.UsagePage, usage, dataIndex, cap.BitSize, cap.LogicalMin, cap.LogicalMax, cap.PhysicalMin, cap.PhysicalMax, cap.Units, cap.UnitsExp, elementIndex, HidUsageMapper.IsSupportedUsage(cap.UsagePage, usage));
            axes.Add(axis);
            collector.AddAxis(axis);
            return axis;
        }
        if(HidUsageMapper.IsHatSwitchUsage(cap.UsagePage, usage)) {
            var hat = new HidHatSwitchElement(cap.ReportID, cap.UsagePage, usage, dataIndex, cap.BitSize, cap.LogicalMin, cap.LogicalMax, cap.PhysicalMin, cap.PhysicalMax, cap.Units, cap.UnitsExp, elementIndex);
            hats.Add(hat);
            return hat;
        }
        return null;
    }

    /// <summary>
    /// The unsigned casts reject negative indices as well as too-large ones; for example, dim -1 on
    /// a range slot becomes a huge unsigned value and returns null.
    /// </summary>
    private HidInputElement FindElement(ReportSlotBase[] slots, int valueIndex, int dim, int elementIndex) {
        if((uint)valueIndex >= (uint)slots.Length) return null;
        ReportSlotBase slot = slots[valueIndex];
        if(slot == null) return null;
        ValueSlotArray values;
        if(slot.IsRange) {
            ValueSlotArray[] rangeSlots = ((RangeSlotArray)slot).Slots;
            if((uint)dim >= (uint)rangeSlots.Length) return null;
            values = rangeSlots[dim];
        } else {
            values = (ValueSlotArray)slot;
        }
        if((uint)elementIndex >= (uint)values.Elements.Length) return null;
        return values.Elements[elementIndex];
    }

    private class ButtonCapHolder {
        public readonly ButtonCap Cap;
        public ButtonCapHolder(ButtonCap cap) {
            Cap = cap;
        }
    }

    // Represents a Value Cap with Report ID
    private class ValueCapHolder {
        public readonly ValueCap Cap;
        public ValueCapHolder(ValueCap cap) {
            Cap = cap;
        }
    }

    /// <summary>
    /// IsRange lets FindElement choose between the two casts without a type check.
    /// </summary>
    private abstract class ReportSlotBase {
        public readonly bool IsRange;
        protected ReportSlotBase(bool isRange) {
            IsRange = isRange;
        }
    }

    private class ValueSlotArray : ReportSlotBase {
        public readonly HidInputElement[] Elements;

        /// <summary>
        /// A negative count is clamped to 0, giving an empty element array.
        /// </summary>
        public ValueSlotArray(int count) : base(false) {
            if(count < 0) count = 0;
            Elements = new HidInputElement[count];
        }
    }

    private class RangeSlotArray : ReportSlotBase {
        public readonly ValueSlotArray[] Slots;

        /// <summary>
        /// Entries start null and are filled per data index by ReadCapabilities.
        /// </summary>
        public RangeSlotArray(int count) : base(true) {
            if(count < 0) count = 0;
            Slots = new ValueSlotArray[count];
        }
    }
}
