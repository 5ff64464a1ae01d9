/*
 * Turns keyboard events into held-key states that are polled once per update loop. Incoming key
 * events are mapped to one or two Unity key codes by FillKeyCodes and applied to one
 * KeyboardLoopState per configured update loop. When the input system asks for data, only the
 * state of the current loop is copied into the controller data. Each state keeps a key's press
 * visible until that loop's frame has been read, so a press and release inside one frame still
 * shows as pressed once. A single lock covers every read and write of these states, and focus
 * changes can clear them all.
 */
using System;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

internal class KeyboardSource : IDisposable, IUnifiedKeyboardSource
{
  private UpdateLoopType currentUpdateLoop;
  private IndexedDictionary<int, KeyboardSource.KeyboardLoopState> loopStates;
  private KeyboardSource.KeyboardLoopState activeState;
  private readonly int loopStateCount;
  private HardwareControllerMap_Game controllerMap;
  private bool inputAllowed;
  /// <summary>
  /// Maps a key code value to its position in Consts._keyboardKeyValues; a slot holding -1 means
  /// that key code has no button.
  /// </summary>
  private static readonly int[] keyIndexLookup;
  /// <summary>
  /// Largest value in Consts._keyboardKeyValues; keyIndexLookup is sized to it plus one.
  /// </summary>
  private static readonly int maxKeyValue;
  private bool disposed;
  private static Dictionary<uint, KeyCode> charKeyCodes;
  /// <summary>
  /// Guards the loop states and the shared key code buffer. Key events, update-end refreshes,
  /// clears and data reads all take this lock.
  /// </summary>
  private readonly object syncRoot = new object();

  static KeyboardSource()
  {
    Dictionary<uint, KeyCode> dictionary = new Dictionary<uint, KeyCode>();
    // A character-to-key table, checked before the virtual-key switch in FillKeyCodes. When the
    // mapped character of a key is found here, it decides the key code regardless of the key's
    // virtual-key identity. Only the keypad Divide key, which also maps to a slash, skips it.
    dictionary.Add(59U, KeyCode.Semicolon);
    dictionary.Add(47U, KeyCode.Slash);
    dictionary.Add(96U, KeyCode.BackQuote);
    dictionary.Add(91U, KeyCode.LeftBracket);
    dictionary.Add(92U, KeyCode.Backslash);
    dictionary.Add(93U, KeyCode.RightBracket);
    dictionary.Add(39U, KeyCode.Quote);
    KeyboardSource.charKeyCodes = dictionary;
    int[] keyValues = Consts._keyboardKeyValues;
    int length = keyValues.Length;
    for (int index = 0; index < length; ++index)
    {
      if (keyValues[index] > KeyboardSource.maxKeyValue)
        KeyboardSource.maxKeyValue = keyValues[index];
    }
    // Builds a direct-index table so a key code becomes a button index with one array read. If the
    // values were {8, 9, 13}, the table would have 14 slots: lookup[8]=0, lookup[9]=1,
    // lookup[13]=2, and every other slot would stay -1. A value that appears twice keeps the later
    // index.
    KeyboardSource.keyIndexLookup = new int[KeyboardSource.maxKeyValue + 1];
    ArrayTools.Fill<int>(KeyboardSource.keyIndexLookup, -1);
    for (int index = 0; index < length; ++index)
      KeyboardSource.keyIndexLookup[keyValues[index]] = index;
  }

