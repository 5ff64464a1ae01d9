/// <summary>
/// Abstract ComponentBase subtype whose constructor only forwards the given options to the base.
/// </summary>
internal abstract class DirectDllModule : ComponentBase
{
    protected DirectDllModule(ComponentOptions options)
        : base(options)
    {
    }
}
