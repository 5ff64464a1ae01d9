/// <summary>
/// Pairs a touch point with its X and Y movement and a flag telling whether the sample is active.
/// </summary>
internal struct GestureSample {
    public TouchPoint Point;
    public float DeltaX;
    public float DeltaY;
    public bool IsActive;
}
