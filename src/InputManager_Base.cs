/// <summary>
/// Sorts incoming axis elements into fixed named slots or an overflow array, then reads raw values
/// back by axis identifier. AxisSourceBase sets a two-step order: AddAxis is called once per
/// element, then Finish once. AxisCollector handles elements on usage page 1. For each recognized
/// usage, the first element goes into its own field, and up to two go into the slider array. Every
/// other element goes into a list: other pages, unknown usages, and any element whose slot is
/// already taken. Finish freezes that list into an array, which GetRawAxisValue indexes alongside
/// the named slots.
/// </summary>
internal abstract class AxisSourceBase {
    public abstract void AddAxis(AxisElement axis);

    public abstract void Finish();
}

internal class AxisCollector : AxisSourceBase {
    /// <summary>
    /// Slider capacity; a third axis with usage 54 is treated as extra.
    /// </summary>
    private const int MaxSliders = 2;

    private bool hasFinished;
    /// <summary>
    /// Axes that found no named slot, kept in arrival order until Finish turns them into extraAxes
    /// and drops the list.
    /// </summary>
    private System.Collections.Generic.List<AxisElement> hasExtraAxes;
    private int addedCount;
    private AxisElement xAxis;
    private AxisElement yAxis;
    private AxisElement zAxis;
    private AxisElement rxAxis;
    private AxisElement ryAxis;
    private AxisElement rzAxis;
    private readonly AxisElement[] sliders;
    private AxisElement vxAxis;
    private AxisElement vyAxis;
    private AxisElement vzAxis;
    private int sliderCount;
    /// <summary>
    /// Index order matches the order in which AddAxis received the unslotted axes, and extraIndex
    /// in GetRawAxisValue refers to this order.
    /// </summary>
    private AxisElement[] extraAxes;

    /// <summary>
    /// Counts only the overflow axes, not the named slots, and reads extraAxes, so Finish must run
    /// first.
    /// </summary>
    public int AxisCount { get { return extraAxes.Length; } }

    public AxisCollector() {
        sliders = new AxisElement[MaxSliders];
        hasExtraAxes = new System.Collections.Generic.List<AxisElement>();
    }

    /// <summary>
    /// Null elements are skipped and not counted.
    /// </summary>
    public override void AddAxis(AxisElement axis) {
        if (axis == null) return;

        // Stays false when the usage is unknown or its slot is already filled. For example, a
        // second axis with usage 48 leaves xAxis untouched and is appended to the extra list.
        bool hasPriority = false;
        if (axis.UsagePage == 1) {
            switch (axis.Usage) {
                case 48:
                    if (xAxis == null) {
                        xAxis = axis;
                        hasPriority = true;
                    }
                    break;
                case 49:
                    if (yAxis == null) {
                        yAxis = axis;
                        hasPriority = true;
                    }
                    break;
                case 50:
                    if (zAxis == null) {
                        zAxis = axis;
                        hasPriority = true;
                    }
                    break;
                case 51:
                    if (rxAxis == null) {
                        rxAxis = axis;
                        hasPriority = true;
                    }
                    break;
                case 52:
                    if (ryAxis == null) {
                        ryAxis = axis;
                        hasPriority = true;
                    }
                    break;
                case 53:
                    if (rzAxis == null) {
                        rzAxis = axis;
                        hasPriority = true;
                    }
                    break;
                case 54:
                    if (sliderCount < MaxSliders) {
                        sliders[sliderCount] = axis;
                        sliderCount++;
                        hasPriority = true;
                    }
                    break;
                case 64:
                    if (vxAxis == null) {
                        vxAxis = axis;
                        hasPriority = true;
                    }
                    break;
                case 65:
                    if (vyAxis == null) {
                        vyAxis = axis;
                        hasPriority = true;
                    }
                    break;
                case 66:
                    if (vzAxis == null) {
                        vzAxis = axis;
                        hasPriority = true;
                    }
                    break;
            }
        }
        if (!hasPriority) {
            hasExtraAxes.Add(axis);
        }
        addedCount++;
    }

    /// <summary>
    /// Returns 0 instead of failing when the matching slot is empty, the identifier is not
    /// recognized, or extraIndex falls outside the extra array.
    /// </summary>
    public int GetRawAxisValue(Rewired.Platforms.RawInputAxis axis, int extraIndex) {
        switch (axis) {
            case Rewired.Platforms.RawInputAxis.xPosition:
                return xAxis == null ? 0 : xAxis.Value;
            case Rewired.Platforms.RawInputAxis.yPosition:
                return yAxis == null ? 0 : yAxis.Value;
            case Rewired.Platforms.RawInputAxis.zPosition:
                return zAxis == null ? 0 : zAxis.Value;
            case Rewired.Platforms.RawInputAxis.xRotation:
                return rxAxis == null ? 0 : rxAxis.Value;
            case Rewired.Platforms.RawInputAxis.yRotation:
                return ryAxis == null ? 0 : ryAxis.Value;
            case Rewired.Platforms.RawInputAxis.zRotation:
                return rzAxis == null ? 0 : rzAxis.Value;
            case (Rewired.Platforms.RawInputAxis)7:
                return sliders[0] == null ? 0 : sliders[0].Value;
            case (Rewired.Platforms.RawInputAxis)8:
                return sliders[1] == null ? 0 : sliders[1].Value;
            case (Rewired.Platforms.RawInputAxis)9:
                return vxAxis == null ? 0 : vxAxis.Value;
            case (Rewired.Platforms.RawInputAxis)10:
                return vyAxis == null ? 0 : vyAxis.Value;
            case (Rewired.Platforms.RawInputAxis)11:
                return vzAxis == null ? 0 : vzAxis.Value;
            default:
                // Identifier 1000 selects from the extra array by extraIndex. With three extra
                // axes, indexes 0 to 2 return values, while -1 or 3 return 0.
                if ((int)axis == 1000) {
                    if (extraIndex < 0 || extraAxes.Length <= extraIndex) break;
                    return extraAxes[extraIndex] == null ? 0 : extraAxes[extraIndex].Value;
                }
                break;
        }
        return 0;
    }

    /// <summary>
    /// A repeat call returns early, so extraAxes keeps the snapshot taken by the first call.
    /// </summary>
    public override void Finish() {
        if (hasFinished) return;
        extraAxes = hasExtraAxes.ToArray();
        hasExtraAxes = null;
        hasFinished = true;
    }
}
