/*
 * Converts native Windows keyboard input into per-key button values for each configured update
 * loop. PollUpdateLoop reads the full virtual-key state, compares it with keyDownStates and feeds
 * a synthetic down or up event into DispatchKey for each changed key. DispatchKey resolves generic
 * Shift, Control and Alt to a left or right key, records the state and passes the event to every
 * KeyStateData. Each KeyStateData maps the event to Unity KeyCodes and then to button indices, and
 * UpdateInputData copies the current loop's values out. All per-loop state is guarded by syncRoot,
 * and focus, pause and input-allowed events clear it.
 */
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using UnityEngine;
using Keys = Rewired.Libraries.SharpDX.Windows.Forms.Keys;
using KeyState = Rewired.Libraries.SharpDX.RawInput.KeyState;
using ScanCodeFlags = Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags;

internal class KeyboardSource : IDisposable, IUnifiedKeyboardSource
{
    /// <summary>
    /// Size of each per-loop state array, and the number of buttons and map elements this source
    /// exposes.
    /// </summary>
    private const int KeyCount = 132;

    /// <summary>
    /// Number of virtual-key slots read from GetKeyboardState and scanned by PollUpdateLoop.
    /// </summary>
    private const int VirtualKeyCount = 256;

    /// <summary>
    /// Key states for one update loop, so each loop sees its own held keys and its own short
    /// presses.
    /// </summary>
    private class KeyStateData
    {
        private enum LoopPhase
        {
            Idle,
            Active,
            Released
        }

        private const int MaxKeyCodesPerKey = 2;

        /// <summary>
        /// Static scratch buffer shared by all instances. It holds two entries because RMenu
        /// converts to two KeyCodes (AltGr and RightAlt).
        /// </summary>
        private static readonly KeyCode[] keyCodeBuffer = new KeyCode[MaxKeyCodesPerKey];

        private readonly UpdateLoopType updateLoop;

        /// <summary>
        /// Held state per button index, as set by the latest event for that key.
        /// </summary>
        private bool[] keyStates;

        /// <summary>
        /// Latches a key that went down since the last clear, so a press that is released again
        /// before the next read is still reported once.
        /// </summary>
        private bool[] keyDownFlags;

        /// <summary>
        /// Value of ReInput.absFrame at the last clear. Later clears in that same frame are
        /// skipped.
        /// </summary>
        private uint lastClearFrame;

        public KeyStateData(UpdateLoopType updateLoop)
        {
            this.updateLoop = updateLoop;
            keyStates = new bool[KeyCount];
            keyDownFlags = new bool[KeyCount];
        }

        /// <summary>
        /// Converts the event to zero, one or two KeyCodes and applies the event state to each
        /// mapped button index. Codes outside keyIndexLookup are skipped.
        /// </summary>
        public void ProcessKeyEvent(KeyEventInfo keyEvent)
        {
            int count = ConvertToKeyCodes(keyEvent, keyCodeBuffer);
            for (int i = 0; i < count; i++)
            {
                int keyValue = (int)keyCodeBuffer[i];
                if (keyValue < 0 || keyValue >= keyIndexLookup.Length)
                {
                    continue;
                }
                KeyState state = keyEvent.State;
                // Only KeyFirst and SystemKeyDown count as down. Every other state, including
                // KeyUp, releases the key.
                bool isDown = state == KeyState.KeyFirst || state == KeyState.SystemKeyDown;
                int index = keyIndexLookup[keyValue];
                bool wasDown = keyStates[index];
                keyStates[index] = isDown;
                // The latch is set only on an up-to-down transition, so repeated down events for a
                // held key do not set it again after a clear.
                if (wasDown)
                {
                    continue;
                }
                if (isDown)
                {
                    keyDownFlags[index] = true;
                }
            }
        }

        /// <summary>
        /// Writes held-or-latched into the updater's buttonValues, indexed the same as the
        /// controller map's element ids. Example: a key pressed and released between two reads has
        /// keyStates false and keyDownFlags true, so it reads true once. The latch is cleared
        /// afterwards, so the next frame reads false.
        /// </summary>
        public void CopyButtonValues(ControllerDataUpdater dataUpdater)
        {
            bool[] buttonValues = dataUpdater.buttonValues;
            for (int i = 0; i < KeyCount; i++)
            {
                buttonValues[i] = (keyStates[i] || keyDownFlags[i]);
            }
            ClearDownFlagsOncePerFrame();
        }

