/*
 * Turns Windows keyboard state into button values for a 132-element keyboard controller, with a
 * separate copy of the state for each configured update loop. PollRawKeys reads the 256
 * virtual-key states and compares them with the keys array. It passes only up/down changes to
 * DispatchKeyEvent, which also accepts events directly, splits generic Shift, Control and Alt into
 * left and right keys, and, while input is allowed, applies each event to every KeyboardLoopData.
 * Each loop data converts the virtual key to Unity KeyCodes with TranslateKeys and maps them
 * through controllerElementIndices to element indices, which WriteButtons copies out later.
 * Punctuation keys resolve through per-layout tables keyed by the active keyboard layout, and
 * focus loss, pause or fewer keyboards clear the stored state.
 */
using UnityEngine;
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.Utils;
using Rewired.Interfaces;
using Rewired.Libraries.SharpDX.RawInput;
using Rewired.Libraries.SharpDX.Windows.Forms;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

/// <summary>
/// This class connects to the keyboard device, processes and updates its data, and exposes the device as a Controller.
/// Handles unified keyboard device (devices combine to make one virtual device).
/// </summary>
internal class KeyboardSource : IDisposable, IUnifiedKeyboardSource {

    const int controllerElementCount = 132; // all keyboard keys
    /// <summary>
    /// Size of the key-state buffer PollRawKeys fills and scans: one byte per virtual-key code from
    /// 0 to 255, the same range as the keys array.
    /// </summary>
    const int keyStateCount = 256;

    /// <summary>
    /// Holds one KeyboardLoopData per update loop enabled in the settings. DispatchKeyEvent writes
    /// to all of them, while UpdateInputData reads only the current one.
    /// </summary>
    private UpdateLoopDataSet<KeyboardLoopData> allDataSet;
    /// <summary>
    /// Built on the first ControllerMap read and reused afterwards.
    /// </summary>
    private HardwareControllerMap_Game _hardwareTypeGuid;
    /// <summary>
    /// Refreshed from ReInput.IsInputAllowed on each poll and on focus and time-scale pause events.
    /// While it is false, DispatchKeyEvent drops every event.
    /// </summary>
    private bool isFocused;
    /// <summary>
    /// Last keyboard count from UpdateDeviceCount, kept so the next call can report the difference.
    /// </summary>
    private int deviceCount;

    /// <summary>
    /// Maps a Unity KeyCode integer to its element index, which is its position in
    /// Consts._keyboardKeyValues, or to -1 when the code is not a keyboard element.
    /// </summary>
    private static readonly int[] controllerElementIndices;
    /// <summary>
    /// Largest value in Consts._keyboardKeyValues; it sets the size of controllerElementIndices.
    /// </summary>
    private static readonly int maxKeyValue;

    /// <summary>
    /// Set by ReleaseResources so that repeated calls do nothing.
    /// </summary>
    private bool isDisposed;

    /// <summary>
    /// Layout handle from the last ProbeCurrentKeyboardId lookup. It is static, so all instances
    /// share it, and it starts as IntPtr.Zero.
    /// </summary>
    private static IntPtr currentDeviceHandle;
    /// <summary>
    /// Identifier resolved for currentDeviceHandle, returned without a new lookup while the layout
    /// handle stays the same.
    /// </summary>
    private static KeyboardLayouts.KeyboardIdentifier currentKeyboardId;
    /// <summary>
    /// All defined identifier values, searched so that a parsed layout number is accepted only if
    /// it matches an enum member.
    /// </summary>
    private static readonly int[] keyboardIdentifierEnumValues;
    /// <summary>
    /// Per-layout maps from virtual-key code to Unity KeyCode for the layout-dependent keys. The US
    /// English entry also serves as the fallback in SecondaryVirtualKey.
    /// </summary>
    private static Dictionary<int, Dictionary<int, UnityEngine.KeyCode>> secondaryKeyCodeMappings;

    // Keys whose meaning depends on the keyboard layout
    private static readonly int[] layoutDependentKeys;

