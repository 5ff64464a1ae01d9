// Token: 0x020000D8 RID: 216
internal struct PayloadUnion
{
	// Token: 0x040005EC RID: 1516
	public int Index;

	// Token: 0x040005ED RID: 1517
	public int Count;

	// Token: 0x040005EE RID: 1518
	public int Length;

	// Token: 0x040005EF RID: 1519
	public InputMapping Handle;

	// Token: 0x040005F0 RID: 1520
	public ControllerEvent Word;
}
