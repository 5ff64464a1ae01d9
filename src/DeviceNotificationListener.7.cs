/*
 * Watches for device arrival and removal on Windows through a hidden message window that all
 * instances share, and forwards selected window messages to subscribers. Construction creates or
 * reuses the static window, points its window procedure at this instance's WindowProc, and
 * registers for device-interface notifications through NativeDeviceMethods. NativeDeviceMethods
 * counts registrations so that several listeners share one native handle. WindowProc passes every
 * message to ProcessMessage, which raises DevicesChanged on arrival, QueryEnded on removal
 * complete, and DeviceMessageReceived for messages 7 and 8. In the editor, a global hook also
 * feeds message 8 through OnHookMessage, and Dispose releases the hook and the window once no
 * registration remains.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Interfaces;
using Rewired.Platforms;

internal class DeviceNotificationListener : IDisposable, IDeviceManager
{
    public event Action<System.EventArgs> DevicesChanged
    {
        add
        {
            devicesChanged += value;
        }
        remove
        {
            devicesChanged -= value;
        }
    }

    /// <summary>
    /// Stays null until a handler is added, so ProcessMessage checks it before each invoke.
    /// </summary>
    private Action<System.EventArgs> devicesChanged;

    public event Action<System.EventArgs> QueryEnded
    {
        add
        {
            queryEnded += value;
        }
        remove
        {
            queryEnded -= value;
        }
    }

    private Action<System.EventArgs> queryEnded;

    public event Action<
        EventPayload,
        TriStateMode
        >
        DeviceMessageReceived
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

    private Action<
        EventPayload,
        TriStateMode
        >
        deviceMessageReceived;

    private const int DeviceRemoveComplete = 0x8004;

    private const int DeviceArrival = 0x8000;

    private const int DevNodesChanged = 7;

    private const int WmDeviceChange = 0x219;

    private const int ByteMask = 0xff;

    /// <summary>
    /// Copied from the shared window in CreateMessageWindow, and ProcessMessage ignores
    /// device-change messages whose window differs from it.
    /// </summary>
    private nint windowHandle;
    private GlobalHookManager hookManager;

    public nint WindowHandle
    {
        get
        {
            return windowHandle;
        }
    }

    private readonly bool isEditor;

    private static HiddenMessageWindow messageWindow;

    private GlobalHookManager editorHookManager;

    public DeviceNotificationListener()
    {
        // Fixed at construction, this flag chooses which Dispose branch runs and whether the
        // editor hook is started.
        isEditor = Rewired.ReInput.editorPlatform != Rewired.Platforms.EditorPlatform.None;
        try
        {
            Initialize();
        }
        catch
        {
            // If initialization fails partway, Dispose releases whatever was already registered or
            // hooked before the exception is rethrown; its null check and holdsRegistration guard
            // cope with partial state.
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

        // The break at the end means the body runs exactly once.
        while (true)
        {
            RegisterNotification();

            if (isEditor)
            {
                editorHookManager = new GlobalHookManager();

                // Only in the editor is a global hook added, and its messages arrive through
                // OnHookMessage instead of WindowProc.
                editorHookManager.StartHook(
                    OnHookMessage,
                    true
                    );
            }

            break;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Dispose(false) takes the same unregister and release steps as Dispose(true), because the
    /// disposing flag is never read.
    /// </summary>
    ~DeviceNotificationListener()
    {
        Dispose(false);
    }

    private bool disposed;

    private bool holdsRegistration;

    private void Dispose(bool disposing)
    {
        if (disposed)
        {
            return;
        }

        // The shared static message window is disposed and cleared only on the editor path, once no
        // listener holds the registration.
        if (isEditor)
        {
            UnregisterNotification();

            if (editorHookManager != null)
            {
                editorHookManager.Dispose();
            }

            // IsRegistered becomes false only after the last shared registration is released, so a
            // window still in use by another listener is kept.
            if (messageWindow != null && !DeviceNotificationListener.NativeDeviceMethods.IsRegistered)
            {
                messageWindow.Dispose();
                messageWindow = null;
            }
        }
        else
        {
            UnregisterNotification();

            if (hookManager != null)
            {
                hookManager.Dispose();
            }
        }

        disposed = true;
    }

    private void RegisterNotification()
    {
        DeviceNotificationListener.NativeDeviceMethods.RegisterNotification(windowHandle);
        // This is set even when the native call produced no handle. In that case, the native
        // unregister returns early without changing the count.
        holdsRegistration = true;
    }

    private void UnregisterNotification()
    {
        // This guard means each instance decrements the shared registration count at most once,
        // however often Dispose paths run.
        if (!holdsRegistration)
        {
            return;
        }

        holdsRegistration = false;
        DeviceNotificationListener.NativeDeviceMethods.UnregisterNotification();
    }

    private void ProcessMessage(
        EventSource source,
        EventPayload payload,
        System.UInt32 message,
        System.IntPtr window
        )
    {
        int kind;

        if (message == WmDeviceChange)
        {
            // The wParam of a device-change message carries the event kind.
            kind = payload.ToInt32();

            if (window != windowHandle)
            {
                return;
            }

            // Node-change notifications are dropped, so only arrival and removal-complete raise
            // events.
            if (kind == DevNodesChanged)
            {
                return;
            }

            if (kind == DeviceArrival)
            {
                if (devicesChanged != null)
                {
                    devicesChanged.Invoke(null);
                }

                return;
            }

            if (kind == DeviceRemoveComplete)
            {
                if (queryEnded != null)
                {
                    queryEnded.Invoke(null);
                }
            }

            return;
        }

        // Any message other than a device change reaches here, and only 7 and 8 are forwarded,
        // along with the value NameNormalizer gives for the message.
        switch (message)
        {
            case 7:
            case 8:
                if (deviceMessageReceived != null)
                {
                    deviceMessageReceived(
                        payload,
                        NameNormalizer.GetWindowsVersion(
                            message
                            )
                        );
                }
                break;
        }
    }

    private void OnHookMessage(
        EventSource source,
        EventPayload payload,
        uint message,
        nint window
        )
    {
        // The hook path forwards only message 8, unlike ProcessMessage, which also forwards 7.
        if (message != 8u)
        {
            return;
        }

        if (deviceMessageReceived == null)
        {
            return;
        }

        deviceMessageReceived(
            payload,
            NameNormalizer.GetWindowsVersion(
                message
                )
            );
    }

    private void CreateMessageWindow()
    {
        if (messageWindow == null)
        {
            // The first listener creates the static window with its own WindowProc, and the
            // constructor fails if the window handle is zero.
            messageWindow = new HiddenMessageWindow(
                "RewiredWDMWindow",
                true,
                new HiddenMessageWindow.WndProcDelegate(
                    WindowProc
                    )
            );

            if (messageWindow.WindowHandle == System.IntPtr.Zero)
            {
                throw new Exception("Error creating window.");
            }

            windowHandle = messageWindow.WindowHandle;
        }

        else
        {
            if (messageWindow.WindowHandle == System.IntPtr.Zero)
            {
                throw new System.Exception("Message window has invalid handle.");
            }

            // A later listener takes over the existing window's procedure, so messages then reach
            // the most recently constructed instance's ProcessMessage.
            messageWindow.SetCustomWndProc(
                new HiddenMessageWindow.WndProcDelegate(
                    WindowProc
                    )
                );

            windowHandle = messageWindow.WindowHandle;
        }
    }

    private nint WindowProc(nint hWnd, uint message, nint wParam, nint lParam)
    {
        ProcessMessage(
            (EventSource)lParam,
            (EventPayload)wParam,
            message,
            hWnd
            );

        // Zero is returned for every message, whether or not it was handled.
        return System.IntPtr.Zero;
    }

    private static class NativeDeviceMethods
    {
        private const int DeviceInterfaceType = 5;
        private const int WindowHandleFlag = 0x0;

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RegisterDeviceNotification(
            IntPtr recipient,
            IntPtr notificationFilter,
            int flags
            );

        [DllImport("user32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern bool UnregisterDeviceNotification(
            IntPtr handle
            );

        private static readonly Guid HidClassGuid = new Guid(
            0x4d1e55b2,
            0xf16f,
            0x11cf,
            0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30
            );

        private static System.IntPtr notificationHandle =
            System.IntPtr.Zero;

        private static bool isRegistered;

        /// <summary>
        /// Counts the listeners sharing notificationHandle. Two registrations give 1 then 2; the
        /// first unregister lowers the count to 1 and keeps the handle, and the second lowers it to
        /// 0, which releases the handle.
        /// </summary>
        private static int registrationCount;

        public static bool IsRegistered
        {
            get
            {
                return notificationHandle != System.IntPtr.Zero;
            }
        }

        private struct DeviceBroadcastHeader
        {
            internal int Size;

            internal int DeviceType;

            internal int Reserved;
            internal Guid ClassGuid;
            internal short Flags;
        }

        public static void RegisterNotification(
            System.IntPtr windowHandle
            )
        {
            // A later listener shares the registration already held; the last one to unregister
            // releases it.
            if (notificationHandle != System.IntPtr.Zero)
            {
                registrationCount++;
                return;
            }

            // The filter asks for device-interface notifications for the HidClassGuid class; its
            // size is filled in next, after the other fields are set.
            DeviceBroadcastHeader header =
                new DeviceBroadcastHeader
                {
                    DeviceType = DeviceInterfaceType,
                    Reserved = 0,
                    ClassGuid = HidClassGuid,
                    Flags = 0
                };

            // Marshal.SizeOf measures the marshaled layout including padding, and the buffer is
            // allocated with that same size.
            header.Size =
                System.Runtime.InteropServices.Marshal.SizeOf(
                    header
                    );

            var buffer =
                System.Runtime.InteropServices.Marshal.AllocHGlobal(
                    header.Size
                    );

            while (true)
            {
                System.Runtime.InteropServices.Marshal.StructureToPtr(
                    header,
                    buffer,
                    true
                    );

                break;
            }

            // WindowHandleFlag 0 tells Windows that the recipient is a window handle, so
            // notifications arrive as WM_DEVICECHANGE messages at that window.
            notificationHandle =
                RegisterDeviceNotification(
                    windowHandle,
                    buffer,
                    WindowHandleFlag
                    );

            isRegistered =
                true;

            if (notificationHandle != System.IntPtr.Zero)
            {
                // After a failed call the handle stays zero, so the count is not set and the next
                // listener tries to register again.
                registrationCount = 1;
            }
        }

        public static void UnregisterNotification()
        {
            if (notificationHandle == System.IntPtr.Zero)
            {
                return;
            }

            // The native registration is released only when the count falls to zero.
            if (--registrationCount > 0)
            {
                return;
            }

            UnregisterDeviceNotification(
                notificationHandle
                );

            notificationHandle =
                System.IntPtr.Zero;

            isRegistered =
                false;
        }
    }
}
