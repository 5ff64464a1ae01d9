/*
 * Turns Win32 window messages into device events. The constructor creates or reuses one static
 * message window, routes its window procedure to WndProc, and registers that window for
 * device-interface notifications through NativeDeviceNotification. WndProc hands each message to
 * ProcessMessage. For device-change messages aimed at this window it raises DeviceArrived,
 * DeviceQueryRemoveFailed2 or DeviceRemoveCompleted, and for messages 8 and 7 it raises
 * DeviceChanged. In the editor a WindowsHookListener also feeds message 8 into OnHookMessage. The
 * window and the notification handle are static and shared by every instance, so the registration
 * is reference-counted and released by its last holder.
 */
using Rewired.Interfaces;
using System;
using System.Runtime.InteropServices;

internal class RawInputListener : IDisposable, IDeviceManager
{
    /// <summary>
    /// Event codes carried in wParam of a device-change message; ProcessMessage switches on them.
    /// </summary>
    private const int DbtDeviceRemovePending = 32771;
    private const int DbtDeviceRemoveComplete = 32772;

    private const int DbtDeviceArrival = 32768;

    private const int DbtDevNodesChanged = 7;

    /// <summary>
    /// Device-change message id; any other message id skips the switch in ProcessMessage.
    /// </summary>
    private const int WmDeviceChange = 537;

    private const int WmInput = 255;

    private Action<EventArgs> _deviceArrived;

    private Action<EventArgs> _deviceRemoveCompleted;

    private Action<EventArgs> _deviceQueryRemoveFailed2;

    private Action<UnsignedNativeValue, cRyatOXhscSceMFXboIZjjimIKm> _deviceChanged;

    private IntPtr _windowHandle;

    private WindowsHookListener _hookListener;

    private readonly bool _isEditor;

    /// <summary>
    /// Static so every listener in the process shares one window; CreateMessageWindow builds it
    /// only when it is null.
    /// </summary>
    private static MessageWindow _messageWindow;

    private WindowsHookListener _editorHookListener;

    private bool _disposed;

    /// <summary>
    /// Marks that this instance counted itself into the shared registration, so repeated unregister
    /// calls from it decrement the shared count only once.
    /// </summary>
    private bool _holdsRegistration;

    public event Action<EventArgs> DeviceArrived
    {
        add
        {
            _deviceArrived = (Action<EventArgs>)Delegate.Combine(_deviceArrived, value);
        }
        remove
        {
            _deviceArrived = (Action<EventArgs>)Delegate.Remove(_deviceArrived, value);
        }
    }

    public event Action<EventArgs> DeviceRemoveCompleted
    {
        add
        {
            _deviceRemoveCompleted = (Action<EventArgs>)Delegate.Combine(_deviceRemoveCompleted, value);
        }
        remove
        {
            _deviceRemoveCompleted = (Action<EventArgs>)Delegate.Remove(_deviceRemoveCompleted, value);
        }
    }

    public event Action<EventArgs> DeviceQueryRemoveFailed2
    {
        add
        {
            _deviceQueryRemoveFailed2 = (Action<EventArgs>)Delegate.Combine(_deviceQueryRemoveFailed2, value);
        }
        remove
        {
            _deviceQueryRemoveFailed2 = (Action<EventArgs>)Delegate.Remove(_deviceQueryRemoveFailed2, value);
        }
    }

    public event Action<UnsignedNativeValue, cRyatOXhscSceMFXboIZjjimIKm> DeviceChanged
    {
        add
        {
            _deviceChanged = (Action<UnsignedNativeValue, cRyatOXhscSceMFXboIZjjimIKm>)Delegate.Combine(_deviceChanged, value);
        }
        remove
        {
            _deviceChanged = (Action<UnsignedNativeValue, cRyatOXhscSceMFXboIZjjimIKm>)Delegate.Remove(_deviceChanged, value);
        }
    }

    public IntPtr WindowHandle => _windowHandle;

