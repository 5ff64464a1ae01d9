/*
 * Turns keyboard input into per-update-loop button states for a fixed set of 132 keyboard
 * elements. Update polls the whole key table each call, compares it with connectedKeyboardState,
 * and synthesises a down or up event for every key that changed. Those events, and any raw events
 * passed directly to DispatchRawKey, have their generic Shift, Control and Alt keys resolved to a
 * side. Each event is then fed to every UpdateLoopBuffer, which translates it through
 * TranslateKeys and keyCodeToIndex and latches presses. UpdateInputData copies the current loop's
 * buffer out, and the focus, pause and device events clear the buffers under the shared _lock.
 */
#pragma warning disable 0162

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using UnityEngine;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Config;
using Keys = Rewired.Libraries.SharpDX.Windows.Forms.Keys;
using KeyboardIdentifier = WindowHandleConstants.KeyboardIdentifier;

internal class KeyboardSource : IDisposable, IUnifiedKeyboardSource {

    #region Update Loops

    /// <summary>
    /// Holds the key state for one update loop, so a press seen between two updates of that loop is
    /// not lost before the loop reads it.
    /// </summary>
    private class UpdateLoopBuffer {

        // Scratch buffer for translated key codes
        private static readonly KeyCode[] temp = new KeyCode[2];

        private readonly UpdateLoopType _updateLoop;

        /// <summary>
        /// Last reported down or up state per element index, exactly as the most recent event left
        /// it.
        /// </summary>
        private bool[] rawState;
        /// <summary>
        /// Latched presses: set on an up-to-down edge and kept until PostProcess clears them, even
        /// if the key is released first.
        /// </summary>
        private bool[] state;

        // Frame index
        private UInt32 clearFrame;

        public UpdateLoopBuffer(UpdateLoopType updateLoop) {
            _updateLoop = updateLoop;
            rawState = new bool[132];
            state = new bool[132];
        }

        /// <summary>
        /// Translates one event into up to two Unity key codes and updates both arrays at each
        /// mapped element index; a translation count of zero leaves the buffer untouched.
        /// </summary>
        public void ApplyRawKey(RawKeyboardEvent args) {
            // Translate key code
            var count = KeyboardSource.TranslateKeys(args, temp);

            int index;
            int keyCode;
            bool pressed;
            for (int i = 0; i < count; i++) {
                keyCode = (int)temp[i];
                // Key codes outside keyCodeToIndex have no element and are skipped.
                if (keyCode < 0 || keyCode >= keyCodeToIndex.Length) continue;
                var kb_state = args.State;
                // Only KeyFirst and SystemKeyDown count as down; every other state, including
                // KeyUp, stores the key as up.
                pressed = kb_state == Rewired.Libraries.SharpDX.RawInput.KeyState.KeyFirst || kb_state == Rewired.Libraries.SharpDX.RawInput.KeyState.SystemKeyDown;
                index = keyCodeToIndex[keyCode];

                bool oldValue = rawState[index];
                rawState[index] = pressed;
                // Example: a down event followed by an up event before the loop reads gives
                // rawState false and state true, so the button still reads pressed for one frame.
                if (!oldValue && pressed) state[index] = true;
            }
        }

        /// <summary>
        /// Writes the OR of raw and latched state for all 132 elements, so a tap shorter than a
        /// frame still appears, and then clears the latches.
        /// </summary>
        public void WriteButtonValues(ControllerDataUpdater dataUpdater) {
            bool[] buttons = dataUpdater.buttonValues;
            for (int k = 0; k < 132; k++) {
                buttons[k] = rawState[k] || state[k];
            }

            // Clearing happens after the write, so the latch is consumed by the read that saw it.
            PostProcess();
        }

        /// <summary>
        /// Called when an update loop ends, so latches are cleared even in frames where nothing
        /// read them.
        /// </summary>
        public void RefreshFrame() {
            PostProcess();
        }

        private void PostProcess() {
            // The clearFrame guard makes WriteButtonValues and RefreshFrame in the same absFrame
            // clear only once, so a press that arrives after the first clear survives until the
            // next frame.
            if (clearFrame == ReInput.absFrame) return; // already processed this frame
            ClearPressedStates();
            clearFrame = ReInput.absFrame;
        }

        public void ClearPressedStates() {
            Array.Clear(state, 0, 132);
        }

