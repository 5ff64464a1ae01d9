/*
 * Moves controller state from an input thread to the reader through a byte buffer. On each thread
 * tick, OnThreadUpdate reads the device state into a table under syncRoot, packs it with a
 * timestamp into a fixed-size report through SerializeReport, and appends it to reportBuffer.
 * ApplyBufferedReports later drains those reports: it passes every report's button values and
 * timestamp to buttonLoopSet, and unpacks the last counted report in full into the caller's table
 * through DeserializeReport. The pack and unpack methods must keep the same field order and sizes.
 * ButtonSnapshot holds the axis settings, a current state table and a delta tracker.
 */
using UnityEngine;
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils.Classes.Utility;

internal partial class DirectInputManager : PlatformInputManager, IInputSource2 {
    private partial class ButtonSnapshotBuffer : IDisposable {

        /// <summary>
        /// Handler for the input thread's update event, which Dispose5 removes. While the buffer is
        /// disabled it returns at once, so no report is queued for that tick.
        /// </summary>
        private void OnThreadUpdate() {
            if (!isEnabled) {
                return;
            }
            float timestamp;
            // The device read, the timestamp and the buffer write all happen inside syncRoot.
            // ClearBuffers takes the same lock, so it cannot empty the buffer or reset the table
            // partway through a report.
            lock (syncRoot) {
                // If ReadState or realTime throws, the exception is swallowed and the tick is
                // skipped. No partial report reaches reportBuffer.
                try {
                    Updater.ReadState(HfwUuZwGPPDQjoBULJuqtXhIQFi);
                    timestamp = ReInput.realTime;
                } catch {
                    return;
                }
                // SerializeReport fills MaxButtons + 140 bytes of writeBuffer. If ReportSize were
                // smaller, the write below would cut off the trailing timestamp.
                SerializeReport(HfwUuZwGPPDQjoBULJuqtXhIQFi, timestamp, writeBuffer);
                // Each write is ReportSize bytes. ApplyBufferedReports divides
                // by the same size to count reports, so the two must stay equal.
                reportBuffer.Write(writeBuffer, ReportSize);
            }
        }
        /// <summary>
        /// Example: if StartRead reports 468 bytes and ReportSize is 156, reportCount is 3. The
        /// first two passes copy only button bytes, and the third unpacks the whole report. Every
        /// pass pushes buttonCount values with that report's own timestamp.
        /// </summary>
        private unsafe void ApplyBufferedReports(ButtonStateTable state) {
            // Integer division means leftover bytes smaller than one report are not counted.
            int reportCount = (reportBuffer.StartRead()) / ReportSize;
            // With nothing buffered, neither the state table nor buttonLoopSet is touched.
            if (reportCount == 0) {
                return;
            }
            // buttons is the state's own bool array, so the writes below change the caller's
            // table, and the SetValue loop reads back from it.
            var buttons = state.PjuUiXpbodbpyfzkUUjLriJAMuv;
            while (reportBuffer.Read() > 0) {
                int i;
                // While more than one counted report remains, only the first buttonCount button
                // bytes are applied, with any non-zero byte becoming true. The int fields of those
                // earlier reports are not written into state.
                if (reportCount > 1) {
                    for (i = 0; i < buttonCount; i++) {
                        buttons[i] = (readBuffer[i] != 0);
                    }
                } else {
                    // On the last counted report, all MaxButtons buttons and every int field are
                    // unpacked into state.
                    DeserializeReport(readBuffer, state);
                }
                float timestamp;
                // ButtonDataSize must equal the offset where SerializeReport stores
                // the timestamp, MaxButtons + 136.
                fixed (byte* fixedOfBytes = readBuffer) {
                    // Reads the raw float written by the float pointer store at the end of
                    // SerializeReport.
                    timestamp = *((float*)(fixedOfBytes + ButtonDataSize));
                }
                // Every button of one report is passed to SetValue with that report's single
                // timestamp.
                for (int i2 = 0; i2 < buttonCount; i2++) {
                    buttonLoopSet.SetValue(i2, buttons[i2], timestamp);
                }
                // Counting down makes the pass where reportCount is 1 take the full-unpack branch.
                reportCount--;
            }
        }
        /// <summary>
        /// Exact inverse of SerializeReport, reading the same blocks in the same order and stopping
        /// before the timestamp. Changing the layout in one method requires the same change in the
        /// other.
        /// </summary>
        private unsafe void DeserializeReport(byte[] report, ButtonStateTable state) {
            fixed (byte* fixedOfByte = report) {
                int* ptr = (int*)fixedOfByte;
                int[] axisValuesWithNoise = state.riNgAyocsPUtyGIZtNXYwhlxqHd;
                int[] axisValuesRaw = state.OxhOOYAYkblWRNGsDeTxQEAVIUa;
                int[] axisValuesFilteredFromRaw = state.SEixJuEoitifCBJdBiUnOanZNvC;
                int[] axisValuesSIncludeDeadZone = state.jnGwaOdYNxreDVRoYjTYdBDHvPLc;
                int[] axisValuesDataClipOverrideAxisLimit = state.CFMQUoeKwKejCecpkOVbugXDNnj;
                fixed (bool* fixedOfBool = state.PjuUiXpbodbpyfzkUUjLriJAMuv) {
                    // Copies MaxButtons bytes into the bool array, one byte per entry, so that
                    // array must hold at least MaxButtons entries.
                    Marshal.Copy(report, 0, (IntPtr)fixedOfBool, MaxButtons);
                }
                // The pointer moves by byte counts, so the ints start directly after the button
                // bytes whatever MaxButtons is. With 16 buttons the first int sits at offset 16.
                ptr = (int*)((byte*)ptr + MaxButtons);
                // Only the first two entries of each int array travel in a report, and any further
                // entries keep their old values.
                for (int i = 0; i < 2; ++i) {
                    axisValuesRaw[i] = *ptr;
                    ptr = ((int*)(((byte*)ptr) + 4));
                }
                // Nine 4-byte scalars follow the first pair, at offsets MaxButtons + 8 through
                // MaxButtons + 40.
                state.DubEpyTFiBmhzeqWfCHVjcILKTO = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                state.nJyxDRBWeUQDaFGCMHlqFLLaupj = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                state.EGmOpeywQZwQpyuUTuoKYKGUFhMd = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                state.RmoJsLvSncBNekFZYvXEUzWgiys = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                state.lQFReIKeTlJJvZHwteHJkFdPrDX = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                state.IKSGVlqnKdbdCVyNyDWZWxCHYKk = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                state.rXwgEkgsddcwUhuDxQrinvioHKfE = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                state.DYALRASZYJOasVvIPmLqRpplysM = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                state.aXkcMLgbOMqCgeZJfnmoRQURinDc = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                // The second pair starts at MaxButtons + 44, after the nine scalars.
                for (int i2 = 0; i2 < 2; ++i2) {
                    axisValuesFilteredFromRaw[i2] = *ptr;
                    ptr = ((int*)(((byte*)ptr) + 4));
                }
                state.MFhQEItaVkFrTIcEVJMfBHhVQpp = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                state.KoMbWEhimnBVYcJtdVTQLmHQYgsR = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                state.HBrUNCTWUeREEzahremKtgGUSnA = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                for (int i3 = 0; i3 < 2; ++i3) {
                    axisValuesWithNoise[i3] = *ptr;
                    ptr = ((int*)(((byte*)ptr) + 4));
                }
                state.DUshKLQrkcwJMXxucRAbcWBQcY = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                state.AORyFhoJnzhcQTLIjzIxUxgkXfc = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                state.ZGEEKEbtwgZCERlmXgTpYjUTiMC = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                for (int i4 = 0; i4 < 2; ++i4) {
                    axisValuesSIncludeDeadZone[i4] = *ptr;
                    ptr = ((int*)(((byte*)ptr) + 4));
                }
                state.EOEauyZRUOTOGZsQQizYLDWqGhMi = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                state.KvxHFExEsNpcoOUyLVBCOWdnKbE = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                state.pefRmVRshPfzBjcaRjxVEKhwcxJ = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                for (int i5 = 0; i5 < 2; ++i5) {
                    axisValuesDataClipOverrideAxisLimit[i5] = *ptr;
                    ptr = ((int*)(((byte*)ptr) + 4));
                }
                // The final six scalars occupy MaxButtons + 112 up to MaxButtons + 136, which is
                // where the timestamp begins.
                state.fKPUxmHliJStdDdjzCIeiNeFQqD = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                state.mtfGGmKNrUxVYuyXLTSuirPpwytT = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                state.NqsSSBYfuAvpnwTHWRrsTmaModG = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                state.oZNDHPHeJwKVVKLxGuZEcBTBdoVv = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                state.SPHASyDzCGQaGIJFInLXMOeLnHc = *ptr;
                ptr = (int*)((byte*)ptr + 4);
                state.UJRmAMDICKBFWABexhtnukxMdyOn = *ptr;
                ptr = (int*)((byte*)ptr + 4);
            }
        }
        /// <summary>
        /// Layout: MaxButtons button bytes, then 34 ints (2, 9, 2, 3, 2, 3, 2, 3,
        /// 2, 6 in the order below), then the float timestamp. A report therefore needs
        /// MaxButtons + 140 bytes; a value of 16 gives 156. The report array must
        /// be at least that long.
        /// </summary>
        private unsafe void SerializeReport(ButtonStateTable state, float timestamp, byte[] report) {
            // Writes go through raw pointers with no bounds check, so the length rule in the
            // summary above is the only guard.
            fixed (byte* fixedOfByte = report) {
                int* ptr = (int*)fixedOfByte;
                int[] axisValuesWithNoise = state.riNgAyocsPUtyGIZtNXYwhlxqHd;
                int[] axisValuesRaw = state.OxhOOYAYkblWRNGsDeTxQEAVIUa;
                int[] axisValuesFilteredFromRaw = state.SEixJuEoitifCBJdBiUnOanZNvC;
                int[] axisValuesSIncludeDeadZone = state.jnGwaOdYNxreDVRoYjTYdBDHvPLc;
                int[] axisValuesDataClipOverrideAxisLimit = state.CFMQUoeKwKejCecpkOVbugXDNnj;
                fixed (bool* fixedOfBool = state.PjuUiXpbodbpyfzkUUjLriJAMuv) {
                    // Bool entries are copied byte for byte. The multi-report path in
                    // ApplyBufferedReports tests these bytes against zero.
                    Marshal.Copy((IntPtr)fixedOfBool, report, 0, MaxButtons);
                }
                ptr = (int*)((byte*)ptr + MaxButtons);
                for (int i = 0; i < 2; ++i) {
                    *ptr = axisValuesRaw[i];
                    ptr = ((int*)(((byte*)ptr) + 4));
                }
                *ptr = state.DubEpyTFiBmhzeqWfCHVjcILKTO;
                ptr = (int*)((byte*)ptr + 4);
                *ptr = state.nJyxDRBWeUQDaFGCMHlqFLLaupj;
                ptr = (int*)((byte*)ptr + 4);
                *ptr = state.EGmOpeywQZwQpyuUTuoKYKGUFhMd;
                ptr = (int*)((byte*)ptr + 4);
                *ptr = state.RmoJsLvSncBNekFZYvXEUzWgiys;
                ptr = (int*)((byte*)ptr + 4);
                *ptr = state.lQFReIKeTlJJvZHwteHJkFdPrDX;
                ptr = (int*)((byte*)ptr + 4);
                *ptr = state.IKSGVlqnKdbdCVyNyDWZWxCHYKk;
                ptr = (int*)((byte*)ptr + 4);
                *ptr = state.rXwgEkgsddcwUhuDxQrinvioHKfE;
                ptr = (int*)((byte*)ptr + 4);
                *ptr = state.DYALRASZYJOasVvIPmLqRpplysM;
                ptr = (int*)((byte*)ptr + 4);
                *ptr = state.aXkcMLgbOMqCgeZJfnmoRQURinDc;
                ptr = (int*)((byte*)ptr + 4);
                for (int i2 = 0; i2 < 2; ++i2) {
                    *ptr = axisValuesFilteredFromRaw[i2];
                    ptr = ((int*)(((byte*)ptr) + 4));
                }
                *ptr = state.MFhQEItaVkFrTIcEVJMfBHhVQpp;
                ptr = (int*)((byte*)ptr + 4);
                *ptr = state.KoMbWEhimnBVYcJtdVTQLmHQYgsR;
                ptr = (int*)((byte*)ptr + 4);
                *ptr = state.HBrUNCTWUeREEzahremKtgGUSnA;
                ptr = (int*)((byte*)ptr + 4);
                for (int i3 = 0; i3 < 2; ++i3) {
                    *ptr = axisValuesWithNoise[i3];
                    ptr = ((int*)(((byte*)ptr) + 4));
                }
                *ptr = state.DUshKLQrkcwJMXxucRAbcWBQcY;
                ptr = (int*)((byte*)ptr + 4);
                *ptr = state.AORyFhoJnzhcQTLIjzIxUxgkXfc;
                ptr = (int*)((byte*)ptr + 4);
                *ptr = state.ZGEEKEbtwgZCERlmXgTpYjUTiMC;
                ptr = (int*)((byte*)ptr + 4);
                for (int i4 = 0; i4 < 2; ++i4) {
                    *ptr = axisValuesSIncludeDeadZone[i4];
                    ptr = ((int*)(((byte*)ptr) + 4));
                }
                *ptr = state.EOEauyZRUOTOGZsQQizYLDWqGhMi;
                ptr = (int*)((byte*)ptr + 4);
                *ptr = state.KvxHFExEsNpcoOUyLVBCOWdnKbE;
                ptr = (int*)((byte*)ptr + 4);
                *ptr = state.pefRmVRshPfzBjcaRjxVEKhwcxJ;
                ptr = (int*)((byte*)ptr + 4);
                for (int i5 = 0; i5 < 2; ++i5) {
                    *ptr = axisValuesDataClipOverrideAxisLimit[i5];
                    ptr = ((int*)(((byte*)ptr) + 4));
                }
                *ptr = state.fKPUxmHliJStdDdjzCIeiNeFQqD;
                ptr = (int*)((byte*)ptr + 4);
                *ptr = state.mtfGGmKNrUxVYuyXLTSuirPpwytT;
                ptr = (int*)((byte*)ptr + 4);
                *ptr = state.NqsSSBYfuAvpnwTHWRrsTmaModG;
                ptr = (int*)((byte*)ptr + 4);
                *ptr = state.oZNDHPHeJwKVVKLxGuZEcBTBdoVv;
                ptr = (int*)((byte*)ptr + 4);
                *ptr = state.SPHASyDzCGQaGIJFInLXMOeLnHc;
                ptr = (int*)((byte*)ptr + 4);
                *ptr = state.UJRmAMDICKBFWABexhtnukxMdyOn;
                ptr = (int*)((byte*)ptr + 4);
                *(float*)ptr = timestamp;
                // After this step ptr sits at MaxButtons + 140, the full report length.
                ptr = (int*)((byte*)ptr + 4);
            }
        }