        /// <summary>
        /// Called by OnUpdateEnded, so latches are dropped at the end of each loop's update even
        /// when nothing read the values.
        /// </summary>
        public void Refresh()
        {
            ClearDownFlagsOncePerFrame();
        }

        /// <summary>
        /// Clears the latches at most once per absolute frame. If absFrame equals the stored frame,
        /// including the initial 0, nothing is cleared.
        /// </summary>
        private void ClearDownFlagsOncePerFrame()
        {
            if (lastClearFrame == ReInput.absFrame)
            {
                return;
            }
            ClearFixedStates();
            lastClearFrame = ReInput.absFrame;
        }

        /// <summary>
        /// Clears only the latches. Held keys stay down.
        /// </summary>
        public void ClearFixedStates()
        {
            Array.Clear(keyDownFlags, 0, KeyCount);
        }

        /// <summary>
        /// Full reset, used when input is cut off or paused, so no key stays stuck down.
        /// </summary>
        public void ClearStates()
        {
            Array.Clear(keyStates, 0, KeyCount);
            Array.Clear(keyDownFlags, 0, KeyCount);
        }
    }

    /// <summary>
    /// One KeyStateData per update loop type produced from the setting, filled in by the
    /// constructor.
    /// </summary>
    private UpdateLoopDataSet<KeyStateData> updateDataSet;

    /// <summary>
    /// Built on first access to ControllerMap.
    /// </summary>
    private HardwareControllerMap_Game controllerMap;

    /// <summary>
    /// Last result of ReInput.IsInputAllowed for the keyboard. While false, DispatchKey drops every
    /// event.
    /// </summary>
    private bool inputAllowed;

    /// <summary>
    /// Value obtained from JoystickInputSource.TryFetch, or 1 when that fails. RefreshStartValue
    /// reports changes to it as a delta.
    /// </summary>
    private int startValue;

    /// <summary>
    /// Maps a KeyCode's integer value to its position in Consts._keyboardKeyValues, which is also
    /// the button index. Values that are not listed hold -1.
    /// </summary>
    private static readonly int[] keyIndexLookup;

    private static readonly int maxKeyValue;

    /// <summary>
    /// Guards the per-loop data sets and keyDownStates against concurrent access by polling,
    /// dispatch, events and data copying.
    /// </summary>
    private readonly object syncRoot = new object();

    private bool disposed;

    /// <summary>
    /// Layout handle for which cachedKeyboardIdentifier was resolved. Layout detection reruns only
    /// when the handle changes.
    /// </summary>
    private static IntPtr cachedLayoutHandle;

    private static KeyboardLayouts.KeyboardIdentifier cachedKeyboardIdentifier;

    /// <summary>
    /// All values of the KeyboardIdentifier enum. Used to check whether a parsed layout id is a
    /// known identifier.
    /// </summary>
    private static readonly int[] keyboardIdentifierValues;

    /// <summary>
    /// Per-layout overrides from virtual key to KeyCode, keyed by layout id. The 1033 table is the
    /// fallback for all layouts.
    /// </summary>
    private static Dictionary<int, Dictionary<int, KeyCode>> layoutKeyMappings;

    /// <summary>
    /// Virtual keys whose KeyCode depends on the layout. These bypass the fixed switch in
    /// ConvertToKeyCodes and use only layoutKeyMappings.
    /// </summary>
    private static readonly int[] layoutDependentKeys;

    /// <summary>
    /// Indexed by virtual-key value: the last down or up state that passed through DispatchKey.
    /// PollUpdateLoop compares it with the polled state to find changes.
    /// </summary>
    private readonly bool[] keyDownStates = new bool[256];

    /// <summary>
    /// Reused for every polled change so that polling does not allocate an event per key.
    /// </summary>
    private readonly KeyEventInfo syntheticEvent = new KeyEventInfo();

