internal partial class DirectInputJoystickManager :
    Rewired.PlatformInputManager, IPlatformInputSource {
    private partial class InputQueueHandle : System.IDisposable {
        /// <summary>
        /// Dispose-pattern cleanup: a true disposing flag releases managed state (the queue is
        /// disabled and the event queue disposed), while the thread-update unsubscription runs on
        /// both paths.
        /// </summary>
        protected virtual void ReleaseResources(bool disposing) {
            // Repeat calls return at once, so the queue is never disposed twice and the handler is
            // never removed twice.
            if (isDisposed) return;
            if (disposing) {
                Disable();
                eventQueue.Dispose();
            }
            // The manager instance may be absent, for example once it has shut down, so the
            // unsubscription is skipped rather than dereferencing null.
            if (InputThreadManager
                .Instance != null) {
                // A new delegate built from the same method compares equal to the one that was
                // subscribed, so this removes the existing handler from the thread update event.
                InputThreadManager
                    .Instance
                    .ThreadUpdateEvent -=
                    new System.Action(OnThreadUpdate);
            }
            // Set last, so a run that throws before this point can be retried on a later call.
            isDisposed = true;
        }
        /// <summary>
        /// Maps a raw signed reading onto -1..1 by dividing its magnitude by 65535 and restoring
        /// the sign.
        /// </summary>
        private static float NormalizeAxis(int value) {
            // Zero short-circuits, so a centred input yields exactly 0.
            if (value == 0) return 0.0f;
            // Example: 32767 gives 32767/65535 ≈ 0.49999, and -70000 gives -1.068, which the clamp
            // limits to -1.
            return Rewired.Utils.MathTools.Clamp(
                Rewired.Utils.MathTools.Abs(value) /
                65535.0f *
                Rewired.Utils.MathTools.Sign(value),
                -1.0f,
                1.0f);
        }
        public partial class ControllerState {
            public float MainAxisX;
            public float BrakeAxis;
            public float ClutchAxis;
            public float MainAxisW;
            public float HandbrakeAxis;
            public float BoostAxis;
            public float[] AxisValues;
            /// <summary>
            /// Four ints that ReadLowLevelEvent fills from the hat region of an event; it writes
            /// only the first two, so the other two keep their previous values until ResetState or
            /// CopyFrom.
            /// </summary>
            public readonly int[] ButtonBits;
            /// <summary>
            /// One flag per button; ReadLowLevelEvent writes indices up to 4 * EventBatchSize - 1,
            /// so QueueCapacity must be at least that large.
            /// </summary>
            public readonly bool[] ButtonStates;
            public float SideAxisX;
            public float SideAxisY;
            public float SideAxisZ;
            public float RollAxis;
            public float SideAxisV;
            public float FocusAxis;
            public readonly float[] PedalAxes;
            public float LeftPedalAxis;
            public float RightPedalAxis;
            public float SideAxis;
            public float LookAxis;
            public float MoveAxis;
            public float FireAxis;
            public readonly float[] StickAxes;
            public float AimAxisX;
            public float AimAxisY;
            public float CursorAxisX;
            public float CursorAxisY;
            public float FourthAxisV;
            public float FourthAxisU;
            public readonly float[] QuaternaryAxes;
            /// <summary>
            /// Every array is allocated once here; ResetState, CopyFrom and ReadLowLevelEvent only
            /// overwrite elements, so references to these arrays stay valid across updates.
            /// </summary>
            public ControllerState() {
                AxisValues = new float[2];
                ButtonBits = new int[4];
                ButtonStates =
                    new bool[QueueCapacity];
                PedalAxes = new float[2];
                StickAxes = new float[2];
                QuaternaryAxes = new float[2];
            }
            /// <summary>
            /// Returns every scalar axis and every array element to zero or false while keeping the
            /// same array instances.
            /// </summary>
            public void ResetState() {
                MainAxisX = 0.0f;
                BrakeAxis = 0.0f;
                for (int i = 0; i < AxisValues.Length; i++) {
                    AxisValues[i] = 0.0f;
                }
                for (int i = 0; i < ButtonBits.Length; i++) {
                    ButtonBits[i] = 0;
                }
                for (int i = 0; i < ButtonStates.Length; i++) {
                    ButtonStates[i] = false;
                }
                SideAxisX = 0.0f;
                SideAxisY = 0.0f;
                ClutchAxis = 0.0f;
                MainAxisW = 0.0f;
                HandbrakeAxis = 0.0f;
                SideAxisZ = 0.0f;
                RollAxis = 0.0f;
                SideAxisV = 0.0f;
                FocusAxis = 0.0f;
                for (int i = 0; i < PedalAxes.Length; i++) {
                    PedalAxes[i] = 0.0f;
                }
                LeftPedalAxis = 0.0f;
                RightPedalAxis = 0.0f;
                SideAxis = 0.0f;
                LookAxis = 0.0f;
                MoveAxis = 0.0f;
                FireAxis = 0.0f;
                for (int i = 0; i < StickAxes.Length; i++) {
                    StickAxes[i] = 0.0f;
                }
                AimAxisX = 0.0f;
                AimAxisY = 0.0f;
                CursorAxisX = 0.0f;
                CursorAxisY = 0.0f;
                FourthAxisV = 0.0f;
                FourthAxisU = 0.0f;
                for (int i = 0; i < QuaternaryAxes.Length; i++) {
                    QuaternaryAxes[i] = 0.0f;
                }
                BoostAxis = 0.0f;
            }
            /// <summary>
            /// Copies element by element instead of assigning arrays, so the two states never share
            /// storage and later writes to one do not show up in the other.
            /// </summary>
            public void CopyFrom
                (DirectInputJoystickManager.
                 InputQueueHandle.ControllerState other) {
                MainAxisX = other.MainAxisX;
                BrakeAxis = other.BrakeAxis;
                // The loops use this instance's array lengths, so the other state's arrays must be
                // at least as long, which holds when both were built by this constructor.
                for (int i = 0; i < AxisValues.Length; i++) {
                    AxisValues[i] =
                        other.AxisValues[i];
                }
                ClutchAxis =
                    other.ClutchAxis;
                MainAxisW =
                    other.MainAxisW;
                HandbrakeAxis = other.HandbrakeAxis;
                for (int i = 0; i < ButtonBits.Length; i++) {
                    ButtonBits[i] =
                        other.ButtonBits[i];
                }
                for (int i = 0; i < ButtonStates.Length; i++) {
                    ButtonStates[i] =
                        other.ButtonStates[i];
                }
                SideAxisX = other.SideAxisX;
                SideAxisY = other.SideAxisY;
                SideAxisZ = other.SideAxisZ;
                RollAxis = other.RollAxis;
                SideAxisV = other.SideAxisV;
                FocusAxis = other.FocusAxis;
                for (int i = 0; i < PedalAxes.Length; i++) {
                    PedalAxes[i] =
                        other.PedalAxes[i];
                }
                LeftPedalAxis = other.LeftPedalAxis;
                RightPedalAxis = other.RightPedalAxis;
                SideAxis = other.SideAxis;
                LookAxis = other.LookAxis;
                MoveAxis = other.MoveAxis;
                FireAxis = other.FireAxis;
                for (int i = 0; i < StickAxes.Length; i++) {
                    StickAxes[i] =
                        other.StickAxes[i];
                }
                AimAxisX = other.AimAxisX;
                AimAxisY = other.AimAxisY;
                CursorAxisX = other.CursorAxisX;
                CursorAxisY = other.CursorAxisY;
                FourthAxisV = other.FourthAxisV;
                FourthAxisU = other.FourthAxisU;
                for (int i = 0; i < QuaternaryAxes.Length; i++) {
                    QuaternaryAxes[i] =
                        other.QuaternaryAxes[i];
                }
                BoostAxis = other.BoostAxis;
            }
            /// <summary>
            /// Decodes one raw event by reading its buffer through pointers at the button, axis and
            /// hat byte offsets stored in the event; it trusts those offsets and reads no length.
            /// </summary>
            public unsafe void ReadLowLevelEvent
                (ref Rewired.LowLevelInputEvent inputEvent) {
                // Four 32-bit groups of button bits are read from the buttons start offset.
                for (int group = 0; group < 4; group++) {
                    int bits = ((int*)((byte*)(void*)(System.IntPtr)inputEvent._buffer +
                                       inputEvent.byteIndex_buttonsStart))[group];
                    // Bit n of group g sets ButtonStates[g * EventBatchSize + n]; for example,
                    // bits = 5 in group 0 makes buttons 0 and 2 true and the rest of that group
                    // false.
                    for (int bit = 0; bit < EventBatchSize; bit++) {
                        ButtonStates[group * EventBatchSize + bit] =
                            ((bits & (1 << bit)) != 0);
                    }
                }
                // Axes are packed floats read in sequence; their order here differs from the field
                // declaration order and defines the layout.
                float* axis = (float*)((byte*)(void*)(System.IntPtr)inputEvent._buffer +
                                       inputEvent.byteIndex_axesStart);
                // Inserting, removing or reordering any read below shifts every later axis onto
                // the wrong field.
                for (int i = 0; i < 2; i++) {
                    StickAxes[i] = *axis;
                    axis++;
                }
                LeftPedalAxis = *axis;
                axis++;
                RightPedalAxis = *axis;
                axis++;
                SideAxis = *axis;
                axis++;
                LookAxis = *axis;
                axis++;
                MoveAxis = *axis;
                axis++;
                FireAxis = *axis;
                axis++;
                RollAxis = *axis;
                axis++;
                SideAxisV = *axis;
                axis++;
                FocusAxis = *axis;
                axis++;
                // The sequence runs 2 stick, 9 single, 2 quaternary, 6 single, 2 axis-value, 3
                // single, 2 pedal and 6 single values, 32 floats in all.
                for (int i = 0; i < 2; i++) {
                    QuaternaryAxes[i] = *axis;
                    axis++;
                }
                AimAxisX = *axis;
                axis++;
                AimAxisY = *axis;
                axis++;
                CursorAxisX = *axis;
                axis++;
                MainAxisW = *axis;
                axis++;
                HandbrakeAxis = *axis;
                axis++;
                BoostAxis = *axis;
                axis++;
                for (int i = 0; i < 2; i++) {
                    AxisValues[i] = *axis;
                    axis++;
                }
                CursorAxisY = *axis;
                axis++;
                FourthAxisV = *axis;
                axis++;
                FourthAxisU = *axis;
                axis++;
                for (int i = 0; i < 2; i++) {
                    PedalAxes[i] = *axis;
                    axis++;
                }
                SideAxisX = *axis;
                axis++;
                SideAxisY = *axis;
                axis++;
                SideAxisZ = *axis;
                axis++;
                MainAxisX = *axis;
                axis++;
                BrakeAxis = *axis;
                axis++;
                ClutchAxis = *axis;
                axis++;
                // Hats are read as ints from their own offset, not from the pointer reached after
                // the axes, so their position does not depend on how many axes were read.
                int* hat = (int*)((byte*)(void*)(System.IntPtr)inputEvent._buffer +
                                  inputEvent.byteIndex_hatsStart);
                // Only two hat values are read, into ButtonBits[0] and ButtonBits[1].
                for (int i = 0; i < 2; i++) {
                    ButtonBits[i] = *hat;
                    hat++;
                }
            }
        }
    }
}
