using System;
using System.Collections.Generic;
using Rewired.Platforms;
using StandIn;
using Xunit;

public class NotifyTests {

    static List<string> Record(Rewired.Interfaces.IDeviceManager listener) {
        List<string> notices = new List<string>();
        listener.DeviceArrived += e => notices.Add(DeviceFile.Frame + " arrived");
        listener.DeviceRemoved += e => notices.Add(DeviceFile.Frame + " removed");
        listener.DeviceDisconnectPendingEvent += e => notices.Add(DeviceFile.Frame + " pending");
        return notices;
    }

    static void RunFrames(int count) {
        for (int i = 0; i < count; i++) DeviceFile.NextFrame();
    }

    // The host's side, as the example does it: notices go to the DirectInput manager, which lists the devices
    // again on its worker thread (the joysticks it hands over make the host's list), and to the Raw Input
    // source, whose device list the host refreshes at the frame's end.
    [Fact]
    public void StartClass_NoticesHidArrivalsAndRemovalsAndTheJoystickListsFollow() {
        DeviceFile.Load("data/notify-start.txt");
        using (WindowsInputStart start = WindowsInputStart.Start()) {
            DirectInputTests.Host host = new DirectInputTests.Host(start);
            List<string> notices = Record(start.deviceNotificationListener);
            bool refresh = false;
            start.deviceNotificationListener.DeviceArrived += e => { start.rawInput.SystemDeviceConnected(); refresh = true; };
            start.deviceNotificationListener.DeviceRemoved += e => { start.rawInput.SystemDeviceDisconnected(); refresh = true; };
            List<string> lists = new List<string>(), hidLists = new List<string>();
            Assert.True(InputThreadManager.IsInputThreadRunning);
            for (int frame = 1; frame <= 6; frame++) {
                // the frame's end comes after the manager's worker has listed its devices, so the two device
                // scans (which share the HID scan's lists) do not overlap
                host.Frame();
                if (refresh) {
                    start.rawInput.RefreshJoysticks();
                    start.rawInput.ApplyPendingJoysticks();
                    refresh = false;
                }
                AddIfNew(lists, string.Join(",", System.Linq.Enumerable.Select(host.controllers.Values, c => c.sourceJoystick.name)));
                AddIfNew(hidLists, string.Join(",", System.Linq.Enumerable.Select(start.rawInput.GetJoysticks<IJoystickDevice>(), j => j.ProductName)));
            }
            Assert.Equal(new[] { "2 arrived", "2 arrived", "4 removed" }, notices);
            Assert.Equal(new[] { "Pad A", "Pad A,Pad B", "Pad B" }, lists);
            Assert.Equal(new[] { "", "HID B" }, hidLists);
        }
        Assert.Null(InputThreadManager.InputThread);
    }

    static void AddIfNew(List<string> lists, string list) {
        if (lists.Count == 0 || lists[lists.Count - 1] != list) lists.Add(list);
    }

    // A focus line sends WM_KILLFOCUS (lost) or WM_SETFOCUS (gained) to the listener's window: its
    // DeviceNotification gives a loss (Primary) and then a gain (Secondary), wParam 0.
    [Fact]
    public void StartClass_FocusLinesGiveWindowFocusNotices() {
        DeviceFile.Load("data/rawinput-focus.txt");
        try {
            using (WindowsInputStart start = WindowsInputStart.Start()) {
                List<string> notices = new List<string>();
                start.deviceNotificationListener.FocusChanged += (wParam, kind) => notices.Add(DeviceFile.Frame + " " + kind + " " + wParam.ToIntValue());
                RunFrames(3);
                Assert.Equal(new[] { "2 Primary 0", "3 Secondary 0" }, notices);
            }
        } finally {
            Rewired.ReInput.inputAllowed = true;
        }
    }

