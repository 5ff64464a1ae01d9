/*
 * Turns raw controller state into normalized values and packed input reports.
 * ControllerStateMapper wraps a ButtonUpdateList in an InputStateDelta. On each ApplyState call it
 * asks that wrapper for a delta, rescales every pending axis into ±65535 and copies button flags
 * from the live state into its own output list. That output list is cleared once no change has
 * arrived within the timeout. WriteInputReport separately writes a ButtonUpdateList into a
 * LowLevelInputEvent's raw buffer as a timestamp, bit-packed buttons, a fixed sequence of float
 * axes and two hat ints.
 */
using Rewired;
using Rewired.Utils;
using System;

internal partial class DirectInputManager : PlatformInputManager, IDirectInputPlatform
{
	private partial class ButtonStateTracker : System.IDisposable
	{
		public partial class ButtonSnapshotBuffer
		{
			public unsafe static void WriteInputReport(ButtonUpdateList state, double timestamp, LowLevelInputEvent inputEvent)
			{
				int[] buttonBits = state.ButtonBits;
				int[] leftStickAxes = state.LeftStickAxes;
				int[] extraAxes = state.ExtraAxes;
				int[] axisValues = state.AxisValues;
				int[] axisDeltas = state.AxisDeltas;
				// All writes go through this raw pointer at offsets taken from the event, so each
				// offset plus its data must fit inside the event's buffer; the timestamp sits as a
				// double at byte 4.
				byte* buffer = (byte*)(void*)(IntPtr)inputEvent._buffer;
				*(double*)(buffer + 4) = timestamp;
				int bits = 0;
				int block = 0;
				int bit = 0;
				int buttonIndex;
				// Packs one bit per button into ints of EventQueueBatchSize bits, and a block is
				// stored only once it fills; with a batch size of 32, button index 33 lands in bit
				// 1 of block 1.
				for (buttonIndex = 0; buttonIndex < EventQueueCapacity; buttonIndex++)
				{
					if (state.ButtonStates[buttonIndex])
					{
						bits |= (1 << bit);
					}

					bit++;
					if (bit == EventQueueBatchSize)
					{
						((int*)(buffer + inputEvent.byteIndex_buttonsStart))[block] = bits;
						bit = 0;
						bits = 0;
						block++;
					}
				}

				// Axes are written as consecutive floats in this exact order, 32 in all, so a
				// reader locates each axis purely by position; reordering these lines changes what
				// every later slot means.
				float* axis = (float*)(buffer + inputEvent.byteIndex_axesStart);
				int leftStickIndex;
				for (leftStickIndex = 0; leftStickIndex < 2; leftStickIndex++)
				{
					*axis = NormalizeAxis(leftStickAxes[leftStickIndex]);
					axis++;
				}

				*axis = NormalizeAxis(state.DpadX);
				axis++;
				*axis = NormalizeAxis(state.DpadY);
				axis++;
				*axis = NormalizeAxis(state.Brake);
				axis++;
				*axis = NormalizeAxis(state.Clutch);
				axis++;
				*axis = NormalizeAxis(state.MotionY);
				axis++;
				*axis = NormalizeAxis(state.MotionZ);
				axis++;
				*axis = NormalizeAxis(state.Lever);
				axis++;
				*axis = NormalizeAxis(state.HatAxisX);
				axis++;
				*axis = NormalizeAxis(state.HatAxisY);
				axis++;
				int extraIndex;
				for (extraIndex = 0; extraIndex < 2; extraIndex++)
				{
					*axis = NormalizeAxis(extraAxes[extraIndex]);
					axis++;
				}

				*axis = NormalizeAxis(state.Fader);
				axis++;
				*axis = NormalizeAxis(state.Gear);
				axis++;
				*axis = NormalizeAxis(state.Accelerator);
				axis++;
				*axis = NormalizeAxis(state.AxisRightY);
				axis++;
				*axis = NormalizeAxis(state.AxisTriggerLeft);
				axis++;
				*axis = NormalizeAxis(state.AxisTriggerRight);
				axis++;
				int valueIndex;
				for (valueIndex = 0; valueIndex < 2; valueIndex++)
				{
					*axis = NormalizeAxis(axisValues[valueIndex]);
					axis++;
				}

				*axis = NormalizeAxis(state.ExtraX);
				axis++;
				*axis = NormalizeAxis(state.Accelerometer);
				axis++;
				*axis = NormalizeAxis(state.Compass);
				axis++;
				int deltaIndex;
				for (deltaIndex = 0; deltaIndex < 2; deltaIndex++)
				{
					*axis = NormalizeAxis(axisDeltas[deltaIndex]);
					axis++;
				}

				*axis = NormalizeAxis(state.Spinner);
				axis++;
				*axis = NormalizeAxis(state.Dial);
				axis++;
				*axis = NormalizeAxis(state.Slider);
				axis++;
				*axis = NormalizeAxis(state.AxisLeftX);
				axis++;
				*axis = NormalizeAxis(state.AxisLeftY);
				axis++;
				*axis = NormalizeAxis(state.AxisRightX);
				axis++;
				// Hat slots take the first two ButtonBits entries as raw ints, without
				// normalization.
				int* hat = (int*)(buffer + inputEvent.byteIndex_hatsStart);
				for (int hatIndex = 0; hatIndex < 2; hatIndex++)
				{
					*hat = buttonBits[hatIndex];
					hat++;
				}
			}
		}
	}

