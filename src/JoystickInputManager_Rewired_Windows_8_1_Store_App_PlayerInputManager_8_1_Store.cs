/*
 * Turns a joystick device into per-frame controller state by splitting the work between two sides.
 * When an input thread exists, it polls the device into a working state. It encodes that state
 * with a timestamp into a fixed-size byte report and appends the report to a ring buffer. The
 * update loop later drains the buffer. It replays each report's buttons into per-update-loop
 * button data, so presses between frames are kept, and it decodes only the last report in full.
 * WriteState and ReadState share one byte layout, syncRoot guards the polling side, and an
 * optional HatState can replace the exposed state.
 */
using System;
using System.Runtime.InteropServices;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IDirectInputSource
{

	private partial class HardwareJoystickSource : IDisposable {

		/// <summary>
		/// Returns bufferedState, or the HatState's own state once BeginAxisEvent or MergeFrom
		/// installs one, so the returned reference can change after those calls.
		/// </summary>
		public ControllerState ActiveState
		{
			get
			{
				return this.activeState;
			}
		}

		/// <summary>
		/// Sizes the button data from the device's count, then allocates both states and resets
		/// them. Before any report arrives, buttons read false, ints read 0 and the two povs read
		/// -1.
		/// </summary>
		public HardwareJoystickSource(DeviceHandle source, Rewired.Config.UpdateLoopSetting updateLoops)
		{
			this.InputSource = source;
			this.buttonCount = source.LKqJsGQjFXWFVlqeFfHTbQPrkXPf.ksrRDyoHDLfhxJBrWlfqnKEEbnBZ;
			// OnThreadUpdate writes whole reports into this buffer and ProcessBufferedReports
			// reads them back one at a time.
			this.reportBuffer = new Rewired.Utils.Classes.Utility.DualRingReportBuffer(JoystickInputManager.HardwareJoystickSource.ReportSize, 25);
			this.buttonLoopSet = new Rewired.ButtonLoopSet(updateLoops, this.buttonCount);
			// Cached so ProcessBufferedReports can decode whatever each reportBuffer.Read() call
			// leaves in the buffer's read array.
			this.readBuffer = this.reportBuffer.ReadBuffer;
			// Shared encode target for OnThreadUpdate and MergeFrom, and both use it only while
			// holding syncRoot.
			this.scratchReport = new byte[JoystickInputManager.HardwareJoystickSource.ReportSize];
			this.bufferedState = new ControllerState();
			this.activeState = this.bufferedState;
			this.ResetState(this.bufferedState);
			this.polledState = new ControllerState();
			this.ResetState(this.polledState);
			this.syncRoot = new object();
			// The subscription happens only if an input thread is current at construction. Without
			// one, OnThreadUpdate is not attached here and no reports are queued.
			if (InputThreadManager.CurrentInputThread != null)
			{
				InputThreadManager.CurrentInputThread.ThreadUpdateEvent += this.OnThreadUpdate;
			}
		}

		/// <summary>
		/// Selects the current loop's button data first, so the SetValue calls made while draining
		/// reports land in that loop's set. Then it decodes pending reports and lets any hat state
		/// advance to the current real time.
		/// </summary>
		public void UpdateInputs()
		{
			((Rewired.UpdateLoopDataSet<Rewired.ButtonLoopSet.ButtonData>)this.buttonLoopSet).SetUpdateLoop(Rewired.ReInput.currentUpdateLoop);
			this.ProcessBufferedReports(this.bufferedState);
			if (this.hatState != null)
			{
				this.hatState.Interpolate(Rewired.ReInput.realTime);
			}
		}

		public void ClearButtonPresses()
		{
			((Rewired.UpdateLoopDataSet<Rewired.ButtonLoopSet.ButtonData>)this.buttonLoopSet).Current.ClearWasTrueThisFrame();
		}

		public void EnableProcessing()
		{
			this.processingEnabled = true;
		}

		/// <summary>
		/// Stops new polls, then empties the ring buffer and resets both states.
		/// </summary>
		public void DisableProcessing()
		{
			this.processingEnabled = false;
			this.ClearBuffers();
		}

		/// <summary>
		/// Copies another source's button history, both states, its hat state and its enabled flag
		/// into this one. A null source, this source itself or a source with a different button
		/// count is ignored, because the button arrays and loop data are sized by that count.
		/// </summary>
		public void MergeFrom(JoystickInputManager.HardwareJoystickSource other)
		{
			if (other == null)
			{
				return;
			}
			if (other == this)
			{
				return;
			}
			if (other.buttonCount != this.buttonCount)
			{
				return;
			}
			float now = Rewired.ReInput.realTime;
			lock (this.syncRoot)
			{
				lock (other.syncRoot)
				{
					this.buttonLoopSet.Import(other.buttonLoopSet);
					// Each state is copied by round-tripping through the report encoding, so every
					// field in the shared layout is transferred. The timestamp written here is
					// never read back by ReadState.
					this.WriteState(other.bufferedState, now, this.scratchReport);
					this.ReadState(this.scratchReport, this.bufferedState);
					this.WriteState(other.polledState, now, this.scratchReport);
					this.ReadState(this.scratchReport, this.polledState);
					// The new hat state is bound to this source's bufferedState but takes its axis
					// settings and contents from the other source. If the other source has no hat
					// state, the exposed state falls back to bufferedState.
					this.hatState = HatState.CreateIfValid(other.hatState, this.bufferedState);
					if (this.hatState != null)
					{
						this.activeState = this.hatState.State;
					}
					else
					{
						this.activeState = this.bufferedState;
					}
					this.processingEnabled = other.processingEnabled;
				}
			}
		}

		/// <summary>
		/// Snapshots bufferedState into a new HatState with the given axis range, zero and timeout,
		/// and replaces any earlier hat state.
		/// </summary>
		public void BeginAxisEvent(int axisMin, int axisMax, int axisZero, float eventTimeout)
		{
			this.hatState = new HatState(this.bufferedState, axisMin, axisMax, axisZero, eventTimeout);
			this.activeState = this.hatState.State;
		}

		/// <summary>
		/// Runs on the input thread. If the device read throws, the exception is swallowed and
		/// nothing is queued for this tick. The timestamp is taken after the read succeeds.
		/// </summary>
		private void OnThreadUpdate()
		{
			// The flag is checked before the lock is taken.
			if (!this.processingEnabled)
			{
				return;
			}
			float timestamp;
			lock (this.syncRoot)
			{
				try
				{
					this.InputSource.xEEsaCxHTQTGejPRDPtflzLfmpq(this.polledState);
					timestamp = Rewired.ReInput.realTime;
				}
				catch
				{
					return;
				}
				this.WriteState(this.polledState, timestamp, this.scratchReport);
				this.reportBuffer.Write(this.scratchReport, JoystickInputManager.HardwareJoystickSource.ReportSize);
			}
		}

		/// <summary>
		/// Drains all queued reports into target. Every report updates the button array and pushes
		/// each button's value, with that report's timestamp, into buttonLoopSet. Only the final
		/// report is decoded in full. Example: with three reports queued, the first two copy just
		/// the button bytes and the third calls ReadState. A press and release between frames still
		/// reaches SetValue as two values, while the other fields take only the newest report's
		/// values.
		/// </summary>
		private unsafe void ProcessBufferedReports(ControllerState target)
		{
			int bytesRead = this.reportBuffer.StartRead();
			// Counts down once per Read, so reportCount > 1 means more reports follow the current
			// one.
			int reportCount = bytesRead / JoystickInputManager.HardwareJoystickSource.ReportSize;
			if (reportCount == 0)
			{
				return;
			}
			bool[] buttons = target.DNgQAUIsUEflvvWNsBXYUNFQEd;
			while (this.reportBuffer.Read() > 0)
			{
				if (reportCount > 1)
				{
					for (int i = 0; i < this.buttonCount; i++)
					{
						// Compares each byte with zero, and only the first buttonCount bytes of
						// the block are read.
						buttons[i] = (this.readBuffer[i] != 0);
					}
				}
				else
				{
					this.ReadState(this.readBuffer, target);
				}
				float timestamp;
				fixed (byte* report = this.readBuffer)
				{
					// Must equal the offset where WriteState puts the timestamp. That is
					// ButtonBlockSize plus 136 bytes (34 ints of four bytes each).
					timestamp = *(float*)(report + JoystickInputManager.HardwareJoystickSource.TimestampOffset);
				}
				for (int j = 0; j < this.buttonCount; j++)
				{
					// Every button is pushed for every report, including buttons that did not
					// change.
					this.buttonLoopSet.SetValue(j, buttons[j], timestamp);
				}
				reportCount--;
			}
		}

		/// <summary>
		/// Decodes one report into target. The first ButtonBlockSize bytes are copied straight into
		/// the button array, then 34 ints are read in the exact order WriteState wrote them. Moving
		/// a field in one method but not the other shifts every later value.
		/// </summary>
		private unsafe void ReadState(byte[] buffer, ControllerState target)
		{
			fixed (byte* bytes = buffer)
			{
				int* cursor = (int*)bytes;
				int[] povPair = target.povs;
				int[] firstPair = target.EYGWuXpoaCfzOcTYUaGtwxAUNci;
				int[] secondPair = target.QcVTZtxeHQwaNPcTAeIfzzvMZDI;
				int[] fourthPair = target.rotpCZGSBGduUBUCXspYmxDMQhF;
				int[] fifthPair = target.UebXmpLoebtiDoRZzAqbiZHMohxr;
				fixed (bool* buttons = target.DNgQAUIsUEflvvWNsBXYUNFQEd)
				{
					// A raw byte copy into the bool array, one byte per bool, so the array needs
					// at least ButtonBlockSize entries.
					Marshal.Copy(buffer, 0, (IntPtr)((void*)buttons), JoystickInputManager.HardwareJoystickSource.ButtonBlockSize);
				}
				cursor = (int*)((byte*)cursor + JoystickInputManager.HardwareJoystickSource.ButtonBlockSize);
				// The group order is: two ints, nine ints, two ints, three ints, the two povs,
				// three ints, two ints, three ints, two ints and six ints.
				for (int i = 0; i < 2; i++)
				{
					firstPair[i] = *cursor;
					cursor = (int*)((byte*)cursor + 4);
				}
				target.NUCaNxgVagEzwkEgoBoJFQGAQsSC = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				target.bJZBsAuqnrWRnDuoDZBewZJpLCj = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				target.QGNWJfTSIwCAawMeYcSObsMPyZM = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				target.JlBpNSYbRBLIzyjpBDCUzCQhIqg = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				target.hQedSJfALELFiXuWmtAHBCjIJnD = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				target.EMvclaFTUWopFnPrpLhVSxASnsqF = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				target.jUVKmjJAnSiqRggvkeLmHQwGboba = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				target.PYptWDbhRiAljHzNWMsmkJfcElA = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				target.wtJGiEWqYlCYzHYrcJEmjqEhCNR = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				for (int i = 0; i < 2; i++)
				{
					secondPair[i] = *cursor;
					cursor = (int*)((byte*)cursor + 4);
				}
				target.CdGwsRUGLVZKQImiGoynqrhEZPf = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				target.KllFgVJrcKmLFTbJCFdAgFDZDSuC = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				target.BaCaJBufGDVnRpWVuQPIYeQTVsQ = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				for (int j = 0; j < 2; j++)
				{
					povPair[j] = *cursor;
					cursor = (int*)((byte*)cursor + 4);
				}
				target.RKtDITexnLufQQCZrrWOIIUOaSQ = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				target.SreAIKZsNCoznRLfkpVEnulltvl = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				target.FIhacHcGaBnGVYBSSZGlJfCAJwMX = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				for (int i = 0; i < 2; i++)
				{
					fourthPair[i] = *cursor;
					cursor = (int*)((byte*)cursor + 4);
				}
				target.MLdMxHcAijYIFHyKZPKFcOHdBaS = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				target.UTKxOHEwmuzpdWAYCjxSbEfeheM = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				target.nFEZKUoVtkujMjsMKfNPzhhfdMHi = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				for (int i = 0; i < 2; i++)
				{
					fifthPair[i] = *cursor;
					cursor = (int*)((byte*)cursor + 4);
				}
				target.nHaoXdsraatCoDtLegUiRhkCkGN = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				target.qpQJkzsZrhGTZkWbWpieIQFqGSb = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				target.LRHqaAfjozAjmgJnVxxaaaaJSQQ = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				target.uvkilKFKXPGJCZNDTCjUosVWKCL = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				target.MuiqSPaddxEAhEMbTdFLhbEYaTsE = *cursor;
				cursor = (int*)((byte*)cursor + 4);
				target.KlquiVgOOrwBXRlYieHdXRbPFMU = *cursor;
				cursor = (int*)((byte*)cursor + 4);
			}
		}

		/// <summary>
		/// Encodes source as one report: the button block, then 34 four-byte ints, then a float
		/// timestamp. That is ButtonBlockSize + 140 bytes, which buffer and the report
		/// size ReportSize must be able to hold. Adding a field here requires the
		/// same change in ReadState, ResetState and the timestamp offset.
		/// </summary>
		private unsafe void WriteState(ControllerState source, float timestamp, byte[] buffer)
		{
			fixed (byte* bytes = buffer)
			{
				int* cursor = (int*)bytes;
				int[] povPair = source.povs;
				int[] firstPair = source.EYGWuXpoaCfzOcTYUaGtwxAUNci;
				int[] secondPair = source.QcVTZtxeHQwaNPcTAeIfzzvMZDI;
				int[] fourthPair = source.rotpCZGSBGduUBUCXspYmxDMQhF;
				int[] fifthPair = source.UebXmpLoebtiDoRZzAqbiZHMohxr;
				fixed (bool* buttons = source.DNgQAUIsUEflvvWNsBXYUNFQEd)
				{
					Marshal.Copy((IntPtr)((void*)buttons), buffer, 0, JoystickInputManager.HardwareJoystickSource.ButtonBlockSize);
				}
				cursor = (int*)((byte*)cursor + JoystickInputManager.HardwareJoystickSource.ButtonBlockSize);
				for (int i = 0; i < 2; i++)
				{
					*cursor = firstPair[i];
					cursor = (int*)((byte*)cursor + 4);
				}
				*cursor = source.NUCaNxgVagEzwkEgoBoJFQGAQsSC;
				cursor = (int*)((byte*)cursor + 4);
				*cursor = source.bJZBsAuqnrWRnDuoDZBewZJpLCj;
				cursor = (int*)((byte*)cursor + 4);
				*cursor = source.QGNWJfTSIwCAawMeYcSObsMPyZM;
				cursor = (int*)((byte*)cursor + 4);
				*cursor = source.JlBpNSYbRBLIzyjpBDCUzCQhIqg;
				cursor = (int*)((byte*)cursor + 4);
				*cursor = source.hQedSJfALELFiXuWmtAHBCjIJnD;
				cursor = (int*)((byte*)cursor + 4);
				*cursor = source.EMvclaFTUWopFnPrpLhVSxASnsqF;
				cursor = (int*)((byte*)cursor + 4);
				*cursor = source.jUVKmjJAnSiqRggvkeLmHQwGboba;
				cursor = (int*)((byte*)cursor + 4);
				*cursor = source.PYptWDbhRiAljHzNWMsmkJfcElA;
				cursor = (int*)((byte*)cursor + 4);
				*cursor = source.wtJGiEWqYlCYzHYrcJEmjqEhCNR;
				cursor = (int*)((byte*)cursor + 4);
				for (int i = 0; i < 2; i++)
				{
					*cursor = secondPair[i];
					cursor = (int*)((byte*)cursor + 4);
				}
				*cursor = source.CdGwsRUGLVZKQImiGoynqrhEZPf;
				cursor = (int*)((byte*)cursor + 4);
				*cursor = source.KllFgVJrcKmLFTbJCFdAgFDZDSuC;
				cursor = (int*)((byte*)cursor + 4);
				*cursor = source.BaCaJBufGDVnRpWVuQPIYeQTVsQ;
				cursor = (int*)((byte*)cursor + 4);
				for (int j = 0; j < 2; j++)
				{
					*cursor = povPair[j];
					cursor = (int*)((byte*)cursor + 4);
				}
				*cursor = source.RKtDITexnLufQQCZrrWOIIUOaSQ;
				cursor = (int*)((byte*)cursor + 4);
				*cursor = source.SreAIKZsNCoznRLfkpVEnulltvl;
				cursor = (int*)((byte*)cursor + 4);
				*cursor = source.FIhacHcGaBnGVYBSSZGlJfCAJwMX;
				cursor = (int*)((byte*)cursor + 4);
				for (int i = 0; i < 2; i++)
				{
					*cursor = fourthPair[i];
					cursor = (int*)((byte*)cursor + 4);
				}
				*cursor = source.MLdMxHcAijYIFHyKZPKFcOHdBaS;
				cursor = (int*)((byte*)cursor + 4);
				*cursor = source.UTKxOHEwmuzpdWAYCjxSbEfeheM;
				cursor = (int*)((byte*)cursor + 4);
				*cursor = source.nFEZKUoVtkujMjsMKfNPzhhfdMHi;
				cursor = (int*)((byte*)cursor + 4);
				for (int i = 0; i < 2; i++)
				{
					*cursor = fifthPair[i];
					cursor = (int*)((byte*)cursor + 4);
				}
				*cursor = source.nHaoXdsraatCoDtLegUiRhkCkGN;
				cursor = (int*)((byte*)cursor + 4);
				*cursor = source.qpQJkzsZrhGTZkWbWpieIQFqGSb;
				cursor = (int*)((byte*)cursor + 4);
				*cursor = source.LRHqaAfjozAjmgJnVxxaaaaJSQQ;
				cursor = (int*)((byte*)cursor + 4);
				*cursor = source.uvkilKFKXPGJCZNDTCjUosVWKCL;
				cursor = (int*)((byte*)cursor + 4);
				*cursor = source.MuiqSPaddxEAhEMbTdFLhbEYaTsE;
				cursor = (int*)((byte*)cursor + 4);
				*cursor = source.KlquiVgOOrwBXRlYieHdXRbPFMU;
				cursor = (int*)((byte*)cursor + 4);
				*(float*)cursor = timestamp;
				cursor = (int*)((byte*)cursor + 4);
			}
		}

		private void ClearBuffers()
		{
			// Holding syncRoot keeps a poll from writing polledState or queuing a report in the
			// middle of the reset.
			lock (this.syncRoot)
			{
				this.reportBuffer.Clear();
				this.ResetState(this.polledState);
				this.ResetState(this.bufferedState);
			}
		}

		/// <summary>
		/// Zeroes every field of the report layout except the two povs, which are set to -1. A null
		/// target is ignored. It must cover the same fields as WriteState and ReadState, or a reset
		/// leaves stale values that the next encode carries forward.
		/// </summary>
		private void ResetState(ControllerState target)
		{
			if (target == null)
			{
				return;
			}
			Array.Clear(target.DNgQAUIsUEflvvWNsBXYUNFQEd, 0, JoystickInputManager.HardwareJoystickSource.ButtonBlockSize);
			Array.Clear(target.EYGWuXpoaCfzOcTYUaGtwxAUNci, 0, 2);
			target.NUCaNxgVagEzwkEgoBoJFQGAQsSC = 0;
			target.bJZBsAuqnrWRnDuoDZBewZJpLCj = 0;
			target.QGNWJfTSIwCAawMeYcSObsMPyZM = 0;
			target.JlBpNSYbRBLIzyjpBDCUzCQhIqg = 0;
			target.hQedSJfALELFiXuWmtAHBCjIJnD = 0;
			target.EMvclaFTUWopFnPrpLhVSxASnsqF = 0;
			target.jUVKmjJAnSiqRggvkeLmHQwGboba = 0;
			target.PYptWDbhRiAljHzNWMsmkJfcElA = 0;
			target.wtJGiEWqYlCYzHYrcJEmjqEhCNR = 0;
			Array.Clear(target.QcVTZtxeHQwaNPcTAeIfzzvMZDI, 0, 2);
			target.CdGwsRUGLVZKQImiGoynqrhEZPf = 0;
			target.KllFgVJrcKmLFTbJCFdAgFDZDSuC = 0;
			target.BaCaJBufGDVnRpWVuQPIYeQTVsQ = 0;
			for (int i = 0; i < 2; i++)
			{
				// The povs reset to -1 rather than 0, so a cleared state differs from one whose
				// povs read 0.
				target.povs[i] = -1;
			}
			target.RKtDITexnLufQQCZrrWOIIUOaSQ = 0;
			target.SreAIKZsNCoznRLfkpVEnulltvl = 0;
			target.FIhacHcGaBnGVYBSSZGlJfCAJwMX = 0;
			Array.Clear(target.rotpCZGSBGduUBUCXspYmxDMQhF, 0, 2);
			target.MLdMxHcAijYIFHyKZPKFcOHdBaS = 0;
			target.UTKxOHEwmuzpdWAYCjxSbEfeheM = 0;
			target.nFEZKUoVtkujMjsMKfNPzhhfdMHi = 0;
			Array.Clear(target.UebXmpLoebtiDoRZzAqbiZHMohxr, 0, 2);
			target.nHaoXdsraatCoDtLegUiRhkCkGN = 0;
			target.qpQJkzsZrhGTZkWbWpieIQFqGSb = 0;
			target.LRHqaAfjozAjmgJnVxxaaaaJSQQ = 0;
			target.uvkilKFKXPGJCZNDTCjUosVWKCL = 0;
			target.MuiqSPaddxEAhEMbTdFLhbEYaTsE = 0;
			target.KlquiVgOOrwBXRlYieHdXRbPFMU = 0;
		}

		/// <summary>
		/// An explicit Dispose also disables processing and clears the buffers, while the finalizer
		/// path only unsubscribes.
		/// </summary>
		public void Dispose()
		{
			this.Dispose3(true);
			GC.SuppressFinalize(this);
		}

		~HardwareJoystickSource()
		{
			this.Dispose3(false);
		}

		protected virtual void Dispose3(bool disposing)
		{
			// Repeated calls do nothing once isDisposed is set.
			if (this.isDisposed)
			{
				return;
			}
			if (disposing)
			{
				this.DisableProcessing();
			}
			// Removes the handler from whichever input thread is current now. This undoes the
			// subscription only if it is the same thread that was current at construction.
			if (InputThreadManager.CurrentInputThread != null)
			{
				InputThreadManager.CurrentInputThread.ThreadUpdateEvent -= this.OnThreadUpdate;
			}
			this.isDisposed = true;
		}

	}

	private partial class HatState {
		/// <summary>
		/// Allocated as a new ControllerState, separate from the state given to the constructor,
		/// and exposed through State as the owner's active state.
		/// </summary>
		private ControllerState currentState;

		/// <summary>
		/// Captured from the state passed to the public constructor when the hat state is created.
		/// </summary>
		private ControllerSnapshot snapshot;

		private int axisMin;

		private int axisMax;

		private int axisZero;

		private float eventTimeout;

		public ControllerState State
		{
			get
			{
				return this.currentState;
			}
		}

		/// <summary>
		/// Returns null when either argument is null, and MergeFrom treats that result as having no
		/// hat state.
		/// </summary>
		public static HatState CreateIfValid(HatState source, ControllerState state)
		{
			if (source == null || state == null)
			{
				return null;
			}
			return new HatState(source, state);
		}

		/// <summary>
		/// The chained constructor first stores the axis settings, then the given state is
		/// snapshotted and a fresh current state is allocated.
		/// </summary>
		public HatState(ControllerState state, int axisMin, int axisMax, int axisZero, float eventTimeout)
		: this(axisMin, axisMax, axisZero, eventTimeout)
		{
			this.snapshot = new ControllerSnapshot(state);
			this.currentState = new ControllerState();
		}

		/// <summary>
		/// Builds a hat state over state using source's axis settings, then copies source's
		/// contents in through CopyFrom.
		/// </summary>
		private HatState(HatState source, ControllerState state)
		: this(state, source.axisMin, source.axisMax, source.axisZero, source.eventTimeout)
		{
			this.CopyFrom(source);
		}

		/// <summary>
		/// Stores only the axis settings, with axisTimeout kept as eventTimeout.
		/// </summary>
		private HatState(int axisMin, int axisMax, int axisZero, float axisTimeout)
		{
			this.axisMin = axisMin;
			this.axisMax = axisMax;
			this.axisZero = axisZero;
			this.eventTimeout = axisTimeout;
		}
	}
}
