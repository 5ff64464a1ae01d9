/*
 * Gathers pointer events into per-update-loop mouse state and hands it to the input system as
 * three axes and five buttons. The constructor creates one MouseState for each update loop in the
 * setting, and all of them share one PollThrottle. DispatchEvent feeds every event to every state.
 * UpdateInputData reads only the state of the loop last chosen by SetUpdateLoop, and the
 * UpdateEndedEvent handler flushes the state of the loop that just ended. Each state therefore
 * keeps its own accumulated motion until its own loop consumes it, and stateLock makes reads,
 * writes and resets of the states take turns.
 */
using System;
using System.Threading;
using Rewired;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using UnityEngine;

internal class MouseInputSource : IDisposable, IUnifiedMouseSource {
    private const int buttonCount = 5;
    private const int axisCount = 3;
    private const bool throttleEnabled = true;
    private const float throttleRefreshInterval = 2.0f;

    private UpdateLoopType currentUpdateLoop;
    /// <summary>
    /// Keyed by the integer value of an UpdateLoopType; the loops use the positional indexer
    /// states[i] to visit every entry.
    /// </summary>
    private IndexedDictionary<int, MouseState> states = new IndexedDictionary<int, MouseState>();
    private MouseState currentState;
    /// <summary>
    /// Number of states added in the constructor; it bounds the loops over states.
    /// </summary>
    private readonly int stateCount;
    private HardwareControllerMap_Game hardwareMap;
    /// <summary>
    /// One throttle instance is passed to every MouseState, so a refresh made through any of them
    /// is seen by all.
    /// </summary>
    private PollThrottle pollThrottle = new PollThrottle(throttleEnabled, throttleRefreshInterval);
    /// <summary>
    /// Cached result of ReInput.IsInputAllowed for the mouse. It is refreshed on each SetUpdateLoop
    /// call and on each focus change, and while it is false DispatchEvent drops events.
    /// </summary>
    private bool inputAllowed;
    private readonly object stateLock = new object();
    private bool disposed;

