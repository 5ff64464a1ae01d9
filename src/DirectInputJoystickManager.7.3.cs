/*
 * Turns raw controller readings into low-level input events. AxisCalibrator refreshes an
 * InputStateDelta snapshot on each ApplyStateUpdate call and rescales every raw axis from the
 * device's minimum–maximum range into -65535..65535. It also copies the button booleans unchanged
 * into a ControllerState that it owns. WriteEventBuffer then writes such a state into an event's
 * unmanaged buffer: a timestamp, packed button bits, normalized float axes in a fixed order, and
 * two hat words. InputStateDelta keeps a reference to the live source state plus two states it
 * creates, and AxisCalibrator reads them through ActiveState and PreviousState.
 */
using System;
using Rewired;
using Rewired.Hid;
using Rewired.Utils;
using Rewired.Utils.Interfaces;
using UnityEngine;

internal partial class DirectInputJoystickManager : PlatformInputManager, IPlatformInputSource
{
    private partial class InputQueueHandle : IDisposable
    {
        public partial class ControllerState
        {
            /// <summary>
            /// Writes by raw pointer offsets taken from inputEvent, so the buffer must already be
            /// large enough for every section the event's byte indices describe.
            /// </summary>
            public static unsafe void WriteEventBuffer(ControllerState state, double timestamp, LowLevelInputEvent inputEvent)
            {
                // Only the first two entries of each of these arrays are written below.
                int[] buttonBits = state.ButtonBits;

                int[] stickAxes = state.StickAxes;

                int[] quaternaryAxes = state.QuaternaryAxes;

                int[] axisValues = state.AxisValues;

                int[] pedalAxes = state.PedalAxes;

                *(double*)((byte*)inputEvent._buffer + 4) = timestamp;

                // Button flags are packed LSB-first, so button i lands at bit i % EventBatchSize
                // of word i / EventBatchSize; with a batch size of 32, button 33 would be bit 1 of
                // word 1.
                int buttonMask = 0;

                int wordIndex = 0;

                int bitIndex = 0;

                for (int i = 0; i < QueueCapacity; i++)
                {
                    if (state.ButtonStates[i])
                    {
                        buttonMask |= 1 << bitIndex;
                    }

                    bitIndex++;

                    // A word is stored each time a batch of bits is complete, and the mask and bit
                    // position restart for the next word.
                    if (bitIndex == EventBatchSize)
                    {
                        ((int*)((byte*)inputEvent._buffer + inputEvent.byteIndex_buttonsStart))[wordIndex] = buttonMask;

                        bitIndex = 0;

                        buttonMask = 0;

                        wordIndex++;
                    }
                }

                // axis walks the float area one slot at a time, so the order of the writes below
                // decides which slot holds which value; 32 floats are written in all, and
                // reordering or dropping one shifts every later slot.
                float* axis = (float*)((byte*)inputEvent._buffer + inputEvent.byteIndex_axesStart);

                for (int i = 0; i < 2; i++)
                {
                    *axis = NormalizeAxis(stickAxes[i]);

                    axis++;
                }

                *axis = NormalizeAxis(state.LeftPedalAxis);

                axis++;

                *axis = NormalizeAxis(state.RightPedalAxis);

                axis++;

                *axis = NormalizeAxis(state.SideAxis);

                axis++;

                *axis = NormalizeAxis(state.LookAxis);

                axis++;

                *axis = NormalizeAxis(state.MoveAxis);

                axis++;

                *axis = NormalizeAxis(state.FireAxis);

                axis++;

                *axis = NormalizeAxis(state.RollAxis);

                axis++;

                *axis = NormalizeAxis(state.SideAxisV);

                axis++;

                *axis = NormalizeAxis(state.FocusAxis);

                axis++;

                for (int i = 0; i < 2; i++)
                {
                    *axis = NormalizeAxis(quaternaryAxes[i]);

                    axis++;
                }

                *axis = NormalizeAxis(state.AimAxisX);

                axis++;

                *axis = NormalizeAxis(state.AimAxisY);

                axis++;

                *axis = NormalizeAxis(state.CursorAxisX);

                axis++;

                *axis = NormalizeAxis(state.MainAxisW);

                axis++;

                *axis = NormalizeAxis(state.HandbrakeAxis);

                axis++;

                *axis = NormalizeAxis(state.BoostAxis);

                axis++;

                for (int i = 0; i < 2; i++)
                {
                    *axis = NormalizeAxis(axisValues[i]);

                    axis++;
                }

                *axis = NormalizeAxis(state.CursorAxisY);

                axis++;

                *axis = NormalizeAxis(state.FourthAxisV);

                axis++;

                *axis = NormalizeAxis(state.FourthAxisU);

                axis++;

                for (int i = 0; i < 2; i++)
                {
                    *axis = NormalizeAxis(pedalAxes[i]);

                    axis++;
                }

                *axis = NormalizeAxis(state.SideAxisX);

                axis++;

                *axis = NormalizeAxis(state.SideAxisY);

                axis++;

                *axis = NormalizeAxis(state.wIfLankLVggRIbaBOXigHblpigs);

                axis++;

                *axis = NormalizeAxis(state.MainAxisX);

                axis++;

                *axis = NormalizeAxis(state.BrakeAxis);

                axis++;

                *axis = NormalizeAxis(state.ClutchAxis);

                axis++;

                // The hat section receives the first two ButtonBits entries as plain ints, without
                // normalization.
                int* hat = (int*)((byte*)inputEvent._buffer + inputEvent.byteIndex_hatsStart);

                for (int i = 0; i < 2; i++)
                {
                    *hat = buttonBits[i];

                    hat++;
                }
            }
        }
    }

