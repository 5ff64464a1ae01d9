/*
 * Turns raw keyboard events into per-key button states for the input system. ProcessEvent passes
 * each event to TranslateKeys, which yields one or two UnityEngine.KeyCode values. Each value is
 * mapped through the static keyCodeToIndex table to a button index and recorded in a
 * KeyboardUpdateBuffer, one per update loop chosen at construction. UpdateInputData copies the
 * buffer of the loop last selected by SetUpdateLoop into the caller's ControllerDataUpdater, and
 * the UpdateEndedEvent handler clears that loop's one-frame press flags. Buffer access is guarded
 * by syncLock, and pausing, Clear, or losing focus while keyboard input is disallowed wipes every
 * buffer.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using UnityEngine;

class KeyboardInputSource : IDisposable, IUnifiedKeyboardSource {
	/// <summary>
	/// Sizes every buffer's state arrays and the controller map, and must agree with the value
	/// ButtonCount reports.
	/// </summary>
	private const int keyCount = 132;

	private UpdateLoopType currentUpdateLoop;
	/// <summary>
	/// Keyed by (int)UpdateLoopType for SetUpdateLoop and OnUpdateEnded, but ProcessEvent and
	/// ResetBuffers walk it by position from 0 to bufferCount - 1.
	/// </summary>
	private IndexedDictionary<int, KeyboardUpdateBuffer> buffers;
	/// <summary>
	/// Starts as the first buffer the constructor adds and is replaced only when SetUpdateLoop
	/// receives a different loop.
	/// </summary>
	private KeyboardUpdateBuffer currentBuffer;
	private readonly int bufferCount;
	private HardwareControllerMap_Game controllerMap;
	/// <summary>
	/// Cached result of ReInput.IsInputAllowed, refreshed in the constructor, in SetUpdateLoop and
	/// on focus changes; while false, ProcessEvent drops every event.
	/// </summary>
	private bool inputAllowed;
	/// <summary>
	/// Indexed by a KeyCode's integer value and holding that key's position in
	/// Consts._keyboardKeyValues, which is also its button index; slots for values not in that
	/// table hold -1.
	/// </summary>
	private static readonly int[] keyCodeToIndex;
	private static readonly int maxKeyValue;
	private bool disposed;
	/// <summary>
	/// Each key equals its own KeyCode value, so TranslateKeys can test a MapVirtualKey result
	/// against it and read back the matching KeyCode.
	/// </summary>
	private static Dictionary<uint, KeyCode> characterKeyCodes;

	/// <summary>
	/// Builds the reverse lookup table in two passes. For example, a value table of {3, 7} gives
	/// maxKeyValue 7 and an eight-slot array of [-1, -1, -1, 0, -1, -1, -1, 1].
	/// </summary>
	static KeyboardInputSource() {
		var keyValues = Consts._keyboardKeyValues;
		int count = keyValues.Length;

		for (int i = 0; i < count; i++) {
			if (keyValues[i] > maxKeyValue) maxKeyValue = keyValues[i];
		}

		// One extra slot so the largest value is itself a valid index.
		keyCodeToIndex = new int[maxKeyValue + 1];
		// Filled before the values are written, so any slot the next loop leaves untouched reads
		// as -1.
		ArrayTools.Fill(keyCodeToIndex, -1);

		for(int i = 0; i < count; i++) {
			// If a value appears twice in the table, the later position overwrites the earlier
			// one.
			keyCodeToIndex[keyValues[i]] = i;
		}

		characterKeyCodes = new Dictionary<uint, KeyCode>() {
			{ (uint)KeyCode.Semicolon,		KeyCode.Semicolon },
			{ (uint)KeyCode.Slash,			KeyCode.Slash },
			{ (uint)KeyCode.BackQuote,		KeyCode.BackQuote },
			{ (uint)KeyCode.LeftBracket,	KeyCode.LeftBracket },
			{ (uint)KeyCode.Backslash,		KeyCode.Backslash },
			{ (uint)KeyCode.RightBracket,	KeyCode.RightBracket },
			{ (uint)KeyCode.Quote,			KeyCode.Quote },
		};
	}

	private readonly object syncLock = new object();

	/// <summary>
	/// Creates one independent buffer per update loop that updateLoopSetting expands to, then
	/// subscribes to focus and end-of-update notifications. Dispose must run to remove those
	/// subscriptions.
	/// </summary>
	public KeyboardInputSource(UpdateLoopSetting updateLoopSetting) {
		this.buffers = new IndexedDictionary<int, KeyboardUpdateBuffer>();

		// The pooled list is returned when the using block ends, so it is read only inside the
		// block.
		using(var tempList = TempListPool.GetTList<UpdateLoopType>(3)) {
			var updateLoops = tempList.list;
			EnumConverter.ToUpdateLoopTypes(updateLoopSetting, updateLoops);

			for(int i = 0; i < updateLoops.Count; i++) {
				var c = new KeyboardUpdateBuffer();
				this.buffers.Add((int)updateLoops[i], c);
				if (currentBuffer == null) currentBuffer = c;
				this.bufferCount++;
			}
		}

		this.inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);

		ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
		ReInput.UpdateEndedEvent += OnUpdateEnded;
	}

	/// <summary>
	/// Switches which buffer UpdateInputData reads. The buffer is looked up only when the loop
	/// changes, but the input-allowed flag is re-read on every call.
	/// </summary>
	public void SetUpdateLoop(UpdateLoopType updateLoop) {
		if(updateLoop != this.currentUpdateLoop) {
			this.currentUpdateLoop = updateLoop;
			this.currentBuffer = this.buffers.GetValue((int)updateLoop);
		}
		this.inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
	}

	/// <summary>
	/// Records the event into every buffer, so each update loop sees every key change even if it
	/// runs less often than the others.
	/// </summary>
	public void ProcessEvent(KeyboardEvent keyEvent) {
		if(!this.inputAllowed) return;

		// Serializes recording with copying, refreshing and resetting, which touch the same arrays
		// from the update and event paths.
		lock(this.syncLock) {
			for(int i = 0; i < this.bufferCount; i++) {
				this.buffers[i].RecordEvent(keyEvent);
			}
		}
	}

	public void OnApplicationPaused(bool paused) {
		this.ResetBuffers();
	}

	/// <summary>
	/// Buffers are wiped only when focus is lost and keyboard input is also disallowed, so keys
	/// held at that moment do not stay down once input returns.
	/// </summary>
	private void OnApplicationFocusChanged(bool hasFocus) {
		this.inputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
		if(!hasFocus && !this.inputAllowed) {
			this.ResetBuffers();
		}
	}

	/// <summary>
	/// Clears the one-frame press flags of only the loop that just ended; the other loops keep
	/// theirs until their own update ends.
	/// </summary>
	private void OnUpdateEnded(UpdateLoopType updateLoop) {
		lock(this.syncLock) {
			this.buffers.GetValue((int)updateLoop).Refresh();
		}
	}

	private void ResetBuffers() {
		lock(this.syncLock) {
			for(int i = 0; i < this.bufferCount; i++) {
				this.buffers[i].Reset();
			}
		}
	}

	public InputSource SourceType {
		get {
			return InputSource.Keyboard;
		}
	}

	/// <summary>
	/// Built on first read and then cached, so every later caller gets the same map instance.
	/// </summary>
	public HardwareControllerMap_Game ControllerMap {
		get {
			if(this.controllerMap == null) this.controllerMap = CreateControllerMap();

			return this.controllerMap;
		}
	}

	public int ButtonCount {
		get {
			return 132;
		}
	}

	/// <summary>
	/// Copying also clears the current buffer's press flags for this frame, so a key pressed and
	/// released between two copies reports as down exactly once.
	/// </summary>
	public void UpdateInputData(ControllerDataUpdater dataUpdater) {
		lock(this.syncLock) this.currentBuffer.CopyButtonValues(dataUpdater);
	}

	public void Clear() {
		this.ResetBuffers();
	}

	/// <summary>
	/// Builds a button-only map with keyCount elements whose ids 0 to 131 match the button indices
	/// used by the buffers, with names taken from Consts.keyboardKeyNames.
	/// </summary>
	private static HardwareControllerMap_Game CreateControllerMap() {
		var buttonElems = new ControllerElementIdentifier[keyCount];

		for(int i = 0; i < buttonElems.Length; i++) {
			buttonElems[i] = new ControllerElementIdentifier(
				i,
				Consts.keyboardKeyNames[i],
				Consts.keyboardKeyNames[i],
				string.Empty,
				ControllerElementType.Button,
				true
			);
		}

		// Element ids listed in element order; here each id equals its own position.
		var tempElems = new int[keyCount];
		for(int i = 0; i < tempElems.Length; i++) {
			tempElems[i] = buttonElems[i].id;
		}

		var buttonInfos = new HardwareButtonInfo[keyCount];
		for(int i = 0; i < buttonInfos.Length; i++) {
			buttonInfos[i] = new HardwareButtonInfo();
		}

		// Axis arrays are all empty because the keyboard exposes only buttons.
		return new HardwareControllerMap_Game(
			"Keyboard",
			default(HardwareControllerMapIdentifier),
			buttonElems,
			tempElems,
			new int[0],
			new AxisCalibrationData[0],
			new AxisRange[0],
			new HardwareAxisInfo[0],
			buttonInfos,
			null
		);
	}

	#region Dispose

	public void Dispose() {
		this.Dispose3(true);
		GC.SuppressFinalize(this);
	}

	~KeyboardInputSource() {
		this.Dispose3(false);
	}

	/// <summary>
	/// The disposed flag makes repeat calls do nothing, so the event handlers are removed only
	/// once.
	/// </summary>
	protected virtual void Dispose3(bool disposing) {
		if(this.disposed) return;
		ReInput.UpdateEndedEvent -= this.OnUpdateEnded;

		ReInput.ApplicationFocusChangedEvent -= this.OnApplicationFocusChanged;
		this.disposed = true;
	}

	#endregion

	// Translates a native key event to UnityEngine.KeyCode values.
	public static int TranslateKeys(KeyboardEvent keyEvent, KeyCode[] keyCodes) {
		// Counts how many entries have been written to keyCodes, and that count is the return
		// value.
		int i = 0;
		var keyId = keyEvent.Key;

		// Replaces generic modifier ids with a specific left or right id before the main switch.
		switch(keyId) {
			case KeyboardKeyId.Shift: {
					// A make code of 54 selects RightShift; any other make code falls back to
					// LeftShift.
					if(keyEvent.MakeCode == 54) {
						keyId = KeyboardKeyId.RightShift;
					} else {
						keyId = KeyboardKeyId.LeftShift;
					}
					break;
				}
			case KeyboardKeyId.Control: {
					// Bit 2 of ScanCodeFlags selects the right-hand variant; the same test picks
					// the Menu variant below and the keypad Enter case later.
					keyId = (keyEvent.ScanCodeFlags & 2) != 0 ? KeyboardKeyId.RightControl : KeyboardKeyId.LeftControl;
					break;
				}
			case KeyboardKeyId.Menu: {
					if((keyEvent.ScanCodeFlags & 2) != 0) {
						keyId = KeyboardKeyId.viMpiFnzqPJhjxJtvtrhRLbPlgZ;
					} else {
						keyId = KeyboardKeyId.LeftMenu;
					}
					break;
				}
		}

		// This lookup runs before the main switch. If the mapped character equals, say,
		// (uint)KeyCode.Slash, keyCodes[0] becomes KeyCode.Slash and the method returns 1 without
		// reaching the switch.
		uint converted = KeyCodeConverter.MapVirtualKey((uint)keyEvent.Key, ConversionMode.MapVkToChar);
		if(characterKeyCodes.ContainsKey(converted)) {
			keyCodes[i++] = characterKeyCodes[converted];
			return i;
		}

		// Any id not listed here writes nothing, so the method returns 0 and the caller records no
		// key.
		switch(keyId) {
			case KeyboardKeyId.None: keyCodes[i++] = KeyCode.None; break;
			case KeyboardKeyId.Back: keyCodes[i++] = KeyCode.Backspace; break;
			case KeyboardKeyId.Tab: keyCodes[i++] = KeyCode.Tab; break;
			case KeyboardKeyId.Clear: keyCodes[i++] = KeyCode.Clear; break;
			// One id yields KeypadEnter when bit 2 of ScanCodeFlags is set and Return otherwise.
			case KeyboardKeyId.SPsMNRxxJMbpVcFEszNjULTlgtl: {
					if((keyEvent.ScanCodeFlags & 2) != 0) {
						keyCodes[i++] = KeyCode.KeypadEnter;
					} else {
						keyCodes[i++] = KeyCode.Return;
					}
					break;
				}
			case KeyboardKeyId.Pause: keyCodes[i++] = KeyCode.Pause; break;
			case KeyboardKeyId.Capital: keyCodes[i++] = KeyCode.CapsLock; break;
			case KeyboardKeyId.Escape: keyCodes[i++] = KeyCode.Escape; break;
			case KeyboardKeyId.Space: keyCodes[i++] = KeyCode.Space; break;
			case KeyboardKeyId.Prior: keyCodes[i++] = KeyCode.PageUp; break;
			case KeyboardKeyId.Next: keyCodes[i++] = KeyCode.PageDown; break;
			case KeyboardKeyId.End: keyCodes[i++] = KeyCode.End; break;
			case KeyboardKeyId.Home: keyCodes[i++] = KeyCode.Home; break;
			case KeyboardKeyId.Left: keyCodes[i++] = KeyCode.LeftArrow; break;
			case KeyboardKeyId.Up: keyCodes[i++] = KeyCode.UpArrow; break;
			case KeyboardKeyId.Right: keyCodes[i++] = KeyCode.RightArrow; break;
			case KeyboardKeyId.Down: keyCodes[i++] = KeyCode.DownArrow; break;
			case KeyboardKeyId.Print: keyCodes[i++] = KeyCode.Print; break;
			case KeyboardKeyId.Insert: keyCodes[i++] = KeyCode.Insert; break;
			case KeyboardKeyId.Delete: keyCodes[i++] = KeyCode.Delete; break;
			case KeyboardKeyId.Help: keyCodes[i++] = KeyCode.Help; break;
			case KeyboardKeyId.D0: keyCodes[i++] = KeyCode.Alpha0; break;
			case KeyboardKeyId.D1: keyCodes[i++] = KeyCode.Alpha1; break;
			case KeyboardKeyId.D2: keyCodes[i++] = KeyCode.Alpha2; break;
			case KeyboardKeyId.D3: keyCodes[i++] = KeyCode.Alpha3; break;
			case KeyboardKeyId.D4: keyCodes[i++] = KeyCode.Alpha4; break;
			case KeyboardKeyId.D5: keyCodes[i++] = KeyCode.Alpha5; break;
			case KeyboardKeyId.D6: keyCodes[i++] = KeyCode.Alpha6; break;
			case KeyboardKeyId.D7: keyCodes[i++] = KeyCode.Alpha7; break;
			case KeyboardKeyId.D8: keyCodes[i++] = KeyCode.Alpha8; break;
			case KeyboardKeyId.D9: keyCodes[i++] = KeyCode.Alpha9; break;
			case KeyboardKeyId.A: keyCodes[i++] = KeyCode.A; break;
			case KeyboardKeyId.B: keyCodes[i++] = KeyCode.B; break;
			case KeyboardKeyId.C: keyCodes[i++] = KeyCode.C; break;
			case KeyboardKeyId.D: keyCodes[i++] = KeyCode.D; break;
			case KeyboardKeyId.E: keyCodes[i++] = KeyCode.E; break;
			case KeyboardKeyId.F: keyCodes[i++] = KeyCode.F; break;
			case KeyboardKeyId.G: keyCodes[i++] = KeyCode.G; break;
			case KeyboardKeyId.H: keyCodes[i++] = KeyCode.H; break;
			case KeyboardKeyId.I: keyCodes[i++] = KeyCode.I; break;
			case KeyboardKeyId.J: keyCodes[i++] = KeyCode.J; break;
			case KeyboardKeyId.K: keyCodes[i++] = KeyCode.K; break;
			case KeyboardKeyId.L: keyCodes[i++] = KeyCode.L; break;
			case KeyboardKeyId.M: keyCodes[i++] = KeyCode.M; break;
			case KeyboardKeyId.N: keyCodes[i++] = KeyCode.N; break;
			case KeyboardKeyId.O: keyCodes[i++] = KeyCode.O; break;
			case KeyboardKeyId.P: keyCodes[i++] = KeyCode.P; break;
			case KeyboardKeyId.Q: keyCodes[i++] = KeyCode.Q; break;
			case KeyboardKeyId.R: keyCodes[i++] = KeyCode.R; break;
			case KeyboardKeyId.S: keyCodes[i++] = KeyCode.S; break;
			case KeyboardKeyId.T: keyCodes[i++] = KeyCode.T; break;
			case KeyboardKeyId.U: keyCodes[i++] = KeyCode.U; break;
			case KeyboardKeyId.V: keyCodes[i++] = KeyCode.V; break;
			case KeyboardKeyId.W: keyCodes[i++] = KeyCode.W; break;
			case KeyboardKeyId.X: keyCodes[i++] = KeyCode.X; break;
			case KeyboardKeyId.Y: keyCodes[i++] = KeyCode.Y; break;
			case KeyboardKeyId.Z: keyCodes[i++] = KeyCode.Z; break;
			case KeyboardKeyId.LeftWindows: keyCodes[i++] = KeyCode.LeftCommand; break;
			case KeyboardKeyId.RightWindows: keyCodes[i++] = KeyCode.RightCommand; break;
			case KeyboardKeyId.Apps: keyCodes[i++] = KeyCode.Menu; break;
			case KeyboardKeyId.NumPad0: keyCodes[i++] = KeyCode.Keypad0; break;
			case KeyboardKeyId.NumPad1: keyCodes[i++] = KeyCode.Keypad1; break;
			case KeyboardKeyId.NumPad2: keyCodes[i++] = KeyCode.Keypad2; break;
			case KeyboardKeyId.NumPad3: keyCodes[i++] = KeyCode.Keypad3; break;
			case KeyboardKeyId.NumPad4: keyCodes[i++] = KeyCode.Keypad4; break;
			case KeyboardKeyId.NumPad5: keyCodes[i++] = KeyCode.Keypad5; break;
			case KeyboardKeyId.NumPad6: keyCodes[i++] = KeyCode.Keypad6; break;
			case KeyboardKeyId.NumPad7: keyCodes[i++] = KeyCode.Keypad7; break;
			case KeyboardKeyId.NumPad8: keyCodes[i++] = KeyCode.Keypad8; break;
			case KeyboardKeyId.NumPad9: keyCodes[i++] = KeyCode.Keypad9; break;
			case KeyboardKeyId.Multiply: keyCodes[i++] = KeyCode.KeypadMultiply; break;
			case KeyboardKeyId.Add: keyCodes[i++] = KeyCode.KeypadPlus; break;
			case KeyboardKeyId.Subtract: keyCodes[i++] = KeyCode.KeypadMinus; break;
			case KeyboardKeyId.Decimal: keyCodes[i++] = KeyCode.KeypadPeriod; break;
			case KeyboardKeyId.Divide: keyCodes[i++] = KeyCode.KeypadDivide; break;
			case KeyboardKeyId.F1: keyCodes[i++] = KeyCode.F1; break;
			case KeyboardKeyId.F2: keyCodes[i++] = KeyCode.F2; break;
			case KeyboardKeyId.F3: keyCodes[i++] = KeyCode.F3; break;
			case KeyboardKeyId.F4: keyCodes[i++] = KeyCode.F4; break;
			case KeyboardKeyId.F5: keyCodes[i++] = KeyCode.F5; break;
			case KeyboardKeyId.F6: keyCodes[i++] = KeyCode.F6; break;
			case KeyboardKeyId.F7: keyCodes[i++] = KeyCode.F7; break;
			case KeyboardKeyId.F8: keyCodes[i++] = KeyCode.F8; break;
			case KeyboardKeyId.F9: keyCodes[i++] = KeyCode.F9; break;
			case KeyboardKeyId.F10: keyCodes[i++] = KeyCode.F10; break;
			case KeyboardKeyId.F11: keyCodes[i++] = KeyCode.F11; break;
			case KeyboardKeyId.F12: keyCodes[i++] = KeyCode.F12; break;
			case KeyboardKeyId.F13: keyCodes[i++] = KeyCode.F13; break;
			case KeyboardKeyId.F14: keyCodes[i++] = KeyCode.F14; break;
			case KeyboardKeyId.F15: keyCodes[i++] = KeyCode.F15; break;
			case KeyboardKeyId.NumLock: keyCodes[i++] = KeyCode.Numlock; break;
			case KeyboardKeyId.Scroll: keyCodes[i++] = KeyCode.ScrollLock; break;
			case KeyboardKeyId.LeftShift: keyCodes[i++] = KeyCode.LeftShift; break;
			case KeyboardKeyId.RightShift: keyCodes[i++] = KeyCode.RightShift; break;
			case KeyboardKeyId.LeftControl: keyCodes[i++] = KeyCode.LeftControl; break;
			case KeyboardKeyId.RightControl: keyCodes[i++] = KeyCode.RightControl; break;
			case KeyboardKeyId.LeftMenu: keyCodes[i++] = KeyCode.LeftAlt; break;
			// The only case that writes two codes and returns 2, which is why callers supply an
			// array of at least two slots.
			case KeyboardKeyId.viMpiFnzqPJhjxJtvtrhRLbPlgZ: {
					keyCodes[i++] = KeyCode.AltGr;
					keyCodes[i++] = KeyCode.RightAlt;
					break;
				}
			case KeyboardKeyId.Oem1: keyCodes[i++] = KeyCode.Semicolon; break;
			case KeyboardKeyId.OemPlus: keyCodes[i++] = KeyCode.Equals; break;
			case KeyboardKeyId.OemComma: keyCodes[i++] = KeyCode.Comma; break;
			case KeyboardKeyId.OemMinus: keyCodes[i++] = KeyCode.Minus; break;
			case KeyboardKeyId.OemPeriod: keyCodes[i++] = KeyCode.Period; break;
			case KeyboardKeyId.Oem2: keyCodes[i++] = KeyCode.Slash; break;
			case KeyboardKeyId.Oem3: keyCodes[i++] = KeyCode.BackQuote; break;
			case KeyboardKeyId.Oem4: keyCodes[i++] = KeyCode.LeftBracket; break;
			case KeyboardKeyId.Oem5: keyCodes[i++] = KeyCode.Backslash; break;
			case KeyboardKeyId.Oem6: keyCodes[i++] = KeyCode.RightBracket; break;
			case KeyboardKeyId.Oem7: keyCodes[i++] = KeyCode.Quote; break;
			case KeyboardKeyId.Oem8: keyCodes[i++] = KeyCode.BackQuote; break;
		}
		return i;
	}

	/// <summary>
	/// Holds one update loop's view of the keyboard: the current down state of each key, plus a
	/// flag for keys that went down since the last clear.
	/// </summary>
	private class KeyboardUpdateBuffer {
		private bool[] buttonStates;
		private bool[] pressedThisFrame;
		private uint lastClearFrame;
		/// <summary>
		/// Shared scratch array for TranslateKeys, sized to its largest output of two codes.
		/// </summary>
		private static readonly KeyCode[] keyCodeBuffer = new KeyCode[2];

		public KeyboardUpdateBuffer() {
			this.buttonStates = new bool[keyCount];
			this.pressedThisFrame = new bool[keyCount];
		}

		/// <summary>
		/// Translates the event and updates every resulting key. For example, an AltGr-style event
		/// writes two codes, so both of their button indices change together.
		/// </summary>
		public void RecordEvent(KeyboardEvent keyEvent) {
			int length = KeyboardInputSource.TranslateKeys(keyEvent, keyCodeBuffer);
			for(int i = 0; i < length; i++) {
				int keyCode = (int)keyCodeBuffer[i];
				// Skips codes outside the reverse table, which TranslateKeys produces for keys the
				// table does not cover, KeyCode.None included if its slot holds -1.
				if(keyCode < 0 || keyCode >= KeyboardInputSource.keyCodeToIndex.Length) continue;
				// Only Status256 and Status260 count as down; every other state is treated as a
				// release.
				bool pressed = keyEvent.State == StatusCode.Status256 || keyEvent.State == StatusCode.Status260;
				int index = KeyboardInputSource.keyCodeToIndex[keyCode];
				bool wasPressed = this.buttonStates[index];
				this.buttonStates[index] = pressed;
				// The press flag is set only on an up-to-down transition: if the key was already
				// down, or this event releases it, the flag is left unchanged.
				if(wasPressed || !pressed) continue;
				this.pressedThisFrame[index] = true;
			}
		}

		/// <summary>
		/// Reports a key as down if it is held now or went down since the last clear. Because of
		/// the OR, a tap that ends before the copy is still seen for one frame.
		/// </summary>
		public void CopyButtonValues(ControllerDataUpdater dataUpdater) {
			bool[] buttonValues = dataUpdater.buttonValues;
			for(int i = 0; i < keyCount; i++) {
				buttonValues[i] = this.buttonStates[i] || this.pressedThisFrame[i];
			}
			this.ClearFrameState();
		}

		public void Refresh() {
			this.ClearFrameState();
		}

		/// <summary>
		/// Clears at most once per ReInput.absFrame, so when both the copy and the end-of-update
		/// refresh run in the same frame, the second call does nothing.
		/// </summary>
		private void ClearFrameState() {
			if(this.lastClearFrame == ReInput.absFrame) return;
			Array.Clear(this.pressedThisFrame, 0, keyCount);
			this.lastClearFrame = ReInput.absFrame;
		}

		/// <summary>
		/// Drops both the held state and the pending presses, leaving every key reading as up until
		/// a new event arrives.
		/// </summary>
		public void Reset() {
			Array.Clear(this.buttonStates, 0, keyCount);
			Array.Clear(this.pressedThisFrame, 0, keyCount);
		}
	}
}
