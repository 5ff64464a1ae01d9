/*
 * Turns raw mouse reports into per-update-loop mouse state and hands it to Rewired's controller
 * data each frame. MouseInput keeps one MouseUpdateState per configured update loop.
 * ApplyRawMouseData feeds every report into all of them, and UpdateInputData writes out the
 * current loop's state, both under the syncRoot lock. Each state accumulates movement, wheel steps
 * and presses until the first write or update end in a new frame clears them. One PollingSettings
 * object, shared by all states, periodically re-reads system values that decide whether the first
 * two buttons swap.
 */
using Rewired.Utils;
using System;
using System.Collections.Generic;
using System.Threading;

internal class MouseInput : IDisposable, Rewired.Interfaces.IUnifiedMouseSource
{
	/// <summary>
	/// Holds one update loop's mouse state. heldButtons keeps the down/up state across frames,
	/// while pressedButtons records any press since the last frame clear, so a press and release
	/// inside one frame still reads as down.
	/// </summary>
	private class MouseUpdateState
	{
		private enum ButtonState
		{
			None,
			Pressed,
			Released
		}

		private const int WheelDelta = 120;

		private const int HorizontalWheelFlag = 2048;

		public readonly Rewired.UpdateLoopType UpdateLoop;

		public uint RawX;

		public uint RawY;

		public WheelMode WheelDirection;

		public float DeltaX;

		public float DeltaY;

		public float VerticalWheel;

		public float HorizontalWheel;

		private bool[] heldButtons;

		private bool[] pressedButtons;

		private MouseInput.PollingSettings pollingSettings;

		/// <summary>
		/// Frame of the last delta clear, compared with ReInput.absFrame so deltas clear at most
		/// once per frame; starts at 0.
		/// </summary>
		private uint lastClearedFrame;

		public MouseUpdateState(MouseInput.PollingSettings windowsPrefs, Rewired.UpdateLoopType updateLoop)
		{
			pollingSettings = windowsPrefs;
			UpdateLoop = updateLoop;
			heldButtons = new bool[5];
			pressedButtons = new bool[5];
		}

