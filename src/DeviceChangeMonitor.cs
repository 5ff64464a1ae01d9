/*
 * Watches for device changes through a hidden message window and raises them as events.
 * Construction creates or reuses one static message window, points its procedure at this instance
 * and registers a device notification on that window's handle. In the editor it also installs a
 * hook. Messages flow through WindowProc into OnWindowMessage, which raises the arrival, removal
 * or raw-message delegates. A nested static class counts how many monitors share the native
 * registration, and Dispose gives up this instance's share.
 */
using System;
using System.Runtime.InteropServices;

internal class DeviceChangeMonitor : IDisposable, Rewired.Interfaces.IDeviceManager
{
	private static class DeviceNotificationNative
	{
		/// <summary>
		/// Shared by every monitor; IsRegistered is derived from whether this handle is nonzero.
		/// </summary>
		private static IntPtr notificationHandle;
		private static bool isRegistered;
		/// <summary>
		/// Number of monitors sharing notificationHandle; set to 1 only when a first registration
		/// succeeds.
		/// </summary>
		private static int registrationCount;

		public static bool IsRegistered
		{
			get
			{
				return notificationHandle != IntPtr.Zero;
			}
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct DeviceInterfaceFilter
		{
			internal int Size;
			internal int DeviceType;
			internal int Reserved;
			internal Guid ClassGuid;
			internal short Flags;
		}

		private static readonly Guid HidClassGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

		[DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr filter, int flags);

		[DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		private static extern bool UnregisterDeviceNotification(IntPtr handle);

		public static void RegisterHandle(IntPtr windowHandle)
		{
			// A later monitor shares the registration already held; the last one to unregister
			// releases it.
			if (notificationHandle != IntPtr.Zero)
			{
				registrationCount++;
				return;
			}
			// The filter is filled in, then Size is taken from its marshalled layout before the
			// filter is copied into unmanaged memory for the native call.
			DeviceInterfaceFilter filter = default(DeviceInterfaceFilter);
			filter.DeviceType = 5;
			filter.Reserved = 0;
			filter.ClassGuid = HidClassGuid;
			filter.Flags = 0;
			filter.Size = Marshal.SizeOf(filter);
			IntPtr filterPtr = Marshal.AllocHGlobal(filter.Size);
			Marshal.StructureToPtr(filter, filterPtr, true);
			notificationHandle = RegisterDeviceNotification(windowHandle, filterPtr, 0);
			isRegistered = true;
			// On failure the handle stays zero and the count is left alone, so the next
			// RegisterHandle call tries the native registration again.
			if (notificationHandle != IntPtr.Zero)
			{
				registrationCount = 1;
			}
		}

		public static void UnregisterHandle()
		{
			if (notificationHandle == IntPtr.Zero)
			{
				return;
			}
			// Example: two monitors leave the count at 2; the first unregister drops it to 1 and
			// returns, and the second drops it to 0 and releases the handle.
			if (--registrationCount > 0)
			{
				return;
			}
			UnregisterDeviceNotification(notificationHandle);
			notificationHandle = IntPtr.Zero;
			isRegistered = false;
		}
	}

	private Action<EventArgs> deviceArrived;

	private Action<EventArgs> deviceRemoved;

	private Action<EventArgs> deviceRemovePending;

	private Action<WindowHandle, DeviceChangeInfo> deviceMessageReceived;

	private IntPtr windowHandle;

	private HookManager secondaryHookManager;
	private readonly bool isEditor;
	private static MessageWindow messageWindow;
	private HookManager hookManager;
	private bool disposed;
	private bool holdsRegistration;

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

	public event Action<WindowHandle, DeviceChangeInfo> DeviceMessageReceived
	{
		add
		{
			deviceMessageReceived += value;
		}
		remove
		{
			deviceMessageReceived -= value;
		}
	}

	public IntPtr WindowHandle
	{
		get
		{
			return windowHandle;
		}
	}

	public DeviceChangeMonitor()
	{
		isEditor = !(Rewired.ReInput.editorPlatform == Rewired.Platforms.EditorPlatform.None);
		// If Initialize throws partway, disposing releases any window or registration already set
		// up before the exception is rethrown.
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

	private void Initialize()
	{
		// The window must exist first, because RegisterNotification passes windowHandle, which
		// CreateMessageWindow sets.
		CreateMessageWindow();
		RegisterNotification();
		if (isEditor)
		{
			hookManager = new HookManager();
			hookManager.InstallHook(OnHookMessage, true);
		}
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	~DeviceChangeMonitor()
	{
		Dispose(false);
	}

	/// <summary>
	/// The disposing flag is not read, so the finalizer runs the same cleanup; the disposed flag
	/// turns repeat calls into no-ops.
	/// </summary>
	private void Dispose(bool disposing)
	{
		if (disposed)
		{
			return;
		}
		if (isEditor)
		{
			UnregisterNotification();
			if (hookManager != null)
			{
				hookManager.Dispose();
			}
			if (messageWindow != null && !DeviceChangeMonitor.DeviceNotificationNative.IsRegistered)
			{
				messageWindow.Dispose();
				// The message window is static and shared, so it is disposed once no monitor holds
				// the registration; clearing it lets a later monitor create a fresh one.
				messageWindow = null;
			}
		}
		else
		{
			UnregisterNotification();
			if (secondaryHookManager != null)
			{
				secondaryHookManager.Dispose();
			}
		}
		disposed = true;
	}

	private void RegisterNotification()
	{
		DeviceChangeMonitor.DeviceNotificationNative.RegisterHandle(windowHandle);
		holdsRegistration = true;
	}

	private void UnregisterNotification()
	{
		// Makes each instance give back its share of the shared count at most once.
		if (!holdsRegistration)
		{
			return;
		}
		holdsRegistration = false;
		DeviceChangeMonitor.DeviceNotificationNative.UnregisterHandle();
	}

	private void OnWindowMessage(WindowSender sender, WindowHandle wParam, uint msg, IntPtr hWnd)
	{
		if (msg == 537u)
		{
			// The shared window's procedure can see other handles; only messages for this
			// monitor's window are acted on.
			if (hWnd != windowHandle)
			{
				return;
			}
			// wParam carries the event code: 32768 raises the arrival delegate, 32771 the
			// remove-pending one and 32772 the removal one. Other codes are ignored, and every
			// delegate receives null.
			int eventType = wParam.ToInt32();
			switch (eventType)
			{
			case 32768:
				if (deviceArrived != null)
				{
					deviceArrived(null);
				}
				break;
			case 32771:
				if (deviceRemovePending != null)
				{
					deviceRemovePending(null);
				}
				break;
			case 32772:
				if (deviceRemoved != null)
				{
					deviceRemoved(null);
				}
				break;
			}
			return;
		}
		// Messages 8 and 7 are forwarded with the original wParam and a key type that
		// PathUtility.MapKeyType derives from the message number.
		if (msg == 8u || msg == 7u)
		{
			if (deviceMessageReceived != null)
			{
				deviceMessageReceived(wParam, PathUtility.MapKeyType(msg));
			}
		}
	}

	private void OnHookMessage(WindowSender sender, WindowHandle wParam, uint msg, IntPtr hWnd)
	{
		// The editor hook forwards only message 8, not 7.
		if (msg == 8u && deviceMessageReceived != null)
		{
			deviceMessageReceived(wParam, PathUtility.MapKeyType(msg));
		}
	}

	private void CreateMessageWindow()
	{
		// Only the first monitor creates the static window. Later ones reuse it and repoint its
		// procedure at their own WindowProc, so the newest monitor receives its messages.
		if (messageWindow == null)
		{
			messageWindow = new MessageWindow("RewiredWDMWindow", true, new MessageWindow.MessageWindowParams(WindowProc));
			if (messageWindow.Handle == IntPtr.Zero)
			{
				throw new Exception("Error creating window.");
			}
		}
		else
		{
			if (messageWindow.Handle == IntPtr.Zero)
			{
				throw new Exception("Message window has invalid handle.");
			}
			messageWindow.SetWndProc(new MessageWindow.MessageWindowParams(WindowProc));
		}
		windowHandle = messageWindow.Handle;
	}

	private IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
	{
		// lParam and wParam are reinterpreted as WindowSender and WindowHandle, and zero is
		// returned for every message.
		OnWindowMessage((WindowSender)lParam, (WindowHandle)wParam, msg, hWnd);
		return IntPtr.Zero;
	}
}
