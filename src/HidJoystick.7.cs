/*
 * Decodes raw HID input reports for one joystick into button states, scaled axis values and hat
 * switch values. At construction, Initialize walks the device's input button and value
 * capabilities and builds two things: parallel lookup arrays for buttons, and a tree of value
 * groups whose leaves are axis and hat elements. The axis provider is finished only after every
 * axis has been added to it. UpdateValue then takes a buffer of one or more reports, fetches
 * preparsed data and extracts the data items for each report. It passes them through
 * ProcessButtons and ProcessValues, which touch only the elements whose report id matches the
 * report's first byte. For XInput-compatible sources, reports arrive through a SpecialInputReader
 * that Update polls.
 */
using System;
using System.Collections.Generic;

using System.Runtime.InteropServices;

using Rewired.Utils.Classes.Data;

/// <summary>
/// HID joystick that reads button, axis and hat switch values from HID input reports.
/// </summary>
internal class HidJoystick : HidControllerSource, IDisposable, IJoystickInput, IJoystickState
{
	/// <summary>
	/// Status code returned by the HID parsing calls; any other result makes the caller skip that
	/// caps entry or treat the read as failed.
	/// </summary>
	private const int HidpStatusSuccess = 0x00110000;

	private int _joystickId;
	private JoystickSourceType _sourceType;
	private IntPtr _sourceHandle;
	/// <summary>
	/// Parallel to _buttonUsages: entry i is the report id that carries button i, so only buttons
	/// of the report being decoded are released.
	/// </summary>
	private byte[] _buttonReportIds;
	/// <summary>
	/// Scratch flags set while reading one report's pressed usages, then consumed and reset by the
	/// release pass in ProcessButtons.
	/// </summary>
	private bool[] _buttonPressed;
	private HidScaledAxis[] _scaledAxes;
	private HidHatSwitch[] _hatSwitches;
	/// <summary>
	/// Sized by the hat switch count, not the axis count; each slot starts at -1 and is overwritten
	/// with the hat's value after every report.
	/// </summary>
	private int[] _axisValues;
	private int _buttonCount;
	private int _scaledAxisCount;
	private int _hatSwitchCount;
	private Rewired.ButtonLoopSet _buttons;
	private ButtonCapsEntry[] _buttonCapsEntries;
	private ValueCapsEntry[] _valueCapsEntries;
	/// <summary>
	/// Indexed in step with _valueCapsEntries, because both lists grow in the same loop iteration
	/// in Initialize.
	/// </summary>
	private ValueGroup[] _valueGroups;
	private ushort[] _buttonUsages;
	private SlotAxisProvider _axisProvider;
	private readonly SpecialInputReader _specialInputReader;
	/// <summary>
	/// Reused for every report: ReadReportData clears and refills it, and TryGetDataValue searches
	/// it by data index.
	/// </summary>
	private readonly AList<HidNativeApi.HidpData> _reportData;
	/// <summary>
	/// Starts at zero length and only grows, to eight bytes per possible data item, in
	/// ReadReportData.
	/// </summary>
	private NativeBuffer _dataBuffer;
	private bool _disposed;

	public int JoystickId { get { return this._joystickId; } }
	public JoystickSourceType SourceType { get { return this._sourceType; } }
	public IntPtr SourceHandle { get { return this._sourceHandle; } }

	public bool[] ButtonStates { get { return this._buttons.Current.effectiveValue; } }
	public int[] AxisValues { get { return this._axisValues; } }
	/// <summary>
	/// Reports the hat switch count, matching the length of AxisValues.
	/// </summary>
	public int ValueCount { get { return this._hatSwitchCount; } }
	public int ButtonCount { get { return this._buttonCount; } }
	public int AxisCount { get { return this._scaledAxisCount; } }
	public bool HasValues { get { return this._buttonCount > 0 || this._scaledAxisCount > 0 || this._hatSwitchCount > 0; } }

	public bool SupportsForceFeedback { get { return false; } }
	public int ReportOffset { get { return 0; } }

	public Rewired.InputSource InputSource { get { return (Rewired.InputSource)5; } }
	public AxisSourceBase ReportParser { get { return this._axisProvider; } }

