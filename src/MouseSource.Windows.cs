using UnityEngine;
using System.Collections.Generic;

using Rewired;
using Rewired.Utils;
using Rewired.Interfaces;
using System;
using Rewired.Data.Mapping;

internal class MouseInputSource : IDisposable, IUnifiedMouseSource {

    #region Private Variables

    private const int buttonCount = 5;
    private const int axisCount = 4;
    private const bool smoothingEnabled = true;
    private const float refreshInterval = 2f;

    private UpdateLoopDataSet<MouseUpdateLoop> updateLoopData;
    private HardwareControllerMap_Game deviceMap;
    private RefreshTimer windowsPrefs;
    private bool inputAllowed;

    private int updateLoopsPausedByTimeScalePauseCount;
    private bool disposed;

    private readonly object lockObj = new object();

    #endregion

    #region Constructors

    public MouseInputSource(Config.UpdateLoopSetting updateLoopSetting) {
        // This runs before updateLoopData exists so the pause count starts out in sync. Its return
        // value is discarded, so construction never triggers a reset.
        UpdateUpdateLoopsIfNeeded();

        windowsPrefs = new RefreshTimer(smoothingEnabled, refreshInterval);

        updateLoopData = new UpdateLoopDataSet<MouseUpdateLoop>(updateLoopSetting);
        using(var updateLoopsTempList = TempListPool.GetTList<UpdateLoopType>(3)) {
            List<UpdateLoopType> updateLoops = updateLoopsTempList.list;
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, updateLoops);
            for(int i = 0; i < updateLoops.Count; i++) {
                // One MouseUpdateLoop is created per loop in the setting, in the order
                // ToUpdateLoopTypes returns them, and all of them share the one RefreshTimer.
                updateLoopData[i] = new MouseUpdateLoop(windowsPrefs, updateLoops[i]);
            }
        }

        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);

        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        ThreadSafeUnityInput.mouse.Monitor(true);
        ReInput.EditorPauseChangedEvent += OnEditorPauseChangedEvent;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChangedEvent;
        ReInput.UpdateEndedEvent += OnUpdateEndedEvent;
    }

    #endregion

    #region EventSystem Setup Methods

    public void BeginUpdate(UpdateLoopType updateLoop) {
        updateLoopData.SetUpdateLoop(updateLoop);
        windowsPrefs.RefreshIfDue();
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
    }

    public void PushMouseFrame(MouseReport buttonValue) {
        if(!inputAllowed) return;
        // The lock keeps report accumulation from interleaving with clears and resets from the
        // event handlers. Every loop's data receives each report, so each loop sees all input that
        // arrives between its own reads.
        lock(lockObj) {
            int count = updateLoopData.Count;
            for(int i = 0; i < count; i++) {
                updateLoopData[i].ApplyFrame(buttonValue);
            }
        }
    }

    public void EditorPauseChanged(bool pause) {
        ResetUpdateLoopData();
    }

    public void OnPauseStateChecked(bool pause) {
        // A negative result means the pause count dropped, meaning a pause has ended. All loop
        // state is then reset so that input held during the pause is not carried over.
        int timeScalePauseDelta = UpdateUpdateLoopsIfNeeded();
        if(timeScalePauseDelta < 0) ResetUpdateLoopData();
    }

    private int UpdateUpdateLoopsIfNeeded() {
        int oldPauseCount = updateLoopsPausedByTimeScalePauseCount;
        int pauseCount;
        // An override value, when present, takes precedence over the system metric. Without one,
        // the count is 0 or 1.
        if(SettingsLookup.TryGetValue(AxisState.SystemStateOverride, out pauseCount)) {
            updateLoopsPausedByTimeScalePauseCount = pauseCount;
        } else {
            updateLoopsPausedByTimeScalePauseCount = NativeInput.GetSystemMetric(KeyboardLayouts.SystemState) == 0 ? 0 : 1;
        }
        return updateLoopsPausedByTimeScalePauseCount - oldPauseCount;
    }

    private void OnApplicationFocusChanged(bool focusStatus) {
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        // State is cleared only when focus is lost and mouse input is also disallowed. While input
        // stays allowed without focus, held buttons are kept.
        if(!focusStatus && !inputAllowed) ResetUpdateLoopData();
    }

    private void OnEditorPauseChangedEvent(bool pause) {
    }

    private void OnTimeScalePauseChangedEvent(bool pause) {
        // Only the FixedUpdate loop's deltas are cleared here. When FixedUpdate is not part of the
        // configured loops, fixedUpdateSetIndex would not refer to a fixed loop, so the method
        // returns early.
        if(((int)ReInput.configVars.updateLoop & (int)Config.UpdateLoopSetting.FixedUpdate) == 0) return;
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        lock(lockObj) {
            updateLoopData[updateLoopData.fixedUpdateSetIndex].ClearFrameDeltas();
        }
    }

    private void OnUpdateEndedEvent(UpdateLoopType updateLoop) {
        lock(lockObj) {
            updateLoopData.Get(updateLoop).Refresh();
        }
    }

    private void ResetUpdateLoopData() {
        lock(lockObj) {
            int count = updateLoopData.Count;
            for(int i = 0; i < count; i++) {
                updateLoopData[i].ResetState();
            }
        }
    }

    #endregion

    #region Hardware Maps

    public HardwareControllerMap_Game ControllerMap {
        get {
            // The map is built lazily on first access and then cached for the lifetime of this
            // source.
            if(deviceMap == null) deviceMap = CreateDeviceMap();
            return deviceMap;
        }
    }

    #endregion

    #region Defaults

    public InputSource SourceType { get { return InputSource.UnifiedMouse; } }

    public int ButtonCount { get { return buttonCount; } }

    public int AxisCount { get { return axisCount; } } // axis count - x, y, vscroll, hscroll

    public Vector2 Position { get { return ThreadSafeUnityInput.mouse.mousePosition; } }

    public Rewired.Controller.Extension ControllerExtension { get { return null; } }

    #endregion

    #region ControllerSource Methods

    public void UpdateInputData(ControllerDataUpdater dataUpdater) {
        lock(lockObj) {
            updateLoopData.Current.WriteToUpdater(dataUpdater); // update input data for current update loop
        }
    }

    public void Clear() {
        ResetUpdateLoopData();
    }

    #endregion

    #region Create Device Map

    /// <summary>
    /// The default mouse device map.
    /// </summary>
    private HardwareControllerMap_Game CreateDeviceMap() {
        ControllerElementIdentifier[] allMouseElementIdentifiers = new ControllerElementIdentifier[Consts.rawInputUnifiedMouseElementIdentifiers.Count];
        for(int i = 0; i < allMouseElementIdentifiers.Length; i++) allMouseElementIdentifiers[i] = new ControllerElementIdentifier(Consts.rawInputUnifiedMouseElementIdentifiers[i]);

        // Split elements
        int[] buttons = new int[5];
        int[] axes = new int[4];
        int buttonIndex = 0;
        int axisIndex = 0;
        // Elements are split into button and axis ids in their original order. More than 5 buttons
        // or 4 axes in the identifier list would overrun these arrays.
        for(int i = 0; i < allMouseElementIdentifiers.Length; i++) {
            if(allMouseElementIdentifiers[i].elementType == ControllerElementType.Axis) {
                axes[axisIndex++] = allMouseElementIdentifiers[i].id;
            } else if(allMouseElementIdentifiers[i].elementType == ControllerElementType.Button) {
                buttons[buttonIndex++] = allMouseElementIdentifiers[i].id;
            }
        }

        // Axes
        AxisCalibrationData[] calibrationData = new AxisCalibrationData[4];
        AxisRange[] axisRanges = new AxisRange[4]; // Full range
        HardwareAxisInfo[] axisInfo = new HardwareAxisInfo[4];
        HardwareButtonInfo[] buttonInfo = new HardwareButtonInfo[5];
        for(int i = 0; i < 4; i++) {
            calibrationData[i] = AxisCalibrationData.Raw;
            axisRanges[i] = AxisRange.Full;
            // X and Y (axes 0 and 1) use a value of 100, while both wheels use 2. All four axes
            // are relative, raw and full-range.
            switch(i) {
                case 0:
                case 1:
                    axisInfo[i] = new HardwareAxisInfo(AxisCoordinateMode.Relative, false, 100f, SpecialAxisType.None);
                    break;
                default:
                    axisInfo[i] = new HardwareAxisInfo(AxisCoordinateMode.Relative, false, 2f, SpecialAxisType.None);
                    break;
            }
        }

        for(int i = 0; i < 5; i++) {
            buttonInfo[i] = new HardwareButtonInfo();
        }

        // Create the device map
        var map = new HardwareControllerMap_Game(
            "Mouse",
            default(HardwareControllerMapIdentifier),
            allMouseElementIdentifiers,
            buttons,
            axes,
            calibrationData,
            axisRanges,
            axisInfo,
            buttonInfo,
            null
        );

        return map;

    }

    #endregion

    #region IDisposable Methods

    public void Dispose() {
        Dispose2(true);
        GC.SuppressFinalize(this);
    }

    ~MouseInputSource() {
        Dispose2(false);
    }

    protected virtual void Dispose2(bool disposeManagedResources) {
        // The focus, pause and update events are unsubscribed on both paths. Monitor(false) runs
        // only on explicit Dispose, not when called from the finalizer.
        if(disposed) return; // don't do it more than once

        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChangedEvent;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChangedEvent;
        ReInput.UpdateEndedEvent -= OnUpdateEndedEvent;

        if(disposeManagedResources) {
            ThreadSafeUnityInput.mouse.Monitor(false);
        }

        disposed = true;
    }

    #endregion

    #region Internal Classes

    private class MouseUpdateLoop {

        private const int wheelDelta = 120;
        private const int horizontalWheelFlag = 2048;

        public readonly UpdateLoopType LoopType;
        public uint FrameNumber;
        public uint ButtonBits;
        public MouseButtonFlags WheelFlags;
        public float PositionX;
        public float PositionY;
        public float WheelDeltaVertical;
        public float WheelDeltaHorizontal;

        private bool[] bools;
        private bool[] sticky;

        private RefreshTimer windowsPrefs;
        private uint updateBoolsFrame;
        private int prevX;
        private int prevY;
        private bool prevMouseInClipRect;

        public MouseUpdateLoop(RefreshTimer windowsPrefs, UpdateLoopType updateLoop) {
            this.windowsPrefs = windowsPrefs;
            this.LoopType = updateLoop;
            this.bools = new bool[buttonCount];
            this.sticky = new bool[buttonCount];
        }

        public void ApplyFrame(MouseReport data) {
            ButtonFlags buttons = data.Buttons;
            if(buttons != 0) {
                if((buttons & ButtonFlags.LeftButtonDown) != 0 || (buttons & ButtonFlags.RightButtonDown) != 0) {
                    IntPtr eventWindow = NativeInput.GetEventWindow();
                    if(NativeInput.GetForegroundWindow() == eventWindow && IsCursorOverWindowFrame(eventWindow)) {
                        // Drops the flags for bits 1 and 4, which ApplyFrame treats as the left
                        // and right button-down flags, so a press that starts on the frame of the
                        // foreground window never reaches either button. The matching up flags
                        // still pass, and a release only clears a button that is already down.
                        buttons = (ButtonFlags)((int)buttons & ~1 & ~4); // ignore presses on the window frame
                    }
                }

                int bits = (int)buttons;
                // When the timer is active and the system reports swapped buttons, the flag pairs
                // 1/2 and 4/8 go to the opposite button slots. Slot 0 then follows the buttons
                // that act as primary, not the physical left one.
                if(windowsPrefs.IsActive && windowsPrefs.HasPending) { // primary and secondary buttons are swapped
                    Set(1, bits, 1, 2);
                    Set(0, bits, 4, 8);
                } else {
                    Set(0, bits, 1, 2);
                    Set(1, bits, 4, 8);
                }
                Set(2, bits, 16, 32);
                Set(3, bits, 64, 128);
                Set(4, bits, 256, 512);
            }

            FrameNumber = data.Flags;
            ButtonBits = data.ExtraInformation;
            WheelFlags = data.ButtonFlags;
            // A zero flag value means relative motion. The deltas add up across reports until the
            // next clear, scaled by 0.5, and Y is negated. For example, reports of 4 and 6 on Y
            // give PositionY = -5.
            if(WheelFlags == 0) {
                PositionX += data.DeltaY * 0.5f;
                PositionY += data.WheelDelta * 0.5f * -1f;
            } else if((WheelFlags & MouseButtonFlags.MoveAbsolute) == 0) {
                PositionX = data.DeltaY;
                PositionY = data.WheelDelta;
            } else {
                bool virtualDesktop = (WheelFlags & MouseButtonFlags.VirtualDesktop) != 0;
                int screenResX = NativeInput.GetSystemMetric(virtualDesktop ? KeyboardLayouts.VirtualScreenWidth : KeyboardLayouts.ScreenWidth);
                int screenResY = NativeInput.GetSystemMetric(virtualDesktop ? KeyboardLayouts.VirtualScreenHeight : KeyboardLayouts.ScreenHeight);
                // The absolute coordinates run from 0 to 65535 across the screen or virtual
                // desktop. For example, 32767 on a 1920-wide screen gives (int)(0.49999 * 1920) =
                // 959.
                int x = (int)(data.DeltaY / 65535f * screenResX);
                // Y is flipped so that it grows upward, matching the sign used on line 323. With a
                // height of 1080, a raw 0 maps to 1080 and 65535 maps to 0.
                int y = (int)((65535f - data.WheelDelta) / 65535f * screenResY);

                // The first absolute sample after a reset only sets the baseline. Without this,
                // the jump from the old prevX/prevY of 0 would show up as one large motion.
                if(!prevMouseInClipRect) {
                    prevX = x;
                    prevY = y;
                    prevMouseInClipRect = true;
                }

                PositionX += (x - prevX) * 0.5f;
                PositionY += (y - prevY) * 0.5f;

                prevX = x;
                prevY = y;
            }

            if(data.DeltaX == 0) return;

            // Wheel steps come in multiples of 120. A smaller, high-resolution value counts as one
            // step in its own direction, so -30 gives -1. Larger values use integer division, so
            // 240 gives 2 and 300 gives 2.
            int delta = MathTools.Abs(data.DeltaX) < wheelDelta ? MathTools.Sign(data.DeltaX) : data.DeltaX / wheelDelta;
            // The vertical wheel takes priority. The horizontal flag is only checked when the
            // vertical flag is absent.
            if((buttons & ButtonFlags.MouseWheel) != 0) {
                WheelDeltaVertical += delta;
            } else if(((int)buttons & horizontalWheelFlag) != 0) {
                WheelDeltaHorizontal += delta;
            }
        }

        public void WriteToUpdater(ControllerDataUpdater dataUpdater) {
            float[] axisValues = dataUpdater.axisValues;
            axisValues[0] = PositionX;
            axisValues[1] = PositionY;
            axisValues[2] = WheelDeltaVertical;
            axisValues[3] = WheelDeltaHorizontal;
            bool[] buttonValues = dataUpdater.buttonValues;
            // A button reads as pressed if it is held now or was pressed at any point since the
            // last clear. This way a press-and-release that happens within one frame is still
            // seen.
            for(int i = 0; i < buttonCount; i++) buttonValues[i] = bools[i] || sticky[i];
            // Deltas are cleared only on the first write or refresh in a new absolute frame. A
            // second read in the same frame returns the same accumulated values.
            ClearFrameDeltasIfNewFrame();
        }

        public void Refresh() {
            ClearFrameDeltasIfNewFrame();
        }

        private void ClearFrameDeltasIfNewFrame() {
            if(updateBoolsFrame == ReInput.absFrame) return;
            ClearFrameDeltas();
            updateBoolsFrame = ReInput.absFrame;
        }

        public void ResetState() {
            PositionX = 0;
            PositionY = 0;
            ButtonBits = 0;
            WheelFlags = MouseButtonFlags.MoveRelative;
            WheelDeltaVertical = 0;
            WheelDeltaHorizontal = 0;
            Array.Clear(bools, 0, buttonCount);
            Array.Clear(sticky, 0, buttonCount);
            prevMouseInClipRect = false;
        }

        /// <summary>
        /// Resets only events that don't store states. We can't reset everything because then input state will be lost.
        /// </summary>
        public void ClearFrameDeltas() {
            PositionX = 0;
            PositionY = 0;
            WheelDeltaVertical = 0;
            WheelDeltaHorizontal = 0;
            Array.Clear(sticky, 0, buttonCount);
        }

        private bool CheckBit(int n, int downFlag, int upFlag) {
            return (n & downFlag) == downFlag && (n & upFlag) != upFlag;
        }

        private enum ButtonState {
            None = 0,
            Pressed = 1,
            Released = 2
        }

        private ButtonState GetButtonState(int n, int downFlag, int upFlag) {
            if((n & downFlag) == downFlag) {
                if((n & upFlag) == upFlag) {
                    return ButtonState.None;
                } else {
                    return ButtonState.Pressed;
                }
            } else {
                if((n & upFlag) == upFlag) {
                    return ButtonState.Released;
                } else {
                    return ButtonState.None;
                }
            }
        }

        /// <summary>
        /// Slot n is taken as held while bools[n] is set, which happens on a press and clears only
        /// on a release. If one report has both the down and up flags, the state is left unchanged.
        /// sticky[n] also records any press in this frame, so a click that goes down and up between
        /// two reads still shows as pressed once.
        /// </summary>
        private void Set(int n, int bits, int downFlag, int upFlag) {
            ButtonState state = GetButtonState(bits, downFlag, upFlag);
            if(bools[n]) { // button is down
                if(state == ButtonState.Released) bools[n] = false; // clear
            } else if(state == ButtonState.Pressed) {
                bools[n] = true; // set
            }
            if(state == ButtonState.Pressed) sticky[n] = true;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        private static bool IsCursorOverWindowFrame(IntPtr window) {

            IntPtr mainWindow = NativeInput.GetMainWindow(0u, false, 0u);
            if(mainWindow == IntPtr.Zero) return false;
            // The handle is the input desktop's, opened only for this test.
            CloseDesktop(mainWindow);

            NativePoint clientOrigin;
            if(!NativeInput.GetClientOrigin(window, out clientOrigin)) return false;

            NativePoint cursorPos;
            if(!NativeInput.GetCursorPos(out cursorPos)) return false;

            ScreenBounds clientRect;
            if(!NativeInput.GetClientRect(window, out clientRect)) return false;

            int diffX = cursorPos.X - clientOrigin.X;
            int diffY = cursorPos.Y - clientOrigin.Y;

            // A cursor inside the client rectangle counts as a client-area click, not a frame
            // click.
            bool inClientArea = diffX >= 0 && diffY >= 0 && diffX <= clientRect.Right && diffY <= clientRect.Bottom;
            if(inClientArea) return false;

            ScreenBounds windowRect;
            if(!NativeInput.GetWindowRect(window, out windowRect)) return false;

            // Outside the client area but within the window rectangle means the cursor is on the
            // frame, such as the title bar or borders.
            if(cursorPos.X < windowRect.Left || cursorPos.X > windowRect.Right) return false;
            if(cursorPos.Y < windowRect.Top) return false;

            return cursorPos.Y <= windowRect.Bottom;
        }
    }

    private class RefreshTimer {
        private bool _isActive;
        private bool _hasPending;
        private bool _needsRefresh;

        private readonly float _refreshInterval;
        private double nextCheckTime;

        public bool IsActive {
            get { return _isActive; }
            set {
                if(value == _isActive) return;
                _isActive = value;
                UpdateSettings(true);
            }
        }
        public bool HasPending {
            get { return _hasPending; }
        }
        public bool NeedsRefresh {
            get { return _needsRefresh; }
            set {
                if(_needsRefresh == value) return;
                _needsRefresh = value;
                UpdateSettings(true);
            }
        }
        public int PollRate {
            get { return _pollRate; }
        }

        private int _pollRate = 10;

        public RefreshTimer(bool enabled, float refreshInterval) {
            this._isActive = enabled;
            this._refreshInterval = refreshInterval;
            UpdateSettings(false);
        }

        public void RefreshIfDue() {
            // While inactive, the swap state is never refreshed after construction.
            if(!_isActive) return;
            if(ReInput.realTime < nextCheckTime) return;
            UpdateSettings(true);
        }

        private void UpdateSettings(bool checkCounts) {
            // Poll rate is re-read only while NeedsRefresh is set. It keeps its starting value of
            // 10 otherwise.
            if(_needsRefresh) {
                NativeInput.SystemParametersInfo(112u, 0u, ref _pollRate, 0u);
            }

            // The swapped-button state is re-read on every update, including the one in the
            // constructor.
            _hasPending = NativeInput.GetSystemMetric(KeyboardLayouts.SwapButton) > 0;

            // The constructor call does not schedule a check, so nextCheckTime starts at 0 and the
            // first RefreshIfDue call refreshes right away.
            if(!checkCounts) return;
            nextCheckTime = ReInput.realTime + _refreshInterval;
        }
    }

    #endregion
}