  public KeyboardSource(Config.UpdateLoopSetting updateLoopSetting)
  {
    // Creates one independent loop state per update loop named in the setting. The first one
    // becomes active until SetUpdateLoop picks another. loopStateCount is also the number of
    // entries in loopStates, and the index loops below depend on that.
    this.loopStates = new IndexedDictionary<int, KeyboardSource.KeyboardLoopState>();
    using (TempListPool.TList<UpdateLoopType> tlist = TempListPool.GetTList<UpdateLoopType>(3))
    {
      List<UpdateLoopType> list = tlist.list;
      EnumConverter.ToUpdateLoopTypes(updateLoopSetting, list);
      for (int index = 0; index < list.Count; ++index)
      {
        KeyboardSource.KeyboardLoopState loopState = new KeyboardSource.KeyboardLoopState();
        this.loopStates.Add((int) list[index], loopState);
        if (this.activeState == null)
          this.activeState = loopState;
        ++this.loopStateCount;
      }
    }
    this.inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
    // These subscriptions are removed only in Dispose3, so the events keep this source alive until
    // it is disposed.
    ReInput.ApplicationFocusChangedEvent += new Action<bool>(this.OnApplicationFocusChanged);
    ReInput.UpdateEndedEvent += new Action<UpdateLoopType>(this.OnUpdateEnded);
  }

  /// <summary>
  /// Switches which loop state UpdateInputData reads. The lookup runs only when the loop changes,
  /// but the input-allowed flag is refreshed on every call.
  /// </summary>
  public void SetUpdateLoop(UpdateLoopType updateLoop)
  {
    if (updateLoop != this.currentUpdateLoop)
    {
      this.currentUpdateLoop = updateLoop;
      this.activeState = this.loopStates.GetValue((int) updateLoop);
    }
    this.inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
  }

  /// <summary>
  /// Applies each event to every loop state, not only the active one, so each update loop later
  /// sees every press. The allowed check runs before the lock is taken, so events are dropped while
  /// keyboard input is disallowed.
  /// </summary>
  public void DispatchKeyEvent(KeyboardEvent keyEvent)
  {
    if (!this.inputAllowed)
      return;
    object syncObject = this.syncRoot;
    Monitor.Enter(syncObject);
    try
    {
      // Reads by position in the indexed dictionary. This covers all entries because
      // loopStateCount equals the number added in the constructor.
      for (int index = 0; index < this.loopStateCount; ++index)
        this.loopStates[index].ApplyKeyEvent(keyEvent);
    }
    finally
    {
      Monitor.Exit(syncObject);
    }
  }

  /// <summary>
  /// Ignores the focused argument and clears held keys on every focus signal, whether focus was
  /// gained or lost.
  /// </summary>
  public void OnFocusChangedSignal(bool focused) => this.ClearAll();

  /// <summary>
  /// Clears keys only when focus is lost and keyboard input is no longer allowed. With input
  /// allowed in the background, held keys survive a loss of focus.
  /// </summary>
  private void OnApplicationFocusChanged(bool focused)
  {
    this.inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
    if (focused || this.inputAllowed)
      return;
    this.ClearAll();
  }

  /// <summary>
  /// When a loop ends its update, that loop's latched presses are dropped, unless they were already
  /// dropped during this frame. This happens even if UpdateInputData was not called for that loop.
  /// </summary>
  private void OnUpdateEnded(UpdateLoopType updateLoop)
  {
    object syncObject = this.syncRoot;
    Monitor.Enter(syncObject);
    try
    {
      this.loopStates.GetValue((int) updateLoop).RefreshFrame();
    }
    finally
    {
      Monitor.Exit(syncObject);
    }
  }

  private void ClearAll()
  {
    object syncObject = this.syncRoot;
    Monitor.Enter(syncObject);
    try
    {
      for (int index = 0; index < this.loopStateCount; ++index)
        this.loopStates[index].ResetButtons();
    }
    finally
    {
      Monitor.Exit(syncObject);
    }
  }

  public InputSource Source => (InputSource) 5;

  /// <summary>
  /// The map is built on first access and reused afterwards.
  /// </summary>
  public HardwareControllerMap_Game ControllerMap
  {
    get
    {
      if (this.controllerMap == null)
        this.controllerMap = KeyboardSource.CreateControllerMap();
      return this.controllerMap;
    }
  }

  /// <summary>
  /// Must match the 132-slot arrays in KeyboardLoopState and the 132 elements built in
  /// CreateControllerMap.
  /// </summary>
  public int ButtonCount => 132;

