/// <summary>
/// Four phases numbered zero to three; Phase0 is the default value.
/// </summary>
internal enum Phase : int
{
    Phase0 = 0,
    Phase1 = 1,
    Phase2 = 2,
    Phase3 = 3,
}
