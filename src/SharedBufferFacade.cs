/*
 * Owns one shared reusable buffer of capacity 20480 and passes window and raw-input settings on to
 * RawInputForwarder.
 */
using System;
using Rewired.Utils;
using Rewired.Utils.Platforms.Windows;

internal static class SharedBufferFacade
{
	internal static ReusableBuffer sharedBuffer;

	public static void InitializeSharedBuffer()
	{
		sharedBuffer = new ReusableBuffer(20480u);
	}

	/// <summary>
	/// The null check lets this run even when the buffer was never created; the forwarder is reset
	/// in either case.
	/// </summary>
	public static void ReleaseSharedBuffer()
	{
		sharedBuffer?.Dispose();
		sharedBuffer = null;
		RawInputForwarder.Reset();
	}

	public static WindowMessageCallback GetSharedStatus()
	{
		return RawInputForwarder.GetWindowMessageCallback();
	}

	public static void ConfigureSharedBuffer(IntPtr w, bool x)
	{
		RawInputForwarder.SetWindow(w, x);
	}

	public static void SetSharedFlag(bool w)
	{
		RawInputForwarder.SetForwardMessages(w);
	}

	public static void SetSharedCallback(RawInputForwardHandler w)
	{
		RawInputForwarder.ForwardHandler = w;
	}
}
