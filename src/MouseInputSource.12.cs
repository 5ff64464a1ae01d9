/*
 * Turns raw mouse events into per-frame axis and button values for the input system, keeping one
 * accumulator per configured update loop. ProcessMouseEvent pushes each event into every loop's
 * UpdateLoopState under a shared lock, and UpdateInputData later copies the current loop's totals
 * into a ControllerDataUpdater. After that copy, or when the loop's update ends, the per-frame
 * deltas, wheel steps and press latches are cleared, at most once per absolute frame. A shared
 * RefreshTimer periodically re-reads a system metric that decides whether the left and right
 * buttons swap indexes. Focus and pause events either block input or reset the held state, and
 * Dispose unsubscribes from those events.
 */
using Rewired;
using Rewired.Internal;
using Rewired.Interfaces;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired.Utils;
using Rewired.Data.Mapping;
using Rewired.Utils.Interfaces;
using UnityEngine;

internal class MouseInputSource : IDisposable, IUnifiedMouseSource
{
    private class UpdateLoopState
    {
        /// <summary>
        /// Wheel delta that counts as one whole step: 120 becomes 1 step and 240 becomes 2.
        /// </summary>
        private const int WheelDeltaPerStep = 0x78;
        private const int HorizontalWheelFlag = 2048;
        public readonly UpdateLoopType UpdateLoop;
        public uint EventSequence;
        public uint DeviceFlags;
        public ScrollAccelerationMode ScrollAcceleration;
        public float DeltaX;
        public float DeltaY;
        public float WheelVertical;
        public float WheelHorizontal;
        /// <summary>
        /// Index 0-4 per button: buttonHeld follows down/up transitions across frames, while
        /// buttonPressedThisFrame latches any press until the next per-frame reset, so a click that
        /// also releases within one frame still reads as pressed once.
        /// </summary>
        private readonly bool[] buttonHeld;
        private readonly bool[] buttonPressedThisFrame;
        private RefreshTimer refreshTimer;
        /// <summary>
        /// Compared against ReInput.absFrame so that ResetOnNewFrame clears per-frame values only
        /// on its first call in each frame.
        /// </summary>
        private uint lastResetFrame;

