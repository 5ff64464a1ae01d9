 using System; using System.Reflection; using System.Runtime.CompilerServices; using System.Runtime.InteropServices; using Rewired; using Rewired.Internal; using Rewired.Config; using Rewired.ControllerExtensions; using Rewired.Data; using Rewired.Data.ButtonPresses; using Rewired.Data.Configuration; using Rewired.Data.Mapping; using Rewired.Components; using Rewired.Config.ControllerCalibration.Axis; using Rewired.Config.ControllerCalibration; using Rewired.ComponentControls; using Rewired.ComponentControls.Data; using Rewired.InputSources; using Rewired.Interfaces; using Rewired.Languages; using Rewired.Libraries.SharpDX.RawInput; using Rewired.Platforms; using Rewired.Platforms.Custom; using Rewired.Utils; using Rewired.Utils.Classes; using Rewired.Utils.Classes.Data; using Rewired.Utils.Classes.Utility; using Rewired.Utils.Interfaces; using Rewired.Utils.Platforms.Windows; 

internal partial class BufferedPlatformInput : PlatformInputManager, IToggleable
{
	private partial class ButtonReportPump : IDisposable
	{
		public ButtonReportPump(DeviceInput source, UpdateLoopSetting updateLoops)
		{
			ReportSink = source;
			ReportSlot = source.WnilEUJMYKtBpZgkKtANIPPYYSR.xFvedqpvOOEpVdAdVqoqOiMjQcJ;
			// The capacity is a quarter of InputRuntime.tVknutFSrhMxGNRZgtIaLKTWdegb;
			// UTdwHEseIIGfRcbaQtObinuiKtAg is the size of one packed report.
			ReportRingBuffer = new DualRingReportBuffer(UTdwHEseIIGfRcbaQtObinuiKtAg, (int)(InputRuntime.tVknutFSrhMxGNRZgtIaLKTWdegb * 0.25f));
			ButtonLoop = new ButtonLoopSet(updateLoops, ReportSlot);
			// ReportBufferA is the buffer that Read fills, so ReadReports decodes straight from
			// it; ReportBufferB is the scratch buffer for packing.
			ReportBufferA = ReportRingBuffer.ReadBuffer;
			ReportBufferB = new byte[UTdwHEseIIGfRcbaQtObinuiKtAg];
			ReportSourceA = new DeviceReport();
			CurrentReportSource = ReportSourceA;
			ResetState(ReportSourceA);
			ReportSourceB = new DeviceReport();
			ResetState(ReportSourceB);
			SyncLock = new object();
			// The thread hook is optional; without it nothing is queued and UpdateButtons finds
			// the buffer empty.
			if (InputRuntime.daQxsZLCToGZUFPMEerFfzgxCeue != null)
			{
				InputRuntime.daQxsZLCToGZUFPMEerFfzgxCeue.ThreadUpdateEvent += OnThreadUpdate;
			}
		}

		/// <summary>
		/// Called on the main thread once per update loop. The loop must be selected before
		/// ReadReports so that values land in the right loop.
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
		/// Clearing after polling stops stops stale queued reports from being read as held buttons
		/// later.
		/// </summary>
		public void Disable()
		{
			IsPolling = false;
			ClearState();
		}

