/*
 * Sorts the axis descriptions reported for a device into fixed slots by Generic Desktop usage,
 * then returns calibrated readings by axis kind. AddAxis is called once per axis; the first axis
 * of each usage takes its slot, sliders fill up to two slots, and all the rest queue in a
 * temporary list. Finish turns that list into the array behind the Other kind and
 * FinishedAxisCount, so it must run after the last AddAxis and before either is used.
 */
using System.Collections.Generic;
using Rewired.Platforms;

internal class RawInputAxisCollector : AxisBuilder {

    /// <summary>
    /// Size of the slider slot array; Slider1 and Slider2 read indexes 0 and 1.
    /// </summary>
    private const int maxSliderAxes = 2;

    private bool axisArrayCreated;
    /// <summary>
    /// Holds axes that got no fixed slot, in the order they were added, until Finish copies them to
    /// _axes.
    /// </summary>
    private List<ReportAxis> _otherAxesTemp;
    /// <summary>
    /// Counts every non-null axis passed to AddAxis, whether it took a slot or went to the leftover
    /// list.
    /// </summary>
    private int _axisCount;
    private ReportAxis _xAxis;
    private ReportAxis _yAxis;
    private ReportAxis _zAxis;
    private ReportAxis _rotationXAxis;
    private ReportAxis _rotationYAxis;
    private ReportAxis _rotationZAxis;
    private readonly ReportAxis[] _sliderAxes;
    private ReportAxis _vxAxis;
    private ReportAxis _vyAxis;
    private ReportAxis _vzAxis;
    private int _sliderCount;
    private ReportAxis[] _axes;

    public int FinishedAxisCount {
        get {
            // Throws until Finish has set _axes, and counts only the leftover axes, not the
            // slotted ones.
            return _axes.Length;
        }
    }

    public RawInputAxisCollector() {
        _sliderAxes = new ReportAxis[maxSliderAxes];
        _otherAxesTemp = new List<ReportAxis>();
    }

    public override void AddAxis(ReportAxis info) {
        // A null axis is dropped and not counted.
        if(info == null) return;

        // Stays false for other usage pages, unknown usages, duplicates and extra sliders, which
        // sends the axis to the leftover list.
        bool assigned = false;

        if(info.usagePage == 1) { // Generic Desktop
            switch(info.usage) {
                case 0x30: // X
                    if(_xAxis == null) {
                        _xAxis = info;
                        assigned = true;
                    }
                    break;
                case 0x31: // Y
                    if(_yAxis == null) {
                        _yAxis = info;
                        assigned = true;
                    }
                    break;
                case 0x32: // Z
                    if(_zAxis == null) {
                        _zAxis = info;
                        assigned = true;
                    }
                    break;
                case 0x33: // Rx
                    if(_rotationXAxis == null) {
                        _rotationXAxis = info;
                        assigned = true;
                    }
                    break;
                case 0x34: // Ry
                    if(_rotationYAxis == null) {
                        _rotationYAxis = info;
                        assigned = true;
                    }
                    break;
                case 0x35: // Rz
                    if(_rotationZAxis == null) {
                        _rotationZAxis = info;
                        assigned = true;
                    }
                    break;
                case 0x36: // Slider
                    // With three slider axes, the first two fill slots 0 and 1 and the third
                    // becomes a leftover read through Other.
                    if(_sliderCount < maxSliderAxes) {
                        _sliderAxes[_sliderCount] = info;
                        _sliderCount++;
                        assigned = true;
                    }
                    break;
                case 0x40: // Vx
                    if(_vxAxis == null) {
                        _vxAxis = info;
                        assigned = true;
                    }
                    break;
                case 0x41: // Vy
                    if(_vyAxis == null) {
                        _vyAxis = info;
                        assigned = true;
                    }
                    break;
                case 0x42: // Vz
                    if(_vzAxis == null) {
                        _vzAxis = info;
                        assigned = true;
                    }
                    break;
            }
        }

        // A second X axis, for example, lands here, so Other index 0 would read it if it were the
        // first leftover. Since Finish sets the list to null, AddAxis must not run after Finish.
        if(!assigned) {
            _otherAxesTemp.Add(info);
        }
        _axisCount++;
    }

    /// <summary>
    /// Slot kinds return 0 when no matching axis was added; genericElementIndex matters only for
    /// Other.
    /// </summary>
    public int GetAxisValue(RawInputAxis rawInputAxisType, int genericElementIndex) {
        switch(rawInputAxisType) {
            case RawInputAxis.XAxis:
                return _xAxis != null ? _xAxis.CalibratedValue : 0;
            case RawInputAxis.YAxis:
                return _yAxis != null ? _yAxis.CalibratedValue : 0;
            case RawInputAxis.ZAxis:
                return _zAxis != null ? _zAxis.CalibratedValue : 0;
            case RawInputAxis.RotationXAxis:
                return _rotationXAxis != null ? _rotationXAxis.CalibratedValue : 0;
            case RawInputAxis.RotationYAxis:
                return _rotationYAxis != null ? _rotationYAxis.CalibratedValue : 0;
            case RawInputAxis.RotationZAxis:
                return _rotationZAxis != null ? _rotationZAxis.CalibratedValue : 0;
            case RawInputAxis.Slider1:
                return _sliderAxes[0] != null ? _sliderAxes[0].CalibratedValue : 0;
            case RawInputAxis.Slider2:
                return _sliderAxes[1] != null ? _sliderAxes[1].CalibratedValue : 0;
            case RawInputAxis.Vx:
                return _vxAxis != null ? _vxAxis.CalibratedValue : 0;
            case RawInputAxis.Vy:
                return _vyAxis != null ? _vyAxis.CalibratedValue : 0;
            case RawInputAxis.Vz:
                return _vzAxis != null ? _vzAxis.CalibratedValue : 0;
            case RawInputAxis.Other:
                // Indexes the leftover axes in their add order; indexes outside the array return
                // 0, but _axes must already exist, so Finish has to run first.
                if(genericElementIndex < 0 || genericElementIndex >= _axes.Length) return 0;
                return _axes[genericElementIndex] != null ? _axes[genericElementIndex].CalibratedValue : 0;
            default:
                return 0;
        }
    }

    public override void Finish() {
        // Later calls return here, since the temporary list has already been cleared.
        if(axisArrayCreated) return;

        _axes = _otherAxesTemp.ToArray();
        _otherAxesTemp = null;
        axisArrayCreated = true;
    }
}