        [DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        /// <summary>
        /// The timer instance is shared by every loop state, so the left/right swap decision is the
        /// same for all loops.
        /// </summary>
        public UpdateLoopState(RefreshTimer windowsPrefs,
            UpdateLoopType updateLoop)
        {
            refreshTimer = windowsPrefs;
            UpdateLoop = updateLoop;
            buttonHeld = new bool[5];
            buttonPressedThisFrame = new bool[5];
        }

        public void ApplyEvent(MouseEventData mouseEvent)
        {
            int buttonState;
            int wheelSteps;
            MouseButtonFlags buttonFlags = mouseEvent.ButtonFlags;
            if (buttonFlags != 0)
            {
                if ((buttonFlags & MouseButtonFlags.LeftButtonDown) != 0 ||
                    (buttonFlags & MouseButtonFlags.RightButtonDown) != 0)
                {
                    IntPtr window = NativeKeyboard.GetForegroundWindow();
                    // Drops left/right presses landing on the application's own window frame
                    // (window rect outside the client rect), so dragging or clicking the title bar
                    // or borders does not reach the game as a button press.
                    if (NativeKeyboard.GetApplicationWindow() == window && IsCursorInNonClientArea(window))
                    {
                        buttonFlags &= ~MouseButtonFlags.LeftButtonDown;
                        buttonFlags &= ~MouseButtonFlags.RightButtonDown;
                    }
                }

                buttonState = (int)buttonFlags;
                // When the timer is enabled and reports the metric as set, the first down/up flag
                // pair drives button 1 and the second drives button 0, swapping left and right;
                // otherwise they map in order.
                if (refreshTimer.IsEnabled &&
                    refreshTimer.HasMouseDevice)
                {
                    UpdateButton(1, buttonState, 1, 2);
                    UpdateButton(0, buttonState, 4, 8);
                }
                else
                {
                    UpdateButton(0, buttonState, 1, 2);
                    UpdateButton(1, buttonState, 4, 8);
                }

                UpdateButton(2, buttonState, 16, 32);
                UpdateButton(3, buttonState, 64, 128);
                UpdateButton(4, buttonState, 256, 512);
            }

            EventSequence = mouseEvent.EventSequence;
            DeviceFlags = mouseEvent.DeviceFlags;
            ScrollAcceleration = mouseEvent.ScrollAcceleration;
            // A non-default acceleration mode replaces the deltas with the event's values; the
            // default mode accumulates half of each delta and inverts Y, e.g. events with DeltaX 4
            // then 6 give 5, and DeltaY 4 gives -2.
            if (ScrollAcceleration != default(ScrollAccelerationMode))
            {
                DeltaX = mouseEvent.DeltaX;
                DeltaY = mouseEvent.DeltaY;
            }
            else
            {
                DeltaX += mouseEvent.DeltaX * 0.5f;
                DeltaY += mouseEvent.DeltaY * 0.5f * -1f;
            }

            if (mouseEvent.WheelDelta != 0)
            {
                // Deltas smaller than one step still count as one step in their direction (30
                // gives 1, -50 gives -1); larger ones divide with truncation, so 200 gives 1 and
                // -360 gives -3.
                if (Rewired.Utils.MathTools.Abs(mouseEvent.WheelDelta) < WheelDeltaPerStep)
                {
                    wheelSteps = Rewired.Utils.MathTools.Sign(mouseEvent.WheelDelta);
                }
                else
                {
                    wheelSteps = mouseEvent.WheelDelta / WheelDeltaPerStep;
                }

                // The Wheel flag is checked first, so an event carrying both flags only adds to
                // the vertical total; an event with neither adds nothing.
                if ((buttonFlags & MouseButtonFlags.Wheel) != 0)
                {
                    WheelVertical += wheelSteps;
                }
                else if ((buttonFlags & (MouseButtonFlags)HorizontalWheelFlag) != 0)
                {
                    WheelHorizontal += wheelSteps;
                }
            }
        }

        /// <summary>
        /// The updater's axis array must hold at least 3 entries and its button array at least 5. A
        /// button reads true if held now or pressed at any point since the last reset.
        /// </summary>
        public void WriteControllerData(ControllerDataUpdater dataUpdater)
        {
            float[] axisValues = dataUpdater.axisValues;
            axisValues[0] = DeltaX;
            axisValues[1] = DeltaY;
            axisValues[2] = WheelVertical;
            bool[] buttonValues = dataUpdater.buttonValues;
            for (int i = 0; i < 5; i++)
            {
                buttonValues[i] = buttonHeld[i] || buttonPressedThisFrame[i];
            }

            ResetOnNewFrame();
        }

        public void Flush()
        {
            ResetOnNewFrame();
        }

        /// <summary>
        /// The guard means WriteControllerData and Flush in the same frame clear only once, so
        /// events applied between them keep accumulating.
        /// </summary>
        private void ResetOnNewFrame()
        {
            if (lastResetFrame != ReInput.absFrame)
            {
                ResetFrameState();
                lastResetFrame = ReInput.absFrame;
            }
        }

        /// <summary>
        /// Full reset, used on pause, focus loss and Clear: unlike ResetFrameState it also releases
        /// held buttons and clears the device flags and acceleration mode.
        /// </summary>
        public void ResetState()
        {
            DeltaX = 0.0f;
            DeltaY = 0.0f;
            DeviceFlags = 0U;
            ScrollAcceleration = ScrollAccelerationMode.None;
            WheelVertical = 0.0f;
            WheelHorizontal = 0.0f;
            Array.Clear(buttonHeld, 0, 5);
            Array.Clear(buttonPressedThisFrame, 0, 5);
        }

        public void ResetFrameState()
        {
            DeltaX = 0.0f;
            DeltaY = 0.0f;
            WheelVertical = 0.0f;
            WheelHorizontal = 0.0f;
            Array.Clear(buttonPressedThisFrame, 0, 5);
        }

        /// <summary>
        /// Down and up both set in one event cancel to None, so such a button neither latches a
        /// press nor changes its held state.
        /// </summary>
        private PressState GetPressState(int flags, int downFlag, int upFlag)
        {
            if ((flags & downFlag) == downFlag)
            {
                if ((flags & upFlag) == upFlag)
                {
                    return PressState.None;
                }

                return PressState.Pressed;
            }

            if ((flags & upFlag) == upFlag)
            {
                return PressState.Released;
            }

            return PressState.None;
        }

        /// <summary>
        /// Held only changes on a transition (press while up, release while down); a press always
        /// sets the per-frame latch even if the button was already held.
        /// </summary>
        private void UpdateButton(int buttonIndex,
            int flags,
            int downFlag,
            int upFlag)
        {
            PressState state = GetPressState(flags, downFlag, upFlag);
            if (!buttonHeld[buttonIndex])
            {
                if (state == PressState.Pressed)
                {
                    buttonHeld[buttonIndex] = true;
                }
            }
            else if (state == PressState.Released)
            {
                buttonHeld[buttonIndex] = false;
            }

            if (state == PressState.Pressed)
            {
                buttonPressedThisFrame[buttonIndex] = true;
            }
        }

        /// <summary>
        /// Returns false whenever the input desktop cannot be opened or any window or cursor query
        /// fails, so uncertain cases let the click through. Both rectangle tests include their
        /// right and bottom edges.
        /// </summary>
        private static bool IsCursorInNonClientArea(IntPtr window)
        {
            IntPtr desktop = NativeKeyboard.OpenInputDesktop(0, false, 0);
            if (desktop == IntPtr.Zero)
            {
                return false;
            }

            CloseDesktop(desktop);

            NativePoint clientOrigin;
            if (!NativeKeyboard.GetClientOrigin(window, out clientOrigin))
            {
                return false;
            }

            NativePoint cursor;
            if (!NativeKeyboard.GetCursorPos(out cursor))
            {
                return false;
            }

            NativeRect clientRect;
            if (!NativeKeyboard.GetClientRect(window, out clientRect))
            {
                return false;
            }

            // Cursor position relative to the client origin, compared with the client rect whose
            // Right and Bottom are its width and height; inside means the client area, so not the
            // frame.
            int offsetX = cursor.X - clientOrigin.X;
            int offsetY = cursor.Y - clientOrigin.Y;
            if (offsetX >= 0 && offsetY >= 0 && offsetX <= clientRect.Right && offsetY <= clientRect.Bottom)
            {
                return false;
            }

            NativeRect windowRect;
            if (NativeKeyboard.GetWindowRect(window, out windowRect))
            {
                return cursor.X >= windowRect.Left &&
                    cursor.X <= windowRect.Right &&
                    cursor.Y >= windowRect.Top &&
                    cursor.Y <= windowRect.Bottom;
            }

            return false;
        }

        private enum PressState
        {
            None,
            Pressed,
            Released
        }
    }

