/// <summary>
/// Major, minor and build numbers plus further version detail.
/// </summary>
internal struct VersionInfo
{
    public int Major;
    public int Minor;
    public int Build;
    public VersionDetail Detail;
}
