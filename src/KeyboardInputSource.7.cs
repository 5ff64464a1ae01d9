/*
 * Turns the Windows keyboard into a Rewired button controller. PollKeyboardState reads the native
 * key state table and emits a raw down or up event for each virtual key whose state differs from
 * the last one reported. ProcessRawKeyEvent resolves generic Shift, Control and Alt into a side
 * and hands the event to every update loop. Each KeyboardLoopData converts the key into Unity key
 * codes through FillKeyCodes, which consults the active layout for OEM punctuation keys, and then
 * into button indices through keyMap. UpdateInputData copies the loop selected by the last poll
 * into the controller data, and the end-of-update event clears press latches once per frame; one
 * lock object guards the key table and all loop data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using UnityEngine;
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;
using Keys = Rewired.Libraries.SharpDX.Windows.Forms.Keys;
using KeyState = Rewired.Libraries.SharpDX.RawInput.KeyState;
using ScanCodeFlags = Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags;

/// <summary>
/// Native Windows keyboard source. Polls the keyboard state every update and converts
/// key changes into Unity key codes for the unified keyboard.
/// </summary>
internal class KeyboardInputSource : IDisposable, IUnifiedKeyboardSource {
   /// <summary>
   /// Number of keys on the unified keyboard.
   /// </summary>
   const int keyCount = 132;

   /// <summary>
   /// Holds one KeyboardLoopData per update loop enabled in the setting; SetUpdateLoop in
   /// PollKeyboardState selects which one Current returns to UpdateInputData.
   /// </summary>
   UpdateLoopDataSet<KeyboardLoopData> updateLoopData;
   /// <summary>
   /// Built on the first read of HardwareMap and reused after that.
   /// </summary>
   HardwareControllerMap_Game _hardwareControllerMap;
   /// <summary>
   /// Gate checked by ProcessRawKeyEvent: while false every key event is discarded. It is refreshed
   /// from ReInput on each poll and on focus and time-scale pause events.
   /// </summary>
   bool _isFocused;
   /// <summary>
   /// Last relative-axis value read from ConfigLookup, or 1 when the lookup fails; ResetOnFocusLoss
   /// compares new reads against it.
   /// </summary>
   int _relativeModeValue;
   /// <summary>
   /// Set once Dispose2 has unsubscribed, so a second Dispose or the finalizer does nothing.
   /// </summary>
   bool _isDisposed;

   /// <summary>
   /// Maps a Unity KeyCode value to the index of the key on the unified keyboard (-1 if not supported).
   /// </summary>
   static readonly int[] keyMap;
   /// <summary>
   /// Largest value in Consts._keyboardKeyValues, found in the static constructor; keyMap is sized
   /// one past it.
   /// </summary>
   static readonly int maxKeyCode;

   /// <summary>
   /// The keyboard layout handle the identifier was last read for.
   /// </summary>
   static IntPtr threadKeyboardLayout;
   /// <summary>
   /// Returned while the layout handle is unchanged; starts as US English and is set to it whenever
   /// the layout name is not a defined identifier.
   /// </summary>
   static KeyboardLayouts.KeyboardIdentifier threadKeyboardIdentifier = KeyboardLayouts.KeyboardIdentifier.United_States_English;
   /// <summary>
   /// A cache of the enum values to speed up conversion from the layout name.
   /// </summary>
   static readonly int[] keyboardIdentifierValues;

   /// <summary>
   /// Oem key to Unity KeyCode mapping per keyboard layout.
   /// </summary>
   static Dictionary<int, Dictionary<int, KeyCode>> standardKeyboardMapping;

   /// <summary>
   /// Virtual keys whose character depends on the layout; FillKeyCodes sends these through the
   /// per-layout map instead of its fixed switch.
   /// </summary>
   static readonly int[] factoredKeyCodes;

   /// <summary>
   /// Builds the static tables once: the identifier value cache, the per-layout OEM maps keyed by
   /// layout identifier, the layout-dependent key list and keyMap. Only the US English map covers
   /// all the punctuation keys; the other layouts list just the keys that differ, and
   /// OemKeyToUnityKeycodeLookup falls back to US English for the rest.
   /// </summary>
   static KeyboardInputSource() {
      // Cached as ints so GetKeyboardIdentifier can search a parsed layout number without
      // converting each enum value.
      keyboardIdentifierValues = (int[])Enum.GetValues(typeof(KeyboardLayouts.KeyboardIdentifier));

      var mappings = new Dictionary<int, Dictionary<int, KeyCode>>();

      // Windows.Oem key to unity KeyCode mapping  Default En-US
      var en_US = new Dictionary<int, KeyCode>();
      en_US.Add((int)Keys.OemQuotes, KeyCode.Quote);
      en_US.Add((int)Keys.Oemcomma, KeyCode.Comma);
      en_US.Add((int)Keys.OemMinus, KeyCode.Minus);
      en_US.Add((int)Keys.OemPeriod, KeyCode.Period);
      en_US.Add((int)Keys.OemQuestion, KeyCode.Slash);
      en_US.Add((int)Keys.OemSemicolon, KeyCode.Semicolon);
      en_US.Add((int)Keys.Oemplus, KeyCode.Equals);
      en_US.Add((int)Keys.OemOpenBrackets, KeyCode.LeftBracket);
      en_US.Add((int)Keys.OemPipe, KeyCode.Backslash);
      en_US.Add((int)Keys.OemCloseBrackets, KeyCode.RightBracket);
      en_US.Add((int)Keys.Oemtilde, KeyCode.BackQuote);
      en_US.Add((int)Keys.Oem8, KeyCode.BackQuote);
      mappings.Add((int)KeyboardLayouts.KeyboardIdentifier.United_States_English, en_US);

      // Windows.Oem key to unity KeyCode mapping  en_GB
      var en_GB = new Dictionary<int, KeyCode>();
      en_GB.Add((int)Keys.Oem8, KeyCode.BackQuote);
      en_GB.Add((int)Keys.Oemtilde, KeyCode.Quote);
      mappings.Add(2057, en_GB);

      // Windows.Oem key to unity KeyCode mapping  cy_GB Welsh
      var cy_GB = new Dictionary<int, KeyCode>();
      cy_GB.Add((int)Keys.Oem8, KeyCode.BackQuote);
      cy_GB.Add((int)Keys.Oemtilde, KeyCode.Quote);
      mappings.Add(1106, cy_GB);

      // Windows.Oem key to unity KeyCode mapping  de_DE German
      var de_DE = new Dictionary<int, KeyCode>();
      de_DE.Add((int)Keys.OemOpenBrackets, KeyCode.Backslash);
      de_DE.Add((int)Keys.OemCloseBrackets, KeyCode.BackQuote);
      mappings.Add(1031, de_DE);

      standardKeyboardMapping = mappings;

      factoredKeyCodes = new int[] {
         (int)Keys.Oem1,
         (int)Keys.Oem2,
         (int)Keys.Oem3,
         (int)Keys.Oem4,
         (int)Keys.Oem5,
         (int)Keys.Oem6,
         (int)Keys.Oem7,
         (int)Keys.Oem8,
         (int)Keys.Oem102,
         (int)Keys.OemBackslash,
         (int)Keys.OemClear,
         (int)Keys.OemCloseBrackets,
         (int)Keys.Oemcomma,
         (int)Keys.OemMinus,
         (int)Keys.OemOpenBrackets,
         (int)Keys.OemPeriod,
         (int)Keys.OemPipe,
         (int)Keys.Oemplus,
         (int)Keys.OemQuestion,
         (int)Keys.OemQuotes,
         (int)Keys.OemSemicolon,
         (int)Keys.Oemtilde
      };

      // From EXT
      int[] enumValues = Consts._keyboardKeyValues;
      int numEnumValues = enumValues.Length;
      // maxKeyCode starts at the static default of 0, so the loop leaves it at the largest value;
      // for values {8, 13, 27} it ends at 27 and keyMap gets 28 slots.
      for (int i = 0; i < numEnumValues; i++) {
         if (enumValues[i] <= maxKeyCode) continue;
         maxKeyCode = enumValues[i];
      }

      // initiate keyMap
      keyMap = new int[maxKeyCode + 1];
      // Every slot starts at -1 so an unlisted key code stays unmapped; each listed value then
      // gets its position in the list, which is the index into the loops' button arrays. A value
      // listed twice would keep its later position.
      ArrayTools.Fill<int>(keyMap, -1);
      for (int i = 0; i < numEnumValues; i++) {
         keyMap[enumValues[i]] = i;
      }
   }

   /// <summary>
   /// Guards _keyDown and all update loop data. C# lock is reentrant, so ProcessRawKeyEvent can
   /// take it again while PollKeyboardState already holds it.
   /// </summary>
   readonly object _CSKeyboard = new object();
   /// <summary>
   /// Last state reported per virtual key, used by PollKeyboardState to send only changes. Only
   /// ProcessRawKeyEvent writes it, so an event dropped while unfocused leaves it unchanged and the
   /// change is sent again on a later poll.
   /// </summary>
   bool[] _keyDown = new bool[256];
   /// <summary>
   /// One event object reused for every polled change; ProcessRawKeyEvent may rewrite its key,
   /// which is why each poll iteration clears and refills every field.
   /// </summary>
   readonly RawKeyEvent key_event = new RawKeyEvent();

   // Constructors
   /// <summary>
   /// Creates a native Win32 Keyboard source to be used in unified Windows input.
   /// </summary>
   /// <param name="updateLoopSetting">The update loop setting. This determines in what update loops input data should be cached.</param>
   public KeyboardInputSource(UpdateLoopSetting updateLoopSetting) {
      // Reads the relative-mode value first, so later ResetOnFocusLoss calls compare against a
      // real baseline instead of the initial zero.
      UpdateRelativeModeValue();
      updateLoopData = new UpdateLoopDataSet<KeyboardLoopData>(updateLoopSetting);
      // The pooled list is returned when the using block ends; it lists the enabled loops in
      // order, and each loop gets the data slot with the same index.
      using (TempListPool.TList<UpdateLoopType> tempList = TempListPool.GetTList<UpdateLoopType>(3)) {
         List<UpdateLoopType> updateLoops = tempList.list; // get a list of enabled update loops
         EnumConverter.ToUpdateLoopTypes(updateLoopSetting, updateLoops);
         for (int i = 0; i < updateLoops.Count; i++) {
            updateLoopData[i] = new KeyboardLoopData(updateLoops[i]);
         }
      }
      // Initial gate value; the four static subscriptions that follow stay in place until Dispose2
      // removes them.
      _isFocused = ReInput.IsInputAllowed(ControllerType.Keyboard);
      // Subscribe to events
      ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChangedEvent;
      ReInput.EditorPauseChangedEvent += OnEditorPauseChangedEvent;
      ReInput.UpdateEndedEvent += OnUpdateEndedEvent;
      ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChangedEvent;
   }

   /// <summary>
   /// Reads the native keyboard state and raises a key event for every key that changed since the last poll.
   /// </summary>
   public unsafe void PollKeyboardState(UpdateLoopType updateLoop) {
      // Selects the loop that UpdateInputData writes next, so each loop must poll before its data
      // is read.
      updateLoopData.SetUpdateLoop(updateLoop);
      _isFocused = ReInput.IsInputAllowed(ControllerType.Keyboard);
      lock (_CSKeyboard) {
         try {
            // GetKeyboardState fills 256 bytes, one per virtual key, with the high bit set while
            // the key is down. If the call fails, nothing is sent this poll, and any exception
            // also ends the poll without further events.
            byte* nativeKeyState = stackalloc byte[256];
            if (!NativeInput.GetKeyboardState((IntPtr)nativeKeyState)) return;
            for (int i = 0; i < 256; i++) {
               // Mouse buttons are not keys, and the generic Shift, Control and Alt entries are
               // skipped, so only the side-specific entries for those modifiers are reported.
               switch ((Keys)i) {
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

               // A down event is sent only when the key was last reported up, and an up event only
               // when it was last reported down. A key held across three polls yields one KeyFirst
               // event, then one KeyUp on the first poll after release; makeCode is 0 because the
               // table carries no scan code.
               if ((nativeKeyState[i] & 128) != 0) { // was key pressed down
                  if (_keyDown[i]) continue;
                  key_event.Clear();
                  key_event.time = ReInput.realTime;
                  key_event.deviceHandle = IntPtr.Zero;
                  key_event.key = (Keys)i;
                  key_event.makeCode = 0;
                  key_event.scanCodeFlags = ScanCodeFlags.Make;
                  key_event.state = KeyState.KeyFirst;
                  key_event.extraInformation = 0;
                  ProcessRawKeyEvent(key_event);
               } else {
                  if (!_keyDown[i]) continue;
                  key_event.Clear();
                  key_event.time = ReInput.realTime;
                  key_event.deviceHandle = IntPtr.Zero;
                  key_event.key = (Keys)i;
                  key_event.makeCode = 0;
                  key_event.scanCodeFlags = ScanCodeFlags.Break;
                  key_event.state = KeyState.KeyUp;
                  key_event.extraInformation = 0;
                  ProcessRawKeyEvent(key_event);
               }
            }
         } catch {
         }
      }
   }

   /// <summary>
   /// Resolves left and right modifier keys and passes the key event to every update loop.
   /// </summary>
   public void ProcessRawKeyEvent(RawKeyEvent keyEvent) {
      // While keyboard input is not allowed, the event is dropped before any state changes.
      if (!_isFocused) return;

      switch (keyEvent.key) {
         case Keys.ShiftKey: {
            // MAPVK_VSC_TO_VK_EX turns the scan code into a side-specific virtual key; when that
            // yields LShiftKey or RShiftKey, the event simply continues with that key.
            keyEvent.key = (Keys)(int)NativeInput.MapVirtualKey((uint)keyEvent.makeCode, KeyboardLayouts.MAPVK_VSC_TO_VK_EX);
            if (keyEvent.key == Keys.LShiftKey || keyEvent.key == Keys.RShiftKey) break;

            // The side could not be resolved from the scan code
            KeyState state = keyEvent.state;
            // KeyLast counts as down here, unlike the _keyDown update below, which accepts only
            // KeyFirst and SystemKeyDown.
            bool isDown = state == KeyState.KeyFirst || state == KeyState.SystemKeyDown || state == KeyState.KeyLast;
            bool leftDown = (NativeInput.GetAsyncKeyState((int)Keys.LShiftKey) & 0x8000) != 0;
            bool rightDown = (NativeInput.GetAsyncKeyState((int)Keys.RShiftKey) & 0x8000) != 0;
            // For a press, one event is sent for each side whose key state reads as down, through
            // a recursive call that skips this case because the key is now side-specific. When
            // neither side reads as down, nothing is sent.
            if (isDown) {
               if ((NativeInput.GetKeyState((int)Keys.LShiftKey) & 0x8000) != 0) {
                  keyEvent.key = Keys.LShiftKey;
                  ProcessRawKeyEvent(keyEvent);
               }
               if ((NativeInput.GetKeyState((int)Keys.RShiftKey) & 0x8000) != 0) {
                  keyEvent.key = Keys.RShiftKey;
                  ProcessRawKeyEvent(keyEvent);
               }
               return;
            }
            // For a release, the async state shows which side is still held. If only the left side
            // is still held, the release is sent as RShiftKey. If both are still held, the release
            // is dropped, because no side can have been released. If neither is held, both sides
            // are released so that neither stays stuck down.
            if (leftDown) {
               if (rightDown) return;
               keyEvent.key = Keys.RShiftKey;
            } else if (rightDown) {
               keyEvent.key = Keys.LShiftKey;
            } else {
               keyEvent.key = Keys.LShiftKey;
               ProcessRawKeyEvent(keyEvent);
               keyEvent.key = Keys.RShiftKey;
               ProcessRawKeyEvent(keyEvent);
               return;
            }
            break;
         }
         case Keys.ControlKey: {
            // Control is resolved only when its scan code maps to a side; otherwise the whole
            // event is discarded. The side itself comes from the E0 flag, which marks the right
            // key.
            Keys mapped = (Keys)(int)NativeInput.MapVirtualKey((uint)keyEvent.makeCode, KeyboardLayouts.MAPVK_VSC_TO_VK_EX);
            if (mapped != Keys.LControlKey && mapped != Keys.RControlKey) return;
            keyEvent.key = (keyEvent.scanCodeFlags & ScanCodeFlags.E0) != 0 ? Keys.RControlKey : Keys.LControlKey;
            break;
         }
         case Keys.Menu: {
            // Alt is never dropped: with the E0 flag it becomes RMenu, otherwise LMenu.
            keyEvent.key = (keyEvent.scanCodeFlags & ScanCodeFlags.E0) != 0 ? Keys.RMenu : Keys.LMenu;
            break;
         }
      }

      lock (_CSKeyboard) {
         // Down only for KeyFirst or SystemKeyDown, and any other state stores up. Every update
         // loop then converts and records the same event.
         KeyState keyState = keyEvent.state;
         _keyDown[(int)keyEvent.key] = keyState == KeyState.KeyFirst || keyState == KeyState.SystemKeyDown;
         int count = updateLoopData.Count;
         for (int i = 0; i < count; i++) {
            updateLoopData[i].ApplyKeyEvent(keyEvent);
         }
      }
   }

   /// <summary>
   /// Clears held and pressed keys in every loop, whatever the value of isPaused.
   /// </summary>
   public void ResetOnPause(bool isPaused) {
      ResetAll();
   }

   public void ResetOnFocusLoss(bool hasFocus) {
      // hasFocus is not read; a reset happens only when the relative-mode value dropped since the
      // last read, for example from 1 to 0, giving -1.
      if (UpdateRelativeModeValue() < 0) {
         ResetAll();
      }
   }

   /// <summary>
   /// Returns the new value minus the previous one. The first call, from the constructor, compares
   /// against 0, so a missing setting returns 1.
   /// </summary>
   int UpdateRelativeModeValue() {
      int previous = _relativeModeValue;
      int value;
      if (ConfigLookup.TryGetValue(AxisMode.Relative, out value)) {
         _relativeModeValue = value;
      } else {
         _relativeModeValue = 1;
      }
      return _relativeModeValue - previous;
   }

   /// <summary>
   /// Gaining focus only refreshes the gate. Losing it clears all keys unless ReInput still allows
   /// keyboard input, in which case held keys stay held.
   /// </summary>
   void OnApplicationFocusChangedEvent(bool focused) {
      _isFocused = ReInput.IsInputAllowed(ControllerType.Keyboard);
      if (focused) return;
      if (!_isFocused) ResetAll();
   }

   /// <summary>
   /// Editor pause changes leave key state as it is.
   /// </summary>
   void OnEditorPauseChangedEvent(bool isPaused) {
   }

   void OnTimeScalePauseChangedEvent(bool isPaused) {
      // Acts only when the FixedUpdate loop is enabled; it drops the fixed-update set's press
      // latches, while held keys keep their state.
      if ((ReInput.configVars.updateLoop & UpdateLoopSetting.FixedUpdate) == 0) return;
      _isFocused = ReInput.IsInputAllowed(ControllerType.Keyboard);
      lock (_CSKeyboard) {
         updateLoopData[updateLoopData.fixedUpdateSetIndex].ClearPressedStates();
      }
   }

   /// <summary>
   /// Clears the press latches of the loop that just ended, at most once per ReInput frame.
   /// </summary>
   void OnUpdateEndedEvent(UpdateLoopType updateLoop) {
      lock (_CSKeyboard) {
         updateLoopData.Get(updateLoop).Refresh();
      }
   }

   /// <summary>
   /// _keyDown is not touched, so a key still physically held produces no new down event and reads
   /// as released until it is released and pressed again.
   /// </summary>
   void ResetAll() {
      lock (_CSKeyboard) {
         int count = updateLoopData.Count;
         for (int i = 0; i < count; i++) {
            updateLoopData[i].Reset();
         }
      }
   }

   // Properties
   public InputSource SourceType { get { return InputSource.Win32KeyboardSource; } }
   public HardwareControllerMap_Game HardwareMap {
      get {
         if (_hardwareControllerMap == null) _hardwareControllerMap = BuildHardwareControllerMap();
         return _hardwareControllerMap;
      }
   }
   public Controller.Extension ControllerExtension { get { return null; } }

   /// <summary>
   /// Updates the unified keyboard source, which will update the cached data
   /// </summary>
   public void UpdateInputData(ControllerDataUpdater dataUpdater) {
      // Writes the loop last selected by PollKeyboardState; the first write in a ReInput frame
      // also clears that loop's press latches.
      lock (_CSKeyboard) updateLoopData.Current.WriteButtonValues(dataUpdater);
   }

   /// <summary>
   /// Builds the HardwareControllerMap_Game.
   /// This initial setup is required so Rewired can see the device like any other controller.
   /// </summary>
   /// <returns>A keyboard controller map</returns>
   static HardwareControllerMap_Game BuildHardwareControllerMap() {
      // One button identifier per unified key, ids 0 to 131, named from Consts.keyboardKeyNames,
      // which therefore needs at least keyCount entries. These ids line up with the indices that
      // keyMap produces.
      ControllerElementIdentifier[] identifiers = new ControllerElementIdentifier[keyCount];
      for (int i = 0; i < identifiers.Length; i++) {
         identifiers[i] = new ControllerElementIdentifier(
             i, // id
             Consts.keyboardKeyNames[i], // name
             Consts.keyboardKeyNames[i], // positive name
             string.Empty, // negative name
             ControllerElementType.Button, // type
             true
         );
      }

      // Setup hardware key codes
      int[] keyCodes = new int[keyCount];
      // Hardware key codes are the same numbers as the ids.
      for (int i = 0; i < keyCount; i++) {
         keyCodes[i] = identifiers[i].id;
      }

      HardwareButtonInfo[] buttons = new HardwareButtonInfo[keyCount];
      for (int i = 0; i < keyCount; i++) {
         buttons[i] = new HardwareButtonInfo();
      }

      // The map describes buttons only: the hat, axis, calibration and range arrays are empty and
      // there are no compound elements.
      return new HardwareControllerMap_Game(
          "Keyboard", // name
          default(HardwareControllerMapIdentifier),
          identifiers, // define the button identifiers
          keyCodes, // hardware key codes
          new int[0], // POV hats
          new AxisCalibrationData[0], // axis calibration
          new AxisRange[0], // axis range
          new HardwareAxisInfo[0], // axes
          buttons, // buttons
          (HardwareJoystickMap.CompoundElement[])null // compoundElements
      );
   }

   #region IDisposable
   /// <summary>
   /// Unsubscribes from the ReInput events; the finalizer is then suppressed because it would only
   /// repeat this.
   /// </summary>
   public void Dispose() {
      Dispose2(true);
      GC.SuppressFinalize(this);
   }

   ~KeyboardInputSource() {
      Dispose2(false);
   }

   /// <summary>
   /// Both the Dispose and finalizer paths do the same work; disposing is not read.
   /// </summary>
   protected virtual void Dispose2(bool disposing) {
      if (_isDisposed) return;
      // Unsubscribe to events
      ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChangedEvent;
      ReInput.EditorPauseChangedEvent -= OnEditorPauseChangedEvent;
      ReInput.UpdateEndedEvent -= OnUpdateEndedEvent;
      ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChangedEvent;
      _isDisposed = true;
   }
   #endregion

   /// <summary>
   /// Converts the key of a key event into Unity key codes.
   /// </summary>
   /// <param name="keyEvent">The key event</param>
   /// <param name="keyCodes">Receives the key codes</param>
   /// <returns>The number of key codes written</returns>
   public static int FillKeyCodes(RawKeyEvent keyEvent, KeyCode[] keyCodes) {
      Keys key = keyEvent.key;
      int count = 0;
      // Read on every call, but GetKeyboardIdentifier parses the layout name only when the layout
      // handle has changed.
      KeyboardLayouts.KeyboardIdentifier keyboardIdentifier = GetKeyboardIdentifier();
      NativeInput.MapVirtualKey((uint)(int)keyEvent.key, KeyboardLayouts.MAPVK_VK_TO_VSC);

      // Layout-dependent OEM keys yield zero or one code from the per-layout map and skip the
      // switch. OemClear, for example, is in no map and yields none.
      if (IsSupportedKeyboardLayout(key)) {
         KeyCode oemKeyCode;
         if (OemKeyToUnityKeycodeLookup(key, keyboardIdentifier, out oemKeyCode)) {
            keyCodes[count++] = oemKeyCode;
         }
         return count;
      }

      // Writes one code for each recognized key and two for RMenu; any other key yields 0, so the
      // buffer must hold at least two entries.
      switch (key) {
         case Keys.None: keyCodes[count++] = KeyCode.None; break;
         case Keys.Back: keyCodes[count++] = KeyCode.Backspace; break;
         case Keys.Tab: keyCodes[count++] = KeyCode.Tab; break;
         case Keys.Clear: keyCodes[count++] = KeyCode.Clear; break;
         case Keys.Return:
            // The E0 flag marks the keypad Enter key.
            if ((keyEvent.scanCodeFlags & ScanCodeFlags.E0) != 0) {
               keyCodes[count++] = KeyCode.KeypadEnter;
            } else {
               keyCodes[count++] = KeyCode.Return;
            }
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
         // 0-9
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
         // Alpha Series KEYS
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
         // Keypad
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
         // FUNCTION KEYS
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
         // Modifiers
         case Keys.LShiftKey: keyCodes[count++] = KeyCode.LeftShift; break;
         case Keys.RShiftKey: keyCodes[count++] = KeyCode.RightShift; break;
         case Keys.LControlKey: keyCodes[count++] = KeyCode.LeftControl; break;
         case Keys.RControlKey: keyCodes[count++] = KeyCode.RightControl; break;
         case Keys.LMenu: keyCodes[count++] = KeyCode.LeftAlt; break;
         // Right Alt reports both AltGr and RightAlt, so both buttons change together.
         case Keys.RMenu:
            keyCodes[count++] = KeyCode.AltGr;
            keyCodes[count++] = KeyCode.RightAlt;
            break;
      }
      return count;
   }

   /// <summary>
   /// Gets the identifier of the current keyboard layout. It may change at any time during gameplay.
   /// </summary>
   static unsafe KeyboardLayouts.KeyboardIdentifier GetKeyboardIdentifier() {
      // GetKeyboardLayout(0) returns the calling thread's layout handle; the name is read and
      // parsed only when that handle differs from the cached one.
      IntPtr newLayout = NativeInput.GetKeyboardLayout(0);
      if (newLayout == threadKeyboardLayout) return threadKeyboardIdentifier; // no change
      var id = KeyboardLayouts.KeyboardIdentifier.United_States_English; // default
      byte* layoutName = stackalloc byte[128];
      NativeInput.GetKeyboardLayoutName((IntPtr)layoutName);
      // The layout name is a hexadecimal string, read from the buffer as UTF-16.
      string code = Marshal.PtrToStringUni((IntPtr)layoutName);
      int hex;
      // The parsed number becomes an identifier only when the enum defines it; any other number,
      // or a name that does not parse, leaves US English.
      if (int.TryParse(code, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hex)) { // convert to int
         int index = ArrayTools.IndexOf(keyboardIdentifierValues, hex); // must convert to index to retrieve the correct enum value
         if (index >= 0) id = (KeyboardLayouts.KeyboardIdentifier)keyboardIdentifierValues[index];
      }
      // The handle is cached even when the name did not parse, so the fallback identifier stays
      // until the layout changes.
      threadKeyboardLayout = newLayout; // update cache
      threadKeyboardIdentifier = id;
      return id;
   }

   /// <summary>
   /// Uses the map for the given layout, or the US English map when that layout has none, then
   /// retries US English if the key is missing. On German, OemOpenBrackets gives Backslash from its
   /// own map, while OemMinus falls back to Minus. Returns false with KeyCode.None when neither map
   /// lists the key.
   /// </summary>
   static bool OemKeyToUnityKeycodeLookup(Keys keyCode, KeyboardLayouts.KeyboardIdentifier keyboardLayoutIdentifier, out KeyCode tkeyCode) {
      tkeyCode = KeyCode.None;
      Dictionary<int, KeyCode> standardKeyMap;
      if (!standardKeyboardMapping.TryGetValue((int)keyboardLayoutIdentifier, out standardKeyMap)) {
         standardKeyMap = standardKeyboardMapping[(int)KeyboardLayouts.KeyboardIdentifier.United_States_English];
      }
      var success = standardKeyMap.TryGetValue((int)keyCode, out tkeyCode);
      // Try again with standard mapping as fallback.
      if (!success && keyboardLayoutIdentifier != KeyboardLayouts.KeyboardIdentifier.United_States_English) {
         standardKeyMap = standardKeyboardMapping[(int)KeyboardLayouts.KeyboardIdentifier.United_States_English];
         success = standardKeyMap.TryGetValue((int)keyCode, out tkeyCode);
      }
      return success;
   }

   static bool IsSupportedKeyboardLayout(Keys key) {
      // True when the key is in factoredKeyCodes, found by searching the list.
      return ArrayTools.Contains<int>(factoredKeyCodes, (int)key);
   }

   /// <summary>
   /// Button data of the keyboard for one update loop.
   /// </summary>
   private class KeyboardLoopData {
      readonly UpdateLoopType updateLoop;
      bool[] _buttonValues; // value is true while the key is held
      bool[] _buttonDownValues; // value is true if the key was pressed since the last clear
      /// <summary>
      /// ReInput.absFrame at the last latch clear, so repeated clears within one frame do nothing.
      /// </summary>
      uint _absFrameLastUpdated;

      /// <summary>
      /// Both arrays are indexed by keyMap values and hold keyCount entries each.
      /// </summary>
      public KeyboardLoopData(UpdateLoopType updateLoop) {
         this.updateLoop = updateLoop;
         _buttonValues = new bool[keyCount];
         _buttonDownValues = new bool[keyCount];
      }

      /// <summary>
      /// Updates the keystates
      /// </summary>
      public void ApplyKeyEvent(RawKeyEvent keyEvent) {
         // One event can set several buttons, as Right Alt does. Codes outside keyMap's range are
         // skipped.
         int count = FillKeyCodes(keyEvent, keyCodeBuffer);
         for (int i = 0; i < count; i++) {
            int keyCode = (int)keyCodeBuffer[i];
            if (keyCode < 0 || keyCode >= keyMap.Length) continue;
            KeyState state = keyEvent.state;
            bool isDown = state == KeyState.KeyFirst || state == KeyState.SystemKeyDown;
            int index = keyMap[keyCode];
            bool wasDown = _buttonValues[index];
            _buttonValues[index] = isDown;
            // The latch is set only on an up-to-down change and stays set until cleared, so a
            // repeated down for a key already held does not set it again.
            if (!wasDown && isDown) {
               _buttonDownValues[index] = true;
            }
         }
      }

      public void WriteButtonValues(ControllerDataUpdater dataUpdater) {
         var buttons = dataUpdater.buttonValues;
         for (int i = 0; i < keyCount; i++) {
            // A key reads as down while held or latched, so a key pressed and released between two
            // writes still reads as down on the next write; the latches are then cleared for this
            // frame.
            buttons[i] = _buttonValues[i] || _buttonDownValues[i];
         }
         UpdateAbsFrameVariables();
      }

      public void Refresh() {
         UpdateAbsFrameVariables();
      }

      void UpdateAbsFrameVariables() {
         // Only the first call in a ReInput frame clears the latches; later calls in the same
         // frame, from Refresh or another write, do nothing.
         if (_absFrameLastUpdated == ReInput.absFrame) return;
         ClearPressedStates();
         _absFrameLastUpdated = ReInput.absFrame;
      }

      public void ClearPressedStates() {
         Array.Clear(_buttonDownValues, 0, keyCount);
      }

      public void Reset() {
         // Clears both held and latched state; used on pause, on focus loss and on a relative-mode
         // drop.
         Array.Clear(_buttonValues, 0, keyCount);
         Array.Clear(_buttonDownValues, 0, keyCount);
      }

      /// <summary>
      /// Shared by every instance and sized two, the most that FillKeyCodes writes for one event.
      /// </summary>
      static readonly KeyCode[] keyCodeBuffer = new KeyCode[2];
   }
}
