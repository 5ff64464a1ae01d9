using System;

// Token: 0x020000DF RID: 223
internal struct NativeHeader
{
	// Token: 0x04000606 RID: 1542
	public NativeDeviceInfo Flags;

	// Token: 0x04000607 RID: 1543
	public int Index;

	// Token: 0x04000608 RID: 1544
	public IntPtr Start;

	// Token: 0x04000609 RID: 1545
	public IntPtr End;
}
