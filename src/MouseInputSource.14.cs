/*
 * Turns Windows mouse snapshots into axis and button values for each update loop of a Rewired
 * mouse source. ProcessInput hands every snapshot, under a shared lock, to one UpdateLoopData per
 * configured update loop, and each of these accumulates movement, wheel steps and button state.
 * UpdateInputData writes the current loop's data into a ControllerDataUpdater, and per-frame
 * values are cleared after the first write or flush in a new ReInput frame. One RefreshThrottle,
 * shared by every loop data object, rereads the swap-button system metric at most every two
 * seconds. Focus, pause, device-count and dispose events reset the data or detach the handlers.
 */
using System;
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;
using UnityEngine;

internal class MouseInputSource : IDisposable, IUnifiedMouseSource
{
    // PRIVATE TYPES ========================================================================

    #region Private Types

    #region UpdateLoopData

    private class UpdateLoopData
    {
        #region Constants

        /// <summary>
        /// Indices 0 to 4 hold left, right, middle, button 4 and button 5, except that left and
        /// right trade places when the throttle reports swapped buttons.
        /// </summary>
        private const Int32 MaxButtons = 5;
        /// <summary>
        /// A wheel delta is divided by this to get whole notches. Smaller nonzero deltas still
        /// count as one step.
        /// </summary>
        private const Int32 WheelDelta = 120;

        /// <summary>
        /// Each button has a down bit and, at the next power of two, an up bit. GetButtonPhase
        /// tests the two bits as a pair.
        /// </summary>
        private const Int32 LeftButtonDown = 1;
        private const Int32 LeftButtonUp = 2;
        private const Int32 RightButtonDown = 4;
        private const Int32 RightButtonUp = 8;
        private const Int32 MiddleButtonDown = 16;
        private const Int32 MiddleButtonUp = 32;
        private const Int32 Button4Down = 64;
        private const Int32 Button4Up = 128;
        private const Int32 Button5Down = 256;
        private const Int32 Button5Up = 512;
        /// <summary>
        /// Tested as a raw bit only when the vertical wheel flag is absent.
        /// </summary>
        private const Int32 HorizontalWheelFlag = 2048;

        /// <summary>
        /// Absolute coordinates arrive normalized to 0..65535 and are scaled to screen pixels in
        /// Accumulate.
        /// </summary>
        private const Single AbsoluteRange = 65535f;

        #endregion

        #region Fields

        public readonly UpdateLoopType UpdateLoop;
        public UInt32 ButtonMask;
        public UInt32 ModifierMask;
        /// <summary>
        /// Set from snapshot.MoveFlags. It selects how Accumulate reads X and Y.
        /// </summary>
        public ButtonStates CurrentButtons;
        /// <summary>
        /// Movement and wheel totals grow across snapshots until ClearDeltas or ResetFrame sets
        /// them to zero.
        /// </summary>
        public Single DeltaX;
        public Single DeltaY;
        public Single VerticalWheel;
        public Single HorizontalWheel;

        /// <summary>
        /// _buttonsHeld tracks the live state. _buttonsPressed latches any press since the last
        /// clear, so a press and release inside one frame is still reported once.
        /// </summary>
        private Boolean[] _buttonsHeld;
        private Boolean[] _buttonsPressed;
        private RefreshThrottle _refreshThrottle;
        /// <summary>
        /// The ReInput.absFrame value at the last clear. ClearIfNewFrame compares against it.
        /// </summary>
        private UInt32 _lastFrame;
        /// <summary>
        /// Last absolute pixel position. It is used to turn absolute samples into deltas while
        /// _hasAbsolutePosition is true.
        /// </summary>
        private Int32 _lastAbsoluteX;
        private Int32 _lastAbsoluteY;
        private Boolean _hasAbsolutePosition;

        #endregion

        #region Constructors

