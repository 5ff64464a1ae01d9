/// <summary>
/// Turns raw HID input reports into button, axis and hat states for one joystick. The constructor
/// runs Initialize, which reads the device's button capabilities and value elements. From them it
/// builds per-button usage and report-ID tables, plus HidAxis and HidHatSwitchItem objects reached
/// through a tree of ReportEntry slots that mirrors the value-element list. Reports enter through
/// UpdateValue, either directly or, for SourceType.Hid, through the OnReport callback given to a
/// DeviceReader that Update polls. Each report is split into data items, then UpdateButtons and
/// UpdateValues apply it only to buttons, axes and hats carrying the same report ID, and
/// UpdateFinished clears per-frame button edges.
/// </summary>
internal class HidJoystick : HidJoystickBase, System.IDisposable, IJoystickSource, IInputReceiver
{
	/// <summary>
	/// Success code of the native HID parsing calls; any other status makes the code skip that
	/// capability, array or data list.
	/// </summary>
	private const int HidpStatusSuccess = 0x110000;

	private int joystickId;
	private SourceType sourceType;
	private nint sourceHandle;
	/// <summary>
	/// buttonReportIds, buttonPressed and buttonUsages are parallel arrays indexed by button
	/// number, in the order Initialize accepted the buttons.
	/// </summary>
	private byte[] buttonReportIds;
	/// <summary>
	/// Scratch flags marking buttons seen as pressed in the current report; UpdateButtons resets
	/// them before it returns.
	/// </summary>
	private bool[] buttonPressed;
	private HidAxis[] axes;
	private HidHatSwitchItem[] hats;
	/// <summary>
	/// Last angle of each hat, copied from hats after every report; starts at -1 before any report.
	/// </summary>
	private int[] hatValues;
	private int buttonCount;
	private int axisCount;
	private int hatCount;
	private Rewired.ButtonLoopSet buttonLoopSet;
	private HidJoystick.CapabilityRef[] buttonCapabilities;
	private HidJoystick.ElementRef[] valueElements;
	/// <summary>
	/// Parallel to valueElements: element k's items are found at reportEntries[k], which is the
	/// entryIndex FindItem receives.
	/// </summary>
	private HidJoystick.ReportEntry[] reportEntries;
	private ushort[] buttonUsages;
	private ReportBuilder reportBuilder;

	private readonly DeviceReader deviceReader;

	/// <summary>
	/// Reused for every report: GetData clears and refills it before UpdateValues looks up single
	/// values in it.
	/// </summary>
	private readonly Rewired.Utils.Classes.Data.AList<HidNative.ReportItem> reportItems;
	/// <summary>
	/// Holds the native data list; GetData grows it as needed but never shrinks it.
	/// </summary>
	private Rewired.Utils.Classes.Data.NativeBuffer dataBuffer;

	private bool disposed;

	public int JoystickId
	{
		get
		{
			return joystickId;
		}
	}

	public SourceType SourceType
	{
		get
		{
			return sourceType;
		}
	}

	public nint SourceHandle
	{
		get
		{
			return sourceHandle;
		}
	}

	public bool[] ButtonStates
	{
		get
		{
			// Effective button values of the update loop most recently selected by Update.
			return buttonLoopSet.Current.effectiveValue;
		}
	}

	public int[] ButtonValues
	{
		get
		{
			return hatValues;
		}
	}

	public int ValueCount
	{
		get
		{
			return buttonCount;
		}
	}

	public int AxisCount
	{
		get
		{
			return axisCount;
		}
	}

	public int ButtonCount
	{
		get
		{
			return hatCount;
		}
	}

	public bool HasAnyValues
	{
		get
		{
			return buttonCount > 0 || axisCount > 0 || hatCount > 0;
		}
	}

	public bool SupportsRumble
	{
		get
		{
			return false;
		}
	}

	public int ReportId
	{
		get
		{
			return 0;
		}
	}

	public Rewired.InputSource DeviceInputSource
	{
		get
		{
			return Rewired.InputSource.Linux;
		}
	}

	public IJoystickReport Report
	{
		get
		{
			return reportBuilder;
		}
	}

