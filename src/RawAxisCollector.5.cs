/*
 * Sorts HID axis elements into fixed slots by usage as they are added, then serves their current
 * values by axis kind. AddAxis fills the named fields and the two-entry slider array, and sends
 * everything else into a growing list. Finish freezes that list into the array read by AxisCount
 * and by the Other case of GetAxisValue. So every AddAxis call comes before Finish, and extra-axis
 * reads come after it.
 */
using System.Collections.Generic;
using Rewired.Platforms;

internal class RawAxisCollector : AxisBuilderBase
{
    /// <summary>
    /// Makes a second Finish call return early instead of rebuilding from the released list.
    /// </summary>
    private bool _isFinished;
    /// <summary>
    /// Holds axes that got no named slot, in arrival order, until Finish copies them out and sets
    /// this to null.
    /// </summary>
    private List<HidAxisElement> _extraAxisList;
    /// <summary>
    /// Counts every non-null axis passed in, whether it got a slot or went to the extras.
    /// </summary>
    private int _addedCount;
    private const int MaxSliders = 2;
    /// <summary>
    /// Counts only the extra axes, not named slots or sliders, and reads the array Finish creates.
    /// </summary>
    public int AxisCount{get{return _extraAxes.Length;}}
    private HidAxisElement _x;
    private HidAxisElement _y;
    private HidAxisElement _z;
    private HidAxisElement _rx;
    private HidAxisElement _ry;
    private HidAxisElement _rz;
    /// <summary>
    /// Filled in arrival order up to MaxSliders, with _sliderCount marking the next free entry.
    /// </summary>
    private readonly HidAxisElement[] _sliders = new HidAxisElement[ 2 ];
    private HidAxisElement _vx;
    private HidAxisElement _vy;
    private HidAxisElement _vz;
    private int _sliderCount;
    private HidAxisElement [] _extraAxes;
    public RawAxisCollector()
    {
        _extraAxisList = new List<HidAxisElement>();
    }
    public override void AddAxis( HidAxisElement axis )
    {
        if ( axis == null )
            return;
        // Stays false for axes off usage page 1, for unmatched usages, and for a usage whose slot
        // is taken, so all of these land in the extra list.
        bool assigned = false;
        if ( axis.UsagePage == 1 )
        {
            switch ( axis.Usage )
            {
            // The first axis of each usage keeps its slot, so a second usage-48 axis leaves _x
            // unchanged and goes to the extras.
            case 48:
                if ( _x == null )
                {
                    _x = axis;
                    assigned = true;
                }
                break;
            case 49:
                if ( _y == null )
                {
                    _y = axis;
                    assigned = true;
                }
                break;
            case 50:
                if ( _z == null )
                {
                    _z = axis;
                    assigned = true;
                }
                break;
            case 51:
                if ( _rx == null )
                {
                    _rx = axis;
                    assigned = true;
                }
                break;
            case 52:
                if ( _ry == null )
                {
                    _ry = axis;
                    assigned = true;
                }
                break;
            case 53:
                if ( _rz == null )
                {
                    _rz = axis;
                    assigned = true;
                }
                break;
            case 54:
                // A third usage-54 axis finds both entries full, stays unassigned and becomes an
                // extra axis.
                if ( _sliderCount >= MaxSliders )
                    break;
                _sliders[ _sliderCount ] = axis;
                _sliderCount++;
                assigned = true;
                break;
            case 64:
                if ( _vx == null )
                {
                    _vx = axis;
                    assigned = true;
                }
                break;
            case 65:
                if ( _vy == null )
                {
                    _vy = axis;
                    assigned = true;
                }
                break;
            case 66:
                if ( _vz == null )
                {
                    _vz = axis;
                    assigned = true;
                }
                break;
            default:
                break;
            }
        }
        if ( !assigned )
            _extraAxisList.Add( axis );
        _addedCount++;
    }
    /// <summary>
    /// Returns the live Value of the requested slot, or 0 when that slot was never filled, so an
    /// absent axis reads the same as one at zero. For Other, index picks an extra axis in the order
    /// it was added; with three extras, index 3 or -1 yields 0.
    /// </summary>
    public int GetAxisValue( RawInputAxis axis, int index )
    {
        switch ( axis )
        {
        case RawInputAxis.X:
            if ( _x == null )
            {
                return 0;
            }
            return _x.Value;
        case RawInputAxis.Y:
            if ( _y != null )
            {
                return _y.Value;
            }
            return 0;
        case RawInputAxis.Z:
            if ( _z == null )
            {
                return 0;
            }
            return _z.Value;
        case RawInputAxis.RX:
            if ( _rx != null )
            {
                return _rx.Value;
            }
            return 0;
        case RawInputAxis.RY:
            if ( _ry == null )
            {
                return 0;
            }
            return _ry.Value;
        case RawInputAxis.RZ:
            if ( _rz != null )
            {
                return _rz.Value;
            }
            return 0;
        case RawInputAxis.Slider0:
            if ( _sliders[ 0 ] != null )
            {
                return _sliders[ 0 ].Value;
            }
            return 0;
        case RawInputAxis.Slider1:
            if ( _sliders[ 1 ] == null )
            {
                return 0;
            }
            return _sliders[ 1 ].Value;
        case RawInputAxis.VX:
            if ( _vx == null )
            {
                return 0;
            }
            return _vx.Value;
        case RawInputAxis.VY:
            if ( _vy != null )
            {
                return _vy.Value;
            }
            return 0;
        case RawInputAxis.VZ:
            if ( _vz == null )
            {
                return 0;
            }
            return _vz.Value;
        case RawInputAxis.Other:
            if ( index < 0 )
            {
                return 0;
            }
            if ( _extraAxes.Length > index )
            {
                if ( _extraAxes[ index ] != null )
                {
                    return _extraAxes[ index ].Value;
                }
                return 0;
            }
            return 0;
        }
        // Any RawInputAxis value without a case also reads as 0.
        return 0;
    }
    public override void Finish()
    {
        if ( _isFinished )
            return;
        _extraAxes = _extraAxisList.ToArray();
        _extraAxisList = null;
        _isFinished = true;
    }
}
