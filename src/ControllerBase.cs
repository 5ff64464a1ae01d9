/*
 * Wraps a Windows Gaming Input HID device as a Rewired IController and holds the state shared by
 * every concrete controller type. The constructor reads identity from HidDevice3 info, falling
 * back field by field when a read fails. It then derives a hash GUID and an instance GUID, and
 * allocates a ButtonLoopSet plus one AxisState per axis. Subclasses provide connection status,
 * axis values, vibration and Poll, and the getters here read from ButtonLoop and Axes. Merge lets
 * this instance take over another instance's raw device and index. Dispose and the finalizer both
 * go through DisposeCore, which reports whether disposal had already happened.
 */
using System;
using Rewired;
using Rewired.Platforms.Microsoft.WindowsGamingInput;
using Rewired.Utils;

abstract partial class ControllerBase : IController, IDisposable {

    protected readonly WGIDeviceType DeviceType;
    /// <summary>
    /// Not readonly because Merge replaces it with the merged controller's index.
    /// </summary>
    private int deviceIndex;
    protected readonly Guid HashGuid;
    protected readonly Guid InstanceGuid;
    protected readonly PidVid VendorProduct;
    
    protected readonly ushort ClassCode;
    
    protected readonly ushort InterfaceVersion;
    
    protected readonly string DeviceName;
    protected readonly string DevicePath;
    protected readonly bool IsEmulated;
    /// <summary>
    /// Not readonly because Merge swaps in the other controller's device.
    /// </summary>
    private HidDeviceBase rawDevice;
    private Rewired.Controller.Extension extension;

    protected readonly ButtonLoopSet ButtonLoop;
    
    protected readonly AxisState[] Axes;

    protected readonly int ButtonCount;
    protected readonly int AxisCount;
    
    protected readonly int FeatureCount;

    /// <summary>
    /// When set, GetVendorProduct returns steamVendorProduct instead of VendorProduct.
    /// </summary>
    private readonly bool isSteamController;
    private readonly PidVid steamVendorProduct;
    

    private bool disposed;

    public abstract bool IsConnected { get; }

    public abstract int DeviceIndex { get; }

    public ControllerBase(WGIDeviceType deviceType, HidDeviceBase device, int index, int buttonCount, int axisCount, int featureCount) {
        DeviceType = deviceType;
        rawDevice = device;
        deviceIndex = index;

        ButtonCount = buttonCount;
        AxisCount = axisCount;
        FeatureCount = featureCount;

        // Each info property is read in its own try, so a throwing getter only resets that one
        // field to its fallback. A null info takes the else branch with fixed fallbacks.
        var info = HidDevice3.FromGameController(device);
        if (info != null) {
            try { DeviceName = info.ProductName; } catch { DeviceName = "Gamepad"; }
            try { VendorProduct = new PidVid(info.ProductId, info.VendorId); } catch { VendorProduct = new PidVid((ushort)654, (ushort)1118); }
            try { DevicePath = info.DevicePath; } catch { DevicePath = string.Empty; }
            try { IsEmulated = info.IsSteamDevice; } catch { IsEmulated = false; }
            // A successful parse overrides the name already read from ProductName.
            if (info.TryParseSteamIds(out steamVendorProduct)) {
                isSteamController = true;
                
                DeviceName = "Steam Controller";
            }
            _ = info.ButtonCount;
            _ = info.AxisCount;
            _ = info.SwitchCount;
            info.Reset();
        } else {
            DeviceName = "Gamepad";
            DevicePath = string.Empty;
            VendorProduct = new PidVid((ushort)654, (ushort)1118);
        }

        

        // A SonyHidDevice gets class code 5; every other device gets 4.
        ClassCode = device is SonyHidDevice ? (ushort)5 : (ushort)4;
        InterfaceVersion = 1;

        // Hashes DevicePath when present. Otherwise it hashes HashKeyPrefix, an underscore and the
        // device's hash code.
        HashGuid = MiscTools.CreateGuidHashSHA256(string.IsNullOrEmpty(DevicePath) ? HashKeyPrefix + "_" + device.GetHashCode().ToString() : DevicePath);
        // Only devices with a path get a non-empty instance GUID. For them it equals HashGuid.
        InstanceGuid = string.IsNullOrEmpty(DevicePath) ? Guid.Empty : HashGuid;
        // Button state is sized from buttonCount and starts on the configured update loop.
        ButtonLoop = new ButtonLoopSet(ReInput.configVars.updateLoop, buttonCount);
        Axes = new AxisState[axisCount];
        for (int j = 0; j < axisCount; j++) {
            Axes[j] = new AxisState();
        }


        extension = new WindowsGamingInputControllerExtension(this);
    }