    // In a player the shared window outlives a disposed listener and the next one takes it over; in the
    // editor disposing destroys it and the next listener makes a new one. A disposed listener hears nothing.
    [Fact]
    public void Listener_DisposeKeepsWindowInPlayerAndDestroysItInEditor() {
        DeviceFile.Load("data/notify-listener.txt");
        DeviceNotificationListener first = new DeviceNotificationListener();
        List<string> firstNotices = Record(first);
        first.Dispose();
        DeviceNotificationListener second = new DeviceNotificationListener();
        List<string> secondNotices = Record(second);
        RunFrames(1);
        Assert.Equal(first.NotificationHandle, second.NotificationHandle);
        second.Dispose();
        Rewired.ReInput.editorPlatform = EditorPlatform.Windows;
        try {
            DeviceNotificationListener third = new DeviceNotificationListener();
            third.Dispose();
            DeviceNotificationListener fourth = new DeviceNotificationListener();
            List<string> fourthNotices = Record(fourth);
            RunFrames(2);
            fourth.Dispose();
            Assert.NotEqual(third.NotificationHandle, fourth.NotificationHandle);
            Assert.Empty(firstNotices);
            Assert.Equal(new[] { "1 arrived" }, secondNotices);
            Assert.Equal(new[] { "2 pending", "3 removed" }, fourthNotices);
        } finally {
            Rewired.ReInput.editorPlatform = EditorPlatform.None;
        }
    }

    // A listener made while another is alive shares its window and registration: it hears each notice once,
    // and still hears them after the first one is disposed.
    [Fact]
    public void Listener_TwoAliveShareOneRegistration() {
        DeviceFile.Load("data/notify-listener.txt");
        DeviceNotificationListener first = new DeviceNotificationListener();
        DeviceNotificationListener second = new DeviceNotificationListener();
        List<string> notices = Record(second);
        RunFrames(1);
        first.Dispose();
        RunFrames(2);
        second.Dispose();
        Assert.Equal(new[] { "1 arrived", "2 pending", "3 removed" }, notices);
    }

    // Two message windows of one class name: the second registers the name with a number added, and each
    // window's messages reach only its own handler (found through the window's user data).
    [Fact]
    public void MessageWindow_SameClassNameKeepsMessagesApart() {
        DeviceFile.Load("data/notify-listener.txt");
        List<uint> otherMessages = new List<uint>();
        MessageWindow other = new MessageWindow("RewiredWDMWindow", true, (h, msg, w, l) => { otherMessages.Add(msg); return IntPtr.Zero; });
        DeviceNotificationListener listener = new DeviceNotificationListener();
        List<string> notices = Record(listener);
        RunFrames(1);
        listener.Dispose();
        Assert.True(other.IsValid);
        Assert.NotEqual(other.Handle, listener.NotificationHandle);
        other.Dispose();
        Assert.False(other.IsValid);
        Assert.Equal(new[] { "1 arrived" }, notices);
        Assert.DoesNotContain(0x0219u, otherMessages);
    }

    // The XInput thread runs only when XInput is used; the input thread follows refresh-rate changes on the
    // Update loop only; Shutdown lets the threads be started again.
    [Fact]
    public void InputThreads_FollowTheConfiguration() {
        Rewired.Data.ConfigVars config = Rewired.ReInput.configVars;
        try {
            config.joystickRefreshRate = 60;
            InputThreadManager.Initialize();
            Assert.Null(InputThreadManager.XInputThread);
            Assert.Throws<Exception>(() => InputThreadManager.Initialize());
            config.joystickRefreshRate = 120;
            Rewired.ReInput.RaiseUpdateStarted(Rewired.UpdateLoopType.FixedUpdate);
            Assert.Equal(60, InputThreadManager.InputThread.fixedTimeStepFPS);
            Rewired.ReInput.RaiseUpdateStarted(Rewired.UpdateLoopType.Update);
            Assert.Equal(120, InputThreadManager.InputThread.fixedTimeStepFPS);
            InputThreadManager.Shutdown();
            config.windowsStandalonePrimaryInputSource = WindowsStandalonePrimaryInputSource.XInput;
            InputThreadManager.Initialize();
            Assert.True(InputThreadManager.XInputThread.isRunning);
        } finally {
            InputThreadManager.Shutdown();
            config.joystickRefreshRate = 60;
            config.windowsStandalonePrimaryInputSource = WindowsStandalonePrimaryInputSource.Unity;
        }
    }
}