    /// <summary>
    /// Builds the lookup tables once, before any instance or static member is used.
    /// </summary>
    static KeyboardSource() {
        // Default until ProbeCurrentKeyboardId reads a real layout.
        currentKeyboardId = KeyboardLayouts.KeyboardIdentifier.United_States_English;
        keyboardIdentifierEnumValues = (int[])Enum.GetValues(typeof(KeyboardLayouts.KeyboardIdentifier));

        // Only four layouts have tables, and the non-US tables list just the keys that differ from
        // US English. UK layouts send Oemtilde to Quote instead of BackQuote, and German sends
        // Oem4 to Backslash and Oem6 to BackQuote.
        secondaryKeyCodeMappings = new Dictionary<int, Dictionary<int, UnityEngine.KeyCode>> {
            {
                (int)KeyboardLayouts.KeyboardIdentifier.United_States_English,
                    new Dictionary<int, UnityEngine.KeyCode> {
                    { (int)Keys.Oem7, KeyCode.Quote },
                    { (int)Keys.Oemcomma, KeyCode.Comma },
                    { (int)Keys.OemMinus, KeyCode.Minus },
                    { (int)Keys.OemPeriod, KeyCode.Period },
                    { (int)Keys.OemQuestion, KeyCode.Slash },
                    { (int)Keys.Oem1, KeyCode.Semicolon },
                    { (int)Keys.Oemplus, KeyCode.Equals },
                    { (int)Keys.Oem4, KeyCode.LeftBracket },
                    { (int)Keys.Oem5, KeyCode.Backslash },
                    { (int)Keys.Oem6, KeyCode.RightBracket },
                    { (int)Keys.Oemtilde, KeyCode.BackQuote },
                    { (int)Keys.Oem8, KeyCode.BackQuote }
                    }
            },
            {
                (int)KeyboardLayouts.KeyboardIdentifier.United_Kingdom,
                    new Dictionary<int, UnityEngine.KeyCode> {
                    { (int)Keys.Oem8, KeyCode.BackQuote },
                    { (int)Keys.Oemtilde, KeyCode.Quote }
                    }
            },
            {
                (int)KeyboardLayouts.KeyboardIdentifier.United_Kingdom_Extended,
                    new Dictionary<int, UnityEngine.KeyCode> {
                    { (int)Keys.Oem8, KeyCode.BackQuote },
                    { (int)Keys.Oemtilde, KeyCode.Quote }
                    }
            },
            {
                (int)KeyboardLayouts.KeyboardIdentifier.German,
                    new Dictionary<int, UnityEngine.KeyCode> {
                    { (int)Keys.Oem4, KeyCode.Backslash },
                    { (int)Keys.Oem6, KeyCode.BackQuote }
                    }
            }
        };

        // Every key listed here skips the fixed switch in TranslateKeys. A key found in neither
        // the layout table nor the US table, such as Oem102, translates to no KeyCode at all.
        layoutDependentKeys = new int[] {
            (int)Keys.Oem1,
            (int)Keys.OemQuestion,
            (int)Keys.Oemtilde,
            (int)Keys.Oem4,
            (int)Keys.Oem5,
            (int)Keys.Oem6,
            (int)Keys.Oem7,
            (int)Keys.Oem8,
            (int)Keys.Oem102,
            (int)Keys.OemBackslash,
            (int)Keys.OemClear,
            (int)Keys.OemCloseBrackets,
            (int)Keys.Oemcomma,
            (int)Keys.OemMinus,
            (int)Keys.OemOpenBrackets,
            (int)Keys.OemPeriod,
            (int)Keys.OemPipe,
            (int)Keys.Oemplus,
            (int)Keys.Oem2,
            (int)Keys.OemQuotes,
            (int)Keys.OemSemicolon,
            (int)Keys.Oem3
        };

        // Cache to the static fields
        int[] keyValues = Consts._keyboardKeyValues;
        // First pass finds the largest key value so the reverse table can be indexed directly by
        // KeyCode.
        int keyValueCount = keyValues.Length;
        for(int i = 0; i < keyValueCount; i++) {
            if(keyValues[i] > maxKeyValue) maxKeyValue = keyValues[i];
        }

        // Sized maxKeyValue + 1 so every listed value is a valid index; if the largest value were
        // 400, the table would have 401 slots.
        controllerElementIndices = new int[maxKeyValue + 1];
        // -1 marks KeyCodes with no element, and ApplyEvent skips them.
        ArrayTools.Fill(controllerElementIndices, -1);
        for(int i = 0; i < keyValueCount; i++) {
            // If a value appeared twice, the later position would overwrite the earlier one.
            controllerElementIndices[keyValues[i]] = i;
        }
    }

    /// <summary>
    /// Guards keys and the loop data sets. Monitor locks are re-entrant, so PollRawKeys can call
    /// DispatchKeyEvent while it already holds this lock.
    /// </summary>
    private readonly object _lock = new object();
    /// <summary>
    /// Last dispatched down state for each virtual-key code. PollRawKeys compares against it so
    /// that it emits only changes.
    /// </summary>
    private bool[] keys = new bool[256];
    /// <summary>
    /// One event object reused for every polled change; each dispatch changes it in place instead
    /// of allocating a new one.
    /// </summary>
    private readonly RawKeyboardEvent rawInputShadow = new RawKeyboardEvent();

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="updateLoopSetting">Update loop settings.</param>
    public KeyboardSource(UpdateLoopSetting updateLoopSetting) {
        // Runs first so that deviceCount holds a starting count for later HandleLayoutChanged
        // comparisons.
        UpdateDeviceCount();

        // Build the update set.
        allDataSet = new UpdateLoopDataSet<KeyboardLoopData>(updateLoopSetting);
        // The pooled list is disposed when the using block ends, so updateLoops must not be kept
        // beyond it.
        using(var tempList = TempListPool.GetTList<UpdateLoopType>(3)) {
            List<UpdateLoopType> updateLoops = tempList.list;
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, updateLoops); // convert to update loop enum
            for(int i = 0; i < updateLoops.Count; i++) {
                // Each slot records its own loop type, so each loop's button data stays separate
                // from the others.
                allDataSet[i] = new KeyboardLoopData(updateLoops[i]); // Create a new controller data set
            }
        }

        // Read once here so that events arriving before the first poll are filtered by the current
        // permission.
        isFocused = ReInput.IsInputAllowed(ControllerType.Keyboard);