        /// <summary>
        /// Empties queued reports and resets both tables under syncRoot, so the input thread cannot
        /// append a report between the two steps.
        /// </summary>
        private void ClearBuffers() {
            lock (syncRoot) {
                reportBuffer.Clear();
                ClearState(HfwUuZwGPPDQjoBULJuqtXhIQFi);
                ClearState(jmXKBbfyngWmeFLSCsOGZxKbdqs);
            }
        }
        /// <summary>
        /// A null table is skipped. Arrays are cleared only over the counts a report carries:
        /// MaxButtons buttons and two entries per int array.
        /// </summary>
        private void ClearState(ButtonStateTable state) {
            if (state == null) {
                return;
            }
            System.Array.Clear(state.PjuUiXpbodbpyfzkUUjLriJAMuv, 0, MaxButtons);
            System.Array.Clear(state.OxhOOYAYkblWRNGsDeTxQEAVIUa, 0, 2);
            state.DubEpyTFiBmhzeqWfCHVjcILKTO = 0;
            state.nJyxDRBWeUQDaFGCMHlqFLLaupj = 0;
            state.EGmOpeywQZwQpyuUTuoKYKGUFhMd = 0;
            state.RmoJsLvSncBNekFZYvXEUzWgiys = 0;
            state.lQFReIKeTlJJvZHwteHJkFdPrDX = 0;
            state.IKSGVlqnKdbdCVyNyDWZWxCHYKk = 0;
            state.rXwgEkgsddcwUhuDxQrinvioHKfE = 0;
            state.DYALRASZYJOasVvIPmLqRpplysM = 0;
            state.aXkcMLgbOMqCgeZJfnmoRQURinDc = 0;
            System.Array.Clear(state.SEixJuEoitifCBJdBiUnOanZNvC, 0, 2);
            state.MFhQEItaVkFrTIcEVJMfBHhVQpp = 0;
            state.KoMbWEhimnBVYcJtdVTQLmHQYgsR = 0;
            state.HBrUNCTWUeREEzahremKtgGUSnA = 0;
            // This pair is reset to -1 rather than 0, so a cleared table differs from one unpacked
            // from an all-zero report.
            for (int i = 0; i < 2; i++) {
                state.riNgAyocsPUtyGIZtNXYwhlxqHd[i] = -1;
            }
            state.DUshKLQrkcwJMXxucRAbcWBQcY = 0;
            state.AORyFhoJnzhcQTLIjzIxUxgkXfc = 0;
            state.ZGEEKEbtwgZCERlmXgTpYjUTiMC = 0;
            System.Array.Clear(state.jnGwaOdYNxreDVRoYjTYdBDHvPLc, 0, 2);
            state.EOEauyZRUOTOGZsQQizYLDWqGhMi = 0;
            state.KvxHFExEsNpcoOUyLVBCOWdnKbE = 0;
            state.pefRmVRshPfzBjcaRjxVEKhwcxJ = 0;
            System.Array.Clear(state.CFMQUoeKwKejCecpkOVbugXDNnj, 0, 2);
            state.fKPUxmHliJStdDdjzCIeiNeFQqD = 0;
            state.mtfGGmKNrUxVYuyXLTSuirPpwytT = 0;
            state.NqsSSBYfuAvpnwTHWRrsTmaModG = 0;
            state.oZNDHPHeJwKVVKLxGuZEcBTBdoVv = 0;
            state.SPHASyDzCGQaGIJFInLXMOeLnHc = 0;
            state.UJRmAMDICKBFWABexhtnukxMdyOn = 0;
        }
        /// <summary>
        /// Runs the full cleanup, then suppresses the finalizer because the work is done.
        /// </summary>
        public void Dispose() {
            Dispose5(true);
            System.GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Passing false skips the managed-only call, but the event handler is still removed.
        /// </summary>
        ~ButtonSnapshotBuffer() {
            Dispose5(false);
        }
        protected virtual void Dispose5(bool disposing) {
            // The disposed flag turns repeated calls into no-ops.
            if (disposed) {
                return;
            }
            if (disposing) {
                kqVgUBXczbZiWgaEnXbgNqmtAZp();
            }
            // The handler is removed from whichever input thread is active at disposal. If none is
            // active, this step is skipped.
            if (InputThreadManager.ActiveInputThread != null) {
                InputThreadManager.ActiveInputThread.ThreadUpdateEvent -= OnThreadUpdate;
            }
            disposed = true;
        }
    }
    private partial class ButtonSnapshot {
        /// <summary>
        /// Set by the public constructor to a new, empty table rather than the table passed in.
        /// </summary>
        private ButtonStateTable currentState;
        /// <summary>
        /// Wraps the table passed to the constructor.
        /// </summary>
        private InputStateDelta stateDelta;
        private int axisMinimum;
        private int axisMaximum;
        private int axisZeroValue;
        private float axisTimeoutValue;

