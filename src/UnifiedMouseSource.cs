/*
 * Collects raw mouse events and turns them into a controller with three axes and five buttons,
 * keeping one MouseState per configured update loop. Every incoming event is applied to all of
 * those states under one shared lock, so each loop sees the full event stream. Only the state for
 * the current loop, chosen by SetUpdateLoop, is written out by UpdateInputData. Each state's
 * per-frame deltas are cleared at most once per frame, either after it is read or when its loop's
 * update ends. Focus and pause callbacks re-read whether mouse input is allowed and may wipe all
 * states, and one PollingThrottle shared by all states decides how the first two buttons are
 * mapped.
 */
using System;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using UnityEngine;

internal class UnifiedMouseSource : IDisposable, IUnifiedMouseSource
{
    private const int buttonCount = 5;
    private const int axisCount = 3;
    /// <summary>
    /// Passed to the PollingThrottle as its initial enabled flag.
    /// </summary>
    private const bool windowActiveCheckOnlyWhenMoved = true;
    /// <summary>
    /// Seconds, in ReInput.realTime units, between throttle re-evaluations. For example, a check at
    /// realTime 10 schedules the next one for 12.
    /// </summary>
    private const float windowActiveCheckMovementRefreshInterval = 2f;
    private UpdateLoopType _updateLoop;
    /// <summary>
    /// Maps each update loop type, cast to int, to its own MouseState.
    /// </summary>
    private IndexedDictionary<int, MouseState> _dispatchersByLoop;
    /// <summary>
    /// The state that UpdateInputData reads; set to the first created state and replaced by
    /// SetUpdateLoop.
    /// </summary>
    private MouseState _dispatcher;
    /// <summary>
    /// Counts the states created in the constructor and bounds the loops in ProcessMouseEvent and
    /// Reset.
    /// </summary>
    private readonly int _defaultIndex;
    private HardwareControllerMap_Game _hwMap;
    /// <summary>
    /// One throttle instance is shared by every MouseState, so a refresh in SetUpdateLoop changes
    /// button mapping for all loops at once.
    /// </summary>
    private PollingThrottle _windowsPrefs;
    private bool _isInputAllowed;
    private bool _isDisposed;
    /// <summary>
    /// Serializes event application, frame clearing, resets and data reads across all states.
    /// </summary>
    private readonly object _lockObj = new object();

    #region Constructors

    /// <summary>
    /// Expands the setting into loop types and creates one state per type; the first one becomes
    /// the default active dispatcher until SetUpdateLoop changes it.
    /// </summary>
    public UnifiedMouseSource(Config.UpdateLoopSetting updateLoopSetting)
    {
        _dispatchersByLoop = new IndexedDictionary<int, MouseState>();

        _windowsPrefs = new PollingThrottle(windowActiveCheckOnlyWhenMoved, windowActiveCheckMovementRefreshInterval);

        // Create dispatchers for each update loop type
        using(var list = TempListPool.GetTList<UpdateLoopType>(3)) {
            var loops = list.list; 
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, loops);
            for(int i = 0; i < loops.Count; i++) {
                var dispatcher = new MouseState(_windowsPrefs);
                _dispatchersByLoop.Add((int)loops[i], dispatcher);
                if(_dispatcher == null) _dispatcher = dispatcher;
                _defaultIndex++;
            }
        }

