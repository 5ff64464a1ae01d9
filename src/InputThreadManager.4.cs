/*
 * Runs input work on static background threads. Initialize starts a fixed-time-step input thread
 * at the platform joystick refresh rate and subscribes to ReInput's update-start event; a second
 * poll thread with a fixed step of 100 starts only when XInput is enabled or is the Windows
 * primary input source. At each Update-loop start the rate is re-read and pushed into the input
 * thread. Shutdown unsubscribes, drains and disposes both threads and clears the fields, so
 * Initialize can run again.
 */
using System;
using Rewired;
using Rewired.Config;
using Rewired.Utils;
using Rewired.Platforms;
using Rewired.Platforms.Windows;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils.Classes.Data;

using System.Runtime.CompilerServices;

internal static class InputThreadManager {
	static int refreshRate;
	static ThreadHelper inputThread;
	static ThreadHelper pollThread;

	public static int RefreshRate {
		get {
			return refreshRate;
		}
	}

	public static ThreadHelper InputThread {
		get {
			return inputThread;
		}
	}

	public static ThreadHelper PollThread {
		get {
			return pollThread;
		}
	}

	/// <summary>
	/// InputThread, InputThreadReference, InputThreadHandle and InputThreadInstance all return the
	/// same field.
	/// </summary>
	public static ThreadHelper InputThreadReference {
		get {
			return inputThread;
		}
	}

	public static ThreadHelper PollThreadReference {
		get {
			return pollThread;
		}
	}

	public static ThreadHelper InputThreadHandle {
		get {
			return inputThread;
		}
	}

	public static ThreadHelper InputThreadInstance {
		get {
			return inputThread;
		}
	}

	public static bool IsInputThreadRunning {
		get {
			return inputThread != null && inputThread.isRunning;
		}
	}

	public static void Initialize() {
		refreshRate = ReInput.configVars.GetPlatformVar_joystickRefreshRate();
		
		if(inputThread != null) throw new Exception("Input Thread Manager is already initialized.");
		
		inputThread = ThreadHelper.CreateFixedTimeStep(refreshRate, false, 0);

	inputThread.Start(true);

		if(ReInput.configVars.useXInput || ReInput.configuration.windowsStandalonePrimaryInputSource == WindowsStandalonePrimaryInputSource.XInput) {
	pollThread = ThreadHelper.CreateFixedTimeStep(100, false, 0);
	pollThread.Start(true);
		}

			ReInput.UpdateStartedEvent += OnUpdateStarted;
	}

	private static void OnUpdateStarted(UpdateLoopType updateLoop) {
				if(updateLoop == UpdateLoopType.Update) {

		int newRefreshRate = ReInput.configVars.GetPlatformVar_joystickRefreshRate();
		// The rate is compared first, so fixedTimeStepFPS is written only when the configured rate
		// changes, for example from 120 to 60.
		if(refreshRate != newRefreshRate) {
			refreshRate = newRefreshRate;
			inputThread.fixedTimeStepFPS = newRefreshRate;
		}

		}
	}

	public static void Shutdown() {
				ReInput.UpdateStartedEvent -= OnUpdateStarted;
		// Queued actions finish before Dispose, so work already handed to the thread is not
		// dropped.
		if(inputThread != null) {inputThread.WaitForActionQueueToFinish();
		inputThread.Dispose();
			inputThread = null;

}
			if(pollThread != null) {pollThread.WaitForActionQueueToFinish();
		pollThread.Dispose();
		pollThread = null;

	}
	}

}