    private class RefreshTimer
    {
        private bool isEnabled;
        private bool hasMouseDevice;
        private bool isActive;
        private readonly float refreshInterval;
        private float nextRefreshTime;

        /// <summary>
        /// The IsEnabled and IsActive setters refresh and reschedule only when the value actually
        /// changes.
        /// </summary>
        public bool IsEnabled
        {
            get => isEnabled;
            set
            {
                if (value == isEnabled) return;
                isEnabled = value;
                Refresh(true);
            }
        }

        public bool HasMouseDevice => hasMouseDevice;

        public bool IsActive
        {
            get => isActive;
            set
            {
                if (isActive != value)
                {
                    isActive = value;
                    Refresh(true);
                }
            }
        }

        public int RetryCount => retryCount;
        private int retryCount = 10;

        public RefreshTimer(bool enabled, float refreshInterval)
        {
            isEnabled = enabled;
            this.refreshInterval = refreshInterval;
            Refresh(false);
        }

        /// <summary>
        /// Throttles refreshes to one per refreshInterval seconds of real time. The constructor's
        /// Refresh(false) leaves nextRefreshTime at 0, so the first call while enabled refreshes at
        /// once.
        /// </summary>
        public void TryRefresh()
        {
            if (isEnabled && ReInput.realTime >= nextRefreshTime)
            {
                Refresh(true);
            }
        }

        /// <summary>
        /// The SystemParametersInfo call runs only while IsActive is set, and it passes retryCount
        /// by reference, so RetryCount reflects whatever that call leaves there (10 until then).
        /// </summary>
        private void Refresh(bool scheduleNext)
        {
            if (isActive)
            {
                NativeKeyboard.SystemParametersInfo(0x70, 0, ref retryCount,
                    0);
            }

            if (scheduleNext)
            {
                nextRefreshTime = ReInput.realTime + refreshInterval;
            }

            hasMouseDevice =
                NativeKeyboard.GetSystemMetrics(KeyboardLayouts.SwapButton) >
                0;
        }
    }

