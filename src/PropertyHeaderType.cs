/// <summary>
/// Four property header kinds, numbered zero to three.
/// </summary>
internal enum PropertyHeaderType
{
    Device = 0,
    Byoffset = 1,
    Byid = 2,
    Byusage = 3
}
