/*
 * Tracks keyboard button state for each configured update loop, fed by two paths: Windows key
 * events passed to HandleRawKey, and a per-update poll of GetKeyboardState that turns state
 * changes into the same kind of event. HandleRawKey resolves generic Shift, Control and Alt to a
 * side, records the virtual-key state, and applies the event to one KeyStateSet per update loop.
 * Each KeyStateSet translates the event into Unity key codes and then into button indices.
 * UpdateInputData writes the current loop's held-or-pressed values into the controller data, while
 * the end-of-update, focus, pause and device-count handlers clear pressed or held states. Key
 * state arrays are only changed while stateLock is held, and static tables plus a cached layout
 * identifier choose codes for layout-dependent keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Interfaces;
using Rewired.Libraries.SharpDX.RawInput;
using Numeric = System.Int32;
using NStr = System.Collections.Generic.Dictionary<int, UnityEngine.KeyCode>;
using Rs = Rewired;
using UE = UnityEngine;
using RsK = Rewired.Libraries.SharpDX.Windows.Forms.Keys;
using Usrp = Rewired.InputSource;

internal class KeyboardInputSource : IDisposable, IUnifiedKeyboardSource {
    /// <summary>
    /// Number of keyboard buttons exposed. It sizes both KeyStateSet arrays and the hardware map,
    /// and CreateHardwareMap reads this many names from Consts.keyboardKeyNames.
    /// </summary>
    const int KeyboardButtonCount = 132;
    /// <summary>
    /// One slot per Windows virtual-key code from 0 to 255. It sizes the polled state buffer and
    /// virtualKeyDown, so any key stored in virtualKeyDown must cast to an int below this.
    /// </summary>
    const Numeric VirtualKeyCount = 0x100;
    /// <summary>
    /// Guards virtualKeyDown, pollEvent and every KeyStateSet. HandleRawKey locks it again while
    /// UpdateKeyStates already holds it, which works because a C# lock is reentrant on the same
    /// thread.
    /// </summary>
    private readonly object stateLock = new object();
    /// <summary>
    /// Holds one KeyStateSet per update loop in the configured setting; SetUpdateLoop chooses which
    /// one Current returns.
    /// </summary>
    private Rs::UpdateLoopDataSet<KeyStateSet> updateLoopData;
    /// <summary>
    /// Last known down state per virtual-key code, written only in HandleRawKey. Polling compares
    /// against it so that only changes become events.
    /// </summary>
    private bool[] virtualKeyDown = new bool[VirtualKeyCount];
    /// <summary>
    /// Single event object reused for every polled change, so it is filled and handed on only while
    /// stateLock is held.
    /// </summary>
    private readonly KeyboardInputEvent pollEvent = new KeyboardInputEvent();
    private HardwareControllerMap_Game hardwareMap;
    /// <summary>
    /// Refreshed on each poll and on focus or time-scale pause changes. While it is false,
    /// HandleRawKey drops events without touching any state.
    /// </summary>
    private bool inputAllowed;
    /// <summary>
    /// Last device count read by UpdateKeyboardCount; the difference to the next reading decides
    /// whether ResetIfStale clears states.
    /// </summary>
    private int keyboardCount;
    /// <summary>
    /// Maps a Unity KeyCode integer to its position in Consts._keyboardKeyValues, and that position
    /// is used as the button index; -1 marks codes with no entry.
    /// </summary>
    private static readonly Numeric[] keyIndexByKeyCode;
    /// <summary>
    /// Largest value in Consts._keyboardKeyValues, found in the static constructor. It stays 0 if
    /// that array is empty, which gives a one-slot lookup table.
    /// </summary>
    private static readonly Numeric maxKeyCodeValue;
    // STATICS
    private static IntPtr cachedLayoutHandle;
    /// <summary>
    /// Identifier returned while the thread's layout handle still equals cachedLayoutHandle. It
    /// starts as United_States_English so the first lookup has a default.
    /// </summary>
    private static SystemMetric.KeyboardIdentifier cachedKeyboardId;
    /// <summary>
    /// All values of the KeyboardIdentifier enum, searched so that a parsed layout number is
    /// accepted only when the enum defines it.
    /// </summary>
    private static readonly Numeric[] keyboardIdentifierValues;
    /// <summary>
    /// Per-layout tables from virtual-key value to Unity KeyCode, for keys whose symbol depends on
    /// the layout. The 1033 table is the fallback for any layout or key missing elsewhere.
    /// </summary>
    private static Dictionary<Numeric, NStr> layoutKeyOverrides;
    /// <summary>
    /// Virtual-key values that TranslateRawKey resolves only through layoutKeyOverrides. A value
    /// listed here with no table entry, such as 226, yields no key code at all.
    /// </summary>
    private static readonly Numeric[] layoutDependentKeys;

    /// <summary>
    /// Builds the static tables once: the layout overrides first, then keyIndexByKeyCode. The index
    /// table takes two passes over Consts._keyboardKeyValues, first finding the largest code to
    /// size the array, then storing each code's position.
    /// </summary>
    static KeyboardInputSource() {
        cachedKeyboardId = SystemMetric.KeyboardIdentifier.United_States_English;
        keyboardIdentifierValues = (Numeric[])Enum.GetValues(typeof(SystemMetric.KeyboardIdentifier));
        layoutKeyOverrides = new Dictionary<Numeric, NStr> {
            {
                1033,
                new NStr {
                    { 222, UE::KeyCode.Quote },
                    { 188, UE::KeyCode.Comma },
                    { 189, UE::KeyCode.Minus },
                    { 190, UE::KeyCode.Period },
                    { 191, UE::KeyCode.Slash },
                    { 186, UE::KeyCode.Semicolon },
                    { 187, UE::KeyCode.Equals },
                    { 219, UE::KeyCode.LeftBracket },
                    { 220, UE::KeyCode.Backslash },
                    { 221, UE::KeyCode.RightBracket },
                    { 192, UE::KeyCode.BackQuote },
                    { 223, UE::KeyCode.BackQuote },
                }
            },
            {
                2057,
                new NStr {
                    { 223, UE::KeyCode.BackQuote },
                    { 192, UE::KeyCode.Quote },
                }
            },
            {
                1106,
                new NStr {
                    { 223, UE::KeyCode.BackQuote },
                    { 192, UE::KeyCode.Quote },
                }
            },
            {
                1031,
                new NStr {
                    { 219, UE::KeyCode.Backslash },
                    { 221, UE::KeyCode.BackQuote },
                }
            }
        };
        layoutDependentKeys = new Numeric[] { 186, 191, 192, 219, 220, 221, 222, 223, 226, 226, 254, 221, 188, 189, 219, 190, 220, 187, 191, 222, 186, 192 };
        var keyValues = Rs::Consts._keyboardKeyValues;
        var keyValueCount = keyValues.Length;
        for (var i = 0; i < keyValueCount; i++) {
            if (keyValues[i] > maxKeyCodeValue) maxKeyCodeValue = keyValues[i];
        }
        keyIndexByKeyCode = new Numeric[maxKeyCodeValue + 1];
        // Every slot starts at -1 so that codes absent from the key list have no button index.
        Rs::Utils.ArrayTools.Fill(keyIndexByKeyCode, -1);
        // Example: if code 97 sits at position 40 of the key list, keyIndexByKeyCode[97] becomes
        // 40, and an event translated to code 97 updates button 40.
        for (var i = 0; i < keyValueCount; i++)
            keyIndexByKeyCode[keyValues[i]] = i;
    }

    /// <summary>
    /// Reads the initial keyboard count from a previous value of 0 and creates one KeyStateSet for
    /// each update loop the setting contains. It then takes the current input-allowed state and
    /// subscribes to the four ReInput events that ReleaseResources later removes.
    /// </summary>
    public KeyboardInputSource(Rs::Config.UpdateLoopSetting updateLoopSetting)
    {
        UpdateKeyboardCount();
        updateLoopData = new Rs::UpdateLoopDataSet<KeyStateSet>(updateLoopSetting);
        using (var buffer = Rs::Utils.TempListPool.GetTList<Rs::UpdateLoopType>(3)) 
        {
            var list = buffer.list;
            Rewired.EnumConverter.ToUpdateLoopTypes(updateLoopSetting, list);
            // Index i receives a set for the i-th loop type produced by ToUpdateLoopTypes, so each
            // set knows which loop it serves.
            for (var i = 0; i < list.Count; i++) updateLoopData[i] = new KeyStateSet(list[i]);
        }
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        ReInput.UpdateEndedEvent += OnUpdateEnded;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
    }

    /// <summary>
    /// Polls the whole keyboard once for the given update loop. Each key whose down state differs
    /// from virtualKeyDown becomes a synthetic press or release passed to HandleRawKey. The loop is
    /// selected first so that later reads of Current use it. Polled events carry no make code and
    /// no E0 flag, so Enter is always translated as Return. Mouse buttons and generic modifier
    /// codes are skipped, which leaves the left and right modifier keys to be reported from their
    /// own slots.
    /// </summary>
    public unsafe void UpdateKeyStates(UpdateLoopType a) {
        updateLoopData.SetUpdateLoop(a);
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        lock (stateLock) {
            try {
                // A 256-byte buffer filled by GetKeyboardState; if the call fails, polling ends
                // for this update and nothing changes.
                byte* keyboardState = stackalloc byte[VirtualKeyCount];
                if (!NativeKeyboardApi.GetKeyboardState(new IntPtr(keyboardState))) return;
                for (Numeric virtualKey = 0; virtualKey < VirtualKeyCount; virtualKey++) {
                    switch ((RsK)virtualKey) {
                        case RsK.LButton:
                        case RsK.RButton:
                        case RsK.MButton:
                        case RsK.XButton1:
                        case RsK.XButton2:
                        case RsK.ShiftKey:
                        case RsK.ControlKey:
                        case RsK.Menu:
                        case RsK.Shift:
                        case RsK.Control:
                            continue;
                    }
                    // check if down state(high bit) is set
                    var isDown = (keyboardState[virtualKey] & 0x80) != 0;
                    // A press is reported only when virtualKeyDown still has the key as up, so a
                    // held key produces no repeated events.
                    if (isDown) {
                        if (virtualKeyDown[virtualKey]) continue;
                        // Filled like a key-down with Make flags and KeyFirst, so HandleRawKey and
                        // the key state sets treat it as a press.
                        pollEvent.AssignNextEventId();
                        pollEvent.Timestamp = ReInput.realTime;
                        pollEvent.Device = IntPtr.Zero;
                        pollEvent.Key = (RsK)virtualKey;
                        pollEvent.MakeCode = 0;
                        pollEvent.ScanCodeFlags = ScanCodeFlags.Make;
                        pollEvent.State = KeyState.KeyFirst;
                        pollEvent.ExtraInformation = 0;
                        HandleRawKey(pollEvent);
                    } else {
                        // A release is reported only for a key recorded as down. KeyUp counts as
                        // up both in HandleRawKey and in ApplyRawEvent.
                        if (!virtualKeyDown[virtualKey]) continue;
                        pollEvent.AssignNextEventId();
                        pollEvent.Timestamp = ReInput.realTime;
                        pollEvent.Device = IntPtr.Zero;
                        pollEvent.Key = (RsK)virtualKey;
                        pollEvent.MakeCode = 0;
                        pollEvent.ScanCodeFlags = ScanCodeFlags.Break;
                        pollEvent.State = KeyState.KeyUp;
                        pollEvent.ExtraInformation = 0;
                        HandleRawKey(pollEvent);
                    }
                }
            } catch { }
        }
    }

    /// <summary>
    /// Resolves generic modifier keys to a side, records the key's down state, and applies the
    /// event to every update loop's KeyStateSet. The event object is changed in place, so the
    /// caller sees the resolved Key afterwards. When input is not allowed, the event is dropped
    /// before virtualKeyDown changes, so a key still held once input returns is reported as a new
    /// press by the next poll.
    /// </summary>
    public void HandleRawKey(KeyboardInputEvent add) {
        if (!inputAllowed) return;
        switch (add.Key)
        {
            case RsK.ShiftKey:
                // The make code is mapped to a side-specific virtual key. When that yields left or
                // right Shift, the event continues with that key.
                add.Key = (RsK)(int)NativeKeyboardApi.MapVirtualKey((uint)add.MakeCode, SystemMetric.MapVscToVkEx);
                if (add.Key == RsK.LShiftKey || add.Key == RsK.RShiftKey) break;
                var state = add.State;
                var isDown = state == KeyState.KeyFirst || state == KeyState.SystemKeyDown || state == KeyState.KeyLast;
                bool leftShiftDown = Convert.ToBoolean(NativeKeyboardApi.GetKeyState(160) & 0x8000);
                bool rightShiftDown = Convert.ToBoolean(NativeKeyboardApi.GetKeyState(161) & 0x8000);
                if (isDown)
                {
                    // For a press, the asynchronous state of each Shift key decides which sides
                    // get a press, each sent again as its own call. With neither side down the
                    // press is dropped. The nested calls cannot loop, because LShiftKey and
                    // RShiftKey match no case in this switch.
                    var leftPressed = Convert.ToBoolean(NativeKeyboardApi.GetAsyncKeyState(160) & 0x8000);
                    var rightPressed = Convert.ToBoolean(NativeKeyboardApi.GetAsyncKeyState(161) & 0x8000);
                    if (leftPressed)
                    {
                        add.Key = RsK.LShiftKey;
                        HandleRawKey(add);
                    }
                    if (rightPressed)
                    {
                        add.Key = RsK.RShiftKey;
                        HandleRawKey(add);
                    }
                    return;
                }
                // For a release: with both sides still down the event is ignored, with one side
                // down the release goes to that side, and with neither down both sides are
                // released.
                if (leftShiftDown && rightShiftDown) return;
                if (leftShiftDown) add.Key = RsK.LShiftKey;
                else if (rightShiftDown) add.Key = RsK.RShiftKey;
                else
                {
                    add.Key = RsK.LShiftKey;
                    HandleRawKey(add);
                    add.Key = RsK.RShiftKey;
                    HandleRawKey(add);
                    return;
                }
                break;
            case RsK.ControlKey:
                // Control is kept only if its make code maps to a side-specific Control key. The
                // side itself comes from the E0 flag, with E0 giving the right key.
                var mappedKey = (RsK)(int)NativeKeyboardApi.MapVirtualKey((uint)add.MakeCode, SystemMetric.MapVscToVkEx);
                if (mappedKey != RsK.LControlKey && mappedKey != RsK.RControlKey) return;
                add.Key = (add.ScanCodeFlags & ScanCodeFlags.E0) != 0 ? RsK.RControlKey : RsK.LControlKey;
                break;
            case RsK.Menu:
                // Alt has no make-code check; E0 selects RMenu and anything else selects LMenu.
                add.Key = (add.ScanCodeFlags & ScanCodeFlags.E0) != 0 ? RsK.RMenu : RsK.LMenu;
                break;
        }

        lock (stateLock)
        {
            // Only KeyFirst and SystemKeyDown count as down, and every other state clears the
            // slot. The key value indexes a 256-entry array, so it must be a virtual-key code
            // below 256.
            switch (add.State)
            {
                case KeyState.KeyFirst:
                case KeyState.SystemKeyDown:
                    virtualKeyDown[(int)add.Key] = true;
                    break;
                default:
                    virtualKeyDown[(int)add.Key] = false;
                    break;
            }
            // Every update loop's set receives the same event, so each loop sees every change no
            // matter which loop is currently running.
            var setCount = updateLoopData.Count;
            for (Numeric i = 0; i < setCount; i++)
            {
                var keyStates = updateLoopData[i];
                keyStates.ApplyRawEvent(add);
            }
        }
    }

    /// <summary>
    /// Any reset request clears held and pressed states in every loop.
    /// </summary>
    public void OnResetRequested(bool a)
    {
        ClearKeyStates();
    }

    public void ResetIfStale(bool a)
    {
        // Example: going from 2 keyboards to 1 gives -1 and clears, while going from 1 to 2 gives
        // +1 and keeps the states.
        var change = UpdateKeyboardCount();
        // A negative delta means the keyboard count went down, so the stored states are cleared.
        if (change < 0) ClearKeyStates();
    }

    /// <summary>
    /// Stores the new count and returns the new count minus the previous one; the constructor's
    /// first call starts from 0.
    /// </summary>
    private int UpdateKeyboardCount()
    {
        var previous = keyboardCount;
        int count;
        // If the keyboard count cannot be read, the count becomes 1. With a previous value of 1,
        // the delta is 0 and nothing is cleared.
        if (WindowsInputSource.TryGetDeviceCount(FrameNumberKeys.WqLGTQfZwVDSSOFedrFXIXQHNVij, out count)) keyboardCount = count;
        else keyboardCount = 1;
        return keyboardCount - previous;
    }

    /// <summary>
    /// States are cleared only when focus is lost and input is also no longer allowed; gaining
    /// focus just refreshes the flag.
    /// </summary>
    private void OnApplicationFocusChanged(bool a)
    {
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        if (!a && !inputAllowed) ClearKeyStates();
    }

    private void OnEditorPauseChanged(bool a)
    {
    }

    /// <summary>
    /// Runs only when the FixedUpdate loop is configured. It clears just the fixed-update set's
    /// pressed-this-frame flags and leaves held keys and the other loops untouched, so a press
    /// latched before the change is not reported after it.
    /// </summary>
    private void OnTimeScalePauseChanged(bool a)
    {
        if ((ReInput.configVars.updateLoop & Rs::Config.UpdateLoopSetting.FixedUpdate) == 0) return;
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        lock (stateLock) updateLoopData[updateLoopData.fixedUpdateSetIndex].ClearPressedThisFrame();
    }

    /// <summary>
    /// At the end of each update loop, the matching set drops its pressed latches unless they were
    /// already cleared in this frame.
    /// </summary>
    private void OnUpdateEnded(UpdateLoopType a)
    {
        lock (stateLock) updateLoopData.Get(a).UpdateForFrame();
    }

    /// <summary>
    /// Clears held and latched states for every loop but leaves virtualKeyDown as it is. A key
    /// still held is therefore not reported again by polling until it is released and pressed anew.
    /// </summary>
    private void ClearKeyStates()
    {
        lock (stateLock)
        {
            var c = updateLoopData.Count;
            for (Numeric i = 0; i < c; i++) updateLoopData[i].ClearAllStates();
        }
    }

    // Properties

    public Usrp Source { get { return (Usrp)5; } }

    /// <summary>
    /// Built on first access; later calls return the same instance.
    /// </summary>
    public Rs::HardwareControllerMap_Game HardwareMap
    {
        get { if (hardwareMap == null) hardwareMap = CreateHardwareMap(); return hardwareMap; }
    }

    public Numeric ButtonCount { get { return KeyboardButtonCount; } }

    public Rs::Controller.Extension ControllerExtension { get { return null; } }

    /// <summary>
    /// Writes from the set chosen by the last SetUpdateLoop call, which happens in UpdateKeyStates.
    /// </summary>
    public void UpdateInputData(Rs::ControllerDataUpdater dataUpdater)
    {
        lock (stateLock) updateLoopData.Current.WriteButtonValues(dataUpdater);
    }

    public void Clear()
    {
        ClearKeyStates();
    }

    /// <summary>
    /// Builds a button-only map. Each element is constructed from its index and the name at that
    /// index in Consts.keyboardKeyNames, which must hold at least KeyboardButtonCount names.
    /// buttonIds copies the element ids in the same order, and every axis array is empty.
    /// </summary>
    private static Rs::HardwareControllerMap_Game CreateHardwareMap()
    {
        var buttonIds = new Numeric[KeyboardButtonCount];
        var elementIdentifiers = new Rs::ControllerElementIdentifier[KeyboardButtonCount];
        for (var i = 0; i < elementIdentifiers.Length; i++)
            elementIdentifiers[i] = new Rs::ControllerElementIdentifier(i, Rs::Consts.keyboardKeyNames[i], Rs::Consts.keyboardKeyNames[i], string.Empty, ControllerElementType.Button, true);
        for (var i = 0; i < KeyboardButtonCount; i++)
            buttonIds[i] = elementIdentifiers[i].id;
        var buttons = new Rs::Data.Mapping.HardwareButtonInfo[KeyboardButtonCount];
        for (var i = 0; i < KeyboardButtonCount; i++)
            buttons[i] = new Rs::Data.Mapping.HardwareButtonInfo();
        return new Rs::HardwareControllerMap_Game("Keyboard", default(Rs::HardwareControllerMapIdentifier), elementIdentifiers, buttonIds, new Numeric[0], new Rs::AxisCalibrationData[0], new Rs::AxisRange[0], new Rs::Data.Mapping.HardwareAxisInfo[0], buttons, null);
    }

    // IDisposable

    private bool disposed = false;

    /// <summary>
    /// Removes the ReInput handlers and then tells the runtime to skip the finalizer.
    /// </summary>
    public void Dispose()
    {
        ReleaseResources(true);
        System.GC.SuppressFinalize(this);
    }

    ~KeyboardInputSource()
    {
        ReleaseResources(false);
    }

    /// <summary>
    /// Unsubscribes the four handlers added in the constructor. The disposed flag turns any later
    /// call, from Dispose or the finalizer, into a no-op.
    /// </summary>
    protected virtual void ReleaseResources(bool disposing)
    {
        if (disposed) return;
        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;
        disposed = true;
    }

    /// <summary>
    /// Writes the Unity key codes for one event into b and returns how many it wrote, from 0 to 2,
    /// so b needs room for two. Layout-dependent keys go through the current layout's table and
    /// return at once with 0 or 1 codes. Other keys use the fixed switch: Return with E0 becomes
    /// KeypadEnter, RMenu writes both AltGr and RightAlt, and unlisted keys write nothing.
    /// </summary>
    public static int TranslateRawKey(KeyboardInputEvent a, UE::KeyCode[] b)
    {
        var key = a.Key;
        var count = 0;
        // Looked up on every call, but served from the cache until the thread's layout handle
        // changes.
        var keyboardId = GetKeyboardIdentifier();
        NativeKeyboardApi.MapVirtualKey((uint)(int)a.Key, SystemMetric.IQxMhIFshGoECWPzBBSRjajTeYMi);
        if (IsLayoutDependentKey(key))
        {
            UE::KeyCode layoutKeyCode;
            if (TryGetLayoutKeyCode(key, keyboardId, out layoutKeyCode)) b[count++] = layoutKeyCode;
            return count;
        }
        switch (key)
        {
            case RsK.None: b[count++] = UE::KeyCode.None; break;
            case RsK.Back: b[count++] = UE::KeyCode.Backspace; break;
            case RsK.Tab: b[count++] = UE::KeyCode.Tab; break;
            case RsK.Clear: b[count++] = UE::KeyCode.Clear; break;
            case RsK.Return:
                b[count++] = (a.ScanCodeFlags & ScanCodeFlags.E0) != 0 ? UE::KeyCode.KeypadEnter : UE::KeyCode.Return;
                break;
            case RsK.Pause: b[count++] = UE::KeyCode.Pause; break;
            case RsK.Capital: b[count++] = UE::KeyCode.CapsLock; break;
            case RsK.Escape: b[count++] = UE::KeyCode.Escape; break;
            case RsK.Space: b[count++] = UE::KeyCode.Space; break;
            case RsK.Prior: b[count++] = UE::KeyCode.PageUp; break;
            case RsK.Next: b[count++] = UE::KeyCode.PageDown; break;
            case RsK.End: b[count++] = UE::KeyCode.End; break;
            case RsK.Home: b[count++] = UE::KeyCode.Home; break;
            case RsK.Left: b[count++] = UE::KeyCode.LeftArrow; break;
            case RsK.Up: b[count++] = UE::KeyCode.UpArrow; break;
            case RsK.Right: b[count++] = UE::KeyCode.RightArrow; break;
            case RsK.Down: b[count++] = UE::KeyCode.DownArrow; break;
            case RsK.Print: b[count++] = UE::KeyCode.Print; break;
            case RsK.Insert: b[count++] = UE::KeyCode.Insert; break;
            case RsK.Delete: b[count++] = UE::KeyCode.Delete; break;
            case RsK.Help: b[count++] = UE::KeyCode.Help; break;
            case RsK.D0: b[count++] = UE::KeyCode.Alpha0; break;
            case RsK.D1: b[count++] = UE::KeyCode.Alpha1; break;
            case RsK.D2: b[count++] = UE::KeyCode.Alpha2; break;
            case RsK.D3: b[count++] = UE::KeyCode.Alpha3; break;
            case RsK.D4: b[count++] = UE::KeyCode.Alpha4; break;
            case RsK.D5: b[count++] = UE::KeyCode.Alpha5; break;
            case RsK.D6: b[count++] = UE::KeyCode.Alpha6; break;
            case RsK.D7: b[count++] = UE::KeyCode.Alpha7; break;
            case RsK.D8: b[count++] = UE::KeyCode.Alpha8; break;
            case RsK.D9: b[count++] = UE::KeyCode.Alpha9; break;
            case RsK.A: b[count++] = UE::KeyCode.A; break;
            case RsK.B: b[count++] = UE::KeyCode.B; break;
            case RsK.C: b[count++] = UE::KeyCode.C; break;
            case RsK.D: b[count++] = UE::KeyCode.D; break;
            case RsK.E: b[count++] = UE::KeyCode.E; break;
            case RsK.F: b[count++] = UE::KeyCode.F; break;
            case RsK.G: b[count++] = UE::KeyCode.G; break;
            case RsK.H: b[count++] = UE::KeyCode.H; break;
            case RsK.I: b[count++] = UE::KeyCode.I; break;
            case RsK.J: b[count++] = UE::KeyCode.J; break;
            case RsK.K: b[count++] = UE::KeyCode.K; break;
            case RsK.L: b[count++] = UE::KeyCode.L; break;
            case RsK.M: b[count++] = UE::KeyCode.M; break;
            case RsK.N: b[count++] = UE::KeyCode.N; break;
            case RsK.O: b[count++] = UE::KeyCode.O; break;
            case RsK.P: b[count++] = UE::KeyCode.P; break;
            case RsK.Q: b[count++] = UE::KeyCode.Q; break;
            case RsK.R: b[count++] = UE::KeyCode.R; break;
            case RsK.S: b[count++] = UE::KeyCode.S; break;
            case RsK.T: b[count++] = UE::KeyCode.T; break;
            case RsK.U: b[count++] = UE::KeyCode.U; break;
            case RsK.V: b[count++] = UE::KeyCode.V; break;
            case RsK.W: b[count++] = UE::KeyCode.W; break;
            case RsK.X: b[count++] = UE::KeyCode.X; break;
            case RsK.Y: b[count++] = UE::KeyCode.Y; break;
            case RsK.Z: b[count++] = UE::KeyCode.Z; break;
            case RsK.LWin: b[count++] = UE::KeyCode.LeftCommand; break;
            case RsK.RWin: b[count++] = UE::KeyCode.RightCommand; break;
            case RsK.Apps: b[count++] = UE::KeyCode.Menu; break;
            case RsK.NumPad0: b[count++] = UE::KeyCode.Keypad0; break;
            case RsK.NumPad1: b[count++] = UE::KeyCode.Keypad1; break;
            case RsK.NumPad2: b[count++] = UE::KeyCode.Keypad2; break;
            case RsK.NumPad3: b[count++] = UE::KeyCode.Keypad3; break;
            case RsK.NumPad4: b[count++] = UE::KeyCode.Keypad4; break;
            case RsK.NumPad5: b[count++] = UE::KeyCode.Keypad5; break;
            case RsK.NumPad6: b[count++] = UE::KeyCode.Keypad6; break;
            case RsK.NumPad7: b[count++] = UE::KeyCode.Keypad7; break;
            case RsK.NumPad8: b[count++] = UE::KeyCode.Keypad8; break;
            case RsK.NumPad9: b[count++] = UE::KeyCode.Keypad9; break;
            case RsK.Multiply: b[count++] = UE::KeyCode.KeypadMultiply; break;
            case RsK.Add: b[count++] = UE::KeyCode.KeypadPlus; break;
            case RsK.Subtract: b[count++] = UE::KeyCode.KeypadMinus; break;
            case RsK.Decimal: b[count++] = UE::KeyCode.KeypadPeriod; break;
            case RsK.Divide: b[count++] = UE::KeyCode.KeypadDivide; break;
            case RsK.F1: b[count++] = UE::KeyCode.F1; break;
            case RsK.F2: b[count++] = UE::KeyCode.F2; break;
            case RsK.F3: b[count++] = UE::KeyCode.F3; break;
            case RsK.F4: b[count++] = UE::KeyCode.F4; break;
            case RsK.F5: b[count++] = UE::KeyCode.F5; break;
            case RsK.F6: b[count++] = UE::KeyCode.F6; break;
            case RsK.F7: b[count++] = UE::KeyCode.F7; break;
            case RsK.F8: b[count++] = UE::KeyCode.F8; break;
            case RsK.F9: b[count++] = UE::KeyCode.F9; break;
            case RsK.F10: b[count++] = UE::KeyCode.F10; break;
            case RsK.F11: b[count++] = UE::KeyCode.F11; break;
            case RsK.F12: b[count++] = UE::KeyCode.F12; break;
            case RsK.F13: b[count++] = UE::KeyCode.F13; break;
            case RsK.F14: b[count++] = UE::KeyCode.F14; break;
            case RsK.F15: b[count++] = UE::KeyCode.F15; break;
            case RsK.NumLock: b[count++] = UE::KeyCode.Numlock; break;
            case RsK.Scroll: b[count++] = UE::KeyCode.ScrollLock; break;
            case RsK.LShiftKey: b[count++] = UE::KeyCode.LeftShift; break;
            case RsK.RShiftKey: b[count++] = UE::KeyCode.RightShift; break;
            case RsK.LControlKey: b[count++] = UE::KeyCode.LeftControl; break;
            case RsK.RControlKey: b[count++] = UE::KeyCode.RightControl; break;
            case RsK.LMenu: b[count++] = UE::KeyCode.LeftAlt; break;
            case RsK.RMenu:
                b[count++] = UE::KeyCode.AltGr;
                b[count++] = UE::KeyCode.RightAlt;
                break;
        }
        return count;
    }

    /// <summary>
    /// Returns the cached identifier while GetKeyboardLayout for the current thread returns the
    /// same handle. On a change it reads the layout name, parses it as hexadecimal, and keeps the
    /// result only if the KeyboardIdentifier enum defines that value; otherwise
    /// United_States_English is used. Example: a name of 00000407 parses to 1031, which is accepted
    /// if the enum contains it. The handle and the identifier are then both cached.
    /// </summary>
    private static unsafe SystemMetric.KeyboardIdentifier GetKeyboardIdentifier()
    {
        IntPtr layoutHandle = NativeKeyboardApi.GetKeyboardLayout(0);
        if (layoutHandle == cachedLayoutHandle) return cachedKeyboardId;
        var keyboardId = SystemMetric.KeyboardIdentifier.United_States_English;
        // 128 bytes hold 64 UTF-16 characters; PtrToStringUni reads up to the first null
        // character.
        byte* layoutNameBuffer = stackalloc byte[128];
        NativeKeyboardApi.GetKeyboardLayoutName(new IntPtr(layoutNameBuffer));
        var layoutName = Marshal.PtrToStringUni(new IntPtr(layoutNameBuffer));
        Numeric layoutValue;
        if (Int32.TryParse(layoutName, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out layoutValue))
        {
            var index = Rs::Utils.ArrayTools.IndexOf(keyboardIdentifierValues, layoutValue);
            if (index >= 0)
                keyboardId = (SystemMetric.KeyboardIdentifier)keyboardIdentifierValues[index];
        }
        cachedLayoutHandle = layoutHandle;
        cachedKeyboardId = keyboardId;
        return keyboardId;
    }

    /// <summary>
    /// Looks the key up in the layout's table, or in the 1033 table when the layout has no table. A
    /// miss on a layout other than United_States_English is retried in the 1033 table.
    /// </summary>
    private static bool TryGetLayoutKeyCode(RsK key, SystemMetric.KeyboardIdentifier b, out UE.KeyCode keyCode)
    {
        keyCode = default(UE::KeyCode);
        NStr keys;
        if (!layoutKeyOverrides.TryGetValue((int)b, out keys)) keys = layoutKeyOverrides[1033];
        var ret = keys.TryGetValue((int)key, out keyCode);
        // Example: key 192 on layout 2057 gives Quote from that layout's own table, while key 188
        // is missing there and falls back to Comma from the 1033 table.
        if (!ret && b != SystemMetric.KeyboardIdentifier.United_States_English)
        {
            keys = layoutKeyOverrides[1033];
            ret = keys.TryGetValue((int)key, out keyCode);
        }
        return ret;
    }

    private static bool IsLayoutDependentKey(RsK a)
    {
        return Rs::Utils.ArrayTools.Contains(layoutDependentKeys, (int)a);
    }

    // INNER CLASSES

    private class KeyStateSet
    {
        /// <summary>
        /// Each set keeps, per button, whether the key is held and whether it went down since the
        /// last clear, for a single update loop. One event yields at most two key codes, which is
        /// the most TranslateRawKey writes.
        /// </summary>
        private const int MaxKeyCodesPerEvent = 2;
        private readonly UpdateLoopType updateLoop;
        private bool[] currentStates;
        /// <summary>
        /// Latches a press until the next once-per-frame clear, so a key pressed and released
        /// between two reads still reads as down once.
        /// </summary>
        private bool[] pressedThisFrame;
        /// <summary>
        /// The absFrame of the last latch clear; it starts at 0.
        /// </summary>
        private uint lastClearedFrame;
        /// <summary>
        /// Shared by every set and used only from ApplyRawEvent, which HandleRawKey calls while
        /// holding stateLock.
        /// </summary>
        private static readonly UE.KeyCode[] keyCodeBuffer = new UE.KeyCode[MaxKeyCodesPerEvent];

        private enum KeyPhase
        {
            None = 0,
            Pressed = 1,
            Released = 0x2
        }

        public KeyStateSet(UpdateLoopType updateLoop)
        {
            this.updateLoop = updateLoop;
            currentStates = new bool[KeyboardButtonCount];
            pressedThisFrame = new bool[KeyboardButtonCount];
        }

        /// <summary>
        /// Translates the event into key codes, maps each code to a button index and sets its held
        /// state. A press is latched only on an up-to-down change, and codes outside
        /// keyIndexByKeyCode are skipped. For RMenu the AltGr and RightAlt buttons change together.
        /// </summary>
        public void ApplyRawEvent(KeyboardInputEvent a)
        {
            var b = KeyboardInputSource.TranslateRawKey(a, keyCodeBuffer);
            for (Numeric i = 0; i < b; i++)
            {
                int n = (int)keyCodeBuffer[i];
                if (n < 0 || n >= keyIndexByKeyCode.Length) continue;
                var key = keyIndexByKeyCode[n];
                var isDown = currentStates[key];
                var wasDown = isDown;
                switch (a.State) {
                    case KeyState.KeyFirst:
                    case KeyState.SystemKeyDown:
                        isDown = true; break;
                    default: isDown = false; break;
                }
                currentStates[key] = isDown;
                if (!wasDown && isDown) pressedThisFrame[key] = true;
            }
        }

        /// <summary>
        /// Reports each button as held or latched, then clears the latches at most once for this
        /// frame. Example: a key pressed and released since the last read has currentStates false
        /// and pressedThisFrame true, so it reads as down once and is cleared for the next frame.
        /// </summary>
        public void WriteButtonValues(ControllerDataUpdater a)
        {
            var buttonValues = a.buttonValues;
            for (var i = 0; i < KeyboardButtonCount; i++)
            {
                // OR each input update for a single game update
                buttonValues[i] = currentStates[i] || pressedThisFrame[i];
            }
            ClearPressedOncePerFrame();
        }

        /// <summary>
        /// Called from OnUpdateEnded. The per-frame guard makes it a no-op if WriteButtonValues
        /// already cleared in this frame, so presses arriving after that read are kept for the next
        /// frame.
        /// </summary>
        public void UpdateForFrame()
        {
            ClearPressedOncePerFrame();
        }

        private void ClearPressedOncePerFrame()
        {
            // Example: WriteButtonValues in frame 10 clears and records 10; a press latched later
            // in frame 10 survives the end-of-update call and is reported in frame 11.
            if (lastClearedFrame == ReInput.absFrame) return;
            ClearPressedThisFrame();
            lastClearedFrame = ReInput.absFrame;
        }

        /// <summary>
        /// Clears only the latches without recording the frame, so a once-per-frame clear later in
        /// the same frame can still run.
        /// </summary>
        public void ClearPressedThisFrame()
        {
            System.Array.Clear(pressedThisFrame, 0, KeyboardButtonCount);
        }

        /// <summary>
        /// Drops held and latched states together and leaves the per-frame marker unchanged.
        /// </summary>
        public void ClearAllStates()
        {
            System.Array.Clear(currentStates, 0, KeyboardButtonCount);
            System.Array.Clear(pressedThisFrame, 0, KeyboardButtonCount);
        }
    }
}
