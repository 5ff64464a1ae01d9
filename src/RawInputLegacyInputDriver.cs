/*
 * Holds a device's HID axis elements and serves their current values by slot or by index. Both
 * mappers share a two-phase life: AddAxis is called once per element while the device is
 * described, then Finish freezes the collected list into an array. GenericAxisMapper keeps every
 * axis in arrival order and can scale values into the range -1 to 1. PlatformAxisMapper files each
 * axis into a named slot by its usage page and usage, and returns unscaled values. Queries that
 * read the frozen array must come after Finish.
 */
using System.Collections.Generic;
using Rewired.Platforms;
using Rewired.Utils;

/// <summary>
/// Contract for both mappers: feed elements through AddAxis, then call Finish once before reading
/// values.
/// </summary>
internal abstract class AxisBuilderBase
{
    public abstract void AddAxis(HidAxisElement a);
    public abstract void Finish();
}

internal class GenericAxisMapper : AxisBuilderBase
{
    /// <summary>
    /// Build-time buffer, set to null by Finish so the frozen array becomes the only store.
    /// </summary>
    private List<HidAxisElement> axisList;
    /// <summary>
    /// Frozen copy of axisList in insertion order; it is null until Finish, so every read below
    /// needs Finish first.
    /// </summary>
    private HidAxisElement[] axes;
    private bool finished;

    public GenericAxisMapper()
    {
        this.axisList = new List<HidAxisElement>();
    }

    public override void AddAxis(HidAxisElement a)
    {
        this.axisList.Add(a);
    }

    /// <summary>
    /// Out-of-range indexes give 0 rather than throwing, so a missing axis reads as centred.
    /// </summary>
    public float GetAxisValue(int index)
    {
        if (index >= 0 && index < this.axes.Length)
        {
            return this.Normalize(this.axes[index].Value);
        }
        return 0f;
    }

    /// <summary>
    /// Gives the element's RawValue cast to int, with no scaling, unlike GetAxisValue.
    /// </summary>
    public int GetAxisRawValue(int index)
    {
        if (index < 0 || index >= this.axes.Length)
        {
            return 0;
        }
        return (int)this.axes[index].RawValue;
    }

    /// <summary>
    /// The flag makes repeat calls harmless; since the list is released here, AddAxis must not
    /// follow Finish.
    /// </summary>
    public override void Finish()
    {
        if (!this.finished)
        {
            this.finished = true;
            this.axes = this.axisList.ToArray();
            this.axisList = null;
        }
    }

    /// <summary>
    /// Divides the magnitude by 65535, restores the sign and clamps, so 65535 gives 1, -32768 gives
    /// about -0.5 and -70000 clamps to -1; zero returns early.
    /// </summary>
    private float Normalize(int value)
    {
        if (value == 0)
        {
            return 0f;
        }
        return MathTools.Clamp((float)MathTools.Abs(value) / 65535f * (float)MathTools.Sign(value), -1f, 1f);
    }
}

internal class PlatformAxisMapper : AxisBuilderBase
{
    /// <summary>
    /// Size of the sliders array; any further slider element goes to the other-axes list instead.
    /// </summary>
    private const int MaxSliders = 2;

    private bool finished;

    /// <summary>
    /// Collects elements that fit no named slot, in arrival order, until Finish turns it into
    /// otherAxes.
    /// </summary>
    private List<HidAxisElement> otherAxisList;

    private int addedAxisCount;

    private HidAxisElement xAxis;

    private HidAxisElement yAxis;

    private HidAxisElement zAxis;

    private HidAxisElement xRotationAxis;

    private HidAxisElement yRotationAxis;

    private HidAxisElement zRotationAxis;

    private readonly HidAxisElement[] sliders;

    private HidAxisElement xVelocityAxis;

    private HidAxisElement yVelocityAxis;

    private HidAxisElement zVelocityAxis;

    private int sliderCount;

    private HidAxisElement[] otherAxes;

    /// <summary>
    /// Counts only the unmatched axes, not the named slots, and reads otherAxes, so it needs Finish
    /// first.
    /// </summary>
    public int AxisCount
    {
        get
        {
            return this.otherAxes.Length;
        }
    }

    public PlatformAxisMapper()
    {
        this.sliders = new HidAxisElement[MaxSliders];
        this.otherAxisList = new List<HidAxisElement>();
    }

