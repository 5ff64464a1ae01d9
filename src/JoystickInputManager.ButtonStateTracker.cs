/*
 * Moves joystick button snapshots from a background input thread to the main update loop through a
 * ring buffer of fixed-size byte records. When an input thread exists, OnThreadUpdate polls the
 * source into previousReport and serializes it with a timestamp into a 268-byte record, writing it
 * under syncLock. UpdateButtons later drains the queued records and feeds each button value and
 * its timestamp into the per-update-loop button set. Nothing is polled until Enable is called, and
 * Disable stops polling and clears the reports.
 */
#pragma warning disable 0414
#pragma warning disable 0168
#pragma warning disable 0219

using System;
using Rewired;
using Rewired.Config;
using Rewired.Utils.Classes.Utility;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IDirectInputSource
{
	private partial class ButtonStateTracker : IDisposable
	{
		private const int LegacyReportVersion = 2;

		private const int CurrentReportVersion = 2;

		private const int ButtonStateCount = 128;

		private const int ZeroOffset = 0;

		/// <summary>
		/// The record's float timestamp fills the last four bytes, since 264 + 4 =
		/// ReportBufferSize.
		/// </summary>
		private const int FloatValueOffset = 264;

		private const int ReportBufferSize = 268;

		private readonly int buttonCount;

		private readonly ButtonLoopSet buttonLoopSet;

		private readonly DualRingReportBuffer reportBuffer;

		public readonly PlatformJoystick Source;

		private readonly InputReport currentReport;

		private AxisProcessor pendingTransition;

		private readonly InputReport previousReport;

		private readonly object syncLock;

		private byte[] readBufferBytes;

		private byte[] writeBufferBytes;

		private bool isEnabled;

		private InputReport activeState;

		private bool isDisposed;

		public bool[] ButtonStates => ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)buttonLoopSet).Current.effectiveValue;

		public InputReport CurrentState => activeState;

		public ButtonStateTracker(PlatformJoystick source, UpdateLoopSetting updateLoops)
		{
			Source = source;
			buttonCount = source.DeviceInfo.buttonCount;
			// This record size must match ReportBufferSize, the length written in OnThreadUpdate
			// and divided by in ProcessReadBuffer.
			reportBuffer = new DualRingReportBuffer(268, 25);
			buttonLoopSet = new ButtonLoopSet(updateLoops, buttonCount);
			readBufferBytes = reportBuffer.ReadBuffer;
			writeBufferBytes = new byte[ReportBufferSize];
			currentReport = new InputReport();
			activeState = currentReport;
			ResetReport(currentReport);
			previousReport = new InputReport();
			ResetReport(previousReport);
			syncLock = new object();
			if (InputThread.Instance != null)
			{
				InputThread.Instance.ThreadUpdateEvent += OnThreadUpdate;
			}
		}

		public void UpdateButtons()
		{
			((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)buttonLoopSet).SetUpdateLoop(ReInput.currentUpdateLoop);
			ProcessReadBuffer(currentReport);
			if (pendingTransition != null)
			{
				pendingTransition.Update2(ReInput.realTime);
			}
		}

		public void ClearFrameFlags()
		{
			((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)buttonLoopSet).Current.ClearWasTrueThisFrame();
		}

		public void Enable()
		{
			isEnabled = true;
		}

		public void Disable()
		{
			isEnabled = false;
			ClearReports();
		}

		public void ImportFrom(ButtonStateTracker other)
		{
			// The import is skipped when the trackers have different button counts, because their
			// button arrays would not line up.
			if (other == null || other == this || other.buttonCount != buttonCount)
			{
				return;
			}
			float realTime = ReInput.realTime;
			// Both locks are held so that neither tracker's input thread can overwrite its reports
			// mid-copy. Each report is copied by serializing the other tracker's report into
			// writeBufferBytes and reading it back.
			lock (syncLock)
			{
				lock (other.syncLock)
				{
					buttonLoopSet.Import(other.buttonLoopSet);
					WriteReport(other.currentReport, realTime, writeBufferBytes);
					ReadReport(writeBufferBytes, currentReport);
					WriteReport(other.previousReport, realTime, writeBufferBytes);
					ReadReport(writeBufferBytes, previousReport);
					pendingTransition = AxisProcessor.Create(other.pendingTransition, currentReport);
					if (pendingTransition != null)
					{
						activeState = pendingTransition.Output;
					}
					isEnabled = other.isEnabled;
				}
			}
		}

		public void StartPendingTransition(int first, int second, int third, float duration)
		{
			pendingTransition = new AxisProcessor(currentReport, first, second, third, duration);
			activeState = pendingTransition.Output;
		}

		private void OnThreadUpdate()
		{
			if (!isEnabled)
			{
				return;
			}
			float time;
			lock (syncLock)
			{
				try
				{
					Source.PollReport(previousReport);
					time = ReInput.realTime;
				}
				catch
				{
					// A failed poll drops this frame's record instead of queuing a partly filled
					// report.
					return;
				}
				WriteReport(previousReport, time, writeBufferBytes);
				reportBuffer.Write(writeBufferBytes, 268);
			}
		}

		private unsafe void ProcessReadBuffer(InputReport report)
		{
			// Records are 268 bytes each, so 804 queued bytes give three records.
			int pendingCount = reportBuffer.StartRead() / 268;
			if (pendingCount != 0)
			{
				bool[] buttons = report.buttons;
				while (reportBuffer.Read() > 0)
				{
					int index;
					// Intermediate records only update the button array, read straight from the
					// record's leading bytes. Only the last record is fully decoded, so the report
					// ends in the newest state while every button change in between still reaches
					// buttonLoopSet.
					if (pendingCount > 1)
					{
						for (index = 0; index < buttonCount; index++)
						{
							buttons[index] = readBufferBytes[index] != 0;
						}
					}
					else
					{
						ReadReport(readBufferBytes, report);
					}
					float timestamp;
					fixed (byte* ptr = readBufferBytes)
					{
						// Reads the timestamp that WriteReport stored at offset 264 of the record.
						timestamp = *(float*)(ptr + FloatValueOffset);
					}
					for (int i = 0; i < buttonCount; i++)
					{
						buttonLoopSet.SetValue(i, buttons[i], timestamp);
					}
					pendingCount--;
				}
			}
		}
	}
}
