/*
 * Declares the managed entry points into the Rewired_WindowsGamingInput native library and wraps
 * the imports that need pointer checks, string copying or struct decoding. Gamepads and raw game
 * controllers are enumerated in three steps: fetch a collection handle, read its count, then fetch
 * each element by index. Add and remove notifications reach managed code through StdCall delegates
 * handed to native setters. Keyboard input from the main core window and core dispatcher uses
 * per-object registrations that return a token for later removal, plus one universal delegate per
 * event. Each event-argument pointer is decoded into a key-event struct whose key-status block is
 * copied out and then freed through the library.
 */
using System;
using System.Runtime.InteropServices;

using Rewired.Platforms.Microsoft.WindowsGamingInput;

internal static class NativeGamingInput {

    /// <summary>
    /// Every DllImport in the class resolves against this one name, so the loader must find a
    /// library with this name plus the platform extension at runtime; changing it redirects all
    /// entry points at once.
    /// </summary>
    public const string NativeLibraryName = "Rewired_WindowsGamingInput";

    #region IUnknown

    /// <summary>
    /// Both IUnknown imports are private so callers go through the wrappers below, which filter out
    /// zero pointers before any native call.
    /// </summary>
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern ulong IUnknown_Release(IntPtr winRT);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern ulong IUnknown_AddRef(IntPtr winRT);

    /// <summary>
    /// Drops one reference on a native object. A zero pointer returns 0 without crossing into
    /// native code, so fields that were never set can be released unconditionally; any other
    /// pointer returns the native result. Under COM counting, each call must balance a reference
    /// the caller actually owns.
    /// </summary>
    public static ulong ReleaseComObject(IntPtr w) {
        if(w == IntPtr.Zero) return 0;
        return IUnknown_Release(w);
    }

    /// <summary>
    /// Same zero-pointer short cut as ReleaseComObject; every AddRef on a real pointer needs a
    /// later ReleaseComObject on the same pointer to keep the count balanced.
    /// </summary>
    public static ulong AddRefComObject(IntPtr w) {
        if(w == IntPtr.Zero) return 0;
        return IUnknown_AddRef(w);
    }

    #endregion

    #region Core

    /// <summary>
    /// The return is marshaled as a single byte, whereas the other bool imports here use the
    /// default four-byte Win32 BOOL marshaling.
    /// </summary>
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool Core_IsAPISupported();

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern IntPtr Core_GetMinimumRequiredWindowsVersionString();

    /// <summary>
    /// Returns null when native code hands back no pointer; otherwise PtrToStringUni copies UTF-16
    /// text up to the first null terminator into a new managed string. The native buffer is not
    /// freed by this wrapper.
    /// </summary>
    public static string GetMinimumRequiredWindowsVersion() {
        IntPtr pString = Core_GetMinimumRequiredWindowsVersionString();
        if(pString == IntPtr.Zero) return null;
        return Marshal.PtrToStringUni(pString);
    }

    #endregion

    #region Gamepad

    /// <summary>
    /// The returned handle is the collection that Gamepad_GetGamepadCount and Gamepad_GetGamepad
    /// take as their first argument, so it has to stay alive for the whole loop that indexes it.
    /// </summary>
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern NativeHandle Gamepad_GetGamepads();

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern UInt32 Gamepad_GetGamepadCount(IntPtr pGamepads);

    /// <summary>
    /// Indexes run from 0 to the count minus one; with a count of 3, indexes 0, 1 and 2 are
    /// requested.
    /// </summary>
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern NativeHandle Gamepad_GetGamepad(IntPtr pGamepads, UInt32 index);

    /// <summary>
    /// Passed by ref, so native code writes into the caller's existing GamepadState instead of
    /// returning a new one.
    /// </summary>
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern bool Gamepad_GetCurrentReading(IntPtr pGamepad, ref GamepadState currentReading);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern bool Gamepad_GetVibration(IntPtr w, ref GamepadVibration vibration);

    /// <summary>
    /// Unlike Gamepad_GetVibration, the struct goes by value and is marked In, so any native change
    /// to it never reaches the caller.
    /// </summary>
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern void Gamepad_SetVibration(IntPtr w, [In, MarshalAs(UnmanagedType.Struct)] GamepadVibration vibration);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern IntPtr Gamepad_GetUser(IntPtr winRT);

