using System;
using System.Collections.Generic;
using System.Reflection;
using Rewired.Platforms.Microsoft.WindowsGamingInput;
using Xunit;

public class WgiTests
{
    static List<ControllerEntry> Frame(WindowsInputStart start, int frame)
    {
        StandIn.DeviceFile.SetFrame(frame);
        start.wgiMonitor.RefreshIfRequested();
        start.wgiMonitor.DispatchPendingUpdates();
        return new List<ControllerEntry>(start.wgiMonitor.GetEntries());
    }

    static ControllerEntry Pad(List<ControllerEntry> entries, string name)
    {
        foreach (ControllerEntry e in entries) {
            if (e.GetName() == name) return e;
        }
        return null;
    }

    static int[] Pressed(IController controller)
    {
        List<int> pressed = new List<int>();
        for (int i = 0; i < controller.GetButtonCount(); i++) if (controller.IsButtonPressed(i)) pressed.Add(i);
        return pressed.ToArray();
    }

    // the start class: gamepad states by frame, a removal, a vibration the stand-in records, a key event
    [Fact]
    public void GamepadsReachTheHostThroughTheStartClass()
    {
        StandIn.DeviceFile.Load("data/wgi-start.txt");
        using (WindowsInputStart start = WindowsInputStart.Start()) {
            List<VirtualKeyEvent> keys = new List<VirtualKeyEvent>();
            ChangeEventHandler<GamepadManager, DeviceConnectionEventArgs> onKeyDown = (s, a) => keys.Add(new VirtualKeyEvent((int)a.VirtualKey, a.KeyStatus.ScanCode));
            start.wgiCoreWindowKeys.KeyDown += onKeyDown;
            try {
                List<ControllerEntry> entries = Frame(start, 1);
                Assert.Equal(2, entries.Count);
                ControllerEntry pad1 = Pad(entries, "Pad One");
                Assert.Equal(new[] { 0, 10 }, Pressed(pad1));
                Assert.Equal(0.5f, pad1.GetAxisValue(0));
                Assert.Equal(1f, pad1.GetAxisValue(5));
                Assert.Equal(-1f, Pad(entries, "Pad Two").GetAxisValue(1));

                pad1.SetVibration(1, 0.5f, false);
                entries = Frame(start, 2);
                Assert.Equal(0.5, pad1.Device.Vibration.RightMotor);
                Assert.Equal(new[] { new VirtualKeyEvent(0x41, 0x1E) }, keys);

                entries = Frame(start, 3);
                Assert.Single(entries);
                Assert.Same(pad1, entries[0]);
                Assert.Equal(new[] { 7 }, Pressed(pad1));
                Assert.Equal(0.25f, pad1.GetAxisValue(4));
            } finally {
                start.wgiCoreWindowKeys.KeyDown -= onKeyDown;
            }
        }
    }

    record struct VirtualKeyEvent(int Vk, uint Scan);

    // scan rules: excluded Sony pads never become entries; an arrival keeps the entries already there
    [Fact]
    public void ScanExcludesSonyPadsAndKeepsEntriesOnArrival()
    {
        StandIn.DeviceFile.Load("data/wgi-rules.txt");
        using (WindowsInputStart start = WindowsInputStart.Start()) {
            List<ControllerEntry> entries = Frame(start, 1);
            Assert.Single(entries);
            ControllerEntry pad1 = entries[0];
            Assert.Equal(new[] { 0 }, Pressed(pad1));

            entries = Frame(start, 2);
            Assert.Equal(2, entries.Count);
            Assert.Same(pad1, Pad(entries, "Pad One"));
            Assert.NotEqual(pad1.DeviceIndex, Pad(entries, "Pad Three").DeviceIndex);
            Assert.Null(Pad(entries, "Sony Pad"));
        }
    }

    // the raw controller reading comes back into the caller's arrays: buttons, switches and axes
    [Fact]
    public void RawControllerReadingFillsButtonsSwitchesAndAxes()
    {
        StandIn.DeviceFile.Load("data/wgi-rules.txt");
        StandIn.DeviceFile.SetFrame(1);
        List<HidDevice3> raws = new List<HidDevice3>();
        HidDevice3.FillDeviceList(raws);
        HidDevice3 wheel = raws.Find(r => r.ProductName == "Wheel");
        bool[] buttons = new bool[wheel.ButtonCount];
        HidAxisOffset[] switches = new HidAxisOffset[wheel.SwitchCount];
        double[] axes = new double[wheel.AxisCount];
        wheel.GetCurrentReading(buttons, switches, axes);
        Assert.Equal(new[] { false, true, false, true }, buttons);
        Assert.Equal(new[] { HidAxisOffset.Right }, switches);
        Assert.Equal(new[] { 0.5, -1.0 }, axes);
        foreach (HidDevice3 r in raws) r.Reset();
    }

