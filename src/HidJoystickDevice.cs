/*
 * Represents a HID game controller as a joystick: at construction it turns the device's button and
 * value capabilities into controls, and afterwards it decodes each input report into those
 * controls. CreateControls builds parallel per-button arrays from the button capabilities. It
 * builds one ControlNode per supported value capability, stored at the same index as that
 * capability in valueCaps, so a capability index also finds its controls. For the Hid source type,
 * reports come from a RawInputReader through OnReport, and Update pumps that reader. UpdateValue
 * splits the buffer into reports and runs ReadReportData, UpdateButtons and UpdateAxes on each
 * one, in that order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

internal class HidJoystickDevice : JoystickDeviceBase, IDisposable, DirectInputJoystick, IJoystick {
    /// <summary>
    /// Status value returned by the HidP_* parser calls on success; every call here compares its
    /// result against it.
    /// </summary>
    private const int HidpStatusSuccess = 0x110000;

    private int joystickId;
    private JoystickSourceType joystickSourceType;
    private IntPtr joystickSourceHandle;
    /// <summary>
    /// Report ID of each button, indexed by button index and parallel to buttonUsages and
    /// buttonPressedThisReport.
    /// </summary>
    private byte[] buttonReportIds;
    /// <summary>
    /// Scratch flags set by the press pass of UpdateButtons and cleared by its release pass, so
    /// they are all false between reports.
    /// </summary>
    private bool[] buttonPressedThisReport;
    private AxisControl[] axisControls;
    private ButtonControl[] buttonControls;
    /// <summary>
    /// Button index of each value button, copied from its ButtonControl after each report; it
    /// starts at -1 for every entry.
    /// </summary>
    private Int32[] buttonIndexMap;
    private Int32 buttonUsageCount;
    private int axisCount;
    private int buttonCount;
    private ButtonLoopSet buttonLoopSet;
    private ButtonCapWrapper[] buttonCaps; // button capabilities that produced buttons
    private ValueCapWrapper[] valueCaps; // value capabilities on supported usage pages
    private ControlNode[] controlNodes; // controls created from each value capability
    private UInt16[] buttonUsages; // usage of each button, indexed by button index
    private HidAxisSink axisSink;
    private readonly RawInputReader rawInputReader;
    /// <summary>
    /// Data entries of the report being parsed, refilled by ReadReportData and read by
    /// TryGetDataValue; it is reused across reports to avoid allocation.
    /// </summary>
    private readonly AList<HidNativeApi.HidUsageRecord> dataList;
    /// <summary>
    /// Native buffer that HidP_GetData writes into; it only grows, and is released in Dispose.
    /// </summary>
    private NativeBuffer dataBuffer;
    private bool disposed;

    public int JoystickId {
        get {
            return joystickId;
        }
    }

    public JoystickSourceType JoystickSourceType {
        get {
            return joystickSourceType;
        }
    }

    public IntPtr JoystickSourceHandle {
        get {
            return joystickSourceHandle;
        }
    }

    public bool[] ButtonValues {
        get {
            // Effective button values of the button set for the current update loop, indexed like
            // buttonUsages.
            return buttonLoopSet.Current.effectiveValue;
        }
    }

    public Int32[] ButtonIndexMap {
        get {
            return buttonIndexMap;
        }
    }

    public Int32 UsageCount {
        get {
            return buttonUsageCount;
        }
    }

    public Int32 AxisCount {
        get {
            return axisCount;
        }
    }

    public Int32 ButtonCount {
        get {
            return buttonCount;
        }
    }

    public bool HasAnyControls {
        get {
            // True when the device has any button usage, any axis, or any button taken from a
            // value capability.
            return buttonUsageCount > 0 || axisCount > 0 || buttonCount > 0;
        }
    }

    public bool HasVibration {
        get {
            return false;
        }
    }

    public int HatCount {
        get {
            return 0;
        }
    }

    public InputSource InputSourceKind {
        get {
            return InputSource.HID;
        }
    }

    public AxisSinkBase ButtonStateView {
        get {
            return axisSink;
        }
    }

    /// <summary>
    /// Builds the controls, opens the device and, for the Hid source type only, starts a
    /// RawInputReader sized to the device's input report length. If the device fails to open, an
    /// error is logged but construction still completes.
    /// </summary>
    public HidJoystickDevice(int joystickId, JoystickSourceType joystickSourceType, IntPtr joystickSourceHandle, ControllerMappingFile hidDevice)
        : base(hidDevice) {
        dataList = new AList<HidNativeApi.HidUsageRecord>();
        dataBuffer = new NativeBuffer(0);
        this.joystickId = joystickId;
        this.joystickSourceType = joystickSourceType;
        this.joystickSourceHandle = joystickSourceHandle;
        axisSink = new HidAxisSink();
        // CreateControls adds axes to axisSink, so Finish must run after it, once every axis is
        // registered.
        CreateControls();
        axisSink.Finish();
        Device.OpenDevice();
        if(!Device.IsOpen) Rewired.Logger.LogError("Failed to open HID device for reading. This device (" + DeviceName + ") may not function.");
        if(this.joystickSourceType == JoystickSourceType.Hid) {
            rawInputReader = new RawInputReader(Device.DevicePath, Device.Capabilities.InputReportByteLength,
                DeviceName, new RawInputReader.ReportCallback(OnReport));
        }
    }

    /// <summary>
    /// Used by CreateDevice; it builds the controls but neither opens the device nor creates a
    /// reader, and leaves the source handle zero. For the Hid source type, UpdateValue then returns
    /// early unless Device is already open.
    /// </summary>
    private HidJoystickDevice(int joystickId, JoystickSourceType joystickSourceType, ControllerMappingFile hidDevice)
        : base(hidDevice) {
        dataList = new AList<HidNativeApi.HidUsageRecord>();
        dataBuffer = new NativeBuffer(0);
        this.joystickId = joystickId;
        this.joystickSourceType = joystickSourceType;
        axisSink = new HidAxisSink();
        CreateControls();
        axisSink.Finish();
    }

    /// <summary>
    /// Parses one buffer of reportCount input reports, each reportLength bytes long, and writes
    /// them into the buttons and value controls. Calls after disposal and empty buffers are
    /// ignored. Any exception is swallowed, and the finally block still frees the preparsed data
    /// and closes a device that was opened here.
    /// </summary>
    public void UpdateValue(IntPtr report, int totalLength, int reportCount, int reportLength, double timestamp) {
        if(disposed) return;
        if(totalLength <= 0) return;

        bool closeDevice = false;
        IntPtr preparsedData = IntPtr.Zero;

        try {
            if(!Device.IsOpen) {
                // A reader-fed device is not reopened here. Other source types open the device
                // just for this call, and closeDevice makes the finally block close it again.
                if(joystickSourceType == JoystickSourceType.Hid) return;
                Device.OpenDevice();
                if(!Device.IsOpen) {
                    return;
                }
                closeDevice = true;
            }

            // Preparsed data is fetched once per call and shared by every report in the buffer; it
            // is freed in the finally block.
            if(HidNativeApi.HidD_GetPreparsedData(Device.Handle, ref preparsedData)) {
                // Each report in the buffer is parsed in turn, reportLength bytes apart.
                IntPtr firstReport = report;
                // A count of 0 or 1 still parses one report. Example: reportCount 3 and
                // reportLength 20 parse reports at offsets 0, 20 and 40.
                int count = reportCount > 1 ? reportCount : 1;
                for(int r = 0; r < count; r++) {
                    report = new IntPtr(firstReport.ToInt64() + (long)r * reportLength);
                    byte reportId;
                    if(reportLength > 0) {
                        // The first byte of a report is taken as its report ID; with a zero length
                        // the ID is 0. Buttons and controls are matched to the report by this ID.
                        reportId = Marshal.ReadByte(report, 0);
                    } else {
                        reportId = 0;
                    }

                    // This must run before UpdateAxes, which reads scalar values from the dataList
                    // it fills.
                    ReadReportData(report, reportLength, preparsedData, dataList, dataBuffer);
                    UpdateButtons(report, reportLength, preparsedData, reportId, timestamp);
                    UpdateAxes(dataList, report, reportLength, preparsedData, reportId, timestamp);
                }
            }
        } catch {
        } finally {
            try {
                if(preparsedData != IntPtr.Zero) {
                    HidNativeApi.HidD_FreePreparsedData(preparsedData);
                }
            } catch { }
            try {
                if(closeDevice) Device.CloseDevice();
            } catch { }
        }
    }

    /// <summary>
    /// SetUpdateLoop runs before the reader is pumped, so button values written during this call go
    /// into this loop's set.
    /// </summary>
    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);

        if(buttonLoopSet != null) buttonLoopSet.SetUpdateLoop(updateLoop);
        if(joystickSourceType == JoystickSourceType.Hid && rawInputReader != null) {
            rawInputReader.Update();
        }
    }

    public override void UpdateFinished() {
        // Clears the per-frame flags of the current loop's buttons once the frame is done.
        if(buttonLoopSet != null) buttonLoopSet.Current.ClearWasTrueThisFrame();
    }

    public override void Acquire() {
    }

    public override void Unacquire() {
    }

    public override bool IsAttached() {
        return Device.IsConnected;
    }

    public void SetJoystickId(Int32 id) {
        joystickId = id;
    }

    public void SetJoystickSourceHandle(IntPtr handle) {
        joystickSourceHandle = handle;
    }

    /// <summary>
    /// Fills the button arrays from capabilities on a button usage page, then creates the value
    /// controls and node tree from capabilities on a supported usage page. A capability list that
    /// is null leaves the matching arrays unset.
    /// </summary>
    private void CreateControls() {
        List<ButtonCapWrapper> buttonCapList;
        buttonUsageCount = 0;

        ButtonCaps[] buttonCapabilities = Device.ButtonCapabilities;
        List<UInt16> buttonUsageList = new List<UInt16>();
        List<byte> reportIDsList = new List<byte>();

        buttonCapList = new List<ButtonCapWrapper>();
        if(buttonCapabilities != null) {

            // Create buttons
            for(int i = 0; i < buttonCapabilities.Length; i++) {
                if(!HidUsageHelper.IsButtonUsagePage(buttonCapabilities[i].UsagePage)) continue;

                if(buttonCapabilities[i].IsRange) {
                    // One button per usage in the range
                    ButtonCaps.ButtonUsageRange usagesRange = buttonCapabilities[i].Range;
                    ushort usageMin = usagesRange.UsageMin;
                    ushort usageMax = buttonCapabilities[i].Range.UsageMax;
                    // Example: UsageMin 1 and UsageMax 12 give 12 buttons with usages 1 to 12, all
                    // carrying this capability's report ID. Range capabilities are filtered only
                    // by usage page; single usages must also pass IsSupportedButtonUsage.
                    int rangeCount = usageMax - usageMin + 1;
                    for(int u = 0; u < rangeCount; u++) {
                        buttonUsageCount++;
                        buttonUsageList.Add((UInt16)(usageMin + u));
                        reportIDsList.Add(buttonCapabilities[i].ReportID);
                    }
                } else {
                    if(!HidUsageHelper.IsSupportedButtonUsage(buttonCapabilities[i].UsagePage, buttonCapabilities[i].NotRange.Usage)) continue;
                    buttonUsageCount++;
                    buttonUsageList.Add(buttonCapabilities[i].NotRange.Usage);
                    reportIDsList.Add(buttonCapabilities[i].ReportID);
                }

                // Only capabilities that produced buttons are kept, so UpdateButtons sees the same
                // set.
                buttonCapList.Add(new ButtonCapWrapper(buttonCapabilities[i]));
            }

            buttonReportIds = reportIDsList.ToArray();
            buttonPressedThisReport = new bool[buttonUsageCount];
            buttonUsages = buttonUsageList.ToArray();
            // The button set has one slot per button usage, in the same order as buttonUsages.
            buttonLoopSet = new ButtonLoopSet(ReInput.configVars.updateLoop, buttonUsageCount);
            buttonCaps = buttonCapList.ToArray();
        }

        ReportValueCaps[] valueCapabilities = Device.ValueCapabilities;
        if(valueCapabilities != null) {

            List<ValueCapWrapper> valueCapList = new List<ValueCapWrapper>();
            List<AxisControl> axisList = new List<AxisControl>();
            List<ButtonControl> buttonList = new List<ButtonControl>();
            List<ControlNode> nodeList = new List<ControlNode>();

            for(int i = 0; i < valueCapabilities.Length; i++) {
                if(!HidUsageHelper.IsSupportedUsagePage(valueCapabilities[i].UsagePage)) continue;

                if(valueCapabilities[i].IsRange) {
                    ReportValueCaps.ValueUsageRange range = valueCapabilities[i].Range;
                    // Example: DataIndexMin 4 and DataIndexMax 6 give three children. A usage
                    // range of 10 to 12 has a count of 3 and matches, so each child gets its own
                    // usage; a range of 10 to 10 makes every child use usage 10.
                    int dataIndexCount = range.DataIndexMax - valueCapabilities[i].Range.DataIndexMin + 1;
                    int usageCount = valueCapabilities[i].Range.UsageMax - valueCapabilities[i].Range.UsageMin + 1;

                    // Each data index gets its own usage only if the usage range matches the data index range
                    bool usagePerIndex = usageCount > 1 && usageCount == dataIndexCount;

                    RangeControlNode rangeNode = new RangeControlNode(dataIndexCount);
                    nodeList.Add(rangeNode);
                    for(int j = 0; j < dataIndexCount; j++) {
                        ushort usage = usagePerIndex ? (ushort)(valueCapabilities[i].Range.UsageMin + j) : valueCapabilities[i].Range.UsageMin;
                        int reportCount = valueCapabilities[i].ReportCount;
                        rangeNode.Children[j] = new SingleControlNode(reportCount);
                        // A value array gets one control per array entry k, stored at Entries[k].
                        // GetControl later looks it up by the same k as reportIndex.
                        if(reportCount > 1) {
                            for(int k = 0; k < reportCount; k++) {
                                rangeNode.Children[j].Entries[k] = CreateControl(axisList, buttonList, axisSink, valueCapabilities[i], usage, true, j, k);
                            }
                        } else {
                            HidValueControl control = CreateControl(axisList, buttonList, axisSink, valueCapabilities[i], usage, true, j, 0);
                            if(reportCount > 0) rangeNode.Children[j].Entries[0] = control;
                        }
                    }
                } else {
                    ushort usage = valueCapabilities[i].NotRange.Usage;
                    int reportCount = valueCapabilities[i].ReportCount;
                    SingleControlNode node = new SingleControlNode(reportCount);
                    nodeList.Add(node);
                    if(reportCount > 1) {
                        for(int k = 0; k < reportCount; k++) {
                            node.Entries[k] = CreateControl(axisList, buttonList, axisSink, valueCapabilities[i], usage, false, 0, k);
                        }
                    } else {
                        HidValueControl control = CreateControl(axisList, buttonList, axisSink, valueCapabilities[i], usage, false, 0, 0);
                        if(reportCount > 0) node.Entries[0] = control;
                    }
                }

                // Exactly one node and one wrapper are added for each capability that passes the
                // usage page check. This keeps controlNodes[i] matched to valueCaps[i].
                valueCapList.Add(new ValueCapWrapper(valueCapabilities[i]));
            }

            controlNodes = nodeList.ToArray();

            axisControls = axisList.ToArray();
            axisCount = axisControls.Length;

            buttonControls = buttonList.ToArray();
            buttonCount = buttonControls.Length;

            buttonIndexMap = new Int32[buttonControls.Length];
            for(int i = 0; i < buttonIndexMap.Length; i++) buttonIndexMap[i] = -1; // uninitialized

            valueCaps = valueCapList.ToArray();
        }

        // Makes controlNodes non-null after construction even when there are no value
        // capabilities.
        if(controlNodes == null) controlNodes = new ControlNode[0];
    }

    /// <summary>
    /// Sets each button carried by this report ID: pressed if HidP_GetUsages lists its usage,
    /// released otherwise. Buttons belonging to other report IDs keep their state.
    /// </summary>
    private unsafe void UpdateButtons(IntPtr report, Int32 reportLength, IntPtr preparsedData, Byte reportId, double timestamp) {
        if(buttonUsageCount == 0) return; // no buttons

        ButtonCapWrapper[] caps = buttonCaps;
        if(caps == null) return;

        int maxUsages = buttonUsageCount;
        // The stack buffer holds one entry per known button usage. usagesCount passes that
        // capacity in and comes back as the number of usages actually listed.
        ushort* usageList = stackalloc ushort[maxUsages];

        // Set pressed button states
        for(int i = 0; i < caps.Length; i++) {
            ButtonCaps cap = caps[i].Capability;
            if(cap.ReportID != reportId) continue;

            bool isRange = cap.IsRange;
            ushort usageMin;
            ushort usageMax;
            if(isRange) {
                usageMin = cap.Range.UsageMin;
                usageMax = cap.Range.UsageMax;
            } else {
                ButtonCaps.ButtonUsageInfo usageInfo = cap.NotRange;
                usageMin = usageInfo.Usage;
                usageMax = usageMin;
            }

            UInt32 usagesCount = (UInt32)maxUsages;
            Int32 ret = HidNativeApi.HidP_GetUsages(0, cap.UsagePage, cap.LinkCollection, (IntPtr)usageList, ref usagesCount, preparsedData, report, (uint)reportLength); // 0 = input report
            if(ret != HidpStatusSuccess) continue;

            for(int j = 0; j < usagesCount; j++) {
                ushort usage = usageList[j];
                if(isRange) {
                    // HidP_GetUsages returns every pressed usage on the page and link collection,
                    // so usages outside this capability are filtered out. Another capability that
                    // shares the page handles those.
                    if(usage < usageMin || usage > usageMax) continue;
                } else if(usage != cap.NotRange.Usage) {
                    continue;
                }

                // The usage is mapped back to a button index by searching buttonUsages; a usage
                // with no entry is skipped.
                int buttonIndex = ArrayTools.IndexOf(buttonUsages, usage);
                if(buttonIndex < 0) continue;

                buttonLoopSet.SetValue(buttonIndex, true, timestamp);
                buttonPressedThisReport[buttonIndex] = true;
            }
        }

        // Scan buttons to detect if any have been released
        for(int i = 0; i < buttonUsageCount; i++) {
            // Example: buttons 0 to 3 have report ID 1 and the report lists only the usage of
            // button 2. Button 2 was set true above, and buttons 0, 1 and 3 are set false here.
            if(buttonReportIds[i] != reportId) continue;
            if(buttonPressedThisReport[i]) {
                buttonPressedThisReport[i] = false;
                continue;
            } // button was already set true this time during buttons list scan

            buttonLoopSet.SetValue(i, false, timestamp);
        }
    }

    /// <summary>
    /// Writes the value capabilities of this report ID into their controls. The controls are
    /// cleared first, so a control that gets no value from this report is left cleared rather than
    /// keeping an older report's value.
    /// </summary>
    private void UpdateAxes(AList<HidNativeApi.HidUsageRecord> dataList, IntPtr report, Int32 reportLength, IntPtr preparsedData, Byte reportId, double timestamp) {
        if(axisCount == 0 && buttonCount == 0) return;

        ValueCapWrapper[] caps = valueCaps;
        if(caps == null) return;

        // Clear axes with this report ID
        for(int i = 0; i < axisCount; i++) {
            if(axisControls[i].ReportId != reportId) continue;
            axisControls[i].Clear();
        }

        // Clear value buttons with this report ID
        for(int i = 0; i < buttonCount; i++) {
            if(buttonControls[i].ReportId != reportId) continue;
            buttonControls[i].Clear();
        }

        // Update the input report for each value capability
        for(int i = 0; i < caps.Length; i++) {
            ValueCapWrapper wrapper = caps[i];
            ReportValueCaps cap = wrapper.Capability;

            // process this capability only if it uses the report ID
            if(cap.ReportID != reportId) continue;

            // Process capabilities that have usage ranges
            if(cap.IsRange) {
                // Process the capability for each data index
                ReportValueCaps.ValueUsageRange usagesRange = cap.Range;
                uint rangeCount = (uint)(usagesRange.DataIndexMax - cap.Range.DataIndexMin + 1);
                ReportValueCaps.ValueUsageRange usages = cap.Range;
                ushort usageNumber = usages.UsageMin;
                ReportValueCaps.ValueUsageRange usages2 = cap.Range;
                // Unless each data index has its own usage, every data index in the range shares
                // one usage number. Otherwise each step j uses UsageMin + j.
                bool isRange = usages2.UsageMax > usageNumber && usages2.UsageMax - usageNumber + 1 == rangeCount;

                for(int j = 0; j < rangeCount; j++) {
                    if(isRange) usageNumber = (UInt16)(cap.Range.UsageMin + j);
                    // j is passed as usageIndex and selects both the data index and the child
                    // node. Non-range capabilities pass -1 instead.
                    ProcessValueCap(dataList, i, wrapper, reportLength, usageNumber, preparsedData, report, j);
                }
            } else {
                // Process the capability without usage range
                ProcessValueCap(dataList, i, wrapper, reportLength, cap.NotRange.Usage, preparsedData, report, -1);
            }
        }

        // Copy the current button index of each value button
        for(int i = 0; i < buttonCount; i++) {
            // ButtonIndex is copied after every report, so buttonIndexMap reflects the most recent
            // report.
            buttonIndexMap[i] = buttonControls[i].ButtonIndex;
        }
    }

    /// <summary>
    /// Value arrays, where ReportCount is greater than 1, are read as packed bits through
    /// HidP_GetUsageValueArray. Single values are looked up in the dataList filled by
    /// ReadReportData.
    /// </summary>
    private void ProcessValueCap(AList<HidNativeApi.HidUsageRecord> dataList, int capIndex, ValueCapWrapper wrapper, int reportLength, ushort usage, IntPtr preparsedData, IntPtr report, int usageIndex) {
        ReportValueCaps capability = wrapper.Capability;
        ushort reportCount = capability.ReportCount;

        // Value array
        if(reportCount > 1) {
            if(capability.BitSize <= 0) return;

            // Calculate how many bytes the values will be read from
            Int32 numBytesForReportCount = reportCount * capability.BitSize / 8;
            Int32 remainderBytes = reportCount * capability.BitSize % 8 == 0 ? 0 : 1;
            // Bytes needed to hold all packed entries, rounded up. Example: ReportCount 3 and
            // BitSize 10 give 30 bits, so 3 bytes plus 1 remainder byte makes 4.
            Int32 bytesCount = numBytesForReportCount + remainderBytes;

            // The unmanaged buffer is freed right after use. Only an exception thrown before
            // FreeHGlobal would skip the free.
            IntPtr bytesPtr = Marshal.AllocHGlobal(bytesCount);

            // Read the value array
            if(TryGetUsageValueArray(capability, reportLength, preparsedData, report, usage, reportCount, bytesCount, bytesPtr)) {
                SetArrayControlValues(capIndex, capability.UsagePage, usage, usageIndex, reportCount, bytesPtr, bytesCount, capability.BitSize);
            }

            // Free the bytes buffer
            Marshal.FreeHGlobal(bytesPtr);
            return;
        }

        uint value;
        if(TryGetDataValue(dataList, capability, usageIndex, out value)) {
            SetControlValue(capIndex, capability.UsagePage, usage, value, usageIndex, 0);
        }
    }

    /// <summary>
    /// Finds the data entry of a capability, or of one data index of a range, in dataList and
    /// returns its raw value. It returns false with a value of 0 when the report held no entry for
    /// that data index.
    /// </summary>
    private bool TryGetDataValue(AList<HidNativeApi.HidUsageRecord> dataList, ReportValueCaps capability, int usageIndex, out uint value) {
        int count = dataList._count;
        int dataIndex, i;
        // Find the data index for the usage
        if(usageIndex >= 0) {
            ReportValueCaps.ValueUsageRange range = capability.Range;
            // The data index is DataIndexMin plus usageIndex, capped at DataIndexMax. Example: min
            // 4 and max 6 with usageIndex 1 give 5; with usageIndex 5, 9 is not below 6, so 6 is
            // used.
            dataIndex = ((range.DataIndexMin + usageIndex) < capability.Range.DataIndexMax) ? ((range.DataIndexMin + usageIndex)) : ((int)((capability.Range.DataIndexMax)));
        } else {
            dataIndex = capability.NotRange.DataIndex;
        }

        // A linear search over the entries; the first entry with a matching data index wins.
        for(i = 0; i < count; i++) {
            if(dataList._items[i].DataIndex == dataIndex) {
                value = dataList[i].RawValue;
                return true;
            }
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Reads one value of a usage from an input report (report type 0) with HidP_GetUsageValue; it
    /// returns true only on the success status.
    /// </summary>
    private bool TryGetUsageValue(ReportValueCaps capability, int reportLength, IntPtr preparsedData, IntPtr report, UInt16 usage, out uint value) {
        int ret_packet = HidNativeApi.HidP_GetUsageValue(0, capability.UsagePage, capability.LinkCollection, usage, out value, preparsedData, report, (uint)reportLength);

        if(ret_packet == HidpStatusSuccess) { // got val
            return true;
        }

        return false; // no ret
    }

    /// <summary>
    /// Same as TryGetUsageValue, but reads the signed value scaled by HidP_GetScaledUsageValue.
    /// </summary>
    private bool TryGetScaledUsageValue(ReportValueCaps capability, int reportLength, IntPtr preparsedData, IntPtr report, UInt16 usage, out int value) {
        int ret_packet = HidNativeApi.HidP_GetScaledUsageValue(0, capability.UsagePage, capability.LinkCollection, usage, out value, preparsedData, report, (uint)reportLength);

        if(ret_packet == HidpStatusSuccess) { // got val
            return true;
        }

        return false; // no ret
    }

    /// <summary>
    /// Reads all entries of a value array into buffer. The buffer length is passed as a UInt16, and
    /// the result is true only on the success status.
    /// </summary>
    private bool TryGetUsageValueArray(ReportValueCaps capability, int reportLength, IntPtr preparsedData, IntPtr report, UInt16 usage, int reportCount, int bufferLength, IntPtr buffer) {
        int returnX = 0;

        returnX = HidNativeApi.HidP_GetUsageValueArray(0, capability.UsagePage, capability.LinkCollection, usage, buffer, (UInt16)bufferLength, preparsedData, report, (uint)reportLength);

        if(returnX == HidpStatusSuccess) { // got val
            return true;
        }

        return false; // no ret
    }

    // Returns true if the report data was read successfully
    private static unsafe bool ReadReportData(IntPtr report, int reportLength, IntPtr preparsedData, AList<HidNativeApi.HidUsageRecord> dataList, NativeBuffer dataBuffer) {
        // Cleared first, so a failed read leaves no entries and every later TryGetDataValue lookup
        // for this report returns false.
        dataList.Clear();

        // HidP_MaxDataListLength gives the largest number of data entries one input report can
        // produce; this sizes the buffer.
        int maxDataLength = HidNativeApi.HidP_MaxDataListLength(0, preparsedData);

        int c = maxDataLength * 8; // each data entry is 8 bytes

        if(dataBuffer.Length < c) dataBuffer.Resize(c, false);

        IntPtr buffer = dataBuffer.Pointer;

        // Goes in as the buffer's capacity in entries and comes back as the number of entries
        // HidP_GetData wrote; only that many are copied.
        UInt32 dataLength = (UInt32)maxDataLength;

        int result = HidNativeApi.HidP_GetData(0, buffer, ref dataLength, preparsedData, report, (UInt32)reportLength);

        if(result == HidpStatusSuccess && dataLength > 0) {

            HidNativeApi.HidUsageRecord* statusPtr = (HidNativeApi.HidUsageRecord*)buffer;

            for(int i = 0; i < dataLength; i++) {
                dataList.Add(statusPtr[i]);
            }
        }

        if(result == HidpStatusSuccess) return true;

        return false;
    }

    /// <summary>
    /// The usage decides whether the value goes to an axis or a button; a usage that is neither is
    /// dropped.
    /// </summary>
    private void SetControlValue(Int32 capIndex, UInt16 usagePage, UInt16 usage, UInt32 value, Int32 usageIndex, Int32 reportIndex) {
        if(HidUsageHelper.IsAxisUsage(usagePage, usage)) {
            SetAxisValue(capIndex, usagePage, usage, usageIndex, reportIndex, value);
        } else if(HidUsageHelper.IsButtonUsage(usagePage, usage)) {
            SetButtonValue(capIndex, usagePage, usage, usageIndex, reportIndex, value);
        }
    }

    /// <summary>
    /// Unpacks a value array of reportCount entries, each bitSize bits long and packed low bit
    /// first. Each entry is written to the control at array position i.
    /// </summary>
    private unsafe void SetArrayControlValues(Int32 capIndex, UInt16 usagePage, UInt16 usage, Int32 usageIndex, UInt16 reportCount, IntPtr buffer, Int32 bufferLength, UInt16 bitSize) {
        if(reportCount <= 1 || bufferLength <= 0) return; // dedicated control or nothing to do
        if(bitSize == 0) return;

        // Number of bytes needed to hold one value
        int nu = bitSize % 8;
        Int32 prbyte = bitSize / 8;
        // Bytes per entry, rounded up. Example: bitSize 10 gives nu 2 and prbyte 2.
        if(nu != 0) prbyte++; // need to pull additional byte

        // At most four bytes fit the UInt32 result, so any bits past 32 are dropped.
        int numBytesForReportCountPer = Math.Min(sizeof(UInt32), prbyte);
        byte* byteArray = (byte*)buffer;

        // Allocate some memory for the bytes of one value
        byte* valueBytes = stackalloc byte[prbyte];

        for(UInt16 i = 0; i < reportCount; i++) {
            for(int j = 0; j < prbyte; j++) {
                valueBytes[j] = 0;
            }

            int bitOffset = i * bitSize;
            int byteOffset = bitOffset / 8;
            // Example: bitSize 10 and entry i = 2 give bitOffset 20, byteOffset 2 and startBit 4,
            // so the entry starts at bit 4 of byte 2.
            int startBit = bitOffset - byteOffset * 8;

            // Extract the bits of this value
            for(int bit = 0; bit < bitSize; bit++) {
                int sourceBit = startBit + bit;
                byte sourceByte = byteArray[byteOffset + sourceBit / 8];
                bool isSet = (sourceByte & (1 << (sourceBit % 8))) != 0;
                if(isSet) valueBytes[bit / 8] = (byte)(valueBytes[bit / 8] | (byte)(1 << (bit % 8)));
            }

            UInt32 value = 0;
            for(int j = 0; j < numBytesForReportCountPer; j++) {
                ((byte*)&value)[j] = valueBytes[j];
            }

            if(HidUsageHelper.IsAxisUsage(usagePage, usage)) {
                SetAxisValue(capIndex, usagePage, usage, usageIndex, i, value);
            } else if(HidUsageHelper.IsButtonUsage(usagePage, usage)) {
                SetButtonValue(capIndex, usagePage, usage, usageIndex, i, value);
            }
        }
    }

    private void SetAxisValue(Int32 capIndex, UInt16 usagePage, UInt16 usage, Int32 usageIndex, Int32 reportIndex, UInt32 value) {
        // The as cast returns null when the slot is empty or holds a ButtonControl, and the write
        // is then skipped.
        AxisControl control = GetControl(controlNodes, capIndex, usageIndex, reportIndex) as AxisControl;
        if(control == null) return;

        control.RawValue = value;
    }

    private void SetButtonValue(Int32 capIndex, UInt16 usagePage, UInt16 usage, Int32 usageIndex, Int32 reportIndex, UInt32 value) {
        ButtonControl control = GetControl(controlNodes, capIndex, usageIndex, reportIndex) as ButtonControl;
        if(control == null) return;

        control.RawValue = value;
    }

    private void OnReport(IntPtr report, Int32 reportLength, Int32 reportCount, double timestamp) {
        // Reports from the reader are contiguous, so the total length is one report's length times
        // the count.
        UpdateValue(report, reportLength * reportCount, reportCount, reportLength, timestamp);
    }

    /// <summary>
    /// Disposes the reader and native buffer once. Setting disposed makes later UpdateValue calls
    /// return at once.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if(disposed == true) return;
        if(disposing) {
            if(rawInputReader != null) rawInputReader.Dispose();
            if(dataBuffer != null) dataBuffer.Dispose();
        }

        disposed = true;
        base.Dispose(disposing);
    }

    public static HidJoystickDevice CreateDevice(Int32 joystickId, JoystickSourceType joystickSourceType, ControllerMappingFile hidDevice) {
        return new HidJoystickDevice(joystickId, joystickSourceType, hidDevice);
    }

    /// <summary>
    /// Creates an AxisControl or a ButtonControl depending on the usage; it returns null for a
    /// usage that is neither. The data index is DataIndexMin plus the offset for ranges, or the
    /// capability's own DataIndex. Axes are also registered with the sink.
    /// </summary>
    private static HidValueControl CreateControl(List<AxisControl> axisList, List<ButtonControl> buttonList, HidAxisSink sink, ReportValueCaps cap, UInt16 usage, bool isRange, int dataIndexOffset, int reportIndex) {
        int dataIndex = isRange == true ? cap.Range.DataIndexMin + dataIndexOffset : cap.NotRange.DataIndex;

        if(HidUsageHelper.IsAxisUsage(cap.UsagePage, usage)) {
            AxisControl axis = new AxisControl(cap.ReportID, cap.UsagePage, usage, dataIndex, cap.BitSize, cap.LogicalMin, cap.LogicalMax,
                                               cap.PhysicalMin, cap.PhysicalMax, cap.UnitsExp, cap.Units, reportIndex,
                                               HidUsageHelper.IsSupportedButtonUsage(cap.UsagePage, usage));
            axisList.Add(axis);
            sink.AddAxis(axis);
            return axis;
        }

        if(HidUsageHelper.IsButtonUsage(cap.UsagePage, usage)) {
            ButtonControl button = new ButtonControl(cap.ReportID, cap.UsagePage, usage, dataIndex, cap.BitSize, cap.LogicalMin, cap.LogicalMax,
                                                     cap.PhysicalMin, cap.PhysicalMax, cap.UnitsExp, cap.Units, reportIndex);
            buttonList.Add(button);
            return button;
        }

        return null;
    }

    private HidValueControl GetControl(ControlNode[] nodes, Int32 capIndex, Int32 childIndex, Int32 entryIndex) {
        // The unsigned casts reject negative and too-large indexes with one comparison each. The
        // -1 usageIndex of non-range capabilities is never compared, because single nodes skip the
        // child lookup.
        if((uint)capIndex >= (uint)nodes.Length) return null;
        ControlNode node = nodes[capIndex];
        if(node == null) return null;
        SingleControlNode single;
        if(node.IsRange) {
            SingleControlNode[] children = ((RangeControlNode)node).Children;
            if((uint)childIndex >= (uint)children.Length) return null;
            single = children[childIndex];
        } else {
            single = (SingleControlNode)node;
        }
        if((uint)entryIndex >= (uint)single.Entries.Length) return null;
        return single.Entries[entryIndex];
    }

    /// <summary>
    /// Joins bytes as lower-case hex without zero padding. Example: {1, 255} gives "0x1, 0xff", and
    /// null gives an empty string.
    /// </summary>
    private String BytesToHexString(Byte[] bytes) {
        if(bytes == null) return String.Empty;

        String hex = "";
        for(Int32 i = 0; i < bytes.Length; i++) {
            hex += "0x" + bytes[i].ToString("x");
            if(i < bytes.Length - 1) {
                hex += ", ";
            }
        }
        return hex;
    }

    /// <summary>
    /// Maps HIDP status codes to their names; any other code is returned as "Unknown: 0x" followed
    /// by its hex value.
    /// </summary>
    private static String StatusToString(UInt32 status) {
        switch(status) {
            case 0x00110000: return "HIDP_STATUS_SUCCESS";
            case 0x80110001: return "HIDP_STATUS_NULL";
            case 0xC0110001: return "HIDP_STATUS_INVALID_PREPARSED_DATA";
            case 0xC0110002: return "HIDP_STATUS_INVALID_REPORT_TYPE";
            case 0xC0110003: return "HIDP_STATUS_INVALID_REPORT_LENGTH";
            case 0xC0110004: return "HIDP_STATUS_USAGE_NOT_FOUND";
            case 0xC0110005: return "HIDP_STATUS_VALUE_OUT_OF_RANGE";
            case 0xC0110006: return "HIDP_STATUS_BAD_LOG_PHY_VALUES";
            case 0xC0110007: return "HIDP_STATUS_BUFFER_TOO_SMALL";
            case 0xC0110008: return "HIDP_STATUS_INTERNAL_ERROR";
            case 0xC0110009: return "HIDP_STATUS_I8042_TRANS_UNKNOWN";
            case 0xC011000A: return "HIDP_STATUS_INCOMPATIBLE_REPORT_ID";
            case 0xC011000B: return "HIDP_STATUS_NOT_VALUE_ARRAY";
            case 0xC011000C: return "HIDP_STATUS_IS_VALUE_ARRAY";
            case 0xC011000D: return "HIDP_STATUS_DATA_INDEX_NOT_FOUND";
            case 0xC011000E: return "HIDP_STATUS_DATA_INDEX_OUT_OF_RANGE";
            case 0xC011000F: return "HIDP_STATUS_BUTTON_NOT_PRESSED";
            case 0xC0110010: return "HIDP_STATUS_REPORT_DOES_NOT_EXIST";
            case 0xC0110020: return "HIDP_STATUS_NOT_IMPLEMENTED";
        }
        return "Unknown: 0x" + status.ToString("x");
    }

    private class ButtonCapWrapper {
        public readonly ButtonCaps Capability;

        public ButtonCapWrapper(ButtonCaps cap) {
            Capability = cap;
        }
    }

    private class ValueCapWrapper {
        public readonly ReportValueCaps Capability; // Value capability

        public ValueCapWrapper(ReportValueCaps cap) {
            Capability = cap;
        }
    }

    /// <summary>
    /// Node of the control tree; IsRange tells GetControl whether to cast it to RangeControlNode or
    /// SingleControlNode.
    /// </summary>
    private abstract class ControlNode {
        public readonly bool IsRange; // Indicates if the node holds one child per data index of a usage range

        protected ControlNode(bool isRange) {
            IsRange = isRange;
        }
    }

    // Holds the controls of one value capability or data index, one per report count entry
    private class SingleControlNode : HidJoystickDevice.ControlNode {
        public readonly HidValueControl[] Entries;

        public SingleControlNode(int count) : base(false) {
            // A negative count becomes zero, which leaves an empty array that GetControl's bounds
            // checks handle.
            if(count < 0) count = 0;
            Entries = new HidValueControl[count];
        }
    }

    /// <summary>
    /// Holds one SingleControlNode per data index of a ranged value capability, indexed by the
    /// offset from DataIndexMin.
    /// </summary>
    private class RangeControlNode : HidJoystickDevice.ControlNode {
        public readonly HidJoystickDevice.SingleControlNode[] Children;

        public RangeControlNode(int count) : base(true) {
            if(count < 0) count = 0;
            Children = new HidJoystickDevice.SingleControlNode[count];
        }
    }
}
