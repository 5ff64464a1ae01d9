/*
 * Sorts HID axis elements into named slots by usage, so raw integer readings can be looked up by
 * axis kind. On usage page 1, the first element of each recognised usage claims its slot, and
 * usage 54 fills up to two slider slots. Everything else, including repeats and a third slider,
 * goes to a pending list that Finish turns into the indexed array of other axes. Named slots can
 * be read at any time, but the other array and AxisCount exist only after Finish, and AddAxis
 * needs the pending list that Finish discards.
 */
using System.Collections.Generic;
using UnityEngine;

internal class RawAxisCollector :
    AxisCollectorBase
{
    /// <summary>
    /// Caps the slider slots, so a third usage-54 element falls through to the other axes.
    /// </summary>
    private const int MaxSliderCount = 2;

    private bool finished;

    private List<HidAxisElement>
        pendingAxes;

    /// <summary>
    /// Counts every non-null element passed to AddAxis, whether slotted or not, unlike AxisCount.
    /// </summary>
    private int addedAxisCount;

    private HidAxisElement x;
    private HidAxisElement y;
    private HidAxisElement z;
    private HidAxisElement rx;
    private HidAxisElement ry;
    private HidAxisElement rz;

    private readonly HidAxisElement[] sliders;

    private HidAxisElement vx;
    private HidAxisElement vy;
    private HidAxisElement vz;

    private int sliderCount;

    private HidAxisElement[] otherAxes;

    /// <summary>
    /// Counts only the unslotted elements collected as other axes, not the named slots.
    /// </summary>
    public int AxisCount
    {
        get { return otherAxes.Length; }
    }

    public RawAxisCollector()
    {
        sliders = new HidAxisElement[MaxSliderCount];
        pendingAxes =
            new List<HidAxisElement>();
    }

    public override void AddAxis(HidAxisElement axisElement)
    {
        // Null elements are dropped without being counted.
        if (axisElement == null)
            return;

        // Stays false when the page or usage is unrecognised or the slot is already taken, which
        // routes the element to the pending list.
        bool assigned = false;
        if (axisElement.UsagePage == 1)
        {
            switch (axisElement.Usage)
            {
                case 48:
                    // Only the first element per usage is kept here, so a repeat, such as a second
                    // usage-48 axis, lands among the other axes.
                    if (x == null)
                    {
                        x = axisElement;
                        assigned = true;
                    }
                    break;
                case 49:
                    if (y == null)
                    {
                        y = axisElement;
                        assigned = true;
                    }
                    break;
                case 50:
                    if (z == null)
                    {
                        z = axisElement;
                        assigned = true;
                    }
                    break;
                case 51:
                    if (rx == null)
                    {
                        rx = axisElement;
                        assigned = true;
                    }
                    break;
                case 52:
                    if (ry == null)
                    {
                        ry = axisElement;
                        assigned = true;
                    }
                    break;
                case 53:
                    if (rz == null)
                    {
                        rz = axisElement;
                        assigned = true;
                    }
                    break;
                case 54:
                    // sliderCount indexes the next free slot, so the first slider fills sliders[0]
                    // and the second fills sliders[1].
                    if (sliderCount < MaxSliderCount)
                    {
                        sliders[sliderCount] = axisElement;
                        sliderCount++;
                        assigned = true;
                    }
                    break;
                case 64:
                    if (vx == null)
                    {
                        vx = axisElement;
                        assigned = true;
                    }
                    break;
                case 65:
                    if (vy == null)
                    {
                        vy = axisElement;
                        assigned = true;
                    }
                    break;
                case 66:
                    if (vz == null)
                    {
                        vz = axisElement;
                        assigned = true;
                    }
                    break;
            }
        }

        if (!assigned)
            pendingAxes.Add(axisElement);
        addedAxisCount++;
    }

    /// <summary>
    /// Returns the element's raw integer value without scaling, or 0 when the requested slot is
    /// empty. The index is consulted only for Other.
    /// </summary>
    public int GetRawAxisValue(
        Rewired.Platforms.RawInputAxis axis, int index)
    {
        switch (axis)
        {
            case Rewired.Platforms.RawInputAxis.X:
                return x == null
                    ? 0
                    : x.Value;

            case Rewired.Platforms.RawInputAxis.Y:
                return y == null
                    ? 0
                    : y.Value;

            case Rewired.Platforms.RawInputAxis.Z:
                return z == null
                    ? 0
                    : z.Value;

            case Rewired.Platforms.RawInputAxis.RX:
                return rx == null
                    ? 0
                    : rx.Value;

            case Rewired.Platforms.RawInputAxis.RY:
                return ry == null
                    ? 0
                    : ry.Value;

            case Rewired.Platforms.RawInputAxis.RZ:
                return rz == null
                    ? 0
                    : rz.Value;

            case Rewired.Platforms.RawInputAxis.Slider0:
                return sliders[0] == null
                    ? 0
                    : sliders[0].Value;

            case Rewired.Platforms.RawInputAxis.Slider1:
                return sliders[1] == null
                    ? 0
                    : sliders[1].Value;

            case Rewired.Platforms.RawInputAxis.VX:
                return vx == null
                    ? 0
                    : vx.Value;

            case Rewired.Platforms.RawInputAxis.VY:
                return vy == null
                    ? 0
                    : vy.Value;

            case Rewired.Platforms.RawInputAxis.VZ:
                return vz == null
                    ? 0
                    : vz.Value;

            case Rewired.Platforms.RawInputAxis.Other:
                // The index follows the order in which unslotted elements were added, and an
                // out-of-range index gives 0.
                if (index < 0 || otherAxes.Length <= index)
                    return 0;
                if (otherAxes[index] != null)
                    return otherAxes[index].Value;
                return 0;

            default:
                return 0;
        }
    }

    public override void Finish()
    {
        if (finished)
            return;

        // Freezes the unslotted elements into the indexed array, and repeat calls return early so
        // the array is built only once.
        otherAxes = pendingAxes
            .ToArray();
        pendingAxes = null;
        finished = true;
    }
}