    // while the host does not allow joystick input, queued readings are dropped and vibration is not sent
    [Fact]
    public void NoReadingsOrVibrationWhileInputIsNotAllowed()
    {
        StandIn.DeviceFile.Load("data/wgi-rules.txt");
        using (WindowsInputStart start = WindowsInputStart.Start()) {
            try {
                ControllerEntry pad1 = Frame(start, 1)[0];
                StandIn.DeviceFile.SetFrame(2);
                Rewired.ReInput.inputAllowed = false;
                Rewired.ReInput.RaiseApplicationFocusChanged(false);
                pad1.SetVibration(0, 1f, false);
                start.wgiMonitor.DispatchPendingUpdates();
                Frame(start, 3);
                Assert.Equal(new[] { 0 }, Pressed(pad1));
                Assert.Equal(0.0, pad1.Device.Vibration.LeftMotor);
            } finally {
                Rewired.ReInput.inputAllowed = true;
                Rewired.ReInput.RaiseApplicationFocusChanged(true);
            }
        }
    }

    // readings dropped at a focus loss go back to the monitor's pool, as dispatched ones do
    [Fact]
    public void ReadingsDroppedAtAFocusLossGoBackToThePool()
    {
        StandIn.DeviceFile.Load("data/wgi-rules.txt");
        using (WindowsInputStart start = WindowsInputStart.Start()) {
            try {
                Frame(start, 1);
                object pool = typeof(ControllerMonitor).GetField("pendingUpdatePool", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(start.wgiMonitor);
                System.Collections.ICollection free = (System.Collections.ICollection)pool.GetType().GetField("free", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pool);
                int freeBefore = free.Count;
                StandIn.DeviceFile.SetFrame(2);
                Rewired.ReInput.inputAllowed = false;
                Rewired.ReInput.RaiseApplicationFocusChanged(false);
                Assert.Equal(freeBefore, free.Count);
            } finally {
                Rewired.ReInput.inputAllowed = true;
                Rewired.ReInput.RaiseApplicationFocusChanged(true);
            }
        }
    }

    // a pause line (without background=1) stops the monitor taking readings; after the resume it takes them again
    [Fact]
    public void NoReadingsDuringAPauseAndReadingsAfterTheResume()
    {
        StandIn.DeviceFile.Load("data/wgi-pause.txt");
        using (WindowsInputStart start = WindowsInputStart.Start()) {
            try {
                ControllerEntry pad1 = Frame(start, 1)[0];
                Frame(start, 2);
                Assert.Equal(new[] { 0 }, Pressed(pad1));
                Frame(start, 3);
                Assert.Equal(new[] { 2 }, Pressed(pad1));
            } finally {
                Rewired.ReInput.inputAllowed = true;
            }
        }
    }

    // the filter: ids the core handles itself are left to it; Sony pads and raw-only controllers are not WGI's
    [Fact]
    public void FilterTakesOnlyConnectedGamepadsTheCoreDoesNotHandle()
    {
        StandIn.DeviceFile.Load("data/wgi-rules.txt");
        StandIn.DeviceFile.SetFrame(2);
        Rewired.PidVid pad1 = new Rewired.PidVid(0x0B12, 0x045E), pad3 = new Rewired.PidVid(0x0B13, 0x045E);
        ExclusionRules filter = new GamingInputDeviceFilter(Rewired.ReInput.configVars, null, () => 0, p => p.Equals(pad3));
        Assert.True(filter.IsSupportedDevice(null, null, null, pad1));
        Assert.False(filter.IsSupportedDevice(null, null, null, pad3));
        Assert.False(filter.IsSupportedDevice(null, null, null, new Rewired.PidVid(0x05C4, 0x054C)));
        Assert.False(filter.IsSupportedDevice(null, null, null, new Rewired.PidVid(0xC262, 0x046D)));
    }
}
