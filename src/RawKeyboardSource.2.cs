/*
 * Tracks keyboard key state from raw Windows key events and from polled system keyboard state, and
 * exposes it as a controller of keyCount buttons. Events enter through ProcessKeyEvent, either
 * directly or as events that PollKeyboard synthesizes. ProcessKeyEvent resolves generic Shift,
 * Control and Alt into left/right keys, records the virtual-key state and forwards the event to
 * one UpdateLoopData per configured update loop. Each UpdateLoopData turns the virtual key into
 * Unity KeyCodes, using the current keyboard layout for punctuation keys, and then into button
 * indices through a static lookup table. UpdateInputData writes the current loop's buttons out,
 * while focus, pause and update-end events clear or advance per-frame state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Libraries.SharpDX.RawInput;
using Keys = Rewired.Libraries.SharpDX.Windows.Forms.Keys;
using UnityEngine;

#pragma warning disable 0649

/// <summary>
/// Keyboard source fed by raw key events, with left/right modifier resolution and keyboard layout specific keys.
/// </summary>
internal class RawKeyboardSource : IDisposable, IUnifiedKeyboardSource {

    /// <summary>
    /// Number of buttons this source exposes: it sizes every per-loop array, ElementCount and the
    /// default map, so Consts.keyboardKeyNames must hold at least this many names.
    /// </summary>
    private const int keyCount = 132;

    /// <summary>
    /// Maps a Unity KeyCode value to a button index, or -1 when the code is not in
    /// Consts._keyboardKeyValues; if the value at position 5 of that list is v, entry v holds 5.
    /// </summary>
    private static readonly int[] _keyCodeToElementIndex;
    /// <summary>
    /// Largest value in Consts._keyboardKeyValues, found in the static constructor and used to size
    /// the lookup table.
    /// </summary>
    private static readonly int _maxKeyCodeValue;

    /// <summary>
    /// Layout handle seen on the last GetKeyboardIdentifier call; while the handle is unchanged the
    /// cached identifier is returned without reading the layout name again.
    /// </summary>
    private static IntPtr _lastKeyboardLayout;
    /// <summary>
    /// Cached identifier for _lastKeyboardLayout, and the result whenever the layout name cannot be
    /// parsed or matched.
    /// </summary>
    private static KeyboardLayoutIds.KeyboardIdentifier _keyboardIdentifier = KeyboardLayoutIds.KeyboardIdentifier.United_States_English;

    /// <summary>
    /// Every defined identifier value, used to accept a parsed layout number only if the enum
    /// defines it.
    /// </summary>
    private static readonly int[] _keyboardIdentifierValues = (int[])Enum.GetValues(typeof(KeyboardLayoutIds.KeyboardIdentifier));

    /// <summary>
    /// Per-layout maps from virtual-key value to KeyCode for layout-dependent keys. The United
    /// States English entry serves as the fallback table, and the other entries list only the keys
    /// they change. For example, under 1031 the value 221 gives BackQuote, while 222 is absent
    /// there and falls back to Quote.
    /// </summary>
    private static Dictionary<int, Dictionary<int, KeyCode>> _languageKeyMaps = new Dictionary<int, Dictionary<int, KeyCode>>() {
        { (int)KeyboardLayoutIds.KeyboardIdentifier.United_States_English, new Dictionary<int, KeyCode>() {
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

        { 2057, new Dictionary<int, KeyCode>() {
            { 223, KeyCode.BackQuote },
            { 192, KeyCode.Quote }
        } },

        { 1106, new Dictionary<int, KeyCode>() {
            { 223, KeyCode.BackQuote },
            { 192, KeyCode.Quote }
        } },

        { 1031, new Dictionary<int, KeyCode>() {
            { 219, KeyCode.Backslash },
            { 221, KeyCode.BackQuote }
        } },
    };
    /// <summary>
    /// Keys in this list bypass the fixed switch in TranslateToKeyCodes and go only through the
    /// layout maps, so a listed value with no map entry in either the current layout or United
    /// States English, such as 226 or 254, yields no key codes at all; repeated values do not
    /// change the Contains check.
    /// </summary>
    private static readonly int[] _allKeyboardKeyInputSourceMapValues = new int[]{ // Virtual keys whose meaning depends on the keyboard layout
                                           186, 191, 192, 219, 220, 221, 222, 223, 226,
                                           226, 254, 221,
                                           221, 188, 189, 219, 190, 220, 187, 191, 222, 186, 192,
                                         };

    /// <summary>
    /// Lock taken around key-state writes and per-loop data; Monitor locks are reentrant, so the
    /// nested lock when PollKeyboard calls ProcessKeyEvent does not block.
    /// </summary>
    private readonly object _syncRoot = new object();
    /// <summary>
    /// Last known down state per virtual-key value (0–255); PollKeyboard compares the system state
    /// against it to decide which events to synthesize.
    /// </summary>
    private bool[] _keys = new bool[256];
    /// <summary>
    /// Single event object reused for every synthesized event; it is reset before each use.
    /// </summary>
    private readonly RawKeyEvent _keyEvent = new RawKeyEvent();
    /// <summary>
    /// One UpdateLoopData per configured update loop; Current is the one last chosen by
    /// SetUpdateLoop.
    /// </summary>
    private UpdateLoopDataSet<UpdateLoopData> _data;
    private HardwareControllerMap_Game _mapDefaultGame;
    /// <summary>
    /// When false, ProcessKeyEvent drops events before any state changes.
    /// </summary>
    private bool _inputAllowed;
    /// <summary>
    /// Keyboard count from the last UpdateActiveSourceCount call; OnResumed compares against it.
    /// </summary>
    private int _totalActiveSourceCount;
    private bool _disposed;

    public InputSource Source { get { return (InputSource)5; } }
    /// <summary>
    /// Built on first access and then reused.
    /// </summary>
    public HardwareControllerMap_Game ControllerMap { get { if(_mapDefaultGame == null) _mapDefaultGame = RawKeyboardSource.CreateMapDefaultGame(); return _mapDefaultGame; } }
    public int ElementCount { get { return keyCount; } }
    public Controller.Extension ControllerExtension { get { return null; } }

    static RawKeyboardSource() {
        int[] keyValues = Consts._keyboardKeyValues;
        int count = keyValues.Length;
        for(int i = 0; i < count; i++) {
            if(keyValues[i] > _maxKeyCodeValue) _maxKeyCodeValue = keyValues[i];
        }

        // Sizing the table to the largest value plus one lets every listed value index it
        // directly, and -1 marks the gaps; if a value appeared twice, the later position would
        // win.
        _keyCodeToElementIndex = new int[_maxKeyCodeValue + 1];
        ArrayTools.Fill(_keyCodeToElementIndex, -1);
        for(int i = 0; i < count; i++) {
            _keyCodeToElementIndex[keyValues[i]] = i;
        }
    }

    /// <summary>
    /// Records the baseline keyboard count first, so a later OnResumed measures its change from
    /// here, then creates the per-loop data in the order EnumConverter.ToUpdateLoopTypes lists the
    /// loops.
    /// </summary>
    public RawKeyboardSource(UpdateLoopSetting updateLoopSetting) {
        UpdateActiveSourceCount();
        _data = new UpdateLoopDataSet<UpdateLoopData>(updateLoopSetting);
        // The pooled list is returned when the using block ends; loop i of the list becomes
        // _data[i].
        using(var updateTypes = TempListPool.GetTList<UpdateLoopType>(3)) {
            List<UpdateLoopType> updateTypesList = updateTypes.list;
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, updateTypesList);
            for(int i = 0; i < updateTypesList.Count; i++) {
                _data[i] = new UpdateLoopData(updateTypesList[i]);
            }
        }
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        // These four subscriptions are removed again in Dispose7.
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        ReInput.UpdateEndedEvent += OnUpdateEnded;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
    }

    /// <summary>
    /// Selects the loop whose data UpdateInputData will write, refreshes whether input is allowed,
    /// then resynchronizes against the system keyboard state.
    /// </summary>
    public unsafe void PollKeyboard(UpdateLoopType updateLoop) {
        _data.SetUpdateLoop(updateLoop);
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        lock(_syncRoot) {
            try {
                // One byte per virtual key, as GetKeyboardState fills it.
                byte* keyboardState = stackalloc byte[256];

                // If the call fails, no resynchronization happens on this poll.
                if(NativeInput.GetKeyboardState((IntPtr)keyboardState)) {

                    // Synchronize with the system keyboard state so missed key events are corrected
                    for(int i = 0; i < 256; i++) {
                        // Generic modifiers are skipped here because their left/right variants
                        // have their own virtual keys and are compared separately.
                        switch((Keys)i) {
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
                                continue; // mouse buttons and generic modifiers are not keyboard keys
                        }

                        // The high bit of each byte marks the key as down. Only a difference from
                        // _keys produces an event, with scan code 0 and no E0 flag. While input is
                        // not allowed, ProcessKeyEvent returns before updating _keys, so the same
                        // differences are synthesized again on later polls.
                        if((keyboardState[i] & 128) != 0) { // key is down
                            if(this._keys[i]) continue; // key was down previously
                            this._keyEvent.Reset();
                            this._keyEvent.Timestamp = ReInput.realTime;
                            this._keyEvent.DeviceHandle = IntPtr.Zero;
                            this._keyEvent.VKey = (Keys)i;
                            this._keyEvent.ScanCode = 0;
                            this._keyEvent.Flags = ScanCodeFlags.Make;
                            this._keyEvent.State = KeyState.KeyFirst;
                            this._keyEvent.ExtraInformation = 0;
                            ProcessKeyEvent(this._keyEvent);
                        } else { // key is up
                            if(!(this._keys[i])) continue; // key was up previously
                            this._keyEvent.Reset();
                            this._keyEvent.Timestamp = ReInput.realTime;
                            this._keyEvent.DeviceHandle = IntPtr.Zero;
                            this._keyEvent.VKey = (Keys)i;
                            this._keyEvent.ScanCode = 0;
                            this._keyEvent.Flags = ScanCodeFlags.Break;
                            this._keyEvent.State = KeyState.KeyUp;
                            this._keyEvent.ExtraInformation = 0;
                            ProcessKeyEvent(this._keyEvent);
                        }
                    }
                }
            } catch {
            }
        }
    }

    /// <summary>
    /// Changes keyEvent.VKey in place, so the caller's event object holds the resolved key
    /// afterwards. The recursive calls always pass a left/right key, which none of the switch cases
    /// match, so recursion goes only one level deep.
    /// </summary>
    public void ProcessKeyEvent(RawKeyEvent keyEvent) {
        if(!this._inputAllowed) return;

        // Fix Keys (Shift/Alt/Control are only Forms generic values and don't handle left/right)
        switch(keyEvent.VKey) {
            case Keys.ShiftKey: {
                    // With MapVscToVkEx the scan code is translated to a side-specific virtual
                    // key; when that yields left or right Shift, the event continues with it.
                    keyEvent.VKey = (Keys)NativeInput.MapVirtualKey((uint)keyEvent.ScanCode, KeyboardLayoutIds.MapVscToVkEx);
                    if(keyEvent.VKey == Keys.LShiftKey || keyEvent.VKey == Keys.RShiftKey) break;

                    // The scan code did not identify the side, so use the system key states
                    KeyState state = keyEvent.State;
                    // KeyLast counts as down here, although the recording step further down treats
                    // only KeyFirst and SystemKeyDown as down.
                    bool isDown = state == KeyState.KeyFirst || state == KeyState.SystemKeyDown || state == KeyState.KeyLast;
                    // GetKeyState reports the thread's key state, and bit 0x8000 set means the key
                    // is down.
                    bool leftDown = (NativeInput.GetKeyState((int)Keys.LShiftKey) & 0x8000) != 0;
                    bool rightDown = (NativeInput.GetKeyState((int)Keys.RShiftKey) & 0x8000) != 0;

                    // On a press, the asynchronous state shows which physical Shift keys are down
                    // right now, and one event is sent per side that is down; if neither reads as
                    // down, nothing is recorded.
                    if(isDown) {
                        bool leftAsyncDown = (NativeInput.GetAsyncKeyState((int)Keys.LShiftKey) & 0x8000) != 0;
                        bool rightAsyncDown = (NativeInput.GetAsyncKeyState((int)Keys.RShiftKey) & 0x8000) != 0;
                        if(leftAsyncDown) {
                            keyEvent.VKey = Keys.LShiftKey;
                            ProcessKeyEvent(keyEvent);
                        }
                        if(rightAsyncDown) {
                            keyEvent.VKey = Keys.RShiftKey;
                            ProcessKeyEvent(keyEvent);
                        }
                        return;
                    }

                    // For a release, a side still held is not the one released. For example, with
                    // left Shift held, releasing right Shift makes leftDown true, so the event
                    // becomes RShiftKey. If both are still held, the release is ignored.
                    if(leftDown && rightDown) return;
                    if(leftDown) {
                        keyEvent.VKey = Keys.RShiftKey;
                    } else if(rightDown) {
                        keyEvent.VKey = Keys.LShiftKey;
                    } else { // neither side is held, release both
                        keyEvent.VKey = Keys.LShiftKey;
                        ProcessKeyEvent(keyEvent);
                        keyEvent.VKey = Keys.RShiftKey;
                        ProcessKeyEvent(keyEvent);
                        return;
                    }
                    break;
                }
            case Keys.ControlKey: {
                    // A Control event whose scan code does not map to a left or right Control key
                    // is dropped entirely; otherwise the E0 prefix flag marks the right key.
                    Keys mappedKey = (Keys)NativeInput.MapVirtualKey((uint)keyEvent.ScanCode, KeyboardLayoutIds.MapVscToVkEx);
                    if(mappedKey != Keys.LControlKey && mappedKey != Keys.RControlKey) return;
                    keyEvent.VKey = (keyEvent.Flags & ScanCodeFlags.E0) != 0 ? Keys.RControlKey : Keys.LControlKey;
                    break;
                }
            case Keys.Menu: // Alt
                // Alt is resolved by the E0 prefix flag alone: set means right Alt, clear means
                // left.
                keyEvent.VKey = (keyEvent.Flags & ScanCodeFlags.E0) != 0 ? Keys.RMenu : Keys.LMenu;
                break;
        }

        // Only KeyFirst and SystemKeyDown mark the key as down; any other state marks it up, and
        // every loop's data receives the same event.
        lock(_syncRoot) {
            KeyState keyState = keyEvent.State;
            _keys[(int)keyEvent.VKey] = keyState == KeyState.KeyFirst || keyState == KeyState.SystemKeyDown;
            int count = _data.Count;
            for(int i = 0; i < count; i++) {
                _data[i].ApplyKeyEvent(keyEvent);
            }
        }
    }

    /// <summary>
    /// Any pause change, whichever way, drops all held and latched keys.
    /// </summary>
    public void OnPauseStateChanged(bool state) {
        ClearAllData();
    }

    public void OnResumed(bool state) {
        // Only a drop in keyboard count clears state; an added keyboard keeps the current state.
        int change = UpdateActiveSourceCount();
        if(change < 0) ClearAllData(); // a keyboard was removed
    }

    /// <summary>
    /// Returns new count minus previous count; for example going from 2 keyboards to 1 returns -1.
    /// When the device count is unavailable, the count is set to 1.
    /// </summary>
    private int UpdateActiveSourceCount() {
        int prevCount = _totalActiveSourceCount;
        int newCount;
        if(HidInputSource.TryGetDeviceCount(MouseSettingKeys.KeyboardCount, out newCount)) {
            _totalActiveSourceCount = newCount;
        } else {
            _totalActiveSourceCount = 1; // always assume at least one present
        }
        return _totalActiveSourceCount - prevCount;
    }

    /// <summary>
    /// When focus is lost and input is not allowed, later release events would be dropped by
    /// ProcessKeyEvent, so all key state is cleared here instead.
    /// </summary>
    private void OnApplicationFocusChanged(bool state) {
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        if(state) return;
        if(!_inputAllowed) ClearAllData();
    }
    private void OnEditorPauseChanged(bool state) { }
    /// <summary>
    /// Runs only when the fixed-update loop is configured, and then clears only the press latches
    /// of the fixed-update set; held keys remain.
    /// </summary>
    private void OnTimeScalePauseChanged(bool state) {
        if((ReInput.configVars.updateLoop & UpdateLoopSetting.FixedUpdate) == 0) return;
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        lock(_syncRoot) {
            _data[_data.fixedUpdateSetIndex].ClearPressedThisFrame();
        }
    }
    /// <summary>
    /// Clears the latches of the loop that just ended, at most once per absolute frame.
    /// </summary>
    private void OnUpdateEnded(UpdateLoopType updateLoop) {
        lock(_syncRoot) {
            _data.Get(updateLoop).RefreshFrame();
        }
    }

    private void ClearAllData() {
        lock(_syncRoot) {
            int count = _data.Count;
            for(int i = 0; i < count; i++) {
                _data[i].ClearAll();
            }
        }
    }

    /// <summary>
    /// Writes the set last chosen in PollKeyboard, so PollKeyboard for a loop must run before this
    /// call for that loop's data to be written.
    /// </summary>
    public void UpdateInputData(ControllerDataUpdater dataUpdater) {
        lock(_syncRoot) {
            _data.Current.WriteButtonValues(dataUpdater);
        }
    }

    public void Clear() {
        ClearAllData();
    }

    /// <summary>
    /// Builds a map with one button per key, whose id equals its index and whose names come from
    /// Consts.keyboardKeyNames, plus empty axis data.
    /// </summary>
    private static HardwareControllerMap_Game CreateMapDefaultGame() {
        var allButtons = new ControllerElementIdentifier[keyCount];
        for(int i = 0; i < allButtons.Length; i++) {
            allButtons[i] = new ControllerElementIdentifier(i, Consts.keyboardKeyNames[i], Consts.keyboardKeyNames[i], string.Empty, ControllerElementType.Button, true);
        }

        // Each entry copies the element id, so entry i holds i.
        var keyboardKeyCode = new int[keyCount];
        for(int i = 0; i < keyCount; i++) {
            keyboardKeyCode[i] = allButtons[i].id;
        }

        var hardwareButtonInfo = new HardwareButtonInfo[keyCount];
        for(int i = 0; i < keyCount; i++) {
            hardwareButtonInfo[i] = new HardwareButtonInfo();
        }

        return new HardwareControllerMap_Game(
            "Keyboard",
            new HardwareControllerMapIdentifier(),
            allButtons,
            keyboardKeyCode,
            new int[0],
            new AxisCalibrationData[0],
            new AxisRange[0],
            new HardwareAxisInfo[0],
            hardwareButtonInfo,
            null
        );
    }

    /// <summary>
    /// Unsubscribes from the ReInput events; _disposed makes repeated calls do nothing.
    /// </summary>
    public void Dispose() {
        Dispose7(true);
        System.GC.SuppressFinalize(this);
    }

    ~RawKeyboardSource() {
        Dispose7(false);
    }

    /// <summary>
    /// Both the Dispose and finalizer paths do the same unsubscribing work.
    /// </summary>
    protected virtual void Dispose7(bool disposing) {
        if(this._disposed) return;
        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;
        this._disposed = true;
    }

    /// <summary>
    /// Writes up to two codes into keyCodes and returns how many it wrote, so the array must hold
    /// at least two entries. A key that matches neither the layout list nor a case writes nothing
    /// and returns 0.
    /// </summary>
    public static int TranslateToKeyCodes(RawKeyEvent keyEvent, KeyCode[] keyCodes) {
        Keys key = keyEvent.VKey;
        int count = 0;
        // Looked up on every call, but only re-read from the system when the layout handle
        // changes.
        KeyboardLayoutIds.KeyboardIdentifier keyboardIdentifier = GetKeyboardIdentifier();
        NativeInput.MapVirtualKey((uint)keyEvent.VKey, KeyboardLayoutIds.MapVkToVsc);

        // Keys whose meaning depends on the keyboard layout
        if(GetUnityKeyCodeIsExtraKey(key)) {
            KeyCode unityKeyCode;
            if(GetUnityKeyCode(key, keyboardIdentifier, out unityKeyCode)) keyCodes[count++] = unityKeyCode;
            return count;
        }

        switch(key) {
            case Keys.None: keyCodes[count++] = KeyCode.None; break;
            case Keys.Back: keyCodes[count++] = KeyCode.Backspace; break;
            case Keys.Tab: keyCodes[count++] = KeyCode.Tab; break;
            case Keys.Clear: keyCodes[count++] = KeyCode.Clear; break;
            case Keys.Return:
                // The E0 prefix flag separates the keypad Enter from the main Return key;
                // synthesized events from PollKeyboard carry no E0 flag and so always map to
                // Return.
                if((keyEvent.Flags & ScanCodeFlags.E0) != 0) keyCodes[count++] = KeyCode.KeypadEnter;
                else keyCodes[count++] = KeyCode.Return;
                break;
            case Keys.Pause: keyCodes[count++] = KeyCode.Pause; break;
            case Keys.Capital: keyCodes[count++] = KeyCode.CapsLock; break;
            case Keys.Escape: keyCodes[count++] = KeyCode.Escape; break;
            case Keys.Space: keyCodes[count++] = KeyCode.Space; break;
            case Keys.Prior: keyCodes[count++] = KeyCode.PageUp; break;
            case Keys.Next: keyCodes[count++] = KeyCode.PageDown; break;
            case Keys.End: keyCodes[count++] = KeyCode.End; break;
            case Keys.Home: keyCodes[count++] = KeyCode.Home; break;
            case Keys.Left: keyCodes[count++] = KeyCode.LeftArrow; break;
            case Keys.Up: keyCodes[count++] = KeyCode.UpArrow; break;
            case Keys.Right: keyCodes[count++] = KeyCode.RightArrow; break;
            case Keys.Down: keyCodes[count++] = KeyCode.DownArrow; break;
            case Keys.Print: keyCodes[count++] = KeyCode.Print; break;
            case Keys.Insert: keyCodes[count++] = KeyCode.Insert; break;
            case Keys.Delete: keyCodes[count++] = KeyCode.Delete; break;
            case Keys.Help: keyCodes[count++] = KeyCode.Help; break;
            case Keys.D0: keyCodes[count++] = KeyCode.Alpha0; break;
            case Keys.D1: keyCodes[count++] = KeyCode.Alpha1; break;
            case Keys.D2: keyCodes[count++] = KeyCode.Alpha2; break;
            case Keys.D3: keyCodes[count++] = KeyCode.Alpha3; break;
            case Keys.D4: keyCodes[count++] = KeyCode.Alpha4; break;
            case Keys.D5: keyCodes[count++] = KeyCode.Alpha5; break;
            case Keys.D6: keyCodes[count++] = KeyCode.Alpha6; break;
            case Keys.D7: keyCodes[count++] = KeyCode.Alpha7; break;
            case Keys.D8: keyCodes[count++] = KeyCode.Alpha8; break;
            case Keys.D9: keyCodes[count++] = KeyCode.Alpha9; break;
            case Keys.A: keyCodes[count++] = KeyCode.A; break;
            case Keys.B: keyCodes[count++] = KeyCode.B; break;
            case Keys.C: keyCodes[count++] = KeyCode.C; break;
            case Keys.D: keyCodes[count++] = KeyCode.D; break;
            case Keys.E: keyCodes[count++] = KeyCode.E; break;
            case Keys.F: keyCodes[count++] = KeyCode.F; break;
            case Keys.G: keyCodes[count++] = KeyCode.G; break;
            case Keys.H: keyCodes[count++] = KeyCode.H; break;
            case Keys.I: keyCodes[count++] = KeyCode.I; break;
            case Keys.J: keyCodes[count++] = KeyCode.J; break;
            case Keys.K: keyCodes[count++] = KeyCode.K; break;
            case Keys.L: keyCodes[count++] = KeyCode.L; break;
            case Keys.M: keyCodes[count++] = KeyCode.M; break;
            case Keys.N: keyCodes[count++] = KeyCode.N; break;
            case Keys.O: keyCodes[count++] = KeyCode.O; break;
            case Keys.P: keyCodes[count++] = KeyCode.P; break;
            case Keys.Q: keyCodes[count++] = KeyCode.Q; break;
            case Keys.R: keyCodes[count++] = KeyCode.R; break;
            case Keys.S: keyCodes[count++] = KeyCode.S; break;
            case Keys.T: keyCodes[count++] = KeyCode.T; break;
            case Keys.U: keyCodes[count++] = KeyCode.U; break;
            case Keys.V: keyCodes[count++] = KeyCode.V; break;
            case Keys.W: keyCodes[count++] = KeyCode.W; break;
            case Keys.X: keyCodes[count++] = KeyCode.X; break;
            case Keys.Y: keyCodes[count++] = KeyCode.Y; break;
            case Keys.Z: keyCodes[count++] = KeyCode.Z; break;
            case Keys.LWin: keyCodes[count++] = KeyCode.LeftCommand; break;
            case Keys.RWin: keyCodes[count++] = KeyCode.RightCommand; break;
            case Keys.Apps: keyCodes[count++] = KeyCode.Menu; break;
            case Keys.NumPad0: keyCodes[count++] = KeyCode.Keypad0; break;
            case Keys.NumPad1: keyCodes[count++] = KeyCode.Keypad1; break;
            case Keys.NumPad2: keyCodes[count++] = KeyCode.Keypad2; break;
            case Keys.NumPad3: keyCodes[count++] = KeyCode.Keypad3; break;
            case Keys.NumPad4: keyCodes[count++] = KeyCode.Keypad4; break;
            case Keys.NumPad5: keyCodes[count++] = KeyCode.Keypad5; break;
            case Keys.NumPad6: keyCodes[count++] = KeyCode.Keypad6; break;
            case Keys.NumPad7: keyCodes[count++] = KeyCode.Keypad7; break;
            case Keys.NumPad8: keyCodes[count++] = KeyCode.Keypad8; break;
            case Keys.NumPad9: keyCodes[count++] = KeyCode.Keypad9; break;
            case Keys.Multiply: keyCodes[count++] = KeyCode.KeypadMultiply; break;
            case Keys.Add: keyCodes[count++] = KeyCode.KeypadPlus; break;
            case Keys.Subtract: keyCodes[count++] = KeyCode.KeypadMinus; break;
            case Keys.Decimal: keyCodes[count++] = KeyCode.KeypadPeriod; break;
            case Keys.Divide: keyCodes[count++] = KeyCode.KeypadDivide; break;
            case Keys.F1: keyCodes[count++] = KeyCode.F1; break;
            case Keys.F2: keyCodes[count++] = KeyCode.F2; break;
            case Keys.F3: keyCodes[count++] = KeyCode.F3; break;
            case Keys.F4: keyCodes[count++] = KeyCode.F4; break;
            case Keys.F5: keyCodes[count++] = KeyCode.F5; break;
            case Keys.F6: keyCodes[count++] = KeyCode.F6; break;
            case Keys.F7: keyCodes[count++] = KeyCode.F7; break;
            case Keys.F8: keyCodes[count++] = KeyCode.F8; break;
            case Keys.F9: keyCodes[count++] = KeyCode.F9; break;
            case Keys.F10: keyCodes[count++] = KeyCode.F10; break;
            case Keys.F11: keyCodes[count++] = KeyCode.F11; break;
            case Keys.F12: keyCodes[count++] = KeyCode.F12; break;
            case Keys.F13: keyCodes[count++] = KeyCode.F13; break;
            case Keys.F14: keyCodes[count++] = KeyCode.F14; break;
            case Keys.F15: keyCodes[count++] = KeyCode.F15; break;
            case Keys.NumLock: keyCodes[count++] = KeyCode.Numlock; break;
            case Keys.Scroll: keyCodes[count++] = KeyCode.ScrollLock; break;
            case Keys.LShiftKey: keyCodes[count++] = KeyCode.LeftShift; break;
            case Keys.RShiftKey: keyCodes[count++] = KeyCode.RightShift; break;
            case Keys.LControlKey: keyCodes[count++] = KeyCode.LeftControl; break;
            case Keys.RControlKey: keyCodes[count++] = KeyCode.RightControl; break;
            case Keys.LMenu: keyCodes[count++] = KeyCode.LeftAlt; break;
            // Right Alt sets both AltGr and RightAlt, the one case that writes two codes.
            case Keys.RMenu:
                keyCodes[count++] = KeyCode.AltGr;
                keyCodes[count++] = KeyCode.RightAlt;
                break;
        }
        return count;
    }

    /// <summary>
    /// GetKeyboardLayout(0) returns the calling thread's current layout handle, which serves as the
    /// cache key. On a change, the layout name is read as a hexadecimal string and parsed. For
    /// example, "0000ABCD" parses to 43981, which is kept only if the enum defines it; otherwise
    /// United States English is used. The cache is updated even when parsing fails, so the name is
    /// not read again until the layout changes.
    /// </summary>
    private static unsafe KeyboardLayoutIds.KeyboardIdentifier GetKeyboardIdentifier() {
        IntPtr hkl = NativeInput.GetKeyboardLayout(0);
        if(hkl == RawKeyboardSource._lastKeyboardLayout) return _keyboardIdentifier;
        KeyboardLayoutIds.KeyboardIdentifier keyboardIdentifier = KeyboardLayoutIds.KeyboardIdentifier.United_States_English;
        // 128 bytes hold 64 UTF-16 characters, which PtrToStringUni reads up to the terminator.
        byte* layoutName = stackalloc byte[128];
        NativeInput.GetKeyboardLayoutName((IntPtr)layoutName); // hexadecimal keyboard layout identifier

        string s = Marshal.PtrToStringUni((IntPtr)layoutName);
        int value;
        if(int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value)) {
            int index = ArrayTools.IndexOf(RawKeyboardSource._keyboardIdentifierValues, value);
            if(index >= 0) keyboardIdentifier = (KeyboardLayoutIds.KeyboardIdentifier)RawKeyboardSource._keyboardIdentifierValues[index];
        }
        _lastKeyboardLayout = hkl;
        _keyboardIdentifier = keyboardIdentifier;
        return keyboardIdentifier;
    }

    /// <summary>
    /// Picks the current layout's map, or United States English if the layout has none, and retries
    /// in United States English when the key is missing. For example, under 2057 the value 192
    /// gives Quote from that layout, while 222 is absent there and gives Quote from the fallback.
    /// Returns false when neither map has the key.
    /// </summary>
    private static bool GetUnityKeyCode(Keys key, KeyboardLayoutIds.KeyboardIdentifier keyboardIdentifier, out KeyCode unityKeyCode) {
        unityKeyCode = KeyCode.None;

        Dictionary<int, KeyCode> keysToUnityKeyCodes;
        if(!RawKeyboardSource._languageKeyMaps.TryGetValue((int)keyboardIdentifier, out keysToUnityKeyCodes)) {
            keysToUnityKeyCodes = RawKeyboardSource._languageKeyMaps[(int)KeyboardLayoutIds.KeyboardIdentifier.United_States_English];
        }
        bool success = keysToUnityKeyCodes.TryGetValue((int)key, out unityKeyCode);
        if(!success && keyboardIdentifier != KeyboardLayoutIds.KeyboardIdentifier.United_States_English) { // failed to detect key in specific language mapping, fallback to default language
            keysToUnityKeyCodes = RawKeyboardSource._languageKeyMaps[(int)KeyboardLayoutIds.KeyboardIdentifier.United_States_English];
            success = keysToUnityKeyCodes.TryGetValue((int)key, out unityKeyCode);
        }
        return success;
    }

    private static bool GetUnityKeyCodeIsExtraKey(Keys key) {
        return ArrayTools.Contains(_allKeyboardKeyInputSourceMapValues, (int)key);
    }

    /// <summary>
    /// Holds two arrays per loop: _rawInputkeys is the current held state, and _keys latches
    /// presses until the next frame clear. As a result, a key pressed and released between two
    /// writes is still reported as down once.
    /// </summary>
    private class UpdateLoopData {

        /// <summary>
        /// Shared by every instance, and sized for the two codes right Alt produces.
        /// </summary>
        private static readonly KeyCode[] _scratchKeyCodes = new KeyCode[2];

        private readonly UpdateLoopType _updateLoop;
        private bool[] _rawInputkeys;
        private bool[] _keys;

        /// <summary>
        /// Absolute frame of the last latch clear, so a clear happens at most once per frame.
        /// </summary>
        private uint _lastUpdateAbsFrameId;

        public UpdateLoopData(UpdateLoopType updateLoop) {
            _updateLoop = updateLoop;
            _rawInputkeys = new bool[keyCount];
            _keys = new bool[keyCount];
        }

        public void ApplyKeyEvent(RawKeyEvent keyEvent) {
            int count = RawKeyboardSource.TranslateToKeyCodes(keyEvent, _scratchKeyCodes);
            for(int i = 0; i < count; i++) {
                int keyCode = (int)_scratchKeyCodes[i];
                // Codes beyond the lookup table, or negative ones, have no button and are skipped.
                if(keyCode < 0 || keyCode >= RawKeyboardSource._keyCodeToElementIndex.Length) continue;
                KeyState keyState = keyEvent.State;
                bool buttonDown = keyState == KeyState.KeyFirst || keyState == KeyState.SystemKeyDown;
                int value = RawKeyboardSource._keyCodeToElementIndex[keyCode];
                if(value < 0) continue; // key code is not in the keyboard key list
                // The latch is set only on an up-to-down change, so a repeated down event for an
                // already held key does not set it again. For example, a press sets raw and latch
                // to true, and a release before the next write clears raw but leaves the latch, so
                // the write still reports true.
                bool state = _rawInputkeys[value];
                _rawInputkeys[value] = buttonDown;
                if(state || !buttonDown) continue; // key was down before or is being released
                _keys[value] = true;
            }
        }

        /// <summary>
        /// Writes each button as held or latched, then clears the latches if this is the first
        /// clear for the current frame.
        /// </summary>
        public void WriteButtonValues(ControllerDataUpdater dataUpdater) {
            bool[] buttonValues = dataUpdater.buttonValues;
            for(int i = 0; i < keyCount; i++) {
                buttonValues[i] = _rawInputkeys[i] || _keys[i];
            }
            Update_Frame();
        }

        public void RefreshFrame() {
            Update_Frame();
        }

        /// <summary>
        /// The first of WriteButtonValues or RefreshFrame in a frame clears the latches; later
        /// calls in the same frame leave presses that arrived since then latched for the next
        /// frame.
        /// </summary>
        private void Update_Frame() {
            if(this._lastUpdateAbsFrameId == ReInput.absFrame) return;
            ClearPressedThisFrame();
            this._lastUpdateAbsFrameId = ReInput.absFrame;
        }

        public void ClearPressedThisFrame() {
            Array.Clear(_keys, 0, keyCount);
        }

        /// <summary>
        /// Unlike ClearPressedThisFrame, this also forgets held keys, so a key still physically
        /// down reads as up until a new press event arrives.
        /// </summary>
        public void ClearAll() {
            Array.Clear(_rawInputkeys, 0, keyCount);
            Array.Clear(_keys, 0, keyCount);
        }
    }
}
