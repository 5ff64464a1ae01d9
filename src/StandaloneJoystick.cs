/*
 * Turns a raw HID joystick into per-frame button, axis and hat values. At construction, Rebuild
 * reads the device's button and value capabilities into flat arrays, one slot per usage or report
 * element, and registers axes with the axis mapper, which must exist before Rebuild and is
 * finished after it. Reports come in through UpdateValue, either from the polling handler's
 * callback for Hid sources or from a direct call. UpdateValue splits the buffer into reports and
 * hands each report, matched by its report ID, to ReadButtons and ReadValues. Those write into the
 * button loop set and the axis and value items that the public properties expose.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Rewired;
using Rewired.Utils;

internal class StandaloneJoystick : RawHidController, IDisposable, IJoystickSource, IInputDevice {

    /// <summary>
    /// Status value the HidP calls return on success; GetStatusString maps the same code to its
    /// name.
    /// </summary>
    private const int HidpStatusSuccess = 0x110000;

    private int _joystickId;
    private JoystickSourceType _joystickSourceType;
    private IntPtr _joystickSourceHandle;

    /// <summary>
    /// Report ID of each button slot, parallel to _buttonUsages, so a report only releases the
    /// buttons it carries.
    /// </summary>
    private byte[] _buttonReportIds;
    /// <summary>
    /// Per-slot scratch marks set by ReadButtons while it scans the pressed usages, and cleared in
    /// its release pass.
    /// </summary>
    private bool[] _buttonPressed;
    /// <summary>
    /// Axis items in capability order. FindAxisIndex searches this array, and _sortedAxisItems
    /// holds the same items ordered by page and usage.
    /// </summary>
    private ReportValueItem[] _axisItems;
    private ReportValueItem[] _sortedAxisItems;
    private ValueCapability[] _valueItems;
    /// <summary>
    /// Snapshot of each hat item's Value, refreshed after every ReadValues call and set to -1 until
    /// then.
    /// </summary>
    private int[] _valueIndices;

    private int _buttonCount;
    private int _axisCount;
    private int _valueCount;

    private ButtonLoopSet _buttonValues;

    private CollectionNode[] _buttonNodes;
    private ValueNode[] _valueNodes;
    private ushort[] _buttonUsages;
    /// <summary>
    /// Holds the usages most recently read by ReadButtons.
    /// </summary>
    private ushort[] _usageBuffer = new ushort[256];

    private RawAxisMapper _axisMapper;
    private readonly PollingHandler _pollingHandler;
    private bool _isDisposed;

    public int JoystickId { get { return _joystickId; } }
    public JoystickSourceType SourceType { get { return _joystickSourceType; } }
    public IntPtr SourceHandle { get { return _joystickSourceHandle; } }

    /// <summary>
    /// Effective button states of the data set for the update loop chosen in the last Update call.
    /// </summary>
    public bool[] ButtonStates { get { return ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)_buttonValues).Current.effectiveValue; } }
    public int[] ValueIndices { get { return _valueIndices; } }
    public int ButtonCount { get { return _buttonCount; } }
    public int AxisCount { get { return _axisCount; } }
    public int ValueCount { get { return _valueCount; } }
    public bool HasInputs { get { return _buttonCount > 0 || _axisCount > 0 || _valueCount > 0; } }

    public bool SupportsForceFeedback { get { return false; } }
    public int Priority { get { return 0; } }

    public InputSource InputSourceKind { get { return (InputSource)5; } }
    public AxisHandler Builder { get { return _axisMapper; } }

    /// <summary>
    /// Public path: unlike Create, it opens the device for reading and, for Hid sources only,
    /// builds a polling handler sized to the input report length that feeds
    /// OnControllerUpdateHandler.
    /// </summary>
    public StandaloneJoystick(int joystickId, JoystickSourceType joystickSourceType, IntPtr joystickSourceHandle, HidDevice hidDevice)
    : base(hidDevice) {
        _joystickId = joystickId;
        _joystickSourceType = joystickSourceType;
        _joystickSourceHandle = joystickSourceHandle;

        // The mapper must exist before Rebuild, because AddValue registers each axis with it, and
        // Finish runs only after all axes are added.
        _axisMapper = new RawAxisMapper();
        Rebuild();
        _axisMapper.Finish();

        HidDevice.OpenDevice();
        // A failed open is only logged, so construction still completes. For Hid sources
        // UpdateValue will then return without reading.
        if (!HidDevice.IsOpen) Logger.LogError("Failed to open HID device for reading. This device (" + ProductNameValue + ") may not function.");

        if (_joystickSourceType == JoystickSourceType.Hid) {
            _pollingHandler = new PollingHandler(HidDevice.DevicePath, HidDevice.Caps.InputReportByteLength, ProductNameValue, new PollingHandler.ReportCallback(OnControllerUpdateHandler));
        }
    }

    /// <summary>
    /// Builds an instance without opening the device and without a polling handler, so reports
    /// reach it only through direct UpdateValue calls, which open the device on demand.
    /// </summary>
    public static StandaloneJoystick Create(int joystickId, JoystickSourceType joystickSourceType, HidDevice hidDevice) {
        return new StandaloneJoystick(joystickId, joystickSourceType, hidDevice);
    }

    private StandaloneJoystick(int joystickId, JoystickSourceType joystickSourceType, HidDevice hidDevice)
    : base(hidDevice) {
        _joystickId = joystickId;
        _joystickSourceType = joystickSourceType;

        _axisMapper = new RawAxisMapper();
        Rebuild();
        _axisMapper.Finish();
    }

    /// <summary>
    /// Decodes one buffer of input reports into button and value state. It is ignored after
    /// disposal and when dataLength is zero or negative.
    /// </summary>
    public void UpdateValue(IntPtr data, int dataLength, int reportCount, int reportLength, float deltaTime) {
        if (_isDisposed) return;

        if (dataLength <= 0) return;
        bool close = false;
        IntPtr preparsedData = IntPtr.Zero;
        try {
            // Only non-Hid sources may open the device here. A Hid source that is closed returns
            // without reading.
            bool openHere = _joystickSourceType != JoystickSourceType.Hid;
            if (!HidDevice.IsOpen) {
                if (openHere) HidDevice.OpenDevice();
                if (!HidDevice.IsOpen) return;
                // The device was opened by this call, so the finally block closes it again.
                close = true;
            }
            // Preparsed data is fetched on every call and freed in the finally block, even when
            // decoding throws.
            if (!HidpNativeMethods.HidD_GetPreparsedData(HidDevice.Handle, ref preparsedData)) return;

            // The data holds reportCount reports of reportLength bytes each; each is decoded in turn.
            for (int r = 0; r < Math.Max(1, reportCount); r++) {
                // Report r starts r * reportLength bytes into the data; with reportLength 16,
                // report 2 starts at byte 32. A reportCount of 0 still decodes one report.
                IntPtr report = new IntPtr(data.ToInt64() + (long)r * reportLength);
                // The first byte of a report is its report ID. With a zero length the ID is taken
                // as 0.
                byte reportId = reportLength > 0 ? Marshal.ReadByte(report, 0) : (byte)0;
                ReadButtons(report, reportCount, reportLength, preparsedData, reportId, deltaTime);
                ReadValues(report, reportCount, reportLength, preparsedData, reportId, deltaTime);
            }
        } catch {
            // prevent driver crashes from propagating
        } finally {
            // Each cleanup step is guarded on its own, so a failure freeing the preparsed data
            // does not stop the device from being closed.
            try { if (preparsedData != IntPtr.Zero) HidpNativeMethods.HidD_FreePreparsedData(preparsedData); } catch { }
            try { if (close) HidDevice.CloseDevice(); } catch { }
        }
    }

    /// <summary>
    /// Switches the button set to the loop being updated before polling, so any reports decoded
    /// during the poll land in that loop's data.
    /// </summary>
    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);

        ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)_buttonValues).SetUpdateLoop(updateLoop);

        if (_joystickSourceType == JoystickSourceType.Hid && _pollingHandler != null) {
            _pollingHandler.Poll();
        }
    }

    /// <summary>
    /// Resets the "was true this frame" flags of the current loop's button data once the frame's
    /// processing ends.
    /// </summary>
    public override void UpdateFinished() {
        ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)_buttonValues).Current.ClearWasTrueThisFrame();
    }

    /// <summary>
    /// Acquire and Unacquire do nothing. The device is opened in the public constructor or per call
    /// in UpdateValue.
    /// </summary>
    public override void Acquire() {
    }

    public override void Unacquire() {
    }

    public override bool IsAttached() {
        return HidDevice.IsConnected;
    }

    public void SetJoystickId(int id) {
        _joystickId = id;
    }

    public void SetJoystickSourceHandle(IntPtr handle) {
        _joystickSourceHandle = handle;
    }

    #region Update and Setup

    /// <summary>
    /// For each button cap that belongs to this report, asks HidP_GetUsages for the pressed usages
    /// and marks the matching button slots. It then releases every slot of the report that was not
    /// marked.
    /// </summary>
    private void ReadButtons(IntPtr report, int reportCount, int reportLength, IntPtr preparsedData, byte reportId, float deltaTime) {
        if (_buttonCount == 0) return;
        CollectionNode[] nodes = _buttonNodes;
        if (nodes == null) return;

        uint bufferLength = (uint)_buttonCount;
        // Holds up to _buttonCount 16-bit usages, 2 bytes each. It is freed after the caps loop
        // and reused by every cap.
        IntPtr buffer = Marshal.AllocHGlobal((int)bufferLength * 2);

        for (int i = 0; i < nodes.Length; i++) {
            CollectionCaps caps = nodes[i].cap;
            if (caps.ReportId != reportId) continue;

            bool isRange = caps.IsRange;
            ushort usageMin, usageMax;
            if (isRange) {
                usageMin = caps.Range.UsageMin;
                usageMax = caps.Range.UsageMax;
            } else {
                usageMin = caps.NotRange.Usage;
                usageMax = usageMin;
            }

            // usageCount is reset for each cap because HidP_GetUsages overwrites it with the
            // number of usages it returns.
            uint usageCount = bufferLength;
            int status = HidpNativeMethods.HidP_GetUsages(0, caps.UsagePage, caps.LinkCollection, buffer, ref usageCount, preparsedData, report, (uint)reportLength);
            if (status != HidpStatusSuccess) continue;

            for (int j = 0; j < usageCount; j++) {
                _usageBuffer[j] = (ushort)Marshal.ReadInt16(buffer, j * 2);
                ushort usage = _usageBuffer[j];
                if (isRange) {
                    // Usages outside this cap's range or single usage are skipped, so a cap only
                    // sets the buttons it declares.
                    if (usage < usageMin || usage > usageMax) continue;
                } else if (usage != caps.NotRange.Usage) {
                    continue;
                }
                // The first slot with this usage is used. The search covers all pages, because
                // only the usage value is compared.
                int index = ArrayTools.IndexOf(_buttonUsages, usage);
                if (index < 0) continue;
                _buttonValues.SetValue(index, true, deltaTime);
                _buttonPressed[index] = true;
            }
        }

        Marshal.FreeHGlobal(buffer);

        // Release buttons of this report that were not reported as pressed
        for (int i = 0; i < _buttonCount; i++) {
            if (_buttonReportIds[i] != reportId) continue;
            if (_buttonPressed[i]) {
                _buttonPressed[i] = false;
            } else {
                _buttonValues.SetValue(i, false, deltaTime);
            }
        }
    }

    /// <summary>
    /// Clears the axis and hat items of this report, reads every value cap of the report into them,
    /// and then copies every hat item's value into _valueIndices.
    /// </summary>
    private void ReadValues(IntPtr report, int reportCount, int reportLength, IntPtr preparsedData, byte reportId, float deltaTime) {
        if (_axisCount == 0 && _valueCount == 0) return;
        ValueNode[] nodes = _valueNodes;
        if (nodes == null) return;

        // Clearing first means an item that the report does not deliver this time does not keep an
        // old reading.
        for (int i = 0; i < _axisCount; i++) {
            if (_axisItems[i].ReportId != reportId) continue;
            _axisItems[i].Clear();
        }
        for (int i = 0; i < _valueCount; i++) {
            if (_valueItems[i].ReportId != reportId) continue;
            _valueItems[i].Clear();
        }

        for (int i = 0; i < nodes.Length; i++) {
            ValueNode node = nodes[i];
            ValueCaps caps = node.cap;
            if (caps.ReportId != reportId) continue;

            if (!caps.IsRange) {
                ReadValue(node, reportCount, reportLength, caps.NotRange.Usage, preparsedData, report, 0);
                continue;
            }

            // A range cap is read once per data index. When each data index has its own usage,
            // the element index is 0. Otherwise every data index shares UsageMin and j is passed
            // as the element index.
            uint usageCount = (uint)(caps.Range.UsageMax - caps.Range.UsageMin + 1);
            // Example: usages 0x30..0x32 with data indices 5..7 give three usages and three
            // indices, so each index reads its own usage at element 0. With one usage over three
            // indices, UsageMin is read with elements 0, 1 and 2.
            int dataIndexCount = caps.Range.DataIndexMax - caps.Range.DataIndexMin + 1;
            ushort usage = caps.Range.UsageMin;
            bool hasManyUsages = usageCount > 1 && usageCount == dataIndexCount;
            for (int j = 0; j < dataIndexCount; j++) {
                if (hasManyUsages) usage = (ushort)(caps.Range.UsageMin + j);
                ReadValue(node, reportCount, reportLength, usage, preparsedData, report, hasManyUsages ? 0 : j);
            }
        }

        for (int i = 0; i < _valueCount; i++) {
            _valueIndices[i] = _valueItems[i].Value;
        }
    }

    /// <summary>
    /// Reads a single value through HidP_GetUsageValue, or, when the cap repeats the field
    /// ReportCount times, reads the whole packed array and splits it up.
    /// </summary>
    private void ReadValue(ValueNode node, int reportCount, int reportLength, ushort usage, IntPtr preparsedData, IntPtr report, int index) {
        ValueCaps caps = node.cap;
        ushort count = caps.ReportCount;

        if (count <= 1) {
            uint value;
            if (!TryGetUsageValue(node, reportLength, preparsedData, report, usage, out value)) return;
            StoreValue(caps.UsagePage, usage, value, index);
            return;
        }

        if (caps.BitSize <= 0) return;

        // Byte length of count fields of BitSize bits, rounded up: 3 fields of 12 bits make 36
        // bits, which is 4 bytes plus 1 for the partial byte, so 5.
        int length = count * caps.BitSize / 8 + (count * caps.BitSize % 8 == 0 ? 0 : 1);
        IntPtr buffer = Marshal.AllocHGlobal(length);
        if (TryGetUsageValueArray(caps, reportLength, preparsedData, report, usage, count, length, buffer)) {
            StoreArrayValues(caps.UsagePage, usage, index, count, buffer, length, caps.BitSize);
        }
        Marshal.FreeHGlobal(buffer);
    }

    /// <summary>
    /// Reads one unscaled value for a usage from the report. Any status other than success returns
    /// false, and the read value is discarded.
    /// </summary>
    private bool TryGetUsageValue(ValueNode node, int reportLength, IntPtr preparsedData, IntPtr report, ushort usage, out uint value) {
        ValueCaps caps = node.cap;
        int status = HidpNativeMethods.HidP_GetUsageValue(0, caps.UsagePage, caps.LinkCollection, usage, out value, preparsedData, report, (uint)reportLength);
        return status == HidpStatusSuccess;
    }

    /// <summary>
    /// Like TryGetUsageValue, but through HidP_GetScaledUsageValue, which returns a signed value.
    /// </summary>
    private bool TryGetScaledUsageValue(ValueCaps caps, int reportLength, IntPtr preparsedData, IntPtr report, ushort usage, out int value) {
        int status = HidpNativeMethods.HidP_GetScaledUsageValue(0, caps.UsagePage, caps.LinkCollection, usage, out value, preparsedData, report, (uint)reportLength);
        return status == HidpStatusSuccess;
    }

    /// <summary>
    /// Fills buffer with the packed array of the usage. The reportCount parameter is not passed on,
    /// and the buffer length is cut to 16 bits.
    /// </summary>
    private bool TryGetUsageValueArray(ValueCaps caps, int reportLength, IntPtr preparsedData, IntPtr report, ushort usage, int reportCount, int bufferLength, IntPtr buffer) {
        int status = HidpNativeMethods.HidP_GetUsageValueArray(0, caps.UsagePage, caps.LinkCollection, usage, buffer, (ushort)bufferLength, preparsedData, report, (uint)reportLength);
        return status == HidpStatusSuccess;
    }

    /// <summary>
    /// Lists every data item present in the report through HidP_GetData. The list is sized by
    /// HidP_MaxDataListLength, and the item count is read back from lengthPtr. On failure the list
    /// is empty and the result is false.
    /// </summary>
    private bool TryGetData(int reportLength, IntPtr preparsedData, IntPtr report, out List<NativeCapsEntry> entries) {
        entries = new List<NativeCapsEntry>();
        IntPtr lengthPtr = Marshal.AllocHGlobal(IntPtr.Size);
        int maxLength = HidpNativeMethods.HidP_MaxDataListLength(0, preparsedData);
        Marshal.WriteIntPtr(lengthPtr, new IntPtr(maxLength));
        IntPtr dataList = Marshal.AllocHGlobal(maxLength * NativeCapsEntry.Size);

        int status = HidpNativeMethods.HidP_GetData(0, dataList, lengthPtr, preparsedData, report, (uint)reportLength);
        if (status == HidpStatusSuccess) {
            int count = Marshal.ReadIntPtr(lengthPtr).ToInt32();
            if (count > 0) {
                IntPtr current = dataList;
                for (int i = 0; i < count; i++) {
                    NativeCapsEntry entry = NativeCapsEntry.FromPointer(current);
                    current = NativeTools.OffsetIntPtr(current, NativeCapsEntry.Size);
                    entries.Add(entry);
                }
            }
        }

        Marshal.FreeHGlobal(lengthPtr);
        Marshal.FreeHGlobal(dataList);
        return status == HidpStatusSuccess;
    }

    /// <summary>
    /// Reads ceil(bitCount / 8) whole bytes starting at the byte offset and puts the first byte in
    /// the lowest position. For 12 bits it reads 2 bytes: bytes[offset] | bytes[offset+1] &lt;&lt;
    /// 8. It returns false if those bytes run past dataLength. A bitCount of 0 returns 0.
    /// </summary>
    private unsafe bool TryReadBits(IntPtr data, int dataLength, ushort bitCount, ushort offset, out uint value) {
        value = 0u;
        if (offset >= dataLength) return false;

        int byteCount = bitCount > 0 ? (bitCount + 8 - 1) / 8 : 0;
        if (offset + byteCount > dataLength) return false;

        byte* bytes = (byte*)data.ToPointer();
        if (byteCount == 1) {
            value = bytes[offset];
            return true;
        }
        for (int i = 0; i < byteCount; i++) {
            value = value | (uint)bytes[offset + i] << 8 * i;
        }
        return true;
    }

    /// <summary>
    /// Axis and button usages go to axis items and hat usages to value items. A usage that is
    /// neither is dropped.
    /// </summary>
    private void StoreValue(ushort usagePage, ushort usage, uint value, int index) {
        if (CodePointRules.IsAxisOrButtonUsage(usagePage, usage)) {
            SetAxisValue(usagePage, usage, index, value);
            return;
        }
        if (CodePointRules.IsHatUsage(usagePage, usage)) {
            SetOtherValue(usagePage, usage, index, value);
        }
    }

    /// <summary>
    /// Splits a packed array of reportCount fields of bitSize bits each and stores each field at
    /// element index * reportCount + i.
    /// </summary>
    private unsafe void StoreArrayValues(ushort usagePage, ushort usage, int index, ushort reportCount, IntPtr buffer, int bufferLength, ushort bitSize) {
        if (reportCount <= 1 || bufferLength <= 0) return;
        if (bitSize == 0) return;

        int byteCount = bitSize / 8;
        if (bitSize % 8 != 0) byteCount++;
        // Only the first four gathered bytes fit in the uint. Wider fields keep their low 32 bits.
        int copyCount = Math.Min(4, byteCount);
        byte* source = (byte*)buffer.ToPointer();
        byte* bits = stackalloc byte[byteCount];

        for (ushort i = 0; i < reportCount; i++) {
            for (int j = 0; j < byteCount; j++) {
                bits[j] = 0;
            }

            // Field i starts at bit i * bitSize. For bitSize 12 and i = 1, that is bit 12: byte 1,
            // bit 4.
            int bitOffset = i * bitSize;
            int byteOffset = bitOffset / 8;
            int bitStart = bitOffset - byteOffset * 8;
            int bitsLeft = bitSize;

            // Bits are gathered one output byte at a time into bits[], starting at bitStart in
            // source byte j and going on into the next source byte. The count of bits taken for
            // each byte is capped by bitsLeft, so the element never takes bits from the next one.
            for (int j = 0; j < byteCount; j++) {
                // With the 12-bit example, j = 0 takes source bits 4..7 of byte 1 and 0..3 of byte
                // 2. bitsLeft is then 4, so j = 1 takes only bits 4..7 of byte 2.
                int bitEnd = bitStart + Math.Min(8, bitsLeft);
                int target = 0;
                for (int bit = bitStart; bit < bitEnd; bit++) {
                    if ((source[byteOffset + j + (bit >> 3)] & 1 << (bit & 7)) != 0) {
                        bits[j] = (byte)(bits[j] | (byte)(1 << target));
                    }
                    target++;
                    bitsLeft--;
                }
            }

            // The gathered bytes are copied into the uint's memory in order.
            uint value = 0u;
            for (int j = 0; j < copyCount; j++) {
                ((byte*)&value)[j] = bits[j];
            }

            if (CodePointRules.IsAxisOrButtonUsage(usagePage, usage)) {
                SetAxisValue(usagePage, usage, index * reportCount + i, value);
            } else if (CodePointRules.IsHatUsage(usagePage, usage)) {
                SetOtherValue(usagePage, usage, index * reportCount + i, value);
            }
        }
    }

    /// <summary>
    /// Unknown combinations of usage and element are dropped, because FindAxisIndex returns -1 for
    /// them.
    /// </summary>
    private void SetAxisValue(ushort usagePage, ushort usage, int index, uint value) {
        int i = FindAxisIndex(usagePage, usage, index);
        if (i < 0) return;
        _axisItems[i].CurrentValue = value;
    }

    private void SetOtherValue(ushort usagePage, ushort usage, int index, uint value) {
        int i = FindValueIndex(usagePage, usage, index);
        if (i < 0) return;
        _valueItems[i].CurrentValue = value;
    }

    /// <summary>
    /// Builds all per-device tables from the capabilities. When ButtonCaps is null, the button
    /// arrays stay unset and _buttonCount stays 0. When ValueCaps is null, it returns before any
    /// axis or hat tables are built.
    /// </summary>
    private void Rebuild() {
        _buttonCount = 0;

        CollectionCaps[] buttonCaps = HidDevice.ButtonCaps;
        List<ushort> usages = new List<ushort>();
        List<byte> reportIds = new List<byte>();
        List<CollectionNode> buttonNodes = new List<CollectionNode>();

        if (buttonCaps != null) {
            for (int i = 0; i < buttonCaps.Length; i++) {
                if (!CodePointRules.IsButtonPage(buttonCaps[i].UsagePage)) continue;

                // A range cap gets one slot per usage, so usages 1..12 add 12 buttons. Only
                // single-usage caps are checked with IsButtonUsage.
                if (buttonCaps[i].IsRange) {
                    ushort first = buttonCaps[i].Range.UsageMin;
                    ushort last = buttonCaps[i].Range.UsageMax;
                    int count = last - first + 1;
                    for (int j = 0; j < count; j++) {
                        _buttonCount++;
                        usages.Add((ushort)(first + j));
                        reportIds.Add(buttonCaps[i].ReportId);
                    }
                } else {
                    if (!CodePointRules.IsButtonUsage(buttonCaps[i].UsagePage, buttonCaps[i].NotRange.Usage)) continue;
                    _buttonCount++;
                    usages.Add(buttonCaps[i].NotRange.Usage);
                    reportIds.Add(buttonCaps[i].ReportId);
                }

                buttonNodes.Add(new CollectionNode(buttonCaps[i]));
            }

            _buttonReportIds = reportIds.ToArray();
            _buttonPressed = new bool[_buttonCount];
            _buttonUsages = usages.ToArray();
            // One button data set per update loop named in the Rewired user config, each sized to
            // the button count.
            _buttonValues = new ButtonLoopSet(ReInput.UserData.ConfigVars.updateLoop, _buttonCount);
            _buttonNodes = buttonNodes.ToArray();
        }

        ValueCaps[] valueCaps = HidDevice.ValueCaps;
        if (valueCaps == null) return;

        List<ValueNode> valueNodes = new List<ValueNode>();
        List<ReportValueItem> axisItems = new List<ReportValueItem>();
        List<ValueCapability> valueItems = new List<ValueCapability>();

        for (int i = 0; i < valueCaps.Length; i++) {
            if (!CodePointRules.IsSupportedPage(valueCaps[i].UsagePage)) continue;

            // A single-usage cap with ReportCount n adds n items that share the usage and differ
            // only by element k. FindAxisIndex and FindValueIndex later tell them apart by the
            // order of occurrence.
            if (!valueCaps[i].IsRange) {
                ushort usage = valueCaps[i].NotRange.Usage;
                int reportCount = valueCaps[i].ReportCount;
                if (reportCount <= 1) {
                    AddValue(axisItems, valueItems, ref valueCaps[i], usage, false, 0, 0);
                } else {
                    for (int k = 0; k < reportCount; k++) {
                        AddValue(axisItems, valueItems, ref valueCaps[i], usage, false, 0, k);
                    }
                }
            } else {
                int dataIndexCount = valueCaps[i].Range.DataIndexMax - valueCaps[i].Range.DataIndexMin + 1;
                int usageCount = valueCaps[i].Range.UsageMax - valueCaps[i].Range.UsageMin + 1;
                // This uses the same rule as ReadValues. The range is split into one usage per
                // data index only when the counts match and there is more than one usage;
                // otherwise every data index uses UsageMin.
                bool usagePerDataIndex = usageCount > 1 && usageCount == dataIndexCount;

                for (int j = 0; j < dataIndexCount; j++) {
                    ushort usage = usagePerDataIndex ? (ushort)(valueCaps[i].Range.UsageMin + j) : valueCaps[i].Range.UsageMin;
                    int reportCount = valueCaps[i].ReportCount;
                    if (reportCount <= 1) {
                        AddValue(axisItems, valueItems, ref valueCaps[i], usage, true, j, 0);
                    } else {
                        for (int k = 0; k < reportCount; k++) {
                            AddValue(axisItems, valueItems, ref valueCaps[i], usage, true, j, k);
                        }
                    }
                }
            }

            // Every value cap on a supported page gets a node, even if none of its usages were
            // added. ReadValues later skips nothing here except by report ID.
            valueNodes.Add(new ValueNode(valueCaps[i]));
        }

        _axisItems = axisItems.ToArray();
        _axisCount = _axisItems.Length;

        if (axisItems.Count > 0) {
            // Only the list is sorted, and _axisItems was copied from it before the sort, so
            // _axisItems keeps capability order.
            axisItems.Sort(new Comparison<ReportValueItem>(CompareValueItems));
        }

        _sortedAxisItems = axisItems.ToArray();
        _valueItems = valueItems.ToArray();
        _valueCount = _valueItems.Length;
        _valueIndices = new int[_valueItems.Length];
        for (int i = 0; i < _valueIndices.Length; i++) {
            _valueIndices[i] = -1;
        }

        _valueNodes = valueNodes.ToArray();
    }

    /// <summary>
    /// Orders by usage page, then by usage. Items with equal page and usage compare as 0.
    /// </summary>
    private static int CompareValueItems(ReportValueItem a, ReportValueItem b) {
        if (a.UsagePage < b.UsagePage) return -1;
        if (a.UsagePage > b.UsagePage) return 1;
        if (a.Usage < b.Usage) return -1;
        if (a.Usage > b.Usage) return 1;
        return 0;
    }

    /// <summary>
    /// Adds an axis item, which is also registered with the axis mapper, or a hat value item. The
    /// data index is DataIndexMin plus the offset for range caps, or the cap's own DataIndex
    /// otherwise. Other usages are ignored.
    /// </summary>
    private void AddValue(List<ReportValueItem> axisItems, List<ValueCapability> valueItems, ref ValueCaps caps, ushort usage, bool isRange, int dataOffset, int index) {
        int dataIndex = isRange ? caps.Range.DataIndexMin + dataOffset : caps.NotRange.DataIndex;

        if (CodePointRules.IsAxisOrButtonUsage(caps.UsagePage, usage)) {
            // The last argument marks axis items whose usage is a button usage.
            ReportValueItem item = new ReportValueItem(caps.ReportId, caps.UsagePage, usage, dataIndex, caps.BitSize, caps.UnitsExp, caps.Units, caps.LogicalMin, caps.LogicalMax, caps.PhysicalMin, caps.PhysicalMax, index, CodePointRules.IsButtonUsage(caps.UsagePage, usage));
            _axisMapper.AddAxis(item);
            axisItems.Add(item);
            return;
        }

        if (CodePointRules.IsHatUsage(caps.UsagePage, usage)) {
            valueItems.Add(new ValueCapability(caps.ReportId, caps.UsagePage, usage, dataIndex, caps.BitSize, caps.UnitsExp, caps.Units, caps.LogicalMin, caps.LogicalMax, caps.PhysicalMin, caps.PhysicalMax, index));
        }
    }

    /// <summary>
    /// Finds the index of the axis item with the given usage, counting repeated usages by index. Returns -1 when the Usage is not found.
    /// </summary>
    private int FindAxisIndex(ushort usagePage, ushort usage, int index) {
        int numFound = 0;
        for (int i = 0; i < _axisItems.Length; i++) {
            if (_axisItems[i].Usage == usage && _axisItems[i].UsagePage == usagePage) {
                numFound++;
                if (index + 1 == numFound) return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Finds the index of the value item with the given usage, counting repeated usages by index. Returns -1 when the Usage is not found.
    /// </summary>
    private int FindValueIndex(ushort usagePage, ushort usage, int index) {
        int numFound = 0;
        for (int i = 0; i < _valueItems.Length; i++) {
            if (_valueItems[i].Usage == usage && _valueItems[i].UsagePage == usagePage) {
                numFound++;
                if (index + 1 == numFound) return i;
            }
        }
        return -1;
    }

    #endregion

    /// <summary>
    /// Formats each byte as lowercase hex with a 0x prefix and no padding, joined by ", ". For
    /// example, 10 and 255 give "0xa, 0xff". A null array gives an empty string.
    /// </summary>
    private string HidReportDescriptorToCSharpCodeByteString(byte[] descriptorBytes) {
        if (descriptorBytes == null) return string.Empty;
        string b = "";
        for (int i = 0; i < descriptorBytes.Length; i++) {
            b += "0x" + descriptorBytes[i].ToString("x");
            if (i < descriptorBytes.Length - 1) b += ", ";
        }
        return b;
    }

    /// <summary>
    /// Maps HidP status codes to their names, with a hex fallback for unknown codes.
    /// </summary>
    private string GetStatusString(uint status) {
        switch (status) {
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

    /// <summary>
    /// The polling callback's arguments are passed on as they stand: num_buttons * num_axes as the
    /// data length, num_axes as the report count and num_buttons as the report length.
    /// </summary>
    void OnControllerUpdateHandler(IntPtr SyncHandle, int num_buttons, int num_axes, float deltaTime) {
        UpdateValue(SyncHandle, num_buttons * num_axes, num_axes, num_buttons, deltaTime);
    }

    /// <summary>
    /// Only the managed polling handler is disposed, and only when disposing is true. The flag is
    /// set in both cases, so later UpdateValue calls return at once.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (_isDisposed) return;
        if (disposing) {
            if (_pollingHandler != null) _pollingHandler.Dispose();
        }
        _isDisposed = true;
        // Call base class implementation.
        base.Dispose(disposing);
    }

    /// <summary>
    /// Holds one button capability for ReadButtons to scan per report.
    /// </summary>
    private class CollectionNode {
        public readonly CollectionCaps cap;

        public CollectionNode(CollectionCaps cap) { this.cap = cap; }
    }

    /// <summary>
    /// Holds one value capability for ReadValues to scan per report.
    /// </summary>
    private class ValueNode {
        public readonly ValueCaps cap;

        public ValueNode(ValueCaps cap) { this.cap = cap; }
    }
}
