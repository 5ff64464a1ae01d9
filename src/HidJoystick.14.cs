/*
 * Turns raw HID input reports into button states, axis raw values and hat angles for one joystick.
 * At construction, BuildElements walks the device's button and value capabilities. It builds
 * per-button usage and report-ID arrays, and creates AxisEntry and HidHatSwitchItem objects,
 * registering the axes with RawAxisMapper. It also builds a tree of ElementGroup objects indexed
 * in the same order as the kept value capabilities. Reports reach UpdateValue either from the
 * HidInputReader callback, which Update polls, or from an outside caller. Each report is then
 * parsed with the device's preparsed data: ReadReportData fills the shared _usageList,
 * UpdateButtons presses and releases buttons, and UpdateValues clears and refills the elements of
 * that report ID. UpdateFinished clears the per-frame button flags of the current loop set.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

internal class HidJoystick : wNYxUPDWNzFQYiwmmoVftmlBaPn, IDisposable, hGcpWDQtWHHvYhgnWIKCFkzpoHPH, fBeSevHEwidvZEiRrchxLFxvVQPr {

    private const int HidpStatusSuccess = 0x110000; // HIDP_STATUS_SUCCESS

    private int joystickId;
    private JoystickSourceType joystickSourceType;
    private nint joystickSourceHandle;
    /// <summary>
    /// Report ID carrying each button, parallel to buttonUsages by button index; UpdateButtons uses
    /// it so only buttons of the report being parsed can be released.
    /// </summary>
    private byte[] buttonReportIds;
    /// <summary>
    /// Scratch flag per button index, set while one report is parsed and reset during the release
    /// pass of that same report.
    /// </summary>
    private bool[] buttonPressed;
    private AxisEntry[] axisEntries;
    private HidHatSwitchItem[] hatItems;
    /// <summary>
    /// One angle per hat item, filled with -1 in BuildElements until the first report is parsed,
    /// then copied from each HidHatSwitchItem.Angle.
    /// </summary>
    private int[] axisValues;
    private int buttonCount;
    private int axisEntryCount;
    private int hatItemCount;
    private ButtonLoopSet buttonLoop;
    private ButtonCapture[] buttonCaptures;
    private ValueCapture[] valueCaptures;
    /// <summary>
    /// One group per kept value capability, in the same order as valueCaptures, so a capability's
    /// index doubles as the group index passed to FindElement.
    /// </summary>
    private ElementGroup[] elementGroups;
    private ushort[] buttonUsages;
    private RawAxisMapper _valueArrayBuilder;
    /// <summary>
    /// Created only by the public constructor and only for the doMHEZjvwcYegRutoYaUtPxZAuv source
    /// type; null in every other case.
    /// </summary>
    private readonly HidInputReader _idf;
    /// <summary>
    /// Reused for every report: ReadReportData clears and refills it, then FindUsageValue scans it
    /// by data index.
    /// </summary>
    private readonly AList<HidApi.HidUsageValue> _usageList;
    /// <summary>
    /// Native buffer starting at zero bytes; ReadReportData grows it to the size the preparsed data
    /// needs and never shrinks it.
    /// </summary>
    private NativeBuffer _iocBuffer;
    private bool _isDisposed;
    
    public int JoystickId { get { return joystickId; } }
    public JoystickSourceType SourceType { get { return joystickSourceType; } }
    public nint SourceHandle { get { return joystickSourceHandle; } }
    /// <summary>
    /// Reads the effective values of whichever loop set is current, so the array returned depends
    /// on the last SetUpdateLoop call made in Update.
    /// </summary>
    public bool[] ButtonStates { get { return buttonLoop.Current.effectiveValue; } }
    public int[] AxisValues { get { return axisValues; } }
    public int ValueCount { get { return buttonCount; } }
    public int ButtonElementCount { get { return axisEntryCount; } }
    public int AxisElementCount { get { return hatItemCount; } }
    public bool HasElements { get { return buttonCount > 0 || axisEntryCount > 0 || hatItemCount > 0; } }
    public bool SupportsRumble { get { return false; } }
    public int PovCount { get { return 0; } }
    public Rewired.InputSource InputSourceType { get { return (Rewired.InputSource)5; } }
    public KTChiwdxGubOKbIpLiZAWSTaCtKj InputDescriptor { get { return _valueArrayBuilder; } }

    /// <summary>
    /// BuildElements must run before Finish so every axis is already added to the mapper. A failed
    /// open is only logged, and the object stays usable.
    /// </summary>
    public HidJoystick(int joystickId, JoystickSourceType joystickSourceType, nint joystickSourceHandle, CofPdVRRoFVAFhLLEcbYdFAbidm hidDevice) : base(hidDevice) {
        _usageList = new AList<HidApi.HidUsageValue>();
        _iocBuffer = new NativeBuffer(0);
        
        this.joystickId = joystickId;
        this.joystickSourceType = joystickSourceType;
        this.joystickSourceHandle = joystickSourceHandle;
        
        _valueArrayBuilder = new RawAxisMapper();
        BuildElements();
        _valueArrayBuilder.Finish();
        
        HidDeviceHandle.OpenDevice();
        if(!HidDeviceHandle.IsOpen) {
            Rewired.Logger.LogError("Failed to open HID device for reading. This device (" + ProductName + ") may not function.");
        }

        // Only this source type reads through its own HidInputReader, whose callback feeds
        // OnInputReceived; Update polls it each frame.
        if(joystickSourceType == JoystickSourceType.doMHEZjvwcYegRutoYaUtPxZAuv) {
            _idf = new HidInputReader(HidDeviceHandle.DevicePath, HidDeviceHandle.Caps.InputReportByteLength, ProductName, new HidInputReader.InputReportCallback(OnInputReceived));
        }
    }

    /// <summary>
    /// Used by Create. It builds the same element tables but neither opens the device nor creates a
    /// reader, and the source handle keeps its default of zero.
    /// </summary>
    private HidJoystick(int joystickId, JoystickSourceType joystickSourceType, CofPdVRRoFVAFhLLEcbYdFAbidm hidDevice) : base(hidDevice) {
        _usageList = new AList<HidApi.HidUsageValue>();
        _iocBuffer = new NativeBuffer(0);
        
        this.joystickId = joystickId;
        this.joystickSourceType = joystickSourceType;
        
        _valueArrayBuilder = new RawAxisMapper();
        BuildElements();
        _valueArrayBuilder.Finish();
    }

    /// <summary>
    /// length is the total byte count, holding reportCount reports of reportLength bytes each. A
    /// disposed joystick or a non-positive length returns at once.
    /// </summary>
    public void UpdateValue(nint pReadData, int length, int reportCount, int reportLength, float time) {

        if(_isDisposed) return;
        if(length <= 0) { return; }

        bool release = false;
        nint preparsedData = System.IntPtr.Zero;

        try {
            try {

                // For source types other than the reader type, a closed device is opened just for
                // this call and closed again in the finally block. For the reader type it is never
                // reopened here, so a closed device ends the call.
                if(!HidDeviceHandle.IsOpen) {
                    if(joystickSourceType != JoystickSourceType.doMHEZjvwcYegRutoYaUtPxZAuv) {
                        HidDeviceHandle.OpenDevice();
                    }
                    if(!HidDeviceHandle.IsOpen) { return; }
                    release = true; // opened only for this read
                }

                // Preparsed data is fetched on each call and freed in the finally block. If it
                // cannot be fetched, nothing is parsed.
                if(!HidApi.GetPreparsedData(HidDeviceHandle.Handle, ref preparsedData)) { return; }

                // The data holds reportCount reports of reportLength bytes each; each is parsed in turn.
                for(int r = 0; r < Math.Max(1, reportCount); r++) {
                    // Example: reportCount 3 and reportLength 16 give report offsets 0, 16 and 32.
                    // A reportCount of 0 still parses one report at pReadData because of Math.Max.
                    nint pReport = pReadData + r * reportLength;

                    // The first byte of each report is taken as its report ID and matched against
                    // each capability's ReportID; with reportLength 0 the ID is 0.
                    byte reportId = reportLength > 0 ? Marshal.ReadByte(pReport, 0) : (byte)0;

                    // Order matters: _usageList must be filled from this report before
                    // UpdateValues looks single values up in it.
                    ReadReportData(pReport, reportLength, preparsedData, _usageList, _iocBuffer);
                    UpdateButtons(pReport, reportLength, preparsedData, reportId, time);
                    UpdateValues(_usageList, pReport, reportLength, preparsedData, reportId, time);
                }

            } catch {
            }
        } finally {
            // Each cleanup step has its own try, so a failure while freeing the preparsed data
            // does not skip closing a device opened for this read.
            try { 
                if(preparsedData != System.IntPtr.Zero) HidApi.FreePreparsedData(preparsedData);
            } catch { }
            
            try {
                if(release) HidDeviceHandle.CloseDevice();
            } catch { }
        }
    }

    /// <summary>
    /// The button loop is switched before the reader is polled, so button values written after the
    /// switch go to the set of this update loop.
    /// </summary>
    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);
        buttonLoop.SetUpdateLoop(updateLoop);
        
        if(joystickSourceType == JoystickSourceType.doMHEZjvwcYegRutoYaUtPxZAuv) {
            if(_idf != null) {
                _idf.Poll();
            }
        }
    }

    /// <summary>
    /// Only the current loop set is cleared, and it should run once each update has finished.
    /// </summary>
    public override void UpdateFinished() {
        buttonLoop.Current.ClearWasTrueThisFrame();
    }

    public override void Acquire() {
    }

    public override void Unacquire() {
    }

    /// <summary>
    /// Reports the connection state rather than whether the handle is open, so a device that failed
    /// to open can still count as attached.
    /// </summary>
    public override bool IsAttached() {
        return HidDeviceHandle.IsConnected;
    }

    public void SetJoystickId(int joystickId) {
        this.joystickId = joystickId;
    }

    public void SetJoystickSourceHandle(nint joystickSourceHandle) {
        this.joystickSourceHandle = joystickSourceHandle;
    }

    #region NativeMap

    /// <summary>
    /// Button indices are assigned in capability order, and index i always refers to usages[i] and
    /// reportIds[i]. Value capabilities produce groups in their own order.
    /// </summary>
    private void BuildElements() {
        buttonCount = 0;

        HidButtonCaps[] caps = HidDeviceHandle.ButtonCaps;
        List<ushort> usages = new List<ushort>();

        // Buttons
        if(caps != null) {
            List<byte> reportIds = new List<byte>();
            List<ButtonCapture> cl = new List<ButtonCapture>();
            for(int i = 0; i < caps.Length; i++) {
                // Capabilities on usage pages rejected by
                // dOUhiodzJYTAMgighCAEkVmCoswA.IsInSecondaryGroup add no buttons and no
                // ButtonCapture.
                if(!dOUhiodzJYTAMgighCAEkVmCoswA.IsInSecondaryGroup(caps[i].UsagePage)) continue;
                if(caps[i].IsRange) {
                    ushort minUsage = caps[i].Range.UsageMin;
                    ushort maxUsage = caps[i].Range.UsageMax;
                    // A range expands into one button per usage. Example: UsageMin 1 and UsageMax
                    // 12 give 12 buttons with usages 1 to 12, all carrying this capability's
                    // ReportID.
                    int usageCount = maxUsage - minUsage + 1;
                    for(int x = 0; x < usageCount; x++) {
                        buttonCount++;
                        usages.Add((ushort)(minUsage + x));
                        reportIds.Add(caps[i].ReportID);
                    }
                } else {
                    ushort usage = caps[i].NotRange.Usage;
                    // Single-usage capabilities must also pass MatchesSecondary; ranges are not
                    // checked per usage.
                    if(!dOUhiodzJYTAMgighCAEkVmCoswA.MatchesSecondary(caps[i].UsagePage, usage)) continue;
                    buttonCount++;
                    usages.Add(usage);
                    reportIds.Add(caps[i].ReportID);
                }
                // Only capabilities that passed the filters reach here, so buttonCaptures holds
                // just the kept ones.
                cl.Add(new ButtonCapture(caps[i]));
            }
            buttonReportIds = reportIds.ToArray();
            buttonPressed = new bool[buttonCount];
            buttonUsages = usages.ToArray();
            buttonLoop = new ButtonLoopSet(ReInput.UserData.ConfigVars.updateLoop, buttonCount);
            buttonCaptures = cl.ToArray();
        }

        // Values
        HidValueCaps[] valueCaps = HidDeviceHandle.ValueCaps;
        if(valueCaps != null) {
            List<ValueCapture> vl = new List<ValueCapture>();
            List<AxisEntry> axisEntryList = new List<AxisEntry>();
            List<HidHatSwitchItem> hatItemList = new List<HidHatSwitchItem>();
            List<ElementGroup> groups = new List<ElementGroup>();

            for(int i = 0; i < valueCaps.Length; i++) {
                HidValueCaps cap = valueCaps[i];
                if(!dOUhiodzJYTAMgighCAEkVmCoswA.IsInAnyGroup(cap.UsagePage)) continue;

                if(cap.IsRange) {
                    // dataCount follows the data-index span. Usages advance with the data index
                    // only when the usage span equals it and is more than one. Example:
                    // DataIndexMin 4, DataIndexMax 6, UsageMin 10 and UsageMax 12 give usages 10,
                    // 11 and 12. A single usage repeats 10 for all three.
                    int dataCount = cap.Range.DataIndexMax - cap.Range.DataIndexMin + 1;
                    int usageCount = cap.Range.UsageMax - cap.Range.UsageMin + 1;
                    bool usagePerData = usageCount > 1 && usageCount == dataCount;

                    RangeGroup rangeGroup = new RangeGroup(dataCount);
                    groups.Add(rangeGroup);
                    for(int j = 0; j < dataCount; j++) {
                        ushort usage = usagePerData ?
                            (ushort)(cap.Range.UsageMin + j) :
                            cap.Range.UsageMin;
                        int reportCount = cap.ReportCount;
                        // Each data index gets its own SingleGroup sized by ReportCount. A count
                        // above one means an array of values under one usage, one element per slot
                        // x.
                        rangeGroup.Groups[j] = new SingleGroup(reportCount);
                        if(reportCount > 1) {
                            for(int x = 0; x < reportCount; x++) {
                                rangeGroup.Groups[j].Elements[x] = CreateElement(axisEntryList, hatItemList, _valueArrayBuilder, cap, usage, true, j, x);
                            }
                        } else {
                            // With a ReportCount of 0 or 1 the element is still created and
                            // registered in the lists and mapper, but it is stored only when the
                            // group has a slot for it.
                            HidReportItem item = CreateElement(axisEntryList, hatItemList, _valueArrayBuilder, cap, usage, true, j, 0);
                            if(reportCount > 0) rangeGroup.Groups[j].Elements[0] = item;
                        }
                    }
                } else {
                    ushort usage = cap.NotRange.Usage;
                    int reportCount = cap.ReportCount;
                    SingleGroup singleGroup = new SingleGroup(reportCount);
                    groups.Add(singleGroup);
                    if(reportCount > 1) {
                        for(int x = 0; x < reportCount; x++) {
                            singleGroup.Elements[x] = CreateElement(axisEntryList, hatItemList, _valueArrayBuilder, cap, usage, false, 0, x);
                        }
                    } else {
                        HidReportItem item = CreateElement(axisEntryList, hatItemList, _valueArrayBuilder, cap, usage, false, 0, 0);
                        if(reportCount > 0) singleGroup.Elements[0] = item;
                    }
                }

                // Added in the same pass as the group, so valueCaptures[i] and elementGroups[i]
                // stay aligned; skipped capabilities add to neither.
                vl.Add(new ValueCapture(cap));
            }

            elementGroups = groups.ToArray();
            axisEntries = axisEntryList.ToArray();
            axisEntryCount = axisEntries.Length;
            hatItems = hatItemList.ToArray();
            hatItemCount = hatItems.Length;
            axisValues = new int[hatItems.Length];
            for(int i = 0; i < axisValues.Length; i++) {
                axisValues[i] = -1;
            }
            valueCaptures = vl.ToArray();
        }

        // Keeps FindElement working when the device reports no value capabilities.
        if(elementGroups == null) {
            elementGroups = new ElementGroup[0];
        }
    }
    
    /// <summary>
    /// Uses the HID parser's GetUsages to list the pressed usages per capability, maps each usage
    /// to a button index, then releases the buttons of this report that were not listed. The stack
    /// buffer holds buttonCount usages, the most any capability can report.
    /// </summary>
    private unsafe void UpdateButtons(nint pReport, int length, nint preparsedData, byte reportId, float time) {
        if(buttonCount == 0) return;

        ButtonCapture[] captures = buttonCaptures;
        if(captures == null) return;

        int maxUsages = buttonCount;
        ushort* usageBuffer = stackalloc ushort[maxUsages];

        for(int i = 0; i < captures.Length; i++) {
            HidButtonCaps cap = captures[i].Caps;
            if(cap.ReportID != reportId) continue;
            bool isRange = cap.IsRange;
            ushort min;
            ushort max;
            if(isRange) {
                min = cap.Range.UsageMin;
                max = cap.Range.UsageMax;
            } else {
                min = cap.NotRange.Usage;
                max = min;
            }

            // In/out count: capacity going in, number of usages returned coming out. It is reset
            // for each capability because the call overwrites it.
            uint usageCount = (uint)maxUsages;
            int status = HidApi.GetUsages(0, cap.UsagePage, cap.LinkCollection, (IntPtr)usageBuffer, ref usageCount, preparsedData, pReport, (uint)length);
            if(status != HidpStatusSuccess) continue;

            // GetUsages works by page and link collection, so it can return usages outside this
            // capability; those are skipped before lookup.
            for(int x = 0; x < usageCount; x++) {
                ushort usage = usageBuffer[x];
                if(isRange) {
                    if(usage < min || usage > max) continue;
                } else {
                    if(usage != cap.NotRange.Usage) continue;
                }
                int index = ArrayTools.IndexOf(buttonUsages, usage);
                if(index < 0) continue;
                buttonLoop.SetValue(index, true, time);
                buttonPressed[index] = true;
            }
        }

        // Release buttons on this report that were not reported as pressed
        for(int i = 0; i < buttonCount; i++) {
            if(buttonReportIds[i] != reportId) continue;
            if(!buttonPressed[i]) {
                buttonLoop.SetValue(i, false, time);
            } else {
                buttonPressed[i] = false;
            }
        }
    }

    /// <summary>
    /// Elements of this report ID are cleared first, so values missing from the report do not keep
    /// stale data. Each kept capability is then read, with its index serving as the group index.
    /// </summary>
    private void UpdateValues(AList<HidApi.HidUsageValue> usages,
                              nint pReport,
                              int length,
                              nint preparsedData,
                              byte reportId,
                              float time) {
        
        if(axisEntryCount == 0 && hatItemCount == 0) return;

        ValueCapture[] capInfo = valueCaptures;
        if(capInfo == null) return;

        for(int i = 0; i < axisEntryCount; i++) {
            if(axisEntries[i].ReportId == reportId) {
                axisEntries[i].Clear();
            }
        }
        for(int i = 0; i < hatItemCount; i++) {
            if(hatItems[i].ReportId == reportId) {
                hatItems[i].Clear();
            }
        }

        for(int i = 0; i < capInfo.Length; i++) {
            var cap = capInfo[i];
            var info = cap.Caps;
            if(info.ReportID != reportId) continue;
            if(info.IsRange) {
                uint usageRange = (uint)info.Range.DataIndexMax - (uint)info.Range.DataIndexMin + 1;
                ushort min = info.Range.UsageMin;
                // Mirrors the usage rule of BuildElements, so each range slot j reads the same
                // usage that its element was built with.
                bool minMaxDiff = info.Range.UsageMax > min && (uint)info.Range.UsageMax - (uint)min + 1 == usageRange;
                for(int j = 0; j < usageRange; j++) {
                    if(minMaxDiff) min = (ushort)(info.Range.UsageMin + j);
                    ReadValue(usages, i, cap, length, min, preparsedData, pReport, j);
                }
            } else {
                ReadValue(usages, i, cap, length, info.NotRange.Usage, preparsedData, pReport, -1);
            }
        }

        // Runs after every parsed report, recomputing all hat angles, including those of hats on
        // other report IDs.
        for(int i = 0; i < hatItemCount; i++) {
            axisValues[i] = hatItems[i].Angle;
        }
    }

    /// <summary>
    /// elementIndex is the range slot, or -1 for a single-usage capability. It becomes the array
    /// index for FindElement, and the element index within the group is 0 for single values or the
    /// value's position for arrays.
    /// </summary>
    private void ReadValue(AList<HidApi.HidUsageValue> usages, int groupIndex, ValueCapture capture, int length, ushort usage, nint preparsedData, nint pReport, int elementIndex) {

        HidValueCaps axisInfo = capture.Caps;
        ushort reportCount = axisInfo.ReportCount;

        if(reportCount > 1) { // array

            if(axisInfo.BitSize <= 0) return;

            // Rounds the packed bit count up to whole bytes. Example: ReportCount 3 and BitSize 10
            // give 30 bits, which is 3 bytes plus 1.
            int usageReturnLen = (reportCount * axisInfo.BitSize / 8 + ((reportCount * axisInfo.BitSize % 8 == 0) ? 0 : 1));
            nint valueBuffer = Marshal.AllocHGlobal(usageReturnLen);
            if(GetUsageValueArray(axisInfo, length, preparsedData, pReport, usage, reportCount, usageReturnLen, valueBuffer)) {
                ReadValueArray(groupIndex, axisInfo.UsagePage, usage, elementIndex, reportCount, valueBuffer, usageReturnLen, axisInfo.BitSize);
            }
            Marshal.FreeHGlobal(valueBuffer);

        } else { // single-usage

            uint returnValue;
            if(FindUsageValue(usages, axisInfo, elementIndex, out returnValue)) {
                SetElementValue(groupIndex, axisInfo.UsagePage, usage, returnValue, elementIndex, 0);
            }

        }
    }

    /// <summary>
    /// For a range, the data index is DataIndexMin plus the slot, capped at DataIndexMax; for
    /// example, min 4, max 6 and slot 5 give 9, which is capped to 6. The first entry with that
    /// data index wins. When none matches, false is returned and the element keeps its cleared
    /// state.
    /// </summary>
    private bool FindUsageValue(AList<HidApi.HidUsageValue> usages, HidValueCaps axisInfo, int elementIndex, out uint returnValue) {

        int len = usages._count;
        int dataIndex;
        if(elementIndex >= 0) {
            var axisRange = axisInfo.Range;
            dataIndex = Mathf.Min(axisRange.DataIndexMin + elementIndex, (int)axisInfo.Range.DataIndexMax);
        } else {
            dataIndex = axisInfo.NotRange.DataIndex;
        }
        for(int i = 0; i < len; i++) {
            if(usages._items[i].DataIndex == dataIndex) {
                returnValue = usages[i].RawValue;
                return true;
            }
        }
        returnValue = 0;
        return false;
    }

    private bool GetUsageValueArray(HidValueCaps capInfo, int length, nint preparsedData, nint pReport, ushort usage, int reportCount, int usageReturnLen, nint valueBuffer) {
        int status = HidApi.GetUsageValueArray(0, capInfo.UsagePage, capInfo.LinkCollection, usage, valueBuffer, (ushort)usageReturnLen, preparsedData, pReport, (uint)length);
        if(status == HidpStatusSuccess) return true;
        return false;
    }

    /// <summary>
    /// Asks the parser for the largest data list this device can produce and sizes the buffer at 8
    /// bytes per HidUsageValue entry. maxLen goes in as the capacity and comes back as the number
    /// of entries written.
    /// </summary>
    private static unsafe bool ReadReportData(nint pReport, int length, nint preparsedData, AList<HidApi.HidUsageValue> usages, NativeBuffer dataBuffer) {
        usages.Clear();

        int usageReturnLen = HidApi.MaxDataListLength(0, preparsedData);
        int usageArrayByteLen = usageReturnLen * 8;
        if(dataBuffer.Length < usageArrayByteLen) {
            dataBuffer.Resize(usageArrayByteLen, false);
        }

        nint usageArray = dataBuffer.Pointer;
        uint maxLen = (uint)usageReturnLen;
        int status = HidApi.GetData(0, usageArray, ref maxLen, preparsedData, pReport, (uint)length);
        if(status == HidpStatusSuccess && maxLen > 0) {
            HidApi.HidUsageValue* usagesReturned = (HidApi.HidUsageValue*)usageArray;
            for(int u = 0; u < maxLen; u++) {
                usages.Add(usagesReturned[u]);
            }
        }
        if(status == HidpStatusSuccess) return true;
        return false;
    }

    /// <summary>
    /// Uses the same test order as CreateElement, MatchesAny before IsSpecialPair, so the type each
    /// setter expects is the type that was built for that usage.
    /// </summary>
    private void SetElementValue(int groupIndex, ushort usagePage, ushort usage, uint returnValue, int arrayIndex, int elementIndex) {
        if(dOUhiodzJYTAMgighCAEkVmCoswA.MatchesAny(usagePage, usage)) {
            SetAxisEntryValue(groupIndex, usagePage, usage, arrayIndex, elementIndex, returnValue);
        } else if(dOUhiodzJYTAMgighCAEkVmCoswA.IsSpecialPair(usagePage, usage)) {
            SetHatItemValue(groupIndex, usagePage, usage, arrayIndex, elementIndex, returnValue);
        }
    }

    /// <summary>
    /// Unpacks reportCount values of bitDepth bits each from the packed buffer. Example: bitDepth
    /// 10 and value i = 1 start at bit 10, so byte 1 at offset 2. Destination byte 0 takes source
    /// bits 10 to 17 and byte 1 takes bits 18 to 19.
    /// </summary>
    private unsafe void ReadValueArray(int groupIndex, ushort usagePage, ushort usage, int arrayIndex, ushort reportCount, nint valueBuffer, int byteLen, ushort bitDepth) {

        if(reportCount <= 1 || byteLen <= 0) return;

        if(bitDepth == 0) return;

        int bytesPerValue = bitDepth / 8;
        if(bitDepth % 8 != 0) bytesPerValue++;

        // Only the first four bytes fit into the uint result; higher bytes of wider values are
        // dropped.
        int bytesToCopy = System.Math.Min(4, bytesPerValue);
        byte* sourceBytes = (byte*)valueBuffer;
        byte* valueBytes = stackalloc byte[bytesPerValue];

        for(ushort i = 0; i < reportCount; i++) {

            // valueBytes is reused across values and must be zeroed, because bits are only ever
            // ORed in.
            for(int b = 0; b < bytesPerValue; b++) {
                valueBytes[b] = 0;
            }

            int startBit = i * bitDepth;
            int startByte = startBit / 8;
            int bitOffset = startBit - (startByte * 8);
            int remainingBits = bitDepth;

            for(int b = 0; b < bytesPerValue; b++) {
                int bitCount = System.Math.Min(8, remainingBits);
                int destBit = 0;
                // Each destination bit is read from its own packed source position, so bits of an
                // unaligned value that cross a byte boundary land in the right destination byte.
                for(int bit = 0; bit < bitCount; bit++) {
                    int srcBit = startByte * 8 + bitOffset + b * 8 + bit;
                    if((sourceBytes[srcBit >> 3] & (1 << (srcBit & 7))) != 0) {
                        valueBytes[b] = (byte)(valueBytes[b] | (byte)(1 << destBit));
                    }
                    destBit++;
                    remainingBits--;
                }
            }

            uint returnValue = 0;
            byte* returnBytes = (byte*)&returnValue;
            for(int b = 0; b < bytesToCopy; b++) {
                returnBytes[b] = valueBytes[b];
            }

            if(dOUhiodzJYTAMgighCAEkVmCoswA.MatchesAny(usagePage, usage)) {
                SetAxisEntryValue(groupIndex, usagePage, usage, arrayIndex, i, returnValue);
            } else if(dOUhiodzJYTAMgighCAEkVmCoswA.IsSpecialPair(usagePage, usage)) {
                SetHatItemValue(groupIndex, usagePage, usage, arrayIndex, i, returnValue);
            }
        }
    }

    private void SetAxisEntryValue(int groupIndex, ushort usagePage, ushort usage, int arrayIndex, int elementIndex, uint returnValue) {
        // The as-cast yields null when the slot is empty or holds a hat item, and then nothing is
        // written.
        AxisEntry element = FindElement(elementGroups, groupIndex, arrayIndex, elementIndex) as AxisEntry;
        if(element == null) return;
        element.rawValue = returnValue;
    }

    private void SetHatItemValue(int groupIndex, ushort usagePage, ushort usage, int arrayIndex, int elementIndex, uint returnValue) {
        HidHatSwitchItem element = FindElement(elementGroups, groupIndex, arrayIndex, elementIndex) as HidHatSwitchItem;
        if(element == null) return;
        element.RawValue = returnValue;
    }
    #endregion

    /// <summary>
    /// Converts the reader's per-report length into the total length UpdateValue expects.
    /// </summary>
    private void OnInputReceived(nint pData, int reportLength, int reportCount, float time) {
        UpdateValue(pData, reportLength * reportCount, reportCount, reportLength, time);
    }

    /// <summary>
    /// Safe to call twice because of _isDisposed. Once set, UpdateValue also returns at once.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if(_isDisposed) return;
        if(disposing) {
            if(_idf != null) _idf.Dispose();

            if(_iocBuffer != null) _iocBuffer.Dispose();
        }
        _isDisposed = true;
        base.Dispose(disposing);
    }

    public static HidJoystick Create(int joystickId, JoystickSourceType joystickSourceType, CofPdVRRoFVAFhLLEcbYdFAbidm hidDevice) {
        return new HidJoystick(joystickId, joystickSourceType, hidDevice);
    }

    /// <summary>
    /// Axis entries are added to both their list and the mapper, while hat items go only to their
    /// list. Usages matching neither return null, leaving that group slot empty.
    /// </summary>
    private static HidReportItem CreateElement(List<AxisEntry> axisEntryList, List<HidHatSwitchItem> hatItemList, RawAxisMapper valueArrayBuilder, HidValueCaps capInfo, ushort usage, bool isRange, int rangeIndex, int arrayIndex) {
        int dataIndex = isRange ? capInfo.Range.DataIndexMin + rangeIndex : capInfo.NotRange.DataIndex;

        if(dOUhiodzJYTAMgighCAEkVmCoswA.MatchesAny(capInfo.UsagePage, usage)) {
            var axisEntry = new AxisEntry(capInfo.ReportID, capInfo.UsagePage, usage, dataIndex, capInfo.BitSize, capInfo.LogicalMin, capInfo.LogicalMax, capInfo.PhysicalMin, capInfo.PhysicalMax, capInfo.Units, capInfo.UnitsExp, arrayIndex, dOUhiodzJYTAMgighCAEkVmCoswA.MatchesSecondary(capInfo.UsagePage, usage));
            axisEntryList.Add(axisEntry);
            valueArrayBuilder.AddAxis(axisEntry);
            return axisEntry;
        }
        if(dOUhiodzJYTAMgighCAEkVmCoswA.IsSpecialPair(capInfo.UsagePage, usage)) {
            var hatItem = new HidHatSwitchItem(capInfo.ReportID, capInfo.UsagePage, usage, dataIndex, capInfo.BitSize, capInfo.LogicalMin, capInfo.LogicalMax, capInfo.PhysicalMin, capInfo.PhysicalMax, capInfo.Units, capInfo.UnitsExp, arrayIndex);
            hatItemList.Add(hatItem);
            return hatItem;
        }
        return null;
    }

    private HidReportItem FindElement(ElementGroup[] groups, int groupIndex, int arrayIndex, int elementIndex) {
        // The unsigned casts make negative indices fail the same bounds check as indices that are
        // too large.
        if((uint)groupIndex >= (uint)groups.Length) return null;
        ElementGroup group = groups[groupIndex];
        if(group == null) return null;

        SingleGroup singleGroup;
        if(group.IsRange) {
            var array = ((RangeGroup)group).Groups;
            if((uint)arrayIndex >= (uint)array.Length) return null;
            singleGroup = array[arrayIndex];
        } else {
            singleGroup = (SingleGroup)group;
        }

        if((uint)elementIndex < (uint)singleGroup.Elements.Length) return singleGroup.Elements[elementIndex];
        return null;
    }

    // Support Classes

    private class ButtonCapture {
        public readonly HidButtonCaps Caps;
        public ButtonCapture(HidButtonCaps cap) {
            Caps = cap;
        }
    }

    private class ValueCapture {
        public readonly HidValueCaps Caps;
        public ValueCapture(HidValueCaps cap) {
            Caps = cap;
        }
    }
    
    private abstract class ElementGroup {
        /// <summary>
        /// Lets FindElement choose the cast without testing the runtime type.
        /// </summary>
        public readonly bool IsRange;
        protected ElementGroup(bool isRange) {
            IsRange = isRange;
        }
    }

    private class SingleGroup : HidJoystick.ElementGroup {
        public readonly HidReportItem[] Elements;
        public SingleGroup(int count) : base(false) {
            // Negative counts become empty arrays rather than throwing.
            if(count < 0) count = 0;
            Elements = new HidReportItem[count];
        }
    }

    private class RangeGroup : HidJoystick.ElementGroup {
        public readonly HidJoystick.SingleGroup[] Groups;
        public RangeGroup(int count) : base(true) {
            if(count < 0) count = 0;
            Groups = new HidJoystick.SingleGroup[count];
        }
    }
   
}
