// Stand-in for the framework core's report queue between an input thread and the main thread
// (Utils.Classes.Utility.DualRingReportBuffer): the thread writes fixed-size reports; the main thread
// takes all written so far (StartRead returns their byte count) and reads them one by one into ReadBuffer.
using System;
using System.Collections.Generic;

namespace Rewired.Utils.Classes.Utility {
    public class DualRingReportBuffer {
        readonly int reportSize;
        readonly int capacity;
        readonly object sync = new object();
        readonly Queue<byte[]> written = new Queue<byte[]>();
        readonly Queue<byte[]> reading = new Queue<byte[]>();
        public readonly byte[] ReadBuffer;

        public DualRingReportBuffer(int reportSize, int capacity) {
            this.reportSize = reportSize;
            this.capacity = capacity;
            ReadBuffer = new byte[reportSize];
        }

        // queues one report; when full, the oldest report is dropped
        public void Write(byte[] report, int length) {
            byte[] copy = new byte[reportSize];
            Array.Copy(report, copy, Math.Min(length, reportSize));
            lock (sync) {
                if (written.Count >= capacity) written.Dequeue();
                written.Enqueue(copy);
            }
        }

        // takes the reports written so far for reading; returns their size in bytes
        public int StartRead() {
            lock (sync) {
                while (written.Count > 0) reading.Enqueue(written.Dequeue());
                return reading.Count * reportSize;
            }
        }

        // copies the next taken report into ReadBuffer; returns its size, 0 when none is left
        public int Read() {
            if (reading.Count == 0) return 0;
            Array.Copy(reading.Dequeue(), ReadBuffer, reportSize);
            return reportSize;
        }

        public void Clear() {
            lock (sync) {
                written.Clear();
                reading.Clear();
            }
        }
    }
}
