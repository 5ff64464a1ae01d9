/*
 * Wraps a native DirectInput force-feedback effect object: each public call pins or builds the
 * data it needs, calls the matching export from the Rewired_DirectInput library using the pointer
 * held in base.ptr, and turns a failing HRESULT into an exception through HResult.ThrowIfFailed.
 * Instances come from a device's CreateEffect call or from an existing native pointer. Parameter
 * structures are built before each native call and converted or freed after it, ahead of the
 * result check.
 */
using System;
using System.Runtime.InteropServices;

[GuidAttribute("e7e1f7c0-88d2-11d0-9ad0-00a0c9a06e35")]
internal class DirectInputEffect : ComObject {
    #region DLL Imports
    /*
	 HRESULT IDirectInputEffect::GetEffectGuid (
	     GUID* pguid	// Receives effect GUID. 
	); 
	 */
    [DllImport("Rewired_DirectInput", EntryPoint = "DirectInputEffect_GetEffectGuid", CallingConvention = CallingConvention.StdCall)]
    private static extern unsafe Int32 DirectInputEffect_GetEffectGuid(void* self, void* p0);
    /*
	 HRESULT IDirectInputEffect::GetParameters (
	     DIEFFECT* peff,	 // Effect parameters. 
		 DWORD flags		 // Flags. 
	); 
	 */
    [DllImport("Rewired_DirectInput", EntryPoint = "DirectInputEffect_GetParameters", CallingConvention = CallingConvention.StdCall)]
    private static unsafe extern Int32 DirectInputEffect_GetParameters(void* self, void* p0, Int32 p1);
    /*
	 HRESULT IDirectInputEffect::SetParameters (
	     DIEFFECT* peff,	 // Effect parameters. 
		 DWORD flags		 // Flags. 
	); 
	 */
    [DllImport("Rewired_DirectInput", EntryPoint = "DirectInputEffect_SetParameters", CallingConvention = CallingConvention.StdCall)]
    private static unsafe extern Int32 DirectInputEffect_SetParameters(void* self, void* p0, Int32 p1);
    /*
	 HRESULT IDirectInputEffect::Start (
	     DWORD iterations,	// Number of times to play the effect. 
	     DWORD flags 		// Flags. 
	); 
	 */
    [DllImport("Rewired_DirectInput", EntryPoint = "DirectInputEffect_Start", CallingConvention = CallingConvention.StdCall)]
    private static extern unsafe Int32 DirectInputEffect_Start(void* self, Int32 p0, Int32 p1);
    /*
	 HRESULT IDirectInputEffect::Stop (
	     VOID
	); 
	 */
    [DllImport("Rewired_DirectInput", EntryPoint = "DirectInputEffect_Stop", CallingConvention = CallingConvention.StdCall)]
    private static extern unsafe Int32 DirectInputEffect_Stop(void* self);
    /*
	 HRESULT IDirectInputEffect::GetEffectStatus (
	     DWORD* pdwFlags	// Receives flags for the status. 
	); 
	 */
    [DllImport("Rewired_DirectInput", EntryPoint = "DirectInputEffect_GetEffectStatus", CallingConvention = CallingConvention.StdCall)]
    private static unsafe extern Int32 DirectInputEffect_GetEffectStatus(void* self, void* p0);
    /*
	 HRESULT IDirectInputEffect::Download (
	     VOID
	); 
	 */
    [DllImport("Rewired_DirectInput", EntryPoint = "DirectInputEffect_Download", CallingConvention = CallingConvention.StdCall)]
    private static extern unsafe Int32 DirectInputEffect_Download(void* self);
    /*
	 HRESULT IDirectInputEffect::Unload (
	     VOID
	); 
	 */
    [DllImport("Rewired_DirectInput", EntryPoint = "DirectInputEffect_Unload", CallingConvention = CallingConvention.StdCall)]
    private static extern unsafe Int32 DirectInputEffect_Unload(void* self);
    /*
	 HRESULT IDirectInputEffect::Escape (
	     LPDIEFFESCAPE peff	// Pointer to a DIEFFESCAPE structure. 
	); 
	 */
    [DllImport("Rewired_DirectInput", EntryPoint = "DirectInputEffect_Escape", CallingConvention = CallingConvention.StdCall)]
    private static unsafe extern Int32 DirectInputEffect_Escape(void* self, void* p0);
    /*
	 HRESULT IDirectInputEffect::Release (
	     VOID
	); 
	 */
    [DllImport("Rewired_DirectInput", EntryPoint = "DirectInputEffect_Release", CallingConvention = CallingConvention.StdCall)]
    private static extern unsafe void DirectInputEffect_Release(void* self);
    /*
     HRESULT IDirectInputEffect::Initialize (
         HINSTANCE hinst,   // Application instance handle 
         DWORD dwVersion,   // Application DirectInput version 
         REFGUID rguid      // GUID associated with the effect object 
    );
     */
    [DllImport("Rewired_DirectInput", EntryPoint = "DirectInputEffect_Initialize", CallingConvention = CallingConvention.StdCall)]
    private static extern unsafe Int32 DirectInputEffect_Initialize(void* self, void* p0, Int32 p1, void* p2);
    #endregion