		public void ReadRawReport(RawMouseReport report)
		{
			ModifierFlags flags = report.ButtonFlags;
			if (flags != ModifierFlags.None)
			{
				// If either flag is set, two window handles from NativeMouseApi match, and the
				// cursor is in that window's non-client area, both flags are stripped before the
				// buttons are decoded.
				if ((flags & ModifierFlags.OptionBit1) != 0 || (flags & ModifierFlags.OptionBit4) != 0)
				{
					IntPtr intPtr = NativeMouseApi.oGdKdrPqYMPOvKrqkSruTDGJEXl();
					if (NativeMouseApi.nAicxtxjOqGAOEJjLzCzQWspkxFr() == intPtr && IsCursorInNonClientArea(intPtr))
					{
						flags &= ~ModifierFlags.OptionBit1;
						flags &= ~ModifierFlags.OptionBit4;
					}
				}
				int buttonFlags = (int)flags;
				// Bits 1/2 and 4/8 are the down/up pairs of the first two buttons. When polling is
				// enabled and input is allowed, they go to indices 1 and 0 instead of 0 and 1.
				// Buttons 2 to 4 always use 16/32, 64/128 and 256/512.
				if (pollingSettings.IsEnabled && pollingSettings.IsInputAllowed)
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
			RawX = report.xVeZfDoGyjTHYESkGLBSVLTHwHB;
			RawY = report.UHQXKtzfJOcLZbPMlXTHebfQIJj;
			WheelDirection = report.wsEZanwRwUezDFOMHLRROTAMJpe;
			// When the report's mode is zero, movement is added at half scale with Y negated: X=4,
			// Y=6 adds 2 to DeltaX and -3 to DeltaY. Otherwise the report values replace the
			// deltas.
			if (WheelDirection == 0)
			{
				DeltaX += report.X * 0.5f;
				DeltaY += report.Y * 0.5f * -1f;
			}
			else
			{
				DeltaX = report.X;
				DeltaY = report.Y;
			}
			if (report.ButtonData == 0)
			{
				return;
			}
			// Magnitudes under 120 count as one step in their sign, and larger ones truncate: 60
			// gives 1, -30 gives -1, 240 gives 2, 300 gives 2.
			int wheelSteps = (Rewired.Utils.MathTools.Abs(report.ButtonData) < WheelDelta) ? Rewired.Utils.MathTools.Sign(report.ButtonData) : (report.ButtonData / WheelDelta);
			// The flags choose the wheel that accumulates the steps; with neither flag set the
			// steps are dropped.
			if ((flags & ModifierFlags.OptionBit1024) != 0)
			{
				VerticalWheel += wheelSteps;
			}
			else if ((flags & (ModifierFlags)HorizontalWheelFlag) != 0)
			{
				HorizontalWheel += wheelSteps;
			}
		}

		/// <summary>
		/// Axes 0 and 1 get movement and axis 2 the vertical wheel. A button reads down if held or
		/// pressed since the last clear. The clear runs after the copy, so this write still
		/// delivers everything accumulated up to now.
		/// </summary>
		public void WriteToControllerData(Rewired.ControllerDataUpdater a)
		{
			float[] axisValues = a.axisValues;
			axisValues[0] = DeltaX;
			axisValues[1] = DeltaY;
			axisValues[2] = VerticalWheel;
			bool[] buttonValues = a.buttonValues;
			for (int i = 0; i < 5; i++)
			{
				buttonValues[i] = (heldButtons[i] || pressedButtons[i]);
			}
			ClearIfNewFrame();
		}

		public void UpdateOncePerFrame()
		{
			ClearIfNewFrame();
		}

		/// <summary>
		/// A repeat call in the same frame leaves the accumulated values alone.
		/// </summary>
		private void ClearIfNewFrame()
		{
			if (lastClearedFrame != Rewired.ReInput.absFrame)
			{
				ClearFrameDeltas();
				lastClearedFrame = Rewired.ReInput.absFrame;
			}
		}

		/// <summary>
		/// Unlike ClearFrameDeltas, this also drops held buttons, so a button held across a reset
		/// reads up until a new press arrives.
		/// </summary>
		public void ResetAll()
		{
			DeltaX = 0f;
			DeltaY = 0f;
			RawY = 0u;
			WheelDirection = WheelMode.UuVdioAJBnGvPseBHpLOedTHpFyQ;
			VerticalWheel = 0f;
			HorizontalWheel = 0f;
			Array.Clear(heldButtons, 0, 5);
			Array.Clear(pressedButtons, 0, 5);
		}

		/// <summary>
		/// heldButtons is kept, so a button still down stays reported across frames.
		/// </summary>
		public void ClearFrameDeltas()
		{
			DeltaX = 0f;
			DeltaY = 0f;
			VerticalWheel = 0f;
			HorizontalWheel = 0f;
			Array.Clear(pressedButtons, 0, 5);
		}

		/// <summary>
		/// The down bit alone gives Pressed and the up bit alone gives Released. Both or neither
		/// give None, so a report carrying both bits changes nothing.
		/// </summary>
		private ButtonState GetButtonState(int flags, int downFlag, int upFlag)
		{
			if ((flags & downFlag) != downFlag)
			{
				if ((flags & upFlag) != upFlag)
				{
					return ButtonState.None;
				}
				return ButtonState.Released;
			}
			if ((flags & upFlag) != upFlag)
			{
				return ButtonState.Pressed;
			}
			return ButtonState.None;
		}

		/// <summary>
		/// Pressed sets the held flag and Released clears it. pressedButtons is cleared only by
		/// ClearFrameDeltas, so a press followed by a release later in the same frame is still
		/// reported once.
		/// </summary>
		private void UpdateButton(int index, int flags, int downFlag, int upFlag)
		{
			ButtonState state = GetButtonState(flags, downFlag, upFlag);
			if (this.heldButtons[index])
			{
				if (state == ButtonState.Released)
				{
					this.heldButtons[index] = false;
				}
			}
			else if (state == ButtonState.Pressed)
			{
				this.heldButtons[index] = true;
			}
			if (state == ButtonState.Pressed)
			{
				this.pressedButtons[index] = true;
			}
		}

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		private static extern bool CloseDesktop(IntPtr hDesktop);

		/// <summary>
		/// True only when the cursor is outside the client rectangle but inside the whole window
		/// rectangle. Any failed native call gives false.
		/// </summary>
		private static bool IsCursorInNonClientArea(IntPtr windowHandle)
		{
			// The desktop handle is only checked for success and then closed at once.
			IntPtr desktopHandle = NativeMouseApi.OpenInputDesktop(0u, false, 0u);
			if (desktopHandle == IntPtr.Zero)
			{
				return false;
			}
			CloseDesktop(desktopHandle);
			if (!NativeMouseApi.ClientToScreen(windowHandle, out ExtraHookInfo clientOrigin))
			{
				return false;
			}
			if (!NativeMouseApi.GetCursorPos(out ExtraHookInfo cursor))
			{
				return false;
			}
			if (!NativeMouseApi.GetClientRect(windowHandle, out ScreenBounds clientBounds))
			{
				return false;
			}
			// With clientOrigin (100,50) and cursor (90,60), clientX is -10. The cursor is then
			// outside the client area, and the window rectangle decides.
			int clientX = cursor.X - clientOrigin.X;
			int clientY = cursor.Y - clientOrigin.Y;
			if (clientX >= 0 && clientY >= 0 && clientX <= clientBounds.Right && clientY <= clientBounds.Bottom)
			{
				return false;
			}
			if (!NativeMouseApi.GetWindowRect(windowHandle, out ScreenBounds windowBounds))
			{
				return false;
			}
			return cursor.X >= windowBounds.Left && cursor.X <= windowBounds.Right && cursor.Y >= windowBounds.Top && cursor.Y <= windowBounds.Bottom;
		}
	}

