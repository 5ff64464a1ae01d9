internal class GamepadManager : InputDeviceBase {
    private static readonly GamepadManager instance;
    private EventRegistration keyDownRegistration;
    private EventRegistration keyUpRegistration;
    private ChangeEventHandler<GamepadManager, DeviceConnectionEventArgs> connectedHandler;
    private ChangeEventHandler<GamepadManager, DeviceConnectionEventArgs> disconnectedHandler;
    /// <summary>
    /// Runs once on first use. It binds to the main core window, installs the static key callbacks
    /// and then registers the native listeners. A failure is rethrown, so the type cannot be used
    /// afterwards.
    /// </summary>
    static GamepadManager() {
        try {
            instance = new GamepadManager(new HandleValue(NativeGamingInput.GetMainCoreWindow()));
            NativeGamingInput.SetCoreWindowKeyUpUniversalListener(new NativeGamingInput.CoreWindowKeyEventHandler(OnCoreWindowKeyUp));
            NativeGamingInput.SetCoreWindowKeyDownUniversalListener(new NativeGamingInput.CoreWindowKeyEventHandler(OnCoreWindowKeyDown));
            instance.RegisterListeners();
        } catch (System.Exception) {
            throw;
        }
    }
    /// <summary>
    /// Returns null when there is no instance or the sender handle is invalid, so callers must
    /// check for null.
    /// </summary>
    private static GamepadManager GetInstance(ref NativeHandle sender) {
        if (instance == null) {
            return null;
        }
        if (!sender.IsValid) {
            return null;
        }
        return instance;
    }
    public static GamepadManager Instance {
        get {
            return instance;
        }
    }
    /// <summary>
    /// Marked for reverse P/Invoke so the native side can call it as a static function pointer.
    /// </summary>
    [Rewired.Utils.Attributes.MonoPInvokeCallbackAttribute(typeof(NativeGamingInput.CoreWindowKeyEventHandler))]
    private static void OnCoreWindowKeyDown(NativeHandle sender, NativeHandle args) {
        HandleKeyEvent(sender, args, false);
    }
    [Rewired.Utils.Attributes.MonoPInvokeCallbackAttribute(typeof(NativeGamingInput.CoreWindowKeyEventHandler))]
    private static void OnCoreWindowKeyUp(NativeHandle sender, NativeHandle args) {
        HandleKeyEvent(sender, args, true);
    }
    /// <summary>
    /// Key up raises Connected and key down raises Disconnected. Exceptions are swallowed so that
    /// none cross back into native code. Both handles are always released in finally, even on early
    /// returns.
    /// </summary>
    private static void HandleKeyEvent(NativeHandle sender, NativeHandle args, bool connected) {
        try {
            if (!sender.IsValid || !args.IsValid) {
                return;
            }
            GamepadManager manager = GetInstance(ref sender);
            if (manager == null) {
                return;
            }
            DeviceConnectionEventArgs eventArgs = NativeGamingInput.GetKeyEventArgs(args.Value);
            if (connected) {
                manager.RaiseConnected(ref eventArgs);
            } else {
                manager.RaiseDisconnected(ref eventArgs);
            }
            return;
        } catch {
            return;
        } finally {
            sender.Release();
            args.Release();
        }
    }
    public event ChangeEventHandler<GamepadManager, DeviceConnectionEventArgs> Connected {
        add {
            connectedHandler += value;
        }
        remove {
            connectedHandler -= value;
        }
    }
    public event ChangeEventHandler<GamepadManager, DeviceConnectionEventArgs> Disconnected {
        add {
            disconnectedHandler += value;
        }
        remove {
            disconnectedHandler -= value;
        }
    }
    private GamepadManager(HandleValue handle) : base(handle) {
    }
    /// <summary>
    /// Unregisters first, so calling it again never leaves duplicate native registrations.
    /// </summary>
    private void RegisterListeners() {
        UnregisterListeners();
        if (!DeviceHandle.HasValue) {
            return;
        }
        keyDownRegistration = NativeGamingInput.AddCoreWindowKeyDownListener(DeviceHandle);
        keyUpRegistration = NativeGamingInput.AddCoreWindowKeyUpListener(DeviceHandle);
    }
    /// <summary>
    /// The fields are cleared in finally even when removal throws or there is no handle, which
    /// leaves no stale registrations.
    /// </summary>
    private void UnregisterListeners() {
        try {
            if (!DeviceHandle.HasValue) {
                return;
            }
            if (keyDownRegistration != null && keyDownRegistration.IsValid) {
                NativeGamingInput.RemoveCoreWindowKeyDownListener(DeviceHandle, keyDownRegistration);
            }
            if (keyUpRegistration != null && keyUpRegistration.IsValid) {
                NativeGamingInput.RemoveCoreWindowKeyUpListener(DeviceHandle, keyUpRegistration);
            }
            return;
        } catch {
            return;
        } finally {
            keyDownRegistration = null;
            keyUpRegistration = null;
        }
    }
    /// <summary>
    /// Handlers run synchronously on the native callback thread.
    /// </summary>
    private void RaiseDisconnected(ref DeviceConnectionEventArgs args) {
        if (disconnectedHandler != null) {
            disconnectedHandler.Invoke(this, args);
        }
    }
    private void RaiseConnected(ref DeviceConnectionEventArgs args) {
        if (connectedHandler != null) {
            connectedHandler.Invoke(this, args);
        }
    }
}
