/*
 * Turns native keyboard state into button values for a fixed 132-button keyboard controller. Key
 * changes arrive either from PollRawKeyboard, which compares a full key-state snapshot against the
 * last known state of each key, or straight through HandleRawKeyEvent. Both paths turn generic
 * Shift, Control and Alt into left or right keys and then send each event to one KeyStateBuffer
 * per configured update loop. Each buffer turns the virtual key into Unity KeyCodes, using
 * per-layout tables for punctuation keys, and finds button indexes through a static lookup table.
 * UpdateInputData reads the current loop's buffer, while ReInput event handlers clear or publish
 * buffers on focus loss, pauses and the end of each update, all under _lockObject.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Globalization;
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Libraries.SharpDX.RawInput;
using Keys = Rewired.Libraries.SharpDX.Windows.Forms.Keys; // This is just an enumeration; it doesn't actually use any other functionality in that namespace

internal class UnifiedKeyboardSource : IDisposable, IUnifiedKeyboardSource {
    /// <summary>
    /// keyCount is the number of buttons reported and the length of each buffer's arrays;
    /// keyStateCount is the size of the native key-state snapshot, one byte per virtual key code
    /// from 0 to 255.
    /// </summary>
    private const int keyCount = 132;
    private const int keyStateCount = 256;

    #region Variables

    private readonly object _lockObject = new object();

    /// <summary>
    /// Last known down state, indexed by virtual key code; PollRawKeyboard compares against it so
    /// only changes become events, and HandleRawKeyEvent keeps it current.
    /// </summary>
    private bool[] _keyValues = new bool[256];

    /// <summary>
    /// One reusable event object that PollRawKeyboard clears and refills for each key change
    /// instead of allocating a new one.
    /// </summary>
    private readonly KeyboardEventQueue _keyboardDataMap = new KeyboardEventQueue();

    /// <summary>
    /// One KeyStateBuffer per update loop in the setting; every event goes to all of them, and
    /// reads come from the current one.
    /// </summary>
    private UpdateLoopDataSet<KeyStateBuffer> _dataSet;
    private HardwareControllerMap_Game _hardwareControllerMap;

    /// <summary>
    /// Cached result of ReInput.IsInputAllowed, refreshed on each poll, focus change and time-scale
    /// pause, and checked first by HandleRawKeyEvent.
    /// </summary>
    private bool _isInputAllowed;
    /// <summary>
    /// Keyboard device count from the last UpdateSourceCount call; only the change in it is used,
    /// by OnPauseChanged.
    /// </summary>
    private int _sourceCount;
    private bool _isDisposed;

    /// <summary>
    /// lookupTable maps a KeyCode's int value to a button index, or to -1 for values that are not
    /// buttons; maxKeyValue is the largest value it covers.
    /// </summary>
    private static readonly int[] lookupTable;
    private static readonly int maxKeyValue;

    /// <summary>
    /// Layout handle and identifier last resolved by GetKeyboard, so the layout name is read again
    /// only when the handle changes.
    /// </summary>
    private static IntPtr _cachedActiveLayout;
    private static KeyboardIdentifiers.KeyboardIdentifier _cachedKeyboardIdentifier = KeyboardIdentifiers.KeyboardIdentifier.United_States_English;
    /// <summary>
    /// Every value of the identifier enum, searched by GetKeyboard before it accepts a parsed
    /// layout id.
    /// </summary>
    private static readonly int[] validKeyboardIds = (int[])Enum.GetValues(typeof(KeyboardIdentifiers.KeyboardIdentifier));

    /// <summary>
    /// Per-layout overrides from virtual key code to KeyCode, keyed by layout id; mapKey falls back
    /// to the English (United States) entry when a layout or a key is missing.
    /// </summary>
    private static Dictionary<int, Dictionary<int, KeyCode>> keyboardOverrideMap = new Dictionary<int, Dictionary<int, KeyCode>>() {
        { 1033, new Dictionary<int, KeyCode>() { // English (United States)
            { 222, KeyCode.Quote },
            { 188, KeyCode.Comma },
            { 189, KeyCode.Minus },
            { 190, KeyCode.Period },
            { 191, KeyCode.Slash },
            { 186, KeyCode.Semicolon },
            { 187, KeyCode.Equals },
            { 219, KeyCode.LeftBracket },
            { 220, KeyCode.Backslash },
            { 221, KeyCode.RightBracket },
            { 192, KeyCode.BackQuote },
            { 223, KeyCode.BackQuote }
        } },
        { 2057, new Dictionary<int, KeyCode>() { // English (United Kingdom)
            { 223, KeyCode.BackQuote },
            { 192, KeyCode.Quote }
        } },
        { 1106, new Dictionary<int, KeyCode>() { // Welsh
            { 223, KeyCode.BackQuote },
            { 192, KeyCode.Quote }
        } },
        { 1031, new Dictionary<int, KeyCode>() { // German
            { 219, KeyCode.Backslash },
            { 221, KeyCode.BackQuote }
        } }
    };

    /// <summary>
    /// Virtual key codes whose KeyCode depends on the layout; IsFlagKey only tests membership, so
    /// order and repeats make no difference.
    /// </summary>
    private static readonly int[] _diTranslateFlags = new int[] { 186, 191, 192, 219, 220, 221, 222, 223, 226, 226, 254, 221, 188, 189, 219, 190, 220, 187, 191, 222, 186, 192 };

    #endregion

    #region Constructors

    /// <summary>
    /// Builds the lookup table once. Example: if the key values were {8, 9, 13}, maxKeyValue would
    /// be 13 and the table length 14. Entries 8, 9 and 13 would hold 0, 1 and 2, and every other
    /// entry -1. If a value appeared twice, the later index would win.
    /// </summary>
    static UnifiedKeyboardSource() {
        int[] keyValues = Consts._keyboardKeyValues;
        for(int i = 0; i < keyValues.Length; i++) {
            if(keyValues[i] > maxKeyValue) maxKeyValue = keyValues[i];
        }

        // Maps a key code to its button index
        lookupTable = new int[maxKeyValue + 1];
        ArrayTools.Fill<int>(lookupTable, -1);
        for(int i = 0; i < keyValues.Length; i++) {
            lookupTable[keyValues[i]] = i;
        }
    }

    public UnifiedKeyboardSource(UpdateLoopSetting updateLoopSetting) {
        // Sets the starting device count, so later OnPauseChanged calls measure change from it.
        UpdateSourceCount();

        // Initialize data set
        _dataSet = new UpdateLoopDataSet<KeyStateBuffer>(updateLoopSetting); // initialize all data sets
        // The pooled list goes back to the pool when the using block ends; buffer i is built for
        // the i-th loop type produced from the setting and stored in slot i.
        using(var updateLoops = TempListPool.GetTList<UpdateLoopType>(3)) {
            var _updateLoops = updateLoops.list;
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, _updateLoops);
            for(int i = 0; i < _updateLoops.Count; i++) {
                _dataSet[i] = new KeyStateBuffer(_updateLoops[i]);
            }
        }

        // Starting value; the handlers subscribed below keep it current.
        _isInputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        // ReleaseResources removes these four subscriptions; until then the ReInput events hold a
        // reference to this instance.
        ReInput.ApplicationFocusChangedEvent += ReInput_ApplicationFocusChangedEvent;
        ReInput.EditorPauseChangedEvent += EditorPauseHandler;
#pragma warning disable 0618
        ReInput.UpdateEndedEvent += ReInput_UpdateEndedEvent;
#pragma warning restore 0618
        ReInput.TimeScalePauseChangedEvent += ReInput_TimeScalePauseChangedEvent;
    }

    #endregion

    #region Publics Methods

    #region Methods

    /// <summary>
    /// Polling path: point the data set at the loop being polled, refresh permission, snapshot all
    /// 256 key states and send each change to HandleRawKeyEvent as a synthetic event with no scan
    /// code.
    /// </summary>
    public void PollRawKeyboard(UpdateLoopType updateLoop) {
        _dataSet.SetUpdateLoop(updateLoop);
        _isInputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);

        unsafe {
            lock(_lockObject) {
                try {

                    // The stack buffer lives until the method returns. If GetKeyboardState returns
                    // false, no event is sent for this poll.
                    byte* array = stackalloc byte[keyStateCount]; // allocate array on stack
                    if(NativeKeyboardApi.GetKeyboardState((IntPtr)array)) {

                        // Handle all possible keycodes

                        for(int i = 0; i < keyStateCount; i++) {
                            // The loop still visits the separate left and right codes for these
                            // modifiers, so those keys are reported through them.
                            switch((Keys)i) {

                                // Skip mouse buttons and modifiers that don't tell left from right

                                case Keys.LButton:
                                case Keys.RButton:
                                case Keys.MButton:
                                case Keys.XButton1:
                                case Keys.XButton2:
                                case Keys.ShiftKey:
                                case Keys.ControlKey:
                                case Keys.Menu:
                                    continue;
                            }

                            // The high bit of each byte marks a key as down. A key already
                            // recorded in that state is skipped, so only changes produce events.
                            bool isDown = (array[i] & 0x80) != 0;
                            if(isDown) {
                                if(_keyValues[i]) continue; // already down
                                // With makeCode 0 and no E0 flag, TranslateToKeyCodes reports any
                                // Return from this path as the main Return key.
                                _keyboardDataMap.Clear();
                                _keyboardDataMap.eventTime = ReInput.realTime;
                                _keyboardDataMap.messageHandle = IntPtr.Zero;
                                _keyboardDataMap.virtualKey = (Keys)i;
                                _keyboardDataMap.makeCode = 0;
                                _keyboardDataMap.scanCodeFlags = ScanCodeFlags.Make;
                                _keyboardDataMap.keyState = KeyState.KeyDown;
                                _keyboardDataMap.extraInformation = 0;
                            } else {
                                if(!_keyValues[i]) continue; // already up
                                _keyboardDataMap.Clear();
                                _keyboardDataMap.eventTime = ReInput.realTime;
                                _keyboardDataMap.messageHandle = IntPtr.Zero;
                                _keyboardDataMap.virtualKey = (Keys)i;
                                _keyboardDataMap.makeCode = 0;
                                _keyboardDataMap.scanCodeFlags = ScanCodeFlags.Break;
                                _keyboardDataMap.keyState = KeyState.KeyUp;
                                _keyboardDataMap.extraInformation = 0;
                            }
                            // HandleRawKeyEvent takes the same lock again; a C# lock can be
                            // re-entered by the thread that holds it, so this does not block.
                            HandleRawKeyEvent(_keyboardDataMap);
                        }
                    }
                } catch {
                    // ignore any runtime exceptions that might occur
                }
            }
        }
    }

    /// <summary>
    /// Entry point for raw and polled events alike. Generic Shift, Control and Alt are first
    /// rewritten to a side-specific key. Then _keyValues and every buffer are updated under the
    /// lock. Nothing happens while input is not allowed.
    /// </summary>
    public void HandleRawKeyEvent(KeyboardEventQueue keyboardMap) {
        if(!_isInputAllowed) return;

        switch(keyboardMap.virtualKey) {
            case Keys.ShiftKey: {
                    // map the scan code to determine if it's left or right
                    keyboardMap.virtualKey = (Keys)NativeKeyboardApi.MapVirtualKey((uint)keyboardMap.makeCode, KeyboardIdentifiers.scanCodeToVirtualKeyMapType);
                    if(keyboardMap.virtualKey == Keys.LShiftKey || keyboardMap.virtualKey == Keys.RShiftKey) break;

                    // The scan code did not tell which shift key it was, so check the key states
                    bool isDown;
                    // KeyDown, SystemKeyDown and KeyLast count as a press here.
                    switch(keyboardMap.keyState) {
                        case KeyState.KeyDown:
                        case KeyState.SystemKeyDown:
                        case KeyState.KeyLast:
                            isDown = true;
                            break;
                        default:
                            isDown = false;
                            break;
                    }

                    // GetKeyState with the 0x8000 bit gives each side's state; it is used only in
                    // the release path below.
                    bool leftDown = (NativeKeyboardApi.GetKeyState((int)Keys.LShiftKey) & 0x8000) != 0;
                    bool rightDown = (NativeKeyboardApi.GetKeyState((int)Keys.RShiftKey) & 0x8000) != 0;

                    if(isDown) {
                        // On a press, the asynchronous state shows which physical shift keys are
                        // down now. Each one gets its own recursive event, which skips this case
                        // because its key is already side-specific. If neither reads as down, the
                        // press is dropped.
                        bool leftPressed = (NativeKeyboardApi.GetAsyncKeyState((int)Keys.LShiftKey) & 0x8000) != 0;
                        bool rightPressed = (NativeKeyboardApi.GetAsyncKeyState((int)Keys.RShiftKey) & 0x8000) != 0;
                        if(leftPressed) {
                            keyboardMap.virtualKey = Keys.LShiftKey;
                            HandleRawKeyEvent(keyboardMap);
                        }
                        if(rightPressed) {
                            keyboardMap.virtualKey = Keys.RShiftKey;
                            HandleRawKeyEvent(keyboardMap);
                        }
                        return;
                    }

                    // If both sides still read as down, nothing was released, so the event is
                    // dropped.
                    if(leftDown && rightDown) return;
                    // The released side is whichever still reads as up; the event is re-labelled
                    // as that side so the side still down keeps its buffered state.
                    if(leftDown) {
                        keyboardMap.virtualKey = Keys.RShiftKey;
                    } else if(rightDown) {
                        keyboardMap.virtualKey = Keys.LShiftKey;
                    } else { // release both
                        keyboardMap.virtualKey = Keys.LShiftKey;
                        HandleRawKeyEvent(keyboardMap);
                        keyboardMap.virtualKey = Keys.RShiftKey;
                        HandleRawKeyEvent(keyboardMap);
                        return;
                    }
                }
                break;
            case Keys.ControlKey: { // check the scan code to determine if it's left or right
                    Keys mappedKey = (Keys)NativeKeyboardApi.MapVirtualKey((uint)keyboardMap.makeCode, KeyboardIdentifiers.scanCodeToVirtualKeyMapType);
                    // If the scan code maps to neither control key, the event is dropped entirely.
                    // Otherwise the E0 prefix selects right Control and its absence left Control.
                    if(mappedKey != Keys.LControlKey && mappedKey != Keys.RControlKey) return;
                    keyboardMap.virtualKey = ((keyboardMap.scanCodeFlags & ScanCodeFlags.E0) != 0) ? Keys.RControlKey : Keys.LControlKey;
                }
                break;
            case Keys.Menu: // check the scan code to determine if it's left or right
                // Alt has no mapping check: the E0 prefix gives right Alt, and no prefix gives
                // left Alt.
                keyboardMap.virtualKey = ((keyboardMap.scanCodeFlags & ScanCodeFlags.E0) != 0) ? Keys.RMenu : Keys.LMenu;
                break;
        }

        lock(_lockObject) {
            int count;
            // Down states set the key to true, and every other state sets it to false. Both
            // branches send the same event to every buffer, so each update loop sees it.
            switch(keyboardMap.keyState) {
                case KeyState.KeyDown:
                case KeyState.SystemKeyDown:
                    // The index is the virtual key code, which must be below 256 to fit
                    // _keyValues.
                    _keyValues[(int)keyboardMap.virtualKey] = true;
                    // Multicaster
                    count = _dataSet.Count;
                    for(int i = 0; i < count; i++) {
                        _dataSet[i].BufferKeyEvent(keyboardMap);
                    }
                    break;
                default:
                    _keyValues[(int)keyboardMap.virtualKey] = false;
                    // Multicaster
                    count = _dataSet.Count;
                    for(int i = 0; i < count; i++) {
                        _dataSet[i].BufferKeyEvent(keyboardMap);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Clears every buffer on any editor pause change, whether pausing or resuming.
    /// </summary>
    public void OnEditorPauseChanged(bool isPaused) {
        ClearAllData();
    }

    /// <summary>
    /// Recounts keyboards and clears buffered state only when the count fell. Example: going from 2
    /// devices to 1 gives -1 and clears; going from 1 to 1 gives 0 and keeps state.
    /// </summary>
    public void OnPauseChanged(bool isPaused) {
        int change = UpdateSourceCount();
        if(change < 0) {
            ClearAllData();
        }
    }

    #endregion

    #region IUnifiedKeyboardSource Interface Members

    public InputSource Source {
        get { return (InputSource)5; }
    }

    /// <summary>
    /// The Unified Keyboard hardware is a fixed-size grid of buttons. The map does not change,
    /// so it can safely be shared between keyboard instances.
    /// </summary>
    public HardwareControllerMap_Game HardwareMap {
        get {
            // Built on first access and cached in this instance's field.
            if(_hardwareControllerMap == null) _hardwareControllerMap = CreateHardwareControllerMapGame();
            return _hardwareControllerMap;
        }
    }

    /// <summary>
    /// This source supports 132 buttons.
    /// </summary>
    public int ButtonCount {
        get { return keyCount; }
    }

    /// <summary>
    /// Get all current raw values from the keys
    /// </summary>
    /// <param name="dataUpdater"></param>
    public void UpdateInputData(ControllerDataUpdater dataUpdater) {
        // Reads the current loop's buffer; the copy also publishes it, clearing first-press flags
        // at most once per frame.
        lock(_lockObject) {
            _dataSet.Current.CopyButtonValues(dataUpdater);
        }
    }

    /// <summary>
    /// Clears the state of the keyboard input source.
    /// </summary>
    public void Clear() {
        ClearAllData();
    }

    #endregion

    #endregion

    #region Private Methods

    /// <summary>
    /// Returns the new count minus the previous one. When the device count cannot be read, one
    /// keyboard is assumed.
    /// </summary>
    private int UpdateSourceCount() {
        int previousCount = _sourceCount;
        int count;
        if(RawInputSource.TryGetDeviceCount(JoystickDeviceKind.Keyboard, out count)) {
            _sourceCount = count;
        } else {
            _sourceCount = 1;
        }
        return _sourceCount - previousCount;
    }

    /// <summary>
    /// Refreshes permission on every focus change. On losing focus, it clears buffered keys only
    /// when keyboard input is no longer allowed.
    /// </summary>
    private void ReInput_ApplicationFocusChangedEvent(bool hasFocus) {
        _isInputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        if(hasFocus) return;
        if(!_isInputAllowed) ClearAllData();
    }

    private void EditorPauseHandler(bool isPaused) {
    }

    /// <summary>
    /// Acts only when FixedUpdate is among the configured loops; it then drops the fixed-update
    /// buffer's first-press flags but keeps held keys.
    /// </summary>
    private void ReInput_TimeScalePauseChangedEvent(bool isPaused) {
        if((ReInput.configVars.updateLoop & UpdateLoopSetting.FixedUpdate) == 0) return;
        _isInputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        lock(_lockObject) {
            _dataSet[_dataSet.fixedUpdateSetIndex].ClearPendingStates();
        }
    }

    /// <summary>
    /// At the end of each update loop, publishes that loop's buffer, so its first-press flags stay
    /// until the frame advances.
    /// </summary>
    private void ReInput_UpdateEndedEvent(UpdateLoopType updateLoop) {
        lock(_lockObject) {
            _dataSet.Get(updateLoop).RefreshFrame();
        }
    }

    /// <summary>
    /// Clears held and first-press state in every buffer.
    /// </summary>
    private void ClearAllData() {
        lock(_lockObject) {
            int count = _dataSet.Count;
            for(int i = 0; i < count; i++) {
                _dataSet[i].ResetBufferedStates();
            }
        }
    }

    #region Unified Only Methods

    /// <summary>
    /// Builds 132 button elements whose ids equal their indexes and whose names come from
    /// Consts.keyboardKeyNames. The map has no axes and a null POV list.
    /// </summary>
    private static HardwareControllerMap_Game CreateHardwareControllerMapGame() {

        var elements = new ControllerElementIdentifier[keyCount];
        for(int i = 0; i < elements.Length; i++) {
            elements[i] = new ControllerElementIdentifier(i, Consts.keyboardKeyNames[i], Consts.keyboardKeyNames[i], string.Empty, ControllerElementType.Button, true);
        }

        var buttonIdentifierIds = new int[keyCount];
        for(int i = 0; i < buttonIdentifierIds.Length; i++) {
            buttonIdentifierIds[i] = elements[i].id;
        }

        var buttons = new HardwareButtonInfo[keyCount];
        for(int i = 0; i < buttons.Length; i++) {
            buttons[i] = new HardwareButtonInfo();
        }

        // Create an instance of the Game Controller Map
        return new HardwareControllerMap_Game(
            "Keyboard", new HardwareControllerMapIdentifier(), elements, buttonIdentifierIds,
            new int[0], new AxisCalibrationData[0],
            new AxisRange[0], new HardwareAxisInfo[0], // Axes
            buttons, null // Buttons and POVs
        );
    }

    #endregion

    #endregion

    #region Unmanaged Implementation

    /// <summary>
    /// Writes the KeyCodes for one event into keys and returns how many it wrote: 0 when the
    /// virtual key has no mapping, 2 only for right Alt, otherwise 1. The caller's array must hold
    /// at least 2.
    /// </summary>
    public static int TranslateToKeyCodes(KeyboardEventQueue keyboardMap, KeyCode[] keys) {
        Keys virtualKey = keyboardMap.virtualKey;
        int count = 0;

        KeyboardIdentifiers.KeyboardIdentifier keyboardID = GetKeyboard();

        // Keys that depend on the keyboard layout
        if(IsFlagKey(virtualKey)) {
            KeyCode key;
            if(mapKey(virtualKey, keyboardID, out key)) {
                keys[count++] = key;
            }
            return count;
        }

        switch(virtualKey) {
            case Keys.None: keys[count++] = KeyCode.None; break;
            case Keys.Back: keys[count++] = KeyCode.Backspace; break;
            case Keys.Tab: keys[count++] = KeyCode.Tab; break;
            case Keys.Clear: keys[count++] = KeyCode.Clear; break;
            case Keys.Return:
                // The E0 prefix marks keypad Enter; without it the key is the main Return key.
                keys[count++] = ((keyboardMap.scanCodeFlags & ScanCodeFlags.E0) != 0) ? KeyCode.KeypadEnter : KeyCode.Return;
                break;
            case Keys.Pause: keys[count++] = KeyCode.Pause; break;
            case Keys.Capital: keys[count++] = KeyCode.CapsLock; break;
            case Keys.Escape: keys[count++] = KeyCode.Escape; break;
            case Keys.Space: keys[count++] = KeyCode.Space; break;
            case Keys.Prior: keys[count++] = KeyCode.PageUp; break;
            case Keys.Next: keys[count++] = KeyCode.PageDown; break;
            case Keys.End: keys[count++] = KeyCode.End; break;
            case Keys.Home: keys[count++] = KeyCode.Home; break;
            case Keys.Left: keys[count++] = KeyCode.LeftArrow; break;
            case Keys.Up: keys[count++] = KeyCode.UpArrow; break;
            case Keys.Right: keys[count++] = KeyCode.RightArrow; break;
            case Keys.Down: keys[count++] = KeyCode.DownArrow; break;
            case Keys.Print: keys[count++] = KeyCode.Print; break;
            case Keys.Insert: keys[count++] = KeyCode.Insert; break;
            case Keys.Delete: keys[count++] = KeyCode.Delete; break;
            case Keys.Help: keys[count++] = KeyCode.Help; break;
            case Keys.D0: keys[count++] = KeyCode.Alpha0; break;
            case Keys.D1: keys[count++] = KeyCode.Alpha1; break;
            case Keys.D2: keys[count++] = KeyCode.Alpha2; break;
            case Keys.D3: keys[count++] = KeyCode.Alpha3; break;
            case Keys.D4: keys[count++] = KeyCode.Alpha4; break;
            case Keys.D5: keys[count++] = KeyCode.Alpha5; break;
            case Keys.D6: keys[count++] = KeyCode.Alpha6; break;
            case Keys.D7: keys[count++] = KeyCode.Alpha7; break;
            case Keys.D8: keys[count++] = KeyCode.Alpha8; break;
            case Keys.D9: keys[count++] = KeyCode.Alpha9; break;
            case Keys.A: keys[count++] = KeyCode.A; break;
            case Keys.B: keys[count++] = KeyCode.B; break;
            case Keys.C: keys[count++] = KeyCode.C; break;
            case Keys.D: keys[count++] = KeyCode.D; break;
            case Keys.E: keys[count++] = KeyCode.E; break;
            case Keys.F: keys[count++] = KeyCode.F; break;
            case Keys.G: keys[count++] = KeyCode.G; break;
            case Keys.H: keys[count++] = KeyCode.H; break;
            case Keys.I: keys[count++] = KeyCode.I; break;
            case Keys.J: keys[count++] = KeyCode.J; break;
            case Keys.K: keys[count++] = KeyCode.K; break;
            case Keys.L: keys[count++] = KeyCode.L; break;
            case Keys.M: keys[count++] = KeyCode.M; break;
            case Keys.N: keys[count++] = KeyCode.N; break;
            case Keys.O: keys[count++] = KeyCode.O; break;
            case Keys.P: keys[count++] = KeyCode.P; break;
            case Keys.Q: keys[count++] = KeyCode.Q; break;
            case Keys.R: keys[count++] = KeyCode.R; break;
            case Keys.S: keys[count++] = KeyCode.S; break;
            case Keys.T: keys[count++] = KeyCode.T; break;
            case Keys.U: keys[count++] = KeyCode.U; break;
            case Keys.V: keys[count++] = KeyCode.V; break;
            case Keys.W: keys[count++] = KeyCode.W; break;
            case Keys.X: keys[count++] = KeyCode.X; break;
            case Keys.Y: keys[count++] = KeyCode.Y; break;
            case Keys.Z: keys[count++] = KeyCode.Z; break;
            case Keys.LWin: keys[count++] = KeyCode.LeftCommand; break;
            case Keys.RWin: keys[count++] = KeyCode.RightCommand; break;
            case Keys.Apps: keys[count++] = KeyCode.Menu; break;
            case Keys.NumPad0: keys[count++] = KeyCode.Keypad0; break;
            case Keys.NumPad1: keys[count++] = KeyCode.Keypad1; break;
            case Keys.NumPad2: keys[count++] = KeyCode.Keypad2; break;
            case Keys.NumPad3: keys[count++] = KeyCode.Keypad3; break;
            case Keys.NumPad4: keys[count++] = KeyCode.Keypad4; break;
            case Keys.NumPad5: keys[count++] = KeyCode.Keypad5; break;
            case Keys.NumPad6: keys[count++] = KeyCode.Keypad6; break;
            case Keys.NumPad7: keys[count++] = KeyCode.Keypad7; break;
            case Keys.NumPad8: keys[count++] = KeyCode.Keypad8; break;
            case Keys.NumPad9: keys[count++] = KeyCode.Keypad9; break;
            case Keys.Multiply: keys[count++] = KeyCode.KeypadMultiply; break;
            case Keys.Add: keys[count++] = KeyCode.KeypadPlus; break;
            case Keys.Subtract: keys[count++] = KeyCode.KeypadMinus; break;
            case Keys.Decimal: keys[count++] = KeyCode.KeypadPeriod; break;
            case Keys.Divide: keys[count++] = KeyCode.KeypadDivide; break;
            case Keys.F1: keys[count++] = KeyCode.F1; break;
            case Keys.F2: keys[count++] = KeyCode.F2; break;
            case Keys.F3: keys[count++] = KeyCode.F3; break;
            case Keys.F4: keys[count++] = KeyCode.F4; break;
            case Keys.F5: keys[count++] = KeyCode.F5; break;
            case Keys.F6: keys[count++] = KeyCode.F6; break;
            case Keys.F7: keys[count++] = KeyCode.F7; break;
            case Keys.F8: keys[count++] = KeyCode.F8; break;
            case Keys.F9: keys[count++] = KeyCode.F9; break;
            case Keys.F10: keys[count++] = KeyCode.F10; break;
            case Keys.F11: keys[count++] = KeyCode.F11; break;
            case Keys.F12: keys[count++] = KeyCode.F12; break;
            case Keys.F13: keys[count++] = KeyCode.F13; break;
            case Keys.F14: keys[count++] = KeyCode.F14; break;
            case Keys.F15: keys[count++] = KeyCode.F15; break;
            case Keys.NumLock: keys[count++] = KeyCode.Numlock; break;
            case Keys.Scroll: keys[count++] = KeyCode.ScrollLock; break;
            case Keys.LShiftKey: keys[count++] = KeyCode.LeftShift; break;
            case Keys.RShiftKey: keys[count++] = KeyCode.RightShift; break;
            case Keys.LControlKey: keys[count++] = KeyCode.LeftControl; break;
            case Keys.RControlKey: keys[count++] = KeyCode.RightControl; break;
            case Keys.LMenu: keys[count++] = KeyCode.LeftAlt; break;
            case Keys.RMenu:
                // Right Alt reports both AltGr and RightAlt, so both buttons change together.
                keys[count++] = KeyCode.AltGr;
                keys[count++] = KeyCode.RightAlt;
                break;
        }

        return count;
    }

    /// <summary>
    /// Example: with German (1031), key 219 gives Backslash from the German table, while 222 is
    /// missing there and falls back to the English (United States) table, giving Quote. A layout
    /// with no table uses the English one directly. Returns false with KeyCode.None when neither
    /// table has the key.
    /// </summary>
    private static bool mapKey(Keys virtualKey, KeyboardIdentifiers.KeyboardIdentifier keyboardID, out KeyCode key) {
        key = KeyCode.None;
        Dictionary<int, KeyCode> dict;
        if(!keyboardOverrideMap.TryGetValue((int)keyboardID, out dict)) {
            dict = keyboardOverrideMap[(int)KeyboardIdentifiers.KeyboardIdentifier.United_States_English];
        }
        bool result = dict.TryGetValue((int)virtualKey, out key);
        if(!result && keyboardID != KeyboardIdentifiers.KeyboardIdentifier.United_States_English) {
            dict = keyboardOverrideMap[(int)KeyboardIdentifiers.KeyboardIdentifier.United_States_English];
            result = dict.TryGetValue((int)virtualKey, out key);
        }
        return result;
    }

    private static KeyboardIdentifiers.KeyboardIdentifier GetKeyboard() {
        // Argument 0 asks for the current thread's active layout handle.
        IntPtr layout = NativeKeyboardApi.GetKeyboardLayout(0);

        if(layout == _cachedActiveLayout) return _cachedKeyboardIdentifier;

        KeyboardIdentifiers.KeyboardIdentifier ret = KeyboardIdentifiers.KeyboardIdentifier.United_States_English;
        unsafe {
            // 128 bytes hold 64 UTF-16 characters; the layout name is written there and read back
            // as a Unicode string.
            byte* buffer = stackalloc byte[128]; // allocate array on stack
            NativeKeyboardApi.GetKeyboardLayoutName((IntPtr)buffer);
            string keyboardLayout = Marshal.PtrToStringUni((IntPtr)buffer);
            int s;
            // The name is parsed as hex, so hex 409 gives 1033. Only a value that is a member of
            // the enum replaces the English (United States) default; a parse failure or an unknown
            // id keeps the default.
            if(int.TryParse(keyboardLayout, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out s)) {
                int i = ArrayTools.IndexOf(validKeyboardIds, s);
                if(i >= 0) ret = (KeyboardIdentifiers.KeyboardIdentifier)validKeyboardIds[i];
            }
        }

        // The cache is stored even when the default was used, so an unrecognized layout is not
        // read again until the handle changes.
        _cachedActiveLayout = layout;
        _cachedKeyboardIdentifier = ret;

        return ret;
    }

    private static bool IsFlagKey(Keys key) {
        return ArrayTools.Contains(_diTranslateFlags, (int)key);
    }

    #endregion

    #region Private Classes

    /// <summary>
    /// Per-update-loop button state. buttons holds the current down state, and justPressed keeps a
    /// press visible until the buffer is published, so a key pressed and released between two reads
    /// still reads as down once.
    /// </summary>
    private class KeyStateBuffer {

        private const int maxBufferSize = 2;

        private readonly UpdateLoopType updateLoop;
        private bool[] buttons;
        private bool[] justPressed;
        private uint whenLastPublished;

        /// <summary>
        /// Static scratch array sized to the most KeyCodes that TranslateToKeyCodes writes for one
        /// event.
        /// </summary>
        private static readonly KeyCode[] keys = new KeyCode[maxBufferSize]; // max possible size

        public KeyStateBuffer(UpdateLoopType updateLoop) {
            this.updateLoop = updateLoop;
            buttons = new bool[keyCount];
            justPressed = new bool[keyCount];
        }

        public void BufferKeyEvent(KeyboardEventQueue keyboardMap) {
            int count = TranslateToKeyCodes(keyboardMap, keys);
            for(int i = 0; i < count; i++) {
                int key = (int)keys[i];
                // KeyCodes outside the lookup table, or with no button index, are skipped.
                if(key < 0 || key >= lookupTable.Length) continue;

                bool isDown;
                switch(keyboardMap.keyState) {
                    case KeyState.KeyDown:
                    case KeyState.SystemKeyDown:
                        isDown = true;
                        break;
                    default:
                        isDown = false;
                        break;
                }

                int buttonIndex = lookupTable[key];
                if(buttonIndex < 0) continue;
                bool oldState = buttons[buttonIndex];
                buttons[buttonIndex] = isDown; // set stored value
                // justPressed is set only on an up-to-down change; repeated down events while the
                // key is held leave it alone.
                if(oldState || !isDown) continue; // continue if key not down or isn't first press
                justPressed[buttonIndex] = true;
            }
        }

        /// <summary>
        /// Button i reads as down if held or pressed since the last publish. Example: a down then
        /// an up in the same frame leave buttons false and justPressed true, so this read reports
        /// the key down.
        /// </summary>
        public void CopyButtonValues(ControllerDataUpdater dataUpdater) {
            bool[] addressableButtonValues = dataUpdater.buttonValues;

            for(int i = 0; i < keyCount; i++) {
                addressableButtonValues[i] = buttons[i] || justPressed[i];
            }
            PublishBufferedData();
        }

        public void RefreshFrame() {
            PublishBufferedData();
        }

        private void PublishBufferedData() {
            // Runs at most once per absolute frame however many loops or reads call it; later
            // calls in the same frame do nothing, so a press buffered after the first call
            // survives until the next frame.
            if(whenLastPublished == ReInput.absFrame) return;
            ClearPendingStates();
            whenLastPublished = ReInput.absFrame;
        }

        /// <summary>
        /// Drops only the first-press flags; held keys stay down.
        /// </summary>
        public void ClearPendingStates() {
            Array.Clear(justPressed, 0, keyCount);
        }

        /// <summary>
        /// Clears both held and first-press state, as if every key were released.
        /// </summary>
        public void ResetBufferedStates() {
            Array.Clear(buttons, 0, keyCount);
            Array.Clear(justPressed, 0, keyCount);
        }
    }

    #endregion

    #region IDisposable Interface Members

    /// <summary>
    /// The finalizer is suppressed because ReleaseResources has already removed the handlers.
    /// </summary>
    public void Dispose() {
        ReleaseResources(true);
        GC.SuppressFinalize(this);
    }

    ~UnifiedKeyboardSource() {
        ReleaseResources(false);
    }

    /// <summary>
    /// Removes the four handlers added in the constructor; the flag makes any later call, from
    /// Dispose or the finalizer, do nothing.
    /// </summary>
    protected virtual void ReleaseResources(bool disposing) {
        if(_isDisposed) return;

        ReInput.ApplicationFocusChangedEvent -= ReInput_ApplicationFocusChangedEvent;
        ReInput.EditorPauseChangedEvent -= EditorPauseHandler;
#pragma warning disable 0618
        ReInput.UpdateEndedEvent -= ReInput_UpdateEndedEvent;
#pragma warning restore 0618
        ReInput.TimeScalePauseChangedEvent -= ReInput_TimeScalePauseChangedEvent;

        _isDisposed = true;
    }
    #endregion
}