	/// <summary>
	/// Create a new HID joystick for a new device.
	/// </summary>
	/// <param name="joystickId">Rewired joystick id.</param>
	/// <param name="joystickSourceType">Type of joystick source.</param>
	/// <param name="joystickSourceHandle">Rewired joystick source handle.</param>
	/// <param name="hidDevice">Device class.</param>
	public HidJoystick(int joystickId, JoystickSourceType joystickSourceType, IntPtr joystickSourceHandle, HidDeviceInfo hidDevice) : base(hidDevice)
	{
		this._reportData = new AList<HidNativeApi.HidpData>();
		this._dataBuffer = new NativeBuffer(0);
		this._joystickId = joystickId;
		this._sourceType = joystickSourceType;
		this._sourceHandle = joystickSourceHandle;
		this._axisProvider = new SlotAxisProvider();

		// Initialize must run before Finish, since CreateElement registers each axis with the
		// provider while the capabilities are walked.
		this.Initialize();

		this._axisProvider.Finish();

		HidDeviceState.OpenDevice();
		// A failed open is only logged; UpdateValue tries to open the device again for non-XInput
		// sources.
		if(!HidDeviceState.IsOpen)
		{
			Rewired.Logger.LogError("Failed to open HID device for reading. This device (" + DeviceName + ") may not function.");
		}

		// Only XInput-compatible sources get a special reader, so _specialInputReader stays null
		// for every other source type.
		if(this._sourceType == JoystickSourceType.XInputCompatible)
		{
			this._specialInputReader = new SpecialInputReader(HidDeviceState.DevicePath, HidDeviceState.Attributes.ProductId, DeviceName, new SpecialInputReader.ReportReceivedHandler(this.OnSpecialInputReport));
		}
	}

	/// <summary>
	/// Used by Create; this path neither opens the device nor builds a special reader, and the
	/// source handle stays IntPtr.Zero until SetJoystickSourceHandle is called.
	/// </summary>
	private HidJoystick(int joystickId, JoystickSourceType joystickSourceType, DeviceState hidDevice) : base(hidDevice)
	{
		this._reportData = new AList<HidNativeApi.HidpData>();
		this._dataBuffer = new NativeBuffer(0);
		this._joystickId = joystickId;
		this._sourceType = joystickSourceType;
		this._axisProvider = new SlotAxisProvider();

		this.Initialize();

		this._axisProvider.Finish();
	}

	public void UpdateValue(IntPtr buffer, int bufferSize, int reportCount, int reportSize, double timestamp)
	{
		if(this._disposed) return;
		if(bufferSize <= 0) return;

		// Records whether this call opened the device, so the finally block closes only what it
		// opened.
		bool openedHere = false;
		IntPtr preparsedData = IntPtr.Zero;
		try
		{
			try
			{
				bool isXInputCompatible = this._sourceType == JoystickSourceType.XInputCompatible;
				if(!HidDeviceState.IsOpen)
				{
					// An XInput-compatible device that is not open is skipped rather than reopened
					// here.
					if(isXInputCompatible) return;
					HidDeviceState.OpenDevice();
					if(!HidDeviceState.IsOpen) return;
					openedHere = true;
				}

				// Preparsed data is fetched on every call and freed in the finally block, so
				// nothing is held between calls.
				if(!HidNativeApi.GetPreparsedData(HidDeviceState.Handle, ref preparsedData)) return;

				// The buffer holds reportCount reports of reportSize bytes each; each is decoded in turn.
				for(int r = 0; r < Math.Max(1, reportCount); r++)
				{
					IntPtr report = new IntPtr(buffer.ToInt64() + (long)r * reportSize);
					byte reportId = reportSize > 0 ? Marshal.ReadByte(report, 0) : (byte)0;
					// Data items must be extracted before ProcessValues runs, because single
					// values are looked up in _reportData rather than read from the report.
					ReadReportData(report, reportSize, preparsedData, this._reportData, this._dataBuffer);
					this.ProcessButtons(report, reportSize, preparsedData, reportId, timestamp);
					this.ProcessValues(this._reportData, report, reportSize, preparsedData, reportId, timestamp);
				}
			}
			catch
			{
			}
		}
		finally
		{
			try
			{
				if(preparsedData != IntPtr.Zero) HidNativeApi.FreePreparsedData(preparsedData);
			}
			catch
			{
			}
			try
			{
				if(openedHere) HidDeviceState.CloseDevice();
			}
			catch
			{
			}
		}
	}

