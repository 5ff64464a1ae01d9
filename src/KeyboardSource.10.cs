/*
 * Turns raw keyboard events into per-frame button states for 132 keyboard buttons. QueueKeyEvent
 * sends each event through TranslateToKeyCodes to get one or two engine key codes. Those codes map
 * through keyCodeToIndex to button indices, which are recorded in a KeyboardButtonBuffer for each
 * configured update loop. UpdateInputData copies the buffer of the loop chosen by
 * SetUpdateLoopType into a ControllerDataUpdater, and the UpdateEndedEvent handler clears that
 * loop's latched presses at most once per frame. One lock guards every buffer access;
 * OnFocusChanged, Clear, and losing application focus while keyboard input is disallowed all wipe
 * the buffers.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using UnityEngine;

internal class KeyboardSource : IDisposable, IUnifiedKeyboardSource {

	/// <summary>
	/// Number of keyboard buttons. It sizes the state arrays, the hardware map's element list and
	/// the part of dataUpdater.buttonValues that gets written, so every index stored in
	/// keyCodeToIndex must stay below it.
	/// </summary>
	private const int KeyCount = 132;

	/// <summary>
	/// Character codes of punctuation, compared with the VirtualKeyToChar lookup in
	/// TranslateToKeyCodes; for example 59 is ';'.
	/// </summary>
	private const uint CHAR_SEMICOLON = 59u;
	private const uint CHAR_SLASH = 47u;
	private const uint CHAR_BACKQUOTE = 96u;
	private const uint CHAR_LEFT_BRACKET = 91u;
	private const uint CHAR_BACKSLASH = 92u;
	private const uint CHAR_RIGHT_BRACKET = 93u;
	private const uint CHAR_QUOTE = 39u;

	private UpdateLoopType currentUpdateLoopType;
	/// <summary>
	/// One buffer per configured update loop, keyed by the loop type cast to int. Each loop keeps
	/// its own latched presses, so clearing after one loop's read leaves the other loops' latches
	/// alone.
	/// </summary>
	private IndexedDictionary<int, KeyboardButtonBuffer> updateLoopUpdaters;
	/// <summary>
	/// Buffer read by UpdateInputData. The constructor sets it to the first buffer added, and
	/// SetUpdateLoopType replaces it.
	/// </summary>
	private KeyboardButtonBuffer currentUpdater;
	/// <summary>
	/// Number of buffers added in the constructor; it bounds the loops in QueueKeyEvent and
	/// ResetProducedInput.
	/// </summary>
	private readonly int updateLoopFlags;
	private HardwareControllerMap_Game KeyboardMap_Default;
	/// <summary>
	/// False while ReInput disallows keyboard input, and QueueKeyEvent then drops events. It is
	/// re-read in the constructor, in SetUpdateLoopType and on application focus change.
	/// </summary>
	private bool isEnabled;
	/// <summary>
	/// Maps an engine KeyCode value to its button index, which is the position of that value in
	/// Consts._keyboardKeyValues; -1 marks codes not in that table.
	/// </summary>
	private static readonly int[] keyCodeToIndex;
	private static readonly int maxKeyCode;
	private bool disposed;
	private static Dictionary<uint, KeyCode> virtualKeysToUnityKeys;
	/// <summary>
	/// Serialises event recording, per-frame clearing, full resets and copying out, so a read never
	/// sees a buffer half updated.
	/// </summary>
	private readonly object lockKeyState = new object();

	static KeyboardSource() {
		virtualKeysToUnityKeys = new Dictionary<uint, KeyCode>() {
			{CHAR_SEMICOLON, KeyCode.Semicolon },
			{CHAR_SLASH, KeyCode.Slash },
			{CHAR_BACKQUOTE, KeyCode.BackQuote },
			{CHAR_LEFT_BRACKET, KeyCode.LeftBracket },
			{CHAR_BACKSLASH, KeyCode.Backslash },
			{CHAR_RIGHT_BRACKET, KeyCode.RightBracket },
			{CHAR_QUOTE, KeyCode.Quote }
		};

		// Finds the largest listed key value so every listed code can index the lookup array
		// directly; maxKeyCode starts at 0, so the array has at least one slot.
		int[] keyValues = Consts._keyboardKeyValues;
		int count = keyValues.Length;
		for (int i = 0; i < count; i++) {
			if (keyValues[i] > maxKeyCode) maxKeyCode = keyValues[i];
		}

		keyCodeToIndex = new int[maxKeyCode + 1];
		// Filled with -1 first, so RecordEvent rejects any code missing from the table.
		ArrayTools.Fill<int>(keyCodeToIndex, -1);
		// If a value appears twice, the later position wins.
		for (int i = 0; i < count; i++) keyCodeToIndex[keyValues[i]] = i;
	}

	public KeyboardSource(Rewired.Config.UpdateLoopSetting updateLoopSetting) {
		updateLoopUpdaters = new IndexedDictionary<int, KeyboardButtonBuffer>();

		// The setting is expanded into its individual loop types, and each one gets its own
		// buffer.
		using(TempListPool.TList<UpdateLoopType> updateLoops = TempListPool.GetTList<UpdateLoopType>(3)) {
			List<UpdateLoopType> updateLoopTypes = updateLoops.list;
			EnumConverter.ToUpdateLoopTypes(updateLoopSetting, updateLoopTypes);
			for(int i = 0; i < updateLoopTypes.Count; i++) {
				KeyboardButtonBuffer frameUpdater = new KeyboardButtonBuffer();
				this.updateLoopUpdaters.Add((int)updateLoopTypes[i], frameUpdater);
				// The first loop's buffer is the one read until SetUpdateLoopType picks another.
				if(currentUpdater == null) currentUpdater = frameUpdater;
				updateLoopFlags++;
			}
		}

		isEnabled = ReInput.IsInputAllowed(ControllerType.Keyboard);
		ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
		// UpdateLastState receives the type of the loop that ended and clears that loop's latched
		// presses.
		ReInput.UpdateEndedEvent += UpdateLastState;
	}

	public void SetUpdateLoopType(UpdateLoopType value) {
		// The lookup runs only on a change. currentUpdateLoopType starts at the enum's default
		// value, so selecting that value first keeps the first buffer added in the constructor.
		if(value != currentUpdateLoopType) {
			currentUpdateLoopType = value;
			currentUpdater = updateLoopUpdaters.GetValue((int)value);
		}
		// Input permission is re-read on every call, even when the loop is unchanged.
		isEnabled = ReInput.IsInputAllowed(ControllerType.Keyboard);
	}

	public void QueueKeyEvent(KeyboardEvent keyEvent) {
		// Events that arrive while disabled are dropped, not held for later.
		if (!isEnabled) return;
		lock(lockKeyState) {
			// The event is recorded into the buffers at indices 0 through updateLoopFlags - 1, the
			// same set ResetProducedInput clears, so each loop's buffer gets its own copy of the
			// press.
			for(int i = 0; i < updateLoopFlags; i++) {
				updateLoopUpdaters[i].RecordEvent(keyEvent);
			}
		}
	}

	/// <summary>
	/// Drops all held and latched keys whatever the focus value, so no key stays down across the
	/// change.
	/// </summary>
	public void OnFocusChanged(bool focus) {
		ResetProducedInput();
	}

	private void OnApplicationFocusChanged(bool focus) {
		isEnabled = ReInput.IsInputAllowed(ControllerType.Keyboard);
		// Regaining focus only refreshes the enabled flag. On losing focus the buffers are wiped
		// only if keyboard input is now disallowed; if it is still allowed, held keys keep their
		// state.
		if (focus) return;
		if (!isEnabled) ResetProducedInput();
	}

	private void UpdateLastState(UpdateLoopType t) {
		lock(lockKeyState) {
			// Clears only the latched presses of the loop that just ended, and only if they were
			// not already cleared this frame.
			updateLoopUpdaters.GetValue((int)t).Update();
		}
	}

	private void ResetProducedInput() {
		lock(lockKeyState) {
			for(int i = 0; i < updateLoopFlags; i++) {
				updateLoopUpdaters[i].ClearAll();
			}
		}
	}

	public InputSource SourceType {
		get { return (InputSource)5; }
	}

	public HardwareControllerMap_Game HardwareMap {
		get {
			// Built on first access and reused on later calls.
			if(KeyboardMap_Default == null) KeyboardMap_Default = GetKeyboardMap();
			return KeyboardMap_Default;
		}
	}

	public int ButtonCount {
		get { return KeyCount; }
	}

	public void UpdateInputData(ControllerDataUpdater dataUpdater) {
		lock(lockKeyState) {
			// Copies the selected loop's state into dataUpdater, then clears its latched presses
			// if this is the first clear of the frame.
			currentUpdater.CopyToUpdater(dataUpdater);
		}
	}

	public void Clear() {
		ResetProducedInput();
	}

	private static HardwareControllerMap_Game GetKeyboardMap() {
		ControllerElementIdentifier[] elIdentifiers = new ControllerElementIdentifier[KeyCount];
		// Element i is a button with id i, and both of its names come from
		// Consts.keyboardKeyNames[i], which must have at least KeyCount entries.
		for (int i = 0; i < elIdentifiers.Length; i++) elIdentifiers[i] = new ControllerElementIdentifier(i, Consts.keyboardKeyNames[i], Consts.keyboardKeyNames[i], string.Empty, ControllerElementType.Button, true);
		
		int[] keyCodes = new int[KeyCount];
		// The map's key codes are the element ids 0 to 131, which match the button indices the
		// buffers write.
		for (int i = 0; i < keyCodes.Length; i++) keyCodes[i] = elIdentifiers[i].id;
	
		HardwareButtonInfo[] buttonInfo = new HardwareButtonInfo[KeyCount];
		for (int i = 0; i < buttonInfo.Length; i++) buttonInfo[i] = new HardwareButtonInfo();
	
		// The map has no axes or compound elements, so every array for them is empty or null.
		HardwareControllerMap_Game m = new HardwareControllerMap_Game(
			"Keyboard",
			default(HardwareControllerMapIdentifier),
			elIdentifiers,
			keyCodes,
			new int[0],
			new AxisCalibrationData[0],
			new AxisRange[0],
			new HardwareAxisInfo[0],
			buttonInfo,
			(HardwareJoystickMap.CompoundElement[])null
		);
	
		return m;
	}

	#region Disposable Pattern

	public void Dispose() {
		Dispose2(true);
		GC.SuppressFinalize(this);
	}

	~KeyboardSource() {
		Dispose2(false);
	}

	protected virtual void Dispose2(bool disposing) {
		// Repeated calls do nothing more, so the handlers are removed only once; both the
		// disposing and finalizer paths take the same steps.
		if(disposed) return;
		ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
		ReInput.UpdateEndedEvent -= UpdateLastState;
		disposed = true;
	}

	#endregion

	/// <summary>
	/// Writes one engine key code for most keys, two for right Alt and none for unlisted keys, and
	/// returns how many it wrote, so tempTargetBuffer must hold at least two. Example: left Ctrl
	/// arrives as VK_CONTROL without the extended flag and becomes VK_LCONTROL. If its character
	/// lookup matches none of the listed punctuation, it yields LeftControl and returns 1.
	/// </summary>
	public static int TranslateToKeyCodes(KeyboardEvent keyEvent, KeyCode[] tempTargetBuffer) {
		KeyCode2 virtualKey = keyEvent.Key;
		// Bit value 2 of ScanCodeFlags is read as the extended-key flag. It separates right Ctrl,
		// right Alt and keypad Enter from their counterparts.
		bool isExtended = ((short)keyEvent.ScanCodeFlags & 2) != 0;

		// Resolve the generic modifier keys to their left or right variant
		switch (virtualKey) {
			case KeyCode2.VK_SHIFT:
				// Shift is told apart by make code instead: 54 selects right Shift, and any other
				// value selects left Shift.
				virtualKey = keyEvent.MakeCode == 54 ? KeyCode2.VK_RSHIFT : KeyCode2.VK_LSHIFT;
				break;
			case KeyCode2.VK_CONTROL:
				virtualKey = isExtended ? KeyCode2.VK_RCONTROL : KeyCode2.VK_LCONTROL;
				break;
			case KeyCode2.VK_MENU:
				virtualKey = isExtended ? KeyCode2.VK_RMENU : KeyCode2.VK_LMENU;
				break;
		}

		int tempFillCount = 0;
		// The character lookup uses the raw event key, not the left/right-resolved one. If the key
		// produces one of the listed punctuation characters, that character decides the engine key
		// code and the switch is skipped. The result therefore follows the character the key types
		// rather than its virtual key. The keypad Divide key also types a slash, so it skips this.
		uint character = KeyCodeTranslator.MapVirtualKey((uint)keyEvent.Key, KeyCodeTable.VirtualKeyToChar);

		// Example: a key whose character is ']' yields RightBracket whatever its virtual key.
		// VK_OEM_6 reaches its own case only when its character is not one of the seven listed.
		if (virtualKey != KeyCode2.VK_DIVIDE && virtualKeysToUnityKeys.ContainsKey(character)) {
			tempTargetBuffer[tempFillCount++] = virtualKeysToUnityKeys[character];
			return tempFillCount;
		}

		// Switches on the resolved key, so generic Shift, Ctrl and Alt arrive here in their left
		// or right forms.
		switch (virtualKey) {
			// KeyCode.None is written and counted; RecordEvent then drops it unless that value has
			// a button index.
			case KeyCode2.VK_NONE:
				tempTargetBuffer[tempFillCount++] = KeyCode.None;
				break;
			case KeyCode2.VK_BACK:
				tempTargetBuffer[tempFillCount++] = KeyCode.Backspace;
				break;
			case KeyCode2.VK_TAB:
				tempTargetBuffer[tempFillCount++] = KeyCode.Tab;
				break;
			case KeyCode2.VK_CLEAR:
				tempTargetBuffer[tempFillCount++] = KeyCode.Clear;
				break;
			case KeyCode2.VK_RETURN:
				// Return with the extended flag is reported as keypad Enter.
				tempTargetBuffer[tempFillCount++] = isExtended ? KeyCode.KeypadEnter : KeyCode.Return;
				break;
			case KeyCode2.VK_PAUSE:
				tempTargetBuffer[tempFillCount++] = KeyCode.Pause;
				break;
			case KeyCode2.VK_CAPITAL:
				tempTargetBuffer[tempFillCount++] = KeyCode.CapsLock;
				break;
			case KeyCode2.VK_ESCAPE:
				tempTargetBuffer[tempFillCount++] = KeyCode.Escape;
				break;
			case KeyCode2.VK_SPACE:
				tempTargetBuffer[tempFillCount++] = KeyCode.Space;
				break;
			case KeyCode2.VK_PRIOR:
				tempTargetBuffer[tempFillCount++] = KeyCode.PageUp;
				break;
			case KeyCode2.VK_NEXT:
				tempTargetBuffer[tempFillCount++] = KeyCode.PageDown;
				break;
			case KeyCode2.VK_END:
				tempTargetBuffer[tempFillCount++] = KeyCode.End;
				break;
			case KeyCode2.VK_HOME:
				tempTargetBuffer[tempFillCount++] = KeyCode.Home;
				break;
			case KeyCode2.VK_LEFT:
				tempTargetBuffer[tempFillCount++] = KeyCode.LeftArrow;
				break;
			case KeyCode2.VK_UP:
				tempTargetBuffer[tempFillCount++] = KeyCode.UpArrow;
				break;
			case KeyCode2.VK_RIGHT:
				tempTargetBuffer[tempFillCount++] = KeyCode.RightArrow;
				break;
			case KeyCode2.VK_DOWN:
				tempTargetBuffer[tempFillCount++] = KeyCode.DownArrow;
				break;
			case KeyCode2.VK_PRINT:
				tempTargetBuffer[tempFillCount++] = KeyCode.Print;
				break;
			case KeyCode2.VK_INSERT:
				tempTargetBuffer[tempFillCount++] = KeyCode.Insert;
				break;
			case KeyCode2.VK_DELETE:
				tempTargetBuffer[tempFillCount++] = KeyCode.Delete;
				break;
			case KeyCode2.VK_HELP:
				tempTargetBuffer[tempFillCount++] = KeyCode.Help;
				break;
			case KeyCode2.VK_0:
				tempTargetBuffer[tempFillCount++] = KeyCode.Alpha0;
				break;
			case KeyCode2.VK_1:
				tempTargetBuffer[tempFillCount++] = KeyCode.Alpha1;
				break;
			case KeyCode2.VK_2:
				tempTargetBuffer[tempFillCount++] = KeyCode.Alpha2;
				break;
			case KeyCode2.VK_3:
				tempTargetBuffer[tempFillCount++] = KeyCode.Alpha3;
				break;
			case KeyCode2.VK_4:
				tempTargetBuffer[tempFillCount++] = KeyCode.Alpha4;
				break;
			case KeyCode2.VK_5:
				tempTargetBuffer[tempFillCount++] = KeyCode.Alpha5;
				break;
			case KeyCode2.VK_6:
				tempTargetBuffer[tempFillCount++] = KeyCode.Alpha6;
				break;
			case KeyCode2.VK_7:
				tempTargetBuffer[tempFillCount++] = KeyCode.Alpha7;
				break;
			case KeyCode2.VK_8:
				tempTargetBuffer[tempFillCount++] = KeyCode.Alpha8;
				break;
			case KeyCode2.VK_9:
				tempTargetBuffer[tempFillCount++] = KeyCode.Alpha9;
				break;
			case KeyCode2.VK_A:
				tempTargetBuffer[tempFillCount++] = KeyCode.A;
				break;
			case KeyCode2.VK_B:
				tempTargetBuffer[tempFillCount++] = KeyCode.B;
				break;
			case KeyCode2.VK_C:
				tempTargetBuffer[tempFillCount++] = KeyCode.C;
				break;
			case KeyCode2.VK_D:
				tempTargetBuffer[tempFillCount++] = KeyCode.D;
				break;
			case KeyCode2.VK_E:
				tempTargetBuffer[tempFillCount++] = KeyCode.E;
				break;
			case KeyCode2.VK_F:
				tempTargetBuffer[tempFillCount++] = KeyCode.F;
				break;
			case KeyCode2.VK_G:
				tempTargetBuffer[tempFillCount++] = KeyCode.G;
				break;
			case KeyCode2.VK_H:
				tempTargetBuffer[tempFillCount++] = KeyCode.H;
				break;
			case KeyCode2.VK_I:
				tempTargetBuffer[tempFillCount++] = KeyCode.I;
				break;
			case KeyCode2.VK_J:
				tempTargetBuffer[tempFillCount++] = KeyCode.J;
				break;
			case KeyCode2.VK_K:
				tempTargetBuffer[tempFillCount++] = KeyCode.K;
				break;
			case KeyCode2.VK_L:
				tempTargetBuffer[tempFillCount++] = KeyCode.L;
				break;
			case KeyCode2.VK_M:
				tempTargetBuffer[tempFillCount++] = KeyCode.M;
				break;
			case KeyCode2.VK_N:
				tempTargetBuffer[tempFillCount++] = KeyCode.N;
				break;
			case KeyCode2.VK_O:
				tempTargetBuffer[tempFillCount++] = KeyCode.O;
				break;
			case KeyCode2.VK_P:
				tempTargetBuffer[tempFillCount++] = KeyCode.P;
				break;
			case KeyCode2.VK_Q:
				tempTargetBuffer[tempFillCount++] = KeyCode.Q;
				break;
			case KeyCode2.VK_R:
				tempTargetBuffer[tempFillCount++] = KeyCode.R;
				break;
			case KeyCode2.VK_S:
				tempTargetBuffer[tempFillCount++] = KeyCode.S;
				break;
			case KeyCode2.VK_T:
				tempTargetBuffer[tempFillCount++] = KeyCode.T;
				break;
			case KeyCode2.VK_U:
				tempTargetBuffer[tempFillCount++] = KeyCode.U;
				break;
			case KeyCode2.VK_V:
				tempTargetBuffer[tempFillCount++] = KeyCode.V;
				break;
			case KeyCode2.VK_W:
				tempTargetBuffer[tempFillCount++] = KeyCode.W;
				break;
			case KeyCode2.VK_X:
				tempTargetBuffer[tempFillCount++] = KeyCode.X;
				break;
			case KeyCode2.VK_Y:
				tempTargetBuffer[tempFillCount++] = KeyCode.Y;
				break;
			case KeyCode2.VK_Z:
				tempTargetBuffer[tempFillCount++] = KeyCode.Z;
				break;
			case KeyCode2.VK_LWIN:
				tempTargetBuffer[tempFillCount++] = KeyCode.LeftCommand;
				break;
			case KeyCode2.VK_RWIN:
				tempTargetBuffer[tempFillCount++] = KeyCode.RightCommand;
				break;
			case KeyCode2.VK_APPS:
				tempTargetBuffer[tempFillCount++] = KeyCode.Menu;
				break;
			case KeyCode2.VK_NUMPAD0:
				tempTargetBuffer[tempFillCount++] = KeyCode.Keypad0;
				break;
			case KeyCode2.VK_NUMPAD1:
				tempTargetBuffer[tempFillCount++] = KeyCode.Keypad1;
				break;
			case KeyCode2.VK_NUMPAD2:
				tempTargetBuffer[tempFillCount++] = KeyCode.Keypad2;
				break;
			case KeyCode2.VK_NUMPAD3:
				tempTargetBuffer[tempFillCount++] = KeyCode.Keypad3;
				break;
			case KeyCode2.VK_NUMPAD4:
				tempTargetBuffer[tempFillCount++] = KeyCode.Keypad4;
				break;
			case KeyCode2.VK_NUMPAD5:
				tempTargetBuffer[tempFillCount++] = KeyCode.Keypad5;
				break;
			case KeyCode2.VK_NUMPAD6:
				tempTargetBuffer[tempFillCount++] = KeyCode.Keypad6;
				break;
			case KeyCode2.VK_NUMPAD7:
				tempTargetBuffer[tempFillCount++] = KeyCode.Keypad7;
				break;
			case KeyCode2.VK_NUMPAD8:
				tempTargetBuffer[tempFillCount++] = KeyCode.Keypad8;
				break;
			case KeyCode2.VK_NUMPAD9:
				tempTargetBuffer[tempFillCount++] = KeyCode.Keypad9;
				break;
			case KeyCode2.VK_MULTIPLY:
				tempTargetBuffer[tempFillCount++] = KeyCode.KeypadMultiply;
				break;
			case KeyCode2.VK_ADD:
				tempTargetBuffer[tempFillCount++] = KeyCode.KeypadPlus;
				break;
			case KeyCode2.VK_SUBTRACT:
				tempTargetBuffer[tempFillCount++] = KeyCode.KeypadMinus;
				break;
			case KeyCode2.VK_DECIMAL:
				tempTargetBuffer[tempFillCount++] = KeyCode.KeypadPeriod;
				break;
			case KeyCode2.VK_DIVIDE:
				tempTargetBuffer[tempFillCount++] = KeyCode.KeypadDivide;
				break;
			case KeyCode2.VK_F1:
				tempTargetBuffer[tempFillCount++] = KeyCode.F1;
				break;
			case KeyCode2.VK_F2:
				tempTargetBuffer[tempFillCount++] = KeyCode.F2;
				break;
			case KeyCode2.VK_F3:
				tempTargetBuffer[tempFillCount++] = KeyCode.F3;
				break;
			case KeyCode2.VK_F4:
				tempTargetBuffer[tempFillCount++] = KeyCode.F4;
				break;
			case KeyCode2.VK_F5:
				tempTargetBuffer[tempFillCount++] = KeyCode.F5;
				break;
			case KeyCode2.VK_F6:
				tempTargetBuffer[tempFillCount++] = KeyCode.F6;
				break;
			case KeyCode2.VK_F7:
				tempTargetBuffer[tempFillCount++] = KeyCode.F7;
				break;
			case KeyCode2.VK_F8:
				tempTargetBuffer[tempFillCount++] = KeyCode.F8;
				break;
			case KeyCode2.VK_F9:
				tempTargetBuffer[tempFillCount++] = KeyCode.F9;
				break;
			case KeyCode2.VK_F10:
				tempTargetBuffer[tempFillCount++] = KeyCode.F10;
				break;
			case KeyCode2.VK_F11:
				tempTargetBuffer[tempFillCount++] = KeyCode.F11;
				break;
			case KeyCode2.VK_F12:
				tempTargetBuffer[tempFillCount++] = KeyCode.F12;
				break;
			case KeyCode2.VK_F13:
				tempTargetBuffer[tempFillCount++] = KeyCode.F13;
				break;
			case KeyCode2.VK_F14:
				tempTargetBuffer[tempFillCount++] = KeyCode.F14;
				break;
			case KeyCode2.VK_F15:
				tempTargetBuffer[tempFillCount++] = KeyCode.F15;
				break;
			case KeyCode2.VK_NUMLOCK:
				tempTargetBuffer[tempFillCount++] = KeyCode.Numlock;
				break;
			case KeyCode2.VK_SCROLL:
				tempTargetBuffer[tempFillCount++] = KeyCode.ScrollLock;
				break;
			case KeyCode2.VK_LSHIFT:
				tempTargetBuffer[tempFillCount++] = KeyCode.LeftShift;
				break;
			case KeyCode2.VK_RSHIFT:
				tempTargetBuffer[tempFillCount++] = KeyCode.RightShift;
				break;
			case KeyCode2.VK_LCONTROL:
				tempTargetBuffer[tempFillCount++] = KeyCode.LeftControl;
				break;
			case KeyCode2.VK_RCONTROL:
				tempTargetBuffer[tempFillCount++] = KeyCode.RightControl;
				break;
			case KeyCode2.VK_LMENU:
				tempTargetBuffer[tempFillCount++] = KeyCode.LeftAlt;
				break;
			case KeyCode2.VK_RMENU:
				// Right Alt writes two codes, AltGr then RightAlt, so both buttons change
				// together. This is why callers need room for two codes.
				tempTargetBuffer[tempFillCount++] = KeyCode.AltGr;
				tempTargetBuffer[tempFillCount++] = KeyCode.RightAlt;
				break;
			case KeyCode2.VK_OEM_1:
				tempTargetBuffer[tempFillCount++] = KeyCode.Semicolon;
				break;
			case KeyCode2.VK_OEM_PLUS:
				tempTargetBuffer[tempFillCount++] = KeyCode.Equals;
				break;
			case KeyCode2.VK_OEM_COMMA:
				tempTargetBuffer[tempFillCount++] = KeyCode.Comma;
				break;
			case KeyCode2.VK_OEM_MINUS:
				tempTargetBuffer[tempFillCount++] = KeyCode.Minus;
				break;
			case KeyCode2.VK_OEM_PERIOD:
				tempTargetBuffer[tempFillCount++] = KeyCode.Period;
				break;
			case KeyCode2.VK_OEM_2:
				tempTargetBuffer[tempFillCount++] = KeyCode.Slash;
				break;
			case KeyCode2.VK_OEM_3:
				tempTargetBuffer[tempFillCount++] = KeyCode.BackQuote;
				break;
			case KeyCode2.VK_OEM_4:
				tempTargetBuffer[tempFillCount++] = KeyCode.LeftBracket;
				break;
			case KeyCode2.VK_OEM_5:
				tempTargetBuffer[tempFillCount++] = KeyCode.Backslash;
				break;
			case KeyCode2.VK_OEM_6:
				tempTargetBuffer[tempFillCount++] = KeyCode.RightBracket;
				break;
			case KeyCode2.VK_OEM_7:
				tempTargetBuffer[tempFillCount++] = KeyCode.Quote;
				break;
			case KeyCode2.VK_OEM_8:
				// OEM_8 shares BackQuote with OEM_3, so both keys drive the same button.
				tempTargetBuffer[tempFillCount++] = KeyCode.BackQuote;
				break;
			// Unlisted keys write nothing, and the method returns 0.
			default:
				break;
		}
		return tempFillCount;
	}

	/// <summary>
	/// Key state for one update loop. currentReadState holds each button's latest pressed value,
	/// and keyDownEvents latches presses until the next per-frame clear, so a press released before
	/// the read still shows as pressed once.
	/// </summary>
	private class KeyboardButtonBuffer {
		private const int TEMP_BUFFER_SIZE = 2;
		private bool[] currentReadState;
		private bool[] keyDownEvents;
		private uint lastQueriedKeyReadFrame;
		/// <summary>
		/// Shared by every buffer and every instance, and sized for the two codes right Alt
		/// produces.
		/// </summary>
		private static readonly KeyCode[] tempBuffer = new KeyCode[TEMP_BUFFER_SIZE];

		public KeyboardButtonBuffer() {
			currentReadState = new bool[KeyCount];
			keyDownEvents = new bool[KeyCount];
		}

		public void RecordEvent(KeyboardEvent keyEvent) {
			int queryCount = TranslateToKeyCodes(keyEvent, tempBuffer);
			
			for (int i = 0; i < queryCount; i++) {
				int keyCode = (int)tempBuffer[i];
				// Codes outside the lookup range are skipped here, and codes whose index is -1 are
				// skipped below.
				if (keyCode < 0 || keyCode >= keyCodeToIndex.Length) continue;
				KeyPhase phase = keyEvent.State;
				// Down and Held count as pressed; every other phase counts as released.
				bool value = phase == KeyPhase.Down || phase == KeyPhase.Held;
				int index = keyCodeToIndex[keyCode];
				if (index < 0) continue;
				bool wasDown = currentReadState[index];
				currentReadState[index] = value;
				// Only a change from released to pressed sets the latch, and a release never
				// clears it. Example: Down then Up in one frame leaves currentReadState false and
				// keyDownEvents true, so CopyToUpdater still reports the button as pressed.
				if (!wasDown && value) keyDownEvents[index] = true;
			}
		}

		public void CopyToUpdater(ControllerDataUpdater dataUpdater) {
			bool[] buttonValues = dataUpdater.buttonValues;
			// Writes the first KeyCount entries of buttonValues, which must be at least that long.
			for (int i = 0; i < KeyCount; i++) {
				buttonValues[i] = currentReadState[i] || keyDownEvents[i];
			}
			ClearDeviceKeyboardEvents();
		}
		
		public void Update() {
			ClearDeviceKeyboardEvents();
		}
		
		private void ClearDeviceKeyboardEvents() {
			// Gated on ReInput.absFrame, so CopyToUpdater and Update together clear the latches at
			// most once per frame. Presses recorded after that first clear stay latched until the
			// next frame. lastQueriedKeyReadFrame starts at 0, so calls made while absFrame is 0
			// clear nothing.
			if (lastQueriedKeyReadFrame == ReInput.absFrame) return;
			lastQueriedKeyReadFrame = ReInput.absFrame;
			Array.Clear(keyDownEvents, 0, KeyCount);
		}

		public void ClearAll() {
			// Clears both held state and latches, and leaves the frame gate untouched.
			Array.Clear(currentReadState, 0, KeyCount);
			Array.Clear(keyDownEvents, 0, KeyCount);
		}

		private enum KeyModifierState : int {
			Plain = 0,
			Shifted = 1,
			Extended = 2,
		}
	}
}
