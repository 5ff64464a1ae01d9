/// <summary>
/// Holds range limits, step, default, saturation and deadband as integers.
/// </summary>
internal struct ExtendedMetrics
{
    public int Min;
    public int Max;
    public int Step;
    public int Default;
    public int Saturation;
    public int Deadband;
}