	public override void Update(Rewired.UpdateLoopType updateLoop)
	{
		base.Update(updateLoop);
		this._buttons.SetUpdateLoop(updateLoop);
		if(this._sourceType == JoystickSourceType.XInputCompatible && this._specialInputReader != null)
		{
			this._specialInputReader.Poll();
		}
	}

	public override void UpdateFinished()
	{
		this._buttons.Current.ClearWasTrueThisFrame();
	}

	public override void Acquire()
	{
	}

	public override void Unacquire()
	{
	}

	public override bool IsAttached()
	{
		return HidDeviceState.IsConnected;
	}

	/// <summary>
	/// Set the joystick id.
	/// </summary>
	/// <param name="joystickId">Rewired joystick id.</param>
	public void SetJoystickId(int joystickId)
	{
		this._joystickId = joystickId;
	}

	/// <summary>
	/// Set the native device handle.
	/// </summary>
	/// <param name="joystickHandle">Rewired joystick handle.</param>
	public void SetJoystickSourceHandle(IntPtr joystickHandle)
	{
		this._sourceHandle = joystickHandle;
	}

	#region Constructor Helpers

	/// <summary>
	/// Builds the button and value lookup structures from the device's input capabilities. With no
	/// button caps, an empty ButtonLoopSet is still created so that ButtonStates and Update work.
	/// </summary>
	private void Initialize()
	{
		this._buttonCount = 0;

		ButtonCaps[] buttonCaps = HidDeviceState.InputButtonCaps;
		List<ushort> buttonUsages = new List<ushort>();
		List<byte> buttonReportIds = new List<byte>();
		List<ButtonCapsEntry> buttonEntries = new List<ButtonCapsEntry>();

		if(buttonCaps != null)
		{
			for(int i = 0; i < buttonCaps.Length; i++)
			{
				if(!HidCapsUtility.IsButtonPage(buttonCaps[i].UsagePage)) continue;

				// A range caps entry expands to one button per usage; for example, UsageMin 1 and
				// UsageMax 8 give 8 buttons with usages 1 through 8, all sharing the entry's
				// report id.
				if(buttonCaps[i].IsRange)
				{
					ushort usageMin = buttonCaps[i].Range.UsageMin;
					int usageCount = buttonCaps[i].Range.UsageMax - usageMin + 1;
					for(int j = 0; j < usageCount; j++)
					{
						this._buttonCount++;
						buttonUsages.Add((ushort)(usageMin + j));
						buttonReportIds.Add(buttonCaps[i].ReportId);
					}
				}
				else
				{
					// Non-range entries whose usage is unsupported are skipped entirely, and are
					// not added to buttonEntries either.
					if(!HidCapsUtility.IsSupportedUsage(buttonCaps[i].UsagePage, buttonCaps[i].NotRange.Usage)) continue;
					this._buttonCount++;
					buttonUsages.Add(buttonCaps[i].NotRange.Usage);
					buttonReportIds.Add(buttonCaps[i].ReportId);
				}

				buttonEntries.Add(new ButtonCapsEntry(buttonCaps[i]));
			}

			this._buttonReportIds = buttonReportIds.ToArray();
			this._buttonPressed = new bool[this._buttonCount];
			this._buttonUsages = buttonUsages.ToArray();
			this._buttons = new Rewired.ButtonLoopSet(Rewired.ReInput.configVars.updateLoop, this._buttonCount);
			this._buttonCapsEntries = buttonEntries.ToArray();
		}
		if(this._buttons == null)
		{
			this._buttons = new Rewired.ButtonLoopSet(Rewired.ReInput.configVars.updateLoop, 0);
		}

		ValueCaps[] valueCaps = HidDeviceState.InputValueCaps;
		if(valueCaps != null)
		{
			List<ValueCapsEntry> valueEntries = new List<ValueCapsEntry>();
			List<HidScaledAxis> scaledAxes = new List<HidScaledAxis>();
			List<HidHatSwitch> hatSwitches = new List<HidHatSwitch>();
			List<ValueGroup> groups = new List<ValueGroup>();

			for(int i = 0; i < valueCaps.Length; i++)
			{
				ValueCaps caps = valueCaps[i];
				if(!HidCapsUtility.IsSupportedValuePage(caps.UsagePage)) continue;

				if(caps.IsRange)
				{
					// For example, DataIndexMin 10 and DataIndexMax 12 give 3 indices. If UsageMin
					// 48 and UsageMax 50 also span 3 usages, each index gets its own usage (48,
					// 49, 50); otherwise every index uses UsageMin.
					int dataIndexCount = caps.Range.DataIndexMax - caps.Range.DataIndexMin + 1;
					int usageCount = caps.Range.UsageMax - caps.Range.UsageMin + 1;
					bool usagePerIndex = usageCount > 1 && usageCount == dataIndexCount;

					RangeValueGroup rangeGroup = new RangeValueGroup(dataIndexCount);
					groups.Add(rangeGroup);

					for(int j = 0; j < dataIndexCount; j++)
					{
						ushort usage = usagePerIndex ? (ushort)(caps.Range.UsageMin + j) : caps.Range.UsageMin;
						int reportCount = caps.ReportCount;
						rangeGroup.Groups[j] = new SingleValueGroup(reportCount);

						// A ReportCount above 1 means one usage carries an array of values, so one
						// element is made per array slot k.
						if(reportCount > 1)
						{
							for(int k = 0; k < reportCount; k++)
							{
								rangeGroup.Groups[j].Values[k] = CreateElement(scaledAxes, hatSwitches, this._axisProvider, caps, usage, true, j, k);
							}
						}
						else
						{
							HidElementBase element = CreateElement(scaledAxes, hatSwitches, this._axisProvider, caps, usage, true, j, 0);
							if(reportCount > 0) rangeGroup.Groups[j].Values[0] = element;
						}
					}
				}
				else
				{
					ushort usage = caps.NotRange.Usage;
					int reportCount = caps.ReportCount;

					SingleValueGroup group = new SingleValueGroup(reportCount);
					groups.Add(group);

					if(reportCount > 1)
					{
						for(int k = 0; k < reportCount; k++)
						{
							group.Values[k] = CreateElement(scaledAxes, hatSwitches, this._axisProvider, caps, usage, false, 0, k);
						}
					}
					else
					{
						HidElementBase element = CreateElement(scaledAxes, hatSwitches, this._axisProvider, caps, usage, false, 0, 0);
						if(reportCount > 0) group.Values[0] = element;
					}
				}

				// Added in the same iteration as groups.Add above, with no continue in between,
				// which keeps entry i and group i paired for FindElement.
				valueEntries.Add(new ValueCapsEntry(caps));
			}

			this._valueGroups = groups.ToArray();
			this._scaledAxes = scaledAxes.ToArray();
			this._scaledAxisCount = this._scaledAxes.Length;
			this._hatSwitches = hatSwitches.ToArray();
			this._hatSwitchCount = this._hatSwitches.Length;
			this._axisValues = new int[this._hatSwitches.Length];
			// -1 marks a hat that has not been decoded yet.
			for(int i = 0; i < this._axisValues.Length; i++)
			{
				this._axisValues[i] = -1;
			}
			this._valueCapsEntries = valueEntries.ToArray();
		}

		if(this._valueGroups == null)
		{
			this._valueGroups = new ValueGroup[0];
		}
	}

