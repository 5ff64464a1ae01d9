using System;
using System.Collections.Generic;
using System.Reflection;
using Rewired;
using StandIn;
using Xunit;

public class DirectInputTests {

    // the host's side: the controllers the manager handed over, kept by joystick id. The manager lists
    // devices on its worker thread, so a change shows in the frame of the notice or the next one.
    internal sealed class Host {
        public readonly PlatformInputManager manager;
        public readonly SortedDictionary<int, BridgedController> controllers = new SortedDictionary<int, BridgedController>();
        public readonly List<string> log = new List<string>();

        public Host(WindowsInputStart start) {
            manager = start.joystickInputManager;
            start.deviceNotificationListener.DeviceArrived += e => manager.SystemDeviceConnected();
            start.deviceNotificationListener.DeviceRemoved += e => manager.SystemDeviceDisconnected();
            Take();
        }

        void Take() {
            foreach (object o in manager.TakeHandedOver()) {
                BridgedController c = o as BridgedController;
                ControllerDisconnectedEventArgs d = o as ControllerDisconnectedEventArgs;
                if (c != null) {
                    int id = ((Rewired.Interfaces.IInputManagerJoystick)c.sourceJoystick).rewiredId;
                    controllers[id] = c;
                    log.Add("connected " + c.sourceJoystick.name + " joystick " + id + " system " + c.sourceJoystick.systemId);
                } else if (d != null) {
                    controllers.Remove(d.joystickId);
                    log.Add("disconnected joystick " + d.joystickId);
                }
            }
        }

        // one frame: the clock, the manager's update, then the wait for what it queued on its worker thread
        public void Frame() {
            DeviceFile.NextFrame();
            manager.Update(UpdateLoopType.Update);
            Take();
            WaitForWorker(manager);
        }

        public ControllerDataUpdater Pull(string name) {
            foreach (BridgedController c in controllers.Values) {
                if (c.sourceJoystick.name != name) continue;
                ControllerDataUpdater data = new ControllerDataUpdater(c.buttonCount, c.axisCount);
                manager.GetInputDataUpdateDelegate()((int)c.sourceJoystick.systemId.Value, data);
                return data;
            }
            return null;
        }
    }

