/*
 * Holds the latest raw input from a mouse and from a keyboard in reusable report objects.
 * RawMouseState copies coordinates, device handle and data length from a RawMouseData, binds to a
 * RawInputNode and resolves a node for the data. MoveToNextNode walks on from there, and
 * NodeHandle reads the current node's handle. RawKeyboardState copies key fields either from a
 * RawKeyboardData or through a pointer to unsafe keyboard data.
 */
using System;
using UnityEngine;

internal class RawMouseState : RawInputReportBase {
    public int DataX;
    public int DataY;
    public IntPtr RawDeviceHandle;
    public int DataLength;

    private RawInputNode.RawInputNodeInfo nodeInfo;
    private RawInputNode node;

    public IntPtr NodeHandle {
        get {
            if(node == null) return IntPtr.Zero;
            return node.GetHandle(nodeInfo);
        }
    }

    /// <summary>
    /// Fields are copied before the capacity check, so they change even when this returns false;
    /// node is bound before TryGetNode, so it stays set if that call fails.
    /// </summary>
    public bool LoadFromRawInput(ref RawMouseData rawData, RawInputNode node) {
        this.DataX = rawData.LastX;
        this.DataY = rawData.LastY;
        this.RawDeviceHandle = rawData.Device;
        this.DataLength = rawData.DataLength;

        int length = rawData.DataLength;
        if(length > node.Capacity) return false;
        this.node = node;
        if(!node.TryGetNode(rawData.Data, length, out nodeInfo)) return false;

        // Calls base.Reset by name because this class's own Reset would clear the node and
        // nodeInfo just resolved.
        base.Reset();
        return true;
    }

    /// <summary>
    /// Asks the current node for the next address, then reads from nextNode at that address with
    /// the current length; on any failure node and nodeInfo are cleared, so NodeHandle returns
    /// IntPtr.Zero.
    /// </summary>
    public bool MoveToNextNode(RawInputNode nextNode) {
        if(nextNode != null && node != null) {
            RawInputNode current = node;
            node = nextNode;
            IntPtr address;
            if(current.TryGetNextAddress(nodeInfo, out address)) {
                if(nextNode.TryGetNode(address, nodeInfo.Length, out nodeInfo)) return true;
            }
        }
        node = null;
        nodeInfo = default(RawInputNode.RawInputNodeInfo);
        return false;
    }

    /// <summary>
    /// Hides the base Reset rather than overriding it, so a call through a RawInputReportBase
    /// reference runs the base version instead.
    /// </summary>
    public new void Reset() {
        node = null;
        nodeInfo = RawInputNode.RawInputNodeInfo.Empty;
    }
}

internal class RawKeyboardState : RawInputReportBase {
    public IntPtr DeviceHandle;
    public int MakeCode;
    public Rewired.Libraries.SharpDX.Windows.Forms.Keys Key;
    public int ExtraInformation;
    public Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags ScanCodeFlags;
    public Rewired.Libraries.SharpDX.RawInput.KeyState State;

    public void LoadFromRawInput(ref RawKeyboardData rawData) {
        this.DeviceHandle = rawData.Device;
        this.MakeCode = rawData.MakeCode;
        this.Key = rawData.Key;
        this.ExtraInformation = rawData.ExtraInformation;
        this.ScanCodeFlags = rawData.ScanCodeFlags;
        this.State = rawData.State;
        // Only this overload stamps Time, and the pointer overload leaves it as it was.
        this.Time = Rewired.ReInput.realTime;

        Reset();
    }

    /// <summary>
    /// Reads the header and keyboard fields through the pointer, which the caller must supply as
    /// valid.
    /// </summary>
    public unsafe void LoadFromRawInput(RawKeyboardUnsafeData* rawData) {
        this.DeviceHandle = (*rawData).Header.Device;
        this.MakeCode = (*rawData).Data.Keyboard.MakeCode;
        this.Key = (Rewired.Libraries.SharpDX.Windows.Forms.Keys)(*rawData).Data.Keyboard.VirtualKey;
        this.ExtraInformation = (*rawData).Data.Keyboard.ExtraInformation;
        this.ScanCodeFlags = (*rawData).Data.Keyboard.ScanCodeFlags;
        this.State = (*rawData).Data.Keyboard.KeyState;

        Reset();
    }

    public override string ToString() {
        string str = "";
        str += "device: " + DeviceHandle + "\n";
        str += "extraInformation: " + MakeCode + "\n";
        str += "key: " + Key + "\n";
        str += "makeCode: " + ExtraInformation + "\n";
        str += "scanCodeFlags: " + ScanCodeFlags + "\n";
        str += "state: " + State + "\n";
        return str + base.ToString();
    }
}
