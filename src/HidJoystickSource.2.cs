/*
 * Decodes raw HID input reports into button, axis and hat-switch states for one joystick. At
 * construction, BuildElements walks the device's button and value capabilities once. It expands
 * usage ranges into flat per-button usage and report-ID arrays, and builds a node tree whose
 * leaves are the axis and hat objects: one node per value capability, one slot per data index and
 * report item. Each block of reports goes through UpdateValue, which splits it into single
 * reports, reads the report's data list, then updates buttons and values for that report's ID.
 * Buttons missing from a report of their own ID are released, and axes and hats of that ID are
 * cleared before being refilled.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

internal class HidJoystickSource : JoystickBase, IDisposable, IJoystickSource, IInputPollable
{
    /// <summary>
    /// Success code of the HID parser calls; every helper and loop compares against it and treats
    /// any other code as a miss.
    /// </summary>
    private const int HidpStatusSuccess = 1114112;

    private int _joystickId;
    private JoystickSourceType _joystickSourceType;
    private IntPtr _joystickSourceHandle;
    /// <summary>
    /// Report ID of each button, parallel to _buttonUsages, so a report only releases the buttons
    /// belonging to its own ID.
    /// </summary>
    private byte[] _buttonReportIds;
    /// <summary>
    /// Scratch marks set while one report's pressed usages are applied and reset within the same
    /// call; a button left unmarked is released.
    /// </summary>
    private bool[] _buttonPressed;
    private AxisElement[] _axes;
    private HatSwitchItem[] _hats;
    /// <summary>
    /// Angle per hat item, copied from each HatSwitchItem after a value update; every entry starts
    /// at -1.
    /// </summary>
    private int[] _hatValues;
    private int _buttonCount;
    private int _axisCount;
    private int _hatItemCount;
    /// <summary>
    /// Button state per update loop; UpdateButtons writes it through SetValue and ButtonStates
    /// reads its current effective values.
    /// </summary>
    private ButtonLoopSet _buttonData;
    private ButtonInfo[] _buttonInfos;
    private ValueInfo[] _valueInfos;
    /// <summary>
    /// One node per accepted value capability, in the same order as _valueInfos, so an index valid
    /// for one is valid for the other.
    /// </summary>
    private DataNode[] _dataNodes;
    private ushort[] _buttonUsages;
    private AxisBuffer _axisBuffer;
    private readonly HidReader _reader;
    /// <summary>
    /// Reused for every report: ReadData clears and refills it, then TryGetDataValue searches it by
    /// data index.
    /// </summary>
    private readonly AList<HidApi.HidpData> _dataList;
    /// <summary>
    /// Native memory that GetData writes into; it starts empty and grows on the first read to fit
    /// the device's maximum data list.
    /// </summary>
    private NativeBuffer _dataBuffer;
    private bool _disposed;

    public int JoystickId { get { return _joystickId; } }
    public JoystickSourceType JoystickSourceType { get { return _joystickSourceType; } }
    public IntPtr JoystickSourceHandle { get { return _joystickSourceHandle; } }
    public bool[] ButtonStates { get { return _buttonData.Current.effectiveValue; } }
    /// <summary>
    /// Hat-switch items decoded from value caps are exposed through ElementValues and
    /// ButtonElementCount, while HatCount stays 0.
    /// </summary>
    public int[] ElementValues { get { return _hatValues; } }
    public int ButtonCount { get { return _buttonCount; } }
    public int AxisCount { get { return _axisCount; } }
    public int ButtonElementCount { get { return _hatItemCount; } }
    public bool HasInputs { get { return _buttonCount > 0 || _axisCount > 0 || _hatItemCount > 0; } }
    public bool IsEmulated { get { return false; } }
    public int HatCount { get { return 0; } }
    public InputSource SourceKind { get { return InputSource.HID; } }
    public AxisSink Map { get { return _axisBuffer; } }

    /// <summary>
    /// Elements are built before the device is opened. A failed open is only logged: for the Hid
    /// source type the reader is still created with the device handle and input report length, and
    /// its callback feeds OnReportReceived.
    /// </summary>
    public HidJoystickSource(int joystickId, JoystickSourceType joystickSourceType, IntPtr joystickSourceHandle, HidDevice hidDevice)
        : base(hidDevice) {
        _dataList = new AList<HidApi.HidpData>();
        _dataBuffer = new NativeBuffer(0);
        _joystickId = joystickId;
        _joystickSourceType = joystickSourceType;
        _joystickSourceHandle = joystickSourceHandle;
        _axisBuffer = new AxisBuffer();
        BuildElements();
        _axisBuffer.Finish();
        Device.OpenDevice();
        if (!Device.IsOpen) {
            Logger.LogError("Failed to open HID device for reading. This device (" + DeviceName + ") may not function.");
        }
        if (_joystickSourceType == JoystickSourceType.Hid) {
            _reader = new HidReader(Device.DeviceHandle, Device.Capabilities.InputReportByteLength, DeviceName, new HidReader.ReportCallback(OnReportReceived));
        }
    }

    /// <summary>
    /// Builds elements only. It neither opens the device nor creates a reader, so data arrives
    /// solely through UpdateValue, which opens and closes the device per call when it isn't already
    /// open.
    /// </summary>
    private HidJoystickSource(int joystickId, JoystickSourceType joystickSourceType, HidDevice hidDevice)
        : base(hidDevice) {
        _dataList = new AList<HidApi.HidpData>();
        _dataBuffer = new NativeBuffer(0);
        _joystickId = joystickId;
        _joystickSourceType = joystickSourceType;
        _axisBuffer = new AxisBuffer();
        BuildElements();
        _axisBuffer.Finish();
    }

    /// <summary>
    /// Returns at once after disposal or on empty input. If the device is closed, only non-Hid
    /// source types try to open it, and a device opened here is closed again in finally. Preparsed
    /// data is fetched once per block and freed afterwards, and any exception during decoding is
    /// swallowed.
    /// </summary>
    public void UpdateValue(IntPtr data, int totalLength, int reportCount, int reportLength, float timestamp) {
        if (_disposed) {
            return;
        }
        if (totalLength <= 0) {
            return;
        }
        bool closeDevice = false;
        IntPtr preparsedData = IntPtr.Zero;
        try {
            if (!Device.IsOpen) {
                if (_joystickSourceType != JoystickSourceType.Hid) {
                    Device.OpenDevice();
                }
                if (!Device.IsOpen) {
                    return;
                }
                closeDevice = true;
            }

            // If the preparsed data can't be fetched, nothing in the block is decoded.
            if (HidApi.GetPreparsedData(Device.FileHandle, ref preparsedData)) {
                // The block holds reportCount reports of reportLength bytes each; each is decoded in turn.
                for (int r = 0; r < Math.Max(1, reportCount); r++) {
                    // Example: reportLength 64 and reportCount 3 give reports at offsets 0, 64 and
                    // 128; a reportCount of 0 still decodes one report at offset 0.
                    IntPtr report = new IntPtr(data.ToInt64() + (long)r * reportLength);
                    // The first byte of each report is taken as its report ID; with reportLength 0
                    // the ID is 0 and no byte is read.
                    byte reportId = reportLength > 0 ? Marshal.ReadByte(report, 0) : (byte)0;
                    // ReadData must run before UpdateValues, which looks up single values in the
                    // list this call fills.
                    ReadData(report, reportLength, preparsedData, _dataList, _dataBuffer);
                    UpdateButtons(report, reportLength, preparsedData, reportId, timestamp);
                    UpdateValues(_dataList, report, reportLength, preparsedData, reportId, timestamp);
                }
            }
        }
        catch { }
        finally {
            try {
                if (preparsedData != IntPtr.Zero) {
                    HidApi.FreePreparsedData(preparsedData);
                }
            }
            catch { }
            try {
                if (closeDevice) {
                    Device.CloseDevice();
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// The update loop is applied to button data each frame; only the Hid source type with a reader
    /// polls it here.
    /// </summary>
    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);
        _buttonData.SetUpdateLoop(updateLoop);

        if (_joystickSourceType == JoystickSourceType.Hid) {
            if (_reader != null) {
                _reader.Update();
            }
        }
    }

    /// <summary>
    /// Clears the per-frame flags on the current button data once the frame is done.
    /// </summary>
    public override void UpdateFinished() {
        _buttonData.Current.ClearWasTrueThisFrame();
    }

    public override void Acquire() {
    }

    public override void Unacquire() {
    }

    /// <summary>
    /// Attachment follows the device's connection state, not whether the device is open.
    /// </summary>
    public override bool IsAttached() {
        return Device.IsConnected;
    }

    public void SetJoystickId(int joystickId) {
        _joystickId = joystickId;
    }

    public void SetJoystickSourceHandle(IntPtr handle) {
        _joystickSourceHandle = handle;
    }

    /// <summary>
    /// Button caps count only on button usage pages. A range cap adds one button per usage:
    /// UsageMin 1 to UsageMax 12 adds 12 buttons sharing the cap's report ID. A single-usage cap is
    /// kept only for a known usage. One ButtonInfo is kept per accepted cap, not per button.
    /// </summary>
    private void BuildElements() {
        _buttonCount = 0;
        HidValueCaps[] buttonCaps = Device.ButtonCaps;
        List<ushort> buttonUsages = new List<ushort>();
        List<byte> buttonReportIds = new List<byte>();
        List<ButtonInfo> buttonInfos = new List<ButtonInfo>();
        if (buttonCaps != null) {
            for (int i = 0; i < buttonCaps.Length; i++) {
                HidValueCaps caps = buttonCaps[i];
                if (!HidUsageHelper.IsButtonUsagePage(caps.UsagePage)) {
                    continue;
                }
                if (caps.IsRange) {
                    ushort usageMin = caps.Range.UsageMin;
                    int usageCount = caps.Range.UsageMax - usageMin + 1;
                    for (int j = 0; j < usageCount; j++) {
                        _buttonCount++;
                        buttonUsages.Add((ushort)(usageMin + j));
                        buttonReportIds.Add(caps.ReportId);
                    }
                }
                else {
                    if (!HidUsageHelper.IsKnownUsage(caps.UsagePage, caps.NotRange.Usage)) {
                        continue;
                    }
                    _buttonCount++;
                    buttonUsages.Add(caps.NotRange.Usage);
                    buttonReportIds.Add(caps.ReportId);
                }
                buttonInfos.Add(new ButtonInfo(caps));
            }
        }

        _buttonReportIds = buttonReportIds.ToArray();
        _buttonPressed = new bool[_buttonCount];
        _buttonUsages = buttonUsages.ToArray();
        // Button data is sized to the final button count, using the update loop from the config
        // vars.
        _buttonData = new ButtonLoopSet(ReInput.UserData.ConfigVars.updateLoop, _buttonCount);
        _buttonInfos = buttonInfos.ToArray();

        // Without value caps, the axis and hat arrays stay null with counts of 0, so the update
        // loops never index them.
        HidReportItem[] valueCaps = Device.ValueCaps;
        if (valueCaps != null) {
            List<ValueInfo> valueInfos = new List<ValueInfo>();
            List<AxisElement> axes = new List<AxisElement>();
            List<HatSwitchItem> hats = new List<HatSwitchItem>();
            List<DataNode> nodes = new List<DataNode>();

            for (int i = 0; i < valueCaps.Length; i++) {
                HidReportItem caps = valueCaps[i];
                if (!HidUsageHelper.IsUsagePageSupported(caps.UsagePage)) {
                    continue;
                }

                if (caps.IsRange) {
                    // Example: DataIndexMin 4 to DataIndexMax 6 with UsageMin 48 to UsageMax 50
                    // gives three indexes and three usages, so index 1 gets usage 49. If the
                    // counts differ, or only one usage exists, every index uses UsageMin.
                    int dataIndexCount = caps.Range.DataIndexMax - caps.Range.DataIndexMin + 1;
                    int usageCount = caps.Range.UsageMax - caps.Range.UsageMin + 1;
                    bool usagePerIndex = usageCount > 1 && usageCount == dataIndexCount;
                    RangeNode rangeNode = new RangeNode(dataIndexCount);
                    nodes.Add(rangeNode);

                    for (int j = 0; j < dataIndexCount; j++) {
                        ushort usage = usagePerIndex ? (ushort)(caps.Range.UsageMin + j) : caps.Range.UsageMin;
                        int reportCount = caps.ReportCount;
                        rangeNode.Children[j] = new ItemNode(reportCount);

                        // With several report items per data index, each item gets its own
                        // element, with k as its item index.
                        if (reportCount > 1) {
                            for (int k = 0; k < reportCount; k++) {
                                rangeNode.Children[j].Items[k] = CreateItem(axes, hats, _axisBuffer, caps, usage, true, j, k);
                            }
                        }
                        else {
                            // With reportCount 0 the item is still created and added to the axis
                            // or hat list, but the node has no slot to hold it.
                            HidReportItem2 item = CreateItem(axes, hats, _axisBuffer, caps, usage, true, j, 0);
                            if (reportCount > 0) {
                                rangeNode.Children[j].Items[0] = item;
                            }
                        }
                    }
                }
                else {
                    ushort usage = caps.NotRange.Usage;
                    int reportCount = caps.ReportCount;
                    ItemNode itemNode = new ItemNode(reportCount);
                    nodes.Add(itemNode);

                    if (reportCount > 1) {
                        for (int k = 0; k < reportCount; k++) {
                            itemNode.Items[k] = CreateItem(axes, hats, _axisBuffer, caps, usage, false, 0, k);
                        }
                    }
                    else {
                        HidReportItem2 item = CreateItem(axes, hats, _axisBuffer, caps, usage, false, 0, 0);
                        if (reportCount > 0) {
                            itemNode.Items[0] = item;
                        }
                    }
                }

                // Added in the same iteration as its node, which keeps _valueInfos and _dataNodes
                // index-aligned.
                valueInfos.Add(new ValueInfo(caps));
            }

            _dataNodes = nodes.ToArray();
            _axes = axes.ToArray();
            _axisCount = _axes.Length;
            _hats = hats.ToArray();
            _hatItemCount = _hats.Length;
            _hatValues = new int[_hats.Length];
            for (int i = 0; i < _hatValues.Length; i++) {
                _hatValues[i] = -1;
            }
            _valueInfos = valueInfos.ToArray();
        }

        // An empty tree keeps GetItem's bounds check valid when the device has no value caps.
        if (_dataNodes == null) {
            _dataNodes = new DataNode[0];
        }
    }

    /// <summary>
    /// For each button cap of this report's ID, GetUsages lists the pressed usages into a stack
    /// buffer sized to the button count. Usages inside the cap's range are mapped to a button index
    /// and set true. Then each button of the same ID that isn't marked pressed is set false, so
    /// buttons of other report IDs keep their state.
    /// </summary>
    private unsafe void UpdateButtons(IntPtr data, int reportLength, IntPtr preparsedData, byte reportId, float timestamp) {
        if (_buttonCount == 0) {
            return;
        }
        ButtonInfo[] infos = _buttonInfos;
        if (infos == null) {
            return;
        }

        int maxUsages = _buttonCount;
        ushort* usages = stackalloc ushort[maxUsages];

        for (int i = 0; i < infos.Length; i++) {
            HidValueCaps caps = infos[i].Caps;
            if (caps.ReportId != reportId) {
                continue;
            }

            bool isRange = caps.IsRange;
            ushort usageMin;
            ushort usageMax;
            if (isRange) {
                usageMin = caps.Range.UsageMin;
                usageMax = caps.Range.UsageMax;
            }
            else {
                usageMin = caps.NotRange.Usage;
                usageMax = usageMin;
            }

            // The count is reset before each call because GetUsages returns through it the number
            // of usages it wrote.
            uint usageCount = (uint)maxUsages;
            int status = HidApi.GetUsages(0, caps.UsagePage, caps.LinkCollection, (IntPtr)usages, ref usageCount, preparsedData, data, (uint)reportLength);
            if (status != HidpStatusSuccess) {
                continue;
            }

            for (int j = 0; j < usageCount; j++) {
                ushort usage = usages[j];
                if (isRange) {
                    if (usage < usageMin || usage > usageMax) {
                        continue;
                    }
                }
                else if (usage != caps.NotRange.Usage) {
                    continue;
                }

                // Usages map to buttons through the flat usage array built in BuildElements.
                int index = ArrayTools.IndexOf(_buttonUsages, usage);
                if (index < 0) {
                    continue;
                }
                _buttonData.SetValue(index, true, timestamp);
                _buttonPressed[index] = true;
            }
        }

        for (int i = 0; i < _buttonCount; i++) {
            if (_buttonReportIds[i] != reportId) {
                continue;
            }
            if (_buttonPressed[i]) {
                _buttonPressed[i] = false;
            }
            else {
                _buttonData.SetValue(i, false, timestamp);
            }
        }
    }

    /// <summary>
    /// Axes and hats of this report ID are cleared first, so an element with no data in the report
    /// stays cleared. A range cap is walked per data index with the same per-index usage rule as
    /// BuildElements; a single cap passes rangeIndex -1. The info index i doubles as the node
    /// index.
    /// </summary>
    private void UpdateValues(AList<HidApi.HidpData> dataList, IntPtr data, int reportLength, IntPtr preparsedData, byte reportId, float timestamp) {
        if (_axisCount == 0 && _hatItemCount == 0) {
            return;
        }
        ValueInfo[] infos = _valueInfos;
        if (infos == null) {
            return;
        }

        for (int i = 0; i < _axisCount; i++) {
            if (_axes[i].ReportId == reportId) {
                _axes[i].Clear();
            }
        }
        for (int i = 0; i < _hatItemCount; i++) {
            if (_hats[i].ReportId == reportId) {
                _hats[i].Clear();
            }
        }

        for (int i = 0; i < infos.Length; i++) {
            ValueInfo info = infos[i];
            HidReportItem caps = info.Caps;
            if (caps.ReportId != reportId) {
                continue;
            }

            if (caps.IsRange) {
                uint usageCount = (uint)caps.Range.UsageMax - (uint)caps.Range.UsageMin + 1u;
                int dataIndexCount = caps.Range.DataIndexMax - caps.Range.DataIndexMin + 1;
                ushort usage = caps.Range.UsageMin;
                bool multipleUsages = usageCount > 1u && usageCount == dataIndexCount;
                for (int j = 0; j < dataIndexCount; j++) {
                    if (multipleUsages) {
                        usage = (ushort)(caps.Range.UsageMin + j);
                    }
                    UpdateValueItem(dataList, i, info, reportLength, usage, preparsedData, data, j);
                }
            }
            else {
                UpdateValueItem(dataList, i, info, reportLength, caps.NotRange.Usage, preparsedData, data, -1);
            }
        }

        // All hat angles are refreshed, including hats of other report IDs, which keep their last
        // degrees.
        for (int i = 0; i < _hatItemCount; i++) {
            _hatValues[i] = _hats[i].Degrees;
        }
    }

    /// <summary>
    /// Caps with several report items read the packed array through GetUsageValueArray and unpack
    /// it; any other cap takes its value from the data list filled by ReadData. Array caps with a
    /// non-positive bit size are skipped.
    /// </summary>
    private void UpdateValueItem(AList<HidApi.HidpData> dataList, int nodeIndex, ValueInfo info, int reportLength, ushort usage, IntPtr preparsedData, IntPtr data, int rangeIndex) {
        HidReportItem caps = info.Caps;
        ushort reportCount = caps.ReportCount;

        if (reportCount > 1) {
            if (caps.BitSize <= 0) {
                return;
            }
            // The buffer rounds the packed bits up to whole bytes: reportCount 3 and BitSize 10
            // give 30 bits, which is 3 full bytes plus 1, so 4 bytes.
            int fullBytes = reportCount * caps.BitSize / 8;
            int extraByte;
            if (reportCount * caps.BitSize % 8 == 0) { extraByte = 0; } else { extraByte = 1; }
            int bufferSize = fullBytes + extraByte;
            IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
            if (TryGetUsageValueArray(caps, reportLength, preparsedData, data, usage, reportCount, bufferSize, buffer)) {
                UnpackValueArray(nodeIndex, caps.UsagePage, usage, rangeIndex, reportCount, buffer, bufferSize, caps.BitSize);
            }
            // Freed on both outcomes; the unpack step reads the buffer but doesn't keep the
            // pointer.
            Marshal.FreeHGlobal(buffer);
            return;
        }

        uint value;
        if (TryGetDataValue(dataList, caps, rangeIndex, out value)) {
            SetItemValue(nodeIndex, caps.UsagePage, usage, value, rangeIndex, 0);
        }
    }

    /// <summary>
    /// For a range cap the data index is DataIndexMin plus rangeIndex, clamped to DataIndexMax;
    /// otherwise it is the cap's own data index. The list is searched linearly and the first match
    /// wins. Returns false with value 0 when no entry carries that index.
    /// </summary>
    private bool TryGetDataValue(AList<HidApi.HidpData> dataList, HidReportItem caps, int rangeIndex, out uint value) {
        int count = dataList._count;
        int dataIndex;

        if (rangeIndex >= 0) {
            dataIndex = UnityEngine.Mathf.Min(caps.Range.DataIndexMin + rangeIndex, (int)caps.Range.DataIndexMax);
        }
        else {
            dataIndex = caps.NotRange.DataIndex;
        }

        for (int i = 0; i < count; i++) {
            if (dataList._items[i].DataIndex == dataIndex) {
                value = dataList[i].RawValue;
                return true;
            }
        }

        value = 0u;
        return false;
    }

    /// <summary>
    /// Each wrapper passes the cap's usage page and link collection to the parser call and reduces
    /// its status to a bool.
    /// </summary>
    private bool TryGetUsageValue(HidReportItem caps, int reportLength, IntPtr preparsedData, IntPtr data, ushort usage, out uint value) {
        int status = HidApi.GetUsageValue(0, caps.UsagePage, caps.LinkCollection, usage, out value, preparsedData, data, (uint)reportLength);
        return status == HidpStatusSuccess;
    }

    private bool TryGetScaledUsageValue(HidReportItem caps, int reportLength, IntPtr preparsedData, IntPtr data, ushort usage, out int value) {
        int status = HidApi.GetScaledUsageValue(0, caps.UsagePage, caps.LinkCollection, usage, out value, preparsedData, data, (uint)reportLength);
        return status == HidpStatusSuccess;
    }

    private bool TryGetUsageValueArray(HidReportItem caps, int reportLength, IntPtr preparsedData, IntPtr data, ushort usage, int reportCount, int bufferSize, IntPtr buffer) {
        int status = HidApi.GetUsageValueArray(0, caps.UsagePage, caps.LinkCollection, usage, buffer, (ushort)bufferSize, preparsedData, data, (uint)reportLength);
        return status == HidpStatusSuccess;
    }

    /// <summary>
    /// The buffer is sized at 8 bytes per entry of the maximum list length, so 20 entries need 160
    /// bytes, and it only ever grows. GetData lowers count to the number of entries written, and
    /// only those are copied. On failure the list stays empty.
    /// </summary>
    private static unsafe bool ReadData(IntPtr data, int reportLength, IntPtr preparsedData, AList<HidApi.HidpData> dataList, NativeBuffer buffer) {
        dataList.Clear();
        int maxCount = HidApi.MaxDataListLength(0, preparsedData);
        int size = maxCount * 8;
        if (buffer.Length < size) {
            buffer.Resize(size, false);
        }
        IntPtr pointer = buffer.Pointer;
        uint count = (uint)maxCount;
        int status = HidApi.GetData(0, pointer, ref count, preparsedData, data, (uint)reportLength);
        if (status == HidpStatusSuccess && count > 0u) {
            HidApi.HidpData* items = (HidApi.HidpData*)(void*)pointer;
            for (int i = 0; i < count; i++) {
                dataList.Add(items[i]);
            }
        }
        return status == HidpStatusSuccess;
    }

    /// <summary>
    /// Axes are checked first, then hats; a value for any other usage is dropped.
    /// </summary>
    private void SetItemValue(int nodeIndex, ushort usagePage, ushort usage, uint value, int rangeIndex, int itemIndex) {
        if (HidUsageHelper.IsAxis(usagePage, usage)) {
            SetAxisValue(nodeIndex, usagePage, usage, rangeIndex, itemIndex, value);
            return;
        }

        if (HidUsageHelper.IsHatSwitch(usagePage, usage)) {
            SetHatValue(nodeIndex, usagePage, usage, rangeIndex, itemIndex, value);
        }
    }

    /// <summary>
    /// Item n starts at bit n times bitSize. Example with bitSize 10 and item 1: byte offset 1 and
    /// shift 2. Output byte 0 takes bits 2 to 7 of source byte 1 plus bits 0 and 1 of byte 2.
    /// Output byte 1 takes bits 2 and 3 of byte 2.
    /// </summary>
    private unsafe void UnpackValueArray(int nodeIndex, ushort usagePage, ushort usage, int rangeIndex, ushort reportCount, IntPtr buffer, int bufferSize, ushort bitSize) {
        if (reportCount <= 1 || bufferSize <= 0 || bitSize == 0) {
            return;
        }

        int byteCount = bitSize / 8;
        if (bitSize % 8 != 0) {
            byteCount++;
        }
        int copyCount = System.Math.Min(4, byteCount);
        byte* source = (byte*)(void*)buffer;
        byte* value = stackalloc byte[byteCount];

        for (ushort item = 0; item < reportCount; item++) {
            for (int i = 0; i < byteCount; i++) {
                value[i] = 0;
            }

            int bitOffset = item * bitSize;
            int byteOffset = bitOffset / 8;
            int bitShift = bitOffset - byteOffset * 8;
            int bitsLeft = bitSize;

            for (int i = 0; i < byteCount; i++) {
                byte sourceByte = source[byteOffset + i];
                int bitCount = System.Math.Min(8, bitsLeft);
                int endBit = bitShift + bitCount;
                int targetBit = 0;

                for (int bit = bitShift; bit < endBit; bit++) {
                    byte bitByte = bit < 8 ? sourceByte : source[byteOffset + i + 1];
                    if ((bitByte & (1 << (bit & 7))) != 0) {
                        value[i] = (byte)(value[i] | (byte)(1 << targetBit));
                    }
                    targetBit++;
                    bitsLeft--;
                }

                // Every output byte of an item starts at the same bitShift in its source byte and
                // takes any remaining bits from the next source byte.
            }

            // Up to four output bytes are copied into the uint in memory order, so on a
            // little-endian machine bytes 0xAB and 0x02 give 683; bytes past the fourth are
            // dropped.
            uint rawValue = 0u;
            for (int i = 0; i < copyCount; i++) {
                ((byte*)&rawValue)[i] = value[i];
            }

            if (HidUsageHelper.IsAxis(usagePage, usage)) {
                SetAxisValue(nodeIndex, usagePage, usage, rangeIndex, item, rawValue);
            }
            else if (HidUsageHelper.IsHatSwitch(usagePage, usage)) {
                SetHatValue(nodeIndex, usagePage, usage, rangeIndex, item, rawValue);
            }
        }
    }

    /// <summary>
    /// A missing slot or a slot holding a non-axis element is ignored, such as an index past the
    /// node's bounds.
    /// </summary>
    private void SetAxisValue(int nodeIndex, ushort usagePage, ushort usage, int rangeIndex, int itemIndex, uint value) {
        AxisElement axis = GetItem(_dataNodes, nodeIndex, rangeIndex, itemIndex) as AxisElement;

        if (axis == null) {
            return;
        }

        axis.RawValue = value;
    }

    /// <summary>
    /// Same lookup as SetAxisValue, accepting only a hat-switch element.
    /// </summary>
    private void SetHatValue(int nodeIndex, ushort usagePage, ushort usage, int rangeIndex, int itemIndex, uint value) {
        HatSwitchItem hat = GetItem(_dataNodes, nodeIndex, rangeIndex, itemIndex) as HatSwitchItem;

        if (hat == null) {
            return;
        }

        hat.RawValue = value;
    }

    private void OnReportReceived(IntPtr data, int reportLength, int reportCount, float timestamp) {
        // The total length is the report length times the report count. UpdateValue decodes each
        // report in the block in turn, reportLength bytes at a time.
        UpdateValue(data, reportLength * reportCount, reportCount, reportLength, timestamp);
    }

    /// <summary>
    /// The reader and native buffer are released only when disposing. The flag is set either way,
    /// so later UpdateValue calls return early and repeated Dispose calls do nothing.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (_disposed) {
            return;
        }

        if (disposing) {
            if (_reader != null) {
                _reader.Dispose();
            }

            if (_dataBuffer != null) {
                _dataBuffer.Dispose();
            }
        }

        _disposed = true;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Goes through the private constructor, so the device isn't opened and no reader is created.
    /// </summary>
    public static HidJoystickSource Create(int joystickId, JoystickSourceType joystickSourceType, HidDevice hidDevice) {
        return new HidJoystickSource(joystickId, joystickSourceType, hidDevice);
    }

    /// <summary>
    /// The data index is DataIndexMin plus rangeIndex for ranges. Axes are registered in both the
    /// axis list and the axis buffer; hats go only to the hat list. Other usages return null and
    /// leave the slot empty.
    /// </summary>
    private static HidReportItem2 CreateItem(List<AxisElement> axes, List<HatSwitchItem> hats, AxisBuffer axisBuffer, HidReportItem caps, ushort usage, bool isRange, int rangeIndex, int itemIndex) {
        int dataIndex = isRange ? caps.Range.DataIndexMin + rangeIndex : caps.NotRange.DataIndex;

        if (HidUsageHelper.IsAxis(caps.UsagePage, usage)) {
            AxisElement axis = new AxisElement(caps.ReportId, caps.UsagePage, usage, dataIndex, caps.BitSize, caps.IsAbsolute, caps.HasNull, caps.LogicalMin, caps.LogicalMax, caps.PhysicalMin, caps.PhysicalMax, itemIndex, HidUsageHelper.IsKnownUsage(caps.UsagePage, usage));
            axes.Add(axis);
            axisBuffer.AddAxis(axis);
            return axis;
        }

        if (HidUsageHelper.IsHatSwitch(caps.UsagePage, usage)) {
            HatSwitchItem hat = new HatSwitchItem(caps.ReportId, caps.UsagePage, usage, dataIndex, caps.BitSize, caps.IsAbsolute, caps.HasNull, caps.LogicalMin, caps.LogicalMax, caps.PhysicalMin, caps.PhysicalMax, itemIndex);
            hats.Add(hat);
            return hat;
        }

        return null;
    }

    /// <summary>
    /// Walks node, then child for range nodes, then item slot. Unsigned compares also reject
    /// negative indices; rangeIndex -1 passes only because single nodes ignore it.
    /// </summary>
    private HidReportItem2 GetItem(DataNode[] nodes, int nodeIndex, int rangeIndex, int itemIndex) {
        if ((uint)nodeIndex >= (uint)nodes.Length) { return null; }

        DataNode node = nodes[nodeIndex];

        if (node == null) {
            return null;
        }

        ItemNode itemNode;
        if (node.IsRange) {
            ItemNode[] children = ((RangeNode)node).Children;
            if ((uint)rangeIndex >= (uint)children.Length) {
                return null;
            }
            itemNode = children[rangeIndex];
        }
        else {
            itemNode = (ItemNode)node;
        }

        if ((uint)itemIndex < (uint)itemNode.Items.Length) { return itemNode.Items[itemIndex]; }
        return null;
    }

    /// <summary>
    /// Lowercase hex without padding, comma-separated: bytes 1 and 255 give "0x1, 0xff"; null gives
    /// an empty string.
    /// </summary>
    private string BytesToHexString(byte[] bytes) {
        if (bytes == null) {
            return string.Empty;
        }

        string result = "";

        for (int i = 0; i < bytes.Length; i++) {
            result = result + "0x" + bytes[i].ToString("x");

            if (i < bytes.Length - 1) {
                result += ", ";
            }
        }

        return result;
    }

    /// <summary>
    /// Unrecognised codes are printed in hex after "Unknown: ".
    /// </summary>
    private static string GetStatusName(uint status) {
        switch (status) {
            case 1114112: return "HIDP_STATUS_SUCCESS";
            case 2148597761: return "HIDP_STATUS_NULL";
            case 3222339585: return "HIDP_STATUS_INVALID_PREPARSED_DATA";
            case 3222339586: return "HIDP_STATUS_INVALID_REPORT_TYPE";
            case 3222339587: return "HIDP_STATUS_INVALID_REPORT_LENGTH";
            case 3222339588: return "HIDP_STATUS_USAGE_NOT_FOUND";
            case 3222339589: return "HIDP_STATUS_VALUE_OUT_OF_RANGE";
            case 3222339590: return "HIDP_STATUS_BAD_LOG_PHY_VALUES";
            case 3222339591: return "HIDP_STATUS_BUFFER_TOO_SMALL";
            case 3222339592: return "HIDP_STATUS_INTERNAL_ERROR";
            case 3222339593: return "HIDP_STATUS_I8042_TRANS_UNKNOWN";
            case 3222339594: return "HIDP_STATUS_INCOMPATIBLE_REPORT_ID";
            case 3222339595: return "HIDP_STATUS_NOT_VALUE_ARRAY";
            case 3222339596: return "HIDP_STATUS_IS_VALUE_ARRAY";
            case 3222339597: return "HIDP_STATUS_DATA_INDEX_NOT_FOUND";
            case 3222339598: return "HIDP_STATUS_DATA_INDEX_OUT_OF_RANGE";
            case 3222339599: return "HIDP_STATUS_BUTTON_NOT_PRESSED";
            case 3222339600: return "HIDP_STATUS_REPORT_DOES_NOT_EXIST";
            case 3222339616: return "HIDP_STATUS_NOT_IMPLEMENTED";
            default:
                return "Unknown: 0x" + status.ToString("x");
        }
    }

    /// <summary>
    /// Holds one accepted button cap; UpdateButtons reads its report ID, usage page, link
    /// collection and usage range.
    /// </summary>
    private class ButtonInfo {
        public readonly HidValueCaps Caps;

        public ButtonInfo(HidValueCaps caps) {
            Caps = caps;
        }
    }

    /// <summary>
    /// Holds one accepted value cap, at the same index as its node in _dataNodes.
    /// </summary>
    private class ValueInfo {
        public readonly HidReportItem Caps;

        public ValueInfo(HidReportItem caps) {
            Caps = caps;
        }
    }

    /// <summary>
    /// Base of the lookup tree; IsRange tells GetItem which subclass to cast to.
    /// </summary>
    private abstract class DataNode {
        public readonly bool IsRange;

        protected DataNode(bool isRange) {
            IsRange = isRange;
        }
    }

    /// <summary>
    /// One slot per report item; a negative count is clamped to zero.
    /// </summary>
    private class ItemNode : DataNode {
        public readonly HidReportItem2[] Items;

        public ItemNode(int count)
            : base(false) {
            if (count < 0) {
                count = 0;
            }

            Items = new HidReportItem2[count];
        }
    }

    /// <summary>
    /// One ItemNode per data index of a range cap; a negative count is clamped to zero.
    /// </summary>
    private class RangeNode : DataNode {
        public readonly ItemNode[] Children;

        public RangeNode(int count)
            : base(true) {
            if (count < 0) {
                count = 0;
            }

            Children = new ItemNode[count];
        }
    }
}