    // waits until the work the manager queued on its worker thread (device listing, change count) has run, so
    // that its result is taken at the next update whatever the worker thread's speed (at most 5 s)
    static void WaitForWorker(PlatformInputManager manager) {
        System.Diagnostics.Stopwatch waited = System.Diagnostics.Stopwatch.StartNew();
        foreach (FieldInfo f in manager.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)) {
            if (!f.FieldType.IsGenericType || f.FieldType.GetGenericTypeDefinition() != typeof(Gate<>)) continue;
            object gate = f.GetValue(manager);
            FieldInfo state = f.FieldType.GetField("state", BindingFlags.NonPublic | BindingFlags.Instance);
            while (gate != null && (int)state.GetValue(gate) == 1 && waited.ElapsedMilliseconds < 5000) System.Threading.Thread.Sleep(1); // 1: Queued
        }
    }

    [Fact]
    public void StartClass_ListsJoysticksReadsTheirInputAndReportsARemoval() {
        DeviceFile.Load("data/directinput-start.txt");
        using (WindowsInputStart start = WindowsInputStart.Start()) {
            Host host = new Host(start);
            Assert.Equal(new[] { "connected Stick joystick 0 system 0", "connected Pad joystick 1 system 1" }, host.log);
            host.Frame();
            ControllerDataUpdater stick = host.Pull("Stick");
            Assert.Equal(new[] { 1f, -1f }, stick.axisValues);
            // 3 buttons, then the hat's eight directions: 18000 is Down
            Assert.Equal(new[] { false, false, true, false, false, false, false, true, false, false, false }, stick.buttonValues);
            Assert.Equal(1f, host.Pull("Pad").axisValues[3]);
            for (int i = 0; i < 4; i++) host.Frame();
            Assert.Equal("disconnected joystick 1", host.log[2]);
            Assert.Null(host.Pull("Pad"));
            Assert.NotNull(host.Pull("Stick"));
        }
    }

    // every axis is set to -65535..65535 and read as value / 65535, whatever the device's own range
    [Fact]
    public void Axes_AreScaledFromTheDeviceRangeToMinusOneToOne() {
        DeviceFile.Load("data/directinput-scaling.txt");
        using (WindowsInputStart start = WindowsInputStart.Start()) {
            Host host = new Host(start);
            host.Frame();
            float[] bytes = host.Pull("Byte Axes").axisValues;
            float[] signed = host.Pull("Signed Axes").axisValues;
            Assert.Equal(-1f, bytes[0]);
            Assert.Equal(1f, bytes[1]);
            Assert.InRange(bytes[2], -0.5f, -0.49f);
            Assert.Equal(-1f, signed[0]);
            Assert.Equal(1f, signed[1]);
            Assert.InRange(signed[2], 0f, 0.0001f);
        }
    }

    // a freed system id goes to the next new device; a device that comes back gets its joystick id again
    [Fact]
    public void Ids_NewDevicesTakeTheLowestFreeSystemIdAndReturningDevicesTheirJoystickId() {
        DeviceFile.Load("data/directinput-ids.txt");
        using (WindowsInputStart start = WindowsInputStart.Start()) {
            Host host = new Host(start);
            for (int i = 0; i < 8; i++) host.Frame();
            Assert.Equal(new[] {
                "connected A joystick 0 system 0",
                "connected B joystick 1 system 1",
                "disconnected joystick 0",
                "connected C joystick 2 system 0",
                "connected A joystick 0 system 2",
            }, host.log);
        }
    }

    // a joystick plugged in while the listing for the one before it is still running is listed next
    [Fact]
    public void Arrivals_OnTwoFramesInARowAreBothListed() {
        DeviceFile.Load("data/directinput-arrivals.txt");
        using (WindowsInputStart start = WindowsInputStart.Start()) {
            Host host = new Host(start);
            for (int i = 0; i < 4; i++) host.Frame();
            Assert.Equal(new[] { "connected B joystick 0 system 0", "connected C joystick 1 system 1" }, host.log);
        }
    }

    // a new device of the same type as several removed ones takes over the first one's ids
    [Fact]
    public void Ids_ANewDeviceTakesTheIdsOfTheFirstRemovedDeviceOfItsType() {
        DeviceFile.Load("data/directinput-replaced.txt");
        using (WindowsInputStart start = WindowsInputStart.Start()) {
            Host host = new Host(start);
            for (int i = 0; i < 4; i++) host.Frame();
            Assert.Equal("connected Pad joystick 0 system 0", host.log[host.log.Count - 1]);
        }
    }

    // a device that can't be acquired is passed over, an XInput pad is left to XInput, the run goes on;
    // a pull for an id the manager doesn't have leaves the data as it was
    [Fact]
    public void Faults_UnusableDevicesArePassedOverAndUnknownIdsChangeNothing() {
        DeviceFile.Load("data/directinput-faults.txt");
        ReInput.configVars.useXInput = true;
        try {
            using (WindowsInputStart start = WindowsInputStart.Start()) {
                Host host = new Host(start);
                host.Frame();
                Assert.Equal(new[] { "connected Good joystick 0 system 0" }, host.log);
                Assert.Equal(1, start.joystickInputManager.deviceCount);
                ControllerDataUpdater data = new ControllerDataUpdater(2, 2);
                data.axisValues[0] = 0.25f;
                start.joystickInputManager.UpdateControllerData(7, data);
                Assert.Equal(0.25f, data.axisValues[0]);
            }
        } finally {
            ReInput.configVars.useXInput = false;
        }
    }

    // with a Bluetooth joystick listed, the manager polls the number of connected Bluetooth devices once a
    // second (60 frames) and lists the devices again when it changed, so a removal is found without a notice
    [Fact]
    public void Bluetooth_RemovalIsFoundByTheOncePerSecondPoll() {
        DeviceFile.Load("data/directinput-bluetooth.txt");
        using (WindowsInputStart start = WindowsInputStart.Start()) {
            PlatformInputManager manager = start.joystickInputManager;
            List<object> handed = manager.TakeHandedOver();
            BridgedController bt = (BridgedController)handed.Find(o => o is BridgedController && ((BridgedController)o).productName == "BT Stick");
            Assert.True(bt.hw_isBluetoothDevice);
            int found = -1;
            for (int frame = 1; frame <= 90 && found < 0; frame++) {
                DeviceFile.SetFrame(frame);
                manager.Update(UpdateLoopType.Update);
                if (manager.TakeHandedOver().Exists(o => o is ControllerDisconnectedEventArgs && ((ControllerDisconnectedEventArgs)o).joystickId == 0)) found = frame;
                WaitForWorker(manager);
            }
            Assert.InRange(found, 60, 90);
        }
    }
}
