/// <summary>
/// Exposes one write-only boolean, AutoCenter, so callers can set it but can never read it back.
/// </summary>
internal interface IAutoCenterTarget {

    bool AutoCenter { set; }
}
