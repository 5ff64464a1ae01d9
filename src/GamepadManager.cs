/// <summary>
/// Holds one process-wide wrapper around the main core window and relays its native key-down and
/// key-up callbacks to managed KeyDown and KeyUp subscribers. The static constructor creates the
/// instance, installs static callbacks with the native layer, then registers per-window listeners.
/// Native code later calls OnCoreWindowKeyDown or OnCoreWindowKeyUp, and both go through
/// HandleKeyEvent, which converts the native arguments and raises the matching event. Listener
/// registrations are kept in fields so they can be removed before registering again.
/// </summary>
internal class GamepadManager : InputDeviceBase {
    private static readonly GamepadManager instance;
    private EventRegistration keyDownRegistration;
    private EventRegistration keyUpRegistration;
    private ChangeEventHandler<GamepadManager, DeviceConnectionEventArgs> keyUpHandler;
    private ChangeEventHandler<GamepadManager, DeviceConnectionEventArgs> keyDownHandler;
    /// <summary>
    /// An exception here leaves the type uninitialised, so every later access to GamepadManager
    /// throws a TypeInitializationException.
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
    /// Returns null when the static instance was never set or the sender handle is invalid. The
    /// sender only gates the lookup and is never compared with the window handle.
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
    /// The callbacks are static and carry this attribute so they can be marshalled to native code
    /// under AOT compilation, where instance methods cannot be.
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
    /// Key up raises KeyUp and key down raises KeyDown. Exceptions are swallowed so that
    /// none cross back into native code. Both handles are always released in finally, even on early
    /// returns.
    /// </summary>
    private static void HandleKeyEvent(NativeHandle sender, NativeHandle args, bool keyUp) {
        try {
            if (!sender.IsValid || !args.IsValid) {
                return;
            }
            GamepadManager manager = GetInstance(ref sender);
            if (manager == null) {
                return;
            }
            // The native arguments are converted only after both handles are checked. Any
            // exception from the conversion or from a subscriber is dropped by the empty catch.
            DeviceConnectionEventArgs eventArgs = NativeGamingInput.GetKeyEventArgs(args.Value);
            if (keyUp) {
                manager.RaiseKeyUp(ref eventArgs);
            } else {
                manager.RaiseKeyDown(ref eventArgs);
            }
            return;
        } catch {
            return;
        } finally {
            sender.Release();
            args.Release();
        }
    }
    public event ChangeEventHandler<GamepadManager, DeviceConnectionEventArgs> KeyUp {
        add {
            keyUpHandler += value;
        }
        remove {
            keyUpHandler -= value;
        }
    }
    public event ChangeEventHandler<GamepadManager, DeviceConnectionEventArgs> KeyDown {
        add {
            keyDownHandler += value;
        }
        remove {
            keyDownHandler -= value;
        }
    }
    private GamepadManager(HandleValue handle) : base(handle) {
    }
    private void RegisterListeners() {
        // Removing any earlier registrations first keeps repeated calls from leaving stale native
        // listeners behind. With no window handle, nothing is registered and both fields stay
        // null.
        UnregisterListeners();
        if (!DeviceHandle.HasValue) {
            return;
        }
        keyDownRegistration = NativeGamingInput.AddCoreWindowKeyDownListener(DeviceHandle);
        keyUpRegistration = NativeGamingInput.AddCoreWindowKeyUpListener(DeviceHandle);
    }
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
            // The fields are cleared in finally even when removal throws, so a failed removal is
            // never retried with the same registration.
            keyDownRegistration = null;
            keyUpRegistration = null;
        }
    }
    private void RaiseKeyDown(ref DeviceConnectionEventArgs args) {
        // Raising with no subscribers attached does nothing.
        if (keyDownHandler != null) {
            keyDownHandler.Invoke(this, args);
        }
    }
    private void RaiseKeyUp(ref DeviceConnectionEventArgs args) {
        if (keyUpHandler != null) {
            keyUpHandler.Invoke(this, args);
        }
    }
}
