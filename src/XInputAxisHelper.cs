/// <summary>
/// Collects HID axis elements in two phases: callers pass axes to AddAxis one at a time, then call
/// Finish, which copies the pending list into the array that later reads use. AnalogAxisCollection
/// keeps axes in the order they were added, reads them by index and scales each value into -1..1.
/// RawInputAxisMap files each generic-desktop axis into a fixed slot by its usage code, with the
/// first axis per usage winning, and appends every other axis to an indexed list. Finish must come
/// before any indexed read or AxisCount, because the arrays they use are built only there.
/// </summary>
internal abstract class AxisCollectionBase
{
    public abstract void AddAxis(HidAxisElement axis);
    public abstract void Finish();
}

internal class AnalogAxisCollection : AxisCollectionBase
{
    /// <summary>
    /// Pending axes in insertion order; this becomes null once Finish copies them into axes.
    /// </summary>
    private System.Collections.Generic.List<HidAxisElement> tempAxes;

    private HidAxisElement[] axes;
    /// <summary>
    /// Lets Finish run only once, so later calls keep the first array.
    /// </summary>
    private bool isLocked = false;

    public AnalogAxisCollection()
    {
        tempAxes = new System.Collections.Generic.List<HidAxisElement>();
    }

    public override void AddAxis(HidAxisElement a)
    {
        tempAxes.Add(a);
    }

    /// <summary>
    /// An index outside the finished array gives 0 instead of throwing; otherwise the element's
    /// Value is scaled by ConvertRawAxis.
    /// </summary>
    public float GetValue(int axisIndex) {
        if (axisIndex < 0 || axisIndex >= axes.Length) return 0.0f;
        return ConvertRawAxis(axes[axisIndex].Value);
    }

    public int GetRawValue(int axisIndex) {
        if (axisIndex < 0 || axisIndex >= axes.Length) return 0;
        return (int)axes[axisIndex].RawValue;
    }

    /// <summary>
    /// After this runs, tempAxes is null, so every AddAxis call has to happen before Finish.
    /// </summary>
    public override void Finish()
    {
        if (isLocked) return;
        isLocked = true;
        axes = tempAxes.ToArray();
        tempAxes = null;
    }

    /// <summary>
    /// The magnitude is divided by 65535, then the sign is restored and the result clamped. For
    /// example, 32768 gives about 0.5, and -70000 gives about -1.068, which is clamped to -1.
    /// </summary>
    private float ConvertRawAxis(int axisRawValue) {
        if (axisRawValue == 0) return 0.0f;
        return Rewired.Utils.MathTools.Clamp(((float)Rewired.Utils.MathTools.Abs(axisRawValue) / 65535.0f) * Rewired.Utils.MathTools.Sign(axisRawValue), -1.0f, 1.0f);
    }
}

internal class RawInputAxisMap : AxisCollectionBase
{
    private const int maxSliders = 2;

    private bool isLocked = false;

    // axes that do not fill one of the fixed slots
    private System.Collections.Generic.List<HidAxisElement> tempAxes;

    /// <summary>
    /// Counts every non-null axis AddAxis accepted, whether it went into a slot or into the other
    /// list.
    /// </summary>
    private int addedAxisCount;

    private HidAxisElement axisX;
    private HidAxisElement axisY;
    private HidAxisElement axisZ;
    private HidAxisElement axisRotationX;
    private HidAxisElement axisRotationY;
    private HidAxisElement axisRotationZ;
    /// <summary>
    /// Filled front to back, with sliderCount giving the next free position.
    /// </summary>
    private readonly HidAxisElement[] sliders;
    private HidAxisElement axisVelocityX;
    private HidAxisElement axisVelocityY;
    private HidAxisElement axisVelocityZ;
    private int sliderCount;
    private HidAxisElement[] otherAxes;

    /// <summary>
    /// Counts only the unslotted axes, so X, Y, sliders and the other slotted axes are not
    /// included.
    /// </summary>
    public int AxisCount {
        get { return otherAxes.Length; }
    }

    public RawInputAxisMap() {
        sliders = new HidAxisElement[maxSliders];
        tempAxes = new System.Collections.Generic.List<HidAxisElement>();
    }