    public nint GetNativeHandle() { return rawDevice.Handle; }
    public InputSource GetInputSource() { return InputSource.WindowsGamingInput; }
    public HidDeviceBase RawDevice => rawDevice;
    public int GetDeviceIndex() { return deviceIndex; }
    public string GetName() { return DeviceName; }
    public Guid GetHashGuid() { return HashGuid; }
    public PidVid GetVendorProduct() { return !isSteamController ? VendorProduct : steamVendorProduct; }
    public ushort GetClassCode() { return ClassCode; }
    public ushort GetInterfaceVersion() { return InterfaceVersion; }
    public Guid GetInstanceGuid() { return InstanceGuid; }
    public string GetDevicePath() { return DevicePath; }
    public int GetButtonCount() { return ButtonLoop.buttonCount; }
    public int GetAxisCount() { return Axes.Length; }
    public int GetFeatureCount() { return FeatureCount; }
    public bool IsSupported() { return true; }


    public WGIDeviceType GetDeviceType() { return DeviceType; }
    public bool IsSteamController() { return isSteamController; }

    public bool GetIsEmulated() { return IsEmulated; }
    public Rewired.Controller.Extension GetExtension() { return extension; }

    public bool IsButtonPressed(int index) {
        // An out-of-range index yields false rather than throwing. GetAxisDelta does the same,
        // returning 0.
        if (index < 0 || index >= ButtonCount) { return false; }
        return ButtonLoop.Current.effectiveValue[index];
    }

    public float GetAxisDelta(int index) {
        if (index < 0 || index >= AxisCount) { return 0f; }
        return Axes[index].Value;
    }

    /// <summary>
    /// Reads a hat from Axes and truncates the float toward zero, so 1.7 becomes 1 and -0.5 becomes
    /// 0. Out-of-range indices give 0.
    /// </summary>
    public int GetHatValue(int index) { return index < 0 || index >= Axes.Length ? 0 : (int)Axes[index].Value; }
    public int GetBallValue(int index) {
        return -1; // not supported
    }

    public abstract float GetAxisValue(int index);

    public abstract void SetVibration(int motorIndex, float value, bool stopOthers);

    public abstract void Poll();

    public virtual void OnUpdateStart() { }

    /// <summary>
    /// A controller that isn't a ControllerBase is ignored. Only the device and index are copied;
    /// all other state stays with this instance.
    /// </summary>
    public virtual void Merge(IController other) {
        var controller = other as ControllerBase;
        if (controller == null) { return; }

        rawDevice = controller.rawDevice;
        deviceIndex = controller.deviceIndex;
    }

    public virtual void Update(UpdateLoopType updateLoop) {
        // Points ButtonLoop at the state for the loop now running.
        ButtonLoop.SetUpdateLoop(updateLoop);
    }

    public virtual void Initialize() {
        // Resets per-frame button flags on the current loop state.
        ButtonLoop.Current.ClearWasTrueThisFrame();
    }

    public void Dispose() {
        DisposeCore(true);
        GC.SuppressFinalize(this);
    }

    ~ControllerBase() {
        DisposeCore(false);
    }

    /// <summary>
    /// The first call sets the flag and returns false. Later calls, including the finalizer's after
    /// Dispose, return true so overrides can stop early.
    /// </summary>
    protected virtual bool DisposeCore(bool disposing) {
        if (disposed) { return true; }
        disposed = true;
        return false;
    }

    /// <summary>
    /// Value is a public mutable field that subclasses write during polling.
    /// </summary>
    protected abstract class ValueHolder<T0> {
        public ValueHolder() { }
        public T0 Value;
    }

    protected class ButtonState : ValueHolder<bool> {
        public ButtonState() { }
    }
    protected class AxisState : ValueHolder<float> {
        public AxisState() { }
    }
}