    /// <summary>
    /// Does not call a base constructor with a pointer; the device's CreateEffect receives this
    /// instance so the native effect is created for it.
    /// </summary>
    public DirectInputEffect(IDirectInputDevice device, Guid effectGuid, EffectParameters parameters) {
        device.CreateEffect(effectGuid, parameters, this, null);
    }

    public DirectInputEffect(IntPtr nativePointer) : base(nativePointer) {
    }

    public static DirectInputEffect FromHandle(IntPtr nativePointer) {
        // A zero pointer yields null rather than a wrapper around nothing, so callers must check
        // the result.
        if (nativePointer == IntPtr.Zero) return null;
        return new DirectInputEffect(nativePointer);
    }

    #region Methods
    /// <summary>
    /// Both buffers must be non-null and hold at least one element, because &amp;buffer[0] is taken
    /// to pin them. The return value is the output byte count after the native call.
    /// </summary>
    public int SendEscape(int escapeCode, byte[] inBuffer, byte[] outBuffer) {
        EffectEscape esc = new EffectEscape();
        unsafe {
            // The arrays stay pinned only inside this block, which also covers ExecuteEscape, so
            // the native side never sees moved memory.
            fixed (void* inPtr = &inBuffer[0], outPtr = &outBuffer[0]) {
                // The native escape structure carries its own size, so dwSize must match the
                // managed layout.
                esc.dwSize = sizeof(EffectEscape);
                esc.dwCommand = escapeCode;
                esc.lpvInBuffer = new IntPtr(inPtr);
                esc.cbInBuffer = inBuffer.Length;
                esc.lpvOutBuffer = new IntPtr(outPtr);
                esc.cbOutBuffer = outBuffer.Length;

                ExecuteEscape(ref esc);
                // cbOutBuffer is read after the call rather than taken from outBuffer.Length, so
                // it reflects what the native side wrote back; for example, it may be 4 for an
                // 8-byte buffer.
                return esc.cbOutBuffer;
            }
        }
    }

    public EffectParameters GetParameters() {
        return ReadParameters(EffectParameterFlags.All);
    }

    public void SetParameters(EffectParameters effectParameters) {
        UpdateParameters(effectParameters, EffectParameterFlags.All);
    }

    public void Start() {
        // Passes -1, which the native DWORD receives as 0xFFFFFFFF, the DirectInput INFINITE
        // repeat count.
        StartIterations(-1);
    }

    public void StartWithFlags(SessionFlags flags) {
        StartEffect(-1, flags);
    }

    public void StartIterations(int iterations) {
        StartEffect(iterations, SessionFlags.None);
    }

    public unsafe void Download() {
        HResult.FromCode(DirectInputEffect_Download(base.ptr)).ThrowIfFailed();
    }

