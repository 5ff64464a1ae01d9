/// <summary>
/// Lock modes, with Shared at zero, so it is the default.
/// </summary>
internal enum LockMode {
    Shared      = 0,
    Exclusive   = 1
}
