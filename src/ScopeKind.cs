/// <summary>
/// Two scopes, where Local is zero and System is one.
/// </summary>
internal enum ScopeKind
{
    Local = 0,
    System = 1,
}
