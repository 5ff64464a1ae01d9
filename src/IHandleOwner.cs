/*
 * Declares an int-returning Release under the COM IUnknown interface identifier.
 */
using System;
using System.Runtime.InteropServices;

#nullable disable
[Guid("00000000-0000-0000-C000-000000000046")]
internal interface IHandleOwner
{
  int Release();
}
