/// <summary>
/// Interface whose only member is a parameterless Reset method.
/// </summary>
internal interface DisposableBase
{
    void Reset();
}
