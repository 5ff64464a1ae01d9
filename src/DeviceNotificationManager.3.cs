/*
 * Watches for devices being connected and removed through a hidden message window, and raises
 * events for subscribers. Construction creates or reuses one static message window, points its
 * window procedure at the new instance, and registers that window for device-interface
 * notifications. That registration is reference-counted and shared by all instances.
 * WM_DEVICECHANGE messages addressed to the window become DeviceArrived or DeviceRemoved calls,
 * and message ids 7 and 8 become DeviceChanged calls. In the editor, a separate notifier host also
 * feeds DeviceChanged. Dispose releases this instance's share of the registration and, in the
 * editor, also the window once no share remains.
 */
using Rewired;
using Rewired.Interfaces;
using System;
using System.Runtime.InteropServices;

internal class DeviceNotificationManager : IDisposable, IDeviceManager
{
  /// <summary>
  /// These are Win32 device-change codes. WM_DEVICECHANGE is the window message id, and the DBT
  /// values arrive as its event type.
  /// </summary>
  private const int DBT_DEVICEREMOVECOMPLETE = 32772;
  private const int DBT_DEVICEARRIVAL = 32768;
  private const int DBT_DEVNODES_CHANGED = 7;
  private const int WM_DEVICECHANGE = 537;
  private const int ByteMask = 255;
  private System.Action<EventArgs> deviceArrivedHandler;
  private System.Action<EventArgs> deviceRemovedHandler;
  private System.Action<WindowMessage, DeviceChangeKind> deviceChangedHandler;
  private IntPtr windowHandle;
  private DeviceNotifierHost ownedNotifierHost;
  private readonly bool isEditor;
  /// <summary>
  /// The window is shared by every instance, but its window procedure points only at the most
  /// recently constructed one.
  /// </summary>
  private static MessageWindow messageWindow;
  private DeviceNotifierHost notifierHost;
  private bool isDisposed;
  /// <summary>
  /// This ensures each instance decrements the shared registration count at most once.
  /// </summary>
  private bool holdsRegistration;

  public event System.Action<EventArgs> DeviceArrived
  {
    add
    {
      this.deviceArrivedHandler += value;
    }
    remove
    {
      this.deviceArrivedHandler -= value;
    }
  }

  public event System.Action<EventArgs> DeviceRemoved
  {
    add
    {
      this.deviceRemovedHandler += value;
    }
    remove
    {
      this.deviceRemovedHandler -= value;
    }
  }

  public event System.Action<WindowMessage, DeviceChangeKind> DeviceChanged
  {
    add
    {
      this.deviceChangedHandler += value;
    }
    remove
    {
      this.deviceChangedHandler -= value;
    }
  }

  public IntPtr WindowHandle => this.windowHandle;

  /// <summary>
  /// If Initialize throws, the partial state (window and registration) is torn down before the
  /// exception is rethrown. The caller never receives a half-built instance.
  /// </summary>
  public DeviceNotificationManager()
  {
    this.isEditor = ReInput.editorPlatform != Platforms.EditorPlatform.None;
    try
    {
      this.Initialize();
    }
    catch
    {
      this.OnDestroy();
      throw;
    }
  }

  public void OnDestroy() => this.Dispose();

  /// <summary>
  /// The window must exist first, because registration needs its handle.
  /// </summary>
  private void Initialize()
  {
    this.CreateMessageWindow();
    this.RegisterDeviceNotifications();
    if (this.isEditor)
    {
      this.notifierHost = new DeviceNotifierHost();
      this.notifierHost.CZKGTEuVOwlYBvLIDwGcjxVyqvZ(new Action<NativeWindow, WindowMessage, uint, IntPtr>(this.OnNotifierHostMessage), true);
    }
  }

  public void Dispose()
  {
    this.Dispose(true);
    GC.SuppressFinalize((object) this);
  }

  /// <summary>
  /// The finalizer runs the same cleanup as Dispose. Dispose suppresses the finalizer, and
  /// isDisposed prevents a second pass.
  /// </summary>
  ~DeviceNotificationManager() => this.Dispose(false);