	#endregion

	/// <summary>
	/// Marks as pressed each button whose usage appears in this report, then releases the buttons
	/// that belong to this report id but were not seen. Buttons of other report ids keep their
	/// previous state.
	/// </summary>
	private unsafe void ProcessButtons(IntPtr report, int reportLength, IntPtr preparsedData, byte reportId, double time)
	{
		if(this._buttonCount == 0) return;

		ButtonCapsEntry[] entries = this._buttonCapsEntries;
		if(entries == null) return;

		int bufferLength = this._buttonCount;
		// The usage buffer holds _buttonCount entries, and that count is passed to GetUsages as
		// the capacity.
		ushort* usages = stackalloc ushort[bufferLength];

		for(int i = 0; i < entries.Length; i++)
		{
			ButtonCaps caps = entries[i].Caps;
			if(caps.ReportId != reportId) continue;

			bool isRange = caps.IsRange;
			ushort usageMin;
			ushort usageMax;
			if(isRange)
			{
				usageMin = caps.Range.UsageMin;
				usageMax = caps.Range.UsageMax;
			}
			else
			{
				usageMin = caps.NotRange.Usage;
				usageMax = usageMin;
			}

			uint usageCount = (uint)bufferLength;
			int status = HidNativeApi.GetUsages(0, caps.UsagePage, caps.LinkCollection, new IntPtr(usages), ref usageCount, preparsedData, report, (uint)reportLength);
			if(status != HidpStatusSuccess) continue;

			for(int j = 0; j < usageCount; j++)
			{
				ushort usage = usages[j];
				if(isRange)
				{
					// GetUsages can return usages from elsewhere on the same page and collection,
					// so only usages inside this entry's own range are kept.
					if(usage < usageMin || usage > usageMax) continue;
				}
				else if(usage != caps.NotRange.Usage)
				{
					continue;
				}

				// Finds the first button with this usage; if two caps entries share a usage, the
				// earlier index always receives it.
				int buttonIndex = Rewired.Utils.ArrayTools.IndexOf(this._buttonUsages, usage);
				if(buttonIndex < 0) continue;

				this._buttons.SetValue(buttonIndex, true, time);
				this._buttonPressed[buttonIndex] = true;
			}
		}

		// Release pass: a flag set above is consumed and cleared; an unset flag means the button
		// was absent from this report, so it is set to false.
		for(int i = 0; i < this._buttonCount; i++)
		{
			if(this._buttonReportIds[i] != reportId) continue;

			if(this._buttonPressed[i])
			{
				this._buttonPressed[i] = false;
			}
			else
			{
				this._buttons.SetValue(i, false, time);
			}
		}
	}

