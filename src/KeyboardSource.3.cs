/*
 * Turns Windows keyboard state into per-update-loop button values for a 132-button keyboard
 * controller. Key events come either from PollRawKeys, which compares a full virtual-key snapshot
 * with the last known states and builds an event for each key that changed, or from outside
 * callers of ProcessKeyEvent. ProcessKeyEvent resolves generic Shift, Control and Alt to one side,
 * then hands the event to every LoopKeyState. Each LoopKeyState maps the event to Unity KeyCodes
 * through FillKeyCodes, where OEM keys depend on the active keyboard layout, and keeps held and
 * pressed flags. UpdateInputData copies the current loop's flags out; focus, pause and
 * device-count events clear them, and syncRoot serializes all of these paths.
 */
using System.Collections.Generic;
using Rewired;
using Rewired.Config;
using Rewired.Interfaces;
using Rewired.Data.Mapping;
using Rewired.Libraries.SharpDX.RawInput;
using Rewired.Libraries.SharpDX.Windows.Forms;
using Rewired.Utils;
using UnityEngine;

/// <summary>
/// The constructor subscribes four ReInput events, and Dispose or the finalizer removes them. The
/// lookup tables built by the static constructor are shared by every instance.
/// </summary>
internal class KeyboardSource : System.IDisposable, IUnifiedKeyboardSource {
	//=========================================================================================
	//	CONSTANTS
	//=========================================================================================

	private const int MAX_VIRTUAL_KEYS = 256;

	private const int KEYBOARD_BUTTON_COUNT = 132; // number of keyboard buttons in the hardware map

	private const int VK_LSHIFT = 0xA0;
	private const int VK_RSHIFT = 0xA1;

	//=========================================================================================
	//	PRIVATE/PROTECTED
	//=========================================================================================
		
	private Rewired.UpdateLoopDataSet<LoopKeyState> updateLoopData;
	/// <summary>
	/// Built on the first read of HardwareMap and reused after that.
	/// </summary>
	private HardwareControllerMap_Game hardwareMap;
	/// <summary>
	/// When false, ProcessKeyEvent drops every event. It is re-read from ReInput in PollRawKeys, on
	/// focus changes and on time-scale pause changes.
	/// </summary>
	private bool inputAllowed;

	private readonly object syncRoot = new object();

	/// <summary>
	/// Starts at 0, so the first UpdateKeyboardCount call from the constructor returns the full
	/// device count as its change.
	/// </summary>
	private int keyboardCount;

	/// <summary>
	/// Virtual-key values that IsOemKey routes to the layout-dependent lookup instead of the fixed
	/// switch in FillKeyCodes.
	/// </summary>
	private static readonly int[] oemKeyValues = {186, 191, 192, 219, 220, 221, 222, 223, 226, 226, 254, 221, 188, 189, 219, 190, 220, 187, 191, 222, 186, 192};

	/// <summary>
	/// Maps a KeyCode integer to its position in Consts._keyboardKeyValues, or to -1 where no
	/// position exists. That position is also the button index used by LoopKeyState.
	/// </summary>
	private static readonly int[] keyValueToIndex;

	private static readonly int maxKeyValue;

	private bool disposed;

	/// <summary>
	/// Together with lastKeyboardIdentifier, caches the identifier for the last seen layout handle,
	/// so the layout name is only read again when the handle changes.
	/// </summary>
	private static System.IntPtr lastKeyboardLayout;

	private static WindowHandleValues.KeyboardIdentifier lastKeyboardIdentifier;

	/// <summary>
	/// Every defined value of the identifier enum; a parsed layout id is searched for here.
	/// </summary>
	private static readonly int[] keyboardIdentifierValues;

	/// <summary>
	/// Keyed by layout identifier, with inner maps from a virtual-key value to a KeyCode. The 1033
	/// entry is the fallback in TryGetOemKeyCode, so it must stay present.
	/// </summary>
	private static Dictionary<int, Dictionary<int, KeyCode>> oemKeyMaps;

