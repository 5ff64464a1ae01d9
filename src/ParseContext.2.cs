using System.Runtime.InteropServices;

// Token: 0x020000D7 RID: 215
[StructLayout(LayoutKind.Explicit)]
internal struct ParseContext
{
	// Token: 0x040005E7 RID: 1511
	[FieldOffset(0)]
	public int AsInt;

	// Token: 0x040005E8 RID: 1512
	[FieldOffset(4)]
	public NativeDeviceInfo AsFlags;

	// Token: 0x040005E9 RID: 1513
	[FieldOffset(8)]
	public NativeRecord3 AsRecord;

	// Token: 0x040005EA RID: 1514
	[FieldOffset(8)]
	public NativeValueSlot AsSlot;

	// Token: 0x040005EB RID: 1515
	[FieldOffset(8)]
	public PayloadUnion AsPayload;
}