        public ButtonStateTable State {
            get {
                return currentState;
            }
        }

        /// <summary>
        /// Returns null if either argument is null. Otherwise it builds a snapshot that takes its
        /// axis settings from source.
        /// </summary>
        public static ButtonSnapshot Create(ButtonSnapshot source, ButtonStateTable state) {
            if (source == null || state == null) {
                return null;
            }
            return new ButtonSnapshot(source, state);
        }
        /// <summary>
        /// The chained constructor stores the four axis settings first, then the delta tracker and
        /// an empty current table are created.
        /// </summary>
        public ButtonSnapshot(ButtonStateTable state, int axisMin, int axisMax, int axisZero, float eventTimeout)
            : this(axisMin, axisMax, axisZero, eventTimeout) {
            stateDelta = new InputStateDelta(state);
            currentState = new ButtonStateTable();

        }
        /// <summary>
        /// Passes the source's axis settings through the public constructor, so CopyFrom runs only
        /// after the table and the delta tracker exist.
        /// </summary>
        private ButtonSnapshot(ButtonSnapshot source, ButtonStateTable state)
            : this(state, source.axisMinimum, source.axisMaximum, source.axisZeroValue, source.axisTimeoutValue) {
            CopyFrom(source);
        }
        private ButtonSnapshot(int axisMin, int axisMax, int axisZero, float axisTimeout) {
            axisMinimum = axisMin;
            axisMaximum = axisMax;
            axisZeroValue = axisZero;
            axisTimeoutValue = axisTimeout;
        }
    }
}
