/*
 * Turns raw HID input reports into button, axis and hat state for one device. The constructors
 * call BuildElements, which reads the device's button and value capabilities into lookup tables:
 * button usages with the report ID of each, and a table that maps each value capability, data
 * index and value slot to an axis or hat object. Every report reaches UploadEffect, either by a
 * direct call or through the HidReportReader callback for ManualHID sources. UploadEffect parses
 * the report with the Windows HID parser: ReadData gathers indexed data items, ProcessButtons sets
 * and releases buttons, and ProcessValues routes values into the axes and hats. The valueEntries
 * and valueElements arrays are built in step, so the same index refers to the same capability in
 * both.
 */
using System.Runtime.InteropServices;

internal class HidInputDevice : RawInputControllerBase, HidJoystick, IHidDeviceInfo, System.IDisposable
{
   /// <summary>
   /// Wraps one button capability, so that ProcessButtons can fetch its report ID, usage page, link
   /// collection and usage range for each report.
   /// </summary>
   private class ElementEntry
   {
      public readonly HidReportItem element;

      public ElementEntry(HidReportItem item)
      {
         element = item;
      }
   }

   /// <summary>
   /// Wraps one value capability, so that ProcessValues and ProcessValueEntry can read its report
   /// ID, usage range, data indices, report count and bit size.
   /// </summary>
   private class ValueEntry
   {
      public readonly HidOutputReportInfo valueInfo;

      public ValueEntry(HidOutputReportInfo info)
      {
         valueInfo = info;
      }
   }

   /// <summary>
   /// Holds one slot per value the capability reports (its ReportCount). A slot stays null when
   /// CreateElement returned null, which happens when the usage is neither an axis nor a hat.
   /// </summary>
   private class ScalarElement : HidInputDevice.ElementBase
   {
      public readonly RawInputReport[] values;

      /// <summary>
      /// A negative count is clamped to zero, so the array is at worst empty and is never null.
      /// </summary>
      public ScalarElement(int count)
      : base(false)
      {
         if (count < 0)
         {
            count = 0;
         }

         values = new RawInputReport[count];
      }
   }

   /// <summary>
   /// Holds one ScalarElement per data index of a range capability, indexed by the position
   /// relative to DataIndexMin.
   /// </summary>
   private class ArrayElement : HidInputDevice.ElementBase
   {
      public readonly HidInputDevice.ScalarElement[] elements;

      public ArrayElement(int count)
      : base(true)
      {
         if (count < 0)
         {
            count = 0;
         }

         elements = new HidInputDevice.ScalarElement[count];
      }
   }

   /// <summary>
   /// FindElement reads isArray to decide whether a table entry is an ArrayElement or a
   /// ScalarElement before it casts.
   /// </summary>
   private abstract class ElementBase
   {
      public readonly bool isArray;

      protected ElementBase(bool array)
      {
         isArray = array;
      }
   }
   private int deviceId;
   private HidSource source;
   /// <summary>
   /// Runs parallel to buttonUsages: entry i holds the report ID that carries button i, so a report
   /// only releases the buttons that it owns.
   /// </summary>
   private byte[] buttonReportIds;
   /// <summary>
   /// Scratch flags that ProcessButtons uses during one report to mark the buttons it pressed. The
   /// release pass clears them again, so they are all false between reports.
   /// </summary>
   private bool[] buttonsSetThisReport;
   private AxisRangeMapper[] axes;
   private PovHatAxis[] hats;
   /// <summary>
   /// Receives each hat's HatAngle after every processed report. It starts at -1 for every hat.
   /// </summary>
   private int[] hatValues;
   private int buttonCount;
   private int axisCount;
   private int hatCount;
   private Rewired.ButtonLoopSet buttonValues;
   private HidInputDevice.ElementEntry[] buttonEntries;
   private HidInputDevice.ValueEntry[] valueEntries;
   /// <summary>
   /// Indexed like valueEntries. Each entry is an ArrayElement for a range capability or a
   /// ScalarElement for a single-usage capability.
   /// </summary>
   private HidInputDevice.ElementBase[] valueElements;
   private ushort[] buttonUsages;
   private RawButtonCollector buttonCollector;
   private readonly HidReportReader reportReader;
   private readonly Rewired.Utils.Classes.Data.AList<NativeMethods2.HidData> dataList;
   private Rewired.Utils.Classes.Data.NativeBuffer dataBuffer;
   private bool disposed;

   public int DeviceId()
   {
      return deviceId;
   }

   public HidSource SourceMode()
   {
      return source;
   }

   public bool[] ButtonValues()
   {
      return buttonValues.Current.effectiveValue;
   }