    public RawInputListener()
    {
        // Decided once here; it chooses both whether Initialize installs a hook and which cleanup
        // branch Dispose takes.
        _isEditor = Rewired.ReInput.editorPlatform != Rewired.Platforms.EditorPlatform.None;
        try
        {
            Initialize();
        }
        catch
        {
            // Releases whatever Initialize acquired before failing, such as the registration or
            // the hook, then rethrows the original exception.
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
        CreateMessageWindow();
        RegisterWindowForDevices();
        if (_isEditor)
        {
            _editorHookListener = new WindowsHookListener();
            // Editor only: the hook delivers message 8 to OnHookMessage in addition to what the
            // window procedure receives.
            _editorHookListener.InstallHook(OnHookMessage, true);
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~RawInputListener()
    {
        Dispose(false);
    }

    private void Dispose(bool disposing)
    {
        if (_disposed)
        {
            return;
        }

        // Only the editor branch disposes the shared message window and clears the static
        // reference, once no listener holds the registration, so a later instance will create a
        // fresh one. Outside the editor the window stays alive for reuse.
        if (_isEditor)
        {
            UnregisterWindowForDevices();
            if (_editorHookListener != null)
            {
                _editorHookListener.Dispose();
            }

            if (_messageWindow != null && !NativeDeviceNotification.IsRegistered)
            {
                _messageWindow.Dispose();
                _messageWindow = null;
            }
        }
        else
        {
            UnregisterWindowForDevices();
            if (_hookListener != null)
            {
                _hookListener.Dispose();
            }
        }

        _disposed = true;
    }

    private void RegisterWindowForDevices()
    {
        NativeDeviceNotification.RegisterWindowForDevices(_windowHandle);
        // Set even when the native call returned a zero handle; UnregisterWindowForDevices then
        // finds no handle and returns without touching the count.
        _holdsRegistration = true;
    }

    private void UnregisterWindowForDevices()
    {
        if (!_holdsRegistration)
        {
            return;
        }

        _holdsRegistration = false;
        NativeDeviceNotification.UnregisterWindowForDevices();
    }

    /// <summary>
    /// lParam is not read; only msg, wParam and hWnd decide what is raised.
    /// </summary>
    private void ProcessMessage(SignedNativeValue lParam, UnsignedNativeValue wParam, uint msg, IntPtr hWnd)
    {
        if (msg == WmDeviceChange)
        {
            int eventType = wParam.ToInt32();
            // Device-change messages whose hWnd differs from this listener's window are dropped
            // without raising anything.
            if (hWnd != _windowHandle)
            {
                return;
            }

            switch (eventType)
            {
                case DbtDeviceArrival:
                    {
                        // The delegate is copied to a local before the null check and call, as in
                        // each case below; handlers always receive null rather than an EventArgs
                        // object.
                        Action<EventArgs> arrived = _deviceArrived;
                        if (arrived != null)
                        {
                            arrived(null);
                        }

                        return;
                    }
                case DbtDeviceRemovePending:
                    {
                        Action<EventArgs> removePending = _deviceQueryRemoveFailed2;
                        if (removePending != null)
                        {
                            removePending(null);
                        }

                        return;
                    }
                case DbtDeviceRemoveComplete:
                    {
                        Action<EventArgs> removeCompleted = _deviceRemoveCompleted;
                        if (removeCompleted != null)
                        {
                            removeCompleted(null);
                        }

                        return;
                    }
                default:
                    return;
            }
        }

        // Messages 8 and 7 pass wParam and a kind from PathHelpers.ResolveKind to DeviceChanged;
        // any other message id is ignored.
        if ((msg == 8 || msg == 7) && _deviceChanged != null)
        {
            _deviceChanged(wParam, PathHelpers.ResolveKind(msg));
        }
    }

    private void OnHookMessage(SignedNativeValue lParam, UnsignedNativeValue wParam, uint msg, IntPtr hWnd)
    {
        // Only message 8 is forwarded from the hook, unlike ProcessMessage, which also takes 7.
        if (msg == 8 && _deviceChanged != null)
        {
            _deviceChanged(wParam, PathHelpers.ResolveKind(msg));
        }
    }

    /// <summary>
    /// Reuse points the existing window at this instance's WndProc through SetCustomWndProc. A zero
    /// handle in either branch throws, which the constructor turns into cleanup and a rethrow.
    /// </summary>
    private void CreateMessageWindow()
    {
        if (_messageWindow == null)
        {
            _messageWindow = new MessageWindow("RewiredWDMWindow", true, WndProc);
            if (_messageWindow.Handle == IntPtr.Zero)
            {
                throw new Exception("Error creating window.");
            }
        }
        else
        {
            if (_messageWindow.Handle == IntPtr.Zero)
            {
                throw new Exception("Message window has invalid handle.");
            }

            _messageWindow.SetCustomWndProc(WndProc);
        }

        _windowHandle = _messageWindow.Handle;
    }

    private IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        ProcessMessage((SignedNativeValue)lParam, (UnsignedNativeValue)wParam, msg, hWnd);
        // Every message gets zero back, whatever ProcessMessage did with it.
        return IntPtr.Zero;
    }

    private static class NativeDeviceNotification
    {
        /// <summary>
        /// Marshalled with Marshal.SizeOf and StructureToPtr as the notification filter, so the
        /// field order is the layout the native call reads.
        /// </summary>
        private struct DeviceInterfaceBroadcast
        {
            internal int Size;

            internal int DeviceType;

            internal int Reserved;

            internal Guid ClassGuid;

            internal short Reserved2;
        }

        private const int DbtDevTypDeviceInterface = 5;

        /// <summary>
        /// Flag value 0 asks Windows to deliver notifications as window messages to the recipient
        /// handle.
        /// </summary>
        private const int DeviceNotifyWindowHandle = 0;

        private static IntPtr _notificationHandle;

        /// <summary>
        /// Interface class the filter selects; only device interfaces of this class produce
        /// notifications.
        /// </summary>
        private static readonly Guid HidInterfaceGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        private static bool _registered;

        private static int _registrationCount;

        public static bool IsRegistered => _notificationHandle != IntPtr.Zero;

        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

        [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern bool UnregisterDeviceNotification(IntPtr handle);

        public static void RegisterWindowForDevices(IntPtr windowHandle)
        {
            // A later listener shares the registration already held; the last one to unregister
            // releases it.
            if (_notificationHandle != IntPtr.Zero)
            {
                _registrationCount++;
                return;
            }

            // Only the first successful registration builds a filter and calls into Windows.
            DeviceInterfaceBroadcast broadcast = new DeviceInterfaceBroadcast
            {
                DeviceType = DbtDevTypDeviceInterface,
                Reserved = 0,
                ClassGuid = HidInterfaceGuid,
                Reserved2 = 0
            };
            // Size must hold the marshalled size of the whole struct, and the same value sizes the
            // unmanaged buffer.
            broadcast.Size = Marshal.SizeOf(broadcast);
            IntPtr buffer = Marshal.AllocHGlobal(broadcast.Size);
            try
            {
                Marshal.StructureToPtr(broadcast, buffer, true);
                _notificationHandle = RegisterDeviceNotification(windowHandle, buffer, DeviceNotifyWindowHandle);
            }
            finally
            {
                // The buffer is freed whether or not the call succeeds, so the filter exists only
                // for the duration of the call.
                Marshal.FreeHGlobal(buffer);
            }

            _registered = true;
            // A zero handle means registration failed; the count stays unchanged and the next
            // RegisterWindowForDevices call tries again.
            if (_notificationHandle != IntPtr.Zero)
            {
                _registrationCount = 1;
            }
        }

        public static void UnregisterWindowForDevices()
        {
            // With no handle there is nothing to release and the count is left alone.
            if (_notificationHandle == IntPtr.Zero)
            {
                return;
            }

            // Example: two listeners register and the count goes 1 then 2; the first to unregister
            // drops it to 1 and returns, and the second drops it to 0 and releases the handle.
            if (--_registrationCount > 0)
            {
                return;
            }

            UnregisterDeviceNotification(_notificationHandle);
            // Clearing the handle makes IsRegistered false, which lets the editor branch of
            // Dispose release the shared window.
            _notificationHandle = IntPtr.Zero;
            _registered = false;
        }
    }
}
