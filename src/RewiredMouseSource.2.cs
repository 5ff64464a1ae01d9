/*
 * Turns raw mouse samples into per-update-loop axis and button values for a unified mouse
 * controller. Samples go into RecordSample, which fans each one out to one MouseUpdateState per
 * update loop that the configured loop setting selects. Each state accumulates movement, wheel
 * steps and button edges until UpdateInputData copies the current loop's state into a
 * ControllerDataUpdater; that call or the update-ended event then clears the per-frame deltas once
 * per ReInput frame. A single lock serializes sample recording against filling, flushing and
 * resets. A shared MouseRefreshTimer re-reads the system button-swap metric at an interval, and
 * focus, pause and disposal events reset or detach the state.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Config;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Internal;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils.Interfaces;
using UnityEngine;
using Joystick = Rewired.Joystick;
using Mouse = Rewired.Mouse;

internal class RewiredMouseSource : IDisposable, IUnifiedMouseSource
{
    /// <summary>
    /// Must match ButtonCount and the length of buttonIdArray in CreateHardwareControllerMap_Game;
    /// the button loops in MouseUpdateState also run to this count.
    /// </summary>
    private const int buttonCount = 5;
    private const int axisCount = 4;

    private const bool selectiveXAxisInversion = true;
    /// <summary>
    /// Passed to MouseRefreshTimer as its refresh interval, so the button-swap metric is re-read at
    /// most once every 2 units of ReInput.realTime.
    /// </summary>
    private const float defaultSensitivity = 2f;

    /// <summary>
    /// Holds one MouseUpdateState per update loop; Current is the set chosen by the last
    /// SetUpdateLoop call.
    /// </summary>
    private UpdateLoopDataSet<MouseUpdateState> _updateLoopData;
    private HardwareControllerMap_Game _controllerMap;
    private readonly MouseRefreshTimer _windowsPrefs;

    /// <summary>
    /// Gates RecordSample, and each event handler re-reads it from ReInput.IsInputAllowed, so
    /// samples are dropped while mouse input is not allowed.
    /// </summary>
    private bool _applicationHasFocus;
    /// <summary>
    /// The last focus value read by UpdateFocus, kept so the next read can report the change.
    /// </summary>
    private int _focusState;
    private bool _disposed;

    /// <summary>
    /// Guards every MouseUpdateState in _updateLoopData, because samples can be recorded while the
    /// update side fills, flushes or resets them.
    /// </summary>
    private readonly object _updateLock = new object();

    public RewiredMouseSource(UpdateLoopSetting updateLoopSetting)
    {
        // Runs before the timer and states exist, because it only touches _focusState.
        UpdateFocus();

        _windowsPrefs = new MouseRefreshTimer(true, defaultSensitivity);
        _updateLoopData = new UpdateLoopDataSet<MouseUpdateState>(updateLoopSetting);
        {
            using(var tempListWrapper = TempListPool.GetTList<UpdateLoopType>(3))
            {
                var updateLoopTypes = tempListWrapper.list;
                // Expands the flag setting into the individual loop types; index i of this list
                // becomes index i of _updateLoopData.
                EnumConverter.ToUpdateLoopTypes(updateLoopSetting, updateLoopTypes);
                for(var i = 0; i < updateLoopTypes.Count; i++)
                {
                    _updateLoopData[i] = new MouseUpdateState(
                        _windowsPrefs,
                        updateLoopTypes[i]
                    );
                }
            }
        }

        _applicationHasFocus = ReInput.IsInputAllowed(ControllerType.Mouse);
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        // Balanced by Monitor(false) in Dispose2, which only runs on explicit disposal and not
        // from the finalizer.
        ThreadSafeUnityInput.mouse.Monitor(true);
        ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
        ReInput.UpdateEndedEvent += OnReInputUpdateEnded;
    }

    /// <summary>
    /// Called at the start of each update loop: selects the state set that UpdateInputData reads,
    /// lets the timer re-read the swap metric if its interval has passed, and refreshes the focus
    /// gate.
    /// </summary>
    public void SetUpdateLoop(UpdateLoopType loop)
    {
        _updateLoopData.SetUpdateLoop(loop);
        _windowsPrefs.CheckRefreshDue();

        _applicationHasFocus = ReInput.IsInputAllowed(ControllerType.Mouse);
    }

    public void RecordSample(MouseSample sample)
    {
        // Read outside the lock, so a sample that arrives just as focus is lost may still be
        // recorded before the reset clears it.
        if (!_applicationHasFocus) return;

        lock(_updateLock)
        {
            var count = _updateLoopData.Count;
            for(int i = 0; i < count; i++)
            {
                _updateLoopData[i].RecordSample(sample);
            }
        }
    }

    public void OnSuspendChanged(bool newValue)
    {
        ResetData();
    }

    /// <summary>
    /// Resets all accumulated state only when the focus value went down, for example from 1 to 0,
    /// which gives -1.
    /// </summary>
    public void OnScrollChanged(bool newValue)
    {
        int updated = UpdateFocus();
        if(updated < 0) ResetData();
    }

    /// <summary>
    /// Returns the new focus value minus the previous one. A ConfigKey.MouseFocus value takes
    /// precedence; without it the value is 1 when the MousePresent metric is non-zero and 0
    /// otherwise.
    /// </summary>
    private int UpdateFocus()
    {
        var lastFocusState = _focusState;
        int focusState;

        if(WindowsInputSource.TryGetConfigValue(ConfigKey.MouseFocus, out focusState))
        {
            _focusState = focusState;
        }
        else _focusState = NativeMethods.GetSystemMetrics(KeyCode.MousePresent) == 0 ? 0 : 1;

        return _focusState - lastFocusState;
    }

    private void OnApplicationFocusChanged(bool value)
    {
        _applicationHasFocus = ReInput.IsInputAllowed(ControllerType.Mouse);
        // Only a focus loss can reset, and only when input is no longer allowed, so a loss while
        // background input stays allowed keeps the held buttons.
        if(!value)
        {
            if(!_applicationHasFocus) ResetData();
        }
    }

    private void OnEditorPauseChanged(bool pauseState)
    {
        // Do nothing. Editor pause still allows input
    }

    private void OnTimeScalePauseChanged(bool pauseState)
    {
        // Without a FixedUpdate set there is no fixedUpdateSetIndex entry to clear.
        if((ReInput.configVars.updateLoop & UpdateLoopSetting.FixedUpdate) == 0) return;

        _applicationHasFocus = ReInput.IsInputAllowed(ControllerType.Mouse);

        lock(_updateLock)
        {
            // Only movement, wheel and this-frame presses are dropped; held buttons survive the
            // pause change.
            _updateLoopData[_updateLoopData.fixedUpdateSetIndex].ClearFrameDeltas();
        }
    }

    private void OnReInputUpdateEnded(UpdateLoopType updateLoop)
    {
        lock(_updateLock)
        {
            // Clears the finished loop's deltas if UpdateInputData has not already done so this
            // frame; the frame check inside makes the second call a no-op.
            _updateLoopData.Get(updateLoop).Flush();
        }
    }

    private void ResetData()
    {
        lock(_updateLock)
        {
            var count = _updateLoopData.Count;
            for(int i = 0; i < count; i++)
            {
                _updateLoopData[i].Reset();
            }
        }
    }

    #region IUnifiedMouseSource Properties

    public InputSource SourceKind { get { return (InputSource)5; } }
    /// <summary>
    /// Built once on first access and then cached.
    /// </summary>
    public HardwareControllerMap_Game ControllerMap { get { if(_controllerMap == null) _controllerMap = CreateHardwareControllerMap_Game(); return _controllerMap; } }
    public int ButtonCount { get { return 5; } }
    public int AxisCount { get { return 4; } }
    public Vector2 Position { get { return ThreadSafeUnityInput.mouse.mousePosition; } }
    public Controller.Extension ControllerExtension { get { return null; } }

    #endregion

    #region UpdateInputData

    public void UpdateInputData(ControllerDataUpdater dataUpdater)
    {
        lock(_updateLock)
        {
            // Fills from the loop chosen by the last SetUpdateLoop and clears that loop's deltas
            // on the first fill of a new frame.
            _updateLoopData.Current.FillUpdateData(dataUpdater);
        }
    }

    public void Clear()
    {
        ResetData();
    }

    #endregion

    #region Controller Map

    /// <summary>
    /// Builds the game controller map from the shared element identifier list. Axis and button ids
    /// are taken in list order, so the list may hold at most 4 axes and 5 buttons; more would
    /// overflow the fixed-size id arrays.
    /// </summary>
    private HardwareControllerMap_Game CreateHardwareControllerMap_Game()
    {
        var elementIdentifiers = new ControllerElementIdentifier[Consts.rawInputUnifiedMouseElementIdentifiers.Count];
        for(int i = 0; i < elementIdentifiers.Length; i++)
        {
            elementIdentifiers[i] = new ControllerElementIdentifier(Consts.rawInputUnifiedMouseElementIdentifiers[i]);
        }

        // Buttons
        var buttonIdArray = new int[5];
        var axisIdArray = new int[4];
        int _buttonCount = 0;
        int _axisCount = 0;
        for(int i = 0; i < elementIdentifiers.Length; i++)
        {
            if(elementIdentifiers[i].elementType == ControllerElementType.Axis)
            {
                axisIdArray[_axisCount++] = elementIdentifiers[i].id;
            }
            else if(elementIdentifiers[i].elementType == ControllerElementType.Button)
            {
                buttonIdArray[_buttonCount++] = elementIdentifiers[i].id;
            }
        }

        // Axes
        var axisCalibrationDataArray = new AxisCalibrationData[axisCount];
        var axisRangeArray = new AxisRange[axisCount];
        var axisInfoArray = new HardwareAxisInfo[axisCount];
        var buttonInfoArray = new HardwareButtonInfo[buttonCount];

        // Axes 0 and 1 get sensitivity 100 and the rest keep 2; all of them are relative,
        // raw-calibrated and full-range.
        for(int i = 0; i < axisCount; i++)
        {
            var sensitivity = 2f;
            switch(i)
            {
                case 0:
                case 1:
                    sensitivity = 100;
                    break;
                default:
                    break;
            }
            axisInfoArray[i] = new HardwareAxisInfo(AxisCoordinateMode.Relative, false, sensitivity, SpecialAxisType.None);
            axisCalibrationDataArray[i] = AxisCalibrationData.Raw;
            axisRangeArray[i] = AxisRange.Full;
        }

        for(int i = 0; i < buttonCount; i++)
        {
            buttonInfoArray[i] = new HardwareButtonInfo();
        }

        return new HardwareControllerMap_Game(
            "Mouse",
            default(HardwareControllerMapIdentifier),
            elementIdentifiers,
            buttonIdArray,
            axisIdArray,
            axisCalibrationDataArray,
            axisRangeArray,
            axisInfoArray,
            buttonInfoArray,
            null
        );
    }

    #endregion

    #region IDisposable Members

    public void Dispose()
    {
        Dispose2(true);
        GC.SuppressFinalize(this);
    }

    ~RewiredMouseSource()
    {
        Dispose2(false);
    }

    /// <summary>
    /// Repeat calls return at once through _disposed. Event handlers are detached even from the
    /// finalizer, while the mouse monitor is released only on explicit disposal.
    /// </summary>
    protected virtual void Dispose2(bool disposing)
    {
        if(_disposed)
        {
            return;
        }

        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;
        ReInput.UpdateEndedEvent -= OnReInputUpdateEnded;

        if(disposing)
        {
            ThreadSafeUnityInput.mouse.Monitor(false);
        }

        _disposed = true;
    }

    #endregion

    #region MouseUpdateState

    /// <summary>
    /// Accumulated mouse state for one update loop. Position and wheel values are deltas summed
    /// since the last clear, held buttons persist until a release edge, and _frameButtonDownStates
    /// latches presses until the frame's deltas are cleared.
    /// </summary>
    private class MouseUpdateState
    {
        private const int wheelDelta = 120;
        private const int horizontalWheelFlag = 2048;
        private const int leftButtonDownFlag = 0x1;
        private const int rightButtonDownFlag = 0x4;

        private enum ButtonEdge
        {
            None = 0,
            Pressed = 1,
            Released = 2
        }

        public readonly UpdateLoopType LoopType;
        public uint RawScrollX;
        public uint RawScrollY;
        public MouseStateFlags StateFlags;
        public float PositionX;
        public float PositionY;
        public float WheelX;
        public float WheelY;

        private bool[] _buttonStates;
        private bool[] _frameButtonDownStates;

        private readonly MouseRefreshTimer _windowsPrefs;

        /// <summary>
        /// ReInput.absFrame of the last clear, so deltas are cleared at most once per frame
        /// whichever of FillUpdateData or Flush runs first.
        /// </summary>
        private uint _lastUpdate;
        private int _lastScreenX;
        private int _lastScreenY;
        /// <summary>
        /// False until the first absolute sample seeds _lastScreenX and _lastScreenY, so that
        /// sample contributes a zero delta instead of a jump from 0,0.
        /// </summary>
        private bool _hasScreenPosition;

        public MouseUpdateState(MouseRefreshTimer windowsPrefs, UpdateLoopType updateLoop)
        {
            _windowsPrefs = windowsPrefs;
            LoopType = updateLoop;
            _buttonStates = new bool[buttonCount];
            _frameButtonDownStates = new bool[buttonCount];
        }

        public void RecordSample(MouseSample sample)
        {
            MouseButtonFlags buttonFlags = sample.ButtonFlags;

            // buttons
            if(buttonFlags != 0)
            {
                // The window frame test costs several native calls, so it only runs when a 0x1 or
                // 0x4 down bit is present.
                if((buttonFlags & (MouseButtonFlags.LeftButtonDown | MouseButtonFlags.RightButtonDown)) != 0)
                {
                    IntPtr foregroundWindow = NativeMethods.GetForegroundWindow();
                    if(NativeMethods.GetActiveWindow() == foregroundWindow && IsCursorOverWindowFrame(foregroundWindow))
                    {
                        // Presses on the window frame are not game input
                        buttonFlags &= ~(MouseButtonFlags)leftButtonDownFlag;
                        buttonFlags &= ~(MouseButtonFlags)rightButtonDownFlag;
                    }
                }

                int flags = (int)buttonFlags;
                // When the timer is enabled and the swap metric is positive, the 1/2 bit pair
                // drives button 1 and the 4/8 pair drives button 0; otherwise they map straight
                // across.
                if(_windowsPrefs.IsEnabled && _windowsPrefs.HasFocus)
                {
                    // Primary and secondary buttons are swapped in the system settings
                    RefreshButtonState(1, flags, 1, 2);
                    RefreshButtonState(0, flags, 4, 8);
                }
                else
                {
                    RefreshButtonState(0, flags, 1, 2);
                    RefreshButtonState(1, flags, 4, 8);
                }
                RefreshButtonState(2, flags, 16, 32);
                RefreshButtonState(3, flags, 64, 128);
                RefreshButtonState(4, flags, 256, 512);
            }

            RawScrollX = sample.RawScrollX;
            RawScrollY = sample.RawScrollY;

            // movement
            StateFlags = sample.StateFlags;
            // Zero flags mean relative motion: a sample of (10, 6) adds 5 to PositionX and -3 to
            // PositionY, so Y is flipped and both axes are halved.
            if(StateFlags == 0)
            {
                // relative movement
                PositionX += sample.PositionX * 0.5f;
                PositionY += sample.PositionY * 0.5f * -1f;
            }
            else if((StateFlags & MouseStateFlags.MoveAbsolute) == 0)
            {
                // Non-zero flags without MoveAbsolute overwrite the position instead of
                // accumulating it.
                PositionX = sample.PositionX;
                PositionY = sample.PositionY;
            }
            else
            {
                // absolute position, normalized to 0-65535 over the screen
                bool virtualDesktop = (StateFlags & MouseStateFlags.VirtualDesktop) != 0;
                int screenWidth = NativeMethods.GetSystemMetrics(virtualDesktop ? KeyCode.VirtualScreenWidth : KeyCode.ScreenWidth);
                int screenHeight = NativeMethods.GetSystemMetrics(virtualDesktop ? KeyCode.VirtualScreenHeight : KeyCode.ScreenHeight);
                // On a 1920-pixel-wide screen a sample X of 65535 maps to 1920 and 0 maps to 0; Y
                // is flipped through 65535 - PositionY before scaling.
                int screenX = (int)(sample.PositionX / 65535f * screenWidth);
                int screenY = (int)((65535f - sample.PositionY) / 65535f * screenHeight);

                if(!_hasScreenPosition)
                {
                    _lastScreenX = screenX;
                    _lastScreenY = screenY;
                    _hasScreenPosition = true;
                }

                // Only the change in screen pixels since the previous absolute sample is added,
                // halved like the relative case.
                PositionX += (screenX - _lastScreenX) * 0.5f;
                PositionY += (screenY - _lastScreenY) * 0.5f;
                _lastScreenX = screenX;
                _lastScreenY = screenY;
            }

            // wheel
            if(sample.WheelDelta == 0) return;

            int wheelSteps;
            // A delta of 250 gives 250 / 120 = 2 steps by integer division; anything smaller than
            // 120, such as -40, still gives one step of its sign (-1).
            if(MathTools.Abs(sample.WheelDelta) >= wheelDelta) wheelSteps = sample.WheelDelta / wheelDelta;
            else wheelSteps = MathTools.Sign(sample.WheelDelta);

            if((buttonFlags & MouseButtonFlags.VerticalWheel) != 0)
            {
                WheelX += wheelSteps;
            }
            else if((buttonFlags & (MouseButtonFlags)horizontalWheelFlag) != 0)
            {
                WheelY += wheelSteps;
            }
        }

        public void FillUpdateData(ControllerDataUpdater dataUpdater)
        {
            float[] values = dataUpdater.axisValues;

            values[0] = PositionX;
            values[1] = PositionY;
            values[2] = WheelX;
            values[3] = WheelY;

            bool[] buttonValues = dataUpdater.buttonValues;
            for(var i = 0; i < buttonCount; i++)
            {
                // A button reads as down if it is held or was pressed earlier this frame, so a
                // press and release in separate samples within one frame still shows up for a
                // frame.
                buttonValues[i] = _buttonStates[i] || _frameButtonDownStates[i];
            }

            // Clears only if this frame has not been cleared yet, so a second fill in the same
            // frame returns the same values.
            ClearIfNewFrame();
        }

        public void Flush()
        {
            ClearIfNewFrame();
        }

        private void ClearIfNewFrame()
        {
            if(_lastUpdate != ReInput.absFrame)
            {
                ClearFrameDeltas();
                _lastUpdate = ReInput.absFrame;
            }
        }

        /// <summary>
        /// Unlike ClearFrameDeltas, also drops held buttons, state flags and the absolute-position
        /// seed, so the next absolute sample starts with a zero delta.
        /// </summary>
        public void Reset()
        {
            PositionX = 0;
            PositionY = 0;
            RawScrollY = 0;
            StateFlags = MouseStateFlags.None;
            WheelX = 0;
            WheelY = 0;
            Array.Clear(_buttonStates, 0, buttonCount);
            Array.Clear(_frameButtonDownStates, 0, buttonCount);
            _hasScreenPosition = false;
        }

        public void ClearFrameDeltas()
        {
            PositionX = 0;
            PositionY = 0;
            WheelX = 0;
            WheelY = 0;
            Array.Clear(_frameButtonDownStates, 0, buttonCount);
        }

        private bool IsButtonDown(int buttonFlags, int mask1, int mask2)
        {
            // Down flag set without the matching up flag
            return ((buttonFlags & mask1) == mask1) && ((buttonFlags & mask2) != mask2) ? true : false;
        }

        /// <summary>
        /// mask1 is the down bit and mask2 the up bit. Both set in one sample, for example flags 3
        /// with masks 1 and 2, yields None, so a press and release reported together change
        /// nothing.
        /// </summary>
        private ButtonEdge ButtonDownState(int buttonFlags, int mask1, int mask2)
        {
            if((buttonFlags & mask1) == mask1) // down
            {
                if((buttonFlags & mask2) == mask2) // down and up in the same sample
                {
                    return ButtonEdge.None;
                }

                return ButtonEdge.Pressed;
            }
            if((buttonFlags & mask2) == mask2) return ButtonEdge.Released; // up only
            return ButtonEdge.None;
        }

        private void RefreshButtonState(int buttonIndex, int mouseFlags, int mask1, int mask2)
        {
            var state = ButtonDownState(mouseFlags, mask1, mask2);
            // Held state only changes on an edge, so a sample with neither bit for this button
            // leaves it as it was.
            if(_buttonStates[buttonIndex])
            {
                if(state == ButtonEdge.Released) _buttonStates[buttonIndex] = false;
            }
            else if(state == ButtonEdge.Pressed) _buttonStates[buttonIndex] = true;
            // The press latch is set on every Pressed edge even if the button was already held,
            // and is cleared only by ClearFrameDeltas or Reset.
            if(state == ButtonEdge.Pressed) _frameButtonDownStates[buttonIndex] = true;
        }

        #region Click Events

        [DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        /// <summary>
        /// Reports whether the cursor is inside the window rectangle but outside its client area.
        /// With client origin (100, 50), a cursor at (90, 60) gives clientX -10, outside the client
        /// area, and it then counts as frame if it lies within the window rectangle, bounds
        /// included. Every failed native call returns false.
        /// </summary>
        private static bool IsCursorOverWindowFrame(IntPtr window)
        {
            // Opening the input desktop only checks that it can be accessed; the handle is closed
            // again at once and not used further.
            IntPtr desktop = NativeMethods.OpenInputDesktop(0u, false, 0u);
            if(desktop == IntPtr.Zero) return false;
            CloseDesktop(desktop);

            ScreenPoint clientOrigin;
            if(!NativeMethods.GetClientOrigin(window, out clientOrigin)) return false;

            ScreenPoint cursor;
            if(!NativeMethods.GetCursorPos(out cursor)) return false;

            ScreenRect clientRect;
            if(!NativeMethods.GetClientRect(window, out clientRect)) return false;

            int clientX = cursor.PositionX - clientOrigin.PositionX;
            int clientY = cursor.PositionY - clientOrigin.PositionY;
            bool insideClientArea = clientX >= 0 && clientY >= 0 && clientX <= clientRect.Right && clientY <= clientRect.Bottom;
            if(insideClientArea) return false;

            ScreenRect windowRect;
            if(!NativeMethods.GetWindowRect(window, out windowRect)) return false;

            if(cursor.PositionX < windowRect.Left || cursor.PositionX > windowRect.Right) return false;
            if(cursor.PositionY < windowRect.Top) return false;
            return cursor.PositionY <= windowRect.Bottom;
        }

        #endregion
    }

    #endregion

    #region class MouseRefreshTimer

    /// <summary>
    /// Caches the system button-swap metric and, while active, the mouse speed, re-reading them
    /// when a setter changes a value or when CheckRefreshDue finds the interval has passed.
    /// </summary>
    private class MouseRefreshTimer
    {
        private bool _selectiveCursorAcceleration;
        private bool _invertMouseXAxis;
        private bool _isActive;
        private readonly float _refreshInterval;
        private double _checkTime;

        public bool IsEnabled
        {
            get { return _selectiveCursorAcceleration; }
            set
            {
                if(value == _selectiveCursorAcceleration) return;
                _selectiveCursorAcceleration = value;
                Refresh(true);
            }
        }

        public bool HasFocus
        {
            // Returns the cached SwapButton system metric, true when that metric is positive.
            get { return _invertMouseXAxis; }
        }

        public bool IsActive
        {
            get { return _isActive; }
            set { if(_isActive == value) return;
                _isActive = value;
                Refresh(true);
            }
        }

        /// <summary>
        /// Returns the mouse speed read by the last Refresh while active, or 10 if it was never
        /// read.
        /// </summary>
        public int PollRate { get { return _mouseSenstivity; } }

        private int _mouseSenstivity = 10;

        public MouseRefreshTimer(bool enabled, float refreshInterval)
        {
            _selectiveCursorAcceleration = enabled;
            _refreshInterval = refreshInterval;
            // Passes false, so _checkTime stays 0 and the first CheckRefreshDue call with the
            // timer enabled refreshes at once.
            Refresh(false);
        }

        public void CheckRefreshDue()
        {
            // While disabled the cached values are left as they are and no further checks are
            // scheduled.
            if(!_selectiveCursorAcceleration)
            {
                // Stop checking
                return;
            }
            if(ReInput.realTime < _checkTime) return; // interval hasn't passed yet
            Refresh(true); // check for change
        }

        private void Refresh(bool checkForChange)
        {
            if(_isActive)
            {
                // SPI_GETMOUSESPEED
                NativeMethods.SystemParametersInfo(112u, 0u, ref _mouseSenstivity, 0u);
            }
            _invertMouseXAxis = NativeMethods.GetSystemMetrics(KeyCode.SwapButton) > 0;
            // A refresh without checkForChange does not schedule the next check.
            if(!checkForChange) return;
            _checkTime = ReInput.realTime + _refreshInterval;
        }
    }
    #endregion
}