        // Cached here and refreshed by SetUpdateLoop and the callbacks, so ProcessMouseEvent can
        // drop events without querying each time.
        _isInputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        
        // Callbacks
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        // Paired with Monitor(false) in Dispose6, which only runs on an explicit Dispose.
        ThreadSafeUnityInput.mouse.Monitor(true);
        ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        ReInput.UpdateEndedEvent += OnUpdateEnded;
    }

    ~UnifiedMouseSource()
    {
        Dispose6(false);
    }
    #endregion

    #region Methods

    /// <summary>
    /// Looks up the new dispatcher only when the loop type changes. The throttle refresh and the
    /// input-allowed re-read run on every call.
    /// </summary>
    public void SetUpdateLoop(UpdateLoopType loopType)
    {
        if(_updateLoop != loopType) {
            _updateLoop = loopType;
            _dispatcher = _dispatchersByLoop.GetValue((int)loopType);
        }
        _windowsPrefs.RefreshIfDue();
        _isInputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
    }

    public void ProcessMouseEvent(MouseEvent mouseEvent)
    {
        // Events arriving while input is disallowed are dropped before any state sees them, not
        // queued.
        if(!_isInputAllowed) return;
        // Every state receives the same event, so a loop that is not active still accumulates
        // deltas for when it is read.
        lock(_lockObj) {
            for(int i = 0; i < _defaultIndex; i++) {
                _dispatchersByLoop[i].ApplyRawEvent(mouseEvent);
            }
        }
    }

    public void OnFocusStateChanged(bool value)
    {
        Reset();
    }

    #endregion

    #region Actions

    /// <summary>
    /// Losing focus wipes all states only when mouse input also becomes disallowed. Gaining focus
    /// just refreshes the flag.
    /// </summary>
    private void OnApplicationFocusChanged(bool hasFocus)
    {
        _isInputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        switch(hasFocus)
        {
            case false:
                if(!_isInputAllowed) Reset();
                break;
        }
    }

    private void OnEditorPauseChanged(bool pause)
    {
        _isInputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        // Pausing during play mode clears held buttons and deltas so nothing stays stuck while
        // paused. Unpausing only refreshes the flag.
        if(!ReInput.isRunningInEditMode && pause) Reset();
    }

    /// <summary>
    /// Clears the per-frame values of the loop that just finished. The frame guard in OnEndOfFrame
    /// makes this a no-op if WriteInputData already cleared them this frame.
    /// </summary>
    private void OnUpdateEnded(UpdateLoopType loopType)
    {
        lock(_lockObj) {
            _dispatchersByLoop.GetValue((int)loopType).RefreshFrame();
        }
    }

    /// <summary>
    /// Unlike the per-frame clear, this also releases held buttons and resets Flags and Phase.
    /// </summary>
    private void Reset()
    {
        lock(_lockObj) {
            for(int i = 0; i < _defaultIndex; i++) {
                _dispatchersByLoop[i].ResetState();
            }
        }
    }

    #endregion

    #region IUnifiedMouseSource Implementation

    public InputSource InputSource { get { return (InputSource)5; } }
    public HardwareControllerMap_Game ControllerMap {
        get {
            // Built on first access and cached for the lifetime of the object.
            if(_hwMap == null) _hwMap = GetControllerMap();
            return _hwMap;
        }
    }

    public int ButtonCount { get { return buttonCount; } }
    public int AxisCount { get { return axisCount; } }
    public Vector2 MousePosition { get { return ThreadSafeUnityInput.mouse.mousePosition; } }

	/// <summary>
	/// Reads only the active loop's state and then clears that state's per-frame values.
	/// </summary>
	public void UpdateInputData(ControllerDataUpdater dataUpdater)
    {
		lock(_lockObj) {
			_dispatcher.WriteInputData(dataUpdater);
		}
    }

    public void Clear()
    {
        Reset();
    }

    #endregion

    #region Controller Map

    /// <summary>
    /// Builds the hardware map from the Consts tables. The first axisCount entries become axes and
    /// the rest become buttons, so the tables need at least eight entries for the button id loop.
    /// Positive and negative names past the end of their lists fall back to empty strings.
    /// </summary>
    private HardwareControllerMap_Game GetControllerMap()
    {
        // Element Info
        var elementIdentifiers = new ControllerElementIdentifier[Consts.rawInputUnifiedMouseElementNames.Count];
        for(int i = 0; i < elementIdentifiers.Length; i++) {
            ControllerElementType elementType;
            if(i < axisCount) elementType = ControllerElementType.Axis;
            else elementType = ControllerElementType.Button;
            
            elementIdentifiers[i] = new ControllerElementIdentifier(
                    Consts.rawInputUnifiedMouseElementIdentifierIds[i],
                    Consts.rawInputUnifiedMouseElementNames[i],
                    i < Consts.rawInputUnifiedMouseAxisPositiveNames.Count ? Consts.rawInputUnifiedMouseAxisPositiveNames[i] : string.Empty,
                    i < Consts.rawInputUnifiedMouseAxisNegativeNames.Count ? Consts.rawInputUnifiedMouseAxisNegativeNames[i] : string.Empty,
                    elementType,
                    true);
        }

        // Axis
        var axisElementIdentifierIds = new int[axisCount];
        for(int i = 0; i < axisCount; i++) {
            axisElementIdentifierIds[i] = elementIdentifiers[i].id;
        }
        var axisDefaultCalibration = new AxisCalibrationData[axisCount];
        var axisDefaultRanges = new AxisRange[axisCount];
        var axisHwInfo = new HardwareAxisInfo[axisCount];
        for(int i = 0; i < axisCount; i++) {
            axisDefaultCalibration[i] = AxisCalibrationData.Raw; // mouse doesn't have calibration to set
            axisDefaultRanges[i] = AxisRange.Full;
            // Mouse axes are marked relative, which matches the per-frame deltas written by
            // WriteInputData.
            axisHwInfo[i] = new HardwareAxisInfo(AxisCoordinateMode.Relative, false, SpecialAxisType.None);
        }

        // Buttons
        var buttonElementIdentifierIds = new int[buttonCount];
        for(int i = 0; i < buttonCount; i++) {
            // Button ids follow the axis ids, so with three axes button 0 takes element 3 and
            // button 4 takes element 7.
            buttonElementIdentifierIds[i] = elementIdentifiers[i + axisCount].id;
        }
        var buttonHwInfo = new HardwareButtonInfo[buttonCount];
        for(int i = 0; i < buttonCount; i++) {
            buttonHwInfo[i] = new HardwareButtonInfo();
        }

        // Create controller map
        var controllerMap = new HardwareControllerMap_Game(
            "Mouse", default(HardwareControllerMapIdentifier), elementIdentifiers,
            buttonElementIdentifierIds, axisElementIdentifierIds,
            axisDefaultCalibration, axisDefaultRanges, axisHwInfo, buttonHwInfo, null);

        return controllerMap;
    }

    #endregion

    #region IDisposable Support

    public void Dispose()
    {
        Dispose6(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Guarded so repeated calls unsubscribe only once. The Monitor call is skipped on the
    /// finalizer path.
    /// </summary>
    protected virtual void Dispose6(bool disposing)
    {
        if(_isDisposed) return;

        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;
        if(disposing) ThreadSafeUnityInput.mouse.Monitor(false);

        _isDisposed = true;
    }
    #endregion

    #region MouseState Sub-Class

    private class MouseState
    {
        private const int scrollClickSpeed = 120;
        private const int horizontalWheelFlag = 0x0800;

        public uint Timestamp;
        public uint Flags;
        public ScrollPhase Phase;
        public float DeltaX;
        public float DeltaY;
        public float WheelDelta;
        public float HorizontalWheelDelta;

        private bool[] isButtonHeld;
        private bool[] wasButtonJustReleased;
        private PollingThrottle windowsPrefs;

        private uint tframe;

        public MouseState(PollingThrottle windowsPrefs) {
            this.windowsPrefs = windowsPrefs;

            isButtonHeld = new bool[buttonCount];
            wasButtonJustReleased = new bool[buttonCount];
        }

        /// <summary>
        /// Updates button phases from the flags, then the deltas, then the wheel counters. An event
        /// with no button flags skips straight to the delta step.
        /// </summary>
        public void ApplyRawEvent(MouseEvent mouseEvent) {
            MouseButtonFlags flags = mouseEvent.ButtonFlags;
            if(flags != 0) {
                // On a left or right press inside the active foreground window, presses over the
                // window frame are stripped before buttons are updated.
                if((flags & MouseButtonFlags.LeftButtonDown) != 0 || (flags & MouseButtonFlags.RightButtonDown) != 0) {
                    IntPtr windowHandle = NativeMouseMethods.GetForegroundWindow();
                    if(NativeMouseMethods.GetActiveWindow() == windowHandle && IsCursorOverWindowFrame(windowHandle)) {
                        // clicks on the window frame are ignored
                        flags &= ~MouseButtonFlags.LeftButtonDown;
                        flags &= ~MouseButtonFlags.RightButtonDown;
                    }
                }

                int buttonFlags = (int)flags;
                // While the throttle is enabled and allowed, the first flag pair drives button 1
                // and the second drives button 0.
                if(windowsPrefs.IsEnabled && windowsPrefs.IsAllowed) {
                    // primary and secondary buttons are swapped
                    UpdateButton(1, buttonFlags, 0x0001, 0x0002);
                    UpdateButton(0, buttonFlags, 0x0004, 0x0008);
                } else {
                    UpdateButton(0, buttonFlags, 0x0001, 0x0002);
                    UpdateButton(1, buttonFlags, 0x0004, 0x0008);
                }
                UpdateButton(2, buttonFlags, 0x0010, 0x0020);
                UpdateButton(3, buttonFlags, 0x0040, 0x0080);
                UpdateButton(4, buttonFlags, 0x0100, 0x0200);
            }

            Timestamp = mouseEvent.ButtonData;
            Flags = mouseEvent.ExtraInformation;
            Phase = mouseEvent.MoveFlags;
            // A non-default phase replaces the deltas outright. Otherwise they accumulate at half
            // scale with Y negated. For example, event DeltaY values 4 then 6 give DeltaX 5, and a
            // WheelDelta of 10 gives DeltaY -5.
            if(Phase != default(ScrollPhase)) {
                DeltaX = mouseEvent.DeltaY;
                DeltaY = mouseEvent.WheelDelta;
            } else {
                DeltaX += mouseEvent.DeltaY * 0.5f;
                DeltaY += mouseEvent.WheelDelta * 0.5f * -1f;
            }

            // Wheels
            if(mouseEvent.DeltaX == 0) return;

            // Small movements count as one step in their direction, and larger ones use integer
            // division. For example, 60 gives 1, -30 gives -1, 250 gives 2 and -360 gives -3.
            int clicks = MathTools.Abs(mouseEvent.DeltaX) < scrollClickSpeed ? MathTools.Sign(mouseEvent.DeltaX) : mouseEvent.DeltaX / scrollClickSpeed;

            // The vertical wheel flag is checked first, so an event carrying both flags only adds
            // to WheelDelta.
            if((flags & MouseButtonFlags.Wheel) != 0) WheelDelta += clicks;
            else if((flags & (MouseButtonFlags)horizontalWheelFlag) != 0) HorizontalWheelDelta += clicks;
        }
        
        public void WriteInputData(ControllerDataUpdater updater) {
            // axis
            float[] axisVals = updater.axisValues;
            axisVals[0] = this.DeltaX; // x
            axisVals[1] = this.DeltaY; // y
            axisVals[2] = this.WheelDelta; // z

            // buttons
            bool[] buttonVals = updater.buttonValues;
            for(int i = 0; i < buttonCount; i++) {
                // A button counts as down if it is held or was pressed this frame, so a press and
                // release inside one frame still shows for that frame.
                buttonVals[i] = this.isButtonHeld[i] || this.wasButtonJustReleased[i];
            }

            // Done collecting for a frame
            OnEndOfFrame();
        }

        public void RefreshFrame() {
            OnEndOfFrame();
        }

        /// <summary>
        /// Guarded by the absolute frame number, so a second call in the same frame clears nothing.
        /// Held buttons survive the clear.
        /// </summary>
        private void OnEndOfFrame() {
            // clear values once per frame
            if(tframe != ReInput.absFrame) {
                DeltaX = 0.0f; // x
                DeltaY = 0.0f; // y
                WheelDelta = 0.0f;
                HorizontalWheelDelta = 0.0f;
                Array.Clear(wasButtonJustReleased, 0, buttonCount);
                tframe = ReInput.absFrame;
            }
        }

        public void ResetState() {
            DeltaX = 0.0f; // x
            DeltaY = 0.0f; // y
            Flags = 0;
            Phase = ScrollPhase.None;
            WheelDelta = 0.0f;
            HorizontalWheelDelta = 0.0f;
            for(int i = 0; i < buttonCount; i++) {
                wasButtonJustReleased[i] = false;
                isButtonHeld[i] = false;
            }
        }

        /// <summary>
        /// Returns true when all desired bits are set and not all override bits are set.
        /// </summary>
        private bool WasButtonMasked(int flags, int desired, int override_) {
            if ((flags & desired) == desired && (flags & override_) != override_) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Down and up in the same event cancel out to None.
        /// </summary>
        private ButtonPhase GetButtonState(int flags, int downflag, int upflag) {
            if ((flags & downflag) == downflag) {
                if ((flags & upflag) == upflag) {
                    return ButtonPhase.None;
                }
                return ButtonPhase.Pressed;
            }
            if ((flags & upflag) == upflag) {
                return ButtonPhase.Released;
            }
            return ButtonPhase.None;
        }

        /// <summary>
        /// A new press sets both held and the this-frame flag. A release clears only held, so the
        /// this-frame flag keeps the press visible until the end-of-frame clear. A repeated press
        /// while already held re-marks the this-frame flag.
        /// </summary>
        private void UpdateButton(int index, int flags, int downFlag, int upFlag) {
            ButtonPhase status = GetButtonState(flags, downFlag, upFlag);
            if (isButtonHeld[index]) {
                switch (status) {
                    case ButtonPhase.Released:
                        isButtonHeld[index] = false;
                        break;
                    case ButtonPhase.Pressed:
                        wasButtonJustReleased[index] = true;
                        break;
                }
            } else if (status == ButtonPhase.Pressed) {
                isButtonHeld[index] = true;
                wasButtonJustReleased[index] = true;
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        /// <summary>
        /// Returns false if the input desktop cannot be opened, if any query fails, or if the
        /// cursor lies inside the client area. Otherwise it tests the full window rectangle,
        /// inclusive on all edges. For example, with the client origin at (100,50) and the cursor
        /// at (95,60), x is -5, so the cursor is outside the client area and the window-rectangle
        /// test decides.
        /// </summary>
        private static bool IsCursorOverWindowFrame(IntPtr windowHandle) {
            ScreenBounds windowRect;
            IntPtr desktop = NativeMouseMethods.OpenInputDesktop(0u, false, 0u);
            if (desktop == IntPtr.Zero) {
                return false;
            }
            // The desktop handle is only used as a check and is closed at once.
            CloseDesktop(desktop);

            MousePoint clientOrigin;
            if (!NativeMouseMethods.GetClientOrigin(windowHandle, out clientOrigin)) {
                return false;
            }

            MousePoint cursorPos;
            if (!NativeMouseMethods.GetCursorPos(out cursorPos)) {
                return false;
            }

            ScreenBounds clientRect;
            if (!NativeMouseMethods.GetClientRect(windowHandle, out clientRect)) {
                return false;
            }

            int x = cursorPos.X - clientOrigin.X;
            int y = cursorPos.Y - clientOrigin.Y;

            // inside the client area
            if (x >= 0 && y >= 0 && x <= clientRect.Right && y <= clientRect.Bottom) {
                return false;
            }

            if (!NativeMouseMethods.GetWindowRect(windowHandle, out windowRect)) {
                return false;
            }

            return cursorPos.X >= windowRect.Left && cursorPos.X <= windowRect.Right &&
                   cursorPos.Y >= windowRect.Top && cursorPos.Y <= windowRect.Bottom;
        }

        private enum ButtonPhase {
            None = 0,
            Pressed = 1,
            Released = 2
        }
    }
    #endregion

    #region PollingThrottle Sub-Class

    /// <summary>
    /// Re-evaluates a system metric at most once per refresh interval, and immediately when
    /// IsEnabled or IsPaused actually changes.
    /// </summary>
    private class PollingThrottle
    {
        private bool _isEnabled;
        private bool _isAllowed;
        private bool _isPaused;

        public bool IsEnabled {
            get { return _isEnabled; }
            set {
                if(value == _isEnabled) return;
                _isEnabled = value;
                UpdateState(true);
            }
        }

        public bool IsAllowed { get { return _isAllowed; } }

        public bool IsPaused {
            get { return _isPaused; }
            set {
                if(_isPaused == value) return;
                _isPaused = value;
                UpdateState(true);
            }
        }

        public int SettleDelay { get { return _settleDelay; } }
        private int _settleDelay = 10;

        private readonly float _refreshInterval;
        private float _nextCheckTime;


        public PollingThrottle(bool enabled, float refreshInterval) {
            this._isEnabled = enabled;
            this._refreshInterval = refreshInterval;
            // Does not schedule a next check, so _nextCheckTime stays 0 and the first RefreshIfDue
            // while enabled re-evaluates at once.
            UpdateState(false);
        }

        public void RefreshIfDue() {
            if(!_isEnabled) return;
            // Runs once realTime reaches the scheduled time, and UpdateState then pushes the next
            // time forward by the interval.
            if(ReInput.realTime < _nextCheckTime) return;
            UpdateState(true);
        }

        private void UpdateState(bool scheduleNext) {
            if(_isPaused) {
                // Only queried while paused; otherwise _settleDelay keeps its last value, starting
                // at 10.
                NativeMouseMethods.SystemParametersInfo(112u, 0u, ref _settleDelay, 0u);
            }

            // update the state
            _isAllowed = NativeMouseMethods.GetSystemMetrics(ProtocolConstants.StateValue23) > 0;

            if(scheduleNext) {
                _nextCheckTime = ReInput.realTime + _refreshInterval;
            }
        }
    }
        
    #endregion
}
