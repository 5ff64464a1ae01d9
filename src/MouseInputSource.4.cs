/*
 * Reads a desktop mouse and buffers its input separately for each configured update loop, so each
 * loop sees its own movement, wheel steps and button presses. Raw snapshots come in through
 * ReadRawMouseData and are applied, under one lock, to every loop's MouseUpdateState.
 * UpdateInputData then writes the current loop's state into the controller data. Per-frame values
 * are cleared at most once per frame, either then or when ReInput raises UpdateEnded. One
 * RefreshThrottle, shared by all states and ticked from ProcessUpdateLoop, re-reads the system
 * button-swap setting on a timer. Focus, pause and reset events clear buffered data, and Dispose
 * unsubscribes from the ReInput events.
 */
using UnityEngine;
using Rewired;
using Rewired.Utils;
using Rewired.Config;
using Rewired.Interfaces;
using Rewired.Data.Mapping;

using System;
using System.Runtime.InteropServices;

// Desktop mouse device

internal class MouseInputSource : IDisposable, IUnifiedMouseSource {

    /// <summary>
    /// Five buttons match the five down/up flag pairs read in ApplyRawData and the five-slot arrays
    /// in MouseUpdateState.
    /// </summary>
    private const int buttonCount = 5;
    /// <summary>
    /// Three axes: x movement, y movement and the wheel, in that order in WriteToControllerData and
    /// BuildHardwareMap.
    /// </summary>
    private const int axisCount = 3;

    private const bool refreshEnabled = true;
    /// <summary>
    /// Seconds between re-reads of the system settings, measured against ReInput.realTime in
    /// RefreshThrottle.Tick.
    /// </summary>
    private const float refreshInterval = 2.0f;

    // Input data is gathered separately for each update loop.
    private readonly UpdateLoopDataSet<MouseUpdateState> _data;
    /// <summary>
    /// Built on the first read of HardwareMap and reused after that.
    /// </summary>
    private HardwareControllerMap_Game _hardwareMap;
	private RefreshThrottle _refreshThrottle;
	/// <summary>
	/// Cached result of ReInput.IsInputAllowed. It is updated every update loop and on focus or
	/// time-scale pause changes, and while it is false raw snapshots are dropped.
	/// </summary>
	private bool _inputAllowed;
    /// <summary>
    /// Only the difference returned by RefreshMouseCount is acted on, in OnPauseChanged.
    /// </summary>
    private int _mouseCount;
    private bool _isDisposed = false;
    /// <summary>
    /// Taken around every read or write of the per-loop states, so that applying a snapshot,
    /// writing controller data and clearing cannot interleave.
    /// </summary>
    private readonly object _syncLock = new object(); // guards the per update loop data

    #region Init

