/// <summary>
/// Subclasses receive axes through AddAxis, followed by a Finish call.
/// </summary>
internal abstract class AxisBuilder {
    public abstract void AddAxis(HidAxis axis);
    public abstract void Finish();
}
