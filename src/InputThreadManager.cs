/*
 * Runs a background fixed-time-step worker thread paced at the platform's configured joystick
 * refresh rate, plus a second one when XInput is in use, and exposes both through static
 * properties. Initialize must run first: it creates and starts the helpers, then subscribes to
 * ReInput's update-started event so each Update loop can re-read the rate and retune the first
 * thread. Shutdown unsubscribes, then drains and disposes each helper.
 */
using Rewired;
using Rewired.Platforms;
using Rewired.Utils.Classes.Utility;
using System;

internal static class InputThreadManager {

    private const bool IsDebug = false;

    private static int _joystickRefreshRate;
    private static ThreadHelper _helper;
    private static ThreadHelper _xinputHelper;

    public static int RefreshRate { get { return _joystickRefreshRate; } }

    public static ThreadHelper InputThread { get { return _helper; } }
    public static ThreadHelper FixedStepThread { get { return _xinputHelper; } }
    public static ThreadHelper InputThreadHandle { get { return _helper; } }
    public static ThreadHelper FixedStepThreadHandle { get { return _xinputHelper; } }
    public static ThreadHelper InputThreadReference { get { return _helper; } }
    public static ThreadHelper InputThreadInstance { get { return _helper; } }

    public static bool IsInputThreadRunning { get { return _helper != null && _helper.isRunning; } }

    public static void Initialize() {
        _joystickRefreshRate = ReInput.configVars.GetPlatformVar_joystickRefreshRate();

        // Calling Initialize twice without Shutdown throws, so the running helper is never
        // replaced while it is still running.
        if(_helper != null) throw new Exception("Input Thread Manager is already initialized.");
        _helper = ThreadHelper.CreateFixedTimeStep(_joystickRefreshRate, false, 0);
        _helper.Start(true);

        // Either setting enables XInput; this second thread gets a fixed rate of 100 instead of
        // the configured one, and OnUpdateStarted never changes it.
        if(ReInput.configVars.useXInput || ReInput.configuration.windowsStandalonePrimaryInputSource == WindowsStandalonePrimaryInputSource.XInput) {
            _xinputHelper = ThreadHelper.CreateFixedTimeStep(100, false, 0);
            _xinputHelper.Start(true);
        }

        ReInput.UpdateStartedEvent += OnUpdateStarted;
    }

    private static void OnUpdateStarted(UpdateLoopType updateLoop) {
        switch(updateLoop) {
            case UpdateLoopType.Update: {
                int freq = ReInput.configVars.GetPlatformVar_joystickRefreshRate();
                // Only Update-loop ticks are checked, so a change from 60 to 120 reaches
                // fixedTimeStepFPS once, at the start of the next Update.
                if(_joystickRefreshRate != freq) {
                    _joystickRefreshRate = freq;
                    _helper.fixedTimeStepFPS = freq;
                }
                break;
            }
            default: break;
        }
    }

    public static void Shutdown() {
        ReInput.UpdateStartedEvent -= OnUpdateStarted;
        // Each queue is drained before Dispose so pending actions finish; nulling the fields makes
        // IsInputThreadRunning false and lets Initialize run again.
        if(_helper != null) {
            _helper.WaitForActionQueueToFinish();
            _helper.Dispose();
            _helper = null;
        }
        if(_xinputHelper != null) {
            _xinputHelper.WaitForActionQueueToFinish();
            _xinputHelper.Dispose();
            _xinputHelper = null;
        }
    }
}
