/*
 * Turns raw mouse events into axis and button state for Rewired, treating every mouse as one
 * device. ProcessInput feeds each event into one MouseLoopState per configured update loop.
 * UpdateInputData copies the active loop's state into a ControllerDataUpdater, and each state
 * clears its deltas at most once per absolute frame, either on that read or when its loop's update
 * ends. One RefreshGate, shared by all states, periodically rereads the system button-swap
 * setting. Every call into the loop states here is made under lockObject, and focus, pause, clear
 * and device-count changes reset or clear them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Rewired;
using Rewired.Config;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;

internal class MouseInputSource
    : IDisposable
    , IUnifiedMouseSource
{
    private const int BUTTON_COUNT = 5;
    private const int AXIS_COUNT = 4;
    private const bool DefaultRefreshEnabled = true;
    private const float DefaultRefreshInterval = 2.0f;

    /// <summary>
    /// Holds one state per update loop in the setting, indexed in the order EnumConverter lists
    /// them; Current, Get and fixedUpdateSetIndex select among them.
    /// </summary>
    private UpdateLoopDataSet<MouseLoopState> dataSets;
    private HardwareControllerMap_Game hardwareMap;
    /// <summary>
    /// Shared by every loop state, so a single periodic read of the button-swap setting serves all
    /// of them.
    /// </summary>
    private RefreshGate refreshGate;

    /// <summary>
    /// Cached result of ReInput.IsInputAllowed for the mouse. ProcessInput drops events while it is
    /// false, and it is refreshed on focus changes, loop changes and time-scale pause changes.
    /// </summary>
    private bool inputAllowed;
    /// <summary>
    /// Last known mouse count; RefreshDeviceCount compares against it to report how many devices
    /// appeared or disappeared.
    /// </summary>
    private int deviceCount;
    private bool disposed;
    private readonly object lockObject = new object();

    public InputSource SourceType { get { return (InputSource)5; } }
    /// <summary>
    /// Built on first access and reused afterwards.
    /// </summary>
    public HardwareControllerMap_Game HardwareMap { get { if(hardwareMap == null) hardwareMap = CreateHardwareMap(); return hardwareMap; } }
    public int ButtonCount { get { return BUTTON_COUNT; } }
    public int AxisCount { get { return AXIS_COUNT; } }
    public Vector2 Position { get { return ThreadSafeUnityInput.mouse.mousePosition; } }
    public Rewired.Controller.Extension ControllerExtension { get { return null; } }
    
    public MouseInputSource(UpdateLoopSetting updateLoopSetting) {
        // Seeds deviceCount, so later EnsureConnected calls measure change from construction time
        // rather than from zero.
        RefreshDeviceCount();
        // Created before the loop states because each of them keeps a reference to this same gate.
        refreshGate = new RefreshGate(true, 2f);
        dataSets = new UpdateLoopDataSet<MouseLoopState>(updateLoopSetting);
        // The pooled list goes back to the pool when the using block ends, so updateLoopList must
        // not be kept beyond it.
        using(TempListPool.TList<UpdateLoopType> tempList = TempListPool.GetTList<UpdateLoopType>(3)) {
            List<UpdateLoopType> updateLoopList = tempList.list;
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, updateLoopList);
            for(int i = 0; i < updateLoopList.Count; i++) {
                // Each state is tagged with its loop type so that Get(loop) and EndFrame work per
                // loop.
                dataSets[i] = new MouseLoopState(refreshGate, updateLoopList[i]);
            }
        }

        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        // Turned off again in ReleaseResources, but only on an explicit Dispose.
        ThreadSafeUnityInput.mouse.Monitor(true);
        ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
        ReInput.UpdateEndedEvent += OnUpdateEnded;
    }

    /// <summary>
    /// Reads only the active loop's state. The read also clears that state's deltas and press
    /// latches the first time it happens in a new frame, so motion accumulated since the last clear
    /// is reported once.
    /// </summary>
    public void UpdateInputData(ControllerDataUpdater dataUpdater) {
        lock(lockObject) {
            dataSets.Current.FillControllerData(dataUpdater);
        }
    }

    public void ChangeUpdateLoop(UpdateLoopType loop) {
        dataSets.SetUpdateLoop(loop);
        // Switching loops also gives a chance to reread the button-swap setting, but TryRefresh
        // does so only when the gate is enabled and its interval has elapsed.
        refreshGate.TryRefresh();
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
    }

    /// <summary>
    /// Every loop state receives the same event, so each loop accumulates its own deltas and clears
    /// them on its own schedule.
    /// </summary>
    public void ProcessInput(MouseInputEvent eventData) {
        if(!inputAllowed) return;
        lock(lockObject) {
            int count = dataSets.Count;
            for(int i = 0; i < count; i++) {
                dataSets[i].ApplyEvent(eventData);
            }
        }
    }

    public void Clear() {
        ResetAll();
    }

    public void HandleAppPause(bool paused) {
        ResetAll();
    }

    /// <summary>
    /// Only a drop in the mouse count matters here: a negative change resets every loop state,
    /// discarding held buttons and accumulated motion, while an increase or no change leaves the
    /// state untouched.
    /// </summary>
    public void EnsureConnected(bool connected) {
        int result = RefreshDeviceCount();
        if(result < 0) {
            ResetAll();
        }
    }
    /// <summary>
    /// Returns the new count minus the old one; for example, going from 1 to 0 gives -1. If the
    /// device count query fails, it falls back to the mouse-present metric, which yields only 0 or
    /// 1.
    /// </summary>
    private int RefreshDeviceCount() {
        int oldCount = deviceCount;
        int count;
        if(WindowsInputSource.TryGetDeviceCount(FrameNumberKeys.jaMWtizGZrNcQUlJGBALFmzQqBeR, out count)) {
            deviceCount = count;
        } else {
            deviceCount = NativeKeyboardApi.GetSystemMetrics(SystemMetric.MousePresent) == 0 ? 0 : 1;
        }
        return deviceCount - oldCount;
    }

    /// <summary>
    /// Losing focus resets state only when input is also disallowed; gaining focus just refreshes
    /// the cached flag.
    /// </summary>
    private void OnApplicationFocusChanged(bool focus) {
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        if(!focus && !inputAllowed) {
            ResetAll();
        }
    }

    private void OnEditorPauseChanged(bool paused) {
        
    }

    /// <summary>
    /// Acts only when the fixed-update loop is configured. It then clears just that loop's deltas
    /// and press latches, and held buttons persist.
    /// </summary>
    private void OnTimeScalePauseChanged(bool paused) {
        if((ReInput.configVars.updateLoop & UpdateLoopSetting.FixedUpdate) == 0) return;
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        lock(lockObject) {
            dataSets[dataSets.fixedUpdateSetIndex].ClearDeltas();
        }
    }
    /// <summary>
    /// Clears the finished loop's deltas unless UpdateInputData already cleared them this frame, in
    /// which case the frame check makes this do nothing.
    /// </summary>
    private void OnUpdateEnded(UpdateLoopType loop) {
        lock(lockObject) {
            dataSets.Get(loop).EndFrame();
        }
    }
    /// <summary>
    /// Reached from Clear, HandleAppPause, a device-count drop and focus loss with input
    /// disallowed.
    /// </summary>
    private void ResetAll() {
        lock(lockObject) {
            int count = dataSets.Count;
            for(int i = 0; i < count; i++) {
                dataSets[i].ResetState();
            }
        }
    }

    /// <summary>
    /// Splits the identifier list into button and axis ids by element type, in list order. The id
    /// arrays are sized by BUTTON_COUNT and AXIS_COUNT, so more than five buttons or four axes in
    /// the list would throw IndexOutOfRangeException.
    /// </summary>
    private HardwareControllerMap_Game CreateHardwareMap() {
        var elementIdentifiers = new ControllerElementIdentifier[Consts.rawInputUnifiedMouseElementIdentifiers.Count];
        for(int i = 0; i < elementIdentifiers.Length; i++) {
            elementIdentifiers[i] = new ControllerElementIdentifier(Consts.rawInputUnifiedMouseElementIdentifiers[i]);
        }
        int[] hardwareButtonIds = new int[BUTTON_COUNT];
        int[] hardwareAxisIds = new int[AXIS_COUNT];
        AxisCalibrationData[] calibrationData = new AxisCalibrationData[AXIS_COUNT];
        AxisRange[] axisRanges = new AxisRange[AXIS_COUNT];

        int axisCounter = 0;
        int buttonCounter = 0;
        for(int i = 0; i < elementIdentifiers.Length; i++) {
            if(elementIdentifiers[i].elementType == ControllerElementType.Axis) {
                hardwareAxisIds[axisCounter++] = elementIdentifiers[i].id;
            } else if(elementIdentifiers[i].elementType == ControllerElementType.Button) {
                hardwareButtonIds[buttonCounter++] = elementIdentifiers[i].id;
            }
        }

        HardwareAxisInfo[] axes = new HardwareAxisInfo[AXIS_COUNT]; // the HardwareAxisInfo for each axis.
        HardwareButtonInfo[] buttons = new HardwareButtonInfo[BUTTON_COUNT];
        for(int i = 0; i < AXIS_COUNT; i++) {
            calibrationData[i] = AxisCalibrationData.Raw;
            axisRanges[i] = AxisRange.Full;
        }
        // Axes 0 and 1 get a maximum range of 100 and the remaining axes get 2; every iteration
        // overwrites the initial 2.0.
        const float defaultMaxRange = 100.0f;
        float maxRange = 2.0f;
        for(int i = 0; i < AXIS_COUNT; i++) {
            switch(i) {
                case 0:
                case 1:
                    maxRange = defaultMaxRange;
                    break;
                default:
                    maxRange = 2.0f;
                    break;
            }
            axes[i] = new HardwareAxisInfo(AxisCoordinateMode.Relative, false, maxRange, SpecialAxisType.None);
        }
        for(int i = 0; i < BUTTON_COUNT; i++) buttons[i] = new HardwareButtonInfo();
        return new HardwareControllerMap_Game("Mouse", default(HardwareControllerMapIdentifier), elementIdentifiers, hardwareButtonIds, hardwareAxisIds, calibrationData, axisRanges, axes, buttons, null);
    }

    /// <summary>
    /// Unsubscribes and stops mouse monitoring, then suppresses the finalizer because nothing is
    /// left for it to release.
    /// </summary>
    public void Dispose() {
        ReleaseResources(true);
        System.GC.SuppressFinalize(this);
    }

    ~MouseInputSource() {
        ReleaseResources(false);
    }

    /// <summary>
    /// The disposed flag makes repeated calls harmless. Event handlers are removed on both paths,
    /// but monitoring is switched off only when disposing.
    /// </summary>
    protected virtual void ReleaseResources(bool disposing) {
        if(disposed) return;
        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;
        if(disposing) ThreadSafeUnityInput.mouse.Monitor(false);
        disposed = true;
    }

    /// <summary>
    /// Holds the accumulated motion, wheel and button state for one update loop between clears.
    /// </summary>
    private class MouseLoopState {
        private const int WheelDelta = 120;
        private const int AltWheelFlag = 2048;

        public readonly UpdateLoopType UpdateLoop;
        public uint ButtonFlags;
        public uint ExtraFlags;
        public MouseButtonFlags2 wheelState;
        /// <summary>
        /// These accumulate between clears, except in the position mode that assigns them, where
        /// they hold the latest raw value.
        /// </summary>
        public float AxisX; // axis 1
        public float AxisY; // axis 2
        public float WheelX; // axis 3
        public float WheelY; // axis 4
        /// <summary>
        /// buttonHeld follows down and up edges across frames. buttonPressed latches any down edge
        /// until ClearDeltas, so a press and release arriving within one frame still reads as
        /// pressed once.
        /// </summary>
        private bool[] buttonHeld;
        private bool[] buttonPressed;

        private RefreshGate refreshGate;
        /// <summary>
        /// Absolute frame number of the last clear, which lets ClearIfNewFrame run at most once per
        /// frame.
        /// </summary>
        private uint lastClearedFrame;

        /// <summary>
        /// Baseline for turning absolute positions into deltas. ResetState clears hasLastAbsolute,
        /// so the first absolute event after a reset adds zero.
        /// </summary>
        private int lastAbsoluteX;
        private int lastAbsoluteY;
        private bool hasLastAbsolute;

        private enum ButtonEdge {
            None = 0,
            Down = 1,
            Up = 2
        }

        public MouseLoopState(RefreshGate windowsPrefs, UpdateLoopType updateLoop) {
            refreshGate = windowsPrefs;
            UpdateLoop = updateLoop;
            buttonHeld = new bool[5];
            buttonPressed = new bool[5];
        }

        public void ApplyEvent(MouseInputEvent eventData) {
            MouseButtonFlags inputFlags = eventData.InputType;
            if(inputFlags != 0) {
                int buttonFlags = (int)inputFlags;
                // When either flag is set, the foreground window is the cached active window and
                // the cursor is inside its window rectangle but outside its client area, the down
                // bits 1 and 4 are removed. That click then starts no press on buttons 0 and 1,
                // while their up bits are kept.
                if((inputFlags & MouseButtonFlags.GptIfRtVRVPmubtOQpNGEvhhDtz) != 0 || (inputFlags & MouseButtonFlags.iuxRfKTGbaiwyOxzlGEnMxuAXnv) != 0) {
                    IntPtr windowHandle = NativeKeyboardApi.GetForegroundWindow();
                    if(NativeKeyboardApi.GetCachedActiveWindow() == windowHandle && IsCursorInNonClientArea(windowHandle)) {
                        buttonFlags &= ~1;
                        buttonFlags &= ~4;
                    }
                }

                // When the gate is enabled and the system reports swapped buttons, the 1/2 bit
                // pair drives index 1 and the 4/8 pair drives index 0.
                if(refreshGate.Enabled && refreshGate.ButtonsSwapped) {
                    UpdateButton(1, buttonFlags, 1, 2);
                    UpdateButton(0, buttonFlags, 4, 8);
                } else {
                    UpdateButton(0, buttonFlags, 1, 2);
                    UpdateButton(1, buttonFlags, 4, 8);
                }
                UpdateButton(2, buttonFlags, 16, 32);
                UpdateButton(3, buttonFlags, 64, 128);
                UpdateButton(4, buttonFlags, 256, 512);
            }

            ButtonFlags = eventData.Flags;
            ExtraFlags = eventData.ExtraInformation;
            wheelState = eventData.ButtonFlags;

            // With wheelState zero, PositionY and Wheel are halved and added, with Wheel inverted;
            // for example, PositionY 10 and Wheel 4 add 5 to AxisX and -2 to AxisY.
            if(wheelState == 0) {
                AxisX += eventData.PositionY * 0.5f;
                AxisY += eventData.Wheel * 0.5f * -1f;
            } else if((wheelState & MouseButtonFlags2.PxCBPGqGEqqgnEMPNveULYcddhS) == 0) {
                // In this mode the raw values replace the axes instead of adding to them.
                AxisX = eventData.PositionY;
                AxisY = eventData.Wheel;
            } else {
                // Positions here lie in 0..65535 across the primary or virtual screen and become
                // pixels, then halved deltas. Example: width 1920 and PositionY 32767 give
                // (int)(0.49999 * 1920) = 959. Y is flipped, so Wheel 0 maps to the full height.
                bool virtualDesktop = (wheelState & MouseButtonFlags2.RkMcEMBiZpmbTFGqeTTajataETdG) != 0;
                int width = NativeKeyboardApi.GetSystemMetrics(virtualDesktop ? SystemMetric.VirtualScreenWidth : SystemMetric.ScreenWidth);
                int height = NativeKeyboardApi.GetSystemMetrics(virtualDesktop ? SystemMetric.VirtualScreenHeight : SystemMetric.ScreenHeight);
                int absoluteX = (int)(eventData.PositionY / 65535f * width);
                int absoluteY = (int)((65535f - eventData.Wheel) / 65535f * height);
                // With no baseline yet, the current point becomes the baseline, so this event adds
                // zero.
                if(!hasLastAbsolute) {
                    lastAbsoluteX = absoluteX;
                    lastAbsoluteY = absoluteY;
                    hasLastAbsolute = true;
                }
                AxisX += (absoluteX - lastAbsoluteX) * 0.5f;
                AxisY += (absoluteY - lastAbsoluteY) * 0.5f;
                lastAbsoluteX = absoluteX;
                lastAbsoluteY = absoluteY;
            }

            if(eventData.PositionX == 0) return;
            // Converts the wheel delta into whole steps of WheelDelta. For example, 240 gives 2,
            // 180 gives 1 through integer division, and 30 or -60 give 1 or -1 because magnitudes
            // below 120 fall back to their sign.
            int wheelSteps = MathTools.Abs(eventData.PositionX) < WheelDelta ? MathTools.Sign(eventData.PositionX) : eventData.PositionX / WheelDelta; // don't let delta go below 1 for extreme sensitivity settings

            // This flag routes the steps to WheelX and stops. Otherwise only AltWheelFlag routes
            // them to WheelY, and a delta with neither flag changes no axis.
            if((inputFlags & MouseButtonFlags.gluoZTZeNabLzkiDPRNmtnCPRe) != 0) {
                WheelX += wheelSteps;
                return;
            }
            if((inputFlags & (MouseButtonFlags)AltWheelFlag) != 0) {
                WheelY += wheelSteps;
            }
        }

        /// <summary>
        /// A button reads true while held or if it was pressed since the last clear. The call then
        /// clears deltas once per frame, after the values have been copied out.
        /// </summary>
        public void FillControllerData(ControllerDataUpdater cdu) {
            float[] axisValues = cdu.axisValues;
            axisValues[0] = AxisX;
            axisValues[1] = AxisY;
            axisValues[2] = WheelX;
            axisValues[3] = WheelY;
            
            bool[] boolValues = cdu.buttonValues;
            for(int i = 0; i < 5; i++) {
                boolValues[i] = buttonHeld[i] || buttonPressed[i];
            }
            ClearIfNewFrame();
        }

        public void EndFrame() {
            ClearIfNewFrame();
        }

        private void ClearIfNewFrame() {
            if(lastClearedFrame == ReInput.absFrame) return;
            ClearDeltas();
            lastClearedFrame = ReInput.absFrame;
        }

        /// <summary>
        /// Unlike ClearDeltas, this also forgets held buttons, ExtraFlags, wheel state and the
        /// absolute-position baseline.
        /// </summary>
        public void ResetState() {
            AxisX = 0.0f;
            AxisY = 0.0f;
            ExtraFlags = 0u;
            wheelState = MouseButtonFlags2.QUfsocUtqBWsfkMxHCUtzNxPnuA;
            WheelX = 0.0f;
            WheelY = 0.0f;
            Array.Clear(buttonHeld, 0, 5);
            Array.Clear(buttonPressed, 0, 5);
            hasLastAbsolute = false;
        }

        /// <summary>
        /// Per-frame clear. Held buttons survive, so a button still down keeps reading true through
        /// buttonHeld.
        /// </summary>
        public void ClearDeltas() {
            AxisX = 0.0f;
            AxisY = 0.0f;
            WheelX = 0.0f;
            WheelY = 0.0f;
            Array.Clear(buttonPressed, 0, 5);
        }

        private bool IsPressOnly(int flags, int downFlag, int upFlag) {
            return ((flags & downFlag) == downFlag && (flags & upFlag) != upFlag);
        }

        /// <summary>
        /// Both bits set, or neither, yields None, so a down and an up reported in the same event
        /// change nothing.
        /// </summary>
        private ButtonEdge GetButtonEdge(int flags, int downFlag, int upFlag) {
            if((flags & downFlag) == downFlag) {
                return (flags & upFlag) == upFlag ? ButtonEdge.None : ButtonEdge.Down;
            } else {
                return (flags & upFlag) == upFlag ? ButtonEdge.Up : ButtonEdge.None;
            }
        }

        /// <summary>
        /// Up clears held only if the button is currently held; Down sets held and also latches
        /// pressed.
        /// </summary>
        private void UpdateButton(int index, int flags, int downFlag, int upFlag) {
            ButtonEdge result = GetButtonEdge(flags, downFlag, upFlag);
            if(buttonHeld[index] && result == ButtonEdge.Up) {
                buttonHeld[index] = false;
            } else if(result == ButtonEdge.Down) {
                buttonHeld[index] = true;
            }
            if(result == ButtonEdge.Down) {
                buttonPressed[index] = true;
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        /// <summary>
        /// Returns false if any native call fails, including when the input desktop cannot be
        /// opened; the desktop handle is closed right away and used only as that check.
        /// </summary>
        private static bool IsCursorInNonClientArea(IntPtr windowHandle) {
            IntPtr handle = NativeKeyboardApi.OpenInputDesktop(0u, false, 0u);
            if(handle == IntPtr.Zero) return false;
            CloseDesktop(handle);

            ScreenPoint clientOrigin;
            if(!NativeKeyboardApi.ClientToScreen(windowHandle, out clientOrigin)) return false;

            ScreenPoint cursor;
            if(!NativeKeyboardApi.GetCursorPos(out cursor)) return false;

            ScreenBounds clientBounds;
            if(!NativeKeyboardApi.GetClientRect(windowHandle, out clientBounds)) return false;

            // GetClientRect reports the client area starting at 0,0, so Right and Bottom are its
            // width and height; the test includes both edges.
            int offsetX = cursor.X - clientOrigin.X;
            int offsetY = cursor.Y - clientOrigin.Y;
            bool isInClientArea = offsetX >= 0 && offsetY >= 0 && offsetX <= clientBounds.Right && offsetY <= clientBounds.Bottom;
            if(isInClientArea) return false;

            ScreenBounds windowBounds;
            if(!NativeKeyboardApi.GetWindowRect(windowHandle, out windowBounds)) return false;

            // True means the cursor is inside the window rectangle but outside the client area,
            // edges included.
            return cursor.X >= windowBounds.Left && cursor.X <= windowBounds.Right && cursor.Y >= windowBounds.Top && cursor.Y <= windowBounds.Bottom;
        }
    }

    /// <summary>
    /// Caches the system button-swap setting, and optionally a device limit, and rereads them at
    /// most once per refreshInterval.
    /// </summary>
    private class RefreshGate {
        private bool enabled;
        /// <summary>
        /// Changing Enabled or ReadDeviceLimit refreshes at once and restarts the interval; setting
        /// the same value does nothing.
        /// </summary>
        public bool Enabled {
            get { return enabled; }
            set {
                if(value == enabled) return;
                enabled = value;
                Refresh(true);
            }
        }

        private bool buttonsSwapped;
        public bool ButtonsSwapped { get { return buttonsSwapped; } }
        
        private bool readDeviceLimit;
        public bool ReadDeviceLimit {
            get { return readDeviceLimit; }
            set {
                if(readDeviceLimit == value) return;
                readDeviceLimit = value;
                Refresh(true);
            }
        }

        private readonly float refreshInterval;

        /// <summary>
        /// Stays 10 unless ReadDeviceLimit is on, in which case the system parameter query writes
        /// into it on each refresh.
        /// </summary>
        private int deviceLimit = 10;
        public int DeviceLimit { get { return deviceLimit; } }

        /// <summary>
        /// The constructor's Refresh(false) leaves this at zero, so the first TryRefresh while
        /// enabled refreshes once ReInput.realTime is at least zero.
        /// </summary>
        private double nextRefreshTime;

        public RefreshGate(bool enabled, float refreshInterval) {
            this.enabled = enabled;
            this.refreshInterval = refreshInterval;
            Refresh(false);
        }

        /// <summary>
        /// Throttles rereads by ReInput.realTime and does nothing while disabled.
        /// </summary>
        public void TryRefresh() {
            if(enabled && ReInput.realTime >= nextRefreshTime) {
                Refresh(true);
            }
        }

        private void Refresh(bool scheduleNext) {
            if(readDeviceLimit) {
                NativeKeyboardApi.SystemParametersInfo(112u, 0u, ref deviceLimit, 0u);
            }

            // Reread on every refresh, whatever ReadDeviceLimit is set to.
            buttonsSwapped = NativeKeyboardApi.GetSystemMetrics(SystemMetric.SwapButton) > 0;
            if(scheduleNext) nextRefreshTime = ReInput.realTime + refreshInterval;
        }
    }
}
