/*
 * Turns raw HID input reports into button, axis and hat state for one joystick. BuildElements runs
 * once at construction and walks the device's button and value capabilities, building flat button
 * tables plus a UsageEntry tree whose top-level index matches the index of each kept value
 * capability. Each report goes through UpdateValue: it fetches preparsed data, collects the
 * report's data list, updates buttons by usage and report ID, then routes each value capability's
 * reading to its element through FindElement. With SourceKind.DirectHid a ReportDecoder, polled
 * from Update, hands reports to OnReport; for other kinds UpdateValue opens the device on demand
 * and closes it after the read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

internal class HidJoystick : JoystickBase, IDisposable, IRawInputSource, IJoystickSource
{
    /// <summary>
    /// Status the HidNative calls return on success; it equals the value GetStatusString names
    /// HIDP_STATUS_SUCCESS. Any other status means the data was not read and is skipped.
    /// </summary>
    private const int HidpStatusSuccess = 0x110000;

    private int _joystickId;
    private SourceKind _sourceKind;
    private IntPtr _sourceHandle;
    /// <summary>
    /// Parallel to _buttonUsages: entry i is the report ID that carries button i, so a usage only
    /// matches a button when its report ID agrees too.
    /// </summary>
    private byte[] _buttonReportIds;
    /// <summary>
    /// Scratch flags for one report. UpdateButtons sets a flag for each button it finds pressed,
    /// then releases every button of that report ID whose flag stayed false and resets the flags it
    /// found set.
    /// </summary>
    private bool[] _buttonPressedInReport;
    private AxisElement[] _axisElements;
    private HidDataItem[] _dataItems;
    /// <summary>
    /// One slot per hat data item, set to -1 by BuildElements and overwritten with each item's
    /// Angle at the end of every UpdateValues pass.
    /// </summary>
    private int[] _axisLastValues;
    private int _buttonCount;
    private int _axisCount;
    private int _dataItemCount;
    /// <summary>
    /// Per-update-loop button data; UpdateButtons writes through SetValue and CurrentButtonStates
    /// reads the current set.
    /// </summary>
    private ButtonLoopSet _buttonLoopSet;
    private ButtonCapWrapper[] _buttonCapWrappers;
    private ValueCapWrapper[] _valueCapWrappers;
    /// <summary>
    /// Top-level index equals the index in _valueCapWrappers, because BuildElements adds one of
    /// each per kept value capability; UpdateValues relies on this when it passes its wrapper index
    /// to FindElement.
    /// </summary>
    private UsageEntry[] _usageEntries;
    private ushort[] _buttonUsages;
    private AxisCollector _axisCollector;
    private readonly ReportDecoder _reportDecoder;
    /// <summary>
    /// Reused list, refilled by GetUsages for each report before UpdateValues reads it.
    /// </summary>
    private readonly AList<HidNative.NativeUsage> _usages = new AList<HidNative.NativeUsage>();
    /// <summary>
    /// Native memory receiving the HidP data list; starts empty and GetUsages only ever grows it.
    /// </summary>
    private NativeBuffer _usageBuffer = new NativeBuffer(0);
    private bool _disposed;

    public int JoystickId
    {
        get { return _joystickId; }
    }

    public SourceKind SourceKind
    {
        get { return _sourceKind; }
    }

    public IntPtr SourceHandle
    {
        get { return _sourceHandle; }
    }

    public bool[] CurrentButtonStates
    {
        // Effective button values of the data set for the currently selected update loop.
        get { return ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)_buttonLoopSet).Current.effectiveValue; }
    }

    public int[] AxisLastValues
    {
        get { return _axisLastValues; }
    }

    public int ButtonCount
    {
        get { return _buttonCount; }
    }

    public int AxisCount
    {
        get { return _axisCount; }
    }

    public int ButtonElementCount
    {
        get { return _dataItemCount; }
    }

    public bool HasAnyElements
    {
        get { return _buttonCount > 0 || _axisCount > 0 || _dataItemCount > 0; }
    }

    public bool IsSimulated
    {
        get { return false; }
    }

    public int HatCount
    {
        get { return 0; }
    }

    public Rewired.InputSource SourceCategory
    {
        get { return (Rewired.InputSource)5; }
    }

    public AxisSourceBase ControllerMap
    {
        get { return _axisCollector; }
    }

    /// <summary>
    /// Builds the element tables, closes the axis collector, then opens the device. A failed open
    /// is logged but the object is still built.
    /// </summary>
    public HidJoystick(int joystickId, SourceKind joystickSourceType, IntPtr joystickSourceHandle, HidDevice hidDevice) : base(hidDevice)
    {
        _joystickId = joystickId;
        _sourceKind = joystickSourceType;
        _sourceHandle = joystickSourceHandle;
        _axisCollector = new AxisCollector();
        BuildElements();
        _axisCollector.Finish();
        Device.OpenDevice();
        if (!Device.IsOpen)
        {
            Logger.LogError("Failed to open HID device for reading. This device (" + DeviceName + ") may not function.");
        }
        if (_sourceKind == SourceKind.DirectHid)
        {
            // Only DirectHid gets a decoder; its callback OnReport feeds each report into
            // UpdateValue.
            _reportDecoder = new ReportDecoder(Device.DevicePath, Device.Capabilities.InputReportByteLength, DeviceName, new ReportDecoder.ReportHandler(OnReport));
        }
    }

    /// <summary>
    /// Reached only through CreateJoystick. It neither opens the device nor creates a
    /// ReportDecoder, so with DirectHid UpdateValue returns early until the device is open.
    /// </summary>
    private HidJoystick(int joystickId, SourceKind joystickSourceType, HidDevice hidDevice) : base(hidDevice)
    {
        _joystickId = joystickId;
        _sourceKind = joystickSourceType;
        _axisCollector = new AxisCollector();
        BuildElements();
        _axisCollector.Finish();
    }

    /// <summary>
    /// Decodes one buffer of reports against the device's preparsed data. Buttons, axes and hats of
    /// each report's ID are updated in turn; other report IDs keep their state.
    /// </summary>
    public void UpdateValue(IntPtr buffer, int bufferSize, int reportCount, int reportSize, double timestamp)
    {
        if (_disposed) return;
        // Empty input changes nothing, including button release.
        if (bufferSize <= 0) return;

        bool closeAfterRead = false;
        IntPtr preparsedData = IntPtr.Zero;
        try
        {
            // Any exception while decoding is swallowed, leaving whatever state earlier reports in
            // the buffer already set.
            try
            {
                // Non-DirectHid sources may open the device just for this read; DirectHid never
                // opens it here.
                bool opensOnDemand = _sourceKind != SourceKind.DirectHid;
                if (!Device.IsOpen)
                {
                    if (opensOnDemand)
                    {
                        Device.OpenDevice();
                    }
                    if (!Device.IsOpen) return;
                    // Remembers that this call opened the device, so the finally block closes it
                    // again.
                    closeAfterRead = true;
                }

                // Without preparsed data no HidP call can parse the report, so nothing is decoded.
                if (!HidNative.GetPreparsedData(Device.FileHandle, ref preparsedData)) return;

                // The buffer holds reportCount reports of reportSize bytes each; each is decoded in turn.
                for (int r = 0; r < Math.Max(1, reportCount); r++)
                {
                    // Math.Max makes a reportCount of 0 still decode one report at the buffer
                    // start. Report r begins r*reportSize bytes in: with reportSize 64, report 2
                    // starts at byte 128.
                    IntPtr report = new IntPtr(buffer.ToInt64() + (long)r * reportSize);
                    // The first byte of each report is taken as its report ID; a zero reportSize
                    // reads nothing and uses ID 0.
                    byte reportId = reportSize > 0 ? Marshal.ReadByte(report, 0) : (byte)0;
                    // Must run before UpdateValues, which looks up scalar values in the data list
                    // this fills.
                    GetUsages(report, reportSize, preparsedData, _usages, _usageBuffer);
                    UpdateButtons(report, reportSize, preparsedData, reportId, timestamp);
                    UpdateValues(_usages, report, reportSize, preparsedData, reportId, timestamp);
                }
            }
            catch
            {
            }
        }
        finally
        {
            // Runs on every path, including the early returns above, so preparsed data is always
            // freed once fetched.
            try
            {
                if (preparsedData != IntPtr.Zero)
                {
                    HidNative.FreePreparsedData(preparsedData);
                }
            }
            catch
            {
            }
            try
            {
                if (closeAfterRead)
                {
                    Device.CloseDevice();
                }
            }
            catch
            {
            }
        }
    }

    public override void Update(UpdateLoopType updateLoop)
    {
        // The loop set is switched after base.Update and before the poll, so button values from
        // reports handled inside Poll are written to the loop just selected.
        base.Update(updateLoop);
        ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)_buttonLoopSet).SetUpdateLoop(updateLoop);
        if (_sourceKind == SourceKind.DirectHid && _reportDecoder != null)
        {
            _reportDecoder.Poll();
        }
    }

    public override void UpdateFinished()
    {
        ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)_buttonLoopSet).Current.ClearWasTrueThisFrame();
    }

    public override void Acquire()
    {
    }

    public override void Unacquire()
    {
    }

    public override bool IsAttached()
    {
        // Reports the device's connection state, not whether its handle is open.
        return Device.IsConnected;
    }

    public void SetJoystickId(int joystickId)
    {
        _joystickId = joystickId;
    }

    public void SetJoystickSourceHandle(IntPtr sourceHandle)
    {
        _sourceHandle = sourceHandle;
    }

    /// <summary>
    /// Fills the button tables from ButtonCaps and the value tree from ValueCaps. Button caps with
    /// a null array leave the button arrays unset; value caps build axis elements, hat data items
    /// and the UsageEntry tree in one pass.
    /// </summary>
    private void BuildElements()
    {
        _buttonCount = 0;
        HidButtonCaps[] buttonCaps = Device.ButtonCaps;

        List<ushort> buttonUsages = new List<ushort>();
        List<byte> buttonReportIds = new List<byte>();
        List<ButtonCapWrapper> buttonCapWrappers = new List<ButtonCapWrapper>();
        if (buttonCaps != null)
        {
            for (int i = 0; i < buttonCaps.Length; i++)
            {
                // Caps on other pages are skipped whole: no button and no wrapper.
                if (!HidUsageHelper.IsButtonUsagePage(buttonCaps[i].UsagePage)) continue;

                if (buttonCaps[i].IsRange)
                {
                    ushort usageMin = buttonCaps[i].Range.UsageMin;
                    ushort usageMax = buttonCaps[i].Range.UsageMax;
                    // Inclusive range: UsageMin 1 and UsageMax 8 add 8 buttons with usages 1 to 8,
                    // all tagged with this cap's report ID.
                    int count = usageMax - usageMin + 1;
                    for (int j = 0; j < count; j++)
                    {
                        _buttonCount++;
                        buttonUsages.Add((ushort)(usageMin + j));
                        buttonReportIds.Add(buttonCaps[i].ReportID);
                    }
                }
                else
                {
                    // A single-usage cap must also be a supported usage; a rejected one gets no
                    // wrapper either.
                    if (!HidUsageHelper.IsSupportedUsage(buttonCaps[i].UsagePage, buttonCaps[i].NotRange.Usage)) continue;
                    _buttonCount++;
                    buttonUsages.Add(buttonCaps[i].NotRange.Usage);
                    buttonReportIds.Add(buttonCaps[i].ReportID);
                }

                buttonCapWrappers.Add(new ButtonCapWrapper(buttonCaps[i]));
            }

            _buttonReportIds = buttonReportIds.ToArray();
            _buttonPressedInReport = new bool[_buttonCount];
            _buttonUsages = buttonUsages.ToArray();
            // Sized to the total button count, which also bounds the usage list in UpdateButtons.
            _buttonLoopSet = new ButtonLoopSet(ReInput.configVars.updateLoop, _buttonCount);
            _buttonCapWrappers = buttonCapWrappers.ToArray();
        }

        HidValueCaps[] valueCaps = Device.ValueCaps;
        if (valueCaps != null)
        {
            List<ValueCapWrapper> valueCapWrappers = new List<ValueCapWrapper>();
            List<AxisElement> axisElements = new List<AxisElement>();
            List<HidDataItem> dataItems = new List<HidDataItem>();
            List<UsageEntry> usageEntries = new List<UsageEntry>();

            for (int i = 0; i < valueCaps.Length; i++)
            {
                // A skipped cap gets neither a UsageEntry nor a wrapper, which keeps the two
                // indexes aligned.
                if (!HidUsageHelper.IsValueUsagePage(valueCaps[i].UsagePage)) continue;

                if (valueCaps[i].IsRange)
                {
                    int dataIndexCount = valueCaps[i].Range.DataIndexMax - valueCaps[i].Range.DataIndexMin + 1;
                    int usageCount = valueCaps[i].Range.UsageMax - valueCaps[i].Range.UsageMin + 1;
                    // Each data index gets its own usage only when the two ranges have equal
                    // length above 1. With DataIndexMin 4 to DataIndexMax 5 and UsageMin 10 to
                    // UsageMax 11, index j uses usage 10+j; otherwise every index shares UsageMin.
                    bool usagePerIndex = usageCount > 1 && usageCount == dataIndexCount;

                    RangeEntry rangeEntry = new RangeEntry(dataIndexCount);
                    usageEntries.Add(rangeEntry);
                    for (int j = 0; j < dataIndexCount; j++)
                    {
                        ushort usage = usagePerIndex ? (ushort)(valueCaps[i].Range.UsageMin + j) : valueCaps[i].Range.UsageMin;
                        int reportCount = valueCaps[i].ReportCount;
                        rangeEntry.Ranges[j] = new DiscreteEntry(reportCount);
                        // A report count of 0 or 1 still creates an element, but it is stored only
                        // when the entry has a slot for it.
                        if (reportCount <= 1)
                        {
                            ElementHandle element = CreateElement(axisElements, dataItems, _axisCollector, valueCaps[i], usage, true, j, 0);
                            if (reportCount > 0)
                            {
                                rangeEntry.Ranges[j].Elements[0] = element;
                            }
                        }
                        else
                        {
                            // A value array gets one element per array slot k, found later by the
                            // reportIndex FindElement receives.
                            for (int k = 0; k < reportCount; k++)
                            {
                                rangeEntry.Ranges[j].Elements[k] = CreateElement(axisElements, dataItems, _axisCollector, valueCaps[i], usage, true, j, k);
                            }
                        }
                    }
                }
                else
                {
                    ushort usage = valueCaps[i].NotRange.Usage;
                    int reportCount = valueCaps[i].ReportCount;
                    DiscreteEntry entry = new DiscreteEntry(reportCount);
                    usageEntries.Add(entry);
                    if (reportCount <= 1)
                    {
                        ElementHandle element = CreateElement(axisElements, dataItems, _axisCollector, valueCaps[i], usage, false, 0, 0);
                        if (reportCount > 0)
                        {
                            entry.Elements[0] = element;
                        }
                    }
                    else
                    {
                        for (int k = 0; k < reportCount; k++)
                        {
                            entry.Elements[k] = CreateElement(axisElements, dataItems, _axisCollector, valueCaps[i], usage, false, 0, k);
                        }
                    }
                }

                valueCapWrappers.Add(new ValueCapWrapper(valueCaps[i]));
            }

            _usageEntries = usageEntries.ToArray();
            _axisElements = axisElements.ToArray();
            _axisCount = _axisElements.Length;
            _dataItems = dataItems.ToArray();
            _dataItemCount = _dataItems.Length;
            // -1 marks a hat slot that has not yet been filled by UpdateValues.
            _axisLastValues = new int[_dataItems.Length];
            for (int i = 0; i < _axisLastValues.Length; i++)
            {
                _axisLastValues[i] = -1;
            }
            _valueCapWrappers = valueCapWrappers.ToArray();
        }

        // Keeps FindElement working on an empty array when the device reports no value caps.
        if (_usageEntries == null)
        {
            _usageEntries = new UsageEntry[0];
        }
    }

    /// <summary>
    /// Sets each button of this report ID that HidP reports as pressed, then releases the remaining
    /// buttons of the same report ID.
    /// </summary>
    private unsafe void UpdateButtons(IntPtr report, int reportLength, IntPtr preparsedData, byte reportId, double timestamp)
    {
        if (_buttonCount == 0) return;

        ButtonCapWrapper[] wrappers = _buttonCapWrappers;
        if (wrappers == null) return;

        int maxUsages = _buttonCount;
        // Room for every button of the device, since one cap can never report more usages than
        // that; usageCount passes the capacity in and gets the number written back.
        ushort* usageList = stackalloc ushort[maxUsages];

        for (int i = 0; i < wrappers.Length; i++)
        {
            HidButtonCaps caps = wrappers[i].Caps;
            // Only caps belonging to this report are queried.
            if (caps.ReportID != reportId) continue;

            bool isRange = caps.IsRange;
            ushort usageMin;
            ushort usageMax;
            if (isRange)
            {
                usageMin = caps.Range.UsageMin;
                usageMax = caps.Range.UsageMax;
            }
            else
            {
                usageMin = caps.NotRange.Usage;
                usageMax = usageMin;
            }

            uint usageCount = (uint)maxUsages;
            // Report type 0 is HidP_Input. A failed call skips this cap, so its buttons are then
            // released by the loop below.
            int status = HidNative.GetUsages(0, caps.UsagePage, caps.LinkCollection, (IntPtr)usageList, ref usageCount, preparsedData, report, (uint)reportLength);
            if (status != HidpStatusSuccess) continue;

            for (int j = 0; j < usageCount; j++)
            {
                ushort usage = usageList[j];
                if (isRange)
                {
                    // Usages outside this cap's own range are ignored.
                    if (usage < usageMin || usage > usageMax) continue;
                }
                else if (usage != caps.NotRange.Usage)
                {
                    continue;
                }

                int buttonIndex = FindButtonIndex(usage, reportId);
                if (buttonIndex < 0) continue;
                _buttonLoopSet.SetValue(buttonIndex, true, timestamp);
                _buttonPressedInReport[buttonIndex] = true;
            }
        }

        // Buttons of other report IDs are left alone so one report cannot release buttons carried
        // by another.
        for (int i = 0; i < _buttonCount; i++)
        {
            if (_buttonReportIds[i] != reportId) continue;
            if (!_buttonPressedInReport[i])
            {
                _buttonLoopSet.SetValue(i, false, timestamp);
            }
            else
            {
                _buttonPressedInReport[i] = false;
            }
        }
    }

    private int FindButtonIndex(ushort usage, byte reportId)
    {
        // Linear search returning the first button with this usage and report ID, or -1.
        for (int i = 0; i < _buttonUsages.Length; i++)
        {
            if (_buttonUsages[i] == usage && _buttonReportIds[i] == reportId) return i;
        }
        return -1;
    }

    /// <summary>
    /// Clears the axis and hat elements of this report ID, reads every value cap of that report
    /// into its elements, then copies each hat item's Angle into _axisLastValues.
    /// </summary>
    private void UpdateValues(AList<HidNative.NativeUsage> usages, IntPtr report, int reportLength, IntPtr preparsedData, byte reportId, double timestamp)
    {
        if (_axisCount == 0 && _dataItemCount == 0)
        {
            return;
        }
        ValueCapWrapper[] wrappers = _valueCapWrappers;
        if (wrappers == null)
        {
            return;
        }

        // Elements of other report IDs are not cleared, so they keep their last values.
        for (int i = 0; i < _axisCount; i++)
        {
            if (_axisElements[i].ReportId == reportId)
            {
                _axisElements[i].Clear();
            }
        }
        for (int i = 0; i < _dataItemCount; i++)
        {
            if (_dataItems[i].ReportId == reportId)
            {
                _dataItems[i].Clear();
            }
        }

        for (int i = 0; i < wrappers.Length; i++)
        {
            ValueCapWrapper wrapper = wrappers[i];
            HidValueCaps caps = wrapper.Caps;
            if (caps.ReportID != reportId) continue;

            if (caps.IsRange)
            {
                // The count is inclusive. DataIndexMin 2 and DataIndexMax 3 gives 2 reads, with j
                // passed as the range index.
                uint count = (uint)caps.Range.DataIndexMax - (uint)caps.Range.DataIndexMin + 1u;
                ushort usage = caps.Range.UsageMin;
                // Mirrors usagePerIndex in BuildElements, so each range index reads the same usage
                // its element was created with.
                bool multipleUsages = caps.Range.UsageMax > usage && (uint)caps.Range.UsageMax - usage + 1u == count;
                for (int j = 0; j < count; j++)
                {
                    if (multipleUsages)
                    {
                        usage = (ushort)(caps.Range.UsageMin + j);
                    }
                    ReadValue(usages, i, wrapper, reportLength, usage, preparsedData, report, j);
                }
            }
            else
            {
                // -1 tells TryGetDataValue to use the cap's single data index.
                ReadValue(usages, i, wrapper, reportLength, caps.NotRange.Usage, preparsedData, report, -1);
            }
        }

        for (int i = 0; i < _dataItemCount; i++)
        {
            _axisLastValues[i] = _dataItems[i].Angle;
        }
    }

    /// <summary>
    /// Array caps are read in one call into a temporary buffer and unpacked by DecodeValueArray;
    /// single values are looked up in the report's data list by data index.
    /// </summary>
    private void ReadValue(AList<HidNative.NativeUsage> usages, int capIndex, ValueCapWrapper wrapper, int reportLength, ushort usage, IntPtr preparsedData, IntPtr report, int rangeIndex)
    {
        HidValueCaps caps = wrapper.Caps;
        ushort reportCount = caps.ReportCount;
        if (reportCount > 1)
        {
            if (caps.BitSize <= 0)
            {
                return;
            }
            // Bits rounded up to whole bytes: 3 values of 12 bits are 36 bits, which gives 4 bytes
            // plus 1 for the remainder, 5 bytes.
            int byteCount = reportCount * caps.BitSize / 8 + (reportCount * caps.BitSize % 8 == 0 ? 0 : 1);
            IntPtr valueBuffer = Marshal.AllocHGlobal(byteCount);
            if (TryGetUsageValueArray(caps, reportLength, preparsedData, report, usage, reportCount, byteCount, valueBuffer))
            {
                DecodeValueArray(capIndex, caps.UsagePage, usage, rangeIndex, reportCount, valueBuffer, byteCount, caps.BitSize);
            }
            // The temporary buffer is freed on both the success and failure paths.
            Marshal.FreeHGlobal(valueBuffer);
            return;
        }

        uint value;
        if (TryGetDataValue(usages, caps, rangeIndex, out value))
        {
            SetElementValue(capIndex, caps.UsagePage, usage, value, rangeIndex, 0);
        }
    }

    /// <summary>
    /// Finds the data list entry with the cap's data index and returns its raw value; false when
    /// the report did not include it.
    /// </summary>
    private bool TryGetDataValue(AList<HidNative.NativeUsage> usages, HidValueCaps caps, int rangeIndex, out uint value)
    {
        int count = usages._count;
        int dataIndex;
        if (rangeIndex >= 0)
        {
            // Range index offsets DataIndexMin, clamped to DataIndexMax: DataIndexMin 4 and
            // rangeIndex 1 give data index 5.
            dataIndex = UnityEngine.Mathf.Min(caps.Range.DataIndexMin + rangeIndex, (int)caps.Range.DataIndexMax);
        }
        else
        {
            dataIndex = caps.NotRange.DataIndex;
        }
        for (int i = 0; i < count; i++)
        {
            if (usages._items[i].DataIndex == dataIndex)
            {
                value = usages[i].RawValue;
                return true;
            }
        }
        value = 0u;
        return false;
    }

    private bool TryGetUsageValue(HidValueCaps caps, int reportLength, IntPtr preparsedData, IntPtr report, ushort usage, out uint value)
    {
        // Status-checked wrapper over the raw usage value call for input reports.
        int status = HidNative.GetUsageValue(0, caps.UsagePage, caps.LinkCollection, usage, out value, preparsedData, report, (uint)reportLength);
        return status == HidpStatusSuccess;
    }

    private bool TryGetScaledUsageValue(HidValueCaps caps, int reportLength, IntPtr preparsedData, IntPtr report, ushort usage, out int value)
    {
        // Same as TryGetUsageValue but returns the value scaled by HidP into a signed int.
        int status = HidNative.GetScaledUsageValue(0, caps.UsagePage, caps.LinkCollection, usage, out value, preparsedData, report, (uint)reportLength);
        return status == HidpStatusSuccess;
    }

    private bool TryGetUsageValueArray(HidValueCaps caps, int reportLength, IntPtr preparsedData, IntPtr report, ushort usage, int reportCount, int byteCount, IntPtr valueBuffer)
    {
        // byteCount tells HidP the size of valueBuffer.
        int status = HidNative.GetUsageValueArray(0, caps.UsagePage, caps.LinkCollection, usage, valueBuffer, (ushort)byteCount, preparsedData, report, (uint)reportLength);
        return status == HidpStatusSuccess;
    }

    /// <summary>
    /// Fills usages with every data item HidP extracts from this report; the list is cleared first,
    /// so a failed call leaves it empty.
    /// </summary>
    private static unsafe bool GetUsages(IntPtr report, int reportLength, IntPtr preparsedData, AList<HidNative.NativeUsage> usages, NativeBuffer buffer)
    {
        usages.Clear();
        int maxCount = HidNative.MaxDataListLength(0, preparsedData);
        // Eight bytes per data list entry, read back below as NativeUsage structures.
        int requiredSize = maxCount * 8;
        if (buffer.Length < requiredSize)
        {
            buffer.Resize(requiredSize, false);
        }
        IntPtr dataList = buffer.Pointer;
        uint count = (uint)maxCount;
        // count passes the capacity in and comes back as the number of entries written.
        int status = HidNative.GetData(0, dataList, ref count, preparsedData, report, (uint)reportLength);
        if (status == HidpStatusSuccess && count > 0u)
        {
            HidNative.NativeUsage* data = (HidNative.NativeUsage*)dataList;
            for (int i = 0; i < count; i++)
            {
                usages.Add(data[i]);
            }
        }
        return status == HidpStatusSuccess;
    }

    private void SetElementValue(int capIndex, ushort usagePage, ushort usage, uint value, int rangeIndex, int reportIndex)
    {
        // Axis usages are checked first; a usage that is neither axis nor hat is dropped.
        if (HidUsageHelper.IsAxisUsage(usagePage, usage))
        {
            SetAxisValue(capIndex, usagePage, usage, rangeIndex, reportIndex, value);
            return;
        }
        if (HidUsageHelper.IsHatUsage(usagePage, usage))
        {
            SetHatValue(capIndex, usagePage, usage, rangeIndex, reportIndex, value);
        }
    }

    /// <summary>
    /// Unpacks reportCount values of bitSize bits packed back to back, least significant bit first,
    /// and stores each as a uint in the element for its array slot.
    /// </summary>
    private unsafe void DecodeValueArray(int capIndex, ushort usagePage, ushort usage, int rangeIndex, ushort reportCount, IntPtr buffer, int bufferLength, ushort bitSize)
    {
        if (reportCount <= 1 || bufferLength <= 0) return;
        if (bitSize == 0) return;

        int remainderBits = bitSize % 8;
        int byteCount = bitSize / 8;
        if (remainderBits != 0)
        {
            byteCount++;
        }
        // Only the first four bytes fit in a uint; wider values keep their low 32 bits.
        int copyCount = Math.Min(4, byteCount);
        byte* source = (byte*)buffer;
        byte* valueBytes = stackalloc byte[byteCount];

        for (ushort index = 0; index < reportCount; index++)
        {
            for (int i = 0; i < byteCount; i++)
            {
                valueBytes[i] = 0;
            }

            // Value index picks its bit position: with bitSize 12, value 1 starts at bit 12, that
            // is byte 1 with a shift of 4, and bits 4 to 15 from there are copied.
            int bitOffset = index * bitSize;
            int byteOffset = bitOffset / 8;
            int bitShift = bitOffset - byteOffset * 8;
            int bitsLeft = bitSize;
            for (int targetBit = 0; targetBit < bitsLeft; targetBit++)
            {
                int bit = bitShift + targetBit;
                if ((source[byteOffset + bit / 8] & 1 << (bit % 8)) != 0)
                {
                    valueBytes[targetBit / 8] = (byte)(valueBytes[targetBit / 8] | (byte)(1 << (targetBit % 8)));
                }
            }

            uint value = 0u;
            // The unpacked bytes fill the uint's first bytes in memory.
            for (int i = 0; i < copyCount; i++)
            {
                ((byte*)&value)[i] = valueBytes[i];
            }

            if (HidUsageHelper.IsAxisUsage(usagePage, usage))
            {
                SetAxisValue(capIndex, usagePage, usage, rangeIndex, index, value);
            }
            else if (HidUsageHelper.IsHatUsage(usagePage, usage))
            {
                SetHatValue(capIndex, usagePage, usage, rangeIndex, index, value);
            }
        }
    }

    private void SetAxisValue(int capIndex, ushort usagePage, ushort usage, int rangeIndex, int reportIndex, uint value)
    {
        // The as cast yields null when the slot is missing or holds a hat item, and the value is
        // then dropped.
        AxisElement axis = FindElement(_usageEntries, capIndex, rangeIndex, reportIndex) as AxisElement;
        if (axis == null)
        {
            return;
        }
        axis.currentValue = value;
    }

    private void SetHatValue(int capIndex, ushort usagePage, ushort usage, int rangeIndex, int reportIndex, uint value)
    {
        // Null when the slot is missing or holds an axis, in which case the value is dropped.
        HidDataItem item = FindElement(_usageEntries, capIndex, rangeIndex, reportIndex) as HidDataItem;
        if (item == null)
        {
            return;
        }
        item.currentValue = value;
    }

    private void OnReport(IntPtr buffer, int reportSize, int reportCount, double timestamp)
    {
        // The buffer may hold reportCount reports back to back. UpdateValue is given reportSize
        // as the length of each and decodes them in turn.
        UpdateValue(buffer, reportSize * reportCount, reportCount, reportSize, timestamp);
    }

    protected override void Dispose(bool disposing)
    {
        // A second call does nothing.
        if (_disposed)
        {
            return;
        }
        if (disposing)
        {
            if (_reportDecoder != null)
            {
                _reportDecoder.Dispose();
            }
            // The object cast forces a plain reference comparison, bypassing any operator overload
            // on NativeBuffer.
            if ((object)_usageBuffer != null)
            {
                _usageBuffer.Dispose();
            }
        }
        _disposed = true;
        // Base disposal runs after this class's resources are released.
        base.Dispose(disposing);
    }

    public static HidJoystick CreateJoystick(int joystickId, SourceKind sourceKind, HidDevice hidDevice)
    {
        // Uses the private constructor, so the device is not opened and no ReportDecoder is
        // created.
        return new HidJoystick(joystickId, sourceKind, hidDevice);
    }

    /// <summary>
    /// Makes an axis element or hat data item for one value slot and returns it, or null for any
    /// other usage, leaving that slot empty.
    /// </summary>
    private static ElementHandle CreateElement(List<AxisElement> axisElements, List<HidDataItem> dataItems, AxisCollector collector, HidValueCaps caps, ushort usage, bool isRange, int rangeIndex, int reportIndex)
    {
        // Range caps number their data indexes from DataIndexMin: DataIndexMin 4 with rangeIndex 2
        // gives 6.
        int dataIndex = isRange ? caps.Range.DataIndexMin + rangeIndex : caps.NotRange.DataIndex;

        if (HidUsageHelper.IsAxisUsage(caps.UsagePage, usage))
        {
            AxisElement axis = new AxisElement(caps.ReportID, caps.UsagePage, usage, dataIndex, caps.BitSize, caps.LogicalMin, caps.LogicalMax, caps.PhysicalMin, caps.PhysicalMax, caps.Units, caps.UnitsExp, reportIndex, HidUsageHelper.IsSupportedUsage(caps.UsagePage, usage));
            axisElements.Add(axis);
            // Only axes are registered with the collector; hat items are kept in dataItems alone.
            collector.AddAxis(axis);
            return axis;
        }

        if (HidUsageHelper.IsHatUsage(caps.UsagePage, usage))
        {
            HidDataItem item = new HidDataItem(caps.ReportID, caps.UsagePage, usage, dataIndex, caps.BitSize, caps.LogicalMin, caps.LogicalMax, caps.PhysicalMin, caps.PhysicalMax, caps.Units, caps.UnitsExp, reportIndex);
            dataItems.Add(item);
            return item;
        }

        return null;
    }

    /// <summary>
    /// Walks the UsageEntry tree: capIndex picks the top entry, rangeIndex picks a range slot for
    /// range caps, and reportIndex picks the array slot. Any index out of bounds gives null.
    /// </summary>
    private ElementHandle FindElement(UsageEntry[] entries, int capIndex, int rangeIndex, int reportIndex)
    {
        // The unsigned cast makes negative indexes fail the same bounds check.
        if ((uint)capIndex >= (uint)entries.Length)
        {
            return null;
        }
        UsageEntry entry = entries[capIndex];
        if (entry == null)
        {
            return null;
        }

        DiscreteEntry discrete;
        if (entry.IsRange)
        {
            DiscreteEntry[] ranges = ((RangeEntry)entry).Ranges;
            if ((uint)rangeIndex >= (uint)ranges.Length)
            {
                return null;
            }
            discrete = ranges[rangeIndex];
        }
        else
        {
            // For single-usage caps rangeIndex is ignored, which is why -1 is passed for them.
            discrete = (DiscreteEntry)entry;
        }

        if ((uint)reportIndex < (uint)discrete.Elements.Length)
        {
            return discrete.Elements[reportIndex];
        }
        return null;
    }

    /// <summary>
    /// Joins bytes as unpadded lowercase hex: {1, 255} becomes "0x1, 0xff". Null gives an empty
    /// string.
    /// </summary>
    private string BytesToHexString(byte[] bytes)
    {
        if (bytes == null)
        {
            return string.Empty;
        }
        string result = "";
        for (int i = 0; i < bytes.Length; i++)
        {
            result = result + "0x" + bytes[i].ToString("x");
            if (i < bytes.Length - 1)
            {
                result += ", ";
            }
        }
        return result;
    }

    /// <summary>
    /// Maps a HidP status to its name; unknown values come back as hex.
    /// </summary>
    private static string GetStatusString(uint status)
    {
        switch (status)
        {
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
            default: return "Unknown: 0x" + status.ToString("x");
        }
    }

    private class ButtonCapWrapper
    {
        public readonly HidButtonCaps Caps;

        public ButtonCapWrapper(HidButtonCaps cap)
        {
            Caps = cap;
        }
    }

    private class ValueCapWrapper
    {
        public readonly HidValueCaps Caps;

        public ValueCapWrapper(HidValueCaps cap)
        {
            Caps = cap;
        }
    }

    private abstract class UsageEntry
    {
        /// <summary>
        /// Tells FindElement which subclass to cast to.
        /// </summary>
        public readonly bool IsRange;

        protected UsageEntry(bool isRange)
        {
            IsRange = isRange;
        }
    }

    private class DiscreteEntry : UsageEntry
    {
        /// <summary>
        /// One slot per value in the cap's report count; a slot stays null when CreateElement
        /// returned null.
        /// </summary>
        public readonly ElementHandle[] Elements;

        public DiscreteEntry(int count) : base(false)
        {
            // Negative counts become an empty array instead of throwing.
            if (count < 0)
            {
                count = 0;
            }
            Elements = new ElementHandle[count];
        }
    }

    private class RangeEntry : UsageEntry
    {
        /// <summary>
        /// One DiscreteEntry per data index of a range cap, indexed by rangeIndex.
        /// </summary>
        public readonly DiscreteEntry[] Ranges;

        public RangeEntry(int count) : base(true)
        {
            if (count < 0)
            {
                count = 0;
            }
            Ranges = new DiscreteEntry[count];
        }
    }
}