    public MouseInputSource(UpdateLoopSetting updateLoopSetting) {
        RefreshMouseCount();

        // The throttle must exist before the states are built, because each MouseUpdateState keeps
        // a reference to this one shared instance.
        _refreshThrottle = new RefreshThrottle(refreshEnabled, refreshInterval);
        _data = new UpdateLoopDataSet<MouseUpdateState>(updateLoopSetting);
        // Init all per update loop data
        using(var temp = TempListPool.GetTList<UpdateLoopType>(3)) {
            // Splits the flag setting into individual loop types. Position i in the list becomes
            // slot i in _data.
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, temp.list);
            for(int i = 0; i < temp.list.Count; i++) _data[i] = new MouseUpdateState(_refreshThrottle, temp.list[i]);
        }

        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);

        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        // Monitoring is turned on here and turned off in ReleaseResources, but only on an explicit
        // Dispose.
        ThreadSafeUnityInput.mouse.Monitor(true);
        ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
        ReInput.UpdateEndedEvent += OnUpdateEnded;
    }

    /// <summary>
    /// Called once per update loop. It selects the state that _data.Current returns to
    /// UpdateInputData, advances the throttle timer and refreshes the input permission.
    /// </summary>
    public void ProcessUpdateLoop(UpdateLoopType updateLoop) {
        _data.SetUpdateLoop(updateLoop);
        _refreshThrottle.Tick();
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
    }

    #endregion

    #region Input Reading

    /// <summary>
    /// Every loop's state receives the same snapshot, so each accumulates it independently until
    /// its own loop reads and clears it.
    /// </summary>
    public void ReadRawMouseData(DeviceSnapshot snapshot) {
        if(!_inputAllowed) {
            return;
        }

        lock(_syncLock) {
            int count = _data.Count;
            for(int i = 0; i < count; i++) _data[i].ApplyRawData(snapshot);
        }
    }

    /// <summary>
    /// Only the current loop's state is written, and writing also clears that state's per-frame
    /// data once for this frame.
    /// </summary>
    public void UpdateInputData(ControllerDataUpdater dataUpdater) {
        lock(_syncLock) {
            _data.Current.WriteToControllerData(dataUpdater);
        }
    }

    #endregion

    #region Clear Input Data

    public void Clear() {
        ClearAllData();
    }

    public void OnInputReset(bool state) {
        ClearAllData();
    }

    public void OnPauseChanged(bool state) {
        // Only a drop in the mouse count clears the buffers; an increase or no change keeps them.
        int change = RefreshMouseCount();
        if(change < 0) { // mouse count decreased
            ClearAllData();
        }
    }

    /// <summary>
    /// Returns the new count minus the old, so going from 1 mouse to 0 returns -1. When the
    /// joystick source cannot report a count, the system metric gives 0 or 1.
    /// </summary>
    private int RefreshMouseCount() {
        int oldValue = _mouseCount;
        int count;
        if(JoystickInputSource.TryGetMouseCount(FetchMode.Default, out count)) _mouseCount = count;
        else _mouseCount = Win32Native.GetSystemMetrics(SystemMetric.MousePresent) == 0 ? 0 : 1;
        return _mouseCount - oldValue;
    }

    private void OnApplicationFocusChanged(bool focus) {
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        // Gaining focus only refreshes the flag. Losing focus clears the buffers only if input is
        // now blocked.
        if(focus) {
            return;
        } 
        if(!_inputAllowed) ClearAllData(); // Clear all buffered events and state if input is blocked
    }

    private void OnEditorPauseChanged(bool state) {
        // Nothing needed here
    }

    private void OnTimeScalePauseChanged(bool state) {
        // Does nothing unless FixedUpdate is among the configured loops. Otherwise only the
        // FixedUpdate state's per-frame data is cleared, and its held buttons stay down.
        if((ReInput.configVars.updateLoop & UpdateLoopSetting.FixedUpdate) == 0) return;

        // We need to clear the current fixed update state on an unscaled time pause change.
        // Since the mouse isn't used in FixedUpdate much, this shouldn't cause much effect.
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        lock(_syncLock) {
            _data[_data.fixedUpdateSetIndex].ClearFrameData();
        }
    }

    /// <summary>
    /// Clears the finished loop's per-frame data, unless WriteToControllerData already cleared it
    /// during this frame.
    /// </summary>
    private void OnUpdateEnded(UpdateLoopType updateLoop) {
        lock(_syncLock) {
            _data.Get(updateLoop).FlushFrame();
        }
    }

    #endregion

    #region Per Update Loop Data Access

    /// <summary>
    /// A full reset of every loop's state, which unlike ClearFrameData also releases held buttons.
    /// </summary>
    private void ClearAllData() {
        lock(_syncLock) {
            int count = _data.Count;
            for(int i = 0; i < count; i++) _data[i].ResetState();
        }
    }

    #endregion

    #region IUnifiedMouseSource

    public InputSource Source { get { return InputSource.Mouse; } }

    public HardwareControllerMap_Game HardwareMap { get { if(_hardwareMap == null) _hardwareMap = BuildHardwareMap(); return _hardwareMap; } }

    public int ButtonCount { get { return buttonCount; } }
    public int AxisCount { get { return axisCount; } }

    /// <summary>
    /// Read straight from ThreadSafeUnityInput rather than from the buffered per-loop data.
    /// </summary>
    public Vector2 MousePosition { get { return ThreadSafeUnityInput.mouse.mousePosition; } }

    #endregion

    #region Map Maker

    /// <summary>
    /// Elements come from the library's unified mouse tables: the first three become axes and the
    /// rest buttons. Buttons read elements 3 through 7, so the tables need at least eight entries.
    /// </summary>
    private HardwareControllerMap_Game BuildHardwareMap() {

        // Construct element identifiers

        var elements = new ControllerElementIdentifier[Rewired.Consts.rawInputUnifiedMouseElementNames.Count];
        for(int i = 0; i < elements.Length; i++) {
            ControllerElementType elementType = ControllerElementType.Button;
            if(i < 3) elementType = ControllerElementType.Axis;
            // Positive and negative names are filled only where those lists have an entry at i;
            // the other elements get an empty string.
            elements[i] = new ControllerElementIdentifier(
                id: Rewired.Consts.rawInputUnifiedMouseElementIdentifierIds[i],
                name: Rewired.Consts.rawInputUnifiedMouseElementNames[i],
                positiveName: i < Rewired.Consts.rawInputUnifiedMouseAxisPositiveNames.Count ? Rewired.Consts.rawInputUnifiedMouseAxisPositiveNames[i] : string.Empty, 
                negativeName: i < Rewired.Consts.rawInputUnifiedMouseAxisNegativeNames.Count ? Rewired.Consts.rawInputUnifiedMouseAxisNegativeNames[i] : string.Empty, 
                type: elementType, 
				autoFlipInvertState: true
            );
        }

        int[] hardwareButtonElements = new int[buttonCount];
		for(int i = 0; i < hardwareButtonElements.Length; i++) {
            // Button i maps to element i + 3, so button 0 uses element 3.
            hardwareButtonElements[i] = elements[i + 3].id;
        }

        int[] hardwareAxisElements = new int[3];
        for(int i = 0; i < hardwareAxisElements.Length; i++) {
            hardwareAxisElements[i] = elements[i].id;
        }

        // All three axes use raw calibration and the full range.
        AxisCalibrationData[] hardwareCalibrationMap = new AxisCalibrationData[3];
		AxisRange[] axisRanges = new AxisRange[3];
		for(int i = 0; i < hardwareCalibrationMap.Length; i++) {
            hardwareCalibrationMap[i] = AxisCalibrationData.Raw;
            axisRanges[i] = AxisRange.Full;
        }

        HardwareAxisInfo[] hardwareAxisInfo = new HardwareAxisInfo[3];
        for(int i = 0; i < hardwareAxisInfo.Length; i++) {
            // X and y movement get sensitivity 100, the wheel keeps 2, and every axis is relative.
            float sensitivity = 2.0f;
            switch(i) {
				case 0:
				case 1: sensitivity = 100.0f; break; // x and y movement
                default: break;
            }
            hardwareAxisInfo[i] = new HardwareAxisInfo(AxisCoordinateMode.Relative, false, sensitivity, SpecialAxisType.None);
        }

        HardwareButtonInfo[] hardwareButtonInfo = new HardwareButtonInfo[5];
		for(int i = 0; i < hardwareButtonInfo.Length; i++) {
			hardwareButtonInfo[i] = new HardwareButtonInfo();
        }

		// Construct the map

		return new HardwareControllerMap_Game(
			name: "Mouse",
			identifier: default(HardwareControllerMapIdentifier), // (empty identifier)
			elementIdentifiers: elements,
			buttonElementMap: hardwareButtonElements,
            axisElementMap: hardwareAxisElements,
			axisCalibrationMap: hardwareCalibrationMap,
			axisRangeMap: axisRanges,
            axisInfo: hardwareAxisInfo,
			buttonInfo: hardwareButtonInfo,
			compoundElements: null);
	}

    #endregion

    #region IDisposable

    /// <summary>
    /// ReleaseResources checks _isDisposed, so a second Dispose, or the finalizer after Dispose,
    /// does nothing.
    /// </summary>
    public void Dispose() {
        ReleaseResources(true);
        System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer path unsubscribes from events but leaves mouse monitoring alone.
    /// </summary>
    ~MouseInputSource() {
        ReleaseResources(false);
    }

    protected virtual void ReleaseResources(bool disposing) {
        if(_isDisposed) return;
        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;
        if(disposing) {
            ThreadSafeUnityInput.mouse.Monitor(false);
        }
        _isDisposed = true;
    }

    #endregion

    /// <summary>
    /// Accumulates input for one update loop. buttonDown holds each button's state across frames,
    /// while buttonPressed latches any press seen since the last per-frame clear.
    /// </summary>
    private class MouseUpdateState {
        private enum PressPhase {
            Idle,
            Partial,
            Complete
        }

        private const int wheelDelta = 120; // Mouse wheel sends values in increments of 120, so this is divided out to get increments of 1.
        private const int horizontalWheelFlag = 2048; // horizontal wheel flag in the raw button flags

        public readonly UpdateLoopType updateLoopType;

        // Buffered data
        public uint lastRawX;
        public uint lastRawY;
        public HardwareElement wheelType;
        public float deltaX;
        public float deltaY;
        public float horizontalWheel;
        public float verticalWheel;

        // State
        private bool[] buttonDown;
        private bool[] buttonPressed;
		private RefreshThrottle refreshThrottle;
		/// <summary>
		/// The ReInput.absFrame of the last per-frame clear, so the clear runs at most once per
		/// frame.
		/// </summary>
		private uint lastProcessedFrame;

        public MouseUpdateState(RefreshThrottle windowsPrefs, UpdateLoopType updateLoop) {
            refreshThrottle = windowsPrefs;
            updateLoopType = updateLoop;
            buttonDown = new bool[5];
            buttonPressed = new bool[5];
        }

        public void ApplyRawData(DeviceSnapshot snapshot) {
            DeviceKind flags = snapshot.ControllerKind;
            if(flags != 0) {
                // When the left or right down bit is set, the active window is the foreground
                // window and the cursor is over its frame, both down bits are removed so the click
                // is ignored.
                if((flags & DeviceKind.LeftButtonDown) != 0 || (flags & DeviceKind.RightButtonDown) != 0) {
                    IntPtr foregroundWindow = Win32Native.GetForegroundWindow();
                    if(Win32Native.GetActiveWindow() == foregroundWindow && IsCursorOverWindowFrame(foregroundWindow)) {
                        // Presses on the window frame are ignored
                        flags &= ~DeviceKind.LeftButtonDown;
                        flags &= ~DeviceKind.RightButtonDown;
                    }
                }

                int buttonFlags = (int)flags;
                // When the throttle reports a swap, flags 1/2 drive button 1 and flags 4/8 drive
                // button 0; otherwise the reverse. The other buttons always use 16/32, 64/128 and
                // 256/512.
                if(refreshThrottle.Enabled && refreshThrottle.ReadyToRefresh) { // primary and secondary buttons swapped
                    UpdateButton(1, buttonFlags, 1, 2);
                    UpdateButton(0, buttonFlags, 4, 8);
                } else {
                    UpdateButton(0, buttonFlags, 1, 2);
                    UpdateButton(1, buttonFlags, 4, 8);
                }
                UpdateButton(2, buttonFlags, 16, 32);
                UpdateButton(3, buttonFlags, 64, 128);
                UpdateButton(4, buttonFlags, 256, 512);
            }

            lastRawX = snapshot.Timestamp2;
            lastRawY = snapshot.ExtraInformation;
            wheelType = snapshot.Element;
            // A nonzero element means the values are absolute and replace the deltas. Otherwise
            // they are relative, halved and added, with y negated. For example, LastX 10 and LastY
            // 4 add 5 to deltaX and -2 to deltaY.
            if(wheelType != default(HardwareElement)) {
                deltaX = snapshot.LastX;
                deltaY = snapshot.LastY;
            } else {
                deltaX += snapshot.LastX * 0.5f;
                deltaY += snapshot.LastY * 0.5f * -1f;
            }

            // With no wheel movement the snapshot is fully applied.
            if(snapshot.WheelDelta == 0) return;
            // Values smaller than one wheel step count as a single step in their direction
            int wheelSteps = Rewired.Utils.MathTools.Abs(snapshot.WheelDelta) < wheelDelta ? Rewired.Utils.MathTools.Sign(snapshot.WheelDelta) : snapshot.WheelDelta / wheelDelta;
            // For example, a WheelDelta of 240 gives 2 steps, -60 gives -1 and 250 gives 2,
            // because the division truncates. With the Wheel bit set the steps go to
            // horizontalWheel; otherwise the 2048 bit sends them to verticalWheel; with neither
            // bit they are dropped.
            if((flags & DeviceKind.Wheel) != 0) {
                horizontalWheel += wheelSteps;
                return;
            }
            if((flags & (DeviceKind)horizontalWheelFlag) != 0) {
                verticalWheel += wheelSteps;
            }
        }

        /// <summary>
        /// Axes 0 and 1 get the accumulated movement and axis 2 gets horizontalWheel. Afterwards
        /// the per-frame values are cleared once for this frame.
        /// </summary>
        public void WriteToControllerData(ControllerDataUpdater dataUpdater) {
            float[] axisValues = dataUpdater.axisValues;
            axisValues[0] = deltaX;
            axisValues[1] = deltaY;
            axisValues[2] = horizontalWheel; // wheel
            bool[] buttonValues = dataUpdater.buttonValues;
            for(int i = 0; i < 5; i++) {
                buttonValues[i] = buttonDown[i] || buttonPressed[i]; // if button was pressed and released in the same frame, catch the press
            }
            ClearOncePerFrame();
        }

        /// <summary>
        /// Runs at the end of the update loop, so a loop that never called WriteToControllerData
        /// still drops its per-frame values.
        /// </summary>
        public void FlushFrame() {
            ClearOncePerFrame();
        }

        private void ClearOncePerFrame() {
            if(lastProcessedFrame == ReInput.absFrame) return; // already processed this frame
            ClearFrameData();
            lastProcessedFrame = ReInput.absFrame;
        }

        /// <summary>
        /// Unlike ClearFrameData, this also releases held buttons and sets wheelType back to
        /// Unknown.
        /// </summary>
        public void ResetState() {
            deltaX = 0.0f;
            deltaY = 0.0f;
            lastRawY = 0;
            wheelType = HardwareElement.Unknown;
            horizontalWheel = 0.0f;
            verticalWheel = 0.0f;
            Array.Clear(buttonDown, 0, 5);
            Array.Clear(buttonPressed, 0, 5);
        }

        /// <summary>
        /// Held buttons in buttonDown survive, so a button kept down stays down across frames.
        /// </summary>
        public void ClearFrameData() {
            deltaX = 0.0f;
            deltaY = 0.0f;
            horizontalWheel = 0.0f;
            verticalWheel = 0.0f;
            Array.Clear(buttonPressed, 0, 5);
        }

        private bool IsButtonHeld(int flags, int downFlag, int upFlag) {
            // True only when the down bit is set and the up bit is clear.
            if((flags & downFlag) == downFlag && (flags & upFlag) != upFlag) return true; // down check
            return false;
        }

        /// <summary>
        /// Down only gives Partial and up only gives Complete. Both bits, or neither, give Idle, so
        /// a press and release in one report leaves buttonDown unchanged.
        /// </summary>
        private PressPhase GetPressPhase(int flags, int downFlag, int upFlag) {
            if((flags & downFlag) == downFlag) { // down check
                if((flags & upFlag) == upFlag) return PressPhase.Idle; // DOWN|UP
                return PressPhase.Partial; // DOWN
            } 
            // not down
            if((flags & upFlag) == upFlag) return PressPhase.Complete;  // UP
            return PressPhase.Idle;  // not hit
        }

        /// <summary>
        /// For example, a released button that gets Partial becomes down and latched as pressed. A
        /// later Complete releases it, but the pressed latch stays until the next per-frame clear.
        /// </summary>
        private void UpdateButton(int index, int flags, int downFlag, int upFlag) {
            var phase = GetPressPhase(flags, downFlag, upFlag);
            if(buttonDown[index]) { // button is down
                if(phase == PressPhase.Complete) { // up
                    buttonDown[index] = false;
                }
            } else { // button is up
                if(phase == PressPhase.Partial) { // down
                    buttonDown[index] = true;
                }
            }
            if(phase == PressPhase.Partial) {
                buttonPressed[index] = true; // button was down at some point this frame
            }
        }

        [DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        /// <summary>
        /// Returns false if the input desktop cannot be opened or any window or cursor query fails.
        /// It also returns false when the cursor, measured from the client origin, lies inside the
        /// client rectangle, edges included. Only then is the window rectangle checked.
        /// </summary>
        private static bool IsCursorOverWindowFrame(IntPtr window) {
            IntPtr desktop = Win32Native.OpenInputDesktop(0u, false, 0u);
            if(desktop == IntPtr.Zero) return false;
            CloseDesktop(desktop);
            Win32Point clientOrigin;
            if(!Win32Native.GetClientOrigin(window, out clientOrigin)) return false;
            Win32Point cursor;
            if(!Win32Native.GetCursorPos(out cursor)) return false;
            ViewportRect clientRect;
            if(!Win32Native.GetClientRect(window, out clientRect)) return false;
            int relX = cursor.x - clientOrigin.x;
            int relY = cursor.y - clientOrigin.y;
            if(relX >= 0 && relY >= 0 && relX <= clientRect.Width && relY <= clientRect.Height) return false; // within the client area of the window
            ViewportRect windowRect;
            if(!Win32Native.GetWindowRect(window, out windowRect)) return false;
            return cursor.x >= windowRect.X && cursor.x <= windowRect.Width && cursor.y >= windowRect.Y && cursor.y <= windowRect.Height; // within the window bounds
        }
    }

    /// <summary>
    /// Shared by all per-loop states. At each interval it re-reads whether the system swaps the
    /// primary and secondary buttons, and when dirty it also reads _pollRate.
    /// </summary>
    private class RefreshThrottle {
        private bool _enabled;
        private bool _readyToRefresh;
        private bool _dirty;
        private readonly float _refreshInterval;
        /// <summary>
        /// Stays 10 until SystemParametersInfo overwrites it during a refresh made while dirty.
        /// </summary>
        private int _pollRate = 10;
        private double _nextRefreshTime;

        /// <summary>
        /// Changing the value refreshes immediately and schedules the next refresh; setting the
        /// same value does nothing.
        /// </summary>
        public bool Enabled {
            get { return _enabled; }
            set {
                if(value == _enabled) return;
                _enabled = value;
                Refresh(true);
            }
        }

        public bool ReadyToRefresh { get { return _readyToRefresh; } }

        public bool Dirty {
            get { return _dirty; }
            set {
                if(_dirty == value) return; // haven't changed - leave
                _dirty = value;
                Refresh(true);
            }
        }

        public int PollRate { get { return _pollRate; } }

        /// <summary>
        /// The first refresh does not schedule, so _nextRefreshTime starts at zero and the first
        /// Tick with realTime at or above zero refreshes again.
        /// </summary>
        public RefreshThrottle(bool enabled, float refreshInterval) {
            _enabled = enabled;
            _refreshInterval = refreshInterval;
            Refresh(false);
        }

        /// <summary>
        /// For example, a refresh at realTime 5.0 with a 2-second interval schedules the next for
        /// 7.0, and every Tick before then returns without refreshing.
        /// </summary>
        public void Tick() {
            if(!_enabled) return;
            if(ReInput.realTime < _nextRefreshTime) return;
            Refresh(true);
        }

        private void Refresh(bool scheduleNext) {
            if(_dirty) {
                // Mouse speed
                Win32Native.SystemParametersInfo(112u, 0u, ref _pollRate, 0u);
            }
            // True when the system metric is positive. MouseUpdateState then swaps which flags
            // drive buttons 0 and 1.
            _readyToRefresh = Win32Native.GetSystemMetrics(SystemMetric.SwapButton) > 0;
            if(scheduleNext) _nextRefreshTime = ReInput.realTime + _refreshInterval;
        }
    }
}
