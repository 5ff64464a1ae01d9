using System;
using Rewired;
using Rewired.Utils.Classes.Utility;

/// <summary>
/// Owns the joystick polling thread and the optional fixed-rate thread; Initialize must run once
/// before Shutdown.
/// </summary>
internal static class InputThreadManager
{
    private static int refreshRate; // joystick polling frequency
    private static ThreadHelper updateThread;  // input thread 
    private static ThreadHelper fixedThread;

    public static int RefreshRate { get { return refreshRate; } }

    public static ThreadHelper UpdateThread { get { return updateThread; } } // input thread helper
    public static ThreadHelper FixedThread { get { return fixedThread; } }

    public static void Initialize()
    { // initializes the input manager
        // The rate is read before the guard, so a second Initialize call overwrites refreshRate
        // even though it then throws.
        refreshRate = ReInput.configVars.GetPlatformVar_joystickRefreshRate();

        if (updateThread != null) throw new Exception("Input Thread Manager is already initialized.");

        // Create the input thread
        updateThread = ThreadHelper.CreateFixedTimeStep(refreshRate, false, 0);
        updateThread.Start(true);

        // The fixed-rate thread runs at 100 per second and exists only when XInput is enabled or is
        // the primary input source; otherwise FixedThread stays null.
        if (ReInput.configVars.useXInput || ReInput.configuration.windowsStandalonePrimaryInputSource == Rewired.Platforms.WindowsStandalonePrimaryInputSource.XInput)
        {
            // Create the fixed-rate thread
            fixedThread = ThreadHelper.CreateFixedTimeStep(100, false, 0);
            fixedThread.Start(true);
        } 

        // Subscribed last, so the handler never sees a null updateThread.
        ReInput.UpdateStartedEvent += OnUpdateStarted;
    }

    /// <summary>
    /// Reapplies a changed refresh rate once per Update loop so config changes take effect without
    /// restarting the thread.
    /// </summary>
    private static void OnUpdateStarted(UpdateLoopType updateLoop)
    {
        if (updateLoop != UpdateLoopType.Update) return;
        int rate = ReInput.configVars.GetPlatformVar_joystickRefreshRate();
        if (refreshRate != rate)
        {
            refreshRate = rate;
            updateThread.fixedTimeStepFPS = rate;
        }
    }

    /// <summary>
    /// Unsubscribes first so no rate change touches a thread being disposed; queued actions drain
    /// before each Dispose.
    /// </summary>
    public static void Shutdown()
    { // disposes the input manager
        ReInput.UpdateStartedEvent -= OnUpdateStarted;
        while (fixedThread != null)
        {
            fixedThread.WaitForActionQueueToFinish();
            fixedThread.Dispose();
            fixedThread = null;
        }
        while (updateThread != null)
        {
            updateThread.WaitForActionQueueToFinish();
            updateThread.Dispose();
            updateThread = null;
        }
    }
}