	/// <summary>
	/// Cached system values shared by every MouseUpdateState. Changing IsEnabled or
	/// IsRefreshEnabled refreshes them at once. While enabled, TickRefresh repeats the refresh
	/// every refreshInterval seconds of ReInput.realTime.
	/// </summary>
	private class PollingSettings
	{
		private bool enabled;

		private bool inputAllowed;

		private bool refreshEnabled;

		private readonly float refreshInterval;

		private float nextRefreshTime;

		/// <summary>
		/// Stays 10 until refreshEnabled is set, since only then does Refresh overwrite it.
		/// </summary>
		private int updateRate = 10;

		public bool IsEnabled
		{
			get
			{
				return enabled;
			}
			set
			{
				if (value != enabled)
				{
					enabled = value;
					Refresh(true);
				}
			}
		}

		public bool IsInputAllowed
		{
			get
			{
				return inputAllowed;
			}
		}

		public bool IsRefreshEnabled
		{
			get
			{
				return refreshEnabled;
			}
			set
			{
				if (refreshEnabled != value)
				{
					refreshEnabled = value;
					Refresh(true);
				}
			}
		}

		public int UpdateRate
		{
			get
			{
				return updateRate;
			}
		}

		/// <summary>
		/// Refresh(false) leaves nextRefreshTime at 0, so the first TickRefresh while enabled
		/// refreshes again and starts the schedule.
		/// </summary>
		public PollingSettings(bool enabled, float refreshInterval)
		{
			this.enabled = enabled;
			this.refreshInterval = refreshInterval;
			Refresh(false);
		}

		public void TickRefresh()
		{
			if (enabled && Rewired.ReInput.realTime >= nextRefreshTime)
			{
				Refresh(true);
			}
		}

