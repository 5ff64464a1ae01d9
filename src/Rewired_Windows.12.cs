/// <summary>
/// Collects axis entries while a device is being described, then freezes them into arrays that can
/// be read by position or by role. AxisBuffer keeps every added axis in the order it was added and
/// reads each one back as a normalized float or as an id. RawAxisMapper sorts axes on usage page 1
/// into fixed role slots and keeps all the others as numbered extras. Both classes expect all
/// AddAxis calls to come first and a single Finish call to follow. Finish turns the pending list
/// into the array that the read methods index, and then it drops the list.
/// </summary>
internal class AxisBuffer : KTChiwdxGubOKbIpLiZAWSTaCtKj
{
    /// <summary>
    /// Filled by AddAxis in call order. It becomes null once Finish copies it into axes.
    /// </summary>
    private System.Collections.Generic.List<AxisEntry>
        pendingAxes;

    /// <summary>
    /// Null until Finish runs. Positions match the order in which the axes were added.
    /// </summary>
    private AxisEntry[] axes;

    private bool isFinished;

    public AxisBuffer()
    {
        pendingAxes =
            new System.Collections.Generic.List<AxisEntry>();
    }

    public override void AddAxis(AxisEntry axis)
    {
        pendingAxes.Add(axis);
    }

    public float GetNormalizedValue(int index)
    {
        // An out-of-range index gives 0 rather than throwing. Finish must already have set axes.
        if (index < 0 || index >= axes.Length) {
            return 0f;
        }
        return NormalizeRawValue
        (
            axes[index]
            .Value
        );
    }

    public int GetElementId(int index)
    {
        if (index < 0 || index >= axes.Length) {
            return 0;
        }
        // The id is the entry's rawValue cast to int. A result of 0 can also mean the index was
        // out of range.
        return (int)(
                axes[index]
                .rawValue);
    }

    public override void Finish()
    {
        // Only the first call takes effect, so later calls keep the existing array.
        if (!isFinished) {
            isFinished = true;
            axes = pendingAxes.ToArray();
            pendingAxes = null;
        }
    }

    private float NormalizeRawValue(int rawValue)
    {
        // Zero returns early as 0f, before any division or sign handling.
        if (rawValue == 0) {
            return 0f;
        }
        // The magnitude is divided by 65535, the sign is put back, and the result is clamped. For
        // example, 32768 gives about 0.5, -65535 gives -1, and anything beyond ±65535 stays at ±1.
        return Rewired.Utils.MathTools.Clamp
        (
            Rewired.Utils.MathTools.Abs(rawValue) / 65535f *
            Rewired.Utils.MathTools.Sign(rawValue),
            -1f,
            1f
        );
    }
}

/// <summary>
/// Sends each axis to at most one place: a matching empty role slot, or otherwise the extras list.
/// </summary>
internal class RawAxisMapper : KTChiwdxGubOKbIpLiZAWSTaCtKj
{
    /// <summary>
    /// The number of usage 54 axes kept as sliders. Any further usage 54 axis becomes an extra.
    /// </summary>
    private const int MaxSliderAxes = 2;

    private bool isFinished;

    private System.Collections.Generic.List<AxisEntry>
        pendingExtraAxes;

    private int addedAxisCount;

    private AxisEntry leftThumbX;

    private AxisEntry leftThumbY;

    private AxisEntry rightThumbX;

    private AxisEntry rightThumbY;

    private AxisEntry leftTrigger;

    private AxisEntry rightTrigger;

    private readonly AxisEntry[]
        sliderAxes;

    private AxisEntry dPad;

    private AxisEntry rt;

    private AxisEntry lt;

    private int sliderAxisCount;

    private AxisEntry[] extraAxes;

    /// <summary>
    /// Counts only the extras, not the axes in role slots. It is valid only after Finish.
    /// </summary>
    public int AxisCount
    {
        get {
            return extraAxes.Length;
        }
    }

    public RawAxisMapper()
    {
        sliderAxes =
            new AxisEntry[
                RawAxisMapper
                .MaxSliderAxes];
        pendingExtraAxes =
            new System.Collections.Generic.List<AxisEntry>();
    }

