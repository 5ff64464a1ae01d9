using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

internal partial class JoystickInputManager : PlatformInputManager, IJoystickInputSource
{
    #region Nested Classes

    /// <summary>
    /// This a helper class that handles the state array for a single controller
    /// </summary>
    private partial class ButtonStateReader : IDisposable
    {
        /// <summary>
        /// Copies from the incoming array to the dest structure
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dest"></param>
        private unsafe void DeserializeState(byte[] src, InputReportState dest)
        {
            // The buffer layout is 128 one-byte flags followed by packed 32-bit ints, and it must
            // match SerializeState field for field, in the same order. Reading needs at least 264
            // bytes (128 + 34 ints × 4).
            fixed (byte* buffer = src)
            {
                // The int pointer starts at the buffer head and is advanced past the flag block
                // before the first read.
                int* p = (int*)buffer;

                fixed (bool* flags = dest.RHNCIvKjuFAnHgAoAwfscFyUqoOe)
                {
                    // Each bool takes one byte here, so exactly 128 bytes of flags are copied and
                    // no padding sits between flags and ints.
                    Marshal.Copy(src, 0, (IntPtr)flags, 128);
                }
                // This skips the 128 flag bytes: 128 / 4 = 32 int slots, so the ints begin at byte
                // offset 128.
                p += 32; // 128 / 4

                // Every two-element array is read in index order. Changing any array length shifts
                // every later field.
                for (int i = 0; i < 2; i++)
                {
                    dest.IPGETmYioTdPwqScxkXImdzvUVB[i] = *p; p++;
                }
                dest.NMInSsZydLtWbDMbHSobNxUrIdH = *p; p++;
                dest.tdLwdvDNaccKXmZIwufXxQgSuxQ = *p; p++;
                dest.CiRlxCeSCrAzQDMvncgtoziavjj = *p; p++;
                dest.FuXVNnnwfKDTTTANwzzlsczKBiH = *p; p++;
                dest.fxewFqMvXFbBUwhmXqJmOzYlPNg = *p; p++;
                dest.OzhZFdyCPodfogHYITkeezkzYLw = *p; p++;
                dest.vDDdMCecbVVebPbXJddHkJLQTAGB = *p; p++;
                dest.JgzKLyCoVpTAZuKnrayPDnCPHaru = *p; p++;
                dest.glLcUhdNCcAYLsOHVGoRywzCfngA = *p; p++;

                for (int i = 0; i < 2; i++)
                {
                    dest.MlLttSCpwHbmdbiflSSSFaCjzfzC[i] = *p; p++;
                }
                dest.OeCbCgFnTEcFiOlYfQWGdhUcdtEi = *p; p++;
                dest.UChASieTuDmDlsipbJJpFGeulwZI = *p; p++;
                dest.TNSuIsZNQMcLfEaxXNclHYlitzf = *p; p++;

                for (int i = 0; i < 2; i++)
                {
                    dest.duuEUjakbchFVdFFkVdbCQcRVQC[i] = *p; p++;
                }
                dest.DejhncPytSimozJfKFHvHtbhSup = *p; p++;
                dest.CnuKqdwwHPfpBsoXFvpzcSMWMNA = *p; p++;
                dest.JhcYmdlekGQjKisNdmMearMtQrN = *p; p++;

                for (int i = 0; i < 2; i++)
                {
                    dest.dTlsHqfWLJgleaJmcHnvbcezkHy[i] = *p; p++;
                }
                dest.KwxByYGLQahKpbgGdwfrjvxMKrbH = *p; p++;
                dest.ETYrTijUsngjRvqafEJjEqQZLSnf = *p; p++;
                dest.vRKqRnTcljxHoWBszgtqsAGAZqu = *p; p++;

                for (int i = 0; i < 2; i++)
                {
                    dest.AtnEKMihuasQjDNzCQLYSitlRhC[i] = *p; p++;
                }
                dest.xpsvzYNfqbAQSgptXEcHSMFhqjy = *p; p++;
                dest.cYWaCGFYdywFfDFTzvCRRYwLAuG = *p; p++;
                dest.HWZOOjGuuaIpQJqVmOLTlBTcMox = *p; p++;
                dest.asgdPjkHLGIFmFclssTpsxsnAywx = *p; p++;
                dest.AlyIEgPplacYLbGFwQlseLxxufH = *p; p++;
                // The trailing float written by SerializeState is not read back, so an incoming
                // buffer may be 4 bytes shorter than an outgoing one.
                dest.OcaAIgJHEwPHfejeFKbIEaGmVmp = *p; p++;
            }
        }

