// The plug-in's start. The class that created this plug-in's managers and sources is not in the first
// commit; this is the shortest class that does its work: it creates them and sets them going.
using System;

internal sealed class WindowsInputStart : IDisposable {

    // part: directinput

    // part: rawinput
    internal KeyboardSource keyboard;
    internal MouseSource mouse;
    internal RawInputManager rawInput;

    // part: hid

    // part: notify
    internal DeviceNotificationListener deviceNotificationListener;

    // part: wgi


    public static WindowsInputStart Start() {
        WindowsInputStart start = new WindowsInputStart();

        // part: directinput

        // part: rawinput
        start.keyboard = new KeyboardSource(Rewired.ReInput.configVars.updateLoop);
        start.mouse = new MouseSource(Rewired.ReInput.configVars.updateLoop);
        start.rawInput = new RawInputManager(Rewired.ReInput.configVars, true, true, start.mouse, start.keyboard);

        // part: hid

        // part: notify
        InputThreadManager.Initialize();
        start.deviceNotificationListener = new DeviceNotificationListener();

        // part: wgi

        return start;
    }

    public void Dispose() {

        // part: directinput

        // part: rawinput
        rawInput.Dispose();

        // part: hid

        // part: notify
        deviceNotificationListener.OnDestroy();
        InputThreadManager.Shutdown();

        // part: wgi

    }
}