  /// <summary>
  /// Copies the active loop's keys into the updater. This also ends that loop's frame, so latched
  /// presses are reported once.
  /// </summary>
  public void UpdateInputData(ControllerDataUpdater dataUpdater)
  {
    object syncObject = this.syncRoot;
    Monitor.Enter(syncObject);
    try
    {
      this.activeState.WriteButtonValues(dataUpdater);
    }
    finally
    {
      Monitor.Exit(syncObject);
    }
  }

  public void Clear() => this.ClearAll();

  /// <summary>
  /// Builds a button-only map with 132 elements. Each element's id equals its index, so button i in
  /// the state arrays is element i. The name comes from Consts.keyboardKeyNames at the same index.
  /// The axis arrays are empty and there are no compound elements.
  /// </summary>
  private static HardwareControllerMap_Game CreateControllerMap()
  {
    ControllerElementIdentifier[] elementIdentifiers = new ControllerElementIdentifier[132];
    for (int index = 0; index < elementIdentifiers.Length; ++index)
      elementIdentifiers[index] = new ControllerElementIdentifier(index, Consts.keyboardKeyNames[index], Consts.keyboardKeyNames[index], string.Empty, ControllerElementType.Button, true);
    int[] buttonIds = new int[132];
    for (int index = 0; index < 132; ++index)
      buttonIds[index] = elementIdentifiers[index].id;
    HardwareButtonInfo[] hardwareButtonInfoArray = new HardwareButtonInfo[132];
    for (int index = 0; index < 132; ++index)
      hardwareButtonInfoArray[index] = new HardwareButtonInfo();
    return new HardwareControllerMap_Game("Keyboard", new HardwareControllerMapIdentifier(), elementIdentifiers, buttonIds, new int[0], new AxisCalibrationData[0], new AxisRange[0], new HardwareAxisInfo[0], hardwareButtonInfoArray, (HardwareJoystickMap.CompoundElement[]) null);
  }

  public void Dispose()
  {
    this.Dispose3(true);
    GC.SuppressFinalize((object) this);
  }

  ~KeyboardSource() => this.Dispose3(false);

  /// <summary>
  /// The disposed flag makes repeat calls do nothing. The event handlers are unsubscribed on both
  /// the Dispose path and the finalizer path, whatever the value of disposing.
  /// </summary>
  protected virtual void Dispose3(bool disposing)
  {
    if (this.disposed)
      return;
    this.disposed = true;
    ReInput.UpdateEndedEvent -= new Action<UpdateLoopType>(this.OnUpdateEnded);
    ReInput.ApplicationFocusChangedEvent -= new Action<bool>(this.OnApplicationFocusChanged);
  }

