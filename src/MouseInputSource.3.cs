/*
 * Turns raw mouse events into per-update-loop axis and button state for a unified mouse
 * controller. The constructor builds one MouseLoopData per enabled update loop, all sharing one
 * ThrottleSettings, and subscribes to ReInput focus, pause and update-end events. ProcessRawInput
 * feeds every loop's data, while UpdateInputData copies only the current loop's data into a
 * ControllerDataUpdater and then clears that loop's per-frame deltas. Raw input, event handlers,
 * resets and reads touch loop data only under offPollingStateLock. Dispose unsubscribes the events
 * and switches off the mouse monitor.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;

internal class MouseInputSource : IDisposable, IUnifiedMouseSource {

    /// <summary>
    /// Sizes of the per-loop button arrays and of the hardware map; ButtonCount and AxisCount
    /// report these values.
    /// </summary>
    private const int xButtonCount = 5;
    private const int xAxisCount = 4;

    private const bool defaultThrottleEnabled = true;

    /// <summary>
    /// Seconds of real time between re-reads of the system mouse settings in
    /// ThrottleSettings.TickRefresh.
    /// </summary>
    private const float defaultThrottleRefreshInterval = 2f;

    /// <summary>
    /// Holds one MouseLoopData per enabled update loop, reached by position, by loop type through
    /// Get, or through Current.
    /// </summary>
    private UpdateLoopDataSet<MouseLoopData> updaterDataSet;

    /// <summary>
    /// Built on the first HardwareMap read and reused after that.
    /// </summary>
    private HardwareControllerMap_Game mouseHardwareControllerMap;

    private ThrottleSettings throttleSettings;

    /// <summary>
    /// Refreshed from ReInput.IsInputAllowed on each processed update loop and on focus or
    /// time-scale pause changes; while false, raw events are dropped.
    /// </summary>
    private bool isFocused;

    /// <summary>
    /// Last known mouse count, compared against in OnInputDevicesChanged to detect a removed mouse.
    /// </summary>
    private int mouseDeviceCount;

    private bool isDisposed;

    /// <summary>
    /// Serializes raw-event processing against frame clears, resets and reads of the loop data.
    /// </summary>
    private readonly object offPollingStateLock = new object();

    public MouseInputSource(UpdateLoopSetting updateLoopSetting) {
        // Seeds mouseDeviceCount, so the first OnInputDevicesChanged compares against a real count
        // rather than zero.
        UpdateMouseDeviceCount();

        // The single ThrottleSettings instance is shared by every MouseLoopData, so one refresh of
        // the swap-buttons setting applies to all loops.
        throttleSettings = new ThrottleSettings(defaultThrottleEnabled, defaultThrottleRefreshInterval);

        updaterDataSet = new UpdateLoopDataSet<MouseLoopData>(updateLoopSetting);

        // Create updater data for each update loop
        using(TempListPool.TList<UpdateLoopType> updateLoopTypes = TempListPool.GetTList<UpdateLoopType>(3)) {

            List<UpdateLoopType> tempList = updateLoopTypes.list;

            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, tempList);

            // Slot i holds the data for the i-th loop type in the order EnumConverter lists them.
            for(int i = 0; i < tempList.Count; i++) {
                updaterDataSet[i] = new MouseLoopData(throttleSettings, tempList[i]);
            }
        }

        isFocused = ReInput.IsInputAllowed(ControllerType.Mouse);

        // Setup events to allow us to track the input focus state
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChangedEvent;
        // Switched off again in Dispose3, but only on the explicit Dispose path.
        ThreadSafeUnityInput.mouse.Monitor(true);
        ReInput.EditorPauseChangedEvent += OnEditorPauseChangedEvent;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChangedEvent;
        ReInput.UpdateEndedEvent += OnUpdateEndedEvent;
    }

    /// <summary>
    /// Runs for each update loop: selects that loop's data, lets the throttle settings re-read
    /// system settings once their interval has passed, and refreshes the focus flag.
    /// </summary>
    public void ProcessUpdateLoop(UpdateLoopType updateLoop) {
        updaterDataSet.SetUpdateLoop(updateLoop);
        throttleSettings.TickRefresh();
        isFocused = ReInput.IsInputAllowed(ControllerType.Mouse);
    }

    public void ProcessRawInput(MouseEventData data) {

        if(!isFocused) return; // don't poll if not focused

        // Each event is applied to every loop's data, so each loop accumulates the same movement
        // on its own until it is read and cleared.
        lock(offPollingStateLock) {

            int count = updaterDataSet.Count;

            for(int i = 0; i < count; i++) {
                updaterDataSet[i].ProcessMouseEvent(data);
            }
        }
    }

    /// <summary>
    /// Pausing or resuming the application drops held buttons and accumulated movement in every
    /// loop.
    /// </summary>
    public void OnApplicationPause(bool isPaused) {

        ResetState();
    }

    public void OnInputDevicesChanged(bool changed) {

        // Only a drop in count resets state; an added mouse leaves current input untouched.
        int change = UpdateMouseDeviceCount();

        if(change < 0) {
            ResetState(); // a mouse was removed
        }
    }

    /// <summary>
    /// Returns the change in mouse count, e.g. going from 2 to 1 returns -1. When raw input cannot
    /// report a count, the system metric only says whether any mouse is present, so the count
    /// becomes 0 or 1.
    /// </summary>
    private int UpdateMouseDeviceCount() {

        int prev = mouseDeviceCount;

        int count;
        if(RawInputSource.TryGetDeviceCount(RawInputDeviceType.Mouse, out count)) {
            mouseDeviceCount = count;
        } else {
            mouseDeviceCount = NativeMouse.GetSystemMetrics(MouseButtonFlag.MousePresent) == 0 ? 0 : 1;
        }

        return mouseDeviceCount - prev;
    }

    private void OnApplicationFocusChangedEvent(bool focusStatus) {

        isFocused = ReInput.IsInputAllowed(ControllerType.Mouse);

        // Gaining focus only updates the flag; state is reset on focus loss, and then only if
        // input is no longer allowed.
        if(focusStatus) return;

        if(!isFocused) {
            ResetState();
        }
    }

    private void OnEditorPauseChangedEvent(bool isPaused) {
    }

    private void OnTimeScalePauseChangedEvent(bool isPaused) {
        // Only the fixed-update entry is cleared below, so nothing is done when FixedUpdate is not
        // polled.
        if((ReInput.configVars.updateLoop & UpdateLoopSetting.FixedUpdate) == 0) return; // not polling in FixedUpdate

        isFocused = ReInput.IsInputAllowed(ControllerType.Mouse);

        lock(offPollingStateLock) {
            // Drops movement, wheel steps and latched presses gathered for the fixed-update loop,
            // but keeps held button states.
            updaterDataSet[updaterDataSet.fixedUpdateSetIndex].ClearDeltas();
        }
    }

    private void OnUpdateEndedEvent(UpdateLoopType updateLoop) {

        lock(offPollingStateLock) {
            // The clear inside UpdateFrame is skipped if this loop's data was already cleared in
            // the same absolute frame.
            updaterDataSet.Get(updateLoop).UpdateFrame();
        }
    }

    /// <summary>
    /// Unlike ClearDeltas, this also releases held buttons and forgets the last absolute position,
    /// so the next absolute event starts from a new reference.
    /// </summary>
    private void ResetState() {

        lock(offPollingStateLock) {

            int count = updaterDataSet.Count;

            for(int i = 0; i < count; i++) {
                updaterDataSet[i].ResetFrameState();
            }
        }
    }

    public InputSource Source {
        get { return InputSource.RawInput; }
    }

    public HardwareControllerMap_Game HardwareMap {
        get {
            if(mouseHardwareControllerMap == null) {
                mouseHardwareControllerMap = CreateMouseHardwareControllerMap();
            }

            return mouseHardwareControllerMap;
        }
    }

    public int ButtonCount {
        get { return xButtonCount; }
    }

    public int AxisCount {
        get { return xAxisCount; }
    }

    /// <summary>
    /// The position comes from ThreadSafeUnityInput, not from the raw events accumulated here.
    /// </summary>
    public UnityEngine.Vector2 MousePosition {
        get { return ThreadSafeUnityInput.mouse.mousePosition; }
    }

    public Controller.Extension ControllerExtension {
        get { return null; }
    }

    /// <summary>
    /// Copies the current loop's data into the updater, which also clears that loop's deltas for
    /// this frame.
    /// </summary>
    public void UpdateInputData(ControllerDataUpdater dataUpdater) {

        lock(offPollingStateLock) {
            updaterDataSet.Current.UpdateControllerData(dataUpdater);
        }
    }

    public void Clear() {

        ResetState();
    }

    private HardwareControllerMap_Game CreateMouseHardwareControllerMap() {

        // Create element identifiers
        var mouseElementIdentifiers = new ControllerElementIdentifier[Consts.rawInputUnifiedMouseElementIdentifiers.Count];
        // One identifier per entry of Consts.rawInputUnifiedMouseElementIdentifiers, kept in that
        // list's order.
        for(int i = 0; i < mouseElementIdentifiers.Length; i++) {
            mouseElementIdentifiers[i] = new ControllerElementIdentifier(Consts.rawInputUnifiedMouseElementIdentifiers[i]);
        }

        // Sort element identifier ids into buttons and axes
        int bid = 0, aid = 0;
        var buttonIdentifierIds = new int[5];
        var axisIdentifierIds = new int[4];
        // Identifier ids are split by element type in list order, and elements of other types are
        // skipped; the arrays hold five button ids and four axis ids.
        for(int i = 0; i < mouseElementIdentifiers.Length; i++) {
            if(mouseElementIdentifiers[i].elementType == ControllerElementType.Axis) {
                axisIdentifierIds[aid++] = mouseElementIdentifiers[i].id;
            } else if(mouseElementIdentifiers[i].elementType == ControllerElementType.Button) {
                buttonIdentifierIds[bid++] = mouseElementIdentifiers[i].id;
            }
        }

        // Create axis calibration data and axis info
        var calibrationData = new AxisCalibrationData[4];
        var axisRanges = new AxisRange[4];
        var hardwareAxisInfo = new HardwareAxisInfo[4];
        var hardwareButtonInfo = new HardwareButtonInfo[5];
        // Axes 0 and 1, which UpdateControllerData fills with position, get a limit of 100; axes 2
        // and 3, the vertical and horizontal wheel, get 2. All four are relative, with raw
        // calibration and full range.
        for(int i = 0; i < 4; i++) {
            calibrationData[i] = AxisCalibrationData.Raw;
            axisRanges[i] = AxisRange.Full;

            float limit;
            switch(i) {
                case 0:
                case 1:
                    limit = 100.0f;
                    break;
                default:
                    limit = 2.0f;
                    break;
            }
            hardwareAxisInfo[i] = new HardwareAxisInfo(AxisCoordinateMode.Relative, false, limit, SpecialAxisType.None);
        }

        // Create button info
        for(int i = 0; i < 5; i++) {
            hardwareButtonInfo[i] = new HardwareButtonInfo();
        }

        return new HardwareControllerMap_Game(
            "Mouse",
            new HardwareControllerMapIdentifier(),
            mouseElementIdentifiers,
            buttonIdentifierIds,
            axisIdentifierIds,
            calibrationData,
            axisRanges,
            hardwareAxisInfo,
            hardwareButtonInfo,
            null
        );
    }

    public void Dispose() {
        Dispose3(true);
        GC.SuppressFinalize(this);
    }

    ~MouseInputSource() {
        Dispose3(false);
    }

    /// <summary>
    /// Repeat calls do nothing because of isDisposed. Events are unsubscribed on both paths, but
    /// the mouse monitor is switched off only when called from Dispose, not from the finalizer.
    /// </summary>
    protected virtual void Dispose3(bool disposing) {

        if(isDisposed) return;

        // unsubscribe from events
        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChangedEvent;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChangedEvent;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChangedEvent;
        ReInput.UpdateEndedEvent -= OnUpdateEndedEvent;
        if(disposing) {
            ThreadSafeUnityInput.mouse.Monitor(false);
        }

        isDisposed = true;
    }

    /// <summary>
    /// Per-update-loop accumulator: raw events add movement, wheel steps and button edges, and the
    /// loop's read or the end of its update clears them.
    /// </summary>
    private class MouseLoopData {

        private const int wheelDelta = 120;
        private const int horizontalWheelFlag = 2048;

        public readonly UpdateLoopType UpdateLoop;

        public uint ButtonFlags;

        public uint PreviousButtonFlags;

        public SelectionFlags PointerMode;

        public float PositionX;
        public float PositionY;

        public float WheelVertical;
        public float WheelHorizontal;

        /// <summary>
        /// buttonStates records whether each button is held; buttonDownStates latches a press until
        /// ClearDeltas, so a press and release inside one frame still reads as pressed once.
        /// </summary>
        private bool[] buttonStates;
        private bool[] buttonDownStates;

        private ThrottleSettings throttleSettings;

        /// <summary>
        /// Absolute frame of the last clear, so deltas are cleared at most once per frame.
        /// </summary>
        private uint lastAbsFrame;
        /// <summary>
        /// Last absolute pixel position, used to turn absolute events into deltas.
        /// </summary>
        private int lastAbsoluteX;
        private int lastAbsoluteY;
        private bool hasLastAbsolutePosition;

        public MouseLoopData(ThrottleSettings windowsPrefs, UpdateLoopType updateLoop) {
            this.throttleSettings = windowsPrefs;
            this.UpdateLoop = updateLoop;
            this.buttonStates = new bool[xButtonCount];
            this.buttonDownStates = new bool[xButtonCount];
        }

        public void ProcessMouseEvent(MouseEventData data) {

            AccessFlags flags = data.Flags;

            // Button tracking runs only when the event carries flags; the movement and wheel
            // handling below runs regardless.
            if(flags != AccessFlags.None) {

                if((flags & AccessFlags.Read) != 0 || (flags & AccessFlags.Execute) != 0) {

                    // Ignore button presses on the window frame of the active window
                    IntPtr activeWindow = NativeMouse.GetActiveWindow();
                    // When the active window is also the foreground window and the cursor is over
                    // its frame, the Read and Execute flags are removed before the button flags
                    // are tracked.
                    if(NativeMouse.GetForegroundWindow() == activeWindow && IsCursorOverNonClientArea(activeWindow)) {
                        flags &= ~AccessFlags.Read;
                        flags &= ~AccessFlags.Execute;
                    }
                }

                int buttonFlags = (int)flags;

                // Bits come in down/up pairs: 1/2 and 4/8 go to buttons 0 and 1, swapped when
                // throttling is enabled and the system swaps mouse buttons; 16/32, 64/128 and
                // 256/512 go to buttons 2, 3 and 4.
                if(throttleSettings.Enabled && throttleSettings.SwapButtons) {
                    TrackFlagChanges(1, buttonFlags, 1, 2);
                    TrackFlagChanges(0, buttonFlags, 4, 8);
                } else {
                    TrackFlagChanges(0, buttonFlags, 1, 2);
                    TrackFlagChanges(1, buttonFlags, 4, 8);
                }
                TrackFlagChanges(2, buttonFlags, 16, 32);
                TrackFlagChanges(3, buttonFlags, 64, 128);
                TrackFlagChanges(4, buttonFlags, 256, 512);
            }

            ButtonFlags = data.ButtonFlags;
            PreviousButtonFlags = data.PreviousButtonFlags;
            PointerMode = data.PointerMode;

            // With no pointer mode, motion is relative: deltas are halved and Y is negated, e.g. a
            // raw move of (10, 4) adds (5, -2).
            if(PointerMode == SelectionFlags.None) {

                // Relative movement
                PositionX += data.PositionX * 0.5f;
                PositionY += data.PositionY * 0.5f * -1f;

            } else if((PointerMode & SelectionFlags.Single) == 0) {

                PositionX = data.PositionX;
                PositionY = data.PositionY;

            } else {

                // Absolute movement, convert to screen pixels and use the change since the last event
                bool virtualDesktop = (PointerMode & SelectionFlags.Multiple) != 0;
                int width = NativeMouse.GetSystemMetrics(virtualDesktop ? MouseButtonFlag.VirtualScreenWidth : MouseButtonFlag.ScreenWidth);
                int height = NativeMouse.GetSystemMetrics(virtualDesktop ? MouseButtonFlag.VirtualScreenHeight : MouseButtonFlag.ScreenHeight);
                // Event coordinates are scaled from 0..65535 to the screen or virtual-desktop
                // size, with Y flipped; on a 1920 by 1080 screen, X 65535 maps to 1920 and Y 65535
                // maps to 0.
                int absoluteX = (int)(data.PositionX / 65535f * width);
                int absoluteY = (int)((65535f - data.PositionY) / 65535f * height);

                // The first absolute event after a reset only records a reference, so it adds no
                // movement.
                if(!hasLastAbsolutePosition) {
                    lastAbsoluteX = absoluteX;
                    lastAbsoluteY = absoluteY;
                    hasLastAbsolutePosition = true;
                }

                // Pixel changes are halved like relative motion, but Y is not negated here because
                // the flip was already applied when scaling.
                PositionX += (absoluteX - lastAbsoluteX) * 0.5f;
                PositionY += (absoluteY - lastAbsoluteY) * 0.5f;
                lastAbsoluteX = absoluteX;
                lastAbsoluteY = absoluteY;
            }

            // wheel
            if(data.WheelData == 0) return;

            // One wheel step is wheelDelta units, and smaller non-zero amounts count as one step
            // in their direction; e.g. 240 gives 2, 300 gives 2 by integer division, 60 gives 1
            // and -30 gives -1.
            int wheelSteps = MathTools.Abs(data.WheelData) < wheelDelta ? MathTools.Sign(data.WheelData) : data.WheelData / wheelDelta;

            // The vertical wheel takes priority; a horizontal step is counted only when the Wheel
            // flag is absent and the horizontal bit is set.
            if((flags & AccessFlags.Wheel) != 0) {
                WheelVertical += wheelSteps;
                return;
            }

            if((flags & (AccessFlags)horizontalWheelFlag) == 0) return;

            WheelHorizontal += wheelSteps;
        }

        /// <summary>
        /// Axes 0 to 3 are position X, position Y, vertical wheel and horizontal wheel; a button
        /// reads pressed if it is held or was pressed at any point since the last clear.
        /// </summary>
        public void UpdateControllerData(ControllerDataUpdater updater) {

            // update axes
            float[] axes = updater.axisValues;
            axes[0] = PositionX;
            axes[1] = PositionY;
            axes[2] = WheelVertical;
            axes[3] = WheelHorizontal;

            // update buttons
            bool[] buttonValues = updater.buttonValues;
            for(int i = 0; i < xButtonCount; i++) {
                buttonValues[i] = buttonStates[i] || buttonDownStates[i];
            }

            ClearPositionalData();
        }

        public void UpdateFrame() {

            ClearPositionalData();
        }

        /// <summary>
        /// UpdateControllerData and UpdateFrame both call this, and the frame check lets only the
        /// first call in an absolute frame clear the deltas.
        /// </summary>
        private void ClearPositionalData() {

            if(lastAbsFrame == ReInput.absFrame) return;

            ClearDeltas();
            lastAbsFrame = ReInput.absFrame;
        }

        public void ResetFrameState() {
            PositionX = 0f;
            PositionY = 0f;
            PreviousButtonFlags = 0;

            PointerMode = SelectionFlags.None;
            WheelVertical = 0f;
            WheelHorizontal = 0f;
            Array.Clear(buttonStates, 0, xButtonCount);
            Array.Clear(buttonDownStates, 0, xButtonCount);
            hasLastAbsolutePosition = false;
        }

        public void ClearDeltas() {

            PositionX = 0f;
            PositionY = 0f;
            WheelVertical = 0f;
            WheelHorizontal = 0f;
            Array.Clear(buttonDownStates, 0, xButtonCount);
        }

        private bool ButtonCheck(int helper, int buttonDown, int buttonUp) {
            if((helper & buttonDown) == buttonDown && (helper & buttonUp) != buttonUp) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns Pressed when only the down bit is set, Released when only the up bit is set, and
        /// None when both or neither are set; e.g. flags 3 with bits 1 and 2 gives None.
        /// </summary>
        private ButtonTransition ButtonCheck2(int helper, int buttonDown, int buttonUp) {
            if((helper & buttonDown) == buttonDown) {
                if((helper & buttonUp) == buttonUp) {
                    return ButtonTransition.None;
                }
                return ButtonTransition.Pressed;
            }
            if((helper & buttonUp) == buttonUp) {
                return ButtonTransition.Released;
            }
            return ButtonTransition.None;
        }

        /// <summary>
        /// A press sets both the held state and the latch; a release clears only the held state, so
        /// the latch lasts until ClearDeltas.
        /// </summary>
        private void TrackFlagChanges(int buttonIdx, int flags, int buttonDown, int buttonUp) {

            ButtonTransition r = ButtonCheck2(flags, buttonDown, buttonUp);

            if(buttonStates[buttonIdx]) {
                if(r == ButtonTransition.Released) {
                    buttonStates[buttonIdx] = false;
                }
            } else if(r == ButtonTransition.Pressed) {
                buttonStates[buttonIdx] = true;
            }

            if(r == ButtonTransition.Pressed) {
                buttonDownStates[buttonIdx] = true;
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        /// <summary>
        /// Returns true only when the cursor is outside the client rectangle but inside the window
        /// rectangle. Any failed native call, including failing to open the input desktop, gives
        /// false.
        /// </summary>
        private static bool IsCursorOverNonClientArea(IntPtr hwnd) {

            IntPtr desktop = NativeMouse.OpenInputDesktop(0u, false, 0u);
            if(desktop == IntPtr.Zero) return false;
            // The input desktop handle is used only as a check and is closed straight away.
            CloseDesktop(desktop);

            PackedPair clientOrigin;
            if(!NativeMouse.GetClientOrigin(hwnd, out clientOrigin)) return false;

            PackedPair cursorPos;
            if(!NativeMouse.GetCursorPos(out cursorPos)) return false;

            CalibrationRange clientRect;
            if(!NativeMouse.GetClientRect(hwnd, out clientRect)) return false;

            // The cursor is made relative to the client origin because the client rectangle is
            // measured from zero.
            int x = cursorPos.First - clientOrigin.First;
            int y = cursorPos.Second - clientOrigin.Second;

            bool inClientArea = x >= 0 && y >= 0 && x <= clientRect.Right && y <= clientRect.Bottom;
            if(inClientArea) return false;

            CalibrationRange windowRect;
            if(!NativeMouse.GetWindowRect(hwnd, out windowRect)) return false;

            if(cursorPos.First < windowRect.Left || cursorPos.First > windowRect.Right) return false;
            if(cursorPos.Second < windowRect.Top) return false;
            return cursorPos.Second <= windowRect.Bottom;
        }

        private enum ButtonTransition : int {
            None = 0,
            Pressed = 1,
            Released = 2
        }
    }

    /// <summary>
    /// Caches system mouse settings. The swap-buttons metric is re-read on construction, whenever
    /// Enabled or Running changes, and by TickRefresh once refreshInterval seconds of real time
    /// have passed while enabled.
    /// </summary>
    private class ThrottleSettings {

        private bool enabled;
        private bool swapButtons;
        private bool running;
        private readonly float refreshInterval;
        private double nextRefreshTime;

        public bool Enabled {
            get { return enabled; }
            set {
                if(value == enabled) return;
                enabled = value;
                Refresh(true);
            }
        }

        public bool SwapButtons {
            get { return swapButtons; }
        }

        public bool Running {
            get { return running; }
            set {
                if(running == value) return;
                running = value;
                Refresh(true);
            }
        }

        public int RefreshCount {
            get { return refreshCount; }
        }

        private int refreshCount = 10;

        public ThrottleSettings(bool enabled, float refreshInterval) {
            this.enabled = enabled;
            this.refreshInterval = refreshInterval;
            Refresh(false);
        }

        public void TickRefresh() {
            if(!enabled) return;
            if(ReInput.realTime < nextRefreshTime) return;
            Refresh(true);
        }

        private void Refresh(bool scheduleNext) {
            // The system parameter query runs only while Running is true, and it writes into
            // refreshCount.
            if(running) {
                NativeMouse.SystemParametersInfo(112u, 0u, ref refreshCount, 0u);
            }

            swapButtons = NativeMouse.GetSystemMetrics(MouseButtonFlag.SwapButton) > 0;

            // The constructor passes false and nextRefreshTime starts at zero, so the first
            // TickRefresh while enabled refreshes immediately.
            if(scheduleNext) {
                nextRefreshTime = ReInput.realTime + refreshInterval;
            }
        }
    }
}
