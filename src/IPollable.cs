// Token: 0x02000026 RID: 38
internal interface IPollable
{
	// Token: 0x1700004D RID: 77
	// (get) Token: 0x0600015A RID: 346
	bool IsReady { get; }

	// Token: 0x0600015B RID: 347
	void Reset();
}
