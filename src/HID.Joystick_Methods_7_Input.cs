/*
 * Builds and fills the joystick's input elements from HID capabilities and reports.
 * InitializeElements expands button caps into one slot per usage and value caps into a node tree
 * of axes and value buttons, keeping capNodes index-aligned with valueCapHolders. For each report,
 * ProcessButtons asks HidNative for the pressed usages of each cap with that report ID and
 * releases the rest. ProcessValues clears that report's elements and refills them, single values
 * from the list GetData filled and multi-count values by unpacking a usage value array.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

internal partial class HidJoystick {

    /// <summary>
    /// Runs from both constructors before any parsing; when a cap array is null the matching arrays
    /// stay unset, except capNodes, which falls back to an empty array.
    /// </summary>
    private void InitializeElements()
    {
        this.usageButtonCount = 0;

        ButtonCap[] buttonCaps = HidDeviceStatus.ButtonCaps;
        List<ushort> usages = new List<ushort>();
        List<byte> reportIds = new List<byte>();
        List<HidJoystick.ButtonCapHolder> buttonHolders = new List<HidJoystick.ButtonCapHolder>();

        if(buttonCaps != null) {
            for(int i = 0; i < buttonCaps.Length; i++) {
                // Only button-page caps count. A range cap adds one slot per usage: UsageMin 1 and
                // UsageMax 12 give 12 slots with usages 1 to 12, all tagged with the cap's report
                // ID. If UsageMax is below UsageMin the count is zero or less and no slot is
                // added, though the holder still is.
                if(!HidCapsHelper.IsButtonPage(buttonCaps[i].UsagePage)) continue;

                if(buttonCaps[i].IsRange) {
                    ushort usageMin = buttonCaps[i].Range.UsageMin;
                    int usageCount = buttonCaps[i].Range.UsageMax - usageMin + 1;
                    for(int j = 0; j < usageCount; j++) {
                        this.usageButtonCount++;
                        usages.Add((ushort)(usageMin + j));
                        reportIds.Add(buttonCaps[i].ReportId);
                    }
                }
                else {
                    // Single-usage caps whose usage is not a button usage are dropped entirely,
                    // holder included.
                    if(!HidCapsHelper.IsButtonUsage(buttonCaps[i].UsagePage, buttonCaps[i].NotRange.Usage)) continue;
                    this.usageButtonCount++;
                    usages.Add(buttonCaps[i].NotRange.Usage);
                    reportIds.Add(buttonCaps[i].ReportId);
                }

                buttonHolders.Add(new HidJoystick.ButtonCapHolder(buttonCaps[i]));
            }

            this.buttonReportIds = reportIds.ToArray();
            this.buttonPressed = new bool[this.usageButtonCount];
            this.buttonUsages = usages.ToArray();
            this.buttonLoopSet = new Rewired.ButtonLoopSet(Rewired.ReInput.UserData.ConfigVars.updateLoop, this.usageButtonCount);
            this.buttonCapHolders = buttonHolders.ToArray();
        }

        ValueCap[] valueCaps = HidDeviceStatus.ValueCaps;
        if(valueCaps != null) {
            List<HidJoystick.ValueCapHolder> valueHolders = new List<HidJoystick.ValueCapHolder>();
            List<Axis2> axisList = new List<Axis2>();
            List<ButtonElement> buttonList = new List<ButtonElement>();
            List<HidJoystick.CapNode> nodes = new List<HidJoystick.CapNode>();

            for(int i = 0; i < valueCaps.Length; i++) {
                ValueCap cap = valueCaps[i];
                if(!HidCapsHelper.IsValuePage(cap.UsagePage)) continue;

                if(cap.IsRange) {
                    int dataIndexCount = cap.Range.DataIndexMax - cap.Range.DataIndexMin + 1;
                    int usageCount = cap.Range.UsageMax - cap.Range.UsageMin + 1;
                    // Usages advance per data index only when the usage span has more than one
                    // entry and equals the data index span. UsageMin 10 to 12 over data indices 4
                    // to 6 gives usages 10, 11 and 12; otherwise every data index uses UsageMin.
                    // ProcessValues repeats this test so reads use the same usages.
                    bool usagePerDataIndex = usageCount > 1 && usageCount == dataIndexCount;

                    HidJoystick.RangeNode rangeNode = new HidJoystick.RangeNode(dataIndexCount);
                    // Exactly one node is added per accepted cap, here and in the single-usage
                    // branch, matching the one holder added below; GetElement relies on this to
                    // use a holder index as node index.
                    nodes.Add(rangeNode);

                    for(int j = 0; j < dataIndexCount; j++) {
                        ushort usage = usagePerDataIndex ? (ushort)(cap.Range.UsageMin + j) : cap.Range.UsageMin;
                        int reportCount = cap.ReportCount;
                        rangeNode.Nodes[j] = new HidJoystick.ValueNode(reportCount);

                        // With a report count of zero the node has no slot, so the element is
                        // still created and listed but GetElement can never return it.
                        if(reportCount <= 1) {
                            HidElement element = CreateElement(axisList, buttonList, this.slotAxisSource, cap, usage, true, j, 0);
                            if(reportCount > 0) rangeNode.Nodes[j].Elements[0] = element;
                        }
                        else {
                            for(int k = 0; k < reportCount; k++) {
                                rangeNode.Nodes[j].Elements[k] = CreateElement(axisList, buttonList, this.slotAxisSource, cap, usage, true, j, k);
                            }
                        }
                    }
                }
                else {
                    ushort usage = cap.NotRange.Usage;
                    int reportCount = cap.ReportCount;
                    HidJoystick.ValueNode valueNode = new HidJoystick.ValueNode(reportCount);
                    nodes.Add(valueNode);

                    if(reportCount <= 1) {
                        HidElement element = CreateElement(axisList, buttonList, this.slotAxisSource, cap, usage, false, 0, 0);
                        if(reportCount > 0) valueNode.Elements[0] = element;
                    }
                    else {
                        for(int k = 0; k < reportCount; k++) {
                            valueNode.Elements[k] = CreateElement(axisList, buttonList, this.slotAxisSource, cap, usage, false, 0, k);
                        }
                    }
                }

                valueHolders.Add(new HidJoystick.ValueCapHolder(cap));
            }

            this.capNodes = nodes.ToArray();
            this.axes = axisList.ToArray();
            this.axisCount = this.axes.Length;
            this.buttonElements = buttonList.ToArray();
            this.buttonCount = this.buttonElements.Length;
            // Each value button starts with a last value of -1; ProcessValues overwrites all
            // entries after every parsed report.
            this.lastValues = new int[this.buttonElements.Length];
            for(int i = 0; i < this.lastValues.Length; i++) {
                this.lastValues[i] = -1;
            }
            this.valueCapHolders = valueHolders.ToArray();
        }

        if(this.capNodes == null) {
            this.capNodes = new HidJoystick.CapNode[0];
        }
    }

    /// <summary>
    /// Builds the element for one data index and array slot. Axis usages are tested first, so a
    /// usage that is both axis and value button becomes an Axis2 carrying the button flag. Range
    /// caps take DataIndexMin plus the range index, e.g. 4 + 2 = 6. Axes are also registered with
    /// the axis source, and null is returned when the usage is neither kind.
    /// </summary>
    private static HidElement CreateElement(List<Axis2> axisList, List<ButtonElement> buttonList, SlotAxisSource axisSource, ValueCap cap, ushort usage, bool isRange, int rangeIndex, int arrayIndex)
    {
        int dataIndex = isRange ? cap.Range.DataIndexMin + rangeIndex : cap.NotRange.DataIndex;

        if(HidCapsHelper.IsAxisUsage(cap.UsagePage, usage)) {
            Axis2 axis = new Axis2(cap.ReportId, cap.UsagePage, usage, dataIndex, cap.BitSize, cap.HasNull, cap.LogicalMin, cap.LogicalMax, cap.PhysicalMin, cap.PhysicalMax, cap.IsAbsolute, arrayIndex, HidCapsHelper.IsButtonUsage(cap.UsagePage, usage));
            axisList.Add(axis);
            axisSource.AddAxis(axis);
            return axis;
        }

        if(HidCapsHelper.IsValueButtonUsage(cap.UsagePage, usage)) {
            ButtonElement button = new ButtonElement(cap.ReportId, cap.UsagePage, usage, dataIndex, cap.BitSize, cap.HasNull, cap.LogicalMin, cap.LogicalMax, cap.PhysicalMin, cap.PhysicalMax, cap.IsAbsolute, arrayIndex);
            buttonList.Add(button);
            return button;
        }

        return null;
    }

    /// <summary>
    /// Walks node, then range slot, then array slot, returning null on any miss. Casting to uint
    /// folds the negative check into the upper bound: -1 becomes 4294967295, which is never below a
    /// length. For a single-usage node the range index is ignored, which is why ReadValue can pass
    /// -1 there.
    /// </summary>
    private HidElement GetElement(HidJoystick.CapNode[] nodes, int nodeIndex, int rangeIndex, int arrayIndex)
    {
        if((uint)nodeIndex >= (uint)nodes.Length) return null;

        HidJoystick.CapNode node = nodes[nodeIndex];
        if(node == null) return null;

        HidJoystick.ValueNode valueNode;
        if(node.IsRange) {
            HidJoystick.ValueNode[] rangeNodes = ((HidJoystick.RangeNode)node).Nodes;
            if((uint)rangeIndex >= (uint)rangeNodes.Length) return null;
            valueNode = rangeNodes[rangeIndex];
        }
        else {
            valueNode = (HidJoystick.ValueNode)node;
        }

        if((uint)arrayIndex >= (uint)valueNode.Elements.Length) return null;
        return valueNode.Elements[arrayIndex];
    }

    /// <summary>
    /// Only caps with the parsed report ID are queried, and only slots tagged with that report ID
    /// are released. The first pass marks pressed slots; the second releases unmarked slots and
    /// resets the marks for the next report.
    /// </summary>
    private unsafe void ProcessButtons(IntPtr reportData, int reportLength, IntPtr preparsedData, byte reportId, float time)
    {
        if(usageButtonCount == 0) return;

        HidJoystick.ButtonCapHolder[] holders = this.buttonCapHolders;
        if(holders == null) return;

        int maxUsageCount = usageButtonCount;
        ushort* usagesBuffer = stackalloc ushort[maxUsageCount];

        for(int i = 0; i < holders.Length; i++) {
            ButtonCap cap = holders[i].Cap;
            if(cap.ReportId != reportId) continue;

            bool isRange = cap.IsRange;
            ushort usageMin;
            ushort usageMax;
            if(isRange) {
                usageMin = cap.Range.UsageMin;
                usageMax = cap.Range.UsageMax;
            }
            else {
                usageMin = cap.NotRange.Usage;
                usageMax = usageMin;
            }

            // usageCount is in and out: the buffer capacity, the total slot count, goes in, and
            // the number of usages written comes back.
            uint usageCount = (uint)maxUsageCount;
            int status = HidNative.GetUsages(0, cap.UsagePage, cap.LinkCollection, (IntPtr)(void*)usagesBuffer, ref usageCount, preparsedData, reportData, (uint)reportLength);
            // A failed call leaves this cap's buttons unmarked, so the second pass reads them as
            // released.
            if(status != HidpStatusSuccess) continue;

            for(int j = 0; j < usageCount; j++) {
                ushort usage = usagesBuffer[j];
                if(isRange) {
                    if(usage < usageMin || usage > usageMax) continue;
                }
                else if(usage != cap.NotRange.Usage) {
                    continue;
                }

                // A usage maps to the first slot holding it, so a usage repeated across caps
                // always drives the same slot.
                int buttonIndex = ArrayTools.IndexOf(this.buttonUsages, usage);
                if(buttonIndex < 0) continue;

                this.buttonLoopSet.SetValue(buttonIndex, true, time);
                this.buttonPressed[buttonIndex] = true;
            }
        }

        // Example: report ID 1 owns slots 0 to 3 and GetUsages listed only slot 1's usage; slot 1
        // stays pressed and has its mark cleared, while slots 0, 2 and 3 are set released.
        for(int i = 0; i < usageButtonCount; i++) {
            if(this.buttonReportIds[i] != reportId) continue;
            if(this.buttonPressed[i]) {
                this.buttonPressed[i] = false;
            }
            else {
                this.buttonLoopSet.SetValue(i, false, time);
            }
        }
    }

    /// <summary>
    /// Elements of this report ID are cleared before the reads, so any value not found afterward
    /// stays in its cleared state; elements of other reports keep their readings.
    /// </summary>
    private void ProcessValues(AList<HidNative.NativeValueCap> values, IntPtr reportData, int reportLength, IntPtr preparsedData, byte reportId, float time)
    {
        if(axisCount == 0 && buttonCount == 0) return;

        HidJoystick.ValueCapHolder[] holders = this.valueCapHolders;
        if(holders == null) return;

        for(int i = 0; i < axisCount; i++) {
            if(this.axes[i].ReportId == reportId) {
                this.axes[i].Clear();
            }
        }
        for(int i = 0; i < buttonCount; i++) {
            if(this.buttonElements[i].ReportId == reportId) {
                this.buttonElements[i].Clear();
            }
        }

        for(int i = 0; i < holders.Length; i++) {
            HidJoystick.ValueCapHolder holder = holders[i];
            ValueCap cap = holder.Cap;
            if(cap.ReportId != reportId) continue;

            if(cap.IsRange) {
                // Inclusive data index span, one read per node built for the range; the usage only
                // advances when each data index has its own usage.
                uint dataIndexCount = (uint)cap.Range.DataIndexMax - (uint)cap.Range.DataIndexMin + 1u;
                ushort usage = cap.Range.UsageMin;
                bool hasMultipleUsages = cap.Range.UsageMax > usage && (uint)cap.Range.UsageMax - usage + 1u == dataIndexCount;
                for(int j = 0; j < dataIndexCount; j++) {
                    if(hasMultipleUsages) {
                        usage = (ushort)(cap.Range.UsageMin + j);
                    }
                    // The holder index i doubles as the node index, and j selects the range slot.
                    ReadValue(values, i, holder, reportLength, usage, preparsedData, reportData, j);
                }
            }
            else {
                // -1 marks a single-usage cap: FindValue then uses the cap's own data index and
                // GetElement ignores the range index.
                ReadValue(values, i, holder, reportLength, cap.NotRange.Usage, preparsedData, reportData, -1);
            }
        }

        // lastValues is refreshed for every value button, including those of other report IDs,
        // which keep their earlier values.
        for(int i = 0; i < buttonCount; i++) {
            this.lastValues[i] = this.buttonElements[i].Value;
        }
    }

    /// <summary>
    /// Multi-count caps are read as one packed array through a temporary unmanaged buffer.
    /// Single-count caps take their raw value from the GetData list by data index, so no per-usage
    /// parser call is made.
    /// </summary>
    private void ReadValue(AList<HidNative.NativeValueCap> values, int holderIndex, HidJoystick.ValueCapHolder holder, int reportLength, ushort usage, IntPtr preparsedData, IntPtr reportData, int rangeIndex)
    {
        ValueCap cap = holder.Cap;
        ushort reportCount = cap.ReportCount;

        if(reportCount > 1) {
            if(cap.BitSize <= 0) return;

            // Buffer length is the packed bit count rounded up to whole bytes: ReportCount 3 with
            // BitSize 12 is 36 bits, 4 full bytes plus 1 extra, so 5 bytes.
            int byteCount = reportCount * cap.BitSize / 8;
            int extraByte;
            if(reportCount * cap.BitSize % 8 == 0) {
                extraByte = 0;
            }
            else {
                extraByte = 1;
            }

            int bufferLength = byteCount + extraByte;

            IntPtr buffer = Marshal.AllocHGlobal(bufferLength);

            if(GetUsageValueArray(cap, reportLength, preparsedData, reportData, usage, reportCount, bufferLength, buffer))
            {
                ParseValueArray(holderIndex, cap.UsagePage, usage, rangeIndex, reportCount, buffer, bufferLength, cap.BitSize);
            }
            Marshal.FreeHGlobal(buffer);
            return;
        }

        uint value;
        if(FindValue(values, cap, rangeIndex, out value)) {
            SetValue(holderIndex, cap.UsagePage, usage, value, rangeIndex, 0);
        }
    }

    /// <summary>
    /// Range caps look for DataIndexMin plus the range index, capped at DataIndexMax; single caps
    /// use their own data index. The first matching entry wins, and false leaves the element in its
    /// cleared state.
    /// </summary>
    private bool FindValue(AList<HidNative.NativeValueCap> values, ValueCap cap, int rangeIndex, out uint result)
    {
        int count = values._count;
        int dataIndex;
        if(rangeIndex >= 0) {
            dataIndex = UnityEngine.Mathf.Min(cap.Range.DataIndexMin + rangeIndex, (int)cap.Range.DataIndexMax);
        }
        else {
            dataIndex = cap.NotRange.DataIndex;
        }

        for(int i = 0; i < count; i++) {
            if(values._items[i].DataIndex == dataIndex) {
                result = values[i].RawValue;
                return true;
            }
        }

        result = 0;
        return false;
    }

    /// <summary>
    /// Turns the parser status into a bool; any status other than success gives false.
    /// </summary>
    private bool TryGetUsageValue(ValueCap cap, int reportLength, IntPtr preparsedData, IntPtr reportData, ushort usage, out uint value)
    {
        int status = HidNative.GetUsageValue(0, cap.UsagePage, cap.LinkCollection, usage, out value, preparsedData, reportData, (uint)reportLength);
        if(status == HidpStatusSuccess) return true;
        return false;
    }

    private bool TryGetScaledUsageValue(ValueCap cap, int reportLength, IntPtr preparsedData, IntPtr reportData, ushort usage, out int value)
    {
        int status = HidNative.GetScaledUsageValue(0, cap.UsagePage, cap.LinkCollection, usage, out value, preparsedData, reportData, (uint)reportLength);
        if(status == HidpStatusSuccess) return true;
        return false;
    }

    private bool GetUsageValueArray(ValueCap cap, int reportLength, IntPtr preparsedData, IntPtr reportData, ushort usage, int count, int length, IntPtr usageValueBuffer)
    {
        int status = HidNative.GetUsageValueArray(0, cap.UsagePage, cap.LinkCollection, usage, usageValueBuffer, (ushort)length, preparsedData, reportData, (uint)reportLength);
        if(status == HidpStatusSuccess) return true;
        return false;
    }

    /// <summary>
    /// Fills the reused list with every data entry the parser finds in one report. The list is
    /// cleared first so entries of the previous report cannot be matched by FindValue; on failure
    /// or zero entries it stays empty.
    /// </summary>
    private static unsafe bool GetData(IntPtr data, int dataLength, IntPtr preparsedData, AList<HidNative.NativeValueCap> currentCapsValues, NativeBuffer reserveReportBuffer)
    {
        // Ensure old list is cleared
        currentCapsValues.Clear();

        // Ensure the buffer is large enough to extract all possible values
        int maxDataCount = HidNative.MaxDataListLength(0, preparsedData);
        // Eight bytes are reserved per entry, e.g. a maximum of 20 entries needs 160 bytes; the
        // buffer only grows, so later reports reuse it.
        int bufferLength = maxDataCount * 8;
        if(reserveReportBuffer.Length < bufferLength)
            reserveReportBuffer.Resize(bufferLength, false);

        IntPtr reserveReportBufferPointer = reserveReportBuffer.Pointer;

        uint length = (uint)maxDataCount;
        int status = HidNative.GetData(0, reserveReportBufferPointer, ref length, preparsedData, data, (uint)dataLength);

        if(status == HidpStatusSuccess && length > 0) {
            HidNative.NativeValueCap* items = (HidNative.NativeValueCap*)(void*)reserveReportBufferPointer;
            for(int i = 0; i < length; i++) {
                currentCapsValues.Add(items[i]);
            }
        }

        if(status == HidpStatusSuccess) return true;
        return false;
    }

    /// <summary>
    /// Tests axis usage before value-button usage, the same order as CreateElement, so the setter
    /// chosen matches the element type built for the slot.
    /// </summary>
    private void SetValue(int holderIndex, ushort usagePage, ushort usage, uint value, int rangeIndex, int arrayIndex)
    {
        if(HidCapsHelper.IsAxisUsage(usagePage, usage)) {
            SetAxisValue(holderIndex, usagePage, usage, rangeIndex, arrayIndex, value);
        }
        else if(HidCapsHelper.IsValueButtonUsage(usagePage, usage)) {
            SetButtonValue(holderIndex, usagePage, usage, rangeIndex, arrayIndex, value);
        }
    }

    /// <summary>
    /// Unpacks reportCount fields of bitSize bits each from a bit-packed buffer, reading bits least
    /// significant first. Field i starts at bit i * bitSize: with bitSize 12, field 1 takes the
    /// high four bits of byte 1 and all of byte 2. Only the first four bytes of a field reach the
    /// uint, so wider fields are cut to 32 bits.
    /// </summary>
    private unsafe void ParseValueArray(int holderIndex, ushort usagePage, ushort usage, int rangeIndex, ushort reportCount, IntPtr buffer, int bufferLength, ushort bitSize)
    {
        if(reportCount <= 1 || bufferLength <= 0) return;
        if(bitSize == 0) return;

        int byteCount = bitSize / 8;
        if(bitSize % 8 != 0) byteCount += 1;

        byte* source = (byte*)(void*)buffer;
        byte* bytes = stackalloc byte[byteCount];
        int valueByteCount = Math.Min(4, byteCount);

        for(ushort i = 0; i < reportCount; i++) {
            for(int j = 0; j < byteCount; j++) {
                bytes[j] = 0;
            }

            int bitOffset = i * bitSize;
            for(int k = 0; k < bitSize; k++) {
                int sourceBit = bitOffset + k;
                if((source[sourceBit / 8] & (1 << (sourceBit % 8))) != 0) {
                    bytes[k / 8] = (byte)(bytes[k / 8] | (byte)(1 << (k % 8)));
                }
            }

            uint value = 0;
            byte* valueBytes = (byte*)&value;
            // Bytes are copied in memory order, so on a little-endian machine byte 0 becomes the
            // least significant byte.
            for(int m = 0; m < valueByteCount; m++) {
                valueBytes[m] = bytes[m];
            }

            if(HidCapsHelper.IsAxisUsage(usagePage, usage)) {
                SetAxisValue(holderIndex, usagePage, usage, rangeIndex, i, value);
            }
            else if(HidCapsHelper.IsValueButtonUsage(usagePage, usage)) {
                SetButtonValue(holderIndex, usagePage, usage, rangeIndex, i, value);
            }
        }
    }

    /// <summary>
    /// The as cast gives null when the slot is empty or holds a ButtonElement, so a mismatched slot
    /// is skipped without error.
    /// </summary>
    private void SetAxisValue(int holderIndex, ushort usagePage, ushort usage, int rangeIndex, int arrayIndex, uint value)
    {
        Axis2 axis = GetElement(this.capNodes, holderIndex, rangeIndex, arrayIndex) as Axis2;
        if(axis == null) return;

        axis.RawValue = value;
    }

    private void SetButtonValue(int holderIndex, ushort usagePage, ushort usage, int rangeIndex, int arrayIndex, uint value)
    {
        ButtonElement button = GetElement(this.capNodes, holderIndex, rangeIndex, arrayIndex) as ButtonElement;
        if(button == null) return;

        button.RawValue = value;
    }

    private void OnReportReceived(IntPtr reportData, int reportLength, int reportCount, float time)
    {
        // The total length is the per-report length times the count, and UpdateValue parses each
        // report in the buffer in turn.
        UpdateValue(reportData, reportLength * reportCount, reportCount, reportLength, time);
    }

    /// <summary>
    /// Renders bytes as lowercase hex with no zero padding, comma separated: {1, 255} gives "0x1,
    /// 0xff", and null gives an empty string.
    /// </summary>
    private string FormatBytes(byte[] a)
    {
        if(a == null) return string.Empty;
        string b = "";
        for(int i = 0; i < a.Length; ++i) {
            if(i > 0) b += ", ";
            b += "0x" + a[i].ToString("x");
        }
        return b;
    }

    /// <summary>
    /// Maps HID parser status codes to their names; 0x110000, the HidpStatusSuccess value, gives
    /// HIDP_STATUS_SUCCESS, and any other unlisted code gives "Unknown: 0x" plus its lowercase hex.
    /// </summary>
    private static string GetStatusName(uint a)
    {
        switch(a) {
            case 0x00110000u:
                return "HIDP_STATUS_SUCCESS";
            case 0x80110001u:
                return "HIDP_STATUS_NULL";
            case 0xC0110001u:
                return "HIDP_STATUS_INVALID_PREPARSED_DATA";
            case 0xC0110002u:
                return "HIDP_STATUS_INVALID_REPORT_TYPE";
            case 0xC0110003u:
                return "HIDP_STATUS_INVALID_REPORT_LENGTH";
            case 0xC0110004u:
                return "HIDP_STATUS_USAGE_NOT_FOUND";
            case 0xC0110005u:
                return "HIDP_STATUS_VALUE_OUT_OF_RANGE";
            case 0xC0110006u:
                return "HIDP_STATUS_BAD_LOG_PHY_VALUES";
            case 0xC0110007u:
                return "HIDP_STATUS_BUFFER_TOO_SMALL";
            case 0xC0110008u:
                return "HIDP_STATUS_INTERNAL_ERROR";
            case 0xC0110009u:
                return "HIDP_STATUS_I8042_TRANS_UNKNOWN";
            case 0xC011000Au:
                return "HIDP_STATUS_INCOMPATIBLE_REPORT_ID";
            case 0xC011000Bu:
                return "HIDP_STATUS_NOT_VALUE_ARRAY";
            case 0xC011000Cu:
                return "HIDP_STATUS_IS_VALUE_ARRAY";
            case 0xC011000Du:
                return "HIDP_STATUS_DATA_INDEX_NOT_FOUND";
            case 0xC011000Eu:
                return "HIDP_STATUS_DATA_INDEX_OUT_OF_RANGE";
            case 0xC011000Fu:
                return "HIDP_STATUS_BUTTON_NOT_PRESSED";
            case 0xC0110010u:
                return "HIDP_STATUS_REPORT_DOES_NOT_EXIST";
            case 0xC0110020u:
                return "HIDP_STATUS_NOT_IMPLEMENTED";
            default:
                return "Unknown: 0x" + a.ToString("x");
        }
    }
}
