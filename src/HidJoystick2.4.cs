/*
 * Reads a HID game controller by turning the device's button and value capabilities into a fixed
 * element layout, then decoding raw input reports into button states, axis values and hat values.
 * Construction calls CreateLayoutFromDeviceCaps, which builds parallel per-button arrays (usage,
 * report ID, press flag) and one CapNode per kept value capability, stored at the same index as
 * its entry in _valueCaps. Each report, whether handed over by the InputPoller through
 * OnReportReceived or passed to UpdateValue directly, is tagged by the report ID in its first
 * byte. UpdateButtons and UpdateAxes then touch only the elements that carry that ID. Update must
 * select the update loop before polling, and UpdateFinished clears the per-frame button flags
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

internal class HidJoystick2 : HidJoystickBase, IDisposable, HidJoystick3, IHidJoystick {
    /// <summary>
    /// Report type passed to every HidP_ call here, so only input reports are parsed.
    /// </summary>
    private const int HidP_Input = 0;
    /// <summary>
    /// Every HidP_ status in this class is compared against this value; anything else counts as
    /// failure.
    /// </summary>
    private const int HIDP_STATUS_SUCCESS = 0x110000;

    private int _joystickId;
    private JoystickSourceType _joystickSourceType;
    private IntPtr _joystickSourceHandle;
    /// <summary>
    /// Report ID for each button, parallel to _buttonUsages; index k in both arrays names the same
    /// button in _loopSet_button.
    /// </summary>
    private byte[] _buttonReportIds;
    /// <summary>
    /// Scratch flags used within one UpdateButtons pass; by the end of the pass they are false
    /// again for every button of that report.
    /// </summary>
    private bool[] _prevButtonState;
    private HidAxisElement[] _axes;
    private HatSwitch[] _hats;
    /// <summary>
    /// One angle per hat, set to -1 by the layout step and overwritten at the end of each
    /// UpdateAxes call.
    /// </summary>
    private int[] _hatValues;
    /// <summary>
    /// Counts button usages, not capabilities: a range capability of 12 usages adds 12.
    /// </summary>
    private int _buttonCount;
    private int _axesCount;
    /// <summary>
    /// Holds the number of hat elements (_hats.Length), not buttons.
    /// </summary>
    private int _valueButtonCount;
    private ButtonLoopSet _loopSet_button;
    private ButtonCapHolder[] _buttonCaps;
    private ValueCapHolder[] _valueCaps;
    /// <summary>
    /// Index i here belongs to the capability at index i in _valueCaps, which is how capIndex finds
    /// an element.
    /// </summary>
    private CapNode[] _capNodes;
    private ushort[] _buttonUsages;
    private RawInputAxisMap _data;
    private readonly InputPoller _poller;
    /// <summary>
    /// Reused for every report and refilled by ReadReportData, so it holds only the latest report's
    /// data items.
    /// </summary>
    private readonly AList<HidpNative.ReportItem> _reportItems = new AList<HidpNative.ReportItem>();
    /// <summary>
    /// Starts at zero bytes and is grown by ReadReportData on first use.
    /// </summary>
    private NativeBuffer _reportDataBuffer = new NativeBuffer(0);
    private bool _isDisposed;

    public int JoystickId {
        get {
            return _joystickId;
        }
    }
    public JoystickSourceType SourceType {
        get {
            return _joystickSourceType;
        }
    }
    public IntPtr SourceHandle {
        get {
            return _joystickSourceHandle;
        }
    }
    public bool[] ButtonStates {
        // Effective values from the loop set chosen by the last Update call, indexed in
        // _buttonUsages order.
        get { return ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)_loopSet_button).Current.effectiveValue; }
    }
    public int[] ButtonFrameCounts {
        // Returns _hatValues: the hat angles copied at the end of each UpdateAxes call, -1 before
        // any report.
        get { return _hatValues; }
    }
    public int ButtonUsageCount {
        get { return _buttonCount; }
    }
    public int AxisCount {
        get { return _axesCount; }
    }
    public int ButtonCount {
        get { return _valueButtonCount; }
    }
    public bool HasInputs {
        // True when at least one button usage, axis or hat element was found in the device
        // capabilities.
        get { return _buttonCount > 0 || _axesCount > 0 || _valueButtonCount > 0; }
    }
    public bool IsSimulated {
        get { return false; }
    }
    public int HatCount {
        get { return 0; }
    }
    public InputSource DeviceSource {
        get { return (InputSource)5; }
    }
    public AxisCollectorBase DescriptorParser {
        get { return _data; }
    }

    public HidJoystick2(int joystickId, JoystickSourceType joystickSourceType, IntPtr joystickSourceHandle, ControllerMapping hidDevice)
        : base(hidDevice) {
        _joystickId = joystickId;
        _joystickSourceType = joystickSourceType;
        _joystickSourceHandle = joystickSourceHandle;
        // CreateElement registers each axis in this map during layout; Finish is called only once
        // all axes are added.
        _data = new RawInputAxisMap();

        // The layout reads capabilities from HidConnectionState, so it is built before the device
        // is opened for reading.
        CreateLayoutFromDeviceCaps();
        _data.Finish();

        // Open device for reading so we can get updates
        HidConnectionState.OpenDevice();
        // A failed open is only logged; the object is still built with its layout but receives no
        // reports.
        if(!HidConnectionState.isDeviceOpen) {
            Logger.LogError("Failed to open HID device for reading. This device (" + productName + ") may not function.");
        }

        // Only Hid sources get a poller; other sources receive data only when a caller invokes
        // UpdateValue.
        if(_joystickSourceType == JoystickSourceType.Hid) {
            _poller = new InputPoller(HidConnectionState.devicePath, HidConnectionState.capabilities.inputReportByteLength, productName,
                new InputPoller.ReportHandler(OnReportReceived));
        }
    }

    /// <summary>
    /// Used by Create: builds the layout but opens no device and creates no poller, so _poller
    /// stays null and Update never polls.
    /// </summary>
    private HidJoystick2(int joystickId, JoystickSourceType joystickSourceType, ControllerMapping hidDevice) : base(hidDevice) {
        _joystickId = joystickId;
        _joystickSourceType = joystickSourceType;
        _data = new RawInputAxisMap();
        CreateLayoutFromDeviceCaps();
        _data.Finish();
    }

    /// <summary>
    /// Decodes each of the reportCount input reports in turn. reportId is taken from the first byte
    /// of each, and only elements whose ReportID matches it are updated. Any failure inside is
    /// swallowed, so a bad report leaves the state as it was.
    /// </summary>
    public void UpdateValue(IntPtr buffer, int bufferSize, int reportCount, int reportLength, float time) {
        // A disposed joystick ignores reports; an empty buffer has nothing to decode.
        if(_isDisposed) return;
        if(bufferSize <= 0) return;

        bool openedDevice = false;
        IntPtr hPreparsedData = IntPtr.Zero;
        try {
            try {
                // Only non-Hid sources may open the device here; a Hid source relies on the open
                // done in the constructor and bails out if it is closed.
                bool canOpenDevice = !(_joystickSourceType == JoystickSourceType.Hid);
                if(!HidConnectionState.isDeviceOpen) {
                    if(!canOpenDevice) return;
                    HidConnectionState.OpenDevice();
                    if(!HidConnectionState.isDeviceOpen) return; // Failed to open
                    // Marks that this call opened the device, so the finally block closes only
                    // what it opened and leaves an already open device alone.
                    openedDevice = true;
                }

                // Preparsed data is fetched on every call and released in the finally block, even
                // when decoding throws.
                if(!HidpNative.HidD_GetPreparsedData(HidConnectionState.fileHandle, ref hPreparsedData)) return;

                // Math.Max makes a reportCount of 0 still decode one report at the start of the
                // buffer.
                for(int r = 0; r < Math.Max(1, reportCount); r++) {
                    // Reports sit back to back: with reportLength 64, report r = 2 starts 128
                    // bytes into the buffer.
                    IntPtr pReport = new IntPtr(buffer.ToInt64() + (long)r * reportLength);
                    byte reportId = reportLength > 0 ? Marshal.ReadByte(pReport, 0) : (byte)0;

                    // Must run before UpdateAxes, which reads single values from the _reportItems
                    // list this fills.
                    ReadReportData(pReport, reportLength, hPreparsedData, _reportItems, _reportDataBuffer);

                    // Update buttons
                    UpdateButtons(pReport, reportLength, hPreparsedData, reportId, time);

                    // Update axes
                    UpdateAxes(_reportItems, pReport, reportLength, hPreparsedData, reportId, time);
                }
            } catch { // Failed. Don't care yet.
            }
        } finally {
            // Each cleanup step has its own try, so a failure freeing the preparsed data does not
            // stop the device from being closed.
            try {
                if(hPreparsedData != IntPtr.Zero) {
                    HidpNative.HidD_FreePreparsedData(hPreparsedData);
                }
            } catch { }

            try {
                // Close the device
                if(openedDevice) {
                    HidConnectionState.CloseDevice();
                }
            } catch { }
        }
    }

    public override void Update(UpdateLoopType updateLoop) {
        // The base update runs first, then the button set switches to this loop, so any report
        // handled after this point writes into the loop just selected.
        base.Update(updateLoop);
        ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)_loopSet_button).SetUpdateLoop(updateLoop);

        if(_joystickSourceType == JoystickSourceType.Hid && _poller != null) {
            _poller.Poll();
        }
    }

    public override void UpdateFinished() {
        ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)_loopSet_button).Current.ClearWasTrueThisFrame();
    }

    public override void Acquire() {
    }

    public override void Unacquire() {
    }

    public override bool IsAttached() {
        // Attachment is taken from the connection state, not from whether reports arrive.
        return HidConnectionState.isConnected;
    }

    public void SetJoystickId(int id) {
        _joystickId = id;
    }

    public void SetJoystickSourceHandle(IntPtr sourceHandle) {
        _joystickSourceHandle = sourceHandle;
    }

    #region Functions

    /// <summary>
    /// Builds the button arrays, button loop set, value elements and CapNode tree once. When
    /// buttonCaps is null the button arrays and loop set stay null, which is harmless because
    /// UpdateButtons returns at _buttonCount 0.
    /// </summary>
    void CreateLayoutFromDeviceCaps() {
        _buttonCount = 0;

        InputCapability[] buttonCaps = HidConnectionState.buttonCaps;
        var buttonUsages = new List<ushort>();
        var buttonReportIds = new List<byte>();
        var buttons = new List<ButtonCapHolder>();

        // Process buttons

        if(buttonCaps != null) {
            for(int i = 0; i < buttonCaps.Length; i++) {
                var buttonCap = buttonCaps[i];

                // Capabilities outside a button page are dropped before any holder is added, so
                // _buttonCaps holds only kept ones.
                if(!HidUsageMapper.IsButtonPage(buttonCap.UsagePage)) continue;

                if(buttonCap.IsRange) {
                    ushort usageMin = buttonCap.Range.UsageMin;
                    ushort usageMax = buttonCap.Range.UsageMax;
                    // Example: UsageMin 1 and UsageMax 12 give 12 buttons with usages 1 to 12, all
                    // tagged with this capability's ReportID.
                    int numUsages = usageMax - usageMin + 1;
                    for(int j = 0; j < numUsages; j++) {
                        _buttonCount++;
                        buttonUsages.Add((ushort)(usageMin + j));
                        buttonReportIds.Add(buttonCap.ReportID);
                    }
                } else {
                    // A single usage on a button page is still dropped when HidUsageMapper does
                    // not accept it as a button usage.
                    if(!HidUsageMapper.IsButtonUsage(buttonCap.UsagePage, buttonCap.NotRange.Usage)) continue;
                    _buttonCount++;
                    buttonUsages.Add(buttonCap.NotRange.Usage);
                    buttonReportIds.Add(buttonCap.ReportID);
                }

                // One holder per kept capability, whether it covers one usage or a range;
                // UpdateButtons walks these, not the per-usage lists.
                buttons.Add(new ButtonCapHolder(buttonCap));
            }

            _buttonReportIds = buttonReportIds.ToArray();
            _prevButtonState = new bool[_buttonCount];
            _buttonUsages = buttonUsages.ToArray();
            // The loop set has one slot per button usage, in the same order as _buttonUsages.
            _loopSet_button = new ButtonLoopSet(ReInput.UserData.ConfigVars.updateLoop, _buttonCount);
            _buttonCaps = buttons.ToArray();
        }

        // Process values

        ValueCapability[] valueCaps = HidConnectionState.valueCaps;
        if(valueCaps != null) {
            var valueCapHolders = new List<ValueCapHolder>();
            var axes = new List<HidAxisElement>();
            var hats = new List<HatSwitch>();
            var capNodes = new List<CapNode>();

            for(int i = 0; i < valueCaps.Length; i++) {
                var valueCap = valueCaps[i];

                // Skipped capabilities get neither a CapNode nor a ValueCapHolder, keeping
                // capNodes and valueCapHolders index-aligned.
                if(!HidUsageMapper.IsValuePage(valueCap.UsagePage)) continue;

                if(valueCap.IsRange) {
                    int numDataIndices = valueCap.Range.DataIndexMax - valueCap.Range.DataIndexMin + 1;
                    int numUsages = valueCap.Range.UsageMax - valueCap.Range.UsageMin + 1;
                    // Example: data indices 4 to 6 and usages 48 to 50 give 3 and 3, so each data
                    // index gets its own usage. If UsageMin equals UsageMax, every data index
                    // shares UsageMin.
                    bool usagePerDataIndex = numUsages > 1 && numUsages == numDataIndices;

                    var rangeNode = new CapRangeNode(numDataIndices);
                    capNodes.Add(rangeNode);

                    for(int j = 0; j < numDataIndices; j++) {
                        ushort usage = usagePerDataIndex ? (ushort)(valueCap.Range.UsageMin + j) : valueCap.Range.UsageMin;
                        int reportCount = valueCap.ReportCount;
                        // Each data index gets an item list with one slot per report count entry.
                        rangeNode.Children[j] = new CapItemList(reportCount);
                        if(reportCount > 1) {
                            for(int k = 0; k < reportCount; k++) {
                                rangeNode.Children[j].Items[k] = CreateElement(axes, hats, _data, valueCap, usage, true, j, k);
                            }
                        } else {
                            // With a ReportCount of 0, the element is still created and registered
                            // in the axis or hat lists, but the item list has no slot for it, so
                            // FindElement cannot reach it.
                            HidElement element = CreateElement(axes, hats, _data, valueCap, usage, true, j, 0);
                            if(reportCount > 0) {
                                rangeNode.Children[j].Items[0] = element;
                            }
                        }
                    }
                } else {
                    // A non-range capability becomes a plain item list at the top level, with
                    // rangeIndex 0 passed to CreateElement.
                    ushort usage = valueCap.NotRange.Usage;
                    int reportCount = valueCap.ReportCount;
                    var itemList = new CapItemList(reportCount);
                    capNodes.Add(itemList);
                    if(reportCount > 1) {
                        for(int k = 0; k < reportCount; k++) {
                            itemList.Items[k] = CreateElement(axes, hats, _data, valueCap, usage, false, 0, k);
                        }
                    } else {
                        HidElement element = CreateElement(axes, hats, _data, valueCap, usage, false, 0, 0);
                        if(reportCount > 0) {
                            itemList.Items[0] = element;
                        }
                    }
                }

                // Added for every kept capability right after its node, which gives the matching
                // index in _valueCaps.
                valueCapHolders.Add(new ValueCapHolder(valueCap));
            }

            // Convert temp lists to final arrays

            _capNodes = capNodes.ToArray();
            _axes = axes.ToArray();
            _axesCount = _axes.Length;
            _hats = hats.ToArray();
            // Hat elements are counted here, so ButtonCount reports the hat count.
            _valueButtonCount = _hats.Length;
            _hatValues = new int[_hats.Length];
            for(int i = 0; i < _hatValues.Length; i++) {
                // -1 marks a hat angle that no report has set yet.
                _hatValues[i] = -1;
            }
            _valueCaps = valueCapHolders.ToArray();
        }

        // Guarantees FindElement a non-null array when the device reports no value capabilities.
        if(_capNodes == null) {
            _capNodes = new CapNode[0];
        }
    }

    /// <summary>
    /// Marks every usage HidP_GetUsages reports as pressed for caps of this report, then releases
    /// every button of the same report that was not marked. Buttons of other reports keep their
    /// state.
    /// </summary>
    unsafe void UpdateButtons(IntPtr pReport, int reportLength, IntPtr hPreparsedData, byte reportId, float time) {
        if(_buttonCount == 0) return;

        var buttonCaps = _buttonCaps;
        if(buttonCaps == null) return;

        int maxUsages = _buttonCount;
        // The list size equals the total number of button usages, the most HidP_GetUsages can
        // report for these capabilities.
        ushort* usageList = stackalloc ushort[maxUsages];

        for(int i = 0; i < buttonCaps.Length; i++) {
            InputCapability buttonCap = buttonCaps[i].Capability;

            // Only capabilities of the report being decoded are read; the others would not match
            // this report.
            if(buttonCap.ReportID != reportId) continue;

            bool isRange = buttonCap.IsRange;
            ushort usageMin;
            ushort usageMax;
            if(isRange) {
                usageMin = buttonCap.Range.UsageMin;
                usageMax = buttonCap.Range.UsageMax;
            } else {
                usageMin = buttonCap.NotRange.Usage;
                usageMax = usageMin;
            }

            // In-out count: the list capacity goes in, and on success it holds the number of
            // usages written.
            uint usageCount = (uint)maxUsages;
            int status = HidpNative.HidP_GetUsages(HidP_Input, buttonCap.UsagePage, buttonCap.LinkCollection, (IntPtr)usageList, ref usageCount,
                hPreparsedData, pReport, (uint)reportLength);
            if(status != HIDP_STATUS_SUCCESS) continue;

            for(int j = 0; j < usageCount; j++) {
                ushort usage = usageList[j];

                // HidP_GetUsages returns usages for the whole page and link collection, so those
                // outside this capability are skipped.
                if(isRange) {
                    if(usage < usageMin || usage > usageMax) continue;
                } else {
                    if(usage != buttonCap.NotRange.Usage) continue;
                }

                // Linear search on usage plus report ID; if two entries share both, the first one
                // always wins.
                int buttonIndex = -1;
                for(int k = 0; k < _buttonUsages.Length; k++) {
                    if(_buttonUsages[k] == usage && _buttonReportIds[k] == reportId) {
                        buttonIndex = k;
                        break;
                    }
                }
                if(buttonIndex < 0) continue;

                // Pressed
                _loopSet_button.SetValue(buttonIndex, true, time);
                // Marks the button so the release loop below leaves it pressed.
                _prevButtonState[buttonIndex] = true;
            }
        }

        // Unpress buttons of this report that were not pressed
        for(int i = 0; i < _buttonCount; i++) {
            // Example: report 1 owns buttons 0 to 3 and only button 1 was marked. Buttons 0, 2 and
            // 3 are set false, and button 1 stays pressed with its flag reset for the next report.
            if(_buttonReportIds[i] != reportId) continue;

            if(_prevButtonState[i]) {
                _prevButtonState[i] = false;
                continue;
            }

            _loopSet_button.SetValue(i, false, time);
        }
    }

    /// <summary>
    /// Clears the axes and hats of this report, fills them from each matching value capability,
    /// then copies every hat angle into _hatValues.
    /// </summary>
    void UpdateAxes(AList<HidpNative.ReportItem> reportItems, IntPtr pReport, int reportLength, IntPtr hPreparsedData, byte reportId, float time) {
        if(_axesCount == 0 && _valueButtonCount == 0) return;

        var valueCaps = _valueCaps;
        if(valueCaps == null) return;

        // Clearing first means an element whose value is missing from this report keeps its
        // cleared state rather than an old value.
        for(int i = 0; i < _axesCount; i++) {
            if(_axes[i].ReportId == reportId) {
                _axes[i].Clear();
            }
        }

        for(int i = 0; i < _valueButtonCount; i++) {
            if(_hats[i].ReportId == reportId) {
                _hats[i].Clear();
            }
        }

        for(int i = 0; i < valueCaps.Length; i++) {
            ValueCapHolder holder = valueCaps[i];
            ValueCapability valueCap = holder.Capability;

            if(valueCap.ReportID != reportId) continue;

            if(valueCap.IsRange) {
                // This walks the data indices, as CreateLayoutFromDeviceCaps does. The j passed on
                // becomes rangeIndex, which indexes the node's children.
                uint numDataIndices = (uint)valueCap.Range.DataIndexMax - (uint)valueCap.Range.DataIndexMin + 1u;
                ushort usage = valueCap.Range.UsageMin;
                // The same rule as in CreateLayoutFromDeviceCaps: UsageMax above UsageMin, with
                // one usage per data index, makes each index use its own usage.
                bool usagePerIndex = valueCap.Range.UsageMax > usage && (uint)valueCap.Range.UsageMax - usage + 1u == numDataIndices;
                for(int j = 0; j < numDataIndices; j++) {
                    if(usagePerIndex) {
                        usage = (ushort)(valueCap.Range.UsageMin + j);
                    }
                    UpdateValueCap(reportItems, i, holder, reportLength, usage, hPreparsedData, pReport, j);
                }
            } else {
                // -1 as rangeIndex marks a non-range capability, so TryGetDataValue uses
                // NotRange.DataIndex.
                UpdateValueCap(reportItems, i, holder, reportLength, valueCap.NotRange.Usage, hPreparsedData, pReport, -1);
            }
        }

        for(int i = 0; i < _valueButtonCount; i++) {
            // Copies every hat, including those of other reports, which still hold their last
            // angle.
            _hatValues[i] = _hats[i].HatAngle;
        }
    }

    /// <summary>
    /// Routes a capability's value to its elements: multi-count capabilities go through a packed
    /// value array, single ones through the data list from ReadReportData. itemIndex is 0 for
    /// single values.
    /// </summary>
    private void UpdateValueCap(AList<HidpNative.ReportItem> reportItems, int capIndex, ValueCapHolder holder, int reportLength, ushort usage,
        IntPtr hPreparsedData, IntPtr pReport, int rangeIndex) {
        ValueCapability valueCap = holder.Capability;
        ushort reportCount = valueCap.ReportCount;

        if(reportCount > 1) {
            // A zero bit size would give a zero-byte buffer, so nothing is read.
            if(valueCap.BitSize <= 0) return;

            // Rounds the packed size up to whole bytes: 3 values of 10 bits are 30 bits, so 3
            // bytes plus 1 gives 4.
            int dataByteSize = reportCount * valueCap.BitSize / 8 + (reportCount * valueCap.BitSize % 8 == 0 ? 0 : 1);
            // Allocated per call and freed right after use; the value array is only read when the
            // HidP call succeeds.
            IntPtr buffer = Marshal.AllocHGlobal(dataByteSize);
            if(TryGetUsageValueArray(valueCap, reportLength, hPreparsedData, pReport, usage, reportCount, dataByteSize, buffer)) {
                SetArrayValues(capIndex, valueCap.UsagePage, usage, rangeIndex, reportCount, buffer, dataByteSize, valueCap.BitSize);
            }
            Marshal.FreeHGlobal(buffer);
            return;
        }

        uint value;
        // If no data item matches, the element keeps the state UpdateAxes cleared it to.
        if(TryGetDataValue(reportItems, valueCap, rangeIndex, out value)) {
            SetElementValue(capIndex, valueCap.UsagePage, usage, value, rangeIndex, 0);
        }
    }

    /// <summary>
    /// Looks up the raw value for one data index in the items of the current report.
    /// </summary>
    private bool TryGetDataValue(AList<HidpNative.ReportItem> reportItems, ValueCapability valueCap, int rangeIndex, out uint value) {
        int count = reportItems._count;
        int dataIndex;
        if(rangeIndex >= 0) {
            // Example: DataIndexMin 4 and rangeIndex 2 give data index 6; the Min keeps the result
            // at or below DataIndexMax.
            dataIndex = UnityEngine.Mathf.Min(valueCap.Range.DataIndexMin + rangeIndex, (int)valueCap.Range.DataIndexMax);
        } else {
            dataIndex = valueCap.NotRange.DataIndex;
        }

        // Linear search; the first item with the matching data index is used.
        for(int i = 0; i < count; i++) {
            if(reportItems._items[i].DataIndex == dataIndex) {
                value = reportItems[i].RawValue;
                return true;
            }
        }

        value = 0u;
        return false;
    }

    private bool TryGetUsageValue(ValueCapability valueCap, int reportLength, IntPtr hPreparsedData, IntPtr pReport, ushort usage, out uint value) {
        // Returns true only when HidP_GetUsageValue reports success.
        int result = HidpNative.HidP_GetUsageValue(HidP_Input, valueCap.UsagePage, valueCap.LinkCollection, usage, out value, hPreparsedData, pReport, (uint)reportLength);
        if(result == HIDP_STATUS_SUCCESS) {
            return true;
        }
        return false;
    }

    private bool TryGetScaledUsageValue(ValueCapability valueCap, int reportLength, IntPtr hPreparsedData, IntPtr pReport, ushort usage, out int value) {
        // Returns true only when HidP_GetScaledUsageValue reports success.
        int result = HidpNative.HidP_GetScaledUsageValue(HidP_Input, valueCap.UsagePage, valueCap.LinkCollection, usage, out value, hPreparsedData, pReport, (uint)reportLength);
        if(result == HIDP_STATUS_SUCCESS) {
            return true;
        }
        return false;
    }

    private bool TryGetUsageValueArray(ValueCapability valueCap, int reportLength, IntPtr hPreparsedData, IntPtr pReport, ushort usage, int reportCount, int dataByteSize, IntPtr buffer) {
        // The packed values for all report count entries are written into buffer, whose size is
        // passed as dataByteSize.
        int result = HidpNative.HidP_GetUsageValueArray(HidP_Input, valueCap.UsagePage, valueCap.LinkCollection, usage,
            buffer, (ushort)dataByteSize, hPreparsedData, pReport, (uint)reportLength);
        if(result == HIDP_STATUS_SUCCESS) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Fills reportItems with the data items HidP_GetData decodes from one report, growing
    /// reportDataBuffer when needed. On a failed call the list is left empty.
    /// </summary>
    private static unsafe bool ReadReportData(
        IntPtr pReport,
        int reportLength,
        IntPtr hPreparsedData,
        AList<HidpNative.ReportItem> reportItems,
        NativeBuffer reportDataBuffer
        ) {
        // Cleared first, so items from the previous report never remain after a failed or empty
        // read.
        reportItems.Clear();

        int maxDataLength = HidpNative.HidP_MaxDataListLength(HidP_Input, hPreparsedData);
        // Reserves 8 bytes for each of the most data items the parser can return for input
        // reports.
        int requiredSize = maxDataLength * 8;
        // The buffer is only ever grown, so later reports of the same device reuse it without
        // allocating.
        if(reportDataBuffer.Length < requiredSize) {
            // Resize the temp buffer. Note: This WILL allocate
            reportDataBuffer.Resize(requiredSize, false);
        }

        IntPtr bufferPtr = reportDataBuffer.Pointer;
        // In-out count: capacity in items goes in, and the number of items written comes back.
        uint dataLength = (uint)maxDataLength;
        int status = HidpNative.HidP_GetData(HidP_Input, bufferPtr, ref dataLength, hPreparsedData, pReport, (uint)reportLength);

        if(status == HIDP_STATUS_SUCCESS && dataLength > 0u) {
            HidpNative.ReportItem* dataList = (HidpNative.ReportItem*)bufferPtr.ToPointer();
            for(int i = 0; i < dataLength; i++) {
                reportItems.Add(dataList[i]);
            }
        }

        if(status == HIDP_STATUS_SUCCESS) {
            return true;
        }
        return false;
    }

    private void SetElementValue(int capIndex, ushort usagePage, ushort usage, uint value, int rangeIndex, int itemIndex) {
        // The axis check runs first, so a usage accepted as both axis and hat is treated as an
        // axis.
        if(HidUsageMapper.IsAxis(usagePage, usage)) {
            SetAxisValue(capIndex, usagePage, usage, rangeIndex, itemIndex, value);
            return;
        }
        if(HidUsageMapper.IsHat(usagePage, usage)) {
            SetHatValue(capIndex, usagePage, usage, rangeIndex, itemIndex, value);
        }
    }

    /// <summary>
    /// Unpacks reportCount values of bitSize bits each from the packed buffer, least significant
    /// bit first, and hands each to its axis or hat by item index.
    /// </summary>
    private unsafe void SetArrayValues(int capIndex, ushort usagePage, ushort usage, int rangeIndex, ushort reportCount, IntPtr buffer, int dataByteSize, ushort bitSize) {
        if(reportCount <= 1 || dataByteSize <= 0) return;
        if(bitSize == 0) return;

        int remainderBits = bitSize % 8;
        int bytesPerValue = bitSize / 8;
        if(remainderBits != 0) {
            bytesPerValue++;
        }
        // Values wider than 32 bits keep only their first 4 bytes.
        int copyByteCount = Math.Min(4, bytesPerValue);

        byte* source = (byte*)buffer.ToPointer();
        // Scratch bytes for one value, zeroed before each value is assembled.
        byte* valueBytes = stackalloc byte[bytesPerValue];

        for(ushort i = 0; i < reportCount; i++) {
            for(int j = 0; j < bytesPerValue; j++) {
                valueBytes[j] = 0;
            }

            // Example: bitSize 10 and i = 1 give bitOffset 10, byteOffset 1 and bitShift 2, so the
            // value is taken from bit 2 of byte 1 onward.
            int bitOffset = i * bitSize;
            int byteOffset = bitOffset / 8;
            int bitShift = bitOffset - byteOffset * 8;
            int bitsLeft = bitSize;

            for(int b = 0; b < bitsLeft; b++) {
                // Each pass copies one bit, counting from bitShift in the first source byte and
                // carrying on into the following bytes.
                int srcBit = bitShift + b;
                // Bit b of the value comes from source bit bitShift + b past byteOffset, where
                // srcBit >> 3 picks the byte and srcBit & 7 the bit within it.
                if((source[byteOffset + (srcBit >> 3)] & (1 << (srcBit & 7))) != 0) {
                    valueBytes[b >> 3] = (byte)(valueBytes[b >> 3] | (1 << (b & 7)));
                }
            }

            uint value = 0u;
            // Byte j lands in memory byte j of value, which on a little-endian machine is its j-th
            // least significant byte.
            for(int j = 0; j < copyByteCount; j++) {
                ((byte*)&value)[j] = valueBytes[j];
            }

            if(HidUsageMapper.IsAxis(usagePage, usage)) {
                SetAxisValue(capIndex, usagePage, usage, rangeIndex, i, value);
            } else if(HidUsageMapper.IsHat(usagePage, usage)) {
                SetHatValue(capIndex, usagePage, usage, rangeIndex, i, value);
            }
        }
    }

    private void SetAxisValue(int capIndex, ushort usagePage, ushort usage, int rangeIndex, int itemIndex, uint value) {
        // FindElement returns null for any index outside the layout, and the as cast returns null
        // for a different element type; both leave all state untouched.
        HidAxisElement axis = FindElement(_capNodes, capIndex, rangeIndex, itemIndex) as HidAxisElement;
        if(axis == null) return;
        axis.RawValue = value;
    }

    private void SetHatValue(int capIndex, ushort usagePage, ushort usage, int rangeIndex, int itemIndex, uint value) {
        // As with axes, a missing or non-hat element is silently skipped.
        HatSwitch hat = FindElement(_capNodes, capIndex, rangeIndex, itemIndex) as HatSwitch;
        if(hat == null) return;
        hat.RawValue = value;
    }

    private void OnReportReceived(IntPtr buffer, int reportLength, int reportCount, float time) {
        // The total buffer size is the report length times the report count. UpdateValue's pReport
        // steps through the buffer one report at a time.
        UpdateValue(buffer, reportLength * reportCount, reportCount, reportLength, time);
    }

    #endregion

    protected override void Dispose(bool disposing) {
        // A second call does nothing, so the poller and buffer are disposed at most once.
        if(_isDisposed) return;

        // Managed resources are released only on an explicit dispose; _isDisposed and the base
        // class are handled in both cases.
        if(disposing) {
            if(_poller != null) {
                _poller.Dispose();
            }

            if(_reportDataBuffer != null) {
                _reportDataBuffer.Dispose();
            }
        }

        _isDisposed = true;
        base.Dispose(disposing);
    }

    public static HidJoystick2 Create(int joystickId, JoystickSourceType joystickSourceType, ControllerMapping hidDevice) {
        // Builds a joystick without opening the device or starting a poller; the source handle
        // stays IntPtr.Zero until SetJoystickSourceHandle is called.
        return new HidJoystick2(joystickId, joystickSourceType, hidDevice);
    }

    private static HidElement CreateElement(List<HidAxisElement> axes, List<HatSwitch> hats, RawInputAxisMap addToData, ValueCapability valueCap, ushort usage, bool isRange, int rangeIndex, int itemIndex) {
        // Matches TryGetDataValue: a range element at rangeIndex 2 with DataIndexMin 4 is bound to
        // data index 6.
        int dataIndex = isRange ? valueCap.Range.DataIndexMin + rangeIndex : valueCap.NotRange.DataIndex;

        if(HidUsageMapper.IsAxis(valueCap.UsagePage, usage)) {
            var axis = new HidAxisElement(valueCap.ReportID, valueCap.UsagePage, usage, dataIndex, valueCap.BitSize, valueCap.LogicalMin, valueCap.LogicalMax,
                valueCap.PhysicalMin, valueCap.PhysicalMax, valueCap.Units, valueCap.UnitsExp, itemIndex, HidUsageMapper.IsButtonUsage(valueCap.UsagePage, usage));
            axes.Add(axis);
            // Only axes are registered in the axis map; hats are kept in their own list.
            addToData.AddAxis(axis);
            return axis;
        }

        if(HidUsageMapper.IsHat(valueCap.UsagePage, usage)) {
            var hat = new HatSwitch(valueCap.ReportID, valueCap.UsagePage, usage, dataIndex, valueCap.BitSize, valueCap.LogicalMin, valueCap.LogicalMax,
                valueCap.PhysicalMin, valueCap.PhysicalMax, valueCap.Units, valueCap.UnitsExp, itemIndex);
            hats.Add(hat);
            return hat;
        }

        // Usages that are neither axis nor hat get no element, leaving a null slot that
        // FindElement returns as null.
        return null;
    }

    private HidElement FindElement(CapNode[] capNodes, int capIndex, int rangeIndex, int itemIndex) {
        // The uint casts fold negative indexes into the out-of-range check, so a capIndex of -1
        // returns null.
        if((uint)capIndex >= (uint)capNodes.Length) return null;

        CapNode node = capNodes[capIndex];
        if(node == null) return null;

        CapItemList itemList;
        // Range nodes need a valid rangeIndex; a -1 from a non-range call on a range node returns
        // null.
        if(node.IsRange) {
            CapItemList[] children = ((CapRangeNode)node).Children;
            if((uint)rangeIndex >= (uint)children.Length) return null;
            itemList = children[rangeIndex];
        } else {
            itemList = (CapItemList)node;
        }

        // Single-value elements sit at itemIndex 0; array elements use their position in the
        // report count.
        if((uint)itemIndex >= (uint)itemList.Items.Length) return null;
        return itemList.Items[itemIndex];
    }

    private string BytesToHexString(byte[] bytes) {
        // Example: bytes 1 and 255 give "0x1, 0xff"; a null array gives an empty string.
        if(bytes == null) return string.Empty;

        string result = "";
        for(int i = 0; i < bytes.Length; i++) {
            result = result + "0x" + bytes[i].ToString("x");
            if(i < bytes.Length - 1) {
                result += ", ";
            }
        }
        return result;
    }

    private static string GetHidPStatusString(uint status) {
        switch(status) {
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
        // Codes not listed above are returned as their hexadecimal value.
        return "Unknown: 0x" + status.ToString("x");
    }

    /// <summary>
    /// Keeps a kept button capability so UpdateButtons can read it per report.
    /// </summary>
    private class ButtonCapHolder {
        public readonly InputCapability Capability;
        public ButtonCapHolder(InputCapability cap) {
            Capability = cap;
        }
    }

    /// <summary>
    /// Keeps a kept value capability; its index in _valueCaps is the capIndex used to find its
    /// CapNode.
    /// </summary>
    private class ValueCapHolder {
        public readonly ValueCapability Capability;
        public ValueCapHolder(ValueCapability cap) {
            Capability = cap;
        }
    }

    /// <summary>
    /// Tree of elements for one value capability: a range node holds one item list per data index,
    /// and an item list holds one element per report count entry.
    /// </summary>
    private abstract class CapNode {
        public readonly bool IsRange;
        protected CapNode(bool isRange) {
            IsRange = isRange;
        }
    }

    private class CapItemList : CapNode {
        public readonly HidElement[] Items;
        public CapItemList(int count) : base(false) {
            // A negative count is clamped to 0, giving an empty list instead of an exception.
            if(count < 0) {
                count = 0;
            }
            Items = new HidElement[count];
        }
    }

    private class CapRangeNode : CapNode {
        public readonly CapItemList[] Children;
        public CapRangeNode(int count) : base(true) {
            // A negative count is clamped to 0, giving a node with no children, so every
            // FindElement through it returns null.
            if(count < 0) {
                count = 0;
            }
            Children = new CapItemList[count];
        }
    }
}
