/*
 * ControllerState holds one controller's input as 128 buttons, two hats, 24 named axes and four
 * two-element slider arrays. Reset zeroes all of it, and CopyFrom copies another state field by
 * field. LoadFromEvent unpacks a LowLevelInputEvent's raw buffer into the state. WriteToEvent
 * packs a ControllerSnapshot into an event buffer in the same order: 4 button ints, then 32 floats
 * (sliders A, axis0–8, sliders B, axis9–14, sliders C, axis15–17, sliders D, axis18–23), then 2
 * hat ints. The two methods must keep that order in step, or values land in the wrong fields.
 */
using System;
using Rewired;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IInputSource2 {

    private partial class ControllerInputBuffer : IDisposable {

        public partial class ControllerState {

            /// <summary>
            /// Every field ends at zero, so the order of assignments here does not matter. The
            /// loops use each array's own Length rather than the fixed counts the event methods
            /// use.
            /// </summary>
            public void Reset() {
                axis21 = 0f;
                axis22 = 0f;
                axis23 = 0f;
                axis12 = 0f;
                axis13 = 0f;
                axis14 = 0f;
                for(int i = 0; i < slidersC.Length; i++) {
                    slidersC[i] = 0f;
                }
                for(int i = 0; i < hats.Length; i++) {
                    hats[i] = 0;
                }
                for(int i = 0; i < buttons.Length; i++) {
                    buttons[i] = false;
                }
                axis18 = 0f;
                axis19 = 0f;
                axis20 = 0f;
                axis6 = 0f;
                axis7 = 0f;
                axis8 = 0f;
                for(int i = 0; i < slidersD.Length; i++) {
                    slidersD[i] = 0f;
                }
                axis0 = 0f;
                axis1 = 0f;
                axis2 = 0f;
                axis3 = 0f;
                axis4 = 0f;
                axis5 = 0f;
                for(int i = 0; i < slidersA.Length; i++) {
                    slidersA[i] = 0f;
                }
                axis9 = 0f;
                axis10 = 0f;
                axis11 = 0f;
                axis15 = 0f;
                axis16 = 0f;
                axis17 = 0f;
                for(int i = 0; i < slidersB.Length; i++) {
                    slidersB[i] = 0f;
                }
            }

            /// <summary>
            /// Each loop is bounded by this instance's array lengths. If any array in s is shorter,
            /// the copy throws IndexOutOfRangeException partway through and leaves this state
            /// partly overwritten.
            /// </summary>
            public void CopyFrom(ControllerState s) {
                axis21 = s.axis21;
                axis22 = s.axis22;
                axis23 = s.axis23;
                axis12 = s.axis12;
                axis13 = s.axis13;
                axis14 = s.axis14;
                for(int i = 0; i < slidersC.Length; i++) {
                    slidersC[i] = s.slidersC[i];
                }
                for(int i = 0; i < hats.Length; i++) {
                    hats[i] = s.hats[i];
                }
                for(int i = 0; i < buttons.Length; i++) {
                    buttons[i] = s.buttons[i];
                }
                axis18 = s.axis18;
                axis19 = s.axis19;
                axis20 = s.axis20;
                axis6 = s.axis6;
                axis7 = s.axis7;
                axis8 = s.axis8;
                for(int i = 0; i < slidersD.Length; i++) {
                    slidersD[i] = s.slidersD[i];
                }
                axis0 = s.axis0;
                axis1 = s.axis1;
                axis2 = s.axis2;
                axis3 = s.axis3;
                axis4 = s.axis4;
                axis5 = s.axis5;
                for(int i = 0; i < slidersA.Length; i++) {
                    slidersA[i] = s.slidersA[i];
                }
                axis9 = s.axis9;
                axis10 = s.axis10;
                axis11 = s.axis11;
                axis15 = s.axis15;
                axis16 = s.axis16;
                axis17 = s.axis17;
                for(int i = 0; i < slidersB.Length; i++) {
                    slidersB[i] = s.slidersB[i];
                }
            }

            /// <summary>
            /// Reads raw memory at the offsets the event gives, with no bounds checks. The buffer
            /// must hold 4 button ints, 32 floats and 2 hat ints there. The buttons array must have
            /// at least 128 entries, and every slider array and hats at least 2.
            /// </summary>
            public unsafe void LoadFromEvent(ref LowLevelInputEvent lev) {
                byte* buff = (byte*)((IntPtr)lev._buffer).ToPointer();
                // Each of the four ints carries 32 buttons: bit n of int b becomes button b*32+n.
                // For example, a second int of 5 (bits 0 and 2) sets buttons 32 and 34 and clears
                // 33 and 35–63.
                for(int bIdx = 0; bIdx < 4; bIdx++) {
                    int val = ((int*)(buff + lev.byteIndex_buttonsStart))[bIdx];
                    for(int num = 0; num < 32; num++) {
                        buttons[bIdx * 32 + num] = (val & (1 << num)) != 0;
                    }
                }
                // The floats are read back to back from one pointer, so each field's slot is fixed
                // by its position in this sequence. Floats are taken as stored, with no
                // normalization on the way in.
                float* ptr = (float*)(buff + lev.byteIndex_axesStart);
                for(int i = 0; i < 2; i++) {
                    slidersA[i] = *ptr;
                    ptr++;
                }
                axis0 = *ptr;
                ptr++;
                axis1 = *ptr;
                ptr++;
                axis2 = *ptr;
                ptr++;
                axis3 = *ptr;
                ptr++;
                axis4 = *ptr;
                ptr++;
                axis5 = *ptr;
                ptr++;
                axis6 = *ptr;
                ptr++;
                axis7 = *ptr;
                ptr++;
                axis8 = *ptr;
                ptr++;
                for(int i = 0; i < 2; i++) {
                    slidersB[i] = *ptr;
                    ptr++;
                }
                axis9 = *ptr;
                ptr++;
                axis10 = *ptr;
                ptr++;
                axis11 = *ptr;
                ptr++;
                axis12 = *ptr;
                ptr++;
                axis13 = *ptr;
                ptr++;
                axis14 = *ptr;
                ptr++;
                for(int i = 0; i < 2; i++) {
                    slidersC[i] = *ptr;
                    ptr++;
                }
                axis15 = *ptr;
                ptr++;
                axis16 = *ptr;
                ptr++;
                axis17 = *ptr;
                ptr++;
                for(int i = 0; i < 2; i++) {
                    slidersD[i] = *ptr;
                    ptr++;
                }
                axis18 = *ptr;
                ptr++;
                axis19 = *ptr;
                ptr++;
                axis20 = *ptr;
                ptr++;
                axis21 = *ptr;
                ptr++;
                axis22 = *ptr;
                ptr++;
                axis23 = *ptr;
                ptr++;
                // Hats sit at their own offset, separate from the axis block, and are read as
                // plain ints.
                int* hatsPtr = (int*)(buff + lev.byteIndex_hatsStart);
                for(int i = 0; i < 2; i++) {
                    hats[i] = *hatsPtr;
                    hatsPtr++;
                }
            }

            /// <summary>
            /// Static, so it writes only into the buffer lev points to and never touches a
            /// ControllerState instance. All values come from the snapshot s.
            /// </summary>
            public unsafe static void WriteToEvent(ControllerSnapshot s, double age, LowLevelInputEvent lev) {
                var hats = s.hats;
                var slidersA = s.slidersA;
                var slidersB = s.slidersB;
                var slidersC = s.slidersC;
                var slidersD = s.slidersD;
                // Age is written as a double at fixed byte offset 4. The other sections use the
                // event's byteIndex offsets instead.
                byte* buff = (byte*)((IntPtr)lev._buffer).ToPointer();
                *(double*)(buff + 4) = age;
                // val gathers button bits, num is the bit position and bIdx the target int.
                // Because 128 is a multiple of 32, the flush below runs exactly four times and no
                // bits are left unwritten.
                int val = 0;
                int bIdx = 0;
                int num = 0;
                for(int i = 0; i < 128; i++) {
                    if(s.buttons[i]) {
                        val |= 1 << num;
                    }
                    num++;
                    // For example, at i = 31, num reaches 32 and buttons 0–31 go to int 0. Then
                    // val and num restart for buttons 32–63 in int 1.
                    if(num == 32) {
                        ((int*)(buff + lev.byteIndex_buttonsStart))[bIdx] = val;
                        num = 0;
                        val = 0;
                        bIdx++;
                    }
                }
                // Each axis and slider passes through NormalizeAxisValue before it is stored.
                // LoadFromEvent copies floats back unchanged, so a write followed by a load yields
                // the normalized values.
                float* ptr = (float*)(buff + lev.byteIndex_axesStart);
                for(int i = 0; i < 2; i++) {
                    *ptr = NormalizeAxisValue(slidersA[i]);
                    ptr++;
                }
                *ptr = NormalizeAxisValue(s.axis0);
                ptr++;
                *ptr = NormalizeAxisValue(s.axis1);
                ptr++;
                *ptr = NormalizeAxisValue(s.axis2);
                ptr++;
                *ptr = NormalizeAxisValue(s.axis3);
                ptr++;
                *ptr = NormalizeAxisValue(s.axis4);
                ptr++;
                *ptr = NormalizeAxisValue(s.axis5);
                ptr++;
                *ptr = NormalizeAxisValue(s.axis6);
                ptr++;
                *ptr = NormalizeAxisValue(s.axis7);
                ptr++;
                *ptr = NormalizeAxisValue(s.axis8);
                ptr++;
                // Sliders B follow axis8, matching the slot they occupy in LoadFromEvent.
                for(int i = 0; i < 2; i++) {
                    *ptr = NormalizeAxisValue(slidersB[i]);
                    ptr++;
                }
                *ptr = NormalizeAxisValue(s.axis9);
                ptr++;
                *ptr = NormalizeAxisValue(s.axis10);
                ptr++;
                *ptr = NormalizeAxisValue(s.axis11);
                ptr++;
                *ptr = NormalizeAxisValue(s.axis12);
                ptr++;
                *ptr = NormalizeAxisValue(s.axis13);
                ptr++;
                *ptr = NormalizeAxisValue(s.axis14);
                ptr++;
                for(int i = 0; i < 2; i++) {
                    *ptr = NormalizeAxisValue(slidersC[i]);
                    ptr++;
                }
                *ptr = NormalizeAxisValue(s.axis15);
                ptr++;
                *ptr = NormalizeAxisValue(s.axis16);
                ptr++;
                *ptr = NormalizeAxisValue(s.axis17);
                ptr++;
                // Sliders D sit between axis17 and axis18, the same place LoadFromEvent reads them
                // from.
                for (int i = 0; i < 2; i++) {
                    *ptr = NormalizeAxisValue(slidersD[i]);
                    ptr++;
                }
                *ptr = NormalizeAxisValue(s.axis18);
                ptr++;
                *ptr = NormalizeAxisValue(s.axis19);
                ptr++;
                *ptr = NormalizeAxisValue(s.axis20);
                ptr++;
                *ptr = NormalizeAxisValue(s.axis21);
                ptr++;
                *ptr = NormalizeAxisValue(s.axis22);
                ptr++;
                *ptr = NormalizeAxisValue(s.axis23);
                ptr++;
                // Hats are copied as raw ints with no normalization. Only the first two entries of
                // s.hats are written.
                int* hatsPtr = (int*)(buff + lev.byteIndex_hatsStart);
                for(int i = 0; i < 2; i++) {
                    *hatsPtr = hats[i];
                    hatsPtr++;
                }
            }
        }
    }

    private partial class JoystickStateCache {
        /// <summary>
        /// The cached snapshot and its buffer are separate fields, each of its own type.
        /// </summary>
        private ControllerSnapshot state;
        private ControllerStateBuffer stateBuffer;
        /// <summary>
        /// The axis minimum, maximum and zero point are ints, while ControllerState keeps axes as
        /// floats.
        /// </summary>
        private int axisMin;
        private int axisMax;
        private int axisZero;
        /// <summary>
        /// The event timeout is kept as a float.
        /// </summary>
        private float eventTimeout;
    }
}
