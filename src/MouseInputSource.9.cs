/*
 * Collects mouse events into one state buffer per update loop and hands the active loop's buffer
 * to a controller data updater. The constructor builds a buffer for each loop type the setting
 * yields, and the first one becomes active. DispatchMouseEvent applies each event to every buffer
 * under one lock. ChangeUpdateLoop picks the buffer that UpdateInputData copies and then clears,
 * and OnUpdateEnded clears the buffer of the loop that just finished. All buffers share one
 * RefreshTimer, which decides whether the first two buttons trade places, and focus loss or Clear
 * wipes all buffered state.
 */
using System;
using System.Collections.Generic;

internal class MouseInputSource : System.IDisposable, Rewired.Interfaces.IUnifiedMouseSource
{
	private const int MaxButtons = 5;

	private const int MaxAxes = 3;

	private const bool DefaultRefreshEnabled = true;

	private const float DefaultRefreshInterval = 2f;

	private Rewired.UpdateLoopType currentUpdateLoop;

	/// <summary>
	/// Keyed by update loop type cast to int, but the loops below also index it by position from 0
	/// to bufferCount - 1.
	/// </summary>
	private Rewired.Utils.Classes.Data.IndexedDictionary<int, MouseInputSource.MouseStateBuffer> buffers;

	/// <summary>
	/// The buffer read by UpdateInputData; the constructor sets it to the first buffer and
	/// ChangeUpdateLoop replaces it.
	/// </summary>
	private MouseInputSource.MouseStateBuffer activeBuffer;

	private readonly int bufferCount;

	private Rewired.HardwareControllerMap_Game defaultMap;

	private MouseInputSource.RefreshTimer refreshTimer;

	/// <summary>
	/// Cached result of ReInput.IsInputAllowed, refreshed in the constructor, in ChangeUpdateLoop
	/// and on focus changes.
	/// </summary>
	private bool inputAllowed;

	private bool disposed;

	/// <summary>
	/// One lock serializes event application, frame clearing, resets and copying across all
	/// buffers.
	/// </summary>
	private readonly object syncRoot = new object();

	public Rewired.InputSource Source
	{
		get
		{
			return (Rewired.InputSource)5;
		}
	}