	/// <summary>
	/// Initialize must run before reportBuilder.Finish so that every axis CreateItem adds to the
	/// builder is included. A device that fails to open is only logged, and construction still
	/// finishes.
	/// </summary>
	public HidJoystick(int joystickId, SourceType joystickSourceType, nint joystickSourceHandle, DeviceMapping hidDevice)
		: base(hidDevice)
	{
		reportItems = new Rewired.Utils.Classes.Data.AList<HidNative.ReportItem>();
		dataBuffer = new Rewired.Utils.Classes.Data.NativeBuffer(0);
		this.joystickId = joystickId;
		sourceType = joystickSourceType;
		sourceHandle = joystickSourceHandle;
		reportBuilder = new ReportBuilder();
		Initialize();
		reportBuilder.Finish();
		Device.OpenDevice();
		if (!Device.IsOpen)
		{
			Rewired.Logger.LogError("Failed to open HID device for reading. This device (" + DeviceName + ") may not function.");
		}
		if (sourceType == SourceType.Hid)
		{
			// Only HID sources get a reader; it is sized with the device's input report length and
			// delivers reports to OnReport.
			deviceReader = new DeviceReader(Device.DevicePath, Device.Capabilities.InputReportByteLength, DeviceName, new DeviceReader.ReportCallback(OnReport));
		}
	}

