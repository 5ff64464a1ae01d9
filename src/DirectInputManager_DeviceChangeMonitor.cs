/*
 * Polls a native device-state value and reports whether it differs from the last value seen. The
 * constructor builds the header, then allocates a buffer sized by the factory and writes that size
 * into it. HasChanged reads through DeviceHandleFactory, compares with LastState and stores each
 * new value.
 */
using Rewired.Utils.Classes.Data;
using System.Runtime.InteropServices;

internal partial class DirectInputManager
{
	class DeviceChangeMonitor
	{
		NativeInterop.NativeStateHeader StateHeader;
		NativeInterop.NativeStateFactory StateFactory;
		NativeBuffer StateBuffer;
		/// <summary>
		/// Starts at 0, so the first nonzero read counts as a change; failed reads also yield 0.
		/// </summary>
		int LastState;

		public DeviceChangeMonitor()
		{
			StateHeader = new NativeInterop.NativeStateHeader
			{
				Size = (uint)Marshal.SizeOf(typeof(NativeInterop.NativeStateHeader)),
				Flag1 = true,
				Flag2 = true,
				Flag3 = false,
				Flag4 = true,
				Reserved = System.IntPtr.Zero,
			};
			StateFactory = NativeInterop.NativeStateFactory.Create();
			StateBuffer = new NativeBuffer((int)StateFactory.Size);
			StateBuffer.Write(StateFactory.Size, 0);
		}

		public bool HasChanged()
		{
			int state = ReadState();
			if (state == LastState)
			{
				return false;
			}
			LastState = state;
			return true;
		}

		/// <summary>
		/// Seeds the baseline, so the next HasChanged compares against this value instead.
		/// </summary>
		public void SetLastState(int state)
		{
			LastState = state;
		}

		int ReadState()
		{
			try
			{
				int state = DeviceHandleFactory.ReadDeviceState(ref StateHeader, StateBuffer);
				return state;
			}
			catch
			{
				// Any exception becomes state 0, so a failure compares like a reading of 0.
				return 0;
			}
		}
	}
}
