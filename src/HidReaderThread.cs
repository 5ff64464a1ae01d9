using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Reads a HID device's input reports on a thread of its own (ReadFile on the device path) and
/// queues them; the poll hands the queued reports to the callback on the caller's thread, in order.
/// </summary>
internal class HidReaderThread : IDisposable
{
    /// <summary>
    /// Receives one report: its data, its length, the number of reports in the data and the time
    /// it was read in seconds.
    /// </summary>
    public delegate void InputReportCallback(IntPtr reportData, int reportLength, int reportCount, double timestamp);

    private const uint GenericRead = 0x80000000u;
    private const int MaxQueuedReports = 64;

    private readonly string devicePath;
    private readonly int reportLength;
    private readonly string productName;
    private readonly InputReportCallback callback;
    private readonly Queue<KeyValuePair<byte[], double>> reports = new Queue<KeyValuePair<byte[], double>>();
    private readonly object sync = new object();
    private readonly Thread thread;
    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    private IntPtr handle;
    private volatile bool stopRequested;
    private bool disposed;

    public HidReaderThread(string devicePath, int inputReportLength, string productName, InputReportCallback callback)
    {
        this.devicePath = devicePath;
        this.reportLength = inputReportLength;
        this.productName = productName;
        this.callback = callback;
        if (inputReportLength <= 0) return;
        this.handle = DeviceCapabilities2.OpenHandle(devicePath, GenericRead);
        if (this.handle.ToInt64() == -1)
        {
            Rewired.Logger.LogError("Failed to open HID device for reading: " + productName);
            return;
        }
        this.thread = new Thread(this.ReadLoop);
        this.thread.IsBackground = true;
        this.thread.Name = "HID reader " + productName;
        this.thread.Start();
    }

    /// <summary>
    /// Hands every report queued since the last poll to the callback.
    /// </summary>
    public void Poll()
    {
        while (true)
        {
            KeyValuePair<byte[], double> report;
            lock (this.sync)
            {
                if (this.reports.Count == 0) return;
                report = this.reports.Dequeue();
            }
            GCHandle pinned = GCHandle.Alloc(report.Key, GCHandleType.Pinned);
            try
            {
                this.callback(pinned.AddrOfPinnedObject(), report.Key.Length, 1, report.Value);
            }
            finally
            {
                pinned.Free();
            }
        }
    }

    private void ReadLoop()
    {
        byte[] buffer = new byte[this.reportLength];
        while (!this.stopRequested)
        {
            uint read;
            if (!HidCapsSource.ReadFile(this.handle, buffer, (uint)buffer.Length, out read, IntPtr.Zero) || read == 0)
            {
                Thread.Sleep(1);
                continue;
            }
            byte[] report = new byte[read];
            Array.Copy(buffer, report, read);
            lock (this.sync)
            {
                // The oldest report is dropped when the host does not poll.
                if (this.reports.Count == MaxQueuedReports) this.reports.Dequeue();
                this.reports.Enqueue(new KeyValuePair<byte[], double>(report, this.clock.Elapsed.TotalSeconds));
            }
        }
    }

    public void Dispose()
    {
        if (this.disposed) return;
        this.disposed = true;
        this.stopRequested = true;
        if (this.thread != null) this.thread.Join();
        if (this.handle != IntPtr.Zero && this.handle.ToInt64() != -1) DeviceCapabilities2.CloseHandle(this.handle);
        this.handle = IntPtr.Zero;
    }
}
