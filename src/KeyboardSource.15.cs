/*
 * Turns Windows keyboard events into per-key button states for Rewired, exposing one button
 * element per key through a 132-element hardware map. Incoming events go through ProcessKeyEvent,
 * which calls ConvertToKeyCodes to get Unity key codes for the current keyboard layout, then uses
 * the _keyIndices table to find element indices. Each enabled update loop has its own
 * KeyboardButtonState, and all of them are changed under a single lock. Each state keeps held keys
 * plus a per-frame latch of new presses. The latch is cleared once per frame, either after
 * UpdateInputData copies values out or when ReInput reports that loop's update ended. The ReInput
 * event handlers subscribed in the constructor are removed again by Dispose or the finalizer.
 */
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired.Interfaces;
using Rewired.Libraries.SharpDX.RawInput;
using UnityEngine;
using Keys = Rewired.Libraries.SharpDX.Windows.Forms.Keys;

// This file is Windows only

/// <summary>
/// This class handles the Windows keyboard as a unified keyboard source for Rewired.
/// </summary>
internal class KeyboardSource : IDisposable, IUnifiedKeyboardSource
{
    #region Private Fields
    /// <summary>
    /// Size of every per-key array in KeyboardButtonState. It must match ElementCount and the local
    /// constant in CreateHardwareKeyboardMap, and every index stored in _keyIndices must be below
    /// it, or the array writes go out of range.
    /// </summary>
    private const int keyCount = 132;
    /// <summary>
    /// One KeyboardButtonState per enabled update loop. The constructor fills it, and it is read
    /// and changed only inside _lock.
    /// </summary>
    private UpdateLoopDataSet<KeyboardButtonState> _dataSets;
    /// <summary>
    /// Built on first access by ControllerMap and then reused.
    /// </summary>
    private HardwareControllerMap_Game _hardwareControllerMap;
    /// <summary>
    /// Guards every read and write of _dataSets, so key events arriving from input processing can't
    /// interleave with UpdateInputData copying values out.
    /// </summary>
    private readonly object _lock = new object();
    /// <summary>
    /// Cached result of ReInput.IsInputAllowed for the keyboard. It is refreshed on construction,
    /// on update-loop change, on focus change and on time-scale pause change, and ProcessKeyEvent
    /// drops events while it is false.
    /// </summary>
    private bool _allowInput;
    /// <summary>
    /// Set by the first Dispose call so later calls, including the finalizer, don't unsubscribe
    /// again.
    /// </summary>
    private bool _isDisposed;
    #endregion
    
    // statics
    #region Static Variables
    private static readonly int[] _keyIndices;
    /// <summary>
    /// Largest value in Consts._keyboardKeyValues, which sets the length of _keyIndices. It stays 0
    /// until the static constructor runs.
    /// </summary>
    private static readonly int _maxKeyValue;
    /// <summary>
    /// Every numeric value of the layout identifier enum. GetCurrentKeyboardLayout searches it to
    /// accept only layout ids the enum knows.
    /// </summary>
    private static readonly int[] _keyValues = (int[])Enum.GetValues(typeof(KeyboardLayoutIds.KeyboardIdentifier));
    /// <summary>
    /// _keyboardLayout and _lastKeyboardLayoutHandle form a one-entry cache: the layout is parsed
    /// again only when the OS layout handle differs from the stored one.
    /// </summary>
    private static KeyboardLayoutIds.KeyboardIdentifier _keyboardLayout = KeyboardLayoutIds.KeyboardIdentifier.United_States_English;
    private static IntPtr _lastKeyboardLayoutHandle = IntPtr.Zero;
    /// <summary>
    /// Per-layout overrides from a Windows virtual key value to a Unity KeyCode, keyed by numeric
    /// layout id. The 1033 table serves as the fallback, and TryGetKeyCodeOverride indexes it
    /// directly, so it must stay present.
    /// </summary>
    private static Dictionary<int, Dictionary<int, KeyCode>> _additionalKeyMappings = new Dictionary<int, Dictionary<int, KeyCode>>() {
        {1033, new Dictionary<int, KeyCode>() { // United States English
            {222, KeyCode.Quote}, // '
            {188, KeyCode.Comma}, // ,
            {189, KeyCode.Minus}, // -
            {190, KeyCode.Period}, // .
            {191, KeyCode.Slash}, // /
            {186, KeyCode.Semicolon}, // ;
            {187, KeyCode.Equals}, // =
            {219, KeyCode.LeftBracket}, // [
            {220, KeyCode.Backslash}, // '\'
            {221, KeyCode.RightBracket}, // ]
            {192, KeyCode.BackQuote}, // `
            {223, KeyCode.BackQuote}, // `
        }},
        {2057, new Dictionary<int, KeyCode>() { // United Kingdom English
            {223, KeyCode.BackQuote}, // `
            {192, KeyCode.Quote}, // '
        }},
        { 1106, new Dictionary<int, KeyCode>() {
            {223, KeyCode.BackQuote}, // `
            {192, KeyCode.Quote}, // '
        } },
        { 1031, new Dictionary<int, KeyCode>() { // German
            {219, KeyCode.Backslash}, // '\'
            {221, KeyCode.BackQuote}, // '`'
        } },
    };
    /// <summary>
    /// Virtual key values whose meaning depends on layout. ConvertToKeyCodes sends these only
    /// through the override tables and never through its fixed switch, so a key listed here with no
    /// override entry yields no key code at all.
    /// </summary>
    private static readonly int[] _handledKeys = {
        186, 191, 192, 219, 220, 221, 222, 223, 226, 226, 254,
        221, 188, 189, 219, 190, 220, 187, 191, 222, 186, 192
    };
    #endregion

