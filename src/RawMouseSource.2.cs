/*
 * Turns Windows raw mouse events into per-update-loop mouse state that Rewired reads as a unified
 * mouse with three relative axes and five buttons. Events from ForwardMouseEvent are applied under
 * a lock to one MouseState per configured update loop, and UpdateInputData copies the state of the
 * loop chosen by SetUpdateLoop into a ControllerDataUpdater. Accumulated movement, scroll and
 * latched presses are cleared once per frame, after that copy or when the loop's update ends. A
 * shared RefreshGate periodically rereads a system metric that decides whether left and right
 * buttons swap indices, and focus changes can wipe all state.
 */
using UnityEngine;
using Rewired;
using System;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Config;
using Rewired.Data.Mapping;
using System.Runtime.InteropServices;

#pragma warning disable 1591

/// <summary>
/// Mouse source for Windows raw input. Collects device status data in a format
/// that can be written to a ControllerDataUpdater.
/// </summary>
internal class RawMouseSource : IDisposable, IUnifiedMouseSource {

    public InputSource SourceKind { get { return (InputSource)5; } }
    /// <summary>
    /// Built lazily on first access and cached, so every later read returns the same map instance.
    /// </summary>
    public HardwareControllerMap_Game ControllerMap {
        get {
            if(_hardwareControllerMap_unifiedMouse == null) {
                _hardwareControllerMap_unifiedMouse = CreateHardwareMap_hardwareControllerMap();
            }
            return _hardwareControllerMap_unifiedMouse;
        }
    }
    public int ButtonCount { get { return 5; } }
    public int AxisCount { get { return 3; } }
    private const int buttonCount_c = 5;
    private const int axisCount_c = 3;
    private const bool relativeSetEnabled_c = true;
    private const float relativeSetTime_c = 2.0f;

    /// <summary>
    /// Guards every MouseState read or write, because events can arrive through ForwardMouseEvent
    /// while the update side reads, expires or clears the same state.
    /// </summary>
    private readonly object _threadSafeLock = new object();

    private UpdateLoopType updateLoop;
    private IndexedDictionary<int, MouseState> updateLoops;
    private MouseState currentUpdateLoop;

    /// <summary>
    /// Number of MouseState entries created in the constructor; the loops in ForwardMouseEvent and
    /// ClearInternal use it as their index bound.
    /// </summary>
    private readonly int count;
    private HardwareControllerMap_Game _hardwareControllerMap_unifiedMouse;

    private RefreshGate _refreshGate;

