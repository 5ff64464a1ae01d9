/// <summary>
/// Keeps one wrapper around the main core dispatcher and relays its native accelerator-key
/// callbacks to managed StateChanged subscribers. The static constructor creates the instance,
/// installs the static OnAcceleratorKey callback, then registers the dispatcher listener. This
/// mirrors the key-event flow of GamepadManager but uses a single registration.
/// </summary>
internal class StateMonitor : InputDeviceBase {
    private static StateMonitor instance;
    private EventRegistration acceleratorKeyRegistration;
    private ChangeEventHandler<StateMonitor, StateEventArgs> stateChangedHandler;
    /// <summary>
    /// No try block wraps this, so a failure in any native call makes every later use of
    /// StateMonitor throw a TypeInitializationException.
    /// </summary>
    static StateMonitor() {
        instance = new StateMonitor(new HandleValue(NativeGamingInput.GetMainCoreDispatcher()));
        NativeGamingInput.SetAcceleratorKeyUniversalListener(new NativeGamingInput.AcceleratorKeyEventHandler(OnAcceleratorKey));
        instance.RegisterListener();
    }
    public static StateMonitor Instance {
        get {
            return instance;
        }
    }
    [Rewired.Utils.Attributes.MonoPInvokeCallbackAttribute(typeof(NativeGamingInput.AcceleratorKeyEventHandler))]
    private static void OnAcceleratorKey(NativeHandle sender, NativeHandle args) {
        try {
            if (!sender.IsValid || !args.IsValid) {
                return;
            }
            // The instance is read directly, with no sender-based lookup. Exceptions from
            // conversion or from subscribers are swallowed, and both handles are released in
            // finally, so nothing propagates back into native code.
            StateMonitor monitor = Instance;
            if (monitor == null) {
                return;
            }
            StateEventArgs eventArgs = NativeGamingInput.GetAcceleratorKeyEventArgs(args.Value);
            monitor.RaiseStateChanged(ref eventArgs);
            return;
        } catch {
            return;
        } finally {
            sender.Release();
            args.Release();
        }
    }
    public event ChangeEventHandler<StateMonitor, StateEventArgs> StateChanged {
        add {
            stateChangedHandler += value;
        }
        remove {
            stateChangedHandler -= value;
        }
    }
    private StateMonitor(HandleValue handle) : base(handle) {
    }
    private void RegisterListener() {
        // Removing first keeps a second registration from stacking listeners. The field is cleared
        // in finally even if removal fails.
        UnregisterListener();
        if (!DeviceHandle.HasValue) {
            return;
        }
        acceleratorKeyRegistration = NativeGamingInput.AddAcceleratorKeyListener(DeviceHandle);
    }
    private void UnregisterListener() {
        try {
            if (!DeviceHandle.HasValue) {
                return;
            }
            if (acceleratorKeyRegistration != null && acceleratorKeyRegistration.IsValid) {
                NativeGamingInput.RemoveAcceleratorKeyListener(DeviceHandle, acceleratorKeyRegistration);
            }
            return;
        } catch {
            return;
        } finally {
            acceleratorKeyRegistration = null;
        }
    }
    private void RaiseStateChanged(ref StateEventArgs args) {
        if (stateChangedHandler != null) {
            stateChangedHandler.Invoke(this, args);
        }
    }
}
