/*
 * Sorts HID axes by usage into fixed named slots: X, Y, Z, the three rotations, the three
 * velocities and up to two sliders. Only Generic Desktop axes (usage page 1) are placed in slots,
 * and the first axis seen for a usage keeps its slot. Every other axis goes to an overflow list,
 * which Finish turns into an array. GetAxisValue reads a slot by its RawInputAxis name, or reads
 * the overflow array by index when asked for Other; an empty slot reads as 0.
 */
using System.Collections.Generic;
using Rewired.Platforms;

internal class SlotAxisProvider : AxisSourceBase {

    /// <summary>
    /// A third or later slider is not put in a slot but goes to the overflow list.
    /// </summary>
    private const int MAX_SLIDERS = 2;

    private bool _finished;

    private List<HidScaledAxis> _axes;

    /// <summary>
    /// Each named slot stays null until an axis with the matching usage arrives; later axes with
    /// the same usage go to _axes.
    /// </summary>
    private HidScaledAxis _xAxis;
    private HidScaledAxis _yAxis;
    private HidScaledAxis _zAxis;
    private HidScaledAxis _rotXAxis;
    private HidScaledAxis _rotYAxis;
    private HidScaledAxis _rotZAxis;

    /// <summary>
    /// Filled in arrival order, so Slider0 is the first slider added and Slider1 the second.
    /// </summary>
    private readonly HidScaledAxis[] _sliders;

    private HidScaledAxis _velXAxis;
    private HidScaledAxis _velYAxis;
    private HidScaledAxis _velZAxis;

    /// <summary>
    /// Next free index in _sliders, which is also the count of sliders held.
    /// </summary>
    private int _numSliders;

    private HidScaledAxis[] _axesSorted;

    /// <summary>
    /// Counts only overflow axes, not slotted ones, and needs Finish to have built the array.
    /// </summary>
    public int AxisCount {
        get { return _axesSorted.Length; }
    }

    public SlotAxisProvider() {
        _sliders = new HidScaledAxis[MAX_SLIDERS];
        _axes = new List<HidScaledAxis>();
    }

    public override void AddAxis(HidScaledAxis a) {
        if (a == null) return;
        // Stays false for other usage pages, unknown usages and axes whose slot is already taken.
        bool handled = false;

        // Generic Desktop usage page
        if (a.usagePage == 1) {
            switch (a.usage) {
                case 0x30: // X
                    if (_xAxis == null) {
                        _xAxis = a;
                        handled = true;
                    }
                    break;
                case 0x31: // Y
                    if (_yAxis == null) {
                        _yAxis = a;
                        handled = true;
                    }
                    break;
                case 0x32: // Z
                    if (_zAxis == null) {
                        _zAxis = a;
                        handled = true;
                    }
                    break;
                case 0x33: // Rx
                    if (_rotXAxis == null) {
                        _rotXAxis = a;
                        handled = true;
                    }
                    break;
                case 0x34: // Ry
                    if (_rotYAxis == null) {
                        _rotYAxis = a;
                        handled = true;
                    }
                    break;
                case 0x35: // Rz
                    if (_rotZAxis == null) {
                        _rotZAxis = a;
                        handled = true;
                    }
                    break;
                case 0x36: // Slider
                    // Example: with two sliders already held, _numSliders is 2, so a third slider
                    // is left unhandled and is later readable only through Other.
                    if (_numSliders < MAX_SLIDERS) {
                        _sliders[_numSliders] = a;
                        _numSliders++;
                        handled = true;
                    }
                    break;
                case 0x40: // Vx
                    if (_velXAxis == null) {
                        _velXAxis = a;
                        handled = true;
                    }
                    break;
                case 0x41: // Vy
                    if (_velYAxis == null) {
                        _velYAxis = a;
                        handled = true;
                    }
                    break;
                case 0x42: // Vz
                    if (_velZAxis == null) {
                        _velZAxis = a;
                        handled = true;
                    }
                    break;
            }
        }

        // Overflow keeps arrival order, so a duplicate X added first among the unhandled axes
        // becomes Other index 0.
        if (!handled) _axes.Add(a);
    }

    /// <summary>
    /// index is used only for RawInputAxis.Other; the named cases ignore it and can be read before
    /// Finish.
    /// </summary>
    public int GetAxisValue(RawInputAxis axis, int index) {
        switch (axis) {
            case RawInputAxis.X: return _xAxis != null ? _xAxis.Value : 0;
            case RawInputAxis.Y: return _yAxis != null ? _yAxis.Value : 0;
            case RawInputAxis.Z: return _zAxis != null ? _zAxis.Value : 0;
            case RawInputAxis.RotationX: return _rotXAxis != null ? _rotXAxis.Value : 0;
            case RawInputAxis.RotationY: return _rotYAxis != null ? _rotYAxis.Value : 0;
            case RawInputAxis.RotationZ: return _rotZAxis != null ? _rotZAxis.Value : 0;
            case RawInputAxis.Slider0: return _sliders[0] != null ? _sliders[0].Value : 0;
            case RawInputAxis.Slider1: return _sliders[1] != null ? _sliders[1].Value : 0;
            case RawInputAxis.VelocityX: return _velXAxis != null ? _velXAxis.Value : 0;
            case RawInputAxis.VelocityY: return _velYAxis != null ? _velYAxis.Value : 0;
            case RawInputAxis.VelocityZ: return _velZAxis != null ? _velZAxis.Value : 0;
            case RawInputAxis.Other: {
                    // Negative, out-of-range and null entries all read as 0; this branch needs
                    // _axesSorted, so Finish must have run.
                    if (index < 0) return 0;
                    if (_axesSorted.Length <= index) return 0;
                    if (_axesSorted[index] == null) return 0;
                    return _axesSorted[index].Value;
                }
            default: return 0;
        }
    }

    public override void Finish() {
        // Repeat calls return early, which keeps the array built from the released list.
        if (_finished) return;
        _axesSorted = _axes.ToArray();
        _axes = null;
        _finished = true;
    }
}
