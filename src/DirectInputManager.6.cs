internal partial class DirectInputManager : Rewired.PlatformInputManager, IValueHolder
{
    private partial class InputInterpolator
    {
        /// <summary>
        /// Advances the interpolated State by one tick. The tracker is updated first, so every
        /// later read of HasChanged, ChangeTime, Delta and Current reflects this same time value.
        /// </summary>
        public void Advance(double time)
        {
            // This must run before the checks below. Otherwise HasChanged and Delta would still
            // describe the previous tick.
            Handle.Update2(time);

            // If nothing changed but the Deadzone window has not yet passed, neither branch writes
            // to State, so it keeps its last values until the window expires.
            if (!Handle.HasChanged)
            {
                // Clear the state once no change has been seen for long enough
                if (time >= Handle.ChangeTime + Deadzone)
                {
                    // Deadzone is compared against time values here. For example, with ChangeTime
                    // 2.0 and Deadzone 0.5, a call at 2.4 leaves State as it was, while a call at
                    // 2.5 clears it.
                    State.Reset();
                    return;
                }
            }
            else
            {
                // Axis-like fields take the change since the tracker's reference snapshot,
                // remapped by ScaleAxis. Button flags are the exception and are handled
                // separately.
                InputSnapshot delta = Handle.Delta;
                InputSnapshot current = Handle.Current;

                State.Axis22 = ScaleAxis(delta.Axis22);
                State.Axis23 = ScaleAxis(delta.Axis23);
                State.Axis24 = ScaleAxis(delta.Axis24);
                State.Axis13 = ScaleAxis(delta.Axis13);
                State.Axis14 = ScaleAxis(delta.Axis14);
                State.Axis15 = ScaleAxis(delta.Axis15);
                // Loop bounds come from State's arrays. The matching arrays in delta and current
                // must be at least as long, or indexing throws.
                for (int i = 0; i < State.AxisBuffer.Length; i++)
                {
                    State.AxisBuffer[i] = ScaleAxis(delta.AxisBuffer[i]);
                }
                for (int i = 0; i < State.HatValues.Length; i++)
                {
                    State.HatValues[i] = ScaleAxis(delta.HatValues[i]);
                }
                for (int i = 0; i < State.ButtonFlags.Length; i++)
                {
                    // Buttons copy the current pressed flags, not the delta. The delta's
                    // ButtonFlags only say whether a flag differs from the reference snapshot.
                    State.ButtonFlags[i] = current.ButtonFlags[i];
                }
                State.Axis19 = ScaleAxis(delta.Axis19);
                State.Axis20 = ScaleAxis(delta.Axis20);
                State.Axis21 = ScaleAxis(delta.Axis21);
                State.Axis7 = ScaleAxis(delta.Axis7);
                State.Axis8 = ScaleAxis(delta.Axis8);
                State.Axis9 = ScaleAxis(delta.Axis9);
                for (int i = 0; i < State.DPadAxes.Length; i++)
                {
                    State.DPadAxes[i] = ScaleAxis(delta.DPadAxes[i]);
                }
                State.Axis1 = ScaleAxis(delta.Axis1);
                State.Axis2 = ScaleAxis(delta.Axis2);
                State.Axis3 = ScaleAxis(delta.Axis3);
                State.Axis4 = ScaleAxis(delta.Axis4);
                State.Axis5 = ScaleAxis(delta.Axis5);
                State.Axis6 = ScaleAxis(delta.Axis6);
                for (int i = 0; i < State.LeftStickAxes.Length; i++)
                {
                    State.LeftStickAxes[i] = ScaleAxis(delta.LeftStickAxes[i]);
                }
                State.Axis10 = ScaleAxis(delta.Axis10);
                State.Axis11 = ScaleAxis(delta.Axis11);
                State.Axis12 = ScaleAxis(delta.Axis12);
                State.Axis16 = ScaleAxis(delta.Axis16);
                State.Axis17 = ScaleAxis(delta.Axis17);
                State.Axis18 = ScaleAxis(delta.Axis18);
                for (int i = 0; i < State.OffsetValues.Length; i++)
                {
                    State.OffsetValues[i] = ScaleAxis(delta.OffsetValues[i]);
                }
            }
        }

        /// <summary>
        /// Copies into this instance's existing State and Handle objects through their own
        /// CopyFrom, then copies the scalar settings, including Channel, which Advance does not
        /// read.
        /// </summary>
        public void CopyFrom(DirectInputManager.InputInterpolator other)
        {
            State.CopyFrom(other.State);
            Handle.CopyFrom(other.Handle);
            Port = other.Port;
            Slot = other.Slot;
            Channel = other.Channel;
            Deadzone = other.Deadzone;
        }

        /// <summary>
        /// Remaps value, read as lying in the range Port to Slot, into the range -65535 to 65535.
        /// Port and Slot therefore act as the input bounds for every axis this class scales.
        /// </summary>
        private int ScaleAxis(int value)
        {
            return Rewired.Utils.MathTools.ValueInNewRange(value, Port, Slot, -65535, 65535);
        }
    }

    private partial class InputChangeTracker
    {
        /// <summary>
        /// Written on each Update2 and carried over by CopyFrom.
        /// </summary>
        private double lastTime;
        private InputSnapshot currentState;
        /// <summary>
        /// The reference snapshot for the deltas. It only advances when a change is detected, not
        /// on every call.
        /// </summary>
        private InputSnapshot previousState;
        private InputSnapshot deltaState;
        private bool changed;
        /// <summary>
        /// Time of the most recent detected change. Advance adds Deadzone to it to decide when to
        /// reset its state.
        /// </summary>
        private double changeTime;

        public InputSnapshot Current
        {
            get { return currentState; }
        }

        public InputSnapshot Delta
        {
            get { return deltaState; }
        }

        public bool HasChanged
        {
            get { return changed; }
        }

        public double ChangeTime
        {
            get { return changeTime; }
        }

        /// <summary>
        /// The passed snapshot is stored as the current state. The previous and delta snapshots
        /// start as fresh instances.
        /// </summary>
        public InputChangeTracker(InputSnapshot current)
        {
            currentState = current;
            previousState = new InputSnapshot();
            deltaState = new InputSnapshot();
        }

        /// <summary>
        /// Recomputes every delta as current minus previousState. Because previousState only moves
        /// on a detected change, deltas accumulate across calls where no change is reported. For
        /// example, with previous 10 and current 13 the delta is 3; if no change is reported and
        /// current becomes 15 on the next call, the delta is 5.
        /// </summary>
        public void Update2(double time)
        {
            lastTime = time;

            deltaState.Axis22 = currentState.Axis22 - previousState.Axis22;
            deltaState.Axis23 = currentState.Axis23 - previousState.Axis23;
            deltaState.Axis24 = currentState.Axis24 - previousState.Axis24;
            deltaState.Axis13 = currentState.Axis13 - previousState.Axis13;
            deltaState.Axis14 = currentState.Axis14 - previousState.Axis14;
            deltaState.Axis15 = currentState.Axis15 - previousState.Axis15;
            for (int i = 0; i < currentState.AxisBuffer.Length; i++)
            {
                deltaState.AxisBuffer[i] = currentState.AxisBuffer[i] - previousState.AxisBuffer[i];
            }
            for (int i = 0; i < currentState.HatValues.Length; i++)
            {
                deltaState.HatValues[i] = currentState.HatValues[i] - previousState.HatValues[i];
            }
            // Button deltas are booleans that are true where the pressed state differs from the
            // reference snapshot.
            for (int i = 0; i < currentState.ButtonFlags.Length; i++)
            {
                deltaState.ButtonFlags[i] = currentState.ButtonFlags[i] != previousState.ButtonFlags[i];
            }
            deltaState.Axis19 = currentState.Axis19 - previousState.Axis19;
            deltaState.Axis20 = currentState.Axis20 - previousState.Axis20;
            deltaState.Axis21 = currentState.Axis21 - previousState.Axis21;
            deltaState.Axis7 = currentState.Axis7 - previousState.Axis7;
            deltaState.Axis8 = currentState.Axis8 - previousState.Axis8;
            deltaState.Axis9 = currentState.Axis9 - previousState.Axis9;
            for (int i = 0; i < currentState.DPadAxes.Length; i++)
            {
                deltaState.DPadAxes[i] = currentState.DPadAxes[i] - previousState.DPadAxes[i];
            }
            deltaState.Axis1 = currentState.Axis1 - previousState.Axis1;
            deltaState.Axis2 = currentState.Axis2 - previousState.Axis2;
            deltaState.Axis3 = currentState.Axis3 - previousState.Axis3;
            deltaState.Axis4 = currentState.Axis4 - previousState.Axis4;
            deltaState.Axis5 = currentState.Axis5 - previousState.Axis5;
            deltaState.Axis6 = currentState.Axis6 - previousState.Axis6;
            for (int i = 0; i < currentState.LeftStickAxes.Length; i++)
            {
                deltaState.LeftStickAxes[i] = currentState.LeftStickAxes[i] - previousState.LeftStickAxes[i];
            }
            deltaState.Axis10 = currentState.Axis10 - previousState.Axis10;
            deltaState.Axis11 = currentState.Axis11 - previousState.Axis11;
            deltaState.Axis12 = currentState.Axis12 - previousState.Axis12;
            deltaState.Axis16 = currentState.Axis16 - previousState.Axis16;
            deltaState.Axis17 = currentState.Axis17 - previousState.Axis17;
            deltaState.Axis18 = currentState.Axis18 - previousState.Axis18;
            for (int i = 0; i < currentState.OffsetValues.Length; i++)
            {
                deltaState.OffsetValues[i] = currentState.OffsetValues[i] - previousState.OffsetValues[i];
            }

            // Only on a detected change are changeTime and previousState moved forward. After
            // that, the next call measures deltas from this snapshot.
            changed = CheckChanged();
            if (changed)
            {
                changeTime = time;
                previousState.CopyFrom(currentState);
            }
        }

        /// <summary>
        /// Copies lastTime and the previous and delta snapshots into this tracker's own instances.
        /// currentState, changed and changeTime keep this tracker's existing values.
        /// </summary>
        public void CopyFrom(DirectInputManager.InputChangeTracker other)
        {
            lastTime = other.lastTime;
            previousState.CopyFrom(other.previousState);
            deltaState.CopyFrom(other.deltaState);
        }
    }
}