		private void Refresh(bool scheduleNext)
		{
			if (refreshEnabled)
			{
				NativeMouseApi.SystemParametersInfo(112u, 0u, ref updateRate, 0u);
			}
			inputAllowed = (NativeMouseApi.GetSystemMetrics(NativeStatus.xWVLHKGzQfdXwzGPLFmEnQrnyqg) > 0);
			if (scheduleNext)
			{
				nextRefreshTime = Rewired.ReInput.realTime + refreshInterval;
			}
		}
	}

	private const int MouseButtonCount = 5;

	private const int MouseAxisCount = 3;

	private const bool DefaultPollingEnabled = true;

	private const float DefaultRefreshInterval = 2f;

	/// <summary>
	/// One MouseUpdateState per loop in the update setting, reachable by index or by loop type.
	/// </summary>
	private Rewired.UpdateLoopDataSet<MouseInput.MouseUpdateState> updateLoopData;

	private Rewired.HardwareControllerMap_Game hardwareMap;

	private MouseInput.PollingSettings pollingSettings;

	private bool inputAllowed;

	/// <summary>
	/// Latest value from RefreshHookState; starts at 0.
	/// </summary>
	private int hookState;

	private bool disposed;

	/// <summary>
	/// Guards the MouseUpdateState instances, which raw reports, update-end events, resets and
	/// controller reads all touch.
	/// </summary>
	private readonly object syncRoot = new object();

	public Rewired.InputSource SourceType
	{
		get
		{
			return (Rewired.InputSource)5;
		}
	}

	public Rewired.HardwareControllerMap_Game HardwareMap
	{
		get
		{
			if (hardwareMap == null)
			{
				hardwareMap = CreateHardwareMap();
			}
			return hardwareMap;
		}
	}

	public int ButtonCount
	{
		get
		{
			return 5;
		}
	}

	public int AxisCount
	{
		get
		{
			return 3;
		}
	}

	public UnityEngine.Vector2 MousePosition
	{
		get
		{
			return Rewired.ThreadSafeUnityInput.mouse.mousePosition;
		}
	}

	/// <summary>
	/// RefreshHookState runs first so hookState holds a baseline for later focus checks. Every
	/// state shares the one PollingSettings, created with polling on and a 2-second interval.
	/// </summary>
	public MouseInput(Rewired.Config.UpdateLoopSetting updateLoopSetting)
	{
		RefreshHookState();
		pollingSettings = new MouseInput.PollingSettings(true, 2f);
		updateLoopData = new Rewired.UpdateLoopDataSet<MouseInput.MouseUpdateState>(updateLoopSetting);
		using (TempListPool.TList<Rewired.UpdateLoopType> tList = Rewired.Utils.TempListPool.GetTList<Rewired.UpdateLoopType>(3))
		{
			List<Rewired.UpdateLoopType> list = tList.list;
			Rewired.EnumConverter.ToUpdateLoopTypes(updateLoopSetting, list);
			for (int i = 0; i < list.Count; i++)
			{
				updateLoopData[i] = new MouseInput.MouseUpdateState(pollingSettings, list[i]);
			}
		}
		inputAllowed = Rewired.ReInput.IsInputAllowed(Rewired.ControllerType.Mouse);
		// Detached in ReleaseResources. Until then these static events keep this instance
		// reachable.
		Rewired.ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
		Rewired.ThreadSafeUnityInput.mouse.Monitor(true);
		Rewired.ReInput.EditorPauseChangedEvent += OnEditorPauseChanged;
		Rewired.ReInput.TimeScalePauseChangedEvent += OnTimeScalePauseChanged;
		Rewired.ReInput.UpdateEndedEvent += OnUpdateEnded;
	}

	/// <summary>
	/// Selects the loop whose state UpdateInputData writes, ticks the polling refresh and re-reads
	/// whether mouse input is allowed.
	/// </summary>
	public void ProcessUpdateLoop(Rewired.UpdateLoopType a)
	{
		updateLoopData.SetUpdateLoop(a);
		pollingSettings.TickRefresh();
		inputAllowed = Rewired.ReInput.IsInputAllowed(Rewired.ControllerType.Mouse);
	}

