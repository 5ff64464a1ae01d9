/*
 * Polls a Windows HID device and hands each report to a callback. OnDispose runs the loop: it
 * waits for a report, reads it, pins the buffer for the callback, marks a ring history buffer,
 * then sleeps out the rest of a 350 ms period. The shared stopRequested flag ends the loop. The
 * first Start sets that flag, disables report input, creates both events and builds the thread
 * helper; a later Start only waits on the events.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Platforms.Windows;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils.Classes.Windows.WinAPI;
using Rewired.Utils.Platforms.Windows;

internal class HidInputReader : IDisposable
{
	private readonly HidInputReader.HidReportCallback reportCallback;

	private readonly NativeSession session;

	private readonly ThreadHelper threadHelper;

	private readonly int reportByteLength;

	private readonly int reportCount;

	private readonly string devicePath;

	private readonly byte[] reportBuffer;

	private readonly byte[] historyBuffer;

	/// <summary>
	/// Next slot in historyBuffer; wraps to zero at the buffer's length.
	/// </summary>
	private int historyIndex;

	private BufferCodec waitEvent;

	private BufferCodec readEvent;

	private bool stopRequested;

	public HidInputReader(HidInputReader.HidReportCallback reportCallback, NativeSession session, ThreadHelper threadHelper, int reportByteLength, int reportCount, string devicePath, byte[] reportBuffer, byte[] historyBuffer)
	{
		this.reportCallback = reportCallback;
		this.session = session;
		this.threadHelper = threadHelper;
		this.reportByteLength = reportByteLength;
		this.reportCount = reportCount;
		this.devicePath = devicePath;
		this.reportBuffer = reportBuffer;
		this.historyBuffer = historyBuffer;
		this.historyIndex = 0;
	}

	public void Start()
	{
		// Only the first call disables and initializes; later calls, including the one from
		// Dispose, just wait on both events.
		if (this.stopRequested)
		{
			this.waitEvent.WaitForCompletion();
			this.readEvent.WaitForCompletion();
			return;
		}
		this.stopRequested = true;
		this.DisableInput();
	}

	private void DisableInput()
	{
		// A failure here is logged, not thrown, so Initialize still creates the events.
		try
		{
			NativeMethods.DisableSingalReportInput(this.session.DeviceObject);
		}
		catch (Exception ex)
		{
			UnityEngine.Debug.LogError("Failed to set device input cleanup: " + ex);
		}
		this.Initialize();
	}

	private void Initialize()
	{
		this.waitEvent = BufferCodec.CreateBlankEvent(EventType.AutoReset, false);
		this.readEvent = BufferCodec.CreateBlankEvent(EventType.AutoReset, false);
		this.threadHelper.Build(350);
	}

	private bool ReadReport(byte[] buffer)
	{
		Provider.WindowsDeviceObject deviceObject = this.session.DeviceObject;
		uint num;
		return NativeMethods.DeviceIoControl(deviceObject.Handle.DangerousGetHandle(), 2236676U, null, 0U, buffer, (uint)buffer.Length, out num, this.readEvent.Overlapped);
	}

	private bool WaitForReport()
	{
		Provider.WindowsDeviceObject deviceObject = this.session.DeviceObject;
		uint num;
		return NativeMethods.DeviceIoControl(deviceObject.Handle.DangerousGetHandle(), 2236468U, null, 0U, null, 0U, out num, this.waitEvent.Overlapped);
	}

	public void Dispose()
	{
		// The events exist after Start, so both are closed here.
		this.Start();
		if (this.waitEvent != null)
		{
			this.waitEvent.Close();
		}
		if (this.readEvent != null)
		{
			this.readEvent.Close();
		}
	}

	protected virtual void OnDispose()
	{
		try
		{
			while (!this.stopRequested)
			{
				// Period budget in milliseconds; time spent reading and calling back is subtracted
				// from it below.
				uint num = 350U;
				Stopwatch stopwatch = this.threadHelper.Stopwatch;
				stopwatch.Reset();
				if (!this.WaitForReport())
				{
					break;
				}
				if (this.stopRequested)
				{
					break;
				}
				// Timing starts after the first wait, so time blocked waiting for a report is not
				// counted.
				stopwatch.Start();
				if (!this.ReadReport(this.reportBuffer))
				{
					// A failed read waits in OnStateChanged without calling back, then ends the
					// loop.
					this.OnStateChanged(false);
					break;
				}
				if (!this.WaitForReport())
				{
					break;
				}
				if (this.stopRequested)
				{
					break;
				}
				// Pinning keeps the address fixed while the callback reads through the raw
				// pointer; finally frees it even if the callback throws.
				GCHandle reportHandle = GCHandle.Alloc(this.reportBuffer, GCHandleType.Pinned);
				try
				{
					this.reportCallback(reportHandle.AddrOfPinnedObject(), this.reportByteLength, this.reportCount, (double)Stopwatch.GetTimestamp() * (1.0 / (double)Stopwatch.Frequency));
				}
				finally
				{
					reportHandle.Free();
				}
				if (this.stopRequested)
				{
					break;
				}
				int num2;
				if (this.historyBuffer != null)
				{
					byte[] array = this.historyBuffer;
					num2 = this.historyIndex;
					this.historyIndex = (num2 + 1) % array.Length;
					// With a 4-byte buffer, writing at index 3 moves the index to 0.
					array[num2] = 3;
				}
				stopwatch.Stop();
				// 120 ms elapsed gives a 230 ms wait; 400 ms wraps to -50, so no wait.
				num2 = (int)(num - (uint)stopwatch.ElapsedMilliseconds);
				if (num2 > 0)
				{
					this.threadHelper.Wait(num2);
				}
			}
		}
		catch (Exception ex)
		{
			UnityEngine.Debug.LogError("Polling thread has quit. " + ex);
		}
	}

	protected virtual void OnStateChanged(bool reportRead)
	{
		int historyCount = this.historyIndex;
		// Waits the smaller of 350 and the history index, minus elapsed time: index 100 with 40 ms
		// elapsed waits 60 ms.
		long remaining = Math.Min(350L, (long)historyCount) - this.threadHelper.Stopwatch.ElapsedMilliseconds;
		if (remaining > 0L)
		{
			this.threadHelper.Wait((int)remaining);
		}
		if (!reportRead)
		{
			return;
		}
		GCHandle reportHandle = GCHandle.Alloc(this.reportBuffer, GCHandleType.Pinned);
		try
		{
			this.reportCallback(reportHandle.AddrOfPinnedObject(), this.reportByteLength, this.reportCount, (double)Stopwatch.GetTimestamp() * (1.0 / (double)Stopwatch.Frequency));
		}
		finally
		{
			reportHandle.Free();
		}
	}

	public delegate void HidReportCallback(nint reportPointer, int reportByteLength, int reportCount, double timestamp);
}