	private void ProcessValues(AList<HidNativeApi.HidpData> dataList, IntPtr report, int reportLength, IntPtr preparsedData, byte reportId, double time)
	{
		if(this._scaledAxisCount == 0 && this._hatSwitchCount == 0) return;

		ValueCapsEntry[] entries = this._valueCapsEntries;
		if(entries == null) return;

		// Elements carried by this report id are cleared first, so any value that is missing from
		// the report leaves its element cleared instead of stale.
		for(int i = 0; i < this._scaledAxisCount; i++)
		{
			if(this._scaledAxes[i].reportId == reportId) this._scaledAxes[i].Clear();
		}
		for(int i = 0; i < this._hatSwitchCount; i++)
		{
			if(this._hatSwitches[i].reportId == reportId) this._hatSwitches[i].Clear();
		}

		for(int i = 0; i < entries.Length; i++)
		{
			ValueCapsEntry entry = entries[i];
			ValueCaps caps = entry.Caps;
			if(caps.ReportId != reportId) continue;

			if(caps.IsRange)
			{
				// Same usage-per-index rule as in Initialize, so each j here reaches the same
				// range subgroup that Initialize built.
				uint usageCount = (uint)caps.Range.UsageMax - (uint)caps.Range.UsageMin + 1u;
				int dataIndexCount = caps.Range.DataIndexMax - caps.Range.DataIndexMin + 1;
				ushort usage = caps.Range.UsageMin;
				bool usagePerValue = usageCount > 1u && usageCount == dataIndexCount;
				for(int j = 0; j < dataIndexCount; j++)
				{
					if(usagePerValue)
					{
						usage = (ushort)(caps.Range.UsageMin + j);
					}
					// The entry index i is passed as the group index, which relies on the pairing
					// between _valueCapsEntries and _valueGroups.
					this.ReadValue(dataList, i, entry, reportLength, usage, preparsedData, report, j);
				}
			}
			else
			{
				// A rangeIndex of -1 marks a non-range entry; FindElement ignores the range index
				// for single groups.
				this.ReadValue(dataList, i, entry, reportLength, caps.NotRange.Usage, preparsedData, report, -1);
			}
		}

		for(int i = 0; i < this._hatSwitchCount; i++)
		{
			this._axisValues[i] = this._hatSwitches[i].Value;
		}
	}