    static KeyboardSource()
    {
        cachedKeyboardIdentifier = KeyboardLayouts.KeyboardIdentifier.United_States_English;
        keyboardIdentifierValues = (int[])Enum.GetValues(typeof(KeyboardLayouts.KeyboardIdentifier));
        layoutKeyMappings = new Dictionary<int, Dictionary<int, KeyCode>>
        {
            {
                1033, new Dictionary<int, KeyCode>
                {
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
                }
            },
            {
                2057, new Dictionary<int, KeyCode>
                {
                    { 223, KeyCode.BackQuote },
                    { 192, KeyCode.Quote }
                }
            },
            {
                1106, new Dictionary<int, KeyCode>
                {
                    { 223, KeyCode.BackQuote },
                    { 192, KeyCode.Quote }
                }
            },
            {
                1031, new Dictionary<int, KeyCode>
                {
                    { 219, KeyCode.Backslash },
                    { 221, KeyCode.BackQuote }
                }
            }
        };
        layoutDependentKeys = new int[] { 186, 191, 192, 219, 220, 221, 222, 223, 226, 226, 254, 221, 188, 189, 219, 190, 220, 187, 191, 222, 186, 192 };

        // Builds keyIndexLookup sized to the largest listed key value plus one. Example: if the
        // listed values were {8, 9, 13}, the lookup would have 14 slots, with slot 13 holding 2
        // and unlisted slots holding -1.
        int[] keyValues = Consts._keyboardKeyValues;
        int count = keyValues.Length;
        for (int i = 0; i < count; i++)
        {
            if (keyValues[i] > maxKeyValue)
            {
                maxKeyValue = keyValues[i];
            }
        }
        keyIndexLookup = new int[maxKeyValue + 1];
        ArrayTools.Fill<int>(keyIndexLookup, -1);
        for (int i = 0; i < count; i++)
        {
            keyIndexLookup[keyValues[i]] = i;
        }
    }

