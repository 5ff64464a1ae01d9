// Token: 0x020000D3 RID: 211
internal enum ReportHandle
{
	// Token: 0x040005DC RID: 1500
	Input = 268435459,
	// Token: 0x040005DD RID: 1501
	Header = 268435461
}
