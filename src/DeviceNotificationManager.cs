/*
 * Creates or reuses one hidden message window shared by every instance, registers it through
 * user32 for device-interface notifications filtered by a class GUID, and turns that window's
 * device-change messages into the DeviceArrived, DeviceQueryRemove and DeviceRemoved events. The
 * nested static class counts registrations, so several managers share one native handle and only
 * the last to unregister releases it. The constructor creates the window, then registers, then
 * adds a message hook in the editor. If any of these steps throws, the instance disposes itself
 * before rethrowing.
 */
using Rewired;
using Rewired.Interfaces;
using Rewired.Platforms;
using System;
using System.Runtime.InteropServices;

internal class DeviceNotificationManager : IDisposable, IDeviceManager
{
	private static class DeviceNotificationNative
	{
		/// <summary>
		/// RegisterWindow fills this struct and copies it to unmanaged memory with
		/// Marshal.StructureToPtr. Size holds the marshalled size of the struct itself.
		/// </summary>
		private struct DeviceBroadcastFilter
		{
			internal int Size;

			internal int DeviceType;

			internal int Reserved;

			internal Guid ClassGuid;

			internal short Flags;
		}

		private const int DeviceTypeDeviceInterface = 5;

		private const int DeviceNotifyWindowHandle = 0;

		private static IntPtr notificationHandle;

		private static bool registered;

		/// <summary>
		/// Counts the instances sharing notificationHandle. It becomes 1 on the first successful
		/// registration and goes up by one for each later call made while a handle exists.
		/// </summary>
		private static int registrationCount;

		/// <summary>
		/// Dispose checks this to decide whether the shared window can be destroyed.
		/// </summary>
		public static bool IsRegistered => notificationHandle != IntPtr.Zero;

		private static readonly Guid HidInterfaceGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

