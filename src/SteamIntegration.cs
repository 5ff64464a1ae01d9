/*
 * Wraps the Steam native API for controller input. A nested loader picks a 32- or 64-bit binding
 * behind one abstract API. TryInitialize then checks that Steam is running, calls
 * RestartAppIfNeeded and starts the client, and UpdateInput ticks the registered value watchers.
 * LoadInputHandles separately fetches the user, utils and input interfaces and pins a fixed handle
 * buffer whose address is passed to the native controller query. ContainsActionHandle and
 * GetInputActionMaps refresh that buffer on every call, and a change in the connected set retries
 * the action-handle lookup until at least one handle resolves. All state is static and shared by
 * these paths, and errors are swallowed and surface only as boolean results or unset fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

internal partial class SteamIntegration
{
    #region Static
    /// <summary>
    /// Cached result of the native running check. Only a true result sticks, so a false answer is
    /// queried again on the next read.
    /// </summary>
    private static bool steamRunning;
    /// <summary>
    /// Set only after SteamClient.Init succeeds in TryInitialize. It gates UpdateInput, Shutdown
    /// and the lazy initialization in IsReady.
    /// </summary>
    private static bool initialized;
    private static SteamUserHandle steamUser;
    private static SteamUtilsHandle steamUtils;
    private static ISteamInput steamInput;
    /// <summary>
    /// Buffer whose pinned address is handed to the native controller query. LoadInputHandles
    /// allocates it with 16 slots, and only the first controllerCount entries are meaningful.
    /// </summary>
    private static ulong[] controllerHandles;
    /// <summary>
    /// Snapshot of controllerHandles taken at the start of each RefreshControllers call, used to
    /// detect a change in the connected set.
    /// </summary>
    private static ulong[] previousControllerHandles;
    /// <summary>
    /// Keeps controllerHandles at a fixed address so its pointer can be passed to native code.
    /// Shutdown frees it.
    /// </summary>
    private static GCHandle controllerHandlesPin;
    /// <summary>
    /// Number of valid entries in controllerHandles from the last refresh. It starts at 0, so the
    /// first refresh copies nothing into the previous snapshot.
    /// </summary>
    private static int controllerCount;
    /// <summary>
    /// Once true, LoadActionHandles returns immediately. It only becomes true when at least one
    /// handle lookup returns non-zero.
    /// </summary>
    private static bool actionHandlesLoaded;
    /// <summary>
    /// Sticky failure flag. After the native running check throws once, IsSteamRunning reports
    /// false for the rest of the process without calling native code again.
    /// </summary>
    private static bool steamCheckFailed;
    /// <summary>
    /// Created in TryInitialize and registered as the only entry of unityNullWatchers.
    /// </summary>
    private static ValueWatcher<bool> steamWatcher;

    /// <summary>
    /// Runs TryInitialize lazily on first read, so reading this property may load the native
    /// binding and start the client.
    /// </summary>
    public static bool IsReady
    {
        get
        {
            if (!initialized && !TryInitialize()) return false;
            return IsSteamRunning;
        }
    }

    public static bool IsInitialized
    {
        get
        {
            return initialized;
        }
    }

    /// <summary>
    /// Null until LoadInputHandles obtains an input interface whose native pointer is non-zero.
    /// </summary>
    internal static ISteamInput Input
    {
        get
        {
            return steamInput;
        }
    }

    #endregion

    #region Private

    private static bool IsSteamRunning
    {
        get
        {
            if (steamCheckFailed) return false;
            if (steamRunning) return true;
            // Only reached while no check has yet succeeded or failed. Any exception from the
            // native call is swallowed and turns into a permanent false through steamCheckFailed.
            try
            {
                steamRunning = NativeLoader.nativeApi.IsRunning();
            }
            catch
            {
                steamCheckFailed = true;
            }
            return steamRunning;
        }
    }

    #endregion

    #region Public

    /// <summary>
    /// Runs the startup steps in a fixed order, and each failure throws to the shared catch. The
    /// native binding must load before IsSteamRunning can call it, Steam must be running before
    /// RestartAppIfNeeded, and SteamClient.Init must succeed before initialized is set. Once
    /// initialized, later calls just report IsSteamRunning. On failure initialized stays false, so
    /// the next call starts again from the top.
    /// </summary>
    public static bool TryInitialize()
    {
        if (initialized) return IsSteamRunning;
        try
        {
            if (!NativeLoader.TryLoad())
            {
                throw new Exception("Steam handler could not be initialized");
            }

            if (!IsSteamRunning)
            {
                throw new Exception("Steam is not running");
            }

            NativeLoader.nativeApi.RestartAppIfNeeded();

            if (!SteamClient.Init())
            {
                throw new Exception("SteamAPI.Init() failed.");
            }

            initialized = true;

            // Replaces the empty watcher array with one holding steamWatcher, which UpdateInput
            // then ticks on each call.
            unityNullWatchers = new System.Collections.Generic.List<Rewired.Utils.Classes.Utility.ValueWatcher>()
            {
                steamWatcher = new ValueWatcher<bool>(false, () => steamWatcher.value, true)
            }.ToArray();

            return true;
        }
        catch (Exception)
        {
            // Clearing the cache makes IsSteamRunning query the native API again next time, unless
            // steamCheckFailed is already set.
            steamRunning = false;
            return false;
        }
    }

    /// <summary>
    /// Does nothing until initialization has succeeded and Steam reports running. Otherwise it
    /// updates every registered watcher in array order.
    /// </summary>
    public static void UpdateInput(Rewired.UpdateLoopType updateLoopType)
    {
        if (!initialized || !IsSteamRunning) return;
        for (int i = 0; i < unityNullWatchers.Length; i++) unityNullWatchers[i].Update();
    }

    /// <summary>
    /// Shuts down the input interface and releases the pin on controllerHandles. Both steps are
    /// skipped when LoadInputHandles never stored an input interface, and any exception is
    /// discarded.
    /// </summary>
    public static void Shutdown()
    {
        if (!initialized) return;

        try
        {
            if (steamInput != null)
            {
                steamInput.Shutdown();
                controllerHandlesPin.Free();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Refreshes the connected-controller list first, then searches the first controllerCount
    /// controller handles for an exact match. It requires LoadInputHandles to have set steamInput
    /// and the pinned buffer, because RefreshControllers dereferences both.
    /// </summary>
    public static bool ContainsActionHandle(ulong handle)
    {
        RefreshControllers();
        for (int i = 0; i < controllerCount; i++)
        {
            if (controllerHandles[i] == handle) return true;
        }
        return false;
    }

    /// <summary>
    /// Builds one InputActionMap per connected controller handle, in the order the native query
    /// returned them. It returns a new empty list when no controller is connected, and it has the
    /// same precondition as ContainsActionHandle.
    /// </summary>
    public static System.Collections.Generic.List<InputActionMap> GetInputActionMaps()
    {
        RefreshControllers();
        if (controllerCount == 0) return new System.Collections.Generic.List<InputActionMap>();
        System.Collections.Generic.List<InputActionMap> retVal = new System.Collections.Generic.List<InputActionMap>(controllerCount);
        for (int i = 0; i < controllerCount; i++)
        {
            retVal.Add(new InputActionMap(controllerHandles[i]));
        }
        return retVal;
    }

    #endregion

    #region Private

    /// <summary>
    /// Saves the current handles as the previous set before the native call overwrites the pinned
    /// buffer, then compares counts and entries. Example: previous [A, B] and now [A, C] gives
    /// equal counts but a different second entry, so LoadActionHandles runs. That call returns at
    /// once if handles are already loaded, so this only retries a lookup that found nothing.
    /// </summary>
    private static void RefreshControllers()
    {
        // Captured before controllerCount is overwritten by the query below, so HandlesChanged can
        // compare old and new counts.
        int len = controllerCount;
        for (int i = 0; i < controllerCount; i++)
        {
            previousControllerHandles[i] = controllerHandles[i];
        }

        // The native query receives the pinned buffer address and returns the new controller
        // count.
        controllerCount = steamInput.GetConnectedControllers(controllerHandlesPin.AddrOfPinnedObject());
        if (HandlesChanged(controllerCount, len, controllerHandles, previousControllerHandles))
        {
            LoadActionHandles();
        }
    }

    /// <summary>
    /// Acquires the user, utils and input interfaces in that order. The first one that is null or
    /// has a zero native pointer aborts the rest silently, leaving later fields unset. It then
    /// initializes input, runs one frame, allocates and pins the 16-slot buffers, and attempts the
    /// first action-handle lookup.
    /// </summary>
    public static void LoadInputHandles()
    {
        try
        {
            steamUser = SteamClient.User;
            if (steamUser == null || steamUser.GetNativePointer() == IntPtr.Zero) throw new Exception();

            steamUtils = SteamClient.Utils;
            if (steamUtils == null || steamUtils.GetNativePointer() == IntPtr.Zero) throw new Exception();

            steamInput = SteamClient.InputInterface;
            if (steamInput == null || steamInput.GetNativePointer() == IntPtr.Zero) throw new Exception();

            steamInput.Init();
            steamInput.RunFrame();

            controllerHandles = new ulong[16];
            // Pinned so that AddrOfPinnedObject stays valid across calls. The pin is held until
            // Shutdown frees it.
            controllerHandlesPin = GCHandle.Alloc(controllerHandles, GCHandleType.Pinned);
            previousControllerHandles = new ulong[16];

            LoadActionHandles();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A count change alone counts as a change. With equal counts only the first count entries are
    /// compared, so leftover data past count is ignored. Example: count 2 and previousCount 3
    /// returns true without reading the arrays.
    /// </summary>
    private static bool HandlesChanged(int count, int previousCount, ulong[] handles, ulong[] previousHandles)
    {
        if (previousCount != count) return true;
        for (int i = 0; i < count; i++)
        {
            if (handles[i] != previousHandles[i]) return true;
        }
        return false;
    }

    /// <summary>
    /// Resolves two action set names and the analog and digital action names to native handles, and
    /// passes each name-to-handle dictionary to InputActionMap. Zero handles are treated as not
    /// found and left out, and the ContainsKey checks skip repeated names. Exceptions are swallowed
    /// before actionHandlesLoaded is set, so a later controller change can retry.
    /// </summary>
    private static void LoadActionHandles()
    {
        if (actionHandlesLoaded) return;
        if (steamInput == null) return;
        try
        {
            string[] inGameActionSetNames = new string[] {
                "InGameControls",
                 "MenuControls"
            };
            Dictionary<string, ulong> inGameKeyValues = new Dictionary<string, ulong>();

            for (int i = 0; i < inGameActionSetNames.Length; i++)
            {
                ulong val = steamInput.GetActionSetHandle(inGameActionSetNames[i]);
                if (val != 0 && !inGameKeyValues.ContainsKey(inGameActionSetNames[i])) inGameKeyValues.Add(inGameActionSetNames[i], val);
            }
            InputActionMap.SetActionSetHandles(inGameKeyValues);

            string[] inGameAnalogActionNames = new string[] { "Move", "Camera", "Throttle" };
            string[] inGameDigitalActionNames = new string[] { "fire", "Jump", "pause_menu",
                "menu_up", "menu_down", "menu_left", "menu_right", "menu_select", "menu_cancel" };

            Dictionary<string, ulong> inGameAnalogKeyValues = new Dictionary<string, ulong>();
            for (int i = 0; i < inGameAnalogActionNames.Length; i++)
            {
                ulong val = steamInput.GetActionHandle(inGameAnalogActionNames[i]);
                if (val != 0 && !inGameAnalogKeyValues.ContainsKey(inGameAnalogActionNames[i])) inGameAnalogKeyValues.Add(inGameAnalogActionNames[i], val);
            }
            InputActionMap.SetAnalogActionHandles(inGameAnalogKeyValues);

            Dictionary<string, ulong> inGameDigitalKeyValues = new Dictionary<string, ulong>();
            for (int i = 0; i < inGameDigitalActionNames.Length; i++)
            {
                ulong val = steamInput.GetActionHandle(inGameDigitalActionNames[i]);
                if (val != 0 && !inGameDigitalKeyValues.ContainsKey(inGameDigitalActionNames[i])) inGameDigitalKeyValues.Add(inGameDigitalActionNames[i], val);
            }
            InputActionMap.SetDigitalActionHandles(inGameDigitalKeyValues);

            // Marked loaded if any single lookup succeeded, even when the others returned zero.
            // For example, if only Move resolves, all further retries still end.
            actionHandlesLoaded = inGameKeyValues.Count > 0 || inGameAnalogKeyValues.Count > 0 || inGameDigitalKeyValues.Count > 0;
        }
        catch
        {
        }
    }

    #endregion

    /// <summary>
    /// Starts empty and is replaced by the steamWatcher array when TryInitialize succeeds.
    /// </summary>
    private static ValueWatcher[] unityNullWatchers = new ValueWatcher[0];

    /// <summary>
    /// Selects and constructs the native API binding once. The loaded flag caches success, so later
    /// TryLoad calls return true without rebuilding nativeApi.
    /// </summary>
    private static class NativeLoader
    {
        public static SteamNativeApi nativeApi;
        private static bool loaded;

        public static bool TryLoad()
        {
            if (loaded) return true;
            // The 64-bit binding is used only when the process is 64-bit and that binding reports
            // itself available. Otherwise the 32-bit binding is checked, and if it is also
            // unavailable TryLoad returns false without touching nativeApi. Example: a 64-bit
            // process whose 64-bit binding is unavailable falls through to the 32-bit check.
            bool use64Bit = Rewired.Utils.SystemInfo.is64Bit && CanLoad64Bit();
            if (!use64Bit) if (!CanLoad32Bit()) return false;
            try
            {
                // An exception from construction leaves loaded false, so TryLoad reports failure
                // and a later call tries again.
                if (use64Bit) Load64Bit(); else Load32Bit();
                loaded = true;
            }
            catch
            {
                // Couldn't init
            }
            return loaded;
        }

        private static bool CanLoad32Bit()
        {
            return Is32BitAvailable();
        }

        private static bool Is32BitAvailable()
        {
            return (SteamIntegration.SteamApiLibrary.IsAvailable());
        }

        private static bool CanLoad64Bit()
        {
            return Is64BitAvailable();
        }

        private static bool Is64BitAvailable()
        {
            return (SteamIntegration.SixtyFourBitLoader.IsAvailable());
        }

        private static void Load32Bit()
        {
            Create32BitApi();
        }
        private static void Create32BitApi()
        {
            nativeApi = new SteamIntegration.SteamApiLibrary.ThirtyTwoBitNativeApi();
        }

        private static void Load64Bit()
        {
            Create64BitApi();
        }

        private static void Create64BitApi()
        {
            nativeApi = new SteamIntegration.SixtyFourBitLoader.SixtyFourBitNativeApi();
        }
    }

    /// <summary>
    /// Abstract surface over native functions, implemented once per bitness and held in
    /// NativeLoader.nativeApi. Within this file only IsRunning and RestartAppIfNeeded are called on
    /// it, both from the startup path.
    /// </summary>
    private abstract class SteamNativeApi
    {
        public abstract IntPtr GetFirstHandle();
        public abstract IntPtr GetSecondHandle();
        public abstract bool IsRunning();
        public abstract void SetWarningLevel(uint p0);
        public abstract void RestartAppIfNeeded();
        public abstract void RunCallbacks();
        public abstract void SetNotificationPosition(IntPtr p0, int p1);
        public abstract void ReleaseHandle(IntPtr p0);
        public abstract uint GetAppId();
        public abstract uint GetUserId();
        public abstract uint GetHandleFlags(IntPtr p0);
        public abstract bool HasFlag(IntPtr p0, uint p1);
        public abstract uint GetValueForKey(IntPtr p0, uint p1);

        public abstract uint ReadData(IntPtr p0, ref uint p1, uint p2);
        public abstract void WriteData(IntPtr p0, uint p1, uint p2);
        public abstract IntPtr SetIconPath(
            IntPtr p0,
            uint p1,
            uint p2,
            string p3);
        public abstract IntPtr GetStringValue(
            IntPtr p0,
            uint p1,
            uint p2,
            string p3
            );
        public abstract void SetCharValue(IntPtr p0, uint p1, char p2);
        public abstract IntPtr SetFontName(
            IntPtr p0,
            uint p1,
            uint p2,
            string p3);
        public abstract IntPtr SetLocale(IntPtr p0, uint p1, string p2);
        public abstract IntPtr SetPrefix(
            IntPtr p0,
            uint p1,
            uint p2,
            string p3);
        public abstract IntPtr SetSuffix(
            IntPtr p0,
            uint p1,
            uint p2,
            string p3);
        public abstract IntPtr SetCaption(
            IntPtr p0,
            uint p1,
            uint p2,
            string p3);

        public abstract IntPtr SetHint(
            IntPtr p0,
            uint p1,
            uint p2,
            string p3);

        public abstract IntPtr SetCommand(
            IntPtr p0,
            uint p1,
            uint p2,
            string p3);

        public abstract IntPtr SetUrl(
            IntPtr p0,
            uint p1,
            uint p2,
            string p3);

        public abstract IntPtr SetSource(
            IntPtr p0,
            uint p1,
            uint p2,
            string p3);

        public abstract IntPtr SetTitle(
            IntPtr p0,
            uint p1,
            uint p2,
            string p3);

        public abstract IntPtr SetSubtitle(
            IntPtr p0,
            uint p1,
            uint p2,
            string p3);

        public abstract uint GetCount(IntPtr p0);
        public abstract void CopyHandle(
            IntPtr p0,
            IntPtr p1);
        public abstract bool IsValidHandle(IntPtr p0);

        public abstract IntPtr SetLaunchArgs(
            IntPtr p0,
            uint p1,
            uint p2,
            string p3);

        public abstract IntPtr SetWorkshopItem(
            IntPtr p0,
            uint p1,
            uint p2,
            string p3);

        public abstract IntPtr SetProfileName(
            IntPtr p0,
            uint p1,
            uint p2,
            string p3);

        public abstract IntPtr SetDeveloperName(
            IntPtr p0,
            uint p1,
            uint p2,
            string p3);

        public abstract IntPtr SetMetadata(
            IntPtr p0,
            uint p1,
            uint p2,
            string p3);

        public abstract IntPtr SetGameTag(
            IntPtr p0,
            uint p1,
            uint p2,
            string p3);

        public abstract IntPtr SetDisplayName(
            IntPtr p0,
            uint p1,
            uint p2,
            string p3);

        public abstract IntPtr SetDescription(
            IntPtr p0,
            uint p1,
            uint p2,
            string p3);

        public abstract IntPtr SetCategory(
            IntPtr p0,
            uint p1,
            uint p2,
            string p3);

        public abstract IntPtr SetGenre(
            IntPtr p0,
            uint p1,
            uint p2,
            string p3);

        public abstract bool IsOverlayEnabled(IntPtr p0);
        public abstract bool IsSubscribed(IntPtr p0);
        public abstract bool IsInstalled(IntPtr p0);
        public abstract int GetHandles(IntPtr p0, ulong[] p1);
        public abstract int GetHandles(IntPtr p0, IntPtr p1);
        public abstract bool HasHandle(IntPtr p0, ulong p1);
        public abstract ulong GetActionSetHandle(IntPtr p0, string p1);
        public abstract void SetVibration(IntPtr p0, ulong p1, ulong p2);
        public abstract ulong GetDigitalHandle(IntPtr p0, ulong p1);
        public abstract ulong GetActionHandle(IntPtr p0, string p1);
        public abstract BoolPair GetDigitalActionData(IntPtr p0, ulong p1, ulong p2);
        public abstract int GetActionOrigins(IntPtr p0, ulong p1, ulong p2, ulong p3, ref uint p4);
        public abstract int GetActionOrigins(IntPtr p0, ulong p1, ulong p2, ulong p3, InputEventData2[] p4);
        public abstract ulong GetAnalogActionHandle(IntPtr p0, string p1);
        public abstract JoystickSample GetAnalogActionData(IntPtr p0, ulong p1, ulong p2);
        public abstract int GetGlyphPath(IntPtr p0, ulong p1, ulong p2, ulong p3, ref uint p4);
        public abstract int GetGlyphPath(IntPtr p0, ulong p1, ulong p2, ulong p3, InputEventData2[] p4);
        public abstract void ActivateActionSet(IntPtr p0, ulong p1, ulong p2);
        public abstract void TriggerVibration(IntPtr p0, ulong p1, uint p2, ushort p3);
        public abstract uint GetControllerType(IntPtr p0);
        public abstract bool IsControllerConnected(IntPtr p0);

        public abstract ulong GetControllerHandle(IntPtr p0);

        public abstract int SendKeyEvent(
            IntPtr p0,
            IntPtr p1,
            int p2,
            ulong p3,
            uint p4,
            char p5,
            bool p6
            );
        public abstract void SendCharInput(
            IntPtr p0,
            uint p1,
            char p2);
        public abstract void SetActionOrigin(
            IntPtr p0,
            ulong p1,
            int p2,
            string p3);
        public abstract bool IsActionBound(
            IntPtr p0,
            string p1,
            int p2);
        public abstract void ShowBindingPanel(IntPtr p0);
        public abstract void ShowBindingsOverlay(IntPtr p0);
        public abstract uint GetJoystickPosition(
            IntPtr p0,
            ref uint p1,
            ref uint p2,
            uint p3);
        public abstract uint SubmitUpdate(
            IntPtr p0,
            bool p1,
            IntPtr p2,
            uint p3,
            ref uint p4,
            bool p5,
            IntPtr p6,
            uint p7,
            ref uint p8,
            uint p9);
        public abstract uint SetItemPreview(
            IntPtr p0,
            IntPtr p1,
            uint p2,
            IntPtr p3,
            uint p4,
            ref uint p5,
            uint p6);
        public abstract uint GetDeviceId(IntPtr p0);
        public abstract uint GetItemCount(
            IntPtr p0,
            IntPtr p1,
            int p2,
            ref uint p3);
        public abstract uint GetItemDetails(
            IntPtr p0,
            IntPtr p1,
            int p2,
            ulong p3);
        public abstract void UnsubscribeItem(
            IntPtr p0,
            ulong p1);
        public abstract void SetLanguage(
            IntPtr p0,
            uint p1);
        public abstract uint GetLocalSource(
            IntPtr p0,
            ulong p1,
            uint p2);
        public abstract bool IsWorkshopEnabled(IntPtr p0);
        public abstract void SendCharEvent(
            IntPtr p0,
            ulong p1,
            uint p2,
            char p3);
        public abstract ulong GetDirectoryHandle(
            IntPtr p0,
            IntPtr p1,
            int p2);
        public abstract bool TryGetValue(
            IntPtr p0,
            IntPtr p1,
            int p2,
            ref uint p3);
        public abstract int SetMode(
            IntPtr p0,
            int p1,
            bool p2);
        public abstract int GetState(
            IntPtr p0);
        public abstract ulong GetSetHandle(
            IntPtr p0,
            string p1);
        public abstract uint GetCurrentUser(IntPtr p0);
        public abstract uint GetFriendCount(IntPtr p0);
        public abstract int GetFriendState(IntPtr p0);
        public abstract uint GetStatCount(IntPtr p0);
        public abstract IntPtr GetNativeHandle(IntPtr p0);
        public abstract bool GetImageSize(IntPtr p0, int p1, ref uint p2, ref uint p3);
        public abstract bool ComparePage(
            IntPtr p0,
            int p1,
            IntPtr p2,
            int p3);
        public abstract bool TryReadChar(
            IntPtr p0,
            ref uint p1,
            ref char p2);
        public abstract byte GetByteValue(
            IntPtr p0);
        public abstract uint GetTotal(IntPtr p0);
        public abstract void SetLimit(IntPtr p0, uint p1);
        public abstract bool TryGetFlag(
            IntPtr p0,
            UInt64 p1,
            ref bool p2);
        public abstract int GetRank(
            IntPtr p0,
            UInt64 p1);
        public abstract bool TryQuery(
            IntPtr p0,
            ulong p1,
            IntPtr p2,
            int p3,
            int p4,
            ref bool p5
            );
        public abstract uint GetLastError(
            IntPtr p0
            );
        public abstract void CopyState(
            IntPtr p0,
            IntPtr p1);
        public abstract bool IsReady(
            IntPtr p0
            );
        public abstract bool IsLoggedIn(IntPtr p0);
        public abstract ulong GetNamedHandle(IntPtr p0, string p1);
        public abstract bool SetSearchFilter(
            IntPtr p0,
            int p1,
            int p2,
            string p3,
            uint p4,
            string p5
            );
        public abstract uint GetVersion(
            IntPtr p0
            );
        public abstract bool SetUserTag(
            IntPtr p0,
            string p1,
            uint p2);
        public abstract IntPtr GetPointer(
            IntPtr p0
            );
        public abstract bool HasData(
            IntPtr p0
            );
        public abstract void SetWindowSize(
            IntPtr p0,
            int p1,
            int p2);
        public abstract bool IsPaused(
            IntPtr p0
            );
        public abstract void Pause(
            IntPtr p0
            );
        public abstract bool IsOpen(
            IntPtr p0
            );
        public abstract void SetVisible(
            IntPtr p0,
            bool p1
            );
    }

    private partial class SteamApiLibrary
    {
        public const string LibraryName = "steam_api";
        /// <summary>
        /// Availability is decided by the nested ThirtyTwoBitNativeApi. NativeLoader uses the
        /// result to decide whether the 32-bit path can be taken.
        /// </summary>
        public static bool IsAvailable()
        {
            return SteamIntegration.SteamApiLibrary.ThirtyTwoBitNativeApi.IsAvailable();
        }
    }
}