  /// <summary>
  /// Writes the Unity key codes for one event into keyCodes and returns how many were written: 0
  /// for unhandled keys, 2 for RMenu, otherwise 1. Callers must pass a buffer of at least two
  /// slots.
  /// </summary>
  public static int FillKeyCodes(
    KeyboardEvent keyEvent,
    KeyCode[] keyCodes)
  {
    KeyCodeType keyType = keyEvent.Key;
    // Generic modifier keys are first split into left or right. A make code of 54 selects the
    // right shift. Control and Menu use bit 2 of the scan-code flags. For example, a ShiftKey
    // event with MakeCode 54 becomes RShiftKey and then yields RightShift with a count of 1.
    switch (keyType)
    {
      case KeyCodeType.ShiftKey:
        keyType = keyEvent.MakeCode == 54 ? KeyCodeType.RShiftKey : KeyCodeType.LShiftKey;
        break;
      case KeyCodeType.ControlKey:
        keyType = ((short) keyEvent.ScanCodeFlags & 2) != 0 ? KeyCodeType.RControlKey : KeyCodeType.LControlKey;
        break;
      case KeyCodeType.Menu:
        keyType = ((short) keyEvent.ScanCodeFlags & 2) != 0 ? KeyCodeType.RMenu : KeyCodeType.LMenu;
        break;
    }
    int index = 0;
    // The character lookup uses the event's original key value, not the side-resolved type. The
    // Divide exclusion, however, tests the resolved type.
    uint character = NativeKeyMapper.MapVirtualKey((uint) keyEvent.Key, FlagConstants.MapVkToChar);
    if (keyType != KeyCodeType.Divide && KeyboardSource.charKeyCodes.ContainsKey(character))
    {
      keyCodes[index++] = KeyboardSource.charKeyCodes[character];
      return index;
    }
    switch (keyType)
    {
      case KeyCodeType.None:
        keyCodes[index++] = KeyCode.None;
        break;
      case KeyCodeType.Back:
        keyCodes[index++] = KeyCode.Backspace;
        break;
      case KeyCodeType.Tab:
        keyCodes[index++] = KeyCode.Tab;
        break;
      case KeyCodeType.Clear:
        keyCodes[index++] = KeyCode.Clear;
        break;
      case KeyCodeType.Return:
        // The same flag bit that marks right-side modifiers separates keypad Enter from the main
        // Return key.
        keyCodes[index++] = ((short) keyEvent.ScanCodeFlags & 2) == 0 ? KeyCode.Return : KeyCode.KeypadEnter;
        break;
      case KeyCodeType.Pause:
        keyCodes[index++] = KeyCode.Pause;
        break;
      case KeyCodeType.Capital:
        keyCodes[index++] = KeyCode.CapsLock;
        break;
      case KeyCodeType.Escape:
        keyCodes[index++] = KeyCode.Escape;
        break;
      case KeyCodeType.Space:
        keyCodes[index++] = KeyCode.Space;
        break;
      case KeyCodeType.PageUp:
        keyCodes[index++] = KeyCode.PageUp;
        break;
      case KeyCodeType.PageDown:
        keyCodes[index++] = KeyCode.PageDown;
        break;
      case KeyCodeType.End:
        keyCodes[index++] = KeyCode.End;
        break;
      case KeyCodeType.Home:
        keyCodes[index++] = KeyCode.Home;
        break;
      case KeyCodeType.Left:
        keyCodes[index++] = KeyCode.LeftArrow;
        break;
      case KeyCodeType.Up:
        keyCodes[index++] = KeyCode.UpArrow;
        break;
      case KeyCodeType.Right:
        keyCodes[index++] = KeyCode.RightArrow;
        break;
      case KeyCodeType.Down:
        keyCodes[index++] = KeyCode.DownArrow;
        break;
      case KeyCodeType.Print:
        keyCodes[index++] = KeyCode.Print;
        break;
      case KeyCodeType.Insert:
        keyCodes[index++] = KeyCode.Insert;
        break;
      case KeyCodeType.Delete:
        keyCodes[index++] = KeyCode.Delete;
        break;
      case KeyCodeType.Help:
        keyCodes[index++] = KeyCode.Help;
        break;
      case KeyCodeType.D0:
        keyCodes[index++] = KeyCode.Alpha0;
        break;
      case KeyCodeType.D1:
        keyCodes[index++] = KeyCode.Alpha1;
        break;
      case KeyCodeType.D2:
        keyCodes[index++] = KeyCode.Alpha2;
        break;
      case KeyCodeType.D3:
        keyCodes[index++] = KeyCode.Alpha3;
        break;
      case KeyCodeType.D4:
        keyCodes[index++] = KeyCode.Alpha4;
        break;
      case KeyCodeType.D5:
        keyCodes[index++] = KeyCode.Alpha5;
        break;
      case KeyCodeType.D6:
        keyCodes[index++] = KeyCode.Alpha6;
        break;
      case KeyCodeType.D7:
        keyCodes[index++] = KeyCode.Alpha7;
        break;
      case KeyCodeType.D8:
        keyCodes[index++] = KeyCode.Alpha8;
        break;
      case KeyCodeType.D9:
        keyCodes[index++] = KeyCode.Alpha9;
        break;
      case KeyCodeType.A:
        keyCodes[index++] = KeyCode.A;
        break;
      case KeyCodeType.B:
        keyCodes[index++] = KeyCode.B;
        break;
      case KeyCodeType.C:
        keyCodes[index++] = KeyCode.C;
        break;
      case KeyCodeType.D:
        keyCodes[index++] = KeyCode.D;
        break;
      case KeyCodeType.E:
        keyCodes[index++] = KeyCode.E;
        break;
      case KeyCodeType.F:
        keyCodes[index++] = KeyCode.F;
        break;
      case KeyCodeType.G:
        keyCodes[index++] = KeyCode.G;
        break;
      case KeyCodeType.H:
        keyCodes[index++] = KeyCode.H;
        break;
      case KeyCodeType.I:
        keyCodes[index++] = KeyCode.I;
        break;
      case KeyCodeType.J:
        keyCodes[index++] = KeyCode.J;
        break;
      case KeyCodeType.K:
        keyCodes[index++] = KeyCode.K;
        break;
      case KeyCodeType.L:
        keyCodes[index++] = KeyCode.L;
        break;
      case KeyCodeType.M:
        keyCodes[index++] = KeyCode.M;
        break;
      case KeyCodeType.N:
        keyCodes[index++] = KeyCode.N;
        break;
      case KeyCodeType.O:
        keyCodes[index++] = KeyCode.O;
        break;
      case KeyCodeType.P:
        keyCodes[index++] = KeyCode.P;
        break;
      case KeyCodeType.Q:
        keyCodes[index++] = KeyCode.Q;
        break;
      case KeyCodeType.R:
        keyCodes[index++] = KeyCode.R;
        break;
      case KeyCodeType.S:
        keyCodes[index++] = KeyCode.S;
        break;
      case KeyCodeType.T:
        keyCodes[index++] = KeyCode.T;
        break;
      case KeyCodeType.U:
        keyCodes[index++] = KeyCode.U;
        break;
      case KeyCodeType.V:
        keyCodes[index++] = KeyCode.V;
        break;
      case KeyCodeType.W:
        keyCodes[index++] = KeyCode.W;
        break;
      case KeyCodeType.X:
        keyCodes[index++] = KeyCode.X;
        break;
      case KeyCodeType.Y:
        keyCodes[index++] = KeyCode.Y;
        break;
      case KeyCodeType.Z:
        keyCodes[index++] = KeyCode.Z;
        break;
      case KeyCodeType.LWin:
        keyCodes[index++] = KeyCode.LeftCommand;
        break;
      case KeyCodeType.RWin:
        keyCodes[index++] = KeyCode.RightCommand;
        break;
      case KeyCodeType.Apps:
        keyCodes[index++] = KeyCode.Menu;
        break;
      case KeyCodeType.NumPad0:
        keyCodes[index++] = KeyCode.Keypad0;
        break;
      case KeyCodeType.NumPad1:
        keyCodes[index++] = KeyCode.Keypad1;
        break;
      case KeyCodeType.NumPad2:
        keyCodes[index++] = KeyCode.Keypad2;
        break;
      case KeyCodeType.NumPad3:
        keyCodes[index++] = KeyCode.Keypad3;
        break;
      case KeyCodeType.NumPad4:
        keyCodes[index++] = KeyCode.Keypad4;
        break;
      case KeyCodeType.NumPad5:
        keyCodes[index++] = KeyCode.Keypad5;
        break;
      case KeyCodeType.NumPad6:
        keyCodes[index++] = KeyCode.Keypad6;
        break;
      case KeyCodeType.NumPad7:
        keyCodes[index++] = KeyCode.Keypad7;
        break;
      case KeyCodeType.NumPad8:
        keyCodes[index++] = KeyCode.Keypad8;
        break;
      case KeyCodeType.NumPad9:
        keyCodes[index++] = KeyCode.Keypad9;
        break;
      case KeyCodeType.Multiply:
        keyCodes[index++] = KeyCode.KeypadMultiply;
        break;
      case KeyCodeType.Add:
        keyCodes[index++] = KeyCode.KeypadPlus;
        break;
      case KeyCodeType.Subtract:
        keyCodes[index++] = KeyCode.KeypadMinus;
        break;
      case KeyCodeType.Decimal:
        keyCodes[index++] = KeyCode.KeypadPeriod;
        break;
      case KeyCodeType.Divide:
        keyCodes[index++] = KeyCode.KeypadDivide;
        break;
      case KeyCodeType.F1:
        keyCodes[index++] = KeyCode.F1;
        break;
      case KeyCodeType.F2:
        keyCodes[index++] = KeyCode.F2;
        break;
      case KeyCodeType.F3:
        keyCodes[index++] = KeyCode.F3;
        break;
      case KeyCodeType.F4:
        keyCodes[index++] = KeyCode.F4;
        break;
      case KeyCodeType.F5:
        keyCodes[index++] = KeyCode.F5;
        break;
      case KeyCodeType.F6:
        keyCodes[index++] = KeyCode.F6;
        break;
      case KeyCodeType.F7:
        keyCodes[index++] = KeyCode.F7;
        break;
      case KeyCodeType.F8:
        keyCodes[index++] = KeyCode.F8;
        break;
      case KeyCodeType.F9:
        keyCodes[index++] = KeyCode.F9;
        break;
      case KeyCodeType.F10:
        keyCodes[index++] = KeyCode.F10;
        break;
      case KeyCodeType.F11:
        keyCodes[index++] = KeyCode.F11;
        break;
      case KeyCodeType.F12:
        keyCodes[index++] = KeyCode.F12;
        break;
      case KeyCodeType.F13:
        keyCodes[index++] = KeyCode.F13;
        break;
      case KeyCodeType.F14:
        keyCodes[index++] = KeyCode.F14;
        break;
      case KeyCodeType.F15:
        keyCodes[index++] = KeyCode.F15;
        break;
      case KeyCodeType.NumLock:
        keyCodes[index++] = KeyCode.Numlock;
        break;
      case KeyCodeType.Scroll:
        keyCodes[index++] = KeyCode.ScrollLock;
        break;
      case KeyCodeType.LShiftKey:
        keyCodes[index++] = KeyCode.LeftShift;
        break;
      case KeyCodeType.RShiftKey:
        keyCodes[index++] = KeyCode.RightShift;
        break;
      case KeyCodeType.LControlKey:
        keyCodes[index++] = KeyCode.LeftControl;
        break;
      case KeyCodeType.RControlKey:
        keyCodes[index++] = KeyCode.RightControl;
        break;
      case KeyCodeType.LMenu:
        keyCodes[index++] = KeyCode.LeftAlt;
        break;
      case KeyCodeType.RMenu:
        // Writes two codes for one key, which is why the buffer has two slots. A right Alt press
        // sets both AltGr and RightAlt.
        keyCodes[index++] = KeyCode.AltGr;
        keyCodes[index++] = KeyCode.RightAlt;
        break;
      case KeyCodeType.Oem1:
        keyCodes[index++] = KeyCode.Semicolon;
        break;
      case KeyCodeType.OemPlus:
        keyCodes[index++] = KeyCode.Equals;
        break;
      case KeyCodeType.OemComma:
        keyCodes[index++] = KeyCode.Comma;
        break;
      case KeyCodeType.OemMinus:
        keyCodes[index++] = KeyCode.Minus;
        break;
      case KeyCodeType.OemPeriod:
        keyCodes[index++] = KeyCode.Period;
        break;
      case KeyCodeType.Oem2:
        keyCodes[index++] = KeyCode.Slash;
        break;
      case KeyCodeType.Oem3:
        keyCodes[index++] = KeyCode.BackQuote;
        break;
      case KeyCodeType.Oem4:
        keyCodes[index++] = KeyCode.LeftBracket;
        break;
      case KeyCodeType.Oem5:
        keyCodes[index++] = KeyCode.Backslash;
        break;
      case KeyCodeType.Oem6:
        keyCodes[index++] = KeyCode.RightBracket;
        break;
      case KeyCodeType.Oem7:
        keyCodes[index++] = KeyCode.Quote;
        break;
      // Oem8 and Oem3 both yield BackQuote, so either key drives the same button.
      case KeyCodeType.Oem8:
        keyCodes[index++] = KeyCode.BackQuote;
        break;
    }
    return index;
  }

