// The host's part: starts the plug-in, runs update frames and prints what the host receives.
using System;

internal static class Program {

    static int Main(string[] args) {
        if (args.Length < 1) {
            Console.Error.WriteLine("usage: Example <device-file> [frames]");
            return 2;
        }
        int frames = args.Length > 1 ? int.Parse(args[1]) : 10;
        StandIn.DeviceFile.Load(args[0]);
        using (WindowsInputStart start = WindowsInputStart.Start()) {

            // part: directinput (before the frames)
            DirectInputOutput.Listen(start.joystickInputManager, start.deviceNotificationListener);

            // part: rawinput (before the frames)
            RawInputOutput rawInputOutput = new RawInputOutput(start);

            // part: hid (before the frames)
            HidOutput hidOutput = new HidOutput(start);
            hidOutput.List();

            // part: notify (before the frames)
            NotifyOutput notifyOutput = new NotifyOutput(start);

            // part: wgi (before the frames)
            WgiOutput wgi = new WgiOutput(start, Console.Out);

            // part: xinput (before the frames): the host's XInput library, and XInput enable on focus changes
            XInputOutput.Listen();

            // part: focus (before the frames): the focus change the frame clock raises from the device file
            Rewired.ReInput.ApplicationFocusChangedEvent += focused => Console.WriteLine("focus at frame " + StandIn.DeviceFile.Frame + ": "
                + (focused ? "gained" : "lost") + (Rewired.ReInput.inputAllowed ? " (input allowed)" : " (input not allowed)"));

            // part: pause (before the frames): the pause change the frame clock raises from the device file
            Rewired.ReInput.ApplicationPauseChangedEvent += paused => Console.WriteLine("pause at frame " + StandIn.DeviceFile.Frame + ": "
                + (paused ? "on" : "off") + (Rewired.ReInput.inputAllowed ? " (input allowed)" : " (input not allowed)"));

            // part: fullscreen (before the frames): the full-screen change the frame clock raises from the device file
            Rewired.ReInput.ApplicationIsFullScreenChangedEvent += fullScreen => Console.WriteLine("fullscreen at frame " + StandIn.DeviceFile.Frame + ": "
                + (fullScreen ? "on" : "off"));

            for (int frame = 1; frame <= frames; frame++) {
                StandIn.DeviceFile.SetFrame(frame);
                Console.WriteLine("== frame " + frame);

                // part: directinput (each frame)
                DirectInputOutput.Frame(start.joystickInputManager);
                // a frame's worth of time: the manager lists devices on its worker thread between frames
                System.Threading.Thread.Sleep(20);

                // part: rawinput (each frame)
                rawInputOutput.Frame();

                // part: hid (each frame)
                hidOutput.Frame(frame);

                // part: notify (each frame)
                notifyOutput.Frame();

                // part: wgi (each frame)
                wgi.Frame();
                if (frame == 4) wgi.SetVibration(0, 0, 0.75f);

                // part: xinput (each frame)
                if (frame == 2) XInputOutput.SetVibration();

            }
        }
        return 0;
    }
}
