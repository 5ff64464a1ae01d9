/*
 * Collects Windows raw keyboard input into button states kept separately for each update loop, and
 * exposes them as a keyboard controller with keyCount buttons. Raw events enter through
 * ProcessMessage and go to every LoopState, which turns the virtual key into one or two Unity
 * KeyCodes with TranslateKeys and then into a button index with the static _keyMap. Each LoopState
 * keeps the held values plus a latch of new presses. UpdateInputData writes the union of both for
 * the current loop, and the end-of-frame callbacks clear the latch once per frame. One lock guards
 * every LoopState access, because events, update-end callbacks and reads come in through separate
 * entry points, and focus, pause and time-scale events clear state so keys do not stay down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Config;
using Rewired.Utils;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using UnityEngine;
using Keys = Rewired.Libraries.SharpDX.Windows.Forms.Keys;

internal class KeyboardSource : IDisposable, IUnifiedKeyboardSource {

	#region Private Constants

	/// <summary>
	/// Number of keyboard buttons. It sets the length of every button array, the element list and
	/// the map built in CreateControllerMap.
	/// </summary>
	private const int keyCount = 132;
	/// <summary>
	/// Raw input flag bit meaning the key was sent with the E0 extended prefix. It tells right
	/// Ctrl, right Alt and keypad Enter apart from their main-block twins.
	/// </summary>
	private const int RI_KEY_E0 = 2;
	/// <summary>
	/// Scan code of the right Shift key, used because Shift does not report left or right through
	/// the E0 flag.
	/// </summary>
	private const int rightShiftMakeCode = 0x36;

	#endregion

	#region Private Variables

	/// <summary>
	/// One LoopState per enabled update loop, so each loop sees its own press latches.
	/// </summary>
	private UpdateLoopDataSet<LoopState> _data;
	private HardwareControllerMap_Game _controllerMap;
	private bool _isPlaying;
	private bool _isDisposed;

	#endregion

	#region Static Variables

	/// <summary>
	/// Maps a Unity KeyCode value to its button index, with -1 for KeyCode values that are not
	/// tracked.
	/// </summary>
	private static readonly int[] _keyMap;
	private static readonly int _maxKeyMapValue;
	/// <summary>
	/// Layout handle from the last lookup. GetKeyboardIdentifier compares against it to skip
	/// re-parsing the layout name.
	/// </summary>
	private static IntPtr _cachedKeyboard;
	private static WindowHandles.KeyboardIdentifier _cachedKeyboardId = WindowHandles.KeyboardIdentifier.United_States_English;

	private static readonly int[] s_keyboardIdentifierEnumValues = (int[])Enum.GetValues(typeof(WindowHandles.KeyboardIdentifier));

	#endregion

	#region Static Constructors

	/// <summary>
	/// Sizes _keyMap to the largest key value and stores each value's position in the list. For
	/// example, values {8, 9, 13} give a length of 14 filled with -1, then [8]=0, [9]=1 and [13]=2.
	/// Position i is also the id of element i and index i in the button arrays.
	/// </summary>
	static KeyboardSource() {
		int[] kvs = Consts._keyboardKeyValues;
		int kvLen = kvs.Length;
		for(int i = 0; i < kvLen; i++) {
			// _maxKeyMapValue starts at the static default of 0, so the loop only ever raises it.
			if(kvs[i] <= _maxKeyMapValue) continue;
			_maxKeyMapValue = kvs[i];
		}
		_keyMap = new int[_maxKeyMapValue + 1];
		// Fills with -1 first so that a KeyCode missing from the list is rejected in ProcessEvent
		// instead of landing on button 0.
		ArrayTools.Fill(_keyMap, -1);
		int count = 0;
		for(int i = 0; i < kvLen; i++) {
			_keyMap[kvs[i]] = count;
			count++;
		}
	}

	#endregion

	private readonly object _lock = new object();

	public KeyboardSource(UpdateLoopSetting updateLoopSetting) {
		_data = new UpdateLoopDataSet<LoopState>(updateLoopSetting);
		// Expands the loop setting flags into a list of loop types; slot i of _data gets a
		// LoopState bound to the i-th type.
		using(var temp = TempListPool.GetTList<UpdateLoopType>(3)) {
			var list = temp.list;
			EnumConverter.ToUpdateLoopTypes(updateLoopSetting, list);
			for(int i = 0; i < list.Count; i++) {
				this._data[i] = new LoopState(list[i]);
			}
		}

		// Takes the initial allowed state now, since the events subscribed below only update it
		// when something changes.
		_isPlaying = ReInput.IsInputAllowed(ControllerType.Keyboard);

		// Add event delegates
		ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
		ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
		ReInput.UpdateEndedEvent += OnUpdateEnded;
		ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
	}

	#region IUnifiedKeyboardSource Methods

	/// <summary>
	/// Refreshes _isPlaying afterward because whether keyboard input is allowed is queried again
	/// for the new loop.
	/// </summary>
	public void ChangeUpdateLoop(UpdateLoopType updateLoop) {
		_data.SetUpdateLoop(updateLoop);
		_isPlaying = ReInput.IsInputAllowed(ControllerType.Keyboard);
	}

	public void ProcessMessage(RawInputEvent rawInputEvent) {
		// Events are dropped while input is not allowed, so nothing is latched during that time.
		if(!_isPlaying) return;
		lock(_lock) {
			int count = this._data.Count;
			// Every loop's state gets the same event, so a press is seen by each loop even if only
			// one of them reads it before release.
			for(int i = 0; i < count; i++) {
				this._data[i].ProcessEvent(rawInputEvent);
			}
		}
	}

	public void OnPauseChanged(bool paused) {
		ClearInternal();
	}

	#endregion

	#region IInputSource Methods

	/// <summary>
	/// On focus gain it only refreshes _isPlaying. On focus loss it also wipes all states when
	/// input is no longer allowed, since key-up events may never arrive while unfocused and keys
	/// would otherwise stay held.
	/// </summary>
	private void OnApplicationFocusChanged(bool focus) {
		// Update pause state when focus changes
		_isPlaying = ReInput.IsInputAllowed(ControllerType.Keyboard);
		if(focus) return;

		// Focus lost

		// Clear all input data states
		if(!_isPlaying) ClearInternal();
	}

	private void OnEditorPauseChanged(bool pause) {}

	private void OnTimeScalePauseChanged(bool pause) {
		// Bit test on the configured loop flags; when the FixedUpdate flag is not set there is no
		// fixed-update state to touch.
		if(((int)ReInput.configVars.updateLoop & (int)UpdateLoopSetting.FixedUpdate) == 0) return; // not using this update loop

		// Update pause state
		_isPlaying = ReInput.IsInputAllowed(ControllerType.Keyboard);

		// Clear all FixedUpdate loop input data states
		lock(_lock) {
			// Clears only the latched presses of the fixed-update set; held keys keep their value.
			this._data[_data.fixedUpdateSetIndex].ClearPending();
		}
	}

	/// <summary>
	/// Ends the frame for the loop that just finished. LoopState.EndFrame ignores a second call in
	/// the same frame, so this and WriteButtonValues together clear the latch at most once per
	/// frame.
	/// </summary>
	private void OnUpdateEnded(UpdateLoopType updateLoop) {
		lock(_lock) {
			this._data.Get(updateLoop).UpdateFrame();
		}
	}

	/// <summary>
	/// Drops both held values and latches in every loop, used when pausing or clearing.
	/// </summary>
	private void ClearInternal() {
		lock(_lock) {
			int count = this._data.Count;
			for(int i = 0; i < count; i++) {
				this._data[i].ClearAll();
			}
		}
	}

	#endregion

	#region IHardwareControllerSource Methods

	public InputSource InputSource { get { return (InputSource)5; } }

	/// <summary>
	/// Builds the map on first access and reuses it for the life of this instance.
	/// </summary>
	public HardwareControllerMap_Game HardwareMap {
		get {
			if(_controllerMap == null) _controllerMap = CreateControllerMap();
			return _controllerMap;
		}
	}

	public int ElementCount { get { return keyCount; } }

	/// <summary>
	/// Writes the current loop's values and ends that loop's frame, which clears its latched
	/// presses.
	/// </summary>
	public void UpdateInputData(ControllerDataUpdater dataUpdater) {
		lock(_lock) {
			_data.Current.WriteButtonValues(dataUpdater);
		}
	}

	public void Clear() {
		ClearInternal();
	}

	#endregion

	#region Private Methods

	/// <summary>
	/// Describes the keyboard as keyCount plain buttons whose element id, key map entry and name
	/// index are all i, with no axes, calibration or compound elements.
	/// </summary>
	private static HardwareControllerMap_Game CreateControllerMap() {
		var elements = new ControllerElementIdentifier[keyCount];
		for(int i = 0; i < elements.Length; i++) {
			elements[i] = new ControllerElementIdentifier(i, Consts.keyboardKeyNames[i], Consts.keyboardKeyNames[i], String.Empty, ControllerElementType.Button, true);
		}

		var keyMap = new int[keyCount];
		for(int i = 0; i < keyCount; i++) {
			keyMap[i] = elements[i].id;
		}

		var buttons = new HardwareButtonInfo[keyCount];
		for(int i = 0; i < keyCount; i++) {
			buttons[i] = new HardwareButtonInfo();
		}

		// simple controller profile just using key names
		return new HardwareControllerMap_Game(
			"Keyboard",
			new HardwareControllerMapIdentifier(),
			elements,
			keyMap,
			new int[0],
			new AxisCalibrationData[0],
			new AxisRange[0],
			new HardwareAxisInfo[0],
			buttons,
			(HardwareJoystickMap.CompoundElement[])null); // no compound elements
	}

	#endregion

	#region Public Methods

	/// <summary>
	/// Standard dispose pattern. Unsubscribing here and suppressing the finalizer means the event
	/// handlers are removed exactly once.
	/// </summary>
	public void Dispose() {
		Dispose4(true);
		GC.SuppressFinalize(this);
	}

	~KeyboardSource() {
		Dispose4(false);
	}

	protected virtual void Dispose4(bool disposing) {
		// Guard makes repeated Dispose calls, or a finalizer after Dispose, do nothing.
		if(_isDisposed) return;

		// Remove event delegates
		ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
		ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
		ReInput.UpdateEndedEvent -= OnUpdateEnded;
		ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;

		_isDisposed = true;
	}

	#endregion

	#region Static Public Methods

	/// <summary>
	/// Fills outputKeyCodes from index 0 and returns how many were written: 0, 1, or 2, where 2
	/// happens only for right Alt. The array must hold at least two entries. Generic Shift, Ctrl
	/// and Alt are first split into left and right; layout-dependent punctuation keys are looked up
	/// in the per-layout tables, and all other keys go through the fixed switch.
	/// </summary>
	public static int TranslateKeys(RawInputEvent rawInputEvent, KeyCode[] outputKeyCodes) {
		Keys virtualKey = rawInputEvent.Key;

		// Resolve generic modifier keys to their left / right versions
		switch(virtualKey) {
			case Keys.ShiftKey:
				// Example: a Shift event with make code 0x36 becomes RShiftKey and then
				// KeyCode.RightShift; any other make code is treated as left Shift.
				virtualKey = rawInputEvent.MakeCode == rightShiftMakeCode ? Keys.RShiftKey : Keys.LShiftKey;
				break;
			case Keys.ControlKey:
				virtualKey = ((int)rawInputEvent.ScanCodeFlags & RI_KEY_E0) != 0 ? Keys.RControlKey : Keys.LControlKey;
				break;
			case Keys.Menu:
				virtualKey = ((int)rawInputEvent.ScanCodeFlags & RI_KEY_E0) != 0 ? Keys.RMenu : Keys.LMenu;
				break;
		}

		int count = 0;
		var keyboardLayout = GetKeyboardIdentifier();

		// Keys whose key code depends on the keyboard layout
		if(HasTwoKeyCodesMapping(virtualKey)) {
			KeyCode keyCode;
			if(TryGetKeyCodeWithShift(virtualKey, keyboardLayout, out keyCode)) {
				outputKeyCodes[count++] = keyCode;
			}
			return count;
		}

		// Keys without a case here yield no codes and a count of 0.
		switch(virtualKey) {
			case Keys.None: outputKeyCodes[count++] = KeyCode.None; break;
			case Keys.Back: outputKeyCodes[count++] = KeyCode.Backspace; break;
			case Keys.Tab: outputKeyCodes[count++] = KeyCode.Tab; break;
			case Keys.Clear: outputKeyCodes[count++] = KeyCode.Clear; break;
			// Keypad Enter shares the virtual key of the main Enter key and differs only by the E0
			// flag.
			case Keys.Return: outputKeyCodes[count++] = ((int)rawInputEvent.ScanCodeFlags & RI_KEY_E0) != 0 ? KeyCode.KeypadEnter : KeyCode.Return; break;
			case Keys.Pause: outputKeyCodes[count++] = KeyCode.Pause; break;
			case Keys.Capital: outputKeyCodes[count++] = KeyCode.CapsLock; break;
			case Keys.Escape: outputKeyCodes[count++] = KeyCode.Escape; break;
			case Keys.Space: outputKeyCodes[count++] = KeyCode.Space; break;
			case Keys.Prior: outputKeyCodes[count++] = KeyCode.PageUp; break;
			case Keys.Next: outputKeyCodes[count++] = KeyCode.PageDown; break;
			case Keys.End: outputKeyCodes[count++] = KeyCode.End; break;
			case Keys.Home: outputKeyCodes[count++] = KeyCode.Home; break;
			case Keys.Left: outputKeyCodes[count++] = KeyCode.LeftArrow; break;
			case Keys.Up: outputKeyCodes[count++] = KeyCode.UpArrow; break;
			case Keys.Right: outputKeyCodes[count++] = KeyCode.RightArrow; break;
			case Keys.Down: outputKeyCodes[count++] = KeyCode.DownArrow; break;
			case Keys.Print: outputKeyCodes[count++] = KeyCode.Print; break;
			case Keys.Insert: outputKeyCodes[count++] = KeyCode.Insert; break;
			case Keys.Delete: outputKeyCodes[count++] = KeyCode.Delete; break;
			case Keys.Help: outputKeyCodes[count++] = KeyCode.Help; break;
			case Keys.D0: outputKeyCodes[count++] = KeyCode.Alpha0; break;
			case Keys.D1: outputKeyCodes[count++] = KeyCode.Alpha1; break;
			case Keys.D2: outputKeyCodes[count++] = KeyCode.Alpha2; break;
			case Keys.D3: outputKeyCodes[count++] = KeyCode.Alpha3; break;
			case Keys.D4: outputKeyCodes[count++] = KeyCode.Alpha4; break;
			case Keys.D5: outputKeyCodes[count++] = KeyCode.Alpha5; break;
			case Keys.D6: outputKeyCodes[count++] = KeyCode.Alpha6; break;
			case Keys.D7: outputKeyCodes[count++] = KeyCode.Alpha7; break;
			case Keys.D8: outputKeyCodes[count++] = KeyCode.Alpha8; break;
			case Keys.D9: outputKeyCodes[count++] = KeyCode.Alpha9; break;
			case Keys.A: outputKeyCodes[count++] = KeyCode.A; break;
			case Keys.B: outputKeyCodes[count++] = KeyCode.B; break;
			case Keys.C: outputKeyCodes[count++] = KeyCode.C; break;
			case Keys.D: outputKeyCodes[count++] = KeyCode.D; break;
			case Keys.E: outputKeyCodes[count++] = KeyCode.E; break;
			case Keys.F: outputKeyCodes[count++] = KeyCode.F; break;
			case Keys.G: outputKeyCodes[count++] = KeyCode.G; break;
			case Keys.H: outputKeyCodes[count++] = KeyCode.H; break;
			case Keys.I: outputKeyCodes[count++] = KeyCode.I; break;
			case Keys.J: outputKeyCodes[count++] = KeyCode.J; break;
			case Keys.K: outputKeyCodes[count++] = KeyCode.K; break;
			case Keys.L: outputKeyCodes[count++] = KeyCode.L; break;
			case Keys.M: outputKeyCodes[count++] = KeyCode.M; break;
			case Keys.N: outputKeyCodes[count++] = KeyCode.N; break;
			case Keys.O: outputKeyCodes[count++] = KeyCode.O; break;
			case Keys.P: outputKeyCodes[count++] = KeyCode.P; break;
			case Keys.Q: outputKeyCodes[count++] = KeyCode.Q; break;
			case Keys.R: outputKeyCodes[count++] = KeyCode.R; break;
			case Keys.S: outputKeyCodes[count++] = KeyCode.S; break;
			case Keys.T: outputKeyCodes[count++] = KeyCode.T; break;
			case Keys.U: outputKeyCodes[count++] = KeyCode.U; break;
			case Keys.V: outputKeyCodes[count++] = KeyCode.V; break;
			case Keys.W: outputKeyCodes[count++] = KeyCode.W; break;
			case Keys.X: outputKeyCodes[count++] = KeyCode.X; break;
			case Keys.Y: outputKeyCodes[count++] = KeyCode.Y; break;
			case Keys.Z: outputKeyCodes[count++] = KeyCode.Z; break;
			case Keys.LWin: outputKeyCodes[count++] = KeyCode.LeftCommand; break;
			case Keys.RWin: outputKeyCodes[count++] = KeyCode.RightCommand; break;
			case Keys.Apps: outputKeyCodes[count++] = KeyCode.Menu; break;
			case Keys.NumPad0: outputKeyCodes[count++] = KeyCode.Keypad0; break;
			case Keys.NumPad1: outputKeyCodes[count++] = KeyCode.Keypad1; break;
			case Keys.NumPad2: outputKeyCodes[count++] = KeyCode.Keypad2; break;
			case Keys.NumPad3: outputKeyCodes[count++] = KeyCode.Keypad3; break;
			case Keys.NumPad4: outputKeyCodes[count++] = KeyCode.Keypad4; break;
			case Keys.NumPad5: outputKeyCodes[count++] = KeyCode.Keypad5; break;
			case Keys.NumPad6: outputKeyCodes[count++] = KeyCode.Keypad6; break;
			case Keys.NumPad7: outputKeyCodes[count++] = KeyCode.Keypad7; break;
			case Keys.NumPad8: outputKeyCodes[count++] = KeyCode.Keypad8; break;
			case Keys.NumPad9: outputKeyCodes[count++] = KeyCode.Keypad9; break;
			case Keys.Multiply: outputKeyCodes[count++] = KeyCode.KeypadMultiply; break;
			case Keys.Add: outputKeyCodes[count++] = KeyCode.KeypadPlus; break;
			case Keys.Subtract: outputKeyCodes[count++] = KeyCode.KeypadMinus; break;
			case Keys.Decimal: outputKeyCodes[count++] = KeyCode.KeypadPeriod; break;
			case Keys.Divide: outputKeyCodes[count++] = KeyCode.KeypadDivide; break;
			case Keys.F1: outputKeyCodes[count++] = KeyCode.F1; break;
			case Keys.F2: outputKeyCodes[count++] = KeyCode.F2; break;
			case Keys.F3: outputKeyCodes[count++] = KeyCode.F3; break;
			case Keys.F4: outputKeyCodes[count++] = KeyCode.F4; break;
			case Keys.F5: outputKeyCodes[count++] = KeyCode.F5; break;
			case Keys.F6: outputKeyCodes[count++] = KeyCode.F6; break;
			case Keys.F7: outputKeyCodes[count++] = KeyCode.F7; break;
			case Keys.F8: outputKeyCodes[count++] = KeyCode.F8; break;
			case Keys.F9: outputKeyCodes[count++] = KeyCode.F9; break;
			case Keys.F10: outputKeyCodes[count++] = KeyCode.F10; break;
			case Keys.F11: outputKeyCodes[count++] = KeyCode.F11; break;
			case Keys.F12: outputKeyCodes[count++] = KeyCode.F12; break;
			case Keys.F13: outputKeyCodes[count++] = KeyCode.F13; break;
			case Keys.F14: outputKeyCodes[count++] = KeyCode.F14; break;
			case Keys.F15: outputKeyCodes[count++] = KeyCode.F15; break;
			case Keys.NumLock: outputKeyCodes[count++] = KeyCode.Numlock; break;
			case Keys.Scroll: outputKeyCodes[count++] = KeyCode.ScrollLock; break;
			case Keys.LShiftKey: outputKeyCodes[count++] = KeyCode.LeftShift; break;
			case Keys.RShiftKey: outputKeyCodes[count++] = KeyCode.RightShift; break;
			case Keys.LControlKey: outputKeyCodes[count++] = KeyCode.LeftControl; break;
			case Keys.RControlKey: outputKeyCodes[count++] = KeyCode.RightControl; break;
			case Keys.LMenu: outputKeyCodes[count++] = KeyCode.LeftAlt; break;
			// Right Alt reports both AltGr and RightAlt, so bindings made to either one respond.
			case Keys.RMenu:
				outputKeyCodes[count++] = KeyCode.AltGr;
				outputKeyCodes[count++] = KeyCode.RightAlt;
				break;
		}
		return count;
	}

	#region Keyboard Layout

	/// <summary>
	/// Reads the active layout's name, a hex string that parses to a number, for example "00000409"
	/// to 1033. If that number is one of the enum's values it becomes the identifier; otherwise it
	/// stays United_States_English. The result is cached until the layout handle changes.
	/// </summary>
	private static unsafe WindowHandles.KeyboardIdentifier GetKeyboardIdentifier() {
		// Cache it as long as the keyboard doesn't change
		IntPtr keyboard = WindowLongApi.GetKeyboardLayout(0);
		if(keyboard == _cachedKeyboard) return _cachedKeyboardId;

		var id = WindowHandles.KeyboardIdentifier.United_States_English; // default

		// Stack buffer for the UTF-16 layout name; 128 bytes is far more than the short hex name
		// plus its terminator.
		byte* str = stackalloc byte[128];
		WindowLongApi.GetKeyboardLayoutName(new IntPtr(str));
		var s = Marshal.PtrToStringUni(new IntPtr(str));
		int lcid;
		// Parse or lookup failure keeps the default identifier, and that default is cached too.
		if(Int32.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out lcid)) {
			int index = ArrayTools.IndexOf(s_keyboardIdentifierEnumValues, lcid);
			if(index >= 0) {
				id = (WindowHandles.KeyboardIdentifier)s_keyboardIdentifierEnumValues[index];
			}
		}

		_cachedKeyboard = keyboard;
		_cachedKeyboardId = id;
		return id;
	}

	/// <summary>
	/// Looks up the key in the current layout's table, or in the 1033 table when the layout has
	/// none. If the key is missing and the layout is not United_States_English, it retries in the
	/// 1033 table. For example, Oemcomma under 1031 is not in that table, so it falls back to
	/// KeyCode.Comma. Keys in no table, such as OemClear, return false.
	/// </summary>
	private static bool TryGetKeyCodeWithShift(Keys virtualKey, WindowHandles.KeyboardIdentifier currentKeyboardLayout, out KeyCode keyCode) {

		keyCode = KeyCode.None;

		// Get the dictionary for the current keyboard layout, falling back to US English
		Dictionary<int, KeyCode> keyboardSchemeDictionary;
		if(!_keyboardSchemeDictionaries.TryGetValue((int)currentKeyboardLayout, out keyboardSchemeDictionary)) {
			keyboardSchemeDictionary = _keyboardSchemeDictionaries[1033];
		}

		var result = keyboardSchemeDictionary.TryGetValue((int)virtualKey, out keyCode);
		if(!result && currentKeyboardLayout != WindowHandles.KeyboardIdentifier.United_States_English) {
			keyboardSchemeDictionary = _keyboardSchemeDictionaries[1033];
			result = keyboardSchemeDictionary.TryGetValue((int)virtualKey, out keyCode);
		}

		return result;
	}

	/// <summary>
	/// Linear scan of the small key list below; repeated entries do not change the result.
	/// </summary>
	private static bool HasTwoKeyCodesMapping(Keys virtualKey) {
		return ArrayTools.Contains<int>(_twoKeyCodeMappingKeyboardKeys, (int)virtualKey);
	}

	#region Data which is likely similar with other systems

	// Keys whose key code depends on the keyboard layout
	private static readonly int[] _twoKeyCodeMappingKeyboardKeys = new[] {
		(int)Keys.OemSemicolon,
		(int)Keys.OemQuestion,
		(int)Keys.Oemtilde,
		(int)Keys.OemOpenBrackets,
		(int)Keys.OemPipe,
		(int)Keys.OemCloseBrackets,
		(int)Keys.OemQuotes,
		(int)Keys.Oem8,
		(int)Keys.OemBackslash,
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

	// KeyMap for Common Keyboard Layouts
	private static readonly Dictionary<int, Dictionary<int, KeyCode>>
		_keyboardSchemeDictionaries = new Dictionary<int, Dictionary<int, KeyCode>> {
			{
				1033,
				new Dictionary<int, KeyCode> {
					{ (int)Keys.OemQuotes, KeyCode.Quote},			// 0xDE
					{ (int)Keys.Oemcomma, KeyCode.Comma},			// 0xBC ',' any country
					{ (int)Keys.OemMinus, KeyCode.Minus},			// 0xBD '-' any country
					{ (int)Keys.OemPeriod, KeyCode.Period},			// 0xBE '.' any country
					{ (int)Keys.OemQuestion, KeyCode.Slash},		// 0xBF '/?' for US
					{ (int)Keys.OemSemicolon, KeyCode.Semicolon},	// 0xBA ';:' for US
					{ (int)Keys.Oemplus, KeyCode.Equals},			// 0xBB '=+' any country
					{ (int)Keys.OemOpenBrackets, KeyCode.LeftBracket},	// 0xDB '[{' for US
					{ (int)Keys.OemPipe, KeyCode.Backslash},		// 0xDC '\|' for US
					{ (int)Keys.OemCloseBrackets, KeyCode.RightBracket},	// 0xDD ']}' for US
					{ (int)Keys.Oemtilde, KeyCode.BackQuote},		// 0xC0 '`~' for US
					{ (int)Keys.Oem8, KeyCode.BackQuote}			// 0xDF
				}
			},
			{
				2057,
				new Dictionary<int, KeyCode> {
					{ (int)Keys.Oem8, KeyCode.BackQuote},
					{ (int)Keys.Oemtilde, KeyCode.Quote}
				}
			},
			{
				1106,
				new Dictionary<int, KeyCode> {
					{ (int)Keys.Oem8, KeyCode.BackQuote},
					{ (int)Keys.Oemtilde, KeyCode.Quote}
				}
			},
			{
				1031,
				new Dictionary<int, KeyCode> {
					{ (int)Keys.OemOpenBrackets, KeyCode.Backslash},
					{ (int)Keys.OemCloseBrackets, KeyCode.BackQuote}
				}
			}
		};

	#endregion

	#endregion

	#endregion

	/// <summary>
	/// Button state for one update loop: held values per button plus a latch that keeps a press
	/// visible until the next frame end, even if the key was already released.
	/// </summary>
	private class LoopState {

		#region Private Constants

		/// <summary>
		/// Largest number of codes TranslateKeys writes for one event.
		/// </summary>
		private const int maxKeyCodes = 2;

		#endregion

		#region Private Variables

		private readonly UpdateLoopType _sourceUpdateLoop;
		private bool[] _buttonValues;
		private bool[] _buttonValuesTemp;
		private uint _lastUpdatedFrame;

		/// <summary>
		/// Shared scratch buffer for TranslateKeys output, reused on each call to avoid
		/// allocations.
		/// </summary>
		private static readonly KeyCode[] _keyCodes = new KeyCode[maxKeyCodes];

		#endregion

		#region Constructors

		public LoopState(UpdateLoopType updateLoop) {
			_sourceUpdateLoop = updateLoop;
			_buttonValues = new bool[keyCount];
			_buttonValuesTemp = new bool[keyCount];
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Example: A goes down, so held and latch are both set; A goes up before the next read, so
		/// held is cleared but the latch stays set, and the next WriteButtonValues still reports A
		/// pressed once.
		/// </summary>
		public void ProcessEvent(RawInputEvent rawInputEvent) {
			int count = TranslateKeys(rawInputEvent, _keyCodes);
			for(int i = 0; i < count; i++) {
				int keyCode = (int)_keyCodes[i];
				// Range check before indexing _keyMap, since a KeyCode can lie outside the mapped
				// range.
				if(keyCode < 0 || keyCode >= _keyMap.Length) continue;
				ControllerState state = rawInputEvent.State;
				// Only KeyDown and SysKeyDown count as pressed; any other state releases the
				// button.
				bool pressed = state == ControllerState.KeyDown || state == ControllerState.SysKeyDown;
				// Get array index of this keycode in _buttonValues
				int buttonValueIndex = _keyMap[keyCode];
				if(buttonValueIndex < 0) continue;
				bool previousValue = _buttonValues[buttonValueIndex];
				_buttonValues[buttonValueIndex] = pressed;
				// Remember new presses so a key released before the next update still registers
				if(!previousValue && pressed) {
					_buttonValuesTemp[buttonValueIndex] = true;
				}
			}
		}

		/// <summary>
		/// Writes keyCount values into dataUpdater.buttonValues, whose length must be at least
		/// keyCount. It then ends the frame, so a latched press shows in only one read.
		/// </summary>
		public void WriteButtonValues(ControllerDataUpdater dataUpdater) {
			bool[] buttonValues = dataUpdater.buttonValues;
			for(int i = 0; i < keyCount; i++) {
				buttonValues[i] = _buttonValues[i] || _buttonValuesTemp[i];
			}
			EndFrame();
		}

		public void UpdateFrame() {
			EndFrame();
		}

		public void ClearPending() {
			// Clears only the latch; held keys are unaffected.
			Array.Clear(_buttonValuesTemp, 0, keyCount);
		}

		public void ClearAll() {
			Array.Clear(_buttonValues, 0, keyCount);
			Array.Clear(_buttonValuesTemp, 0, keyCount);
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Clears the latch at most once per absolute frame. Whichever of WriteButtonValues or
		/// UpdateFrame runs first in a frame does the clearing, and later calls in that frame
		/// return early.
		/// </summary>
		private void EndFrame() {
			if(_lastUpdatedFrame == ReInput.absFrame) return; // already ended the frame
			ClearPending();
			_lastUpdatedFrame = ReInput.absFrame;
		}

		#endregion

		private enum KeyPhase : int {
			Idle = 0,
			Pressed = 1,
			Released = 2
		}
	}
}
