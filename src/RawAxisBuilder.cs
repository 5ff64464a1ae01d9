/*
 * Sorts HID axis elements into named slots by their Generic Desktop usage and reads their current
 * values back by axis name or index. AddAxis fills each slot with the first matching element and
 * queues every element no slot takes into a list. Finish turns that list into an array.
 * GetAxisValue then reads either a named slot or an indexed entry of that array, returning 0 for
 * anything empty or unknown.
 */
using System.Collections.Generic;
using Rewired.Platforms;

internal class RawAxisBuilder : AxisBuilder
{
    /// <summary>
    /// Caps the slider slots; it must match the size of _sliders allocated in the constructor and
    /// the Slider0 and Slider1 cases in GetAxisValue.
    /// </summary>
    const int MaxSliders = 2;
    bool _finished;
    /// <summary>
    /// Holds the axes no named slot claimed, until Finish copies it into _otherAxes and sets it to
    /// null.
    /// </summary>
    List<HidAxisElement> _otherAxesList;
    int _totalAxisCount;
    HidAxisElement _x;
    HidAxisElement _y;
    HidAxisElement _z;
    HidAxisElement _rotationX;
    HidAxisElement _rotationY;
    HidAxisElement _rotationZ;
    readonly HidAxisElement[] _sliders;
    HidAxisElement _vx;
    HidAxisElement _vy;
    HidAxisElement _vz;
    int _sliderCount;
    /// <summary>
    /// Indexed by the second argument of GetAxisValue; null until Finish runs.
    /// </summary>
    HidAxisElement[] _otherAxes;

    /// <summary>
    /// Counts only the axes left over after slot assignment, not the named ones; reading it before
    /// Finish throws because _otherAxes is still null.
    /// </summary>
    public int AxisCount
    {
        get
        {
            return this._otherAxes.Length;
        }
    }

    public RawAxisBuilder()
    {
        this._sliders = new HidAxisElement[2];
        this._otherAxesList = new List<HidAxisElement>();
    }

    public override void AddAxis(HidAxisElement a)
    {
        // Null elements are dropped entirely and do not count toward _totalAxisCount.
        if (a == null)
            return;
        bool flag = false;
        // Only usage page 1 (Generic Desktop) is mapped to slots; an element on any other page
        // goes straight to the other-axes list.
        if (a.UsagePage == 1)
        {
            ushort usage = a.Usage;
            switch (usage)
            {
                // Usages 48 to 53 fill X, Y, Z and their rotations; the first element of each
                // usage wins, and a later duplicate leaves flag false and is listed as an other
                // axis.
                case 48:
                    if (this._x == null)
                    {
                        this._x = a;
                        flag = true;
                    }
                    break;
                case 49:
                    if (this._y == null)
                    {
                        this._y = a;
                        flag = true;
                    }
                    break;
                case 50:
                    if (this._z == null)
                    {
                        this._z = a;
                        flag = true;
                    }
                    break;
                case 51:
                    if (this._rotationX == null)
                    {
                        this._rotationX = a;
                        flag = true;
                    }
                    break;
                case 52:
                    if (this._rotationY == null)
                    {
                        this._rotationY = a;
                        flag = true;
                    }
                    break;
                case 53:
                    if (this._rotationZ == null)
                    {
                        this._rotationZ = a;
                        flag = true;
                    }
                    break;
                case 54:
                    // A third slider finds both slots taken and is kept as an other axis; sliders
                    // arriving as A, B, C put A in slot 0, B in slot 1 and C in the list.
                    if (this._sliderCount < MaxSliders)
                    {
                        this._sliders[this._sliderCount] = a;
                        this._sliderCount++;
                        flag = true;
                    }
                    break;
                case 55:
                // These usages get no slot, so flag stays false and they too end up in the
                // other-axes list.
                case 56:
                case 57:
                case 58:
                case 59:
                case 60:
                case 61:
                case 62:
                case 63:
                    break;
                case 64:
                    if (this._vx == null)
                    {
                        this._vx = a;
                        flag = true;
                    }
                    break;
                case 65:
                    if (this._vy == null)
                    {
                        this._vy = a;
                        flag = true;
                    }
                    break;
                case 66:
                    if (this._vz == null)
                    {
                        this._vz = a;
                        flag = true;
                    }
                    break;
            }
        }
        // flag is true only when a named slot accepted the element, so each non-null element is
        // stored in exactly one place.
        if (!flag)
        {
            this._otherAxesList.Add(a);
        }
        this._totalAxisCount++;
    }

    /// <summary>
    /// Named axes map straight to their slots and ignore b; an empty slot reads as 0.
    /// </summary>
    public int GetAxisValue(RawInputAxis a, int b)
    {
        switch (a)
        {
            case RawInputAxis.X:
                if (this._x != null)
                {
                    return this._x.Value;
                }
                return 0;
            case RawInputAxis.Y:
                if (this._y != null)
                {
                    return this._y.Value;
                }
                return 0;
            case RawInputAxis.Z:
                if (this._z != null)
                {
                    return this._z.Value;
                }
                return 0;
            case RawInputAxis.XRotation:
                if (this._rotationX != null)
                {
                    return this._rotationX.Value;
                }
                return 0;
            case RawInputAxis.YRotation:
                if (this._rotationY != null)
                {
                    return this._rotationY.Value;
                }
                return 0;
            case RawInputAxis.ZRotation:
                if (this._rotationZ != null)
                {
                    return this._rotationZ.Value;
                }
                return 0;
            case RawInputAxis.Slider0:
                if (this._sliders[0] != null)
                {
                    return this._sliders[0].Value;
                }
                return 0;
            case RawInputAxis.Slider1:
                if (this._sliders[1] != null)
                {
                    return this._sliders[1].Value;
                }
                return 0;
            case RawInputAxis.Vx:
                if (this._vx != null)
                {
                    return this._vx.Value;
                }
                return 0;
            case RawInputAxis.Vy:
                if (this._vy != null)
                {
                    return this._vy.Value;
                }
                return 0;
            case RawInputAxis.Vz:
                if (this._vz != null)
                {
                    return this._vz.Value;
                }
                return 0;
        }

        // The value 1000 selects an other axis by index b, so the builder must be finished first.
        // A b outside 0 to length minus 1, or a null entry, yields 0; with three other axes, b = 2
        // reads the last one and b = 3 returns 0.
        switch ((int)a)
        {
            case 1000:
                if (b >= 0 && this._otherAxes.Length > b)
                {
                    if (this._otherAxes[b] != null)
                    {
                        return this._otherAxes[b].Value;
                    }
                }
                return 0;
        }

        return 0;
    }

    public override void Finish()
    {
        // Repeated calls do nothing, so the list is converted only once; afterwards AddAxis must
        // not receive an element that would go to the nulled list.
        if (this._finished)
            return;
        this._otherAxes = this._otherAxesList.ToArray();
        this._otherAxesList = null;
        this._finished = true;
    }
}
