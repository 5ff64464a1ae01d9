/// <summary>
/// Turns Windows keyboard state into per-update-loop button values for 132 key elements. Events
/// reach the public DispatchKeyEvent from its callers, or from ReadRawInput, which polls
/// GetKeyboardState and builds an event only where a key's down state changed. DispatchKeyEvent
/// splits generic Shift, Control and Alt into left and right keys, records the down state and feeds
/// every LoopKeyState. Each LoopKeyState translates the key to Unity key codes, using the active
/// keyboard layout for OEM keys, and keeps held and pressed-this-frame flags that UpdateInputData
/// copies out. Focus, pause and update-end events clear or refresh those flags under syncRoot.
/// </summary>
internal class KeyboardSource : System.IDisposable, Rewired.Interfaces.IUnifiedKeyboardSource {
    /// <summary>
    /// Number of key elements. It sizes the hardware map, each LoopKeyState's arrays and the span
    /// CopyButtonValues writes.
    /// </summary>
    private const int KeyCount = 132;
    /// <summary>
    /// Size of the Win32 virtual-key table that GetKeyboardState fills, one byte per code.
    /// </summary>
    private const int VirtualKeyCount = 256;

    /// <summary>
    /// One LoopKeyState per update loop in the configured setting, so each loop keeps its own held
    /// and pressed flags for the same events.
    /// </summary>
    private Rewired.UpdateLoopDataSet<LoopKeyState> loopStates;
    /// <summary>
    /// Guards keyDownStates and loopStates. ReadRawInput holds it while calling DispatchKeyEvent,
    /// which takes it again; this works because a C# lock is reentrant on the same thread.
    /// </summary>
    private readonly object syncRoot = new object();
    /// <summary>
    /// Built on first use of HardwareMap.
    /// </summary>
    private Rewired.HardwareControllerMap_Game hardwareMap;
    /// <summary>
    /// Last down state recorded per virtual-key code, indexed by the final, possibly side-specific,
    /// Keys value. ReadRawInput compares against it so that only changes become events.
    /// </summary>
    private bool[] keyDownStates = new bool[256];
    /// <summary>
    /// Refreshed on each poll, on focus change and on time-scale pause change; while false,
    /// DispatchKeyEvent drops every event.
    /// </summary>
    private bool inputAllowed;
    /// <summary>
    /// One instance reused for every event ReadRawInput builds and reset before each use, so those
    /// events carry no scan code and ExtraInformation 0.
    /// </summary>
    private readonly RawKeyboardState syntheticEvent = new RawKeyboardState();
    /// <summary>
    /// Last PauseCounter value read, or 1 when none was available; UpdateSettingCounter reports how
    /// it changed.
    /// </summary>
    private int settingCounter;
    /// <summary>
    /// Maps a Unity KeyCode value to its position in Rewired.Consts._keyboardKeyValues, or -1 for
    /// values not listed. Positions double as element indices, so that array must not hold more
    /// than KeyCount entries.
    /// </summary>
    private static readonly int[] keyValueToIndex;
    /// <summary>
    /// Largest value in _keyboardKeyValues; it never drops below 0 because it starts at the default
    /// 0.
    /// </summary>
    private static readonly int maxKeyValue;

    /// <summary>
    /// Reads the pause counter first, so later time-scale pause changes are measured against the
    /// value current at construction.
    /// </summary>
    public KeyboardSource(Rewired.Config.UpdateLoopSetting updateLoopSetting) {
        UpdateSettingCounter();
        loopStates = new Rewired.UpdateLoopDataSet<LoopKeyState>(updateLoopSetting);
        // Slot i of loopStates gets a LoopKeyState for the i-th loop type that ToUpdateLoopTypes
        // lists for the setting, so slot order follows that list.
        using (Rewired.Utils.TempListPool.TList<Rewired.UpdateLoopType> tlist = Rewired.Utils.TempListPool.GetTList<Rewired.UpdateLoopType>(3)) {
            System.Collections.Generic.List<Rewired.UpdateLoopType> list = tlist.list;
            Rewired.EnumConverter.ToUpdateLoopTypes(updateLoopSetting, list);
            for (int i = 0; i < list.Count; i++) loopStates[i] = new LoopKeyState(list[i]);
        }
        inputAllowed = Rewired.ReInput.IsInputAllowed(Rewired.ControllerType.Keyboard);
        // These static event subscriptions keep the instance reachable until Dispose removes them.
        Rewired.ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        Rewired.ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        Rewired.ReInput.UpdateEndedEvent += OnUpdateEnded;
        Rewired.ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
    }

    /// <summary>
    /// Builds the layout tables and the OEM list, then inverts _keyboardKeyValues. Example: values
    /// {8, 9, 13} give maxKeyValue 13 and a 14-slot table where slots 8, 9 and 13 hold 0, 1 and 2
    /// and every other slot holds -1.
    /// </summary>
    static KeyboardSource() {
        layoutKeyMaps = CreateLayoutKeyMaps();
        oemKeyValues = CreateOemKeyValues();
        int[] keyValues = Rewired.Consts._keyboardKeyValues;
        int count = keyValues.Length;
        for (int i = 0; i < count; i++) {
            if (keyValues[i] > maxKeyValue) {
                maxKeyValue = keyValues[i];
            }
        }
        keyValueToIndex = new int[maxKeyValue + 1];
        // Filled with -1 first so unlisted values read as absent rather than as index 0.
        Rewired.Utils.ArrayTools.Fill(keyValueToIndex, -1);
        for (int i = 0; i < count; i++) {
            // If a value appears twice, the later position wins.
            keyValueToIndex[keyValues[i]] = i;
        }
    }