        /// <summary>
        /// Copies from the source structure to the outgoing array
        /// </summary>
        /// <param name="src"></param>
        /// <param name="deadZone"></param>
        /// <param name="dest"></param>
        private unsafe void SerializeState(InputReportState src, float deadZone, byte[] dest)
        {
            // This writes the same layout DeserializeState reads, plus the dead zone at the end.
            // dest needs at least 268 bytes: 128 flag bytes, 34 ints and one float.
            fixed (byte* buffer = dest)
            {
                int* p = (int*)buffer;

                fixed (bool* flags = src.RHNCIvKjuFAnHgAoAwfscFyUqoOe)
                {
                    // This copies the 128 flag bytes to the head of dest. The ints then start at
                    // offset 128.
                    Marshal.Copy((IntPtr)flags, dest, 0, 128);
                }
                // It skips the flag block, matching the offset used when reading.
                p += 32; // 128 / 4

                // Field order from here on has to mirror DeserializeState exactly, or values land
                // in the wrong fields on the other side.
                for (int i = 0; i < 2; i++)
                {
                    *p = src.IPGETmYioTdPwqScxkXImdzvUVB[i]; p++;
                }
                *p = src.NMInSsZydLtWbDMbHSobNxUrIdH; p++;
                *p = src.tdLwdvDNaccKXmZIwufXxQgSuxQ; p++;
                *p = src.CiRlxCeSCrAzQDMvncgtoziavjj; p++;
                *p = src.FuXVNnnwfKDTTTANwzzlsczKBiH; p++;
                *p = src.fxewFqMvXFbBUwhmXqJmOzYlPNg; p++;
                *p = src.OzhZFdyCPodfogHYITkeezkzYLw; p++;
                *p = src.vDDdMCecbVVebPbXJddHkJLQTAGB; p++;
                *p = src.JgzKLyCoVpTAZuKnrayPDnCPHaru; p++;
                *p = src.glLcUhdNCcAYLsOHVGoRywzCfngA; p++;

                for (int i = 0; i < 2; i++)
                {
                    *p = src.MlLttSCpwHbmdbiflSSSFaCjzfzC[i]; p++;
                }
                *p = src.OeCbCgFnTEcFiOlYfQWGdhUcdtEi; p++;
                *p = src.UChASieTuDmDlsipbJJpFGeulwZI; p++;
                *p = src.TNSuIsZNQMcLfEaxXNclHYlitzf; p++;

                for (int i = 0; i < 2; i++)
                {
                    *p = src.duuEUjakbchFVdFFkVdbCQcRVQC[i]; p++;
                }
                *p = src.DejhncPytSimozJfKFHvHtbhSup; p++;
                *p = src.CnuKqdwwHPfpBsoXFvpzcSMWMNA; p++;
                *p = src.JhcYmdlekGQjKisNdmMearMtQrN; p++;

                for (int i = 0; i < 2; i++)
                {
                    *p = src.dTlsHqfWLJgleaJmcHnvbcezkHy[i]; p++;
                }
                *p = src.KwxByYGLQahKpbgGdwfrjvxMKrbH; p++;
                *p = src.ETYrTijUsngjRvqafEJjEqQZLSnf; p++;
                *p = src.vRKqRnTcljxHoWBszgtqsAGAZqu; p++;

                for (int i = 0; i < 2; i++)
                {
                    *p = src.AtnEKMihuasQjDNzCQLYSitlRhC[i]; p++;
                }
                *p = src.xpsvzYNfqbAQSgptXEcHSMFhqjy; p++;
                *p = src.cYWaCGFYdywFfDFTzvCRRYwLAuG; p++;
                *p = src.HWZOOjGuuaIpQJqVmOLTlBTcMox; p++;
                *p = src.asgdPjkHLGIFmFclssTpsxsnAywx; p++;
                *p = src.AlyIEgPplacYLbGFwQlseLxxufH; p++;
                *p = src.OcaAIgJHEwPHfejeFKbIEaGmVmp; p++;

                *(float*)p = deadZone; p++;
            }
        }