	/// <summary>
	/// Array-valued usages are read straight from the report into a temporary native buffer. Single
	/// values come from the data items already extracted for this report.
	/// </summary>
	private void ReadValue(AList<HidNativeApi.HidpData> dataList, int groupIndex, ValueCapsEntry entry, int reportLength, ushort usage, IntPtr preparsedData, IntPtr report, int rangeIndex)
	{
		ValueCaps caps = entry.Caps;
		ushort reportCount = caps.ReportCount;

		if(reportCount > 1)
		{
			if(caps.BitSize <= 0) return;

			int bitCount = reportCount * caps.BitSize;
			// Rounds bits up to whole bytes; for example, ReportCount 3 with BitSize 12 is 36
			// bits, which needs 5 bytes.
			int bufferSize = bitCount / 8 + (bitCount % 8 == 0 ? 0 : 1);
			IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
			if(this.TryGetUsageValueArray(caps, reportLength, preparsedData, report, usage, reportCount, bufferSize, buffer))
			{
				this.SetArrayValues(groupIndex, caps.UsagePage, usage, rangeIndex, reportCount, buffer, bufferSize, caps.BitSize);
			}
			Marshal.FreeHGlobal(buffer);
			return;
		}

		uint value;
		if(this.TryGetDataValue(dataList, caps, rangeIndex, out value))
		{
			this.SetValue(groupIndex, caps.UsagePage, usage, value, rangeIndex, 0);
		}
	}

	private bool TryGetDataValue(AList<HidNativeApi.HidpData> dataList, ValueCaps caps, int rangeIndex, out uint value)
	{
		int count = dataList._count;
		int dataIndex;
		if(rangeIndex >= 0)
		{
			// Maps a range position to its data index, clamped to DataIndexMax; for example,
			// DataIndexMin 4 with rangeIndex 2 gives 6.
			dataIndex = UnityEngine.Mathf.Min(caps.Range.DataIndexMin + rangeIndex, (int)caps.Range.DataIndexMax);
		}
		else
		{
			dataIndex = caps.NotRange.DataIndex;
		}

		// Linear search by data index; when no item matches, false is returned and the element
		// keeps its cleared value.
		for(int i = 0; i < count; i++)
		{
			if(dataList._items[i].DataIndex == dataIndex)
			{
				value = dataList[i].RawValue;
				return true;
			}
		}

		value = 0u;
		return false;
	}

	private bool TryGetUsageValueArray(ValueCaps caps, int reportLength, IntPtr preparsedData, IntPtr report, ushort usage, int reportCount, int bufferSize, IntPtr buffer)
	{
		int status = HidNativeApi.GetUsageValueArray(0, caps.UsagePage, caps.LinkCollection, usage, buffer, (ushort)bufferSize, preparsedData, report, (uint)reportLength);
		return status == HidpStatusSuccess;
	}

	/// <summary>
	/// Clears dataList and fills it with the report's data items. The returned flag tells whether
	/// GetData reported success.
	/// </summary>
	private static unsafe bool ReadReportData(IntPtr report, int reportLength, IntPtr preparsedData, AList<HidNativeApi.HidpData> dataList, NativeBuffer buffer)
	{
		dataList.Clear();

		int maxDataCount = HidNativeApi.MaxDataListLength(0, preparsedData);
		int requiredSize = maxDataCount * 8;
		if(buffer.Length < requiredSize)
		{
			buffer.Resize(requiredSize, false);
		}

		IntPtr pointer = buffer.Pointer;
		// Passed in as the capacity and returned as the number of items actually written.
		uint dataCount = (uint)maxDataCount;
		int status = HidNativeApi.GetData(0, pointer, ref dataCount, preparsedData, report, (uint)reportLength);
		if(status == HidpStatusSuccess && dataCount > 0u)
		{
			HidNativeApi.HidpData* items = (HidNativeApi.HidpData*)pointer.ToPointer();
			for(int i = 0; i < dataCount; i++)
			{
				dataList.Add(items[i]);
			}
		}

		return status == HidpStatusSuccess;
	}

	/// <summary>
	/// Axis usages are checked before hat usages; a usage that is neither is ignored.
	/// </summary>
	private void SetValue(int groupIndex, ushort usagePage, ushort usage, uint value, int rangeIndex, int valueIndex)
	{
		if(HidCapsUtility.IsAxisUsage(usagePage, usage))
		{
			this.SetScaledAxisValue(groupIndex, usagePage, usage, rangeIndex, valueIndex, value);
			return;
		}
		if(HidCapsUtility.IsHatSwitchUsage(usagePage, usage))
		{
			this.SetHatSwitchValue(groupIndex, usagePage, usage, rangeIndex, valueIndex, value);
		}
	}