    public Rewired.InputSource SourceType {
        get { return (Rewired.InputSource)5; }
    }

    public Rewired.HardwareControllerMap_Game HardwareMap {
        get {
            // Built on first access and reused afterwards; the map depends only on constants.
            if (hardwareMap == null) hardwareMap = CreateHardwareMap();
            return hardwareMap;
        }
    }

    public int ElementCount {
        get { return KeyCount; }
    }

    public Rewired.Controller.Extension Extension {
        get { return null; }
    }

    /// <summary>
    /// Polls the whole keyboard and turns differences from keyDownStates into synthetic make and
    /// break events. Example: if A is not recorded as down and its byte now has bit 0x80 set, one
    /// KeyFirst event for A is sent. A later poll with A still down sends nothing, and the poll
    /// after release sends KeyUp.
    /// </summary>
    public void ReadRawInput(Rewired.UpdateLoopType updateLoop) {
        loopStates.SetUpdateLoop(updateLoop);
        // Refreshed here because DispatchKeyEvent drops everything while it is false.
        inputAllowed = Rewired.ReInput.IsInputAllowed(Rewired.ControllerType.Keyboard);
        lock (syncRoot) {
            try {
                unsafe {
                    // 256 bytes on the stack, one per virtual-key code, filled by
                    // GetKeyboardState. If that call returns false, nothing is dispatched this
                    // poll.
                    byte* states = stackalloc byte[VirtualKeyCount];
                    if (NativeMethods.GetKeyboardState((System.IntPtr)states)) {
                        for (int i = 0; i < VirtualKeyCount; i++) {
                            // Mouse button codes are not keys. The generic modifier codes are
                            // skipped because the table also holds the left and right codes, which
                            // are polled on their own. A generic Shift or Control event built here
                            // would carry ExtraInformation 0, which DispatchKeyEvent maps through
                            // MapVirtualKey to pick a side.
                            switch (i) {
                                // mouse buttons
                                case 1:
                                case 2:
                                case 4:
                                case 5:
                                case 6:
                                // generic shift, control and alt
                                case 16:
                                case 17:
                                case 18:
                                    continue;
                            }
                            // Bit 0x80 of each byte is the down bit.
                            if ((states[i] & 128) != 0) {
                                // Already recorded as down, so no event is built; a held key
                                // produces KeyFirst only on the first poll whose event gets
                                // recorded.
                                if (keyDownStates[i]) continue;
                                syntheticEvent.Reset();
                                syntheticEvent.Timestamp = Rewired.ReInput.realTime;
                                syntheticEvent.DeviceHandle = System.IntPtr.Zero;
                                syntheticEvent.Key = (Rewired.Libraries.SharpDX.Windows.Forms.Keys)i;
                                syntheticEvent.ExtraInformation = 0;
                                syntheticEvent.ScanCodeFlags = Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags.Make;
                                syntheticEvent.State = Rewired.Libraries.SharpDX.RawInput.KeyState.KeyFirst;
                                syntheticEvent.MakeCode = 0;
                            } else {
                                // Sends a release only for keys recorded as down.
                                if (!keyDownStates[i]) continue;
                                syntheticEvent.Reset();
                                syntheticEvent.Timestamp = Rewired.ReInput.realTime;
                                syntheticEvent.DeviceHandle = System.IntPtr.Zero;
                                syntheticEvent.Key = (Rewired.Libraries.SharpDX.Windows.Forms.Keys)i;
                                syntheticEvent.ExtraInformation = 0;
                                syntheticEvent.ScanCodeFlags = Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags.Break;
                                syntheticEvent.State = Rewired.Libraries.SharpDX.RawInput.KeyState.KeyUp;
                                syntheticEvent.MakeCode = 0;
                            }
                            // DispatchKeyEvent updates keyDownStates, but while inputAllowed is
                            // false it returns before doing so. The change is then rebuilt and
                            // dropped on each poll, and is delivered once input is allowed again.
                            DispatchKeyEvent(syntheticEvent);
                        }
                    }
                }
            } catch {
            }
        }
    }