   public int[] AxisValueCache()
   {
      return hatValues;
   }

   public int ButtonCount()
   {
      return buttonCount;
   }

   public int BooleanElementCount()
   {
      return axisCount;
   }

   public int AxisElementCount()
   {
      return hatCount;
   }

   public bool HasElements()
   {
      return buttonCount > 0 || axisCount > 0 || hatCount > 0;
   }

   public bool SupportsVibration()
   {
      return false;
   }

   public int VibrationMotorCount()
   {
      return 0;
   }

   public Rewired.InputSource InputSourceType()
   {
      return (Rewired.InputSource)5;
   }

   public RawInputHandler ReportProcessor()
   {
      return buttonCollector;
   }

   /// <summary>
   /// Builds the element tables first, then opens the device. If opening fails, an error is logged
   /// but construction still finishes. Only ManualHID sources get a HidReportReader, which is given
   /// OnReportReceived as its callback.
   /// </summary>
   public HidInputDevice(int deviceId, HidSource source, nint handle, IHidDevice device)
   : base(device, handle)
   {
      dataList = new Rewired.Utils.Classes.Data.AList<NativeMethods2.HidData>();
      dataBuffer = new Rewired.Utils.Classes.Data.NativeBuffer(0);
      this.deviceId = deviceId;
      this.source = source;
      buttonCollector = new RawButtonCollector();
      BuildElements();
      buttonCollector.Finish();
      if (!OpenDevice(Device))
      {
         Rewired.Logger.LogError("Failed to open HID device for reading. This device (" + DeviceName + ") may not function.");
      }

      if (this.source == HidSource.ManualHID)
      {
         reportReader = new HidReportReader(Device.DevicePath, Device.Capabilities.InputReportByteLength, DeviceName, new HidReportReader.ReportCallback(OnReportReceived));
      }
   }

   /// <summary>
   /// Used by Create. It has no native handle, and it neither opens the device nor creates a report
   /// reader, so UploadEffect opens the device on demand.
   /// </summary>
   private HidInputDevice(int deviceId, HidSource source, HidDevice device)
   : base(device, System.IntPtr.Zero)
   {
      dataList = new Rewired.Utils.Classes.Data.AList<NativeMethods2.HidData>();
      dataBuffer = new Rewired.Utils.Classes.Data.NativeBuffer(0);
      this.deviceId = deviceId;
      this.source = source;
      buttonCollector = new RawButtonCollector();
      BuildElements();
      buttonCollector.Finish();
   }

   /// <summary>
   /// Parses a buffer of one or more input reports and updates button, axis and hat state from
   /// them, using the device's preparsed data. It returns without doing anything after disposal or
   /// when totalLength is zero or negative.
   /// </summary>
   public void UploadEffect(nint report, int totalLength, int reportCount, int reportLength, double timestamp)
   {
      if (disposed)
      {
         return;
      }
      if (totalLength <= 0)
      {
         return;
      }

      // When the device was not open on entry, closeAfter makes the finally block close it again,
      // so the call leaves the open state as it found it.
      bool closeAfter = false;
      nint preparsedData = System.IntPtr.Zero;
      try
      {
         // Only non-ManualHID sources try to open the device here; if that open fails, the method
         // returns before any parsing.
         bool canOpen = source != HidSource.ManualHID;
         if (!Device.IsOpen)
         {
            if (canOpen && !OpenDevice(Device))
            {
               return;
            }
            closeAfter = true;
         }
         // The preparsed data is fetched on every call and freed in finally, so no parser state is
         // kept between calls.
         if (NativeMethods2.HidD_GetPreparsedData(Device.Handle, ref preparsedData))
         {
            // The buffer holds reportCount reports of reportLength bytes each; each is parsed in turn.
            for (int r = 0; r < System.Math.Max(1, reportCount); r++)
            {
               nint buffer = report + r * reportLength;
               // The first byte of each report is taken as its report ID; with a zero reportLength
               // the ID is 0. Both the button pass and the value pass filter on this ID.
               byte reportId = reportLength > 0 ? System.Runtime.InteropServices.Marshal.ReadByte(buffer, 0) : (byte)0;
               // ReadData must run before ProcessValues, because ProcessValueEntry looks up single
               // values in the dataList that it fills.
               ReadData(buffer, reportLength, preparsedData, dataList, dataBuffer);
               ProcessButtons(buffer, reportLength, preparsedData, reportId, timestamp);
               ProcessValues(dataList, buffer, reportLength, preparsedData, reportId, timestamp);
            }
         }
      }
      catch
      {
      }
      finally
      {
         // Any exception thrown while parsing was swallowed above, so the values from that report
         // are simply not applied. Each cleanup step below has its own try, so a failure while
         // freeing cannot stop the close.
         try
         {
            if (preparsedData != System.IntPtr.Zero)
            {
               NativeMethods2.HidD_FreePreparsedData(preparsedData);
            }
         }
         catch
         {
         }
         try
         {
            if (closeAfter)
            {
               Device.Close();
            }
         }
         catch
         {
         }
      }
   }

