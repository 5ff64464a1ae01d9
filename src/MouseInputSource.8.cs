/*
 * Feeds mouse buttons, relative motion and wheel steps into Rewired as one unified mouse device.
 * Raw events come in through PushInputEvent and are applied under a shared lock to a
 * MouseLoopState kept for each active update loop. The game thread then copies the current loop's
 * state into a ControllerDataUpdater, and per-frame deltas are cleared at most once per frame,
 * either after that copy or when ReInput reports the end of an update. Device polling and focus
 * and pause events clear or reset those states, and MousePreferences supplies the flags that
 * decide whether the first two buttons swap. Dispose detaches the handlers the constructor
 * subscribes.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

using Rewired.Utils;
using Rewired.Interfaces;
using Rewired.Config;
using Rewired.Data.Mapping;

using Rewired;

internal class MouseInputSource : IDisposable, IUnifiedMouseSource {

    /// <summary>
    /// Buttons sit after the three axes in the element list, so element indices 3 to 7 are buttons
    /// 0 to 4.
    /// </summary>
    private const int MouseButtonElementCount = 5; // how many buttons to track
    private const int MouseAxisElementCount = 3; // horizontal, vertical, and wheel

    private const bool DefaultIsEnabled = true;
    private const float DefaultRefreshInterval = 2.0f;

    /// <summary>
    /// Holds one MouseLoopState for each active update loop, reachable by index 0..Count-1 or by
    /// loop type; reads and writes of the states themselves happen inside _sync.
    /// </summary>
    private UpdateLoopDataSet<MouseLoopState> _consumer;
    private HardwareControllerMap_Game _hardwareMap;

    private MousePreferences _prefs;
    private bool _inputAllowed;

    // 1 while a mouse is present, 0 otherwise
    private int _lastMouseWheelDelta;

    private bool _isDisposed;

    /// <summary>
    /// Serializes event application, game-thread reads and the clears triggered by device, focus
    /// and pause changes.
    /// </summary>
    private readonly object _sync = new object();

    #region Init

    public MouseInputSource(UpdateLoopSetting updateLoopSetting) {
        // Seeds _lastMouseWheelDelta with the current presence value so the first
        // UpdateDeviceStates call does not report a change that happened before construction.
        GetMouseWheelDelta();

        _prefs = new MousePreferences(DefaultIsEnabled, DefaultRefreshInterval);
        _consumer = new UpdateLoopDataSet<MouseLoopState>(updateLoopSetting);

        // Create a state instance for each active update loop type
        using(TempListPool.TList<UpdateLoopType> uTypes = TempListPool.GetTList<UpdateLoopType>(3)) {
            List<UpdateLoopType> list = uTypes.list;
            // Expands the loop setting flags into a list of loop types, one state per type; every
            // state shares the same _prefs instance.
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, list);
            for(int i = 0; i < list.Count; i++) {
                _consumer[i] = new MouseLoopState(_prefs, list[i]);
            }
        }
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);

        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        // Monitoring started here is stopped in Dispose2, and each event subscribed below is
        // removed there too.
        ThreadSafeUnityInput.mouse.Monitor(true);
        ReInput.EditorPauseChangedEvent += OnEditorPauseResumed;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseResumed;
        ReInput.UpdateEndedEvent += OnInputUpdated;
    }

    ~MouseInputSource() {
        // Finalizer path: unsubscribes the events but leaves mouse monitoring alone, since
        // disposing is false.
        Dispose2(false);
    }

    public void ChangeUpdateLoop(UpdateLoopType updateLoop) {
        // Switches which loop state _consumer.Current returns, then refreshes preferences if their
        // interval has elapsed and re-reads input permission.
        _consumer.SetUpdateLoop(updateLoop);
        _prefs.RefreshIfDue();
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
    }

    #endregion

    #region API

    public void PushInputEvent(MouseInputEvent commandReceived) {
        // Events are dropped before taking the lock while mouse input is not allowed, so nothing
        // accumulates during that time.
        if(!_inputAllowed) return;
        lock(_sync) {
            int consumerCount = _consumer.Count;
            // Every loop state receives the same event, so each loop accumulates the full input on
            // its own until its own clear.
            for(int i = 0; i < consumerCount; i++) {
                _consumer[i].ApplyInputEvent(commandReceived);
            }
        }
    }

    #endregion

    #region IDeviceSource Members

    public void ResetStates(bool value) {
        // Clears every loop state whatever the argument is.
        ClearRawInputConsumers();
    }
    public void UpdateDeviceStates(bool value) {
        // For example, presence going from 1 to 0 gives -1 and clears all states; going from 0 to
        // 1 gives +1 and changes nothing.
        int wheelDeltaResult = GetMouseWheelDelta();
        if(wheelDeltaResult >= 0) return;
        // mouse lost; clear any changed input
        ClearRawInputConsumers();
    }

    // Returns < 0 if the mouse was lost since the last check,
    // > 0 if a mouse appeared, and 0 if nothing changed.
    private int GetMouseWheelDelta() {
        int oldLastWheelDelta = _lastMouseWheelDelta;
        int delta;
        // Prefers a device count from the HID source; when that lookup fails, a system metric is
        // reduced to 0 or 1.
        if(HidInputSource.TryGetDeviceCount(SettingKeys.FAvCDMNbhoBbSCXAkTyYkRfDqkp, out delta)) _lastMouseWheelDelta = delta;
        else {
            _lastMouseWheelDelta = NativeMouseApi.GetSystemMetrics(MouseDeviceKinds.zAWtHKRdJKtVxuxvWOfyybkQCvW) == 0 ? 0 : 1;
        }
        // The result is the change since the last call: a count going from 1 to 2 returns +1, from
        // 2 to 0 returns -2.
        return _lastMouseWheelDelta - oldLastWheelDelta;
    }

    private void OnApplicationFocusChanged(bool value) {
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        // Permission is refreshed on every focus change, but states are cleared only on focus loss
        // while input is disallowed.
        if(value) return;
        if(!_inputAllowed) ClearRawInputConsumers();
    }
    private void OnEditorPauseResumed(bool value) {
    }
    private void OnTimeScalePauseResumed(bool value) {
        // Only acts when the configured loop setting includes FixedUpdate, and then clears deltas
        // in the fixed-update state alone.
        if((ReInput.configVars.updateLoop & UpdateLoopSetting.FixedUpdate) == 0) return;
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        lock(_sync) {
            var consumer = _consumer[_consumer.fixedUpdateSetIndex];
            consumer.ClearDeltas();
        }
    }
    private void OnInputUpdated(UpdateLoopType updateLoop) {
        lock(_sync) {
            // Ends the frame for the loop that just finished; RefreshData makes this a no-op if
            // that state was already cleared this frame.
            var consumer = _consumer.Get(updateLoop);
            consumer.FinishUpdate();
        }
    }

    private void ClearRawInputConsumers() {
        lock(_sync) {
            int len = _consumer.Count;
            // ResetState also drops held buttons, unlike ClearDeltas.
            for(int i = 0; i < len; i++) _consumer[i].ResetState();
        }
    }

    #endregion

    #region IUnifiedMouseSource Members

    public InputSource SourceType { get { return InputSource.Other; } }

    public HardwareControllerMap_Game ControllerMap {
        get {
            // Built on first access and reused afterwards.
            if(_hardwareMap == null) _hardwareMap = CreateHardwareMap();
            return _hardwareMap;
        }
    }

    public int ButtonCount { get { return MouseButtonElementCount; } }
    public int AxisCount { get { return MouseAxisElementCount; } }

    public Vector2 MousePosition {
        get {
            return ThreadSafeUnityInput.mouse.mousePosition;
        }
    }

    public void UpdateInputData(ControllerDataUpdater dataUpdater) {
        // called on game thread
        lock(_sync) {
            // Copies the state of whichever loop is current, then clears its per-frame values.
            _consumer.Current.FillControllerData(dataUpdater);
        }
    }

    public void Clear() {
        ClearRawInputConsumers();
    }

    #endregion

    // Internal helpers

    private HardwareControllerMap_Game CreateHardwareMap() {

        // Elements: axes first, then buttons
        ControllerElementIdentifier[] identifiers = new ControllerElementIdentifier[((ICollection<string>)Consts.rawInputUnifiedMouseElementNames).Count];
        // Needs at least eight names and ids, since the button loop below reads identifiers 3
        // through 7; the first three elements become axes.
        for(int i = 0; i < identifiers.Length; i++) {
            ControllerElementType elementType = i < MouseAxisElementCount ? ControllerElementType.Axis : ControllerElementType.Button;
            // Entries past the end of the positive or negative name lists get an empty string.
            identifiers[i] = new ControllerElementIdentifier(
                Consts.rawInputUnifiedMouseElementIdentifierIds[i],
                Consts.rawInputUnifiedMouseElementNames[i],
                i < ((ICollection<string>)Consts.rawInputUnifiedMouseAxisPositiveNames).Count ? Consts.rawInputUnifiedMouseAxisPositiveNames[i] : string.Empty,
                i < ((ICollection<string>)Consts.rawInputUnifiedMouseAxisNegativeNames).Count ? Consts.rawInputUnifiedMouseAxisNegativeNames[i] : string.Empty,
                elementType,
                true
            );
        }

        int[] buttonElementIdentifiers = new int[MouseButtonElementCount];
        int[] axisElementIdentifiers = new int[MouseAxisElementCount];

        // Axes
        for(int i = 0; i < MouseAxisElementCount; i++) {
            axisElementIdentifiers[i] = identifiers[i].id;
        }

        // Buttons
        for(int i = 0; i < MouseButtonElementCount; i++) {
            // Button i maps to element i + 3, after the axes.
            buttonElementIdentifiers[i] = identifiers[i + MouseAxisElementCount].id;
        }

        var axisCalibrationData = new AxisCalibrationData[MouseAxisElementCount];
        var axisRanges = new AxisRange[MouseAxisElementCount];
        var axisInfo = new HardwareAxisInfo[MouseAxisElementCount];
        var buttonInfo = new HardwareButtonInfo[MouseButtonElementCount];
        // Every axis is raw, full-range and relative, matching the delta values written into axes
        // 0 to 2.
        for(int i = 0; i < MouseAxisElementCount; i++) {
            axisCalibrationData[i] = AxisCalibrationData.Raw;
            axisRanges[i] = AxisRange.Full;
            axisInfo[i] = new HardwareAxisInfo(AxisCoordinateMode.Relative, false, SpecialAxisType.None);
        }

        for(int i = 0; i < MouseButtonElementCount; i++) {
            buttonInfo[i] = new HardwareButtonInfo();
        }

        // Create the map
        return new HardwareControllerMap_Game(
            "Mouse",
            default(HardwareControllerMapIdentifier),
            identifiers,
            buttonElementIdentifiers,
            axisElementIdentifiers,
            axisCalibrationData,
            axisRanges,
            axisInfo,
            buttonInfo,
            null
        );
    }

    #region IDispose Members

    public void Dispose() {
        Dispose2(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose2(bool disposing) {
        // Repeated calls return at once, so handlers are removed only once.
        if(_isDisposed) return;

        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseResumed;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseResumed;
        ReInput.UpdateEndedEvent -= OnInputUpdated;
        if(disposing) {
            // Only on explicit disposal; the finalizer path skips this call.
            ThreadSafeUnityInput.mouse.Monitor(false);
        }

        _isDisposed = true;
    }

    #endregion

    // Keeps the state of each axis and button for one update loop.
    // All methods assume the caller has already secured the lock.
    private class MouseLoopState {

        /// <summary>
        /// Wheel units per click: a DeltaX of 240 counts as 2 steps, 250 also as 2 because of
        /// integer division, and -360 as -3.
        /// </summary>
        private const int WheelDelta = 120;
        /// <summary>
        /// Tested as a raw bit of the event's button flags to route wheel steps to the horizontal
        /// total.
        /// </summary>
        private const int HorizontalWheelFlag = 2048;

        public readonly UpdateLoopType updateLoop;

        public uint rawX;
        public uint rawY;
        public LevelFlags wheelMode;

        public float deltaX;
        public float deltaY;
        public float wheelDelta;
        public float horizontalWheelDelta;

        private bool[] buttonState; // actual button states
        private bool[] buttonChanged; // buttons pressed since the last refresh

        private MousePreferences _prefsRef;
        /// <summary>
        /// Value of ReInput.absFrame when the per-frame values were last cleared.
        /// </summary>
        private uint _dataRefreshFrame;

        public MouseLoopState(MousePreferences windowsPrefs, UpdateLoopType updateLoop) {
            _prefsRef = windowsPrefs;
            this.updateLoop = updateLoop;
            buttonState = new bool[MouseButtonElementCount];
            buttonChanged = new bool[MouseButtonElementCount];
        }

        public void ApplyInputEvent(MouseInputEvent command) {

            OptionFlags mouseFlags = command.ButtonFlags;

            // With no button flags, button state is untouched and only motion and wheel data are
            // applied.
            if(mouseFlags != OptionFlags.None) {

                // Ignore left and right presses made on the window frame
                if((mouseFlags & (OptionFlags.OptionOne | OptionFlags.OptionFour)) != 0) {
                    IntPtr windowHandle = NativeMouseApi.GetForegroundWindow();
                    if(NativeMouseApi.GetActiveWindow() == windowHandle && PendingIsCursorVisibleFunctionExceptionCheck(windowHandle)) {
                        mouseFlags &= ~OptionFlags.OptionOne;
                        mouseFlags &= ~OptionFlags.OptionFour;
                    }
                }

                int buttonFlags = (int)mouseFlags;

                // When the preferences are enabled and report a mouse, the first bit pair drives
                // button 1 and the second drives button 0; otherwise they map straight to 0 and 1.
                if(_prefsRef.Enabled && _prefsRef.IsMouseAvailable) {
                    ButtonCheck(1, buttonFlags, 0x0001, 0x0002);
                    ButtonCheck(0, buttonFlags, 0x0004, 0x0008);
                } else {
                    ButtonCheck(0, buttonFlags, 0x0001, 0x0002);
                    ButtonCheck(1, buttonFlags, 0x0004, 0x0008);
                }
                ButtonCheck(2, buttonFlags, 0x0010, 0x0020);
                ButtonCheck(3, buttonFlags, 0x0040, 0x0080);
                ButtonCheck(4, buttonFlags, 0x0100, 0x0200);
            }

            rawX = command.ButtonData;
            rawY = command.ExtraInformation;
            wheelMode = command.MouseMode;

            // A non-empty mode overwrites the deltas with the event values; an empty mode adds
            // half of each, with the wheel field negated, so two events with DeltaY 10 give deltaX
            // 10.
            if(wheelMode != LevelFlags.Empty) {
                deltaX = command.DeltaY;
                deltaY = command.Wheel;
            } else {
                deltaX += command.DeltaY * 0.5f;
                deltaY += command.Wheel * 0.5f * -1f;
            }

            // Events without wheel movement stop here.
            if(command.DeltaX == 0) return;

            // Whole clicks count as one each; smaller movements count as a single step
            int wheelValue = MathTools.Abs(command.DeltaX) >= WheelDelta ? command.DeltaX / WheelDelta : MathTools.Sign(command.DeltaX);

            // Steps go to the vertical total when that flag is set, else to the horizontal total;
            // with neither flag they are discarded.
            if((mouseFlags & OptionFlags.OptionTenTwentyFour) != 0) {
                wheelDelta += wheelValue;
            } else if((mouseFlags & (OptionFlags)HorizontalWheelFlag) != 0) {
                horizontalWheelDelta += wheelValue;
            }
        }

        public void FillControllerData(ControllerDataUpdater dataUpdater) {
            // This thread is the game thread
            float[] axisValues = dataUpdater.axisValues;
            axisValues[0] = deltaX;
            axisValues[1] = deltaY;
            axisValues[2] = wheelDelta;
            bool[] buttonValues = dataUpdater.buttonValues;
            for(int i = 0; i < MouseButtonElementCount; i++) {
                // A press that was released before this read still reports true once, because
                // buttonChanged keeps it until the next clear.
                buttonValues[i] = buttonState[i] || buttonChanged[i];
            }

            // Clearing after the copy means a later FinishUpdate in the same frame does nothing.
            RefreshData();
        }

        public void FinishUpdate() {
            RefreshData();
        }

        private void RefreshData() {
            // Clear the per-frame values at most once per frame
            if(_dataRefreshFrame == ReInput.absFrame) return;
            ClearDeltas();
            _dataRefreshFrame = ReInput.absFrame;
        }

        public void ResetState() {
            deltaX = 0.0f;
            deltaY = 0.0f;
            rawY = 0u;
            wheelMode = LevelFlags.Empty;
            wheelDelta = 0.0f;
            horizontalWheelDelta = 0.0f;
            Array.Clear(buttonState, 0, MouseButtonElementCount);
            Array.Clear(buttonChanged, 0, MouseButtonElementCount);
        }

        /// <summary>
        /// Leaves held buttons and the raw values in place, so a held button stays down across
        /// frames.
        /// </summary>
        public void ClearDeltas() {
            deltaX = 0.0f;
            deltaY = 0.0f;
            wheelDelta = 0.0f;
            horizontalWheelDelta = 0.0f;
            Array.Clear(buttonChanged, 0, MouseButtonElementCount);
        }

        private ButtonTransition GetButtonStateChange(int flags, int mask, int andMask) {
            // With press mask 0x0001 and release mask 0x0002, flags 0x0001 give Pressed, 0x0002
            // give Released and 0x0003 give None.
            if((flags & mask) == mask) {
                if((flags & andMask) == andMask) return ButtonTransition.None;
                return ButtonTransition.Pressed;
            }
            if((flags & andMask) == andMask) return ButtonTransition.Released;
            return ButtonTransition.None;
        }

        private void ButtonCheck(int index, int flags, int mask, int andMask) {
            ButtonTransition stateChange = GetButtonStateChange(flags, mask, andMask);
            // Held state changes only on a transition opposite to the current state, so a repeated
            // press or release is ignored.
            if(buttonState[index]) {
                if(stateChange == ButtonTransition.Released) buttonState[index] = false;
            } else {
                if(stateChange == ButtonTransition.Pressed) buttonState[index] = true;
            }
            // Any press is latched here even when the button was already held.
            if(stateChange == ButtonTransition.Pressed) buttonChanged[index] = true;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        // Returns true if the cursor is inside the window but outside its client area
        private static bool PendingIsCursorVisibleFunctionExceptionCheck(IntPtr cursorHandle) {
            // Returns false when the input desktop cannot be opened; the handle is only tested and
            // closed at once.
            var globalCursorHandle = NativeMouseApi.OpenInputDesktop(0u, false, 0u);
            if(globalCursorHandle == IntPtr.Zero) return false;
            CloseDesktop(globalCursorHandle);

            ScreenPoint cursorInfo;
            if(!NativeMouseApi.GetClientOrigin(cursorHandle, out cursorInfo)) return false;
            ScreenPoint globalCursorInfo;
            if(!NativeMouseApi.GetCursorPos(out globalCursorInfo)) return false;
            ScreenBounds clientBounds;
            if(!NativeMouseApi.GetClientRect(cursorHandle, out clientBounds)) return false;
            // Cursor position relative to the client origin: origin (100,100) and cursor (95,120)
            // give an offset of -5, which is outside the client area; if the window rectangle
            // starts at x 90, the result is true.
            int xOffset = globalCursorInfo.X - cursorInfo.X;
            int yOffset = globalCursorInfo.Y - cursorInfo.Y;
            bool offsetCursorStillInOriginalPos = xOffset >= 0 && yOffset >= 0 && xOffset <= clientBounds.Right && yOffset <= clientBounds.Bottom;
            if(offsetCursorStillInOriginalPos) return false; // cursor is in the client area
            ScreenBounds windowBounds;
            if(!NativeMouseApi.GetWindowRect(cursorHandle, out windowBounds)) return false;

            return globalCursorInfo.X >= windowBounds.Left && globalCursorInfo.X <= windowBounds.Right && globalCursorInfo.Y >= windowBounds.Top && globalCursorInfo.Y <= windowBounds.Bottom;
        }

        private enum ButtonTransition : int {
            None = 0,
            Pressed = 1,
            Released = 2,
        }
    }

    private class MousePreferences {

        private bool _enabled;
        private bool _isMouseAvailable;
        private bool _useRealTimeRefresh;
        /// <summary>
        /// Seconds between scheduled refreshes, set once in the constructor.
        /// </summary>
        readonly float DefaultRefreshInterval;
        /// <summary>
        /// Real time at or after which RefreshIfDue refreshes again; stays 0 until a refresh
        /// schedules it.
        /// </summary>
        private float nextActiveCheck;

        public bool Enabled {
            get { return _enabled; }
            set {
                // Setting the same value skips the refresh.
                if(value == _enabled) return;
                _enabled = value;
                DoRefresh(true);
            }
        }

        public bool IsMouseAvailable {
            get { return _isMouseAvailable; }
        }

        public bool UseRealTimeRefresh {
            get { return _useRealTimeRefresh; }
            set {
                if(_useRealTimeRefresh == value) return;
                _useRealTimeRefresh = value;
                DoRefresh(true);
            }
        }

        public int MouseSpeed { get { return _mouseSpeed; } }

        /// <summary>
        /// Initialized before the constructor body runs and overwritten only by a refresh with
        /// real-time refresh turned on.
        /// </summary>
        private int _mouseSpeed = 10;

        public MousePreferences(bool enabled, float refreshInterval) {
            this._enabled = enabled;
            DefaultRefreshInterval = refreshInterval;

            // No next check is scheduled here, so the first RefreshIfDue while enabled refreshes
            // at once.
            DoRefresh(false);
        }

        public void RefreshIfDue() {
            if(!_enabled) return;
            // For example, with an interval of 2.0 and a refresh at real time 5.3, the next
            // refresh is due at 7.3.
            if(ReInput.realTime >= nextActiveCheck) {
                DoRefresh(true);
            }
        }

        void DoRefresh(bool scheduleNext) {
            // The speed query runs only with real-time refresh on, and that flag starts false.
            if(_useRealTimeRefresh) {
                NativeMouseApi.SystemParametersInfo(112u, 0u, ref _mouseSpeed, 0u);
            }
            // Availability is true only for a positive metric value.
            _isMouseAvailable = NativeMouseApi.GetSystemMetrics(MouseDeviceKinds.LNEjygjpDOELObkgtFNyfKBSupB) > 0;
            if(scheduleNext) {
                nextActiveCheck = ReInput.realTime + DefaultRefreshInterval;
            }
        }
    }
}
