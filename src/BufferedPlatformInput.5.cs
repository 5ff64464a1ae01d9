 /*
  * Buffers controller button and axis reports captured on a separate input thread and replays them
  * on the main update. ButtonReportPump's OnThreadUpdate reads the device into ReportSourceB,
  * packs it with a timestamp into a fixed byte record and writes it to a ring buffer under
  * SyncLock. UpdateButtons later drains that ring into ReportSourceA, passing each record's
  * buttons and time to ButtonLoop. Nothing is queued until Enable sets IsPolling, and Disable or
  * Dispose empties the ring and resets both reports. AxisTracker keeps axis range settings and its
  * own report, which becomes CurrentReportSource once a tracker exists.
  */
 using System; using System.Reflection; using System.Runtime.CompilerServices; using System.Runtime.InteropServices; using Rewired; using Rewired.Internal; using Rewired.Config; using Rewired.ControllerExtensions; using Rewired.Data; using Rewired.Data.ButtonPresses; using Rewired.Data.Configuration; using Rewired.Data.Mapping; using Rewired.Components; using Rewired.Config.ControllerCalibration.Axis; using Rewired.Config.ControllerCalibration; using Rewired.ComponentControls; using Rewired.ComponentControls.Data; using Rewired.InputSources; using Rewired.Interfaces; using Rewired.Languages; using Rewired.Libraries.SharpDX.RawInput; using Rewired.Platforms; using Rewired.Platforms.Custom; using Rewired.Utils; using Rewired.Utils.Classes; using Rewired.Utils.Classes.Data; using Rewired.Utils.Classes.Utility; using Rewired.Utils.Interfaces; using Rewired.Utils.Platforms.Windows; 

internal partial class BufferedPlatformInput : PlatformInputManager, IToggleable
{
	private partial class ButtonReportPump : IDisposable
	{
		/// <summary>
		/// Starts with IsPolling unset, so no reports are queued until Enable is called; both
		/// reports are reset first so they hold neutral values (POVs at -1, everything else 0)
		/// before any device read.
		/// </summary>
		public ButtonReportPump(DeviceInput source, UpdateLoopSetting updateLoops)
		{
			ReportSink = source;
			ReportSlot = source.DeviceInfo.SourceId;
			// The capacity is a quarter of InputRuntime.UpdateRate;
			// ReportBufferSize is the size of one packed report.
			ReportRingBuffer = new DualRingReportBuffer(ReportBufferSize, (int)(InputRuntime.UpdateRate * 0.25f));
			ButtonLoop = new ButtonLoopSet(updateLoops, ReportSlot);
			// ReadReports decodes ReportBufferA after each ring Read, so this array must be the
			// ring's read buffer itself rather than a separate copy.
			ReportBufferA = ReportRingBuffer.ReadBuffer;
			// Scratch record used by the input thread for packing and by ImportFrom for copying;
			// both uses happen under SyncLock, so they cannot overlap.
			ReportBufferB = new byte[ReportBufferSize];
			ReportSourceA = new DeviceReport();
			CurrentReportSource = ReportSourceA;
			ResetState(ReportSourceA);
			ReportSourceB = new DeviceReport();
			ResetState(ReportSourceB);
			SyncLock = new object();
			// With no input thread, OnThreadUpdate is never subscribed and the ring stays empty,
			// so UpdateButtons has nothing to drain.
			if (InputRuntime.InputThread != null)
			{
				InputRuntime.InputThread.ThreadUpdateEvent += OnThreadUpdate;
			}
		}

		/// <summary>
		/// Main-thread half of the pump: the update loop is selected before draining so that
		/// SetValue calls in ReadReports land in the right loop's state, and the tracker decodes
		/// only after ReportSourceA holds the newest values.
		/// </summary>
		public void UpdateButtons()
		{
			ButtonLoop.SetUpdateLoop(ReInput.currentUpdateLoop);
			ReadReports(ReportSourceA);
			if (ReportStateField != null)
			{
				ReportStateField.Decode(ReInput.realTime);
			}
		}

		public void ClearFrameFlags()
		{
			ButtonLoop.Current.ClearWasTrueThisFrame();
		}

		public void Enable()
		{
			IsPolling = true;
		}

		/// <summary>
		/// IsPolling is cleared before ClearState so the thread handler, which checks the flag
		/// before taking the lock, stops adding records that would outlive the clear.
		/// </summary>
		public void Disable()
		{
			IsPolling = false;
			ClearState();
		}