   /// <summary>
   /// Moves the button state to the current update loop before anything else. For ManualHID sources
   /// it then polls the reader, which was given OnReportReceived as its callback.
   /// </summary>
   public override void Process(Rewired.UpdateLoopType loopType)
   {
      base.Process(loopType);
      buttonValues.SetUpdateLoop(loopType);
      if (source == HidSource.ManualHID && reportReader != null)
      {
         reportReader.Update();
      }
   }

   /// <summary>
   /// Only resets the was-true-this-frame flags of the current button set; nothing is opened or
   /// claimed here.
   /// </summary>
   public override void Acquire()
   {
      buttonValues.Current.ClearWasTrueThisFrame();
   }

   public override void Unacquire()
   {
   }

   public override void Flush()
   {
   }

   /// <summary>
   /// Reports the device's connection state.
   /// </summary>
   public override bool IsAcquired()
   {
      return Device.IsConnected;
   }

   public void SetGain(int value)
   {
      deviceId = value;
   }

   /// <summary>
   /// Builds all lookup tables from the capabilities of the device. Buttons produce parallel arrays
   /// indexed by button number. Value capabilities produce axis and hat lists plus the
   /// valueElements table that FindElement searches. The usage tests in DeviceRules decide which
   /// capabilities count at all.
   /// </summary>
   private void BuildElements()
   {
      buttonCount = 0;
      HidReportItem[] buttonCaps = Device.ButtonCaps;
      System.Collections.Generic.List<ushort> usages = new();
      System.Collections.Generic.List<byte> reportIds = new();
      System.Collections.Generic.List<ElementEntry> entries = new();
      if (buttonCaps != null)
      {
         for (int i = 0; i < buttonCaps.Length; i++)
         {
            if (DeviceRules.IsButtonUsagePage(buttonCaps[i].UsagePage))
            {
               ElementEntry entry;
               // A range capability adds one button per usage. For example, UsageMin 1 and
               // UsageMax 12 add twelve buttons, all with this capability's report ID, but only
               // one ElementEntry.
               if (buttonCaps[i].IsRange)
               {
                  ushort usageMin = buttonCaps[i].Range.UsageMin;
                  int usageCount = buttonCaps[i].Range.UsageMax - usageMin + 1;
                  for (int j = 0; j < usageCount; j++)
                  {
                     buttonCount++;
                     usages.Add((ushort)(usageMin + j));
                     reportIds.Add(buttonCaps[i].ReportId);
                  }
               }
               else if (DeviceRules.IsSupportedUsage(buttonCaps[i].UsagePage, buttonCaps[i].NotRange.Usage))
               {
                  // A single-usage capability only counts when DeviceRules accepts the usage.
                  // Otherwise it is skipped without an entry.
                  buttonCount++;
                  usages.Add(buttonCaps[i].NotRange.Usage);
                  reportIds.Add(buttonCaps[i].ReportId);
               }
               else
               {
                  continue;
               }

               entry = new ElementEntry(buttonCaps[i]);
               entries.Add(entry);
            }
         }

         // buttonReportIds, buttonUsages and buttonsSetThisReport all have buttonCount entries,
         // and position i in each refers to the same button.
         buttonReportIds = reportIds.ToArray();
         buttonsSetThisReport = new bool[buttonCount];
         buttonUsages = usages.ToArray();
         // The button state is sized to buttonCount and starts on the configured update loop.
         buttonValues = new Rewired.ButtonLoopSet(Rewired.ReInput.configVars.updateLoop, buttonCount);
         buttonEntries = entries.ToArray();
      }

      HidOutputReportInfo[] valueCaps = Device.ValueCaps;
      if (valueCaps != null)
      {
         System.Collections.Generic.List<ValueEntry> valueEntryList = new();
         System.Collections.Generic.List<AxisRangeMapper> axisList = new();
         System.Collections.Generic.List<PovHatAxis> hatList = new();
         System.Collections.Generic.List<ElementBase> elementList = new();
         elementList = new();
         for (int i = 0; i < valueCaps.Length; i++)
         {
            // Capabilities outside the value usage pages get no element and no entry, so
            // valueElements and valueEntries stay aligned index for index.
            if (DeviceRules.IsValueUsagePage(valueCaps[i].UsagePage))
            {
               ValueEntry valueEntry;
               if (valueCaps[i].IsRange)
               {
                  // The data index span sets the number of array slots. For example, DataIndexMin
                  // 3 and DataIndexMax 5 give three slots.
                  int dataIndexCount = valueCaps[i].Range.DataIndexMax - valueCaps[i].Range.DataIndexMin + 1;
                  int usageCount = valueCaps[i].Range.UsageMax - valueCaps[i].Range.UsageMin + 1;
                  // Usages are spread one per data index only when the usage span has more than
                  // one usage and equals the data index span. For example, usages 10 to 12 over
                  // data indices 3 to 5 give slot 0 usage 10 and slot 2 usage 12. Otherwise every
                  // slot uses UsageMin.
                  bool hasUsagePerIndex = usageCount > 1 && usageCount == dataIndexCount;
                  ArrayElement arrayElement = new(dataIndexCount);
                  elementList.Add(arrayElement);
                  for (int j = 0; j < dataIndexCount; j++)
                  {
                     ushort usage = hasUsagePerIndex ? (ushort)(valueCaps[i].Range.UsageMin + j) : valueCaps[i].Range.UsageMin;
                     int reportCount = valueCaps[i].ReportCount;
                     // Each slot gets one value per ReportCount, and each value is created with
                     // its slot number j and value number k, so FindElement can reach it again
                     // later.
                     arrayElement.elements[j] = new(reportCount);
                     if (reportCount > 1)
                     {
                        for (int k = 0; k < reportCount; k++)
                        {
                           RawInputReport report = CreateElement(axisList, hatList, buttonCollector, valueCaps[i], usage, true, j, k);
                           arrayElement.elements[j].values[k] = report;
                        }
                     }
                     else
                     {
                        // The element is created even when ReportCount is zero. It is only stored
                        // in the table when there is a slot for it.
                        RawInputReport report = CreateElement(axisList, hatList, buttonCollector, valueCaps[i], usage, true, j, 0);
                        if (reportCount > 0)
                        {
                           arrayElement.elements[j].values[0] = report;
                        }
                     }
                  }
               }
               else
               {
                  ushort usage = valueCaps[i].NotRange.Usage;
                  int reportCount = valueCaps[i].ReportCount;
                  ScalarElement scalar = new(reportCount);
                  elementList.Add(scalar);
                  if (reportCount > 1)
                  {
                     for (int k = 0; k < reportCount; k++)
                     {
                        RawInputReport report = CreateElement(axisList, hatList, buttonCollector, valueCaps[i], usage, false, 0, k);
                        scalar.values[k] = report;
                     }
                  }
                  else
                  {
                     RawInputReport report = CreateElement(axisList, hatList, buttonCollector, valueCaps[i], usage, false, 0, 0);
                     if (reportCount > 0)
                     {
                        scalar.values[0] = report;
                     }
                  }
               }

               // One ValueEntry is added for every capability that received an element above,
               // which keeps the two lists at equal length.
               valueEntry = new ValueEntry(valueCaps[i]);
               valueEntryList.Add(valueEntry);
            }
         }

         valueElements = elementList.ToArray();
         axes = axisList.ToArray();
         axisCount = axes.Length;
         hats = hatList.ToArray();
         hatCount = hats.Length;
         // Hats start at -1 until a report is processed. After that, ProcessValues copies HatAngle
         // in.
         hatValues = new int[hats.Length];
         for (int i = 0; i < hatValues.Length; i++)
         {
            hatValues[i] = -1;
         }

         valueEntries = valueEntryList.ToArray();
      }

      // Ensures FindElement always has a table, even when the device reports no value
      // capabilities.
      if (valueElements == null)
      {
         valueElements = new ElementBase[0];
      }
   }

