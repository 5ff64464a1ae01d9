/// <summary>
/// Base for collectors that take axes one at a time and are then finalized.
/// </summary>
internal abstract class AxisCollectorBase {
    public abstract void AddAxis(HidValueItem axis);

    public abstract void Finish();
}
