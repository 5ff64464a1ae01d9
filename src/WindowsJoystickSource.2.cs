/*
 * Turns raw HID input reports from one Windows device into button states, axis values and hat
 * angles. At construction, BuildElements walks the device's button and value capabilities once. It
 * builds flat button tables, axis and hat lists, and a per-capability element tree whose positions
 * match the value-caps wrapper array. Each report, whether delivered by the input reader or handed
 * to UpdateValue directly, is decoded with the HID parser calls: GetValuesFromHardware fills a
 * shared data list, UpdateButtons presses and releases buttons in the loop set, and UpdateValues
 * writes axis and hat raw values. UpdateFinished should follow each frame's Update to clear
 * per-frame button flags.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

/// <summary>
/// Joystick source that reads input reports from a HID device.
/// </summary>
internal class WindowsJoystickSource : IJoystickSource, IDisposable, IJoystickInput, IJoystickSetup {

    //Private Members

    private int _joystickId;
    private JoystickSourceType _joystickSourceType;
    private IntPtr _joystickSourceHandle;

    /// <summary>
    /// Report ID of each button, parallel to buttonUsages; the release pass only touches buttons
    /// whose ID matches the report being decoded.
    /// </summary>
    private byte[] buttonReportIds;
    /// <summary>
    /// Scratch flags, one per button, set while scanning a report and reset in the release pass, so
    /// they are all false between reports.
    /// </summary>
    private bool[] buttonPressedThisReport;
    private HidAxisElement[] axisElements;
    private HatSwitchElement[] hatElements;
    /// <summary>
    /// Last angle of each hat, parallel to hatElements; starts at -1 and is refreshed from every
    /// hat at the end of UpdateValues.
    /// </summary>
    private int[] hatValues;
    private int buttonCount;
    private int axisCount;
    private int hatCount;

    private ButtonLoopSet _buttonLoopSet;

    private ButtonCapsWrapper[] buttonCapsWrappers;
    private ValueCapsWrapper[] valueCapsWrappers;
    /// <summary>
    /// One entry per accepted value caps, in the same order as valueCapsWrappers, so a wrapper's
    /// index doubles as the capsIndex that GetElement uses.
    /// </summary>
    private CapsElement[] capsElements;

    /// <summary>
    /// Usage of each button in BuildElements order; a button's position in this array is its index
    /// in the loop set.
    /// </summary>
    private ushort[] buttonUsages;

    private RawAxisCollector _axisCollector;
    private readonly JoystickInputReader _inputReader;
    /// <summary>
    /// Reused for every report: the parsed data list and the native buffer HidP_GetData writes
    /// into, which is only ever grown.
    /// </summary>
    private readonly AList<HidNative.HidUsageValue> _usageValues = new AList<HidNative.HidUsageValue>();
    private NativeBuffer _usageListBuffer = new NativeBuffer(0);

    private bool _isDisposed;

    //Public Members

    public int JoystickId { get { return _joystickId; } }
    public JoystickSourceType SourceType { get { return _joystickSourceType; } }
    public IntPtr SourceHandle { get { return _joystickSourceHandle; } }

    public bool[] ButtonStates {
        get {
            return _buttonLoopSet.Current.effectiveValue;
        }
    }

    public int[] ValueSnapshot {
        get {
            // Returns the live hatValues array, which UpdateValues overwrites in place on each
            // report.
            return hatValues;
        }
    }

    public int RawButtonCount { get { return buttonCount; } }
    public int AxisCount { get { return axisCount; } }
    public int ButtonCount { get { return hatCount; } }
    public bool HasInputs { get { return buttonCount > 0 || axisCount > 0 || hatCount > 0; } }

    public bool IsVirtual { get { return false; } }
    public int RepeatCount { get { return 0; } }
    public InputSource InputSourceType { get { return (InputSource)5; } }

    public AxisCollectorBase StateProvider { get { return _axisCollector; } }

    /// <summary>
    /// Builds the element tables before finishing the axis collector, because CreateElement
    /// registers each axis with it. The device is then opened; a failed open is only logged and
    /// construction goes on. A reader that calls OnReportReceived is created only for the HID
    /// source type, sized by the device's input report length.
    /// </summary>
    public WindowsJoystickSource(int joystickId, JoystickSourceType joystickSourceType, IntPtr joystickSourceHandle, IHidDevice hidDevice) : base(hidDevice) {
        _joystickId = joystickId;
        _joystickSourceType = joystickSourceType;
        _joystickSourceHandle = joystickSourceHandle;
        _axisCollector = new RawAxisCollector();
        BuildElements();
        _axisCollector.Finish();
        hidDeviceActual.OpenDevice();
        if(!hidDeviceActual.isOpen) {
            Logger.LogError("Failed to open HID device for reading. This device (" + devicePath + ") may not function.");
        }
        if(_joystickSourceType == JoystickSourceType.Win_HumanInterfaceDevice) {
            _inputReader = new JoystickInputReader(hidDeviceActual.readHandle, hidDeviceActual.capabilities.inputReportByteLength, devicePath, new JoystickInputReader.ReportCallback(OnReportReceived));
        }
    }

    /// <summary>
    /// Used by Create: builds the same element tables but opens no device, creates no reader and
    /// leaves the source handle at zero.
    /// </summary>
    private WindowsJoystickSource(int joystickId, JoystickSourceType joystickSourceType, IHidDevice hidDevice) : base(hidDevice)
    {
        _joystickId = joystickId;
        _joystickSourceType = joystickSourceType;
        _axisCollector = new RawAxisCollector();
        BuildElements();
        _axisCollector.Finish();
    }

    /// <summary>
    /// Decodes a block of reportCount input reports of reportLength bytes each, returning at once
    /// after disposal or for empty data. For the HID source type a closed device is left closed and
    /// nothing is decoded. Other types open the device for this call only and close it again in the
    /// finally block. Preparsed data is fetched on each call and released there too.
    /// </summary>
    public void UpdateValue(IntPtr data, int dataLength, int reportCount, int reportLength, double time) {
        if(_isDisposed) return;
        if(dataLength <= 0) return;
        bool opened = false;
        IntPtr preparsedData = IntPtr.Zero;
        try {
            try {
                if(!hidDeviceActual.isOpen) {
                    if(_joystickSourceType == JoystickSourceType.Win_HumanInterfaceDevice) return;
                    hidDeviceActual.OpenDevice();
                    if(!hidDeviceActual.isOpen) return; // something went wrong--no data
                    opened = true;
                }
                if(HidNative.HidD_GetPreparsedData(hidDeviceActual.deviceHandle, ref preparsedData)) {
                    // The data holds reportCount reports of reportLength bytes each; each is decoded in turn.
                    for(int r = 0; r < Math.Max(1, reportCount); r++) {
                        // Example: with reportLength 9, report r = 2 starts 18 bytes into data;
                        // the loop bound treats a reportCount of 0 as 1.
                        IntPtr report = new IntPtr(data.ToInt64() + (long)r * reportLength);
                        // The first byte is taken as the report ID, which selects the button and
                        // value caps belonging to this report.
                        byte reportId = reportLength > 0 ? Marshal.ReadByte(report, 0) : (byte)0;
                        // Must run before UpdateValues, which looks scalar values up in the list
                        // this call fills.
                        GetValuesFromHardware(report, reportLength, preparsedData, _usageValues, _usageListBuffer);
                        UpdateButtons(report, reportLength, preparsedData, reportId, time);
                        UpdateValues(_usageValues, report, reportLength, preparsedData, reportId, time);
                    }
                }
            } catch {
            }
        } finally {
            try { if(preparsedData != IntPtr.Zero) HidNative.HidD_FreePreparsedData(preparsedData); } catch { }
            try { if(opened) hidDeviceActual.CloseDevice(); } catch { }
        }
    }

    /// <summary>
    /// The loop set is switched to this update loop before the reader is polled, so button writes
    /// from reports handled afterwards go into this loop's state.
    /// </summary>
    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);
        _buttonLoopSet.SetUpdateLoop(updateLoop);
        if(_joystickSourceType == JoystickSourceType.Win_HumanInterfaceDevice && _inputReader != null) {
            _inputReader.Poll();
        }
    }

    /// <summary>
    /// Clears the per-frame flags of the current loop's button state; call once after each frame's
    /// Update.
    /// </summary>
    public override void UpdateFinished() {
        _buttonLoopSet.Current.ClearWasTrueThisFrame();
    }

    public override void Acquire() {
    }

    public override void Unacquire() {
    }

    public override bool IsAttached() {
        return hidDeviceActual.connected;
    }

    public void SetJoystickId(int id) {
        _joystickId = id;
    }

    public void SetJoystickSourceHandle(IntPtr hidHandle) {
        _joystickSourceHandle = hidHandle;
    }

    /// <summary>
    /// Flattens the button caps into parallel usage and report ID arrays, and the value caps into
    /// axis and hat lists plus the capsElements tree. A ranged button caps adds one button per
    /// usage with no per-usage support check, while a single one is skipped unless its usage is
    /// supported. Example: usageMin 1 and usageMax 16 add 16 buttons, all with that caps' report
    /// ID. Caps on unsupported pages get no wrapper at all.
    /// </summary>
    private void BuildElements() {
        buttonCount = 0;
        HidButtonCaps[] buttonCaps = hidDeviceActual.buttonCaps;
        List<ushort> buttonUsageList = new List<ushort>();
        List<byte> reportIdList = new List<byte>();
        List<ButtonCapsWrapper> buttonCapsList = new List<ButtonCapsWrapper>();
        if(buttonCaps != null) {
            for(int i = 0; i < buttonCaps.Length; i++) {
                if(!HidUsages.IsSupportedButtonPage(buttonCaps[i].usagePage)) continue;
                if(buttonCaps[i].isRange) {
                    ushort usageMin = buttonCaps[i].range.usageMin;
                    int usageRange = buttonCaps[i].range.usageMax - usageMin + 1;
                    for(int j = 0; j < usageRange; j++) {
                        buttonCount++;
                        buttonUsageList.Add((ushort)(usageMin + j));
                        reportIdList.Add(buttonCaps[i].reportId);
                    }
                } else { // single not range
                    if(!HidUsages.IsSupportedUsage(buttonCaps[i].usagePage, buttonCaps[i].notRange.usage)) continue;
                    buttonCount++;
                    buttonUsageList.Add(buttonCaps[i].notRange.usage);
                    reportIdList.Add(buttonCaps[i].reportId);
                }
                buttonCapsList.Add(new ButtonCapsWrapper(buttonCaps[i]));
            }
            // These arrays and the loop set exist only when the device reports button caps; with
            // none, buttonCount stays 0 and UpdateButtons returns early.
            buttonReportIds = reportIdList.ToArray();

            buttonPressedThisReport = new bool[buttonCount];
            buttonUsages = buttonUsageList.ToArray();
            _buttonLoopSet = new ButtonLoopSet(ReInput.configVars.updateLoop, buttonCount);
            buttonCapsWrappers = buttonCapsList.ToArray();
        }

        HidValueCaps[] valueCaps = hidDeviceActual.valueCaps;
        if(valueCaps != null) {
            List<ValueCapsWrapper> valueCapsList = new List<ValueCapsWrapper>();
            List<HidAxisElement> axisList = new List<HidAxisElement>();
            List<HatSwitchElement> hatList = new List<HatSwitchElement>();
            List<CapsElement> elementList = new List<CapsElement>();
            for(int i = 0; i < valueCaps.Length; i++) {
                if(!HidUsages.IsSupportedValuePage(valueCaps[i].usagePage)) continue;
                if(valueCaps[i].isRange) {
                    int dataIndexCount = valueCaps[i].range.dataIndexMax - valueCaps[i].range.dataIndexMin + 1;
                    int usageCount = valueCaps[i].range.usageMax - valueCaps[i].range.usageMin + 1;
                    // A data index gets its own usage only when there is more than one usage and
                    // the counts match. Example: data indexes 5..7 with usages 10..12 give three
                    // elements with usages 10, 11 and 12. A single usage 10 over indexes 5..7
                    // gives three elements that all use 10.
                    bool usagePerIndex = usageCount > 1 && usageCount == dataIndexCount;
                    ButtonElementGroup group = new ButtonElementGroup(dataIndexCount);
                    elementList.Add(group);
                    for(int j = 0; j < dataIndexCount; j++) {
                        ushort usage = usagePerIndex ? (ushort)(valueCaps[i].range.usageMin + j) : valueCaps[i].range.usageMin;
                        // reportCount is the number of values per data index; above 1 it is a
                        // value array with one element per entry, indexed by k.
                        int count = valueCaps[i].reportCount;
                        group.items[j] = new ValueElement(count);
                        if(count > 1) {
                            for(int k = 0; k < count; k++) {
                                group.items[j].elements[k] = CreateElement(axisList, hatList, _axisCollector, valueCaps[i], usage, true, j, k);
                            }
                        } else {
                            HidElementBase element = CreateElement(axisList, hatList, _axisCollector, valueCaps[i], usage, true, j, 0);
                            if(count > 0) group.items[j].elements[0] = element;
                        }
                    }
                } else {
                    ushort usage = valueCaps[i].notRange.usage;
                    int count = valueCaps[i].reportCount;
                    ValueElement valueElement = new ValueElement(count);
                    elementList.Add(valueElement);
                    if(count > 1) {
                        for(int k = 0; k < count; k++) {
                            valueElement.elements[k] = CreateElement(axisList, hatList, _axisCollector, valueCaps[i], usage, false, 0, k);
                        }
                    } else {
                        HidElementBase element = CreateElement(axisList, hatList, _axisCollector, valueCaps[i], usage, false, 0, 0);
                        if(count > 0) valueElement.elements[0] = element;
                    }
                }
                // Added once for every accepted caps, even one whose usages create no element,
                // which keeps this list aligned with elementList.
                valueCapsList.Add(new ValueCapsWrapper(valueCaps[i]));
            }
            capsElements = elementList.ToArray();
            axisElements = axisList.ToArray();
            axisCount = axisElements.Length;
            hatElements = hatList.ToArray();
            hatCount = hatElements.Length;
            hatValues = new int[hatElements.Length];
            // -1 marks a hat that has no angle yet.
            for(int i = 0; i < hatValues.Length; i++) hatValues[i] = -1;
            valueCapsWrappers = valueCapsList.ToArray();
        }
        // An empty array keeps GetElement's bounds check valid when the device has no value caps.
        if(capsElements == null) capsElements = new CapsElement[0];
    }

    /// <summary>
    /// Asks the HID parser for the pressed usages of each button caps in this report and marks
    /// matching buttons pressed. It then releases every button of this report that was not found.
    /// The stack buffer holds buttonCount usages, the total over all caps, which bounds how many
    /// usages one call may return.
    /// </summary>
    private unsafe void UpdateButtons(IntPtr report, int reportLength, IntPtr preparsedData, byte reportId, double time) {
        if(buttonCount == 0) return;
        ButtonCapsWrapper[] wrappers = buttonCapsWrappers;
        if(wrappers == null) return;
        int maxUsages = buttonCount;
        ushort* usages = stackalloc ushort[maxUsages];
        for(int i = 0; i < wrappers.Length; i++) {
            HidButtonCaps caps = wrappers[i].caps;
            if(caps.reportId != reportId) continue;
            bool isRange = caps.isRange;
            ushort usageMin;
            ushort usageMax;
            if(isRange) {
                usageMin = caps.range.usageMin;
                usageMax = caps.range.usageMax;
            } else {
                usageMin = caps.notRange.usage;
                usageMax = usageMin;
            }
            // In: buffer capacity in usages; out: the number of usages written.
            uint usageCount = (uint)maxUsages;
            int status = HidNative.HidP_GetUsages(0, caps.usagePage, caps.linkCollection, new IntPtr(usages), ref usageCount, preparsedData, report, (uint)reportLength);
            if(status != 1114112) continue; // HIDP_STATUS_SUCCESS
            for(int j = 0; j < usageCount; j++) {
                ushort usage = usages[j];
                if(isRange) {
                    // Returned usages are filtered to this caps' own range or single usage before
                    // the lookup.
                    if(usage < usageMin || usage > usageMax) continue;
                } else {
                    if(usage != caps.notRange.usage) continue;
                }
                // The lookup uses the usage value alone, so the caps' usage page plays no part in
                // choosing the index.
                int index = ArrayTools.IndexOf(buttonUsages, usage);
                if(index < 0) continue;
                _buttonLoopSet.SetValue(index, true, time);
                buttonPressedThisReport[index] = true;
            }
        }
        // Release buttons of this report that were not pressed
        for(int i = 0; i < buttonCount; i++) {
            // Only buttons carried by this report are touched, so buttons of other reports keep
            // their state between reports.
            if(buttonReportIds[i] != reportId) continue;
            // Consumes the scratch flag so it is false again for the next report.
            if(buttonPressedThisReport[i]) buttonPressedThisReport[i] = false;
            else _buttonLoopSet.SetValue(i, false, time);
        }
    }

    /// <summary>
    /// Clears the axis and hat elements of this report, then writes new raw values for each value
    /// caps of the report. It then copies every hat's angle into hatValues. An element of this
    /// report that gets no value in the pass keeps whatever state Clear left it in.
    /// </summary>
    private void UpdateValues(AList<HidNative.HidUsageValue> usageValues, IntPtr report, int reportLength, IntPtr preparsedData, byte reportId, double time) {
        if(axisCount == 0 && hatCount == 0) return;
        ValueCapsWrapper[] wrappers = valueCapsWrappers;
        if(wrappers == null) return;
        for(int i = 0; i < axisCount; i++) {
            if(axisElements[i].ReportId == reportId) axisElements[i].Clear();
        }
        for(int i = 0; i < hatCount; i++) {
            if(hatElements[i].ReportId == reportId) hatElements[i].Clear();
        }
        for(int i = 0; i < wrappers.Length; i++) {
            ValueCapsWrapper wrapper = wrappers[i];
            HidValueCaps caps = wrapper.caps;
            if(caps.reportId != reportId) continue;
            if(caps.isRange) {
                uint usageRange = (uint)caps.range.usageMax - (uint)caps.range.usageMin + 1u;
                int dataIndexCount = caps.range.dataIndexMax - caps.range.dataIndexMin + 1;
                ushort usage = caps.range.usageMin;
                // Each index gets its own usage only when the usage and data index counts match, as
                // in BuildElements. Otherwise every index in the range reuses usageMin.
                bool changeUsage = caps.range.usageMax > usage && usageRange == dataIndexCount;
                // The loop covers the data index range, and the subIndex j selects the data
                // index in TryGetUsageValue.
                for(int j = 0; j < dataIndexCount; j++) {
                    if(changeUsage) usage = (ushort)(caps.range.usageMin + j);
                    UpdateValueElement(usageValues, i, wrapper, reportLength, usage, preparsedData, report, j);
                }
            } else {
                // -1 tells TryGetUsageValue and GetElement that this caps is not a range.
                UpdateValueElement(usageValues, i, wrapper, reportLength, caps.notRange.usage, preparsedData, report, -1);
            }
        }
        for(int i = 0; i < hatCount; i++) {
            hatValues[i] = hatElements[i].Angle;
        }
    }

    /// <summary>
    /// Arrays (reportCount above 1) are read with HidP_GetUsageValueArray into a temporary
    /// unmanaged buffer and unpacked by ParseValueArray. Scalars are taken from the data list that
    /// GetValuesFromHardware built. Example: reportCount 3 with bitSize 12 is 36 bits, so byteCount
    /// is 4 + 1 = 5.
    /// </summary>
    private void UpdateValueElement(AList<HidNative.HidUsageValue> usageValues, int capsIndex, ValueCapsWrapper wrapper, int reportLength, ushort usage, IntPtr preparsedData, IntPtr report, int subIndex) {
        HidValueCaps caps = wrapper.caps;
        ushort reportCount = caps.reportCount;
        if(reportCount > 1) { // value array
            if(caps.bitSize <= 0) return;
            int byteCount = reportCount * caps.bitSize / 8 + ((reportCount * caps.bitSize % 8 == 0) ? 0 : 1); // Ceiling to next byte
            IntPtr buffer = Marshal.AllocHGlobal(byteCount);
            if(GetUsageValueArray(caps, reportLength, preparsedData, report, usage, reportCount, byteCount, buffer)) {
                ParseValueArray(capsIndex, caps.usagePage, usage, subIndex, reportCount, buffer, byteCount, caps.bitSize);
            }
            // Freed on both the success and the failure path of the array read.
            Marshal.FreeHGlobal(buffer);
            return;
        }
        uint value;
        if(TryGetUsageValue(usageValues, caps, subIndex, out value)) {
            SetElementValue(capsIndex, caps.usagePage, usage, value, subIndex, 0);
        }
    }

    /// <summary>
    /// Maps subIndex to a data index and returns the first list entry with that index. For ranges
    /// the index is dataIndexMin plus subIndex, clamped to dataIndexMax; otherwise it is the caps'
    /// own data index. Example: dataIndexMin 5 and subIndex 2 look for index 7. Returns false with
    /// 0 when the report held no such entry.
    /// </summary>
    private bool TryGetUsageValue(AList<HidNative.HidUsageValue> usageValues, HidValueCaps caps, int subIndex, out uint value) {
        int count = usageValues._count;
        int dataIndex;
        if(subIndex >= 0) {
            dataIndex = UnityEngine.Mathf.Min(caps.range.dataIndexMin + subIndex, (int)caps.range.dataIndexMax);
        } else {
            dataIndex = caps.notRange.dataIndex;
        }
        for(int i = 0; i < count; i++) {
            if(usageValues._items[i].dataIndex == dataIndex) {
                value = usageValues[i].rawValue;
                return true;
            }
        }
        value = 0;
        return false;
    }

    private bool GetUsageValueArray(HidValueCaps caps, int reportLength, IntPtr preparsedData, IntPtr report, ushort usage, int reportCount, int byteLength, IntPtr buffer) {
        int status = HidNative.HidP_GetUsageValueArray(0, caps.usagePage, caps.linkCollection, usage, buffer, (ushort)byteLength, preparsedData, report, (uint)reportLength);
        if(status == 1114112) return true;
        return false;
    }

    /// <summary>
    /// Fills usageValues with the data items HidP_GetData reports for this report. The list is
    /// cleared first, so on failure it stays empty and no scalar value is found. The native buffer
    /// is sized to the parser's maximum data list length at 8 bytes per item and is grown only when
    /// too small.
    /// </summary>
    private static unsafe bool GetValuesFromHardware(IntPtr data, int bufferLength, IntPtr hidPreparsedDataPtr, AList<HidNative.HidUsageValue> usageValues, NativeBuffer usageListBuffer)
    {
        usageValues.Clear();
        int hidReportCount = HidNative.HidP_MaxDataListLength(0, hidPreparsedDataPtr);
        int hidUsageListLength = hidReportCount * 8;
        if(usageListBuffer.Length < hidUsageListLength) usageListBuffer.Resize(hidUsageListLength, false);
        IntPtr listBuffer = usageListBuffer.Pointer;
        // In: capacity in items; out: the number of items written.
        uint dataLength = (uint)hidReportCount;
        int status = HidNative.HidP_GetData(0, listBuffer, ref dataLength, hidPreparsedDataPtr, data, (uint)bufferLength);
        if(status == 1114112 && dataLength > 0) { // HIDP_STATUS_SUCCESS
            HidNative.HidUsageValue* d = (HidNative.HidUsageValue*)listBuffer.ToPointer();
            for(int i = 0; i < dataLength; i++) {
                usageValues.Add(d[i]);
            }
        }
        if(status == 1114112) return true;
        return false;
    }

    /// <summary>
    /// Routes a scalar value by usage: axis usages are checked first, and usages that are neither
    /// axis nor hat are dropped.
    /// </summary>
    private void SetElementValue(int capsIndex, ushort usagePage, ushort usage, uint value, int subIndex, int elementIndex) {
        if(HidUsages.IsAxisUsage(usagePage, usage)) {
            SetAxisValue(capsIndex, usagePage, usage, subIndex, elementIndex, value);
            return;
        }
        if(HidUsages.IsHatUsage(usagePage, usage)) {
            SetHatValue(capsIndex, usagePage, usage, subIndex, elementIndex, value);
        }
    }

    /// <summary>
    /// Unpacks reportCount packed values of bitSize bits each and routes value i to the element at
    /// position i. Bits are read from the lowest bit of each byte upward. Only the low four bytes
    /// of a wider value are kept.
    /// </summary>
    private unsafe void ParseValueArray(int capsIndex, ushort usagePage, ushort usage, int subIndex, ushort reportCount, IntPtr buffer, int bufferLength, ushort bitSize) {
        if(reportCount <= 1 || bufferLength <= 0) return;
        if(bitSize == 0) return;
        int bytesPerValue = bitSize / 8;
        if(bitSize % 8 != 0) bytesPerValue++;
        int copyLength = Math.Min(4, bytesPerValue);
        byte* source = (byte*)buffer.ToPointer();
        byte* valueBytes = stackalloc byte[bytesPerValue];
        for(ushort i = 0; i < reportCount; i++) {
            for(int j = 0; j < bytesPerValue; j++) valueBytes[j] = 0;
            // Example: bitSize 12 and i 1 give bitOffset 12, byteOffset 1 and bitShift 4. Output
            // byte 0 takes bits 4..7 of byte 1 and bits 0..3 of byte 2; output byte 1 takes bits
            // 4..7 of byte 2.
            int bitOffset = i * bitSize;
            int byteOffset = bitOffset / 8;
            int bitShift = bitOffset - byteOffset * 8;
            int bitsLeft = bitSize;
            for(int j = 0; j < bytesPerValue; j++) {
                // At most 8 bits go into each output byte, and fewer into the last byte when
                // bitSize is not a multiple of 8.
                int bitEnd = bitShift + Math.Min(8, bitsLeft);
                int targetBit = 0;
                for(int bit = bitShift; bit < bitEnd; bit++) {
                    if((source[byteOffset + j + (bit >> 3)] & (1 << (bit & 7))) != 0) {
                        valueBytes[j] = (byte)(valueBytes[j] | (byte)(1 << targetBit));
                    }
                    targetBit++;
                    bitsLeft--;
                }
                // Each output byte starts bitShift bits into its source byte and may go on into the
                // next one.
            }
            // The value's bytes are filled from the lowest address, so on a little-endian platform
            // valueBytes[0] becomes the low byte.
            uint value = 0;
            for(int j = 0; j < copyLength; j++) {
                ((byte*)&value)[j] = valueBytes[j];
            }
            if(HidUsages.IsAxisUsage(usagePage, usage)) {
                SetAxisValue(capsIndex, usagePage, usage, subIndex, i, value);
            } else if(HidUsages.IsHatUsage(usagePage, usage)) {
                SetHatValue(capsIndex, usagePage, usage, subIndex, i, value);
            }
        }
    }

    /// <summary>
    /// Positions that hold no axis element, such as a hat, an empty slot or an out-of-range index,
    /// are ignored.
    /// </summary>
    private void SetAxisValue(int capsIndex, ushort usagePage, ushort usage, int subIndex, int elementIndex, uint value) {
        HidAxisElement element = GetElement(capsElements, capsIndex, subIndex, elementIndex) as HidAxisElement;
        if(element == null) return;
        element.RawValue = value;
    }

    private void SetHatValue(int capsIndex, ushort usagePage, ushort usage, int subIndex, int elementIndex, uint value) {
        HatSwitchElement element = GetElement(capsElements, capsIndex, subIndex, elementIndex) as HatSwitchElement;
        if(element == null) return;
        element.RawValue = value;
    }

    /// <summary>
    /// Reader callback: the buffer holds reportCount reports of reportLength bytes each, which are
    /// passed on as one block.
    /// </summary>
    private void OnReportReceived(IntPtr buffer, int reportLength, int reportCount, double time) {
        UpdateValue(buffer, reportLength * reportCount, reportCount, reportLength, time);
    }

    /// <summary>
    /// Repeated calls do nothing. UpdateValue checks the same flag, so reports arriving after
    /// disposal are ignored.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if(_isDisposed) return;
        if(disposing) {
            if(_inputReader != null) _inputReader.Dispose();
            if(_usageListBuffer != null) _usageListBuffer.Dispose();
        }
        _isDisposed = true;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds a source without opening the device or starting a reader.
    /// </summary>
    public static WindowsJoystickSource Create(int joystickId, JoystickSourceType joystickSourceType, IHidDevice hidDevice) {
        return new WindowsJoystickSource(joystickId, joystickSourceType, hidDevice);
    }

    /// <summary>
    /// Turns one value slot into an axis or hat element by usage and adds it to the matching list;
    /// axes are also registered with the collector, and other usages give null. The data index is
    /// dataIndexMin plus rangeIndex for ranges and the caps' own index otherwise.
    /// </summary>
    private static HidElementBase CreateElement(List<HidAxisElement> axisList, List<HatSwitchElement> hatList, RawAxisCollector axisCollector, HidValueCaps caps, ushort usage, bool isRange, int rangeIndex, int elementIndex) {
        int dataIndex = isRange ? caps.range.dataIndexMin + rangeIndex : caps.notRange.dataIndex;
        if(HidUsages.IsAxisUsage(caps.usagePage, usage)) {
            HidAxisElement axis = new HidAxisElement(caps.reportId, caps.usagePage, usage, dataIndex, caps.bitSize, caps.logicalMin, caps.logicalMax, caps.physicalMin, caps.physicalMax, caps.unitsExponent, caps.units, elementIndex, HidUsages.IsSupportedUsage(caps.usagePage, usage));
            axisList.Add(axis);
            axisCollector.AddAxis(axis);
            return axis;
        }
        if(HidUsages.IsHatUsage(caps.usagePage, usage)) {
            HatSwitchElement hat = new HatSwitchElement(caps.reportId, caps.usagePage, usage, dataIndex, caps.bitSize, caps.logicalMin, caps.logicalMax, caps.physicalMin, caps.physicalMax, caps.unitsExponent, caps.units, elementIndex);
            hatList.Add(hat);
            return hat;
        }
        return null;
    }

    /// <summary>
    /// Walks capsIndex, then subIndex for ranged caps, then elementIndex, and returns null on any
    /// out-of-range step. For a single caps, subIndex is ignored.
    /// </summary>
    private HidElementBase GetElement(CapsElement[] elements, int capsIndex, int subIndex, int elementIndex) {
        if(capsIndex < 0 || capsIndex >= elements.Length) return null;
        CapsElement element = elements[capsIndex];
        if(element == null) return null;
        ValueElement valueElement;
        if(element.isRange) {
            ValueElement[] items = ((ButtonElementGroup)element).items;
            if(subIndex < 0 || subIndex >= items.Length) return null;
            valueElement = items[subIndex];
        } else {
            valueElement = (ValueElement)element;
        }
        if(elementIndex < 0 || elementIndex >= valueElement.elements.Length) return null;
        return valueElement.elements[elementIndex];
    }

    private class ButtonCapsWrapper
    {
        public readonly HidButtonCaps caps;
        public ButtonCapsWrapper(HidButtonCaps cap)
        {
            caps = cap;
        }
    }

    private class ValueCapsWrapper
    {
        public readonly HidValueCaps caps;
        public ValueCapsWrapper(HidValueCaps cap)
        {
            caps = cap;
        }
    }

    /// <summary>
    /// Node of the capsElements tree; isRange tells GetElement whether to cast to
    /// ButtonElementGroup or to ValueElement.
    /// </summary>
    private abstract class CapsElement
    {
        public readonly bool isRange;
        protected CapsElement(bool isRange)
        {
            this.isRange = isRange;
        }
    }

    private class ValueElement : CapsElement
    {
        public readonly HidElementBase[] elements;
        public ValueElement(int count) : base(false)
        {
            // A negative count becomes an empty array.
            if (count < 0) count = 0;
            elements = new HidElementBase[count];
        }
    }

    private class ButtonElementGroup : CapsElement
    {
        /// <summary>
        /// One ValueElement per data index of a ranged value caps, indexed by subIndex.
        /// </summary>
        public readonly ValueElement[] items;
        public ButtonElementGroup(int count) : base(true)
        {
            if (count < 0) count = 0;
            items = new ValueElement[count];
        }
    }

}
