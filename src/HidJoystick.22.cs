/*
 * Presents a HID device as a joystick by turning its button and value capabilities into lookup
 * tables, then decoding incoming input reports into button, axis and hat state. StoreCapabilities
 * runs first in either constructor and fills parallel arrays: a usage, report ID and pressed flag
 * for each button, plus one element slot per accepted value capability, kept in the same order as
 * _analogCaps so that one capability index addresses both. For Phase.Hid sources a HidReportReader
 * hands report batches to ReadReport. For each report, ReadReport first pulls every data item into
 * _nativeButtonValueBuffer, then updates buttons, and last updates axes and hats from that buffer
 * and the raw bytes. Preparsed data is fetched and freed within each ReadReport call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using UnityEngine;

internal class HidJoystick : IHidDevice, IDisposable, IJoystickInput, IInputDeviceState
{
    /// <summary>
    /// HID parser status that every HidP call here is compared against; any other status counts as
    /// a failed read and that element or capability is skipped.
    /// </summary>
    private const int HIDP_STATUS_SUCCESS = 0x00110000;

    public int JoystickId { get { return _joystickId; } }
    public Phase JoystickSourceType { get { return _joystickSourceType; } }
    public IntPtr JoystickSourceHandle { get { return _joystickSourceHandle; } }

    /// <summary>
    /// Reads through _buttonSet, which StoreCapabilities creates only when the device reports
    /// button capabilities.
    /// </summary>
    public bool[] Buttons { get { return _buttonSet.Current.effectiveValue; } }
    public int[] HatValues { get { return _hatValues; } }
    public int ButtonCount { get { return _buttonCount; } }
    public int AxisCount { get { return _axisCount; } }
    public int HatCount { get { return _hatCount; } }
    /// <summary>
    /// True if capability parsing found at least one usable button, axis or hat.
    /// </summary>
    public bool HasElements { get { return _buttonCount > 0 || _axisCount > 0 || _hatCount > 0; } }
    public bool SupportsVibration { get { return false; } }
    public int VibrationMotorCount { get { return 0; } }
    public InputSource InputSource { get { return (InputSource)5; } }
    public AxisCollectorBase AxesState { get { return _axesState; } }

    /// <summary>
    /// Opens the device for reading and, for Phase.Hid sources only, starts a batch report reader.
    /// A failed open is logged, but construction still completes.
    /// </summary>
    public HidJoystick(int joystickId, Phase joystickSourceType, IntPtr joystickSourceHandle, HidDeviceBase hidDevice) : base(hidDevice) {
        _joystickId = joystickId;
        _joystickSourceType = joystickSourceType;
        _joystickSourceHandle = joystickSourceHandle;
        _axesState = new PlatformAxisCollector();
        StoreCapabilities();
        // Finish runs after StoreCapabilities because GetSlot feeds each new axis element into
        // _axesState while capabilities are parsed.
        _axesState.Finish();

        _HIDDevice.Open();
        if(!_HIDDevice.IsOpen) {
            Rewired.Logger.LogError("Failed to open HID device for reading. This device (" + ProductName + ") may not function.");
        }

        if(_joystickSourceType != Phase.Hid) return; // currently only read batch input for WinHID devices

        // The reader is sized to the device's input report length, and its callback routes every
        // batch into ReadReport.
        _hidReport = new HidReportReader(_HIDDevice.DevicePath, _HIDDevice.Capabilities.InputReportByteLength, ProductName, new HidReportReader.ReportCallback(OnBatchInputReportReceived));
    }

    /// <summary>
    /// Used by Create; it parses capabilities but neither opens the device nor starts a reader, and
    /// the source handle stays at its default.
    /// </summary>
    private HidJoystick(int joystickId, Phase joystickSourceType, HidDeviceInfo hidDevice) : base(hidDevice) {
        _joystickId = joystickId;
        _joystickSourceType = joystickSourceType;
        _axesState = new PlatformAxisCollector();
        StoreCapabilities();
        _axesState.Finish();
    }

    /// <summary>
    /// Decodes reportCount input reports laid out back to back, each reportByteLength bytes long,
    /// stamping every change with time. Returns early once disposed or when there is no data.
    /// </summary>
    public void ReadReport(IntPtr report, int reportDataLength, int reportCount, int reportByteLength, double time) {
        if(_HIDDisposed) return;
        if(reportDataLength <= 0) return;

        bool autoClose = false;
        IntPtr preparsedData = IntPtr.Zero;

        try {
            // Only non-Hid sources may open the handle on demand; a closed Hid source simply
            // returns at the next check.
            bool autoOpenClose = (_joystickSourceType != Phase.Hid);
            if(!_HIDDevice.IsOpen) {
                if(autoOpenClose) _HIDDevice.Open(); // open the file handle if it isn't already open
                if(!_HIDDevice.IsOpen) return;
                // Set only after a successful open here, so the finally block closes only a handle
                // that this call opened.
                autoClose = true;
            }

            if(!HidNative.HidD_GetPreparsedData(_HIDDevice.Handle, ref preparsedData)) { // Once you finish working with the preparsed data, call HidD_FreePreparsedData to free the buffer.
                // unable to get preparsed data
                return;
            }

            // A reportCount of zero still processes one report at the start of the buffer.
            for(int r = 0; r < Math.Max(1, reportCount); r++) {
                // Report r starts r * reportByteLength bytes in; with 9-byte reports, report 2
                // starts at byte 18.
                IntPtr bufferPtr = new IntPtr(report.ToInt64() + (long)r * reportByteLength);
                // The first byte of each report is taken as its report ID, and only capabilities
                // carrying the same ID are read from it.
                byte reportId = (reportByteLength > 0) ? Marshal.ReadByte(bufferPtr, 0) : (byte)0;

                // Must run first: it refills _nativeButtonValueBuffer with this report's data
                // items, which WriteValuesToSet then looks up by data index.
                ReadRawReport(bufferPtr, reportByteLength, preparsedData, _nativeButtonValueBuffer, _hidUsageValuesBuffer);
                ReadNativeButtons(bufferPtr, reportByteLength, preparsedData, reportId, time);
                WriteValuesToSet(_nativeButtonValueBuffer, bufferPtr, reportByteLength, preparsedData, reportId, time);
            }

        } catch {
            // if this fails, we'll be missing data. Just nap it.
        } finally {
            // Each cleanup step has its own try, so a failure freeing the preparsed data does not
            // stop the handle from being closed.
            try {
                // free preparsed data, if it was read
                if(preparsedData != IntPtr.Zero) HidNative.HidD_FreePreparsedData(preparsedData);
            } catch {; }
            try {
                // Close the device handle after refreshing the data
                if(autoClose) _HIDDevice.Close();
            } catch {; }
        }
    }

    /// <summary>
    /// Pumps the batch reader during the update, so report callbacks, and with them ReadReport,
    /// occur inside this call.
    /// </summary>
    public override void UpdateInputState(UpdateLoopType updateLoop) {
        base.UpdateInputState(updateLoop);
        _buttonSet.SetUpdateLoop(updateLoop);

        if(_joystickSourceType == Phase.Hid && _hidReport != null) _hidReport.UpdateInputState();
    }

    /// <summary>
    /// Only the current button set is cleared; axis and hat values persist until the next report
    /// overwrites them.
    /// </summary>
    public override void ClearPerFrameState() {
        _buttonSet.Current.ClearWasTrueThisFrame();
    }

    public override void OnInitialize() {
    }

    public override void OnShutdown() {
    }

    public override bool IsDeviceConnected() {
        return _HIDDevice.IsConnected;
    }

    public void SetJoystickId(int joystickId) {
        _joystickId = joystickId;
    }

    public void SetSourceHandle(IntPtr joystickSourceHandle) {
        _joystickSourceHandle = joystickSourceHandle;
    }

    /// <summary>
    /// Each accepted button becomes one entry in _buttonUsage, _reportIdArray and _buttonStates at
    /// the same index. Each accepted value capability adds one ElementBase to _axesStateCaps and
    /// one ValueElement to _analogCaps in the same order.
    /// </summary>
    private void StoreCapabilities() {

        // Buttons
        _buttonCount = 0;
        var buttonCaps = _HIDDevice.ButtonCapabilities;
        var buttonIndicesList = new List<ushort>();
        var buttonReportId = new List<byte>();
        var caps = new List<ButtonElement>();
        if(buttonCaps != null) {
            for(int i = 0; i < buttonCaps.Length; i++) {
                // Capabilities outside button usage pages are dropped before they are counted or
                // stored.
                if(!HidUsageHelper.IsButtonUsagePage(buttonCaps[i].UsagePage)) continue;
                if(buttonCaps[i].IsRange) {
                    var range = buttonCaps[i].Range;
                    var usageMin = range.UsageMin;
                    var usageMax = buttonCaps[i].Range.UsageMax;
                    // Inclusive count, so UsageMin 1 and UsageMax 12 give 12 buttons with usages 1
                    // through 12.
                    var l = (usageMax - usageMin + 1);
                    for(int j = 0; j < l; j++) {
                        _buttonCount++;
                        buttonIndicesList.Add((ushort)(usageMin + j));
                        buttonReportId.Add(buttonCaps[i].ReportID);
                    }
                } else {
                    // Single-usage buttons are kept only when the usage is known, whereas every
                    // usage inside a range is kept.
                    if(!HidUsageHelper.IsKnownUsage(buttonCaps[i].UsagePage, buttonCaps[i].NotRange.Usage)) continue;
                    _buttonCount++;
                    buttonIndicesList.Add(buttonCaps[i].NotRange.Usage);
                    buttonReportId.Add(buttonCaps[i].ReportID);
                }
                // One ButtonElement per accepted capability rather than per button;
                // ReadNativeButtons queries each of them.
                var c = new ButtonElement(buttonCaps[i]);
                caps.Add(c);
            }
            // need to keep a list of buttons we will be reading because buttons with 1 usage and 0 reportCount return no data
            _reportIdArray = buttonReportId.ToArray();
            _buttonStates = new bool[_buttonCount];
            _buttonUsage = buttonIndicesList.ToArray();
            // Sized to the total button count and initialised with the configured update loop.
            _buttonSet = new ButtonLoopSet(ReInput.configVars.updateLoop, _buttonCount);
            _buttonCaps = caps.ToArray();
        }

        var valueCaps = _HIDDevice.ValueCapabilities;

        if(valueCaps != null) {
            var analogCaps = new List<ValueElement>();
            var padList = new List<AxisElement>();
            var hatList = new List<HatElement>();
            var tmpAxisCaps = new List<ElementBase>();
            for(int i = 0; i < valueCaps.Length; i++) {
                var p = valueCaps[i].UsagePage;
                // Skipping here, before anything is added, keeps _axesStateCaps and _analogCaps
                // the same length and order.
                if(!HidUsageHelper.IsValueUsagePage(p)) continue;
                if(valueCaps[i].IsRange) {
                    var range = valueCaps[i].Range;
                    // Both counts are inclusive: DataIndexMin 4 to DataIndexMax 6 gives 3 values,
                    // and UsageMin 10 to UsageMax 12 gives 3 usages.
                    var numValues = (range.DataIndexMax - valueCaps[i].Range.DataIndexMin) + 1;
                    var numIndices = (range.UsageMax - valueCaps[i].Range.UsageMin) + 1;
                    // When there is one usage per data index, value k gets usage UsageMin + k;
                    // otherwise all values share UsageMin.
                    var usageMatchesCount = numIndices > 1 && numIndices == numValues;

                    var c = new RangeElement(numValues);
                    tmpAxisCaps.Add(c);

                    // store value counts for each usage - usages within a range may have more than one report with same data?
                    for(int k = 0; k < numValues; k++) {
                        var index = (!usageMatchesCount) ? valueCaps[i].Range.UsageMin : (ushort)(valueCaps[i].Range.UsageMin + k);
                        var reportCount = valueCaps[i].ReportCount;
                        c.Elements[k] = new ScalarElement(reportCount);
                        if(reportCount > 1) {
                            for(int r = 0; r < reportCount; r++) {
                                // Every report slot of a multi-count value gets its own element,
                                // so the array decoder can address each one by reportIndex.
                                var capability = GetSlot(padList, hatList, _axesState, valueCaps[i], index, true, k, r);
                                c.Elements[k].Values[r] = capability;
                            }
                        } else {
                            var capability = GetSlot(padList, hatList, _axesState, valueCaps[i], index, true, k, 0);
                            // GetSlot still adds the element to the axis or hat list when
                            // reportCount is 0, but no slot holds it, so it cannot be reached by
                            // capability index.
                            if(reportCount > 0) c.Elements[k].Values[0] = capability;
                        }
                    }
                } else {
                    var u = valueCaps[i].NotRange.Usage;
                    var reportCount = valueCaps[i].ReportCount;
                    var c = new ScalarElement(reportCount);
                    tmpAxisCaps.Add(c);
                    if(reportCount > 1) {
                        for(int k = 0; k < reportCount; k++) {
                            var capability = GetSlot(padList, hatList, _axesState, valueCaps[i], u, false, 0, k);
                            c.Values[k] = capability;
                        }
                    } else {
                        var capability = GetSlot(padList, hatList, _axesState, valueCaps[i], u, false, 0, 0);
                        if(reportCount > 0) c.Values[0] = capability;
                    }
                }
                var ac = new ValueElement(valueCaps[i]);
                analogCaps.Add(ac);
            }
            // Index i here matches index i in _analogCaps, which WriteValuesToSet passes to
            // GetCapability as capIndex.
            _axesStateCaps = tmpAxisCaps.ToArray();
            var temp = padList.ToArray();
            _axisCount = temp.Length;
            _pads = temp;

            var hatArray = hatList.ToArray();
            _hatCount = hatArray.Length;
            _hats = hatArray;
            // Every hat starts at -1 until a report supplies a value.
            _hatValues = new int[hatArray.Length];

            // init hat states
            for(int i = 0; i < _hatValues.Length; i++) {
                _hatValues[i] = -1;
            }

            _analogCaps = analogCaps.ToArray();
        }
        // Keeps GetCapability's length check valid when the device has no value capabilities.
        if(_axesStateCaps == null) _axesStateCaps = new ElementBase[0];
    }

    /// <summary>
    /// Marks the pressed buttons for this report ID, then releases those carrying this ID that were
    /// not reported. A button therefore changes state only when a report with its own ID arrives.
    /// </summary>
    private unsafe void ReadNativeButtons(IntPtr bufferPtr, int reportByteLength, IntPtr preparsedData, byte reportId, double time) {
        if(_buttonCount == 0) return;

        ButtonElement[] buttonCaps = _buttonCaps;
        if(buttonCaps == null) return;

        int usageCount = _buttonCount;
        // Room for one usage per known button, which is the capacity passed to HidP_GetUsages.
        ushort* usageDataBuffer = stackalloc ushort[usageCount];

        for(int i = 0; i < buttonCaps.Length; i++) {
            var cap = buttonCaps[i].Capabilities;
            // Capabilities that belong to other report IDs cannot be read from this report.
            if(cap.ReportID != reportId) continue;
            bool isRange = cap.IsRange;
            ushort usageRangeMin, usageRangeMax;
            if(isRange) {
                usageRangeMin = cap.Range.UsageMin;
                usageRangeMax = cap.Range.UsageMax;
            } else {
                usageRangeMin = cap.NotRange.Usage;
                usageRangeMax = usageRangeMin;
            }
            // In/out count: reset to full capacity for each capability, and HidP_GetUsages
            // replaces it with the number of pressed usages written.
            var usageDataCount = (uint)usageCount;
            // Report type 0 is the input report; this lists the pressed usages on this
            // capability's usage page and link collection.
            var status = HidNative.HidP_GetUsages(0, cap.UsagePage, cap.LinkCollection, (IntPtr)(void*)usageDataBuffer, ref usageDataCount, preparsedData, bufferPtr, (uint)reportByteLength);
            if(status != HIDP_STATUS_SUCCESS) continue;
            for(int j = 0; j < usageDataCount; j++) {
                var u = usageDataBuffer[j];
                if(isRange) {
                    // The list can contain usages from other capabilities on the same page, so
                    // only usages inside this capability's own range are accepted.
                    if(u < usageRangeMin) continue;
                    if(u > usageRangeMax) continue;
                } else {
                    if(u != cap.NotRange.Usage) continue;
                }
                // Maps a usage to the first button index with that usage, or -1, in which case it
                // is skipped.
                int index = ArrayTools.IndexOf(_buttonUsage, u);
                if(index < 0) continue;
                _buttonSet.SetValue(index, true, time);
                _buttonStates[index] = true;
            }
        }
        // A flag set in the first loop shields its button from release and is reset, leaving
        // _buttonStates all false for the next report.
        for(int i = 0; i < _buttonCount; i++) {
            if(_reportIdArray[i] != reportId) continue;
            if(!_buttonStates[i]) _buttonSet.SetValue(i, false, time);
            else _buttonStates[i] = false;
        }
    }

    /// <summary>
    /// Refreshes the axes and hats whose report ID matches, then copies every hat value into
    /// _hatValues.
    /// </summary>
    private void WriteValuesToSet(AList<HidNative.ReportItem> usageDataBuffer, IntPtr bufferPtr, int reportByteLength, IntPtr preparsedData, byte reportId, double time) {
        if(_axisCount == 0 && _hatCount == 0) return;
        ValueElement[] analogCaps = this._analogCaps;
        if(analogCaps == null) return;
        // find matching report ID and invalidate each of the related axes
        for(int i = 0; i < _axisCount; i++) {
            if(_pads[i].reportId == reportId) {
                _pads[i].InvalidateRawValue();
            }
        }
        // find matching report ID and invalidate each of the related hats
        for(int i = 0; i < _hatCount; i++) {
            if(_hats[i].reportId == reportId) {
                _hats[i].InvalidateRawValue();
            }
        }
        // Index i is the capability index shared with _axesStateCaps, and GetCapability uses it to
        // find the element slots.
        for(int i = 0; i < analogCaps.Length; i++) {
            var axisCap = analogCaps[i];
            var cap = axisCap.Capabilities;
            if(cap.ReportID != reportId) continue;
            if(cap.IsRange) {
                // Data index count of a range, inclusive: DataIndexMin 2, DataIndexMax 4 gives 3 reads.
                var count2 = (uint)cap.Range.DataIndexMax - (uint)cap.Range.DataIndexMin + 1;
                var usage = cap.Range.UsageMin;
                // Unless there is one usage per data index, every read uses the same usage and only
                // the data index, via j, differs.
                var rangeIsGreater = cap.Range.UsageMax > usage && (uint)cap.Range.UsageMax - (uint)usage + 1 == count2;
                for(int j = 0; j < count2; j++) {
                    // For example, UsageMin 10, UsageMax 12 and three data indices yield usages
                    // 10, 11 and 12 for j = 0, 1 and 2.
                    if(rangeIsGreater) usage = (ushort)(cap.Range.UsageMin + j);
                    ReadValue(usageDataBuffer, i, axisCap, usage, bufferPtr, preparsedData, reportByteLength, j);
                }
            } else {
                // An index of -1 marks a single-usage capability, which takes its data index from
                // NotRange.
                ReadValue(usageDataBuffer, i, axisCap, cap.NotRange.Usage, bufferPtr, preparsedData, reportByteLength, -1);
            }
        }
        // Covers every hat, including those this report did not touch.
        for(int i = 0; i < _hatCount; i++) {
            _hatValues[i] = _hats[i].value;
        }
    }

    /// <summary>
    /// A value with ReportCount above 1 is fetched as a packed array and unpacked; a single value
    /// is found in the data items gathered by ReadRawReport.
    /// </summary>
    private void ReadValue(AList<HidNative.ReportItem> usageDataBuffer, int capIndex, ValueElement axisCap, ushort usage, IntPtr bufferPtr, IntPtr preparsedData, int reportByteLength, int index) {

        var cap = axisCap.Capabilities;
        var numBytes = cap.ReportCount;
        if(numBytes > 1) {
            if(cap.BitSize <= 0) return; // broken - values can't be less than 1 byte
            // The byte count rounds up: 3 values of 10 bits are 30 bits, which gives 3 full bytes
            // plus 1 leftover, 4 bytes in all.
            var fullBytes = (numBytes * cap.BitSize) / 8; // number of 8 bit values
            var hasLeftover = ((numBytes * cap.BitSize) % 8 == 0) ? 0 : 1;
            var byteCount = fullBytes + hasLeftover;
            // Unmanaged scratch space for HidP_GetUsageValueArray, released straight after
            // decoding.
            var byteReportPtr = Marshal.AllocHGlobal(byteCount);
            if(ReadRawReportByteArray(cap, reportByteLength, bufferPtr, preparsedData, usage, numBytes, byteCount, byteReportPtr)) {
                WriteRawReportByteArray(capIndex, cap.UsagePage, usage, index, numBytes, byteReportPtr, byteCount, cap.BitSize);
            }
            Marshal.FreeHGlobal(byteReportPtr);
        } else {
            uint value;
            // If no data item matches, nothing is written and the element keeps the state it had
            // after invalidation.
            if(ReadRawReportValueUint(usageDataBuffer, cap, index, out value)) {
                WriteRawReport(capIndex, cap.UsagePage, usage, value, index, 0);
            }
        }
    }

    private bool ReadRawReportValueUint(AList<HidNative.ReportItem> usageDataBuffer, HidReportItem cap, int index, out uint value) {
        int usageDataBufferCount = usageDataBuffer.Count;
        // Range reads clamp to DataIndexMax, so with DataIndexMin 4 and DataIndexMax 6, index 5
        // resolves to 6; index -1 uses the single data index.
        var dataIndex = (index >= 0) ? Mathf.Min(cap.Range.DataIndexMin + index, cap.Range.DataIndexMax) : cap.NotRange.DataIndex;

        for(int i = 0; i < usageDataBufferCount; i++) {
            // Linear scan in which the first item with a matching data index wins.
            if(usageDataBuffer._items[i].DataIndex == dataIndex) {
                value = usageDataBuffer[i].RawValue;
                return true;
            }
        }
        value = 0;
        return false;
    }

    /// <summary>
    /// Reads a single raw value for one usage straight from the report bytes with
    /// HidP_GetUsageValue.
    /// </summary>
    private bool ReadRawReportValueUint(HidReportItem cap, int reportByteLength, IntPtr bufferPtr, IntPtr preparsedData, ushort usage, out uint value) {
        var status = HidNative.HidP_GetUsageValue(0, cap.UsagePage, cap.LinkCollection, usage, out value, preparsedData, bufferPtr, (uint)reportByteLength);
        if(status == HIDP_STATUS_SUCCESS) return true;
        return false;
    }

    /// <summary>
    /// Reads a signed value that HidP_GetScaledUsageValue scales into the capability's physical
    /// range.
    /// </summary>
    private bool ReadRawReportValueInt(HidReportItem cap, int reportByteLength, IntPtr bufferPtr, IntPtr preparsedData, ushort usage, out int value) {
        var status = HidNative.HidP_GetScaledUsageValue(0, cap.UsagePage, cap.LinkCollection, usage, out value, preparsedData, bufferPtr, (uint)reportByteLength);
        if(status == HIDP_STATUS_SUCCESS) return true;
        return false;
    }

    /// <summary>
    /// Copies the packed value array of one usage into valueData; byteCount must cover reportCount
    /// times BitSize bits.
    /// </summary>
    private bool ReadRawReportByteArray(HidReportItem cap, int reportByteLength, IntPtr bufferPtr, IntPtr preparsedData, ushort usage, int reportCount, int byteCount, IntPtr valueData) {
        var status = HidNative.HidP_GetUsageValueArray(0, cap.UsagePage, cap.LinkCollection, usage, valueData, (ushort)byteCount, preparsedData, bufferPtr, (uint)reportByteLength);
        if(status == HIDP_STATUS_SUCCESS) return true;
        return false;
    }

    /// <summary>
    /// Gathers every data item of one input report with HidP_GetData. The buffer is cleared first
    /// so that items from the previous report cannot match.
    /// </summary>
    private static unsafe bool ReadRawReport(IntPtr bufferPtr, int reportByteLength, IntPtr preparsedData, AList<HidNative.ReportItem> usageDataBuffer, NativeBuffer usageValuesBuffer) {
        usageDataBuffer.Clear();
        // Maximum number of data items an input report can hold for this device.
        var usageLength = HidNative.HidP_MaxDataListLength(0, preparsedData);
        var usageCount = usageLength * 8;
        // Room for that many items at eight bytes each. The buffer only grows here and is reused
        // across reports.
        if(usageValuesBuffer.Length < usageCount) usageValuesBuffer.Resize(usageCount, false);
        IntPtr valueData = usageValuesBuffer.Pointer;
        // In/out: the capacity in items going in, the number of items returned coming out.
        uint usageNumber = (uint)usageLength;
        var status = HidNative.HidP_GetData(0, valueData, ref usageNumber, preparsedData, bufferPtr, (uint)reportByteLength);
        if(status == HIDP_STATUS_SUCCESS && usageNumber > 0) {
            HidNative.ReportItem* temp = (HidNative.ReportItem*)(void*)valueData;
            for(int i = 0; i < usageNumber; i++) {
                usageDataBuffer.Add(temp[i]);
            }
        }

        if(status == HIDP_STATUS_SUCCESS) return true;
        return false;
    }

    /// <summary>
    /// Usages that are neither axes nor hats are ignored.
    /// </summary>
    private void WriteRawReport(int capIndex, ushort usagePage, ushort usage, uint value, int index, int reportIndex) {
        if(HidUsageHelper.IsAxisUsage(usagePage, usage)) {
            // is an control pad
            SetAxisRawValue(capIndex, usagePage, usage, index, reportIndex, value);
            return;
        }
        if(HidUsageHelper.IsHatUsage(usagePage, usage)) {
            SetHatRawValue(capIndex, usagePage, usage, index, reportIndex, value);
        }
    }

    /// <summary>
    /// Unpacks reportCount fields of bitSize bits each, packed low bit first, and writes field i to
    /// report slot i of the element.
    /// </summary>
    private unsafe void WriteRawReportByteArray(int capIndex, ushort usagePage, ushort usage, int index, ushort reportCount, IntPtr bytes, int byteCount, ushort bitSize) {

        if(reportCount <= 1 || byteCount <= 0 || bitSize == 0) return; // not ready

        // convert to modIndex-indexed
        int modIndex = bitSize % 8;
        int intSize = bitSize / 8;
        if(modIndex != 0) intSize += 1;
        // Only the low four bytes of a field fit into the uint, so fields wider than 32 bits lose
        // their high bytes.
        int bytesToSave = Math.Min(4, intSize);
        byte* ptr = (byte*)(void*)bytes;

        byte* buffer = stackalloc byte[intSize];

        // The buffer is zeroed for each field so that bits from the previous field do not carry
        // over.
        for(ushort i = 0; i < reportCount; i++) {
            // clear buffer
            for(int j = 0; j < intSize; j++) {
                buffer[j] = 0;
            }

            // With bitSize 10, field 1 starts at bit 10, which is byte 1 with an offset of 2 bits.
            int bitIndex = i * bitSize;
            int byteIndex = bitIndex / 8;
            int currentModIndex = bitIndex - (byteIndex * 8);

            int bitsLeft = bitSize;

            for(int j = 0; j < intSize; j++) {

                int bitCount = Math.Min(8, bitsLeft);
                int bitsToShift = currentModIndex + bitCount;
                int c = 0;
                for(int k = currentModIndex; k < bitsToShift; k++) {
                    // Field 1 of 10 bits reads bits 10 to 17 into byte 0 and then bits 18 and 19
                    // into byte 1.
                    int bitPos = bitIndex + (j * 8) + c;
                    var bitEnabled = (ptr[bitPos >> 3] & (1 << (bitPos & 7))) != 0;

                    if(bitEnabled == true) {
                        buffer[j] = (byte)(buffer[j] | (byte)(1 << c));
                    }
                    c++;
                    bitsLeft--;
                }
                // The loop bounds only set how many bits are taken; each bit is read at its
                // absolute position from bitIndex.
                currentModIndex = 0;
            }

            // Bytes are written in memory order, so on little-endian hardware byte 0 becomes the
            // least significant byte.
            uint ret = 0;
            for(int j = 0; j < bytesToSave; j++) {
                ((byte*)(&ret))[j] = buffer[j];
            }

            if(HidUsageHelper.IsAxisUsage(usagePage, usage)) {
                // is an control pad
                SetAxisRawValue(capIndex, usagePage, usage, index, i, ret);
            } else if(HidUsageHelper.IsHatUsage(usagePage, usage)) {
                SetHatRawValue(capIndex, usagePage, usage, index, i, ret);
            }
        }
    }

    /// <summary>
    /// A slot that is empty or holds a hat gives null from the as-cast, and the value is dropped.
    /// </summary>
    private void SetAxisRawValue(int capIndex, ushort usagePage, ushort usage, int index, int reportIndex, uint value) {
        AxisElement pad = GetCapability(_axesStateCaps, capIndex, index, reportIndex) as AxisElement;
        if(ReferenceEquals(pad, null)) return;
        pad.rawValue = value;
    }

    private void SetHatRawValue(int capIndex, ushort usagePage, ushort usage, int index, int reportIndex, uint value) {
        HatElement hat = GetCapability(_axesStateCaps, capIndex, index, reportIndex) as HatElement;
        if(ReferenceEquals(hat, null)) return;
        hat.rawValue = value;
    }

    /// <summary>
    /// The batch holds reportCount reports of reportByteLength bytes each, so 3 reports of 9 bytes
    /// pass 27 as the data length.
    /// </summary>
    private void OnBatchInputReportReceived(IntPtr report, int reportByteLength, int reportCount, double timeSeconds) {
        ReadReport(report, reportByteLength * reportCount, reportCount, reportByteLength, timeSeconds);
    }

    /// <summary>
    /// Repeated calls do nothing after the first. The reader and the native buffer are released
    /// only on an explicit Dispose.
    /// </summary>
    protected override void Dispose(bool calledFromDisposeMethod) {
        if(_HIDDisposed) return;
        if(calledFromDisposeMethod) {
            if(_hidReport != null) _hidReport.Dispose();
            if(!ReferenceEquals(_hidUsageValuesBuffer, null)) _hidUsageValuesBuffer.Dispose();
        }
        // Set before the base call so that any later ReadReport returns at its first check.
        _HIDDisposed = true;
        base.Dispose(calledFromDisposeMethod);
    }

    public static HidJoystick Create(int joystickId, Phase joystickSourceType, HidDeviceInfo hidDevice) {
        return new HidJoystick(joystickId, joystickSourceType, hidDevice);
    }

    private static ReportValue GetSlot(List<AxisElement> pads, List<HatElement> hats, PlatformAxisCollector collector, HidReportItem valueCap, ushort usage, bool isRange, int index, int reportIndex) {
        // A range item takes DataIndexMin plus its position; a single item takes its own data
        // index.
        var usageIndex = (isRange == true) ? valueCap.Range.DataIndexMin + index : valueCap.NotRange.DataIndex;

        if(HidUsageHelper.IsAxisUsage(valueCap.UsagePage, usage)) {
            // is potentially an analog
            var pad = new AxisElement(valueCap.ReportID, valueCap.UsagePage, usage, usageIndex, valueCap.BitSize, valueCap.LogicalMin, valueCap.LogicalMax, valueCap.PhysicalMin, valueCap.PhysicalMax, valueCap.Units, valueCap.UnitsExp, reportIndex, HidUsageHelper.IsKnownUsage(valueCap.UsagePage, usage));
            pads.Add(pad);
            // Each new axis is registered with the collector, which is why Finish must wait until
            // parsing is done.
            collector.Collect(pad); // analog axis
            return pad;
        } else {
            if(HidUsageHelper.IsHatUsage(valueCap.UsagePage, usage)) {
                var hat = new HatElement(valueCap.ReportID, valueCap.UsagePage, usage, usageIndex, valueCap.BitSize, valueCap.LogicalMin, valueCap.LogicalMax, valueCap.PhysicalMin, valueCap.PhysicalMax, valueCap.Units, valueCap.UnitsExp, reportIndex);
                hats.Add(hat);
                return hat;
            }
        }
        // Usages that are neither axes nor hats get no element, so their slots stay null.
        return null;
    }

    /// <summary>
    /// Walks capability index, then element index for ranges, then report slot, and returns null at
    /// the first step that is out of bounds or empty.
    /// </summary>
    private ReportValue GetCapability(ElementBase[] caps, int capIndex, int elementIndex, int reportIndex) {
        // The unsigned compare rejects negative indices as well as those past the end.
        if((uint)capIndex >= (uint)caps.Length) return null;
        var cap = caps[capIndex];
        if(cap == null) return null;
        ScalarElement element;
        if(cap.IsRange) {
            ScalarElement[] elements = ((RangeElement)cap).Elements;
            if((uint)elementIndex >= (uint)elements.Length) return null;
            element = elements[elementIndex];
        } else {
            element = (ScalarElement)cap;
        }

        if((uint)reportIndex >= (uint)element.Values.Length) return null;
        return element.Values[reportIndex];
    }

    /// <summary>
    /// Formats bytes as lowercase unpadded hex, so {1, 255} becomes "0x1, 0xff"; null gives an
    /// empty string.
    /// </summary>
    private string ArrayToString(byte[] array) {
        if(array == null) return string.Empty;
        string text = "";
        for(int i = 0; i < array.Length; i++) {
            text += "0x" + array[i].ToString("x");
            if(i < array.Length - 1) text += ", ";
        }
        return text;
    }

    /// <summary>
    /// Turns a HID parser status into its name for messages; unlisted codes come back as "Unknown:
    /// 0x" followed by lowercase hex.
    /// </summary>
    private static string GetWin32ErrorString(uint code) {
        switch(code) {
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
            default: return "Unknown: 0x" + code.ToString("x");
        }
    }

    #region Classes

    private class ButtonElement {
        public readonly HidValueCaps Capabilities;
        public ButtonElement(HidValueCaps cap) {
            this.Capabilities = cap;
        }
    }
    private class ValueElement {
        public readonly HidReportItem Capabilities;
        public ValueElement(HidReportItem cap) {
            this.Capabilities = cap;
        }
    }
    /// <summary>
    /// GetCapability checks IsRange to decide whether to cast to RangeElement or to ScalarElement.
    /// </summary>
    private abstract class ElementBase {
        public readonly bool IsRange;
        protected ElementBase(bool isRange) {
            this.IsRange = isRange;
        }
    }
    /// <summary>
    /// One slot per report count; a negative count gives an empty array.
    /// </summary>
    private class ScalarElement : ElementBase {
        public readonly ReportValue[] Values;
        public ScalarElement(int count) : base(false) {
            if(count < 0) count = 0;
            this.Values = new ReportValue[count];
        }
    }
    /// <summary>
    /// One ScalarElement per data index of a range capability.
    /// </summary>
    private class RangeElement : ElementBase {
        public readonly ScalarElement[] Elements;
        public RangeElement(int count) : base(true) {
            if(count < 0) count = 0;
            this.Elements = new ScalarElement[count];
        }
    }
    #endregion

    #region Windows HID Support
    private int _joystickId;
    private IntPtr _joystickSourceHandle;

    #region Native HID API Members

    private int _buttonCount;
    private int _axisCount;
    private int _hatCount;

    private ButtonLoopSet _buttonSet;

    private ButtonElement[] _buttonCaps;
    private ValueElement[] _analogCaps;
    /// <summary>
    /// Indexed by button index, the same index used by _reportIdArray, _buttonStates and
    /// _buttonSet.
    /// </summary>
    private ushort[] _buttonUsage;
    private int[] _hatValues;
    private ElementBase[] _axesStateCaps;
    private byte[] _reportIdArray;
    /// <summary>
    /// Scratch flags that ReadNativeButtons sets and clears within a single report.
    /// </summary>
    private bool[] _buttonStates;
    private AxisElement[] _pads;
    private HatElement[] _hats;
    private PlatformAxisCollector _axesState;

    private readonly HidReportReader _hidReport;
    #endregion

    private readonly Phase _joystickSourceType;
    /// <summary>
    /// Holds all data items of the current report, axes and hats included, not only buttons.
    /// </summary>
    private readonly AList<HidNative.ReportItem> _nativeButtonValueBuffer = new AList<HidNative.ReportItem>();
    /// <summary>
    /// Native scratch memory that HidP_GetData writes into; it is grown as needed and disposed with
    /// the joystick.
    /// </summary>
    private readonly NativeBuffer _hidUsageValuesBuffer = new NativeBuffer(0);
    private bool _HIDDisposed;

    #endregion
}
