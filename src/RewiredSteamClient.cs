/*
 * Wraps native handles in managed proxy classes whose methods forward each call, with the stored
 * handle as the first argument, to static entry points on
 * NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld. Every forwarding method calls
 * CheckPointer before the native call, and in NativePointerProxy a zero handle throws before any
 * native code runs. Methods with ref outputs reset those outputs first, and string-returning
 * methods copy native ANSI text into managed strings. NativeFactoryBase's creation methods return
 * the NativeInputApi and NativeJoystickApiBase bases that the two proxies derive from. PipeHandle
 * gives a uint value equality and ordering, and ConditionCache offers a shared instance whose
 * CheckConnected defers to an IsValid call.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;

internal partial class NativeBridge {
    private partial class NativeClientProxy : NativeInputApi {

        /// <summary>
        /// Runs CheckPointer, then returns the native call's int result unchanged.
        /// nTotalFilesSizeOut is zeroed first, so a caller reusing a variable sees 0 rather than
        /// its old value if the native side leaves it unwritten.
        /// </summary>
        public override int ReadValue(ulong hSteamUser, ulong hSteamPipe, ulong hAppId, ref uint nTotalFilesSizeOut) {
            CheckPointer();
            nTotalFilesSizeOut = 0;
            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.bFqxqAzZKoevoXpEQsCYjosPBurCA(pointer, hSteamUser, hSteamPipe, hAppId, ref nTotalFilesSizeOut);
        }

        /// <summary>
        /// The caller supplies and owns pDetailsOut; this method only passes the array through, so
        /// its length is whatever the caller allocated.
        /// </summary>
        public override int ReadHatStates(ulong hSteamUser, ulong hSteamPipe, ulong hAppId, NativeHatState[] pDetailsOut) {
            CheckPointer();

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.CtFxwWmxWKQCDKEPdNNDirkXWbWI(pointer, hSteamUser, hSteamPipe, hAppId, pDetailsOut);
        }

        /// <summary>
        /// Forwards compressedFile and returns the native 64-bit result as is; no check on the
        /// string is made here.
        /// </summary>
        public override ulong ResolveId(string compressedFile) {
            CheckPointer();

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.mLnAMhGdxBQFoTKOYGrxWKKTNZSSA(pointer, compressedFile);
        }

        public override NativeDeviceInfo OpenDeviceInfo(ulong steamUser, ulong hAppId) {
            CheckPointer();

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.teolJJhVkEeLGLpMReZJlVLQeIFv(pointer, steamUser, hAppId);
        }

        /// <summary>
        /// Same shape as ReadValue, including zeroing the output first, but it forwards to a
        /// different native entry point.
        /// </summary>
        public override int ReadValueChecked(ulong hSteamUser, ulong hSteamPipe, ulong hAppId, ref uint nTotalFilesSizeOut) {
            CheckPointer();
            nTotalFilesSizeOut = 0;

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.UVAjgeiDgagamfQEkyHdZiavdzMX(pointer, hSteamUser, hSteamPipe, hAppId, ref nTotalFilesSizeOut);
        }

        public override int ReadHatStatesChecked(ulong hSteamUser, ulong hSteamPipe, ulong hAppId, NativeHatState[] pDetailsOut) {
            CheckPointer();

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.YfaJctxsWRLTseabpoOIsbDHyEOl(pointer, hSteamUser, hSteamPipe, hAppId, pDetailsOut);
        }

        public override void SetDeviceMapping(ulong steamUser, ulong hAppId) {
            CheckPointer();

            NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.XfiZnUReQfELOwBlcFmoECwkjCVF(pointer, steamUser, hAppId);
        }

        /// <summary>
        /// nQueuePosition is a ushort, so values from 0 to 65535 can be passed.
        /// </summary>
        public override void SetAxisValue(ulong hSteamUser, uint nAppID, ushort nQueuePosition) {
            CheckPointer();

            NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.RXLlchPFScSSLnnSPlbQSOkyxJHy(pointer, hSteamUser, nAppID, nQueuePosition);
        }
    }

    /// <summary>
    /// Holds one handle and forwards every query to native code. All overrides except GetBaseHandle
    /// guard the call with CheckPointer.
    /// </summary>
    private class NativePointerProxy : NativeJoystickApiBase {
        /// <summary>
        /// Assigned only in the constructor, so a proxy built with IntPtr.Zero stays unusable for
        /// its whole lifetime.
        /// </summary>
        private IntPtr pointer;

        public NativePointerProxy(IntPtr handle) {
            this.pointer = handle;
        }

        /// <summary>
        /// Unlike the other overrides, this skips CheckPointer, so it returns IntPtr.Zero instead
        /// of throwing when no handle was set.
        /// </summary>
        public override IntPtr GetBaseHandle() {
            return pointer;
        }

        /// <summary>
        /// Guards every forwarding call below: a zero handle raises a plain Exception before the
        /// native call, so native code never receives a null pointer from this class.
        /// </summary>
        private void CheckPointer() {
            if (this.pointer == IntPtr.Zero) {
                throw new Exception("Steam Pointer not configured");
            }
        }

        public override uint GetFlags() {
            CheckPointer();

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.CVbAOjZisFxeRBcHCGGDlezMeWBEA(pointer);
        }

        public override uint GetVersion() {
            CheckPointer();

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.HBtHdYevLHVIUrYztfFVmyGJMZzrA(pointer);
        }

        public override int GetIndex() {
            CheckPointer();

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.IXROnWeLcmumgCkmwedUlKMOutNC(pointer);
        }

        public override uint GetCount() {
            CheckPointer();

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.ruOTBFMLViBOuCpHStYHGTkOCVNG(pointer);
        }

        /// <summary>
        /// Marshal.PtrToStringAnsi copies the native bytes into a new managed string; if the native
        /// call returns IntPtr.Zero, the result is null, not an empty string.
        /// </summary>
        public override string GetName() {
            CheckPointer();
            return Marshal.PtrToStringAnsi(NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.RSACognFnNwjMNkLkezXjqotNqJg(pointer));
        }

        /// <summary>
        /// Both outputs are reset to 0 before the call, so on a false result they read 0 unless the
        /// native side wrote them.
        /// </summary>
        public override bool TryGetRange(int iOverlayHook, ref uint pX, ref uint pY) {
            CheckPointer();
            pX = 0;
            pY = 0;

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.JkYbWwvpFypPLYWVpdCOUcgqSvMl(pointer, iOverlayHook, ref pX, ref pY);
        }

        /// <summary>
        /// texture is passed through as a raw IntPtr; this method neither validates nor takes
        /// ownership of it.
        /// </summary>
        public override bool SetBinding(int iRenderingHook, System.IntPtr texture, int x) {
            CheckPointer();
            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.jgqedcrSRQUfahiSrMKkfenxAqKg(pointer, iRenderingHook, texture, x);
        }

        /// <summary>
        /// virtualKeyCode and unicodeChar are cleared to 0 and '\0' first, so a stale key from an
        /// earlier call cannot survive if the native side writes nothing.
        /// </summary>
        public override bool TryReadChar(ref uint virtualKeyCode, ref char unicodeChar) {
            CheckPointer();
            virtualKeyCode = 0;
            unicodeChar = '\0';

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.WPvkdxQdhEeqMvPmwNUbjpWqVloC(pointer, ref virtualKeyCode, ref unicodeChar);
        }

        public override byte GetByteValue() {
            CheckPointer();
            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.jMIBuqVXAGSAzWQqJxTbMNMKhSNw(pointer);
        }

        public override uint GetTimestamp() {
            CheckPointer();

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.CdWKHmejjROkfLmNHTbXbZDaJsjg(pointer);
        }

        public override void SetTimeout(uint flags) {
            CheckPointer();

            NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.PZRmVkdadNQldxakTBRJkotXqCcT(pointer, flags);
        }

        /// <summary>
        /// pbDownloadStarted starts as false, so callers can read it safely whatever the returned
        /// bool is.
        /// </summary>
        public override bool TryGetFlag(ulong ulid, ref bool pbDownloadStarted) {
            CheckPointer();

            pbDownloadStarted = false;
            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.DAAFpNboRjzvFbBdjkHvGTRuNpBdb(pointer, ulid, ref pbDownloadStarted);
        }

        public override int GetSlot(ulong cContentServerConnect) {
            CheckPointer();

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.OMfVErPvboSgEAvwyrAdxxWsdYuE(pointer, cContentServerConnect);
        }

        /// <summary>
        /// pbForceRepaint is reset to false before forwarding; instance, nWidth and nHeight are
        /// passed through without range checks.
        /// </summary>
        public override bool TryPoll(ulong cContentServerConnect, System.IntPtr instance, int nWidth, int nHeight, ref bool pbForceRepaint) {
            CheckPointer();
            pbForceRepaint = false;

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.pGBddDGNIyZlvUiNMTVymYdnVgnKA(pointer, cContentServerConnect, instance, nWidth, nHeight, ref pbForceRepaint);
        }

        public override uint GetStatusCode() {
            CheckPointer();

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.ZfYnaXKESEAnqSXtIZsgtokDGntgA(pointer);
        }

        /// <summary>
        /// The hwnd argument goes to native code untouched; CheckPointer checks only this proxy's
        /// handle, not hwnd.
        /// </summary>
        public override void FreeHandle(IntPtr hwnd) {
            CheckPointer();

            NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.ceAxJhEQhntgukNdjiUrdVYihxnn(pointer, hwnd);
        }

        public override bool IsValid() {
            CheckPointer();

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.LWKLiSXKyEgFzVxnMwFjNhNsHBS(pointer);
        }

        public override bool IsRunning() {
            CheckPointer();

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.lGKnBbLpdtlYTQPASDsWxLtrTTTf(pointer);
        }

        public override ulong GetIdFromPath(string possibleURL) {
            CheckPointer();

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.PYfkIeTSRaShEvuyKYKKQTxmGAgJ(pointer, possibleURL);
        }

        public override bool WriteDescriptor(int rtStart, int rtEnd, string pszUrl, uint unPubFileID, string pchArgs) {
            CheckPointer();

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.CEYXkRAWxnLXxYEAhNHRBPdqKZDh(pointer, rtStart, rtEnd, pszUrl, unPubFileID, pchArgs);
        }

        public override uint GetLastError() {
            CheckPointer();

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.PdMicYapauQHZjbgdrUxdaKyxmkyb(pointer);
        }

        public override bool HasStringValue(string pchDir, uint unFlags) {
            CheckPointer();

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.vgsEHuRPHBaaAHIXJqVMgYlxIRpTA(pointer, pchDir, unFlags);
        }

        /// <summary>
        /// As with GetName, a zero native pointer yields null after PtrToStringAnsi.
        /// </summary>
        public override string GetDescription() {
            CheckPointer();
            return Marshal.PtrToStringAnsi(NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.rNmDtipjWLCPNEJWPgXzkgfTsljn(pointer));
        }

        public override bool IsEnabled() {
            CheckPointer();

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.zffGgQUuBsWWvcHOybohPiFqvzmC(pointer);
        }

        public override void SetRange(int x, int y) {
            CheckPointer();

            NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.PBKzrqcRfVQccXuyZtgjAaxrekH(pointer, x, y);
        }

        public override bool IsActive() {
            CheckPointer();

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.uZMBLxKZiYCLzwELiafdbqVyLlbkA(pointer);
        }

        public override void Flush() {
            CheckPointer();

            NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.TLhxuRWQDjMDTMtTHXqjqiuydxIC(pointer);
        }

        public override bool IsReady() {
            CheckPointer();

            return NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.rGOZceoWKwNIrpWfxZejIFGLNVHD(pointer);
        }

        public override void SetEnabledFlag(bool overlayVisible) {
            CheckPointer();

            NativeBridge.NativeInterfaces.rqKOmPhVcaQpOxJSdhrjZfCnSDld.KCEMgVxsUXvBcxemGUpJZIoSIcFV(pointer, overlayVisible);
        }
    }

    /// <summary>
    /// Value wrapper around a 32-bit pipe number. Equality, hashing and ordering all use
    /// m_HSteamPipe alone, so two handles with the same number are interchangeable.
    /// </summary>
    [Serializable]
    public struct PipeHandle : IEquatable<NativeBridge.PipeHandle>, IComparable<NativeBridge.PipeHandle> {
        /// <summary>
        /// Public and mutable, so copies of the struct can diverge after one is assigned a new
        /// value.
        /// </summary>
        public uint m_HSteamPipe;

        public PipeHandle(uint value) {
            this.m_HSteamPipe = value;
        }

        public override string ToString() {
            return m_HSteamPipe.ToString();
        }

        /// <summary>
        /// Returns true only for a boxed PipeHandle with the same number: PipeHandle(5) against a
        /// boxed PipeHandle(5) gives true, against a boxed int 5 gives false.
        /// </summary>
        public bool Equals2(object obj) {
            return obj is NativeBridge.PipeHandle && NativeBridge.PipeHandle.AreEqual(this, (NativeBridge.PipeHandle)obj);
        }

        /// <summary>
        /// Uses the uint's own hash, matching the equality members so equal handles hash alike.
        /// </summary>
        public override int GetHashCode() {
            return m_HSteamPipe.GetHashCode();
        }

        public static bool AreEqual(NativeBridge.PipeHandle lhs, NativeBridge.PipeHandle rhs) {
            return lhs.m_HSteamPipe == rhs.m_HSteamPipe;
        }

        /// <summary>
        /// Defined as the negation of AreEqual, so the two always disagree.
        /// </summary>
        public static bool NotEqual(NativeBridge.PipeHandle lhs, NativeBridge.PipeHandle rhs) {
            return !AreEqual(lhs, rhs);
        }

        /// <summary>
        /// FromUint and ToUint convert both ways without loss: ToUint(FromUint(n)) returns n for
        /// any uint n.
        /// </summary>
        public static NativeBridge.PipeHandle FromUint(uint other) {
            return new NativeBridge.PipeHandle(other);
        }

        public static uint ToUint(NativeBridge.PipeHandle value) {
            return value.m_HSteamPipe;
        }

        public bool Equals(NativeBridge.PipeHandle other) {
            return m_HSteamPipe == other.m_HSteamPipe;
        }

        /// <summary>
        /// Compares as unsigned, so PipeHandle(4294967295) sorts after PipeHandle(1) rather than
        /// before it.
        /// </summary>
        public int CompareTo(NativeBridge.PipeHandle other) {
            return m_HSteamPipe.CompareTo(other.m_HSteamPipe);
        }
    }

    /// <summary>
    /// Shared holder: Instance is created once when the type initializes, and Condition is a static
    /// delegate slot shared by all users.
    /// </summary>
    [Serializable]
    private sealed class ConditionCache {

        /// <summary>
        /// Static and public, so any code can assign it; it starts as null until something does.
        /// </summary>
        public static Func<bool> Condition;

        public static readonly NativeBridge.ConditionCache Instance = new NativeBridge.ConditionCache();

        public ConditionCache() {
        }

        /// <summary>
        /// Reports the result of IsValid on NativeBridge.ApiRegistry.HwzbahjcfrWWUhjrZkpnLaIIrdDHA
        /// and keeps no state of its own.
        /// </summary>
        internal bool CheckConnected() {
            return NativeBridge.ApiRegistry.HwzbahjcfrWWUhjrZkpnLaIIrdDHA.IsValid();
        }
    }
}

/// <summary>
/// Abstract entry surface: besides session and status queries, it builds the three API objects, so
/// implementations decide which concrete proxies callers receive.
/// </summary>
internal abstract class NativeFactoryBase {

    /// <summary>
    /// Exposes the raw native handle behind the factory; the base class gives no guarantee that it
    /// is non-zero.
    /// </summary>
    public abstract IntPtr GetNativeHandle();

    public abstract uint GetSessionId();

    public abstract bool IsSessionValid(uint unCharCount);

    public abstract uint GetStatusFor(uint eTagListName);

    /// <summary>
    /// pDetailsOut is a single ref uint alongside a cDetailsMax count; how the two relate is left
    /// to the implementation.
    /// </summary>
    public abstract uint ExchangeValue(ref uint pDetailsOut, uint cDetailsMax);

    public abstract void SetPair(uint eType, uint hSteamPipeCall);

    public abstract NativeCoreApi CreateCoreApi(uint eFormat, uint nWidth, string pBGRA);

    /// <summary>
    /// Returns the NativeJoystickApiBase type, which NativePointerProxy implements by forwarding to
    /// native calls.
    /// </summary>
    public abstract NativeJoystickApiBase CreateUtilsApi(uint hSteamUser, string pchGroupID);

    /// <summary>
    /// Returns the NativeInputApi type that NativeClientProxy extends; hSteamUser and hSteamPipe
    /// are uint here, while the proxy's methods take them as ulong.
    /// </summary>
    public abstract NativeInputApi CreateClientApi(uint hSteamUser, uint hSteamPipe, string pchVersion);
}

/// <summary>
/// Abstract native-core surface with no behavior of its own; every member must be supplied by a
/// subclass.
/// </summary>
internal abstract class NativeCoreApi {

    public abstract IntPtr GetCorePointer();

    public abstract uint GetCoreVersion();

    public abstract bool IsCoreActive();

    public abstract ulong GetCoreTimestamp();

    /// <summary>
    /// Takes a listen window pointer, a mode, locale data and a popup selector in one call;
    /// implementations define the meaning of the int result.
    /// </summary>
    public abstract int ProcessCoreEvent(IntPtr pListenWindow, int eInputMode, ulong inputLocale, uint inputLanguageID, char onKeyboardPopupTypeToUse, bool bCarotMode);

    public abstract void SetCoreFlag(uint virtualKeyCodeRelease, char unicodeChar);

    public abstract void RegisterCoreName(ulong steamIDFriend, int chatAction, string actionText);

    public abstract bool TryCoreLookup(string actionText, int chatAction);

    public abstract void ResetCore();

    public abstract void FlushCore();

    public abstract uint ReadCoreBuffer(ref uint pnCurrentCount, ref uint pnMaxCount, uint nUGCItemType);

    /// <summary>
    /// Several IntPtr buffers travel with explicit size arguments such as usNameBufferSize, so
    /// implementations must keep each pointer and its size in step.
    /// </summary>
    public abstract uint SubmitCoreRequest(bool bSecure, IntPtr pTargetIP, uint usPort, ref uint pOnlineStateChange, bool bRefresh, IntPtr pName, uint usNameBufferSize, ref uint pOnlineState, uint eServerType);

    public abstract uint CopyCoreBuffer(IntPtr pTargetIP, uint usPort, IntPtr pName, uint usNameBufferSize, ref uint pOnlineState, uint eServerType);

    public abstract uint GetCoreCount();

    public abstract uint ReadCoreCounter(IntPtr pListenWindow, int eInputMode, ref uint pBrowserEventType);

    public abstract uint WriteCoreCounter(IntPtr pListenWindow, int eInputMode, ulong notificationID);

    public abstract void SetCoreTimeout(ulong gameID);

    public abstract void SetCoreMode(uint nFlags);

    public abstract uint GetCoreIndex(ulong overlayNotificationInset, uint nVertical);

    public abstract bool IsCoreReady();

    public abstract void SendCoreCommand(ulong steamIDFriend, uint unFromIP, char needsRestart);

    public abstract ulong GetCoreValue64(IntPtr pListenWindow, int eInputMode);

    public abstract bool TryGetCoreValue(IntPtr pListenWindow, int eInputMode, ref uint pPopupType);

    public abstract int SetCoreOption(int retCode, bool openingNewProcess);

    public abstract int GetCoreStatus();

    /// <summary>
    /// Maps a path string to a 64-bit id; the contract for unknown paths is left to
    /// implementations.
    /// </summary>
    public abstract ulong GetCoreIdByName(string path);
}
