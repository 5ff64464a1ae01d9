/// <summary>
/// Runs one or two fixed-time-step worker threads for input and keeps the input thread's rate
/// matched to the platform joystick refresh rate. Initialize reads the rate, starts the input
/// thread, starts the polling thread only under the XInput condition, then subscribes to the
/// update-started event. Shutdown reverses this: it unsubscribes, drains and disposes each thread,
/// and clears its field, so both accessors then return null.
/// </summary>
internal static class InputThreadManager
{
  private static int joystickRefreshRate;
  private static Rewired.Utils.Classes.Utility.ThreadHelper inputThread;
  private static Rewired.Utils.Classes.Utility.ThreadHelper pollingThread;

  public static int JoystickRefreshRate => InputThreadManager.joystickRefreshRate;

  public static Rewired.Utils.Classes.Utility.ThreadHelper InputThread => InputThreadManager.inputThread;

  public static Rewired.Utils.Classes.Utility.ThreadHelper PollingThread => InputThreadManager.pollingThread;

  public static void Initialize()
  {
    InputThreadManager.joystickRefreshRate = Rewired.ReInput.configVars.GetPlatformVar_joystickRefreshRate();
    if (InputThreadManager.inputThread != null)
      throw new System.Exception("Input Thread Manager is already initialized.");
    InputThreadManager.inputThread = 
    Rewired.Utils.Classes.Utility.ThreadHelper.CreateFixedTimeStep(InputThreadManager.joystickRefreshRate, false, 0);
    InputThreadManager.inputThread.Start(true);
    // The polling thread exists only when XInput is enabled or is the primary source; otherwise
    // PollingThread stays null.
    if (Rewired.ReInput.configVars.useXInput || Rewired.ReInput.configuration.windowsStandalonePrimaryInputSource == Rewired.Platforms.WindowsStandalonePrimaryInputSource.XInput)
    {
      // The polling thread's rate is fixed at 100 and is never changed by OnUpdateStarted.
      InputThreadManager.pollingThread = Rewired.Utils.Classes.Utility.ThreadHelper.CreateFixedTimeStep(100, false, 0);
      InputThreadManager.pollingThread.Start(true);
    }
    // Subscribing last means the handler cannot run before inputThread exists, which
    // OnUpdateStarted dereferences without a null check.
    Rewired.ReInput.UpdateStartedEvent += new System.Action<Rewired.UpdateLoopType>(InputThreadManager.OnUpdateStarted);
  }

  private static void OnUpdateStarted(Rewired.UpdateLoopType updateLoop)
  {
    // Other loop types return early, so the rate is re-read at most once per Update frame, and an
    // unchanged value leaves the thread untouched.
    if (updateLoop != Rewired.UpdateLoopType.Update)
      return;
    int joystickRefreshRate = Rewired.ReInput.configVars.GetPlatformVar_joystickRefreshRate();
    if (InputThreadManager.joystickRefreshRate == joystickRefreshRate)
      return;
    InputThreadManager.joystickRefreshRate = joystickRefreshRate;
    InputThreadManager.inputThread.fixedTimeStepFPS = joystickRefreshRate;
  }

  public static void Shutdown()
  {
    // Unsubscribing first stops OnUpdateStarted from touching inputThread after it is cleared
    // below.
    Rewired.ReInput.UpdateStartedEvent -= new 
    System.Action<Rewired.UpdateLoopType>(InputThreadManager.OnUpdateStarted);
    if (InputThreadManager.inputThread != null)
    {
      // Actions already queued on the thread finish before it is disposed, so handed-off work is
      // not dropped.
      InputThreadManager.inputThread.WaitForActionQueueToFinish();
      InputThreadManager.inputThread.Dispose();
      InputThreadManager.inputThread = (Rewired.Utils.Classes.Utility.ThreadHelper) null;
    }
    if (InputThreadManager.pollingThread == null)
      return;
    InputThreadManager.pollingThread.WaitForActionQueueToFinish();
    InputThreadManager.pollingThread.Dispose();
    InputThreadManager.pollingThread = (Rewired.Utils.Classes.Utility.ThreadHelper) null;
  }
}
