/*
 * Turns raw mouse events into per-update-loop mouse state: five buttons plus four axes for X, Y,
 * vertical wheel and horizontal wheel. Each raw event passed to DispatchRawEvent is applied under
 * a shared lock to one MouseUpdateState per configured update loop. UpdateInputData writes the
 * current loop's state into a ControllerDataUpdater and then resets the per-frame values. Focus,
 * pause, enable and reset callbacks clear the states. A shared MouseRefreshThrottle decides
 * whether button indices 0 and 1 trade their raw flag pairs. The constructor subscribes to ReInput
 * events, so Dispose must be called to detach them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

internal class MouseInputSource : System.IDisposable, Rewired.Interfaces.IUnifiedMouseSource
{
    public Rewired.InputSource InputSource { get { return (Rewired.InputSource)5; } }
    /// <summary>
    /// Built by CreateControllerMap on first access, then cached for every later read.
    /// </summary>
    public Rewired.HardwareControllerMap_Game ControllerMap { get { if (controllerMap == null) controllerMap = CreateControllerMap(); return controllerMap; } }
    public int ButtonCount { get { return 5; } }
    public int AxisCount { get { return 4; } }
    public Vector2 MousePosition { get { return Rewired.ThreadSafeUnityInput.mouse.mousePosition; } }
    public Rewired.Controller.Extension Extension { get { return null; } }

    /// <summary>
    /// Holds one MouseUpdateState per update loop; the Current entry is the one selected by
    /// SetUpdateLoop.
    /// </summary>
    private Rewired.UpdateLoopDataSet<MouseUpdateState> updateLoopDataSets;
    private Rewired.HardwareControllerMap_Game controllerMap;
    /// <summary>
    /// A single instance is shared by every MouseUpdateState, so one refresh changes the button
    /// mapping for all loops.
    /// </summary>
    private MouseRefreshThrottle refreshThrottle;
    /// <summary>
    /// Cached result of ReInput.IsInputAllowed. It is refreshed on loop change, focus change and
    /// time-scale pause, and DispatchRawEvent drops events while it is false.
    /// </summary>
    private bool inputAllowed;
    /// <summary>
    /// Last value read by UpdateSystemSetting. It starts at 0, so the constructor's call returns
    /// the first reading itself.
    /// </summary>
    private int systemSettingValue;
    /// <summary>
    /// Serializes event application, frame resets, clearing and data writes across all update-loop
    /// states.
    /// </summary>
    private readonly object syncLock = new object();

    private const int mouseButtonCount = 5;
    private const int mouseAxisCount = 4;
    private const bool defaultThrottleEnabled = true;
    private const float defaultRefreshInterval = 2f;
    private bool disposed;

    public MouseInputSource(Rewired.Config.UpdateLoopSetting updateLoopSetting)
    {
        // Runs before the states exist; its return value is ignored here.
        UpdateSystemSetting();
        refreshThrottle = new MouseRefreshThrottle(true, 2f);
        updateLoopDataSets = new Rewired.UpdateLoopDataSet<MouseUpdateState>(updateLoopSetting);
        // Pooled list with capacity 3, returned to the pool when the using block ends.
        using (Rewired.Utils.TempListPool.TList<Rewired.UpdateLoopType> updateLoops = Rewired.Utils.TempListPool.GetTList<Rewired.UpdateLoopType>(3))
        {
            List<Rewired.UpdateLoopType> updateLoopsList = updateLoops.list;
            Rewired.EnumConverter.ToUpdateLoopTypes(updateLoopSetting, updateLoopsList);
            // The list order decides which set index holds which loop. Every state gets the same
            // throttle instance.
            for (int i = 0; i < updateLoopsList.Count; i++) updateLoopDataSets[i] = new MouseUpdateState(refreshThrottle, updateLoopsList[i]);
        }
        inputAllowed = Rewired.ReInput.IsInputAllowed(Rewired.ControllerType.Mouse);
        // Disposal removes these four handlers. The Monitor(true) call is undone only on an
        // explicit Dispose.
        Rewired.ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        Rewired.ThreadSafeUnityInput.mouse.Monitor(true);
        Rewired.ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        Rewired.ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
        Rewired.ReInput.UpdateEndedEvent += OnUpdateEnded;
    }

    public void SetUpdateLoop(Rewired.UpdateLoopType updateLoop)
    {
        updateLoopDataSets.SetUpdateLoop(updateLoop);
        // Refreshes the throttle only when it is enabled and its interval has elapsed, so calls
        // from every loop switch stay cheap.
        refreshThrottle.RefreshIfDue();
        inputAllowed = Rewired.ReInput.IsInputAllowed(Rewired.ControllerType.Mouse);
    }

    public void DispatchRawEvent(MouseEventData args)
    {
        // Events arriving while input is disallowed are discarded entirely; none of the states
        // sees them.
        if (!inputAllowed) return;
        lock (syncLock)
        {
            int setCount = updateLoopDataSets.Count;
            // Each loop keeps its own accumulation, so an event counts once per loop rather than
            // once overall.
            for (int i = 0; i < setCount; i++) updateLoopDataSets[i].ApplyRawEvent(args);
        }
    }

    public void OnInputReset(bool b)
    {
        ClearAllStates();
    }

    public void OnEnableChanged(bool b)
    {
        // Clears only when the reading dropped. For example, 1 to 0 returns -1 and clears, while 0
        // to 1 returns 1 and leaves the states as they are.
        if (UpdateSystemSetting() < 0) ClearAllStates();
    }

    private int UpdateSystemSetting()
    {
        int previousValue = systemSettingValue;
        int value;
        // A count supplied by InputSourceManager wins. Otherwise the system metric is reduced to 0
        // or 1.
        if (InputSourceManager.TryGetDeviceCount(SystemSettingKeys.aRdzXspcZEwwKGtwkFYsQlphRFg, out value)) systemSettingValue = value;
        else systemSettingValue = NativeMouse.GetSystemMetrics(NativeConstants.MousePresent) == 0 ? 0 : 1;
        // Returns the change, not the value: new reading minus previous reading.
        return systemSettingValue - previousValue;
    }

    private void OnApplicationFocusChanged(bool focused)
    {
        inputAllowed = Rewired.ReInput.IsInputAllowed(Rewired.ControllerType.Mouse);
        // Gaining focus only refreshes the flag. Losing it clears every state when input is no
        // longer allowed, so held buttons are not left down.
        if (focused) return;
        if (!inputAllowed) ClearAllStates();
    }

    private void OnEditorPauseChanged(bool paused)
    {
    }

    private void OnTimeScalePauseChanged(bool paused)
    {
        // Ignored unless FixedUpdate is one of the configured loops, since the fixed-update set
        // index is used below.
        if ((Rewired.ReInput.configVars.updateLoop & Rewired.Config.UpdateLoopSetting.FixedUpdate) == 0) return;
        inputAllowed = Rewired.ReInput.IsInputAllowed(Rewired.ControllerType.Mouse);
        lock (syncLock)
        {
            // Calls EndFrame directly rather than EndFrameOnce, so the fixed-update state's
            // per-frame values reset even if they were already reset this frame.
            updateLoopDataSets[updateLoopDataSets.fixedUpdateSetIndex].EndFrame();
        }
    }

    private void OnUpdateEnded(Rewired.UpdateLoopType updateLoop)
    {
        lock (syncLock)
        {
            // Ends the frame for the finished loop's state. The once-per-frame guard stops a
            // double reset when WriteInputData already did it.
            updateLoopDataSets.Get(updateLoop).UpdateFrame();
        }
    }

    private void ClearAllStates()
    {
        lock (syncLock)
        {
            int setCount = updateLoopDataSets.Count;
            for (int i = 0; i < setCount; i++) updateLoopDataSets[i].ClearState();
        }
    }

    public void UpdateInputData(Rewired.ControllerDataUpdater dataUpdater)
    {
        lock (syncLock)
        {
            // Writes only the current loop's state; WriteInputData then resets that state's
            // per-frame values.
            updateLoopDataSets.Current.WriteInputData(dataUpdater);
        }
    }


    public void Clear()
    {
        ClearAllStates();
    }

    private Rewired.HardwareControllerMap_Game CreateControllerMap()
    {
        int[] buttons;
        int[] axes;
        int buttonsIndex;
        int axesIndex;
        int index;
        Rewired.AxisCalibrationData[] axisCalibrationData;
        Rewired.AxisRange[] axisRanges;
        Rewired.Data.Mapping.HardwareAxisInfo[] axisInfos;
        Rewired.Data.Mapping.HardwareButtonInfo[] buttonInfos;
        int i;
        float sensitivity;

        // Copies the shared element identifier list so the map has its own array.
        Rewired.ControllerElementIdentifier[] elementIdentifiers = new Rewired.ControllerElementIdentifier[((ICollection<Rewired.ControllerElementIdentifier>)Rewired.Consts.rawInputUnifiedMouseElementIdentifiers).Count];
        for (int i0 = 0; i0 < elementIdentifiers.Length; i0++)
        {
            elementIdentifiers[i0] = new Rewired.ControllerElementIdentifier(Rewired.Consts.rawInputUnifiedMouseElementIdentifiers[i0]);
        }
        buttons = new int[5];
        axes = new int[4];
        // Splits identifiers by type in list order; other element types are skipped. The arrays
        // hold 5 buttons and 4 axes, so more of either type would throw IndexOutOfRangeException.
        for (buttonsIndex = 0, axesIndex = 0, i = 0; i < elementIdentifiers.Length; i++)
        {
            switch (elementIdentifiers[i].elementType)
            {
                case Rewired.ControllerElementType.Axis:
                    axes[axesIndex++] = elementIdentifiers[i].id;
                    break;
                case Rewired.ControllerElementType.Button:
                    buttons[buttonsIndex++] = elementIdentifiers[i].id;
                    break;
            }
        }

        axisCalibrationData = new Rewired.AxisCalibrationData[4];
        axisRanges = new Rewired.AxisRange[4];
        axisInfos = new Rewired.Data.Mapping.HardwareAxisInfo[4];
        buttonInfos = new Rewired.Data.Mapping.HardwareButtonInfo[5];
        for (index = 0; index < 4; index++)
        {
            axisCalibrationData[index] = Rewired.AxisCalibrationData.Raw;
            axisRanges[index] = Rewired.AxisRange.Full;
            sensitivity = 0;
            // Axes 0 and 1 (X and Y in WriteInputData) get sensitivity 100, and the wheel axes 2
            // and 3 get 2. All four are relative, raw-calibrated and full range.
            switch (index)
            {
                case 0:
                    sensitivity = 100;
                    break;
                case 1:
                    sensitivity = 100;
                    break;
                default:
                    sensitivity = 2;
                    break;
            }
            axisInfos[index] = new Rewired.Data.Mapping.HardwareAxisInfo(Rewired.AxisCoordinateMode.Relative, false, sensitivity, Rewired.Data.Mapping.SpecialAxisType.None);
        }
        for (index = 0; index < 5; index++)
        {
            buttonInfos[index] = new Rewired.Data.Mapping.HardwareButtonInfo();
        }

        // Map identifier is default-constructed and the last argument is null.
        return new Rewired.HardwareControllerMap_Game("Mouse", new Rewired.HardwareControllerMapIdentifier(), elementIdentifiers, buttons, axes, axisCalibrationData, axisRanges, axisInfos, buttonInfos, null);

    }

    public void Dispose()
    {
        // Suppressing finalization is valid only after the unsubscribe has run here.
        ReleaseResources(true);
        System.GC.SuppressFinalize(this);
    }

    ~MouseInputSource()
    {
        // Finalizer path: detaches events but skips Monitor(false).
        ReleaseResources(false);
    }

    protected virtual void ReleaseResources(bool disposing)
    {
        // Repeated calls return at once, so handlers are removed only once.
        if (disposed)
        {
            return;
        }
        Rewired.ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        Rewired.ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        Rewired.ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;
        Rewired.ReInput.UpdateEndedEvent -= OnUpdateEnded;
        if (disposing) Rewired.ThreadSafeUnityInput.mouse.Monitor(false);
        disposed = true;
    }

    /// <summary>
    /// Per-update-loop mouse state. Raw events accumulate movement and wheel deltas and track held
    /// buttons until EndFrame resets the per-frame values.
    /// </summary>
    private class MouseUpdateState
    {
        private enum ButtonChange
        {
            None = 0,
            Pressed = 1,
            Released = 2,
        }

        public readonly Rewired.UpdateLoopType UpdateLoop;

        public uint SequenceNumber;
        public uint EventTimestamp;
        public GrsKOcYRjgyqpfMvmuSxKlUPQJS ButtonState;
        public float PositionX;
        public float PositionY;
        public float VerticalWheel;
        public float HorizontalWheel;
        /// <summary>
        /// buttonsDown tracks held state across frames; buttonsPressedThisFrame remembers any press
        /// since the last EndFrame.
        /// </summary>
        private bool[] buttonsDown;
        private bool[] buttonsPressedThisFrame;
        private MouseRefreshThrottle throttle;

        private const int WheelDelta = 120;
        private const int HorizontalWheelFlag = 2048;
        /// <summary>
        /// Frame number of the last EndFrameOnce reset, compared with ReInput.absFrame.
        /// </summary>
        private uint lastEndFrame;
        private int lastAbsoluteX;
        private int lastAbsoluteY;
        /// <summary>
        /// lastAbsoluteX/Y hold the previous absolute position in pixels. hasLastAbsolute false
        /// means the next absolute event only sets the reference.
        /// </summary>
        private bool hasLastAbsolute;

        public MouseUpdateState(MouseRefreshThrottle windowsPrefs, Rewired.UpdateLoopType updateLoop)
        {
            throttle = windowsPrefs;
            UpdateLoop = updateLoop;
            buttonsDown = new bool[5];
            buttonsPressedThisFrame = new bool[5];
        }

        public void ApplyRawEvent(MouseEventData args)
        {
            MouseEventFlags flags = args.ButtonFlags;
            if (flags != 0)
            {
                // Under either of these flags, if this window is both active and foreground and
                // the cursor lies in its non-client area, bits 1 and 4 are cleared. Those are the
                // press bits read below for indices 0 and 1, so those presses are ignored.
                if ((flags & MouseEventFlags.NgSUINhZTqRxcjZhsaIzyzVIZAd) != 0 || (flags & MouseEventFlags.zDGeJQjHtHjauEOQDqTSKgcncRjf) != 0)
                {
                    IntPtr windowHandle = NativeMouse.GetActiveWindow();
                    if (NativeMouse.GetForegroundWindow() == windowHandle && IsCursorInNonClientArea(windowHandle))
                    {
                        flags &= ~(MouseEventFlags)1;
                        flags &= ~(MouseEventFlags)4;
                    }
                }

                int buttonFlags = (int)flags;
                // With the throttle enabled and reporting hardware active, index 1 reads flags 1/2
                // and index 0 reads 4/8; otherwise the pairs are the other way round.
                if (throttle.IsEnabled && throttle.IsHardwareActive)
                {
                    UpdateButton(1, buttonFlags, 1, 2);
                    UpdateButton(0, buttonFlags, 4, 8);
                }
                else
                {
                    UpdateButton(0, buttonFlags, 1, 2);
                    UpdateButton(1, buttonFlags, 4, 8);
                }
                // Indices 2 to 4 always use fixed press/release pairs.
                UpdateButton(2, buttonFlags, 16, 32);
                UpdateButton(3, buttonFlags, 64, 128);
                UpdateButton(4, buttonFlags, 256, 512);
            }

            SequenceNumber = args.muxLeJrKtoaKiEARmHZUxlhWCql;
            EventTimestamp = args.BKRNOxwJoHqThjRLNTBVSYNPjxH;
            ButtonState = args.StateFlags;
            // A zero state means relative motion: X and Y are halved and added, with Y negated.
            // For example, X=10, Y=10 gives PositionX += 5 and PositionY -= 5.
            if (ButtonState == 0)
            {
                PositionX += args.X * 0.5f;
                PositionY += args.Y * 0.5f * -1f;
            }
            else if ((ButtonState & GrsKOcYRjgyqpfMvmuSxKlUPQJS.GTjoNCwiUNEmndKqhNynizqGMvAC) == 0)
            {
                PositionX = args.X;
                PositionY = args.Y;
            }
            else
            {
                // Absolute coordinates are scaled from 0..65535 to the virtual-desktop or
                // primary-screen size in pixels.
                bool virtualDesktop = (ButtonState & GrsKOcYRjgyqpfMvmuSxKlUPQJS.IHnCqYuELItUBGBTtGUPUkdjnBE) != 0;
                int widthMetric = virtualDesktop ? NativeConstants.VirtualScreenWidth : NativeConstants.ScreenWidth;
                int width = NativeMouse.GetSystemMetrics(widthMetric);
                int height = NativeMouse.GetSystemMetrics(virtualDesktop ? NativeConstants.VirtualScreenHeight : NativeConstants.ScreenHeight);
                int absoluteX = (int)(args.X / 65535f * width);
                // Y is inverted. On a 1080-pixel-high screen, Y=0 maps to 1080 and Y=65535 maps to
                // 0.
                int absoluteY = (int)((65535f - args.Y) / 65535f * height);
                // The first absolute event after a clear anchors here, so it adds a delta of 0
                // rather than a jump from the origin.
                if (!hasLastAbsolute)
                {
                    lastAbsoluteX = absoluteX;
                    lastAbsoluteY = absoluteY;
                    hasLastAbsolute = true;
                }
                // Adds half the pixel delta. Moving from x=960 to x=970 adds 5 to PositionX.
                PositionX += (absoluteX - lastAbsoluteX) * 0.5f;
                PositionY += (absoluteY - lastAbsoluteY) * 0.5f;
                lastAbsoluteX = absoluteX;
                lastAbsoluteY = absoluteY;
            }

            if (args.WheelData == 0) return;
            // Whole notches are counted by integer division by 120; smaller nonzero amounts count
            // as one step in their direction. 240 gives 2, 250 gives 2, 30 gives 1 and -60 gives
            // -1.
            int wheel = Rewired.Utils.MathTools.Abs(args.WheelData) < WheelDelta ? Rewired.Utils.MathTools.Sign(args.WheelData) : args.WheelData / WheelDelta;
            // The vertical wheel takes priority. The horizontal wheel is checked only when the
            // vertical flag is absent, and the delta is dropped if neither flag is set.
            if ((flags & MouseEventFlags.jPShgNTpFityHhjFdvYyCjxjgZe) != 0)
            {
                VerticalWheel += wheel;
                return;
            }
            if ((flags & (MouseEventFlags)HorizontalWheelFlag) != 0) HorizontalWheel += wheel;
        }

        public void WriteInputData(Rewired.ControllerDataUpdater data)
        {
            float[] axisValues = data.axisValues;
            axisValues[0] = PositionX;
            axisValues[1] = PositionY;
            axisValues[2] = VerticalWheel;
            axisValues[3] = HorizontalWheel;
            bool[] buttonValues = data.buttonValues;
            for (int i = 0; i < 5; i++)
            {
                // A button reads true if held or pressed since the last reset. A press and release
                // inside one frame therefore still reports true for that frame.
                buttonValues[i] = (buttonsDown[i] || buttonsPressedThisFrame[i]);
            }
            // Writing consumes the frame, so positions, wheels and press latches restart from
            // zero.
            EndFrameOnce();
        }

        public void UpdateFrame()
        {
            EndFrameOnce();
        }

        private void EndFrameOnce()
        {
            // Both WriteInputData and UpdateFrame call this, and the check lets the reset happen
            // at most once per absFrame.
            if (lastEndFrame == Rewired.ReInput.absFrame) return;
            EndFrame();
            lastEndFrame = Rewired.ReInput.absFrame;
        }

        /// <summary>
        /// Full reset: unlike EndFrame, this also drops held buttons, the timestamp and the
        /// absolute-position anchor.
        /// </summary>
        public void ClearState()
        {
            PositionX = 0.0f;
            PositionY = 0.0f;
            EventTimestamp = 0;
            ButtonState = GrsKOcYRjgyqpfMvmuSxKlUPQJS.HXGyaqSKssAApsdKnOBUFnrmDxM;
            VerticalWheel = 0.0f;
            HorizontalWheel = 0.0f;
            System.Array.Clear(buttonsDown, 0, 5);
            System.Array.Clear(buttonsPressedThisFrame, 0, 5);
            hasLastAbsolute = false;
        }
        /// <summary>
        /// Per-frame reset only; buttonsDown is kept, so held buttons stay held.
        /// </summary>
        public void EndFrame()
        {
            PositionX = 0.0f;
            PositionY = 0.0f;
            VerticalWheel = 0.0f;
            HorizontalWheel = 0.0f;
            System.Array.Clear(buttonsPressedThisFrame, 0, 5);
        }
        private bool IsPressedWithoutRelease(int flags, int downFlag, int upFlag)
        {
            if ((flags & downFlag) == downFlag && (flags & upFlag) != upFlag) return true;
            return false;
        }
        /// <summary>
        /// Press bit alone gives Pressed and release bit alone gives Released. Both or neither
        /// gives None.
        /// </summary>
        private ButtonChange GetButtonChange(int flags, int downFlag, int upFlag)
        {
            if ((flags & downFlag) == downFlag)
            {
                if ((flags & upFlag) == upFlag) return ButtonChange.None;
                return ButtonChange.Pressed;
            }
            else if ((flags & upFlag) == upFlag) return ButtonChange.Released;
            return ButtonChange.None;
        }
        /// <summary>
        /// Held state changes only on a real transition, and any Pressed latches the button for
        /// this frame. With flags=1 and pair 1/2, an unheld button becomes held and latched;
        /// flags=2 then releases it.
        /// </summary>
        private void UpdateButton(int button, int flags, int downFlag, int upFlag)
        {
            ButtonChange change = GetButtonChange(flags, downFlag, upFlag);
            if (buttonsDown[button])
            {
                if (change == ButtonChange.Released) buttonsDown[button] = false;
            }
            else
            {
                if (change == ButtonChange.Pressed) buttonsDown[button] = true;
            }
            if (change == ButtonChange.Pressed) buttonsPressedThisFrame[button] = true;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        /// <summary>
        /// Returns true only when the cursor is inside the window rectangle but outside its client
        /// rectangle. Any failing native call returns false.
        /// </summary>
        private static bool IsCursorInNonClientArea(IntPtr windowHandle)
        {
            CursorPoint cursor;
            CursorPoint clientOrigin;
            ScreenBounds clientBounds;
            // The desktop handle is only a check that the input desktop can be opened, and it is
            // closed at once.
            IntPtr desktop = NativeMouse.OpenInputDesktop(0u, false, 0u);
            if (desktop == IntPtr.Zero) return false;
            CloseDesktop(desktop);
            if (!NativeMouse.GetClientOrigin(windowHandle, out clientOrigin)) return false;
            if (!NativeMouse.GetCursorPos(out cursor)) return false;
            if (!NativeMouse.GetClientRect(windowHandle, out clientBounds)) return false;
            // Converts screen coordinates to client coordinates. With origin (100,50) and cursor
            // (90,60), clientX is -10, so the cursor is outside the client area.
            int clientX = cursor.X - clientOrigin.X;
            int clientY = cursor.Y - clientOrigin.Y;
            if (clientX >= 0 && clientY >= 0 && clientX <= clientBounds.Right && clientY <= clientBounds.Bottom) return false;
            ScreenBounds windowBounds;
            if (!NativeMouse.GetWindowRect(windowHandle, out windowBounds)) return false;
            // Inclusive bounds on all four edges; the point above is inside a window spanning
            // (80,20)-(900,700), giving true.
            return cursor.X >= windowBounds.Left && cursor.X <= windowBounds.Right && cursor.Y >= windowBounds.Top && cursor.Y <= windowBounds.Bottom;
        }
    }

    /// <summary>
    /// Periodically re-reads system mouse settings. refreshInterval seconds of ReInput.realTime
    /// separate scheduled refreshes.
    /// </summary>
    private class MouseRefreshThrottle
    {
        /// <summary>
        /// Changing IsEnabled or TimerEnabled refreshes immediately and reschedules; setting the
        /// same value does nothing.
        /// </summary>
        public bool IsEnabled { get { return enabled; } set { if (value == enabled) return; enabled = value; Refresh(true); } }
        public bool IsHardwareActive { get { return hardwareActive; } }
        public bool TimerEnabled { get { return timerEnabled; } set { if (timerEnabled == value) return; timerEnabled = value; Refresh(true); } }
        public int PollRate { get { return pollRate; } }

        private bool enabled;
        private bool hardwareActive;
        private bool timerEnabled;
        private readonly float refreshInterval;
        private double nextRefreshTime;
        private int pollRate = 10;

        public MouseRefreshThrottle(bool enabled, float refreshInterval)
        {
            this.enabled = enabled;
            this.refreshInterval = refreshInterval;
            // Refresh(false) leaves nextRefreshTime at 0, so the first RefreshIfDue while enabled
            // refreshes at once.
            Refresh(false);
        }

        public void RefreshIfDue()
        {
            if (!enabled) return;
            if (Rewired.ReInput.realTime < nextRefreshTime) return;
            Refresh(true);
        }

        private void Refresh(bool scheduleNext)
        {
            if (timerEnabled)
            {
                // pollRate is overwritten only while timerEnabled is true; otherwise it keeps 10.
                NativeMouse.SystemParametersInfo(112u, 0u, ref pollRate, 0u);
            }
            // Any metric value above 0 makes ApplyRawEvent trade the flag pairs of button indices
            // 0 and 1.
            hardwareActive = NativeMouse.GetSystemMetrics(NativeConstants.SwapButton) > 0;
            // Next refresh is due one interval later, for example realTime 10.5 with interval 2
            // gives 12.5.
            if (scheduleNext) nextRefreshTime = Rewired.ReInput.realTime + refreshInterval;
        }
    }
}