        public UpdateLoopData(RefreshThrottle windowsPrefs, UpdateLoopType updateLoop)
        {
            // Every UpdateLoopData receives the same throttle instance from the outer constructor,
            // so swap state is read once for all loops.
            _refreshThrottle = windowsPrefs;
            UpdateLoop = updateLoop;

            _buttonsHeld = new Boolean[MaxButtons];
            _buttonsPressed = new Boolean[MaxButtons];
        }

        #endregion

        #region Methods

        /// <summary>
        /// Folds one snapshot into this loop's totals. Buttons are updated only when the flags are
        /// nonzero, the masks are always overwritten, movement is added or replaced depending on
        /// the move flags, and wheel steps are added last.
        /// </summary>
        public void Accumulate(MouseSnapshot snapshot)
        {
            MouseEventFlags flags = snapshot.Buttons;

            if (flags != 0)
            {
                // If either of these two flags is set, the foreground window is also the cached
                // active window, and the cursor is over that window's non-client area, the left
                // and right down bits are removed. Up bits are kept, so a button that is already
                // held can still release.
                if ((flags & MouseEventFlags.KYqIjPHfdYAGJojATGctMbMymUk) != 0 || (flags & MouseEventFlags.wwuPLIreFrdxZLOvwjKCMhXDiWs) != 0)
                {
                    IntPtr window = NativeInput.GetForegroundWindow();

                    if (NativeInput.GetCachedActiveWindow() == window && IsCursorInNonClientArea(window))
                    {
                        flags = (MouseEventFlags)((Int32)flags & ~(LeftButtonDown | RightButtonDown));
                    }
                }

                Int32 buttonFlags = (Int32)flags;

                // With swapped buttons reported, the left bits drive index 1 and the right bits
                // drive index 0, so index 0 stays the primary button.
                if (_refreshThrottle.Enabled && _refreshThrottle.Polling)
                {
                    UpdateButton(1, buttonFlags, LeftButtonDown, LeftButtonUp);
                    UpdateButton(0, buttonFlags, RightButtonDown, RightButtonUp);
                }
                else
                {
                    UpdateButton(0, buttonFlags, LeftButtonDown, LeftButtonUp);
                    UpdateButton(1, buttonFlags, RightButtonDown, RightButtonUp);
                }

                UpdateButton(2, buttonFlags, MiddleButtonDown, MiddleButtonUp);
                UpdateButton(3, buttonFlags, Button4Down, Button4Up);
                UpdateButton(4, buttonFlags, Button5Down, Button5Up);
            }

            ButtonMask = snapshot.RawButtons;

            ModifierMask = snapshot.ButtonData;
            CurrentButtons = snapshot.MoveFlags;

            // Zero move flags mean relative motion. The motion is halved and Y is negated; for
            // example X=10, Y=10 adds 5 to DeltaX and -5 to DeltaY.
            if (CurrentButtons == 0)
            {
                DeltaX += snapshot.X * 0.5f;

                DeltaY += snapshot.Y * 0.5f * -1f;
            }
            else if ((CurrentButtons & ButtonStates.VoLZNISjelftENlBKjSdZdTgoKL) == 0)
            {
                // This case replaces the totals instead of adding to them, so only the last such
                // snapshot in a frame counts.
                DeltaX = snapshot.X;
                DeltaY = snapshot.Y;
            }
            else
            {
                // Absolute motion is scaled to the virtual desktop when that flag is set, and
                // otherwise to the primary screen.
                Boolean virtualDesktop = (CurrentButtons & ButtonStates.FGNqSMUSfoTsyRaaYDkHwxGXzuX) != 0;

                Int32 width = NativeInput.GetSystemMetrics(virtualDesktop ? KeyboardLayouts.SM_CXVIRTUALSCREEN : KeyboardLayouts.SM_CXSCREEN);
                Int32 height = NativeInput.GetSystemMetrics(virtualDesktop ? KeyboardLayouts.SM_CYVIRTUALSCREEN : KeyboardLayouts.SM_CYSCREEN);

                // Y is inverted before scaling. For example, X=32768 on a 1920-wide screen gives
                // (Int32)(32768/65535*1920) = 960.
                Int32 x = (Int32)(snapshot.X / AbsoluteRange * width);
                Int32 y = (Int32)((AbsoluteRange - snapshot.Y) / AbsoluteRange * height);

                // The first absolute sample after a reset only sets the anchor, so it adds a zero
                // delta instead of a jump from 0,0.
                if (!_hasAbsolutePosition)
                {
                    _lastAbsoluteX = x;
                    _lastAbsoluteY = y;

                    _hasAbsolutePosition = true;
                }

                // Unlike the relative case, Y is not negated here because the inversion already
                // happened during scaling.
                DeltaX += (x - _lastAbsoluteX) * 0.5f;
                DeltaY += (y - _lastAbsoluteY) * 0.5f;

                _lastAbsoluteX = x;
                _lastAbsoluteY = y;
            }

            Int32 wheel = snapshot.WheelDelta;

            if (wheel == 0)
            {
                return;
            }

            Int32 steps;

            // Full notches use integer division, so 240 gives 2 and 130 gives 1. A partial delta
            // such as -60 gives its sign, -1.
            if (MathTools.Abs(wheel) >= WheelDelta)
            {
                steps = wheel / WheelDelta;
            }
            else
            {
                steps = MathTools.Sign(wheel);
            }

            // This uses the flags after the non-client stripping, and at most one wheel is updated
            // per snapshot.
            if ((flags & MouseEventFlags.qRueyDdpnKdVyyHoIaHacPEXkEf) != 0)
            {
                VerticalWheel += steps;
            }
            else if (((Int32)flags & HorizontalWheelFlag) != 0)
            {
                HorizontalWheel += steps;
            }
        }

