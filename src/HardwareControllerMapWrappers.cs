/*
 * Gathers a device's HID axes into sinks. Callers first pass each axis to AddAxis, then call
 * Finish, which freezes the collected list into an array. NormalizedAxisSource keeps axes in the
 * order they arrive and reads them back by index, either scaled to -1..1 or as a code.
 * RawInputAxisMap puts Generic Desktop axes into named slots by usage and stores every other axis
 * as an additional axis that is read by index. All index-based reads and AxisCount use the array
 * that Finish builds, so Finish must run before them and after the last AddAxis.
 */
using System.Collections.Generic;

using Rewired.Platforms;
using Rewired.Utils;


/// <summary>
/// Axis sink - collects axes and finalizes them into arrays.
/// </summary>
internal abstract class AxisSinkBase
{
    public abstract void AddAxis(HidAxis axis);
    /// <summary>
    /// The implementations here ignore repeated calls, and after the first call their pool is null,
    /// so no more axes can be added.
    /// </summary>
    public abstract void Finish();
}

/// <summary>
/// Axis sink that returns normalized axis values by index.
/// </summary>
internal class NormalizedAxisSource : AxisSinkBase
{
    List<HidAxis> _pool;
    HidAxis[] _array;

    bool _isFinished;

    public NormalizedAxisSource()
    {
        _pool = new List<HidAxis>();
    }

    public override void AddAxis(HidAxis axis)
    {
        _pool.Add(axis);
    }

    public float GetNormalizedValue(int index)
    {
        // Out-of-range indexes give 0 instead of throwing. _array is only set by Finish, so this
        // must not run before it.
        if (index < 0 || index >= _array.Length) return 0.0f;
        // The calibrated value depends only on Value, which is passed straight through.
        return GetCalibratedAxisValue(_array[index].Value);
    }

    public int GetAxisCode(int index)
    {
        if (index < 0 || index >= _array.Length) return 0;
        // RawValue is truncated to int to form the axis code.
        return (int)_array[index].RawValue;
    }

    public override void Finish()
    {
        if (_isFinished) return;
        _isFinished = true;
        // The array is a snapshot of the pool. Axes added later cannot reach it, because the pool
        // is released here.
        _array = _pool.ToArray();
        _pool = null; // dereference the pool
    }

    float GetCalibratedAxisValue(int value)
    {
        if (value == 0) return 0.0f;
        // This equals value / 65535, clamped. For example, 32767 gives about 0.5, -65535 gives -1,
        // and 70000 clamps to 1. A zero returns early.
        return MathTools.Clamp(MathTools.Abs(value) / 65535f * MathTools.Sign(value), -1.0f, 1.0f);
    }
}

/// <summary>
/// Axis sink that sorts generic desktop axes by their HID usage.
/// </summary>
internal class RawInputAxisMap : AxisSinkBase
{
    /// <summary>
    /// A third or later slider is not dropped. It goes into the additional axes.
    /// </summary>
    const int MaxSliderCount = 2;

    bool _isFinished;
    List<HidAxis> _pool;
    int _axisCount;

    HidAxis _xAxis;
    HidAxis _yAxis;
    HidAxis _zAxis;
    HidAxis _rxAxis;
    HidAxis _ryAxis;
    HidAxis _rzAxis;

    readonly HidAxis[] _sliders;

    HidAxis _vxAxis;
    HidAxis _vyAxis;
    HidAxis _vzAxis;

    int _sliderCount;
    HidAxis[] _additionalAxes;

    public int AxisCount
    {
        // This counts only the additional axes, not the filled named slots, and it is valid only
        // after Finish.
        get { return _additionalAxes.Length; }
    }

    public RawInputAxisMap()
    {
        _sliders = new HidAxis[MaxSliderCount];
        _pool = new List<HidAxis>();
    }