	/// <summary>
	/// Reports that arrive while input is disallowed are dropped before the lock. Each accepted
	/// report goes to every loop's state.
	/// </summary>
	public void ApplyRawMouseData(RawMouseReport a)
	{
		if (!inputAllowed)
		{
			return;
		}
		object obj;
		Monitor.Enter(obj = syncRoot);
		try
		{
			int count = updateLoopData.Count;
			for (int i = 0; i < count; i++)
			{
				updateLoopData[i].ReadRawReport(a);
			}
		}
		finally
		{
			Monitor.Exit(obj);
		}
	}

	public void HandlePauseChanged(bool a)
	{
		ResetAllStates();
	}

	/// <summary>
	/// Resets only when the hook state drops, e.g. 1 to 0 gives -1.
	/// </summary>
	public void ResetIfFocusLost(bool a)
	{
		int change = RefreshHookState();
		if (change < 0)
		{
			ResetAllStates();
		}
	}

	/// <summary>
	/// Returns the new minus the old state. A value from ConfigReader overrides the system metric,
	/// which maps to 0 when zero and 1 otherwise.
	/// </summary>
	private int RefreshHookState()
	{
		int previousState = hookState;
		if (ConfigReader.HQhsWuiQkUSEGRNJyLzAnlaOQkW(ConfigKey.dbyarwkbcVYZiCcnGORaujDkItGB, out int configuredState))
		{
			hookState = configuredState;
		}
		else
		{
			hookState = ((NativeMouseApi.GetSystemMetrics(NativeStatus.JYDWXxwyPbJUjgSGVbQLkDJNHfS) == 0) ? 0 : 1);
		}
		return hookState - previousState;
	}

	/// <summary>
	/// Only losing focus while input is disallowed resets the states.
	/// </summary>
	private void OnApplicationFocusChanged(bool a)
	{
		inputAllowed = Rewired.ReInput.IsInputAllowed(Rewired.ControllerType.Mouse);
		if (!a && !inputAllowed)
		{
			ResetAllStates();
		}
	}

	private void OnEditorPauseChanged(bool a)
	{
	}

	/// <summary>
	/// Applies only when FixedUpdate is configured. Then just the fixed-update state's per-frame
	/// values are cleared, and held buttons stay.
	/// </summary>
	private void OnTimeScalePauseChanged(bool a)
	{
		if ((Rewired.ReInput.configVars.updateLoop & Rewired.Config.UpdateLoopSetting.FixedUpdate) == 0)
		{
			return;
		}
		inputAllowed = Rewired.ReInput.IsInputAllowed(Rewired.ControllerType.Mouse);
		object obj;
		Monitor.Enter(obj = syncRoot);
		try
		{
			updateLoopData[updateLoopData.fixedUpdateSetIndex].ClearFrameDeltas();
		}
		finally
		{
			Monitor.Exit(obj);
		}
	}

	/// <summary>
	/// Clears a loop's deltas at the end of its update even when UpdateInputData did not run for it
	/// in this frame.
	/// </summary>
	private void OnUpdateEnded(Rewired.UpdateLoopType a)
	{
		object obj;
		Monitor.Enter(obj = syncRoot);
		try
		{
			updateLoopData.Get(a).UpdateOncePerFrame();
		}
		finally
		{
			Monitor.Exit(obj);
		}
	}

	private void ResetAllStates()
	{
		object obj;
		Monitor.Enter(obj = syncRoot);
		try
		{
			int count = updateLoopData.Count;
			for (int i = 0; i < count; i++)
			{
				updateLoopData[i].ResetAll();
			}
		}
		finally
		{
			Monitor.Exit(obj);
		}
	}

	public void UpdateInputData(Rewired.ControllerDataUpdater dataUpdater)
	{
		object obj;
		Monitor.Enter(obj = syncRoot);
		try
		{
			updateLoopData.Current.WriteToControllerData(dataUpdater);
		}
		finally
		{
			Monitor.Exit(obj);
		}
	}

	public void Clear()
	{
		ResetAllStates();
	}

