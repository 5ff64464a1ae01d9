// Stand-in for the framework core's HID output report (HID.OutputReport): the report bytes,
// byte 0 = report id.
namespace Rewired.HID {
    public class OutputReport {
        public readonly byte[] data;
        public OutputReport(byte[] data) { this.data = data; }
    }
}
