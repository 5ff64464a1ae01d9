/*
 * Listens for Windows device arrival and removal messages and raises them as events. Every
 * listener shares one static MessageWindow and one device-notification registration. Construction
 * creates or joins that window, registers for notifications against its handle, and, in the
 * editor, also hooks a RawInputReader. Window messages flow through WndProc into HandleMessage,
 * which dispatches to the subscribed delegates. Disposal releases this listener's share of the
 * registration, and in the editor disposes the shared window once no registration is held.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

internal class DeviceNotificationListener : IDisposable
{
  private const uint WM_DEVICECHANGE = 0x0219;
  private const int DBT_DEVICEARRIVAL = 0x8000;
  private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

  /// <summary>
  /// Arrival and removal handlers are always invoked with null rather than a real EventArgs.
  /// </summary>
  public event Action<EventArgs> DeviceArrived  { add { onDeviceConnected += value; } remove { onDeviceConnected -= value; } }
  public event Action<EventArgs> DeviceRemoved  { add { onDeviceDisconnected += value; } remove { onDeviceDisconnected -= value; } }
  /// <summary>
  /// Raised for messages 7 and 8 from the window, and in the editor for message 8 from the raw
  /// input hook as well.
  /// </summary>
  public event Action<NativeUIntValue, SourceKind2> DeviceChanged { add { onPostMessage += value; } remove { onPostMessage -= value; } }

  public DeviceNotificationListener() 
  {
    // Set before Initialize because both Initialize and Dispose branch on it.
    _isEditor = (Rewired.ReInput.editorPlatform != Rewired.Platforms.EditorPlatform.None);
    try 
    {
      Initialize();
    }
    catch 
    {
      // Releases whatever Initialize already set up before rethrowing, since a failed constructor
      // returns no object to dispose.
      OnDestroy(); // dispose of resources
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
    StartInit();
    if (_isEditor) 
    {
      _windowsOSHook = new RawInputReader();
      _windowsOSHook.Add(OnPostMessage, true);
    }
  }

  public void Dispose() 
  {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  ~DeviceNotificationListener() 
  {
    Dispose(false);
  }

  private void Dispose(bool disposing) 
  {
    // Makes repeated calls no-ops, including a finalizer run after an explicit Dispose.
    if (_isDisposed) return;
    // CleanUp runs first so that IsRegistered already reflects whether other listeners still hold
    // the shared registration.
    CleanUp();
    if (_isEditor) 
    {
      if(_windowsOSHook != null) _windowsOSHook.Dispose();
      // With two listeners, the first disposal leaves the count at 1, so the window is kept. The
      // second disposal clears the handle, so the window is disposed.
      if(_windowsDelegate != null && !DeviceNotificationNative.IsRegistered) 
      {
        _windowsDelegate.Dispose();
        _windowsDelegate = null;
      }
    }
    _isDisposed = true;
  }

  private void StartInit() 
  {
    DeviceNotificationNative.RegisterDeviceInterface(_hWnd);
    // Lets CleanUp release this listener's share exactly once, so repeated cleanup cannot
    // decrement the shared count twice.
    _holdsRegistration = true;
  }

  private void CleanUp() 
  {
    if(!_holdsRegistration) return;
    _holdsRegistration = false;
    DeviceNotificationNative.UnregisterDeviceInterface();
  }

  private IntPtr _hWnd;
  private RawInputReader _windowsOSHook;
  private volatile bool _isDisposed;
  private bool _holdsRegistration;
  /// <summary>
  /// Static and shared by every listener; in the editor the last listener to be disposed disposes it.
  /// </summary>
  private static MessageWindow _windowsDelegate;
  private Action<EventArgs> onDeviceConnected;
  private Action<EventArgs> onDeviceDisconnected;
  private Action<NativeUIntValue, SourceKind2> onPostMessage;
  private readonly bool _isEditor;

  public IntPtr WindowHandle { get { return _hWnd; } }

  private void CreateWindow() 
  {
    // The first listener creates the window with its own WndProc. Later listeners add their
    // WndProc to the existing window, so all of them share one hWnd.
    if(_windowsDelegate == null) 
    {
      _windowsDelegate = new MessageWindow("RewiredWDMWindow", true, WndProc);
      if(_windowsDelegate.hWnd == IntPtr.Zero) throw new System.Exception("Error creating window.");
    }
    else 
    {
      if(_windowsDelegate.hWnd == IntPtr.Zero) throw new System.Exception("Message window has invalid handle.");
      _windowsDelegate.Add(WndProc);
    }

    _hWnd = _windowsDelegate.hWnd;
  }

  private IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) 
  {
    // Every message gets a zero result.
    HandleMessage((NativeIntValue)lParam, (NativeUIntValue)wParam, msg, hWnd);
    return IntPtr.Zero;
  }

  private void HandleMessage(NativeIntValue lParam, NativeUIntValue wParam, uint msg, IntPtr hWnd) 
  {
    switch(msg) 
    {
      case WM_DEVICECHANGE: 
        int eventType = wParam.AsInt32();
        // Drops device-change messages that were addressed to a window other than this listener's
        // handle.
        if(hWnd != _hWnd) return;
        switch(eventType) 
        {
          case DBT_DEVICEARRIVAL: 
            if(onDeviceConnected != null) onDeviceConnected(null);
            break;
          case DBT_DEVICEREMOVECOMPLETE: 
            if(onDeviceDisconnected != null) onDeviceDisconnected(null);
            break;
          default: 
            break;
        }
        break;
      // Unlike WM_DEVICECHANGE, these messages skip the hWnd check and pass wParam along with a
      // kind derived from msg.
      case 7u: 
      case 8u: 
        if(onPostMessage != null) onPostMessage(wParam, PathUtility.ToDeviceKind(msg));
        break;
      default: 
        break;
    }
  }

  private void OnPostMessage(NativeIntValue lParam, NativeUIntValue wParam, uint msg, IntPtr hWnd) 
  {
    // Only message 8 is forwarded here, so in the editor it can reach subscribers through both the
    // window and the hook.
    if (msg == 8u && onPostMessage != null) 
    {
      onPostMessage(wParam, PathUtility.ToDeviceKind(msg));
    }
  }
	
  private static class DeviceNotificationNative 
  {
    private const int DeviceTypeDeviceInterface = 5;

    private static IntPtr _handle = IntPtr.Zero;
    private static bool _isRegistered = false;
    private static int _registrationCount;

    public static bool IsRegistered { get { return _handle != IntPtr.Zero; } }

    private static readonly Guid HidInterfaceClassGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

    public static void RegisterDeviceInterface(IntPtr windowHandle) 
    {
      // A later listener shares the registration already held; the last one to unregister
      // releases it.
      if(_handle != IntPtr.Zero) { _registrationCount++; return; }
      // Builds the notification filter from the device type and the class GUID. Size comes from
      // Marshal.SizeOf, so the length stated matches the marshalled layout.
      DeviceBroadcastHeader da = new DeviceBroadcastHeader();
      da.DeviceType = DeviceTypeDeviceInterface;
      da.Reserved = 0;
      da.ClassGuid = HidInterfaceClassGuid;
      da.Padding = 0;
      da.Size = Marshal.SizeOf(da);
      IntPtr buffer = Marshal.AllocHGlobal(da.Size);
      Marshal.StructureToPtr(da, buffer, true);
      // Flags of 0 mark the recipient as a window handle. A zero result leaves _handle zero, so
      // the next call attempts registration again.
      _handle = RegisterDeviceNotification(windowHandle, buffer, 0);
      _isRegistered = true;
      if(_handle != IntPtr.Zero) _registrationCount = 1;
    }
    public static void UnregisterDeviceInterface() 
    {
      if(_handle == IntPtr.Zero) return;
      // Pre-decrement: with a count of 2, the first call leaves 1 and returns, and the second
      // reaches 0 and unregisters.
      if(--_registrationCount > 0) return;
      UnregisterDeviceNotification(_handle);
      _handle = IntPtr.Zero;
      _isRegistered = false;
    }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, int Flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool UnregisterDeviceNotification(IntPtr Handle); 

    /// <summary>
    /// Sequential layout makes the fields marshal in declared order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceBroadcastHeader 
    { 
      internal int Size; 
      internal int DeviceType; 
      internal int Reserved; 
      internal Guid ClassGuid; 
      internal short Padding; 
    } 
  }
}
