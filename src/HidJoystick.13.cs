/*
 * Turns raw HID input reports into button states and raw axis and hat values for one joystick. The
 * constructors run Initialize, which walks the device's button and value caps to build parallel
 * button arrays, a loop set for button state, and value groups holding the axis and hat elements,
 * with every axis also registered with the axis builder. UpdateValue walks each report in a buffer
 * in a fixed order: GetAxisDataList fills the shared data list, UpdateButtonValues updates
 * buttons, and UpdateAxisValues reads values from that list or from value arrays. Value caps are
 * addressed by their index, which is the same in valueEntries and valueGroups. For one source type
 * an input reader, polled from Update, delivers reports through OnReportReceived.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

/// <summary>
/// Handles HID joysticks whose reports are parsed through the Win32 HID API.
/// </summary>
internal class HidJoystick : HidControllerBase, IDisposable, HidJoystickBase, IJoystickData {

    /// <summary>
    /// Report type passed to every HidP call, so only input reports are read.
    /// </summary>
    private const int HidPInput = 0;
    /// <summary>
    /// Every native HidP return code is compared with this status; any other code makes the caller
    /// skip that cap or report.
    /// </summary>
    private const int HidPStatusSuccess = 0x110000;

    private int joystickId;
    private JoystickSourceType sourceType;
    private IntPtr sourceHandle;

    /// <summary>
    /// Report id of each button, indexed by the button index given in Initialize, like buttonValues
    /// and buttonUsages.
    /// </summary>
    private byte[] buttonReportIds;
    /// <summary>
    /// Flags for buttons found pressed in the report being decoded; the release pass in
    /// UpdateButtonValues reads and clears them.
    /// </summary>
    private bool[] buttonValues;
    private HidAxisElement[] axisElements;
    private HidHatElement[] hatElements;
    /// <summary>
    /// Last value of each hat element, copied after each decoded report; each entry starts at -1.
    /// </summary>
    private int[] valueIndices;
    private int buttonCount;
    private int axisElementCount;
    private int hatElementCount;

    private Rewired.ButtonLoopSet buttonLoopSet;

    private CapsEntry[] buttonEntries;
    /// <summary>
    /// Filled once per value cap that passes the page filter, in the same order as valueGroups, so
    /// a cap's index here also selects its group.
    /// </summary>
    private ValueCapsEntry[] valueEntries;
    private ValueGroup[] valueGroups;

    /// <summary>
    /// Usage of each button index; UpdateButtonValues maps a reported usage back to a button index
    /// by searching this array.
    /// </summary>
    private ushort[] buttonUsages;

    private RawAxisBuilder axisBuilder;

    private readonly HidInputReader inputReader;

    /// <summary>
    /// Data items of the report currently being decoded; cleared and refilled for each report and
    /// read by TryGetCachedValue.
    /// </summary>
    private readonly AList<NativeHid.NKUYNEGGDchGTUOjSrULHOiDTnm> localAxisData = new AList<NativeHid.NKUYNEGGDchGTUOjSrULHOiDTnm>();
    /// <summary>
    /// Grows to 8 bytes per data item when a report needs more; it is not shrunk here.
    /// </summary>
    private NativeBuffer nativeBuffer = new NativeBuffer(0);

    /// <summary>
    /// Makes UpdateValue a no-op after disposal and lets Dispose run its body only once.
    /// </summary>
    private bool disposed = false;

    #region Public Properties

    public int JoystickId {
        get {
            return joystickId;
        }
    }

    public JoystickSourceType SourceType {
        get {
            return sourceType;
        }
    }

    public IntPtr SourceHandle {
        get {
            return sourceHandle;
        }
    }

    public bool[] EffectiveButtonValues {
        get {
            // Reads the set for the update loop last selected in Update, so values differ by loop.
            return buttonLoopSet.Current.effectiveValue;
        }
    }

    public int[] ValueIndices {
        get {
            return valueIndices;
        }
    }

    public int ButtonCount {
        get {
            return buttonCount;
        }
    }

    public int ButtonValueCount {
        get {
            return axisElementCount;
        }
    }

    public int ValueItemCount {
        get {
            return hatElementCount;
        }
    }

    public bool HasInputs {
        get {
            // True when at least one button, axis element or hat element was built in Initialize.
            return buttonCount > 0 || axisElementCount > 0 || hatElementCount > 0;
        }
    }

    public bool IsVirtualDevice {
        get {
            return false;
        }
    }

    public int ParentIndex {
        get {
            return 0;
        }
    }

    public InputSource InputSourceKind {
        get {
            return InputSource.HID;
        }
    }

    public AxisBuilder Parser {
        get {
            return axisBuilder;
        }
    }

    #endregion

    /// <summary>
    /// Builds the element tables, then opens the device; an open failure is only logged, so the
    /// object is still usable for reports passed in later. Only for the one source type below is an
    /// input reader created.
    /// </summary>
    public HidJoystick(int joystickId, JoystickSourceType joystickSourceType, IntPtr joystickSourceHandle, HidDevice hidDevice)
        : base(hidDevice) {

        this.joystickId = joystickId;
        this.sourceType = joystickSourceType;

        this.sourceHandle = joystickSourceHandle;

        axisBuilder = new RawAxisBuilder();
        Initialize();
        // Finish runs after Initialize because Initialize adds every axis element to the builder
        // through CreateElement.
        axisBuilder.Finish();

        // Open for reading
        Device.OpenDevice();
        if (!Device.IsOpen) {
            Rewired.Logger.LogError("Failed to open HID device for reading. This device (" + DeviceName + ") may not function.");
        }

        if (sourceType == JoystickSourceType.QmQAgdvTgVbCbCvWiDMtChtRCOD) {
            // The reader is sized from the device's input report length and hands each batch of
            // reports to OnReportReceived.
            inputReader = new HidInputReader(Device.DevicePath, Device.Caps.InputReportByteLength, DeviceName, new HidInputReader.gCrFgqdZxKpqofrvufXrXDwIYmV(OnReportReceived));
        }
    }

    /// <summary>
    /// Used by Create: builds the tables but neither opens the device nor creates a reader, and
    /// leaves sourceHandle at IntPtr.Zero.
    /// </summary>
    private HidJoystick(int joystickId, JoystickSourceType joystickSourceType, HidDevice hidDevice)
        : base(hidDevice) {
        this.joystickId = joystickId;
        this.sourceType = joystickSourceType;

        axisBuilder = new RawAxisBuilder();
        Initialize();
        axisBuilder.Finish();
    }

    #region Public Methods

    /// <summary>
    /// Decodes the raw reports into button and value state. Does nothing once disposed or when
    /// bufferLength is zero or negative. Each of the reportCount reports in the buffer is read in
    /// turn.
    /// </summary>
    public void UpdateValue(IntPtr buffer, int bufferLength, int reportCount, int reportLength, float timestamp) {
        if (disposed) return;
        if (bufferLength <= 0) return;
        // Set when this call opened the device, so the finally block closes it again and the
        // device is left as it was found.
        bool openRequired = false;
        IntPtr reportDesc = IntPtr.Zero;
        try {
            // For the reader-backed source type a closed device is never opened here, so the call
            // returns without decoding.
            bool canOpen = sourceType != JoystickSourceType.QmQAgdvTgVbCbCvWiDMtChtRCOD;
            if (!Device.IsOpen) {
                if (canOpen) Device.OpenDevice();
                if (!Device.IsOpen) return;
                openRequired = true;
            }

            // Preparsed data is fetched on every call and released in the finally block, even when
            // decoding throws.
            if (NativeHid.GetPreparsedData(Device.Handle, ref reportDesc)) {
                // Math.Max makes a reportCount of zero or less still decode one report. With
                // reportCount 3 and reportLength 10, reports start at offsets 0, 10 and 20.
                for (int r = 0; r < Math.Max(1, reportCount); r++) {
                    IntPtr report = new IntPtr(buffer.ToInt64() + (long)r * reportLength);
                    // The first byte of each report is taken as its report id; an empty report is
                    // treated as id 0.
                    byte reportId = reportLength > 0 ? Marshal.ReadByte(report, 0) : (byte)0;
                    // The data list has to be filled before UpdateAxisValues, since single values
                    // are looked up in it by data index.
                    GetAxisDataList(report, reportLength, reportDesc, localAxisData, nativeBuffer); // must go first
                    UpdateButtonValues(report, reportLength, reportDesc, reportId, timestamp);
                    UpdateAxisValues(localAxisData, report, reportLength, reportDesc, reportId, timestamp);
                }
            }

        } catch {
        } finally {
            try {
                if (reportDesc != IntPtr.Zero) {
                    NativeHid.FreePreparsedData(reportDesc);
                }
            } catch { }

            try { if (openRequired) Device.CloseDevice(); } catch { }
        }
    }

    public override void Update(Rewired.UpdateLoopType updateLoop) {
        // The base update runs first, then the button loop set is switched to this loop before the
        // reader is polled.
        base.Update(updateLoop);

        // Update Loop Sets
        buttonLoopSet.SetUpdateLoop(updateLoop);

        // Read new joystick data from the input reader
        if (sourceType == JoystickSourceType.QmQAgdvTgVbCbCvWiDMtChtRCOD && inputReader != null) {
            inputReader.Poll();
        }
    }

    public override void UpdateFinished() {
        // Only the set of the current update loop has its per-frame flags cleared.
        buttonLoopSet.Current.ClearWasTrueThisFrame();
    }

    public override void Acquire() { }
    public override void Unacquire() { }

    public override bool IsAttached() {
        return Device.IsConnected;
    }

    public void SetJoystickId(int joystickId) {
        this.joystickId = joystickId;
    }

    public void SetJoystickSourceHandle(IntPtr joystickSourceHandle) {
        this.sourceHandle = joystickSourceHandle;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Buttons are counted per cap: a non-range cap counts one button when its usage is a button,
    /// and a range cap counts one button per usage. UsageMin 1 and UsageMax 8 give 8 buttons with
    /// usages 1 to 8, all sharing the cap's report id. Value caps become groups of axis or hat
    /// elements. With no button caps, the button arrays and loop set stay null and buttonCount
    /// stays 0.
    /// </summary>
    private void Initialize() {
        buttonCount = 0;

        /** CALCULATE BUTTON COUNT */

        ButtonCap[] buttonCaps = Device.ButtonCaps;
        List<ushort> buttonUsageList = new List<ushort>();
        System.Collections.Generic.List<byte> reportIdList = new System.Collections.Generic.List<byte>();
        List<CapsEntry> buttonDataList = new List<CapsEntry>();
        if (buttonCaps != null) {
            for (int capIndex = 0; capIndex < buttonCaps.Length; capIndex++) {
                ButtonCap caps = buttonCaps[capIndex];
                // Caps on pages rejected by this check add no buttons and no entry.
                if (!HidParser.uIXEWzfsFXvbVQWIZCvSJawcawgA(caps.UsagePage)) continue;

                bool isValueArray = caps.IsRange;
                if (!isValueArray) {
                    // Not a range
                    if (!HidParser.IsButton(caps.UsagePage, caps.NotRange.Usage)) continue;

                    ++buttonCount;
                    buttonUsageList.Add(caps.NotRange.Usage);
                    reportIdList.Add(caps.ReportID);

                } else {
                    // Range
                    ButtonCap.BTKPBGSyeYXoHLHPglgYHZoXZkp range = caps.Range;
                    ushort startIndex = range.UsageMin;
                    ushort endIndex = range.UsageMax;

                    int usageCount = endIndex - startIndex + 1; // end index could be < start index
                    for (int usageIndex = 0; usageIndex < usageCount; usageIndex++) {
                        ++buttonCount;
                        buttonUsageList.Add((ushort)(startIndex + usageIndex));
                        reportIdList.Add(caps.ReportID);
                    }
                }

                // A range cap is kept as an entry even when its range yields no buttons; a
                // non-range cap that is not a button was skipped above.
                buttonDataList.Add(new CapsEntry(caps));
            }
            buttonReportIds = reportIdList.ToArray();
            buttonValues = new bool[buttonCount];
            buttonUsages = buttonUsageList.ToArray();

            // instantiate boolean lists
            buttonLoopSet = new Rewired.ButtonLoopSet(Rewired.ReInput.UserData.ConfigVars.updateLoop, buttonCount);
            buttonEntries = buttonDataList.ToArray();
        }

        // Build value elements
        ValueCap[] valueCaps = Device.ValueCaps;
        if (valueCaps != null) {
            List<ValueCapsEntry> valueDataList = new List<ValueCapsEntry>();
            List<HidAxisElement> axisList = new List<HidAxisElement>();
            List<HidHatElement> hatList = new List<HidHatElement>();
            List<ValueGroup> groupList = new List<ValueGroup>();

            for (int capIndex = 0; capIndex < valueCaps.Length; capIndex++) {
                ValueCap caps = valueCaps[capIndex];
                // A cap rejected here gets neither a group nor an entry, which keeps group and
                // entry indices aligned.
                if (!HidParser.MEuhiHbfzMoBhhaykvzrBHUtgbyk(caps.UsagePage)) continue;

                if (caps.IsRange) {
                    // Range
                    ValueCap.HRPCgUAjATtjRQyMOpvtYeNipnB range = caps.Range;
                    // The data index span sets how many points this cap has; the usage span below
                    // decides whether each point gets its own usage or all share the first.
                    int dataIndexCount = range.DataIndexMax - range.DataIndexMin + 1;
                    int usageCount = range.UsageMax - range.UsageMin + 1;
                    // With DataIndexMin 10, DataIndexMax 12, UsageMin 5 and UsageMax 7 there are 3
                    // points with usages 5, 6 and 7. With UsageMax 5 all 3 points use usage 5.
                    bool hasUsageRange = usageCount > 1 && usageCount == dataIndexCount;

                    RangeValueGroup points = new RangeValueGroup(dataIndexCount);
                    groupList.Add(points);
                    for (int pointIndex = 0; pointIndex < dataIndexCount; pointIndex++) {
                        ushort usage = hasUsageRange ? (ushort)(range.UsageMin + pointIndex) : range.UsageMin;
                        int count = caps.ReportCount;
                        SingleValueGroup values = new SingleValueGroup(count);
                        points.Ranges[pointIndex] = values;
                        if (count > 1) {
                            for (int valueIndex = 0; valueIndex < count; valueIndex++) {
                                // Each point holds ReportCount elements, one per array slot; slot
                                // i is later matched by ProcessValueArray's value index i.
                                values.Values[valueIndex] = CreateElement(axisList, hatList, axisBuilder, caps, usage, true, pointIndex, valueIndex);
                            }
                        } else {
                            HidElement value = CreateElement(axisList, hatList, axisBuilder, caps, usage, true, pointIndex, 0);
                            // With ReportCount 0 the element is still added to the lists and the
                            // builder, but the group has no slot for it.
                            if (count > 0) values.Values[0] = value;
                        }
                    }
                } else {
                    // Not a range
                    ushort usage = caps.NotRange.Usage;
                    int count = caps.ReportCount;
                    SingleValueGroup values = new SingleValueGroup(count);
                    groupList.Add(values);
                    if (count > 1) {
                        for (int valueIndex = 0; valueIndex < count; valueIndex++) {
                            values.Values[valueIndex] = CreateElement(axisList, hatList, axisBuilder, caps, usage, false, 0, valueIndex);
                        }
                    } else {
                        HidElement value = CreateElement(axisList, hatList, axisBuilder, caps, usage, false, 0, 0);
                        if (count > 0) values.Values[0] = value;
                    }
                }

                valueDataList.Add(new ValueCapsEntry(caps));
            }

            valueGroups = groupList.ToArray();
            axisElements = axisList.ToArray();
            axisElementCount = axisElements.Length;
            hatElements = hatList.ToArray();
            hatElementCount = hatElements.Length;
            // One entry per hat, set to -1 until UpdateAxisValues copies the first value.
            valueIndices = new int[hatElements.Length];
            for (int i = 0; i < valueIndices.Length; i++) {
                valueIndices[i] = -1;
            }
            valueEntries = valueDataList.ToArray();
        }

        // Leaves an empty array when there are no value caps, so FindElement sees an empty group
        // list and returns null.
        if (valueGroups == null) valueGroups = new ValueGroup[0];
    }

    #region Value Methods

    /// <summary>
    /// For each button cap of this report id, GetUsages lists the pressed usages into a stack
    /// buffer of buttonCount entries. Usages outside the cap's range or single usage are ignored,
    /// and the rest are mapped to button indices and set true. A release pass then sets false every
    /// button of this report id that was not flagged, leaving buttons of other report ids
    /// unchanged. With buttons A and B on id 1 and a report listing only A, A is set true and B
    /// false.
    /// </summary>
    private unsafe void UpdateButtonValues(IntPtr report, int reportLength, IntPtr reportDesc, byte reportId, float timestamp) {
        if (buttonCount == 0) return; // no buttons

        CapsEntry[] entries = buttonEntries;
        if (entries == null) return;

        int length = buttonCount;
        ushort* usages = stackalloc ushort[length];

        // Start gathering buttons
        for (int cId = 0; cId < entries.Length; cId++) {
            ButtonCap caps = entries[cId].Caps;
            if (caps.ReportID != reportId) continue; // not a data element for this report id
            bool isRange = caps.IsRange;
            ushort startIndex = 0;
            ushort endIndex = 0;
            if (isRange) {
                startIndex = caps.Range.UsageMin;
                endIndex = caps.Range.UsageMax;
            }

            // Reset for each cap, because GetUsages writes back the number of usages it returned.
            uint listLength = (uint)length;
            int retVal = NativeHid.GetUsages(HidPInput, caps.UsagePage, caps.LinkCollection, (IntPtr)usages, ref listLength, reportDesc, report, (uint)reportLength);
            if (retVal != HidPStatusSuccess) continue;

            for (int i = 0; i < listLength; i++) {
                ushort usage = usages[i];
                if (isRange) {
                    if (usage < startIndex) continue;
                    if (usage > endIndex) continue;
                } else {
                    if (usage != caps.NotRange.Usage) continue;
                }
                int buttonIndex = Rewired.Utils.ArrayTools.IndexOf(buttonUsages, usage);
                if (buttonIndex < 0) continue; // no such button available
                buttonLoopSet.SetValue(buttonIndex, true, timestamp);
                buttonValues[buttonIndex] = true;
            }
        }

        // Release buttons of this report id that were not pressed
        for (int i = 0; i < buttonCount; i++) {
            if (buttonReportIds[i] != reportId) continue;
            // A flagged button was set true above; only its flag is cleared, so the next report
            // starts unflagged.
            if (buttonValues[i]) {
                buttonValues[i] = false;
            } else {
                buttonLoopSet.SetValue(i, false, timestamp);
            }
        }
    }

    /// <summary>
    /// Elements of this report id are cleared first, so a value the report does not carry stays
    /// cleared. Each value cap with a matching id is then processed, and its index cId selects the
    /// matching value group. A range cap is processed once per data index, and that step number
    /// picks the point inside the group. A non-range cap passes -1, which FindElement ignores for
    /// non-range groups.
    /// </summary>
    private void UpdateAxisValues(AList<NativeHid.NKUYNEGGDchGTUOjSrULHOiDTnm> localAxes, IntPtr report, int reportLength, IntPtr reportDesc, byte reportId, float timestamp) {
        if (axisElementCount == 0 && hatElementCount == 0) return; // no axes at all
        ValueCapsEntry[] entries = valueEntries;
        if (entries == null) return;

        // Clear axis values for this report id
        for (int i = 0; i < axisElementCount; i++) {
            if (axisElements[i].ReportId == reportId)
                axisElements[i].Clear();
        }

        // Clear hat values for this report id
        for (int i = 0; i < hatElementCount; i++) {
            if (hatElements[i].ReportId == reportId)
                hatElements[i].Clear();
        }

        // Start gathering axes
        for (int cId = 0; cId < entries.Length; cId++) {
            ValueCapsEntry entry = entries[cId];
            ValueCap caps = entry.Caps;
            if (caps.ReportID != reportId) continue; // not the right report id
            bool isRange = caps.IsRange;
            if (isRange) {
                // Range
                ValueCap.HRPCgUAjATtjRQyMOpvtYeNipnB range = caps.Range;
                // DataIndexMin 4 and DataIndexMax 5 give 2 steps; with UsageMin 8 and UsageMax 9
                // they use usages 8 and 9.
                uint count = (uint)range.DataIndexMax - caps.Range.DataIndexMin + 1;
                {
                    ValueCap.HRPCgUAjATtjRQyMOpvtYeNipnB rangeRef = caps.Range;
                    ushort startIndex = rangeRef.UsageMin;
                    {
                        ValueCap.HRPCgUAjATtjRQyMOpvtYeNipnB rangeRef2 = caps.Range;
                        // When each data index has its own usage each step uses it; otherwise
                        // every step reuses the start usage.
                        bool wasRange = rangeRef2.UsageMax > startIndex && (uint)rangeRef2.UsageMax - startIndex + 1 == count;
                        for (int iValue = 0; iValue < count; iValue++) {
                            if (wasRange) {
                                startIndex = (ushort)(caps.Range.UsageMin + iValue);
                            }
                            ProcessValueCap(localAxes, cId, entry, reportLength, startIndex, reportDesc, report, iValue);
                        }
                    }
                }
            } else {
                // Not a range, only one value
                ProcessValueCap(localAxes, cId, entry, reportLength, caps.NotRange.Usage, reportDesc, report, -1);
            }
        }

        // Hat values are copied after all caps are read, so valueIndices reflects the whole
        // report.
        for (int cId = 0; cId < hatElementCount; cId++) {
            valueIndices[cId] = hatElements[cId].Value;
        }
    }

    /// <summary>
    /// A cap with ReportCount above 1 is read as one packed array into an unmanaged buffer, then
    /// split by ProcessValueArray. The buffer is rounded up to whole bytes: 4 values of 12 bits
    /// need 6 bytes, and 3 values of 5 bits need 15 bits, so 2 bytes. Other caps take their single
    /// value from the report's data list. valueIndex is passed on as the range index of the
    /// element.
    /// </summary>
    private void ProcessValueCap(AList<NativeHid.NKUYNEGGDchGTUOjSrULHOiDTnm> localAxes, int index, ValueCapsEntry entry, int reportLength, ushort usage, IntPtr reportDesc, IntPtr report, int valueIndex) {
        ValueCap caps = entry.Caps;
        ushort valueCount = caps.ReportCount;

        if (valueCount > 1) {
            // Value array
            if (caps.BitSize <= 0) return; // no value bits

            int returnedBytesLength = valueCount * caps.BitSize / 8;
            if (valueCount * caps.BitSize % 8 != 0) returnedBytesLength++;

            IntPtr returnedDataPtr = Marshal.AllocHGlobal(returnedBytesLength);
            if (TryGetUsageValueArray(caps, reportLength, reportDesc, report, usage, valueCount, returnedBytesLength, returnedDataPtr)) {
                // Process Value Array
                ProcessValueArray(index, caps.UsagePage, usage, valueIndex, valueCount, returnedDataPtr, returnedBytesLength, caps.BitSize);
            }
            Marshal.FreeHGlobal(returnedDataPtr);
            return;
        }

        // Single value
        uint value;
        if (TryGetCachedValue(localAxes, caps, valueIndex, out value)) {
            // Process Value
            ProcessValue(index, caps.UsagePage, usage, value, valueIndex, 0);
        }
    }

    /// <summary>
    /// Finds the raw value whose data index matches the cap. For a range cap the index is
    /// DataIndexMin plus valueIndex, capped at DataIndexMax, so DataIndexMin 10 and valueIndex 1
    /// give 11. A non-range cap uses its own DataIndex. When the report holds no such item the
    /// result is false with 0, and the element keeps its cleared value.
    /// </summary>
    private bool TryGetCachedValue(AList<NativeHid.NKUYNEGGDchGTUOjSrULHOiDTnm> list, ValueCap caps, int valueIndex, out uint value) {
        int count = list._count;
        int dataIndex;
        if (valueIndex >= 0) {
            ValueCap.HRPCgUAjATtjRQyMOpvtYeNipnB range = caps.Range;
            dataIndex = UnityEngine.Mathf.Min(range.DataIndexMin + valueIndex, (int)caps.Range.DataIndexMax);
        } else {
            dataIndex = caps.NotRange.DataIndex;
        }
        for (int i = 0; i < count; i++) {
            if (list._items[i].DataIndex == dataIndex) {
                value = list[i].RawValue;
                return true; // report cached
            }
        }
        value = 0;
        return false;
    }

    private bool TryGetUsageValueArray(ValueCap caps, int reportLength, IntPtr reportDesc, IntPtr report, ushort usage, int length, int returnedBytesLength, IntPtr returnedData) {
        int error = NativeHid.GetUsageValueArray(HidPInput, caps.UsagePage, caps.LinkCollection, usage, returnedData, (ushort)returnedBytesLength, reportDesc, report, (uint)reportLength);
        if (error == HidPStatusSuccess) return true;
        return false;
    }

    /// <summary>
    /// Clears the list and asks for the largest data list the preparsed data allows, then sizes the
    /// buffer for it. GetData writes back how many items the report actually held, and only that
    /// many are copied. UpdateValue ignores the return value.
    /// </summary>
    private static unsafe bool GetAxisDataList(IntPtr report, int reportLength, IntPtr reportDesc, AList<NativeHid.NKUYNEGGDchGTUOjSrULHOiDTnm> localAxes, NativeBuffer nativeBuffer) {
        localAxes.Clear();

        // Get the number of axes in this collection
        int listLen = NativeHid.MaxDataListLength(HidPInput, reportDesc);
        int listLength = listLen * 8;

        // Resize native buffer if too small
        // Each axis element takes 8 bytes
        if (nativeBuffer.Length < listLength) nativeBuffer.Resize(listLength, false);

        // Get the axis value list data
        IntPtr dataPtr = nativeBuffer.Pointer;
        uint listLen32 = (uint)listLen;
        int retVal = NativeHid.GetData(HidPInput, dataPtr, ref listLen32, reportDesc, report, (uint)reportLength);
        if (retVal == HidPStatusSuccess && listLen32 > 0) {
            // Gather the axis value data into a managed list so it can be easily used
            NativeHid.NKUYNEGGDchGTUOjSrULHOiDTnm* dataStructs = (NativeHid.NKUYNEGGDchGTUOjSrULHOiDTnm*)dataPtr.ToPointer();
            for (int i = 0; i < listLen32; i++) {
                localAxes.Add(dataStructs[i]);
            }
        }
        if (retVal == HidPStatusSuccess) {
            return true;
        }
        // Error gathering data (probably no data in this report?)
        return false;
    }

    /// <summary>
    /// Values whose usage is neither an axis nor a hat are dropped.
    /// </summary>
    private void ProcessValue(int index, ushort usagePage, ushort usage, uint value, int valueIndex, int subIndex) {
        if (HidParser.IsAxis(usagePage, usage)) {
            SetAxisRawValue(index, usagePage, usage, valueIndex, subIndex, value);
        } else if (HidParser.IsHat(usagePage, usage)) {
            SetHatRawValue(index, usagePage, usage, valueIndex, subIndex, value);
        }
    }

    /// <summary>
    /// Each value is rebuilt bit by bit, least significant bit first, from its offset in the packed
    /// data. With bitSize 12, value 1 starts at bit 12, takes the upper four bits of byte 1 and all
    /// of byte 2, and fills 2 bytes. At most 4 bytes go into the uint, so bits beyond 32 are
    /// dropped. The loop index becomes the element's value index.
    /// </summary>
    private unsafe void ProcessValueArray(int index, ushort usagePage, ushort usage, int valueIndex, ushort valueCount, IntPtr data, int dataLength, ushort bitSize) {
        if (valueCount <= 1 || dataLength <= 0) return;
        if (bitSize == 0) return; // no bits per value

        int bytesPerValue = bitSize / 8;
        if (bitSize % 8 != 0) bytesPerValue++;
        int copyLength = Math.Min(4, bytesPerValue);
        byte* source = (byte*)data.ToPointer();
        byte* valueBytes = stackalloc byte[bytesPerValue];

        for (ushort i = 0; i < valueCount; i++) {
            for (int j = 0; j < bytesPerValue; j++) {
                // The scratch bytes are zeroed for each value because only set bits are written
                // below.
                valueBytes[j] = 0;
            }

            int bitOffset = i * bitSize;

            for (int j = 0; j < bitSize; j++) {
                // Each bit is read from its own source byte, so a value may cross byte boundaries.
                int sourceBit = bitOffset + j;
                if ((source[sourceBit / 8] & (1 << (sourceBit % 8))) != 0) {
                    valueBytes[j / 8] = (byte)(valueBytes[j / 8] | (1 << (j % 8)));
                }
            }

            uint value = 0;
            for (int j = 0; j < copyLength; j++) {
                ((byte*)&value)[j] = valueBytes[j];
            }

            if (HidParser.IsAxis(usagePage, usage)) {
                SetAxisRawValue(index, usagePage, usage, valueIndex, i, value);
            } else if (HidParser.IsHat(usagePage, usage)) {
                SetHatRawValue(index, usagePage, usage, valueIndex, i, value);
            }
        }
    }

    private void SetAxisRawValue(int index, ushort usagePage, ushort usage, int rangeIndex, int valueIndex, uint value) {
        // A missing element, or one of the other kind, leaves the raw value unchanged.
        HidAxisElement element = FindElement(valueGroups, index, rangeIndex, valueIndex) as HidAxisElement;
        if (element == null) return;
        element.RawValue = value;
    }

    private void SetHatRawValue(int index, ushort usagePage, ushort usage, int rangeIndex, int valueIndex, uint value) {
        HidHatElement element = FindElement(valueGroups, index, rangeIndex, valueIndex) as HidHatElement;
        if (element == null) return;
        element.RawValue = value;
    }

    private void OnReportReceived(IntPtr data, int reportLength, int reportCount, float timestamp) {
        // The buffer length passed on is reportLength times reportCount, so reports are read back
        // to back.
        UpdateValue(data, reportLength * reportCount, reportCount, reportLength, timestamp);
    }

    /// <summary>
    /// The reader and native buffer are released only when disposing; the flag is set either way
    /// before the base class runs.
    /// </summary>
    protected override void Dispose(bool isDisposing) {
        if (disposed) return;
        if (isDisposing) {
            if (inputReader != null) inputReader.Dispose();
            if (nativeBuffer != null) nativeBuffer.Dispose();
        }
        disposed = true;
        base.Dispose(isDisposing);
    }

    #endregion

    #region STATIC FUNCTIONS

    // Init

    public static HidJoystick Create(int joystickId, JoystickSourceType joystickSourceType, HidDevice hidDevice) {
        // Returns an instance that neither opens the device nor reads reports on its own; reports
        // must come through UpdateValue.
        return new HidJoystick(joystickId, joystickSourceType, hidDevice);
    }

    private static HidElement CreateElement(
        List<HidAxisElement> axisList,
        List<HidHatElement> hatList,
        RawAxisBuilder builder,
        ValueCap cap,
        ushort usage,
        bool isRange,
        int pointIndex,
        int valueIndex) {

        // The element keeps the data index of its point, matching what TryGetCachedValue searches
        // for.
        int axisHandle = isRange ? cap.Range.DataIndexMin + pointIndex : cap.NotRange.DataIndex;

        if (HidParser.IsAxis(cap.UsagePage, usage)) {
            var value = new HidAxisElement(cap.ReportID,
                cap.UsagePage,
                usage,
                axisHandle,
                cap.BitSize,
                cap.LogicalMin,
                cap.LogicalMax,
                cap.PhysicalMin,
                cap.PhysicalMax,
                cap.Units,
                cap.UnitsExp,
                valueIndex,
                HidParser.IsButton(cap.UsagePage, usage));
            axisList.Add(value);
            // Only axis elements are registered with the builder; hat elements go only into the
            // hat list.
            builder.AddAxis(value);
            return value;
        } else if (HidParser.IsHat(cap.UsagePage, usage)) {
            var value = new HidHatElement(cap.ReportID,
                cap.UsagePage,
                usage,
                axisHandle,
                cap.BitSize,
                cap.LogicalMin,
                cap.LogicalMax,
                cap.PhysicalMin,
                cap.PhysicalMax,
                cap.Units,
                cap.UnitsExp,
                valueIndex);
            hatList.Add(value);
            return value;
        }
        // A usage that is neither axis nor hat leaves a null slot, which FindElement returns as
        // null.
        return null;
    }

    private HidElement FindElement(ValueGroup[] groups, int index, int rangeIndex, int valueIndex) {
        // The unsigned casts reject negative and too-large indices in one test: -1 becomes a value
        // larger than any length.
        if ((uint)index >= (uint)groups.Length) return null;

        ValueGroup group = groups[index];
        if (group == null) return null;

        SingleValueGroup values;
        if (group.IsRange) {
            // Is range
            SingleValueGroup[] ranges = ((RangeValueGroup)group).Ranges;
            // The range index is only checked for range groups; a non-range group ignores it,
            // which is how the -1 from UpdateAxisValues is handled.
            if ((uint)rangeIndex >= (uint)ranges.Length) return null;
            values = ranges[rangeIndex];
        } else {
            // Not a range
            values = (SingleValueGroup)group;
        }

        if ((uint)valueIndex >= (uint)values.Values.Length) return null;
        return values.Values[valueIndex];
    }

    #endregion

    #endregion

    #region Private Structs and Classes

    private class CapsEntry {

        public readonly ButtonCap Caps;

        public CapsEntry(ButtonCap cap) {
            this.Caps = cap;
        }
    }

    private class ValueCapsEntry {

        public readonly ValueCap Caps;

        public ValueCapsEntry(ValueCap cap) {
            this.Caps = cap;
        }
    }

    /// <summary>
    /// IsRange tells FindElement which subclass to cast to; each subclass passes its own fixed
    /// value.
    /// </summary>
    private abstract class ValueGroup {

        public readonly bool IsRange;

        protected ValueGroup(bool isRange) {
            this.IsRange = isRange;
        }
    }

    private class SingleValueGroup : ValueGroup {

        public readonly HidElement[] Values;

        public SingleValueGroup(int count)
            : base(false) {
            // A negative count, such as from a range whose max is below its min, becomes an empty
            // array.
            if (count < 0) count = 0;
            this.Values = new HidElement[count];
        }
    }

    private class RangeValueGroup : ValueGroup {

        public readonly SingleValueGroup[] Ranges;

        public RangeValueGroup(int count)
            : base(true) {
            // Same clamp as in SingleValueGroup; each point's slot is filled in Initialize.
            if (count < 0) count = 0;
            this.Ranges = new SingleValueGroup[count];
        }
    }

    #endregion
}
