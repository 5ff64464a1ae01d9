internal partial class JoystickInputManager : Rewired.PlatformInputManager, IDirectInputSource {
    private partial class HatState {
        /// <summary>
        /// Must be called once per update with the current time. ComputeDelta runs first so that
        /// IsActive, BlendDuration and the snapshot states below reflect that time before
        /// targetState is written.
        /// </summary>
        public void Interpolate(float time) {
            ControllerState delta, current;
            snapshot.ComputeDelta(time);
            if (!snapshot.IsActive) {
                // When the snapshot is not active, targetState is left unchanged until time
                // reaches BlendDuration plus blendThreshold; only then is the call below made. For
                // example, with BlendDuration 2.0 and blendThreshold 0.5, times before 2.5 return
                // without touching targetState.
                if (time >= snapshot.BlendDuration + blendThreshold) {
                    targetState.qJhAVHNNOVrSkkGEGLdCwDtIxPU();
                }
                return;
            }
            // PreviousState2 returns the snapshot's DeltaState, not its PreviousState field, so
            // every remapped value below is read from the delta state.
            delta = snapshot.PreviousState2;
            current = snapshot.CurrentState2;
            // Each scalar field is rescaled from the sourceMin..sourceMax range into the
            // -65535..65535 range before it is stored in targetState.
            targetState.uvkilKFKXPGJCZNDTCjUosVWKCL = RemapToRange(delta.uvkilKFKXPGJCZNDTCjUosVWKCL);
            targetState.MuiqSPaddxEAhEMbTdFLhbEYaTsE = RemapToRange(delta.MuiqSPaddxEAhEMbTdFLhbEYaTsE);
            targetState.KlquiVgOOrwBXRlYieHdXRbPFMU = RemapToRange(delta.KlquiVgOOrwBXRlYieHdXRbPFMU);
            targetState.RKtDITexnLufQQCZrrWOIIUOaSQ = RemapToRange(delta.RKtDITexnLufQQCZrrWOIIUOaSQ);
            targetState.SreAIKZsNCoznRLfkpVEnulltvl = RemapToRange(delta.SreAIKZsNCoznRLfkpVEnulltvl);
            targetState.FIhacHcGaBnGVYBSSZGlJfCAJwMX = RemapToRange(delta.FIhacHcGaBnGVYBSSZGlJfCAJwMX);
            // Array loops are bounded by targetState's lengths, so the matching arrays in delta
            // and current must be at least that long or indexing throws.
            for (int i = 0; i < targetState.rotpCZGSBGduUBUCXspYmxDMQhF.Length; i++) {
                targetState.rotpCZGSBGduUBUCXspYmxDMQhF[i] = RemapToRange(delta.rotpCZGSBGduUBUCXspYmxDMQhF[i]);
            }
            for (int i = 0; i < targetState.povs.Length; i++) {
                targetState.povs[i] = RemapToRange(delta.povs[i]);
            }
            // This array alone is copied as is from the current state, not from the delta, and is
            // not rescaled.
            for (int i = 0; i < targetState.DNgQAUIsUEflvvWNsBXYUNFQEd.Length; i++) {
                targetState.DNgQAUIsUEflvvWNsBXYUNFQEd[i] = current.DNgQAUIsUEflvvWNsBXYUNFQEd[i];
            }
            targetState.nHaoXdsraatCoDtLegUiRhkCkGN = RemapToRange(delta.nHaoXdsraatCoDtLegUiRhkCkGN);
            targetState.qpQJkzsZrhGTZkWbWpieIQFqGSb = RemapToRange(delta.qpQJkzsZrhGTZkWbWpieIQFqGSb);
            targetState.LRHqaAfjozAjmgJnVxxaaaaJSQQ = RemapToRange(delta.LRHqaAfjozAjmgJnVxxaaaaJSQQ);
            targetState.jUVKmjJAnSiqRggvkeLmHQwGboba = RemapToRange(delta.jUVKmjJAnSiqRggvkeLmHQwGboba);
            targetState.PYptWDbhRiAljHzNWMsmkJfcElA = RemapToRange(delta.PYptWDbhRiAljHzNWMsmkJfcElA);
            targetState.wtJGiEWqYlCYzHYrcJEmjqEhCNR = RemapToRange(delta.wtJGiEWqYlCYzHYrcJEmjqEhCNR);
            for (int i = 0; i < targetState.UebXmpLoebtiDoRZzAqbiZHMohxr.Length; i++) {
                targetState.UebXmpLoebtiDoRZzAqbiZHMohxr[i] = RemapToRange(delta.UebXmpLoebtiDoRZzAqbiZHMohxr[i]);
            }
            targetState.NUCaNxgVagEzwkEgoBoJFQGAQsSC = RemapToRange(delta.NUCaNxgVagEzwkEgoBoJFQGAQsSC);
            targetState.bJZBsAuqnrWRnDuoDZBewZJpLCj = RemapToRange(delta.bJZBsAuqnrWRnDuoDZBewZJpLCj);
            targetState.QGNWJfTSIwCAawMeYcSObsMPyZM = RemapToRange(delta.QGNWJfTSIwCAawMeYcSObsMPyZM);
            targetState.JlBpNSYbRBLIzyjpBDCUzCQhIqg = RemapToRange(delta.JlBpNSYbRBLIzyjpBDCUzCQhIqg);
            targetState.hQedSJfALELFiXuWmtAHBCjIJnD = RemapToRange(delta.hQedSJfALELFiXuWmtAHBCjIJnD);
            targetState.EMvclaFTUWopFnPrpLhVSxASnsqF = RemapToRange(delta.EMvclaFTUWopFnPrpLhVSxASnsqF);
            for (int i = 0; i < targetState.EYGWuXpoaCfzOcTYUaGtwxAUNci.Length; i++) {
                targetState.EYGWuXpoaCfzOcTYUaGtwxAUNci[i] = RemapToRange(delta.EYGWuXpoaCfzOcTYUaGtwxAUNci[i]);
            }
            targetState.CdGwsRUGLVZKQImiGoynqrhEZPf = RemapToRange(delta.CdGwsRUGLVZKQImiGoynqrhEZPf);
            targetState.KllFgVJrcKmLFTbJCFdAgFDZDSuC = RemapToRange(delta.KllFgVJrcKmLFTbJCFdAgFDZDSuC);
            targetState.BaCaJBufGDVnRpWVuQPIYeQTVsQ = RemapToRange(delta.BaCaJBufGDVnRpWVuQPIYeQTVsQ);
            targetState.MLdMxHcAijYIFHyKZPKFcOHdBaS = RemapToRange(delta.MLdMxHcAijYIFHyKZPKFcOHdBaS);
            targetState.UTKxOHEwmuzpdWAYCjxSbEfeheM = RemapToRange(delta.UTKxOHEwmuzpdWAYCjxSbEfeheM);
            targetState.nFEZKUoVtkujMjsMKfNPzhhfdMHi = RemapToRange(delta.nFEZKUoVtkujMjsMKfNPzhhfdMHi);
            for (int i = 0; i < targetState.QcVTZtxeHQwaNPcTAeIfzzvMZDI.Length; i++) {
                targetState.QcVTZtxeHQwaNPcTAeIfzzvMZDI[i] = RemapToRange(delta.QcVTZtxeHQwaNPcTAeIfzzvMZDI[i]);
            }
        }
        /// <summary>
        /// Copies every piece of state that Interpolate reads (target state, snapshot, source range
        /// and threshold) from another instance, so the copy interpolates the same way from then
        /// on.
        /// </summary>
        public void CopyFrom(JoystickInputManager.HatState other) {
            targetState.SOoECReoVUgVLckhTZcCiNLHKbT(other.targetState);
            snapshot.CopyFrom(other.snapshot);
            sourceMin = other.sourceMin;
            sourceMax = other.sourceMax;
            sourceOffset = other.sourceOffset;
            blendThreshold = other.blendThreshold;
        }
        /// <summary>
        /// Delegates to Rewired's MathTools.ValueInNewRange with sourceMin and sourceMax as the
        /// input range and -65535 to 65535 as the output range, so the result depends on both
        /// fields set through CopyFrom or elsewhere.
        /// </summary>
        private int RemapToRange(int value) {
            return Rewired.Utils.MathTools.ValueInNewRange(value, sourceMin, sourceMax, -65535, 65535);
        }
    }
    private partial class ControllerSnapshot {
        private float UpdateTime = default;
        /// <summary>
        /// Holds the state passed to the constructor. It is the caller's own reference, not a copy,
        /// so the caller's later changes to it are seen here.
        /// </summary>
        private ControllerState CurrentState = null;
        /// <summary>
        /// Created empty by the constructor, unlike CurrentState, so it starts independent of the
        /// caller's state.
        /// </summary>
        private ControllerState PreviousState = null;
        private ControllerState DeltaState = null;
        private bool HasChanges = default;
        private float LastChangeTime = default;
        public ControllerState CurrentState2 {
            get {
                return CurrentState;
            }
        }
        /// <summary>
        /// Despite its name, this property exposes DeltaState; PreviousState is not returned by any
        /// property shown here.
        /// </summary>
        public ControllerState PreviousState2 {
            get {
                return DeltaState;
            }
        }
        /// <summary>
        /// Backed by HasChanges; Interpolate takes its early-return path whenever this is false.
        /// </summary>
        public bool IsActive {
            get {
                return HasChanges;
            }
        }
        /// <summary>
        /// Backed by LastChangeTime; Interpolate adds blendThreshold to this value to decide when
        /// to act on an inactive snapshot.
        /// </summary>
        public float BlendDuration {
            get {
                return LastChangeTime;
            }
        }
        /// <summary>
        /// sourceState is stored by reference and not copied, while the previous and delta states
        /// get fresh ControllerState instances.
        /// </summary>
        public ControllerSnapshot(ControllerState sourceState) {
            CurrentState = sourceState;
            PreviousState = new ControllerState();
            DeltaState = new ControllerState();
        }
    }
}
