/*
 * Turns Windows keyboard input into per-update-loop button states for Rewired. Each raw key event
 * goes through ProcessModifiers, which resolves generic Shift, Ctrl and Alt to a left or right
 * key, records the key in _keyDown and forwards the event to every UpdateLoopData. Each
 * UpdateLoopData converts the event to Unity KeyCodes, using layout tables for OEM keys, and
 * stores it by key index. ProcessRawInput must run first in each loop: it selects the current loop
 * and polls the OS keyboard state to make up for missed transitions, and UpdateInputData then
 * writes that loop's buttons out. A single _lock guards _keyDown and all loop data, and the
 * constructor's ReInput subscriptions stay in place until Dispose.
 */
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Libraries.SharpDX.RawInput;
using Rewired.Libraries.SharpDX.Windows.Forms;
using Rewired.Utils;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

class RewiredKeyboardSource : IDisposable, IUnifiedKeyboardSource
{
    /// <summary>
    /// Sets the length of the per-loop button arrays, the number of hardware map elements and
    /// ButtonCount; indices from s_keyValueToIndex are used directly in arrays of this length.
    /// </summary>
    private const int KeyCount = 132; // Keyboard keyCount
    /// <summary>
    /// Covers every byte-sized virtual key value: the buffer GetKeyboardState fills and the range
    /// of Keys values used to index _keyDown.
    /// </summary>
    private const int KeyStateBufferSize = 256;

    /// <summary>
    /// Holds one UpdateLoopData per configured update loop; Current is whichever loop
    /// ProcessRawInput selected last.
    /// </summary>
    private UpdateLoopDataSet<UpdateLoopData> _updateLoopDataSet;
    private HardwareControllerMap_Game _hardwareMap;
    /// <summary>
    /// Cached ReInput.IsInputAllowed result, refreshed by ProcessRawInput, focus changes and
    /// time-scale pause changes; while it is false ProcessModifiers drops every event.
    /// </summary>
    private bool _inputAllowed;
    /// <summary>
    /// Guards _keyDown and all UpdateLoopData state, so event handling, polling, clearing and reads
    /// never interleave.
    /// </summary>
    private readonly object _lock = new object();
    /// <summary>
    /// Last primary device count seen; OnTimeScalePauseChanged compares against it to detect
    /// removed devices.
    /// </summary>
    private int _deviceCount;

    /// <summary>
    /// Last state seen from events for each virtual key; ProcessRawInput compares the OS state with
    /// it to find transitions that never arrived as events.
    /// </summary>
    private bool[] _keyDown = new bool[KeyStateBufferSize];
    /// <summary>
    /// A single reused instance for every synthetic event, so every field is reassigned before each
    /// dispatch.
    /// </summary>
    private readonly RawKeyboardEvent _syntheticEvent = new RawKeyboardEvent();

    /// <summary>
    /// Maps a KeyCode integer to its position in Consts._keyboardKeyValues, or -1 if it isn't
    /// listed; built once by the static constructor.
    /// </summary>
    static readonly int[] s_keyValueToIndex; // Index to Key indexes
    /// <summary>
    /// Largest value in Consts._keyboardKeyValues; s_keyValueToIndex has this length plus one.
    /// </summary>
    static readonly int s_maxKeyValue;
    private bool _disposed;

    /// <summary>
    /// Layout handle and the identifier resolved for it, cached across all instances so
    /// GetKeyboardIdentifier only re-reads the layout name after the layout changes.
    /// </summary>
    private static IntPtr s_lastKeyboardLayout;
    private static KeyboardIdentifierSource.KeyboardIdentifier s_keyboardIdentifier;

    /// <summary>
    /// UpdateDeviceCount runs first so _deviceCount holds a baseline before any pause check. One
    /// UpdateLoopData is then created per loop type in the setting: if the converter yields two
    /// types, slots 0 and 1 are filled in that order.
    /// </summary>
    public RewiredKeyboardSource(UpdateLoopSetting updateLoopSetting)
    {
        UpdateDeviceCount();

        _updateLoopDataSet = new UpdateLoopDataSet<UpdateLoopData>(updateLoopSetting);
        // The pooled list is returned when the using block ends, so it must not be kept past the
        // loop.
        using (TempListPool.TList<UpdateLoopType> tempList = TempListPool.GetTList<UpdateLoopType>(3))
        {
            List<UpdateLoopType> updateLoopTypes = tempList.list;
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, updateLoopTypes);
            for (int i = 0; i < updateLoopTypes.Count; i++)
            {
                _updateLoopDataSet[i] = new UpdateLoopData(updateLoopTypes[i]);
            }
        }