    /// <summary>
    /// A zero user pointer yields null; any other pointer is wrapped in a DeviceIdentity through
    /// HandleValue.
    /// </summary>
    public static DeviceIdentity GetGamepadUser(IntPtr w) {
        IntPtr pUser = Gamepad_GetUser(w);
        if(pUser == IntPtr.Zero) return null;
        return new DeviceIdentity(new HandleValue(pUser));
    }

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern bool Gamepad_IsGamepad(IntPtr pObj);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern NativeHandle Gamepad_FromGameController(IntPtr pGameController);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern ButtonLabel Gamepad_GetButtonLabel(IntPtr gamepad, GamepadButtons gamepadButton);

    /// <summary>
    /// Starting and stopping are separate calls from the handler setters below, so setting a
    /// handler and starting listening are two distinct steps.
    /// </summary>
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern void Gamepad_ListenForEvents();

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern void Gamepad_StopListeningForEvents();

    /// <summary>
    /// StdCall makes the marshaled function pointer match the native convention. The delegate
    /// instance passed to the setter must stay referenced from managed code while native code may
    /// call it; otherwise the garbage collector can reclaim it and the callback pointer dangles.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void GamepadAddedHandler(NativeHandle pGamepad);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern void Gamepad_SetEventListener_GamepadAdded(GamepadAddedHandler handler);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void GamepadRemovedHandler(NativeHandle pGamepad);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern void Gamepad_SetEventListener_GamepadRemoved(GamepadRemovedHandler handler);

    #endregion

    #region Raw Game Controller

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern UInt32 RawGameController_GetRawGameControllerCount(IntPtr pRawGameControllers);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern NativeHandle RawGameController_GetRawGameControllers();

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern NativeHandle RawGameController_GetRawGameController(IntPtr pRawGameControllers, UInt32 index);

    /// <summary>
    /// The three arrays are caller-allocated buffers, and their lengths travel alongside them as
    /// capacities. bool is not blittable, so the buttons array is marshaled through a copy and [In,
    /// Out] is what brings native writes back. The double array is blittable and is pinned, so
    /// writes land in it directly.
    /// </summary>
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern UInt64 RawGameController_GetCurrentReading(IntPtr w, [In, Out] bool[] buttons, UInt32 buttonsSize, HidAxisOffset[] switches, UInt32 switchesSize, double[] axis, UInt32 axisSize);

    /// <summary>
    /// Each capacity is taken from its own array's Length, so counts and buffers cannot disagree. A
    /// null array throws NullReferenceException before any native call. Sizing the arrays from the
    /// button, switch and axis counts below, for example 12, 1 and 6, passes lengths 12, 1 and 6.
    /// </summary>
    public static UInt64 GetRawGameControllerReading(IntPtr w, bool[] buttons, HidAxisOffset[] switches, double[] axis) {
        return RawGameController_GetCurrentReading(w, buttons, (UInt32)buttons.Length, switches, (UInt32)switches.Length, axis, (UInt32)axis.Length);
    }

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern bool RawGameController_GetIsWireless(IntPtr w);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern NativeHandle RawGameController_GetSimpleHapticsControllers(IntPtr w);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern UInt32 RawGameController_GetSimpleHapticsControllerCount(IntPtr pSimpleHapticsControllerList);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern NativeHandle RawGameController_GetUser(IntPtr w);

    /// <summary>
    /// These per-controller counts are signed Int32, matching the Int32 index parameters of
    /// RawGameController_GetButtonLabel and RawGameController_GetSwitchKind, so indexes run from 0
    /// to the count minus one.
    /// </summary>
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern Int32 RawGameController_GetButtonCount(IntPtr w);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern Int32 RawGameController_GetSwitchCount(IntPtr w);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern Int32 RawGameController_GetAxisCount(IntPtr w);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern IntPtr RawGameController_GetDisplayName(IntPtr w);

    /// <summary>
    /// Same zero check and UTF-16 copy as GetMinimumRequiredWindowsVersion, applied to the
    /// controller's display name.
    /// </summary>
    public static string GetRawGameControllerDisplayName(IntPtr w) {
        IntPtr pString = RawGameController_GetDisplayName(w);
        if(pString == IntPtr.Zero) return null;
        return Marshal.PtrToStringUni(pString);
    }

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern NativeHandle RawGameController_GetForceFeedbackMotors(IntPtr w);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern UInt32 RawGameController_GetForceFeedbackMotorCount(IntPtr pForceFeedBackMotorList);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern ButtonLabel RawGameController_GetButtonLabel(IntPtr w, Int32 buttonIndex);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern HatMode RawGameController_GetSwitchKind(IntPtr w, Int32 switchIndex);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern UInt16 RawGameController_GetHardwareVendorId(IntPtr w);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern UInt16 RawGameController_GetHardwareProductId(IntPtr w);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern NativeHandle RawGameController_TryGetBatteryReport(IntPtr w);

