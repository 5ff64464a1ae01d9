/*
 * Turns keyboard events carrying virtual keys into per-key button states for the input system.
 * ApplyKeyEvent passes each event, under a lock, to one UpdateLoopData per configured update loop.
 * Each UpdateLoopData translates the key through TranslateKeyCodes into Unity key codes, maps
 * those to button slots via keyValueToIndex, and records held and pressed-this-frame flags.
 * UpdateInputData later copies the current loop's flags into the data updater's button array.
 * Handlers subscribed in the constructor refresh whether input is allowed and clear state on focus
 * loss, layout changes and frame ends, and Dispose removes those subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Libraries.SharpDX.Windows.Forms;
using Rewired.Utils;

/// <summary>
/// Each instance keeps its own per-loop state, but the layout cache, key tables and translation
/// buffer are static and shared by all instances.
/// </summary>
internal class KeyboardSource : IDisposable, IUnifiedKeyboardSource
{
	/// <summary>
	/// Number of button slots. CopyButtonValues, ClearStates and CreateHardwareMap each iterate
	/// exactly this many, so the data updater's buttonValues array must hold at least 132 entries.
	/// </summary>
	private const int KeyCount = 132;

	/// <summary>
	/// Bit tested in ScanCodeFlags to pick right Control, right Alt and keypad Enter over their
	/// left or main counterparts.
	/// </summary>
	private const int ExtendedKeyFlag = 2;

	/// <summary>
	/// A Shift event with this make code becomes right Shift; any other make code becomes left
	/// Shift.
	/// </summary>
	private const int RightShiftMakeCode = 54;

	/// <summary>
	/// Button state for one update loop, kept separately so each loop clears its own
	/// pressed-this-frame flags without touching the others.
	/// </summary>
	private class UpdateLoopData
	{
		private enum PressPhase
		{
			Idle = 0,
			Pressed = 1,
			Held = 2
		}

		/// <summary>
		/// Scratch output for TranslateKeyCodes, sized to MaxKeyCodesPerEvent because a right Alt
		/// event produces two codes.
		/// </summary>
		private static readonly UnityEngine.KeyCode[] KeyCodeBuffer = new UnityEngine.KeyCode[2];

		private const int MaxKeyCodesPerEvent = 2;

		private readonly UpdateLoopType _updateLoop;

		/// <summary>
		/// Current held state per button slot, indexed through keyValueToIndex.
		/// </summary>
		private bool[] _pressed;

		/// <summary>
		/// Set on an up-to-down transition and kept until the next frame clear, so a press and
		/// release that both land before CopyButtonValues still read as pressed once.
		/// </summary>
		private bool[] _pressedThisFrame;

		/// <summary>
		/// ReInput.absFrame at the last clear, used to clear the latch at most once per frame.
		/// </summary>
		private uint _lastClearFrame;

		public UpdateLoopData(UpdateLoopType updateLoop)
		{
			_updateLoop = updateLoop;
			_pressed = new bool[KeyCount];
			_pressedThisFrame = new bool[KeyCount];
		}

		/// <summary>
		/// Example: a Down event sets both _pressed and _pressedThisFrame for the slot, and a later
		/// Up in the same frame resets _pressed but leaves the latch, so the tap is still reported.
		/// A repeated Down on a key already held does not latch again, because wasPressed is
		/// already true.
		/// </summary>
		public void ProcessKey(KeyboardInputEvent keyEvent)
		{
			// Yields at most two codes, and each code updates its own slot if that code is in the
			// key list.
			int count = KeyboardSource.TranslateKeyCodes(keyEvent, KeyCodeBuffer);
			for (int i = 0; i < count; i++)
			{
				int keyValue = (int)KeyCodeBuffer[i];
				// Negative codes and codes above the highest listed key value fall outside the
				// lookup table and are ignored.
				if (keyValue < 0 || keyValue >= KeyboardSource.keyValueToIndex.Length)
				{
					continue;
				}
				// A key code that is not in the keyboard key value list maps to -1 and is skipped.
				int index = KeyboardSource.keyValueToIndex[keyValue];
				if (index < 0)
				{
					continue;
				}
				bool isPressed;
				// Only the Down and Down2 edges count as held; every other edge releases the key.
				switch (keyEvent.State)
				{
				case ButtonEdge.Down:
				case ButtonEdge.Down2:
					isPressed = true;
					break;
				default:
					isPressed = false;
					break;
				}
				bool wasPressed = _pressed[index];
				_pressed[index] = isPressed;
				if (!wasPressed && isPressed)
				{
					_pressedThisFrame[index] = true;
				}
			}
		}

		/// <summary>
		/// Reports held OR latched for every slot, then clears the latch. Copying before clearing
		/// means a tap made since the last clear is reported at least once, and the clear runs at
		/// most once per absFrame.
		/// </summary>
		public void CopyButtonValues(ControllerDataUpdater dataUpdater)
		{
			bool[] buttonValues = dataUpdater.buttonValues;
			for (int i = 0; i < KeyCount; i++)
			{
				buttonValues[i] = _pressed[i] || _pressedThisFrame[i];
			}
			ClearIfNewFrame();
		}

		/// <summary>
		/// Called from OnUpdateEnded, so latches are also cleared in frames where no copy happened.
		/// </summary>
		public void RefreshFrame()
		{
			ClearIfNewFrame();
		}

		private void ClearIfNewFrame()
		{
			// Example: if the last clear was at frame 120 and absFrame is still 120, nothing
			// happens; at 121 the latches are cleared and 121 is recorded.
			if (_lastClearFrame == ReInput.absFrame)
			{
				return;
			}
			ClearPressedThisFrame();
			_lastClearFrame = ReInput.absFrame;
		}

		public void ClearPressedThisFrame()
		{
			Array.Clear(_pressedThisFrame, 0, KeyCount);
		}

		/// <summary>
		/// Drops both held and latched state, so every key reads as released until a new Down event
		/// arrives.
		/// </summary>
		public void ClearStates()
		{
			Array.Clear(_pressed, 0, KeyCount);
			Array.Clear(_pressedThisFrame, 0, KeyCount);
		}
	}

	/// <summary>
	/// Holds one UpdateLoopData per update loop type in the setting; Current selects the one read
	/// by UpdateInputData.
	/// </summary>
	private readonly UpdateLoopDataSet<UpdateLoopData> _updateLoopData;

	private HardwareControllerMap_Game _hardwareMap;

	/// <summary>
	/// Taken around per-loop state access when applying events, copying, refreshing and clearing.
	/// </summary>
	private readonly object _lock = new object();

	/// <summary>
	/// Cached ReInput.IsInputAllowed result; while false, ApplyKeyEvent drops events. It is
	/// refreshed on construction, loop change, focus change and time-scale pause.
	/// </summary>
	private bool _inputAllowed;

	/// <summary>
	/// Last value read by RefreshLayoutVersion; a decrease in this value causes all state to be
	/// cleared.
	/// </summary>
	private int _layoutVersion;

	/// <summary>
	/// Maps a Unity key code value to a button slot, or to -1 for values not in
	/// Consts._keyboardKeyValues.
	/// </summary>
	private static readonly int[] keyValueToIndex;

	private static readonly int maxKeyValue;

	private bool _disposed;

	/// <summary>
	/// Together with currentKeyboardIdentifier, caches the last layout lookup so
	/// GetKeyboardIdentifier parses the layout name only when the handle changes.
	/// </summary>
	private static IntPtr lastLayoutHandle;

	private static WindowConstants.KeyboardIdentifier currentKeyboardIdentifier;

	/// <summary>
	/// All defined KeyboardIdentifier values, searched to validate a parsed layout number.
	/// </summary>
	private static readonly int[] keyboardIdentifierValues;

	/// <summary>
	/// Per-layout overrides from virtual key value to Unity key code; the 1033 entry is the
	/// fallback map used by TryGetLayoutKeyCode.
	/// </summary>
	private static readonly Dictionary<int, Dictionary<int, UnityEngine.KeyCode>> layoutKeyMaps;

	/// <summary>
	/// Virtual key values that are resolved through the layout maps instead of the fixed switch in
	/// TranslateKeyCodes.
	/// </summary>
	private static readonly int[] oemKeyValues;

	public InputSource Source => (InputSource)5;

	/// <summary>
	/// Built on first access and reused after that.
	/// </summary>
	public HardwareControllerMap_Game HardwareMap
	{
		get
		{
			if (_hardwareMap == null)
			{
				_hardwareMap = CreateHardwareMap();
			}
			return _hardwareMap;
		}
	}

	public int ButtonCount => KeyCount;

	static KeyboardSource()
	{
		currentKeyboardIdentifier = WindowConstants.KeyboardIdentifier.United_States_English;
		keyboardIdentifierValues = (int[])Enum.GetValues(typeof(WindowConstants.KeyboardIdentifier));
		layoutKeyMaps = new Dictionary<int, Dictionary<int, UnityEngine.KeyCode>>
		{
			{
				1033,
				new Dictionary<int, UnityEngine.KeyCode>
				{
					{
						222,
						UnityEngine.KeyCode.Quote
					},
					{
						188,
						UnityEngine.KeyCode.Comma
					},
					{
						189,
						UnityEngine.KeyCode.Minus
					},
					{
						190,
						UnityEngine.KeyCode.Period
					},
					{
						191,
						UnityEngine.KeyCode.Slash
					},
					{
						186,
						UnityEngine.KeyCode.Semicolon
					},
					{
						187,
						UnityEngine.KeyCode.Equals
					},
					{
						219,
						UnityEngine.KeyCode.LeftBracket
					},
					{
						220,
						UnityEngine.KeyCode.Backslash
					},
					{
						221,
						UnityEngine.KeyCode.RightBracket
					},
					{
						192,
						UnityEngine.KeyCode.BackQuote
					},
					{
						223,
						UnityEngine.KeyCode.BackQuote
					}
				}
			},
			{
				2057,
				new Dictionary<int, UnityEngine.KeyCode>
				{
					{
						223,
						UnityEngine.KeyCode.BackQuote
					},
					{
						192,
						UnityEngine.KeyCode.Quote
					}
				}
			},
			{
				1106,
				new Dictionary<int, UnityEngine.KeyCode>
				{
					{
						223,
						UnityEngine.KeyCode.BackQuote
					},
					{
						192,
						UnityEngine.KeyCode.Quote
					}
				}
			},
			{
				1031,
				new Dictionary<int, UnityEngine.KeyCode>
				{
					{
						219,
						UnityEngine.KeyCode.Backslash
					},
					{
						221,
						UnityEngine.KeyCode.BackQuote
					}
				}
			}
		};
		// Builds the reverse table, where entry value j of the key list gets slot j. For example,
		// key values {8, 9, 13} give a table of length 14 with 0, 1 and 2 at positions 8, 9 and 13
		// and -1 everywhere else. If a value repeats, the later slot wins.
		int[] array = Consts._keyboardKeyValues;
		maxKeyValue = 0;
		for (int i = 0; i < array.Length; i++)
		{
			if (array[i] > maxKeyValue)
			{
				maxKeyValue = array[i];
			}
		}
		keyValueToIndex = new int[maxKeyValue + 1];
		ArrayTools.Fill(keyValueToIndex, -1);
		for (int j = 0; j < array.Length; j++)
		{
			keyValueToIndex[array[j]] = j;
		}
		oemKeyValues = new int[22]
		{
			186, 191, 192, 219, 220, 221, 222, 223, 226, 226,
			254, 221, 188, 189, 219, 190, 220, 187, 191, 222,
			186, 192
		};
	}

	public KeyboardSource(UpdateLoopSetting updateLoopSetting)
	{
		// Runs first so _layoutVersion starts at the current value, giving later
		// RefreshLayoutState calls a real baseline.
		RefreshLayoutVersion();
		_updateLoopData = new UpdateLoopDataSet<UpdateLoopData>(updateLoopSetting);
		// Creates one UpdateLoopData per loop type, assigned in the order EnumConverter lists
		// them.
		using (TempListPool.TList<UpdateLoopType> tempList = TempListPool.GetTList<UpdateLoopType>(3))
		{
			List<UpdateLoopType> list = tempList.list;
			EnumConverter.ToUpdateLoopTypes(updateLoopSetting, list);
			for (int i = 0; i < list.Count; i++)
			{
				_updateLoopData[i] = new UpdateLoopData(list[i]);
			}
		}
		_inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
		// These subscriptions reference this instance until Dispose or the finalizer removes them.
		ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
		ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
		ReInput.UpdateEndedEvent += OnUpdateEnded;
		ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
	}

	/// <summary>
	/// Switches the selected loop set, then refreshes _inputAllowed.
	/// </summary>
	public void ChangeUpdateLoop(UpdateLoopType updateLoop)
	{
		_updateLoopData.SetUpdateLoop(updateLoop);
		_inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
	}

	/// <summary>
	/// Checks _inputAllowed before locking, so events that arrive while input is disallowed leave
	/// no trace. Every loop set receives the same event.
	/// </summary>
	public void ApplyKeyEvent(KeyboardInputEvent keyEvent)
	{
		if (!_inputAllowed)
		{
			return;
		}
		lock (_lock)
		{
			int count = _updateLoopData.Count;
			for (int i = 0; i < count; i++)
			{
				_updateLoopData[i].ProcessKey(keyEvent);
			}
		}
	}

	public void HandleFocusReset(bool value)
	{
		ClearAll();
	}

	/// <summary>
	/// Clears only when the value decreased. Example: a change from 3 to 2 returns -1 and clears
	/// all state, while a change from 2 to 3 returns 1 and keeps it.
	/// </summary>
	public void RefreshLayoutState(bool value)
	{
		int change = RefreshLayoutVersion();
		if (change < 0)
		{
			ClearAll();
		}
	}

	/// <summary>
	/// Returns the new value minus the previous one; when the count query fails, the version
	/// becomes 1.
	/// </summary>
	private int RefreshLayoutVersion()
	{
		int previousVersion = _layoutVersion;
		if (HidInputSource.TryGetDeviceCount(zZCCxLlCcKiBzErbFWrNFyoRZtU.HbKEsjHYIjgnERvNCKRCrcYiIcLF, out int value))
		{
			_layoutVersion = value;
		}
		else
		{
			_layoutVersion = 1;
		}
		return _layoutVersion - previousVersion;
	}

	/// <summary>
	/// Permission is refreshed on every focus change, but state is cleared only when focus is lost
	/// and input is no longer allowed, so no key stays reported as held after that.
	/// </summary>
	private void OnApplicationFocusChanged(bool hasFocus)
	{
		_inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
		if (hasFocus)
		{
			return;
		}
		if (!_inputAllowed)
		{
			ClearAll();
		}
	}

	private void OnEditorPauseChanged(bool paused)
	{
	}

	/// <summary>
	/// Acts only when bit value 2 is set in the configured update loop. It then clears just the
	/// latched presses of the set at fixedUpdateSetIndex and leaves held keys intact.
	/// </summary>
	private void OnTimeScalePauseChanged(bool paused)
	{
		if (((int)ReInput.configVars.updateLoop & 2) == 0)
		{
			return;
		}
		_inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
		lock (_lock)
		{
			_updateLoopData[_updateLoopData.fixedUpdateSetIndex].ClearPressedThisFrame();
		}
	}

	/// <summary>
	/// Refreshes only the set belonging to the loop that ended.
	/// </summary>
	private void OnUpdateEnded(UpdateLoopType updateLoop)
	{
		lock (_lock)
		{
			_updateLoopData.Get(updateLoop).RefreshFrame();
		}
	}

	private void ClearAll()
	{
		lock (_lock)
		{
			int count = _updateLoopData.Count;
			for (int i = 0; i < count; i++)
			{
				_updateLoopData[i].ClearStates();
			}
		}
	}

	/// <summary>
	/// Reads only the Current set; the other loops' state is untouched.
	/// </summary>
	public void UpdateInputData(ControllerDataUpdater dataUpdater)
	{
		lock (_lock)
		{
			_updateLoopData.Current.CopyButtonValues(dataUpdater);
		}
	}

	public void Clear()
	{
		ClearAll();
	}

	/// <summary>
	/// Each of the KeyCount buttons gets id i and its name from Consts.keyboardKeyNames. The map
	/// has no axes, so every axis array is empty.
	/// </summary>
	private static HardwareControllerMap_Game CreateHardwareMap()
	{
		ControllerElementIdentifier[] array = new ControllerElementIdentifier[KeyCount];
		for (int i = 0; i < array.Length; i++)
		{
			array[i] = new ControllerElementIdentifier(i, Consts.keyboardKeyNames[i], Consts.keyboardKeyNames[i], string.Empty, ControllerElementType.Button, true);
		}
		int[] array2 = new int[KeyCount];
		for (int j = 0; j < array2.Length; j++)
		{
			array2[j] = array[j].id;
		}
		HardwareButtonInfo[] array3 = new HardwareButtonInfo[KeyCount];
		for (int k = 0; k < KeyCount; k++)
		{
			array3[k] = new HardwareButtonInfo();
		}
		return new HardwareControllerMap_Game("Keyboard", default(HardwareControllerMapIdentifier), array, array2, new int[0], new AxisCalibrationData[0], new AxisRange[0], new HardwareAxisInfo[0], array3, null);
	}

	/// <summary>
	/// Repeated calls are harmless because Dispose4 returns early once _disposed is set.
	/// </summary>
	public void Dispose()
	{
		Dispose4(true);
		GC.SuppressFinalize(this);
	}

	~KeyboardSource()
	{
		Dispose4(false);
	}

	/// <summary>
	/// The disposing flag is not consulted, so the finalizer path also unsubscribes from the
	/// ReInput events.
	/// </summary>
	protected virtual void Dispose4(bool disposing)
	{
		if (_disposed)
		{
			return;
		}
		ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
		ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
		ReInput.UpdateEndedEvent -= OnUpdateEnded;
		ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;
		_disposed = true;
	}

	/// <summary>
	/// Writes zero, one or two codes into keyCodes and returns the count. Generic Shift, Control
	/// and Menu keys are first resolved to their left or right forms. OEM keys then go through the
	/// active layout's map, and all other keys go through the fixed switch. Example: Control with
	/// bit 2 set in ScanCodeFlags becomes RControlKey and yields RightControl with a count of 1.
	/// </summary>
	public static int TranslateKeyCodes(KeyboardInputEvent keyEvent, UnityEngine.KeyCode[] keyCodes)
	{
		Keys keys = keyEvent.Key;
		switch (keys)
		{
		case Keys.ShiftKey:
			keys = keyEvent.MakeCode == RightShiftMakeCode ? Keys.RShiftKey : Keys.LShiftKey;
			break;
		case Keys.ControlKey:
			keys = ((short)keyEvent.ScanCodeFlags & ExtendedKeyFlag) != 0 ? Keys.RControlKey : Keys.LControlKey;
			break;
		case Keys.Menu:
			keys = ((short)keyEvent.ScanCodeFlags & ExtendedKeyFlag) != 0 ? Keys.RMenu : Keys.LMenu;
			break;
		}
		int count = 0;
		WindowConstants.KeyboardIdentifier keyboardIdentifier = GetKeyboardIdentifier();
		WindowUserData.MapVirtualKeyW((uint)keyEvent.Key, WindowConstants.VirtualKeyMapType);
		// An OEM key found in neither the layout map nor the fallback map returns 0, so ProcessKey
		// updates nothing.
		if (IsOemKey(keys))
		{
			if (TryGetLayoutKeyCode(keys, keyboardIdentifier, out UnityEngine.KeyCode layoutKeyCode))
			{
				keyCodes[count++] = layoutKeyCode;
			}
			return count;
		}
		switch (keys)
		{
		case Keys.None:
			keyCodes[count++] = UnityEngine.KeyCode.None;
			break;
		case Keys.Back:
			keyCodes[count++] = UnityEngine.KeyCode.Backspace;
			break;
		case Keys.Tab:
			keyCodes[count++] = UnityEngine.KeyCode.Tab;
			break;
		case Keys.Clear:
			keyCodes[count++] = UnityEngine.KeyCode.Clear;
			break;
		case Keys.Return:
			// Return with the extended bit goes to the keypad Enter slot; without the bit it goes
			// to the main Return slot.
			keyCodes[count++] = ((short)keyEvent.ScanCodeFlags & ExtendedKeyFlag) != 0 ? UnityEngine.KeyCode.KeypadEnter : UnityEngine.KeyCode.Return;
			break;
		case Keys.Pause:
			keyCodes[count++] = UnityEngine.KeyCode.Pause;
			break;
		case Keys.Capital:
			keyCodes[count++] = UnityEngine.KeyCode.CapsLock;
			break;
		case Keys.Escape:
			keyCodes[count++] = UnityEngine.KeyCode.Escape;
			break;
		case Keys.Space:
			keyCodes[count++] = UnityEngine.KeyCode.Space;
			break;
		case Keys.Prior:
			keyCodes[count++] = UnityEngine.KeyCode.PageUp;
			break;
		case Keys.Next:
			keyCodes[count++] = UnityEngine.KeyCode.PageDown;
			break;
		case Keys.End:
			keyCodes[count++] = UnityEngine.KeyCode.End;
			break;
		case Keys.Home:
			keyCodes[count++] = UnityEngine.KeyCode.Home;
			break;
		case Keys.Left:
			keyCodes[count++] = UnityEngine.KeyCode.LeftArrow;
			break;
		case Keys.Up:
			keyCodes[count++] = UnityEngine.KeyCode.UpArrow;
			break;
		case Keys.Right:
			keyCodes[count++] = UnityEngine.KeyCode.RightArrow;
			break;
		case Keys.Down:
			keyCodes[count++] = UnityEngine.KeyCode.DownArrow;
			break;
		case Keys.Print:
			keyCodes[count++] = UnityEngine.KeyCode.Print;
			break;
		case Keys.Insert:
			keyCodes[count++] = UnityEngine.KeyCode.Insert;
			break;
		case Keys.Delete:
			keyCodes[count++] = UnityEngine.KeyCode.Delete;
			break;
		case Keys.Help:
			keyCodes[count++] = UnityEngine.KeyCode.Help;
			break;
		case Keys.D0:
			keyCodes[count++] = UnityEngine.KeyCode.Alpha0;
			break;
		case Keys.D1:
			keyCodes[count++] = UnityEngine.KeyCode.Alpha1;
			break;
		case Keys.D2:
			keyCodes[count++] = UnityEngine.KeyCode.Alpha2;
			break;
		case Keys.D3:
			keyCodes[count++] = UnityEngine.KeyCode.Alpha3;
			break;
		case Keys.D4:
			keyCodes[count++] = UnityEngine.KeyCode.Alpha4;
			break;
		case Keys.D5:
			keyCodes[count++] = UnityEngine.KeyCode.Alpha5;
			break;
		case Keys.D6:
			keyCodes[count++] = UnityEngine.KeyCode.Alpha6;
			break;
		case Keys.D7:
			keyCodes[count++] = UnityEngine.KeyCode.Alpha7;
			break;
		case Keys.D8:
			keyCodes[count++] = UnityEngine.KeyCode.Alpha8;
			break;
		case Keys.D9:
			keyCodes[count++] = UnityEngine.KeyCode.Alpha9;
			break;
		case Keys.A:
			keyCodes[count++] = UnityEngine.KeyCode.A;
			break;
		case Keys.B:
			keyCodes[count++] = UnityEngine.KeyCode.B;
			break;
		case Keys.C:
			keyCodes[count++] = UnityEngine.KeyCode.C;
			break;
		case Keys.D:
			keyCodes[count++] = UnityEngine.KeyCode.D;
			break;
		case Keys.E:
			keyCodes[count++] = UnityEngine.KeyCode.E;
			break;
		case Keys.F:
			keyCodes[count++] = UnityEngine.KeyCode.F;
			break;
		case Keys.G:
			keyCodes[count++] = UnityEngine.KeyCode.G;
			break;
		case Keys.H:
			keyCodes[count++] = UnityEngine.KeyCode.H;
			break;
		case Keys.I:
			keyCodes[count++] = UnityEngine.KeyCode.I;
			break;
		case Keys.J:
			keyCodes[count++] = UnityEngine.KeyCode.J;
			break;
		case Keys.K:
			keyCodes[count++] = UnityEngine.KeyCode.K;
			break;
		case Keys.L:
			keyCodes[count++] = UnityEngine.KeyCode.L;
			break;
		case Keys.M:
			keyCodes[count++] = UnityEngine.KeyCode.M;
			break;
		case Keys.N:
			keyCodes[count++] = UnityEngine.KeyCode.N;
			break;
		case Keys.O:
			keyCodes[count++] = UnityEngine.KeyCode.O;
			break;
		case Keys.P:
			keyCodes[count++] = UnityEngine.KeyCode.P;
			break;
		case Keys.Q:
			keyCodes[count++] = UnityEngine.KeyCode.Q;
			break;
		case Keys.R:
			keyCodes[count++] = UnityEngine.KeyCode.R;
			break;
		case Keys.S:
			keyCodes[count++] = UnityEngine.KeyCode.S;
			break;
		case Keys.T:
			keyCodes[count++] = UnityEngine.KeyCode.T;
			break;
		case Keys.U:
			keyCodes[count++] = UnityEngine.KeyCode.U;
			break;
		case Keys.V:
			keyCodes[count++] = UnityEngine.KeyCode.V;
			break;
		case Keys.W:
			keyCodes[count++] = UnityEngine.KeyCode.W;
			break;
		case Keys.X:
			keyCodes[count++] = UnityEngine.KeyCode.X;
			break;
		case Keys.Y:
			keyCodes[count++] = UnityEngine.KeyCode.Y;
			break;
		case Keys.Z:
			keyCodes[count++] = UnityEngine.KeyCode.Z;
			break;
		case Keys.LWin:
			keyCodes[count++] = UnityEngine.KeyCode.LeftCommand;
			break;
		case Keys.RWin:
			keyCodes[count++] = UnityEngine.KeyCode.RightCommand;
			break;
		case Keys.Apps:
			keyCodes[count++] = UnityEngine.KeyCode.Menu;
			break;
		case Keys.NumPad0:
			keyCodes[count++] = UnityEngine.KeyCode.Keypad0;
			break;
		case Keys.NumPad1:
			keyCodes[count++] = UnityEngine.KeyCode.Keypad1;
			break;
		case Keys.NumPad2:
			keyCodes[count++] = UnityEngine.KeyCode.Keypad2;
			break;
		case Keys.NumPad3:
			keyCodes[count++] = UnityEngine.KeyCode.Keypad3;
			break;
		case Keys.NumPad4:
			keyCodes[count++] = UnityEngine.KeyCode.Keypad4;
			break;
		case Keys.NumPad5:
			keyCodes[count++] = UnityEngine.KeyCode.Keypad5;
			break;
		case Keys.NumPad6:
			keyCodes[count++] = UnityEngine.KeyCode.Keypad6;
			break;
		case Keys.NumPad7:
			keyCodes[count++] = UnityEngine.KeyCode.Keypad7;
			break;
		case Keys.NumPad8:
			keyCodes[count++] = UnityEngine.KeyCode.Keypad8;
			break;
		case Keys.NumPad9:
			keyCodes[count++] = UnityEngine.KeyCode.Keypad9;
			break;
		case Keys.Multiply:
			keyCodes[count++] = UnityEngine.KeyCode.KeypadMultiply;
			break;
		case Keys.Add:
			keyCodes[count++] = UnityEngine.KeyCode.KeypadPlus;
			break;
		case Keys.Subtract:
			keyCodes[count++] = UnityEngine.KeyCode.KeypadMinus;
			break;
		case Keys.Decimal:
			keyCodes[count++] = UnityEngine.KeyCode.KeypadPeriod;
			break;
		case Keys.Divide:
			keyCodes[count++] = UnityEngine.KeyCode.KeypadDivide;
			break;
		case Keys.F1:
			keyCodes[count++] = UnityEngine.KeyCode.F1;
			break;
		case Keys.F2:
			keyCodes[count++] = UnityEngine.KeyCode.F2;
			break;
		case Keys.F3:
			keyCodes[count++] = UnityEngine.KeyCode.F3;
			break;
		case Keys.F4:
			keyCodes[count++] = UnityEngine.KeyCode.F4;
			break;
		case Keys.F5:
			keyCodes[count++] = UnityEngine.KeyCode.F5;
			break;
		case Keys.F6:
			keyCodes[count++] = UnityEngine.KeyCode.F6;
			break;
		case Keys.F7:
			keyCodes[count++] = UnityEngine.KeyCode.F7;
			break;
		case Keys.F8:
			keyCodes[count++] = UnityEngine.KeyCode.F8;
			break;
		case Keys.F9:
			keyCodes[count++] = UnityEngine.KeyCode.F9;
			break;
		case Keys.F10:
			keyCodes[count++] = UnityEngine.KeyCode.F10;
			break;
		case Keys.F11:
			keyCodes[count++] = UnityEngine.KeyCode.F11;
			break;
		case Keys.F12:
			keyCodes[count++] = UnityEngine.KeyCode.F12;
			break;
		case Keys.F13:
			keyCodes[count++] = UnityEngine.KeyCode.F13;
			break;
		case Keys.F14:
			keyCodes[count++] = UnityEngine.KeyCode.F14;
			break;
		case Keys.F15:
			keyCodes[count++] = UnityEngine.KeyCode.F15;
			break;
		case Keys.NumLock:
			keyCodes[count++] = UnityEngine.KeyCode.Numlock;
			break;
		case Keys.Scroll:
			keyCodes[count++] = UnityEngine.KeyCode.ScrollLock;
			break;
		case Keys.LShiftKey:
			keyCodes[count++] = UnityEngine.KeyCode.LeftShift;
			break;
		case Keys.RShiftKey:
			keyCodes[count++] = UnityEngine.KeyCode.RightShift;
			break;
		case Keys.LControlKey:
			keyCodes[count++] = UnityEngine.KeyCode.LeftControl;
			break;
		case Keys.RControlKey:
			keyCodes[count++] = UnityEngine.KeyCode.RightControl;
			break;
		case Keys.LMenu:
			keyCodes[count++] = UnityEngine.KeyCode.LeftAlt;
			break;
		case Keys.RMenu:
			// Reports two codes, filling the whole two-element buffer, so any caller's array must
			// hold at least two entries.
			keyCodes[count++] = UnityEngine.KeyCode.AltGr;
			keyCodes[count++] = UnityEngine.KeyCode.RightAlt;
			break;
		}
		return count;
	}

	/// <summary>
	/// Returns the cached identifier while the layout handle is unchanged. Otherwise it reads the
	/// layout name into a 128-byte stack buffer and parses it as hexadecimal. The result is kept
	/// only if it equals a defined KeyboardIdentifier value; any failure gives
	/// United_States_English. For example, the name "00000407" parses to 1031.
	/// </summary>
	private static unsafe WindowConstants.KeyboardIdentifier GetKeyboardIdentifier()
	{
		IntPtr layoutHandle = WindowUserData.GetKeyboardLayout(0);
		if (layoutHandle == lastLayoutHandle)
		{
			return currentKeyboardIdentifier;
		}
		WindowConstants.KeyboardIdentifier keyboardIdentifier = WindowConstants.KeyboardIdentifier.United_States_English;
		byte* buffer = stackalloc byte[128];
		WindowUserData.GetKeyboardLayoutName((IntPtr)buffer);
		string text = Marshal.PtrToStringUni((IntPtr)buffer);
		if (int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int result))
		{
			int index = ArrayTools.IndexOf(keyboardIdentifierValues, result);
			if (index >= 0)
			{
				keyboardIdentifier = (WindowConstants.KeyboardIdentifier)keyboardIdentifierValues[index];
			}
		}
		lastLayoutHandle = layoutHandle;
		currentKeyboardIdentifier = keyboardIdentifier;
		return keyboardIdentifier;
	}

	/// <summary>
	/// Uses the identifier's own map, or the 1033 map if the identifier has none. On a miss, it
	/// retries in the 1033 map unless the identifier is United_States_English. Example: for an
	/// identifier with value 1031, key 219 finds Backslash in that layout's map, while key 222
	/// misses there and resolves to Quote from the 1033 map.
	/// </summary>
	private static bool TryGetLayoutKeyCode(Keys key, WindowConstants.KeyboardIdentifier keyboardIdentifier, out UnityEngine.KeyCode keyCode)
	{
		keyCode = UnityEngine.KeyCode.None;
		Dictionary<int, UnityEngine.KeyCode> value;
		if (!layoutKeyMaps.TryGetValue((int)keyboardIdentifier, out value))
		{
			value = layoutKeyMaps[1033];
		}
		bool flag = value.TryGetValue((int)key, out keyCode);
		if (!flag && keyboardIdentifier != WindowConstants.KeyboardIdentifier.United_States_English)
		{
			value = layoutKeyMaps[1033];
			flag = value.TryGetValue((int)key, out keyCode);
		}
		return flag;
	}

	/// <summary>
	/// Linear scan of oemKeyValues on every translated event.
	/// </summary>
	private static bool IsOemKey(Keys key)
	{
		return ArrayTools.Contains(oemKeyValues, (int)key);
	}
}