        /// <summary>
        /// Clears all states for this handler
        /// </summary>
        private void ClearStates()
        {
            // The lock keeps another thread from seeing the buffer emptied while either state is
            // only half reset.
            lock (syncLock)
            {
                // The buffer is cleared before the states, so no queued report is applied over the
                // fresh defaults.
                reportBuffer.Clear();
                ResetState(pendingState);
                ResetState(activeState);
            }
        }

        /// <summary>
        /// Resets the state to a default initial state
        /// </summary>
        /// <param name="state"></param>
        private void ResetState(InputReportState state)
        {
            // A null state is ignored, so this can run before both states exist.
            if (state == null) return;
            // Every field this method zeroes is one that DeserializeState fills. A new field needs
            // a reset here as well.
            Array.Clear(state.RHNCIvKjuFAnHgAoAwfscFyUqoOe, 0, 128);
            Array.Clear(state.IPGETmYioTdPwqScxkXImdzvUVB, 0, 2);
            state.NMInSsZydLtWbDMbHSobNxUrIdH = 0;
            state.tdLwdvDNaccKXmZIwufXxQgSuxQ = 0;
            state.CiRlxCeSCrAzQDMvncgtoziavjj = 0;
            state.FuXVNnnwfKDTTTANwzzlsczKBiH = 0;
            state.fxewFqMvXFbBUwhmXqJmOzYlPNg = 0;
            state.OzhZFdyCPodfogHYITkeezkzYLw = 0;
            state.vDDdMCecbVVebPbXJddHkJLQTAGB = 0;
            state.JgzKLyCoVpTAZuKnrayPDnCPHaru = 0;
            state.glLcUhdNCcAYLsOHVGoRywzCfngA = 0;
            Array.Clear(state.MlLttSCpwHbmdbiflSSSFaCjzfzC, 0, 2);
            state.OeCbCgFnTEcFiOlYfQWGdhUcdtEi = 0;
            state.UChASieTuDmDlsipbJJpFGeulwZI = 0;
            state.TNSuIsZNQMcLfEaxXNclHYlitzf = 0;
            // Unlike every other field, this pair resets to -1, not 0, so Array.Clear cannot stand
            // in for it.
            for (int i = 0; i < 2; i++)
            {
                state.duuEUjakbchFVdFFkVdbCQcRVQC[i] = -1;
            }
            state.DejhncPytSimozJfKFHvHtbhSup = 0;
            state.CnuKqdwwHPfpBsoXFvpzcSMWMNA = 0;
            state.JhcYmdlekGQjKisNdmMearMtQrN = 0;
            Array.Clear(state.dTlsHqfWLJgleaJmcHnvbcezkHy, 0, 2);
            state.KwxByYGLQahKpbgGdwfrjvxMKrbH = 0;
            state.ETYrTijUsngjRvqafEJjEqQZLSnf = 0;
            state.vRKqRnTcljxHoWBszgtqsAGAZqu = 0;
            Array.Clear(state.AtnEKMihuasQjDNzCQLYSitlRhC, 0, 2);
            state.xpsvzYNfqbAQSgptXEcHSMFhqjy = 0;
            state.cYWaCGFYdywFfDFTzvCRRYwLAuG = 0;
            state.HWZOOjGuuaIpQJqVmOLTlBTcMox = 0;
            state.asgdPjkHLGIFmFclssTpsxsnAywx = 0;
            state.AlyIEgPplacYLbGFwQlseLxxufH = 0;
            state.OcaAIgJHEwPHfejeFKbIEaGmVmp = 0;
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // True means managed cleanup such as Resume may run. The finalizer passes false, so
            // that step is skipped there.
            Dispose2(true);
            // Once Dispose has run, the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~ButtonStateReader()
        {
            // This path only unsubscribes the event, because other managed objects may already be
            // finalized.
            Dispose2(false);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        protected virtual void Dispose2(bool disposing)
        {
            // Repeated Dispose calls, or a Dispose followed by the finalizer, do nothing after the
            // first one.
            if (disposed) return;

            if (disposing)
            {
                Resume();
            }

            // The handler is removed on both paths. A live subscription would otherwise keep
            // calling OnThreadUpdate on a disposed reader.
            if (InputHost.kYuqyxFUsZbAOFaajQiypXlDIB != null)
            {
                InputHost.kYuqyxFUsZbAOFaajQiypXlDIB.ThreadUpdateEvent -= OnThreadUpdate;
            }

            disposed = true;
        }
    }

    /// <summary>
    /// This class is used to track the state of a controller, reset it when it has been idle
    /// for too long and to convert axis values into the Rewired range.
    /// </summary>
    private class AxisFilter
    {
        // Members
        private InputReportState targetState;
        /// <summary>
        /// This holds the raw incoming state and its change tracking. targetState holds the
        /// remapped output.
        /// </summary>
        private AxisFilterState filterState;
        /// <summary>
        /// axisMin..axisMax is the raw input range that RemapAxisValue maps into -65535..65535.
        /// </summary>
        private int axisMin;
        private int axisMax;
        private int axisZero;
        /// <summary>
        /// This is the quiet period in the same units as currentTime. After it passes with no
        /// changes, the output is reset.
        /// </summary>
        private float axisTimeout;

        // Properties

        /// <summary>
        /// Returns the current filtered state
        /// </summary>
        public InputReportState TargetState { get { return targetState; } }

        // Statics

        /// <summary>
        /// This is just a helper method that helps in some cases where axis could be null
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public static AxisFilter Create(AxisFilter axis, InputReportState state)
        {
            // just double check
            if (axis == null || state == null) return null;
            // The copy gets its own new filterState and targetState, which are then filled from
            // the source. The two filters share no state objects.
            return new AxisFilter(axis, state);
        }

        /// <summary>
        /// Creates the filter for a state with the given axis range and timeout.
        /// </summary>
        /// <param name="state"></param>
        public AxisFilter(InputReportState state, int axisMin, int axisMax, int axisZero, float eventTimeout) : this(axisMin, axisMax, axisZero, eventTimeout)
        {
            // The wrapped state is the input source. targetState starts as a separate new object
            // and only holds values once Update2 writes to it.
            filterState = new AxisFilterState(state);
            targetState = new InputReportState();
        }

        /// <summary>
        /// Creates a copy of the axis filter from a different axis filter with a new state
        /// </summary>
        /// <param name="source"></param>
        /// <param name="state"></param>
        private AxisFilter(AxisFilter source, InputReportState state) : this(state, source.axisMin, source.axisMax, source.axisZero, source.axisTimeout)
        {
            // This runs after the chained constructor has built fresh objects, so it copies
            // contents into them and does not take the source's references.
            CopyFrom(source);
        }

        /// <summary>
        /// Sets the axis range and timeout
        /// </summary>
        private AxisFilter(int axisMin, int axisMax, int axisZero, float axisTimeout)
        {
            this.axisMin = axisMin;
            this.axisMax = axisMax;
            this.axisZero = axisZero;
            this.axisTimeout = axisTimeout;
        }

        // Update methods

        /// <summary>
        /// Updates the filtered state
        /// </summary>
        /// <param name="currentTime"></param>
        public void Update2(float currentTime)
        {
            // The delta has to be computed first, because HasChanges, Delta and Source all depend
            // on it.
            filterState.ComputeDelta(currentTime);

            // if nothing changed and the time since the last update
            // is greater than the threshold, then reset the state
            if (!filterState.HasChanges)
            {
                // While within the timeout and unchanged, targetState keeps its previous values,
                // so the last input is held. Only after the timeout is it reset.
                if (currentTime >= filterState.UpdateTime + axisTimeout)
                {
                    targetState.iDtWciqyLIqrUVWsrbhpjdQpoPx();
                }
                // With no changes, no remapping runs, even after a reset.
                return;
            }

            InputReportState delta = filterState.Delta;
            // Buttons come from the full source state, not the delta, and are copied without
            // remapping.
            InputReportState source = filterState.Source;
            // Every axis value is taken from the delta and rescaled. Fields missing here stay at
            // their previous or reset values.
            targetState.asgdPjkHLGIFmFclssTpsxsnAywx = RemapAxisValue(delta.asgdPjkHLGIFmFclssTpsxsnAywx);
            targetState.AlyIEgPplacYLbGFwQlseLxxufH = RemapAxisValue(delta.AlyIEgPplacYLbGFwQlseLxxufH);
            targetState.OcaAIgJHEwPHfejeFKbIEaGmVmp = RemapAxisValue(delta.OcaAIgJHEwPHfejeFKbIEaGmVmp);
            targetState.DejhncPytSimozJfKFHvHtbhSup = RemapAxisValue(delta.DejhncPytSimozJfKFHvHtbhSup);
            targetState.CnuKqdwwHPfpBsoXFvpzcSMWMNA = RemapAxisValue(delta.CnuKqdwwHPfpBsoXFvpzcSMWMNA);
            targetState.JhcYmdlekGQjKisNdmMearMtQrN = RemapAxisValue(delta.JhcYmdlekGQjKisNdmMearMtQrN);
            for (int j = 0; j < targetState.dTlsHqfWLJgleaJmcHnvbcezkHy.Length; j++)
            {
                targetState.dTlsHqfWLJgleaJmcHnvbcezkHy[j] = RemapAxisValue(delta.dTlsHqfWLJgleaJmcHnvbcezkHy[j]);
            }
            for (int j = 0; j < targetState.duuEUjakbchFVdFFkVdbCQcRVQC.Length; j++)
            {
                targetState.duuEUjakbchFVdFFkVdbCQcRVQC[j] = RemapAxisValue(delta.duuEUjakbchFVdFFkVdbCQcRVQC[j]);
            }
            // Flags are copied one for one, because RemapAxisValue applies only to int axis
            // values.
            for (int j = 0; j < targetState.RHNCIvKjuFAnHgAoAwfscFyUqoOe.Length; j++)
            {
                targetState.RHNCIvKjuFAnHgAoAwfscFyUqoOe[j] = source.RHNCIvKjuFAnHgAoAwfscFyUqoOe[j];
            }
            targetState.xpsvzYNfqbAQSgptXEcHSMFhqjy = RemapAxisValue(delta.xpsvzYNfqbAQSgptXEcHSMFhqjy);
            targetState.cYWaCGFYdywFfDFTzvCRRYwLAuG = RemapAxisValue(delta.cYWaCGFYdywFfDFTzvCRRYwLAuG);
            targetState.HWZOOjGuuaIpQJqVmOLTlBTcMox = RemapAxisValue(delta.HWZOOjGuuaIpQJqVmOLTlBTcMox);
            targetState.vDDdMCecbVVebPbXJddHkJLQTAGB = RemapAxisValue(delta.vDDdMCecbVVebPbXJddHkJLQTAGB);
            targetState.JgzKLyCoVpTAZuKnrayPDnCPHaru = RemapAxisValue(delta.JgzKLyCoVpTAZuKnrayPDnCPHaru);
            targetState.glLcUhdNCcAYLsOHVGoRywzCfngA = RemapAxisValue(delta.glLcUhdNCcAYLsOHVGoRywzCfngA);
            for (int j = 0; j < targetState.AtnEKMihuasQjDNzCQLYSitlRhC.Length; j++)
            {
                targetState.AtnEKMihuasQjDNzCQLYSitlRhC[j] = RemapAxisValue(delta.AtnEKMihuasQjDNzCQLYSitlRhC[j]);
            }
            targetState.NMInSsZydLtWbDMbHSobNxUrIdH = RemapAxisValue(delta.NMInSsZydLtWbDMbHSobNxUrIdH);
            targetState.tdLwdvDNaccKXmZIwufXxQgSuxQ = RemapAxisValue(delta.tdLwdvDNaccKXmZIwufXxQgSuxQ);
            targetState.CiRlxCeSCrAzQDMvncgtoziavjj = RemapAxisValue(delta.CiRlxCeSCrAzQDMvncgtoziavjj);
            targetState.FuXVNnnwfKDTTTANwzzlsczKBiH = RemapAxisValue(delta.FuXVNnnwfKDTTTANwzzlsczKBiH);
            targetState.fxewFqMvXFbBUwhmXqJmOzYlPNg = RemapAxisValue(delta.fxewFqMvXFbBUwhmXqJmOzYlPNg);
            targetState.OzhZFdyCPodfogHYITkeezkzYLw = RemapAxisValue(delta.OzhZFdyCPodfogHYITkeezkzYLw);
            for (int j = 0; j < targetState.IPGETmYioTdPwqScxkXImdzvUVB.Length; j++)
            {
                targetState.IPGETmYioTdPwqScxkXImdzvUVB[j] = RemapAxisValue(delta.IPGETmYioTdPwqScxkXImdzvUVB[j]);
            }
            targetState.OeCbCgFnTEcFiOlYfQWGdhUcdtEi = RemapAxisValue(delta.OeCbCgFnTEcFiOlYfQWGdhUcdtEi);
            targetState.UChASieTuDmDlsipbJJpFGeulwZI = RemapAxisValue(delta.UChASieTuDmDlsipbJJpFGeulwZI);
            targetState.TNSuIsZNQMcLfEaxXNclHYlitzf = RemapAxisValue(delta.TNSuIsZNQMcLfEaxXNclHYlitzf);
            targetState.KwxByYGLQahKpbgGdwfrjvxMKrbH = RemapAxisValue(delta.KwxByYGLQahKpbgGdwfrjvxMKrbH);
            targetState.ETYrTijUsngjRvqafEJjEqQZLSnf = RemapAxisValue(delta.ETYrTijUsngjRvqafEJjEqQZLSnf);
            targetState.vRKqRnTcljxHoWBszgtqsAGAZqu = RemapAxisValue(delta.vRKqRnTcljxHoWBszgtqsAGAZqu);
            for (int j = 0; j < targetState.MlLttSCpwHbmdbiflSSSFaCjzfzC.Length; j++)
            {
                targetState.MlLttSCpwHbmdbiflSSSFaCjzfzC[j] = RemapAxisValue(delta.MlLttSCpwHbmdbiflSSSFaCjzfzC[j]);
            }
        }

        /// <summary>
        /// Copies the settings and states from another axis filter
        /// </summary>
        /// <param name="source"></param>
        public void CopyFrom(AxisFilter source)
        {
            // State is copied before the range settings, and both are overwritten, so a target
            // built with other limits takes the source's limits.
            targetState.AjqagoPlFJjRxfDXmUMlajsiLXwK(source.targetState);
            filterState.CopyFrom(source.filterState);
            axisMin = source.axisMin;
            axisMax = source.axisMax;
            axisZero = source.axisZero;
            axisTimeout = source.axisTimeout;
        }

        // Helpers

        /// <summary>
        /// Normalizes the integer value
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private int RemapAxisValue(int value)
        {
            // The output range is fixed at ±65535 whatever the raw range is. Inputs are expected
            // within axisMin..axisMax.
            return MathTools.ValueInNewRange(value, axisMin, axisMax, -65535, 65535);
        }
    }

    /// <summary>
    /// Tracks the changes of a controller state over time.
    /// </summary>
    private partial class AxisFilterState
    {
        // Members
        private float smoothedValue;
        /// <summary>
        /// This keeps the input state being tracked, a baseline to compare against, the resulting
        /// delta, and the time of the last change used by the timeout check.
        /// </summary>
        private InputReportState cachedState;
        private InputReportState baseline;
        private InputReportState delta;
        private bool hasChanges;
        private float lastEventTime;
    }
    #endregion
}
