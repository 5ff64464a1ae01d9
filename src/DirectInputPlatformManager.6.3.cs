/*
 * Keeps controller state snapshots in a byte queue and replays them onto button values with their
 * timestamps; also holds axis settings for a state interpolator. WriteControllerStateData packs a
 * ButtonStateSet into a fixed byte layout: the button bytes, then 34 ints, then a float time.
 * UpdateMode1 later drains the queued snapshots, and ReadControllerStateData unpacks them using
 * the same layout. ClearControllerAppStateQueue empties the queue and resets both held state sets
 * under syncLock. Disposal unsubscribes from the thread updater event only once. StateInterpolator
 * instances are built either from raw axis settings or by copying another interpolator onto a new
 * ButtonStateSet.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

internal partial class DirectInputPlatformManager : Rewired.PlatformInputManager, IInputStateSink {

    private partial class ButtonStateBuffer : System.IDisposable {

        /// <summary>
        /// Replays every queued snapshot onto BnImOxyqoQsJmoPcIFgwqlVCKGL in queue order. Only the
        /// last snapshot is fully decoded into state. The earlier ones only refresh the button
        /// flags before their values are pushed.
        /// </summary>
        private unsafe void UpdateMode1(ButtonStateSet state) {
            // The count is in whole snapshots. For example, if StartRead reports 3 * SnapshotSize
            // bytes, count is 3.
            int count = snapshotQueue.StartRead() / SnapshotSize;
            if (count == 0) {
                return;
            }
            bool[] buttons = state.Buttons;
            // Each successful Read places the next snapshot in snapshotBuffer. The loop stops when
            // Read returns zero or less.
            while (snapshotQueue.Read() > 0) {
                // With three snapshots queued, the first two take this branch (count 3, then 2),
                // and the third (count 1) takes the full decode. State therefore ends up matching
                // the newest snapshot.
                if (count > 1) {
                    for (int i = 0; i < LDwMBYEJLUaUarzbZiWAzaYcsHF; i++) {
                        buttons[i] = snapshotBuffer[i] != 0;
                    }
                } else {
                    ReadControllerStateData(snapshotBuffer, state);
                }
                float time;
                fixed (byte* bytes = snapshotBuffer) {
                    // TimeOffset must point at the float that WriteControllerStateData stores
                    // after the 34 ints, which is ButtonCount + 136 bytes into the snapshot. Any
                    // other value would read part of an int as the time.
                    time = *(float*)(bytes + TimeOffset);
                }
                for (int i = 0; i < LDwMBYEJLUaUarzbZiWAzaYcsHF; i++) {
                    // Each button is set with the time of its own snapshot, so changes between
                    // snapshots reach the target in order instead of collapsing into the last one.
                    BnImOxyqoQsJmoPcIFgwqlVCKGL.SetValue(i, buttons[i], time);
                }
                count--;
            }
        }

        /// <summary>
        /// Unpacks one snapshot into state in the exact order that WriteControllerStateData writes
        /// it. The ints are laid out as arrays of two and scalars: 2, 9, 2, 3, 2, 3, 2, 3, 2, 6.
        /// Each array field must hold at least two elements, and Buttons must hold at least
        /// ButtonCount.
        /// </summary>
        private unsafe void ReadControllerStateData(byte[] data, ButtonStateSet state) {
            fixed (byte* bytes = data) {
                int[] values4 = state.MkSGICDfSBvHVOcXCrxWGSpWAhB;
                int[] values1 = state.ttsEPihnflhuiDmmsOvrmtxqLuY;
                int[] values3 = state.hAhBbAdxnfZylNrlmUuzcaCuuic;
                int[] values5 = state.QsLexcEOExewwXHklfpApikuOUp;
                int[] values6 = state.jbJQTAFvSAyIvalDPgNlCkeyUaX;
                fixed (bool* buttons = state.Buttons) {
                    // Copies ButtonCount raw bytes straight into the bool array. Each byte becomes
                    // one bool, and a zero byte means false.
                    Marshal.Copy(data, 0, (IntPtr)buttons, ButtonCount);
                }
                // The int fields begin directly after the button bytes, with no padding.
                int* ptr = (int*)(bytes + ButtonCount);
                for (int i = 0; i < 2; i++) {
                    values1[i] = *ptr++;
                }
                state.cvkpEIoruTpQQeYUYgZbFrFcPyL = *ptr++;
                state.WinxtfeprMZCFLPMzhLmvKeLouV = *ptr++;
                state.xxrhmKJFrHMZIcUNqOKEkpqrwOy = *ptr++;
                state.qjdxBbGBiqyHNiNRzmRIoFnBejU = *ptr++;
                state.OOCvJatBQjyZAHUkArhXUeMwQAb = *ptr++;
                state.zHNBHZJRajrnhVJIXtQRqnYiXeI = *ptr++;
                state.WzbOKWXXmxuFjmtBGTUkVmBZBPH = *ptr++;
                state.cVNrDsphKNsYDRdnwnOkvCCOLto = *ptr++;
                state.TmrOojMxHSQlHNKPQUbisjnPact = *ptr++;
                for (int i = 0; i < 2; i++) {
                    values3[i] = *ptr++;
                }
                state.xmcSMiAmQaxRuWmKsIkrdtQmykHp = *ptr++;
                state.bFNBUwRWzpbXtVtrmkfKYMytRpA = *ptr++;
                state.sDqaGaKeTqhNxjnrKnKOdDvxXkeB = *ptr++;
                for (int i = 0; i < 2; i++) {
                    values4[i] = *ptr++;
                }
                state.cgNKboyZoorakQtfXrrMJdlwOxw = *ptr++;
                state.nQCEepRBKpzlFVhBULJIaCYFtYN = *ptr++;
                state.oyPEcMQnnkOxrPyIgOtkgvqgJoU = *ptr++;
                for (int i = 0; i < 2; i++) {
                    values5[i] = *ptr++;
                }
                state.bSRFoMAsFKKGvJNIpqTYGlxgZkgA = *ptr++;
                state.xvaLDuWhnRdpFdKyeabMseGCdNiF = *ptr++;
                state.ACicpnqyiJfBkrBwqVxNglGLtkb = *ptr++;
                for (int i = 0; i < 2; i++) {
                    values6[i] = *ptr++;
                }
                state.GlUfdEqybNMqITZrAuGqAQPsznd = *ptr++;
                state.PNaUTWiFkAiJnorZomgaTIsSGxL = *ptr++;
                state.kNtNGvxinSozCeVZbdnenWTlSnc = *ptr++;
                state.TTOPGlLDEsHTmTBvlVbQnliaNhn = *ptr++;
                state.rpEfUgkiwOUAHYqBjCDXFkdiHmGa = *ptr++;
                state.nGWYMaiRWQPzdPwlQHexAGIbxvg = *ptr++;
            }
        }

        /// <summary>
        /// Mirrors ReadControllerStateData field by field and then appends time. Reordering or
        /// adding a field here without the same change in the reader and in ClearControllerAppState
        /// would shift every later value. The data array must hold ButtonCount + 140 bytes.
        /// </summary>
        private unsafe void WriteControllerStateData(ButtonStateSet state, float time, byte[] data) {
            fixed (byte* bytes = data) {
                int[] values4 = state.MkSGICDfSBvHVOcXCrxWGSpWAhB;
                int[] values1 = state.ttsEPihnflhuiDmmsOvrmtxqLuY;
                int[] values3 = state.hAhBbAdxnfZylNrlmUuzcaCuuic;
                int[] values5 = state.QsLexcEOExewwXHklfpApikuOUp;
                int[] values6 = state.jbJQTAFvSAyIvalDPgNlCkeyUaX;
                fixed (bool* buttons = state.Buttons) {
                    Marshal.Copy((IntPtr)buttons, data, 0, ButtonCount);
                }
                int* ptr = (int*)(bytes + ButtonCount);
                for (int i = 0; i < 2; i++) {
                    *ptr++ = values1[i];
                }
                *ptr++ = state.cvkpEIoruTpQQeYUYgZbFrFcPyL;
                *ptr++ = state.WinxtfeprMZCFLPMzhLmvKeLouV;
                *ptr++ = state.xxrhmKJFrHMZIcUNqOKEkpqrwOy;
                *ptr++ = state.qjdxBbGBiqyHNiNRzmRIoFnBejU;
                *ptr++ = state.OOCvJatBQjyZAHUkArhXUeMwQAb;
                *ptr++ = state.zHNBHZJRajrnhVJIXtQRqnYiXeI;
                *ptr++ = state.WzbOKWXXmxuFjmtBGTUkVmBZBPH;
                *ptr++ = state.cVNrDsphKNsYDRdnwnOkvCCOLto;
                *ptr++ = state.TmrOojMxHSQlHNKPQUbisjnPact;
                for (int i = 0; i < 2; i++) {
                    *ptr++ = values3[i];
                }
                *ptr++ = state.xmcSMiAmQaxRuWmKsIkrdtQmykHp;
                *ptr++ = state.bFNBUwRWzpbXtVtrmkfKYMytRpA;
                *ptr++ = state.sDqaGaKeTqhNxjnrKnKOdDvxXkeB;
                for (int i = 0; i < 2; i++) {
                    *ptr++ = values4[i];
                }
                *ptr++ = state.cgNKboyZoorakQtfXrrMJdlwOxw;
                *ptr++ = state.nQCEepRBKpzlFVhBULJIaCYFtYN;
                *ptr++ = state.oyPEcMQnnkOxrPyIgOtkgvqgJoU;
                for (int i = 0; i < 2; i++) {
                    *ptr++ = values5[i];
                }
                *ptr++ = state.bSRFoMAsFKKGvJNIpqTYGlxgZkgA;
                *ptr++ = state.xvaLDuWhnRdpFdKyeabMseGCdNiF;
                *ptr++ = state.ACicpnqyiJfBkrBwqVxNglGLtkb;
                for (int i = 0; i < 2; i++) {
                    *ptr++ = values6[i];
                }
                *ptr++ = state.GlUfdEqybNMqITZrAuGqAQPsznd;
                *ptr++ = state.PNaUTWiFkAiJnorZomgaTIsSGxL;
                *ptr++ = state.kNtNGvxinSozCeVZbdnenWTlSnc;
                *ptr++ = state.TTOPGlLDEsHTmTBvlVbQnliaNhn;
                *ptr++ = state.rpEfUgkiwOUAHYqBjCDXFkdiHmGa;
                *ptr++ = state.nGWYMaiRWQPzdPwlQHexAGIbxvg;
                *(float*)ptr = time;
            }
        }

        /// <summary>
        /// The lock keeps the queue clear and both state resets together. Without it, a concurrent
        /// writer could queue a snapshot between these steps.
        /// </summary>
        private void ClearControllerAppStateQueue() {
            lock (syncLock) {
                snapshotQueue.Clear();
                ClearControllerAppState(yBpIYtARWXLWQfqAklSchLWlNGIJ);
                ClearControllerAppState(YjCVEHKxguCGRNiIbxIQrulYcrC);
            }
        }

        /// <summary>
        /// A null state is ignored, so either held set may be missing. Every field is reset except
        /// MkSGICDfSBvHVOcXCrxWGSpWAhB.
        /// </summary>
        private void ClearControllerAppState(ButtonStateSet state) {
            if (state == null) {
                return;
            }
            Array.Clear(state.Buttons, 0, ButtonCount);
            Array.Clear(state.ttsEPihnflhuiDmmsOvrmtxqLuY, 0, 2);
            state.cvkpEIoruTpQQeYUYgZbFrFcPyL = 0;
            state.WinxtfeprMZCFLPMzhLmvKeLouV = 0;
            state.xxrhmKJFrHMZIcUNqOKEkpqrwOy = 0;
            state.qjdxBbGBiqyHNiNRzmRIoFnBejU = 0;
            state.OOCvJatBQjyZAHUkArhXUeMwQAb = 0;
            state.zHNBHZJRajrnhVJIXtQRqnYiXeI = 0;
            state.WzbOKWXXmxuFjmtBGTUkVmBZBPH = 0;
            state.cVNrDsphKNsYDRdnwnOkvCCOLto = 0;
            state.TmrOojMxHSQlHNKPQUbisjnPact = 0;
            Array.Clear(state.hAhBbAdxnfZylNrlmUuzcaCuuic, 0, 2);
            state.xmcSMiAmQaxRuWmKsIkrdtQmykHp = 0;
            state.bFNBUwRWzpbXtVtrmkfKYMytRpA = 0;
            state.sDqaGaKeTqhNxjnrKnKOdDvxXkeB = 0;
            for (int i = 0; i < 2; i++) {
                // These two entries reset to -1 rather than 0, so a cleared state is not all
                // zeros.
                state.MkSGICDfSBvHVOcXCrxWGSpWAhB[i] = -1;
            }
            state.cgNKboyZoorakQtfXrrMJdlwOxw = 0;
            state.nQCEepRBKpzlFVhBULJIaCYFtYN = 0;
            state.oyPEcMQnnkOxrPyIgOtkgvqgJoU = 0;
            Array.Clear(state.QsLexcEOExewwXHklfpApikuOUp, 0, 2);
            state.bSRFoMAsFKKGvJNIpqTYGlxgZkgA = 0;
            state.xvaLDuWhnRdpFdKyeabMseGCdNiF = 0;
            state.ACicpnqyiJfBkrBwqVxNglGLtkb = 0;
            Array.Clear(state.jbJQTAFvSAyIvalDPgNlCkeyUaX, 0, 2);
            state.GlUfdEqybNMqITZrAuGqAQPsznd = 0;
            state.PNaUTWiFkAiJnorZomgaTIsSGxL = 0;
            state.kNtNGvxinSozCeVZbdnenWTlSnc = 0;
            state.TTOPGlLDEsHTmTBvlVbQnliaNhn = 0;
            state.rpEfUgkiwOUAHYqBjCDXFkdiHmGa = 0;
            state.nGWYMaiRWQPzdPwlQHexAGIbxvg = 0;
        }

        public void Dispose() {
            ReleaseResources(true);
            GC.SuppressFinalize(this);
        }

        ~ButtonStateBuffer() {
            ReleaseResources(false);
        }

        /// <summary>
        /// The disposed flag makes repeat calls no-ops. Resume runs only on the Dispose path, not
        /// from the finalizer. The event is unsubscribed on both paths.
        /// </summary>
        protected virtual void ReleaseResources(bool disposing) {
            if (disposed) {
                return;
            }
            if (disposing) {
                Resume();
            }
            // The cast to object forces a plain reference comparison, bypassing any overloaded
            // equality operator on the updater type.
            if ((object)InputRuntime.ThreadUpdater != null) {
                InputRuntime.ThreadUpdater.ThreadUpdateEvent -= OnThreadUpdate;
            }
            disposed = true;
        }
    }

    private partial class StateInterpolator {
        /// <summary>
        /// The report set is created empty by the public constructor. It is separate from the
        /// ButtonStateSet wrapped in joystickState.
        /// </summary>
        private ButtonStateSet report;
        private JoystickState joystickState;
        private int axisMin;
        private int axisMax;
        private int axisZero;
        /// <summary>
        /// Receives the eventTimeout argument of the public constructor. It is passed unchanged
        /// when an interpolator is copied.
        /// </summary>
        private float axisTimeout;

        public ButtonStateSet Report {
            get {
                return report;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when either argument is missing. Otherwise it builds a
        /// copy that uses source's axis settings but wraps the given state.
        /// </summary>
        public static StateInterpolator Create(StateInterpolator source, ButtonStateSet state) {
            if (source == null || state == null) {
                return null;
            }
            return new StateInterpolator(source, state);
        }

        /// <summary>
        /// The chained private constructor stores the axis settings first. This body then creates
        /// the joystick wrapper and a new report.
        /// </summary>
        public StateInterpolator(ButtonStateSet state, int axisMin, int axisMax, int axisZero, float eventTimeout) : this(axisMin, axisMax, axisZero, eventTimeout) {
            joystickState = new JoystickState(state);
            report = new ButtonStateSet();
        }

        /// <summary>
        /// Chaining through the public constructor means joystickState and report already exist
        /// when CopyFrom runs.
        /// </summary>
        private StateInterpolator(StateInterpolator source, ButtonStateSet state) : this(state, source.axisMin, source.axisMax, source.axisZero, source.axisTimeout) {
            CopyFrom(source);
        }

        private StateInterpolator(int axisMin, int axisMax, int axisZero, float axisTimeout) {
            this.axisMin = axisMin;
            this.axisMax = axisMax;
            this.axisZero = axisZero;
            this.axisTimeout = axisTimeout;
        }
    }
}
