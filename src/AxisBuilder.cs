/// <summary>
/// Collects HID axis elements through AddAxis, then freezes them with Finish.
/// </summary>
internal abstract class AxisBuilder
{
    public abstract void AddAxis(HidAxisElement arg0);
    public abstract void Finish();
}
