/// <summary>
/// Three integer components named X, Y and Z.
/// </summary>
internal struct TripleComponent
{
    public int ComponentX;
    public int ComponentY;
    public int ComponentZ;
}
