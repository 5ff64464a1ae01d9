/*
 * Converts Windows keyboard input into per-update-loop button arrays for Rewired's keyboard
 * controller. Input arrives either as raw key events or as a polled GetKeyboardState snapshot. The
 * snapshot is turned into press and release events by comparing it with the last known virtual key
 * states. ProcessKeyEvent splits generic Shift, Control and Alt codes into left and right keys and
 * records the key's down state. It then passes the event to each KeyboardLoopState, which maps the
 * virtual key to Unity KeyCodes and then to a keyboard key index. UpdateInputData writes the
 * current loop's values, and ReInput focus, pause and update-end events clear or refresh the loop
 * states under the shared lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using UnityEngine;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;
using Keys = Rewired.Libraries.SharpDX.Windows.Forms.Keys;
using Rewired.Libraries.SharpDX.RawInput;

#pragma warning disable 0618

/// <summary>
/// Unified Keyboard Source for RAWINPUT
/// </summary>
class KeyboardInputSource : IDisposable, IUnifiedKeyboardSource
{

    /// <summary>
    /// Sizes the loop-state arrays and the hardware map. CreateKeyboardMap reads
    /// Consts.keyboardKeyNames at every index below this value, so that array needs at least this
    /// many entries.
    /// </summary>
    private const int KeyboardKeyCount = 132;

    /// <summary>
    /// Holds one KeyboardLoopState per update loop enabled in the setting. SetUpdateLoop chooses
    /// which one Current returns.
    /// </summary>
    private UpdateLoopDataSet<KeyboardLoopState> _loopStates;
    private HardwareControllerMap_Game _keyboardMap;
    /// <summary>
    /// Caches ReInput.IsInputAllowed for the keyboard and is refreshed on each poll, focus change
    /// and time-scale pause change. While it is false, ProcessKeyEvent drops every event.
    /// </summary>
    private bool _inputAllowed;
    /// <summary>
    /// Holds the value last read by SyncCounter, so SyncInput can tell whether the value went down
    /// since the previous read.
    /// </summary>
    private int _syncCounter;
    /// <summary>
    /// Guards _virtualKeyDown and the loop states. These are touched by event handlers, polling and
    /// UpdateInputData. C# lock is re-entrant on the same thread, which lets PollKeyboardState call
    /// ProcessKeyEvent while it already holds this lock.
    /// </summary>
    private readonly object _syncRoot = new object();
    /// <summary>
    /// Stores the down state per virtual key code 0-255. Polling compares against it so that it
    /// emits only transitions, not a new press on every poll.
    /// </summary>
    private bool[] _virtualKeyDown = new bool[256];
    /// <summary>
    /// Reused for every polled event so polling allocates nothing. Each field is overwritten before
    /// each ProcessKeyEvent call because that method rewrites Key.
    /// </summary>
    private readonly RawKeyboardInputEvent _pollEvent = new RawKeyboardInputEvent();

#region Init

    /// <summary>
    /// Builds a reverse table from key code value to its position in Consts._keyboardKeyValues. For
    /// example, values {8, 9, 13} give a table of length 14 holding 0 at 8, 1 at 9 and 2 at 13,
    /// with every other slot set to -1. The values must be non-negative.
    /// </summary>
    static KeyboardInputSource()
    {
        // Build the map from key code to keyboard key index
        int[] keyValues = Consts._keyboardKeyValues;
        for (int i = 0; i < keyValues.Length; i++)
        {
            if (keyValues[i] > s_maxKeyCode) s_maxKeyCode = keyValues[i];
        }
        s_keyCodeToKeyIndex = new int[s_maxKeyCode + 1];
        ArrayTools.Fill(s_keyCodeToKeyIndex, -1);
        for (int i = 0; i < keyValues.Length; i++)
        {
            // If a value appears twice, the later position overwrites the earlier one.
            s_keyCodeToKeyIndex[keyValues[i]] = i;
        }
    }

    public KeyboardInputSource(Rewired.Config.UpdateLoopSetting updateLoopSetting)
    {
        // Seeds _syncCounter so the first SyncInput call compares against a real baseline instead
        // of zero.
        SyncCounter();

        _loopStates = new UpdateLoopDataSet<KeyboardLoopState>(updateLoopSetting);

        // Takes a pooled list that is returned when the guard is disposed at the end of the using
        // block.
        using (var tListGuard = TempListPool.GetTList<UpdateLoopType>(3)) {
            var tempUpdateLoopList = tListGuard.list;

            // Get each update loop type the user wants data for
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, tempUpdateLoopList);
            // Loop state i is built for the i-th update loop type derived from the same setting
            // that sized _loopStates.
            for (int i = 0; i < tempUpdateLoopList.Count; i++) {
                _loopStates[i] = new KeyboardLoopState(tempUpdateLoopList[i]);
            }
        }

        // Initialize state
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);

        // Subscribe to events
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        ReInput.UpdateEndedEvent += OnUpdateEnded;
        // Dispose removes these same four handlers.
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
    }
#endregion

#region Public Methods

    /// <summary>
    /// Selects the loop state, refreshes the input-allowed flag, then diffs a 256-byte key snapshot
    /// against _virtualKeyDown. Example: if virtual key 65 reads down while its flag is false, a
    /// KeyFirst event is sent and the flag becomes true. On a later poll that reads it up, a KeyUp
    /// event is sent.
    /// </summary>
    public unsafe void PollKeyboardState(UpdateLoopType updateLoop)
    {
        _loopStates.SetUpdateLoop(updateLoop);
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        lock(_syncRoot) {
            try
            {
                // Poll key state
                byte* pKeys = stackalloc byte[256];

                // GetKeyboardState fills the 256 bytes. When it returns false, no events are
                // produced for this poll.
                if (NativeMethods.GetKeyboardState((IntPtr)pKeys))
                {
                    // virtual keycodes from 0-255
                    for (int i = 0; i < 256; i++)
                    {
                        switch ((Keys)i)
                        {
                        case Keys.LButton:
                        case Keys.RButton:
                        case Keys.MButton:
                        case Keys.XButton1:
                        case Keys.XButton2:
                            continue; // mouse buttons
                        // Because these are skipped, the Shift, Control and Menu splitting in
                        // ProcessKeyEvent never runs for polled events; the sided codes go
                        // straight through its default case.
                        case Keys.ShiftKey:
                        case Keys.ControlKey:
                        case Keys.Menu:
                            continue; // device-independent keycodes are handled via the left and right keycodes
                        }

                        // The high-order bit of each byte is set when the key is down.
                        if ((pKeys[i] & 128) != 0)
                        {
                            if (!_virtualKeyDown[i])
                            {
                                // A new id and timestamp are assigned for each synthesized press.
                                // The snapshot has no device handle or scan code, so these are
                                // zeroed.
                                _pollEvent.AssignEventId();
                                _pollEvent.Timestamp = ReInput.realTime;
                                _pollEvent.DeviceHandle = IntPtr.Zero;
                                _pollEvent.Key = (Keys)i; // virtual keycode
                                _pollEvent.MakeCode = 0; // scancode
                                _pollEvent.ScanFlags = ScanCodeFlags.Make;
                                _pollEvent.State = KeyState.KeyFirst;
                                _pollEvent.ExtraInformation = 0;
                                ProcessKeyEvent(_pollEvent);
                            }
                        }
                        else if (_virtualKeyDown[i])
                        {
                            // The key reads up but was recorded as down, so a release is
                            // synthesized with the same zeroed device and scan fields.
                            _pollEvent.AssignEventId();
                            _pollEvent.Timestamp = ReInput.realTime;
                            _pollEvent.DeviceHandle = IntPtr.Zero;
                            _pollEvent.Key = (Keys)i; // virtual keycode
                            _pollEvent.MakeCode = 0; // scancode
                            _pollEvent.ScanFlags = ScanCodeFlags.Break;
                            _pollEvent.State = KeyState.KeyUp;
                            _pollEvent.ExtraInformation = 0;
                            ProcessKeyEvent(_pollEvent);
                        }
                    }

                }
            } catch { }
        }
    }

    /// <summary>
    /// Rewrites args.Key from a generic modifier to a left or right key, records the virtual key's
    /// down state, and forwards the event to each loop state. It is called by PollKeyboardState and
    /// by the raw event path, and it calls itself for Shift events that must reach one or both
    /// sides. The recursive calls carry a sided key, so they fall to the default case and do not
    /// recurse again.
    /// </summary>
    public void ProcessKeyEvent(RawKeyboardInputEvent args)
    {
        if (!_inputAllowed) return;

        switch (args.Key)
        {
            case Keys.ShiftKey:
            {
                // Maps the scan code through MapVirtualKeyW. If that already yields a sided Shift
                // key, the event continues with it unchanged.
                args.Key = (Keys)(int)NativeMethods.MapVirtualKeyW((uint)args.MakeCode, SettingKey.nknkCBHeQKwAfcqksVVhIMWhtuw);
                if (args.Key == Keys.LShiftKey || args.Key == Keys.RShiftKey) break;

                // KeyLast counts as a press here, but the down-state switch below treats only
                // KeyFirst and SystemKeyDown as down.
                var isDown = args.State == KeyState.KeyFirst || args.State == KeyState.SystemKeyDown || args.State == KeyState.KeyLast;
                // GetKeyState's high bit 0x8000 is set when the key is down in the thread's
                // message-based key state.
                var shiftDown = (NativeMethods.GetKeyState((int)Keys.LShiftKey) & 0x8000) != 0;
                var rshiftDown = (NativeMethods.GetKeyState((int)Keys.RShiftKey) & 0x8000) != 0;
                // On a press, the physical async state decides which sides receive the event. Each
                // side that reads down gets its own recursive call. If neither reads down, the
                // event is dropped by the return.
                if (isDown)
                {
                    var shiftAsyncDown = (NativeMethods.GetAsyncKeyState((int)Keys.LShiftKey) & 0x8000) != 0;
                    var rshiftAsyncDown = (NativeMethods.GetAsyncKeyState((int)Keys.RShiftKey) & 0x8000) != 0;
                    if (shiftAsyncDown)
                    {
                        args.Key = Keys.LShiftKey;
                        ProcessKeyEvent(args);
                    }
                    if (rshiftAsyncDown)
                    {
                        args.Key = Keys.RShiftKey;
                        ProcessKeyEvent(args);
                    }
                    return;
                }

                // On a release while both sides still read down, the event is dropped.
                if (shiftDown && rshiftDown) return;
                // When exactly one side reads down in GetKeyState, the release continues with that
                // side's key.
                if (shiftDown)
                {
                    args.Key = Keys.LShiftKey;
                }
                else if (rshiftDown)
                {
                    args.Key = Keys.RShiftKey;
                }
                else
                {
                    // Neither is down, so release both keys
                    args.Key = Keys.LShiftKey;
                    // The two recursive calls release left and right in turn, each through the
                    // default case.
                    ProcessKeyEvent(args);
                    args.Key = Keys.RShiftKey;
                    ProcessKeyEvent(args);
                    return;
                }
                break;
            }
            case Keys.ControlKey:
            {
                // A scan code that does not map to a sided Control key drops the event. Otherwise
                // the E0 scan flag selects the side: with E0 it becomes RControlKey, without it
                // LControlKey.
                var controlKey = (Keys)(int)NativeMethods.MapVirtualKeyW((uint)args.MakeCode, SettingKey.nknkCBHeQKwAfcqksVVhIMWhtuw);
                if (controlKey != Keys.LControlKey && controlKey != Keys.RControlKey) return;
                args.Key = (args.ScanFlags & ScanCodeFlags.E0) != 0 ? Keys.RControlKey : Keys.LControlKey;
                break;
            }
            case Keys.Menu:
                // For Alt, the E0 flag alone selects RMenu over LMenu, with no MapVirtualKeyW
                // check.
                args.Key = (args.ScanFlags & ScanCodeFlags.E0) != 0 ? Keys.RMenu : Keys.LMenu;
                break;
            default:
                break;
        }

        lock (_syncRoot)
        {
            // KeyFirst and SystemKeyDown mark the key down and every other state marks it up.
            // (int)args.Key must fall within 0-255 to index the array.
            switch (args.State)
            {
                case KeyState.KeyFirst:
                    _virtualKeyDown[(int)args.Key] = true;
                    break;
                case KeyState.SystemKeyDown:
                    _virtualKeyDown[(int)args.Key] = true;
                    break;
                default:
                    _virtualKeyDown[(int)args.Key] = false;
                    break;
            }

            // queue the events for each update loop
            var count = _loopStates.Count;
            // Each loop state receives the same event, so each loop keeps its own held and pressed
            // flags.
            for (int i = 0; i < count; i++) _loopStates[i].UpdateKeyState(args);
        }

    }

    #endregion

#region IKeyboardSource Members

    /// <summary>
    /// Ignores value and clears every loop state.
    /// </summary>
    public void ResetInput(bool value) {
        Clear();
    }

    /// <summary>
    /// Clears only when the counter went down. For example, going from 5 to 3 gives -2 and triggers
    /// a clear, while going from 3 to 5 does nothing.
    /// </summary>
    public void SyncInput(bool value) {
        if (SyncCounter() < 0) Clear();
    }

    /// <summary>
    /// Reads a state value through MouseCursorQuery, or uses 1 when the read fails, stores it, and
    /// returns the change from the previous value.
    /// </summary>
    private int SyncCounter(){
        int before = _syncCounter;
        if (MouseCursorQuery.TryGetState(MouseDeviceId.khRxMORKrzHqAckaYofbfdWeaqK, out int value)) _syncCounter = value;
        else _syncCounter = 1;

        return _syncCounter - before;
    }

    /// <summary>
    /// Gaining focus only refreshes the flag. Losing focus while input is disallowed clears all
    /// loop states, so no key stays reported as held.
    /// </summary>
    private void OnApplicationFocusChanged(bool b){
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        if (b) return;
        if (!_inputAllowed) Clear();
    }

    private void OnEditorPauseChanged(bool b){
    }
    
    private void OnTimeScalePauseChanged(bool b){
        // Returns early when the configured loops exclude FixedUpdate, since only the FixedUpdate
        // loop state is touched below.
        if ((ReInput.configVars.updateLoop & Rewired.Config.UpdateLoopSetting.FixedUpdate) == 0) return;
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        lock (_syncRoot) {
            // Update current fixedUpdate data instance before it switches on the first fixedUpdate call
            _loopStates[_loopStates.fixedUpdateSetIndex].ClearPressedStates();
        }
    }

    /// <summary>
    /// Refresh clears pressed flags at most once per frame. The loop's latched presses are
    /// therefore dropped at the end of its update, even if nothing read them.
    /// </summary>
    private void OnUpdateEnded(UpdateLoopType updateLoop){
        lock (_syncRoot) {
            // Clear the specific update loop data in case the user hasn't called Update
            _loopStates.Get(updateLoop).Refresh();
        }
    }

    /// <summary>
    /// Clears held and pressed flags in each loop state under the lock; _virtualKeyDown is left as
    /// it is.
    /// </summary>
    private void ClearAllStates(){
        // Clear all state

        int count;
        lock (_syncRoot) {
            count = _loopStates.Count;
            for (int i = 0; i < count; i++) {
                _loopStates[i].ClearAllStates();
            }
        }
    }


    /// <summary>
    /// The source type
    /// </summary>
    public InputSource InputSource { get { return InputSource.Keyboard; } }

    /// <summary>
    /// Hardware keyboard map object
    /// </summary>
    public HardwareControllerMap_Game KeyboardMap
    {
        get
        {
            // The map is built on first access and reused afterwards.
            if (_keyboardMap == null)
            {
                _keyboardMap = CreateKeyboardMap();
            }
            return _keyboardMap;
        }
    }

    /// <summary>
    /// Hardware keyboard keys count
    /// </summary>
    public int ButtonCount { get { return KeyboardKeyCount; } }

    /// <summary>
    /// Updates the keyboard input data set from the specified Keyboard Data Updater.
    /// </summary>
    /// <param name="dataUpdater">Keyboard Data Updater</param>
    public void UpdateInputData(ControllerDataUpdater dataUpdater)
    {
        // Writes from the loop state that PollKeyboardState last selected through SetUpdateLoop.
        lock (_syncRoot) _loopStates.Current.WriteButtonValues(dataUpdater);
    }

    /// <summary>
    /// Clears input state.
    /// </summary>
    public void Clear()
    {
        ClearAllStates();
    }

#endregion

    /// <summary>
    /// Describes the keyboard as KeyboardKeyCount physical buttons whose ids equal their indices
    /// and whose names come from Consts.keyboardKeyNames. It has no axes, so every axis array is
    /// empty.
    /// </summary>
    private static HardwareControllerMap_Game CreateKeyboardMap()
    {
        var elements = new ControllerElementIdentifier[KeyboardKeyCount];
        for (int i = 0; i < elements.Length; i++)
        {
            elements[i] = new ControllerElementIdentifier(id: i,
                name: Consts.keyboardKeyNames[i],
                positiveName: Consts.keyboardKeyNames[i],
                negativeName: string.Empty,
                elementType: ControllerElementType.Button,
                isPhysical: true);
        }

        var elemArray = new int[KeyboardKeyCount];
        // Since each id equals its index, this array holds 0 to KeyboardKeyCount - 1 in order.
        for (int i = 0; i < KeyboardKeyCount; i++) elemArray[i] = elements[i].id;

        var buttonCalibrationMap = new HardwareButtonInfo[KeyboardKeyCount];
        for (int i = 0; i < KeyboardKeyCount; i++)
        {
            // Each button gets default calibration info.
            buttonCalibrationMap[i] = new HardwareButtonInfo();
        }

        return new HardwareControllerMap_Game(
            "Keyboard", default(HardwareControllerMapIdentifier), elements, elemArray, new int[0], new AxisCalibrationData[0], new AxisRange[0], new HardwareAxisInfo[0], buttonCalibrationMap, null
        );
    }

#region Dispose
    /// <summary>
    /// Runs the shared cleanup and suppresses the finalizer, since there is nothing left for it to
    /// do.
    /// </summary>
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~KeyboardInputSource() {
        Dispose(false);
    }

    /// <summary>
    /// Unsubscribes the four ReInput handlers. _disposed makes repeated calls, from Dispose or the
    /// finalizer, do nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
        if (_disposed) return;

        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;

        _disposed = true;
    }
#endregion

#region Static

#region Key Mapping

    /// <summary>
    /// Keyboard identifier of the most recently queried keyboard layout
    /// </summary>
    private static SettingKey.KeyboardIdentifier s_keyboardIdentifier = SettingKey.KeyboardIdentifier.United_States_English;
    /// <summary>
    /// Maps a layout identifier to virtual-key-to-KeyCode pairs for layout-dependent keys. The 1033
    /// entry is the fallback TryGetLayoutKeyCode reads directly, so it must stay in the table.
    /// </summary>
    private static readonly Dictionary<int, Dictionary<int, KeyCode>> s_layoutKeyCodeMaps = new Dictionary<int, Dictionary<int, KeyCode>> {
        { 1031, new Dictionary<int, KeyCode> { {219,KeyCode.Backslash}, {221,KeyCode.BackQuote} } },
        { 1033, new Dictionary<int, KeyCode> { {222,KeyCode.Quote}, {188,KeyCode.Comma}, {189,KeyCode.Minus}, {190,KeyCode.Period}, {191,KeyCode.Slash}, {186,KeyCode.Semicolon}, {187,KeyCode.Equals}, {219,KeyCode.LeftBracket}, {220,KeyCode.Backslash}, {221,KeyCode.RightBracket}, {192,KeyCode.BackQuote}, {223,KeyCode.BackQuote} } }, // 1033 = United States English
        { 1106, new Dictionary<int, KeyCode> { {223,KeyCode.BackQuote}, {192,KeyCode.Quote} } },
        { 2057, new Dictionary<int, KeyCode> { {223,KeyCode.BackQuote}, {192,KeyCode.Quote} } },
    };
    /// <summary>
    /// Holds every KeyboardIdentifier value, used to accept a parsed layout id only if it is a
    /// known member.
    /// </summary>
    private static readonly int[] s_keyboardIdentifierValues = (int[])Enum.GetValues(typeof(SettingKey.KeyboardIdentifier));
#endregion

#region Key Groups

    /// <summary>
    /// Virtual key codes that GetKeyCodes resolves through the layout tables instead of its switch.
    /// Repeated values do not change the Contains result.
    /// </summary>
    private static readonly int[] s_layoutDependentKeys = new int[] { 186, 191, 192, 219, 220, 221, 222, 223, 226, 0xE2, 254, 221, 188, 189, 219, 190, 220, 187, 191, 222, 186, 192 };

#endregion

#region Key Code Mapping
    private bool _disposed;
    /// <summary>
    /// Holds the layout handle from the last GetKeyboardIdentifier call. While GetKeyboardLayout(0)
    /// returns the same handle, the cached identifier is reused.
    /// </summary>
    private static nint s_keyboardLayout;
    /// <summary>
    /// Built in the static constructor and indexed by Unity KeyCode value to get a keyboard key
    /// index.
    /// </summary>
    private static readonly int[] s_keyCodeToKeyIndex;
    private static readonly int s_maxKeyCode;
#endregion

#region Static Methods
    /// <summary>
    /// Writes zero, one or two Unity KeyCodes for the event into keyCodes and returns how many were
    /// written. Layout-dependent keys go only through the layout tables. Other keys go through the
    /// switch, where unsupported ones write nothing and RMenu writes two, so keyCodes needs room
    /// for at least two.
    /// </summary>
    public static int GetKeyCodes(RawKeyboardInputEvent keyEvent, KeyCode[] keyCodes) {
        var virtKC = keyEvent.Key;
        int jcount = 0;
        // The layout identifier is cached, so this call stays cheap while the layout is unchanged.
        var LanguageIdentifier = GetKeyboardIdentifier();

        NativeMethods.MapVirtualKeyW((uint)keyEvent.Key, SettingKey.wtbZNGHxPuTtojDdmtApNgKmJxo);

        // Most keys aren't going to match any of these conditions, these are the exceptions
        if (IsLayoutDependentKey(virtKC)) {
            // If we get this far, we're trying Language-specific stuff

            if (TryGetLayoutKeyCode(virtKC, LanguageIdentifier, out KeyCode altKc)) {
                // A layout lookup yields at most one code.
                keyCodes[jcount++] = altKc;
            }
            // Returns here even when no layout table has the key, so a layout-dependent key never
            // reaches the switch below.
            return jcount;
        }


        switch (virtKC) {
            // Keys.None still yields one code, KeyCode.None, which UpdateKeyState looks up like
            // any other.
            case Keys.None: keyCodes[jcount++] = KeyCode.None; break;
            case Keys.LButton:
            case Keys.RButton:
            case Keys.Cancel:
            case Keys.MButton:
            case Keys.XButton1:
            case Keys.XButton2:
                break;

            case Keys.Back: keyCodes[jcount++] = KeyCode.Backspace; break;
            case Keys.Tab: keyCodes[jcount++] = KeyCode.Tab; break;
            case Keys.Clear: keyCodes[jcount++] = KeyCode.Clear; break;
            case Keys.Return:
                // The E0 scan flag tells the keypad Enter apart from the main Return key.
                if ((keyEvent.ScanFlags & ScanCodeFlags.E0) != 0) {
                    keyCodes[jcount++] = KeyCode.KeypadEnter;
                } else {
                    keyCodes[jcount++] = KeyCode.Return;
                } break;
            case Keys.Pause: keyCodes[jcount++] = KeyCode.Pause; break;
            case Keys.Capital: keyCodes[jcount++] = KeyCode.CapsLock; break;
            case Keys.KanaMode:
            case Keys.JunjaMode:
            case Keys.FinalMode:
            case Keys.HanjaMode:
                break;
            case Keys.Escape: keyCodes[jcount++] = KeyCode.Escape; break;
            case Keys.IMEConvert:
            case Keys.IMENonconvert:
            case Keys.IMEAccept:
            case Keys.IMEModeChange:
                break;

            case Keys.Space: keyCodes[jcount++] = KeyCode.Space; break;
            case Keys.Prior: keyCodes[jcount++] = KeyCode.PageUp; break;
            case Keys.Next: keyCodes[jcount++] = KeyCode.PageDown; break;
            case Keys.End: keyCodes[jcount++] = KeyCode.End; break;
            case Keys.Home: keyCodes[jcount++] = KeyCode.Home; break;
            case Keys.Left: keyCodes[jcount++] = KeyCode.LeftArrow; break;
            case Keys.Up: keyCodes[jcount++] = KeyCode.UpArrow; break;
            case Keys.Right: keyCodes[jcount++] = KeyCode.RightArrow; break;
            case Keys.Down: keyCodes[jcount++] = KeyCode.DownArrow; break;
            case Keys.Select: break;
            case Keys.Print: keyCodes[jcount++] = KeyCode.Print; break;
            case Keys.Execute: break;
            case Keys.Snapshot: break;
            case Keys.Insert: keyCodes[jcount++] = KeyCode.Insert; break;
            case Keys.Delete: keyCodes[jcount++] = KeyCode.Delete; break;
            case Keys.Help: keyCodes[jcount++] = KeyCode.Help; break;

            case Keys.D0: keyCodes[jcount++] = KeyCode.Alpha0; break;
            case Keys.D1: keyCodes[jcount++] = KeyCode.Alpha1; break;
            case Keys.D2: keyCodes[jcount++] = KeyCode.Alpha2; break;
            case Keys.D3: keyCodes[jcount++] = KeyCode.Alpha3; break;
            case Keys.D4: keyCodes[jcount++] = KeyCode.Alpha4; break;
            case Keys.D5: keyCodes[jcount++] = KeyCode.Alpha5; break;
            case Keys.D6: keyCodes[jcount++] = KeyCode.Alpha6; break;
            case Keys.D7: keyCodes[jcount++] = KeyCode.Alpha7; break;
            case Keys.D8: keyCodes[jcount++] = KeyCode.Alpha8; break;
            case Keys.D9: keyCodes[jcount++] = KeyCode.Alpha9; break;
            case Keys.A: keyCodes[jcount++] = KeyCode.A; break;
            case Keys.B: keyCodes[jcount++] = KeyCode.B; break;
            case Keys.C: keyCodes[jcount++] = KeyCode.C; break;
            case Keys.D: keyCodes[jcount++] = KeyCode.D; break;
            case Keys.E: keyCodes[jcount++] = KeyCode.E; break;
            case Keys.F: keyCodes[jcount++] = KeyCode.F; break;
            case Keys.G: keyCodes[jcount++] = KeyCode.G; break;
            case Keys.H: keyCodes[jcount++] = KeyCode.H; break;
            case Keys.I: keyCodes[jcount++] = KeyCode.I; break;
            case Keys.J: keyCodes[jcount++] = KeyCode.J; break;
            case Keys.K: keyCodes[jcount++] = KeyCode.K; break;
            case Keys.L: keyCodes[jcount++] = KeyCode.L; break;
            case Keys.M: keyCodes[jcount++] = KeyCode.M; break;
            case Keys.N: keyCodes[jcount++] = KeyCode.N; break;
            case Keys.O: keyCodes[jcount++] = KeyCode.O; break;
            case Keys.P: keyCodes[jcount++] = KeyCode.P; break;
            case Keys.Q: keyCodes[jcount++] = KeyCode.Q; break;
            case Keys.R: keyCodes[jcount++] = KeyCode.R; break;
            case Keys.S: keyCodes[jcount++] = KeyCode.S; break;
            case Keys.T: keyCodes[jcount++] = KeyCode.T; break;
            case Keys.U: keyCodes[jcount++] = KeyCode.U; break;
            case Keys.V: keyCodes[jcount++] = KeyCode.V; break;
            case Keys.W: keyCodes[jcount++] = KeyCode.W; break;
            case Keys.X: keyCodes[jcount++] = KeyCode.X; break;
            case Keys.Y: keyCodes[jcount++] = KeyCode.Y; break;
            case Keys.Z: keyCodes[jcount++] = KeyCode.Z; break;
            case Keys.LWin: keyCodes[jcount++] = KeyCode.LeftCommand; break;
            case Keys.RWin: keyCodes[jcount++] = KeyCode.RightCommand; break;
            case Keys.Apps: keyCodes[jcount++] = KeyCode.Menu; break;
            case Keys.Sleep: break;

            case Keys.NumPad0: keyCodes[jcount++] = KeyCode.Keypad0; break;
            case Keys.NumPad1: keyCodes[jcount++] = KeyCode.Keypad1; break;
            case Keys.NumPad2: keyCodes[jcount++] = KeyCode.Keypad2; break;
            case Keys.NumPad3: keyCodes[jcount++] = KeyCode.Keypad3; break;
            case Keys.NumPad4: keyCodes[jcount++] = KeyCode.Keypad4; break;
            case Keys.NumPad5: keyCodes[jcount++] = KeyCode.Keypad5; break;
            case Keys.NumPad6: keyCodes[jcount++] = KeyCode.Keypad6; break;
            case Keys.NumPad7: keyCodes[jcount++] = KeyCode.Keypad7; break;
            case Keys.NumPad8: keyCodes[jcount++] = KeyCode.Keypad8; break;
            case Keys.NumPad9: keyCodes[jcount++] = KeyCode.Keypad9; break;
            case Keys.Multiply: keyCodes[jcount++] = KeyCode.KeypadMultiply; break;
            case Keys.Add: keyCodes[jcount++] = KeyCode.KeypadPlus; break;
            case Keys.Separator: break;
            case Keys.Subtract: keyCodes[jcount++] = KeyCode.KeypadMinus; break;
            case Keys.Decimal: keyCodes[jcount++] = KeyCode.KeypadPeriod; break;
            case Keys.Divide: keyCodes[jcount++] = KeyCode.KeypadDivide; break;
            case Keys.F1: keyCodes[jcount++] = KeyCode.F1; break;
            case Keys.F2: keyCodes[jcount++] = KeyCode.F2; break;
            case Keys.F3: keyCodes[jcount++] = KeyCode.F3; break;
            case Keys.F4: keyCodes[jcount++] = KeyCode.F4; break;
            case Keys.F5: keyCodes[jcount++] = KeyCode.F5; break;
            case Keys.F6: keyCodes[jcount++] = KeyCode.F6; break;
            case Keys.F7: keyCodes[jcount++] = KeyCode.F7; break;
            case Keys.F8: keyCodes[jcount++] = KeyCode.F8; break;
            case Keys.F9: keyCodes[jcount++] = KeyCode.F9; break;
            case Keys.F10: keyCodes[jcount++] = KeyCode.F10; break;
            case Keys.F11: keyCodes[jcount++] = KeyCode.F11; break;
            case Keys.F12: keyCodes[jcount++] = KeyCode.F12; break;
            case Keys.F13: keyCodes[jcount++] = KeyCode.F13; break;
            case Keys.F14: keyCodes[jcount++] = KeyCode.F14; break;
            case Keys.F15: keyCodes[jcount++] = KeyCode.F15; break;
            case Keys.F16: break;
            case Keys.F17: break;
            case Keys.F18: break;
            case Keys.F19: break;
            case Keys.F20: break;
            case Keys.F21: break;
            case Keys.F22: break;
            case Keys.F23: break;
            case Keys.F24: break;
            case Keys.NumLock: keyCodes[jcount++] = KeyCode.Numlock; break;
            case Keys.Scroll: keyCodes[jcount++] = KeyCode.ScrollLock; break;

            case Keys.LShiftKey: keyCodes[jcount++] = KeyCode.LeftShift; break;
            case Keys.RShiftKey: keyCodes[jcount++] = KeyCode.RightShift; break;
            case Keys.LControlKey: keyCodes[jcount++] = KeyCode.LeftControl; break;
            case Keys.RControlKey: keyCodes[jcount++] = KeyCode.RightControl; break;
            case Keys.LMenu: keyCodes[jcount++] = KeyCode.LeftAlt; break;
            // Right Alt yields both AltGr and RightAlt, so either mapping sees the key.
            case Keys.RMenu: keyCodes[jcount++] = KeyCode.AltGr; keyCodes[jcount++] = KeyCode.RightAlt; break;
        }
        return jcount;
    }

    /// <summary>
    /// Retrieves the current keyboard layout and returns its identifier.
    /// The result is cached until the keyboard layout changes.
    /// </summary>
    /// <returns>KeyboardIdentifier for the current keyboard language layout</returns>
    private static unsafe SettingKey.KeyboardIdentifier GetKeyboardIdentifier()
    {
        // Gets the current thread's layout handle and compares it with the cache before doing the
        // slower name lookup.
        var inputHkl = NativeMethods.GetKeyboardLayout(0);

        if (inputHkl == s_keyboardLayout)
            return s_keyboardIdentifier;

        var keyboardIdentifier = SettingKey.KeyboardIdentifier.United_States_English;

        // Buffer for the layout name that GetKeyboardLayoutNameW writes as a UTF-16 string.
        byte* pKeyboardLayoutId = stackalloc byte[128];
        NativeMethods.GetKeyboardLayoutNameW((IntPtr)pKeyboardLayoutId);

        var languageIdentifier = Marshal.PtrToStringUni((IntPtr)pKeyboardLayoutId);
        // The name is parsed as hex. For example, "00000409" parses to 1033. A parsed value that
        // is not a KeyboardIdentifier member, or text that fails to parse, leaves United States
        // English.
        if (int.TryParse(languageIdentifier, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int lanid)) {
            int index = ArrayTools.IndexOf(s_keyboardIdentifierValues, lanid);
            if (index >= 0) {
                keyboardIdentifier = (SettingKey.KeyboardIdentifier)s_keyboardIdentifierValues[index];
            }
        }

        // The handle and identifier are cached even when the fallback was used, so an unknown
        // layout is not parsed again until the handle changes.
        s_keyboardLayout = inputHkl;
        s_keyboardIdentifier = keyboardIdentifier;
        return keyboardIdentifier;
    }

    /// <summary>
    /// Looks up the key in the layout's table, or in the 1033 table when the layout has none. If
    /// that misses and the layout is not United States English, it tries the 1033 table. Example:
    /// layout 2057 with key 219 misses in its own table, then finds LeftBracket in 1033.
    /// </summary>
    private static bool TryGetLayoutKeyCode(Keys vkKey, SettingKey.KeyboardIdentifier languageId, out KeyCode code){
        code = (KeyCode)0;

        if (!s_layoutKeyCodeMaps.TryGetValue((int)languageId, out Dictionary<int, KeyCode> layoutkcmap)) {
            layoutkcmap = s_layoutKeyCodeMaps[1033];
        }
        var success = layoutkcmap.TryGetValue((int)vkKey, out code);
        // If we fail to find and we're not using United States English...
        if (!success && languageId != SettingKey.KeyboardIdentifier.United_States_English)
        {
            // Try United States English map
            layoutkcmap = s_layoutKeyCodeMaps[1033];
            success = layoutkcmap.TryGetValue((int)vkKey, out code);
        }

        return success;
    }
    /// <summary>
    /// Linear search over the short dependent-key list.
    /// </summary>
    private static bool IsLayoutDependentKey(Keys key){
        return ArrayTools.Contains(s_layoutDependentKeys, (int)key);
    }
#endregion

#endregion Static

    /// <summary>
    /// Per-update-loop key state indexed by keyboard key index. Held flags follow each event, while
    /// pressed flags latch an up-to-down change until they are cleared. A press and release between
    /// two reads is therefore still reported once.
    /// </summary>
    private class KeyboardLoopState {
        /// <summary>
        /// Scratch buffer for GetKeyCodes, sized for its two-code maximum and shared by all
        /// instances.
        /// </summary>
        private static readonly KeyCode[] s_keyCodes = new KeyCode[2];

        private readonly UpdateLoopType _updateLoop;
        private bool[] _keyStates;
        private bool[] _pressedKeys;
        /// <summary>
        /// Stores the ReInput.absFrame of the last once-per-frame clear.
        /// </summary>
        private uint _lastClearFrame;

        public KeyboardLoopState(UpdateLoopType updateLoop)
        {
            _updateLoop = updateLoop;
            _keyStates = new bool[KeyboardKeyCount];
            _pressedKeys = new bool[KeyboardKeyCount];
        }

        public void UpdateKeyState(RawKeyboardInputEvent item)
        {
            bool state;
            // One event can update two key indices, for example right Alt through both of its
            // KeyCodes.
            int jcount = GetKeyCodes(item, s_keyCodes);
            for (int i = 0; i < jcount; i++)
            {
                var keyCode = s_keyCodes[i];
                var kcIdx = (int)keyCode;
                // KeyCodes outside the reverse table are skipped instead of indexing past it.
                if (kcIdx < 0) continue;
                if (kcIdx >= s_keyCodeToKeyIndex.Length) continue;
                var keyIdx = s_keyCodeToKeyIndex[kcIdx];

                switch (item.State)
                {
                    case KeyState.KeyFirst:
                    case KeyState.SystemKeyDown:
                        state = true;
                        break;
                    default:
                        state = false;
                        break;
                }

                bool oldValue = _keyStates[keyIdx];
                _keyStates[keyIdx] = state;
                // Only an up-to-down change latches a press. A repeated down event while the key
                // is already held leaves the pressed flag alone.
                if (state && !oldValue)
                {
                    _pressedKeys[keyIdx] = true;
                }
            }
        }


        public void WriteButtonValues(ControllerDataUpdater controllerData)
        {
            var buttonValues = controllerData.buttonValues;
            for (int i = 0; i < KeyboardKeyCount; i++)
            {
                // Reports a key as down if it is held or was pressed since the last clear.
                // Example: a key pressed and released before this call has a false held flag but a
                // true pressed flag, so it reads true now and is cleared after.
                buttonValues[i] = _keyStates[i] || _pressedKeys[i];
            }
            // Clears the pressed flags once per frame. Presses that arrive after this frame's
            // clear survive until the next frame's first write or refresh.
            ClearPressedStatesOncePerFrame();
        }

        public void Refresh(){
            ClearPressedStatesOncePerFrame();
        }

        private void ClearPressedStatesOncePerFrame(){
            // A second call within the same frame is ignored.
            if (_lastClearFrame == ReInput.absFrame) return;
            ClearPressedStates();

            // Record the frame on which this was called
            _lastClearFrame = ReInput.absFrame;
        }

        /// <summary>
        /// Called directly by OnTimeScalePauseChanged, which skips the once-per-frame check.
        /// </summary>
        public void ClearPressedStates(){
            // Clear the keys pressed since the last clear
            Array.Clear(_pressedKeys, 0, KeyboardKeyCount);
        }

        public void ClearAllStates(){
            // Clear it all out
            Array.Clear(_keyStates, 0, KeyboardKeyCount);
            // Clears both held and pressed flags, so every key reads up until new events arrive.
            Array.Clear(_pressedKeys, 0, KeyboardKeyCount);
        }
    }
}
