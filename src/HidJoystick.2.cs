/*
 * Turns the raw input reports of one HID device into button, axis and hat states. At construction,
 * InitializeControls reads the device's button and value capabilities. It builds flat per-button
 * arrays and a tree of report nodes, one node per accepted value capability, which leads down to
 * axis and hat items; axis items are also registered with a SlotAxisCollector. Each report reaches
 * UpdateValue, either through the HidReportReader that Update processes for HID sources or
 * straight from the caller for other sources. UpdateValue parses the report with the device's
 * preparsed data, then UpdateButtons and UpdateValues write the new states. Dispose releases the
 * reader and native buffer, and reports that arrive afterwards are ignored.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

internal class HidJoystick : HidDeviceBase, IDisposable, IInputDevice, IJoystickDevice {
    private int joystickId;
    private HidJoystickSourceType joystickSourceType;
    private IntPtr joystickSourceHandle;
    /// <summary>
    /// One entry per button index, parallel to buttonUsages and buttonPressed: the report ID whose
    /// reports carry that button.
    /// </summary>
    private byte[] buttonReportIds;
    /// <summary>
    /// Scratch flags marking the buttons found pressed while one report is read; UpdateButtons
    /// resets each one it sets before returning.
    /// </summary>
    private bool[] buttonPressed;
    private HidValueItem[] axisItems;
    private HidHatItem[] hatItems;
    /// <summary>
    /// Sized by hat count, not button count: each entry starts at -1, and after every report it
    /// holds that hat item's Value.
    /// </summary>
    private int[] buttonIndexes;
    private int buttonCount;
    private int axisCount;
    private int hatCount;
    /// <summary>
    /// Button states kept per update loop; ButtonValues returns the effective values of the loop
    /// selected by the last Update call.
    /// </summary>
    private ButtonLoopSet buttonValues;
    private ButtonCapItem[] buttonCaps;
    private ValueCapItem[] valueCaps;
    /// <summary>
    /// Indexed like valueCaps, because InitializeControls appends to both once per accepted value
    /// capability; UpdateValues passes a valueCaps index straight to FindItem as the node index.
    /// </summary>
    private ReportNode[] reportNodes;
    private ushort[] buttonUsages;
    private SlotAxisCollector axisCollector;
    private readonly HidReportReader reportReader;
    /// <summary>
    /// Refilled for every report by GetReportData with the report's data-index and value pairs;
    /// TryGetDataValue searches it.
    /// </summary>
    private readonly AList<HidNative.HidpData> dataList;
    /// <summary>
    /// Native scratch memory for HidNative.GetData; GetReportData grows it when it is too small and
    /// never shrinks it.
    /// </summary>
    private NativeBuffer dataBuffer;
    private bool disposed;

    public int JoystickId {
        get {
            return joystickId;
        }
    }

    public HidJoystickSourceType JoystickSourceType {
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
            return buttonValues.Current.effectiveValue;
        }
    }

    public int[] ButtonIndexes {
        get {
            return buttonIndexes;
        }
    }

    public int ButtonCount {
        get {
            return buttonCount;
        }
    }

    public int AxisCount {
        get {
            return axisCount;
        }
    }

    public int HatCount {
        get {
            return hatCount;
        }
    }

    public bool HasInputs {
        get {
            // True when the capability scan found at least one button, axis or hat.
            return buttonCount > 0 || axisCount > 0 || hatCount > 0;
        }
    }

    public bool SupportsVibration {
        get {
            return false;
        }
    }

    public int ButtonOffset {
        get {
            return 0;
        }
    }

    public InputSource HidSourceKind {
        get {
            return (InputSource)5;
        }
    }

    public AxisCollectorBase Descriptor {
        get {
            return axisCollector;
        }
    }

    /// <summary>
    /// The order matters: InitializeControls must register every axis before axisCollector.Finish.
    /// A failed open is only logged, so the object is still built; a HID source then ignores
    /// reports until the device is open.
    /// </summary>
    public HidJoystick(int joystickId, HidJoystickSourceType joystickSourceType, IntPtr joystickSourceHandle, HidDevice hidDevice) : base(hidDevice) {
        dataList = new AList<HidNative.HidpData>();
        dataBuffer = new NativeBuffer(0);
        this.joystickId = joystickId;
        this.joystickSourceType = joystickSourceType;
        this.joystickSourceHandle = joystickSourceHandle;
        axisCollector = new SlotAxisCollector();
        InitializeControls();
        axisCollector.Finish();
        Device2.OpenDevice();
        if (!Device2.IsOpen) Logger.LogError("Failed to open HID device for reading. This device (" + ProductName + ") may not function.");
        // The reader is given the device's input report length as the size of one report and calls
        // OnReportReceived for what it receives.
        if (this.joystickSourceType == HidJoystickSourceType.Hid) reportReader = new HidReportReader(Device2.FileHandle, Device2.Capabilities.InputReportByteLength, ProductName, new HidReportReader.ReportHandler(OnReportReceived));
    }

    /// <summary>
    /// Used by Create. It neither opens the device nor builds a reader, so Update has nothing to
    /// process and UpdateValue opens the device per call for non-HID sources.
    /// </summary>
    private HidJoystick(int joystickId, HidJoystickSourceType joystickSourceType, HidDevice hidDevice) : base(hidDevice) {
        dataList = new AList<HidNative.HidpData>();
        dataBuffer = new NativeBuffer(0);
        this.joystickId = joystickId;
        this.joystickSourceType = joystickSourceType;
        axisCollector = new SlotAxisCollector();
        InitializeControls();
        axisCollector.Finish();
    }

    /// <summary>
    /// Feeds the raw input reports into the button, axis and hat states. It is called from the
    /// background reader for HID sources, or directly by the caller for other sources. The call
    /// returns quietly when the object is disposed or there is no data.
    /// </summary>
    public void UpdateValue(IntPtr data, int dataLength, int reportCount, int reportLength, double timestamp) {
        // Once disposed, later reports, including ones still queued in the reader, change nothing.
        if (disposed) return;
        if (dataLength <= 0) return;

        //set when the device is opened only for this read
        bool closeDevice = false;
        IntPtr preparsedData = IntPtr.Zero;
        try {
            // Only non-HID sources may open the device here; a HID source depends on the open done
            // in the public constructor.
            bool openOnDemand = !(joystickSourceType == HidJoystickSourceType.Hid);
            if (!Device2.IsOpen) {
                if (!openOnDemand) return;
                Device2.OpenDevice();
                if (!Device2.IsOpen) return;
                // The device was opened just for this call, so the finally block closes it again.
                closeDevice = true;
            }

            // Preparsed data is fetched for each call and freed in the finally block, whether or
            // not parsing succeeded.
            if (!HidNative.GetPreparsedData(Device2.Handle, ref preparsedData)) return;

            // The data holds reportCount reports of reportLength bytes each; each is fed in turn.
            for (int r = 0; r < Math.Max(1, reportCount); r++) {
                IntPtr report = new IntPtr(data.ToInt64() + (long)r * reportLength);
                byte reportId;
                // The first byte of each report is its report ID; with a length of zero, the ID
                // defaults to 0.
                if (reportLength > 0) {
                    reportId = Marshal.ReadByte(report, 0);
                } else {
                    reportId = 0;
                }
                // GetReportData must run first, because UpdateValues reads the dataList it fills
                // for this same report.
                GetReportData(report, reportLength, preparsedData, dataList, dataBuffer);
                UpdateButtons(report, reportLength, preparsedData, reportId, timestamp);
                UpdateValues(dataList, report, reportLength, preparsedData, reportId, timestamp);
            }
        } catch {
        } finally {
            try {
                if (preparsedData != IntPtr.Zero) HidNative.FreePreparsedData(preparsedData);
            } catch { }
            try {
                if (closeDevice) Device2.CloseDevice();
            } catch { }
        }
    }

    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);
        // The loop is selected before reports are processed, so button values set during
        // processing go to this loop's set.
        buttonValues.SetUpdateLoop(updateLoop);
        if (joystickSourceType != HidJoystickSourceType.Hid || reportReader == null) return;
        reportReader.ProcessReports();
    }

    public override void UpdateFinished() {
        // Ends the frame for the current loop's button states by clearing their
        // was-true-this-frame flags.
        buttonValues.Current.ClearWasTrueThisFrame();
    }

    public override void Acquire() { }

    public override void Unacquire() { }

    public override bool IsAttached() {
        return Device2.IsConnected;
    }

    public void SetJoystickId(int id) {
        joystickId = id;
    }

    public void SetJoystickSourceHandle(IntPtr handle) {
        joystickSourceHandle = handle;
    }

    /// <summary>
    /// Builds every per-device lookup once. Buttons get one index per usage, in capability order.
    /// Value capabilities become report nodes whose leaves are axis or hat items.
    /// </summary>
    private void InitializeControls() {
        buttonCount = 0;
        HidButtonCaps[] caps = Device2.ButtonCaps;
        List<ushort> usages = new List<ushort>();
        List<byte> reportIds = new List<byte>();
        List<ButtonCapItem> buttonCapItems = new List<ButtonCapItem>();
        if (caps != null) {
            for (int i = 0; i < caps.Length; i++) {
                // Buttons on pages that CharacterClassifier.IsExtendedSingle rejects get no index
                // and no ButtonCapItem, so UpdateButtons never looks at them.
                if (!CharacterClassifier.IsExtendedSingle(caps[i].UsagePage)) continue;
                if (caps[i].IsRange) {
                    ushort usageMin = caps[i].Range.UsageMin;
                    // A range gives one button per usage. For example, UsageMin 1 and UsageMax 12
                    // add 12 buttons with usages 1 to 12, all tagged with this capability's report
                    // ID.
                    int usageCount = caps[i].Range.UsageMax - usageMin + 1;
                    for (int j = 0; j < usageCount; j++) {
                        buttonCount++;
                        usages.Add((ushort)(usageMin + j));
                        reportIds.Add(caps[i].ReportID);
                    }
                } else {
                    if (!CharacterClassifier.IsSecondaryPair(caps[i].UsagePage, caps[i].NotRange.Usage)) continue;
                    buttonCount++;
                    usages.Add(caps[i].NotRange.Usage);
                    reportIds.Add(caps[i].ReportID);
                }
                buttonCapItems.Add(new ButtonCapItem(caps[i]));
            }
            buttonReportIds = reportIds.ToArray();
            buttonPressed = new bool[buttonCount];
            buttonUsages = usages.ToArray();
            // The button arrays and buttonValues are only built when Device2.ButtonCaps is not
            // null.
            buttonValues = new ButtonLoopSet(ReInput.configVars.updateLoop, buttonCount);
            buttonCaps = buttonCapItems.ToArray();
        }

        HidValueCaps[] valueCapsArray = Device2.ValueCaps;
        if (valueCapsArray != null) {
            List<ValueCapItem> valueCapItems = new List<ValueCapItem>();
            List<HidValueItem> axisList = new List<HidValueItem>();
            List<HidHatItem> hatList = new List<HidHatItem>();
            List<ReportNode> nodes = new List<ReportNode>();
            for (int i = 0; i < valueCapsArray.Length; i++) {
                HidValueCaps cap = valueCapsArray[i];
                if (!CharacterClassifier.IsSingleCode(cap.UsagePage)) continue;
                if (cap.IsRange) {
                    int dataIndexCount = cap.Range.DataIndexMax - cap.Range.DataIndexMin + 1;
                    int usageCount = cap.Range.UsageMax - cap.Range.UsageMin + 1;
                    // Each data index gets its own usage only when the usage and data-index counts
                    // match and are above one. For example, data indexes 4 to 6 with usages 10 to
                    // 12 give usages 10, 11 and 12; a single usage is shared by all three.
                    bool usagePerIndex = usageCount > 1 && usageCount == dataIndexCount;
                    RangeNode rangeNode = new RangeNode(dataIndexCount);
                    nodes.Add(rangeNode);
                    for (int j = 0; j < dataIndexCount; j++) {
                        ushort usage = usagePerIndex ? (ushort)(cap.Range.UsageMin + j) : cap.Range.UsageMin;
                        int reportCount = cap.ReportCount;
                        // Child slots are sized by ReportCount. With a count above one, each
                        // element gets its own item, identified by its element index k.
                        ChildArrayNode childNode = new ChildArrayNode(reportCount);
                        rangeNode.Children[j] = childNode;
                        if (reportCount > 1) {
                            for (int k = 0; k < reportCount; k++) {
                                childNode.Children[k] = CreateItem(axisList, hatList, axisCollector, cap, usage, true, j, k);
                            }
                        } else {
                            HidReportItem item = CreateItem(axisList, hatList, axisCollector, cap, usage, true, j, 0);
                            // With a ReportCount of zero, the child array is empty, so the item is
                            // created and added to the lists but not placed in the tree.
                            if (reportCount > 0) childNode.Children[0] = item;
                        }
                    }
                } else {
                    ushort usage = cap.NotRange.Usage;
                    int reportCount = cap.ReportCount;
                    ChildArrayNode childNode = new ChildArrayNode(reportCount);
                    nodes.Add(childNode);
                    if (reportCount > 1) {
                        for (int k = 0; k < reportCount; k++) {
                            childNode.Children[k] = CreateItem(axisList, hatList, axisCollector, cap, usage, false, 0, k);
                        }
                    } else {
                        HidReportItem item = CreateItem(axisList, hatList, axisCollector, cap, usage, false, 0, 0);
                        if (reportCount > 0) childNode.Children[0] = item;
                    }
                }
                valueCapItems.Add(new ValueCapItem(cap));
            }
            reportNodes = nodes.ToArray();
            axisItems = axisList.ToArray();
            axisCount = axisItems.Length;
            hatItems = hatList.ToArray();
            hatCount = hatItems.Length;
            // Hat values are mirrored into buttonIndexes; -1 marks a hat that has not yet received
            // a report.
            buttonIndexes = new int[hatItems.Length];
            for (int i = 0; i < buttonIndexes.Length; i++) {
                buttonIndexes[i] = -1;
            }
            valueCaps = valueCapItems.ToArray();
        }
        // An empty array, rather than null, lets FindItem reject every node index through its
        // length check when the device has no value capabilities.
        if (reportNodes == null) {
            reportNodes = new ReportNode[0];
        }
    }

    /// <summary>
    /// Works one report at a time. It sets the buttons this report shows as pressed, then releases
    /// the other buttons that belong to the same report ID.
    /// </summary>
    private unsafe void UpdateButtons(IntPtr report, int reportLength, IntPtr preparsedData, byte reportId, double timestamp) {
        if (buttonCount == 0) {
            return;
        }
        ButtonCapItem[] caps = buttonCaps;
        if (caps == null) {
            return;
        }
        // No report can hold more pressed buttons than the device has, so buttonCount bounds the
        // usage buffer.
        int bufferLength = buttonCount;
        ushort* usageBuffer = stackalloc ushort[bufferLength];
        for (int i = 0; i < caps.Length; i++) {
            HidButtonCaps cap = caps[i].Cap;
            if (cap.ReportID != reportId) continue;
            bool isRange = cap.IsRange;
            ushort usageMin;
            ushort usageMax;
            if (isRange) {
                usageMin = cap.Range.UsageMin;
                usageMax = cap.Range.UsageMax;
            } else {
                usageMin = cap.NotRange.Usage;
                usageMax = usageMin;
            }
            uint usageCount = (uint)bufferLength;
            // usageCount goes in as the buffer capacity and comes back as the number of usages
            // written; report type 0 is passed on every HidNative call in this class.
            int status = HidNative.GetUsages(0, cap.UsagePage, cap.LinkCollection, new IntPtr(usageBuffer), ref usageCount, preparsedData, report, (uint)reportLength);
            // 1114112 is the status that GetStatusName names HIDP_STATUS_SUCCESS; any other status
            // skips this capability.
            if (status != 1114112) continue;
            for (int j = 0; j < usageCount; j++) {
                ushort usage = usageBuffer[j];
                // HidP_GetUsages returns every pressed usage on the page and link collection, so
                // usages outside this capability's own usage or range are filtered out here.
                if (!isRange) {
                    if (usage != cap.NotRange.Usage) continue;
                } else if (usage < usageMin || usage > usageMax) {
                    continue;
                }
                // A usage listed more than once maps to the first button index that has it.
                int index = Rewired.Utils.ArrayTools.IndexOf(buttonUsages, usage);
                if (index < 0) continue;
                buttonValues.SetValue(index, true, timestamp);
                buttonPressed[index] = true;
            }
        }

        //release the buttons of this report that were not pressed
        for (int i = 0; i < buttonCount; i++) {
            // A button of this report left unflagged is released. For example, a button pressed in
            // the last report but absent now is set false, and flagged buttons are reset ready for
            // the next report.
            if (buttonReportIds[i] != reportId) continue;
            if (buttonPressed[i]) {
                buttonPressed[i] = false;
            } else {
                buttonValues.SetValue(i, false, timestamp);
            }
        }
    }

    private void UpdateValues(AList<HidNative.HidpData> data, IntPtr report, int reportLength, IntPtr preparsedData, byte reportId, double timestamp) {
        if (axisCount == 0 && hatCount == 0) return;

        ValueCapItem[] array = valueCaps;
        if (array == null) return;

        int h;
        // Items of this report are cleared first, so an item that the report no longer carries
        // does not keep an old value.
        for (h = 0; h < axisCount; h++) {
            if (axisItems[h].ReportId == reportId) {
                axisItems[h].Clear();
            }
        }
        int k;
        for (k = 0; k < hatCount; k++) {
            if (hatItems[k].ReportId == reportId) {
                hatItems[k].Clear();
            }
        }

        int m;

        for (m = 0; m < array.Length; m++) {
            ValueCapItem capItem = array[m];
            HidValueCaps cap = capItem.Cap;
            // Only capabilities of this report ID are read; m is both the valueCaps index and the
            // report node index.
            if (cap.ReportID != reportId) continue;
            if (cap.IsRange) {
                var range = cap.Range;
                unchecked {
                    uint num = (uint)range.DataIndexMax - (uint)cap.Range.DataIndexMin + 1;
                    var usage = cap.Range.UsageMin;
                    var usageMax = cap.Range.UsageMax;
                    // One offset per data index. Unless each data index has its own usage, every
                    // offset reads UsageMin. Otherwise the usage advances with the offset.
                    var flag = usageMax > usage && (uint)usageMax - usage + 1 == num;
                    for (var num2 = 0; num2 < num; num2 = num2 + 1) {
                        if (flag) {
                            usage = (ushort)(cap.Range.UsageMin + num2);
                        }
                        ReadValue(data, m, capItem, reportLength, usage, preparsedData, report, num2);
                    }
                }
                continue;
            }

            // A rangeIndex of -1 marks a capability that is not a range: TryGetDataValue then uses
            // NotRange.DataIndex, and FindItem ignores the range level.
            ReadValue(data, m, capItem, reportLength, cap.NotRange.Usage, preparsedData, report, -1);
        }
        int num3;
        // Every hat is copied, not only those in this report, so buttonIndexes always mirrors
        // hatItems after a report.
        for (num3 = 0; num3 < hatCount; num3 = num3 + 1) {
            buttonIndexes[num3] = hatItems[num3].Value;
        }
        return;
    }

    /// <summary>
    /// Multi-element capabilities are read as a packed array through HidNative.GetUsageValueArray;
    /// single ones take their value from the dataList parsed for this report.
    /// </summary>
    private void ReadValue(AList<HidNative.HidpData> data, int nodeIndex, ValueCapItem capItem, int reportLength, ushort usage, IntPtr preparsedData, IntPtr report, int rangeIndex) {
        HidValueCaps cap = capItem.Cap;
        ushort reportCount = cap.ReportCount;
        if (reportCount > 1) {
            int bitSize = cap.BitSize;
            if (bitSize <= 0) return;

            // The buffer holds reportCount × bitSize bits, rounded up to whole bytes. For example,
            // 3 elements of 10 bits are 30 bits, giving 3 whole bytes plus 1, so 4 bytes.
            int wholeBytes = reportCount * bitSize / 8;
            int extraByte;
            if (reportCount * bitSize % 8 == 0) {
                extraByte = 0;
            } else {
                extraByte = 1;
            }

            int num2 = wholeBytes + extraByte;
            // Allocated and freed on each call; the free follows the read whether or not the read
            // succeeded.
            IntPtr intPtr = Marshal.AllocHGlobal(num2);
            if (TryGetUsageValueArray(cap, reportLength, preparsedData, report, usage, reportCount, num2, intPtr)) {
                ProcessValueArray(nodeIndex, cap.UsagePage, usage, rangeIndex, reportCount, intPtr, num2, cap.BitSize);
            }
            Marshal.FreeHGlobal(intPtr);
        } else {
            if (TryGetDataValue(data, cap, rangeIndex, out var value)) {
                // A single value is element 0 of its child array.
                SetItemValue(nodeIndex, cap.UsagePage, usage, value, rangeIndex, 0);
            }
        }
    }

    /// <summary>
    /// Finds the raw value whose data index matches. For a range, the index is DataIndexMin + c,
    /// capped at DataIndexMax; for example, Min 4, Max 6 and c 5 give 9, which is capped to 6. The
    /// first match wins; with no match, d is 0 and the result is false.
    /// </summary>
    private bool TryGetDataValue(AList<HidNative.HidpData> a, HidValueCaps b, int c, out uint d) {
        int count = a._count;
        int num;
        if (c >= 0) {
            num = UnityEngine.Mathf.Min((int)b.Range.DataIndexMin + c, (int)b.Range.DataIndexMax);
        } else {
            num = (int)b.NotRange.DataIndex;
        }
        for (int i = 0; i < count; i++) {
            if (a._items[i].DataIndex == num) {
                d = a[i].RawValue;
                return true;
            }
        }
        d = 0u;
        return false;
    }

    /// <summary>
    /// Reads one usage value from the report with report type 0; it succeeds only on the success
    /// status.
    /// </summary>
    private bool TryGetUsageValue(HidValueCaps a, int b, IntPtr c, IntPtr d, ushort e, out uint f) {
        int num = HidNative.GetUsageValue(0, a.UsagePage, a.LinkCollection, e, out f, c, d, (uint)b);
        if (num == 1114112) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Like TryGetUsageValue, but returns the value scaled by the device into its physical range,
    /// as a signed number.
    /// </summary>
    private bool TryGetScaledUsageValue(HidValueCaps a, int b, IntPtr c, IntPtr d, ushort e, out int f) {
        int num = HidNative.GetScaledUsageValue(0, a.UsagePage, a.LinkCollection, e, out f, c, d, (uint)b);
        if (num == 1114112) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// g is passed as the buffer's byte length and h as the buffer to fill.
    /// </summary>
    private bool TryGetUsageValueArray(HidValueCaps a, int b, IntPtr c, IntPtr d, ushort e, int f, int g, IntPtr h) {
        int num = HidNative.GetUsageValueArray(0, a.UsagePage, a.LinkCollection, e, h, (ushort)g, c, d, (uint)b);
        if (num == 1114112) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Clears d first, so a failed call leaves it empty. It returns true on success even when the
    /// report had no data entries.
    /// </summary>
    private static unsafe bool GetReportData(IntPtr a, int b, IntPtr c, AList<HidNative.HidpData> d, NativeBuffer e) {
        d.Clear();
        int num = HidNative.MaxDataListLength(0, c);
        // MaxDataListLength gives the maximum number of entries; each HIDP_DATA entry takes 8
        // bytes of buffer.
        int num3 = num * 8;
        if (e.Length < num3) {
            e.Resize(num3, false);
        }

        IntPtr p = e.Pointer;
        // Passed in as the buffer's entry capacity, and set by GetData to the number of entries
        // written.
        uint num4 = (uint)num;
        int num2 = HidNative.GetData(0, p, ref num4, c, a, (uint)b);
        if (num2 == 1114112 && num4 > 0U) {
            HidNative.HidpData* ptr = (HidNative.HidpData*)p.ToPointer();
            for (int i = 0; i < (int)num4; i = i + 1) {
                d.Add(ptr[i]);
            }
        }
        if (num2 == 1114112) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Axis usages are tried before hat usages; a usage that neither check accepts is ignored. x is
    /// the element index inside the capability.
    /// </summary>
    private void SetItemValue(int a, ushort b, ushort u, uint v, int w, int x) {
        if (CharacterClassifier.IsAnyPair(b, u)) {
            SetAxisValue(a, b, u, w, x, v);
            return;
        }
        if (CharacterClassifier.IsEndMarkerPair(b, u)) {
            SetHatValue(a, b, u, w, x, v);
        }
    }

    /// <summary>
    /// Splits a packed array into reportCount values of bitSize bits each and routes each value to
    /// the axis or hat item for its element index.
    /// </summary>
    private unsafe void ProcessValueArray(int nodeIndex, ushort usagePage, ushort usage, int rangeIndex, ushort reportCount, IntPtr buffer, int bufferLength, ushort bitSize) {
        if (reportCount <= 1) return;
        if (bufferLength <= 0 || bitSize == 0) return;

        // Each value takes bitSize bits rounded up to whole bytes; copyCount limits it to four
        // bytes, so only the low 32 bits reach value.
        int byteCount = bitSize / 8;
        if (bitSize % 8 != 0) {
            byteCount++;
        }
        int copyCount = Math.Min(4, byteCount);

        byte* source = (byte*)buffer.ToPointer();
        byte* valueBytes = stackalloc byte[byteCount];
        for (ushort i = 0; i < reportCount; i++) {
            for (int j = 0; j < byteCount; j++) {
                valueBytes[j] = 0;
            }
            // For example, with 12-bit elements, element 1 starts at bit 12: byteOffset 1 and
            // bitIndex 4. Its first output byte takes stream bits 12 to 19 and its second takes
            // bits 20 to 23.
            int bitOffset = i * bitSize;
            int byteOffset = bitOffset / 8;
            int bitIndex = bitOffset - byteOffset * 8;
            int bitsLeft = bitSize;
            // The bits are copied LSB first, byte by byte. Each source bit is located from the
            // element's starting bit, so reading crosses source byte boundaries as needed.
            for (int j = 0; j < byteCount; j++) {
                int bitCount = Math.Min(8, bitsLeft);
                for (int k = 0; k < bitCount; k++) {
                    int sourceBit = bitIndex + j * 8 + k;
                    byte sourceByte = source[byteOffset + (sourceBit >> 3)];
                    if ((sourceByte & 1 << (sourceBit & 7)) != 0) {
                        valueBytes[j] = (byte)(valueBytes[j] | (byte)(1 << k));
                    }
                }
                bitsLeft -= bitCount;
            }

            uint value = 0u;
            for (int j = 0; j < copyCount; j++) {
                ((byte*)&value)[j] = valueBytes[j];
            }

            if (CharacterClassifier.IsAnyPair(usagePage, usage)) {
                SetAxisValue(nodeIndex, usagePage, usage, rangeIndex, i, value);
            } else {
                if (CharacterClassifier.IsEndMarkerPair(usagePage, usage)) {
                    SetHatValue(nodeIndex, usagePage, usage, rangeIndex, i, value);
                }
            }
        }
    }

    /// <summary>
    /// The node, range and element indexes select one tree slot. A missing slot, or one that holds
    /// a hat item, leaves everything unchanged.
    /// </summary>
    private void SetAxisValue(int a, ushort b, ushort o, int r, int s, uint t) {
        HidValueItem item = FindItem(reportNodes, a, r, s) as HidValueItem;
        if (item == null) {
            return;
        }
        item.CurrentValue = t;
    }

    /// <summary>
    /// Like SetAxisValue, but only a HidHatItem in the slot is updated.
    /// </summary>
    private void SetHatValue(int a, ushort b, ushort o, int r, int s, uint t) {
        HidHatItem item = FindItem(reportNodes, a, r, s) as HidHatItem;
        if (item == null) {
            return;
        }
        item.CurrentValue = t;
    }

    /// <summary>
    /// The reader supplies the report length and count, and the total length is their product;
    /// UpdateValue takes these as length, count and report length, in that order.
    /// </summary>
    private void OnReportReceived(IntPtr a, int b, int o, double r) {
        UpdateValue(a, b * o, o, b, r);
    }

    protected override void Dispose(bool a) {
        // A repeated call returns here, so the reader, the buffer and the base class are released
        // only once.
        if (disposed) {
            return;
        }
        // Managed resources are released only when disposing is requested explicitly; the disposed
        // flag and base.Dispose apply either way.
        if (a) {
            if (reportReader != null)
                reportReader.Dispose();
            if (dataBuffer != null)
                dataBuffer.Dispose();
        }
        disposed = true;
        base.Dispose(a);
    }

    /// <summary>
    /// Builds through the private constructor: the device is not opened and no report reader
    /// exists, so reports must come from the caller through UpdateValue.
    /// </summary>
    public static HidJoystick Create(int a, HidJoystickSourceType b, HidDevice o) {
        return new HidJoystick(a, b, o);
    }

    /// <summary>
    /// Returns the new item, or null when the usage is neither an axis nor a hat; a null leaves its
    /// tree slot empty. The data index is DataIndexMin + u for ranges and DataIndex otherwise. Axes
    /// are also registered with the collector; hats are not.
    /// </summary>
    private static HidReportItem CreateItem(List<HidValueItem> a, List<HidHatItem> b, SlotAxisCollector o, HidValueCaps r, ushort s, bool t, int u, int v) {
        int index = (t ? (r.Range.DataIndexMin + u) : r.NotRange.DataIndex);
        if (CharacterClassifier.IsAnyPair(r.UsagePage, s)) {
            HidValueItem valueItem = new HidValueItem(r.ReportID, r.UsagePage, s, index, r.BitSize, r.LogicalMin, r.LogicalMax, r.PhysicalMin, r.PhysicalMax, r.HasNull, r.Units, v, CharacterClassifier.IsSecondaryPair(r.UsagePage, s));
            a.Add(valueItem);
            o.AddAxis(valueItem);
            return valueItem;
        }
        if (CharacterClassifier.IsEndMarkerPair(r.UsagePage, s)) {
            HidHatItem hatItem = new HidHatItem(r.ReportID, r.UsagePage, s, index, r.BitSize, r.LogicalMin, r.LogicalMax, r.PhysicalMin, r.PhysicalMax, r.HasNull, r.Units, v);
            b.Add(hatItem);
            return hatItem;
        }
        return null;
    }

    /// <summary>
    /// Walks node, then range slot, then element. The unsigned casts reject negative indexes in the
    /// same check; for example, a range index of -1 turned into a uint exceeds any length. For a
    /// node that is not a range, o is not used.
    /// </summary>
    private HidReportItem FindItem(ReportNode[] a, int b, int o, int r) {
        if ((uint)b < (uint)a.Length) {
            ReportNode node = a[b];
            if (node == null) {
                return null;
            }
            HidJoystick.ChildArrayNode childNode;
            if (node.IsRange) {
                HidJoystick.RangeNode rangeNode = (RangeNode)node;
                if ((uint)o >= (uint)rangeNode.Children.Length) {
                    return null;
                }
                childNode = rangeNode.Children[o];
            } else {
                childNode = (ChildArrayNode)node;
            }
            {
                if ((uint)r >= (uint)childNode.Children.Length) {
                    return null;
                }
                return childNode.Children[r];
            }
        }
        return null;
    }

    /// <summary>
    /// Writes each byte as "0x" plus unpadded lowercase hex, separated by commas; for example,
    /// bytes 1 and 255 give "0x1, 0xff". A null array gives an empty string.
    /// </summary>
    private string ToHexString(byte[] a) {
        if (a == null) {
            return string.Empty;
        }
        string text = "";
        for (int i = 0; i < a.Length; i++) {
            text += "0x" + a[i].ToString("x");
            if (i < a.Length - 1) {
                text += ", ";
            }
        }
        return text;
    }

    /// <summary>
    /// Maps a HidP status code to its name; unknown codes are shown in hex.
    /// </summary>
    private static string GetStatusName(uint a) {
        switch (a) {
        case 1114112u:
            return "HIDP_STATUS_SUCCESS";
        case 2148597761u:
            return "HIDP_STATUS_NULL";
        case 3222339585u:
            return "HIDP_STATUS_INVALID_PREPARSED_DATA";
        case 3222339586u:
            return "HIDP_STATUS_INVALID_REPORT_TYPE";
        case 3222339587u:
            return "HIDP_STATUS_INVALID_REPORT_LENGTH";
        case 3222339588u:
            return "HIDP_STATUS_USAGE_NOT_FOUND";
        case 3222339589u:
            return "HIDP_STATUS_VALUE_OUT_OF_RANGE";
        case 3222339590u:
            return "HIDP_STATUS_BAD_LOG_PHY_VALUES";
        case 3222339591u:
            return "HIDP_STATUS_BUFFER_TOO_SMALL";
        case 3222339592u:
            return "HIDP_STATUS_INTERNAL_ERROR";
        case 3222339593u:
            return "HIDP_STATUS_I8042_TRANS_UNKNOWN";
        case 3222339594u:
            return "HIDP_STATUS_INCOMPATIBLE_REPORT_ID";
        case 3222339595u:
            return "HIDP_STATUS_NOT_VALUE_ARRAY";
        case 3222339596u:
            return "HIDP_STATUS_IS_VALUE_ARRAY";
        case 3222339597u:
            return "HIDP_STATUS_DATA_INDEX_NOT_FOUND";
        case 3222339598u:
            return "HIDP_STATUS_DATA_INDEX_OUT_OF_RANGE";
        case 3222339599u:
            return "HIDP_STATUS_BUTTON_NOT_PRESSED";
        case 3222339600u:
            return "HIDP_STATUS_REPORT_DOES_NOT_EXIST";
        case 3222339616u:
            return "HIDP_STATUS_NOT_IMPLEMENTED";
        }
        return "Unknown: 0x" + a.ToString("x");
    }

    private class ButtonCapItem {
        public readonly HidButtonCaps Cap;
        public ButtonCapItem(HidButtonCaps cap) {
            Cap = cap;
        }
    }

    private class ValueCapItem {
        public readonly HidValueCaps Cap;
        public ValueCapItem(HidValueCaps cap) {
            Cap = cap;
        }
    }

    private abstract class ReportNode {
        /// <summary>
        /// Lets FindItem pick the right cast without a type test: true only for RangeNode.
        /// </summary>
        public readonly bool IsRange;
        protected ReportNode(bool isRange) {
            IsRange = isRange;
        }
    }

    /// <summary>
    /// Holds one item slot per report-count element of a capability; a negative count gives an
    /// empty array.
    /// </summary>
    private class ChildArrayNode : HidJoystick.ReportNode {
        public readonly HidReportItem[] Children;
        public ChildArrayNode(int count) : base(false) {
            if (count < 0) {
                count = 0;
            }
            Children = new HidReportItem[count];
        }
    }

    /// <summary>
    /// Holds one ChildArrayNode per data index of a range capability; a negative count gives an
    /// empty array.
    /// </summary>
    private class RangeNode : ReportNode
    {
        public readonly ChildArrayNode[] Children;
        public RangeNode(int count) : base(true)
        {
            if (count < 0)
            {
                count = 0;
            }
            Children = new ChildArrayNode[count];
        }
    }
}