	/// <summary>
	/// Elements 0-2 are axes and the rest buttons, so buttonIds take elements 3-7 and the name list
	/// needs at least 8 entries. A missing positive or negative name becomes an empty string.
	/// </summary>
	private Rewired.HardwareControllerMap_Game CreateHardwareMap()
	{
		Rewired.ControllerElementIdentifier[] elements = new Rewired.ControllerElementIdentifier[Rewired.Consts.rawInputUnifiedMouseElementNames.Count];
		for (int i = 0; i < elements.Length; i++)
		{
			Rewired.ControllerElementType elementType = (i < 3) ? Rewired.ControllerElementType.Axis : Rewired.ControllerElementType.Button;
			elements[i] = new Rewired.ControllerElementIdentifier(Rewired.Consts.rawInputUnifiedMouseElementIdentifierIds[i], Rewired.Consts.rawInputUnifiedMouseElementNames[i], (i < Rewired.Consts.rawInputUnifiedMouseAxisPositiveNames.Count) ? Rewired.Consts.rawInputUnifiedMouseAxisPositiveNames[i] : string.Empty, (i < Rewired.Consts.rawInputUnifiedMouseAxisNegativeNames.Count) ? Rewired.Consts.rawInputUnifiedMouseAxisNegativeNames[i] : string.Empty, elementType, true);
		}
		int[] buttonIds = new int[5];
		int[] axisIds = new int[3];
		for (int j = 0; j < 3; j++)
		{
			axisIds[j] = elements[j].id;
		}
		for (int k = 0; k < 5; k++)
		{
			buttonIds[k] = elements[k + 3].id;
		}
		Rewired.AxisCalibrationData[] calibrations = new Rewired.AxisCalibrationData[3];
		Rewired.AxisRange[] axisRanges = new Rewired.AxisRange[3];
		Rewired.Data.Mapping.HardwareAxisInfo[] axisInfos = new Rewired.Data.Mapping.HardwareAxisInfo[3];
		Rewired.Data.Mapping.HardwareButtonInfo[] buttonInfos = new Rewired.Data.Mapping.HardwareButtonInfo[5];
		for (int axis = 0; axis < 3; axis++)
		{
			calibrations[axis] = Rewired.AxisCalibrationData.Raw;
			axisRanges[axis] = Rewired.AxisRange.Full;
			// X and Y get a scale of 100 and the wheel 2.
			float axisScale = (axis == 0 || axis == 1) ? 100f : 2f;
			axisInfos[axis] = new Rewired.Data.Mapping.HardwareAxisInfo(Rewired.AxisCoordinateMode.Relative, false, axisScale, Rewired.Data.Mapping.SpecialAxisType.None);
		}
		for (int button = 0; button < 5; button++)
		{
			buttonInfos[button] = new Rewired.Data.Mapping.HardwareButtonInfo();
		}
		return new Rewired.HardwareControllerMap_Game("Mouse", default(Rewired.HardwareControllerMapIdentifier), elements, buttonIds, axisIds, calibrations, axisRanges, axisInfos, buttonInfos, null);
	}

	public void Dispose()
	{
		ReleaseResources(true);
		GC.SuppressFinalize(this);
	}

	~MouseInput()
	{
		ReleaseResources(false);
	}

	/// <summary>
	/// The disposed flag makes repeat calls do nothing. Handlers are detached on both paths, but
	/// the mouse monitor is switched off only by Dispose.
	/// </summary>
	protected virtual void ReleaseResources(bool disposing)
	{
		if (disposed)
		{
			return;
		}
		Rewired.ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
		Rewired.ReInput.EditorPauseChangedEvent -= OnEditorPauseChanged;
		Rewired.ReInput.TimeScalePauseChangedEvent -= OnTimeScalePauseChanged;
		Rewired.ReInput.UpdateEndedEvent -= OnUpdateEnded;
		if (disposing)
		{
			Rewired.ThreadSafeUnityInput.mouse.Monitor(false);
		}
		disposed = true;
	}
}