    /// <summary>
    /// Keeps a scaled copy of a source controller state, refreshed from an InputStateDelta and
    /// cleared once updates stop arriving for longer than eventTimeout.
    /// </summary>
    private class AxisCalibrator
    {
        /// <summary>
        /// Owned output state that ApplyStateUpdate fills and the State property exposes.
        /// </summary>
        private InputQueueHandle.ControllerState currentState;

        /// <summary>
        /// Wraps the caller's source state; ApplyStateUpdate reads from it, never from the source
        /// directly.
        /// </summary>
        private InputStateDelta sourceSnapshot;

        private int axisMinimum;

        private int axisMaximum;

        private int axisCenter;

        /// <summary>
        /// Grace period measured against CalibrationTime, in the same units as the time passed to
        /// ApplyStateUpdate.
        /// </summary>
        private float eventTimeout;

        public InputQueueHandle.ControllerState State => currentState;

        /// <summary>
        /// Returns null rather than throwing when either argument is missing.
        /// </summary>
        public static AxisCalibrator Create(AxisCalibrator source, InputQueueHandle.ControllerState state)
        {
            if (source == null || state == null)
            {
                return null;
            }

            return new AxisCalibrator(source, state);
        }

        /// <summary>
        /// The snapshot wraps the given state by reference, while the output state is a fresh,
        /// separate object.
        /// </summary>
        public AxisCalibrator(InputQueueHandle.ControllerState state, int axisMin, int axisMax, int axisZero, float eventTimeout)
            : this(axisMin, axisMax, axisZero, eventTimeout)
        {
            sourceSnapshot = new InputStateDelta(state);

            currentState = new InputQueueHandle.ControllerState();
        }

        /// <summary>
        /// Builds fresh snapshot and output objects around state, then CopyFrom overwrites them
        /// with source's current state, snapshot and range values.
        /// </summary>
        private AxisCalibrator(AxisCalibrator source, InputQueueHandle.ControllerState state)
            : this(state, source.axisMinimum, source.axisMaximum, source.axisCenter, source.eventTimeout)
        {
            CopyFrom(source);
        }

        private AxisCalibrator(int axisMin, int axisMax, int axisZero, float axisTimeout)
        {
            axisMinimum = axisMin;

            axisMaximum = axisMax;

            axisCenter = axisZero;

            eventTimeout = axisTimeout;
        }

