/*
 * Wraps one native extended-input device as a process-wide singleton and republishes its
 * controller-state changes as a managed ControllerChanged event. The static constructor creates
 * the instance from the native device and registers the static OnChangedNative callback with
 * NativeInterop. It then calls Initialize, which subscribes the device and stores the returned
 * token. Each native callback enters OnChangedNative, which reads a ControllerStateEvent from the
 * second argument's pointer and forwards it to subscribers. Both native argument objects are
 * released whatever the outcome.
 */
using System.Runtime.CompilerServices;
using System.Security;
using Rewired.Utils.Attributes;

internal class ExtendedInputHub : NativeObjectBase {
    #region Static

    private static readonly ExtendedInputHub instance;

    static ExtendedInputHub() {
        instance = new ExtendedInputHub(new NativeDeviceHandle(NativeInterop.GetExtendedInputDevice()));
        NativeInterop.SetChangedCallback(new NativeInterop.StateCallback(OnChangedNative));
        instance.Initialize();
    }

    public static ExtendedInputHub Instance { get { return instance; } }

    [MonoPInvokeCallback(typeof(NativeInterop.StateCallback))]
    private static void OnChangedNative(NativeCallbackArgs w, NativeCallbackArgs x) {
        try {
            // Invalid arguments end the call early, and any exception is swallowed so nothing
            // propagates back to the native caller. The finally block still releases both
            // arguments in every case.
            if(w.IsValid == false || x.IsValid == false) return;
            var inst = Instance;
            if(inst == null) return;

            var args = NativeInterop.ReadControllerStateEvent(x.Pointer);
            inst.OnControllerChanged(ref args);
        }
        catch {
            return;
        }
        finally {
            w.Release();
            x.Release();
        }
    }

    #endregion Static

    public event InputEventHandler<ExtendedInputHub, ControllerStateEvent> ControllerChanged { add { controllerChanged += value; } remove { controllerChanged -= value; } }
    private InputEventHandler<ExtendedInputHub, ControllerStateEvent> controllerChanged;

    // Private Variables

    private NativeHandle changedToken;

    // Constructor

    private ExtendedInputHub(NativeDeviceHandle gc) : base(gc) { } 

    // Private Functions

    // Initialization

    private void Initialize() {
        // Deinitialize drops any earlier token first, so a repeated Initialize does not leave a
        // second native handler registered.
        Deinitialize();
        if(nativeDevice.IsValid == false) return;

        changedToken = NativeInterop.AddChangedHandler(NativeDeviceHandle.GetPointer(nativeDevice));
    }

    private void Deinitialize() {
        try {
            if(nativeDevice.IsValid == false) return;
            // The handler is removed only when a token exists and is still valid. The finally
            // block nulls the token even if removal throws.
            if(NativeObject.NotEqual(changedToken, null) && changedToken.IsValid) NativeInterop.RemoveChangedHandler(NativeDeviceHandle.GetPointer(nativeDevice), changedToken);
            return;
        }
        catch {
            return;
        }
        finally {
            changedToken = null;
        }
    }

    private void OnControllerChanged(ref ControllerStateEvent w) {
        // With no subscribers the state change is simply dropped.
        if(controllerChanged != null) controllerChanged(this, w);
    }
}
