// The host's view of the device notices: prints each arrival, removal and removal-pending notice the
// plug-in's listener raises (they come while the frame clock is set, before the frame's update).
internal static class NotifyOutput {

    public static void Listen(Rewired.Interfaces.IDeviceManager listener) {
        listener.DeviceArrived += e => Print("device arrived");
        listener.DeviceRemoved += e => Print("device removed");
        listener.DeviceDisconnectPendingEvent += e => Print("device removal pending");
    }

    static void Print(string notice) {
        System.Console.WriteLine("notice at frame " + StandIn.DeviceFile.Frame + ": " + notice);
    }
}
