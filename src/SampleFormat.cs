/// <summary>
/// Sample formats; Unknown is zero, the default for an uninitialized value.
/// </summary>
internal enum SampleFormat
{
    Unknown = 0,
    UInt32 = 1,
    SInt32 = 2,
    Float32 = 3,
}