        // Takes the initial input-allowed state before the event handlers can change it.
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        ReInput.ApplicationFocusChangedEvent += HandleApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent += HandleEditorPauseChanged;
        ReInput.UpdateEndedEvent += HandleUpdateEnded;
        ReInput.TimeScalePauseChangedEvent += HandleTimeScalePauseChanged;
    }

    /// <summary>
    /// Reconciles recorded key state with the OS state. For each key whose OS down bit disagrees
    /// with _keyDown, a synthetic press or release is built and sent through ProcessModifiers, as a
    /// real event would be. Setting the update loop first makes the later UpdateInputData call read
    /// the same loop's data.
    /// </summary>
    public unsafe void ProcessRawInput(UpdateLoopType updateLoop)
    {
        _updateLoopDataSet.SetUpdateLoop(updateLoop);

        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        lock (_lock)
        {
            try
            {
                // The 256-byte buffer lives on the stack only for this call; if GetKeyboardState
                // fails or anything throws, nothing is reconciled for this loop.
                byte* keyStates = stackalloc byte[KeyStateBufferSize];

                if (NativeKeyboard.GetKeyboardState((IntPtr)keyStates))
                {
                    for (int i = 0; i < KeyStateBufferSize; i++)
                    {
                        // Mouse buttons are not keyboard keys. Generic Shift, Ctrl and Alt are
                        // skipped because ProcessModifiers records those under their left or right
                        // keys, so the generic entry in _keyDown would never match the OS state.
                        switch ((Keys)i)
                        {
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

                        // The high bit 0x80 of each state byte means the key is down; the low
                        // toggle bit is ignored.
                        bool isDown = (keyStates[i] & 0x80) != 0;
                        if (isDown)
                        {
                            // Already recorded as down, so there is nothing to make up.
                            if (_keyDown[i])
                            {
                                continue;
                            }

                            // Key is down but no key down was received
                            _syntheticEvent.AssignEventId();
                            _syntheticEvent.Timestamp = ReInput.realTime;
                            _syntheticEvent.Device = IntPtr.Zero;
                            _syntheticEvent.Key = (Keys)i;
                            // A zero MakeCode and device mark the event as having no hardware
                            // source.
                            _syntheticEvent.MakeCode = 0;
                            _syntheticEvent.ScanCodeFlags = ScanCodeFlags.Make;
                            // KeyFirst counts as a press both in ProcessModifiers and in
                            // UpdateLoopData.ProcessKeyEvent.
                            _syntheticEvent.State = KeyState.KeyFirst;
                            _syntheticEvent.ExtraInformation = 0;
                            // Re-enters _lock on the same thread, which C# lock allows.
                            ProcessModifiers(_syntheticEvent);
                        }
                        else
                        {
                            // The OS and the record agree that the key is up.
                            if (!_keyDown[i])
                            {
                                continue;
                            }

                            // Key is up but no key up was received
                            _syntheticEvent.AssignEventId();
                            _syntheticEvent.Timestamp = ReInput.realTime;
                            _syntheticEvent.Device = IntPtr.Zero;
                            _syntheticEvent.Key = (Keys)i;
                            _syntheticEvent.MakeCode = 0;
                            _syntheticEvent.ScanCodeFlags = ScanCodeFlags.Break;
                            // KeyUp falls into the release branches of ProcessModifiers and
                            // ProcessKeyEvent.
                            _syntheticEvent.State = KeyState.KeyUp;
                            _syntheticEvent.ExtraInformation = 0;
                            ProcessModifiers(_syntheticEvent);
                        }
                    }
                }
            }
            catch
            {
                // Ignore; not available
            }
        }
    }

    /// <summary>
    /// Entry point for every key event, real or synthetic. It changes keyEvent.Key in place to the
    /// left or right modifier, so the caller's object is changed too. Alt is sided by the E0
    /// scan-code flag alone (E0 means right). After that the key is recorded and the event goes to
    /// each loop.
    /// </summary>
    public void ProcessModifiers(RawKeyboardEvent keyEvent)
    {
        if (!_inputAllowed)
        {
            return;
        }

        Keys key = keyEvent.Key;
        if (key == Keys.ShiftKey)
        {
            // For Shift, read the scancode to decide which shift it is
            keyEvent.Key = (Keys)NativeKeyboard.MapVirtualKey((uint)keyEvent.MakeCode, KeyboardIdentifierSource.MapScanCodeToVirtualKeyEx);
            // The scan code didn't give a side, as with a synthetic event whose make code is 0, so
            // the side comes from the OS key states instead.
            if (keyEvent.Key != Keys.LShiftKey && keyEvent.Key != Keys.RShiftKey)
            {
                KeyState shiftState = keyEvent.State;
                // KeyFirst, SystemKeyDown and KeyLast count as a press here.
                bool isDown = shiftState == KeyState.KeyFirst || shiftState == KeyState.SystemKeyDown || shiftState == KeyState.KeyLast;
                // GetKeyState gives the state as of the thread's message queue; the high bit
                // 0x8000 means down.
                bool leftShiftState = (NativeKeyboard.GetKeyState((int)Keys.LShiftKey) & 0x8000) != 0;
                bool rightShiftState = (NativeKeyboard.GetKeyState((int)Keys.RShiftKey) & 0x8000) != 0;

                if (isDown)
                {
                    // GetAsyncKeyState reads the state at the moment of the call.
                    bool leftShiftDown = (NativeKeyboard.GetAsyncKeyState((int)Keys.LShiftKey) & 0x8000) != 0;
                    bool rightShiftDown = (NativeKeyboard.GetAsyncKeyState((int)Keys.RShiftKey) & 0x8000) != 0;

                    // Each side that is held is sent as its own event. The recursion ends because
                    // the key is no longer ShiftKey. If neither side reads as down, the press is
                    // dropped.
                    if (leftShiftDown)
                    {
                        keyEvent.Key = Keys.LShiftKey;
                        ProcessModifiers(keyEvent);
                    }

                    if (rightShiftDown)
                    {
                        keyEvent.Key = Keys.RShiftKey;
                        ProcessModifiers(keyEvent);
                    }

                    // The generic press itself is never recorded; only the sided events above are.
                    return;
                }

                // Both sides still read as down, so the release is dropped.
                if (leftShiftState && rightShiftState)
                {
                    return;
                }

                if (leftShiftState)
                {
                    keyEvent.Key = Keys.LShiftKey;
                }
                else if (rightShiftState)
                {
                    keyEvent.Key = Keys.RShiftKey;
                }
                else
                {
                    // Neither side reads as down: both are released by recursion, and the method
                    // returns so the generic event isn't recorded.
                    keyEvent.Key = Keys.LShiftKey;
                    ProcessModifiers(keyEvent);
                    keyEvent.Key = Keys.RShiftKey;
                    ProcessModifiers(keyEvent);
                    return;
                }
            }
        }
        else if (key == Keys.ControlKey)
        {
            // Ctrl is handled only if its scan code maps to a sided Ctrl, otherwise the event is
            // dropped. The side is then taken from the E0 flag: with E0 it is right, without it
            // left.
            Keys mappedKey = (Keys)NativeKeyboard.MapVirtualKey((uint)keyEvent.MakeCode, KeyboardIdentifierSource.MapScanCodeToVirtualKeyEx);
            if (mappedKey != Keys.LControlKey && mappedKey != Keys.RControlKey)
            {
                return;
            }

            // For Ctrl, read the scancode to decide which ctrl it is
            keyEvent.Key = ((keyEvent.ScanCodeFlags & ScanCodeFlags.E0) != 0 ? Keys.RControlKey : Keys.LControlKey);
        }
        else if (key == Keys.Menu)
        {
            // For Alt, read the scancode to decide which alt it is
            keyEvent.Key = ((keyEvent.ScanCodeFlags & ScanCodeFlags.E0) != 0 ? Keys.RMenu : Keys.LMenu);
        }

        // Recording and forwarding happen under one lock, so ProcessRawInput and UpdateInputData
        // never see _keyDown and the loop data out of step.
        lock (_lock)
        {
            KeyState keyState = keyEvent.State;
            // Only KeyFirst and SystemKeyDown mark a key down; every other state, KeyLast
            // included, marks it up.
            if (keyState == KeyState.KeyFirst)
            {
                _keyDown[(int)keyEvent.Key] = true;
            }
            else if (keyState == KeyState.SystemKeyDown)
            {
                _keyDown[(int)keyEvent.Key] = true;
            }
            else
            {
                _keyDown[(int)keyEvent.Key] = false;
            }

            // Every loop gets the same event so each keeps its own pressed-this-frame flags.
            int count = _updateLoopDataSet.Count;
            for (int i = 0; i < count; i++)
            {
                _updateLoopDataSet[i].ProcessKeyEvent(keyEvent);
            }
        }
    }

    /// <summary>
    /// Any editor pause change, whether pausing or resuming, clears all buttons.
    /// </summary>
    public void OnEditorPauseChanged(bool isPaused)
    {
        Clear();
    }

    /// <summary>
    /// Clears only when the primary device count fell: a change from 2 to 1 returns -1 and clears,
    /// and a change from 1 to 2 returns +1 and does nothing.
    /// </summary>
    public void OnTimeScalePauseChanged(bool isPaused)
    {
        int deviceCountChange = UpdateDeviceCount();
        if (deviceCountChange < 0)
        {
            Clear();
        }
    }

    /// <summary>
    /// Returns the change from the previous count. If the registry can't report a count, it counts
    /// as 1. The first call, from the constructor, starts from 0 and so returns the full count.
    /// </summary>
    private int UpdateDeviceCount()
    {
        int previousCount = _deviceCount;
        if (RawInputDeviceRegistry.TryGetDeviceCount(DeviceRole.Primary, out int count))
        {
            _deviceCount = count;
        }
        else
        {
            _deviceCount = 1;
        }

        return _deviceCount - previousCount;
    }

    /// <summary>
    /// Losing focus clears every button, but only if keyboard input is no longer allowed. Gaining
    /// focus only refreshes the flag.
    /// </summary>
    private void HandleApplicationFocusChanged(bool hasFocus)
    {
        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        if (!hasFocus)
        {
            if (_inputAllowed)
            {
                return;
            }

            ClearAll();
        }
    }

    private void HandleEditorPauseChanged(bool isPaused) { }

    private void HandleTimeScalePauseChanged(bool isPaused)
    {
        // Returns early unless the bit with value 2 is set in configVars.updateLoop.
        if (((int)ReInput.configVars.updateLoop & 2) == 0)
        {
            return;
        }

        _inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);

        lock (_lock)
        {
            // Clears only the pressed-this-frame flags of the loop at fixedUpdateSetIndex; held
            // values stay.
            _updateLoopDataSet[_updateLoopDataSet.fixedUpdateSetIndex].ClearPressedButtons();
        }
    }

    private void HandleUpdateEnded(UpdateLoopType updateLoop)
    {
        lock (_lock)
        {
            // Clears the ending loop's pressed-this-frame flags if the frame has changed since
            // they were last cleared.
            _updateLoopDataSet.Get(updateLoop).Refresh();
        }
    }

    private void ClearAll()
    {
        // Resets held and pressed flags in every loop. _keyDown itself is not touched.
        lock (_lock)
        {
            int count = _updateLoopDataSet.Count;
            for (int i = 0; i < count; i++)
            {
                _updateLoopDataSet[i].ClearAllButtons();
            }
        }
    }

    // IUnifiedKeyboardSource
    #region IUnifiedKeyboardSource

    public InputSource InputSource
    {
        get
        {
            return (InputSource)5;
        }
    }

    public HardwareControllerMap_Game HardwareMap
    {
        get
        {
            // Built on first access and cached for every later call.
            if (_hardwareMap == null)
            {
                _hardwareMap = CreateHardwareMap();
            }

            return _hardwareMap;
        }
    }

    public int ButtonCount
    {
        get
        {
            return KeyCount;
        }
    }

    public Controller.Extension Extension
    {
        get
        {
            return null;
        }
    }

    public void UpdateInputData(ControllerDataUpdater dataUpdater)
    {
        // Reads the loop that ProcessRawInput selected last, and writes under the lock so no event
        // changes it halfway through.
        UpdateLoopData current = _updateLoopDataSet.Current;
        lock (_lock) current.WriteButtonValues(dataUpdater);
    }

    public void Clear()
    {
        ClearAll();
    }
    #endregion

    /// <summary>
    /// Per-loop button state. _buttonValues holds what is down now, and _buttonDownThisFrame
    /// latches each up-to-down change until the next frame clear, so a press released before the
    /// read still reads as down once.
    /// </summary>
    private class UpdateLoopData
    {
        private enum SlotKind : int
        {
            ValueZero = 0,
            ValueOne,         // 0x00000001
            ValueTwo          // 0x00000002
        }

        private const int MaxKeyCodesPerEvent = 2;
        /// <summary>
        /// Static buffer of two codes, the most ConvertToKeyCodes emits (right Alt). All instances
        /// share it, and it is used only from ProcessModifiers while _lock is held.
        /// </summary>
        private static readonly KeyCode[] s_keyCodeBuffer = new KeyCode[2];

        private readonly UpdateLoopType _updateLoop;
        private bool[] _buttonValues;
        private bool[] _buttonDownThisFrame;
        /// <summary>
        /// The ReInput.absFrame value at which the latches were last cleared.
        /// </summary>
        private uint _lastFrame;

        public UpdateLoopData(UpdateLoopType updateLoop)
        {
            _updateLoop = updateLoop;
            _buttonValues = new bool[KeyCount];
            _buttonDownThisFrame = new bool[KeyCount];
        }

        /// <summary>
        /// Converts the event to KeyCodes and updates each mapped button. Pressing A sets its value
        /// and latch. A repeated press finds wasDown true and doesn't latch again. A release clears
        /// the value but leaves the latch until the frame clears.
        /// </summary>
        public void ProcessKeyEvent(RawKeyboardEvent keyEvent)
        {
            int count = ConvertToKeyCodes(keyEvent, s_keyCodeBuffer);
            for (int i = 0; i < count; i++)
            {
                int keyValue = (int)s_keyCodeBuffer[i];
                // KeyCode values outside s_keyValueToIndex have no button and are skipped.
                if (keyValue < 0)
                {
                    continue;
                }
                else if (keyValue >= s_keyValueToIndex.Length)
                {
                    continue;
                }

                bool buttonValue;
                KeyState state = keyEvent.State;
                if (state == KeyState.KeyFirst)
                {
                    buttonValue = true;
                }
                else if (state == KeyState.SystemKeyDown)
                {
                    buttonValue = true;
                }
                else
                {
                    buttonValue = false;
                }

                int index = s_keyValueToIndex[keyValue];
                bool wasDown = _buttonValues[index];
                _buttonValues[index] = buttonValue;

                // Only a change from up to down sets the latch.
                if (wasDown || !buttonValue)
                {
                    continue;
                }

                _buttonDownThisFrame[index] = true;
            }
        }

        /// <summary>
        /// Writes held OR latched for each button. A key pressed and released between two reads has
        /// value false and latch true, so it is written as down. The latch is then cleared if the
        /// frame has changed.
        /// </summary>
        public void WriteButtonValues(ControllerDataUpdater dataUpdater)
        {
            bool[] buttonValues = dataUpdater.buttonValues;
            for (int i = 0; i < KeyCount; i++)
            {
                buttonValues[i] = _buttonValues[i] || _buttonDownThisFrame[i];
            }

            ClearIfNewFrame();
        }

        public void Refresh()
        {
            ClearIfNewFrame();
        }

        /// <summary>
        /// Latches are cleared at most once per absFrame, whichever of WriteButtonValues and
        /// Refresh reaches the new frame first.
        /// </summary>
        private void ClearIfNewFrame()
        {
            if (_lastFrame != ReInput.absFrame)
            {
                ClearPressedButtons();
                _lastFrame = ReInput.absFrame;
            }
        }

        public void ClearPressedButtons()
        {
            // Leaves held values in place, so keys still down keep reading as down.
            Array.Clear(_buttonDownThisFrame, 0, KeyCount);
        }

        public void ClearAllButtons()
        {
            Array.Clear(_buttonValues, 0, KeyCount);
            Array.Clear(_buttonDownThisFrame, 0, KeyCount);
        }
    }

    /// <summary>
    /// Builds a buttons-only map with one element per key index, named from
    /// Consts.keyboardKeyNames, and no axes.
    /// </summary>
    private static HardwareControllerMap_Game CreateHardwareMap()
    {
        // Build controller definition
        ControllerElementIdentifier[] elementIdentifiers = new ControllerElementIdentifier[KeyCount];
        for (int i = 0; i < elementIdentifiers.Length; i++)
        {
            // Element id i is the same index that WriteButtonValues fills, so each element lines
            // up with its button value.
            elementIdentifiers[i] = new ControllerElementIdentifier(i, Consts.keyboardKeyNames[i], Consts.keyboardKeyNames[i], string.Empty, ControllerElementType.Button, true);
        }

        int[] elementIds = new int[KeyCount];
        for (int i = 0; i < KeyCount; i++)
        {
            elementIds[i] = elementIdentifiers[i].id;
        }

        HardwareButtonInfo[] hardwareButtons = new HardwareButtonInfo[KeyCount];
        for (int i = 0; i < KeyCount; i++)
        {
            hardwareButtons[i] = new HardwareButtonInfo();
        }

        return new HardwareControllerMap_Game("Keyboard", default(HardwareControllerMapIdentifier), elementIdentifiers, elementIds, new int[0], new AxisCalibrationData[0], new AxisRange[0], new HardwareAxisInfo[0], hardwareButtons, null);
    }

    // When using explicit dispose must dispose Object Dispose so must still use the destructor
    ~RewiredKeyboardSource()
    {
        ReleaseResources(false);
    }

    // Implement IDisposable
    public void Dispose()
    {
        // Unsubscribes from the ReInput events; the finalizer is suppressed because the cleanup is
        // already done.
        ReleaseResources(true);
        GC.SuppressFinalize(this);
    }

    // When using explicit dispose must dispose Object Dispose
    protected virtual void ReleaseResources(bool disposing)
    {
        // Makes repeated calls a no-op, so Dispose and the finalizer can't unsubscribe twice.
        if (_disposed)
        {
            return;
        }

        ReInput.ApplicationFocusChangedEvent -= HandleApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= HandleEditorPauseChanged;
        ReInput.UpdateEndedEvent -= HandleUpdateEnded;
        ReInput.TimeScalePauseChangedEvent -= HandleTimeScalePauseChanged;
        _disposed = true;
    }

    /// <summary>
    /// Writes up to two Unity KeyCodes for the event into keyCodes and returns how many were
    /// written, so the buffer needs room for at least two. OEM keys in s_layoutDependentKeys go
    /// through the layout tables. Other keys use the fixed switch, and any key the switch doesn't
    /// list yields 0.
    /// </summary>
    public static int ConvertToKeyCodes(RawKeyboardEvent keyEvent, KeyCode[] keyCodes)
    {
        Keys key = keyEvent.Key;
        int count = 0;

        // Resolved for every event; because of the cache this usually costs a single layout-handle
        // call.
        KeyboardIdentifierSource.KeyboardIdentifier keyboardIdentifier = GetKeyboardIdentifier();
        NativeKeyboard.MapVirtualKey((uint)keyEvent.Key, KeyboardIdentifierSource.MapVirtualKeyToScanCode);

        if (IsLayoutDependentKey(key))
        {
            KeyCode layoutKeyCode;
            if (TryGetLayoutKeyCode(key, keyboardIdentifier, out layoutKeyCode))
            {
                // If no table has the key, the count stays 0 and the event is ignored.
                keyCodes[count++] = layoutKeyCode;
            }

            return count;
        }

        switch (key)
        {
            case Keys.None: keyCodes[count++] = KeyCode.None; break;
            case Keys.Back: keyCodes[count++] = KeyCode.Backspace; break;
            case Keys.Tab: keyCodes[count++] = KeyCode.Tab; break;
            case Keys.Clear: keyCodes[count++] = KeyCode.Clear; break;
            case Keys.Return:
                // Enter with the E0 flag is the keypad Enter, so a main Enter press, which has no
                // E0 flag, maps to Return.
                keyCodes[count++] = (keyEvent.ScanCodeFlags & ScanCodeFlags.E0) != 0 ? KeyCode.KeypadEnter : KeyCode.Return;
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
                // Right Alt sets both the AltGr and RightAlt buttons.
                keyCodes[count++] = KeyCode.AltGr;
                keyCodes[count++] = KeyCode.RightAlt;
                break;
        }

        return count;
    }

    /// <summary>
    /// GetKeyboardLayout(0) returns the current thread's layout handle. When the handle differs
    /// from the cached one, the layout name is read as a hex string. If the parsed id is one of the
    /// identifier enum's values it is used; otherwise the result is United_States_English.
    /// </summary>
    private static unsafe KeyboardIdentifierSource.KeyboardIdentifier GetKeyboardIdentifier()
    {
        IntPtr keyboardLayout = NativeKeyboard.GetKeyboardLayout(0);
        if (keyboardLayout == s_lastKeyboardLayout)
        {
            return s_keyboardIdentifier;
        }

        KeyboardIdentifierSource.KeyboardIdentifier keyboardIdentifier = KeyboardIdentifierSource.KeyboardIdentifier.United_States_English;

        // The name is read as UTF-16 into this stack buffer, and PtrToStringUni reads up to the
        // terminating null.
        byte* layoutNameBuffer = stackalloc byte[128];

        NativeKeyboard.GetKeyboardLayoutName((IntPtr)layoutNameBuffer);
        string layoutName = Marshal.PtrToStringUni((IntPtr)layoutNameBuffer);

        // A name that doesn't parse as hex leaves the default identifier in place.
        if (int.TryParse(layoutName, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int layoutId))
        {
            // An index of 0 or more means layoutId is a defined identifier; the value at that
            // index equals layoutId.
            int index = Array.IndexOf(s_keyboardIdentifierValues, layoutId);
            if (index >= 0)
            {
                keyboardIdentifier = (KeyboardIdentifierSource.KeyboardIdentifier)s_keyboardIdentifierValues[index];
            }
        }

        // The handle and identifier are stored together so the next call with the same layout
        // returns at once.
        s_lastKeyboardLayout = keyboardLayout;
        s_keyboardIdentifier = keyboardIdentifier;

        return keyboardIdentifier;
    }

    /// <summary>
    /// Looks up the table for the identifier, or the 1033 table if it has none; if the key is still
    /// missing and the identifier isn't United_States_English, it retries in the 1033 table. For
    /// example, with identifier 1031, key 0xDB gives Backslash from the 1031 table, while key 0xBC
    /// isn't there and gives Comma from 1033.
    /// </summary>
    private static bool TryGetLayoutKeyCode(Keys key, KeyboardIdentifierSource.KeyboardIdentifier keyboardIdentifier, out KeyCode keyCode)
    {
        keyCode = KeyCode.None;
        if (!s_layoutKeyOverrides.TryGetValue((int)keyboardIdentifier, out Dictionary<int, KeyCode> keyMap))
        {
            keyMap = s_layoutKeyOverrides[1033];
        }

        bool found = keyMap.TryGetValue((int)key, out keyCode);
        if (!found && keyboardIdentifier != KeyboardIdentifierSource.KeyboardIdentifier.United_States_English)
        {
            keyMap = s_layoutKeyOverrides[1033];
            found = keyMap.TryGetValue((int)key, out keyCode);
        }

        return found;
    }

    /// <summary>
    /// Linear search of the OEM list. 0xE2 and 0xFE are listed but appear in no override table, so
    /// those keys produce no KeyCode.
    /// </summary>
    private static bool IsLayoutDependentKey(Keys key)
    {
        return Array.IndexOf(s_layoutDependentKeys, (int)key) >= 0;
    }

    /// <summary>
    /// Every value of the keyboard identifier enum, filled by the static constructor.
    /// </summary>
    private static readonly int[] s_keyboardIdentifierValues; // Valid keyboard locales
    /// <summary>
    /// The outer key is compared with the identifier's integer value, and each inner key is a
    /// virtual key value; entries in a non-1033 table override the 1033 entries for that layout.
    /// </summary>
    private static Dictionary<int, Dictionary<int, KeyCode>> s_layoutKeyOverrides = new Dictionary<int, Dictionary<int, KeyCode>>
        {
            { 1033, new Dictionary<int, KeyCode>{
                { 0xDE,  KeyCode.Quote},
                        { 0xBC,  KeyCode.Comma},
                        { 0xBD,  KeyCode.Minus},
                        { 0xBE,  KeyCode.Period},
                        { 0xBF,  KeyCode.Slash},
                        { 0xBA,  KeyCode.Semicolon},
                        { 0xBB,  KeyCode.Equals},
                        { 0xDB,  KeyCode.LeftBracket},
                        { 0xDC,  KeyCode.Backslash},
                        { 0xDD,  KeyCode.RightBracket},
                        { 0xC0,  KeyCode.BackQuote},
                        { 0xDF,  KeyCode.BackQuote }
                    }
            },
            { 2057, new Dictionary<int, KeyCode>{
                {0xDF, KeyCode.BackQuote},
                        {0xC0, KeyCode.Quote}
                    }
            },
            { 1106, new Dictionary<int, KeyCode>{
                {0xDF, KeyCode.BackQuote},
                        {0xC0, KeyCode.Quote}
                    }
            },
            { 1031, new Dictionary<int, KeyCode>{
                {0xDB, KeyCode.Backslash},
                        {0xDD, KeyCode.BackQuote}
                    }
            }
        };

    // Switch language
    private static readonly int[] s_layoutDependentKeys = {0xBA,   // OEM_1
                                                                        0xBF,   // OEM_2
                                                                        0xC0,   // OEM_3
                                                                        0xDB,   // OEM_4
                                                                        0xDC,   // OEM_5
                                                                        0xDD,   // OEM_6
                                                                        0xDE,   // OEM_7
                                                                        0xDF,   // OEM_8
                                                                        0xE2,   // OEM_102
                                                                        0xE2,   // OEM_102
                                                                        0xFE,   // OEM_CLEAR
                                                                        0xDD,   // OEM_6
                                                                        0xBC,   // OEM_COMMA
                                                                        0xBD,   // OEM_MINUS
                                                                        0xDB,   // OEM_4
                                                                        0xBE,   // OEM_PERIOD
                                                                        0xDC,   // OEM_5
                                                                        0xBB,   // OEM_PLUS
                                                                        0xBF,   // OEM_2
                                                                        0xDE,   // OEM_7
                                                                        0xBA,   // OEM_1
                                                                        0xC0};  // OEM_3

    /// <summary>
    /// Sets the default identifier, reads the enum values and builds the KeyCode-to-index table. If
    /// Consts._keyboardKeyValues held {8, 9, 13}, the table would have 14 entries, with [8]=0,
    /// [9]=1, [13]=2 and -1 everywhere else.
    /// </summary>
    static RewiredKeyboardSource()
    {
        s_keyboardIdentifier = KeyboardIdentifierSource.KeyboardIdentifier.United_States_English;

        s_keyboardIdentifierValues = (int[])Enum.GetValues(typeof(KeyboardIdentifierSource.KeyboardIdentifier));

        int[] keyboardKeyValues = Consts._keyboardKeyValues;
        int count = keyboardKeyValues.Length;
        for (int i = 0; i < count; i++)
        {
            if (keyboardKeyValues[i] > s_maxKeyValue)
            {
                s_maxKeyValue = keyboardKeyValues[i];
            }
        }

        // Build Index to Key indexes array
        s_keyValueToIndex = new int[s_maxKeyValue + 1];
        Rewired.Utils.ArrayTools.Fill(s_keyValueToIndex, -1); // Unassigned key indices are -1 instead of 0 to avoid conflict with first key
        for (int i = 0; i < count; i++)
        {
            // If a value appears more than once, the later position wins.
            s_keyValueToIndex[keyboardKeyValues[i]] = i;
        }
    }
}