    public override void AddAxis(HidAxis axis)
    {
        if (axis == null) return;
        bool wasAdded = false;
        // Usage page 1 is HID Generic Desktop. Usages 48–53 are X, Y, Z, Rx, Ry and Rz, 54 is
        // Slider, and 64–66 are Vx, Vy and Vz.
        if (axis.UsagePage == 1)
        {
            switch (axis.Usage)
            {
                case 48:
                    // The first axis with a given usage wins. A duplicate leaves wasAdded false
                    // and falls through to the additional pool.
                    if (_xAxis == null)
                    {
                        _xAxis = axis;
                        wasAdded = true;
                    }
                    break;
                case 49:
                    if (_yAxis == null)
                    {
                        _yAxis = axis;
                        wasAdded = true;
                    }
                    break;
                case 50:
                    if (_zAxis == null)
                    {
                        _zAxis = axis;
                        wasAdded = true;
                    }
                    break;
                case 51:
                    if (_rxAxis == null)
                    {
                        _rxAxis = axis;
                        wasAdded = true;
                    }
                    break;
                case 52:
                    if (_ryAxis == null)
                    {
                        _ryAxis = axis;
                        wasAdded = true;
                    }
                    break;
                case 53:
                    if (_rzAxis == null)
                    {
                        _rzAxis = axis;
                        wasAdded = true;
                    }
                    break;
                case 54:
                    if (_sliderCount < MaxSliderCount)
                    {
                        // Sliders fill slots 0 then 1 in the order they arrive.
                        _sliders[_sliderCount] = axis;
                        _sliderCount += 1;
                        wasAdded = true;
                    }
                    break;
                case 64:
                    if (_vxAxis == null)
                    {
                        _vxAxis = axis;
                        wasAdded = true;
                    }
                    break;
                case 65:
                    if (_vyAxis == null)
                    {
                        _vyAxis = axis;
                        wasAdded = true;
                    }
                    break;
                case 66:
                    if (_vzAxis == null)
                    {
                        _vzAxis = axis;
                        wasAdded = true;
                    }
                    break;
                default:
                    break;
            }
        }
        // All unassigned axes are treated as additional axes
        if (!wasAdded) _pool.Add(axis);
        // Every non-null axis is counted here, whether it went to a named slot or to the pool.
        _axisCount += 1;
    }

    /// <summary>
    /// Gets the raw value for a specific axis.
    /// </summary>
    /// <param name="axis">The axis to get the value for.</param>
    /// <param name="index">Index of the additional axis, if one is requested.</param>
    /// <returns>The axis value.</returns>
    public int GetRawValue(RawInputAxis axis, int index)
    {

        // An empty named slot or an unknown enum value reads as 0, so callers cannot tell it apart
        // from an axis at rest.
        switch (axis)
        {

            case RawInputAxis.X:
                if (_xAxis == null) return 0; else return _xAxis.Value;

            case RawInputAxis.Y:
                if (_yAxis == null) return 0; else return _yAxis.Value;

            case RawInputAxis.Z:
                if (_zAxis == null) return 0; else return _zAxis.Value;

            case RawInputAxis.Rx:
                if (_rxAxis == null) return 0; else return _rxAxis.Value;

            case RawInputAxis.Ry:
                if (_ryAxis == null) return 0; else return _ryAxis.Value;

            case RawInputAxis.Rz:
                if (_rzAxis == null) return 0; else return _rzAxis.Value;

            case RawInputAxis.Slider0:
                if (_sliders[0] == null) return 0; else return _sliders[0].Value;

            case RawInputAxis.Slider1:
                if (_sliders[1] == null) return 0; else return _sliders[1].Value;

            case RawInputAxis.Vx:
                if (_vxAxis == null) return 0; else return _vxAxis.Value;

            case RawInputAxis.Vy:
                if (_vyAxis == null) return 0; else return _vyAxis.Value;

            case RawInputAxis.Vz:
                if (_vzAxis == null) return 0; else return _vzAxis.Value;

            case RawInputAxis.Additional:
                {
                    // Index is a position among the additional axes, in the order they were added,
                    // and not among all axes. Before Finish, _additionalAxes is null.
                    if (index < 0 || _additionalAxes.Length <= index) return 0;
                    if (_additionalAxes[index] == null) return 0; else return _additionalAxes[index].Value;
                }

            default:
                return 0;

        }

    }

    public override void Finish()
    {
        if (_isFinished) return;
        _isFinished = true;
        // This builds the additional axes from the pool in insertion order. The guard above keeps
        // a second call from reading the released pool.
        _additionalAxes = _pool.ToArray();
        _pool = null; // dereference the pool
    }
}