        /// <summary>
        /// Axis slots 0 to 3 are DeltaX, DeltaY, vertical wheel and horizontal wheel, matching
        /// AxisCount and the sensitivities set in CreateHardwareMap.
        /// </summary>
        public void WriteToDataUpdater(ControllerDataUpdater dataUpdater)
        {
            Single[] axes = dataUpdater.axisValues;

            axes[0] = DeltaX;
            axes[1] = DeltaY;
            axes[2] = VerticalWheel;
            axes[3] = HorizontalWheel;

            Boolean[] buttons = dataUpdater.buttonValues;

            for (Int32 i = 0; i < MaxButtons; i++)
            {
                // Held OR latched, so a click that both went down and came up since the last clear
                // still reads true.
                buttons[i] = _buttonsHeld[i] || _buttonsPressed[i];
            }
            
            // Clearing after the write lets the first read of a new frame see everything gathered
            // before it. Later reads in the same frame do not clear again.
            ClearIfNewFrame();
        }

        /// <summary>
        /// Called when an update loop ends, so a loop that was never read still drops its stale
        /// deltas once per frame.
        /// </summary>
        public void Flush()
        {
            ClearIfNewFrame();
        }

        private void ClearIfNewFrame()
        {
            if (_lastFrame != ReInput.absFrame)
            {
                ClearDeltas();

                _lastFrame = ReInput.absFrame;
            }
        }

        /// <summary>
        /// Unlike ClearDeltas, this also drops held buttons, the masks and the absolute anchor. It
        /// is used on focus loss, device removal and reset requests.
        /// </summary>
        public void ResetFrame()
        {
            DeltaX = 0;
            DeltaY = 0;
            VerticalWheel = 0;
            HorizontalWheel = 0;

            ModifierMask = 0u;
            CurrentButtons = ButtonStates.GaDucxuWGXDQNdvSCnUBnWhEETW;

            Array.Clear(_buttonsHeld, 0, MaxButtons);
            Array.Clear(_buttonsPressed, 0, MaxButtons);

            _hasAbsolutePosition = false;
        }

        /// <summary>
        /// Held state survives this clear, so a button kept down stays reported across frames.
        /// </summary>
        public void ClearDeltas()
        {
            DeltaX = 0;
            DeltaY = 0;
            VerticalWheel = 0;
            HorizontalWheel = 0;

            Array.Clear(_buttonsPressed, 0, MaxButtons);
        }

