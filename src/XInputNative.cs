/// <summary>
/// Declares XInput entry points for keystrokes, vibration, DirectSound device GUIDs, controller
/// state, capabilities, battery data and enabling, once for each DLL name that carries them here.
/// Every call goes through a Core method that reads XInputOverrides.DllVersion and invokes the
/// import bound to that DLL. The version is read on each call and nothing is cached, so changing it
/// redirects the next call. A version with no matching import reaches the default branch, which
/// returns 0 or, for Enable, does nothing. GetStateCore alone consults
/// XInputOverrides.GetStateOverride before any native call.
/// </summary>
internal static class XInputNative {
	/// <summary>
	/// Each import binds lazily: the named DLL is loaded and the entry point resolved on first
	/// call, so a missing DLL or export raises DllNotFoundException or EntryPointNotFoundException
	/// only if a dispatch below actually reaches that import. SuppressUnmanagedCodeSecurity drops
	/// the per-call security stack walk on runtimes that perform one, and StdCall matches the
	/// WINAPI convention of 32-bit processes, while x64 has a single convention.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetKeystroke", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int GetKeystroke_9_1_0(int userIndex, int reserved, void* keystroke);
	[System.Runtime.InteropServices.DllImport("xinput1_1.dll", EntryPoint = "XInputGetKeystroke", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int GetKeystroke_1_1(int userIndex, int reserved, void* keystroke);
	[System.Runtime.InteropServices.DllImport("xinput1_2.dll", EntryPoint = "XInputGetKeystroke", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int GetKeystroke_1_2(int userIndex, int reserved, void* keystroke);
	[System.Runtime.InteropServices.DllImport("xinput1_3.dll", EntryPoint = "XInputGetKeystroke", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int GetKeystroke_1_3(int userIndex, int reserved, void* keystroke);
	[System.Runtime.InteropServices.DllImport("xinput9_1_0.dll", EntryPoint = "XInputSetState", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int SetState_9_1_0(int userIndex, void* vibration);
	[System.Runtime.InteropServices.DllImport("xinput1_1.dll", EntryPoint = "XInputSetState", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int SetState_1_1(int userIndex, void* vibration);
	[System.Runtime.InteropServices.DllImport("xinput1_2.dll", EntryPoint = "XInputSetState", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int SetState_1_2(int userIndex, void* vibration);
	[System.Runtime.InteropServices.DllImport("xinput1_3.dll", EntryPoint = "XInputSetState", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int SetState_1_3(int userIndex, void* vibration);
	/// <summary>
	/// SetState, GetState and GetCapabilities are also declared for xinput1_4.dll, but the
	/// keystroke, DirectSound GUID, battery and enable imports are not, so their Core methods send
	/// Dll1_4 to the default branch.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("xinput1_4.dll", EntryPoint = "XInputSetState", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int SetState_1_4(int userIndex, void* vibration);
	/// <summary>
	/// The native function writes one GUID through each pointer, so the caller supplies two
	/// separate 16-byte buffers.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetDSoundAudioDeviceGuids", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int GetDSoundAudioDeviceGuids_9_1_0(int userIndex, void* renderGuid, void* captureGuid);
	[System.Runtime.InteropServices.DllImport("xinput1_1.dll", EntryPoint = "XInputGetDSoundAudioDeviceGuids", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int GetDSoundAudioDeviceGuids_1_1(int userIndex, void* renderGuid, void* captureGuid);
	[System.Runtime.InteropServices.DllImport("xinput1_2.dll", EntryPoint = "XInputGetDSoundAudioDeviceGuids", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int GetDSoundAudioDeviceGuids_1_2(int userIndex, void* renderGuid, void* captureGuid);
	[System.Runtime.InteropServices.DllImport("xinput1_3.dll", EntryPoint = "XInputGetDSoundAudioDeviceGuids", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int GetDSoundAudioDeviceGuids_1_3(int userIndex, void* renderGuid, void* captureGuid);
	/// <summary>
	/// The runtime passes each void pointer through without marshalling, so the memory it addresses
	/// must be large enough for the struct the native function writes and must stay fixed, on the
	/// stack or pinned, for the whole call.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int GetState_9_1_0(int userIndex, void* state);
	[System.Runtime.InteropServices.DllImport("xinput1_1.dll", EntryPoint = "XInputGetState", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int GetState_1_1(int userIndex, void* state);
	[System.Runtime.InteropServices.DllImport("xinput1_2.dll", EntryPoint = "XInputGetState", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int GetState_1_2(int userIndex, void* state);
	[System.Runtime.InteropServices.DllImport("xinput1_3.dll", EntryPoint = "XInputGetState", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int GetState_1_3(int userIndex, void* state);
	[System.Runtime.InteropServices.DllImport("xinput1_4.dll", EntryPoint = "XInputGetState", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int GetState_1_4(int userIndex, void* state);
	[System.Runtime.InteropServices.DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetCapabilities", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int GetCapabilities_9_1_0(int userIndex, int flags, void* capabilities);
	[System.Runtime.InteropServices.DllImport("xinput1_1.dll", EntryPoint = "XInputGetCapabilities", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int GetCapabilities_1_1(int userIndex, int flags, void* capabilities);
	[System.Runtime.InteropServices.DllImport("xinput1_2.dll", EntryPoint = "XInputGetCapabilities", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int GetCapabilities_1_2(int userIndex, int flags, void* capabilities);
	[System.Runtime.InteropServices.DllImport("xinput1_3.dll", EntryPoint = "XInputGetCapabilities", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int GetCapabilities_1_3(int userIndex, int flags, void* capabilities);
	[System.Runtime.InteropServices.DllImport("xinput1_4.dll", EntryPoint = "XInputGetCapabilities", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int GetCapabilities_1_4(int userIndex, int flags, void* capabilities);
	[System.Runtime.InteropServices.DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetBatteryInformation", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int GetBatteryInformation_9_1_0(int userIndex, int deviceType, void* batteryInformation);
	[System.Runtime.InteropServices.DllImport("xinput1_1.dll", EntryPoint = "XInputGetBatteryInformation", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int GetBatteryInformation_1_1(int userIndex, int deviceType, void* batteryInformation);
	[System.Runtime.InteropServices.DllImport("xinput1_2.dll", EntryPoint = "XInputGetBatteryInformation", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int GetBatteryInformation_1_2(int userIndex, int deviceType, void* batteryInformation);
	[System.Runtime.InteropServices.DllImport("xinput1_3.dll", EntryPoint = "XInputGetBatteryInformation", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern unsafe int GetBatteryInformation_1_3(int userIndex, int deviceType, void* batteryInformation);
	/// <summary>
	/// These imports take RawInputRegistration directly, so the runtime marshals it by its own type
	/// rules into XInputEnable's single argument. They return nothing, so EnableCore has no status
	/// to pass on.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("xinput9_1_0.dll", EntryPoint = "XInputEnable", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern void Enable_9_1_0(RawInputRegistration enable);
	[System.Runtime.InteropServices.DllImport("xinput1_1.dll", EntryPoint = "XInputEnable", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern void Enable_1_1(RawInputRegistration enable);
	[System.Runtime.InteropServices.DllImport("xinput1_2.dll", EntryPoint = "XInputEnable", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern void Enable_1_2(RawInputRegistration enable);
	[System.Runtime.InteropServices.DllImport("xinput1_3.dll", EntryPoint = "XInputEnable", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)][System.Security.SuppressUnmanagedCodeSecurityAttribute]
	private static extern void Enable_1_3(RawInputRegistration enable);
    /// <summary>
    /// Only four DLL variants are declared for this entry point. Dll1_4 and any other value not
    /// listed therefore return 0 without a native call.
    /// </summary>
    private static unsafe int GetKeystrokeCore(int userIndex, int reserved, void* keystroke) {
        // Read fresh on every call with no binding kept, so setting DllVersion between calls
        // switches which DLL the next call loads.
        ProcessPhase version = XInputOverrides.DllVersion;
        switch(version) {
            case ProcessPhase.Dll1_3: return GetKeystroke_1_3(userIndex,reserved,keystroke);
            case ProcessPhase.Dll1_2 : return GetKeystroke_1_2(userIndex,reserved,keystroke);
            case ProcessPhase.Dll1_1: return GetKeystroke_1_1(userIndex,reserved,keystroke);
            case ProcessPhase.Dll9_1_0 : return GetKeystroke_9_1_0(userIndex,reserved,keystroke);
            // 0 equals XInput's ERROR_SUCCESS value, and on this path the keystroke buffer keeps
            // whatever the caller put in it.
            default: return 0;
        }
    }
    /// <summary>
    /// Takes the vibration struct by value and passes the address of that parameter, which lives in
    /// this method's frame. No pinning is needed, and the pointer is valid only until this method
    /// returns. VersionPair must have the layout XInputSetState reads.
    /// </summary>
    public static unsafe int SetState(int userIndex, VersionPair vibration) {
       return SetStateCore(userIndex, &vibration);
    }
    /// <summary>
    /// Five DLL variants have an import here, so only a DllVersion outside them returns 0 without a
    /// native call.
    /// </summary>
    private static unsafe int SetStateCore(int userIndex, void* vibration) {
        ProcessPhase version = XInputOverrides.DllVersion;
        switch(version) {
            case ProcessPhase.Dll1_4:return SetState_1_4(userIndex,vibration);
            case ProcessPhase.Dll1_3:return SetState_1_3(userIndex,vibration);
            case ProcessPhase.Dll1_2:return SetState_1_2(userIndex,vibration);
            case ProcessPhase.Dll1_1:return SetState_1_1(userIndex,vibration);
            case ProcessPhase.Dll9_1_0 :return SetState_9_1_0(userIndex,vibration);
            default: return 0;
        }
    }
    /// <summary>
    /// Follows the four-DLL dispatch of GetKeystrokeCore: Dll1_4 and unlisted values return 0 and
    /// leave both GUID buffers unwritten.
    /// </summary>
    private static unsafe int GetDSoundAudioDeviceGuidsCore(int userIndex, void* renderGuid, void* captureGuid) {
        ProcessPhase version = XInputOverrides.DllVersion;
        switch(version) {
            case ProcessPhase.Dll1_3: return GetDSoundAudioDeviceGuids_1_3(userIndex,renderGuid,captureGuid);
            case ProcessPhase.Dll1_2 : return GetDSoundAudioDeviceGuids_1_2(userIndex,renderGuid,captureGuid);
            case ProcessPhase.Dll1_1: return GetDSoundAudioDeviceGuids_1_1(userIndex,renderGuid,captureGuid);
            case ProcessPhase.Dll9_1_0 : return GetDSoundAudioDeviceGuids_9_1_0(userIndex,renderGuid,captureGuid);
            default: return 0;
        }
    }
    /// <summary>
    /// Both conditions must hold for the override to run, so enabling it while the delegate is null
    /// still falls through to the native dispatch. Both fields are read on every call, so toggling
    /// them takes effect on the next call.
    /// </summary>
    private static unsafe int GetStateCore(int userIndex, void* state) {
        // The delegate receives the same userIndex and raw pointer, and its return value is passed
        // back unchanged. DllVersion is not consulted and no DLL is loaded on this path.
        if(XInputOverrides.GetStateOverrideEnabled && XInputOverrides.GetStateOverride != null) return XInputOverrides.GetStateOverride(userIndex,state);
        ProcessPhase version = XInputOverrides.DllVersion;
        switch(version) {
            case ProcessPhase.Dll1_4:return GetState_1_4(userIndex,state);
            case ProcessPhase.Dll1_3:return GetState_1_3(userIndex,state);
            case ProcessPhase.Dll1_2:return GetState_1_2(userIndex,state);
            case ProcessPhase.Dll1_1:return GetState_1_1(userIndex,state);
            case ProcessPhase.Dll9_1_0 :return GetState_9_1_0(userIndex,state);
            default: return 0;
        }
    }
    /// <summary>
    /// flags is forwarded unchanged. All five variants have an import, so only an unlisted
    /// DllVersion yields 0 and leaves the capabilities buffer untouched.
    /// </summary>
    private static unsafe int GetCapabilitiesCore(int userIndex, int flags, void* capabilities) {
        ProcessPhase version = XInputOverrides.DllVersion;
        switch(version) {
            case ProcessPhase.Dll1_4:return GetCapabilities_1_4(userIndex,flags,capabilities);
            case ProcessPhase.Dll1_3:return GetCapabilities_1_3(userIndex,flags,capabilities);
            case ProcessPhase.Dll1_2:return GetCapabilities_1_2(userIndex,flags,capabilities);
            case ProcessPhase.Dll1_1:return GetCapabilities_1_1(userIndex,flags,capabilities);
            case ProcessPhase.Dll9_1_0 :return GetCapabilities_9_1_0(userIndex,flags,capabilities);
            default: return 0;
        }
    }
    /// <summary>
    /// Battery queries follow the four-DLL pattern: Dll1_4 and unlisted values return 0 without a
    /// native call, and deviceType is passed through with no range check here.
    /// </summary>
    private static unsafe int GetBatteryInformationCore(int userIndex, int deviceType, void* batteryInformation) {
        ProcessPhase version = XInputOverrides.DllVersion;
        switch(version) {
            case ProcessPhase.Dll1_3: return GetBatteryInformation_1_3(userIndex,deviceType,batteryInformation);
            case ProcessPhase.Dll1_2 : return GetBatteryInformation_1_2(userIndex,deviceType,batteryInformation);
            case ProcessPhase.Dll1_1: return GetBatteryInformation_1_1(userIndex,deviceType,batteryInformation);
            case ProcessPhase.Dll9_1_0 : return GetBatteryInformation_9_1_0(userIndex,deviceType,batteryInformation);
            default: return 0;
        }
    }
    /// <summary>
    /// Forwards the argument to EnableCore. There is no result, so when the selected version has no
    /// XInputEnable import the call is silently a no-op.
    /// </summary>
    public static void Enable(RawInputRegistration enable) {
         EnableCore(enable);
    }
    private static void EnableCore(RawInputRegistration enable) {
        ProcessPhase version = XInputOverrides.DllVersion;
        switch(version) {
            // Listing default first does not change matching, because C# switch labels are matched
            // regardless of their order. It runs only when DllVersion is none of the four listed
            // values, which includes Dll1_4.
            default: break;
            case ProcessPhase.Dll1_3 : Enable_1_3(enable);break;
            case ProcessPhase.Dll1_2: Enable_1_2(enable);break;
            case ProcessPhase.Dll1_1 : Enable_1_1(enable);break;
            case ProcessPhase.Dll9_1_0 : Enable_9_1_0(enable); break;
        }
    }
}
