// Stand-in for the framework core's special-device drivers (HID.Drivers.HIDDeviceDriver).
// Which devices have a driver, and each driver's elements and report layout, come from the device
// file: a "hid" device line with driver=<name> (README "Device file: HID joysticks"). The driver
// parses input reports in the canonical packing the device file describes (report id byte, button
// bits, hat, axes) and writes vibration through the plug-in's write function.
using System;
using System.Collections.Generic;
using Rewired.HID;

namespace Rewired.HID.Drivers {
    public class HIDDeviceDriver : IDisposable {

        // (vendor id << 16) | product id of a device that has a driver; 0 = none
        public enum DriverType {
            None = 0,
        }

        public delegate byte[] GetHidFeatureData(byte reportId);

        public class InitArgs {
            public readonly Rewired.Config.UpdateLoopSetting updateLoop;
            public readonly DeviceConnectionType connectionType;
            public readonly int axisMax;
            public readonly int axisMin;
            public readonly int hatCenter;
            public readonly int hatStep;
            public readonly int inputReportLength;
            public readonly int outputReportLength;
            public readonly Func<OutputReport, bool> writeOutputReport;
            public readonly Action<OutputReport> writeReport;
            public readonly GetHidFeatureData readFeature;

            public InitArgs(Rewired.Config.UpdateLoopSetting updateLoop, DeviceConnectionType connectionType, int axisMax, int axisMin, int hatCenter, int hatStep, int inputReportLength, int outputReportLength, Func<OutputReport, bool> writeOutputReport, Action<OutputReport> writeReport, GetHidFeatureData readFeature) {
                this.updateLoop = updateLoop;
                this.connectionType = connectionType;
                this.axisMax = axisMax;
                this.axisMin = axisMin;
                this.hatCenter = hatCenter;
                this.hatStep = hatStep;
                this.inputReportLength = inputReportLength;
                this.outputReportLength = outputReportLength;
                this.writeOutputReport = writeOutputReport;
                this.writeReport = writeReport;
                this.readFeature = readFeature;
            }
        }

        public HIDButton[] buttons;
        public HIDAxis[] axes;
        public HIDHat[] hats;
        public HIDAccelerometer[] accelerometers = new HIDAccelerometer[0];
        public HIDGyroscope[] gyroscopes = new HIDGyroscope[0];
        public HIDTouchpad[] touchpads = new HIDTouchpad[0];

        public int ButtonCount { get { return buttons.Length; } }
        public int AxisCount { get { return axes.Length; } }
        public int HatCount { get { return hats.Length; } }
        public int AccelerometerCount { get { return accelerometers.Length; } }
        public int GyroscopeCount { get { return gyroscopes.Length; } }
        public int TouchpadCount { get { return touchpads.Length; } }
        public int VibrationMotorCount { get { return motors.Length; } }

        public readonly string Name;

        readonly InitArgs args;
        readonly byte reportId;
        readonly int[] hatBits;
        readonly int[] axisBits;
        readonly float[] motors;

        public static DriverType FindDriverId(int vendorId, int productId) {
            StandIn.DeviceLine line = FindLine(vendorId, productId);
            return line == null ? DriverType.None : (DriverType)(((vendorId & 0xffff) << 16) | (productId & 0xffff));
        }

        public static HIDDeviceDriver GetDriver(DriverType type, InitArgs args) {
            int v = (int)type;
            StandIn.DeviceLine line = FindLine((v >> 16) & 0xffff, v & 0xffff);
            return line == null ? null : new HIDDeviceDriver(line, args);
        }

        static StandIn.DeviceLine FindLine(int vendorId, int productId) {
            foreach (StandIn.DeviceLine l in StandIn.DeviceFile.Devices("hid"))
                if (l.Get("driver") != null && l.GetInt("vid") == vendorId && l.GetInt("pid") == productId) return l;
            return null;
        }

        // the layout of the device line, as the hid.dll stand-in parses it (stubs/native/hid.c)
        [System.Runtime.InteropServices.DllImport("standin")]
        static extern int StandIn_HidLayout(string id, int[] info, int[] axes, int maxAxes);

