/*
 * Turns Windows keyboard state into per-update-loop button values for a keyboard controller with
 * keyCount buttons. PollKeys reads the full key-state array through GetKeyboardState, compares it
 * with the previous snapshot in keyStates and dispatches a down or up report for each change.
 * DispatchRawEvent is public and also takes reports from other callers; it resolves side-less
 * Shift, Control and Alt codes to a side, records the down state and hands the report to every
 * UpdateLoopState. Each UpdateLoopState maps the report to Unity KeyCodes through
 * MapKeysToKeyCodes, which consults the current keyboard layout for punctuation keys, and keeps
 * held flags plus one-frame press flags. UpdateInputData copies out the flags of the loop PollKeys
 * last selected, and the press flags are cleared at most once per frame. One lock, syncRoot,
 * serialises polling, dispatch, clearing and reading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using UnityEngine;
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.Utils;
using Rewired.Interfaces;

/* ----------------------------
 * Windows Keyboard
 * ---------------------------- */

internal class KeyboardInputSource : IDisposable, IUnifiedKeyboardSource {
    /// <summary>
    /// Also sizes each UpdateLoopState's arrays, the button values written out and the hardware
    /// map, so all of these move together when it changes; ButtonCount reports it.
    /// </summary>
    private const int keyCount = 132; // size of key down buffer
    /// <summary>
    /// 256 matches the one-byte-per-virtual-key array that GetKeyboardState fills, and keyStates
    /// uses the same size so every polled index from 0 to 255 is valid.
    /// </summary>
    private const int keyStateBufferLength = 256; // size of the native key state buffer

    /// <summary>
    /// Holds one UpdateLoopState per update loop enabled in the setting; every dispatched key event
    /// goes to all of them, while PollKeys selects which one is Current for UpdateInputData.
    /// </summary>
    private UpdateLoopDataSet<KeyboardInputSource.UpdateLoopState> updateLoopDataSets;

    private HardwareControllerMap_Game hardwareMap;
    /// <summary>
    /// Refreshed on each poll, each focus change and each time-scale pause change; while false,
    /// DispatchRawEvent drops events before keyStates or any loop state is touched.
    /// </summary>
    private bool inputAllowed;
    /// <summary>
    /// Last value read by UpdateInputCount; only the sign of the change it returns matters, since a
    /// drop clears all key state.
    /// </summary>
    private int inputCount;

    /// <summary>
    /// Lookup from a Unity KeyCode value to its position in Consts._keyboardKeyValues, which is
    /// also the button index used by the loop arrays; -1 marks values that are not in that list.
    /// </summary>
    private static readonly int[] keyValueToIndex;
    /// <summary>
    /// Largest value in that list; the lookup array is one longer so this value is itself a valid
    /// index.
    /// </summary>
    private static readonly int maxKeyValue;

    /// <summary>
    /// Guards keyStates, keyboardReport and the loop states; a C# lock is re-entrant on the same
    /// thread, so PollKeys can call DispatchRawEvent, which locks again, while already holding it.
    /// </summary>
    private readonly object syncRoot = new object();
    private bool disposed;

    /// <summary>
    /// Last known down state per virtual-key code, written by DispatchRawEvent and read by PollKeys
    /// to detect changes; because the write happens after the inputAllowed check, a key still down
    /// when input becomes allowed again is reported as a fresh press on the next poll.
    /// </summary>
    private bool[] keyStates = new bool[keyStateBufferLength]; // key up/down buffer
    /// <summary>
    /// One report object reused for every polled event; every field is overwritten before each
    /// dispatch, so nothing from the previous key carries over.
    /// </summary>
    private readonly KeyboardReport keyboardReport = new KeyboardReport();

    /// <summary>
    /// Cache of the last layout handle seen and the identifier derived from it, shared by every
    /// instance; the handle starts as IntPtr.Zero, so the first lookup that sees a non-zero handle
    /// reads the layout name.
    /// </summary>
    private static IntPtr currentKeyboardLayout;
    private static KeyboardLayouts.KeyboardIdentifier currentKeyboardId;

    /// <summary>
    /// All values of the KeyboardIdentifier enum; a parsed layout number is accepted only when it
    /// appears here.
    /// </summary>
    private static readonly int[] keyboardIdentifierValues;

    /// <summary>
    /// Per-layout tables from virtual-key code to KeyCode; the table stored under 1033 is the
    /// fallback both for layouts without a table and for keys a layout's own table lacks.
    /// </summary>
    private static Dictionary<int, Dictionary<int, KeyCode>> specialKeyMappings;

    /// <summary>
    /// Virtual-key codes that MapKeysToKeyCodes resolves only through the layout tables instead of
    /// its fixed switch.
    /// </summary>
    private static readonly int[] layoutSpecificKeys;