   /// <summary>
   /// Asks the HID parser for the pressed usages of each button capability that matches this report
   /// ID, then sets those buttons to true. Every other button that belongs to the same report ID is
   /// set to false. Buttons of other report IDs keep their state, since this report says nothing
   /// about them.
   /// </summary>
   private unsafe void ProcessButtons(nint report, int reportLength, nint preparsedData, byte reportId, double timestamp)
   {
      if (buttonCount == 0)
      {
         return;
      }
      ElementEntry[] entries = buttonEntries;
      if (entries == null)
      {
         return;
      }
      int maxCount = buttonCount;
      // The stack buffer is sized to the total button count, which is also passed as the capacity
      // in count.
      ushort* usageList = stackalloc ushort[maxCount];
      for (int i = 0; i < entries.Length; i++)
      {
         HidReportItem item = entries[i].element;
         if (item.ReportId == reportId)
         {
            ushort usageMin;
            ushort usageMax;
            bool isRange = item.IsRange;
            if (isRange)
            {
               usageMin = item.Range.UsageMin;
               usageMax = item.Range.UsageMax;
            }
            else
            {
               usageMin = item.NotRange.Usage;
               usageMax = usageMin;
            }

            // count goes in as the buffer capacity and comes back as the number of usages the
            // parser wrote.
            uint count = (uint)maxCount;
            // The parser returns every pressed usage on the capability's usage page and link
            // collection, so the loop below filters them down to this capability's range or single
            // usage.
            if (NativeMethods2.HidP_GetUsages(0, item.UsagePage, item.LinkCollection, (System.IntPtr)(void*)usageList, ref count, preparsedData, report, (uint)reportLength) == 1114112)
            {
               for (int j = 0; j < (long)(ulong)count; j++)
               {
                  ushort usage = usageList[j];
                  if (isRange)
                  {
                     if (usage < usageMin)
                     {
                        continue;
                     }
                     if (usage > usageMax)
                     {
                        continue;
                     }
                  }
                  else
                  {
                     if (usage != item.NotRange.Usage)
                     {
                        continue;
                     }
                  }

                  // Maps a usage to a button number by its first position in buttonUsages. If two
                  // capabilities list the same usage, both map to the first button.
                  int index = Rewired.Utils.ArrayTools.IndexOf(buttonUsages, usage);
                  if (index >= 0)
                  {
                     buttonValues.SetValue(index, true, timestamp);
                     buttonsSetThisReport[index] = true;
                  }
               }
            }
         }
      }

      // Release pass. For example, if buttons 0 and 1 belong to report ID 2 and only button 0 was
      // pressed, button 1 is set false and button 0's flag is cleared for the next report.
      for (int i = 0; i < buttonCount; i++)
      {
         if (buttonReportIds[i] == reportId)
         {
            if (!buttonsSetThisReport[i])
            {
               buttonValues.SetValue(i, false, timestamp);
            }
            else
            {
               buttonsSetThisReport[i] = false;
            }
         }
      }
   }

