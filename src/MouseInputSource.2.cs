/*
 * Collects mouse input events into one state object per configured update loop and hands the
 * current loop's totals to the controller data updater as 4 axes and 5 buttons. ProcessUpdates
 * feeds each event to every LoopMouseState under stateLock. UpdateInputData writes the selected
 * loop's values and then clears that frame's movement, wheel and press totals. OnUpdateEnded also
 * clears them at the end of each loop, at most once per frame. ReInput focus, pause and device
 * events refresh the inputAllowed gate or wipe all state, and a shared MousePollTimer rereads the
 * system button-swap setting.
 */
using System;
using System.Collections.Generic;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Internal;
using Rewired.Utils.Classes.Utility;
using UnityEngine;
using Rewired.Utils;
using Rewired;

internal class MouseInputSource : IDisposable, IUnifiedMouseSource, IGetSetEnabled {
    private UpdateLoopDataSet<LoopMouseState> loopStates;
    private HardwareControllerMap_Game cachedHardwareMap;
    private MousePollTimer pollTimer;
    private readonly SpinLock stateLock = new SpinLock();
    private bool inputAllowed;
    private int mouseCount;
    private bool isEnabled;
    private bool disposed;
    private const int MaxButtonCount = 5;
    private const int MaxAxisCount = 4;
    private const bool PollTimerActive = true;
    private const float PollInterval = 2f;
    /// <summary>
    /// Input gathered for one update loop. Movement and wheel totals build up between frames and
    /// are zeroed by the first ResetFrameOnce call of each frame. heldButtons persists across
    /// frames, while pressedThisFrame only records presses seen since the last reset.
    /// </summary>
    private class LoopMouseState {
        public readonly UpdateLoopType LoopType;
        public uint RawX;
        public uint RawY;
        public MouseMoveFlags MoveFlags;
        public float AccumX;
        public float AccumY;
        public float WheelAccum;
        public float HorizontalWheelAccum;
        private const int WheelDelta = 120;
        private const int HorizontalWheelKind = 2048;
        private bool[] heldButtons;
        private bool[] pressedThisFrame;
        private MousePollTimer pollTimer;
        private uint lastResetFrame;
        private int lastAbsoluteX;
        private int lastAbsoluteY;
        private bool hasLastAbsolute;
        public LoopMouseState(MousePollTimer timer, UpdateLoopType loopType) {
            pollTimer = timer;
            LoopType = loopType;
            heldButtons = new bool[5];
            pressedThisFrame = new bool[5];
        }
        public void Accumulate(InputStateCopier state) {
            InputKind kind = state.Kind;
            MouseMoveFlags previousFlags;
            // A zero kind carries no button or wheel bits, so button handling is skipped and only
            // the position fields are read.
            if(kind != 0) {
                int kindBits;
                if((kind & InputKind.LeftButtonDown) != 0 || (kind & InputKind.RightButtonDown) != 0) {
                    IntPtr foreground = NativeMethods.GetForegroundWindow();
                    // A left or right press is dropped when the foreground window is also the
                    // active window and the cursor is over its frame rather than its client area.
                    if(NativeMethods.GetActiveWindow() == foreground && IsCursorInNonClientArea(foreground)) {
                        kind &= ~InputKind.LeftButtonDown;
                        kind &= ~InputKind.RightButtonDown;
                    }
                }
                kindBits = (int)kind;
                // When the poll timer is active and its InputAllowed flag (read from the
                // SwapButton system metric) is true, the bit pairs 1/2 and 4/8 are routed to
                // button indices 1 and 0 instead of 0 and 1.
                if(pollTimer.IsActive && pollTimer.InputAllowed) {
                    UpdateButton(1, kindBits, 1, 2);
                    UpdateButton(0, kindBits, 4, 8);
                } else {
                    UpdateButton(0, kindBits, 1, 2);
                    UpdateButton(1, kindBits, 4, 8);
                }
                UpdateButton(2, kindBits, 16, 32);
                UpdateButton(3, kindBits, 64, 128);
                UpdateButton(4, kindBits, 256, 512);
            }
            RawX = state.Flags;
            RawY = state.Mask;
            previousFlags = MoveFlags;
            MoveFlags = state.Phase;
            // Changing move mode clears the stored absolute point, so the first absolute sample in
            // the new mode adds a delta of zero rather than a jump from stale coordinates.
            if(MoveFlags != previousFlags) hasLastAbsolute = false;
            // Zero flags means relative motion: deltas are halved and Y is negated, so a report of
            // (10, 4) adds 5 to AccumX and -2 to AccumY.
            if(MoveFlags == 0) {
                AccumX += state.PositionY * 0.5f;
                AccumY += state.PositionZ * 0.5f * -1f;
            } else if((MoveFlags & MouseMoveFlags.MoveAbsolute) != 0) {
                bool virtualDesktop = (MoveFlags & MouseMoveFlags.VirtualDesktop) != 0;
                int width = NativeMethods.GetSystemMetrics(virtualDesktop ? SystemMetric.VirtualScreenWidth : SystemMetric.ScreenWidth);
                int height = NativeMethods.GetSystemMetrics(virtualDesktop ? SystemMetric.VirtualScreenHeight : SystemMetric.ScreenHeight);
                // Absolute coordinates are scaled from 0..65535 to pixels, and Y is flipped. On a
                // 1920-wide screen, PositionY 32767 gives 959.
                int absoluteX = (int)(state.PositionY / 65535f * width);
                int absoluteY = (int)((65535f - state.PositionZ) / 65535f * height);
                if(!hasLastAbsolute) {
                    lastAbsoluteX = absoluteX;
                    lastAbsoluteY = absoluteY;
                    hasLastAbsolute = true;
                }
                // Only the change since the previous absolute sample is added, so absolute devices
                // feed the same delta-style axes as relative ones.
                AccumX += absoluteX - lastAbsoluteX;
                AccumY += absoluteY - lastAbsoluteY;
                lastAbsoluteX = absoluteX;
                lastAbsoluteY = absoluteY;
            } else {
                // Any other nonzero flag set without the absolute bit overwrites the totals
                // instead of adding to them.
                AccumX = state.PositionY;
                AccumY = state.PositionZ;
            }
            if(state.PositionX != 0) {
                // Wheel values become steps of 120. 240 gives 2 and -360 gives -3, while anything
                // smaller than 120 in magnitude, such as 60, still counts as one step in its
                // direction.
                int steps = Rewired.Utils.MathTools.Abs(state.PositionX) < WheelDelta ? Rewired.Utils.MathTools.Sign(state.PositionX) : state.PositionX / WheelDelta;
                if((kind & InputKind.MouseWheel) != 0) {
                    WheelAccum += steps;
                    // After a vertical wheel step the method returns, so the horizontal bit is not
                    // checked for that event.
                    return;
                }
                if((kind & (InputKind)HorizontalWheelKind) != 0) {
                    HorizontalWheelAccum += steps;
                }
            }
        }
        /// <summary>
        /// Copies the totals into axes 0 to 3. A button reads as pressed if it is held or was
        /// pressed at any point this frame, so a click that goes down and up between two reads is
        /// still seen once. The per-frame reset runs afterwards, so each frame's movement is
        /// delivered only once.
        /// </summary>
        public void WriteToData(ControllerDataUpdater dataUpdater) {
            float[] axisValues = dataUpdater.axisValues;
            axisValues[0] = AccumX;
            axisValues[1] = AccumY;
            axisValues[2] = WheelAccum;
            axisValues[3] = HorizontalWheelAccum;
            bool[] buttonValues = dataUpdater.buttonValues;
            for(int i = 0; i < 5; i++) {
                buttonValues[i] = heldButtons[i] || pressedThisFrame[i];
            }
            ResetFrameOnce();
        }
        public void Refresh() {
            ResetFrameOnce();
        }
        /// <summary>
        /// Guards on ReInput.absFrame, so calls from WriteToData and Refresh in the same frame
        /// clear the totals only once.
        /// </summary>
        private void ResetFrameOnce() {
            if(lastResetFrame == ReInput.absFrame) return;
            ResetFrame();
            lastResetFrame = ReInput.absFrame;
        }
        /// <summary>
        /// Full wipe used on focus, pause, device and enable changes. Held buttons are also
        /// released and the move mode returns to relative. RawX is left untouched.
        /// </summary>
        public void ResetAll() {
            AccumX = 0f;
            AccumY = 0f;
            RawY = 0U;
            MoveFlags = MouseMoveFlags.MoveRelative;
            WheelAccum = 0f;
            HorizontalWheelAccum = 0f;
            System.Array.Clear(heldButtons, 0, 5);
            System.Array.Clear(pressedThisFrame, 0, 5);
            hasLastAbsolute = false;
        }
        public void ResetFrame() {
            AccumX = 0f;
            AccumY = 0f;
            WheelAccum = 0f;
            HorizontalWheelAccum = 0f;
            System.Array.Clear(pressedThisFrame, 0, 5);
        }
        /// <summary>
        /// Held state only flips on a matching edge: an up or down-and-up releases a held button,
        /// and only a pure down starts holding. A down-and-up on a released button therefore stays
        /// released but still sets pressedThisFrame.
        /// </summary>
        private void UpdateButton(int index, int kindBits, int downMask, int upMask) {
            ButtonTransition transition = GetTransition(kindBits, downMask, upMask);
            if(heldButtons[index]) {
                if(transition == ButtonTransition.Up || transition == ButtonTransition.DownAndUp) heldButtons[index] = false;
            } else if(transition == ButtonTransition.Down) heldButtons[index] = true;
            if(transition == ButtonTransition.Down || transition == ButtonTransition.DownAndUp) pressedThisFrame[index] = true;
        }
        private static ButtonTransition GetTransition(int kindBits, int downMask, int upMask) {
            // Every bit of a mask must be present. Passing both masks yields DownAndUp when one
            // event carries both edges.
            if((kindBits & downMask) == downMask) {
                if((kindBits & upMask) == upMask) return ButtonTransition.DownAndUp;
                return ButtonTransition.Down;
            }
            if((kindBits & upMask) == upMask) return ButtonTransition.Up;
            return ButtonTransition.None;
        }
        /// <summary>
        /// Returns true only when the cursor lies outside the client rectangle, measured from the
        /// client origin with inclusive bounds, but inside the window rectangle. If any native call
        /// fails, including opening the input desktop, it returns false and the press is kept.
        /// </summary>
        private static bool IsCursorInNonClientArea(IntPtr window) {
            IntPtr inputDesktop = NativeMethods.OpenInputDesktop(0U, false, 0U);
            if(inputDesktop == IntPtr.Zero) return false;
            // The desktop handle is closed immediately; opening it only serves as a check that the
            // call succeeds.
            CloseDesktop(inputDesktop);
            PackedPair clientOrigin;
            if(!NativeMethods.GetClientOrigin(window, out clientOrigin)) return false;
            PackedPair cursor;
            if(!NativeMethods.GetCursorPos(out cursor)) return false;
            ScreenRect clientRect;
            if(!NativeMethods.GetClientRect(window, out clientRect)) return false;
            int offsetX = cursor.First - clientOrigin.First;
            int offsetY = cursor.Second - clientOrigin.Second;
            if(offsetX >= 0 && offsetY >= 0 && offsetX <= clientRect.Right && offsetY <= clientRect.Bottom) return false;
            ScreenRect windowRect;
            if(!NativeMethods.GetWindowRect(window, out windowRect)) return false;
            return cursor.First >= windowRect.Left && cursor.First <= windowRect.Right && cursor.Second >= windowRect.Top && cursor.Second <= windowRect.Bottom;
        }
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr hDesktop);
        private enum ButtonTransition {
            None = 0,
            Down = 1,
            Up = 2,
            DownAndUp = 3
        }
    }
    /// <summary>
    /// Caches the system button-swap setting for all loop states and rereads it through Poll at
    /// most once per interval of ReInput.realTime. Changing IsActive or HighResTimer rereads it at
    /// once.
    /// </summary>
    private class MousePollTimer {
        private bool isActive;
        private bool buttonsSwapped;
        private bool highResTimer;
        private readonly float interval;
        private double nextPollTime;
        public bool IsActive {
            get {
                return isActive;
            }
            set {
                if(value == isActive) return;
                isActive = value;
                RefreshSettings(true);
            }
        }
        public bool InputAllowed {
            get {
                return buttonsSwapped;
            }
        }
        public bool HighResTimer {
            get {
                return highResTimer;
            }
            set {
                if(highResTimer == value) return;
                highResTimer = value;
                RefreshSettings(true);
            }
        }
        public int TimerResolution {
            get {
                // Starts at 10 and is only overwritten by the SystemParametersInfo call while
                // highResTimer is set.
                return timerResolution;
            }
        }
        private int timerResolution = 10;
        public MousePollTimer(bool active, float pollInterval) {
            isActive = active;
            interval = pollInterval;
            // The constructor passes false, so nextPollTime stays 0 and the first Poll call
            // rereads the settings.
            RefreshSettings(false);
        }
        public void Poll() {
            if(!isActive) return;
            // Example with the 2-second interval: a refresh at realTime 5 makes every Poll before
            // 7 return here.
            if(ReInput.realTime < nextPollTime) return;
            RefreshSettings(true);
        }
        private void RefreshSettings(bool scheduleNext) {
            if(highResTimer) NativeMethods.SystemParametersInfo(112U, 0U, ref timerResolution, 0U);
            buttonsSwapped = NativeMethods.GetSystemMetrics(SystemMetric.SwapButton) > 0;
            // Only the next scheduled time is pushed back. Refreshes forced by the setters also
            // restart the wait.
            if(scheduleNext) nextPollTime = ReInput.realTime + interval;
        }
    }
    public MouseInputSource(Rewired.Config.UpdateLoopSetting updateLoopSetting) {
        UpdateMouseCount();
        // All loop states receive this one timer, so a single refresh of the swap setting affects
        // every loop.
        pollTimer = new MousePollTimer(true, 2f);
        loopStates = new UpdateLoopDataSet<LoopMouseState>(updateLoopSetting);
        using(var tempList = Rewired.Utils.TempListPool.GetTList<UpdateLoopType>(3)) {
            List<UpdateLoopType> loopTypes = tempList.list;
            Rewired.EnumConverter.ToUpdateLoopTypes(updateLoopSetting, loopTypes);
            // One state per loop type listed in the setting, stored in the order EnumConverter
            // returns them.
            for(int i = 0; i < loopTypes.Count; i++) loopStates[i] = new LoopMouseState(pollTimer, loopTypes[i]);
        }
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        ReInput.ApplicationPauseChangedEvent += OnApplicationPauseChanged;
        // The setter calls Clear, which walks loopStates, so it has to run after the states are
        // built. It also starts monitoring through ThreadSafeUnityInput.
        enabled = true;
        ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
        ReInput.UpdateEndedEvent += OnUpdateEnded;
    }
    /// <summary>
    /// Selects which loop state Current returns for UpdateInputData, then gives the timer a chance
    /// to refresh and rereads whether mouse input is allowed.
    /// </summary>
    public void SetUpdateLoop(UpdateLoopType updateLoop) {
        loopStates.SetUpdateLoop(updateLoop);
        pollTimer.Poll();
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
    }
    public void ProcessUpdates(InputStateCopier state) {
        // While input is not allowed, events are dropped instead of being stored for later.
        if(!inputAllowed) return;
        // Every loop state accumulates the same event, so each loop sees all input regardless of
        // how often it runs.
        using(stateLock.Lock()) for(int count = loopStates.Count, i = 0; i < count; i++) loopStates[i].Accumulate(state);
    }
    public void OnInputAllowedChanged(bool allowed) {
        ResetAllStates();
    }
    public void OnDeviceListChanged(bool changed) {
        // UpdateMouseCount returns the change in count, so states are wiped only when a mouse went
        // away. Going from 2 to 1 returns -1; a rise or no change leaves the state alone.
        if(UpdateMouseCount() < 0) ResetAllStates();
    }
    private int UpdateMouseCount() {
        int previousCount = mouseCount, count;
        if(DeviceIndexLookup.TryGetDeviceCount(DeviceKind.Mouse, out count)) {
            mouseCount = count;
        } else {
            // Falls back to the MousePresent metric when the device lookup fails, giving a count
            // of 0 or 1.
            mouseCount = NativeMethods.GetSystemMetrics(SystemMetric.MousePresent) != 0 ? 1 : 0;
        }
        return mouseCount - previousCount;
    }
    private void OnApplicationFocusChanged(bool focused) {
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        // Losing focus clears state only if mouse input is also disallowed now; gaining focus
        // never clears it.
        if(!focused && !inputAllowed) ResetAllStates();
    }
    private void OnApplicationPauseChanged(bool paused) {
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        if(!inputAllowed) ResetAllStates();
    }
    private void OnEditorPauseChanged(bool paused) {}
    private void OnTimeScalePauseChanged(bool paused) {
        // Runs only when FixedUpdate is one of the configured loops. Only the fixed-update state's
        // per-frame totals are cleared, and held buttons survive.
        if((ReInput.configVars.updateLoop & Rewired.Config.UpdateLoopSetting.FixedUpdate) == 0) return;
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        using(stateLock.Lock()) loopStates[loopStates.fixedUpdateSetIndex].ResetFrame();
    }
    private void OnUpdateEnded(UpdateLoopType updateLoop) {
        // Clears the finished loop's per-frame totals even when UpdateInputData did not run for it
        // this frame.
        using(stateLock.Lock()) loopStates.Get(updateLoop).Refresh();
    }
    private void ResetAllStates() {
        using(stateLock.Lock()) for(int count = loopStates.Count, i = 0; i < count; i++) loopStates[i].ResetAll();
    }
    public bool enabled {
        get {
            return isEnabled;
        }
        set {
            // Setting the same value does nothing. A real change wipes all state and turns
            // monitoring on or off to match.
            if(isEnabled == value) return;
            isEnabled = value;
            Clear();
            ThreadSafeUnityInput.mouse.Monitor(value);
        }
    }
    public InputSource inputSource {
        get {
            return InputSource.NonPolling;
        }
    }
    public HardwareControllerMap_Game hardwareMap {
        get {
            // Built on first access and reused for the object's lifetime.
            if(cachedHardwareMap == null) cachedHardwareMap = CreateHardwareMap();
            return cachedHardwareMap;
        }
    }
    public int buttonCount {
        get {
            return 5;
        }
    }
    public int axisCount {
        get {
            return 4;
        }
    }
    public Vector2 mousePosition {
        get {
            // Disabled sources report (0, 0) rather than the live cursor position.
            if(!isEnabled) return new Vector2(0f, 0f);
            return ThreadSafeUnityInput.mouse.mousePosition;
        }
    }
    public Rewired.Controller.Extension controllerExtension {
        get {
            return null;
        }
    }
    public void UpdateInputData(Rewired.ControllerDataUpdater dataUpdater) {
        // Taking stateLock keeps the write and the following reset from interleaving with
        // ProcessUpdates or any of the reset paths.
        using(stateLock.Lock()) loopStates.Current.WriteToData(dataUpdater);
    }
    public void Clear() {
        ResetAllStates();
    }
    private HardwareControllerMap_Game CreateHardwareMap() {
        ControllerElementIdentifier[] elementIdentifiers = new ControllerElementIdentifier[Rewired.Consts.rawInputUnifiedMouseElementIdentifiers.Count];
        for(int i = 0; i < elementIdentifiers.Length; i++) elementIdentifiers[i] = new ControllerElementIdentifier(Rewired.Consts.rawInputUnifiedMouseElementIdentifiers[i]);
        int[] buttonIds = new int[5], axisIds = new int[4];
        int buttonIndex = 0, axisIndex = 0;
        for(int i = 0; i < elementIdentifiers.Length; i++) {
            // Ids are collected in list order. The id arrays hold 4 axes and 5 buttons, so the
            // identifier list may contain no more than that many of each type.
            if(elementIdentifiers[i].elementType == ControllerElementType.Axis) axisIds[axisIndex++] = elementIdentifiers[i].id;
            else if(elementIdentifiers[i].elementType == ControllerElementType.Button) buttonIds[buttonIndex++] = elementIdentifiers[i].id;
        }
        var calibrations = new AxisCalibrationData[4];
        var ranges = new AxisRange[4];
        var axisInfos = new HardwareAxisInfo[4];
        var buttonInfos = new HardwareButtonInfo[5];
        for(int i = 0; i < 4; i++) {
            calibrations[i] = AxisCalibrationData.Raw;
            ranges[i] = AxisRange.Full;
            float rangeLimit;
            // The first two axes get a range limit of 100 and the two wheel axes get 2.
            if(i < 2) {
                rangeLimit = 100f;
            } else {
                rangeLimit = 2f;
            }
            axisInfos[i] = new HardwareAxisInfo(AxisCoordinateMode.RelativeStandard, false, rangeLimit, SpecialAxisType.None);
        }
        for(int i = 0; i < 5; i++) buttonInfos[i] = new HardwareButtonInfo();
        var compoundElements = new HardwareJoystickMap.CompoundElement[Rewired.Consts.unifiedMouseCompoundElements_readOnly.Count];
        for(int i = 0; i < Rewired.Consts.unifiedMouseCompoundElements_readOnly.Count; i++) compoundElements[i] = new HardwareJoystickMap.CompoundElement(Rewired.Consts.unifiedMouseCompoundElements_readOnly[i]);
        return new Rewired.HardwareControllerMap_Game("Mouse", new Rewired.HardwareControllerMapIdentifier(), elementIdentifiers, buttonIds, axisIds, calibrations, ranges, axisInfos, buttonInfos, compoundElements);
    }
    public void Dispose() {
        Dispose11(true);
        GC.SuppressFinalize(this);
    }
    ~MouseInputSource() {
        Dispose11(false);
    }
    protected virtual void Dispose11(bool disposing) {
        // The flag makes repeat calls do nothing, whether they come from Dispose or the finalizer.
        if(disposed) return;
        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.ApplicationPauseChangedEvent -= OnApplicationPauseChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;
        // Monitoring is switched off only on an explicit Dispose while enabled. The finalizer path
        // only unsubscribes the events.
        if(disposing && isEnabled) ThreadSafeUnityInput.mouse.Monitor(false);
        disposed = true;
    }
}