	/// <summary>
	/// Unpacks reportCount values of bitSize bits each from a packed, little-bit-first buffer and
	/// routes each value to its axis or hat element.
	/// </summary>
	private unsafe void SetArrayValues(int groupIndex, ushort usagePage, ushort usage, int rangeIndex, ushort reportCount, IntPtr buffer, int bufferSize, ushort bitSize)
	{
		if(reportCount <= 1 || bufferSize <= 0) return;
		if(bitSize == 0) return;

		int bytesPerValue = bitSize / 8;
		if(bitSize % 8 != 0) bytesPerValue++;

		int valueByteCount = Math.Min(4, bytesPerValue);
		byte* source = (byte*)buffer.ToPointer();
		byte* valueBuffer = stackalloc byte[bytesPerValue];

		for(ushort valueIndex = 0; valueIndex < reportCount; valueIndex++)
		{
			for(int i = 0; i < bytesPerValue; i++)
			{
				valueBuffer[i] = 0;
			}

			// For example, bitSize 12 and valueIndex 1 give bitOffset 12, byteOffset 1 and
			// bitShift 4, so the value is read from bit 4 of byte 1 through bit 7 of byte 2.
			int bitOffset = valueIndex * bitSize;
			int byteOffset = bitOffset / 8;
			int bitShift = bitOffset - byteOffset * 8;
			int bitsRemaining = bitSize;

			for(int targetBit = 0; targetBit < bitsRemaining; targetBit++)
			{
				int sourceBit = bitShift + targetBit;
				if((source[byteOffset + sourceBit / 8] & (1 << (sourceBit % 8))) != 0)
				{
					valueBuffer[targetBit / 8] = (byte)(valueBuffer[targetBit / 8] | (byte)(1 << (targetBit % 8)));
				}
			}

			// At most the first four bytes are copied into the uint at increasing addresses, so on
			// a little-endian host the first byte is least significant. Bits beyond 32 are
			// dropped.
			uint value = 0u;
			byte* valueBytes = (byte*)&value;
			for(int i = 0; i < valueByteCount; i++)
			{
				valueBytes[i] = valueBuffer[i];
			}

			if(HidCapsUtility.IsAxisUsage(usagePage, usage))
			{
				this.SetScaledAxisValue(groupIndex, usagePage, usage, rangeIndex, valueIndex, value);
			}
			else if(HidCapsUtility.IsHatSwitchUsage(usagePage, usage))
			{
				this.SetHatSwitchValue(groupIndex, usagePage, usage, rangeIndex, valueIndex, value);
			}
		}
	}

	private void SetScaledAxisValue(int groupIndex, ushort usagePage, ushort usage, int rangeIndex, int valueIndex, uint value)
	{
		// The cast gives null when the slot is empty or holds a hat, and in that case the value is
		// discarded.
		HidScaledAxis axis = this.FindElement(this._valueGroups, groupIndex, rangeIndex, valueIndex) as HidScaledAxis;
		if(axis != null)
		{
			axis.RawValue = value;
		}
	}

	private void SetHatSwitchValue(int groupIndex, ushort usagePage, ushort usage, int rangeIndex, int valueIndex, uint value)
	{
		HidHatSwitch hatSwitch = this.FindElement(this._valueGroups, groupIndex, rangeIndex, valueIndex) as HidHatSwitch;
		if(hatSwitch == null) return;
		hatSwitch.RawValue = value;
	}

	/// <summary>
	/// Callback from SpecialInputReader; the total size is reportSize times reportCount, for
	/// example 2 reports of 20 bytes give 40.
	/// </summary>
	private void OnSpecialInputReport(IntPtr buffer, int reportSize, int reportCount, double time)
	{
		this.UpdateValue(buffer, reportSize * reportCount, reportCount, reportSize, time);
	}

	protected override void Dispose(bool disposing)
	{
		if(this._disposed) return;

		// The special reader and the native data buffer are disposed only on the managed path;
		// _disposed is set in both cases, so later UpdateValue calls return immediately.
		if(disposing)
		{
			if(this._specialInputReader != null) this._specialInputReader.Dispose();
			if(this._dataBuffer != null) this._dataBuffer.Dispose();
		}

		this._disposed = true;
		base.Dispose(disposing);
	}

	/// <summary>
	/// Create a new HID joystick from a device state.
	/// </summary>
	public static HidJoystick Create(int joystickId, JoystickSourceType joystickSourceType, DeviceState hidDevice)
	{
		return new HidJoystick(joystickId, joystickSourceType, hidDevice);
	}

