/*
 * Turns Windows keyboard state into per-update-loop button values for Rewired's keyboard
 * controller. Key changes enter through ProcessRawKey, either as raw events supplied by callers or
 * from ReadRawKeyboard, which polls the whole virtual-key table and creates events only for keys
 * whose state differs from _rawInput. ProcessRawKey splits generic Shift, Control and Alt into
 * left and right keys, records the state in _rawInput and hands the event to every
 * KeyboardLoopData, which maps the virtual key to KeyCodes through FillKeyCodes and then to a
 * button index. UpdateInputData copies the current loop's buttons out, and ReInput events clear
 * per-frame latches or all state. Mutable per-instance state is guarded by _rawInputLockObj.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Libraries.SharpDX.RawInput;
using Rewired.Libraries.SharpDX.Windows.Forms;
using Rewired.Utils;
using UnityEngine;

/// <summary>
/// Keyboard with Windows Raw Input API keyboard support.
/// </summary>
[SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed")]
internal class KeyboardInputSource : IDisposable, IUnifiedKeyboardSource {

    /// <summary>
    /// Number of keyboard button elements in the hardware map and the length of each
    /// KeyboardLoopData buffer.
    /// </summary>
    const int _buttonCount = 132;
    /// <summary>
    /// Size of the Win32 virtual-key state table; GetKeyboardState fills one byte per virtual key,
    /// and _rawInput is indexed by virtual-key value.
    /// </summary>
    const int _keyStateCount = 256;

    /// <summary>
    /// The update loop events.
    /// </summary>
    UpdateLoopDataSet<KeyboardLoopData> _updateLoopEventSets;

    /// <summary>
    /// Guards _rawInput and the update loop sets; ReadRawKeyboard takes it and then calls
    /// ProcessRawKey, which takes it again, which works because a C# lock is reentrant on the same
    /// thread.
    /// </summary>
    readonly object _rawInputLockObj = new object();
    /// <summary>
    /// Last known down state per virtual key, written only by ProcessRawKey; ReadRawKeyboard
    /// compares the polled state against it so only transitions become events.
    /// </summary>
    bool[] _rawInput = new bool[_keyStateCount];
    /// <summary>
    /// Single event object reused by ReadRawKeyboard; each field is reset and rewritten before
    /// every ProcessRawKey call, so changes ProcessRawKey makes to VirtualKey do not carry over.
    /// </summary>
    readonly KeyboardEventQueue _rawKeyboardInputData = new KeyboardEventQueue();

    /// <summary>
    /// Built on first HardwareMap access and then reused.
    /// </summary>
    HardwareControllerMap_Game _optimizedMap;

    /// <summary>
    /// Refreshed from ReInput.IsInputAllowed on each poll, focus change and time-scale pause
    /// change; while false, ProcessRawKey discards every event.
    /// </summary>
    bool _isPlaying;
    /// <summary>
    /// Last value from HidInputSource.TryGetInputDeviceIndex, or 1 when that call fails; compared
    /// again on suspend changes.
    /// </summary>
    int _lastKnownRawInputDeviceIndex;
    /// <summary>
    /// Lookup from a KeyCode value to its position in Consts._keyboardKeyValues, which is also the
    /// button index; entries with no key hold -1.
    /// </summary>
    static readonly int[] _rawInputKeyToRewiredKeyCodeValues;
    static readonly int _rawInputKeyToRewiredKeyCodeLastIndex;

    bool _disposed;

    /// <summary>
    /// Layout identifier cached for the handle in _cacheKeyboardIdentifierLayoutHandle, so the
    /// layout name is only re-read when the handle changes.
    /// </summary>
    static KeyboardLayouts.KeyboardIdentifier _cachedKeyboardIdentifier;
    static IntPtr _cacheKeyboardIdentifierLayoutHandle;
    static readonly int[] _keyboardIdentifierValues;
    /// <summary>
    /// Per-layout tables from OEM virtual-key code to KeyCode; the United States English table is
    /// the fallback, and the other tables list only the codes that differ from it.
    /// </summary>
    static Dictionary<int, Dictionary<int, KeyCode>> _keyboardIdentifierToKeyCodeMap;
    /// <summary>
    /// Virtual keys that FillKeyCodes resolves through the layout tables instead of its fixed
    /// switch.
    /// </summary>
    static readonly int[] _oemKeyValues;

    #region Constructors

    /// <summary>
    /// Initializes the <see cref="KeyboardInputSource" /> class.
    /// </summary>
    static KeyboardInputSource() {
        // Default identifier returned until GetKeyboardIdentifier reads a layout.
        _cachedKeyboardIdentifier = KeyboardLayouts.KeyboardIdentifier.United_States_English;

        // Create the rawInput to keyCode mappings
        int[] keyCodeValues = Consts._keyboardKeyValues;
        int keyCodeValueCount = keyCodeValues.Length;

        // Set the size of the mapping by getting the largest value in the key code values array
        int arrSize = 0;
        // Finds the largest KeyCode value so the lookup can be indexed directly by KeyCode; for
        // example, key values {8, 9, 13} would give a last index of 13 and an array of 14 entries.
        for(int i = 0; i < keyCodeValueCount; i++) {
            if(keyCodeValues[i] <= arrSize) continue;
            arrSize = keyCodeValues[i];
        }
        _rawInputKeyToRewiredKeyCodeLastIndex = arrSize;

        _rawInputKeyToRewiredKeyCodeValues = new int[_rawInputKeyToRewiredKeyCodeLastIndex + 1];
        // Marks every slot as unmapped before the real positions are written, so KeyCodes absent
        // from Consts._keyboardKeyValues read as -1.
        ArrayTools.Fill<int>(_rawInputKeyToRewiredKeyCodeValues, -1);

        // Set the mapping
        for(int i = 0; i < keyCodeValueCount; i++) {
            // Stores the position, not the KeyCode: with values {8, 9, 13}, entry 13 becomes 2 and
            // entry 8 becomes 0. If a value appeared twice, the later position would win.
            _rawInputKeyToRewiredKeyCodeValues[keyCodeValues[i]] = i;
        }

        // Underlying values of every KeyboardIdentifier, searched by GetKeyboardIdentifier to
        // match the parsed layout id.
        _keyboardIdentifierValues = Enum.GetValues(typeof(KeyboardLayouts.KeyboardIdentifier)) as int[]; // ordered list of keyboard identifiers

        _keyboardIdentifierToKeyCodeMap = new Dictionary<int, Dictionary<int, KeyCode>>();
        _keyboardIdentifierToKeyCodeMap.Add(
            (int)KeyboardLayouts.KeyboardIdentifier.United_States_English,
            new Dictionary<int, KeyCode>() {
                // VK Code, Keycode.
                // See all vk code values: http://msdn.microsoft.com/en-us/library/windows/desktop/dd375731(v=vs.85).aspx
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
            });
        // Keys 2057, 1106 and 1031 are compared against the identifier from GetKeyboardIdentifier
        // cast to int, so each table only takes effect when KeyboardIdentifier has a member with
        // that value.
        _keyboardIdentifierToKeyCodeMap.Add(
          2057, // en-GB
          new Dictionary<int, KeyCode>() {
                // VK Code, Keycode. Only put vk codes here that are different than en-US.
                // See all vk code values: http://msdn.microsoft.com/en-us/library/windows/desktop/dd375731(v=vs.85).aspx
                { 223, KeyCode.BackQuote },
                { 192, KeyCode.Quote }
          });
        _keyboardIdentifierToKeyCodeMap.Add(
          1106, // cy-GB
          new Dictionary<int, KeyCode>() {
                // VK Code, Keycode. Only put vk codes here that are different than en-US.
                // See all vk code values: http://msdn.microsoft.com/en-us/library/windows/desktop/dd375731(v=vs.85).aspx
                { 223, KeyCode.BackQuote },
                { 192, KeyCode.Quote }
          });
        // For this layout, vk 219 and 221 yield Backslash and BackQuote; every other OEM code
        // falls back to the United States English table in TryMapCustomKeycode.
        _keyboardIdentifierToKeyCodeMap.Add(
        1031, // de-DE
        new Dictionary<int, KeyCode>() {
        // VK Code, Keycode. Only put vk codes here that are different than en-US.
        // See all vk code values: http://msdn.microsoft.com/en-us/library/windows/desktop/dd375731(v=vs.85).aspx
        { 219, KeyCode.Backslash },
        { 221, KeyCode.BackQuote }
        });

        // Virtual keys whose meaning depends on the keyboard layout
        _oemKeyValues = new int[] { 186, 191, 192, 219, 220, 221, 222, 223, 226, 226, 254, 221, 188, 189, 219, 190, 220, 187, 191, 222, 186, 192 };
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="KeyboardInputSource" /> class.
    /// </summary>
    /// <param name="updateLoopSetting">The setting that defines the update loops for which input data is kept.</param>
    public KeyboardInputSource(UpdateLoopSetting updateLoopSetting) {
        // Seeds _lastKnownRawInputDeviceIndex so the first OnSuspendChanged compares against the
        // index at construction rather than zero.
        GetDiffFromKnownAndLastInputBufferTicksFromNative();

        // One KeyboardLoopData per update loop enabled in the setting, stored at the position of
        // its loop type in the list filled by EnumConverter.ToUpdateLoopTypes.
        _updateLoopEventSets = new UpdateLoopDataSet<KeyboardLoopData>(updateLoopSetting);
        using(var pooledObj = TempListPool.GetTList<UpdateLoopType>(3))
        {
            var types = pooledObj.list;
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, types);

            for(int i = 0; i < types.Count; i++)
            {
                _updateLoopEventSets[i] = new KeyboardLoopData(types[i]);
            }
        }

        // Initial allowance check; the four handlers attached below stay attached until Dispose5
        // runs.
        _isPlaying = ReInput.IsInputAllowed(ControllerType.Keyboard);
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent += OnPauseChanged;
        ReInput.UpdateEndedEvent += OnUpdateLoopEnded;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
    }

    #endregion Constructors

    #region Public Methods

    /// <summary>
    /// Polls the keyboard state and creates key events for keys whose state differs from the known state.
    /// </summary>
    public unsafe void ReadRawKeyboard(UpdateLoopType updateLoop) {
        // Selects which loop set is current before polling; UpdateInputData later reads from that
        // current set.
        _updateLoopEventSets.SetUpdateLoop(updateLoop);

        // Because ProcessRawKey leaves _rawInput untouched while input is not allowed, a poll
        // after input becomes allowed again resends any key whose state changed in the meantime.
        _isPlaying = ReInput.IsInputAllowed(ControllerType.Keyboard);

        lock(_rawInputLockObj) {
            try {
                // GetKeyboardState needs a 256-byte buffer; stack allocation avoids a heap array
                // on every poll, and a false return leaves all state as it was.
                byte* buf = stackalloc byte[_keyStateCount]; // 256 = max possible key states
                if(!NativeKeyboard.GetKeyboardState((IntPtr)buf)) return;

                for(int i = 0; i < _keyStateCount; i++) {
                    // Mouse buttons are not keys, and the generic Shift, Control and Alt codes are
                    // skipped so each modifier is reported only through its left or right virtual
                    // key, which the polled table also holds.
                    switch((Keys)i) {
                        // Mouse buttons and generic modifiers are skipped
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

                    // The high bit of each byte marks a key as down; for example 0x81 is down and
                    // 0x01 is up.
                    bool isDown = (buf[i] & 0x80) != 0;
                    if(isDown) {
                        // Emits a down event only on an up-to-down transition against _rawInput,
                        // so a held key produces one event, not one per poll.
                        if(_rawInput[i]) continue; // key is already down
                        _rawKeyboardInputData.Reset();
                        _rawKeyboardInputData.Time = ReInput.realTime;
                        _rawKeyboardInputData.Device = IntPtr.Zero;
                        _rawKeyboardInputData.VirtualKey = (Keys)i;
                        _rawKeyboardInputData.MakeCode = 0;
                        // The make code is 0 and no E0 flag is set, so a polled Return always maps
                        // to KeyCode.Return, never KeypadEnter.
                        _rawKeyboardInputData.ScanCodeFlags = ScanCodeFlags.Make;
                        _rawKeyboardInputData.Message = KeyState.KeyFirst;
                        _rawKeyboardInputData.ExtraInformation = 0;
                        ProcessRawKey(_rawKeyboardInputData);
                    } else {
                        // Symmetric release: only keys recorded as down get an up event.
                        if(!_rawInput[i]) continue; // key is already up
                        _rawKeyboardInputData.Reset();
                        _rawKeyboardInputData.Time = ReInput.realTime;
                        _rawKeyboardInputData.Device = IntPtr.Zero;
                        _rawKeyboardInputData.VirtualKey = (Keys)i;
                        _rawKeyboardInputData.MakeCode = 0;
                        _rawKeyboardInputData.ScanCodeFlags = ScanCodeFlags.Break;
                        _rawKeyboardInputData.Message = KeyState.KeyUp;
                        _rawKeyboardInputData.ExtraInformation = 0;
                        ProcessRawKey(_rawKeyboardInputData);
                    }
                }
            } catch {
            }
        }
    }

    /// <summary>
    /// Processes a raw keyboard event and writes it to the key state and the update loop data.
    /// </summary>
    public void ProcessRawKey(KeyboardEventQueue data) {
        // While input is not allowed the event is discarded before touching _rawInput or any loop
        // set.
        if(!_isPlaying) return;

        switch(data.VirtualKey) {
            case Keys.ShiftKey:
                // Converts the scan code into a side-specific virtual key; when it yields neither
                // left nor right Shift, the key-state fallback below runs.
                data.VirtualKey = (Keys)(int)NativeKeyboard.MapVirtualKey((uint)data.MakeCode, KeyboardLayouts.MAPVK_VSC_TO_VK_EX);
                if(data.VirtualKey == Keys.LShiftKey || data.VirtualKey == Keys.RShiftKey) break;

                {
                    // The Shift key could not be identified, so the key states are used to find it
                    KeyState message = data.Message;
                    // Counts KeyFirst, SystemKeyDown and KeyLast as a press for this fallback.
                    bool isDown = message == KeyState.KeyFirst || message == KeyState.SystemKeyDown || message == KeyState.KeyLast;
                    bool leftDown = (NativeKeyboard.GetKeyState((int)Keys.LShiftKey) & 0x8000) != 0;
                    bool rightDown = (NativeKeyboard.GetKeyState((int)Keys.RShiftKey) & 0x8000) != 0;

                    // For a press, the asynchronous state decides the side, and each side that
                    // reads as down is processed by a recursive call; the recursion ends because
                    // the virtual key is then LShiftKey or RShiftKey, which this switch does not
                    // handle.
                    if(isDown) {
                        bool leftAsyncDown = (NativeKeyboard.GetAsyncKeyState((int)Keys.LShiftKey) & 0x8000) != 0;
                        bool rightAsyncDown = (NativeKeyboard.GetAsyncKeyState((int)Keys.RShiftKey) & 0x8000) != 0;
                        if(leftAsyncDown) {
                            data.VirtualKey = Keys.LShiftKey;
                            ProcessRawKey(data);
                        }
                        if(rightAsyncDown) {
                            data.VirtualKey = Keys.RShiftKey;
                            ProcessRawKey(data);
                        }
                        return;
                    }

                    // For a release, GetKeyState decides: both sides down means the event is
                    // ignored, exactly one down attributes the event to that side.
                    if(leftDown && rightDown) return;
                    if(leftDown) {
                        data.VirtualKey = Keys.LShiftKey;
                        break;
                    }
                    if(rightDown) {
                        data.VirtualKey = Keys.RShiftKey;
                        break;
                    }

                    // Release both
                    data.VirtualKey = Keys.LShiftKey;
                    ProcessRawKey(data);
                    data.VirtualKey = Keys.RShiftKey;
                    ProcessRawKey(data);
                    return;
                }

            case Keys.ControlKey:
                Keys controlKey = (Keys)(int)NativeKeyboard.MapVirtualKey((uint)data.MakeCode, KeyboardLayouts.MAPVK_VSC_TO_VK_EX);
                // Events whose scan code does not map to a left or right Control are dropped; for
                // those that do, the E0 flag rather than the mapped code chooses the side.
                if(controlKey != Keys.LControlKey && controlKey != Keys.RControlKey) return;
                data.VirtualKey = (data.ScanCodeFlags & ScanCodeFlags.E0) != 0 ? Keys.RControlKey : Keys.LControlKey;
                break;

            case Keys.Menu:
                // No scan-code check for Alt: E0 set means right Alt, otherwise left Alt.
                data.VirtualKey = (data.ScanCodeFlags & ScanCodeFlags.E0) != 0 ? Keys.RMenu : Keys.LMenu;
                break;
        }

        lock(_rawInputLockObj) {
            // Only KeyFirst and SystemKeyDown mark a key as down; every other message, including
            // KeyLast, marks it up.
            switch(data.Message) {
                case KeyState.KeyFirst:
                case KeyState.SystemKeyDown:
                    _rawInput[(int)data.VirtualKey] = true;
                    break;
                default:
                    _rawInput[(int)data.VirtualKey] = false;
                    break;
            }

            // Every loop set receives every event, so each update loop keeps its own latch of
            // presses regardless of which loop is current.
            int count = _updateLoopEventSets.Count;
            for(int i = 0; i < count; i++) {
                _updateLoopEventSets[i].ApplyRawEvent(data);
            }
        }
    }

    /// <summary>
    /// Clears the input data.
    /// </summary>
    public void OnInputPauseChanged(bool paused) {
        // Clears held and latched state in every loop set whether pausing or resuming.
        ClearUpdateLoopData();
    }

    /// <summary>
    /// Clears the input data if the device index went back.
    /// </summary>
    public void OnSuspendChanged(bool suspended) {
        // A negative change, for example 5 falling to 2, clears all loop data; an unchanged or
        // rising index leaves it.
        int diff = GetDiffFromKnownAndLastInputBufferTicksFromNative();
        if(diff < 0) {
            ClearUpdateLoopData();
        }
    }

    /// <summary>
    /// Converts the virtual key of the event into key codes.
    /// </summary>
    /// <returns>The number of key codes written to the output.</returns>
    public static int FillKeyCodes(KeyboardEventQueue data, KeyCode[] output) {
        // Callers must pass an array of at least two entries, because Right Alt writes two codes;
        // the return value is how many were written, 0 for unsupported keys.
        Keys vk = data.VirtualKey;
        int count = 0;
        // Read before the OEM check on every call, including non-OEM keys.
        KeyboardLayouts.KeyboardIdentifier identifier = GetKeyboardIdentifier();

        // These keys depend on the keyboard layout
        if(IsOemKey(vk)) {
            KeyCode code;
            // OEM punctuation keys yield at most one code, taken from the current layout's table.
            if(TryMapCustomKeycode(vk, identifier, out code)) {
                output[count++] = code;
            }
            return count;
        }

        switch(vk) {
            case Keys.None: output[count++] = KeyCode.None; break;
            case Keys.Back: output[count++] = KeyCode.Backspace; break;
            case Keys.Tab: output[count++] = KeyCode.Tab; break;
            case Keys.Clear: output[count++] = KeyCode.Clear; break;
            case Keys.Return:
                // Return with the E0 extended flag is the keypad Enter key.
                output[count++] = (data.ScanCodeFlags & ScanCodeFlags.E0) != 0 ? KeyCode.KeypadEnter : KeyCode.Return;
                break;
            case Keys.Pause: output[count++] = KeyCode.Pause; break;
            case Keys.Capital: output[count++] = KeyCode.CapsLock; break;
            case Keys.Escape: output[count++] = KeyCode.Escape; break;
            case Keys.Space: output[count++] = KeyCode.Space; break;
            case Keys.Prior: output[count++] = KeyCode.PageUp; break;
            case Keys.Next: output[count++] = KeyCode.PageDown; break;
            case Keys.End: output[count++] = KeyCode.End; break;
            case Keys.Home: output[count++] = KeyCode.Home; break;
            case Keys.Left: output[count++] = KeyCode.LeftArrow; break;
            case Keys.Up: output[count++] = KeyCode.UpArrow; break;
            case Keys.Right: output[count++] = KeyCode.RightArrow; break;
            case Keys.Down: output[count++] = KeyCode.DownArrow; break;
            case Keys.Print: output[count++] = KeyCode.Print; break;
            case Keys.Insert: output[count++] = KeyCode.Insert; break;
            case Keys.Delete: output[count++] = KeyCode.Delete; break;
            case Keys.Help: output[count++] = KeyCode.Help; break;
            case Keys.D0: output[count++] = KeyCode.Alpha0; break;
            case Keys.D1: output[count++] = KeyCode.Alpha1; break;
            case Keys.D2: output[count++] = KeyCode.Alpha2; break;
            case Keys.D3: output[count++] = KeyCode.Alpha3; break;
            case Keys.D4: output[count++] = KeyCode.Alpha4; break;
            case Keys.D5: output[count++] = KeyCode.Alpha5; break;
            case Keys.D6: output[count++] = KeyCode.Alpha6; break;
            case Keys.D7: output[count++] = KeyCode.Alpha7; break;
            case Keys.D8: output[count++] = KeyCode.Alpha8; break;
            case Keys.D9: output[count++] = KeyCode.Alpha9; break;
            case Keys.A: output[count++] = KeyCode.A; break;
            case Keys.B: output[count++] = KeyCode.B; break;
            case Keys.C: output[count++] = KeyCode.C; break;
            case Keys.D: output[count++] = KeyCode.D; break;
            case Keys.E: output[count++] = KeyCode.E; break;
            case Keys.F: output[count++] = KeyCode.F; break;
            case Keys.G: output[count++] = KeyCode.G; break;
            case Keys.H: output[count++] = KeyCode.H; break;
            case Keys.I: output[count++] = KeyCode.I; break;
            case Keys.J: output[count++] = KeyCode.J; break;
            case Keys.K: output[count++] = KeyCode.K; break;
            case Keys.L: output[count++] = KeyCode.L; break;
            case Keys.M: output[count++] = KeyCode.M; break;
            case Keys.N: output[count++] = KeyCode.N; break;
            case Keys.O: output[count++] = KeyCode.O; break;
            case Keys.P: output[count++] = KeyCode.P; break;
            case Keys.Q: output[count++] = KeyCode.Q; break;
            case Keys.R: output[count++] = KeyCode.R; break;
            case Keys.S: output[count++] = KeyCode.S; break;
            case Keys.T: output[count++] = KeyCode.T; break;
            case Keys.U: output[count++] = KeyCode.U; break;
            case Keys.V: output[count++] = KeyCode.V; break;
            case Keys.W: output[count++] = KeyCode.W; break;
            case Keys.X: output[count++] = KeyCode.X; break;
            case Keys.Y: output[count++] = KeyCode.Y; break;
            case Keys.Z: output[count++] = KeyCode.Z; break;
            case Keys.LWin: output[count++] = KeyCode.LeftCommand; break;
            case Keys.RWin: output[count++] = KeyCode.RightCommand; break;
            case Keys.Apps: output[count++] = KeyCode.Menu; break;
            case Keys.NumPad0: output[count++] = KeyCode.Keypad0; break;
            case Keys.NumPad1: output[count++] = KeyCode.Keypad1; break;
            case Keys.NumPad2: output[count++] = KeyCode.Keypad2; break;
            case Keys.NumPad3: output[count++] = KeyCode.Keypad3; break;
            case Keys.NumPad4: output[count++] = KeyCode.Keypad4; break;
            case Keys.NumPad5: output[count++] = KeyCode.Keypad5; break;
            case Keys.NumPad6: output[count++] = KeyCode.Keypad6; break;
            case Keys.NumPad7: output[count++] = KeyCode.Keypad7; break;
            case Keys.NumPad8: output[count++] = KeyCode.Keypad8; break;
            case Keys.NumPad9: output[count++] = KeyCode.Keypad9; break;
            case Keys.Multiply: output[count++] = KeyCode.KeypadMultiply; break;
            case Keys.Add: output[count++] = KeyCode.KeypadPlus; break;
            case Keys.Subtract: output[count++] = KeyCode.KeypadMinus; break;
            case Keys.Decimal: output[count++] = KeyCode.KeypadPeriod; break;
            case Keys.Divide: output[count++] = KeyCode.KeypadDivide; break;
            case Keys.F1: output[count++] = KeyCode.F1; break;
            case Keys.F2: output[count++] = KeyCode.F2; break;
            case Keys.F3: output[count++] = KeyCode.F3; break;
            case Keys.F4: output[count++] = KeyCode.F4; break;
            case Keys.F5: output[count++] = KeyCode.F5; break;
            case Keys.F6: output[count++] = KeyCode.F6; break;
            case Keys.F7: output[count++] = KeyCode.F7; break;
            case Keys.F8: output[count++] = KeyCode.F8; break;
            case Keys.F9: output[count++] = KeyCode.F9; break;
            case Keys.F10: output[count++] = KeyCode.F10; break;
            case Keys.F11: output[count++] = KeyCode.F11; break;
            case Keys.F12: output[count++] = KeyCode.F12; break;
            case Keys.F13: output[count++] = KeyCode.F13; break;
            case Keys.F14: output[count++] = KeyCode.F14; break;
            case Keys.F15: output[count++] = KeyCode.F15; break;
            case Keys.NumLock: output[count++] = KeyCode.Numlock; break;
            case Keys.Scroll: output[count++] = KeyCode.ScrollLock; break;
            case Keys.LShiftKey: output[count++] = KeyCode.LeftShift; break;
            case Keys.RShiftKey: output[count++] = KeyCode.RightShift; break;
            case Keys.LControlKey: output[count++] = KeyCode.LeftControl; break;
            case Keys.RControlKey: output[count++] = KeyCode.RightControl; break;
            case Keys.LMenu: output[count++] = KeyCode.LeftAlt; break;
            case Keys.RMenu:
                // Right Alt reports both AltGr and RightAlt, which is why the scratch arrays hold
                // two entries.
                output[count++] = KeyCode.AltGr;
                output[count++] = KeyCode.RightAlt;
                break;
            default:
                // Not supported
                break;
        }

        return count;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Updates the last known device index and returns how much it changed.
    /// </summary>
    /// <returns>The new device index minus the previous one.</returns>
    int GetDiffFromKnownAndLastInputBufferTicksFromNative() {
        // Returns the new index minus the previous one; on failure the stored index becomes 1, so
        // a previous value of 4 returns -3.
        int known = _lastKnownRawInputDeviceIndex;
        int current;
        if(HidInputSource.TryGetInputDeviceIndex(ShareMode.Shared, out current)) {
            _lastKnownRawInputDeviceIndex = current;
        } else {
            _lastKnownRawInputDeviceIndex = 1;
        }
        return _lastKnownRawInputDeviceIndex - known;
    }

    /// <summary>
    /// Losing focus while input is no longer allowed clears all loop data; gaining focus only
    /// refreshes _isPlaying.
    /// </summary>
    void OnApplicationFocusChanged(bool focus) {
        _isPlaying = ReInput.IsInputAllowed(ControllerType.Keyboard);
        if(!focus && !_isPlaying) {
            ClearUpdateLoopData();
        }
    }

    /// <summary>
    /// Handler registered for editor pause changes; it leaves all state as it is.
    /// </summary>
    void OnPauseChanged(bool paused) {
    }

    void OnTimeScalePauseChanged(bool paused)
    {
        // Does nothing unless FixedUpdate is among the configured update loops, since only the
        // fixed-update set is touched below.
        if((ReInput.configVars.updateLoop & UpdateLoopSetting.FixedUpdate) == 0) return;

        _isPlaying = ReInput.IsInputAllowed(ControllerType.Keyboard);
        lock(_rawInputLockObj) {
            // Clears only the fixed-update set's press latches; its current down states stay.
            _updateLoopEventSets[_updateLoopEventSets.fixedUpdateSetIndex].ClearHeldState();
        }
    }

    void OnUpdateLoopEnded(UpdateLoopType updateLoop) {
        lock(_rawInputLockObj) {
            // Ends the frame for the loop that just ran, clearing its press latches at most once
            // per absFrame.
            _updateLoopEventSets.Get(updateLoop).ProcessFrame();
        }
    }

    /// <summary>
    /// Clears both the current state and the press latches of every loop set; _rawInput is left as
    /// it is.
    /// </summary>
    void ClearUpdateLoopData() {
        lock(_rawInputLockObj) {
            int count = _updateLoopEventSets.Count;
            for(int i = 0; i < count; i++) {
                _updateLoopEventSets[i].ClearAllState();
            }
        }
    }

    /// <summary>
    /// GetKeyboardLayout(0) returns the current thread's layout handle; a handle equal to the
    /// cached one returns the cache without reading the layout name.
    /// </summary>
    static unsafe KeyboardLayouts.KeyboardIdentifier GetKeyboardIdentifier() {
        IntPtr current = NativeKeyboard.GetKeyboardLayout(0);
        if(current == _cacheKeyboardIdentifierLayoutHandle) return _cachedKeyboardIdentifier;

        var result = KeyboardLayouts.KeyboardIdentifier.United_States_English;

        // Get the keyboard's layout identifier and match it to one of ours
        byte* buf = stackalloc byte[128];
        // The layout name is a hexadecimal string read back as UTF-16; for example "00000809"
        // parses to 2057, the key of the en-GB table. An unparsable name or an id with no
        // KeyboardIdentifier member leaves the United States English result.
        NativeKeyboard.GetKeyboardLayoutName((IntPtr)buf);
        string langId = Marshal.PtrToStringUni((IntPtr)buf);
        int id; // the dword value of the langId string
        if(int.TryParse(langId, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out id)) {
            // Find the keyboard id that matches the langId
            int index = ArrayTools.IndexOf(_keyboardIdentifierValues, id);
            if(index >= 0) result = (KeyboardLayouts.KeyboardIdentifier)_keyboardIdentifierValues[index];
        }
        // The handle is cached even when the fallback was used, so an unmatched layout is not
        // re-parsed until the handle changes.
        _cacheKeyboardIdentifierLayoutHandle = current;
        _cachedKeyboardIdentifier = result;
        return result;
    }

    /// <summary>
    /// Maps the custom keycode. Mapping custom keycodes has to account for custom keyboard layouts on Windows.
    /// </summary>
    /// <returns><c>true</c>, if custom keycode was found, <c>false</c> otherwise.</returns>
    /// <param name="vk">Vk.</param>
    /// <param name="code">Code.</param>
    static bool TryMapCustomKeycode(Keys vk, KeyboardLayouts.KeyboardIdentifier identifier, out KeyCode code) {
        // Looks up the current layout's table, or the United States English table when the layout
        // has none, then retries United States English for codes missing from a layout table; for
        // de-DE, vk 219 gives Backslash while vk 222 falls back to Quote.
        code = KeyCode.None;
        Dictionary<int, KeyCode> idMap;
        if(!_keyboardIdentifierToKeyCodeMap.TryGetValue((int)identifier, out idMap)) {
            idMap = _keyboardIdentifierToKeyCodeMap[(int)KeyboardLayouts.KeyboardIdentifier.United_States_English];
        }
        bool mapped = idMap.TryGetValue((int)vk, out code);
        if(!mapped && identifier != KeyboardLayouts.KeyboardIdentifier.United_States_English) {
            // Didn't find a mapping for the current layout, see if we can find one from the en-US layout
            idMap = _keyboardIdentifierToKeyCodeMap[(int)KeyboardLayouts.KeyboardIdentifier.United_States_English];
            mapped = idMap.TryGetValue((int)vk, out code);
        }
        return mapped;
    }

    /// <summary>
    /// Linear search of the OEM list on each call.
    /// </summary>
    static bool IsOemKey(Keys vk) {
        return ArrayTools.Contains<int>(_oemKeyValues, (int)vk);
    }

    /// <summary>
    /// Builds a button-only map with one element per key name, no axes and default button info;
    /// keyMap[i] copies each element's id.
    /// </summary>
    static HardwareControllerMap_Game CreateOptimizedMap() {
        var elements = new ControllerElementIdentifier[_buttonCount];
        for(int i = 0; i < elements.Length; i++) {
            elements[i] = new ControllerElementIdentifier(i, Consts.keyboardKeyNames[i], Consts.keyboardKeyNames[i], string.Empty, ControllerElementType.Button, true);
        }

        var keyMap = new int[_buttonCount];
        for(int i = 0; i < _buttonCount; i++) {
            keyMap[i] = elements[i].id;
        }

        var btnDesc = new HardwareButtonInfo[_buttonCount];
        for(int i = 0; i < _buttonCount; i++) {
            btnDesc[i] = new HardwareButtonInfo();
        }

        return new HardwareControllerMap_Game(
            "Keyboard",
            default(HardwareControllerMapIdentifier),
            elements,
            keyMap,
            new int[0],
            new AxisCalibrationData[0],
            new AxisRange[0],
            new HardwareAxisInfo[0],
            btnDesc,
            null);
    }

    #endregion

    #region IUnifiedKeyboardSource

    /// <summary>
    /// Fixed input source value reported for this keyboard source.
    /// </summary>
    public InputSource InputSourceType { get { return (InputSource)5; } }

    /// <summary>
    /// Created on first access, outside _rawInputLockObj.
    /// </summary>
    public HardwareControllerMap_Game HardwareMap {
        get {
            if(_optimizedMap == null) {
                _optimizedMap = CreateOptimizedMap();
            }
            return _optimizedMap;
        }
    }

    public int ControllerElementCount { get { return _buttonCount; } }
    public Controller.Extension ControllerExtension { get { return null; } }

    /// <summary>
    /// Copies the current loop set's buttons under the lock, which also clears that set's press
    /// latches once for the current absFrame.
    /// </summary>
    public void UpdateInputData(ControllerDataUpdater dataUpdater) {
        lock(_rawInputLockObj) _updateLoopEventSets.Current.WriteButtonValues(dataUpdater);
    }

    /// <summary>
    /// Same effect as OnInputPauseChanged: every loop set is emptied.
    /// </summary>
    public void Clear() {
        ClearUpdateLoopData();
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// Suppresses finalization because Dispose5 has already detached the handlers.
    /// </summary>
    public void Dispose() {

        Dispose5(true);

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases unmanaged resources and performs other cleanup operations before the
    /// <see cref="KeyboardInputSource"/> is reclaimed by garbage collection.
    /// </summary>
    [SuppressMessage("Microsoft.Usage", "CA2216:DisposableTypesShouldDeclareFinalizer")]
    ~KeyboardInputSource() {
        // Finalizer path runs the same unsubscribing as Dispose.
        Dispose5(false);
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources.
    /// </summary>
    /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
    [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed")]
    protected virtual void Dispose5(bool disposing) {
        // _disposed makes repeated calls do nothing; both the disposing and the finalizer paths
        // detach the same four ReInput handlers.
        if(!_disposed) {

            ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
            ReInput.EditorPauseChangedEvent -= OnPauseChanged;
            ReInput.UpdateEndedEvent -= OnUpdateLoopEnded;
            ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;

            _disposed = true;
        }
    }

    #endregion

    #region Nested Types

    /// <summary>
    /// Button state for one update loop: _inputBuffer1 holds whether each button is down now, and
    /// _inputBuffer0 latches any press since the last frame shift, so a press and release between
    /// two reads still reports true once. ApplyRawEvent maps events to button indices,
    /// WriteButtonValues reads the OR of both buffers, and ShiftInputBuffers clears the latch at
    /// most once per absFrame.
    /// </summary>
    private class KeyboardLoopData {

        const int tempKeyCodeCount = 2;

        /// <summary>
        /// Static scratch array shared by all instances, sized for the two codes Right Alt
        /// produces.
        /// </summary>
        static readonly KeyCode[] updateLoopData_tempKeyCodeArray = new KeyCode[tempKeyCodeCount];

        readonly UpdateLoopType _updateLoop;
        bool[] _inputBuffer1; // current key state
        bool[] _inputBuffer0; // keys pressed since the last shift
        /// <summary>
        /// absFrame of the last latch clear, so several shifts in one frame clear only once.
        /// </summary>
        uint _lastUpdateFrame;

        public KeyboardLoopData(UpdateLoopType updateLoop) {
            _updateLoop = updateLoop;
            _inputBuffer1 = new bool[_buttonCount];
            _inputBuffer0 = new bool[_buttonCount];
        }

        public void ApplyRawEvent(KeyboardEventQueue rawData) {
            // An event can yield 0, 1 or 2 codes; each is mapped through
            // _rawInputKeyToRewiredKeyCodeValues to a button index, skipping codes outside the
            // lookup's range.
            int count = FillKeyCodes(rawData, updateLoopData_tempKeyCodeArray);
            for(int i = 0; i < count; i++) {
                int rewiredKeyCode = (int)updateLoopData_tempKeyCodeArray[i];
                if(rewiredKeyCode < 0 || rewiredKeyCode >= _rawInputKeyToRewiredKeyCodeValues.Length) continue;
                bool isKeyDown;
                switch(rawData.Message) {
                    case KeyState.KeyFirst:
                    case KeyState.SystemKeyDown:
                        isKeyDown = true;
                        break;
                    default:
                        isKeyDown = false;
                        break;
                }
                // For example, a press of a key whose lookup entry is 5 sets _inputBuffer1[5] and,
                // if it was up, _inputBuffer0[5]; the later release clears only _inputBuffer1[5],
                // so the latch still reports the press.
                int index = _rawInputKeyToRewiredKeyCodeValues[rewiredKeyCode];
                bool wasDown = _inputBuffer1[index];
                _inputBuffer1[index] = isKeyDown;
                if(!wasDown && isKeyDown) _inputBuffer0[index] = true; // pressed in this frame
            }
        }

        public void WriteButtonValues(ControllerDataUpdater dataUpdater) {
            var buttonValues = dataUpdater.buttonValues;
            for(int i = 0; i < _buttonCount; i++) {
                // A key pressed and released before this read shows as true for exactly this read.
                buttonValues[i] = _inputBuffer1[i] || _inputBuffer0[i];
            }
            ShiftInputBuffers();
        }

        public void ProcessFrame() {
            ShiftInputBuffers();
        }

        void ShiftInputBuffers() {
            // Once cleared in a frame, later calls in the same frame leave newly latched presses
            // intact.
            if(_lastUpdateFrame == ReInput.absFrame) return;

            ClearHeldState();
            _lastUpdateFrame = ReInput.absFrame;
        }

        public void ClearHeldState() {
            Array.Clear(_inputBuffer0, 0, _buttonCount);
        }

        public void ClearAllState() {
            Array.Clear(_inputBuffer1, 0, _buttonCount);
            Array.Clear(_inputBuffer0, 0, _buttonCount);
        }

        private enum PressPhase : int {
            Idle = 0,
            Pressed = 1,
            Held = 2,
        }
    }

    #endregion
}
