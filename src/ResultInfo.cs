// Token: 0x020000C5 RID: 197
internal struct ResultInfo
{
	// Token: 0x04000584 RID: 1412
	public int Tag;

	// Token: 0x04000585 RID: 1413
	public PackedRecord Attributes;
}
