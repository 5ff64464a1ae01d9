/*
 * Declares a single method returning an integer status, tagged with a fixed interface GUID.
 */
using System.Runtime.InteropServices;

[Guid("00000000-0000-0000-C000-000000000046")]
internal interface IComStatus
{
	int GetStatusCode();
}