  private void Dispose(bool disposing)
  {
    if (this.isDisposed)
      return;
    // In the editor, the static window is disposed and nulled, once no instance holds the
    // registration, so the next instance creates a fresh one. Outside the editor it is left alive
    // and reused by later instances.
    if (this.isEditor)
    {
      // Unregistering first lets the IsRegistered check below tell whether this instance held the
      // last share.
      this.UnregisterDeviceNotifications();
      if (this.notifierHost != null)
        this.notifierHost.Dispose();
      if (DeviceNotificationManager.messageWindow != null && !DeviceNotificationManager.NotificationNativeMethods.IsRegistered)
      {
        DeviceNotificationManager.messageWindow.Dispose();
        DeviceNotificationManager.messageWindow = (MessageWindow) null;
      }
    }
    else
    {
      this.UnregisterDeviceNotifications();
      if (this.ownedNotifierHost != null)
        this.ownedNotifierHost.Dispose();
    }
    this.isDisposed = true;
  }

  private void RegisterDeviceNotifications()
  {
    DeviceNotificationManager.NotificationNativeMethods.RegisterDeviceNotifications(this.windowHandle);
    this.holdsRegistration = true;
  }

  private void UnregisterDeviceNotifications()
  {
    // Without this guard, a second call would decrement the count on behalf of another instance.
    if (!this.holdsRegistration)
      return;
    this.holdsRegistration = false;
    DeviceNotificationManager.NotificationNativeMethods.UnregisterDeviceNotifications();
  }

  /// <summary>
  /// For WM_DEVICECHANGE, the event type is read from message. Only messages addressed to this
  /// instance's window are acted on, and event types other than arrival and remove-complete are
  /// ignored. For any other message id, only 7 and 8 are passed to DeviceChanged.
  /// </summary>
  private void OnWindowMessage(
    NativeWindow window,
    WindowMessage message,
    uint messageId,
    IntPtr handle)
  {
    if (messageId == WM_DEVICECHANGE)
    {
      int deviceEventType = message.ToInt32();
      if (!(handle == this.windowHandle))
        return;
      switch (deviceEventType)
      {
        case DBT_DEVICEARRIVAL:
          if (this.deviceArrivedHandler == null)
            break;
          this.deviceArrivedHandler((EventArgs) null);
          break;
        case DBT_DEVICEREMOVECOMPLETE:
          if (this.deviceRemovedHandler == null)
            break;
          this.deviceRemovedHandler((EventArgs) null);
          break;
      }
    }
    else
    {
      if ((messageId != 8U && messageId != 7U) || this.deviceChangedHandler == null)
        return;
      this.deviceChangedHandler(message, DeviceEventHelper.lIIGQYtNQZVIfwqlTBcFIBZwJbY(messageId));
    }
  }

  private void OnNotifierHostMessage(
    NativeWindow window,
    WindowMessage message,
    uint messageId,
    IntPtr handle)
  {
    // Unlike OnWindowMessage, this path forwards only id 8.
    if (messageId != 8U || this.deviceChangedHandler == null)
      return;
    this.deviceChangedHandler(message, DeviceEventHelper.lIIGQYtNQZVIfwqlTBcFIBZwJbY(messageId));
  }

  /// <summary>
  /// Example: the first instance creates the window. A second instance finds it already present,
  /// checks that its handle is valid, and rebinds its window procedure to itself. From then on,
  /// only the second instance receives window messages.
  /// </summary>
  private void CreateMessageWindow()
  {
    if (DeviceNotificationManager.messageWindow == null)
    {
      DeviceNotificationManager.messageWindow = new MessageWindow("RewiredWDMWindow", true, new MessageWindow.WindowProcDelegate(this.WindowProc));
      if (DeviceNotificationManager.messageWindow.Handle == IntPtr.Zero)
        throw new Exception("Error creating window.");
    }
    else
    {
      if (DeviceNotificationManager.messageWindow.Handle == IntPtr.Zero)
        throw new Exception("Message window has invalid handle.");
      DeviceNotificationManager.messageWindow.SetCustomWndProc(new MessageWindow.WindowProcDelegate(this.WindowProc));
    }
    this.windowHandle = DeviceNotificationManager.messageWindow.Handle;
  }

