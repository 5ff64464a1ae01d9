/// <summary>
/// Single-method contract: implementers provide a parameterless Refresh with no result.
/// </summary>
internal interface IRefreshable {
    void Refresh();
}