    /// <summary>
    /// Null elements are ignored and not counted; every other element lands in exactly one place,
    /// either a named slot or the other-axes list.
    /// </summary>
    public override void AddAxis(HidAxisElement a)
    {
        if (a == null)
        {
            return;
        }
        bool handled = false;
        // Only usage page 1 is matched to named slots; elements on any other page go straight to
        // the other-axes list.
        if (a.usagePage == 1)
        {
            switch (a.usage)
            {
                case 48:
                    // The first element with a given usage takes the slot; a later duplicate
                    // leaves handled false and falls through to the other-axes list.
                    if (this.xAxis == null)
                    {
                        this.xAxis = a;
                        handled = true;
                    }
                    break;
                case 49:
                    if (this.yAxis == null)
                    {
                        this.yAxis = a;
                        handled = true;
                    }
                    break;
                case 50:
                    if (this.zAxis == null)
                    {
                        this.zAxis = a;
                        handled = true;
                    }
                    break;
                case 51:
                    if (this.xRotationAxis == null)
                    {
                        this.xRotationAxis = a;
                        handled = true;
                    }
                    break;
                case 52:
                    if (this.yRotationAxis == null)
                    {
                        this.yRotationAxis = a;
                        handled = true;
                    }
                    break;
                case 53:
                    if (this.zRotationAxis == null)
                    {
                        this.zRotationAxis = a;
                        handled = true;
                    }
                    break;
                case 54:
                    // Sliders fill positions 0 and 1 in arrival order; a third slider element is
                    // sent to the other-axes list.
                    if (this.sliderCount < MaxSliders)
                    {
                        this.sliders[this.sliderCount] = a;
                        this.sliderCount++;
                        handled = true;
                    }
                    break;
                case 64:
                    if (this.xVelocityAxis == null)
                    {
                        this.xVelocityAxis = a;
                        handled = true;
                    }
                    break;
                case 65:
                    if (this.yVelocityAxis == null)
                    {
                        this.yVelocityAxis = a;
                        handled = true;
                    }
                    break;
                case 66:
                    if (this.zVelocityAxis == null)
                    {
                        this.zVelocityAxis = a;
                        handled = true;
                    }
                    break;
            }
        }
        // The position in this list becomes the index that GetAxisValue takes for OtherAxis, so
        // arrival order matters.
        if (!handled)
        {
            this.otherAxisList.Add(a);
        }
        this.addedAxisCount++;
    }

    /// <summary>
    /// Returns the element's Value as is, with no scaling. An empty slot returns 0, the same as a
    /// centred axis. The index argument is read only for OtherAxis.
    /// </summary>
    public int GetAxisValue(RawInputAxis axis, int index)
    {
        switch (axis)
        {
            case RawInputAxis.XAxis:
                if (this.xAxis == null)
                {
                    return 0;
                }
                return this.xAxis.Value;
            case RawInputAxis.YAxis:
                if (this.yAxis == null)
                {
                    return 0;
                }
                return this.yAxis.Value;
            case RawInputAxis.ZAxis:
                if (this.zAxis == null)
                {
                    return 0;
                }
                return this.zAxis.Value;
            case RawInputAxis.XAxisRotation:
                if (this.xRotationAxis == null)
                {
                    return 0;
                }
                return this.xRotationAxis.Value;
            case RawInputAxis.YAxisRotation:
                if (this.yRotationAxis == null)
                {
                    return 0;
                }
                return this.yRotationAxis.Value;
            case RawInputAxis.ZAxisRotation:
                if (this.zRotationAxis == null)
                {
                    return 0;
                }
                return this.zRotationAxis.Value;
            case RawInputAxis.Slider0:
                if (this.sliders[0] == null)
                {
                    return 0;
                }
                return this.sliders[0].Value;
            case RawInputAxis.Slider1:
                if (this.sliders[1] == null)
                {
                    return 0;
                }
                return this.sliders[1].Value;
            case RawInputAxis.XAxisVelocity:
                if (this.xVelocityAxis == null)
                {
                    return 0;
                }
                return this.xVelocityAxis.Value;
            case RawInputAxis.YAxisVelocity:
                if (this.yVelocityAxis == null)
                {
                    return 0;
                }
                return this.yVelocityAxis.Value;
            case RawInputAxis.ZAxisVelocity:
                if (this.zVelocityAxis == null)
                {
                    return 0;
                }
                return this.zVelocityAxis.Value;
            case RawInputAxis.OtherAxis:
                // Reading otherAxes here needs Finish to have run first; an index outside the
                // array gives 0.
                if (index < 0 || this.otherAxes.Length <= index)
                {
                    return 0;
                }
                if (this.otherAxes[index] == null)
                {
                    return 0;
                }
                return this.otherAxes[index].Value;
        }
        return 0;
    }

    /// <summary>
    /// Unlike the named slots, which fill as elements arrive, the other-axes array exists only
    /// after this runs.
    /// </summary>
    public override void Finish()
    {
        if (!this.finished)
        {
            this.otherAxes = this.otherAxisList.ToArray();
            this.otherAxisList = null;
            this.finished = true;
        }
    }
}