	private class ControllerStateMapper
	{
		/// <summary>
		/// The normalized result handed out through State; ApplyState overwrites it in place, so
		/// holders of the reference see every update.
		/// </summary>
		private ButtonUpdateList outputState;

		/// <summary>
		/// Wraps the live source list and supplies the pending changes and their timestamp.
		/// </summary>
		private InputStateDelta stateBuffer;

		/// <summary>
		/// Raw axis range that NormalizeAxis maps from.
		/// </summary>
		private int axisMin;

		private int axisMax;

		private int axisZero;

		/// <summary>
		/// Seconds without a pending change after which ApplyState clears the output.
		/// </summary>
		private float eventTimeout;

		public ButtonUpdateList State
		{
			get{return outputState;}

		}

		/// <summary>
		/// Clones a mapper onto a different source list, returning null instead of throwing when
		/// either argument is missing.
		/// </summary>
		public static ControllerStateMapper Create(ControllerStateMapper source, ButtonUpdateList state)
		{
			if (source == null || state == null)
			{
				return null;
			}

			return new ControllerStateMapper(source, state);
		}

		/// <summary>
		/// Builds a fresh delta tracker around the given list and an empty output list.
		/// </summary>
		public ControllerStateMapper(ButtonUpdateList state, int axisMin, int axisMax, int axisZero, float eventTimeout) : this(axisMin, axisMax, axisZero, eventTimeout)
		{
			stateBuffer = new InputStateDelta(state);
			outputState = new ButtonUpdateList();
		}

		/// <summary>
		/// Chains through the public constructor to get a new tracker and output for the given
		/// state, then copies the source's output, tracker contents and settings over them.
		/// </summary>
		private ControllerStateMapper(ControllerStateMapper source, ButtonUpdateList state) : this(state, source.axisMin, source.axisMax, source.axisZero, source.eventTimeout)
		{
			CopyFrom(source);
		}

		private ControllerStateMapper(int axisMin, int axisMax, int axisZero, float axisTimeout)
		{
			this.axisMin = axisMin;
			this.axisMax = axisMax;
			this.axisZero = axisZero;
			eventTimeout = axisTimeout;
		}

