/*
 * Reads a HID game controller through the Windows HID parsing functions and turns each input
 * report into button states, axis raw values and hat values. BuildElements walks the device's
 * button and value capabilities. It records one usage and one report ID per button, and builds a
 * tree of axis and hat elements with one node per kept value capability, in the same order as
 * valueCapsHolders. Each report goes through UpdateValue, which gets the preparsed data, collects
 * the report's data items, then runs ProcessButtons and ProcessValues for the report ID read from
 * the report's first byte. With sourceType Stage.Stopped the public constructor creates a
 * HidDataReader whose callback is OnReport, and Update calls its ProcessReports; for other types
 * callers pass reports to UpdateValue, which opens and closes the device around the call if
 * needed. Button states live in a ButtonLoopSet set to the current update loop in Update, with
 * per-frame flags cleared in UpdateFinished.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Platforms.Custom;
using Rewired.Utils.Classes.Data;
using Rewired.Utils;


internal class HidJoystickDevice : HidControllerBase, IDisposable, IInputSource2, IJoystickDevice
{
    private int joystickId;
    private Stage sourceType;
    private IntPtr joystickSourceHandle;
    /// <summary>
    /// Report ID of each button, indexed like buttonUsages; ProcessButtons releases only buttons
    /// whose ID matches the report being parsed.
    /// </summary>
    private byte[] buttonReportIds;
    /// <summary>
    /// Scratch marks set for buttons found pressed in the current report and reset in the release
    /// pass, so all are false again once a report is done.
    /// </summary>
    private bool[] buttonPressed;
    private HidAxisElement[] axisElements;
    private HidHatElement[] hatElements;
    /// <summary>
    /// Latest value of each hat, copied from hatElements after every processed report; every entry
    /// is -1 until a report sets it.
    /// </summary>
    private int[] hatValues;
    private int buttonCount;
    private int axisCount;
    private int hatCount;
    private ButtonLoopSet buttonValues;
    private HidJoystickDevice.HidButtonCapsHolder[] buttonCapsHolders;
    /// <summary>
    /// One holder per kept value capability, at the same index as its node in nodes; ProcessValues
    /// depends on this when it passes holderIndex as the node index.
    /// </summary>
    private HidJoystickDevice.HidValueCapsHolder[] valueCapsHolders;
    /// <summary>
    /// Per value capability, a leaf node or a range node with one leaf per data index; each leaf
    /// has one element slot per report count entry.
    /// </summary>
    private HidJoystickDevice.HidNode[] nodes;
    /// <summary>
    /// Usage of each button; a button's position here is its index into buttonValues, buttonPressed
    /// and buttonReportIds.
    /// </summary>
    private ushort[] buttonUsages;
    private HidLayout layout;
    private readonly HidDataReader dataReader;
    /// <summary>
    /// Data items from HidP_GetData for the report being parsed, refilled by GetData on each
    /// UpdateValue and searched by data index in TryGetDataValue.
    /// </summary>
    private readonly AList<HidNativeMethods.HidData> dataList = new AList<HidNativeMethods.HidData>();
    /// <summary>
    /// Native buffer that GetData grows to fit the data list; it starts empty and is only ever
    /// enlarged.
    /// </summary>
    private NativeBuffer dataBuffer = new NativeBuffer(0);
    /// <summary>
    /// Set by Dispose; from then on UpdateValue ignores reports and Dispose returns at once.
    /// </summary>
    private bool disposed;
    public int JoystickId { get { return joystickId; } }
    public Stage SourceType { get { return sourceType; } }
    public IntPtr JoystickSourceHandle { get { return joystickSourceHandle; } }
    public bool[] ButtonStates { get { return buttonValues.Current.effectiveValue; } }
    /// <summary>
    /// Returns the hat values, not axis values.
    /// </summary>
    public int[] AxisSlots { get { return hatValues; } }
    public int ButtonCount { get { return buttonCount; } }
    /// <summary>
    /// ValueStateCount returns the axis count, and AxisStateCount the hat count.
    /// </summary>
    public int ValueStateCount { get { return axisCount; } }
    public int AxisStateCount { get { return hatCount; } }
    public bool HasInputs { get { return (buttonCount > 0 || axisCount > 0 || hatCount > 0); } }
    public bool SupportsVibration { get { return false; } }
    public int ConfigurationIndex { get { return 0; } }
    public InputSource SourceKind { get { return (InputSource)5; } }
    public DescriptorBuilderBase Layout { get { return layout; } }
    /// <summary>
    /// Elements are built and the layout finished before the device is opened, so the layout exists
    /// even when opening fails; a failed open only logs an error. With Stage.Stopped a
    /// HidDataReader is created on the device path with the capabilities' input report byte length
    /// and OnReport as its callback.
    /// </summary>
    public HidJoystickDevice(int joystickId, Stage joystickSourceType, IntPtr joystickSourceHandle, HidDevice hidDevice) : base(hidDevice)
    {
        this.joystickId = joystickId;
        sourceType = joystickSourceType;
        this.joystickSourceHandle = joystickSourceHandle;
        layout = new HidLayout();
        BuildElements();
        layout.Finish();
        ConnectionState.OpenDevice();
        if (!ConnectionState.IsOpen)
        {
            Logger.LogError("Failed to open HID device for reading. This device (" + DeviceName + ") may not function.");
        }
        if (sourceType == Stage.Stopped)
        {
            dataReader = new HidDataReader(ConnectionState.DevicePath, ConnectionState.Capabilities.InputReportByteLength, DeviceName, new HidDataReader.ReportCallback(OnReport));
        }
    }

    /// <summary>
    /// Builds the elements and layout only: it neither opens the device nor creates a data reader,
    /// and leaves the source handle at zero.
    /// </summary>
    private HidJoystickDevice(int joystickId, Stage joystickSourceType, HidDevice hidDevice) : base(hidDevice)
    {
        this.joystickId = joystickId;
        sourceType = joystickSourceType;
        layout = new HidLayout();
        BuildElements();
        layout.Finish();
    }
    /// <summary>
    /// Parses one report held in reportBuffer. bufferLength is only checked to be positive and
    /// reportCount isn't read; reportLength is the length given to every HID parsing call. Failures
    /// inside are swallowed, so a bad report just leaves values as they were.
    /// </summary>
    public void UpdateValue(IntPtr reportBuffer, int bufferLength, int reportCount, int reportLength, float time)
    {
        if (disposed)
        {
            return;
        }
        if (bufferLength <= 0)
        {
            return;
        }
        // Records that this call opened the device, so the finally block closes only a device it
        // opened itself.
        bool closeDevice = false;
        IntPtr preparsedData = IntPtr.Zero;
        try
        {
            // Only source types other than Stage.Stopped open the device here; with Stage.Stopped
            // a closed device makes the call return without parsing.
            bool openOnDemand = (sourceType != Stage.Stopped);
            if (!ConnectionState.IsOpen)
            {
                if (openOnDemand)
                {
                    ConnectionState.OpenDevice();
                }
                if (!ConnectionState.IsOpen)
                {
                    return;
                }
                closeDevice = true;
            }
            // Preparsed data is fetched for each report and freed in finally; all three steps
            // below need it.
            if (HidNativeMethods.HidD_GetPreparsedData(ConnectionState.Handle, ref preparsedData))
            {
                // The first byte is taken as the report ID, and an empty report uses ID 0; only
                // buttons and elements with this ID are touched.
                byte reportId = reportLength > 0 ? Marshal.ReadByte(reportBuffer, 0) : (byte)0;
                // GetData has to run before ProcessValues, which reads single values from the
                // dataList filled here.
                GetData(reportBuffer, reportLength, preparsedData, dataList, dataBuffer);
                ProcessButtons(reportBuffer, reportLength, preparsedData, reportId, time);
                ProcessValues(dataList, reportBuffer, reportLength, preparsedData, reportId, time);
            }
        }
        catch
        {
        }
        finally
        {
            // Each cleanup step has its own try, so a failing free can't stop the device from
            // being closed.
            try { if (preparsedData != IntPtr.Zero) { HidNativeMethods.HidD_FreePreparsedData(preparsedData); } } catch { }
            try { if (closeDevice) { ConnectionState.CloseDevice(); } } catch { }
        }
    }
    /// <summary>
    /// The update loop is set on buttonValues before dataReader.ProcessReports runs, keeping that
    /// order within this call.
    /// </summary>
    public override void Update(UpdateLoopType updateLoop)
    {
        base.Update(updateLoop);
        buttonValues.SetUpdateLoop(updateLoop);
        if (sourceType == Stage.Stopped)
        {
            if (dataReader != null)
            {
                dataReader.ProcessReports();
            }
        }
    }

    /// <summary>
    /// Clears the per-frame flags of the current button values once the frame's update is finished.
    /// </summary>
    public override void UpdateFinished()
    {
        buttonValues.Current.ClearWasTrueThisFrame();
    }

    /// <summary>
    /// Acquire and Unacquire do nothing; the device is opened in the constructor or per report.
    /// </summary>
    public override void Acquire() { }

    public override void Unacquire() { }

    /// <summary>
    /// Attachment follows the connection state, whether or not the device is open for reading.
    /// </summary>
    public override bool IsAttached()
    {
        return ConnectionState.IsConnected;
    }

    public void SetJoystickId(int id)
    {
        joystickId = id;
    }

    public void SetJoystickSourceHandle(IntPtr handle)
    {
        joystickSourceHandle = handle;
    }

    /// <summary>
    /// Turns the input capabilities into buttons, axis and hat elements, the node tree and the
    /// holder arrays. Button arrays and buttonValues are created only when button capabilities
    /// exist. Value capabilities add one node and one holder each, in capability order.
    /// </summary>
    private void BuildElements()
    {
        buttonCount = 0;
        HidButtonCaps[] buttonCaps = ConnectionState.InputButtonCaps;
        List<ushort> usages = new List<ushort>();
        List<byte> reportIds = new List<byte>();
        List<HidButtonCapsHolder> buttonHolders = new List<HidButtonCapsHolder>();
        if (buttonCaps != null)
        {
            int i;
            for (i = 0; i < buttonCaps.Length; i++)
            {
                // Capabilities on unsupported usage pages add no buttons and no holder.
                if (!HidUsageHelper.IsSupportedButtonUsagePage(buttonCaps[i].UsagePage))
                {
                    continue;
                }
                // A range adds one button per usage from UsageMin to UsageMax inclusive, e.g. 1 to
                // 12 gives 12 buttons sharing the capability's report ID; no digital check is made
                // here.
                if (buttonCaps[i].IsRange)
                {
                    ushort usageMin = buttonCaps[i].Range.UsageMin;
                    ushort usageMax = buttonCaps[i].Range.UsageMax;
                    int usageCount = usageMax - usageMin + 1;
                    int j;
                    for (j = 0; j < usageCount; j++)
                    {
                        buttonCount++;
                        usages.Add((ushort)(usageMin + j));
                        reportIds.Add(buttonCaps[i].ReportId);
                    }
                }
                else
                {
                    HidButtonCaps.HidUsage notRange = buttonCaps[i].NotRange;
                    // A single usage is kept only when it is digital; otherwise the capability
                    // adds no button and no holder.
                    if (!HidUsageHelper.IsDigitalUsage(buttonCaps[i].UsagePage, notRange.Usage))
                    {
                        continue;
                    }
                    buttonCount++;
                    usages.Add(buttonCaps[i].NotRange.Usage);
                    reportIds.Add(buttonCaps[i].ReportId);
                }
                // A holder is added only for capabilities that produced buttons, in the same order
                // as their buttons.
                HidButtonCapsHolder holder = new HidButtonCapsHolder(buttonCaps[i]);
                buttonHolders.Add(holder);
            }
            buttonReportIds = reportIds.ToArray();
            buttonPressed = new bool[buttonCount];
            buttonUsages = usages.ToArray();
            // One button slot per button, created for the configured update loop.
            buttonValues = new ButtonLoopSet(ReInput.UserData.ConfigVars.updateLoop, buttonCount);
            buttonCapsHolders = buttonHolders.ToArray();
        }
        HidValueCaps[] valueCaps = ConnectionState.InputValueCaps;
        // Without value capabilities there are no axes or hats; nodes becomes an empty array, so
        // GetElement can still check its length.
        if (valueCaps == null)
        {
            if (nodes == null)
            {
                nodes = new HidNode[0];
            }
            return;
        }
        List<HidValueCapsHolder> valueHolders = new List<HidValueCapsHolder>();
        List<HidAxisElement> axes = new List<HidAxisElement>();
        List<HidHatElement> hats = new List<HidHatElement>();
        List<HidNode> nodeList = new List<HidNode>();
        int index = 0;
        // Each supported capability adds exactly one node and one holder at the same index;
        // unsupported ones add neither.
        while (index < valueCaps.Length)
        {
            if (!HidUsageHelper.IsSupportedValueUsagePage(valueCaps[index].UsagePage))
            {
                index++;
                continue;
            }
            if (valueCaps[index].IsRange)
            {
                HidValueCaps.HidValueUsageRange range = valueCaps[index].Range;
                int dataIndexCount = range.DataIndexMax - range.DataIndexMin + 1;
                int usageCount = range.UsageMax - range.UsageMin + 1;
                // Usages step with the data index only when there are several usages and one per
                // data index, e.g. usages 48 to 50 with data indices 4 to 6; otherwise every data
                // index uses UsageMin.
                bool usageIsRange = (usageCount > 1 && usageCount == dataIndexCount);
                HidRangeNode rangeNode = new HidRangeNode(dataIndexCount);
                nodeList.Add(rangeNode);
                int rangeIndex = 0;
                while (rangeIndex < dataIndexCount)
                {
                    ushort usage = usageIsRange ? (ushort)(valueCaps[index].Range.UsageMin + rangeIndex) : valueCaps[index].Range.UsageMin;
                    int reportCount = valueCaps[index].ReportCount;
                    // Each data index gets a leaf with one slot per report count entry.
                    rangeNode.Nodes[rangeIndex] = new HidLeafNode(reportCount);
                    // A report count above 1 means a value array, and each entry gets its own
                    // element with its own element index.
                    if (reportCount > 1)
                    {
                        int elementIndex = 0;
                        while (elementIndex < reportCount)
                        {
                            HidElementBase element = CreateElement(axes, hats, layout, valueCaps[index], usage, true, rangeIndex, elementIndex);
                            rangeNode.Nodes[rangeIndex].Elements[elementIndex] = element;
                            elementIndex++;
                        }
                    }
                    else
                    {
                        // With report count 1 the element goes into slot 0. With report count 0 it
                        // is still created and registered in the axis or hat list, but the leaf
                        // has no slot to hold it.
                        HidElementBase element = CreateElement(axes, hats, layout, valueCaps[index], usage, true, rangeIndex, 0);
                        if (reportCount > 0)
                        {
                            rangeNode.Nodes[rangeIndex].Elements[0] = element;
                        }
                    }
                    rangeIndex++;
                }
            }
            else
            {
                // A non-range capability has a single usage and data index, so it gets a single
                // leaf and no range node.
                ushort usage = valueCaps[index].NotRange.Usage;
                int reportCount = valueCaps[index].ReportCount;
                HidLeafNode leafNode = new HidLeafNode(reportCount);
                nodeList.Add(leafNode);
                if (reportCount > 1)
                {
                    int elementIndex = 0;
                    while (elementIndex < reportCount)
                    {
                        HidElementBase element = CreateElement(axes, hats, layout, valueCaps[index], usage, false, 0, elementIndex);
                        leafNode.Elements[elementIndex] = element;
                        elementIndex++;
                    }
                }
                else
                {
                    HidElementBase element = CreateElement(axes, hats, layout, valueCaps[index], usage, false, 0, 0);
                    if (reportCount > 0)
                    {
                        leafNode.Elements[0] = element;
                    }
                }
            }
            HidValueCapsHolder valueHolder = new HidValueCapsHolder(valueCaps[index]);
            valueHolders.Add(valueHolder);
            index++;
        }
        // Element arrays keep creation order, and the axis and hat counts are their lengths.
        nodes = nodeList.ToArray();
        axisElements = axes.ToArray();
        axisCount = axisElements.Length;
        hatElements = hats.ToArray();
        hatCount = hatElements.Length;
        hatValues = new int[hatElements.Length];
        int hatIndex;
        for (hatIndex = 0; hatIndex < hatValues.Length; hatIndex++)
        {
            hatValues[hatIndex] = -1;
        }
        valueCapsHolders = valueHolders.ToArray();
    }

    /// <summary>
    /// Sets buttons pressed in this report and releases the others with the same report ID. For
    /// each capability of this report, HidP_GetUsages lists the pressed usages. Each usage inside
    /// the capability's range is set true and marked. A second pass sets every unmarked button of
    /// this report false and resets the marks.
    /// </summary>
    private unsafe void ProcessButtons(IntPtr report, int reportLength, IntPtr preparsedData, byte reportId, float time)
    {
        if (buttonCount == 0)
        {
            return;
        }
        HidButtonCapsHolder[] holders = buttonCapsHolders;
        if (holders == null)
        {
            return;
        }
        int usageBufferLength = buttonCount;
        // The usage list lives on the stack, with room for buttonCount usages.
        ushort* usageBuffer = stackalloc ushort[usageBufferLength];
        int i;
        for (i = 0; i < holders.Length; i++)
        {
            HidButtonCaps caps = holders[i].Caps;
            // Capabilities of other reports carry no data in this one.
            if (caps.ReportId != reportId)
            {
                continue;
            }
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
            // Goes in as the buffer capacity and comes back as the number of usages written.
            uint usageCount = (uint)usageBufferLength;
            int status = HidNativeMethods.HidP_GetUsages(0, caps.UsagePage, caps.LinkCollection, (IntPtr)usageBuffer, ref usageCount, preparsedData, report, (uint)reportLength);
            // 1114112 is the code GetStatusString names HIDP_STATUS_SUCCESS; on any other status
            // none of this capability's buttons are marked, so the pass below releases them.
            if (status != 1114112)
            {
                continue;
            }
            int j;
            for (j = 0; j < usageCount; j++)
            {
                ushort usage = usageBuffer[j];
                // Usages come back for the whole usage page and link collection, so those outside
                // this capability are filtered out.
                if (isRange)
                {
                    if (usage < usageMin || usage > usageMax)
                    {
                        continue;
                    }
                }
                else if (usage != caps.NotRange.Usage)
                {
                    continue;
                }
                // If a usage appears more than once in buttonUsages, only its first index is set.
                int buttonIndex = ArrayTools.IndexOf(buttonUsages, usage);
                if (buttonIndex < 0)
                {
                    continue;
                }
                buttonValues.SetValue(buttonIndex, true, time);
                buttonPressed[buttonIndex] = true;
            }
        }
        // Release pass: a button of this report that wasn't marked above is set false; a marked
        // one keeps its true value and has its mark reset.
        int button;
        for (button = 0; button < buttonCount; button++)
        {
            if (buttonReportIds[button] != reportId)
            {
                continue;
            }
            if (buttonPressed[button])
            {
                buttonPressed[button] = false;
            }
            else
            {
                buttonValues.SetValue(button, false, time);
            }
        }
    }

    /// <summary>
    /// Refreshes the axis and hat elements of this report ID, then copies hat values into
    /// hatValues. Elements of the report are cleared first, so one that gets no value below keeps
    /// what Clear leaves. holderIndex is passed on as the node index because holders and nodes
    /// share indices.
    /// </summary>
    private void ProcessValues(AList<HidNativeMethods.HidData> data, IntPtr report, int reportLength, IntPtr preparsedData, byte reportId, float time)
    {
        // Returns early only when there are neither axes nor hats.
        if (axisCount == 0)
        {
            if (hatCount == 0)
            {
                return;
            }
        }
        HidValueCapsHolder[] holders = valueCapsHolders;
        if (holders == null)
        {
            return;
        }
        {
            int axisIndex;
            for (axisIndex = 0; axisIndex < axisCount; axisIndex++)
            {
                if (axisElements[axisIndex].reportId == reportId)
                {
                    axisElements[axisIndex].Clear();
                }
            }
            int hatIndex;
            for (hatIndex = 0; hatIndex < hatCount; hatIndex++)
            {
                if (hatElements[hatIndex].reportId == reportId)
                {
                    hatElements[hatIndex].Clear();
                }
            }
            int holderIndex;
            for (holderIndex = 0; holderIndex < holders.Length; holderIndex++)
            {
                HidValueCapsHolder holder = holders[holderIndex];
                HidValueCaps caps = holder.Caps;
                if (caps.ReportId == reportId)
                {
                    if (caps.IsRange)
                    {
                        HidValueCaps.HidValueUsageRange range = caps.Range;
                        // Data index count from the data index range, e.g. DataIndexMin 4 to
                        // DataIndexMax 6 gives 3. It drives the loop here, as BuildElements sized
                        // the range node by data index count.
                        uint dataIndexCount = (uint)range.DataIndexMax - (uint)caps.Range.DataIndexMin + 1;
                        {
                            HidValueCaps.HidValueUsageRange firstRange = caps.Range;
                            ushort usage = firstRange.UsageMin;
                            {
                                HidValueCaps.HidValueUsageRange lastRange = caps.Range;
                                // Same test as in BuildElements, so each rangeIndex yields the
                                // usage its element was created with.
                                bool usageIsRange = lastRange.UsageMax > usage && (uint)lastRange.UsageMax - usage + 1 == dataIndexCount;
                                int rangeIndex;
                                // Unless each data index has its own usage, UsageMin is reused for
                                // every index.
                                for (rangeIndex = 0; rangeIndex < (long)(ulong)dataIndexCount; rangeIndex++)
                                {
                                    if (usageIsRange)
                                    {
                                        usage = (ushort)(caps.Range.UsageMin + rangeIndex);
                                    }
                                    // rangeIndex selects the leaf in the range node and is added
                                    // to DataIndexMin in TryGetDataValue.
                                    ProcessValue(data, holderIndex, holder, reportLength, usage, preparsedData, report, rangeIndex);
                                }
                            }
                        }
                    }
                    else
                    {
                        ushort usage = caps.NotRange.Usage;
                        // -1 marks a non-range capability: TryGetDataValue then uses the
                        // capability's own data index, and GetElement doesn't read it for a leaf
                        // node.
                        ProcessValue(data, holderIndex, holder, reportLength, usage, preparsedData, report, -1);
                    }
                }
            }
            {
                int index;
                // Hats are copied only after all holders are processed, so hatValues reflects the
                // whole report.
                for (index = 0; index < hatCount; index++)
                {
                    hatValues[index] = hatElements[index].Value;
                }
            }
        }
    }

    /// <summary>
    /// Reads the value or values of one usage and passes them to the node at nodeIndex. A value
    /// array, with a report count above 1, is read with HidP_GetUsageValueArray into a temporary
    /// native buffer. A single value is looked up by data index in the list GetData filled.
    /// </summary>
    private void ProcessValue(AList<HidNativeMethods.HidData> data, int nodeIndex, HidValueCapsHolder holder, int reportLength, ushort usage, IntPtr preparsedData, IntPtr report, int rangeIndex)
    {
        HidValueCaps caps = holder.Caps;
        ushort reportCount = caps.ReportCount;
        if (reportCount > 1)
        {
            // A zero bit size leaves nothing to unpack.
            if (caps.BitSize <= 0)
            {
                return;
            }
            // Rounds the total bits up to whole bytes, e.g. 3 entries of 12 bits are 36 bits: 4
            // full bytes plus 1 for the remainder, so 5 bytes.
            int byteLength = ((int)reportCount * caps.BitSize) / 8;
            int extraByte;
            if (((int)reportCount * caps.BitSize) % 8 == 0)
            {
                extraByte = 0;
            }
            else
            {
                extraByte = 1;
            }
            byteLength += extraByte;
            // Freed in finally whether the read succeeds or not.
            IntPtr buffer = Marshal.AllocHGlobal(byteLength);
            try
            {
                if (TryGetUsageValueArray(caps, reportLength, preparsedData, report, usage, reportCount, byteLength, buffer))
                {
                    SetArrayValues(nodeIndex, caps.UsagePage, usage, rangeIndex, reportCount, buffer, byteLength, caps.BitSize);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        else
        {
            uint rawValue;
            if (TryGetDataValue(data, caps, rangeIndex, out rawValue))
            {
                // A single value always goes to element index 0.
                SetValue(nodeIndex, caps.UsagePage, usage, rawValue, rangeIndex, 0);
            }
        }
    }

    /// <summary>
    /// Finds the raw value for the capability's data index in the data list. For a range the index
    /// is DataIndexMin plus rangeIndex, capped at DataIndexMax, e.g. 4 + 5 with a maximum of 6
    /// gives 6. The first matching item wins; if none matches, the result is false with rawValue 0.
    /// </summary>
    private bool TryGetDataValue(AList<HidNativeMethods.HidData> data, HidValueCaps caps, int rangeIndex, out uint rawValue)
    {
        int count = data._count;
        int dataIndex;
        if (rangeIndex >= 0)
        {
            HidValueCaps.HidValueUsageRange range = caps.Range;
            dataIndex = UnityEngine.Mathf.Min(range.DataIndexMin + rangeIndex, (int)caps.Range.DataIndexMax);
        }
        else
        {
            dataIndex = caps.NotRange.DataIndex;
        }
        {
            int i;
            for (i = 0; i < count; i++)
            {
                if (data._items[i].DataIndex == dataIndex)
                {
                    rawValue = data[i].RawValue;
                    return true;
                }
            }
        }
        rawValue = 0u;
        return false;
    }

    /// <summary>
    /// Reads one raw usage value straight from the report; true only on the success code.
    /// </summary>
    private bool TryGetUsageValue(HidValueCaps caps, int reportLength, IntPtr preparsedData, IntPtr report, ushort usage, out uint value)
    {
        int status = HidNativeMethods.HidP_GetUsageValue(0, caps.UsagePage, caps.LinkCollection, usage, out value, preparsedData, report, (uint)reportLength);
        if (status == 1114112)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Like TryGetUsageValue, but reads the signed scaled value.
    /// </summary>
    private bool TryGetScaledUsageValue(HidValueCaps caps, int reportLength, IntPtr preparsedData, IntPtr report, ushort usage, out int value)
    {
        int status = HidNativeMethods.HidP_GetScaledUsageValue(0, caps.UsagePage, caps.LinkCollection, usage, out value, preparsedData, report, (uint)reportLength);
        if (status == 1114112)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Fills buffer with the packed entries of a value array; byteLength is narrowed to ushort for
    /// the call.
    /// </summary>
    private bool TryGetUsageValueArray(HidValueCaps caps, int reportLength, IntPtr preparsedData, IntPtr report, ushort usage, int reportCount, int byteLength, IntPtr buffer)
    {
        int status = HidNativeMethods.HidP_GetUsageValueArray(0, caps.UsagePage, caps.LinkCollection, usage, buffer, (ushort)byteLength, preparsedData, report, (uint)reportLength);
        if (status == 1114112)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Clears data, then fills it with every item HidP_GetData returns for the report. The native
    /// buffer is sized at 8 bytes per item of HidP_MaxDataListLength, e.g. 10 items need 80 bytes,
    /// and is kept for later reports. On any status other than success the list stays empty.
    /// </summary>
    private static unsafe bool GetData(IntPtr report, int reportLength, IntPtr preparsedData, AList<HidNativeMethods.HidData> data, NativeBuffer buffer)
    {
        data.Clear();
        int maxLength = HidNativeMethods.HidP_MaxDataListLength(0, preparsedData);
        int byteLength = maxLength * 8;
        if (buffer.Length < byteLength)
        {
            buffer.Resize(byteLength, false);
        }
        IntPtr pointer = buffer.Pointer;
        // Goes in as the item capacity and comes back as the number of items written.
        uint dataLength = (uint)maxLength;
        int status = HidNativeMethods.HidP_GetData(0, pointer, ref dataLength, preparsedData, report, (uint)reportLength);
        if (status == 1114112)
        {
            if (dataLength > 0u)
            {
                HidNativeMethods.HidData* items = (HidNativeMethods.HidData*)(void*)pointer;
                int i;
                for (i = 0; i < (long)(ulong)dataLength; i++)
                {
                    data.Add(items[i]);
                }
            }
        }
        if (status == 1114112)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Sends a raw value to an axis or hat element by its usage; a usage that is neither is
    /// dropped.
    /// </summary>
    private void SetValue(int nodeIndex, ushort usagePage, ushort usage, uint rawValue, int rangeIndex, int elementIndex)
    {
        if (HidUsageHelper.IsAxisUsage(usagePage, usage))
        {
            SetAxisRawValue(nodeIndex, usagePage, usage, rangeIndex, elementIndex, rawValue);
            return;
        }
        if (HidUsageHelper.IsHatUsage(usagePage, usage))
        {
            SetHatRawValue(nodeIndex, usagePage, usage, rangeIndex, elementIndex, rawValue);
            return;
        }
    }

    /// <summary>
    /// Unpacks reportCount entries of bitSize bits each from the packed buffer and sends each one
    /// to the element at its element index. Entries lie back to back from bit 0 of the buffer,
    /// lowest bit first.
    /// </summary>
    private unsafe void SetArrayValues(int nodeIndex, ushort usagePage, ushort usage, int rangeIndex, ushort reportCount, IntPtr buffer, int bufferLength, ushort bitSize)
    {
        if (reportCount > 1)
        {
            if (bufferLength > 0)
            {
                if (bitSize == 0)
                {
                    return;
                }
                // Each entry needs its bit size rounded up to whole bytes, e.g. 12 bits need 2.
                int remainder = bitSize % 8;
                int byteCount = bitSize / 8;
                if (remainder != 0)
                {
                    ++byteCount;
                }
                // The uint raw value takes at most 4 bytes, so bits beyond 32 in a wider entry are
                // dropped.
                int copyCount = Math.Min(4, byteCount);
                byte* source = (byte*)buffer;
                {
                    byte* valueBytes = stackalloc byte[byteCount];
                    ushort elementIndex;
                    for (elementIndex = 0; elementIndex < reportCount; elementIndex++)
                    {
                        int i;
                        for (i = 0; i < byteCount; i++)
                        {
                            valueBytes[i] = 0;
                        }
                        // Start of the entry, e.g. entry 1 of 12 bits starts at bit 12, which is
                        // byte 1, bit 4; the loop then takes bits 4 to 7 of byte 1 and bits 0 to 7
                        // of byte 2.
                        int bitOffset = elementIndex * bitSize;
                        int byteOffset = bitOffset / 8;
                        int bitInByte = bitOffset - byteOffset * 8;
                        int bitsLeft = bitSize;
                        int byteIndex = 0;
                        int targetBit = 0;
                        while (bitsLeft > 0)
                        {
                            byte sourceByte = source[byteOffset + byteIndex];
                            int bitsInByte = Math.Min(8 - bitInByte, bitsLeft);
                            // Bits are gathered one source byte at a time; after the first byte
                            // reading continues from bit 0. Gathered bits are packed contiguously
                            // into the output bytes starting at the lowest bit.
                            int endBit = bitInByte + bitsInByte;
                            int bit = bitInByte;
                            while (bit < endBit)
                            {
                                bool isSet = ((sourceByte & 1 << bit) != 0);
                                if (isSet)
                                {
                                    valueBytes[targetBit / 8] = (byte)(valueBytes[targetBit / 8] | (byte)(1 << (targetBit % 8)));
                                }
                                targetBit++;
                                bitsLeft--;
                                bit++;
                            }
                            bitInByte = 0;
                            byteIndex++;
                        }
                        // Bytes are copied in order into the uint's memory, so byte 0 becomes its
                        // lowest byte on little-endian platforms.
                        uint rawValue = 0u;
                        {
                            int j;
                            for (j = 0; j < copyCount; j++)
                            {
                                ((byte*)(&rawValue))[j] = valueBytes[j];
                            }
                        }
                        if (HidUsageHelper.IsAxisUsage(usagePage, usage))
                        {
                            SetAxisRawValue(nodeIndex, usagePage, usage, rangeIndex, elementIndex, rawValue);
                            continue;
                        }
                        if (HidUsageHelper.IsHatUsage(usagePage, usage))
                        {
                            SetHatRawValue(nodeIndex, usagePage, usage, rangeIndex, elementIndex, rawValue);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Stores the raw value in the axis element at this node position; a missing slot or a non-axis
    /// element is ignored.
    /// </summary>
    private void SetAxisRawValue(int nodeIndex, ushort usagePage, ushort usage, int rangeIndex, int elementIndex, uint rawValue)
    {
        HidAxisElement element = GetElement(nodes, nodeIndex, rangeIndex, elementIndex) as HidAxisElement;
        if (element == null)
        {
            return;
        }
        element.RawValue = rawValue;
    }

    /// <summary>
    /// Stores the raw value in the hat element at this node position; a missing slot or a non-hat
    /// element is ignored.
    /// </summary>
    private void SetHatRawValue(int nodeIndex, ushort usagePage, ushort usage, int rangeIndex, int elementIndex, uint rawValue)
    {
        HidHatElement element = GetElement(nodes, nodeIndex, rangeIndex, elementIndex) as HidHatElement;
        if (element == null)
        {
            return;
        }
        element.RawValue = rawValue;
    }

    /// <summary>
    /// Report callback given to HidDataReader; each report goes to UpdateValue as a buffer of its
    /// own, with the report length used as both buffer and report length.
    /// </summary>
    private void OnReport(IntPtr reportBuffer, int reportLength, int reportCount, float time)
    {
        // The buffer holds reportCount reports of reportLength bytes each, so its total length is
        // their product, e.g. 3 reports of 64 bytes give 192. Each report is parsed in order, oldest
        // first.
        for (int i = 0; i < reportCount; i++)
        {
            UpdateValue(new IntPtr(reportBuffer.ToInt64() + (long)i * reportLength), reportLength, 1, reportLength, time);
        }
    }

    /// <summary>
    /// Only the first call does anything. The data reader and native buffer are disposed only on
    /// explicit disposal, and disposed is set before the base class runs, so UpdateValue ignores
    /// reports from then on.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposed)
        {
            return;
        }
        if (disposing)
        {
            if (dataReader != null)
            {
                dataReader.Dispose();
            }
            if (dataBuffer != null)
            {
                dataBuffer.Dispose();
            }
        }
        disposed = true;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Keeps a button capability as it was read when the elements were built.
    /// </summary>
    private class HidButtonCapsHolder
    {
        public readonly HidButtonCaps Caps;
        public HidButtonCapsHolder(HidButtonCaps cap)
        {
            Caps = cap;
        }
    }
    /// <summary>
    /// Keeps a value capability as it was read when the elements were built.
    /// </summary>
    private class HidValueCapsHolder
    {
        public readonly HidValueCaps Caps;
        public HidValueCapsHolder(HidValueCaps cap)
        {
            Caps = cap;
        }
    }
    /// <summary>
    /// Base of the node tree; IsRange tells GetElement whether to treat the node as a range node or
    /// a leaf.
    /// </summary>
    private abstract class HidNode
    {
        public readonly bool IsRange;
        protected HidNode(bool isRange)
        {
            IsRange = isRange;
        }
    }
    /// <summary>
    /// Element slots for one data index, one per report count entry; a negative count gives no
    /// slots.
    /// </summary>
    private class HidLeafNode : HidNode
    {
        public readonly HidElementBase[] Elements;
        public HidLeafNode(int count) : base(false)
        {
            if (count < 0)
            {
                count = 0;
            }
            Elements = new HidElementBase[count];
        }
    }
    /// <summary>
    /// One leaf per data index of a range capability; a negative count gives none.
    /// </summary>
    private class HidRangeNode : HidNode
    {
        public readonly HidLeafNode[] Nodes;
        public HidRangeNode(int count) : base(true)
        {
            if (count < 0)
            {
                count = 0;
            }
            Nodes = new HidLeafNode[count];
        }
    }
    /// <summary>
    /// Resolves nodeIndex, then rangeIndex for a range node, then elementIndex, and returns null at
    /// the first index out of bounds. The uint casts turn negative indices into huge values, so one
    /// comparison rejects both negative and too-large values, e.g. a rangeIndex of -1 on a range
    /// node gives null.
    /// </summary>
    private HidElementBase GetElement(HidJoystickDevice.HidNode[] nodeArray, int nodeIndex, int rangeIndex, int elementIndex)
    {
        if ((uint)nodeIndex >= (uint)nodeArray.Length)
        {
            return null;
        }
        HidNode node = nodeArray[nodeIndex];
        if (node == null)
        {
            return null;
        }
        if (!node.IsRange)
        {
            HidLeafNode leaf = (HidLeafNode)node;
            if ((uint)elementIndex >= (uint)leaf.Elements.Length)
            {
                return null;
            }
            return leaf.Elements[elementIndex];
        }
        HidJoystickDevice.HidLeafNode[] leaves = ((HidRangeNode)node).Nodes;
        if ((uint)rangeIndex >= (uint)leaves.Length)
        {
            return null;
        }
        HidLeafNode rangeLeaf = leaves[rangeIndex];
        if ((uint)elementIndex >= (uint)rangeLeaf.Elements.Length)
        {
            return null;
        }
        return rangeLeaf.Elements[elementIndex];
    }
    /// <summary>
    /// Formats each byte as unpadded lowercase hex with a 0x prefix, joined by commas, e.g. bytes
    /// 10 and 255 give "0xa, 0xff"; null gives an empty string.
    /// </summary>
    private string ToHexString(byte[] bytes)
    {
        if (bytes == null)
        {
            return String.Empty;
        }
        string result = "";
        int i;
        for (i = 0; i < bytes.Length; i++)
        {
            result += "0x" + bytes[i].ToString("x");
            if (i < bytes.Length - 1)
            {
                result += ", ";
            }
        }
        return result;
    }
    /// <summary>
    /// Maps a HID parsing status code to its name for messages; codes not listed are shown as hex.
    /// </summary>
    private static string GetStatusString(uint status)
    {
        switch (status)
        {
            case 1114112u:
                {
                    return "HIDP_STATUS_SUCCESS";
                }
            case 0x80110001u:
                {
                    return "HIDP_STATUS_NULL";
                }
            case 0xC0110001u:
                {
                    return "HIDP_STATUS_INVALID_PREPARSED_DATA";
                }
            case 0xC0110002u:
                {
                    return "HIDP_STATUS_INVALID_REPORT_TYPE";
                }
            case 0xC0110003u:
                {
                    return "HIDP_STATUS_INVALID_REPORT_LENGTH";
                }
            case 0xC0110004u:
                {
                    return "HIDP_STATUS_USAGE_NOT_FOUND";
                }
            case 0xC0110005u:
                {
                    return "HIDP_STATUS_VALUE_OUT_OF_RANGE";
                }
            case 0xC0110006u:
                {
                    return "HIDP_STATUS_BAD_LOG_PHY_VALUES";
                }
            case 0xC0110007u:
                {
                    return "HIDP_STATUS_BUFFER_TOO_SMALL";
                }
            case 0xC0110008u:
                {
                    return "HIDP_STATUS_INTERNAL_ERROR";
                }
            case 0xC0110009u:
                {
                    return "HIDP_STATUS_I8042_TRANS_UNKNOWN";
                }
            case 0xC011000Au:
                {
                    return "HIDP_STATUS_INCOMPATIBLE_REPORT_ID";
                }
            case 0xC011000Bu:
                {
                    return "HIDP_STATUS_NOT_VALUE_ARRAY";
                }
            case 0xC011000Cu:
                {
                    return "HIDP_STATUS_IS_VALUE_ARRAY";
                }
            case 0xC011000Du:
                {
                    return "HIDP_STATUS_DATA_INDEX_NOT_FOUND";
                }
            case 0xC011000Eu:
                {
                    return "HIDP_STATUS_DATA_INDEX_OUT_OF_RANGE";
                }
            case 0xC011000Fu:
                {
                    return "HIDP_STATUS_BUTTON_NOT_PRESSED";
                }
            case 0xC0110010u:
                {
                    return "HIDP_STATUS_REPORT_DOES_NOT_EXIST";
                }
            case 0xC0110020u:
                {
                    return "HIDP_STATUS_NOT_IMPLEMENTED";
                }
            default:
                {
                    return "Unknown: 0x" + status.ToString("x");
                }
        }
    }
    /// <summary>
    /// Factory for the private constructor, so the device is not opened and no data reader is made;
    /// the source handle stays zero until SetJoystickSourceHandle is called.
    /// </summary>
    public static HidJoystickDevice Create(int joystickId, Stage joystickSourceType, HidDevice hidDevice)
    {
        return new HidJoystickDevice(joystickId, joystickSourceType, hidDevice);
    }
    /// <summary>
    /// Builds the element for one usage of a value capability and registers it: axes go into the
    /// axis list and the layout, hats only into the hat list. For a range, dataIndex is
    /// DataIndexMin plus rangeIndex, e.g. 4 + 2 gives 6. A usage that is neither axis nor hat gives
    /// null, so its slot stays empty.
    /// </summary>
    private static HidElementBase CreateElement(List<HidAxisElement> axes, List<HidHatElement> hats, HidLayout targetLayout, HidValueCaps caps, ushort usage, bool isRange, int rangeIndex, int elementIndex)
    {
        int dataIndex;
        if (isRange)
        {
            dataIndex = caps.Range.DataIndexMin + rangeIndex;
        }
        else
        {
            dataIndex = caps.NotRange.DataIndex;
        }
        if (HidUsageHelper.IsAxisUsage(caps.UsagePage, usage))
        {
            HidAxisElement axis = new HidAxisElement(caps.ReportId, caps.UsagePage, usage, dataIndex, caps.BitSize, caps.LogicalMin, caps.LogicalMax, caps.PhysicalMin, caps.PhysicalMax, caps.UnitsExp, caps.Units, elementIndex, HidUsageHelper.IsDigitalUsage(caps.UsagePage, usage));
            axes.Add(axis);
            targetLayout.AddAxis(axis);
            return axis;
        }
        if (HidUsageHelper.IsHatUsage(caps.UsagePage, usage))
        {
            HidHatElement hat = new HidHatElement(caps.ReportId, caps.UsagePage, usage, dataIndex, caps.BitSize, caps.LogicalMin, caps.LogicalMax, caps.PhysicalMin, caps.PhysicalMax, caps.UnitsExp, caps.Units, elementIndex);
            hats.Add(hat);
            return hat;
        }
        return null;
    }
}