    /// <summary>
    /// Event subscriptions and mouse monitoring start here and stay active until DisposeInternal
    /// undoes them.
    /// </summary>
    public MouseInputSource(Rewired.Config.UpdateLoopSetting updateLoopSetting) {
        using(var updateLoopTypes = TempListPool.GetTList<UpdateLoopType>(3)) {
            var loopTypes = updateLoopTypes.list;
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, loopTypes);

            for(int i = 0; i < loopTypes.Count; i++) {
                var state = new MouseState(pollThrottle);
                states.Add((int)loopTypes[i], state);
                // The first loop type in the list is the default current state until SetUpdateLoop
                // picks another.
                if(currentState == null) currentState = state;
                stateCount++;
            }
        }

        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        ThreadSafeUnityInput.mouse.Monitor(true);
        ReInput.UpdateEndedEvent += OnUpdateEnded;
    }

    /// <summary>
    /// The current state changes only when the loop differs from the last one. The throttle tick
    /// and the input-allowed check run on every call.
    /// </summary>
    public void SetUpdateLoop(UpdateLoopType updateLoop) {
        if(updateLoop != currentUpdateLoop) {
            currentUpdateLoop = updateLoop;
            currentState = states.GetValue((int)updateLoop);
        }

        pollThrottle.Tick();
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
    }

    /// <summary>
    /// Each event goes to every state, so an event that arrives during one loop is still counted by
    /// the other loops when their turn comes.
    /// </summary>
    public void DispatchEvent(PointerEvent pointerEvent) {
        if(!inputAllowed) return;
        lock(stateLock) {
            for(int i = 0, count = stateCount; i < count; i++) states[i].ProcessEvent(pointerEvent);
        }
    }

    public void HandleFocusReset(bool reset) {
        ClearAll();
    }

    /// <summary>
    /// Both conditions must hold before anything is cleared, so that held buttons do not stay stuck
    /// down once input stops. If focus is lost but input is still allowed, nothing is cleared. If
    /// input is not allowed but focus is present, nothing is cleared either.
    /// </summary>
    private void OnApplicationFocusChanged(bool hasFocus) {
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        if(hasFocus || inputAllowed) return;
        ClearAll();
    }

    /// <summary>
    /// Clears only the per-frame deltas and click flags of the loop that ended; held buttons
    /// survive.
    /// </summary>
    private void OnUpdateEnded(UpdateLoopType updateLoop) {
        lock(stateLock) states.GetValue((int)updateLoop).Flush();
    }

    private void ClearAll() {
        lock(stateLock) { for(int i = 0, count = stateCount; i < count; i++) states[i].ResetState(); }
    }

    public InputSource SourceType {
        get { return (InputSource)5; }
    }

    /// <summary>
    /// Built lazily on first access and reused afterwards.
    /// </summary>
    public HardwareControllerMap_Game HardwareMap {
        get {
            if(hardwareMap == null) hardwareMap = CreateHardwareMap();
            return hardwareMap;
        }
    }

    public int ButtonCount {
        get { return buttonCount; }
    }

    public int AxisCount {
        get { return axisCount; }
    }

    public Vector2 MousePosition {
        get { return ThreadSafeUnityInput.mouse.mousePosition; }
    }

    public void UpdateInputData(ControllerDataUpdater dataUpdater) {
        lock(stateLock) currentState.WriteToUpdater(dataUpdater);
    }

    public void Clear() {
        ClearAll();
    }

    /// <summary>
    /// Elements 0 to 2 become axes and every later element becomes a button. The Consts name list
    /// therefore needs at least axisCount + buttonCount = 8 entries, or the button-id copy below
    /// indexes past the array. The id list must be at least as long as the name list.
    /// </summary>
    private HardwareControllerMap_Game CreateHardwareMap() {
        var elementIdentifiers = new ControllerElementIdentifier[Consts.rawInputUnifiedMouseElementNames.Count];

        for(int i = 0; i < elementIdentifiers.Length; i++) {
            ControllerElementType elementType;
            if(i < 3) elementType = ControllerElementType.Axis;
            else elementType = ControllerElementType.Button;
            // Positive and negative axis names fall back to an empty string when their lists are
            // shorter than the element list.
            elementIdentifiers[i] = new ControllerElementIdentifier(Consts.rawInputUnifiedMouseElementIdentifierIds[i], Consts.rawInputUnifiedMouseElementNames[i], i < Consts.rawInputUnifiedMouseAxisPositiveNames.Count ? Consts.rawInputUnifiedMouseAxisPositiveNames[i] : "", i < Consts.rawInputUnifiedMouseAxisNegativeNames.Count ? Consts.rawInputUnifiedMouseAxisNegativeNames[i] : "", elementType, true);
        }

        int[] buttonElementIdentifiers = new int[buttonCount];
        // Button i takes the id of element i + axisCount. For example, button 0 uses element 3 and
        // button 4 uses element 7.
        for(int i = 0; i < buttonCount; i++) buttonElementIdentifiers[i] = elementIdentifiers[i + axisCount].id;
        int[] axisElementIdentifiers = new int[axisCount];
        for(int i = 0; i < axisCount; i++) axisElementIdentifiers[i] = elementIdentifiers[i].id;
        var calibrationMap = new AxisCalibrationData[3];
        var axisRanges = new AxisRange[3];
        var hardwareAxisInfo = new HardwareAxisInfo[3];
        // All three axes report raw, full-range, relative values. This matches the accumulated
        // per-frame deltas written by WriteToUpdater.
        for(int i = 0; i < 3; i++) { calibrationMap[i] = AxisCalibrationData.Raw; axisRanges[i] = AxisRange.Full; hardwareAxisInfo[i] = new HardwareAxisInfo(AxisCoordinateMode.Relative, false, SpecialAxisType.None); }
        var hardwareButtonInfo = new HardwareButtonInfo[5];
        for(int i = 0; i < 5; i++) hardwareButtonInfo[i] = new HardwareButtonInfo();

        var hardwareControllerMap_Game = new HardwareControllerMap_Game("Mouse", new HardwareControllerMapIdentifier(), elementIdentifiers, buttonElementIdentifiers, axisElementIdentifiers, calibrationMap, axisRanges, hardwareAxisInfo, hardwareButtonInfo, null);
        return hardwareControllerMap_Game;
    }

    public void Dispose() {
        DisposeInternal(true);
        GC.SuppressFinalize(this);
    }

    ~MouseInputSource() {
        DisposeInternal(false);
    }

    /// <summary>
    /// The disposed flag makes repeated calls no-ops. The finalizer path (disposing false) still
    /// unsubscribes the events but leaves ThreadSafeUnityInput.mouse monitoring alone.
    /// </summary>
    protected virtual void DisposeInternal(bool disposing) {
        if(disposed) return;

        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;

        if(disposing) ThreadSafeUnityInput.mouse.Monitor(false);

        disposed = true;
    }

    /// <summary>
    /// Holds the mouse data for one update loop. Deltas and click flags build up across events and
    /// are cleared once per frame. Held-button flags persist until a release or a ResetState.
    /// </summary>
    private class MouseState {
        private enum ButtonPhase {
            None,
            Pressed,
            Held
        }

        private const int wheelStep = 120;
        private const int horizontalWheelFlag = 2048;

        public uint ButtonFlags;
        public uint ModifierFlags;
        public PointerPhase Phase;
        public float DeltaX;
        public float DeltaY;
        public float WheelDelta;
        public float HorizontalWheelDelta;
        /// <summary>
        /// True while a button is held between events.
        /// </summary>
        private bool[] buttonDownStates = new bool[5];
        /// <summary>
        /// True if the button went down at any point since the last frame clear, so a press and
        /// release inside one frame still reads as pressed for that frame.
        /// </summary>
        private bool[] buttonDownUpStates = new bool[5];
        private PollThrottle pollThrottle;
        /// <summary>
        /// Frame number of the last clear; ClearFrameData uses it to clear at most once per
        /// ReInput.absFrame.
        /// </summary>
        private uint updateFrame;

        public MouseState(PollThrottle windowsPrefs) {
            this.pollThrottle = windowsPrefs;
        }

        public void ProcessEvent(PointerEvent pointerEvent) {
            MouseButtons source = pointerEvent.Source;
            int buttonFlags = (int)source;

            if(buttonFlags != 0) {
                if((source & MouseButtons.yaHePpaFoQjKNVeUyLupCkcbvTFj) != 0 || (source & MouseButtons.CeTUMgtpCxMbLLFxNMVWaXdInDH) != 0) {
                    IntPtr window = KeyCodeTranslator.ONrkyNkFYjEwyLzGQnOajrphKdb();
                    // Presses on the window frame outside the client area are ignored
                    if(KeyCodeTranslator.NXwZcJAlGVLyTIqLjNIpymTLGXJ() == window && IsOnWindowFrame(window)) {
                        // Drops the down flags 1 and 4, which the UpdateButtonState calls below
                        // use for the first two buttons.
                        buttonFlags &= ~1;
                        buttonFlags &= ~4;
                    }
                }

                // When the SM_SWAPBUTTON metric reports swapped buttons, the first two flag pairs
                // are mapped to buttons 1 and 0 instead of 0 and 1.
                if(pollThrottle.Enabled && pollThrottle.MouseAvailable) {
                    UpdateButtonState(1, buttonFlags, 1, 2);
                    UpdateButtonState(0, buttonFlags, 4, 8);
                } else {
                    UpdateButtonState(0, buttonFlags, 1, 2);
                    UpdateButtonState(1, buttonFlags, 4, 8);
                }
                UpdateButtonState(2, buttonFlags, 16, 32);
                UpdateButtonState(3, buttonFlags, 64, 128);
                UpdateButtonState(4, buttonFlags, 256, 512);
            }

            ButtonFlags = pointerEvent.Sequence;
            ModifierFlags = pointerEvent.ExtraInformation;
            Phase = pointerEvent.Phase;

            // A non-default phase overwrites the deltas. The default phase adds half of each delta
            // and inverts the vertical one. For example, DeltaY 10 and DeltaWheel 4 add 5 to
            // DeltaX and -2 to DeltaY.
            if(Phase != default(PointerPhase)) {
                DeltaX = pointerEvent.DeltaY;
                DeltaY = pointerEvent.DeltaWheel;
            } else {
                DeltaX += pointerEvent.DeltaY * 0.5f;
                DeltaY += pointerEvent.DeltaWheel * 0.5f * -1f;
            }

            if(pointerEvent.DeltaX == 0) return;

            // Values below 120 in magnitude count as one step in their direction; larger ones use
            // integer division. For example, 60 gives 1, -30 gives -1, 240 gives 2, and 130 gives
            // 1.
            int wheelSteps = MathTools.Abs(pointerEvent.DeltaX) < wheelStep ? MathTools.Sign(pointerEvent.DeltaX) : (pointerEvent.DeltaX / wheelStep);
            if((buttonFlags & (int)MouseButtons.WhFojhjmaUGbauJypxYsEAwIDqI) != 0) {
                WheelDelta += wheelSteps;
            } else if((buttonFlags & horizontalWheelFlag) != 0) {
                HorizontalWheelDelta += wheelSteps;
            }
        }

        /// <summary>
        /// Writes axes 0 to 2 and buttons 0 to 4, then clears the frame data. A later Flush in the
        /// same absFrame is then skipped.
        /// </summary>
        public void WriteToUpdater(ControllerDataUpdater dataUpdater) {
            var axisValues = dataUpdater.axisValues;
            axisValues[0] = DeltaX;
            axisValues[1] = DeltaY;
            axisValues[2] = WheelDelta;

            var buttonValues = dataUpdater.buttonValues;
            for(int i = 0; i < 5; i++) {
                // A button reads true if it is held now or was pressed at any time since the last
                // clear.
                buttonValues[i] = buttonDownStates[i] || buttonDownUpStates[i];
            }
            ClearFrameData();
        }

        public void Flush() {
            ClearFrameData();
        }

        private void ClearFrameData() {
            // Guards against clearing twice in one frame. Without it, a Flush after WriteToUpdater
            // in the same frame would be redundant, but an early Flush would erase data before it
            // is read.
            if(updateFrame == ReInput.absFrame) return;

            DeltaX = 0.0f;
            DeltaY = 0.0f;
            WheelDelta = 0.0f;
            HorizontalWheelDelta = 0.0f;
            Array.Clear(buttonDownUpStates, 0, 5);
            updateFrame = ReInput.absFrame;
        }

        /// <summary>
        /// Unlike ClearFrameData, this also releases held buttons and resets the modifier flags and
        /// phase. It does not update updateFrame.
        /// </summary>
        public void ResetState() {
            DeltaX = 0.0f;
            DeltaY = 0.0f;
            ModifierFlags = 0;
            Phase = PointerPhase.oEDIxADePWkZWOvhrUFWkZcJArch;
            WheelDelta = 0.0f;
            HorizontalWheelDelta = 0.0f;
            Array.Clear(buttonDownStates, 0, 5);
            Array.Clear(buttonDownUpStates, 0, 5);
        }

        private ButtonPhase GetButtonPhase(int flags, int downFlag, int upFlag) {
            // Both the down and the up flag can be set in the same event.
            if((flags & downFlag) == downFlag) {
                // A press and a release in one event cancel out as None, so the held state does
                // not change, and UpdateButtonState records the click through the down-up flag.
                if((flags & upFlag) == upFlag) return ButtonPhase.None;
                return ButtonPhase.Pressed;
            }
            if((flags & upFlag) == upFlag) return ButtonPhase.Held;
            return ButtonPhase.None;
        }

        /// <summary>
        /// A button goes up only on a Held phase and down only on a Pressed phase. A None phase
        /// leaves it as it was.
        /// </summary>
        private void UpdateButtonState(int buttonIndex, int flags, int downFlag, int upFlag) {
            ButtonPhase phase = GetButtonPhase(flags, downFlag, upFlag);
            if(buttonDownStates[buttonIndex]) { // Mouse button is currently down
                if(phase == ButtonPhase.Held) buttonDownStates[buttonIndex] = false;
            } else { // Mouse button is currently up
                if(phase == ButtonPhase.Pressed) buttonDownStates[buttonIndex] = true;
            }
            if(phase == ButtonPhase.Pressed || (flags & downFlag) == downFlag) buttonDownUpStates[buttonIndex] = true; // Keeps a press that is released within the same frame
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        /// <summary>
        /// Returns true only when the cursor is outside the client area but inside the window
        /// rectangle. It returns false whenever a call fails, including when the input desktop
        /// cannot be opened.
        /// </summary>
        private static bool IsOnWindowFrame(IntPtr window) {
            IntPtr result = KeyCodeTranslator.OpenInputDesktop(0u, false, 0u);
            if(result == IntPtr.Zero) return false;
            CloseDesktop(result);
            PointerSnapshot clientOrigin;
            if(!KeyCodeTranslator.ClientToScreen(window, out clientOrigin)) return false;
            PointerSnapshot cursor;
            if(!KeyCodeTranslator.GetCursorPos(out cursor)) return false;
            ScreenBounds clientBounds;
            if(!KeyCodeTranslator.GetClientRect(window, out clientBounds)) return false;
            // The offset is measured from the client origin in screen space. For example, with the
            // client origin at (100,50) and the cursor at (90,60), offsetX is -10, so the cursor
            // is outside the client area.
            int offsetX = cursor.X - clientOrigin.X;
            int offsetY = cursor.Y - clientOrigin.Y;
            bool insideClient = offsetX >= 0 && offsetY >= 0 && offsetX <= clientBounds.Right && offsetY <= clientBounds.Bottom;
            if(insideClient) return false;
            ScreenBounds windowBounds;
            if(!KeyCodeTranslator.GetWindowRect(window, out windowBounds)) return false;
            // Continuing that example, a window rectangle with Left 80 contains x = 90, so the
            // press counts as a frame press.
            return cursor.X >= windowBounds.Left && cursor.X <= windowBounds.Right && cursor.Y >= windowBounds.Top && cursor.Y <= windowBounds.Bottom;
        }
    }

    /// <summary>
    /// Caches system mouse settings and re-reads them at most once per refreshInterval seconds of
    /// ReInput.realTime.
    /// </summary>
    private class PollThrottle {
        private bool enabled;
        private bool mouseAvailable;
        private bool pollingActive;
        private int pollCount = 10;
        private readonly float refreshInterval;
        private float nextRefreshTime;

        public bool Enabled {
            get { return enabled; }
            set { if(value != enabled) ApplySettings(true); enabled = value; }
        }
        public bool MouseAvailable {
            get { return mouseAvailable; }
        }
        public bool PollingActive {
            get { return pollingActive; }
            set { if(pollingActive == value) return; pollingActive = value; ApplySettings(true); }
        }
        public int PollCount {
            get { return pollCount; }
        }

        /// <summary>
        /// The first read does not schedule a refresh, so nextRefreshTime stays 0 and the first
        /// Tick refreshes at once.
        /// </summary>
        public PollThrottle(bool enabled, float refreshInterval) {
            this.enabled = enabled;
            this.refreshInterval = refreshInterval;
            ApplySettings(false);
        }

        public void Tick() {
            if(!enabled) return;
            if(ReInput.realTime < nextRefreshTime) return;
            ApplySettings(true);
        }

        private void ApplySettings(bool scheduleNext) {
            // Runs only while PollingActive is true, which starts false. pollCount is passed by
            // ref, so the call can overwrite it.
            if(pollingActive) KeyCodeTranslator.SystemParametersInfo(0x70, 0, ref pollCount, 0);
            // Feeds the button swap in MouseState.ProcessEvent. The value is true when the
            // SM_SWAPBUTTON metric is positive.
            mouseAvailable = KeyCodeTranslator.GetSystemMetrics(KeyCodeTable.SM_SWAPBUTTON) > 0;
            if(scheduleNext) nextRefreshTime = ReInput.realTime + refreshInterval;
        }
    }
}
