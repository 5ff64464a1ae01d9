/*
 * Exposes a HID game controller as a joystick. At construction, BuildElements turns the device's
 * button and value capabilities into parallel button arrays and a tree of axis and hat items, and
 * registers each axis in the mapping. Each input report arrives either through a reader thread's
 * callback or through a direct UpdateValue call. It is parsed once into the shared
 * _rawValueChanges list, then UpdateButtons and UpdateValues write pressed states and raw axis and
 * hat values for the items whose report ID matches. Update selects the update loop and polls the
 * reader, UpdateFinished clears per-frame button flags, and Dispose stops the reader, frees the
 * packet buffer and makes later reports be ignored.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

internal class HidJoystick : HidControllerBase, IDisposable, IControllerSource, IJoystickDevice
{
    /// <summary>
    /// Status code that the HidCapsSource calls return on success; every parse and read below
    /// compares against it and skips its step on any other value.
    /// </summary>
    private const int HidpStatusSuccess = 0x110000;

    private int _joystickId;
    private Level _sourceType;
    private IntPtr _joystickSourceHandle;
    /// <summary>
    /// Report ID of each button, parallel to _buttonUsages and indexed by button index, so a usage
    /// is only matched against buttons of the report being parsed.
    /// </summary>
    private byte[] _reportIDs;
    /// <summary>
    /// Scratch marks set by UpdateButtons for buttons seen pressed in the current report and reset
    /// within the same call; they let the release pass tell pressed buttons from released ones.
    /// </summary>
    private bool[] _rawButtonValues;
    private ScaledAxisItem[] _axesList;
    private HatSwitchItem[] _hatList;
    private int[] _hatValues;
    private int _buttonCount;
    private int _axisCount;
    private int _hatCount;
    private ButtonLoopSet _buttonLoopSet;
    private ButtonCapWrapper[] _buttonCaps;
    private ValueCapWrapper[] _valueCaps;
    /// <summary>
    /// One entry per accepted value capability, in the same order as _valueCaps, so a value cap
    /// index doubles as an index into this array in GetItem.
    /// </summary>
    private UsageEntry[] _elements;
    private ushort[] _buttonUsages;
    private AxisBindingSet _mapping;
    private readonly HidReaderThread _reportReader;
    /// <summary>
    /// Refilled by ParseData for each report and read by TryGetRawValue; reused across reports, so
    /// it only holds the data of the report currently being processed.
    /// </summary>
    private readonly AList<HidCapsSource.HidpData> _rawValueChanges;
    /// <summary>
    /// Native scratch buffer that ParseData grows to fit the parser's output; it starts empty and
    /// is freed in Dispose.
    /// </summary>
    private NativeBuffer _packetBuffer;
    private bool _disposed;

    /// <summary>
    /// Gets the ID assigned by the system to the joystick.
    /// </summary>
    public int InstanceId { get { return this._joystickId; } }

    /// <summary>
    /// Gets the joystick source type.
    /// </summary>
    public Level SourceType { get { return this._sourceType; } }

    /// <summary>
    /// Gets the joystick source handle.
    /// </summary>
    public IntPtr NativeHandle { get { return this._joystickSourceHandle; } }

    /// <summary>
    /// Gets the buttons on the joystick.
    /// </summary>
    public bool[] ButtonStates { get { return ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)this._buttonLoopSet).Current.effectiveValue; } }

    /// <summary>
    /// Gets the hat values on the joystick, if any.
    /// </summary>
    public int[] HatValues { get { return this._hatValues; } }

    /// <summary>Returns the number of buttons on this joystick.</summary>
    public int ButtonCount { get { return this._buttonCount; } }
    /// <summary>Returns the number of axes on this joystick.</summary>
    public int AxisCount { get { return this._axisCount; } }
    /// <summary>Returns the number of hats on this joystick.</summary>
    public int HatCount { get { return this._hatCount; } }
    /// <summary>Returns <c>true</c> if this joystick has any buttons, axes or hats.</summary>
    public bool IsConnected { get { return this._buttonCount > 0 || this._axisCount > 0 || this._hatCount > 0; } }
    /// <summary>Always returns <c>false</c>.</summary>
    public bool IsActive { get { return false; } }
    /// <summary>Always returns 0.</summary>
    public int VibrationMotorCount { get { return 0; } }
    /// <summary>Returns the input source of this joystick.</summary>
    public InputSource Source { get { return (InputSource)5; } }
    /// <summary>Returns the element mapping of this joystick.</summary>
    public ControllerMapping Mapping { get { return this._mapping; } }

    /// <summary>
    /// Instantiate a Joystick to access a native joystick or joystick-like device.
    /// </summary>
    /// <param name="joystickId">The joystick ID (JOYSTICKID1, etc...)</param>
    /// <param name="joystickSourceType">The type of joystick source.</param>
    /// <param name="joystickSourceHandle">The native joystick source handle identifier.</param>
    /// <param name="hidDevice">The HID device.</param>
    public HidJoystick(int joystickId, Level joystickSourceType, IntPtr joystickSourceHandle, Device hidDevice)
        : base(hidDevice)
    {
        this._rawValueChanges = new AList<HidCapsSource.HidpData>();
        this._packetBuffer = new NativeBuffer(0);

        this._joystickId = joystickId;
        this._sourceType = joystickSourceType;
        this._joystickSourceHandle = joystickSourceHandle;

        this._mapping = new AxisBindingSet();
        // BuildElements must run before Finish, since CreateItem adds each axis to the mapping
        // while the elements are built.
        this.BuildElements();

        this._mapping.Finish();

        // Open device for reading
        this.Device.OpenDevice();
        // A failed open is only logged and construction goes on; for non-Hid sources UpdateValue
        // still tries to reopen the device on each report.
        if(!this.Device.IsOpen) Logger.LogError("Failed to open HID device for reading. This device (" + this.ProductName + ") may not function.");

        // Mac OS X - set up callback
        if(this._sourceType == Level.Hid)
        {
            // Only the Hid source type gets a reader thread; its reports reach OnInputReport,
            // which forwards them to UpdateValue, and Update polls it. Other source types leave
            // _reportReader null and depend on outside calls to UpdateValue.
            this._reportReader = new HidReaderThread(this.Device.DevicePath, this.Device.Caps.InputReportByteLength, this.ProductName, new HidReaderThread.InputReportCallback(this.OnInputReport));
        }
    }

    // Temporary joystick
    private HidJoystick(int joystickId, Level joystickSourceType, DeviceCapabilities2 hidDevice)
        : base(hidDevice)
    {
        // Builds the same element tables as the public constructor but never opens the device or
        // starts a reader, and leaves the native handle at zero; instances come from Create.
        this._rawValueChanges = new AList<HidCapsSource.HidpData>();
        this._packetBuffer = new NativeBuffer(0);

        this._joystickId = joystickId;
        this._sourceType = joystickSourceType;

        this._mapping = new AxisBindingSet();
        this.BuildElements();

        this._mapping.Finish();
    }

    /// <summary>
    /// Used for internal processing only. Do not call.
    /// </summary>
    /// <param name="reportData">The report data.</param>
    /// <param name="dataSize">The total data size.</param>
    /// <param name="reportCount">The report count.</param>
    /// <param name="reportLength">The report length.</param>
    /// <param name="updateTimestamp">The update timestamp.</param>
    public void UpdateValue(IntPtr reportData, int dataSize, int reportCount, int reportLength, double updateTimestamp)
    {
        if (this._disposed) return; // disposed
        // Returns before any native call when there is no data, so an empty report leaves all
        // button, axis and hat states as they were.
        if (dataSize <= 0) return;

        // Records that this call opened the device itself, so the finally block closes it again
        // and the device's open state is as before the call.
        bool hidDeviceWasClosed = false;
        IntPtr preparsedData = IntPtr.Zero;
        try
        {
            // On the Hid source type, reports come through the native callback rather than
            // the HID buffer. In that case the device is not reopened here, only rechecked.
            bool useHidBuffer = this._sourceType != Level.Hid;
            if (!this.Device.IsOpen)
            {
                // Reopen device if needed for reading
                if (useHidBuffer) this.Device.OpenDevice();
                // For the Hid source the device is not reopened, so a closed device simply skips
                // the report.
                if (!this.Device.IsOpen) return;
                hidDeviceWasClosed = true;
            }

            // Preparsed data is fetched anew on each call and freed in the finally block; without
            // it no report can be parsed, so the call stops.
            if(!HidCapsSource.GetPreparsedData(this.Device.Handle, ref preparsedData)) return;

            // The data holds reportCount reports of reportLength bytes each; each is parsed in turn.
            for(int r = 0; r < Math.Max(1, reportCount); r++)
            {
                // Example: with reportCount 3 and reportLength 16, reports start at offsets 0, 16
                // and 32. A reportCount of 0 or less is run as a single report by the loop bound
                // above.
                IntPtr report = new IntPtr(reportData.ToInt64() + (long)r * reportLength);
                byte reportId = 0;
                // The first byte of the report is taken as its report ID; with a zero length the
                // ID stays 0.
                if(reportLength > 0) reportId = Marshal.ReadByte(report, 0);

                // ParseData has to run first: it refills _rawValueChanges, which UpdateValues
                // reads for the single values of this same report.
                ParseData(report, reportLength, preparsedData, this._rawValueChanges, this._packetBuffer); // parse raw value changes
                this.UpdateButtons(report, reportLength, preparsedData, reportId, updateTimestamp);
                this.UpdateValues(this._rawValueChanges, report, reportLength, preparsedData, reportId, updateTimestamp);
            }
        }
        catch { }
        finally
        {
            // Free data buffer
            try { if(preparsedData != IntPtr.Zero) HidCapsSource.FreePreparsedData(preparsedData); } catch { }
            // Each cleanup step has its own guard, so a failure freeing the parsed data does not
            // stop the device from being closed.
            try
            {
                // Device was open for reading only so close it now
                if(hidDeviceWasClosed) this.Device.CloseDevice();
            }
            catch { }
        }
    }

    /// <summary>
    /// Updates the joystick. DO NOT CALL. This is called by Rewired.
    /// </summary>
    /// <param name="updateLoop"></param>
    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);
        ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)this._buttonLoopSet).SetUpdateLoop(updateLoop);
        // Polling lets the reader thread hand over its reports, which then run UpdateValue through
        // OnInputReport during this update.
        if(this._sourceType == Level.Hid && this._reportReader != null) this._reportReader.Poll();
    }

    /// <summary>
    /// Updates the controller after processing is completed. DO NOT CALL manually.
    /// </summary>
    public override void UpdateFinished()
    {
        ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)this._buttonLoopSet).Current.ClearWasTrueThisFrame();
    }

    /// <summary>
    /// Acquires the native device if needed. DO NOT CALL manually.
    /// </summary>
    public override void Acquire()
    {
    }

    /// <summary>
    /// Unacquires the native device if needed. DO NOT CALL manually.
    /// </summary>
    public override void Unacquire()
    {
    }

    /// <summary>
    /// Returns whether the device is still attached.
    /// </summary>
    public override bool IsAttached()
    {
        // Reflects the device's connection state, not whether it is currently open for reading.
        return this.Device.IsConnected;
    }

    /// <summary>
    /// Sets the joystick id to the specified value. DO NOT CALL.
    /// </summary>
    /// <param name="newId"></param>
    public void SetJoystickId(int newId)
    {
        this._joystickId = newId;
    }

    /// <summary>
    /// Sets the joystick source handle. DO NOT CALL.
    /// </summary>
    public void SetJoystickSourceHandle(IntPtr newHandle)
    {
        this._joystickSourceHandle = newHandle;
    }



    // PRIVATE FUNCTIONS

    private void BuildElements()
    {
        // Counts are rebuilt from scratch; if the device has no button caps, the button arrays
        // stay null and the count stays 0, which UpdateButtons treats as nothing to do.
        this._buttonCount = 0; // reset the buttonCount

        HidButtonCaps[] hidButtonCaps = this.Device.ButtonCaps;
        List<ushort> buttonUsageList = new List<ushort>();
        List<byte> reportIdList = new List<byte>();
        List<ButtonCapWrapper> buttonCapList = new List<ButtonCapWrapper>();

        // BUTTONS

        if (hidButtonCaps != null)
        {
            for (int i = 0; i < hidButtonCaps.Length; i++)
            {
                HidButtonCaps cap = hidButtonCaps[i];
                // Caps whose usage page fails this group check are dropped entirely, neither
                // counted nor wrapped.
                if (!CharacterClassifier.IsInSecondaryGroup(cap.UsagePage)) continue;

                if (cap.IsRange)
                {
                    // Button range
                    ushort usageMin = cap.Range.UsageMin;
                    ushort usageMax = cap.Range.UsageMax;
                    // Example: UsageMin 1 and UsageMax 12 give 12 buttons with usages 1 to 12, all
                    // carrying this cap's report ID; a maximum below the minimum gives no buttons,
                    // though the cap is still wrapped below.
                    int count = usageMax - usageMin + 1;
                    for (int j = 0; j < count; j++)
                    {
                        this._buttonCount++;
                        buttonUsageList.Add((ushort)(usageMin + j));
                        reportIdList.Add(cap.ReportID);
                    }
                }
                else
                {
                    // Single button
                    ushort usage = cap.NotRange.Usage;
                    // Single-usage caps need a second, usage-specific check; a failing one is
                    // skipped before it is counted or wrapped.
                    if (!CharacterClassifier.MatchesSecondary(cap.UsagePage, usage)) continue;
                    this._buttonCount++;
                    buttonUsageList.Add(usage);
                    reportIdList.Add(cap.ReportID);
                }

                // Caps are wrapped in scan order, and UpdateButtons walks this array to query each
                // cap's pressed usages.
                buttonCapList.Add(new ButtonCapWrapper(cap));
            }

            // Create controller element lists
            this._reportIDs = reportIdList.ToArray();
            this._rawButtonValues = new bool[this._buttonCount];
            this._buttonUsages = buttonUsageList.ToArray();
            this._buttonLoopSet = new ButtonLoopSet(ReInput.configVars.updateLoop, this._buttonCount); // create the LoopDataSet
            this._buttonCaps = buttonCapList.ToArray();
        }

        // AXES AND HATS

        HidReportItem[] hidValueCaps = this.Device.ValueCaps;
        if (hidValueCaps != null)
        {
            List<ValueCapWrapper> valueCapList = new List<ValueCapWrapper>();
            List<ScaledAxisItem> axisList = new List<ScaledAxisItem>();
            List<HatSwitchItem> hatList = new List<HatSwitchItem>();
            List<UsageEntry> elementList = new List<UsageEntry>(); // All raw elements list

            for (int i = 0; i < hidValueCaps.Length; i++)
            {
                HidReportItem element = hidValueCaps[i];
                // Caps failing the page check add neither an element nor a wrapper, which keeps
                // _elements and _valueCaps aligned.
                if (!CharacterClassifier.IsInAnyGroup(element.UsagePage)) continue;

                if (element.IsRange)
                {
                    int dataIndexCount = element.RangeData.DataIndexMax - element.RangeData.DataIndexMin + 1;
                    int usageCount = element.RangeData.UsageMax - element.RangeData.UsageMin + 1;
                    // Example: data indices 4 to 6 with usages 0x30 to 0x32 give usages 0x30, 0x31
                    // and 0x32 in turn; a single usage, or a usage span of another length, makes
                    // every index use UsageMin.
                    bool usagePerIndex = usageCount > 1 && usageCount == dataIndexCount;

                    UsageRangeEntry rangeEntry = new UsageRangeEntry(dataIndexCount);
                    elementList.Add(rangeEntry);

                    for (int j = 0; j < dataIndexCount; j++)
                    {
                        ushort usage = usagePerIndex ? (ushort)(element.RangeData.UsageMin + j) : element.RangeData.UsageMin;
                        int reportCount = element.ReportCount;
                        // Each data index gets its own entry with one slot per report count, so
                        // GetItem finds an item by element, data index and report slot.
                        rangeEntry.Entries[j] = new SingleUsageEntry(reportCount);

                        if (reportCount > 1)
                        {
                            for (int k = 0; k < reportCount; k++)
                            {
                                rangeEntry.Entries[j].Items[k] = CreateItem(axisList, hatList, this._mapping, element, usage, true, j, k);
                            }
                        }
                        else
                        {
                            ReportItem item = CreateItem(axisList, hatList, this._mapping, element, usage, true, j, 0);
                            // With a report count of zero the entry has no slots, so the item is
                            // created and added to the axis or hat list but not stored here.
                            if (reportCount > 0) rangeEntry.Entries[j].Items[0] = item;
                        }
                    }
                }
                else
                {
                    ushort usage = element.SingleData.Usage;
                    int reportCount = element.ReportCount;
                    // A non-range cap gets a flat entry whose slots are indexed by report slot
                    // alone.
                    SingleUsageEntry entry = new SingleUsageEntry(reportCount);
                    elementList.Add(entry);

                    if (reportCount > 1)
                    {
                        for (int k = 0; k < reportCount; k++)
                        {
                            entry.Items[k] = CreateItem(axisList, hatList, this._mapping, element, usage, false, 0, k);
                        }
                    }
                    else
                    {
                        ReportItem item = CreateItem(axisList, hatList, this._mapping, element, usage, false, 0, 0);
                        if (reportCount > 0) entry.Items[0] = item;
                    }
                }

                // Added once per accepted cap, right after its element, so both lists stay
                // index-aligned.
                valueCapList.Add(new ValueCapWrapper(element));
            }

            // Create controller element lists
            this._elements = elementList.ToArray();
            this._axesList = axisList.ToArray();
            this._axisCount = this._axesList.Length;
            this._hatList = hatList.ToArray();
            this._hatCount = this._hatList.Length;
            this._hatValues = new int[this._hatList.Length];
            // -1 is every hat's starting value before any report has been read.
            for (int i = 0; i < this._hatValues.Length; i++) this._hatValues[i] = -1; // set initial values
            this._valueCaps = valueCapList.ToArray();
        }

        // Ensures GetItem always has an array to bounds-check, even when the device reports no
        // value caps.
        if (this._elements == null) this._elements = new UsageEntry[0];
    }

    private unsafe void UpdateButtons(IntPtr reportData, int reportLength, IntPtr preparsedData, byte reportId, double updateTimestamp)
    {
        if(this._buttonCount == 0) return;

        ButtonCapWrapper[] caps = this._buttonCaps;
        if(caps == null) return;

        int maxUsages = this._buttonCount;
        // Sized to the button count, so the buffer can hold every usage BuildElements counted.
        ushort* usages = stackalloc ushort[maxUsages];

        // Set the pressed buttons
        for(int i = 0; i < caps.Length; i++)
        {
            HidButtonCaps cap = caps[i].Caps;
            if(cap.ReportID != reportId) continue; // not the same report ID

            bool isRange = cap.IsRange;
            ushort usageMin;
            ushort usageMax;
            if(isRange)
            {
                usageMin = cap.Range.UsageMin;
                usageMax = cap.Range.UsageMax;
            }
            else
            {
                usageMin = cap.NotRange.Usage;
                usageMax = usageMin;
            }

            uint usageCount = (uint)maxUsages;
            // usageCount goes in as the buffer's capacity, and the loop below reads that many
            // usages after the call; any status other than success skips this cap.
            int status = HidCapsSource.GetUsages(0, cap.UsagePage, cap.LinkCollection, (IntPtr)usages, ref usageCount, preparsedData, reportData, (uint)reportLength);
            if(status != HidpStatusSuccess) continue;

            for(int j = 0; j < usageCount; j++)
            {
                ushort usage = usages[j];
                if(isRange)
                {
                    // Only usages inside this cap's range, or equal to its single usage, are
                    // applied; others returned by the call are skipped here.
                    if(usage < usageMin || usage > usageMax) continue;
                }
                else if(usage != cap.NotRange.Usage) continue;

                // Lookup is by usage and report ID together; with duplicates the first matching
                // button wins.
                int buttonIndex = this.FindButtonIndex(usage, reportId);
                if(buttonIndex < 0) continue;

                this._buttonLoopSet.SetValue(buttonIndex, true, updateTimestamp);
                this._rawButtonValues[buttonIndex] = true;
            }
        }

        // Release the buttons of this report that were not pressed
        for(int i = 0; i < this._buttonCount; i++)
        {
            // Example: if buttons 0 and 1 belong to this report and only button 0 was pressed,
            // button 0's mark is reset and its pressed state kept, while button 1 is set to
            // released. Buttons of other reports keep their states.
            if(this._reportIDs[i] != reportId) continue;
            if(this._rawButtonValues[i]) this._rawButtonValues[i] = false;
            else this._buttonLoopSet.SetValue(i, false, updateTimestamp);
        }
    }

    private int FindButtonIndex(ushort usage, byte reportId)
    {
        // Linear scan over the parallel usage and report ID arrays; returns -1 when no button
        // matches.
        for(int i = 0; i < this._buttonUsages.Length; i++)
        {
            if(this._buttonUsages[i] == usage && this._reportIDs[i] == reportId) return i;
        }
        return -1;
    }

    private void UpdateValues(AList<HidCapsSource.HidpData> valueChanges, IntPtr reportData, int reportLength, IntPtr preparsedData, byte reportId, double updateTimestamp)
    {
        if(this._axisCount == 0 && this._hatCount == 0) return;

        ValueCapWrapper[] list = this._valueCaps;
        if(list == null) return;

        // Clear the values of this report
        for(int i = 0; i < this._axisCount; i++)
        {
            // Only items of this report are cleared, so axes and hats fed by other reports keep
            // their last values between reports.
            if (this._axesList[i].ReportId == reportId)
            {
                this._axesList[i].Clear();
            }
        }
        for(int i = 0; i < this._hatCount; i++)
        {
            if (this._hatList[i].ReportId == reportId)
            {
                this._hatList[i].Clear();
            }
        }

        // Go through all value caps to match up with the report
        for(int capIndex = 0; capIndex < list.Length; capIndex++)
        {
            ValueCapWrapper wrapper = list[capIndex];
            HidReportItem cap = wrapper.Caps;
            if(cap.ReportId != reportId) continue; // not the same report ID

            if (cap.IsRange)
            {
                uint count = (uint)cap.RangeData.DataIndexMax - (uint)cap.RangeData.DataIndexMin + 1u;
                ushort usage = cap.RangeData.UsageMin;
                // When the usage span matches the data-index span, each index gets its own usage
                // (UsageMin + i), as in BuildElements. Otherwise every index reuses UsageMin, e.g.
                // UsageMin = UsageMax = 0x30 with 3 data indices gives three reads all on usage 0x30.
                bool rangeIsMin = (uint)cap.RangeData.UsageMax - usage + 1u == count; // one usage per index, else all indices share the minimum usage
                // The loop runs over the data-index span, one read per element built for the range.
                for(int i = 0; i < count; i++)
                {
                    if(rangeIsMin) usage = (ushort)(cap.RangeData.UsageMin + i);
                    // For a range, i is the position within the data-index span; it picks the data
                    // index in TryGetRawValue and the entry of the range in GetItem.
                    this.ReadValue(valueChanges, capIndex, wrapper, reportLength, usage, preparsedData, reportData, i);
                }
            }
            else
            {
                // -1 marks a non-range cap: TryGetRawValue then uses the cap's own data index and
                // GetItem ignores the array position.
                this.ReadValue(valueChanges, capIndex, wrapper, reportLength, cap.SingleData.Usage, preparsedData, reportData, -1);
            }
        }

        // Update cached hat values
        for (int i = 0; i < this._hatCount; i++)
            this._hatValues[i] = this._hatList[i].Value;
    }

    private void ReadValue(AList<HidCapsSource.HidpData> valueChanges, int controllerElementIndex, ValueCapWrapper ctrlElement, int reportLength, ushort usage, IntPtr preparsedData, IntPtr reportData, int arrayIndex)
    {
        HidReportItem cap = ctrlElement.Caps;
        // The report count picks the path: more than one means the values are read as a packed
        // array in one call, otherwise the single value comes from the parsed data list.
        ushort usageCount = cap.ReportCount;

        if(usageCount > 1)
        {
            // Value array
            if(cap.BitSize <= 0) return;

            // Example: a report count of 3 with a bit size of 4 needs 12 bits, so 1 full byte plus
            // 1 extra byte gives a 2-byte buffer.
            int byteCount = usageCount * cap.BitSize / 8;
            int extraByte = usageCount * cap.BitSize % 8 == 0 ? 0 : 1;
            int bufferSize = byteCount + extraByte;
            // Alloc data
            IntPtr buffer = Marshal.AllocHGlobal(bufferSize);

            // The buffer is freed after this call whether or not the read succeeds.
            if (this.GetUsageValueArray(cap, reportLength, preparsedData, reportData, usage, usageCount, bufferSize, buffer))
            {
                this.ProcessValueArray(controllerElementIndex, cap.UsagePage, usage, arrayIndex, usageCount, buffer, bufferSize, cap.BitSize);
            }

            // Free data
            Marshal.FreeHGlobal(buffer);
            return;
        }

        // Single value
        uint value;
        // A value is written only if the parsed data holds this data index; otherwise the item
        // stays as cleared earlier in UpdateValues.
        if(this.TryGetRawValue(valueChanges, cap, arrayIndex, out value))
        {
            // A single value always goes to report slot 0.
            this.SetElementValue(controllerElementIndex, cap.UsagePage, usage, value, arrayIndex, 0);
        }
    }

    private bool TryGetRawValue(AList<HidCapsSource.HidpData> valueChanges, HidReportItem cap, int arrayIndex, out uint value)
    {
        // Reads the list's count and backing items directly; only the first count items hold data
        // from the current report.
        int count = valueChanges._count;

        int dataIndex;
        if(arrayIndex >= 0)
        {
            // Example: DataIndexMin 10, DataIndexMax 12 and arrayIndex 1 give 11, while an
            // arrayIndex of 5 is clamped to 12.
            dataIndex = UnityEngine.Mathf.Min(cap.RangeData.DataIndexMin + arrayIndex, cap.RangeData.DataIndexMax);
        }
        else
        {
            dataIndex = cap.SingleData.DataIndex;
        }

        for(int i = 0; i < count; i++)
        {
            // The first item with a matching data index is used.
            if(valueChanges._items[i].DataIndex == dataIndex)
            {
                value = valueChanges[i].RawValue;
                return true;
            }
        }

        value = 0;
        return false;
    }

    private bool GetUsageValueArray(HidReportItem cap, int reportLength, IntPtr preparsedData, IntPtr reportData, ushort usage, int usageCount, int bufferSize, IntPtr buffer)
    {
        int status = HidCapsSource.GetUsageValueArray(0, cap.UsagePage, cap.LinkCollection, usage, buffer, (ushort)bufferSize, preparsedData, reportData, (uint)reportLength);
        if(status == HidpStatusSuccess)
        {
            return true;
        }
        return false;
    }

    private static unsafe bool ParseData(IntPtr reportData, int reportLength, IntPtr preparsedData, AList<HidCapsSource.HidpData> valueChanges, NativeBuffer packetBuffer)
    {
        valueChanges.Clear(); // clear existing data
        int maxWrites = HidCapsSource.MaxDataListLength(0, preparsedData); // Get the max # of data items
        // Example: if the parser can return up to 20 items, the buffer needs 160 bytes.
        int packetBufferSize = maxWrites * 8; // size of byte array
        // The buffer only grows, so after the largest report it is reused without reallocating.
        if(packetBuffer.Length < packetBufferSize) packetBuffer.Resize(packetBufferSize, false);
        IntPtr arrayPtr = packetBuffer.Pointer;
        // numWrites goes in as the capacity; after the call the loop copies that many items.
        uint numWrites = (uint)maxWrites;
        int retVal = HidCapsSource.GetData(0, arrayPtr, ref numWrites, preparsedData, reportData, (uint)reportLength);
        if (retVal == HidpStatusSuccess && numWrites > 0u)
        {
            HidCapsSource.HidpData* raw = (HidCapsSource.HidpData*)arrayPtr;
            for(int i = 0; i < numWrites; i++)
            {
                valueChanges.Add(raw[i]); // add the data to the value changes
            }
        }

        // The list is filled only when items came back, so a success with zero items still returns
        // true with an empty list.
        if (retVal == HidpStatusSuccess) return true;
        return false;
    }

    private void SetElementValue(int controllerElementIndex, ushort usagePage, ushort usage, uint value, int arrayIndex, int reportIndex)
    {
        // The axis check comes first, so a usage matching both tests is treated as an axis; usages
        // matching neither are ignored.
        if(CharacterClassifier.MatchesAny(usagePage, usage))
        {
            this.SetAxisValue(controllerElementIndex, usagePage, usage, arrayIndex, reportIndex, value);
            return;
        }

        if(CharacterClassifier.IsSpecialPair(usagePage, usage))
        {
            this.SetHatValue(controllerElementIndex, usagePage, usage, arrayIndex, reportIndex, value);
        }
    }

    private unsafe void ProcessValueArray(int controllerElementIndex, ushort usagePage, ushort usage, int arrayIndex, ushort reportCount, IntPtr buffer, int bufferSize, ushort bitSize)
    {
        if(reportCount <= 1) return;
        if(bufferSize <= 0 || bitSize == 0) return;

        // Example: a bit size of 12 gives 1 full byte and 4 remaining bits, so 2 bytes per value;
        // value 1 then starts at bit 12 of the buffer.
        int remainderBits = bitSize % 8;
        int bytesPerValue = bitSize / 8;
        if(remainderBits != 0) bytesPerValue++;

        // At most four bytes fit in the uint, so any bits of a wider value beyond its first 32 are
        // dropped.
        int copyCount = Math.Min(4, bytesPerValue);
        byte* source = (byte*)buffer;
        byte* valueBytes = stackalloc byte[bytesPerValue];

        for(int i = 0; i < reportCount; i++)
        {
            for(int j = 0; j < bytesPerValue; j++) valueBytes[j] = 0;

            // Extract the bits of this value
            int bitOffset = i * bitSize;
            for(int bit = 0; bit < bitSize; bit++)
            {
                int sourceBit = bitOffset + bit;
                // Bits are read lowest first within each byte, so a value starting mid-byte is
                // shifted down to bit 0 of its own bytes.
                if((source[sourceBit / 8] & 1 << (sourceBit % 8)) != 0) valueBytes[bit / 8] = (byte)(valueBytes[bit / 8] | (byte)(1 << (bit % 8)));
            }

            uint value = 0u;
            // Bytes are copied into the uint's memory in order, so on a little-endian machine the
            // first byte becomes the value's lowest byte.
            for(int j = 0; j < copyCount; j++) ((byte*)&value)[j] = valueBytes[j];

            if(CharacterClassifier.MatchesAny(usagePage, usage))
            {
                this.SetAxisValue(controllerElementIndex, usagePage, usage, arrayIndex, i, value);
            }
            else if(CharacterClassifier.IsSpecialPair(usagePage, usage))
            {
                this.SetHatValue(controllerElementIndex, usagePage, usage, arrayIndex, i, value);
            }
        }
    }

    private void SetAxisValue(int controllerElementIndex, ushort usagePage, ushort usage, int arrayIndex, int reportIndex, uint value)
    {
        // A failed lookup, or an item of the other kind, yields null and the value is dropped.
        ScaledAxisItem axis = this.GetItem(this._elements, controllerElementIndex, arrayIndex, reportIndex) as ScaledAxisItem;
        if(axis == null) return;
        axis.rawValue = value;
    }

    private void SetHatValue(int controllerElementIndex, ushort usagePage, ushort usage, int arrayIndex, int reportIndex, uint value)
    {
        HatSwitchItem hat = this.GetItem(this._elements, controllerElementIndex, arrayIndex, reportIndex) as HatSwitchItem;
        if(hat == null) return;
        hat.rawValue = value;
    }

    private void OnInputReport(IntPtr reportData, int reportLength, int reportCount, double timestamp)
    {
        // The callback passes a per-report length and a count; the total size passed on is their
        // product, e.g. 2 reports of 8 bytes give 16.
        this.UpdateValue(reportData, reportLength * reportCount, reportCount, reportLength, timestamp);
    }

    /// <summary>
    /// Disposes of the Joystick
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
        // The guard makes repeated Dispose calls do nothing.
        if(this._disposed) return; // disposed already
        if(disposing)
        {
            // free managed resources
            if(this._reportReader != null) this._reportReader.Dispose();
            if(this._packetBuffer != null) this._packetBuffer.Dispose();
        }

        // Once set, UpdateValue returns at once on any later call.
        this._disposed = true;
        base.Dispose(disposing);
    }



    /// <summary>
    /// Creates a temporary joystick object.
    /// </summary>
    /// <param name="joystickId">The Joystick ID.</param>
    /// <param name="sourceType">The type of source for the joystick.</param>
    /// <param name="hidDevice">The device capabilities.</param>
    /// <returns></returns>
    public static HidJoystick Create(int joystickId, Level sourceType, DeviceCapabilities2 hidDevice)
    {
        // Goes through the private constructor, so the returned joystick has no open device and no
        // reader thread.
        return new HidJoystick(joystickId, sourceType, hidDevice);
    }

    private static ReportItem CreateItem(List<ScaledAxisItem> axesTypeList, List<HatSwitchItem> hatTypesList, AxisBindingSet mapping, HidReportItem element, ushort usage, bool isCombined, int uniqueReportIndex, int reportIndex)
    {
        // Example: a range with DataIndexMin 8 and uniqueReportIndex 2 gives data index 10; a
        // non-range cap uses its own data index.
        int dataIndex = isCombined ? element.RangeData.DataIndexMin + uniqueReportIndex : element.SingleData.DataIndex;

        // Axis
        if (CharacterClassifier.MatchesAny(element.UsagePage, usage))
        {
            ScaledAxisItem axis = new ScaledAxisItem(element.ReportId, element.UsagePage, usage, dataIndex, element.BitSize, element.LogicalMin, element.LogicalMax, element.PhysicalMin, element.PhysicalMax, element.Units, element.UnitsExp, reportIndex, CharacterClassifier.MatchesSecondary(element.UsagePage, usage));

            axesTypeList.Add(axis);
            // Only axes are registered in the mapping; hats go only into the hat list.
            mapping.AddAxis(axis);
            return axis;
        }

        // Hat
        if(CharacterClassifier.IsSpecialPair(element.UsagePage, usage)) {
            HatSwitchItem hat = new HatSwitchItem(element.ReportId, element.UsagePage, usage, dataIndex, element.BitSize, element.LogicalMin, element.LogicalMax, element.PhysicalMin, element.PhysicalMax, element.Units, element.UnitsExp, reportIndex);

            hatTypesList.Add(hat);
            return hat;
        }

        // Returning null leaves the slot empty; GetItem then returns null for it and the value
        // setters ignore that slot.
        return null;
    }

    private ReportItem GetItem(UsageEntry[] elementList, int elementIndex, int arrayIndex, int uniqueReportIndex)
    {
        // Casting to uint turns a negative index into a very large one, so one comparison rejects
        // both negative and too-large indexes.
        if((uint)elementIndex >= (uint)elementList.Length) return null;
        UsageEntry ctrlElement = elementList[elementIndex];
        if(ctrlElement == null) return null;

        SingleUsageEntry arrayCtrlElement;
        if(ctrlElement.IsRange)
        {
            SingleUsageEntry[] entries = ((UsageRangeEntry)ctrlElement).Entries;
            if((uint)arrayIndex >= (uint)entries.Length) return null;

            arrayCtrlElement = entries[arrayIndex];
        }
        else
        {
            // A non-range entry ignores arrayIndex, which is why -1 works for it.
            arrayCtrlElement = (SingleUsageEntry)ctrlElement;
        }

        if((uint)uniqueReportIndex >= (uint)arrayCtrlElement.Items.Length) return null;
        return arrayCtrlElement.Items[uniqueReportIndex];
    }

    /// <summary>
    /// Holds one button capability as scanned in BuildElements; UpdateButtons reads its report ID,
    /// page, link collection and usage bounds.
    /// </summary>
    private class ButtonCapWrapper
    {
        public readonly HidButtonCaps Caps;

        public ButtonCapWrapper(HidButtonCaps cap)
        {
            this.Caps = cap;
        }
    }

    /// <summary>
    /// Holds one accepted value capability; its position in _valueCaps matches its element's
    /// position in _elements.
    /// </summary>
    private class ValueCapWrapper
    {
        public readonly HidReportItem Caps;

        public ValueCapWrapper(HidReportItem cap)
        {
            this.Caps = cap;
        }
    }


    /// <summary>
    /// Base of the element tree stored in _elements; IsRange tells GetItem whether to cast to
    /// UsageRangeEntry or SingleUsageEntry.
    /// </summary>
    private abstract class UsageEntry
    {
        public readonly bool IsRange;

        protected UsageEntry(bool isRange)
        {
            this.IsRange = isRange;
        }
    }

    private class SingleUsageEntry : UsageEntry
    {
        public readonly ReportItem[] Items;

        public SingleUsageEntry(int count) : base(false)
        {
            // Negative counts become zero, giving an entry with no slots.
            if(count < 0) count = 0;
            this.Items = new ReportItem[count];
        }
    }

    private class UsageRangeEntry : UsageEntry
    {
        public readonly SingleUsageEntry[] Entries;

        public UsageRangeEntry(int count) : base(true)
        {
            if(count < 0) count = 0;
            // Each slot is filled by BuildElements, one per data index of the range.
            this.Entries = new SingleUsageEntry[count];
        }
    }
}
