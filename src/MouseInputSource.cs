/*
 * Turns raw mouse messages into axis and button values for a unified mouse controller, one state
 * per update loop. The constructor creates a MouseLoopState for each update loop named by the
 * setting, all sharing one InputThrottle, and hooks focus and update-end events. ProcessInput
 * pushes every message into the loop states under a lock. UpdateInputData writes the active loop's
 * state into a ControllerDataUpdater. Per-frame deltas are cleared at most once per absolute
 * frame, either by that write or by the update-end handler. SetUpdateLoopType picks the active
 * state and refreshes the throttled button-swap check, and the controller map of three axes
 * followed by five buttons is built lazily on first access.
 */
using System;
using Rewired;
using Rewired.Interfaces;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Config;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using UnityEngine;

internal class MouseInputSource : IDisposable, IUnifiedMouseSource
{
    /// <summary>
    /// Buttons sit after the axes in the element list, so button i is element i + mouseAxisCount;
    /// see BuildController.
    /// </summary>
    private const int mouseButtonCount = 5;
    /// <summary>
    /// Axes 0, 1 and 2 carry horizontal motion, vertical motion and vertical wheel, matching
    /// WriteControllerData.
    /// </summary>
    private const int mouseAxisCount = 3;

    private UpdateLoopType _updateLoop;
    /// <summary>
    /// Keyed by the integer value of each UpdateLoopType produced from the setting, so each loop
    /// keeps its own frame-scoped deltas and press latches.
    /// </summary>
    private IndexedDictionary<int, MouseLoopState> _updateLoopRuntimeData;
    /// <summary>
    /// State read by UpdateInputData; starts as the first loop's state and is replaced only when
    /// SetUpdateLoopType sees a different loop type.
    /// </summary>
    private MouseLoopState activeLoopData;
    /// <summary>
    /// Number of loop states created by the constructor; ProcessInput and ClearAllData iterate this
    /// many entries.
    /// </summary>
    private readonly int updateLoopCount;
    private HardwareControllerMap_Game _hardwareControllerMap;
    /// <summary>
    /// One throttle shared by every loop state, so all loops agree on whether the first two buttons
    /// are swapped.
    /// </summary>
    private InputThrottle windowsPrefs;
    /// <summary>
    /// Cached permission for mouse input, refreshed in SetUpdateLoopType and on focus changes;
    /// ProcessInput drops messages while it is false.
    /// </summary>
    private bool isInputAllowed;
    /// <summary>
    /// Lock object guarding the loop states across message intake, per-update writes, end-of-update
    /// clearing and resets.
    /// </summary>
    private readonly object _data = new object();

    #region Constructors