    /// <summary>
    /// Builds a reverse table from KeyCode value to element index, with -1 for values that have no
    /// element. If the source array were {8, 9, 13}, _maxKeyValue becomes 13, the table gets 14
    /// slots, slots 8, 9 and 13 hold 0, 1 and 2, and the rest stay -1. A repeated value keeps the
    /// later index.
    /// </summary>
    static KeyboardSource()
    {
        // Build a lookup from key code value to element index
        int[] keyboardKeyValues = Consts._keyboardKeyValues;
        for(int i = 0; i < keyboardKeyValues.Length; i++) {
            if(keyboardKeyValues[i] > _maxKeyValue) _maxKeyValue = keyboardKeyValues[i];
        }
        // The table is sized by the maximum value rather than by the count, so a KeyCode value can
        // index it directly. ApplyKeyEvent checks bounds before doing so.
        _keyIndices = new int[_maxKeyValue + 1];
        Rewired.Utils.ArrayTools.Fill(_keyIndices, -1);
        // Runs after the -1 fill, so only listed values become valid indices.
        for(int i = 0; i < keyboardKeyValues.Length; i++) {
            _keyIndices[keyboardKeyValues[i]] = i;
        }
    }

    /// <summary>
    /// The update-loop setting picks how many per-loop states exist. Event subscriptions made here
    /// stay live until Dispose or the finalizer removes them.
    /// </summary>
    public KeyboardSource(UpdateLoopSetting updateLoopSetting)
    {
        _dataSets = new UpdateLoopDataSet<KeyboardButtonState>(updateLoopSetting);
        // The pooled temporary list is released when the using block ends. Only the loop types it
        // lists get a state object.
        using(var typeList = Rewired.Utils.TempListPool.GetTList<UpdateLoopType>(3)) { // depends on number of Enum UpdateLoopType
            var list = typeList.list;
            // Add an update loop data value for each update loop enabled
            Rewired.EnumConverter.ToUpdateLoopTypes(updateLoopSetting, list);
            // Data set slot i gets a state tagged with the i-th enabled loop type, so slot order
            // follows the order EnumConverter writes into the list.
            for(int i = 0; i < list.Count; i++) {
                _dataSets[i] = new KeyboardButtonState(list[i]);
            }
        }
        // Sets the first input gate before any event arrives. Before this line the field defaults
        // to false, which would drop events.
        _allowInput = ReInput.IsInputAllowed(ControllerType.Keyboard);

        // These subscriptions are removed again in Dispose(bool); any handler added here needs a
        // matching removal there.
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent += OnEditorPauseChangedEvent;
        ReInput.UpdateEndedEvent += OnUpdateEndedEvent;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
    }

    #region Public Methods

    public void SetUpdateLoopType(UpdateLoopType updateLoop)
    {
        _dataSets.SetUpdateLoop(updateLoop);
        _allowInput = ReInput.IsInputAllowed(ControllerType.Keyboard);
    }

    /// <summary>
    /// Entry point for raw keyboard events. The same event is applied to every update loop's state,
    /// so each loop sees the press even when the loops read at different times.
    /// </summary>
    public void ProcessKeyEvent(KeyboardInputEvent keyEvent)
    {
        // The gate is read outside the lock, so an event racing a focus change may still be
        // applied once.
        if (!_allowInput) return;
        int count;
        // The count is captured inside the lock so the loop and the data set stay consistent while
        // events are applied.
        lock(_lock) {
            count = _dataSets.Count;
            for(int i = 0; i < count; i++)
                _dataSets[i].ApplyKeyEvent(keyEvent);
        }
    }