   /// <summary>
   /// Runs Process on every axis and hat whose report ID matches this report, before the new raw
   /// values are written. It then stores the values of each matching capability, and finally copies
   /// each hat's HatAngle into hatValues.
   /// </summary>
   private void ProcessValues(Rewired.Utils.Classes.Data.AList<NativeMethods2.HidData> list, nint report, int reportLength, nint preparsedData, byte reportId, double timestamp)
   {
      if (axisCount == 0 && hatCount == 0)
      {
         return;
      }
      ValueEntry[] entries = valueEntries;
      if (entries == null)
      {
         return;
      }
      for (int i = 0; i < axisCount; i++)
      {
         if (axes[i].ReportId == reportId)
         {
            axes[i].Process();
         }
      }

      for (int i = 0; i < hatCount; i++)
      {
         if (hats[i].ReportId == reportId)
         {
            hats[i].Process();
         }
      }

      // The index i is passed on as entryIndex. This works because valueEntries and valueElements
      // line up index for index.
      for (int i = 0; i < entries.Length; i++)
      {
         ValueEntry entry = entries[i];
         HidOutputReportInfo info = entry.valueInfo;
         if (info.ReportId == reportId)
         {
            if (info.IsRange)
            {
               // For example, DataIndexMin 3 and DataIndexMax 5 give three slots, j from 0 to 2.
               uint dataIndexCount = (uint)info.Range.DataIndexMax - (uint)info.Range.DataIndexMin + 1u;
               ushort usage = info.Range.UsageMin;
               // This follows the same rule BuildElements used, so slot j reads the same usage it
               // was built with: UsageMin + j when the spans match, otherwise UsageMin for every
               // slot.
               bool hasUsageRange = info.Range.UsageMax > usage && (uint)info.Range.UsageMax - usage + 1u == dataIndexCount;
               for (int j = 0; j < (long)(ulong)dataIndexCount; j++)
               {
                  if (hasUsageRange)
                  {
                     usage = (ushort)(info.Range.UsageMin + j);
                  }
                  ProcessValueEntry(list, i, entry, reportLength, usage, preparsedData, report, j);
               }
            }
            else
            {
               // An arrayIndex of -1 marks a single-usage capability. TryGetDataValue then uses
               // NotRange.DataIndex instead of a range offset.
               ProcessValueEntry(list, i, entry, reportLength, info.NotRange.Usage, preparsedData, report, -1);
            }
         }
      }

      for (int i = 0; i < hatCount; i++)
      {
         hatValues[i] = hats[i].HatAngle;
      }
   }

