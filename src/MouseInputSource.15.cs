/*
 * Collects mouse input into one state per configured update loop and hands the current loop's
 * state to the controller updater. Raw events arrive through FeedInput and are applied under a
 * lock to every loop's state. UpdateInputData reads that state back, and the UpdateEnded event
 * then resets the finished loop's per-frame values. Focus, pause and mouse-count changes refresh
 * whether mouse input is allowed and can wipe stored state. A shared throttle re-reads the
 * button-swap system setting when ApplyUpdateLoop runs and its two-second interval has passed, and
 * left or right presses that land on the active window's frame are dropped.
 */
using System;
using Rewired;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Data.Mapping;

/// <summary>
/// Exposes five buttons and three axes; in element order, axes come first at indices 0 to 2, then
/// the buttons.
/// </summary>
internal class MouseInputSource : IUnifiedMouseSource, System.IDisposable {

    /// <summary>
    /// Serializes FeedInput against the update-end, clear, pause and read paths, which all touch
    /// the same per-loop states.
    /// </summary>
    private readonly object _threadSafeLock = new object();

    /// <summary>
    /// Holds one UpdateLoopMouseState per update loop in use; indices follow the order that
    /// EnumConverter.ToUpdateLoopTypes produced at construction.
    /// </summary>
    private UpdateLoopDataSet<UpdateLoopMouseState> _dataSet;
    /// <summary>
    /// Built on the first read of ControllerMap and reused afterwards.
    /// </summary>
    private HardwareControllerMap_Game _cachedMap;

    /// <summary>
    /// Refreshed on update-loop, focus and fixed-loop pause changes; when false, FeedInput drops
    /// events before taking the lock.
    /// </summary>
    private bool _isInputAllowed;
    /// <summary>
    /// Last known mouse count; RefreshMousePresence compares the new count against it to report
    /// additions or removals.
    /// </summary>
    private int _mousePresentCount;
    /// <summary>
    /// Set by ReleaseResources so that unsubscribing runs only once.
    /// </summary>
    private bool disposed;

    // Shortcuts

    private readonly MouseRefreshThrottle _pref;

    ///////////////////////////////////////////////////////////////////////////

    public MouseInputSource(Rewired.Config.UpdateLoopSetting updateLoopSetting) {

        // Runs before any state exists, so the change it returns is ignored here; the call only
        // seeds _mousePresentCount.
        RefreshMousePresence();

        // Swap polling is enabled with a two-second interval, and this one instance is shared by
        // every per-loop state created below.
        _pref = new MouseRefreshThrottle(true, 2.0f);

        // This data set holds input for each update loop in use
        _dataSet = new UpdateLoopDataSet<UpdateLoopMouseState>(updateLoopSetting);
        // The pooled list goes back to the pool when the using block ends; it only carries the
        // loop types long enough to build the states.
        using(var pooledTempList = TempListPool.GetTList<UpdateLoopType>(3)) {
            var loops = pooledTempList.list;
            Rewired.EnumConverter.ToUpdateLoopTypes(updateLoopSetting, loops);
            for (int i = 0; i < loops.Count; i++) {
                // Slot i gets loop i, so data-set indexing stays aligned with loop order.
                _dataSet[i] = new UpdateLoopMouseState(_pref, loops[i]);
            }
        }

        _isInputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);

        // Subscribe to focus events (to discard old data)
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;

        // Monitor mouse data using ThreadSafeUnityInput
        ThreadSafeUnityInput.mouse.Monitor(true);