	/// <summary>
	/// Parses a buffer of reportCount reports, each reportLength bytes long. Calls made after
	/// disposal, or with an empty buffer, return at once. A HID source needs the device already
	/// open; other sources may open it for this call only. Preparsed data is fetched per call, and
	/// every exception is swallowed, so a bad report changes nothing further and never reaches the
	/// caller.
	/// </summary>
	public void UpdateValue(nint buffer, int totalLength, int reportCount, int reportLength, float time)
	{
		if (disposed)
		{
			return;
		}
		if (totalLength <= 0)
		{
			return;
		}
		bool closeDevice = false;
		nint preparsedData = System.IntPtr.Zero;
		try
		{
			// Only non-HID sources may open the device here; a closed HID device makes the call a
			// no-op.
			bool canOpen = sourceType != SourceType.Hid;
			if (!Device.IsOpen)
			{
				if (!canOpen)
				{
					return;
				}
				Device.OpenDevice();
				if (!Device.IsOpen)
				{
					return;
				}
				// Marks that this call opened the device, so the finally block closes it again.
				closeDevice = true;
			}
			if (!HidNative.GetPreparsedData(Device.Handle, ref preparsedData))
			{
				return;
			}
			// The buffer holds reportCount reports of reportLength bytes each; each is parsed in turn.
			for (int r = 0; r < System.Math.Max(1, reportCount); r++)
			{
				// Each report starts reportLength bytes after the previous one; with reportLength
				// 9, report 2 begins at byte 18. When reportCount is 0 the loop still parses one
				// report at offset 0.
				nint report = buffer + r * reportLength;
				byte reportId = 0;
				// With a positive report length, the first byte of the report is taken as the report
				// ID.
				if (reportLength > 0)
				{
					reportId = System.Runtime.InteropServices.Marshal.ReadByte(report, 0);
				}
				// GetData must fill reportItems before UpdateValues, which reads single values
				// from that list.
				GetData(report, reportLength, preparsedData, reportItems, dataBuffer);
				UpdateButtons(report, reportLength, preparsedData, reportId, time);
				UpdateValues(reportItems, report, reportLength, preparsedData, reportId, time);
			}
		}
		catch
		{
		}
		finally
		{
			// Each cleanup has its own try, so a failure freeing the preparsed data cannot stop
			// the device from being closed.
			try
			{
				if (preparsedData != System.IntPtr.Zero)
				{
					HidNative.FreePreparsedData(preparsedData);
				}
			}
			catch
			{
			}
			try
			{
				if (closeDevice)
				{
					Device.CloseDevice();
				}
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// The base update runs first, then the button loop set is switched to this update loop before
	/// the reader is polled, so button changes land in that loop's state.
	/// </summary>
	public override void Update(Rewired.UpdateLoopType i)
	{
		base.Update(i);
		buttonLoopSet.SetUpdateLoop(i);
		if (sourceType == SourceType.Hid)
		{
			if (deviceReader != null)
			{
				deviceReader.Poll();
			}
		}
	}

	public override void UpdateFinished()
	{
		// Clears the current loop's was-true flags once the frame's input has been consumed.
		buttonLoopSet.Current.ClearWasTrueThisFrame();
	}

	public override void Acquire()
	{
	}

	public override void Unacquire()
	{
	}

	public void SetJoystickId(int i)
	{
		joystickId = i;
	}

	/// <summary>
	/// Builds all lookup tables once. Buttons come only from button usage pages. A range capability
	/// yields one button per usage, so UsageMin 1 and UsageMax 12 give 12 buttons with usages 1 to
	/// 12, all sharing the capability's report ID. A single-usage capability must also pass
	/// IsSupportedUsage. Each accepted capability is kept once in buttonCapabilities for
	/// UpdateButtons.
	/// </summary>
	private void Initialize()
	{
		buttonCount = 0;
		HidCapability[] capabilities = Device.ButtonCapabilities;
		System.Collections.Generic.List<ushort> usages = new System.Collections.Generic.List<ushort>();
		System.Collections.Generic.List<byte> reportIds = new System.Collections.Generic.List<byte>();
		System.Collections.Generic.List<HidJoystick.CapabilityRef> capabilityRefs = new System.Collections.Generic.List<HidJoystick.CapabilityRef>();
		if (capabilities != null)
		{
			for (int i = 0; i < capabilities.Length; i++)
			{
				if (!HidUsageHelper.IsButtonUsagePage(capabilities[i].UsagePage))
				{
					continue;
				}
				if (capabilities[i].IsRange)
				{
					ushort usageMin = capabilities[i].Range.UsageMin;
					ushort usageMax = capabilities[i].Range.UsageMax;
					int usageCount = usageMax - usageMin + 1;
					for (int j = 0; j < usageCount; j++)
					{
						buttonCount++;
						usages.Add((ushort)(usageMin + j));
						reportIds.Add(capabilities[i].ReportId);
					}
				}
				else
				{
					if (!HidUsageHelper.IsSupportedUsage(capabilities[i].UsagePage, capabilities[i].NotRange.Usage))
					{
						continue;
					}
					buttonCount++;
					usages.Add(capabilities[i].NotRange.Usage);
					reportIds.Add(capabilities[i].ReportId);
				}
				capabilityRefs.Add(new HidJoystick.CapabilityRef(capabilities[i]));
			}
			buttonReportIds = reportIds.ToArray();
			buttonPressed = new bool[buttonCount];
			buttonUsages = usages.ToArray();
			// One button slot per counted button, on the update loop set in the configuration.
			buttonLoopSet = new Rewired.ButtonLoopSet(Rewired.ReInput.UserData.ConfigVars.updateLoop, buttonCount);
			buttonCapabilities = capabilityRefs.ToArray();
		}
		ReportElement[] elements = Device.ValueElements;
		if (elements != null)
		{
			System.Collections.Generic.List<HidJoystick.ElementRef> elementRefs = new System.Collections.Generic.List<HidJoystick.ElementRef>();
			System.Collections.Generic.List<HidAxis> axisList = new System.Collections.Generic.List<HidAxis>();
			System.Collections.Generic.List<HidHatSwitchItem> hatList = new System.Collections.Generic.List<HidHatSwitchItem>();
			System.Collections.Generic.List<HidJoystick.ReportEntry> entries = new System.Collections.Generic.List<HidJoystick.ReportEntry>();
			for (int k = 0; k < elements.Length; k++)
			{
				ReportElement element = elements[k];
				if (!HidUsageHelper.IsSupportedUsagePage(element.UsagePage))
				{
					continue;
				}
				if (element.IsRange)
				{
					// A range with DataIndexMin 4 and DataIndexMax 6 gets 3 slots. Usages 0x30 to
					// 0x32 (3 usages) give each slot its own usage. If UsageMin equals UsageMax,
					// every slot uses UsageMin.
					int dataIndexCount = element.Range.DataIndexMax - element.Range.DataIndexMin + 1;
					int usageCount = element.Range.UsageMax - element.Range.UsageMin + 1;
					bool usagePerIndex = usageCount > 1 && usageCount == dataIndexCount;
					HidJoystick.RangeEntry rangeEntry = new HidJoystick.RangeEntry(dataIndexCount);
					entries.Add(rangeEntry);
					for (int index = 0; index < dataIndexCount; index++)
					{
						ushort usage = usagePerIndex ? (ushort)(element.Range.UsageMin + index) : element.Range.UsageMin;
						int count = element.ReportCount;
						rangeEntry.Entries[index] = new HidJoystick.SingleEntry(count);
						// With ReportCount 0 or 1, one item is created with value index 0. It is
						// stored only when the count is 1, because a count of 0 leaves Values
						// empty, yet the item is still added to the axis or hat list.
						if (count <= 1)
						{
							HidReportItem item = CreateItem(axisList, hatList, reportBuilder, element, usage, true, index, 0);
							if (count > 0)
							{
								rangeEntry.Entries[index].Values[0] = item;
							}
							continue;
						}
						// Elements with several values get one item per value index, matching the
						// index ApplyValueArray later passes.
						for (int n = 0; n < count; n++)
						{
							rangeEntry.Entries[index].Values[n] = CreateItem(axisList, hatList, reportBuilder, element, usage, true, index, n);
						}
					}
				}
				else
				{
					ushort usage = element.NotRange.Usage;
					int count = element.ReportCount;
					HidJoystick.SingleEntry singleEntry = new HidJoystick.SingleEntry(count);
					entries.Add(singleEntry);
					if (count <= 1)
					{
						HidReportItem item = CreateItem(axisList, hatList, reportBuilder, element, usage, false, 0, 0);
						if (count > 0)
						{
							singleEntry.Values[0] = item;
						}
					}
					else
					{
						for (int n = 0; n < count; n++)
						{
							singleEntry.Values[n] = CreateItem(axisList, hatList, reportBuilder, element, usage, false, 0, n);
						}
					}
				}
				// Added in step with entries, so both lists share the index k used as entryIndex.
				elementRefs.Add(new HidJoystick.ElementRef(element));
			}
			reportEntries = entries.ToArray();
			axes = axisList.ToArray();
			axisCount = axes.Length;
			hats = hatList.ToArray();
			hatCount = hats.Length;
			hatValues = new int[hats.Length];
			for (int h = 0; h < hatValues.Length; h++)
			{
				hatValues[h] = -1;
			}
			valueElements = elementRefs.ToArray();
		}
		// Keeps FindItem's bounds check working when the device reports no value elements.
		if (reportEntries == null)
		{
			reportEntries = new HidJoystick.ReportEntry[0];
		}
	}

	/// <summary>
	/// For each button capability with this report's ID, GetUsages lists the usages set in the
	/// report into a stack buffer that holds up to buttonCount entries. Usages outside the
	/// capability's range, or not equal to its single usage, are ignored. Matches set the button to
	/// pressed, and a second pass releases buttons of this report ID that were not seen.
	/// </summary>
	private unsafe void UpdateButtons(nint report, int reportLength, nint preparsedData, byte reportId, float time)
	{
		if (buttonCount == 0)
		{
			return;
		}
		HidJoystick.CapabilityRef[] capabilities = buttonCapabilities;
		if (capabilities == null)
		{
			return;
		}
		int maxUsages = buttonCount;
		ushort* usageList = stackalloc ushort[maxUsages];
		for (int i = 0; i < capabilities.Length; i++)
		{
			HidCapability capability = capabilities[i].Capability;
			if (capability.ReportId != reportId)
			{
				continue;
			}
			bool isRange = capability.IsRange;
			ushort usageMin = 0;
			ushort usageMax = 0;
			if (isRange)
			{
				usageMin = capability.Range.UsageMin;
				usageMax = capability.Range.UsageMax;
			}
			// In-out length: buffer capacity on input, number of usages written on output.
			uint usageLength = (uint)maxUsages;
			int status = HidNative.GetUsages(0, capability.UsagePage, capability.LinkCollection, (System.IntPtr)usageList, ref usageLength, preparsedData, report, (uint)reportLength);
			if (status != HidpStatusSuccess)
			{
				continue;
			}
			for (int j = 0; j < usageLength; j++)
			{
				ushort usage = usageList[j];
				if (isRange)
				{
					if (usage < usageMin || usage > usageMax)
					{
						continue;
					}
				}
				else if (usage != capability.NotRange.Usage)
				{
					continue;
				}
				// Maps a usage to the first button with that usage value; if several buttons share
				// one usage, only the first is set.
				int buttonIndex = Rewired.Utils.ArrayTools.IndexOf(buttonUsages, usage);
				if (buttonIndex >= 0)
				{
					buttonLoopSet.SetValue(buttonIndex, true, time);
					buttonPressed[buttonIndex] = true;
				}
			}
		}
		// Only buttons from this report ID are touched, so a report with another ID never releases
		// them. Unseen buttons go false, and seen ones just have their flag reset for the next
		// report.
		for (int k = 0; k < buttonCount; k++)
		{
			if (buttonReportIds[k] != reportId)
			{
				continue;
			}
			if (buttonPressed[k])
			{
				buttonPressed[k] = false;
			}
			else
			{
				buttonLoopSet.SetValue(k, false, time);
			}
		}
	}

	/// <summary>
	/// Axes and hats of this report ID are cleared first, so any value the report does not supply
	/// stays cleared. Each value element with the same ID is then read, once per data index for
	/// ranges. Finally every hat's Angle is copied into hatValues.
	/// </summary>
	private void UpdateValues(Rewired.Utils.Classes.Data.AList<HidNative.ReportItem> items, nint report, int reportLength, nint preparsedData, byte reportId, float time)
	{
		if (axisCount == 0 && hatCount == 0)
		{
			return;
		}
		HidJoystick.ElementRef[] elements = valueElements;
		if (elements == null)
		{
			return;
		}
		for (int i = 0; i < axisCount; i++)
		{
			if (axes[i].ReportId == reportId)
			{
				axes[i].Clear();
			}
		}
		for (int j = 0; j < hatCount; j++)
		{
			if (hats[j].ReportId == reportId)
			{
				hats[j].Clear();
			}
		}
		for (int k = 0; k < elements.Length; k++)
		{
			HidJoystick.ElementRef elementRef = elements[k];
			ReportElement element = elementRef.Element;
			if (element.ReportId != reportId)
			{
				continue;
			}
			if (element.IsRange)
			{
				// One pass per data index, as Initialize builds one slot per data index. Each index
				// gets its own usage only when the usage span matches; otherwise all use UsageMin.
				uint dataIndexCount = (uint)element.Range.DataIndexMax - (uint)element.Range.DataIndexMin + 1u;
				ushort usage = element.Range.UsageMin;
				bool multipleUsages = element.Range.UsageMax > usage && (uint)element.Range.UsageMax - usage + 1u == dataIndexCount;
				for (int n = 0; n < dataIndexCount; n++)
				{
					if (multipleUsages)
					{
						usage = (ushort)(element.Range.UsageMin + n);
					}
					ReadElement(items, k, elementRef, reportLength, usage, preparsedData, report, n);
				}
			}
			else
			{
				// -1 marks a non-range element, so TryGetItemValue uses the element's own data
				// index.
				ReadElement(items, k, elementRef, reportLength, element.NotRange.Usage, preparsedData, report, -1);
			}
		}
		for (int h = 0; h < hatCount; h++)
		{
			hatValues[h] = hats[h].Angle;
		}
	}

	/// <summary>
	/// Elements with several values are read as one packed array into a temporary unmanaged buffer.
	/// Its size is rounded up to whole bytes: ReportCount 3 with BitSize 10 gives 30 bits, which is
	/// 3 bytes plus 1, so 4 bytes. Single values are looked up by data index in the list filled by
	/// GetData and stored at value index 0.
	/// </summary>
	private void ReadElement(Rewired.Utils.Classes.Data.AList<HidNative.ReportItem> items, int entryIndex, HidJoystick.ElementRef elementRef, int reportLength, ushort usage, nint preparsedData, nint report, int dataIndexOffset)
	{
		ReportElement element = elementRef.Element;
		ushort reportCount = element.ReportCount;
		if (reportCount > 1)
		{
			if (element.BitSize <= 0)
			{
				return;
			}
			int byteCount = reportCount * element.BitSize / 8;
			if (reportCount * element.BitSize % 8 != 0)
			{
				byteCount++;
			}
			nint hGlobal = System.Runtime.InteropServices.Marshal.AllocHGlobal(byteCount);
			if (ReadValueArray(element, reportLength, preparsedData, report, usage, reportCount, byteCount, hGlobal))
			{
				ApplyValueArray(entryIndex, element.UsagePage, usage, dataIndexOffset, reportCount, hGlobal, byteCount, element.BitSize);
			}
			System.Runtime.InteropServices.Marshal.FreeHGlobal(hGlobal);
			return;
		}
		uint rawValue;
		if (TryGetItemValue(items, element, dataIndexOffset, out rawValue))
		{
			ApplyValue(entryIndex, element.UsagePage, usage, rawValue, dataIndexOffset, 0);
		}
	}

	/// <summary>
	/// A range slot's data index is DataIndexMin plus the offset, capped at DataIndexMax; min 4,
	/// offset 2 and max 5 give 5. The first item with that index wins. When none matches, the
	/// result is false and the value is 0.
	/// </summary>
	private bool TryGetItemValue(Rewired.Utils.Classes.Data.AList<HidNative.ReportItem> items, ReportElement element, int dataIndexOffset, out uint value)
	{
		int count = items._count;
		int dataIndex;
		if (dataIndexOffset >= 0)
		{
			ReportElement.UsageRange range = element.Range;
			dataIndex = UnityEngine.Mathf.Min((int)range.DataIndexMin + dataIndexOffset, (int)element.Range.DataIndexMax);
		}
		else
		{
			dataIndex = element.NotRange.DataIndex;
		}
		for (int i = 0; i < count; i++)
		{
			if (items._items[i].DataIndex == dataIndex)
			{
				value = items[i].RawValue;
				return true;
			}
		}
		value = 0u;
		return false;
	}

	private bool ReadValueArray(ReportElement element, int reportLength, nint preparsedData, nint report, ushort usage, int reportCount, int byteCount, nint buffer)
	{
		// The buffer length is passed as a ushort, so the byte count from ReadElement must fit in
		// 16 bits.
		int status = HidNative.GetUsageValueArray(0, element.UsagePage, element.LinkCollection, usage, buffer, (ushort)byteCount, preparsedData, report, (uint)reportLength);
		if (status == HidpStatusSuccess)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Fills items with the report's data list. The buffer is sized at 8 bytes per item for the
	/// device's maximum list length. dataLength goes in as that maximum and comes back as the
	/// number of items written, and only those items are copied.
	/// </summary>
	private static unsafe bool GetData(nint report, int reportLength, nint preparsedData, Rewired.Utils.Classes.Data.AList<HidNative.ReportItem> items, Rewired.Utils.Classes.Data.NativeBuffer buffer)
	{
		items.Clear();
		int maxLength = HidNative.MaxDataListLength(0, preparsedData);
		int byteLength = maxLength * 8;
		if (buffer.Length < byteLength)
		{
			buffer.Resize(byteLength, false);
		}
		nint pointer = buffer.Pointer;
		uint dataLength = (uint)maxLength;
		int status = HidNative.GetData(0, pointer, ref dataLength, preparsedData, report, (uint)reportLength);
		if (status == HidpStatusSuccess && dataLength > 0)
		{
			HidNative.ReportItem* ptr = (HidNative.ReportItem*)(void*)pointer;
			for (int i = 0; i < (long)(ulong)dataLength; i++)
			{
				items.Add(ptr[i]);
			}
		}
		if (status == HidpStatusSuccess)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Axis usages are checked first, then hat switches; other usages are ignored.
	/// </summary>
	private void ApplyValue(int entryIndex, ushort usagePage, ushort usage, uint value, int rangeIndex, int valueIndex)
	{
		if (HidUsageHelper.IsAxis(usagePage, usage))
		{
			ApplyAxisValue(entryIndex, usagePage, usage, rangeIndex, valueIndex, value);
		}
		else if (HidUsageHelper.IsHatSwitch(usagePage, usage))
		{
			ApplyHatValue(entryIndex, usagePage, usage, rangeIndex, valueIndex, value);
		}
	}

	/// <summary>
	/// Splits the packed buffer into reportCount values of bitSize bits each, realigned to bit 0.
	/// Only the first 4 bytes go into the uint, in memory order. For bitSize 12, value 1 starts at
	/// bit 12, which is byte 1, bit 4. Output byte 0 takes bits 4 to 7 of source byte 1 and bits 0
	/// to 3 of byte 2, and output byte 1 takes bits 4 to 7 of byte 2.
	/// </summary>
	private unsafe void ApplyValueArray(int entryIndex, ushort usagePage, ushort usage, int rangeIndex, ushort reportCount, nint buffer, int bufferLength, ushort bitSize)
	{
		if (reportCount <= 1 || bufferLength <= 0)
		{
			return;
		}
		if (bitSize == 0)
		{
			return;
		}
		int byteCount = bitSize / 8;
		if (bitSize % 8 != 0)
		{
			byteCount++;
		}
		// A uint holds 4 bytes, so any bytes past the fourth are dropped.
		int copyCount = System.Math.Min(4, byteCount);
		byte* source = (byte*)(void*)buffer;
		byte* valueBytes = stackalloc byte[byteCount];
		// The loop index serves as the value index, matching the n CreateItem used for the same
		// element.
		for (ushort index = 0; index < reportCount; index++)
		{
			for (int i = 0; i < byteCount; i++)
			{
				valueBytes[i] = 0;
			}
			int bitOffset = index * bitSize;
			int byteOffset = bitOffset / 8;
			int bitInByte = bitOffset - byteOffset * 8;
			int bitsLeft = bitSize;
			// Copies bitSize bits, low bit first, into valueBytes so the value is realigned to bit
			// 0. Each output byte starts bitInByte bits into its source byte and may take its last
			// bits from the next source byte.
			for (int j = 0; j < byteCount; j++)
			{
				int endBit = bitInByte + System.Math.Min(8, bitsLeft);
				int targetBit = 0;
				for (int bit = bitInByte; bit < endBit; bit++)
				{
					if ((source[byteOffset + j + (bit >> 3)] & (1 << (bit & 7))) != 0)
					{
						valueBytes[j] = (byte)(valueBytes[j] | (byte)(1 << targetBit));
					}
					targetBit++;
					bitsLeft--;
				}
			}
			uint value = 0u;
			for (int k = 0; k < copyCount; k++)
			{
				((byte*)(&value))[k] = valueBytes[k];
			}
			if (HidUsageHelper.IsAxis(usagePage, usage))
			{
				ApplyAxisValue(entryIndex, usagePage, usage, rangeIndex, index, value);
			}
			else if (HidUsageHelper.IsHatSwitch(usagePage, usage))
			{
				ApplyHatValue(entryIndex, usagePage, usage, rangeIndex, index, value);
			}
		}
	}

	/// <summary>
	/// Writes the raw value into the item at that slot; nothing happens when the slot is empty or
	/// holds a hat.
	/// </summary>
	private void ApplyAxisValue(int entryIndex, ushort usagePage, ushort usage, int rangeIndex, int valueIndex, uint value)
	{
		HidAxis axis = FindItem(reportEntries, entryIndex, rangeIndex, valueIndex) as HidAxis;
		if (axis != null)
		{
			axis.rawValue = value;
		}
	}

	/// <summary>
	/// Same as ApplyAxisValue, but only a hat item at the slot is updated.
	/// </summary>
	private void ApplyHatValue(int entryIndex, ushort usagePage, ushort usage, int rangeIndex, int valueIndex, uint value)
	{
		HidHatSwitchItem hat = FindItem(reportEntries, entryIndex, rangeIndex, valueIndex) as HidHatSwitchItem;
		if (hat != null)
		{
			hat.rawValue = value;
		}
	}

	/// <summary>
	/// Passes the reader's batch on as one buffer of reportCount reports, each reportLength bytes
	/// long.
	/// </summary>
	private void OnReport(nint buffer, int reportLength, int reportCount, float time)
	{
		UpdateValue(buffer, reportLength * reportCount, reportCount, reportLength, time);
	}

	/// <summary>
	/// The reader and data buffer are released only for managed disposal. The disposed flag is set
	/// before the base call, so repeated calls return early and later UpdateValue calls do nothing.
	/// </summary>
	protected override void Dispose(bool i)
	{
		if (disposed)
		{
			return;
		}
		if (i)
		{
			if (deviceReader != null)
			{
				deviceReader.Dispose();
			}
			if (dataBuffer != null)
			{
				dataBuffer.Dispose();
			}
		}
		disposed = true;
		base.Dispose(i);
	}

	/// <summary>
	/// The data index is DataIndexMin plus rangeIndex for ranges, or the element's own index
	/// otherwise. Axes are created even for usages IsSupportedUsage rejects, and carry that result
	/// as a flag. Only axes are registered with the report builder, and usages that are neither an
	/// axis nor a hat return null.
	/// </summary>
	private static HidReportItem CreateItem(System.Collections.Generic.List<HidAxis> axisList, System.Collections.Generic.List<HidHatSwitchItem> hatList, ReportBuilder builder, ReportElement element, ushort usage, bool isRange, int rangeIndex, int valueIndex)
	{
		int dataIndex = (!isRange) ? element.NotRange.DataIndex : ((int)element.Range.DataIndexMin + rangeIndex);
		if (HidUsageHelper.IsAxis(element.UsagePage, usage))
		{
			HidAxis axis = new HidAxis(element.ReportId, element.UsagePage, usage, dataIndex, element.BitSize, element.LogicalMin, element.LogicalMax, element.PhysicalMin, element.PhysicalMax, element.Units, element.UnitsExponent, valueIndex, HidUsageHelper.IsSupportedUsage(element.UsagePage, usage));
			axisList.Add(axis);
			builder.AddAxis(axis);
			return axis;
		}
		if (HidUsageHelper.IsHatSwitch(element.UsagePage, usage))
		{
			HidHatSwitchItem hat = new HidHatSwitchItem(element.ReportId, element.UsagePage, usage, dataIndex, element.BitSize, element.LogicalMin, element.LogicalMax, element.PhysicalMin, element.PhysicalMax, element.Units, element.UnitsExponent, valueIndex);
			hatList.Add(hat);
			return hat;
		}
		return null;
	}

	/// <summary>
	/// Walks entry, then range slot, then value. Unsigned comparisons also reject negative indices,
	/// because -1 becomes a large number. rangeIndex is ignored for non-range entries, which is why
	/// ReadElement can pass -1.
	/// </summary>
	private HidReportItem FindItem(HidJoystick.ReportEntry[] entries, int entryIndex, int rangeIndex, int valueIndex)
	{
		if ((uint)entryIndex >= (uint)entries.Length)
		{
			return null;
		}
		HidJoystick.ReportEntry entry = entries[entryIndex];
		if (entry == null)
		{
			return null;
		}
		HidJoystick.SingleEntry singleEntry;
		if (entry.IsRange)
		{
			HidJoystick.SingleEntry[] rangeEntries = ((HidJoystick.RangeEntry)entry).Entries;
			if ((uint)rangeIndex >= (uint)rangeEntries.Length)
			{
				return null;
			}
			singleEntry = rangeEntries[rangeIndex];
		}
		else
		{
			singleEntry = (HidJoystick.SingleEntry)entry;
		}
		if ((uint)valueIndex >= (uint)singleEntry.Values.Length)
		{
			return null;
		}
		return singleEntry.Values[valueIndex];
	}

	/// <summary>
	/// Holds one accepted button capability for UpdateButtons.
	/// </summary>
	private class CapabilityRef
	{
		public readonly HidCapability Capability;

		public CapabilityRef(HidCapability cap)
		{
			Capability = cap;
		}
	}

	/// <summary>
	/// Holds one value element, at the same index as its ReportEntry.
	/// </summary>
	private class ElementRef
	{
		public readonly ReportElement Element;

		public ElementRef(ReportElement cap)
		{
			Element = cap;
		}
	}

	/// <summary>
	/// IsRange tells FindItem whether to cast to RangeEntry or SingleEntry.
	/// </summary>
	private abstract class ReportEntry
	{
		public readonly bool IsRange;

		protected ReportEntry(bool isRange)
		{
			IsRange = isRange;
		}
	}

	/// <summary>
	/// One item slot per report value; a negative count gives an empty array.
	/// </summary>
	private class SingleEntry : HidJoystick.ReportEntry
	{
		public readonly HidReportItem[] Values;

		public SingleEntry(int count)
			: base(isRange: false)
		{
			if (count < 0)
			{
				count = 0;
			}
			Values = new HidReportItem[count];
		}
	}

	/// <summary>
	/// One SingleEntry per data index of a range element; a negative count gives an empty array.
	/// </summary>
	private class RangeEntry : HidJoystick.ReportEntry
	{
		public readonly HidJoystick.SingleEntry[] Entries;

		public RangeEntry(int count)
			: base(isRange: true)
		{
			if (count < 0)
			{
				count = 0;
			}
			Entries = new HidJoystick.SingleEntry[count];
		}
	}
}