  /// <summary>
  /// This forwards the message id and window handle to OnWindowMessage and always returns zero. The
  /// wParam and lParam values reach it cast to WindowMessage and NativeWindow.
  /// </summary>
  private IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
  {
    this.OnWindowMessage((NativeWindow) lParam, (WindowMessage) wParam, msg, hWnd);
    return IntPtr.Zero;
  }

  private static class NotificationNativeMethods
  {
    private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
    private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
    private static IntPtr notificationHandle;
    private static bool isRegistered;
    private static int registrationCount;
    private static readonly Guid HidInterfaceGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

    /// <summary>
    /// This reports true only while a native notification handle is held.
    /// </summary>
    public static bool IsRegistered => DeviceNotificationManager.NotificationNativeMethods.notificationHandle != IntPtr.Zero;

    [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

    [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    private static extern bool UnregisterDeviceNotification(IntPtr handle);

    /// <summary>
    /// Example: the first call registers natively and sets the count to 1, and a second call raises
    /// it to 2. If the native call returns zero, the count is left as it was and the handle stays
    /// zero, so the next call tries native registration again.
    /// </summary>
    public static void RegisterDeviceNotifications(IntPtr windowHandle)
    {
      // A later instance shares the registration already held; the last one to unregister
      // releases it.
      if (DeviceNotificationManager.NotificationNativeMethods.notificationHandle != IntPtr.Zero)
      {
        ++DeviceNotificationManager.NotificationNativeMethods.registrationCount;
        return;
      }
      // The filter names a device-interface device type (5) and the class GUID held in
      // HidInterfaceGuid. Flags 0 (DEVICE_NOTIFY_WINDOW_HANDLE) tell Windows that the recipient is
      // a window handle.
      DeviceNotificationManager.NotificationNativeMethods.DeviceBroadcastHeader devBroadcastDeviceInterface = new DeviceNotificationManager.NotificationNativeMethods.DeviceBroadcastHeader()
      {
        Reserved = 0,
        DeviceType = 5,
        ClassGuid = DeviceNotificationManager.NotificationNativeMethods.HidInterfaceGuid,
        NameStart = 0
      };
      // Size must equal the marshalled byte size of the struct, because Windows reads it to
      // interpret the filter.
      devBroadcastDeviceInterface.Size = Marshal.SizeOf((object) devBroadcastDeviceInterface);
      IntPtr num = Marshal.AllocHGlobal(devBroadcastDeviceInterface.Size);
      Marshal.StructureToPtr((object) devBroadcastDeviceInterface, num, true);
      DeviceNotificationManager.NotificationNativeMethods.notificationHandle = DeviceNotificationManager.NotificationNativeMethods.RegisterDeviceNotification(windowHandle, num, 0);
      DeviceNotificationManager.NotificationNativeMethods.isRegistered = true;
      if (DeviceNotificationManager.NotificationNativeMethods.notificationHandle != IntPtr.Zero)
        DeviceNotificationManager.NotificationNativeMethods.registrationCount = 1;
    }

    /// <summary>
    /// Example: with a count of 2, the first call leaves 1 and returns. The second call reaches 0,
    /// releases the native handle and clears it, so IsRegistered becomes false.
    /// </summary>
    public static void UnregisterDeviceNotifications()
    {
      if (DeviceNotificationManager.NotificationNativeMethods.notificationHandle == IntPtr.Zero)
        return;
      if (--DeviceNotificationManager.NotificationNativeMethods.registrationCount > 0)
        return;
      DeviceNotificationManager.NotificationNativeMethods.UnregisterDeviceNotification(DeviceNotificationManager.NotificationNativeMethods.notificationHandle);
      DeviceNotificationManager.NotificationNativeMethods.notificationHandle = IntPtr.Zero;
      DeviceNotificationManager.NotificationNativeMethods.isRegistered = false;
    }

    /// <summary>
    /// The field order follows the Win32 device-interface broadcast layout: size, device type,
    /// reserved, class GUID, then the start of the name.
    /// </summary>
    private struct DeviceBroadcastHeader
    {
      internal int Size;
      internal int DeviceType;
      internal int Reserved;
      internal Guid ClassGuid;
      internal short NameStart;
    }
  }
}
