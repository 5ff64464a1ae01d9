// Token: 0x020000DA RID: 218
internal struct NativeRecord3
{
	// Token: 0x040005F7 RID: 1527
	public int X;

	// Token: 0x040005F8 RID: 1528
	public int Y;

	// Token: 0x040005F9 RID: 1529
	public int Z;

	// Token: 0x040005FA RID: 1530
	public StatusCode Status;
}
