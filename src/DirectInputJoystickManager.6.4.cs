internal partial class DirectInputJoystickManager : Rewired.PlatformInputManager, IHidInputHost {
    private partial class ControllerReportStream : System.IDisposable {
        private unsafe void ReadReport(DeviceReportState a) {
            // Number of whole reports waiting. For example, 3 * ReportBufferSize bytes gives 3, so
            // the first two take the quick path and the third is unpacked.
            int b = reportBuffer.StartRead() / ReportBufferSize;
            if (b == 0) {
                return;
            }
            // The flags array is filled in place. On the quick path the previous report's flags
            // stay in any slot at or past axisCount.
            bool[] n = a.KCZdxtQQpPCXDMqThDHcoOKDPKn;
            while (reportBuffer.Read() > 0) {
                int o;
                // With more than one report pending, only the first axisCount raw bytes are turned
                // into flags and the ints are left alone. Only the last report (b == 1) is fully
                // unpacked.
                if (b > 1) {
                    for (o = 0; o < axisCount; o++) {
                        n[o] = !(rawData[o] == 0);
                    }
                } else {
                    UnpackState(rawData, a);
                }
                float p;
                fixed (byte* q = rawData) {
                    // Each report carries a float at ReportDataOffset, and it is passed to every
                    // axis slot together with that slot's flag.
                    p = *(float*)((nint)q + ReportDataOffset);
                }
                for (int r = 0; r < axisCount; r++) {
                    dSrNLliOTEkPqHDsseLuALtczaYO.SetValue(r, n[r], p);
                }
                // Counts down so the last report read is the one that reaches the full unpack.
                b--;
            }
        }
        /// <summary>
        /// Layout: ButtonIndexLimit bytes of one-byte button flags, then 34 four-byte ints with no
        /// padding. PackState writes the same order, so any change here must be made there too.
        /// </summary>
        private unsafe void UnpackState(byte[] a, DeviceReportState b) {
            fixed (byte* n = a) {
                int* o = (int*)n;
                int[] p = b.cWtabMiHYBAKTBbZCybIGlcckiAO;
                int[] q = b.PmTznwnZAvgIgwYsGqYdDZZKjVH;
                int[] r = b.PEYKpAjWqrPOjezFCeVfFkwGSvz;
                int[] s = b.qowMDqQxvxMJgqngBdpOAyYEkKs;
                int[] t = b.VekZtQRLKMGBzFFpzqunvMKGjuK;
                fixed (bool* u = b.KCZdxtQQpPCXDMqThDHcoOKDPKn) {
                    System.Runtime.InteropServices.Marshal.Copy(a, 0, (System.IntPtr)(void*)u, ButtonIndexLimit);
                }
                // The ints start right after the button bytes, at byte offset ButtonIndexLimit,
                // whether or not that is a multiple of 4.
                o = (int*)((nint)o + ButtonIndexLimit);
                for (int v = 0; v < 2; v++) {
                    q[v] = *o;
                    o = (int*)((nint)o + 4);
                }
                b.EKLCOQDsQHnYQsDWiZsXoiBSSfhC = *o;
                o = (int*)((nint)o + 4);
                b.kxICttiWGMlcXaWoHVDmMhMnAzY = *o;
                o = (int*)((nint)o + 4);
                b.PjQuMGNvcPpdKFOUOdSMJaJZaMle = *o;
                o = (int*)((nint)o + 4);
                b.YxIuZnAJCckiJRVWJZgYDgPdZsT = *o;
                o = (int*)((nint)o + 4);
                b.gQxkcotehhqHYgQsofnXrAuSeKy = *o;
                o = (int*)((nint)o + 4);
                b.VYmZsJFmarhQfiQPzDrXcPJYizJA = *o;
                o = (int*)((nint)o + 4);
                b.ohGKjWThNlJLvTJXgDhkghlhahK = *o;
                o = (int*)((nint)o + 4);
                b.ElimXavdvLlkXwXtUMfySXcqBon = *o;
                o = (int*)((nint)o + 4);
                b.htQjntQSsCplHeYJiMIaTHVnYQe = *o;
                o = (int*)((nint)o + 4);
                for (int w = 0; w < 2; w++) {
                    r[w] = *o;
                    o = (int*)((nint)o + 4);
                }
                b.LtTxOkYCpwansdlOSmBzOLaAMQS = *o;
                o = (int*)((nint)o + 4);
                b.TbwiboLJEzyyhubnYOfYpBKZuJH = *o;
                o = (int*)((nint)o + 4);
                b.OCPdViaqkkeEfSjvgUXSymRBSGh = *o;
                o = (int*)((nint)o + 4);
                for (int x = 0; x < 2; x++) {
                    p[x] = *o;
                    o = (int*)((nint)o + 4);
                }
                b.IAwOtoidHyiHytYbdWbYgjHOOLh = *o;
                o = (int*)((nint)o + 4);
                b.VOfdNnFqllBEVgADytJUDImntsG = *o;
                o = (int*)((nint)o + 4);
                b.EIgClsKGAwonbukgSaYnvNHSJdpk = *o;
                o = (int*)((nint)o + 4);
                for (int y = 0; y < 2; y++) {
                    s[y] = *o;
                    o = (int*)((nint)o + 4);
                }
                b.LqSRQFimUMhxUgOPYFEvQRbkApe = *o;
                o = (int*)((nint)o + 4);
                b.DkZyXeAqIXYOJrZeMrmONXywnWb = *o;
                o = (int*)((nint)o + 4);
                b.yCXBJnAgLPSSciEsAnZZZpmzHRuB = *o;
                o = (int*)((nint)o + 4);
                for (int z = 0; z < 2; z++) {
                    t[z] = *o;
                    o = (int*)((nint)o + 4);
                }
                b.surLYKuJYPebIwOnwjgkBddInTaw = *o;
                o = (int*)((nint)o + 4);
                b.pRVhhUkOROfitDuXQcsyIqQwRJI = *o;
                o = (int*)((nint)o + 4);
                b.KRCdpbdQUGWTYJCXNldoIizNgTb = *o;
                o = (int*)((nint)o + 4);
                b.dLtKkbLexwfsoGetZBnYOESShVwz = *o;
                o = (int*)((nint)o + 4);
                b.ZrrbjomvHYEdTziXBfDBBFLKjATP = *o;
                o = (int*)((nint)o + 4);
                b.VYpuzmavkSwcdmJayARbIfqDuRdV = *o;
                o = (int*)((nint)o + 4);
            }
        }
        /// <summary>
        /// Writes the same layout UnpackState reads, then appends b as a float after the 34 ints.
        /// The buffer must hold ButtonIndexLimit + 140 bytes; with ButtonIndexLimit 32 that is 172
        /// bytes.
        /// </summary>
        private unsafe void PackState(DeviceReportState a, float b, byte[] n) {
            fixed (byte* o = n) {
                int* p = (int*)o;
                int[] q = a.cWtabMiHYBAKTBbZCybIGlcckiAO;
                int[] r = a.PmTznwnZAvgIgwYsGqYdDZZKjVH;
                int[] s = a.PEYKpAjWqrPOjezFCeVfFkwGSvz;
                int[] t = a.qowMDqQxvxMJgqngBdpOAyYEkKs;
                int[] u = a.VekZtQRLKMGBzFFpzqunvMKGjuK;
                fixed (bool* v = a.KCZdxtQQpPCXDMqThDHcoOKDPKn) {
                    System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)(void*)v, n, 0, ButtonIndexLimit);
                }
                p = (int*)((nint)p + ButtonIndexLimit);
                for (int w = 0; w < 2; w++) {
                    *p = r[w];
                    p = (int*)((nint)p + 4);
                }
                *p = a.EKLCOQDsQHnYQsDWiZsXoiBSSfhC;
                p = (int*)((nint)p + 4);
                *p = a.kxICttiWGMlcXaWoHVDmMhMnAzY;
                p = (int*)((nint)p + 4);
                *p = a.PjQuMGNvcPpdKFOUOdSMJaJZaMle;
                p = (int*)((nint)p + 4);
                *p = a.YxIuZnAJCckiJRVWJZgYDgPdZsT;
                p = (int*)((nint)p + 4);
                *p = a.gQxkcotehhqHYgQsofnXrAuSeKy;
                p = (int*)((nint)p + 4);
                *p = a.VYmZsJFmarhQfiQPzDrXcPJYizJA;
                p = (int*)((nint)p + 4);
                *p = a.ohGKjWThNlJLvTJXgDhkghlhahK;
                p = (int*)((nint)p + 4);
                *p = a.ElimXavdvLlkXwXtUMfySXcqBon;
                p = (int*)((nint)p + 4);
                *p = a.htQjntQSsCplHeYJiMIaTHVnYQe;
                p = (int*)((nint)p + 4);
                for (int x = 0; x < 2; x++) {
                    *p = s[x];
                    p = (int*)((nint)p + 4);
                }
                *p = a.LtTxOkYCpwansdlOSmBzOLaAMQS;
                p = (int*)((nint)p + 4);
                *p = a.TbwiboLJEzyyhubnYOfYpBKZuJH;
                p = (int*)((nint)p + 4);
                *p = a.OCPdViaqkkeEfSjvgUXSymRBSGh;
                p = (int*)((nint)p + 4);
                for (int y = 0; y < 2; y++) {
                    *p = q[y];
                    p = (int*)((nint)p + 4);
                }
                *p = a.IAwOtoidHyiHytYbdWbYgjHOOLh;
                p = (int*)((nint)p + 4);
                *p = a.VOfdNnFqllBEVgADytJUDImntsG;
                p = (int*)((nint)p + 4);
                *p = a.EIgClsKGAwonbukgSaYnvNHSJdpk;
                p = (int*)((nint)p + 4);
                for (int z = 0; z < 2; z++) {
                    *p = t[z];
                    p = (int*)((nint)p + 4);
                }
                *p = a.LqSRQFimUMhxUgOPYFEvQRbkApe;
                p = (int*)((nint)p + 4);
                *p = a.DkZyXeAqIXYOJrZeMrmONXywnWb;
                p = (int*)((nint)p + 4);
                *p = a.yCXBJnAgLPSSciEsAnZZZpmzHRuB;
                p = (int*)((nint)p + 4);
                for (int aa = 0; aa < 2; aa++) {
                    *p = u[aa];
                    p = (int*)((nint)p + 4);
                }
                *p = a.surLYKuJYPebIwOnwjgkBddInTaw;
                p = (int*)((nint)p + 4);
                *p = a.pRVhhUkOROfitDuXQcsyIqQwRJI;
                p = (int*)((nint)p + 4);
                *p = a.KRCdpbdQUGWTYJCXNldoIizNgTb;
                p = (int*)((nint)p + 4);
                *p = a.dLtKkbLexwfsoGetZBnYOESShVwz;
                p = (int*)((nint)p + 4);
                *p = a.ZrrbjomvHYEdTziXBfDBBFLKjATP;
                p = (int*)((nint)p + 4);
                *p = a.VYpuzmavkSwcdmJayARbIfqDuRdV;
                p = (int*)((nint)p + 4);
                *(float*)p = *&b;
                p = (int*)((nint)p + 4);
            }
        }
        private void ClearStates() {
            System.Threading.Monitor.Enter(stateLock);
            try {
                // The buffer is emptied under the same lock as both states, so no queued report
                // can be applied to a state after it is cleared.
                reportBuffer.Clear();
                ClearState(secondaryState);
                ClearState(primaryState);
            } finally {
                System.Threading.Monitor.Exit(stateLock);
            }
        }
        private void ClearState(DeviceReportState a) {
            // A state that was never allocated is skipped, so ClearStates can run before both
            // states exist.
            if (a == null) {
                return;
            }
            // Only the first ButtonIndexLimit flags and the first two entries of each pair array
            // are cleared. That matches what UnpackState and PackState use.
            System.Array.Clear((System.Array)a.KCZdxtQQpPCXDMqThDHcoOKDPKn, 0, ButtonIndexLimit);
            System.Array.Clear((System.Array)a.PmTznwnZAvgIgwYsGqYdDZZKjVH, 0, 2);
            a.EKLCOQDsQHnYQsDWiZsXoiBSSfhC = 0;
            a.kxICttiWGMlcXaWoHVDmMhMnAzY = 0;
            a.PjQuMGNvcPpdKFOUOdSMJaJZaMle = 0;
            a.YxIuZnAJCckiJRVWJZgYDgPdZsT = 0;
            a.gQxkcotehhqHYgQsofnXrAuSeKy = 0;
            a.VYmZsJFmarhQfiQPzDrXcPJYizJA = 0;
            a.ohGKjWThNlJLvTJXgDhkghlhahK = 0;
            a.ElimXavdvLlkXwXtUMfySXcqBon = 0;
            a.htQjntQSsCplHeYJiMIaTHVnYQe = 0;
            System.Array.Clear((System.Array)a.PEYKpAjWqrPOjezFCeVfFkwGSvz, 0, 2);
            a.LtTxOkYCpwansdlOSmBzOLaAMQS = 0;
            a.TbwiboLJEzyyhubnYOfYpBKZuJH = 0;
            a.OCPdViaqkkeEfSjvgUXSymRBSGh = 0;
            // Unlike the other fields, this pair resets to -1, not 0.
            for (int b = 0; b < 2; b++) {
                a.cWtabMiHYBAKTBbZCybIGlcckiAO[b] = -1;
            }
            a.IAwOtoidHyiHytYbdWbYgjHOOLh = 0;
            a.VOfdNnFqllBEVgADytJUDImntsG = 0;
            a.EIgClsKGAwonbukgSaYnvNHSJdpk = 0;
            System.Array.Clear((System.Array)a.qowMDqQxvxMJgqngBdpOAyYEkKs, 0, 2);
            a.LqSRQFimUMhxUgOPYFEvQRbkApe = 0;
            a.DkZyXeAqIXYOJrZeMrmONXywnWb = 0;
            a.yCXBJnAgLPSSciEsAnZZZpmzHRuB = 0;
            System.Array.Clear((System.Array)a.VekZtQRLKMGBzFFpzqunvMKGjuK, 0, 2);
            a.surLYKuJYPebIwOnwjgkBddInTaw = 0;
            a.pRVhhUkOROfitDuXQcsyIqQwRJI = 0;
            a.KRCdpbdQUGWTYJCXNldoIizNgTb = 0;
            a.dLtKkbLexwfsoGetZBnYOESShVwz = 0;
            a.ZrrbjomvHYEdTziXBfDBBFLKjATP = 0;
            a.VYpuzmavkSwcdmJayARbIfqDuRdV = 0;
        }
        public void Dispose() {
            ReleaseResources(true);
            // Once resources are released here, the finalizer is not needed.
            System.GC.SuppressFinalize((object)this);
        }
        ~ControllerReportStream() {
            ReleaseResources(false);
        }
        /// <summary>
        /// Disable runs only on an explicit Dispose. The finalizer path skips it and only removes
        /// the thread update handler. The disposed flag makes repeated calls do nothing.
        /// </summary>
        protected virtual void ReleaseResources(bool a) {
            if (!disposed) {
                if (a) {
                    Disable();
                }
                if (zljrevNQcMFnzAUJgwyLlOAmkJV.vkXAPwDAwUquGNYwDLeRWHxSQmZs != null) {
                    zljrevNQcMFnzAUJgwyLlOAmkJV.vkXAPwDAwUquGNYwDLeRWHxSQmZs.ThreadUpdateEvent -= new System.Action(OnThreadUpdate);
                }
                disposed = true;
            }
        }
    }
    private partial class ButtonSampleLoop {
        private DeviceReportState state;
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
        /// Returns null if either argument is null, and does not throw.
        /// </summary>
        public static DirectInputJoystickManager.ButtonSampleLoop Create(DirectInputJoystickManager.ButtonSampleLoop a, DeviceReportState b) {
            if (a == null || b == null) {
                return null;
            }
            return new DirectInputJoystickManager.ButtonSampleLoop(a, b);
        }
        /// <summary>
        /// The given state is wrapped as the source. This object keeps its own new
        /// DeviceReportState, so writes to State never change the caller's object.
        /// </summary>
        public ButtonSampleLoop(DeviceReportState state, int axisMin, int axisMax, int axisZero, float eventTimeout) : this(axisMin, axisMax, axisZero, eventTimeout) {
            source = new DirectInputJoystickManager.InputReportSource(state);
            this.state = new DeviceReportState();
        }
        /// <summary>
        /// Takes axisMin, axisMax, axisZero and the timeout from the existing loop, then hands it
        /// to VmbHDgwEndfmlHXFJGeUKAGLpakP after the new state is built.
        /// </summary>
        private ButtonSampleLoop(DirectInputJoystickManager.ButtonSampleLoop source, DeviceReportState state) : this(state, source.axisMin, source.axisMax, source.axisZero, source.eventTimeout) {
            VmbHDgwEndfmlHXFJGeUKAGLpakP(source);
        }
        private ButtonSampleLoop(int axisMin, int axisMax, int axisZero, float axisTimeout) {
            this.axisMin = axisMin;
            this.axisMax = axisMax;
            this.axisZero = axisZero;
            eventTimeout = axisTimeout;
        }
        /// <summary>
        /// a is the current time on the same scale as the source's timestamp.
        /// </summary>
        public void Update2(float a) {
            source.KLIMbyafRaUyKwiJXmmuMDuDElKf(a);
            // With no fresh data, the state is kept until eventTimeout has passed since the
            // source's timestamp. For example, a timestamp of 10.0 with a timeout of 0.5 clears
            // the state once a >= 10.5.
            if (!source.gAuNVTZaqfYBozVcCMdWDROLPka) {
                if (a >= source.UmAWYFlOAxcKRneYnbOAkiutdge + eventTimeout) {
                    state.bXmXWmLvFuSGOPJsQNVOCUmAsSf();
                }
                return;
            }
            // Button flags come from n unchanged. All int fields come from b through
            // HNBEptQdnxULfxlvlznYcaZLgXX.
            DeviceReportState b = source.HbTSLarqNsqnJgVHZoNFlwoMvnw, n = source.xMLJgvdPWwYkrqJQkGiViRwmJxKc;
            state.dLtKkbLexwfsoGetZBnYOESShVwz = HNBEptQdnxULfxlvlznYcaZLgXX(b.dLtKkbLexwfsoGetZBnYOESShVwz);
            state.ZrrbjomvHYEdTziXBfDBBFLKjATP = HNBEptQdnxULfxlvlznYcaZLgXX(b.ZrrbjomvHYEdTziXBfDBBFLKjATP);
            state.VYpuzmavkSwcdmJayARbIfqDuRdV = HNBEptQdnxULfxlvlznYcaZLgXX(b.VYpuzmavkSwcdmJayARbIfqDuRdV);
            state.IAwOtoidHyiHytYbdWbYgjHOOLh = HNBEptQdnxULfxlvlznYcaZLgXX(b.IAwOtoidHyiHytYbdWbYgjHOOLh);
            state.VOfdNnFqllBEVgADytJUDImntsG = HNBEptQdnxULfxlvlznYcaZLgXX(b.VOfdNnFqllBEVgADytJUDImntsG);
            state.EIgClsKGAwonbukgSaYnvNHSJdpk = HNBEptQdnxULfxlvlznYcaZLgXX(b.EIgClsKGAwonbukgSaYnvNHSJdpk);
            // The loop bounds use this state's array lengths, so each source array must be at
            // least as long.
            for (int o = 0; o < state.qowMDqQxvxMJgqngBdpOAyYEkKs.Length; o++) {
                state.qowMDqQxvxMJgqngBdpOAyYEkKs[o] = HNBEptQdnxULfxlvlznYcaZLgXX(b.qowMDqQxvxMJgqngBdpOAyYEkKs[o]);
            }
            for (int p = 0; p < state.cWtabMiHYBAKTBbZCybIGlcckiAO.Length; p++) {
                state.cWtabMiHYBAKTBbZCybIGlcckiAO[p] = HNBEptQdnxULfxlvlznYcaZLgXX(b.cWtabMiHYBAKTBbZCybIGlcckiAO[p]);
            }
            for (int q = 0; q < state.KCZdxtQQpPCXDMqThDHcoOKDPKn.Length; q++) {
                state.KCZdxtQQpPCXDMqThDHcoOKDPKn[q] = n.KCZdxtQQpPCXDMqThDHcoOKDPKn[q];
            }
            state.surLYKuJYPebIwOnwjgkBddInTaw = HNBEptQdnxULfxlvlznYcaZLgXX(b.surLYKuJYPebIwOnwjgkBddInTaw);
            state.pRVhhUkOROfitDuXQcsyIqQwRJI = HNBEptQdnxULfxlvlznYcaZLgXX(b.pRVhhUkOROfitDuXQcsyIqQwRJI);
            state.KRCdpbdQUGWTYJCXNldoIizNgTb = HNBEptQdnxULfxlvlznYcaZLgXX(b.KRCdpbdQUGWTYJCXNldoIizNgTb);
            state.ohGKjWThNlJLvTJXgDhkghlhahK = HNBEptQdnxULfxlvlznYcaZLgXX(b.ohGKjWThNlJLvTJXgDhkghlhahK);
            state.ElimXavdvLlkXwXtUMfySXcqBon = HNBEptQdnxULfxlvlznYcaZLgXX(b.ElimXavdvLlkXwXtUMfySXcqBon);
            state.htQjntQSsCplHeYJiMIaTHVnYQe = HNBEptQdnxULfxlvlznYcaZLgXX(b.htQjntQSsCplHeYJiMIaTHVnYQe);
            for (int r = 0; r < state.VekZtQRLKMGBzFFpzqunvMKGjuK.Length; r++) {
                state.VekZtQRLKMGBzFFpzqunvMKGjuK[r] = HNBEptQdnxULfxlvlznYcaZLgXX(b.VekZtQRLKMGBzFFpzqunvMKGjuK[r]);
            }
            state.EKLCOQDsQHnYQsDWiZsXoiBSSfhC = HNBEptQdnxULfxlvlznYcaZLgXX(b.EKLCOQDsQHnYQsDWiZsXoiBSSfhC);
            state.kxICttiWGMlcXaWoHVDmMhMnAzY = HNBEptQdnxULfxlvlznYcaZLgXX(b.kxICttiWGMlcXaWoHVDmMhMnAzY);
            state.PjQuMGNvcPpdKFOUOdSMJaJZaMle = HNBEptQdnxULfxlvlznYcaZLgXX(b.PjQuMGNvcPpdKFOUOdSMJaJZaMle);
            state.YxIuZnAJCckiJRVWJZgYDgPdZsT = HNBEptQdnxULfxlvlznYcaZLgXX(b.YxIuZnAJCckiJRVWJZgYDgPdZsT);
            state.gQxkcotehhqHYgQsofnXrAuSeKy = HNBEptQdnxULfxlvlznYcaZLgXX(b.gQxkcotehhqHYgQsofnXrAuSeKy);
            state.VYmZsJFmarhQfiQPzDrXcPJYizJA = HNBEptQdnxULfxlvlznYcaZLgXX(b.VYmZsJFmarhQfiQPzDrXcPJYizJA);
            for (int s = 0; s < state.PmTznwnZAvgIgwYsGqYdDZZKjVH.Length; s++) {
                state.PmTznwnZAvgIgwYsGqYdDZZKjVH[s] = HNBEptQdnxULfxlvlznYcaZLgXX(b.PmTznwnZAvgIgwYsGqYdDZZKjVH[s]);
            }
            state.LtTxOkYCpwansdlOSmBzOLaAMQS = HNBEptQdnxULfxlvlznYcaZLgXX(b.LtTxOkYCpwansdlOSmBzOLaAMQS);
            state.TbwiboLJEzyyhubnYOfYpBKZuJH = HNBEptQdnxULfxlvlznYcaZLgXX(b.TbwiboLJEzyyhubnYOfYpBKZuJH);
            state.OCPdViaqkkeEfSjvgUXSymRBSGh = HNBEptQdnxULfxlvlznYcaZLgXX(b.OCPdViaqkkeEfSjvgUXSymRBSGh);
            state.LqSRQFimUMhxUgOPYFEvQRbkApe = HNBEptQdnxULfxlvlznYcaZLgXX(b.LqSRQFimUMhxUgOPYFEvQRbkApe);
            state.DkZyXeAqIXYOJrZeMrmONXywnWb = HNBEptQdnxULfxlvlznYcaZLgXX(b.DkZyXeAqIXYOJrZeMrmONXywnWb);
            state.yCXBJnAgLPSSciEsAnZZZpmzHRuB = HNBEptQdnxULfxlvlznYcaZLgXX(b.yCXBJnAgLPSSciEsAnZZZpmzHRuB);
            for (int t = 0; t < state.PEYKpAjWqrPOjezFCeVfFkwGSvz.Length; t++) {
                state.PEYKpAjWqrPOjezFCeVfFkwGSvz[t] = HNBEptQdnxULfxlvlznYcaZLgXX(b.PEYKpAjWqrPOjezFCeVfFkwGSvz[t]);
            }
        }
    }
}