	static KeyboardSource() {
		lastKeyboardIdentifier = WindowHandleValues.KeyboardIdentifier.United_States_English;
		keyboardIdentifierValues = (int[])System.Enum.GetValues(typeof(WindowHandleValues.KeyboardIdentifier));

		var maps = new Dictionary<int, Dictionary<int, KeyCode>>();

		// 1033 = US English

		maps.Add(1033, new Dictionary<int, KeyCode>()
				{
					{ 222, KeyCode.Quote },
					{ 188, KeyCode.Comma },
					{ 189, KeyCode.Minus },
					{ 190, KeyCode.Period },
					{ 191, KeyCode.Slash },
					{ 186, KeyCode.Semicolon },
					{ 187, KeyCode.Equals },
					{ 219, KeyCode.LeftBracket },
					{ 220, KeyCode.Backslash },
					{ 221, KeyCode.RightBracket },
					{ 192, KeyCode.BackQuote },
					{ 223, KeyCode.BackQuote },
				});

		// 2057 = English (United Kingdom)

		maps.Add(2057, new Dictionary<int, KeyCode>()
				{
					{ 223, KeyCode.BackQuote },
					{ 192, KeyCode.Quote }
				});

		// 1106 = Welsh (United Kingdom)

		maps.Add(1106, new Dictionary<int, KeyCode>()
				{
					{ 223, KeyCode.BackQuote },
					{ 192, KeyCode.Quote }
				});

		// 1031 = German (Germany)

		maps.Add(1031, new Dictionary<int, KeyCode>()
				{
					{ 219, KeyCode.Backslash },
					{ 221, KeyCode.BackQuote }
				});

		oemKeyMaps = maps;

		// Example: if the values are {8, 9, 13}, maxKeyValue becomes 13, the table gets 14 slots
		// filled with -1, and then slot 8 = 0, slot 9 = 1 and slot 13 = 2.
		int[] values = Rewired.Consts._keyboardKeyValues;
		int count = values.Length;

		int i = 0;
		for( int j = 0; j < count; j++ ) {
			// maxKeyValue starts at its default of 0, so values of 0 or below never raise it.
			if( values[j] <= maxKeyValue ) continue;
			maxKeyValue = values[j];
		}
		keyValueToIndex = new int[maxKeyValue + 1];
		// The -1 fill marks KeyCode values that have no button position.
		ArrayTools.Fill(keyValueToIndex, -1);

		while( i < count ) {
			keyValueToIndex[values[i]] = i;
			i++;
		}
	}

	/// <summary>
	/// Indexed by virtual-key value, with the same size as the poll snapshot. ProcessKeyEvent
	/// writes it and PollRawKeys compares against it, so a poll only emits events for keys whose
	/// state changed.
	/// </summary>
	private bool[] keyDownStates = new bool[256];

	/// <summary>
	/// One event object reused for every event that polling builds. ProcessKeyEvent may overwrite
	/// its Key while handling it.
	/// </summary>
	private readonly KeyboardEventQueue reusableEvent = new KeyboardEventQueue();
	
	//=========================================================================================
	//	CONSTRUCTOR
	//=========================================================================================

	public KeyboardSource(UpdateLoopSetting updateLoopSetting) {
		UpdateKeyboardCount();

		// One LoopKeyState is made per update loop in the setting, at the same index order as the
		// converted loop list.
		updateLoopData = new Rewired.UpdateLoopDataSet<LoopKeyState>(updateLoopSetting);

		using(var tempList = TempListPool.GetTList<Rewired.UpdateLoopType>(3))
		{
			var updateLoops = tempList.list;
			EnumConverter.ToUpdateLoopTypes(updateLoopSetting, updateLoops);
			for(int i = 0; i < updateLoops.Count; i++)
			{
				updateLoopData[i] = new LoopKeyState(updateLoops[i]);
			}
		}

		// Reads the allowed flag once at construction, so events that arrive before the first poll
		// are already filtered.
		inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);

