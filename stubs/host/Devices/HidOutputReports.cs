// Stand-in for the HID devices' side of output reports: reads back the output reports that the
// native hid.dll stand-in recorded (HidD_SetOutputReport), so the host example and the tests can
// show what reached a device.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace StandIn {
    public sealed class HidOutputReport {
        public string DeviceId;
        public int Frame;
        public byte[] Data;
        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in Data) sb.Append(b.ToString("x2")).Append(' ');
            return DeviceId + " at frame " + Frame + ": " + sb.ToString().TrimEnd();
        }
    }

    public static class HidOutputReports {
        [DllImport("standin")] static extern int StandIn_HidOutputCount();
        [DllImport("standin")] static extern int StandIn_HidOutput(int n, byte[] id, int idcap, out int frame, byte[] data, int cap);
        [DllImport("standin")] static extern void StandIn_HidOutputClear();

        public static List<HidOutputReport> All() {
            List<HidOutputReport> list = new List<HidOutputReport>();
            int count = StandIn_HidOutputCount();
            for (int i = 0; i < count; i++) {
                byte[] id = new byte[64], data = new byte[64];
                int frame;
                int len = StandIn_HidOutput(i, id, id.Length, out frame, data, data.Length);
                if (len < 0) continue;
                byte[] d = new byte[len];
                System.Array.Copy(data, d, len);
                list.Add(new HidOutputReport { DeviceId = Encoding.ASCII.GetString(id).TrimEnd('\0'), Frame = frame, Data = d });
            }
            return list;
        }

        public static void Clear() { StandIn_HidOutputClear(); }
    }
}