    /// <summary>
    /// One UpdateLoopState per configured loop, addressed by index or by loop type, with Current
    /// following SetUpdateLoop.
    /// </summary>
    private Rewired.UpdateLoopDataSet<UpdateLoopState> updateLoopStates;
    private HardwareControllerMap_Game hardwareMap;

    private RefreshTimer refreshTimer;
    private bool isInputAllowed;
    private bool isDisposed;
    /// <summary>
    /// Guards the loop states, which ProcessMouseEvent, the event handlers and UpdateInputData all
    /// touch.
    /// </summary>
    private readonly object syncRoot = new object();

    private const int DefaultButtonCount = 5;
    private const int DefaultAxisCount = 3;
    private const bool DefaultRefreshEnabled = true;
    private const float DefaultRefreshInterval = 2.0f;

    public MouseInputSource(Rewired.Config.UpdateLoopSetting updateLoopSetting)
    {
        refreshTimer = new RefreshTimer(true, 2.0f);
        updateLoopStates = new Rewired.UpdateLoopDataSet<UpdateLoopState>(updateLoopSetting);
        // The pooled list only holds the loop types long enough to build the states; the using
        // block returns it to the pool.
        using (TempListPool.TList<UpdateLoopType> tempList = TempListPool.GetTList<UpdateLoopType>(3))
        {
            List<UpdateLoopType> updateLoops = tempList.list;
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, updateLoops);
            for (int i = 0; i < updateLoops.Count; i++)
            {
                updateLoopStates[i] = new UpdateLoopState(refreshTimer, updateLoops[i]);
            }
        }

        isInputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        ThreadSafeUnityInput.mouse.Monitor(true);
        ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
        ReInput.UpdateEndedEvent += OnUpdateEnded;
    }

    /// <summary>
    /// Switches which loop state Current reads, gives the timer a chance to refresh, and re-reads
    /// whether mouse input is allowed.
    /// </summary>
    public void OnUpdateLoopChanged(UpdateLoopType updateLoop)
    {
        updateLoopStates.SetUpdateLoop(updateLoop);
        refreshTimer.TryRefresh();
        isInputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
    }

    public void ProcessMouseEvent(MouseEventData mouseEvent)
    {
        // Checked outside the lock; events arriving while input is disallowed are discarded, not
        // queued.
        if (!isInputAllowed)
        {
            return;
        }

        lock (syncRoot)
        {
            int count = updateLoopStates.Count;
            for (int i = 0; i < count; i++)
            {
                // Each loop gets the same event so each can consume and reset its own totals
                // independently.
                updateLoopStates[i].ApplyEvent(mouseEvent);
            }
        }
    }

    public void OnPauseChanged(bool isPaused)
    {
        ResetAllStates();
    }

    private void OnApplicationFocusChanged(bool hasFocus)
    {
        isInputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        // Only when focus is lost and input is disallowed are held buttons cleared; otherwise
        // existing state is kept.
        if (!hasFocus && !isInputAllowed)
        {
            ResetAllStates();
        }
    }

    private void OnEditorPauseChanged(bool isPaused)
    {
    }

    private void OnTimeScalePauseChanged(bool isPaused)
    {
        // Runs only when FixedUpdate is among the configured loops, and it clears only that loop's
        // per-frame values, keeping held buttons.
        if ((ReInput.configVars.updateLoop & Rewired.Config.UpdateLoopSetting.FixedUpdate) != 0)
        {
            isInputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
            lock (syncRoot)
            {
                updateLoopStates[updateLoopStates.fixedUpdateSetIndex]
                    .ResetFrameState();
            }
        }
    }

    /// <summary>
    /// Clears the finished loop's per-frame values unless they were already cleared this frame.
    /// </summary>
    private void OnUpdateEnded(UpdateLoopType updateLoop)
    {
        lock (syncRoot)
        {
            updateLoopStates.Get(updateLoop).Flush();
        }
    }

    private void ResetAllStates()
    {
        lock (syncRoot)
        {
            int count = updateLoopStates.Count;
            for (int i = 0; i < count; i++)
            {
                updateLoopStates[i].ResetState();
            }
        }
    }

