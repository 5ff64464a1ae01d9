/*
 * Holds one snapshot of a controller's position, rotation, sticks, triggers, buttons and other
 * axis values, and moves it between snapshots and raw event buffers. ParseEvent fills the fields
 * from a LowLevelInputEvent's unmanaged buffer, Reset zeroes each field and array, and CopyFrom
 * copies another snapshot field by field into this instance's existing arrays. The arrays are
 * allocated once per instance and overwritten in place, so one snapshot can be reused across many
 * events without allocating.
 */
using Rewired;

partial class DirectInputPlatformManager : PlatformInputManager, IDirectInputPlatform {
    partial class ControllerEventWriter {
	public partial class ControllerState {
        public float PositionX;
        public float PositionY;
        public float PositionZ;
        public float RotationX;
        public float RotationY;
        public float RotationZ;
        public float[] ScalarValues = new float[2];
        /// <summary>
        /// Raw ints read from the hat section of an event; ParseEvent fills only the first two
        /// entries, so the last two keep whatever Reset or CopyFrom last left there.
        /// </summary>
        public readonly int[] ButtonBits = new int[4];
        /// <summary>
        /// One flag per button, filled by ParseEvent in blocks of EventQueueChunkSize; ParseEvent
        /// writes 4 * EventQueueChunkSize entries, so EventQueueCapacity must be at least that
        /// large.
        /// </summary>
        public readonly bool[] ButtonStates = new bool[EventQueueCapacity];
        public float LeftStickX;
        public float LeftStickY;
        public float RightStickX;
        public float RightStickY;
        public float LeftTrigger;
        public float RightTrigger;
        public readonly float[] ExtraValues = new float[2];
        public float Pressure;
        public float Velocity1;
        public float Velocity2;
        public float Velocity3;
        public float Spin1;
        public float Spin2;
        public readonly float[] AxisValues = new float[2];
        public float Offset1;
        public float Offset2;
        public float Offset3;
        public float Offset4;
        public float Extra1;
        public float Extra2;
        public readonly float[] TouchValues = new float[2];

        /// <summary>
        /// Zeroes each scalar and clears each array element by element, keeping the same array
        /// instances rather than reallocating them.
        /// </summary>
        public void Reset() {
            PositionX = 0.0f;
            PositionY = 0.0f;
            PositionZ = 0.0f;
            RotationX = 0.0f;
            RotationY = 0.0f;
            RotationZ = 0.0f;
            for (int i = 0; i < ScalarValues.Length; i++) {
                ScalarValues[i] = 0.0f;
            }
            for (int i = 0; i < ButtonBits.Length; i++) {
                ButtonBits[i] = 0;
            }
            for (int i = 0; i < ButtonStates.Length; i++) {
                ButtonStates[i] = false;
            }
            LeftStickX = 0.0f;
            LeftStickY = 0.0f;
            RightStickX = 0.0f;
            RightStickY = 0.0f;
            LeftTrigger = 0.0f;
            RightTrigger = 0.0f;
            for (int i = 0; i < ExtraValues.Length; i++) {
                ExtraValues[i] = 0.0f;
            }
            Pressure = 0.0f;
            Velocity1 = 0.0f;
            Velocity2 = 0.0f;
            Velocity3 = 0.0f;
            Spin1 = 0.0f;
            Spin2 = 0.0f;
            for (int i = 0; i < AxisValues.Length; i++) {
                AxisValues[i] = 0.0f;
            }
            Offset1 = 0.0f;
            Offset2 = 0.0f;
            Offset3 = 0.0f;
            Offset4 = 0.0f;
            Extra1 = 0.0f;
            Extra2 = 0.0f;
            for (int i = 0; i < TouchValues.Length; i++) {
                TouchValues[i] = 0.0f;
            }
        }

