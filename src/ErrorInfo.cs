/// <summary>
/// Four kinds, Device, Byoffset, Byid and Byusage, with the values 0 to 3.
/// </summary>
internal enum ErrorInfo
{
  Device,
  Byoffset,
  Byid,
  Byusage,
}
