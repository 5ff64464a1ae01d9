/*
 * Collects raw mouse events into one state per configured update loop and hands the current loop's
 * cursor, wheel and button values to Rewired as a unified mouse with four axes and five buttons.
 * The constructor builds one MouseLoopState per loop, all sharing a single MouseOptions, then
 * subscribes to ReInput events. ProcessMouseEvent feeds each event into every loop state,
 * UpdateInputData writes out the current loop's values, and the update-ended handler clears
 * per-frame input at most once per Rewired frame. Focus, pause and time-scale changes can reset
 * every state. Dispose unsubscribes the handlers and stops mouse monitoring.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Utils;
using IntPtr = System.IntPtr;
using Int32 = System.Int32;

internal class MouseInputSource
    : IDisposable, Rewired.Interfaces.IUnifiedMouseSource
{
    private const int ButtonCount = 5;
    private const int AxisCount = 4;
    private const bool OptionsEnabled = true;
    private const float OptionsRefreshInterval = 2f;

    /// <summary>
    /// One MouseLoopState per update loop in the configured setting, so each loop sees all input
    /// that arrives between its own frames; always read or changed under syncRoot.
    /// </summary>
    private UpdateLoopDataSet<MouseLoopState> loopStates;
    /// <summary>
    /// Built on first access to hardwareMap and reused afterwards.
    /// </summary>
    private HardwareControllerMap_Game cachedHardwareMap;
    private MouseOptions options;
    /// <summary>
    /// Gates ProcessMouseEvent; re-read from ReInput on construction, on each update-loop switch,
    /// on focus changes and on time-scale pause changes.
    /// </summary>
    private bool inputAllowed;
    /// <summary>
    /// Last value computed by RefreshPhaseSetting, kept so the next call can return the difference.
    /// </summary>
    private int phaseSetting;
    private bool disposed;
    /// <summary>
    /// Taken around accumulation, clearing, refreshing and writing of the loop states, so these
    /// steps never interleave on the same state.
    /// </summary>
    private readonly object syncRoot = new object();

    public MouseInputSource(Rewired.Config.UpdateLoopSetting updateLoopSetting)
    {
        // Runs first so phaseSetting starts from the current value; the returned difference is
        // discarded here.
        RefreshPhaseSetting();
        // Created before the loop states because each state keeps a reference to this same
        // instance.
        options = new MouseOptions(OptionsEnabled, OptionsRefreshInterval);
        loopStates = new UpdateLoopDataSet<MouseLoopState>(updateLoopSetting);
        // Pooled list, returned to the pool when the using block ends.
        using(TempListPool.TList<UpdateLoopType> tempList = TempListPool.GetTList<UpdateLoopType>(3))
        {
            List<UpdateLoopType> updateLoops = tempList.list;
            // Expands the flag setting into individual loops; slot i of the data set gets loop i,
            // so Update plus FixedUpdate gives two states.
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, updateLoops);
            for(int i = 0; i < updateLoops.Count; i++)
            {
                loopStates[i] = new MouseLoopState(options, updateLoops[i]);
            }
        }
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        ReInput.ApplicationFocusChangedEvent += HandleApplicationFocusChanged;
        // Paired with Monitor(false) in Dispose2.
        ThreadSafeUnityInput.mouse.Monitor(true);
        ReInput.EditorPauseChangedEvent += HandleEditorPauseChanged;
        ReInput.TimeScalePauseChangedEvent += HandleTimeScalePauseChanged;
        ReInput.UpdateEndedEvent += HandleUpdateEnded;
    }

    /// <summary>
    /// Switches which state loopStates.Current returns for UpdateInputData, then lets the options
    /// reread system settings if their interval has passed.
    /// </summary>
    public void ApplyUpdateLoop(UpdateLoopType updateLoop)
    {
        loopStates.SetUpdateLoop(updateLoop);
        options.RefreshIfDue();
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
    }

    public void ProcessMouseEvent(RawMouseEvent rawData)
    {
        // Checked before taking the lock; events arriving while input is not allowed are dropped
        // entirely.
        if(!inputAllowed) return;

        lock(syncRoot)
        {
            int count = loopStates.Count;
            for(int i = 0; i < count; i++)
            {
                loopStates[i].Accumulate(rawData);
            }
        }
    }

    public void OnPauseChanged(bool paused)
    {
        ClearAllStates();
    }

    public void OnTimeScaleChanged(bool paused)
    {
        // Clears only when the setting dropped: going from 1 to 0 returns -1 and resets every
        // state, while 0 to 1 returns +1 and leaves them alone.
        int change = RefreshPhaseSetting();
        if(change < 0)
        {
            ClearAllStates();
        }
    }

    /// <summary>
    /// Returns new value minus previous value; the constructor's first call starts from 0.
    /// </summary>
    private int RefreshPhaseSetting()
    {
        int previous = phaseSetting;
        int value;
        // Uses the value from TryGetDeviceCount when it succeeds, otherwise maps SM_MOUSEPRESENT
        // to 0 (absent) or 1 (any nonzero result).
        if(SettingsReader.TryGetDeviceCount(PhaseKind.PhaseZero, out value))
        {
            phaseSetting = value;
        }
        else
        {
            phaseSetting = NativeKeyboardInput.GetSystemMetrics(KeyboardLayoutCatalog.SM_MOUSEPRESENT) == 0 ? 0 : 1;
        }
        return phaseSetting - previous;
    }

    private void HandleApplicationFocusChanged(bool hasFocus)
    {
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        // Gaining focus only refreshes the flag; losing focus also resets every state when input
        // is no longer allowed, so buttons held at that moment do not stay down.
        if(hasFocus) return;
        if(!inputAllowed)
        {
            ClearAllStates();
        }
    }

    private void HandleEditorPauseChanged(bool paused)
    {
    }

    private void HandleTimeScalePauseChanged(bool paused)
    {
        // Does nothing unless FixedUpdate is part of the configured update loops, since only that
        // state is touched below.
        if((ReInput.configVars.updateLoop & Rewired.Config.UpdateLoopSetting.FixedUpdate) == 0) return;

        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        lock(syncRoot)
        {
            // Clears only per-frame deltas and press latches of the fixed-update state; held
            // buttons survive.
            loopStates[loopStates.fixedUpdateSetIndex].ClearTransientInput();
        }
    }

    private void HandleUpdateEnded(UpdateLoopType updateLoop)
    {
        lock(syncRoot)
        {
            // Clears the ended loop's per-frame input unless WriteData already did so in this
            // Rewired frame.
            loopStates.Get(updateLoop).Refresh();
        }
    }

    /// <summary>
    /// Full reset of every state, including held buttons, mode and absolute origin, unlike
    /// ClearTransientInput.
    /// </summary>
    private void ClearAllStates()
    {
        lock(syncRoot)
        {
            int count = loopStates.Count;
            for(int i = 0; i < count; i++)
            {
                loopStates[i].ResetState();
            }
        }
    }

    public InputSource inputSource
    {
        get
        {
            return (InputSource)5;
        }
    }

    public HardwareControllerMap_Game hardwareMap
    {
        get
        {
            if(ReferenceEquals(cachedHardwareMap, null))
            {
                cachedHardwareMap = CreateHardwareMap();
            }
            return cachedHardwareMap;
        }
    }

    public int buttonCount
    {
        get
        {
            return ButtonCount;
        }
    }

    public int axisCount
    {
        get
        {
            return AxisCount;
        }
    }

    public UnityEngine.Vector2 mousePosition
    {
        get
        {
            return (UnityEngine.Vector2)ThreadSafeUnityInput.mouse.mousePosition;
        }
    }

    public Controller.Extension controllerExtension
    {
        get
        {
            return null;
        }
    }

    public void UpdateInputData(ControllerDataUpdater dataUpdater)
    {
        lock(syncRoot)
        {
            // WriteData also clears the per-frame values afterwards, so each frame reports only
            // input gathered since the previous one.
            loopStates.Current.WriteData(dataUpdater);
        }
    }

    public void Clear()
    {
        ClearAllStates();
    }

    private HardwareControllerMap_Game CreateHardwareMap()
    {
        // Copies the shared identifier list into fresh ControllerElementIdentifier objects, sized
        // through the ICollection count.
        ControllerElementIdentifier[] elementIdentifiers = new ControllerElementIdentifier[((ICollection<ControllerElementIdentifier>)Consts.rawInputUnifiedMouseElementIdentifiers).Count];
        for(int i = 0; i < elementIdentifiers.Length; i++)
        {
            elementIdentifiers[i] = new ControllerElementIdentifier(Consts.rawInputUnifiedMouseElementIdentifiers[i]);
        }

        int[] buttonIds = new int[ButtonCount];
        int[] axisIds = new int[AxisCount];
        int buttonIndex = 0;
        int axisIndex = 0;
        // Splits ids by element type in list order; more than ButtonCount buttons or AxisCount
        // axes in the list would overrun the fixed-size arrays and throw.
        for(int i = 0; i < elementIdentifiers.Length; i++)
        {
            if(elementIdentifiers[i].elementType == ControllerElementType.Axis)
            {
                axisIds[axisIndex++] = elementIdentifiers[i].id;
            }
            else if(elementIdentifiers[i].elementType == ControllerElementType.Button)
            {
                buttonIds[buttonIndex++] = elementIdentifiers[i].id;
            }
        }

        AxisCalibrationData[] calibrations = new AxisCalibrationData[AxisCount];
        AxisRange[] ranges = new AxisRange[AxisCount];
        Rewired.Data.Mapping.HardwareAxisInfo[] axisInfos = new Rewired.Data.Mapping.HardwareAxisInfo[AxisCount];
        Rewired.Data.Mapping.HardwareButtonInfo[] buttonInfos = new Rewired.Data.Mapping.HardwareButtonInfo[ButtonCount];

        // Every axis uses raw calibration, full range and relative coordinates.
        for(int i = 0; i < AxisCount; i++)
        {
            calibrations[i] = AxisCalibrationData.Raw;
            ranges[i] = AxisRange.Full;
            float sensitivity;
            // Axes 0 and 1 carry cursor X and Y (see WriteData) and get sensitivity 100; axes 2
            // and 3 carry the wheels and get 2.
            switch(i)
            {
                case 0:
                case 1:
                    sensitivity = 100f;
                    break;
                default:
                    sensitivity = 2f;
                    break;
            }
            axisInfos[i] = new Rewired.Data.Mapping.HardwareAxisInfo(AxisCoordinateMode.Relative, false, sensitivity, Rewired.Data.Mapping.SpecialAxisType.None);
        }
        for(int i = 0; i < ButtonCount; i++)
        {
            buttonInfos[i] = new Rewired.Data.Mapping.HardwareButtonInfo();
        }

        // Named "Mouse", with a default map identifier and no compound elements.
        return new HardwareControllerMap_Game(
            "Mouse",
            default(HardwareControllerMapIdentifier),
            elementIdentifiers,
            buttonIds,
            axisIds,
            calibrations,
            ranges,
            axisInfos,
            buttonInfos,
            (Rewired.Data.Mapping.HardwareJoystickMap.CompoundElement[])null);
    }

    public void Dispose()
    {
        Dispose2(true);
        // Dispose2 already ran, so the finalizer is not needed.
        GC.SuppressFinalize(this);
    }

    ~MouseInputSource()
    {
        Dispose2(false);
    }

    protected virtual void Dispose2(bool disposing)
    {
        // Makes repeated calls, including a later finalizer run, do nothing.
        if(disposed) return;

        ReInput.ApplicationFocusChangedEvent -= HandleApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= HandleEditorPauseChanged;
        ReInput.TimeScalePauseChangedEvent -= HandleTimeScalePauseChanged;
        ReInput.UpdateEndedEvent -= HandleUpdateEnded;
        // Monitoring is switched off only on an explicit Dispose, not from the finalizer.
        if(disposing)
        {
            ThreadSafeUnityInput.mouse.Monitor(false);
        }
        disposed = true;
    }

    // Nested Types

    class MouseLoopState
    {
        public readonly UpdateLoopType UpdateLoop;
        /// <summary>
        /// Copied from each event; not read anywhere in this class.
        /// </summary>
        public uint LastEventTime;
        public uint LastEventId;
        /// <summary>
        /// Flags of the most recent event; a change clears hasAbsoluteOrigin.
        /// </summary>
        public MouseMode mode;
        /// <summary>
        /// Accumulates per-frame movement in relative and absolute modes, but holds the last raw
        /// coordinate in any other mode.
        /// </summary>
        public float cursorX;
        public float cursorY;
        /// <summary>
        /// Wheel movement in notches, summed until the next frame clear.
        /// </summary>
        public float wheelVertical;
        public float wheelHorizontal;
        /// <summary>
        /// Held state per button, kept across frames until a release arrives or the state is reset.
        /// </summary>
        private bool[] buttonStates;
        /// <summary>
        /// Latched on any press and cleared each frame, so a click that starts and ends between two
        /// frames is still reported.
        /// </summary>
        private bool[] buttonPressedThisFrame;
        private MouseInputSource.MouseOptions options;
        /// <summary>
        /// Rewired absolute frame of the last clear; stops a second clear in the same frame.
        /// </summary>
        private uint lastUpdateFrame;
        /// <summary>
        /// Last absolute device position, used to turn absolute samples into deltas.
        /// </summary>
        private int previousAbsoluteX;
        private int previousAbsoluteY;
        private bool hasAbsoluteOrigin; // must be reset when the movement mode changes
        
        /// <summary>
        /// Raw wheel units per notch; smaller amounts still count as one notch.
        /// </summary>
        private const int WheelDelta = 120;
        /// <summary>
        /// Bit in the button flags that routes wheel data to the horizontal axis.
        /// </summary>
        private const int HorizontalWheelFlag = (1 << 11);

        private enum ButtonTransition {
            None,
            Pressed, // set
            Released, // clear
        }

        public MouseLoopState(MouseInputSource.MouseOptions windowsPrefs, UpdateLoopType updateLoop)
        {
            options = windowsPrefs;
            UpdateLoop = updateLoop;
            buttonStates = new bool[5];
            buttonPressedThisFrame = new bool[5];
        }

        public void Accumulate(RawMouseEvent rawData)
        {
            var type = (uint)rawData.ButtonFlags;
            // Zero means no button or wheel flags, so all button processing is skipped.
            if(type != 0)
            {
                // If either of these two bits is set, the handle from the first call equals the
                // one from the second, and the cursor lies on the window frame, both bits are
                // cleared so that press is not recorded as a mouse button.
                if((type & ((uint)OptionFlags.Value1 | (uint)OptionFlags.Value4)) != 0)
                {
                    var windowHandle = NativeKeyboardInput.pecmsLcTGODHCVSReXygbUZdNqn();
                    if(NativeKeyboardInput.oAlanFOAHoiVfAaTNUJxsZaHAnD() == windowHandle && IsCursorOverWindowFrame(windowHandle))
                    {
                        type &= ~((uint)OptionFlags.Value1);
                        type &= ~((uint)OptionFlags.Value4);
                    }
                }
                var rawButtons = (int)type;

                // Process Mouse buttons
                // Check swap buttons setting
                if(options.enabled && options.swapButtons)
                {
                    UpdateButton(1, rawButtons, 1, 2);
                    UpdateButton(0, rawButtons, 4, 8);
                }
                else
                {
                    UpdateButton(0, rawButtons, 1, 2);
                    UpdateButton(1, rawButtons, 4, 8);
                }
                // Buttons 2 to 4 use the next three down/up bit pairs.
                UpdateButton(2, rawButtons, 16, 32);
                UpdateButton(3, rawButtons, 64, 128);
                UpdateButton(4, rawButtons, 256, 512);
            }

            LastEventTime = rawData.uBzpEvJuTtfYtHcoWHAQezRrNwJi;
            LastEventId = rawData.ExtraInformation;

            // Process position
            var lastMode = mode;
            mode = rawData.Flags;
            // A mode switch drops the stored origin, so the first absolute sample afterwards adds
            // no movement.
            if(mode != lastMode)
            {
                hasAbsoluteOrigin = false;
            }

            // Relative moves add half the raw delta with Y negated: LastX 10 and LastY 4 add 5 to
            // cursorX and -2 to cursorY.
            if(mode == 0)
            {
                // No flags set, which means relative
                cursorX += rawData.LastX * 0.5f;
                cursorY += rawData.LastY * 0.5f * -1f; // invert vertical
            }
            else if((mode & MouseMode.MoveAbsolute) != 0)
            {
                // The virtual-desktop flag decides whether the 0..65535 range maps onto the whole
                // virtual desktop or the primary screen.
                bool xIsVirtual = ((mode & MouseMode.VirtualDesktop) != 0);
                var absoluteIntWidth = NativeKeyboardInput.GetSystemMetrics(xIsVirtual ? KeyboardLayoutCatalog.SM_CXVIRTUALSCREEN : KeyboardLayoutCatalog.SM_CXSCREEN);
                var absoluteIntHeight = NativeKeyboardInput.GetSystemMetrics(xIsVirtual ? KeyboardLayoutCatalog.SM_CYVIRTUALSCREEN : KeyboardLayoutCatalog.SM_CYSCREEN);

                // convert to unit coords then to device coords
                var deviceX = (int)(rawData.LastX / 65535.0f * absoluteIntWidth);
                // Y is flipped so that larger values point up. For X, LastX 16384 on a 1920-wide
                // screen gives 16384/65535*1920 ≈ 480.
                var deviceY = (int)((65535.0f - rawData.LastY) / 65535.0f * absoluteIntHeight);

                // first reading after a mode change sets the origin
                if(!hasAbsoluteOrigin)
                {
                    // First sample after a reset or mode change only records the origin, giving a
                    // zero delta.
                    previousAbsoluteX = deviceX;
                    previousAbsoluteY = deviceY;
                    hasAbsoluteOrigin = true;
                }

                // Accumulate deltas
                cursorX += (deviceX - previousAbsoluteX);
                cursorY += (deviceY - previousAbsoluteY);

                previousAbsoluteX = deviceX;
                previousAbsoluteY = deviceY;
            }
            else
            {
                // Any other mode overwrites the cursor values with the raw coordinates instead of
                // summing them.
                cursorX = rawData.LastX;
                cursorY = rawData.LastY;
            }

            // Process Mouse scroll wheel
            if(rawData.WheelDelta != 0) // Any data given at all?
            {
                // Magnitudes below 120 count as one notch in their direction; larger ones use
                // integer division, so 60 gives 1, 240 gives 2 and -300 gives -2.
                int delta = ((MathTools.Abs(rawData.WheelDelta) < WheelDelta) ? MathTools.Sign(rawData.WheelDelta) : (rawData.WheelDelta / WheelDelta));

                // Vertical Scroll
                if((type & (uint)OptionFlags.Value1024) != 0)
                {
                    wheelVertical += delta;
                }

                // Horizontal Scroll
                else if((type & HorizontalWheelFlag) != 0)
                {
                    wheelHorizontal += delta;
                }
            }
        }

        public void WriteData(ControllerDataUpdater updater)
        {
            {
                // Axis order matches the map built in CreateHardwareMap: X, Y, vertical wheel,
                // horizontal wheel.
                var axes = updater.axisValues;
                axes[0] = cursorX;
                axes[1] = cursorY;
                axes[2] = wheelVertical;
                axes[3] = wheelHorizontal;
            }
            {
                var buttons = updater.buttonValues;
                for(int i = 0; i < 5; i++)
                {
                    // Reports down if held or pressed at any point since the last clear.
                    buttons[i] = buttonStates[i] || buttonPressedThisFrame[i];
                }
            }

            // Clearing after writing lets the next frame start from zero unless this frame was
            // already cleared.
            UpdateFrame();
        }

        public void Refresh()
        {
            UpdateFrame();
        }

        /// <summary>
        /// Shared by WriteData and Refresh; whichever runs first in a Rewired frame clears the
        /// per-frame input and the other then does nothing.
        /// </summary>
        private void UpdateFrame()
        {
            // Do not update multiple times per Rewired frame.
            if(lastUpdateFrame == ReInput.absFrame) return;

            ClearTransientInput();

            // update frame count
            lastUpdateFrame = ReInput.absFrame;
        }

        public void ResetState()
        {
            cursorX = 0.0f;
            cursorY = 0.0f;
            LastEventId = 0;
            // Mode changes to MoveRelative, while LastEventTime keeps its value.
            mode = MouseMode.MoveRelative;
            wheelVertical = 0.0f;
            wheelHorizontal = 0.0f;
            Array.Clear(buttonStates, 0, 5);
            Array.Clear(buttonPressedThisFrame, 0, 5);
            hasAbsoluteOrigin = false;
        }

        /// <summary>
        /// Leaves buttonStates and the absolute origin untouched, so held buttons and absolute
        /// tracking continue into the next frame.
        /// </summary>
        public void ClearTransientInput()
        {
            cursorX = 0.0f;
            cursorY = 0.0f;
            wheelVertical = 0.0f;
            wheelHorizontal = 0.0f;
            Array.Clear(buttonPressedThisFrame, 0, 5);
        }

        /// <summary>
        /// Both bits set gives None, as does neither: with down 1 and up 2, flags 1 give Pressed, 2
        /// give Released and 3 give None.
        /// </summary>
        private ButtonTransition GetTransition(Int32 flags, Int32 downFlag, Int32 upFlag)
        {
            if((flags & downFlag) == downFlag)
            {
                if((flags & upFlag) == upFlag)
                {
                    return ButtonTransition.None;
                }
                else
                {
                    return ButtonTransition.Pressed;
                }
            }
            else
            {
                if((flags & upFlag) == upFlag)
                {
                    return ButtonTransition.Released;
                }
                else return ButtonTransition.None;
            }
        }

        private void UpdateButton(int index, int flags, int downFlag, int upFlag)
        {
            // Set Button
            ButtonTransition transition;
            transition = GetTransition(flags, downFlag, upFlag);

            // A release changes only a held button, and a press only an unheld one.
            if(buttonStates[index])
            {
                if(transition == ButtonTransition.Released)
                {
                    buttonStates[index] = false;
                }
            }
            else if(transition == ButtonTransition.Pressed)
            {
                buttonStates[index] = true;
            }

            // Latched even when the button was already held.
            if(transition == ButtonTransition.Pressed)
            {
                // Note the button was pressed
                // This lets a button down and up within the same frame still register
                buttonPressedThisFrame[index] = true;
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        /// <summary>
        /// Returns true only when the cursor lies inside the window rectangle but outside the
        /// client area; any failed system call yields false.
        /// </summary>
        private static bool IsCursorOverWindowFrame(IntPtr windowHandle)
        {
            const UInt32 firstArgument = 0, lastArgument = 0;
            // Only success of opening the input desktop matters here; the handle is closed right
            // away.
            var handle = NativeKeyboardInput.OpenInputDesktop(firstArgument, false, lastArgument);
            if(IntPtr.Zero == handle)
                return false;
            CloseDesktop(handle);

            PackedPoint origin;
            if(!NativeKeyboardInput.ClientToScreen(windowHandle, out origin))
                return false;

            PackedPoint cursor;
            if(!NativeKeyboardInput.GetCursorPos(out cursor))
                return false;

            ScreenRect clientRect;
            if(!NativeKeyboardInput.GetClientRect(windowHandle, out clientRect))
                return false;

            // Cursor offset from the client origin, compared with the client size; both edges are
            // inclusive, so offset (800, 600) in an 800x600 client still counts as inside.
            var offsetX = cursor.X - origin.X;
            var offsetY = cursor.Y - origin.Y;

            if(offsetX >= 0 && offsetY >= 0
                && offsetX <= clientRect.Right
                && offsetY <= clientRect.Bottom)
                return false;

            ScreenRect windowRect;
            if(!NativeKeyboardInput.GetWindowRect(windowHandle, out windowRect))
                return false;

            // Inclusive test against the whole window rectangle; with client origin (100, 130) and
            // cursor (105, 120), offsetY is -10, so this returns true if the window top is at 120
            // or above.
            return cursor.X >= windowRect.Left
                        && cursor.X <= windowRect.Right
                        && cursor.Y >= windowRect.Top
                        && cursor.Y <= windowRect.Bottom;
        }
    }
    
    /// <summary>
    /// Cached system mouse settings read through GetSystemMetrics and SystemParametersInfo, shared
    /// by every loop state.
    /// </summary>
    class MouseOptions
    {
        public bool enabled
        {
            get
            {
                return isEnabled;
            }
            set
            {
                // Changing either setter rereads the settings at once and restarts the refresh
                // interval.
                if(value == isEnabled) return;
                isEnabled = value;
                ReadSettings(true);
            }
        }
        public bool swapButtons
        {
            get
            {
                return swapButtonsValue;
            }
        }
        public bool applySpeed
        {
            get
            {
                return applySpeedValue;
            }
            set
            {
                if(applySpeedValue == value) return;
                applySpeedValue = value;
                ReadSettings(true);
            }
        }
        public int speed
        {
            get
            {
                return speedValue;
            }
        }

        private bool isEnabled;
        private bool swapButtonsValue;
        private bool applySpeedValue;
        /// <summary>
        /// Stays 10 unless applySpeed is on, since the speed is only queried then.
        /// </summary>
        private int speedValue = 10;
        private readonly float refreshInterval;
        private double nextRefreshTime;
        
        public MouseOptions(bool enabled, float refreshInterval)
        {
            isEnabled = enabled;
            this.refreshInterval = refreshInterval;
            ReadSettings(false);
        }

        /// <summary>
        /// Called from ApplyUpdateLoop; it rereads only while enabled and once ReInput.realTime has
        /// reached nextRefreshTime.
        /// </summary>
        public void RefreshIfDue()
        {
            // Don't update if disabled
            if(!isEnabled) return;

            // Refresh no more than the specified refresh interval
            if(ReInput.realTime < nextRefreshTime) return;
            
            // Get new values
            ReadSettings(true);
        }

        /// <summary>
        /// The constructor passes false, leaving nextRefreshTime at 0 so the first RefreshIfDue
        /// reads again.
        /// </summary>
        private void ReadSettings(bool scheduleNext)
        {
            const UInt32 getMouseSpeed = 112;
            const UInt32 b = 0;
            const UInt32 f = 0;

            if(applySpeedValue)
            {
                // The get-mouse-speed query writes straight into speedValue through the ref
                // argument.
                NativeKeyboardInput.SystemParametersInfo(getMouseSpeed, b, ref speedValue, f);
            }
            // Any positive SM_SWAPBUTTON result means the primary and secondary buttons are
            // swapped.
            swapButtonsValue = (0 < NativeKeyboardInput.GetSystemMetrics(KeyboardLayoutCatalog.SM_SWAPBUTTON));
            if(scheduleNext) nextRefreshTime = ReInput.realTime + refreshInterval;
        }
    }
}
