/*
 * Sorts the HID axis elements reported for a device into fixed slots by their generic-desktop
 * usage, then answers value queries slot by slot. AddAxis is called once per element. The first
 * element of each usage takes its slot, and up to two sliders fill in arrival order. Every other
 * element goes to an overflow list, including duplicates, other usage pages and unknown usages.
 * Finish freezes that list into an array, which axisCount and the Other case of GetAxisValue read,
 * so both need Finish to have run first.
 */
using System.Collections.Generic;
using Rewired.Platforms;

internal class AxisCollector : AxisBuilder
{
    /// <summary>
    /// A third slider usage finds both slots full and falls into the overflow list.
    /// </summary>
    private const int SLIDER_COUNT = 2;

    private const int USAGE_PAGE_GENERIC_DESKTOP = 0x01;
    private const int USAGE_X = 0x30;
    private const int USAGE_Y = 0x31;
    private const int USAGE_Z = 0x32;
    private const int USAGE_RX = 0x33;
    private const int USAGE_RY = 0x34;
    private const int USAGE_RZ = 0x35;
    private const int USAGE_SLIDER = 0x36;
    private const int USAGE_VX = 0x40;
    private const int USAGE_VY = 0x41;
    private const int USAGE_VZ = 0x42;

    /// <summary>
    /// Without this guard, a second Finish would call ToArray on the list that the first call set
    /// to null.
    /// </summary>
    private bool _finished;
    private List<HidElement>
 _axisCalibratorInputs;
    /// <summary>
    /// Counts every non-null element passed to AddAxis, whether it was slotted or overflowed.
    /// </summary>
    private int _numAxes;

    private HidElement _xAxis;
    private HidElement _yAxis;
    private HidElement _zAxis;
    /// <summary>
    /// RX, RY and RZ usages are stored in _rAxis, _uAxis and _vAxis respectively.
    /// </summary>
    private HidElement _rAxis;
    private HidElement _uAxis;
    private HidElement _vAxis;
    private readonly HidElement[] _sliders;
    private HidElement _vxAxis;
    private HidElement _vyAxis;
    private HidElement _vzAxis;
    private int _numSliders;
    private HidElement[] _axisCalibratorInputArray;

    /// <summary>
    /// Counts only the overflow elements, not the slotted ones, and reads the array that exists
    /// only after Finish.
    /// </summary>
    public int axisCount { get { return _axisCalibratorInputArray.Length; } }

    public AxisCollector()
    {
        _sliders = new HidElement[SLIDER_COUNT];
        _axisCalibratorInputs = new List<HidElement>();
    }

    public override void AddAxis(HidElement axis)
    {
        if (axis == null) return;
        // Stays false when the page is not 0x01, the usage is not matched, or the slot is already
        // taken. For example, a second element with page 0x01 and usage 0x30 finds _xAxis set and
        // goes to the overflow list.
        bool assigned = false;
        if (axis.usagePage == USAGE_PAGE_GENERIC_DESKTOP)
        {
            switch (axis.usageId)
            {
                case USAGE_X:
                    if (_xAxis == null)
                    {
                        _xAxis = axis;
                        assigned = true;
                    }
                    break;
                case USAGE_Y:
                    if (_yAxis == null)
                    {
                        _yAxis = axis;
                        assigned = true;
                    }
                    break;
                case USAGE_Z:
                    if (_zAxis == null)
                    {
                        _zAxis = axis;
                        assigned = true;
                    }
                    break;
                case USAGE_RX:
                    if (_rAxis == null)
                    {
                        _rAxis = axis;
                        assigned = true;
                    }
                    break;
                case USAGE_RY:
                    if (_uAxis == null)
                    {
                        _uAxis = axis;
                        assigned = true;
                    }
                    break;
                case USAGE_RZ:
                    if (_vAxis == null)
                    {
                        _vAxis = axis;
                        assigned = true;
                    }
                    break;
                case USAGE_SLIDER:
                    // The first slider goes to index 0, the second to index 1, and any later one
                    // is not slotted.
                    if (_numSliders < SLIDER_COUNT)
                    {
                        _sliders[_numSliders] = axis;
                        _numSliders++;
                        assigned = true;
                    }
                    break;
                case USAGE_VX:
                    if (_vxAxis == null)
                    {
                        _vxAxis = axis;
                        assigned = true;
                    }
                    break;
                case USAGE_VY:
                    if (_vyAxis == null)
                    {
                        _vyAxis = axis;
                        assigned = true;
                    }
                    break;
                case USAGE_VZ:
                    if (_vzAxis == null)
                    {
                        _vzAxis = axis;
                        assigned = true;
                    }
                    break;
            }
        }
        if (!assigned) _axisCalibratorInputs.Add(axis);
        _numAxes++;
    }

    public int GetAxisValue(RawInputAxis axis, int index)
    {
        switch (axis)
        {
            // An empty slot reads as 0, the same value returned for an unknown axis or a bad Other
            // index.
            case RawInputAxis.X: return _xAxis == null ? 0 : _xAxis.Value;
            case RawInputAxis.Y: return _yAxis == null ? 0 : _yAxis.Value;
            case RawInputAxis.Z: return _zAxis == null ? 0 : _zAxis.Value;
            case RawInputAxis.RX: return _rAxis == null ? 0 : _rAxis.Value;
            case RawInputAxis.RY: return _uAxis == null ? 0 : _uAxis.Value;
            case RawInputAxis.RZ: return _vAxis == null ? 0 : _vAxis.Value;
            case RawInputAxis.Slider0: return _sliders[0] == null ? 0 : _sliders[0].Value;
            case RawInputAxis.Slider1: return _sliders[1] == null ? 0 : _sliders[1].Value;
            case RawInputAxis.VX: return _vxAxis == null ? 0 : _vxAxis.Value;
            case RawInputAxis.VY: return _vyAxis == null ? 0 : _vyAxis.Value;
            case RawInputAxis.VZ: return _vzAxis == null ? 0 : _vzAxis.Value;
            case RawInputAxis.Other:
                // The index picks among the overflow elements in the order AddAxis received them.
                // For example, with three of them, index 3 or -1 returns 0.
                if (index < 0 || _axisCalibratorInputArray.Length <= index) return 0;
                if (_axisCalibratorInputArray[index] == null) return 0;
                return _axisCalibratorInputArray[index].Value;
            default:
                return 0;
        }
    }

    public override void Finish()
    {
        if (_finished) return;
        // Keeps the overflow elements in arrival order. After this, an overflow element added by
        // AddAxis would hit the null list, so every axis must be added before Finish.
        _axisCalibratorInputArray = _axisCalibratorInputs.ToArray();
        _axisCalibratorInputs = null;
        _finished = true;
    }
}