    /// <summary>
    /// Drops both held and latched keys whatever the new pause value is, so no key stays reported
    /// as down across a pause boundary.
    /// </summary>
    public void OnPauseChanged(bool paused)
    {
        ResetAllButtons();
    }
    #endregion

    // Event Handlers

    #region Event Handlers

    private void OnApplicationFocusChanged(bool hasFocus) {
        // Refreshes the gate before the check below so it uses the allowance that applies after
        // the focus change.
        _allowInput = ReInput.IsInputAllowed(ControllerType.Keyboard);
        if(!hasFocus && !_allowInput) ResetAllButtons(); // only reset when focus is lost and input is not allowed
    }

    private void OnEditorPauseChangedEvent(bool pauseStatus) { }

    private void OnTimeScalePauseChanged(bool pause)
    {
        // Clear the pulsed button data of the fixed update loop when the time scale pause state changes.
        if((ReInput.configVars.updateLoop & UpdateLoopSetting.FixedUpdate) != UpdateLoopSetting.FixedUpdate) return;
        // The gate is refreshed only when a fixed-update loop exists, because of the early return
        // above.
        _allowInput = ReInput.IsInputAllowed(ControllerType.Keyboard);
        lock(_lock) _dataSets[_dataSets.fixedUpdateSetIndex].ClearPulsedButtons();
    }

    /// <summary>
    /// Called once per ended update loop. It clears only that loop's latched presses, and the
    /// per-frame guard in the state stops a second clear in the same frame.
    /// </summary>
    private void OnUpdateEndedEvent(UpdateLoopType updateLoop)
    {
        lock(_lock) _dataSets.Get(updateLoop).EndUpdate();
    }

    /// <summary>
    /// Clears held and latched state in every update loop. Used for pause, focus loss with input
    /// disallowed, and Clear.
    /// </summary>
    private void ResetAllButtons()
    {
        int count;
        lock(_lock) {
            count = _dataSets.Count;
            for(int i = 0; i < count; i++)
                _dataSets[i].ResetButtons();
        }
    }
    #endregion

    // IUnifiedKeyboardSource

    #region IUnifiedKeyboardSource Properties

    public InputSource SourceKind { get { return (InputSource)5; } }

    /// <summary>
    /// Created lazily outside _lock. Since CreateHardwareKeyboardMap builds the same contents each
    /// time, racing first reads only waste a build.
    /// </summary>
    public HardwareControllerMap_Game ControllerMap { get { return _hardwareControllerMap ?? (_hardwareControllerMap = CreateHardwareKeyboardMap()); } }

    /// <summary>
    /// Matches keyCount and the element count built in CreateHardwareKeyboardMap.
    /// </summary>
    public int ElementCount { get { return 132; } }

    #endregion

    #region IUnifiedKeyboardSource Methods

    /// <summary>
    /// Copies the current loop's key states into the updater and then clears that loop's latched
    /// presses for this frame.
    /// </summary>
    public void UpdateInputData(ControllerDataUpdater dataUpdater)
    {
        lock(_lock) _dataSets.Current.CopyButtonValues(dataUpdater);
    }

    public void Clear()
    {
        ResetAllButtons();
    }
    #endregion

    /// <summary>
    /// Builds a button-only map with one element per key. Element ids and key codes are both the
    /// element's index, so element i is always key code i. Consts.keyboardKeyNames must hold at
    /// least 132 names.
    /// </summary>
    private static HardwareControllerMap_Game CreateHardwareKeyboardMap()
    {
        const int keyCount = 132;

        // Create controller elements, one button per key
        ControllerElementIdentifier[] elementIdentifiers = new ControllerElementIdentifier[keyCount];
        for(int i = 0; i < elementIdentifiers.Length; i++)
        {
            // The element id equals its array index, which is the same index that _keyIndices
            // yields and that CopyButtonValues writes.
            elementIdentifiers[i] = new ControllerElementIdentifier(
                i,
                Consts.keyboardKeyNames[i],
                Consts.keyboardKeyNames[i],
                string.Empty,
                ControllerElementType.Button, true);
        }

        // Each hardware key code is the element's own id, so the mapping is identity from 0 to
        // 131.
        int[] keyCodes = new int[keyCount];
        for(int i = 0; i < keyCount; i++)
        {
            keyCodes[i] = elementIdentifiers[i].id;
        }

        // Every button gets a default-constructed info object; none is customised.
        var buttonMapInfos = new HardwareButtonInfo[keyCount];
        for(int i = 0; i < buttonMapInfos.Length; i++)
        {
            buttonMapInfos[i] = new HardwareButtonInfo();
        }

        // Construct and return the hardware controller map
        return new HardwareControllerMap_Game(
        "Keyboard",
        default(HardwareControllerMapIdentifier),
        elementIdentifiers,
        keyCodes,
        new int[0], // axisKeyCodeSources
        new AxisCalibrationData[0], // axisCalibrationData
        new AxisRange[0], // defaultAxisRanges
        new HardwareAxisInfo[0], // axisInfo
        buttonMapInfos, // buttonInfo
        null // compoundElementMaps
        );
    }

