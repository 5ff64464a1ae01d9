/*
 * Wraps the native raw-input device as a singleton and republishes controller press and release
 * notifications as managed ControllerPressed and ControllerReleased events. The static constructor
 * builds the instance and registers the two static native callbacks. It then calls Initialize,
 * which subscribes the device for both notifications and keeps the two returned tokens. Each
 * native callback funnels into HandleCallback with a press flag. HandleCallback reads a
 * ControllerInputEvent from the second argument's pointer and raises the matching event.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security;
using Rewired.Utils.Attributes;

internal class RawInputHub : NativeObjectBase {
    #region Static

    private static readonly RawInputHub instance;

    static RawInputHub() {
        try {
            instance = new RawInputHub(new NativeDeviceHandle(NativeInterop.GetRawInputDevice()));
            NativeInterop.SetPressedCallback(new NativeInterop.PairedStateCallback(OnPressedNative));
            NativeInterop.SetReleasedCallback(new NativeInterop.PairedStateCallback(OnReleasedNative));
            instance.Initialize();
        } catch(Exception) {
            throw;
        }
    }

    /// <summary>
    /// Returns the singleton only when it exists and the given callback argument is valid;
    /// otherwise it returns null, which makes HandleCallback skip dispatch.
    /// </summary>
    private static RawInputHub GetInstance(ref NativeCallbackArgs w) {
        if(instance == null) return null;
        if(w.IsValid == false) return null;
        return instance;
    }

    public static RawInputHub Instance { get { return instance; } }

    [MonoPInvokeCallback(typeof(NativeInterop.PairedStateCallback))]
    private static void OnReleasedNative(NativeCallbackArgs w, NativeCallbackArgs x) {
        HandleCallback(w, x, false);
    }

    [MonoPInvokeCallback(typeof(NativeInterop.PairedStateCallback))]
    private static void OnPressedNative(NativeCallbackArgs w, NativeCallbackArgs x) {
        HandleCallback(w, x, true);
    }

    /// <summary>
    /// Shared body for both native callbacks: press true raises ControllerPressed, and false raises
    /// ControllerReleased. Invalid arguments, a missing instance and any exception all end the call
    /// quietly. The finally block releases both native arguments on every path, including the early
    /// returns.
    /// </summary>
    private static void HandleCallback(NativeCallbackArgs w, NativeCallbackArgs x, bool press) {
        try {
            if(w.IsValid == false || x.IsValid == false) return;
            var inst = GetInstance(ref w);
            if(inst == null) return;
            var args = NativeInterop.ReadControllerInputEvent(x.Pointer);
            if(press) inst.OnControllerPressed(ref args);
            else inst.OnControllerReleased(ref args);
            return;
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

    public event InputEventHandler<RawInputHub, ControllerInputEvent> ControllerPressed { add { controllerPressed += value; } remove { controllerPressed -= value; } }
    private InputEventHandler<RawInputHub, ControllerInputEvent> controllerPressed;

    public event InputEventHandler<RawInputHub, ControllerInputEvent> ControllerReleased { add { controllerReleased += value; } remove { controllerReleased -= value; } }
    private InputEventHandler<RawInputHub, ControllerInputEvent> controllerReleased;

    // Private Variables

    private NativeHandle pressedToken;
    private NativeHandle releasedToken;

    // Constructor

    private RawInputHub(NativeDeviceHandle gc) : base(gc) { } 

    // Private Functions

    // Initialization

    private void Initialize() {
        // Old tokens are cleared first, so calling Initialize again cannot register duplicate
        // pressed or released handlers.
        Deinitialize();
        if(nativeDevice.IsValid == false) return;

        pressedToken = NativeInterop.AddPressedHandler(NativeDeviceHandle.GetPointer(nativeDevice));
        releasedToken = NativeInterop.AddReleasedHandler(NativeDeviceHandle.GetPointer(nativeDevice));
    }

    private void Deinitialize() {
        try {
            if(nativeDevice.IsValid == false) return;
            // Each token is removed only if it was created and is still valid. Both fields are
            // nulled in the finally block even if a removal throws partway.
            if(NativeObject.NotEqual(pressedToken, null) && pressedToken.IsValid) NativeInterop.RemovePressedHandler(NativeDeviceHandle.GetPointer(nativeDevice), pressedToken);
            if(NativeObject.NotEqual(releasedToken, null) && releasedToken.IsValid) NativeInterop.RemoveReleasedHandler(NativeDeviceHandle.GetPointer(nativeDevice), releasedToken);
            return;
        }
        catch {
            return;
        }
        finally {
            pressedToken = null;
            releasedToken = null;
        }
    }

    private void OnControllerReleased(ref ControllerInputEvent w) {
        // With no subscribers the release is simply dropped, and the same holds for presses below.
        if(controllerReleased != null) controllerReleased(this, w);
    }

    private void OnControllerPressed(ref ControllerInputEvent w) {
        if(controllerPressed != null) controllerPressed(this, w);
    }
}