        /// <summary>
        /// Drops held keys as well as latches, so every button reads up until a new down event
        /// arrives.
        /// </summary>
        public void ClearAllStates() {
            Array.Clear(rawState, 0, 132);
            Array.Clear(state, 0, 132);
        }
    }

    /// <summary>
    /// One buffer per enabled update loop; Current is the buffer chosen by the last SetUpdateLoop
    /// call.
    /// </summary>
    private UpdateLoopDataSet<UpdateLoopBuffer> _updateLoopData;

    #endregion

    #region Fields

    private HardwareControllerMap_Game _hardwareControllerMap;
    private bool applicationHasFocus;
    private int _keyboardCount;
    private bool _disposed;

    private readonly object _lock = new object();
    /// <summary>
    /// Down state per virtual key, indexed by the key value; Update compares the polled table
    /// against it to find edges, and DispatchRawKey keeps it current.
    /// </summary>
    private bool[] connectedKeyboardState = new bool[256];
    /// <summary>
    /// A single event object reused for every synthesised edge, so its fields are overwritten
    /// before each dispatch.
    /// </summary>
    private readonly RawKeyboardEvent rawData = new RawKeyboardEvent();

    #endregion

    #region Constructors

    /// <summary>
    /// Sets the initial keyboard count so that a later RefreshDevices can detect a drop.
    /// </summary>
    public KeyboardSource(UpdateLoopSetting updateLoopSetting) {
        UpdateKeyboardCount();

        // Update Loop setup
        _updateLoopData = new UpdateLoopDataSet<UpdateLoopBuffer>(updateLoopSetting);
        using(var tlist = TempListPool.GetTList<UpdateLoopType>(3)) {
            var updateLoopTypes = tlist.list;
            // Fills the list with each update loop enabled in the setting, and buffer i is created
            // for the i-th of them.
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, updateLoopTypes);
            for(int i = 0; i < updateLoopTypes.Count; i++) {
                _updateLoopData[i] = new UpdateLoopBuffer(updateLoopTypes[i]);
            }
        }

        // Focus is read once here so events dispatched before the first focus change are already
        // filtered.
        applicationHasFocus = ReInput.IsInputAllowed(ControllerType.Keyboard);