		// Each handler added here is removed in DisposeInternal.
		ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
		ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
		ReInput.UpdateEndedEvent += OnUpdateEnded;
		ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
	}

	/// <summary>
	/// Reads the whole virtual-key table and sends a KeyFirst or KeyUp event for each key whose
	/// down bit differs from keyDownStates. Any exception during the read is swallowed, so a failed
	/// poll produces no events.
	/// </summary>
	public void PollRawKeys(Rewired.UpdateLoopType updateLoop) {
		updateLoopData.SetUpdateLoop(updateLoop);
		inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);

		unsafe {
			lock(syncRoot) {
				try {
					// One byte per virtual key, filled by GetKeyboardState.
					byte* keyStates = stackalloc byte[MAX_VIRTUAL_KEYS];
					if(WindowLongAccess.GetKeyboardState((System.IntPtr)keyStates)) {
						for(int i = 0; i < MAX_VIRTUAL_KEYS; i++) {
							switch((Keys)i) {
								case Keys.LButton:
								case Keys.RButton:
								case Keys.MButton:
								case Keys.XButton1:
								case Keys.XButton2:
								case Keys.ShiftKey:
								case Keys.ControlKey:
								case Keys.Menu:
									continue; // mouse buttons and generic modifiers are skipped
							}

							// The high bit of each byte marks the key as down.
							bool isDown = (keyStates[i] & 0x80) != 0;
							if(isDown == keyDownStates[i]) continue; // keep going until we get a mismatch

							// MakeCode is 0 and no E0 flag is set, so in polled input Return
							// always maps to KeyCode.Return. Generic Shift, Control and Alt are
							// skipped above, so their side-specific keys are read directly.
							reusableEvent.Clear();
							reusableEvent.Timestamp = ReInput.realTime;
							reusableEvent.DeviceHandle = System.IntPtr.Zero;
							reusableEvent.Key = (Keys)i;
							reusableEvent.MakeCode = 0;
							reusableEvent.ScanCodeFlags = isDown ? ScanCodeFlags.Make : ScanCodeFlags.Break;
							reusableEvent.State = isDown ? KeyState.KeyFirst : KeyState.KeyUp;
							reusableEvent.ExtraInformation = 0;
							// ProcessKeyEvent takes syncRoot again; C# lock is re-entrant on the
							// same thread, so this nested call does not block.
							ProcessKeyEvent(reusableEvent);
						}
					}
				} catch {}
			}
		}
	}

	/// <summary>
	/// Filters on inputAllowed, turns a generic modifier into a left or right key, updates
	/// keyDownStates, and then records the event in every loop.
	/// </summary>
	public void ProcessKeyEvent(KeyboardEventQueue keyEvent) {
		if(!inputAllowed) return;

		switch(keyEvent.Key) {
			case Keys.ShiftKey: {
				// resolve the side of a generic shift key from its scan code
				keyEvent.Key = (Keys)(int)WindowLongAccess.MapVirtualKey((uint)keyEvent.MakeCode, WindowHandleValues.wLxGlYHBBjibZkZOGeNzbJnMFKV);
				// A side-specific result goes straight to recording; otherwise the side is worked
				// out from the two key-state queries below.
				if(keyEvent.Key == Keys.LShiftKey || keyEvent.Key == Keys.RShiftKey) break;

				var state = keyEvent.State;
				// KeyFirst, SystemKeyDown and KeyLast count as down in this branch.
				bool down = state == KeyState.KeyFirst || state == KeyState.SystemKeyDown || state == KeyState.KeyLast;

				// Bit 0x8000 of each result is tested for the left and right shift virtual keys.
				bool lshiftDown = (WindowLongAccess.kOLdOtmezVCRTgYDEkGvXsuhIbB(VK_LSHIFT) & 0x8000) != 0;
				bool rshiftDown = (WindowLongAccess.kOLdOtmezVCRTgYDEkGvXsuhIbB(VK_RSHIFT) & 0x8000) != 0;

				// For a down event, one event is recorded for each side whose second query has bit
				// 0x8000 set. These calls carry a side-specific Key, so they skip this switch. If
				// neither side is set, nothing is recorded.
				if(down) {
					bool lshiftAsyncDown = (WindowLongAccess.BixwzjnmLHkiSoEGqBXxuVRrpwA(VK_LSHIFT) & 0x8000) != 0;
					bool rshiftAsyncDown = (WindowLongAccess.BixwzjnmLHkiSoEGqBXxuVRrpwA(VK_RSHIFT) & 0x8000) != 0;

					if(lshiftAsyncDown) {
						keyEvent.Key = Keys.LShiftKey;
						ProcessKeyEvent(keyEvent);
					}
					if(rshiftAsyncDown) {
						keyEvent.Key = Keys.RShiftKey;
						ProcessKeyEvent(keyEvent);
					}
					return;
				}

				// An up event while both sides still report the bit is dropped.
				if(lshiftDown && rshiftDown) return;

				// If exactly one side reports the bit, the event is recorded under that side's key
				// with its original state.
				if(lshiftDown) {
					keyEvent.Key = Keys.LShiftKey;
					break;
				}

				if(rshiftDown) {
					keyEvent.Key = Keys.RShiftKey;
					break;
				}

				// neither side is down: release both
				keyEvent.Key = Keys.LShiftKey;
				ProcessKeyEvent(keyEvent);
				keyEvent.Key = Keys.RShiftKey;
				ProcessKeyEvent(keyEvent);
				return;
			}
			// The event is dropped unless the scan code maps to a left or right Control key. The
			// E0 flag then picks the side.
			case Keys.ControlKey: {
				var mapped = (Keys)(int)WindowLongAccess.MapVirtualKey((uint)keyEvent.MakeCode, WindowHandleValues.wLxGlYHBBjibZkZOGeNzbJnMFKV);
				if(mapped != Keys.LControlKey && mapped != Keys.RControlKey) return;
				keyEvent.Key = (keyEvent.ScanCodeFlags & ScanCodeFlags.E0) != 0 ? Keys.RControlKey : Keys.LControlKey;
				break;
			}
			case Keys.Menu: {
				// Alt is not checked against the scan code. The E0 flag alone picks right or left.
				keyEvent.Key = (keyEvent.ScanCodeFlags & ScanCodeFlags.E0) != 0 ? Keys.RMenu : Keys.LMenu;
				break;
			}
		}

		lock(syncRoot) {
			var keyState = keyEvent.State;

			// KeyFirst and SystemKeyDown mark the key down; every other state marks it up.
			switch(keyState) {
				case KeyState.KeyFirst: {
					keyDownStates[(int)keyEvent.Key] = true;
					break;
				}
				case KeyState.SystemKeyDown: {
					keyDownStates[(int)keyEvent.Key] = true;
					break;
				}
				default: {
					keyDownStates[(int)keyEvent.Key] = false;
					break;
				}
			}

			// The same event goes to each loop, so every loop keeps its own held and pressed
			// flags.
			int count = updateLoopData.Count;
			for(int i = 0; i < count; i++) {
				updateLoopData[i].RecordKeyEvent(keyEvent);
			}
		}
	}

	/// <summary>
	/// Any pause change drops all held and pending key flags in every loop.
	/// </summary>
	public void OnPauseChanged(bool value) {
		ClearAllInputBuffers();
	}

	/// <summary>
	/// Buffers are cleared only when keyboards were removed. Example: a count that goes from 2 to 1
	/// returns -1 and clears them; a count that goes from 1 to 2 returns +1 and leaves them.
	/// </summary>
	public void OnDevicesChanged(bool value) {
		int change = UpdateKeyboardCount();
		if(change < 0) {
			ClearAllInputBuffers();
		}
	}

	/// <summary>
	/// Returns the new count minus the previous one. If the device count cannot be read, one
	/// keyboard is assumed.
	/// </summary>
	private int UpdateKeyboardCount() {
		int first = keyboardCount;
		int count;
		if(RawInputJoystickSource.TryGetDeviceCount(RawInputDeviceInfo.bJBOtXRoXGifEcxIkBHhQeSVAWhb, out count)) {
			keyboardCount = count;
		} else {
			keyboardCount = 1;
		}
		return keyboardCount - first;
	}

	private void OnApplicationFocusChanged(bool focused) {
		// When focus is lost and input is not allowed in the background, all keys are released.

		inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);

		// Gaining focus only refreshes the flag; buffers are cleared only on focus loss while
		// input is disallowed.
		if(focused) return;

		if(!inputAllowed) {
			ClearAllInputBuffers();
		}
	}

	private void OnEditorPauseChanged(bool paused) { }

	/// <summary>
	/// Does nothing unless FixedUpdate is part of the configured loops. Otherwise it clears the
	/// latched presses of the fixed-update set, so a press latched before the pause change is not
	/// reported afterwards.
	/// </summary>
	private void OnTimeScalePauseChanged(bool paused) {
		if((ReInput.configVars.updateLoop & UpdateLoopSetting.FixedUpdate) == 0)
		{
			return;
		}

		inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
		lock(syncRoot) {
			// clear pending presses of the FixedUpdate data
			updateLoopData[updateLoopData.fixedUpdateSetIndex].ClearPendingPresses();
		}
	}

	/// <summary>
	/// Ends a frame for that loop by clearing pending presses, at most once per absolute frame.
	/// </summary>
	private void OnUpdateEnded(Rewired.UpdateLoopType updateLoop) {
		lock(syncRoot) {
			updateLoopData.Get(updateLoop).Refresh();
		}
	}

	/// <summary>
	/// Clears both held and pending flags. keyDownStates is left unchanged, so a key held during
	/// the clear reads as up until its next down event arrives.
	/// </summary>
	private void ClearAllInputBuffers() {
		lock(syncRoot) { // lock against ProcessKeyEvent
			int count = updateLoopData.Count;
			for(int i = 0; i < count; i++) {
				updateLoopData[i].ClearAll();
			}
		}
	}

	//=========================================================================================
	//	PUBLIC
	//=========================================================================================
	
	//=========================================================================================
	//	INTERFACES
	//=========================================================================================
	
	#region IUnifiedKeyboardSource

	public InputSource SourceType { get { return (InputSource)5; } }

	/// <summary>
	/// Built once per instance on first access, then reused.
	/// </summary>
	public HardwareControllerMap_Game HardwareMap {
		get {
			if(hardwareMap == null) {
				hardwareMap = BuildHardwareMap();
			}
			return hardwareMap;
		}
	}

	public int ButtonCount {
		get {
			return KEYBOARD_BUTTON_COUNT;
		}
	}

	public Controller.Extension ControllerExtension {
		get {
			return null; // no extensions
		}
	}
	#endregion

	/// <summary>
	/// Copies the current loop's flags into the updater. The write also clears pending presses once
	/// per frame, so a short tap is reported for a single read.
	/// </summary>
	public void UpdateInputData(Rewired.ControllerDataUpdater dataUpdater) {
		lock(syncRoot) updateLoopData.Current.WriteButtonValues((Rewired.ControllerDataUpdater)dataUpdater);
	}

	/// <summary>
	/// Same effect as a pause change: every loop loses its held and pending flags.
	/// </summary>
	public void Clear() {
		ClearAllInputBuffers();
	}

	//=========================================================================================
	//	METHODS
	//=========================================================================================

	private static HardwareControllerMap_Game BuildHardwareMap() {
		// Builds a button-only map: 132 buttons, each with id equal to its index and named from
		// Consts.keyboardKeyNames at that index.
		int i = 0;
		var buttonIdentifiers = new ControllerElementIdentifier[KEYBOARD_BUTTON_COUNT];
		while(i < buttonIdentifiers.Length) {
			buttonIdentifiers[i] = new ControllerElementIdentifier(i, Consts.keyboardKeyNames[i], Consts.keyboardKeyNames[i], string.Empty, ControllerElementType.Button, true);
			i++;
		}

		var buttonNativeCodes = new int[KEYBOARD_BUTTON_COUNT];
		int j = 0;
		while(j < KEYBOARD_BUTTON_COUNT) {
			// The native code of each button is its id, which is its index.
			buttonNativeCodes[j] = buttonIdentifiers[j].id;
			j++;
		}

		var buttons = new HardwareButtonInfo[KEYBOARD_BUTTON_COUNT];
		int k = 0;
		while(k < KEYBOARD_BUTTON_COUNT) {
			buttons[k] = new HardwareButtonInfo();
			k++;
		}

		// Empty arrays are passed for every axis argument, so the map describes no axes.
		var mapping = new HardwareControllerMap_Game(
			"Keyboard",
			new HardwareControllerMapIdentifier(),
			buttonIdentifiers,
			buttonNativeCodes,
			new int[0],
			new AxisCalibrationData[0],
			new AxisRange[0],
			new HardwareAxisInfo[0],
			buttons,
			null
		);

		return mapping;
	}

	/// <summary>
	/// Runs the unsubscribe work once and stops the finalizer from running it again.
	/// </summary>
	public void Dispose() {
		DisposeInternal(true);
		System.GC.SuppressFinalize(this);
	}

    ~KeyboardSource() {
        DisposeInternal( false );
    }

	/// <summary>
	/// The disposed flag makes any later call, from Dispose or the finalizer, do nothing.
	/// </summary>
	protected virtual void DisposeInternal(bool disposing) {
		if(disposed) return;

		ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
		ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
		ReInput.UpdateEndedEvent -= OnUpdateEnded;
		ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;

		disposed = true;
	}

	/// <summary>
	/// Writes the Unity KeyCodes for one event into keyCodes and returns how many it wrote: 0, 1 or
	/// 2. The array must hold at least two entries, because right Alt writes two.
	/// </summary>
	public static int FillKeyCodes(KeyboardEventQueue keyEvent, KeyCode[] keyCodes) {
		Keys keyCode = keyEvent.Key;

		int count = 0;
		// Called for every event; the result comes from the cache unless the layout handle has
		// changed.
		var identifier = GetKeyboardIdentifier();
		WindowLongAccess.MapVirtualKey((uint)keyEvent.Key, WindowHandleValues.vTtdRZgTWJMpYlbVSDGprkhVLHRS);

		if(IsOemKey(keyCode)) {
			// OEM keys depend on the keyboard layout
			KeyCode oemKeyCode;
			// OEM keys yield one code or none, depending on whether a layout map has the key.
			if(TryGetOemKeyCode(keyCode, identifier, out oemKeyCode)) {
				keyCodes[count++] = oemKeyCode;
			}
			return count;
		}

		// Keys with no case here leave count at 0, so the caller records nothing for them.
		switch(keyCode) {
			case Keys.None: keyCodes[count++] = KeyCode.None; break;

			case Keys.Back: keyCodes[count++] = KeyCode.Backspace; break;
			case Keys.Tab: keyCodes[count++] = KeyCode.Tab; break;
			case Keys.Clear: keyCodes[count++] = KeyCode.Clear; break;
			case Keys.Return: {
				// the extended flag marks the keypad enter key
				keyCodes[count++] = (keyEvent.ScanCodeFlags & ScanCodeFlags.E0) != 0 ? KeyCode.KeypadEnter : KeyCode.Return;
				break;
			}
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
			case Keys.RMenu: {
				// right alt also reports AltGr
				keyCodes[count++] = KeyCode.AltGr;
				// Right Alt is the only key that yields two codes. Both are updated from the same
				// event.
				keyCodes[count++] = KeyCode.RightAlt;
				break;
			}
		}

		return count;
	}

	/// <summary>
	/// Reads the current layout handle and, on a change, parses the layout name into an identifier.
	/// The result is cached in static fields.
	/// </summary>
	private static WindowHandleValues.KeyboardIdentifier GetKeyboardIdentifier() {
		unsafe {
			System.IntPtr hkl = WindowLongAccess.GetKeyboardLayout(0);
			if(hkl == lastKeyboardLayout) return lastKeyboardIdentifier;
			var identifier = WindowHandleValues.KeyboardIdentifier.United_States_English;
			// A 128-byte stack buffer for the layout name, read back as a UTF-16 string.
			byte* keyboardLayoutName = stackalloc byte[128];
			WindowLongAccess.GetKeyboardLayoutName((System.IntPtr)keyboardLayoutName);
			int id;
			// The name is parsed as hexadecimal with invariant culture, allowing surrounding white
			// space.
			if(int.TryParse(System.Runtime.InteropServices.Marshal.PtrToStringUni((System.IntPtr)keyboardLayoutName), System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out id)) {
				// An id that does not parse, or is not a defined enum value, leaves the US English
				// default.
				int index = ArrayTools.IndexOf(keyboardIdentifierValues, id);
				if(index >= 0) {
					identifier = (WindowHandleValues.KeyboardIdentifier)keyboardIdentifierValues[index];
				}
			}
			lastKeyboardLayout = hkl;
			lastKeyboardIdentifier = identifier; // cache for the current layout
			return identifier;
		}
	}

	/// <summary>
	/// Looks in the layout's own map first, then in the US English map. Example: on German (1031),
	/// key 221 gives BackQuote from the German map, while key 188 is missing there and gives Comma
	/// from the 1033 map. Returns false with KeyCode.None when neither map has the key.
	/// </summary>
	private static bool TryGetOemKeyCode(Keys key, WindowHandleValues.KeyboardIdentifier identifier, out KeyCode k) {
		k = KeyCode.None;
		Dictionary<int, KeyCode> map;
		if(!oemKeyMaps.TryGetValue((int)identifier, out map)) {
			// no entry for the language: use US English
			map = oemKeyMaps[1033];
		}
		bool success = map.TryGetValue((int)key, out k);

		if(!success && identifier != WindowHandleValues.KeyboardIdentifier.United_States_English) {
			// fall back to US English
			map = oemKeyMaps[1033];
			success = map.TryGetValue((int)key, out k);
		}

		return success;
	}

	/// <summary>
	/// Linear search over the small oemKeyValues array.
	/// </summary>
	private static bool IsOemKey(Keys key) {
		return ArrayTools.Contains(oemKeyValues, (int)key);
	}

	/// <summary>
	/// Held and pressed flags for one update loop, indexed by button position. keyPressed latches a
	/// down transition until the next per-frame clear, so a press and release inside one frame is
	/// still seen once.
	/// </summary>
	private class LoopKeyState {
		public LoopKeyState(Rewired.UpdateLoopType updateLoop) {
			this.updateLoop = updateLoop;
			keyStates = new bool[KEYBOARD_BUTTON_COUNT];
			keyPressed = new bool[KEYBOARD_BUTTON_COUNT];
		}

		public void RecordKeyEvent(KeyboardEventQueue keyEvent) {
			// The static buffer is shared by all instances. Here it is filled while the owning
			// source holds its syncRoot.
			int keyCodeCount = KeyboardSource.FillKeyCodes(keyEvent, keyCodeBuffer); // go through and map all the keycodes we want from this event
			int i = 0;
			while(i < keyCodeCount) {
				var keyValue = (int)keyCodeBuffer[i];
				// KeyCode values outside the lookup table are ignored.
				if(keyValue >= 0 && keyValue < KeyboardSource.keyValueToIndex.Length) {
					var state = keyEvent.State;
					bool down;
					switch(state) {
						case KeyState.KeyFirst: { down = true; break; }
						case KeyState.SystemKeyDown: { down = true; break; }
						default: { down = false; break; }
					}
					var idx = KeyboardSource.keyValueToIndex[keyValue];
					var prevDown = keyStates[idx];
					keyStates[idx] = down;
					// Only an up-to-down transition latches a press. A repeated down event leaves
					// the latch as it is.
					if(!prevDown && down) {
						keyPressed[idx] = true;
					}
				}
				i++;
			}
		}

		/// <summary>
		/// Example: a key pressed and released before this call has keyStates false and keyPressed
		/// true, so it is reported down once. The clear that follows removes the latch.
		/// </summary>
		public void WriteButtonValues(Rewired.ControllerDataUpdater dataUpdater) {
			var source = dataUpdater.buttonValues;
			for(int i = 0; i < KEYBOARD_BUTTON_COUNT; ++i) {
				// merge buffers
				source[i] = keyStates[i] || keyPressed[i];
			}
			ClearOncePerFrame();
		}

		public void Refresh() {
			ClearOncePerFrame();
		}

		/// <summary>
		/// ReInput.absFrame guards the clear, so when both WriteButtonValues and Refresh run in one
		/// frame, pending presses are cleared only once.
		/// </summary>
		private void ClearOncePerFrame() {
			if(lastClearFrame == ReInput.absFrame) return;
			ClearPendingPresses();
			lastClearFrame = ReInput.absFrame;
		}

		public void ClearPendingPresses() {
			System.Array.Clear(keyPressed, 0, KEYBOARD_BUTTON_COUNT); // clear all pending presses
		}

		/// <summary>
		/// Unlike ClearPendingPresses, this also drops held states.
		/// </summary>
		public void ClearAll() {
			System.Array.Clear(keyStates, 0, KEYBOARD_BUTTON_COUNT);
			System.Array.Clear(keyPressed, 0, KEYBOARD_BUTTON_COUNT);
		}

		private const int MAX_KEY_CODES_PER_EVENT = 2;

		private readonly Rewired.UpdateLoopType updateLoop; // the UpdateLoop for this LoopKeyState

		private bool[] keyStates;
		private bool[] keyPressed; // we need to preserve down messages

		private enum KeyPhase {
			Unchanged,
			Pressed,
			Released
		}

		private uint lastClearFrame = 0;

		/// <summary>
		/// Two slots, matching the largest count FillKeyCodes can write.
		/// </summary>
		private static readonly KeyCode[] keyCodeBuffer = new KeyCode[2];
	}
}
