// Token: 0x02000118 RID: 280
internal struct NativeBuffer4
{
	// Token: 0x04000B3F RID: 2879
	public KeyData Guid;

	// Token: 0x04000B40 RID: 2880
	public int Status;
}