    public override void AddAxis(AxisEntry axis)
    {
        // A null axis is ignored and is not counted.
        if (axis == null) {
            return;
        }
        bool assigned = false;
        // Only usage page 1 axes can fill a role slot. Axes on other pages go straight to extras.
        if (axis.UsagePage == 1) {
            // The first axis with a given usage takes its slot, and a later axis with the same
            // usage becomes an extra. For example, usages 48, 48, 54, 54, 54 give leftThumbX,
            // extra 0, slider 0, slider 1 and extra 1.
            switch (axis.Usage) {
            case 48:
                if (leftThumbX == null) {
                    leftThumbX = axis;
                    assigned = true;
                }
                break;
            case 49:
                if (leftThumbY == null) {
                    leftThumbY = axis;
                    assigned = true;
                }
                break;
            case 50:
                if (rightThumbX == null) {
                    rightThumbX = axis;
                    assigned = true;
                }
                break;
            case 51:
                if (rightThumbY == null) {
                    rightThumbY = axis;
                    assigned = true;
                }
                break;
            case 52:
                if (leftTrigger == null) {
                    leftTrigger = axis;
                    assigned = true;
                }
                break;
            case 53:
                if (rightTrigger == null) {
                    rightTrigger = axis;
                    assigned = true;
                }
                break;
            case 54:
                if (sliderAxisCount < RawAxisMapper
                        .MaxSliderAxes) {
                    sliderAxes[sliderAxisCount] = axis;
                    sliderAxisCount++;
                    assigned = true;
                }
                break;
            case 64:
                if (dPad == null) {
                    dPad = axis;
                    assigned = true;
                }
                break;
            case 65:
                if (rt == null) {
                    rt = axis;
                    assigned = true;
                }
                break;
            case 66:
                if (lt == null) {
                    lt = axis;
                    assigned = true;
                }
                break;
            }
        }
        if (!assigned) {
            pendingExtraAxes.Add(axis);
        }
        addedAxisCount++;
    }

    /// <summary>
    /// Returns the Value of the axis that fills the requested role, or 0 if no axis was assigned to
    /// that role. The index is used only for Extra.
    /// </summary>
    public int GetAxisValue(
        Rewired.Platforms.RawInputAxis axis,
        int index
    )
    {
        switch (axis) {
        case Rewired.Platforms.RawInputAxis.LeftThumbX:
            if (leftThumbX == null) {
                return 0;
            }
            return leftThumbX
                   .Value;
        case Rewired.Platforms.RawInputAxis.LeftThumbY:
            if (leftThumbY == null) {
                return 0;
            }
            return leftThumbY
                   .Value;
        case Rewired.Platforms.RawInputAxis.RightThumbX:
            if (rightThumbX == null) {
                return 0;
            }
            return rightThumbX
                   .Value;
        case Rewired.Platforms.RawInputAxis.RightThumbY:
            if (rightThumbY == null) {
                return 0;
            }
            return rightThumbY
                   .Value;
        case Rewired.Platforms.RawInputAxis.LeftTrigger:
            if (leftTrigger == null) {
                return 0;
            }
            return leftTrigger
                   .Value;
        case Rewired.Platforms.RawInputAxis.RightTrigger:
            if (rightTrigger == null) {
                return 0;
            }
            return rightTrigger
                   .Value;
        // LStickX and LStickY read the first and second usage 54 axes, in the order they were
        // added.
        case Rewired.Platforms.RawInputAxis.LStickX:
            if (sliderAxes[0] == null) {
                return 0;
            }
            return sliderAxes[0]
                   .Value;
        case Rewired.Platforms.RawInputAxis.LStickY:
            if (sliderAxes[1] == null) {
                return 0;
            }
            return sliderAxes[1]
                   .Value;
        case Rewired.Platforms.RawInputAxis.DPad:
            if (dPad == null) {
                return 0;
            }
            return dPad
                   .Value;
        case Rewired.Platforms.RawInputAxis.RT:
            if (rt == null) {
                return 0;
            }
            return rt
                   .Value;
        case Rewired.Platforms.RawInputAxis.LT:
            if (lt == null) {
                return 0;
            }
            return lt
                   .Value;
        case Rewired.Platforms.RawInputAxis.Extra:
            // Extra indexes follow the order in which the unassigned axes were added. This case
            // needs Finish to have run first.
            if (index < 0 || extraAxes.Length <= index) {
                return 0;
            }
            if (extraAxes[index] == null) {
                return 0;
            }
            return extraAxes[index]
                   .Value;
        default:
            return 0;
        }
    }

    public override void Finish()
    {
        // Freezes the extras only once, and later Finish calls change nothing. AddAxis must not
        // follow Finish, because the pending list is dropped here.
        if (!isFinished) {
            extraAxes = pendingExtraAxes
                .ToArray();
            pendingExtraAxes = null;
            isFinished = true;
        }
    }
}
