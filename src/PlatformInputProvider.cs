/// <summary>
/// Sealed, empty subclass; everything it does comes from PlatformInputBase.
/// </summary>
internal sealed class PlatformInputProvider : PlatformInputBase {
}
