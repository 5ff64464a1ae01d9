/*
 * Turns raw HID input reports from one joystick-style device into button states, axis values and
 * hat switch values. At construction, Setup walks the device's button and value capabilities once
 * and builds lookup tables. For buttons these are a usage and report ID per button. For values,
 * each supported capability gets a node tree that maps capability index, range index and element
 * index to an element object. Reports arrive either through UpdateValue directly or, for one
 * source type, through a ReportPoller callback that Update polls. Each report is decoded with the
 * HID parsing calls into a per-report data list, and then buttons and values are updated from it.
 * Update and UpdateFinished bracket each frame for the button loop set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

internal class HidJoystickSource : HidInputSourceBase, System.IDisposable, IHidPlatformSource, IJoystickSourceProvider {

    /// <summary>
    /// Holds one button capability kept by Setup, so ProcessButtons can walk those capabilities in
    /// the order Setup accepted them.
    /// </summary>
    private class ButtonCapEntry {

        public readonly HidButtonCap element;

        public ButtonCapEntry(HidButtonCap element) {
            this.element = element;
        }
    }

    /// <summary>
    /// Holds one value capability. Setup adds an entry here and a node to _dataIndexArray for the
    /// same capabilities in the same order, so one capIndex addresses both arrays.
    /// </summary>
    private class AxisCapEntry {

        public readonly RtopRWVKDicBpcofPNANUpDLIvja element;

        public AxisCapEntry(RtopRWVKDicBpcofPNANUpDLIvja element) {
            this.element = element;
        }
    }

    /// <summary>
    /// IsRange tells FindElement whether to treat the node as a RangeElementGroup and use the range
    /// index, or as a SingleElementGroup directly.
    /// </summary>
    private abstract class ElementNode {

        public readonly bool IsRange;

        protected ElementNode(bool isRange) {
            this.IsRange = isRange;
        }
    }

    // Not a range element
    private class SingleElementGroup
        : ElementNode {

        public readonly HidReportItem[] Elements;

        public SingleElementGroup(int count)
            : base(false) {
            // A negative count gives an empty array rather than an exception.
            if (count < 0) count = 0;
            this.Elements = new HidReportItem[count];
        }
    }

    // Range element
    private class RangeElementGroup
        : ElementNode {

        /// <summary>
        /// One SingleElementGroup per data index in the capability's range, indexed by range
        /// position.
        /// </summary>
        public readonly SingleElementGroup[] Groups;

        public RangeElementGroup(int count)
            : base(true) {
            if (count < 0) count = 0;
            this.Groups = new SingleElementGroup[count];
        }
    }

    /// <summary>
    /// Status code that the HID parsing calls return on success; every call result here is compared
    /// against it.
    /// </summary>
    private const int HidpStatusSuccess = 0x110000;

    private int _joystickId;
    private JoystickSource _joystickSourceType;
    private nint _joystickSourceHandle;
    /// <summary>
    /// Holds the report ID of each button, parallel to _buttonIndices, so the release pass can tell
    /// which buttons belong to the report being processed.
    /// </summary>
    private byte[] _buttonValues;
    /// <summary>
    /// Scratch marks for the current report: set when a button is seen pressed and cleared again in
    /// the release pass, so they are all false between reports.
    /// </summary>
    private bool[] _prevButtonValues;
    /// <summary>
    /// Axis elements in the order Setup created them; ProcessValues clears those whose report ID
    /// matches before each report.
    /// </summary>
    private AxisElement[] _buttons;
    private HatSwitchItem[] _dpads;
    /// <summary>
    /// Angle of each hat switch, copied from _dpads after every ProcessValues call; Setup starts
    /// each at -1.
    /// </summary>
    private int[] _currentDPadValues;
    private int _buttonCount;
    private int _treeCount;
    private int _dpadCount;
    private ButtonLoopSet _buttonLoopSet;
    private ButtonCapEntry[] _buttonsFlat;
    private AxisCapEntry[] _axesFlat;
    /// <summary>
    /// One node per supported value capability, indexed by the capability's position in _axesFlat.
    /// </summary>
    private ElementNode[] _dataIndexArray;
    /// <summary>
    /// Usage of each button index. Lookups use the first match, so a usage listed twice always maps
    /// to its lower index.
    /// </summary>
    private ushort[] _buttonIndices;
    private BufferedAxisCollector __propertyData;
    private readonly ReportPoller _hashRemapManager;
    private readonly AList<HidApi.HidEventRecord> _rawStateBufferList = new AList<HidApi.HidEventRecord>(); // buffer which saves current states for later access
    /// <summary>
    /// Grown on demand by ProcessReportManual and reused across reports, so the data list is not
    /// reallocated each time.
    /// </summary>
    private NativeBuffer _reportBuffer = new NativeBuffer(0);
    private bool _isDisposed;

    public int JoystickId {
        get {
            return _joystickId;
        }
    }

    public JoystickSource SourceType {
        get {
            return _joystickSourceType;
        }
    }

    public nint SourceHandle {
        get {
            return _joystickSourceHandle;
        }
    }

    public bool[] ButtonValues {
        get {
            return ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)_buttonLoopSet).Current.effectiveValue;
        }
    }

    public int[] ButtonIndices {
        get {
            return _currentDPadValues;
        }
    }

    public int ButtonCount {
        get {
            return _buttonCount;
        }
    }

    public int AxisElementCount {
        get {
            return _treeCount;
        }
    }

    public int ButtonElementCount {
        get {
            return _dpadCount;
        }
    }

    public bool HasElements {
        get {
            return _buttonCount > 0 || _treeCount > 0 || _dpadCount > 0;
        }
    }

    public bool SupportsVibration {
        get {
            return false;
        }
    }

    public int RumbleMotorCount {
        get {
            return 0;
        }
    }

    public Rewired.InputSource InputSource {
        get {
            return (Rewired.InputSource)5;
        }
    }

    public AxisCollector Parser {
        get {
            return __propertyData;
        }
    }

    /// <summary>
    /// Setup must run before Finish, because CreateElement adds every axis to the collector during
    /// Setup. The ReportPoller is created only for one source type, after the open attempt, using
    /// the device handle and the capability's input report length.
    /// </summary>
    public HidJoystickSource(int joystickId, JoystickSource joystickSourceType, nint joystickSourceHandle, DeviceDetails hidDevice)
        : base(hidDevice) {

        this._joystickId = joystickId;
        this._joystickSourceType = joystickSourceType;
        this._joystickSourceHandle = joystickSourceHandle;

        this.__propertyData = new BufferedAxisCollector();
        Setup();
        this.__propertyData.Finish();

        // Open the HID Device for reading
        this.Device.OpenDevice();
        if(!this.Device.IsOpen) Logger.LogError("Failed to open HID device for reading. This device (" + DeviceName + ") may not function.");
        if(_joystickSourceType == JoystickSource.FsFnWLafdrkBguDFUetsasSkTeT) {
            _hashRemapManager = new ReportPoller(this.Device.DeviceHandle, this.Device.Capabilities.InputReportByteLength, DeviceName,
                new ReportPoller.ReportCallback(this.OnReportReceived));
        }
    }

    /// <summary>
    /// The data parameter holds reportCount reports laid out back to back, each reportLength bytes
    /// long. Each report is decoded with preparsed data fetched for this call.
    /// </summary>
    public void UpdateValue(nint data, int dataLength, int reportCount, int reportLength, double timeStamp) {
        if(_isDisposed) return;
        if(dataLength <= 0) return;

        bool didOpen = false;
        nint decodedData = IntPtr.Zero;
        try {
            // For the poller-driven source type the device is never reopened here, so while it is
            // closed, incoming reports are dropped.
            bool mayReopen = _joystickSourceType != JoystickSource.FsFnWLafdrkBguDFUetsasSkTeT;

            // Make sure device is open
            if (!this.Device.IsOpen) {
                if (mayReopen) this.Device.OpenDevice();
                if (!this.Device.IsOpen) return;
                // Records that this call opened the device, so the finally block closes it again
                // and the device's open state is left as it was found.
                didOpen = true;
            }

            if (HidApi.GetPreparsedData(this.Device.FileHandle, ref decodedData)) {
                // At least one pass runs; with reportCount 0, the single report at data is still
                // decoded.
                for (int r = 0; r < Math.Max(1, reportCount); r++) {
                    nint report = data + r * reportLength;
                    // The first byte of each report is taken as its report ID; a zero reportLength
                    // uses ID 0.
                    byte reportId = reportLength > 0 ? Marshal.ReadByte(report, 0) : (byte)0;

                    // Must run first: it refills _rawStateBufferList, which ProcessValues reads
                    // for single-count value capabilities.
                    ProcessReportManual(report, reportLength, decodedData, _rawStateBufferList, _reportBuffer);
                    ProcessButtons(report, reportLength, decodedData, reportId, timeStamp);
                    ProcessValues(_rawStateBufferList, report, reportLength, decodedData, reportId, timeStamp);
                }
            }
        } catch {
        } finally {
            // Any exception during decoding is swallowed above; cleanup failures are swallowed
            // here too, so UpdateValue never throws to its caller.
            try {
                if(decodedData != IntPtr.Zero) HidApi.FreePreparsedData(decodedData);
            } catch { }
            try { if (didOpen) this.Device.CloseDevice(); } catch { }
        }
    }

    /// <summary>
    /// Switches the button loop set to the loop being updated and, for the poller-driven source
    /// type, lets the poller deliver any pending reports through OnReportReceived.
    /// </summary>
    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);

        ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)_buttonLoopSet).SetUpdateLoop(updateLoop);

        if(_joystickSourceType == JoystickSource.FsFnWLafdrkBguDFUetsasSkTeT && this._hashRemapManager != null) {
            this._hashRemapManager.Update();
        }
    }

    /// <summary>
    /// Clears the per-frame pressed-this-frame flags of the current loop's button data after the
    /// frame's updates.
    /// </summary>
    public override void UpdateFinished() {
        ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)_buttonLoopSet).Current.ClearWasTrueThisFrame();
    }

    public override void Acquire() {}

    public override void Unacquire() {}

    public void SetJoystickId(int joystickId) {
        this._joystickId = joystickId;
    }

    /// <summary>
    /// Builds every lookup table from the device capabilities. If ButtonCaps is null, the button
    /// arrays stay null with _buttonCount 0. If ValueCaps is null, only an empty _dataIndexArray is
    /// set.
    /// </summary>
    private void Setup() {
        this._buttonCount = 0;

        HidButtonCap[] buttonCaps = Device.ButtonCaps;
        var buttonIndices = new List<ushort>();
        var buttonReportIds = new List<byte>();
        var buttonEntries = new List<ButtonCapEntry>();

        if(buttonCaps != null) {
            for(int i = 0; i < buttonCaps.Length; i++) {
                HidButtonCap buttonCap = buttonCaps[i];
                // Capabilities on pages rejected by DeviceQuirks are skipped entirely, so they
                // appear in no table.
                if(!DeviceQuirks.IsButtonUsagePage(buttonCap.UsagePage)) continue;

                if(buttonCap.IsRange) { // range
                    ushort usageMin = buttonCap.Range.UsageMin;
                    ushort usageMax = buttonCap.Range.UsageMax;
                    // For example, UsageMin 1 and UsageMax 16 add sixteen buttons with usages 1 to
                    // 16, all tagged with the capability's report ID.
                    int usageCount = usageMax - usageMin + 1;
                    for(int j = 0; j < usageCount; j++) {
                        _buttonCount++;
                        buttonIndices.Add((ushort)(usageMin + j));
                        buttonReportIds.Add(buttonCap.ReportId);
                    }
                } else { // not a range
                    // A single-usage button with an unknown usage is skipped before its entry is
                    // added. Range capabilities get no such check.
                    if(!DeviceQuirks.IsKnownUsage(buttonCap.UsagePage, buttonCap.NotRange.Usage)) continue;
                    _buttonCount++;
                    buttonIndices.Add(buttonCap.NotRange.Usage);
                    buttonReportIds.Add(buttonCap.ReportId);
                }
                buttonEntries.Add(new ButtonCapEntry(buttonCap));
            }

            _buttonValues = buttonReportIds.ToArray();
            _prevButtonValues = new bool[_buttonCount];
            _buttonIndices = buttonIndices.ToArray();
            // The loop set gets one slot per button index, for the update loop configured in
            // ReInput.
            _buttonLoopSet = new ButtonLoopSet(ReInput.configVars.updateLoop, _buttonCount);
            _buttonsFlat = buttonEntries.ToArray();
        }

        RtopRWVKDicBpcofPNANUpDLIvja[] valueCaps = Device.ValueCaps;
        if(valueCaps == null) {
            // Leaves FindElement a valid empty array when the device reports no value
            // capabilities.
            if(_dataIndexArray == null) _dataIndexArray = new ElementNode[0];
            return;
        }

        var axisEntries = new List<AxisCapEntry>();
        var axisElements = new List<AxisElement>();
        var hatSwitches = new List<HatSwitchItem>();
        var dataIndexNodes = new List<ElementNode>();

        for(int i = 0; i < valueCaps.Length; i++) {
            RtopRWVKDicBpcofPNANUpDLIvja cap = valueCaps[i];
            // Skipping here keeps dataIndexNodes and axisEntries aligned, since both are added
            // only for capabilities that pass this check.
            if(!DeviceQuirks.IsUsagePageSupported(cap.UsagePage)) continue;

            if(cap.IsRange) { // range
                int dataIndexCount = cap.Range.DataIndexMax - cap.Range.DataIndexMin + 1;
                int usageCount = cap.Range.UsageMax - cap.Range.UsageMin + 1;
                // For example, UsageMin 0x30 to 0x32 with DataIndexMin 4 to 6 gives three indices
                // with usages 0x30, 0x31 and 0x32 and access indices 4, 5 and 6. If the spans
                // differ, every index uses UsageMin.
                bool usagePerIndex = usageCount > 1 && usageCount == dataIndexCount;

                var rangeGroup = new RangeElementGroup(dataIndexCount);
                dataIndexNodes.Add(rangeGroup);

                for(int rangeIndex = 0; rangeIndex < dataIndexCount; rangeIndex++) {
                    ushort usage = usagePerIndex
                        ? (ushort)(cap.Range.UsageMin + rangeIndex)
                        : cap.Range.UsageMin;
                    int reportCount = cap.ReportCount;
                    rangeGroup.Groups[rangeIndex] = new SingleElementGroup(reportCount);

                    if(reportCount > 1) {
                        for(int k = 0; k < reportCount; k++) {
                            rangeGroup.Groups[rangeIndex].Elements[k] = CreateElement(axisElements, hatSwitches, __propertyData, cap, usage, true, rangeIndex, k);
                        }
                    } else {
                        // When ReportCount is 0 the element is still created and added to the
                        // lists, but its group has no slot, so FindElement cannot reach it.
                        HidReportItem item = CreateElement(axisElements, hatSwitches, __propertyData, cap, usage, true, rangeIndex, 0);
                        if(reportCount > 0) rangeGroup.Groups[rangeIndex].Elements[0] = item;
                    }
                }
            } else { // not a range
                ushort usage = cap.NotRange.Usage;
                int reportCount = cap.ReportCount;
                var group = new SingleElementGroup(reportCount);
                dataIndexNodes.Add(group);

                if(reportCount > 1) {
                    for(int k = 0; k < reportCount; k++) {
                        group.Elements[k] = CreateElement(axisElements, hatSwitches, __propertyData, cap, usage, false, 0, k);
                    }
                } else {
                    HidReportItem item = CreateElement(axisElements, hatSwitches, __propertyData, cap, usage, false, 0, 0);
                    if(reportCount > 0) group.Elements[0] = item;
                }
            }

            axisEntries.Add(new AxisCapEntry(cap));
        }

        // _treeCount and _dpadCount come from the built lists, so they count elements, not
        // capabilities.
        _dataIndexArray = dataIndexNodes.ToArray();
        _buttons = axisElements.ToArray();
        _treeCount = _buttons.Length;
        _dpads = hatSwitches.ToArray();
        _dpadCount = _dpads.Length;
        _currentDPadValues = new int[_dpads.Length];
        for(int i = 0; i < _currentDPadValues.Length; i++) {
            _currentDPadValues[i] = -1;
        }
        _axesFlat = axisEntries.ToArray();
    }

    /// <summary>
    /// Sets pressed buttons for one report from the usages the HID parser reports as on, then
    /// releases this report's buttons that were not seen.
    /// </summary>
    private unsafe void ProcessButtons(nint report, int reportLength, nint decodedData, byte reportId, double timeStamp) {
        if(_buttonCount == 0) return;
        ButtonCapEntry[] entries = _buttonsFlat;
        if(entries == null) return;

        int maxUsages = _buttonCount;
        // The stack buffer holds one slot per known button. usageCount passes this capacity in and
        // comes back as the number of usages written.
        ushort* usages = stackalloc ushort[maxUsages];

        for(int i = 0; i < entries.Length; i++) {
            HidButtonCap cap = entries[i].element;
            // Only capabilities of the report being decoded are queried; buttons of other reports
            // keep their state.
            if(cap.ReportId != reportId) continue;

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

            uint usageCount = (uint)maxUsages;
            // Report type 0 is the HID input report type. Usages are read per usage page and link
            // collection of this capability.
            int result = HidApi.GetUsages(0, cap.UsagePage, cap.LinkCollection, (IntPtr)(void*)usages, ref usageCount, decodedData, report, (uint)reportLength);
            if(result != HidpStatusSuccess) continue;

            for(int j = 0; j < usageCount; j++) {
                ushort usage = usages[j];
                if(isRange) {
                    // Usages outside this capability's range are ignored, since one GetUsages call
                    // can return usages of sibling capabilities on the same page.
                    if(usage < usageMin || usage > usageMax) continue;
                } else {
                    if(usage != cap.NotRange.Usage) continue;
                }

                int buttonIndex = ArrayTools.IndexOf(_buttonIndices, usage);
                if(buttonIndex < 0) continue;

                // Marks the button as seen in this report, so the release pass below leaves it
                // pressed.
                _buttonLoopSet.SetValue(buttonIndex, true, timeStamp);
                _prevButtonValues[buttonIndex] = true;
            }
        }

        // Buttons of this report that were not reported as pressed are released
        for(int i = 0; i < _buttonCount; i++) {
            // Because the marks are reset here, a button pressed in report 1 is not released when
            // report 2 is decoded.
            if(_buttonValues[i] != reportId) continue;
            if(_prevButtonValues[i]) {
                _prevButtonValues[i] = false;
            } else {
                _buttonLoopSet.SetValue(i, false, timeStamp);
            }
        }
    }

    /// <summary>
    /// Updates axis and hat elements for one report, taking each value from the decoded data list
    /// or from a packed value array.
    /// </summary>
    private void ProcessValues(AList<HidApi.HidEventRecord> stateBuffer, nint report, int reportLength, nint decodedData, byte reportId, double timeStamp) {
        if(_treeCount == 0 && _dpadCount == 0) return;
        AxisCapEntry[] entries = _axesFlat;
        if(entries == null) return;

        for(int i = 0; i < _treeCount; i++) {
            // Clearing first means an element of this report that gets no new value is left
            // cleared rather than keeping a stale reading.
            if(_buttons[i].ReportId == reportId) _buttons[i].Clear();
        }
        for(int i = 0; i < _dpadCount; i++) {
            if(_dpads[i].ReportId == reportId) _dpads[i].Clear();
        }

        for(int i = 0; i < entries.Length; i++) {
            AxisCapEntry entry = entries[i];
            RtopRWVKDicBpcofPNANUpDLIvja cap = entry.element;
            if(cap.ReportId != reportId) continue;

            if(cap.IsRange) {
                // The loop walks the data index span, matching the groups built in Setup.
                int usageCount = cap.Range.UsageMax - cap.Range.UsageMin + 1;
                int dataIndexCount = cap.Range.DataIndexMax - cap.Range.DataIndexMin + 1;
                ushort usage = cap.Range.UsageMin;
                // Unless both spans have the same length, every data index in the range shares
                // the minimum usage and only the element position changes.
                bool hasUsageRange = usageCount > 1 && usageCount == dataIndexCount;
                for(int j = 0; j < dataIndexCount; j++) {
                    if(hasUsageRange) usage = (ushort)(cap.Range.UsageMin + j);
                    UpdateValueElement(stateBuffer, i, entry, reportLength, usage, decodedData, report, j);
                }
            } else {
                // A range index of -1 makes UpdateRawStateBuffer use the capability's single data
                // index.
                UpdateValueElement(stateBuffer, i, entry, reportLength, cap.NotRange.Usage, decodedData, report, -1);
            }
        }

        for(int i = 0; i < _dpadCount; i++) {
            _currentDPadValues[i] = _dpads[i].HatAngle;
        }
    }

    /// <summary>
    /// Capabilities with ReportCount above 1 are read as a packed array through GetUsageValueArray.
    /// Otherwise the value is looked up by data index in the decoded list and stored as element 0.
    /// </summary>
    private void UpdateValueElement(AList<HidApi.HidEventRecord> stateBuffer, int capIndex, AxisCapEntry entry, int reportLength, ushort usage, nint decodedData, nint report, int rangeIndex) {
        RtopRWVKDicBpcofPNANUpDLIvja cap = entry.element;
        ushort reportCount = cap.ReportCount;

        if(reportCount > 1) {
            if(cap.BitSize <= 0) return;
            // For example, ReportCount 3 and BitSize 12 give 36 bits, which rounds up to a 5-byte
            // buffer.
            int totalBits = reportCount * cap.BitSize;
            int bufferSize = totalBits / 8 + (totalBits % 8 == 0 ? 0 : 1);
            nint buffer = Marshal.AllocHGlobal(bufferSize);
            if(UpdateValueWithHidGetUsageValue(cap, reportLength, decodedData, report, usage, reportCount, bufferSize, buffer)) {
                ProcessValueArray(capIndex, cap.UsagePage, usage, rangeIndex, reportCount, buffer, bufferSize, cap.BitSize);
            }
            // The unmanaged buffer is freed on every path through this branch, whether or not the
            // array read succeeded.
            Marshal.FreeHGlobal(buffer);
            return;
        }

        uint value;
        if(UpdateRawStateBuffer(stateBuffer, cap, rangeIndex, out value)) {
            SetModifiedValue(capIndex, cap.UsagePage, usage, value, rangeIndex, 0);
        }
    }

    /// <summary>
    /// Finds the raw value decoded for one data index in this report, returning false and 0 when
    /// the report carried no entry for it.
    /// </summary>
    private bool UpdateRawStateBuffer(AList<HidApi.HidEventRecord> bufferList, RtopRWVKDicBpcofPNANUpDLIvja value, int usageIndex, out uint bufferValue) {
        int count = bufferList._count;
        int usageIndexOffset;

        // For example, with DataIndexMin 4, DataIndexMax 6 and range index 5, the sum 9 is clamped
        // to index 6.
        if(usageIndex >= 0) usageIndexOffset = UnityEngine.Mathf.Min(value.Range.DataIndexMin + usageIndex, (int)value.Range.DataIndexMax); // in case the values are spread across a range
        else usageIndexOffset = value.NotRange.DataIndex;

        for(int i = 0; i < count; ++i) {
            // A linear search returns the first record with a matching data index.
            if(bufferList._items[i].DataIndex == usageIndexOffset) {
                bufferValue = bufferList[i].RawValue;
                return true;
            }
        }

        bufferValue = 0;
        return false;
    }

    private bool UpdateValueWithHidGetUsageValue(RtopRWVKDicBpcofPNANUpDLIvja value, int reportLength, nint decodedData, nint report, ushort usageId, int reportCount, int bufferSize, nint dataBuffer) {
        int result = HidApi.GetUsageValueArray(0, value.UsagePage, value.LinkCollection, usageId, dataBuffer, (ushort)bufferSize, decodedData, report, (uint)reportLength);

        if(result == HidpStatusSuccess) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Decodes every data item in one report into stateBuffer, which is cleared first, so it holds
    /// only the current report's items.
    /// </summary>
    private static unsafe bool ProcessReportManual(nint report, int reportLength, nint decodedData, AList<HidApi.HidEventRecord> stateBuffer, NativeBuffer reportBuffer) {
        stateBuffer.Clear();

        int numInputs = HidApi.MaxDataListLength(0, decodedData);

        // Each data list entry is sized at 8 bytes, matching how the buffer is read back as
        // HidEventRecord values.
        int bufferSize = numInputs * 8;

        // The buffer only grows; a later, smaller need reuses the larger allocation.
        if(reportBuffer.Length < bufferSize) reportBuffer.Resize(bufferSize, false);

        nint data = reportBuffer.Pointer;

        uint numInputsBuffer = (uint)numInputs;
        int result = HidApi.GetData(0, data, ref numInputsBuffer, decodedData, report, (uint)reportLength);
        // numInputsBuffer comes back as the number of entries actually written, so only those are
        // copied.
        if(result == HidpStatusSuccess && numInputsBuffer > 0) {
            HidApi.HidEventRecord* arr = (HidApi.HidEventRecord*)(void*)data;
            for(int i = 0; i < numInputsBuffer; ++i) {
                stateBuffer.Add(arr[i]);
            }
        }

        if (result == HidpStatusSuccess) return true;
        return false;
    }

    /// <summary>
    /// Routes a single value by usage type: axis usages go to SetModifiedButton, which writes an
    /// AxisElement, and hat switch usages go to SetModifiedAxis, which writes a HatSwitchItem.
    /// Other usages are dropped.
    /// </summary>
    private void SetModifiedValue(int capIndex, ushort usagePage, ushort usage, uint value, int rangeIndex, int elementIndex) {
        if(DeviceQuirks.IsAxis(usagePage, usage)) {
            SetModifiedButton(capIndex, usagePage, usage, rangeIndex, elementIndex, value);
        } else if(DeviceQuirks.IsHatSwitch(usagePage, usage)) {
            SetModifiedAxis(capIndex, usagePage, usage, rangeIndex, elementIndex, value);
        }
    }

    /// <summary>
    /// Unpacks ReportCount fields of bitSize bits each from the buffer and routes each one, with
    /// its element position, like SetModifiedValue.
    /// </summary>
    private unsafe void ProcessValueArray(int capIndex, ushort usagePage, ushort usage, int rangeIndex, ushort reportCount, nint buffer, int bufferSize, ushort bitSize) {
        if(reportCount <= 1) return;
        if(bufferSize <= 0) return;
        if(bitSize == 0) return;

        // Each element is bitSize bits packed back to back. For example, with bitSize 12 and
        // element 1, bitOffset is 12, so reading starts at bit 4 of source byte 1.
        int remainderBits = bitSize % 8;
        int byteCount = bitSize / 8;
        if(remainderBits != 0) byteCount++;
        // For example, bitSize 12 needs 2 bytes and copies 2; fields wider than 32 bits keep only
        // their low 4 bytes.
        int copyCount = Math.Min(4, byteCount);

        byte* source = (byte*)(void*)buffer;
        byte* valueBytes = stackalloc byte[byteCount];

        for(int element = 0; element < reportCount; element++) {
            for(int b = 0; b < byteCount; b++) {
                valueBytes[b] = 0;
            }

            int bitOffset = element * bitSize;
            int bitsLeft = bitSize;

            // This copies each bit of the field in order, so a field that crosses a byte
            // boundary is joined into one contiguous value.
            for(int bit = 0; bit < bitsLeft; bit++) {
                int sourceBit = bitOffset + bit;
                if((source[sourceBit / 8] & (1 << (sourceBit % 8))) != 0) {
                    valueBytes[bit / 8] = (byte)(valueBytes[bit / 8] | (byte)(1 << (bit % 8)));
                }
            }

            // The bytes are written into the uint's memory in order, so the value follows the
            // machine's byte order.
            uint value = 0u;
            for(int b = 0; b < copyCount; b++) {
                ((byte*)&value)[b] = valueBytes[b];
            }

            if(DeviceQuirks.IsAxis(usagePage, usage)) {
                SetModifiedButton(capIndex, usagePage, usage, rangeIndex, element, value);
            } else if(DeviceQuirks.IsHatSwitch(usagePage, usage)) {
                SetModifiedAxis(capIndex, usagePage, usage, rangeIndex, element, value);
            }
        }
    }

    /// <summary>
    /// Looks up the element for this capability, range and element position, and stores the raw
    /// value only if it is an AxisElement.
    /// </summary>
    private void SetModifiedButton(int capIndex, ushort usagePage, ushort usage, int rangeIndex, int elementIndex, uint newUsageValue) {
        AxisElement button = this.FindElement(this._dataIndexArray, capIndex, rangeIndex, elementIndex) as AxisElement;
        if(button == null) return;

        button.RawValue = newUsageValue;
    }

    /// <summary>
    /// Stores the raw value only if the element found is a HatSwitchItem; null or other elements
    /// are ignored.
    /// </summary>
    private void SetModifiedAxis(int capIndex, ushort usagePage, ushort usage, int rangeIndex, int elementIndex, uint newUsageValue) {
        HatSwitchItem axis = this.FindElement(this._dataIndexArray, capIndex, rangeIndex, elementIndex) as HatSwitchItem;
        if(axis == null) return;

        axis.RawValue = newUsageValue;
    }

    private void OnReportReceived(nint data, int reportLength, int reportCount, double timeStamp) {
        // The total length is the per-report length times the report count, and the per-report
        // length is passed on so that each report is decoded in turn.
        this.UpdateValue(data, reportLength * reportCount, reportCount, reportLength, timeStamp);
    }

    /// <summary>
    /// Managed parts are disposed only when disposing is true, and a second call returns at once.
    /// The flag also makes later UpdateValue calls return early.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if(_isDisposed) return;

        if(disposing) {
            if(_hashRemapManager != null) _hashRemapManager.Dispose();
            if(_reportBuffer != null) _reportBuffer.Dispose();
        }

        _isDisposed = true;

        base.Dispose(disposing);
    }

    /// <summary>
    /// Creates an axis or hat element for one data item and returns it for the node tree; axes are
    /// also registered with the collector. Other usages return null and are stored as empty slots.
    /// </summary>
    private static HidReportItem CreateElement(List<AxisElement> axisElements, List<HatSwitchItem> hatSwitches, BufferedAxisCollector propertyData, RtopRWVKDicBpcofPNANUpDLIvja value, ushort usage, bool isRange, int rangeIndex, int elementIndex) {
        // Range items use DataIndexMin plus the range position; for example, DataIndexMin 4 at
        // range index 2 gives access index 6.
        int accessIndex = (isRange) ? value.Range.DataIndexMin + rangeIndex : value.NotRange.DataIndex;

        if(DeviceQuirks.IsAxis(value.UsagePage, usage)) {
            AxisElement axisElement = new AxisElement(value.ReportId, value.UsagePage, usage, accessIndex, value.BitSize, value.IsAbsolute, value.HasNull, value.LogicalMin, value.LogicalMax, value.PhysicalMin, value.PhysicalMax, elementIndex, DeviceQuirks.IsKnownUsage(value.UsagePage, usage));
            axisElements.Add(axisElement);
            propertyData.AddAxis(axisElement);
            return axisElement;
        } else if(DeviceQuirks.IsHatSwitch(value.UsagePage, usage)) {
            HatSwitchItem hatSwitch = new HatSwitchItem(value.ReportId, value.UsagePage, usage, accessIndex, value.BitSize, value.IsAbsolute, value.HasNull, value.LogicalMin, value.LogicalMax, value.PhysicalMin, value.PhysicalMax, elementIndex);
            hatSwitches.Add(hatSwitch);
            return hatSwitch;
        }

        return null;
    }

    /// <summary>
    /// Walks from capability index to range group to element. Any index out of range, including a
    /// negative one through the unsigned comparison, returns null instead of throwing.
    /// </summary>
    private HidReportItem FindElement(ElementNode[] nodes, int valueIndex, int rangeIndex, int elementIndex) {
        if((uint)valueIndex >= (uint)nodes.Length) return null;

        ElementNode node = nodes[valueIndex];
        if(node == null) return null;

        SingleElementGroup group;
        if(node.IsRange) {
            SingleElementGroup[] groups = ((RangeElementGroup)node).Groups;
            if((uint)rangeIndex >= (uint)groups.Length) return null;
            group = groups[rangeIndex];
        } else {
            // For a non-range node, rangeIndex is not used, so the -1 passed for single
            // capabilities is harmless.
            group = (SingleElementGroup)node;
        }

        if((uint)elementIndex >= (uint)group.Elements.Length) return null;
        return group.Elements[elementIndex];
    }
}