   /// <summary>
   /// A capability with several values per usage is read as a packed array straight from the
   /// report. A capability with a single value is taken from the data list that ReadData filled for
   /// this report.
   /// </summary>
   private void ProcessValueEntry(Rewired.Utils.Classes.Data.AList<NativeMethods2.HidData> list, int entryIndex, ValueEntry entry, int reportLength, ushort usage, nint preparsedData, nint report, int arrayIndex)
   {
      HidOutputReportInfo info = entry.valueInfo;
      ushort reportCount = info.ReportCount;
      if (reportCount > 1)
      {
         if (info.BitSize <= 0)
         {
            return;
         }

         // Rounds the packed bit count up to whole bytes. For example, ReportCount 3 with BitSize
         // 10 gives 30 bits, which is 3 bytes plus 1, so 4 bytes.
         int byteCount = (reportCount * info.BitSize / 8) + ((reportCount * info.BitSize % 8) != 0 ? 1 : 0);
         nint buffer = Marshal.AllocHGlobal(byteCount);
         // The unmanaged buffer is allocated per call and freed right after the values are
         // applied.
         if (TryGetUsageValueArray(info, reportLength, preparsedData, report, usage, reportCount, byteCount, buffer))
         {
            ApplyValueArray(entryIndex, info.UsagePage, usage, arrayIndex, reportCount, buffer, byteCount, info.BitSize);
         }
         Marshal.FreeHGlobal(buffer);
      }
      else if (TryGetDataValue(list, info, arrayIndex, out uint value))
      {
         ApplyValue(entryIndex, info.UsagePage, usage, value, arrayIndex, 0);
      }
   }

   /// <summary>
   /// Finds the data item for one slot by its data index. For a range, the index is DataIndexMin +
   /// arrayIndex, capped at DataIndexMax; otherwise it is NotRange.DataIndex. The first match in
   /// the list wins. It returns false when this report carried no item for that index.
   /// </summary>
   private bool TryGetDataValue(Rewired.Utils.Classes.Data.AList<NativeMethods2.HidData> list, HidOutputReportInfo info, int arrayIndex, out uint value)
   {
      int count = list._count;
      int dataIndex;
      if (arrayIndex >= 0)
      {
         dataIndex = UnityEngine.Mathf.Min(info.Range.DataIndexMin + arrayIndex, (int)info.Range.DataIndexMax);
      }
      else
      {
         dataIndex = info.NotRange.DataIndex;
      }

      // The list holds only the items that HidP_GetData returned for the current report.
      for (int i = 0; i < count; i++)
      {
         if (list._items[i].DataIndex == dataIndex)
         {
            value = list[i].RawValue;
            return true;
         }
      }

      value = 0u;
      return false;
   }

   /// <summary>
   /// Copies the bit-packed values of one usage from the report into buffer. It returns true only
   /// when the parser returns 1114112, the status the code treats as success.
   /// </summary>
   private bool TryGetUsageValueArray(HidOutputReportInfo info, int reportLength, nint preparsedData, nint report, ushort usage, int reportCount, int byteCount, nint buffer)
   {
      if (NativeMethods2.HidP_GetUsageValueArray(0, info.UsagePage, info.LinkCollection, usage, buffer, (ushort)byteCount, preparsedData, report, (uint)reportLength) == 1114112)
      {
         return true;
      }
      return false;
   }

   /// <summary>
   /// Clears the list, then fills it with the data items that the HID parser extracts from one
   /// report. The native buffer only grows, to eight bytes per item of the parser's maximum list
   /// length, and is reused across reports.
   /// </summary>
   private static unsafe bool ReadData(nint report, int reportLength, nint preparsedData, Rewired.Utils.Classes.Data.AList<NativeMethods2.HidData> list, Rewired.Utils.Classes.Data.NativeBuffer buffer)
   {
      list.Clear();
      int maxCount = NativeMethods2.HidP_MaxDataListLength(0, preparsedData);
      int byteSize = maxCount * 8;
      if (buffer.Length < byteSize)
      {
         buffer.Resize(byteSize, false);
      }

      nint pointer = buffer.Pointer;
      uint count = (uint)maxCount;
      // count goes in as the capacity and comes back as the number of items written. Items are
      // copied only when the status is 1114112, the value treated as success here.
      int status = NativeMethods2.HidP_GetData(0, pointer, ref count, preparsedData, report, (uint)reportLength);
      if (status == 1114112 && count > 0)
      {
         var items = (NativeMethods2.HidData*)(void*)(System.IntPtr)pointer;
         for (int i = 0; i < (long)(ulong)count; i++)
         {
            list.Add(items[i]);
         }
      }

      if (status == 1114112)
      {
         return true;
      }
      return false;
   }

