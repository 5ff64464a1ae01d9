// The host's view of the device notices: prints each arrival, removal and removal-pending notice the
// plug-in's listener raises (they come while the frame clock is set, before the frame's update), with the
// joystick list the host holds from the DirectInput manager (DirectInputOutput) before the notice, and the
// list again once the manager has handed over the change.
internal static class NotifyOutput {

    static string listAtNotice;

    public static void Listen(Rewired.Interfaces.IDeviceManager listener) {
        listener.DeviceArrived += e => Print("device arrived");
        listener.DeviceRemoved += e => Print("device removed");
        listener.DeviceDisconnectPendingEvent += e => Print("device removal pending");
    }

    static string Joysticks() {
        return "[" + string.Join(", ", DirectInputOutput.connected.ConvertAll(c => c.controller.sourceJoystick.name)) + "]";
    }

    static void Print(string notice) {
        listAtNotice = Joysticks();
        System.Console.WriteLine("notice at frame " + StandIn.DeviceFile.Frame + ": " + notice + "; joysticks before: " + listAtNotice);
    }

    // each frame, after the managers' update: once the list differs from the one at the last notice, print it
    public static void Frame() {
        if (listAtNotice == null || Joysticks() == listAtNotice) return;
        System.Console.WriteLine("notice: joysticks after: " + Joysticks());
        listAtNotice = null;
    }
}