    /// <summary>
    /// Public, so callers can also get the raw pointer; GetRawGameControllerNonRoamableId is the
    /// form that converts it to a string.
    /// </summary>
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern IntPtr RawGameController_GetNonRoamableId(IntPtr w);

    /// <summary>
    /// Null when no id pointer comes back; otherwise a managed copy of the UTF-16 id.
    /// </summary>
    public static string GetRawGameControllerNonRoamableId(IntPtr w) {
        IntPtr pString = RawGameController_GetNonRoamableId(w);
        if(pString == IntPtr.Zero) return null;
        return Marshal.PtrToStringUni(pString);
    }

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern NativeHandle RawGameController_GetHeadset(IntPtr w);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern bool RawGameController_IsRawGameController(IntPtr w);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern NativeHandle RawGameController_FromGameController(IntPtr w);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern void RawGameController_ListenForEvents();

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern void RawGameController_StopListeningForEvents();

    /// <summary>
    /// Same lifetime rule as the gamepad handlers: keep the delegate referenced for as long as it
    /// is registered.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void RawGameControllerAddedHandler(NativeHandle pRawGameController);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern void RawGameController_SetEventListener_RawGameControllerAdded(RawGameControllerAddedHandler handler);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void RawGameControllerRemovedHandler(NativeHandle pRawGameController);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    public static extern void RawGameController_SetEventListener_RawGameControllerRemoved(RawGameControllerRemovedHandler handler);

    #endregion

    #region User

    /// <summary>
    /// Returns a plain int that GetUserType casts to DeviceOwner, so the native values must line up
    /// with that enum's members. A value with no matching member still casts without error.
    /// </summary>
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern int User_GetType(IntPtr w);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern IntPtr User_GetNonRoamableId(IntPtr w);

    /// <summary>
    /// A zero user pointer is reported as DeviceOwner.LocalUser without calling native code; any
    /// other pointer takes its type from User_GetType.
    /// </summary>
    public static DeviceOwner GetUserType(IntPtr w) {
        if(w == IntPtr.Zero) return DeviceOwner.LocalUser;
        return (DeviceOwner)User_GetType(w);
    }

    /// <summary>
    /// A zero pointer gives null; otherwise the id is copied from UTF-16 into a managed string.
    /// </summary>
    public static string GetUserNonRoamableId(IntPtr w) {
        IntPtr pString = User_GetNonRoamableId(w);
        if(pString == IntPtr.Zero) return null;
        return Marshal.PtrToStringUni(pString);
    }

    #endregion

    #region CoreWindow

    /// <summary>
    /// The add and remove imports below work per window: adding returns an opaque token pointer
    /// that must go back unchanged to the matching remove call.
    /// </summary>
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern NativeHandle CoreWindow_GetMainCoreWindow();

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern IntPtr CoreWindow_AddEventListener_KeyUp(IntPtr w);
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern IntPtr CoreWindow_AddEventListener_KeyDown(IntPtr w);
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern void CoreWindow_RemoveEventListener_KeyUp(IntPtr w, IntPtr token);
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern void CoreWindow_RemoveEventListener_KeyDown(IntPtr w, IntPtr token);

    /// <summary>
    /// Native code passes the window and event-argument handles; the argument handle is what
    /// GetKeyEventArgs decodes. The delegate must stay referenced while it is set.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void CoreWindowKeyEventHandler(NativeHandle coreWindow, NativeHandle keyEventArgs);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern void CoreWindow_SetUniversalEventListener_KeyUp(CoreWindowKeyEventHandler handler);
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern void CoreWindow_ClearUniversalEventListener_KeyUp();
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern void CoreWindow_SetUniversalEventListener_KeyDown(CoreWindowKeyEventHandler handler);
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern void CoreWindow_ClearUniversalEventListener_KeyDown();

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern bool KeyEventArgs_GetHandled(IntPtr w);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern VirtualKeyCode KeyEventArgs_GetVirtualKey(IntPtr w);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern IntPtr KeyEventArgs_GetKeyStatus(IntPtr w);

    /// <summary>
    /// Frees a key-status block returned by either key-status import; both callers discard its
    /// NativeHandle result.
    /// </summary>
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern NativeHandle SCorePhysicalKeyStatus_Free(IntPtr w);

    public static NativeHandle GetMainCoreWindow() {
        return CoreWindow_GetMainCoreWindow();
    }

