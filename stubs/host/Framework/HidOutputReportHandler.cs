// Stand-in for the framework core's output report sender (HID.HidOutputReportHandler): hands
// each report to the device's write function, in the calling thread.
namespace Rewired.HID {
    public class HidOutputReportHandler {
        public delegate bool WriteReportDelegate(OutputReport report);

        readonly WriteReportDelegate write;

        public HidOutputReportHandler(WriteReportDelegate write) { this.write = write; }

        public void WriteReport(OutputReport report) {
            if (write != null) write(report);
        }
    }
}
