/*
 * Tracks which keyboard keys are down on Windows and feeds them to Rewired as 132 button values.
 * Each key event passed to RecordKeyEvent is turned into at most two KeyCode values by
 * TranslateKeys, and then into a button index through the static _keyCodeToIndexMap. Punctuation
 * keys whose meaning depends on the layout are resolved against the active keyboard layout,
 * falling back to the US English table. Every enabled update loop has its own KeyboardUpdateLoop,
 * which holds the current key state and a latch for presses, all guarded by one lock.
 * UpdateInputData copies the current loop's state out, and ReInput focus, pause and update-end
 * events clear or age that state.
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
using Keys = Rewired.Libraries.SharpDX.Windows.Forms.Keys;
using KeyboardIdentifier = KeyboardLayouts.KeyboardIdentifier;

/// <summary>
/// Provides a unified keyboard source for Windows.
/// </summary>
internal class KeyboardInputSource : IDisposable, IUnifiedKeyboardSource
{

	#region Static Fields

	/// <summary>
	/// Key into _layoutKeyCodes for the fallback table, used when the active layout has no table of
	/// its own or its table lacks a key.
	/// </summary>
	private const int UsEnglishLayoutId = 1033;

	/// <summary>
	/// Maps a KeyCode integer to its position in Consts._keyboardKeyValues, which is the button
	/// index used by every KeyboardUpdateLoop array. Values not in that list hold -1.
	/// </summary>
	private static readonly int[] _keyCodeToIndexMap;
	private static readonly int _maxKeyCode;

	/// <summary>
	/// The last layout handle and the identifier resolved for it. GetKeyboardLayoutID returns the
	/// cached identifier until GetKeyboardLayout reports a different handle.
	/// </summary>
	private static IntPtr _keyboardLayoutHandle;
	private static KeyboardIdentifier _cachedKeyboardIdentifier = KeyboardIdentifier.United_States_English;
	/// <summary>
	/// Numeric values of every KeyboardIdentifier member, searched by GetKeyboardLayoutID to turn a
	/// parsed layout name into an identifier.
	/// </summary>
	private static readonly int[] _keyboardIdentifierValues = (int[])Enum.GetValues(typeof(KeyboardIdentifier));

	/// <summary>
	/// Per-layout KeyCode overrides, keyed by the integer value of a KeyboardIdentifier and then by
	/// virtual key value. Only keys that pass IsOutlierKey are looked up here. For example, key
	/// 0xC0 under 2057 gives Quote, while 0xBA is missing from 2057's table and resolves to
	/// Semicolon from the US English table.
	/// </summary>
	private static Dictionary<int, Dictionary<int, KeyCode>> _layoutKeyCodes = new Dictionary<int, Dictionary<int, KeyCode>>()
	{
		{
			UsEnglishLayoutId, new Dictionary<int, KeyCode>()
			{
				{ 0xDE, KeyCode.Quote },
				{ 0xBC, KeyCode.Comma },
				{ 0xBD, KeyCode.Minus },
				{ 0xBE, KeyCode.Period },
				{ 0xBF, KeyCode.Slash },
				{ 0xBA, KeyCode.Semicolon },
				{ 0xBB, KeyCode.Equals },
				{ 0xDB, KeyCode.LeftBracket },
				{ 0xDC, KeyCode.Backslash },
				{ 0xDD, KeyCode.RightBracket },
				{ 0xC0, KeyCode.BackQuote },
				{ 0xDF, KeyCode.BackQuote }
			}
		},
		{
			2057, new Dictionary<int, KeyCode>()
			{
				{ 0xDF, KeyCode.BackQuote },
				{ 0xC0, KeyCode.Quote }
			}
		},
		{
			1106, new Dictionary<int, KeyCode>()
			{
				{ 0xDF, KeyCode.BackQuote },
				{ 0xC0, KeyCode.Quote }
			}
		},
		{
			1031, new Dictionary<int, KeyCode>()
			{
				{ 0xDB, KeyCode.Backslash },
				{ 0xDD, KeyCode.BackQuote }
			}
		}
	};

	// Keys whose character depends on the keyboard layout
	private static readonly int[] _outlierKeys = new int[]
	{
		186, 191, 192, 219, 220, 221, 222, 223, 226, 226, 254, 221, 188, 189, 219, 190, 220, 187, 191, 222, 186, 192
	};

	/// <summary>
	/// Finds the largest key value, then builds the reverse table. For example, if the values were
	/// {8, 9, 13}, _maxKeyCode becomes 13 and the table has 14 entries with [8]=0, [9]=1, [13]=2
	/// and all others -1.
	/// </summary>
	static KeyboardInputSource()
	{
		int[] keyValues = Consts._keyboardKeyValues;
		int count = keyValues.Length;
		for(int i = 0; i < count; i++)
		{
			if(keyValues[i] > _maxKeyCode) _maxKeyCode = keyValues[i];
		}
		// Build KeyCode to index conversion table
		_keyCodeToIndexMap = new int[_maxKeyCode + 1];
		// Filling with -1 first keeps values missing from the list apart from a real index 0.
		ArrayTools.Fill<int>(_keyCodeToIndexMap, -1);
		for(int i = 0; i < count; i++)
		{
			// If a value appeared twice, its later position would win.
			_keyCodeToIndexMap[keyValues[i]] = i;
		}
	}

	#endregion

	#region Construction and Destruction

	public KeyboardInputSource(UpdateLoopSetting updateLoopSetting)
	{
		// Seeds _inputGeneration so that the first OnEditorPauseChanged compares against a real
		// baseline and not against 0.
		RefreshInputGeneration();

		// Slot i of _updateSets receives the i-th loop type enabled in the setting, in the order
		// ToUpdateLoopTypes lists them. The pooled list goes back to the pool when the using block
		// ends.
		_updateSets = new UpdateLoopDataSet<KeyboardUpdateLoop>(updateLoopSetting);
		using(var buffer = TempListPool.GetTList<UpdateLoopType>(3))
		{
			var loops = buffer.list;
			EnumConverter.ToUpdateLoopTypes(updateLoopSetting, loops);
			for(int i = 0; i < loops.Count; i++)
			{
				_updateSets[i] = new KeyboardUpdateLoop(loops[i]);
			}
		}

		// Starting in background when keyboard input is disallowed makes RecordKeyEvent drop
		// events from the start.
		_isInBackground = !ReInput.IsInputAllowed(ControllerType.Keyboard);

		// These are static events, so they keep a reference to this instance until Dispose2
		// removes the same four handlers.
		ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
		ReInput.EditorPauseChangedEvent += OnReInputEditorPauseChanged;
		ReInput.UpdateEndedEvent += OnUpdateEnded;
		ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanegd;
	}

	~KeyboardInputSource()
	{
		// The finalizer passes false, but Dispose2 unsubscribes the same way for either argument.
		Dispose2(false);
	}

	/// <summary>
	/// Call this when the keyboard source is no longer used to clean up event handler registrations.
	/// </summary>
	public void Dispose()
	{
		Dispose2(true);
		// Suppressing the finalizer after cleanup keeps Dispose2 from being entered a second time.
		System.GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Dispose
	/// </summary>
	protected virtual void Dispose2(bool disposing)
	{
		// The flag makes repeated Dispose calls, or a later finalizer run, do nothing.
		if(_isDisposed) return;

		_isDisposed = true;
		ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
		ReInput.EditorPauseChangedEvent -= OnReInputEditorPauseChanged;
		ReInput.UpdateEndedEvent -= OnUpdateEnded;
		ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanegd;
	}

	#endregion

	#region IUnifiedKeyboardSource Instance Properties

	public InputSource Source { get { return (InputSource)5; } }

	public HardwareControllerMap_Game HardwareMap
	{
		get
		{
			// Built on the first read and reused afterward.
			if(_hardwareMap == null) _hardwareMap = CreateHardwareMap();
			return _hardwareMap;
		}
	}

	/// <summary>
	/// Matches the 132-entry arrays in CreateHardwareMap and KeyboardUpdateLoop.
	/// </summary>
	public int ElementCount { get { return 132; } }
	
	#endregion

	#region IUnifiedKeyboardSource Instance Methods

	public void SetUpdateLoop(UpdateLoopType value)
	{
		_updateSets.SetUpdateLoop(value);
		// The allowed state is read again after switching loops, because it decides whether
		// RecordKeyEvent drops events.
		_isInBackground = !ReInput.IsInputAllowed(ControllerType.Keyboard);
	}

	public void RecordKeyEvent(KeyboardEvent keyEvent)
	{
		// While in background, events are dropped. Otherwise each event goes to every update loop
		// set, so each loop's state is complete no matter which loop reads it.
		if(_isInBackground) return;
		lock(_lock)
		{
			var count = _updateSets.Count;
			for(var i = 0; i < count; i++)
			{
				_updateSets[i].ProcessKeys(keyEvent);
			}
		}
	}

	public void OnFocusChanged(bool value)
	{
		// Any focus change, gained or lost, clears all key state; the argument is ignored.
		Read_all_keys();
	}

	public void OnEditorPauseChanged(bool value)
	{
		// Clears only when the generation went down. For example, old 5 and new 3 gives -2 and
		// clears, while old 5 and new 6 gives 1 and keeps state.
		if(RefreshInputGeneration() < 0) Read_all_keys();
	}

	public void UpdateInputData(ControllerDataUpdater dataUpdater)
	{
		// Reads only the set chosen as current, which SetUpdateLoop can change.
		lock(_lock) _updateSets.Current.WriteButtonValues(dataUpdater);
	}

	/// <summary>
	/// Clear all data
	/// </summary>
	public void Clear()
	{
		Read_all_keys();
	}

	#endregion

	#region Helpers

	/// <summary>
	/// Returns the new generation minus the old one. If WindowsInputSource has no Generation state
	/// the value becomes 1, so a prior value of 1 yields 0.
	/// </summary>
	private int RefreshInputGeneration()
	{
		int previous = _inputGeneration;
		int value;
		if(WindowsInputSource.TryGetState(InputStateId.Generation, out value)) _inputGeneration = value;
		else _inputGeneration = 1;
		return _inputGeneration - previous;
	}

	private static HardwareControllerMap_Game CreateHardwareMap()
	{
		// Element ids equal their index, and each name comes from Consts.keyboardKeyNames at that
		// index.
		var elementIdentifiers = new ControllerElementIdentifier[132];
		for(int i = 0; i < elementIdentifiers.Length; i++)
		{
			elementIdentifiers[i] = new ControllerElementIdentifier(i, Consts.keyboardKeyNames[i], Consts.keyboardKeyNames[i], string.Empty, ControllerElementType.Button, true);
		}
		// Build element id table
		var keyCodeToIndexMap = new int[132];
		for(int i = 0; i < 132; i++)
		{
			// Because ids equal their index, this table maps each i to i.
			keyCodeToIndexMap[i] = elementIdentifiers[i].id;
		}
		// Build HardwareButtonInfo
		var buttonInfo = new HardwareButtonInfo[132];
		for(int i = 0; i < 132; i++)
		{
			buttonInfo[i] = new HardwareButtonInfo();
		}
		// Empty axis arrays, since the keyboard exposes buttons only.
		return new HardwareControllerMap_Game("Keyboard", default(HardwareControllerMapIdentifier), elementIdentifiers, keyCodeToIndexMap, new int[0], new AxisCalibrationData[0], new AxisRange[0], new HardwareAxisInfo[0], buttonInfo, null);
	}

	/// <summary>
	/// Writes KeyCodes for one event into keys starting at index 0 and returns how many were
	/// written: 0 for an unmapped key, 2 for RMenu, otherwise 1. The buffer must hold at least two
	/// entries.
	/// </summary>
	public static int TranslateKeys(KeyboardEvent keyEvent, KeyCode[] keys)
	{
		var key = keyEvent.Key;
		switch(key)
		{
			// The generic modifiers are first resolved to a left or right key so the switches
			// below can match them.
			case Keys.ShiftKey:
				// A make code of 54 selects the right shift key; any other make code selects the
				// left one.
				if(keyEvent.MakeCode == 54)
					key = Keys.RShiftKey;
				else
					key = Keys.LShiftKey;
				break;

			case Keys.ControlKey:
				// The value 2 in ScanCodeFlags selects the right-hand key; Menu and Return below
				// use the same test.
				if(((short)keyEvent.ScanCodeFlags & 2) != 0)
					key = Keys.RControlKey;
				else
					key = Keys.LControlKey;
				break;

			case Keys.Menu:
				if(((short)keyEvent.ScanCodeFlags & 2) != 0)
					key = Keys.RMenu;
				else
					key = Keys.LMenu;
				break;
		}
		var c = 0;
		// The layout is resolved on every call, but it is re-read only when the layout handle
		// changes.
		var currentLayout = GetKeyboardLayoutID();
		UserWindowApi.MapVirtualKeyW((uint)keyEvent.Key, KeyboardLayouts.mapVirtualKeyMode);

		// Layout-dependent keys skip the fixed switch and return 0 or 1 depending on whether any
		// table maps them.
		if(IsOutlierKey(key))
		{
			KeyCode keyCode;
			// For example, key 0xDB under layout 1031 gives Backslash from that layout's table.
			if(TryKeyCodeFromKey(key, currentLayout, out keyCode)) keys[c++] = keyCode;
			return c;
		}

		switch(key)
		{
			case Keys.None: keys[c++] = KeyCode.None; break;

			case Keys.D0: keys[c++] = KeyCode.Alpha0; break;
			case Keys.D1: keys[c++] = KeyCode.Alpha1; break;
			case Keys.D2: keys[c++] = KeyCode.Alpha2; break;
			case Keys.D3: keys[c++] = KeyCode.Alpha3; break;
			case Keys.D4: keys[c++] = KeyCode.Alpha4; break;
			case Keys.D5: keys[c++] = KeyCode.Alpha5; break;
			case Keys.D6: keys[c++] = KeyCode.Alpha6; break;
			case Keys.D8: keys[c++] = KeyCode.Alpha8; break;
			case Keys.D7: keys[c++] = KeyCode.Alpha7; break;
			case Keys.D9: keys[c++] = KeyCode.Alpha9; break;

			case Keys.Back: keys[c++] = KeyCode.Backspace; break;
			
			case Keys.Tab: keys[c++] = KeyCode.Tab; break;

			case Keys.Clear: keys[c++] = KeyCode.Clear; break;
			
			case Keys.Right: keys[c++] = KeyCode.RightArrow; break;
			case Keys.Left: keys[c++] = KeyCode.LeftArrow; break;
			case Keys.Up: keys[c++] = KeyCode.UpArrow; break;
			case Keys.Down: keys[c++] = KeyCode.DownArrow; break;
			
			case Keys.Return:
				// When the flag is set, Return maps to KeypadEnter instead of Return.
				if(((short)keyEvent.ScanCodeFlags & 2) != 0)
					keys[c++] = KeyCode.KeypadEnter;
				else
					keys[c++] = KeyCode.Return;
				break;
			
			case Keys.Pause: keys[c++] = KeyCode.Pause; break;
			
			case Keys.Capital: keys[c++] = KeyCode.CapsLock; break;
			
			case Keys.Escape: keys[c++] = KeyCode.Escape; break;
			
			case Keys.Space: keys[c++] = KeyCode.Space; break;
			case Keys.Prior: keys[c++] = KeyCode.PageUp; break;
			case Keys.Next: keys[c++] = KeyCode.PageDown; break;
			case Keys.End: keys[c++] = KeyCode.End; break;
			case Keys.Home: keys[c++] = KeyCode.Home; break;

			case Keys.Print: keys[c++] = KeyCode.Print; break;
			
			case Keys.Insert: keys[c++] = KeyCode.Insert; break;
			
			case Keys.Delete: keys[c++] = KeyCode.Delete; break;
			case Keys.Help: keys[c++] = KeyCode.Help; break;

			case Keys.A: keys[c++] = KeyCode.A; break;
			case Keys.B: keys[c++] = KeyCode.B; break;
			case Keys.C: keys[c++] = KeyCode.C; break;
			case Keys.D: keys[c++] = KeyCode.D; break;
			case Keys.E: keys[c++] = KeyCode.E; break;
			case Keys.F: keys[c++] = KeyCode.F; break;
			case Keys.G: keys[c++] = KeyCode.G; break;
			case Keys.H: keys[c++] = KeyCode.H; break;
			case Keys.I: keys[c++] = KeyCode.I; break;
			case Keys.J: keys[c++] = KeyCode.J; break;
			case Keys.K: keys[c++] = KeyCode.K; break;
			case Keys.L: keys[c++] = KeyCode.L; break;
			case Keys.M: keys[c++] = KeyCode.M; break;
			case Keys.N: keys[c++] = KeyCode.N; break;
			case Keys.O: keys[c++] = KeyCode.O; break;
			case Keys.P: keys[c++] = KeyCode.P; break;
			case Keys.Q: keys[c++] = KeyCode.Q; break;
			case Keys.R: keys[c++] = KeyCode.R; break;
			case Keys.S: keys[c++] = KeyCode.S; break;
			case Keys.T: keys[c++] = KeyCode.T; break;
			case Keys.U: keys[c++] = KeyCode.U; break;
			case Keys.V: keys[c++] = KeyCode.V; break;
			case Keys.W: keys[c++] = KeyCode.W; break;
			case Keys.X: keys[c++] = KeyCode.X; break;
			case Keys.Y: keys[c++] = KeyCode.Y; break;
			case Keys.Z: keys[c++] = KeyCode.Z; break;
			
			case Keys.LWin: keys[c++] = KeyCode.LeftCommand; break;
			case Keys.RWin: keys[c++] = KeyCode.RightCommand; break;
			case Keys.Apps: keys[c++] = KeyCode.Menu; break;
			
			case Keys.NumPad0: keys[c++] = KeyCode.Keypad0; break;
			case Keys.NumPad1: keys[c++] = KeyCode.Keypad1; break;
			case Keys.NumPad2: keys[c++] = KeyCode.Keypad2; break;
			case Keys.NumPad3: keys[c++] = KeyCode.Keypad3; break;
			case Keys.NumPad4: keys[c++] = KeyCode.Keypad4; break;
			case Keys.NumPad5: keys[c++] = KeyCode.Keypad5; break;
			case Keys.NumPad6: keys[c++] = KeyCode.Keypad6; break;
			case Keys.NumPad7: keys[c++] = KeyCode.Keypad7; break;
			case Keys.NumPad8: keys[c++] = KeyCode.Keypad8; break;
			case Keys.NumPad9: keys[c++] = KeyCode.Keypad9; break;
			case Keys.Multiply: keys[c++] = KeyCode.KeypadMultiply; break;
			case Keys.Add: keys[c++] = KeyCode.KeypadPlus; break;
			
			case Keys.Subtract: keys[c++] = KeyCode.KeypadMinus; break;
			case Keys.Decimal: keys[c++] = KeyCode.KeypadPeriod; break;
			case Keys.Divide: keys[c++] = KeyCode.KeypadDivide; break;
			case Keys.F1: keys[c++] = KeyCode.F1; break;
			case Keys.F2: keys[c++] = KeyCode.F2; break;
			case Keys.F3: keys[c++] = KeyCode.F3; break;
			case Keys.F4: keys[c++] = KeyCode.F4; break;
			case Keys.F5: keys[c++] = KeyCode.F5; break;
			case Keys.F6: keys[c++] = KeyCode.F6; break;
			case Keys.F7: keys[c++] = KeyCode.F7; break;
			case Keys.F8: keys[c++] = KeyCode.F8; break;
			case Keys.F9: keys[c++] = KeyCode.F9; break;
			case Keys.F10: keys[c++] = KeyCode.F10; break;
			case Keys.F11: keys[c++] = KeyCode.F11; break;
			case Keys.F12: keys[c++] = KeyCode.F12; break;
			case Keys.F13: keys[c++] = KeyCode.F13; break;
			case Keys.F14: keys[c++] = KeyCode.F14; break;
			case Keys.F15: keys[c++] = KeyCode.F15; break;

			case Keys.NumLock: keys[c++] = KeyCode.Numlock; break;
			case Keys.Scroll: keys[c++] = KeyCode.ScrollLock; break;
			
			case Keys.LShiftKey: keys[c++] = KeyCode.LeftShift; break;
			case Keys.RShiftKey: keys[c++] = KeyCode.RightShift; break;
			case Keys.LControlKey: keys[c++] = KeyCode.LeftControl; break;
			case Keys.RControlKey: keys[c++] = KeyCode.RightControl; break;
			case Keys.LMenu: keys[c++] = KeyCode.LeftAlt; break;
			case Keys.RMenu:
				// Right Alt reports as both AltGr and RightAlt, so the count returned is 2.
				keys[c++] = KeyCode.AltGr;
				keys[c++] = KeyCode.RightAlt;
				break;
		}
		// A key with no case writes nothing and returns 0.
		return c;
	}

	unsafe private static KeyboardIdentifier GetKeyboardLayoutID()
	{
		// Handle of the layout for thread 0, compared with the cached handle to skip the name
		// lookup.
		var curr_HKL = UserWindowApi.GetKeyboardLayout(0);
		if(curr_HKL == _keyboardLayoutHandle)
		{
			//the keyboard layout didn't change
			return _cachedKeyboardIdentifier;
		}
		var correctIdentifier = KeyboardIdentifier.United_States_English;
		// Stack buffer that receives the layout name as a UTF-16 string; PtrToStringUni reads it
		// up to the terminator.
		byte* hklBytes = stackalloc byte[128];
		int intID;

		UserWindowApi.GetKeyboardLayoutNameW((IntPtr)hklBytes);
		var hex_code = Marshal.PtrToStringUni((IntPtr)hklBytes);
		
		int index;

		// The name is parsed as hexadecimal, so for example the text 00000010 gives 16. Text that
		// fails to parse, or a number with no matching enum value, leaves US English.
		if(int.TryParse(hex_code, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out intID))
		{
			index = ArrayTools.IndexOf(_keyboardIdentifierValues, intID);
			if(index >= 0)
			{
				correctIdentifier = (KeyboardIdentifier)_keyboardIdentifierValues[index];
			}
		}
		// The cache is updated even when the fallback was used, so an unknown layout is not parsed
		// again on each call.
		_keyboardLayoutHandle = curr_HKL;
		_cachedKeyboardIdentifier = correctIdentifier;
		return correctIdentifier;
	}

	private static bool TryKeyCodeFromKey(Keys key, KeyboardIdentifier keyboardIdentifier, out KeyCode keyCode)
	{
		keyCode = KeyCode.None;
		Dictionary<int, KeyCode> dic;
		// A layout with no table uses the US English table.
		if(!_layoutKeyCodes.TryGetValue((int)keyboardIdentifier, out dic)) dic = _layoutKeyCodes[UsEnglishLayoutId];
		// On a miss, TryGetValue sets keyCode to the default KeyCode value and the method returns
		// false.
		var result = dic.TryGetValue((int)key, out keyCode);
		// A second lookup in the US English table covers keys the layout's table omits. For
		// example, 0xBC under 1031 finds Comma there.
		if(result == false && keyboardIdentifier != KeyboardIdentifier.United_States_English)
		{
			dic = _layoutKeyCodes[UsEnglishLayoutId];
			result = dic.TryGetValue((int)key, out keyCode);
		}
		return result;
	}

	private static bool IsOutlierKey(Keys key)
	{
		// Linear search; repeated entries in _outlierKeys do not change the result.
		return ArrayTools.Contains<int>(_outlierKeys, (int)key);
	}

	#endregion

	#region Instance Fields

	/// <summary>
	/// One state set per enabled update loop, reached by slot index, by loop type through Get, or
	/// through Current.
	/// </summary>
	private UpdateLoopDataSet<KeyboardUpdateLoop> _updateSets;

	private HardwareControllerMap_Game _hardwareMap;

	/// <summary>
	/// True while ReInput disallows keyboard input.
	/// </summary>
	private bool _isInBackground;
	/// <summary>
	/// Last value read by RefreshInputGeneration.
	/// </summary>
	private int _inputGeneration;
	private bool _isDisposed;

	#endregion

	#region Event Handlers

	private void OnApplicationFocusChanged(bool value)
	{
		// The flag is recomputed on every focus change. Key state is cleared only when focus is
		// lost and input is now disallowed, because release events arriving in background would be
		// dropped and keys would stay down.
		_isInBackground = !ReInput.IsInputAllowed(ControllerType.Keyboard);
		if(value) return;

		if(_isInBackground) Read_all_keys();
	}

	private void OnReInputEditorPauseChanged(bool value)
	{
	}

	private void OnTimeScalePauseChanegd(bool value)
	{
		// Acts only when the FixedUpdate loop is configured, because it touches the fixed-update
		// set.
		if((ReInput.configVars.updateLoop & UpdateLoopSetting.FixedUpdate) == 0) return;

		_isInBackground = !ReInput.IsInputAllowed(ControllerType.Keyboard);
		// Only the latched presses are cleared; keys still held stay down.
		lock(_lock) { _updateSets[_updateSets.fixedUpdateSetIndex].ClearLastStates(); }
	}

	private void OnUpdateEnded(UpdateLoopType updateLoop)
	{
		// At the end of each update loop, that loop's latch is aged, at most once per frame.
		lock(_lock) { _updateSets.Get(updateLoop).Update(); }
	}

	private void Read_all_keys()
	{
		lock(_lock)
		{
			var count = _updateSets.Count;
			for(var i = 0; i < count; i++)
			{
				// Clears both current and latched state in every set.
				_updateSets[i].ClearAll();
			}
		}
	}

	#endregion
	#region Instance Initialize
	/// <summary>
	/// One lock guards all access to _updateSets from key events, data reads and ReInput callbacks.
	/// </summary>
	private readonly object _lock = new object();
	#endregion

	/// <summary>
	/// Key state for one update loop. _values says whether each of the 132 buttons is down now, and
	/// _lastBufferValues latches any up-to-down change until it is cleared. This lets a press and
	/// release between two reads still report as pressed.
	/// </summary>
	private class KeyboardUpdateLoop
	{
		readonly UpdateLoopType _updateLoop;

		bool[] _values;
		bool[] _lastBufferValues;
		uint _lastUpdateTime;
		/// <summary>
		/// Static and shared by every instance; two entries is the most TranslateKeys writes.
		/// </summary>
		static readonly KeyCode[] _keyCodeBuffer = new KeyCode[2];
		public KeyboardUpdateLoop(UpdateLoopType updateLoop)
		{
			_updateLoop = updateLoop;
			_values = new bool[132];
			_lastBufferValues = new bool[132];
		}

		public void ProcessKeys(KeyboardEvent keyEvent)
		{
			var length = TranslateKeys(keyEvent, _keyCodeBuffer);
			for(int i = 0; i < length; i++)
			{
				var keyCode = (int)_keyCodeBuffer[i];
				// Skips KeyCodes that fall outside the index table.
				if(keyCode < 0) continue;
				if(keyCode >= _keyCodeToIndexMap.Length) continue;

				var state = keyEvent.State;
				bool pressed;
				// Pressed and Held count as down; any other state counts as up.
				if(state == KeyState.Pressed || state == KeyState.Held)
				{
					pressed = true;
				}
				else
				{
					pressed = false;
				}
				var index = _keyCodeToIndexMap[keyCode];
				var lastValue = _values[index];
				_values[index] = pressed;
				// The latch is set only on an up-to-down change. For example, a press then a
				// release in one frame leaves _values false but the latch true, so the tap is
				// still reported.
				if(lastValue == false && pressed) _lastBufferValues[index] = true;
			}
		}

		public void WriteButtonValues(ControllerDataUpdater dataUpdater)
		{
			var values = dataUpdater.buttonValues;
			for(int i = 0; i < 132; i++)
			{
				// A button reads as pressed if it is down now or was pressed since the last clear.
				values[i] = _values[i] || _lastBufferValues[i];
			}
			// Clearing the latch after the write reports a quick tap for one frame only.
			ClearLastStatesOncePerFrame();
		}

		public void Update()
		{
			ClearLastStatesOncePerFrame();
		}

		private void ClearLastStatesOncePerFrame()
		{
			// Stamps the frame from ReInput.absFrame, so WriteButtonValues and Update share one
			// clear per frame.
			if(_lastUpdateTime == ReInput.absFrame) return; // only need to update once per frame
			ClearLastStates();
			_lastUpdateTime = ReInput.absFrame;
		}

		public void ClearLastStates()
		{
			// Clears without the frame check; the time-scale pause handler calls it directly.
			Array.Clear(_lastBufferValues, 0, 132);
		}

		public void ClearAll()
		{
			Array.Clear(_values, 0, 132);
			Array.Clear(_lastBufferValues, 0, 132);
		}
	}
}
