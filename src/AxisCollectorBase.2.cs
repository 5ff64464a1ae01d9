/// <summary>
/// Contract for collectors: feed elements through AddAxis, then seal them with Finish.
/// </summary>
internal abstract class AxisCollectorBase
{
    protected AxisCollectorBase()
    {
    }

    public abstract void AddAxis(HidAxisElement axisElement);

    public abstract void Finish();
}
