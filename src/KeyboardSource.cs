/*
 * Tracks keyboard state for Rewired on Windows by polling the Win32 key state array and by
 * accepting raw keyboard events, then turning Windows virtual keys into Unity KeyCodes.
 * UpdateKeyboard compares the polled state with keyDown and builds an event only for keys that
 * changed. ProcessRawEvent resolves generic Shift, Control and Alt to a left or right key, updates
 * keyDown and passes the event to one KeyStateBuffer per enabled update loop. Each buffer
 * translates the key, maps the KeyCode to a key index and keeps held and just-pressed flags.
 * UpdateInputData copies those flags out, and the justPressed flags are cleared at most once per
 * frame; syncRoot guards keyDown and every buffer.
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
using Rewired.Libraries.SharpDX.Windows.Forms;
using UnityEngine;

/// <summary>
/// Events from ReInput are subscribed in the constructor and unsubscribed in ReleaseResources, so
/// each instance must be disposed to detach its handlers.
/// </summary>
internal class KeyboardSource : IDisposable, IUnifiedKeyboardSource
{
    /// <summary>
    /// Length of every buffer's isDown and justPressed arrays and count of hardware map elements;
    /// CreateHardwareMap reads Consts.keyboardKeyNames at indices 0 to 131, and indices taken from
    /// keyCodeToIndex are used directly on arrays of this length, so both need to stay within it.
    /// </summary>
    private const int KeyCount = 132;
    /// <summary>
    /// Size of the Win32 key state array (one byte per virtual key), and therefore of the stack
    /// buffer in UpdateKeyboard and of keyDown, which is indexed by virtual key.
    /// </summary>
    private const int VirtualKeyCount = 256;

    /// <summary>
    /// Holds one buffer per update loop enabled in the setting; every event is recorded into all of
    /// them, so each loop reads its own copy of the state.
    /// </summary>
    private UpdateLoopDataSet<KeyStateBuffer> bufferSet;
    /// <summary>
    /// Built on first access by the HardwareMap getter and then reused.
    /// </summary>
    private HardwareControllerMap_Game hardwareMapCache;
    /// <summary>
    /// Refreshed on each poll, on focus change and on time scale pause; while false,
    /// ProcessRawEvent drops every event.
    /// </summary>
    private bool inputAllowed;
    /// <summary>
    /// Last number of raw input keyboards, kept only so HandleLayoutChange can tell whether the
    /// count went down.
    /// </summary>
    private int keyboardCount;

    // Unity key code to index of key
    private static readonly int[] keyCodeToIndex;
    /// <summary>
    /// Largest value in Consts._keyboardKeyValues, found in the static constructor; it sets the
    /// length of keyCodeToIndex.
    /// </summary>
    private static readonly int maxKeyCode;

    /// <summary>
    /// Set once by ReleaseResources, so a second Dispose or the finalizer does not unsubscribe
    /// twice.
    /// </summary>
    private bool disposed = false; // To detect redundant calls

    /// <summary>
    /// Layout handle whose identifier is held in cachedKeyboardIdentifier; GetKeyboardIdentifier
    /// skips the name lookup while the current handle equals it.
    /// </summary>
    private static IntPtr cachedLayoutHandle = IntPtr.Zero;
    private static KeyboardLayout.KeyboardIdentifier cachedKeyboardIdentifier = KeyboardLayout.KeyboardIdentifier.United_States_English;

    /// <summary>
    /// Every declared KeyboardIdentifier value as an int; a parsed layout number counts only when
    /// it appears here.
    /// </summary>
    private static readonly int[] keyboardIdentifierValues = (int[])Enum.GetValues(typeof(KeyboardLayout.KeyboardIdentifier));
    /// <summary>
    /// Per-layout map from an OEM virtual key to the Unity KeyCode it should produce. The US table
    /// also serves as a fallback, so a layout lists only keys that differ: Oemtilde gives BackQuote
    /// under US but Quote under UK English.
    /// </summary>
    private static readonly Dictionary<int, Dictionary<int, KeyCode>> layoutKeyOverrides = new Dictionary<int, Dictionary<int, KeyCode>>()
    {
        {
            (int)KeyboardLayout.KeyboardIdentifier.United_States_English, // US english
            new Dictionary<int, KeyCode>()
            {
                { (int)Keys.Oem7, KeyCode.Quote },
                { (int)Keys.Oemcomma, KeyCode.Comma },
                { (int)Keys.OemMinus, KeyCode.Minus },
                { (int)Keys.OemPeriod, KeyCode.Period },
                { (int)Keys.OemQuestion, KeyCode.Slash },
                { (int)Keys.OemSemicolon, KeyCode.Semicolon },
                { (int)Keys.Oemplus, KeyCode.Equals },
                { (int)Keys.OemOpenBrackets, KeyCode.LeftBracket },
                { (int)Keys.OemPipe, KeyCode.Backslash },
                { (int)Keys.OemCloseBrackets, KeyCode.RightBracket },
                { (int)Keys.Oemtilde, KeyCode.BackQuote },
                { (int)Keys.Oem8, KeyCode.BackQuote }
            }
        },
        {
            (int)KeyboardLayout.KeyboardIdentifier.United_Kingdom_English, // uk english
            new Dictionary<int, KeyCode>()
            {
                { (int)Keys.Oem8, KeyCode.BackQuote },
                { (int)Keys.Oemtilde, KeyCode.Quote }
            }
        },
        {
            (int)KeyboardLayout.KeyboardIdentifier.Welsh, // Welsh
            new Dictionary<int, KeyCode>()
            {
                { (int)Keys.Oem8, KeyCode.BackQuote },
                { (int)Keys.Oemtilde, KeyCode.Quote }
            }
        },
        {
            (int)KeyboardLayout.KeyboardIdentifier.German, // German
            new Dictionary<int, KeyCode>()
            {
                { (int)Keys.OemOpenBrackets, KeyCode.Backslash },
                { (int)Keys.OemCloseBrackets, KeyCode.BackQuote }
            }
        },
    };

    // Keys whose key code depends on the keyboard layout
    private static readonly int[] oemKeys = { 186, 191, 192, 219, 220, 221, 222, 223, 226, 226, 254, 221, 188, 189, 219, 190, 220, 187, 191, 222, 186, 192 };

    /// <summary>
    /// Builds keyCodeToIndex as the inverse of Consts._keyboardKeyValues. For example, if
    /// _keyboardKeyValues[5] were 97, then keyCodeToIndex[97] becomes 5 and the key with KeyCode 97
    /// uses slot 5 in every buffer.
    /// </summary>
    static KeyboardSource()
    {
        int[] keyValues = Consts._keyboardKeyValues;
        int count = keyValues.Length;
        for(int i = 0; i < count; i++)
        {
            if(keyValues[i] > maxKeyCode)
            {
                maxKeyCode = keyValues[i];
            }
        }

        // The extra slot lets the largest key code be a valid index.
        keyCodeToIndex = new int[maxKeyCode + 1];
        // -1 marks Unity key codes that are not in the key list; RecordKeyEvent skips them.
        ArrayTools.Fill<int>(keyCodeToIndex, -1);
        for(int i = 0; i < count; i++)
        {
            // If a value occurred twice in the list, the later index would overwrite the earlier
            // one.
            keyCodeToIndex[keyValues[i]] = i;
        }
    }

    /// <summary>
    /// Guards keyDown and all buffers. Polling, raw event recording, copying, flushing and clearing
    /// each lock it.
    /// </summary>
    private readonly object syncRoot = new object();

    /// <summary>
    /// Last known down state per virtual key. UpdateKeyboard uses it to emit only transitions, and
    /// ProcessRawEvent updates it for every accepted event.
    /// </summary>
    private bool[] keyDown = new bool[VirtualKeyCount];
    /// <summary>
    /// Reused for every event built by polling. ProcessRawEvent may rewrite its Key while resolving
    /// modifiers, so every fill first clears and then sets every field.
    /// </summary>
    private readonly KeyboardRawEvent pollEvent = new KeyboardRawEvent();

    public KeyboardSource(UpdateLoopSetting updateLoopSetting)
    {
        // Sets the starting count, so the first HandleLayoutChange compares against a real value
        // instead of zero.
        UpdateKeyboardCount();

        // Create update loop dataset
        bufferSet = new UpdateLoopDataSet<KeyStateBuffer>(updateLoopSetting);
        // The pooled list is returned when the using block ends.
        using(var t = TempListPool.GetTList<UpdateLoopType>(3))
        {
            var types = t.list;
            // Fills types with the loops enabled in the setting, in order; buffer i is created for
            // types[i].
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, types);
            for(int i = 0; i < types.Count; i++)
            {
                bufferSet[i] = new KeyStateBuffer(types[i]);
            }
        }

        // Sets the initial permission so raw events that come before the first poll are filtered
        // correctly.
        this.inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);

        // These four subscriptions match the four removals in ReleaseResources; a handler added
        // here needs a matching removal there.
        ReInput.ApplicationFocusChangedEvent += HandleApplicationFocusChangedEvent;
        ReInput.EditorPauseChangedEvent += HandleEditorPauseChangedEvent;
        ReInput.UpdateEndedEvent += this.HandleUpdateEndedEvent;

        ReInput.TimeScalePauseChangedEvent += HandleTimeScalePauseChangedEvent;
    }

    /// <summary>
    /// Polls the keyboard state and raises events for keys whose state changed.
    /// </summary>
    /// <param name="updateLoopType"></param>
    public unsafe void UpdateKeyboard(UpdateLoopType updateLoopType)
    {
        // Set the current update loop type
        bufferSet.SetUpdateLoop(updateLoopType);

        // Refreshed before any event is built, so this poll's events follow the current
        // permission.
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);

        // ProcessRawEvent takes the same lock again on this thread; C# lock is reentrant, so the
        // nested acquire does not block.
        lock(syncRoot)
        {
            // Any exception thrown while polling ends this call without rethrowing.
            try
            {
                // GetKeyboardState fills one byte per virtual key; a set high bit means the key is
                // down.
                byte* keyBuffer = stackalloc byte[VirtualKeyCount];

                // When the call fails, no events are emitted and keyDown stays as it was.
                if(!UserWindowApi.GetKeyboardState((IntPtr)keyBuffer))
                {
                    return;
                }

                for(int i = 0; i < VirtualKeyCount; ++i)
                {
                    // Mouse buttons are not keyboard keys. Generic Shift, Control and Alt are
                    // skipped because the state array also holds their left and right keys at
                    // their own indices, and those are polled as separate entries.
                    switch(i)
                    {
                        // Mouse buttons and generic modifier keys
                        case (int)Keys.LButton:
                        case (int)Keys.RButton:
                        case (int)Keys.MButton:
                        case (int)Keys.XButton1:
                        case (int)Keys.XButton2:
                        case (int)Keys.ShiftKey:
                        case (int)Keys.ControlKey:
                        case (int)Keys.Menu:
                            continue;
                    }

                    // Bit 128 is the high bit, the down flag.
                    bool isKeyDown = (keyBuffer[i] & 128) != 0;
                    if(isKeyDown)
                    {
                        // Key is already down
                        if(keyDown[i]) continue;

                        // Clears whatever the previous event or modifier resolution left in the
                        // shared event.
                        pollEvent.ClearValues();
                        pollEvent.TimeStamp = ReInput.realTime;
                        pollEvent.hwnd = IntPtr.Zero;
                        pollEvent.Key = (Keys)i;
                        // Polled events carry no scan code and no E0 flag. For VK_RETURN this
                        // means TranslateKeyCodes always yields KeyCode.Return and never
                        // KeypadEnter, even for the keypad Enter key.
                        pollEvent.MakeCode = 0;
                        pollEvent.ScanFlags = ScanCodeFlags.Make;
                        // KeyFirst counts as down both for keyDown and in RecordKeyEvent.
                        pollEvent.State = KeyState.KeyFirst;
                        pollEvent.ExtraInformation = 0;
                        ProcessRawEvent(pollEvent);
                    }
                    else
                    {
                        // Key is already up
                        if(!keyDown[i]) continue;

                        pollEvent.ClearValues();
                        pollEvent.TimeStamp = ReInput.realTime;
                        pollEvent.hwnd = IntPtr.Zero;
                        pollEvent.Key = (Keys)i;
                        pollEvent.MakeCode = 0;
                        // Break with KeyUp is treated as a release everywhere downstream.
                        pollEvent.ScanFlags = ScanCodeFlags.Break;
                        pollEvent.State = KeyState.KeyUp;
                        pollEvent.ExtraInformation = 0;
                        ProcessRawEvent(pollEvent);
                    }
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Resolves generic modifier keys and records the event in every update loop buffer.
    /// </summary>
    /// <param name="aEvent"></param>
    public void ProcessRawEvent(KeyboardRawEvent aEvent)
    {
        // The event is dropped entirely, so neither keyDown nor any buffer changes while input is
        // not allowed.
        if(!inputAllowed) return;

        // Modifier key transitions
        switch(aEvent.Key)
        {
            // Raw input reports Shift generically; the scan code is mapped with MapVscToVkEx to
            // find whether it was the left or the right key.
            case Keys.ShiftKey:
            {
                aEvent.Key = (Keys)UserWindowApi.MapVirtualKeyW((uint)aEvent.MakeCode, KeyboardLayout.MapVscToVkEx);
                // Once the scan code maps to a side, the event is recorded under that key.
                if(aEvent.Key == Keys.LShiftKey || aEvent.Key == Keys.RShiftKey) break;

                KeyState state = aEvent.State;
                // Used only to choose the press path below; for keyDown and the buffers, KeyLast
                // does not count as a press.
                bool isDown = state == KeyState.KeyFirst || state == KeyState.SystemKeyDown || state == KeyState.KeyLast;

                // 32768 is the high bit of the GetAsyncKeyState result, set while the key is
                // physically down.
                bool sShiftL = (UserWindowApi.GetAsyncKeyState((int)Keys.LShiftKey) & 32768) != 0;
                bool sShiftR = (UserWindowApi.GetAsyncKeyState((int)Keys.RShiftKey) & 32768) != 0;

                // For a press, the event is re-sent under each Shift key that GetKeyState reports
                // down. The recursive call does not reach this case again because Key is already
                // specific, so recursion stops after one level. If neither side reports down,
                // nothing is recorded.
                if(isDown)
                {
                    bool downL = (UserWindowApi.GetKeyState((int)Keys.LShiftKey) & 32768) != 0;
                    bool downR = (UserWindowApi.GetKeyState((int)Keys.RShiftKey) & 32768) != 0;
                    if(downL)
                    {
                        aEvent.Key = Keys.LShiftKey;
                        ProcessRawEvent(aEvent);
                    }
                    if(downR)
                    {
                        aEvent.Key = Keys.RShiftKey;
                        ProcessRawEvent(aEvent);
                    }
                    return;
                }

                // Both Shift keys are still held, so this release is not recorded for either side.
                if(sShiftL && sShiftR) return;

                // With one Shift still held, the other side is the one released and the event
                // is recorded for it with its original state. For example, if left is still held,
                // the event is recorded as RShiftKey.
                if(sShiftL) aEvent.Key = Keys.RShiftKey;
                else if(sShiftR) aEvent.Key = Keys.LShiftKey;
                else
                {
                    // Neither Shift key is held any more, so the release is recorded for both
                    // sides.
                    aEvent.Key = Keys.LShiftKey;
                    ProcessRawEvent(aEvent);
                    aEvent.Key = Keys.RShiftKey;
                    ProcessRawEvent(aEvent);
                    return;
                }
                break;
            }
            case Keys.ControlKey:
            {
                // As with Shift, the scan code picks the key. An event whose scan code does not
                // map to a Control key is dropped here.
                var key = (Keys)UserWindowApi.MapVirtualKeyW((uint)aEvent.MakeCode, KeyboardLayout.MapVscToVkEx);
                switch(key)
                {
                    case Keys.LControlKey:
                    case Keys.RControlKey:
                    {
                        // The E0 flag, not the mapping result, decides the side: E0 means the
                        // right Control key.
                        aEvent.Key = (aEvent.ScanFlags & ScanCodeFlags.E0) != 0 ? Keys.RControlKey : Keys.LControlKey;
                        break;
                    }
                    default:
                        return;
                }
                break;
            }
            case Keys.Menu:
            {
                // Alt is resolved only from the E0 flag: with E0 it is RMenu, otherwise LMenu.
                aEvent.Key = (aEvent.ScanFlags & ScanCodeFlags.E0) != 0 ? Keys.RMenu : Keys.LMenu;
                break;
            }
        }

        lock(syncRoot)
        {
            // Stores the state under the resolved key, so a later poll compares against the same
            // key that raw input reported.
            keyDown[(int)aEvent.Key] = aEvent.State == KeyState.KeyFirst || aEvent.State == KeyState.SystemKeyDown;

            // The same event goes to each update loop's buffer, so all loops see the press even if
            // they read at different times.
            int count = bufferSet.Count;
            for(int i = 0; i < count; i++)
            {
                bufferSet[i].RecordKeyEvent(aEvent);
            }
        }
    }

    public void HandleEditorPause(bool aPauseState)
    {
        // Clears every buffer whatever the pause state is.
        ClearData();
    }

    public void HandleLayoutChange(bool aState)
    {
        // aState is not read; only a change in the keyboard count matters.
        int change = UpdateKeyboardCount();
        // The buffers are cleared only when the keyboard count went down.
        if(change < 0)
        {
            ClearData();
        }
    }

    private int UpdateKeyboardCount()
    {
        // The previous value is captured before keyboardCount is overwritten, since the delta depends
        // on it.
        int oldCount = keyboardCount;
        int count;
        // Example: if two keyboards were counted before and one is counted now, the method returns
        // -1 and HandleLayoutChange clears every buffer.
        if(RawInputManager.TryGetDeviceCount(ViewMode.Keyboard, out count))
        {
            keyboardCount = count;
        }
        else
        {
            // Force reset
            keyboardCount = 1;
        }
        // This returns the change in count since the last call. If no count is available,
        // keyboardCount is forced to 1, and the difference is computed from that.
        return keyboardCount - oldCount;
    }

    private void HandleApplicationFocusChangedEvent(bool appHasFocus)
    {
        // Refreshed on every focus change, gained or lost.
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        // Gaining focus only updates permission; the buffers are kept.
        if(appHasFocus) return;

        // Clear states if focus is lost
        if(!inputAllowed)
        {
            ClearData();
        }
    }

    private void HandleEditorPauseChangedEvent(bool isEditorPaused)
    {
    }

    private void HandleTimeScalePauseChangedEvent(bool isPaused)
    {
        // Only runs when the configured update loop includes FixedUpdate, since only then does the
        // set have a fixed update buffer.
        if((ReInput.configVars.updateLoop & UpdateLoopSetting.FixedUpdate) == 0) return;

        this.inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        lock(syncRoot)
        {
            // Calls ClearChanged directly, so the once-per-frame guard is bypassed and pending
            // just-pressed flags for the fixed loop are dropped right away.
            bufferSet[bufferSet.fixedUpdateSetIndex].ClearChanged();
        }
    }

    private void HandleUpdateEndedEvent(UpdateLoopType updateLoopType)
    {
        lock(syncRoot)
        {
            // Ends the loop's frame by clearing its just-pressed flags, unless CopyButtonValues
            // already cleared them in this frame.
            bufferSet.Get(updateLoopType).Flush();
        }
    }

    private void ClearData()
    {
        lock(syncRoot)
        {
            int count = bufferSet.Count;
            for(int i = 0; i < count; i++)
            {
                // Drops both held and just-pressed flags, so no key reads as down until a new
                // press event arrives.
                bufferSet[i].ClearAll();
            }
        }
    }

    public InputSource SourceType
    {
        get { return InputSource.RawInput; }
    }

    public HardwareControllerMap_Game HardwareMap
    {
        get
        {
            // Built once; CreateHardwareMap does not depend on instance state.
            if(hardwareMapCache == null)
            {
                hardwareMapCache = CreateHardwareMap();
            }
            return hardwareMapCache;
        }
    }

    /// <summary>
    /// Gets the number of keyboard keys.
    /// </summary>
    public int ElementCount
    {
        // Matches the length of the buffers' arrays and the number of elements in the hardware
        // map.
        get { return KeyCount; }
    }

    /// <summary>
    /// This source has no controller extension.
    /// </summary>
    public Rewired.Controller.Extension ControllerExtension { get { return null; } }

    /// <summary>
    /// Updates the Controller's input data.
    /// </summary>
    public void UpdateInputData(ControllerDataUpdater dataUpdater)
    {
        lock(syncRoot)
        {
            // Reads from the set's current buffer; the copy also clears that buffer's just-pressed
            // flags once per frame.
            bufferSet.Current.CopyButtonValues(dataUpdater);
        }
    }

    /// <summary>
    /// Clears all cached input.
    /// </summary>
    public void Clear()
    {
        ClearData();
    }

    #region Static

    /// <summary>
    /// Builds a hardware map with raw keys.
    /// </summary>
    /// <returns></returns>
    private static HardwareControllerMap_Game CreateHardwareMap()
    {
        // Element i gets id i and its name from Consts.keyboardKeyNames. CopyButtonValues writes
        // button i from buffer slot i, so element i is the key at position i of
        // Consts._keyboardKeyValues.
        ControllerElementIdentifier[] buttonIdentifiers = new ControllerElementIdentifier[KeyCount];

        // Create keyboard keys
        for(int i = 0; i < buttonIdentifiers.Length; i++)
        {
            buttonIdentifiers[i] = new ControllerElementIdentifier(
                i,
                Consts.keyboardKeyNames[i],
                Consts.keyboardKeyNames[i],
                String.Empty,
                ControllerElementType.Button,
                true
            );
        }

        // Build element list
        int[] buttonValues = new int[KeyCount];
        // Each button value is the element id, which equals the index.
        for(int i = 0; i < KeyCount; i++)
        {
            buttonValues[i] = buttonIdentifiers[i].id;
        }

        // Create button info with no input behaviors
        HardwareButtonInfo[] buttons = new HardwareButtonInfo[KeyCount];
        // Every key gets default button info.
        for(int i = 0; i < KeyCount; i++)
        {
            buttons[i] = new HardwareButtonInfo();
        }

        // Build the hardware map
        return new HardwareControllerMap_Game(
            "Keyboard",
            default(HardwareControllerMapIdentifier),
            buttonIdentifiers,
            buttonValues,
            new int[0],
            new AxisCalibrationData[0],
            new AxisRange[0],
            new HardwareAxisInfo[0],
            buttons,
            null
        );
    }

    /// <summary>
    /// Translates the key of a raw event into Unity key codes.
    /// </summary>
    /// <returns>The number of key codes written.</returns>
    public static int TranslateKeyCodes(KeyboardRawEvent aEvent, KeyCode[] keyCodes)
    {
        Keys key = aEvent.Key;
        int count = 0;

        // Read from the cache unless the thread's layout handle has changed.
        KeyboardLayout.KeyboardIdentifier keyboardIdentifier = GetKeyboardIdentifier();
        UserWindowApi.MapVirtualKeyW((uint)key, KeyboardLayout.MapVkToVsc);

        // Layout dependent keys
        if(IsOemKey(key))
        {
            // OEM keys return right after the layout lookup. If a key is in oemKeys but in neither
            // the layout's table nor the US table, it yields zero key codes and is not recorded.
            KeyCode keyCode;
            if(TryGetLayoutKeyCode(key, keyboardIdentifier, out keyCode))
            {
                keyCodes[count++] = keyCode;
            }
            return count;
        }

        // Keys not listed here, including the generic Shift, Control and Alt codes, leave count at
        // 0.
        switch(key)
        {
            case Keys.None: keyCodes[count++] = KeyCode.None; break;
            case Keys.Back: keyCodes[count++] = KeyCode.Backspace; break;
            case Keys.Tab: keyCodes[count++] = KeyCode.Tab; break;
            case Keys.Clear: keyCodes[count++] = KeyCode.Clear; break;
            case Keys.Return:
                // Both Enter keys share one virtual key; the E0 flag marks the keypad one.
                keyCodes[count++] = (aEvent.ScanFlags & ScanCodeFlags.E0) != 0 ? KeyCode.KeypadEnter : KeyCode.Return;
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
            // Windows keys map to Unity's Command codes.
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
            case Keys.RMenu:
                // Right Alt yields two codes, AltGr and RightAlt, which is why each event can
                // yield up to two key codes.
                keyCodes[count++] = KeyCode.AltGr;
                keyCodes[count++] = KeyCode.RightAlt;
                break;
        }
        return count;
    }

    /// <summary>
    /// Detects the keyboard identifier of the current keyboard layout.
    /// The result is cached until the layout changes.
    /// </summary>
    /// <returns></returns>
    private static unsafe KeyboardLayout.KeyboardIdentifier GetKeyboardIdentifier()
    {
        // GetKeyboardLayout(0) returns the layout handle of the calling thread; an unchanged
        // handle returns the cached result.
        IntPtr hKL = UserWindowApi.GetKeyboardLayout(0);
        if(hKL == cachedLayoutHandle) return cachedKeyboardIdentifier; // already cached

        // default value: United States english
        KeyboardLayout.KeyboardIdentifier keyboardIdentifier = KeyboardLayout.KeyboardIdentifier.United_States_English;
        // GetKeyboardLayoutNameW writes the layout name as a null-terminated UTF-16 string, read
        // back by PtrToStringUni.
        byte* bytes = stackalloc byte[128];
        UserWindowApi.GetKeyboardLayoutNameW((IntPtr)bytes);
        string s = Marshal.PtrToStringUni((IntPtr)bytes);
        int langId;
        // The name is parsed as hex; for example "0000040C" parses to 0x40C.
        if(Int32.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out langId))
        {
            // A number that is not a declared identifier keeps the US default, and that default is
            // cached too, so it is not looked up again until the handle changes.
            int keyboardValueIndex = ArrayTools.IndexOf(keyboardIdentifierValues, langId);
            if(keyboardValueIndex >= 0)
            {
                keyboardIdentifier = (KeyboardLayout.KeyboardIdentifier)keyboardIdentifierValues[keyboardValueIndex];
            }
        }

        cachedLayoutHandle = hKL;
        cachedKeyboardIdentifier = keyboardIdentifier;
        return keyboardIdentifier;
    }

    /// <summary>
    /// Looks up the key in the layout's table, or in the US table when the layout has none, and
    /// tries the US table when the layout's table lacks the key. Example: German with Oemcomma is
    /// not in the German table, so the US table gives Comma; German with OemOpenBrackets gives
    /// Backslash.
    /// </summary>
    private static bool TryGetLayoutKeyCode(Keys key, KeyboardLayout.KeyboardIdentifier keyboardIdentifier, out KeyCode outKeyCode)
    {
        outKeyCode = KeyCode.None;

        Dictionary<int, KeyCode> dict;
        if(!layoutKeyOverrides.TryGetValue((int)keyboardIdentifier, out dict))
        {
            dict = layoutKeyOverrides[(int)KeyboardLayout.KeyboardIdentifier.United_States_English]; // fallback to US english
        }

        bool didSucceedLookup = dict.TryGetValue((int)key, out outKeyCode);
        if(!didSucceedLookup && keyboardIdentifier != KeyboardLayout.KeyboardIdentifier.United_States_English)
        {
            dict = layoutKeyOverrides[(int)KeyboardLayout.KeyboardIdentifier.United_States_English];
            didSucceedLookup = dict.TryGetValue((int)key, out outKeyCode);
        }
        return didSucceedLookup;
    }

    /// <summary>
    /// A linear search of oemKeys; only membership is tested.
    /// </summary>
    private static bool IsOemKey(Keys key)
    {
        return ArrayTools.Contains<int>(oemKeys, (int)key);
    }

    #endregion

    #region IDisposable Support

    public void Dispose()
    {
        ReleaseResources(true);
        // Handlers are already removed, so the finalizer is not needed.
        GC.SuppressFinalize(this);
    }

    ~KeyboardSource()
    {
        // Takes the same unsubscribe path as Dispose.
        ReleaseResources(false);
    }

    protected virtual void ReleaseResources(bool disposing)
    {
        // Makes release idempotent; disposing does not change what is done.
        if(disposed) return;

        ReInput.ApplicationFocusChangedEvent -= HandleApplicationFocusChangedEvent;
        ReInput.EditorPauseChangedEvent -= HandleEditorPauseChangedEvent;
        ReInput.UpdateEndedEvent -= HandleUpdateEndedEvent;
        ReInput.TimeScalePauseChangedEvent -= HandleTimeScalePauseChangedEvent;

        disposed = true;
    }

    #endregion

    #region Message Buffer Parsing

    private class KeyStateBuffer
    {
        /// <summary>
        /// Two because RMenu yields both AltGr and RightAlt.
        /// </summary>
        private const int MaxKeyCodesPerEvent = 2;

        private readonly UpdateLoopType updateLoop;

        /* held keys and keys pressed since the last clear */
        private bool[] isDown;
        /// <summary>
        /// Latched until cleared, so a key pressed and released between two reads still reads as
        /// pressed once. Example: KeyFirst then KeyUp before CopyButtonValues leaves isDown false
        /// and justPressed true, and the button reads true.
        /// </summary>
        private bool[] justPressed;

        /// <summary>
        /// Value of ReInput.absFrame at the last clear of justPressed through the once-per-frame
        /// path.
        /// </summary>
        private uint lastClearFrame;

        public KeyStateBuffer(UpdateLoopType updateLoop)
        {
            this.updateLoop = updateLoop;

            // Create bit arrays/buffers
            isDown = new bool[KeyCount];
            justPressed = new bool[KeyCount];
        }

        /// <summary>
        /// Records the key codes of an event.
        /// </summary>
        /// <param name="aEvent"></param>
        public void RecordKeyEvent(KeyboardRawEvent aEvent)
        {
            // keyCodeBuffer is static and shared by every buffer; the only caller shown,
            // ProcessRawEvent, holds syncRoot while calling.
            int lookupsLength = KeyboardSource.TranslateKeyCodes(aEvent, keyCodeBuffer);
            for(int i = 0; i < lookupsLength; ++i)
            {
                int keyCode = (int)keyCodeBuffer[i];
                if(keyCode < 0 || keyCode >= KeyboardSource.keyCodeToIndex.Length)
                {
                    continue;
                }

                bool keyIsDown;
                // Only KeyFirst and SystemKeyDown count as down; every other state, KeyLast
                // included, records a release.
                switch(aEvent.State)
                {
                    case KeyState.KeyFirst:
                    case KeyState.SystemKeyDown:
                        keyIsDown = true;
                        break;
                    default:
                        keyIsDown = false;
                        break;
                }

                // The bounds check above keeps this lookup inside the table. A key code that is
                // not a keyboard key, such as KeyCode.None, stores -1 and is skipped.
                int arrayIndex = KeyboardSource.keyCodeToIndex[keyCode];
                if(arrayIndex < 0) continue;
                // justPressed is set only on an up-to-down transition, so repeated down events for
                // a held key don't set it again. A release does not clear it.
                bool wasDown = isDown[arrayIndex];
                isDown[arrayIndex] = keyIsDown;
                if(!wasDown && keyIsDown) // emulate keydown
                {
                    justPressed[arrayIndex] = true;
                }
            }
        }

        /// <summary>
        /// Copies the states of the keyboard to the array buffers
        /// </summary>
        /// <param name="aDataUpdater"></param>
        public void CopyButtonValues(ControllerDataUpdater aDataUpdater)
        {
            // Button i is true while the key is held or if it was pressed since the last clear.
            var buttons = aDataUpdater.buttonValues;
            for(int i = 0; i < KeyCount; ++i)
            {
                buttons[i] = isDown[i] || justPressed[i];
            }

            // clear onetime array after update
            ClearChangedOncePerFrame();
        }

        /// <summary>
        /// Clears one-time presses once per frame.
        /// </summary>
        public void Flush()
        {
            // clear onetime array after update
            ClearChangedOncePerFrame();
        }

        /// <summary>
        /// CopyButtonValues and Flush can both run in the same frame; only the first clears. A
        /// press recorded after that first clear survives until the next frame's clear.
        /// </summary>
        private void ClearChangedOncePerFrame()
        {
            // Only call this once per frame
            if(lastClearFrame == ReInput.absFrame)
            {
                return;
            }
            ClearChanged();
            lastClearFrame = ReInput.absFrame;
        }

        /// <summary>
        /// Clears only the one-time presses; held keys stay down.
        /// </summary>
        public void ClearChanged()
        {
            // Manually clear only onetime events
            Array.Clear(justPressed, 0, KeyCount);
        }

        public void ClearAll()
        {
            // Clears both the held and the one-time flags.
            Array.Clear(isDown, 0, KeyCount);
            Array.Clear(justPressed, 0, KeyCount);
        }

        /// <summary>
        /// Output array for TranslateKeyCodes, sized to the most key codes one event can yield.
        /// </summary>
        private static readonly KeyCode[] keyCodeBuffer = new KeyCode[MaxKeyCodesPerEvent];

        private enum KeyPhase
        {
            Idle = 0,
            Pressed = 1,
            Released = 2,
        }
    }

    #endregion
}
