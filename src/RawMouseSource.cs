/*
 * Turns raw mouse reports into per-frame axis and button values for the input system. Reports
 * arrive through ProcessInput and are applied, under one shared lock, to a separate MouseLoopState
 * for each configured update loop. UpdateInputData copies the current loop's state into the
 * controller data updater, and the end of each update clears that loop's per-frame deltas. Every
 * MouseLoopState reads the one PollingSettings instance, which periodically re-reads system mouse
 * settings. The constructor subscribes to ReInput events and starts mouse monitoring, and Dispose
 * undoes both.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;
using UnityEngine;

internal class RawMouseSource : IDisposable, IUnifiedMouseSource
{
	/// <summary>
	/// Holds one update loop's accumulated motion, wheel steps and button state between reads. Its
	/// fields are guarded by the outer _syncRoot.
	/// </summary>
	private class MouseLoopState
	{
		private enum ButtonEdge
		{
			None,
			Pressed,
			Released
		}

		private const int WheelDeltaPerStep = 120;

		private const int HorizontalWheelFlag = 2048;

		public readonly UpdateLoopType LoopType;

		public uint Sequence;

		public uint Timestamp;

		public MousePhase CurrentPhase;

		public float DeltaX;

		public float DeltaY;

		public float WheelSteps;

		public float SmoothWheelDelta;

		private bool[] _buttonStates;

		/// <summary>
		/// Latches any press seen since the last clear, so a press released before the next read
		/// still reports as down for one read.
		/// </summary>
		private bool[] _pressedThisFrame;

		private PollingSettings _settings;

		private uint _lastClearedFrame;

		public MouseLoopState(PollingSettings windowsPrefs, UpdateLoopType updateLoop)
		{
			_settings = windowsPrefs;
			LoopType = updateLoop;
			_buttonStates = new bool[5];
			_pressedThisFrame = new bool[5];
		}

		public void ApplyReport(MouseInputReport report)
		{
			ButtonFlags flags = report.ButtonFlags;
			if (flags != 0)
			{
				// Bits 1 and 4 are the down flags of the first two buttons. They are dropped when
				// the two window handles from NativeKeyboard match and the cursor is on that
				// window's frame outside its client area.
				if ((flags & ButtonFlags.sSpxZlpHhyRLKdabmiRQoGZjQgv) != 0 || (flags & ButtonFlags.EQroLgZcTLgsCMeMXXifwOCEautA) != 0)
				{
					IntPtr window = NativeKeyboard.EfPSnXQHHXdNjASdWlhRfJGbWUB();
					if (NativeKeyboard.BXEIFBcsRnraATIerdbKmWqTEal() == window && IsCursorOnWindowFrame(window))
					{
						flags &= ~(ButtonFlags)1;
						flags &= ~(ButtonFlags)4;
					}
				}
				int buttonFlags = (int)flags;
				// SM_SWAPBUTTON is nonzero when the system swaps the primary and secondary
				// buttons. In that case flags 1/2 drive index 1 and flags 4/8 drive index 0.
				if (_settings.IsEnabled && _settings.IsAllowed)
				{
					UpdateButton(1, buttonFlags, 1, 2);
					UpdateButton(0, buttonFlags, 4, 8);
				}
				else
				{
					UpdateButton(0, buttonFlags, 1, 2);
					UpdateButton(1, buttonFlags, 4, 8);
				}
				UpdateButton(2, buttonFlags, 16, 32);
				UpdateButton(3, buttonFlags, 64, 128);
				UpdateButton(4, buttonFlags, 256, 512);
			}
			Sequence = report.VaKuyrxlHoKyAGxBeQyvlWPtfqj;
			Timestamp = report.eJkukTsECXNcPvRXLahwEVxuKoV;
			CurrentPhase = report.Flags;
			// A nonzero phase makes the report's X and Y replace the deltas. Otherwise they
			// accumulate at half scale with Y inverted, so two reports with X=4, Y=6 leave
			// DeltaX=4 and DeltaY=-6.
			if ((int)CurrentPhase != 0)
			{
				DeltaX = report.X;
				DeltaY = report.Y;
			}
			else
			{
				DeltaX += report.X * 0.5f;
				DeltaY += report.Y * 0.5f * -1f;
			}
			if (report.WheelDelta == 0)
			{
				return;
			}
			int steps;
			// Integer division truncates and small deltas round to one step. For example, 240
			// gives 2, 250 gives 2, 60 gives 1 and -30 gives -1.
			if (MathTools.Abs(report.WheelDelta) >= WheelDeltaPerStep)
			{
				steps = report.WheelDelta / WheelDeltaPerStep;
			}
			else
			{
				steps = MathTools.Sign(report.WheelDelta);
			}
			// Only one wheel accumulator is updated per report, and this flag's branch takes
			// precedence.
			if ((flags & ButtonFlags.UhsXtPkfqrsprNLvdvHAkPMbuk) != 0)
			{
				WheelSteps += steps;
				return;
			}
			if ((flags & (ButtonFlags)HorizontalWheelFlag) != 0)
			{
				SmoothWheelDelta += steps;
			}
		}

		public void CopyToUpdater(ControllerDataUpdater updater)
		{
			float[] axisValues = updater.axisValues;
			axisValues[0] = DeltaX;
			axisValues[1] = DeltaY;
			axisValues[2] = WheelSteps;
			bool[] buttonValues = updater.buttonValues;
			for (int i = 0; i < 5; i++)
			{
				// A button reads down if it is held or was pressed since the last clear.
				buttonValues[i] = _buttonStates[i] || _pressedThisFrame[i];
			}
			ClearIfNewFrame();
		}

		public void FlushFrame()
		{
			ClearIfNewFrame();
		}

		/// <summary>
		/// Clears at most once per ReInput.absFrame, so calling CopyToUpdater and FlushFrame in the
		/// same frame clears only once.
		/// </summary>
		private void ClearIfNewFrame()
		{
			if (_lastClearedFrame != ReInput.absFrame)
			{
				ClearDeltas();
				_lastClearedFrame = ReInput.absFrame;
			}
		}

		/// <summary>
		/// Unlike ClearDeltas, this also releases held buttons and resets the timestamp and phase.
		/// </summary>
		public void ResetState()
		{
			DeltaX = 0f;
			DeltaY = 0f;
			Timestamp = 0u;
			CurrentPhase = MousePhase.irrTkGCWGcGiTkeEvjwzZXDBMUO;
			WheelSteps = 0f;
			SmoothWheelDelta = 0f;
			System.Array.Clear(_buttonStates, 0, 5);
			System.Array.Clear(_pressedThisFrame, 0, 5);
		}

		public void ClearDeltas()
		{
			DeltaX = 0f;
			DeltaY = 0f;
			WheelSteps = 0f;
			SmoothWheelDelta = 0f;
			System.Array.Clear(_pressedThisFrame, 0, 5);
		}

		/// <summary>
		/// Down and up in the same report yields None, so a click that fits entirely inside one
		/// report leaves the button state unchanged.
		/// </summary>
		private ButtonEdge GetEdge(int flags, int downFlag, int upFlag)
		{
			if ((flags & downFlag) == downFlag)
			{
				if ((flags & upFlag) == upFlag)
				{
					return ButtonEdge.None;
				}
				return ButtonEdge.Pressed;
			}
			if ((flags & upFlag) == upFlag)
			{
				return ButtonEdge.Released;
			}
			return ButtonEdge.None;
		}

		/// <summary>
		/// A second Pressed edge on an already held button only re-latches the per-frame press.
		/// Release clears the held state but keeps any latched press until the next clear.
		/// </summary>
		private void UpdateButton(int index, int flags, int downFlag, int upFlag)
		{
			ButtonEdge edge = GetEdge(flags, downFlag, upFlag);
			if (_buttonStates[index])
			{
				if (edge == ButtonEdge.Released)
				{
					_buttonStates[index] = false;
				}
				else if (edge == ButtonEdge.Pressed)
				{
					_pressedThisFrame[index] = true;
				}
			}
			else if (edge == ButtonEdge.Pressed)
			{
				_buttonStates[index] = true;
				_pressedThisFrame[index] = true;
			}
		}

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		private static extern bool CloseDesktop(IntPtr hDesktop);

		/// <summary>
		/// Returns true only when the cursor is inside the window rectangle but outside the client
		/// area. Each failed native call, including failing to open the input desktop, returns
		/// false. GetClientRect has zero left and top, so Right and Bottom act as the client width
		/// and height, compared inclusively.
		/// </summary>
		private static bool IsCursorOnWindowFrame(IntPtr window)
		{
			IntPtr desktop = NativeKeyboard.OpenInputDesktop(0u, false, 0u);
			if (desktop == IntPtr.Zero)
			{
				return false;
			}
			CloseDesktop(desktop);
			MousePoint clientOrigin;
			if (!NativeKeyboard.ClientToScreen(window, out clientOrigin))
			{
				return false;
			}
			MousePoint cursor;
			if (!NativeKeyboard.GetCursorPos(out cursor))
			{
				return false;
			}
			ScreenBounds clientBounds;
			if (!NativeKeyboard.GetClientRect(window, out clientBounds))
			{
				return false;
			}
			int offsetX = cursor.X - clientOrigin.X;
			int offsetY = cursor.Y - clientOrigin.Y;
			bool insideClient = offsetX >= 0 && offsetY >= 0 && offsetX <= clientBounds.Right && offsetY <= clientBounds.Bottom;
			if (insideClient)
			{
				return false;
			}
			ScreenBounds windowBounds;
			if (!NativeKeyboard.GetWindowRect(window, out windowBounds))
			{
				return false;
			}
			return cursor.X >= windowBounds.Left && cursor.X <= windowBounds.Right && cursor.Y >= windowBounds.Top && cursor.Y <= windowBounds.Bottom;
		}
	}

	/// <summary>
	/// Caches system mouse settings and re-reads them on demand or on a timer.
	/// </summary>
	private class PollingSettings
	{
		private bool _isEnabled;

		private bool _isAllowed;

		private bool _isDirty;

		private readonly float _refreshInterval;

		private double _nextRefreshTime;

		/// <summary>
		/// Overwritten by the SystemParametersInfo query only while IsDirty is set.
		/// </summary>
		private int _pollRate = 10;

		public bool IsEnabled
		{
			get
			{
				return _isEnabled;
			}
			set
			{
				if (value != _isEnabled)
				{
					_isEnabled = value;
					Refresh(true);
				}
			}
		}

		public bool IsAllowed => _isAllowed;

		public bool IsDirty
		{
			get
			{
				return _isDirty;
			}
			set
			{
				if (_isDirty == value)
				{
					return;
				}
				_isDirty = value;
				Refresh(true);
			}
		}

		public int PollRate => _pollRate;

		/// <summary>
		/// Refresh(false) leaves _nextRefreshTime at zero, so the first enabled Tick refreshes
		/// immediately.
		/// </summary>
		public PollingSettings(bool enabled, float refreshInterval)
		{
			_isEnabled = enabled;
			_refreshInterval = refreshInterval;
			Refresh(false);
		}

		/// <summary>
		/// Refreshes at most once per interval of ReInput.realTime. For example, a refresh at 10.5
		/// with a 2-second interval allows the next one at 12.5.
		/// </summary>
		public void Tick()
		{
			if (!_isEnabled)
			{
				return;
			}
			if (ReInput.realTime < _nextRefreshTime)
			{
				return;
			}
			Refresh(true);
		}

		private void Refresh(bool scheduleNext)
		{
			if (_isDirty)
			{
				NativeKeyboard.SystemParametersInfo(112u, 0u, ref _pollRate, 0u);
			}
			// Re-read on every refresh, so a change to the system's button swap setting takes
			// effect within one interval.
			_isAllowed = NativeKeyboard.GetSystemMetrics(KeyboardIdentifierSource.SM_SWAPBUTTON) > 0;
			if (scheduleNext)
			{
				_nextRefreshTime = ReInput.realTime + _refreshInterval;
			}
		}
	}

	private const int MouseButtonCount = 5;

	private const int MouseAxisCount = 3;

	private const bool DefaultPollingEnabled = true;

	private const float DefaultRefreshInterval = 2f;

	private UpdateLoopDataSet<MouseLoopState> _loopStates;

	private HardwareControllerMap_Game _hardwareMap;

	private readonly object _syncRoot = new object();

	private PollingSettings _pollingSettings;

	private bool _inputAllowed;

	private int _systemMouseState;

	private bool _disposed;

	public InputSource SourceKind => (InputSource)5;

	/// <summary>
	/// Built lazily on first access and then reused.
	/// </summary>
	public HardwareControllerMap_Game HardwareMap
	{
		get
		{
			if (_hardwareMap == null)
			{
				_hardwareMap = BuildHardwareMap();
			}
			return _hardwareMap;
		}
	}

	public int ButtonCount => MouseButtonCount;

	public int AxisCount => MouseAxisCount;

	public Vector2 MousePosition => ThreadSafeUnityInput.mouse.mousePosition;

	public Controller.Extension ControllerExtension => null;

	/// <summary>
	/// Creates one MouseLoopState per update loop enabled in the setting, all sharing the same
	/// PollingSettings.
	/// </summary>
	public RawMouseSource(UpdateLoopSetting updateLoopSetting)
	{
		RefreshSystemMouseState();
		_pollingSettings = new PollingSettings(DefaultPollingEnabled, DefaultRefreshInterval);
		_loopStates = new UpdateLoopDataSet<MouseLoopState>(updateLoopSetting);
		using (TempListPool.TList<UpdateLoopType> tList = TempListPool.GetTList<UpdateLoopType>(3))
		{
			List<UpdateLoopType> list = tList.list;
			EnumConverter.ToUpdateLoopTypes(updateLoopSetting, list);
			for (int num = 0; num < list.Count; num++)
			{
				_loopStates[num] = new MouseLoopState(_pollingSettings, list[num]);
			}
		}
		_inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
		ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
		ThreadSafeUnityInput.mouse.Monitor(true);
		ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
		ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
		ReInput.UpdateEndedEvent += OnUpdateEnded;
	}

	/// <summary>
	/// Selects which loop state Current returns for the coming update, and refreshes the polling
	/// settings and input permission at the same time.
	/// </summary>
	public void SetUpdateLoop(UpdateLoopType updateLoop)
	{
		_loopStates.SetUpdateLoop(updateLoop);
		_pollingSettings.Tick();
		_inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
	}

	/// <summary>
	/// Reports are dropped entirely while input is disallowed. Otherwise each loop state receives
	/// every report, so each loop sees all motion independently.
	/// </summary>
	public void ProcessInput(MouseInputReport report)
	{
		if (!_inputAllowed)
		{
			return;
		}
		lock (_syncRoot)
		{
			int count = _loopStates.Count;
			for (int num = 0; num < count; num++)
			{
				_loopStates[num].ApplyReport(report);
			}
		}
	}

	public void OnResetRequested(bool value)
	{
		ClearAll();
	}

	/// <summary>
	/// RefreshSystemMouseState returns the change in mouse count, so only a drop triggers a reset.
	/// For example, going from 2 mice to 1 returns -1.
	/// </summary>
	public void ResetWhenStale(bool value)
	{
		if (RefreshSystemMouseState() < 0)
		{
			ClearAll();
		}
	}

	private int RefreshSystemMouseState()
	{
		int previous = _systemMouseState;
		int value;
		// When the raw input count is unavailable, falls back to SM_MOUSEPRESENT, treated as 0 or
		// 1.
		if (RawInputManager.TryGetDeviceCount(DeviceRole.Unset, out value))
		{
			_systemMouseState = value;
		}
		else
		{
			_systemMouseState = (NativeKeyboard.GetSystemMetrics(KeyboardIdentifierSource.SM_MOUSEPRESENT) == 0) ? 0 : 1;
		}
		return _systemMouseState - previous;
	}

	/// <summary>
	/// On focus loss with input no longer allowed, all state resets so buttons held during the
	/// switch do not stay down.
	/// </summary>
	private void OnApplicationFocusChanged(bool hasFocus)
	{
		_inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
		if (hasFocus)
		{
			return;
		}
		if (!_inputAllowed)
		{
			ClearAll();
		}
	}

	private void OnEditorPauseChanged(bool isPaused)
	{
	}

	/// <summary>
	/// Does nothing unless FixedUpdate is among the configured loops, since only then does
	/// fixedUpdateSetIndex refer to a loop state.
	/// </summary>
	private void OnTimeScalePauseChanged(bool isPaused)
	{
		if ((ReInput.configVars.updateLoop & UpdateLoopSetting.FixedUpdate) == 0)
		{
			return;
		}
		_inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
		lock (_syncRoot)
		{
			_loopStates[_loopStates.fixedUpdateSetIndex].ClearDeltas();
		}
	}

	/// <summary>
	/// Clears that loop's per-frame deltas even when no read happened during the update.
	/// </summary>
	private void OnUpdateEnded(UpdateLoopType updateLoop)
	{
		lock (_syncRoot)
		{
			_loopStates.Get(updateLoop).FlushFrame();
		}
	}

	private void ClearAll()
	{
		lock (_syncRoot)
		{
			int count = _loopStates.Count;
			for (int num = 0; num < count; num++)
			{
				_loopStates[num].ResetState();
			}
		}
	}

	/// <summary>
	/// The first MouseAxisCount element identifiers are axes and the rest are buttons. Axis and
	/// button id arrays are sliced from them in that order, so Consts must list the three axes
	/// first. Positive and negative names fall back to empty strings beyond their lists.
	/// </summary>
	private HardwareControllerMap_Game BuildHardwareMap()
	{
		ControllerElementIdentifier[] elementIdentifiers = new ControllerElementIdentifier[Consts.rawInputUnifiedMouseElementNames.Count];
		for (int i = 0; i < elementIdentifiers.Length; i++)
		{
			ControllerElementType type = (i >= MouseAxisCount) ? ControllerElementType.Button : ControllerElementType.Axis;
			elementIdentifiers[i] = new ControllerElementIdentifier(Consts.rawInputUnifiedMouseElementIdentifierIds[i], Consts.rawInputUnifiedMouseElementNames[i], (i < Consts.rawInputUnifiedMouseAxisPositiveNames.Count) ? Consts.rawInputUnifiedMouseAxisPositiveNames[i] : string.Empty, (i < Consts.rawInputUnifiedMouseAxisNegativeNames.Count) ? Consts.rawInputUnifiedMouseAxisNegativeNames[i] : string.Empty, type, true);
		}
		int[] buttonElementIds = new int[MouseButtonCount];
		int[] axisElementIds = new int[MouseAxisCount];
		for (int i = 0; i < MouseAxisCount; i++)
		{
			axisElementIds[i] = elementIdentifiers[i].id;
		}
		for (int i = 0; i < MouseButtonCount; i++)
		{
			buttonElementIds[i] = elementIdentifiers[i + MouseAxisCount].id;
		}
		AxisCalibrationData[] calibrations = new AxisCalibrationData[MouseAxisCount];
		AxisRange[] ranges = new AxisRange[MouseAxisCount];
		HardwareAxisInfo[] axisInfos = new HardwareAxisInfo[MouseAxisCount];
		HardwareButtonInfo[] buttonInfos = new HardwareButtonInfo[MouseButtonCount];
		for (int i = 0; i < MouseAxisCount; i++)
		{
			calibrations[i] = AxisCalibrationData.Raw;
			ranges[i] = AxisRange.Full;
			// The first two axes use sensitivity 100, and the third (the wheel) uses 2.
			float sensitivity = (i == 0 || i == 1) ? 100f : 2f;
			axisInfos[i] = new HardwareAxisInfo(AxisCoordinateMode.Relative, false, sensitivity, SpecialAxisType.None);
		}
		for (int i = 0; i < MouseButtonCount; i++)
		{
			buttonInfos[i] = new HardwareButtonInfo();
		}
		return new HardwareControllerMap_Game("Mouse", default(HardwareControllerMapIdentifier), elementIdentifiers, buttonElementIds, axisElementIds, calibrations, ranges, axisInfos, buttonInfos, (HardwareJoystickMap.CompoundElement[])null);
	}

	public void UpdateInputData(ControllerDataUpdater dataUpdater)
	{
		lock (_syncRoot)
		{
			_loopStates.Current.CopyToUpdater(dataUpdater);
		}
	}

	public void Clear()
	{
		ClearAll();
	}

	public void Dispose()
	{
		Dispose2(true);
		GC.SuppressFinalize(this);
	}

	~RawMouseSource()
	{
		Dispose2(false);
	}

	/// <summary>
	/// The _disposed flag makes repeat calls no-ops. Mouse monitoring is stopped only on explicit
	/// Dispose, not from the finalizer.
	/// </summary>
	protected virtual void Dispose2(bool disposing)
	{
		if (_disposed)
		{
			return;
		}
		ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
		ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
		ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;
		ReInput.UpdateEndedEvent -= OnUpdateEnded;
		if (disposing)
		{
			ThreadSafeUnityInput.mouse.Monitor(false);
		}
		_disposed = true;
	}
}