    public unsafe void Unload() {
        HResult.FromCode(DirectInputEffect_Unload(base.ptr)).ThrowIfFailed();
    }
    #endregion

    #region Property Accessors, Native Wrappers and Helper Methods
    internal unsafe void Initialize(IntPtr hinstance, int version, Guid effectGuid) {
        // effectGuid is a by-value parameter held on the stack, so its address can be taken
        // without fixed.
        HResult.FromCode(DirectInputEffect_Initialize(base.ptr, (void*)hinstance, version, &effectGuid)).ThrowIfFailed();
    }

    internal unsafe void ReadEffectGuid(out Guid pguid) {
        pguid = new Guid();
        HResult result;
        // The out target may live on the heap, so it is pinned for the native write; the result is
        // checked after the pin ends.
        fixed (void* p0p = &pguid) {
            result = HResult.FromCode(DirectInputEffect_GetEffectGuid(base.ptr, p0p));
        }
        result.ThrowIfFailed();
    }

    public unsafe EffectParameters ReadParameters(EffectParameterFlags flags) {
        var p0 = EffectParameters.Create();
        // p0 is a local struct whose address is passed directly; Create prepares it before the
        // native call fills it.
        HResult result = HResult.FromCode(DirectInputEffect_GetParameters(base.ptr, &p0, (int)flags));
        var __retVal = new EffectParameters();
        // The struct is copied into the managed object before the result check, so conversion runs
        // even when the call failed and the exception follows.
        __retVal.SetFromStructure(ref p0);
        result.ThrowIfFailed();
        return __retVal;
    }

    public unsafe void UpdateParameters(EffectParameters p0, EffectParameterFlags p1) {
        var __p0 = EffectParameters.Create();
        // InitializeStruct may allocate native memory that FreeStructure must release; they are
        // called as a pair around the native call.
        p0.InitializeStruct(ref __p0);
        HResult result = HResult.FromCode(DirectInputEffect_SetParameters(base.ptr, &__p0, (int)p1));
        // Freeing happens before ThrowIfFailed so the structure is released even when
        // SetParameters fails.
        p0.FreeStructure(ref __p0);
        result.ThrowIfFailed();
    }

    /// <summary>
    /// p0 is the iteration count and p1 the session flags, both cast to the native DWORD arguments.
    /// </summary>
    public unsafe void StartEffect(Int32 p0, SessionFlags p1) {
        HResult.FromCode(DirectInputEffect_Start(base.ptr, p0, (int)p1)).ThrowIfFailed();
    }

    public unsafe void Stop() {
        HResult.FromCode(DirectInputEffect_Stop(base.ptr)).ThrowIfFailed();
    }

    internal unsafe void ReadEffectStatus(out PlaybackFlags p0) {
        HResult result;
        // p0 is pinned for the native write of the status flags; the result is checked after the
        // pin ends.
        fixed (void* p0p = &p0) {
            result = HResult.FromCode(DirectInputEffect_GetEffectStatus(base.ptr, p0p));
        }
        result.ThrowIfFailed();
    }

    internal unsafe void ExecuteEscape(ref EffectEscape p0) {
        HResult result;
        // The caller's struct is pinned for the call, so the native side can update fields such as
        // cbOutBuffer in place.
        fixed (void* p0p = &p0) {
            result = HResult.FromCode(DirectInputEffect_Escape(base.ptr, p0p));
        }
        result.ThrowIfFailed();
    }
    #endregion

    #region Properties
    /// <summary>
    /// Every read queries the native effect again and throws if that query fails; nothing is
    /// cached.
    /// </summary>
    public Guid EffectGuid {
        get {
            Guid pguid;
            ReadEffectGuid(out pguid);
            return pguid;
        }
    }

    /// <summary>
    /// Each read asks the native object for the current playback state, so the value can change
    /// between reads while the effect plays.
    /// </summary>
    public PlaybackFlags Status {
        get {
            PlaybackFlags pdwFlags;
            ReadEffectStatus(out pdwFlags);
            return pdwFlags;
        }
    }
    #endregion
}
