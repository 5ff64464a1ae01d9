/*
 * Turns device-change notifications from a hidden message window into managed events. The
 * constructor creates or reuses one static HiddenMessageWindow and points its window procedure at
 * this instance's WndProc. It then registers for device notifications through the nested native
 * helper, which counts holders of a single shared registration. Messages pass from WndProc to
 * OnMessage, which filters them by message code and window handle and raises the matching event.
 * In the editor, a separate MessageListener also forwards one message code. Dispose releases this
 * instance's share of the registration and, in the editor, may destroy the shared window.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Platforms;

internal class DeviceNotificationWindow : IDisposable {
	IntPtr handle;
	static HiddenMessageWindow messageWindow;
	private bool disposed;
	private bool holdsRegistration;
	private readonly bool isEditor;
	MessageListener editorMessageListener;
	MessageListener messageListener;
	private event Action<EventArgs> deviceArrived;
	private event Action<EventArgs> deviceRemoved;
	private event Action<EventArgs> deviceRemovePending;
	private event Action<InputDevice, DeviceEventData> deviceMessageReceived;
	public event Action<EventArgs> DeviceArrived { add { deviceArrived += value; } remove { deviceArrived -= value; } }
	public event Action<EventArgs> DeviceRemoved { add { deviceRemoved += value; } remove { deviceRemoved -= value; } }
	public event Action<InputDevice, DeviceEventData> DeviceMessageReceived { add { deviceMessageReceived += value; } remove { deviceMessageReceived -= value; } }
	public IntPtr Handle { get { return handle; } }
	/// <summary>
	/// If Initialize throws partway, OnDestroy gives back any registration already taken before
	/// rethrowing, so a failed construction leaves the shared count where it was.
	/// </summary>
	public DeviceNotificationWindow()
	{
		isEditor = ReInput.editorPlatform != EditorPlatform.None;
		try
		{
			Initialize();
		}
		catch
		{
			OnDestroy();
			throw;
		}
	}
	public void OnDestroy()
	{
		Dispose();
	}
	void Initialize()
	{
		// The window must exist first, because RegisterNotification registers against the handle
		// that CreateMessageWindow stores.
		CreateMessageWindow();
		RegisterNotification();
		if(isEditor)
		{
			editorMessageListener = new MessageListener();
			editorMessageListener.Install(OnEditorMessage, true);
		}
	}
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
	~DeviceNotificationWindow()
	{
		Dispose(false);
	}
	void Dispose(bool managed)
	{
		// A second call returns early, so OnDestroy followed by the finalizer or another Dispose
		// never unregisters twice.
		if(disposed)
			return;
		// Only the editor path destroys the shared static window, once no instance holds the
		// registration; outside the editor it stays alive for reuse.
		if(isEditor)
		{
			UnregisterNotification();
			if(editorMessageListener != null) editorMessageListener.Dispose();
			if(messageWindow != null && !DeviceNotificationNative.IsRegistered)
			{
				messageWindow.Dispose();
				messageWindow = null;
			}
		}
		else
		{
			UnregisterNotification();
			if(messageListener != null)
				messageListener.Dispose();
		}
		disposed = true;
	}
	void RegisterNotification()
	{
		DeviceNotificationNative.RegisterWith(handle);
		// This is set even when the native call returned a zero handle; Unregister then returns at
		// its zero check without touching the count.
		holdsRegistration = true;
	}
	void UnregisterNotification()
	{
		if(!holdsRegistration)
			return;
		// Clearing the flag before the native call means each instance decrements the shared count
		// at most once.
		holdsRegistration = false;
		DeviceNotificationNative.Unregister();
	}
	void OnMessage(WindowMessageSource source, InputDevice device, uint message, IntPtr hWnd)
	{
		if(message == 0x0219)
		{
			// For this message code the device argument is only a number holding the event
			// subtype; subtypes other than the three below are ignored.
			int eventType = device.ToInt32();
			// Messages addressed to any window other than the one this instance is bound to are
			// dropped.
			if(hWnd != handle)
				return;
			switch(eventType)
			{
			case 0x8000:
				if(deviceArrived != null)
					deviceArrived(null);
				return;
			case 0x8003:
				if(deviceRemovePending != null)
					deviceRemovePending(null);
				return;
			case 0x8004:
				if(deviceRemoved != null)
					deviceRemoved(null);
				return;
			}
			return;
		}
		// These two codes are forwarded with the device and a DeviceEventData mapped from the
		// message code.
		if(message == 8 || message == 7)
		{
			if(deviceMessageReceived != null)
				deviceMessageReceived(device, DeviceEventConverter.MapPlatform(message));
		}
	}
	void OnEditorMessage(WindowMessageSource source, InputDevice device, uint message, IntPtr hWnd)
	{
		if(message == 8)
		{
			if(deviceMessageReceived != null)
				deviceMessageReceived(device, DeviceEventConverter.MapPlatform(message));
		}
	}
	void CreateMessageWindow()
	{
		// A surviving static window is rebound to this instance's WndProc, so the most recently
		// constructed instance receives its messages.
		if(messageWindow != null)
		{
			if(messageWindow.Handle == IntPtr.Zero)
				throw new Exception("Message window has invalid handle.");
			messageWindow.SetCustomWndProc(WndProc);
		}
		else
		{
			messageWindow = new HiddenMessageWindow("RewiredWDMWindow", true, WndProc);
			if(messageWindow.Handle == IntPtr.Zero)
				throw new Exception("Error creating window.");
		}
		handle = messageWindow.Handle;
	}
	IntPtr WndProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam)
	{
		// lParam and wParam are cast to the source and device types, and every message returns
		// zero.
		OnMessage((WindowMessageSource)lParam, (InputDevice)wParam, message, hWnd);
		return IntPtr.Zero;
	}
	static class DeviceNotificationNative
	{
		static IntPtr notificationHandle;
		private static readonly Guid hidInterfaceGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");
		static bool registered;
		static int registrationCount;
		public static bool IsRegistered { get { return notificationHandle != IntPtr.Zero; } }
		public static void RegisterWith(IntPtr hWnd)
		{
			// A later instance shares the registration already held; the last one to unregister
			// releases it.
			if(notificationHandle != IntPtr.Zero)
			{
				registrationCount++;
				return;
			}
			DeviceInterfaceBroadcast filter = default(DeviceInterfaceBroadcast);
			filter.dbccDeviceType = 5;
			filter.dbccReserved = 0;
			filter.dbccClassGuid = hidInterfaceGuid;
			filter.dbccReserved2 = 0;
			filter.dbccSize = Marshal.SizeOf(filter);
			IntPtr buffer = Marshal.AllocHGlobal(filter.dbccSize);
			Marshal.StructureToPtr(filter, buffer, true);
			notificationHandle = RegisterDeviceNotification(hWnd, buffer, 0);
			registered = true;
			// On a zero handle the count is left alone, and the next RegisterWith call tries the
			// native registration again.
			if(notificationHandle != IntPtr.Zero)
				registrationCount = 1;
		}
		public static void Unregister()
		{
			if(notificationHandle == IntPtr.Zero)
				return;
			// With three holders the count is 3; the first two calls leave 2 and then 1, and only
			// the third reaches 0 and releases the native handle.
			if(--registrationCount > 0)
				return;
			UnregisterDeviceNotification(notificationHandle);
			notificationHandle = IntPtr.Zero;
			registered = false;
		}
		[DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
		static extern IntPtr RegisterDeviceNotification(IntPtr p0, IntPtr p1, Int32 p2);
		[DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
		static extern bool UnregisterDeviceNotification(IntPtr p0);
		struct DeviceInterfaceBroadcast
		{
			internal Int32 dbccSize;
			internal Int32 dbccDeviceType;
			internal Int32 dbccReserved;
			internal Guid dbccClassGuid;
			internal Int16 dbccReserved2;
		}
	}
}
