/// <summary>
/// Receives axis elements through AddAxis; subclasses decide what Finish completes.
/// </summary>
internal abstract class HidDeviceBuilder {

    public abstract void AddAxis(HidAxisElement element);

    public abstract void Finish();
}
