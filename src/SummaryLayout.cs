/*
 * Describes a fixed input-report layout through the SharpDX DirectInput data-format attributes:
 * three int axis fields followed by eight byte button fields. Sequential layout places AxisX,
 * AxisY and AxisZ at offsets 0, 4 and 8, and Button1 to Button8 at offsets 12 to 19. That gives a
 * 20-byte struct whose size is already a multiple of the 4-byte int alignment, so no padding is
 * added. The DataFormat attribute on the struct and the DataObjectFormat attribute on each field
 * carry the type flags for each object, and for the axes a Guid as well.
 */
using System;
using System.Runtime.InteropServices;
using Rewired.Libraries.SharpDX.DirectInput;

[StructLayout(LayoutKind.Sequential)]
[DataFormat(FcBjFsEyttPOwvtyLObQbsOvDWVS.AQvAfndumxPQriFDBPVUBWYOfel)]
internal struct SummaryLayout {
	/// <summary>
	/// AxisX and AxisY carry the same two type flags and differ only in Guid. Reordering or
	/// resizing a field would shift the offset of every field after it.
	/// </summary>
	[DataObjectFormat(Guid = "a36d02e0-c9f3-11cf-bfc7-444553540000", TypeFlags = nhnLnSUowboOehuuElaIEDHcERc.WyJiLABKRVgRYsJtVyHbFBkUGKu | nhnLnSUowboOehuuElaIEDHcERc.bdmgTlgFVrnidtMQNkdmQvhUjCe)]
	internal int AxisX;

	[DataObjectFormat(Guid = "a36d02e1-c9f3-11cf-bfc7-444553540000", TypeFlags = nhnLnSUowboOehuuElaIEDHcERc.WyJiLABKRVgRYsJtVyHbFBkUGKu | nhnLnSUowboOehuuElaIEDHcERc.bdmgTlgFVrnidtMQNkdmQvhUjCe)]
	internal int AxisY;

	/// <summary>
	/// AxisZ adds a third flag that AxisX and AxisY lack. Button3 to Button8 carry that same extra
	/// flag, while Button1 and Button2 do not.
	/// </summary>
	[DataObjectFormat(Guid = "a36d02e2-c9f3-11cf-bfc7-444553540000", TypeFlags = nhnLnSUowboOehuuElaIEDHcERc.WyJiLABKRVgRYsJtVyHbFBkUGKu | nhnLnSUowboOehuuElaIEDHcERc.bdmgTlgFVrnidtMQNkdmQvhUjCe | nhnLnSUowboOehuuElaIEDHcERc.lMYnteoPEDetqZNcwDwkkGdoAMl)]
	internal int AxisZ;

	/// <summary>
	/// Button fields use the positional attribute constructor, which takes flags only and no Guid,
	/// unlike the axes. Each button takes one byte.
	/// </summary>
	[DataObjectFormat(nhnLnSUowboOehuuElaIEDHcERc.NTSwQyisCAPCoNubVlMKMcwJBNh | nhnLnSUowboOehuuElaIEDHcERc.bdmgTlgFVrnidtMQNkdmQvhUjCe)]
	internal byte Button1;

	[DataObjectFormat(nhnLnSUowboOehuuElaIEDHcERc.NTSwQyisCAPCoNubVlMKMcwJBNh | nhnLnSUowboOehuuElaIEDHcERc.bdmgTlgFVrnidtMQNkdmQvhUjCe)]
	internal byte Button2;

	[DataObjectFormat(nhnLnSUowboOehuuElaIEDHcERc.NTSwQyisCAPCoNubVlMKMcwJBNh | nhnLnSUowboOehuuElaIEDHcERc.bdmgTlgFVrnidtMQNkdmQvhUjCe | nhnLnSUowboOehuuElaIEDHcERc.lMYnteoPEDetqZNcwDwkkGdoAMl)]
	internal byte Button3;

	[DataObjectFormat(nhnLnSUowboOehuuElaIEDHcERc.NTSwQyisCAPCoNubVlMKMcwJBNh | nhnLnSUowboOehuuElaIEDHcERc.bdmgTlgFVrnidtMQNkdmQvhUjCe | nhnLnSUowboOehuuElaIEDHcERc.lMYnteoPEDetqZNcwDwkkGdoAMl)]
	internal byte Button4;

	[DataObjectFormat(nhnLnSUowboOehuuElaIEDHcERc.NTSwQyisCAPCoNubVlMKMcwJBNh | nhnLnSUowboOehuuElaIEDHcERc.bdmgTlgFVrnidtMQNkdmQvhUjCe | nhnLnSUowboOehuuElaIEDHcERc.lMYnteoPEDetqZNcwDwkkGdoAMl)]
	internal byte Button5;

	[DataObjectFormat(nhnLnSUowboOehuuElaIEDHcERc.NTSwQyisCAPCoNubVlMKMcwJBNh | nhnLnSUowboOehuuElaIEDHcERc.bdmgTlgFVrnidtMQNkdmQvhUjCe | nhnLnSUowboOehuuElaIEDHcERc.lMYnteoPEDetqZNcwDwkkGdoAMl)]
	internal byte Button6;

	[DataObjectFormat(nhnLnSUowboOehuuElaIEDHcERc.NTSwQyisCAPCoNubVlMKMcwJBNh | nhnLnSUowboOehuuElaIEDHcERc.bdmgTlgFVrnidtMQNkdmQvhUjCe | nhnLnSUowboOehuuElaIEDHcERc.lMYnteoPEDetqZNcwDwkkGdoAMl)]
	internal byte Button7;

	[DataObjectFormat(nhnLnSUowboOehuuElaIEDHcERc.NTSwQyisCAPCoNubVlMKMcwJBNh | nhnLnSUowboOehuuElaIEDHcERc.bdmgTlgFVrnidtMQNkdmQvhUjCe | nhnLnSUowboOehuuElaIEDHcERc.lMYnteoPEDetqZNcwDwkkGdoAMl)]
	internal byte Button8;
}
