/// <summary>
/// Holds six integer metrics as plain public fields.
/// </summary>
internal struct DeviceMetrics
{
    public int Alpha;
    public int Beta;
    public int Gamma;
    public int Delta;
    public int Epsilon;
    public int Zeta;
}