    private bool _isPlaying;
    private bool _isDisposed;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="updateLoopSetting">Update loop setting.</param>
    public RawMouseSource(UpdateLoopSetting updateLoopSetting) {
        updateLoops = new IndexedDictionary<int, MouseState>();
        _refreshGate = new RefreshGate(relativeSetEnabled_c, relativeSetTime_c);
        MouseState u;
        // One MouseState is created per update loop type that the setting expands to, all sharing
        // the same RefreshGate, and the first one becomes the current loop until SetUpdateLoop
        // picks another.
        using(var temp = TempListPool.GetTList<UpdateLoopType>(3)) {
            var updateLoopList = temp.list;
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, updateLoopList);
            for(int i = 0; i < updateLoopList.Count; i++) {
                u = new MouseState(_refreshGate);
                updateLoops.Add((int)updateLoopList[i], u);
                if(currentUpdateLoop == null) currentUpdateLoop = u;
                count++;
            }
        }
        _isPlaying = ReInput.IsInputAllowed(ControllerType.Mouse);
        ReInput.ApplicationFocusChangedEvent += OnFocusChanged;
        ThreadSafeUnityInput.mouse.Monitor(true);
        ReInput.UpdateEndedEvent += OnUpdateEnded;
    }

    /// <summary>
    /// Switches which loop's state UpdateInputData reads, and on every call also lets the
    /// RefreshGate recheck its system metric once its interval has passed and re-reads whether
    /// mouse input is allowed.
    /// </summary>
    public void SetUpdateLoop(UpdateLoopType u) {
        if(u != updateLoop) {
            updateLoop = u;
            currentUpdateLoop = updateLoops.GetValue((int)u);
        }
        _refreshGate.RefreshIfDue();
        _isPlaying = ReInput.IsInputAllowed(ControllerType.Mouse);
    }

    /// <summary>
    /// Events are dropped while mouse input is not allowed; otherwise each event goes to every
    /// loop's state, so each loop sees all input no matter which loop is current.
    /// </summary>
    public void ForwardMouseEvent(RawMouseEvent ev) {
        if(!_isPlaying) return;
        lock(_threadSafeLock) {
            for(int i = 0; i < count; i++) {
                updateLoops[i].ApplyRawEvent(ev);
            }
        }
    }

    public void UpdateInputData(ControllerDataUpdater dataUpdater) {
        lock(_threadSafeLock) {
            currentUpdateLoop.WriteToUpdater(dataUpdater);
        }
    }

    /// <summary>
    /// Unlike OnFocusChanged, this clears all state on any focus change, gained or lost.
    /// </summary>
    public void OnApplicationFocusChanged(bool focus) {
        ClearInternal();
    }

    public void Clear() {
        ClearInternal();
    }

    /// <summary>
    /// State is cleared only when focus is lost and mouse input is no longer allowed; regaining
    /// focus only refreshes _isPlaying.
    /// </summary>
    private void OnFocusChanged(bool focus) {
        _isPlaying = ReInput.IsInputAllowed(ControllerType.Mouse);
        if(focus) return;
        if(_isPlaying) return;
        ClearInternal();
    }

    private void OnUpdateEnded(UpdateLoopType updateLoop) {
        lock(_threadSafeLock) {
            // Expiring the state of the loop whose update just ended clears its per-frame deltas
            // even when no updater read it this frame.
            updateLoops.GetValue((int)updateLoop).ExpireFrame();
        }
    }

    private void ClearInternal() {
        lock(_threadSafeLock) {
            for(int i = 0; i < count; i++) {
                updateLoops[i].ResetState();
            }
        }
    }

    private HardwareControllerMap_Game CreateHardwareMap_hardwareControllerMap() {

        const ControllerElementType buttonType = ControllerElementType.Button;
        const ControllerElementType axisType = ControllerElementType.Axis;

        var buttonIndexIds = new int[buttonCount_c];
        var axisIndexIds = new int[axisCount_c];
        var axisCalibrationData = new AxisCalibrationData[axisCount_c];
        var axisRange = new AxisRange[axisCount_c];
        var hardwareAxisInfo = new HardwareAxisInfo[axisCount_c];
        var hardwareButtonInfo = new HardwareButtonInfo[buttonCount_c];

        // Element order sets the types: indices 0 to 2 become axes and the rest buttons; indices
        // beyond the positive or negative name lists get an empty name.
        var elements = new ControllerElementIdentifier[Consts.rawInputUnifiedMouseElementNames.Count];
        for(int i = 0; i < elements.Length; i++) {
            elements[i] = new ControllerElementIdentifier(
                Consts.rawInputUnifiedMouseElementIdentifierIds[i], // id
                Consts.rawInputUnifiedMouseElementNames[i], // name
                i < Consts.rawInputUnifiedMouseAxisPositiveNames.Count ? Consts.rawInputUnifiedMouseAxisPositiveNames[i] : string.Empty, // positiveName
                i < Consts.rawInputUnifiedMouseAxisNegativeNames.Count ? Consts.rawInputUnifiedMouseAxisNegativeNames[i] : string.Empty, // negativeName
                i < 3 ? axisType : buttonType, // type
                true
                );
        }
        for(int i = 0; i < 3; i++) {
            axisIndexIds[i] = elements[i].id;
        }
        for(int i = 0; i < 5; i++) {
            // Button ids start after the three axis elements, so button 0 maps to element 3.
            buttonIndexIds[i] = elements[i + 3].id;
        }
        for(int i = 0; i < 3; i++) {
            axisCalibrationData[i] = AxisCalibrationData.Raw;
            axisRange[i] = AxisRange.Full;
            // Axes are marked relative with raw calibration and full range, matching the per-frame
            // deltas that MouseState writes.
            hardwareAxisInfo[i] = new HardwareAxisInfo(AxisCoordinateMode.Relative, false, SpecialAxisType.None);
        }
        for(int i = 0; i < 5; i++) {
            hardwareButtonInfo[i] = new HardwareButtonInfo();
        }
        return new HardwareControllerMap_Game(
            "Mouse",
            new HardwareControllerMapIdentifier(),
            elements,
            buttonIndexIds,
            axisIndexIds,
            axisCalibrationData,
            axisRange,
            hardwareAxisInfo,
            hardwareButtonInfo,
            null
            );
    }

    public Vector2 CursorPosition {
        get {
            return ThreadSafeUnityInput.mouse.mousePosition;
        }
    }

    #region IDisposable

    public void Dispose() {
        ReleaseResources(true);
        GC.SuppressFinalize(this);
    }

    ~RawMouseSource() {
        ReleaseResources(false);
    }

    /// <summary>
    /// Guarded by _isDisposed so a second call does nothing; the finalizer path only unsubscribes
    /// events and skips stopping the mouse monitor.
    /// </summary>
    protected virtual void ReleaseResources(bool disposing) {
        if(_isDisposed) return;
        ReInput.ApplicationFocusChangedEvent -= OnFocusChanged;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;
        if(disposing) {
            ThreadSafeUnityInput.mouse.Monitor(false);
        }
        _isDisposed = true;
    }

    #endregion

    /// <summary>
    /// Per-update-loop accumulator: movement and wheel add up between reads, buttonPressed holds
    /// the current down state, and buttonClicked latches any press until the next frame reset.
    /// </summary>
    private class MouseState {

        private const int buttonBufferSize_c = 5;
        /// <summary>
        /// A wheel delta of 240 adds 2 to the scroll value.
        /// </summary>
        private const int WHEEL_FACTOR = 120; // from WinUser.h
        private const int HWHEEL_FLAG = 2048;

        public uint buttonFlags;
        public uint buttonMask;
        public MousePositionMode positionMode;
        public float deltaX;
        public float deltaY;
        public float scrollDeltaY;
        public float scrollDeltaX;
        bool[] buttonPressed;
        bool[] buttonClicked;
        private RefreshGate _refreshGate;
        private uint _prevMoveFrame;

        public MouseState(RefreshGate windowsPrefs) {
            _refreshGate = windowsPrefs;
            buttonPressed = new bool[buttonBufferSize_c];
            buttonClicked = new bool[buttonBufferSize_c];
        }

        public void ApplyRawEvent(RawMouseEvent ev) {
            ButtonFlag flags = ev.buttonEvents;
            if(flags != 0) {
                if((flags & ButtonFlag.LeftButtonDown) != 0 || (flags & ButtonFlag.RightButtonDown) != 0) {
                    IntPtr appWindow = NativeMouseApi.GetApplicationWindow();
                    // The press bits are cleared only when the application window is in the
                    // foreground and the cursor lies on its frame rather than its client area.
                    if(NativeMouseApi.GetForegroundWindow() == appWindow && IsCursorInNonClientArea(appWindow)) {
                        // Presses on the window frame are ignored
                        flags &= ~ButtonFlag.LeftButtonDown;
                        flags &= ~ButtonFlag.RightButtonDown;
                    }
                }
                int flagBits = (int)flags;
                // When the gate is enabled and its metric is positive, the first down/up bit pair
                // goes to button 1 and the second to button 0, swapping left and right.
                if(_refreshGate.Enabled && _refreshGate.HasMouse) {
                    UpdateButton(1, flagBits, 1, 2);
                    UpdateButton(0, flagBits, 4, 8);
                } else {
                    UpdateButton(0, flagBits, 1, 2);
                    UpdateButton(1, flagBits, 4, 8);
                }
                UpdateButton(2, flagBits, 16, 32);
                UpdateButton(3, flagBits, 64, 128);
                UpdateButton(4, flagBits, 256, 512);
            }
            buttonFlags = ev.buttonFlags;
            buttonMask = ev.buttonMask;
            positionMode = ev.positionMode;
            // Non-relative position modes overwrite the deltas; relative mode adds half of each
            // delta and inverts Y, so an event with deltaX 10 and deltaY 4 adds 5 to deltaX and
            // subtracts 2 from deltaY.
            if(positionMode != 0) {
                deltaX = ev.deltaX;
                deltaY = ev.deltaY;
            } else {
                // Positive Y axis goes up
                deltaX += ev.deltaX * 0.5f;
                deltaY += ev.deltaY * 0.5f * -1f;
            }
            if((flags & ButtonFlag.Wheel) != 0) {
                scrollDeltaY += ev.wheelDelta / WHEEL_FACTOR;
                // Returning here means an event with both wheel flags set only adds to vertical
                // scroll.
                return;
            }
            if((flags & (ButtonFlag)HWHEEL_FLAG) != 0) {
                scrollDeltaX += ev.wheelDelta / WHEEL_FACTOR;
            }
        }

        /// <summary>
        /// Clears at most once per absolute frame: the first call in a new frame zeroes the
        /// accumulators and click latches, and later calls in that frame do nothing.
        /// </summary>
        void CheckReset() {
            if(_prevMoveFrame == ReInput.absFrame) return;
            deltaX = 0.0f;
            deltaY = 0.0f;
            scrollDeltaY = 0.0f;
            scrollDeltaX = 0.0f;
            Array.Clear(buttonClicked, 0, buttonBufferSize_c);
            _prevMoveFrame = ReInput.absFrame;
        }

        /// <summary>
        /// Only vertical scroll is written as an axis; a button reads as down if it is held or was
        /// pressed since the last reset, so a press and release between two reads still shows for
        /// one read.
        /// </summary>
        public void WriteToUpdater(ControllerDataUpdater dataUpdater) {
            float[] axes = dataUpdater.axisValues;
            axes[0] = deltaX;
            axes[1] = deltaY;
            axes[2] = scrollDeltaY;

            bool[] buttons = dataUpdater.buttonValues;
            for(int i = 0; i < buttonBufferSize_c; i++) {
                buttons[i] = buttonPressed[i] || buttonClicked[i];
            }
            // Resetting after the write means accumulated movement is reported once and then
            // starts fresh for the next frame.
            CheckReset();
        }

        public void ExpireFrame() {
            CheckReset();
        }

        /// <summary>
        /// Unlike CheckReset this also drops held buttons and the position mode, regardless of
        /// frame.
        /// </summary>
        public void ResetState() {
            deltaX = 0.0f;
            deltaY = 0.0f;
            buttonMask = 0;
            positionMode = MousePositionMode.Relative;
            scrollDeltaY = 0.0f;
            scrollDeltaX = 0.0f;
            Array.Clear(buttonPressed, 0, buttonBufferSize_c);
            Array.Clear(buttonClicked, 0, buttonBufferSize_c);
        }

        private ButtonTransition GetTransition(int currFlags, int downBit, int upBit) {
            // When both the down and up bits are set in one event the result is None, so the held
            // state stays unchanged.
            if((currFlags & downBit) == downBit) { // down flag set
                if((currFlags & upBit) == upBit) return ButtonTransition.None; // both flags set
                return ButtonTransition.Pressed;
            }
            if((currFlags & upBit) == upBit) return ButtonTransition.Released;
            return ButtonTransition.None;
        }

        private void UpdateButton(int index, int currFlags, int downBit, int upBit) {
            ButtonTransition transition = GetTransition(currFlags, downBit, upBit);
            // A held button only changes on Released and a free one only on Pressed, while any
            // Pressed also sets the click latch.
            if(buttonPressed[index]) {
                if(transition == ButtonTransition.Released) buttonPressed[index] = false;
            } else if(transition == ButtonTransition.Pressed) {
                buttonPressed[index] = true;
            }
            if(transition == ButtonTransition.Pressed) buttonClicked[index] = true;
        }

        private static bool IsCursorInNonClientArea(IntPtr window) {
            // If no input desktop can be opened the method reports false; the handle is only used
            // as this check and is closed at once.
            IntPtr desktop = NativeMouseApi.OpenInputDesktop(0u, false, 0u);
            if(desktop == IntPtr.Zero) return false;
            CloseDesktop(desktop);
            CursorPoint clientOrigin;
            if(!NativeMouseApi.ClientToScreen(window, out clientOrigin)) return false;
            CursorPoint cursor;
            if(!NativeMouseApi.GetCursorPos(out cursor)) return false;
            WindowBounds clientRect;
            if(!NativeMouseApi.GetClientRect(window, out clientRect)) return false;
            // Cursor coordinates are converted relative to the client origin so they can be
            // compared with the client rectangle, whose left and top are taken as zero.
            int x = cursor.x - clientOrigin.x;
            int y = cursor.y - clientOrigin.y;
            if(x >= 0 && y >= 0 && x <= clientRect.right && y <= clientRect.bottom) return false; // inside client area
            WindowBounds windowRect;
            if(!NativeMouseApi.GetWindowRect(window, out windowRect)) return false;
            // Reached only when the cursor is outside the client area, so true means it lies
            // within the window rectangle but outside the client area.
            return cursor.x >= windowRect.left && cursor.x <= windowRect.right && cursor.y >= windowRect.top && cursor.y <= windowRect.bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        private enum ButtonTransition : int {
            None = 0,
            Pressed = 1,
            Released = 2
        }
    }

    /// <summary>
    /// Caches system mouse settings, rereading them whenever Enabled or Active changes and, while
    /// enabled, at most once per refresh interval.
    /// </summary>
    private class RefreshGate {

        private const uint SPI_GETMOUSESPEED = 0x70;

        private bool _enabled;
        private bool _hasMouse;
        private bool _active;
        private readonly float _refreshInterval;
        private float _nextRefreshTime;
        /// <summary>
        /// Stays at 10 unless Active is set, because only Refresh with _active true overwrites it
        /// from the system.
        /// </summary>
        private int _pollInterval = 10;

        public bool Enabled {
            get {
                return _enabled;
            }
            set {
                if(value == _enabled) return;
                _enabled = value;
                Refresh(true);
            }
        }

        public bool HasMouse {
            get {
                return _hasMouse;
            }
        }

        public bool Active {
            get {
                return _active;
            }
            set {
                if(_active == value) return;
                _active = value;
                Refresh(true);
            }
        }

        public int PollInterval { get { return _pollInterval; } }

        public RefreshGate(bool enabled, float refreshInterval) {
            _enabled = enabled;
            _refreshInterval = refreshInterval;
            // The timer is not started here, so _nextRefreshTime keeps its default of zero and the
            // first RefreshIfDue call rereads the settings.
            Refresh(false);
        }

        public void RefreshIfDue() {
            if(!_enabled) return;
            if(ReInput.realTime < _nextRefreshTime) return;
            Refresh(true);
        }

        private void Refresh(bool resetTimer) {
            if(_active) {
                NativeMouseApi.SystemParametersInfo(SPI_GETMOUSESPEED, 0u, ref _pollInterval, 0u);
            }
            // A positive value for this metric is what ApplyRawEvent treats as a request to swap
            // the first two buttons.
            _hasMouse = NativeMouseApi.GetSystemMetrics(DeviceKind.SwapButton) > 0;
            // With the 2-second interval passed in by RawMouseSource, a refresh at realTime 10.5
            // makes the next due check succeed from 12.5 on.
            if(resetTimer) _nextRefreshTime = ReInput.realTime + _refreshInterval;
        }
    }
}
