internal partial class DirectInputManager : Rewired.PlatformInputManager, IValueHolder {
    private partial class ButtonSampler : System.IDisposable {
        public partial class JoystickAxisState {
            /// <summary>
            /// Scalar axes and the two-element arrays share one float block in the event.
            /// ReadFromEvent and WriteToEvent walk it in the same fixed order: left stick, Axis1–9,
            /// offsets, Axis10–15, axis buffer, Axis16–18, d-pad, then Axis19–24. That is 32
            /// floats, so any field added or moved must change both walks together.
            /// </summary>
            public float Axis22;
            public float Axis23;
            public float Axis24;
            public float Axis13;
            public float Axis14;
            public float Axis15;
            public float[] AxisBuffer;
            /// <summary>
            /// Two hat values are read and written as ints at byteIndex_hatsStart, after the float
            /// block.
            /// </summary>
            public readonly int[] HatValues;
            /// <summary>
            /// ReadFromEvent fills 4 * EventCapacity entries here, so the array must be at least
            /// that long.
            /// </summary>
            public readonly bool[] ButtonFlags;
            public float Axis19;
            public float Axis20;
            public float Axis21;
            public float Axis7;
            public float Axis8;
            public float Axis9;
            public readonly float[] DPadAxes;
            public float Axis1;
            public float Axis2;
            public float Axis3;
            public float Axis4;
            public float Axis5;
            public float Axis6;
            public readonly float[] LeftStickAxes;
            public float Axis10;
            public float Axis11;
            public float Axis12;
            public float Axis16;
            public float Axis17;
            public float Axis18;
            public readonly float[] OffsetValues;
            /// <summary>
            /// Copies every value from other into this instance's existing arrays instead of
            /// replacing them, so the array references stay fixed. Each loop is bounded by this
            /// instance's array length. If other has a shorter array, the loop throws
            /// IndexOutOfRangeException partway through and leaves a mix of old and new values.
            /// </summary>
            public void CopyFrom(DirectInputManager.ButtonSampler.JoystickAxisState other) {
                Axis22 = other.Axis22;
                Axis23 = other.Axis23;
                Axis24 = other.Axis24;
                Axis13 = other.Axis13;
                Axis14 = other.Axis14;
                Axis15 = other.Axis15;
                for (int i = 0; i < AxisBuffer.Length; i++) {
                    AxisBuffer[i] = other.AxisBuffer[i];
                }
                for (int i = 0; i < HatValues.Length; i++) {
                    HatValues[i] = other.HatValues[i];
                }
                for (int i = 0; i < ButtonFlags.Length; i++) {
                    ButtonFlags[i] = other.ButtonFlags[i];
                }
                Axis19 = other.Axis19;
                Axis20 = other.Axis20;
                Axis21 = other.Axis21;
                Axis7 = other.Axis7;
                Axis8 = other.Axis8;
                Axis9 = other.Axis9;
                for (int i = 0; i < DPadAxes.Length; i++) {
                    DPadAxes[i] = other.DPadAxes[i];
                }
                Axis1 = other.Axis1;
                Axis2 = other.Axis2;
                Axis3 = other.Axis3;
                Axis4 = other.Axis4;
                Axis5 = other.Axis5;
                Axis6 = other.Axis6;
                for (int i = 0; i < LeftStickAxes.Length; i++) {
                    LeftStickAxes[i] = other.LeftStickAxes[i];
                }
                Axis10 = other.Axis10;
                Axis11 = other.Axis11;
                Axis12 = other.Axis12;
                Axis16 = other.Axis16;
                Axis17 = other.Axis17;
                Axis18 = other.Axis18;
                for (int i = 0; i < OffsetValues.Length; i++) {
                    OffsetValues[i] = other.OffsetValues[i];
                }
            }
            /// <summary>
            /// Decodes one event into this state through raw pointers into the event's _buffer,
            /// using the byte offsets the event supplies. The two-element arrays must already hold
            /// at least two entries each.
            /// </summary>
            public unsafe void ReadFromEvent(ref Rewired.LowLevelInputEvent inputEvent) {
                float* axisPtr;
                int* hatPtr;
                // Buttons are packed as four consecutive 32-bit words starting at
                // byteIndex_buttonsStart, with bit b of word w becoming flag w * EventCapacity +
                // b.
                for (int word = 0; word < 4; word++) {
                    int bits = *(int*)((byte*)(void*)(System.IntPtr)inputEvent._buffer + inputEvent.byteIndex_buttonsStart + word*4);
                    for (int bit = 0; bit < EventCapacity; bit++) {
                        // With EventCapacity written as N, bit 5 of word 1 lands in ButtonFlags[N
                        // + 5].
                        ButtonFlags[word * EventCapacity + bit] = (bits & 1 << bit)!=0;
                    }
                }
                // Each float is read in sequence, and the pointer is advanced after every read.
                // This position decides which field receives which value, not the field names.
                axisPtr = (float*)((byte*)(void*)(System.IntPtr)inputEvent._buffer + inputEvent.byteIndex_axesStart);
                for (int i = 0; i < 2; i++) {
                    LeftStickAxes[i] = *axisPtr; axisPtr++;
                }
                Axis1 = *axisPtr; axisPtr++;
                Axis2 = *axisPtr; axisPtr++;
                Axis3 = *axisPtr; axisPtr++;
                Axis4 = *axisPtr; axisPtr++;
                Axis5 = *axisPtr; axisPtr++;
                Axis6 = *axisPtr; axisPtr++;
                Axis7 = *axisPtr; axisPtr++;
                Axis8 = *axisPtr; axisPtr++;
                Axis9 = *axisPtr; axisPtr++;
                // These two entries sit between Axis9 and Axis10 in the block, matching the order
                // WriteToEvent uses.
                for (int i = 0; i < 2; i++) {
                    OffsetValues[i] = *axisPtr; axisPtr++;
                }
                Axis10 = *axisPtr; axisPtr++;
                Axis11 = *axisPtr; axisPtr++;
                Axis12 = *axisPtr; axisPtr++;
                Axis13 = *axisPtr; axisPtr++;
                Axis14 = *axisPtr; axisPtr++;
                Axis15 = *axisPtr; axisPtr++;
                for (int i = 0; i < 2; i++) {
                    AxisBuffer[i] = *axisPtr; axisPtr++;
                }
                Axis16 = *axisPtr; axisPtr++;
                Axis17 = *axisPtr; axisPtr++;
                Axis18 = *axisPtr; axisPtr++;
                for (int i = 0; i < 2; i++) {
                    DPadAxes[i] = *axisPtr; axisPtr++;
                }
                Axis19 = *axisPtr; axisPtr++;
                Axis20 = *axisPtr; axisPtr++;
                Axis21 = *axisPtr; axisPtr++;
                Axis22 = *axisPtr; axisPtr++;
                Axis23 = *axisPtr; axisPtr++;
                Axis24 = *axisPtr; axisPtr++;
                // Hats use their own start offset, so their position does not depend on where the
                // axis walk ended.
                hatPtr = (int*)((byte*)(void*)(System.IntPtr)inputEvent._buffer + inputEvent.byteIndex_hatsStart);
                for (int i = 0; i < 2; i++) {
                    HatValues[i] = *hatPtr; hatPtr++;
                }
            }
            /// <summary>
            /// Encodes an AxisValueBuffer into the event. The timestamp is stored as a double at
            /// byte 4 of the buffer, then the buttons, axes and hats follow at the event's offsets.
            /// Every write goes through the _buffer pointer rather than the fields of inputEvent,
            /// which is why the event can be passed by value and the bytes still change. The source
            /// values are ints and pass through NormalizeAxis on the way in. ReadFromEvent reads
            /// them back later as plain floats.
            /// </summary>
            public static unsafe void WriteToEvent(AxisValueBuffer values, double timestamp, Rewired.LowLevelInputEvent inputEvent) {
                int[] hatValues = values.HatValues;
                int[] leftStickAxes = values.LeftStickAxes;
                int[] offsetValues = values.OffsetValues;
                int[] axisBuffer = values.AxisBuffer;
                int[] dPadAxes = values.DPadAxes;
                *(double*)((byte*)(void*)(System.IntPtr)inputEvent._buffer + 4) = timestamp;
                float* axisPtr;
                int* hatPtr;
                // bits collects the current word, and bit is the next free position in it; word
                // selects which 4-byte slot receives it.
                int bits = 0;
                int word = 0;
                int bit = 0;
                // Walks ButtonCapacity flags and ORs each set flag into the current word at its
                // position.
                for (int i = 0; i < ButtonCapacity; i++) {
                    if (values.ButtonFlags[i]) {
                        bits |= 1 << bit;
                    }
                    bit++;
                    // A word is written only once EventCapacity flags have been packed into it.
                    // After the write, the accumulator resets and the next word slot is used.
                    if (bit == EventCapacity) {
                        *(int*)((byte*)(void*)(System.IntPtr)inputEvent._buffer + inputEvent.byteIndex_buttonsStart + word * 4) = bits;
                        bit = 0;
                        bits = 0;
                        word++;
                    }
                }
                // The write order below matches the read order in ReadFromEvent exactly, so a
                // written event decodes back into the same fields.
                axisPtr = (float*)((byte*)(void*)(System.IntPtr)inputEvent._buffer + inputEvent.byteIndex_axesStart);
                for (int i = 0; i < 2; i++) {
                    *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(leftStickAxes[i]); axisPtr++;
                }
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis1); axisPtr++;
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis2); axisPtr++;
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis3); axisPtr++;
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis4); axisPtr++;
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis5); axisPtr++;
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis6); axisPtr++;
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis7); axisPtr++;
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis8); axisPtr++;
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis9); axisPtr++;
                // The offsets go between Axis9 and Axis10, as in ReadFromEvent.
                for (int i = 0; i < 2; i++) {
                    *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(offsetValues[i]); axisPtr++;
                }
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis10); axisPtr++;
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis11); axisPtr++;
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis12); axisPtr++;
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis13); axisPtr++;
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis14); axisPtr++;
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis15); axisPtr++;
                // The axis-buffer pair follows Axis15, matching the read side.
                for (int i = 0; i < 2; i++) {
                    *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(axisBuffer[i]); axisPtr++;
                }
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis16); axisPtr++;
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis17); axisPtr++;
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis18); axisPtr++;
                // The d-pad pair comes after Axis18 and before the final six scalars.
                for (int i = 0; i < 2; i++) {
                    *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(dPadAxes[i]); axisPtr++;
                }
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis19); axisPtr++;
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis20); axisPtr++;
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis21); axisPtr++;
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis22); axisPtr++;
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis23); axisPtr++;
                *axisPtr = DirectInputManager.ButtonSampler.NormalizeAxis(values.Axis24); axisPtr++;
                // Only the first two hat values are written, starting at the event's own hat
                // offset.
                hatPtr = (int*)((byte*)(void*)(System.IntPtr)inputEvent._buffer + inputEvent.byteIndex_hatsStart);
                for (int i = 0; i < 2; i++) {
                    *hatPtr = hatValues[i]; hatPtr++;
                }
            }
        }
    }
    private partial class InputInterpolator {
        /// <summary>
        /// State is created empty in the public constructor and is exposed as the same instance
        /// through State2, so callers share it rather than get a copy.
        /// </summary>
        private AxisValueBuffer State;
        /// <summary>
        /// Handle is built over the values passed to the constructor, so the tracker works on the
        /// caller's buffer.
        /// </summary>
        private DirectInputManager.InputChangeTracker Handle;
        private int Port;
        private int Slot;
        private int Channel;
        private float Deadzone;
        public AxisValueBuffer State2 { get { return State; } }
        /// <summary>
        /// Returns null instead of throwing when either argument is null. Otherwise it builds a new
        /// interpolator that takes source's port, slot, channel and deadzone but tracks the new
        /// values.
        /// </summary>
        public static DirectInputManager.InputInterpolator Create(DirectInputManager.InputInterpolator source, AxisValueBuffer values) {
            if (source == null || values == null) {
                return null;
            }
            return new DirectInputManager.InputInterpolator(source, values);
        }
        /// <summary>
        /// The chained private constructor stores the four settings first, then Handle and a fresh
        /// State are created.
        /// </summary>
        public InputInterpolator(AxisValueBuffer values, int port, int slot, int channel, float deadzone) : this(port, slot, channel, deadzone) {
            Handle = new DirectInputManager.InputChangeTracker(values);
            State = new AxisValueBuffer();
        }
        /// <summary>
        /// Chains to the public constructor with source's settings, so Handle and State exist
        /// before CopyFrom(source) runs.
        /// </summary>
        private InputInterpolator(DirectInputManager.InputInterpolator source, AxisValueBuffer values) : this(values, source.Port, source.Slot, source.Channel, source.Deadzone) {
            CopyFrom(source);
        }
        /// <summary>
        /// Only the settings are stored here; callers reach it through the public constructor,
        /// which then sets up Handle and State.
        /// </summary>
        private InputInterpolator(int port, int slot, int channel, float deadzone) {
            Port = port;
            Slot = slot;
            Channel = channel;
            Deadzone = deadzone;
        }
    }
}
