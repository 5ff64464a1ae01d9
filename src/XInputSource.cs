/*
 * Sorts input elements passed to Submit into fixed axis slots by their Generic Desktop usage, then
 * reads their scaled values back by axis. X, Y, Z, Rx, Ry, Rz, Vx, Vy and Vz each keep the first
 * element submitted for them, and sliders keep the first two. Everything else, including later
 * duplicates and elements from other usage pages, goes to an overflow list. Finish turns that list
 * into the array behind the Other axis and ButtonCount, so it must run before either is read;
 * until then that array is null.
 */
using System.Collections.Generic;
using Rewired.Platforms;

/// <summary>
/// Handlers receive elements one at a time through Submit, then Finish closes the collection.
/// </summary>
internal abstract class RawInputHandler {

    public abstract void Submit(AxisRangeMapper element);

    public abstract void Finish();

    protected RawInputHandler() {
    }
}

internal class RawButtonCollector : RawInputHandler {

    /// <summary>
    /// Sets how many slider slots there are; a third slider falls through to the overflow list.
    /// </summary>
    private const int MaxSliders = 2;

    private bool _isFinished;
    private List<AxisRangeMapper> _otherElements;
    private int _elementCount;
    private AxisRangeMapper _x;
    private AxisRangeMapper _y;
    private AxisRangeMapper _z;
    private AxisRangeMapper _rx;
    private AxisRangeMapper _ry;
    private AxisRangeMapper _rz;
    private readonly AxisRangeMapper[] _sliders;
    private AxisRangeMapper _vx;
    private AxisRangeMapper _vy;
    private AxisRangeMapper _vz;
    private int _sliderCount;
    private AxisRangeMapper[] _additionalAxes;

    /// <summary>
    /// Counts the leftover elements, not the named axes, and can only be read after Finish.
    /// </summary>
    public int ButtonCount { get { return _additionalAxes.Length; } }

    public RawButtonCollector() {
        _sliders = new AxisRangeMapper[MaxSliders];
        _otherElements = new List<AxisRangeMapper>();
    }

    /// <summary>
    /// Null elements are ignored and not counted. An element takes a slot only while that slot is
    /// empty. For example, a second X element leaves _x unchanged and added stays false, so it
    /// lands in _otherElements.
    /// </summary>
    public override void Submit(AxisRangeMapper element) {
        if(element == null) return;
        bool added = false;
        if(element.UsagePage == 1) { // Generic Desktop
            switch(element.Usage) {
                case 48: // X
                    if(_x != null) break;
                    _x = element;
                    added = true;
                    break;
                case 49: // Y
                    if(_y != null) break;
                    _y = element;
                    added = true;
                    break;
                case 50: // Z
                    if(_z != null) break;
                    _z = element;
                    added = true;
                    break;
                case 51: // Rx
                    if(_rx != null) break;
                    _rx = element;
                    added = true;
                    break;
                case 52: // Ry
                    if(_ry != null) break;
                    _ry = element;
                    added = true;
                    break;
                case 53: // Rz
                    if(_rz != null) break;
                    _rz = element;
                    added = true;
                    break;
                case 54: // Slider
                    if(_sliderCount >= MaxSliders) break;
                    _sliders[_sliderCount] = element;
                    _sliderCount++;
                    added = true;
                    break;
                case 64: // Vx
                    if(_vx != null) break;
                    _vx = element;
                    added = true;
                    break;
                case 65: // Vy
                    if(_vy != null) break;
                    _vy = element;
                    added = true;
                    break;
                case 66: // Vz
                    if(_vz != null) break;
                    _vz = element;
                    added = true;
                    break;
            }
        }
        if(!added) {
            _otherElements.Add(element);
        }
        _elementCount++;
    }

    /// <summary>
    /// Empty slots and unknown axes read as 0. additionalAxisIndex is used only for Other, where an
    /// index outside the finished array also gives 0, as index 2 does when there are two leftover
    /// elements.
    /// </summary>
    public int GetAxisValue(RawInputAxis axis, int additionalAxisIndex) {
        switch(axis) {
            case RawInputAxis.X:
                return GetValue(_x);
            case RawInputAxis.Y:
                return GetValue(_y);
            case RawInputAxis.Z:
                return GetValue(_z);
            case RawInputAxis.RX:
                return GetValue(_rx);
            case RawInputAxis.RY:
                return GetValue(_ry);
            case RawInputAxis.RZ:
                return GetValue(_rz);
            case RawInputAxis.Slider0:
                return GetValue(_sliders[0]);
            case RawInputAxis.Slider1:
                return GetValue(_sliders[1]);
            case RawInputAxis.VX:
                return GetValue(_vx);
            case RawInputAxis.VY:
                return GetValue(_vy);
            case RawInputAxis.VZ:
                return GetValue(_vz);
            case RawInputAxis.Other:
                if(additionalAxisIndex < 0 || additionalAxisIndex >= _additionalAxes.Length) return 0;
                return GetValue(_additionalAxes[additionalAxisIndex]);
            default:
                return 0;
        }
    }

    /// <summary>
    /// Repeated calls return early, so the array is built once. The list is dropped afterwards.
    /// </summary>
    public override void Finish() {
        if(_isFinished) return;
        _additionalAxes = _otherElements.ToArray();
        _otherElements = null;
        _isFinished = true;
    }

    /// <summary>
    /// Slots that were never filled are null, so they read as 0 instead of throwing.
    /// </summary>
    private static int GetValue(AxisRangeMapper element) {
        if(element == null) return 0;
        return element.ScaledValue;
    }
}