        // These handlers are removed again in ReleaseResources.
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        ReInput.UpdateEndedEvent += OnUpdateEnded;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Sets the current loop first, so a following UpdateInputData reads the matching buffer.
    /// </summary>
    public void Update(UpdateLoopType updateLoopType) {
        _updateLoopData.SetUpdateLoop(updateLoopType); // Set update loop

        applicationHasFocus = ReInput.IsInputAllowed(ControllerType.Keyboard);
        // DispatchRawKey takes the same lock while this call still holds it; a C# lock is
        // reentrant on the same thread, so this does not deadlock.
        lock(_lock) {
            // Exceptions thrown during polling are caught and dropped, so the call simply ends
            // without dispatching the remaining keys.
            try {
                unsafe {
                    byte* bytes = stackalloc byte[256];
                    // If the key table cannot be read, no events are produced and
                    // connectedKeyboardState stays as it was.
                    if (!KeyboardNative.GetKeyboardState((IntPtr) bytes)) {
                        return;
                    }

                    bool pressed;
                    for (int i = 0; i < 256; i++) {
                        // The high bit of each byte in the table marks that key as currently down.
                        pressed = (bytes[i] & 0x80) != 0;

                        // Ignore mouse buttons and generic modifier keys
                        switch (unchecked((Keys)i)) {
                            // With the generic modifier codes skipped, the side-specific codes in
                            // the same table carry the modifier state instead.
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

                        // Up while recorded as down gives an up edge; up while already up produces
                        // nothing.
                        if (!pressed) {
                            if (connectedKeyboardState[i]) {
                                // down->up event
                                rawData.AssignEventId();
                                rawData.Timestamp = ReInput.realTime;
                                // Synthesised events carry MakeCode 0 and no E0 flag, so
                                // TranslateKeys maps Return to the main Return key rather than the
                                // keypad one.
                                rawData.DeviceHandle = IntPtr.Zero;
                                rawData.Key = unchecked((Keys)i);
                                rawData.MakeCode = 0;
                                rawData.Flags = Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags.Break;
                                rawData.State = Rewired.Libraries.SharpDX.RawInput.KeyState.KeyUp;
                                rawData.ExtraInformation = 0;

                                DispatchRawKey(rawData);
                            }
                        } else {
                            // Down while recorded as up gives a down edge; keys that are still
                            // held produce nothing, so each press is sent once.
                            if (!connectedKeyboardState[i]) {
                                // use rawdata as scratch
                                rawData.AssignEventId();
                                rawData.Timestamp = ReInput.realTime;
                                rawData.DeviceHandle = IntPtr.Zero;
                                rawData.Key = unchecked((Keys)i);
                                rawData.MakeCode = 0;
                                rawData.Flags = Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags.Make;
                                rawData.State = Rewired.Libraries.SharpDX.RawInput.KeyState.KeyFirst;
                                rawData.ExtraInformation = 0;

                                DispatchRawKey(rawData);
                            }
                        }
                    }
                }
            } catch {
            }
        }
    }

    /// <summary>
    /// Resolves generic modifier keys to a side, records the key's down state, and forwards the
    /// event to every loop buffer; it changes args.Key in place, so the caller's event object is
    /// altered.
    /// </summary>
    public void DispatchRawKey(RawKeyboardEvent args) {
        // Without input focus, events are dropped before they reach any state.
        if (!applicationHasFocus) return;

        switch (args.Key) {
            case Keys.ShiftKey: // try to interpret left/right shift keys
                // The extended scan-code mapping turns the make code into a side-specific Shift
                // key when the scan code allows it.
                args.Key = unchecked((Keys) KeyboardNative.MapVirtualKey((uint)args.MakeCode, WindowHandleConstants.MAPVK_VSC_TO_VK_EX));
                if (args.Key == Keys.LShiftKey || args.Key == Keys.RShiftKey) break;

                {
                    // Side could not be resolved from the scan code, so use the current state of each shift key
                    var shiftState = args.State;
                    // Unlike ApplyRawKey, KeyLast also counts as down here, which sends the event
                    // down the branch that resolves the side by key state.
                    bool down = shiftState == Rewired.Libraries.SharpDX.RawInput.KeyState.KeyFirst ||
                                shiftState == Rewired.Libraries.SharpDX.RawInput.KeyState.SystemKeyDown ||
                                shiftState == Rewired.Libraries.SharpDX.RawInput.KeyState.KeyLast;
                    // Async state gives the physical hold state of each side when the up event is
                    // handled.
                    bool leftHeld = (KeyboardNative.GetAsyncKeyState((int)Keys.LShiftKey) & 0x8000) != 0;
                    bool rightHeld = (KeyboardNative.GetAsyncKeyState((int)Keys.RShiftKey) & 0x8000) != 0;

                    if (down) {
                        // For a down event, each side whose key state shows as down gets its own
                        // dispatch; if neither side shows down, the event is dropped.
                        bool leftDown = (KeyboardNative.GetKeyState((int)Keys.LShiftKey) & 0x8000) != 0;
                        bool rightDown = (KeyboardNative.GetKeyState((int)Keys.RShiftKey) & 0x8000) != 0;
                        if (leftDown) {
                            args.Key = Keys.LShiftKey;
                            // The recursive call sees a side-specific key, skips the switch cases
                            // and goes straight to recording and distributing.
                            DispatchRawKey(args);
                        }
                        if (rightDown) {
                            args.Key = Keys.RShiftKey;
                            DispatchRawKey(args);
                        }
                        return;
                    }

                    // An up event while both sides are still held cannot have released either
                    // side, so it is ignored.
                    if (leftHeld && rightHeld) return;

                    // An up event while one side is still held is taken as the release of the
                    // other side. The key is then reassigned to that other side, which is then
                    // stored as up by the code below.
                    if (leftHeld) {
                        args.Key = Keys.RShiftKey;
                    } else if (rightHeld) {
                        args.Key = Keys.LShiftKey;
                    } else {
                        // With neither side held, both sides are released, so no side is left
                        // marked as down.
                        args.Key = Keys.LShiftKey;
                        DispatchRawKey(args);
                        args.Key = Keys.RShiftKey;
                        DispatchRawKey(args);
                        return;
                    }
                }
                break;

            case Keys.ControlKey: { // L-R Control keys are given as extended
                // Control events whose scan code does not map to a side-specific Control key are
                // dropped entirely.
                Keys mapped = unchecked((Keys)KeyboardNative.MapVirtualKey((uint)args.MakeCode, WindowHandleConstants.MAPVK_VSC_TO_VK_EX));
                if (mapped != Keys.LControlKey && mapped != Keys.RControlKey) return;
                // The side comes from the E0 flag: set gives right Control, clear gives left.
                args.Key = (args.Flags & Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags.E0) != 0 ? Keys.RControlKey : Keys.LControlKey;
                break;
            }

            case Keys.Menu: // R-L Alt (Menu) keys are given as extended
                // Alt uses the E0 flag alone, with no scan-code check, so an Alt event always
                // resolves to one side.
                args.Key = (args.Flags & Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags.E0) != 0 ? Keys.RMenu : Keys.LMenu;
                break;
        }

        lock(_lock) {
            var state = args.State;

            // The key value indexes a 256-entry array, so resolved keys must stay within 0 to 255.
            connectedKeyboardState[(int) args.Key] = state == Rewired.Libraries.SharpDX.RawInput.KeyState.KeyFirst || state == Rewired.Libraries.SharpDX.RawInput.KeyState.SystemKeyDown;

            // Send to update loops
            int count = _updateLoopData.Count;
            // Every loop gets the same event, so each loop latches the press on its own and clears
            // it on its own frame.
            for(int i = 0; i < count; i++) {
                _updateLoopData[i].ApplyRawKey(args);
            }
        }
    }

    /// <summary>
    /// Any pause change drops all held and latched keys.
    /// </summary>
    public void OnPauseChanged(bool paused) {
        Flush();
    }

    /// <summary>
    /// Flushes only when the keyboard count went down, for example from 2 to 1, which gives -1; a
    /// rise or no change keeps the state.
    /// </summary>
    public void RefreshDevices(bool force) {
        int change = UpdateKeyboardCount();
        if (change < 0) {
            Flush();
        }
    }

    #endregion

    #region Private Functions

    /// <summary>
    /// Returns the change in count since the last call; the first call, from 0, returns the whole
    /// count.
    /// </summary>
    private int UpdateKeyboardCount() {
        int previousCount = _keyboardCount;
        int count;
        if (RawInputManager.TryGetDeviceCount(HidDeviceKind.Keyboard, out count)) {
            _keyboardCount = count;
        } else {
            // When the device count is unavailable, one keyboard is assumed.
            _keyboardCount = 1;
        }
        return _keyboardCount - previousCount;
    }

    /// <summary>
    /// Focus is always re-read from ReInput, whatever the focus argument says.
    /// </summary>
    private void OnApplicationFocusChanged(bool focus) {
        applicationHasFocus = ReInput.IsInputAllowed(ControllerType.Keyboard);
        if (focus) return; // Don't need to know when application gains focus

        if (!applicationHasFocus) // don't flush if can actually receive input
        {
            Flush();
        }
    }

    private void OnEditorPauseChanged(bool paused) {
    }

    /// <summary>
    /// Only the fixed update buffer's latches are cleared; held keys and the other loops stay as
    /// they are.
    /// </summary>
    private void OnTimeScalePauseChanged(bool paused) {
        // Only relevant when the fixed update loop is enabled
        if ((ReInput.configVars.updateLoop & UpdateLoopSetting.FixedUpdate) == 0) return;
        applicationHasFocus = ReInput.IsInputAllowed(ControllerType.Keyboard);

        // Update fixed data
        lock(_lock) { _updateLoopData[_updateLoopData.fixedUpdateSetIndex].ClearPressedStates(); }
    }

    /// <summary>
    /// Lets the buffer of the loop that just ended clear its latches once for this frame.
    /// </summary>
    private void OnUpdateEnded(UpdateLoopType updateLoopType) {
        lock(_lock) { _updateLoopData.Get(updateLoopType).RefreshFrame(); }
    }

    /// <summary>
    /// Clears every loop's held and latched states under the lock, so no dispatch can run at the
    /// same time.
    /// </summary>
    private void Flush() {
        lock(_lock) {
            int count = _updateLoopData.Count;
            for(int i = 0; i < count; i++) {
                _updateLoopData[i].ClearAllStates();
            }
        }
    }

    #endregion

    #region IUnifiedKeyboardSource Implementation

    public InputSource SourceType { get { return (InputSource)5; } }

    /// <summary>
    /// The map is built on first access and then reused.
    /// </summary>
    public HardwareControllerMap_Game HardwareMap {
        get {
            if(_hardwareControllerMap == null) _hardwareControllerMap = CreateDefaultHardwareController();
            return _hardwareControllerMap;
        }
    }

    public int ElementCount { get { return 132; } }

    public Rewired.Controller.Extension ControllerExtension { get { return null; } }

    /// <summary>
    /// Copies the current loop's buffer into the updater; it depends on Update having already
    /// selected that loop.
    /// </summary>
    public void UpdateInputData(ControllerDataUpdater dataUpdater) { lock(_lock) { _updateLoopData.Current.WriteButtonValues(dataUpdater); } }

    public void Clear() {
        Flush();
    }

    /// <summary>
    /// Builds a map with 132 button elements, where element i takes its name from
    /// Consts.keyboardKeyNames at i and there are no axes.
    /// </summary>
    private static HardwareControllerMap_Game CreateDefaultHardwareController() {

        ControllerElementIdentifier[] identifiers = new ControllerElementIdentifier[132];

        for(int i = 0; i < identifiers.Length; i++) {
            identifiers[i] = new ControllerElementIdentifier(i, Consts.keyboardKeyNames[i], Consts.keyboardKeyNames[i], string.Empty, ControllerElementType.Button, true);
        }

        // Each element's index equals its identifier id, so button value k in WriteButtonValues
        // belongs to element k.
        int[] indices = new int[132];
        for(int i = 0; i < 132; i++) {
            indices[i] = identifiers[i].id;
        }

        var buttonInfo = new Rewired.Data.Mapping.HardwareButtonInfo[132];
        for(int i = 0; i < 132; i++) {
            buttonInfo[i] = new HardwareButtonInfo();
        }

        return new HardwareControllerMap_Game("Keyboard", new HardwareControllerMapIdentifier(), identifiers, indices, new int[] {

        }, new AxisCalibrationData[0], new AxisRange[0],
        new Rewired.Data.Mapping.HardwareAxisInfo[0], buttonInfo, null);
    }

    #region Dispose Pattern

    /// <summary>
    /// Unsubscribes the event handlers and suppresses the finalizer, which would otherwise do the
    /// same work a second time.
    /// </summary>
    public void Dispose() {
        ReleaseResources(true);
        System.GC.SuppressFinalize(this);
    }

    ~KeyboardSource() {
        ReleaseResources(false);
    }

    /// <summary>
    /// The _disposed flag makes later calls do nothing, whether they come from Dispose or from the
    /// finalizer.
    /// </summary>
    protected virtual void ReleaseResources(bool disposing) {
        if(_disposed) return;
        _disposed = true;
        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;
    }

    #endregion

    #endregion

    #region Keyboard Code Translation

    // Maps a Unity key code to the index of the keyboard element, -1 if none
    private static readonly int[] keyCodeToIndex;
    /// <summary>
    /// Largest value in Consts._keyboardKeyValues, used to size keyCodeToIndex.
    /// </summary>
    private static readonly int maxKeyCode;

    /// <summary>
    /// Layout handle from the last lookup; when it matches, the cached identifier is returned
    /// without reading the layout name again.
    /// </summary>
    static IntPtr lastHKL;

    /// <summary>
    /// Identifier cached for lastHKL, starting as United_States_English.
    /// </summary>
    static KeyboardIdentifier localIdentifier = KeyboardIdentifier.United_States_English;

    /// <summary>
    /// Every KeyboardIdentifier value, used to check that a parsed layout name is a known
    /// identifier.
    /// </summary>
    static readonly int[] AllKLIDs =
            (int[]) Enum.GetValues(typeof(KeyboardIdentifier));

    /// <summary>
    /// Per-layout symbol tables keyed by the identifier's integer value; the 1033 table is the
    /// fallback whenever a layout has no table or lacks the key.
    /// </summary>
    static Dictionary<int, Dictionary<int, KeyCode>> SpecificScanCodeMap =
        new Dictionary<int, Dictionary<int, KeyCode>>
            {
                {
                    1033,
                    new Dictionary<int, KeyCode>
                        {
                            {222, KeyCode.Quote},
                            {188, KeyCode.Comma},
                            {189, KeyCode.Minus},
                            {190, KeyCode.Period},
                            {191, KeyCode.Slash},
                            {186, KeyCode.Semicolon},
                            {187, KeyCode.Equals},
                            {219, KeyCode.LeftBracket},
                            {220, KeyCode.Backslash},
                            {221, KeyCode.RightBracket},
                            {192, KeyCode.BackQuote},
                            {223, KeyCode.BackQuote},
                        }
                },
                {
                    2057,
                    new Dictionary<int, KeyCode>
                        {
                            {223, KeyCode.BackQuote},
                            {192, KeyCode.Quote},
                        }
                },
                {
                    1106,
                    new Dictionary<int, KeyCode>
                        {
                            {223, KeyCode.BackQuote},
                            {192, KeyCode.Quote},
                        }
                },
                {
                    1031,
                    new Dictionary<int, KeyCode>
                        {
                            {219, KeyCode.Backslash},
                            {221, KeyCode.BackQuote}
                        }
                }
            };

    /// <summary>
    /// Virtual keys whose symbols depend on the layout; TranslateKeys sends only these through the
    /// per-layout tables.
    /// </summary>
    static readonly int[] LocaleSpecificSymbols = new int[]
                                 {
                                     186, 191, 192, 219, 220, 221, 222, 223, 226, 226, 254,
                                     221, 188, 189, 219, 190, 220, 187, 191, 222, 186, 192
                                 };

    /// <summary>
    /// Builds the reverse map from key value to element position, with -1 marking values that have
    /// no element.
    /// </summary>
    static KeyboardSource()
    {
        int[] keyValues = Consts._keyboardKeyValues;
        int count = keyValues.Length;
        for (int i = 0; i < count; i++)
            if (keyValues[i] > maxKeyCode)
                maxKeyCode = keyValues[i];

        // Example: if position 5 held 97, entry 97 would hold 5; if a value appeared twice, the
        // later position would win.
        keyCodeToIndex = new int[maxKeyCode + 1];
        ArrayTools.Fill<int>(keyCodeToIndex, -1);
        for (int i = 0; i < count; i++)
            keyCodeToIndex[keyValues[i]] = i;
    }

    /// <summary>
    /// Returns the identifier of the active layout, refreshing the cache only when the layout
    /// handle changes.
    /// </summary>
    private static KeyboardIdentifier CurrentKeyboardLayout()
    {
        IntPtr hkl = KeyboardNative.GetKeyboardLayout(0);
        // Comparing handles keeps the layout name from being read and parsed on every key event.
        if (hkl == lastHKL)
            return localIdentifier;

        unsafe {
            KeyboardIdentifier result;
            result = KeyboardIdentifier.United_States_English;

            byte* data = stackalloc byte[128];
            KeyboardNative.GetKeyboardLayoutName((IntPtr) data);
            // The layout name is read into a stack buffer as a UTF-16 string.
            string klidString = Marshal.PtrToStringUni((IntPtr) data);

            int klid;
            // The name is parsed as hexadecimal; a name that fails to parse, or that parses to a
            // value not in the enum, leaves United_States_English.
            if (int.TryParse(klidString, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out klid))
            {
                int i = Array.IndexOf(AllKLIDs, klid);
                if (i >= 0) result = (KeyboardIdentifier) AllKLIDs[i];
            }

            // The handle is cached even when the fallback was used, so an unknown layout is not
            // parsed again.
            lastHKL = hkl;
            localIdentifier = result;
            return result;
        }
    }

    /// <summary>
    /// Looks the key up in the layout's table and falls back to the 1033 table. Example: with an
    /// identifier whose value is 1031, key 186 is missing from that table, so the fallback gives
    /// Semicolon.
    /// </summary>
    private static bool TryGetLocaleKeyCode(Keys key, KeyboardIdentifier klid, out KeyCode keyCode)
    {
        keyCode = KeyCode.None;

        Dictionary<int, KeyCode> localeMaps;
        if (!SpecificScanCodeMap.TryGetValue((int) klid, out localeMaps))
            localeMaps = SpecificScanCodeMap[1033];

        bool found = localeMaps.TryGetValue((int) key, out keyCode);
        // The retry is skipped for United_States_English, whose lookup has already used the
        // fallback table.
        if (!found && klid != KeyboardIdentifier.United_States_English)
        {
            localeMaps = SpecificScanCodeMap[1033];
            found = localeMaps.TryGetValue((int) key, out keyCode);
        }
        return found;
    }

    private static bool IsLocaleSpecificSymbol(Keys key)
    {
        return ArrayTools.Contains<int>(LocaleSpecificSymbols, (int) key);
    }

    /// <summary>
    /// Writes zero, one or two Unity key codes into kc and returns how many it wrote; kc needs at
    /// least two slots because right Alt yields two codes.
    /// </summary>
    public static int TranslateKeys(RawKeyboardEvent args, KeyCode[] kc)
    {
        Keys key = args.Key;
        int count = 0;

        KeyboardIdentifier klid = CurrentKeyboardLayout();

        // symbol keys depend on the keyboard layout
        if (IsLocaleSpecificSymbol(key))
        {
            KeyCode symbolResult;
            // A layout symbol with no table entry yields zero codes, so ApplyRawKey ignores the
            // event.
            if (TryGetLocaleKeyCode(key, klid, out symbolResult))
                kc[count++] = symbolResult;
            return count;
        }

        switch (key)
        {
            case Keys.None: kc[count++] = KeyCode.None; break;
            case Keys.Back: kc[count++] = KeyCode.Backspace; break;
            case Keys.Tab: kc[count++] = KeyCode.Tab; break;
            case Keys.Clear: kc[count++] = KeyCode.Clear; break;
            case Keys.Return:
                // The E0 flag separates the keypad Enter from the main Return key.
                kc[count++] = (args.Flags & Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags.E0) != 0 ? KeyCode.KeypadEnter : KeyCode.Return;
                break;
            case Keys.Pause: kc[count++] = KeyCode.Pause; break;
            case Keys.Capital: kc[count++] = KeyCode.CapsLock; break;
            case Keys.Escape: kc[count++] = KeyCode.Escape; break;
            case Keys.Space: kc[count++] = KeyCode.Space; break;
            case Keys.Prior: kc[count++] = KeyCode.PageUp; break;
            case Keys.Next: kc[count++] = KeyCode.PageDown; break;
            case Keys.End: kc[count++] = KeyCode.End; break;
            case Keys.Home: kc[count++] = KeyCode.Home; break;
            case Keys.Left: kc[count++] = KeyCode.LeftArrow; break;
            case Keys.Up: kc[count++] = KeyCode.UpArrow; break;
            case Keys.Right: kc[count++] = KeyCode.RightArrow; break;
            case Keys.Down: kc[count++] = KeyCode.DownArrow; break;
            case Keys.Print: kc[count++] = KeyCode.Print; break;
            case Keys.Insert: kc[count++] = KeyCode.Insert; break;
            case Keys.Delete: kc[count++] = KeyCode.Delete; break;
            case Keys.Help: kc[count++] = KeyCode.Help; break;
            case Keys.D0: kc[count++] = KeyCode.Alpha0; break;
            case Keys.D1: kc[count++] = KeyCode.Alpha1; break;
            case Keys.D2: kc[count++] = KeyCode.Alpha2; break;
            case Keys.D3: kc[count++] = KeyCode.Alpha3; break;
            case Keys.D4: kc[count++] = KeyCode.Alpha4; break;
            case Keys.D5: kc[count++] = KeyCode.Alpha5; break;
            case Keys.D6: kc[count++] = KeyCode.Alpha6; break;
            case Keys.D7: kc[count++] = KeyCode.Alpha7; break;
            case Keys.D8: kc[count++] = KeyCode.Alpha8; break;
            case Keys.D9: kc[count++] = KeyCode.Alpha9; break;
            case Keys.A: kc[count++] = KeyCode.A; break;
            case Keys.B: kc[count++] = KeyCode.B; break;
            case Keys.C: kc[count++] = KeyCode.C; break;
            case Keys.D: kc[count++] = KeyCode.D; break;
            case Keys.E: kc[count++] = KeyCode.E; break;
            case Keys.F: kc[count++] = KeyCode.F; break;
            case Keys.G: kc[count++] = KeyCode.G; break;
            case Keys.H: kc[count++] = KeyCode.H; break;
            case Keys.I: kc[count++] = KeyCode.I; break;
            case Keys.J: kc[count++] = KeyCode.J; break;
            case Keys.K: kc[count++] = KeyCode.K; break;
            case Keys.L: kc[count++] = KeyCode.L; break;
            case Keys.M: kc[count++] = KeyCode.M; break;
            case Keys.N: kc[count++] = KeyCode.N; break;
            case Keys.O: kc[count++] = KeyCode.O; break;
            case Keys.P: kc[count++] = KeyCode.P; break;
            case Keys.Q: kc[count++] = KeyCode.Q; break;
            case Keys.R: kc[count++] = KeyCode.R; break;
            case Keys.S: kc[count++] = KeyCode.S; break;
            case Keys.T: kc[count++] = KeyCode.T; break;
            case Keys.U: kc[count++] = KeyCode.U; break;
            case Keys.V: kc[count++] = KeyCode.V; break;
            case Keys.W: kc[count++] = KeyCode.W; break;
            case Keys.X: kc[count++] = KeyCode.X; break;
            case Keys.Y: kc[count++] = KeyCode.Y; break;
            case Keys.Z: kc[count++] = KeyCode.Z; break;
            case Keys.LWin: kc[count++] = KeyCode.LeftCommand; break;
            case Keys.RWin: kc[count++] = KeyCode.RightCommand; break;
            case Keys.Apps: kc[count++] = KeyCode.Menu; break;
            case Keys.NumPad0: kc[count++] = KeyCode.Keypad0; break;
            case Keys.NumPad1: kc[count++] = KeyCode.Keypad1; break;
            case Keys.NumPad2: kc[count++] = KeyCode.Keypad2; break;
            case Keys.NumPad3: kc[count++] = KeyCode.Keypad3; break;
            case Keys.NumPad4: kc[count++] = KeyCode.Keypad4; break;
            case Keys.NumPad5: kc[count++] = KeyCode.Keypad5; break;
            case Keys.NumPad6: kc[count++] = KeyCode.Keypad6; break;
            case Keys.NumPad7: kc[count++] = KeyCode.Keypad7; break;
            case Keys.NumPad8: kc[count++] = KeyCode.Keypad8; break;
            case Keys.NumPad9: kc[count++] = KeyCode.Keypad9; break;
            case Keys.Multiply: kc[count++] = KeyCode.KeypadMultiply; break;
            case Keys.Add: kc[count++] = KeyCode.KeypadPlus; break;
            case Keys.Subtract: kc[count++] = KeyCode.KeypadMinus; break;
            case Keys.Decimal: kc[count++] = KeyCode.KeypadPeriod; break;
            case Keys.Divide: kc[count++] = KeyCode.KeypadDivide; break;
            case Keys.F1: kc[count++] = KeyCode.F1; break;
            case Keys.F2: kc[count++] = KeyCode.F2; break;
            case Keys.F3: kc[count++] = KeyCode.F3; break;
            case Keys.F4: kc[count++] = KeyCode.F4; break;
            case Keys.F5: kc[count++] = KeyCode.F5; break;
            case Keys.F6: kc[count++] = KeyCode.F6; break;
            case Keys.F7: kc[count++] = KeyCode.F7; break;
            case Keys.F8: kc[count++] = KeyCode.F8; break;
            case Keys.F9: kc[count++] = KeyCode.F9; break;
            case Keys.F10: kc[count++] = KeyCode.F10; break;
            case Keys.F11: kc[count++] = KeyCode.F11; break;
            case Keys.F12: kc[count++] = KeyCode.F12; break;
            case Keys.F13: kc[count++] = KeyCode.F13; break;
            case Keys.F14: kc[count++] = KeyCode.F14; break;
            case Keys.F15: kc[count++] = KeyCode.F15; break;
            case Keys.NumLock: kc[count++] = KeyCode.Numlock; break;
            case Keys.Scroll: kc[count++] = KeyCode.ScrollLock; break;
            case Keys.LShiftKey: kc[count++] = KeyCode.LeftShift; break;
            case Keys.RShiftKey: kc[count++] = KeyCode.RightShift; break;
            case Keys.LControlKey: kc[count++] = KeyCode.LeftControl; break;
            case Keys.RControlKey: kc[count++] = KeyCode.RightControl; break;
            case Keys.LMenu: kc[count++] = KeyCode.LeftAlt; break;
            // Right Alt reports as both AltGr and RightAlt, so both elements change together.
            case Keys.RMenu:
                kc[count++] = KeyCode.AltGr;
                kc[count++] = KeyCode.RightAlt;
                break;
        }

        // Keys that match no case return 0.
        return count;
    }

    #endregion
}