        /// <summary>
        /// Copies element by element using this instance's array lengths, so the source's arrays
        /// must be at least as long; this holds for two instances of this class unless
        /// ScalarValues, the only array field that isn't readonly, has been reassigned on one of
        /// them.
        /// </summary>
        public void CopyFrom(DirectInputPlatformManager.ControllerEventWriter.ControllerState a) {
            PositionX = a.PositionX;
            PositionY = a.PositionY;
            PositionZ = a.PositionZ;
            RotationX = a.RotationX;
            RotationY = a.RotationY;
            RotationZ = a.RotationZ;
            for (int j = 0; j < ScalarValues.Length; j++) {
                ScalarValues[j] = a.ScalarValues[j];
            }
            for (int j = 0; j < ButtonBits.Length; j++) {
                ButtonBits[j] = a.ButtonBits[j];
            }
            for (int j = 0; j < ButtonStates.Length; j++) {
                ButtonStates[j] = a.ButtonStates[j];
            }
            LeftStickX = a.LeftStickX;
            LeftStickY = a.LeftStickY;
            RightStickX = a.RightStickX;
            RightStickY = a.RightStickY;
            LeftTrigger = a.LeftTrigger;
            RightTrigger = a.RightTrigger;
            for (int j = 0; j < ExtraValues.Length; j++) {
                ExtraValues[j] = a.ExtraValues[j];
            }
            Pressure = a.Pressure;
            Velocity1 = a.Velocity1;
            Velocity2 = a.Velocity2;
            Velocity3 = a.Velocity3;
            Spin1 = a.Spin1;
            Spin2 = a.Spin2;
            for (int j = 0; j < AxisValues.Length; j++) {
                AxisValues[j] = a.AxisValues[j];
            }
            Offset1 = a.Offset1;
            Offset2 = a.Offset2;
            Offset3 = a.Offset3;
            Offset4 = a.Offset4;
            Extra1 = a.Extra1;
            Extra2 = a.Extra2;
            for (int j = 0; j < TouchValues.Length; j++) {
                TouchValues[j] = a.TouchValues[j];
            }
        }

        public unsafe void ParseEvent(ref LowLevelInputEvent a) {
            // Buttons are packed as four ints starting at byteIndex_buttonsStart, and bit i of
            // word j becomes ButtonStates[j * EventQueueChunkSize + i]. For example, word 1
            // holding 5 (binary 101) sets entries EventQueueChunkSize and EventQueueChunkSize + 2
            // to true and clears the rest of that block.
            int* bptr = (int*)((byte*)(void*)(System.IntPtr)a._buffer + a.byteIndex_buttonsStart);
            for (int j = 0; j < 4; j++) {
                int packed = bptr[j];
                for (int i = 0; i < EventQueueChunkSize; i++) {
                    ButtonStates[j * EventQueueChunkSize + i] = ((packed >> i) & 1) != 0;
                }
            }
            // The axis section is a run of 32 consecutive floats read in buffer order, which
            // differs from the field declaration order; each read advances f by one float, so
            // reordering or dropping a read shifts every later value into the wrong field.
            float* f = (float*)((byte*)(void*)(System.IntPtr)a._buffer + a.byteIndex_axesStart);
            for (int i = 0; i < 2; i++) {
                AxisValues[i] = *f;
                f++;
            }
            Pressure = *f;
            f++;
            Velocity1 = *f;
            f++;
            Velocity2 = *f;
            f++;
            Velocity3 = *f;
            f++;
            Spin1 = *f;
            f++;
            Spin2 = *f;
            f++;
            RightStickY = *f;
            f++;
            LeftTrigger = *f;
            f++;
            RightTrigger = *f;
            f++;
            for (int i = 0; i < 2; i++) {
                TouchValues[i] = *f;
                f++;
            }
            Offset1 = *f;
            f++;
            Offset2 = *f;
            f++;
            Offset3 = *f;
            f++;
            RotationX = *f;
            f++;
            RotationY = *f;
            f++;
            RotationZ = *f;
            f++;
            for (int i = 0; i < 2; i++) {
                ScalarValues[i] = *f;
                f++;
            }
            Offset4 = *f;
            f++;
            Extra1 = *f;
            f++;
            Extra2 = *f;
            f++;
            for (int i = 0; i < 2; i++) {
                ExtraValues[i] = *f;
                f++;
            }
            LeftStickX = *f;
            f++;
            LeftStickY = *f;
            f++;
            RightStickX = *f;
            f++;
            PositionX = *f;
            f++;
            PositionY = *f;
            f++;
            PositionZ = *f;
            f++;
            // Hat data starts at its own offset rather than following the axis floats, and is read
            // as two consecutive ints into ButtonBits[0] and ButtonBits[1].
            int* ipb = (int*)((byte*)(void*)(System.IntPtr)a._buffer + a.byteIndex_hatsStart);
            for (int i = 0; i < 2; i++) {
                ButtonBits[i] = *ipb;
                ipb++;
            }
        }
    }
    }
}
