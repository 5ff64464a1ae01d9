/*
 * Collects raw mouse reports into one state object per configured update loop and exposes them
 * through a unified mouse interface. DispatchReport fans each report out under a lock to every
 * per-loop state, which tracks button edges, accumulated motion and wheel steps. UpdateInputData
 * copies the current loop's state into the caller's updater. Per-frame clearing happens there or
 * on the update-ended event, keyed on the absolute frame so each state clears at most once per
 * frame. Focus, time-scale and device changes reset or clear state, and a shared settings object
 * periodically re-reads a system metric that decides whether the first two buttons swap.
 */
using System;
using UnityEngine;
using Rewired;
using Rewired.Config;
using Rewired.Utils;
using Rewired.Interfaces;
using Rewired.Data.Mapping;

internal class MouseInputSource : IDisposable, IUnifiedMouseSource
{
    /// <summary>
    /// These sizes drive the per-state arrays, the updater writes and the hardware map, which
    /// expects axisCount axis elements first and then buttonCount buttons.
    /// </summary>
    private const int buttonCount = 5;
    private const int axisCount = 3;

    /// <summary>
    /// Passed to WindowsMouseSettings as its enabled flag and as the interval added to
    /// ReInput.realTime between scheduled refreshes.
    /// </summary>
    private const bool useOptimalBufferingPreference_default = true;
    private const float optimalBufferingPreferenceFramerateFactor_default = 2f;

    /// <summary>
    /// Holds one UpdateLoopMouseState per loop enabled in the setting, indexed in the order
    /// EnumConverter lists the loops.
    /// </summary>
    private UpdateLoopDataSet<UpdateLoopMouseState> _dataSet;
    private HardwareControllerMap_Game _controllerMap;

    private WindowsMouseSettings mouseSettings;
    /// <summary>
    /// Holds 0 or 1 from ManageBufferingPreferenceSources; callers only use the change from its
    /// previous value.
    /// </summary>
    private int optimalBufferingPreferenceDefault;
    /// <summary>
    /// Cached ReInput.IsInputAllowed result, re-read on construction, loop change, focus change and
    /// time-scale change; while false, DispatchReport drops every report.
    /// </summary>
    private bool isInputAllowed;

    /// <summary>
    /// Taken by report dispatch, per-frame clearing, resets and reads, so a reader does not see a
    /// half-applied report.
    /// </summary>
    private readonly object pollingLock = new object();

    public MouseInputSource(UpdateLoopSetting updateLoopSetting) {
        // Runs before the data set exists because it only sets optimalBufferingPreferenceDefault;
        // the returned difference is ignored here.
        ManageBufferingPreferenceSources();

        mouseSettings = new WindowsMouseSettings(useOptimalBufferingPreference_default, optimalBufferingPreferenceFramerateFactor_default);
        _dataSet = new UpdateLoopDataSet<UpdateLoopMouseState>(updateLoopSetting);

        // The pooled list goes back to the pool when the using block ends; slot i of the data set
        // is filled for the i-th listed loop.
        using (var pooled1 = TempListPool.GetTList<UpdateLoopType>(3)) {
            var loops = pooled1.list;
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, loops);
            // Every state shares the same mouseSettings instance, so one refresh changes the
            // button mapping in all loops.
            for (int i = 0; i < loops.Count; i++) _dataSet[i] = new UpdateLoopMouseState(mouseSettings, loops[i]);
        }

        isInputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        
        #region EventSubscriptions

        // Each handler added here is removed in Unsubscribe, so the two places must stay in step.
        ReInput.ApplicationFocusChangedEvent += OnFocusGained;

