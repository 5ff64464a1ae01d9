/// <summary>
/// Hat switch direction counts of two, four or eight positions, numbered 0 to 2.
/// </summary>
internal enum HatSwitchMode {
    TwoWay    = 0,
    FourWay   = 1,
    EightWay  = 2
}
