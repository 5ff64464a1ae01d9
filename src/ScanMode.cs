/// <summary>
/// Three int modes, where Off is 0, so a zeroed value reads as Off.
/// </summary>
enum ScanMode : int
{
    Off = 0,
    Forward = 1,
    Backward = 2
}