        /// <summary>
        /// Down and up bits in the same value cancel to None. For example, left flags 3 (1|2) yield
        /// None and leave the held state unchanged.
        /// </summary>
        private ButtonPhase GetButtonPhase(Int32 flags, Int32 downFlag, Int32 upFlag)
        {
            if ((flags & downFlag) == downFlag)
            {
                if ((flags & upFlag) == upFlag)
                {
                    return ButtonPhase.None;
                }

                return ButtonPhase.Pressed;
            }
            else
            {
                if ((flags & upFlag) == upFlag)
                {
                    return ButtonPhase.Released;
                }
            }

            return ButtonPhase.None;
        }

        /// <summary>
        /// Held state flips only on a real transition, so a repeated Pressed while held or a
        /// Released while up does nothing to _buttonsHeld.
        /// </summary>
        private void UpdateButton(Int32 index, Int32 flags, Int32 downFlag, Int32 upFlag)
        {
            ButtonPhase phase = GetButtonPhase(flags, downFlag, upFlag);
            
            if (_buttonsHeld[index])
            {
                // Button Is Down

                if (phase == ButtonPhase.Released)
                {
                    _buttonsHeld[index] = false;
                }
            }
            else
            {
                // Button Is Up

                if (phase == ButtonPhase.Pressed)
                {
                    _buttonsHeld[index] = true;
                }
            }

            // The latch is set even when the button was already held.
            if (phase == ButtonPhase.Pressed)
            {
                _buttonsPressed[index] = true;
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        /// <summary>
        /// Returns true only when the cursor lies outside the client rectangle but inside the
        /// window rectangle. Any failed native call returns false, which leaves the button bits
        /// untouched.
        /// </summary>
        private static Boolean IsCursorInNonClientArea(IntPtr window)
        {
            // The input desktop handle only serves as a probe. If it cannot be opened, the test
            // gives up; otherwise the handle is closed right away.
            IntPtr handle = NativeInput.OpenInputDesktop(0u, false, 0u);

            if (handle == IntPtr.Zero)
            {
                return false;
            }
            CloseDesktop(handle);

            PackedIntPair clientOrigin;

            if (!NativeInput.ClientToScreen(window, out clientOrigin))
            {
                return false;
            }

            PackedIntPair cursor;

            if (!NativeInput.GetCursorPos(out cursor))
            {
                return false;
            }

            JoystickRawState clientRect;

            if (!NativeInput.GetClientRect(window, out clientRect))
            {
                return false;
            }

            // The cursor is converted to client coordinates. GetClientRect's left and top are
            // zero, so only the third and fourth values (right, bottom) are compared.
            Int32 clientX = cursor.X - clientOrigin.X;
            Int32 clientY = cursor.Y - clientOrigin.Y;

            // The edges are inclusive on both sides, so a cursor exactly on the right or bottom
            // edge counts as client area.
            Boolean inClientArea = clientX >= 0 && clientY >= 0 && clientX <= clientRect.ThirdValue && clientY <= clientRect.FourthValue;

            if (inClientArea)
            {
                return false;
            }

            JoystickRawState windowRect;

            if (!NativeInput.GetWindowRect(window, out windowRect))
            {
                return false;
            }

            // Window rectangle values are compared as left, top, right, bottom in screen
            // coordinates, with inclusive edges.
            return cursor.X >= windowRect.FirstValue
                && cursor.X <= windowRect.ThirdValue
                && cursor.Y >= windowRect.SecondValue
                && cursor.Y <= windowRect.FourthValue;
        }

        #endregion

        #region Private Types

        private enum ButtonPhase
        {
            None = 0,
            Pressed = 1,
            Released = 2,
        }

        #endregion
    }

    #endregion

    /// <summary>
    /// Caches the SM_SWAPBUTTON metric and rereads it when Tick runs after the interval has passed.
    /// The flag is exposed as Polling and is used only when Enabled is true.
    /// </summary>
    private class RefreshThrottle
    {
        // PRIVATE PROPERTIES ========================================================================

        #region Private Properties

        private const UInt32 SpiGetMouseSpeed = 112u;

        private Boolean _enabled;
        private Boolean _polling;
        private Boolean _querySystemSettings;
        
        private readonly Single _refreshInterval;
        private Double _nextRefreshTime;

        /// <summary>
        /// Keeps its initial 10 unless a refresh runs with _querySystemSettings set.
        /// </summary>
        private Int32 _mouseSpeed = 10;

        #endregion

        // PUBLIC PROPERTIES ========================================================================

        #region Public Properties

        public Boolean Enabled
        {
            get
            {
                return _enabled;
            }
        }

        public Boolean Polling
        {
            get
            {
                return _polling;
            }
        }

        #endregion

        // PUBLIC METHODS ========================================================================

        #region Public Methods

        public RefreshThrottle(Boolean enabled, Single refreshInterval)
        {
            _enabled = enabled;
            _refreshInterval = refreshInterval;

            // Passing false leaves _nextRefreshTime at 0, so the first Tick always refreshes and
            // schedules the next one.
            Refresh(false);
        }

        public void Tick()
        {
            if (!_enabled)
            {
                return;
            }

            // Between refreshes, Tick costs one time comparison.
            if (ReInput.realTime < _nextRefreshTime)
            {
                return;
            }

            Refresh(true);
        }

        #endregion

        // PRIVATE METHODS ========================================================================

        #region Private Methods

        private void Refresh(Boolean scheduleNext)
        {
            if (_querySystemSettings)
            {
                NativeInput.SystemParametersInfo(SpiGetMouseSpeed, 0u, ref _mouseSpeed, 0u);
            }

            // Nonzero means the primary and secondary mouse buttons are swapped in the system
            // settings.
            _polling = NativeInput.GetSystemMetrics(KeyboardLayouts.SM_SWAPBUTTON) > 0;

            if (scheduleNext)
            {
                _nextRefreshTime = ReInput.realTime + _refreshInterval;
            }
        }

        #endregion
    }

    #endregion

    // PUBLIC PROPERTIES ========================================================================

    #region Public Properties

    public InputSource SourceType
    {
        get
        {
            return InputSource.MouseRawInput;
        }
    }

    public HardwareControllerMap_Game HardwareMap
    {
        get
        {
            // Built on first access and kept for the life of this source.
            if (_hardwareMap == null)
            {
                _hardwareMap = CreateHardwareMap();
            }

            return _hardwareMap;
        }
    }

    public Int32 ButtonCount
    {
        get
        {
            // Matches UpdateLoopData.MaxButtons and the size of buttonIds in CreateHardwareMap.
            return 5;
        }
    }

    public Int32 AxisCount
    {
        get
        {
            return 4;
        }
    }

    public Vector2 CursorPosition
    {
        get
        {
            // The cursor position comes from the Unity mouse wrapper, not from raw snapshots.
            return ThreadSafeUnityInput.mouse.mousePosition;
        }
    }

    public Controller.Extension ControllerExtension
    {
        get
        {
            return null;
        }
    }

    #endregion

    // PUBLIC METHODS ========================================================================

    #region Public Methods

    #region MouseInputSource

    public MouseInputSource(UpdateLoopSetting updateLoopSetting)
    {
        // Sets the initial count so that later PollAndReset calls report a change relative to it.
        UpdateMouseCount();

        // One throttle that rereads the swap-button metric every 2 seconds of ReInput.realTime,
        // shared by all loop data objects.
        _refreshThrottle = new RefreshThrottle(enabled: true, refreshInterval: 2.0f);

        _updateLoopDataSet = new UpdateLoopDataSet<UpdateLoopData>(updateLoopSetting);

        // Each update loop named in the setting gets its own UpdateLoopData, in the order that
        // EnumConverter fills the list.
        using (var pooledList = TempListPool.GetTList<UpdateLoopType>(3))
        {
            var updateLoops = pooledList.list;

            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, updateLoops);

            for (Int32 i = 0; i < updateLoops.Count; i++)
            {
                _updateLoopDataSet[i] = new UpdateLoopData(_refreshThrottle, updateLoops[i]);
            }
        }
        
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);

        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;

