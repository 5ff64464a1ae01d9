using Rewired;
using System;
using Rewired.Utils.Classes.Utility;

partial class DirectInputPlatformManager {

    // IInputManagerButtonWatcher
    private partial class ButtonStateBuffer : System.IDisposable {

        private const int HatBankCount = 2;

        private const int AxisBankCount = 2;

        /// <summary>
        /// Button data fills bytes 0 to 127, axis data starts at 128, and flags start at 264.
        /// </summary>
        private const int AxisDataOffset = 128;

        private const int ButtonDataOffset = 0;

        private const int FlagsOffset = 264;

        // Final byte count includes size of timestamp value we will add to the buffer

        private const int ReportBufferSize = FlagsOffset + sizeof(float);

        // Fields

        // Variables

        private readonly int sourceIndex; // source we're watching

        private readonly Rewired.ButtonLoopSet buttonLoops; // buttons we're tracking
        private readonly Rewired.Utils.Classes.Utility.DualRingReportBuffer reportBuffer; // controller state buffer
        public readonly HardwareController Source;

        private readonly ButtonStateSet primaryState;
        private DirectInputPlatformManager.StateInterpolator pendingCalibration;
        private readonly ButtonStateSet secondaryState; // pre-allocated buffer for reading state on the input thread
        private readonly object syncLock; // sync obj

        // byte buffers

        private byte[] readBuffer; // buffer data is read into
        private byte[] writeBuffer; // single report written to the buffer

        private bool isSuspended;
        private ButtonStateSet activeState;

        private bool isDisposed;

        // Properties

        public bool[] ButtonValues => buttonLoops.Current.effectiveValue;

        public ButtonStateSet ActiveState => activeState;

        public ButtonStateBuffer(HardwareController source, Rewired.Config.UpdateLoopSetting updateLoops) {
            Source = source;
            sourceIndex = source.DeviceInfo.SourceId;
            // Ring capacity is a quarter of the update rate; at 240 updates per second that is 60
            // reports.
            reportBuffer = new DualRingReportBuffer(ReportBufferSize, (int)(InputRuntime.UpdateRate * 0.25f));

            buttonLoops = new Rewired.ButtonLoopSet(updateLoops, sourceIndex);
            readBuffer = reportBuffer.ReadBuffer;
            writeBuffer = new byte[ReportBufferSize];
            primaryState = new ButtonStateSet();
            activeState = primaryState;
            InitializeState(primaryState);
            // The secondary state is filled only by the input thread, so reads there never touch
            // primaryState.
            secondaryState = new ButtonStateSet();
            InitializeState(secondaryState);
            syncLock = new object();

            // With no input thread running, nothing is subscribed, so no reports are ever written
            // to the ring.
            if (InputRuntime.InputThread != null) InputRuntime.InputThread.ThreadUpdateEvent += OnThreadUpdate;
        }

        // Actions

        public void Update2() {
            // The loop must be selected before processing so that results land in the current
            // loop's button set.
            buttonLoops.SetUpdateLoop(Rewired.ReInput.currentUpdateLoop);
            ProcessReports(primaryState);
            // The interpolator advances after the reports are applied, so it works on this frame's
            // state.
            if (pendingCalibration != null) pendingCalibration.Interpolate(Rewired.ReInput.realTime);
        }

        public void ClearFrameFlags() { // clears the was-true-this-frame flags of the current update loop
            buttonLoops.Current.ClearWasTrueThisFrame();
        }

        public void Suspend() {
            isSuspended = true;
        }

        public void Resume() {
            isSuspended = false;
            // Reports buffered before the suspend are discarded so that stale input is not
            // replayed.
            ClearReports();
        }

        public void MergeFrom(DirectInputPlatformManager.ButtonStateBuffer other) { // copies state from another buffer watching the same source
            if (other == null) {
                return;
            }
            if (other == this) { // same object
                return;
            }
            if (other.sourceIndex != sourceIndex) { // different source
                return;
            }
            float time = Rewired.ReInput.realTime;
            // Both locks are taken in this order, this object then other. Two buffers merging into
            // each other at the same time could each hold one lock and wait on the other.
            lock (syncLock) {
                lock (other.syncLock) {
                    buttonLoops.Import(other.buttonLoops);
                    // Each state is copied by a round trip through the byte report, reusing
                    // writeBuffer rather than allocating.
                    WriteStateToBuffer(other.primaryState, time, writeBuffer);
                    ReadStateFromBuffer(writeBuffer, primaryState);
                    WriteStateToBuffer(other.secondaryState, time, writeBuffer);
                    ReadStateFromBuffer(writeBuffer, secondaryState);
                    pendingCalibration = DirectInputPlatformManager.StateInterpolator.CloneFor(other.pendingCalibration, primaryState);
                    // With no pending calibration, activeState returns to primaryState.
                    if (pendingCalibration != null) {
                        activeState = pendingCalibration.CurrentState;
                    } else {
                        activeState = primaryState;
                    }
                    isSuspended = other.isSuspended;
                }
            }
        }

        public void SetTimedState(int first, int second, int third, float time) {

            // A new interpolator replaces any pending one, and activeState follows its current
            // state until it finishes.
            pendingCalibration = new DirectInputPlatformManager.StateInterpolator(primaryState, first, second, third, time);
            activeState = pendingCalibration.CurrentState;

        }

        private void OnThreadUpdate() { // do work

            // Skip this loop iteration if we shouldn't be pumping

            if (!isSuspended) return;

            // The ring buffer is written to from this thread. Need synchronization
            lock (syncLock) {

                // Get state data

                float time;
                try {
                    // Read failures silently drop this update, so no report is written for it.
                    Source.ReadState(secondaryState);
                    time = Rewired.ReInput.realTime;
                } catch {
                    return;
                }

                // Load report into ring buffer
                WriteStateToBuffer(secondaryState, time, writeBuffer);
                // Writing inside the lock keeps MergeFrom from reusing writeBuffer partway through
                // a report.
                reportBuffer.Write(writeBuffer, DirectInputPlatformManager.ButtonStateBuffer.ReportBufferSize);
            }
        }
    }

    // End
}
