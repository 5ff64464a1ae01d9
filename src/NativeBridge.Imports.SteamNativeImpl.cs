/*
 * Declares platform-invoke bindings to the native steam_api64 library and exposes a few of them
 * through overrides of SteamApiBase. Every extern here is private, so code outside this nested
 * class reaches the library only through the members at the end. Those members are a static probe
 * that reports whether the library can be called at all, and instance overrides that forward the
 * client and controller handles, the running check, the restart check, initialization and callback
 * pumping with no added logic. Each ISteam* import takes the interface pointer as its first
 * argument, an IntPtr the caller must already hold.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

internal partial class NativeBridge
{
    private partial class Imports
    {
        internal partial class SteamNativeImpl : SteamApiBase
        {
            /// <summary>
            /// Returns the native client interface as a native-sized integer. GetSteamClientHandle
            /// passes it through unchanged, and a zero value is not checked anywhere in this class.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamClient")]
            private static extern nint SteamClient();
            /// <summary>
            /// Returns the controller interface the same way. GetSteamControllerHandle forwards it
            /// without any check.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamController")]
            private static extern nint SteamController();
            /// <summary>
            /// The return is marshaled as a single byte (I1) rather than the default four-byte
            /// Boolean, so only one byte is read. IsSteamAvailable also calls this, but only to
            /// find out whether the library and entry point resolve.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_IsSteamRunning")]
            [return: MarshalAs(UnmanagedType.I1)]
            private static extern bool SteamAPI_IsSteamRunning();
            /// <summary>
            /// Takes the numeric app id and is declared void, so any outcome of the native check is
            /// not returned to managed code through this binding.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_RestartAppIfNecessary")]
            private static extern void SteamAPI_RestartAppIfNecessary(uint appId);
            /// <summary>
            /// Declared void, so success or failure of initialization cannot be read from this
            /// call. Init forwards to it directly.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_Init")]
            private static extern void SteamAPI_Init();
            /// <summary>
            /// Takes no arguments, so which callbacks run is decided entirely on the native side.
            /// RunCallbacks is its only caller here.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_RunCallbacks")]
            private static extern void SteamAPI_RunCallbacks();
            /// <summary>
            /// Takes a raw pointer plus an integer id. UnregisterCallback expects the same pointer
            /// value later, so a caller has to keep it to undo the registration.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_RegisterCallback")]
            private static extern void SteamAPI_RegisterCallback(IntPtr callback, int callbackId);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_UnregisterCallback")]
            private static extern void SteamAPI_UnregisterCallback(IntPtr callback);
            /// <summary>
            /// Pipe and user handles are 32-bit unsigned values, the same type that the
            /// ISteamClient getters below take as their pipe and user arguments.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_GetHSteamPipe")]
            private static extern uint SteamAPI_GetHSteamPipe();
            [DllImport("steam_api64", EntryPoint = "SteamAPI_GetHSteamUser")]
            private static extern uint SteamAPI_GetHSteamUser();
            /// <summary>
            /// Takes the client interface as instance and returns a 32-bit pipe handle.
            /// BReleaseSteamPipe takes that pipe back with the same instance.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_CreateSteamPipe")]
            private static extern uint SteamAPI_ISteamClient_CreateSteamPipe(IntPtr instance);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_BReleaseSteamPipe")]
            private static extern bool SteamAPI_ISteamClient_BReleaseSteamPipe(IntPtr instance, uint pipe);
            /// <summary>
            /// Turns a pipe into a user handle. The getters below then take both values, with the
            /// user before the pipe in their argument order.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_ConnectToGlobalUser")]
            private static extern uint SteamAPI_ISteamClient_ConnectToGlobalUser(IntPtr instance, uint pipe);
            /// <summary>
            /// The pipe is passed by reference, so the native side can write a pipe value back into
            /// the caller's variable as well as returning the user handle.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_CreateLocalUser")]
            private static extern uint SteamAPI_ISteamClient_CreateLocalUser(IntPtr instance, ref uint pipe, uint accountType);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_ReleaseUser")]
            private static extern void SteamAPI_ISteamClient_ReleaseUser(IntPtr instance, uint pipe, uint user);
            /// <summary>
            /// Each GetISteam* getter marshals its version string as a null-terminated ANSI string,
            /// the DllImport default. It returns an interface pointer that later ISteam* calls take
            /// as their instance argument.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamUser")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamUser(IntPtr instance, uint user, uint pipe, string version);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamGameServer")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamGameServer(IntPtr instance, uint user, uint pipe, string version);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_SetLocalIPBinding")]
            private static extern void SteamAPI_ISteamClient_SetLocalIPBinding(IntPtr instance, uint ip, char port);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamFriends")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamFriends(IntPtr instance, uint user, uint pipe, string version);
            /// <summary>
            /// Unlike the other ISteamClient getters here, this one takes no user handle, only the
            /// pipe and the version string.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamUtils")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamUtils(IntPtr instance, uint pipe, string version);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamMatchmaking")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamMatchmaking(IntPtr instance, uint user, uint pipe, string version);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamMatchmakingServers")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamMatchmakingServers(IntPtr instance, uint user, uint pipe, string version);
            /// <summary>
            /// The only input that differs from the typed getters is the version string, which
            /// alone selects the interface that comes back.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamGenericInterface")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamGenericInterface(IntPtr instance, uint user, uint pipe, string version);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamUserStats")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamUserStats(IntPtr instance, uint user, uint pipe, string version);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamGameServerStats")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamGameServerStats(IntPtr instance, uint user, uint pipe, string version);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamApps")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamApps(IntPtr instance, uint user, uint pipe, string version);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamNetworking")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamNetworking(IntPtr instance, uint user, uint pipe, string version);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamRemoteStorage")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamRemoteStorage(IntPtr instance, uint user, uint pipe, string version);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamScreenshots")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamScreenshots(IntPtr instance, uint user, uint pipe, string version);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetIPCCallCount")]
            private static extern uint SteamAPI_ISteamClient_GetIPCCallCount(IntPtr instance);
            /// <summary>
            /// The hook is a raw function pointer. If it is produced from a managed delegate, that
            /// delegate must stay referenced for as long as native code may call it, or the garbage
            /// collector may reclaim it.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_SetWarningMessageHook")]
            private static extern void SteamAPI_ISteamClient_SetWarningMessageHook(IntPtr instance, IntPtr hook);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_BShutdownIfAllPipesClosed")]
            private static extern bool SteamAPI_ISteamClient_BShutdownIfAllPipesClosed(IntPtr instance);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamHTTP")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamHTTP(IntPtr instance, uint user, uint pipe, string version);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamController")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamController(IntPtr instance, uint user, uint pipe, string version);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamUGC")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamUGC(IntPtr instance, uint user, uint pipe, string version);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamAppList")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamAppList(IntPtr instance, uint user, uint pipe, string version);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamMusic")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamMusic(IntPtr instance, uint user, uint pipe, string version);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamMusicRemote")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamMusicRemote(IntPtr instance, uint user, uint pipe, string version);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamHTMLSurface")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamHTMLSurface(IntPtr instance, uint user, uint pipe, string version);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamInventory")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamInventory(IntPtr instance, uint user, uint pipe, string version);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamVideo")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamVideo(IntPtr instance, uint user, uint pipe, string version);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamClient_GetISteamParentalSettings")]
            private static extern IntPtr SteamAPI_ISteamClient_GetISteamParentalSettings(IntPtr instance, uint user, uint pipe, string version);
            /// <summary>
            /// Init, Shutdown and RunFrame each take only the controller interface pointer and
            /// return a Boolean.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamController_Init")]
            private static extern bool SteamAPI_ISteamController_Init(IntPtr instance);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamController_Shutdown")]
            private static extern bool SteamAPI_ISteamController_Shutdown(IntPtr instance);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamController_RunFrame")]
            private static extern bool SteamAPI_ISteamController_RunFrame(IntPtr instance);
            /// <summary>
            /// The marshaler passes only the array's address, with no length, so the array has to
            /// be large enough for every handle the library writes. [In, Out] makes the written
            /// values visible in the managed array after the call.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamController_GetConnectedControllers")]
            private static extern int SteamAPI_ISteamController_GetConnectedControllers(IntPtr instance, [In, Out] ulong[] handles);
            /// <summary>
            /// This overload binds the same entry point with a raw pointer, for callers that
            /// allocate and pin the handle buffer themselves.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamController_GetConnectedControllers")]
            private static extern int SteamAPI_ISteamController_GetConnectedControllers(IntPtr instance, IntPtr handles);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamController_ShowBindingPanel")]
            private static extern bool SteamAPI_ISteamController_ShowBindingPanel(IntPtr instance, ulong controller);
            /// <summary>
            /// Action set and action names are sent as ANSI strings. The 64-bit handles they return
            /// are what ActivateActionSet and the Get*ActionData calls take back.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamController_GetActionSetHandle")]
            private static extern ulong SteamAPI_ISteamController_GetActionSetHandle(IntPtr instance, string actionSetName);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamController_ActivateActionSet")]
            private static extern void SteamAPI_ISteamController_ActivateActionSet(IntPtr instance, ulong controller, ulong actionSet);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamController_GetCurrentActionSet")]
            private static extern ulong SteamAPI_ISteamController_GetCurrentActionSet(IntPtr instance, ulong controller);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamController_GetDigitalActionHandle")]
            private static extern ulong SteamAPI_ISteamController_GetDigitalActionHandle(IntPtr instance, string actionName);
            /// <summary>
            /// Returns the NativeQueryResult struct by value, so its managed layout must match the
            /// native return type field for field.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamController_GetDigitalActionData")]
            private static extern NativeQueryResult SteamAPI_ISteamController_GetDigitalActionData(IntPtr instance, ulong controller, ulong action);
            /// <summary>
            /// Two overloads share this entry point. The ref uint form passes the address of a
            /// single 32-bit slot, while the overload below passes a NativeHatState array.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamController_GetDigitalActionOrigins")]
            private static extern int SteamAPI_ISteamController_GetDigitalActionOrigins(IntPtr instance, ulong controller, ulong actionSet, ulong action, ref uint origins);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamController_GetDigitalActionOrigins")]
            private static extern int SteamAPI_ISteamController_GetDigitalActionOrigins(IntPtr instance, ulong controller, ulong actionSet, ulong action, NativeHatState[] origins);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamController_GetAnalogActionHandle")]
            private static extern ulong SteamAPI_ISteamController_GetAnalogActionHandle(IntPtr instance, string actionName);
            /// <summary>
            /// Returns NativeDeviceInfo by value, so the same layout rule applies as for
            /// NativeQueryResult above.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamController_GetAnalogActionData")]
            private static extern NativeDeviceInfo SteamAPI_ISteamController_GetAnalogActionData(IntPtr instance, ulong controller, ulong action);
            /// <summary>
            /// Mirrors the digital overload pair: a single ref uint slot here, and a NativeHatState
            /// array in the next declaration.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamController_GetAnalogActionOrigins")]
            private static extern int SteamAPI_ISteamController_GetAnalogActionOrigins(IntPtr instance, ulong controller, ulong actionSet, ulong action, ref uint origins);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamController_GetAnalogActionOrigins")]
            private static extern int SteamAPI_ISteamController_GetAnalogActionOrigins(IntPtr instance, ulong controller, ulong actionSet, ulong action, NativeHatState[] origins);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamController_StopAnalogActionMomentum")]
            private static extern void SteamAPI_ISteamController_StopAnalogActionMomentum(IntPtr instance, ulong controller, ulong action);
            /// <summary>
            /// The pulse duration is a ushort, so it cannot exceed 65535 microseconds, roughly 65.5
            /// milliseconds. Longer values have to be cut down or split by the caller.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamController_TriggerHapticPulse")]
            private static extern void SteamAPI_ISteamController_TriggerHapticPulse(IntPtr instance, ulong controller, uint pad, ushort durationMicroseconds);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_GetHSteamUser")]
            private static extern uint SteamAPI_ISteamUser_GetHSteamUser(IntPtr instance);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_BLoggedOn")]
            private static extern bool SteamAPI_ISteamUser_BLoggedOn(IntPtr instance);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_GetSteamID")]
            private static extern ulong SteamAPI_ISteamUser_GetSteamID(IntPtr instance);
            /// <summary>
            /// authBlob is a caller-owned buffer of at most maxAuthBlob bytes, and it must stay
            /// valid for the duration of the call.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_InitiateGameConnection")]
            private static extern int SteamAPI_ISteamUser_InitiateGameConnection(IntPtr instance, IntPtr authBlob, int maxAuthBlob, ulong gameServerId, uint serverIp, char serverPort, bool secure);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_TerminateGameConnection")]
            private static extern void SteamAPI_ISteamUser_TerminateGameConnection(IntPtr instance, uint serverIp, char serverPort);
            /// <summary>
            /// extraInfo is marshaled as an ANSI string, and gameId is the full 64-bit value.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_TrackAppUsageEvent")]
            private static extern void SteamAPI_ISteamUser_TrackAppUsageEvent(IntPtr instance, ulong gameId, int appUsageEvent, string extraInfo);
            /// <summary>
            /// The StringBuilder is marshaled as an ANSI character buffer. bufferSize tells the
            /// native side how much it may write, so it must not exceed the builder's capacity.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_GetUserDataFolder")]
            private static extern bool SteamAPI_ISteamUser_GetUserDataFolder(IntPtr instance, StringBuilder buffer, int bufferSize);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_StartVoiceRecording")]
            private static extern void SteamAPI_ISteamUser_StartVoiceRecording(IntPtr instance);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_StopVoiceRecording")]
            private static extern void SteamAPI_ISteamUser_StopVoiceRecording(IntPtr instance);
            /// <summary>
            /// Both sizes are passed by reference and written by the callee, so a caller can size
            /// the GetVoice buffers from them before calling it.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_GetAvailableVoice")]
            private static extern uint SteamAPI_ISteamUser_GetAvailableVoice(IntPtr instance, ref uint compressedSize, ref uint uncompressedSize, uint uncompressedSampleRate);
            /// <summary>
            /// Compressed and uncompressed output go to separate caller-owned buffers. Each has its
            /// own capacity and its own ref bytes-written counter, and a Boolean flag sits before
            /// each buffer.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_GetVoice")]
            private static extern uint SteamAPI_ISteamUser_GetVoice(IntPtr instance, bool wantCompressed, IntPtr destBuffer, uint destBufferSize, ref uint bytesWritten, bool wantUncompressed, IntPtr uncompressedDestBuffer, uint uncompressedDestBufferSize, ref uint uncompressedBytesWritten, uint uncompressedSampleRate);
            /// <summary>
            /// Reads compressedSize bytes from one raw buffer and writes into another of
            /// destBufferSize bytes. The number of bytes produced comes back through bytesWritten.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_DecompressVoice")]
            private static extern uint SteamAPI_ISteamUser_DecompressVoice(IntPtr instance, IntPtr compressed, uint compressedSize, IntPtr destBuffer, uint destBufferSize, ref uint bytesWritten, uint sampleRate);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_GetVoiceOptimalSampleRate")]
            private static extern uint SteamAPI_ISteamUser_GetVoiceOptimalSampleRate(IntPtr instance);
            /// <summary>
            /// The ticket is written into a caller buffer of maxTicket bytes, and its real length
            /// is returned through ticketSize. The uint return is the value CancelAuthTicket later
            /// takes.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_GetAuthSessionTicket")]
            private static extern uint SteamAPI_ISteamUser_GetAuthSessionTicket(IntPtr instance, IntPtr ticket, int maxTicket, ref uint ticketSize);
            /// <summary>
            /// Takes a ticket buffer, its length and a 64-bit account id. EndAuthSession takes the
            /// same id to close what this opened.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_BeginAuthSession")]
            private static extern uint SteamAPI_ISteamUser_BeginAuthSession(IntPtr instance, IntPtr authTicket, int authTicketSize, ulong steamId);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_EndAuthSession")]
            private static extern void SteamAPI_ISteamUser_EndAuthSession(IntPtr instance, ulong steamId);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_CancelAuthTicket")]
            private static extern void SteamAPI_ISteamUser_CancelAuthTicket(IntPtr instance, uint authTicket);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_UserHasLicenseForApp")]
            private static extern uint SteamAPI_ISteamUser_UserHasLicenseForApp(IntPtr instance, ulong steamId, uint appId);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_BIsBehindNAT")]
            private static extern bool SteamAPI_ISteamUser_BIsBehindNAT(IntPtr instance);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_AdvertiseGame")]
            private static extern void SteamAPI_ISteamUser_AdvertiseGame(IntPtr instance, ulong gameServerId, uint serverIp, char serverPort);
            /// <summary>
            /// Returns a 64-bit call value of the same type that IsAPICallCompleted and
            /// GetAPICallResult accept. The ticket itself is read afterwards through
            /// GetEncryptedAppTicket into a caller buffer.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_RequestEncryptedAppTicket")]
            private static extern ulong SteamAPI_ISteamUser_RequestEncryptedAppTicket(IntPtr instance, IntPtr dataToInclude, int dataSize);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_GetEncryptedAppTicket")]
            private static extern bool SteamAPI_ISteamUser_GetEncryptedAppTicket(IntPtr instance, IntPtr ticket, int maxTicket, ref uint ticketSize);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_GetGameBadgeLevel")]
            private static extern int SteamAPI_ISteamUser_GetGameBadgeLevel(IntPtr instance, int series, bool foil);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_GetPlayerSteamLevel")]
            private static extern int SteamAPI_ISteamUser_GetPlayerSteamLevel(IntPtr instance);
            /// <summary>
            /// The redirect URL goes out as an ANSI string, and the 64-bit result has the same type
            /// as the other asynchronous call values here.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUser_RequestStoreAuthURL")]
            private static extern ulong SteamAPI_ISteamUser_RequestStoreAuthURL(IntPtr instance, string redirectUrl);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_GetSecondsSinceAppActive")]
            private static extern uint SteamAPI_ISteamUtils_GetSecondsSinceAppActive(IntPtr instance);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_GetSecondsSinceComputerActive")]
            private static extern uint SteamAPI_ISteamUtils_GetSecondsSinceComputerActive(IntPtr instance);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_GetConnectedUniverse")]
            private static extern int SteamAPI_ISteamUtils_GetConnectedUniverse(IntPtr instance);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_GetServerRealTime")]
            private static extern uint SteamAPI_ISteamUtils_GetServerRealTime(IntPtr instance);
            /// <summary>
            /// Returned as a raw pointer, so the marshaler neither copies nor frees the native
            /// text. Callers read it themselves, for example with Marshal.PtrToStringAnsi.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_GetIPCountry")]
            private static extern IntPtr SteamAPI_ISteamUtils_GetIPCountry(IntPtr instance);
            /// <summary>
            /// Width and height come back through ref parameters. At four RGBA bytes per pixel, a
            /// 32 by 32 image needs GetImageRGBA's destBufferSize to be 32 * 32 * 4 = 4096 bytes.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_GetImageSize")]
            private static extern bool SteamAPI_ISteamUtils_GetImageSize(IntPtr instance, int image, ref uint width, ref uint height);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_GetImageRGBA")]
            private static extern bool SteamAPI_ISteamUtils_GetImageRGBA(IntPtr instance, int image, IntPtr destBuffer, int destBufferSize);
            /// <summary>
            /// The port is marshaled explicitly as a 16-bit unsigned value (U2), and both ip and
            /// port are written by the callee.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_GetCSERIPPort")]
            private static extern bool SteamAPI_ISteamUtils_GetCSERIPPort(IntPtr instance, ref uint ip, [MarshalAs(UnmanagedType.U2)] ref char port);
            /// <summary>
            /// Returns a single unsigned byte, so the value lies between 0 and 255.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_GetCurrentBatteryPower")]
            private static extern byte SteamAPI_ISteamUtils_GetCurrentBatteryPower(IntPtr instance);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_GetAppID")]
            private static extern uint SteamAPI_ISteamUtils_GetAppID(IntPtr instance);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_SetOverlayNotificationPosition")]
            private static extern void SteamAPI_ISteamUtils_SetOverlayNotificationPosition(IntPtr instance, uint position);
            /// <summary>
            /// failed is passed by reference and written by the callee alongside the Boolean
            /// return. apiCall is a 64-bit value like those returned by the request functions
            /// above.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_IsAPICallCompleted")]
            private static extern bool SteamAPI_ISteamUtils_IsAPICallCompleted(IntPtr instance, ulong apiCall, ref bool failed);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_GetAPICallFailureReason")]
            private static extern int SteamAPI_ISteamUtils_GetAPICallFailureReason(IntPtr instance, ulong apiCall);
            /// <summary>
            /// callback is a caller-owned buffer of callbackSize bytes, and callbackExpected is an
            /// integer id passed alongside it. failed is written back by reference as in
            /// IsAPICallCompleted.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_GetAPICallResult")]
            private static extern bool SteamAPI_ISteamUtils_GetAPICallResult(IntPtr instance, ulong apiCall, IntPtr callback, int callbackSize, int callbackExpected, ref bool failed);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_GetIPCCallCount")]
            private static extern uint SteamAPI_ISteamUtils_GetIPCCallCount(IntPtr instance);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_SetWarningMessageHook")]
            private static extern void SteamAPI_ISteamUtils_SetWarningMessageHook(IntPtr instance, IntPtr hook);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_IsOverlayEnabled")]
            private static extern bool SteamAPI_ISteamUtils_IsOverlayEnabled(IntPtr instance);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_BOverlayNeedsPresent")]
            private static extern bool SteamAPI_ISteamUtils_BOverlayNeedsPresent(IntPtr instance);
            /// <summary>
            /// The file name is sent as an ANSI string, and the result is a 64-bit asynchronous
            /// call value rather than an immediate answer.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_CheckFileSignature")]
            private static extern ulong SteamAPI_ISteamUtils_CheckFileSignature(IntPtr instance, string fileName);
            /// <summary>
            /// Both the description and the existing text are ANSI strings. charMax is an unsigned
            /// 32-bit limit passed with them.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_ShowGamepadTextInput")]
            private static extern bool SteamAPI_ISteamUtils_ShowGamepadTextInput(IntPtr instance, int inputMode, int lineInputMode, string description, uint charMax, string existingText);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_GetEnteredGamepadTextLength")]
            private static extern uint SteamAPI_ISteamUtils_GetEnteredGamepadTextLength(IntPtr instance);
            /// <summary>
            /// The StringBuilder's capacity must cover maxText. GetEnteredGamepadTextLength gives a
            /// length the caller can size it from before reading.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_GetEnteredGamepadTextInput")]
            private static extern bool SteamAPI_ISteamUtils_GetEnteredGamepadTextInput(IntPtr instance, StringBuilder text, uint maxText);
            /// <summary>
            /// Like GetIPCountry, this returns a raw pointer, so the text is neither copied nor
            /// freed by the marshaler.
            /// </summary>
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_GetSteamUILanguage")]
            private static extern IntPtr SteamAPI_ISteamUtils_GetSteamUILanguage(IntPtr instance);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_IsSteamRunningInVR")]
            private static extern bool SteamAPI_ISteamUtils_IsSteamRunningInVR(IntPtr instance);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_SetOverlayNotificationInset")]
            private static extern void SteamAPI_ISteamUtils_SetOverlayNotificationInset(IntPtr instance, int horizontalInset, int verticalInset);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_IsSteamInBigPictureMode")]
            private static extern bool SteamAPI_ISteamUtils_IsSteamInBigPictureMode(IntPtr instance);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_StartVRDashboard")]
            private static extern void SteamAPI_ISteamUtils_StartVRDashboard(IntPtr instance);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_IsVRHeadsetStreamingEnabled")]
            private static extern bool SteamAPI_ISteamUtils_IsVRHeadsetStreamingEnabled(IntPtr instance);
            [DllImport("steam_api64", EntryPoint = "SteamAPI_ISteamUtils_SetVRHeadsetStreamingEnabled")]
            private static extern void SteamAPI_ISteamUtils_SetVRHeadsetStreamingEnabled(IntPtr instance, bool enabled);
            /// <summary>
            /// Static, so it can be called before any instance exists. It tests only whether the
            /// native library and the SteamAPI_IsSteamRunning entry point can be reached.
            /// </summary>
            public static bool IsSteamAvailable()
            {
                try
                {
                    // The Boolean result is discarded. A true return from this method means only
                    // that the call completed, not that the native side reported itself as
                    // running.
                    SteamAPI_IsSteamRunning();
                    return true;
                }
                catch
                {
                    // Any exception is swallowed and turned into false. This covers the library
                    // file or the entry point failing to load on first call.
                    return false;
                }
            }
            /// <summary>
            /// Unlike IsSteamAvailable, this override and the ones after it have no try/catch, so a
            /// load failure on their first native call reaches the caller as an exception.
            /// </summary>
            public override nint GetSteamClientHandle()
            {
                return SteamClient();
            }
            public override nint GetSteamControllerHandle()
            {
                return SteamController();
            }
            /// <summary>
            /// Returns the single-byte Boolean marshaled from the native call, unchanged.
            /// </summary>
            public override bool IsSteamRunning()
            {
                return SteamAPI_IsSteamRunning();
            }
            /// <summary>
            /// Forwards the app id unchanged. The native call is void, so this override cannot
            /// report an outcome either.
            /// </summary>
            public override void RestartAppIfNecessary(uint appId)
            {
                SteamAPI_RestartAppIfNecessary(appId);
            }
            /// <summary>
            /// The native call returns nothing, so a caller of Init receives no success or failure
            /// value from it.
            /// </summary>
            public override void Init()
            {
                SteamAPI_Init();
            }
            /// <summary>
            /// Does nothing beyond the native call. Callbacks run on whatever thread invokes this
            /// override.
            /// </summary>
            public override void RunCallbacks()
            {
                SteamAPI_RunCallbacks();
            }
        }
    }
}
