// The plug-in's start. The class that created this plug-in's managers and sources is not in the first
// commit; this is the shortest class that does its work: it creates them and sets them going.
using System;

internal sealed class WindowsInputStart : IDisposable {

    // part: directinput
    internal JoystickInputManager joystickInputManager;
    private int nextJoystickId;

    // part: rawinput
    internal KeyboardSource keyboard;
    internal MouseSource mouse;
    internal RawInputManager rawInput;

    // part: notify
    internal DeviceNotificationListener deviceNotificationListener;

    // part: wgi
    internal ControllerMonitor wgiMonitor;
    internal GamepadManager wgiCoreWindowKeys;
    internal StateMonitor wgiAcceleratorKeys;
    internal GamingInputDeviceFilter wgiDeviceFilter;
    private int wgiNextControllerId;

    public static WindowsInputStart Start() {
        WindowsInputStart start = new WindowsInputStart();
        // the input threads first: the managers' device readers join them
        InputThreadManager.Initialize();

        // part: directinput
        start.joystickInputManager = new JoystickInputManager(Rewired.ReInput.configVars.updateLoop, Rewired.ReInput.configVars.useXInput,
            System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, Rewired.HardwareJoystickMap_InputManager.ForController, () => start.nextJoystickId++);
        start.joystickInputManager.Initialize();

        // part: rawinput
        start.keyboard = new KeyboardSource(Rewired.ReInput.configVars.updateLoop);
        start.mouse = new MouseSource(Rewired.ReInput.configVars.updateLoop);
        start.rawInput = new RawInputManager(Rewired.ReInput.configVars, true, true, start.mouse, start.keyboard);

        // part: notify
        start.deviceNotificationListener = new DeviceNotificationListener();

        // part: wgi
        start.wgiMonitor = new ControllerMonitor(() => start.wgiNextControllerId++);
        HidDevice3.Initialize();
        start.wgiCoreWindowKeys = GamepadManager.Instance;
        start.wgiAcceleratorKeys = StateMonitor.Instance;
        start.wgiDeviceFilter = new GamingInputDeviceFilter(Rewired.ReInput.configVars, null, () => start.wgiNextControllerId++, null);

        return start;
    }

    public void Dispose() {

        // part: directinput
        joystickInputManager.OnDestroy();

        // part: rawinput
        rawInput.Dispose();

        // part: notify
        deviceNotificationListener.OnDestroy();
        InputThreadManager.Shutdown();

        // part: wgi
        if (wgiMonitor != null) wgiMonitor.Dispose();
        HidDevice3.Shutdown();

    }
}
