// The plug-in's start. The class that created this plug-in's managers and sources is not in the first
// commit; this is the shortest class that does its work: it creates them and sets them going.
using System;

internal sealed class WindowsInputStart : IDisposable {

    // part: directinput
    internal JoystickInputManager joystickInputManager;
    private int nextJoystickId;

    // part: rawinput

    // part: hid

    // part: notify
    internal DeviceNotificationListener deviceNotificationListener;

    // part: wgi


    public static WindowsInputStart Start() {
        WindowsInputStart start = new WindowsInputStart();
        // the input threads first: the managers' device readers join them
        InputThreadManager.Initialize();

        // part: directinput
        start.joystickInputManager = new JoystickInputManager(Rewired.ReInput.configVars.updateLoop, Rewired.ReInput.configVars.useXInput,
            System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, Rewired.HardwareJoystickMap_InputManager.ForController, () => start.nextJoystickId++);
        start.joystickInputManager.Initialize();

        // part: rawinput

        // part: hid

        // part: notify
        start.deviceNotificationListener = new DeviceNotificationListener();

        // part: wgi

        return start;
    }

    public void Dispose() {

        // part: directinput
        joystickInputManager.OnDestroy();

        // part: rawinput

        // part: hid

        // part: notify
        deviceNotificationListener.OnDestroy();
        InputThreadManager.Shutdown();

        // part: wgi

    }
}