  /// <summary>
  /// Key state for one update loop. buttonStates holds the current up or down state of each key.
  /// pressedThisFrame latches any up-to-down change until this loop's frame is cleared.
  /// </summary>
  private class KeyboardLoopState
  {
    private const int KeyCodeBufferSize = 2;
    private bool[] buttonStates;
    private bool[] pressedThisFrame;
    /// <summary>
    /// Scratch buffer shared by every loop state. ApplyKeyEvent is reached only from
    /// DispatchKeyEvent while syncRoot is held, which stops the buffer from being refilled while it
    /// is being read.
    /// </summary>
    private static readonly KeyCode[] keyCodeBuffer = new KeyCode[2];
    /// <summary>
    /// Value of ReInput.absFrame at the last clear. It starts at 0, so nothing is cleared while
    /// absFrame is still 0.
    /// </summary>
    private uint lastClearedFrame;

    public KeyboardLoopState()
    {
      this.buttonStates = new bool[132];
      this.pressedThisFrame = new bool[132];
    }

    public void ApplyKeyEvent(KeyboardEvent keyEvent)
    {
      int keyCodeCount = KeyboardSource.FillKeyCodes(keyEvent, KeyboardSource.KeyboardLoopState.keyCodeBuffer);
      for (int index = 0; index < keyCodeCount; ++index)
      {
        int keyCode = (int) KeyboardSource.KeyboardLoopState.keyCodeBuffer[index];
        // Skips key codes that fall outside the lookup table, which includes any negative values.
        if (keyCode < 0 || keyCode >= KeyboardSource.keyIndexLookup.Length)
          continue;
        bool isDown;
        // Only KeyDown and SystemKeyDown count as pressed. Every other event kind is treated as a
        // release.
        switch (keyEvent.State)
        {
          case KeyEventKind.KeyDown:
          case KeyEventKind.SystemKeyDown:
            isDown = true;
            break;
          default:
            isDown = false;
            break;
        }
        int keyIndex = KeyboardSource.keyIndexLookup[keyCode];
        bool wasDown = this.buttonStates[keyIndex];
        this.buttonStates[keyIndex] = isDown;
        // Only an up-to-down change latches. Auto-repeated key-down events for a key already held
        // leave the latch untouched. For a key pressed and released within one frame, buttonStates
        // ends up false and pressedThisFrame true, so the next read reports the key as pressed
        // once.
        if (!wasDown && isDown)
          this.pressedThisFrame[keyIndex] = true;
      }
    }