        // Monitoring started here is stopped only by Dispose, because the finalizer path skips it.
        ThreadSafeUnityInput.mouse.Monitor(true);

        ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;

        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;

        // Every handler added here is removed in ReleaseResources.
        ReInput.UpdateEndedEvent += OnUpdateEnded;
    }

    #endregion

    #region ChangeUpdateLoop

    public void ChangeUpdateLoop(UpdateLoopType updateLoop)
    {
        _updateLoopDataSet.SetUpdateLoop(updateLoop);

        // Switching loops is also where the swap-button refresh gets its chance to run.
        _refreshThrottle.Tick();

        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
    }

    #endregion

    #region ProcessInput

    public void ProcessInput(MouseSnapshot snapshot)
    {
        // While input is not allowed, snapshots are dropped before the lock is taken.
        if (!_inputAllowed)
        {
            return;
        }

        // Every loop's data receives the same snapshot, so each loop can consume and clear it on
        // its own schedule.
        lock(_lock)
        {
            Int32 count = _updateLoopDataSet.Count;

            for (Int32 i = 0; i < count; i++)
            {
                _updateLoopDataSet[i].Accumulate(snapshot);
            }
        }
    }

    #endregion

    #region OnResetRequested

    public void OnResetRequested(Boolean value)
    {
        ResetAll();
    }

