internal partial class DirectInputJoystickManager : Rewired.PlatformInputManager, IHidInputHost {
    private partial class ControllerReportStream : System.IDisposable {
        /// <summary>
        /// Walks the reports queued in reportBuffer and feeds each one into buttonLoopSet. For
        /// every queued report it either turns raw bytes into button flags or fully unpacks them,
        /// then hands each flag to SetValue together with one float read from the report.
        /// </summary>
        private unsafe void ReadReport(DeviceReportState a) {
            // StartRead returns a byte count, so dividing by ReportBufferSize gives the number of
            // queued reports. For example, three queued reports give b = 3, and zero reports
            // return at once without touching a.Buttons.
            int b = reportBuffer.StartRead() / ReportBufferSize;
            if (b == 0) {
                return;
            }
            bool[] n = a.Buttons;
            // The loop runs as long as Read reports data. b only decides which branch each pass
            // takes and does not bound the loop.
            while (reportBuffer.Read() > 0) {
                int o;
                // While more than one report is still counted, each byte of rawData becomes a
                // flag. When b reaches 1, the full unpack runs instead. With b = 3, the first two
                // passes take the byte path and only the third pass calls UnpackState.
                if (b > 1) {
                    for (o = 0; o < axisCount; o++) {
                        // A nonzero byte means pressed. Only the first axisCount bytes are turned
                        // into flags.
                        n[o] = !(rawData[o] == 0);
                    }
                } else {
                    // Rewrites every field of a from rawData, including a.Buttons, which is the
                    // same array as n.
                    UnpackState(rawData, a);
                }
                float p;
                // Pinning rawData keeps its address fixed while the four bytes at ReportDataOffset
                // are reinterpreted as a float.
                fixed (byte* q = rawData) {
                    p = *(float*)((nint)q + ReportDataOffset);
                }
                // Every flag in this pass is paired with the same float p.
                for (int r = 0; r < axisCount; r++) {
                    buttonLoopSet.SetValue(r, n[r], p);
                }
                b--;
            }
        }
        /// <summary>
        /// Decodes a byte report into b in a fixed order. First come ButtonIndexLimit button bytes,
        /// then 32-bit ints in this sequence: Sliders[2], Axis1–Axis9, Sliders2[2], Axis10–Axis12,
        /// Hats[2], Axis13–Axis15, Sliders3[2], Axis16–Axis18, Sliders4[2], Axis19–Axis24. That is
        /// 34 ints, or 136 bytes after the buttons. PackState writes the same order, so any change
        /// here must be mirrored there.
        /// </summary>
        private unsafe void UnpackState(byte[] a, DeviceReportState b) {
            fixed (byte* n = a) {
                int* o = (int*)n;
                int[] p = b.Hats;
                int[] q = b.Sliders;
                int[] r = b.Sliders2;
                int[] s = b.Sliders3;
                int[] t = b.Sliders4;
                fixed (bool* u = b.Buttons) {
                    // Copies one byte per bool straight into the pinned Buttons array. b.Buttons
                    // must hold at least ButtonIndexLimit elements.
                    System.Runtime.InteropServices.Marshal.Copy(a, 0, (System.IntPtr)(void*)u, ButtonIndexLimit);
                }
                // The cast to nint makes the offset count bytes rather than ints. The ints
                // therefore start exactly ButtonIndexLimit bytes into the array.
                o = (int*)((nint)o + ButtonIndexLimit);
                // Each pass reads one int and steps the pointer by 4 bytes. Every later block
                // follows this same pattern.
                for (int v = 0; v < 2; v++) {
                    q[v] = *o;
                    o = (int*)((nint)o + 4);
                }
                b.Axis1 = *o;
                o = (int*)((nint)o + 4);
                b.Axis2 = *o;
                o = (int*)((nint)o + 4);
                b.Axis3 = *o;
                o = (int*)((nint)o + 4);
                b.Axis4 = *o;
                o = (int*)((nint)o + 4);
                b.Axis5 = *o;
                o = (int*)((nint)o + 4);
                b.Axis6 = *o;
                o = (int*)((nint)o + 4);
                b.Axis7 = *o;
                o = (int*)((nint)o + 4);
                b.Axis8 = *o;
                o = (int*)((nint)o + 4);
                b.Axis9 = *o;
                o = (int*)((nint)o + 4);
                for (int w = 0; w < 2; w++) {
                    r[w] = *o;
                    o = (int*)((nint)o + 4);
                }
                b.Axis10 = *o;
                o = (int*)((nint)o + 4);
                b.Axis11 = *o;
                o = (int*)((nint)o + 4);
                b.Axis12 = *o;
                o = (int*)((nint)o + 4);
                // The hat values sit between Axis12 and Axis13 in the report, not next to the
                // other arrays.
                for (int x = 0; x < 2; x++) {
                    p[x] = *o;
                    o = (int*)((nint)o + 4);
                }
                b.Axis13 = *o;
                o = (int*)((nint)o + 4);
                b.Axis14 = *o;
                o = (int*)((nint)o + 4);
                b.Axis15 = *o;
                o = (int*)((nint)o + 4);
                for (int y = 0; y < 2; y++) {
                    s[y] = *o;
                    o = (int*)((nint)o + 4);
                }
                b.Axis16 = *o;
                o = (int*)((nint)o + 4);
                b.Axis17 = *o;
                o = (int*)((nint)o + 4);
                b.Axis18 = *o;
                o = (int*)((nint)o + 4);
                for (int z = 0; z < 2; z++) {
                    t[z] = *o;
                    o = (int*)((nint)o + 4);
                }
                b.Axis19 = *o;
                o = (int*)((nint)o + 4);
                b.Axis20 = *o;
                o = (int*)((nint)o + 4);
                b.Axis21 = *o;
                o = (int*)((nint)o + 4);
                b.Axis22 = *o;
                o = (int*)((nint)o + 4);
                b.Axis23 = *o;
                o = (int*)((nint)o + 4);
                b.Axis24 = *o;
                o = (int*)((nint)o + 4);
            }
        }
        /// <summary>
        /// Encodes a into n using exactly the layout UnpackState reads. After Axis24 it appends the
        /// float b, making the report ButtonIndexLimit + 140 bytes long, so n must be at least that
        /// large.
        /// </summary>
        private unsafe void PackState(DeviceReportState a, float b, byte[] n) {
            fixed (byte* o = n) {
                int* p = (int*)o;
                int[] q = a.Hats;
                int[] r = a.Sliders;
                int[] s = a.Sliders2;
                int[] t = a.Sliders3;
                int[] u = a.Sliders4;
                fixed (bool* v = a.Buttons) {
                    // Copies ButtonIndexLimit bools out of the pinned Buttons array as raw bytes,
                    // one byte per button.
                    System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)(void*)v, n, 0, ButtonIndexLimit);
                }
                p = (int*)((nint)p + ButtonIndexLimit);
                for (int w = 0; w < 2; w++) {
                    *p = r[w];
                    p = (int*)((nint)p + 4);
                }
                *p = a.Axis1;
                p = (int*)((nint)p + 4);
                *p = a.Axis2;
                p = (int*)((nint)p + 4);
                *p = a.Axis3;
                p = (int*)((nint)p + 4);
                *p = a.Axis4;
                p = (int*)((nint)p + 4);
                *p = a.Axis5;
                p = (int*)((nint)p + 4);
                *p = a.Axis6;
                p = (int*)((nint)p + 4);
                *p = a.Axis7;
                p = (int*)((nint)p + 4);
                *p = a.Axis8;
                p = (int*)((nint)p + 4);
                *p = a.Axis9;
                p = (int*)((nint)p + 4);
                for (int x = 0; x < 2; x++) {
                    *p = s[x];
                    p = (int*)((nint)p + 4);
                }
                *p = a.Axis10;
                p = (int*)((nint)p + 4);
                *p = a.Axis11;
                p = (int*)((nint)p + 4);
                *p = a.Axis12;
                p = (int*)((nint)p + 4);
                for (int y = 0; y < 2; y++) {
                    *p = q[y];
                    p = (int*)((nint)p + 4);
                }
                *p = a.Axis13;
                p = (int*)((nint)p + 4);
                *p = a.Axis14;
                p = (int*)((nint)p + 4);
                *p = a.Axis15;
                p = (int*)((nint)p + 4);
                for (int z = 0; z < 2; z++) {
                    *p = t[z];
                    p = (int*)((nint)p + 4);
                }
                *p = a.Axis16;
                p = (int*)((nint)p + 4);
                *p = a.Axis17;
                p = (int*)((nint)p + 4);
                *p = a.Axis18;
                p = (int*)((nint)p + 4);
                for (int aa = 0; aa < 2; aa++) {
                    *p = u[aa];
                    p = (int*)((nint)p + 4);
                }
                *p = a.Axis19;
                p = (int*)((nint)p + 4);
                *p = a.Axis20;
                p = (int*)((nint)p + 4);
                *p = a.Axis21;
                p = (int*)((nint)p + 4);
                *p = a.Axis22;
                p = (int*)((nint)p + 4);
                *p = a.Axis23;
                p = (int*)((nint)p + 4);
                *p = a.Axis24;
                p = (int*)((nint)p + 4);
                *(float*)p = *&b;
                p = (int*)((nint)p + 4);
            }
        }
        private void ClearStates() {
            // All three resets happen under stateLock. No other code that takes stateLock can
            // therefore see the buffer emptied while the states still hold old values.
            System.Threading.Monitor.Enter(stateLock);
            try {
                reportBuffer.Clear();
                ClearState(secondaryState);
                ClearState(primaryState);
            } finally {
                System.Threading.Monitor.Exit(stateLock);
            }
        }
        /// <summary>
        /// A null state is ignored. This lets ClearStates call it even when secondaryState or
        /// primaryState is absent.
        /// </summary>
        private void ClearState(DeviceReportState a) {
            if (a == null) {
                return;
            }
            // Only the first ButtonIndexLimit buttons and the first two entries of each slider
            // array are cleared. Axes go to 0.
            System.Array.Clear((System.Array)a.Buttons, 0, ButtonIndexLimit);
            System.Array.Clear((System.Array)a.Sliders, 0, 2);
            a.Axis1 = 0;
            a.Axis2 = 0;
            a.Axis3 = 0;
            a.Axis4 = 0;
            a.Axis5 = 0;
            a.Axis6 = 0;
            a.Axis7 = 0;
            a.Axis8 = 0;
            a.Axis9 = 0;
            System.Array.Clear((System.Array)a.Sliders2, 0, 2);
            a.Axis10 = 0;
            a.Axis11 = 0;
            a.Axis12 = 0;
            for (int b = 0; b < 2; b++) {
                // Hats are reset to -1 rather than 0, unlike every other field in the state.
                a.Hats[b] = -1;
            }
            a.Axis13 = 0;
            a.Axis14 = 0;
            a.Axis15 = 0;
            System.Array.Clear((System.Array)a.Sliders3, 0, 2);
            a.Axis16 = 0;
            a.Axis17 = 0;
            a.Axis18 = 0;
            System.Array.Clear((System.Array)a.Sliders4, 0, 2);
            a.Axis19 = 0;
            a.Axis20 = 0;
            a.Axis21 = 0;
            a.Axis22 = 0;
            a.Axis23 = 0;
            a.Axis24 = 0;
        }
        public void Dispose() {
            // Passing true lets ReleaseResources call Disable. SuppressFinalize then stops the
            // finalizer from running the release a second time.
            ReleaseResources(true);
            System.GC.SuppressFinalize((object)this);
        }
        ~ControllerReportStream() {
            // The finalizer passes false, so Disable is skipped. Only the thread-event
            // unsubscription runs.
            ReleaseResources(false);
        }
        protected virtual void ReleaseResources(bool a) {
            // The disposed flag makes the release run at most once, whether Dispose or the
            // finalizer gets there first.
            if (!disposed) {
                if (a) {
                    Disable();
                }
                if (InputThreadManager.InputThread != null) {
                    // The handler is removed only if an input thread exists. A handler subscribed
                    // to a thread that has since gone away is left alone.
                    InputThreadManager.InputThread.ThreadUpdateEvent -= new System.Action(OnThreadUpdate);
                }
                disposed = true;
            }
        }
    }
    private partial class ButtonSampleLoop {
        /// <summary>
        /// This is the output state filled by Update2. It is created fresh by the public
        /// constructor and is separate from the state wrapped in source.
        /// </summary>
        private DeviceReportState state;
        /// <summary>
        /// Wraps the caller's DeviceReportState and supplies the delta, the change flag and the
        /// timestamp that Update2 reads.
        /// </summary>
        private DirectInputJoystickManager.InputReportSource source;
        private int axisMin;
        private int axisMax;
        private int axisZero;
        private float eventTimeout;
        public DeviceReportState State {
            get {
                return state;
            }
        }
        /// <summary>
        /// Returns null if either argument is null. Otherwise it builds a new loop over b that
        /// takes its settings from a.
        /// </summary>
        public static DirectInputJoystickManager.ButtonSampleLoop Create(DirectInputJoystickManager.ButtonSampleLoop a, DeviceReportState b) {
            if (a == null || b == null) {
                return null;
            }
            return new DirectInputJoystickManager.ButtonSampleLoop(a, b);
        }
        public ButtonSampleLoop(DeviceReportState state, int axisMin, int axisMax, int axisZero, float eventTimeout) : this(axisMin, axisMax, axisZero, eventTimeout) {
            // The given state is wrapped as input, while this.state is a new, separate object. As
            // a result, changes that Update2 makes never write back into the caller's state.
            source = new DirectInputJoystickManager.InputReportSource(state);
            this.state = new DeviceReportState();
        }
        /// <summary>
        /// Takes axisMin, axisMax, axisZero and the timeout from the existing loop, then hands it
        /// to CopyFrom after the new state is built.
        /// </summary>
        private ButtonSampleLoop(DirectInputJoystickManager.ButtonSampleLoop source, DeviceReportState state) : this(state, source.axisMin, source.axisMax, source.axisZero, source.eventTimeout) {
            CopyFrom(source);
        }
        /// <summary>
        /// The axisTimeout argument is stored in eventTimeout, which Update2 compares against the
        /// source timestamp.
        /// </summary>
        private ButtonSampleLoop(int axisMin, int axisMax, int axisZero, float axisTimeout) {
            this.axisMin = axisMin;
            this.axisMax = axisMax;
            this.axisZero = axisZero;
            eventTimeout = axisTimeout;
        }
        /// <summary>
        /// Takes the current time a, asks source for a delta, and rebuilds state from it. When
        /// nothing changed, state is left alone until the timeout passes.
        /// </summary>
        public void Update2(float a) {
            source.ComputeDelta(a);
            if (!source.HasChanges) {
                // For example, with Timestamp 2.0 and eventTimeout 0.5, a = 2.4 keeps the old
                // state, while a = 2.5 resets it. The method returns in both cases.
                if (a >= source.Timestamp + eventTimeout) {
                    state.Reset();
                }
                return;
            }
            // Button flags come from n unchanged. All int fields come from b through
            // Dequantize.
            DeviceReportState b = source.Delta, n = source.Source;
            state.Axis22 = Dequantize(b.Axis22);
            state.Axis23 = Dequantize(b.Axis23);
            state.Axis24 = Dequantize(b.Axis24);
            state.Axis13 = Dequantize(b.Axis13);
            state.Axis14 = Dequantize(b.Axis14);
            state.Axis15 = Dequantize(b.Axis15);
            // The loop bounds come from this.state's arrays. The delta's arrays must therefore be
            // at least as long.
            for (int o = 0; o < state.Sliders3.Length; o++) {
                state.Sliders3[o] = Dequantize(b.Sliders3[o]);
            }
            for (int p = 0; p < state.Hats.Length; p++) {
                state.Hats[p] = Dequantize(b.Hats[p]);
            }
            for (int q = 0; q < state.Buttons.Length; q++) {
                // Buttons are copied as they stand, with no scaling, from the source state rather
                // than the delta.
                state.Buttons[q] = n.Buttons[q];
            }
            state.Axis19 = Dequantize(b.Axis19);
            state.Axis20 = Dequantize(b.Axis20);
            state.Axis21 = Dequantize(b.Axis21);
            state.Axis7 = Dequantize(b.Axis7);
            state.Axis8 = Dequantize(b.Axis8);
            state.Axis9 = Dequantize(b.Axis9);
            for (int r = 0; r < state.Sliders4.Length; r++) {
                state.Sliders4[r] = Dequantize(b.Sliders4[r]);
            }
            // The order of these assignments has no effect, because each field is written once
            // from its own source field.
            state.Axis1 = Dequantize(b.Axis1);
            state.Axis2 = Dequantize(b.Axis2);
            state.Axis3 = Dequantize(b.Axis3);
            state.Axis4 = Dequantize(b.Axis4);
            state.Axis5 = Dequantize(b.Axis5);
            state.Axis6 = Dequantize(b.Axis6);
            for (int s = 0; s < state.Sliders.Length; s++) {
                state.Sliders[s] = Dequantize(b.Sliders[s]);
            }
            state.Axis10 = Dequantize(b.Axis10);
            state.Axis11 = Dequantize(b.Axis11);
            state.Axis12 = Dequantize(b.Axis12);
            state.Axis16 = Dequantize(b.Axis16);
            state.Axis17 = Dequantize(b.Axis17);
            state.Axis18 = Dequantize(b.Axis18);
            for (int t = 0; t < state.Sliders2.Length; t++) {
                state.Sliders2[t] = Dequantize(b.Sliders2[t]);
            }
        }
    }
}
