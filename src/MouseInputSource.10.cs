/*
 * Turns raw mouse hardware events into per-update-loop mouse state: axis deltas, wheel steps and
 * the held and pressed state of five buttons. The constructor creates one MouseFrameState per
 * configured update loop, all sharing a single MouseRefreshPolicy, and subscribes to ReInput
 * focus, pause and update-end events. ProcessInputEvent feeds each event into every loop's state.
 * UpdateInputData copies the current loop's state into a ControllerDataUpdater and then clears the
 * per-frame values. All reads, writes and resets of the frame states happen under syncRoot, and
 * Dispose unsubscribes the events and stops mouse monitoring.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;
using UnityEngine;

internal class MouseInputSource : System.IDisposable, IUnifiedMouseSource
{
    private const int MouseButtonCount = 5;
    private const int MouseAxisCount = 3;
    private const bool DefaultRefreshEnabled = true;
    private const float RefreshIntervalSeconds = 2f;
    private const InputSource UnifiedMouseInputSource = (InputSource)5;
    /// <summary>
    /// One MouseFrameState per update loop, indexed in the order EnumConverter.ToUpdateLoopTypes
    /// lists the loops; Current selects the one for the active loop.
    /// </summary>
    private UpdateLoopDataSet<MouseInputSource.MouseFrameState> frameStates;
    private HardwareControllerMap_Game hardwareMap;
    private MouseRefreshPolicy refreshPolicy;
    /// <summary>
    /// Cached result of ReInput.IsInputAllowed for the mouse, refreshed on loop change, focus
    /// change and fixed-update time-scale pause; while false, incoming events are dropped.
    /// </summary>
    private bool inputAllowed;
    private bool disposed;
    /// <summary>
    /// Serializes event application with reads, per-frame clears and resets of frameStates.
    /// </summary>
    private readonly object syncRoot = new object();
    public MouseInputSource(UpdateLoopSetting updateLoopSetting )
    {
        // A single policy instance is passed to every frame state, so a refresh seen through
        // ChangeUpdateLoop affects how all loops map their first two buttons.
        refreshPolicy = new MouseRefreshPolicy(true, 2f);
        frameStates = new UpdateLoopDataSet<MouseInputSource.MouseFrameState>(updateLoopSetting);
        using( TempListPool.TList<UpdateLoopType> tempList = TempListPool.GetTList<UpdateLoopType>(3) )
        {
            List<UpdateLoopType> loops = tempList.list;
            EnumConverter.ToUpdateLoopTypes( updateLoopSetting, loops );
            for( int i = 0; i < loops.Count; i++ )
            {
                // Slot i must line up with the i-th loop type so that Get(updateLoop) and
                // fixedUpdateSetIndex find the matching state.
                this.frameStates[i] = new MouseInputSource.MouseFrameState( refreshPolicy, loops[i] );
            }
        }
        inputAllowed = ReInput.IsInputAllowed( ControllerType.Mouse );
        // Subscriptions come after the frame states exist, because the handlers index into
        // frameStates.
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        ThreadSafeUnityInput.mouse.Monitor( true );
        ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
        ReInput.UpdateEndedEvent += OnUpdateEnded;
    }
    public void ChangeUpdateLoop(UpdateLoopType loop)
    {
        this.frameStates.SetUpdateLoop( loop );
        // Lets the policy re-read system settings when its two-second real-time interval has
        // passed.
        refreshPolicy.Tick();
        inputAllowed = ReInput.IsInputAllowed( ControllerType.Mouse );
    }
    public void ProcessInputEvent(HardwareInputEvent data)
    {
        // Events arriving while mouse input is not allowed are discarded, not queued.
        if( !inputAllowed )
        {
            return;
        }
        object obj = syncRoot;
        System.Threading.Monitor.Enter(obj);
        try
        {
            int count = this.frameStates.Count;
            // Every loop's state receives the same event, so each loop accumulates its own deltas
            // independently of when the others are read.
            for( int i = 0; i < count; i++ )
            {
                frameStates[i].ApplyEvent(data);
            }
        }
        finally
        {
            System.Threading.Monitor.Exit(obj);
        }
    }
    public void ResetOnPause(bool focus)
    {
        ResetAllFrameStates();
    }
    private void OnApplicationFocusChanged(bool focus)
    {
        // The allowance is refreshed on both gain and loss of focus; a reset happens only on loss,
        // and only when input is then not allowed, so no button stays held while the application
        // is unfocused.
        inputAllowed = ReInput.IsInputAllowed( ControllerType.Mouse );
        if( focus )
        {
            return;
        }
        if( !inputAllowed )
        {
            ResetAllFrameStates();
        }
    }
    private void OnEditorPauseChanged(bool paused )
    {
    }
    private void OnTimeScalePauseChanged(bool paused )
    {
        // Only relevant when FixedUpdate is among the configured loops; otherwise
        // fixedUpdateSetIndex has no state to clear.
        if( (ReInput.configVars.updateLoop & UpdateLoopSetting.FixedUpdate) == 0 )
        {
            return;
        }
        inputAllowed = ReInput.IsInputAllowed( ControllerType.Mouse );
        object obj = syncRoot;
        System.Threading.Monitor.Enter(obj);
        try
        {
        // Only the fixed-update state's deltas and press latches are cleared; held buttons and
        // other loops are untouched.
        frameStates[frameStates.fixedUpdateSetIndex].ClearFrameDeltas();
        }
        finally
        {
            System.Threading.Monitor.Exit(obj);
        }
    }
    private void OnUpdateEnded(UpdateLoopType updateLoop)
    {
        object obj = syncRoot;
        System.Threading.Monitor.Enter(obj);
        try
        {
        // Clears the per-frame values of the loop that just ended, at most once per absolute
        // frame.
        frameStates.Get( updateLoop ).Update();
        }
        finally
        {
            System.Threading.Monitor.Exit(obj);
        }
    }
    private void ResetAllFrameStates()
    {
        object obj = this.syncRoot;
        System.Threading.Monitor.Enter(obj);
        try
        {
            int count = this.frameStates.Count;
            for( int i = 0; i < count; i++ )
            {
                this.frameStates[i].ResetAll();
            }
        }
        finally
        {
            System.Threading.Monitor.Exit(obj);
        }
    }
    public InputSource SourceType
    {
        get
        {
            return UnifiedMouseInputSource;
        }
    }
    public HardwareControllerMap_Game HardwareMap
    {
        get
        {
            // Built once on first access and cached for later calls.
            if( this.hardwareMap == null )
            {
                this.hardwareMap = CreateHardwareMap();
            }
            return this.hardwareMap;
        }
    }
    public int ButtonCount
    {
        get
        {
            return 5;
        }
    }
    public int AxisCount
    {
        get
        {
            return 3;
        }
    }
    public Vector2 MousePosition
    {
        get
        {
            return ThreadSafeUnityInput.mouse.mousePosition;
        }
    }
    public void UpdateInputData(ControllerDataUpdater dataUpdater )
    {
        lock( syncRoot )
        {
            // Writing also clears the state's per-frame values once per frame, so the lock covers
            // both the read and the clear.
            this.frameStates.Current.WriteTo(dataUpdater);
        }
    }
    public void Clear()
    {
        ResetAllFrameStates();
    }
    private HardwareControllerMap_Game CreateHardwareMap()
    {
        // The element count comes from the names array; the loops below read indices 0 through 7,
        // so it needs at least eight entries.
        ControllerElementIdentifier[] controllerElementIdentifiers = new ControllerElementIdentifier[((ICollection<string>)Consts.rawInputUnifiedMouseElementNames).Count];
        for( int num = 0; num < controllerElementIdentifiers.Length; num++ )
        {
            // The first three elements are axes and the remainder are buttons, matching AxisCount
            // 3 and ButtonCount 5.
            ControllerElementType elementType = (num < 3) ? ControllerElementType.Axis : ControllerElementType.Button;
            // Positive and negative names are used only where those arrays have an entry at this
            // index; other elements get string.Empty.
            controllerElementIdentifiers[num] = new ControllerElementIdentifier(Consts.rawInputUnifiedMouseElementIdentifierIds[num], Consts.rawInputUnifiedMouseElementNames[num], (num < ((ICollection<string>)Consts.rawInputUnifiedMouseAxisPositiveNames).Count) ? Consts.rawInputUnifiedMouseAxisPositiveNames[num] : string.Empty, (num < ((ICollection<string>)Consts.rawInputUnifiedMouseAxisNegativeNames).Count) ? Consts.rawInputUnifiedMouseAxisNegativeNames[num] : string.Empty, elementType, true);
        }
        int[] buttonElementIds = new int[5];
        int[] axisElementIds = new int[3];
        for( int i = 0; i < 3; i++ )
        {
            axisElementIds[i] = controllerElementIdentifiers[i].id;
        }
        for( int i = 0; i < 5; i++ )
        {
            // Button ids start after the three axes: button i uses element i + 3.
            buttonElementIds[i] = controllerElementIdentifiers[i + 3].id;
        }
        AxisCalibrationData[] axisCalibrations = new AxisCalibrationData[3];
        AxisRange[] axisRanges = new AxisRange[3];
        HardwareAxisInfo[] axisInfos = new HardwareAxisInfo[3];
        HardwareButtonInfo[] buttonInfos = new HardwareButtonInfo[5];
        for( int i = 0; i < 3; i++ )
        {
            axisCalibrations[i] = AxisCalibrationData.Raw;
            axisRanges[i] = AxisRange.Full;
            // Axes are raw, full-range and relative, which fits per-frame deltas rather than
            // positions.
            axisInfos[i] = new HardwareAxisInfo(AxisCoordinateMode.Relative, false, SpecialAxisType.None);
        }
        for( int i = 0; i < 5; i++ )
        {
            buttonInfos[i] = new HardwareButtonInfo();
        }
        return new HardwareControllerMap_Game("Mouse", default(HardwareControllerMapIdentifier), controllerElementIdentifiers, buttonElementIds, axisElementIds, axisCalibrations, axisRanges, axisInfos, buttonInfos, null);
    }
    public void Dispose()
    {
        ReleaseResources(true);
        System.GC.SuppressFinalize(this);
    }
    ~MouseInputSource()
    {
        ReleaseResources(false);
    }
    protected virtual void ReleaseResources(bool disposing )
    {
        // Repeated calls from Dispose and the finalizer do nothing after the first.
        if( this.disposed )
        {
            return;
        }
        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;
        // Mouse monitoring is stopped only on explicit Dispose, not from the finalizer.
        if( disposing )
        {
            ThreadSafeUnityInput.mouse.Monitor( false );
        }
        disposed = true;
    }
    /// <summary>
    /// Accumulated mouse state for one update loop, filled by ApplyEvent and consumed by WriteTo.
    /// </summary>
    private class MouseFrameState
    {
        private enum ButtonTransition
        {
            None,
            Pressed,
            Released
        }
        private const int WheelDeltaStep = 120;
        private const int HorizontalWheelFlag = 2048;
        public readonly UpdateLoopType updateLoop;
        public uint ButtonMask;
        public uint ButtonHeldMask;
        public InputElementKind ButtonState;
        public float DeltaX;
        public float DeltaY;
        public float WheelDelta;
        public float ScrollDelta;
        /// <summary>
        /// Stays true across frames from a press until a release.
        /// </summary>
        private bool[] buttonHeld;
        /// <summary>
        /// Latched on any press and cleared only with the frame deltas, so a press and release
        /// within one frame is still reported once.
        /// </summary>
        private bool[] buttonPressed;
        private MouseRefreshPolicy refreshPolicy;
        /// <summary>
        /// Absolute frame number of the last per-frame clear; it starts at 0, so on absolute frame
        /// 0 the first clear is skipped.
        /// </summary>
        private uint lastClearedFrame;
        private bool IsBitSetWithout(int hardwareValue, int checkBit, int notCheckBit )
        {
            return (hardwareValue & checkBit) == checkBit && (hardwareValue & notCheckBit) != notCheckBit;
        }
        /// <summary>
        /// Example with bits 1 and 2: value 1 gives Pressed, value 2 gives Released, and 3 or 0
        /// give None.
        /// </summary>
        private MouseInputSource.MouseFrameState.ButtonTransition GetTransition(int value, int checkBit, int notCheckBit )
        {
            if( (value & checkBit) == checkBit )
            {
                if( (value & notCheckBit) == notCheckBit )
                {
                    return MouseInputSource.MouseFrameState.ButtonTransition.None;
                }
                return MouseInputSource.MouseFrameState.ButtonTransition.Pressed;
            }
            else
            {
                if( (value & notCheckBit) == notCheckBit )
                {
                    return MouseInputSource.MouseFrameState.ButtonTransition.Released;
                }
                return MouseInputSource.MouseFrameState.ButtonTransition.None;
            }
        }
        private void UpdateButton(int thisButtonIndex, int value, int checkBit, int notCheckBit )
        {
            MouseInputSource.MouseFrameState.ButtonTransition eButtonState = this.GetTransition( value, checkBit, notCheckBit );
            // A held button reacts only to Released and a free button only to Pressed, so repeated
            // or stray transitions do not flip the state.
            if( this.buttonHeld[thisButtonIndex] )
            {
                if( eButtonState == MouseInputSource.MouseFrameState.ButtonTransition.Released)
                {
                    buttonHeld[thisButtonIndex] = false;
                }
            }
            else if( eButtonState == MouseInputSource.MouseFrameState.ButtonTransition.Pressed )
            {
                buttonHeld[thisButtonIndex] = true;
            }
            if( eButtonState == MouseInputSource.MouseFrameState.ButtonTransition.Pressed )
            {
                buttonPressed[thisButtonIndex] = true;
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        private static bool IsCursorOverWindowFrame(IntPtr window )
        {
            // Returns false when no input desktop can be opened; the handle is closed right away
            // and used only as that check.
            IntPtr handle = NativeWindowLong.OpenInputDesktop(0u, false, 0u);
            if( handle == IntPtr.Zero )
            {
                return false;
            }
            CloseDesktop(handle);
            uloGcRHbeIAMYrAARnDUMnVZbtZ clientOrigin;
            if( !NativeWindowLong.ClientToScreen(window, out clientOrigin) )
            {
                return false;
            }
            uloGcRHbeIAMYrAARnDUMnVZbtZ cursor;
            if( !NativeWindowLong.GetCursorPos(out cursor) )
            {
                return false;
            }
            TxbHyjXDMGLzMLRkYKIAqzSibSe clientRect;
            if( !NativeWindowLong.GetClientRect(window, out clientRect) )
            {
                return false;
            }
            // Cursor offset from the client origin; for example, with origin (100,50) and cursor
            // (130,60) the offset is (30,10).
            int num = cursor.X - clientOrigin.X;
            int num2 = cursor.Y - clientOrigin.Y;
            // The client rect from GetClientRect starts at 0,0, so an offset within Right and
            // Bottom means the cursor is over the client area, not the frame.
            if( num >= 0 && num2 >= 0 && num <= clientRect.Right && num2 <= clientRect.Bottom )
            {
                return false;
            }
            TxbHyjXDMGLzMLRkYKIAqzSibSe rectangle;
            if( !NativeWindowLong.GetWindowRect(window, out rectangle) )
            {
                return false;
            }
            // Outside the client area but inside the window rect counts as over the frame.
            return cursor.X >= rectangle.Left && cursor.X <= rectangle.Right && cursor.Y >= rectangle.Top && cursor.Y <= rectangle.Bottom;
        }
        public MouseFrameState(MouseRefreshPolicy windowsPrefs, UpdateLoopType updateLoop )
        {
            refreshPolicy = windowsPrefs;
            this.updateLoop = updateLoop;
            buttonHeld = new bool[5];
            this.buttonPressed = new bool[5];
        }
        public void ApplyEvent(HardwareInputEvent data)
        {
            InputElementType elementType = data.ElementType;
            if (elementType != 0)
            {
                if ((elementType & InputElementType.yxuErqkjkxPIKcpcrjGheBqaZtRB) != 0 || (elementType & InputElementType.QDeourWjYEfvCNnXOBjMHTjDDtX) != 0)
                {
                    IntPtr window = NativeWindowLong.YqSFCQGZWWtazIBwPiqmWCnuyRj();
                    // When the handles from the two NativeWindowLong calls match and the cursor is
                    // over the window frame, press bits 1 and 4 are removed below, so clicks on
                    // the frame do not press button slots 0 or 1.
                    if (NativeWindowLong.ZVVeCYhOYscmEEQnmuqdSJJCNlLi() == window && MouseInputSource.MouseFrameState.IsCursorOverWindowFrame(window))
                    {
                        // Only the press bits are cleared; release bits 2 and 8 still pass, so a
                        // button already held can still be released.
                        elementType &= (InputElementType)~1;
                        elementType &= (InputElementType)~4;
                    }
                }
                int buttonBits = (int)elementType;
                // With the policy enabled and sampling, slots 0 and 1 exchange their bit pairs:
                // slot 1 reads bits 1/2 and slot 0 reads bits 4/8.
                if (this.refreshPolicy.IsEnabled && this.refreshPolicy.IsSampling)
                {
                    this.UpdateButton(1, buttonBits, 1, 2);
                    this.UpdateButton(0, buttonBits, 4, 8);
                }
                else
                {
                    this.UpdateButton(0, buttonBits, 1, 2);
                    this.UpdateButton(1, buttonBits, 4, 8);
                }
                this.UpdateButton(2, buttonBits, 16, 32);
                this.UpdateButton(3, buttonBits, 64, 128);
                this.UpdateButton(4, buttonBits, 256, 512);
            }
            this.ButtonMask = data.ElementIndex;
            this.ButtonHeldMask = data.Flags;
            this.ButtonState = data.ElementKind;
            // When ElementKind is its zero value, motion accumulates scaled by half with Y negated
            // (Maximum 10 and Resolution 4 add 5 and -2); otherwise the deltas are overwritten
            // with the raw values.
            if (this.ButtonState == 0)
            {
                this.DeltaX += data.Maximum * 0.5f;
                this.DeltaY += data.Resolution * 0.5f * -1f;
            }
            else
            {
                this.DeltaX = data.Maximum;
                this.DeltaY = data.Resolution;
            }
            // A zero Minimum carries no wheel movement and ends processing here.
            if (data.Minimum == 0)
            {
                return;
            }
            // One step is 120 units. Values below 120 in magnitude count as one step in their
            // direction, and larger ones are divided with truncation: 60 gives 1, -60 gives -1,
            // 300 gives 2.
            int wheelSteps = MathTools.Abs(data.Minimum) < WheelDeltaStep ? MathTools.Sign(data.Minimum) : data.Minimum / WheelDeltaStep;
            // A wheel event goes to WheelDelta only and returns, so it is never also counted as
            // horizontal scroll.
            if ((elementType & InputElementType.OksUPeWBcjXrxmDAcZeszfmLChEI) != 0)
            {
                this.WheelDelta += wheelSteps;
                return;
            }
            if ((elementType & (InputElementType)HorizontalWheelFlag) != 0)
            {
                this.ScrollDelta += wheelSteps;
            }
        }
        public void WriteTo(ControllerDataUpdater dataUpdater )
        {
            float[] axisValues = dataUpdater.axisValues;
            axisValues[0] = this.DeltaX;
            axisValues[1] = this.DeltaY;
            axisValues[2] = this.WheelDelta;
            bool[] buttonValues = dataUpdater.buttonValues;
            for( int num = 0; num < 5; num++ )
            {
                // A button reads true if held now or pressed at any point since the last clear.
                buttonValues[num] = (this.buttonHeld[num] || this.buttonPressed[num]);
            }
            // Values are written before the clear, so the accumulated frame is reported first;
            // later writes in the same frame report only new input.
            this.ClearOnNewFrame();
        }
        public void Update()
        {
            this.ClearOnNewFrame();
        }
        private void ClearOnNewFrame()
        {
            // Runs at most once per ReInput.absFrame, whether reached from WriteTo or Update.
            if (this.lastClearedFrame == ReInput.absFrame)
            {
                return;
            }
            this.ClearFrameDeltas();
            this.lastClearedFrame = ReInput.absFrame;
        }
        /// <summary>
        /// Unlike ClearFrameDeltas, this also drops held buttons and the last recorded mask and
        /// kind.
        /// </summary>
        public void ResetAll()
        {
            this.DeltaX = 0f;
            this.DeltaY = 0f;
            this.ButtonHeldMask = 0u;
            this.ButtonState = InputElementKind.adanRNZXLtrXXdvZyedYgbyITJo;
            this.WheelDelta = 0f;
            this.ScrollDelta = 0f;
            Array.Clear(this.buttonHeld, 0, 5);
            Array.Clear(this.buttonPressed, 0, 5);
        }
        public void ClearFrameDeltas()
        {
            this.DeltaX = 0f;
            this.DeltaY = 0f;
            this.WheelDelta = 0f;
            this.ScrollDelta = 0f;
            Array.Clear(this.buttonPressed, 0, 5);
        }
    }
    /// <summary>
    /// Holds system-derived settings that the frame states consult, re-reading them on a real-time
    /// interval or when a setting changes.
    /// </summary>
    private class MouseRefreshPolicy
    {
        private bool enabled;
        private bool sampling;
        private bool tracking;
        private readonly float refreshInterval;
        private int pollLimit = 10;
        private float nextRefreshTime;
        public bool IsEnabled
        {
            get
            {
                return this.enabled;
            }
            // A change takes effect immediately and restarts the refresh interval.
            set
            {
                if( value != this.enabled )
                {
                    this.enabled = value;
                    this.Refresh(true);
                }
            }
        }
        public bool IsSampling
        {
            get
            {
                return this.sampling;
            }
        }
        public bool IsTracking
        {
            get
            {
                return this.tracking;
            }
            set
            {
                if( this.tracking != value)
                {
                    this.tracking = value;
                    this.Refresh(true);
                }
            }
        }
        public int PollLimit
        {
            get
            {
                return this.pollLimit;
            }
        }
        public MouseRefreshPolicy(bool enabled, float refreshInterval )
        {
            this.enabled = enabled;
            this.refreshInterval = refreshInterval;
            // Refresh(false) leaves nextRefreshTime at 0, so the first Tick while enabled
            // refreshes again and starts the interval.
            Refresh(false);
        }
        /// <summary>
        /// Disabled policies never refresh. Otherwise, for example, with nextRefreshTime 5 a Tick
        /// at realTime 5.3 refreshes and schedules the next refresh at 7.3.
        /// </summary>
        public void Tick()
        {
            if( !enabled )
            {
                return;
            }
            if(ReInput.realTime >= this.nextRefreshTime)
            {
                this.Refresh(true);
            }
        }
        private void Refresh(bool refreshPresence )
        {
            if( tracking )
            {
                // pollLimit is overwritten through ref only while tracking; otherwise it keeps its
                // previous value, 10 at the start.
                NativeWindowLong.SystemParametersInfo(112u, 0u, ref this.pollLimit, 0u);
            }
            // Sampling is recomputed on every refresh; it is true when the metric is positive.
            this.sampling = NativeWindowLong.GetSystemMetrics(WndProcHolder.JasvybEtErOTqqKLiKSIacOGlcs) > 0;
            if( refreshPresence )
            {
                this.nextRefreshTime = ReInput.realTime + this.refreshInterval;
            }
        }
    }
}