    public InputSource SourceKind => InputSource.UnifiedMouse;
    /// <summary>
    /// Built on first access and then cached for later reads.
    /// </summary>
    public HardwareControllerMap_Game HardwareMap
    {
        get
        {
            if (hardwareMap == null)
            {
                hardwareMap = CreateHardwareMap();
            }

            return hardwareMap;
        }
    }

    public int ButtonCount => 5;
    public int AxisCount => 3;
    public Vector2 MousePosition => ThreadSafeUnityInput.mouse.mousePosition;

    /// <summary>
    /// Reads under the lock; the state consumed is the one for the loop currently set.
    /// </summary>
    public void UpdateInputData(ControllerDataUpdater dataUpdater)
    {
        lock (syncRoot)
        {
            updateLoopStates.Current.WriteControllerData(dataUpdater);
        }
    }

    public void Clear()
    {
        ResetAllStates();
    }

    private HardwareControllerMap_Game CreateHardwareMap()
    {
        // Element count comes from the names list, and the identifier id list must be at least
        // that long. Positive and negative axis names fall back to an empty string past the end of
        // their lists.
        ControllerElementIdentifier[] elements = new ControllerElementIdentifier[Rewired.Consts
                                                      .rawInputUnifiedMouseElementNames.Count];
        int index;
        for (index = 0; index < elements.Length; index++)
        {
            elements[index] = new ControllerElementIdentifier(
                Rewired.Consts.rawInputUnifiedMouseElementIdentifierIds[index],
                Rewired.Consts.rawInputUnifiedMouseElementNames[index],
                index < Rewired.Consts.rawInputUnifiedMouseAxisPositiveNames.Count
                    ? Rewired.Consts.rawInputUnifiedMouseAxisPositiveNames[index]
                    : string.Empty,
                index < Rewired.Consts.rawInputUnifiedMouseAxisNegativeNames.Count
                    ? Rewired.Consts.rawInputUnifiedMouseAxisNegativeNames[index]
                    : string.Empty,
                index < 3 ? ControllerElementType.Axis : ControllerElementType.Button,
                true);
        }

        int[] buttonIds = new int[5];
        for (int i = 0; i < 5; i++)
        {
            // Buttons are elements 3 to 7, so the element lists must have at least 8 entries or
            // this throws.
            buttonIds[i] = elements[i + 3].id;
        }

        int[] axisIds = new int[3];
        for (int i = 0; i < 3; i++)
        {
            axisIds[i] = elements[i].id;
        }

        AxisCalibrationData[] calibrations = new AxisCalibrationData[3];
        AxisRange[] ranges = new AxisRange[3];
        HardwareAxisInfo[] axisInfos = new HardwareAxisInfo[3];
        for (int i = 0; i < 3; i++)
        {
            calibrations[i] = AxisCalibrationData.Raw;
            ranges[i] = AxisRange.Full;
            // Axes are relative, raw-calibrated and full-range, matching the per-frame deltas and
            // wheel steps written by WriteControllerData.
            axisInfos[i] = new HardwareAxisInfo(AxisCoordinateMode.Relative, false, SpecialAxisType.None);
        }

        HardwareButtonInfo[] buttonInfos = new HardwareButtonInfo[5];
        for (int i = 0; i < 5; i++)
        {
            buttonInfos[i] = new HardwareButtonInfo();
        }

        return new HardwareControllerMap_Game("Mouse", new HardwareControllerMapIdentifier(), elements, buttonIds, axisIds, calibrations, ranges, axisInfos, buttonInfos,
            null);
    }

    public void Dispose()
    {
        Dispose2(true);
        // Explicit disposal already unsubscribed, so the finalizer is no longer needed.
        GC.SuppressFinalize(this);
    }

    ~MouseInputSource()
    {
        Dispose2(false);
    }

    /// <summary>
    /// Idempotent through isDisposed. Event handlers are removed on both paths, but the finalizer
    /// path skips turning off mouse monitoring and only explicit disposal does that.
    /// </summary>
    protected virtual void Dispose2(bool disposing)
    {
        if (isDisposed)
        {
            return;
        }

        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;

        if (disposing)
        {
            ThreadSafeUnityInput.mouse.Monitor(false);
        }

        isDisposed = true;
    }
}
