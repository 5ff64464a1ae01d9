// Stand-in for the DirectX wrapper's joystick device (Libraries.SharpDX.DirectInput.RawJoystickSource,
// IDirectInputDevice8 of a joystick): the device file's "dinput" device with this instance GUID; its
// objects come from the counts on its device line, its state from the "axis", "button" and "hat" lines
// up to the current frame (README "Device file: DirectInput..."). Axis values are scaled from the
// device's own range (min=, max=) to the range the plug-in sets. A removed device fails every call;
// a device with fault=acquire refuses Acquire (another program holds it).
using System;
using System.Collections.Generic;
using StandIn;

namespace Rewired.Libraries.SharpDX.DirectInput {
    public class RawJoystickSource {
        readonly Guid instanceGuid;
        readonly DeviceLine line;
        readonly DeviceDescriptor properties;
        readonly Capabilities capabilities;
        bool acquired;

        public RawJoystickSource(DirectInput directInput, Guid instanceGuid) {
            this.instanceGuid = instanceGuid;
            line = DirectInput.Find(instanceGuid);
            if (line == null) throw new InvalidOperationException("DIERR_DEVICENOTREG: no such device");
            capabilities = new Capabilities {
                AxeCount = Math.Min((int)line.GetInt("axes"), 8),
                ButtonCount = Math.Min((int)line.GetInt("buttons"), 128),
                PovCount = Math.Min((int)line.GetInt("hats"), 4),
            };
            int vid = (int)line.GetInt("vid"), pid = (int)line.GetInt("pid");
            properties = new DeviceDescriptor {
                VendorId = vid,
                ProductId = pid,
                ProductName = line.Get("name", line.Id),
                InterfacePath = line.Get("path", string.Format("\\\\?\\hid#vid_{0:x4}&pid_{1:x4}{2}#{3}#{{4d1e55b2-f16f-11cf-88cb-001111000030}}",
                    vid, pid, line.Get("xinput", "0") == "1" ? "&ig_00" : "", line.Id)),
            };
            int n = 0;
            foreach (DeviceLine d in DeviceFile.Devices(DirectInput.DeviceTypeWord)) {
                if (d.Id == line.Id) properties.joystickId = line.Get("joyid", "1") == "0" ? -1 : n;
                n++;
            }
        }

        public DeviceDescriptor Properties { get { Check(); return properties; } }
        public Capabilities Capabilities { get { Check(); return capabilities; } }
        public Capabilities DeviceInfo { get { return capabilities; } }

        public IList<DeviceObjectInstance> GetObjects() {
            Check();
            List<DeviceObjectInstance> list = new List<DeviceObjectInstance>();
            for (int i = 0; i < capabilities.AxeCount; i++) list.Add(Object(DeviceObjectTypeFlags.AbsoluteAxis, i, "Axis " + i));
            for (int i = 0; i < capabilities.ButtonCount; i++) list.Add(Object(DeviceObjectTypeFlags.PushButton, i, "Button " + i));
            for (int i = 0; i < capabilities.PovCount; i++) list.Add(Object(DeviceObjectTypeFlags.PointOfViewController, i, "Hat " + i));
            return list;
        }

        static DeviceObjectInstance Object(DeviceObjectTypeFlags flags, int index, string name) {
            return new DeviceObjectInstance { ObjectId = new DeviceObjectId { Flags = flags, InstanceNumber = index }, Name = name };
        }

        public void SetCooperativeLevel(IntPtr windowHandle, CooperativeLevel level) {
            Check();
        }

        public void Acquire() {
            Check();
            if (line.Get("fault", "") == "acquire") throw new InvalidOperationException("DIERR_OTHERAPPHASPRIO: device held by another program");
            acquired = true;
        }

        // polls the device; fails when it is gone or not acquired
        public void ForceForeground() {
            Check();
            if (!acquired) throw new InvalidOperationException("DIERR_NOTACQUIRED");
        }

        public void TryUnacquireDevice() {
            acquired = false;
        }

        // fills the state with the device's input at the current frame
        public void ReadState(Rewired.HidReportState state) {
            Check();
            if (!acquired) throw new InvalidOperationException("DIERR_NOTACQUIRED");
            int[] axes = new int[8];
            bool[] buttons = new bool[capabilities.ButtonCount];
            int[] hats = new int[capabilities.PovCount];
            for (int i = 0; i < hats.Length; i++) hats[i] = -1;
            long min = line.GetInt("min", 0), max = line.GetInt("max", 65535);
            for (int i = 0; i < capabilities.AxeCount; i++) axes[i] = Scale((min + max + 1) / 2, min, max);
            foreach (DeviceLine l in DeviceFile.Lines) {
                if (l.Frame > DeviceFile.Frame || l.Id != line.Id) continue;
                foreach (KeyValuePair<string, string> kv in l.Values) {
                    int index;
                    if (!int.TryParse(kv.Key, out index) || index < 0) continue;
                    long v = DeviceFile.ParseInt(kv.Value);
                    if (l.Verb == "axis" && index < capabilities.AxeCount) axes[index] = Scale(v, min, max);
                    else if (l.Verb == "button" && index < buttons.Length) buttons[index] = v != 0;
                    else if (l.Verb == "hat" && index < hats.Length) hats[index] = (int)v;
                }
            }
            state.ResetState();
            // the axes in DirectInput's order: X, Y, Z, RotationX, RotationY, RotationZ, Slider0, Slider1
            state.lX = axes[0]; state.lY = axes[1]; state.lZ = axes[2];
            state.lRx = axes[3]; state.lRy = axes[4]; state.lRz = axes[5];
            state.rglSlider[0] = axes[6]; state.rglSlider[1] = axes[7];
            for (int i = 0; i < buttons.Length; i++) state.Buttons[i] = buttons[i];
            for (int i = 0; i < hats.Length && i < state.PovValues.Length; i++) state.PovValues[i] = hats[i];
        }

        // from the device's range to the range the plug-in set (DIPROP_RANGE); unset: the device's own values
        int Scale(long value, long min, long max) {
            if (!properties.Range.HasValue || max == min) return (int)value;
            IntegerRange r = properties.Range.Value;
            if (value < min) value = min;
            if (value > max) value = max;
            return (int)(r.Minimum + (value - min) * ((long)r.Maximum - r.Minimum) / (max - min));
        }

        void Check() {
            if (DirectInput.Find(instanceGuid) == null) throw new InvalidOperationException("DIERR_INPUTLOST: device removed");
        }
    }
}