    /// <summary>
    /// Returns null in three cases: a zero window pointer, a zero token from native code, or any
    /// exception from the call, such as DllNotFoundException or EntryPointNotFoundException when
    /// the library or export is missing. Callers learn only that registration failed, and must keep
    /// the returned EventRegistration for RemoveCoreWindowKeyUpListener.
    /// </summary>
    public static EventRegistration AddCoreWindowKeyUpListener(IntPtr w) {
        if(w == IntPtr.Zero) return null;
        try {
            IntPtr token = CoreWindow_AddEventListener_KeyUp(w);
            if(token == IntPtr.Zero) return null;
            return new EventRegistration(token);
        } catch(Exception) {
            return null;
        }
    }

    /// <summary>
    /// Returns early for a zero window or a null registration, so a failed add's null result can be
    /// passed straight in; otherwise the token pointer from the add goes back to native code.
    /// </summary>
    public static void RemoveCoreWindowKeyUpListener(IntPtr w, EventRegistration token) {
        if(w == IntPtr.Zero) return;
        if(token == null) return;
        CoreWindow_RemoveEventListener_KeyUp(w, token.Pointer);
    }

    /// <summary>
    /// Same zero, token and exception handling as AddCoreWindowKeyUpListener, for key-down events.
    /// </summary>
    public static EventRegistration AddCoreWindowKeyDownListener(IntPtr w) {
        if(w == IntPtr.Zero) return null;
        try {
            IntPtr token = CoreWindow_AddEventListener_KeyDown(w);
            if(token == IntPtr.Zero) return null;
            return new EventRegistration(token);
        } catch(Exception) {
            return null;
        }
    }

    /// <summary>
    /// Pairs with AddCoreWindowKeyDownListener and returns early on the same conditions as the
    /// key-up removal.
    /// </summary>
    public static void RemoveCoreWindowKeyDownListener(IntPtr w, EventRegistration token) {
        if(w == IntPtr.Zero) return;
        if(token == null) return;
        CoreWindow_RemoveEventListener_KeyDown(w, token.Pointer);
    }

    /// <summary>
    /// The marshaller gives native code only a function pointer to this delegate, so the caller
    /// must hold a reference to it until ClearCoreWindowKeyUpUniversalListener runs.
    /// </summary>
    public static void SetCoreWindowKeyUpUniversalListener(CoreWindowKeyEventHandler handler) {
        CoreWindow_SetUniversalEventListener_KeyUp(handler);
    }

    public static void ClearCoreWindowKeyUpUniversalListener() {
        CoreWindow_ClearUniversalEventListener_KeyUp();
    }

    public static void SetCoreWindowKeyDownUniversalListener(CoreWindowKeyEventHandler handler) {
        CoreWindow_SetUniversalEventListener_KeyDown(handler);
    }

    public static void ClearCoreWindowKeyDownUniversalListener() {
        CoreWindow_ClearUniversalEventListener_KeyDown();
    }


    /// <summary>
    /// A zero pointer gives the default struct without any native call. C# evaluates arguments left
    /// to right, so the handled flag is read first, then the key status, which GetKeyStatus reads
    /// and frees, then the virtual key.
    /// </summary>
    public static DeviceConnectionEventArgs GetKeyEventArgs(IntPtr w) {
        if(w == IntPtr.Zero) return default(DeviceConnectionEventArgs);
        return new DeviceConnectionEventArgs(KeyEventArgs_GetHandled(w), GetKeyStatus(w),
          KeyEventArgs_GetVirtualKey(w));
    }

    /// <summary>
    /// The status block is copied into a managed DeviceSource before SCorePhysicalKeyStatus_Free
    /// runs, so the returned value stays valid after the native memory is released. A zero argument
    /// pointer and a zero status pointer both give default(DeviceSource), which looks the same as a
    /// genuine all-false, zero-count status.
    /// </summary>
    private static DeviceSource GetKeyStatus(IntPtr w) {
        if(w == IntPtr.Zero) return default(DeviceSource);
        IntPtr pKeyStatus = KeyEventArgs_GetKeyStatus(w);
        if(pKeyStatus == IntPtr.Zero) return default(DeviceSource);
        DeviceSource keyStatus = ReadKeyStatus(pKeyStatus);
        SCorePhysicalKeyStatus_Free(pKeyStatus);
        return keyStatus;
    }

    #endregion

    #region CoreDispatcher

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern NativeHandle CoreDispatcher_GetMainCoreDispatcher();

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern IntPtr CoreDispatcher_AddEventListener_AcceleratorKeyActivated(IntPtr w);
    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern void CoreDispatcher_RemoveEventListener_AcceleratorKeyActivated(IntPtr w, IntPtr token);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void AcceleratorKeyEventHandler(NativeHandle coreDispatcher, NativeHandle acceleratorKeyEventArgs);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern void CoreDispatcher_SetUniversalEventListener_AcceleratorKeyActivated(AcceleratorKeyEventHandler handler);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern void CoreDispatcher_ClearUniversalEventListener_AcceleratorKeyActivated();

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern AcceleratorKeyEventType AcceleratorKeyEventArgs_GetEventType(IntPtr w);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern bool AcceleratorKeyEventArgs_GetHandled(IntPtr w);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern VirtualKeyCode AcceleratorKeyEventArgs_GetVirtualKey(IntPtr w);

