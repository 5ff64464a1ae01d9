/*
 * Feeds Windows keyboard input into Rewired. Raw key events enter through ProcessRawEvent, which
 * splits the generic Shift, Control and Menu codes into left and right keys, records each key's
 * down state in a 256-entry table and passes the event to one KeyboardLoopData per configured
 * update loop. On each call, Update selects the current loop, polls the full Windows keyboard
 * state and sends a synthetic press or release for any key that disagrees with that table, which
 * corrects missed events. MapKeyCodes turns a Windows key into Unity KeyCodes, and a static
 * reverse table turns each KeyCode into a button index. UpdateInputData copies the current loop's
 * buttons out, focus and pause events clear state, and one lock object guards all mutable key
 * state.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils;
using Rewired.Interfaces;

internal class KeyboardSource : IDisposable, IUnifiedKeyboardSource
{
    /// <summary>
    /// Reused for every synthetic event built in Update, so resyncing allocates nothing; each use
    /// overwrites all of its fields, and ProcessRawEvent may still change its Key.
    /// </summary>
    private readonly KeyboardInputEvent _resyncEvent = new KeyboardInputEvent();

    /// <summary>
    /// Guards _keyStates and all loop data. Update holds it while calling ProcessRawEvent, which
    /// takes it again; this works because a C# lock can be re-entered by the thread that already
    /// holds it.
    /// </summary>
    private readonly object _lock = new object();

    /// <summary>
    /// Holds one KeyboardLoopData per configured update loop. Update chooses the current one, and
    /// ProcessRawEvent writes to all of them.
    /// </summary>
    private UpdateLoopDataSet<KeyboardLoopData> _loopDataSet;

    /// <summary>
    /// Refreshed in Update and in the focus and pause handlers. While it is false, ProcessRawEvent
    /// drops every event, synthetic ones included.
    /// </summary>
    private bool _isInputAllowed;

    /// <summary>
    /// Starts at 0, so the first RefreshLoadLevel call in the constructor returns the whole new
    /// level as its delta.
    /// </summary>
    private int _loadLevel;

    /// <summary>
    /// Holds the last known down state for each Windows key code, indexed by the key's numeric
    /// value, so any key reaching the state update must be below 256. Only ProcessRawEvent writes
    /// this table; Update reads it for its comparison.
    /// </summary>
    private bool[] _keyStates = new bool[256];

    /// <summary>
    /// Builds the loop data, reads whether keyboard input is allowed and subscribes to four ReInput
    /// events, each of which ReleaseResources unsubscribes.
    /// </summary>
    public KeyboardSource(Rewired.Config.UpdateLoopSetting updateLoopSetting)
    {
        // Runs before the loop data exists because it only touches _loadLevel; its returned delta
        // is not needed here.
        RefreshLoadLevel();
        _loopDataSet = new UpdateLoopDataSet<KeyboardLoopData>(updateLoopSetting);

        // Populate by update loop
        using(var tempList = TempListPool.GetTList<UpdateLoopType>(3)) {
            List<UpdateLoopType> updateLoops = tempList.list;
            // Fills the list with the loop types named in the setting; slot i of the data set then
            // gets the loop type at list position i.
            Rewired.EnumConverter.ToUpdateLoopTypes(updateLoopSetting, updateLoops);
            for(int i = 0; i < updateLoops.Count; i++) {
                _loopDataSet[i] = new KeyboardLoopData(updateLoops[i]);
            }
        }

        _isInputAllowed = Rewired.ReInput.IsInputAllowed(ControllerType.Keyboard);
        Rewired.ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        Rewired.ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        Rewired.ReInput.UpdateEndedEvent += OnUpdateEnded;
        Rewired.ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
    }

    /// <summary>
    /// Selects the loop that UpdateInputData will read, then polls all 256 key states. For each key
    /// whose down bit disagrees with _keyStates, it sends a synthetic KeyFirst or KeyUp event
    /// through ProcessRawEvent, which updates _keyStates so the same key is not sent again next
    /// call. Example: a release that was never delivered leaves _keyStates[i] true while the poll
    /// shows bit 128 clear, so exactly one KeyUp is sent for that key.
    /// </summary>
    public unsafe void Update(UpdateLoopType updateLoop)
    {
        // Sets which loop _loopDataSet.Current returns until the next call.
        _loopDataSet.SetUpdateLoop(updateLoop);
        // Refreshed before resyncing because ProcessRawEvent discards everything while input is
        // not allowed. In that case _keyStates stays as it was, and the mismatch is retried on a
        // later Update.
        _isInputAllowed = Rewired.ReInput.IsInputAllowed(ControllerType.Keyboard);

        // Send events for keys whose current state differs from the last known state
        lock(_lock) {
            try {
                // One byte per Windows key code, allocated on the stack so polling allocates no
                // heap memory.
                byte* keyboardState = stackalloc byte[256];
                // If the poll fails, no events are sent on this call.
                if(!NativeKeyboard.GetKeyboardState((IntPtr)keyboardState)) return;
                for(int i = 0; i < 256; i++) {
                    // Mouse buttons and the generic Shift, Control and Menu codes are skipped. The
                    // loop still reaches the left and right variants of those modifiers, which
                    // ProcessRawEvent passes through unchanged, so each physical modifier is
                    // resynced once under its sided code.
                    switch((Rewired.Libraries.SharpDX.Windows.Forms.Keys)i) {
                        case Rewired.Libraries.SharpDX.Windows.Forms.Keys.LButton:
                        case Rewired.Libraries.SharpDX.Windows.Forms.Keys.RButton:
                        case Rewired.Libraries.SharpDX.Windows.Forms.Keys.MButton:
                        case Rewired.Libraries.SharpDX.Windows.Forms.Keys.XButton1:
                        case Rewired.Libraries.SharpDX.Windows.Forms.Keys.XButton2:
                        case Rewired.Libraries.SharpDX.Windows.Forms.Keys.ShiftKey:
                        case Rewired.Libraries.SharpDX.Windows.Forms.Keys.ControlKey:
                        case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Menu:
                            continue;
                    }

                    // Bit 128 is the high bit of the byte, and it is read as held down; the low
                    // bits are ignored.
                    bool isDown = (keyboardState[i] & 128) != 0;
                    if(isDown) {
                        // Already recorded as down, so there is nothing to send.
                        if(_keyStates[i]) continue;
                        // Builds a synthetic event with no device handle and a zero make code.
                        // KeyFirst is one of the two states that both ProcessRawEvent and
                        // ApplyRawEvent count as down.
                        _resyncEvent.AssignEventId();
                        _resyncEvent.Timestamp = Rewired.ReInput.realTime;
                        _resyncEvent.DeviceHandle = IntPtr.Zero;
                        _resyncEvent.Key = (Rewired.Libraries.SharpDX.Windows.Forms.Keys)i;
                        _resyncEvent.MakeCode = 0;
                        _resyncEvent.ScanCodeFlags = Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags.Make;
                        _resyncEvent.State = Rewired.Libraries.SharpDX.RawInput.KeyState.KeyFirst;
                        _resyncEvent.Usage = 0;
                        ProcessRawEvent(_resyncEvent);
                    } else {
                        // Already recorded as up, so there is nothing to send.
                        if(!_keyStates[i]) continue;
                        _resyncEvent.AssignEventId();
                        _resyncEvent.Timestamp = Rewired.ReInput.realTime;
                        _resyncEvent.DeviceHandle = IntPtr.Zero;
                        _resyncEvent.Key = (Rewired.Libraries.SharpDX.Windows.Forms.Keys)i;
                        _resyncEvent.MakeCode = 0;
                        // KeyUp falls into the default branch of ApplyRawEvent and therefore
                        // counts as a release.
                        _resyncEvent.ScanCodeFlags = Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags.Break;
                        _resyncEvent.State = Rewired.Libraries.SharpDX.RawInput.KeyState.KeyUp;
                        _resyncEvent.Usage = 0;
                        ProcessRawEvent(_resyncEvent);
                    }
                }
            } catch {
            }
        }
    }


    /// <summary>
    /// Shared entry point for raw events from outside and for synthetic events from Update. It
    /// rewrites inputEvent.Key in place for the generic modifier codes, sometimes recursing once
    /// per side, then records the down state and hands the event to every update loop. The caller's
    /// event object is changed by this call.
    /// </summary>
    public void ProcessRawEvent(KeyboardInputEvent inputEvent)
    {
        // Checked before any work, so no state changes while input is blocked.
        if(!_isInputAllowed) return;

        switch(inputEvent.Key) {
            // The make code is mapped back to a key. If that yields a sided Shift, the event
            // continues with it; otherwise the side is worked out from the Windows key states
            // below.
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.ShiftKey: {
                // Resolve the generic shift key into the left or right shift key
                inputEvent.Key = (Rewired.Libraries.SharpDX.Windows.Forms.Keys)NativeKeyboard.MapVirtualKey((uint)inputEvent.MakeCode, KeyboardLayouts.ScanCodeToVirtualKeyEx);
                // The break keeps the sided Shift as the key and goes straight to the state
                // update.
                if(inputEvent.Key == Rewired.Libraries.SharpDX.Windows.Forms.Keys.LShiftKey || inputEvent.Key == Rewired.Libraries.SharpDX.Windows.Forms.Keys.RShiftKey) break;

                var state = inputEvent.State;
                // Here KeyLast also counts as a press, unlike in the state update below and in
                // ApplyRawEvent.
                bool isDown = state == Rewired.Libraries.SharpDX.RawInput.KeyState.KeyFirst ||
                              state == Rewired.Libraries.SharpDX.RawInput.KeyState.SystemKeyDown ||
                              state == Rewired.Libraries.SharpDX.RawInput.KeyState.KeyLast;
                // The high bit (32768) of each 16-bit result is read as down. These synchronous
                // states are only used by the release path below.
                bool leftDown = (NativeKeyboard.GetKeyState(160) & 32768) != 0;
                bool rightDown = (NativeKeyboard.GetKeyState(161) & 32768) != 0;

                if(isDown) {
                    // Send a press for each shift key that is currently held
                    bool leftHeld = (NativeKeyboard.GetAsyncKeyState(160) & 32768) != 0;
                    bool rightHeld = (NativeKeyboard.GetAsyncKeyState(161) & 32768) != 0;
                    // For a press, the asynchronous states decide. Each side currently held gets
                    // its own recursive call with the sided key, which then takes the normal path;
                    // if neither side is held, the press is dropped.
                    if(leftHeld) {
                        inputEvent.Key = Rewired.Libraries.SharpDX.Windows.Forms.Keys.LShiftKey;
                        ProcessRawEvent(inputEvent);
                    }
                    if(rightHeld) {
                        inputEvent.Key = Rewired.Libraries.SharpDX.Windows.Forms.Keys.RShiftKey;
                        ProcessRawEvent(inputEvent);
                    }
                    // Returning keeps the generic Shift key out of the state update.
                    return;
                }

                // Both sides are still down, so this release belongs to neither and nothing
                // changes.
                if(leftDown && rightDown) return;
                // Exactly one side is still down, so the release is assigned to the other side and
                // falls through to the normal state update.
                if(leftDown) {
                    inputEvent.Key = Rewired.Libraries.SharpDX.Windows.Forms.Keys.RShiftKey;
                } else if(rightDown) {
                    inputEvent.Key = Rewired.Libraries.SharpDX.Windows.Forms.Keys.LShiftKey;
                } else {
                    // Neither shift key is reported as held, release both
                    inputEvent.Key = Rewired.Libraries.SharpDX.Windows.Forms.Keys.LShiftKey;
                    // Recursive releases for both sides clear each side's state. The return then
                    // stops the event, still set to RShiftKey, from being applied a second time.
                    ProcessRawEvent(inputEvent);
                    inputEvent.Key = Rewired.Libraries.SharpDX.Windows.Forms.Keys.RShiftKey;
                    ProcessRawEvent(inputEvent);
                    return;
                }
                break;
            }

            // The make code must map to a sided Control key, or the event is dropped. The side
            // itself is then chosen by the E0 flag rather than by the mapped key.
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.ControlKey: {
                var mappedKey = (Rewired.Libraries.SharpDX.Windows.Forms.Keys)NativeKeyboard.MapVirtualKey((uint)inputEvent.MakeCode, KeyboardLayouts.ScanCodeToVirtualKeyEx);
                if(mappedKey != Rewired.Libraries.SharpDX.Windows.Forms.Keys.LControlKey && mappedKey != Rewired.Libraries.SharpDX.Windows.Forms.Keys.RControlKey) return;
                // The extended flag marks the right control key
                inputEvent.Key = (inputEvent.ScanCodeFlags & Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags.E0) != 0 ?
                    Rewired.Libraries.SharpDX.Windows.Forms.Keys.RControlKey :
                    Rewired.Libraries.SharpDX.Windows.Forms.Keys.LControlKey;
                break;
            }

            // Unlike the Control case, the make code is not checked, so every generic Menu event
            // is kept.
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Menu:
                // The extended flag marks the right alt key
                inputEvent.Key = (inputEvent.ScanCodeFlags & Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags.E0) != 0 ?
                    Rewired.Libraries.SharpDX.Windows.Forms.Keys.RMenu :
                    Rewired.Libraries.SharpDX.Windows.Forms.Keys.LMenu;
                break;
        }

        // Recording and dispatching happen under the lock, so Update's comparison and the loop
        // data stay consistent with each other.
        lock(_lock) {
            // Update last state
            var keyState = inputEvent.State;
            // Only KeyFirst and SystemKeyDown count as down; any other state records the key as
            // up.
            _keyStates[(int)inputEvent.Key] = keyState == Rewired.Libraries.SharpDX.RawInput.KeyState.KeyFirst ||
                                              keyState == Rewired.Libraries.SharpDX.RawInput.KeyState.SystemKeyDown;

            // Send to subscribers
            var count = _loopDataSet.Count;
            // Every loop receives the event, not only the current one, so each loop keeps its own
            // pressed-this-frame flags.
            for(int i = 0; i < count; i++) {
                _loopDataSet[i].ApplyRawEvent(inputEvent);
            }
        }
    }

    #region Event Handlers

    /// <summary>
    /// Ignores its argument and clears all loop data.
    /// </summary>
    public void ResetOnPause(bool focusStatus)
    {
        Clear();
    }

    /// <summary>
    /// Ignores its argument and clears all loop data only when the refreshed load level is lower
    /// than before. Example: at level 2, a new level of 1 gives a delta of -1, so Clear runs;
    /// moving from 1 to 2 gives +1 and keeps state.
    /// </summary>
    public void ResyncKeyStates(bool state)
    {
        int loadLevelDelta = RefreshLoadLevel();
        if(loadLevelDelta < 0) {
            Clear();
        }
    }

    /// <summary>
    /// Returns the new level minus the old one. When TryGetLoadLevel fails, the level is set to 1.
    /// </summary>
    private int RefreshLoadLevel()
    {
        int previousLoadLevel = _loadLevel;
        int loadLevel;
        if(WindowsInputSource.TryGetLoadLevel(LoadLevel.Medium, out loadLevel)) {
            _loadLevel = loadLevel;
        } else {
            _loadLevel = 1;
        }
        return _loadLevel - previousLoadLevel;
    }

    /// <summary>
    /// Clears data only when focus is lost and input is then disallowed. Gaining focus, or losing
    /// it while input stays allowed, leaves held keys in place.
    /// </summary>
    private void OnApplicationFocusChanged(bool focusStatus)
    {
        _isInputAllowed = Rewired.ReInput.IsInputAllowed(ControllerType.Keyboard);
        if(!focusStatus && !_isInputAllowed) {
            ClearAllData();
        }
    }


    private void OnEditorPauseChanged(bool pauseStatus)
    {
    }


    /// <summary>
    /// Example: with Update alone as the update loop setting, the bitwise AND with FixedUpdate is 0
    /// and the method returns. With both Update and FixedUpdate set, only the fixed update slot's
    /// pressed flags are cleared, leaving held keys and the other loops untouched.
    /// </summary>
    private void OnTimeScalePauseChanged(bool timeScalePaused)
    {
        // If not fixedUpdate is being used, return. No need to clear the state.
        if(((int)Rewired.ReInput.configVars.updateLoop & (int)Rewired.Config.UpdateLoopSetting.FixedUpdate) == 0) return;
        // The allowed flag is refreshed here as well, before the pressed flags are cleared.
        _isInputAllowed = Rewired.ReInput.IsInputAllowed(ControllerType.Keyboard);
        // Clear the data for this update loop
        lock(_lock) _loopDataSet[_loopDataSet.fixedUpdateSetIndex].ClearPressedThisFrame();
    }


    /// <summary>
    /// Runs when an update loop ends and clears that loop's pressed flags at most once per absolute
    /// frame. It shares that once-per-frame guard with CopyToButtonValues.
    /// </summary>
    private void OnUpdateEnded(UpdateLoopType updateLoop)
    {
        lock(_lock) _loopDataSet.Get(updateLoop).RefreshPressedStates();
    }

    /// <summary>
    /// Resets held and pressed flags in every loop. _keyStates is not cleared, so a key still
    /// physically held reads as up in the loops until it is released and pressed again.
    /// </summary>
    private void ClearAllData()
    {
        lock(_lock) {
            int count = _loopDataSet.Count;
            for(int i = 0; i < count; i++) {
                _loopDataSet[i].ResetFrameState();
            }
        }
    }

    #endregion

    #region IUnifiedKeyboardSource

    /// <summary>
    /// Built lazily by hardwareMap on first read and reused afterwards.
    /// </summary>
    private HardwareControllerMap_Game _hardwareMap;

    public InputSource inputSource { get { return InputSource.Windows; } }
    /// <summary>
    /// The first read creates the map; later reads return the same instance.
    /// </summary>
    public HardwareControllerMap_Game hardwareMap { get { return _hardwareMap == null ? _hardwareMap = CreateHardwareMap() : _hardwareMap; } }
    /// <summary>
    /// Matches the length of every loop's arrays and of the map's element list.
    /// </summary>
    public int buttonCount { get { return Consts.keyboardKeyCount; } }
    public Controller.Extension controllerExtension { get { return null; } }

    /// <summary>
    /// Reads whichever loop Update last selected. The copy also clears that loop's pressed flags
    /// once per frame.
    /// </summary>
    public void UpdateInputData(ControllerDataUpdater dataUpdater)
    {
        lock(_lock) _loopDataSet.Current.CopyToButtonValues(dataUpdater);
    }
    /// <summary>
    /// Resets held and pressed flags in every loop through ClearAllData.
    /// </summary>
    public void Clear()
    {
        ClearAllData();
    }

    /// <summary>
    /// Creates one button element per keyboard key, with its id equal to its position and its name
    /// taken from Consts.keyboardKeyNames. All axis arrays are empty, so the map holds buttons
    /// only.
    /// </summary>
    private static HardwareControllerMap_Game CreateHardwareMap()
    {

        ControllerElementIdentifier[] elementIdentifiers = new ControllerElementIdentifier[Consts.keyboardKeyCount];
        for(int i = 0; i < elementIdentifiers.Length; i++) elementIdentifiers[i] = new ControllerElementIdentifier(i, Consts.keyboardKeyNames[i], Consts.keyboardKeyNames[i], string.Empty, ControllerElementType.Button, true);

        int[] buttonElementIds = new int[Consts.keyboardKeyCount];
        for(int i = 0; i < Consts.keyboardKeyCount; i++) buttonElementIds[i] = elementIdentifiers[i].id;

        var buttonInfos = new Rewired.Data.Mapping.HardwareButtonInfo[Consts.keyboardKeyCount];
        for(int i = 0; i < Consts.keyboardKeyCount; i++) buttonInfos[i] = new Rewired.Data.Mapping.HardwareButtonInfo();

        return new HardwareControllerMap_Game("Keyboard", default(HardwareControllerMapIdentifier), elementIdentifiers, buttonElementIds,
            new int[0], new AxisCalibrationData[0], new AxisRange[0], new Rewired.Data.Mapping.HardwareAxisInfo[0], buttonInfos, null);
    }

    #endregion

    #region IDisposable Support

    /// <summary>
    /// Lets ReleaseResources unsubscribe only once; later calls from Dispose or the finalizer
    /// return immediately.
    /// </summary>
    private bool _disposed = false;



    /// <summary>
    /// Unsubscribes the events and tells the garbage collector the finalizer no longer needs to
    /// run.
    /// </summary>
    public void Dispose()
    {
        ReleaseResources( true );
        GC.SuppressFinalize( this );
    }

    /// <summary>
    /// Runs only if Dispose was not called, and performs the same unsubscription.
    /// </summary>
    ~KeyboardSource() { ReleaseResources( false ); }

    /// <summary>
    /// The disposing argument is not read, so both paths do the same work.
    /// </summary>
    protected virtual void ReleaseResources( bool disposing )
    {
        if(_disposed) return;
        Rewired.ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        Rewired.ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        Rewired.ReInput.UpdateEndedEvent -= OnUpdateEnded;
        Rewired.ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;
        _disposed = true;
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Writes the Unity KeyCodes for one Windows key into keyCodes and returns how many were
    /// written: 0 or 1 for most keys, and 2 for the right Menu key, so the buffer needs at least
    /// two slots. Layout-dependent punctuation keys go through the layout tables. All other keys
    /// use the fixed switch, where a key with no case, or with an empty case, yields 0.
    /// </summary>
    public static int MapKeyCodes(KeyboardInputEvent inputEvent, KeyCode[] keyCodes)
    {
        var key = inputEvent.Key;
        var count = 0;
        // Only the layout path below uses this identifier.
        var keyboardIdentifier = GetKeyboardIdentifier();
        NativeKeyboard.MapVirtualKey((uint)inputEvent.Key, KeyboardLayouts.VirtualKeyToChar);

        // Layout-dependent keys never reach the switch. Example: key 226 is in the dependent list
        // but in no layout table, so it returns 0.
        if(IsLayoutDependentKey(key)) {
            KeyCode layoutKeyCode;
            if(TryGetLayoutKeyCode(key, keyboardIdentifier, out layoutKeyCode)) keyCodes[count++] = layoutKeyCode;
            return count;
        }

        switch(key) {
            default: // Ignore
                break;

            // None maps to KeyCode.None, which ApplyRawEvent looks up in the reverse table like
            // any other code.
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.None:
                keyCodes[count++] = KeyCode.None;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Back:
                keyCodes[count++] = KeyCode.Backspace;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Tab:
                keyCodes[count++] = KeyCode.Tab;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Return:
                // The extended flag marks the keypad enter key
                if((inputEvent.ScanCodeFlags & Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags.E0) != 0) keyCodes[count++] = KeyCode.KeypadEnter;
                else keyCodes[count++] = KeyCode.Return;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Pause:
                keyCodes[count++] = KeyCode.Pause;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Capital:
                keyCodes[count++] = KeyCode.CapsLock;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Escape:
                keyCodes[count++] = KeyCode.Escape;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Space:
                keyCodes[count++] = KeyCode.Space;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Prior:
                keyCodes[count++] = KeyCode.PageUp;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Next:
                keyCodes[count++] = KeyCode.PageDown;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.End:
                keyCodes[count++] = KeyCode.End;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Home:
                keyCodes[count++] = KeyCode.Home;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Left:
                keyCodes[count++] = KeyCode.LeftArrow;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Up:
                keyCodes[count++] = KeyCode.UpArrow;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Right:
                keyCodes[count++] = KeyCode.RightArrow;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Down:
                keyCodes[count++] = KeyCode.DownArrow;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Select:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Print:
                keyCodes[count++] = KeyCode.Print;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Execute:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Snapshot:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Insert:
                keyCodes[count++] = KeyCode.Insert;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Delete:
                keyCodes[count++] = KeyCode.Delete;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Help:
                keyCodes[count++] = KeyCode.Help;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D0:
                keyCodes[count++] = KeyCode.Alpha0;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D1:
                keyCodes[count++] = KeyCode.Alpha1;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D2:
                keyCodes[count++] = KeyCode.Alpha2;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D3:
                keyCodes[count++] = KeyCode.Alpha3;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D4:
                keyCodes[count++] = KeyCode.Alpha4;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D5:
                keyCodes[count++] = KeyCode.Alpha5;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D6:
                keyCodes[count++] = KeyCode.Alpha6;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D7:
                keyCodes[count++] = KeyCode.Alpha7;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D8:
                keyCodes[count++] = KeyCode.Alpha8;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D9:
                keyCodes[count++] = KeyCode.Alpha9;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.A:
                keyCodes[count++] = KeyCode.A;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.B:
                keyCodes[count++] = KeyCode.B;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.C:
                keyCodes[count++] = KeyCode.C;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D:
                keyCodes[count++] = KeyCode.D;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.E:
                keyCodes[count++] = KeyCode.E;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F:
                keyCodes[count++] = KeyCode.F;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.G:
                keyCodes[count++] = KeyCode.G;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.H:
                keyCodes[count++] = KeyCode.H;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.I:
                keyCodes[count++] = KeyCode.I;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.J:
                keyCodes[count++] = KeyCode.J;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.K:
                keyCodes[count++] = KeyCode.K;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.L:
                keyCodes[count++] = KeyCode.L;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.M:
                keyCodes[count++] = KeyCode.M;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.N:
                keyCodes[count++] = KeyCode.N;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.O:
                keyCodes[count++] = KeyCode.O;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.P:
                keyCodes[count++] = KeyCode.P;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Q:
                keyCodes[count++] = KeyCode.Q;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.R:
                keyCodes[count++] = KeyCode.R;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.S:
                keyCodes[count++] = KeyCode.S;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.T:
                keyCodes[count++] = KeyCode.T;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.U:
                keyCodes[count++] = KeyCode.U;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.V:
                keyCodes[count++] = KeyCode.V;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.W:
                keyCodes[count++] = KeyCode.W;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.X:
                keyCodes[count++] = KeyCode.X;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Y:
                keyCodes[count++] = KeyCode.Y;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Z:
                keyCodes[count++] = KeyCode.Z;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.LWin:
                keyCodes[count++] = KeyCode.LeftCommand;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.RWin:
                keyCodes[count++] = KeyCode.RightCommand;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Apps:
                keyCodes[count++] = KeyCode.Menu;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad0:
                keyCodes[count++] = KeyCode.Keypad0;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad1:
                keyCodes[count++] = KeyCode.Keypad1;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad2:
                keyCodes[count++] = KeyCode.Keypad2;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad3:
                keyCodes[count++] = KeyCode.Keypad3;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad4:
                keyCodes[count++] = KeyCode.Keypad4;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad5:
                keyCodes[count++] = KeyCode.Keypad5;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad6:
                keyCodes[count++] = KeyCode.Keypad6;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad7:
                keyCodes[count++] = KeyCode.Keypad7;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad8:
                keyCodes[count++] = KeyCode.Keypad8;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad9:
                keyCodes[count++] = KeyCode.Keypad9;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Multiply:
                keyCodes[count++] = KeyCode.KeypadMultiply;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Add:
                keyCodes[count++] = KeyCode.KeypadPlus;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Separator:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Subtract:
                keyCodes[count++] = KeyCode.KeypadMinus;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Decimal:
                keyCodes[count++] = KeyCode.KeypadPeriod;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Divide:
                keyCodes[count++] = KeyCode.KeypadDivide;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F1:
                keyCodes[count++] = KeyCode.F1;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F2:
                keyCodes[count++] = KeyCode.F2;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F3:
                keyCodes[count++] = KeyCode.F3;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F4:
                keyCodes[count++] = KeyCode.F4;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F5:
                keyCodes[count++] = KeyCode.F5;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F6:
                keyCodes[count++] = KeyCode.F6;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F7:
                keyCodes[count++] = KeyCode.F7;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F8:
                keyCodes[count++] = KeyCode.F8;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F9:
                keyCodes[count++] = KeyCode.F9;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F10:
                keyCodes[count++] = KeyCode.F10;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F11:
                keyCodes[count++] = KeyCode.F11;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F12:
                keyCodes[count++] = KeyCode.F12;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F13:
                keyCodes[count++] = KeyCode.F13;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F14:
                keyCodes[count++] = KeyCode.F14;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F15:
                keyCodes[count++] = KeyCode.F15;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumLock:
                keyCodes[count++] = KeyCode.Numlock;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Scroll:
                keyCodes[count++] = KeyCode.ScrollLock;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.LShiftKey:
                keyCodes[count++] = KeyCode.LeftShift;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.RShiftKey:
                keyCodes[count++] = KeyCode.RightShift;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.LControlKey:
                keyCodes[count++] = KeyCode.LeftControl;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.RControlKey:
                keyCodes[count++] = KeyCode.RightControl;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.LMenu:
                keyCodes[count++] = KeyCode.LeftAlt;
                break;

            // Both AltGr and RightAlt are reported for the right Menu key, so both buttons follow
            // it; this is the only case that writes two codes.
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.RMenu:
                keyCodes[count++] = KeyCode.AltGr;
                keyCodes[count++] = KeyCode.RightAlt;
                break;

            #region Ignore These

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.RButton:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Cancel:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.MButton:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.XButton1:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.XButton2:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.LineFeed:

                break;

            // Although it sits inside the ignore region, Clear does produce a code, unlike its
            // neighbours.
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Clear:
                keyCodes[count++] = KeyCode.Clear;
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.KanaMode:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.JunjaMode:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.FinalMode:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.HanjaMode:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.IMEConvert:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.IMENonconvert:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.IMEAccept:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.IMEModeChange:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Sleep:
                break;

            #endregion

            // F16 through F24 produce no code, while F1 through F15 do.
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F16:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F17:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F18:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F19:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F20:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F21:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F22:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F23:
                break;

            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F24:
                break;
        }

        return count;
    }

    /// <summary>
    /// A static cache shared by all instances: the last layout handle seen and the identifier
    /// derived from it. The identifier starts as United_States_English.
    /// </summary>
    private static IntPtr s_lastKeyboardLayout = IntPtr.Zero;
    private static KeyboardLayouts.KeyboardIdentifier s_lastKeyboardIdentifier = KeyboardLayouts.KeyboardIdentifier.United_States_English;
    /// <summary>
    /// Returns the identifier for the handle from GetKeyboardLayout(0), re-reading the layout name
    /// only when that handle changes. The name is parsed as hexadecimal and accepted only if it
    /// equals a KeyboardIdentifier value. A name that does not parse, or parses to a value outside
    /// the enum, gives United_States_English.
    /// </summary>
    private static unsafe KeyboardLayouts.KeyboardIdentifier GetKeyboardIdentifier()
    {
        IntPtr layoutHandle = NativeKeyboard.GetKeyboardLayout(0);
        if(layoutHandle == s_lastKeyboardLayout) return s_lastKeyboardIdentifier;
        KeyboardLayouts.KeyboardIdentifier identifier = KeyboardLayouts.KeyboardIdentifier.United_States_English;
        // 128 bytes hold 64 UTF-16 characters; PtrToStringUni reads up to the first null.
        byte* nameBuffer = stackalloc byte[128];
        NativeKeyboard.GetKeyboardLayoutName((IntPtr)nameBuffer);
        int layoutId;
        if(int.TryParse( Marshal.PtrToStringUni( (IntPtr)nameBuffer ), System.Globalization.NumberStyles.HexNumber, (System.IFormatProvider)System.Globalization.CultureInfo.InvariantCulture, out layoutId )) {
            int index = ArrayTools.IndexOf( s_keyboardIdentifierValues, layoutId );
            if(index >= 0) identifier = (KeyboardLayouts.KeyboardIdentifier)s_keyboardIdentifierValues[index];
        }
        // The result is cached even when parsing failed, so the same handle is not parsed again on
        // every event.
        s_lastKeyboardLayout = layoutHandle;
        s_lastKeyboardIdentifier = identifier;
        return identifier;
    }


    #region US_ENGLISH MAPPINGS

    /// <summary>
    /// Reverse table from a KeyCode's numeric value to its position in Consts._keyboardKeyValues,
    /// which is the button index used by the loop arrays. An entry of -1 marks a value that is not
    /// a keyboard key.
    /// </summary>
    private static readonly int[] s_keyCodeToIndex;
    /// <summary>
    /// Every numeric value of the KeyboardIdentifier enum, searched when a layout name is resolved.
    /// </summary>
    private static readonly int[] s_keyboardIdentifierValues;
    private static readonly int s_maxKeyCodeValue;
    /// <summary>
    /// Maps a layout id to a table of Windows key values and KeyCodes. The 1033 table is the
    /// fallback for unknown layouts and missing keys, so it must be present.
    /// </summary>
    private static Dictionary<int, Dictionary<int, KeyCode>> s_layoutKeyMappings;

    /// <summary>
    /// Builds every static lookup table once, before first use by any instance or by MapKeyCodes.
    /// </summary>
    static KeyboardSource() // Calculate values when cctor is called
    {

        // The cast to int[] works because the enum's values are stored as int.
        s_keyboardIdentifierValues = (int[])(Enum.GetValues( typeof( KeyboardLayouts.KeyboardIdentifier ) ));

        s_layoutKeyMappings = new Dictionary<int, Dictionary<int, KeyCode>>();
        // United States English
        s_layoutKeyMappings.Add( 1033, new Dictionary<int, KeyCode>() { { 222, KeyCode.Quote },
                                                                        { 188, KeyCode.Comma},
                                                                        { 189, KeyCode.Minus},
                                                                        { 190, KeyCode.Period},
                                                                        { 191, KeyCode.Slash},

                                                                        { 186, KeyCode.Semicolon},
                                                                        { 187, KeyCode.Equals},
                                                                        { 219, KeyCode.LeftBracket},
                                                                        { 220, KeyCode.Backslash},
                                                                        { 221, KeyCode.RightBracket},
                                                                        { 192, KeyCode.BackQuote},
                                                                        { 223, KeyCode.BackQuote}
                                                                      } );

        // Welsh
        s_layoutKeyMappings.Add( 1106, new Dictionary<int, KeyCode>() { {223,KeyCode.BackQuote},
                                                                         {192, KeyCode.Quote}
                                                                       } );

        // English United Kingdom
        s_layoutKeyMappings.Add( 2057, new Dictionary<int, KeyCode>() { {223,KeyCode.BackQuote},
                                                                         {192, KeyCode.Quote}
                                                                       } );

        // German
        s_layoutKeyMappings.Add( 1031, new Dictionary<int, KeyCode>() { {219,KeyCode.Backslash},
                                                                       {221, KeyCode.BackQuote},

                                                                     } );

        // These are the keys MapKeyCodes sends through the layout tables. Only membership is
        // tested, so order and repeats have no effect.
        s_layoutDependentKeys = new[]{
                                                186,
                                                191,
                                                192,
                                                219,
                                                220,
                                                221,
                                                222,
                                                223,

                                                188,
                                                189,
                                                219,
                                                190,
                                                220,
                                                187,
                                                191,
                                                222,
                                                186,
                                                192,
                                                226,
                                                226,
                                                223,
                                                221,
                                                254,
                                                222,
                                           };

        // A key's position in this array becomes its button index.
        int[] keyValues = Consts._keyboardKeyValues;

        // The table size is the largest value plus one, so every listed value is a valid index.
        s_maxKeyCodeValue = 0;
        int keyValueCount = keyValues.Length;
        for(int i = 0; i < keyValueCount; i++) {
            if(keyValues[i] > s_maxKeyCodeValue) s_maxKeyCodeValue = keyValues[i];
        }
        // Example: values {8, 9, 13} give a 14-entry table with [8]=0, [9]=1, [13]=2 and -1
        // everywhere else. If a value appeared twice, its later position would win.
        s_keyCodeToIndex = new int[s_maxKeyCodeValue + 1];
#pragma warning disable 618
        // Filled with -1 first so that unlisted values can be recognised; ApplyRawEvent skips
        // them.
        ArrayTools.Fill( s_keyCodeToIndex, -1 );
        for(int i = 0; i < keyValueCount; i++) {
            s_keyCodeToIndex[keyValues[i]] = i;
        }
#pragma warning restore 618
    }

    /// <summary>
    /// Looks the key up in the current layout's table, falling back to the 1033 table when the
    /// layout has no table or its table lacks the key. Example: on layout 1031, key 222 is missing
    /// from that table, so the 1033 entry gives KeyCode.Quote, while key 221 is found directly as
    /// BackQuote. Returns false, with keyCode at its default, when neither table has the key.
    /// </summary>
    private static bool TryGetLayoutKeyCode(Rewired.Libraries.SharpDX.Windows.Forms.Keys key, KeyboardLayouts.KeyboardIdentifier keyboardIdentifier, out KeyCode keyCode)
    {
        keyCode = KeyCode.None;

        Dictionary<int, KeyCode> mappings;
        if(!s_layoutKeyMappings.TryGetValue( (int)keyboardIdentifier, out mappings )) mappings = s_layoutKeyMappings[1033];

        bool found;
        found = mappings.TryGetValue( (int)key, out keyCode );
        // For any other identifier, a second lookup is made in the 1033 table.
        if(!found && keyboardIdentifier != KeyboardLayouts.KeyboardIdentifier.United_States_English) {
            mappings = s_layoutKeyMappings[1033];
            found = mappings.TryGetValue( (int)key, out keyCode );
        }

        return found;
    }

    private static readonly int[] s_layoutDependentKeys;
    /// <summary>
    /// Linear search of s_layoutDependentKeys by the key's numeric value.
    /// </summary>
    private static bool IsLayoutDependentKey(Rewired.Libraries.SharpDX.Windows.Forms.Keys key)
    {
        return ArrayTools.Contains( s_layoutDependentKeys, (int)key );
    }

    #endregion

    #endregion

    /// <summary>
    /// Held and pressed-this-frame flags for one update loop, indexed by button index.
    /// ApplyRawEvent sets them, CopyToButtonValues reads them, and the pressed flags are cleared at
    /// most once per absolute frame.
    /// </summary>
    private class KeyboardLoopData
    {
        private readonly UpdateLoopType _updateLoop;

        /// <summary>
        /// True while the key is down according to the last event applied.
        /// </summary>
        private bool[] _keyDown;
        /// <summary>
        /// Latches an up-to-down change until the per-frame clear, so a press and release between
        /// two reads still shows as pressed once.
        /// </summary>
        private bool[] _pressedThisFrame;
        /// <summary>
        /// Absolute frame of the last pressed-flag clear; the clear is skipped while this equals
        /// ReInput.absFrame.
        /// </summary>
        private uint _lastClearFrame;

        /// <summary>
        /// Static and shared by all instances, with two slots because MapKeyCodes writes at most
        /// two codes. ApplyRawEvent is only called under KeyboardSource's lock, which keeps
        /// instances from overwriting each other's results.
        /// </summary>
        private static readonly UnityEngine.KeyCode[] s_keyCodeBuffer = new UnityEngine.KeyCode[2];

        public KeyboardLoopData(UpdateLoopType updateLoop)
        {
            _updateLoop = updateLoop;
            _keyDown = new bool[Consts.keyboardKeyCount];
            _pressedThisFrame = new bool[Consts.keyboardKeyCount];
        }

        /// <summary>
        /// Maps the event to Unity codes and updates the held flag of each code's button. Only
        /// KeyFirst and SystemKeyDown count as down; every other state, KeyLast included, counts as
        /// up.
        /// </summary>
        public void ApplyRawEvent(KeyboardInputEvent inputEvent)
        {
            int count = KeyboardSource.MapKeyCodes(inputEvent, s_keyCodeBuffer);

            for(int i = 0; i < count; i++) {
                KeyCode keyCode = s_keyCodeBuffer[i];
                int keyCodeValue = (int)keyCode;
                // A negative code cannot index the reverse table, so it is skipped.
                if(keyCodeValue < 0) continue;
                // Codes outside the reverse table are skipped; a code inside it whose entry is -1
                // is not one of the keyboard key values and is skipped below.
                if(keyCodeValue >= KeyboardSource.s_keyCodeToIndex.Length) continue;

                bool isDown;
                var state = inputEvent.State;
                switch(state) {
                    case Rewired.Libraries.SharpDX.RawInput.KeyState.KeyFirst:
                    case Rewired.Libraries.SharpDX.RawInput.KeyState.SystemKeyDown:
                        isDown = true;
                        break;

                    default: // Is Key up
                        isDown = false;
                        break;
                }

                // Example: a right Menu press writes AltGr and RightAlt, and each code with a
                // non-negative table entry gets its own button set down and pressed.
                int index = KeyboardSource.s_keyCodeToIndex[keyCodeValue];
                if(index < 0) continue;
                // Only an up-to-down change sets the pressed flag. A repeated down leaves it
                // alone, and a release never clears it.
                bool wasDown = _keyDown[index];
                _keyDown[index] = isDown;

                // Is a new key press
                if(!wasDown && isDown) _pressedThisFrame[index] = true;
            }
        }

        /// <summary>
        /// A button reads as down if it is held or has been pressed since the last clear;
        /// buttonValues must hold at least keyboardKeyCount entries. Example: if A is pressed and
        /// released before the read, _keyDown is false but _pressedThisFrame is true, so the value
        /// is true for that read.
        /// </summary>
        public void CopyToButtonValues(ControllerDataUpdater dataUpdater)
        {
            bool[] buttonValues = dataUpdater.buttonValues;
            for(int i = 0; i < Consts.keyboardKeyCount; i++) {
                buttonValues[i] = _keyDown[i] || _pressedThisFrame[i];
            }
            // Clearing after the copy ensures a latched press is reported once before it is
            // dropped.
            ClearPressedIfNewFrame();
        }

        public void RefreshPressedStates()
        {
            ClearPressedIfNewFrame();
        }

        /// <summary>
        /// Ensures CopyToButtonValues and RefreshPressedStates together clear at most once per
        /// absFrame. A press latched after the clear in the same frame survives until the next
        /// frame's clear.
        /// </summary>
        private void ClearPressedIfNewFrame()
        {
            if(_lastClearFrame == Rewired.ReInput.absFrame) return;
            ClearPressedThisFrame();
            _lastClearFrame = Rewired.ReInput.absFrame;
        }

        /// <summary>
        /// Clears unconditionally and leaves _lastClearFrame alone; the time-scale pause handler
        /// calls it directly.
        /// </summary>
        public void ClearPressedThisFrame()
        {
            Array.Clear(_pressedThisFrame, 0, Consts.keyboardKeyCount);
        }

        /// <summary>
        /// Clears held flags too, so every key reads as up until a new press event arrives.
        /// </summary>
        public void ResetFrameState()
        {
            Array.Clear(_keyDown, 0, Consts.keyboardKeyCount);
            Array.Clear(_pressedThisFrame, 0, Consts.keyboardKeyCount);
        }
    }
}
