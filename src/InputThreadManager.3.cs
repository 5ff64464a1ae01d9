/// <summary>
/// Runs input polling on background fixed-time-step threads from Rewired's ThreadHelper: a main
/// thread at the platform joystick refresh rate, and a second thread at a fixed rate of 100 when
/// XInput is enabled or is the Windows primary input source. Initialize must run once first. It
/// creates and starts the threads and subscribes to Rewired's update event, which keeps the main
/// thread's rate matched to the config. Shutdown undoes all of this, so Initialize can run again
/// afterwards.
/// </summary>
internal static class InputThreadManager
{
	/// <summary>
	/// Cached copy of the configured rate, compared each Update to detect config changes.
	/// </summary>
	private static int joystickRefreshRate;

	private static global::Rewired.Utils.Classes.Utility.ThreadHelper inputThread;

	private static global::Rewired.Utils.Classes.Utility.ThreadHelper xInputThread;

	public static int JoystickRefreshRate
	{
		get
		{
			return global::InputThreadManager.joystickRefreshRate;
		}
	}

	public static global::Rewired.Utils.Classes.Utility.ThreadHelper InputThread
	{
		get
		{
			return global::InputThreadManager.inputThread;
		}
	}

	public static global::Rewired.Utils.Classes.Utility.ThreadHelper XInputThread
	{
		get
		{
			return global::InputThreadManager.xInputThread;
		}
	}

	/// <summary>
	/// Main, Raw and DirectInput accessors all return the same main thread; Secondary and XInput
	/// return the second thread, which stays null unless Initialize started it.
	/// </summary>
	public static global::Rewired.Utils.Classes.Utility.ThreadHelper MainInputThread
	{
		get
		{
			return global::InputThreadManager.inputThread;
		}
	}

	public static global::Rewired.Utils.Classes.Utility.ThreadHelper SecondaryInputThread
	{
		get
		{
			return global::InputThreadManager.xInputThread;
		}
	}

	public static global::Rewired.Utils.Classes.Utility.ThreadHelper RawInputThread
	{
		get
		{
			return global::InputThreadManager.inputThread;
		}
	}

	public static global::Rewired.Utils.Classes.Utility.ThreadHelper DirectInputThread
	{
		get
		{
			return global::InputThreadManager.inputThread;
		}
	}

	/// <summary>
	/// False before Initialize and after Shutdown, since the field is null then.
	/// </summary>
	public static bool IsInputThreadRunning
	{
		get
		{
			return global::InputThreadManager.inputThread != null && global::InputThreadManager.inputThread.isRunning;
		}
	}

	public static void Initialize()
	{
		// The rate is read before the guard, so a repeated call overwrites the cached rate and
		// then throws.
		global::InputThreadManager.joystickRefreshRate = global::Rewired.ReInput.configVars.GetPlatformVar_joystickRefreshRate();
		if (global::InputThreadManager.inputThread != null)
		{
			throw new global::System.Exception("Input Thread Manager is already initialized.");
		}
		global::InputThreadManager.inputThread = global::Rewired.Utils.Classes.Utility.ThreadHelper.CreateFixedTimeStep(global::InputThreadManager.joystickRefreshRate, false, 0);
		global::InputThreadManager.inputThread.Start(true);
		if (global::Rewired.ReInput.configVars.useXInput || global::Rewired.ReInput.configuration.windowsStandalonePrimaryInputSource == global::Rewired.Platforms.WindowsStandalonePrimaryInputSource.XInput)
		{
			global::InputThreadManager.xInputThread = global::Rewired.Utils.Classes.Utility.ThreadHelper.CreateFixedTimeStep(100, false, 0);
			global::InputThreadManager.xInputThread.Start(true);
		}
		global::Rewired.ReInput.UpdateStartedEvent += new global::System.Action<global::Rewired.UpdateLoopType>(global::InputThreadManager.OnUpdateStarted);
	}

	private static void OnUpdateStarted(global::Rewired.UpdateLoopType updateLoop)
	{
		// Only the regular Update loop rechecks the config, so other loop types cost nothing here.
		if (updateLoop != global::Rewired.UpdateLoopType.Update)
		{
			return;
		}
		int platformVar_joystickRefreshRate = global::Rewired.ReInput.configVars.GetPlatformVar_joystickRefreshRate();
		// Writes only on change. For example, a config change from 240 to 120 sets the main thread
		// to 120; the XInput thread stays at 100.
		if (global::InputThreadManager.joystickRefreshRate != platformVar_joystickRefreshRate)
		{
			global::InputThreadManager.joystickRefreshRate = platformVar_joystickRefreshRate;
			global::InputThreadManager.inputThread.fixedTimeStepFPS = platformVar_joystickRefreshRate;
		}
	}

	public static void Shutdown()
	{
		// Unsubscribing first stops OnUpdateStarted from dereferencing inputThread after it is
		// nulled below.
		global::Rewired.ReInput.UpdateStartedEvent -= new global::System.Action<global::Rewired.UpdateLoopType>(global::InputThreadManager.OnUpdateStarted);
		if (global::InputThreadManager.inputThread != null)
		{
			// Queued actions are drained before disposal, and the field is nulled so the
			// Initialize guard passes next time.
			global::InputThreadManager.inputThread.WaitForActionQueueToFinish();
			global::InputThreadManager.inputThread.Dispose();
			global::InputThreadManager.inputThread = null;
		}
		if (global::InputThreadManager.xInputThread != null)
		{
			global::InputThreadManager.xInputThread.WaitForActionQueueToFinish();
			global::InputThreadManager.xInputThread.Dispose();
			global::InputThreadManager.xInputThread = null;
		}
	}
}