    [DllImport(NativeLibraryName, CallingConvention = CallingConvention.StdCall)]
    static extern IntPtr AcceleratorKeyEventArgs_GetKeyStatus(IntPtr w);

    public static NativeHandle GetMainCoreDispatcher() {
        return CoreDispatcher_GetMainCoreDispatcher();
    }

    /// <summary>
    /// Has no zero-pointer check, so a zero dispatcher is passed to native code; a zero token or
    /// any exception still yields null.
    /// </summary>
    public static EventRegistration AddAcceleratorKeyListener(IntPtr w) {
        try {
            IntPtr token = CoreDispatcher_AddEventListener_AcceleratorKeyActivated(w);
            if(token == IntPtr.Zero) return null;
            return new EventRegistration(token);
        } catch(Exception) {
            return null;
        }
    }

    /// <summary>
    /// Filters only a null registration; the dispatcher pointer is passed through as given.
    /// </summary>
    public static void RemoveAcceleratorKeyListener(IntPtr w, EventRegistration token) {
        if(token == null) return;
        CoreDispatcher_RemoveEventListener_AcceleratorKeyActivated(w, token.Pointer);
    }

    public static void SetAcceleratorKeyUniversalListener(AcceleratorKeyEventHandler handler) {
        CoreDispatcher_SetUniversalEventListener_AcceleratorKeyActivated(handler);
    }

    public static void ClearAcceleratorKeyUniversalListener() {
        CoreDispatcher_ClearUniversalEventListener_AcceleratorKeyActivated();
    }

    /// <summary>
    /// Arguments are evaluated left to right: event type, handled flag, key status (read and freed
    /// by GetAcceleratorKeyStatus), then virtual key. A zero pointer returns the default struct
    /// without any native call.
    /// </summary>
    public static StateEventArgs GetAcceleratorKeyEventArgs(IntPtr w) {
        if(w == IntPtr.Zero) return default(StateEventArgs);
        return new StateEventArgs(
            AcceleratorKeyEventArgs_GetEventType(w), AcceleratorKeyEventArgs_GetHandled(w),
            GetAcceleratorKeyStatus(w), AcceleratorKeyEventArgs_GetVirtualKey(w)
        );
    }

    /// <summary>
    /// Mirrors GetKeyStatus but fetches the block through the accelerator-key import; both paths
    /// share ReadKeyStatus and the same free call, so the copy-then-free order matters here too.
    /// </summary>
    private static DeviceSource GetAcceleratorKeyStatus(IntPtr w) {
        if(w == IntPtr.Zero) return default(DeviceSource);
        IntPtr pKeyStatus = AcceleratorKeyEventArgs_GetKeyStatus(w);
        if(pKeyStatus == IntPtr.Zero) return default(DeviceSource);
        DeviceSource keyStatus = ReadKeyStatus(pKeyStatus);
        SCorePhysicalKeyStatus_Free(pKeyStatus);
        return keyStatus;
    }

    /// <summary>
    /// Reads the block by fixed byte offsets: one-byte flags at 0, 1 and 2, a 32-bit repeat count
    /// at 4, a 32-bit scan code at 8 and a one-byte flag at 12, with byte 3 left unread. The native
    /// struct must keep this layout. A flag counts as set for any non-zero byte, such as 1 or 255,
    /// and an Int32 of -1 cast to uint becomes 4294967295.
    /// </summary>
    private static DeviceSource ReadKeyStatus(IntPtr pKeyStatus) {
        if(pKeyStatus == IntPtr.Zero) return default(DeviceSource);
        return new DeviceSource() {
            IsExtendedKey = Marshal.ReadByte(pKeyStatus, 0) > 0,
            IsMenuKeyDown = Marshal.ReadByte(pKeyStatus, 1) > 0,
            IsKeyReleased = Marshal.ReadByte(pKeyStatus, 2) > 0,
            RepeatCount = (uint)Marshal.ReadInt32(pKeyStatus, 4),
            ScanCode = (uint)Marshal.ReadInt32(pKeyStatus, 8),
            WasKeyDown = Marshal.ReadByte(pKeyStatus, 12) > 0
        };
    }

    #endregion
}