        // Each subscription made here is removed again in ReleaseResources.
        ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChangedEvent;
        ReInput.UpdateEndedEvent += OnUpdateEnded;
    }

    /// <summary>
    /// Makes the given loop current for UpdateInputData, lets the throttle re-read the swap setting
    /// if its interval has passed, and rechecks input permission.
    /// </summary>
    public void ApplyUpdateLoop(UpdateLoopType loop) {
        _dataSet.SetUpdateLoop(loop);
        _pref.Update();
        _isInputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
    }

    /// <summary>
    /// Every loop's state receives the same event, so each loop accumulates all motion since its
    /// own last reset.
    /// </summary>
    public void FeedInput(RawMouseInputEvent input) {

        if(!_isInputAllowed) {
            return;
        }

        lock(_threadSafeLock) {
            int len = _dataSet.Count;
            for(int i = 0; i < len; i++) _dataSet[i].ApplyInput(input);
        }
    }

    /// <summary>
    /// A pause change in either direction discards all stored state.
    /// </summary>
    public void HandlePauseChanged(bool paused) {
        ClearAllData();
    }

    public void HandleStateToggle(bool state) {
        // A negative change means fewer mice than before; for example, going from 2 to 1 gives -1.
        // Additions keep the stored state.
        int change = RefreshMousePresence();
        if(change < 0) {
            ClearAllData();
        }
    }

    /// <summary>
    /// Returns the new count minus the old count. The cursor query is tried first; if it yields
    /// nothing, the system metric is used instead, and any nonzero value counts as one mouse.
    /// </summary>
    private int RefreshMousePresence() {
        int previous = _mousePresentCount;
        int count;
        if(MouseCursorQuery.TryGetValue(MouseDeviceId.MouseCount, out count)) {
            _mousePresentCount = count;
        } else {
            _mousePresentCount = NativeMethods.GetSystemMetrics(SettingKey.MousePresent) == 0 ? 0 : 1;
        }
        return _mousePresentCount - previous;
    }

    /// <summary>
    /// Gaining focus only updates the permission flag; losing focus clears state only when input is
    /// no longer allowed.
    /// </summary>
    private void OnApplicationFocusChanged(bool hasFocus) {
        _isInputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        if(hasFocus) return;
        if(!_isInputAllowed) ClearAllData();
    }

    private void OnEditorPauseChanged(bool paused) { }

    private void OnTimeScalePauseChangedEvent(bool paused) {

        // Only process if the fixed update loop is in use
        if((ReInput.configVars.updateLoop & Rewired.Config.UpdateLoopSetting.FixedUpdate) == 0) return;

        // Only the fixed-update state is reset, and only its per-frame values, so held buttons
        // survive.
        _isInputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        lock(_threadSafeLock) {
            _dataSet[_dataSet.fixedUpdateSetIndex].ResetFrameState();
        }
    }

    /// <summary>
    /// Resets the finished loop's per-frame values unless WriteToUpdater already did so in this
    /// frame.
    /// </summary>
    private void OnUpdateEnded(UpdateLoopType loop) {
        lock(_threadSafeLock) {
            _dataSet.Get(loop).Flush();
        }
    }

    /// <summary>
    /// A full wipe that also releases held buttons, unlike the per-frame reset.
    /// </summary>
    private void ClearAllData() {
        lock(_threadSafeLock) {
            int len = _dataSet.Count;
            for(int i = 0; i < len; i++) _dataSet[i].ClearState();
        }
    }

    ///////////////////////////////////////////////////////////////////////////

    public InputSource InputSource {
        get { return InputSource.NativeMouse; }
    }

    public HardwareControllerMap_Game ControllerMap {
        get {
            if(_cachedMap == null) _cachedMap = CreateControllerMap();
            return _cachedMap;
        }
    }

    /// <summary>
    /// Must match the five button slots built in CreateControllerMap and tracked by each state.
    /// </summary>
    public int ButtonCount {
        get { return 5; }
    }

    public int AxisCount {
        get { return 3; }
    }

    /// <summary>
    /// Read straight from the monitored Unity input rather than from the per-loop states.
    /// </summary>
    public UnityEngine.Vector2 MousePosition {
        get { return ThreadSafeUnityInput.mouse.mousePosition; }
    }

    /// <summary>
    /// Reading also resets the current loop's per-frame values, so a second call in the same frame
    /// sees zeroed axes.
    /// </summary>
    public void UpdateInputData(ControllerDataUpdater dataUpdater) {
        lock(_threadSafeLock) {
            _dataSet.Current.WriteToUpdater(dataUpdater);
        }
    }

    public void Clear() {
        ClearAllData();
    }

    /// <summary>
    /// Element order is fixed: indices 0 to 2 are axes and the rest are buttons, so the element
    /// tables need at least eight entries for the button loop below.
    /// </summary>
    private HardwareControllerMap_Game CreateControllerMap() {

        string mapName = "Mouse";

        var elementIdentifiers = new ControllerElementIdentifier[Rewired.Consts.rawInputUnifiedMouseElementNames.Count];
        for(int i = 0; i < elementIdentifiers.Length; i++) {
            ControllerElementType eType = i < 3 ? ControllerElementType.Axis : ControllerElementType.Button;
            // Direction names are optional; indices past the end of those tables get empty
            // strings.
            elementIdentifiers[i] = new ControllerElementIdentifier(
                Rewired.Consts.rawInputUnifiedMouseElementIdentifierIds[i],
                Rewired.Consts.rawInputUnifiedMouseElementNames[i],
                (i < Rewired.Consts.rawInputUnifiedMouseAxisPositiveNames.Count ? Rewired.Consts.rawInputUnifiedMouseAxisPositiveNames[i] : String.Empty),
                (i < Rewired.Consts.rawInputUnifiedMouseAxisNegativeNames.Count ? Rewired.Consts.rawInputUnifiedMouseAxisNegativeNames[i] : String.Empty),
                eType,
                true);
        }

        var buttonElementIds = new int[5];
        for(int i = 0; i < buttonElementIds.Length; i++) {
            // Buttons take elements 3 through 7.
            buttonElementIds[i] = elementIdentifiers[i + 3].id;
        }

        var axisElementIds = new int[3];
        for(int i = 0; i < axisElementIds.Length; i++) {
            axisElementIds[i] = elementIdentifiers[i].id;
        }

        var axisCalibrationInfo = new AxisCalibrationData[3];
        for(int i = 0; i < axisCalibrationInfo.Length; i++) {
            axisCalibrationInfo[i] = AxisCalibrationData.Raw;
        }

        var axisRanges = new AxisRange[3];
        for(int i = 0; i < axisRanges.Length; i++) {
            axisRanges[i] = AxisRange.Full;
        }

        var axes = new HardwareAxisInfo[3];
        for(int i = 0; i < axes.Length; i++) {
            // Axes 0 and 1 use scale 100, axis 2 uses scale 2, and all three are relative.
            float scale = i < 2 ? 100.0f : 2.0f;
            axes[i] = new HardwareAxisInfo(AxisCoordinateMode.Relative, false, scale, SpecialAxisType.None);
        }

        var buttons = new HardwareButtonInfo[5];
        for(int i = 0; i < buttons.Length; i++) {
            buttons[i] = new HardwareButtonInfo();
        }

        return new HardwareControllerMap_Game(
            mapName,
            new HardwareControllerMapIdentifier(),
            elementIdentifiers,
            buttonElementIds,
            axisElementIds,
            axisCalibrationInfo,
            axisRanges,
            axes,
            buttons,
            null);
    }

    public void Dispose() {
        ReleaseResources(true);
        System.GC.SuppressFinalize(this);
    }

    ~MouseInputSource() {
        ReleaseResources(false);
    }

    /// <summary>
    /// Event unsubscription happens on both paths; stopping the Unity mouse monitor happens only on
    /// an explicit Dispose.
    /// </summary>
    protected virtual void ReleaseResources(bool disposing) {
        if(disposed) return;

        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChangedEvent;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;
        if(disposing) ThreadSafeUnityInput.mouse.Monitor(false);

        disposed = true;
    }

    ///////////////////////////////////////////////////////////////////////////

    private class UpdateLoopMouseState {

        /// <summary>
        /// The loop this state was created for.
        /// </summary>
        public readonly UpdateLoopType UpdateLoop;

        /// <summary>
        /// Overwritten by each ApplyInput; ClearState resets RawDeltaY and WheelPhase but leaves
        /// RawDeltaX.
        /// </summary>
        public uint RawDeltaX;
        public uint RawDeltaY;
        /// <summary>
        /// When zero, ApplyInput accumulates axis values; any other value makes each event replace
        /// them.
        /// </summary>
        public MouseButtonFlags WheelPhase;
        public float AxisX;
        public float AxisY;
        public float WheelValue;
        public float HorizontalWheelValue;

        /// <summary>
        /// _buttonQueued tracks whether a button is held, while _buttonDownQueued latches a press
        /// until the next per-frame reset, so a press released within the same frame is still
        /// reported.
        /// </summary>
        private bool[] _buttonQueued;
        private bool[] _buttonDownQueued;

        /// <summary>
        /// Frame number of the last per-frame reset, compared against ReInput.absFrame.
        /// </summary>
        private uint _lastUpdateFrame;

        // Shortcuts

        private readonly MouseRefreshThrottle _pref;

        ///////////////////////////////////////////////////////////////////////////

        public UpdateLoopMouseState(MouseRefreshThrottle windowsPrefs, UpdateLoopType updateLoop) {
            _pref = windowsPrefs;
            this.UpdateLoop = updateLoop;
            _buttonQueued = new bool[5];
            _buttonDownQueued = new bool[5];
        }

        const int WHEEL_DELTA = 120; // One wheel notch
        public void ApplyInput(RawMouseInputEvent input) {

            MouseDevice flags = input.Source;
            if(flags != 0) {

                // Ignore presses made on the window frame or title bar
                if((flags & MouseDevice.LeftButtonDown) != 0 || (flags & MouseDevice.RightButtonDown) != 0) {
                    // Filtering applies only when the cached active window is also the foreground
                    // window.
                    IntPtr activeWindow = NativeMethods.GetCachedActiveWindow();
                    if(NativeMethods.GetForegroundWindow() == activeWindow && IsCursorOverWindowFrame(activeWindow)) {
                        flags &= ~MouseDevice.LeftButtonDown;
                        flags &= ~MouseDevice.RightButtonDown;
                    }
                }

                // Each button uses a down bit and the next higher bit for up: 1/2, 4/8, 16/32,
                // 64/128 and 256/512.
                int buttonFlags = (int)flags;
                // RefreshPending mirrors the swap setting read by the throttle; when it is set,
                // the first flag pair feeds slot 1 and the second feeds slot 0.
                if(_pref.Enabled && _pref.RefreshPending) {
                    // Primary and secondary buttons are swapped
                    QueueControllerButton(1, buttonFlags, 1, 2);
                    QueueControllerButton(0, buttonFlags, 4, 8);
                } else {
                    QueueControllerButton(0, buttonFlags, 1, 2);
                    QueueControllerButton(1, buttonFlags, 4, 8);
                }
                QueueControllerButton(2, buttonFlags, 16, 32);
                QueueControllerButton(3, buttonFlags, 64, 128);
                QueueControllerButton(4, buttonFlags, 256, 512);
            }

            RawDeltaX = input.Flags;
            RawDeltaY = input.ExtraInformation;
            WheelPhase = input.Buttons;

            // Example with WheelPhase 0: two events with Y of 10 and 6 give AxisX 8, and a
            // WheelDelta of 4 gives AxisY -2. Otherwise AxisX and AxisY take the latest raw
            // values, unscaled and not negated.
            if(WheelPhase == 0) {
                AxisX += input.Y * 0.5f;
                AxisY += input.WheelDelta * 0.5f * -1f;
            } else {
                AxisX = input.Y;
                AxisY = input.WheelDelta;
            }

            // Example: an X of 240 gives 2 steps, 60 gives 1 and -300 gives -2. Values below one
            // notch become their sign, and larger values truncate toward zero.
            if(input.X != 0) {

                // Normalize the wheel delta so one notch is one step
                int wheelSteps = MathTools.Abs(input.X) < WHEEL_DELTA ? MathTools.Sign(input.X) : input.X / WHEEL_DELTA;

                // Uses the flags after frame masking; an event with neither wheel bit adds
                // nothing.
                if((flags & MouseDevice.Wheel) != 0) {
                    WheelValue += wheelSteps;
                } else if((flags & MouseDevice.HorizontalWheel) != 0) {
                    HorizontalWheelValue += wheelSteps;
                }
            }
        }

        /// <summary>
        /// Axis slots follow the map order: AxisX, AxisY, then WheelValue.
        /// </summary>
        public void WriteToUpdater(ControllerDataUpdater dataUpdater) {

            var vals = dataUpdater.axisValues;
            vals[0] = AxisX;
            vals[1] = AxisY;
            vals[2] = WheelValue;

            // Set current button down states
            var buttons = dataUpdater.buttonValues;
            for(int i = 0; i < 5; i++) {
                // A button reads as down if it is held or was pressed earlier this frame.
                buttons[i] = _buttonQueued[i] || _buttonDownQueued[i];
            }

            DoUpdate();
        }

        public void Flush() {
            DoUpdate();
        }

        private void DoUpdate() {

            // Only reset once per frame
            if(_lastUpdateFrame == ReInput.absFrame) return;

            // Reset first and stamp the frame afterwards, so a later WriteToUpdater or Flush in
            // the same frame skips the reset.
            ResetFrameState();
            _lastUpdateFrame = ReInput.absFrame;
        }

        /// <summary>
        /// Also releases held buttons and resets WheelPhase to Relative.
        /// </summary>
        public void ClearState() {
            AxisX = 0.0f;
            AxisY = 0.0f;
            RawDeltaY = 0u;
            WheelPhase = MouseButtonFlags.Relative;
            WheelValue = 0.0f;
            HorizontalWheelValue = 0.0f;
            Array.Clear(_buttonQueued, 0, 5);
            Array.Clear(_buttonDownQueued, 0, 5);
        }

        /// <summary>
        /// Per-frame reset that keeps held buttons and raw fields, so a button held across frames
        /// stays down.
        /// </summary>
        public void ResetFrameState() {
            AxisX = 0.0f;
            AxisY = 0.0f;
            WheelValue = 0.0f;
            HorizontalWheelValue = 0.0f;
            Array.Clear(_buttonDownQueued, 0, 5);
        }

        private enum ButtonTransition {
            None = 0,
            Pressed = 1,
            Released = 2
        }

        /// <summary>
        /// Both bits in one event cancel out to None; for example, a state of 3 with flags 1 and 2.
        /// The up bit alone gives Released, and the down bit alone gives Pressed.
        /// </summary>
        private ButtonTransition GetButtonTransition(int state, int downFlag, int upFlag) {
            if((state & downFlag) == downFlag) {
                if((state & upFlag) == upFlag) return ButtonTransition.None;
                return ButtonTransition.Pressed;
            }
            if((state & upFlag) == upFlag) return ButtonTransition.Released;
            return ButtonTransition.None;
        }

        private void QueueControllerButton(int buttonIndex, int buttonFlags, int downFlag, int upFlag) {
            ButtonTransition result = GetButtonTransition(buttonFlags, downFlag, upFlag);
            // A release with no held button, or no transition at all, changes nothing; the down
            // latch is left for the frame reset to clear.
            if(_buttonQueued[buttonIndex] && result == ButtonTransition.Released) {
                _buttonQueued[buttonIndex] = false;
                return;
            }
            if(result != ButtonTransition.Pressed) {
                return;
            }
            _buttonQueued[buttonIndex] = true;
            _buttonDownQueued[buttonIndex] = true;
        }

        /// <summary>
        /// Used only to release the handle returned by OpenInputDesktop.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        /// <summary>
        /// Returns true if the cursor is inside the window but outside its client area.
        /// </summary>
        private static bool IsCursorOverWindowFrame(IntPtr window) {
            // The input desktop is opened only as a check and closed at once; if it cannot be
            // opened, the cursor is reported as not over the frame.
            IntPtr desktop = NativeMethods.OpenInputDesktop(0u, false, 0u);
            if(desktop == IntPtr.Zero) return false;
            CloseDesktop(desktop);

            MouseSample clientOrigin;
            if(!NativeMethods.ClientToScreen(window, out clientOrigin)) return false;

            MouseSample pointer;
            if(!NativeMethods.GetCursorPos(out pointer)) return false;

            MouseBounds clientRect;
            if(!NativeMethods.GetClientRect(window, out clientRect)) return false;

            // Example: a client origin of (100,200) and a cursor at (150,190) give clientY -10,
            // which is outside the client area, so the window rectangle decides.
            int clientX = pointer.X - clientOrigin.X;
            int clientY = pointer.Y - clientOrigin.Y;
            // The right and bottom edges count as inside the client area.
            bool insideClient = !(clientX < 0 || clientY < 0 || clientX > clientRect.Right) && clientY <= clientRect.Bottom;
            if(insideClient) return false;

            MouseBounds windowRect;
            if(!NativeMethods.GetWindowRect(window, out windowRect)) return false;

            // Inclusive on all four sides of the window rectangle.
            return pointer.X >= windowRect.Left && pointer.X <= windowRect.Right
                && pointer.Y >= windowRect.Top && !(pointer.Y > windowRect.Bottom);
        }
    }

    /// <summary>
    /// Caches the button-swap system setting and re-reads it only when Update is called after the
    /// interval has passed.
    /// </summary>
    private class MouseRefreshThrottle {

        private bool _enabled;
        private bool _refreshPending;

        /// <summary>
        /// Zero until the first timed refresh, so the first Update re-reads the setting once
        /// ReInput.realTime is at least zero.
        /// </summary>
        private float _nextRefreshTime;

        private readonly float _refreshInterval;

        public bool Enabled { get { return _enabled; } }
        public bool RefreshPending { get { return _refreshPending; } }

        public MouseRefreshThrottle(bool enabled, float refreshInterval) {
            _enabled = enabled;
            _refreshInterval = refreshInterval;

            // Initial read, without starting the timer.
            Refresh(false);
        }

        public void Update() {
            if(!_enabled) return;
            if(ReInput.realTime < _nextRefreshTime) return;
            Refresh(true);
        }

        private void Refresh(bool restartTimer) {
            // Any positive metric value counts as swapped.
            _refreshPending = NativeMethods.GetSystemMetrics(SettingKey.SwapButton) > 0;

            // Restart the refresh countdown
            if(restartTimer) _nextRefreshTime = ReInput.realTime + _refreshInterval;
        }
    }
}
