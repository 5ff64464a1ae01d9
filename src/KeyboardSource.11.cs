/*
 * Turns raw keyboard events into key codes and keeps a separate pressed-key state for each update
 * loop that is set up. Generic Shift, Ctrl and Alt are first resolved to their left or right key,
 * and some punctuation keys are resolved through the active keyboard layout. AddEvent copies each
 * event into every loop's state while holding a shared lock. UpdateInputData copies the current
 * loop's state into the updater's button array. The "pressed this frame" latches are cleared at
 * most once per absolute frame, by a read or by the end-of-update callback, and focus or
 * time-scale pause changes refresh input permission and can clear state. Event subscriptions made
 * in the constructor stay active until Dispose runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Libraries.SharpDX.Windows.Forms;
using Rewired.Utils;
using UnityEngine;

/// <summary>
/// AddEvent, UpdateInputData and the ReInput callbacks all take _lock, so recording events and
/// reading or clearing state never interleave on the per-loop arrays.
/// </summary>
internal class KeyboardSource : IDisposable, IUnifiedKeyboardSource
{
    #region Consts
    /// <summary>
    /// Sets the button count of the hardware map and the length of each per-loop state array, so
    /// every index from _keyValueToIndex must be below it; CreateHardwareMap also reads this many
    /// entries from Consts.keyboardKeyNames.
    /// </summary>
    private const int KeyCount = 132;
    /// <summary>
    /// Bit in ScanCodeFlags that separates right Ctrl, right Alt and keypad Enter from the left or
    /// main-block keys that share their virtual key.
    /// </summary>
    private const int ExtendedKeyFlag = 2;
    /// <summary>
    /// The generic shift virtual key doesn't say which side was pressed, so the make code is
    /// compared against this value to choose right shift.
    /// </summary>
    private const int RightShiftMakeCode = 54;
    private const int UnitedStatesEnglishLayoutId = 1033;
    /// <summary>
    /// Raw enum value returned by SourceType.
    /// </summary>
    private const InputSource KeyboardInputSource = (InputSource)5;
    #endregion

    #region Fields

    /// <summary>
    /// Holds one UpdateLoopState per enabled update loop; Current chooses the one that
    /// UpdateInputData reads.
    /// </summary>
    private UpdateLoopDataSet<UpdateLoopState> _updateLoopDataSet;
    private HardwareControllerMap_Game _hardwareControllerMap;
    /// <summary>
    /// Cached permission, refreshed in SetUpdateLoop, on focus change and on time-scale pause;
    /// while false, AddEvent drops events without queueing them.
    /// </summary>
    private bool _inputAllowed;
    private bool _disposed;
    private readonly object _lock = new object();

    /// <summary>
    /// Reverse lookup from a KeyCode's integer value to its position in Consts._keyboardKeyValues,
    /// with -1 for values that are not in that list.
    /// </summary>
    private static readonly int[] _keyValueToIndex;
    private static readonly int _maxKeyValue;
    /// <summary>
    /// Starts as IntPtr.Zero, so a first call that returns a zero handle gets the initial United
    /// States English value with no name lookup.
    /// </summary>
    private static IntPtr _lastKeyboardLayoutHandle;
    private static KeyboardLayouts.KeyboardIdentifier _currentKeyboardLayout = KeyboardLayouts.KeyboardIdentifier.United_States_English;
    /// <summary>
    /// Every numeric value of the identifier enum, searched so that a parsed layout id only counts
    /// when it matches a declared identifier.
    /// </summary>
    private static readonly int[] _keyboardIdentifierValues = (int[])Enum.GetValues(typeof(KeyboardLayouts.KeyboardIdentifier));

    /// <summary>
    /// Per-layout overrides keyed by layout id and then by virtual key value; the 1033 table is the
    /// fallback. Example: with the 1031 layout, key 219 gives Backslash, while key 222 is missing
    /// there and falls back to the 1033 entry Quote.
    /// </summary>
    private static Dictionary<int, Dictionary<int, KeyCode>> _layoutKeyMaps = new Dictionary<int, Dictionary<int, KeyCode>> { { 1033, new Dictionary<int, KeyCode> { { 222, KeyCode.Quote }, { 188, KeyCode.Comma }, { 189, KeyCode.Minus }, { 190, KeyCode.Period }, { 191, KeyCode.Slash }, { 186, KeyCode.Semicolon }, { 187, KeyCode.Equals }, { 219, KeyCode.LeftBracket }, { 220, KeyCode.Backslash }, { 221, KeyCode.RightBracket }, { 192, KeyCode.BackQuote }, { 223, KeyCode.BackQuote } } }, { 2057, new Dictionary<int, KeyCode> { { 223, KeyCode.BackQuote }, { 192, KeyCode.Quote } } }, { 1106, new Dictionary<int, KeyCode> { { 223, KeyCode.BackQuote }, { 192, KeyCode.Quote } } }, { 1031, new Dictionary<int, KeyCode> { { 219, KeyCode.Backslash }, { 221, KeyCode.BackQuote } } } };
    /// <summary>
    /// Keys sent to the layout lookup instead of the fixed switch; a key listed here with no entry
    /// in its layout table or the 1033 table, such as 226, produces no key code.
    /// </summary>
    private static readonly int[] _layoutDependentKeys = {186,191,192,219,220,221,222,223,226,226,254,221,188,189,219,190,220,187,191,222,186,192};

    #endregion

    /// <summary>
    /// Finds the largest key value, sizes the lookup to max+1, fills it with -1, then records each
    /// value's index. Example: values {8, 9, 13} give length 14 with 8→0, 9→1, 13→2 and every other
    /// slot -1; if a value repeats, the later index wins.
    /// </summary>
    static KeyboardSource()
    {
        int[] keyValues = Consts._keyboardKeyValues;
        for (int i = 0; i < keyValues.Length; i++)
        {
            if (keyValues[i] > _maxKeyValue) _maxKeyValue = keyValues[i];
        }
        _keyValueToIndex = new int[_maxKeyValue + 1];
        ArrayTools.Fill<int>(_keyValueToIndex, -1);
        for (int i = 0; i < keyValues.Length; i++)
        {
            _keyValueToIndex[keyValues[i]] = i;
        }
    }

    public KeyboardSource(UpdateLoopSetting updateLoopSetting)
    {
        // Create the data set to contain the data for each update loop
        _updateLoopDataSet = new UpdateLoopDataSet<UpdateLoopState>(updateLoopSetting);
        // The data set's slot i lines up with the i-th loop type expanded from the setting; the
        // temporary list is disposed when the using block ends.
        using (var updateLoopsTemp = TempListPool.GetTList<UpdateLoopType>(3))
        {
            var updateLoops = updateLoopsTemp.list;
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, updateLoops);
            for (int i = 0; i < updateLoops.Count; i++)
            {
                _updateLoopDataSet[i] = new UpdateLoopState(updateLoops[i]);
            }
        }

        // Cache whether input is allowed on this platform
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);

        // ReInput's static events hold references to this instance until Dispose removes these
        // handlers.
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        ReInput.UpdateEndedEvent += OnUpdateEnded;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
    }

    public int ButtonCount2 { get { return KeyCount; } }

    public InputSource SourceType { get { return KeyboardInputSource; } }

    /// <summary>
    /// Built on first access and cached after that; this getter does not take the lock.
    /// </summary>
    public HardwareControllerMap_Game HardwareMap
    {
        get
        {
            if (_hardwareControllerMap == null) _hardwareControllerMap = CreateHardwareMap();
            return _hardwareControllerMap;
        }
    }

    /// <summary>
    /// Points Current at another loop's state and refreshes the permission, which can differ by
    /// loop.
    /// </summary>
    public void SetUpdateLoop(UpdateLoopType updateLoop)
    {
        _updateLoopDataSet.SetUpdateLoop(updateLoop);
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
    }

    /// <summary>
    /// Every loop state gets the same event, so each loop sees every press and release no matter
    /// which loop reads first.
    /// </summary>
    public void AddEvent(KeyboardEvent keyboardEvent)
    {
        if (!_inputAllowed) return;
        lock (_lock)
        {
            int count = _updateLoopDataSet.Count;
            for (int i = 0; i < count; i++)
            {
                _updateLoopDataSet[i].AddEvent(keyboardEvent);
            }
        }
    }

    /// <summary>
    /// Has the same effect as Clear: held keys and latches are dropped in every loop.
    /// </summary>
    public void Reset(bool force)
    {
        ClearAllState();
    }

    /// <summary>
    /// The lock keeps AddEvent from changing the arrays while the current loop copies them out.
    /// </summary>
    public void UpdateInputData(ControllerDataUpdater dataUpdater)
    {
        lock (_lock) _updateLoopDataSet.Current.UpdateInputData(dataUpdater);
    }

    public void Clear()
    {
        ClearAllState();
    }

    /// <summary>
    /// State is cleared only when focus is lost and input is no longer allowed, so keys held at
    /// that moment are not left reported as down.
    /// </summary>
    private void OnApplicationFocusChanged(bool focused)
    {
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        if (!focused && !_inputAllowed) ClearAllState();
    }

    private void OnEditorPauseChanged(bool paused) { }

    /// <summary>
    /// Does nothing unless the FixedUpdate loop is enabled; it then clears only that loop's press
    /// latches and leaves held keys as they are.
    /// </summary>
    private void OnTimeScalePauseChanged(bool paused)
    {
        if ((ReInput.configVars.updateLoop & UpdateLoopSetting.FixedUpdate) == 0) return;
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        lock (_lock)
        {
            _updateLoopDataSet[_updateLoopDataSet.fixedUpdateSetIndex].ClearFrameState();
        }
    }

    /// <summary>
    /// Clears the latches of the loop that just ended; the per-frame check makes a second clear in
    /// the same frame a no-op.
    /// </summary>
    private void OnUpdateEnded(UpdateLoopType updateLoop)
    {
        lock (_lock)
        {
            _updateLoopDataSet.Get(updateLoop).OnUpdateEnded();
        }
    }

    private void ClearAllState()
    {
        lock (_lock)
        {
            int c = _updateLoopDataSet.Count;
            for (int i = 0; i < c; i++)
            {
                _updateLoopDataSet[i].Clear();
            }
        }
    }

    /// <summary>
    /// Builds KeyCount button elements whose id equals their index, names each from
    /// Consts.keyboardKeyNames, and passes empty axis arrays, so the map has buttons only.
    /// </summary>
    private static HardwareControllerMap_Game CreateHardwareMap()
    {
        ControllerElementIdentifier[] keys = new ControllerElementIdentifier[KeyCount];
        for (int i = 0; i < keys.Length; i++)
        {
            // Element id i matches index i in _keyStates, which is what lets UpdateInputData write
            // buttonValues[i] straight from the state arrays.
            keys[i] = new ControllerElementIdentifier(i, Consts.keyboardKeyNames[i], Consts.keyboardKeyNames[i], string.Empty, ControllerElementType.Button, true);
        }
        int[] guids = new int[KeyCount];
        for (int i = 0; i < guids.Length; i++)
        {
            guids[i] = keys[i].id;
        }
        HardwareButtonInfo[] buttons = new HardwareButtonInfo[KeyCount];
        for (int i = 0; i < buttons.Length; i++)
        {
            buttons[i] = new HardwareButtonInfo();
        }
        // Create the virtual hardware map for Keyboard
        return new HardwareControllerMap_Game("Keyboard", new HardwareControllerMapIdentifier(), keys, guids, new int[0], new AxisCalibrationData[0], new AxisRange[0], new HardwareAxisInfo[0], buttons, null);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~KeyboardSource()
    {
        Dispose(false);
    }

    /// <summary>
    /// The _disposed guard makes repeated calls unsubscribe only once; the finalizer also reaches
    /// this with disposing set to false.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed) return;
        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;
        _disposed = true;
    }

    // Writes the key codes for the event into the supplied array without allocating and returns how many were written.
    public static int GetKeyCodes(KeyboardEvent keyboardEvent, KeyCode[] keyCodes)
    {
        // Generic modifiers are first resolved to a side. Example: ControlKey with bit 2 set in
        // ScanCodeFlags becomes RControlKey, and later LeftControl or RightControl through the
        // switch below.
        Keys key = keyboardEvent.Key;
        switch (key)
        {
            case Keys.ShiftKey:
                key = keyboardEvent.MakeCode == RightShiftMakeCode ? Keys.RShiftKey : Keys.LShiftKey;
                break;
            case Keys.ControlKey:
                key = ((short)keyboardEvent.ScanCodeFlags & ExtendedKeyFlag) != 0 ? Keys.RControlKey : Keys.LControlKey;
                break;
            case Keys.Menu:
                key = ((short)keyboardEvent.ScanCodeFlags & ExtendedKeyFlag) != 0 ? Keys.RMenu : Keys.LMenu;
                break;
        }

        // The caller's array needs room for two entries, because RMenu writes two codes.
        int count = 0;
        // Called for every event, but the native name query runs only when the layout handle
        // changes.
        KeyboardLayouts.KeyboardIdentifier layout = GetCurrentKeyboardLayout();
        NativeKeyboard.MapVirtualKey((uint)(int)keyboardEvent.Key, KeyboardLayouts.VirtualKeyToScanCode);

        // Checks the side-resolved key; layout-dependent keys return 0 or 1 code and never reach
        // the switch.
        if (IsLayoutDependentKey(key))
        {
            KeyCode layoutKeyCode;
            if (!TryGetLayoutKeyCode(key, layout, out layoutKeyCode)) return count;
            keyCodes[count++] = layoutKeyCode;
            return count;
        }

        // Keys with no case here leave count at 0, and the caller then records nothing.
        switch (key)
        {
            case Keys.None: keyCodes[count++] = KeyCode.None; break;
            case Keys.Back: keyCodes[count++] = KeyCode.Backspace; break;
            case Keys.Tab: keyCodes[count++] = KeyCode.Tab; break;
            case Keys.Clear: keyCodes[count++] = KeyCode.Clear; break;
            // With the extended flag set, the Return virtual key came from the keypad, so it maps
            // to KeypadEnter.
            case Keys.Return:
                keyCodes[count++] = ((short)keyboardEvent.ScanCodeFlags & ExtendedKeyFlag) != 0 ? KeyCode.KeypadEnter : KeyCode.Return;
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
            // Both codes are written, so a binding to either AltGr or RightAlt reacts to the same
            // physical key.
            case Keys.RMenu:
                keyCodes[count++] = KeyCode.AltGr;
                keyCodes[count++] = KeyCode.RightAlt;
                break;
        }

        return count;
    }

    /// <summary>
    /// GetKeyboardLayout(0) asks for the calling thread's layout. The layout name is parsed as hex,
    /// for example "00000407" gives 0x407 = 1031, and the result is kept only if it equals a
    /// declared identifier; otherwise United States English is used.
    /// </summary>
    private static unsafe KeyboardLayouts.KeyboardIdentifier GetCurrentKeyboardLayout()
    {
        IntPtr layoutHandle = NativeKeyboard.GetKeyboardLayout(0);
        if (layoutHandle == _lastKeyboardLayoutHandle) return _currentKeyboardLayout;

        KeyboardLayouts.KeyboardIdentifier layout = KeyboardLayouts.KeyboardIdentifier.United_States_English;
        // Stack buffer for the UTF-16 layout name; PtrToStringUni reads up to the first null
        // character.
        byte* buffer = stackalloc byte[128];
        NativeKeyboard.GetKeyboardLayoutName((IntPtr)buffer);
        string layoutName = Marshal.PtrToStringUni((IntPtr)buffer);
        int layoutId;
        if (int.TryParse(layoutName, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out layoutId))
        {
            int index = ArrayTools.IndexOf(_keyboardIdentifierValues, layoutId);
            if (index >= 0) layout = (KeyboardLayouts.KeyboardIdentifier)_keyboardIdentifierValues[index];
        }

        // The cache is updated even when resolution fell back, so later calls with the same handle
        // skip the name query.
        _lastKeyboardLayoutHandle = layoutHandle;
        _currentKeyboardLayout = layout;
        return layout;
    }

    /// <summary>
    /// Uses the layout's own table, or the 1033 table when the layout has none. A key missing from
    /// a non-US table is retried in the 1033 table. On false, keyCode is left as KeyCode.None.
    /// </summary>
    private static bool TryGetLayoutKeyCode(Keys key, KeyboardLayouts.KeyboardIdentifier layout, out KeyCode keyCode)
    {
        keyCode = KeyCode.None;
        Dictionary<int, KeyCode> keyMap;
        if (!_layoutKeyMaps.TryGetValue((int)layout, out keyMap))
        {
            keyMap = _layoutKeyMaps[UnitedStatesEnglishLayoutId];
        }
        bool found = keyMap.TryGetValue((int)key, out keyCode);
        if (!found && layout != KeyboardLayouts.KeyboardIdentifier.United_States_English)
        {
            keyMap = _layoutKeyMaps[UnitedStatesEnglishLayoutId];
            found = keyMap.TryGetValue((int)key, out keyCode);
        }
        return found;
    }

    /// <summary>
    /// Linear search over the short static array.
    /// </summary>
    private static bool IsLayoutDependentKey(Keys key)
    {
        return ArrayTools.Contains<int>(_layoutDependentKeys, (int)key);
    }

    /// <summary>
    /// Key state for one update loop: held flags plus a latch for each up-to-down transition, both
    /// indexed like the hardware map's buttons.
    /// </summary>
    private class UpdateLoopState
    {
        #region Consts
        /// <summary>
        /// The most codes GetKeyCodes writes for one event (the RMenu case), and the length of
        /// _keyCodeBuffer.
        /// </summary>
        private const int MaxKeyCodesPerEvent = 2;
        #endregion

        private readonly UpdateLoopType _updateLoop;
        private bool[] _keyStates;
        /// <summary>
        /// Latches each down edge, so a press and release within one frame still reads as pressed
        /// once.
        /// </summary>
        private bool[] _keyDownThisFrame;
        /// <summary>
        /// Absolute frame number when the latches were last cleared by ClearFrameStateIfNewFrame.
        /// </summary>
        private uint _lastClearedFrame;

        public UpdateLoopState(UpdateLoopType updateLoop)
        {
            this._updateLoop = updateLoop;
            this._keyStates = new bool[KeyCount];
            this._keyDownThisFrame = new bool[KeyCount];
        }

        public void AddEvent(KeyboardEvent keyboardEvent)
        {
            // _keyCodeBuffer is static and shared by every loop state; its contents are
            // overwritten by each call and used right away.
            int count = KeyboardSource.GetKeyCodes(keyboardEvent, _keyCodeBuffer);
            for (int i = 0; i < count; i++)
            {
                int keyValue = (int)_keyCodeBuffer[i];
                // Skips codes whose value is outside the reverse lookup.
                if (keyValue < 0 || keyValue >= KeyboardSource._keyValueToIndex.Length) continue;

                bool isDown;
                // Only KeyDown and SystemKeyDown count as down; any other state marks the key
                // released.
                switch (keyboardEvent.State)
                {
                    case KeyStateFlags.KeyDown:
                    case KeyStateFlags.SystemKeyDown:
                        isDown = true;
                        break;
                    default:
                        isDown = false;
                        break;
                }

                int index = KeyboardSource._keyValueToIndex[keyValue];
                bool wasDown = _keyStates[index];
                _keyStates[index] = isDown;
                // The latch is set only on an up-to-down change. Example: down, down, up within
                // one frame sets the latch once, ignores the repeat, then clears the held flag
                // while the latch stays true.
                if (wasDown || !isDown) continue;
                _keyDownThisFrame[index] = true;
            }
        }

        /// <summary>
        /// OR-ing in the latch reports a key released earlier in the frame as pressed for this
        /// read; the latches are then cleared once for the frame.
        /// </summary>
        public void UpdateInputData(ControllerDataUpdater dataUpdater)
        {
            bool[] buttonValues = dataUpdater.buttonValues;
            for (int i = 0; i < KeyCount; i++)
            {
                buttonValues[i] = _keyStates[i] || _keyDownThisFrame[i];
            }
            ClearFrameStateIfNewFrame();
        }

        public void OnUpdateEnded()
        {
            ClearFrameStateIfNewFrame();
        }

        /// <summary>
        /// Whichever runs first in a frame, UpdateInputData or OnUpdateEnded, does the clear; the
        /// other sees the same absFrame and returns.
        /// </summary>
        private void ClearFrameStateIfNewFrame()
        {
            if (_lastClearedFrame == ReInput.absFrame) return;
            ClearFrameState();
            _lastClearedFrame = ReInput.absFrame;
        }

        public void ClearFrameState()
        {
            Array.Clear(_keyDownThisFrame, 0, KeyCount);
        }

        /// <summary>
        /// Full reset of held keys and latches, used by Clear, Reset and the focus handler.
        /// </summary>
        public void Clear()
        {
            Array.Clear(_keyStates, 0, KeyCount);
            Array.Clear(_keyDownThisFrame, 0, KeyCount);
        }

        #region Static

        private static readonly KeyCode[] _keyCodeBuffer = new KeyCode[MaxKeyCodesPerEvent];

        private enum ButtonPhase
        {
            Idle = 0,
            Pressed = 1,
            Released = 2,
        }

        #endregion
    }
}
