/// <summary>
/// Force record holding its kind, strength, magnitude and an active flag.
/// </summary>
internal struct NativeDeviceInfo
{
    public ForceKind Kind;
    public float Strength;
    public float Magnitude;
    public bool IsActive;
}
