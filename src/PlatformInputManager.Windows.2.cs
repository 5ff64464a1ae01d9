/*
 * Moves controller input reports between an InputReport object and a flat byte buffer, resets
 * reports, handles disposal of the tracker, and turns per-update report changes into an output
 * report. ButtonStateTracker writes one byte per button followed by 32-bit fields in a fixed
 * order, and it reads that same order back, so ReadReport and WriteReport must list the fields
 * identically. ClearReports empties the report buffer and resets both stored reports while holding
 * syncLock. AxisProcessor runs DeltaTracker on each Update2 call and copies the result, passed
 * through RemapToRange, into baseState, which Output exposes. When nothing changes for axisTimeout
 * past the tracker's elapsed time, Update2 clears that output instead.
 */
using System;
using Rewired.Utils.Classes.Utility;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IDirectInputSource {

    private partial class ButtonStateTracker : IDisposable {

        /// <summary>
        /// Fills report from buffer in the layout WriteReport produces: ButtonStateCount button
        /// bytes, then 34 consecutive ints. The code does no bounds checks inside fixed, so buffer
        /// must hold at least ButtonStateCount plus 136 bytes.
        /// </summary>
        private unsafe void ReadReport(byte[] buffer, InputReport report) {
            fixed(byte *p = buffer) {
                // Reinterprets the pinned bytes as ints, so each step of p32 moves four bytes.
                var p32 = (int *)p;
                // These locals hold the same array references as report, so indexing them writes
                // straight into report's arrays.
                var vibrationRightMotor = report.vibrationRightMotor;
                var axisLeftX = report.axisLeftX;
                var axisRightY = report.axisRightY;
                var axisRightX = report.axisRightX;
                var axisLeftY = report.axisLeftY;
                fixed(bool *pBool = report.buttons) {
                    // Copies one source byte into each bool element, because a managed bool
                    // occupies one byte.
                    System.Runtime.InteropServices.Marshal.Copy(buffer, 0, (IntPtr)pBool, ButtonStateCount);
                }
                // Integer division gives the number of ints the button region spans. For example,
                // a count of 16 skips 4 ints, which is 16 bytes. Any remainder is dropped, and
                // WriteReport uses the same expression, so both methods stay aligned.
                p32 += ButtonStateCount / sizeof(int);
                for(int i = 0; i < 2; ++i) {
                    vibrationRightMotor[i] = *p32;
                    // sizeof(int) / 4 is 1, so every advance in this method moves exactly one int.
                    p32 += sizeof(int) / 4;
                }
                // After the two vibration ints, nine scalar fields follow at int offsets 2 through
                // 10 past the buttons.
                report.triggerRight = *(p32);
                p32 += sizeof(int) / 4;
                report.triggerLeft = *(p32);
                p32 += sizeof(int) / 4;
                report.axisLeft = *(p32);
                p32 += sizeof(int) / 4;
                report.axisLeftTrigger = *(p32);
                p32 += sizeof(int) / 4;
                report.axisRightTrigger = *(p32);
                p32 += sizeof(int) / 4;
                report.supportFlags = *(p32);
                p32 += sizeof(int) / 4;
                report.capabilityFlags = *(p32);
                p32 += sizeof(int) / 4;
                report.maxBatteryLevel = *(p32);
                p32 += sizeof(int) / 4;
                report.batteryLevel = *(p32);
                p32 += sizeof(int) / 4;
                // Four axis groups follow, each holding two samples then min, max and zero, which
                // is five ints per group, at offsets 11 through 30.
                for(int i = 0; i < 2; ++i) {
                    axisRightY[i] = *(p32);
                    p32 += sizeof(int) / 4;
                }
                report.axisRightYMin = *(p32);
                p32 += sizeof(int) / 4;
                report.axisRightYMax = *(p32);
                p32 += sizeof(int) / 4;
                report.axisRightYZero = *(p32);
                p32 += sizeof(int) / 4;
                for(int i = 0; i < 2; ++i) {
                    axisRightX[i] = *(p32);
                    p32 += sizeof(int) / 4;
                }
                report.axisRightXMin = *(p32);
                p32 += sizeof(int) / 4;
                report.axisRightXMax = *(p32);
                p32 += sizeof(int) / 4;
                report.axisRightXZero = *(p32);
                p32 += sizeof(int) / 4;
                for(int i = 0; i < 2; ++i) {
                    axisLeftY[i] = *(p32);
                    p32 += sizeof(int) / 4;
                }
                report.axisLeftYMin = *(p32);
                p32 += sizeof(int) / 4;
                report.axisLeftYMax = *(p32);
                p32 += sizeof(int) / 4;
                report.axisLeftYZero = *(p32);
                p32 += sizeof(int) / 4;
                for(int i = 0; i < 2; ++i) {
                    axisLeftX[i] = *(p32);
                    p32 += sizeof(int) / 4;
                }
                report.axisLeftXMin = *(p32);
                p32 += sizeof(int) / 4;
                report.axisLeftXMax = *(p32);
                p32 += sizeof(int) / 4;
                report.axisLeftXZero = *(p32);
                p32 += sizeof(int) / 4;
                // The last three trigger calibration ints sit at offsets 31 through 33, so the
                // read ends 136 bytes past the buttons.
                report.axisLeftTriggerMin = *(p32);
                p32 += sizeof(int) / 4;
                report.axisLeftTriggerMax = *(p32);
                p32 += sizeof(int) / 4;
                report.axisLeftTriggerZero = *(p32);
                p32 += sizeof(int) / 4;
            }
        }
        /// <summary>
        /// Inverse of ReadReport, using the same field order and offsets. It then stores
        /// elapsedTime as a float in the next slot, so buffer needs ButtonStateCount plus 140
        /// bytes. Reordering or adding a field requires the same change in ReadReport.
        /// </summary>
        private unsafe void WriteReport(InputReport source, float elapsedTime, byte[] buffer) {
            fixed(byte *p = buffer) {
                var p32 = (int *)p;
                var vibrationRightMotor = source.vibrationRightMotor;
                var axisLeftX = source.axisLeftX;
                var axisRightY = source.axisRightY;
                var axisRightX = source.axisRightX;
                var axisLeftY = source.axisLeftY;
                fixed(bool *pBool = source.buttons) {
                    // Copies the button bools out as raw bytes, one per button, into the start of
                    // buffer.
                    System.Runtime.InteropServices.Marshal.Copy((IntPtr)pBool, buffer, 0, ButtonStateCount);
                }
                p32 += ButtonStateCount / sizeof(int);
                for(int i = 0; i < 2; ++i) {
                    *p32 = vibrationRightMotor[i];
                    p32 += sizeof(int) / 4;
                }
                *p32 = source.triggerRight;
                p32 += sizeof(int) / 4;
                *p32 = source.triggerLeft;
                p32 += sizeof(int) / 4;
                *p32 = source.axisLeft;
                p32 += sizeof(int) / 4;
                *p32 = source.axisLeftTrigger;
                p32 += sizeof(int) / 4;
                *p32 = source.axisRightTrigger;
                p32 += sizeof(int) / 4;
                *p32 = source.supportFlags;
                p32 += sizeof(int) / 4;
                *p32 = source.capabilityFlags;
                p32 += sizeof(int) / 4;
                *p32 = source.maxBatteryLevel;
                p32 += sizeof(int) / 4;
                *p32 = source.batteryLevel;
                p32 += sizeof(int) / 4;
                for(int i = 0; i < 2; ++i) {
                    *p32 = axisRightY[i];
                    p32 += sizeof(int) / 4;
                }
                *p32 = source.axisRightYMin;
                p32 += sizeof(int) / 4;
                *p32 = source.axisRightYMax;
                p32 += sizeof(int) / 4;
                *p32 = source.axisRightYZero;
                p32 += sizeof(int) / 4;
                for(int i = 0; i < 2; ++i) {
                    *p32 = axisRightX[i];
                    p32 += sizeof(int) / 4;
                }
                *p32 = source.axisRightXMin;
                p32 += sizeof(int) / 4;
                *p32 = source.axisRightXMax;
                p32 += sizeof(int) / 4;
                *p32 = source.axisRightXZero;
                p32 += sizeof(int) / 4;
                for(int i = 0; i < 2; ++i) {
                    *p32 = axisLeftY[i];
                    p32 += sizeof(int) / 4;
                }
                *p32 = source.axisLeftYMin;
                p32 += sizeof(int) / 4;
                *p32 = source.axisLeftYMax;
                p32 += sizeof(int) / 4;
                *p32 = source.axisLeftYZero;
                p32 += sizeof(int) / 4;
                for(int i = 0; i < 2; ++i) {
                    *p32 = axisLeftX[i];
                    p32 += sizeof(int) / 4;
                }
                *p32 = source.axisLeftXMin;
                p32 += sizeof(int) / 4;
                *p32 = source.axisLeftXMax;
                p32 += sizeof(int) / 4;
                *p32 = source.axisLeftXZero;
                p32 += sizeof(int) / 4;
                *p32 = source.axisLeftTriggerMin;
                p32 += sizeof(int) / 4;
                *p32 = source.axisLeftTriggerMax;
                p32 += sizeof(int) / 4;
                *p32 = source.axisLeftTriggerZero;
                p32 += sizeof(int) / 4;
                *((float *)p32) = elapsedTime;
                p32 += sizeof(float) / 4;
            }
        }
        /// <summary>
        /// Holding syncLock keeps the buffer clear and both resets together as one step, relative
        /// to other code that locks the same object.
        /// </summary>
        private void ClearReports() {
            lock(syncLock) {
                reportBuffer.Clear();
                // ResetReport ignores null, so this is safe to call before previousReport or
                // currentReport has been assigned.
                ResetReport(previousReport);
                ResetReport(currentReport);
            }
        }
        /// <summary>
        /// Resets report in place, field by field, in the order ReadReport uses. The arrays are
        /// cleared rather than replaced, so any other holder of the same arrays sees the reset.
        /// </summary>
        private void ResetReport(InputReport report) {
            if(report == null)
                return;
            // Array.Clear throws if buttons has fewer than ButtonStateCount elements, so the array
            // must be at least that long.
            Array.Clear(report.buttons, 0, ButtonStateCount);
            Array.Clear(report.vibrationRightMotor, 0, 2);
            report.triggerRight = 0;
            report.triggerLeft = 0;
            report.axisLeft = 0;
            report.axisLeftTrigger = 0;
            report.axisRightTrigger = 0;
            report.supportFlags = 0;
            report.capabilityFlags = 0;
            report.maxBatteryLevel = 0;
            report.batteryLevel = 0;
            Array.Clear(report.axisRightY, 0, 2);
            report.axisRightYMin = 0;
            report.axisRightYMax = 0;
            report.axisRightYZero = 0;
            for(int i = 0; i < 2; ++i) {
                report.axisRightX[i] = -1;
            }
            report.axisRightXMin = 0;
            report.axisRightXMax = 0;
            report.axisRightXZero = 0;
            Array.Clear(report.axisLeftY, 0, 2);
            report.axisLeftYMin = 0;
            report.axisLeftYMax = 0;
            report.axisLeftYZero = 0;
            Array.Clear(report.axisLeftX, 0, 2);
            report.axisLeftXMin = 0;
            report.axisLeftXMax = 0;
            report.axisLeftXZero = 0;
            report.axisLeftTriggerMin = 0;
            report.axisLeftTriggerMax = 0;
            report.axisLeftTriggerZero = 0;
        }
        /// <summary>
        /// Runs the disposing path, then suppresses finalization so the finalizer does not repeat
        /// the work.
        /// </summary>
        public void Dispose() {
            Dispose4(true/*disposing*/);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The finalizer passes false, which skips Disable but still unsubscribes from the thread
        /// update event.
        /// </summary>
        ~ButtonStateTracker() {
            Dispose4(false/*disposing*/);
        }
        /// <summary>
        /// The isDisposed check makes repeated calls do nothing. Disable runs only from an explicit
        /// Dispose. Removing OnThreadUpdate does nothing if it was never subscribed.
        /// </summary>
        protected virtual void Dispose4(bool disposing) {
            if(isDisposed)
                return;
            if(disposing)
                Disable();
            if(XInputPlugin.threadUpdateModel != null)
                XInputPlugin.threadUpdateModel.ThreadUpdateEvent -= OnThreadUpdate;
            isDisposed = true;
        }
    }
    private partial class AxisProcessor {
        /// <summary>
        /// Output report rebuilt on each update that has changes. Update2 clears it after a quiet
        /// period.
        /// </summary>
        private InputReport baseState;
        /// <summary>
        /// Tracks the input report passed to the constructor and supplies the delta, the current
        /// state and the elapsed time to Update2.
        /// </summary>
        private DeltaTracker deltaState;
        /// <summary>
        /// axisMin, axisMax and axisZero are stored only so the private copy constructor can pass
        /// them to a new instance.
        /// </summary>
        private int axisMin;
        private int axisMax;
        private int axisZero;
        /// <summary>
        /// Added to deltaState.ElapsedTime. Once an update's elapsedTime reaches that sum with no
        /// changes, baseState is cleared.
        /// </summary>
        private float axisTimeout;
        /// <summary>
        /// Returns the live baseState instance, so a caller holding it sees every later update and
        /// clear.
        /// </summary>
        public InputReport Output {
            get { return baseState; }
        }
        /// <summary>
        /// Returns null when either argument is null instead of throwing. Otherwise it builds a
        /// processor over state that reuses source's range and timeout values.
        /// </summary>
        public static JoystickInputManager.AxisProcessor Create(JoystickInputManager.AxisProcessor source, InputReport state) {
            if(source == null || state == null)
                return null;
            return new JoystickInputManager.AxisProcessor(source, state);
        }
        /// <summary>
        /// Creates a DeltaTracker over state and a fresh, empty output report. The other
        /// constructor's field assignments run first.
        /// </summary>
        public AxisProcessor(InputReport state, int axisMin, int axisMax, int axisZero, float eventTimeout) : this(axisMin, axisMax, axisZero, eventTimeout) {
            deltaState = new DeltaTracker(state);
            baseState = new InputReport();
        }
        /// <summary>
        /// Chains to the public constructor, which in turn chains to the field constructor.
        /// CopyFrom(source) therefore runs last, after deltaState and baseState already exist.
        /// </summary>
        private AxisProcessor(AxisProcessor source, InputReport state) : this(
                state,
                source.axisMin,
                source.axisMax,
                source.axisZero,
                source.axisTimeout
            ) { CopyFrom(source); }
        private AxisProcessor(int axisMin, int axisMax, int axisZero, float axisTimeout) {
            this.axisMin = axisMin;
            this.axisMax = axisMax;
            this.axisZero = axisZero;
            this.axisTimeout = axisTimeout;
        }
        /// <summary>
        /// Computes the delta first, because HasChanges, ElapsedTime and the delta and current
        /// states all come from that call. Example: with axisTimeout 0.5 and ElapsedTime 2.0, an
        /// unchanged update at 2.4 keeps the output, while one at 2.5 clears it.
        /// </summary>
        public void Update2(float elapsedTime) {
            InputReport source, current;
            deltaState.ComputeDelta(elapsedTime);
            if(!deltaState.HasChanges) {
                if(elapsedTime >= deltaState.ElapsedTime + axisTimeout)
                    baseState.Clear();
                return;
            }
            source = deltaState.DeltaState;
            current = deltaState.CurrentState;
            // Buttons come from the current state, not the delta, so a held button stays set in
            // the output. Every loop is bounded by baseState's array lengths, so the source arrays
            // must be at least that long.
            for(int i = 0; i < baseState.buttons.Length; ++i) {
                baseState.buttons[i] = current.buttons[i];
            }
            for(int i = 0; i < baseState.vibrationRightMotor.Length; ++i) {
                // All non-button fields, including the flags and battery values, are taken from
                // the delta state and passed through RemapToRange.
                baseState.vibrationRightMotor[i] = RemapToRange(source.vibrationRightMotor[i]);
            }
            baseState.triggerRight = RemapToRange(source.triggerRight);
            baseState.triggerLeft = RemapToRange(source.triggerLeft);
            baseState.axisLeft = RemapToRange(source.axisLeft);
            baseState.axisLeftTrigger = RemapToRange(source.axisLeftTrigger);
            baseState.axisRightTrigger = RemapToRange(source.axisRightTrigger);
            baseState.supportFlags = RemapToRange(source.supportFlags);
            baseState.capabilityFlags = RemapToRange(source.capabilityFlags);
            baseState.maxBatteryLevel = RemapToRange(source.maxBatteryLevel);
            baseState.batteryLevel = RemapToRange(source.batteryLevel);
            // The four axis groups follow the same pattern: each sample, then min, max and zero,
            // in the order ReadReport uses.
            for(int i = 0; i < baseState.axisRightY.Length; ++i) {
                baseState.axisRightY[i] = RemapToRange(source.axisRightY[i]);
            }
            baseState.axisRightYMin = RemapToRange(source.axisRightYMin);
            baseState.axisRightYMax = RemapToRange(source.axisRightYMax);
            baseState.axisRightYZero = RemapToRange(source.axisRightYZero);
            for(int i = 0; i < baseState.axisRightX.Length; ++i) {
                baseState.axisRightX[i] = RemapToRange(source.axisRightX[i]);
            }
            baseState.axisRightXMin = RemapToRange(source.axisRightXMin);
            baseState.axisRightXMax = RemapToRange(source.axisRightXMax);
            baseState.axisRightXZero = RemapToRange(source.axisRightXZero);
            for(int i = 0; i < baseState.axisLeftY.Length; ++i) {
                baseState.axisLeftY[i] = RemapToRange(source.axisLeftY[i]);
            }
            baseState.axisLeftYMin = RemapToRange(source.axisLeftYMin);
            baseState.axisLeftYMax = RemapToRange(source.axisLeftYMax);
            baseState.axisLeftYZero = RemapToRange(source.axisLeftYZero);
            for(int i = 0; i < baseState.axisLeftX.Length; ++i) {
                baseState.axisLeftX[i] = RemapToRange(source.axisLeftX[i]);
            }
            baseState.axisLeftXMin = RemapToRange(source.axisLeftXMin);
            baseState.axisLeftXMax = RemapToRange(source.axisLeftXMax);
            baseState.axisLeftXZero = RemapToRange(source.axisLeftXZero);
            // The trigger calibration values finish the copy. The output then reflects this update
            // until the next change or timeout.
            baseState.axisLeftTriggerMin = RemapToRange(source.axisLeftTriggerMin);
            baseState.axisLeftTriggerMax = RemapToRange(source.axisLeftTriggerMax);
            baseState.axisLeftTriggerZero = RemapToRange(source.axisLeftTriggerZero);
        }
    }
}