		/// <summary>
		/// Copies another pump's button loop, reports, tracker and polling flag into this one; it
		/// does nothing for null, itself, or a pump with a different ReportSlot.
		/// </summary>
		public void ImportFrom(ButtonReportPump other)
		{
			if (other == null || other == this)
			{
				return;
			}
			if (other.ReportSlot != ReportSlot)
			{
				return;
			}
			float time = ReInput.realTime;
			// Holding both locks keeps either input thread from writing ReportBufferB or the
			// reports while they are round-tripped through the packed format.
			lock (SyncLock)
			{
				lock (other.SyncLock)
				{
					ButtonLoop.Import(other.ButtonLoop);
					// Each report is packed and then unpacked through ReportBufferB; the time
					// written by PackState is ignored by UnpackState.
					PackState(other.ReportSourceA, time, ReportBufferB);
					UnpackState(ReportBufferB, ReportSourceA);
					PackState(other.ReportSourceB, time, ReportBufferB);
					UnpackState(ReportBufferB, ReportSourceB);
					// Returns null when the other pump has no tracker, in which case
					// CurrentReportSource goes back to ReportSourceA.
					ReportStateField = AxisTracker.Create(other.ReportStateField, ReportSourceA);
					if (ReportStateField != null)
					{
						CurrentReportSource = ReportStateField.AxisState;
					}
					else
					{
						CurrentReportSource = ReportSourceA;
					}
					IsPolling = other.IsPolling;
				}
			}
		}

		/// <summary>
		/// Replaces any existing tracker; from now on CurrentReportSource is the tracker's own
		/// report, while raw device values keep landing in ReportSourceA.
		/// </summary>
		public void BeginAxisEvent(int axisMin, int axisMax, int axisZero, float timeout)
		{
			ReportStateField = new AxisTracker(ReportSourceA, axisMin, axisMax, axisZero, timeout);
			CurrentReportSource = ReportStateField.AxisState;
		}

		/// <summary>
		/// Input-thread handler; it runs once per thread tick and queues one packed record per
		/// call.
		/// </summary>
		private void OnThreadUpdate()
		{
			if (!IsPolling)
			{
				return;
			}
			lock (SyncLock)
			{
				float a;
				// If ReadState throws, the tick is skipped and nothing is queued, so a failing
				// device read never leaves a half-filled record in the ring.
				try
				{
					ReportSink.ReadState(ReportSourceB);
					a = ReInput.realTime;
				}
				catch
				{
					return;
				}
				PackState(ReportSourceB, a, ReportBufferB);
				ReportRingBuffer.Write(ReportBufferB, ReportBufferSize);
			}
		}

		/// <summary>
		/// Drains every queued record oldest first; each record's buttons and timestamp go to
		/// ButtonLoop so presses shorter than a frame are still seen, but axes and POVs are
		/// unpacked only from the last record.
		/// </summary>
		private unsafe void ReadReports(DeviceReport report)
		{
			// The ring buffer holds whole records of ReportBufferSize bytes each, so
			// dividing the readable byte count gives the number of queued reports.
			int num = ReportRingBuffer.StartRead() / ReportBufferSize;
			// An empty ring leaves the report and ButtonLoop untouched, so the previous frame's
			// values remain.
			if (num == 0)
			{
				return;
			}
			bool[] buttons = report.Buttons;
			while (ReportRingBuffer.Read() > 0)
			{
				// For every record except the newest, only the first ReportSlot button bytes are
				// read; for example with three queued records, records one and two update buttons
				// only and record three is fully unpacked.
				if (num > 1)
				{
					for (int i = 0; i < ReportSlot; i++)
					{
						buttons[i] = ReportBufferA[i] != 0;
					}
				}
				else
				{
					UnpackState(ReportBufferA, report);
				}
				float num2;
				fixed (byte* ptr = ReportBufferA)
				{
					// Record layout puts the timestamp after 128 button bytes and 34 four-byte
					// ints: 128 + 34 * 4 = 264.
					num2 = *(float*)((nint)ptr + 264);
				}
				for (int j = 0; j < ReportSlot; j++)
				{
					ButtonLoop.SetValue(j, buttons[j], num2);
				}
				num--;
			}
		}