    /// <summary>
    /// RefreshStartValue runs first, so startValue is set before any later delta is computed.
    /// </summary>
    public KeyboardSource(UpdateLoopSetting updateLoopSetting)
    {
        RefreshStartValue();
        updateDataSet = new UpdateLoopDataSet<KeyStateData>(updateLoopSetting);
        // The pooled list is returned when the using block ends. Each loop type's KeyStateData is
        // stored at the same index as its position in the converted list.
        using (TempListPool.TList<UpdateLoopType> tList = TempListPool.GetTList<UpdateLoopType>(3))
        {
            List<UpdateLoopType> list = tList.list;
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, list);
            for (int i = 0; i < list.Count; i++)
            {
                updateDataSet[i] = new KeyStateData(list[i]);
            }
        }
        // The four subscriptions are removed again in Dispose5.
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        ReInput.UpdateEndedEvent += OnUpdateEnded;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
    }

    /// <summary>
    /// Polling path: selects the set for this loop, then turns differences between the OS key state
    /// and keyDownStates into synthetic events. Because each event updates keyDownStates, every
    /// change is reported only once.
    /// </summary>
    public unsafe void PollUpdateLoop(UpdateLoopType updateLoop)
    {
        updateDataSet.SetUpdateLoop(updateLoop);
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        // DispatchKey takes the same lock. C# locks are reentrant, so the nested acquire on this
        // thread does not block.
        lock (syncRoot)
        {
            try
            {
                byte* keyboardState = stackalloc byte[VirtualKeyCount];
                // If the state cannot be read, nothing changes this poll. Keys keep their recorded
                // states until a later poll succeeds.
                if (!NativeInput.GetKeyboardState((IntPtr)keyboardState))
                {
                    return;
                }
                for (int i = 0; i < VirtualKeyCount; i++)
                {
                    switch ((Keys)i)
                    {
                        // Mouse buttons are not keyboard keys. The generic Shift, Control and Menu
                        // codes are skipped because the left and right variants also lie in the
                        // 0–255 range and are polled on their own.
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
                    // The high bit of each GetKeyboardState byte marks a key that is down.
                    bool isDown = (keyboardState[i] & 128) != 0;
                    if (!isDown)
                    {
                        // Key is up and was already recorded as up, so there is nothing to report.
                        if (!keyDownStates[i])
                        {
                            continue;
                        }
                        syntheticEvent.Reset();
                        syntheticEvent.Timestamp = ReInput.realTime;
                        syntheticEvent.DeviceHandle = IntPtr.Zero;
                        syntheticEvent.Key = (Keys)i;
                        syntheticEvent.MakeCode = 0;
                        // A synthetic release carries no scan code and no extended flag, so only
                        // the virtual key identifies it.
                        syntheticEvent.ScanFlags = ScanCodeFlags.Break;
                        syntheticEvent.State = KeyState.KeyUp;
                        syntheticEvent.ExtraInformation = 0;
                        DispatchKey(syntheticEvent);
                    }
                    else
                    {
                        // Key is down and was already recorded as down. Key repeat is not re-sent.
                        if (keyDownStates[i])
                        {
                            continue;
                        }
                        syntheticEvent.Reset();
                        syntheticEvent.Timestamp = ReInput.realTime;
                        syntheticEvent.DeviceHandle = IntPtr.Zero;
                        syntheticEvent.Key = (Keys)i;
                        syntheticEvent.MakeCode = 0;
                        syntheticEvent.ScanFlags = ScanCodeFlags.Make;
                        syntheticEvent.State = KeyState.KeyFirst;
                        syntheticEvent.ExtraInformation = 0;
                        DispatchKey(syntheticEvent);
                    }
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Entry point for polled events (and for any other caller). Generic modifier codes are
    /// rewritten to a side before the state is recorded and sent to every loop's KeyStateData.
    /// </summary>
    public void DispatchKey(KeyEventInfo keyEvent)
    {
        if (!inputAllowed)
        {
            return;
        }
        switch (keyEvent.Key)
        {
            case Keys.ShiftKey:
            {
                // Maps the event's scan code to a side-specific virtual key. When that gives left
                // or right Shift directly, the switch ends and the mapped key is used.
                keyEvent.Key = (Keys)NativeInput.MapVirtualKey((uint)keyEvent.MakeCode, KeyboardLayouts.ScanCodeToVirtualKeyEx);
                if (keyEvent.Key == Keys.LShiftKey || keyEvent.Key == Keys.RShiftKey)
                {
                    break;
                }
                KeyState shiftState = keyEvent.State;
                // Unlike the other checks in this file, KeyLast also counts as a press here.
                bool pressed = shiftState == KeyState.KeyFirst || shiftState == KeyState.SystemKeyDown || shiftState == KeyState.KeyLast;
                // Queries key codes 160 and 161. The branches below treat these as left and right
                // Shift. The high bit of the returned short means down.
                bool leftShift = (NativeInput.GetKeyState(160) & 32768) != 0;
                bool rightShift = (NativeInput.GetKeyState(161) & 32768) != 0;
                if (pressed)
                {
                    // On a press, the asynchronous state picks which side or sides to report. Each
                    // side that is down is dispatched again as its own key. If neither side reads
                    // as down, nothing is dispatched.
                    bool leftShiftAsync = (NativeInput.GetAsyncKeyState(160) & 32768) != 0;
                    bool rightShiftAsync = (NativeInput.GetAsyncKeyState(161) & 32768) != 0;
                    if (leftShiftAsync)
                    {
                        keyEvent.Key = Keys.LShiftKey;
                        DispatchKey(keyEvent);
                    }
                    if (rightShiftAsync)
                    {
                        keyEvent.Key = Keys.RShiftKey;
                        DispatchKey(keyEvent);
                    }
                    return;
                }
                // On a release, if both sides still read as down, the event is dropped.
                if (leftShift && rightShift)
                {
                    return;
                }
                if (leftShift)
                {
                    keyEvent.Key = Keys.LShiftKey;
                }
                else if (rightShift)
                {
                    keyEvent.Key = Keys.RShiftKey;
                }
                else
                {
                    keyEvent.Key = Keys.LShiftKey;
                    DispatchKey(keyEvent);
                    keyEvent.Key = Keys.RShiftKey;
                    DispatchKey(keyEvent);
                    return;
                }
                break;
            }
            case Keys.ControlKey:
            {
                // A Control event whose scan code does not map to left or right Control is dropped
                // entirely.
                Keys controlKey = (Keys)NativeInput.MapVirtualKey((uint)keyEvent.MakeCode, KeyboardLayouts.ScanCodeToVirtualKeyEx);
                if (controlKey != Keys.LControlKey && controlKey != Keys.RControlKey)
                {
                    return;
                }
                // Flag bit 2 of the scan flags selects the right-hand key. Without it the left key
                // is used.
                keyEvent.Key = (((int)keyEvent.ScanFlags & 2) != 0) ? Keys.RControlKey : Keys.LControlKey;
                break;
            }
            case Keys.Menu:
                // Alt uses the same flag bit to choose the side, with no scan-code check.
                keyEvent.Key = (((int)keyEvent.ScanFlags & 2) != 0) ? Keys.RMenu : Keys.LMenu;
                break;
        }
        lock (syncRoot)
        {
            KeyState keyState = keyEvent.State;
            // Recorded after the side is resolved, so PollUpdateLoop compares against the same
            // side-specific keys it polls.
            keyDownStates[(int)keyEvent.Key] = keyState == KeyState.KeyFirst || keyState == KeyState.SystemKeyDown;
            int count = updateDataSet.Count;
            // Every loop's data receives every event, so each loop tracks presses independently of
            // which loop is currently polling.
            for (int i = 0; i < count; i++)
            {
                updateDataSet[i].ProcessKeyEvent(keyEvent);
            }
        }
    }

    /// <summary>
    /// Clears all held and latched keys whether pausing or resuming.
    /// </summary>
    public void HandlePauseChanged(bool paused)
    {
        ClearAll();
    }

    /// <summary>
    /// The argument is ignored. States are cleared only when the start value drops. Example:
    /// previous 3, fetched 1, delta -2, so all states are cleared.
    /// </summary>
    public void OnInputAllowedChanged(bool allowed)
    {
        int delta = RefreshStartValue();
        if (delta < 0)
        {
            ClearAll();
        }
    }

    /// <summary>
    /// Returns the new value minus the old one. A failed fetch sets 1, so going from 1 to a failed
    /// fetch yields 0 and clears nothing.
    /// </summary>
    private int RefreshStartValue()
    {
        int previous = startValue;
        int value;
        if (JoystickInputSource.TryFetch(FetchMode.Start, out value))
        {
            startValue = value;
        }
        else
        {
            startValue = 1;
        }
        return startValue - previous;
    }

    /// <summary>
    /// Gaining focus only refreshes the flag. On losing focus, states are cleared only if keyboard
    /// input is no longer allowed.
    /// </summary>
    private void OnApplicationFocusChanged(bool hasFocus)
    {
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        if (hasFocus)
        {
            return;
        }
        if (!inputAllowed)
        {
            ClearAll();
        }
    }

    private void OnEditorPauseChanged(bool paused)
    {
    }

    /// <summary>
    /// Returns unless bit 2 of the configured update-loop flags is set. Otherwise the time-scale
    /// pause change drops only the latches of the fixed-update data set.
    /// </summary>
    private void OnTimeScalePauseChanged(bool paused)
    {
        if (((int)ReInput.configVars.updateLoop & 2) == 0)
        {
            return;
        }
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        lock (syncRoot)
        {
            updateDataSet[updateDataSet.fixedUpdateSetIndex].ClearFixedStates();
        }
    }

    /// <summary>
    /// Ends each loop's frame by clearing that loop's latches once for the current absolute frame.
    /// </summary>
    private void OnUpdateEnded(UpdateLoopType updateLoop)
    {
        lock (syncRoot)
        {
            updateDataSet.Get(updateLoop).Refresh();
        }
    }

    private void ClearAll()
    {
        lock (syncRoot)
        {
            int count = updateDataSet.Count;
            for (int i = 0; i < count; i++)
            {
                updateDataSet[i].ClearStates();
            }
        }
    }

    /// <summary>
    /// Fixed source-type value for this source.
    /// </summary>
    public InputSource SourceType
    {
        get
        {
            return (InputSource)5;
        }
    }

    /// <summary>
    /// Lazily built and cached. Repeated reads return the same map instance.
    /// </summary>
    public HardwareControllerMap_Game ControllerMap
    {
        get
        {
            if (controllerMap == null)
            {
                controllerMap = CreateControllerMap();
            }
            return controllerMap;
        }
    }

    public int ButtonCount
    {
        get
        {
            return KeyCount;
        }
    }

    /// <summary>
    /// Copies from the set selected by the most recent SetUpdateLoop call in PollUpdateLoop, under
    /// the lock, so values are not read while an event is being applied.
    /// </summary>
    public void UpdateInputData(ControllerDataUpdater dataUpdater)
    {
        lock (syncRoot) updateDataSet.Current.CopyButtonValues(dataUpdater);
    }

    public void Clear()
    {
        ClearAll();
    }

    /// <summary>
    /// Builds a button-only map of KeyCount elements whose ids equal their indices, matching the
    /// button indices written by CopyButtonValues. Names come from Consts.keyboardKeyNames, and the
    /// map has no axes.
    /// </summary>
    private static HardwareControllerMap_Game CreateControllerMap()
    {
        ControllerElementIdentifier[] elementIdentifiers = new ControllerElementIdentifier[KeyCount];
        for (int i = 0; i < elementIdentifiers.Length; i++)
        {
            elementIdentifiers[i] = new ControllerElementIdentifier(i, Consts.keyboardKeyNames[i], Consts.keyboardKeyNames[i], string.Empty, ControllerElementType.Button, true);
        }
        int[] buttonElementIds = new int[KeyCount];
        for (int i = 0; i < KeyCount; i++)
        {
            buttonElementIds[i] = elementIdentifiers[i].id;
        }
        HardwareButtonInfo[] buttonInfos = new HardwareButtonInfo[KeyCount];
        for (int i = 0; i < KeyCount; i++)
        {
            buttonInfos[i] = new HardwareButtonInfo();
        }
        return new HardwareControllerMap_Game("Keyboard", default(HardwareControllerMapIdentifier), elementIdentifiers, buttonElementIds, new int[0], new AxisCalibrationData[0], new AxisRange[0], new HardwareAxisInfo[0], buttonInfos, null);
    }

    public void Dispose()
    {
        Dispose5(true);
        GC.SuppressFinalize(this);
    }

    ~KeyboardSource()
    {
        Dispose5(false);
    }

    /// <summary>
    /// Unsubscribes from the four ReInput events once. The disposed flag makes later calls,
    /// including the finalizer, do nothing.
    /// </summary>
    protected virtual void Dispose5(bool disposing)
    {
        if (disposed)
        {
            return;
        }
        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;
        disposed = true;
    }

    /// <summary>
    /// Fills the buffer with the KeyCodes for one event and returns how many were written (0 to 2).
    /// Layout-dependent keys go through the layout tables. A layout-dependent key with no entry in
    /// the current or 1033 table yields 0, and the event changes no button. Virtual keys not in the
    /// switch also yield 0.
    /// </summary>
    public static int ConvertToKeyCodes(KeyEventInfo state, KeyCode[] buffer)
    {
        int count = 0;
        Keys key = state.Key;
        KeyboardLayouts.KeyboardIdentifier keyboardIdentifier = GetCurrentKeyboardIdentifier();
        NativeInput.MapVirtualKey((uint)key, KeyboardLayouts.VirtualKeyToChar);
        if (IsLayoutDependentKey(key))
        {
            KeyCode layoutKeyCode;
            if (TryGetLayoutKeyCode(key, keyboardIdentifier, out layoutKeyCode))
            {
                buffer[count++] = layoutKeyCode;
            }
            return count;
        }
        switch (key)
        {
            case Keys.None: buffer[count++] = KeyCode.None; break;
            case Keys.Back: buffer[count++] = KeyCode.Backspace; break;
            case Keys.Tab: buffer[count++] = KeyCode.Tab; break;
            case Keys.Clear: buffer[count++] = KeyCode.Clear; break;
            case Keys.Return:
                // Flag bit 2 separates the keypad Enter from the main Return key.
                if (((int)state.ScanFlags & 2) != 0)
                {
                    buffer[count++] = KeyCode.KeypadEnter;
                }
                else
                {
                    buffer[count++] = KeyCode.Return;
                }
                break;
            case Keys.Pause: buffer[count++] = KeyCode.Pause; break;
            case Keys.Capital: buffer[count++] = KeyCode.CapsLock; break;
            case Keys.Escape: buffer[count++] = KeyCode.Escape; break;
            case Keys.Space: buffer[count++] = KeyCode.Space; break;
            case Keys.Prior: buffer[count++] = KeyCode.PageUp; break;
            case Keys.Next: buffer[count++] = KeyCode.PageDown; break;
            case Keys.End: buffer[count++] = KeyCode.End; break;
            case Keys.Home: buffer[count++] = KeyCode.Home; break;
            case Keys.Left: buffer[count++] = KeyCode.LeftArrow; break;
            case Keys.Up: buffer[count++] = KeyCode.UpArrow; break;
            case Keys.Right: buffer[count++] = KeyCode.RightArrow; break;
            case Keys.Down: buffer[count++] = KeyCode.DownArrow; break;
            case Keys.Print: buffer[count++] = KeyCode.Print; break;
            case Keys.Insert: buffer[count++] = KeyCode.Insert; break;
            case Keys.Delete: buffer[count++] = KeyCode.Delete; break;
            case Keys.Help: buffer[count++] = KeyCode.Help; break;
            case Keys.D0: buffer[count++] = KeyCode.Alpha0; break;
            case Keys.D1: buffer[count++] = KeyCode.Alpha1; break;
            case Keys.D2: buffer[count++] = KeyCode.Alpha2; break;
            case Keys.D3: buffer[count++] = KeyCode.Alpha3; break;
            case Keys.D4: buffer[count++] = KeyCode.Alpha4; break;
            case Keys.D5: buffer[count++] = KeyCode.Alpha5; break;
            case Keys.D6: buffer[count++] = KeyCode.Alpha6; break;
            case Keys.D7: buffer[count++] = KeyCode.Alpha7; break;
            case Keys.D8: buffer[count++] = KeyCode.Alpha8; break;
            case Keys.D9: buffer[count++] = KeyCode.Alpha9; break;
            case Keys.A: buffer[count++] = KeyCode.A; break;
            case Keys.B: buffer[count++] = KeyCode.B; break;
            case Keys.C: buffer[count++] = KeyCode.C; break;
            case Keys.D: buffer[count++] = KeyCode.D; break;
            case Keys.E: buffer[count++] = KeyCode.E; break;
            case Keys.F: buffer[count++] = KeyCode.F; break;
            case Keys.G: buffer[count++] = KeyCode.G; break;
            case Keys.H: buffer[count++] = KeyCode.H; break;
            case Keys.I: buffer[count++] = KeyCode.I; break;
            case Keys.J: buffer[count++] = KeyCode.J; break;
            case Keys.K: buffer[count++] = KeyCode.K; break;
            case Keys.L: buffer[count++] = KeyCode.L; break;
            case Keys.M: buffer[count++] = KeyCode.M; break;
            case Keys.N: buffer[count++] = KeyCode.N; break;
            case Keys.O: buffer[count++] = KeyCode.O; break;
            case Keys.P: buffer[count++] = KeyCode.P; break;
            case Keys.Q: buffer[count++] = KeyCode.Q; break;
            case Keys.R: buffer[count++] = KeyCode.R; break;
            case Keys.S: buffer[count++] = KeyCode.S; break;
            case Keys.T: buffer[count++] = KeyCode.T; break;
            case Keys.U: buffer[count++] = KeyCode.U; break;
            case Keys.V: buffer[count++] = KeyCode.V; break;
            case Keys.W: buffer[count++] = KeyCode.W; break;
            case Keys.X: buffer[count++] = KeyCode.X; break;
            case Keys.Y: buffer[count++] = KeyCode.Y; break;
            case Keys.Z: buffer[count++] = KeyCode.Z; break;
            case Keys.LWin: buffer[count++] = KeyCode.LeftCommand; break;
            case Keys.RWin: buffer[count++] = KeyCode.RightCommand; break;
            case Keys.Apps: buffer[count++] = KeyCode.Menu; break;
            case Keys.NumPad0: buffer[count++] = KeyCode.Keypad0; break;
            case Keys.NumPad1: buffer[count++] = KeyCode.Keypad1; break;
            case Keys.NumPad2: buffer[count++] = KeyCode.Keypad2; break;
            case Keys.NumPad3: buffer[count++] = KeyCode.Keypad3; break;
            case Keys.NumPad4: buffer[count++] = KeyCode.Keypad4; break;
            case Keys.NumPad5: buffer[count++] = KeyCode.Keypad5; break;
            case Keys.NumPad6: buffer[count++] = KeyCode.Keypad6; break;
            case Keys.NumPad7: buffer[count++] = KeyCode.Keypad7; break;
            case Keys.NumPad8: buffer[count++] = KeyCode.Keypad8; break;
            case Keys.NumPad9: buffer[count++] = KeyCode.Keypad9; break;
            case Keys.Multiply: buffer[count++] = KeyCode.KeypadMultiply; break;
            case Keys.Add: buffer[count++] = KeyCode.KeypadPlus; break;
            case Keys.Subtract: buffer[count++] = KeyCode.KeypadMinus; break;
            case Keys.Decimal: buffer[count++] = KeyCode.KeypadPeriod; break;
            case Keys.Divide: buffer[count++] = KeyCode.KeypadDivide; break;
            case Keys.F1: buffer[count++] = KeyCode.F1; break;
            case Keys.F2: buffer[count++] = KeyCode.F2; break;
            case Keys.F3: buffer[count++] = KeyCode.F3; break;
            case Keys.F4: buffer[count++] = KeyCode.F4; break;
            case Keys.F5: buffer[count++] = KeyCode.F5; break;
            case Keys.F6: buffer[count++] = KeyCode.F6; break;
            case Keys.F7: buffer[count++] = KeyCode.F7; break;
            case Keys.F8: buffer[count++] = KeyCode.F8; break;
            case Keys.F9: buffer[count++] = KeyCode.F9; break;
            case Keys.F10: buffer[count++] = KeyCode.F10; break;
            case Keys.F11: buffer[count++] = KeyCode.F11; break;
            case Keys.F12: buffer[count++] = KeyCode.F12; break;
            case Keys.F13: buffer[count++] = KeyCode.F13; break;
            case Keys.F14: buffer[count++] = KeyCode.F14; break;
            case Keys.F15: buffer[count++] = KeyCode.F15; break;
            case Keys.NumLock: buffer[count++] = KeyCode.Numlock; break;
            case Keys.Scroll: buffer[count++] = KeyCode.ScrollLock; break;
            case Keys.LShiftKey: buffer[count++] = KeyCode.LeftShift; break;
            case Keys.RShiftKey: buffer[count++] = KeyCode.RightShift; break;
            case Keys.LControlKey: buffer[count++] = KeyCode.LeftControl; break;
            case Keys.RControlKey: buffer[count++] = KeyCode.RightControl; break;
            case Keys.LMenu: buffer[count++] = KeyCode.LeftAlt; break;
            // Right Alt sets both AltGr and RightAlt, which is why the buffer holds two entries.
            case Keys.RMenu:
                buffer[count++] = KeyCode.AltGr;
                buffer[count++] = KeyCode.RightAlt;
                break;
        }
        return count;
    }

    /// <summary>
    /// Returns the identifier for the current keyboard layout, cached per layout handle. The layout
    /// name is parsed as hex: "00000407" gives 1031. An id that does not parse, or that is not an
    /// enum value, falls back to United_States_English.
    /// </summary>
    private static unsafe KeyboardLayouts.KeyboardIdentifier GetCurrentKeyboardIdentifier()
    {
        IntPtr layoutHandle = NativeInput.GetKeyboardLayout(0);
        if (layoutHandle == cachedLayoutHandle)
        {
            return cachedKeyboardIdentifier;
        }
        KeyboardLayouts.KeyboardIdentifier keyboardIdentifier = KeyboardLayouts.KeyboardIdentifier.United_States_English;
        byte* nameBuffer = stackalloc byte[128];
        NativeInput.GetKeyboardLayoutName((IntPtr)nameBuffer);
        string layoutName = Marshal.PtrToStringUni((IntPtr)nameBuffer);
        int layoutId;
        if (int.TryParse(layoutName, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out layoutId))
        {
            int index = ArrayTools.IndexOf<int>(keyboardIdentifierValues, layoutId);
            if (index >= 0)
            {
                keyboardIdentifier = (KeyboardLayouts.KeyboardIdentifier)keyboardIdentifierValues[index];
            }
        }
        cachedLayoutHandle = layoutHandle;
        cachedKeyboardIdentifier = keyboardIdentifier;
        return keyboardIdentifier;
    }

    /// <summary>
    /// Looks in the table for the layout, or in 1033 when none exists. A key missing from a non-US
    /// table is retried in 1033. Example: layout 1031 maps 221 to BackQuote, while 222 is absent
    /// there and resolves to Quote from the 1033 table.
    /// </summary>
    private static bool TryGetLayoutKeyCode(Keys key, KeyboardLayouts.KeyboardIdentifier keyboardIdentifier, out KeyCode keyCode)
    {
        keyCode = KeyCode.None;
        Dictionary<int, KeyCode> dictionary;
        if (!layoutKeyMappings.TryGetValue((int)keyboardIdentifier, out dictionary))
        {
            dictionary = layoutKeyMappings[1033];
        }
        bool found = dictionary.TryGetValue((int)key, out keyCode);
        if (!found && keyboardIdentifier != KeyboardLayouts.KeyboardIdentifier.United_States_English)
        {
            dictionary = layoutKeyMappings[1033];
            found = dictionary.TryGetValue((int)key, out keyCode);
        }
        return found;
    }

    /// <summary>
    /// Linear search of layoutDependentKeys. Repeated entries in that array do not change the
    /// result.
    /// </summary>
    private static bool IsLayoutDependentKey(Keys key)
    {
        return ArrayTools.Contains<int>(layoutDependentKeys, (int)key);
    }
}
