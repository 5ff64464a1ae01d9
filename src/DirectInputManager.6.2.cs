internal partial class DirectInputManager : Rewired.PlatformInputManager, IDirectInputPlatform {
    private partial class ButtonStateTracker : System.IDisposable {
        /// <summary>
        /// Cleans up once, guarded by IsDisposed. Disable() and disposing InputEventQueue run only
        /// when disposing is true, so they are skipped on a finalizer path. The thread-event
        /// unsubscribe runs on either path.
        /// </summary>
        protected virtual void Dispose4(bool disposing) {
            if (IsDisposed) {
                return;
            }
            if (disposing) {
                Disable();
                InputEventQueue.Dispose();
            }
            // Unsubscribing on both paths stops the primary input thread from calling
            // OnThreadUpdate on a tracker that has been torn down. The null check covers the case
            // where no primary thread exists.
            if (InputThreadManager.PrimaryInputThread != null) {
                InputThreadManager.PrimaryInputThread.ThreadUpdateEvent -= OnThreadUpdate;
            }
            // The flag is set only after all cleanup is done, so any later call returns at the
            // guard above without touching the queue or the event again.
            IsDisposed = true;
        }
        /// <summary>
        /// Maps a raw integer reading to a float in [-1, 1]: it divides the magnitude by 65535 and
        /// puts the sign back. For example, 32767 gives about 0.49999, -65535 gives -1, and 70000
        /// would give about 1.068, which the clamp cuts to 1. Zero takes the early return.
        /// </summary>
        private static float NormalizeAxis(int value) {
            if (value == 0) {
                return 0f;
            }
            return Rewired.Utils.MathTools.Clamp(Rewired.Utils.MathTools.Abs(value) / 65535f * Rewired.Utils.MathTools.Sign(value), -1f, 1f);
        }
        public partial class ButtonSnapshotBuffer {
            public float AxisLeftX;
            public float AxisLeftY;
            public float AxisRightX;
            public float AxisRightY;
            public float AxisTriggerLeft;
            public float AxisTriggerRight;
            public float[] AxisValues;
            /// <summary>
            /// Holds four ints, but ReadFromEvent writes only elements 0 and 1, taken from the hats
            /// region. ClearState and CopyFrom handle all four.
            /// </summary>
            public readonly int[] ButtonBits;
            /// <summary>
            /// ReadFromEvent writes indices up to 4 × EventQueueBatchSize − 1 into this array.
            /// EventQueueCapacity must therefore be at least that large, or the unpacking loop
            /// throws IndexOutOfRangeException.
            /// </summary>
            public readonly bool[] ButtonStates;
            public float Spinner;
            public float Dial;
            public float Slider;
            public float Lever;
            public float HatAxisX;
            public float HatAxisY;
            public readonly float[] AxisDeltas;
            public float DpadX;
            public float DpadY;
            public float Brake;
            public float Clutch;
            public float MotionY;
            public float MotionZ;
            public readonly float[] LeftStickAxes;
            public float Fader;
            public float Gear;
            public float Accelerator;
            public float ExtraX;
            public float Accelerometer;
            public float Compass;
            public readonly float[] ExtraAxes;
            /// <summary>
            /// Array sizes are fixed here, and the array fields other than AxisValues are readonly.
            /// The copy and clear loops depend on every instance having matching lengths.
            /// </summary>
            public ButtonSnapshotBuffer() {
                AxisValues = new float[2];
                ButtonBits = new int[4];
                ButtonStates = new bool[EventQueueCapacity];
                AxisDeltas = new float[2];
                LeftStickAxes = new float[2];
                ExtraAxes = new float[2];
            }
            /// <summary>
            /// Zeroes every scalar and every array element in place without reallocating. A cleared
            /// buffer keeps the same array references and can be reused for the next event.
            /// </summary>
            public void ClearState() {
                AxisLeftX = 0f;
                AxisLeftY = 0f;
                AxisRightX = 0f;
                AxisRightY = 0f;
                AxisTriggerLeft = 0f;
                AxisTriggerRight = 0f;
                for (int i = 0; i < AxisValues.Length; i++) {
                    AxisValues[i] = 0f;
                }
                for (int i = 0; i < ButtonBits.Length; i++) {
                    ButtonBits[i] = 0;
                }
                for (int i = 0; i < ButtonStates.Length; i++) {
                    ButtonStates[i] = false;
                }
                Spinner = 0f;
                Dial = 0f;
                Slider = 0f;
                Lever = 0f;
                HatAxisX = 0f;
                HatAxisY = 0f;
                for (int i = 0; i < AxisDeltas.Length; i++) {
                    AxisDeltas[i] = 0f;
                }
                DpadX = 0f;
                DpadY = 0f;
                Brake = 0f;
                Clutch = 0f;
                MotionY = 0f;
                MotionZ = 0f;
                for (int i = 0; i < LeftStickAxes.Length; i++) {
                    LeftStickAxes[i] = 0f;
                }
                Fader = 0f;
                Gear = 0f;
                Accelerator = 0f;
                ExtraX = 0f;
                Accelerometer = 0f;
                Compass = 0f;
                for (int i = 0; i < ExtraAxes.Length; i++) {
                    ExtraAxes[i] = 0f;
                }
            }
            /// <summary>
            /// Copies element by element into this instance's own arrays, so the two buffers never
            /// share storage. The loops run over this instance's lengths, so value must have arrays
            /// at least as long, which holds for any instance built by the constructor. A null
            /// value throws on the first field access.
            /// </summary>
            public void CopyFrom(ButtonSnapshotBuffer value) {
                AxisLeftX = value.AxisLeftX;
                AxisLeftY = value.AxisLeftY;
                AxisRightX = value.AxisRightX;
                AxisRightY = value.AxisRightY;
                AxisTriggerLeft = value.AxisTriggerLeft;
                AxisTriggerRight = value.AxisTriggerRight;
                for (int i = 0; i < AxisValues.Length; i++) {
                    AxisValues[i] = value.AxisValues[i];
                }
                for (int i = 0; i < ButtonBits.Length; i++) {
                    ButtonBits[i] = value.ButtonBits[i];
                }
                for (int i = 0; i < ButtonStates.Length; i++) {
                    ButtonStates[i] = value.ButtonStates[i];
                }
                Spinner = value.Spinner;
                Dial = value.Dial;
                Slider = value.Slider;
                Lever = value.Lever;
                HatAxisX = value.HatAxisX;
                HatAxisY = value.HatAxisY;
                for (int i = 0; i < AxisDeltas.Length; i++) {
                    AxisDeltas[i] = value.AxisDeltas[i];
                }
                DpadX = value.DpadX;
                DpadY = value.DpadY;
                Brake = value.Brake;
                Clutch = value.Clutch;
                MotionY = value.MotionY;
                MotionZ = value.MotionZ;
                for (int i = 0; i < LeftStickAxes.Length; i++) {
                    LeftStickAxes[i] = value.LeftStickAxes[i];
                }
                Fader = value.Fader;
                Gear = value.Gear;
                Accelerator = value.Accelerator;
                ExtraX = value.ExtraX;
                Accelerometer = value.Accelerometer;
                Compass = value.Compass;
                for (int i = 0; i < ExtraAxes.Length; i++) {
                    ExtraAxes[i] = value.ExtraAxes[i];
                }
            }
            /// <summary>
            /// Decodes one raw event straight from unmanaged memory. Button words start at
            /// byteIndex_buttonsStart, 32 consecutive floats start at byteIndex_axesStart, and two
            /// ints start at byteIndex_hatsStart. Nothing here checks bounds, so the event buffer
            /// must actually contain that whole layout.
            /// </summary>
            public unsafe void ReadFromEvent(ref Rewired.LowLevelInputEvent evt) {
                byte* buffer = (byte*)(void*)(System.IntPtr)evt._buffer;
                int* buttonWords = (int*)(buffer + evt.byteIndex_buttonsStart);
                for (int word = 0; word < 4; word++) {
                    int bits = buttonWords[word];
                    for (int bit = 0; bit < EventQueueBatchSize; bit++) {
                        // Each word fills one run of EventQueueBatchSize flags starting at word ×
                        // EventQueueBatchSize. For example, a word with bits = 5 (binary 101) sets
                        // flags 0 and 2 of its run and clears the rest. C# masks an int shift
                        // count to its low five bits, so each bit maps to a distinct flag only
                        // when the batch size is 32 or less.
                        ButtonStates[word * EventQueueBatchSize + bit] = (bits & 1 << bit) != 0;
                    }
                }
                // The read order below defines the axis layout and does not follow field
                // declaration order. For instance, AxisRightY is read well before AxisLeftX.
                // Reordering, adding or removing a read shifts every later axis onto the wrong
                // field.
                float* reader = (float*)(buffer + evt.byteIndex_axesStart);
                for (int i = 0; i < 2; i++) {
                    LeftStickAxes[i] = *reader;
                    reader++;
                }
                DpadX = *reader;
                reader++;
                DpadY = *reader;
                reader++;
                Brake = *reader;
                reader++;
                Clutch = *reader;
                reader++;
                MotionY = *reader;
                reader++;
                MotionZ = *reader;
                reader++;
                Lever = *reader;
                reader++;
                HatAxisX = *reader;
                reader++;
                HatAxisY = *reader;
                reader++;
                for (int i = 0; i < 2; i++) {
                    ExtraAxes[i] = *reader;
                    reader++;
                }
                Fader = *reader;
                reader++;
                Gear = *reader;
                reader++;
                Accelerator = *reader;
                reader++;
                AxisRightY = *reader;
                reader++;
                AxisTriggerLeft = *reader;
                reader++;
                AxisTriggerRight = *reader;
                reader++;
                for (int i = 0; i < 2; i++) {
                    AxisValues[i] = *reader;
                    reader++;
                }
                ExtraX = *reader;
                reader++;
                Accelerometer = *reader;
                reader++;
                Compass = *reader;
                reader++;
                for (int i = 0; i < 2; i++) {
                    AxisDeltas[i] = *reader;
                    reader++;
                }
                Spinner = *reader;
                reader++;
                Dial = *reader;
                reader++;
                Slider = *reader;
                reader++;
                AxisLeftX = *reader;
                reader++;
                AxisLeftY = *reader;
                reader++;
                // This is the 32nd and last float. The pointer is not advanced afterwards because
                // it is not used again.
                AxisRightX = *reader;
                // Two ints are read from the hats region into ButtonBits[0] and ButtonBits[1].
                // Elements 2 and 3 keep whatever they held before this call.
                int* hatReader = (int*)(buffer + evt.byteIndex_hatsStart);
                for (int i = 0; i < 2; i++) {
                    ButtonBits[i] = *hatReader;
                    hatReader++;
                }
            }
        }
    }
}
