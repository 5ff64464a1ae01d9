/// <summary>
/// Declares a two-step contract: axes are passed in through AddAxis, then Finish is called.
/// </summary>
internal abstract class AxisBuilder {
    public abstract void AddAxis(HidAxis axis);
    public abstract void Finish();
}