		/// <summary>
		/// Call once per update with a monotonically meaningful time, since the timeout compares it
		/// against the tracker's last timestamp.
		/// </summary>
		public void ApplyState(double currentTime)
		{
			stateBuffer.ComputeDelta(currentTime);
			if (!stateBuffer.HasPendingState)
			{
				// With no change pending, the output keeps its last values until the timeout
				// passes; e.g. a timestamp of 2.0 and a timeout of 0.5 clear it once currentTime
				// reaches 2.5.
				if (currentTime >= stateBuffer.Timestamp + eventTimeout)
				{
					outputState.ClearState();
				}

				return;
			}

			ButtonUpdateList pending = stateBuffer.PendingState;
			ButtonUpdateList current = stateBuffer.CurrentState2;
			outputState.AxisLeftX = NormalizeAxis(pending.AxisLeftX);
			outputState.AxisLeftY = NormalizeAxis(pending.AxisLeftY);
			outputState.AxisRightX = NormalizeAxis(pending.AxisRightX);
			outputState.AxisRightY = NormalizeAxis(pending.AxisRightY);
			outputState.AxisTriggerLeft = NormalizeAxis(pending.AxisTriggerLeft);
			outputState.AxisTriggerRight = NormalizeAxis(pending.AxisTriggerRight);
			// These loops are bounded by the output arrays' lengths, so each pending array must be
			// at least as long.
			for (int i = 0; i < outputState.AxisValues.Length; i++)
			{
				outputState.AxisValues[i] = NormalizeAxis(pending.AxisValues[i]);
			}

			for (int i = 0; i < outputState.ButtonBits.Length; i++)
			{
				outputState.ButtonBits[i] = NormalizeAxis(pending.ButtonBits[i]);
			}

			for (int i = 0; i < outputState.ButtonStates.Length; i++)
			{
				// Button flags come from the live state, not the pending delta, and are copied
				// unscaled.
				outputState.ButtonStates[i] = current.ButtonStates[i];
			}

			outputState.Spinner = NormalizeAxis(pending.Spinner);
			outputState.Dial = NormalizeAxis(pending.Dial);
			outputState.Slider = NormalizeAxis(pending.Slider);
			outputState.Lever = NormalizeAxis(pending.Lever);
			outputState.HatAxisX = NormalizeAxis(pending.HatAxisX);
			outputState.HatAxisY = NormalizeAxis(pending.HatAxisY);
			for (int i = 0; i < outputState.AxisDeltas.Length; i++)
			{
				outputState.AxisDeltas[i] = NormalizeAxis(pending.AxisDeltas[i]);
			}

			outputState.DpadX = NormalizeAxis(pending.DpadX);
			outputState.DpadY = NormalizeAxis(pending.DpadY);
			outputState.Brake = NormalizeAxis(pending.Brake);
			outputState.Clutch = NormalizeAxis(pending.Clutch);
			outputState.MotionY = NormalizeAxis(pending.MotionY);
			outputState.MotionZ = NormalizeAxis(pending.MotionZ);
			for (int i = 0; i < outputState.LeftStickAxes.Length; i++)
			{
				outputState.LeftStickAxes[i] = NormalizeAxis(pending.LeftStickAxes[i]);
			}

			outputState.Fader = NormalizeAxis(pending.Fader);
			outputState.Gear = NormalizeAxis(pending.Gear);
			outputState.Accelerator = NormalizeAxis(pending.Accelerator);
			outputState.ExtraX = NormalizeAxis(pending.ExtraX);
			outputState.Accelerometer = NormalizeAxis(pending.Accelerometer);
			outputState.Compass = NormalizeAxis(pending.Compass);
			for (int i = 0; i < outputState.ExtraAxes.Length; i++)
			{
				outputState.ExtraAxes[i] = NormalizeAxis(pending.ExtraAxes[i]);
			}
		}

		/// <summary>
		/// Copies into this instance's existing objects rather than sharing the source's
		/// references.
		/// </summary>
		public void CopyFrom(ControllerStateMapper source)
		{
			outputState.CopyFrom(source.outputState);
			stateBuffer.CopyFrom(source.stateBuffer);
			axisMin = source.axisMin;
			axisMax = source.axisMax;
			axisZero = source.axisZero;
			eventTimeout = source.eventTimeout;
		}

		/// <summary>
		/// Rescales a raw value from axisMin..axisMax to -65535..65535; with a range of 0..65535
		/// the two ends map to -65535 and 65535.
		/// </summary>
		private int NormalizeAxis(int value)
		{
			return MathTools.ValueInNewRange(value, axisMin, axisMax, -65535, 65535);
		}
	}

	private partial class InputStateDelta
	{
		private double ElapsedTime;

		private ButtonUpdateList CurrentState;

		private ButtonUpdateList PreviousState;

		private ButtonUpdateList DeltaState;

		private bool HasChanges;

		private double LastElapsedTime;

		public ButtonUpdateList CurrentState2
		{
			get{return CurrentState;}

		}

		public ButtonUpdateList PendingState
		{
			get{return DeltaState;}

		}

		public bool HasPendingState
		{
			get{return HasChanges;}

		}

		public double Timestamp
		{
			get{return LastElapsedTime;}

		}

		/// <summary>
		/// Keeps a reference to the caller's list rather than a copy, so later changes to it are
		/// visible to the tracker.
		/// </summary>
		public InputStateDelta(ButtonUpdateList sourceState)
		{
			CurrentState = sourceState;
			PreviousState = new ButtonUpdateList();
			DeltaState = new ButtonUpdateList();
		}
	}
}