    /// <summary>
    /// Builds the KeyCode-to-index lookup in two passes: first find the largest value so the array
    /// can be sized, then fill it with -1 and store each value's position.
    /// </summary>
    static KeyboardInputSource() {
        // Cache key value to key index map for fast lookup
        var keyValues = Consts._keyboardKeyValues;
        int count = keyValues.Length;
        for (int i = 0; i < count; i++) {
            if (keyValues[i] > maxKeyValue) maxKeyValue = keyValues[i];
        }
        // Example: with key values {8, 9, 13}, maxKeyValue is 13, the array gets 14 slots, slots
        // 8, 9 and 13 receive 0, 1 and 2, and every other slot stays -1.
        keyValueToIndex = new int[maxKeyValue + 1];
        ArrayTools.Fill(keyValueToIndex, -1);
        // If a value appeared twice in the list, its later position would overwrite the earlier
        // one.
        for (int i = 0; i < count; i++) {
            keyValueToIndex[keyValues[i]] = i;
        }

        // Starting identifier, used until GetKeyboardIdentifier first reads a real layout.
        currentKeyboardId = KeyboardLayouts.KeyboardIdentifier.United_States_English;

        // Read once as plain ints so parsed layout numbers can be compared against them directly.
        keyboardIdentifierValues = (int[])Enum.GetValues(typeof(KeyboardLayouts.KeyboardIdentifier));

        // Only four layouts have tables: the 1033 table maps twelve punctuation codes, with both
        // VK_OEM_3 and VK_OEM_8 giving BackQuote, while each of the other three overrides just two
        // codes and relies on the 1033 table for the rest.
        specialKeyMappings = new Dictionary<int, Dictionary<int, KeyCode>> {
            { 1033,
                new Dictionary<int, KeyCode>
                {
                    { (int)VirtualKeys.VK_OEM_7, KeyCode.Quote },                   // '
                    { (int)VirtualKeys.VK_OEM_COMMA, KeyCode.Comma },               // ,
                    { (int)VirtualKeys.VK_OEM_MINUS, KeyCode.Minus },               // -
                    { (int)VirtualKeys.VK_OEM_PERIOD, KeyCode.Period },             // .
                    { (int)VirtualKeys.VK_OEM_2, KeyCode.Slash },                   // /
                    { (int)VirtualKeys.VK_OEM_1, KeyCode.Semicolon },               // ;
                    { (int)VirtualKeys.VK_OEM_PLUS, KeyCode.Equals },               // =
                    { (int)VirtualKeys.VK_OEM_4, KeyCode.LeftBracket },             // [
                    { (int)VirtualKeys.VK_OEM_5, KeyCode.Backslash },               // \
                    { (int)VirtualKeys.VK_OEM_6, KeyCode.RightBracket },            // ]
                    { (int)VirtualKeys.VK_OEM_3, KeyCode.BackQuote },               // `
                    { (int)VirtualKeys.VK_OEM_8, KeyCode.BackQuote }                // `
                }
            },
            { 2057,
                new Dictionary<int, KeyCode>
                {
                    { (int)VirtualKeys.VK_OEM_8, KeyCode.BackQuote },               // `
                    { (int)VirtualKeys.VK_OEM_3, KeyCode.Quote }                    // '
                }
            },
            { 1106,
                new Dictionary<int, KeyCode>
                {
                    { (int)VirtualKeys.VK_OEM_8, KeyCode.BackQuote },               // `
                    { (int)VirtualKeys.VK_OEM_3, KeyCode.Quote }                    // '
                }
            },
            { 1031,
                new Dictionary<int, KeyCode>
                {
                    { (int)VirtualKeys.VK_OEM_4, KeyCode.Backslash },               // \
                    { (int)VirtualKeys.VK_OEM_6, KeyCode.BackQuote }                // `
                }
            }
        };

        // Membership here sends a key down the layout path, which yields at most one KeyCode, and
        // none when neither its layout's table nor the 1033 table maps it.
        layoutSpecificKeys = new int[] {
                    (int)VirtualKeys.VK_OEM_1,                      // |
                    (int)VirtualKeys.VK_OEM_2,                      // |
                    (int)VirtualKeys.VK_OEM_3,                      // |
                    (int)VirtualKeys.VK_OEM_4,                      // |
                    (int)VirtualKeys.VK_OEM_5,                      // |
                    (int)VirtualKeys.VK_OEM_6,                      // |
                    (int)VirtualKeys.VK_OEM_7,                      // |
                    (int)VirtualKeys.VK_OEM_8,                      // |
                    (int)VirtualKeys.VK_OEM_102,                    // | These keys require a language specific lookup
                    (int)VirtualKeys.VK_OEM_102,                    // |
                    (int)VirtualKeys.VK_OEM_CLEAR,                  // |
                    (int)VirtualKeys.VK_OEM_6,                      // |
                    (int)VirtualKeys.VK_OEM_COMMA,                  // |
                    (int)VirtualKeys.VK_OEM_MINUS,                  // |
                    (int)VirtualKeys.VK_OEM_4,                      // |
                    (int)VirtualKeys.VK_OEM_PERIOD,                 // |
                    (int)VirtualKeys.VK_OEM_5,                      // |
                    (int)VirtualKeys.VK_OEM_PLUS,                   // |
                    (int)VirtualKeys.VK_OEM_2,                      // |
                    (int)VirtualKeys.VK_OEM_7,                      // |
                    (int)VirtualKeys.VK_OEM_1,                      // |
                    (int)VirtualKeys.VK_OEM_3                       // |
                };
    }

