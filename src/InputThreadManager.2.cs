/*
 * Runs the background timing threads for input. Initialize reads the platform joystick refresh
 * rate, starts a fixed-time-step input thread at that rate, starts a second thread at 100 when
 * XInput is in use, and subscribes to the update-started event. At the start of each Update loop
 * the handler re-reads the rate and passes any change to the running input thread. Shutdown
 * unsubscribes, then drains, disposes and clears each thread, so Initialize can run again
 * afterward.
 */
using System;
using System.Runtime.CompilerServices;
using Rewired;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Attributes;
using Rewired.Utils.Classes.Utility;
using System.Runtime.ExceptionServices;

static class InputThreadManager
{
    static int _joystickRefreshRate;
    static ThreadHelper _inputThread;
    static ThreadHelper _pollingThread;

    public static ThreadHelper PollingThread => _pollingThread;
    public static ThreadHelper InputThreadForDisplay => _inputThread;
    public static ThreadHelper PollingThreadForDisplay => _pollingThread;
    public static ThreadHelper InputThreadInstance => _inputThread;
    public static ThreadHelper InputThreadCurrent => _inputThread;

    public static int JoystickRefreshRate => _joystickRefreshRate;
    public static ThreadHelper ActiveInputThread => _inputThread;
    public static bool IsInputThreadRunning => _inputThread != null && _inputThread.isRunning;

    public static void Initialize()
    {
        _joystickRefreshRate = ReInput.configVars.GetPlatformVar_joystickRefreshRate();
        // A second call with no Shutdown in between throws here, because the input thread field is
        // still set.
        if (_inputThread != null) throw new Exception("Input Thread Manager is already initialized.");
        _inputThread = ThreadHelper.CreateFixedTimeStep(_joystickRefreshRate, false, 0);
        _inputThread.Start(true);

        // The polling thread is created only when XInput is enabled in the config vars or chosen
        // as the Windows standalone primary input source. Otherwise PollingThread stays null.
        if (ReInput.configVars.useXInput || ReInput.configuration.windowsStandalonePrimaryInputSource == WindowsStandalonePrimaryInputSource.XInput)
        {
            _pollingThread = ThreadHelper.CreateFixedTimeStep(100, false, 0);
            _pollingThread.Start(true);
        }

        ReInput.UpdateStartedEvent += OnUpdateStarted;
    }

    static void OnUpdateStarted(UpdateLoopType updateLoop)
    {
        if (updateLoop != UpdateLoopType.Update)
            return;

        var refreshRate = ReInput.configVars.GetPlatformVar_joystickRefreshRate();
        if (_joystickRefreshRate == refreshRate)
            return;
        _joystickRefreshRate = refreshRate;
        // The new rate takes effect without restarting the thread, for example moving from 60 to
        // 120.
        _inputThread.fixedTimeStepFPS = refreshRate;
    }

    public static void Shutdown()
    {
        // Unsubscribe first, because OnUpdateStarted uses _inputThread without a null check and
        // would fail once it is cleared below.
        ReInput.UpdateStartedEvent -= OnUpdateStarted;

        if (_inputThread != null)
        {
            // Queued actions finish before the thread is disposed.
            _inputThread.WaitForActionQueueToFinish();
            _inputThread.Dispose();
            _inputThread = null;
        }

        if (_pollingThread == null)
            return;

        _pollingThread.WaitForActionQueueToFinish();
        _pollingThread.Dispose();
        _pollingThread = null;
    }
}
