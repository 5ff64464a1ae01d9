/*
 * Sorts HID axis elements into named slots as they are added, then fixes the leftovers so values
 * can be read by axis kind. AddAxis routes each element on usage page 1 by its usage code to the
 * first free matching slot, with room for two sliders. Anything else goes to a pending list,
 * including a second element whose usage slot is already filled. Finish turns that list into the
 * otherAxes array and drops the list, so every AddAxis call must come before Finish, and AxisCount
 * or reads of Other axes must come after it.
 */
using Rewired.Platforms;

internal class RawAxisCollector : HidDeviceBuilder
{
    private const int MaxSliders = 2;

    /// <summary>
    /// Makes Finish run once: a second call returns early instead of copying a list that has
    /// already been set to null.
    /// </summary>
    private bool isFinished;

    /// <summary>
    /// Axes that got no named slot, kept in the order they arrived; null after Finish.
    /// </summary>
    private System.Collections.Generic.List<HidAxisElement> pendingOtherAxes;

    /// <summary>
    /// Counts every non-null element passed to AddAxis, whether it was slotted or left pending.
    /// </summary>
    private int totalAxisCount;

    private HidAxisElement xAxis;

    private HidAxisElement yAxis;

    private HidAxisElement zAxis;

    private HidAxisElement rxAxis;

    private HidAxisElement ryAxis;

    private HidAxisElement rzAxis;

    private readonly HidAxisElement[] sliders;

    private HidAxisElement vxAxis;

    private HidAxisElement vyAxis;

    private HidAxisElement vzAxis;

    /// <summary>
    /// Next free index in sliders; once it reaches 2, a third element with usage 54 falls through
    /// to the pending list.
    /// </summary>
    private int sliderCount;

    /// <summary>
    /// Index b of GetAxisValue for Other refers to this order: if the pending list received A then
    /// B, b = 1 reads B.
    /// </summary>
    private HidAxisElement[] otherAxes;

    /// <summary>
    /// Counts only the unslotted axes, so it differs from totalAxisCount whenever any named slot
    /// was filled.
    /// </summary>
    public int AxisCount => otherAxes.Length;

    public RawAxisCollector()
    {
        sliders = new HidAxisElement[2];
        pendingOtherAxes = new System.Collections.Generic.List<HidAxisElement>();
    }

    public override void AddAxis(HidAxisElement a)
    {
        if (a == null)
            return;
        // Stays false for other usage pages, unmatched usages or an already filled slot. For
        // example, a second element with usage 48 goes to pendingOtherAxes and does not replace
        // the first xAxis.
        bool added = false;
        if (a.UsagePage == 1)
        {
            switch (a.Usage)
            {
                case 48:
                {
                    if (xAxis == null)
                    {
                        xAxis = a;
                        added = true;
                    }
                    break;
                }
                case 49:
                {
                    if (yAxis == null)
                    {
                        yAxis = a;
                        added = true;
                    }
                    break;
                }
                case 50:
                {
                    if (zAxis == null)
                    {
                        zAxis = a;
                        added = true;
                    }
                    break;
                }
                case 51:
                {
                    if (rxAxis == null)
                    {
                        rxAxis = a;
                        added = true;
                    }
                    break;
                }
                case 52:
                {
                    if (ryAxis == null)
                    {
                        ryAxis = a;
                        added = true;
                    }
                    break;
                }
                case 53:
                {
                    if (rzAxis == null)
                    {
                        rzAxis = a;
                        added = true;
                    }
                    break;
                }
                case 54:
                {
                    if (sliderCount < 2)
                    {
                        sliders[sliderCount] = a;
                        sliderCount++;
                        added = true;
                    }
                    break;
                }
                case 64:
                {
                    if (vxAxis == null)
                    {
                        vxAxis = a;
                        added = true;
                    }
                    break;
                }
                case 65:
                {
                    if (vyAxis == null)
                    {
                        vyAxis = a;
                        added = true;
                    }
                    break;
                }
                case 66:
                {
                    if (vzAxis == null)
                    {
                        vzAxis = a;
                        added = true;
                    }
                    break;
                }
            }
        }
        if (!added)
            pendingOtherAxes.Add(a);
        totalAxisCount++;
    }

    /// <summary>
    /// b is read only for RawInputAxis.Other. An empty slot, or a kind with no case here, returns
    /// 0, the same value a real zero reading gives.
    /// </summary>
    public int GetAxisValue(Rewired.Platforms.RawInputAxis a, int b)
    {
        switch (a)
        {
            case RawInputAxis.VZ:
            {
                if (vzAxis == null)
                    break;
                return vzAxis.Value;
            }
            case RawInputAxis.RY:
            {
                if (ryAxis == null)
                    break;
                return ryAxis.Value;
            }
            case RawInputAxis.X:
            {
                if (xAxis == null)
                    break;
                return xAxis.Value;
            }
            case RawInputAxis.Y:
            {
                if (yAxis == null)
                    break;
                return yAxis.Value;
            }
            case RawInputAxis.Z:
            {
                if (zAxis == null)
                    break;
                return zAxis.Value;
            }
            case RawInputAxis.RX:
            {
                if (rxAxis == null)
                    break;
                return rxAxis.Value;
            }
            case RawInputAxis.RZ:
            {
                if (rzAxis == null)
                    break;
                return rzAxis.Value;
            }
            case RawInputAxis.Slider0:
            {
                if (sliders[0] == null)
                    break;
                return sliders[0].Value;
            }
            case RawInputAxis.Slider1:
            {
                if (sliders[1] == null)
                    break;
                return sliders[1].Value;
            }
            case RawInputAxis.VX:
            {
                if (vxAxis == null)
                    break;
                return vxAxis.Value;
            }
            case RawInputAxis.VY:
            {
                if (vyAxis == null)
                    break;
                return vyAxis.Value;
            }
            default:
            {
                if (a == RawInputAxis.Other)
                {
                    // A negative b, a b past the end of the array, or a null entry yields 0
                    // instead of an index error.
                    if (b >= 0 && otherAxes.Length > b && otherAxes[b] != null)
                        return otherAxes[b].Value;
                }
                break;
            }
        }
        return 0;
    }

    public override void Finish()
    {
        if (isFinished)
            return;
        // Copies the pending axes in insertion order, so the indices used for Other stay stable
        // from here on.
        otherAxes = pendingOtherAxes.ToArray();
        // Drops the list after it has been copied, which is why the isFinished check above must
        // run first.
        pendingOtherAxes = null;
        isFinished = true;
    }
}