    #region IDisposable

    /// <summary>
    /// Standard dispose pattern: unsubscribe now and skip the finalizer, since it would only repeat
    /// the same work.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Covers instances never disposed, so ReInput's events stop calling into them once collected.
    /// </summary>
    ~KeyboardSource() { Dispose(false); }

    /// <summary>
    /// Both the disposing and the finalizer paths do the same unsubscription. The _isDisposed check
    /// makes repeated calls no-ops.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if(_isDisposed) return;

        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChangedEvent;
        ReInput.UpdateEndedEvent -= OnUpdateEndedEvent;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;
        _isDisposed = true;
    }

    #endregion IDisposable

    /// <summary>
    /// Key state for one update loop. It keeps which keys are physically down, plus a latch of
    /// presses seen since the last clear. Reading ORs the two, so a press and release that both
    /// land between two reads still show as pressed for one read.
    /// </summary>
    private class KeyboardButtonState // dataset 
    {
        private readonly UpdateLoopType _updateLoop;
        /// <summary>
        /// Held state indexed by element: true from a key-down event until the matching key-up.
        /// </summary>
        private bool[] _tempButtonStates;
        /// <summary>
        /// Press latch: set on a released-to-pressed change, never cleared by key-up, cleared only
        /// by ClearPulsedButtons or ResetButtons.
        /// </summary>
        private bool[] _updateButtonStates;
        /// <summary>
        /// Frame number (ReInput.absFrame) of the last latch clear, used to clear at most once per
        /// frame.
        /// </summary>
        private uint _lastClearUpdateCount;

        public KeyboardButtonState(UpdateLoopType updateLoop)
        {
            this._updateLoop = updateLoop;
            this._tempButtonStates = new bool[keyCount];
            this._updateButtonStates = new bool[keyCount];
        }

        /// <summary>
        /// Each Unity key code from the event is mapped to an element index, and the held and
        /// latched arrays are updated. Codes outside the _keyIndices table or without an element
        /// are skipped.
        /// </summary>
        public void ApplyKeyEvent(KeyboardInputEvent keyEvent)
        {
            // Writes into the shared two-slot static buffer. The count returned is 0, 1 or 2,
            // where 2 comes only from the right Alt key.
            int keyCodeCount = ConvertToKeyCodes(keyEvent, _keyCodeBuffer);
            for(int i = 0; i < keyCodeCount; i++) {
                var key = (int)_keyCodeBuffer[i];
                // These three checks keep the KeyCode value within the table and drop values with
                // no element, such as those filled with -1.
                if(key < 0) continue;
                if(key >= _keyIndices.Length) continue;
                var keyIndex = _keyIndices[key];
                if(keyIndex < 0) continue;
                var pressed = false;
                // KeyDown and SystemKeyDown count as pressed, and any other state counts as
                // released. SystemKeyDown covers keys pressed together with Alt.
                switch(keyEvent.State)
                {
                    case KeyEventKind.KeyDown:
                    case KeyEventKind.SystemKeyDown:
                        pressed = true;
                        break;
                }

                // The previous held value is kept so repeated key-down events for a held key, or
                // key-ups for a released one, don't touch the latch.
                bool changeTracking = _tempButtonStates[keyIndex];
                _tempButtonStates[keyIndex] = pressed;
                if(changeTracking == pressed) continue; // if no change, skip change count tracking

                // Only a new press sets the latch. A release leaves it set, so a tap between two
                // reads still shows: key-down then key-up gives held false and latch true, and the
                // copy reports true.
                if(pressed)
                {
                    _updateButtonStates[keyIndex] = true;
                }
            }
        }

        /// <summary>
        /// Writes element values 0 through 131 into the updater's button array, which must hold at
        /// least keyCount entries.
        /// </summary>
        public void CopyButtonValues(ControllerDataUpdater dataUpdater)
        {
            bool[] buttonValues = dataUpdater.buttonValues;
            for(int i = 0; i < keyCount; i++)
            {
                // A key counts as down if it is held now or was pressed since the last clear.
                buttonValues[i] = _tempButtonStates[i] || _updateButtonStates[i];
            }
            // Clears the latch after copying so a tap is reported for one read only.
            Clear_OnUpdateEnded_Core();
        }

        public void EndUpdate()
        {
            Clear_OnUpdateEnded_Core();
        }

        /// <summary>
        /// Because of the frame guard, EndUpdate after CopyButtonValues in the same frame does
        /// nothing. A press latched between the two therefore survives until the next read instead
        /// of being lost.
        /// </summary>
        private void Clear_OnUpdateEnded_Core()
        {
            if(_lastClearUpdateCount == ReInput.absFrame) return; // already cleared this update
            ClearPulsedButtons();
            _lastClearUpdateCount = ReInput.absFrame;
        }

        /// <summary>
        /// Clears only the latch; held keys stay down.
        /// </summary>
        public void ClearPulsedButtons()
        {
            Array.Clear(_updateButtonStates, 0, keyCount);
        }

        /// <summary>
        /// Clears held and latched state, as if every key were released.
        /// </summary>
        public void ResetButtons()
        {
            Array.Clear(_tempButtonStates, 0, keyCount);
            Array.Clear(_updateButtonStates, 0, keyCount);
        }

        /// <summary>
        /// Sized for the most codes ConvertToKeyCodes writes for one event, which is two (AltGr and
        /// RightAlt). It is shared by all states.
        /// </summary>
        private static readonly KeyCode[] _keyCodeBuffer = new KeyCode[2];
    }

    #region KeyboardSource Util Functions

    /// <summary>
    /// Gets the current keyboard layout, cached by the layout handle
    /// </summary>
    private static unsafe KeyboardLayoutIds.KeyboardIdentifier GetCurrentKeyboardLayout()
    {
        // Asks Windows for the layout handle of the calling thread (argument 0) and returns the
        // cached id while the handle hasn't changed.
        IntPtr currentKeyboardLayoutHandle = Win32Window.GetKeyboardLayout(0);
        if(currentKeyboardLayoutHandle == _lastKeyboardLayoutHandle) return _keyboardLayout;

        var keyboardIdentifier = KeyboardLayoutIds.KeyboardIdentifier.United_States_English;
        // Stack buffer that Windows fills with the layout name as a null-terminated UTF-16 string,
        // which is then read back as a managed string.
        byte* keyboardLayoutCodeBuffer = stackalloc byte[128];
        Win32Window.GetKeyboardLayoutNameW(new IntPtr(keyboardLayoutCodeBuffer));
        var keyboardLayoutCode = Marshal.PtrToStringUni(new IntPtr(keyboardLayoutCodeBuffer));
        int keyboardLayout;
        // The name is parsed as hexadecimal, so "00000409" becomes 1033, the key of the United
        // States English override table. A parse failure, or a value not in the enum, leaves
        // United States English.
        if(int.TryParse(keyboardLayoutCode, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture,
            out keyboardLayout)) {
            // Accepts the parsed value only if the enum defines it.
            var enumValue = Rewired.Utils.ArrayTools.IndexOf(_keyValues, keyboardLayout);
            if(enumValue >= 0)
            {
                keyboardIdentifier = (KeyboardLayoutIds.KeyboardIdentifier)_keyValues[enumValue];
            }
        }
        // The cache is updated even when the fallback was used, so an unrecognised layout isn't
        // parsed again until the handle changes.
        _lastKeyboardLayoutHandle = currentKeyboardLayoutHandle;
        _keyboardLayout = keyboardIdentifier;

        return keyboardIdentifier;
    }

    /// <summary>
    /// Looks up the current layout's table, then the United States English table. For German, key
    /// 219 gives Backslash from the German table, while key 188 is missing there and gives Comma
    /// from the fallback. For United Kingdom English, key 192 gives Quote, which takes priority
    /// over the fallback's BackQuote.
    /// </summary>
    private static bool TryGetKeyCodeOverride(Keys key, KeyboardLayoutIds.KeyboardIdentifier currentLayout, out KeyCode keybutton)
    {
        keybutton = KeyCode.None;
        Dictionary<int, KeyCode> dictionary;
        // A layout with no table of its own uses the United States English table from the start.
        if(!_additionalKeyMappings.TryGetValue((int) currentLayout, out dictionary))
        {
            dictionary = _additionalKeyMappings[1033];
        }
        var overrideMapping = dictionary.TryGetValue((int)key, out keybutton);
        // The retry is skipped for United States English, since that table was already searched.
        if(!overrideMapping && currentLayout != KeyboardLayoutIds.KeyboardIdentifier.United_States_English)
        {
            dictionary = _additionalKeyMappings[1033];
            overrideMapping = dictionary.TryGetValue((int)key, out keybutton);
        }
        // On a miss the out value is default(KeyCode), which is KeyCode.None.
        return overrideMapping;
    }

    /// <summary>
    /// Linear search of the small _handledKeys array; duplicate entries don't change the result.
    /// </summary>
    private static bool IsHandledKey(Keys key)
    {
        return Rewired.Utils.ArrayTools.Contains(_handledKeys, (int)key);
    }

    #region Helper Functions

    /// <summary>
    /// Translates a Windows key event into Unity key codes in a buffer. Returns the number of key codes written.
    /// </summary>
    public static int ConvertToKeyCodes(KeyboardInputEvent args, KeyCode[] keys)
    {
        // Resolve the left and right variants of the modifier keys
        var key = args.Key;
        // Windows reports the generic Alt, Control and Shift keys. Here they become the left or
        // right variant, so later code sees only sided modifiers.
        switch(key)
        {
            case Keys.Menu:
                // The E0 extended-scan-code flag marks the right-hand Alt and Control keys;
                // without it the left variant is chosen.
                key = (args.ScanCodeFlags & ScanCodeFlags.E0) != 0 ? Keys.RMenu : Keys.LMenu;
                break;
            case Keys.ControlKey:
                key = (args.ScanCodeFlags & ScanCodeFlags.E0) != 0 ? Keys.RControlKey : Keys.LControlKey;
                break;
            case Keys.ShiftKey:
                // Shift is told apart by its make code instead: a make code of 54 is treated as
                // right Shift, any other as left Shift.
                key = (args.MakeCode == 54) ? Keys.RShiftKey : Keys.LShiftKey;
                break;
        }

        int count = 0;
        // Read before the handled-key check so the override lookup uses the current layout.
        var keyboardLayout = GetCurrentKeyboardLayout();
        Win32Window.MapVirtualKeyW((uint)args.Key, KeyboardLayoutIds.VirtualKeyMapType);

        // Layout dependent keys only use the override mappings
        if(IsHandledKey(key))
        {
            // Handled keys return here with either one override code or none; they never reach the
            // fixed switch below.
            KeyCode keybutton;
            if(TryGetKeyCodeOverride(key, keyboardLayout, out keybutton))
            {
                keys[count++] = keybutton;
            }
            // A count of 0 means ApplyKeyEvent changes no state for this event.
            return count;
        }

        // Convert Windows forms key code to Unity key codes
        switch(key)
        {
            // Layout-independent keys map to a fixed Unity KeyCode. A case with only a break, like
            // the default, writes nothing and leaves the count at 0.
            case Keys.None:
                keys[count++] = KeyCode.None; // 0
                break;
            // Mouse buttons and several system keys yield no key code.
            case Keys.LButton: break;
            case Keys.RButton: break;
            case Keys.Cancel: break;
            case Keys.MButton: break;
            case Keys.XButton1: break;
            case Keys.XButton2: break;
            case Keys.Back:
                keys[count++] = KeyCode.Backspace; // 8
                break;
            case Keys.Tab:
                keys[count++] = KeyCode.Tab; // 9
                break;
            case Keys.LineFeed: break;
            case Keys.Clear:
                keys[count++] = KeyCode.Clear; // 12
                break;
            case Keys.Return:
                // Enter uses the same E0 flag test: the extended Enter becomes the keypad Enter
                // and the main Enter stays Return.
                if((args.ScanCodeFlags & ScanCodeFlags.E0) != 0)
                    keys[count++] = KeyCode.KeypadEnter; // 271
                else
                    keys[count++] = KeyCode.Return; // 13
                break;
            case Keys.ShiftKey: break; // conditional translate
            case Keys.ControlKey: break; // conditional translate
            case Keys.Menu: break; // conditional translate
            case Keys.Pause:
                keys[count++] = KeyCode.Pause; // 19
                break;

            case Keys.Capital:
                keys[count++] = KeyCode.CapsLock; // 301
                break;
            case Keys.KanaMode: break;
            case Keys.JunjaMode: break;
            case Keys.FinalMode: break;
            case Keys.HanjaMode: break;
            case Keys.Escape:
                keys[count++] = KeyCode.Escape; // 27
                break;
            case Keys.IMEConvert: break;
            case Keys.IMENonconvert: break;
            case Keys.IMEAccept: break;
            case Keys.IMEModeChange: break;
            case Keys.Space:
                keys[count++] = KeyCode.Space; // 32
                break;
            case Keys.Prior:
                keys[count++] = KeyCode.PageUp; // 280
                break;
            case Keys.Next:
                keys[count++] = KeyCode.PageDown; // 281
                break;
            case Keys.End:
                keys[count++] = KeyCode.End; // 279
                break;
            case Keys.Home:
                keys[count++] = KeyCode.Home; // 278
                break;
            case Keys.Left:
                keys[count++] = KeyCode.LeftArrow; // 276
                break;
            case Keys.Up:
                keys[count++] = KeyCode.UpArrow; // 273
                break;
            case Keys.Right:
                keys[count++] = KeyCode.RightArrow; // 275
                break;
            case Keys.Down:
                keys[count++] = KeyCode.DownArrow; // 274
                break;
            case Keys.Select: break;
            case Keys.Print:
                keys[count++] = KeyCode.Print; // 316
                break;
            case Keys.Execute: break;
            case Keys.Snapshot: break;
            case Keys.Insert:
                keys[count++] = KeyCode.Insert; // 277
                break;
            case Keys.Delete:
                keys[count++] = KeyCode.Delete; // 127
                break;
            case Keys.Help:
                keys[count++] = KeyCode.Help; // 315
                break;
            case Keys.D0:
                keys[count++] = KeyCode.Alpha0; // 48
                break;
            case Keys.D1:
                keys[count++] = KeyCode.Alpha1; // 49
                break;
            case Keys.D2:
                keys[count++] = KeyCode.Alpha2; // 50
                break;
            case Keys.D3:
                keys[count++] = KeyCode.Alpha3; // 51
                break;
            case Keys.D4:
                keys[count++] = KeyCode.Alpha4; // 52
                break;
            case Keys.D5:
                keys[count++] = KeyCode.Alpha5; // 53
                break;
            case Keys.D6:
                keys[count++] = KeyCode.Alpha6; // 54
                break;
            case Keys.D7:
                keys[count++] = KeyCode.Alpha7; // 55
                break;
            case Keys.D8:
                keys[count++] = KeyCode.Alpha8; // 56
                break;
            case Keys.D9:
                keys[count++] = KeyCode.Alpha9; // 57
                break;
            case Keys.A:
                keys[count++] = KeyCode.A; // 97
                break;
            case Keys.B:
                keys[count++] = KeyCode.B; // 98
                break;
            case Keys.C:
                keys[count++] = KeyCode.C; // 99
                break;
            case Keys.D:
                keys[count++] = KeyCode.D; // 100
                break;
            case Keys.E:
                keys[count++] = KeyCode.E; // 101
                break;
            case Keys.F:
                keys[count++] = KeyCode.F; // 102
                break;
            case Keys.G:
                keys[count++] = KeyCode.G; // 103
                break;
            case Keys.H:
                keys[count++] = KeyCode.H; // 104
                break;
            case Keys.I:
                keys[count++] = KeyCode.I; // 105
                break;
            case Keys.J:
                keys[count++] = KeyCode.J; // 106
                break;
            case Keys.K:
                keys[count++] = KeyCode.K; // 107
                break;
            case Keys.L:
                keys[count++] = KeyCode.L; // 108
                break;
            case Keys.M:
                keys[count++] = KeyCode.M; // 109
                break;
            case Keys.N:
                keys[count++] = KeyCode.N; // 110
                break;
            case Keys.O:
                keys[count++] = KeyCode.O; // 111
                break;
            case Keys.P:
                keys[count++] = KeyCode.P; // 112
                break;
            case Keys.Q:
                keys[count++] = KeyCode.Q; // 113
                break;
            case Keys.R:
                keys[count++] = KeyCode.R; // 114
                break;
            case Keys.S:
                keys[count++] = KeyCode.S; // 115
                break;
            case Keys.T:
                keys[count++] = KeyCode.T; // 116
                break;
            case Keys.U:
                keys[count++] = KeyCode.U; // 117
                break;
            case Keys.V:
                keys[count++] = KeyCode.V; // 118
                break;
            case Keys.W:
                keys[count++] = KeyCode.W; // 119
                break;
            case Keys.X:
                keys[count++] = KeyCode.X; // 120
                break;
            case Keys.Y:
                keys[count++] = KeyCode.Y; // 121
                break;
            case Keys.Z:
                keys[count++] = KeyCode.Z; // 122
                break;
            case Keys.LWin:
                keys[count++] = KeyCode.LeftCommand; // 310
                break;
            case Keys.RWin:
                keys[count++] = KeyCode.RightCommand; // 309
                break;
            case Keys.Apps:
                keys[count++] = KeyCode.Menu; // 319
                break;
            case Keys.Sleep: break;
            case Keys.NumPad0:
                keys[count++] = KeyCode.Keypad0; // 256
                break;
            case Keys.NumPad1:
                keys[count++] = KeyCode.Keypad1; // 257
                break;
            case Keys.NumPad2:
                keys[count++] = KeyCode.Keypad2; // 258
                break;
            case Keys.NumPad3:
                keys[count++] = KeyCode.Keypad3; // 259
                break;
            case Keys.NumPad4:
                keys[count++] = KeyCode.Keypad4; // 260
                break;
            case Keys.NumPad5:
                keys[count++] = KeyCode.Keypad5; // 261
                break;
            case Keys.NumPad6:
                keys[count++] = KeyCode.Keypad6; // 262
                break;
            case Keys.NumPad7:
                keys[count++] = KeyCode.Keypad7; // 263
                break;
            case Keys.NumPad8:
                keys[count++] = KeyCode.Keypad8; // 264
                break;
            case Keys.NumPad9:
                keys[count++] = KeyCode.Keypad9; // 265
                break;
            case Keys.Multiply:
                keys[count++] = KeyCode.KeypadMultiply; // 268
                break;
            case Keys.Add:
                keys[count++] = KeyCode.KeypadPlus; // 270
                break;
            case Keys.Separator: break;
            case Keys.Subtract:
                keys[count++] = KeyCode.KeypadMinus; // 269
                break;
            case Keys.Decimal:
                keys[count++] = KeyCode.KeypadPeriod; // 266
                break;
            case Keys.Divide:
                keys[count++] = KeyCode.KeypadDivide; // 267
                break;
            case Keys.F1:
                keys[count++] = KeyCode.F1; // 282
                break;
            case Keys.F2:
                keys[count++] = KeyCode.F2; // 283
                break;
            case Keys.F3:
                keys[count++] = KeyCode.F3; // 284
                break;
            case Keys.F4:
                keys[count++] = KeyCode.F4; // 285
                break;
            case Keys.F5:
                keys[count++] = KeyCode.F5; // 286
                break;
            case Keys.F6:
                keys[count++] = KeyCode.F6; // 287
                break;
            case Keys.F7:
                keys[count++] = KeyCode.F7; // 288
                break;
            case Keys.F8:
                keys[count++] = KeyCode.F8; // 289
                break;
            case Keys.F9:
                keys[count++] = KeyCode.F9; // 290
                break;
            case Keys.F10:
                keys[count++] = KeyCode.F10; // 291
                break;
            case Keys.F11:
                keys[count++] = KeyCode.F11; // 292
                break;
            case Keys.F12:
                keys[count++] = KeyCode.F12; // 293
                break;
            case Keys.F13:
                keys[count++] = KeyCode.F13; // 294
                break;
            case Keys.F14:
                keys[count++] = KeyCode.F14; // 295
                break;
            case Keys.F15:
                keys[count++] = KeyCode.F15; // 296
                break;
            // F16 through F24 yield no key code, so these keys never drive an element.
            case Keys.F16: break;
            case Keys.F17: break;
            case Keys.F18: break;
            case Keys.F19: break;
            case Keys.F20: break;
            case Keys.F21: break;
            case Keys.F22: break;
            case Keys.F23: break;
            case Keys.F24: break;
            case Keys.NumLock:
                keys[count++] = KeyCode.Numlock; // 300
                break;
            case Keys.Scroll:
                keys[count++] = KeyCode.ScrollLock; // 302
                break;
            case Keys.LShiftKey:
                keys[count++] = KeyCode.LeftShift; // 304
                break;
            case Keys.RShiftKey:
                keys[count++] = KeyCode.RightShift; // 303
                break;
            case Keys.LControlKey:
                keys[count++] = KeyCode.LeftControl; // 306
                break;
            case Keys.RControlKey:
                keys[count++] = KeyCode.RightControl; // 305
                break;
            case Keys.LMenu:
                keys[count++] = KeyCode.LeftAlt; // 308
                break;
            case Keys.RMenu:
                // Right Alt writes two codes, AltGr and RightAlt, so both elements track the key.
                // That is why the buffer has two slots.
                keys[count++] = KeyCode.AltGr; // 313
                keys[count++] = KeyCode.RightAlt; // 307
                break;
            // Any key not listed here, including the left/right-resolved originals, yields
            // nothing.
            default: // do nothing with keys that we don't need to translate.
                break;
        }
        // Number of codes written to the buffer: 0 when unmapped, 2 only for right Alt, otherwise
        // 1.
        return count;
    }
    #endregion

    #endregion
}
