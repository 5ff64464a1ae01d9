/// <summary>
/// Sorts incoming axes into fixed named slots by usage page and usage, and keeps unmatched or
/// surplus axes in a list. Finish turns that list into an array. GetSlotValue then reads each
/// slot's raw value by RawInputAxis, returning 0 for an empty slot. AxisCount and the Other branch
/// need Finish to have run first, since _otherAxesArray is set only there.
/// </summary>
internal class SlotAxisCollector : AxisCollectorBase {
    /// <summary>
    /// Holds axes that got no slot until Finish sets it to null, so every AddAxis call must come
    /// before Finish.
    /// </summary>
    private System.Collections.Generic.List<HidValueItem> _otherAxes;

    /// <summary>
    /// Counts each non-null axis passed to AddAxis, whether or not it got a slot.
    /// </summary>
    private int _addedCount;

    private const int MaxSliders = 2;

    private HidValueItem _x;

    private HidValueItem _y;

    private HidValueItem _z;

    private HidValueItem _rx;

    private HidValueItem _ry;

    private HidValueItem _rz;

    /// <summary>
    /// Filled in arrival order by usage 54 axes. _sliderCount holds the next free index, from 0 up
    /// to 2.
    /// </summary>
    private readonly HidValueItem[] _sliders;

    private HidValueItem _vx;

    private HidValueItem _vy;

    private HidValueItem _vz;

    private int _sliderCount;

    private HidValueItem[] _otherAxesArray;

    private bool _isFinished;

    public int AxisCount { get { return this._otherAxesArray.Length; } }

    public SlotAxisCollector() {
        this._sliders = new HidValueItem[2];
        this._otherAxes = new System.Collections.Generic.List<HidValueItem>();
    }

    /// <summary>
    /// The first axis with a given usage wins its slot, and a later duplicate goes to _otherAxes.
    /// For example, with two usage 48 axes, the first becomes _x. The second is added to the list
    /// and is later read through Other at its list position.
    /// </summary>
    public override void AddAxis(HidValueItem axis) {
        // A null axis is dropped before counting, so it affects neither the slots nor _addedCount.
        if (axis == null) {
            return;
        }
        // Stays false whenever a slot is already taken or the usage is not matched, which routes
        // the axis to the overflow list below.
        bool assigned = false;
        switch (axis.UsagePage) {
            case 1:
                switch (axis.Usage) {
                    case 48:
                        if (this._x == null) {
                            this._x = axis;
                            assigned = true;
                        }
                        break;
                    case 49:
                        if (this._y == null) {
                            this._y = axis;
                            assigned = true;
                        }
                        break;
                    case 50:
                        if (this._z == null) {
                            this._z = axis;
                            assigned = true;
                        }
                        break;
                    case 51:
                        if (this._rx == null) {
                            this._rx = axis;
                            assigned = true;
                        }
                        break;
                    case 52:
                        if (this._ry == null) {
                            this._ry = axis;
                            assigned = true;
                        }
                        break;
                    case 53:
                        if (this._rz == null) {
                            this._rz = axis;
                            assigned = true;
                        }
                        break;
                    case 54:
                        // A third usage 54 axis finds both slider slots full and falls through to
                        // _otherAxes.
                        if (this._sliderCount < 2) {
                            this._sliders[this._sliderCount] = axis;
                            this._sliderCount++;
                            assigned = true;
                        }
                        break;
                    case 64:
                        if (this._vx == null) {
                            this._vx = axis;
                            assigned = true;
                        }
                        break;
                    case 65:
                        if (this._vy == null) {
                            this._vy = axis;
                            assigned = true;
                        }
                        break;
                    case 66:
                        if (this._vz == null) {
                            this._vz = axis;
                            assigned = true;
                        }
                        break;
                }
                break;
        }
        // This also catches every usage page other than 1 and any usage on page 1 that no case
        // lists.
        if (!assigned) {
            this._otherAxes.Add(axis);
        }
        this._addedCount++;
    }

    /// <summary>
    /// Returns the slot's raw integer Value with no scaling, unlike the normalized floats of
    /// AxisArrayCollector. The index matters only for Other.
    /// </summary>
    public int GetSlotValue(Rewired.Platforms.RawInputAxis axis, int index) {
        switch (axis) {
            case Rewired.Platforms.RawInputAxis.X:
                return this._x != null ? this._x.Value : 0;
            case Rewired.Platforms.RawInputAxis.Y:
                return this._y != null ? this._y.Value : 0;
            case Rewired.Platforms.RawInputAxis.Z:
                return this._z != null ? this._z.Value : 0;
            case Rewired.Platforms.RawInputAxis.RX:
                return this._rx != null ? this._rx.Value : 0;
            case Rewired.Platforms.RawInputAxis.RY:
                return this._ry != null ? this._ry.Value : 0;
            case Rewired.Platforms.RawInputAxis.RZ:
                return this._rz != null ? this._rz.Value : 0;
            case Rewired.Platforms.RawInputAxis.Slider0:
                return this._sliders[0] != null ? this._sliders[0].Value : 0;
            case Rewired.Platforms.RawInputAxis.Slider1:
                return this._sliders[1] != null ? this._sliders[1].Value : 0;
            case Rewired.Platforms.RawInputAxis.VX:
                return this._vx != null ? this._vx.Value : 0;
            case Rewired.Platforms.RawInputAxis.VY:
                return this._vy != null ? this._vy.Value : 0;
            case Rewired.Platforms.RawInputAxis.VZ:
                return this._vz != null ? this._vz.Value : 0;
            case Rewired.Platforms.RawInputAxis.Other:
                // The index counts unmatched axes in the order they were added, so the first
                // unmatched axis is index 0.
                if (index < 0 || index >= this._otherAxesArray.Length) {
                    return 0;
                }
                return this._otherAxesArray[index] != null ? this._otherAxesArray[index].Value : 0;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Repeat calls return early, so the array built on the first call is kept.
    /// </summary>
    public override void Finish() {
        if (this._isFinished) {
            return;
        }
        this._otherAxesArray = this._otherAxes.ToArray();
        this._otherAxes = null;
        this._isFinished = true;
    }
}
