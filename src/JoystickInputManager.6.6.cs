/*
 * Moves joystick state between ControllerState2 objects and a packed byte layout, and filters it
 * over time. ReadReports drains queued reports from ReportBuffer into PrimaryBuffer. While more
 * than one counted report remains, it takes only the button bytes; a lone or last counted report
 * is fully decoded by UnpackState. Each report's float timestamp goes with its buttons to
 * ButtonLoops. PackState writes the same layout UnpackState reads, with the timestamp appended.
 * ClearStates and the dispose path reset or tear down the mapping, and AxisFilter turns per-tick
 * deltas into a rescaled snapshot that resets after a quiet period.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils.Classes.Utility;
using UnityEngine;

internal partial class JoystickInputManager : PlatformInputManager, IDirectInputSource
{
	private partial class DirectInputMapping : IDisposable
	{
		private unsafe void ReadReports(ControllerState2 state)
		{
			// The report count is the bytes available divided by ReportBufferLength. For example,
			// three lengths' worth gives num2 = 3, so the first two reads update only buttons and
			// the third runs UnpackState. Less than one full report returns without touching
			// state.
			int num = ReportBuffer.StartRead();
			int num2;
			if ((num2 = num / ReportBufferLength) == 0)
			{
				return;
			}
			bool[] array = state.Buttons;
			while (ReportBuffer.Read() > 0)
			{
				int num3;
				if (num2 > 1)
				{
					// For a report that a later one will supersede, only the first SourceSequence
					// bytes are read as button flags, one byte per button, with nonzero meaning
					// pressed.
					for (num3 = 0; num3 < SourceSequence; num3++)
					{
						array[num3] = PrimaryBuffer[num3] != 0;
					}
				}
				else
				{
					UnpackState(PrimaryBuffer, state);
				}
				float num4;
				// The timestamp is read as a raw float at ReportOffsetStart. PackState places it
				// at byte ButtonCapacity + 136, so that offset must point at the same slot for a
				// round trip to hold.
				fixed (byte* ptr = PrimaryBuffer)
				{
					num4 = *(float*)(ptr + ReportOffsetStart);
				}
				// Every report, including a button-only one, passes each button's state and that
				// report's timestamp to ButtonLoops. This way button changes in superseded reports
				// still reach it.
				for (num3 = 0; num3 < SourceSequence; num3++)
				{
					ButtonLoops.SetValue(num3, array[num3], num4);
				}
				num2--;
			}
		}

		/// <summary>
		/// Decodes ButtonCapacity bytes copied straight into the bool array, then 34 ints in fixed
		/// order: Sliders, Axis1-9, Sliders2, Axis10-12, Hats, Axis13-15, Sliders3, Axis16-18,
		/// Sliders4, Axis19-24. The buffer must hold ButtonCapacity + 136 bytes, and state.Buttons
		/// at least ButtonCapacity entries.
		/// </summary>
		private unsafe void UnpackState(byte[] buffer, ControllerState2 state)
		{
			fixed (byte* ptr = buffer)
			{
				int* ptr2 = (int*)ptr;
				int[] hats = state.Hats;
				int[] sliders = state.Sliders;
				int[] sliders2 = state.Sliders2;
				int[] sliders3 = state.Sliders3;
				int[] sliders4 = state.Sliders4;
				fixed (bool* ptr3 = state.Buttons)
				{
					Marshal.Copy(buffer, 0, (IntPtr)ptr3, ButtonCapacity);
				}
				// The cursor advances through byte pointers, so the ints after the buttons are
				// read at byte offsets that need not be multiples of four.
				ptr2 = (int*)((byte*)ptr2 + ButtonCapacity);
				for (int i = 0; i < 2; i++)
				{
					sliders[i] = *ptr2;
					ptr2 = (int*)((byte*)ptr2 + 4);
				}
				state.Axis1 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				state.Axis2 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				state.Axis3 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				state.Axis4 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				state.Axis5 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				state.Axis6 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				state.Axis7 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				state.Axis8 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				state.Axis9 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				for (int j = 0; j < 2; j++)
				{
					sliders2[j] = *ptr2;
					ptr2 = (int*)((byte*)ptr2 + 4);
				}
				state.Axis10 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				state.Axis11 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				state.Axis12 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				for (int k = 0; k < 2; k++)
				{
					hats[k] = *ptr2;
					ptr2 = (int*)((byte*)ptr2 + 4);
				}
				state.Axis13 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				state.Axis14 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				state.Axis15 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				for (int l = 0; l < 2; l++)
				{
					sliders3[l] = *ptr2;
					ptr2 = (int*)((byte*)ptr2 + 4);
				}
				state.Axis16 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				state.Axis17 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				state.Axis18 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				for (int m = 0; m < 2; m++)
				{
					sliders4[m] = *ptr2;
					ptr2 = (int*)((byte*)ptr2 + 4);
				}
				state.Axis19 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				state.Axis20 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				state.Axis21 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				state.Axis22 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				state.Axis23 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				state.Axis24 = *ptr2;
				ptr2 = (int*)((byte*)ptr2 + 4);
			}
		}

		/// <summary>
		/// The inverse of UnpackState, field for field in the same order, plus a float timestamp at
		/// byte ButtonCapacity + 136, so the buffer needs ButtonCapacity + 140 bytes. Any change to
		/// the order in one method must be mirrored in the other.
		/// </summary>
		private unsafe void PackState(ControllerState2 state, float timestamp, byte[] buffer)
		{
			fixed (byte* ptr = buffer)
			{
				int* ptr2 = (int*)ptr;
				int[] hats = state.Hats;
				int[] sliders = state.Sliders;
				int[] sliders2 = state.Sliders2;
				int[] sliders3 = state.Sliders3;
				int[] sliders4 = state.Sliders4;
				fixed (bool* ptr3 = state.Buttons)
				{
					// Button bools are copied out as raw bytes, one per button, matching the
					// one-byte-per-button reads in ReadReports.
					Marshal.Copy((IntPtr)ptr3, buffer, 0, ButtonCapacity);
				}
				ptr2 = (int*)((byte*)ptr2 + ButtonCapacity);
				for (int i = 0; i < 2; i++)
				{
					*ptr2 = sliders[i];
					ptr2 = (int*)((byte*)ptr2 + 4);
				}
				*ptr2 = state.Axis1;
				ptr2 = (int*)((byte*)ptr2 + 4);
				*ptr2 = state.Axis2;
				ptr2 = (int*)((byte*)ptr2 + 4);
				*ptr2 = state.Axis3;
				ptr2 = (int*)((byte*)ptr2 + 4);
				*ptr2 = state.Axis4;
				ptr2 = (int*)((byte*)ptr2 + 4);
				*ptr2 = state.Axis5;
				ptr2 = (int*)((byte*)ptr2 + 4);
				*ptr2 = state.Axis6;
				ptr2 = (int*)((byte*)ptr2 + 4);
				*ptr2 = state.Axis7;
				ptr2 = (int*)((byte*)ptr2 + 4);
				*ptr2 = state.Axis8;
				ptr2 = (int*)((byte*)ptr2 + 4);
				*ptr2 = state.Axis9;
				ptr2 = (int*)((byte*)ptr2 + 4);
				for (int j = 0; j < 2; j++)
				{
					*ptr2 = sliders2[j];
					ptr2 = (int*)((byte*)ptr2 + 4);
				}
				*ptr2 = state.Axis10;
				ptr2 = (int*)((byte*)ptr2 + 4);
				*ptr2 = state.Axis11;
				ptr2 = (int*)((byte*)ptr2 + 4);
				*ptr2 = state.Axis12;
				ptr2 = (int*)((byte*)ptr2 + 4);
				for (int k = 0; k < 2; k++)
				{
					*ptr2 = hats[k];
					ptr2 = (int*)((byte*)ptr2 + 4);
				}
				*ptr2 = state.Axis13;
				ptr2 = (int*)((byte*)ptr2 + 4);
				*ptr2 = state.Axis14;
				ptr2 = (int*)((byte*)ptr2 + 4);
				*ptr2 = state.Axis15;
				ptr2 = (int*)((byte*)ptr2 + 4);
				for (int l = 0; l < 2; l++)
				{
					*ptr2 = sliders3[l];
					ptr2 = (int*)((byte*)ptr2 + 4);
				}
				*ptr2 = state.Axis16;
				ptr2 = (int*)((byte*)ptr2 + 4);
				*ptr2 = state.Axis17;
				ptr2 = (int*)((byte*)ptr2 + 4);
				*ptr2 = state.Axis18;
				ptr2 = (int*)((byte*)ptr2 + 4);
				for (int m = 0; m < 2; m++)
				{
					*ptr2 = sliders4[m];
					ptr2 = (int*)((byte*)ptr2 + 4);
				}
				*ptr2 = state.Axis19;
				ptr2 = (int*)((byte*)ptr2 + 4);
				*ptr2 = state.Axis20;
				ptr2 = (int*)((byte*)ptr2 + 4);
				*ptr2 = state.Axis21;
				ptr2 = (int*)((byte*)ptr2 + 4);
				*ptr2 = state.Axis22;
				ptr2 = (int*)((byte*)ptr2 + 4);
				*ptr2 = state.Axis23;
				ptr2 = (int*)((byte*)ptr2 + 4);
				*ptr2 = state.Axis24;
				ptr2 = (int*)((byte*)ptr2 + 4);
				*(float*)ptr2 = timestamp;
				ptr2 = (int*)((byte*)ptr2 + 4);
			}
		}

		private void ClearStates()
		{
			// Holding SyncLock keeps the buffer clear and both resets together. Other code taking
			// the same lock never sees queued reports next to a half-reset state.
			lock (SyncLock)
			{
				ReportBuffer.Clear();
				ResetState(SecondaryReport);
				ResetState(PrimaryReport);
			}
		}

		/// <summary>
		/// Zeroes the same fields UnpackState fills. A null state is ignored, so either report may
		/// be absent when ClearStates runs.
		/// </summary>
		private void ResetState(ControllerState2 state)
		{
			if (state == null)
			{
				return;
			}
			Array.Clear(state.Buttons, 0, ButtonCapacity);
			Array.Clear(state.Sliders, 0, 2);
			state.Axis1 = 0;
			state.Axis2 = 0;
			state.Axis3 = 0;
			state.Axis4 = 0;
			state.Axis5 = 0;
			state.Axis6 = 0;
			state.Axis7 = 0;
			state.Axis8 = 0;
			state.Axis9 = 0;
			Array.Clear(state.Sliders2, 0, 2);
			state.Axis10 = 0;
			state.Axis11 = 0;
			state.Axis12 = 0;
			for (int i = 0; i < 2; i++)
			{
				// Hats rest at -1 rather than 0, so a cleared state keeps 0 available as a real
				// hat value.
				state.Hats[i] = -1;
			}
			state.Axis13 = 0;
			state.Axis14 = 0;
			state.Axis15 = 0;
			Array.Clear(state.Sliders3, 0, 2);
			state.Axis16 = 0;
			state.Axis17 = 0;
			state.Axis18 = 0;
			Array.Clear(state.Sliders4, 0, 2);
			state.Axis19 = 0;
			state.Axis20 = 0;
			state.Axis21 = 0;
			state.Axis22 = 0;
			state.Axis23 = 0;
			state.Axis24 = 0;
		}

		public void Dispose()
		{
			ReleaseResources(disposing: true);
			// Full release is done here, so the finalizer is skipped.
			GC.SuppressFinalize(this);
		}

		~DirectInputMapping()
		{
			ReleaseResources(disposing: false);
		}

		/// <summary>
		/// IsDisposed makes repeat calls no-ops. DisableReading runs only on an explicit Dispose,
		/// while the event unsubscription runs on both paths.
		/// </summary>
		protected virtual void ReleaseResources(bool disposing)
		{
			if (!IsDisposed)
			{
				if (disposing)
				{
					DisableReading();
				}
				if (JoystickThreadHub.Instance != null)
				{
					JoystickThreadHub.Instance.ThreadUpdateEvent -= OnThreadUpdate;
				}
				IsDisposed = true;
			}
		}
	}

	private partial class AxisFilter
	{
		/// <summary>
		/// Output state rebuilt by UpdateState and exposed through CurrentState.
		/// </summary>
		private ControllerState2 Snapshot;

		private InputStateDelta Delta;

		/// <summary>
		/// Raw range given at construction and carried over to copies.
		/// </summary>
		private int RawMin;

		private int RawMax;

		/// <summary>
		/// Holds the axisZero constructor argument.
		/// </summary>
		private int Index;

		/// <summary>
		/// Quiet period, in the same units as the time passed to UpdateState, after the last change
		/// before Snapshot is reset.
		/// </summary>
		private float Value;

		public ControllerState2 CurrentState
		{
			get
			{
				return Snapshot;
			}
		}

		public static AxisFilter Create(AxisFilter source, ControllerState2 state)
		{
			// Returns null instead of throwing when either argument is null.
			if (source == null || state == null)
			{
				return null;
			}
			return new AxisFilter(source, state);
		}

		public AxisFilter(ControllerState2 state, int axisMin, int axisMax, int axisZero, float eventTimeout)
			: this(axisMin, axisMax, axisZero, eventTimeout)
		{
			Delta = new InputStateDelta(state);
			Snapshot = new ControllerState2();
		}

		/// <summary>
		/// Builds a copy over a new source state. It passes the source's settings through the
		/// public constructor, which gives it a fresh Delta and Snapshot, and CopyFrom(source) runs
		/// last.
		/// </summary>
		private AxisFilter(AxisFilter source, ControllerState2 state)
			: this(state, source.RawMin, source.RawMax, source.Index, source.Value)
		{
			CopyFrom(source);
		}

		private AxisFilter(int axisMin, int axisMax, int axisZero, float axisTimeout)
		{
			RawMin = axisMin;
			RawMax = axisMax;
			Index = axisZero;
			Value = axisTimeout;
		}

		/// <summary>
		/// Each tick computes a delta. With no change, Snapshot is kept until time reaches
		/// ChangeTime + Value and is then reset. For example, with ChangeTime 2.0 and Value 0.5, it
		/// holds at 2.4 and resets at 2.5.
		/// </summary>
		public void UpdateState(float time)
		{
			Delta.ComputeDelta(time);
			if (!Delta.HasChanges)
			{
				if (time >= Delta.ChangeTime + Value)
				{
					Snapshot.Reset();
				}
				return;
			}
			ControllerState2 activeState = Delta.DeltaState;
			ControllerState2 previousState = Delta.SourceState;
			Snapshot.Axis7 = RescaleAxis(activeState.Axis7);
			Snapshot.Axis8 = RescaleAxis(activeState.Axis8);
			// Buttons come from SourceState unscaled. Every other field is taken from DeltaState
			// and passed through RescaleAxis, hats included.
			for (int i = 0; i < Snapshot.Buttons.Length; i++)
			{
				Snapshot.Buttons[i] = previousState.Buttons[i];
			}
			// These loops run to the lengths of Snapshot's arrays, so the delta state's arrays
			// must be at least as long.
			for (int j = 0; j < Snapshot.Sliders.Length; j++)
			{
				Snapshot.Sliders[j] = RescaleAxis(activeState.Sliders[j]);
			}
			Snapshot.Axis1 = RescaleAxis(activeState.Axis1);
			Snapshot.Axis2 = RescaleAxis(activeState.Axis2);
			Snapshot.Axis3 = RescaleAxis(activeState.Axis3);
			Snapshot.Axis4 = RescaleAxis(activeState.Axis4);
			Snapshot.Axis5 = RescaleAxis(activeState.Axis5);
			Snapshot.Axis6 = RescaleAxis(activeState.Axis6);
			for (int k = 0; k < Snapshot.Sliders2.Length; k++)
			{
				Snapshot.Sliders2[k] = RescaleAxis(activeState.Sliders2[k]);
			}
			Snapshot.Axis9 = RescaleAxis(activeState.Axis9);
			Snapshot.Axis10 = RescaleAxis(activeState.Axis10);
			Snapshot.Axis11 = RescaleAxis(activeState.Axis11);
			Snapshot.Axis12 = RescaleAxis(activeState.Axis12);
			for (int l = 0; l < Snapshot.Hats.Length; l++)
			{
				Snapshot.Hats[l] = RescaleAxis(activeState.Hats[l]);
			}
			Snapshot.Axis13 = RescaleAxis(activeState.Axis13);
			Snapshot.Axis14 = RescaleAxis(activeState.Axis14);
			Snapshot.Axis15 = RescaleAxis(activeState.Axis15);
			for (int m = 0; m < Snapshot.Sliders3.Length; m++)
			{
				Snapshot.Sliders3[m] = RescaleAxis(activeState.Sliders3[m]);
			}
			Snapshot.Axis16 = RescaleAxis(activeState.Axis16);
			Snapshot.Axis17 = RescaleAxis(activeState.Axis17);
			Snapshot.Axis18 = RescaleAxis(activeState.Axis18);
			for (int n = 0; n < Snapshot.Sliders4.Length; n++)
			{
				Snapshot.Sliders4[n] = RescaleAxis(activeState.Sliders4[n]);
			}
			Snapshot.Axis19 = RescaleAxis(activeState.Axis19);
			Snapshot.Axis20 = RescaleAxis(activeState.Axis20);
			Snapshot.Axis21 = RescaleAxis(activeState.Axis21);
			Snapshot.Axis22 = RescaleAxis(activeState.Axis22);
			Snapshot.Axis23 = RescaleAxis(activeState.Axis23);
			Snapshot.Axis24 = RescaleAxis(activeState.Axis24);
		}
	}
}
