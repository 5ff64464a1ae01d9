/*
 * Turns raw Windows keyboard input into reusable event objects and collects calibrated joystick
 * axes so their values can be looked up. RawKeyboardEvent fills its fields either from a managed
 * snapshot or from a native record pointer, and assigns a new event id on each copy. Both axis
 * collectors work in two phases: AddAxis is called for each axis, then Finish turns the pending
 * list into the array that reads use. Reads must come after Finish, and AddAxis must not follow
 * it, because Finish sets the list to null. ListAxisCollector looks axes up by the order they were
 * added, while SlotAxisCollector puts Generic Desktop axes into named slots and keeps the rest by
 * index.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Libraries.SharpDX.Windows.Forms;

class RawKeyboardEvent : InputEventBase {
    public IntPtr DeviceHandle;
    public int ExtraInformation;
    public Keys Key;
    public int MakeCode;
    public ScanCodeFlagSet ScanCodeFlags;
    public Code State;

    public RawKeyboardEvent() {}

    /// <summary>
    /// Copies the managed snapshot field by field, sets Timestamp from ReInput.realTime, and only
    /// then assigns the event id.
    /// </summary>
    public void CopyFrom(ref RawInputSnapshot e) {
        this.DeviceHandle = e.Device;
        this.ExtraInformation = e.ExtraInformation;
        this.Key = e.Key;
        this.MakeCode = e.MakeCode;
        this.ScanCodeFlags = e.ScanCodeFlags;
        this.State = e.State;
        Timestamp = ReInput.realTime;
        AssignEventId();
    }

    /// <summary>
    /// Reads the device from the record header and the rest from its keyboard data, casting the
    /// virtual key to Keys; this overload leaves Timestamp as it was.
    /// </summary>
    public unsafe void CopyFrom(RawInputSnapshotNative* e) {
        this.DeviceHandle = e->Header.Device;
        this.ExtraInformation = e->Data.Keyboard.ExtraInformation;
        this.Key = (Keys)e->Data.Keyboard.VirtualKey;
        this.MakeCode = e->Data.Keyboard.MakeCode;
        this.ScanCodeFlags = e->Data.Keyboard.Flags;
        this.State = e->Data.Keyboard.KeyState;
        AssignEventId();
    }

    /// <summary>
    /// Puts one field on each line, followed by the base class text.
    /// </summary>
    public override string ToString() {
        string s = "";
        s += "device: " + this.DeviceHandle + "\n";
        s += "extraInformation: " + this.ExtraInformation + "\n";
        s += "key: " + this.Key + "\n";
        s += "makeCode: " + this.MakeCode + "\n";
        s += "scanCodeFlags: " + this.ScanCodeFlags + "\n";
        s += "state: " + this.State + "\n";
        return s + base.ToString();
    }
}

abstract class AxisCollectorBase {

    public abstract void AddAxis(CalibratedAxisElement axis);
    public abstract void Finish();

}

class ListAxisCollector : AxisCollectorBase {

    /// <summary>
    /// Holds axes only until Finish, which moves them into _axes and sets this list to null.
    /// </summary>
    List<CalibratedAxisElement> _axesList;
    CalibratedAxisElement[] _axes;
    bool _finished;

    public ListAxisCollector() {
        _axesList = new List<CalibratedAxisElement>();
    }

    public override void AddAxis(CalibratedAxisElement axis) {
        _axesList.Add(axis);
    }

    /// <summary>
    /// An out-of-range index returns 0; the index follows the order of AddAxis calls.
    /// </summary>
    public float GetAxisValue(int index) {
        if(index < 0 || index >= _axes.Length) return 0f;
        return CalcualteJoystickAxisValueFromRawInput(_axes[index].CalibratedValue);
    }

    public int GetAxisRawValue(int index) {
        if(index < 0 || index >= _axes.Length) return 0;
        return (int)_axes[index].CurrentValue;
    }

    /// <summary>
    /// Calling Finish a second time does nothing, so the array is built only once.
    /// </summary>
    public override void Finish() {
        if(_finished) return;
        _finished = true;
        _axes = _axesList.ToArray();
        _axesList = null;
    }

    /// <summary>
    /// Divides the magnitude by 65535 and restores the sign, so 32768 gives about 0.50, -65535
    /// gives -1, and larger magnitudes are clamped to plus or minus 1.
    /// </summary>
    private float CalcualteJoystickAxisValueFromRawInput(int value) {
        if(value == 0) return 0f;
        return MathTools.Clamp((MathTools.Abs(value) / 65535.0f) * MathTools.Sign(value), -1.0f, 1.0f);
    }
}

internal class SlotAxisCollector : AxisCollectorBase {

    /// <summary>
    /// Only the first two Slider axes get named slots; any further sliders go to the overflow list.
    /// </summary>
    const int sliderCount = 2;

    bool _finished;
    List<CalibratedAxisElement> _axesList;
    /// <summary>
    /// Counts every non-null axis passed to AddAxis, slotted or not, unlike AxisCount.
    /// </summary>
    int axisCount;
    CalibratedAxisElement _x;
    CalibratedAxisElement _y;
    CalibratedAxisElement _z;
    CalibratedAxisElement _rx;
    CalibratedAxisElement _ry;
    CalibratedAxisElement _rz;
    readonly CalibratedAxisElement[] _sliders;
    CalibratedAxisElement _vx;
    CalibratedAxisElement _vy;
    CalibratedAxisElement _vz;
    int sliderCount_assigned;
    CalibratedAxisElement[] _axes;

    /// <summary>
    /// Gives only the number of unslotted axes, and only after Finish.
    /// </summary>
    public int AxisCount { get { return _axes.Length; } }

    public SlotAxisCollector() {
        _sliders = new CalibratedAxisElement[sliderCount];
        _axesList = new List<CalibratedAxisElement>();
    }

    /// <summary>
    /// For each usage, the first axis fills its slot and later ones go to the overflow list, so a
    /// third slider gets overflow index 0 if no axis went there before it.
    /// </summary>
    public override void AddAxis(CalibratedAxisElement axis) {
        if(axis == null) return;

        bool assigned = false;
        // Axes on any other usage page always go to the overflow list.
        if(axis.UsagePage == 1) { // Generic Desktop
            switch(axis.Usage) {
                case 48: // X
                    if(_x == null) { _x = axis; assigned = true; }
                    break;
                case 49: // Y
                    if(_y == null) { _y = axis; assigned = true; }
                    break;
                case 50: // Z
                    if(_z == null) { _z = axis; assigned = true; }
                    break;
                case 51: // Rx
                    if(_rx == null) { _rx = axis; assigned = true; }
                    break;
                case 52: // Ry
                    if(_ry == null) { _ry = axis; assigned = true; }
                    break;
                case 53: // Rz
                    if(_rz == null) { _rz = axis; assigned = true; }
                    break;
                case 54: // Slider
                    if(sliderCount_assigned < sliderCount) {
                        _sliders[sliderCount_assigned] = axis;
                        sliderCount_assigned++;
                        assigned = true;
                    }
                    break;
                case 64: // Vx
                    if(_vx == null) { _vx = axis; assigned = true; }
                    break;
                case 65: // Vy
                    if(_vy == null) { _vy = axis; assigned = true; }
                    break;
                case 66: // Vz
                    if(_vz == null) { _vz = axis; assigned = true; }
                    break;
            }
        }

        if(!assigned) _axesList.Add(axis);
        axisCount++;
    }

    /// <summary>
    /// Named axes return their slot's calibrated value, or 0 if the slot is empty, and ignore
    /// index; RawInputAxis.Other uses index into the overflow array.
    /// </summary>
    public int GetRawAxisValue(RawInputAxis axis, int index) {
        switch(axis) {
            case RawInputAxis.X: return _x != null ? _x.CalibratedValue : 0;
            case RawInputAxis.Y: return _y != null ? _y.CalibratedValue : 0;
            case RawInputAxis.Z: return _z != null ? _z.CalibratedValue : 0;
            case RawInputAxis.RX: return _rx != null ? _rx.CalibratedValue : 0;
            case RawInputAxis.RY: return _ry != null ? _ry.CalibratedValue : 0;
            case RawInputAxis.RZ: return _rz != null ? _rz.CalibratedValue : 0;
            case RawInputAxis.Slider0: return _sliders[0] != null ? _sliders[0].CalibratedValue : 0;
            case RawInputAxis.Slider1: return _sliders[1] != null ? _sliders[1].CalibratedValue : 0;
            case RawInputAxis.VX: return _vx != null ? _vx.CalibratedValue : 0;
            case RawInputAxis.VY: return _vy != null ? _vy.CalibratedValue : 0;
            case RawInputAxis.VZ: return _vz != null ? _vz.CalibratedValue : 0;
        }
        // Any enum value not handled above, other than Other, returns 0.
        if(axis != RawInputAxis.Other) return 0;
        if(index < 0) return 0;
        // An index at or beyond the overflow count returns 0.
        if(_axes.Length > index) {
            if(_axes[index] != null) return _axes[index].CalibratedValue;
        }
        return 0;
    }

    public override void Finish() {
        if(_finished) return;
        _finished = true;
        _axes = _axesList.ToArray();
        _axesList = null;
    }
}