        // Only the Dispose path turns monitoring off again; the finalizer path skips it.
        ThreadSafeUnityInput.mouse.Monitor(true);

        ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        ReInput.TimeScalePauseChangedEvent += OnTimeScaleChanged;
        ReInput.UpdateEndedEvent += OnUpdateEnded;
        #endregion
    }

    /// <summary>
    /// TryRefresh is rate-limited, so the settings may keep their previous values after a loop
    /// change.
    /// </summary>
    public void ChangeUpdateLoop(UpdateLoopType updateLoop) {
        _dataSet.SetUpdateLoop(updateLoop);
        mouseSettings.TryRefresh();
        isInputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
    }
    
    /// <summary>
    /// Every loop's state gets the same report and accumulates it independently until its own frame
    /// clear.
    /// </summary>
    public void DispatchReport(MouseEventQueue report) {
        if (!isInputAllowed) return;
        lock (pollingLock) {
            int count = _dataSet.Count;
            for (int i = 0; i < count; i++) _dataSet[i].ApplyReport(report);
        }
    }

    public void OnPauseStateChanged(bool paused) {
        DeviceListChanged();
    }

    /// <summary>
    /// Resets only when the default dropped: 1 to 0 returns -1 and clears all states, 0 to 1
    /// returns 1 and does nothing, and no change returns 0.
    /// </summary>
    public void ResyncOnPause(bool paused) {
        if (ManageBufferingPreferenceSources() < 0) DeviceListChanged();
    }

    /// <summary>
    /// Returns the new value minus the old. It prefers the value from the RawInputSource query;
    /// otherwise a nonzero system metric maps to 1 and zero to 0.
    /// </summary>
    private int ManageBufferingPreferenceSources() {
        var old = optimalBufferingPreferenceDefault;
        int value;
        if (RawInputSource.itRxNPmIVStvmWqVAvySEaaqEsl(JoystickDeviceKind.UBQwZRoHJVqMqLtXqWonFRXEzxh, out value)) {
            optimalBufferingPreferenceDefault = value;
        } else {
            optimalBufferingPreferenceDefault = NativeKeyboardApi.GetSystemMetrics(KeyboardIdentifiers.aBbHfYuYFjuGVpjUboFFVLTtLLf) == 0 ? 0 : 1;
        }
        return optimalBufferingPreferenceDefault - old;
    }

    #region EventUtilities
    /// <summary>
    /// Permission is re-read on every focus change; losing focus while input is disallowed resets
    /// all states so buttons held at that moment do not stay down.
    /// </summary>
    private void OnFocusGained(bool inFocus) {
        isInputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        if (inFocus) return;
        if (!isInputAllowed) DeviceListChanged();
    }

    private void OnEditorPauseChanged(bool value) {
    }

    /// <summary>
    /// Ignored unless the FixedUpdate loop is configured; otherwise it clears the fixed-update
    /// state's deltas so motion accumulated before the pause change is not applied after it.
    /// </summary>
    private void OnTimeScaleChanged(bool pauseOrResume) {
        if ((ReInput.configVars.updateLoop & UpdateLoopSetting.FixedUpdate) == 0) return;
        isInputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        lock (pollingLock) {
            _dataSet[_dataSet.fixedUpdateSetIndex].ClearDeltas();
        }
    }

    /// <summary>
    /// ClearIfNewFrame makes this a no-op when UpdateInputData already cleared this loop during the
    /// same absolute frame.
    /// </summary>
    private void OnUpdateEnded(UpdateLoopType updateLoop) {
        lock (pollingLock) {
            _dataSet.Get(updateLoop).RefreshFrame();
        }
    }

    /// <summary>
    /// Unlike ClearDeltas, ResetState also releases held buttons, so this acts as a full reset for
    /// every loop.
    /// </summary>
    private void DeviceListChanged()
    {
        lock (pollingLock) {
            int count = _dataSet.Count;
            for (int i = 0; i < count; i++) _dataSet[i].ResetState();
        }
    }

    private void Unsubscribe() {
        ReInput.ApplicationFocusChangedEvent -= OnFocusGained;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScaleChanged;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;
    }
    #endregion EventUtilities

    #region IUnifiedMouseSource implementation

    public InputSource SourceType {
        get { return InputSource.RawInput; }
    }
    public HardwareControllerMap_Game HardwareMap {
        get {
            // Built on first access and cached for the life of the source.
            if (_controllerMap == null) _controllerMap = GetUnderlyingHardwareMap();
            return _controllerMap;
        }
    }

    public int ButtonCount {
        get { return MouseInputSource.buttonCount; }
    }
    public int AxisCount {
        get { return MouseInputSource.axisCount; }
    }
    public Vector2 CursorPosition {
        get { return ThreadSafeUnityInput.mouse.mousePosition; }
    }
    #endregion IUnifiedMouseSource implementation

    /// <summary>
    /// Writing also clears the state on the first read of a frame. A second read in the same frame
    /// sees only reports that arrived after the first, because previousUpdate already equals
    /// ReInput.absFrame.
    /// </summary>
    public void UpdateInputData(ControllerDataUpdater dataUpdater) {
        lock (pollingLock) {
            _dataSet.Current.WriteAxisData(dataUpdater);
        }
    }

    public void Clear() {
        DeviceListChanged();
    }

    #region Setup

    private HardwareControllerMap_Game GetUnderlyingHardwareMap() {
        // The element count comes from the Consts name list; the first three entries become axes
        // and the rest buttons, and missing positive or negative names become empty strings.
        var elementIdentifiers = new ControllerElementIdentifier[Consts.rawInputUnifiedMouseElementNames.Count];
        for (int i = 0; i < elementIdentifiers.Length; i++) {
            bool isAxis = i < 3;
            elementIdentifiers[i] = new ControllerElementIdentifier(
                Consts.rawInputUnifiedMouseElementIdentifierIds[i],
                Consts.rawInputUnifiedMouseElementNames[i],
                i < Consts.rawInputUnifiedMouseAxisPositiveNames.Count ? Consts.rawInputUnifiedMouseAxisPositiveNames[i] : string.Empty,
                i < Consts.rawInputUnifiedMouseAxisNegativeNames.Count ? Consts.rawInputUnifiedMouseAxisNegativeNames[i] : string.Empty,
                isAxis ? ControllerElementType.Axis : ControllerElementType.Button,
                true
            );
        }

        // Buttons take elements axisCount through axisCount+buttonCount-1, that is 3 to 7, so the
        // element list needs at least eight entries.
        var buttonIdentifiers = new int[buttonCount];
        for (int i = 0; i < buttonCount; i++) {
            buttonIdentifiers[i] = elementIdentifiers[i + axisCount].id;
        }

        var axisIdentifiers = new int[axisCount];
        for (int i = 0; i < axisCount; i++) {
            axisIdentifiers[i] = elementIdentifiers[i].id;
        }

        var cal = new AxisCalibrationData[axisCount];
        var axisRanges = new AxisRange[axisCount];
        for (int i = 0; i < axisCount; i++) {
            cal[i] = AxisCalibrationData.Raw;
            axisRanges[i] = AxisRange.Full;
        }
        var axisInfo = new HardwareAxisInfo[axisCount];
        for (int i = 0; i < axisCount; i++) {
            // Index 2 is the slot WriteAxisData fills with HorizontalWheel, which is why it gets a
            // different value from the two motion axes.
            axisInfo[i] = new HardwareAxisInfo(AxisCoordinateMode.Relative, false, i == 2 ? 2f : 100f, SpecialAxisType.None);
        }
        var buttonInfo = new HardwareButtonInfo[buttonCount];
        for (int i = 0; i < buttonCount; i++) {
            buttonInfo[i] = new HardwareButtonInfo();
        }

        HardwareJoystickMap.CompoundElement[] compoundElementData = null;

        return new HardwareControllerMap_Game(
            "Mouse",
            default(HardwareControllerMapIdentifier),
            elementIdentifiers,
            buttonIdentifiers,
            axisIdentifiers,
            cal,
            axisRanges,
            axisInfo,
            buttonInfo,
            compoundElementData
        );
    }

    public void Dispose() {
        ReleaseResources(true);
        System.GC.SuppressFinalize(this);
    }

    ~MouseInputSource() {
        ReleaseResources(false);
    }

    /// <summary>
    /// The disposed flag makes repeat calls no-ops; the finalizer path (disposing false) only
    /// unsubscribes events.
    /// </summary>
    protected virtual void ReleaseResources(bool disposing) {
        if (disposed) return;
        Unsubscribe();
        if (disposing) {
            ThreadSafeUnityInput.mouse.Monitor(false);
        }
        disposed = true;
    }
    private bool disposed = false;

    #endregion

    #region UpdateLoopMouseState

    /// <summary>
    /// State for a single update loop; button and motion fields change only through ApplyReport,
    /// ClearDeltas and ResetState.
    /// </summary>
    private class UpdateLoopMouseState
    {
        /// <summary>
        /// ButtonData is divided by this to get wheel steps; smaller nonzero magnitudes still count
        /// as one step.
        /// </summary>
        private const int wheelDeltaUnit = 120;
        private const int wheelFlag = 2048;

        public readonly UpdateLoopType UpdateLoop;
        public uint Timestamp;
        public uint FrameCounter;
        public ScrollDirection ScrollDirection;
        public float DeltaX;
        public float DeltaY;
        public float HorizontalWheel;
        public float VerticalWheel;

        /// <summary>
        /// buttonDown is the held level, while buttons_asyncDown latches any press since the last
        /// ClearDeltas, so a press and release inside one frame still reads as pressed once.
        /// </summary>
        bool[] buttonDown = new bool[buttonCount];
        bool[] buttons_asyncDown = new bool[buttonCount];

        readonly WindowsMouseSettings settings;

        public UpdateLoopMouseState(WindowsMouseSettings windowsPrefs, UpdateLoopType updateLoop) {
            this.settings = windowsPrefs;
            this.UpdateLoop = updateLoop;
        }

        public void ApplyReport(MouseEventQueue report) {
            MouseButtonFlags flags = report.ButtonFlags;
            int buttons = (int)flags;
            // Reports with no button flags skip button handling but still update motion and wheel.
            if (buttons != 0) {
                // When either of these flags is set, the two native handle queries match and the
                // cursor is on the window frame rather than in its client area, bits 1 and 4 are
                // cleared so those presses are ignored.
                if ((flags & MouseButtonFlags.bsbeJoqyLjfVqyLuqrlvvODxtle) != 0 ||
                    (flags & MouseButtonFlags.NPpnKzMibGEqqdNXXTIAJzSMixsk) != 0) {
                    IntPtr handle = NativeKeyboardApi.VmLfyEbBfGldVhPiIVVsjmOvzXOI();
                    if (NativeKeyboardApi.EBKimUtpbmHteQodhDXxxWqPDtyF() == handle && IsCursorOnWindowFrame(handle)) {
                        buttons &= ~1;
                        buttons &= ~4;
                    }
                }

                // With settings enabled and active, bits 1 and 2 drive button 1 and bits 4 and 8
                // drive button 0; otherwise they map straight across.
                if (settings.Enabled && settings.IsActive) {
                    HandleButtonState(1, buttons, 1, 2);
                    HandleButtonState(0, buttons, 4, 8);
                } else {
                    HandleButtonState(0, buttons, 1, 2);
                    HandleButtonState(1, buttons, 4, 8);
                }
                HandleButtonState(2, buttons, 16, 32);
                HandleButtonState(3, buttons, 64, 128);
                HandleButtonState(4, buttons, 256, 512);
            }

            Timestamp = report.UbCfAsspftegocPWcvAYmaLpvseK;
            FrameCounter = report.jwmGOjskSlsxaRWHLIZXPzuFvC;
            ScrollDirection = report.BUaqlYuhNCIIjARAjBILlTWyzPJ;
            // A nonzero scroll direction replaces the deltas with raw X and Y; zero accumulates
            // half of each, with Y negated. For example, two reports with X=4 and Y=2 give DeltaX
            // 4 and DeltaY -2.
            if ((int)ScrollDirection != 0) {
                DeltaX = report.X;
                DeltaY = report.Y;
            } else {
                DeltaX += report.X * 0.5f;
                DeltaY += report.Y * 0.5f * -1f;
            }

            // For example, ButtonData 240 gives 2 steps, 60 gives 1 and -30 gives -1.
            if (report.ButtonData == 0) return;
            int wheel = MathTools.Abs(report.ButtonData) < wheelDeltaUnit
                ? MathTools.Sign(report.ButtonData)
                : report.ButtonData / wheelDeltaUnit;
            // The flag bits decide whether the steps go to the horizontal or the vertical wheel;
            // with neither set the steps are dropped.
            if ((buttons & (int)MouseButtonFlags.RKduhgCoHpmiXiUUhOPeVQLCBvv) != 0) {
                HorizontalWheel += wheel;
            } else if ((buttons & wheelFlag) != 0) {
                VerticalWheel += wheel;
            }
        }
        /// <summary>
        /// Buttons read as down if held now or pressed at any point since the last clear.
        /// </summary>
        public void WriteAxisData(ControllerDataUpdater dataUpdater) {
            var axes_values = dataUpdater.axisValues;
            axes_values[0] = DeltaX;
            axes_values[1] = DeltaY;
            axes_values[2] = HorizontalWheel;
            var values = dataUpdater.buttonValues;
            for (int i = 0; i < buttonCount; i++) {
                values[i] = buttonDown[i] || buttons_asyncDown[i];
            }
            ClearIfNewFrame();
        }
        public void RefreshFrame() {
            ClearIfNewFrame();
        }

        /// <summary>
        /// previousUpdate starts at 0, so the first call clears unless absFrame is 0.
        /// </summary>
        private void ClearIfNewFrame() {
            if (previousUpdate == ReInput.absFrame) return;

            ClearDeltas();
            previousUpdate = ReInput.absFrame;
        }

        public void ResetState() {
            DeltaX = 0f;
            DeltaY = 0f;
            FrameCounter = 0u;
            ScrollDirection = ScrollDirection.nvzGbTDJkheIdhsBhIQAAwHLmVD;
            HorizontalWheel = 0f;
            VerticalWheel = 0f;
            Array.Clear(buttonDown, 0, buttonCount);
            Array.Clear(buttons_asyncDown, 0, buttonCount);
        }

        /// <summary>
        /// Keeps buttonDown so held buttons survive the per-frame clear; only the press latch,
        /// motion and wheel reset.
        /// </summary>
        public void ClearDeltas() {
            DeltaX = 0f;
            DeltaY = 0f;
            HorizontalWheel = 0f;
            VerticalWheel = 0f;
            Array.Clear(buttons_asyncDown, 0, buttonCount);
        }

        uint previousUpdate;

        private bool NeedsDisambiguate(int state, int test, int flag) {
            return (state & test) == test && (state & flag) != flag;
        }
        /// <summary>
        /// Both bits set gives None because the press and release cancel; only the press bit gives
        /// Down, only the release bit gives Up.
        /// </summary>
        private ButtonEdge Get(int state, int test, int flag) {
            if ((state & test) == test) { return (state & flag) == flag ? ButtonEdge.None : ButtonEdge.Down; }
            return (state & flag) == flag ? ButtonEdge.Up : ButtonEdge.None;
        }
        /// <summary>
        /// A Down edge always sets the latch, even when the button was already marked held.
        /// </summary>
        private void HandleButtonState(int index, int state, int matchFlag, int releaseFlag) {
            var interpret = Get(state, matchFlag, releaseFlag);
            if (buttonDown[index] == true) {
                if (interpret == ButtonEdge.Up) { buttonDown[index] = false; }
            } else {
                if (interpret == ButtonEdge.Down) {
                    buttonDown[index] = true;
                }
            }
            if (interpret == ButtonEdge.Down) {
                buttons_asyncDown[index] = true;
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        /// <summary>
        /// Returns true only when the cursor is outside the client area but inside the window
        /// rectangle, and any failed native call returns false. The input desktop is opened only as
        /// a check and closed at once.
        /// </summary>
        private static bool IsCursorOnWindowFrame(IntPtr handle) {
            IntPtr inputWindow = NativeKeyboardApi.OpenInputDesktop(0u, false, 0u);
            if (inputWindow == IntPtr.Zero) return false;
            CloseDesktop(inputWindow);

            NativePoint origin;
            if (!NativeKeyboardApi.ClientToScreen(handle, out origin)) return false;
            NativePoint cursor;
            if (!NativeKeyboardApi.GetCursorPos(out cursor)) return false;
            NativeRect clientRect;
            if (!NativeKeyboardApi.GetClientRect(handle, out clientRect)) return false;

            int dx = cursor.X - origin.X;
            int dy = cursor.Y - origin.Y;

            // dx and dy are relative to the client origin. For example, origin (100,100) and
            // cursor (150,120) with client right 800 and bottom 600 give dx 50 and dy 20, which is
            // inside the client area, so the result is false.
            if (dx >= 0 && dy >= 0 && dx <= clientRect.Right && dy <= clientRect.Bottom) return false;

            NativeRect windowRect;
            if (!NativeKeyboardApi.GetWindowRect(handle, out windowRect)) return false;

            return cursor.X >= windowRect.Left &&
                   cursor.X <= windowRect.Right &&
                   cursor.Y >= windowRect.Top &&
                   cursor.Y <= windowRect.Bottom;
        }

        private enum ButtonEdge
        {
            None = 0,
            Down = 1,
            Up = 2,
        }
    }
    #endregion

    #region WindowsMouseSettings

    /// <summary>
    /// Caches whether a system metric is active and re-reads it on demand or at most once per
    /// refresh interval.
    /// </summary>
    private class WindowsMouseSettings
    {
        bool enabled;
        bool isActive;
        bool needsRefresh;
        readonly float refreshInterval; 
        float nextRefreshTime;

        public bool Enabled {
            get { return enabled; }
            // Any change triggers an immediate refresh and pushes the next scheduled one back.
            set {
                if (value == enabled) return;
                enabled = value;
                Refresh(true);
            }
        }
        public bool IsActive {
            get { return this.isActive; }
        }
        public bool NeedsRefresh {
            get { return this.needsRefresh; }
            set {
                if (this.needsRefresh == value) return;
                this.needsRefresh = value;
                Refresh(true);
            }
        }

        public int ClipMode {
            get { return clipMode; }
        }

        /// <summary>
        /// Buffer for the SystemParametersInfo call, filled only while needsRefresh is set.
        /// </summary>
        private int clipMode = 10;

        public WindowsMouseSettings(bool enabled, float refreshInterval) {
            this.enabled = enabled;
            this.refreshInterval = refreshInterval;
            // Runs without scheduling, so nextRefreshTime stays 0 and the first TryRefresh
            // refreshes as soon as realTime is not below 0.
            this.Refresh(false);
        }

        public void TryRefresh() {
            if (this.enabled == false) return;

            // Rate limit: calls before nextRefreshTime return without touching the cached values.
            if (ReInput.realTime < nextRefreshTime) return;

            this.Refresh(true);
        }

        private void Refresh(bool scheduleNext) {
            if (this.needsRefresh) {
                NativeKeyboardApi.SystemParametersInfo(112u, 0u, ref clipMode, 0u);
            }
            // isActive is true only for a strictly positive metric.
            this.isActive = NativeKeyboardApi.GetSystemMetrics(KeyboardIdentifiers.SUdTQdADdvNQIeBRprbKCshDvgJ) > 0;
            if (scheduleNext) {
                this.nextRefreshTime = ReInput.realTime + this.refreshInterval;
            }
        }

    }

    #endregion
}