    #endregion

    #region PollAndReset

    public void PollAndReset(Boolean value)
    {
        // A positive change only updates the count. Only a drop, for example from 1 to 0, resets
        // all data.
        Int32 change = UpdateMouseCount();

        if (change < 0)
        {
            ResetAll();
        }
    }

    #endregion

    #region UpdateInputData

    public void UpdateInputData(ControllerDataUpdater dataUpdater)
    {
        // Reads and clears under _lock, so snapshots from the input thread are not lost.
        lock(_lock)
        {
            _updateLoopDataSet.Current.WriteToDataUpdater(dataUpdater);
        }
    }

    #endregion

    #region Dispose

    public void Dispose()
    {
        ReleaseResources(true);
        // The finalizer is not needed after an explicit dispose.
        GC.SuppressFinalize(this);
    }

    ~MouseInputSource()
    {
        ReleaseResources(false);
    }

    #endregion

    #endregion

    // PRIVATE FIELDS ========================================================================

    #region Private Fields

    private UpdateLoopDataSet<UpdateLoopData> _updateLoopDataSet;

    private HardwareControllerMap_Game _hardwareMap;

    private RefreshThrottle _refreshThrottle;

    private Boolean _inputAllowed;

    /// <summary>
    /// Guards all UpdateLoopData access between the snapshot producer and the update, pause and
    /// reset handlers.
    /// </summary>
    private readonly object _lock = new object();
    
    private Int32 _mouseCount;

    private Boolean _disposed;

    #endregion

    // PRIVATE METHODS ========================================================================

    #region Private Methods

    private Int32 UpdateMouseCount()
    {
        Int32 previousCount = _mouseCount;

        Int32 count;

        // A count from this lookup wins. Otherwise SM_MOUSEPRESENT reduces the count to 0 or 1.
        if (ConfigLookup.XGGAEiHxbvyFZMXblDzWvBptbLd(AxisMode.None, out count))
        {
            _mouseCount = count;
        }
        else
        {
            _mouseCount = NativeInput.GetSystemMetrics(KeyboardLayouts.SM_MOUSEPRESENT) == 0 ? 0 : 1;
        }

        // Returns the signed change, and stores the new count before returning.
        return _mouseCount - previousCount;
    }

    private void OnApplicationFocusChanged(Boolean hasFocus)
    {
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);

