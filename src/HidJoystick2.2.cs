/*
 * Turns raw HID input reports into Rewired joystick button, axis and hat state. At construction,
 * InitializeElements walks the device's button and value capabilities once. It builds parallel
 * arrays of button usages and report ids, plus a tree of value slots (capability, range item,
 * array element) that point at axis and hat elements; axes are also fed to the axis mapper.
 * Reports arrive through UpdateValue, from the event sink callback or from outside. For each
 * report, ReadData fills the shared data list first, then UpdateButtons and UpdateValues apply
 * that report by its report id.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using UnityEngine;

internal class HidJoystick2 : JoystickBase, IJoystickDevice {
	private int _deviceIndex;
	private JoystickSourceType _sourceType;
	private IntPtr _sourceHandle;
	/// <summary>
	/// Report id of each button, indexed like _buttonUsages and _buttonPressed; UpdateButtons uses
	/// it to touch only the buttons belonging to the report being parsed.
	/// </summary>
	private byte[] _buttonReportIds;
	/// <summary>
	/// Scratch flags set in UpdateButtons' first pass for buttons seen pressed in the current
	/// report; the second pass releases unflagged buttons and resets the flags to false for the
	/// next report.
	/// </summary>
	private bool[] _buttonPressed;
	private HidAxisElement[] _axes;
	private HidHatSwitchElement[] _hats;
	/// <summary>
	/// One entry per hat, filled with -1 at initialization and overwritten from each hat's Value
	/// after every UpdateValues call.
	/// </summary>
	private int[] _hatValues;
	private int _buttonCount;
	private int _axisCount;
	private int _hatCount;
	private Rewired.ButtonLoopSet _buttons;
	private ReportItemEntry[] _reportItems;
	/// <summary>
	/// Value capability entries in the same order as _valueCaps, so one capIndex addresses both
	/// arrays.
	/// </summary>
	private ButtonCapsEntry[] _valueItems;
	/// <summary>
	/// Per capability, the element slots: a RangeValueCap holds one ArrayValueCap per data index,
	/// each with ReportCount slots; slots for usages that are neither axis nor hat stay null.
	/// </summary>
	private ValueCapBase[] _valueCaps;
	/// <summary>
	/// Usage of each button by index; lookups take the first match, so a usage listed twice always
	/// resolves to its lower index.
	/// </summary>
	private ushort[] _buttonUsages;
	private PlatformAxisMapper _axisMapper;

	private readonly HidEventSink _eventSink;

	// Shared data structures
	private readonly AList<HidNative.HidpData> _valueData = new AList<HidNative.HidpData>();
	/// <summary>
	/// Native memory for HidP data entries; starts empty and ReadData grows it as needed, never
	/// shrinking it.
	/// </summary>
	private NativeBuffer _nativeBuffer = new NativeBuffer(0);

	/// <summary>
	/// Set by Dispose; UpdateValue returns at once while it is true, so reports after disposal are
	/// dropped.
	/// </summary>
	private bool _disposed;

	public int DeviceIndex {
		get {
			return _deviceIndex;
		}
	}

	public JoystickSourceType State {
		get {
			return _sourceType;
		}
	}

	public IntPtr SourceHandle {
		get {
			return _sourceHandle;
		}
	}

	/// <summary>
	/// Effective button values of the current button set, indexed like _buttonUsages.
	/// </summary>
	public bool[] ButtonStates {
		get {
			return this._buttons.Current.effectiveValue;
		}
	}

	/// <summary>
	/// Returns the hat values array, -1 per hat until a report updates it.
	/// </summary>
	public int[] AxisValues {
		get {
			return _hatValues;
		}
	}

	/// <summary>
	/// Returns the button count.
	/// </summary>
	public int PovCount {
		get {
			return _buttonCount;
		}
	}

	public int HidAxisCount {
		get {
			return _axisCount;
		}
	}

	/// <summary>
	/// Returns the hat count.
	/// </summary>
	public int AxisCount {
		get {
			return _hatCount;
		}
	}

	/// <summary>
	/// True when initialization found at least one button, axis or hat; a device without any stays
	/// false regardless of its connection.
	/// </summary>
	public bool IsConnected {
		get {
			return _buttonCount > 0 || _axisCount > 0 || _hatCount > 0;
		}
	}

	public bool IsVirtual {
		get {
			return false;
		}
	}

	public int Priority {
		get {
			return 0;
		}
	}

	public InputSource Source {
		get {
			return (InputSource)5;
		}
	}

	public AxisBuilderBase Mapping {
		get {
			return _axisMapper;
		}
	}

	// Constructor
	public HidJoystick2(int joystickId, JoystickSourceType joystickSourceType, IntPtr joystickSourceHandle, HidDevice hidDevice) : base(hidDevice) {
		_deviceIndex = joystickId;
		_sourceType = joystickSourceType;
		_sourceHandle = joystickSourceHandle;
		// InitializeElements calls AddAxis on this mapper for each axis, so the mapper must exist
		// first and Finish must come after.
		_axisMapper = new PlatformAxisMapper();
		InitializeElements();
		_axisMapper.Finish();
		// Open the device for reading
		this.HidConnectionState.OpenDevice();
		// A failed open is only logged and construction continues; UpdateValue later returns early
		// for a Hid source whose device is not open.
		if(!this.HidConnectionState.IsOpen) {
			Rewired.Logger.LogError("Failed to open HID device for reading. This device (" + this.DeviceInfo + ") may not function.");
		}
		// Create the background reader
		if(_sourceType == JoystickSourceType.Hid) {
			// Only Hid sources get an event sink; it is sized by the device's input report byte
			// length and hands report blocks to OnReportReceived.
			_eventSink = new HidEventSink(this.HidConnectionState.DevicePath, this.HidConnectionState.Capabilities.InputReportByteLength, this.DeviceInfo, new HidEventSink.ReportCallback(this.OnReportReceived));
		}
	}

	/// <summary>
	/// Builds elements only: no device is opened and no event sink is created, so reports must come
	/// through UpdateValue, which opens the device per call for non-Hid sources.
	/// </summary>
	private HidJoystick2(int joystickId, JoystickSourceType joystickSourceType, HidDevice hidDevice) : base(hidDevice) {
		_deviceIndex = joystickId;
		_sourceType = joystickSourceType;
		_axisMapper = new PlatformAxisMapper();
		InitializeElements();
		_axisMapper.Finish();
	}

	/// <summary>
	/// Parses a block of reportCount input reports laid back to back, reportLength bytes each.
	/// Preparsed data is fetched on every call and freed in finally. A closed device is opened for
	/// this call only when the source is not Hid, and closed again afterwards. Any exception while
	/// parsing is swallowed, leaving elements with whatever earlier reports set.
	/// </summary>
	public void UpdateValue(IntPtr reportPtr, int totalLength, int reportCount, int reportLength, double timestamp) {
		if(_disposed) return;
		// Empty blocks are ignored before any native call.
		if(totalLength <= 0) return;

		bool closeDevice = false;
		IntPtr preparsedData = IntPtr.Zero;
		try {
			if(!this.HidConnectionState.IsOpen) {
				if(_sourceType != JoystickSourceType.Hid) {
					this.HidConnectionState.OpenDevice();
				}
				if(!this.HidConnectionState.IsOpen) {
					return;
				}
				// Records that this call opened the device, so finally closes it again.
				closeDevice = true;
			}

			if(HidNative.GetPreparsedData(this.HidConnectionState.Handle, ref preparsedData)) {
				// The block holds reportCount reports of reportLength bytes each; each is parsed in turn.
				for(int r = 0; r < Math.Max(1, reportCount); r++) {
					// Example: reportLength 64 and r 2 give the report at byte offset 128.
					IntPtr report = new IntPtr(reportPtr.ToInt64() + (long)r * reportLength);
					// The first byte is taken as the report id and matched against capability
					// report ids; with a zero length the id is 0.
					byte reportId = (reportLength > 0) ? Marshal.ReadByte(report, 0) : (byte)0;
					// ReadData must run first: it refills the shared _valueData that UpdateValues
					// reads through TryGetValue.
					ReadData(report, reportLength, preparsedData, this._valueData, this._nativeBuffer);
					this.UpdateButtons(report, reportLength, preparsedData, reportId, timestamp);
					this.UpdateValues(this._valueData, report, reportLength, preparsedData, reportId, timestamp);
				}
			}
		}
		catch {
		}
		finally {
			// Each cleanup step has its own try, so a failure freeing preparsed data still lets
			// the device close.
			try {
				if(preparsedData != IntPtr.Zero) {
					HidNative.FreePreparsedData(preparsedData);
				}
			}
			catch {
			}
			try {
				if(closeDevice) {
					this.HidConnectionState.CloseDevice();
				}
			}
			catch {
			}
		}
	}

	public override void Update(UpdateLoopType updateLoop) {
		base.Update(updateLoop);
		// The button set is switched to this update loop before polling, so any report handled
		// later in this call writes into it; only Hid sources have a sink to poll.
		_buttons.SetUpdateLoop(updateLoop);
		if(_sourceType == JoystickSourceType.Hid && _eventSink != null) {
			_eventSink.Poll();
		}
	}

	/// <summary>
	/// For internal use only!
	/// 
	/// Called after data is read and controller is finished being updated.
	/// </summary>
	public override void UpdateFinished() {
		// Clear the wasTrue data so it's ready for the next frame
		this._buttons.Current.ClearWasTrueThisFrame();
	}

	/// <summary>
	/// Acquire and Unacquire do nothing; the device is opened in the constructor or per call in
	/// UpdateValue.
	/// </summary>
	public override void Acquire() {
	}

	public override void Unacquire() {
	}

	public override bool IsAttached() {
		return this.HidConnectionState.IsAttached;
	}

	public void SetJoystickId(int joystickId) {
		_deviceIndex = joystickId;
	}

	public void SetJoystickSourceHandle(IntPtr handle) {
		_sourceHandle = handle;
	}

	// Data initialization

	private void InitializeElements() {
		// list collects button usages, list2 their report ids and list3 the accepted caps; list
		// and list2 get one entry per button, which keeps both indexed by button.
		var list = new List<ushort>();
		var list2 = new List<byte>();
		var list3 = new List<ReportItemEntry>();
		this._buttonCount = 0;
		HidValueCaps[] buttonCaps = this.HidConnectionState.ButtonCaps;
		if(buttonCaps != null) {
			for(int i = 0; i < buttonCaps.Length; i++) {
				HidValueCaps caps = buttonCaps[i];
				if(!HidUsageHelper.IsButtonPage(caps.UsagePage)) continue;
				// A range cap yields one button per usage, without the IsButton check that single
				// usages get; example UsageMin 1 and UsageMax 12 add 12 buttons with usages 1
				// through 12.
				if(caps.IsRange) {
					ushort usageMin = caps.Range.UsageMin;
					ushort usageMax = caps.Range.UsageMax;
					int usageCount = usageMax - usageMin + 1;
					for(int j = 0; j < usageCount; j++) {
						this._buttonCount++;
						list.Add((ushort)(usageMin + j));
						list2.Add(caps.ReportId);
					}
				}
				else {
					if(!HidUsageHelper.IsButton(caps.UsagePage, caps.NotRange.Usage)) continue;
					this._buttonCount++;
					list.Add(caps.NotRange.Usage);
					list2.Add(caps.ReportId);
				}
				list3.Add(new ReportItemEntry(caps));
			}
			this._buttonReportIds = list2.ToArray();
			this._buttonPressed = new bool[this._buttonCount];
			this._buttonUsages = list.ToArray();
			// The button set is only created when the device reports button caps.
			this._buttons = new Rewired.ButtonLoopSet(ReInput.configVars.updateLoop, this._buttonCount);
			this._reportItems = list3.ToArray();
		}

		HidItemCaps[] valueCaps = this.HidConnectionState.ValueCaps;
		if(valueCaps != null) {
			// list4 and list7 get exactly one entry per accepted value cap, keeping _valueItems
			// and _valueCaps aligned by index.
			var list4 = new List<ButtonCapsEntry>();
			var list5 = new List<HidAxisElement>();
			var list6 = new List<HidHatSwitchElement>();
			var list7 = new List<ValueCapBase>();
			for(int i = 0; i < valueCaps.Length; i++) {
				HidItemCaps caps = valueCaps[i];
				if(!HidUsageHelper.IsValuePage(caps.UsagePage)) continue;
				if(caps.IsRange) {
					// Example: DataIndexMin 4 and DataIndexMax 6 give 3 items. With UsageMin 10
					// and UsageMax 12, usagePerItem is true and the items get usages 10, 11 and
					// 12. With UsageMin 10 and UsageMax 10, all three items get usage 10.
					int dataIndexCount = caps.Range.DataIndexMax - caps.Range.DataIndexMin + 1;
					int usageCount = caps.Range.UsageMax - caps.Range.UsageMin + 1;
					bool usagePerItem = usageCount > 1 && usageCount == dataIndexCount;
					RangeValueCap rangeCap = new RangeValueCap(dataIndexCount);
					list7.Add(rangeCap);
					for(int j = 0; j < dataIndexCount; j++) {
						ushort usage = usagePerItem ? (ushort)(caps.Range.UsageMin + j) : caps.Range.UsageMin;
						int reportCount = caps.ReportCount;
						// Each item holds ReportCount slots, one per array element in the report.
						rangeCap.Items[j] = new ArrayValueCap(reportCount);
						if(reportCount > 1) {
							for(int k = 0; k < reportCount; k++) {
								HidElement element = CreateElement(list5, list6, this._axisMapper, caps, usage, true, j, k);
								rangeCap.Items[j].Elements[k] = element;
							}
						}
						else {
							// With a ReportCount of 0 the element is still created and listed but
							// gets no slot, so no report value reaches it.
							HidElement element = CreateElement(list5, list6, this._axisMapper, caps, usage, true, j, 0);
							if(reportCount > 0) {
								rangeCap.Items[j].Elements[0] = element;
							}
						}
					}
				}
				else {
					ushort usage = caps.NotRange.Usage;
					int reportCount = caps.ReportCount;
					ArrayValueCap arrayCap = new ArrayValueCap(reportCount);
					list7.Add(arrayCap);
					if(reportCount > 1) {
						for(int k = 0; k < reportCount; k++) {
							HidElement element = CreateElement(list5, list6, this._axisMapper, caps, usage, false, 0, k);
							arrayCap.Elements[k] = element;
						}
					}
					else {
						HidElement element = CreateElement(list5, list6, this._axisMapper, caps, usage, false, 0, 0);
						if(reportCount > 0) {
							arrayCap.Elements[0] = element;
						}
					}
				}
				list4.Add(new ButtonCapsEntry(caps));
			}
			this._valueCaps = list7.ToArray();
			this._axes = list5.ToArray();
			this._axisCount = this._axes.Length;
			this._hats = list6.ToArray();
			this._hatCount = this._hats.Length;
			// Hats start at -1 until a report sets them.
			this._hatValues = new int[this._hats.Length];
			for(int i = 0; i < this._hatValues.Length; i++) {
				this._hatValues[i] = -1;
			}
			this._valueItems = list4.ToArray();
		}
		// Devices without value caps get an empty array, so GetElement's bounds check returns null
		// instead of failing.
		if(this._valueCaps == null) {
			this._valueCaps = new ValueCapBase[0];
		}
	}

	/// <summary>
	/// Creates an axis or hat element for one data index and array position and adds it to the
	/// matching list; axes are also registered with the mapper. Returns null for other usages,
	/// which leaves that slot empty. Range caps use DataIndexMin plus rangeIndex as the data index;
	/// single caps use their own DataIndex.
	/// </summary>
	private static HidElement CreateElement(List<HidAxisElement> axes, List<HidHatSwitchElement> hats, PlatformAxisMapper mapper, HidItemCaps caps, ushort usage, bool isRange, int rangeIndex, int arrayIndex) {
		int dataIndex = isRange ? (caps.Range.DataIndexMin + rangeIndex) : caps.NotRange.DataIndex;
		if(HidUsageHelper.IsAxis(caps.UsagePage, usage)) {
			HidAxisElement axis = new HidAxisElement(caps.ReportId, caps.UsagePage, usage, dataIndex, caps.BitSize, caps.LogicalMin, caps.LogicalMax, caps.PhysicalMin, caps.PhysicalMax, caps.IsAbsolute, caps.HasNull, arrayIndex, HidUsageHelper.IsButton(caps.UsagePage, usage));
			axes.Add(axis);
			mapper.AddAxis(axis);
			return axis;
		}
		if(HidUsageHelper.IsHatSwitch(caps.UsagePage, usage)) {
			HidHatSwitchElement hat = new HidHatSwitchElement(caps.ReportId, caps.UsagePage, usage, dataIndex, caps.BitSize, caps.LogicalMin, caps.LogicalMax, caps.PhysicalMin, caps.PhysicalMax, caps.IsAbsolute, caps.HasNull, arrayIndex);
			hats.Add(hat);
			return hat;
		}
		return null;
	}

	/// <summary>
	/// Presses each button of this report whose usage the native GetUsages call reports as on, then
	/// releases the rest. Only caps and buttons whose report id equals reportId are touched, so
	/// buttons on other reports keep their state.
	/// </summary>
	private unsafe void UpdateButtons(IntPtr reportPtr, int reportLength, IntPtr preparsedData, byte reportId, double timestamp) {
		if(this._buttonCount == 0) return;
		var entries = this._reportItems;
		if(entries == null) return;
		int bufferLength = this._buttonCount;
		// The usage buffer holds _buttonCount entries, the most usages the device declares.
		ushort* usages = stackalloc ushort[bufferLength];
		for(int i = 0; i < entries.Length; i++) {
			HidValueCaps caps = entries[i].Caps;
			if(caps.ReportId != reportId) continue;
			bool isRange = caps.IsRange;
			ushort usageMin;
			ushort usageMax;
			if(!isRange) {
				usageMin = caps.NotRange.Usage;
				usageMax = usageMin;
			}
			else {
				usageMin = caps.Range.UsageMin;
				usageMax = caps.Range.UsageMax;
			}
			// usageCount goes in as the buffer capacity and comes back as the number of usages
			// written.
			uint usageCount = (uint)bufferLength;
			int status = HidNative.GetUsages(0, caps.UsagePage, caps.LinkCollection, (IntPtr)usages, ref usageCount, preparsedData, reportPtr, (uint)reportLength);
			// 1114112 is 0x00110000, the status GetStatusName names as success; any other status
			// skips this cap.
			if(status != 1114112) continue;
			for(int j = 0; j < usageCount; j++) {
				ushort usage = usages[j];
				// GetUsages returns every on usage of the page and link collection, so results are
				// filtered to this cap's single usage or range.
				if(!isRange) {
					if(usage != caps.NotRange.Usage) continue;
				}
				else {
					if(usage < usageMin || usage > usageMax) continue;
				}
				int buttonIndex = ArrayTools.IndexOf<ushort>(this._buttonUsages, usage);
				if(buttonIndex < 0) continue;
				this._buttons.SetValue(buttonIndex, true, timestamp);
				this._buttonPressed[buttonIndex] = true;
			}
		}
		// Second pass: buttons flagged in the first pass stay pressed and are unflagged; the other
		// buttons of this report are set to false.
		for(int i = 0; i < this._buttonCount; i++) {
			if(this._buttonReportIds[i] != reportId) continue;
			if(this._buttonPressed[i]) {
				this._buttonPressed[i] = false;
			}
			else {
				this._buttons.SetValue(i, false, timestamp);
			}
		}
	}

	/// <summary>
	/// Resets this report's axes and hats, reads each value cap of the report, then copies hat
	/// values into _hatValues. capIndex walks _valueItems and is reused to find the element in
	/// _valueCaps, which relies on both arrays being built in the same order.
	/// </summary>
	private void UpdateValues(AList<HidNative.HidpData> valueData, IntPtr reportPtr, int reportLength, IntPtr preparsedData, byte reportId, double timestamp) {
		if(this._axisCount == 0 && this._hatCount == 0) return;

		var entries = _valueItems;
		if(entries == null) return;

		// Elements of this report are reset with Clear before any value is written, so a value the
		// report lacks comes from that reset rather than from the last report.
		for(int i = 0; i < this._axisCount; i++) {
			if(this._axes[i].reportId == reportId) {
				this._axes[i].Clear();
			}
		}
		for(int i = 0; i < this._hatCount; i++) {
			if(this._hats[i].reportId == reportId) {
				this._hats[i].Clear();
			}
		}
		for(int capIndex = 0; capIndex < entries.Length; capIndex++) {
			var entry = entries[capIndex];
			HidItemCaps caps = entry.Caps;
			if(caps.ReportId != reportId) continue;
			if(caps.IsRange) {
				// The loop runs DataIndexMax-DataIndexMin+1 times, once per item built for this cap,
				// and i doubles as the range index.
				uint dataIndexCount = (uint)caps.Range.DataIndexMax - (uint)caps.Range.DataIndexMin + 1u;
				ushort usage = caps.Range.UsageMin;
				// Same rule as InitializeElements: each item gets its own usage only when UsageMax
				// exceeds UsageMin and the usage count equals the item count; otherwise every item
				// reads UsageMin.
				bool usagePerItem = caps.Range.UsageMax > usage && (uint)caps.Range.UsageMax - usage + 1u == dataIndexCount;
				for(int i = 0; i < dataIndexCount; i++) {
					if(usagePerItem) {
						usage = (ushort)(caps.Range.UsageMin + i);
					}
					this.ReadValue(valueData, capIndex, entry, reportLength, usage, preparsedData, reportPtr, i);
				}
			}
			else {
				// Index -1 marks a single cap: TryGetValue then uses NotRange.DataIndex, and
				// GetElement takes the non-range path.
				this.ReadValue(valueData, capIndex, entry, reportLength, caps.NotRange.Usage, preparsedData, reportPtr, -1);
			}
		}
		for(int i = 0; i < this._hatCount; i++) {
			this._hatValues[i] = this._hats[i].Value;
		}
	}

	/// <summary>
	/// Array caps (ReportCount above 1) are read with GetUsageValueArray into a temporary HGlobal
	/// buffer and split per element; single values come from the data list that ReadData filled.
	/// </summary>
	private void ReadValue(AList<HidNative.HidpData> valueData, int capIndex, ButtonCapsEntry entry, int reportLength, ushort usage, IntPtr preparsedData, IntPtr reportPtr, int index) {
		var caps = entry.Caps;
		var reportCount = caps.ReportCount;
		if(reportCount > 1) {
			if(caps.BitSize <= 0) return;
			// Rounds the packed bit length up to whole bytes; example ReportCount 3 and BitSize 10
			// give 30 bits, which is 3 bytes plus 1, so 4.
			var byteLength = (reportCount * caps.BitSize) / 8 + ((reportCount * caps.BitSize) % 8 == 0 ? 0 : 1);
			var buffer = Marshal.AllocHGlobal(byteLength);
			if(this.TryGetValueArray(caps, reportLength, preparsedData, reportPtr, usage, reportCount, byteLength, buffer)) {
				this.ApplyValueArray(capIndex, caps.UsagePage, usage, index, reportCount, buffer, byteLength, caps.BitSize);
			}
			Marshal.FreeHGlobal(buffer);
			return;
		}
		else {
			uint value;
			if(this.TryGetValue(valueData, caps, index, out value)) {
				this.ApplyValue(capIndex, caps.UsagePage, usage, value, index, 0);
			}
		}
	}

	/// <summary>
	/// Finds the first list entry with the cap's data index. For a range item that index is
	/// DataIndexMin plus index, clamped to DataIndexMax; example min 4, max 6 and index 5 give 6.
	/// </summary>
	private bool TryGetValue(AList<HidNative.HidpData> valueList, HidItemCaps caps, int index, out uint value) {
		int count = valueList._count;
		int dataIndex;
		if(index >= 0) {
			dataIndex = Mathf.Min(caps.Range.DataIndexMin + index, (int)caps.Range.DataIndexMax);
		}
		else {
			dataIndex = caps.NotRange.DataIndex;
		}
		for(int i = 0; i < count; i++) {
			if(valueList._items[i].DataIndex == dataIndex) {
				value = valueList[i].RawValue;
				return true;
			}
		}
		value = 0U;
		return false;
	}

	/// <summary>
	/// Reads one usage value straight from the report; true only on the success status.
	/// </summary>
	private bool TryGetValue(HidItemCaps caps, int reportLength, IntPtr preparsedData, IntPtr reportPtr, ushort usage, out uint value) {
		int status = HidNative.GetUsageValue(0, caps.UsagePage, caps.LinkCollection, usage, out value, preparsedData, reportPtr, (uint)reportLength);
		if(status == 1114112) {
			return true;
		}
		return false;
	}

	/// <summary>
	/// Reads one scaled, signed usage value; true only on the success status.
	/// </summary>
	private bool TryGetScaledValue(HidItemCaps caps, int reportLength, IntPtr preparsedData, IntPtr reportPtr, ushort usage, out int value) {
		int status = HidNative.GetScaledUsageValue(0, caps.UsagePage, caps.LinkCollection, usage, out value, preparsedData, reportPtr, (uint)reportLength);
		if(status == 1114112) {
			return true;
		}
		return false;
	}

	private bool TryGetValueArray(HidItemCaps caps, int reportLength, IntPtr preparsedData, IntPtr reportPtr, ushort usage, int count, int bufferLength, IntPtr buffer) {
		int status = HidNative.GetUsageValueArray(0, caps.UsagePage, caps.LinkCollection, usage, buffer, (ushort)bufferLength, preparsedData, reportPtr, (uint)reportLength);
		if(status == 1114112) {
			return true;
		}
		return false;
	}

	/// <summary>
	/// Clears the list, asks GetData for all data items in the report and copies them in. The
	/// native buffer is grown, never shrunk, to MaxDataListLength entries at 8 bytes each.
	/// dataLength goes in as capacity and returns the count written; on a failed status the list
	/// stays empty.
	/// </summary>
	private unsafe static bool ReadData(IntPtr reportPtr, int reportLength, IntPtr preparsedData, AList<HidNative.HidpData> valueArray, NativeBuffer nativeBuffer) {
		valueArray.Clear();
		int maxLength = HidNative.MaxDataListLength(0, preparsedData);
		var byteLength = maxLength * 8;
		if(nativeBuffer.Length < byteLength) {
			nativeBuffer.Resize(byteLength, false);
		}
		IntPtr pointer = nativeBuffer.Pointer;
		uint dataLength = (uint)maxLength;
		int status = HidNative.GetData(0, pointer, ref dataLength, preparsedData, reportPtr, (uint)reportLength);
		if(status == 1114112 && dataLength > 0U) {
			HidNative.HidpData* data = (HidNative.HidpData*)(void*)pointer;
			for(int i = 0; i < dataLength; i++) {
				valueArray.Add(data[i]);
			}
		}
		return status == 1114112;
	}

	private void ApplyValue(int capIndex, ushort usagePage, ushort usage, uint value, int index, int arrayIndex) {
		// Axis usages are checked first, so a usage that counts as both goes to the axis; usages
		// that are neither are dropped.
		if(!HidUsageHelper.IsAxis(usagePage, usage)) {
			if(HidUsageHelper.IsHatSwitch(usagePage, usage)) {
				SetHatValue(capIndex, usagePage, usage, index, arrayIndex, value);
			}
			return;
		}
		SetAxisValue(capIndex, usagePage, usage, index, arrayIndex, value);
	}

	/// <summary>
	/// Unpacks count values of bitSize bits each from the packed buffer, lowest bit first, and
	/// writes each into the element at that array position. Only the low 4 bytes of each value are
	/// kept.
	/// </summary>
	private unsafe void ApplyValueArray(int capIndex, ushort usagePage, ushort usage, int index, ushort count, IntPtr buffer, int bufferLength, ushort bitSize) {
		if(count <= 1 || bufferLength <= 0) return;
		if(bitSize == 0) return;
		int byteCount = bitSize / 8;
		if(bitSize % 8 != 0) {
			byteCount += 1;
		}
		int copyCount = Math.Min(4, byteCount);
		byte* source = (byte*)buffer;
		byte* valueBytes = stackalloc byte[byteCount];
		for(int element = 0; element < count; element++) {
			for(int i = 0; i < byteCount; i++) {
				valueBytes[i] = 0;
			}
			// Example: bitSize 10 and element 1 give bitOffset 10, byteOffset 1 and startBit 2;
			// bits 2 to 7 of byte 1 fill target bits 0 to 5, then bits 0 to 3 of byte 2 fill bits
			// 6 to 9.
			int bitOffset = element * bitSize;
			int byteOffset = bitOffset / 8;
			int startBit = bitOffset - byteOffset * 8;
			int bitsLeft = bitSize;
			int targetBit = 0;
			for(int j = 0; bitsLeft > 0; j++) {
				byte sourceByte = source[byteOffset + j];
				int endBit = Math.Min(8, startBit + bitsLeft);
				for(int k = startBit; k < endBit; k++) {
					if((sourceByte & 1 << k) != 0) {
						valueBytes[targetBit / 8] |= (byte)(1 << (targetBit % 8));
					}
					targetBit++;
					bitsLeft--;
				}
				// Every later source byte is read from bit 0.
				startBit = 0;
			}
			uint value = 0U;
			// Bytes are copied into value in memory order, so on little-endian hosts valueBytes[0]
			// becomes the low byte.
			for(int l = 0; l < copyCount; l++) {
				((byte*)&value)[l] = valueBytes[l];
			}
			if(HidUsageHelper.IsAxis(usagePage, usage)) {
				SetAxisValue(capIndex, usagePage, usage, index, element, value);
			}
			else if(HidUsageHelper.IsHatSwitch(usagePage, usage)) {
				SetHatValue(capIndex, usagePage, usage, index, element, value);
			}
		}
	}

	private void SetAxisValue(int capIndex, ushort usagePage, ushort usage, int index, int arrayIndex, uint value) {
		HidAxisElement axis = this.GetElement(this._valueCaps, capIndex, index, arrayIndex) as HidAxisElement;
		if(axis == null) return;
		axis.RawValue = value;
	}

	private void SetHatValue(int capIndex, ushort usagePage, ushort usage, int index, int arrayIndex, uint value) {
		HidHatSwitchElement hat = this.GetElement(this._valueCaps, capIndex, index, arrayIndex) as HidHatSwitchElement;
		if(hat == null) return;
		hat.RawValue = value;
	}

	/// <summary>
	/// Walks cap, range item and array slot, returning null for any out-of-range index or empty
	/// slot so callers can skip silently.
	/// </summary>
	private HidElement GetElement(ValueCapBase[] caps, int capIndex, int rangeIndex, int arrayIndex) {
		if(capIndex < 0 || capIndex >= caps.Length) return null;
		ValueCapBase cap = caps[capIndex];
		if(cap == null) return null;
		ArrayValueCap arrayCap;
		if(cap.IsRange) {
			ArrayValueCap[] items = ((RangeValueCap)cap).Items;
			if(rangeIndex < 0 || rangeIndex >= items.Length) return null;
			arrayCap = items[rangeIndex];
		}
		else {
			arrayCap = (ArrayValueCap)cap;
		}
		if(arrayIndex < 0 || arrayIndex >= arrayCap.Elements.Length) return null;
		return arrayCap.Elements[arrayIndex];
	}

	/// <summary>
	/// Each report in the block is parsed in turn: reportLength limits each parse while
	/// totalLength covers all reportCount reports.
	/// </summary>
	private void OnReportReceived(IntPtr report, int reportLength, int reportCount, double time) {
		// The total length passed is reportLength times reportCount; example 3 reports of 64 bytes
		// give 192.
		this.UpdateValue(report, reportLength * reportCount, reportCount, reportLength, time);
	}

	/// <summary>
	/// The sink and native buffer are disposed only when disposing; _disposed is set either way
	/// before the base call, and repeated calls return early.
	/// </summary>
	protected override void Dispose(bool disposing) {
		if(_disposed) return;
		if(disposing) {
			if(_eventSink != null) {
				_eventSink.Dispose();
			}
			if(_nativeBuffer != null) {
				_nativeBuffer.Dispose();
			}
		}
		_disposed = true;
		base.Dispose(disposing);
	}

	/// <summary>
	/// Uses the private constructor, so the instance has no source handle, no opened device and no
	/// event sink.
	/// </summary>
	public static HidJoystick2 CreateInstance(int joystickId, JoystickSourceType joystickSourceType, HidDevice hidDevice) {
		return new HidJoystick2(joystickId, joystickSourceType, hidDevice);
	}

	/// <summary>
	/// Joins bytes as lowercase hex without padding; example {1, 255} gives "0x1, 0xff", and null
	/// gives an empty string.
	/// </summary>
	private string ToHexString(byte[] bytes) {
		if(bytes == null) {
			return String.Empty;
		}
		string text = "";
		for(int i = 0; i < bytes.Length; i++) {
			text = text + "0x" + bytes[i].ToString("x");
			if(i < bytes.Length - 1) {
				text += ", ";
			}
		}
		return text;
	}

	/// <summary>
	/// Maps a HidP status code to its name; unknown codes get their hex value, example 5 gives
	/// "Unknown: 0x5".
	/// </summary>
	private static string GetStatusName(uint status) {
		switch(status) {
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

	class ReportItemEntry {
		public readonly HidValueCaps Caps;
		public ReportItemEntry(HidValueCaps cap) {
			Caps = cap;
		}
	}
	class ButtonCapsEntry {
		public readonly HidItemCaps Caps;
		public ButtonCapsEntry(HidItemCaps cap) {
			Caps = cap;
		}
	}
	/// <summary>
	/// Base of the slot tree in _valueCaps; IsRange tells GetElement which subclass to cast to.
	/// </summary>
	abstract class ValueCapBase {
		public readonly bool IsRange;
		protected ValueCapBase(bool isRange) {
			IsRange = isRange;
		}
	}
	class ArrayValueCap : ValueCapBase {
		public readonly HidElement[] Elements;
		public ArrayValueCap(int count) : base(false) {
			// Negative counts become 0, giving an empty slot array.
			if(count < 0) {
				count = 0;
			}
			Elements = new HidElement[count];
		}
	}
	class RangeValueCap : ValueCapBase {
		public readonly ArrayValueCap[] Items;
		public RangeValueCap(int count) : base(true) {
			if(count < 0) {
				count = 0;
			}
			Items = new ArrayValueCap[count];
		}
	}
}