	public Rewired.HardwareControllerMap_Game DefaultMap
	{
		get
		{
			// Built lazily on first access and then cached for every later read.
			if (this.defaultMap == null)
			{
				this.defaultMap = this.CreateDefaultMap();
			}
			return this.defaultMap;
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

	public MouseInputSource(Rewired.Config.UpdateLoopSetting updateLoopSetting)
	{
		this.buffers = new Rewired.Utils.Classes.Data.IndexedDictionary<int, MouseInputSource.MouseStateBuffer>();
		// A single timer shared by every buffer: enabled, with a 2-unit interval measured against
		// ReInput.realTime.
		this.refreshTimer = new MouseInputSource.RefreshTimer(true, 2f);
		using (Rewired.Utils.TempListPool.TList<Rewired.UpdateLoopType> tList = Rewired.Utils.TempListPool.GetTList<Rewired.UpdateLoopType>(3))
		{
			List<Rewired.UpdateLoopType> list = tList.list;
			// Fills the pooled list with the loop types the setting enables; if it yields two
			// types, two buffers are keyed by them, bufferCount ends at 2 and the first buffer is
			// active.
			Rewired.EnumConverter.ToUpdateLoopTypes(updateLoopSetting, list);
			int i = 0;
			int count = list.Count;
			while (i < count)
			{
				MouseInputSource.MouseStateBuffer buffer = new MouseInputSource.MouseStateBuffer(this.refreshTimer);
				this.buffers.Add((int)list[i], buffer);
				if (this.activeBuffer == null)
				{
					this.activeBuffer = buffer;
				}
				this.bufferCount++;
				i++;
			}
		}
		this.inputAllowed = Rewired.ReInput.IsInputAllowed(Rewired.ControllerType.Mouse);
		Rewired.ReInput.ApplicationFocusChangedEvent += new Action<bool>(this.OnApplicationFocusChanged);
		Rewired.ThreadSafeUnityInput.mouse.Monitor(true);
		Rewired.ReInput.UpdateEndedEvent += new Action<Rewired.UpdateLoopType>(this.OnUpdateEnded);
	}

	public void ChangeUpdateLoop(Rewired.UpdateLoopType updateLoop)
	{
		// Switching to the same loop skips the lookup, but the timer tick and the input-allowed
		// refresh run on every call.
		if (updateLoop != this.currentUpdateLoop)
		{
			this.currentUpdateLoop = updateLoop;
			this.activeBuffer = this.buffers.GetValue((int)updateLoop);
		}
		this.refreshTimer.Tick();
		this.inputAllowed = Rewired.ReInput.IsInputAllowed(Rewired.ControllerType.Mouse);
	}

	public void DispatchMouseEvent(MouseEventData eventData)
	{
		// Events that arrive while input is disallowed are dropped, not queued.
		if (!this.inputAllowed)
		{
			return;
		}
		object lockObject = this.syncRoot;
		lock (lockObject)
		{
			// Every buffer gets the same event, so each loop sees all input since its own last
			// clear.
			for (int i = 0; i < this.bufferCount; i++)
			{
				this.buffers[i].ApplyEvent(eventData);
			}
		}
	}

	public void HandleFocusReset(bool focused)
	{
		this.ResetBuffers();
	}

	private void OnApplicationFocusChanged(bool hasFocus)
	{
		this.inputAllowed = Rewired.ReInput.IsInputAllowed(Rewired.ControllerType.Mouse);
		// Buffers are reset only when focus is lost and input is no longer allowed; gaining focus
		// just refreshes the flag.
		if (!hasFocus && !this.inputAllowed)
		{
			this.ResetBuffers();
		}
	}

	private void OnUpdateEnded(Rewired.UpdateLoopType updateLoop)
	{
		object lockObject = this.syncRoot;
		lock (lockObject)
		{
			// Clears the per-frame values of the loop that ended; the frame guard in
			// ClearFrameState stops a second clear within the same frame.
			this.buffers.GetValue((int)updateLoop).EndFrame();
		}
	}

	/// <summary>
	/// A full reset that also drops held buttons, unlike the per-frame clear.
	/// </summary>
	private void ResetBuffers()
	{
		object lockObject = this.syncRoot;
		lock (lockObject)
		{
			for (int i = 0; i < this.bufferCount; i++)
			{
				this.buffers[i].ResetAll();
			}
		}
	}

	public void UpdateInputData(Rewired.ControllerDataUpdater dataUpdater)
	{
		object lockObject = this.syncRoot;
		lock (lockObject)
		{
			// Copying also clears this buffer's per-frame state, so each frame's deltas are
			// reported once.
			this.activeBuffer.CopyToDataUpdater(dataUpdater);
		}
	}

	public void Clear()
	{
		this.ResetBuffers();
	}

	private Rewired.HardwareControllerMap_Game CreateDefaultMap()
	{
		Rewired.ControllerElementIdentifier[] elements = new Rewired.ControllerElementIdentifier[Rewired.Consts.rawInputUnifiedMouseElementNames.Count];
		int i = 0;
		while (i < elements.Length)
		{
			// The first three elements are axes and the rest are buttons.
			Rewired.ControllerElementType controllerElementType = (i < 3) ? Rewired.ControllerElementType.Axis : Rewired.ControllerElementType.Button;
			// Positive and negative names fall back to empty strings when their lists are shorter
			// than the element list.
			elements[i] = new Rewired.ControllerElementIdentifier(Rewired.Consts.rawInputUnifiedMouseElementIdentifierIds[i], Rewired.Consts.rawInputUnifiedMouseElementNames[i], (i < Rewired.Consts.rawInputUnifiedMouseAxisPositiveNames.Count) ? Rewired.Consts.rawInputUnifiedMouseAxisPositiveNames[i] : string.Empty, (i < Rewired.Consts.rawInputUnifiedMouseAxisNegativeNames.Count) ? Rewired.Consts.rawInputUnifiedMouseAxisNegativeNames[i] : string.Empty, controllerElementType, true);
			i++;
		}
		int[] buttonIds = new int[5];
		int[] axisIds = new int[3];
		// Axis ids come from elements 0 to 2 and button ids from elements 3 to 7, so the element
		// lists need at least eight entries.
		for (int j = 0; j < 3; j++)
		{
			axisIds[j] = elements[j].id;
		}
		for (int k = 0; k < 5; k++)
		{
			buttonIds[k] = elements[k + 3].id;
		}
		Rewired.AxisCalibrationData[] calibrations = new Rewired.AxisCalibrationData[3];
		Rewired.AxisRange[] ranges = new Rewired.AxisRange[3];
		Rewired.Data.Mapping.HardwareAxisInfo[] axisInfos = new Rewired.Data.Mapping.HardwareAxisInfo[3];
		// Every axis is raw, full range and relative, matching the per-frame deltas the buffers
		// report.
		for (int l = 0; l < 3; l++)
		{
			calibrations[l] = Rewired.AxisCalibrationData.Raw;
			ranges[l] = Rewired.AxisRange.Full;
			axisInfos[l] = new Rewired.Data.Mapping.HardwareAxisInfo(Rewired.AxisCoordinateMode.Relative, false, Rewired.Data.Mapping.SpecialAxisType.None);
		}
		Rewired.Data.Mapping.HardwareButtonInfo[] buttonInfos = new Rewired.Data.Mapping.HardwareButtonInfo[5];
		for (int m = 0; m < 5; m++)
		{
			buttonInfos[m] = new Rewired.Data.Mapping.HardwareButtonInfo();
		}
		return new Rewired.HardwareControllerMap_Game("Mouse", default(Rewired.HardwareControllerMapIdentifier), elements, buttonIds, axisIds, calibrations, ranges, axisInfos, buttonInfos, null);
	}

	public void Dispose()
	{
		this.Dispose2(true);
		GC.SuppressFinalize(this);
	}

	~MouseInputSource()
	{
		this.Dispose2(false);
	}

	protected virtual void Dispose2(bool disposing)
	{
		// The disposed flag makes repeated calls do nothing; the mouse monitor is switched off
		// only on explicit disposal, while both handlers are removed on either path.
		if (!this.disposed)
		{
			if (disposing)
			{
				Rewired.ThreadSafeUnityInput.mouse.Monitor(false);
			}
			Rewired.ReInput.ApplicationFocusChangedEvent -= new Action<bool>(this.OnApplicationFocusChanged);
			Rewired.ReInput.UpdateEndedEvent -= new Action<Rewired.UpdateLoopType>(this.OnUpdateEnded);
		}
		this.disposed = true;
	}

	/// <summary>
	/// Accumulates movement, wheel and button state between reads for one update loop.
	/// </summary>
	private class MouseStateBuffer
	{
		private enum ButtonTransition
		{
			None,
			Pressed,
			Released
		}

		/// <summary>
		/// Each wheel event adds WheelDelta divided by this unit, so a delta of 240 adds 2.
		/// </summary>
		private const int WheelDeltaUnit = 120;

		private const int HorizontalWheelFlag = 2048;

		public uint DeviceId;

		public uint Sequence;

		public ScrollPhase CurrentScroll;

		public float DeltaX;

		public float DeltaY;

		public float VerticalWheel;

		public float HorizontalWheel;

		private bool[] buttonHeld;

		private bool[] buttonPressedThisFrame;

		private MouseInputSource.RefreshTimer refreshTimer;

		/// <summary>
		/// The ReInput.absFrame of the last per-frame clear.
		/// </summary>
		private uint lastFrame;

		public MouseStateBuffer(MouseInputSource.RefreshTimer windowsPrefs)
		{
			this.refreshTimer = windowsPrefs;
			this.buttonHeld = new bool[5];
			this.buttonPressedThisFrame = new bool[5];
		}

		public void ApplyEvent(MouseEventData eventData)
		{
			MouseButtonFlags flags = eventData.ButtonFlags;
			if (flags != 0)
			{
				// A left or right press is ignored when the app window is in the foreground and
				// the cursor is over the window's frame outside its client area.
				if ((flags & (MouseButtonFlags.LeftButtonDown | MouseButtonFlags.RightButtonDown)) != 0)
				{
					IntPtr windowHandle = NativeKeyMapper.GetApplicationWindow();
					if (NativeKeyMapper.GetForegroundWindow() == windowHandle && MouseStateBuffer.IsCursorOnNonClientArea(windowHandle))
					{
						flags &= ~(MouseButtonFlags.LeftButtonDown | MouseButtonFlags.RightButtonDown);
					}
				}
				int buttonFlags = (int)flags;
				// When the timer is enabled and reports HasDevice, the first two down/up bit pairs
				// feed buttons 1 and 0 instead of 0 and 1.
				if (this.refreshTimer.IsEnabled && this.refreshTimer.HasDevice)
				{
					this.UpdateButton(1, buttonFlags, 1, 2);
					this.UpdateButton(0, buttonFlags, 4, 8);
				}
				else
				{
					this.UpdateButton(0, buttonFlags, 1, 2);
					this.UpdateButton(1, buttonFlags, 4, 8);
				}
				this.UpdateButton(2, buttonFlags, 16, 32);
				this.UpdateButton(3, buttonFlags, 64, 128);
				this.UpdateButton(4, buttonFlags, 256, 512);
			}
			this.DeviceId = eventData.DeviceId;
			this.Sequence = eventData.Sequence;
			this.CurrentScroll = eventData.CurrentScroll;
			// In the default scroll phase, movement accumulates at half scale with Y negated; two
			// events of DeltaY 4 leave DeltaY at -4. Any other phase replaces the deltas with the
			// latest event's values.
			if (this.CurrentScroll == default(ScrollPhase))
			{
				this.DeltaX += eventData.DeltaX * 0.5f;
				this.DeltaY += eventData.DeltaY * 0.5f * -1f;
			}
			else
			{
				this.DeltaX = eventData.DeltaX;
				this.DeltaY = eventData.DeltaY;
			}
			// The vertical wheel bit wins: when it is set, the return skips the horizontal check.
			if ((flags & MouseButtonFlags.Wheel) != 0)
			{
				this.VerticalWheel += eventData.WheelDelta / WheelDeltaUnit;
				return;
			}
			if ((flags & (MouseButtonFlags)HorizontalWheelFlag) != 0)
			{
				this.HorizontalWheel += eventData.WheelDelta / WheelDeltaUnit;
			}
		}

		public void CopyToDataUpdater(Rewired.ControllerDataUpdater dataUpdater)
		{
			float[] axisValues = dataUpdater.axisValues;
			axisValues[0] = this.DeltaX;
			axisValues[1] = this.DeltaY;
			axisValues[2] = this.VerticalWheel;
			bool[] buttonValues = dataUpdater.buttonValues;
			for (int i = 0; i < 5; i++)
			{
				// A button reads as down if it is held or was pressed this frame, so a press and
				// release within one frame still shows for one read.
				buttonValues[i] = (this.buttonHeld[i] || this.buttonPressedThisFrame[i]);
			}
			this.ClearFrameState();
		}

		public void EndFrame()
		{
			this.ClearFrameState();
		}

		private void ClearFrameState()
		{
			// A second clear in the same frame is skipped, which keeps events that arrived after
			// the first clear.
			if (this.lastFrame == Rewired.ReInput.absFrame)
			{
				return;
			}
			this.DeltaX = 0f;
			this.DeltaY = 0f;
			this.VerticalWheel = 0f;
			this.HorizontalWheel = 0f;
			Array.Clear(this.buttonPressedThisFrame, 0, 5);
			this.lastFrame = Rewired.ReInput.absFrame;
		}

		public void ResetAll()
		{
			this.DeltaX = 0f;
			this.DeltaY = 0f;
			this.Sequence = 0u;
			this.CurrentScroll = ScrollPhase.None;
			this.VerticalWheel = 0f;
			this.HorizontalWheel = 0f;
			Array.Clear(this.buttonHeld, 0, 5);
			Array.Clear(this.buttonPressedThisFrame, 0, 5);
		}

		/// <summary>
		/// Both bits set gives None, only the down bit gives Pressed, only the up bit gives
		/// Released; with down 1 and up 2, flags 3 give None.
		/// </summary>
		private MouseInputSource.MouseStateBuffer.ButtonTransition GetTransition(int flags, int downFlag, int upFlag)
		{
			if ((flags & downFlag) == downFlag)
			{
				if ((flags & upFlag) == upFlag)
				{
					return MouseInputSource.MouseStateBuffer.ButtonTransition.None;
				}
				return MouseInputSource.MouseStateBuffer.ButtonTransition.Pressed;
			}
			else
			{
				if ((flags & upFlag) == upFlag)
				{
					return MouseInputSource.MouseStateBuffer.ButtonTransition.Released;
				}
				return MouseInputSource.MouseStateBuffer.ButtonTransition.None;
			}
		}

		private void UpdateButton(int index, int flags, int downFlag, int upFlag)
		{
			MouseInputSource.MouseStateBuffer.ButtonTransition transition = this.GetTransition(flags, downFlag, upFlag);
			// A release clears the held state only if it was held; a press sets both the held and
			// the pressed-this-frame state.
			if (this.buttonHeld[index] && transition == MouseInputSource.MouseStateBuffer.ButtonTransition.Released)
			{
				this.buttonHeld[index] = false;
			}
			else if (transition == MouseInputSource.MouseStateBuffer.ButtonTransition.Pressed)
			{
				this.buttonHeld[index] = true;
			}
			if (transition == MouseInputSource.MouseStateBuffer.ButtonTransition.Pressed)
			{
				this.buttonPressedThisFrame[index] = true;
			}
		}

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		private static extern bool CloseDesktop(IntPtr hDesktop);

		private static bool IsCursorOnNonClientArea(IntPtr windowHandle)
		{
			// If this handle can't be opened the method returns false, and once it opens it is
			// closed right away; any failed native query below also gives false.
			IntPtr handle = NativeKeyMapper.OpenHandle(0u, false, 0u);
			if (handle == IntPtr.Zero)
			{
				return false;
			}
			CloseDesktop(handle);
			ScreenPoint clientOrigin;
			if (!NativeKeyMapper.GetClientOrigin(windowHandle, out clientOrigin))
			{
				return false;
			}
			ScreenPoint cursor;
			if (!NativeKeyMapper.GetCursorPosition(out cursor))
			{
				return false;
			}
			ScreenBounds clientBounds;
			if (!NativeKeyMapper.GetClientBounds(windowHandle, out clientBounds))
			{
				return false;
			}
			// The cursor is moved into client coordinates; with origin (100,50) and cursor
			// (90,60), x is -10, so the cursor lies outside the client rectangle.
			int x = cursor.X - clientOrigin.X;
			int y = cursor.Y - clientOrigin.Y;
			if (x >= 0 && y >= 0 && x <= clientBounds.Right && y <= clientBounds.Bottom)
			{
				return false;
			}
			ScreenBounds windowBounds;
			if (!NativeKeyMapper.GetWindowBounds(windowHandle, out windowBounds))
			{
				return false;
			}
			// True only when the cursor lies outside the client rectangle but inside the window
			// rectangle, which is in screen coordinates.
			return cursor.X >= windowBounds.Left && cursor.X <= windowBounds.Right && cursor.Y >= windowBounds.Top && cursor.Y <= windowBounds.Bottom;
		}
	}

	/// <summary>
	/// Caches a system metric in HasDevice and re-reads it when built, when IsEnabled or
	/// UseNativeTimer changes value, and on a Tick after the interval passes.
	/// </summary>
	private class RefreshTimer
	{
		private bool enabled;

		private bool hasDevice;

		private bool useNativeTimer;

		private float nextRefreshTime;

		private readonly float refreshInterval;

		/// <summary>
		/// Stays at 10 unless UseNativeTimer is on, in which case each refresh overwrites it from a
		/// native query.
		/// </summary>
		private int pollIntervalMs = 10;

		public bool IsEnabled
		{
			get
			{
				return this.enabled;
			}
			set
			{
				if (value == this.enabled)
				{
					return;
				}
				this.enabled = value;
				this.Refresh(true);
			}
		}

		public bool HasDevice
		{
			get
			{
				return this.hasDevice;
			}
		}

		public bool UseNativeTimer
		{
			get
			{
				return this.useNativeTimer;
			}
			set
			{
				if (this.useNativeTimer == value)
				{
					return;
				}
				this.useNativeTimer = value;
				this.Refresh(true);
			}
		}

		public int PollIntervalMs
		{
			get
			{
				return this.pollIntervalMs;
			}
		}

		public RefreshTimer(bool enabled, float refreshInterval)
		{
			this.enabled = enabled;
			this.refreshInterval = refreshInterval;
			// Passing false leaves nextRefreshTime at zero, so the first enabled Tick refreshes at
			// once.
			this.Refresh(false);
		}

		public void Tick()
		{
			if (!this.enabled)
			{
				return;
			}
			// With realTime 5 and an interval of 2, the next refresh falls due at 7; a Tick at 6
			// returns here.
			if (Rewired.ReInput.realTime < this.nextRefreshTime)
			{
				return;
			}
			this.Refresh(true);
		}

		private void Refresh(bool scheduleNext)
		{
			if (this.useNativeTimer)
			{
				NativeKeyMapper.SystemParametersInfo(112u, 0u, ref this.pollIntervalMs, 0u);
			}
			if (scheduleNext)
			{
				this.nextRefreshTime = Rewired.ReInput.realTime + this.refreshInterval;
			}
			// HasDevice is true only when the metric is greater than zero.
			this.hasDevice = (NativeKeyMapper.GetSystemMetrics(FlagConstants.SwapButton) > 0);
		}
	}
}