        // Data is reset only when focus is lost and input is also no longer allowed.
        if (!hasFocus && !_inputAllowed)
        {
            ResetAll();
        }
    }

    private void OnEditorPauseChanged(Boolean paused)
    {
    }

    private void OnTimeScalePauseChanged(Boolean paused)
    {
        // Does nothing unless FixedUpdate is part of the configured update loops.
        if ((ReInput.configVars.updateLoop & UpdateLoopSetting.FixedUpdate) == 0)
        {
            return;
        }

        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);

        lock(_lock)
        {
            // Only the fixed-update data is cleared, so movement gathered during a pause cannot
            // reach FixedUpdate.
            _updateLoopDataSet[_updateLoopDataSet.fixedUpdateSetIndex].ClearDeltas();
        }
    }

    private void OnUpdateEnded(UpdateLoopType updateLoop)
    {
        lock(_lock)
        {
            // Flushes only the loop that just ended.
            _updateLoopDataSet.Get(updateLoop).Flush();
        }
    }

    private void ResetAll()
    {
        lock(_lock)
        {
            Int32 count = _updateLoopDataSet.Count;

            for (Int32 i = 0; i < count; i++)
            {
                _updateLoopDataSet[i].ResetFrame();
            }
        }
    }

    private HardwareControllerMap_Game CreateHardwareMap()
    {
        // Identifiers are copied in Consts order, which also fixes the order of the button and
        // axis ids below.
        ControllerElementIdentifier[] elements = new ControllerElementIdentifier[Consts.rawInputUnifiedMouseElementIdentifiers.Count];

        for (Int32 i = 0; i < elements.Length; i++)
        {
            elements[i] = new ControllerElementIdentifier(Consts.rawInputUnifiedMouseElementIdentifiers[i]);
        }
        
        Int32[] buttonIds = new Int32[5];
        Int32[] axisIds = new Int32[4];

        Int32 buttonIndex = 0;
        Int32 axisIndex = 0;

        // Elements that are neither axes nor buttons are skipped. More than four axes or five
        // buttons would overflow the fixed arrays and throw IndexOutOfRangeException.
        for (Int32 i = 0; i < elements.Length; i++)
        {
            if (elements[i].elementType == ControllerElementType.Axis)
            {
                axisIds[axisIndex++] = elements[i].id;
            }
            else
            {
                if (elements[i].elementType == ControllerElementType.Button)
                {
                    buttonIds[buttonIndex++] = elements[i].id;
                }
            }
        }

        AxisCalibrationData[] calibrations = new AxisCalibrationData[4];
        AxisRange[] ranges = new AxisRange[4];
        
        HardwareAxisInfo[] axisInfos = new HardwareAxisInfo[4];

        for (Int32 i = 0; i < 4; i++)
        {
            calibrations[i] = AxisCalibrationData.Raw;
            ranges[i] = AxisRange.Full;

            // Axes 0 and 1 (movement) get sensitivity 100, and axes 2 and 3 (wheels) keep 2. All
            // four are raw, full-range and relative.
            Single sensitivity = 2f;

            switch (i)
            {
                case 0:
                case 1:
                {
                    sensitivity = 100f;

                    break;
                }
            }

            axisInfos[i] = new HardwareAxisInfo(AxisCoordinateMode.Relative, false, sensitivity, SpecialAxisType.None);
        }

        HardwareButtonInfo[] buttonInfos = new HardwareButtonInfo[5];

        for (Int32 i = 0; i < 5; i++)
        {
            buttonInfos[i] = new HardwareButtonInfo();
        }

        return new HardwareControllerMap_Game("Mouse", new HardwareControllerMapIdentifier(), elements, buttonIds, axisIds, calibrations, ranges, axisInfos, buttonInfos, null);
    }

    #endregion

    #region Dispose

    protected virtual void ReleaseResources(Boolean disposing)
    {
        // Running twice is harmless because of this flag, which is set only at the end.
        if (_disposed)
        {
            return;
        }

        // Unity mouse monitoring is touched only during an explicit Dispose, not from the
        // finalizer.
        if (disposing)
        {
            ThreadSafeUnityInput.mouse.Monitor(false);
        }

        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;

        ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;

        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;

        ReInput.UpdateEndedEvent -= OnUpdateEnded;

        _disposed = true;
    }

    #endregion
}