	/// <summary>
	/// Builds an axis or hat element for one value slot, adds it to the matching list and returns
	/// it. Only axes are also registered with the axis provider, and other usages return null.
	/// </summary>
	private static HidElementBase CreateElement(List<HidScaledAxis> scaledAxes, List<HidHatSwitch> hatSwitches, SlotAxisProvider axisProvider, ValueCaps caps, ushort usage, bool isRange, int rangeIndex, int valueIndex)
	{
		// For example, a range entry with DataIndexMin 10 and rangeIndex 2 gives data index 12,
		// the same index TryGetDataValue later searches for.
		int dataIndex = isRange ? caps.Range.DataIndexMin + rangeIndex : caps.NotRange.DataIndex;

		if(HidCapsUtility.IsAxisUsage(caps.UsagePage, usage))
		{
			HidScaledAxis axis = new HidScaledAxis(caps.ReportId, caps.UsagePage, usage, dataIndex, caps.BitSize, caps.LogicalMin, caps.LogicalMax, caps.PhysicalMin, caps.PhysicalMax, caps.HasNull, caps.IsAbsolute, valueIndex, HidCapsUtility.IsSupportedUsage(caps.UsagePage, usage));
			scaledAxes.Add(axis);
			axisProvider.AddAxis(axis);
			return axis;
		}

		if(HidCapsUtility.IsHatSwitchUsage(caps.UsagePage, usage))
		{
			HidHatSwitch hatSwitch = new HidHatSwitch(caps.ReportId, caps.UsagePage, usage, dataIndex, caps.BitSize, caps.LogicalMin, caps.LogicalMax, caps.PhysicalMin, caps.PhysicalMax, caps.HasNull, caps.IsAbsolute, valueIndex);
			hatSwitches.Add(hatSwitch);
			return hatSwitch;
		}

		return null;
	}

	/// <summary>
	/// Walks group, then range subgroup, then value slot. Any index out of bounds returns null
	/// instead of throwing.
	/// </summary>
	private HidElementBase FindElement(ValueGroup[] groups, int groupIndex, int rangeIndex, int valueIndex)
	{
		if(groupIndex < 0 || groupIndex >= groups.Length) return null;

		ValueGroup group = groups[groupIndex];
		if(group == null) return null;

		SingleValueGroup valueGroup;
		if(group.IsRange)
		{
			SingleValueGroup[] rangeGroups = ((RangeValueGroup)group).Groups;
			if(rangeIndex < 0 || rangeIndex >= rangeGroups.Length) return null;
			valueGroup = rangeGroups[rangeIndex];
		}
		else
		{
			valueGroup = (SingleValueGroup)group;
		}

		if(valueIndex < 0 || valueIndex >= valueGroup.Values.Length) return null;
		return valueGroup.Values[valueIndex];
	}

	private class ButtonCapsEntry
	{
		public readonly ButtonCaps Caps;

		public ButtonCapsEntry(ButtonCaps cap)
		{
			this.Caps = cap;
		}
	}

	private class ValueCapsEntry
	{
		public readonly ValueCaps Caps;

		public ValueCapsEntry(ValueCaps cap)
		{
			this.Caps = cap;
		}
	}

	/// <summary>
	/// Root of the element tree: a non-range caps entry maps to a SingleValueGroup, and a range
	/// caps entry maps to a RangeValueGroup holding one SingleValueGroup per data index.
	/// </summary>
	private abstract class ValueGroup
	{
		public readonly bool IsRange;

		protected ValueGroup(bool isRange)
		{
			this.IsRange = isRange;
		}
	}

	private class SingleValueGroup : ValueGroup
	{
		public readonly HidElementBase[] Values;

		public SingleValueGroup(int count) : base(false)
		{
			// A negative count is clamped to an empty array, so FindElement's bounds check returns
			// null.
			if(count < 0) count = 0;
			this.Values = new HidElementBase[count];
		}
	}

	private class RangeValueGroup : ValueGroup
	{
		public readonly SingleValueGroup[] Groups;

		public RangeValueGroup(int count) : base(true)
		{
			if(count < 0) count = 0;
			this.Groups = new SingleValueGroup[count];
		}
	}
}
