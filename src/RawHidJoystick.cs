/*
 * Turns raw HID input reports into joystick button, axis and hat state. At construction,
 * CreateElements walks the device's button and value capabilities. It builds parallel button
 * tables, axis and hat elements, and a slot tree that maps a value capability index, a data index
 * and an array position back to one element; the axis map is finished afterwards. Reports reach
 * UpdateValue from the reader thread's callback when the source is Hid, or from callers passing a
 * buffer. For each report, UpdateValue refills the shared data list, then updates buttons and
 * values for that report's ID. Update selects the button loop and polls the reader; UpdateFinished
 * clears per-frame button flags.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Rewired;
using Rewired.Utils.Classes.Data;

internal class RawHidJoystick : HidControllerBase, IDisposable, IInputDevice, IJoystickSource {
    /// <summary>
    /// Result code that GetUsages, GetData and GetUsageValueArray are compared against; any other
    /// result makes that call's output ignored.
    /// </summary>
    private const int HidpStatusSuccess = 1114112;

    private int joystickId;
    private InputSourceType sourceType;
    private IntPtr sourceHandle;

    /// <summary>
    /// Report ID for each button index, parallel to buttonUsages, so a report only releases buttons
    /// that belong to its own ID.
    /// </summary>
    private byte[] buttonReportIds;
    /// <summary>
    /// Scratch flags set while one report's pressed usages are read, then reset in the release pass
    /// of the same call.
    /// </summary>
    private bool[] buttonPressed;
    private HidAxisElement[] axisElements;
    private HidHatElement[] hatElements;
    /// <summary>
    /// One entry per hat, set to -1 at build time and overwritten with each hat's HatAngle at the
    /// end of every UpdateValues pass.
    /// </summary>
    private int[] valueIndices;
    private int buttonCount;
    private int axisCount;
    private int hatCount;
    /// <summary>
    /// Per-update-loop button state sized to buttonCount; it is created only when the device
    /// reports button capabilities.
    /// </summary>
    private Rewired.ButtonLoopSet buttonLoopSet;
    /// <summary>
    /// One entry per accepted button capability, in build order; UpdateButtons walks these to query
    /// pressed usages.
    /// </summary>
    private CapabilityEntry[] capabilityEntries;
    /// <summary>
    /// One entry per accepted value capability, added in the same iteration as its slot, so index i
    /// here is slot i in buttonSlots.
    /// </summary>
    private ValueCapabilityEntry[] valueCapabilityEntries;
    private ButtonSlotBase[] buttonSlots;
    private ushort[] buttonUsages;
    private RawInputAxisMap axisMap;

    private readonly HidReaderThread reader;

    /// <summary>
    /// Refilled by ReadDataList for every report and searched by TryGetDataValue, so it only holds
    /// the latest report's entries.
    /// </summary>
    private readonly AList<HidCapsSource.HidpData> dataList = new AList<HidCapsSource.HidpData>();
    /// <summary>
    /// Native scratch for GetData output; ReadDataList grows it when too small and never shrinks
    /// it.
    /// </summary>
    private NativeBuffer dataBuffer = new NativeBuffer(0);
    private bool disposed;

    public int JoystickId { get { return this.joystickId; } }
    public InputSourceType SourceType { get { return this.sourceType; } }
    public IntPtr SourceHandle { get { return this.sourceHandle; } }

    /// <summary>
    /// Reads the effective values of whichever loop's state is current in buttonLoopSet.
    /// </summary>
    public bool[] ButtonStates { get { return this.buttonLoopSet.Current.effectiveValue; } }
    public int[] ValueIndices { get { return this.valueIndices; } }
    public int ValueCount { get { return this.buttonCount; } }
    public int AxisCount { get { return this.axisCount; } }
    public int HatCount { get { return this.hatCount; } }

    public bool HasInputs {
        get {
            return (
                this.buttonCount > 0 ||
                this.axisCount > 0 ||
                this.hatCount > 0
            );
        }
    }

    public bool SupportsHaptics { get { return false; } }
    public int ReportId { get { return 0; } }

    public Rewired.InputSource InputSourceKind { get { return (Rewired.InputSource)5; } }
    public AxisCollectionBase DescriptorParser { get { return this.axisMap; } }

    /// <summary>
    /// Elements and the axis map are built before the device is opened. A failed open is logged and
    /// construction continues. A reader thread is made only for the Hid source type, so other types
    /// depend on callers invoking UpdateValue.
    /// </summary>
    public RawHidJoystick(int joystickId, InputSourceType joystickSourceType, IntPtr joystickSourceHandle, HidDevice hidDevice) : base(hidDevice) {
        this.joystickId = joystickId;
        this.sourceType = joystickSourceType;
        this.sourceHandle = joystickSourceHandle;

        this.axisMap = new RawInputAxisMap();
        this.CreateElements();
        // Finish runs once, after CreateElement has added every axis to the map.
        this.axisMap.Finish();

        this.hidDevice.OpenDevice();
        if (!this.hidDevice.IsOpen) {
            Rewired.Logger.LogError("Failed to open HID device for reading. This device (" + this.productName + ") may not function.");
        }

        if (this.sourceType == InputSourceType.Hid) {
            this.reader = new HidReaderThread(
                this.hidDevice.DevicePath,
                this.hidDevice.Caps.InputReportByteLength,
                this.productName,
                new HidReaderThread.InputReportCallback(this.OnDataReceived)
            );
        }
    }

    /// <summary>
    /// Used by CreateDevice: the device is not opened here, no reader is created and the source
    /// handle stays zero.
    /// </summary>
    private RawHidJoystick(int joystickId, InputSourceType joystickSourceType, HidDevice hidDevice) : base(hidDevice) {
        this.joystickId = joystickId;
        this.sourceType = joystickSourceType;

        this.axisMap = new RawInputAxisMap();
        this.CreateElements();
        this.axisMap.Finish();
    }

    /// <summary>
    /// Parses a buffer holding one or more reports. It returns early when disposed or when
    /// bufferLen is zero or negative. Preparsed data is fetched on every call and freed in the
    /// finally block. Every exception raised while parsing is discarded, so a bad report leaves
    /// state as far as it got.
    /// </summary>
    public void UpdateValue(IntPtr buffer, int bufferLen, int reportCount, int reportLen, double time) {
        if (this.disposed) return;
        if (bufferLen <= 0) return;

        bool openedHere = false;
        IntPtr preparsedDataPtr = IntPtr.Zero;

        try {
            try {
                bool isVirtual = this.sourceType != InputSourceType.Hid;

                if (!this.hidDevice.IsOpen) {
                    // Only non-Hid sources are opened on demand; a Hid source that is not open
                    // makes the call return without reading.
                    if (isVirtual) this.hidDevice.OpenDevice();
                    if (!this.hidDevice.IsOpen) return;
                    // Set only after a successful open, so the finally block closes only a device
                    // that this call opened.
                    openedHere = true;
                }

                // Without preparsed data the whole buffer is skipped.
                if (HidCapsSource.GetPreparsedData(this.hidDevice.Handle, ref preparsedDataPtr)) {
                    // The buffer holds reportCount reports of reportLen bytes each; each is read in turn.
                    for (int r = 0; r < Math.Max(1, reportCount); r++) {
                        // Each report starts r * reportLen bytes in; with reportLen 16, the third
                        // report (r = 2) starts at byte 32.
                        IntPtr report = new IntPtr(buffer.ToInt64() + (long)r * reportLen);
                        // The first byte of the report is treated as the report ID. A zero report
                        // length yields ID 0.
                        byte currentReportId = reportLen > 0 ? Marshal.ReadByte(report, 0) : (byte)0;
                        // Must run before UpdateValues, which reads dataList; its return value is
                        // not checked, and after a failed GetData the list is empty, so single
                        // values of this report are not set.
                        ReadDataList(report, reportLen, preparsedDataPtr, this.dataList, this.dataBuffer);
                        this.UpdateButtons(report, reportLen, preparsedDataPtr, currentReportId, time);
                        // Buttons and values are updated per report, so with several reports in
                        // one buffer later reports overwrite earlier ones for the same report ID.
                        this.UpdateValues(this.dataList, report, reportLen, preparsedDataPtr, currentReportId, time);
                    }
                }
            } catch { // discard all exceptions
            }
        } finally {
            try {
                // Freed even if parsing threw; errors while freeing or closing are discarded so
                // both cleanup steps always run.
                if (preparsedDataPtr != IntPtr.Zero) HidCapsSource.FreePreparsedData(preparsedDataPtr);
            } catch {
            }
            try {
                if (openedHere) this.hidDevice.CloseDevice();
            } catch { }
        }
    }

    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);
        // Selects the current update loop's button state before the reader is polled.
        this.buttonLoopSet.SetUpdateLoop(updateLoop);
        if (this.sourceType == InputSourceType.Hid) {
            if (this.reader != null) this.reader.Poll();
        }
    }

    public override void UpdateFinished() {
        // Clears only the current loop's per-frame flags.
        this.buttonLoopSet.Current.ClearWasTrueThisFrame();
    }

    // Nothing to do
    public override void Acquire() {
    }

    // Nothing to do
    public override void Unacquire() {
    }

    /// <summary>
    /// Attachment follows the device's connected state, not whether it is open.
    /// </summary>
    public override bool IsAttached() {
        return this.hidDevice.IsConnected;
    }

    public void SetJoystickId(int id) {
        this.joystickId = id;
    }

    public void SetJoystickSourceHandle(IntPtr handle) {
        this.sourceHandle = handle;
    }

    // Build the button list and the axis / hat elements from the device capabilities
    private void CreateElements() {
        this.buttonCount = 0;
        HidButtonCaps[] buttonCaps = this.hidDevice.ButtonCaps;
        List<ushort> usageList = new List<ushort>();
        List<byte> reportIdsList = new List<byte>();
        List<CapabilityEntry> buttonDataList = new List<CapabilityEntry>();

        if (buttonCaps != null) {
            for (int i = 0; i < buttonCaps.Length; i++) {
                if (!CharacterClassifier.IsInSecondaryGroup(buttonCaps[i].UsagePage)) continue;

                if (!buttonCaps[i].IsRange) {
                    if (!CharacterClassifier.MatchesSecondary(buttonCaps[i].UsagePage, buttonCaps[i].NotRange.Usage)) continue;
                    this.buttonCount++;
                    usageList.Add(buttonCaps[i].NotRange.Usage);
                    reportIdsList.Add(buttonCaps[i].ReportID);
                } else {
                    ushort usageMin = buttonCaps[i].Range.UsageMin;
                    // Inclusive count: UsageMin equal to UsageMax still gives one usage.
                    int numUsages = buttonCaps[i].Range.UsageMax - usageMin + 1;
                    for (int j = 0; j < numUsages; j++) {
                        this.buttonCount++;
                        usageList.Add((ushort)(usageMin + j));
                        reportIdsList.Add(buttonCaps[i].ReportID);
                    }
                }

                // Added once per accepted capability, for ranges as well as single usages.
                buttonDataList.Add(new CapabilityEntry(buttonCaps[i]));
            }

            this.buttonReportIds = reportIdsList.ToArray();
            this.buttonPressed = new bool[this.buttonCount];
            this.buttonUsages = usageList.ToArray();
            this.buttonLoopSet = new Rewired.ButtonLoopSet(Rewired.ReInput.configVars.updateLoop, this.buttonCount);
            this.capabilityEntries = buttonDataList.ToArray();
        }

        HidReportItem[] valueCaps = this.hidDevice.ValueCaps;
        if (valueCaps != null) {
            var valueDataList = new List<ValueCapabilityEntry>();
            var axisList = new List<HidAxisElement>();
            var hatList = new List<HidHatElement>();
            var slotList = new List<ButtonSlotBase>();

            for (int i = 0; i < valueCaps.Length; i++) {
                if (!CharacterClassifier.IsInAnyGroup(valueCaps[i].UsagePage)) continue;

                if (valueCaps[i].IsRange) {
                    int numData = valueCaps[i].Range.DataIndexMax - valueCaps[i].Range.DataIndexMin + 1;
                    int numUsages = valueCaps[i].Range.UsageMax - valueCaps[i].Range.UsageMin + 1;
                    // The usage advances per data index only when the usage range has more than
                    // one usage and the same length as the data range; with DataIndex 4 to 7 and
                    // Usage 10 to 13, children get usages 10 to 13, while a one-usage range gives
                    // all four children usage 10.
                    bool usageRangeMatches = numUsages > 1 && numUsages == numData;

                    ButtonRangeSlot rangeSlot = new ButtonRangeSlot(numData);
                    slotList.Add(rangeSlot);

                    for (int j = 0; j < numData; j++) {
                        ushort usageValue = usageRangeMatches
                            ? (ushort)(valueCaps[i].Range.UsageMin + j)
                            : valueCaps[i].Range.UsageMin;
                        int reportCount = valueCaps[i].ReportCount;
                        rangeSlot.Children[j] = new ButtonArraySlot(reportCount);

                        // With a report count of 0 or 1 one element is made at position 0; for a
                        // count of 0 the element still goes into the axis or hat list, but the
                        // slot has no place to hold it.
                        if (reportCount <= 1) {
                            HidControllerElement element = CreateElement(axisList, hatList, this.axisMap, valueCaps[i], usageValue, true, j, 0);
                            if (reportCount > 0) rangeSlot.Children[j].Values[0] = element;
                        } else {
                            for (int k = 0; k < reportCount; k++) {
                                // Each array position gets its own element, told apart by its sub
                                // index k.
                                rangeSlot.Children[j].Values[k] = CreateElement(axisList, hatList, this.axisMap, valueCaps[i], usageValue, true, j, k);
                            }
                        }
                    }
                } else {
                    ushort usageValue = valueCaps[i].NotRange.Usage;
                    int reportCount = valueCaps[i].ReportCount;

                    ButtonArraySlot arraySlot = new ButtonArraySlot(reportCount);
                    slotList.Add(arraySlot);

                    if (reportCount > 1) {
                        for (int k = 0; k < reportCount; k++) {
                            arraySlot.Values[k] = CreateElement(axisList, hatList, this.axisMap, valueCaps[i], usageValue, false, 0, k);
                        }
                    } else {
                        HidControllerElement element = CreateElement(axisList, hatList, this.axisMap, valueCaps[i], usageValue, false, 0, 0);
                        // CreateElement may return null for a usage that is neither axis nor hat,
                        // leaving the slot entry null.
                        if (reportCount > 0) arraySlot.Values[0] = element;
                    }
                }

                valueDataList.Add(new ValueCapabilityEntry(valueCaps[i]));
            }

            this.buttonSlots = slotList.ToArray();
            this.axisElements = axisList.ToArray();
            this.axisCount = this.axisElements.Length;
            this.hatElements = hatList.ToArray();
            this.hatCount = this.hatElements.Length;
            this.valueIndices = new int[this.hatElements.Length];
            // -1 marks a hat with no value read yet.
            for (int i = 0; i < this.valueIndices.Length; i++) this.valueIndices[i] = -1;
            this.valueCapabilityEntries = valueDataList.ToArray();
        }

        // Guarantees a non-null array, so GetElement's length check works even when the device has
        // no value capabilities.
        if (this.buttonSlots == null) this.buttonSlots = new ButtonSlotBase[0];
    }

    // Generate button up/down events from report data
    private unsafe void UpdateButtons(IntPtr buffer, int reportLen, IntPtr preparsedDataPtr, byte reportId, double time) {
        if (this.buttonCount == 0) return;
        CapabilityEntry[] dataList = this.capabilityEntries;
        if (dataList == null) return;

        int count = this.buttonCount;
        ushort* usages = stackalloc ushort[count];

        for (int i = 0; i < dataList.Length; i++) {
            HidButtonCaps cap = dataList[i].Capability;
            if (cap.ReportID != reportId) continue; // wrong report id

            bool isRange = cap.IsRange;
            ushort startUsage, endUsage;
            if (isRange) {
                startUsage = cap.Range.UsageMin;
                endUsage = cap.Range.UsageMax;
            } else {
                startUsage = cap.NotRange.Usage;
                endUsage = startUsage;
            }

            // In: capacity of the usages buffer; out: how many usages GetUsages wrote.
            uint numberOfPressedKeys = (uint)count;
            int result = HidCapsSource.GetUsages(0, cap.UsagePage, cap.LinkCollection, (IntPtr)usages, ref numberOfPressedKeys, preparsedDataPtr, buffer, (uint)reportLen);
            if (result != HidpStatusSuccess) continue;

            for (int u = 0; u < (int)numberOfPressedKeys; u++) {
                ushort usage = usages[u];
                if (isRange) {
                    if (usage < startUsage) continue;
                    if (usage > endUsage) continue;
                } else {
                    if (usage != cap.NotRange.Usage) continue;
                }

                // First index with this usage, so if two buttons share a usage, only the lower
                // index is set by this step.
                int buttonIndex = Rewired.Utils.ArrayTools.IndexOf(this.buttonUsages, usage);
                if (buttonIndex < 0) continue;
                this.buttonLoopSet.SetValue(buttonIndex, true, time);
                this.buttonPressed[buttonIndex] = true;
            }
        }

        // Release buttons of this report that were not pressed
        for (int i = 0; i < this.buttonCount; i++) {
            // Buttons of other reports are untouched, keeping their state until their own report
            // arrives.
            if (this.buttonReportIds[i] != reportId) continue;
            if (this.buttonPressed[i]) {
                this.buttonPressed[i] = false;
                continue;
            }
            this.buttonLoopSet.SetValue(i, false, time);
        }
    }

    // Update axis and hat values from HID data
    private void UpdateValues(AList<HidCapsSource.HidpData> list, IntPtr buffer, int reportLen, IntPtr preparsedDataPtr, byte reportId, double time) {
        // Elements of this report are cleared first, then refilled from every value capability
        // with the same report ID; elements of other reports keep their values.
        if (this.axisCount == 0 && this.hatCount == 0) return;
        ValueCapabilityEntry[] currButtonDataArray = this.valueCapabilityEntries;
        if (currButtonDataArray == null) return;

        for (int i = 0; i < this.axisCount; i++) {
            if (this.axisElements[i].ReportId != reportId) continue;
            this.axisElements[i].Clear();
        }
        for (int i = 0; i < this.hatCount; i++) {
            if (this.hatElements[i].ReportId != reportId) continue;
            this.hatElements[i].Clear();
        }

        for (int i = 0; i < currButtonDataArray.Length; i++) {
            ValueCapabilityEntry v = currButtonDataArray[i];
            HidReportItem buttonCap = v.Capability;
            if (buttonCap.ReportID != reportId) continue;

            if (buttonCap.IsRange) {
                // The loop runs once per data index, as CreateElements builds the elements. The
                // usage advances per index only when the usage range spans more than one usage and
                // matches the data range.
                uint numUsages = (uint)buttonCap.Range.UsageMax - (uint)buttonCap.Range.UsageMin + 1;
                int numData = buttonCap.Range.DataIndexMax - buttonCap.Range.DataIndexMin + 1;
                ushort startUsage = buttonCap.Range.UsageMin;
                var isRange = numUsages > 1 && numUsages == numData;
                for (int j = 0; j < numData; ++j) {
                    if (isRange) startUsage = (ushort)(buttonCap.Range.UsageMin + j);
                    // j is the position within the range, used both to find the data index and to
                    // pick the range slot's child.
                    this.ProcessValue(list, i, v, reportLen, startUsage, preparsedDataPtr, buffer, j);
                }
            } else {
                // -1 marks a single-usage capability; TryGetDataValue then uses NotRange.DataIndex
                // and GetElement reads a non-range slot.
                this.ProcessValue(list, i, v, reportLen, buttonCap.NotRange.Usage, preparsedDataPtr, buffer, -1);
            }
        }

        // Copies every hat's angle, including hats of other reports, which still hold their
        // earlier values.
        for (int i = 0; i < this.hatCount; i++) this.valueIndices[i] = this.hatElements[i].HatAngle;
    }

    /// <summary>
    /// Capabilities with a report count above 1 are read as a packed value array through unmanaged
    /// memory; others take their value from the data list and write it to position 0 of the slot.
    /// </summary>
    private void ProcessValue(AList<HidCapsSource.HidpData> list, int slotIndex, ValueCapabilityEntry currButtonData, int reportLen, ushort usage, IntPtr preparsedDataPtr, IntPtr buffer, int usageIndex) {
        HidReportItem cap = currButtonData.Capability;
        ushort reportCount = cap.ReportCount;
        if (reportCount > 1) { // value array
            if (cap.BitSize <= 0) return;
            // Bytes needed rounded up: report count 3 with bit size 10 is 30 bits, so 3 whole
            // bytes plus 1 for the remainder, 4 bytes.
            int numBytes = (reportCount * cap.BitSize / 8) + ((reportCount * cap.BitSize) % 8 == 0 ? 0 : 1);
            IntPtr pUsageDataBuffer = Marshal.AllocHGlobal(numBytes);
            if (this.TryGetUsageValueArray(cap, reportLen, preparsedDataPtr, buffer, usage, reportCount, numBytes, pUsageDataBuffer)) {
                this.ProcessValueArray(slotIndex, cap.UsagePage, usage, usageIndex, reportCount, pUsageDataBuffer, numBytes, cap.BitSize);
            }
            Marshal.FreeHGlobal(pUsageDataBuffer);
            return;
        }
        uint value;
        if (this.TryGetDataValue(list, cap, usageIndex, out value)) {
            this.SetElementValue(slotIndex, cap.UsagePage, usage, value, usageIndex, 0);
        }
    }

    // Find the value of the capability in the data list read from the report
    private bool TryGetDataValue(AList<HidCapsSource.HidpData> list, HidReportItem cap, int usageIndex, out uint value) {
        // A range capability's data index is DataIndexMin plus the usage index, capped at
        // DataIndexMax: DataIndexMin 4 and usage index 2 give 6. The list is searched linearly and
        // the first match wins. On no match the value is 0 and false is returned.
        int count = list._count;
        int dataIndex;
        if (usageIndex >= 0) {
            dataIndex = UnityEngine.Mathf.Min(cap.Range.DataIndexMin + usageIndex, (int)cap.Range.DataIndexMax);
        } else {
            dataIndex = cap.NotRange.DataIndex;
        }
        for (int i = 0; i < count; i++) {
            if (list._items[i].DataIndex != dataIndex) continue;
            value = list[i].RawValue;
            return true;
        }
        value = 0;
        return false;
    }

    private bool TryGetUsageValueArray(HidReportItem cap, int reportLen, IntPtr preparsedDataPtr, IntPtr buffer, ushort usage, int reportCount, int numBytes, IntPtr pUsageDataBuffer) {
        // Buffer length is passed as a ushort.
        int result = HidCapsSource.GetUsageValueArray(0, cap.UsagePage, cap.LinkCollection, usage, pUsageDataBuffer, (ushort)numBytes, preparsedDataPtr, buffer, (uint)reportLen);
        if (result == HidpStatusSuccess) return true;
        return false;
    }

    // Read all data entries of the report into the list
    private static unsafe bool ReadDataList(IntPtr buffer, int reportLen, IntPtr preparsedDataPtr, AList<HidCapsSource.HidpData> list, NativeBuffer nativeBuffer) {
        list.Clear();

        int maxDataListLength = HidCapsSource.MaxDataListLength(0, preparsedDataPtr);
        int numBytes = maxDataListLength * 8;
        if (nativeBuffer.Length < numBytes) nativeBuffer.Resize(numBytes, false);
        IntPtr pDataListBuffer = nativeBuffer.Pointer;
        // In: how many entries the buffer holds; out: how many GetData wrote.
        uint numDataEntriesAvailable = (uint)maxDataListLength;
        int result = HidCapsSource.GetData(0, pDataListBuffer, ref numDataEntriesAvailable, preparsedDataPtr, buffer, (uint)reportLen);

        if (result == HidpStatusSuccess && numDataEntriesAvailable > 0) {
            HidCapsSource.HidpData* dataArray = (HidCapsSource.HidpData*)pDataListBuffer;
            for (int i = 0; i < (int)numDataEntriesAvailable; i++) list.Add(dataArray[i]);
        }

        if (result == HidpStatusSuccess) return true;
        return false;
    }

    /// <summary>
    /// Uses the same tests in the same order as CreateElement, so an axis usage finds an axis
    /// element in its slot and a hat usage a hat element; other usages are dropped.
    /// </summary>
    private void SetElementValue(int slotIndex, ushort usagePage, ushort usage, uint value, int usageIndex, int subIndex) {
        if (CharacterClassifier.MatchesAny(usagePage, usage)) {
            this.SetAxisValue(slotIndex, usagePage, usage, usageIndex, subIndex, value);
        } else if (CharacterClassifier.IsSpecialPair(usagePage, usage)) {
            this.SetHatValue(slotIndex, usagePage, usage, usageIndex, subIndex, value);
        }
    }

    // Split a value array into single values
    private unsafe void ProcessValueArray(int slotIndex, ushort usagePage, ushort usage, int usageIndex, ushort reportCount, IntPtr pUsageDataBuffer, int numBytes, ushort bitSize) {
        if (reportCount <= 1) return;
        if (numBytes <= 0) return;
        if (bitSize == 0) return;

        int bytesPerValue = bitSize / 8;
        if (bitSize % 8 != 0) bytesPerValue++;
        // At most 4 bytes fit in the uint, so for fields wider than 32 bits only the low 4 bytes
        // are kept.
        int numValueBytes = Math.Min(4, bytesPerValue);

        byte* ptr = (byte*)pUsageDataBuffer;
        byte* valueBytes = stackalloc byte[bytesPerValue];

        for (ushort i = 0; i < reportCount; i++) {
            for (int j = 0; j < bytesPerValue; j++) valueBytes[j] = 0;

            int startBit = i * bitSize;
            int startByte = startBit / 8;
            int bitOffset = startBit - startByte * 8;
            int bitsRemaining = bitSize;

            // The loop fills bytesPerValue bytes from startByte. When bitOffset is non-zero, each
            // output byte takes its last bits from the next source byte.
            for (int j = 0; j < bytesPerValue; j++) {
                int endBit = bitOffset + Math.Min(8, bitsRemaining);
                int targetBit = 0;
                for (int bit = bitOffset; bit < endBit; bit++) {
                    // bit >> 3 moves to the next source byte once bit passes 7, and bit & 7 is the
                    // position within it.
                    if ((ptr[startByte + j + (bit >> 3)] & (1 << (bit & 7))) != 0) {
                        valueBytes[j] = (byte)(valueBytes[j] | (byte)(1 << targetBit));
                    }
                    targetBit++;
                    bitsRemaining--;
                }
                // Each output byte starts bitOffset bits into its own source byte. The target bit
                // restarts at 0 for each output byte.
            }

            uint value = 0;
            // Bytes are copied into value's storage in memory order; on little-endian hosts byte 0
            // is the low byte.
            for (int j = 0; j < numValueBytes; j++) ((byte*)&value)[j] = valueBytes[j];

            if (CharacterClassifier.MatchesAny(usagePage, usage)) {
                // The array position i becomes the sub index, picking the element at that position
                // in the slot.
                this.SetAxisValue(slotIndex, usagePage, usage, usageIndex, i, value);
            } else if (CharacterClassifier.IsSpecialPair(usagePage, usage)) {
                this.SetHatValue(slotIndex, usagePage, usage, usageIndex, i, value);
            }
        }
    }

    private void SetAxisValue(int slotIndex, ushort usagePage, ushort usage, int usageIndex, int subIndex, uint value) {
        // A missing element, or one that is not an axis, makes the write a no-op.
        HidAxisElement element = this.GetElement(this.buttonSlots, slotIndex, usageIndex, subIndex) as HidAxisElement;
        if (element == null) return;
        element.RawValue = value;
    }

    private void SetHatValue(int slotIndex, ushort usagePage, ushort usage, int usageIndex, int subIndex, uint value) {
        // A missing element, or one that is not a hat, makes the write a no-op.
        HidHatElement element = this.GetElement(this.buttonSlots, slotIndex, usageIndex, subIndex) as HidHatElement;
        if (element == null) return;
        element.RawValue = value;
    }

    private void OnDataReceived(IntPtr buffer, int poolElementSize, int eventCount, double time) {
        // The total length is element size times event count; the element size is also used as the
        // length of each report.
        this.UpdateValue(buffer, poolElementSize * eventCount, eventCount, poolElementSize, time);
    }

    /// <summary>
    /// Runs its body once; the reader and native buffer are released only on explicit disposal.
    /// Setting disposed makes any later UpdateValue return at once.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (this.disposed) return;
        if (disposing) {
            if (this.reader != null) this.reader.Dispose();
            if (this.dataBuffer != null) this.dataBuffer.Dispose();
        }
        this.disposed = true;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds a joystick through the private constructor, which neither opens the device nor starts
    /// a reader.
    /// </summary>
    public static RawHidJoystick CreateDevice(int joystickId, InputSourceType joystickSourceType, HidDevice hidDevice) {
        return new RawHidJoystick(joystickId, joystickSourceType, hidDevice);
    }

    /// <summary>
    /// The data index is DataIndexMin plus index for range capabilities, otherwise
    /// NotRange.DataIndex. The axis test runs first, so a usage passing both tests becomes an axis.
    /// Only axes are registered with the axis map; hats go only to the hat list; other usages yield
    /// null.
    /// </summary>
    private static HidControllerElement CreateElement(List<HidAxisElement> axisList, List<HidHatElement> hatList, RawInputAxisMap def, HidReportItem cap, ushort usage, bool isRange, int index, int subIndex) {
        int dataIndex = isRange ? cap.Range.DataIndexMin + index : cap.NotRange.DataIndex;

        if (CharacterClassifier.MatchesAny(cap.UsagePage, usage)) {
            HidAxisElement axis = new HidAxisElement(cap.ReportID, cap.UsagePage, usage, dataIndex, cap.BitSize, cap.LogicalMin, cap.LogicalMax, cap.PhysicalMin, cap.PhysicalMax, cap.Units, cap.UnitsExp, subIndex, CharacterClassifier.MatchesSecondary(cap.UsagePage, usage));
            axisList.Add(axis);
            def.AddAxis(axis);
            return axis;
        }
        if (CharacterClassifier.IsSpecialPair(cap.UsagePage, usage)) {
            HidHatElement hat = new HidHatElement(cap.ReportID, cap.UsagePage, usage, dataIndex, cap.BitSize, cap.LogicalMin, cap.LogicalMax, cap.PhysicalMin, cap.PhysicalMax, cap.Units, cap.UnitsExp, subIndex);
            hatList.Add(hat);
            return hat;
        }
        return null;
    }

    // Get element by slot, usage index and sub index
    private HidControllerElement GetElement(ButtonSlotBase[] data, int index, int usageIndex, int subIndex) {
        if ((uint)index >= (uint)data.Length) return null;
        ButtonSlotBase dataStruct = data[index];
        if (dataStruct == null) return null;

        ButtonArraySlot arraySlot;
        if (dataStruct.IsRange) {
            ButtonArraySlot[] children = ((ButtonRangeSlot)dataStruct).Children;
            if ((uint)usageIndex >= (uint)children.Length) return null;
            arraySlot = children[usageIndex];
        } else {
            arraySlot = (ButtonArraySlot)dataStruct;
        }

        if ((uint)subIndex >= (uint)arraySlot.Values.Length) return null;
        return arraySlot.Values[subIndex];
    }

    /// <summary>
    /// Holds one button capability so UpdateButtons can re-query its page, link collection and
    /// usage range per report.
    /// </summary>
    private class CapabilityEntry {
        public readonly HidButtonCaps Capability;
        public CapabilityEntry(HidButtonCaps cap) {
            this.Capability = cap;
        }
    }

    /// <summary>
    /// Holds one value capability, read again for every report to choose between range, single and
    /// array handling.
    /// </summary>
    private class ValueCapabilityEntry {
        public readonly HidReportItem Capability;
        public ValueCapabilityEntry(HidReportItem cap) {
            this.Capability = cap;
        }
    }

    /// <summary>
    /// Slot tree node; IsRange tells GetElement whether to cast to a range slot with children or an
    /// array slot.
    /// </summary>
    private abstract class ButtonSlotBase {
        public readonly bool IsRange;
        protected ButtonSlotBase(bool isRange) {
            this.IsRange = isRange;
        }
    }

    /// <summary>
    /// Elements of one data index, one per array position; a negative count gives an empty array.
    /// </summary>
    private class ButtonArraySlot : ButtonSlotBase {
        public readonly HidControllerElement[] Values;
        public ButtonArraySlot(int count)
            : base(false) {
            if (count < 0) count = 0;
            this.Values = new HidControllerElement[count];
        }
    }

    /// <summary>
    /// One child per data index of a range capability, filled in by CreateElements.
    /// </summary>
    private class ButtonRangeSlot : ButtonSlotBase {
        public readonly ButtonArraySlot[] Children;
        public ButtonRangeSlot(int count)
            : base(true) {
            if (count < 0) count = 0;
            this.Children = new ButtonArraySlot[count];
        }
    }
}
