/*
 * Turns Windows device-change messages into events. The constructor creates or reuses one hidden
 * message window, which all instances share through a static field. It points that window's
 * procedure at this instance and registers the window for device-interface notifications through
 * the nested NativeDeviceNotifier, which reference-counts a single native registration. Messages
 * reach OnWindowMessage, which raises FocusGained, FocusLost or DeviceChanged; in the editor a
 * RawInputSink callback also raises DeviceChanged. Dispose releases this instance's share of the
 * registration and, in the editor, destroys the shared window once no registration remains.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.Interfaces;

/// <summary>
/// Absracts device plug and play.
/// </summary>
internal class DeviceNotificationListener : IDisposable, IDeviceManager {

	private const int DBT_DEVICEREMOVECOMPLETE = 0x8004; // device is gone
	private const int DBT_DEVICEARRIVAL = 0x8000; // system detected a new device
	private const int DBT_DEVNODES_CHANGED = 0x0007;
	private const int WM_DEVICECHANGE = 0x0219;
	private const int WM_INPUT = 0x00FF;

	private Action<EventArgs> _focusGained;
	private Action<EventArgs> _focusLost;
	private Action<DeviceMessage, DeviceEventKind> _deviceChanged;

	private IntPtr _win_proc_handle;
	private RawInputSink _rawDevice_svc_win32;
	private readonly bool isEditor;
	private static HiddenWindow _ll_win32;
	private RawInputSink _deviceNotificationsSvc;
	private bool _disposed = false;
	private bool _holdsRegistration;

	public event Action<EventArgs> FocusGained {
		add { _focusGained += value; }
		remove { _focusGained -= value; }
	}

	public event Action<EventArgs> FocusLost {
		add { _focusLost += value; }
		remove { _focusLost -= value; }
	}

	public event Action<DeviceMessage, DeviceEventKind> DeviceChanged {
		add { _deviceChanged += value; }
		remove { _deviceChanged -= value; }
	}

	public IntPtr WindowHandle { get { return _win_proc_handle; } }

	public DeviceNotificationListener() {
		// Fixed once here; it decides whether Initialize adds a RawInputSink and which cleanup
		// branch Dispose takes.
		isEditor = Rewired.ReInput.editorPlatform != Rewired.Platforms.EditorPlatform.None;

		try {
			Initialize();
		} catch {
			// We need to clean up what was set up
			OnDestroy();
			throw; // Re-throw
		}
	}

	public void OnDestroy() {
		Dispose();
	}

	private void Initialize() {

		// The window comes first because registration needs its handle as the recipient.
		CreateMsgWindow();
		RegisterDeviceNotifications();

		if(isEditor) {
			_deviceNotificationsSvc = new RawInputSink();
			_deviceNotificationsSvc.Register(new Action<WindowProcContext, DeviceMessage, uint, IntPtr>(NotifyServiceCallback), true);
		}
	}

	public void Dispose() {
		Dispose(true);
		System.GC.SuppressFinalize(this);
	}

	~DeviceNotificationListener() {
		Dispose(false);
	}

	private void Dispose(bool disposing) {
		if(!_disposed) { // Not thread safe, but should only be called once anyway - better to leak a small bit of memory than spent time unnecessarily making thread safe
			if(isEditor) {
				UnregisterDeviceNotifications();
				if(_deviceNotificationsSvc != null) {
					_deviceNotificationsSvc.Dispose();
				}
				// Disposed once no listener holds the registration, and nulled after disposal so the
				// next instance builds a new window instead of reusing a destroyed handle.
				if(_ll_win32 != null && !NativeDeviceNotifier.IsRegistered) {
					_ll_win32.Dispose();
					_ll_win32 = null;
				}
			} else {
				UnregisterDeviceNotifications();
				if(_rawDevice_svc_win32 != null) {
					_rawDevice_svc_win32.Dispose();
				}
			}

			_disposed = true;
		}
	}

	private void RegisterDeviceNotifications() {
		NativeDeviceNotifier.RegisterDeviceNotifications(_win_proc_handle);
		// Set even when the native call returned a zero handle; the native unregister then returns
		// early, so no count is decremented.
		_holdsRegistration = true;
	}

	private void UnregisterDeviceNotifications() {
		// Clearing the flag first means one instance gives up at most one share of the native
		// count.
		if(!_holdsRegistration) return;
		_holdsRegistration = false;
		NativeDeviceNotifier.UnregisterDeviceNotifications();
	}

	private void OnWindowMessage(WindowProcContext context, DeviceMessage message, uint msg, IntPtr hWnd) {

		if(msg == WM_DEVICECHANGE) {
			int messageType = message.GetMessageType();
			// Only messages addressed to this instance's own window are handled.
			if(hWnd != _win_proc_handle) return;

			switch(messageType) {
				case DBT_DEVNODES_CHANGED:
					break;
				case DBT_DEVICEARRIVAL:
					if(_focusGained != null) _focusGained(null);
					break;
				case DBT_DEVICEREMOVECOMPLETE:
					if(_focusLost != null) _focusLost(null);
					break;
			}
			// WM_DEVICECHANGE ends here, so it never reaches DeviceChanged; only messages 7 and 8
			// do.
			return;
		}

		if(msg == 8u || msg == 7u) {
			// NameFormatter.GetEventKind maps the raw message number to the DeviceEventKind passed
			// to subscribers.
			if(_deviceChanged != null) _deviceChanged(message, NameFormatter.GetEventKind(msg));
		}
	}

	private void NotifyServiceCallback(WindowProcContext context, DeviceMessage message, uint msgType, IntPtr param) {
		// Unlike the window path, only message 8 is forwarded here; message 7 is dropped.
		if(msgType == 8u && _deviceChanged != null) {
			_deviceChanged(message, NameFormatter.GetEventKind(msgType));
		}
	}

	private void CreateMsgWindow() {

		if(_ll_win32 == null) {
			_ll_win32 = new HiddenWindow("RewiredWDMWindow", true, new HiddenWindow.WndProcDelegate(DeviceManagerWindow_WndProc));
			if(_ll_win32.hwnd == IntPtr.Zero) {
				throw new System.Exception("Error creating window.");
			}
		} else {
			if(_ll_win32.hwnd == IntPtr.Zero) {
				throw new System.Exception("Message window has invalid handle.");
			}
			// An earlier instance already built the window, so only its procedure is switched to
			// this instance's handler, and this instance now receives its messages.
			_ll_win32.SetCustomWndProc(new HiddenWindow.WndProcDelegate(DeviceManagerWindow_WndProc));
		}

		_win_proc_handle = _ll_win32.hwnd;
	}

	private IntPtr DeviceManagerWindow_WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) {
		OnWindowMessage((WindowProcContext)lParam, (DeviceMessage)wParam, msg, hWnd);
		// Zero is returned for every message, handled or not.
		return IntPtr.Zero;
	}

	private static class NativeDeviceNotifier {

		private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
		private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;

		private static IntPtr registrationHandle;
		private static bool _notifying;
		/// <summary>
		/// Counts the listeners sharing registrationHandle. Example: two listeners register and the
		/// count goes 1, then 2; the first unregister drops it to 1 and returns, and the second
		/// drops it to 0 and releases the handle.
		/// </summary>
		private static int _registrationCount;

		public static bool IsRegistered { get { return registrationHandle != IntPtr.Zero; } }

		private static readonly Guid DeviceClassGUID_HID = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

		public static void RegisterDeviceNotifications(IntPtr windowHandle) {
			// A later listener shares the registration already held; the last one to unregister
			// releases it.
			if(registrationHandle != IntPtr.Zero) {
				_registrationCount++;
				return;
			}
			DeviceInterfaceFilter dbi = new DeviceInterfaceFilter() {
				DeviceType = DBT_DEVTYP_DEVICEINTERFACE,
				Reserved = 0,
				ClassGuid = DeviceClassGUID_HID,
				ReservedPadding = 0
			};
			// Size is measured and stored before copying, so the native structure carries its own
			// length in its first field.
			dbi.Size = Marshal.SizeOf(dbi);
			IntPtr devIntf = Marshal.AllocHGlobal(dbi.Size);
			Marshal.StructureToPtr(dbi, devIntf, true);

			registrationHandle = RegisterDeviceNotification(windowHandle, devIntf, DEVICE_NOTIFY_WINDOW_HANDLE);
			_notifying = true;
			// If the call fails, the count stays unchanged and IsRegistered stays false.
			if(registrationHandle != IntPtr.Zero) _registrationCount = 1;
		}

		public static void UnregisterDeviceNotifications() {

			if(registrationHandle == IntPtr.Zero) return;
			// Pre-decrement: only the call that takes the count to zero or below frees the handle.
			if(--_registrationCount > 0) return;
			UnregisterDeviceNotification(registrationHandle);
			registrationHandle = IntPtr.Zero;
			_notifying = false;
		}

		#region native methods
		[DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
		private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);
		[DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
		private static extern bool UnregisterDeviceNotification(IntPtr handle);
		#endregion

		/// <summary>
		/// Fields are copied to native memory in declaration order, so reordering them changes the
		/// layout handed to RegisterDeviceNotification.
		/// </summary>
		private struct DeviceInterfaceFilter {
			internal int Size;
			internal int DeviceType;
			internal int Reserved;
			internal Guid ClassGuid;
			internal short ReservedPadding;
		}
	}
}
