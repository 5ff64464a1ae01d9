using System;
using System.Collections.Generic;
using UnityEngine;
using Rewired;
using Rewired.Interfaces;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.Utils;

internal class RewiredMouseSource : System.IDisposable, Rewired.Interfaces.IUnifiedMouseSource
{
	// Declarations

	private const int _buttonCount = 5;
	private const int _axisCount = 4;
	private const bool _invertWheelAxis = true;
	private const float _maxMovementPerStep = 2f;


	// Fields

	private UpdateLoopDataSet<RewiredMouseSource.UpdateLoopMouseState> _mouseStates;
	private HardwareControllerMap_Game _hardwareMap;
	private RewiredMouseSource.RefreshThrottle _refreshThrottle;
	private bool _inputAllowed;
	private int _swapButtons;
	private bool _disposed;
	private readonly object _syncRoot = new object();


	/// <summary>
	/// Sets the initial swap value before any state exists; its difference result is not needed
	/// here. It then builds one mouse state per update loop enabled in updateLoopSetting, all
	/// sharing one throttle. Finally it subscribes to ReInput events, which Dispose6 undoes.
	/// </summary>
	public RewiredMouseSource(UpdateLoopSetting updateLoopSetting)
	{
		RefreshSwapButtonsSetting();

		_refreshThrottle = new RewiredMouseSource.RefreshThrottle(true, 2f);
		_mouseStates = new UpdateLoopDataSet<RewiredMouseSource.UpdateLoopMouseState>(updateLoopSetting);

		// The pooled list is returned when the using block ends. The capacity of 3 is only an
		// initial size for the loop types written into it.
		using (TempListPool.TList<UpdateLoopType> tempList = TempListPool.GetTList<UpdateLoopType>(3))
		{
			List<UpdateLoopType> updateLoops = tempList.list;

			EnumConverter.ToUpdateLoopTypes(updateLoopSetting, updateLoops);

			for (int i = 0; i < updateLoops.Count; i++)
			{
				_mouseStates[i] = new RewiredMouseSource.UpdateLoopMouseState(_refreshThrottle, updateLoops[i]);
			}
		}

		// This is cached so DispatchMouseEvent can drop events without taking the lock. It is
		// re-read on focus, update-loop and time-scale pause changes.
		_inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);

		ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
		// Dispose6 turns this off only on the explicit Dispose path, not from the finalizer.
		ThreadSafeUnityInput.mouse.Monitor(true);
		ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
		ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
		ReInput.UpdateEndedEvent += OnUpdateEnded;
	}

	/// <summary>
	/// Besides switching which state Current returns, this gives the shared throttle a chance to
	/// re-read its system value. That happens at most once per refresh interval of
	/// ReInput.realTime.
	/// </summary>
	public void SetUpdateLoop(UpdateLoopType updateLoop)
	{
		_mouseStates.SetUpdateLoop(updateLoop);
		_refreshThrottle.TryRefresh();

		_inputAllowed = ReInput.IsInputAllowed(ControllerType.Mouse);
	}

	/// <summary>
	/// Every per-loop state receives each event, so each update loop accumulates the same input and
	/// clears it on its own frame schedule.
	/// </summary>
	public void DispatchMouseEvent(MouseEvent mouseEvent)
	{
		if (!_inputAllowed)
		{
			return;
		}

		lock (_syncRoot)
		{
			int count = _mouseStates.Count;

			for (int i = 0; i < count; i++)
			{
				_mouseStates[i].ProcessEvent(mouseEvent);
			}
		}
	}

	public void OnResetRequested(bool state)
	{
		ResetAllStates();
	}

	/// <summary>
	/// A reset happens only when the stored value drops, for example from 1 to 0, which gives a
	/// change of -1. A rise from 0 to 1 gives +1 and leaves state untouched.
	/// </summary>
	public void ResetOnFocusLoss(bool state)
	{
		int change = RefreshSwapButtonsSetting();

		if (change < 0)
		{
			ResetAllStates();
		}
	}

	/// <summary>
	/// Returns new minus old value. In the fallback path the value is normalised to 0 or 1, but a
	/// value from ConfigStore is stored as given.
	/// </summary>
	private int RefreshSwapButtonsSetting()
	{
		int previous = _swapButtons;

		int value;
		if (ConfigStore.TryGetState(ConfigKey.bPDLgiNFeAuyZahbHqfZaTbetwc, out value))
		{
			_swapButtons = value;
		}
		else
		{
			_swapButtons = NativeMouseApi.GetSystemMetrics(SystemMetric.LoyqZxVEZukuYQSKGAxymUTZDLw) == 0 ? 0 : 1;
		}

		return _swapButtons - previous;
	}

	/// <summary>
	/// On focus loss while mouse input is disallowed, held buttons are cleared, since they would
	/// otherwise stay set until a matching release event arrived.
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
			ResetAllStates();
		}
	}

	private void OnEditorPauseChanged(bool isPaused)
	{
	}

	/// <summary>
	/// Only the FixedUpdate state is touched, and only when FixedUpdate is part of the configured
	/// loops. Without that check, fixedUpdateSetIndex would not refer to a fixed-update set.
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
			_mouseStates[_mouseStates.fixedUpdateSetIndex].ClearFrameState();
		}
	}

	/// <summary>
	/// The state of the loop that just ended drops its per-frame deltas and one-frame presses,
	/// guarded so this happens once per absolute frame.
	/// </summary>
	private void OnUpdateEnded(UpdateLoopType updateLoop)
	{
		lock (_syncRoot)
		{
			_mouseStates.Get(updateLoop).EndUpdate();
		}
	}

	private void ResetAllStates()
	{
		lock (_syncRoot)
		{
			int count = _mouseStates.Count;

			for (int i = 0; i < count; i++)
			{
				_mouseStates[i].ResetState();
			}
		}
	}


	// Properties

	public InputSource SourceType
	{
		get
		{
			return (InputSource)5;
		}
	}

	/// <summary>
	/// The map is built on first access and then reused.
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

	public int ButtonCount
	{
		get
		{
			return _buttonCount;
		}
	}

	public int AxisCount
	{
		get
		{
			return _axisCount;
		}
	}

	public Vector2 MousePosition
	{
		get
		{
			return ThreadSafeUnityInput.mouse.mousePosition;
		}
	}

	public Rewired.Controller.Extension ControllerExtension
	{
		get
		{
			return null;
		}
	}

	/// <summary>
	/// Only the state of the current update loop is written out; the lock keeps event dispatch from
	/// changing it mid-copy.
	/// </summary>
	public void UpdateInputData(ControllerDataUpdater dataUpdater)
	{
		lock (_syncRoot)
		{
			_mouseStates.Current.WriteToData(dataUpdater);
		}
	}

	public void Clear()
	{
		ResetAllStates();
	}

	/// <summary>
	/// Splits the shared element identifier list by type into button and axis id arrays. The list
	/// must hold at most 5 buttons and 4 axes, or the index counters run past the fixed-size
	/// arrays.
	/// </summary>
	private HardwareControllerMap_Game CreateHardwareMap()
	{
		ControllerElementIdentifier[] elementIdentifiers = new ControllerElementIdentifier[Consts.rawInputUnifiedMouseElementIdentifiers.Count];

		for (int i = 0; i < elementIdentifiers.Length; i++)
		{
			elementIdentifiers[i] = new ControllerElementIdentifier(Consts.rawInputUnifiedMouseElementIdentifiers[i]);
		}

		int[] buttonElementIds = new int[_buttonCount];
		int[] axisElementIds = new int[_axisCount];

		int buttonIndex = 0;
		int axisIndex = 0;

		for (int i = 0; i < elementIdentifiers.Length; i++)
		{
			if (elementIdentifiers[i].elementType == ControllerElementType.Axis)
			{
				axisElementIds[axisIndex++] = elementIdentifiers[i].id;
			}
			else if (elementIdentifiers[i].elementType == ControllerElementType.Button)
			{
				buttonElementIds[buttonIndex++] = elementIdentifiers[i].id;
			}
		}

		AxisCalibrationData[] calibrationData = new AxisCalibrationData[_axisCount];
		AxisRange[] axisRanges = new AxisRange[_axisCount];
		HardwareAxisInfo[] axisInfos = new HardwareAxisInfo[_axisCount];
		HardwareButtonInfo[] buttonInfos = new HardwareButtonInfo[_buttonCount];

		// All four axes are raw, full-range and relative. Axes 0 and 1, which WriteToData fills
		// with the movement deltas, get sensitivity 100; the two wheel axes get 2.
		for (int i = 0; i < _axisCount; i++)
		{
			calibrationData[i] = AxisCalibrationData.Raw;
			axisRanges[i] = AxisRange.Full;

			float sensitivity;

			switch (i)
			{
				case 0:
				case 1:
					sensitivity = 100f;
					break;
				default:
					sensitivity = 2f;
					break;
			}

			axisInfos[i] = new HardwareAxisInfo(AxisCoordinateMode.Relative, false, sensitivity, SpecialAxisType.None);
		}

		for (int i = 0; i < _buttonCount; i++)
		{
			buttonInfos[i] = new HardwareButtonInfo();
		}

		HardwareJoystickMap.CompoundElement[] compoundElements = null;

		return new HardwareControllerMap_Game("Mouse", default(HardwareControllerMapIdentifier), elementIdentifiers, buttonElementIds, axisElementIds, calibrationData, axisRanges, axisInfos, buttonInfos, compoundElements);
	}

	public void Dispose()
	{
		Dispose6(true);
		GC.SuppressFinalize(this);
	}

	~RewiredMouseSource()
	{
		Dispose6(false);
	}

	/// <summary>
	/// _disposed makes repeated calls no-ops. When called from the finalizer (disposing false),
	/// events are still unsubscribed but the mouse monitor is left on.
	/// </summary>
	protected virtual void Dispose6(bool disposing)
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

	/// <summary>
	/// Accumulates mouse input for a single update loop between clears. _buttonHeld tracks
	/// press/release across events, while the deltas, wheel values and _buttonPressedThisFrame live
	/// only until the next per-frame clear.
	/// </summary>
	private class UpdateLoopMouseState
	{
		// Declarations

		private const int WheelDeltaPerNotch = 120;
		private const int HorizontalWheelFlag = 2048;


		// Fields/Properties

		public readonly UpdateLoopType UpdateLoop;

		public uint Timestamp;

		public uint LastTimestamp;

		public MouseButtonFlags Buttons;

		public float DeltaX;
		public float DeltaY;

		public float WheelVertical;
		public float WheelHorizontal;

		private bool[] _buttonHeld;
		private bool[] _buttonPressedThisFrame;

		private RewiredMouseSource.RefreshThrottle _refreshThrottle;
		private uint _lastClearedFrame;
		private int _lastAbsoluteX;
		private int _lastAbsoluteY;
		private bool _hasLastAbsolutePosition;


		private enum ButtonTransition
		{
			NoChange,
			Pressed,
			Released
		}


		public UpdateLoopMouseState
		(
			RewiredMouseSource.RefreshThrottle windowsPrefs,
			UpdateLoopType updateLoop
		)
		{
			_refreshThrottle = windowsPrefs;
			UpdateLoop = updateLoop;

			_buttonHeld = new bool[5];
			_buttonPressedThisFrame = new bool[5];
		}

		/// <summary>
		/// Button bits come from the event's source value; movement and wheel come from the event
		/// fields, with the branch chosen by the Buttons value.
		/// </summary>
		public void ProcessEvent(MouseEvent mouseEvent)
		{
			int buttonFlags;

			bool virtualDesktop;

			int screenWidth;
			int absoluteX;

			int absoluteY;
			int wheelSteps;


			DeviceSource source = mouseEvent.Source;

			// With a source of 0, button processing is skipped entirely, and the wheel tests below
			// match nothing.
			if (source != 0)
			{
				if ((source & DeviceSource.GFokkZVnFeLFxNQgNbLIYKDDtpx) != 0 || (source & DeviceSource.sdarpGnqbTdsjwUPauklMLYkXrz) != 0)
				{
					nint hWnd = NativeMouseApi.yyUbBhiqjJpvQkvcxjxDBmWLCPBJ();

					// When the two native handles match and IsCursorInNonClientArea reports the
					// cursor inside the window frame but outside the client rectangle, the down
					// bits 1 and 4 are cleared. A press there is ignored, while the up bits 2 and
					// 8 survive so releases still register.
					if (NativeMouseApi.fOZjBrWktfyvxzudIgzYGJuxExz() == hWnd && IsCursorInNonClientArea(hWnd))
					{
						source &= (DeviceSource)(-0x2);
						source &= (DeviceSource)(-0x5);
					}
				}

				buttonFlags = (int)source;

				// With the throttle enabled and its system value positive, button indices 0 and 1
				// trade their bit pairs: index 1 reads bits 1/2 and index 0 reads bits 4/8.
				if (_refreshThrottle.IsEnabled && _refreshThrottle.IsActive)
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

			Timestamp = mouseEvent.Flags;

			LastTimestamp = mouseEvent.ExtraInformation;
			Buttons = mouseEvent.Buttons;

			// Relative movement accumulates half of each field, and the vertical field is negated.
			// For example, fields 10 and 4 add 5 to DeltaX and -2 to DeltaY.
			if (Buttons == 0)
			{
				DeltaX += mouseEvent.DeltaY * 0.5f;
				DeltaY += mouseEvent.WheelDelta * 0.5f * -1f;
			}
			else if ((Buttons & MouseButtonFlags.HNTepAbAEVTesjcpSlPKHZYVqPMN) != 0)
			{
				virtualDesktop = (Buttons & MouseButtonFlags.JZTgmCSaRQlhQcKSYvjqaoTcfSC) != 0;

				screenWidth = NativeMouseApi.GetSystemMetrics(virtualDesktop ? SystemMetric.gljaFYnZITtGDLMMgRirBJmUEzDa : SystemMetric.cJnUDkkQqpBpSnFxAZQRizlHFmq);

				int screenHeight = NativeMouseApi.GetSystemMetrics(virtualDesktop ? SystemMetric.qqBALxHjDaFxcRvifFdwFRJPGTp : SystemMetric.WEwplmoaVjNdTeadfrmqzVxMHPZ);

				// Absolute coordinates are scaled from 0..65535 to pixels, with Y flipped. For
				// example, 32767 across a width of 1920 gives 959, and WheelDelta 0 maps to the
				// full screen height.
				absoluteX = (int)(mouseEvent.DeltaY / 65535f * screenWidth);
				absoluteY = (int)((65535f - mouseEvent.WheelDelta) / 65535f * screenHeight);

				// The first absolute event only seeds the last position, so it contributes a delta
				// of 0 instead of a jump from the origin.
				if (!_hasLastAbsolutePosition)
				{
					_lastAbsoluteX = absoluteX;
					_lastAbsoluteY = absoluteY;

					_hasLastAbsolutePosition = true;
				}

				DeltaX += (absoluteX - _lastAbsoluteX) * 0.5f;
				DeltaY += (absoluteY - _lastAbsoluteY) * 0.5f;

				_lastAbsoluteX = absoluteX;
				_lastAbsoluteY = absoluteY;
			}
			else
			{
				// This path overwrites the deltas rather than adding to them.
				DeltaX = mouseEvent.DeltaY;
				DeltaY = mouseEvent.WheelDelta;
			}

			if (mouseEvent.DeltaX != 0)
			{
				// Values below one notch count as a single step in their direction; larger values
				// divide by 120 with truncation. For example, -60 gives -1, 240 gives 2, and 300
				// gives 2.
				wheelSteps = Rewired.Utils.MathTools.Abs(mouseEvent.DeltaX) < WheelDeltaPerNotch ? Rewired.Utils.MathTools.Sign(mouseEvent.DeltaX) : mouseEvent.DeltaX / WheelDeltaPerNotch;

				if ((source & DeviceSource.mYqvIXhvLoQsMFPMEgpByMLibbg) != 0)
				{
					WheelVertical += wheelSteps;
				}
				else if ((source & (DeviceSource)HorizontalWheelFlag) != 0)
				{
					WheelHorizontal += wheelSteps;
				}
			}
		}

		/// <summary>
		/// A button reads as down if it is held or was pressed since the last clear, so a press and
		/// release within one frame still reports as pressed once.
		/// </summary>
		public void WriteToData(ControllerDataUpdater dataUpdater)
		{
			float[] axisValues = dataUpdater.axisValues;
			{
				axisValues[0] = DeltaX;
				axisValues[1] = DeltaY;
				axisValues[2] = WheelVertical;
				axisValues[3] = WheelHorizontal;
			}

			bool[] buttonValues = dataUpdater.buttonValues;
			{
				for (int i = 0; i < 5; i++)
				{
					buttonValues[i] = _buttonHeld[i] || _buttonPressedThisFrame[i];
				}

				ClearOncePerFrame();
			}
		}

		public void EndUpdate()
		{
			ClearOncePerFrame();
		}

		/// <summary>
		/// ReInput.absFrame guards this so WriteToData and EndUpdate in the same frame clear only
		/// once. Input that arrives after the first clear in a frame carries into the next frame's
		/// values.
		/// </summary>
		private void ClearOncePerFrame()
		{
			if (_lastClearedFrame == ReInput.absFrame)
			{
				return; // already refreshed the input data this absolute frame
			}

			ClearFrameState();

			_lastClearedFrame = ReInput.absFrame;
		}

		/// <summary>
		/// Unlike ClearFrameState, this also drops held buttons, the Buttons value, LastTimestamp
		/// and the absolute-position seed, so the next absolute event re-seeds.
		/// </summary>
		public void ResetState()
		{
			DeltaX = 0f;
			DeltaY = 0f;

			LastTimestamp = 0u;
			Buttons = MouseButtonFlags.YhoFWuiccmzQoUKBUmqzvcFdzBY;

			WheelVertical = 0f;
			WheelHorizontal = 0f;

			Array.Clear(_buttonHeld, 0, 5);
			Array.Clear(_buttonPressedThisFrame, 0, 5);

			_hasLastAbsolutePosition = false;
		}

		public void ClearFrameState()
		{
			DeltaX = 0f;
			DeltaY = 0f;

			WheelVertical = 0f;
			WheelHorizontal = 0f;

			Array.Clear(_buttonPressedThisFrame, 0, 5);
		}

		private bool IsPressedWithoutRelease(int flags, int downFlag, int upFlag)
		{
			if ((flags & downFlag) == downFlag && (flags & upFlag) != upFlag)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Both bits set in one event count as NoChange. For example, flags 3 with bits 1/2 gives
		/// NoChange, flags 1 gives Pressed, and flags 2 gives Released.
		/// </summary>
		private ButtonTransition GetTransition(int flags, int downFlag, int upFlag)
		{
			if ((flags & downFlag) == downFlag)
			{
				if ((flags & upFlag) == upFlag)
				{
					return ButtonTransition.NoChange;
				}
				else
				{
					return ButtonTransition.Pressed;
				}
			}
			else if ((flags & upFlag) == upFlag)
			{
				return ButtonTransition.Released;
			}

			return ButtonTransition.NoChange;
		}

		/// <summary>
		/// A Pressed transition always marks the one-frame flag, even when the button was already
		/// held; the held flag changes only on an actual transition.
		/// </summary>
		private void UpdateButton(int index, int flags, int downFlag, int upFlag)
		{
			ButtonTransition transition = GetTransition(flags, downFlag, upFlag);

			if (_buttonHeld[index])
			{
				if (transition == ButtonTransition.Released)
				{
					_buttonHeld[index] = false;
				}
			}
			else
			{
				if (transition == ButtonTransition.Pressed)
				{
					_buttonHeld[index] = true;
				}
			}

			if (transition == ButtonTransition.Pressed)
			{
				_buttonPressedThisFrame[index] = true;
			}
		}

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		private static extern bool CloseDesktop(nint hDesktop);

		/// <summary>
		/// Returns true only when the cursor lies outside the client rectangle yet inside the
		/// window rectangle. Any failed native call makes it return false. The client rectangle is
		/// compared in client coordinates, relative to the client origin.
		/// </summary>
		private static bool IsCursorInNonClientArea(nint hWnd)
		{
			// The input desktop handle is used only as an availability check and is closed right
			// away.
			nint desktop = NativeMouseApi.OpenInputDesktop(0u, false, 0u);

			if (desktop == IntPtr.Zero)
			{
				return false;
			}
			CloseDesktop(desktop);

			CursorSnapshot clientOrigin;
			if (!NativeMouseApi.ClientToScreen(hWnd, out clientOrigin))
			{
				return false;
			}

			CursorSnapshot cursor;
			if (!NativeMouseApi.GetCursorPos(out cursor))
			{
				return false;
			}

			ScreenBounds clientBounds;
			if (!NativeMouseApi.GetClientRect(hWnd, out clientBounds))
			{
				return false;
			}

			int x = cursor.X - clientOrigin.X;
			int y = cursor.Y - clientOrigin.Y;

			if (x >= 0 && y >= 0 && x <= clientBounds.Right && y <= clientBounds.Bottom)
			{
				return false;
			}

			ScreenBounds windowBounds;
			if (!NativeMouseApi.GetWindowRect(hWnd, out windowBounds))
			{
				return false;
			}

			if (cursor.X < windowBounds.Left)
			{
				return false;
			}

			if (cursor.X > windowBounds.Right)
			{
				return false;
			}

			return cursor.Y >= windowBounds.Top && cursor.Y <= windowBounds.Bottom;
		}
	}

	/// <summary>
	/// Caches one system metric as IsActive, refreshed on demand but at most once per interval when
	/// TryRefresh is used. _frameBudget defaults to 10 and is re-read from the system only while
	/// PollingEnabled is true.
	/// </summary>
	private class RefreshThrottle
	{
		// Fields

		private bool _enabled;
		private bool _isActive;
		private bool _pollingEnabled;

		private int _frameBudget = 10;

		private readonly float _refreshInterval;
		private double _nextRefreshTime;


		public bool IsEnabled
		{
			get
			{
				return _enabled;
			}

			// Changing the value refreshes immediately and schedules the next refresh; setting the
			// same value does nothing.
			set
			{
				if (value != _enabled)
				{
					_enabled = value;

					Refresh(true);
				}
			}
		}

		public bool IsActive
		{
			get
			{
				return _isActive;
			}
		}

		public bool PollingEnabled
		{
			get
			{
				return _pollingEnabled;
			}

			set
			{
				if (_pollingEnabled == value)
				{
					return;
				}

				_pollingEnabled = value;

				Refresh(true);
			}
		}

		public int FrameBudget
		{
			get
			{
				return _frameBudget;
			}
		}


		public RefreshThrottle(bool enabled, float refreshInterval)
		{
			_enabled = enabled;

			_refreshInterval = refreshInterval;

			// No next time is scheduled here, so _nextRefreshTime stays 0 and the first TryRefresh
			// refreshes once realTime is at least 0.
			Refresh(false);
		}

		public void TryRefresh()
		{
			if (!_enabled)
			{
				return;
			}

			if (ReInput.realTime >= _nextRefreshTime)
			{
				Refresh(true);
			}
		}

		/// <summary>
		/// scheduleNext is false only from the constructor. Every other refresh pushes the next
		/// allowed TryRefresh refresh to realTime plus the interval, for example 2 seconds with the
		/// value used by RewiredMouseSource.
		/// </summary>
		private void Refresh(bool scheduleNext)
		{
			if (_pollingEnabled)
			{
				NativeMouseApi.SystemParametersInfo(112u, 0u, ref _frameBudget, 0u);
			}

			_isActive = NativeMouseApi.GetSystemMetrics(SystemMetric.risxtKllxuuQVZUBINBjtdfxheQJ) > 0;

			if (scheduleNext)
			{
				_nextRefreshTime = ReInput.realTime + _refreshInterval;
			}
		}
	}
}
