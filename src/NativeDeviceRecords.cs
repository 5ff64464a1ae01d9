/// <summary>
/// Holds plain data records for native devices: a descriptor whose slot, flags, capacity and
/// enabled state are settable fields layered on its base type, a device info struct of raw values,
/// and event arguments that carry a handle.
/// </summary>
internal class DeviceDescriptor : XMHZJfePGESHkVIigmcLsKHsgaRe {
    private int slotNumber;
    private int flags;
    private int capacity;
    private bool isEnabled;

    public DeviceDescriptor() {
    }

    /// <summary>
    /// Hands the source, name and handle straight to the base constructor; none of the four fields
    /// is set, so they start at zero or false.
    /// </summary>
    internal DeviceDescriptor(ref TwUrBBvkazgsxFTKseLkWVvBAHgNA source, string name, nint handle)
        : base(ref source, name, handle) {
    }

    public int SlotNumber {
        get {
            return this.slotNumber;
        }
        set {
            this.slotNumber = value;
        }
    }

    public int Flags {
        get {
            return this.flags;
        }
        set {
            this.flags = value;
        }
    }

    public int Capacity {
        get {
            return this.capacity;
        }
        set {
            this.capacity = value;
        }
    }

    public bool IsEnabled {
        get {
            return this.isEnabled;
        }
        set {
            this.isEnabled = value;
        }
    }
}

internal struct NativeDeviceInfo {
    public nint Handle;
    public GYYHVgmyozmVQqZaHNZEiAgEHVAd Info;
    public NMlVwrDMFghSFNIbkSjcieKnasKKA Callbacks;
    public uint Flags;
    public uint Options;
    public int Left;
    public int Top;
    public int Extra;
}

/// <summary>
/// Abstract, so events use a derived type; the handle can be changed after construction.
/// </summary>
internal abstract class HandleEventArgs : System.EventArgs {
    private nint handle;

    public nint Handle {
        get {
            return this.handle;
        }
        set {
            this.handle = value;
        }
    }
}

internal class ValueFactory {
}

internal class InterfaceIds {
    public static readonly System.Guid ComInterfaceGuid;
}