        // Listen to the events
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        // Each of these subscriptions is removed again in ReleaseResources.
        ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        ReInput.UpdateEndedEvent += OnUpdateEnded;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChangedEvent;
    }

    /// <summary>
    /// Polls the current key states and dispatches changed keys as key events.
    /// </summary>
    public unsafe void PollRawKeys(UpdateLoopType updateLoop) {
        // Makes this loop's data set current, which is the one UpdateInputData later reads.
        allDataSet.SetUpdateLoop(updateLoop);
        isFocused = ReInput.IsInputAllowed(ControllerType.Keyboard);

        lock(_lock) {
            try {
                // The stack buffer lasts only for this call, so polling does not allocate on the
                // heap.
                byte* keyStates = stackalloc byte[keyStateCount];
                // If the state read fails, nothing is dispatched and keys keeps its old states.
                if(NativeInput.GetKeyboardState((IntPtr)keyStates)) {
                    for(int i = 0; i < keyStateCount; i++) {

                        // Skip mouse buttons and modifiers without a side
                        switch((Keys)i) {
                            // Mouse buttons and the generic Shift, Control and Alt codes are never
                            // turned into events here. The left and right modifier codes are
                            // separate values in the 0 to 255 range and are handled like any other
                            // key.
                            case Keys.LButton:
                            case Keys.RButton:
                            case Keys.MButton:
                            case Keys.XButton1:
                            case Keys.XButton2:
                            case Keys.ShiftKey:
                            case Keys.ControlKey:
                            case Keys.Menu:
                            case Keys.Shift:
                            case Keys.Control:
                                continue;
                        }

                        // The high bit of each state byte marks the key as down; the other bits
                        // are ignored.
                        bool isDown = (keyStates[i] & 0x80) != 0;
                        if(isDown) {
                            // Already reported as down, so no repeat event is made.
                            if(keys[i]) continue;

                            rawInputShadow.AssignNextEventId();
                            rawInputShadow.Timestamp = ReInput.realTime;
                            rawInputShadow.DeviceHandle = IntPtr.Zero;
                            rawInputShadow.Key = (Keys)i;
                            rawInputShadow.MakeCode = 0;
                            // No scan code is read, so ScanFlags never carries E0 here. A polled
                            // Enter key therefore always translates to KeyCode.Return, never to
                            // KeypadEnter.
                            rawInputShadow.ScanFlags = ScanCodeFlags.Make;
                            rawInputShadow.State = KeyState.KeyFirst;
                            rawInputShadow.ExtraInformation = 0;
                        } else {
                            // Up now and already reported as up, so nothing changed.
                            if(!keys[i]) continue;

                            rawInputShadow.AssignNextEventId();
                            rawInputShadow.Timestamp = ReInput.realTime;
                            rawInputShadow.DeviceHandle = IntPtr.Zero;
                            rawInputShadow.Key = (Keys)i;
                            rawInputShadow.MakeCode = 0;
                            // The Break flag and the KeyUp state make DispatchKeyEvent and
                            // ApplyEvent treat this event as a release.
                            rawInputShadow.ScanFlags = ScanCodeFlags.Break;
                            rawInputShadow.State = KeyState.KeyUp;
                            rawInputShadow.ExtraInformation = 0;
                        }

                        // DispatchKeyEvent updates keys[i], which is what stops the same change
                        // being sent again on the next poll. When input is not allowed it returns
                        // before that update, so the change stays pending and is sent once input
                        // is allowed again.
                        DispatchKeyEvent(rawInputShadow);
                    }
                }
            } catch {
            }
        }
    }

    /// <summary>
    /// Turns generic modifier codes into left or right keys, records the down state in keys, then
    /// applies the event to every loop data set. The event passed in is changed in place.
    /// </summary>
    public void DispatchKeyEvent(RawKeyboardEvent keyEvent) {
        // Dropped events leave keys unchanged.
        if(!isFocused) return;

        // Handle the input
        switch(keyEvent.Key) {
            case Keys.ShiftKey: {
                // First tries to find the side by mapping the scan code back to a virtual key.
                keyEvent.Key = (Keys)NativeInput.MapVirtualKey((uint)keyEvent.MakeCode, KeyboardLayouts.ScanCodeToVirtualKeyEx);
                if(keyEvent.Key == Keys.LShiftKey || keyEvent.Key == Keys.RShiftKey) break;

                // The side could not be determined from the scan code, so use the key states
                KeyState state = keyEvent.State;
                // KeyLast counts as down only for this side check. The later keys update and
                // ApplyEvent treat only KeyFirst and SystemKeyDown as down.
                bool isDown = (state == KeyState.KeyFirst || state == KeyState.SystemKeyDown || state == KeyState.KeyLast);
                // 160 and 161 are the left and right Shift virtual-key codes, and 0x8000 is the
                // key-down bit of the returned state.
                bool leftShiftDown = (NativeInput.GetKeyState(160) & 0x8000) != 0; // Left Shift
                bool rightShiftDown = (NativeInput.GetKeyState(161) & 0x8000) != 0; // Right Shift

                if(isDown) {
                    // On a press, the asynchronous state is used and one event is sent for each
                    // Shift currently held. If neither reads as held, the press is dropped.
                    bool leftShiftAsyncDown = (NativeInput.GetAsyncKeyState(160) & 0x8000) != 0;
                    bool rightShiftAsyncDown = (NativeInput.GetAsyncKeyState(161) & 0x8000) != 0;
                    if(leftShiftAsyncDown) {
                        keyEvent.Key = Keys.LShiftKey;
                        // The recursive call no longer reaches this case, because Key is now a
                        // left or right code.
                        DispatchKeyEvent(keyEvent);
                    }
                    if(rightShiftAsyncDown) {
                        keyEvent.Key = Keys.RShiftKey;
                        DispatchKeyEvent(keyEvent);
                    }
                    // The recursive calls already sent the events, so the generic event itself is
                    // not applied.
                    return;
                }

                // On a release with both Shifts still down, the event is dropped.
                if(leftShiftDown && rightShiftDown) return;

                if(leftShiftDown) {
                    keyEvent.Key = Keys.LShiftKey;
                } else if(rightShiftDown) {
                    keyEvent.Key = Keys.RShiftKey;
                } else {
                    // Neither side is down, so both are released and no Shift can stay stuck down.
                    keyEvent.Key = Keys.LShiftKey;
                    DispatchKeyEvent(keyEvent);
                    keyEvent.Key = Keys.RShiftKey;
                    DispatchKeyEvent(keyEvent);
                    return;
                }
                break;
            }

            case Keys.ControlKey: {
                // Control events whose scan code does not map to a left or right Control key are
                // dropped entirely.
                Keys mappedKey = (Keys)NativeInput.MapVirtualKey((uint)keyEvent.MakeCode, KeyboardLayouts.ScanCodeToVirtualKeyEx);
                if(mappedKey != Keys.LControlKey && mappedKey != Keys.RControlKey) return;
                // Extended (E0) scan codes mark the right Control key; all others count as left.
                keyEvent.Key = (keyEvent.ScanFlags & ScanCodeFlags.E0) != 0 ? Keys.RControlKey : Keys.LControlKey;
                break;
            }

            case Keys.Menu:
                // Same E0 rule for Alt: extended means right Alt, which TranslateKeys reports as
                // both AltGr and RightAlt.
                keyEvent.Key = (keyEvent.ScanFlags & ScanCodeFlags.E0) != 0 ? Keys.RMenu : Keys.LMenu;
                break;
        }

        lock(_lock) {
            Keys vkey = keyEvent.Key;
            bool isDown = (keyEvent.State == KeyState.KeyFirst || keyEvent.State == KeyState.SystemKeyDown);
            // Indexed by virtual-key value, and left and right modifier codes are recorded here
            // too.
            keys[(int)vkey] = isDown;

            // distribute
            int count = allDataSet.Count;
            // Every loop set receives every event, so each update loop sees a key change no matter
            // which one is current.
            for(int i = 0; i < count; i++) {
                allDataSet[i].ApplyEvent(keyEvent);
            }
        }
    }

    /// <summary>
    /// A pause change in either direction drops all held and pressed state.
    /// </summary>
    public void OnPauseChanged(bool paused) {
        Reset();
    }

    /// <summary>
    /// The flag is ignored, and only a fall in keyboard count clears state. Going from 2 keyboards
    /// to 1 gives -1 and resets, while going from 1 to 2 gives +1 and keeps the state.
    /// </summary>
    public void HandleLayoutChanged(bool changed) {
        int change = UpdateDeviceCount();
        if(change < 0) {
            Reset();
        }
    }

    // Returns the change in the number of keyboards
    private int UpdateDeviceCount() {
        int previousCount = deviceCount;
        int count;
        if(RawInputSource.TryGetDeviceCount(RawDeviceType.Keyboard, out count)) {
            deviceCount = count;
        } else {
            // When the count cannot be read, one keyboard is assumed.
            deviceCount = 1;
        }
        // Positive when keyboards were added and negative when removed. The constructor's first
        // call returns the full count, since deviceCount starts at 0.
        return deviceCount - previousCount;
    }

    private void OnApplicationFocusChanged(bool focused) {
        isFocused = ReInput.IsInputAllowed(ControllerType.Keyboard);

        // Regaining focus never clears state.
        if(focused) return;
        // On focus loss, state is cleared only if input is now disallowed, so keys held at that
        // moment are not left down.
        if(!isFocused) Reset();
    }

    /// <summary>
    /// Editor pause changes do not touch keyboard state.
    /// </summary>
    private void OnEditorPauseChanged(bool pause) {
    }

    /// <summary>
    /// Acts only when the FixedUpdate loop is enabled. It then clears the fixed-update set's
    /// pressed flags and leaves the other loops alone.
    /// </summary>
    private void OnTimeScalePauseChangedEvent(bool pause) {
        // Ignore event if inputs are updated in Update, not FixedUpdate loops
        if((ReInput.configVars.updateLoop & UpdateLoopSetting.FixedUpdate) == 0) return;

        isFocused = ReInput.IsInputAllowed(ControllerType.Keyboard);

        lock(_lock) {
            // Purge one last time before going to the pause state
            allDataSet[allDataSet.fixedUpdateSetIndex].ClearPressed();
        }
    }

    // Updates the data sets
    private void OnUpdateEnded(UpdateLoopType updateLoop) {
        lock(_lock) {
            // Clears that loop's pressed flags at most once per absolute frame, even if
            // WriteButtons already did so this frame.
            allDataSet.Get(updateLoop).RefreshFrame();
        }
    }

    /// <summary>
    /// Clears held and pressed state in every loop set but leaves keys as it is. A key held through
    /// a reset therefore reads as up until it is released and pressed again, because the poll sees
    /// no change for it.
    /// </summary>
    private void Reset() {
        lock(_lock) {
            // Clear each device data
            int count = allDataSet.Count;
            for(int i = 0; i < count; i++) {
                allDataSet[i].ClearAll();
            }
        }
    }

    //==================================================================
    // Required Methods
    //==================================================================

    public InputSource SourceType { get { return (InputSource)5; } }

    public HardwareControllerMap_Game ControllerMap {
        get {
            // Built on first read and cached in _hardwareTypeGuid.
            if(_hardwareTypeGuid == null) _hardwareTypeGuid = MakeHardwareControllerMap_Game();
            return _hardwareTypeGuid;
        }
    }

    /// <summary>
    /// Equal to controllerElementCount, the length of each loop's button arrays.
    /// </summary>
    public int ButtonCount { get { return controllerElementCount; } }

    public Controller.Extension ControllerExtension { get { return null; } }

    public void UpdateInputData(ControllerDataUpdater dataUpdater) {
        // Copies only the current loop's buttons; dataUpdater.buttonValues must hold at least
        // controllerElementCount entries.
        lock(_lock) allDataSet.Current.WriteButtons(dataUpdater);
    }

    public void Clear() {
        Reset();
    }

    //==================================================================

    private static HardwareControllerMap_Game MakeHardwareControllerMap_Game() {
        // Element i is button i with id i. Consts.keyboardKeyNames must hold at least
        // controllerElementCount names, and index i matches the values stored in
        // controllerElementIndices.
        ControllerElementIdentifier[] elementIdentifiers = new ControllerElementIdentifier[controllerElementCount];
        for(int i = 0; i < elementIdentifiers.Length; i++) {
            elementIdentifiers[i] = new ControllerElementIdentifier(i, Consts.keyboardKeyNames[i], Consts.keyboardKeyNames[i], string.Empty, ControllerElementType.Button, true);
        }

        // Identity map: button index i reads element id i.
        int[] getButtonElementMap = new int[controllerElementCount];
        for(int i = 0; i < getButtonElementMap.Length; i++) {
            getButtonElementMap[i] = elementIdentifiers[i].id;
        }

        HardwareButtonInfo[] buttonInfo = new HardwareButtonInfo[controllerElementCount];
        for(int i = 0; i < buttonInfo.Length; i++) {
            buttonInfo[i] = new HardwareButtonInfo();
        }

        // Buttons only, so all the axis arrays are empty.
        return new HardwareControllerMap_Game(
            "Keyboard",
            default(HardwareControllerMapIdentifier),
            elementIdentifiers,
            getButtonElementMap,
            new int[0],
            new AxisCalibrationData[0],
            new AxisRange[0],
            new HardwareAxisInfo[0],
            buttonInfo,
            null
        );
    }

    public void Dispose() {
        ReleaseResources(true);
        // The events are already unhooked, so the finalizer is not needed.
        System.GC.SuppressFinalize(this);
    }

    //Destructor
    ~KeyboardSource() {
        // If Dispose was never called, the finalizer still unhooks the ReInput events.
        ReleaseResources(false);
    }

    protected virtual void ReleaseResources(bool disposing) {
        // Stops a second release from running the unsubscription again.
        if(isDisposed) return;

        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChangedEvent;
        isDisposed = true;
    }

    /// <summary>
    /// Converts [virtual-key code] to Unity KeyCodes.
    /// </summary>
    public static int TranslateKeys(RawKeyboardEvent keyEvent, UnityEngine.KeyCode[] keyCodeOut) {
        // Writes 0, 1 or 2 KeyCodes into keyCodeOut and returns how many it wrote, so keyCodeOut
        // needs room for 2.
        Keys vkey = keyEvent.Key;
        int count = 0;

        // Called on every translation, but the identifier lookup runs again only when the active
        // layout handle changes.
        KeyboardLayouts.KeyboardIdentifier keyboardIdentifier = ProbeCurrentKeyboardId();
        NativeInput.MapVirtualKey((uint)keyEvent.Key, KeyboardLayouts.VirtualKeyToChar);

        // Layout-dependent keys are answered only from the layout tables and never reach the
        // switch below.
        if(IsLayoutDependentKey(vkey)) {
            UnityEngine.KeyCode keyCode;
            // For example, Oem4 on a German layout gives Backslash, and on US English it gives
            // LeftBracket.
            if(SecondaryVirtualKey(vkey, keyboardIdentifier, out keyCode)) {
                keyCodeOut[count++] = keyCode;
            }
            // Returns 0 when no table maps the key.
            return count;
        }

        switch(vkey) {
            case Keys.None: keyCodeOut[count++] = KeyCode.None; break;
            case Keys.Back: keyCodeOut[count++] = KeyCode.Backspace; break;
            case Keys.Tab: keyCodeOut[count++] = KeyCode.Tab; break;
            case Keys.Clear: keyCodeOut[count++] = KeyCode.Clear; break;
            case Keys.Return:
                // The keypad Enter key is an extended key
                if((keyEvent.ScanFlags & ScanCodeFlags.E0) != 0) keyCodeOut[count++] = KeyCode.KeypadEnter;
                else keyCodeOut[count++] = KeyCode.Return;
                break;
            case Keys.Pause: keyCodeOut[count++] = KeyCode.Pause; break;
            case Keys.Capital: keyCodeOut[count++] = KeyCode.CapsLock; break;
            case Keys.Escape: keyCodeOut[count++] = KeyCode.Escape; break;
            case Keys.Space: keyCodeOut[count++] = KeyCode.Space; break;
            case Keys.Prior: keyCodeOut[count++] = KeyCode.PageUp; break; // Page Up.
            case Keys.Next: keyCodeOut[count++] = KeyCode.PageDown; break; // Page Down.
            case Keys.End: keyCodeOut[count++] = KeyCode.End; break;
            case Keys.Home: keyCodeOut[count++] = KeyCode.Home; break;
            case Keys.Left: keyCodeOut[count++] = KeyCode.LeftArrow; break;
            case Keys.Up: keyCodeOut[count++] = KeyCode.UpArrow; break;
            case Keys.Right: keyCodeOut[count++] = KeyCode.RightArrow; break;
            case Keys.Down: keyCodeOut[count++] = KeyCode.DownArrow; break;
            case Keys.Print: keyCodeOut[count++] = KeyCode.Print; break;
            case Keys.Insert: keyCodeOut[count++] = KeyCode.Insert; break;
            case Keys.Delete: keyCodeOut[count++] = KeyCode.Delete; break;
            case Keys.Help: keyCodeOut[count++] = KeyCode.Help; break;
            case Keys.D0: keyCodeOut[count++] = KeyCode.Alpha0; break;
            case Keys.D1: keyCodeOut[count++] = KeyCode.Alpha1; break;
            case Keys.D2: keyCodeOut[count++] = KeyCode.Alpha2; break;
            case Keys.D3: keyCodeOut[count++] = KeyCode.Alpha3; break;
            case Keys.D4: keyCodeOut[count++] = KeyCode.Alpha4; break;
            case Keys.D5: keyCodeOut[count++] = KeyCode.Alpha5; break;
            case Keys.D6: keyCodeOut[count++] = KeyCode.Alpha6; break;
            case Keys.D7: keyCodeOut[count++] = KeyCode.Alpha7; break;
            case Keys.D8: keyCodeOut[count++] = KeyCode.Alpha8; break;
            case Keys.D9: keyCodeOut[count++] = KeyCode.Alpha9; break;
            case Keys.A: keyCodeOut[count++] = KeyCode.A; break;
            case Keys.B: keyCodeOut[count++] = KeyCode.B; break;
            case Keys.C: keyCodeOut[count++] = KeyCode.C; break;
            case Keys.D: keyCodeOut[count++] = KeyCode.D; break;
            case Keys.E: keyCodeOut[count++] = KeyCode.E; break;
            case Keys.F: keyCodeOut[count++] = KeyCode.F; break;
            case Keys.G: keyCodeOut[count++] = KeyCode.G; break;
            case Keys.H: keyCodeOut[count++] = KeyCode.H; break;
            case Keys.I: keyCodeOut[count++] = KeyCode.I; break;
            case Keys.J: keyCodeOut[count++] = KeyCode.J; break;
            case Keys.K: keyCodeOut[count++] = KeyCode.K; break;
            case Keys.L: keyCodeOut[count++] = KeyCode.L; break;
            case Keys.M: keyCodeOut[count++] = KeyCode.M; break;
            case Keys.N: keyCodeOut[count++] = KeyCode.N; break;
            case Keys.O: keyCodeOut[count++] = KeyCode.O; break;
            case Keys.P: keyCodeOut[count++] = KeyCode.P; break;
            case Keys.Q: keyCodeOut[count++] = KeyCode.Q; break;
            case Keys.R: keyCodeOut[count++] = KeyCode.R; break;
            case Keys.S: keyCodeOut[count++] = KeyCode.S; break;
            case Keys.T: keyCodeOut[count++] = KeyCode.T; break;
            case Keys.U: keyCodeOut[count++] = KeyCode.U; break;
            case Keys.V: keyCodeOut[count++] = KeyCode.V; break;
            case Keys.W: keyCodeOut[count++] = KeyCode.W; break;
            case Keys.X: keyCodeOut[count++] = KeyCode.X; break;
            case Keys.Y: keyCodeOut[count++] = KeyCode.Y; break;
            case Keys.Z: keyCodeOut[count++] = KeyCode.Z; break;
            case Keys.LWin: keyCodeOut[count++] = KeyCode.LeftCommand; break;
            case Keys.RWin: keyCodeOut[count++] = KeyCode.RightCommand; break;
            case Keys.Apps: keyCodeOut[count++] = KeyCode.Menu; break; // Menu key.
            case Keys.NumPad0: keyCodeOut[count++] = KeyCode.Keypad0; break;
            case Keys.NumPad1: keyCodeOut[count++] = KeyCode.Keypad1; break;
            case Keys.NumPad2: keyCodeOut[count++] = KeyCode.Keypad2; break;
            case Keys.NumPad3: keyCodeOut[count++] = KeyCode.Keypad3; break;
            case Keys.NumPad4: keyCodeOut[count++] = KeyCode.Keypad4; break;
            case Keys.NumPad5: keyCodeOut[count++] = KeyCode.Keypad5; break;
            case Keys.NumPad6: keyCodeOut[count++] = KeyCode.Keypad6; break;
            case Keys.NumPad7: keyCodeOut[count++] = KeyCode.Keypad7; break;
            case Keys.NumPad8: keyCodeOut[count++] = KeyCode.Keypad8; break;
            case Keys.NumPad9: keyCodeOut[count++] = KeyCode.Keypad9; break;
            case Keys.Multiply: keyCodeOut[count++] = KeyCode.KeypadMultiply; break;
            case Keys.Add: keyCodeOut[count++] = KeyCode.KeypadPlus; break;
            case Keys.Subtract: keyCodeOut[count++] = KeyCode.KeypadMinus; break;
            case Keys.Decimal: keyCodeOut[count++] = KeyCode.KeypadPeriod; break;
            case Keys.Divide: keyCodeOut[count++] = KeyCode.KeypadDivide; break;
            case Keys.F1: keyCodeOut[count++] = KeyCode.F1; break;
            case Keys.F2: keyCodeOut[count++] = KeyCode.F2; break;
            case Keys.F3: keyCodeOut[count++] = KeyCode.F3; break;
            case Keys.F4: keyCodeOut[count++] = KeyCode.F4; break;
            case Keys.F5: keyCodeOut[count++] = KeyCode.F5; break;
            case Keys.F6: keyCodeOut[count++] = KeyCode.F6; break;
            case Keys.F7: keyCodeOut[count++] = KeyCode.F7; break;
            case Keys.F8: keyCodeOut[count++] = KeyCode.F8; break;
            case Keys.F9: keyCodeOut[count++] = KeyCode.F9; break;
            case Keys.F10: keyCodeOut[count++] = KeyCode.F10; break;
            case Keys.F11: keyCodeOut[count++] = KeyCode.F11; break;
            case Keys.F12: keyCodeOut[count++] = KeyCode.F12; break;
            case Keys.F13: keyCodeOut[count++] = KeyCode.F13; break;
            case Keys.F14: keyCodeOut[count++] = KeyCode.F14; break;
            case Keys.F15: keyCodeOut[count++] = KeyCode.F15; break;
            case Keys.NumLock: keyCodeOut[count++] = KeyCode.Numlock; break;
            case Keys.Scroll: keyCodeOut[count++] = KeyCode.ScrollLock; break;
            case Keys.LShiftKey: keyCodeOut[count++] = KeyCode.LeftShift; break;
            case Keys.RShiftKey: keyCodeOut[count++] = KeyCode.RightShift; break;
            case Keys.LControlKey: keyCodeOut[count++] = KeyCode.LeftControl; break;
            case Keys.RControlKey: keyCodeOut[count++] = KeyCode.RightControl; break;
            case Keys.LMenu: keyCodeOut[count++] = KeyCode.LeftAlt; break;
            // Right Alt produces two codes, so the AltGr and RightAlt elements change together.
            case Keys.RMenu:
                keyCodeOut[count++] = KeyCode.AltGr;
                keyCodeOut[count++] = KeyCode.RightAlt;
                break;
            // Any other virtual key gives no KeyCode, and count stays 0.
            default:
                break;
        }

        return count;
    }

    /// <summary>
    /// Resolves the identifier of the current thread's keyboard layout (GetKeyboardLayout called
    /// with 0) and caches it statically.
    /// </summary>
    private static KeyboardLayouts.KeyboardIdentifier ProbeCurrentKeyboardId() {
        IntPtr handle = NativeInput.GetKeyboardLayout(0);

        // Skip if same layout
        if(handle == currentDeviceHandle) return currentKeyboardId;

        // Fallback used when the layout name cannot be parsed or matches no enum member.
        KeyboardLayouts.KeyboardIdentifier result = KeyboardLayouts.KeyboardIdentifier.United_States_English;

        unsafe {
            // 128 bytes hold 64 UTF-16 characters for the layout name, which PtrToStringUni reads
            // up to its terminator.
            byte* value = stackalloc byte[128];
            NativeInput.GetKeyboardLayoutName((IntPtr)value);
            string langName = Marshal.PtrToStringUni((IntPtr)value);
            int langInt;
            int keyboardIdentifierIndex;

            // The name is parsed as hexadecimal and accepted only if the number equals a defined
            // identifier value. Text that parses to a number outside the enum leaves the result at
            // US English.
            if(int.TryParse(langName, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out langInt) &&
                (keyboardIdentifierIndex = ArrayTools.IndexOf(keyboardIdentifierEnumValues, langInt)) >= 0) {

                result = (KeyboardLayouts.KeyboardIdentifier)keyboardIdentifierEnumValues[keyboardIdentifierIndex];
            }
        }

        // Cache it
        currentDeviceHandle = handle;
        // Unknown layouts are cached too, so the parse does not repeat until the handle changes.
        currentKeyboardId = result;

        return result;
    }

    // Called with [virtual-key codes]
    private static bool SecondaryVirtualKey(Keys vkey, KeyboardLayouts.KeyboardIdentifier keyboardIdentifier, out UnityEngine.KeyCode outVal) {
        // Assigned first because an out parameter must be set on every path.
        outVal = KeyCode.None;

        Dictionary<int, KeyCode> mappings;

        // Try to match keyboard layout
        if(!secondaryKeyCodeMappings.TryGetValue((int)keyboardIdentifier, out mappings)) {
            // Layouts without their own table use the US English table.
            mappings = secondaryKeyCodeMappings[(int)KeyboardLayouts.KeyboardIdentifier.United_States_English];
        }

        bool retVal = mappings.TryGetValue((int)vkey, out outVal);

        // If unmapped in this keyboard layout, fallback and try not to miss any input!
        if(!retVal && keyboardIdentifier != KeyboardLayouts.KeyboardIdentifier.United_States_English) {

            // Try to match default keyboard layout (US English)
            mappings = secondaryKeyCodeMappings[(int)KeyboardLayouts.KeyboardIdentifier.United_States_English];
            // On a UK layout, Oem7 is not in the UK table, so it falls back to US and gives Quote.
            // On German, Oem5 falls back to Backslash, the same code that German Oem4 gives.
            retVal = mappings.TryGetValue((int)vkey, out outVal);
        }

        return retVal;
    }

    private static bool IsLayoutDependentKey(Keys vkey) {
        // Linear search over the 22 entries of layoutDependentKeys.
        return ArrayTools.Contains<int>(layoutDependentKeys, (int)vkey);
    }

    /// <summary>
    /// Button state for one update loop: buttonValues holds which keys are held, and
    /// buttonsPressedThisFrame keeps presses until the frame's clear.
    /// </summary>
    private class KeyboardLoopData {

        /// <summary>
        /// Matches the most codes TranslateKeys writes for one event: two, for right Alt.
        /// </summary>
        private const int maxKeyCodesPerEvent = 2;

        private readonly UpdateLoopType updateLoop;
        private bool[] buttonValues;
        private bool[] buttonsPressedThisFrame;
        /// <summary>
        /// absFrame of the last clear of pressed flags, so that clear happens at most once per
        /// frame.
        /// </summary>
        private uint lastClearFrame;

        public KeyboardLoopData(UpdateLoopType updateLoop) {
            this.updateLoop = updateLoop;
            buttonValues = new bool[controllerElementCount];
            buttonsPressedThisFrame = new bool[controllerElementCount];
        }

        public void ApplyEvent(RawKeyboardEvent keyEvent) {
            // Fills the static buffer that all instances share, and the codes are used before the
            // next event overwrites them.
            int count = TranslateKeys(keyEvent, tempKeyCodes);
            for(int i = 0; i < count; i++) {
                int keyCode = (int)tempKeyCodes[i];
                // Rejects codes outside the reverse table before indexing into it.
                if(keyCode < 0 || keyCode >= controllerElementIndices.Length) continue;

                KeyState state = keyEvent.State;
                bool isDown = (state == KeyState.KeyFirst || state == KeyState.SystemKeyDown);

                int index = controllerElementIndices[keyCode];
                // KeyCodes with no element are skipped.
                if(index < 0) continue;

                bool wasDown = buttonValues[index];
                buttonValues[index] = isDown;
                // Only a change from up to down marks a press; repeated downs and releases do not.
                if(wasDown || !isDown) continue;

                // Keep presses that are released before the frame is read
                buttonsPressedThisFrame[index] = true;
            }
        }

        public void WriteButtons(ControllerDataUpdater dataUpdater) {
            bool[] values = dataUpdater.buttonValues;
            for(int i = 0; i < controllerElementCount; i++) {
                // Reports held OR pressed, so a key pressed and released between two reads still
                // reads as down once.
                values[i] = buttonValues[i] || buttonsPressedThisFrame[i];
            }
            // Clears the pressed flags after the read, once per absFrame. Presses marked after
            // that clear stay until a clear in a later frame.
            ClearPressedOnNewFrame();
        }

        public void RefreshFrame() {
            ClearPressedOnNewFrame();
        }

        private void ClearPressedOnNewFrame() {
            // Already cleared in this absolute frame, so presses marked since then are kept.
            if(lastClearFrame == ReInput.absFrame) return;
            ClearPressed();
            lastClearFrame = ReInput.absFrame;
        }

        /// <summary>
        /// Drops the pressed flags but keeps held state; the time-scale pause handler also calls
        /// this directly.
        /// </summary>
        public void ClearPressed() {
            Array.Clear(buttonsPressedThisFrame, 0, controllerElementCount);
        }

        /// <summary>
        /// Drops both held and pressed state, as Reset does on focus loss, pause or fewer
        /// keyboards.
        /// </summary>
        public void ClearAll() {
            Array.Clear(buttonValues, 0, controllerElementCount);
            Array.Clear(buttonsPressedThisFrame, 0, controllerElementCount);
        }

        /// <summary>
        /// Shared by all KeyboardLoopData instances and sized for the two codes right Alt produces.
        /// </summary>
        private static readonly UnityEngine.KeyCode[] tempKeyCodes = new UnityEngine.KeyCode[maxKeyCodesPerEvent];
    }
}
