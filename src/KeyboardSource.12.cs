/*
 * Turns raw keyboard events into per-frame button states for a fixed set of KeyCount keys.
 * DistributeKeyEvent passes each event to one KeyboardLoopState per configured update loop. Each
 * state converts the event through ConvertKeyEvent into one or two Unity KeyCodes, then through
 * the static keyCodeToIndex table into a button index. UpdateInputData copies the state of the
 * loop last chosen by SetUpdateLoop into the caller's button array, and the UpdateEnded handler
 * resets that loop's same-frame press flags. Focus and editor-pause events refresh whether input
 * is allowed and can wipe all states; applying, refreshing, clearing and reading states all take
 * syncLock.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

internal class KeyboardSource : IDisposable, IUnifiedKeyboardSource
{
    /// <summary>
    /// Key state as seen by one update loop. buttonStates holds whether each key is held now, and
    /// pressedThisFrame remembers a press edge until the frame changes, so a key pressed and
    /// released between two reads is still reported down once.
    /// </summary>
    private class KeyboardLoopState
    {
        private enum KeyVariant
        {
            Normal = 0,
            Shifted = 1,
            Alternate = 2,
        }

        /// <summary>
        /// Equals the most codes ConvertKeyEvent writes for one event: RightMenu yields both AltGr
        /// and RightAlt.
        /// </summary>
        private const int MaxKeyCodesPerEvent = 2;
        /// <summary>
        /// One buffer shared by every loop state and every source, reused for each event instead of
        /// allocating one.
        /// </summary>
        private static readonly KeyCode[] tempKeyCodes = new KeyCode[MaxKeyCodesPerEvent];
        private bool[] buttonStates;
        private bool[] pressedThisFrame;
        /// <summary>
        /// The ReInput.absFrame value at the last clear of pressedThisFrame; starts at 0.
        /// </summary>
        private uint lastFrame;

        /// <summary>
        /// Both arrays are indexed by position in Consts._keyboardKeyValues, not by KeyCode value.
        /// </summary>
        public KeyboardLoopState()
        {
            buttonStates = new bool[KeyCount];
            pressedThisFrame = new bool[KeyCount];
        }

        public void ApplyKeyEvent(KeyboardEvent keyEvent)
        {
            // count is 0, 1 or 2, and only that many leading entries of the shared buffer are
            // valid.
            int count = ConvertKeyEvent(keyEvent, tempKeyCodes);
            for (int i = 0; i < count; i++)
            {
                int keyCode = (int)tempKeyCodes[i];
                // Codes outside the lookup table, such as any above maxKeyCodeValue, are skipped.
                if (keyCode < 0 || keyCode >= keyCodeToIndex.Length)
                {
                    continue;
                }
                bool pressed;
                // Only KeyDown and SysKeyDown press; every other state, key up included, releases.
                switch (keyEvent.KeyState)
                {
                    case KeyboardKeyState.KeyDown:
                    case KeyboardKeyState.SysKeyDown:
                        pressed = true;
                        break;
                    default:
                        pressed = false;
                        break;
                }
                int index = keyCodeToIndex[keyCode];
                bool wasPressed = buttonStates[index];
                buttonStates[index] = pressed;
                // Only a released-to-pressed transition sets the edge flag. A repeated down while
                // already held does not set it, and a release never clears it, so the press
                // survives until ResetFrameState.
                if (!wasPressed && pressed)
                {
                    pressedThisFrame[index] = true;
                }
            }
        }

        /// <summary>
        /// Writes KeyCount values into a.buttonValues, which must hold at least KeyCount entries. A
        /// key reads down if it is held now or was pressed since the last reset. Example: a down
        /// then an up arriving before the read leave buttonStates false and pressedThisFrame true,
        /// so true is written.
        /// </summary>
        public void WriteButtonValues(ControllerDataUpdater a)
        {
            bool[] buttonValues = a.buttonValues;
            for (int i = 0; i < KeyCount; i++)
            {
                buttonValues[i] = (buttonStates[i] || pressedThisFrame[i]);
            }
            // Resetting after the copy, not before, keeps an edge from being cleared before it has
            // been reported.
            ResetFrameState();
        }

        public void RefreshFrame()
        {
            ResetFrameState();
        }

        private void ResetFrameState()
        {
            // Clears only on the first call in a new absFrame. Later calls in the same frame, from
            // WriteButtonValues or RefreshFrame, leave the flags set.
            if (lastFrame != ReInput.absFrame)
            {
                System.Array.Clear(pressedThisFrame, 0, KeyCount);
                lastFrame = ReInput.absFrame;
            }
        }

        /// <summary>
        /// lastFrame is left as it is, so the next frame check works as before.
        /// </summary>
        public void ClearAllButtons()
        {
            System.Array.Clear(buttonStates, 0, KeyCount);
            System.Array.Clear(pressedThisFrame, 0, KeyCount);
        }
    }

    /// <summary>
    /// Sizes the state arrays and the hardware map. keyCodeToIndex returns positions in
    /// Consts._keyboardKeyValues, so that array is expected to have no more than KeyCount entries.
    /// </summary>
    private const int KeyCount = 132;
    /// <summary>
    /// Character codes compared against the MapVirtualKey result in ConvertKeyEvent; the static
    /// constructor maps each one to its KeyCode.
    /// </summary>
    private const uint CharSemicolon = 59;
    private const uint CharSlash = 47;
    private const uint CharBackQuote = 96;
    private const uint CharLeftBracket = 91;
    private const uint CharBackslash = 92;
    private const uint CharRightBracket = 93;
    private const uint CharQuote = 39;
    /// <summary>
    /// Keyed by the int value of an UpdateLoopType. Read by key through GetValue and by insertion
    /// position through loopStates[i].
    /// </summary>
    private IndexedDictionary<int, KeyboardLoopState> loopStates;
    private KeyboardLoopState currentLoopState;
    private readonly object syncLock = new object();
    private UpdateLoopType currentUpdateLoop;
    /// <summary>
    /// Number of states added in the constructor; the position loops run from 0 to this count.
    /// </summary>
    private readonly int loopStateCount;
    private HardwareControllerMap_Game hardwareMap;
    /// <summary>
    /// Cached result of ReInput.IsInputAllowed, refreshed by SetUpdateLoop and the focus and pause
    /// handlers. While false, DistributeKeyEvent drops events but held keys are not cleared.
    /// </summary>
    private bool inputAllowed;
    private static Dictionary<uint, KeyCode> characterToKeyCode;
    /// <summary>
    /// Maps a KeyCode value to its button index, with -1 for values not in the key list.
    /// </summary>
    private static readonly int[] keyCodeToIndex;
    private static readonly int maxKeyCodeValue;
    private bool disposed;

    public InputSource InputSourceType
    {
        get
        {
            return InputSource.Keyboard;
        }
    }

    /// <summary>
    /// Built on the first read and cached afterwards; this getter takes no lock.
    /// </summary>
    public HardwareControllerMap_Game HardwareMap
    {
        get
        {
            if (hardwareMap == null)
            {
                hardwareMap = CreateHardwareMap();
            }
            return hardwareMap;
        }
    }

    public int ButtonCount2
    {
        get
        {
            return KeyCount;
        }
    }

    /// <summary>
    /// Builds the reverse table: if Consts._keyboardKeyValues held 8 at position 1,
    /// keyCodeToIndex[8] becomes 1.
    /// </summary>
    static KeyboardSource()
    {
        int[] keyValues = Consts._keyboardKeyValues;
        int length = keyValues.Length;
        for (int i = 0; i < length; i++)
        {
            if (keyValues[i] > maxKeyCodeValue)
            {
                maxKeyCodeValue = keyValues[i];
            }
        }
        // Sized max + 1 so the largest key value is a valid index. maxKeyCodeValue starts at 0, so
        // an empty key list gives a one-entry table holding -1.
        keyCodeToIndex = new int[(maxKeyCodeValue + 1)];
        ArrayTools.Fill(keyCodeToIndex, -1);
        // Each value maps to its position; if a value appeared twice, the later position would
        // win.
        for (int i = 0; i < length; i++)
        {
            keyCodeToIndex[keyValues[i]] = i;
        }
        // Dictionary.Add throws on a duplicate key, so the character constants must stay distinct.
        characterToKeyCode = new Dictionary<uint, KeyCode>();
        characterToKeyCode.Add(CharSemicolon, KeyCode.Semicolon);
        characterToKeyCode.Add(CharSlash, KeyCode.Slash);
        characterToKeyCode.Add(CharBackQuote, KeyCode.BackQuote);
        characterToKeyCode.Add(CharLeftBracket, KeyCode.LeftBracket);
        characterToKeyCode.Add(CharBackslash, KeyCode.Backslash);
        characterToKeyCode.Add(CharRightBracket, KeyCode.RightBracket);
        characterToKeyCode.Add(CharQuote, KeyCode.Quote);
    }

    /// <summary>
    /// Creates one state per update loop named by updateLoopSetting, and the first one becomes
    /// current. The static ReInput events hold references to this instance until Dispose
    /// unsubscribes.
    /// </summary>
    public KeyboardSource(UpdateLoopSetting updateLoopSetting)
    {
        loopStates = new IndexedDictionary<int, KeyboardLoopState>();
        using (TempListPool.TList<UpdateLoopType> list = TempListPool.GetTList<UpdateLoopType>(3))
        {
            List<UpdateLoopType> list2 = list.list;
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, list2);
            for (int i = 0; i < list2.Count; i++)
            {
                KeyboardLoopState value = new KeyboardLoopState();
                loopStates.Add((int)list2[i], value);
                if (currentLoopState == null)
                {
                    currentLoopState = value;
                }
                loopStateCount++;
            }
        }
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
        ReInput.UpdateEndedEvent += OnUpdateEnded;
    }

    /// <summary>
    /// Switches which loop state UpdateInputData reads; a is expected to be one of the loops set up
    /// in the constructor. The input-allowed flag is refreshed on every call, even when the loop
    /// does not change.
    /// </summary>
    public void SetUpdateLoop(UpdateLoopType a)
    {
        if (a != currentUpdateLoop)
        {
            currentUpdateLoop = a;
            currentLoopState = loopStates.GetValue((int)a);
        }
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
    }

    /// <summary>
    /// Every loop state gets the same event, so each loop sees each press edge on its own reads.
    /// </summary>
    public void DistributeKeyEvent(KeyboardEvent a)
    {
        if (!inputAllowed)
        {
            return;
        }
        lock (syncLock)
        {
            for (int i = 0; i < loopStateCount; i++)
            {
                loopStates[i].ApplyKeyEvent(a);
            }
        }
    }

    /// <summary>
    /// The argument is ignored: pausing and unpausing both release every key.
    /// </summary>
    public void HandlePauseChanged(bool a)
    {
        ClearAllStates();
    }

    private void OnApplicationFocusChanged(bool a)
    {
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        // Clears only when focus is lost and input is no longer allowed. Losing focus while input
        // stays allowed keeps held keys.
        if (!a && !inputAllowed)
        {
            ClearAllStates();
        }
    }

    private void OnEditorPauseChanged(bool a)
    {
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        // Clears when pausing while playing. In edit mode, or on unpause, the states stay.
        if (!ReInput.isRunningInEditMode && a)
        {
            ClearAllStates();
        }
    }

    /// <summary>
    /// Runs at the end of each update loop and resets that loop's edge flags if its frame changed
    /// since the last reset, even if UpdateInputData was not called for it.
    /// </summary>
    private void OnUpdateEnded(UpdateLoopType a)
    {
        lock (syncLock)
        {
            loopStates.GetValue((int)a).RefreshFrame();
        }
    }

    /// <summary>
    /// Releases every key in every loop, edge flags included.
    /// </summary>
    private void ClearAllStates()
    {
        lock (syncLock)
        {
            for (int i = 0; i < loopStateCount; i++)
            {
                loopStates[i].ClearAllButtons();
            }
        }
    }

    /// <summary>
    /// Locked like event dispatch. It reads the state selected by the most recent SetUpdateLoop.
    /// </summary>
    public void UpdateInputData(ControllerDataUpdater dataUpdater)
    {
        // Copying and the edge reset happen under one lock, so no event can land between them and
        // be lost.
        lock (syncLock) currentLoopState.WriteButtonValues(dataUpdater);
    }

    public void Clear()
    {
        ClearAllStates();
    }

    /// <summary>
    /// Describes the keyboard as KeyCount button elements whose ids are 0 to KeyCount - 1. Each
    /// id's name comes from Consts.keyboardKeyNames at the same position, so ids line up with the
    /// button indices written by WriteButtonValues.
    /// </summary>
    private static HardwareControllerMap_Game CreateHardwareMap()
    {
        ControllerElementIdentifier[] a = new ControllerElementIdentifier[KeyCount];
        for (int i = 0; i < a.Length; i++)
        {
            a[i] = new ControllerElementIdentifier(i, Consts.keyboardKeyNames[i], Consts.keyboardKeyNames[i], string.Empty, ControllerElementType.Button, true);
        }
        HardwareControllerMapIdentifier identifier = default(HardwareControllerMapIdentifier);
        int[] array = new int[KeyCount];
        for (int i = 0; i < KeyCount; i++)
        {
            // The button list copies each element's id in element order.
            array[i] = a[i].id;
        }
        AxisCalibrationData[] axisCalibrationData = new AxisCalibrationData[0];
        AxisRange[] axisRanges = new AxisRange[0];
        HardwareButtonInfo[] buttonInfos = new HardwareButtonInfo[KeyCount];
        for (int i = 0; i < KeyCount; i++)
        {
            buttonInfos[i] = new HardwareButtonInfo();
        }
        // The keyboard has no axes, so every axis-related array is empty.
        return new HardwareControllerMap_Game("Keyboard", identifier, a, array, new int[0], axisCalibrationData, axisRanges, new HardwareAxisInfo[0], buttonInfos, null);
    }

    public void Dispose()
    {
        // Finalization is suppressed after the first dispose because there is nothing left for the
        // finalizer to do.
        Dispose3(true);
        System.GC.SuppressFinalize(this);
    }

    ~KeyboardSource()
    {
        Dispose3(false);
    }

    /// <summary>
    /// Runs once, guarded by disposed, and only unsubscribes from the ReInput events. The argument
    /// is not consulted, so the finalizer path unsubscribes as well.
    /// </summary>
    protected virtual void Dispose3(bool a)
    {
        if (disposed)
        {
            return;
        }
        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;
        disposed = true;
    }

    /// <summary>
    /// Writes Unity KeyCodes for event a into b, starting at position 0, and returns how many it
    /// wrote: 0 for unlisted keys, 2 for RightMenu, otherwise 1. b needs room for
    /// MaxKeyCodesPerEvent entries.
    /// </summary>
    public static int ConvertKeyEvent(KeyboardEvent a, KeyCode[] b)
    {
        int count = 0;
        VirtualKey key = a.Key;
        // Generic Shift, Control and Menu keys are first resolved to a left or right variant.
        switch (a.Key)
        {
            case VirtualKey.Shift:
                // A make code of 54 gives RightShift, and any other make code gives LeftShift.
                key = (a.MakeCode == 54) ? VirtualKey.RightShift : VirtualKey.LeftShift;
                break;
            case VirtualKey.Control:
                // Control and Menu test bit value 2 of ScanCodeFlags instead: set gives the right
                // key, clear gives the left key.
                key = (((int)a.ScanCodeFlags & 2) != 0) ? VirtualKey.RightControl : VirtualKey.LeftControl;
                break;
            case VirtualKey.Menu:
                key = (((int)a.ScanCodeFlags & 2) != 0) ? VirtualKey.RightMenu : VirtualKey.LeftMenu;
                break;
        }
        // The lookup uses the raw a.Key, not the side-resolved key. A character match returns at
        // once, so layout punctuation overrides the fixed Oem mappings below. The keypad Divide
        // key also maps to a slash, so it skips the lookup.
        uint character = NativeMouseMethods.MapVirtualKey((uint)a.Key, ProtocolConstants.StateUnsignedTwo);
        // Example: a key whose character equals CharSemicolon yields Semicolon and returns 1,
        // whatever its virtual key.
        if (key != VirtualKey.Divide && characterToKeyCode.ContainsKey(character))
        {
            b[count++] = characterToKeyCode[character];
            return count;
        }
        switch (key)
        {
            case VirtualKey.None:
                b[count++] = KeyCode.None;
                break;
            case VirtualKey.Back:
                b[count++] = KeyCode.Backspace;
                break;
            case VirtualKey.Tab:
                b[count++] = KeyCode.Tab;
                break;
            case VirtualKey.Clear:
                b[count++] = KeyCode.Clear;
                break;
            case VirtualKey.Return:
                // The same flag bit as for Control separates KeypadEnter from Return.
                if (((int)a.ScanCodeFlags & 2) != 0)
                {
                    b[count++] = KeyCode.KeypadEnter;
                }
                else
                {
                    b[count++] = KeyCode.Return;
                }
                break;
            case VirtualKey.Pause:
                b[count++] = KeyCode.Pause;
                break;
            case VirtualKey.Capital:
                b[count++] = KeyCode.CapsLock;
                break;
            case VirtualKey.Escape:
                b[count++] = KeyCode.Escape;
                break;
            case VirtualKey.Space:
                b[count++] = KeyCode.Space;
                break;
            case VirtualKey.Prior:
                b[count++] = KeyCode.PageUp;
                break;
            case VirtualKey.Next:
                b[count++] = KeyCode.PageDown;
                break;
            case VirtualKey.End:
                b[count++] = KeyCode.End;
                break;
            case VirtualKey.Home:
                b[count++] = KeyCode.Home;
                break;
            case VirtualKey.Left:
                b[count++] = KeyCode.LeftArrow;
                break;
            case VirtualKey.Up:
                b[count++] = KeyCode.UpArrow;
                break;
            case VirtualKey.Right:
                b[count++] = KeyCode.RightArrow;
                break;
            case VirtualKey.Down:
                b[count++] = KeyCode.DownArrow;
                break;
            case VirtualKey.Print:
                b[count++] = KeyCode.Print;
                break;
            case VirtualKey.Insert:
                b[count++] = KeyCode.Insert;
                break;
            case VirtualKey.Delete:
                b[count++] = KeyCode.Delete;
                break;
            case VirtualKey.Help:
                b[count++] = KeyCode.Help;
                break;
            case VirtualKey.D0:
                b[count++] = KeyCode.Alpha0;
                break;
            case VirtualKey.D1:
                b[count++] = KeyCode.Alpha1;
                break;
            case VirtualKey.D2:
                b[count++] = KeyCode.Alpha2;
                break;
            case VirtualKey.D3:
                b[count++] = KeyCode.Alpha3;
                break;
            case VirtualKey.D4:
                b[count++] = KeyCode.Alpha4;
                break;
            case VirtualKey.D5:
                b[count++] = KeyCode.Alpha5;
                break;
            case VirtualKey.D6:
                b[count++] = KeyCode.Alpha6;
                break;
            case VirtualKey.D7:
                b[count++] = KeyCode.Alpha7;
                break;
            case VirtualKey.D8:
                b[count++] = KeyCode.Alpha8;
                break;
            case VirtualKey.D9:
                b[count++] = KeyCode.Alpha9;
                break;
            case VirtualKey.A:
                b[count++] = KeyCode.A;
                break;
            case VirtualKey.B:
                b[count++] = KeyCode.B;
                break;
            case VirtualKey.C:
                b[count++] = KeyCode.C;
                break;
            case VirtualKey.D:
                b[count++] = KeyCode.D;
                break;
            case VirtualKey.E:
                b[count++] = KeyCode.E;
                break;
            case VirtualKey.F:
                b[count++] = KeyCode.F;
                break;
            case VirtualKey.G:
                b[count++] = KeyCode.G;
                break;
            case VirtualKey.H:
                b[count++] = KeyCode.H;
                break;
            case VirtualKey.I:
                b[count++] = KeyCode.I;
                break;
            case VirtualKey.J:
                b[count++] = KeyCode.J;
                break;
            case VirtualKey.K:
                b[count++] = KeyCode.K;
                break;
            case VirtualKey.L:
                b[count++] = KeyCode.L;
                break;
            case VirtualKey.M:
                b[count++] = KeyCode.M;
                break;
            case VirtualKey.N:
                b[count++] = KeyCode.N;
                break;
            case VirtualKey.O:
                b[count++] = KeyCode.O;
                break;
            case VirtualKey.P:
                b[count++] = KeyCode.P;
                break;
            case VirtualKey.Q:
                b[count++] = KeyCode.Q;
                break;
            case VirtualKey.R:
                b[count++] = KeyCode.R;
                break;
            case VirtualKey.S:
                b[count++] = KeyCode.S;
                break;
            case VirtualKey.T:
                b[count++] = KeyCode.T;
                break;
            case VirtualKey.U:
                b[count++] = KeyCode.U;
                break;
            case VirtualKey.V:
                b[count++] = KeyCode.V;
                break;
            case VirtualKey.W:
                b[count++] = KeyCode.W;
                break;
            case VirtualKey.X:
                b[count++] = KeyCode.X;
                break;
            case VirtualKey.Y:
                b[count++] = KeyCode.Y;
                break;
            case VirtualKey.Z:
                b[count++] = KeyCode.Z;
                break;
            case VirtualKey.LeftWindows:
                b[count++] = KeyCode.LeftCommand;
                break;
            case VirtualKey.RightWindows:
                b[count++] = KeyCode.RightCommand;
                break;
            case VirtualKey.Apps:
                b[count++] = KeyCode.Menu;
                break;
            case VirtualKey.NumPad0:
                b[count++] = KeyCode.Keypad0;
                break;
            case VirtualKey.NumPad1:
                b[count++] = KeyCode.Keypad1;
                break;
            case VirtualKey.NumPad2:
                b[count++] = KeyCode.Keypad2;
                break;
            case VirtualKey.NumPad3:
                b[count++] = KeyCode.Keypad3;
                break;
            case VirtualKey.NumPad4:
                b[count++] = KeyCode.Keypad4;
                break;
            case VirtualKey.NumPad5:
                b[count++] = KeyCode.Keypad5;
                break;
            case VirtualKey.NumPad6:
                b[count++] = KeyCode.Keypad6;
                break;
            case VirtualKey.NumPad7:
                b[count++] = KeyCode.Keypad7;
                break;
            case VirtualKey.NumPad8:
                b[count++] = KeyCode.Keypad8;
                break;
            case VirtualKey.NumPad9:
                b[count++] = KeyCode.Keypad9;
                break;
            case VirtualKey.Multiply:
                b[count++] = KeyCode.KeypadMultiply;
                break;
            case VirtualKey.Add:
                b[count++] = KeyCode.KeypadPlus;
                break;
            case VirtualKey.Subtract:
                b[count++] = KeyCode.KeypadMinus;
                break;
            case VirtualKey.Decimal:
                b[count++] = KeyCode.KeypadPeriod;
                break;
            case VirtualKey.Divide:
                b[count++] = KeyCode.KeypadDivide;
                break;
            case VirtualKey.F1:
                b[count++] = KeyCode.F1;
                break;
            case VirtualKey.F2:
                b[count++] = KeyCode.F2;
                break;
            case VirtualKey.F3:
                b[count++] = KeyCode.F3;
                break;
            case VirtualKey.F4:
                b[count++] = KeyCode.F4;
                break;
            case VirtualKey.F5:
                b[count++] = KeyCode.F5;
                break;
            case VirtualKey.F6:
                b[count++] = KeyCode.F6;
                break;
            case VirtualKey.F7:
                b[count++] = KeyCode.F7;
                break;
            case VirtualKey.F8:
                b[count++] = KeyCode.F8;
                break;
            case VirtualKey.F9:
                b[count++] = KeyCode.F9;
                break;
            case VirtualKey.F10:
                b[count++] = KeyCode.F10;
                break;
            case VirtualKey.F11:
                b[count++] = KeyCode.F11;
                break;
            case VirtualKey.F12:
                b[count++] = KeyCode.F12;
                break;
            case VirtualKey.F13:
                b[count++] = KeyCode.F13;
                break;
            case VirtualKey.F14:
                b[count++] = KeyCode.F14;
                break;
            case VirtualKey.F15:
                b[count++] = KeyCode.F15;
                break;
            case VirtualKey.NumLock:
                b[count++] = KeyCode.Numlock;
                break;
            case VirtualKey.Scroll:
                b[count++] = KeyCode.ScrollLock;
                break;
            case VirtualKey.LeftShift:
                b[count++] = KeyCode.LeftShift;
                break;
            case VirtualKey.RightShift:
                b[count++] = KeyCode.RightShift;
                break;
            case VirtualKey.LeftControl:
                b[count++] = KeyCode.LeftControl;
                break;
            case VirtualKey.RightControl:
                b[count++] = KeyCode.RightControl;
                break;
            case VirtualKey.LeftMenu:
                b[count++] = KeyCode.LeftAlt;
                break;
            // Both codes are written, so the AltGr and RightAlt buttons go down and up together.
            case VirtualKey.RightMenu:
                b[count++] = KeyCode.AltGr;
                b[count++] = KeyCode.RightAlt;
                break;
            case VirtualKey.Oem1:
                b[count++] = KeyCode.Semicolon;
                break;
            case VirtualKey.OemPlus:
                b[count++] = KeyCode.Equals;
                break;
            case VirtualKey.OemComma:
                b[count++] = KeyCode.Comma;
                break;
            case VirtualKey.OemMinus:
                b[count++] = KeyCode.Minus;
                break;
            case VirtualKey.OemPeriod:
                b[count++] = KeyCode.Period;
                break;
            case VirtualKey.Oem2:
                b[count++] = KeyCode.Slash;
                break;
            case VirtualKey.Oem3:
                b[count++] = KeyCode.BackQuote;
                break;
            case VirtualKey.Oem4:
                b[count++] = KeyCode.LeftBracket;
                break;
            case VirtualKey.Oem5:
                b[count++] = KeyCode.Backslash;
                break;
            case VirtualKey.Oem6:
                b[count++] = KeyCode.RightBracket;
                break;
            case VirtualKey.Oem7:
                b[count++] = KeyCode.Quote;
                break;
            // Oem8 shares BackQuote with Oem3, so both keys drive the same button.
            case VirtualKey.Oem8:
                b[count++] = KeyCode.BackQuote;
                break;
        }
        // An unlisted virtual key falls through with count 0, and ApplyKeyEvent then changes
        // nothing.
        return count;
    }
}