    /// <summary>
    /// Setup order: record the input count, create one loop state per loop type in the setting,
    /// read whether keyboard input is allowed, then subscribe to the four ReInput events that
    /// Dispose3 later removes.
    /// </summary>
    public KeyboardInputSource(UpdateLoopSetting updateLoopSetting) {
        // Sets the baseline so the first OnInputCountChanged compares against the real starting
        // value rather than 0.
        UpdateInputCount();

        updateLoopDataSets = new UpdateLoopDataSet<KeyboardInputSource.UpdateLoopState>(updateLoopSetting);
        // Pooled list, released at the end of the using block; it only lives long enough to
        // enumerate the loop types.
        using(var tleList = TempListPool.GetTList<UpdateLoopType>(3)) {
            var tleList_list = tleList.list;
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, tleList_list);
            // Slot i receives a state for the i-th loop type in the order ToUpdateLoopTypes
            // produced them.
            for(var i = 0; i < tleList_list.Count; i++) updateLoopDataSets[i] = new UpdateLoopState(tleList_list[i]);
        }
        // Initial value; later polls and events keep it current.
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        ReInput.UpdateEndedEvent += OnUpdateEnded;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
    }

    public InputSource Source { get { return InputSource.KeyboardWindows; } }

    public HardwareControllerMap_Game HardwareMap {
        get {
            // Built on first access and reused afterwards.
            if(hardwareMap == null) hardwareMap = CreateHardwareMap();
            return hardwareMap;
        }
    }

    public int ButtonCount { get { return KeyboardInputSource.keyCount; } }
    /// <summary>
    /// The keyboard has no controller extension.
    /// </summary>
    public Controller.Extension ControllerExtension { get { return null; } }

    /// <summary>
    /// Selects the current loop set and turns key-state changes since the previous poll into
    /// reports; UpdateInputData reads whichever set was selected here most recently.
    /// </summary>
    public void PollKeys(UpdateLoopType updateLoop) {

        updateLoopDataSets.SetUpdateLoop(updateLoop);
        // Refreshed before scanning so DispatchRawEvent filters this poll's events with the
        // current permission.
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);

        lock(syncRoot) {
            // Any exception inside is caught and dropped, which ends the poll at that key; events
            // already dispatched for earlier keys stay applied.
            try {
                unsafe {
                    // A fresh 256-byte buffer on the stack for each call; only this poll's
                    // contents are used.
                    byte* keyboardState = stackalloc byte[keyStateBufferLength];
                    bool isDown;
                    // Get keyboard input
                    if(NativeInput.GetKeyboardState((IntPtr)keyboardState)) {
                        // i is the virtual-key code itself, so it indexes both the native buffer
                        // and keyStates.
                        for(int i = 0; i < KeyboardInputSource.keyStateBufferLength; i++) {
                            // Skip unhandled keys
                            switch(i) {
                                // Because these codes are skipped, polled reports never reach the
                                // ShiftKey, ControlKey or Menu cases in DispatchRawEvent; the
                                // sided codes such as VK_LSHIFT carry the modifier state instead.
                                case VirtualKeys.VK_LBUTTON: // mouse buttons are not keyboard keys
                                case VirtualKeys.VK_RBUTTON:
                                case VirtualKeys.VK_MBUTTON:
                                case VirtualKeys.VK_XBUTTON1:
                                case VirtualKeys.VK_XBUTTON2:
                                case VirtualKeys.VK_SHIFT: // this is handled by VK_RSHIFT and VK_LSHIFT
                                case VirtualKeys.VK_CONTROL: // this is handled by VK_RCONTROL and VK_LCONTROL
                                case VirtualKeys.VK_MENU: // this is handled by VK_RMENU and VK_LMENU
                                    continue;
                                default:
                                    break;
                            }

                            // Get key down state
                            isDown = (keyboardState[i] & 0x80) != 0;
                            // The high bit (0x80) of each byte is the down flag. Only transitions
                            // are reported: up to down gives a KeyFirst/Make report, down to up
                            // gives a KeyUp/Break report, and unchanged keys are skipped. Example:
                            // A pressed since the last poll gives one KeyFirst; still held on the
                            // next poll gives nothing.
                            if(!keyStates[i]) {
                                if(!isDown) {
                                    continue; // Key is still up and was up last time, so skip input
                                }
                                // A fresh event id for every report, stamped with ReInput's real
                                // time.
                                keyboardReport.AssignEventId();
                                keyboardReport.Timestamp = ReInput.realTime;
                                keyboardReport.Device = IntPtr.Zero;
                                keyboardReport.Key = (Rewired.Libraries.SharpDX.Windows.Forms.Keys)i; // assign the key code (need to cast, values are the same)
                                // Polled reports carry no scan code and no E0 flag, so
                                // MapKeysToKeyCodes takes its non-E0 branch; for example, Return
                                // maps to KeyCode.Return.
                                keyboardReport.MakeCode = 0;
                                keyboardReport.ScanFlags = Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags.Make;
                                keyboardReport.State = Rewired.Libraries.SharpDX.RawInput.KeyState.KeyFirst;
                                keyboardReport.ExtraInformation = 0;
                                DispatchRawEvent(keyboardReport);
                            } else { // Key was down last time
                                if(isDown) {
                                    continue; //key is still down and was down last time, so skip input
                                }
                                // Get key up event
                                keyboardReport.AssignEventId();
                                // Same fields as the press report, with Break and KeyUp marking
                                // the release.
                                keyboardReport.Timestamp = ReInput.realTime;
                                keyboardReport.Device = IntPtr.Zero;
                                keyboardReport.Key = (Rewired.Libraries.SharpDX.Windows.Forms.Keys)i;
                                keyboardReport.MakeCode = 0;
                                keyboardReport.ScanFlags = Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags.Break;
                                keyboardReport.State = Rewired.Libraries.SharpDX.RawInput.KeyState.KeyUp;
                                keyboardReport.ExtraInformation = 0;
                                DispatchRawEvent(keyboardReport);
                            }
                        }
                    }
                }
            } catch { }
        }
    }

    /// <summary>
    /// Rewrites side-less modifier codes to a sided key, then records the down state in keyStates
    /// and passes the report to every loop state. For Shift it may instead dispatch itself zero,
    /// one or two times with a sided key, and a Control event whose scan code resolves to no sided
    /// key is dropped.
    /// </summary>
    public void DispatchRawEvent(KeyboardReport rawInput) {

        // Dropped events leave keyStates and all loop states unchanged.
        if(!inputAllowed) return;

        // Override certain key values since extended key flag messes them up
        {
            Rewired.Libraries.SharpDX.Windows.Forms.Keys temp2;
            switch(rawInput.Key) {
                case Rewired.Libraries.SharpDX.Windows.Forms.Keys.ShiftKey:
                    // First try the scan code: MapVirtualKey with MAPVK_VSC_TO_VK_EX gives the
                    // sided code when the scan code identifies it, and the report then continues
                    // with only its key changed.
                    rawInput.Key = (Rewired.Libraries.SharpDX.Windows.Forms.Keys)NativeInput.MapVirtualKey(
                        (uint)rawInput.MakeCode, KeyboardLayouts.MAPVK_VSC_TO_VK_EX);
                    if(rawInput.Key == Rewired.Libraries.SharpDX.Windows.Forms.Keys.LShiftKey ||
                        rawInput.Key == Rewired.Libraries.SharpDX.Windows.Forms.Keys.RShiftKey) break;

                    // Otherwise the side is inferred from current Shift states; here KeyFirst,
                    // SystemKeyDown and KeyLast all count as down, a wider set than the state
                    // buffer below uses.
                    var shiftState = rawInput.State;
                    bool isDown = shiftState == Rewired.Libraries.SharpDX.RawInput.KeyState.KeyFirst ||
                        shiftState == Rewired.Libraries.SharpDX.RawInput.KeyState.SystemKeyDown ||
                        shiftState == Rewired.Libraries.SharpDX.RawInput.KeyState.KeyLast;
                    // GetKeyState reports the state as of the thread's last processed input
                    // message; the high bit 0x8000 means down.
                    bool leftState = (NativeInput.GetKeyState(VirtualKeys.VK_LSHIFT) & 0x8000) != 0;
                    bool rightState = (NativeInput.GetKeyState(VirtualKeys.VK_RSHIFT) & 0x8000) != 0;

                    // On a press, GetAsyncKeyState tells which Shift keys are physically down
                    // right now, and a report is sent for each: both down gives two reports,
                    // neither gives none. The recursive calls carry a sided key, so they skip this
                    // case.
                    if(isDown) {
                        bool leftAsyncState = (NativeInput.GetAsyncKeyState(VirtualKeys.VK_LSHIFT) & 0x8000) != 0;
                        bool rightAsyncState = (NativeInput.GetAsyncKeyState(VirtualKeys.VK_RSHIFT) & 0x8000) != 0;
                        if(leftAsyncState) {
                            rawInput.Key = Rewired.Libraries.SharpDX.Windows.Forms.Keys.LShiftKey;
                            DispatchRawEvent(rawInput);
                        }
                        if(rightAsyncState) {
                            rawInput.Key = Rewired.Libraries.SharpDX.Windows.Forms.Keys.RShiftKey;
                            DispatchRawEvent(rawInput);
                        }
                        return;
                    }

                    // On a release, the side still down per GetKeyState is taken as the one not
                    // released. Example: left still down and right up sends the release as
                    // RShiftKey. Both still down releases nothing; neither down releases both.
                    if(leftState) {
                        if(rightState) return;
                        rawInput.Key = Rewired.Libraries.SharpDX.Windows.Forms.Keys.RShiftKey;
                    } else if(rightState) {
                        rawInput.Key = Rewired.Libraries.SharpDX.Windows.Forms.Keys.LShiftKey;
                    } else {
                        rawInput.Key = Rewired.Libraries.SharpDX.Windows.Forms.Keys.LShiftKey;
                        DispatchRawEvent(rawInput);
                        rawInput.Key = Rewired.Libraries.SharpDX.Windows.Forms.Keys.RShiftKey;
                        DispatchRawEvent(rawInput);
                        return;
                    }
                    break;
                case Rewired.Libraries.SharpDX.Windows.Forms.Keys.ControlKey:
                    temp2 = (Rewired.Libraries.SharpDX.Windows.Forms.Keys)NativeInput.MapVirtualKey(
                        (uint)rawInput.MakeCode, KeyboardLayouts.MAPVK_VSC_TO_VK_EX);
                    // A scan code that maps to neither sided Control key causes the event to be
                    // dropped entirely.
                    if(temp2 != Rewired.Libraries.SharpDX.Windows.Forms.Keys.LControlKey &&
                        temp2 != Rewired.Libraries.SharpDX.Windows.Forms.Keys.RControlKey) return;
                    // The E0 scan flag selects the right-hand key; without it the left-hand key is
                    // used.
                    rawInput.Key = (rawInput.ScanFlags & Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags.E0) != 0
                        ? Rewired.Libraries.SharpDX.Windows.Forms.Keys.RControlKey
                        : Rewired.Libraries.SharpDX.Windows.Forms.Keys.LControlKey;
                    break;
                case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Menu:
                    // The same E0 rule picks RMenu or LMenu.
                    rawInput.Key = (rawInput.ScanFlags & Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags.E0) != 0
                        ? Rewired.Libraries.SharpDX.Windows.Forms.Keys.RMenu
                        : Rewired.Libraries.SharpDX.Windows.Forms.Keys.LMenu;
                    break;
                default:
                    break;
            }
        }

        lock(syncRoot) {
            // Only KeyFirst and SystemKeyDown count as down for keyStates and the loop states; any
            // other state stores up. The rewrite above runs outside this lock unless the caller
            // already holds it.
            var state = rawInput.State;

            // Update key state buffer
            keyStates[(int)rawInput.Key] =
                (state == Rewired.Libraries.SharpDX.RawInput.KeyState.KeyFirst || state == Rewired.Libraries.SharpDX.RawInput.KeyState.SystemKeyDown);

            // Every loop set receives the event, not just the current one, so each loop sees all
            // presses regardless of which loop is running.
            var temp3 = updateLoopDataSets.Count;
            for(int i = 0; i < temp3; i++) {
                updateLoopDataSets[i].ProcessKeyEvent(rawInput);
            }
        }
    }

    /// <summary>
    /// Any state change clears all held and pressed keys, whatever the argument.
    /// </summary>
    public void OnStateChanged(bool changed) { ClearAll(); }

    /// <summary>
    /// Replaces inputCount with the setting value, or 1 when the lookup fails, and returns new
    /// minus old. Example: old 2 and new 1 returns -1.
    /// </summary>
    private int UpdateInputCount() {
        int oldInputCount = inputCount;

        int value;
        if(SettingsLookup.xDglgHSZgKbUaahNcUxUgQvQWkX(AxisState.kImRoxswRhISAkbMtBrwKahzbJLj, out value)) inputCount = value;
        else inputCount = 1;

        return inputCount - oldInputCount;
    }

    /// <summary>
    /// Only a decrease clears: 2 to 1 returns -1 and clears everything, while 1 to 2 returns 1 and
    /// leaves state alone.
    /// </summary>
    public void OnInputCountChanged(bool changed) { if(UpdateInputCount() < 0) ClearAll(); }

    /// <summary>
    /// Focus gain only refreshes the flag; on focus loss, held and pressed keys are cleared if
    /// input is no longer allowed, since releases arriving while it is disallowed would be dropped.
    /// </summary>
    private void OnApplicationFocusChanged(bool focused) {
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        if(focused) return;
        if(!inputAllowed) ClearAll();
    }

    /// <summary>
    /// Editor pause changes leave key state untouched.
    /// </summary>
    private void OnEditorPauseChanged(bool paused) {
    }

    private void OnTimeScalePauseChanged(bool paused) {
        // Acts only when the configured loops include FixedUpdate; it then refreshes permission
        // and drops the fixed-update set's one-frame presses, leaving held keys as they are.
        if(((int)ReInput.configVars.updateLoop & (int)UpdateLoopSetting.FixedUpdate) == 0) return;
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        lock(syncRoot) updateLoopDataSets[updateLoopDataSets.fixedUpdateSetIndex].ClearPendingStates();
    }

    private void OnUpdateEnded(UpdateLoopType loopType) {
        // Clears the ending loop's one-frame presses unless WriteButtonValues already did so this
        // frame.
        lock(syncRoot) updateLoopDataSets.Get(loopType).Commit();
    }

    /// <summary>
    /// Clears held and pressed flags in every loop set but leaves keyStates as is, so a key held
    /// through a clear sends no new press until it is released and pressed again.
    /// </summary>
    private void ClearAll() {
        int setCount; int i;
        lock(syncRoot) {
            setCount = updateLoopDataSets.Count;
            for(i = 0; i < setCount; i++) updateLoopDataSets[i].ClearAllStates();
        }
    }

    /// <summary>
    /// Writes the current loop set's buttons; Current is the set chosen by the most recent
    /// PollKeys.
    /// </summary>
    public void UpdateInputData(ControllerDataUpdater dataUpdater) { lock(syncRoot) updateLoopDataSets.Current.WriteButtonValues(dataUpdater); }

    /// <summary>
    /// Same as ClearAll, exposed for outside callers.
    /// </summary>
    public void Clear() { ClearAll(); }

    /// <summary>
    /// Key state for one update loop: keyHeld follows the latest down or up event per button, and
    /// keyDown latches a press until the frame's clear, so a press and release between two reads
    /// still shows once.
    /// </summary>
    private class UpdateLoopState {
        /// <summary>
        /// Matches the most KeyCodes MapKeysToKeyCodes writes for one event, which happens for
        /// right Alt.
        /// </summary>
        private const int maxKeyCodesPerEvent = 2;

        /// <summary>
        /// One buffer shared by every instance and overwritten on each event.
        /// </summary>
        private static readonly KeyCode[] keyCodeBuffer = new KeyCode[maxKeyCodesPerEvent]; // a key event can produce up to 2 KeyCodes

        private readonly UpdateLoopType updateLoop;

        /// <summary>
        /// Both are indexed by the position from keyValueToIndex, matching the button order written
        /// out.
        /// </summary>
        private bool[] keyHeld;
        private bool[] keyDown;

        /// <summary>
        /// Frame number of the last keyDown clear; comparing against it limits clearing to once per
        /// frame.
        /// </summary>
        private uint lastClearedFrame;
        public UpdateLoopState(UpdateLoopType updateLoop) {
            this.updateLoop = updateLoop;
            keyHeld = new bool[keyCount]; // key held
            keyDown = new bool[keyCount]; // key down event
        }

        /// <summary>
        /// Maps the report to 0 to 2 KeyCodes and updates the flags of each; a KeyCode value
        /// outside the lookup array is ignored.
        /// </summary>
        public void ProcessKeyEvent(KeyboardReport rawInput) {
            bool isDown;
            int count = KeyboardInputSource.MapKeysToKeyCodes(rawInput, keyCodeBuffer);
            for(int i = 0; i < count; i++) {
                var keyValue = (int)keyCodeBuffer[i];
                if(keyValue < 0 || keyValue >= KeyboardInputSource.keyValueToIndex.Length) continue;
                var state = rawInput.State;
                isDown = state == Rewired.Libraries.SharpDX.RawInput.KeyState.KeyFirst || state == Rewired.Libraries.SharpDX.RawInput.KeyState.SystemKeyDown;

                var keyIndex = KeyboardInputSource.keyValueToIndex[keyValue];
                // Example: key up, then KeyFirst arrives: wasDown is false and isDown true, so
                // keyHeld and keyDown are both set. A repeated KeyFirst while held leaves keyDown
                // alone, and KeyUp clears keyHeld but keeps keyDown until the next clear.
                var wasDown = keyHeld[keyIndex]; // get old value
                keyHeld[keyIndex] = isDown; // set new value
                if(wasDown || !isDown) continue; // if was already down or key is up, skip
                keyDown[keyIndex] = true;
            }
        }

        /// <summary>
        /// Button i is true if the key is held or was pressed since the last clear. Example:
        /// pressed and released before this call leaves keyHeld false and keyDown true, so the
        /// button reads true this once.
        /// </summary>
        public void WriteButtonValues(ControllerDataUpdater dataUpdater) {

            var buttonValues = dataUpdater.buttonValues;
            for(int i = 0; i < keyCount; i++) {
                buttonValues[i] = keyHeld[i] || keyDown[i];
            }
            // Clearing after writing means a latched press is reported in one read, and a later
            // Commit in the same frame does nothing.
            ClearPendingIfNewFrame();
        }

        /// <summary>
        /// Called when an update loop ends; it clears only if this frame hasn't been cleared yet.
        /// </summary>
        public void Commit() { ClearPendingIfNewFrame(); }

        private void ClearPendingIfNewFrame() {

            // Example: in frame 10, WriteButtonValues writes, clears and records 10; a Commit in
            // frame 10 then returns early, and presses arriving later in frame 10 stay latched
            // until the write or commit in frame 11.
            if(lastClearedFrame == ReInput.absFrame) return;
            ClearPendingStates();
            lastClearedFrame = ReInput.absFrame;
        }

        /// <summary>
        /// Drops one-frame presses only; held keys stay.
        /// </summary>
        public void ClearPendingStates() {
            Array.Clear(keyDown, 0, KeyboardInputSource.keyCount);
        }

        /// <summary>
        /// Resets both held and pressed flags, as ClearAll needs on focus loss and state or
        /// input-count changes.
        /// </summary>
        public void ClearAllStates() {
            Array.Clear(keyHeld, 0, KeyboardInputSource.keyCount);
            Array.Clear(keyDown, 0, KeyboardInputSource.keyCount);
        }
    }

    /// <summary>
    /// Builds a button-only map with keyCount buttons: element i gets id i and the name
    /// Consts.keyboardKeyNames[i], so that array needs at least keyCount entries.
    /// </summary>
    private static HardwareControllerMap_Game CreateHardwareMap() {

        var tempKeyCodes = new int[KeyboardInputSource.keyCount];
        var tempHardwareButtonDefs = new HardwareButtonInfo[KeyboardInputSource.keyCount];
        int i;

        var temp2 = new ControllerElementIdentifier[KeyboardInputSource.keyCount];
        for(i = 0; i < temp2.Length; i++) {
            // The same key name fills both name arguments.
            temp2[i] = new ControllerElementIdentifier(i, Consts.keyboardKeyNames[i], Consts.keyboardKeyNames[i], string.Empty, ControllerElementType.Button, true);
        }

        // Button key codes equal the element ids, 0 to keyCount-1.
        for(i = 0; i < KeyboardInputSource.keyCount; i++) {
            tempKeyCodes[i] = temp2[i].id;
        }

        for(i = 0; i < KeyboardInputSource.keyCount; i++) {
            tempHardwareButtonDefs[i] = new HardwareButtonInfo();
        }

        // Empty axis arrays and a default identifier; only buttons are described.
        return new HardwareControllerMap_Game(
            "Keyboard",
            default(HardwareControllerMapIdentifier),
            temp2,
            tempKeyCodes,
            new int[0],
            new AxisCalibrationData[0],
            new AxisRange[0],
            new HardwareAxisInfo[0],
            tempHardwareButtonDefs,
            null
        );
    }

    /// <summary>
    /// Unsubscribes from the ReInput events and skips finalization, since the finalizer would only
    /// repeat that work.
    /// </summary>
    public void Dispose() {
        Dispose3(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs only when Dispose was never called.
    /// </summary>
    ~KeyboardInputSource() { Dispose3(false); }

    protected virtual void Dispose3(bool disposing) {
        // Repeat calls return at once, so the unsubscribing happens at most once.
        if(disposed) return;
        disposed = true;
        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;
    }

    /// <summary>
    /// Returns the cached identifier while the thread's layout handle is unchanged; otherwise it
    /// reads the layout name, parses it as hex and keeps the number only if it is a
    /// KeyboardIdentifier value, falling back to United_States_English.
    /// </summary>
    private static unsafe KeyboardLayouts.KeyboardIdentifier GetKeyboardIdentifier() {
        // Check if the keyboard layout changed
        IntPtr keyboardLayout = NativeInput.GetKeyboardLayout(0);
        // GetKeyboardLayout(0) gives the calling thread's layout; comparing handles avoids
        // re-reading the name on every key event.
        if(keyboardLayout == KeyboardInputSource.currentKeyboardLayout) return KeyboardInputSource.currentKeyboardId;

        // Keyboard layout changed - get the new keyboard identifier
        var newKeyboardId = KeyboardLayouts.KeyboardIdentifier.United_States_English;
        // 128 bytes leave room for 64 UTF-16 characters, read back with PtrToStringUni.
        byte* s = stackalloc byte[128];
        NativeInput.GetKeyboardLayoutName(new IntPtr(s));
        var kblStr = Marshal.PtrToStringUni(new IntPtr(s));
        int kblInt = 0;

        // Example: a name of "00000407" parses as hex to 0x407, which is 1031, and becomes the
        // identifier only if the enum has that value; a name that fails to parse or is missing
        // from the enum leaves United_States_English.
        if(int.TryParse(kblStr, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out kblInt)) {
            int index = ArrayTools.IndexOf(KeyboardInputSource.keyboardIdentifierValues, kblInt);
            if(index >= 0) newKeyboardId = (KeyboardLayouts.KeyboardIdentifier)KeyboardInputSource.keyboardIdentifierValues[index];
        }

        // The fallback is cached too, so an unknown layout is not looked up again until the handle
        // changes.
        KeyboardInputSource.currentKeyboardLayout = keyboardLayout;
        KeyboardInputSource.currentKeyboardId = newKeyboardId;
        return newKeyboardId;
    }

    /// <summary>
    /// Looks the key up in the layout's table, using the 1033 table when the layout has none, then
    /// retries the 1033 table when a non-US layout's table lacks the key. Example: 1031 with
    /// VK_OEM_4 gives Backslash; with VK_OEM_COMMA its table misses, and the retry gives Comma.
    /// Returns false, keyCode left at default, when nothing maps it.
    /// </summary>
    private static bool TryGetSpecialKeyCode(Rewired.Libraries.SharpDX.Windows.Forms.Keys key, KeyboardLayouts.KeyboardIdentifier keyboardId, out KeyCode keyCode) {
        keyCode = 0;

        Dictionary<int, KeyCode> mappings;

        // Get the dictionary of special character mappings
        if(!KeyboardInputSource.specialKeyMappings.TryGetValue((int)keyboardId, out mappings)) mappings = KeyboardInputSource.specialKeyMappings[1033];

        // Find the mapping
        bool found = mappings.TryGetValue((int)key, out keyCode);

        // If not found it could be due to an unsupported keyboard layout, so use US keys
        if(!found && keyboardId != KeyboardLayouts.KeyboardIdentifier.United_States_English) {
            mappings = KeyboardInputSource.specialKeyMappings[1033];
            found = mappings.TryGetValue((int)key, out keyCode);
        }

        return found;
    }

    /// <summary>
    /// Linear scan of a short list, run on every key event.
    /// </summary>
    private static bool RequiresLayoutLookup(Rewired.Libraries.SharpDX.Windows.Forms.Keys key) { return ArrayTools.Contains(KeyboardInputSource.layoutSpecificKeys, (int)key); }

    /// <summary>
    /// Writes the Unity KeyCodes for one report into buffer, which needs room for two, and returns
    /// how many it wrote: 0 for unsupported keys, 1 for most keys and 2 for right Alt.
    /// </summary>
    public static int MapKeysToKeyCodes(KeyboardReport report, KeyCode[] buffer) {

        // Returns up to 2 KeyCodes
        int effectiveLength = 0;
        var vkey = report.Key;
        // Checks the current layout on every call; the cache in GetKeyboardIdentifier reduces this
        // to a handle comparison when nothing changed.
        var keyboardId = KeyboardInputSource.GetKeyboardIdentifier();

        // Layout-dependent keys return here with 0 or 1 codes and never reach the switch.
        if(KeyboardInputSource.RequiresLayoutLookup(vkey)) { // one of these keycodes requires layout specific handling
            KeyCode specialMappingKeyCode;
            if(KeyboardInputSource.TryGetSpecialKeyCode(vkey, keyboardId, out specialMappingKeyCode)) {
                buffer[effectiveLength++] = specialMappingKeyCode;
            }
            return effectiveLength;
        }

        switch(vkey) {
            // None yields one KeyCode.None entry rather than zero entries.
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.None:
                buffer[effectiveLength++] = KeyCode.None;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Back:
                buffer[effectiveLength++] = KeyCode.Backspace;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Tab:
                buffer[effectiveLength++] = KeyCode.Tab;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Clear:
                buffer[effectiveLength++] = KeyCode.Clear;
                break;
            // The E0 flag separates keypad Enter from the main Return key: Return with E0 gives
            // KeypadEnter, without it gives Return.
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Return:
                buffer[effectiveLength++] = (report.ScanFlags & Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags.E0) != 0
                    ? KeyCode.KeypadEnter
                    : KeyCode.Return;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Pause:
                buffer[effectiveLength++] = KeyCode.Pause;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Capital:
                buffer[effectiveLength++] = KeyCode.CapsLock;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Escape:
                buffer[effectiveLength++] = KeyCode.Escape;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Space:
                buffer[effectiveLength++] = KeyCode.Space;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Prior:
                buffer[effectiveLength++] = KeyCode.PageUp;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Next:
                buffer[effectiveLength++] = KeyCode.PageDown;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.End:
                buffer[effectiveLength++] = KeyCode.End;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Home:
                buffer[effectiveLength++] = KeyCode.Home;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Left:
                buffer[effectiveLength++] = KeyCode.LeftArrow;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Up:
                buffer[effectiveLength++] = KeyCode.UpArrow;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Right:
                buffer[effectiveLength++] = KeyCode.RightArrow;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Down:
                buffer[effectiveLength++] = KeyCode.DownArrow;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Print:
                buffer[effectiveLength++] = KeyCode.Print;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Insert:
                buffer[effectiveLength++] = KeyCode.Insert;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Delete:
                buffer[effectiveLength++] = KeyCode.Delete;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Help:
                buffer[effectiveLength++] = KeyCode.Help;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D0:
                buffer[effectiveLength++] = KeyCode.Alpha0;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D1:
                buffer[effectiveLength++] = KeyCode.Alpha1;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D2:
                buffer[effectiveLength++] = KeyCode.Alpha2;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D3:
                buffer[effectiveLength++] = KeyCode.Alpha3;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D4:
                buffer[effectiveLength++] = KeyCode.Alpha4;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D5:
                buffer[effectiveLength++] = KeyCode.Alpha5;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D6:
                buffer[effectiveLength++] = KeyCode.Alpha6;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D7:
                buffer[effectiveLength++] = KeyCode.Alpha7;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D8:
                buffer[effectiveLength++] = KeyCode.Alpha8;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D9:
                buffer[effectiveLength++] = KeyCode.Alpha9;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.A:
                buffer[effectiveLength++] = KeyCode.A;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.B:
                buffer[effectiveLength++] = KeyCode.B;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.C:
                buffer[effectiveLength++] = KeyCode.C;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.D:
                buffer[effectiveLength++] = KeyCode.D;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.E:
                buffer[effectiveLength++] = KeyCode.E;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F:
                buffer[effectiveLength++] = KeyCode.F;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.G:
                buffer[effectiveLength++] = KeyCode.G;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.H:
                buffer[effectiveLength++] = KeyCode.H;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.I:
                buffer[effectiveLength++] = KeyCode.I;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.J:
                buffer[effectiveLength++] = KeyCode.J;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.K:
                buffer[effectiveLength++] = KeyCode.K;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.L:
                buffer[effectiveLength++] = KeyCode.L;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.M:
                buffer[effectiveLength++] = KeyCode.M;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.N:
                buffer[effectiveLength++] = KeyCode.N;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.O:
                buffer[effectiveLength++] = KeyCode.O;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.P:
                buffer[effectiveLength++] = KeyCode.P;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Q:
                buffer[effectiveLength++] = KeyCode.Q;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.R:
                buffer[effectiveLength++] = KeyCode.R;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.S:
                buffer[effectiveLength++] = KeyCode.S;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.T:
                buffer[effectiveLength++] = KeyCode.T;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.U:
                buffer[effectiveLength++] = KeyCode.U;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.V:
                buffer[effectiveLength++] = KeyCode.V;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.W:
                buffer[effectiveLength++] = KeyCode.W;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.X:
                buffer[effectiveLength++] = KeyCode.X;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Y:
                buffer[effectiveLength++] = KeyCode.Y;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Z:
                buffer[effectiveLength++] = KeyCode.Z;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.LWin:
                buffer[effectiveLength++] = KeyCode.LeftCommand;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.RWin:
                buffer[effectiveLength++] = KeyCode.RightCommand;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Apps:
                buffer[effectiveLength++] = KeyCode.Menu;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad0:
                buffer[effectiveLength++] = KeyCode.Keypad0;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad1:
                buffer[effectiveLength++] = KeyCode.Keypad1;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad2:
                buffer[effectiveLength++] = KeyCode.Keypad2;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad3:
                buffer[effectiveLength++] = KeyCode.Keypad3;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad4:
                buffer[effectiveLength++] = KeyCode.Keypad4;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad5:
                buffer[effectiveLength++] = KeyCode.Keypad5;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad6:
                buffer[effectiveLength++] = KeyCode.Keypad6;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad7:
                buffer[effectiveLength++] = KeyCode.Keypad7;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad8:
                buffer[effectiveLength++] = KeyCode.Keypad8;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumPad9:
                buffer[effectiveLength++] = KeyCode.Keypad9;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Multiply:
                buffer[effectiveLength++] = KeyCode.KeypadMultiply;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Add:
                buffer[effectiveLength++] = KeyCode.KeypadPlus;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Subtract:
                buffer[effectiveLength++] = KeyCode.KeypadMinus;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Decimal:
                buffer[effectiveLength++] = KeyCode.KeypadPeriod;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Divide:
                buffer[effectiveLength++] = KeyCode.KeypadDivide;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F1:
                buffer[effectiveLength++] = KeyCode.F1;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F2:
                buffer[effectiveLength++] = KeyCode.F2;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F3:
                buffer[effectiveLength++] = KeyCode.F3;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F4:
                buffer[effectiveLength++] = KeyCode.F4;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F5:
                buffer[effectiveLength++] = KeyCode.F5;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F6:
                buffer[effectiveLength++] = KeyCode.F6;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F7:
                buffer[effectiveLength++] = KeyCode.F7;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F8:
                buffer[effectiveLength++] = KeyCode.F8;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F9:
                buffer[effectiveLength++] = KeyCode.F9;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F10:
                buffer[effectiveLength++] = KeyCode.F10;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F11:
                buffer[effectiveLength++] = KeyCode.F11;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F12:
                buffer[effectiveLength++] = KeyCode.F12;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F13:
                buffer[effectiveLength++] = KeyCode.F13;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F14:
                buffer[effectiveLength++] = KeyCode.F14;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.F15:
                buffer[effectiveLength++] = KeyCode.F15;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.NumLock:
                buffer[effectiveLength++] = KeyCode.Numlock;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.Scroll:
                buffer[effectiveLength++] = KeyCode.ScrollLock;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.LShiftKey:
                buffer[effectiveLength++] = KeyCode.LeftShift;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.RShiftKey:
                buffer[effectiveLength++] = KeyCode.RightShift;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.LControlKey:
                buffer[effectiveLength++] = KeyCode.LeftControl;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.RControlKey:
                buffer[effectiveLength++] = KeyCode.RightControl;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.LMenu:
                buffer[effectiveLength++] = KeyCode.LeftAlt;
                break;
            case Rewired.Libraries.SharpDX.Windows.Forms.Keys.RMenu:
                // Make right alt register as two keys to support fill 101 key keyboards
                buffer[effectiveLength++] = KeyCode.AltGr;
                // Both codes go into the buffer, so ProcessKeyEvent updates two buttons for one
                // right-Alt event.
                buffer[effectiveLength++] = KeyCode.RightAlt;
                break;
            default:
                // unsupported keys produce no KeyCode
                break;
        }

        // The count is 0 for unmatched keys, so callers loop over nothing.
        return effectiveLength;
    }

    #region Virtual Keys

    // From WinAPI
    private static class VirtualKeys {
        /// <summary>
        /// Values are Windows virtual-key codes, so they index the GetKeyboardState buffer and
        /// keyStates directly and match the Forms Keys values PollKeys casts to.
        /// </summary>
        public const int VK_LBUTTON = 0x01;
        public const int VK_RBUTTON = 0x02;
        public const int VK_MBUTTON = 0x04;
        public const int VK_XBUTTON1 = 0x05;
        public const int VK_XBUTTON2 = 0x06;

        /// <summary>
        /// Side-less modifier codes; PollKeys skips them and DispatchRawEvent resolves them to a
        /// side.
        /// </summary>
        public const int VK_SHIFT = 0x10;
        public const int VK_CONTROL = 0x11;
        public const int VK_MENU = 0x12;

        /// <summary>
        /// Sided Shift codes queried through GetKeyState and GetAsyncKeyState in the Shift case.
        /// </summary>
        public const int VK_LSHIFT = 0xA0;
        public const int VK_RSHIFT = 0xA1;

        /// <summary>
        /// Layout-dependent codes used as keys in the special mapping tables and listed in
        /// layoutSpecificKeys.
        /// </summary>
        public const int VK_OEM_1 = 0xBA;
        public const int VK_OEM_PLUS = 0xBB;
        public const int VK_OEM_COMMA = 0xBC;
        public const int VK_OEM_MINUS = 0xBD;
        public const int VK_OEM_PERIOD = 0xBE;
        public const int VK_OEM_2 = 0xBF;
        public const int VK_OEM_3 = 0xC0;
        public const int VK_OEM_4 = 0xDB;
        public const int VK_OEM_5 = 0xDC;
        public const int VK_OEM_6 = 0xDD;
        public const int VK_OEM_7 = 0xDE;
        public const int VK_OEM_8 = 0xDF;
        public const int VK_OEM_102 = 0xE2;
        public const int VK_OEM_CLEAR = 0xFE;
    }

    #endregion

}