   /// <summary>
   /// Sends a single value to the axis or hat registered for that slot. Usages that are neither are
   /// ignored.
   /// </summary>
   private void ApplyValue(int entryIndex, ushort usagePage, ushort usage, uint value, int arrayIndex, int valueIndex)
   {
      if (DeviceRules.IsAxisUsage(usagePage, usage))
      {
         SetAxisValue(entryIndex, usagePage, usage, arrayIndex, valueIndex, value);
      }
      else if (DeviceRules.IsHatUsage(usagePage, usage))
      {
         SetHatValue(entryIndex, usagePage, usage, arrayIndex, valueIndex, value);
      }
   }

   /// <summary>
   /// Unpacks reportCount values of bitSize bits each from the packed buffer and applies each one
   /// to its value slot v. The bytes of each value are copied low byte first into a uint, keeping
   /// at most the first four bytes.
   /// </summary>
   private unsafe void ApplyValueArray(int entryIndex, ushort usagePage, ushort usage, int arrayIndex, ushort reportCount, nint buffer, int byteCount, ushort bitSize)
   {
      if (reportCount <= 1 || byteCount <= 0 || bitSize == 0)
      {
         return;
      }

      // bytesPerValue rounds bitSize up, so a 10-bit value uses 2 bytes.
      int remainder = bitSize % 8;
      int bytesPerValue = bitSize / 8;
      if (remainder != 0)
      {
         bytesPerValue++;
      }

      int copyCount = System.Math.Min(4, bytesPerValue);
      byte* source = (byte*)(void*)(System.IntPtr)buffer;
      byte* valueBytes = stackalloc byte[bytesPerValue];
      for (ushort v = 0; v < reportCount; v++)
      {
         for (int k = 0; k < bytesPerValue; k++)
         {
            valueBytes[k] = 0;
         }

         // Finds where value v starts in the bit stream. For example, with bitSize 10 and v 1,
         // bitOffset is 10, byteOffset is 1 and bitShift is 2.
         int bitOffset = v * bitSize;
         int byteOffset = bitOffset / 8;
         int bitShift = bitOffset - (byteOffset * 8);
         int bitsLeft = bitSize;
         for (int b = 0; b < bytesPerValue; b++)
         {
            // Gathers up to eight source bits into output byte b, starting at bit 0. In the 10-bit
            // example, byte 0 takes bits 2 to 7 of source byte 1 and bits 0 to 1 of source byte 2.
            // Byte 1 takes bits 2 to 3 of source byte 2.
            int bitsThisByte = System.Math.Min(8, bitsLeft);
            int end = bitShift + bitsThisByte;
            int outBit = 0;
            for (int bit = bitShift; bit < end; bit++)
            {
               // bit can pass 7, so bit / 8 moves on to the next source byte and bit % 8 picks the
               // bit within it.
               byte current = source[byteOffset + b + bit / 8];
               if ((current & (1 << (bit % 8))) != 0)
               {
                  valueBytes[b] = (byte)(valueBytes[b] | (byte)(1 << outBit));
               }
               outBit++;
               bitsLeft--;
            }
         }

         // Assembles the value by writing its bytes into the uint's memory in order.
         uint value = 0u;
         for (int k = 0; k < copyCount; k++)
         {
            ((byte*)(&value))[k] = valueBytes[k];
         }

         if (DeviceRules.IsAxisUsage(usagePage, usage))
         {
            SetAxisValue(entryIndex, usagePage, usage, arrayIndex, v, value);
         }
         else if (DeviceRules.IsHatUsage(usagePage, usage))
         {
            SetHatValue(entryIndex, usagePage, usage, arrayIndex, v, value);
         }
      }
   }

   /// <summary>
   /// Stores the raw value on the axis found at this capability, slot and value position. Nothing
   /// is stored if the position is out of range or holds no axis.
   /// </summary>
   private void SetAxisValue(int entryIndex, ushort usagePage, ushort usage, int arrayIndex, int valueIndex, uint value)
   {
      if (FindElement(valueElements, entryIndex, arrayIndex, valueIndex) is not AxisRangeMapper axis)
      {
         return;
      }

      axis.RawStoredValue = value;
   }

