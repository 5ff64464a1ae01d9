/*
 * Turns Windows keyboard input into button states for a keyboard controller of 132 buttons. Events
 * come either from raw-input messages handed to ProcessRawKey, or from PollKeys, which reads the
 * whole virtual-key state table and makes an event for each key that changed since the last poll.
 * ProcessRawKey splits the shared Ctrl, Alt and Shift codes into their left and right keys,
 * records the key state, and passes the event to one KeyboardUpdateLoop per configured update
 * loop. Each loop converts virtual keys to KeyCodes, using the active keyboard layout for
 * punctuation keys, and keeps its own button arrays. UpdateInputData reads from the current loop.
 * All shared state is guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;
using KeyCode = UnityEngine.KeyCode;
using Keys = Rewired.Libraries.SharpDX.Windows.Forms.Keys;
using KeyState = Rewired.Libraries.SharpDX.RawInput.KeyState;
using ScanCodeFlags = Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags;
using LanguageId = NativeConstants.LanguageId;

internal class KeyboardInputSource : IDisposable, IUnifiedKeyboardSource, IGetSetEnabled
{
    #region Variables

    /// <summary>
    /// Number of buttons the controller exposes. It sizes every per-loop state array and the
    /// hardware map, and a source index must fall below it.
    /// </summary>
    private const int keyCount = 132;
    /// <summary>
    /// Size of the table that GetKeyboardState fills, one byte per virtual-key code, and of
    /// _currentKeyState, which is indexed by those codes.
    /// </summary>
    private const int virtualKeyCount = 256;

    #endregion

    #region Construction

    /// <summary>
    /// Builds the reverse lookup from a KeyCode's integer value to its position in
    /// Consts._keyboardKeyValues, which is also the button index. For example, if entry 3 holds 97,
    /// then map[97] = 3. Values that appear in no entry stay -1. If a value appeared twice, the
    /// later index would win.
    /// </summary>
    static KeyboardInputSource() {
        int[] keyValues = Consts._keyboardKeyValues;
        int count = keyValues.Length;
        for(int i = 0; i < count; i++) {
            if(keyValues[i] > _maxKeyValue) _maxKeyValue = keyValues[i];
        }
        keyCodeToSourceIndexMap = new int[_maxKeyValue + 1];
        ArrayTools.Fill(keyCodeToSourceIndexMap, -1);
        for(int i = 0; i < count; i++) {
            keyCodeToSourceIndexMap[keyValues[i]] = i;
        }
    }

    /// <summary>
    /// Makes one KeyboardUpdateLoop for each loop type set in the update-loop setting, so each loop
    /// keeps its own pressed state. Then it subscribes to the application events, which Dispose2
    /// removes again.
    /// </summary>
    public KeyboardInputSource(Rewired.Config.UpdateLoopSetting updateLoop) {
        UpdateKeyboardCount();
        _updateLoopData = new UpdateLoopDataSet<KeyboardUpdateLoop>(updateLoop);
        using(var tempList = TempListPool.GetTList<UpdateLoopType>(3)) {
            var typeList = tempList.list;
            EnumConverter.ToUpdateLoopTypes(updateLoop, typeList);
            for(int i = 0; i < typeList.Count; i++) {
                _updateLoopData[i] = new KeyboardUpdateLoop(typeList[i]);
            }
        }

        _isSystemKeyboardInUse = ReInput.IsInputAllowed(ControllerType.Keyboard);
        enabled = true;

        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        ReInput.ApplicationPauseChangedEvent += OnApplicationPauseChanged;
        ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        ReInput.UpdateEndedEvent += OnUpdateLoopEnded;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
    }

    #endregion

    #region Private Functions

    /// <summary>
    /// Selects updateLoop as the current loop before reading, which UpdateInputData depends on. The
    /// whole scan runs under the lock, which ProcessRawKey takes again on the same thread. Monitor
    /// locks are re-entrant, so this does not deadlock.
    /// </summary>
    public unsafe void PollKeys(UpdateLoopType updateLoop) {
        _updateLoopData.SetUpdateLoop(updateLoop);

        _isSystemKeyboardInUse = ReInput.IsInputAllowed(ControllerType.Keyboard);

        lock(_lockObj) {
            try {
                byte* keyStates = stackalloc byte[virtualKeyCount];
                // Nothing is emitted for this poll when the state table cannot be read.
                if(!NativeMethods.GetKeyboardState((IntPtr)keyStates)) return;

                for(int i = 0; i < virtualKeyCount; i++) {
                    // Mouse buttons and the side-independent modifier keys are not polled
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
                            continue;
                    }

                    // The high bit of each byte marks the key as down.
                    bool isDown = (keyStates[i] & 0x80) != 0;
                    // Only transitions are emitted. ProcessRawKey writes the new state into
                    // _currentKeyState, so the next poll skips the same key. While keyboard input
                    // is not allowed, ProcessRawKey returns before that write, and the change is
                    // emitted again on every poll.
                    if(isDown == _currentKeyState[i]) continue;

                    // One event object is reused for every key. It is reset and refilled each time
                    // so that no field carries over from the previous key.
                    _pollEvent.Reset();
                    _pollEvent.Time = ReInput.realTime;
                    _pollEvent.Device = IntPtr.Zero;
                    _pollEvent.VKeyName = (Keys)i;
                    // The scan code is 0. The keys that need the scan code to pick a side
                    // (ControlKey, ShiftKey, Menu) are skipped above, so the left/right split in
                    // ProcessRawKey never runs for polled events.
                    _pollEvent.MakeCode = 0;
                    _pollEvent.Flags = isDown ? ScanCodeFlags.Make : ScanCodeFlags.Break;
                    _pollEvent.KeyState = isDown ? KeyState.KeyFirst : KeyState.KeyUp;
                    _pollEvent.ExtraInformation = 0;
                    ProcessRawKey(_pollEvent);
                }
            } catch {
            }
        }
    }

    /// <summary>
    /// Events are dropped while keyboard input is not allowed. The generic modifier codes are
    /// rewritten to side-specific codes before storing, because only side-specific keys have
    /// KeyCodes in ConvertToKeyCodes. The e object is changed in place, and its final VKeyName is
    /// the key the loops see.
    /// </summary>
    public void ProcessRawKey(RawKeyEvent e) {
        if(!_isSystemKeyboardInUse) return;

        switch(e.VKeyName) {
            case Keys.ControlKey: {
                    // Maps the scan code to an extended virtual key. Ctrl events whose scan code
                    // does not map to either Ctrl key are dropped.
                    Keys neKey = (Keys)NativeMethods.MapVirtualKey((uint)e.MakeCode, NativeConstants.MAPVK_VSC_TO_VK_EX);
                    if(neKey != Keys.LControlKey && neKey != Keys.RControlKey) {
                        return;
                    }
                    // The E0 extended flag marks the right key, and its absence the left key.
                    e.VKeyName = (e.Flags & ScanCodeFlags.E0) != 0 ? Keys.RControlKey : Keys.LControlKey;
                }
                break;
            case Keys.Menu:
                e.VKeyName = (e.Flags & ScanCodeFlags.E0) != 0 ? Keys.RMenu : Keys.LMenu;
                break;
            case Keys.ShiftKey:
                // Maps the scan code to find which Shift key it was. When that fails, the code
                // falls back to the asynchronous and thread key states.
                e.VKeyName = (Keys)NativeMethods.MapVirtualKey((uint)e.MakeCode, NativeConstants.MAPVK_VSC_TO_VK_EX);
                if(e.VKeyName != Keys.LShiftKey && e.VKeyName != Keys.RShiftKey) {
                    KeyState keyState = e.KeyState;
                    // Counts KeyFirst, SystemKeyDown and KeyLast as a press for choosing the side.
                    bool shiftIsDown = keyState == KeyState.KeyFirst || keyState == KeyState.SystemKeyDown || keyState == KeyState.KeyLast;

                    bool lShift = (NativeMethods.GetAsyncKeyState((int)Keys.LShiftKey) & 0x8000) != 0;
                    bool rShift = (NativeMethods.GetAsyncKeyState((int)Keys.RShiftKey) & 0x8000) != 0;

                    if(shiftIsDown) {
                        bool lShiftDown = (NativeMethods.GetKeyState((int)Keys.LShiftKey) & 0x8000) != 0;
                        bool rShiftDown = (NativeMethods.GetKeyState((int)Keys.RShiftKey) & 0x8000) != 0;

                        // On a press, the event is re-dispatched once for each Shift key the
                        // thread state shows as down. With both down, two events result. The
                        // recursive call skips the switch because the key is now side-specific.
                        if(lShiftDown) {
                            e.VKeyName = Keys.LShiftKey;
                            ProcessRawKey(e);
                        }
                        if(rShiftDown) {
                            e.VKeyName = Keys.RShiftKey;
                            ProcessRawKey(e);
                        }
                        return;
                    }

                    // On a release, a Shift that is still physically down cannot be the one
                    // released. If only the left one is held, the released key is taken to be the
                    // right one, and the other way round. With both held, nothing is released.
                    if(lShift && rShift) {
                        return;
                    } else if(lShift) {
                        e.VKeyName = Keys.RShiftKey;
                    } else if(rShift) {
                        e.VKeyName = Keys.LShiftKey;
                    } else {
                        // With neither Shift held, both are released so that neither stays stuck
                        // down.
                        e.VKeyName = Keys.LShiftKey;
                        ProcessRawKey(e);

                        e.VKeyName = Keys.RShiftKey;
                        ProcessRawKey(e);
                        return;
                    }
                }
                break;
        }

        lock(_lockObj) {
            // Only KeyFirst and SystemKeyDown count as down; every other state stores up.
            if(e.KeyState == KeyState.KeyFirst || e.KeyState == KeyState.SystemKeyDown) _currentKeyState[(int)e.VKeyName] = true;
            else _currentKeyState[(int)e.VKeyName] = false;

            int count = _updateLoopData.Count;
            for(int i = 0; i < count; i++) {
                _updateLoopData[i].UpdateFromRawEvent(e);
            }
        }
    }

    /// <summary>
    /// Drops all held and latched presses in every loop, whatever the argument.
    /// </summary>
    public void ResetOnSuspend(bool value) {
        ClearAllLoops();
    }

    public void OnKeyboardDevicesChanged(bool value) {
        // Clears state only when the keyboard count fell, so keys held on a removed device are not
        // left down.
        if(UpdateKeyboardCount() < 0) {
            ClearAllLoops();
        }
    }

    /// <summary>
    /// Returns the change in keyboard count, new minus old. For example, going from 2 to 1 returns
    /// -1. When the lookup fails, the count is set to 1.
    /// </summary>
    private int UpdateKeyboardCount() {
        int previousCount = _nonSystemKeyboardCount;
        int nonSystemKeyboardCount;
        if(DeviceIndexLookup.TryGetDeviceCount(DeviceKind.Keyboard, out nonSystemKeyboardCount)) {
            _nonSystemKeyboardCount = nonSystemKeyboardCount;
        } else {
            _nonSystemKeyboardCount = 1;
        }
        return _nonSystemKeyboardCount - previousCount;
    }

    private void OnApplicationFocusChanged(bool hasFocus) {
        _isSystemKeyboardInUse = ReInput.IsInputAllowed(ControllerType.Keyboard);
        // Losing focus clears state only when keyboard input is no longer allowed.
        if(!hasFocus && !_isSystemKeyboardInUse) ClearAllLoops();
    }

    private void OnApplicationPauseChanged(bool pause) {
        _isSystemKeyboardInUse = ReInput.IsInputAllowed(ControllerType.Keyboard);
        if(!_isSystemKeyboardInUse) ClearAllLoops();
    }

    private void OnEditorPauseChanged(bool pause) {
    }

    private void OnTimeScalePauseChanged(bool value) {
        // Only applies when the FixedUpdate loop is configured, since fixedUpdateSetIndex selects
        // that loop's data. It clears latched presses there but not held keys.
        if((ReInput.configVars.updateLoop & Rewired.Config.UpdateLoopSetting.FixedUpdate) == 0) return;
        _isSystemKeyboardInUse = ReInput.IsInputAllowed(ControllerType.Keyboard);
        lock(_lockObj) {
            _updateLoopData[_updateLoopData.fixedUpdateSetIndex].ClearPressedThisFrame();
        }
    }

    private void OnUpdateLoopEnded(UpdateLoopType updateLoop) {
        lock(_lockObj) {
            // Runs at the end of every update loop and clears latched presses once per frame.
            _updateLoopData.Get(updateLoop).RefreshFrame(); // mark end of input
        }
    }

    private void ClearAllLoops() {
        lock(_lockObj) {
            int count = _updateLoopData.Count;
            for(int i = 0; i < count; i++) {
                _updateLoopData[i].ClearAll();
            }
        }
    }

    #endregion

    #region IUnifiedKeyboardSource Members

    /// <summary>
    /// The setter only stores the flag. No other member shown here reads it.
    /// </summary>
    public bool enabled {
        get { return _enabled; }
        set {
            if(_enabled == value) return;
            _enabled = value;
        }
    }

    public InputSource inputSource { get { return InputSource.RawInput; } }

    public HardwareControllerMap_Game hardwareMap {
        get {
            // Built on first use and then cached.
            if(_hardwareMap == null) _hardwareMap = CreateHardwareControllerMap();
            return _hardwareMap;
        }
    }

    public int buttonCount { get { return keyCount; } }

    public Controller.Extension controllerExtension {
        get { return null; }
    }

    public void UpdateInputData(ControllerDataUpdater dataUpdater) {
        lock(_lockObj) {
            // Reads from whichever loop PollKeys last selected.
            _updateLoopData.Current.WriteButtonValues(dataUpdater);
        }
    }

    public void Clear() {
        ClearAllLoops();
    }

    #endregion

    #region Private Static Functions

    /// <summary>
    /// Makes one button element per key, 132 in all, with id equal to its index, and no axes. The
    /// names come from Consts.keyboardKeyNames by the same index.
    /// </summary>
    private static HardwareControllerMap_Game CreateHardwareControllerMap() {
        ControllerElementIdentifier[] buttonIdentifiers = new ControllerElementIdentifier[keyCount];
        for(int i = 0; i < buttonIdentifiers.Length; i++) {
            buttonIdentifiers[i] = new ControllerElementIdentifier(i, Consts.keyboardKeyNames[i], Consts.keyboardKeyNames[i], string.Empty, ControllerElementType.Button, true); // name must match Keyboard.GetKeyName()
        }
        int[] buttonIDMap = new int[keyCount];
        for(int i = 0; i < keyCount; i++) {
            buttonIDMap[i] = buttonIdentifiers[i].id;
        }
        HardwareButtonInfo[] buttonInfo = new HardwareButtonInfo[keyCount];
        for(int i = 0; i < keyCount; i++) {
            buttonInfo[i] = new HardwareButtonInfo();
        }
        return new HardwareControllerMap_Game(
            "Keyboard",
            default(HardwareControllerMapIdentifier),
            buttonIdentifiers, buttonIDMap,
            new int[0], new AxisCalibrationData[0], new AxisRange[0], new HardwareAxisInfo[0],
            buttonInfo,
            (HardwareJoystickMap.CompoundElement[])null);
    }

    #endregion

    #region Public Functions

    // IDisposable

    public void Dispose() {
        Dispose2(true);
        GC.SuppressFinalize(this);
    }

    ~KeyboardInputSource() {
        Dispose2(false);
    }

    /// <summary>
    /// Removes the event handlers so that ReInput no longer calls into this object. The flag makes
    /// repeated calls, including the finalizer after an explicit Dispose, do nothing.
    /// </summary>
    protected virtual void Dispose2(bool disposing) {
        if(_isDisposed) return;

        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.ApplicationPauseChangedEvent -= OnApplicationPauseChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        ReInput.UpdateEndedEvent -= OnUpdateLoopEnded;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;

        _isDisposed = true;
    }

    /// <summary>
    /// Writes up to two KeyCodes into keyCodes and returns how many it wrote. The array needs at
    /// least two slots, because Right Alt writes both AltGr and RightAlt. Keys with no case return
    /// 0, so they never reach a button.
    /// </summary>
    public static int ConvertToKeyCodes(RawKeyEvent e, KeyCode[] keyCodes) {
        Keys key = e.VKeyName;
        int count = 0;
        LanguageId language = GetCurrentLanguage();

        // Punctuation keys depend on the active layout and are resolved through the language maps
        // instead of the fixed switch. A miss returns 0.
        if(IsOemKey(key)) {
            KeyCode oemKeyCode;
            if(TryGetOemKeyCode(key, language, out oemKeyCode)) {
                keyCodes[count++] = oemKeyCode;
            }
            return count;
        }

        KeyCode keyCode;
        switch(key) {
            case Keys.None: keyCode = KeyCode.None; break;
            case Keys.A: keyCode = KeyCode.A; break;
            case Keys.B: keyCode = KeyCode.B; break;
            case Keys.C: keyCode = KeyCode.C; break;
            case Keys.D: keyCode = KeyCode.D; break;
            case Keys.E: keyCode = KeyCode.E; break;
            case Keys.F: keyCode = KeyCode.F; break;
            case Keys.G: keyCode = KeyCode.G; break;
            case Keys.H: keyCode = KeyCode.H; break;
            case Keys.I: keyCode = KeyCode.I; break;
            case Keys.J: keyCode = KeyCode.J; break;
            case Keys.K: keyCode = KeyCode.K; break;
            case Keys.L: keyCode = KeyCode.L; break;
            case Keys.M: keyCode = KeyCode.M; break;
            case Keys.N: keyCode = KeyCode.N; break;
            case Keys.O: keyCode = KeyCode.O; break;
            case Keys.P: keyCode = KeyCode.P; break;
            case Keys.Q: keyCode = KeyCode.Q; break;
            case Keys.R: keyCode = KeyCode.R; break;
            case Keys.S: keyCode = KeyCode.S; break;
            case Keys.T: keyCode = KeyCode.T; break;
            case Keys.U: keyCode = KeyCode.U; break;
            case Keys.V: keyCode = KeyCode.V; break;
            case Keys.W: keyCode = KeyCode.W; break;
            case Keys.X: keyCode = KeyCode.X; break;
            case Keys.Y: keyCode = KeyCode.Y; break;
            case Keys.Z: keyCode = KeyCode.Z; break;
            case Keys.D0: keyCode = KeyCode.Alpha0; break;
            case Keys.D1: keyCode = KeyCode.Alpha1; break;
            case Keys.D2: keyCode = KeyCode.Alpha2; break;
            case Keys.D3: keyCode = KeyCode.Alpha3; break;
            case Keys.D4: keyCode = KeyCode.Alpha4; break;
            case Keys.D5: keyCode = KeyCode.Alpha5; break;
            case Keys.D6: keyCode = KeyCode.Alpha6; break;
            case Keys.D7: keyCode = KeyCode.Alpha7; break;
            case Keys.D8: keyCode = KeyCode.Alpha8; break;
            case Keys.D9: keyCode = KeyCode.Alpha9; break;
            case Keys.NumPad0: keyCode = KeyCode.Keypad0; break;
            case Keys.NumPad1: keyCode = KeyCode.Keypad1; break;
            case Keys.NumPad2: keyCode = KeyCode.Keypad2; break;
            case Keys.NumPad3: keyCode = KeyCode.Keypad3; break;
            case Keys.NumPad4: keyCode = KeyCode.Keypad4; break;
            case Keys.NumPad5: keyCode = KeyCode.Keypad5; break;
            case Keys.NumPad6: keyCode = KeyCode.Keypad6; break;
            case Keys.NumPad7: keyCode = KeyCode.Keypad7; break;
            case Keys.NumPad8: keyCode = KeyCode.Keypad8; break;
            case Keys.NumPad9: keyCode = KeyCode.Keypad9; break;
            case Keys.Decimal: keyCode = KeyCode.KeypadPeriod; break;
            case Keys.Divide: keyCode = KeyCode.KeypadDivide; break;
            case Keys.Multiply: keyCode = KeyCode.KeypadMultiply; break;
            case Keys.Subtract: keyCode = KeyCode.KeypadMinus; break;
            case Keys.Add: keyCode = KeyCode.KeypadPlus; break;
            case Keys.Return:
                // The numeric keypad enter key carries the extended flag
                keyCode = (e.Flags & ScanCodeFlags.E0) != 0 ? KeyCode.KeypadEnter : KeyCode.Return;
                break;
            case Keys.Back: keyCode = KeyCode.Backspace; break;
            case Keys.Tab: keyCode = KeyCode.Tab; break;
            case Keys.Clear: keyCode = KeyCode.Clear; break;
            case Keys.Pause: keyCode = KeyCode.Pause; break;
            case Keys.Escape: keyCode = KeyCode.Escape; break;
            case Keys.Space: keyCode = KeyCode.Space; break;
            case Keys.Delete: keyCode = KeyCode.Delete; break;
            case Keys.Up: keyCode = KeyCode.UpArrow; break;
            case Keys.Down: keyCode = KeyCode.DownArrow; break;
            case Keys.Right: keyCode = KeyCode.RightArrow; break;
            case Keys.Left: keyCode = KeyCode.LeftArrow; break;
            case Keys.Insert: keyCode = KeyCode.Insert; break;
            case Keys.Home: keyCode = KeyCode.Home; break;
            case Keys.End: keyCode = KeyCode.End; break;
            case Keys.Prior: keyCode = KeyCode.PageUp; break;
            case Keys.Next: keyCode = KeyCode.PageDown; break;
            case Keys.F1: keyCode = KeyCode.F1; break;
            case Keys.F2: keyCode = KeyCode.F2; break;
            case Keys.F3: keyCode = KeyCode.F3; break;
            case Keys.F4: keyCode = KeyCode.F4; break;
            case Keys.F5: keyCode = KeyCode.F5; break;
            case Keys.F6: keyCode = KeyCode.F6; break;
            case Keys.F7: keyCode = KeyCode.F7; break;
            case Keys.F8: keyCode = KeyCode.F8; break;
            case Keys.F9: keyCode = KeyCode.F9; break;
            case Keys.F10: keyCode = KeyCode.F10; break;
            case Keys.F11: keyCode = KeyCode.F11; break;
            case Keys.F12: keyCode = KeyCode.F12; break;
            case Keys.F13: keyCode = KeyCode.F13; break;
            case Keys.F14: keyCode = KeyCode.F14; break;
            case Keys.F15: keyCode = KeyCode.F15; break;
            case Keys.NumLock: keyCode = KeyCode.Numlock; break;
            case Keys.Capital: keyCode = KeyCode.CapsLock; break;
            case Keys.Scroll: keyCode = KeyCode.ScrollLock; break;
            case Keys.RShiftKey: keyCode = KeyCode.RightShift; break;
            case Keys.LShiftKey: keyCode = KeyCode.LeftShift; break;
            case Keys.RControlKey: keyCode = KeyCode.RightControl; break;
            case Keys.LControlKey: keyCode = KeyCode.LeftControl; break;
            case Keys.RMenu:
                // AltGr is written first and RightAlt second, so one Right Alt event updates both
                // buttons.
                keyCodes[count++] = KeyCode.AltGr;
                keyCode = KeyCode.RightAlt;
                break;
            case Keys.LMenu: keyCode = KeyCode.LeftAlt; break;
            case Keys.RWin: keyCode = KeyCode.RightApple; break;
            case Keys.LWin: keyCode = KeyCode.LeftApple; break;
            case Keys.Help: keyCode = KeyCode.Help; break;
            case Keys.Print: keyCode = KeyCode.Print; break;
            case Keys.Apps: keyCode = KeyCode.Menu; break;
            default:
                return count;
        }
        keyCodes[count++] = keyCode;
        return count;
    }

    /// <summary>
    /// Returns the language of the calling thread's active layout, cached by layout handle so the
    /// name is parsed only when the handle changes.
    /// </summary>
    private static unsafe LanguageId GetCurrentLanguage() {
        IntPtr hKL = NativeMethods.GetKeyboardLayout(0);
        if(hKL == _lastKeyboardLayout) return _lastLanguage;

        LanguageId result = LanguageId.United_States_English;
        byte* kl = stackalloc byte[128];
        // Reads the layout name, a hexadecimal string, into a 128-byte buffer that is read back as
        // a UTF-16 string.
        NativeMethods.GetKeyboardLayoutName((IntPtr)kl);
        int layoutId;
        // For example, "00000409" parses to 0x409. The result is used only if it equals a defined
        // LanguageId value; otherwise US English is kept. A name such as "00010407" parses to
        // 0x10407 and matches only if the enum defines that exact value.
        if(int.TryParse(Marshal.PtrToStringUni((IntPtr)kl), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out layoutId)) {
            int index = ArrayTools.IndexOf(_keyboardLayoutValues, layoutId);
            if(index >= 0) result = (LanguageId)_keyboardLayoutValues[index];
        }
        _lastKeyboardLayout = hKL;
        _lastLanguage = result;
        return result;
    }

    /// <summary>
    /// Looks first in the map for the current language, or in the US map if that language has no
    /// map. If the key is missing and the language is not US English, it tries the US map. For
    /// example, with German, 0xDB gives Backslash from the German map, while 0xBC is not there and
    /// falls back to Comma from the US map. Both lookups require the 0x0409 entry to exist.
    /// </summary>
    private static bool TryGetOemKeyCode(Keys key, LanguageId language, out KeyCode keyCode) {
        keyCode = KeyCode.None;

        // Check custom map
        Dictionary<int, KeyCode> map;
        if(!unicodeManagedMap_RI.TryGetValue((int)language, out map)) {
            map = unicodeManagedMap_RI[0x0409];
        }

        bool mapResult = map.TryGetValue((int)key, out keyCode);
        if(!mapResult && language != LanguageId.United_States_English) {
            // Try US map
            map = unicodeManagedMap_RI[0x0409];
            mapResult = map.TryGetValue((int)key, out keyCode);
        }
        return mapResult;
    }

    /// <summary>
    /// Tells whether a virtual key is one of the layout-dependent punctuation keys handled by
    /// TryGetOemKeyCode.
    /// </summary>
    private static bool IsOemKey(Keys key) {
        return ArrayTools.Contains(_oemKeys, (int)key);
    }

    #endregion

    #region Private Members

    /// <summary>
    /// Guards _currentKeyState and every loop's arrays. It is taken by polling, by raw events and
    /// by the event handlers.
    /// </summary>
    private readonly object _lockObj = new object();

    // Storage
    private bool[] _currentKeyState = new bool[virtualKeyCount];
    /// <summary>
    /// A single reusable event for PollKeys. It is only touched under the lock.
    /// </summary>
    private readonly RawKeyEvent _pollEvent = new RawKeyEvent();
    private bool _enabled;
    private bool _isDisposed;

    private int _nonSystemKeyboardCount;

    private bool _isSystemKeyboardInUse;

    private UpdateLoopDataSet<KeyboardUpdateLoop> _updateLoopData;

    private HardwareControllerMap_Game _hardwareMap;

    /// <summary>
    /// Built by the static constructor: indexed by KeyCode value, holding a button index or -1.
    /// </summary>
    private static readonly int[] keyCodeToSourceIndexMap;
    private static readonly int _maxKeyValue;

    /// <summary>
    /// Cache key for GetCurrentLanguage. It starts as the zero handle, so the first call looks the
    /// layout up unless the handle is also zero.
    /// </summary>
    private static IntPtr _lastKeyboardLayout;
    private static LanguageId _lastLanguage = LanguageId.United_States_English;
    private static readonly int[] _keyboardLayoutValues = (int[])Enum.GetValues(typeof(LanguageId));

    private static readonly int[] _oemKeys = new int[] {
        0xBA, 0xBF, 0xC0, 0xDB, 0xDC, 0xDD, 0xDE, 0xDF, 0xE2, 0xE2, 0xFE,
        0xDD, 0xBC, 0xBD, 0xDB, 0xBE, 0xDC, 0xBB, 0xBF, 0xDE, 0xBA, 0xC0
    };

    #region Class Wrappers

    /// <summary>
    /// Holds the key state for one update loop. _currentButtonState follows the latest event.
    /// _pressedThisFrame latches any up-to-down change, so a key pressed and released between two
    /// reads still shows as pressed once.
    /// </summary>
    private class KeyboardUpdateLoop {
        private readonly UpdateLoopType _updateLoop;
        private bool[] _currentButtonState;
        private bool[] _pressedThisFrame;
        private uint _lastClearedFrame;
        /// <summary>
        /// Shared scratch buffer sized for the two KeyCodes ConvertToKeyCodes can write.
        /// </summary>
        private static readonly KeyCode[] _keyCodeCache = new KeyCode[2];

        public KeyboardUpdateLoop(UpdateLoopType updateLoop) {
            _updateLoop = updateLoop;
            _currentButtonState = new bool[keyCount];
            _pressedThisFrame = new bool[keyCount];
        }

        /// <summary>
        /// Converts the event to KeyCodes and updates each matching button. KeyCodes outside the
        /// lookup, or with index -1, are skipped.
        /// </summary>
        public void UpdateFromRawEvent(RawKeyEvent e) {
            int readKeyLen = KeyboardInputSource.ConvertToKeyCodes(e, _keyCodeCache);
            for(int i = 0; i < readKeyLen; i++) {
                int keyCode = (int)_keyCodeCache[i];
                if(keyCode < 0 || keyCode >= KeyboardInputSource.keyCodeToSourceIndexMap.Length) continue; // index was out of bounds

                bool buttonState = e.KeyState == KeyState.KeyFirst || e.KeyState == KeyState.SystemKeyDown;

                int index = KeyboardInputSource.keyCodeToSourceIndexMap[keyCode];
                if(index < 0) continue;
                bool wasDown = _currentButtonState[index];
                _currentButtonState[index] = buttonState;
                // Keep presses that are released again before the frame is read
                if(!wasDown && buttonState) {
                    _pressedThisFrame[index] = true;
                }
            }
        }

        /// <summary>
        /// Reports a button as down if it is held or was pressed since the last clear. Then it
        /// clears the latches at most once per frame, so a press that arrives later in the same
        /// frame is kept for the next read.
        /// </summary>
        public void WriteButtonValues(ControllerDataUpdater dataUpdater) {
            var buttonstate = dataUpdater.buttonValues;
            for(int i = 0; i < keyCount; i++)
                buttonstate[i] = _currentButtonState[i] || _pressedThisFrame[i];
            ClearPressedIfNewFrame();
        }

        public void RefreshFrame() {
            ClearPressedIfNewFrame();
        }

        /// <summary>
        /// Compares with ReInput.absFrame so that several reads and the end-of-loop refresh in one
        /// frame clear the latches only once.
        /// </summary>
        private void ClearPressedIfNewFrame() {
            if(_lastClearedFrame == ReInput.absFrame) return;
            ClearPressedThisFrame();
            _lastClearedFrame = ReInput.absFrame;
        }

        public void ClearPressedThisFrame() {
            Array.Clear(_pressedThisFrame, 0, keyCount);
        }

        /// <summary>
        /// Releases every button and drops every latched press.
        /// </summary>
        public void ClearAll() {
            Array.Clear(_currentButtonState, 0, keyCount);
            Array.Clear(_pressedThisFrame, 0, keyCount);
        }
    }

    #endregion

    #endregion

    #region RawInput key maps

    /// <summary>
    /// Maps a language id to a table from virtual-key code to KeyCode. The 0x0409 entry is the
    /// fallback for every lookup and must stay. The other tables list only the keys that differ
    /// from it.
    /// </summary>
    private static Dictionary<int, Dictionary<int, KeyCode>> unicodeManagedMap_RI = new Dictionary<int, Dictionary<int, KeyCode>>() {
        {0x0409, new Dictionary<int, KeyCode> { // English (United States)
                    {0xDE, KeyCode.Quote} ,
                    {0xBC, KeyCode.Comma} ,
                    {0xBD, KeyCode.Minus} ,
                    {0xBE, KeyCode.Period} ,
                    {0xBF, KeyCode.Slash} ,
                    {0xBA, KeyCode.Semicolon} ,
                    {0xBB, KeyCode.Equals} ,
                    {0xDB, KeyCode.LeftBracket} ,
                    {0xDC, KeyCode.Backslash} ,
                    {0xDD, KeyCode.RightBracket} ,
                    {0xC0, KeyCode.BackQuote} ,
                    {0xDF, KeyCode.BackQuote} ,
                }
        },
        {0x0809, new Dictionary<int, KeyCode> { // English (United Kingdom)
                    {0xDF, KeyCode.BackQuote} ,
                    {0xC0, KeyCode.Quote} ,
                }
        },
        {0x0452, new Dictionary<int, KeyCode> { // Welsh
                    {0xDF, KeyCode.BackQuote} ,
                    {0xC0, KeyCode.Quote} ,
                }
        },
        {0x0407, new Dictionary<int, KeyCode> { // German
                    {0xDB, KeyCode.Backslash} ,
                    {0xDD, KeyCode.BackQuote} ,
                }
        },
    };

    #endregion
}
