/*
 * Collects raw mouse events into one accumulation state per configured update loop and passes the
 * current loop's deltas, wheel counts and button states to the controller data updater.
 * RouteMouseEvent feeds every loop state under a shared lock. UpdateInputData reads only the
 * current loop's state, and both it and the UpdateEnded handler clear per-frame values at most
 * once per absolute frame. Focus changes, time-scale pause changes and button-setting changes
 * reset or clear the states. A hardware map describing five buttons and four relative axes is
 * built on first use, and Dispose unsubscribes the ReInput handlers.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Config;
using Rewired.Interfaces;
using Rewired.Data.Mapping;
using Rewired.Utils;

internal class RewiredMouseSource : IDisposable, IUnifiedMouseSource {
    /// <summary>
    /// One MouseLoopState per loop in the setting, filled by position in the converted loop list;
    /// all access goes through syncRoot.
    /// </summary>
    private UpdateLoopDataSet<MouseLoopState> loopStates;
    private HardwareControllerMap_Game hardwareMap;
    /// <summary>
    /// Shared by every loop state, so the single Refresh in SetUpdateLoop updates the acceleration
    /// flag they all read.
    /// </summary>
    private MouseAccelerationWatcher accelerationWatcher;
    /// <summary>
    /// Cached from ReInput.IsInputAllowed; while it is false, RouteMouseEvent drops events instead
    /// of accumulating them.
    /// </summary>
    private bool inputAllowed;
    /// <summary>
    /// Last value read by RefreshButtonSetting: taken from the HID setting, or else collapsed to 0
    /// or 1 from the native metric.
    /// </summary>
    private int buttonSetting;
    private bool disposed;
    /// <summary>
    /// Serialises reads and writes of loop states between RouteMouseEvent and the ReInput
    /// callbacks.
    /// </summary>
    private readonly object syncRoot = new object();

    public RewiredMouseSource(Rewired.Config.UpdateLoopSetting updateLoopSetting) {
        // Reads the setting first so buttonSetting has a baseline before any ResetIfChanged
        // comparison.
        RefreshButtonSetting();
        // Enabled with a 2-second refresh interval; the constructor reads the acceleration metric
        // once without scheduling a refresh.
        accelerationWatcher = new MouseAccelerationWatcher(true, 2f);
        loopStates = new UpdateLoopDataSet<MouseLoopState>(updateLoopSetting);
        // Converts the setting into concrete loop types; state i is built for the i-th type, so
        // the order of this list decides which state serves which loop.
        using (TempListPool.TList<UpdateLoopType> ParameterTempList = TempListPool.GetTList<UpdateLoopType>(3)) {
            List<UpdateLoopType> Temp = ParameterTempList.list;
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, Temp);
            for (int i = 0; i < Temp.Count; i++) {
                loopStates[i] = new MouseLoopState(accelerationWatcher, Temp[i]);
            }
        }
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        // Starts mouse monitoring, which Dispose(true) turns off again.
        ThreadSafeUnityInput.mouse.Monitor(true);
        ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
        ReInput.UpdateEndedEvent += OnUpdateEnded;
    }

    /// <summary>
    /// Switches the state that UpdateInputData reads, then re-polls acceleration (limited by the
    /// watcher's interval) and input permission.
    /// </summary>
    public void SetUpdateLoop(UpdateLoopType i) {
        loopStates.SetUpdateLoop(i);
        accelerationWatcher.Refresh();
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
    }

    /// <summary>
    /// Every loop state receives each event, so each loop accumulates all motion between its own
    /// clears.
    /// </summary>
    public void RouteMouseEvent(RawInputEvent i) {
        if (!inputAllowed) {
            return;
        }
        lock (syncRoot) {
            int Temp = loopStates.Count;
            int j = 0;
            while (j < Temp) {
                loopStates[j].ApplyEvent(i);
                ++j;
            }
        }
    }

    /// <summary>
    /// The flag is ignored; every loop state is fully reset.
    /// </summary>
    public void ResetState(bool i) {
        ResetAll();
    }

    /// <summary>
    /// The result is new minus old, so only a decrease triggers a reset: 1 to 0 gives -1 and
    /// resets; 0 to 1 gives 1 and does not.
    /// </summary>
    public void ResetIfChanged(bool i) {
        int Temp = RefreshButtonSetting();
        if (Temp < 0) {
            ResetAll();
        }
    }

    /// <summary>
    /// Example: with an old value of 0, no HID setting and a native metric of 5, buttonSetting
    /// becomes 1 and the method returns 1.
    /// </summary>
    private int RefreshButtonSetting() {
        int i = buttonSetting;
        int j;
        if (HidInputSource.TryGetSetting(MouseSettingKeys.ButtonSetting, out j)) {
            buttonSetting = j;
        } else {
            buttonSetting = NativeInput.GetMetric(KeyboardLayoutIds.ButtonSettingMetric) == 0 ? 0 : 1;
        }
        return buttonSetting - i;
    }

    /// <summary>
    /// Resets only when focus is lost and input is no longer allowed, so held buttons are released;
    /// gaining focus just refreshes the flag.
    /// </summary>
    private void OnApplicationFocusChanged(bool i) {
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        if (!i && !inputAllowed) {
            ResetAll();
        }
    }

    private void OnEditorPauseChanged(bool i) {
    }

    private void OnTimeScalePauseChanged(bool i) {
        // Does nothing unless FixedUpdate is one of the configured loops.
        if ((ReInput.configVars.updateLoop & UpdateLoopSetting.FixedUpdate) == 0) {
            return;
        }
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
        lock (syncRoot) {
            // Drops motion, wheel and press latches for the fixed-update state only; held buttons
            // survive.
            loopStates[loopStates.fixedUpdateSetIndex].ClearDeltas();
        }
    }

    /// <summary>
    /// Clears this loop's per-frame values unless FillControllerData already did so in this
    /// absolute frame.
    /// </summary>
    private void OnUpdateEnded(UpdateLoopType i) {
        lock (syncRoot) {
            loopStates.Get(i).ProcessFrame();
        }
    }

    private void ResetAll() {
        lock (syncRoot) {
            int Temp = loopStates.Count;
            int i = 0;
            while (i < Temp) {
                loopStates[i].ResetState();
                ++i;
            }
        }
    }

    public InputSource SourceType {
        get { return InputSource.Native; }
    }

    public HardwareControllerMap_Game HardwareMap {
        get {
            // Built on first access and cached for later reads.
            if (hardwareMap == null) {
                hardwareMap = CreateHardwareMap();
            }
            return hardwareMap;
        }
    }

    public int ButtonCount {
        // Matches the five-entry button arrays in each loop state and in the hardware map.
        get { return 5; }
    }

    public int AxisCount {
        get { return 4; }
    }

    public UnityEngine.Vector2 MousePosition {
        get { return ThreadSafeUnityInput.mouse.mousePosition; }
    }

    public Rewired.Controller.Extension ControllerExtension {
        get { return null; }
    }

    public void UpdateInputData(ControllerDataUpdater dataUpdater) {
        lock (syncRoot) {
            loopStates.Current.FillControllerData(dataUpdater);
        }
    }

    public void Clear() {
        ResetAll();
    }

    private HardwareControllerMap_Game CreateHardwareMap() {
        // Wraps each unified-mouse element identifier, then splits their ids by element type into
        // button and axis id arrays.
        ControllerElementIdentifier[] Temp = new ControllerElementIdentifier[((ICollection<ControllerElementIdentifier>)Consts.rawInputUnifiedMouseElementIdentifiers).Count];
        for (int i = 0; i < Temp.Length; ++i) {
            Temp[i] = new ControllerElementIdentifier(Consts.rawInputUnifiedMouseElementIdentifiers[i]);
        }
        // Sized for exactly five buttons and four axes; more of either type in the identifier list
        // would index past these arrays and throw.
        int[] Temp1 = new int[5];
        int[] Temp2 = new int[4];
        int j = 0;
        int k = 0;
        for (int i = 0; i < Temp.Length; ++i) {
            if (Temp[i].elementType == ControllerElementType.Axis) {
                Temp2[k++] = Temp[i].id;
                continue;
            }
            if (Temp[i].elementType == ControllerElementType.Button) {
                Temp1[j++] = Temp[i].id;
                continue;
            }
        }
        AxisCalibrationData[] Temp4 = new AxisCalibrationData[4];
        AxisRange[] Temp5 = new AxisRange[4];
        HardwareAxisInfo[] Temp6 = new HardwareAxisInfo[4];
        HardwareButtonInfo[] Temp7 = new HardwareButtonInfo[5];
        // All axes are raw, full-range and relative; axes 0 and 1 get 100 and axes 2 and 3 get 2
        // as the third HardwareAxisInfo argument.
        for (int i = 0; i < 4; ++i) {
            Temp4[i] = AxisCalibrationData.Raw;
            Temp5[i] = AxisRange.Full;
            float Temp3;
            switch (i) {
                case 0:
                case 1:
                    Temp3 = 100f;
                    break;
                default:
                    Temp3 = 2f;
                    break;
            }
            Temp6[i] = new HardwareAxisInfo(AxisCoordinateMode.Relative, false, Temp3, SpecialAxisType.None);
        }
        for (int i = 0; i < 5; i++) {
            Temp7[i] = new HardwareButtonInfo();
        }
        return new HardwareControllerMap_Game("Mouse", default(HardwareControllerMapIdentifier), Temp, Temp1, Temp2, Temp4, Temp5, Temp6, Temp7, null);
    }

    public void Dispose() {
        Dispose8(true);
        GC.SuppressFinalize(this);
    }

    ~RewiredMouseSource() {
        Dispose8(false);
    }

    /// <summary>
    /// The disposed flag makes repeat calls return early. Handlers are removed on both paths, but
    /// monitoring is stopped only when called from Dispose, not from the finalizer.
    /// </summary>
    protected virtual void Dispose8(bool i) {
        if (disposed) {
            return;
        }
        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;
        // Deinit managed resources
        if (i) {
            ThreadSafeUnityInput.mouse.Monitor(false);
        }
        disposed = true;
    }

    /// <summary>
    /// Accumulates motion, wheel and button state for one update loop between clears.
    /// </summary>
    private class MouseLoopState {
        public readonly UpdateLoopType UpdateLoop;
        public uint Timestamp;
        public uint EventTime;
        public AxisCalibration ButtonState;
        public float DeltaX;
        public float DeltaY;
        public float HorizontalWheel;
        public float VerticalWheel;
        /// <summary>
        /// buttonHeld tracks the down state; buttonPressedThisFrame latches any press since the
        /// last clear, so a press and a release within one frame still read as down once.
        /// </summary>
        private bool[] buttonHeld;
        private bool[] buttonPressedThisFrame;
        private MouseAccelerationWatcher accelerationWatcher;
        /// <summary>
        /// Absolute frame of the last ClearIfNewFrame, which stops a second clear in the same
        /// frame.
        /// </summary>
        private uint lastClearedFrame;
        /// <summary>
        /// Previous absolute position in pixels, used to turn absolute events into deltas;
        /// hasAbsolutePosition is false until the first such event and after ResetState.
        /// </summary>
        private int lastAbsoluteX;
        private int lastAbsoluteY;
        private bool hasAbsolutePosition;

        public MouseLoopState(MouseAccelerationWatcher windowsPrefs, UpdateLoopType updateLoop) {
            accelerationWatcher = windowsPrefs;
            UpdateLoop = updateLoop;
            buttonHeld = new bool[5];
            buttonPressedThisFrame = new bool[5];
        }

        public void ApplyEvent(RawInputEvent i) {
            HidDevice Temp = i.Device;
            if (Temp != 0) {
                // Left and right presses are dropped when the foreground window is the active one
                // and the cursor is on its frame, outside the client area.
                if ((Temp & HidDevice.LeftButtonDown) != 0 || (Temp & HidDevice.RightButtonDown) != 0) {
                    IntPtr Temp2 = NativeInput.GetForegroundWindow();
                    if (NativeInput.GetActiveWindow() == Temp2 && IsCursorOnWindowFrame(Temp2)) {
                        Temp &= ~HidDevice.LeftButtonDown;
                        Temp &= ~HidDevice.RightButtonDown;
                    }
                }
                // Each button reads a pair of bits, the first meaning down and the second meaning
                // up, e.g. 16 and 32 for button 2.
                int Temp1 = (int)Temp;
                // When acceleration is detected, the first two bit pairs feed buttons 1 and 0
                // instead of 0 and 1.
                if (accelerationWatcher.Enabled && accelerationWatcher.AccelerationEnabled) {
                    UpdateButton(1, Temp1, 1, 2);
                    UpdateButton(0, Temp1, 4, 8);
                } else {
                    UpdateButton(0, Temp1, 1, 2);
                    UpdateButton(1, Temp1, 4, 8);
                }
                UpdateButton(2, Temp1, 16, 32);
                UpdateButton(3, Temp1, 64, 128);
                UpdateButton(4, Temp1, 256, 512);
            }
            Timestamp = i.Usage;
            EventTime = i.Size;
            ButtonState = i.Element;
            // Zero flags accumulate half the raw values, with Y negated; flags without Absolute
            // overwrite the deltas with the raw values; Absolute converts to pixels and
            // accumulates half the change.
            if (ButtonState == 0) {
                DeltaX += i.ValueMax * 0.5f;
                DeltaY += i.ValueIndex * 0.5f * -1f;
            } else if ((ButtonState & AxisCalibration.Absolute) == 0) {
                DeltaX = i.ValueMax;
                DeltaY = i.ValueIndex;
            } else {
                bool Temp4 = (ButtonState & AxisCalibration.VirtualDesktop) != 0;
                int Temp5 = NativeInput.GetMetric(Temp4 ? KeyboardLayoutIds.VirtualScreenWidth : KeyboardLayoutIds.ScreenWidth);
                int Temp6 = NativeInput.GetMetric(Temp4 ? KeyboardLayoutIds.VirtualScreenHeight : KeyboardLayoutIds.ScreenHeight);
                // Example: a ValueMax of 32768 on a width of 1920 gives (int)(0.500008 * 1920) =
                // 960.
                int Temp7 = (int)(i.ValueMax / 65535f * Temp5);
                // Y is inverted and normalised: (65535 - ValueIndex) / 65535 * height.
                int Temp8 = (int)((65535f - i.ValueIndex) / 65535f * Temp6);
                // The first absolute event only seeds the position, so it adds no delta.
                if (!hasAbsolutePosition) {
                    lastAbsoluteX = Temp7;
                    lastAbsoluteY = Temp8;
                    hasAbsolutePosition = true;
                }
                DeltaX += (Temp7 - lastAbsoluteX) * 0.5f;
                DeltaY += (Temp8 - lastAbsoluteY) * 0.5f;
                lastAbsoluteX = Temp7;
                lastAbsoluteY = Temp8;
            }
            // ValueMin carries the wheel amount; zero means this event has no wheel movement.
            if (i.ValueMin == 0) {
                return;
            }
            // Amounts under 120 in size count as one step in their sign's direction; larger ones
            // use integer division: 60 gives 1, -40 gives -1, 240 gives 2 and 300 gives 2.
            int Temp3 = Rewired.Utils.MathTools.Abs(i.ValueMin) < 120 ? Rewired.Utils.MathTools.Sign(i.ValueMin) : i.ValueMin / 120;
            // The Wheel flag's amounts end up in axis 2 and the HorizontalWheel flag's amounts in
            // axis 3 through FillControllerData.
            if ((Temp & HidDevice.Wheel) != 0) {
                HorizontalWheel += Temp3;
            } else if ((Temp & HidDevice.HorizontalWheel) != 0) {
                VerticalWheel += Temp3;
            }
        }

        /// <summary>
        /// Writes the deltas to axes 0 to 3 and marks a button down if it is held or was pressed
        /// since the last clear, then clears per-frame values once per absolute frame.
        /// </summary>
        public void FillControllerData(ControllerDataUpdater i) {
            float[] j;
            bool[] k;
            int l;
            j = i.axisValues;
            j[0] = DeltaX;
            j[1] = DeltaY;
            j[2] = HorizontalWheel;
            j[3] = VerticalWheel;
            k = i.buttonValues;
            for (l = 0; l < 5; l++) {
                k[l] = buttonHeld[l] || buttonPressedThisFrame[l];
            }
            ClearIfNewFrame();
        }

        public void ProcessFrame() {
            ClearIfNewFrame();
        }

        private void ClearIfNewFrame() {
            if (lastClearedFrame == ReInput.absFrame) {
                return;
            }
            ClearDeltas();
            lastClearedFrame = ReInput.absFrame;
        }

        /// <summary>
        /// Unlike ClearDeltas, this also releases held buttons, resets EventTime and ButtonState,
        /// and makes the next absolute event reseed the position.
        /// </summary>
        public void ResetState() {
            DeltaX = 0f;
            DeltaY = 0f;
            HorizontalWheel = 0f;
            VerticalWheel = 0f;
            EventTime = 0U;
            ButtonState = AxisCalibration.Default;
            System.Array.Clear(buttonHeld, 0, 5);
            System.Array.Clear(buttonPressedThisFrame, 0, 5);
            hasAbsolutePosition = false;
        }

        /// <summary>
        /// Clears only per-frame values; held buttons and the last absolute position are kept.
        /// </summary>
        public void ClearDeltas() {
            DeltaX = 0f;
            DeltaY = 0f;
            HorizontalWheel = 0f;
            VerticalWheel = 0f;
            System.Array.Clear(buttonPressedThisFrame, 0, 5);
        }

        /// <summary>
        /// When both bits are set the result is None, so a press and a release reported in one
        /// event cancel out.
        /// </summary>
        private MouseLoopState.ButtonEdge GetButtonEdge(int i, int j, int k) {
            if ((i & j) == j) {
                if ((i & k) == k) {
                    return MouseLoopState.ButtonEdge.None;
                }
                return MouseLoopState.ButtonEdge.Pressed;
            }
            if ((i & k) == k) {
                return MouseLoopState.ButtonEdge.Released;
            }
            return MouseLoopState.ButtonEdge.None;
        }

        /// <summary>
        /// Pressed sets held only when not already held, and Released clears it only when held; any
        /// Pressed also sets the per-frame latch.
        /// </summary>
        private void UpdateButton(int i, int j, int k, int l) {
            MouseLoopState.ButtonEdge Temp = GetButtonEdge(j, k, l);
            if (buttonHeld[i]) {
                if (Temp == MouseLoopState.ButtonEdge.Released) {
                    buttonHeld[i] = false;
                }
            }
            else {
                if (Temp == MouseLoopState.ButtonEdge.Pressed) {
                    buttonHeld[i] = true;
                }
            }
            if (Temp == MouseLoopState.ButtonEdge.Pressed) {
                buttonPressedThisFrame[i] = true;
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        /// <summary>
        /// True only when the cursor is outside the client rectangle (measured from the window
        /// origin) but inside the window bounds; any failed native query returns false.
        /// </summary>
        private static bool IsCursorOnWindowFrame(IntPtr i)
        {
            IntPtr Temp = NativeInput.GetInputHandle(0u, false, 0u);
            if (Temp == IntPtr.Zero)
            {
                return false;
            }
            CloseDesktop(Temp);
            ScreenPoint first;
            if (!NativeInput.GetWindowOrigin(i, out first))
            {
                return false;
            }
            ScreenPoint second;
            if (!NativeInput.GetCursorPosition(out second))
            {
                return false;
            }
            PackedQuad client;
            if (!NativeInput.GetClientBounds(i, out client))
            {
                return false;
            }
            int num = second.X - first.X;
            int num2 = second.Y - first.Y;
            if ((num >= 0) && (num2 >= 0) && (num <= client.ThirdField) && (num2 <= client.FourthField))
            {
                return false;
            }
            PackedQuad item;
            if (!NativeInput.GetWindowBounds(i, out item))
            {
                return false;
            }
            if (second.X < item.FirstField)
            {
                return false;
            }
            return ((second.X <= item.ThirdField) && ((second.Y >= item.SecondField) && (second.Y <= item.FourthField)));
        }
        private enum ButtonEdge
        {
            None,
            Pressed,
            Released
        }
    }
    /// <summary>
    /// Caches whether the native acceleration metric is positive and re-reads it on Refresh at most
    /// once per refreshInterval of real time.
    /// </summary>
    private class MouseAccelerationWatcher {
        private bool enabled;
        private bool accelerationEnabled;
        private readonly float refreshInterval;
        private double nextRefreshTime;
        public bool Enabled { get { return enabled; } }
        public bool AccelerationEnabled { get { return accelerationEnabled; } }

        public MouseAccelerationWatcher(bool enabled, float refreshInterval) {
            this.enabled = enabled;
            this.refreshInterval = refreshInterval;
            // Passing false leaves nextRefreshTime at zero, so the first Refresh of an enabled
            // watcher re-reads the metric.
            UpdateSetting(false);
        }

        public void Refresh() {
            if (enabled && Rewired.ReInput.realTime >= nextRefreshTime) {
                UpdateSetting(true);
            }
        }

        private void UpdateSetting(bool i) {
            accelerationEnabled = NativeInput.GetMetric(KeyboardLayoutIds.AccelerationMetric) > 0;
            if (i) {
                nextRefreshTime = Rewired.ReInput.realTime + refreshInterval;
            }
        }
    }
}