   /// <summary>
   /// Same lookup as SetAxisValue, but the value is stored as the hat's raw position.
   /// </summary>
   private void SetHatValue(int entryIndex, ushort usagePage, ushort usage, int arrayIndex, int valueIndex, uint value)
   {
      if (FindElement(valueElements, entryIndex, arrayIndex, valueIndex) is not PovHatAxis hat)
      {
         return;
      }

      hat.RawPosition = value;
   }

   private void OnReportReceived(nint buffer, int reportLength, int reportCount, double timestamp)
   {
      // The total length is the per-report length times the count. Each report in the buffer is
      // parsed in turn, reportLength bytes apart.
      UploadEffect(buffer, reportLength * reportCount, reportCount, reportLength, timestamp);
   }

   /// <summary>
   /// Runs only once. Managed resources, meaning the report reader and the native buffer, are
   /// released only when disposing is true. The disposed flag is set before the base class runs,
   /// and from then on UploadEffect returns at once.
   /// </summary>
   protected override void Dispose3(bool disposing)
   {
      if (disposed)
      {
         return;
      }
      if (disposing)
      {
         if (reportReader != null)
         {
            reportReader.Dispose();
         }

         if (dataBuffer != null)
         {
            dataBuffer.Dispose();
         }
      }
      disposed = true;
      base.Dispose3(disposing);
   }

   /// <summary>
   /// Builds an instance through the private constructor, which neither opens the device nor
   /// creates a report reader.
   /// </summary>
   public static HidInputDevice Create(int deviceId, HidSource source, HidDevice device)
   {
      return new HidInputDevice(deviceId, source, device);
   }

   /// <summary>
   /// Builds the axis or hat for one value position and adds it to the matching list. Axes are also
   /// submitted to the button collector. The result is null for usages that are neither axes nor
   /// hats.
   /// </summary>
   private static RawInputReport CreateElement(System.Collections.Generic.List<AxisRangeMapper> axisList, System.Collections.Generic.List<PovHatAxis> hatList, RawButtonCollector collector, HidOutputReportInfo info, ushort usage, bool isRangeItem, int rangeIndex, int valueIndex)
   {
      // For a range capability, the data index is DataIndexMin plus the slot. For example,
      // DataIndexMin 3 and slot 2 give 5.
      int dataIndex = isRangeItem ? (info.Range.DataIndexMin + rangeIndex) : info.NotRange.DataIndex;
      if (DeviceRules.IsAxisUsage(info.UsagePage, usage))
      {
         AxisRangeMapper axis = new(info.ReportId, info.UsagePage, usage, dataIndex, info.BitSize, info.LogicalMin, info.LogicalMax, info.PhysicalMin, info.PhysicalMax, info.HasNull, info.IsAbsolute, valueIndex, DeviceRules.IsSupportedUsage(info.UsagePage, usage));
         axisList.Add(axis);
         collector.Submit(axis);
         return axis;
      }
      else if (DeviceRules.IsHatUsage(info.UsagePage, usage))
      {
         PovHatAxis hat = new(info.ReportId, info.UsagePage, usage, dataIndex, info.BitSize, info.LogicalMin, info.LogicalMax, info.PhysicalMin, info.PhysicalMax, info.HasNull, info.IsAbsolute, valueIndex);
         hatList.Add(hat);
         return hat;
      }
      return null;
   }

   /// <summary>
   /// Walks the element table for a capability index, an array slot (used only for array elements)
   /// and a value index. Every index is bounds-checked through a uint cast, so negative values also
   /// return null.
   /// </summary>
   private RawInputReport FindElement(ElementBase[] table, int entryIndex, int arrayIndex, int valueIndex)
   {
      if ((uint)entryIndex >= (uint)table.Length)
      {
         return null;
      }

      ElementBase element = table[entryIndex];
      if (element == null)
      {
         return null;
      }

      ScalarElement scalar;
      if (element.isArray)
      {
         ScalarElement[] scalars = ((ArrayElement)element).elements;
         if ((uint)arrayIndex >= (uint)scalars.Length)
         {
            return null;
         }

         scalar = scalars[arrayIndex];
      }
      else
      {
         scalar = (ScalarElement)element;
      }

      if ((uint)valueIndex >= (uint)scalar.values.Length)
      {
         return null;
      }

      return scalar.values[valueIndex];
   }

   /// <summary>
   /// Opens the device in non-overlapped mode, sharing read and write access with other handles.
   /// </summary>
   private static bool OpenDevice(IHidDevice device)
   {
      return device.Open(true, FileOpenMode.NonOverlapped, false, FileOpenMode.NonOverlapped, FileShareMode.ShareRead | FileShareMode.ShareWrite);
   }
}