    /// <summary>
    /// Normalizes generic modifier keys to left or right keys, records the down state and passes
    /// the event to every LoopKeyState. The event object is changed in place, so a caller sees its
    /// Key rewritten afterwards.
    /// </summary>
    public void DispatchKeyEvent(RawKeyboardState keyEvent) {
        // A disallowed event updates neither keyDownStates nor any loop flags.
        if (inputAllowed == false) return;
        if (keyEvent.Key == Rewired.Libraries.SharpDX.Windows.Forms.Keys.ShiftKey) {
            // ExtraInformation is read as a scan code and mapped with MAPVK_VSC_TO_VK_EX. If that
            // yields LShiftKey or RShiftKey, the event falls through with that key.
            keyEvent.Key = (Rewired.Libraries.SharpDX.Windows.Forms.Keys)NativeMethods.MapVirtualKey((uint)keyEvent.ExtraInformation, WindowsConstants.MAPVK_VSC_TO_VK_EX);
            if (keyEvent.Key != Rewired.Libraries.SharpDX.Windows.Forms.Keys.LShiftKey && keyEvent.Key != Rewired.Libraries.SharpDX.Windows.Forms.Keys.RShiftKey) {
                Rewired.Libraries.SharpDX.RawInput.KeyState state = keyEvent.State;
                // KeyLast also counts as a press in this branch.
                bool pressed = state == Rewired.Libraries.SharpDX.RawInput.KeyState.KeyFirst || state == Rewired.Libraries.SharpDX.RawInput.KeyState.SystemKeyDown || state == Rewired.Libraries.SharpDX.RawInput.KeyState.KeyLast;
                if (pressed) {
                    // Bit 0x8000 of the async state means the key is down now. Each side found
                    // down gets its own recursive dispatch, which skips this branch because Key is
                    // no longer ShiftKey. If neither side is down, nothing is sent.
                    bool leftDown = (NativeMethods.GetAsyncKeyState((int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.LShiftKey) & 0x8000) != 0;
                    bool rightDown = (NativeMethods.GetAsyncKeyState((int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.RShiftKey) & 0x8000) != 0;
                    if (leftDown) {
                        keyEvent.Key = Rewired.Libraries.SharpDX.Windows.Forms.Keys.LShiftKey;
                        DispatchKeyEvent(keyEvent);
                    }
                    if (rightDown) {
                        keyEvent.Key = Rewired.Libraries.SharpDX.Windows.Forms.Keys.RShiftKey;
                        DispatchKeyEvent(keyEvent);
                    }
                    return;
                }
                // For a release, GetKeyState reports each side. If both sides are still held, no
                // side was released and the event is dropped.
                bool leftHeld = (NativeMethods.GetKeyState((int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.LShiftKey) & 0x8000) != 0;
                bool rightHeld = (NativeMethods.GetKeyState((int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.RShiftKey) & 0x8000) != 0;
                if (leftHeld && rightHeld) return;
                // Neither side is held, so both sides get a release because the released side
                // cannot be told apart.
                if (!leftHeld && !rightHeld) {
                    keyEvent.Key = Rewired.Libraries.SharpDX.Windows.Forms.Keys.LShiftKey;
                    DispatchKeyEvent(keyEvent);
                    keyEvent.Key = Rewired.Libraries.SharpDX.Windows.Forms.Keys.RShiftKey;
                    DispatchKeyEvent(keyEvent);
                    return;
                }
                // Exactly one side is still held, so the other side is the one released. Example:
                // left held and right not held gives RShiftKey, which falls through as its
                // release.
                keyEvent.Key = leftHeld ? Rewired.Libraries.SharpDX.Windows.Forms.Keys.RShiftKey : Rewired.Libraries.SharpDX.Windows.Forms.Keys.LShiftKey;
            }
        } else if (keyEvent.Key == Rewired.Libraries.SharpDX.Windows.Forms.Keys.ControlKey) {
            // The scan code must map to a side-specific Control key or the event is dropped. The
            // side itself comes from the flags: E0 selects RControlKey, otherwise LControlKey.
            Rewired.Libraries.SharpDX.Windows.Forms.Keys mapped = (Rewired.Libraries.SharpDX.Windows.Forms.Keys)NativeMethods.MapVirtualKey((uint)keyEvent.ExtraInformation, WindowsConstants.MAPVK_VSC_TO_VK_EX);
            if (mapped != Rewired.Libraries.SharpDX.Windows.Forms.Keys.LControlKey && mapped != Rewired.Libraries.SharpDX.Windows.Forms.Keys.RControlKey) return;
            keyEvent.Key = (keyEvent.ScanCodeFlags & Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags.E0) != 0 ? Rewired.Libraries.SharpDX.Windows.Forms.Keys.RControlKey : Rewired.Libraries.SharpDX.Windows.Forms.Keys.LControlKey;
        } else if (keyEvent.Key == Rewired.Libraries.SharpDX.Windows.Forms.Keys.Menu) {
            // There is no scan-code check here; E0 selects RMenu and anything else selects LMenu.
            keyEvent.Key = (keyEvent.ScanCodeFlags & Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags.E0) != 0 ? Rewired.Libraries.SharpDX.Windows.Forms.Keys.RMenu : Rewired.Libraries.SharpDX.Windows.Forms.Keys.LMenu;
        }
        lock (syncRoot) {
            // Only KeyFirst and SystemKeyDown count as down; every other state records the key as
            // up.
            bool isDown = keyEvent.State == Rewired.Libraries.SharpDX.RawInput.KeyState.KeyFirst || keyEvent.State == Rewired.Libraries.SharpDX.RawInput.KeyState.SystemKeyDown;
            // Key values must be below 256, the length of keyDownStates.
            keyDownStates[(int)keyEvent.Key] = isDown;
            int count = loopStates.Count;
            // Every loop receives the same event and keeps its own held and pressed flags.
            for (int i = 0; i < count; i++) loopStates[i].ProcessKeyEvent(keyEvent);
        }
    }

    /// <summary>
    /// A pause change in either direction clears held and pressed state in every loop.
    /// </summary>
    public void OnPauseChanged(bool isPaused) {
        ClearAllStates();
    }

    /// <summary>
    /// Clears only when the counter went down. Example: settingCounter 3 and a new value of 2 give
    /// -1, so states clear; 2 to 3 gives 1 and nothing clears.
    /// </summary>
    public void OnTimeScalePauseChangedHandler(bool isPaused) {
        int change = UpdateSettingCounter();
        if (change < 0) {
            ClearAllStates();
        }
    }

    /// <summary>
    /// Returns the new counter minus the previous one. When WindowsInputSource has no PauseCounter
    /// value, the counter becomes 1, so the constructor's call returns 1 from the initial 0.
    /// </summary>
    private int UpdateSettingCounter() {
        int previous = settingCounter;
        {
            int value;
            if (WindowsInputSource.TryGetValue(WindowsValueId.PauseCounter, out value)) {
                settingCounter = value;
            } else {
                settingCounter = 1;
            }
        }
        return settingCounter - previous;
    }

    /// <summary>
    /// Losing focus clears states only when keyboard input is no longer allowed; if it still is,
    /// held keys are kept. Gaining focus only refreshes inputAllowed.
    /// </summary>
    private void OnApplicationFocusChanged(bool hasFocus) {
        inputAllowed = Rewired.ReInput.IsInputAllowed(Rewired.ControllerType.Keyboard);
        if (!hasFocus) {
            if (inputAllowed) return;
            ClearAllStates();
        }
    }

    private void OnEditorPauseChanged(bool isPaused) {
    }

    /// <summary>
    /// Acts only when the configured update loop has every FixedUpdate bit set. It then clears
    /// latched presses in the fixed-update slot and keeps held keys.
    /// </summary>
    private void OnTimeScalePauseChanged(bool isPaused) {
        if (((int)Rewired.ReInput.configVars.updateLoop & (int)Rewired.Config.UpdateLoopSetting.FixedUpdate) != (int)Rewired.Config.UpdateLoopSetting.FixedUpdate) return;
        inputAllowed = Rewired.ReInput.IsInputAllowed(Rewired.ControllerType.Keyboard);
        lock (syncRoot) loopStates[loopStates.fixedUpdateSetIndex].ClearPresses();
    }

    private void OnUpdateEnded(Rewired.UpdateLoopType updateLoop) {
        // At the end of a loop's update, that loop's latched presses are cleared, unless
        // CopyButtonValues already cleared them this frame.
        lock (syncRoot) loopStates.Get(updateLoop).Refresh();
    }

    /// <summary>
    /// Clears held and pressed flags in every loop but leaves keyDownStates as it is. A key still
    /// physically down is therefore not pressed again by ReadRawInput until it is released and
    /// pressed anew.
    /// </summary>
    private void ClearAllStates() {
        lock (syncRoot) {
            int count = loopStates.Count;
            for (int i = 0; i < count; i++) loopStates[i].ClearAll();
        }
    }

    public void UpdateInputData(Rewired.ControllerDataUpdater dataUpdater) {
        // Copies the current loop's flags into dataUpdater.buttonValues, which must hold at least
        // KeyCount entries.
        lock (syncRoot) loopStates.Current.CopyButtonValues(dataUpdater);
    }

    public void Clear() {
        ClearAllStates();
    }

    /// <summary>
    /// Builds a button-only map in which element i has id i and takes its name from
    /// Rewired.Consts.keyboardKeyNames[i], so that array needs at least KeyCount entries. All axis
    /// arrays are empty.
    /// </summary>
    private static Rewired.HardwareControllerMap_Game CreateHardwareMap() {
        Rewired.ControllerElementIdentifier[] elements = new Rewired.ControllerElementIdentifier[KeyCount];
        for (int i = 0; i < elements.Length; i++) elements[i] = new Rewired.ControllerElementIdentifier(i, Rewired.Consts.keyboardKeyNames[i], Rewired.Consts.keyboardKeyNames[i], string.Empty, Rewired.ControllerElementType.Button, true);
        int[] elementIds = new int[KeyCount];
        for (int i = 0; i < KeyCount; i++) elementIds[i] = elements[i].id;
        Rewired.Data.Mapping.HardwareButtonInfo[] buttons = new Rewired.Data.Mapping.HardwareButtonInfo[KeyCount];
        for (int i = 0; i < KeyCount; i++) buttons[i] = new Rewired.Data.Mapping.HardwareButtonInfo();
        return new Rewired.HardwareControllerMap_Game(
            "Keyboard",
            default(Rewired.HardwareControllerMapIdentifier),
            elements,
            elementIds,
            new int[0],
            new Rewired.AxisCalibrationData[0],
            new Rewired.AxisRange[0],
            new Rewired.Data.Mapping.HardwareAxisInfo[0],
            buttons,
            null
        );
    }

    /// <summary>
    /// Unsubscribes from the four ReInput events. The disposed flag makes every call after the
    /// first do nothing.
    /// </summary>
    public void Dispose() {
        ReleaseResources(true);
        System.GC.SuppressFinalize(this);
    }

    ~KeyboardSource() {
        ReleaseResources(false);
    }

    private bool disposed;
    /// <summary>
    /// The disposing argument is not consulted; both paths remove the same handlers.
    /// </summary>
    protected virtual void ReleaseResources(bool disposing) {
        if (disposed) return;
        Rewired.ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        Rewired.ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        Rewired.ReInput.UpdateEndedEvent -= OnUpdateEnded;
        Rewired.ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;
        disposed = true;
    }

    /// <summary>
    /// Writes the Unity key codes for one event into keyCodes and returns how many, from 0 to 2.
    /// RMenu writes two, so keyCodes needs room for two. Keys without a case, such as the generic
    /// ShiftKey, give 0.
    /// </summary>
    public static int TranslateKeyCodes(RawKeyboardState keyEvent, UnityEngine.KeyCode[] keyCodes) {
        Rewired.Libraries.SharpDX.Windows.Forms.Keys key = keyEvent.Key;
        int count = 0;
        // Looked up on every call, but GetKeyboardIdentifier re-parses only when the layout handle
        // changes.
        WindowsConstants.KeyboardIdentifier layout = GetKeyboardIdentifier();
        // OEM keys depend on the layout. A key missing from both its layout table and the 1033
        // table gives 0 codes; for example, OemClear is in no table and yields nothing.
        if (IsOemKey(key)) {
            UnityEngine.KeyCode layoutKeyCode;
            if (TryGetLayoutKeyCode(key, layout, out layoutKeyCode)) {
                keyCodes[count++] = layoutKeyCode;
            }
            return count;
        }
        switch (key) {
            // Keys.None still produces one code, KeyCode.None.
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.None: keyCodes[count++] = UnityEngine.KeyCode.None; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Back: keyCodes[count++] = UnityEngine.KeyCode.Backspace; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Tab: keyCodes[count++] = UnityEngine.KeyCode.Tab; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Clear: keyCodes[count++] = UnityEngine.KeyCode.Clear; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Return:
                // The E0 flag selects KeypadEnter; without it, Return is the main Enter key.
                if ((keyEvent.ScanCodeFlags & Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags.E0) != 0) keyCodes[count++] = UnityEngine.KeyCode.KeypadEnter;
                else keyCodes[count++] = UnityEngine.KeyCode.Return;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Pause: keyCodes[count++] = UnityEngine.KeyCode.Pause; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Capital: keyCodes[count++] = UnityEngine.KeyCode.CapsLock; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Escape: keyCodes[count++] = UnityEngine.KeyCode.Escape; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Space: keyCodes[count++] = UnityEngine.KeyCode.Space; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Prior: keyCodes[count++] = UnityEngine.KeyCode.PageUp; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Next: keyCodes[count++] = UnityEngine.KeyCode.PageDown; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.End: keyCodes[count++] = UnityEngine.KeyCode.End; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Home: keyCodes[count++] = UnityEngine.KeyCode.Home; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Left: keyCodes[count++] = UnityEngine.KeyCode.LeftArrow; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Up: keyCodes[count++] = UnityEngine.KeyCode.UpArrow; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Right: keyCodes[count++] = UnityEngine.KeyCode.RightArrow; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Down: keyCodes[count++] = UnityEngine.KeyCode.DownArrow; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Print: keyCodes[count++] = UnityEngine.KeyCode.Print; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Insert: keyCodes[count++] = UnityEngine.KeyCode.Insert; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Delete: keyCodes[count++] = UnityEngine.KeyCode.Delete; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Help: keyCodes[count++] = UnityEngine.KeyCode.Help; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D0: keyCodes[count++] = UnityEngine.KeyCode.Alpha0; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D1: keyCodes[count++] = UnityEngine.KeyCode.Alpha1; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D2: keyCodes[count++] = UnityEngine.KeyCode.Alpha2; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D3: keyCodes[count++] = UnityEngine.KeyCode.Alpha3; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D4: keyCodes[count++] = UnityEngine.KeyCode.Alpha4; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D5: keyCodes[count++] = UnityEngine.KeyCode.Alpha5; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D6: keyCodes[count++] = UnityEngine.KeyCode.Alpha6; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D7: keyCodes[count++] = UnityEngine.KeyCode.Alpha7; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D8: keyCodes[count++] = UnityEngine.KeyCode.Alpha8; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D9: keyCodes[count++] = UnityEngine.KeyCode.Alpha9; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.A: keyCodes[count++] = UnityEngine.KeyCode.A; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.B: keyCodes[count++] = UnityEngine.KeyCode.B; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.C: keyCodes[count++] = UnityEngine.KeyCode.C; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D: keyCodes[count++] = UnityEngine.KeyCode.D; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.E: keyCodes[count++] = UnityEngine.KeyCode.E; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F: keyCodes[count++] = UnityEngine.KeyCode.F; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.G: keyCodes[count++] = UnityEngine.KeyCode.G; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.H: keyCodes[count++] = UnityEngine.KeyCode.H; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.I: keyCodes[count++] = UnityEngine.KeyCode.I; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.J: keyCodes[count++] = UnityEngine.KeyCode.J; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.K: keyCodes[count++] = UnityEngine.KeyCode.K; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.L: keyCodes[count++] = UnityEngine.KeyCode.L; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.M: keyCodes[count++] = UnityEngine.KeyCode.M; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.N: keyCodes[count++] = UnityEngine.KeyCode.N; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.O: keyCodes[count++] = UnityEngine.KeyCode.O; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.P: keyCodes[count++] = UnityEngine.KeyCode.P; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Q: keyCodes[count++] = UnityEngine.KeyCode.Q; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.R: keyCodes[count++] = UnityEngine.KeyCode.R; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.S: keyCodes[count++] = UnityEngine.KeyCode.S; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.T: keyCodes[count++] = UnityEngine.KeyCode.T; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.U: keyCodes[count++] = UnityEngine.KeyCode.U; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.V: keyCodes[count++] = UnityEngine.KeyCode.V; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.W: keyCodes[count++] = UnityEngine.KeyCode.W; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.X: keyCodes[count++] = UnityEngine.KeyCode.X; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Y: keyCodes[count++] = UnityEngine.KeyCode.Y; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Z: keyCodes[count++] = UnityEngine.KeyCode.Z; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.LWin: keyCodes[count++] = UnityEngine.KeyCode.LeftCommand; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.RWin: keyCodes[count++] = UnityEngine.KeyCode.RightCommand; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Apps: keyCodes[count++] = UnityEngine.KeyCode.Menu; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad0: keyCodes[count++] = UnityEngine.KeyCode.Keypad0; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad1: keyCodes[count++] = UnityEngine.KeyCode.Keypad1; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad2: keyCodes[count++] = UnityEngine.KeyCode.Keypad2; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad3: keyCodes[count++] = UnityEngine.KeyCode.Keypad3; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad4: keyCodes[count++] = UnityEngine.KeyCode.Keypad4; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad5: keyCodes[count++] = UnityEngine.KeyCode.Keypad5; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad6: keyCodes[count++] = UnityEngine.KeyCode.Keypad6; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad7: keyCodes[count++] = UnityEngine.KeyCode.Keypad7; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad8: keyCodes[count++] = UnityEngine.KeyCode.Keypad8; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad9: keyCodes[count++] = UnityEngine.KeyCode.Keypad9; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Multiply: keyCodes[count++] = UnityEngine.KeyCode.KeypadMultiply; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Add: keyCodes[count++] = UnityEngine.KeyCode.KeypadPlus; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Subtract: keyCodes[count++] = UnityEngine.KeyCode.KeypadMinus; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Decimal: keyCodes[count++] = UnityEngine.KeyCode.KeypadPeriod; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Divide: keyCodes[count++] = UnityEngine.KeyCode.KeypadDivide; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F1: keyCodes[count++] = UnityEngine.KeyCode.F1; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F2: keyCodes[count++] = UnityEngine.KeyCode.F2; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F3: keyCodes[count++] = UnityEngine.KeyCode.F3; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F4: keyCodes[count++] = UnityEngine.KeyCode.F4; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F5: keyCodes[count++] = UnityEngine.KeyCode.F5; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F6: keyCodes[count++] = UnityEngine.KeyCode.F6; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F7: keyCodes[count++] = UnityEngine.KeyCode.F7; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F8: keyCodes[count++] = UnityEngine.KeyCode.F8; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F9: keyCodes[count++] = UnityEngine.KeyCode.F9; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F10: keyCodes[count++] = UnityEngine.KeyCode.F10; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F11: keyCodes[count++] = UnityEngine.KeyCode.F11; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F12: keyCodes[count++] = UnityEngine.KeyCode.F12; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F13: keyCodes[count++] = UnityEngine.KeyCode.F13; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F14: keyCodes[count++] = UnityEngine.KeyCode.F14; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F15: keyCodes[count++] = UnityEngine.KeyCode.F15; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumLock: keyCodes[count++] = UnityEngine.KeyCode.Numlock; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Scroll: keyCodes[count++] = UnityEngine.KeyCode.ScrollLock; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.LShiftKey: keyCodes[count++] = UnityEngine.KeyCode.LeftShift; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.RShiftKey: keyCodes[count++] = UnityEngine.KeyCode.RightShift; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.LControlKey: keyCodes[count++] = UnityEngine.KeyCode.LeftControl; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.RControlKey: keyCodes[count++] = UnityEngine.KeyCode.RightControl; break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.LMenu: keyCodes[count++] = UnityEngine.KeyCode.LeftAlt; break;
            // Right Alt reports both AltGr and RightAlt. This is the only case that writes two
            // codes.
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.RMenu:
                keyCodes[count++] = UnityEngine.KeyCode.AltGr;
                keyCodes[count++] = UnityEngine.KeyCode.RightAlt;
                break;
            default:
                break;
        }
        return count;
    }

    /// <summary>
    /// Key flags for one update loop, indexed by position in Rewired.Consts._keyboardKeyValues.
    /// keyStates says whether each key is down. pressedThisFrame latches any up-to-down change
    /// until a per-frame clear, so a key pressed and released between two reads still shows as down
    /// for one read.
    /// </summary>
    private class LoopKeyState {
        private enum KeyPhase {
            Idle,
            Pressed,
            Released
        }
        private const int MaxKeyCodesPerEvent = 2;

        /// <summary>
        /// Shared by every instance; two entries is the most TranslateKeyCodes writes.
        /// </summary>
        private static readonly UnityEngine.KeyCode[] keyCodeBuffer = new UnityEngine.KeyCode[2];
        private readonly Rewired.UpdateLoopType updateLoop;
        private bool[] keyStates;
        private bool[] pressedThisFrame;
        /// <summary>
        /// absFrame of the last per-frame clear. It starts at 0, so in frame 0 the first clear
        /// request is skipped.
        /// </summary>
        private uint lastClearFrame;

        public LoopKeyState(Rewired.UpdateLoopType updateLoop) {
            this.updateLoop = updateLoop;
            keyStates = new bool[KeyCount];
            pressedThisFrame = new bool[KeyCount];
        }

        /// <summary>
        /// Applies one event to the flags of every Unity key code it translates to; for RMenu, both
        /// AltGr and RightAlt change.
        /// </summary>
        public void ProcessKeyEvent(RawKeyboardState keyEvent) {
            int count = KeyboardSource.TranslateKeyCodes(keyEvent, keyCodeBuffer);
            for (int i = 0; i < count; i++) {
                int keyValue = (int)keyCodeBuffer[i];
                // Values outside the table are skipped here; a value inside it whose slot holds -1
                // is not in Rewired.Consts._keyboardKeyValues and is skipped below.
                if (keyValue < 0 || keyValue >= KeyboardSource.keyValueToIndex.Length) continue;
                bool isDown;
                // Uses the same down rule as DispatchKeyEvent: KeyFirst and SystemKeyDown are
                // down, and every other state is up.
                switch (keyEvent.State) {
                    case Rewired.Libraries.SharpDX.RawInput.KeyState.KeyFirst: {
                        isDown = true;
                        break;
                    }
                    case Rewired.Libraries.SharpDX.RawInput.KeyState.SystemKeyDown: {
                        isDown = true;
                        break;
                    }
                    default: {
                        isDown = false;
                        break;
                    }
                }
                int index = KeyboardSource.keyValueToIndex[keyValue];
                if (index < 0) continue;
                bool wasDown = keyStates[index];
                keyStates[index] = isDown;
                // Only an up-to-down change latches, so a repeated KeyFirst for a key already down
                // does not. The latch survives a later release in the same frame.
                if (!wasDown && isDown) {
                    pressedThisFrame[index] = true;
                }
            }
        }

        public void CopyButtonValues(Rewired.ControllerDataUpdater dataUpdater) {
            bool[] values = dataUpdater.buttonValues;
            for (int i = 0; i < KeyCount; i++) {
                // Example: a key pressed and released since the last copy has keyStates false and
                // pressedThisFrame true, so its value is true.
                values[i] = keyStates[i] || pressedThisFrame[i];
            }
            // Clearing after the copy keeps presses latched later in this frame for the next copy.
            ClearPressesOncePerFrame();
        }

        public void Refresh() {
            ClearPressesOncePerFrame();
        }

        private void ClearPressesOncePerFrame() {
            // Whichever of CopyButtonValues and Refresh runs first in a frame does the clear;
            // later calls in that frame return here. Example: a copy in frame 10 clears and stores
            // 10, so OnUpdateEnded's Refresh in frame 10 keeps presses latched after the copy.
            if (lastClearFrame == Rewired.ReInput.absFrame) return;
            ClearPresses();
            lastClearFrame = Rewired.ReInput.absFrame;
        }

        /// <summary>
        /// Clears latched presses only; held keys stay down.
        /// </summary>
        public void ClearPresses() {
            System.Array.Clear(pressedThisFrame, 0, KeyCount);
        }

        /// <summary>
        /// Used when focus loss, a pause or Clear resets everything.
        /// </summary>
        public void ClearAll() {
            System.Array.Clear(keyStates, 0, KeyCount);
            System.Array.Clear(pressedThisFrame, 0, KeyCount);
        }
    }

    /// <summary>
    /// Maps a keyboard layout identifier to a table from OEM Keys value to Unity KeyCode. The 1033
    /// table is the fallback; the others list only the keys they change, and TryGetLayoutKeyCode
    /// looks up the remaining keys in 1033.
    /// </summary>
    static System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<int, UnityEngine.KeyCode>> layoutKeyMaps;

    /// <summary>
    /// Handle from the last GetKeyboardLayout result that was parsed; it starts as zero.
    /// </summary>
    private static System.IntPtr lastKeyboardLayout;
    /// <summary>
    /// Identifier found for lastKeyboardLayout; it is also the result when parsing fails.
    /// </summary>
    private static WindowsConstants.KeyboardIdentifier cachedKeyboardIdentifier = WindowsConstants.KeyboardIdentifier.United_States_English;
    /// <summary>
    /// Every KeyboardIdentifier value as an int, searched when a layout name is parsed.
    /// </summary>
    private static readonly int[] keyboardIdentifierValues = (int[])System.Enum.GetValues(typeof(WindowsConstants.KeyboardIdentifier));

    /// <summary>
    /// Each inner dictionary needs unique keys. A repeated key in one initializer throws while the
    /// static constructor runs.
    /// </summary>
    private static System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<int, UnityEngine.KeyCode>> CreateLayoutKeyMaps() {
        return new System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<int, UnityEngine.KeyCode>>()
        {
            // US English
            {
                1033, new System.Collections.Generic.Dictionary<int, UnityEngine.KeyCode>()
                {
                    { (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.OemQuotes, UnityEngine.KeyCode.Quote },
                    { (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.Oemcomma, UnityEngine.KeyCode.Comma },
                    { (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.OemMinus, UnityEngine.KeyCode.Minus },
                    { (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.OemPeriod, UnityEngine.KeyCode.Period },
                    { (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.OemQuestion, UnityEngine.KeyCode.Slash },
                    { (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.OemSemicolon, UnityEngine.KeyCode.Semicolon },
                    { (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.Oemplus, UnityEngine.KeyCode.Equals },
                    { (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.OemOpenBrackets, UnityEngine.KeyCode.LeftBracket },
                    { (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.OemPipe, UnityEngine.KeyCode.Backslash },
                    { (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.OemCloseBrackets, UnityEngine.KeyCode.RightBracket },
                    { (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.Oemtilde, UnityEngine.KeyCode.BackQuote },
                    { (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.Oem8, UnityEngine.KeyCode.BackQuote }
                }
            },
            // UK English
            {
                2057, new System.Collections.Generic.Dictionary<int, UnityEngine.KeyCode>()
                {
                    { (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.Oem8, UnityEngine.KeyCode.BackQuote },
                    { (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.Oemtilde, UnityEngine.KeyCode.Quote }
                }
            },
            // Welsh
            {
                1106, new System.Collections.Generic.Dictionary<int, UnityEngine.KeyCode>()
                {
                    { (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.Oem8, UnityEngine.KeyCode.BackQuote },
                    { (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.Oemtilde, UnityEngine.KeyCode.Quote }
                }
            },
            // German
            {
                1031, new System.Collections.Generic.Dictionary<int, UnityEngine.KeyCode>()
                {
                    { (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.OemOpenBrackets, UnityEngine.KeyCode.Backslash },
                    { (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.OemCloseBrackets, UnityEngine.KeyCode.BackQuote }
                }
            }
        };
    }

    /// <summary>
    /// Keys that TranslateKeyCodes treats as layout-dependent. IsOemKey only tests membership, so
    /// order and repeated values do not matter.
    /// </summary>
    private static int[] CreateOemKeyValues() {
        return new int[] {
            (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.Oem1,
            (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.Oem2,
            (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.Oem3,
            (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.Oem4,
            (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.Oem5,
            (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.Oem6,
            (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.Oem7,
            (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.Oem8,
            (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.Oem102,
            (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.OemBackslash,
            (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.OemClear,
            (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.OemCloseBrackets,
            (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.Oemcomma,
            (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.OemMinus,
            (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.OemOpenBrackets,
            (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.OemPeriod,
            (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.OemPipe,
            (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.Oemplus,
            (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.OemQuestion,
            (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.OemQuotes,
            (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.OemSemicolon,
            (int)Rewired.Libraries.SharpDX.Windows.Forms.Keys.Oemtilde,
        };
    }

    /// <summary>
    /// Set by the static constructor from CreateOemKeyValues.
    /// </summary>
    private static readonly int[] oemKeyValues;

    /// <summary>
    /// Returns the identifier of the calling thread's keyboard layout (GetKeyboardLayout(0) means
    /// the current thread), cached by layout handle.
    /// </summary>
    private static WindowsConstants.KeyboardIdentifier GetKeyboardIdentifier() {
        unsafe {
            System.IntPtr layout = NativeMethods.GetKeyboardLayout(0);
            if (layout == lastKeyboardLayout) return cachedKeyboardIdentifier;
            WindowsConstants.KeyboardIdentifier identifier = WindowsConstants.KeyboardIdentifier.United_States_English;
            {
                // 128 bytes hold 64 UTF-16 characters, more than a layout name needs; the name is
                // read back as a null-terminated Unicode string.
                byte* buffer = stackalloc byte[128];
                NativeMethods.GetKeyboardLayoutName((System.IntPtr)buffer);
                string name = System.Runtime.InteropServices.Marshal.PtrToStringUni((System.IntPtr)buffer);
                // The handle is cached before parsing, so a name that fails to parse is not
                // retried for this handle and keeps the United_States_English default.
                lastKeyboardLayout = layout;
                int value;
                // The name is hex text. Example: 00000409 parses to 0x409, which is 1033. A value
                // not among keyboardIdentifierValues leaves the default.
                if (int.TryParse(name, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out value)) {
                    int index = Rewired.Utils.ArrayTools.IndexOf(keyboardIdentifierValues, value);
                    if (index >= 0) identifier = (WindowsConstants.KeyboardIdentifier)keyboardIdentifierValues[index];
                }
            }
            cachedKeyboardIdentifier = identifier;
            return identifier;
        }
    }

    /// <summary>
    /// Looks in the layout's table, then in the 1033 table if the layout has no table or lacks the
    /// key. Example: for a layout whose identifier value is 1031, OemOpenBrackets gives Backslash
    /// from its table, while OemQuotes is not there and gives Quote from 1033.
    /// </summary>
    private static bool TryGetLayoutKeyCode(Rewired.Libraries.SharpDX.Windows.Forms.Keys key, WindowsConstants.KeyboardIdentifier layout, out UnityEngine.KeyCode keyCode) {
        keyCode = UnityEngine.KeyCode.None;
        System.Collections.Generic.Dictionary<int, UnityEngine.KeyCode> map;
        if (!layoutKeyMaps.TryGetValue((int)layout, out map)) {
            map = layoutKeyMaps[1033];
        }
        bool found = map.TryGetValue((int)key, out keyCode);
        if (!found && layout != WindowsConstants.KeyboardIdentifier.United_States_English) {
            map = layoutKeyMaps[1033];
            found = map.TryGetValue((int)key, out keyCode);
        }
        return found;
    }

    /// <summary>
    /// Linear search over oemKeyValues.
    /// </summary>
    private static bool IsOemKey(Rewired.Libraries.SharpDX.Windows.Forms.Keys key) {
        return Rewired.Utils.ArrayTools.Contains(oemKeyValues, (int)key);
    }
}