		[DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
		private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

		[DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
		private static extern bool UnregisterDeviceNotification(IntPtr handle);

		public static void RegisterWindow(IntPtr windowHandle)
		{
			// A later instance shares the registration already held; the last one to unregister
			// releases it.
			if (notificationHandle != IntPtr.Zero)
			{
				registrationCount++;
				return;
			}
			DeviceBroadcastFilter filter = new DeviceBroadcastFilter
			{
				DeviceType = 5,
				Reserved = 0,
				ClassGuid = HidInterfaceGuid,
				Flags = 0
			};
			// The size is measured from the filled struct, and the same value sizes the unmanaged
			// buffer.
			filter.Size = Marshal.SizeOf(filter);
			IntPtr filterPtr = Marshal.AllocHGlobal(filter.Size);
			Marshal.StructureToPtr(filter, filterPtr, fDeleteOld: true);
			// A flags value of 0 equals DeviceNotifyWindowHandle, so the recipient is taken as a
			// window handle. If the call returns zero, the count is left unchanged and the next
			// RegisterWindow call tries again.
			notificationHandle = RegisterDeviceNotification(windowHandle, filterPtr, 0);
			registered = true;
			if (notificationHandle != IntPtr.Zero)
			{
				registrationCount = 1;
			}
		}

		public static void UnregisterWindow()
		{
			// With no handle from a successful registration, there is nothing to unregister and
			// the registered flag stays as it was; while another instance still shares the
			// registration it is kept too.
			if (!(notificationHandle == IntPtr.Zero) && --registrationCount <= 0)
			{
				UnregisterDeviceNotification(notificationHandle);
				notificationHandle = IntPtr.Zero;
				registered = false;
			}
		}
	}

	private const int DeviceQueryRemoveEvent = 32771;

	private const int DeviceRemoveCompleteEvent = 32772;

	private const int DeviceArrivalEvent = 32768;

	private const int DevNodesChangedEvent = 7;

	private const int WmDeviceChange = 537;

	private const int ByteMask = 255;

	private Action<EventArgs> deviceArrived;

	private Action<EventArgs> deviceRemoved;

	private Action<EventArgs> deviceQueryRemove;

	private Action<DeviceMessageSource, NotificationKind> deviceChanged;

	private bool disposed;

	/// <summary>
	/// Lets UnregisterNotifications give up this instance's share of the count at most once. This
	/// holds even when Dispose runs after a constructor that failed.
	/// </summary>
	private bool holdsRegistration;

	private readonly bool isEditor;

	private MessageHook runtimeHook;

	private MessageHook editorHook;

	private IntPtr windowHandle;

	/// <summary>
	/// Static, so all instances use one window. CreateWindow hands the existing window the newest
	/// instance's WindowProc.
	/// </summary>
	private static HiddenWindow hiddenWindow;

	public event Action<EventArgs> DeviceArrived
	{
		add
		{
			deviceArrived += value;
		}
		remove
		{
			deviceArrived -= value;
		}
	}

	public event Action<EventArgs> DeviceRemoved
	{
		add
		{
			deviceRemoved += value;
		}
		remove
		{
			deviceRemoved -= value;
		}
	}

	public event Action<EventArgs> DeviceQueryRemove
	{
		add
		{
			deviceQueryRemove += value;
		}
		remove
		{
			deviceQueryRemove -= value;
		}
	}

	public event Action<DeviceMessageSource, NotificationKind> DeviceChanged
	{
		add
		{
			deviceChanged += value;
		}
		remove
		{
			deviceChanged -= value;
		}
	}

	public IntPtr WindowHandle => windowHandle;

	public DeviceNotificationManager()
	{
		// Any editor platform other than None selects the editor path in Initialize and Dispose.
		isEditor = !(ReInput.editorPlatform == EditorPlatform.None);
		try
		{
			Initialize();
		}
		catch
		{
			// Thanks to holdsRegistration and the null checks, Dispose can run whichever step
			// failed.
			OnDestroy();
			throw;
		}
	}

	public void OnDestroy()
	{
		Dispose();
	}

	private void Initialize()
	{
		CreateWindow();
		// Registration uses windowHandle, so CreateWindow has to run first.
		RegisterNotifications();
		if (isEditor)
		{
			editorHook = new MessageHook();
			editorHook.jkZeDEjQFcwqamXwlkOFAHrOekjl((HookSource source, DeviceMessageSource messageSource, uint message, IntPtr handle) => OnHookMessage(source, messageSource, message, handle), true);
		}
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}

	~DeviceNotificationManager()
	{
		Dispose(disposing: false);
	}

	/// <summary>
	/// The disposed flag makes this run at most once. The disposing argument does not change what
	/// is released, so the finalizer also unregisters.
	/// </summary>
	private void Dispose(bool disposing)
	{
		if (!disposed)
		{
			if (!isEditor)
			{
				UnregisterNotifications();
				if (runtimeHook != null)
				{
					runtimeHook.Dispose();
				}
			}
			else
			{
				UnregisterNotifications();
				if (editorHook != null)
				{
					editorHook.Dispose();
				}
				// Only the editor path destroys the shared window, once no instance holds the
				// registration, so a later instance can create it again.
				if (hiddenWindow != null && !DeviceNotificationNative.IsRegistered)
				{
					hiddenWindow.Dispose();
					hiddenWindow = null;
				}
			}
			disposed = true;
		}
	}

	private void RegisterNotifications()
	{
		DeviceNotificationNative.RegisterWindow(windowHandle);
		holdsRegistration = true;
	}

	private void UnregisterNotifications()
	{
		if (!holdsRegistration)
		{
			return;
		}
		holdsRegistration = false;
		DeviceNotificationNative.UnregisterWindow();
	}

	/// <summary>
	/// Device-change messages count only when addressed to this instance's window. The integer
	/// value of messageSource picks the event: for example, 32768 raises DeviceArrived with null
	/// arguments. Any other value is ignored.
	/// </summary>
	private void ProcessWindowMessage(HookSource source, DeviceMessageSource messageSource, uint message, IntPtr hWnd)
	{
		if (message != 537)
		{
			// Messages 8 and 7 are converted by NotificationConverter and passed on with the
			// unchanged source.
			if ((message == 8 || message == 7) && deviceChanged != null)
			{
				deviceChanged(messageSource, NotificationConverter.FromMessage(message));
			}
			return;
		}
		int eventType = messageSource.ToInt32();
		if (hWnd != windowHandle)
		{
			return;
		}
		switch (eventType)
		{
		case 32768:
		{
			Action<EventArgs> action = deviceArrived;
			if (action != null)
			{
				action(null);
			}
			break;
		}
		case 32771:
		{
			Action<EventArgs> action2 = deviceQueryRemove;
			if (action2 != null)
			{
				action2(null);
			}
			break;
		}
		case 32772:
		{
			Action<EventArgs> action3 = deviceRemoved;
			if (action3 != null)
			{
				action3(null);
			}
			break;
		}
		}
	}

	/// <summary>
	/// Callback for the editor hook. It forwards message 8 only and ignores both source and handle.
	/// </summary>
	private void OnHookMessage(HookSource source, DeviceMessageSource messageSource, uint message, IntPtr handle)
	{
		if (message == 8 && deviceChanged != null)
		{
			deviceChanged(messageSource, NotificationConverter.FromMessage(message));
		}
	}

	/// <summary>
	/// Throws when the window has no handle, in which case the constructor disposes the instance.
	/// </summary>
	private void CreateWindow()
	{
		if (hiddenWindow == null)
		{
			hiddenWindow = new HiddenWindow("RewiredWDMWindow", true, WindowProc);
			if (hiddenWindow.Handle == IntPtr.Zero)
			{
				throw new Exception("Error creating window.");
			}
		}
		else
		{
			if (hiddenWindow.Handle == IntPtr.Zero)
			{
				throw new Exception("Message window has invalid handle.");
			}
			hiddenWindow.SetCustomWndProc(WindowProc);
		}
		windowHandle = hiddenWindow.Handle;
	}

	private IntPtr WindowProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam)
	{
		// wParam and lParam are reinterpreted as DeviceMessageSource and HookSource for
		// ProcessWindowMessage, and every message returns zero.
		ProcessWindowMessage((HookSource)lParam, (DeviceMessageSource)wParam, message, hWnd);
		return IntPtr.Zero;
	}
}
