/*
 * Turns Windows keyboard input into per-update-loop button states for a 132-button keyboard
 * controller. Key events come in either from outside through DispatchKeyEvent or from
 * PollKeyStates, which reads the whole keyboard state and makes press and release events for keys
 * whose state changed. DispatchKeyEvent splits generic Shift, Control and Menu events into sided
 * keys, records the raw key in virtualKeyDown, and hands the event to every UpdateLoopKeyState.
 * Each of those turns the key into Unity KeyCodes through TranslateKeyEvent, which uses layout
 * tables for keys whose meaning depends on the active keyboard layout, and keeps new presses
 * latched until they are read once per frame. UpdateInputData copies the current loop's state out,
 * and engine events for focus, pause and update end clear or refresh it, with all mutable key
 * state guarded by syncRoot.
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
using UnityEngine;

/// <summary>
/// Instances subscribe to four ReInput events in the constructor and stay subscribed until Dispose
/// or the finalizer runs ReleaseResources.
/// </summary>
internal class KeyboardSource : IDisposable, IUnifiedKeyboardSource
{
    public InputSource inputSource => (InputSource)5;

    /// <summary>
    /// Number of keyboard buttons exposed. It sizes the hardware map, buttonCount and each
    /// UpdateLoopKeyState's arrays, and WriteButtonValues and the clear methods repeat it as the
    /// literal 132.
    /// </summary>
    private const int KeyCount = 132;

    /// <summary>
    /// One UpdateLoopKeyState per update loop enabled in the setting. SetUpdateLoop and Current
    /// choose which set a read refers to, while dispatch writes to all of them.
    /// </summary>
    private UpdateLoopDataSet<UpdateLoopKeyState> keyStates;
    private HardwareControllerMap_Game hardwareMapCache;
    /// <summary>
    /// Refreshed from ReInput.IsInputAllowed on polling, on focus change and on time-scale pause.
    /// While it is false, DispatchKeyEvent drops every event before any state changes.
    /// </summary>
    private bool inputAllowed;
    /// <summary>
    /// Last value read by RefreshPhaseValue. It is 0 until the constructor's first refresh.
    /// </summary>
    private int phaseValue;
    
    private const int VirtualKeyCount = 256;
    /// <summary>
    /// Maps a Unity KeyCode value to its position in Consts._keyboardKeyValues, which is also its
    /// slot in the per-loop key arrays. A value of -1 marks KeyCode values that have no slot.
    /// </summary>
    private static readonly int[] keyCodeToIndex;
    private static readonly int maxKeyCodeValue;
    private bool disposed;
    /// <summary>
    /// Cache for GetCurrentKeyboardLayout, together with lastKeyboardLayout: the layout name is
    /// looked up again only when the handle differs from the last one seen. Being static, it is
    /// shared by all instances.
    /// </summary>
    private static IntPtr lastKeyboardLayoutHandle;
    private static KeyboardLayoutCatalog.KeyboardLayoutId lastKeyboardLayout;
    /// <summary>
    /// All values of KeyboardLayoutId. A parsed layout number is accepted only if it appears here.
    /// </summary>
    private static readonly int[] keyboardLayoutValues;

    /// <summary>
    /// Per-layout tables from key value to KeyCode, keyed by layout number. The 1033 table is the
    /// fallback for layouts without a table and for keys that a layout's table lacks.
    /// </summary>
    private static readonly Dictionary<int, Dictionary<int, KeyCode>> layoutKeyMaps;

    /// <summary>
    /// Key values whose KeyCode is taken only from layoutKeyMaps. TranslateKeyEvent returns before
    /// its fixed switch for any key listed here.
    /// </summary>
    private static readonly int[] layoutDependentKeys;

    /// <summary>
    /// Guards virtualKeyDown and keyStates against concurrent dispatch, polling and reads. A C#
    /// lock is reentrant on one thread, so DispatchKeyEvent can take it again while PollKeyStates
    /// already holds it.
    /// </summary>
    private readonly object syncRoot = new object();
    /// <summary>
    /// Last known down state per raw key value, written only by DispatchKeyEvent. PollKeyStates
    /// compares the polled state against it, so only transitions are dispatched.
    /// </summary>
    private bool[] virtualKeyDown = new bool[VirtualKeyCount];
    /// <summary>
    /// Single event object reused by polling. It is cleared and refilled before each dispatch.
    /// </summary>
    private readonly KeyInputEvent pollEvent = new KeyInputEvent();

    /// <summary>
    /// Builds the layout tables and the KeyCode-to-index table once for the type.
    /// </summary>
    static KeyboardSource()
    {
        lastKeyboardLayout = KeyboardLayoutCatalog.KeyboardLayoutId.United_States_English;
        keyboardLayoutValues = (int[])Enum.GetValues(typeof(KeyboardLayoutCatalog.KeyboardLayoutId));

        layoutKeyMaps = new Dictionary<int, Dictionary<int, KeyCode>>
        {
            {
                1033,
                new Dictionary<int, KeyCode>
                {
                    {
                        222,
                        KeyCode.Quote
                    },
                    {
                        188,
                        KeyCode.Comma
                    },
                    {
                        189,
                        KeyCode.Minus
                    },
                    {
                        190,
                        KeyCode.Period
                    },
                    {
                        191,
                        KeyCode.Slash
                    },
                    {
                        186,
                        KeyCode.Semicolon
                    },
                    {
                        187,
                        KeyCode.Equals
                    },
                    {
                        219,
                        KeyCode.LeftBracket
                    },
                    {
                        220,
                        KeyCode.Backslash
                    },
                    {
                        221,
                        KeyCode.RightBracket
                    },
                    {
                        192,
                        KeyCode.BackQuote
                    },
                    {
                        223,
                        KeyCode.BackQuote
                    }
                }
            },

            {
                2057,
                new Dictionary<int, KeyCode>
                {
                    {
                        223,
                        KeyCode.BackQuote
                    },
                    {
                        192,
                        KeyCode.Quote
                    }
                }
            },

            {
                1106,
                new Dictionary<int, KeyCode>
                {
                    {
                        223,
                        KeyCode.BackQuote
                    },
                    {
                        192,
                        KeyCode.Quote
                    }
                }
            },

            {
                1031,
                new Dictionary<int, KeyCode>
                {
                    {
                        219,
                        KeyCode.Backslash
                    },
                    {
                        221,
                        KeyCode.BackQuote
                    }
                }
            }
        };

        layoutDependentKeys = new[] { 186, 191, 192, 219, 220, 221, 222, 223, 226, 226, 254, 221, 188, 189, 219, 190, 220, 187, 191, 222, 186, 192 };
        var keyboardKeyValues = Consts._keyboardKeyValues;
        int length = keyboardKeyValues.Length;
        // Finds the largest key value, so that keyCodeToIndex can be indexed directly by KeyCode
        // value.
        for (int i = 0; i < length; i++)
        {
            if (keyboardKeyValues[i] > maxKeyCodeValue)
            {
                maxKeyCodeValue = keyboardKeyValues[i];
            }
        }

        // Example: key values [8, 9, 13] give a maximum of 13 and an array of length 14. Entries
        // 8, 9 and 13 are set to 0, 1 and 2, and every other entry stays -1. If a value appeared
        // twice, its later position would win.
        keyCodeToIndex = new int[maxKeyCodeValue + 1];
        ArrayTools.Fill(keyCodeToIndex, -1);
        for (int j = 0; j < length; j++)
        {
            keyCodeToIndex[keyboardKeyValues[j]] = j;
        }
    }

    /// <summary>
    /// Reads the initial phase value, then creates one UpdateLoopKeyState for each update loop that
    /// EnumConverter derives from the setting, stored in that list's order.
    /// </summary>
    public KeyboardSource(UpdateLoopSetting updateLoopSetting)
    {
        RefreshPhaseValue();
        keyStates = new UpdateLoopDataSet<UpdateLoopKeyState>(updateLoopSetting);
        // The pooled list is returned when the using block ends.
        using (TempListPool.TList<UpdateLoopType> pooledUpdateLoops = TempListPool.GetTList<UpdateLoopType>(3))
        {
            var list = pooledUpdateLoops.list;
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, list);
            for (int i = 0; i < list.Count; i++)
            {
                keyStates[i] = new UpdateLoopKeyState(list[i]);
            }
        }

        // The four subscriptions made here are removed by ReleaseResources.
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent += HandleEditorPauseChanged;
        ReInput.UpdateEndedEvent += OnUpdateEnded;
        ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
    }

    /// <summary>
    /// Selects updateLoop as the current set, then reads the full keyboard state through
    /// GetKeyboardState. Each difference from virtualKeyDown becomes a synthetic event passed to
    /// DispatchKeyEvent. Exceptions raised while polling are caught and discarded, so a failed poll
    /// leaves the states as they were.
    /// </summary>
    public void PollKeyStates(UpdateLoopType updateLoop)
    {
        keyStates.SetUpdateLoop(updateLoop);
        inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);

        lock (syncRoot)
        {
            try
            {
                unsafe
                {
                    // 256-byte stack buffer, one byte per key value. Nothing is dispatched if
                    // GetKeyboardState reports failure.
                    byte* ptr = stackalloc byte[VirtualKeyCount];
                    if (NativeKeyboardInput.GetKeyboardState((IntPtr)ptr))
                    {
                        for (int i = 0; i < VirtualKeyCount; i++)
                        {
                            // These key values are never dispatched from polling.
                            switch (i)
                            {
                                case 1:
                                case 2:
                                case 4:
                                case 5:
                                case 6:
                                case 16:
                                case 17:
                                case 18:
                                    continue;
                            }

                            // The high bit (0x80) of a byte marks the key as down, and flag is
                            // true when the key is up. Example: 0x81 is down and 0x01 is up.
                            bool flag = ((uint)ptr[i] & 0x80u) == 0;
                            if (!flag)
                            {
                                // Down now but not recorded as down, so a press is dispatched with
                                // Make flags and State Value256. DispatchKeyEvent then records the
                                // key in virtualKeyDown, so later polls send nothing more while
                                // the key stays down.
                                if (!virtualKeyDown[i])
                                {
                                    pollEvent.ClearValues();
                                    pollEvent.Timestamp = ReInput.realTime;
                                    pollEvent.DeviceHandle = IntPtr.Zero;
                                    pollEvent.Key = (KeyboardKey)i;
                                    pollEvent.MakeCode = 0;
                                    pollEvent.ScanFlags = ScanCodeFlags.Make;
                                    pollEvent.State = ResultCode.Value256;
                                    pollEvent.ExtraInformation = 0;
                                    DispatchKeyEvent(pollEvent);
                                }
                                continue;
                            }

                            // Up now but recorded as down, so a release is dispatched with Break
                            // flags and State Value257, which clears the virtualKeyDown entry.
                            if (virtualKeyDown[i])
                            {
                                pollEvent.ClearValues();
                                pollEvent.Timestamp = ReInput.realTime;
                                pollEvent.DeviceHandle = IntPtr.Zero;
                                pollEvent.Key = (KeyboardKey)i;
                                pollEvent.MakeCode = 0;
                                pollEvent.ScanFlags = ScanCodeFlags.Break;
                                pollEvent.State = ResultCode.Value257;
                                pollEvent.ExtraInformation = 0;
                                DispatchKeyEvent(pollEvent);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Handles a key event from polling or from elsewhere. Generic modifier keys are first resolved
    /// to a sided key or dropped. Then, under syncRoot, the raw key's down state is recorded and
    /// every UpdateLoopKeyState gets the event. The caller's event object is changed, because Key
    /// is overwritten.
    /// </summary>
    public void DispatchKeyEvent(KeyInputEvent keyEvent)
    {
        if (!inputAllowed)
        {
            return;
        }

        switch (keyEvent.Key)
        {
            // Control: the scan code is mapped to a key value, and if that is neither LControlKey
            // nor RControlKey the event is dropped. Otherwise bit 2 of ScanFlags picks RControlKey
            // and its absence picks LControlKey.
            case KeyboardKey.ControlKey:
                {
                    KeyboardKey mappedKey = (KeyboardKey)NativeKeyboardInput.MapVirtualKeyW((uint)keyEvent.MakeCode, KeyboardLayoutCatalog.MapVscToVkEx);
                    if (mappedKey != KeyboardKey.LControlKey && mappedKey != KeyboardKey.RControlKey)
                    {
                        return;
                    }

                    keyEvent.Key = (((int)keyEvent.ScanFlags & 2) != 0) ? KeyboardKey.RControlKey : KeyboardKey.LControlKey;
                    break;
                }
            // Menu: bit 2 of ScanFlags selects xBHIjTZRSHMMqUPtyWwqLRQrcui, otherwise LMenu. No
            // scan-code check is made here.
            case KeyboardKey.Menu:
                keyEvent.Key = (((int)keyEvent.ScanFlags & 2) != 0) ? KeyboardKey.xBHIjTZRSHMMqUPtyWwqLRQrcui : KeyboardKey.LMenu;
                break;
            // Shift: the scan code is mapped to a key value first. If that already gives LShiftKey
            // or RShiftKey, the event continues with that key.
            case KeyboardKey.ShiftKey:
                {
                    keyEvent.Key = (KeyboardKey)NativeKeyboardInput.MapVirtualKeyW((uint)keyEvent.MakeCode, KeyboardLayoutCatalog.MapVscToVkEx);
                    if (keyEvent.Key != KeyboardKey.LShiftKey && keyEvent.Key != KeyboardKey.RShiftKey)
                    {
                        // Here Value265 also counts as down, whereas the state update below and
                        // UpdateKeyStates treat only Value256 and Value260 as down.
                        bool isKeyDown;
                        switch (keyEvent.State)
                        {
                            case ResultCode.Value256:
                            case ResultCode.Value260:
                            case ResultCode.Value265:
                                isKeyDown = true;
                                break;
                            default:
                                isKeyDown = false;
                                break;
                        }

                        // High bit (32768) of GetAsyncKeyState for keys 160 and 161, read before
                        // the branch. Only the release path uses them.
                        bool flag = (NativeKeyboardInput.GetAsyncKeyState(160) & 32768) != 0;
                        bool flag2 = (NativeKeyboardInput.GetAsyncKeyState(161) & 32768) != 0;
                        // On a press, each key among 160 and 161 whose GetKeyState high bit is set
                        // gets its own dispatch: 160 as LShiftKey and 161 as RShiftKey. The
                        // recursive call no longer matches the Shift case because Key has been
                        // replaced. If neither key is set, nothing is dispatched.
                        if (isKeyDown)
                        {
                            bool flag3 = (NativeKeyboardInput.GetKeyState(160) & 32768) != 0;
                            bool flag4 = (NativeKeyboardInput.GetKeyState(161) & 32768) != 0;
                            if (flag3)
                            {
                                keyEvent.Key = KeyboardKey.LShiftKey;
                                DispatchKeyEvent(keyEvent);
                            }

                            if (flag4)
                            {
                                keyEvent.Key = KeyboardKey.RShiftKey;
                                DispatchKeyEvent(keyEvent);
                            }

                            return;
                        }

                        // On a release while both 160 and 161 still read as held, no side counts
                        // as released, so the event is dropped.
                        if (flag)
                        {
                            if (flag2)
                            {
                                return;
                            }
                        }

                        // With only 160 held the release goes to RShiftKey, and with only 161 held
                        // it goes to LShiftKey, so each held key is paired with the other side.
                        // With neither held, both sides are released through two recursive
                        // dispatches.
                        if (flag)
                        {
                            keyEvent.Key = KeyboardKey.RShiftKey;
                        }
                        else if (flag2)
                        {
                            keyEvent.Key = KeyboardKey.LShiftKey;
                        }
                        else
                        {
                            keyEvent.Key = KeyboardKey.LShiftKey;
                            DispatchKeyEvent(keyEvent);
                            keyEvent.Key = KeyboardKey.RShiftKey;
                            DispatchKeyEvent(keyEvent);
                            return;
                        }
                    }
                    break;
                }
        }

        // Value256 and Value260 mark the raw key as down, and every other state marks it as up.
        // The same event then goes to each loop's state, so every update loop sees every key
        // change.
        lock (syncRoot)
        {
            switch (keyEvent.State)
            {
                case ResultCode.Value256:
                case ResultCode.Value260:
                    virtualKeyDown[(int)keyEvent.Key] = true;
                    break;
                default:
                    virtualKeyDown[(int)keyEvent.Key] = false;
                    break;
            }

            for (int i = keyStates.Count, j = 0; j < i; j++)
            {
                keyStates[j].UpdateKeyStates(keyEvent);
            }
        }
    }

    /// <summary>
    /// Clears all loops' key states when the editor pause changes, in either direction.
    /// </summary>
    public void OnEditorPauseChanged(bool isPaused)
    {
        ClearAllStates();
    }

    /// <summary>
    /// Clears all key states only when the phase value read from settings has dropped. The bool
    /// argument is not read.
    /// </summary>
    public void OnUpdateLoopChanged(bool value)
    {
        int num = RefreshPhaseValue();
        if (num < 0)
        {
            ClearAllStates();
        }
    }

    /// <summary>
    /// Stores the device count from settings, or 1 when none is available, and returns the change.
    /// Example: a previous value of 2 and a new value of 1 give -1, which makes OnUpdateLoopChanged
    /// clear the states, while 0 then 1 gives 1.
    /// </summary>
    private int RefreshPhaseValue()
    {
        int previous = phaseValue;
        if (SettingsReader.TryGetDeviceCount(PhaseKind.PhaseOne, out var value))
        {
            phaseValue = value;
        }
        else
        {
            phaseValue = 1;
        }

        return phaseValue - previous;
    }

    /// <summary>
    /// Gaining focus only refreshes inputAllowed. Losing focus clears all key states only if input
    /// is then disallowed, so keys held when focus leaves do not stay down.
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
            ClearAllStates();
        }
    }

    private void HandleEditorPauseChanged(bool isPaused)
    {
    }

    /// <summary>
    /// Acts only when bit 2 of the configured update loop is set. It then clears the latched new
    /// presses of the set at fixedUpdateSetIndex and leaves held keys as they are.
    /// </summary>
    private void OnTimeScalePauseChanged(bool isPaused)
    {
        if (((int)ReInput.configVars.updateLoop & 2) == 0)
        {
            return;
        }

        inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        lock (syncRoot)
        {
            keyStates[keyStates.fixedUpdateSetIndex].ClearNewPresses();
        }
    }

    /// <summary>
    /// After an update loop ends, that loop's latched presses are cleared, at most once per frame.
    /// </summary>
    private void OnUpdateEnded(UpdateLoopType updateLoop)
    {
        lock (syncRoot)
        {
            keyStates.Get(updateLoop).Refresh();
        }
    }

    private void ClearAllStates()
    {
        lock (syncRoot)
        {
            for (int i = keyStates.Count, j = 0; j < i; j++)
            {
                keyStates[j].ClearAll();
            }
        }
    }

    /// <summary>
    /// Built on first access and reused afterwards.
    /// </summary>
    public HardwareControllerMap_Game hardwareMap
    {
        get
        {
            if (hardwareMapCache == null)
            {
                hardwareMapCache = CreateHardwareMap();
            }

            return hardwareMapCache;
        }
    }

    public int buttonCount => KeyCount;

    public Controller.Extension controllerExtension => null;

    /// <summary>
    /// Copies the current loop's state into the updater. This also clears latched presses once per
    /// frame, so a press reported here is not reported again in a later frame.
    /// </summary>
    public void UpdateInputData(ControllerDataUpdater dataUpdater)
    {
        lock (syncRoot) keyStates.Current.WriteButtonValues(dataUpdater);
    }

    public void Clear()
    {
        ClearAllStates();
    }

    /// <summary>
    /// Builds a map of 132 button elements, each with an id equal to its position and named by
    /// Consts.keyboardKeyNames at that position. The map has no axes and no compound elements.
    /// </summary>
    private static HardwareControllerMap_Game CreateHardwareMap()
    {
        ControllerElementIdentifier[] elements = new ControllerElementIdentifier[KeyCount];
        for (int i = 0; i < elements.Length; i++)
        {
            elements[i] = new ControllerElementIdentifier(i, Consts.keyboardKeyNames[i], Consts.keyboardKeyNames[i], string.Empty, ControllerElementType.Button, true);
        }

        int[] buttonIds = new int[KeyCount];
        for (int j = 0; j < KeyCount; j++)
        {
            buttonIds[j] = elements[j].id;
        }

        HardwareButtonInfo[] buttonInfos = new HardwareButtonInfo[KeyCount];
        for (int k = 0; k < KeyCount; k++)
        {
            buttonInfos[k] = new HardwareButtonInfo();
        }

        return new HardwareControllerMap_Game("Keyboard", default(HardwareControllerMapIdentifier), elements, buttonIds, new int[0], new AxisCalibrationData[0], new AxisRange[0], new HardwareAxisInfo[0], buttonInfos, (HardwareJoystickMap.CompoundElement[])null);
    }

    public void Dispose()
    {
        ReleaseResources(disposing: true);
        GC.SuppressFinalize(this);
    }

    ~KeyboardSource()
    {
        ReleaseResources(disposing: false);
    }

    /// <summary>
    /// Removes the four event subscriptions made in the constructor. The disposed flag makes
    /// repeated calls, from Dispose or the finalizer, do nothing, and the disposing argument does
    /// not change what is released.
    /// </summary>
    protected virtual void ReleaseResources(bool disposing)
    {
        if (disposed)
        {
            return;
        }

        ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
        ReInput.EditorPauseChangedEvent -= HandleEditorPauseChanged;
        ReInput.UpdateEndedEvent -= OnUpdateEnded;
        ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;
        disposed = true;
    }

    /// <summary>
    /// Writes the Unity KeyCodes for the event's key into keyCodes and returns how many were
    /// written: 0, 1 or 2. keyCodes needs room for two entries, because xBHIjTZRSHMMqUPtyWwqLRQrcui
    /// writes both AltGr and RightAlt. Keys with no matching case write nothing.
    /// </summary>
    public static int TranslateKeyEvent(KeyInputEvent keyEvent, KeyCode[] keyCodes)
    {
        KeyboardKey key = keyEvent.Key;
        int count = 0;
        KeyboardLayoutCatalog.KeyboardLayoutId keyboardLayout = GetCurrentKeyboardLayout();
        NativeKeyboardInput.MapVirtualKeyW((uint)keyEvent.Key, KeyboardLayoutCatalog.MapVkToVsc);
        // Layout-dependent keys take their code only from layoutKeyMaps. Example: key 219 gives
        // Backslash under layout 1031 and LeftBracket, from the 1033 table, under a layout with no
        // table. Keys 226 and 254 appear in no table, so they return 0.
        if (IsLayoutDependentKey(key))
        {
            if (TryGetLayoutKeyCode(key, keyboardLayout, out var value))
            {
                keyCodes[count++] = value;
            }

            return count;
        }

        switch (key)
        {
            case KeyboardKey.None:
                keyCodes[count++] = KeyCode.None;
                break;
            case KeyboardKey.A:
                keyCodes[count++] = KeyCode.A;
                break;
            case KeyboardKey.B:
                keyCodes[count++] = KeyCode.B;
                break;
            case KeyboardKey.C:
                keyCodes[count++] = KeyCode.C;
                break;
            case KeyboardKey.D:
                keyCodes[count++] = KeyCode.D;
                break;
            case KeyboardKey.E:
                keyCodes[count++] = KeyCode.E;
                break;
            case KeyboardKey.F:
                keyCodes[count++] = KeyCode.F;
                break;
            case KeyboardKey.G:
                keyCodes[count++] = KeyCode.G;
                break;
            case KeyboardKey.H:
                keyCodes[count++] = KeyCode.H;
                break;
            case KeyboardKey.I:
                keyCodes[count++] = KeyCode.I;
                break;
            case KeyboardKey.J:
                keyCodes[count++] = KeyCode.J;
                break;
            case KeyboardKey.K:
                keyCodes[count++] = KeyCode.K;
                break;
            case KeyboardKey.L:
                keyCodes[count++] = KeyCode.L;
                break;
            case KeyboardKey.M:
                keyCodes[count++] = KeyCode.M;
                break;
            case KeyboardKey.N:
                keyCodes[count++] = KeyCode.N;
                break;
            case KeyboardKey.O:
                keyCodes[count++] = KeyCode.O;
                break;
            case KeyboardKey.P:
                keyCodes[count++] = KeyCode.P;
                break;
            case KeyboardKey.Q:
                keyCodes[count++] = KeyCode.Q;
                break;
            case KeyboardKey.R:
                keyCodes[count++] = KeyCode.R;
                break;
            case KeyboardKey.S:
                keyCodes[count++] = KeyCode.S;
                break;
            case KeyboardKey.T:
                keyCodes[count++] = KeyCode.T;
                break;
            case KeyboardKey.U:
                keyCodes[count++] = KeyCode.U;
                break;
            case KeyboardKey.V:
                keyCodes[count++] = KeyCode.V;
                break;
            case KeyboardKey.W:
                keyCodes[count++] = KeyCode.W;
                break;
            case KeyboardKey.X:
                keyCodes[count++] = KeyCode.X;
                break;
            case KeyboardKey.Y:
                keyCodes[count++] = KeyCode.Y;
                break;
            case KeyboardKey.Z:
                keyCodes[count++] = KeyCode.Z;
                break;
            case KeyboardKey.D0:
                keyCodes[count++] = KeyCode.Alpha0;
                break;
            case KeyboardKey.D1:
                keyCodes[count++] = KeyCode.Alpha1;
                break;
            case KeyboardKey.D2:
                keyCodes[count++] = KeyCode.Alpha2;
                break;
            case KeyboardKey.D3:
                keyCodes[count++] = KeyCode.Alpha3;
                break;
            case KeyboardKey.D4:
                keyCodes[count++] = KeyCode.Alpha4;
                break;
            case KeyboardKey.D5:
                keyCodes[count++] = KeyCode.Alpha5;
                break;
            case KeyboardKey.D6:
                keyCodes[count++] = KeyCode.Alpha6;
                break;
            case KeyboardKey.D7:
                keyCodes[count++] = KeyCode.Alpha7;
                break;
            case KeyboardKey.D8:
                keyCodes[count++] = KeyCode.Alpha8;
                break;
            case KeyboardKey.D9:
                keyCodes[count++] = KeyCode.Alpha9;
                break;
            case KeyboardKey.NumPad0:
                keyCodes[count++] = KeyCode.Keypad0;
                break;
            case KeyboardKey.NumPad1:
                keyCodes[count++] = KeyCode.Keypad1;
                break;
            case KeyboardKey.NumPad2:
                keyCodes[count++] = KeyCode.Keypad2;
                break;
            case KeyboardKey.NumPad3:
                keyCodes[count++] = KeyCode.Keypad3;
                break;
            case KeyboardKey.NumPad4:
                keyCodes[count++] = KeyCode.Keypad4;
                break;
            case KeyboardKey.NumPad5:
                keyCodes[count++] = KeyCode.Keypad5;
                break;
            case KeyboardKey.NumPad6:
                keyCodes[count++] = KeyCode.Keypad6;
                break;
            case KeyboardKey.NumPad7:
                keyCodes[count++] = KeyCode.Keypad7;
                break;
            case KeyboardKey.NumPad8:
                keyCodes[count++] = KeyCode.Keypad8;
                break;
            case KeyboardKey.NumPad9:
                keyCodes[count++] = KeyCode.Keypad9;
                break;
            case KeyboardKey.Decimal:
                keyCodes[count++] = KeyCode.KeypadPeriod;
                break;
            case KeyboardKey.Divide:
                keyCodes[count++] = KeyCode.KeypadDivide;
                break;
            case KeyboardKey.Multiply:
                keyCodes[count++] = KeyCode.KeypadMultiply;
                break;
            case KeyboardKey.Subtract:
                keyCodes[count++] = KeyCode.KeypadMinus;
                break;
            case KeyboardKey.Add:
                keyCodes[count++] = KeyCode.KeypadPlus;
                break;
            // For WmnNaYFXzRakiLbUsaqyGFHeEeOf, bit 2 of ScanFlags gives KeypadEnter, otherwise
            // Return.
            case KeyboardKey.WmnNaYFXzRakiLbUsaqyGFHeEeOf:
                if (((int)keyEvent.ScanFlags & 2) != 0)
                {
                    keyCodes[count++] = KeyCode.KeypadEnter;
                }
                else
                {
                    keyCodes[count++] = KeyCode.Return;
                }

                break;
            case KeyboardKey.Back:
                keyCodes[count++] = KeyCode.Backspace;
                break;
            case KeyboardKey.Tab:
                keyCodes[count++] = KeyCode.Tab;
                break;
            case KeyboardKey.Clear:
                keyCodes[count++] = KeyCode.Clear;
                break;
            case KeyboardKey.Pause:
                keyCodes[count++] = KeyCode.Pause;
                break;
            case KeyboardKey.Escape:
                keyCodes[count++] = KeyCode.Escape;
                break;
            case KeyboardKey.Space:
                keyCodes[count++] = KeyCode.Space;
                break;
            case KeyboardKey.Delete:
                keyCodes[count++] = KeyCode.Delete;
                break;
            case KeyboardKey.Up:
                keyCodes[count++] = KeyCode.UpArrow;
                break;
            case KeyboardKey.Down:
                keyCodes[count++] = KeyCode.DownArrow;
                break;
            case KeyboardKey.Right:
                keyCodes[count++] = KeyCode.RightArrow;
                break;
            case KeyboardKey.Left:
                keyCodes[count++] = KeyCode.LeftArrow;
                break;
            case KeyboardKey.Insert:
                keyCodes[count++] = KeyCode.Insert;
                break;
            case KeyboardKey.Home:
                keyCodes[count++] = KeyCode.Home;
                break;
            case KeyboardKey.End:
                keyCodes[count++] = KeyCode.End;
                break;
            case KeyboardKey.Prior:
                keyCodes[count++] = KeyCode.PageUp;
                break;
            case KeyboardKey.Next:
                keyCodes[count++] = KeyCode.PageDown;
                break;
            case KeyboardKey.F1:
                keyCodes[count++] = KeyCode.F1;
                break;
            case KeyboardKey.F2:
                keyCodes[count++] = KeyCode.F2;
                break;
            case KeyboardKey.F3:
                keyCodes[count++] = KeyCode.F3;
                break;
            case KeyboardKey.F4:
                keyCodes[count++] = KeyCode.F4;
                break;
            case KeyboardKey.F5:
                keyCodes[count++] = KeyCode.F5;
                break;
            case KeyboardKey.F6:
                keyCodes[count++] = KeyCode.F6;
                break;
            case KeyboardKey.F7:
                keyCodes[count++] = KeyCode.F7;
                break;
            case KeyboardKey.F8:
                keyCodes[count++] = KeyCode.F8;
                break;
            case KeyboardKey.F9:
                keyCodes[count++] = KeyCode.F9;
                break;
            case KeyboardKey.F10:
                keyCodes[count++] = KeyCode.F10;
                break;
            case KeyboardKey.F11:
                keyCodes[count++] = KeyCode.F11;
                break;
            case KeyboardKey.F12:
                keyCodes[count++] = KeyCode.F12;
                break;
            case KeyboardKey.F13:
                keyCodes[count++] = KeyCode.F13;
                break;
            case KeyboardKey.F14:
                keyCodes[count++] = KeyCode.F14;
                break;
            case KeyboardKey.F15:
                keyCodes[count++] = KeyCode.F15;
                break;
            case KeyboardKey.NumLock:
                keyCodes[count++] = KeyCode.Numlock;
                break;
            case KeyboardKey.Capital:
                keyCodes[count++] = KeyCode.CapsLock;
                break;
            case KeyboardKey.Scroll:
                keyCodes[count++] = KeyCode.ScrollLock;
                break;
            case KeyboardKey.RShiftKey:
                keyCodes[count++] = KeyCode.RightShift;
                break;
            case KeyboardKey.LShiftKey:
                keyCodes[count++] = KeyCode.LeftShift;
                break;
            case KeyboardKey.RControlKey:
                keyCodes[count++] = KeyCode.RightControl;
                break;
            case KeyboardKey.LControlKey:
                keyCodes[count++] = KeyCode.LeftControl;
                break;
            // Writes two codes, the only case that does.
            case KeyboardKey.xBHIjTZRSHMMqUPtyWwqLRQrcui:
                keyCodes[count++] = KeyCode.AltGr;
                keyCodes[count++] = KeyCode.RightAlt;
                break;
            case KeyboardKey.LMenu:
                keyCodes[count++] = KeyCode.LeftAlt;
                break;
            case KeyboardKey.RWin:
                keyCodes[count++] = KeyCode.RightCommand;
                break;
            case KeyboardKey.LWin:
                keyCodes[count++] = KeyCode.LeftCommand;
                break;
            case KeyboardKey.Help:
                keyCodes[count++] = KeyCode.Help;
                break;
            case KeyboardKey.FWxwjxHJdKCfVbAgMwPBUMwJHxQ:
                keyCodes[count++] = KeyCode.Print;
                break;
            case KeyboardKey.Apps:
                keyCodes[count++] = KeyCode.Menu;
                break;
        }

        return count;
    }

    /// <summary>
    /// Returns the cached id while the layout handle for the current thread is unchanged. Otherwise
    /// it reads the layout name, parses it as hex, and accepts the number only if KeyboardLayoutId
    /// defines it, falling back to United_States_English. Example: the text "00000010" parses to
    /// 16, which is used only if 16 is an enum value.
    /// </summary>
    private static KeyboardLayoutCatalog.KeyboardLayoutId GetCurrentKeyboardLayout()
    {
        IntPtr layoutHandle = NativeKeyboardInput.GetKeyboardLayout(0);
        if (layoutHandle == lastKeyboardLayoutHandle)
        {
            return lastKeyboardLayout;
        }

        KeyboardLayoutCatalog.KeyboardLayoutId layoutId = KeyboardLayoutCatalog.KeyboardLayoutId.United_States_English;
        unsafe
        {
            // 128 bytes hold 64 UTF-16 characters, and PtrToStringUni reads up to the first null.
            byte* ptr = stackalloc byte[128];
            NativeKeyboardInput.GetKeyboardLayoutNameW((IntPtr)ptr);
            int result;
            if (int.TryParse(Marshal.PtrToStringUni((IntPtr)ptr), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result))
            {
                int index = ArrayTools.IndexOf(keyboardLayoutValues, result);
                if (index >= 0)
                {
                    layoutId = (KeyboardLayoutCatalog.KeyboardLayoutId)keyboardLayoutValues[index];
                }
            }
        }

        // The cache is updated even on fallback, so an unrecognized layout is not parsed again
        // until the handle changes.
        lastKeyboardLayoutHandle = layoutHandle;
        lastKeyboardLayout = layoutId;
        return layoutId;
    }

    /// <summary>
    /// Looks in the layout's table, or in the 1033 table if the layout has none. If the key is
    /// missing there and the layout is not United_States_English, the 1033 table is tried again.
    /// Example: layout 2057 with key 188 misses the 2057 table and finds Comma in the 1033 table.
    /// </summary>
    private static bool TryGetLayoutKeyCode(KeyboardKey key, KeyboardLayoutCatalog.KeyboardLayoutId keyboardLayout, out KeyCode keyCode)
    {
        keyCode = KeyCode.None;
        if (!layoutKeyMaps.TryGetValue((int)keyboardLayout, out var keyMap))
        {
            keyMap = layoutKeyMaps[1033];
        }

        bool found = keyMap.TryGetValue((int)key, out keyCode);
        if (!found && keyboardLayout != KeyboardLayoutCatalog.KeyboardLayoutId.United_States_English)
        {
            keyMap = layoutKeyMaps[1033];
            found = keyMap.TryGetValue((int)key, out keyCode);
        }

        return found;
    }

    /// <summary>
    /// Linear search through layoutDependentKeys.
    /// </summary>
    private static bool IsLayoutDependentKey(KeyboardKey key)
    {
        return ArrayTools.Contains(layoutDependentKeys, (int)key);
    }

    /// <summary>
    /// Key state for one update loop. keyDown holds each key's current state, and keyPressed
    /// latches a press until it is cleared, so a press and release between two reads still shows
    /// once.
    /// </summary>
    private class UpdateLoopKeyState
    {
        private readonly UpdateLoopType loopType;

        private bool[] keyDown;

        private bool[] keyPressed;

        /// <summary>
        /// ReInput.absFrame value at the last once-per-frame clear.
        /// </summary>
        private uint lastClearedFrame;

        public UpdateLoopKeyState(UpdateLoopType updateLoop)
        {
            loopType = updateLoop;
            keyDown = new bool[KeyCount];
            keyPressed = new bool[KeyCount];
        }

        /// <summary>
        /// Translates the event into KeyCodes in the shared static buffer, maps each code through
        /// keyCodeToIndex, stores the new down state, and sets keyPressed on an up-to-down change.
        /// Codes outside the range of keyCodeToIndex are skipped.
        /// </summary>
        public void UpdateKeyStates(KeyInputEvent keyEvent)
        {
            int count = TranslateKeyEvent(keyEvent, keyCodeBuffer);
            for (int j = 0; j < count; j++)
            {
                int keyCode = (int)keyCodeBuffer[j];
                if (keyCode < 0 || keyCode >= keyCodeToIndex.Length)
                {
                    continue;
                }

                bool isDown;
                switch (keyEvent.State)
                {
                    case ResultCode.Value256:
                    case ResultCode.Value260:
                        isDown = true;
                        break;
                    default:
                        isDown = false;
                        break;
                }

                int index = keyCodeToIndex[keyCode];
                bool wasDown = keyDown[index];
                keyDown[index] = isDown;
                if (!wasDown && isDown)
                {
                    keyPressed[index] = true;
                }
            }
        }

        /// <summary>
        /// Each button reads as down while it is held or if it was pressed since the last clear.
        /// Example: a key pressed and released before this call has keyDown false and keyPressed
        /// true, so it reads as down once. The clear afterwards stops it repeating in later frames.
        /// </summary>
        public void WriteButtonValues(ControllerDataUpdater dataUpdater)
        {
            bool[] buttonValues = dataUpdater.buttonValues;
            for (int i = 0; i < 132; i++)
            {
                buttonValues[i] = keyDown[i] || keyPressed[i];
            }

            ClearNewPressesOncePerFrame();
        }

        public void Refresh()
        {
            ClearNewPressesOncePerFrame();
        }

        /// <summary>
        /// Clears at most once per ReInput.absFrame, so WriteButtonValues and Refresh in the same
        /// frame clear only once.
        /// </summary>
        private void ClearNewPressesOncePerFrame()
        {
            if (lastClearedFrame != ReInput.absFrame)
            {
                ClearNewPresses();
                lastClearedFrame = ReInput.absFrame;
            }
        }

        /// <summary>
        /// Drops latched presses but keeps keyDown, so held keys stay down.
        /// </summary>
        public void ClearNewPresses()
        {
            Array.Clear(keyPressed, 0, 132);
        }

        /// <summary>
        /// Resets both arrays, so every key reads as up with no pending press.
        /// </summary>
        public void ClearAll()
        {
            Array.Clear(keyDown, 0, 132);
            Array.Clear(keyPressed, 0, 132);
        }

        /// <summary>
        /// Shared by every instance, and its two slots cover the largest count TranslateKeyEvent
        /// writes.
        /// </summary>
        private static readonly KeyCode[] keyCodeBuffer = new KeyCode[2];
    }
}
