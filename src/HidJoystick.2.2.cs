/*
 * Reads HID input reports for one joystick and turns them into button states and raw values for
 * axes and value buttons. CreateElements builds the layout once from the device's button and value
 * caps: per-usage button arrays that share one index, and a node tree for value caps whose
 * positions match the entries in __valueCapsEntries. UpdateValue fetches preparsed data and splits
 * the buffer into fixed-length reports. For each report it calls GetData, UpdateButtons and
 * UpdateValues in that order, because UpdateValues reads the data list that GetData fills. For HID
 * sources, reports also arrive through the HidOutputReport callback, and after Dispose all parsing
 * stops.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

/// <summary>
/// Holds one joystick's parsed element layout and its latest input; the element arrays are built
/// only in the constructors, and afterwards only their values change.
/// </summary>
internal class HidJoystick : HidControllerSource, IDisposable, IHidUpdatable, IJoystickInput {

    /// <summary>
    /// Status code the HidP_* calls return on success; any other value makes the caller skip that
    /// caps entry or data read.
    /// </summary>
    private const int HidpStatusSuccess = 0x110000;

    private int __joystickId;
    private JoystickSourceType __joystickSourceType;
    private IntPtr __joystickSourceHandle;
    /// <summary>
    /// Parallel to __buttonIndexList and __usagePressed, with one entry per counted usage, so
    /// UpdateButtons releases only the buttons that belong to the report just parsed.
    /// </summary>
    private byte[] __usageReportIds; // report id of every button usage
    private bool[] __usagePressed; // usages reported as pressed in the current report
    private HidAxis[] __axes;
    private HidButton[] __buttons;
    /// <summary>
    /// Parallel to __buttons; filled with -1 at build time and overwritten with each value button's
    /// Value after every UpdateValues pass.
    /// </summary>
    private int[] __buttonIndices;
    /// <summary>
    /// Counts button usages from the button caps, whereas __axisCount and __buttonCount count
    /// elements built from value caps.
    /// </summary>
    private int __usageCount;
    private int __axisCount;
    private int __buttonCount;
    /// <summary>
    /// Created only when the device reports button caps; holds per-update-loop button data indexed
    /// like __buttonIndexList.
    /// </summary>
    private ButtonLoopSet __buttonUpdateLoopSet;
    private ButtonCapsEntry[] __buttonCapsEntries;
    private ValueCapsEntry[] __valueCapsEntries;
    /// <summary>
    /// One node per accepted value caps entry, in the same order as __valueCapsEntries, so a caps
    /// entry index doubles as the node index in FindElement.
    /// </summary>
    private UsageNode[] __valueNodes;
    private ushort[] __buttonIndexList; // used for determining button index
    private HidDescriptorParser __descriptorParser;
    private readonly HidOutputReport __outputReport;
    /// <summary>
    /// Reused for every report: GetData clears and refills it, and TryGetDataValue searches it by
    /// data index.
    /// </summary>
    private readonly AList<HidNativeApi.HidUsageValue> __dataList = new AList<HidNativeApi.HidUsageValue>();
    /// <summary>
    /// Starts empty and only grows in GetData, to hold the largest data list the preparsed data
    /// allows.
    /// </summary>
    private NativeBuffer __dataBuffer = new NativeBuffer(0);
    /// <summary>
    /// Set by Dispose; UpdateValue checks it, so reports arriving after disposal are ignored.
    /// </summary>
    private bool __isDisposed;

    public int JoystickId { get { return __joystickId; } }

    public JoystickSourceType JoystickSourceType { get { return __joystickSourceType; } }

    public IntPtr JoystickSourceHandle { get { return __joystickSourceHandle; } }

    /// <summary>
    /// Effective values from the current data of the button loop set, indexed like
    /// __buttonIndexList.
    /// </summary>
    public bool[] ButtonStates {
        get { return ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)__buttonUpdateLoopSet).Current.effectiveValue; }
    }

    public int[] ButtonIndices { get { return __buttonIndices; } }

    public int UsageCount { get { return __usageCount; } }
    public int AxisCount { get { return __axisCount; } }
    public int ButtonCount { get { return __buttonCount; } }

    /// <summary>
    /// True when at least one button usage, value axis or value button was built.
    /// </summary>
    public bool HasInputs { get { return __usageCount > 0 || __axisCount > 0 || __buttonCount > 0; } }
    public bool SupportsHaptics { get { return false; } }
    public int ExtraCapabilityCount { get { return 0; } }

    public InputSource SourceKind { get { return (InputSource)5; } }

    public IRawJoystickState DescriptorParser {
        get { return __descriptorParser; }
    }

    /// <summary>
    /// Builds the element layout before calling Finish, since CreateElement registers axes with the
    /// parser. A failure to open the device is logged, but construction still completes. Only HID
    /// sources get a HidOutputReport, sized from the input report length and feeding
    /// OnReportReceived.
    /// </summary>
    public HidJoystick(int joystickId, JoystickSourceType joystickSourceType, IntPtr joystickSourceHandle, HidDevice hidDevice) : base(hidDevice) {
        __joystickId = joystickId;
        __joystickSourceType = joystickSourceType;
        __joystickSourceHandle = joystickSourceHandle;
        __descriptorParser = new HidDescriptorParser();
        CreateElements();
        __descriptorParser.Finish();

        device.OpenDevice();
        if(!device.IsOpen) {
            Logger.LogError("Failed to open HID device for reading. This device (" + ProductName + ") may not function.");
        }

        if(__joystickSourceType == JoystickSourceType.Hid) {
            __outputReport = new HidOutputReport(device.DevicePath, device.Capabilities.InputReportByteLength, ProductName, new HidOutputReport.ReportSelector(OnReportReceived));
        }
    }

    /// <summary>
    /// Builds the same layout from a ControllerRecord without opening the device or creating an
    /// output report; the source handle stays zero. Reached through Create.
    /// </summary>
    private HidJoystick(int joystickId, JoystickSourceType joystickSourceType, ControllerRecord hidDevice) : base(hidDevice) {
        __joystickId = joystickId;
        __joystickSourceType = joystickSourceType;
        __descriptorParser = new HidDescriptorParser();
        CreateElements();
        __descriptorParser.Finish();
    }

    /// <summary>
    /// Parses a buffer of input reports; a reportCount of 0 or less is treated as one report.
    /// Example: bufferLength 64, reportCount 2 and reportLength 32 give reports at offsets 0 and
    /// 32.
    /// </summary>
    public void UpdateValue(IntPtr reportBuffer, int bufferLength, int reportCount, int reportLength, double timestamp) {
        if(__isDisposed) return;

        // An empty buffer has nothing to parse, so the device is not touched.
        if(bufferLength <= 0) return;

        // Records whether this call opened the device, so the finally block closes only what it
        // opened.
        bool hasOpened = false;
        IntPtr preparsedData = IntPtr.Zero;
        try {
            bool isHidSource = __joystickSourceType == JoystickSourceType.Hid;
            if(!device.IsOpen) {
                // non-HID sources are opened only for the duration of the read
                if(!isHidSource) device.OpenDevice();
                // For HID sources the device is never opened here, so if the constructor failed to
                // open it, every read is skipped.
                if(!device.IsOpen) return;
                hasOpened = true;
            }

            // Preparsed data is fetched on each call and freed in finally; none of the HidP_*
            // parsing calls can run without it.
            if(!HidNativeApi.HidD_GetPreparsedData(device.Handle, ref preparsedData)) return;

            // The buffer holds reportCount reports of reportLength bytes each; each is parsed in turn.
            for(int r = 0; r < Math.Max(1, reportCount); r++) {
                // The offset is computed in 64 bits, so report index times length cannot overflow
                // an int.
                IntPtr report = new IntPtr(reportBuffer.ToInt64() + (long)r * reportLength);
                // A report of length 0 is treated as report id 0. Otherwise the first byte of the
                // report is taken as the report id.
                byte reportId = reportLength > 0 ? Marshal.ReadByte(report, 0) : (byte)0;
                // GetData must run before UpdateValues, which looks up single values in the list
                // GetData fills; UpdateButtons reads the report directly.
                GetData(report, reportLength, preparsedData, __dataList, __dataBuffer);
                UpdateButtons(report, reportLength, preparsedData, reportId, timestamp);
                UpdateValues(__dataList, report, reportLength, preparsedData, reportId, timestamp);
            }
        }
        catch {
        }
        finally {
            // Each cleanup step has its own try, so a failure while freeing the preparsed data
            // still lets the device close.
            try {
                if(preparsedData != IntPtr.Zero)
                    HidNativeApi.HidD_FreePreparsedData(preparsedData);
            }
            catch {
            }
            try {
                if(hasOpened) device.CloseDevice();
            }
            catch {
            }
        }
    }

    /// <summary>
    /// Selects the button data for this update loop, then updates the HID output report when one
    /// exists.
    /// </summary>
    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);
        ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)__buttonUpdateLoopSet).SetUpdateLoop(updateLoop);
        if(__joystickSourceType == JoystickSourceType.Hid && __outputReport != null) {
            __outputReport.Update();
        }
    }

    /// <summary>
    /// Clears the was-true-this-frame flags of the current button data once the frame's updates are
    /// done.
    /// </summary>
    public override void UpdateFinished() {
        ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)__buttonUpdateLoopSet).Current.ClearWasTrueThisFrame();
    }

    public override void Acquire() {
    }

    public override void Unacquire() {
    }

    /// <summary>
    /// Attachment follows the device's connection state, not whether the device is open.
    /// </summary>
    public override bool IsAttached() {
        return device.IsConnected;
    }

    public void SetJoystickId(int id) {
        this.__joystickId = id;
    }

    public void SetJoystickSourceHandle(IntPtr handle) {
        this.__joystickSourceHandle = handle;
    }

    /// <summary>
    /// Builds button usage arrays from the button caps, then axes, value buttons and the node tree
    /// from the value caps. Without button caps, the usage arrays and the loop set stay null and
    /// __usageCount stays 0. Without value caps, only __valueNodes is given an empty array.
    /// </summary>
    private void CreateElements() {
        __usageCount = 0;
        HidButtonCaps[] buttonCaps = device.InputButtonCaps;

        List<ushort> usages = new List<ushort>();
        List<byte> reportIds = new List<byte>();
        List<ButtonCapsEntry> buttonEntries = new List<ButtonCapsEntry>();

        if(buttonCaps != null) {
            for(int i = 0; i < buttonCaps.Length; i++) {
                // Caps whose usage page fails IsHighCode are skipped entirely and get no
                // ButtonCapsEntry.
                if(!CharacterClassifier.IsHighCode(buttonCaps[i].UsagePage)) continue;

                if(buttonCaps[i].IsRange) {
                    ushort usageMin = buttonCaps[i].Range.UsageMin;
                    // Example: UsageMin 1 and UsageMax 8 give 8 usages, 1 to 8, each tagged with
                    // this caps' report id. A UsageMax below UsageMin gives a count of zero or
                    // less, so no usages are added, but the entry still is.
                    int usageCount = buttonCaps[i].Range.UsageMax - usageMin + 1;
                    for(int j = 0; j < usageCount; j++) {
                        __usageCount++;
                        usages.Add((ushort)(usageMin + j));
                        reportIds.Add(buttonCaps[i].ReportID);
                    }
                }
                else {
                    // Single-usage caps are kept only when IsSecondary accepts the page and usage;
                    // range caps get no such check.
                    if(!CharacterClassifier.IsSecondary(buttonCaps[i].UsagePage, buttonCaps[i].NotRange.Usage)) continue;
                    __usageCount++;
                    usages.Add(buttonCaps[i].NotRange.Usage);
                    reportIds.Add(buttonCaps[i].ReportID);
                }

                // Entries line up with the caps kept above, not with usages; UpdateButtons walks
                // these entries for each report.
                buttonEntries.Add(new ButtonCapsEntry(buttonCaps[i]));
            }

            __usageReportIds = reportIds.ToArray();
            __usagePressed = new bool[__usageCount];
            __buttonIndexList = usages.ToArray();
            // Sized to the usage count, so each usage index maps to one button slot.
            __buttonUpdateLoopSet = new ButtonLoopSet(ReInput.configVars.updateLoop, __usageCount);
            __buttonCapsEntries = buttonEntries.ToArray();
        }

        HidValueCaps[] valueCaps = device.InputValueCaps;
        if(valueCaps != null) {
            List<ValueCapsEntry> valueEntries = new List<ValueCapsEntry>();
            List<HidAxis> axes = new List<HidAxis>();
            List<HidButton> buttons = new List<HidButton>();
            List<UsageNode> nodes = new List<UsageNode>();

            for(int i = 0; i < valueCaps.Length; i++) {
                // Value caps that fail IsCompositeCode get neither a node nor an entry, which
                // keeps the two lists the same length and order.
                if(!CharacterClassifier.IsCompositeCode(valueCaps[i].UsagePage)) continue;

                if(valueCaps[i].IsRange) {
                    int dataIndexCount = valueCaps[i].Range.DataIndexMax - valueCaps[i].Range.DataIndexMin + 1;
                    int usageCount = valueCaps[i].Range.UsageMax - valueCaps[i].Range.UsageMin + 1;
                    // A separate usage per data index applies only when both counts match and
                    // exceed one. Example: usages 10 to 12 with data indices 4 to 6 give usages
                    // 10, 11 and 12; usages 10 to 10 with data indices 4 to 6 use 10 for all
                    // three.
                    bool usagePerDataIndex = usageCount > 1 && usageCount == dataIndexCount;

                    RangeNode rangeNode = new RangeNode(dataIndexCount);
                    nodes.Add(rangeNode);

                    for(int j = 0; j < dataIndexCount; j++) {
                        ushort usage = usagePerDataIndex ? (ushort)(valueCaps[i].Range.UsageMin + j) : valueCaps[i].Range.UsageMin;
                        int reportCount = valueCaps[i].ReportCount;
                        rangeNode.Children[j] = new ItemNode(reportCount);

                        // With several items, each gets its own element, and item index k later
                        // picks it out of the unpacked array.
                        if(reportCount > 1) {
                            for(int k = 0; k < reportCount; k++) {
                                rangeNode.Children[j].Items[k] = CreateElement(axes, buttons, __descriptorParser, valueCaps[i], usage, true, j, k);
                            }
                        }
                        else {
                            HidReportElement element = CreateElement(axes, buttons, __descriptorParser, valueCaps[i], usage, true, j, 0);
                            // Items has no slot when ReportCount is 0, so the element is stored
                            // only when ReportCount is positive.
                            if(reportCount > 0) rangeNode.Children[j].Items[0] = element;
                        }
                    }
                }
                else {
                    ushort usage = valueCaps[i].NotRange.Usage;
                    int reportCount = valueCaps[i].ReportCount;

                    ItemNode itemNode = new ItemNode(reportCount);
                    nodes.Add(itemNode);

                    if(reportCount > 1) {
                        for(int k = 0; k < reportCount; k++) {
                            itemNode.Items[k] = CreateElement(axes, buttons, __descriptorParser, valueCaps[i], usage, false, 0, k);
                        }
                    }
                    else {
                        HidReportElement element = CreateElement(axes, buttons, __descriptorParser, valueCaps[i], usage, false, 0, 0);
                        if(reportCount > 0) itemNode.Items[0] = element;
                    }
                }

                // Added after the node at the same position, so entry index i in UpdateValues
                // finds node i.
                valueEntries.Add(new ValueCapsEntry(valueCaps[i]));
            }

            __valueNodes = nodes.ToArray();
            __axes = axes.ToArray();
            __axisCount = __axes.Length;
            __buttons = buttons.ToArray();
            __buttonCount = __buttons.Length;

            // -1 marks a value button that has not been read yet.
            __buttonIndices = new int[__buttons.Length];
            for(int i = 0; i < __buttonIndices.Length; i++) {
                __buttonIndices[i] = -1;
            }

            __valueCapsEntries = valueEntries.ToArray();
        }

        // Gives FindElement an array to bounds-check even when the device has no value caps.
        if(__valueNodes == null) {
            __valueNodes = new UsageNode[0];
        }
    }

    /// <summary>
    /// Reads the pressed usages of each button caps entry that matches the report id and marks them
    /// pressed. It then releases the usages of that report id that were not listed. Example: usages
    /// 1 to 4 all belong to report 1 and the report lists only usage 2. Index 1 is set true and its
    /// flag reset, while indices 0, 2 and 3 are set false; usages on other report ids keep their
    /// state.
    /// </summary>
    private unsafe void UpdateButtons(IntPtr report, int reportLength, IntPtr preparsedData, byte reportId, double timestamp) {
        if(__usageCount == 0) return;

        ButtonCapsEntry[] entries = __buttonCapsEntries;
        if(entries == null) return;

        int maxUsages = __usageCount;
        // Holds at most one entry per counted usage, the capacity passed to HidP_GetUsages; it is
        // allocated on the stack on each call.
        ushort* usageBuffer = stackalloc ushort[maxUsages];

        for(int i = 0; i < entries.Length; i++) {
            HidButtonCaps caps = entries[i].Caps;
            if(caps.ReportID != reportId) continue;

            bool isRange = caps.IsRange;
            ushort usageMin;
            ushort usageMax;
            if(isRange) {
                usageMin = caps.Range.UsageMin;
                usageMax = caps.Range.UsageMax;
            }
            else {
                usageMin = caps.NotRange.Usage;
                usageMax = usageMin;
            }

            // usageLength goes in as the buffer capacity and comes back as the number of usages
            // written, so it is reset for every entry.
            uint usageLength = (uint)maxUsages;
            // Report type 0 is HidP_Input. When the status is not success, no flags are set for
            // this entry, so the release pass below sets its usages on this report to false.
            int status = HidNativeApi.HidP_GetUsages(0, caps.UsagePage, caps.LinkCollection, new IntPtr(usageBuffer), ref usageLength, preparsedData, report, (uint)reportLength);
            if(status != HidpStatusSuccess) continue;

            for(int j = 0; j < usageLength; j++) {
                ushort usage = usageBuffer[j];
                // HidP_GetUsages returns every pressed usage of the page in the link collection,
                // so usages outside this caps' own range or usage are filtered out.
                if(isRange) {
                    if(usage < usageMin || usage > usageMax) continue;
                }
                else if(usage != caps.NotRange.Usage) {
                    continue;
                }

                // The index comes from the usage number alone, as the first match in
                // __buttonIndexList.
                int index = ArrayTools.IndexOf(__buttonIndexList, usage);
                if(index < 0) continue;

                __buttonUpdateLoopSet.SetValue(index, true, timestamp);
                __usagePressed[index] = true;
            }
        }

        // usages of this report that were not reported as pressed are released
        for(int i = 0; i < __usageCount; i++) {
            if(__usageReportIds[i] != reportId) continue;
            if(__usagePressed[i]) {
                __usagePressed[i] = false;
            }
            else {
                __buttonUpdateLoopSet.SetValue(i, false, timestamp);
            }
        }
    }

    /// <summary>
    /// Clears every axis and value button of this report id, then reads each value caps entry of
    /// that report, so elements the report does not supply stay cleared. The value-button results
    /// are then copied into __buttonIndices.
    /// </summary>
    private void UpdateValues(AList<HidNativeApi.HidUsageValue> dataList, IntPtr report, int reportLength, IntPtr preparsedData, byte reportId, double timestamp) {
        if(__axisCount == 0 && __buttonCount == 0) {
            return;
        }

        ValueCapsEntry[] entries = __valueCapsEntries;
        if(entries == null)
            return;

        for(int i = 0; i < __axisCount; i++) {
            if(__axes[i].ReportId == reportId) __axes[i].Clear();
        }
        for(int i = 0; i < __buttonCount; i++) {
            if(__buttons[i].ReportId == reportId) __buttons[i].Clear();
        }

        for(int i = 0; i < entries.Length; i++) {
            ValueCapsEntry entry = entries[i];
            HidValueCaps caps = entry.Caps;
            if(caps.ReportID != reportId) continue;

            if(caps.IsRange) {
                // One pass per data index, matching the children created in CreateElements. Each
                // data index gets its own usage only when the usage and data index counts match;
                // otherwise UsageMin is kept. The child index j still selects the data index in
                // TryGetDataValue.
                uint usageCount = (uint)caps.Range.DataIndexMax - (uint)caps.Range.DataIndexMin + 1u;
                ushort usage = caps.Range.UsageMin;
                bool hasUsageRange = caps.Range.UsageMax > usage && (uint)caps.Range.UsageMax - (uint)caps.Range.UsageMin + 1u == usageCount;
                for(int j = 0; j < usageCount; j++) {
                    if(hasUsageRange) usage = (ushort)(caps.Range.UsageMin + j);
                    ReadValue(dataList, i, entry, reportLength, usage, preparsedData, report, j);
                }
            }
            else {
                ReadValue(dataList, i, entry, reportLength, caps.NotRange.Usage, preparsedData, report, -1);
            }
        }

        // Copied for every value button, not only those of this report, after all entries have
        // been read.
        for(int i = 0; i < __buttonCount; i++) {
            __buttonIndices[i] = __buttons[i].Value;
        }
    }

    /// <summary>
    /// Entries with several items per usage are read as a bit-packed array through
    /// HidP_GetUsageValueArray, and single items come from the data list GetData filled. Example:
    /// ReportCount 3 and BitSize 4 make 12 bits, read into 2 bytes.
    /// </summary>
    private void ReadValue(AList<HidNativeApi.HidUsageValue> dataList, int entryIndex, ValueCapsEntry entry, int reportLength, ushort usage, IntPtr preparsedData, IntPtr report, int childIndex) {
        HidValueCaps caps = entry.Caps;
        ushort reportCount = caps.ReportCount;

        if(reportCount > 1) {
            // A zero bit size would give an empty buffer and no values to unpack.
            if(caps.BitSize <= 0) return;

            int bitCount = reportCount * caps.BitSize;
            int byteLength = bitCount / 8 + (bitCount % 8 == 0 ? 0 : 1);
            // Unmanaged buffer for the native call, freed right after unpacking on each call.
            IntPtr buffer = Marshal.AllocHGlobal(byteLength);
            if(TryGetUsageValueArray(caps, reportLength, preparsedData, report, usage, reportCount, byteLength, buffer)) {
                SetArrayValues(entryIndex, caps.UsagePage, usage, childIndex, reportCount, buffer, byteLength, caps.BitSize);
            }
            Marshal.FreeHGlobal(buffer);
            return;
        }

        uint value;
        if(TryGetDataValue(dataList, caps, childIndex, out value)) {
            SetElementValue(entryIndex, caps.UsagePage, usage, value, childIndex, 0);
        }
    }

    /// <summary>
    /// Maps a child index to a data index and returns the first data list entry with that index.
    /// Example: DataIndexMin 4, DataIndexMax 6 and childIndex 5 give min(9, 6) = 6. A childIndex of
    /// -1 marks a single-usage caps, which uses NotRange.DataIndex. When no entry matches, value is
    /// 0 and the element keeps its cleared state.
    /// </summary>
    private bool TryGetDataValue(AList<HidNativeApi.HidUsageValue> dataList, HidValueCaps caps, int childIndex, out uint value) {
        int count = dataList._count;
        int dataIndex;
        if(childIndex >= 0) {
            dataIndex = UnityEngine.Mathf.Min(caps.Range.DataIndexMin + childIndex, caps.Range.DataIndexMax);
        }
        else {
            dataIndex = caps.NotRange.DataIndex;
        }

        for(int i = 0; i < count; i++) {
            if(dataList._items[i].DataIndex == dataIndex) {
                value = dataList[i].RawValue;
                return true;
            }
        }
        value = 0u;
        return false;
    }

    /// <summary>
    /// Returns true only when the native call reports success.
    /// </summary>
    private bool TryGetUsageValue(HidValueCaps caps, int reportLength, IntPtr preparsedData, IntPtr report, ushort usage, out uint value) {
        int status = HidNativeApi.HidP_GetUsageValue(0, caps.UsagePage, caps.LinkCollection, usage, out value, preparsedData, report, (uint)reportLength);
        return status == HidpStatusSuccess;
    }

    /// <summary>
    /// Like TryGetUsageValue, but asks for the value scaled to the physical range, as a signed int.
    /// </summary>
    private bool TryGetScaledUsageValue(HidValueCaps caps, int reportLength, IntPtr preparsedData, IntPtr report, ushort usage, out int value) {
        int status = HidNativeApi.HidP_GetScaledUsageValue(0, caps.UsagePage, caps.LinkCollection, usage, out value, preparsedData, report, (uint)reportLength);
        return status == HidpStatusSuccess;
    }

    /// <summary>
    /// byteLength is passed as the buffer size and cast to ushort, so it must stay below 65536.
    /// </summary>
    private bool TryGetUsageValueArray(HidValueCaps caps, int reportLength, IntPtr preparsedData, IntPtr report, ushort usage, int reportCount, int byteLength, IntPtr buffer) {
        int status = HidNativeApi.HidP_GetUsageValueArray(0, caps.UsagePage, caps.LinkCollection, usage, buffer, (ushort)byteLength, preparsedData, report, (uint)reportLength);
        return status == HidpStatusSuccess;
    }

    /// <summary>
    /// Fills dataList with the data items the native parser finds in the report, and the list stays
    /// empty when the call fails. The native buffer is sized at 8 bytes per item, the size read
    /// here as a HidUsageValue, and only grows. dataLength goes in as the capacity and comes back
    /// as the count written.
    /// </summary>
    private static unsafe bool GetData(IntPtr report, int reportLength, IntPtr preparsedData, AList<HidNativeApi.HidUsageValue> dataList, NativeBuffer buffer) {
        dataList.Clear();

        int maxDataCount = HidNativeApi.HidP_MaxDataListLength(0, preparsedData);
        int byteLength = maxDataCount * 8;
        if(buffer.Length < byteLength) {
            buffer.Resize(byteLength, false);
        }

        IntPtr pointer = buffer.Pointer;
        uint dataLength = (uint)maxDataCount;
        int status = HidNativeApi.HidP_GetData(0, pointer, ref dataLength, preparsedData, report, (uint)reportLength);
        if(status == HidpStatusSuccess && dataLength > 0u) {
            HidNativeApi.HidUsageValue* data = (HidNativeApi.HidUsageValue*)pointer.ToPointer();
            for(int i = 0; i < dataLength; i++) {
                dataList.Add(data[i]);
            }
        }
        return status == HidpStatusSuccess;
    }

    /// <summary>
    /// Checks in the same order as CreateElement, so a usage resolves to the element type that was
    /// built for it; other usages are ignored.
    /// </summary>
    private void SetElementValue(int entryIndex, ushort usagePage, ushort usage, uint value, int childIndex, int itemIndex) {
        if(CharacterClassifier.IsPrimaryOrSecondary(usagePage, usage)) {
            SetAxisValue(entryIndex, usagePage, usage, childIndex, itemIndex, value);
            return;
        }
        if(CharacterClassifier.IsSpecialPair(usagePage, usage)) {
            SetButtonValue(entryIndex, usagePage, usage, childIndex, itemIndex, value);
        }
    }

    /// <summary>
    /// Unpacks reportCount values of bitSize bits each, stored least significant bit first, and
    /// sends each one to the element at its item index. Example: bitSize 4 and itemIndex 1 give
    /// bitOffset 4, byteOffset 0 and bitShift 4, so bits 4 to 7 of byte 0 become bits 0 to 3 of the
    /// value.
    /// </summary>
    private unsafe void SetArrayValues(int entryIndex, ushort usagePage, ushort usage, int childIndex, ushort reportCount, IntPtr buffer, int bufferLength, ushort bitSize) {
        if(reportCount <= 1 || bufferLength <= 0) return;
        if(bitSize == 0) return;

        int valueByteCount = bitSize / 8;
        if(bitSize % 8 != 0) valueByteCount++;

        // Only the low four bytes fit in a uint, so wider values keep only those bytes.
        int copyCount = Math.Min(4, valueByteCount);
        byte* source = (byte*)buffer.ToPointer();
        byte* valueBytes = stackalloc byte[valueByteCount];

        for(ushort itemIndex = 0; itemIndex < reportCount; itemIndex++) {
            for(int i = 0; i < valueByteCount; i++) {
                valueBytes[i] = 0;
            }

            int bitOffset = itemIndex * bitSize;
            int byteOffset = bitOffset / 8;
            int bitShift = bitOffset - byteOffset * 8;
            int bitsLeft = bitSize;

            for(int bit = 0; bit < bitsLeft; bit++) {
                int sourceBit = bitShift + bit;
                if((source[byteOffset + (sourceBit >> 3)] & (1 << (sourceBit & 7))) != 0) {
                    valueBytes[bit >> 3] = (byte)(valueBytes[bit >> 3] | (byte)(1 << (bit & 7)));
                }
            }

            // Bytes are written in memory order, which puts valueBytes[0] in the least significant
            // byte on a little-endian machine.
            uint value = 0u;
            for(int i = 0; i < copyCount; i++) {
                ((byte*)&value)[i] = valueBytes[i];
            }

            if(CharacterClassifier.IsPrimaryOrSecondary(usagePage, usage)) {
                SetAxisValue(entryIndex, usagePage, usage, childIndex, itemIndex, value);
            }
            else if(CharacterClassifier.IsSpecialPair(usagePage, usage)) {
                SetButtonValue(entryIndex, usagePage, usage, childIndex, itemIndex, value);
            }
        }
    }

    /// <summary>
    /// entryIndex is the caps entry position and therefore the node index; the as cast yields null
    /// when that slot holds a button or nothing.
    /// </summary>
    private void SetAxisValue(int entryIndex, ushort usagePage, ushort usage, int childIndex, int itemIndex, uint value) {
        HidAxis axis = FindElement(__valueNodes, entryIndex, childIndex, itemIndex) as HidAxis;
        if(axis == null) return;
        axis.RawValue = value;
    }

    /// <summary>
    /// Same lookup as SetAxisValue; the as cast yields null when the slot holds an axis or nothing.
    /// </summary>
    private void SetButtonValue(int entryIndex, ushort usagePage, ushort usage, int childIndex, int itemIndex, uint value) {
        HidButton button = FindElement(__valueNodes, entryIndex, childIndex, itemIndex) as HidButton;
        if(button == null) return;
        button.RawValue = value;
    }

    /// <summary>
    /// Callback given to HidOutputReport; the whole buffer is reportCount reports of reportLength
    /// bytes each.
    /// </summary>
    private void OnReportReceived(IntPtr reportBuffer, int reportLength, int reportCount, double timestamp) {
        UpdateValue(reportBuffer, reportLength * reportCount, reportCount, reportLength, timestamp);
    }

    /// <summary>
    /// A second call returns at once. The output report and native buffer are released only when
    /// disposing is true, and the flag is set either way before the base class runs.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if(__isDisposed) return;

        if(disposing) {
            if(__outputReport != null) __outputReport.Dispose();
            if(__dataBuffer != null) __dataBuffer.Dispose();
        }

        __isDisposed = true;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Factory for the private constructor, which builds elements from a ControllerRecord without
    /// opening a device.
    /// </summary>
    public static HidJoystick Create(int joystickId, JoystickSourceType joystickSourceType, ControllerRecord hidDevice) {
        return new HidJoystick(joystickId, joystickSourceType, hidDevice);
    }

    /// <summary>
    /// Builds an axis or a value button for one item, or returns null for other usages. For range
    /// caps, dataIndex is DataIndexMin plus the child position. Only axes are registered with the
    /// parser, which must happen before its Finish call in the constructor.
    /// </summary>
    private static HidReportElement CreateElement(List<HidAxis> axes, List<HidButton> buttons, HidDescriptorParser parser, HidValueCaps caps, ushort usage, bool isRange, int rangeIndex, int itemIndex) {
        int dataIndex = isRange ? caps.Range.DataIndexMin + rangeIndex : caps.NotRange.DataIndex;

        if(CharacterClassifier.IsPrimaryOrSecondary(caps.UsagePage, usage)) {
            HidAxis axis = new HidAxis(caps.ReportID, caps.UsagePage, usage, dataIndex, caps.BitSize, caps.IsAbsolute, caps.HasNull, caps.LogicalMin, caps.LogicalMax, caps.PhysicalMin, caps.PhysicalMax, itemIndex, CharacterClassifier.IsSecondary(caps.UsagePage, usage));
            axes.Add(axis);
            parser.AddAxis(axis);
            return axis;
        }

        if(CharacterClassifier.IsSpecialPair(caps.UsagePage, usage)) {
            HidButton button = new HidButton(caps.ReportID, caps.UsagePage, usage, dataIndex, caps.BitSize, caps.IsAbsolute, caps.HasNull, caps.LogicalMin, caps.LogicalMax, caps.PhysicalMin, caps.PhysicalMax, itemIndex);
            buttons.Add(button);
            return button;
        }

        return null;
    }

    /// <summary>
    /// Walks node, child and item with bounds checks and returns null at any miss. Single-usage
    /// nodes ignore childIndex, which ReadValue passes as -1 for them.
    /// </summary>
    private HidReportElement FindElement(UsageNode[] nodes, int nodeIndex, int childIndex, int itemIndex) {
        if(nodeIndex < 0 || nodeIndex >= nodes.Length) return null;

        UsageNode node = nodes[nodeIndex];
        if(node == null) return null;

        ItemNode itemNode;
        if(node.IsRange) {
            ItemNode[] children = ((RangeNode)node).Children;
            if(childIndex < 0 || childIndex >= children.Length) return null;
            itemNode = children[childIndex];
        }
        else {
            itemNode = (ItemNode)node;
        }

        if(itemIndex < 0 || itemIndex >= itemNode.Items.Length) return null;
        return itemNode.Items[itemIndex];
    }

    /// <summary>
    /// Example: {1, 255} gives "0x1, 0xff"; bytes are not zero-padded.
    /// </summary>
    private string ToHexString(byte[] bytes) {
        if(bytes == null) return string.Empty;

        string result = "";
        for(int i = 0; i < bytes.Length; i++) {
            result = result + "0x" + bytes[i].ToString("x");
            if(i < bytes.Length - 1) result += ", ";
        }
        return result;
    }

    /// <summary>
    /// Maps HidP status codes to their names; any other code is returned as hex text.
    /// </summary>
    private static string GetStatusName(uint status) {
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
            default: return "Unknown: 0x" + status.ToString("x");
        }
    }

    /// <summary>
    /// Holds one accepted button caps for UpdateButtons to read again on every report.
    /// </summary>
    private class ButtonCapsEntry {
        public readonly HidButtonCaps Caps;

        public ButtonCapsEntry(HidButtonCaps caps) {
            Caps = caps;
        }
    }

    /// <summary>
    /// Holds one accepted value caps; its array position equals the position of its node in
    /// __valueNodes.
    /// </summary>
    private class ValueCapsEntry {
        public readonly HidValueCaps Caps;

        public ValueCapsEntry(HidValueCaps caps) {
            Caps = caps;
        }
    }

    /// <summary>
    /// Base of the value layout tree; IsRange tells FindElement whether to cast to RangeNode or
    /// ItemNode.
    /// </summary>
    private abstract class UsageNode {
        public readonly bool IsRange;

        protected UsageNode(bool isRange) {
            IsRange = isRange;
        }
    }

    /// <summary>
    /// One slot per ReportCount item, and slots may stay null; a negative count becomes an empty
    /// array.
    /// </summary>
    private class ItemNode : UsageNode {
        public readonly HidReportElement[] Items;

        public ItemNode(int count) : base(false) {
            if(count < 0) count = 0;
            Items = new HidReportElement[count];
        }
    }

    /// <summary>
    /// One ItemNode per data index of a range caps; a negative count gives no children.
    /// </summary>
    private class RangeNode : UsageNode {
        public readonly ItemNode[] Children;

        public RangeNode(int count) : base(true) {
            if(count < 0) {
                count = 0;
            }
            Children = new ItemNode[count];
        }
    }
}