    public void WriteButtonValues(ControllerDataUpdater dataUpdater)
    {
      bool[] buttonValues = dataUpdater.buttonValues;
      // Reports a key as down if it is held or was pressed since the last clear. This way a tap
      // shorter than a frame is not lost.
      for (int index = 0; index < 132; ++index)
        buttonValues[index] = this.buttonStates[index] || this.pressedThisFrame[index];
      // Clears after writing, so this read still sees presses latched earlier. Presses arriving
      // later in the same frame stay latched until the first read or update-end in a later frame.
      this.ClearPressedIfNewFrame();
    }

    public void RefreshFrame() => this.ClearPressedIfNewFrame();

    /// <summary>
    /// Clears the press latches at most once per absFrame. This applies whichever of
    /// WriteButtonValues or RefreshFrame reaches it first.
    /// </summary>
    private void ClearPressedIfNewFrame()
    {
      if (this.lastClearedFrame == ReInput.absFrame)
        return;
      Array.Clear((Array) this.pressedThisFrame, 0, 132);
      this.lastClearedFrame = ReInput.absFrame;
    }

    /// <summary>
    /// Drops both held and latched state so no key remains down after a focus clear.
    /// lastClearedFrame is left as it was.
    /// </summary>
    public void ResetButtons()
    {
      Array.Clear((Array) this.buttonStates, 0, 132);
      Array.Clear((Array) this.pressedThisFrame, 0, 132);
    }

    private enum ButtonChange
    {
      None,
      Pressed,
      Released,
    }
  }
}
