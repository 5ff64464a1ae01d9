/// <summary>
/// Contract for builders fed axes one at a time, then closed by Finish.
/// </summary>
internal abstract class AxisBuilderBase
{
    public abstract void AddAxis( HidAxisElement axis );
    public abstract void Finish();
}