		/// <summary>
		/// Reverse of PackState; the field order here must match PackState exactly, or values shift
		/// into the wrong fields.
		/// </summary>
		private unsafe void UnpackState(byte[] data, DeviceReport report)
		{
			fixed (byte* ptr = data)
			{
				int* ptr2 = (int*)ptr;
				int[] pairA = report.Povs;
				int[] pairB = report.AxisPair0;
				int[] pairC = report.AxisPair1;
				int[] pairD = report.AxisPair2;
				int[] pairE = report.AxisPair3;
				fixed (bool* buttonPtr = report.Buttons)
				{
					// Bytes 0 to 127 map one to one onto the 128 bools, so any nonzero byte reads
					// as pressed.
					Marshal.Copy(data, 0, (IntPtr)(void*)buttonPtr, 128);
				}
				// Ints start at byte 128: AxisPair0 at 128, Axis0 to Axis8 from 136, AxisPair1 at
				// 172, Axis9 to Axis11 from 180, Povs at 192, and so on up to Axis23 at 260.
				ptr2 = (int*)((nint)ptr2 + 128);
				for (int i = 0; i < 2; i++)
				{
					pairB[i] = *ptr2;
					ptr2 = (int*)((nint)ptr2 + 4);
				}
				report.Axis0 = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.Axis1 = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.Axis2 = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.Axis3 = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.Axis4 = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.Axis5 = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.Axis6 = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.Axis7 = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.Axis8 = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				for (int j = 0; j < 2; j++)
				{
					pairC[j] = *ptr2;
					ptr2 = (int*)((nint)ptr2 + 4);
				}
				report.Axis9 = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.Axis10 = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.Axis11 = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				for (int j = 0; j < 2; j++)
				{
					pairA[j] = *ptr2;
					ptr2 = (int*)((nint)ptr2 + 4);
				}
				report.Axis12 = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.Axis13 = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.Axis14 = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				for (int i = 0; i < 2; i++)
				{
					pairD[i] = *ptr2;
					ptr2 = (int*)((nint)ptr2 + 4);
				}
				report.Axis15 = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.Axis16 = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.Axis17 = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				for (int i = 0; i < 2; i++)
				{
					pairE[i] = *ptr2;
					ptr2 = (int*)((nint)ptr2 + 4);
				}
				report.Axis18 = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.Axis19 = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.Axis20 = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.hcyoVQElGSjBcHjZUXsGAcFjWHBR = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.LagEnPjUikEXLoHzCYOPlbMbKfe = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.Axis23 = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
			}
		}

		/// <summary>
		/// Writes the report into data in the record layout, buttons first, then ints, then the
		/// float time; data must hold at least 268 bytes.
		/// </summary>
		private unsafe void PackState(DeviceReport report, float time, byte[] data)
		{
			fixed (byte* ptr = data)
			{
				int* ptr2 = (int*)ptr;
				int[] pairA = report.Povs;
				int[] pairB = report.AxisPair0;
				int[] pairC = report.AxisPair1;
				int[] pairD = report.AxisPair2;
				int[] pairE = report.AxisPair3;
				fixed (bool* buttonPtr = report.Buttons)
				{
					Marshal.Copy((IntPtr)(void*)buttonPtr, data, 0, 128);
				}
				ptr2 = (int*)((nint)ptr2 + 128);
				for (int i = 0; i < 2; i++)
				{
					*ptr2 = pairB[i];
					ptr2 = (int*)((nint)ptr2 + 4);
				}
				*ptr2 = report.Axis0;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.Axis1;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.Axis2;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.Axis3;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.Axis4;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.Axis5;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.Axis6;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.Axis7;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.Axis8;
				ptr2 = (int*)((nint)ptr2 + 4);
				for (int j = 0; j < 2; j++)
				{
					*ptr2 = pairC[j];
					ptr2 = (int*)((nint)ptr2 + 4);
				}
				*ptr2 = report.Axis9;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.Axis10;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.Axis11;
				ptr2 = (int*)((nint)ptr2 + 4);
				for (int i = 0; i < 2; i++)
				{
					*ptr2 = pairA[i];
					ptr2 = (int*)((nint)ptr2 + 4);
				}
				*ptr2 = report.Axis12;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.Axis13;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.Axis14;
				ptr2 = (int*)((nint)ptr2 + 4);
				for (int j = 0; j < 2; j++)
				{
					*ptr2 = pairD[j];
					ptr2 = (int*)((nint)ptr2 + 4);
				}
				*ptr2 = report.Axis15;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.Axis16;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.Axis17;
				ptr2 = (int*)((nint)ptr2 + 4);
				for (int j = 0; j < 2; j++)
				{
					*ptr2 = pairE[j];
					ptr2 = (int*)((nint)ptr2 + 4);
				}
				*ptr2 = report.Axis18;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.Axis19;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.Axis20;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.hcyoVQElGSjBcHjZUXsGAcFjWHBR;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.LagEnPjUikEXLoHzCYOPlbMbKfe;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.Axis23;
				// The pointer now sits at byte 264, where ReadReports expects the timestamp.
				ptr2 = (int*)((nint)ptr2 + 4);
				*(float*)ptr2 = time;
				ptr2 = (int*)((nint)ptr2 + 4);
			}
		}