    /// <summary>
    /// A null axis is ignored and not counted. An axis that repeats a usage already slotted, or
    /// that comes from another usage page, goes to the other list. For example, a second X axis
    /// added to an empty map becomes other index 0.
    /// </summary>
    public override void AddAxis(HidAxisElement axis)
    {
        if (axis == null) return;
        bool assigned = false;
        if (axis.UsagePage == 1) { // generic desktop
            switch (axis.Usage) {
                case 48: // X
                    if (axisX == null) { axisX = axis; assigned = true; }
                    break;
                case 49: // Y
                    if (axisY == null) { axisY = axis; assigned = true; }
                    break;
                case 50: // Z
                    if (axisZ == null) { axisZ = axis; assigned = true; }
                    break;
                case 51: // Rx
                    if (axisRotationX == null) { axisRotationX = axis; assigned = true; }
                    break;
                case 52: // Ry
                    if (axisRotationY == null) { axisRotationY = axis; assigned = true; }
                    break;
                case 53: // Rz
                    if (axisRotationZ == null) { axisRotationZ = axis; assigned = true; }
                    break;
                case 54: // slider
                    // A third slider does not fit here, so it falls through to the other list.
                    if (sliderCount < maxSliders) {
                        sliders[sliderCount] = axis;
                        sliderCount++;
                        assigned = true;
                    }
                    break;
                case 64: // Vx
                    if (axisVelocityX == null) { axisVelocityX = axis; assigned = true; }
                    break;
                case 65: // Vy
                    if (axisVelocityY == null) { axisVelocityY = axis; assigned = true; }
                    break;
                case 66: // Vz
                    if (axisVelocityZ == null) { axisVelocityZ = axis; assigned = true; }
                    break;
            }
        }
        if (!assigned) tempAxes.Add(axis);
        addedAxisCount++;
    }

    /// <summary>
    /// Returns the element's raw Value without scaling, unlike AnalogAxisCollection. An empty slot,
    /// an out-of-range index or an unknown axis kind gives 0.
    /// </summary>
    public int GetValue(Rewired.Platforms.RawInputAxis axis, int axisIndex)
    {
        switch (axis) {
            case Rewired.Platforms.RawInputAxis.Other:
                if (axisIndex < 0 || otherAxes.Length <= axisIndex) return 0;
                if (otherAxes[axisIndex] == null) return 0;
                return otherAxes[axisIndex].Value;
            case Rewired.Platforms.RawInputAxis.X:
                if (axisX == null) return 0;
                return axisX.Value;
            case Rewired.Platforms.RawInputAxis.Y:
                if (axisY == null) return 0;
                return axisY.Value;
            case Rewired.Platforms.RawInputAxis.Z:
                if (axisZ == null) return 0;
                return axisZ.Value;
            case Rewired.Platforms.RawInputAxis.RotationX:
                if (axisRotationX == null) return 0;
                return axisRotationX.Value;
            case Rewired.Platforms.RawInputAxis.RotationY:
                if (axisRotationY == null) return 0;
                return axisRotationY.Value;
            case Rewired.Platforms.RawInputAxis.RotationZ:
                if (axisRotationZ == null) return 0;
                return axisRotationZ.Value;
            case Rewired.Platforms.RawInputAxis.Slider0:
                if (sliders[0] == null) return 0;
                return sliders[0].Value;
            case Rewired.Platforms.RawInputAxis.Slider1:
                if (sliders[1] == null) return 0;
                return sliders[1].Value;
            case Rewired.Platforms.RawInputAxis.VelocityX:
                if (axisVelocityX == null) return 0;
                return axisVelocityX.Value;
            case Rewired.Platforms.RawInputAxis.VelocityY:
                if (axisVelocityY == null) return 0;
                return axisVelocityY.Value;
            case Rewired.Platforms.RawInputAxis.VelocityZ:
                if (axisVelocityZ == null) return 0;
                return axisVelocityZ.Value;
            default: return 0;
        }
    }

    public override void Finish()
    {
        if (isLocked) return;
        // Other axes keep the order in which they were added, and that order sets their index for
        // GetValue.
        otherAxes = tempAxes.ToArray();
        tempAxes = null;
        isLocked = true;
    }
}