    public MouseInputSource(UpdateLoopSetting updateLoopSetting)
    {
        this._updateLoopRuntimeData = new IndexedDictionary<int, MouseLoopState>();
        // Its constructor reads the swap setting without scheduling a refresh, so nextRefreshTime
        // stays 0 and the first UpdateThrottle call at nonnegative realtime reads it again.
        this.windowsPrefs = new InputThrottle(true, 2f);

        using(var loops = TempListPool.GetTList<UpdateLoopType>(3)) {
            var loopList = loops.list;
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, loopList);
            for(int i = 0; i < loopList.Count; i++) {
                var loopData = new MouseLoopState(this.windowsPrefs);
                _updateLoopRuntimeData.Add((int)loopList[i], loopData);
                if(this.activeLoopData == null) this.activeLoopData = loopData;
                this.updateLoopCount++;
            }
        }
        this.isInputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        ReInput.ApplicationFocusChangedEvent += HandleApplicationFocusChanged;
        // Dispose turns monitoring off again, but the finalizer path does not.
        ThreadSafeUnityInput.mouse.Monitor(true);
        ReInput.UpdateEndedEvent += OnUpdateEnded;
    }

    #endregion

    #region Public Methods

    public void SetUpdateLoopType(UpdateLoopType updateLoop)
    {
        // Switching the active state resets neither state; each keeps its own accumulated deltas
        // and latched buttons.
        if(updateLoop != this._updateLoop) {
            this._updateLoop = updateLoop;

            this.activeLoopData = this._updateLoopRuntimeData.GetValue((int)updateLoop);
        }

        // Rate-limited: the swap setting is re-read at most once per refresh interval of realtime.
        this.windowsPrefs.UpdateThrottle();
        this.isInputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
    }

    public void ProcessInput(MessageParamsItem paramsItem)
    {
        if(!this.isInputAllowed) return;
        lock(this._data) {
            for(int i = 0; i < this.updateLoopCount; i++) {
                // Every loop state receives the same message, so each loop accumulates it
                // independently until its own frame clear.
                this._updateLoopRuntimeData[i].ApplyEvent(paramsItem);
            }
        }
    }

    public void OnApplicationFocusChanged(bool hasFocus)
    {
        ClearAllData();
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// On losing focus, state is cleared only when mouse input is then blocked; otherwise held
    /// buttons stay down.
    /// </summary>
    private void HandleApplicationFocusChanged(bool isFocused)
    {
        this.isInputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        if(isFocused) return;
        if(!this.isInputAllowed) { // clear data if input device blocked
            ClearAllData();
        }
    }

    /// <summary>
    /// Runs at the end of each update loop and clears that loop's per-frame deltas and press
    /// latches, unless they were already cleared in this absolute frame.
    /// </summary>
    private void OnUpdateEnded(UpdateLoopType updateLoop)
    {
        lock(this._data) {
            this._updateLoopRuntimeData.GetValue((int)updateLoop).FinishUpdate();
        }
    }

    private void ClearAllData()
    {
        lock(_data) {
            for(int i = 0; i < this.updateLoopCount; i++) {
                this._updateLoopRuntimeData[i].ResetState();
            }
        }
    }
    #endregion

    #region Interface Implementation

    #region Properties

    public InputSource Source { get { return InputSource.Mouse; } }

    public HardwareControllerMap_Game ControllerMap {
        get {
            // Built on first access and cached for the life of the source.
            if(this._hardwareControllerMap == null) this._hardwareControllerMap = BuildController();
            return this._hardwareControllerMap;
        }
    }

    public int ButtonCount { get { return mouseButtonCount; } }
    public int AxisCount { get { return mouseAxisCount; } }

    public Vector2 Position { get { return ThreadSafeUnityInput.mouse.mousePosition; } }

    #endregion

    #region Methods

    public void UpdateInputData(ControllerDataUpdater dataUpdater)
    {
        lock(this._data) {
            // Only the active loop's state is written, and the write also triggers that state's
            // per-frame clear.
            this.activeLoopData.WriteControllerData(dataUpdater);
        }
    }

    public void Clear()
    {
        ClearAllData();
    }
    #endregion

    #endregion

    #region Private Methods

    private HardwareControllerMap_Game BuildController()
    {
        // Elements at indices below mouseAxisCount become axes and the rest buttons; the order
        // arrays below need at least mouseAxisCount + mouseButtonCount names.
        var elements = new ControllerElementIdentifier[Consts.rawInputUnifiedMouseElementNames.Count];
        for(int i = 0; i < elements.Length; i++) {
            ControllerElementType elementType = i < mouseAxisCount ? ControllerElementType.Axis : ControllerElementType.Button;
            elements[i] = new ControllerElementIdentifier(
                Consts.rawInputUnifiedMouseElementIdentifierIds[i], 
                Consts.rawInputUnifiedMouseElementNames[i], 
                i < Consts.rawInputUnifiedMouseAxisPositiveNames.Count ? Consts.rawInputUnifiedMouseAxisPositiveNames[i] : string.Empty, 
                i < Consts.rawInputUnifiedMouseAxisNegativeNames.Count ? Consts.rawInputUnifiedMouseAxisNegativeNames[i] : string.Empty, 
                elementType, 
                true
            );
        }

        AxisCalibrationData[] axisCalibrationDefaults = new AxisCalibrationData[mouseAxisCount];
        AxisRange[] axisRanges = new AxisRange[mouseAxisCount];
        for(int i = 0; i < axisCalibrationDefaults.Length; i++) {
            axisCalibrationDefaults[i] = AxisCalibrationData.Raw;
            axisRanges[i] = AxisRange.Full;
        }

        var axisInfo = new HardwareAxisInfo[mouseAxisCount];
        for(int i = 0; i < axisInfo.Length; i++) {
            // Relative coordinate mode matches the per-frame deltas written as axis values.
            axisInfo[i] = new HardwareAxisInfo(AxisCoordinateMode.Relative, false, SpecialAxisType.None);
        }

        var buttonInfo = new HardwareButtonInfo[mouseButtonCount];
        for(int i = 0; i < buttonInfo.Length; i++) {
            buttonInfo[i] = new HardwareButtonInfo();
        }

        int[] buttonIdOrder = new int[mouseButtonCount];
        for(int i = 0; i < buttonIdOrder.Length; i++) {
            // Buttons follow the axes, so with three axes button 0 takes elements[3] and button 4
            // takes elements[7].
            buttonIdOrder[i] = elements[i + mouseAxisCount].id;
        }

        int[] axisIdOrder = new int[mouseAxisCount];
        for(int i = 0; i < axisIdOrder.Length; i++) {
            axisIdOrder[i] = elements[i].id;
        }

        return new HardwareControllerMap_Game("Mouse", new HardwareControllerMapIdentifier(), elements, 
            buttonIdOrder, axisIdOrder, axisCalibrationDefaults, axisRanges, axisInfo, buttonInfo, null);
    }
    #endregion

    #region IDisposable Implementation

    public void Dispose()
    {
        Dispose6(true);
        GC.SuppressFinalize(this);
    }

    ~MouseInputSource()
    {
        Dispose6(false);
    }

    private bool _isDisposed;

    /// <summary>
    /// Unsubscribing runs on both paths and a second call returns early; Monitor(false) runs only
    /// on explicit Dispose.
    /// </summary>
    protected virtual void Dispose6(bool disposing)
    {
        if(this._isDisposed) return;
        ReInput.ApplicationFocusChangedEvent -= HandleApplicationFocusChanged;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;
        if(disposing) {
            ThreadSafeUnityInput.mouse.Monitor(false);
        }
        this._isDisposed = true;
    }

    #endregion

    #region Nested Types

    /// <summary>
    /// Per-loop mouse state: accumulated motion and wheel deltas, current button states, and
    /// per-frame press latches cleared by Update.
    /// </summary>
    private class MouseLoopState
    {
        private const int horizontalWheelFlag = 2048;
        /// <summary>
        /// WheelData is divided by this, so 240 becomes 2 notches and -120 becomes -1.
        /// </summary>
        private const int wheelDeltaPerNotch = 120;

        public uint Timestamp;
        public uint WheelCount;
        public MouseMoveMode Direction;
        public float DeltaX;
        public float DeltaY;
        public float WheelDelta;
        public float HorizontalWheelDelta;
        
        private bool[] buttonsCurrent;
        private bool[] buttonsPrev;
        private InputThrottle windowsPrefs;
        /// <summary>
        /// Value of ReInput.absFrame at the last per-frame clear; Update skips clearing while it
        /// matches.
        /// </summary>
        private uint buttonsChangedFrame;

        public MouseLoopState(InputThrottle windowsPrefs)
        {
            this.windowsPrefs = windowsPrefs;

            this.buttonsCurrent = new bool[mouseButtonCount];
            this.buttonsPrev = new bool[mouseButtonCount];
        }

        public void ApplyEvent(MessageParamsItem item)
        {
            ControlFlags flags = item.Flags;

            if(flags != ControlFlags.None) {
                // LeftButtonDown and RightButtonDown are the press flags. Only presses are filtered
                // here; releases still pass, so a held button can still go up.
                if((flags & ControlFlags.LeftButtonDown) != 0 || (flags & ControlFlags.RightButtonDown) != 0) {
                    // Ignore presses made on the window frame
                    IntPtr hwnd = KeyCodeConverter.GetActiveWindow();
                    // Presses are stripped only when the active window is also the foreground
                    // window and the cursor is on its frame; any failed native query counts as not
                    // on the frame, which keeps the press.
                    if(KeyCodeConverter.GetForegroundWindow() == hwnd && IsCursorOnWindowFrame(hwnd)) {
                        flags &= ~ControlFlags.LeftButtonDown;
                        flags &= ~ControlFlags.RightButtonDown;
                    }
                }

                // Bit pairs are press then release: 1/2 and 4/8 for the first two buttons, then
                // 16/32, 64/128 and 256/512 for buttons 2 to 4.
                int winButtons = (int)flags;
                // With the system swap metric set, the 1/2 pair drives button 1 and the 4/8 pair
                // drives button 0; otherwise the mapping is straight.
                if(this.windowsPrefs.Enabled && this.windowsPrefs.InputAllowed) {
                    SetButton(1, winButtons, 1, 2);
                    SetButton(0, winButtons, 4, 8);
                } else {
                    SetButton(0, winButtons, 1, 2);
                    SetButton(1, winButtons, 4, 8);
                }
                SetButton(2, winButtons, 16, 32);
                SetButton(3, winButtons, 64, 128);
                SetButton(4, winButtons, 256, 512);
            }

            this.Timestamp = item.Timestamp;
            this.WheelCount = item.WheelCount;
            this.Direction = item.Direction;

            // A non-default direction replaces the deltas with the message's values. The default
            // direction adds half of each delta with Y negated, so DeltaX 10 and DeltaY 10 add 5
            // and -5.
            if(this.Direction != default(MouseMoveMode)) {
                this.DeltaX = item.DeltaX;
                this.DeltaY = item.DeltaY;
            } else {
                this.DeltaX += item.DeltaX * 0.5f;
                this.DeltaY += item.DeltaY * 0.5f * -1f;
            }

            // Vertical wheel takes precedence, so a message carrying both wheel bits counts only
            // toward WheelDelta.
            if((flags & ControlFlags.VerticalWheel) != 0) {
                this.WheelDelta += item.WheelData / wheelDeltaPerNotch;
            } else if(((int)flags & horizontalWheelFlag) != 0) {
                this.HorizontalWheelDelta += item.WheelData / wheelDeltaPerNotch;
            }
        }

        public void WriteControllerData(ControllerDataUpdater dataUpdater)
        {
            var axes = dataUpdater.axisValues;
            axes[0] = this.DeltaX;
            axes[1] = this.DeltaY;
            axes[2] = this.WheelDelta;

            var buttons = dataUpdater.buttonValues;
            for(int i = 0; i < mouseButtonCount; i++) {
                // A latched press keeps the button reported down for this read even if it was
                // released since, for example a click pressed and released between two reads.
                buttons[i] = this.buttonsCurrent[i] || this.buttonsPrev[i];
            }

            // Clearing after the write consumes deltas and latches; a second write in the same
            // absolute frame reports only what arrived since, because Update then does nothing.
            Update();
        }

        public void FinishUpdate()
        {
            Update();
        }

        /// <summary>
        /// Unlike Update, this also clears current button states and the wheel count, so held
        /// buttons read as released; Timestamp and buttonsChangedFrame are left as they were.
        /// </summary>
        public void ResetState()
        {
            this.DeltaX = 0f;
            this.DeltaY = 0f;
            this.WheelCount = 0;
            this.Direction = MouseMoveMode.Relative;
            this.WheelDelta = 0f;
            this.HorizontalWheelDelta = 0f;
            Array.Clear(this.buttonsCurrent, 0, mouseButtonCount);
            Array.Clear(this.buttonsPrev, 0, mouseButtonCount);
        }

        #region Private Methods

        private void Update()
        {
            // Prevents a second clear in one absolute frame when both WriteControllerData and
            // FinishUpdate run.
            if(this.buttonsChangedFrame == ReInput.absFrame) return;

            // clear states on new frame
            this.DeltaX = 0f;
            this.DeltaY = 0f;
            this.WheelDelta = 0f;
            this.HorizontalWheelDelta = 0f;
            // Only the latches are cleared; buttonsCurrent carries held buttons across frames.
            Array.Clear(this.buttonsPrev, 0, mouseButtonCount);
            this.buttonsChangedFrame = ReInput.absFrame;
        }

        private ButtonDirection GetButtonDirection(int winButtons, int winButtonDownValue, int winButtonUpValue)
        {
            // The press bit alone gives Positive and the release bit alone gives Negative. Flags 3
            // with masks 1 and 2 carry both and yield None.
            if((winButtons & winButtonDownValue) == winButtonDownValue) {
                if((winButtons & winButtonUpValue) == winButtonUpValue) {
                    // Both Down and Up flags set: no state change
                    return ButtonDirection.None;
                } else {
                    return ButtonDirection.Positive;
                }
            } else if((winButtons & winButtonUpValue) == winButtonUpValue) {
                return ButtonDirection.Negative;
            }
            return ButtonDirection.None;
        }

        private void SetButton(int buttonIndex, int winButtons, int pressedMask, int releasedMask)
        {
            ButtonDirection direction = GetButtonDirection(winButtons, pressedMask, releasedMask);

            // buttonsCurrent changes only on an opposing transition, so a repeated press, or a
            // release of a button that is already up, is ignored.
            if(this.buttonsCurrent[buttonIndex]) {
                if(direction == ButtonDirection.Negative) {
                    this.buttonsCurrent[buttonIndex] = false;
                }
            } else if(direction == ButtonDirection.Positive) {
                this.buttonsCurrent[buttonIndex] = true;
            }

            // keep presses visible for the frame they occurred in
            if(direction == ButtonDirection.Positive) {
                this.buttonsPrev[buttonIndex] = true;
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        private static bool IsCursorOnWindowFrame(IntPtr hwnd)
        {
            // Returns false when the input desktop cannot be opened; the handle is closed at once
            // because only its availability is checked.
            IntPtr desktop = KeyCodeConverter.OpenInputDesktop(0u, false, 0u);
            if(desktop == IntPtr.Zero) return false;
            CloseDesktop(desktop);

            ScreenPoint clientOrigin;
            if(!KeyCodeConverter.ClientToScreen(hwnd, out clientOrigin)) return false;

            ScreenPoint cursor;
            if(!KeyCodeConverter.GetCursorPos(out cursor)) return false;

            NativeRect clientRect;
            if(!KeyCodeConverter.GetClientRect(hwnd, out clientRect)) return false;

            // Cursor offset from the client origin, compared against the client rectangle's right
            // and bottom as width and height.
            int deltaX = cursor.X - clientOrigin.X;
            int deltaY = cursor.Y - clientOrigin.Y;
            if(deltaX >= 0 && deltaY >= 0 && deltaX <= clientRect.Right && deltaY <= clientRect.Bottom) {
                return false; // cursor is inside the client area
            }

            NativeRect windowRect;
            if(!KeyCodeConverter.GetWindowRect(hwnd, out windowRect)) return false;
            // Outside the client area, the cursor counts as on the frame only within the window
            // rectangle, inclusive on all edges.
            if(cursor.X < windowRect.Left || cursor.X > windowRect.Right || cursor.Y < windowRect.Top) {
                return false;
            }

            return cursor.Y <= windowRect.Bottom;
        }

        #endregion

        #region Nested Types

        private enum ButtonDirection
        {
            None = 0,
            Positive = 1,
            Negative = 2
        }

        #endregion
    }

    /// <summary>
    /// Caches whether the system swaps the primary and secondary buttons, re-reading the metric at
    /// most once per refresh interval.
    /// </summary>
    private class InputThrottle
    {
        private bool enabled;
        private bool inputAllowed;
        private readonly float refreshInterval; // seconds
        private float nextRefreshTime;

        public bool Enabled {
            get { return this.enabled; }
        }

        public bool InputAllowed {
            get { return this.inputAllowed; }
        }

        public InputThrottle(bool enabled, float refreshInterval)
        {
            this.enabled = enabled;
            this.refreshInterval = refreshInterval;

            Refresh(false);
        }

        public void UpdateThrottle()
        {
            if(!this.enabled) return;
            // With a 2-second interval, a refresh at realtime 10.0 blocks further refreshes until
            // 12.0.
            if(ReInput.realTime < this.nextRefreshTime) return;

            Refresh(true);
        }

        private void Refresh(bool scheduleNext)
        {
            // Any positive metric value counts as swapped.
            this.inputAllowed = KeyCodeConverter.GetSystemMetrics(ConversionMode.SwapButton) > 0;
            if(scheduleNext) {
                this.nextRefreshTime = ReInput.realTime + this.refreshInterval;
            }
        }
    }

    #endregion
}