		/// <summary>
		/// Taken under SyncLock so the input thread cannot write a record or touch ReportSourceB
		/// halfway through the reset.
		/// </summary>
		private void ClearState()
		{
			lock (SyncLock)
			{
				ReportRingBuffer.Clear();
				ResetState(ReportSourceB);
				ResetState(ReportSourceA);
			}
		}

		/// <summary>
		/// Null reports are ignored, which makes the reset safe to call on a report that was never
		/// created.
		/// </summary>
		private void ResetState(DeviceReport report)
		{
			if (report == null)
			{
				return;
			}
			Array.Clear(report.Buttons, 0, 128);
			Array.Clear(report.AxisPair0, 0, 2);
			report.Axis0 = 0;
			report.Axis1 = 0;
			report.Axis2 = 0;
			report.Axis3 = 0;
			report.Axis4 = 0;
			report.Axis5 = 0;
			report.Axis6 = 0;
			report.Axis7 = 0;
			report.Axis8 = 0;
			Array.Clear(report.AxisPair1, 0, 2);
			report.Axis9 = 0;
			report.Axis10 = 0;
			report.Axis11 = 0;
			for (int i = 0; i < 2; i++)
			{
				// POVs reset to -1 rather than 0, unlike every other field.
				report.Povs[i] = -1;
			}
			report.Axis12 = 0;
			report.Axis13 = 0;
			report.Axis14 = 0;
			Array.Clear(report.AxisPair2, 0, 2);
			report.Axis15 = 0;
			report.Axis16 = 0;
			report.Axis17 = 0;
			Array.Clear(report.AxisPair3, 0, 2);
			report.Axis18 = 0;
			report.Axis19 = 0;
			report.Axis20 = 0;
			report.hcyoVQElGSjBcHjZUXsGAcFjWHBR = 0;
			report.LagEnPjUikEXLoHzCYOPlbMbKfe = 0;
			report.Axis23 = 0;
		}

		public void Dispose()
		{
			DisposeCore(disposing: true);
			GC.SuppressFinalize(this);
		}

		~ButtonReportPump()
		{
			DisposeCore(disposing: false);
		}

		/// <summary>
		/// IsDisposed makes repeat calls do nothing; Disable runs only on an explicit Dispose,
		/// while unsubscribing from the thread event happens on both paths.
		/// </summary>
		protected virtual void DisposeCore(bool disposing)
		{
			if (IsDisposed)
			{
				return;
			}
			if (disposing)
			{
				Disable();
			}
			if (InputRuntime.InputThread != null)
			{
				InputRuntime.InputThread.ThreadUpdateEvent -= OnThreadUpdate;
			}
			IsDisposed = true;
		}
	}

	private partial class AxisTracker
	{
		private DeviceReport axisState;

		private DeltaEncoder deltaSource;

		private int axisMin;

		private int axisMax;

		private int axisZero;

		private float axisTimeout;

		public DeviceReport AxisState => axisState;

		/// <summary>
		/// Returns null when there is no tracker to copy or no report to track, so callers fall
		/// back to the raw report.
		/// </summary>
		public static AxisTracker Create(AxisTracker source, DeviceReport state)
		{
			if (source == null || state == null)
			{
				return null;
			}
			return new AxisTracker(source, state);
		}

		/// <summary>
		/// The tracked report is wrapped in a DeltaEncoder, while axisState is a new separate
		/// report that becomes CurrentReportSource for the pump.
		/// </summary>
		public AxisTracker(DeviceReport state, int axisMin, int axisMax, int axisZero, float eventTimeout)
			: this(axisMin, axisMax, axisZero, eventTimeout)
		{
			deltaSource = new DeltaEncoder(state);
			axisState = new DeviceReport();
		}

		/// <summary>
		/// Takes the range and timeout from source, builds fresh encoder and state over the new
		/// report, then copies the rest of source's state with CopyFrom.
		/// </summary>
		private AxisTracker(AxisTracker source, DeviceReport state)
			: this(state, source.axisMin, source.axisMax, source.axisZero, source.axisTimeout)
		{
			CopyFrom(source);
		}

		private AxisTracker(int axisMin, int axisMax, int axisZero, float axisTimeout)
		{
			this.axisMin = axisMin;
			this.axisMax = axisMax;
			this.axisZero = axisZero;
			this.axisTimeout = axisTimeout;
		}
	}
}
