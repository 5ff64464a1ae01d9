/*
 * Turns Windows raw mouse events into mouse state kept separately for each configured update loop.
 * ProcessRawEvent fans every event out to one MouseData per loop, where movement, wheel notches
 * and latched presses accumulate. UpdateInputData copies the current loop's values into the
 * updater and then clears its deltas once per frame. OnUpdateEnded performs the same
 * once-per-frame clearing for the loop that just ended. Focus loss, a falling device count and
 * fixed-update time scale pauses clear data, and all access to the per-loop data goes through one
 * shared lock.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Interfaces;
using Rewired.Data.Mapping;
using Rewired.Utils;
using Rewired.Config;
using UnityEngine;

internal class MouseSource : IUnifiedMouseSource, IDisposable {
    /// <summary>
    /// Holds one MouseData per configured update loop; every read and write of these sets happens
    /// under syncRoot.
    /// </summary>
    private UpdateLoopDataSet<MouseData> dataSets;
    /// <summary>
    /// Built on the first hardwareMap read and reused afterwards.
    /// </summary>
    private HardwareControllerMap_Game hardwareMapCache;
    private MouseSettings settings;
    /// <summary>
    /// Refreshed on construction, on update loop switches, on focus changes and on time scale
    /// pauses; ProcessRawEvent checks it before taking the lock.
    /// </summary>
    private bool inputAllowed;
    /// <summary>
    /// The last device count seen, kept so that UpdateMouseCount can report the change since the
    /// previous call.
    /// </summary>
    private int mouseCount;
    private bool disposed;
    private readonly object syncRoot = new object();

    public MouseSource(UpdateLoopSetting updateLoopSetting) {
        // Sets the baseline count that later calls to ModalStateChanged compare against.
        UpdateMouseCount();
        // A single settings object is shared by reference with every MouseData, so one refresh
        // changes the button swap for all loops.
        settings = new MouseSettings(true, 2f);
        dataSets = new UpdateLoopDataSet<MouseData>(updateLoopSetting);
        // The pooled list is returned when the using block ends, so it must not be kept.
        using(var tempList = TempListPool.GetTList<UpdateLoopType>(3)) {
            List<UpdateLoopType> updateLoops = tempList.list;
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, updateLoops);
            // Slot i of dataSets is paired with the i-th loop type the converter produced.
            for(int i = 0; i < updateLoops.Count; i++) {
                dataSets[i] = new MouseData(settings, updateLoops[i]);
            }
        }
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        ThreadSafeUnityInput.mouse.Monitor(true);
        ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
        ReInput.UpdateEndedEvent += OnUpdateEnded;
    }

    /// <summary>
    /// Besides switching the current set, this is the only caller of RefreshIfDue, so the button
    /// swap is re-read at most once per refresh interval of real time.
    /// </summary>
    public void UpdateUpdateLoopSetting(UpdateLoopType updateLoopType) {
        dataSets.SetUpdateLoop(updateLoopType);
        settings.RefreshIfDue();
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
    }

    public void ProcessRawEvent(MouseRawEvent e) {
        // Events are dropped, not queued, while input is disallowed.
        if(!inputAllowed) return;

        lock(syncRoot) {
            int count = dataSets.Count;
            // Every loop's set receives the same event, so each loop sees all input since its own
            // last clear.
            for(int i = 0; i < count; i++) {
                dataSets[i].ProcessWindowsEvent(e);
            }
        }
    }

    public void HandleEditorPause(bool suspended) {
        ClearData();
    }

    public void ModalStateChanged(bool modal) {
        // Only a fall in count clears data; for example, 2 to 1 gives -1 and clears, while 1 to 2
        // gives +1 and keeps state.
        int change = UpdateMouseCount();
        if(change < 0) {
            ClearData();
        }
    }

    private int UpdateMouseCount() {
        int oldCount = mouseCount;
        int count;
        if(RawInputManager.TryGetDeviceCount(ViewMode.Mouse, out count)) {
            mouseCount = count;
        } else {
            // Used when raw input cannot report a count; the system metric only yields 0 or 1.
            mouseCount = UserWindowApi.GetSystemMetrics(WndProcHolder.SM_MOUSEPRESENT) == 0 ? 0 : 1;
        }
        return mouseCount - oldCount;
    }

    private void OnApplicationFocusChanged(bool focused) {
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        // On gaining focus only the flag is refreshed; on losing it, data is cleared only if input
        // is now disallowed.
        if(focused) return;
        if(!inputAllowed) {
            ClearData();
        }
    }

    private void OnEditorPauseChanged(bool paused) {
        // Nothing to do here
    }

    private void OnTimeScalePauseChanged(bool paused) {
        // Returns unless FixedUpdate is among the configured loops, because only the fixed-update
        // set is touched below.
        if(((int)ReInput.configVars.updateLoop & (int)UpdateLoopSetting.FixedUpdate) == 0) {
            return;
        }
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        lock(syncRoot) {
            // Delta-only clearing keeps held buttons, so a button held through the pause stays
            // down.
            dataSets[dataSets.fixedUpdateSetIndex].ClearDeltaDataOnly();
        }
    }

    private void OnUpdateEnded(UpdateLoopType currentUpdateLoop) {
        lock(syncRoot) {
            // Clears the finished loop's deltas unless UpdateInputData already did so in this
            // absFrame.
            dataSets.Get(currentUpdateLoop).ProcessQueuedEvents_PostProcess();
        }
    }

    private void ClearData() {
        lock(syncRoot) {
            int count = dataSets.Count;
            for(int i = 0; i < count; i++) {
                dataSets[i].DiscardQueuedEventsAndClearData();
            }
        }
    }

    public InputSource inputSource { get { return InputSource.WindowsMouse; } }

    public HardwareControllerMap_Game hardwareMap {
        get {
            if(hardwareMapCache != null) return hardwareMapCache;
            hardwareMapCache = CreateHardwareMap();
            return hardwareMapCache;
        }
    }

    /// <summary>
    /// Matches the five slots of buttonsHeld and buttonsPressed.
    /// </summary>
    public int buttonCount { get { return 5; } }

    /// <summary>
    /// In the order x, y, vertical wheel, horizontal wheel, as written by
    /// MouseData.UpdateInputData.
    /// </summary>
    public int axisCount { get { return 4; } }

    public Vector2 mousePosition { get { return ThreadSafeUnityInput.mouse.mousePosition; } }

    public Rewired.Controller.Extension controllerExtension { get { return null; } }

    public void UpdateInputData(ControllerDataUpdater updater) {
        lock(syncRoot) {
            dataSets.Current.UpdateInputData(updater);
        }
    }

    public void Clear() {
        ClearData();
    }

    private HardwareControllerMap_Game CreateHardwareMap() {
        ControllerElementIdentifier[] allElements =
            new ControllerElementIdentifier[Consts.rawInputUnifiedMouseElementIdentifiers.Count];
        for(int i = 0; i < allElements.Length; i++) {
            allElements[i] = new ControllerElementIdentifier(Consts.rawInputUnifiedMouseElementIdentifiers[i]);
        }
        int buttons = 0;
        int axes = 0;
        AxisCalibrationData[] calibrationData = new AxisCalibrationData[4];
        AxisRange[] ranges = new AxisRange[4];
        for(int i = 0; i < 4; i++) {
            calibrationData[i] = AxisCalibrationData.Raw;
            ranges[i] = AxisRange.Full;
        }
        int[] buttonElementIndices = new int[5];
        int[] axisElementIndices = new int[4];
        // The fixed arrays of 5 and 4 require the identifier table to hold at most five buttons
        // and four axes; the table order sets each element's slot.
        for(int i = 0; i < allElements.Length; i++) {
            if(allElements[i].elementType == ControllerElementType.Button) {
                buttonElementIndices[buttons++] = allElements[i].id;
            } else if(allElements[i].elementType == ControllerElementType.Axis) {
                axisElementIndices[axes++] = allElements[i].id;
            }
        }
        var axisMaps = new HardwareAxisInfo[4];
        float sensitivity;
        // Axes 0 and 1 (x and y) get sensitivity 100 and the two wheels get 2; all are relative.
        for(int i = 0; i < axisMaps.Length; i++) {
            switch(i) {
                case 0: sensitivity = 100.0f;
                    break;
                case 1: sensitivity = 100.0f;
                    break;
                default: sensitivity = 2.0f;
                    break;
            }
            axisMaps[i] = new HardwareAxisInfo(AxisCoordinateMode.Relative, false, sensitivity, SpecialAxisType.None);
        }
        var buttonMaps = new HardwareButtonInfo[5];
        for(int i = 0; i < buttonMaps.Length; i++) {
            buttonMaps[i] = new HardwareButtonInfo();
        }
        return new HardwareControllerMap_Game(
            "Mouse",
            new HardwareControllerMapIdentifier(),
            allElements,
            buttonElementIndices,
            axisElementIndices,
            calibrationData,
            ranges,
            axisMaps,
            buttonMaps,
            null
        );
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~MouseSource() {
        Dispose(false);
    }

    /// <summary>
    /// The disposed flag makes repeat calls no-ops; per the dispose pattern, Monitor is turned off
    /// only on an explicit Dispose, not from the finalizer.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
        if(disposed) return;
        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;
        if(disposing) {
            ThreadSafeUnityInput.mouse.Monitor(false);
        }
        disposed = true;
    }

    /// <summary>
    /// Accumulated mouse state for one update loop, fed by raw events and drained when the loop
    /// reads it.
    /// </summary>
    private class MouseData {
        public readonly UpdateLoopType updateLoop;
        public uint rawButtons;
        public uint buttonData;
        public MouseMoveFlags moveFlags;
        public float x;
        public float y;
        public float wheel;
        public float horizontalWheel;
        private bool[] buttonsHeld;
        private bool[] buttonsPressed;
        private MouseSettings settings;
        /// <summary>
        /// The absFrame of the last delta clear, so each frame clears at most once.
        /// </summary>
        private uint lastClearFrame;
        /// <summary>
        /// The previous scaled absolute position, used to turn absolute reports into deltas.
        /// </summary>
        private int lastAbsoluteX;
        private int lastAbsoluteY;
        private bool absoluteInitialized;

        public MouseData(MouseSettings windowsPrefs, UpdateLoopType updateLoop) {
            this.updateLoop = updateLoop;
            /* Mouse buttons */
            buttonsHeld = new bool[5];
            buttonsPressed = new bool[5];
            settings = windowsPrefs;
        }

        public void ProcessWindowsEvent(MouseRawEvent e) {
            ButtonMask buttons = e.Buttons;
            if(buttons != ButtonMask.None) {
                if((buttons & ButtonMask.LeftButtonDown) != 0 || (buttons & ButtonMask.RightButtonDown) != 0) {
                    // Ignore left and right button presses made on the window frame
                    IntPtr foregroundWindow = UserWindowApi.GetForegroundWindow();
                    // Buttons are masked only when the foreground window is also the cached active
                    // window and the cursor sits on its frame.
                    if(UserWindowApi.GetCachedActiveWindow() == foregroundWindow && IsCursorOverNonClientArea(foregroundWindow)) {
                        buttons &= ~ButtonMask.LeftButtonDown;
                        buttons &= ~ButtonMask.RightButtonDown;
                    }
                }
                int buttonFlags = (int)buttons;
                // When swapping is on, the physical left flags (1 and 2) drive slot 1, and the
                // right flags drive slot 0.
                if(settings.enabled && settings.buttonsSwapped) {
                    ProcessButton(1, buttonFlags, 1, 2); /* left button */
                    ProcessButton(0, buttonFlags, 4, 8); /* right button */
                } else {
                    ProcessButton(0, buttonFlags, 1, 2); /* left button */
                    ProcessButton(1, buttonFlags, 4, 8); /* right button */
                }
                ProcessButton(2, buttonFlags, 16, 32); /* middle button */
                ProcessButton(3, buttonFlags, 64, 128); /* x1 */
                ProcessButton(4, buttonFlags, 256, 512); /* x2 */
            }

            rawButtons = e.RawButtons;
            buttonData = e.ButtonData;
            MouseMoveFlags oldMoveFlags = moveFlags;
            moveFlags = e.MoveFlags;
            // Any change of move mode drops the absolute baseline, so the next absolute event sets
            // a new baseline instead of producing a jump.
            if(moveFlags != oldMoveFlags) {
                absoluteInitialized = false;
            }

            if(moveFlags == 0) {
                // Relative motion accumulates at half scale with y negated; for example, LastX=10
                // and LastY=4 add 5 to x and -2 to y.
                x += e.LastX * 0.5f;
                y += e.LastY * 0.5f * -1f;
            } else if((moveFlags & MouseMoveFlags.MoveAbsolute) == 0) {
                // With flags set but no absolute bit, the values replace x and y instead of adding
                // to them.
                x = e.LastX;
                y = e.LastY;
            } else {
                /* Absolute values are normalized to 0-65535, scale them to the screen */
                bool virtualDesktop = (moveFlags & MouseMoveFlags.VirtualDesktop) != 0;
                int screenWidth = UserWindowApi.GetSystemMetrics(virtualDesktop ? WndProcHolder.SM_CXVIRTUALSCREEN : WndProcHolder.SM_CXSCREEN);
                int screenHeight = UserWindowApi.GetSystemMetrics(virtualDesktop ? WndProcHolder.SM_CYVIRTUALSCREEN : WndProcHolder.SM_CYSCREEN);
                int absX = (int)(e.LastX / 65535.0f * screenWidth);
                // The y input is flipped before scaling; for example, LastY=0 on a 1080-high
                // screen gives absY=1080, and LastX=65535 on a 1920-wide screen gives absX=1920.
                int absY = (int)((65535.0f - e.LastY) / 65535.0f * screenHeight);
                if(!absoluteInitialized) { // The first absolute position produces no delta
                    lastAbsoluteX = absX;
                    lastAbsoluteY = absY;
                    absoluteInitialized = true;
                }
                x += absX - lastAbsoluteX;
                y += absY - lastAbsoluteY;
                lastAbsoluteX = absX;
                lastAbsoluteY = absY;
            }

            if(e.WheelDelta == 0) return;
            // Deltas smaller than 120 count as one notch in their direction, and others are
            // divided as integers; for example, 60 gives 1, 240 gives 2, 180 gives 1 and -360
            // gives -3.
            int delta = MathTools.Abs(e.WheelDelta) < 120 ? MathTools.Sign(e.WheelDelta) : e.WheelDelta / 120;
            // Uses the possibly masked copy, which only lost its left and right bits; a delta
            // flagged as neither wheel is dropped.
            if((buttons & ButtonMask.VerticalWheel) != 0) {
                wheel += delta;
            } else if((buttons & ButtonMask.HorizontalWheel) != 0) {
                horizontalWheel += delta;
            }
        }

        public void UpdateInputData(ControllerDataUpdater updater) {
            // The updater arrays must hold at least four axes and five buttons.
            float[] axes = updater.axisValues;
            axes[0] = x;
            axes[1] = y;
            axes[2] = wheel;
            axes[3] = horizontalWheel;
            bool[] buttons = updater.buttonValues;
            for(int i = 0; i < 5; i++) { // buttons
                // A button is considered to be down if it was pressed at all during the update,
                // no matter if only just pressed or held through the entire update.
                buttons[i] = buttonsHeld[i] || buttonsPressed[i];
            }
            // Clearing after copying means later reads in the same absFrame see only events that
            // arrived after this read.
            EnsureEventsProcessed();
        }

        public void ProcessQueuedEvents_PostProcess() {
            EnsureEventsProcessed();
        }

        private void EnsureEventsProcessed() {
            if(lastClearFrame == ReInput.absFrame) return; // already cleared this frame
            ClearDeltaDataOnly();
            lastClearFrame = ReInput.absFrame;
        }

        /// <summary>
        /// A full reset that also releases held buttons; the next absolute event sets a new
        /// baseline because absoluteInitialized is false.
        /// </summary>
        public void DiscardQueuedEventsAndClearData() {
            x = 0.0f;
            y = 0.0f;
            buttonData = 0u;
            moveFlags = MouseMoveFlags.MoveRelative; // reset
            wheel = 0.0f;
            horizontalWheel = 0.0f;
            Array.Clear(buttonsHeld, 0, 5);
            Array.Clear(buttonsPressed, 0, 5);
            absoluteInitialized = false;
        }

        /// <summary>
        /// Held state survives, so a button held across frames keeps reading as down.
        /// </summary>
        public void ClearDeltaDataOnly() {
            x = 0.0f;
            y = 0.0f;
            wheel = 0.0f;
            horizontalWheel = 0.0f;
            Array.Clear(buttonsPressed, 0, 5);
        }

        /// <summary>
        /// For example, flags=3 with down=1 and up=2 returns Unknown, and flags=0 also returns
        /// Unknown.
        /// </summary>
        private ButtonState GetButtonState(int flags, int downFlag, int upFlag) {
            if((flags & downFlag) == downFlag) {
                if((flags & upFlag) == upFlag) {
                    // Both are set - ambiguous result
                    return ButtonState.Unknown;
                } else {
                    return ButtonState.Down;
                }
            } else if((flags & upFlag) == upFlag) {
                return ButtonState.Up;
            } else {
                // Neither are set
                return ButtonState.Unknown;
            }
        }

        /// <summary>
        /// Traced example: not held, flags=3 for left gives Unknown, so held stays false, but
        /// pressed becomes true, so this update still reports the button as down.
        /// </summary>
        private void ProcessButton(int index, int flags, int downFlag, int upFlag) {
            ButtonState buttonState = GetButtonState(flags, downFlag, upFlag);
            if(buttonsHeld[index]) {
                // Button is released only when an up transition is reported
                if(buttonState == ButtonState.Up) {
                    buttonsHeld[index] = false;
                }
            } else {
                if(buttonState == ButtonState.Down) {
                    buttonsHeld[index] = true;
                }
            }
            // Pressed is latched for the rest of the update so a press and release inside one
            // update is still seen as down, also when one event carries both flags.
            if((flags & downFlag) == downFlag) {
                // Start of button press
                buttonsPressed[index] = true;
            }
        }

        private enum ButtonState {
            Unknown,
            Down,
            Up
        }

        /// <summary>
        /// Returns true only when the cursor is outside the client rectangle but inside the window
        /// rectangle; any failing call returns false.
        /// </summary>
        private static bool IsCursorOverNonClientArea(IntPtr windowHandle) {
            // If no input desktop can be opened the result is false; the handle is closed at once,
            // so only its availability matters.
            IntPtr desktop = UserWindowApi.OpenInputDesktop(0u, false, 0u);
            if(desktop == IntPtr.Zero) {
                return false;
            }
            UserWindowApi.CloseDesktop(desktop);
            IntPoint clientOrigin;
            if(!UserWindowApi.ClientToScreen(windowHandle, out clientOrigin)) {
                return false;
            }
            IntPoint cursorPosition;
            if(!UserWindowApi.GetCursorPos(out cursorPosition)) {
                return false;
            }
            PackedRect clientRect;
            if(!UserWindowApi.GetClientRect(windowHandle, out clientRect)) {
                return false;
            }
            int sx = cursorPosition.X - clientOrigin.X;
            int sy = cursorPosition.Y - clientOrigin.Y;
            // GetClientRect is relative to the client origin, so the cursor offset is compared
            // against Right and Bottom inclusively; for example, origin (100,100) and cursor
            // (100,90) give sy=-10, which is outside.
            if(sx >= 0 && sy >= 0 && sx <= clientRect.Right && sy <= clientRect.Bottom) {
                return false; // cursor is inside the client area
            }
            PackedRect windowRect;
            if(!UserWindowApi.GetWindowRect(windowHandle, out windowRect)) {
                return false;
            }
            if(cursorPosition.X < windowRect.Left) {
                return false;
            }
            if(cursorPosition.X > windowRect.Right ||
               cursorPosition.Y < windowRect.Top) {
                return false;
            }
            return cursorPosition.Y <= windowRect.Bottom;
        }
    }

    /// <summary>
    /// Caches whether the system swaps the primary mouse buttons and re-reads that setting on a
    /// real-time interval.
    /// </summary>
    private class MouseSettings {
        private bool isEnabled;
        private bool isButtonsSwapped;
        private readonly float refreshInterval;
        private double nextRefreshTime;

        public MouseSettings(bool enabled, float refreshInterval) {
            isEnabled = enabled;
            this.refreshInterval = refreshInterval;
            // The first read does not schedule the next one, so nextRefreshTime stays 0 and the
            // first RefreshIfDue call reads again.
            Refresh(false);
        }

        public void RefreshIfDue() {
            if(!isEnabled) return;
            // For example, with an interval of 2, a refresh at realTime 10.0 blocks further
            // refreshes until 12.0.
            if(ReInput.realTime < nextRefreshTime) return;
            Refresh(true);
        }

        private void Refresh(bool scheduleNext) {
            isButtonsSwapped = UserWindowApi.GetSystemMetrics(WndProcHolder.SM_SWAPBUTTON) > 0;
            if(!scheduleNext) return;
            nextRefreshTime = ReInput.realTime + refreshInterval;
        }

        public bool enabled { get { return isEnabled; } }

        public bool buttonsSwapped { get { return isButtonsSwapped; } }
    }
}
