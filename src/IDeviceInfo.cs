// Token: 0x02000025 RID: 37
internal interface IDeviceInfo
{
	// Token: 0x1700004C RID: 76
	// (get) Token: 0x06000159 RID: 345
	bool IsEnabled { get; }
}