		public void ImportFrom(ButtonReportPump other)
		{
			if (other == null || other == this)
			{
				return;
			}
			// Pumps with a different ReportSlot count have differently sized button loops, so the
			// import is skipped.
			if (other.ReportSlot != ReportSlot)
			{
				return;
			}
			// The time is read once so that both imported reports are packed with the same
			// timestamp.
			float time = ReInput.realTime;
			// Both locks are held so that neither pump's background thread can rewrite its reports
			// during the copy. Two pumps importing from each other at the same moment would take
			// the locks in opposite order.
			lock (SyncLock)
			{
				lock (other.SyncLock)
				{
					ButtonLoop.Import(other.ButtonLoop);
					// Copying goes through the packed layout with the shared scratch buffer, which
					// is why the background write must be blocked by the lock.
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

		public void BeginAxisEvent(int axisMin, int axisMax, int axisZero, float timeout)
		{
			ReportStateField = new AxisTracker(ReportSourceA, axisMin, axisMax, axisZero, timeout);
			CurrentReportSource = ReportStateField.AxisState;
		}

		/// <summary>
		/// Runs on the background input thread. It fills ReportSourceB and queues it as one packed
		/// record under SyncLock, so it cannot interleave with ImportFrom or ClearState.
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
				try
				{
					ReportSink.omKhEYsmIVhYCETZWEIpedFDUtwT(ReportSourceB);
					a = ReInput.realTime;
				}
				catch
				{
					return;
				}
				PackState(ReportSourceB, a, ReportBufferB);
				ReportRingBuffer.Write(ReportBufferB, UTdwHEseIIGfRcbaQtObinuiKtAg);
			}
		}

		private unsafe void ReadReports(DeviceReport report)
		{
			// The ring buffer holds whole records of UTdwHEseIIGfRcbaQtObinuiKtAg bytes each, so
			// dividing the readable byte count gives the number of queued reports.
			int num = ReportRingBuffer.StartRead() / UTdwHEseIIGfRcbaQtObinuiKtAg;
			if (num == 0)
			{
				return;
			}
			bool[] buttons = report.QmPIQGJgfJlUZBUEGYZLKrTsRnd;
			while (ReportRingBuffer.Read() > 0)
			{
				// With more than one report queued, the earlier ones only copy the 128 button
				// bytes, and only the last report runs the full UnpackState, so the non-button
				// fields end up holding the newest values.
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
					// The frame time sits at byte 264, just after the 128 button bytes and 34 ints
					// that PackState writes, so it must move whenever a field is added or removed
					// in the layout.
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
		/// Reads the layout that PackState writes: 128 button bytes, then the ints in the same
		/// order, ending with a float time that is not read back here. The order must match
		/// PackState field for field.
		/// </summary>
		private unsafe void UnpackState(byte[] data, DeviceReport report)
		{
			fixed (byte* ptr = data)
			{
				int* ptr2 = (int*)ptr;
				int[] pairA = report.yKkzMfMilhexPgrntYcKFmvNvyr;
				int[] pairB = report.HCYCIXaafPAzagbEJLRtXlIQphuo;
				int[] pairC = report.JPTbnsofiBuKnfHGDbadnjbhCiC;
				int[] pairD = report.uCrjmTZLSPVgqroYOQoWalVtCoP;
				int[] pairE = report.VPzdSvdCbcoivZUTyllvZRJzPaxj;
				fixed (bool* buttonPtr = report.QmPIQGJgfJlUZBUEGYZLKrTsRnd)
				{
					// This copies the bool array byte for byte, so each button is one byte, and
					// the buttons array must hold at least 128 entries.
					Marshal.Copy(data, 0, (IntPtr)(void*)buttonPtr, 128);
				}
				ptr2 = (int*)((nint)ptr2 + 128);
				for (int i = 0; i < 2; i++)
				{
					pairB[i] = *ptr2;
					ptr2 = (int*)((nint)ptr2 + 4);
				}
				report.IaUbrfidflbfWGEsGltNsUOrxtKK = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.sHVjKrthvsQRotqiUIsSqXIOAjE = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.VuBdnlKWTbZUAcAgLpHCitQsKUM = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.KJFTYHZsYBLDAUtObKMfAEYhNkE = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.muDLMsIcLZEBnOpxmHSVlsxuPI = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.RifYVoSbPRqxtrFdcqsLlUMfcxg = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.cWXLSlGDoTSelWPjnwYaYBeAQvv = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.OwjaRHuTQtuCPdRHRaJqekxPCZO = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.lEVpOKFpHuZCDpnjthRqedIIMEZj = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				for (int j = 0; j < 2; j++)
				{
					pairC[j] = *ptr2;
					ptr2 = (int*)((nint)ptr2 + 4);
				}
				report.BiSYXnNOkSHmbucWFzpHmndRMhG = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.RmzQYXGnrZlBbjpJHgyKFrDajTc = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.SrCYBgxDoYLhONXbvTISYSSwIKR = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				for (int j = 0; j < 2; j++)
				{
					pairA[j] = *ptr2;
					ptr2 = (int*)((nint)ptr2 + 4);
				}
				report.MkrnCHfAwOHqqoYTelkSQJSrHUG = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.LDewlIUOWJhgJnsfpQdSlLbYoAl = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.AsbzCPLvfQSGrpwCRRHvhjApPxG = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				for (int i = 0; i < 2; i++)
				{
					pairD[i] = *ptr2;
					ptr2 = (int*)((nint)ptr2 + 4);
				}
				report.RzfoBrrZTiYAfdkyMAmKooOAGHW = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.DAMZQHZExrGbTqASDlyInMhXhpS = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.cOEdkQbrgdUbsgBCRqAREphYMDTh = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				for (int i = 0; i < 2; i++)
				{
					pairE[i] = *ptr2;
					ptr2 = (int*)((nint)ptr2 + 4);
				}
				report.ekaKjbjsrlsMArvFrLdoVxmfjNH = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.liIlEhfUokxFdEQfJppsCjFBuBx = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.SdJEFCqFjqvTSQDnQwXimcisHJE = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.hcyoVQElGSjBcHjZUXsGAcFjWHBR = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.LagEnPjUikEXLoHzCYOPlbMbKfe = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
				report.BqofUZFfLkrJjHdUlbMxQZncxDGN = *ptr2;
				ptr2 = (int*)((nint)ptr2 + 4);
			}
		}

		/// <summary>
		/// Writes 128 button bytes, 34 ints (136 bytes) and the float time, 268 bytes in total, so
		/// data must be at least that long.
		/// </summary>
		private unsafe void PackState(DeviceReport report, float time, byte[] data)
		{
			fixed (byte* ptr = data)
			{
				int* ptr2 = (int*)ptr;
				int[] pairA = report.yKkzMfMilhexPgrntYcKFmvNvyr;
				int[] pairB = report.HCYCIXaafPAzagbEJLRtXlIQphuo;
				int[] pairC = report.JPTbnsofiBuKnfHGDbadnjbhCiC;
				int[] pairD = report.uCrjmTZLSPVgqroYOQoWalVtCoP;
				int[] pairE = report.VPzdSvdCbcoivZUTyllvZRJzPaxj;
				fixed (bool* buttonPtr = report.QmPIQGJgfJlUZBUEGYZLKrTsRnd)
				{
					Marshal.Copy((IntPtr)(void*)buttonPtr, data, 0, 128);
				}
				ptr2 = (int*)((nint)ptr2 + 128);
				for (int i = 0; i < 2; i++)
				{
					*ptr2 = pairB[i];
					ptr2 = (int*)((nint)ptr2 + 4);
				}
				*ptr2 = report.IaUbrfidflbfWGEsGltNsUOrxtKK;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.sHVjKrthvsQRotqiUIsSqXIOAjE;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.VuBdnlKWTbZUAcAgLpHCitQsKUM;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.KJFTYHZsYBLDAUtObKMfAEYhNkE;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.muDLMsIcLZEBnOpxmHSVlsxuPI;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.RifYVoSbPRqxtrFdcqsLlUMfcxg;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.cWXLSlGDoTSelWPjnwYaYBeAQvv;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.OwjaRHuTQtuCPdRHRaJqekxPCZO;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.lEVpOKFpHuZCDpnjthRqedIIMEZj;
				ptr2 = (int*)((nint)ptr2 + 4);
				for (int j = 0; j < 2; j++)
				{
					*ptr2 = pairC[j];
					ptr2 = (int*)((nint)ptr2 + 4);
				}
				*ptr2 = report.BiSYXnNOkSHmbucWFzpHmndRMhG;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.RmzQYXGnrZlBbjpJHgyKFrDajTc;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.SrCYBgxDoYLhONXbvTISYSSwIKR;
				ptr2 = (int*)((nint)ptr2 + 4);
				for (int i = 0; i < 2; i++)
				{
					*ptr2 = pairA[i];
					ptr2 = (int*)((nint)ptr2 + 4);
				}
				*ptr2 = report.MkrnCHfAwOHqqoYTelkSQJSrHUG;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.LDewlIUOWJhgJnsfpQdSlLbYoAl;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.AsbzCPLvfQSGrpwCRRHvhjApPxG;
				ptr2 = (int*)((nint)ptr2 + 4);
				for (int j = 0; j < 2; j++)
				{
					*ptr2 = pairD[j];
					ptr2 = (int*)((nint)ptr2 + 4);
				}
				*ptr2 = report.RzfoBrrZTiYAfdkyMAmKooOAGHW;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.DAMZQHZExrGbTqASDlyInMhXhpS;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.cOEdkQbrgdUbsgBCRqAREphYMDTh;
				ptr2 = (int*)((nint)ptr2 + 4);
				for (int j = 0; j < 2; j++)
				{
					*ptr2 = pairE[j];
					ptr2 = (int*)((nint)ptr2 + 4);
				}
				*ptr2 = report.ekaKjbjsrlsMArvFrLdoVxmfjNH;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.liIlEhfUokxFdEQfJppsCjFBuBx;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.SdJEFCqFjqvTSQDnQwXimcisHJE;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.hcyoVQElGSjBcHjZUXsGAcFjWHBR;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.LagEnPjUikEXLoHzCYOPlbMbKfe;
				ptr2 = (int*)((nint)ptr2 + 4);
				*ptr2 = report.BqofUZFfLkrJjHdUlbMxQZncxDGN;
				ptr2 = (int*)((nint)ptr2 + 4);
				*(float*)ptr2 = time;
				ptr2 = (int*)((nint)ptr2 + 4);
			}
		}

		/// <summary>
		/// Also clears ReportSourceB under the lock, so it cannot be queued while half reset.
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

		private void ResetState(DeviceReport report)
		{
			if (report == null)
			{
				return;
			}
			Array.Clear(report.QmPIQGJgfJlUZBUEGYZLKrTsRnd, 0, 128);
			Array.Clear(report.HCYCIXaafPAzagbEJLRtXlIQphuo, 0, 2);
			report.IaUbrfidflbfWGEsGltNsUOrxtKK = 0;
			report.sHVjKrthvsQRotqiUIsSqXIOAjE = 0;
			report.VuBdnlKWTbZUAcAgLpHCitQsKUM = 0;
			report.KJFTYHZsYBLDAUtObKMfAEYhNkE = 0;
			report.muDLMsIcLZEBnOpxmHSVlsxuPI = 0;
			report.RifYVoSbPRqxtrFdcqsLlUMfcxg = 0;
			report.cWXLSlGDoTSelWPjnwYaYBeAQvv = 0;
			report.OwjaRHuTQtuCPdRHRaJqekxPCZO = 0;
			report.lEVpOKFpHuZCDpnjthRqedIIMEZj = 0;
			Array.Clear(report.JPTbnsofiBuKnfHGDbadnjbhCiC, 0, 2);
			report.BiSYXnNOkSHmbucWFzpHmndRMhG = 0;
			report.RmzQYXGnrZlBbjpJHgyKFrDajTc = 0;
			report.SrCYBgxDoYLhONXbvTISYSSwIKR = 0;
			for (int i = 0; i < 2; i++)
			{
				// These two entries reset to -1, not 0, so -1 is the empty value for this pair.
				report.yKkzMfMilhexPgrntYcKFmvNvyr[i] = -1;
			}
			report.MkrnCHfAwOHqqoYTelkSQJSrHUG = 0;
			report.LDewlIUOWJhgJnsfpQdSlLbYoAl = 0;
			report.AsbzCPLvfQSGrpwCRRHvhjApPxG = 0;
			Array.Clear(report.uCrjmTZLSPVgqroYOQoWalVtCoP, 0, 2);
			report.RzfoBrrZTiYAfdkyMAmKooOAGHW = 0;
			report.DAMZQHZExrGbTqASDlyInMhXhpS = 0;
			report.cOEdkQbrgdUbsgBCRqAREphYMDTh = 0;
			Array.Clear(report.VPzdSvdCbcoivZUTyllvZRJzPaxj, 0, 2);
			report.ekaKjbjsrlsMArvFrLdoVxmfjNH = 0;
			report.liIlEhfUokxFdEQfJppsCjFBuBx = 0;
			report.SdJEFCqFjqvTSQDnQwXimcisHJE = 0;
			report.hcyoVQElGSjBcHjZUXsGAcFjWHBR = 0;
			report.LagEnPjUikEXLoHzCYOPlbMbKfe = 0;
			report.BqofUZFfLkrJjHdUlbMxQZncxDGN = 0;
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
		/// The event is unsubscribed even when called from the finalizer, so a collected pump is no
		/// longer invoked by the input thread.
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
			if (InputRuntime.daQxsZLCToGZUFPMEerFfzgxCeue != null)
			{
				InputRuntime.daQxsZLCToGZUFPMEerFfzgxCeue.ThreadUpdateEvent -= OnThreadUpdate;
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

		public static AxisTracker Create(AxisTracker source, DeviceReport state)
		{
			if (source == null || state == null)
			{
				return null;
			}
			return new AxisTracker(source, state);
		}

		public AxisTracker(DeviceReport state, int axisMin, int axisMax, int axisZero, float eventTimeout)
			: this(axisMin, axisMax, axisZero, eventTimeout)
		{
			deltaSource = new DeltaEncoder(state);
			axisState = new DeviceReport();
		}

		/// <summary>
		/// Starts from the given state with the source's range and timeout, then copies the tracked
		/// values from the source.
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