        /// <summary>
        /// With a calibrated snapshot, every axis is rescaled into currentState; otherwise the last
        /// result is kept until the timeout passes and is then reset.
        /// </summary>
        public void ApplyStateUpdate(double time)
        {
            // Must run first, because IsCalibrated, PreviousState and CalibrationTime are read
            // straight afterwards.
            sourceSnapshot.ComputeDelta(time);

            if (sourceSnapshot.IsCalibrated)
            {
                // Axes are taken from PreviousState, which exposes the snapshot's Delta state,
                // while button booleans come from ActiveState, the live source.
                InputQueueHandle.ControllerState previous = sourceSnapshot.PreviousState;

                InputQueueHandle.ControllerState active = sourceSnapshot.ActiveState;

                currentState.MainAxisX = ScaleToRange(previous.MainAxisX);

                currentState.BrakeAxis = ScaleToRange(previous.BrakeAxis);

                currentState.ClutchAxis = ScaleToRange(previous.ClutchAxis);

                currentState.MainAxisW = ScaleToRange(previous.MainAxisW);

                currentState.HandbrakeAxis = ScaleToRange(previous.HandbrakeAxis);

                currentState.BoostAxis = ScaleToRange(previous.BoostAxis);

                int i;

                for (i = 0; i < currentState.AxisValues.Length; i++)
                {
                    currentState.AxisValues[i] = ScaleToRange(previous.AxisValues[i]);
                }

                for (i = 0; i < currentState.ButtonBits.Length; i++)
                {
                    // ButtonBits pass through the same range scaling as the axes before
                    // WriteEventBuffer emits them as hat words.
                    currentState.ButtonBits[i] = ScaleToRange(previous.ButtonBits[i]);
                }

                for (i = 0; i < currentState.ButtonStates.Length; i++)
                {
                    // Booleans are copied as they are; there is no range to map.
                    currentState.ButtonStates[i] = active.ButtonStates[i];
                }

                currentState.SideAxisX = ScaleToRange(previous.SideAxisX);

                currentState.SideAxisY = ScaleToRange(previous.SideAxisY);

                currentState.wIfLankLVggRIbaBOXigHblpigs = ScaleToRange(previous.wIfLankLVggRIbaBOXigHblpigs);

                currentState.RollAxis = ScaleToRange(previous.RollAxis);

                currentState.SideAxisV = ScaleToRange(previous.SideAxisV);

                currentState.FocusAxis = ScaleToRange(previous.FocusAxis);

                for (i = 0; i < currentState.PedalAxes.Length; i++)
                {
                    currentState.PedalAxes[i] = ScaleToRange(previous.PedalAxes[i]);
                }

                currentState.LeftPedalAxis = ScaleToRange(previous.LeftPedalAxis);

                currentState.RightPedalAxis = ScaleToRange(previous.RightPedalAxis);

                currentState.SideAxis = ScaleToRange(previous.SideAxis);

                currentState.LookAxis = ScaleToRange(previous.LookAxis);

                currentState.MoveAxis = ScaleToRange(previous.MoveAxis);

                currentState.FireAxis = ScaleToRange(previous.FireAxis);

                for (i = 0; i < currentState.StickAxes.Length; i++)
                {
                    currentState.StickAxes[i] = ScaleToRange(previous.StickAxes[i]);
                }

                currentState.AimAxisX = ScaleToRange(previous.AimAxisX);

                currentState.AimAxisY = ScaleToRange(previous.AimAxisY);

                currentState.CursorAxisX = ScaleToRange(previous.CursorAxisX);

                currentState.CursorAxisY = ScaleToRange(previous.CursorAxisY);

                currentState.FourthAxisV = ScaleToRange(previous.FourthAxisV);

                currentState.FourthAxisU = ScaleToRange(previous.FourthAxisU);

                for (i = 0; i < currentState.QuaternaryAxes.Length; i++)
                {
                    currentState.QuaternaryAxes[i] = ScaleToRange(previous.QuaternaryAxes[i]);
                }

                return;
            }

            // With CalibrationTime 10.0 and eventTimeout 0.5, a call at 10.3 keeps the previous
            // output and a call at 10.5 resets it.
            if (time < sourceSnapshot.CalibrationTime + eventTimeout)
            {
                return;
            }

            currentState.ResetState();
        }

        /// <summary>
        /// Copies into the existing state and snapshot objects through their own CopyFrom instead
        /// of replacing the references, so this instance keeps its own objects.
        /// </summary>
        public void CopyFrom(AxisCalibrator other)
        {
            currentState.CopyFrom(other.currentState);

            sourceSnapshot.CopyFrom(other.sourceSnapshot);

            axisMinimum = other.axisMinimum;

            axisMaximum = other.axisMaximum;

            axisCenter = other.axisCenter;

            eventTimeout = other.eventTimeout;
        }

        /// <summary>
        /// Maps a raw value from the configured axisMinimum..axisMaximum range onto -65535..65535
        /// via MathTools.ValueInNewRange.
        /// </summary>
        private int ScaleToRange(int value)
        {
            return MathTools.ValueInNewRange(value, axisMinimum, axisMaximum, -65535, 65535);
        }
    }

    private partial class InputStateDelta
    {
        /// <summary>
        /// PendingValue, Previous, ValueChanged and LastValue are set by snapshot logic outside
        /// this constructor; ValueChanged and LastValue surface as IsCalibrated and
        /// CalibrationTime.
        /// </summary>
        private double PendingValue;

        private InputQueueHandle.ControllerState Latest;

        private InputQueueHandle.ControllerState Previous;

        /// <summary>
        /// Exposed as PreviousState, and AxisCalibrator scales its axes from it.
        /// </summary>
        private InputQueueHandle.ControllerState Delta;

        private bool ValueChanged;

        private double LastValue;

        public InputQueueHandle.ControllerState ActiveState => Latest;

        /// <summary>
        /// Returns the Delta state, not the Previous field.
        /// </summary>
        public InputQueueHandle.ControllerState PreviousState => Delta;

        public bool IsCalibrated => ValueChanged;

        public double CalibrationTime => LastValue;

        /// <summary>
        /// Latest keeps the caller's object itself, so it tracks later changes to that source;
        /// Previous and Delta are new objects owned by this snapshot.
        /// </summary>
        public InputStateDelta(InputQueueHandle.ControllerState sourceState)
        {
            Latest = sourceState;

            Previous = new InputQueueHandle.ControllerState();

            Delta = new InputQueueHandle.ControllerState();
        }
    }
}