        HIDDeviceDriver(StandIn.DeviceLine line, InitArgs args) {
            this.args = args;
            Name = line.Get("driver");
            int[] info = new int[5];
            int[] axisInfo = new int[5 * 16];
            int axisCount = Math.Max(0, StandIn_HidLayout(line.Id, info, axisInfo, 16));
            reportId = (byte)info[0];
            buttons = new HIDButton[info[1]];
            for (int i = 0; i < buttons.Length; i++) buttons[i] = new HIDButton();
            List<int> hatBitList = new List<int>();
            List<HIDHat> hatList = new List<HIDHat>();
            if (info[2] > 0) {
                HIDHat hat = new HIDHat { reportId = reportId };
                hat.hidInfo.usagePage = 1; hat.hidInfo.usage = 0x39;
                hat.hidInfo.bitSize = info[2];
                hat.hidInfo.logicalMin = info[3];
                hat.hidInfo.logicalMax = info[4];
                hat.rawValue = hat.hidInfo.logicalMax + 1;
                hatBitList.Add(hat.hidInfo.bitSize);
                hatList.Add(hat);
            }
            hats = hatList.ToArray();
            hatBits = hatBitList.ToArray();
            axes = new HIDAxis[axisCount];
            axisBits = new int[axisCount];
            for (int i = 0; i < axisCount; i++) {
                HIDAxis a = new HIDAxis { reportId = reportId };
                a.hidInfo.usagePage = (ushort)axisInfo[5 * i];
                a.hidInfo.usage = (ushort)axisInfo[5 * i + 1];
                a.hidInfo.bitSize = axisInfo[5 * i + 2];
                a.hidInfo.logicalMin = axisInfo[5 * i + 3];
                a.hidInfo.logicalMax = axisInfo[5 * i + 4];
                a.rawValue = (a.hidInfo.logicalMin + a.hidInfo.logicalMax + 1) / 2;
                axisBits[i] = a.hidInfo.bitSize;
                axes[i] = a;
            }
            motors = new float[(int)line.GetInt("motors", 0)];
        }

        public Rewired.Controller.Extension CreateControllerExtension() { return new Rewired.Controller.Extension(Name); }

        // reads the report in the file's packing: report id byte, button bits, hat, axes (bit stream)
        public unsafe void ParseInputReport(IntPtr data, int length, double timestamp) {
            byte* p = (byte*)data;
            if (length < args.inputReportLength || p[0] != reportId) return;
            int bit = 8;
            for (int i = 0; i < buttons.Length; i++, bit++) {
                buttons[i].rawValue = ((p[bit >> 3] >> (bit & 7)) & 1) != 0;
                buttons[i].timestamp = timestamp;
            }
            for (int i = 0; i < hats.Length; i++) { hats[i].rawValue = (int)Bits(p, bit, hatBits[i]); hats[i].timestamp = timestamp; bit += hatBits[i]; }
            for (int i = 0; i < axes.Length; i++) { axes[i].rawValue = (int)Bits(p, bit, axisBits[i]); axes[i].timestamp = timestamp; bit += axisBits[i]; }
        }

        static unsafe uint Bits(byte* p, int start, int count) {
            uint v = 0;
            for (int i = 0; i < count; i++) if (((p[(start + i) >> 3] >> ((start + i) & 7)) & 1) != 0) v |= 1u << i;
            return v;
        }

        public void Update(UpdateLoopType updateLoop) { }

        // the host's vibration call: one output report, byte 0 = report id 0, then one byte per motor
        public void SetVibration(int motor, float strength) {
            if (motor < 0 || motor >= motors.Length) return;
            motors[motor] = strength;
            byte[] data = new byte[Math.Max(args.outputReportLength, motors.Length + 1)];
            for (int i = 0; i < motors.Length; i++) data[i + 1] = (byte)Math.Round(Math.Clamp(motors[i], 0f, 1f) * 255f);
            args.writeReport(new OutputReport(data));
        }

        public void Dispose() { }
    }
}
